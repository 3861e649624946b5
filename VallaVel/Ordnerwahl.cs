/*
 * Checks a chosen data folder against three rules (cloud sync location, overlap with another
 * company's folder, unsuitable system locations) and copies files into a target folder. The
 * methods share no state and can be called in any order, and every path comparison goes through
 * Pfade.Gleich and Pfade.Unter.
 */
namespace VallaVel;

/// Die Regeln, nach denen die Ordnerwahl einen gewählten Ordner prüft.
public static class Ordnerwahl
{
    /// Der Sync-Dienst, unter dessen Ordner der gewählte Ordner liegt, sonst null.
    public static string? SyncDienst(string ordner, string home, IReadOnlyDictionary<string, string>? umgebung = null)
    {
        // Candidates are tried in this order and the first match wins, environment-based entries
        // before the home-based defaults.
        var dienste = new[]
        {
            (Umgebung("OneDriveCommercial"), "OneDrive"),
            (Umgebung("OneDriveConsumer"), "OneDrive"),
            (Umgebung("OneDrive"), "OneDrive"),
            // Trifft auch dann zu, wenn die Umgebungsvariablen fehlen.
            (Path.Combine(home, "OneDrive"), "OneDrive"),
            (Path.Combine(home, "Dropbox"), "Dropbox"),
            (Path.Combine(home, "iCloudDrive"), "iCloud Drive"),
            (Path.Combine(home, "Google Drive"), "Google Drive"),
            (Path.Combine(home, "Box"), "Box")
        };
        // Unset or empty environment variables are skipped, so only the home-based entries count
        // in that case.
        foreach (var (basis, name) in dienste)
            if (!string.IsNullOrEmpty(basis) && (Pfade.Gleich(ordner, basis) || Pfade.Unter(ordner, basis)))
                return name;
        // Fallback for OneDrive folders with extra text in their name: for home\OneDrive -
        // Firma\Daten the relative path starts with OneDrive, compared case-insensitively, so the
        // result is OneDrive.
        var unter = Pfade.Unter(ordner, home) ? Path.GetRelativePath(home, ordner) : null;
        return unter != null && unter.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)
                ? "OneDrive"
                : null;

        // Die Umgebung, gegen die gerechnet wird: die gegebene, sonst die gerade geltende.
        string? Umgebung(string name)
            => umgebung == null ? Environment.GetEnvironmentVariable(name) : umgebung.TryGetValue(name, out var wert) ? wert : null;
    }

    /// Eine andere Firma, deren Ordner der gewählte ist, unter der er läge oder die darunter läge,
    /// sonst null.
    public static Firma? Konflikt(string ordner, IEnumerable<Firma> andere)
        => andere.FirstOrDefault(f =>
               Pfade.Gleich(ordner, f.Ordner) || Pfade.Unter(ordner, f.Ordner) || Pfade.Unter(f.Ordner, ordner));

    /// Ungeeignet sind Laufwerkswurzeln, der Profilordner und einige Systemordner selbst sowie alles
    /// unter AppData und dem Windows-Ordner.
    public static bool Ungeeignet(string ordner, string home)
    {
        var voll = Path.GetFullPath(ordner);
        var wurzel = Path.GetPathRoot(voll);
        // A drive root such as C:\ is its own path root and is rejected at once.
        if (wurzel != null && Pfade.Gleich(voll, wurzel)) return true;
        // These folders are rejected only as the exact folder. The last entry is the parent of the
        // profile folder, and entries that come out empty are skipped by the length check.
        foreach (var verboten in new[]
        {
            home,
            Path.Combine(home, "Downloads"),
            Path.Combine(home, "AppData"),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.GetDirectoryName(home) ?? ""
        })
            if (verboten.Length > 0 && Pfade.Gleich(voll, verboten)) return true;
        // Only AppData and the Windows folder reject their subfolders too, so
        // home\Documents\Buchhaltung passes.
        foreach (var unter in new[]
        {
            Path.Combine(home, "AppData"),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)
        })
            if (unter.Length > 0 && Pfade.Unter(voll, unter)) return true;
        return false;
    }

    /// Kopiert die vorhandenen Dateien nach <paramref name="ziel"/> und gibt die angelegten Pfade
    /// zurück; liegt ein Name schon, bekommt die Kopie eine Zählzahl („name (2).ext").
    public static List<string> Sende(IEnumerable<string> dateien, string ziel)
    {
        var gesendet = new List<string>();
        Directory.CreateDirectory(ziel);
        foreach (var datei in dateien)
        {
            if (!File.Exists(datei)) continue; // fehlt es, so gibt es nichts zu senden
            var name = Path.GetFileNameWithoutExtension(datei);
            var ext = Path.GetExtension(datei);
            string kopie;
            // n = 1 tries the plain name, and later rounds add the counter. With rechnung.pdf and
            // rechnung (2).pdf already present, the copy becomes rechnung (3).pdf.
            for (var n = 1; File.Exists(kopie = Path.Combine(ziel, n == 1 ? name + ext : $"{name} ({n}){ext}")); n++) { }
            // Without an overwrite argument, File.Copy throws if the target exists. An exception
            // ends the method and leaves the earlier copies in place.
            File.Copy(datei, kopie);
            gesendet.Add(kopie);
        }
        return gesendet;
    }
}
