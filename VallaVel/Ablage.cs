/*
 * Reads one page of a JSON archive listing into records and turns the entries into a flat
 * dictionary of tree nodes, where each node refers to its parent only by id. AblageSeite.Lies
 * takes the entry list, the keys of removed entries, a marker and page numbers, and it lets
 * AblageEintrag.Lies read each entry with missing fields left null. Ablagebaum.Baue creates fixed
 * top folders and on-demand year and month folders, then places each entry under its month folder.
 * Open receipts also get a second node in the to-clarify folder. Display names come from
 * Anzeigename and are made unique per parent folder inside Baue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaVel;

/// <summary>
/// Ein Eintrag der Ablageliste.
/// </summary>
public sealed record AblageEintrag(string Art, int Id, string Name, string? Datum,
    string? Partner, double? Brutto, string? Waehrung, string? Status, long? Groesse,
    string? Sha256, string? Mime, string? Geaendert)
{
    /// <summary>
    /// Kind plus id, so a receipt and an invoice with the same id stay apart; Baue uses it as the
    /// node id, and removed keys in AblageSeite use the same "art:id" form.
    /// </summary>
    [JsonIgnore] public string Schluessel => $"{Art}:{Id}";

    /// <summary>
    /// Liest einen Eintrag aus JSON; fehlende Felder bleiben `null`.
    /// </summary>
    public static AblageEintrag Lies(JsonElement e) => new AblageEintrag(
        Art:      Text(e, "art") ?? "beleg",
        Id:       e.GetProperty("id").GetInt32(),
        Name:     Text(e, "name") ?? $"Beleg {e.GetProperty("id").GetInt32()}",
        Datum:    Text(e, "datum"),
        Partner:  Text(e, "partner") ?? Text(e, "lieferant") ?? Text(e, "kunde"),
        Brutto:   Zahl(e, "brutto"),
        Waehrung: Text(e, "waehrung"),
        Status:   Text(e, "status"),
        Groesse:  Ganz(e, "groesse"),
        Sha256:   Text(e, "sha256"),
        Mime:     Text(e, "mime"),
        Geaendert:Text(e, "geaendert"));

    static string? Text(JsonElement e, string n)
    {
        // A property that is missing, null or not a JSON string gives null instead of throwing.
        return e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    }

    static long? Ganz(JsonElement e, string n)
    {
        // A fraction such as 12.5 fails TryGetInt64 and gives null, and numeric strings are not
        // accepted here, unlike in Zahl.
        return e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var z)
            ? z : (long?)null;
    }

    static double? Zahl(JsonElement e, string n)
    {
        if (!e.TryGetProperty(n, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        // Numeric strings are parsed with the invariant culture, so "12.50" gives 12.5, while
        // "12,50" does not parse and gives null.
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var z)) return z;
        return null;
    }
}

/// <summary>
/// Eine Seite der Ablageliste: die Eintraege, die Schluessel der entfernten
/// Eintraege, die Marke und die Seitenzahlen.
/// </summary>
public sealed record AblageSeite(List<AblageEintrag> Eintraege, List<string> Entfernt,
    string? Marke, int Seite, int LetzteSeite)
{
    public static AblageSeite Lies(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        var w = dokument.RootElement;
        var eintraege = new List<AblageEintrag>();
        // Only the first of the two fields that holds an array is read; the break keeps a second
        // list from being appended as well.
        foreach (var feld in new[] { "eintraege", "items" })
        {
            if (w.TryGetProperty(feld, out var l) && l.ValueKind == JsonValueKind.Array)
            {
                foreach (var k in l.EnumerateArray()) eintraege.Add(AblageEintrag.Lies(k));
                break;
            }
        }

        var entfernt = new List<string>();
        if (w.TryGetProperty("entfernt", out var lr) && lr.ValueKind == JsonValueKind.Array)
        {
            foreach (var k in lr.EnumerateArray())
            {
                if (k.ValueKind == JsonValueKind.Object)
                {
                    // Removed entries may be objects, ready-made key strings or bare numbers; an
                    // object without art and a bare number both count as receipts, so 7 becomes
                    // "beleg:7".
                    var art = k.TryGetProperty("art", out var a) ? a.GetString() : "beleg";
                    entfernt.Add($"{art}:{k.GetProperty("id").GetInt32()}");
                }
                else if (k.ValueKind == JsonValueKind.String)
                {
                    entfernt.Add(k.GetString()!);
                }
                else if (k.ValueKind == JsonValueKind.Number)
                {
                    entfernt.Add($"beleg:{k.GetInt32()}");
                }
            }
        }

        string? marke = w.TryGetProperty("marke", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() : null;

        // Falls back to the given default when the field is missing or not a number.
        int ganz(string a, int std) => w.TryGetProperty(a, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32() : std;

        // The last page comes from "seiten", else "letzte_seite", else 1, and is raised to at
        // least 1, so seiten 0 gives 1; Seite gets no such floor.
        return new AblageSeite(eintraege, entfernt, marke,
            Seite: ganz("seite", 1),
            LetzteSeite: Math.Max(1, ganz("seiten", ganz("letzte_seite", 1))));
    }
}

/// <summary>
/// Ein Knoten des Ablagebaums: die Ordner, sonst `{art}:{id}` aus `Eintrag.Schluessel`.
/// </summary>
public sealed record Knoten(string Id, string? Eltern, string Name, bool Ordner,
    AblageEintrag? Eintrag, string Version)
{
    /// Der Stamm, unter dem die obersten Ordner haengen.
    public const string Wurzel = "wurzel";

    /// <summary>
    /// Der Ordner der Belege, die noch geprueft werden wollen.
    /// </summary>
    public const string ZuKlaeren = "zuklaeren";

    // Der Ordner der Belege.
    public const string Belege = "belege";

    // Der Ordner der Rechnungen.
    public const string Rechnungen = "rechnungen";
}

/// <summary>
/// Der Baum der Ablage, und der Name, den ein Beleg darin bekommt.
/// </summary>
public static class Ablagebaum
{
    /// <summary>
    /// Nodes are keyed by id and link to their parent through Eltern. Entries are processed by
    /// date, so in a clash the earliest entry keeps the plain name.
    /// </summary>
    public static Dictionary<string, Knoten> Baue(IEnumerable<AblageEintrag> eintraege)
    {
        var alle = new Dictionary<string, Knoten>();
        var namen = new Dictionary<string, HashSet<string>>();

        void Ordner(string id, string? eltern, string name)
        {
            // TryAdd creates each folder once, however many entries fall into it.
            alle.TryAdd(id, new Knoten(id, eltern, name, true, null, "1"));
        }

        // Zwei Eintraege mit demselben Namen heissen im selben Ordner nicht gleich.
        string Eindeutig(string name, string eltern, AblageEintrag e)
        {
            // Names are tracked per parent and compared without case, so "A.pdf" and "a.pdf"
            // clash. A clashing name gets the id before the extension Anzeigename added, e.g. id
            // 42 turns "Foo.pdf" into "Foo (42).pdf"; a dot in the amount is no extension.
            if (!namen.TryGetValue(eltern, out var schon))
                namen[eltern] = schon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var n = name;
            var endung = EndungFuer(e);
            if (schon.Contains(n))
                n = endung.Length > 0 ? $"{name[..^(endung.Length + 1)]} ({e.Id}).{endung}" : $"{name} ({e.Id})";
            schon.Add(n);
            return n;
        }

        Ordner(Knoten.ZuKlaeren, Knoten.Wurzel, "Zu klären");
        Ordner(Knoten.Belege, Knoten.Wurzel, "Belege");
        Ordner(Knoten.Rechnungen, Knoten.Wurzel, "Rechnungen");

        // Aufsteigend nach Datum, derselbe Tag trennt sich an der ID.
        foreach (var e in eintraege.OrderBy(e => e.Datum ?? "", StringComparer.Ordinal).ThenBy(e => e.Id))
        {
            // "2024-03-15" gives year "2024", month "2024-03" and a month folder named "03"; a
            // missing date gives "0000" and "0000-00", and "2024" alone gives month "2024-00".
            var jahr = (e.Datum ?? "0000").PadRight(4, '0')[..4];
            var monat = e.Datum is { Length: >= 7 } d ? d[..7] : $"{jahr}-00";

            // Only art "rechnung" goes to invoices; every other art lands under receipts.
            var stamm = e.Art == "rechnung" ? Knoten.Rechnungen : Knoten.Belege;
            Ordner($"{stamm}/{jahr}", stamm, jahr);
            Ordner($"{stamm}/{monat}", $"{stamm}/{jahr}", monat[^2..]);
            var eltern = $"{stamm}/{monat}";

            // The node version is the change stamp, else the hash, else "1".
            var stand = e.Geaendert ?? e.Sha256 ?? "1";
            alle[e.Schluessel] = new Knoten(e.Schluessel, eltern, Eindeutig(Anzeigename(e), eltern, e),
                false, e, stand);

            // Only receipts with an open status get this extra node, so they appear both in their
            // month folder and under "offen:{id}" in the to-clarify folder; the status match is
            // case-sensitive.
            if (e.Art == "beleg" && e.Status is { } s && OffeneStatus.Contains(s))
            {
                alle[$"offen:{e.Id}"] = new Knoten($"offen:{e.Id}", Knoten.ZuKlaeren,
                    Eindeutig(Anzeigename(e), Knoten.ZuKlaeren, e), false, e, stand);
            }
        }

        return alle;
    }

    /// <summary>Die Stuecke, die ein Beleg im Namen traegt -- Datum, Partner, Betrag.</summary>
    public static string Anzeigename(AblageEintrag e)
    {
        // Parts are date, trimmed partner and amount; if all are absent, the stored name without
        // its extension is used.
        var teile = new List<string>();
        if (e.Datum is not null) teile.Add(e.Datum);
        var partner = e.Partner?.Trim();
        if (!string.IsNullOrEmpty(partner)) teile.Add(partner);
        if (e.Brutto is { } brutto)
        {
            // With de-DE formatting, 1234.5 becomes "1.234,50 EUR"; the currency defaults to EUR.
            teile.Add(brutto.ToString("N2", new CultureInfo("de-DE")) + " " + (e.Waehrung ?? "EUR"));
        }
        if (teile.Count == 0) teile.Add(Path.GetFileNameWithoutExtension(e.Name));

        var s = string.Join(" ", teile);
        // Each forbidden character becomes "-", so "A/B" becomes "A-B".
        s = string.Join("-", s.Split(Verboten));
        // The base name is cut to 180 characters before the extension is added, and trailing dots
        // and spaces are then removed so the extension follows cleanly.
        if (s.Length > 180) s = s[..180];
        s = s.TrimEnd('.', ' ');

        var erweiterung = EndungFuer(e);
        // Without an extension, the name carries no dot.
        return erweiterung.Length > 0 ? $"{s}.{erweiterung}" : s;
    }

    /// <summary>
    /// Die Endung, die ein Beleg im Namen tragen muss. Was sein Name
    /// verspricht, hat Vorrang; fehlt er, entscheidet das Mime. Bleibt beides
    /// leer, entscheidet die Art: eine Rechnung ist PDF, ein Beleg bleibt ohne.
    /// </summary>
    private static string EndungFuer(AblageEintrag e)
    {
        // An extension in the stored name wins and is lowercased, so "Scan.PDF" gives "pdf".
        var aus = Path.GetExtension(e.Name).TrimStart('.').ToLowerInvariant();
        if (aus.Length > 0) return aus;

        // Mime types must match exactly; an unknown or missing one falls back to the art.
        return e.Mime switch
        {
            "application/pdf"             => "pdf",
            "image/jpeg"                  => "jpg",
            "image/png"                   => "png",
            "image/heic"                  => "heic",
            "text/xml" or "application/xml" => "xml",
            _                              => e.Art == "rechnung" ? "pdf" : "",
        };
    }

    /// <summary>Was noch geprueft werden will.</summary>
    public static readonly HashSet<string> OffeneStatus = new() { "pruefen", "frage", "fehler" };
    /// <summary>
    /// Characters replaced in display names.
    /// </summary>
    static readonly char[] Verboten = { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '\0' };
}
