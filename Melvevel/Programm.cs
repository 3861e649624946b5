/*
 * Starts the desktop app as one instance per user session. Velopack's install, update and
 * uninstall hooks first add or remove the link protocol, the autostart value and the Send To
 * shortcut. A named mutex then decides which process is first. A later process forwards its
 * arguments over a named pipe and exits. The first process registers the protocol again, starts
 * the WPF App with its arguments, and runs a background loop that hands each forwarded line to
 * App.Empfange on the UI thread. Every registry and shortcut helper swallows its exceptions, so a
 * failure only leaves that integration missing.
 */
using System.IO.Pipes;
using Microsoft.Win32;
using Velopack;

namespace Melvevel;

internal static class Programm
{
    /// <summary>
    /// Pipe name used by both the sending second instance and the listening loop, so the two must
    /// match.
    /// </summary>
    private const string Kanal = "melvevel-desktop-instanz";
    /// <summary>
    /// HKCU Run key, read by the Autostart getter and written by SetzeAutostart under the same
    /// value name.
    /// </summary>
    private const string Lauf = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [STAThread]
    private static void Main(string[] args)
    {
        // Muss vor jeder anderen Arbeit laufen, auch vor der Instanzprüfung.
        // Sonst fehlt bei einer neuen Version das Protokoll, wenn die alte
        // noch im Hintergrund liegt und die neue sich sofort beendet.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => { RegistriereProtokoll(); SetzeAutostart(true); SendenAn(true); })
            .OnAfterUpdateFastCallback(_ => { RegistriereProtokoll(); SendenAn(true); })
            .OnBeforeUninstallFastCallback(_ => { EntferneProtokoll(); SetzeAutostart(false); SendenAn(false); })
            .Run();

        using Mutex mutex = new(true, @"Local\melvevel-desktop", out bool ersteInstanz);

        // The using keeps the mutex owned until Main returns. Because the name is in the Local
        // namespace, ersteInstanz is false only when another process in the same session already
        // holds it.
        if (!ersteInstanz)
        {
            // Läuft schon. Die neuen Argumente an die laufende Instanz schicken,
            // damit ein Doppelklick auf die ZIP dort landet statt ins Leere.
            try
            {
                using NamedPipeClientStream pipe = new(".", Kanal, PipeDirection.Out);
                // Waits at most 3000 ms. A timeout throws, the catch swallows it, and this process
                // exits without delivering anything.
                pipe.Connect(3000);
                using StreamWriter schreiber = new(pipe);
                // The running side reads a single line, so all arguments are joined with the unit
                // separator U+001F into one line. With no arguments, "zeigen" is sent so the
                // running instance still gets a message.
                schreiber.WriteLine(args.Length > 0 ? string.Join('\u001F', args) : "zeigen");
            }
            catch { /* Instanz hängt, nichts zu recovern */ }
            return;
        }

        // Runs on every normal start as well, so the open command follows the current executable
        // path.
        RegistriereProtokoll();
        App app = new();
        app.InitializeComponent();
        // Set after InitializeComponent and before Run, so the arguments are in place before the
        // message loop starts.
        app.Startargumente = args;

        // Started without awaiting, because app.Run blocks this thread in the message loop.
        _ = Task.Run(() => Lausche(app));
        app.Run();
    }

