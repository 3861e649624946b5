/*
 * Shows the window for linking this computer to the account: three numbered steps built in code,
 * an error line fed from the model's Hinweis, and a button that hands the start of the link to
 * Modell.StarteVerbindung. The window only mirrors Hinweis. It listens to the model's
 * PropertyChanged from construction until it closes and redraws the line whenever Hinweis changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Melvevel;

/// <summary>
/// Die Verbindung: Konto und Rechner in einem Fenster.
/// </summary>
/// <remarks>
/// Darin steht kein Ablauf, den nicht das Modell traegt. Was hier liegt, sind die
/// drei Schritte fuer den Nutzer und der Hinweis aus dem Modell.
/// </remarks>
public partial class Verbindenfenster : Window
{
    private readonly Modell modell;

    internal Verbindenfenster(Modell modell)
    {
        this.modell = modell;
        InitializeComponent();
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));

        var schritte = new[]
        {
            "Im Browser bei melvevel anmelden, auch mit Zwei-Faktor.",
            "„Diesen Rechner verbinden“ bestätigen.",
            "Zurück in melvevel den Belegordner wählen.",
        };
        for (var i = 0; i < schritte.Length; i++)
        {
            // Schritte is empty from the XAML, so inserting at i simply appends and the numbers
            // run 1, 2, 3.
            Schritte.Children.Insert(i, Schritt(i + 1, schritte[i]));
        }

        modell.PropertyChanged += Geaendert;
        // Unsubscribing on Closed stops the model from keeping the closed window alive and calling
        // into its controls.
        Closed += (_, _) => modell.PropertyChanged -= Geaendert;
        // Shows any Hinweis the model already holds before the first change event.
        Zeige();
    }

    private void Geaendert(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Modell.Hinweis))
        {
            // Invoke runs Zeige on the window's UI thread whichever thread raised the event, and
            // it blocks that thread until the text is set.
            Dispatcher.Invoke(Zeige);
        }
    }

    private void Zeige()
    {
        Hinweis.Text = modell.Hinweis ?? "";
        Hinweis.Visibility = string.IsNullOrEmpty(modell.Hinweis)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private UIElement Schritt(int nr, string text)
    {
        // A 22-pixel border with corner radius 11 forms a circle around the step number.
        var zahl = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = (System.Windows.Media.Brush)FindResource("Etikett"),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = nr.ToString(),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextZwei"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        // The DockPanel docks the circle left by default and lets the last child, the text, fill
        // and wrap in the remaining width.
        return new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                zahl,
                new TextBlock
                {
                    Text = text,
                    FontSize = 13,
                    Foreground = (System.Windows.Media.Brush)FindResource("Text"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
    }

    private void Los_Click(object s, RoutedEventArgs e)
    {
        // The Hinweis is reset in the model before the new attempt, because the window only shows
        // what the model holds.
        modell.Hinweis = null;
        Los.Content = "Warte auf den Browser …";
        modell.StarteVerbindung();
    }

    private void Abbrechen_Click(object s, RoutedEventArgs e) => Close();
}
