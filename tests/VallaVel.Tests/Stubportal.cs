// Startet den Portal-Stand-in auf einem freien Port dieses Rechners, mit einer eigenen Firma.
using Microsoft.AspNetCore.Builder;

namespace VallaVel.Tests;

sealed class Stubportal : IAsyncDisposable
{
    /// <summary>
    /// Seed JSON with one user, company 7, one open invoice and one elster order. Starte replaces
    /// SPERRE and the quoted "XML" placeholder.
    /// </summary>
    public const string Firma = """
        [{ "email": "a@t.test", "passwort": "pw", "name": "Anna", "firma": { "id": 7, "name": "Testfirma", SPERRE
           "ablage": [ { "art": "rechnung", "name": "RE-1", "datum": "2026-12-02", "partner": "Kunde AG", "brutto": 119.0, "status": "offen" } ],
           "elster": [ { "art": "UStVA", "bezeichnung": "November", "jahr": 2026, "datenart": "UStVA", "test": true, "hersteller_id": "74931", "xml": "XML" } ] } }]
        """;

    readonly WebApplication app;
    public PortalClient Client { get; }
    public Uri Adresse { get; }
    /// <summary>
    /// Each instance gets its own temporary folder, which DisposeAsync deletes.
    /// </summary>
    public string Ordner { get; } = Directory.CreateTempSubdirectory("melvevel-").FullName;

    Stubportal(WebApplication app)
    {
        this.app = app;
        // Port 0 lets the system choose a port, and app.Urls then reports the bound address. For
        // that reason the constructor is only called after StartAsync.
        Adresse = new Uri(app.Urls.First() + "/api/v1");
        Client = new PortalClient(Adresse);
    }

    public static async Task<Stubportal> Starte(string? sperre = null, string xml = "<Elster/>", long? grenze = null, params string[] mehr)
    {
        var seed = Path.GetTempFileName();
        // SPERRE becomes optional sperrgrund and grenze_bytes fields, each ending in a comma so
        // the following "ablage" key still forms valid JSON; null leaves nothing. The XML is
        // JSON-serialized so its quotes are escaped, and it replaces "XML" including the quotes.
        File.WriteAllText(seed, Firma.Replace("SPERRE", (sperre is null ? "" : $"\"sperrgrund\": \"{sperre}\",") + (grenze is null ? "" : $"\"grenze_bytes\": {grenze},"))
                                     .Replace("\"XML\"", System.Text.Json.JsonSerializer.Serialize(xml)));
        // The defaults come first: a free port, the seed file and "--verarbeitung" "0". The
        // caller's extra arguments are appended after them.
        var app = PortalStandin.Portal.Baue(["--urls", "http://127.0.0.1:0", "--seed", seed, "--verarbeitung", "0", .. mehr]);
        await app.StartAsync();
        return new Stubportal(app);
    }

    /// <summary>
    /// Logs in with the seeded credentials; each call fetches a new token.
    /// </summary>
    public async Task<string> Token() => (await Client.Anmelden("a@t.test", "pw", "Test")).Token;

    /// Lädt einen Beleg hoch, wie der Ablauf es tut, und gibt seine Id im Portal.
    public async Task<int> LadeHoch(string token, string name, string mime, byte[] inhalt)
    {
        var pfad = Path.Combine(Ordner, name);
        File.WriteAllBytes(pfad, inhalt);
        var hash = Format.Sha256(pfad);
        // The upload result is keyed by the file's hash, and its Id is read as the item's portal
        // id.
        return (await Client.LadeHoch([new Uploaddatei(name, mime, pfad, hash)], token))[hash].Id!.Value;
    }

    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync();
        // Errors while deleting the folder are swallowed, so cleanup cannot fail a test.
        try { Directory.Delete(Ordner, true); } catch { }
    }
}
