/*
 * Builds a folder tree of at most three levels (top folder, subfolder, month) from a flat list of
 * files with slash-separated paths. Baue files each file into up to three dictionaries keyed by
 * path prefix. Zaehle updates every node the file touches. MitKindern then joins a parent's
 * selection flags with values derived from its children. The result follows the order of
 * SpiegelOrdner and adds empty placeholder nodes for folders that have no files.
 */
namespace Melvevel;

/// <summary>Ein Knoten im Ordnerbaum mit Zählern und Auswahlzustand.</summary>
internal sealed class Ordnerknoten
{
    /// <summary>
    /// Dateien counts all files. Lokal counts only files that are both local and selected.
    /// OhneGroesse counts files of size zero.
    /// </summary>
    public int Dateien;
    public int Lokal;
    public int OhneGroesse;
    public long Groesse;
    /// <summary>
    /// Gewaehlt starts true in the constructor and is cleared only by an unselected file, so it
    /// means every counted file is selected. EtwasGewaehlt means at least one is.
    /// </summary>
    public bool Gewaehlt;
    public bool EtwasGewaehlt;
    public List<Ordnerknoten>? Kinder;

    public Ordnerknoten(string pfad, string name)
    {
        Pfad = pfad;
        Name = name;
        Gewaehlt = true;
    }

    public string Pfad { get; }

    public string Name { get; }

    /// <summary>
    /// Example: three files with one unselected give Gewaehlt false and EtwasGewaehlt true, so the
    /// state is Teilweise. A node with no files keeps Gewaehlt and shows An.
    /// </summary>
    public Haken Zustand =>
        Gewaehlt ? Haken.An : EtwasGewaehlt ? Haken.Teilweise : Haken.Aus;

    public string Stand
    {
        get
        {
            // The selection state is checked first, so only a fully selected node reports
            // progress. Example: Dateien 5 and Lokal 3 give "Lädt, noch 2".
            if (Zustand == Haken.Aus) return "Nur in der Cloud";
            if (Zustand == Haken.Teilweise) return "Teilweise";
            if (Dateien == 0) return "Leer";
            if (Lokal < Dateien) return $"Lädt, noch {Dateien - Lokal}";
            return "Aktuell";
        }
    }

    private void Zaehle(VallaVel.Spiegler.Datei datei)
    {
        Dateien++;
        Groesse += datei.Groesse;
        if (datei.Groesse == 0L)
        {
            OhneGroesse++;
        }
        if (datei.Lokal && datei.Gewaehlt)
        {
            Lokal++;
        }
        if (datei.Gewaehlt)
        {
            EtwasGewaehlt = true;
        }
        else
        {
            Gewaehlt = false;
        }
    }

    public static List<Ordnerknoten> Baue(IEnumerable<VallaVel.Spiegler.Datei> dateien)
    {
        static Ordnerknoten Hol(Dictionary<string, Ordnerknoten> knoten, string pfad, string name)
        {
            if (knoten.TryGetValue(pfad, out Ordnerknoten? vorhanden))
            {
                return vorhanden;
            }
            return knoten[pfad] = new Ordnerknoten(pfad, name);
        }

        Dictionary<string, Ordnerknoten> wurzeln = new();
        Dictionary<string, Ordnerknoten> unterordner = new();
        Dictionary<string, Ordnerknoten> monate = new();

        foreach (VallaVel.Spiegler.Datei datei in dateien)
        {
            // Example: "A/B/07/x" splits into four parts. It counts toward root "A", subfolder
            // "A/B" and month "A/B/07", which is shown as "Juli". Paths with fewer than four parts
            // count only toward the root, and deeper paths stop at the month level.
            string[] teile = datei.Pfad.Split('/');
            string oben = teile[0];
            Hol(wurzeln, oben, oben).Zaehle(datei);
            if (teile.Length >= 4)
            {
                string mitte = oben + "/" + teile[1];
                string monat = mitte + "/" + teile[2];
                Hol(unterordner, mitte, teile[1]).Zaehle(datei);
                Hol(monate, monat, Monat(teile[2])).Zaehle(datei);
            }
        }

        List<Ordnerknoten> ergebnis = new();
        foreach (string name in VallaVel.Spiegel.SpiegelOrdner)
        {
            if (!wurzeln.TryGetValue(name, out Ordnerknoten? knoten))
            {
                // A placeholder keeps Gewaehlt true from the constructor, so it shows An with
                // Stand "Leer".
                ergebnis.Add(new Ordnerknoten(name, name) { EtwasGewaehlt = true });
                continue;
            }

            // Matching on name + "/" keeps root "A" from claiming "AB/…". Subfolders sort by name
            // and months by full path, both descending ordinal, so two-digit month "12" comes
            // before "01".
            List<Ordnerknoten> kinder = unterordner.Values
                .Where(u => u.Pfad.StartsWith(name + "/"))
                .OrderByDescending(u => u.Name, StringComparer.Ordinal)
                .Select(u => MitKindern(u, monate.Values
                    .Where(m => m.Pfad.StartsWith(u.Pfad + "/"))
                    .OrderByDescending(m => m.Pfad, StringComparer.Ordinal)
                    .ToList()))
                .ToList();
            ergebnis.Add(MitKindern(knoten, kinder));
        }
        return ergebnis;
    }

    public static string Monat(string zahl)
    {
        string[] namen = { "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember" };
        // "07" parses to 7 and gives "Juli". "00" gives "Ohne Datum". Values such as "13" or
        // non-numbers are returned unchanged.
        if (int.TryParse(zahl, out int nummer) && nummer >= 1 && nummer <= 12)
        {
            return namen[nummer - 1];
        }
        return zahl == "00" ? "Ohne Datum" : zahl;
    }

    internal static Ordnerknoten MitKindern(Ordnerknoten knoten, List<Ordnerknoten> kinder)
    {
        // A node without children keeps the flags Zaehle counted, and its Kinder stays null.
        // Example: children An and Aus give Gewaehlt false and EtwasGewaehlt true, so the parent
        // shows Teilweise. The children's flags join the node's own, so an unselected file
        // directly in the node keeps it Teilweise.
        if (kinder.Count > 0)
        {
            knoten.Gewaehlt &= kinder.All(k => k.Gewaehlt);
            knoten.EtwasGewaehlt |= kinder.Any(k => k.EtwasGewaehlt);
            knoten.Kinder = kinder;
        }
        return knoten;
    }

    public enum Haken
    {
        An,
        Teilweise,
        Aus,
    }
}
