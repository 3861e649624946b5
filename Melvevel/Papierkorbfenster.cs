/*
 * Window that lists the deleted entries of each company from modell.Papierkorb, keyed by Mandant,
 * with a restore button per entry. On load it draws right away, then loads each company's trash
 * one after another. Every "Papierkorb" change from the model redraws the whole list. Baue
 * rebuilds every row from scratch. The laedt set of entry ids survives those rebuilds, so a button
 * whose restore is still running comes back disabled with a waiting label.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melvevel;

/// <summary>Zeigt den Papierkorb jeder Firma und stellt Einträge wieder her.</summary>
internal sealed class Papierkorbfenster : Window
{
    private readonly Modell modell;
    private readonly StackPanel liste = new();
    /// <summary>
    /// Holds the ids of restores in progress. The set lives on the window because each Baue throws
    /// the old rows and buttons away.
    /// </summary>
    private readonly HashSet<int> laedt = new();

    internal Papierkorbfenster(Modell modell)
    {
        this.modell = modell;
        Title = "Papierkorb von melvevel Cloud";
        Width = 560;
        Height = 420;
        MinWidth = 460;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // FindResource throws if the "Fenster" style is missing from the application resources.
        Style = (Style)Application.Current.FindResource("Fenster");
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));

        DockPanel rahmen = new() { Margin = new Thickness(20) };

        StackPanel kopf = new() { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(kopf, Dock.Top);
        kopf.Children.Add(new TextBlock
        {
            Text = "Papierkorb von melvevel Cloud",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = Farbe("Text"),
        });
        kopf.Children.Add(new TextBlock
        {
            Text = "Gelöschtes bleibt 30 Tage hier, danach löscht melvevel es endgültig.",
            FontSize = 12,
            Foreground = Farbe("TextZwei"),
            Margin = new Thickness(0, 4, 0, 0),
        });
        rahmen.Children.Add(kopf);

        rahmen.Children.Add(new Border
        {
            Style = (Style)FindResource("Karte"),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = liste,
            },
        });
        Content = rahmen;

        // The model may raise this event off the UI thread, so the rebuild is marshalled through
        // the Dispatcher. The handler goes when the window closes.
        System.ComponentModel.PropertyChangedEventHandler papierkorb = (_, e) =>
        {
            if (e.PropertyName == "Papierkorb")
            {
                Dispatcher.Invoke(Baue);
            }
        };
        modell.PropertyChanged += papierkorb;
        Closed += (_, _) => modell.PropertyChanged -= papierkorb;

        // Baue runs first, so each company shows "Leer." until its data arrives. The loads are
        // awaited in sequence, and ToList takes a snapshot so changes to Firmen during an await do
        // not break the loop.
        Loaded += async (_, _) =>
        {
            Baue();
            foreach (VallaVel.Firma firma in modell.Firmen.ToList())
            {
                await modell.LadePapierkorb(firma);
            }
        };
    }

    private Brush Farbe(string schlüssel) => (Brush)FindResource(schlüssel);

    private void Baue()
    {
        liste.Children.Clear();
        foreach (VallaVel.Firma firma in modell.Firmen.ToList())
        {
            // A company whose trash has not loaded yet gets an empty list and shows "Leer.".
            List<VallaVel.PortalClient.PapierkorbEintrag> einträge =
                modell.Papierkorb.TryGetValue(firma.Mandant, out List<VallaVel.PortalClient.PapierkorbEintrag>? vorhanden)
                    ? vorhanden
                    : new List<VallaVel.PortalClient.PapierkorbEintrag>();

            // The company name appears as a heading only when there is more than one company.
            if (modell.Firmen.Count > 1)
            {
                liste.Children.Add(new TextBlock
                {
                    Text = firma.Name,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Farbe("TextGedaempft"),
                    Margin = new Thickness(16, 10, 16, 0),
                });
            }

            if (einträge.Count == 0)
            {
                liste.Children.Add(new TextBlock
                {
                    Text = "Leer.",
                    FontSize = 13,
                    Foreground = Farbe("TextGedaempft"),
                    Margin = new Thickness(16),
                });
            }

            foreach (VallaVel.PortalClient.PapierkorbEintrag eintrag in einträge)
            {
                DockPanel zeile = new() { Margin = new Thickness(16, 8, 16, 8) };

                // Label and enabled state come from laedt, because the row is recreated on every
                // rebuild.
                Button knopf = new()
                {
                    Content = laedt.Contains(eintrag.Id) ? "Bitte warten" : "Wiederherstellen",
                    IsEnabled = !laedt.Contains(eintrag.Id),
                    Style = (Style)FindResource("ZweitKnopf"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The id is added and the list redrawn before the await, so the waiting label
                // shows during the restore. Afterwards the id is removed and the list redrawn
                // again. Each handler captures its own eintrag and firma, because C# creates a
                // fresh foreach variable per iteration.
                knopf.Click += async (_, _) =>
                {
                    laedt.Add(eintrag.Id);
                    Baue();
                    await modell.StelleWiederHer(eintrag, firma);
                    laedt.Remove(eintrag.Id);
                    Baue();
                };
                // The button is docked and added before the text, so the text fills the remaining
                // width.
                DockPanel.SetDock(knopf, Dock.Right);
                zeile.Children.Add(knopf);

                StackPanel text = new()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                text.Children.Add(new TextBlock
                {
                    Text = eintrag.Pfad,
                    FontSize = 13,
                    FontWeight = FontWeights.Medium,
                    Foreground = Farbe("Text"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                text.Children.Add(new TextBlock
                {
                    Text = Unterzeile(eintrag),
                    FontSize = 11,
                    Foreground = Farbe("TextGedaempft"),
                    Margin = new Thickness(0, 2, 0, 0),
                });
                zeile.Children.Add(text);

                liste.Children.Add(zeile);
            }
        }
    }

    private static string Unterzeile(VallaVel.PortalClient.PapierkorbEintrag eintrag)
    {
        // The date is parsed with the invariant culture and shown in local time as dd.MM.yyyy. A
        // null or unparseable value leaves this part empty.
        string frist = DateTimeOffset.TryParse(eintrag.EndgueltigAm, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset am)
            ? $"endgültig gelöscht am {am.LocalDateTime:dd.MM.yyyy}"
            : "";
        // Only folders get a count, and a missing Anzahl shows as 0. Example: a folder with Anzahl
        // 12 and a valid date gives "12 Dateien · endgültig gelöscht am " followed by that date.
        string anzahl = eintrag.Ordner ? $"{eintrag.Anzahl.GetValueOrDefault()} Dateien · " : "";
        return anzahl + frist;
    }
}
