/*
 * Holds the portal's processing status for submitted receipts, read with System.Text.Json and
 * turned into texts by Verarbeitung. Only SecondsLeft has its JSON name set explicitly.
 */
using System.Text.Json.Serialization;

namespace VallaVel;

/// <summary>
/// Was das Portal mit den abgegebenen Belegen macht.
/// </summary>
public sealed record BelegStatus
{
    public string? Since { get; init; }
    public int Total { get; init; }
    public int Done { get; init; }
    /// <summary>
    /// InArbeit shows this count and switches to the singular wording when it is 1.
    /// </summary>
    public int Open { get; init; }

    /// <summary>Beleg, der gerade verarbeitet wird.</summary>
    public Aktuell? Current { get; init; }

    /// <summary>Geschätzte Restzeit in Sekunden.</summary>
    [JsonPropertyName("seconds_left")]
    public int? SecondsLeft { get; init; }

    /// <summary>Verarbeitung stockt.</summary>
    public string? Stuck { get; init; }

    /// <summary>Ausgang der einzelnen Belege.</summary>
    public Ergebnis? Result { get; init; }

    public sealed record Aktuell
    {
        public string? Name { get; init; }
        public string? Phase { get; init; }
    }

    /// <summary>
    /// Fertig merges Frage, Pruefen and Fehler into one count of receipts still to be clarified.
    /// </summary>
    public sealed record Ergebnis
    {
        public int Gebucht { get; init; }
        public int Frage { get; init; }
        public int Pruefen { get; init; }
        public int Wartet { get; init; }
        public int Fehler { get; init; }
        public int Doppelt { get; init; }
        public int Abgelegt { get; init; }
    }
}
