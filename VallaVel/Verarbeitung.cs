/*
 * Builds short German status texts for three stages of a receipt batch: uploading, processing at
 * the portal, and finished. Hochladen works from plain counters, while InArbeit and Fertig read a
 * BelegStatus. InArbeit uses Dauer to turn a remaining-seconds estimate into rounded minutes or
 * hours. Every method is static and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaVel;

/// <summary>
/// Wie das Portal sagt, was auf seinen Rechnern gerade passiert.
/// Rein und ohne Zugriff auf die Anmeldung, damit es sich prüfen lässt.
/// </summary>
public static class Verarbeitung
{
    /// <summary>Noch nicht beim Portal angekommen.</summary>
    public static string Hochladen(int fertig, int gesamt)
    {
        // Shows the receipt being uploaded, counted from one and capped at gesamt, so fertig 2 of
        // 5 gives "3 von 5" and fertig 5 of 5 stays "5 von 5".
        int nummer = Math.Min(fertig + 1, gesamt);
        return $"Wird hochgeladen {nummer} von {gesamt}";
    }

    /// <summary>
    /// Beim Portal, und es arbeitet sie selbst ab. Die Stockung kommt zuerst,
    /// weil sie die wichtigere Nachricht ist und die Arbeit sonst darübergeblendet wird.
    /// </summary>
    public static string InArbeit(BelegStatus s)
    {
        // A stuck state replaces the whole text, so the current receipt and the remaining time are
        // not shown with it.
        if (s.Stuck is { } fehler)
            return (s.Open == 1 ? "1 Beleg wartet" : $"{s.Open} Belege warten")
                + ", Verarbeitung steht (Fehler " + fehler + ")";

        string t = s.Open == 1 ? "1 Beleg in Arbeit" : $"{s.Open} Belege in Arbeit";

        if (s.Current?.Name is { } name)
        {
            // When the portal sends a name without a phase, the text falls back to "wird gelesen".
            string schritt = s.Current.Phase ?? "wird gelesen";
            t += $", gerade: {name} {schritt}";
        }
        // Zero or negative estimates are left out rather than shown as a duration.
        if (s.SecondsLeft is { } sek && sek > 0)
            t += $", noch etwa {Dauer(sek)}";
        return t;
    }

    public static string? Fertig(BelegStatus s)
    {
        var e = s.Result;
        if (e is null)
            return null;

        // Three outcome counts are merged into a single "zu klären" figure.
        int bearbeitung = e.Frage + e.Pruefen + e.Fehler;
        // If the total is zero, the method returns null, the same as when Result is missing. For
        // example, Gebucht 3, Frage 1, Fehler 1 and Doppelt 1 give "6 fertig: 3 gebucht, 2 zu
        // klären, 1 doppelt".
        int gesamt = e.Gebucht + bearbeitung + e.Wartet + e.Doppelt + e.Abgelegt;
        if (gesamt == 0)
            return null;

        var teile = new List<string>();
        if (e.Gebucht > 0)
            teile.Add($"{e.Gebucht} gebucht");
        if (bearbeitung > 0)
            teile.Add($"{bearbeitung} zu klären");
        if (e.Wartet > 0)
            teile.Add($"{e.Wartet} warten");
        if (e.Abgelegt > 0)
            teile.Add($"{e.Abgelegt} abgelegt");
        if (e.Doppelt > 0)
            teile.Add($"{e.Doppelt} doppelt");

        return $"{gesamt} fertig: " + string.Join(", ", teile);
    }

    internal static string Dauer(int sek)
    {
        // Anything under 90 seconds, including zero, reads as one minute.
        if (sek < 90)
            return "1 Minute";
        // Rounds halves upward, so 150 seconds (2.5) becomes "3 Minuten".
        int minuten = (int)Math.Round(sek / 60.0, MidpointRounding.AwayFromZero);
        if (minuten < 90)
            return $"{minuten} Minuten";
        // Switches to hours from 90 minutes upward, so 5400 seconds gives 90 minutes, then 1.5
        // hours, then "2 Stunden".
        int stunden = (int)Math.Round(minuten / 60.0, MidpointRounding.AwayFromZero);
        return stunden == 1 ? "1 Stunde" : $"{stunden} Stunden";
    }
}
