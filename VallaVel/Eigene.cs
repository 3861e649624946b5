/*
 * Holds the rules and the planner for two-way syncing of a folder: which names are skipped or
 * invalid, the normalized key under which paths compare, conflict names, and the file-system
 * identifier used to spot moves. Plan takes the state remembered from the last round, the local
 * listing and the server listing (each entry read with Server.Lies), and walks them in three
 * passes: entries the state knows, then server entries it does not know, then the local entries
 * left over. Each pass records what it has paired in shared sets, so later passes skip those
 * entries. The returned actions must be applied in list order, because later actions use paths
 * that earlier moves create.
 */
using System.Text.Json;

namespace VallaVel;

/// <summary>
/// Die Logik der „eigenen Dateien“: wie sie auf diesem Rechner und auf dem
/// Server zusammengehören. Kein Netz: nur Regeln und Pläne, die man allein
/// prüfen kann.
/// </summary>
public static class Eigene
{
    /// <summary>Der Ordner unter dem eigenen Nutzer auf dem Server.</summary>
    public const string Ordner = "melvevel Cloud";

    /// <summary>Die Obergrenze für eine Datei: 25 MiB.</summary>
    public const long MaxBytes = 25L * 1024 * 1024;

    /// <summary>Der Name dieses Rechners, wie er in Konfliktnamen erscheint.</summary>
    public static string Geraet = "PC";

    /// <summary>Was Programme hinterlassen und wofür niemand zuständig ist.</summary>
    public static bool Uebersprungen(string name)
    {
        // The lowercase copy is used for the suffix and exact-name tests, so "Foo.TMP" and
        // "Thumbs.db" are skipped as well. The dot and "~$" prefix tests use the name as given.
        var n = name.ToLowerInvariant();
        return name.StartsWith('.')
            || name.StartsWith("~$")
            || n.StartsWith(".~lock")
            || n.EndsWith(".tmp")
            || n.EndsWith(".melvevel-laden")
            || n == "desktop.ini"
            || n == "thumbs.db"
            || n.EndsWith(".lnk");
    }

    /// <summary>
    /// Die Schreibweise, unter der zwei Pfade als derselbe gelten. Beide
    /// Systeme vergleichen so: Windows unabhängig von Groß und Klein, macOS
    /// unabhängig von der Form der Accents.
    /// </summary>
    public static string Schluessel(string pfad) => pfad.Normalize().ToLowerInvariant();

    /// <summary>Namen, die unter Windows ungültig sind.</summary>
    public static bool NameGehtNicht(string pfad) =>
        pfad.Split('/').Any(t => t.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0
            || t.EndsWith('.'));

    /// <summary>
    /// Der freie Name neben einem Konflikt: die eigene Fassung bekommt den
    /// Namen des Geräts.
    /// </summary>
    public static string KonfliktName(string pfad, Func<string, bool> belegt)
    {
        // Only '/' separates folders. Stem and extension split at the last dot of the final
        // segment, so for "Docs/Bericht.docx" with Geraet "PC" the first candidate is
        // "Docs/Bericht (Konflikt PC).docx", then "Docs/Bericht (Konflikt PC 2).docx", and so on.
        var i = pfad.LastIndexOf('/');
        var ordner = i >= 0 ? pfad[..i] : "";
        var name = i >= 0 ? pfad[(i + 1)..] : pfad;
        var stamm = Path.GetFileNameWithoutExtension(name);
        var endung = Path.GetExtension(name);

        string Name(int n)
        {
            var neu = n == 1
                ? $"{stamm} (Konflikt {Geraet})"
                : $"{stamm} (Konflikt {Geraet} {n})";
            return ordner.Length == 0 ? neu + endung : ordner + "/" + neu + endung;
        }

        // Counts up from 1 until belegt rejects the candidate's normalized key, so the caller's
        // set must hold keys produced by Schluessel, not raw paths.
        var nummer = 1;
        while (belegt(Schluessel(Name(nummer)))) nummer++;
        return Name(nummer);
    }

