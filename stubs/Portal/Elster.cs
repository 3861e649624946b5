/*
 * Portal stand-in (not the real portal): the ELSTER orders waiting to be filed from the desktop,
 * the results the desktop reports back, and the ERiC package (the stand-in library built from
 * stubs/Eric) with its SHA-256.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PortalStandin;

static class Elster
{
    public static void Verbinde(RouteGroupBuilder api, Daten d)
    {
        api.MapGet("/elster/auftraege", (HttpRequest r) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                if (k.Firma.Elster is not { } liste) return Portal.Fehler(403, "ELSTER ist für diese Firma nicht freigeschaltet.");
                return Results.Json(new { auftraege = liste.Where(a => a.Status == "wartet") });
            }
        });

        api.MapPost("/elster/auftraege/{id:int}/ergebnis", async (HttpRequest r, int id) =>
        {
            var e = (await JsonDocument.ParseAsync(r.Body)).RootElement;
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                if (k.Firma.Elster?.FirstOrDefault(a => a.Id == id) is not { } a) return Portal.Fehler(404, "Diesen Auftrag gibt es nicht.");
                if (a.Status != "wartet") return Portal.Fehler(409, "Dieser Auftrag wartet nicht mehr.");
                var server = e.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
                if (e.GetProperty("ok").GetBoolean())
                {
                    a.Status = "gesendet";
                    a.Ticket = Regex.Match(server, "<TransferTicket>([^<]*)</TransferTicket>") is { Success: true } m ? m.Groups[1].Value : null;
                    a.Protokoll = e.TryGetProperty("pdf", out var p) ? p.GetString() : null;
                    return Results.Json(new { status = a.Status, ticket = a.Ticket });
                }
                a.Status = "fehler";
                var text = e.TryGetProperty("text", out var t) ? t.GetString() : null;
                return Results.Json(new { status = a.Status, meldung = $"ELSTER hat den Auftrag nicht angenommen: {text} (ERiC {e.GetProperty("code").GetInt32()})" });
            }
        });

        api.MapPost("/elster/auftraege/{id:int}/abbrechen", (HttpRequest r, int id) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                if (k.Firma.Elster?.FirstOrDefault(a => a.Id == id) is not { } a) return Portal.Fehler(404, "Diesen Auftrag gibt es nicht.");
                if (a.Status != "wartet") return Portal.Fehler(409, "Dieser Auftrag wartet nicht mehr.");
                a.Status = "abgebrochen";
                return Results.Ok(new { });
            }
        });

        api.MapGet("/elster/eric", (HttpRequest r) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is null) return Portal.Fehler(401, "Nicht angemeldet.");
                if (d.EricPaket is not { } p) return Portal.Fehler(404, "Kein ERiC-Paket hinterlegt.");
                return Results.Json(new
                {
                    version = p.Version,
                    pakete = new Dictionary<string, object>
                    {
                        [p.Plattform] = new { sha256 = Portal.Sha256(p.Paket), groesse = p.Paket.Length, url = $"{r.Scheme}://{r.Host}/api/v1/elster/eric/{p.Plattform}" },
                    },
                });
            }
        });

        api.MapGet("/elster/eric/{plattform}", (HttpRequest r, string plattform) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is null) return Portal.Fehler(401, "Nicht angemeldet.");
                return d.EricPaket is { } p && p.Plattform == plattform ? Results.File(p.Paket, "application/zip") : Portal.Fehler(404, "Kein Paket für diese Plattform.");
            }
        });
    }
}