    private static async Task Lausche(App app)
    {
        // Only one server instance exists at a time. Each pass accepts one client, reads one line,
        // disposes the pipe, then creates a fresh one for the next sender.
        while (true)
        {
            try
            {
                using NamedPipeServerStream pipe = new(Kanal, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // CurrentUserOnly lets only processes of the same user connect.
                await pipe.WaitForConnectionAsync();
                using StreamReader leser = new(pipe);
                string? zeile = await leser.ReadLineAsync();
                if (zeile is not null)
                {
                    // Empfange touches WPF objects, so the call is marshalled to the UI thread.
                    // The loop waits for it to finish before accepting the next client.
                    app.Dispatcher.Invoke(() => app.Empfange(zeile));
                }
            }
            catch
            {
                // Any failure, including one thrown by Empfange, pauses half a second before
                // retrying, so a pipe that cannot be created does not spin the loop.
                await Task.Delay(500);
            }
        }
    }

    /// <summary>Pfad zum laufenden Programm, für Autostart und Protokoll.</summary>
    public static string Exe => Environment.ProcessPath ?? "melvevel.exe";

    // ==== An... mit der rechten Maustaste senden ====================================

    /// <summary>Legt den Eintrag unter „Senden an“ an oder räumt ihn weg.</summary>
    private static void SendenAn(bool an)
    {
        try
        {
            // Explorer passes the selected files as arguments to this shortcut's target, so they
            // arrive in Main as args.
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "melvevel.lnk");
            if (!an)
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(lnk);
                return;
            }

            // WScript.Shell ueber COM statt NuGet.
            Type? typ = Type.GetTypeFromProgID("WScript.Shell");
            // Without that COM class, no entry is created.
            if (typ is null) return;
            dynamic shell = Activator.CreateInstance(typ)!;
            dynamic? verknüpfung = shell.CreateShortcut(lnk);
            verknüpfung.TargetPath = Exe;
            verknüpfung.Description = "An melvevel senden";
            // ",0" selects the first icon resource in the executable.
            verknüpfung.IconLocation = Exe + ",0";
            verknüpfung.Save();
        }
        catch { /* fehlt nur der Eintrag */ }
    }

    // ==== Protokoll melvevel:// =======================================
    // Im HKCU, damit keine Verwaltungsrechte gebraucht werden.

    public static void RegistriereProtokoll()
    {
        try
        {
            using RegistryKey schlüssel = Registry.CurrentUser.CreateSubKey(@"Software\Classes\melvevel")!;
            // The empty name sets the key's default value. The "URL Protocol" value marks the key
            // as a link scheme handler.
            schlüssel.SetValue("", "URL:melvevel");
            schlüssel.SetValue("URL Protocol", "");
            using RegistryKey icon = schlüssel.CreateSubKey(@"DefaultIcon")!;
            icon.SetValue("", $"\"{Exe}\",0");
            using RegistryKey befehl = schlüssel.CreateSubKey(@"shell\open\command")!;
            // Windows replaces "%1" with the full clicked link, which then reaches Main as the
            // first argument.
            befehl.SetValue("", $"\"{Exe}\" \"%1\"");
        }
        catch { /* kein Protokoll, aber melvevel startet trotzdem */ }
    }

    /// <summary>Entfernt das Protokoll wieder.</summary>
    private static void EntferneProtokoll()
    {
        try
        {
            // Removes the whole key tree, and does not throw when it is missing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\melvevel", throwOnMissingSubKey: false);
        }
        catch { /* schon weg */ }
    }

    // ==== Autostart ==================================================
    // Über den Run-Schlüssel im HKCU.

    /// <summary>Ob melvevel beim Anmelden startet.</summary>
    public static bool Autostart
    {
        get
        {
            using RegistryKey? schlüssel = Registry.CurrentUser.OpenSubKey(Lauf);
            // Checks only that the value exists, not whether it points at the current executable.
            return schlüssel?.GetValue("melvevel") is not null;
        }
    }

    /// <summary>
    /// Schreibt oder löscht den Start-Eintrag.
    /// </summary>
    public static void SetzeAutostart(bool an)
    {
        try
        {
            using RegistryKey schlüssel = Registry.CurrentUser.CreateSubKey(Lauf)!;
            if (an)
            {
                // Logon starts pass "--hintergrund" as an argument.
                schlüssel.SetValue("melvevel", $"\"{Exe}\" --hintergrund");
            }
            else
            {
                // Does not throw when the value is absent.
                schlüssel.DeleteValue("melvevel", throwOnMissingValue: false);
            }
        }
        catch { /* nicht schreibbar, Schalter bleibt aus */ }
    }
}