    /// <summary>Was der Server von einer Datei sieht.</summary>
    public sealed record Server(int Id, string Pfad, bool Ordner, long? Groesse,
        string? Sha256, string? Geaendert)
    {
        /// <summary>
        /// Server, Lokal and BasisEintrag entries are matched against each other by this key, not
        /// by the raw path.
        /// </summary>
        public string Schluessel => Eigene.Schluessel(Pfad);

        /// <summary>Ein Textfeld der Antwort, oder null.</summary>
        private static string? Text(string n, in JsonElement e) =>
            e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>Ein Eintrag der Server-Antwort.</summary>
        public static Server Lies(JsonElement e)
        {
            // GetProperty and GetInt32 throw when "id" is missing or is not an integer, so such an
            // entry fails the whole read. The other fields fall back instead: a missing path
            // becomes empty, ordner is true only for a JSON true, and groesse counts only when it
            // is a number.
            var id = e.GetProperty("id").GetInt32();
            return new Server(id,
                Text("pfad", e) ?? "",
                e.TryGetProperty("ordner", out var o) && o.ValueKind == JsonValueKind.True,
                e.TryGetProperty("groesse", out var g) && g.ValueKind == JsonValueKind.Number
                    ? g.GetInt64() : null,
                Text("sha256", e),
                Text("geaendert", e));
        }
    }

    /// <summary>Was auf diesem Rechner liegt.</summary>
    public sealed record Lokal(string Pfad, bool Ordner, long Groesse, double Zeit,
        ulong Kennung)
    {
        public string Schluessel => Eigene.Schluessel(Pfad);
    }

    /// <summary>Was der Stand von der letzten Runde über eine Datei weiß.</summary>
    public sealed record BasisEintrag(string Pfad, bool Ordner, string? Sha256,
        long LokalGroesse, double LokalZeit, ulong Kennung)
    {
        public string Schluessel => Eigene.Schluessel(Pfad);
    }

    /// <summary>Eine Änderung, der Reihe nach auf die Wirklichkeit anzuwenden.</summary>
    public abstract record Aktion
    {
        /// <summary>Von diesem Rechner zum Server.</summary>
        public sealed record Hochladen(string Pfad, int? Ersetzt) : Aktion;
        /// <summary>Einen Ordner, den es nur hier gibt, auf dem Server anlegen.</summary>
        public sealed record OrdnerAnlegen(string Pfad) : Aktion;
        /// <summary>Vom Server zu diesem Rechner.</summary>
        public sealed record Herunterladen(int Id, string Pfad) : Aktion;
        /// <summary>Einen Ordner des Servers hier anlegen.</summary>
        public sealed record LokalOrdner(string Pfad) : Aktion;
        /// <summary>Eine Datei, die hier umgezogen ist: auf dem Server nachziehen, nicht nochmals laden.</summary>
        public sealed record ServerVerschieben(int Id, string Nach) : Aktion;
        /// <summary>
        /// Moves an entry on this computer, either to follow a move made on the server or to give a
        /// duplicate-key path its conflict name.
        /// </summary>
        public sealed record LokalVerschieben(string Von, string Nach) : Aktion;
        /// <summary>Eine Datei, die diese Seite nicht mehr hat.</summary>
        public sealed record ServerLoeschen(int Id, string Pfad) : Aktion;
        /// <summary>
        /// Sends a local entry to the trash because the server no longer has it and it was not
        /// edited here.
        /// </summary>
        public sealed record LokalPapierkorb(string Pfad) : Aktion;
        /// <summary>Beide Seiten haben die Datei verschieden geändert.</summary>
        public sealed record Konflikt(string Pfad, int Id) : Aktion;
        /// <summary>Der Stand nennt eine Zeile, die der Server nicht mehr hat.</summary>
        public sealed record Vergessen(int Id) : Aktion;
        /// <summary>Beide gleich: nur merken, damit die nächste Runde nicht neu prüft.</summary>
        public sealed record Merken(int Id, string Pfad) : Aktion;
    }

