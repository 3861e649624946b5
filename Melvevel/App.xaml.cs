/*
 * The WPF application that Programm.Main starts. It creates the one Modell and the windows, gives
 * Modell the questions it leaves to the view, and handles each line that reaches the running
 * instance: the start arguments and every line forwarded over the pipe. A window that is already
 * open is brought to the front instead of opened twice. Closing the main window leaves the uploads
 * running; the next start or "zeigen" opens it again.
 */
using System.IO;
using System.Windows;
using Velopack;

namespace Melvevel;

public partial class App : Application
{
    /// <summary>Der Ordner der Releases, dort liegt auch die versionen.json des Versionsfensters.</summary>
    private const string Updates = "https://updates.example/download";

    internal string[] Startargumente { get; set; } = [];
    private Modell modell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        modell = new Modell();
        modell.FrageFreigabe = (firma, anzahl) => Fragefenster.Frage($"Belege für {firma.Name} hochladen?",
            $"melvevel lädt alles hoch, was in {firma.Upload.Ordner} liegt oder hineinkommt. Gerade liegen dort {anzahl} Dateien.",
            "Hochladen", "Anderen Ordner wählen", "Abbrechen") switch
        {
            0 => Modell.Freigabe.Hochladen,
            1 => Modell.Freigabe.AndererOrdner,
            _ => Modell.Freigabe.Abbrechen,
        };
        modell.WaehleOrdnerDialog = WaehleOrdner;
        modell.Bestaetige = (titel, text, knopf) => Fragefenster.Frage(titel, text, knopf, "Abbrechen") == 0;
        modell.ElsterDatenschutz = () => Fragefenster.Frage("Mit Ausweis an ELSTER senden",
            "melvevel sendet die Daten aus dem Portal auf diesem Rechner mit deinem Ausweis an ELSTER und meldet das Ergebnis dem Portal.",
            "Einverstanden", "Abbrechen") == 0;
        modell.ElsterErgebnisZeigen = (_, titel, text) => Fragefenster.Frage(titel, text, "OK");
        modell.Meldet += (titel, text) => Dispatcher.BeginInvoke(() => Fragefenster.Frage(titel, text, "OK"));
        modell.Starte();
        modell.TestVerbindung();
        Empfange(string.Join('\u001F', Startargumente));
        _ = SucheUpdates(true);
    }

    /// <summary>
    /// Eine Zeile aus Argumenten, getrennt durch U+001F: Links gehen an die Anmeldung, Pfade werden
    /// hochgeladen, und ohne „--hintergrund“ zeigt sich das Fenster.
    /// </summary>
    internal void Empfange(string zeile)
    {
        var teile = zeile.Split('\u001F', StringSplitOptions.RemoveEmptyEntries);
        var dateien = new List<string>();
        foreach (var teil in teile)
        {
            if (teil.StartsWith("melvevel://", StringComparison.OrdinalIgnoreCase)) _ = modell.Empfange(teil);
            else if (teil is not ("zeigen" or "--hintergrund")) dateien.Add(teil);
        }
        if (dateien.Count > 0) modell.Sende(dateien);
        if (!teile.Contains("--hintergrund")) Zeige(() => new Hauptfenster(modell, this));
    }

    internal static string WaehleOrdner(string firma)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Ordner für " + firma };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public void ZeigeVerbinden() => Zeige(() => new Verbindenfenster(modell));
    public void ZeigeEinstellungen() => Zeige(() => new Einstellungsfenster(modell));
    public void ZeigePapierkorb() => Zeige(() => new Papierkorbfenster(modell));
    public void ZeigeVersionen() => Zeige(() => new Versionsfenster(this));

    private void Zeige<T>(Func<T> neu) where T : Window
    {
        var fenster = Windows.OfType<T>().FirstOrDefault() ?? neu();
        fenster.Show();
        fenster.Activate();
    }

    /// <summary>
    /// Still: beim Start, ein neues Release wird geladen und beim Beenden eingespielt. Sonst auf
    /// Wunsch, mit Antwort und der Frage nach einem Neustart.
    /// </summary>
    public async Task SucheUpdates(bool still)
    {
        try
        {
            var manager = new UpdateManager(Updates);
            if (!manager.IsInstalled)
            {
                if (!still) Fragefenster.Frage("Updates", "Diese Kopie von melvevel ist nicht installiert und aktualisiert sich nicht selbst.", "OK");
                return;
            }
            var neu = await manager.CheckForUpdatesAsync();
            if (neu == null)
            {
                if (!still) Fragefenster.Frage("Updates", $"melvevel {Modell.Version} ist aktuell.", "OK");
                return;
            }
            await manager.DownloadUpdatesAsync(neu);
            if (!still && Fragefenster.Frage("Update geladen", $"melvevel {neu.TargetFullRelease.Version} ist da.", "Jetzt neu starten", "Später") == 0)
                manager.ApplyUpdatesAndRestart(neu.TargetFullRelease);
            else
                manager.WaitExitThenApplyUpdates(neu.TargetFullRelease, silent: true, restart: false);
        }
        catch
        {
            if (!still) Fragefenster.Frage("Updates", "Die Suche nach Updates ging gerade nicht.", "OK");
        }
    }
}
