// Spiegelung ins Dateisystem.
//
// Die Datenbank ist die autoritative Sicht; dies leitet daraus Dateien ab.
//
// Alles, was dies zum Geoeffnetwerden zwingt, laeuft ueber ISchutz: das ist
// der einzige Ort, der dafuer Windows-Rechte anfasst.
using System.Text.Json;

namespace VallaVel;

/// <summary>
/// Mirrors one company's portal archive into its folder, driven by a JSON register per company that
/// stores the change marker, the known entries and what was last written to disk per relative path.
/// Abgleich serializes runs, pages the portal's changes into the register, opens the mirror
/// folders, and sets files that others put there aside. It then applies the plan from Spiegel: it
/// moves, deletes and finally copies or downloads files under a per-minute limit and the shared
/// Drossel. Each written file is locked and stamped with size and time, and the folders are locked
/// again in a finally block. Stand per company feeds StandVon and progress callbacks.
/// </summary>
public sealed class Spiegler
{
    /// <summary>
    /// Vorhanden counts chosen targets already on disk, Gesamt all chosen targets, and Fehler holds
    /// the last error text or null.
    /// </summary>
    public sealed record Stand(int Vorhanden, int Gesamt, string? Fehler);

    public sealed record Datei(string Pfad, long Groesse, bool Lokal, bool Gewaehlt);

    private readonly PortalClient portal;
    private readonly string daten;
    private readonly int jeMinute;
    private readonly ISchutz schutz;
    private readonly Drossel drossel;
    /// <summary>
    /// Times (UTC) of downloads done by this instance; entries older than 60 seconds are dropped
    /// before each check against jeMinute.
    /// </summary>
    private readonly Queue<DateTime> downloads = new();
    // Was die Datenbank verspricht — nach dem Abgleich, auch wenn ein anderer Lauf das Register geschrieben hat.
    private readonly Dictionary<string, List<Spiegel.Ziel>> alleZiele = new();
    /// <summary>
    /// In-memory state per company, lost on restart; StandVon reports 0/0 without an error for
    /// unknown companies.
    /// </summary>
    private readonly Dictionary<string, Stand> staende = new();
    // Nur einer holt zur selben Zeit — sonst duerfen zwei Laeufe Dateien loeschen, die der andere eben laedt.
    private readonly SemaphoreSlim reihe = new(1, 1);

    public Spiegler(PortalClient portal, string daten, ISchutz? schutz = null, int jeMinute = 90, Drossel? drossel = null)
    {
        this.portal = portal;
        this.daten = daten;
        this.jeMinute = jeMinute;
        this.schutz = schutz ?? new EinfacherSchutz();
        // Ohne eigene Drossel teilen sich alle die gemeinsame.
        this.drossel = drossel ?? Drossel.Gemeinsam;
    }

    public Stand StandVon(string mandant) =>
        staende.TryGetValue(mandant, out var s) ? s : new(0, 0, null);

    // Alle Ziele mit ihrem Stand auf der Platte.
    public List<Datei> Uebersicht(Firma firma, IReadOnlyCollection<string> ausgeschlossen)
    {
        var reg = Lies(firma.Mandant) ?? new();
        var ziele = alleZiele.TryGetValue(firma.Mandant, out var gecached)
            ? gecached
            : Spiegel.Ziele(reg.Eintraege);
        return ziele.Select(z =>
        {
            // A target counts as local only when the register remembers the same version for that
            // path and the file still exists.
            var lokal = reg.Merk.TryGetValue(z.Pfad, out var gemerkt) && gemerkt.Version == z.Version
                && File.Exists(Voll(firma.Ordner, z.Pfad));
            return new Datei(z.Pfad, z.Eintrag.Groesse ?? 0, lokal, Spiegel.Gewaehlt(z.Pfad, ausgeschlossen));
        }).ToList();
    }

    // Spiegelordner samt Unterordnern und Dateien fuer den Benutzer wieder freigeben.
    public void GibFrei(Firma firma)
    {
        // Opens every subfolder and unlocks every file below each existing mirror folder, but does
        // not lock anything again afterwards.
        foreach (var s in Spiegel.SpiegelOrdner)
        {
            var o = Path.Combine(firma.Ordner, s);
            if (!Directory.Exists(o))
                continue;
            schutz.OeffneOrdner(o);
            foreach (var d in Directory.EnumerateDirectories(o, "*", SearchOption.AllDirectories))
                schutz.OeffneOrdner(d);
            foreach (var f in Directory.EnumerateFiles(o, "*", SearchOption.AllDirectories))
                schutz.Entsperre(f);
        }
    }

