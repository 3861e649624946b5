// Die Ablage des Portals im Ordner der Firma, wie Modell sie mit Spiegler.Abgleich spiegelt.
namespace VallaVel.Tests;

public class SpieglerTests
{
    /// <summary>
    /// Lists every file below each existing folder in Spiegel.SpiegelOrdner, as paths relative to
    /// the company folder with forward slashes. They are sorted ordinally, so expected arrays do
    /// not depend on the platform or the enumeration order.
    /// </summary>
    static string[] Dateien(Firma f) =>
        Spiegel.SpiegelOrdner.Where(o => Directory.Exists(Path.Combine(f.Ordner, o)))
            .SelectMany(o => Directory.EnumerateFiles(Path.Combine(f.Ordner, o), "*", SearchOption.AllDirectories))
            .Select(d => Path.GetRelativePath(f.Ordner, d).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Id "7" matches the company id in the seed, so the Spiegler syncs that company's data.
    /// </summary>
    static Firma NeueFirma(Stubportal p)
    {
        var firma = new Firma("7", "Testfirma", Path.Combine(p.Ordner, "Testfirma"));
        firma.RichteEin();
        return firma;
    }

    /// <summary>
    /// Deletes an item straight through the portal's HTTP API with a bearer token, bypassing
    /// PortalClient. EnsureSuccessStatusCode fails the test on any unsuccessful status.
    /// </summary>
    static async Task LoescheImPortal(Stubportal p, string token, string art, int id)
    {
        using var http = new HttpClient();
        using var anfrage = new HttpRequestMessage(HttpMethod.Delete, $"{p.Adresse}/ablage/{art}/{id}");
        anfrage.Headers.Authorization = new("Bearer", token);
        (await http.SendAsync(anfrage)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Ablage_landet_in_ihren_Ordnern_und_im_Portal_Geloeschtes_verschwindet()
    {
        await using var p = await Stubportal.Starte();
        var token = await p.Token();
        var beleg = await p.LadeHoch(token, "tanken.pdf", "application/pdf", "%PDF-1.4 Tanken"u8.ToArray());
        await p.LadeHoch(token, "foto.jpg", "image/jpeg", [0xFF, 0xD8, 0xFF, 1, 2, 3]);
        var firma = NeueFirma(p);
        var spiegler = new Spiegler(p.Client, p.Ordner);
        // The date is taken in UTC. monat slices characters 0–3 (year) and 5–6 (month) into the
        // year/month folder layout used under Belege.
        var heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var monat = $"{heute[..4]}/{heute[5..7]}";

        // The first sync gives four files: both receipts named after today, the seeded invoice,
        // and the photo's copy in "Zu klären".
        await spiegler.Abgleich(firma, token);
        // Das Foto ist ungeprüft: es liegt bei den Belegen und in „Zu klären".
        Assert.Equal([$"Belege/{monat}/{heute}.jpg", $"Belege/{monat}/{heute}.pdf",
            "Rechnungen/2026/12/2026-12-02 Kunde AG 119,00 EUR.pdf", $"Zu klären/{heute}.jpg"], Dateien(firma));
        Assert.Equal("%PDF-1.4 Tanken", File.ReadAllText(Path.Combine(firma.Ordner, $"Belege/{monat}/{heute}.pdf")));
        // Expected state for company "7": the two counts are 4 and 4, with no error.
        Assert.Equal(new Spiegler.Stand(4, 4, null), spiegler.StandVon("7"));

        // Once the PDF receipt is deleted in the portal, the next sync removes it locally and
        // three files remain.
        await LoescheImPortal(p, token, "beleg", beleg);
        await spiegler.Abgleich(firma, token);
        Assert.DoesNotContain($"Belege/{monat}/{heute}.pdf", Dateien(firma));
        Assert.Equal(3, Dateien(firma).Length);
    }

    [Fact]
    public async Task Nur_in_der_Cloud_Gewaehltes_verlaesst_die_Platte_und_bleibt_in_der_Uebersicht()
    {
        await using var p = await Stubportal.Starte();
        var token = await p.Token();
        var firma = NeueFirma(p);
        var spiegler = new Spiegler(p.Client, p.Ordner);
        // Without uploads, only the seeded invoice is mirrored.
        await spiegler.Abgleich(firma, token);
        Assert.Single(Dateien(firma));

        string[] nurCloud = ["Rechnungen"];
        // With Rechnungen marked cloud-only, the file leaves the disk. Uebersicht still lists it,
        // with Lokal and Gewaehlt both false.
        await spiegler.Abgleich(firma, token, nurCloud);
        Assert.Empty(Dateien(firma));
        var datei = Assert.Single(spiegler.Uebersicht(firma, nurCloud));
        Assert.Equal(("Rechnungen/2026/12/2026-12-02 Kunde AG 119,00 EUR.pdf", false, false), (datei.Pfad, datei.Lokal, datei.Gewaehlt));

        // An empty cloud-only list brings the file back to the disk.
        await spiegler.Abgleich(firma, token, []);
        Assert.True(Assert.Single(spiegler.Uebersicht(firma, [])).Lokal);
    }

    [Fact]
    public async Task Von_aussen_Eingelegtes_wandert_nach_Upload_und_Ueberschriebenes_wird_neu_geladen()
    {
        await using var p = await Stubportal.Starte();
        var token = await p.Token();
        var firma = NeueFirma(p);
        var spiegler = new Spiegler(p.Client, p.Ordner);
        await spiegler.Abgleich(firma, token);
        // The single mirrored file is the invoice.
        var rechnung = Path.Combine(firma.Ordner, Dateien(firma)[0]);
        var original = File.ReadAllBytes(rechnung);
        // One mirrored file is overwritten, and a file the portal does not know is dropped into
        // Belege.
        File.WriteAllText(rechnung, "überschrieben");
        File.WriteAllText(Path.Combine(firma.Ordner, "Belege", "quittung.pdf"), "fremd");

        await spiegler.Abgleich(firma, token);
        // The next sync restores the portal's bytes and moves quittung.pdf into Upload, so only
        // the invoice stays in the mirrored folders.
        Assert.Equal(original, File.ReadAllBytes(rechnung));
        Assert.Equal("fremd", File.ReadAllText(Path.Combine(firma.Ordner, "Upload", "quittung.pdf")));
        Assert.Single(Dateien(firma));

        // Ist das Register gerade gesperrt, gilt das Gespiegelte nicht als fremd.
        using (File.Open(Path.Combine(p.Ordner, "spiegel-7.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            await spiegler.Abgleich(firma, token);
        // The sync ran while spiegel-7.json was open with FileShare.None. Upload still holds only
        // quittung.pdf, so the mirrored invoice was not moved out as foreign.
        Assert.Single(Directory.GetFiles(Path.Combine(firma.Ordner, "Upload")));
        Assert.Single(Dateien(firma));
    }

    [Fact]
    public async Task Ein_Beleg_rueckt_an_die_Stelle_des_geloeschten_und_ein_gescheiterter_Umzug_bleibt_gemerkt()
    {
        await using var p = await Stubportal.Starte();
        var token = await p.Token();
        var a = await p.LadeHoch(token, "a.pdf", "application/pdf", "%PDF-1.4 A"u8.ToArray());
        var b = await p.LadeHoch(token, "b.pdf", "application/pdf", "%PDF-1.4 B"u8.ToArray());
        await p.LadeHoch(token, "c.pdf", "application/pdf", "%PDF-1.4 C"u8.ToArray());
        var firma = NeueFirma(p);
        var spiegler = new Spiegler(p.Client, p.Ordner);
        var heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // All three receipts are uploaded on the same day, so all of them compete for this one
        // file name.
        var erster = Path.Combine(firma.Ordner, "Belege", heute[..4], heute[5..7], heute + ".pdf");
        await spiegler.Abgleich(firma, token);

        // Gleichnamige Belege: der nächste zieht auf den Platz des gelöschten.
        await LoescheImPortal(p, token, "beleg", a);
        await spiegler.Abgleich(firma, token);
        // After a is deleted, b's content now sits at the first file name.
        Assert.Equal("%PDF-1.4 B", File.ReadAllText(erster));

        // Steht dort etwas im Weg, bleibt der dritte an seiner Stelle gemerkt und zieht beim nächsten Mal um.
        await LoescheImPortal(p, token, "beleg", b);
        File.Delete(erster);
        // A directory at the target path blocks c from moving there.
        Directory.CreateDirectory(erster);
        await spiegler.Abgleich(firma, token);
        Directory.Delete(erster);
        // Once the directory is gone, the next sync completes the move. The Upload folder never
        // appears, so nothing was treated as foreign.
        await spiegler.Abgleich(firma, token);
        Assert.Equal("%PDF-1.4 C", File.ReadAllText(erster));
        Assert.False(Directory.Exists(Path.Combine(firma.Ordner, "Upload")));
    }

    [Fact]
    public async Task Fremde_Marke_liest_die_Ablage_neu_und_fehlender_Zugang_steht_im_Stand()
    {
        await using var p = await Stubportal.Starte();
        var token = await p.Token();
        await p.LadeHoch(token, "tanken.pdf", "application/pdf", "%PDF-1.4 Tanken"u8.ToArray());
        var firma = NeueFirma(p);
        // This first Spiegler stores its data under p.Ordner, which the second Spiegler reuses.
        await new Spiegler(p.Client, p.Ordner).Abgleich(firma, token);
        Assert.Equal(2, Dateien(firma).Length);

        // Ein anderes Portal kennt die gemerkte Marke nicht (410): die Ablage wird ganz neu gelesen.
        await using var neu = await Stubportal.Starte();
        // The new portal shares the old state folder, so it receives the stored marker and answers
        // 410.
        var spiegler = new Spiegler(neu.Client, p.Ordner);
        await spiegler.Abgleich(firma, await neu.Token());
        // After the full reread, the receipt the new portal does not know is gone and only the
        // seeded invoice remains.
        Assert.Equal(["Rechnungen/2026/12/2026-12-02 Kunde AG 119,00 EUR.pdf"], Dateien(firma));

        // An invalid token is recorded as "HTTP 401" in the state, and the local files are left
        // untouched.
        await spiegler.Abgleich(firma, "abgelaufen");
        Assert.Equal("HTTP 401", spiegler.StandVon("7").Fehler);
        Assert.Single(Dateien(firma));
    }

    [Fact]
    public async Task Gedrosselt_bleibt_der_Rest_fuer_den_naechsten_Lauf()
    {
        await using var p = await Stubportal.Starte();
        var token = await p.Token();
        await p.LadeHoch(token, "tanken.pdf", "application/pdf", "%PDF-1.4 Tanken"u8.ToArray());
        var firma = NeueFirma(p);
        // With Drossel(1) only one of the two portal files, the invoice and the receipt, arrives
        // in this run. The overview then shows one local file and one that is not.
        var spiegler = new Spiegler(p.Client, p.Ordner, null, 90, new Drossel(1));

        await spiegler.Abgleich(firma, token);
        Assert.Single(Dateien(firma));
        Assert.Equal([false, true], spiegler.Uebersicht(firma, []).Select(d => d.Lokal).Order());
    }
}
