/*
 * Holds the size and last write time of a file, in the Unix seconds the queue stores. Two readings
 * compare equal with == when neither changed, which tells a finished file from one still being
 * written.
 */
namespace VallaVel;

/// <summary>Größe und Änderungszeit einer Datei.</summary>
public sealed record Stand(long Groesse, double Geaendert)
{
    /// <summary>Der Stand der Datei jetzt, null, wenn sie fehlt oder nicht lesbar ist.</summary>
    public static Stand? Von(string pfad)
    {
        try
        {
            var i = new FileInfo(pfad);
            return i.Exists ? new Stand(i.Length, (i.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds) : null;
        }
        catch { return null; }
    }
}
