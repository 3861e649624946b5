/*
 * Stand-in for the bookkeeping portal (the real server is outside this code). It serves every
 * endpoint PortalClient calls under /api/v1, and the two browser pages the desktop app opens
 * (connecting this computer, the one-time portal link). All data lives in memory: accounts with
 * their company, ELSTER orders and archive entries come from a seed file, receipts and cloud files
 * from uploads.
 *   dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080 --seed stubs/Portal/seed.json
 * Options: --eric <built ERiC stand-in> serves it as the ELSTER package for --plattform (default:
 * this machine), --seite is the archive page size, --verarbeitung the seconds a receipt takes to
 * be processed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PortalStandin;

public static class Portal
{
    public static void Main(string[] args) => Baue(args).Run();

    /// <summary>Die fertige Anwendung, noch nicht gestartet; Tests starten sie auf einem freien Port.</summary>
    public static WebApplication Baue(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var app = builder.Build();
        var c = app.Configuration;
        var d = new Daten(c["seed"], int.Parse(c["seite"] ?? "50"), double.Parse(c["verarbeitung"] ?? "3", CultureInfo.InvariantCulture));
        if (c["eric"] is { } eric) d.Eric(eric, c["eric-version"] ?? "1.0", c["plattform"] ?? Plattform());

        Anmeldung.Verbinde(app, d);
        var api = app.MapGroup("/api/v1");
        Anmeldung.Api(api, d);
        Belege.Verbinde(api, d);
        Cloud.Verbinde(api, d);
        Elster.Verbinde(api, d);
        return app;
    }

    static string Plattform() =>
        (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux") + "-"
        + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    public static IResult Fehler(int status, string message) => Results.Json(new { message }, statusCode: status);

    public static string Zufall() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static string Sha256(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));

    public static string Euro(double betrag) => betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " €";

    public static string Zeit(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}

public sealed class Konto
{
    public string Email { get; set; } = "";
    public string Passwort { get; set; } = "";
    public string Name { get; set; } = "";
    public Firma Firma { get; set; } = new();
}

public sealed class Firma
{
    public int? Id { get; set; }
    public string Name { get; set; } = "";
    public long? GrenzeBytes { get; set; }
    /// <summary>Freitext, wenn das Hochladen gesperrt ist (403).</summary>
    public string? Sperrgrund { get; set; }
    public List<Eintrag> Ablage { get; set; } = new();
    /// <summary>Null: ELSTER ist für die Firma nicht freigeschaltet (403).</summary>
    public List<Auftrag>? Elster { get; set; }
    [JsonIgnore] public List<Datei> Dateien { get; } = new();
    [JsonIgnore] public List<DateTime> Dubletten { get; } = new();
    [JsonIgnore] public List<(string Schluessel, long Version)> Entfernt { get; } = new();
    [JsonIgnore] public long Version { get; set; }
    [JsonIgnore] public long DateiVersion { get; set; }
}

/// <summary>Ein Eintrag der Ablage: ein hochgeladener Beleg oder eine Rechnung.</summary>
public sealed class Eintrag
{
    public string Art { get; set; } = "beleg";
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Datum { get; set; }
    public string? Partner { get; set; }
    public double? Brutto { get; set; }
    public string? Waehrung { get; set; } = "EUR";
    public string Status { get; set; } = "gebucht";
    public string? Mime { get; set; }
    [JsonIgnore] public byte[]? Inhalt { get; set; }
    /// <summary>Beim Hochladen einmal berechnet, für Dubletten und die Ablageliste.</summary>
    [JsonIgnore] public string? Sha256 { get; set; }
    [JsonIgnore] public DateTime? Angekommen { get; set; }
    [JsonIgnore] public DateTime Geaendert { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public long Version { get; set; }
}

public sealed class Datei
{
    public int Id { get; set; }
    public string Pfad { get; set; } = "";
    public bool Ordner { get; set; }
    public byte[]? Inhalt { get; set; }
    public string? Sha256 { get; set; }
    public DateTime Geaendert { get; set; } = DateTime.UtcNow;
    public DateTime? Geloescht { get; set; }
    /// <summary>Mit einem Ordner gelöscht: kommt nur mit ihm zurück.</summary>
    public int? GeloeschtMit { get; set; }
}

public sealed class Auftrag
{
    public int Id { get; set; }
    public string Art { get; set; } = "";
    public string? Bezeichnung { get; set; }
    public int? Jahr { get; set; }
    public string? Zeitraum { get; set; }
    public string? Datenart { get; set; }
    public bool Test { get; set; }
    public string HerstellerId { get; set; } = "";
    public string Xml { get; set; } = "";
    public string Angelegt { get; set; } = Portal.Zeit(DateTime.UtcNow);
    [JsonIgnore] public string Status { get; set; } = "wartet";
    [JsonIgnore] public string? Ticket { get; set; }
    [JsonIgnore] public string? Protokoll { get; set; }
}

/// <summary>Alles, was der Stand-in weiß; ein Schloss für alle Anfragen.</summary>
public sealed class Daten
{
    public readonly Lock Sperre = new();
    public readonly List<Konto> Konten = new();
    public readonly Dictionary<string, Konto> Tokens = new();
    public readonly List<string> Fehlermeldungen = new();
    /// <summary>Eine Marke aus einem früheren Lauf ist veraltet (410).</summary>
    public readonly string Lauf = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
    public readonly int Seite;
    public readonly double Verarbeitung;
    public (string Version, string Plattform, byte[] Paket)? EricPaket;
    int naechsteId = 1000;

    public Daten(string? seed, int seite, double verarbeitung)
    {
        Seite = seite;
        Verarbeitung = verarbeitung;
        if (seed is null) return;
        var optionen = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
        Konten.AddRange(JsonSerializer.Deserialize<List<Konto>>(File.ReadAllText(seed), optionen) ?? new());
        foreach (var f in Konten.Select(k => k.Firma).Distinct())
        {
            foreach (var e in f.Ablage) { e.Id = NeueId(); Aendere(f, e); }
            foreach (var a in f.Elster ?? new()) a.Id = NeueId();
        }
    }

    public int NeueId() => ++naechsteId;

    public void Aendere(Firma f, Eintrag e) { e.Version = ++f.Version; e.Geaendert = DateTime.UtcNow; }

    public Konto? Wer(HttpRequest r)
    {
        var kopf = r.Headers.Authorization.ToString();
        return kopf.StartsWith("Bearer ") && Tokens.TryGetValue(kopf[7..], out var k) ? k : null;
    }

    /// <summary>Belege, deren Verarbeitungszeit um ist, werden gebucht; Fotos muss jemand prüfen.</summary>
    public void Verarbeite(Firma f)
    {
        foreach (var e in f.Ablage.Where(e => e.Status == "in_arbeit" && e.Angekommen!.Value.AddSeconds(Verarbeitung) <= DateTime.UtcNow))
        {
            e.Status = e.Mime?.StartsWith("image/") == true ? "pruefen" : "gebucht";
            Aendere(f, e);
        }
    }

    public long Belegt(Firma f) => f.Ablage.Sum(e => (long)(e.Inhalt?.Length ?? 0)) + f.Dateien.Sum(x => (long)(x.Inhalt?.Length ?? 0));

    public object KontoJson(Konto k, string? token = null)
    {
        var belegt = Belegt(k.Firma);
        var grenze = k.Firma.GrenzeBytes;
        var stufe = grenze is { } g && g > 0 ? belegt >= g ? "voll" : belegt * 10 >= g * 9 ? "knapp" : "frei" : null;
        return new
        {
            token,
            user = new { name = k.Name, email = k.Email },
            tenant = new { id = k.Firma.Id, name = k.Firma.Name },
            speicher = new
            {
                belegt_bytes = belegt, grenze_bytes = grenze, stufe,
                text = $"{belegt / 1e6:0.#} MB" + (grenze is { } gg ? $" von {gg / 1e6:0.#} MB" : "") + " belegt",
            },
        };
    }

    public void Eric(string datei, string version, string plattform)
    {
        using var zip = new MemoryStream();
        using (var archiv = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            archiv.CreateEntryFromFile(datei, Path.GetFileName(datei));
        EricPaket = (version, plattform, zip.ToArray());
    }
}

/// <summary>Verbinden des Rechners, Anmeldung, Konto und Portal-Link.</summary>
static class Anmeldung
{
    sealed record Code(Konto Konto, string Challenge, DateTime Wann);
    static readonly Dictionary<string, Code> codes = new();
    static readonly Dictionary<string, (Konto Konto, string? Ziel)> links = new();

    /// <summary>Die Seiten im Browser: Anmelden und zurück an melvevel://verbinden.</summary>
    public static void Verbinde(WebApplication app, Daten d)
    {
        app.MapGet("/rechner/verbinden", (HttpRequest r) => Results.Content(
            "<!doctype html><meta charset=utf-8><title>Rechner verbinden</title><form method=post>" +
            string.Concat(new[] { "state", "code_challenge", "geraet" }.Select(n =>
                $"<input type=hidden name={n} value=\"{System.Net.WebUtility.HtmlEncode(r.Query[n].ToString())}\">")) +
            "<p>Diesen Rechner verbinden: " + System.Net.WebUtility.HtmlEncode(r.Query["geraet"].ToString()) + "</p>" +
            "<input name=email placeholder=E-Mail> <input name=passwort type=password placeholder=Passwort> <button>Verbinden</button></form>",
            "text/html"));

        app.MapPost("/rechner/verbinden", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            lock (d.Sperre)
            {
                var konto = d.Konten.FirstOrDefault(k => k.Email.Equals(f["email"], StringComparison.OrdinalIgnoreCase) && k.Passwort == f["passwort"]);
                if (konto is null || string.IsNullOrEmpty(f["code_challenge"])) return Results.Content("E-Mail oder Passwort stimmt nicht.", "text/plain", statusCode: 401);
                var code = Portal.Zufall();
                codes[code] = new Code(konto, f["code_challenge"]!, DateTime.UtcNow);
                return Results.Redirect($"melvevel://verbinden?code={code}&state={Uri.EscapeDataString(f["state"].ToString())}");
            }
        });

        app.MapGet("/anmelden/link", (string? code) =>
        {
            lock (d.Sperre)
            {
                if (code is null || !links.Remove(code, out var l)) return Results.Content("Dieser Link ist schon benutzt.", "text/plain", statusCode: 410);
                return Results.Content($"Angemeldet als {l.Konto.Name} bei {l.Konto.Firma.Name}. Ziel: {l.Ziel ?? "/"}", "text/plain");
            }
        });
    }

    public static void Api(RouteGroupBuilder api, Daten d)
    {
        api.MapPost("/anmelden-code", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            lock (d.Sperre)
            {
                if (!codes.Remove(f["code"].ToString(), out var c) || DateTime.UtcNow - c.Wann > TimeSpan.FromMinutes(10)
                    || Challenge(f["code_verifier"].ToString()) != c.Challenge)
                    return Portal.Fehler(401, "Der Code ist ungültig oder abgelaufen.");
                return Token(d, c.Konto);
            }
        });

        api.MapPost("/anmelden", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            lock (d.Sperre)
            {
                var konto = d.Konten.FirstOrDefault(k => k.Email.Equals(f["email"], StringComparison.OrdinalIgnoreCase) && k.Passwort == f["password"]);
                return konto is null ? Portal.Fehler(401, "E-Mail oder Passwort stimmt nicht.") : Token(d, konto);
            }
        });

        api.MapGet("/ich", (HttpRequest r) =>
        {
            lock (d.Sperre) return d.Wer(r) is { } k ? Results.Json(d.KontoJson(k)) : Portal.Fehler(401, "Nicht angemeldet.");
        });

        api.MapPost("/abmelden", (HttpRequest r) =>
        {
            lock (d.Sperre) return d.Tokens.Remove(r.Headers.Authorization.ToString().Replace("Bearer ", "")) ? Results.Ok(new { }) : Portal.Fehler(401, "Nicht angemeldet.");
        });

        api.MapPost("/portal-link", async (HttpRequest r) =>
        {
            var ziel = (await JsonDocument.ParseAsync(r.Body)).RootElement.TryGetProperty("ziel", out var z) ? z.GetString() : null;
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var code = Portal.Zufall();
                links[code] = (k, ziel);
                return Results.Json(new { url = $"{r.Scheme}://{r.Host}/anmelden/link?code={code}" });
            }
        });

        api.MapPost("/fehler-melden", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            lock (d.Sperre)
            {
                d.Fehlermeldungen.Add($"{f["page"]}: {f["message"]}");
                return Results.Json(new { code = $"M-{d.Fehlermeldungen.Count:0000}" });
            }
        });
    }

    static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    static IResult Token(Daten d, Konto k)
    {
        var token = Portal.Zufall();
        d.Tokens[token] = k;
        return Results.Json(d.KontoJson(k, token));
    }
}
