/*
 * Sichte scans a client's folder, records new or due files in the Warteschlange, waits once, and
 * only passes files whose Stand did not change meanwhile on to validation and a read-only working
 * copy with a SHA-256 hash. LadeHoch takes the queue's ready entries, packs them into batches and
 * sends them through IPortal. Each answer closes its entry, moves the original into a result
 * subfolder and deletes the copy. Both entry points share one semaphore, the queue and an
 * in-memory set of blocked clients. All times are Unix seconds from the optional clock.
 */
namespace VallaVel;

/// <summary>Einziehen (Sichten, Vorprüfen, Arbeitskopie) und Hochladen der Belege eines Mandanten.</summary>
public sealed class Ablauf
{
    /// <summary>
    /// Retry delays in seconds for files that are not yet stable, indexed by the entry's attempt
    /// count and capped at the last step, so attempt 0 waits 5 s and attempt 3 or more waits 300 s.
    /// </summary>
    private static readonly double[] FertigStufen = [5, 15, 60, 300];
    /// <summary>
    /// Retry delays in seconds after network or server errors, indexed the same way: attempt 2
    /// waits 900 s, and attempt 3 or more waits an hour.
    /// </summary>
    private static readonly double[] NetzStufen = [60, 300, 900, 3600];

    /// <summary>Dateien, die nie hochgeladen werden (Nebenprodukte des Betriebssystems).</summary>
    private static readonly HashSet<string> Uebersprungen = ["thumbs.db", "desktop.ini", ".ds_store"];

    /// <summary>Halbfertige Endungen (laufende Downloads) — gar nicht erst vormerken.</summary>
    private static readonly HashSet<string> Halbfertig = [".crdownload", ".part", ".download", ".tmp"];

    private readonly Warteschlange schlange;
    private readonly IPortal portal;
    private readonly string arbeit;
    private readonly Func<string, string> token;      // Mandant → Zugangstoken
    private readonly Action<Meldung>? melde;
    /// <summary>
    /// Optional clock for Jetzt and the month folder; when null, DateTime.UtcNow is used.
    /// </summary>
    private readonly Func<DateTime>? uhr;
    /// <summary>
    /// Upper size limit for a single file; the default 20971520 is 20 × 1024 × 1024 bytes.
    /// </summary>
    private readonly long maxBytes;

    /// <summary>Sichten und Hochladen laufen nie gleichzeitig.</summary>
    private readonly SemaphoreSlim reihe = new(1, 1);

    /// <summary>Mandanten, deren Hochladen der Server mit 403 abgelehnt hat — deren weitere Hochladeläufe entfallen.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> gesperrt = new();

    public Ablauf(Warteschlange schlange, IPortal portal, string arbeit, Func<string, string> token,
                  Action<Meldung>? melde = null, Func<DateTime>? uhr = null, long maxBytes = 20971520)
    { this.schlange = schlange; this.portal = portal; this.arbeit = arbeit; this.token = token; this.melde = melde; this.uhr = uhr; this.maxBytes = maxBytes; }

