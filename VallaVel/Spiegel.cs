/*
 * Derives the wanted state of the local mirror from archive entries, compares it with a record of
 * existing files, and turns the difference into a plan of downloads, moves and deletions. Ziele
 * produces the targets, sorted, each with its version. Bilde matches them against the record by
 * path and asks a callback whether a file is really on disk. Path comparisons are ordinal, with
 * "/" as separator.
 */
namespace VallaVel;

/// <summary>
/// Der Spiegel der Ablage im Betriebssystem. Die Ablage bleibt die einzige
/// Wahrheit; ihre Ordner und Dateinamen werden auf dem Laufwerk nachgebaut.
/// </summary>
public static class Spiegel
{
    /// Wohin gelegte Dateien gehören: der Posteingang der Ablage.
    public const string UploadOrdner = "Upload";

    public static readonly string[] SpiegelOrdner =
    [
        "Belege", "Rechnungen", "Zu klären",
    ];

    /// Die Ablage als Soll: jede Datei mit ihrem Pfad im Spiegel und der
    /// Version, die zu ihrem Inhalt gehört. Version ist die Prüfsumme; fehlt
    /// sie, ersatzweise die Änderungszeit, sonst "1".
    public static List<Ziel> Ziele(IEnumerable<AblageEintrag> eintraege)
    {
        var knoten = Ablagebaum.Baue(eintraege);
        // Walks parent links upward and stops at "wurzel", at a parent not in the tree, or after
        // eight ancestors, so a path has at most nine segments even if the links form a loop.
        string Pfad(Knoten k)
        {
            var teile = new List<string> { k.Name };
            var eltern = k.Eltern;
            var tief = 0;
            while (eltern != Knoten.Wurzel && knoten.TryGetValue(eltern, out var e)
                   && tief++ < 8)
            {
                teile.Insert(0, e.Name);
                eltern = e.Eltern;
            }
            return string.Join("/", teile);
        }

        // Only file nodes that carry an entry become targets, and ordinal sorting makes the order
        // independent of the tree dictionary.
        return knoten.Values
            .Where(k => !k.Ordner && k.Eintrag is not null)
            .Select(k => new Ziel(Pfad(k), k.Eintrag!,
                k.Eintrag!.Sha256 ?? k.Eintrag.Geaendert ?? "1"))
            .OrderBy(z => z.Pfad, StringComparer.Ordinal)
            .ToList();
    }

    public sealed record Ziel(string Pfad, AblageEintrag Eintrag, string Version);

    /// Was im Spiegel liegt: Version und Schlüssel des Eintrags, dazu Größe
    /// und Zeit, soweit bekannt.
    public sealed record Merk(string Version, string Schluessel, long? Groesse = null, double? Zeit = null);

    /// Die Auswahl der Oberfläche als Ausschlüsse: ausgeschlossener Ordner und
    /// alles darunter. Nichts ausgeschlossen heißt: alles.
    public static bool Gewaehlt(string pfad, IReadOnlyCollection<string> ausgeschlossen) =>
        !ausgeschlossen.Any(a => pfad == a || pfad.StartsWith(a + "/", StringComparison.Ordinal));

    /// <summary>
    /// Vergleich des Solls mit dem Merkbuch über den Pfad: gleiche Version am
    /// erwarteten Pfad bleibt still. Fehlt sie, wird zuerst eine vorhandene
    /// Datei mit demselben Schlüssel und derselben Version gesucht, die nicht
    /// mehr gebraucht wird; gefunden wird verschoben statt neu geladen. Was
    /// übrig bleibt, wird gelöscht.
    /// </summary>
    public static Plan Bilde(List<Ziel> soll, Dictionary<string, Merk> merk,
        Func<string, bool> vorhanden)
    {
        var plan = new Plan();
        var sollPfade = soll.Select(z => z.Pfad).ToHashSet();
        // Was vorhanden ist und nicht mehr gebraucht wird, ist der Lieferant
        // für die Wünsche, die keinen eigenen Platz haben.
        var quellen = new Dictionary<string, List<string>>();
        // Only recorded files whose path is no longer wanted can serve as move sources. They are
        // grouped under "key|version", so a move needs both the entry key and the version to
        // match.
        foreach (var (pfad, m) in merk)
        {
            if (!sollPfade.Contains(pfad))
                (quellen.TryGetValue($"{m.Schluessel}|{m.Version}", out var l)
                    ? l : quellen[$"{m.Schluessel}|{m.Version}"] = new()).Add(pfad);
        }
        var verwendet = new HashSet<string>();
        foreach (var ziel in soll)
        {
            // A file is left alone only if the record shows the same version at that path and the
            // file exists, so a recorded but missing file is fetched again.
            if (merk.TryGetValue(ziel.Pfad, out var m) && m.Version == ziel.Version
                && vorhanden(ziel.Pfad))
                continue; // unverändert am erwarteten Pfad
            // For example, the record holds "Alt/a.pdf" with key K and version v1, and a target
            // "Neu/a.pdf" wants K and v1. The file is moved instead of downloaded, and verwendet
            // stops it from serving a second target or being deleted.
            if (quellen.TryGetValue($"{ziel.Eintrag.Schluessel}|{ziel.Version}", out var passende)
                && passende.FirstOrDefault(q => !verwendet.Contains(q) && vorhanden(q)) is { } quelle)
            {
                verwendet.Add(quelle);
                plan.Verschieben.Add((quelle, ziel.Pfad));
            }
            else
            {
                plan.Laden.Add(ziel);
            }
        }
        // Recorded target paths with an outdated version are overwritten by a download, not
        // deleted.
        plan.Loeschen = merk.Keys
            .Where(k => !sollPfade.Contains(k) && !verwendet.Contains(k))
            .OrderBy(k => k, StringComparer.Ordinal).ToList();
        return plan;
    }

    public sealed class Plan
    {
        public List<Ziel> Laden { get; } = [];
        public List<(string Alt, string Neu)> Verschieben { get; } = [];
        public List<string> Loeschen { get; set; } = [];
    }
}
