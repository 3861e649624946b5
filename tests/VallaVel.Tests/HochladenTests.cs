// Belege in der Warteschlange und ihr Hochladen über Ablauf und PortalClient gegen den Portal-Stand-in.
namespace VallaVel.Tests;

public class HochladenTests
{
    /// <summary>
    /// Builds a tiny PDF-shaped byte sequence. The same text always gives the same bytes and so the
    /// same hash, which the duplicate test depends on.
    /// </summary>
    static byte[] Pdf(string text) => System.Text.Encoding.ASCII.GetBytes($"%PDF-1.4\n% {text}\n%%EOF\n");

    /// <summary>
    /// Bundles everything one run needs, so Runde and the asserts take a single value.
    /// </summary>
    sealed record Lauf(Firma Firma, Warteschlange Schlange, Ablauf Ablauf, List<Meldung> Meldungen);

    /// <summary>
    /// Creates the company folder and its upload folder, a SQLite queue and an Ablauf wired to the
    /// given portal. The Lauf carries firma.Upload rather than the company itself, so Sichte and
    /// LadeHoch work on the upload folder.
    /// </summary>
    static Lauf Richte(Stubportal p, IPortal portal, string? token)
    {
        var firma = new Firma("7", "Testfirma", Path.Combine(p.Ordner, "Testfirma"));
        firma.RichteEin();
        firma.Upload.RichteEin();
        var schlange = new Warteschlange(Path.Combine(p.Ordner, "warteschlange.sqlite"));
        var meldungen = new List<Meldung>();
        // The token lambda ignores its argument and returns the given token, so null gives the
        // no-token case. Messages collect in the list. The size value is 20 × 1024 × 1024 =
        // 20,971,520 bytes.
        return new Lauf(firma.Upload, schlange, new Ablauf(schlange, portal, Path.Combine(p.Ordner, "arbeit"), _ => token!, meldungen.Add, null, 20L * 1024 * 1024), meldungen);
    }

    /// <summary>
    /// One round as every test here uses it: Sichte on the folder first, then LadeHoch on the same
    /// folder.
    /// </summary>
    static async Task Runde(Lauf l)
    {
        await l.Ablauf.Sichte(l.Firma, 0);
        await l.Ablauf.LadeHoch(l.Firma);
    }

    [Fact]
    public async Task Beleg_wird_hochgeladen_und_gleicher_Inhalt_als_Dublette_abgelegt()
    {
        await using var p = await Stubportal.Starte();
        var l = Richte(p, p.Client, await p.Token());
        File.WriteAllBytes(Path.Combine(l.Firma.Ordner, "a.pdf"), Pdf("eins"));
        await Runde(l);
        // b.pdf has the same bytes as a.pdf, so in the second round it is expected to be filed as
        // a duplicate rather than uploaded again.
        File.WriteAllBytes(Path.Combine(l.Firma.Ordner, "b.pdf"), Pdf("eins"));
        await Runde(l);

        // The month folder is built from local time in yyyy-MM form, matching how the uploaded
        // file is filed.
        var monat = DateTime.Now.ToString("yyyy-MM");
        Assert.True(File.Exists(Path.Combine(l.Firma.Ordner, "Hochgeladen", monat, "a.pdf")));
        Assert.True(File.Exists(Path.Combine(l.Firma.Ordner, "Schon vorhanden", "b.pdf")));
        // Sorting by name puts a.pdf before b.pdf, so the states line up as Hochgeladen, then
        // Dublette.
        Assert.Equal([Zustand.Hochgeladen, Zustand.Dublette], l.Schlange.Letzte(5).OrderBy(e => e.Name).Select(e => e.Zustand).ToArray());
        Assert.Empty(l.Meldungen);
    }

    [Fact]
    public async Task Kein_Beleg_wird_abgelehnt_und_verschoben()
    {
        await using var p = await Stubportal.Starte();
        var l = Richte(p, p.Client, await p.Token());
        // A text file rather than a PDF; the expected outcome is rejection with D-2001 and a move
        // to "Nicht angenommen".
        File.WriteAllText(Path.Combine(l.Firma.Ordner, "notiz.txt"), "kein Beleg");
        await Runde(l);

        Assert.True(File.Exists(Path.Combine(l.Firma.Ordner, "Nicht angenommen", "notiz.txt")));
        // The rejected entry still shows up in Offene for company "7", carrying its error number.
        var e = Assert.Single(l.Schlange.Offene("7"));
        Assert.Equal((Zustand.Abgelehnt, "D-2001"), (e.Zustand, e.Fehler));
        Assert.EndsWith("(D-2001)", Assert.Single(l.Meldungen).Text);
    }