    /// <summary>
    /// Every time stored in the queue (next attempt, first seen, last change) is in this unit, so
    /// comparisons and offsets like 24 * 3600 are plain seconds.
    /// </summary>
    private double Jetzt => ((uhr?.Invoke() ?? DateTime.UtcNow) - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// Does nothing when no listener was given; a null file name is passed on as an empty string.
    /// </summary>
    private void Fehler(Fehlernummer n, string? datei = null, string firma = "", string grund = "")
        => melde?.Invoke(new Meldung(n, FehlerTexte.Text(n, datei ?? "", firma, grund), datei));

    /// <summary>Versteckte Einträge, Systemdateien, Office-Sperrdateien und Verknüpfungen.</summary>
    private static bool Versteckt(FileSystemInfo i)
        => i.Name.StartsWith('.') || i.Name.StartsWith("~$")
           || i.Attributes.HasFlag(FileAttributes.Hidden) || i.Attributes.HasFlag(FileAttributes.System)
           || i.Attributes.HasFlag(FileAttributes.ReparsePoint) || i.LinkTarget is not null;

    /// <summary>Kandidaten eines Mandanten — rekursive Sichtung. Die Zielordner auf oberster Ebene, versteckte Einträge,
    /// Verknüpfungen, halbfertige Dateien und Nebenprodukte sind ausgenommen.</summary>
    public List<string> Kandidaten(Firma firma)
    {
        // Walks depth-first with an explicit stack, so deep trees cause no recursion.
        var liste = new List<string>();
        var stapel = new Stack<DirectoryInfo>();
        stapel.Push(new DirectoryInfo(firma.Ordner));
        while (stapel.Count > 0)
        {
            var ordner = stapel.Pop();
            List<FileSystemInfo> eintraege;
            // The entries are materialised inside the try, so an error during enumeration skips
            // only this folder.
            try { eintraege = [.. ordner.EnumerateFileSystemInfos()]; } catch { continue; }   // unlesbarer Ordner: übersprungen
            foreach (var i in eintraege)
            {
                if (Versteckt(i)) continue;
                // Target folders are excluded only directly under the client folder; a subfolder
                // with the same name deeper down is still searched. Hidden folders and links are
                // never entered, because Versteckt is checked first.
                if (i is DirectoryInfo unter)
                { if (!Pfade.Gleich(ordner.FullName, firma.Ordner) || !Firma.Zielordner.Contains(unter.Name)) stapel.Push(unter); }
                else if (i is FileInfo datei && !Uebersprungen.Contains(datei.Name.ToLowerInvariant())
                         && !Halbfertig.Contains(datei.Extension.ToLowerInvariant())
                         && !datei.Extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                    liste.Add(datei.FullName);
            }
        }
        // Ordinal sorting fixes the processing order no matter how the file system enumerates.
        liste.Sort(StringComparer.Ordinal);
        return liste;
    }

    /// <summary>Sichtung eines Mandanten: bekannte Dateien unverändert → sonst Merken, Wartezeit, Vorprüfung, Arbeitskopie.</summary>
    public async Task Sichte(Firma firma, double wartezeit = 5)
    {
        // Waits until a running upload has finished; the semaphore stays held during the wait
        // below as well, so no batch starts in the meantime.
        await reihe.WaitAsync();
        try
        {
            if (!Directory.Exists(firma.Ordner)) { Fehler(Fehlernummer.D1004); return; }
            if (firma.Kennung != firma.Mandant) { Fehler(Fehlernummer.D4005, null, firma.Name); return; }
            var offen = new List<(string Pfad, Stand Vorher, Eintrag? Alt)>();
            foreach (var pfad in Kandidaten(firma))
            {
                // A file with an open entry is only looked at again if it is pre-registered and
                // its next attempt is due; every other state belongs to the upload side.
                var alt = schlange.OffenFuer(pfad);
                if (alt is not null && (alt.Zustand != Zustand.WartetAufFertig || alt.NaechsterVersuch > Jetzt)) continue;
                // Vanished and empty files are not registered, and they come up again on every run
                // until they have content.
                if (Stand.Von(pfad) is not { Groesse: > 0 } vorher) continue;
                // Only files without an open entry are checked against finished work with the same
                // Stand, so an unchanged file that was already processed is not picked up again.
                if (alt is null && schlange.Erledigt(pfad, vorher)) continue;
                offen.Add((pfad, vorher, alt));
            }
            if (offen.Count == 0) return;                                        // nichts zu prüfen: keine Wartezeit
            // The wait is the stability test: PruefeUndKopiere compares the Stand read afterwards
            // with the one recorded here.
            if (wartezeit > 0) await Task.Delay(TimeSpan.FromSeconds(wartezeit));
            foreach (var (pfad, vorher, alt) in offen) PruefeUndKopiere(pfad, vorher, alt, firma);
        }
        finally { reihe.Release(); }
    }

    private void PruefeUndKopiere(string pfad, Stand vorher, Eintrag? alt, Firma firma)
    {
        var name = Path.GetFileName(pfad);
        // If the file has disappeared during the wait, an existing entry is removed; no new one is
        // ever created for it.
        if (Stand.Von(pfad) is not Stand jetzt) { if (alt is not null) schlange.Entferne(alt.Id); return; }
        var id = alt?.Id ?? schlange.Neu(firma.Mandant, pfad, name, jetzt, Jetzt);
        // The first-seen time is kept across retries, which makes the 24-hour limit in NichtFertig
        // count from the first sighting.
        var gesehen = alt?.Gesehen ?? Jetzt;
        // A changed Stand or a failed read lock counts as "still being written" and leads to a
        // retry, not a rejection.
        if (jetzt != vorher || !Format.Lesesperre(pfad)) { NichtFertig(id, alt, gesehen, pfad, firma); return; }
        // The type check comes before the size check, so an unknown type is reported as D2001 even
        // when the file is also too large.
        var art = Dateiarten.Von(Path.GetFileName(pfad), pfad);
        if (art is null) { LehneAb(id, pfad, Fehlernummer.D2001, firma); return; }
        if (jetzt.Groesse > maxBytes) { LehneAb(id, pfad, Fehlernummer.D2002, firma); return; }
        // A file of a known type whose content is not yet complete for that format is retried, not
        // rejected.
        if (!Format.Vollstaendig(pfad, art.Value)) { NichtFertig(id, alt, gesehen, pfad, firma); return; }
        // Arbeitskopie, nur lesbar. Der Stand vor und nach dem Kopieren muss gleich bleiben.
        var kopie = Path.Combine(arbeit, firma.Mandant, Guid.NewGuid().ToString()); // Dateiname der Kopie: neue GUID
        string? hash;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(kopie)!);
            File.Copy(pfad, kopie);
        }
        catch (IOException io)
        {
            try { File.Delete(kopie); } catch { /* Aufräumung nach dem Kopierfehler: bestmöglich */ }
            // The low 16 bits of HResult hold the Win32 error code; 0x27 and 0x70 are the two
            // disk-full codes.
            var voll = (io.HResult & 0xFFFF) is 0x27 or 0x70;               // Laufwerk voll
            Fehler(voll ? Fehlernummer.D1005 : Fehlernummer.D1001, name);
            // Copy errors lead to a retry after the report, so the file is not moved away.
            NichtFertig(id, alt, gesehen, pfad, firma);
            return;
        }
        catch (Exception)
        {
            try { File.Delete(kopie); } catch { /* Aufräumung: bestmöglich */ }
            Fehler(Fehlernummer.D1001, name);
            NichtFertig(id, alt, gesehen, pfad, firma);
            return;
        }
        // The hash comes from the copy, and only if the original still matches the Stand from
        // before the wait, the copy has the same length and is complete for its format; otherwise
        // the copy is discarded and the file retried.
        hash = Stand.Von(pfad) is { } danach && danach == vorher && new FileInfo(kopie).Length == vorher.Groesse
               && Format.Vollstaendig(kopie, art.Value)
               ? Format.Sha256(kopie) : null;
        if (hash is null)
        {
            try { File.Delete(kopie); } catch { /* Aufräumung: bestmöglich */ }
            NichtFertig(id, alt, gesehen, pfad, firma);
            return;
        }
        // The copy is made read-only before the entry becomes ready, and RaeumeKopie lifts that
        // again before deleting it.
        File.SetAttributes(kopie, FileAttributes.ReadOnly);
        schlange.Bereit(id, kopie, hash, vorher, Jetzt);
        // Schon bekannter Inhalt: gleich als Dublette abschließen.
        if (schlange.HashBekannt(firma.Mandant, hash)) SchliesseAb(id, Zustand.Dublette, firma);
    }

