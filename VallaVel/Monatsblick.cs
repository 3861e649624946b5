/*
 * Holds one month's bookkeeping figures as ready-made German texts for JSON, with the previous
 * month in the nested Werte record and the open invoices in Offen. OffenText and KlaerenText are
 * rebuilt on every read from OffeneRechnungen, ZuKlaeren and Fragen, so they always match the
 * values the record was initialised with. Properties without JsonPropertyName, such as Monat,
 * Vormonat, Fragen and Hinweis, take their JSON name from the serializer's settings.
 */
using System.Text.Json.Serialization;

namespace VallaVel;

/// Der Blick auf einen Monat: Einnahmen, Ausgaben, Saldo und Umsatzsteuer als fertige Texte,
/// dazu der Vormonat zum Vergleich, die offenen Rechnungen und was noch zu klären ist.
public sealed record Monatsblick
{
    /// Der Monat als <c>yyyyMM</c>.
    public string Monat { get; init; }

    /// Der Monat menschenlesbar, etwa „Mai 2026".
    [JsonPropertyName("monat_text")]
    public string MonatText { get; init; }

    [JsonPropertyName("einnahmen_text")]
    public string EinnahmenText { get; init; }

    [JsonPropertyName("ausgaben_text")]
    public string AusgabenText { get; init; }

    [JsonPropertyName("ueberschuss_text")]
    public string UeberschussText { get; init; }

    [JsonPropertyName("ust_text")]
    public string UstText { get; init; }

    /// Der Monat davor, für das Vergleichsband.
    public Werte Vormonat { get; init; }

    [JsonPropertyName("vergleich_text")]
    public string VergleichText { get; init; }

    /// Die noch nicht bezahlten Rechnungen.
    [JsonPropertyName("offene_rechnungen")]
    public Offen OffeneRechnungen { get; init; }

    /// Wieviele Vorgänge aus dem Monat noch zu klären sind.
    [JsonPropertyName("zu_klaeren")]
    public int ZuKlaeren { get; init; }

    /// Davon die, bei denen eine Frage an den Nutzer offen ist.
    public int Fragen { get; init; }

    public string Hinweis { get; init; }

    /// Der Vormonat als Texte, in derselben Gestalt wie der Monat selbst.
    public sealed record Werte
    {
        public string Monat { get; init; }

        [JsonPropertyName("monat_text")]
        public string MonatText { get; init; }

        [JsonPropertyName("einnahmen_text")]
        public string EinnahmenText { get; init; }

        [JsonPropertyName("ausgaben_text")]
        public string AusgabenText { get; init; }

        [JsonPropertyName("ueberschuss_text")]
        public string UeberschussText { get; init; }

        [JsonPropertyName("ust_text")]
        public string UstText { get; init; }
    }

    /// Die offenen Rechnungen: Anzahl, Summe als Text und wieviele davon überfällig sind.
    public sealed record Offen
    {
        public int Anzahl { get; init; }

        /// <summary>
        /// When null, OffenText leaves out the sum clause entirely rather than printing an empty
        /// one.
        /// </summary>
        [JsonPropertyName("summe_text")]
        public string? SummeText { get; init; }

        /// <summary>
        /// Null and zero behave alike: OffenText adds the overdue clause only for a value above
        /// zero.
        /// </summary>
        [JsonPropertyName("ueberfaellig_anzahl")]
        public int? UeberfaelligAnzahl { get; init; }
    }

    /// „3 offene Rechnungen, 1.200 €, davon 1 überfällig" – bzw. „Keine offenen Rechnungen".
    public string OffenText
    {
        get
        {
            var o = OffeneRechnungen;
            // The pattern is not { Anzahl: > 0 } catches both a missing OffeneRechnungen and a
            // count of zero or less. Example: Anzahl 3, SummeText "1.200 €", UeberfaelligAnzahl 1
            // gives "3 offene Rechnungen, 1.200 €, davon 1 überfällig"; Anzahl 1 with both
            // optional fields null gives just "1 offene Rechnung".
            return o is not { Anzahl: > 0 }
                ? "Keine offenen Rechnungen"
                : $"{(o.Anzahl == 1 ? "1 offene Rechnung" : $"{o.Anzahl} offene Rechnungen")}{(o.SummeText is { } so ? ", " + so : "")}{(o.UeberfaelligAnzahl is > 0 ? $", davon {o.UeberfaelligAnzahl} überfällig" : "")}";
        }
    }

    /// „3 Belege zu klären, davon 1 Frage an dich" – bzw. „Nichts zu klären".
    public string KlaerenText =>
        ZuKlaeren == 0 ? "Nichts zu klären"
            : $"{(ZuKlaeren == 1 ? "1 Beleg zu klären" : $"{ZuKlaeren} Belege zu klären")}{(Fragen > 0 ? $", davon {(Fragen == 1 ? "1 Frage an dich" : $"{Fragen} Fragen an dich")}" : "")}";
}