    [Fact]
    public async Task Gesperrtes_Konto_haelt_an_und_fragt_das_Portal_nicht_wieder()
    {
        // The seed gets a sperrgrund, and the single message must repeat that text.
        await using var p = await Stubportal.Starte(sperre: "Rechnung offen");
        var l = Richte(p, p.Client, await p.Token());
        File.WriteAllBytes(Path.Combine(l.Firma.Ordner, "a.pdf"), Pdf("a"));
        await Runde(l);

        var e = Assert.Single(l.Schlange.Offene("7"));
        Assert.Equal((Zustand.Angehalten, "D-4002"), (e.Zustand, e.Fehler));
        Assert.Contains("Rechnung offen", Assert.Single(l.Meldungen).Text);
    }

    [Fact]
    public async Task Ohne_Token_wird_nichts_gesendet_und_D4001_gemeldet()
    {
        await using var p = await Stubportal.Starte();
        // With a null token the Ablauf gets null from its token lambda.
        var l = Richte(p, p.Client, null);
        File.WriteAllBytes(Path.Combine(l.Firma.Ordner, "a.pdf"), Pdf("a"));
        await Runde(l);

        Assert.Equal(Zustand.Angehalten, Assert.Single(l.Schlange.Offene("7")).Zustand);
        Assert.Equal(Fehlernummer.D4001, Assert.Single(l.Meldungen).Nummer);
    }

    /// Ein Portal, das mit einem festen Status antwortet.
    sealed class Stoerung(int status, bool zeitgrenze = false) : IPortal
    {
        public Task<Konto> Ich(string token) => throw new NotSupportedException();
        public Task<(string Token, Konto Konto)> LoeseEin(string code, string verifier, string geraet) => throw new NotSupportedException();
        /// <summary>
        /// Every upload throws an ApiFehler with the fixed status and timeout flag. The token and
        /// files are never looked at.
        /// </summary>
        public Task<Dictionary<string, Uploadstatus>> LadeHoch(IReadOnlyList<Uploaddatei> dateien, string token) => throw new ApiFehler(status, "Störung", null, zeitgrenze);
        public Task Abmelden(string token) => Task.CompletedTask;
    }

    /// <summary>
    /// The four cases map status and timeout to error numbers: 503 gives D3002, 429 gives D3004,
    /// status 0 with a timeout gives D3003, and status 0 without one gives D3001.
    /// </summary>
    [Theory]
    [InlineData(503, false, Fehlernummer.D3002)]
    [InlineData(429, false, Fehlernummer.D3004)]
    [InlineData(0, true, Fehlernummer.D3003)]
    [InlineData(0, false, Fehlernummer.D3001)]
    public async Task Netzfehler_warten_still_auf_einen_neuen_Versuch(int status, bool zeitgrenze, Fehlernummer nummer)
    {
        await using var p = await Stubportal.Starte();
        // "t" is just any non-null token; Stoerung never reads it.
        var l = Richte(p, new Stoerung(status, zeitgrenze), "t");
        File.WriteAllBytes(Path.Combine(l.Firma.Ordner, "a.pdf"), Pdf("a"));
        await Runde(l);

        var e = Assert.Single(l.Schlange.Offene("7"));
        Assert.Equal((Zustand.WartetAufNetz, FehlerTexte.Nummer(nummer)), (e.Zustand, e.Fehler));
        Assert.True(FehlerTexte.Still(Assert.Single(l.Meldungen).Nummer));
        // The file stays in its folder, so a later round can send it again.
        Assert.True(File.Exists(Path.Combine(l.Firma.Ordner, "a.pdf")));
    }

    [Fact]
    public void Warteschlange_liest_unbekannte_Zustaende_als_abgelehnt()
    {
        // A state written with Wert and read back with Aus comes out unchanged.
        Assert.Equal(Zustand.WartetAufNetz, Zustaende.Aus(Zustand.WartetAufNetz.Wert()));
        // A stored value that Zustaende does not know is read as Abgelehnt.
        Assert.Equal(Zustand.Abgelehnt, Zustaende.Aus("neu_in_v9"));
    }
}
