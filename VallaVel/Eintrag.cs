/*
 * Defines the entry states and the entry record that the queue's Lies method fills, column by
 * column, from the eintraege table.
 */
namespace VallaVel;

/// <summary>
/// Die Zustände eines Eintrags. Die Zeichenketten in <see cref="Zustaende"/> sind die in der
/// Warteschlangen-Datenbank gespeicherten Werte.
/// </summary>
public enum Zustand
{
    WartetAufFertig,
    Bereit,
    /// <summary>
    /// Rows left in this state are set back to bereit whenever the queue is opened.
    /// </summary>
    Laedt,
    WartetAufNetz,
    /// <summary>
    /// SetzeFort returns rows in this state to bereit if they still have a copy.
    /// </summary>
    Angehalten,
    Hochgeladen,
    Dublette,
    Abgelehnt,
}

/// <summary>Ein Eintrag der Warteschlange, wie er aus der Datenbank kommt.</summary>
public sealed record Eintrag(
    long Id,
    string Mandant,
    string Quelle,
    string Name,
    string? Kopie,
    string? Hash,
    long Groesse,
    double Geaendert,
    Zustand Zustand,
    int Versuche,
    string? Fehler,
    double NaechsterVersuch,
    int? BelegId,
    double Gesehen,
    double Zeit);
