/*
 * Shows a window that lists app versions with their dates and change points, marked with a badge
 * for the installed or a newer version. A button starts the update check through App.SucheUpdates.
 * The list is first filled from versionen.json beside the executable. Once the window has loaded,
 * the list from the update server replaces it if that list has at least one entry. Both sources go
 * through Lies, which turns missing or unreadable JSON into an empty array, and Zeige, which
 * rebuilds the panel from scratch.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melvevel;

/// <summary>
/// Die Versionsansicht: installierte und verfuegbare Versionen samt Datum.
/// </summary>
/// <remarks>
/// Angezeigt wird zuerst die mitgelieferte Liste, danach, falls erreichbar, die aus dem Netz.
/// </remarks>
internal sealed class Versionsfenster : Window
{
    private const string Versionsliste = "https://updates.example/download/versionen.json";

    // Mitgeliefert neben der Anwendung: die Ansicht bleibt ohne Netz verwendbar.
    private static string Mitgeliefert =>
        Path.Combine(AppContext.BaseDirectory, "versionen.json");

    private readonly StackPanel liste = new();

    internal Versionsfenster(App app)
    {
        Title = "melvevel Versionen";
        Width = 540;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Style = (Style)Application.Current.FindResource("Fenster");
        Icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Assets/logo.png"));

        var kopf = new DockPanel { Margin = new Thickness(16, 16, 16, 10) };
        var aktualisieren = new Button
        {
            Content = "Jetzt aktualisieren",
            Style = (Style)FindResource("HauptKnopf"),
        };
        aktualisieren.Click += (_, _) => app.SucheUpdates(false);
        // The button is docked right and added before the title, so the title, as the last child,
        // takes the remaining width.
        DockPanel.SetDock(aktualisieren, Dock.Right);
        kopf.Children.Add(aktualisieren);
        kopf.Children.Add(new TextBlock
        {
            Text = "Installiert: melvevel " + Modell.Version,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = R("Text"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var haupt = new DockPanel();
        DockPanel.SetDock(kopf, Dock.Top);
        haupt.Children.Add(kopf);
        // With horizontal scrolling disabled, the list gets a fixed width, so the point lines wrap
        // instead of widening the panel.
        haupt.Children.Add(new ScrollViewer
        {
            Content = liste, Padding = new Thickness(16, 0, 16, 16),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Content = haupt;

        // Zuerst das Mitgelieferte, dann das Neue aus dem Netz.
        Zeige(Lies(File.Exists(Mitgeliefert) ? File.ReadAllText(Mitgeliefert) : null));
        Loaded += async (_, _) =>
        {
            try
            {
                // The 10-second timeout bounds the wait; on a timeout or a network error the
                // bundled list stays. After the await, the handler resumes on the UI thread, where
                // Zeige can touch the controls.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var externe = Lies(await http.GetStringAsync(Versionsliste));
                // An empty result, from unparsable text or a list without Windows entries, does
                // not replace a bundled list that did load.
                if (externe.Length > 0)
                {
                    Zeige(externe);
                }
            }
            catch
            {
                // Kein Netz: es bleibt beim Mitgelieferten.
            }
        };
    }

    private static Eintrag[] Lies(string? json)
    {
        if (json == null)
        {
            return [];
        }
        try
        {
            // The serializer matches names case-sensitively by default, so the root needs a
            // windows array whose items carry version, datum and punkte. A null root or a missing
            // array also gives an empty result.
            return (JsonSerializer.Deserialize<Liste>(json))?.windows ?? [];
        }
        catch
        {
            return [];
        }
    }

    private Brush R(string k) => (Brush)FindResource(k);

    /// <summary>Die Eintraege in gelieferter Reihenfolge, die installierte hervorgehoben.</summary>
    private void Zeige(Eintrag[] eintraege)
    {
        liste.Children.Clear();
        var aktuell = Modell.Version;

        foreach (var e in eintraege)
        {
            var block = new StackPanel();

            var kopfzeile = new StackPanel { Orientation = Orientation.Horizontal };
            kopfzeile.Children.Add(new TextBlock
            {
                Text = e.version, FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = R("Text"), VerticalAlignment = VerticalAlignment.Center,
            });
            kopfzeile.Children.Add(new TextBlock
            {
                Text = Datum(e.datum), FontSize = 12, Foreground = R("TextGedaempft"),
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            // Exact string equality marks the installed entry, which also gets the highlighted
            // background below; any other entry gets neu only if Neuer holds.
            if (e.version == aktuell)
            {
                kopfzeile.Children.Add(Stand.Erledigt("installiert"));
            }
            else if (Neuer(e.version, aktuell))
            {
                kopfzeile.Children.Add(Stand.Etikett("neu"));
            }
            block.Children.Add(kopfzeile);

            foreach (var p in e.punkte)
            {
                block.Children.Add(new TextBlock
                {
                    Text = "· " + p, FontSize = 12, Foreground = R("TextZwei"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
                });
            }

            liste.Children.Add(new Border
            {
                Child = block, Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 6),
                Background = e.version == aktuell ? R("FlaecheHover") : System.Windows.Media.Brushes.Transparent,
            });
        }
    }

    /// <summary>`2026-01-15` wird `15.01.2026`, der Rest bleibt wie geliefert.</summary>
    private static string Datum(string iso)
    {
        var t = iso.Split('-');
        // Any three-part string is reordered without checking digits, so 2025-7-3 becomes
        // 3.7.2025; 2025-07 has two parts and is returned as it is.
        return t.Length == 3 ? $"{t[2]}.{t[1]}.{t[0]}" : iso;
    }

    /// <summary>
    /// Both strings must parse as System.Version. For example, 1.4.0 against an installed 1.3.2
    /// gives true, while 1.4.0-beta fails to parse and so never counts as newer.
    /// </summary>
    private static bool Neuer(string a, string b) =>
        Version.TryParse(a, out var x) && Version.TryParse(b, out var y) && x > y;

    private sealed record Eintrag(string version, string datum, string[] punkte);

    private sealed record Liste(Eintrag[] windows);
}
