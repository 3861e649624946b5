using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace VallaVel;

/// <summary>
/// Der Weg, auf dem das Programm den Nutzer ins Portal schickt und eine Antwort erhält.
///
/// Für jeden Vorgang entstehen ein zufälliger State und ein Verifier. Das Portal
/// bekommt vom Verifier nur dessen SHA-256-Prüfwert zu sehen.
/// </summary>
public sealed class Verbindung
{
    /// <summary>
    /// Counted from Gestartet, and a reply older than this is reported as Abgelaufen.
    /// </summary>
    public static readonly TimeSpan Gueltig = TimeSpan.FromMinutes(10);

    public DateTime Gestartet { get; }
    /// <summary>
    /// 32 random bytes give 43 Base64Url characters with no padding.
    /// </summary>
    public string State { get; } = Zufall(32);
    public string Verifier { get; } = Zufall(32);

    /// <summary>
    /// Passing jetzt lets callers fix the start time, for example in tests.
    /// </summary>
    public Verbindung(DateTime? jetzt = null)
    {
        Gestartet = jetzt ?? DateTime.UtcNow;
    }

    /// <summary>
    /// Recomputed on each read, but it stays the same because Verifier never changes.
    /// </summary>
    public string Challenge
        => Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(Verifier)));

    public Uri Adresse(Uri portal, string geraet)
    {
        // The device name is cut to 100 characters before it is escaped.
        string ziel = geraet.Length > 100 ? geraet[..100] : geraet;
        // The trailing slash is removed so the path does not get a double slash.
        string basis = portal.ToString().TrimEnd('/');
        return new Uri(
            $"{basis}/rechner/verbinden" +
            $"?state={Uri.EscapeDataString(State)}" +
            $"&code_challenge={Uri.EscapeDataString(Challenge)}" +
            $"&code_challenge_method=S256" +
            $"&geraet={Uri.EscapeDataString(ziel)}");
    }

    /// <summary>
    /// Liest die Antwort. Sie darf nicht mit der Portaladresse kommen, sondern nur
    /// mit melvevel://verbinden, und ein falscher State bleibt fremd, nicht fehlend.
    /// </summary>
    public Ergebnis Pruefe(string adresse, DateTime? jetzt = null)
    {
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var u)
            || u.Scheme != "melvevel" || u.Host != "verbinden")
            return new Ergebnis(Art.Fremd);

        var q = Abfrage(u.Query);

        // The code must be between 1 and 100 characters long, or the reply counts as Fremd.
        if (!q.TryGetValue("code", out var code) || code.Length == 0 || code.Length > 100)
            return new Ergebnis(Art.Fremd);
        if (!q.TryGetValue("state", out var state))
            return new Ergebnis(Art.Fremd);

        var a = Encoding.UTF8.GetBytes(state);
        var b = Encoding.UTF8.GetBytes(State);
        // FixedTimeEquals returns false when the lengths differ, and its timing does not depend on
        // where the contents differ.
        if (!CryptographicOperations.FixedTimeEquals(a, b))
            return new Ergebnis(Art.Fremd);

        // The expiry check runs after the state check, so a foreign reply stays Fremd even when it
        // is late.
        if ((jetzt ?? DateTime.UtcNow) - Gestartet > Gueltig)
            return new Ergebnis(Art.Abgelaufen);

        return new Ergebnis(Art.Code, code);
    }

    private static Dictionary<string, string> Abfrage(string q)
    {
        var d = new Dictionary<string, string>();
        // TryAdd keeps the first value of a repeated key. A key without "=" gets an empty value,
        // and "+" becomes a space only in values.
        foreach (var paar in q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var teile = paar.Split('=', 2);
            d.TryAdd(Uri.UnescapeDataString(teile[0]),
                     teile.Length > 1 ? Uri.UnescapeDataString(teile[1].Replace('+', ' ')) : "");
        }
        return d;
    }

    private static string Zufall(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    public static string Base64Url(byte[] d)
        => Convert.ToBase64String(d).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Code is set only when Art is Code.
    /// </summary>
    public readonly record struct Ergebnis(Art Art, string? Code = null);

    public enum Art { Code, Fremd, Abgelaufen }
}
