/*
 * Keeps one client's "melvevel Cloud" folder inside the company folder in step with the portal's
 * file list, one run at a time across all clients. A run reads the stored state, fetches the
 * portal list (passing the saved Etag), scans the local folder and hands the stored base, the
 * local entries and the server entries to Eigene.Plan. Each planned action is then carried out,
 * and results go into a copy of the base and into a Bericht. Failed actions are mostly left
 * unrecorded so the next run plans them again. At the end the state file is rewritten and the
 * report is kept for BerichtVon.
 */
using System.Text.Json;

namespace VallaVel;

/// <summary>
/// Gleicht den Ordner „melvevel Cloud“ im Ordner der Firma mit den eigenen Dateien im Portal ab.
/// </summary>
public sealed class EigeneAbgleich
{
  /// <summary>
  /// Result of one run: counters, an optional portal message or error text, and lists of paths
  /// reported as too large, linked or not nameable in the portal.
  /// </summary>
  public sealed class Bericht
  {
    public int Hochgeladen;
    public int Geladen;
    public int Konflikte;
    public int LoeschungenOffen;
    public string? Meldung;
    public string? Fehler;
    public List<string> ZuGross = [];
    public List<string> NameGehtNicht = [];
  }

  private PortalClient _portal;
  private string _daten;
  private readonly Drossel _drossel;
  /// <summary>
  /// Last report per client, replaced when each run ends.
  /// </summary>
  private readonly Dictionary<string, Bericht> _berichte = [];
  /// <summary>
  /// Lets only one run at a time proceed, whatever the client.
  /// </summary>
  private readonly SemaphoreSlim _reihe = new(1, 1);
  private readonly Action<string> _papierkorb;

  public EigeneAbgleich(PortalClient portal, string daten,
    Action<string>? papierkorb = null, Drossel? drossel = null)
  {
    _portal = portal;
    _daten = daten;
    _drossel = drossel ?? Drossel.Gemeinsam;
    // The default trash moves a file or whole folder into "papierkorb" under the data folder, with
    // a fresh GUID in front of the name so that equal names never collide.
    _papierkorb = papierkorb ?? (p =>
    {
      var ziel = Path.Combine(_daten, "papierkorb", Guid.NewGuid() + "-" + Path.GetFileName(p));
      Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
      if (Directory.Exists(p)) Directory.Move(p, ziel);
      else File.Move(p, ziel);
    });
  }

  /// <summary>
  /// Gives an empty report for a client that has had no run yet.
  /// </summary>
  public Bericht BerichtVon(string mandant) =>
    _berichte.TryGetValue(mandant, out var b) ? b : new Bericht();

  // ---------- Speicher ----------

  private sealed class Gespeichert
  {
    /// <summary>
    /// Keyed by portal id: path, hashes, size, write time and Kennung from the last point both
    /// sides agreed.
    /// </summary>
    public Dictionary<int, Eigene.BasisEintrag>? Basis { get; set; }
    public List<Eigene.Server> Liste { get; set; } = [];
    public string? Etag { get; set; }
    /// <summary>
    /// Path to local write time of versions reported as not nameable, so each version is reported
    /// once; folders and moves use 0.
    /// </summary>
    public Dictionary<string, double>? Namen { get; set; }
    /// <summary>
    /// Path to write time of files reported as over the size limit, so each version is reported
    /// once.
    /// </summary>
    public Dictionary<string, double> ZuGross { get; set; } = [];
  }

  private string DateiVon(string mandant) => Path.Combine(_daten, $"eigene-{mandant}.json");

  /// <summary>
  /// A missing or unreadable file, or bad JSON, yields fresh state: no Etag, so the full list is
  /// fetched, and no base, so the plan starts from scratch.
  /// </summary>
  private Gespeichert Lies(string mandant)
  {
    try
    {
      return JsonSerializer.Deserialize<Gespeichert>(File.ReadAllText(DateiVon(mandant))) ?? new();
    }
    catch { return new(); }
  }

  /// <summary>
  /// Writes to a ".neu" file and then moves it over the old one, so the state file is replaced in
  /// one step rather than left half written.
  /// </summary>
  private void Schreibe(Gespeichert g, string mandant)
  {
    var datei = DateiVon(mandant);
    var n = datei + ".neu";
    File.WriteAllText(n, JsonSerializer.Serialize(g));
    File.Move(n, datei, true);
  }