    // Register neu anfangen. Die Dateien bleiben liegen.
    public void Vergiss(string mandant)
    {
        // A missing or locked register file is ignored; the next Lies then yields an empty
        // register, so the next run starts a full sync without a marker.
        try { File.Delete(DateiVon(mandant)); }
        catch { }
        staende.Remove(mandant);
        alleZiele.Remove(mandant);
    }

    public async Task Abgleich(Firma firma, string token, IReadOnlyCollection<string>? ausgeschlossen = null,
        Action? fortschritt = null)
    {
        // Holds the single slot for the whole run, including downloads, so a second caller waits
        // until the first finishes.
        await reihe.WaitAsync();
        try { await AbgleichIntern(firma, token, ausgeschlossen ?? Array.Empty<string>(), fortschritt ?? (() => { })); }
        finally { reihe.Release(); }
    }

    private async Task AbgleichIntern(Firma firma, string token, IReadOnlyCollection<string> ausgeschlossen,
        Action fortschritt)
    {
        // A register that can't be read right now ends the run before anything counts as foreign.
        if (Lies(firma.Mandant) is not { } reg) return;
        // Entries are keyed by Schluessel so later pages can overwrite or remove them.
        var nach = reg.Eintraege.ToDictionary(e => e.Schluessel);
        var seite = 1;
        // With a stored marker the portal is asked only for changes since then; null asks for
        // everything.
        string? seit = reg.Marke;
        for (;;)
        {
            AblageSeite antwort;
            // On 410 the partial merge is discarded and paging restarts at page 1 without a
            // marker, so the result is built from the full listing.
            try { antwort = await portal.Ablage(token, seite, seit); }
            catch (ApiFehler e) when (e.Status == 410)
            {
                // Die API bietet dann die Vollfassung — das
                // Zwischenergebnis wird verworfen.
                nach.Clear();
                seit = null;
                seite = 1;
                continue;
            }
            catch (ApiFehler e)
            {
                // Kein Zugang ist die Hauptursache leerer Ordner, sonst nirgends sichtbar.
                staende[firma.Mandant] = StandVon(firma.Mandant) with
                {
                    Fehler = e.Status == 0 ? FehlerTexte.Nummer(Fehlernummer.D3001) : $"HTTP {e.Status}",
                };
                return;
            }
            // Within one page, new or changed entries are merged first and removed keys are
            // dropped afterwards.
            foreach (var e in antwort.Eintraege)
                nach[e.Schluessel] = e;
            foreach (var k in antwort.Entfernt)
                nach.Remove(k);
            if (antwort.Seite >= antwort.LetzteSeite)
            {
                // The marker is stored only after the last page; if that page carries none, the
                // old marker is kept.
                reg.Marke = antwort.Marke ?? reg.Marke;
                break;
            }
            seite++;
        }
        reg.Eintraege = nach.Values.ToList();

        var wurzel = firma.Ordner;
        foreach (var s in Spiegel.SpiegelOrdner)
            Directory.CreateDirectory(Path.Combine(wurzel, s));
        // Aufmachen, bevor Dateien angefasst werden — sonst scheitern Zugriffe auf gesperrte Ordner still.
        OrdnerSchutz(wurzel, false);
        try
        {
        // Fremdes zuerst einsammeln: sonst loescht der Abbau es weg bevor es
        // als Klau gilt und der Abgleich legt es umbenannt neu an.
        Pruefe(wurzel, reg);
        // Umziehen statt neu laden.
        var ziele = Spiegel.Ziele(reg.Eintraege);
        alleZiele[firma.Mandant] = ziele;
        var gewaehlt = ziele.Where(z => Spiegel.Gewaehlt(z.Pfad, ausgeschlossen)).ToList();
        // The plan is built only from chosen targets; the existence check lets Spiegel tell which
        // remembered files are really on disk.
        var plan = Spiegel.Bilde(gewaehlt, reg.Merk, relativ => File.Exists(Voll(wurzel, relativ)));
        // Unsafe source or target paths are skipped entirely, so their register entries stay as
        // they were.
        foreach (var (von, hin) in plan.Verschieben)
        {
            if (!HatZulaessigenPfad(von) || !HatZulaessigenPfad(hin))
                continue;
            // Das Portal liefert Pfade und Dateinamen; ohne diese Pruefung wuerde ein
            // gefaelschter Pfad den Spiegler ausserhalb seiner Ablage schreiben lassen.
            Directory.CreateDirectory(Path.GetDirectoryName(Voll(wurzel, hin))!);
            schutz.Entsperre(Voll(wurzel, von));
            // An outdated version at the target is replaced, as a download would replace it.
            schutz.Entsperre(Voll(wurzel, hin));
            try
            {
                File.Move(Voll(wurzel, von), Voll(wurzel, hin), true);
                schutz.SperreDatei(Voll(wurzel, hin));
                reg.Merk[hin] = reg.Merk[von];
                // The old path's entry goes only with a move that succeeded.
                reg.Merk.Remove(von);
            }
            catch { /* Die Datei bleibt an der alten Stelle. */ }
        }
        foreach (var d in plan.Loeschen.Where(HatZulaessigenPfad))
        {
            schutz.Entsperre(Voll(wurzel, d));
            try { File.Delete(Voll(wurzel, d)); }
            catch { }
            reg.Merk.Remove(d);
            // After each delete, emptied parent folders are removed up to, but not including, the
            // mirror folder.
            RaeumeLeereOrdner(Path.GetDirectoryName(Voll(wurzel, d))!, wurzel);
        }

        // Je Eintrag eine vorhandene Datei, von der sich kopieren laesst, statt neu zu laden.
        var neueste = new Dictionary<string, string>();
        foreach (var (pfad, m) in reg.Merk)
            if (File.Exists(Voll(wurzel, pfad)))
                neueste[m.Schluessel] = pfad;

        // Counts what is already in place, e.g. 40 chosen targets with 5 to load gives 35 of 40.
        staende[firma.Mandant] = new(gewaehlt.Count - plan.Laden.Count, gewaehlt.Count, null);
        // The register is saved before any download, so moves and deletes persist even if the
        // download phase stops early.
        Schreibe(reg, firma.Mandant);
        fortschritt();

        // Counts completed downloads; copies do not raise it.
        var geladen = 0;
        // Newest Datum first by ordinal string comparison, entries without a date last, and ties
        // broken by path descending.
        foreach (var z in plan.Laden.OrderByDescending(z => z.Eintrag.Datum ?? "", StringComparer.Ordinal)
                     .ThenByDescending(z => z.Pfad, StringComparer.Ordinal))
        {
            if (!HatZulaessigenPfad(z.Pfad)) continue;
            var jetzt = DateTime.UtcNow;
            while (downloads.Count > 0 && (jetzt - downloads.Peek()).TotalSeconds > 60)
                downloads.Dequeue();
            // Stops the whole download phase, not only this file, once 90 (by default) downloads
            // fall in the last 60 seconds or the shared Drossel refuses.
            if (downloads.Count >= jeMinute || !drossel.Darf(jetzt))
                break; // Den Stand traegt der naechste Lauf nach.

            var ziel = Voll(wurzel, z.Pfad);
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            if (File.Exists(ziel))
            {
                // Alte Fassung weg — Fremdes wurde schon eingesammelt.
                schutz.Entsperre(ziel);
                try { File.Delete(ziel); } catch { }
            }
            // Copying is used only when the remembered source has exactly the version this target
            // needs.
            if (neueste.TryGetValue(z.Eintrag.Schluessel, out var vorhanden)
                && reg.Merk.TryGetValue(vorhanden, out var gemerkt) && gemerkt.Version == z.Version)
            {
                // Schon da — vom eigenen Platz holen, nicht noch einmal laden; zaehlt nicht gegen die Grenze.
                try
                {
                    File.Copy(Voll(wurzel, vorhanden), ziel);
                    // Clears the read-only attribute the copy can bring over from the source so
                    // that the following timestamp and lock calls can work on it.
                    File.SetAttributes(ziel, File.GetAttributes(ziel) & ~FileAttributes.ReadOnly);
                    // Copies the source's write time so the stamp stored below matches and Pruefe
                    // accepts the copy on the next run.
                    File.SetLastWriteTimeUtc(ziel, File.GetLastWriteTimeUtc(Voll(wurzel, vorhanden)));
                    var stempel = Stempel(ziel);
                    schutz.SperreDatei(ziel);
                    reg.Merk[z.Pfad] = new(z.Version, z.Eintrag.Schluessel, stempel?.Groesse, stempel?.Zeit);
                    staende[firma.Mandant] = staende[firma.Mandant] with { Vorhanden = staende[firma.Mandant].Vorhanden + 1 };
                    continue;
                }
                catch { /* Kopieren ging schief — laden wie sonst. */ }
            }
            // The download goes to a temporary file in the data folder and is moved in only when
            // complete, so a half-loaded file never sits in the mirror.
            var temp = Path.Combine(daten, "laden-" + Guid.NewGuid());
            try
            {
                await portal.Original(z.Eintrag.Art, z.Eintrag.Id, token, temp);
                File.Move(temp, ziel);
                // Zeitstempel der Ablage statt der Ladezeit.
                if (z.Eintrag.Datum is { } datum && DateTime.TryParse(datum, out var geholt))
                {
                    File.SetLastWriteTime(ziel, geholt);
                    File.SetCreationTime(ziel, geholt);
                }
                var stempel = Stempel(ziel);
                schutz.SperreDatei(ziel);
                // The stamp is taken after the times are set, so it matches what Pruefe will see
                // later.
                reg.Merk[z.Pfad] = new(z.Version, z.Eintrag.Schluessel, stempel?.Groesse, stempel?.Zeit);
                // Later targets with the same key can now copy this fresh file.
                neueste[z.Eintrag.Schluessel] = z.Pfad;
                staende[firma.Mandant] = staende[firma.Mandant] with { Vorhanden = staende[firma.Mandant].Vorhanden + 1 };
                geladen++;
                downloads.Enqueue(DateTime.UtcNow);
            }
            catch (ApiFehler e)
            {
                try { File.Delete(temp); } catch { }
                // Ohne Verbindung, ohne Zugang, an der Obergrenze und bei Serverfehlern abbrechen; sonst naechste Datei.
                if (e.Status is 0 or 401 or 429 || e.Status >= 500)
                {
                    staende[firma.Mandant] = staende[firma.Mandant] with { Fehler = $"HTTP {e.Status}" };
                    break;
                }
            }
            catch
            {
                try { File.Delete(temp); } catch { }
            }
            // After every 10th download the register is saved and progress reported, limiting what
            // a crash can lose.
            if (geladen % 10 == 0)
            {
                Schreibe(reg, firma.Mandant);
                fortschritt();
            }
        }
        Schreibe(reg, firma.Mandant);
        fortschritt();
        }
        finally
        {
            // Runs after every path that got past opening the folders, including exceptions, so
            // the mirror folders never stay open.
            OrdnerSchutz(wurzel, true);
        }
    }

