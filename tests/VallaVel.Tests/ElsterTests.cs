// Ein ELSTER-Auftrag, wie Modell.SendeElsterKern ihn sendet: ERiC vom Portal laden, über die
// AusweisApp senden, das Ergebnis dem Portal melden; mit den Stand-ins für ERiC und AusweisApp.
namespace VallaVel.Tests;

public class ElsterTests
{
    /// <summary>
    /// Runs one whole order against a fresh Stubportal that also serves the libericapi.so lying
    /// next to the test assembly. An AusweisApp service runs on its own port. The method returns
    /// the send result, the portal's answer, the orders still open afterwards and the text of
    /// eric.log.
    /// </summary>
    static async Task<(ElsterErgebnis Ergebnis, ElsterRueckmeldung Rueckmeldung, List<ElsterAuftrag> Danach, string Log)> Sende(string xml)
    {
        await using var p = await Stubportal.Starte(xml: xml, mehr: ["--eric", Path.Combine(AppContext.BaseDirectory, "libericapi.so")]);
        await using var ausweis = AusweisAppStandin.Dienst.Baue(["0"]);
        await ausweis.StartAsync();
        // AusweisApp.Basis is static, so it has to point at this service's first address before
        // Eric.Sende uses it.
        AusweisApp.Basis = ausweis.Urls.First();
        var token = await p.Token();

        // Eric.Aktualisiere has to run before Eric.Sende. The next two asserts check that the
        // library is in place and the service answers.
        await Eric.Aktualisiere(p.Client, token, Path.Combine(p.Ordner, "eric"));
        Assert.True(Eric.Vorhanden);
        Assert.True(await AusweisApp.Laeuft());
        // The seed holds exactly one elster order, so Assert.Single both checks the count and
        // hands it over.
        var auftrag = Assert.Single(await p.Client.ElsterAuftraege(token));
        var log = Path.Combine(p.Ordner, "eric-log");
        var ergebnis = await Eric.Sende(auftrag, log);
        var rueckmeldung = await p.Client.ElsterErgebnisMelden(auftrag.Id, ergebnis, token);
        // The orders are read again only after the result is reported, so the tests can see that a
        // reported order leaves the open list.
        return (ergebnis, rueckmeldung, await p.Client.ElsterAuftraege(token), File.ReadAllText(Path.Combine(log, "eric.log")));
    }

    [Fact]
    public async Task Auftrag_wird_gesendet_und_das_Portal_fuehrt_ihn_mit_Ticket()
    {
        var (ergebnis, rueckmeldung, danach, log) = await Sende("<?xml version=\"1.0\"?><Elster><Umsatz wert=\"119\">1</Umsatz><Leer/></Elster>");

        Assert.Equal((true, 0, "Gesendet."), (ergebnis.Ok, ergebnis.Code, ergebnis.Text));
        Assert.Equal("gesendet", rueckmeldung.Status);
        // The ticket the portal records must be the same one that appears as TransferTicket in the
        // server response.
        Assert.Contains($"<TransferTicket>{rueckmeldung.Ticket}</TransferTicket>", ergebnis.Server);
        // Pdf is Base64. Decoding it and checking for the "%PDF" prefix shows that a PDF document
        // came back.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(ergebnis.Pdf!)));
        Assert.Contains("UStVA_2026: 0", log);
        Assert.Empty(danach);
    }

    [Fact]
    public async Task Fehlerhaftes_XML_kommt_mit_ERiC_Fehler_zurueck_und_der_Auftrag_ist_fehlgeschlagen()
    {
        // The Umsatz element is never closed, so the data is not well-formed.
        var (ergebnis, rueckmeldung, danach, _) = await Sende("<Elster><Umsatz>1</Elster>");

        Assert.Equal((false, 610001002), (ergebnis.Ok, ergebnis.Code));
        Assert.Equal("Die Daten sind kein wohlgeformtes XML.", ergebnis.Text);
        Assert.Null(ergebnis.Pdf);
        Assert.Equal("fehler", rueckmeldung.Status);
        Assert.Contains("(ERiC 610001002)", rueckmeldung.Meldung);
        Assert.Empty(danach);
    }
}
