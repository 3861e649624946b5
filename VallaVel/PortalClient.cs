/*
 * PortalClient wraps every call to the portal's REST API around one HttpClient and one base
 * address. Most JSON calls go through Sende, which adds the bearer token, returns the body on 2xx
 * and otherwise raises ApiFehler. Downloads stream straight to disk through Lade or their own
 * requests. The sign-in methods return a token that callers pass to every later call; the client
 * keeps no session state of its own. Receipt uploads build multipart forms, and Ergebnisse maps
 * the server's verdict for each file back to the file's content hash, even when the server answers
 * 422.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace VallaVel;

/// Portal: https://app.melvevel.ai/api/v1.
public sealed class PortalClient : IPortal
{
	/// <summary>
	/// Case-insensitive so that lowercase JSON keys such as "results" or "token" bind to the
	/// PascalCase record properties.
	/// </summary>
	static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
	readonly Uri basis;
	readonly HttpClient http;

	public PortalClient(Uri? basis = null, HttpClient? http = null)
	{
		// Exactly one trailing slash is needed because relative paths like "belege" are resolved
		// with new Uri(basis, pfad). Without it the last segment "v1" would be replaced, giving
		// .../api/belege.
		this.basis = new Uri((basis?.ToString() ?? "https://app.melvevel.ai/api/v1").TrimEnd('/') + "/");
		// Keine Cookies - eingeloggt ist man per Token. Zeitlimit 600s,
		// weil der Serverimport mehrere Minuten dauert.
		this.http = http ?? new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(600) };
		// Kennung mit Windows und Programmversion.
		if (http is null)
		{
			var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
			this.http.DefaultRequestHeaders.UserAgent.ParseAdd(
				"melvevel-Windows/" + (v is null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}"));
		}
	}

	/// Die Portalwurzel ohne "/api" und "/v1".
	public Uri PortalBasis
	{
		get
		{
			// Trace for "/api/v1/": trimmed to "/api/v1", "/v1" is cut to give "/api", then "/api"
			// is cut to give "". The order of the two suffixes matters: "/v1/api" would only lose
			// "/api".
			var pfad = basis.AbsolutePath.TrimEnd('/');
			foreach (var ende in new[] { "/v1", "/api" })
				if (pfad.EndsWith(ende)) pfad = pfad[..^ende.Length];
			// The path always starts with "/" (an empty path becomes "/"), so it replaces the
			// whole path of basis instead of being appended.
			return new Uri(basis, pfad + "/");
		}
	}

	// ---- Fehler --------------------------------------------------------

	/// Antwort des Portals bei 4xx/5xx: {"message", "code", "errors"?}.
	/// Das Kürzel liefert der Server selbst.
	sealed record Fehlerinhalt(string? Message, string? Code,
		Dictionary<string, string[]>? Errors);

	/// Eine 422-Antwort, die trotzdem Einzelergebnisse enthält. Trägt den
	/// Rohtext, damit die Ergebnisse ausgewertet werden können.
	sealed class MitErgebnissen(string daten) : Exception
	{
		/// <summary>
		/// The raw response body, parsed again later by Ergebnisse.
		/// </summary>
		public string Daten { get; } = daten;
	}

	sealed record TokenAntwort(string Token);

	sealed record Ergebnis(string? Name, string? Sha256, string? Status, int? Id, string? Grund);

	sealed record Beleg(int? Id, string? Name);

	sealed record Antwort(List<Ergebnis>? Results, List<Beleg>? Documents, List<Beleg>? Duplicates);

	public sealed record DateienListe(List<Eigene.Server> Eintraege, string? Etag);

	public sealed record PapierkorbEintrag(int Id, string Pfad, bool Ordner, long? Groesse, int? Anzahl,
		string? Geloescht, string? EndgueltigAm);

	sealed record ElsterListe(List<ElsterAuftrag>? Auftraege);

	// ---- Eine Stelle für alles Weitere ---------------------------------

	async Task<string> Sende(string pfad, HttpMethod methode, string? token, HttpContent? inhalt = null)
	{
		// All JSON calls share this: the Accept header is always sent, and Authorization only when
		// a token is given, as for sign-in and error reports.
		using var anfrage = new HttpRequestMessage(methode, new Uri(basis, pfad)) { Content = inhalt };
		anfrage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		if (token is not null) anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

		HttpResponseMessage antwort;
		// A timeout reaches here as TaskCanceledException and is flagged Zeitueberschreitung, so
		// callers can tell it apart from an unreachable host. Status 0 means no response arrived.
		try { antwort = await http.SendAsync(anfrage); }
		catch (TaskCanceledException) { throw new ApiFehler(0, "Keine Verbindung.", null, zeitgrenze: true); }
		catch (HttpRequestException) { throw new ApiFehler(0, "Keine Verbindung.", null); }
		using (antwort)
		{
			var daten = await antwort.Content.ReadAsStringAsync();
			var status = (int)antwort.StatusCode;
			// Any 2xx body is returned unparsed; each caller deserializes what it needs.
			if (status is >= 200 and < 300) return daten;

			// Ein Sammelupload, bei dem jede Datei ihr eigenes Urteil hat,
			// antwortet 422 - aber nicht leer: neben dem Fehler liefert es
			// die Einzelergebnisse mit. Sie dürfen nicht mit der Meldung
			// untergehen. (Eine einzelne, verschlüsselte Datei kommt als
			// 422 ohne Ergebnisse.)
			if (status == 422 && pfad == "belege" && daten.Contains("\"results\"", StringComparison.Ordinal))
				throw new MitErgebnissen(daten);

			// An empty or non-JSON error body leaves fehler null. The generic text is then used
			// and the code stays null.
			Fehlerinhalt? fehler = null;
			try { fehler = JsonSerializer.Deserialize<Fehlerinhalt>(daten, Json); } catch { }

			// Erst die Einzelfeldmeldung, dann die allgemeine Meldung.
			var meldung = fehler?.Errors?.Values.FirstOrDefault()?.FirstOrDefault();
			// Example: {"message":"Invalid","errors":{"email":["Taken"]}} yields the message
			// "Taken" and code null; with no errors the top-level message is used.
			throw new ApiFehler(status, meldung ?? fehler?.Message ?? "Das hat gerade nicht geklappt.",
				fehler?.Code);
		}
	}

	/// Einlösung des Desktop-Logins - das Kennwort geht gar nicht mit.
	public async Task<(string Token, Konto Konto)> LoeseEin(string code, string verifier, string geraet)
	{
		// The one-time code and code_verifier go to the server instead of a password. The form is
		// sent without a token.
		var daten = await Sende("anmelden-code", HttpMethod.Post, token: null,
			new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["code"] = code, ["code_verifier"] = verifier, ["geraet"] = geraet,
			}));
		// One body is deserialized twice, so token and account fields sit side by side at its top
		// level.
		return (JsonSerializer.Deserialize<TokenAntwort>(daten, Json)!.Token,
			JsonSerializer.Deserialize<Konto>(daten, Json)!);
	}

	public async Task<(string Token, Konto Konto)> Anmelden(string email, string passwort, string geraet)
	{
		var daten = await Sende("anmelden", HttpMethod.Post, token: null,
			new FormUrlEncodedContent(new Dictionary<string, string>
			{ ["email"] = email, ["password"] = passwort, ["geraet"] = geraet }));
		return (JsonSerializer.Deserialize<TokenAntwort>(daten, Json)!.Token,
			JsonSerializer.Deserialize<Konto>(daten, Json)!);
	}

	/// <summary>
	/// An expired or invalid token surfaces as the ApiFehler thrown by Sende, carrying the server's
	/// status.
	/// </summary>
	public async Task<Konto> Ich(string token) =>
		JsonSerializer.Deserialize<Konto>(await Sende("ich", HttpMethod.Get, token), Json)!;

	/// Antwortformat: "results" auf Desktop, sonst "documents"/"duplicates".
	public async Task<Dictionary<string, Uploadstatus>> LadeHoch(
		IReadOnlyList<Uploaddatei> dateien, string token)
	{
		// A fresh random boundary for each request. UTF-8 header encoding keeps non-ASCII file
		// names intact in the filename parameter.
		using var form = new MultipartFormDataContent("melvevel-" + Guid.NewGuid())
		{
			HeaderEncodingSelector = (_, _) => System.Text.Encoding.UTF8,
		};
		// This field selects the "results" reply format handled first in Ergebnisse.
		form.Add(new StringContent("desktop"), "quelle");
		foreach (var datei in dateien)
		{
			byte[] daten;
			// If one working copy can't be read, the whole batch is aborted before anything is
			// sent; -1 marks a local rather than a server failure.
			try { daten = await File.ReadAllBytesAsync(datei.Pfad); }
			catch { throw new ApiFehler(-1, "Arbeitskopie nicht lesbar."); }
			var inhalt = new ByteArrayContent(daten);
			inhalt.Headers.ContentType = new MediaTypeHeaderValue(datei.Mime);
			// The name goes raw into a header added without validation, so a quote would end the
			// parameter and a line break would split the header. For example, a"b.pdf becomes
			// a'b.pdf.
			var name = datei.Name.Replace('"', '\'').Replace('\r', ' ').Replace('\n', ' ');
			inhalt.Headers.TryAddWithoutValidation("Content-Disposition",
				$"form-data; name=\"files[]\"; filename=\"{name}\"");
			form.Add(inhalt);
		}

		// A normal reply and a 422 that carries results both end in Ergebnisse. Every other
		// failure propagates as ApiFehler.
		try { return Ergebnisse(await Sende("belege", HttpMethod.Post, token, form), dateien); }
		// Sammelupload mit Ablehnungen: 422, aber mit Einzelergebnissen.
		catch (MitErgebnissen mit) { return Ergebnisse(mit.Daten, dateien); }
	}

	/// Ergebnisse je Hash der hochgeladenen Datei. Ohne Hash in der
	/// Antwort wird über den Dateinamen zugeordnet.
	public static Dictionary<string, Uploadstatus> Ergebnisse(string daten, IReadOnlyList<Uploaddatei> dateien)
	{
		// An unparseable or null body yields an empty dictionary. Uploaded files then have no
		// entry at all, so callers must treat a missing hash as having no verdict.
		var ergebnisse = new Dictionary<string, Uploadstatus>();
		Antwort? antwort;
		try { antwort = JsonSerializer.Deserialize<Antwort>(daten, Json); }
		catch { return ergebnisse; }
		if (antwort is null) return ergebnisse;

		var hashNachName = new Dictionary<string, string>();
		// TryAdd keeps the first file's hash when two uploads share a name, so name matching
		// always resolves to that first file.
		foreach (var datei in dateien) hashNachName.TryAdd(datei.Name, datei.Hash);

		if (antwort.Results is not null)
		{
			foreach (var ergebnis in antwort.Results)
			{
				// The server's Sha256 wins; the name is used only when the hash is missing.
				// Results matching neither are skipped.
				var hash = ergebnis.Sha256
					?? (ergebnis.Name is not null && hashNachName.TryGetValue(ergebnis.Name, out var gefunden) ? gefunden : null);
				if (hash is null) continue;
				// Any status other than the two known ones, including null, counts as a rejection
				// with the server's reason or a default text. A later result for the same hash
				// overwrites an earlier one.
				ergebnisse[hash] = ergebnis.Status switch
				{
					"angenommen" => new Uploadstatus(UploadArt.Angenommen, ergebnis.Id, null),
					"dublette" => new Uploadstatus(UploadArt.Dublette, ergebnis.Id, null),
					_ => new Uploadstatus(UploadArt.Abgelehnt, null, ergebnis.Grund ?? "Das Portal hat die Datei abgelehnt."),
				};
			}
			// When "results" is present, documents and duplicates are ignored entirely.
			return ergebnisse;
		}

		// This format is matched by name only. Duplicates are applied after documents, so a name
		// listed in both ends up as Dublette.
		foreach (var beleg in antwort.Documents ?? new List<Beleg>())
			if (beleg.Name is not null && hashNachName.TryGetValue(beleg.Name, out var hash))
				ergebnisse[hash] = new Uploadstatus(UploadArt.Angenommen, beleg.Id, null);
		foreach (var beleg in antwort.Duplicates ?? new List<Beleg>())
			if (beleg.Name is not null && hashNachName.TryGetValue(beleg.Name, out var hash))
				ergebnisse[hash] = new Uploadstatus(UploadArt.Dublette, beleg.Id, null);
		return ergebnisse;
	}

	/// Ablageliste, seitenweise. „seit" ist der Zeigerwert der letzten Spiegelung.
	public async Task<AblageSeite> Ablage(string token, int seite, string? seit)
	{
		// seit is escaped, so for example "a b" is sent as "&seit=a%20b"; seite is always sent.
		var pfad = $"ablage?seite={seite}" + (seit is null ? "" : "&seit=" + Uri.EscapeDataString(seit));
		return AblageSeite.Lies(await Sende(pfad, HttpMethod.Get, token));
	}

	/// Link ins Portal; nur https oder ein lokales Ziel.
	public async Task<Uri> PortalLink(string token, string? ziel)
	{
		// A null target still sends a body, namely "{}", never an empty request. The request
		// starts here and is awaited where it is parsed.
		var anfrage = Sende("portal-link", HttpMethod.Post, token,
			new StringContent(JsonSerializer.Serialize(ziel is null
				? new Dictionary<string, string>() : new() { ["ziel"] = ziel }),
				System.Text.Encoding.UTF8, "application/json"));
		var daten = JsonDocument.Parse(await anfrage).RootElement;
		var link = new Uri(daten.GetProperty("url").GetString()!);
		// Only https or loopback links are returned. A relative URL already throws in the Uri
		// constructor, and a missing "url" property throws before this check.
		if (link.Scheme != "https" && !link.IsLoopback)
			throw new ApiFehler(-1, "Ungültiger Link.");
		return link;
	}

	/// Monatsblatt, nur lesend.
	public async Task<Monatsblick> Monat(string token, string? monat = null) =>
		JsonSerializer.Deserialize<Monatsblick>(
			await Sende("monat" + (monat is null ? "" : "?monat=" + Uri.EscapeDataString(monat)),
				HttpMethod.Get, token), Json)!;

	/// „seit" ist der letzte Zeiger, den diese Seite gesehen hat.
	public async Task<BelegStatus> BelegStatus(string token, string? seit = null) =>
		JsonSerializer.Deserialize<BelegStatus>(
			await Sende("belege/status" + (seit is null ? "" : "?seit=" + Uri.EscapeDataString(seit)),
				HttpMethod.Get, token), Json)!;

	/// Das eingereichte Original, wie angekommen. Rechnungen kommen als PDF.
	public Task Original(string art, int id, string token, string ziel) =>
		Lade(art == "rechnung" ? $"rechnungen/{id}/pdf" : $"belege/{id}/original",
			token, ziel, "Das Original ließ sich nicht laden.");

	/// <summary>
	/// ResponseHeadersRead streams the body without buffering it in memory. The target file is only
	/// created after a success status, so a failed request leaves an existing file untouched. Every
	/// send error, timeouts included, becomes "Keine Verbindung", and the caller's message replaces
	/// any server text.
	/// </summary>
	async Task Lade(string pfad, string? token, string ziel, string meldung)
	{
		using var anfrage = new HttpRequestMessage(HttpMethod.Get, new Uri(basis, pfad));
		anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

		HttpResponseMessage antwort;
		try { antwort = await http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead); }
		catch { throw new ApiFehler(0, "Keine Verbindung."); }
		using (antwort)
		{
			if (!antwort.IsSuccessStatusCode) throw new ApiFehler((int)antwort.StatusCode, meldung);
			// File.Create overwrites an existing file at the target path.
			await using var aus = File.Create(ziel);
			await antwort.Content.CopyToAsync(aus);
		}
	}

	// ---- Cloud-Dateien -------------------------------------------------

	/// Null, wenn sich seit dem ETag nichts geändert hat.
	public async Task<DateienListe?> Dateien(string token, string? etag)
	{
		// Built by hand because Sende would throw on 304, which lies outside 200–299.
		using var anfrage = new HttpRequestMessage(HttpMethod.Get, new Uri(basis, "dateien"));
		anfrage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		if (etag is not null) anfrage.Headers.TryAddWithoutValidation("If-None-Match", etag);

		HttpResponseMessage antwort;
		try { antwort = await http.SendAsync(anfrage); }
		catch { throw new ApiFehler(0, "Keine Verbindung."); }
		using (antwort)
		{
			// null means the list the caller already has is still current, so it should keep both
			// that list and its ETag.
			if (antwort.StatusCode == HttpStatusCode.NotModified) return null;
			if (!antwort.IsSuccessStatusCode)
				throw new ApiFehler((int)antwort.StatusCode, "melvevel Cloud ließ sich nicht laden.");
			var wurzel = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync()).RootElement;
			// The ETag returned here is what the caller sends back as If-None-Match on the next
			// call.
			return new DateienListe(
				wurzel.GetProperty("eintraege").EnumerateArray().Select(Eigene.Server.Lies).ToList(),
				antwort.Headers.ETag?.ToString());
		}
	}

	public Task DateiLaden(int id, string token, string ziel) =>
		Lade($"dateien/{id}", token, ziel, "Die Datei ließ sich nicht laden.");

	/// <summary>
	/// basis_sha256 is only sent when basisSha is given. The server's "eintrag" object is parsed
	/// into the returned entry.
	/// </summary>
	public async Task<Eigene.Server> DateiHochladen(string pfad, string datei, string token, string? basisSha = null)
	{
		using var form = new MultipartFormDataContent("melvevel-" + Guid.NewGuid())
		{
			HeaderEncodingSelector = (_, _) => System.Text.Encoding.UTF8,
		};
		form.Add(new StringContent(pfad, System.Text.Encoding.UTF8), "pfad");
		if (basisSha is not null) form.Add(new StringContent(basisSha), "basis_sha256");
		// The whole file is read into memory. Read errors propagate as IO exceptions, not as
		// ApiFehler as in LadeHoch.
		var inhalt = new ByteArrayContent(await File.ReadAllBytesAsync(datei));
		inhalt.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
		// Path.GetFileName drops the directory, and quotes are replaced so they can't end the
		// filename parameter.
		var name = Path.GetFileName(datei).Replace('"', '\'');
		inhalt.Headers.TryAddWithoutValidation("Content-Disposition",
			$"form-data; name=\"datei\"; filename=\"{name}\"");
		form.Add(inhalt);
		var daten = await Sende("dateien", HttpMethod.Post, token, form);
		return Eigene.Server.Lies(JsonDocument.Parse(daten).RootElement.GetProperty("eintrag"));
	}

	/// <summary>
	/// Each tuple becomes one key/value pair in order; duplicate keys are sent as separate pairs.
	/// </summary>
	static FormUrlEncodedContent Formular(params (string, string)[] felder) =>
		new(felder.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

	public Task DateiOrdner(string pfad, string token) =>
		Sende("dateien/ordner", HttpMethod.Post, token, Formular(("pfad", pfad)));

	public Task DateiVerschieben(int id, string nach, string token) =>
		Sende($"dateien/{id}/verschieben", HttpMethod.Post, token, Formular(("pfad", nach)));

	/// <summary>
	/// The response body is discarded; success only means a 2xx status.
	/// </summary>
	public Task DateiLoeschen(int id, string token) =>
		Sende($"dateien/{id}/loeschen", HttpMethod.Post, token);

	public Task Wiederherstellen(int id, string token) =>
		Sende($"dateien/{id}/wiederherstellen", HttpMethod.Post, token);

	public async Task<List<PapierkorbEintrag>> Papierkorb(string token)
	{
		// Only "id" is required, and a missing one throws. Other missing or mistyped fields fall
		// back to "" for pfad, false for ordner and null for the numbers and dates.
		var wurzel = JsonDocument.Parse(await Sende("dateien/papierkorb", HttpMethod.Get, token)).RootElement;
		return wurzel.GetProperty("eintraege").EnumerateArray().Select(e => new PapierkorbEintrag(
			e.GetProperty("id").GetInt32(),
			Text(e, "pfad") ?? "",
			e.TryGetProperty("ordner", out var ordner) && ordner.ValueKind == JsonValueKind.True,
			e.TryGetProperty("groesse", out var groesse) && groesse.ValueKind == JsonValueKind.Number
				? groesse.GetInt64() : (long?)null,
			e.TryGetProperty("anzahl", out var anzahl) && anzahl.ValueKind == JsonValueKind.Number
				? anzahl.GetInt32() : (int?)null,
			Text(e, "geloescht"),
			Text(e, "endgueltig_am"))).ToList();
	}

	// ---- Sitzung und Fehlermeldung -------------------------------------

	public async Task Abmelden(string token)
	{
		// All errors are swallowed so that a local sign-out can go ahead offline or with an
		// expired token.
		try { await Sende("abmelden", HttpMethod.Post, token); }
		catch { }
	}

	/// Liefert das Kürzel der Meldung oder null.
	public async Task<string?> MeldeFehler(string meldung)
	{
		// Sent without a token. The message is cut to its first 400 characters, so a
		// 1000-character text sends 400. Any failure, including a missing "code", returns null.
		try
		{
			var daten = await Sende("fehler-melden", HttpMethod.Post, token: null,
				new FormUrlEncodedContent(new Dictionary<string, string>
				{
					["message"] = meldung.Length > 400 ? meldung[..400] : meldung,
					["page"] = "desktop-windows",
				}));
			return JsonDocument.Parse(daten).RootElement.GetProperty("code").GetString();
		}
		catch { return null; }
	}

	// ---- ELSTER --------------------------------------------------------

	public async Task<List<ElsterAuftrag>> ElsterAuftraege(string token) =>
		JsonSerializer.Deserialize<ElsterListe>(await Sende("elster/auftraege", HttpMethod.Get, token), Json)?.Auftraege
			?? new List<ElsterAuftrag>();

	/// <summary>
	/// The result is serialized with default options, so property names go out as declared; only
	/// the reply is read case-insensitively.
	/// </summary>
	public async Task<ElsterRueckmeldung> ElsterErgebnisMelden(int id, ElsterErgebnis e, string token) =>
		JsonSerializer.Deserialize<ElsterRueckmeldung>(
			await Sende($"elster/auftraege/{id}/ergebnis", HttpMethod.Post, token,
				new StringContent(JsonSerializer.Serialize(e), System.Text.Encoding.UTF8, "application/json")), Json)!;

	public async Task<EricStand> EricStand(string token) =>
		JsonSerializer.Deserialize<EricStand>(await Sende("elster/eric", HttpMethod.Get, token), Json)!;

	/// <summary>
	/// Unlike Lade, send errors pass through as the HttpClient's own exceptions, not as ApiFehler.
	/// Only a non-success status is converted.
	/// </summary>
	public async Task EricLaden(string plattform, string token, string ziel)
	{
		using var anfrage = new HttpRequestMessage(HttpMethod.Get, new Uri(basis, "elster/eric/" + plattform));
		anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		using var antwort = await http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead);
		if (!antwort.IsSuccessStatusCode)
			throw new ApiFehler((int)antwort.StatusCode, "ELSTER-Baustein nicht geladen.");
		await using var aus = File.Create(ziel);
		await antwort.Content.CopyToAsync(aus);
	}

	/// <summary>
	/// Only the status matters; the reply body is discarded.
	/// </summary>
	public async Task ElsterAbbrechen(int id, string token) =>
		await Sende($"elster/auftraege/{id}/abbrechen", HttpMethod.Post, token);

	/// Ein Textfeld oder null, wenn es fehlt oder kein Text ist.
	internal static string? Text(JsonElement e, string name) =>
		e.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String ? wert.GetString() : null;
}
