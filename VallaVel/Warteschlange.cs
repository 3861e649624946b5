/*
 * Stores the upload queue and a per-client hash register in a SQLite file, creating the tables on
 * open and returning interrupted uploads to 'bereit'. All queries after construction run under one
 * lock over a single unpooled connection, so calls from several threads are serialised. An entry
 * is created by Neu in the waiting-for-ready state, moved to 'bereit' by Bereit once a copy and
 * hash exist, picked up through Sendebereit and moved on through Setze. The hash register lets
 * callers check and record a hash per client.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;

namespace VallaVel;

/// <summary>
/// Dauerhafte Warteschlange in einer SQLite-Datei.
/// </summary>
public sealed class Warteschlange : IDisposable
{
    /// <summary>
    /// One connection serves every method; the lock in sperre keeps its commands from overlapping.
    /// </summary>
    private readonly SqliteConnection db;
    private readonly System.Threading.Lock sperre = new();

    public Warteschlange(string pfad)
    {
        // Pooling is off, so disposing the queue closes the file rather than returning the
        // connection to a pool.
        db = new SqliteConnection($"Data Source={pfad};Pooling=False");
        db.Open();
        Aus("PRAGMA journal_mode=WAL");
        // IF NOT EXISTS leaves an existing table untouched, so columns added here never reach
        // older files; Lies reads by position, so the declared column order must stay as it is.
        Aus(
            """
            CREATE TABLE IF NOT EXISTS eintraege(
              id INTEGER PRIMARY KEY AUTOINCREMENT, mandant TEXT NOT NULL, quelle TEXT NOT NULL, name TEXT NOT NULL,
              kopie TEXT, hash TEXT, groesse INTEGER NOT NULL, geaendert REAL NOT NULL, zustand TEXT NOT NULL,
              versuche INTEGER NOT NULL DEFAULT 0, fehler TEXT, naechster REAL NOT NULL DEFAULT 0, beleg INTEGER,
              gesehen REAL NOT NULL, zeit REAL NOT NULL)
            """);
        Aus("CREATE INDEX IF NOT EXISTS e_quelle ON eintraege(quelle, zustand)");
        Aus("CREATE TABLE IF NOT EXISTS hashes(mandant TEXT NOT NULL, hash TEXT NOT NULL, PRIMARY KEY(mandant, hash))");
        // ein Abbruch bei „laedt" darf nicht als Upload erscheinen
        Aus("UPDATE eintraege SET zustand='bereit' WHERE zustand='laedt'");
    }

    public void Dispose() => db.Dispose();

    public static double Jetzt => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    public long Neu(string mandant, string quelle, string name, Stand stand, double jetzt)
    {
        // The insert and last_insert_rowid run under one lock, so no other insert on this
        // connection can slip between them and change the returned id.
        using var _ = sperre.EnterScope();
        Aus(
            "INSERT INTO eintraege(mandant,quelle,name,groesse,geaendert,zustand,gesehen,zeit) VALUES($1,$2,$3,$4,$5,$6,$7,$8)",
            mandant, quelle, name, stand.Groesse, stand.Geaendert,
            Zustaende.Wert(Zustand.WartetAufFertig), jetzt, jetzt);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT last_insert_rowid()";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// fehler is always overwritten, so passing none clears it; beleg keeps its stored value when
    /// null; versuchePlus is added to the count, e.g. 2 plus 1 gives 3; naechster 0 makes a
    /// wartet_auf_netz row due at once in Sendebereit.
    /// </summary>
    public void Setze(long id, Zustand z, string? fehler = null, double naechster = 0, int versuchePlus = 0,
                      int? beleg = null, double? jetzt = null)
    {
        using var _ = sperre.EnterScope();
        Aus(
            "UPDATE eintraege SET zustand=$1, fehler=$2, naechster=$3, versuche=versuche+$4, beleg=COALESCE($5,beleg), zeit=$6 WHERE id=$7",
            Zustaende.Wert(z), fehler, naechster, versuchePlus, beleg, jetzt ?? Jetzt, id);
    }

    /// <summary>Die Vorbereitung ist fertig: Ziel, Hash und die Maße, die beim Absenden zählen.</summary>
    public void Bereit(long id, string kopie, string hash, Stand stand, double jetzt)
    {
        using var _ = sperre.EnterScope();
        // Also clears fehler, the retry count and the next-try time, so a prepared entry starts
        // its attempts afresh.
        Aus(
            "UPDATE eintraege SET zustand='bereit', kopie=$1, hash=$2, groesse=$3, geaendert=$4, fehler=NULL, naechster=0, versuche=0, zeit=$5 WHERE id=$6",
            kopie, hash, stand.Groesse, stand.Geaendert, jetzt, id);
    }

    /// <summary>Die Kopie ist weg. Der Eintrag bleibt bestehen.</summary>
    public void OhneKopie(long id)
    {
        using var _ = sperre.EnterScope();
        Aus("UPDATE eintraege SET kopie=NULL WHERE id=$1", id);
    }

    public void Entferne(long id)
    {
        using var _ = sperre.EnterScope();
        Aus("DELETE FROM eintraege WHERE id=$1", id);
    }

    /// <summary>Ein offener Eintrag zu einer Quelle, falls einer noch nicht abgeschlossen ist.</summary>
    public Eintrag? OffenFuer(string quelle) => Lies(
        "SELECT * FROM eintraege WHERE quelle=$1 AND zustand NOT IN ('hochgeladen','dublette','abgelehnt') LIMIT 1",
        quelle).FirstOrDefault();

    /// <summary>
    /// Size and change time must match exactly, so a file changed after its finished entry is not
    /// treated as done.
    /// </summary>
    public bool Erledigt(string quelle, Stand stand) => Lies(
        "SELECT * FROM eintraege WHERE quelle=$1 AND groesse=$2 AND geaendert=$3 AND zustand IN ('hochgeladen','dublette','abgelehnt') LIMIT 1",
        quelle, stand.Groesse, stand.Geaendert).Count > 0;

    /// <summary>
    /// Oldest first; a waiting row with naechster 100 is skipped at jetzt 99 and returned at jetzt
    /// 100.
    /// </summary>
    public List<Eintrag> Sendebereit(string mandant, double jetzt) => Lies(
        "SELECT * FROM eintraege WHERE mandant=$1 AND (zustand='bereit' OR (zustand='wartet_auf_netz' AND naechster<=$2)) ORDER BY id",
        mandant, jetzt);

    /// <summary>
    /// Unlike OffenFuer, rejected rows count as open here; newest first.
    /// </summary>
    public List<Eintrag> Offene(string? mandant = null) => mandant is null
        ? Lies("SELECT * FROM eintraege WHERE zustand NOT IN ('hochgeladen','dublette') ORDER BY id DESC")
        : Lies(
            "SELECT * FROM eintraege WHERE mandant=$1 AND zustand NOT IN ('hochgeladen','dublette') ORDER BY id DESC", mandant);

    /// <summary>
    /// Sorted by zeit, the time of the last update, with id breaking ties.
    /// </summary>
    public List<Eintrag> Letzte(int anzahl) => Lies("SELECT * FROM eintraege ORDER BY zeit DESC, id DESC LIMIT $1", anzahl);

    public Eintrag? NachQuelle(string quelle) => Lies(
        "SELECT * FROM eintraege WHERE quelle=$1 ORDER BY id DESC LIMIT 1", quelle).FirstOrDefault();

    public Eintrag? Hole(long id) => Lies("SELECT * FROM eintraege WHERE id=$1", id).FirstOrDefault();

    public void SetzeFort(string mandant)
    {
        using var _ = sperre.EnterScope();
        // Only rows that still have a copy go back to bereit; their retry count is kept.
        Aus(
            "UPDATE eintraege SET zustand='bereit', fehler=NULL, naechster=0 WHERE mandant=$1 AND zustand IN ('angehalten','wartet_auf_netz') AND kopie IS NOT NULL",
            mandant);
    }

    public void RaeumeAbgelehnte()
    {
        using var _ = sperre.EnterScope();
        Aus("DELETE FROM eintraege WHERE zustand='abgelehnt'");
    }

    // --- Hash-Register -------------------------------------------------------

    public bool HashBekannt(string mandant, string hash)
    {
        using var _ = sperre.EnterScope();
        using var cmd = Befehl("SELECT 1 FROM hashes WHERE mandant=$1 AND hash=$2", mandant, hash);
        // ExecuteScalar returns null when no row matches.
        return cmd.ExecuteScalar() is not null;
    }

    public void MerkeHash(string mandant, string hash)
    {
        using var _ = sperre.EnterScope();
        // The primary key on client and hash makes a repeated insert a no-op; the same hash under
        // another client is a separate row.
        Aus("INSERT OR IGNORE INTO hashes(mandant,hash) VALUES($1,$2)", mandant, hash);
    }

    // --- interner Kleinkram ---------------------------------------------------

    private SqliteCommand Befehl(string sql, params object?[] werte)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // Values bind in order to $1, $2 and so on; null becomes DBNull so SQLite stores NULL.
        for (var i = 0; i < werte.Length; i++) cmd.Parameters.AddWithValue("$" + (i + 1), werte[i] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Takes no lock itself; callers hold sperre, except the constructor, which runs before the
    /// object is shared.
    /// </summary>
    private void Aus(string sql, params object?[] werte)
    {
        using var cmd = Befehl(sql, werte);
        cmd.ExecuteNonQuery();
    }

    private List<Eintrag> Lies(string sql, params object?[] werte)
    {
        // Locks here, so the query methods built on Lies need no lock of their own.
        using var _ = sperre.EnterScope();
        using var cmd = Befehl(sql, werte);
        using var r = cmd.ExecuteReader();
        var liste = new List<Eintrag>();
        // Columns are read by position in table order; the NOT NULL numeric columns are read
        // directly, the nullable ones through Wert or IsDBNull.
        while (r.Read())
            liste.Add(new Eintrag(
                r.GetInt64(0), Wert(1) ?? "", Wert(2) ?? "", Wert(3) ?? "",
                Wert(4), Wert(5), r.GetInt64(6), r.GetDouble(7), Zustaende.Aus(Wert(8) ?? ""),
                (int)r.GetInt64(9), Wert(10), r.GetDouble(11),
                r.IsDBNull(12) ? null : (int)r.GetInt64(12), r.GetDouble(13), r.GetDouble(14)));
        return liste;
        // Local helper over the reader; mandant, quelle and name fall back to an empty string.
        string? Wert(int i) => r.IsDBNull(i) ? null : r.GetString(i);
    }
}