    /// <summary>
    /// Was auf diesem Rechner zu tun ist, für jeden Pfad für sich.
    ///
    /// Den Unterschied zwischen <i>löschen</i> und <i>nie gehabt</i> macht der
    /// Stand: was er kennt und jetzt weg ist, ist weg geworden, auf der anderen
    /// Seite zu löschen; was er nicht kennt, ist neu von der anderen Seite. Ohne
    /// ihn weiß ein Gerät, das zum ersten Mal abgleicht, nicht, ob etwas gelöscht
    /// wurde, und lässt deshalb alles stehen.
    /// </summary>
    public static List<Aktion> Plan(Dictionary<int, BasisEintrag>? basisRoh,
        List<Lokal> lokal, List<Server> server,
        Func<Lokal, Server, bool> gleicherInhalt)
    {
        var aktionen = new List<Aktion>();
        // With no remembered state the first pass has nothing to visit, so the later passes only
        // pair, download, create or upload. Such a run never produces a delete or trash action.
        var erstlauf = basisRoh is null;
        var basis = basisRoh ?? new Dictionary<int, BasisEintrag>();

        // TryAdd keeps the first entry when two share a key, so a second local path with the same
        // normalized key is left for the conflict renaming in the last pass.
        var lokalNachPfad = new Dictionary<string, Lokal>();
        foreach (var l in lokal) lokalNachPfad.TryAdd(l.Schluessel, l);
        // Kennung 0 means no identifier and is kept out, so an entry without one is never
        // recognised as moved.
        var lokalNachKennung = new Dictionary<ulong, Lokal>();
        foreach (var l in lokal) if (l.Kennung != 0) lokalNachKennung.TryAdd(l.Kennung, l);
        var serverNachId = new Dictionary<int, Server>();
        foreach (var s in server) serverNachId.TryAdd(s.Id, s);
        var serverNachPfad = new Dictionary<string, Server>();
        foreach (var s in server) serverNachPfad.TryAdd(s.Schluessel, s);

        // verbraucht holds the local keys already paired with something, and erledigt holds the
        // server ids the first pass handled. The later passes check both so nothing is acted on
        // twice. belegt starts with every key from either side and grows as conflict names are
        // handed out.
        var verbraucht = new HashSet<string>();
        var erledigt = new HashSet<int>();
        var belegt = lokal.Select(l => l.Schluessel)
            .Concat(server.Select(s => s.Schluessel)).ToHashSet();
        // Was die Basis schon kannte: daran merkt man, dass eine Stelle neu dazugekommen ist.
        var alt = basis.Values.Select(b => b.Schluessel).ToHashSet();

        // Erst, was der Stand kennt: dort ist die eigene Geschichte.
        foreach (var (id, b) in basis.OrderBy(kv => kv.Key))
        {
            // Entries are visited in id order, so the same input always yields the same plan.
            serverNachId.TryGetValue(id, out var srv);
            lokalNachPfad.TryGetValue(b.Schluessel, out var loc);
            var durchgerutscht = false;
            if (loc == null || loc.Ordner != b.Ordner)
            {
                // An der gemerkten Stelle liegt nichts Passendes: trägt ein neuer Weg
                // dieselbe Kennung, ist die Datei dorthin umgezogen.
                if (b.Kennung != 0 && lokalNachKennung.TryGetValue(b.Kennung, out var dort)
                    && dort.Ordner == b.Ordner && !alt.Contains(dort.Schluessel))
                {
                    // Only a same-kind entry at a key the state did not know counts as the moved
                    // file, so a tracked file sitting at another tracked path is not mistaken for
                    // this one.
                    loc = dort;
                    durchgerutscht = true;
                }
            }
            // Marking both sides here keeps the second and third passes from handling this pair
            // again.
            if (loc is not null) verbraucht.Add(loc.Schluessel);
            if (srv is not null) erledigt.Add(id);

            // Only files count as edited. A local file is edited if its size differs or its time
            // differs by more than 1.0: with LokalZeit 1000.0, a time of 1000.8 is unchanged but
            // 1001.5 is changed. A server file is edited if its hash differs from the remembered
            // one, and a null against a value also counts as different.
            var lokalGeaendert = loc is { Ordner: false }
                && (loc.Groesse != b.LokalGroesse || Math.Abs(loc.Zeit - b.LokalZeit) > 1.0);
            var serverGeaendert = srv is { Ordner: false } && srv.Sha256 != b.Sha256;
            // Auch der Server kann die Datei verschoben haben.
            var andererOrt = srv is not null && srv.Schluessel != b.Schluessel;

            // Gone on both sides, so only the remembered row is dropped.
            if (srv is null && loc is null)
            {
                aktionen.Add(new Aktion.Vergessen(id));
            }
            else if (srv is null)
            {
                // The server lost the file. A local edit wins and is uploaded as a new file with
                // no id to replace; otherwise the deletion is mirrored into the local trash. The
                // old id is forgotten in both cases.
                aktionen.Add(lokalGeaendert
                    ? new Aktion.Hochladen(loc!.Pfad, null)
                    : new Aktion.LokalPapierkorb(loc!.Pfad));
                aktionen.Add(new Aktion.Vergessen(id));
            }
            else if (loc is null)
            {
                // The file was deleted here. A server edit wins over the local deletion and the
                // file is fetched again; otherwise the deletion is mirrored to the server.
                aktionen.Add(serverGeaendert || erstlauf
                    ? new Aktion.Herunterladen(id, srv.Pfad)
                    : new Aktion.ServerLoeschen(id, srv.Pfad));
            }
            else
            {
                // ort is where the file will be after any move below, and the content actions use
                // it. If both sides moved the file to the same key, no move is issued and the
                // local path stands.
                var ort = loc.Pfad;
                // Hier umgezogen: der Server zieht nach; dort umgezogen: die Datei hier folgt.
                if (durchgerutscht && !andererOrt)
                    aktionen.Add(new Aktion.ServerVerschieben(id, loc.Pfad));
                else if (andererOrt && !durchgerutscht)
                {
                    aktionen.Add(new Aktion.LokalVerschieben(loc.Pfad, srv.Pfad));
                    ort = srv.Pfad;
                }
                else if (andererOrt && durchgerutscht && srv.Schluessel != loc.Schluessel)
                {
                    aktionen.Add(new Aktion.LokalVerschieben(loc.Pfad, srv.Pfad));
                    ort = srv.Pfad;
                }

                // Folders have no content to compare; once placed, they are only remembered.
                if (b.Ordner) { aktionen.Add(new Aktion.Merken(id, ort)); continue; }

                // If both sides edited the file, identical content is only remembered, otherwise
                // the pair is a conflict. A pair that is unchanged and unmoved gets no action at
                // all.
                if (lokalGeaendert && serverGeaendert)
                    aktionen.Add(gleicherInhalt(loc, srv)
                        ? new Aktion.Merken(id, ort)
                        : new Aktion.Konflikt(ort, id));
                else if (lokalGeaendert)
                    aktionen.Add(new Aktion.Hochladen(ort, id));
                else if (serverGeaendert)
                    aktionen.Add(new Aktion.Herunterladen(id, ort));
                else if (durchgerutscht || andererOrt)
                    aktionen.Add(new Aktion.Merken(id, ort));
            }
        }

        // Was der Server hat und der Stand nicht kennt.
        foreach (var s in server.OrderBy(s => s.Pfad, StringComparer.Ordinal))
        {
            // Ids met by the first pass are done. The remaining entries are unknown to the state
            // and are visited in ordinal path order.
            if (erledigt.Contains(s.Id)) continue;
            // An unclaimed local entry at the same key is the same item, seen for the first time
            // on both sides. If either one is a folder, or gleicherInhalt finds the contents
            // equal, the pair is only remembered; otherwise it is a conflict. If there is no such
            // partner, or the local entry is already claimed, the server item is created or
            // downloaded here.
            if (lokalNachPfad.TryGetValue(s.Schluessel, out var l) && !verbraucht.Contains(l.Schluessel))
            {
                verbraucht.Add(l.Schluessel);
                aktionen.Add(s.Ordner || l.Ordner || gleicherInhalt(l, s)
                    ? new Aktion.Merken(s.Id, s.Pfad)
                    : new Aktion.Konflikt(s.Pfad, s.Id));
            }
            else aktionen.Add(s.Ordner
                ? new Aktion.LokalOrdner(s.Pfad)
                : new Aktion.Herunterladen(s.Id, s.Pfad));
        }

        // Was nur hier neu liegt, geht hinauf; ein zweiter Pfad mit demselben
        // Schlüssel bekommt einen Konfliktnamen.
        var konflikt = new HashSet<string>();
        // konflikt holds the keys already claimed in this pass. The path the earlier passes paired
        // (lokalNachPfad's entry, visited first) claims its key and is skipped, and so does a
        // folder at a key already on the server. A new file at such a key gives way: it is
        // renamed at the head of the plan, before any move onto its path, and uploaded under its
        // conflict name. A later path at a claimed key, such as "notiz.txt" after "Notiz.txt"
        // (ordinal order puts capitals first), is renamed to a free conflict name and, if it is a
        // file, uploaded under that name.
        foreach (var l in lokal.OrderBy(l => lokalNachPfad[l.Schluessel] != l).ThenBy(l => l.Pfad, StringComparer.Ordinal))
        {
            if (verbraucht.Contains(l.Schluessel) && konflikt.Add(l.Schluessel)) continue;
            var weicht = !l.Ordner && serverNachPfad.ContainsKey(l.Schluessel);
            if (l.Ordner && serverNachPfad.ContainsKey(l.Schluessel) && konflikt.Add(l.Schluessel)) continue;
            if (weicht || konflikt.Contains(l.Schluessel))
            {
                var a = KonfliktName(l.Pfad, belegt.Contains);
                // Adding the new key to belegt makes the next duplicate of the same name get the
                // following number instead of the same name.
                belegt.Add(Schluessel(a));
                aktionen.Insert(weicht ? 0 : aktionen.Count, new Aktion.LokalVerschieben(l.Pfad, a));
                if (!l.Ordner) aktionen.Add(new Aktion.Hochladen(a, null));
            }
            else
            {
                // The key is free. Claiming it makes any later path with the same key become a
                // conflict copy.
                konflikt.Add(l.Schluessel);
                aktionen.Add(l.Ordner
                    ? new Aktion.OrdnerAnlegen(l.Pfad)
                    : new Aktion.Hochladen(l.Pfad, null));
            }
        }
        return aktionen;
    }