    // Groesse und Schreibzeit (Sekunden seit 1970, UTC) einer Datei; null, wenn sie nicht lesbar ist.
    private static (long Groesse, double Zeit)? Stempel(string pfad)
    {
        try
        {
            var i = new FileInfo(pfad);
            // Whole and fractional seconds since 1970 UTC, the same unit as the Zeit stored in
            // Merk.
            return (i.Length, (i.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds);
        }
        catch { return null; }
    }

    // Die Spiegelordner samt Unterordnern zu- oder freigeben.
    private void OrdnerSchutz(string wurzel, bool an)
    {
        foreach (var s in Spiegel.SpiegelOrdner)
        {
            var o = Path.Combine(wurzel, s);
            if (!Directory.Exists(o)) continue;
            var unten = new List<string> { o };
            unten.AddRange(Directory.EnumerateDirectories(o, "*", SearchOption.AllDirectories));
            if (an)
            {
                // Subfolders are locked before the folder above them, so locking a parent does not
                // block access to its children.
                unten.Reverse(); // Unterordner vor Oberordner.
                foreach (var d in unten)
                    schutz.SperreOrdner(d);
            }
            else
            {
                foreach (var d in unten)
                    schutz.OeffneOrdner(d);
            }
        }
    }

    // Spiegelordner gegen das Register pruefen: Veraendertes weg, Fremdes nach Upload.
    private void Pruefe(string wurzel, Gespeichert g)
    {
        var upload = Path.Combine(wurzel, Spiegel.UploadOrdner);
        foreach (var s in Spiegel.SpiegelOrdner)
        {
            var o = Path.Combine(wurzel, s);
            if (!Directory.Exists(o))
                continue;
            // The listing is copied first because files are deleted or moved while looping.
            foreach (var datei in Directory.EnumerateFiles(o, "*", SearchOption.AllDirectories).ToList())
            {
                // Systemeigenes nie anruehren.
                var name = Path.GetFileName(datei);
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase))
                    continue;
                var relativ = Path.GetRelativePath(wurzel, datei).Replace(Path.DirectorySeparatorChar, '/');
                // Paths resolving outside the root, such as those reached through links, are left
                // alone.
                if (relativ.StartsWith(".."))
                    continue;
                if (g.Merk.TryGetValue(relativ, out var m))
                {
                    // Aelteres Register ohne Stempel wird einmal nachgetragen — sonst waere ein aufgedrueckter Inhalt unsichtbar.
                    if (m.Groesse is null && Stempel(datei) is (var laenge, var zeit))
                    {
                        g.Merk[relativ] = m with { Groesse = laenge, Zeit = zeit };
                        schutz.SperreDatei(datei);
                        continue;
                    }
                    if (m.Groesse is long n && Stempel(datei) is (var groesse, var ist))
                    {
                        // Zwei Sekunden Spielraum fuer die Uhr des Dateisystems.
                        if (groesse == n && (m.Zeit is not double z || Math.Abs(z - ist) <= 2))
                            continue;
                        schutz.Entsperre(datei);
                        try { File.Delete(datei); } catch { }
                        g.Merk.Remove(relativ);
                    }
                    continue;
                }
                // Von aussen eingelegt: nach Upload einsammeln statt loeschen.
                schutz.Entsperre(datei);
                Directory.CreateDirectory(upload);
                // Name clashes get a counter, e.g. a.pdf becomes a (2).pdf, then a (3).pdf; a
                // failed move leaves the file where it was.
                var ziel = Path.Combine(upload, name);
                var nummer = 2;
                while (File.Exists(ziel))
                {
                    ziel = Path.Combine(upload, $"{Path.GetFileNameWithoutExtension(name)} ({nummer}){Path.GetExtension(name)}");
                    nummer++;
                }
                try { File.Move(datei, ziel); } catch { }
            }
        }
    }

    // Von der Datei hoch bis zum Spiegelordner, was leer ist: sonst bleiben
    // leere Ordner liegen. Den Spiegelordner selbst nicht anfassen — der
    // bleibt auch leer stehen.
    private static void RaeumeLeereOrdner(string ordner, string wurzel)
    {
        var o = ordner;
        while (Pfade.Unter(o, wurzel) && !Spiegel.SpiegelOrdner.Any(s => Pfade.Gleich(o, Path.Combine(wurzel, s))))
        {
            try
            {
                // A folder holding only desktop.ini counts as empty, and the recursive delete
                // removes that file too; any other entry or error stops the climb.
                if (Directory.EnumerateFileSystemEntries(o).Any(e =>
                    !Path.GetFileName(e).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    break;
                Directory.Delete(o, true);
            }
            catch { break; }
            o = Path.GetDirectoryName(o)!;
        }
    }

    private string DateiVon(string m) => Path.Combine(daten, $"spiegel-{m}.json");

    private Gespeichert? Lies(string m)
    {
        // A missing, malformed or null-deserializing register yields an empty one; one that is
        // there but can't be read now (locked, no access) yields null.
        try { return JsonSerializer.Deserialize<Gespeichert>(File.ReadAllText(DateiVon(m))) ?? new(); }
        catch (Exception e) when (e is UnauthorizedAccessException
            || e is IOException and not (FileNotFoundException or DirectoryNotFoundException)) { return null; }
        catch { return new(); }
    }

    private void Schreibe(Gespeichert g, string m)
    {
        var datei = DateiVon(m);
        var neu = datei + ".neu";
        // Writing to a side file and replacing the target means an interruption leaves the
        // previous register intact.
        File.WriteAllText(neu, JsonSerializer.Serialize(g));
        File.Move(neu, datei, true);
    }

    /// <summary>
    /// Register paths always use '/'; this converts them for the local file system.
    /// </summary>
    private static string Voll(string wurzel, string pfad) =>
        Path.Combine(wurzel, pfad.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// For a mirror folder named A, A/b.pdf passes, while A/../b.pdf or b.pdf without a mirror
    /// prefix fails; the ".." check splits on both slash kinds.
    /// </summary>
    internal static bool HatZulaessigenPfad(string p) =>
        Spiegel.SpiegelOrdner.Any(o => p.StartsWith(o + "/", StringComparison.Ordinal))
        && !p.Split('/', '\\').Contains("..");

    /// <summary>
    /// The register saved as JSON per company; Merk is keyed by relative path with '/' and records
    /// version, entry key and the size and time last written.
    /// </summary>
    private sealed class Gespeichert
    {
        public string? Marke { get; set; }
        public List<AblageEintrag> Eintraege { get; set; } = new();
        public Dictionary<string, Spiegel.Merk> Merk { get; set; } = new();
    }
}
