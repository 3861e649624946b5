/*
 * The user-facing text of every error code. Each text ends with its number in the "D-4002" form,
 * which Modell parses back from the queue; the network codes of the D3 series are silent and only
 * show in the status line.
 */
namespace VallaVel;

/// <summary>Texte und Schreibweise der Fehlernummern.</summary>
public static class FehlerTexte
{
    /// <summary>„D-4002“ für <see cref="Fehlernummer.D4002"/>.</summary>
    public static string Nummer(Fehlernummer n) => "D-" + n.ToString()[1..];

    /// <summary>Netzfehler, die von selbst vergehen, werden nicht gemeldet.</summary>
    public static bool Still(Fehlernummer n) => n is >= Fehlernummer.D3001 and <= Fehlernummer.D3004;

    public static string Text(Fehlernummer n, string datei = "", string firma = "", string grund = "")
    {
        var text = n switch
        {
            Fehlernummer.D1001 => $"{datei} lässt sich nicht lesen.",
            Fehlernummer.D1002 => $"{datei} ist hochgeladen, ließ sich aber nicht nach „Hochgeladen“ verschieben.",
            Fehlernummer.D1003 => $"{datei} wurde einen Tag lang nicht fertig geschrieben.",
            Fehlernummer.D1004 => "Der Ordner fehlt. Wähle ihn in den Einstellungen neu.",
            Fehlernummer.D1005 => $"{datei} ist noch in einem anderen Programm geöffnet.",
            Fehlernummer.D1006 => "melvevel darf in diesem Ordner nicht schreiben.",
            Fehlernummer.D2001 => $"{datei} ist kein Beleg (PDF, JPG, PNG, HEIC oder XML).",
            Fehlernummer.D2002 => $"{datei} ist zu groß.",
            Fehlernummer.D2003 => $"Das Portal hat {datei} nicht angenommen: {grund}",
            Fehlernummer.D3001 => "Das Portal ist gerade nicht erreichbar.",
            Fehlernummer.D3002 => "Das Portal hat gerade eine Störung.",
            Fehlernummer.D3003 => "Das Portal antwortet gerade nicht.",
            Fehlernummer.D3004 => "Das Portal bittet um eine Pause.",
            Fehlernummer.D4001 => $"Die Verbindung zu {firma} ist abgelaufen. Verbinde die Firma neu.",
            Fehlernummer.D4002 => $"Hochladen ist für dein Konto gesperrt. {grund}",
            Fehlernummer.D4003 => "Dieser Link kommt nicht aus deinem Portal.",
            Fehlernummer.D4004 => "Die Anmeldung wurde abgebrochen. Verbinde dich noch einmal.",
            Fehlernummer.D4005 => $"Der Ordner von {firma} gehört zu einer anderen Firma.",
            _ => "Etwas ist schiefgegangen. Schreib uns die Fehlernummer.",
        };
        return $"{text.TrimEnd()} ({Nummer(n)})";
    }
}
