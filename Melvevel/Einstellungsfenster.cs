/*
 * The settings window opened from the More menu: autostart at logon, and per company its folder
 * with a button to choose another one and a button to sign the company out of this computer. Each
 * change goes straight to Programm or Modell; the window redraws itself from the model afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VallaVel;

namespace Melvevel;

/// <summary>Autostart, Ordner und Abmelden je Firma.</summary>
internal sealed class Einstellungsfenster : Window
{
    private readonly Modell modell;
    private readonly StackPanel liste = new();
    private readonly TextBlock hinweis = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };

    internal Einstellungsfenster(Modell modell)
    {
        this.modell = modell;
        Title = "melvevel Einstellungen";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Style = (Style)Application.Current.FindResource("Fenster");
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));

        var autostart = new CheckBox { Content = "melvevel beim Anmelden an Windows starten", IsChecked = Programm.Autostart, Margin = new Thickness(0, 0, 0, 16) };
        autostart.Click += (_, _) => Programm.SetzeAutostart(autostart.IsChecked == true);
        hinweis.Foreground = (Brush)FindResource("Fehler");
        var rahmen = new StackPanel { Margin = new Thickness(20) };
        rahmen.Children.Add(autostart);
        rahmen.Children.Add(liste);
        rahmen.Children.Add(hinweis);
        Content = rahmen;
        Baue();
    }

    private void Baue()
    {
        liste.Children.Clear();
        foreach (var firma in modell.Firmen.ToList())
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var ordner = new Button { Content = "Anderer Ordner …", Style = (Style)FindResource("ZweitKnopf"), Margin = new Thickness(8, 0, 0, 0) };
            ordner.Click += (_, _) =>
            {
                if (App.WaehleOrdner(firma.Name) is not { } neu) return;
                hinweis.Text = modell.WaehleOrdner(neu, firma) ?? "";
                Baue();
            };
            var abmelden = new Button { Content = "Abmelden", Style = (Style)FindResource("LeiseKnopf"), Margin = new Thickness(8, 0, 0, 0) };
            abmelden.Click += async (_, _) =>
            {
                if (Fragefenster.Frage($"{firma.Name} abmelden?", "Die Dateien bleiben im Ordner liegen.", "Abmelden", "Abbrechen") != 0) return;
                await modell.MeldeAb(firma);
                Baue();
            };
            DockPanel.SetDock(abmelden, Dock.Right);
            DockPanel.SetDock(ordner, Dock.Right);
            zeile.Children.Add(abmelden);
            zeile.Children.Add(ordner);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = firma.Name, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Text") });
            text.Children.Add(new TextBlock { Text = firma.Ordner, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TextGedaempft") });
            zeile.Children.Add(text);
            liste.Children.Add(zeile);
        }
    }
}
