// Die Regeln der Ordnerwahl (Modell.WaehleOrdner, Modell.Sende) und der Drossel, auf denen Abgleich und Spiegel ruhen.
namespace VallaVel.Tests;

public class RegelnTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary home folder,
    /// which Dispose deletes recursively.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("melvevel-home-").FullName;

    public void Dispose() => Directory.Delete(home, true);

    [Fact]
    public void Ungeeignete_Ordner_werden_abgelehnt_eigene_Unterordner_nicht()
    {
        // The folders rejected here are home itself, Downloads (also with a trailing separator), a
        // folder under AppData and the root of the drive. Subfolders below Downloads or Documents
        // are accepted.
        Assert.True(Ordnerwahl.Ungeeignet(home, home));
        Assert.True(Ordnerwahl.Ungeeignet(Path.Combine(home, "Downloads") + "/", home));
        Assert.True(Ordnerwahl.Ungeeignet(Path.Combine(home, "AppData", "Local", "Belege"), home));
        Assert.True(Ordnerwahl.Ungeeignet(Path.GetPathRoot(home)!, home));
        Assert.False(Ordnerwahl.Ungeeignet(Path.Combine(home, "Downloads", "Belege"), home));
        Assert.False(Ordnerwahl.Ungeeignet(Path.Combine(home, "Documents", "Buchhaltung"), home));
    }

    [Fact]
    public void Ordner_anderer_Firmen_sind_belegt_auch_darueber_und_darunter()
    {
        var andere = new[] { new Firma("8", "Andere", Path.Combine(home, "Firmen", "Andere")) };
        // The match ignores case, as FIRMEN/andere shows. A path conflicts when it equals, lies
        // below or lies above another company's folder. "Andere2" only shares a name prefix and is
        // no conflict.
        Assert.Equal("Andere", Ordnerwahl.Konflikt(Path.Combine(home, "FIRMEN", "andere"), andere)?.Name);
        Assert.Equal("Andere", Ordnerwahl.Konflikt(Path.Combine(home, "Firmen", "Andere", "Neu"), andere)?.Name);
        Assert.Equal("Andere", Ordnerwahl.Konflikt(Path.Combine(home, "Firmen"), andere)?.Name);
        Assert.Null(Ordnerwahl.Konflikt(Path.Combine(home, "Firmen", "Andere2"), andere));
    }

    [Fact]
    public void Ordner_eines_Sync_Dienstes_werden_erkannt()
    {
        // The environment map is passed in. A sync service is recognised either from a path listed
        // in that map or from a folder name below home; an unrelated folder gives null.
        var umgebung = new Dictionary<string, string> { ["OneDriveCommercial"] = Path.Combine(home, "Arbeit") };
        Assert.Equal("OneDrive", Ordnerwahl.SyncDienst(Path.Combine(home, "Arbeit", "Belege"), home, umgebung));
        Assert.Equal("OneDrive", Ordnerwahl.SyncDienst(Path.Combine(home, "OneDrive - Firma", "Belege"), home, umgebung));
        Assert.Equal("Dropbox", Ordnerwahl.SyncDienst(Path.Combine(home, "Dropbox"), home, umgebung));
        Assert.Null(Ordnerwahl.SyncDienst(Path.Combine(home, "Belege"), home, umgebung));
    }

    [Fact]
    public void Abgelegte_Dateien_bekommen_bei_gleichem_Namen_eine_Zaehlzahl()
    {
        var quelle = Directory.CreateDirectory(Path.Combine(home, "Quelle")).FullName;
        var rechnung = Path.Combine(quelle, "rechnung.pdf");
        File.WriteAllText(rechnung, "eins");
        var ziel = Path.Combine(home, "Upload");
        // The first Sende puts rechnung.pdf into Upload. The second yields "rechnung (2).pdf" with
        // the original content, and the missing fehlt.pdf is left out of the returned list.
        Ordnerwahl.Sende([rechnung], ziel);

        var gesendet = Ordnerwahl.Sende([rechnung, Path.Combine(quelle, "fehlt.pdf")], ziel);
        Assert.Equal([Path.Combine(ziel, "rechnung (2).pdf")], gesendet);
        Assert.Equal("eins", File.ReadAllText(gesendet[0]));
    }

    [Fact]
    public void Die_Drossel_laesst_je_Minute_nur_ihre_Grenze_durch()
    {
        // With a limit of 2 per minute, passes at 0 s and 30 s are allowed. At 59 s and at exactly
        // 60 s both are still counted. At 60.1 s the 0 s pass is older than a minute, so one slot
        // frees. At 61 s the passes at 30 s and 60.1 s fill the window again.
        var drossel = new Drossel(2);
        var t = new DateTime(2026, 12, 25, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(drossel.Darf(t));
        Assert.True(drossel.Darf(t.AddSeconds(30)));
        Assert.False(drossel.Darf(t.AddSeconds(59)));
        Assert.False(drossel.Darf(t.AddSeconds(60)));
        Assert.True(drossel.Darf(t.AddSeconds(60.1)));
        Assert.False(drossel.Darf(t.AddSeconds(61)));
    }
}
