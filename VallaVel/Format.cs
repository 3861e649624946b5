/*
 * Looks into a file's content: whether it can be opened for reading while nobody writes to it,
 * whether its format is complete (a writer that has not finished leaves the end marker missing),
 * and its SHA-256 as lowercase hex, the form the portal sends back.
 */
using System.Security.Cryptography;
using System.Xml;

namespace VallaVel;

/// <summary>Prüfungen am Inhalt einer Datei.</summary>
public static class Format
{
    /// <summary>
    /// Lässt sich die Datei lesen, ohne dass jemand darin schreibt? Das Teilen nur zum Lesen
    /// scheitert, solange ein anderes Programm sie zum Schreiben offen hält.
    /// </summary>
    public static bool Lesesperre(string pfad)
    {
        try
        {
            using var _ = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Trägt die Datei das Ende, das ihr Format verlangt?</summary>
    public static bool Vollstaendig(string pfad, Dateiart art)
    {
        try
        {
            var daten = File.ReadAllBytes(pfad);
            return art switch
            {
                // "%%EOF" steht in den letzten 1024 Bytes; danach darf noch Leerraum folgen.
                Dateiart.Pdf => Enthaelt(daten[Math.Max(0, daten.Length - 1024)..], "%%EOF"u8),
                // JPEG endet mit dem Marker FF D9.
                Dateiart.Jpg => daten.Length >= 4 && daten[0] == 0xFF && daten[1] == 0xD8
                                && daten[^2] == 0xFF && daten[^1] == 0xD9,
                // PNG endet mit dem IEND-Block samt Prüfsumme.
                Dateiart.Png => daten.AsSpan().EndsWith(new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 }),
                Dateiart.Xml => XmlGanz(daten),
                Dateiart.Heic => BoxenGanz(daten),
                _ => false,
            };
        }
        catch { return false; }
    }

    public static string Sha256(string pfad)
    {
        using var datei = File.OpenRead(pfad);
        return Convert.ToHexStringLower(SHA256.HashData(datei));
    }

    private static bool Enthaelt(byte[] daten, ReadOnlySpan<byte> muster)
        => daten.AsSpan().IndexOf(muster) >= 0;

    // Ein XML ist ganz, wenn es bis zum Ende wohlgeformt ist.
    private static bool XmlGanz(byte[] daten)
    {
        try
        {
            using var leser = XmlReader.Create(new MemoryStream(daten),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            while (leser.Read()) { }
            return true;
        }
        catch (XmlException) { return false; }
    }

    // HEIC besteht aus Boxen (4 Bytes Länge, 4 Bytes Typ); ganz ist es, wenn die letzte Box genau
    // am Dateiende schließt.
    private static bool BoxenGanz(byte[] daten)
    {
        long i = 0;
        while (i + 8 <= daten.Length)
        {
            long laenge = (uint)(daten[i] << 24 | daten[i + 1] << 16 | daten[i + 2] << 8 | daten[i + 3]);
            if (laenge == 1 && i + 16 <= daten.Length)
                laenge = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(daten.AsSpan((int)i + 8, 8));
            if (laenge == 0) return true;   // die letzte Box reicht bis zum Ende
            if (laenge < 8) return false;
            i += laenge;
        }
        return i == daten.Length;
    }
}
