using System.Text.Json.Serialization;

namespace VallaVel;

/// Der belegte Speicherplatz. <paramref name="BelegtBytes"/> ist immer ausgefüllt;
/// <paramref name="GrenzeBytes"/> nur, wenn eine Grenze bekannt ist – darum nullbar.
public sealed record Speicher(
    [property: JsonPropertyName("belegt_bytes")] long BelegtBytes,
    [property: JsonPropertyName("grenze_bytes")] long? GrenzeBytes,
    [property: JsonPropertyName("stufe")] string? Stufe,
    [property: JsonPropertyName("text")] string Text);