    #region inode — die Marke, an der man Dateien auseinanderhält

    /// <summary>
    /// Die Kennung des Dateisystems (Dateiindex unter Windows, sonst die Inode),
    /// an der ein Umzug erkannt wird; 0, wenn es keine gibt. Ordner haben unter
    /// Windows keine.
    /// </summary>
    public static ulong Kennung(string pfad, bool ordner)
    {
        // Any exception gives 0, which Plan treats as having no identifier.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (ordner) return 0;
                // The share flags let other handles read, write or delete the file while this
                // handle is open.
                using var datei = File.OpenHandle(pfad, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // The two 32-bit halves form one number: IndexHigh 1 and IndexLow 5 give
                // 4294967301.
                return GetFileInformationByHandle(datei, out var i)
                    ? ((ulong)i.IndexHigh << 32) | i.IndexLow : 0;
            }
            return Unix.Inode(pfad);
        }
        catch { return 0; }
    }

    /// <summary>Die Windows-Fassung.</summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION i);
    /// <summary>
    /// Pack = 4 places the three 8-byte fields C, A and W at offset 4, right after the 4-byte Attr
    /// with no padding, so the later fields land where the native call writes them.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    private struct BY_HANDLE_FILE_INFORMATION
    {
        public uint Attr; public long C, A, W;
        public uint VolSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    /// <summary>Die Unix-Fassung.</summary>
    private static class Unix
    {
        /// <summary>
        /// lstat reports on a symbolic link itself, not on its target.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int lstat(string pfad, byte[] puffer);

        public static ulong Inode(string pfad)
        {
            var puffer = new byte[256];
            // A nonzero result means the call failed, and 0 is then returned, as on Windows.
            if (lstat(pfad, puffer) != 0) return 0;
            return BitConverter.ToUInt64(puffer, 8); // st_ino liegt acht Bytes hinter dem Anfang
        }
    }
    #endregion
}
