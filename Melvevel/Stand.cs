/*
 * Builds small status badges for the WPF views. Erledigt, Ruhig and Laeuft give a coloured dot
 * beside the text, while ZuTun, Fehler and Etikett give a rounded pill with its own text and fill
 * brushes. Each call creates a new element, with brushes looked up by key from the application
 * resources at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Melvevel;

/// <summary>
/// Die Statusanzeigen. Jede fuehrt ihren Zustand auch als Wort: ruhige Zustaende als
/// farbiger Punkt, Warnung, Fehler und Etikett als Pille mit eigener Flaeche.
/// </summary>
internal static class Stand
{
    /// <summary>
    /// FindResource throws when the key is missing, and the brush it returns is a fixed value, so a
    /// later change of the resource does not reach badges already built.
    /// </summary>
    private static Brush R(string k) => (Brush)Application.Current.FindResource(k);

    public static FrameworkElement Erledigt(string t) => Punkt(t, R("Erfolg"));
    public static FrameworkElement Ruhig(string t) => Punkt(t, R("TextGedaempft"));
    public static FrameworkElement Laeuft(string t) => Punkt(t, R("Laufend"));
    public static FrameworkElement ZuTun(string t) => Pille(t, R("Warnung"), R("WarnungFlaeche"));
    public static FrameworkElement Fehler(string t) => Pille(t, R("Fehler"), R("FehlerFlaeche"));
    public static FrameworkElement Etikett(string t) => Pille(t, R("TextZwei"), R("Etikett"));

    /// <summary>
    /// Only the 7-pixel dot carries the state colour; the label uses the TextZwei brush in every
    /// dot badge.
    /// </summary>
    private static FrameworkElement Punkt(string t, Brush farbe) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 3, 0, 3),
        Children =
        {
            new Ellipse { Width = 7, Height = 7, Fill = farbe, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock
            {
                Text = t,
                Foreground = R("TextZwei"),
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };

    /// <summary>
    /// A corner radius of 999 is far above half the pill's height, so both ends round into
    /// semicircles whatever the text length.
    /// </summary>
    private static FrameworkElement Pille(string t, Brush vorder, Brush hinter) => new Border
    {
        Background = hinter,
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 3, 10, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = t, Foreground = vorder, FontSize = 11, FontWeight = FontWeights.SemiBold },
    };
}
