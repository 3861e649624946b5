/*
 * Tells the receipt type of a file from its first bytes, so a scan without an extension or with a
 * wrong one is still recognised; an XML file must also carry the .xml extension. UploadName gives
 * the name the portal gets, with the extension that fits the type, and Mime its content type.
 */
using System.Text;

namespace VallaVel;

/// <summary>Welche Dateien Belege sind.</summary>
public static class Dateiarten
{
    /// <summary>Die Art nach dem Inhalt von <paramref name="pfad"/>; null, wenn es kein Beleg ist.</summary>
    public static Dateiart? Von(string name, string pfad)
    {
        byte[] kopf;
        try
        {
            using var datei = File.OpenRead(pfad);
            kopf = new byte[64];
            kopf = kopf[..datei.ReadAtLeast(kopf, kopf.Length, throwOnEndOfStream: false)];
        }
        catch { return null; }

        if (kopf.AsSpan().StartsWith("%PDF-"u8)) return Dateiart.Pdf;
        if (kopf.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return Dateiart.Jpg;
        if (kopf.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return Dateiart.Png;
        // ISO-Medien: ab Byte 4 "ftyp", danach die Marke der HEIF-Familie.
        if (kopf.Length >= 12 && kopf.AsSpan(4, 4).SequenceEqual("ftyp"u8)
            && Encoding.ASCII.GetString(kopf, 8, 4) is "heic" or "heix" or "mif1" or "msf1" or "heim" or "heis")
            return Dateiart.Heic;
        // XML hat keine feste Signatur: es beginnt mit "<" (nach BOM und Leerraum) und heißt .xml.
        var text = Encoding.UTF8.GetString(kopf).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith('<') && Path.GetExtension(name).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            return Dateiart.Xml;
        return null;
    }

    /// <summary>
    /// Der Name mit der Endung der Art: „Scan“ als PDF wird „Scan.pdf“, „foto.jpeg“ bleibt, „a.png“
    /// mit JPEG-Inhalt wird „a.jpg“.
    /// </summary>
    public static string UploadName(string name, Dateiart art)
    {
        var endung = Path.GetExtension(name).ToLowerInvariant();
        var passt = art switch
        {
            Dateiart.Jpg => endung is ".jpg" or ".jpeg",
            Dateiart.Heic => endung is ".heic" or ".heif",
            _ => endung == "." + art.ToString().ToLowerInvariant(),
        };
        if (passt) return name;
        var stamm = endung is ".pdf" or ".jpg" or ".jpeg" or ".png" or ".xml" or ".heic" or ".heif"
            ? Path.GetFileNameWithoutExtension(name) : name;
        return stamm + "." + art.ToString().ToLowerInvariant();
    }

    public static string Mime(Dateiart art) => art switch
    {
        Dateiart.Pdf => "application/pdf",
        Dateiart.Jpg => "image/jpeg",
        Dateiart.Png => "image/png",
        Dateiart.Xml => "application/xml",
        _ => "image/heic",
    };
}
