/*
 * Defines the data exchanged when filing with ELSTER: a submission, a reply, and a result whose
 * properties carry fixed JSON names. ElsterHinweis turns a result code into a next step for the
 * sender. EricStand groups a release's packages under string keys, each with a SHA-256 hash, an
 * optional size and an optional URL. AusweisApp builds the local eID-client address and checks
 * whether the app answers on the loopback address.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace VallaVel;

/// <summary>
/// Only HerstellerId carries an explicit JSON name, hersteller_id; the other properties use
/// whatever naming the serializer options apply.
/// </summary>
public sealed record ElsterAuftrag(
    int Id,
    string Art,
    string? Bezeichnung,
    int? Jahr,
    string? Zeitraum,
    string? Datenart,
    bool Test,
    [property: System.Text.Json.Serialization.JsonPropertyName("hersteller_id")] string HerstellerId,
    string Xml,
    string Angelegt);

public sealed record ElsterRueckmeldung(string? Status, string? Meldung, string? Ticket);

/// <summary>
/// Written as a class-style record with a hand-written constructor and Deconstruct, so it can still
/// be built and deconstructed positionally.
/// </summary>
public sealed record ElsterErgebnis
{
    [System.Text.Json.Serialization.JsonPropertyName("ok")] public bool Ok { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("code")] public int Code { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("text")] public string Text { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("response")] public string Response { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("server")] public string Server { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("pdf")] public string? Pdf { get; init; }
    /// <summary>
    /// Response and Server default to empty strings and Pdf to null, so a result can be built from
    /// just Ok, Code and Text.
    /// </summary>
    public ElsterErgebnis(bool Ok, int Code, string Text, string Response = "", string Server = "", string? Pdf = null)
    { this.Ok = Ok; this.Code = Code; this.Text = Text; this.Response = Response; this.Server = Server; this.Pdf = Pdf; }
    public void Deconstruct(out bool Ok, out int Code, out string Text, out string Response, out string Server, out string? Pdf)
    { Ok = this.Ok; Code = this.Code; Text = this.Text; Response = this.Response; Server = this.Server; Pdf = this.Pdf; }
}

/// <summary>Was der Absender als Nächstes tun soll, wenn Elster den Auftrag nicht annimmt
/// — in seiner Sprache.</summary>
public static class ElsterHinweis
{
    /// <summary>
    /// Only -1 and the two listed codes have their own hint; every other code, including 0, falls
    /// back to the generic resend message.
    /// </summary>
    public static string Schritt(int code) => code switch
    {
        -1 => "ELSTER war gerade nicht erreichbar. Sende in ein paar Minuten im Portal noch einmal.",
        610101510 => "Für deine Steuer-ID gibt es noch kein ELSTER-Konto. Lege es auf mein-elster.de mit deiner Steuer-Identifikationsnummer an und sende danach im Portal noch einmal.",
        610101523 => "Das Auslesen des Ausweises wurde abgebrochen. Sende im Portal noch einmal und halte den Ausweis an den Leser, bis die AusweisApp fertig ist.",
        _ => "Sende im Portal noch einmal oder schreib uns die Fehlernummer.",
    };
}

/// <summary>Ein ERiC-Stand: Version und die zugehörigen Pakete.</summary>
public sealed record EricStand(string Version, Dictionary<string, EricPaket> Pakete);

/// <summary>Ein ERiC-Paket mit SHA-256-Hash, Größe und Download-Adresse.</summary>
public sealed record EricPaket(string Sha256, long? Groesse, string? Url);

/// <summary>Die lokale AusweisApp (eID-Client): Adresse, optional mit Testmerker, und ob sie erreichbar ist.</summary>
public static class AusweisApp
{
    public static string Adresse(bool test) => "http://127.0.0.1:24727/eID-Client" + (test ? "?testmerker=520000000" : "");

    /// <summary>
    /// Any HTTP response counts as running, even an error status, because GetAsync does not throw
    /// on non-success codes; a refused connection or the 2-second timeout throws and yields false.
    /// </summary>
    public static async Task<bool> Laeuft()
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            (await http.GetAsync("http://127.0.0.1:24727/eID-Client?Status")).Dispose();
            return true;
        }
        catch { return false; }
    }
}