    private void NichtFertig(long id, Eintrag? alt, double gesehen, string pfad, Firma firma)
    {
        // Example: first seen at 0, now 90000 s, which is more than 86400 s, so the file is
        // rejected as D1003; otherwise it stays pre-registered with the next delay from
        // FertigStufen.
        if (Jetzt - gesehen > 24 * 3600.0) { LehneAb(id, pfad, Fehlernummer.D1003, firma); return; }
        schlange.Setze(id, Zustand.WartetAufFertig, null, Jetzt + FertigStufen[Math.Min(alt?.Versuche ?? 0, FertigStufen.Length - 1)],
                       1, null, Jetzt);
    }

    private void LehneAb(long id, string pfad, Fehlernummer n, Firma firma, string grund = "")
    {
        // Sets the state first, then reports, then moves the original to "Nicht angenommen"
        // without comparing its Stand, and finally deletes the working copy.
        schlange.Setze(id, Zustand.Abgelehnt, FehlerTexte.Nummer(n), 0, 0, null, Jetzt);
        Fehler(n, Path.GetFileName(pfad), grund: grund);
        try { Verschiebe(pfad, Path.Combine(firma.Ordner, "Nicht angenommen")); } catch { /* kein Schreibrecht o. Ä.: der Sichtungslauf geht weiter */ }
        RaeumeKopie(id);
    }

