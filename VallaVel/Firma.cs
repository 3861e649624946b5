/*
 * Describes a client company by client ID, name and folder, and sets that folder up on disk.
 * RichteEin writes the client ID into the hidden marker file, Kennung reads it back, and Upload
 * gives the same company pointed at its upload subfolder.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace VallaVel
{
    // Eine Firma mit ihrem Ordner. Der Mandant wird im Ordner in .melvevel hinterlegt.
    public sealed record Firma(string Mandant, string Name, string Ordner)
    {
        public const string Kennungsdatei = ".melvevel";
        public const string UploadOrdner = "Upload";

        // Die Zielordner, in die die Belege einer Firma nach dem Hochladen verschoben werden.
        public static readonly string[] Zielordner = { "Hochgeladen", "Schon vorhanden", "Nicht angenommen" };

        public void RichteEin()
        {
            Directory.CreateDirectory(Ordner);
            var datei = Path.Combine(Ordner, Kennungsdatei);
            if (File.Exists(datei))
            {
                // An existing hidden file is first made normal, because File.WriteAllText on a
                // hidden file can fail on Windows.
                File.SetAttributes(datei, FileAttributes.Normal);
            }
            File.WriteAllText(datei, Mandant);
            File.SetAttributes(datei, FileAttributes.Hidden);
        }

        [JsonIgnore]
        public string Kennung
        {
            get
            {
                // Yields null when the marker file is missing or unreadable; surrounding
                // whitespace is trimmed.
                try { return File.ReadAllText(Path.Combine(Ordner, Kennungsdatei)).Trim(); }
                catch { return null; }
            }
        }

        [JsonIgnore]
        public Firma Upload => this with { Ordner = Path.Combine(Ordner, UploadOrdner) };
    }
}
