// Der Ordner „melvevel Cloud“ der Firma, wie Modell ihn mit EigeneAbgleich.Abgleich(firma, token, true, freigegeben) abgleicht.
namespace VallaVel.Tests;

public class EigeneTests
{
    sealed record Lauf(Stubportal P, string Token, Firma Firma, EigeneAbgleich Eigene, string Daten)
    {
        public string Cloud => Path.Combine(Firma.Ordner, "melvevel Cloud");

        public Task<EigeneAbgleich.Bericht> Runde(bool freigegeben = false) => Eigene.Abgleich(Firma, Token, true, freigegeben);

        public async Task<Eigene.Server> ImPortalAblegen(string pfad, string inhalt, string? basisSha = null)
        {
            var datei = Path.Combine(P.Ordner, Guid.NewGuid().ToString());
            File.WriteAllText(datei, inhalt);
            return await P.Client.DateiHochladen(pfad, datei, Token, basisSha);
        }

        /// <summary>
        /// Sorts by ordinal path so the asserts can compare against fixed arrays. Uppercase sorts
        /// before lowercase, so "Verträge/…" comes before "notiz.txt".
        /// </summary>
        public async Task<List<Eigene.Server>> ImPortal() => (await P.Client.Dateien(Token, null))!.Eintraege.OrderBy(s => s.Pfad, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Lists files only, not folders, with backslashes turned into slashes, so the same
        /// expected paths hold on every platform.
        /// </summary>
        public string[] Lokal() => Directory.EnumerateFiles(Cloud, "*", SearchOption.AllDirectories)
            .Select(d => Path.GetRelativePath(Cloud, d).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The data folder is separate from the company folder and is handed to EigeneAbgleich. The
    /// deletion test later expects a "papierkorb" folder inside it.
    /// </summary>
    static async Task<Lauf> Richte(Stubportal p)
    {
        var firma = new Firma("7", "Testfirma", Path.Combine(p.Ordner, "Testfirma"));
        firma.RichteEin();
        var daten = Directory.CreateDirectory(Path.Combine(p.Ordner, "daten")).FullName;
        Directory.CreateDirectory(Path.Combine(firma.Ordner, "melvevel Cloud"));
        return new(p, await p.Token(), firma, new EigeneAbgleich(p.Client, daten), daten);
    }

    [Fact]
    public async Task Neues_geht_hoch_und_Neues_aus_dem_Portal_kommt_herunter()
    {
        await using var p = await Stubportal.Starte();
        var l = await Richte(p);
        File.WriteAllText(Path.Combine(l.Cloud, "notiz.txt"), "lokal");
        await l.ImPortalAblegen("Verträge/miete.txt", "aus dem Portal");

        var b = await l.Runde();
        // One upload (notiz.txt) and one download (miete.txt), which also creates the local
        // "Verträge" folder.
        Assert.Equal((1, 1, 0, (string?)null), (b.Hochgeladen, b.Geladen, b.Konflikte, b.Fehler));
        Assert.Equal("aus dem Portal", File.ReadAllText(Path.Combine(l.Cloud, "Verträge", "miete.txt")));
        Assert.Equal(["Verträge/miete.txt", "notiz.txt"], (await l.ImPortal()).Where(s => !s.Ordner).Select(s => s.Pfad));
        // Die Belegung, die das Hauptfenster je Firma zeigt.
        Assert.Equal(5 + 14, (await p.Client.Ich(l.Token)).Speicher.BelegtBytes);

        // With nothing changed on either side, a second round moves nothing.
        b = await l.Runde();
        Assert.Equal((0, 0, 0), (b.Hochgeladen, b.Geladen, b.Konflikte));
    }

    [Fact]
    public async Task Geloeschtes_wird_auf_der_anderen_Seite_geloescht_viele_Loeschungen_erst_nach_Freigabe()
    {
        await using var p = await Stubportal.Starte();
        var l = await Richte(p);
        foreach (var n in new[] { "1", "2", "3", "4", "5", "6" })
            File.WriteAllText(Path.Combine(l.Cloud, n + ".txt"), n);
        Assert.Equal(6, (await l.Runde()).Hochgeladen);

        File.Delete(Path.Combine(l.Cloud, "1.txt"));
        // One file is deleted locally and one in the portal. Two of six is not enough to hold the
        // round back.
        await p.Client.DateiLoeschen((await l.ImPortal()).Single(s => s.Pfad == "2.txt").Id, l.Token);
        Assert.Equal(0, (await l.Runde()).LoeschungenOffen);
        Assert.Equal(["3.txt", "4.txt", "5.txt", "6.txt"], (await l.ImPortal()).Select(s => s.Pfad));
        Assert.Equal(["3.txt", "4.txt", "5.txt", "6.txt"], l.Lokal());
        // The file deleted in the portal is kept locally in the data folder's trash, under a name
        // ending in "-2.txt".
        Assert.EndsWith("-2.txt", Assert.Single(Directory.GetFiles(Path.Combine(l.Daten, "papierkorb"))));

        // Drei von vier sind „viele“: sie warten auf die Freigabe.
        foreach (var n in new[] { "3", "4", "5" })
            File.Delete(Path.Combine(l.Cloud, n + ".txt"));
        Assert.Equal(3, (await l.Runde()).LoeschungenOffen);
        Assert.Equal(4, (await l.ImPortal()).Count);
        // Only a round with freigegeben set carries out the three pending deletions.
        Assert.Equal(0, (await l.Runde(freigegeben: true)).LoeschungenOffen);
        Assert.Equal(["6.txt"], (await l.ImPortal()).Select(s => s.Pfad));
        Assert.Equal(["6.txt"], l.Lokal());

        // Ist der Ordner ganz leer, gilt nichts als gelöscht: die Datei kommt zurück.
        File.Delete(Path.Combine(l.Cloud, "6.txt"));
        Assert.Equal(1, (await l.Runde()).Geladen);
        Assert.Equal(["6.txt"], l.Lokal());
    }

    [Fact]
    public async Task Auf_beiden_Seiten_Geaendertes_behaelt_beide_Fassungen()
    {
        await using var p = await Stubportal.Starte();
        var l = await Richte(p);
        var plan = Path.Combine(l.Cloud, "plan.txt");
        File.WriteAllText(plan, "eins");
        await l.Runde();
        await l.ImPortalAblegen("plan.txt", "im Portal geändert", (await l.ImPortal()).Single().Sha256);
        File.WriteAllText(plan, "hier geändert");

        var b = await l.Runde();
        Assert.Equal(1, b.Konflikte);
        Assert.Equal("im Portal geändert", File.ReadAllText(plan));
        // The portal version keeps the original name. The local edit is saved as a "(Konflikt PC)"
        // copy, which is also uploaded.
        Assert.Equal("hier geändert", File.ReadAllText(Path.Combine(l.Cloud, "plan (Konflikt PC).txt")));
        Assert.Equal(["plan (Konflikt PC).txt", "plan.txt"], (await l.ImPortal()).Select(s => s.Pfad));

        // Zieht das Portal eine Datei dorthin um, wo hier eine neue liegt, weicht die neue.
        File.WriteAllText(Path.Combine(l.Cloud, "neu.txt"), "nur hier");
        await p.Client.DateiVerschieben((await l.ImPortal()).Single(s => s.Pfad == "plan.txt").Id, "neu.txt", l.Token);
        await l.Runde();
        Assert.Equal("im Portal geändert", File.ReadAllText(Path.Combine(l.Cloud, "neu.txt")));
        Assert.Equal("nur hier", File.ReadAllText(Path.Combine(l.Cloud, "neu (Konflikt PC).txt")));
        Assert.Equal(["neu (Konflikt PC).txt", "neu.txt", "plan (Konflikt PC).txt"], (await l.ImPortal()).Select(s => s.Pfad));
    }

    [Fact]
    public async Task Voller_Speicher_und_unbenennbare_Namen_werden_gemeldet_fehlender_Zugang_und_fremder_Ordner_halten_an()
    {
        // The limit is 10 bytes. "mehr als zehn Bytes" is 19 bytes, so its upload gets 507, which
        // is reported as the round's message.
        await using var p = await Stubportal.Starte(grenze: 10);
        var l = await Richte(p);
        File.WriteAllText(Path.Combine(l.Cloud, "gross.txt"), "mehr als zehn Bytes");
        File.WriteAllText(Path.Combine(l.Cloud, "Notiz."), "x");

        var b = await l.Runde();
        Assert.Equal(("Der Speicher von melvevel Cloud ist voll.", 0), (b.Meldung, b.Hochgeladen));
        Assert.Equal(["Notiz."], b.NameGehtNicht);
        // Dieselbe Fassung wird nur einmal gemeldet.
        Assert.Empty((await l.Runde()).NameGehtNicht);

        Assert.Equal("HTTP 401", (await l.Eigene.Abgleich(l.Firma, "abgelaufen")).Fehler);
        // A second company pointing at the same folder makes the round stop with error D1004.
        var fremd = new Firma("8", "Andere", l.Firma.Ordner);
        Assert.Equal(FehlerTexte.Nummer(Fehlernummer.D1004), (await l.Eigene.Abgleich(fremd, l.Token)).Fehler);
    }

    [Fact]
    public async Task Aus_dem_Papierkorb_Wiederhergestelltes_kommt_zurueck()
    {
        await using var p = await Stubportal.Starte();
        var l = await Richte(p);
        File.WriteAllText(Path.Combine(l.Cloud, "brief.txt"), "Brief");
        // The empty second file keeps the cloud folder from becoming empty after brief.txt is
        // deleted. Otherwise the round would treat the empty folder as nothing deleted and restore
        // the file.
        File.WriteAllText(Path.Combine(l.Cloud, "bleibt.txt"), "");
        await l.Runde();
        File.Delete(Path.Combine(l.Cloud, "brief.txt"));
        await l.Runde();

        // Wie Modell.StelleWiederHer: wiederherstellen, die Liste neu lesen, abgleichen.
        var eintrag = Assert.Single(await p.Client.Papierkorb(l.Token));
        // 5 bytes is the length of "Brief".
        Assert.Equal(("brief.txt", 5L), (eintrag.Pfad, eintrag.Groesse));
        await p.Client.Wiederherstellen(eintrag.Id, l.Token);
        l.Eigene.LiesNeu(l.Firma.Mandant);
        Assert.Equal(1, (await l.Runde()).Geladen);
        Assert.Equal("Brief", File.ReadAllText(Path.Combine(l.Cloud, "brief.txt")));
        Assert.Empty(await p.Client.Papierkorb(l.Token));
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiFehler>(() => p.Client.Wiederherstellen(eintrag.Id, l.Token))).Status);
    }
}
