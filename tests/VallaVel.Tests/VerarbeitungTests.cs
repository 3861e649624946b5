// Was das Portal mit den Belegen macht und die Monatszahlen, wie Modell sie abfragt und anzeigt.
namespace VallaVel.Tests;

public class VerarbeitungTests
{
    [Fact]
    public async Task Belege_in_Arbeit_dann_fertig_und_die_Monatszahlen()
    {
        // Adds a second "--verarbeitung" "1" after the Stubportal default.
        await using var p = await Stubportal.Starte(mehr: ["--verarbeitung", "1"]);
        var token = await p.Token();
        await p.LadeHoch(token, "tanken.pdf", "application/pdf", "%PDF-1.4 Tanken"u8.ToArray());
        await p.LadeHoch(token, "foto.jpg", "image/jpeg", [0xFF, 0xD8, 0xFF]);

        var vorher = await p.Client.BelegStatus(token, null);
        Assert.Equal("2 Belege in Arbeit, gerade: tanken.pdf wird gelesen, noch etwa 1 Minute", Verarbeitung.InArbeit(vorher));
        // Waits 1.2 s, after which no receipt is expected to be open.
        await Task.Delay(1200);
        Assert.Equal(0, (await p.Client.BelegStatus(token, null)).Open);
        // Passing vorher.Since limits the result to what finished after the first query.
        Assert.Equal("2 fertig: 1 gebucht, 1 zu klären", Verarbeitung.Fertig(await p.Client.BelegStatus(token, vorher.Since)));

        var monat = await p.Client.Monat(token);
        Assert.Equal("1 offene Rechnung, 119,00 €, davon 1 überfällig", monat.OffenText);
        Assert.Equal("1 Beleg zu klären", monat.KlaerenText);
    }

    [Fact]
    public void Stockung_geht_vor_und_Restzeit_wird_gerundet()
    {
        // Stuck takes precedence: the text reports waiting and the error, and ignores the current
        // file and the time left.
        Assert.Equal("3 Belege warten, Verarbeitung steht (Fehler OCR)",
            Verarbeitung.InArbeit(new BelegStatus { Open = 3, Stuck = "OCR", SecondsLeft = 100, Current = new() { Name = "a.pdf" } }));
        // 150 s is 2.5 minutes and shows as 3; 5400 s is 1.5 hours and shows as 2. Halves round
        // up.
        Assert.Equal("1 Beleg in Arbeit, noch etwa 3 Minuten", Verarbeitung.InArbeit(new BelegStatus { Open = 1, SecondsLeft = 150 }));
        Assert.Equal("2 Belege in Arbeit, noch etwa 2 Stunden", Verarbeitung.InArbeit(new BelegStatus { Open = 2, SecondsLeft = 5400 }));
        // An empty Result gives null rather than a text.
        Assert.Null(Verarbeitung.Fertig(new BelegStatus { Result = new() }));
    }
}
