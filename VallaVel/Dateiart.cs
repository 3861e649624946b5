/*
 * Lists the file types a queued document may have.
 */
namespace VallaVel;

/// <summary>Die Art einer Datei.</summary>
public enum Dateiart
{
    Pdf,
    Jpg,
    Png,
    Xml,
    Heic,
}
