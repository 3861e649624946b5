/*
 * Portal stand-in (not the real portal): receipts, their processing status, originals, the archive
 * listing with change marks (and a deletion as the portal's web page makes it), and the month
 * figures, all computed from what was seeded or uploaded.
 */
using System.Globalization;

namespace PortalStandin;

static class Belege
{
    const long HoechstensBytes = 20L * 1024 * 1024;

    public static void Verbinde(RouteGroupBuilder api, Daten d)
    {
        api.MapPost("/belege", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var dateien = new List<(string Name, string Mime, byte[] Inhalt)>();
            foreach (var datei in form.Files.GetFiles("files[]"))
            {
                using var s = new MemoryStream();
                await datei.CopyToAsync(s);
                dateien.Add((datei.FileName, datei.ContentType, s.ToArray()));
            }
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                if (f.Sperrgrund is { } grund) return Portal.Fehler(403, grund);
                var ergebnisse = new List<object>();
                var abgelehnt = false;
                foreach (var (name, mime, inhalt) in dateien)
                {
                    var sha = Portal.Sha256(inhalt);
                    var nein = inhalt.Length == 0 ? "Die Datei ist leer."
                             : Art(inhalt) is null ? "Diese Dateiart nimmt das Portal nicht an."
                             : inhalt.Length > HoechstensBytes ? "Die Datei ist größer als 20 MB."
                             : f.GrenzeBytes is { } g && d.Belegt(f) + inhalt.Length > g ? "Der Speicher ist voll."
                             : null;
                    if (nein is not null) { abgelehnt = true; ergebnisse.Add(new { name, sha256 = sha, status = "abgelehnt", grund = nein }); continue; }
                    if (f.Ablage.FirstOrDefault(e => e.Art == "beleg" && e.Sha256 == sha) is { } schon)
                    {
                        f.Dubletten.Add(DateTime.UtcNow);
                        ergebnisse.Add(new { name, sha256 = sha, status = "dublette", id = schon.Id });
                        continue;
                    }
                    var neu = new Eintrag
                    {
                        Id = d.NeueId(), Name = name, Mime = Art(inhalt), Inhalt = inhalt, Sha256 = sha, Status = "in_arbeit",
                        Angekommen = DateTime.UtcNow, Datum = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    };
                    f.Ablage.Add(neu);
                    d.Aendere(f, neu);
                    ergebnisse.Add(new { name, sha256 = sha, status = "angenommen", id = neu.Id });
                }
                return abgelehnt
                    ? Results.Json(new { message = "Nicht alle Dateien wurden angenommen.", results = ergebnisse }, statusCode: 422)
                    : Results.Json(new { results = ergebnisse });
            }
        });

        api.MapGet("/belege/status", (HttpRequest r, string? seit) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                d.Verarbeite(f);
                var offen = f.Ablage.Where(e => e.Status == "in_arbeit").OrderBy(e => e.Angekommen).ToList();
                var ab = seit is not null && DateTime.TryParse(seit, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var s) ? s
                       : offen.FirstOrDefault()?.Angekommen ?? DateTime.UtcNow;
                var welle = f.Ablage.Where(e => e.Angekommen >= ab).ToList();
                var doppelt = f.Dubletten.Count(t => t >= ab);
                return Results.Json(new
                {
                    since = Portal.Zeit(ab),
                    total = welle.Count + doppelt,
                    done = welle.Count(e => e.Status != "in_arbeit") + doppelt,
                    open = offen.Count,
                    current = offen.FirstOrDefault() is { } jetzt ? new { name = jetzt.Name, phase = "wird gelesen" } : null,
                    seconds_left = offen.Count == 0 ? (int?)null
                        : (int)Math.Ceiling(offen.Max(e => (e.Angekommen!.Value.AddSeconds(d.Verarbeitung) - DateTime.UtcNow).TotalSeconds)),
                    result = new
                    {
                        gebucht = welle.Count(e => e.Status == "gebucht"),
                        frage = welle.Count(e => e.Status == "frage"),
                        pruefen = welle.Count(e => e.Status == "pruefen"),
                        wartet = 0, fehler = 0, doppelt, abgelegt = 0,
                    },
                });
            }
        });

        // Was im Portal im Browser gelöscht wird: der Eintrag verschwindet, die Ablageliste meldet ihn als entfernt.
        api.MapDelete("/ablage/{art}/{id:int}", (HttpRequest r, string art, int id) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                if (k.Firma.Ablage.RemoveAll(e => e.Id == id && e.Art == art) == 0) return Portal.Fehler(404, "Nicht gefunden.");
                k.Firma.Entfernt.Add(($"{art}:{id}", ++k.Firma.Version));
                return Results.Ok(new { });
            }
        });

        api.MapGet("/belege/{id:int}/original", (HttpRequest r, int id) => Original(d, r, id, "beleg"));
        api.MapGet("/rechnungen/{id:int}/pdf", (HttpRequest r, int id) => Original(d, r, id, "rechnung"));

        api.MapGet("/ablage", (HttpRequest r, int? seite, string? seit) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                d.Verarbeite(f);
                long ab = 0;
                if (seit is not null)
                {
                    var teile = seit.Split('-');
                    if (teile.Length != 2 || teile[0] != d.Lauf || !long.TryParse(teile[1], out ab) || ab > f.Version)
                        return Portal.Fehler(410, "Die Marke ist veraltet.");
                }
                var s = Math.Max(1, seite ?? 1);
                var alle = f.Ablage.Where(e => e.Version > ab).OrderBy(e => e.Version).ToList();
                return Results.Json(new
                {
                    eintraege = alle.Skip((s - 1) * d.Seite).Take(d.Seite).Select(e => new
                    {
                        art = e.Art, id = e.Id, name = e.Name, datum = e.Datum, partner = e.Partner, brutto = e.Brutto,
                        waehrung = e.Waehrung, status = e.Status, groesse = e.Inhalt?.Length, mime = e.Mime ?? "application/pdf",
                        sha256 = e.Sha256, geaendert = Portal.Zeit(e.Geaendert),
                    }),
                    entfernt = s == 1 ? f.Entfernt.Where(x => x.Version > ab).Select(x => x.Schluessel) : [],
                    marke = $"{d.Lauf}-{f.Version}",
                    seite = s,
                    seiten = Math.Max(1, (alle.Count + d.Seite - 1) / d.Seite),
                });
            }
        });

        api.MapGet("/monat", (HttpRequest r, string? monat) =>
        {
            lock (d.Sperre)
            {
                if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
                var f = k.Firma;
                d.Verarbeite(f);
                var erster = monat is not null && DateTime.TryParseExact(monat, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m)
                    ? m : new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
                var jetzt = Werte(f, erster);
                var vorher = Werte(f, erster.AddMonths(-1));
                var offen = f.Ablage.Where(e => e.Art == "rechnung" && e.Status == "offen").ToList();
                var differenz = jetzt.Ueberschuss - vorher.Ueberschuss;
                return Results.Json(new
                {
                    monat = jetzt.Monat, monat_text = jetzt.MonatText, einnahmen_text = jetzt.EinnahmenText, ausgaben_text = jetzt.AusgabenText,
                    ueberschuss_text = jetzt.UeberschussText, ust_text = jetzt.UstText, vormonat = vorher,
                    vergleich_text = differenz == 0 ? "wie im Vormonat" : $"{Portal.Euro(Math.Abs(differenz))} {(differenz > 0 ? "mehr" : "weniger")} als im Vormonat",
                    offene_rechnungen = new
                    {
                        anzahl = offen.Count,
                        summe_text = offen.Count == 0 ? null : Portal.Euro(offen.Sum(e => e.Brutto ?? 0)),
                        ueberfaellig_anzahl = offen.Count(e => DateTime.TryParse(e.Datum, CultureInfo.InvariantCulture, out var t) && t < DateTime.UtcNow.AddDays(-14)),
                    },
                    zu_klaeren = f.Ablage.Count(e => e.Status == "pruefen"),
                    fragen = f.Ablage.Count(e => e.Status == "frage"),
                    hinweis = f.Ablage.Any(e => e.Status == "in_arbeit") ? "Es sind noch Belege in Arbeit; die Zahlen können sich ändern." : null,
                });
            }
        });
    }

    /// <summary>Die Zahlen eines Monats: Rechnungen sind Einnahmen, Belege Ausgaben, USt mit 19 % aus dem Überschuss.</summary>
    static Werte Werte(Firma f, DateTime erster)
    {
        var monat = erster.ToString("yyyy-MM");
        double summe(string art) => f.Ablage.Where(e => e.Art == art && e.Datum?.StartsWith(monat) == true).Sum(e => e.Brutto ?? 0);
        var ein = summe("rechnung");
        var aus = summe("beleg");
        return new Werte(monat, erster.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("de-DE")), Portal.Euro(ein), Portal.Euro(aus),
            Portal.Euro(ein - aus), Portal.Euro(Math.Round((ein - aus) * 19 / 119, 2)), ein - aus);
    }

    static IResult Original(Daten d, HttpRequest r, int id, string art)
    {
        lock (d.Sperre)
        {
            if (d.Wer(r) is not { } k) return Portal.Fehler(401, "Nicht angemeldet.");
            if (k.Firma.Ablage.FirstOrDefault(e => e.Id == id && e.Art == art) is not { } e) return Portal.Fehler(404, "Nicht gefunden.");
            return Results.File(e.Inhalt ?? Pdf($"{e.Name} {e.Partner} {e.Datum} {e.Brutto:0.00} {e.Waehrung}"), e.Mime ?? "application/pdf");
        }
    }

    /// <summary>Ein einseitiges PDF mit einer Zeile Text, für Einträge ohne hochgeladenes Original.</summary>
    public static byte[] Pdf(string zeile)
    {
        var text = zeile.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var strom = $"BT /F1 12 Tf 50 780 Td ({text}) Tj ET";
        var objekte = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {System.Text.Encoding.Latin1.GetByteCount(strom)} >>\nstream\n{strom}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var stellen = new List<int>();
        for (var i = 0; i < objekte.Length; i++)
        {
            stellen.Add(System.Text.Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objekte[i]}\nendobj\n");
        }
        var xref = System.Text.Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objekte.Length + 1}\n0000000000 65535 f \n");
        foreach (var s in stellen) pdf.Append($"{s:0000000000} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objekte.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return System.Text.Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>Die Art nach den ersten Bytes, wie das Portal sie annimmt; null: kein Beleg.</summary>
    static string? Art(byte[] b) =>
        b.AsSpan().StartsWith("%PDF-"u8) ? "application/pdf"
        : b.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "image/jpeg"
        : b.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) ? "image/png"
        : b.Length > 12 && b.AsSpan(4, 4).SequenceEqual("ftyp"u8) ? "image/heic"
        : System.Text.Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 64)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<') ? "application/xml"
        : null;
}

sealed record Werte(string Monat, string MonatText, string EinnahmenText, string AusgabenText, string UeberschussText, string UstText,
    [property: System.Text.Json.Serialization.JsonIgnore] double Ueberschuss);
