/*
 * Write-protects single files by setting the read-only attribute and clears it again. Folder
 * locking does nothing, and failing attribute calls are ignored.
 */
namespace VallaVel;

/// <summary>
/// Der eingebaute Schutz: eine Datei schreibgeschützt, der Rest bleibt frei.
/// </summary>
public sealed class EinfacherSchutz : ISchutz
{
    public void SperreDatei(string pfad)
    {
        // Adds ReadOnly while keeping the file's other attributes.
        try { File.SetAttributes(pfad, File.GetAttributes(pfad) | FileAttributes.ReadOnly); }
        catch { /* die Sperre ist nur eine Hilfe */ }
    }

    public void Entsperre(string pfad)
    {
        try
        {
            if (File.Exists(pfad))
                File.SetAttributes(pfad, File.GetAttributes(pfad) & ~FileAttributes.ReadOnly);
        }
        catch { /* nichts zu entsperren */ }
    }

    // Ordner bleiben offen.
    public void SperreOrdner(string pfad) { }

    public void OeffneOrdner(string pfad) { }
}