    /// <summary>Hochladen eines Mandanten in Stapeln (höchstens 20 Dateien und 40 MB, je Stapel keine doppelten Namen
    /// oder Inhalte). Nach jedem Stapel werden schon bekannte Inhalte des Rests als Dubletten abgeschlossen.</summary>
    public async Task LadeHoch(Firma firma)
    {
        // Uses the same semaphore as Sichte, so sending never overlaps with checking and copying.
        await reihe.WaitAsync();
        try
        {
            // A mismatched Kennung is reported only by Sichte; here the upload is skipped
            // silently.
            if (firma.Kennung != firma.Mandant) return;
            var offen = schlange.Sendebereit(firma.Mandant, Jetzt);
            if (offen.Count == 0) return;
            // The block lasts as long as this instance, and these entries are parked without any
            // call to the portal.
            if (gesperrt.ContainsKey(firma.Mandant)) { foreach (var e in offen) schlange.Setze(e.Id, Zustand.Angehalten, FehlerTexte.Nummer(Fehlernummer.D4002), 0, 0, null, Jetzt); return; }   // 403 zuvor: kein Aufruf
            var token = this.token(firma.Mandant);
            if (token is null) { foreach (var e in offen) schlange.Setze(e.Id, Zustand.Angehalten, FehlerTexte.Nummer(Fehlernummer.D4001), 0, 0, null, Jetzt); Fehler(Fehlernummer.D4001, firma: firma.Name); return; }
            while (offen.Count > 0)
            {
                var stapel = new List<Eintrag>(); var bytes = 0L; var namen = new HashSet<string>(); var inhalte = new HashSet<string>();
                var rest = new List<Eintrag>();
                foreach (var e in offen)
                {
                    // Greedy packing in queue order: the first entry always fits even above 40
                    // MiB, so it is then sent alone. Example: 30, 15 and 5 MiB give a batch of 30
                    // + 5, and the 15 MiB file goes to the next round. A missing hash counts as
                    // "", so only one entry without a hash fits per batch.
                    if (stapel.Count < 20 && (stapel.Count == 0 || bytes + e.Groesse <= 40L * 1024 * 1024)
                        && !namen.Contains(e.Name) && !inhalte.Contains(e.Hash ?? "")) { stapel.Add(e); bytes += e.Groesse; namen.Add(e.Name); inhalte.Add(e.Hash ?? ""); }
                    else rest.Add(e);
                }
                // A failed batch ends the whole run; the entries not yet sent keep their state for
                // the next run.
                if (!await Sende(stapel, token, firma)) return;
                // Equal hashes are kept out of the same batch so that after this batch their
                // duplicates are recognised through HashBekannt and closed without a second
                // upload.
                offen = rest.Where(e =>
                {
                    if (e.Hash is null || !schlange.HashBekannt(firma.Mandant, e.Hash)) return true;
                    SchliesseAb(e.Id, Zustand.Dublette, firma);
                    return false;
                }).ToList();
            }
        }
        finally { reihe.Release(); }
    }

