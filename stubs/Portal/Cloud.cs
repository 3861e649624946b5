/*
 * Portal stand-in (not the real portal): the company's own cloud folder. Files and folders live in
 * memory with their content; a listing carries an ETag, an upload on a stale base answers 409, a
 * full storage 507, a name Windows cannot hold 422, and deleted entries wait 30 days in the trash.
 */
namespace PortalStandin;

static class Cloud
{
    static readonly char[] Verboten = ['\\', ':', '*', '?', '"', '<', '>', '|'];

    public static void Verbinde(RouteGroupBuilder api, Daten d)
    {
        api.MapGet("/dateien", (HttpRequest r, HttpResponse antwort) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var etag = $"\"{d.Lauf}-{k.Firma.DateiVersion}\"";
                if (r.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
                antwort.Headers.ETag = etag;
                return Results.Json(new { eintraege = k.Firma.Dateien.Where(x => x.Geloescht is null).Select(Json) });
            }
        });

        api.MapGet("/dateien/{id:int}", (HttpRequest r, int id) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                return Lebend(k.Firma, id) is { Ordner: false } x ? Results.File(x.Inhalt ?? [], "application/octet-stream") : Portal.Fehler(404, "Nicht gefunden.");
            }
        });

        api.MapPost("/dateien", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var pfad = form["pfad"].ToString();
            var basis = form["basis_sha256"].FirstOrDefault();
            byte[] inhalt;
            using (var s = new MemoryStream())
            {
                if (form.Files.GetFile("datei") is { } datei) await datei.CopyToAsync(s);
                inhalt = s.ToArray();
            }
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                if (!Gueltig(pfad)) return Portal.Fehler(422, "Diesen Namen kann Windows nicht speichern.");
                var alt = An(f, pfad);
                if (alt is { Ordner: true } || alt is not null && basis != alt.Sha256)
                    return Portal.Fehler(409, "Die Datei wurde inzwischen anderswo geändert.");
                if (f.GrenzeBytes is { } g && d.Belegt(f) - (alt?.Inhalt?.Length ?? 0) + inhalt.Length > g)
                    return Portal.Fehler(507, "Der Speicher von melvevel Cloud ist voll.");
                var x = alt ?? new Datei { Id = d.NeueId(), Pfad = pfad };
                if (alt is null) f.Dateien.Add(x);
                x.Inhalt = inhalt;
                x.Sha256 = Portal.Sha256(inhalt);
                x.Geaendert = DateTime.UtcNow;
                f.DateiVersion++;
                return Results.Json(new { eintrag = Json(x) });
            }
        });

        api.MapPost("/dateien/ordner", async (HttpRequest r) =>
        {
            var pfad = (await r.ReadFormAsync())["pfad"].ToString();
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                if (!Gueltig(pfad)) return Portal.Fehler(422, "Diesen Namen kann Windows nicht speichern.");
                if (An(k.Firma, pfad) is { } schon)
                    return schon.Ordner ? Results.Json(new { eintrag = Json(schon) }) : Portal.Fehler(409, "Dort liegt schon eine Datei.");
                var x = new Datei { Id = d.NeueId(), Pfad = pfad, Ordner = true };
                k.Firma.Dateien.Add(x);
                k.Firma.DateiVersion++;
                return Results.Json(new { eintrag = Json(x) });
            }
        });

        api.MapPost("/dateien/{id:int}/verschieben", async (HttpRequest r, int id) =>
        {
            var nach = (await r.ReadFormAsync())["pfad"].ToString();
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                if (Lebend(f, id) is not { } x) return Portal.Fehler(404, "Nicht gefunden.");
                if (!Gueltig(nach)) return Portal.Fehler(422, "Diesen Namen kann Windows nicht speichern.");
                if (An(f, nach) is { } besetzt && besetzt != x) return Portal.Fehler(409, "Dort liegt schon etwas.");
                foreach (var kind in Darunter(f, x)) kind.Pfad = nach + kind.Pfad[x.Pfad.Length..];
                x.Pfad = nach;
                x.Geaendert = DateTime.UtcNow;
                f.DateiVersion++;
                return Results.Json(new { eintrag = Json(x) });
            }
        });

        api.MapPost("/dateien/{id:int}/loeschen", (HttpRequest r, int id) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                if (Lebend(f, id) is not { } x) return Portal.Fehler(404, "Nicht gefunden.");
                foreach (var kind in Darunter(f, x)) { kind.Geloescht = DateTime.UtcNow; kind.GeloeschtMit = x.Id; }
                x.Geloescht = DateTime.UtcNow;
                f.DateiVersion++;
                return Results.Ok(new { });
            }
        });

        api.MapPost("/dateien/{id:int}/wiederherstellen", (HttpRequest r, int id) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                if (f.Dateien.FirstOrDefault(x => x.Id == id && x.Geloescht is not null && x.GeloeschtMit is null) is not { } x)
                    return Portal.Fehler(404, "Nicht im Papierkorb.");
                if (An(f, x.Pfad) is not null) return Portal.Fehler(409, "Dort liegt inzwischen etwas anderes.");
                foreach (var y in f.Dateien.Where(y => y == x || y.GeloeschtMit == x.Id)) { y.Geloescht = null; y.GeloeschtMit = null; }
                f.DateiVersion++;
                return Results.Ok(new { });
            }
        });

        api.MapGet("/dateien/papierkorb", (HttpRequest r) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                // Nach 30 Tagen ist es endgültig weg.
                f.Dateien.RemoveAll(x => x.Geloescht < DateTime.UtcNow.AddDays(-30));
                return Results.Json(new
                {
                    eintraege = f.Dateien.Where(x => x.Geloescht is not null && x.GeloeschtMit is null).Select(x => new
                    {
                        id = x.Id, pfad = x.Pfad, ordner = x.Ordner,
                        groesse = x.Ordner ? f.Dateien.Where(y => y.GeloeschtMit == x.Id).Sum(y => (long)(y.Inhalt?.Length ?? 0)) : x.Inhalt?.Length ?? 0,
                        anzahl = x.Ordner ? f.Dateien.Count(y => y.GeloeschtMit == x.Id && !y.Ordner) : (int?)null,
                        geloescht = Portal.Zeit(x.Geloescht!.Value),
                        endgueltig_am = Portal.Zeit(x.Geloescht!.Value.AddDays(30)),
                    }),
                });
            }
        });
    }

    static object Json(Datei x) => new
    {
        id = x.Id, pfad = x.Pfad, ordner = x.Ordner,
        groesse = x.Ordner ? (long?)null : x.Inhalt?.Length ?? 0,
        sha256 = x.Sha256,
        geaendert = Portal.Zeit(x.Geaendert),
    };

    static Datei? Lebend(Firma f, int id) => f.Dateien.FirstOrDefault(x => x.Id == id && x.Geloescht is null);

    static Datei? An(Firma f, string pfad) =>
        f.Dateien.FirstOrDefault(x => x.Geloescht is null && x.Pfad.Equals(pfad, StringComparison.OrdinalIgnoreCase));

    static List<Datei> Darunter(Firma f, Datei ordner) => ordner.Ordner
        ? f.Dateien.Where(x => x.Geloescht is null && x.Pfad.StartsWith(ordner.Pfad + "/", StringComparison.OrdinalIgnoreCase)).ToList()
        : [];

    /// <summary>Pfade mit „/“; kein Teil leer, „.“ oder „..“, ohne Zeichen, die Windows verbietet, nicht mit Punkt oder Leerzeichen am Ende.</summary>
    static bool Gueltig(string pfad) =>
        pfad.Length > 0 && pfad.Split('/').All(t => t.Length > 0 && t is not ("." or "..") && t.IndexOfAny(Verboten) < 0 && !t.EndsWith('.') && !t.EndsWith(' '));
}
