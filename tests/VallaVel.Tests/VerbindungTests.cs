// Eine Firma verbinden, wie Modell.StarteVerbindung und Empfange es tun: Adresse im Browser,
// Antwort über melvevel://verbinden, Code gegen Token beim Portal-Stand-in.
namespace VallaVel.Tests;

public class VerbindungTests
{
    /// Was der Browser tut: anmelden und der Weiterleitung nach melvevel:// nicht folgen.
    static async Task<string> Anmelden(Uri adresse, string passwort = "pw")
    {
        // Redirects are turned off so the redirect's Location header can be read instead of
        // followed.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // state, code_challenge and geraet are copied from the address's query into the form, as
        // the login page would send them.
        var q = System.Web.HttpUtility.ParseQueryString(adresse.Query);
        var antwort = await http.PostAsync(adresse.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = "a@t.test", ["passwort"] = passwort, ["state"] = q["state"]!, ["code_challenge"] = q["code_challenge"]!, ["geraet"] = q["geraet"]!,
        }));
        return antwort.Headers.Location!.ToString();
    }

    [Fact]
    public async Task Rechner_wird_verbunden_und_bekommt_ein_Token_fuer_seine_Firma()
    {
        await using var p = await Stubportal.Starte();
        var v = new Verbindung();
        // Adresse builds the login address for this Verbindung, including the device name.
        var rueckweg = await Anmelden(v.Adresse(p.Client.PortalBasis, "Büro-PC"));

        // Pruefe checks the redirect target and extracts the code.
        var pruefung = v.Pruefe(rueckweg);
        Assert.Equal(Verbindung.Art.Code, pruefung.Art);
        // The code is redeemed with the same Verbindung's verifier and device name, and the
        // account maps to company "7".
        var (token, konto) = await p.Client.LoeseEin(pruefung.Code!, v.Verifier, "Büro-PC");
        Assert.Equal(("7", "Testfirma"), (konto.Mandant, konto.Tenant.Name));
        Assert.Equal("a@t.test", (await p.Client.Ich(token)).User.Email);
    }

    [Fact]
    public async Task Code_gilt_nur_einmal_und_nur_mit_dem_eigenen_Verifier()
    {
        await using var p = await Stubportal.Starte();
        var v = new Verbindung();
        var code = v.Pruefe(await Anmelden(v.Adresse(p.Client.PortalBasis, "PC"))).Code!;

        // A verifier from another Verbindung gets 401. The correct verifier then also gets 401, so
        // the code is spent after the first redemption attempt, even a failed one.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiFehler>(() => p.Client.LoeseEin(code, new Verbindung().Verifier, "PC"))).Status);
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiFehler>(() => p.Client.LoeseEin(code, v.Verifier, "PC"))).Status);
    }

    [Fact]
    public void Fremde_und_spaete_Antworten_werden_abgewiesen()
    {
        // A fixed start time is passed in so expiry can be tested: after 9 minutes the answer is
        // accepted, after 11 it is Abgelaufen.
        var start = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        var v = new Verbindung(start);
        var richtig = $"melvevel://verbinden?code=abc&state={v.State}";

        Assert.Equal(new Verbindung.Ergebnis(Verbindung.Art.Code, "abc"), v.Pruefe(richtig, start.AddMinutes(9)));
        Assert.Equal(Verbindung.Art.Abgelaufen, v.Pruefe(richtig, start.AddMinutes(11)).Art);
        // A state from another Verbindung is reported as Fremd, not Abgelaufen, even at 11
        // minutes.
        Assert.Equal(Verbindung.Art.Fremd, v.Pruefe($"melvevel://verbinden?code=abc&state={new Verbindung(start).State}", start.AddMinutes(11)).Art);
        // A different scheme and host, or a missing code, is also Fremd.
        Assert.Equal(Verbindung.Art.Fremd, v.Pruefe($"https://portal.example/verbinden?code=abc&state={v.State}", start).Art);
        Assert.Equal(Verbindung.Art.Fremd, v.Pruefe($"melvevel://verbinden?state={v.State}", start).Art);
    }
}