    private async Task<bool> Sende(List<Eintrag> stapel, string token, Firma firma)
    {
        // Only entries with a copy, a hash and a recognised type are uploaded; the rest get no
        // answer and go back to Bereit below.
        var uploaddateien = stapel.Where(e => e.Kopie is not null && e.Hash is not null)
                                  .Select(e => (e, art: Dateiarten.Von(e.Name, e.Kopie!))).Where(x => x.art is not null)
                                  .Select(x => new Uploaddatei(Dateiarten.UploadName(x.e.Name, x.art!.Value), Dateiarten.Mime(x.art!.Value), x.e.Kopie!, x.e.Hash!)).ToList();
        // All entries are marked as being sent before the call, including the ones left out of the
        // upload.
        foreach (var e in stapel) schlange.Setze(e.Id, Zustand.Laedt, null, 0, 0, null, Jetzt);
        try
        {
            var antworten = await portal.LadeHoch(uploaddateien, token);
            foreach (var e in stapel)
            {
                // Answers are matched by hash; an entry with no answer goes back to Bereit and is
                // offered again in a later run.
                if (e.Hash is null || !antworten.TryGetValue(e.Hash, out var st)) { schlange.Setze(e.Id, Zustand.Bereit, null, 0, 0, null, Jetzt); continue; }
                switch (st.Art)
                {
                    case UploadArt.Angenommen: SchliesseAb(e.Id, Zustand.Hochgeladen, firma, st.Id); break;
                    case UploadArt.Dublette: SchliesseAb(e.Id, Zustand.Dublette, firma, st.Id); break;
                    // Every other answer type counts as a rejection, with the portal's reason as
                    // the text for D2003.
                    default: SchliesseAb(e.Id, Zustand.Abgelehnt, firma, null, Fehlernummer.D2003, st.Grund ?? ""); break;   // Streitfall: Portal-Grund
                }
            }
            return true;
        }
        catch (ApiFehler ex) when (ex.Status == 401)
        { foreach (var e in stapel) schlange.Setze(e.Id, Zustand.Angehalten, FehlerTexte.Nummer(Fehlernummer.D4001), 0, 0, null, Jetzt); Fehler(Fehlernummer.D4001, null, firma.Name); return false; }
        catch (ApiFehler ex) when (ex.Status == 403)
        { gesperrt[firma.Mandant] = true; foreach (var e in stapel) schlange.Setze(e.Id, Zustand.Angehalten, FehlerTexte.Nummer(Fehlernummer.D4002), 0, 0, null, Jetzt); Fehler(Fehlernummer.D4002, null, grund: ex.Meldung); return false; }
        catch (ApiFehler ex) when (ex.Status is 413 or 422)
        {
            // The server rejected the request as too large or invalid, so each entry is resent on
            // its own to find the offending file; a one-entry batch cannot split further, so the
            // recursion stays one level deep.
            if (stapel.Count > 1)                                                   // der Stapel wird einzeln versucht
            {
                foreach (var e in stapel) schlange.Setze(e.Id, Zustand.Bereit, null, 0, 0, null, Jetzt);
                foreach (var e in stapel) if (!await Sende([e], token, firma)) return false;
                return true;
            }
            // A single rejected file is closed and the run goes on, because true lets LadeHoch
            // continue with the rest.
            SchliesseAb(stapel[0].Id, Zustand.Abgelehnt, firma, null, Fehlernummer.D2003, ex.Meldung); return true;
        }
        catch (ApiFehler ex)
        {
            var zuViele = ex.Status == 429;                                      // zu viele Anfragen
            // 429 is checked first, then status 500 or above, then timeout, and any other status
            // falls back to D3001.
            var n = zuViele ? Fehlernummer.D3004 : ex.Status >= 500 ? Fehlernummer.D3002 : ex.Zeitgrenze ? Fehlernummer.D3003 : Fehlernummer.D3001;
            // Example: an entry with 2 previous attempts is retried 900 s from now.
            foreach (var e in stapel) schlange.Setze(e.Id, Zustand.WartetAufNetz, FehlerTexte.Nummer(n), Jetzt + NetzStufen[Math.Min(e.Versuche, NetzStufen.Length - 1)], 1, null, Jetzt);
            Fehler(n);
            return false;
        }
        catch (Exception)                                                           // jede übrige Ausnahme: in einer Minute erneut
        {
            // This branch sends no message; the entries are only rescheduled 60 s ahead.
            foreach (var e in stapel) schlange.Setze(e.Id, Zustand.WartetAufNetz, FehlerTexte.Nummer(Fehlernummer.D3001), Jetzt + 60.0, 1, null, Jetzt);
            return false;
        }
    }