  /// <summary>Liest beim nächsten Mal die Liste ganz neu.</summary>
  public void LiesNeu(string mandant)
  {
    // Only the Etag is cleared. The base and the stored list stay, so the next run fetches the
    // full list and still compares it with the old agreement.
    var g = Lies(mandant);
    g.Etag = null;
    Schreibe(g, mandant);
  }

  /// <summary>Vergisst den Stand eines Mandanten.</summary>
  public void Vergiss(string mandant)
  {
    // A failed delete is ignored; the report is dropped either way.
    try { File.Delete(DateiVon(mandant)); } catch { }
    _berichte.Remove(mandant);
  }

  // ---------- Lokaler Ordner ----------

  private static string Rel(string wurzel, string voll) =>
    Path.GetRelativePath(wurzel, voll).Replace(Path.DirectorySeparatorChar, '/').Normalize(System.Text.NormalizationForm.FormC);

  /// <summary>
  /// Every action path goes through this check, so a planned path that points outside the root
  /// throws instead of touching other files.
  /// </summary>
  private static string Voll(string wurzel, string pfad)
  {
    if (!Innerhalb(wurzel, pfad))
      throw new IOException($"Pfad liegt nicht im Ordner: {pfad}");
    return Path.Combine(wurzel, pfad.Replace('/', Path.DirectorySeparatorChar));
  }

  /// <summary>
  /// Resolves both paths fully and rejects a result that climbs out or is rooted. For example,
  /// "a/../b" gives "b" and passes, while "../x" gives "..\x" and fails. Any exception counts as
  /// outside.
  /// </summary>
  private static bool Innerhalb(string wurzel, string pfad)
  {
    try
    {
      var basis = Path.GetFullPath(wurzel);
      var voll = Path.GetFullPath(Path.Combine(wurzel, pfad.Replace('/', Path.DirectorySeparatorChar)));
      var rel = Path.GetRelativePath(basis, voll);
      return rel != ".." &&
        !rel.StartsWith(".." + Path.DirectorySeparatorChar) &&
        !rel.StartsWith(".." + Path.AltDirectorySeparatorChar) &&
        !Path.IsPathRooted(rel);
    }
    catch { return false; }
  }

