/*
 * Declares the contracts for the online portal and for locking files and folders; the portal's
 * upload call takes a batch of files and a token and returns a status per string key.
 */
namespace VallaVel;

/// <summary>Der Zugang zum Portal: Anmeldung, Upload und Abmeldung.</summary>
public interface IPortal
{
    Task<Konto> Ich(string token);
    Task<(string Token, Konto Konto)> LoeseEin(string code, string verifier, string geraet);
    Task<Dictionary<string, Uploadstatus>> LadeHoch(IReadOnlyList<Uploaddatei> dateien, string token);
    Task Abmelden(string token);
}

/// <summary>Sperren und Freigeben von Dateien und Ordnern.</summary>
public interface ISchutz
{
    void SperreDatei(string pfad);
    void Entsperre(string pfad);
    void SperreOrdner(string pfad);
    void OeffneOrdner(string pfad);
}

/// <summary>Das Ergebnis eines Uploads.</summary>
public enum UploadArt
{
    Angenommen,
    Dublette,
    Abgelehnt,
}