    private void SchliesseAb(long id, Zustand z, Firma firma, int? beleg = null, Fehlernummer? nummer = null, string grund = "")
    {
        // An entry no longer in the queue is left alone.
        if (schlange.Hole(id) is not { } e) return;
        // Nur verschieben, was noch unverändert liegt.
        if (Stand.Von(e.Quelle) is { } jetzt && jetzt == new Stand(e.Groesse, e.Geaendert))
        {
            // Uploaded files are sorted by the local month of the clock into
            // "Hochgeladen/yyyy-MM"; duplicates go to "Schon vorhanden", everything else to "Nicht
            // angenommen".
            var ordner = z == Zustand.Hochgeladen ? Path.Combine(firma.Ordner, "Hochgeladen", (uhr?.Invoke() ?? DateTime.UtcNow).ToLocalTime().ToString("yyyy-MM"))
                       : z == Zustand.Dublette ? Path.Combine(firma.Ordner, "Schon vorhanden")
                       : Path.Combine(firma.Ordner, "Nicht angenommen");
            // A failed move is ignored, and only for uploaded files is it reported as D1002.
            try { Verschiebe(e.Quelle, ordner); }
            catch { if (z == Zustand.Hochgeladen) nummer = Fehlernummer.D1002; }   // Verschieben gescheitert: beim Hochgeladenen melden
        }
        // Rejected content is not remembered, so it never counts as a duplicate.
        if (z != Zustand.Abgelehnt && e.Hash is { } h) schlange.MerkeHash(e.Mandant, h);
        // The portal's document number is stored for uploads and duplicates.
        schlange.Setze(id, z, nummer is { } n ? FehlerTexte.Nummer(n) : null, 0, 0, beleg, Jetzt);
        if (nummer is { } nn) Fehler(nn, e.Name, grund: grund);
        RaeumeKopie(id);
    }

    private void RaeumeKopie(long id)
    {
        if (schlange.Hole(id)?.Kopie is not { } k) return;
        // File.Delete refuses read-only files, which is why the attribute is lifted first.
        try { File.SetAttributes(k, FileAttributes.Normal); File.Delete(k); }   // Schreibschutz der Arbeitskopie zuerst aufheben
        catch { /* bleibt ggf. stehen; schadet nicht */ }
        // The copy reference is cleared even if the delete failed.
        schlange.OhneKopie(id);
    }

    private static string Verschiebe(string quelle, string ordner)
    {
        Directory.CreateDirectory(ordner);
        var basis = Path.GetFileNameWithoutExtension(quelle); var endung = Path.GetExtension(quelle);
        var ziel = Path.Combine(ordner, Path.GetFileName(quelle));
        // Example: if "Beleg.pdf" is taken, the file becomes "Beleg (2).pdf", then "Beleg
        // (3).pdf", and so on.
        for (var n = 2; File.Exists(ziel) || Directory.Exists(ziel); n++) ziel = Path.Combine(ordner, $"{basis} ({n}){endung}");   // ein Verzeichnis im Weg zählt wie eine belegte Datei
        // File.Move does not overwrite, so a target created in the meantime throws, and the
        // callers catch that.
        File.Move(quelle, ziel);
        return ziel;
    }
}