  /// <summary>
  /// Size and write time in seconds since the Unix epoch. A directory gives (0, 0); a missing entry
  /// or any failure gives null.
  /// </summary>
  private static (long Groesse, double Zeit)? Stempel(string voll)
  {
    try
    {
      var datei = new FileInfo(voll);
      if (!datei.Exists) return Directory.Exists(voll) ? (0, 0) : null;
      return (datei.Length, (datei.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds);
    }
    catch { return null; }
  }

  /// <summary>
  /// Walks the tree depth first with an explicit stack and skips folders that cannot be listed.
  /// Hidden, system and skipped names are left out. Links and reparse points are neither followed
  /// nor listed as entries, only returned in the second list.
  /// </summary>
  public (List<Eigene.Lokal>, List<string>) Scanne(string wurzel)
  {
    var lokal = new List<Eigene.Lokal>();
    var verknuepft = new List<string>();
    var offen = new Stack<string>();
    offen.Push(wurzel);
    while (offen.Count > 0)
    {
      var ordner = offen.Pop();
      List<FileSystemInfo> eintraege;
      try { eintraege = new DirectoryInfo(ordner).EnumerateFileSystemInfos().ToList(); }
      catch { continue; }
      foreach (var eintrag in eintraege)
      {
        if (Eigene.Uebersprungen(eintrag.Name) ||
            eintrag.Attributes.HasFlag(FileAttributes.Hidden) ||
            eintrag.Attributes.HasFlag(FileAttributes.System))
          continue;
        var rel = Rel(wurzel, eintrag.FullName);
        if (eintrag.Attributes.HasFlag(FileAttributes.ReparsePoint) || eintrag.LinkTarget != null)
          verknuepft.Add(rel);
        else if (eintrag is DirectoryInfo)
        {
          lokal.Add(new Eigene.Lokal(rel, true, 0, 0, 0));
          offen.Push(eintrag.FullName);
        }
        else if (eintrag is FileInfo datei)
          lokal.Add(new Eigene.Lokal(rel, false, datei.Length,
            (datei.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds, Eigene.Kennung(datei.FullName, false)));
      }
    }
    return (lokal, verknuepft);
  }

  // ---------- Abgleich ----------

  public async Task<Bericht> Abgleich(Firma firma, string token, bool loeschenImPortal = true, bool bestaetigt = false)
  {
    await _reihe.WaitAsync();
    var bericht = new Bericht();
    // The report is stored even if the run throws; the exception still reaches the caller.
    try { await AbgleichIntern(firma, token, loeschenImPortal, bestaetigt, bericht); }
    finally { _berichte[firma.Mandant] = bericht; _reihe.Release(); }
    return bericht;
  }

  private async Task AbgleichIntern(Firma firma, string token, bool loeschenImPortal, bool bestaetigt, Bericht bericht)
  {
    // Runs only when the company folder exists and its Kennung equals the client; otherwise
    // nothing is read or written.
    if (!Directory.Exists(firma.Ordner) || firma.Kennung != firma.Mandant)
    {
      bericht.Fehler = FehlerTexte.Nummer(Fehlernummer.D1004);
      return;
    }
    var wurzel = Path.Combine(firma.Ordner, Eigene.Ordner);
    Directory.CreateDirectory(wurzel);
    string ImOrdner(string p) => Voll(wurzel, p);

    var g = Lies(firma.Mandant);

    // If the throttle refuses, the run ends before any request, with an empty report and unchanged
    // state.
    if (!_drossel.Darf()) return;
    try
    {
      // A null result leaves the stored list and Etag in place, so the last known list is planned
      // against.
      var liste = await _portal.Dateien(token, g.Etag);
      if (liste != null)
      {
        g.Liste = liste.Eintraege;
        g.Etag = liste.Etag;
      }
    }
    catch (ApiFehler ex)
    {
      // Status 0 gives the D3001 text and any other status gives "HTTP n". The run stops before
      // scanning.
      bericht.Fehler = ex.Status == 0 ? FehlerTexte.Nummer(Fehlernummer.D3001) : $"HTTP {ex.Status}";
      return;
    }

    var (lokal, verknuepft) = Scanne(wurzel);
    // Links are reported together with the oversized files.
    bericht.ZuGross.AddRange(verknuepft.Select(v => v + " (Verknüpfung oder Platzhalter, wird nicht abgeglichen)"));

    var basis = g.Basis;
    // Ist eine Seite leer, passt die Basis nicht mehr – sonst gälte alles als gelöscht. Dann von vorn.
    if (basis is { Count: > 0 } && (g.Liste.Count == 0 || lokal.Count == 0))
      basis = null;
    var serverNachId = new Dictionary<int, Eigene.Server>();
    // If an id appears twice, the first entry wins.
    foreach (var s in g.Liste) serverNachId.TryAdd(s.Id, s);

    // Treats a local file and a server entry as equal only when the server has a hash and the
    // local file's SHA-256 matches it.
    var plan = Eigene.Plan(basis, lokal, g.Liste,
      (l, s) => s.Sha256 != null && Format.Sha256(ImOrdner(l.Pfad)) == s.Sha256);

    var loeschungen = plan.Count(a => a is
      Eigene.Aktion.ServerLoeschen or Eigene.Aktion.LokalPapierkorb);
    // The divisor is the stored base size, at least 1. For example, 5 deletions against 20 base
    // entries gives 0.25 and counts as many, 5 against 100 does not, and 11 always does.
    var nenner = Math.Max(1, g.Basis?.Count ?? 0);
    // Bis zu zwei Stück, oder bis zu zehn und höchstens 20 % der Dateien, sind nicht „viele“.
    var viele = loeschungen > 10 || (loeschungen > 2 && (double)loeschungen / nenner > 0.20);
    if (viele && !bestaetigt)
      bericht.LoeschungenOffen = loeschungen;

    // Starts from the stored base, even when the plan was made without it; the actions then update
    // this copy.
    var neueBasis = g.Basis != null
      ? new Dictionary<int, Eigene.BasisEintrag>(g.Basis)
      : new Dictionary<int, Eigene.BasisEintrag>();
    // Set after a 507 reply; stops further uploads, including conflict copies, for the rest of the
    // run.
    var hochladenGesperrt = false;
    var namen = g.Namen ?? new Dictionary<string, double>();

    // Records the agreed state for an id from the local file as it is now. The entry is skipped
    // when the path is outside the root or no longer exists. The folder flag comes from the server
    // entry, or from the disk when there is none.
    void Merken(int id, string pfad, Eigene.Server? s)
    {
      if (!Innerhalb(wurzel, pfad)) return;
      var st = Stempel(ImOrdner(pfad));
      if (st == null) return;
      neueBasis[id] = new Eigene.BasisEintrag(
        pfad, s?.Ordner ?? Directory.Exists(ImOrdner(pfad)), s?.Sha256, st.Value.Groesse, st.Value.Zeit,
        Eigene.Kennung(ImOrdner(pfad), Directory.Exists(ImOrdner(pfad))));
    }

    void DateiNichtBenennbar(string pfad, double zeit)
    {
      // Nur einmal je Fassung melden – sonst käme bei jedem Lauf dieselbe Meldung.
      if (!namen.TryGetValue(pfad, out var alt) || alt != zeit)
      {
        bericht.NameGehtNicht.Add(pfad);
        namen[pfad] = zeit;
      }
    }

    foreach (var aktion in plan)
    {
      switch (aktion)
      {
        case Eigene.Aktion.Hochladen(var pfad, var bekanntId):
          if (hochladenGesperrt) break;
          var stempel = Stempel(ImOrdner(pfad));
          if (stempel == null) break;
          var (groesse, zeit) = stempel.Value;
          if (groesse > Eigene.MaxBytes)
          {
            if (g.ZuGross.TryGetValue(pfad, out var z) && z == zeit) break;
            bericht.ZuGross.Add(pfad);
            g.ZuGross[pfad] = zeit;
            break;
          }
          // Im Portal nicht benennbar. Dasselbe bleibt immer so – also
          // nicht bei jedem Lauf neu versuchen, sondern nur bei einer neuen Fassung.
          if (Eigene.NameGehtNicht(pfad))
          {
            DateiNichtBenennbar(pfad, zeit);
            break;
          }
          // A version already recorded as not nameable is skipped until its write time changes.
          if (namen.TryGetValue(pfad, out var zuletzt) && zuletzt == zeit) break;
          // Skipped this run when Format.Lesesperre returns false.
          if (!Format.Lesesperre(ImOrdner(pfad))) break;
          if (!_drossel.Darf()) break;
          // The hash from the last agreed base entry, if any, goes along with the upload.
          var alt = bekanntId != null && g.Basis != null && g.Basis.TryGetValue(bekanntId.Value, out var b) ? b : null;
          try
          {
            var neu = await _portal.DateiHochladen(pfad, ImOrdner(pfad), token, alt?.Sha256);
            Merken(neu.Id, pfad, neu);
            bericht.Hochgeladen++;
          }
          catch (ApiFehler ex) when (ex.Status == 409) { g.Etag = null; /* beim nächsten Mal die Liste neu lesen */ }
          catch (ApiFehler ex) when (ex.Status == 507) { bericht.Meldung = ex.Meldung; hochladenGesperrt = true; }
          catch (ApiFehler ex) when (ex.Status == 422) { DateiNichtBenennbar(pfad, zeit); }
          catch { /* beim nächsten Mal noch mal */ }
          break;

        case Eigene.Aktion.OrdnerAnlegen(var pfad):
          // Folder names are recorded with time 0, so one refused folder is reported once.
          if (Eigene.NameGehtNicht(pfad)) { DateiNichtBenennbar(pfad, 0); break; }
          if (!_drossel.Darf()) break;
          try { await _portal.DateiOrdner(pfad, token); }
          catch { /* beim nächsten Mal */ }
          break;

        case Eigene.Aktion.Herunterladen(var id, var pfad):
          if (!_drossel.Darf()) break;
          if (!Innerhalb(wurzel, pfad)) break;
          var ziel = ImOrdner(pfad);
          Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
          // Downloads to a hidden temporary name in the target folder. The target is replaced only
          // after a complete download, and the temporary file is removed on failure.
          var temp = Path.Combine(Path.GetDirectoryName(ziel)!, $".{Guid.NewGuid()}.melvevel-laden");
          try
          {
            await _portal.DateiLaden(id, token, temp);
            // Clears attributes such as read-only on the target before the move replaces it.
            if (File.Exists(ziel)) File.SetAttributes(ziel, FileAttributes.Normal);
            File.Move(temp, ziel, true);
            Merken(id, pfad, serverNachId.GetValueOrDefault(id));
            bericht.Geladen++;
          }
          catch
          {
            try { File.Delete(temp); } catch { }
          }
          break;

        case Eigene.Aktion.LokalOrdner(var pfad):
          try { Directory.CreateDirectory(ImOrdner(pfad)); }
          catch { }
          break;

        case Eigene.Aktion.ServerVerschieben(var id, var nach):
          if (Eigene.NameGehtNicht(nach)) { DateiNichtBenennbar(nach, 0); break; }
          if (!_drossel.Darf()) break;
          try
          {
            await _portal.DateiVerschieben(id, nach, token);
            // The base follows the move only for ids it already holds.
            if (neueBasis.TryGetValue(id, out var eintrag)) neueBasis[id] = eintrag with { Pfad = nach };
          }
          catch { /* beim nächsten Mal */ }
          break;

        case Eigene.Aktion.LokalVerschieben(var von, var nach):
          try
          {
            // Creates the parent first. A path outside the root throws inside ImOrdner and is
            // swallowed like any other failure.
            Directory.CreateDirectory(Path.GetDirectoryName(ImOrdner(nach))!);
            if (Directory.Exists(ImOrdner(von)))
              Directory.Move(ImOrdner(von), ImOrdner(nach));
            else
              File.Move(ImOrdner(von), ImOrdner(nach));
          }
          catch { }
          break;

        case Eigene.Aktion.ServerLoeschen(var id, _):
          // With portal deletes off, each one is counted as pending. With many unconfirmed, the
          // total was set earlier, so it is not counted again. A skipped delete keeps its base
          // entry.
          if (!loeschenImPortal || viele && !bestaetigt) { if (viele && !bestaetigt) break; bericht.LoeschungenOffen++; break; }
          if (!_drossel.Darf()) break;
          try { await _portal.DateiLoeschen(id, token); neueBasis.Remove(id); }
          catch { /* beim nächsten Mal */ }
          break;

        case Eigene.Aktion.LokalPapierkorb(var pfad):
          if (viele && !bestaetigt) break;
          try { _papierkorb(ImOrdner(pfad)); }
          catch { }
          break;

        // Keeps both copies. The local file gets a conflict name unused on either side and is
        // uploaded as a new file, then the server version is downloaded to the original path.
        case Eigene.Aktion.Konflikt(var pfad, var serverId):
          if (!Innerhalb(wurzel, pfad)) break;
          var zweit = Eigene.KonfliktName(pfad, k =>
            lokal.Any(l => l.Schluessel == k) || g.Liste.Any(s => s.Schluessel == k));
          // If the rename fails, nothing else happens and no conflict is counted.
          try { File.Move(ImOrdner(pfad), ImOrdner(zweit)); }
          catch { break; }
          bericht.Konflikte++;
          if (!hochladenGesperrt && _drossel.Darf())
          {
            try
            {
              var neu = await _portal.DateiHochladen(zweit, ImOrdner(zweit), token);
              Merken(neu.Id, zweit, neu);
            }
            catch { /* beim nächsten Mal als neu */ }
          }
          if (!_drossel.Darf()) break;
          temp = Path.Combine(Path.GetDirectoryName(ImOrdner(pfad))!, $".{Guid.NewGuid()}.melvevel-laden");
          try
          {
            await _portal.DateiLaden(serverId, token, temp);
            // Moves without overwrite, so an entry that appeared at the path makes the move fail
            // and the temporary file is deleted.
            File.Move(temp, ImOrdner(pfad));
            Merken(serverId, pfad, serverNachId.GetValueOrDefault(serverId));
          }
          catch
          {
            try { File.Delete(temp); } catch { }
          }
          break;

        case Eigene.Aktion.Vergessen(var id):
          neueBasis.Remove(id);
          break;

        case Eigene.Aktion.Merken(var id, var pfad):
          Merken(id, pfad, serverNachId.GetValueOrDefault(id));
          break;
      }
    }

    // Hat sich im Portal etwas geändert, die Liste beim nächsten Mal neu lesen.
    if (bericht.Hochgeladen + bericht.Geladen + bericht.Konflikte > 0 ||
        plan.Any(a => a is Eigene.Aktion.OrdnerAnlegen or Eigene.Aktion.ServerVerschieben or Eigene.Aktion.ServerLoeschen))
      g.Etag = null;
    // Ids whose actions failed keep their old base entries.
    g.Basis = neueBasis;
    // Gemerkte Namen von Dateien, die nicht mehr da sind, fallen raus.
    var vorhanden = lokal.Select(l => l.Pfad).ToHashSet();
    // Compared with the paths from this run's scan, so entries for deleted or renamed files drop
    // out.
    g.Namen = namen.Where(kv => vorhanden.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    Schreibe(g, firma.Mandant);
  }
}
