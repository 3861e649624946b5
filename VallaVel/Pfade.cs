/*
 * Compares paths the way Windows does: letter case does not count, "/" and "\" are the same
 * separator, and a trailing separator is ignored.
 */
namespace VallaVel;

/// <summary>Vergleiche von Pfaden.</summary>
public static class Pfade
{
    /// <summary>Beide Pfade nennen denselben Ort.</summary>
    public static bool Gleich(string a, string b)
        => string.Equals(Form(a), Form(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Der Pfad liegt unter dem Ordner, nicht der Ordner selbst; "C:\Belege2" liegt nicht unter
    /// "C:\Belege".
    /// </summary>
    public static bool Unter(string pfad, string ordner)
        => Form(pfad).StartsWith(Form(ordner) + "/", StringComparison.OrdinalIgnoreCase);

    // Voller Pfad mit "/" als Trenner und ohne Trenner am Ende.
    private static string Form(string pfad)
        => Path.GetFullPath(pfad).Replace('\\', '/').TrimEnd('/');
}
