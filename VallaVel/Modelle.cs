/*
 * Records describe an account's user, company and storage under fixed JSON names, plus upload file
 * records, upload status and API errors. Mandant gives the company id as text when present;
 * otherwise it gives "vorlaeufig-" plus the first 16 hex characters of the SHA-256 of the
 * lowercased e-mail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace VallaVel;

// Wer und für wen arbeitet diese Installation.
public sealed record Konto(
    [property: JsonPropertyName("user")] Konto.Nutzer User,
    [property: JsonPropertyName("tenant")] Konto.Firma Tenant,
    [property: JsonPropertyName("speicher")] Speicher Speicher)
{
    // Ohne Firmen-Id wird ein Hash der E-Mail der Person zur Kennung.
    public string Mandant => Tenant.Id is { } id
        ? id.ToString()
        : "vorlaeufig-" + Convert.ToHexStringLower(
              SHA256.HashData(Encoding.UTF8.GetBytes(User.Email.ToLowerInvariant()))).Substring(0, 16);

    /// <summary>
    /// Email is lowercased before hashing, so addresses differing only in letter case yield the
    /// same tenant key.
    /// </summary>
    public sealed record Nutzer(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("email")] string Email);

    /// <summary>
    /// A null Id switches Mandant to the e-mail hash; Id 42 yields the tenant key "42".
    /// </summary>
    public sealed record Firma(
        [property: JsonPropertyName("id")] int? Id,
        [property: JsonPropertyName("name")] string Name);
}

public sealed record Uploaddatei(
    string Name, string Mime, string Pfad, string Hash);

public readonly record struct Uploadstatus(
    UploadArt Art, int? Id = null, string? Grund = null);

// Ausgangsfehler der API.
public sealed class ApiFehler(
    int status, string meldung, string? code = null, bool zeitgrenze = false)
    : Exception(meldung)
{
    public int Status { get; } = status;
    /// <summary>
    /// Meldung holds the same text passed to the Exception base, so it matches Message.
    /// </summary>
    public string Meldung { get; } = meldung;
    public string? Code { get; } = code;
    public bool Zeitgrenze { get; } = zeitgrenze;
}
