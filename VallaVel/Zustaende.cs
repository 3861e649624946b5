using System;

namespace VallaVel;

/// <summary>
/// Name und rohe Kennung je Zustand.
/// </summary>
public static class Zustaende
{
    /// <summary>Text eines Zustands, so wie er gespeichert wird.</summary>
    public static string Wert(this Zustand z) => z switch
    {
        Zustand.WartetAufFertig => "wartet_auf_fertig",
        Zustand.WartetAufNetz => "wartet_auf_netz",
        _ => z.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Unbekannter Text wird zu abgelehnt, nie zu einem wartenden Beleg, weil ein
    /// neues Programm neue Zustände mitbringen kann.
    /// </summary>
    public static Zustand Aus(string s) => s switch
    {
        "wartet_auf_fertig" => Zustand.WartetAufFertig,
        "wartet_auf_netz" => Zustand.WartetAufNetz,
        "bereit" => Zustand.Bereit,
        "laedt" => Zustand.Laedt,
        "angehalten" => Zustand.Angehalten,
        "hochgeladen" => Zustand.Hochgeladen,
        "dublette" => Zustand.Dublette,
        _ => Zustand.Abgelehnt,
    };

    /// <summary>Lebt nichts mehr.</summary>
    public static bool IstEnde(this Zustand z)
        => z is Zustand.Hochgeladen or Zustand.Dublette or Zustand.Abgelehnt;
}
