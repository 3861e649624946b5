/*
 * Defines the data exchanged when filing with ELSTER: a submission, a reply, and a result whose
 * properties carry fixed JSON names. ElsterHinweis turns a result code into a next step for the
 * sender. EricStand groups a release's packages under string keys, each with a SHA-256 hash, an
 * optional size and an optional URL. AusweisApp builds the local eID-client address and checks
 * whether the app answers on the loopback address. Eric loads the tax office's library that the
 * portal hands out and files through it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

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
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("code")] public int Code { get; init; }
    [JsonPropertyName("text")] public string Text { get; init; }
    [JsonPropertyName("response")] public string Response { get; init; }
    [JsonPropertyName("server")] public string Server { get; init; }
    [JsonPropertyName("pdf")] public string? Pdf { get; init; }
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
    /// <summary>Wo die AusweisApp lauscht; ein Test oder Stand-in setzt seinen eigenen Port.</summary>
    public static string Basis { get; set; } = "http://127.0.0.1:24727";

    public static string Adresse(bool test) => Basis + "/eID-Client" + (test ? "?testmerker=520000000" : "");

    /// <summary>
    /// Any HTTP response counts as running, even an error status, because GetAsync does not throw
    /// on non-success codes; a refused connection or the 2-second timeout throws and yields false.
    /// </summary>
    public static async Task<bool> Laeuft()
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            (await http.GetAsync(Basis + "/eID-Client?Status")).Dispose();
            return true;
        }
        catch { return false; }
    }
}

/// <summary>
/// ERiC, die Bibliothek der Steuerverwaltung: das Portal liefert sie je Plattform, melvevel prüft
/// den SHA-256, entpackt sie unter einem Ordner je Version und sendet mit ihr über die AusweisApp.
/// </summary>
public static class Eric
{
    private const string Bibliothek = "ericapi";
    private const uint Validiere = 2, Versende = 4, Drucke = 32;

    /// <summary>Der Ordner aus dem letzten Aktualisiere; darin version.txt und je Version ein Ordner.</summary>
    private static string? basis;
    private static IntPtr geladen;
    private static readonly Lock sperre = new();

    static Eric() => NativeLibrary.SetDllImportResolver(typeof(Eric).Assembly,
        (name, _, _) => name == Bibliothek && Vorhanden ? geladen : IntPtr.Zero);

    /// <summary>Der Schlüssel des Pakets, z. B. „windows-x64“.</summary>
    public static string Plattform =>
        (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux") + "-"
        + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    private static string Dateiname =>
        OperatingSystem.IsWindows() ? "ericapi.dll" : OperatingSystem.IsMacOS() ? "libericapi.dylib" : "libericapi.so";

    /// <summary>
    /// Lädt den Stand des Portals, wenn hier keiner oder ein älterer liegt. Ein Paket mit falschem
    /// SHA-256 wird verworfen; ohne Netz bleibt der vorhandene Stand. Wirft nie.
    /// </summary>
    public static async Task Aktualisiere(PortalClient portal, string token, string basis)
    {
        Eric.basis = basis;
        var paketdatei = Path.Combine(basis, "eric.paket");
        try
        {
            var stand = await portal.EricStand(token);
            var version = Path.Combine(basis, "version.txt");
            var alt = File.Exists(version) ? File.ReadAllText(version).Trim() : null;
            if (Version.TryParse(alt, out var a) && Version.TryParse(stand.Version, out var n) ? a >= n : alt == stand.Version) return;
            if (!stand.Pakete.TryGetValue(Plattform, out var paket)) return;
            Directory.CreateDirectory(basis);
            await portal.EricLaden(Plattform, token, paketdatei);
            if (!Format.Sha256(paketdatei).Equals(paket.Sha256, StringComparison.OrdinalIgnoreCase)) return;
            var ziel = Path.Combine(basis, stand.Version);
            if (Directory.Exists(ziel)) Directory.Delete(ziel, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(paketdatei, ziel);
            File.WriteAllText(version, stand.Version);
        }
        catch { /* kein Netz, kein Paket: es bleibt beim vorhandenen Stand */ }
        finally { try { File.Delete(paketdatei); } catch { } }
    }

    /// <summary>Ob die Bibliothek des aktuellen Stands da ist und sich laden lässt.</summary>
    public static bool Vorhanden
    {
        get
        {
            lock (sperre)
            {
                if (geladen != IntPtr.Zero) return true;
                return Pfad() is { } pfad && NativeLibrary.TryLoad(pfad, out geladen);
            }
        }
    }

    private static string? Pfad()
    {
        var version = basis is null ? null : Path.Combine(basis, "version.txt");
        if (version is null || !File.Exists(version)) return null;
        var ordner = Path.Combine(basis!, File.ReadAllText(version).Trim());
        return Directory.Exists(ordner) ? Directory.EnumerateFiles(ordner, Dateiname, SearchOption.AllDirectories).FirstOrDefault() : null;
    }

    /// <summary>
    /// Prüft, sendet und druckt den Auftrag mit dem Ausweis über die AusweisApp. ERiC schreibt sein
    /// Protokoll nach <paramref name="logOrdner"/>, das PDF kommt als Base64 mit.
    /// </summary>
    public static Task<ElsterErgebnis> Sende(ElsterAuftrag auftrag, string logOrdner) => Task.Run(() =>
    {
        lock (sperre)
        {
            if (!Vorhanden) return new ElsterErgebnis(false, -1, "Der ELSTER-Baustein fehlt.");
            Directory.CreateDirectory(logOrdner);
            var code = EricInitialisiere(Path.GetDirectoryName(Pfad())!, logOrdner);
            if (code != 0) return new ElsterErgebnis(false, code, FehlerText(code));
            var rueckgabe = EricRueckgabepufferErzeugen();
            var server = EricRueckgabepufferErzeugen();
            uint zertifikat = 0;
            try
            {
                code = EricGetHandleToCertificate(out zertifikat, out _, AusweisApp.Adresse(auftrag.Test));
                var pdf = Path.Combine(logOrdner, $"elster-{auftrag.Id}.pdf");
                File.Delete(pdf);
                if (code == 0)
                {
                    var druck = new DruckParameter { Version = 2, PdfName = pdf };
                    var krypto = new KryptoParameter { Version = 3, Zertifikat = zertifikat };
                    code = EricBearbeiteVorgang(auftrag.Xml, $"{auftrag.Datenart}_{auftrag.Jahr}", Validiere | Versende | Drucke,
                                                ref druck, ref krypto, IntPtr.Zero, rueckgabe, server);
                }
                return new ElsterErgebnis(code == 0, code, code == 0 ? "Gesendet." : FehlerText(code),
                    Inhalt(rueckgabe), Inhalt(server), code == 0 && File.Exists(pdf) ? Convert.ToBase64String(File.ReadAllBytes(pdf)) : null);
            }
            finally
            {
                if (zertifikat != 0) EricCloseHandleToCertificate(zertifikat);
                EricRueckgabepufferFreigeben(rueckgabe);
                EricRueckgabepufferFreigeben(server);
                EricBeende();
            }
        }
    });

    private static string Inhalt(IntPtr puffer) => Marshal.PtrToStringUTF8(EricRueckgabepufferInhalt(puffer)) ?? "";

    private static string FehlerText(int code)
    {
        var puffer = EricRueckgabepufferErzeugen();
        try { return EricHoleFehlerText(code, puffer) == 0 ? Inhalt(puffer) : $"Fehler {code}"; }
        finally { EricRueckgabepufferFreigeben(puffer); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DruckParameter
    {
        public uint Version, Vorschau, ErsteSeite, DuplexDruck;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string PdfName;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string? FussText;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KryptoParameter
    {
        public uint Version, Zertifikat;
        [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Pin;
    }

    [DllImport(Bibliothek)] private static extern int EricInitialisiere([MarshalAs(UnmanagedType.LPUTF8Str)] string pluginPfad, [MarshalAs(UnmanagedType.LPUTF8Str)] string logPfad);
    [DllImport(Bibliothek)] private static extern int EricBeende();
    [DllImport(Bibliothek)] private static extern int EricGetHandleToCertificate(out uint zertifikat, out uint pinUnterstuetzung, [MarshalAs(UnmanagedType.LPUTF8Str)] string pfad);
    [DllImport(Bibliothek)] private static extern int EricCloseHandleToCertificate(uint zertifikat);
    [DllImport(Bibliothek)] private static extern int EricBearbeiteVorgang([MarshalAs(UnmanagedType.LPUTF8Str)] string daten, [MarshalAs(UnmanagedType.LPUTF8Str)] string datenartVersion,
        uint flags, ref DruckParameter druck, ref KryptoParameter krypto, IntPtr transfer, IntPtr rueckgabe, IntPtr serverantwort);
    [DllImport(Bibliothek)] private static extern IntPtr EricRueckgabepufferErzeugen();
    [DllImport(Bibliothek)] private static extern IntPtr EricRueckgabepufferInhalt(IntPtr puffer);
    [DllImport(Bibliothek)] private static extern int EricRueckgabepufferFreigeben(IntPtr puffer);
    [DllImport(Bibliothek)] private static extern int EricHoleFehlerText(int code, IntPtr puffer);
}
