/*
 * Renders the bookkeeping client's main window from the shared Modell and rebuilds it whenever
 * that model changes. Nearly every property change lands in ZeigeAlles, which clears and recreates
 * the ELSTER card, the drop area, the header buttons and the three tab views (folders, recent
 * uploads, this month) from current model data. Each view method hides its panel when its tab is
 * not selected. User actions (drag and drop, clicks, the More menu) are forwarded to Modell or App
 * rather than changing view state. The only state held here is the selected tab and the set of
 * expanded folder keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VallaVel;

namespace Melvevel;

/// <summary>
/// Das kleine Fenster. Zeigt, was gerade läuft – mehr nicht.
/// </summary>
public partial class Hauptfenster : Window
{
    /// <summary>
    /// The model is the single source of what is shown; the window subscribes to its
    /// PropertyChanged and Verlauf.CollectionChanged events and unsubscribes PropertyChanged on
    /// close.
    /// </summary>
    private readonly Modell modell;
    /// <summary>
    /// Used by the More menu to open the connect, settings, trash and version windows.
    /// </summary>
    private readonly App app;

    /// <summary>Gewählter Reiter: 0 Ordner, 1 Zuletzt, 2 Dieser Monat.</summary>
    private int reiter;
    /// <summary>
    /// The folder view is also the start state, because reiter defaults to 0 and the XAML starts
    /// with ReiterOrdner checked.
    /// </summary>
    private bool OrdnerAnsicht => reiter == 0;
    /// <summary>
    /// Holds keys of the form Mandant + "|" + folder path. Because the whole folder list is rebuilt
    /// on every change, this window-level set is what keeps expanded folders open across rebuilds.
    /// </summary>
    private readonly HashSet<string> aufgeklappt = new();

    /// <summary>
    /// Path geometry strings passed to Geometry.Parse through Bild for the row icons in the folder
    /// tab.
    /// </summary>
    private const string OrdnerBild = "M10 4H4a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-8l-2-2z";
    private const string WolkeBild = "M19.35 10.04A7.49 7.49 0 0 0 12 4C9.11 4 6.6 5.64 5.35 8.04A5.994 5.994 0 0 0 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z";
    private const string SchlossOffen = "M12 17a2 2 0 1 0 0-4 2 2 0 0 0 0 4zm6-9h-1V6a5 5 0 0 0-9.9-1l1.9.4A3 3 0 0 1 15 6v2H6a2 2 0 0 0-2 2v10a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V10a2 2 0 0 0-2-2zm0 12H6V10h12v10z";
    private const string UploadBild = "M19 3H5a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V5a2 2 0 0 0-2-2zm0 12h-4a3 3 0 0 1-6 0H5V5h14v10zM8 10h3v3h2v-3h3l-4-4-4 4z";

    /// <summary>
    /// Wiring order matters: InitializeComponent must run before any named element such as Status
    /// is used, and ZeigeAlles runs last so the window opens with the model's current state.
    /// </summary>
    internal Hauptfenster(Modell modell, App app)
    {
        this.modell = modell;
        this.app = app;
        InitializeComponent();
        // Loaded from the application's own resources through a pack URI, so Assets/logo.png must
        // be built into the assembly.
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));
        modell.PropertyChanged += Geaendert;
        // Reloads the pending ELSTER filings every time the window gains focus, not only at
        // startup.
        Activated += async (_, _) => await modell.LadeElster();
        // This handler only redraws the recent list; other views change only through
        // PropertyChanged.
        System.Collections.Specialized.NotifyCollectionChangedEventHandler liste = (_, _) => ZeigeListe();
        modell.Verlauf.CollectionChanged += liste;
        Closed += (_, _) => { modell.PropertyChanged -= Geaendert; modell.Verlauf.CollectionChanged -= liste; };
        // DragEnter and DragOver both pass an=true so the highlight is reapplied while the pointer
        // moves; DragLeave and Drop clear it.
        DragEnter += (_, e) => Ziehen(e, true);
        DragOver += (_, e) => Ziehen(e, true);
        DragLeave += (_, _) => Markiere(false);
        Status.Cursor = Cursors.Hand;
        // A single click on the status line lists the failed and rejected files of all companies,
        // because null means no company filter.
        Status.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 1) ZeigeWartende(null);
        };
        Drop += (_, e) =>
        {
            Markiere(false);
            // Only file-list drops are handled; any other drag data is ignored without feedback.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dateien)
                modell.Sende(dateien);
        };
        ZeigeAlles();
    }

    /// <summary>
    /// Rebuilds the ELSTER card from scratch each call. The card is visible when there are open
    /// filings or a message to show, even if the list is empty.
    /// </summary>
    private void ZeigeElster()
    {
        var offen = modell.ElsterOffen;
        // offen is a list of (filing, company) pairs; a count of zero with no message hides the
        // whole card.
        ElsterKarte.Visibility = offen.Count > 0 || modell.ElsterMeldung != null ? Visibility.Visible : Visibility.Collapsed;
        // ELSTER hat den Vorrang, der Sprung zum Upload wird dann der Zweitknopf.
        OrdnerKnopf.Style = (Style)FindResource(offen.Count > 0 ? "ZweitKnopf" : "HauptKnopf");
        // Assumes the XAML layout, where the button content is a StackPanel whose first child is
        // the folder Path. The icon fill follows the style: Text brush with the secondary style,
        // white with the main one.
        if (OrdnerKnopf.Content is StackPanel sp && sp.Children[0] is System.Windows.Shapes.Path pfad)
            pfad.Fill = offen.Count > 0 ? R("Text") : Brushes.White;
        ElsterListe.Children.Clear();
        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The dismiss button appears only while no filing is being sent. Clicking it clears the
        // message and redraws the card directly, without waiting for a model event.
        if (modell.ElsterMeldung != null && modell.ElsterSendet == null)
        {
            var ausblenden = new Button { Content = "Ausblenden", Style = (Style)FindResource("LeiseKnopf") };
            ausblenden.Click += (_, _) => { modell.ElsterMeldung = null; ZeigeElster(); };
            DockPanel.SetDock(ausblenden, Dock.Right);
            kopf.Children.Add(ausblenden);
        }
        kopf.Children.Add(new TextBlock
        {
            Text = "ELSTER mit Personalausweis",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = R("Text"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        ElsterListe.Children.Add(kopf);
        // The first filing gets the main button style and later ones the secondary style, so only
        // one send button stands out.
        for (var i = 0; i < offen.Count; i++)
        {
            var (a, firma) = offen[i];
            var zeile = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Only the filing whose Id equals ElsterSendet shows progress. Every other row stays
            // but has its buttons disabled, because at most one send can run at a time.
            if (modell.ElsterSendet == a.Id)
            {
                knoepfe.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 48, Height = 4, Foreground = R("Laufend"), Background = R("Etikett"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                // Shows the model's current step text, or "Wird gesendet" when that text is empty.
                knoepfe.Children.Add(Stand.Laeuft(modell.ElsterSchritt.Length > 0 ? modell.ElsterSchritt : "Wird gesendet"));
            }
            else
            {
                if (a.Test) { var testmarke = Stand.Etikett("Test"); testmarke.Margin = new Thickness(0, 0, 8, 0); knoepfe.Children.Add(testmarke); }
                var abbrechen = new Button { Content = "Abbrechen", Style = (Style)FindResource("LeiseKnopf"), Margin = new Thickness(0, 0, 8, 0), IsEnabled = modell.ElsterSendet == null };
                abbrechen.Click += async (_, _) => await modell.BrecheElsterAb(a, firma);
                var senden = new Button { Content = "Mit Ausweis senden", Style = (Style)FindResource(i == 0 ? "HauptKnopf" : "ZweitKnopf"), IsEnabled = modell.ElsterSendet == null };
                senden.Click += async (_, _) => await modell.SendeElster(a, firma);
                knoepfe.Children.Add(abbrechen);
                knoepfe.Children.Add(senden);
            }
            DockPanel.SetDock(knoepfe, Dock.Right);
            zeile.Children.Add(knoepfe);
            var infos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infos.Children.Add(new TextBlock { Text = a.Art + " " + a.Bezeichnung, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = R("Text") });
            // With several companies the company name tells filings apart; with one company a
            // fixed waiting text takes its place.
            infos.Children.Add(new TextBlock { Text = modell.Firmen.Count > 1 ? firma.Name : "Wartet auf deinen Ausweis", FontSize = 11, Foreground = R("TextGedaempft") });
            zeile.Children.Add(infos);
            ElsterListe.Children.Add(zeile);
        }
        if (modell.ElsterMeldung is { } meldung)
            ElsterListe.Children.Add(new TextBlock { Text = meldung, FontSize = 12, Foreground = R("TextZwei"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
    }

    /// <summary>
    /// Shows upload progress in the drop area. The bar appears only while the current state is
    /// unfinished and more than one file was dropped, so a single file shows only its row.
    /// </summary>
    private void ZeigeAblageStand()
    {
        var stand = modell.AblageStand;
        AblageBalken.Visibility = stand is { Fertig: false } && modell.Abgelegt.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Anteil is used directly because the XAML sets Maximum to 1, so 0.25 fills a quarter.
        if (stand != null) AblageBalken.Value = stand.Anteil;
        AblageListe.Children.Clear();
        var zeilen = modell.AblageZeilen;
        // At most 8 rows are shown. With 11 rows, 8 are listed followed by "… und 3 weitere".
        foreach (var zeile in zeilen.Take(8)) AblageListe.Children.Add(AblageZeileAnsicht(zeile));
        if (zeilen.Count > 8)
            AblageListe.Children.Add(new TextBlock { Text = $"… und {zeilen.Count - 8} weitere", FontSize = 11, Foreground = R("TextGedaempft"), Margin = new Thickness(0, 4, 0, 0) });
    }

    /// <summary>
    /// Builds one framed row for a dropped file. Colour and symbol depend on Art: Fertig and Fehler
    /// use their own brushes, and every other Art uses the border brush with an upward arrow.
    /// </summary>
    private UIElement AblageZeileAnsicht(Modell.AblageZeile z)
    {
        var farbe = z.Art switch
        {
            Modell.AblageArt.Fertig => R("Erfolg"),
            Modell.AblageArt.Fehler => R("Fehler"),
            _ => R("Rand"),
        };
        var rumpf = new StackPanel();
        var kopf = new DockPanel();
        var zeichen = new TextBlock
        {
            Text = z.Art switch { Modell.AblageArt.Fertig => "✓", Modell.AblageArt.Fehler => "✕", _ => "↑" },
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = z.Art == Modell.AblageArt.Laeuft ? R("Blau") : farbe,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(zeichen, Dock.Left);
        kopf.Children.Add(zeichen);
        // For non-error rows, Text appears at the right of the header. For errors it is shown
        // below instead, so long messages can wrap.
        if (z.Art != Modell.AblageArt.Fehler)
        {
            var text = new TextBlock
            {
                Text = z.Text,
                FontSize = 11,
                Foreground = R("TextZwei"),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(text, Dock.Right);
            kopf.Children.Add(text);
        }
        // Added last, so the DockPanel's fill child is the file name and it is trimmed before the
        // symbol or status text is cut.
        kopf.Children.Add(new TextBlock
        {
            Text = z.Name,
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = R("Text"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        rumpf.Children.Add(kopf);
        if (z.Art == Modell.AblageArt.Laeuft)
            rumpf.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 3,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = R("Blau"),
                Background = R("Etikett"),
                BorderThickness = new Thickness(0),
            });
        // A read-only, borderless TextBox is used instead of a TextBlock so the error text can be
        // selected and copied.
        if (z.Art == Modell.AblageArt.Fehler)
            rumpf.Children.Add(new TextBox
            {
                Text = z.Text,
                FontSize = 11,
                Foreground = farbe,
                TextWrapping = TextWrapping.Wrap,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 4, 0, 0),
            });
        // Running rows get a 1-pixel border and finished or failed rows 1.5, so completed states
        // stand out.
        return new Border
        {
            Child = rumpf,
            BorderBrush = farbe,
            BorderThickness = new Thickness(z.Art == Modell.AblageArt.Laeuft ? 1 : 1.5),
            CornerRadius = new CornerRadius(8),
            Background = R("Flaeche"),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 6, 0, 0),
        };
    }

    /// <summary>
    /// Invoke runs ZeigeAlles on the window's dispatcher and blocks the raising thread until the
    /// redraw is done. Any property name, even an unrelated one, causes a full rebuild.
    /// </summary>
    private void Geaendert(object? s, System.ComponentModel.PropertyChangedEventArgs e) =>
        Dispatcher.Invoke(ZeigeAlles);

    /// <summary>
    /// Offers Copy only when the drag carries a file list and None otherwise. Handled is set so the
    /// window's own handling takes effect.
    /// </summary>
    private void Ziehen(DragEventArgs e, bool an)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        Markiere(an);
    }

    /// <summary>
    /// Switches title, background, border brush and thickness together between the highlight and
    /// the normal look. The normal look matches the XAML defaults except for the title text.
    /// </summary>
    private void Markiere(bool an)
    {
        AblageTitel.Text = an ? "Loslassen zum Hochladen" : modell.Statuszeile == "Hochladen ist aus" ? "Hochladen ist aus" : "Belege hierher ziehen";
        Ablage.Background = (Brush)FindResource(an ? "BlauHell" : "Flaeche");
        Ablage.BorderBrush = (Brush)FindResource(an ? "Blau" : "Rand");
        Ablage.BorderThickness = new Thickness(an ? 2 : 1);
    }

    /// <summary>
    /// ZeigeElster runs first because it may set the folder button's style. The no-company block
    /// further down then overrides that style, so the connect button always gets the main style
    /// when no company exists.
    /// </summary>
    private void ZeigeAlles()
    {
        ZeigeElster();
        Status.Text = modell.Statuszeile;
        // The tooltip advertising the click on the status line is set only when there is something
        // for ZeigeWartende to show.
        Status.ToolTip = modell.Offene.Any(e => e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt)
            ? "Klick zeigt, welche Dateien noch nicht im Portal sind" : null;
        ZeigeAblageStand();
        // The disabled state is detected by comparing the status line with a fixed text. If
        // Statuszeile changes wording, the drop-area texts and the Sperrgrund line stop switching.
        var aus = modell.Statuszeile == "Hochladen ist aus";
        AblageTitel.Text = aus ? "Hochladen ist aus" : "Belege hierher ziehen";
        AblageText.Text = aus ? "Neue Belege bleiben im Ordner „Upload“ liegen." : "Oder in den Ordner „Upload“ legen. melvevel lädt hoch und bucht.";
        // Priority: the block reason (only while uploads are off), then the no-company text, then
        // all company names joined with commas.
        FirmenText.Text = modell.Sperrgrund != null && modell.Statuszeile == "Hochladen ist aus" ? modell.Sperrgrund
            : modell.Firmen.Count == 0 ? "Keine Firma verbunden"
            : string.Join(", ", modell.Firmen.Select(f => f.Name));
        Pause.Content = modell.Pausiert ? "Fortsetzen" : "Pause";
        Pause.Visibility = modell.Laeuft || modell.Pausiert ? Visibility.Visible : Visibility.Collapsed;
        Erneut.Content = modell.VerbindungFehlt ? "Neu verbinden" : "Erneut versuchen";
        // Retry is offered only when at least one company exists. Its label switches to
        // reconnecting when the connection is missing, matching the branch in Erneut_Click.
        Erneut.Visibility = modell.Firmen.Count > 0 && (modell.Probleme || modell.VerbindungFehlt) ? Visibility.Visible : Visibility.Collapsed;
        OrdnerText.Text = modell.Firmen.Count == 0 ? "Mit Firma verbinden" : "Ordner öffnen";
        if (modell.Firmen.Count == 0)
        {
            OrdnerKnopf.Style = (Style)FindResource("HauptKnopf");
            if (OrdnerKnopf.Content is StackPanel sp && sp.Children[0] is System.Windows.Shapes.Path pfad)
                pfad.Fill = Brushes.White;
        }
        Ausblenden.Visibility = modell.Offene.Any(e => e.Zustand == Zustand.Abgelehnt)
            ? Visibility.Visible : Visibility.Collapsed;
        HinweisText.Text = modell.Hinweis ?? "";
        HinweisRahmen.Visibility = string.IsNullOrEmpty(modell.Hinweis) ? Visibility.Collapsed : Visibility.Visible;
        // Each of the three tab views is redrawn on every change. Each one clears its own panel
        // and returns early when its tab is not selected.
        ZeigeListe();
        ZeigeOrdner();
        ZeigeMonat();
    }

    /// <summary>
    /// Any sender other than the two named toggles counts as tab 2. All three IsChecked values are
    /// set explicitly because a ToggleButton toggles itself on click; without this, clicking the
    /// selected tab would uncheck it.
    /// </summary>
    private void Reiter_Click(object s, RoutedEventArgs e)
    {
        reiter = s == ReiterOrdner ? 0 : (s == ReiterZuletzt ? 1 : 2);
        ReiterOrdner.IsChecked = reiter == 0;
        ReiterZuletzt.IsChecked = reiter == 1;
        ReiterMonat.IsChecked = reiter == 2;
        ZeigeListe();
        ZeigeOrdner();
        ZeigeMonat();
        // The month data is requested after the view is drawn, so the tab first shows its loading
        // or error text until the numbers arrive.
        if (reiter == 2) modell.LadeMonat(true);
    }

    // ----- Dieser Monat ---------------------------------------------------------------------

    /// <summary>
    /// Ein Blick: Einnahmen, Ausgaben, Überschuss, was noch zu klären ist – mit dem Vormonat daneben.
    /// </summary>
    private void ZeigeMonat()
    {
        // The month tab button is shown only once numbers exist for at least one company.
        ReiterMonat.Visibility = modell.MonatsZahlen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MonatRahmen.Visibility = reiter == 2 ? Visibility.Visible : Visibility.Collapsed;
        Monatsliste.Children.Clear();
        if (reiter != 2) return;
        // Only companies with loaded numbers are listed, in the order of modell.Firmen.
        var firmen = modell.Firmen.Where(f => modell.MonatsZahlen.ContainsKey(f.Mandant)).ToList();
        // No numbers yet: the text depends on MonatFehler, either a load-failure note or the
        // loading text.
        if (firmen.Count == 0)
        {
            Monatsliste.Children.Add(new TextBlock
            {
                Text = modell.MonatFehler ? "Die Zahlen des Monats lassen sich gerade nicht laden." : "Lädt …",
                FontSize = 13, Foreground = R("TextGedaempft"), Margin = new Thickness(16),
            });
            return;
        }
        foreach (var firma in firmen)
        {
            // Safe lookup, because the list above was filtered by ContainsKey.
            var blick = modell.MonatsZahlen[firma.Mandant];
            // Kopf mit dem Monat und dem Weg ins Portal.
            var kopf = new DockPanel { Margin = new Thickness(16, 8, 16, 4) };
            var imPortal = new Button { Content = "Im Portal öffnen", Style = (Style)FindResource("LeiseKnopf") };
            imPortal.Click += (_, _) => modell.OeffnePortal("/euer", firma.Mandant);
            Rechts(kopf, imPortal);
            kopf.Children.Add(new TextBlock
            {
                Text = (modell.Firmen.Count > 1 ? firma.Name + " · " : "") + (blick.MonatText ?? "Dieser Monat"),
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = R("Text"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            Monatsliste.Children.Add(kopf);
            // An optional note from the month data, shown in the warning colour above the amounts.
            if (blick.Hinweis is { } hinweis)
                Monatsliste.Children.Add(new TextBlock
                {
                    Text = hinweis, FontSize = 11, Foreground = R("Warnung"),
                    Margin = new Thickness(16, 0, 16, 4), TextWrapping = TextWrapping.Wrap,
                });
            // Vormonat may be null. Each previous-month value is then null too, and Betrag omits
            // that line.
            Monatsliste.Children.Add(Betrag("Einnahmen", blick.EinnahmenText, blick.Vormonat?.EinnahmenText, false));
            Monatsliste.Children.Add(Betrag("Ausgaben", blick.AusgabenText, blick.Vormonat?.AusgabenText, false));
            Monatsliste.Children.Add(Betrag("Überschuss", blick.UeberschussText, blick.Vormonat?.UeberschussText, true));
            // The VAT row appears only when the data carries a VAT text.
            if (blick.UstText != null)
                Monatsliste.Children.Add(Betrag("Umsatzsteuer", blick.UstText, blick.Vormonat?.UstText, false));
            if (blick.VergleichText != null)
                Monatsliste.Children.Add(new TextBlock
                {
                    Text = blick.VergleichText, FontSize = 12, Foreground = R("TextZwei"),
                    Margin = new Thickness(16, 4, 16, 4), TextWrapping = TextWrapping.Wrap,
                });
            // Was noch zu tun ist
            Monatsliste.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = R("RandFein"), Margin = new Thickness(0, 6, 0, 6) });
            // The dot turns to the warning colour when at least one open invoice is overdue.
            Monatsliste.Children.Add(Sprung(
                blick.OffenText, "/rechnungen", firma,
                blick.OffeneRechnungen is { UeberfaelligAnzahl: > 0 }));
            // The clarify link targets the question filter when Fragen is above zero, otherwise
            // the review filter. The dot warns when ZuKlaeren is above zero.
            Monatsliste.Children.Add(Sprung(
                blick.KlaerenText, blick.Fragen > 0 ? "/belege?status=frage" : "/belege?status=pruefen",
                firma, blick.ZuKlaeren > 0));
        }
    }

    /// <summary>
    /// A missing value shows as "–". The 100-pixel minimum width with right alignment keeps the
    /// amounts in one column across rows.
    /// </summary>
    private DockPanel Betrag(string titel, string? wert, string? vor, bool fett)
    {
        var zeile = new DockPanel { Margin = new Thickness(16, 5, 16, 5) };
        Rechts(zeile, new TextBlock
        {
            Text = wert ?? "–", FontSize = 13,
            FontWeight = fett ? FontWeights.Bold : FontWeights.Medium,
            Foreground = R("Text"), MinWidth = 100, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Added after the value with Rechts, so it sits to the left of the amount.
        if (vor != null)
            Rechts(zeile, new TextBlock
            {
                Text = "Vormonat " + vor, FontSize = 11, Foreground = R("TextGedaempft"),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        zeile.Children.Add(new TextBlock
        {
            Text = titel, FontSize = 13, FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = R("Text"), VerticalAlignment = VerticalAlignment.Center,
        });
        return zeile;
    }

    /// <summary>
    /// Ein Punkt und der Weg dorthin: was offen ist, geht mit einem Klick ins Portal.
    /// </summary>
    private DockPanel Sprung(string text, string ziel, Firma firma, bool warnen)
    {
        var zeile = new DockPanel { Margin = new Thickness(16, 7, 16, 7), Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Klick öffnet das im Portal" };
        zeile.MouseLeftButtonUp += (_, _) => modell.OeffnePortal(ziel, firma.Mandant);
        var punkt = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = warnen ? R("Warnung") : R("TextGedaempft"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        Links(zeile, punkt);
        Rechts(zeile, new TextBlock { Text = "↗", FontSize = 13, Foreground = R("TextGedaempft"), VerticalAlignment = VerticalAlignment.Center });
        zeile.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = R("Text"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        return zeile;
    }

    /// <summary>
    /// Uses a snapshot of Verlauf so the loop works on a fixed list. Leer is shown only on the
    /// recent tab when there are no entries.
    /// </summary>
    private void ZeigeListe()
    {
        Liste.Children.Clear();
        var eintraege = modell.Verlauf.ToList();
        Leer.Visibility = reiter == 1 && eintraege.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Liste.Visibility = reiter == 1 ? Visibility.Visible : Visibility.Collapsed;
        if (reiter != 1) return;
        for (var i = 0; i < eintraege.Count; i++)
        {
            Liste.Children.Add(Zeile(eintraege[i]));
            // Separators go between rows only, not after the last. They are indented 48 pixels.
            if (i < eintraege.Count - 1)
                Liste.Children.Add(new System.Windows.Controls.Border
                {
                    Height = 1,
                    Background = (Brush)FindResource("RandFein"),
                    Margin = new Thickness(48, 0, 0, 0),
                });
        }
    }

    /// <summary>
    /// Builds one history row. Docked children are added before the text StackPanel so the text
    /// fills the remaining width.
    /// </summary>
    private UIElement Zeile(Eintrag e)
    {
        var zeile = new DockPanel { Margin = new Thickness(16, 10, 16, 10), Background = Brushes.Transparent };
        zeile.Children.Add(Symbol(e.Name));

        // A missing connection for the entry overrides its own state badge.
        var stil = modell.OhneVerbindung(e) ? Stand.Fehler("Neu verbinden") : Stil(e);
        DockPanel.SetDock(stil, Dock.Right);
        zeile.Children.Add(stil);

        var text = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = e.Name, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = (Brush)FindResource("Text"), TextTrimming = TextTrimming.CharacterEllipsis });
        // Zeit is taken as Unix seconds with a fractional part. It is scaled to milliseconds,
        // truncated to long and converted to local time.
        var zeit = DateTimeOffset.FromUnixTimeMilliseconds((long)(e.Zeit * 1000d)).LocalDateTime;
        text.Children.Add(new TextBlock
        {
            Text = (modell.Firmen.Count > 1 ? modell.Firmenname(e.Mandant) + " · " : "") + zeit.ToString("dd.MM.yyyy, HH:mm"),
            FontSize = 11,
            Foreground = (Brush)FindResource("TextGedaempft"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        zeile.Children.Add(text);
        // Finished and duplicate entries open in the portal on a double-click. Failed and rejected
        // entries with an error code open an explanation on a single click. Any other row only
        // shows e.Fehler as its tooltip.
        var nachPortal = e.Zustand is Zustand.Hochgeladen or Zustand.Dublette;
        zeile.ToolTip = nachPortal ? "Doppelklick öffnet den Beleg im Portal" : e.Fehler;
        if (nachPortal)
        {
            zeile.Cursor = Cursors.Hand;
            zeile.MouseLeftButtonDown += (_, a) => { if (a.ClickCount == 2) modell.OeffneImPortal(e); };
        }
        else if (e.Fehler != null && e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt)
        {
            zeile.Cursor = Cursors.Hand;
            zeile.ToolTip = "Klick zeigt, was los ist";
            zeile.MouseLeftButtonDown += (_, a) =>
            {
                if (a.ClickCount != 1) return;
                var meldung = FehlerText(e);
                // Rejected files get an extra line naming the folder they were moved to.
                if (e.Zustand == Zustand.Abgelehnt) meldung += "\n\nDie Datei liegt im Ordner „Nicht angenommen“.";
                Fragefenster.Frage(e.Name, meldung, "OK");
            };
        }
        return zeile;
    }

    /// <summary>
    /// Turns an entry's error code into readable text. D-4002 is handled first with the block
    /// reason.
    /// </summary>
    private string FehlerText(Eintrag e)
    {
        if (e.Fehler == "D-4002") return (modell.Sperrgrund ?? "Hochladen ist aus.") + " (D-4002)";
        // Other codes have their hyphens removed and are parsed as a Fehlernummer name, so "A-1"
        // would be tried as "A1". Codes that do not parse are shown raw, and a null code becomes
        // an empty string.
        return e.Fehler is { } kennung && Enum.TryParse<Fehlernummer>(kennung.Replace("-", ""), out var nummer)
            ? FehlerTexte.Text(nummer, e.Name, modell.Firmenname(e.Mandant)) : e.Fehler ?? "";
    }

    /// <summary>
    /// Lists the failed and rejected files of one company, or of all when firma is null. Nothing
    /// opens when there are none.
    /// </summary>
    private void ZeigeWartende(Firma? firma)
    {
        var wartende = modell.Offene.Where(e => (firma == null || e.Mandant == firma.Mandant) && e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt).ToList();
        if (wartende.Count == 0) return;
        // Lists at most 20 files, each with its explained error. For 23 files the text ends with
        // "… und 3 weitere."
        var zeilen = wartende.Take(20).Select(e => "• " + e.Name + "\n   " + FehlerText(e));
        var text = (wartende.Count == 1 ? "Diese Datei ist noch nicht im Portal:" : $"Diese {wartende.Count} Dateien sind noch nicht im Portal:")
            + "\n\n" + string.Join("\n\n", zeilen) + (wartende.Count > 20 ? $"\n\n… und {wartende.Count - 20} weitere." : "");
        var abgelehnt = wartende.Any(e => e.Zustand == Zustand.Abgelehnt);
        if (abgelehnt) text += "\n\nNicht angenommene Dateien liegen im Ordner „Nicht angenommen“. „Erledigt“ nimmt sie aus der Liste.";
        var titel = wartende.Count == 1 ? "1 Datei braucht dich" : $"{wartende.Count} Dateien brauchen dich";
        // With any rejected file the dialog offers two buttons; a return of 0 clears the rejected
        // entries. Without rejected files it is a plain notice.
        if (abgelehnt) { if (Fragefenster.Frage(titel, text, "Erledigt", "Später") == 0) modell.RaeumeAbgelehnte(); }
        else Fragefenster.Frage(titel, text, "OK");
    }

    /// <summary>
    /// Maps each upload state to a badge. Any state not listed, including ones added later, shows
    /// as uploading.
    /// </summary>
    private static FrameworkElement Stil(Eintrag e) => e.Zustand switch
    {
        Zustand.Hochgeladen => Stand.Erledigt("Hochgeladen"),
        Zustand.Dublette => Stand.Ruhig("Schon vorhanden"),
        Zustand.Abgelehnt => Stand.Fehler("Nicht angenommen" + (e.Fehler != null ? " · " + e.Fehler : "")),
        Zustand.Angehalten => Stand.Fehler(e.Fehler == "D-4002" ? "Angehalten" : "Neu verbinden"),
        Zustand.WartetAufNetz => Stand.ZuTun("Wartet auf Verbindung"),
        Zustand.WartetAufFertig => Stand.Ruhig("Wird geschrieben"),
        _ => Stand.Laeuft("Lädt hoch"),
    };

    /// <summary>
    /// Ein Zeichen nach der Endung der Datei: Bild, XML oder sonstiges Dokument.
    /// </summary>
    private UIElement Symbol(string name)
    {
        // The extension is lowercased first, so ".JPG" and ".jpg" match the same case. A name
        // without an extension gets the generic document icon.
        var geometrie = Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" or ".png" or ".heic" or ".heif" =>
                "M21 19V5a2 2 0 0 0-2-2H5a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2zM8.5 13.5l2.5 3 3.5-4.5 4.5 6H5l3.5-4.5z",
            ".xml" => "M9.4 16.6 4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0 4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z",
            _ => "M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8l-6-6zm4 18H6V4h7v5h5v11z",
        };
        var icon = new System.Windows.Shapes.Path { Data = Geometry.Parse(geometrie), Fill = (Brush)FindResource("TextGedaempft"), Width = 18, Height = 18, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(icon, Dock.Left);
        return icon;
    }

    /// <summary>
    /// Looks up a brush resource by key. FindResource throws when the key is missing, so every key
    /// used here must exist in the resources.
    /// </summary>
    private Brush R(string k) => (Brush)FindResource(k);

    /// <summary>
    /// For each company in a snapshot of Firmen: an optional name header, the upload row, the
    /// processing row if any, the folder tree, the cloud row, and the storage row when usage data
    /// exists.
    /// </summary>
    private void ZeigeOrdner()
    {
        OrdnerRahmen.Visibility = OrdnerAnsicht ? Visibility.Visible : Visibility.Collapsed;
        Ordnerliste.Children.Clear();
        if (!OrdnerAnsicht) return;
        foreach (var firma in modell.Firmen.ToList())
        {
            if (modell.Firmen.Count > 1)
                Ordnerliste.Children.Add(new TextBlock
                {
                    Text = firma.Name, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = R("TextGedaempft"), Margin = new Thickness(16, 10, 16, 0),
                });
            Ordnerliste.Children.Add(UploadZeile(firma));
            if (VerarbeitungZeile(firma) is { } lauf) Ordnerliste.Children.Add(lauf);
            // A company without file data still gets a tree built from an empty list.
            var dateien = modell.Dateien.TryGetValue(firma.Mandant, out var vorhanden) ? vorhanden : new List<Spiegler.Datei>();
            foreach (var knoten in Ordnerknoten.Baue(dateien))
                OrdnerZeilen(knoten, firma, 0);
            Ordnerliste.Children.Add(CloudZeile(firma));
            if (modell.Belegung.TryGetValue(firma.Mandant, out var belegung))
                Ordnerliste.Children.Add(SpeicherZeile(belegung));
        }
    }

    /// <summary>Eine Zeile der Ordneransicht; ein Doppelklick ruft <paramref name="doppelklick"/>, wenn es das gibt.</summary>
    private DockPanel Reihe(int tiefe, Action? doppelklick, string? hilfe)
    {
        // Indents 22 pixels per level; depth 2 gives a left margin of 60. The transparent
        // background makes the whole row respond to the mouse.
        var zeile = new DockPanel { Margin = new Thickness(16 + tiefe * 22, 7, 16, 7), Background = Brushes.Transparent, ToolTip = hilfe };
        if (doppelklick != null)
            zeile.MouseLeftButtonDown += (_, a) => { if (a.ClickCount == 2) doppelklick(); };
        return zeile;
    }

    /// <summary>
    /// DockPanel lays docked children out in the order they are added, so callers add right-docked
    /// items first and the fill child last.
    /// </summary>
    private static void Rechts(DockPanel z, UIElement e) { DockPanel.SetDock(e, Dock.Right); z.Children.Add(e); }
    private static void Links(DockPanel z, UIElement e) { DockPanel.SetDock(e, Dock.Left); z.Children.Add(e); }

    private UIElement Bild(string daten, Brush farbe, double groesse = 16) => new System.Windows.Shapes.Path
    {
        Data = Geometry.Parse(daten), Fill = farbe,
        Width = groesse, Height = groesse, Stretch = Stretch.Uniform,
        Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    private TextBlock Titel(string t, bool fett) => new()
    {
        Text = t, FontSize = 13, FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = R("Text"), VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private TextBlock Klein(string t) => new()
    {
        Text = t, FontSize = 11, Foreground = R("TextGedaempft"),
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
    };

    /// <summary>
    /// Counts the company's entries that are not in an end state, and separately the failed or
    /// rejected ones. These counts pick the badge and whether the row is clickable.
    /// </summary>
    private UIElement UploadZeile(Firma firma)
    {
        var wartende = modell.Offene.Count(e => e.Mandant == firma.Mandant && !Zustaende.IstEnde(e.Zustand));
        var fehler = modell.Offene.Count(e => e.Mandant == firma.Mandant && e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt);
        var zeile = Reihe(0, () => Modell.Oeffne(firma.Upload.Ordner), "Doppelklick öffnet den Ordner Upload");
        // The 12-pixel spacer takes the place of the expand arrow used in folder rows.
        Links(zeile, new System.Windows.Controls.Border { Width = 12 });
        Links(zeile, Bild(SchlossOffen, R("TextGedaempft"), 11));
        Links(zeile, Bild(UploadBild, R("TextGedaempft")));
        // Counts as locked only when there is at least one failing entry and every failing entry
        // of this company passes IstGesperrt.
        var gesperrt = fehler > 0 && modell.Offene.Where(e => e.Mandant == firma.Mandant && e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt).All(modell.IstGesperrt);
        if (fehler > 0)
        {
            zeile.Cursor = Cursors.Hand;
            zeile.ToolTip = "Klick zeigt, welche Dateien noch nicht im Portal sind";
            zeile.MouseLeftButtonDown += (_, a) => { if (a.ClickCount == 1) ZeigeWartende(firma); };
        }
        // Badge priority: locked, then files needing attention, then upload progress, then ready.
        Rechts(zeile, gesperrt ? Stand.Fehler("Hochladen aus")
            : fehler > 0 ? Stand.Fehler(fehler == 1 ? "1 Datei braucht dich" : $"{fehler} Dateien brauchen dich")
            : wartende > 0 ? Stand.Laeuft(Stapel(firma, wartende)) : Stand.Erledigt("Bereit"));
        Rechts(zeile, Klein("hier ablegen"));
        zeile.Children.Add(Titel("Upload", true));
        return zeile;
    }

    /// <summary>Wie weit die laufende Welle ist: schon hochgeladen von insgesamt.</summary>
    private string Stapel(Firma firma, int offen)
    {
        var gesamt = modell.UploadStapel.TryGetValue(firma.Mandant, out var w) ? Math.Max(w.Groesste, offen) : offen;
        return Verarbeitung.Hochladen(gesamt - offen, gesamt);
    }

    /// <summary>
    /// Wie weit das Portal mit den hochgeladenen Belegen ist, direkt unter der Zeile Upload.
    /// </summary>
    private UIElement? VerarbeitungZeile(Firma firma)
    {
        string text;
        Brush farbe;
        double? anteil = null;
        if (modell.InVerarbeitung.TryGetValue(firma.Mandant, out var stand))
        {
            text = Verarbeitung.InArbeit(stand);
            // A non-null Stuck switches the dot to the warning colour.
            farbe = stand.Stuck != null ? R("Warnung") : R("Laufend");
            // A fraction is computed only when Total is positive, which also avoids dividing by
            // zero. Done 3 of Total 12 gives 0.25, drawn as 25 on the bar's default 0 to 100
            // scale.
            if (stand.Total > 0) anteil = (double)stand.Done / stand.Total;
        }
        else if (modell.VerarbeitungFertig.TryGetValue(firma.Mandant, out var ende))
        {
            text = ende.Text; farbe = R("Erfolg");
        }
        else return null;
        // Die Zeile steht eingerückt unter Upload.
        var zeile = new DockPanel { Margin = new Thickness(54, 2, 16, 6), Background = Brushes.Transparent };
        // The row opens the portal only when no bar is shown. A text containing "zu klären" leads
        // to the question filter, any other text to the full receipt list.
        if (anteil is null)
        {
            zeile.Cursor = Cursors.Hand; zeile.ToolTip = "Klick öffnet die Belege im Portal";
            zeile.MouseLeftButtonUp += (_, _) => modell.OeffnePortal(text.Contains("zu klären") ? "/belege?status=frage" : "/belege", firma.Mandant);
        }
        // Der Balken steht rechts; Rechts reiht nach links ein.
        if (anteil is double fortschritt)
            Rechts(zeile, new ProgressBar
            {
                Value = fortschritt * 100, Width = 80, Height = 4,
                Foreground = R("Blau"), Background = R("BlauHell"),
                BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            });
        Links(zeile, new System.Windows.Shapes.Ellipse
        {
            Width = 7, Height = 7, Fill = farbe,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        zeile.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = R("TextZwei"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return zeile;
    }

    /// <summary>
    /// Draws one folder row and, when expanded, its children one level deeper by recursion.
    /// </summary>
    private void OrdnerZeilen(Ordnerknoten k, Firma firma, int tiefe)
    {
        var zeile = Reihe(tiefe, () => modell.OeffneUnterordner(firma, k.Pfad), null);
        var schluessel = firma.Mandant + "|" + k.Pfad;
        var offen = aufgeklappt.Contains(schluessel);
        // Folders without children keep a Hidden, not Collapsed, arrow so their checkbox and icon
        // stay aligned with folders that have one. The parsed template with a bare
        // ContentPresenter drops the standard button chrome.
        var pfeil = new Button
        {
            Width = 12, Height = 16, Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, Visibility = k.Kinder == null ? Visibility.Hidden : Visibility.Visible,
            Margin = new Thickness(0, 0, 10, 0),
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter/></ControlTemplate>"),
            Content = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(offen ? "M0 0 L10 0 L5 6 Z" : "M0 0 L6 5 L0 10 Z"),
                Fill = R("TextGedaempft"),
                Width = 8, Height = 8, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Toggles the key: if Remove finds nothing to remove, the key is added. The whole folder
        // view is then redrawn.
        pfeil.Click += (_, _) => { if (!aufgeklappt.Remove(schluessel)) aufgeklappt.Add(schluessel); ZeigeOrdner(); };
        Links(zeile, pfeil);
        var haken = new System.Windows.Controls.Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand,
            Background = k.Zustand == Ordnerknoten.Haken.Aus ? R("Flaeche") : R("Blau"),
            BorderBrush = k.Zustand == Ordnerknoten.Haken.Aus ? R("Rand") : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            ToolTip = k.Zustand == Ordnerknoten.Haken.An ? "Haken entfernen: nur in der Cloud behalten" : "Haken setzen: auf diesen PC laden",
            Child = k.Zustand == Ordnerknoten.Haken.Aus ? null : new System.Windows.Shapes.Path
            {
                // Der Strich steht für »nur ein Teil«. Wer ihn anklickt, bekommt den vollen Haken.
                Data = Geometry.Parse(k.Zustand == Ordnerknoten.Haken.Teilweise ? "M1 5 L10 5" : "M1 5 L4 8 L10 1"),
                Stroke = Brushes.White, StrokeThickness = 2,
                Width = 10, Height = 9, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Any state other than fully checked requests local copies; a full check requests
        // cloud-only. Handled stops the mouse-up from bubbling to the parent row.
        haken.MouseLeftButtonUp += (_, a) => { a.Handled = true; modell.SetzeLokal(k.Pfad, k.Zustand != Ordnerknoten.Haken.An, firma); };
        Links(zeile, haken);
        var lokal = k.Zustand == Ordnerknoten.Haken.Aus;
        Links(zeile, Bild(lokal ? WolkeBild : OrdnerBild, R("TextGedaempft"), 16));
        // Stand des Ordners, daneben Anzahl und Größe der Dateien.
        Rechts(zeile, k.Stand == "Aktuell" ? Stand.Erledigt(k.Stand) : k.Zustand != Ordnerknoten.Haken.An || k.Dateien == 0 ? Stand.Etikett(k.Stand) : Stand.Laeuft(k.Stand));
        if (k.Dateien > 0)
        {
            var zahl = $"{k.Dateien} {(k.Dateien == 1 ? "Datei" : "Dateien")}";
            // The size is left out when more than half the files have no known size. 5 files with
            // 3 unknown gives 6 > 5, so only "5 Dateien" is shown.
            Rechts(zeile, Klein(k.OhneGroesse * 2 > k.Dateien ? zahl : zahl + " · " + Groesse(k.Groesse)));
        }
        // Only top-level folders get a bold title.
        zeile.Children.Add(Titel(k.Name, tiefe == 0));
        Ordnerliste.Children.Add(zeile);
        if (offen && k.Kinder is { } kinder)
            foreach (var kind in kinder) OrdnerZeilen(kind, firma, tiefe + 1);
    }

    /// <summary>Was die Abgleichsrunde vom eigenen Ordner gespiegelt hat. Frei: anlegen, ändern, löschen.</summary>
    private UIElement CloudZeile(Firma firma)
    {
        var rumpf = new StackPanel();
        // Missing report or count data falls back to no report and zero files.
        var bericht = modell.EigeneBericht.TryGetValue(firma.Mandant, out var b) ? b : null;
        var anzahl = modell.EigeneAnzahl.TryGetValue(firma.Mandant, out var n) ? n : 0;
        var zeile = Reihe(0, () => modell.OeffneUnterordner(firma, "melvevel Cloud"), "melvevel Cloud ist frei: anlegen, ändern, umbenennen, löschen.");
        Links(zeile, new System.Windows.Controls.Border { Width = 12 });
        Links(zeile, Bild(SchlossOffen, R("TextGedaempft"), 11));
        Links(zeile, Bild(WolkeBild, R("TextGedaempft")));
        // Badge priority: a message, then conflict copies, then a pending error, then current. A
        // message longer than 28 characters is replaced by "Speicher voll"; shorter ones are shown
        // as they are.
        Rechts(zeile, bericht?.Meldung != null ? Stand.Fehler(bericht.Meldung.Length > 28 ? "Speicher voll" : bericht.Meldung)
            : bericht is { Konflikte: > 0 } ? Stand.ZuTun("Konfliktkopie angelegt")
            : bericht is { Fehler: not null } ? Stand.ZuTun("Wartet auf Verbindung") : Stand.Erledigt("Aktuell"));
        Rechts(zeile, Klein(anzahl == 1 ? "1 Datei" : $"{anzahl} Dateien"));
        zeile.Children.Add(Titel("melvevel Cloud", true));
        rumpf.Children.Add(zeile);
        // When deletions on the PC are still pending, a warning strip below the row lets the user
        // confirm them.
        if (bericht is { LoeschungenOffen: > 0 })
        {
            var nachholen = new DockPanel { Background = R("WarnungFlaeche") };
            var knopf = new Button { Content = "Auch in melvevel löschen", Style = (Style)FindResource("ZweitKnopf"), Margin = new Thickness(8, 6, 16, 6) };
            knopf.Click += (_, _) => modell.GibLoeschenFrei(firma);
            Rechts(nachholen, knopf);
            nachholen.Children.Add(new TextBlock { Text = bericht.LoeschungenOffen == 1 ? "1 Datei wurde auf dem PC gelöscht." : $"{bericht.LoeschungenOffen} Dateien wurden auf dem PC gelöscht.", FontSize = 12, Foreground = R("Text"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) });
            rumpf.Children.Add(nachholen);
        }
        return rumpf;
    }

    /// <summary>
    /// Wie viel Speicher in melvevel belegt ist, mit der Grenze, wenn es eine gibt.
    /// </summary>
    private UIElement SpeicherZeile(Speicher s)
    {
        static string Gr(long b) => Groesse(Math.Max(0L, b));
        // The row has no double-click action; its tooltip is the storage text from the model.
        var zeile = Reihe(0, null, s.Text);
        Links(zeile, new System.Windows.Controls.Border { Width = 12 });
        // The 21-pixel spacer takes the place of the 11-pixel lock image and its 10-pixel margin
        // in the upload and cloud rows, so the storage icon lines up with theirs.
        Links(zeile, new System.Windows.Controls.Border { Width = 21 });
        Links(zeile, Bild("M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z", R("TextGedaempft")));
        // Farbe nach Stufe: voll, knapp oder normal.
        var stufe = s.Stufe switch { "voll" => R("Fehler"), "knapp" => R("Warnung"), _ => R("Blau") };
        // With a positive limit the row shows the free amount. 3 GB used of 10 GB reads "7 GB von
        // 10 GB frei". Without a limit it shows the used amount.
        var zahl = s.GrenzeBytes is > 0 ? $"{Gr(s.GrenzeBytes.Value - s.BelegtBytes)} von {Gr(s.GrenzeBytes.Value)} frei" : $"{Gr(s.BelegtBytes)} belegt";
        var text = new TextBlock
        {
            Text = zahl, FontSize = 11,
            Foreground = s.Stufe is null or "ok" ? R("TextGedaempft") : stufe,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Rechts(zeile, text);
        // Ohne Grenze gibt es keinen Balken.
        if (s.GrenzeBytes is { } grenze and > 0)
        {
            // The fill is capped at 1 so the bar never overflows, and it is at least 6 pixels wide
            // so a tiny usage stays visible. 30 percent gives 36 of 120 pixels.
            var anteil = Math.Min(1d, (double)s.BelegtBytes / grenze);
            var balken = new System.Windows.Controls.Grid { Width = 120, Height = 6, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            balken.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(3), Background = R("FlaecheHover") });
            balken.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(3), Background = stufe, HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(6, 120 * anteil) });
            Rechts(zeile, balken);
        }
        zeile.Children.Add(Titel("Speicher in melvevel", false));
        return zeile;
    }

    /// <summary>
    /// Divides by 1000 per step up to TB with German number formatting. 999 gives "999 Byte",
    /// 1536000 gives "1,5 MB", 250000 gives "250 KB". Values from 1000 TB up stay in TB, and
    /// negative input skips the loop.
    /// </summary>
    private static string Groesse(long b)
    {
        string[] maesse = { "Byte", "KB", "MB", "GB", "TB" };
        var zahl = (double)b; var i = 0;
        while (zahl >= 1000 && i < maesse.Length - 1) { zahl /= 1000; i++; }
        return i == 0 ? $"{b} Byte" : zahl.ToString(zahl >= 100 ? "0" : "0.#", new CultureInfo("de-DE")) + " " + maesse[i];
    }

    private void Ordner_Click(object s, RoutedEventArgs e)
    {
        // With no company, the button's job is connecting one, matching its "Mit Firma verbinden"
        // label.
        if (modell.Firmen.Count == 0) { ((App)Application.Current).ZeigeVerbinden(); return; }
        modell.OeffneOrdner();
    }

    private void Erneut_Click(object s, RoutedEventArgs e)
    {
        // Follows the same condition that set the button's label in ZeigeAlles.
        if (modell.VerbindungFehlt) ((App)Application.Current).ZeigeVerbinden();
        else modell.VersucheErneut();
    }

    /// <summary>
    /// Only flips the model flag; the button text changes when the model reports the change.
    /// </summary>
    private void Pause_Click(object s, RoutedEventArgs e) => modell.Pausiert = !modell.Pausiert;

    private void Ausblenden_Click(object s, RoutedEventArgs e) => modell.RaeumeAbgelehnte();

    private void HinweisZu_Click(object s, RoutedEventArgs e) => modell.Hinweis = null;

    /// <summary>
    /// Builds a new context menu on every click and opens it below the More button.
    /// </summary>
    private void Mehr_Click(object s, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = Mehr, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        Eintrag("Firma hinzufügen", app.ZeigeVerbinden);
        Eintrag("Einstellungen …", app.ZeigeEinstellungen);
        Eintrag("Papierkorb von melvevel Cloud …", app.ZeigePapierkorb);
        Eintrag("Nach Updates suchen", app.ZeigeVersionen);
        Eintrag("Im Portal öffnen", modell.OeffnePortal);
        menu.Items.Add(new Separator());
        // The version line is a disabled item with an empty action and only shows information.
        Eintrag($"melvevel {Modell.Version} für Windows", () => { }, false);
        menu.IsOpen = true;

        // Local helper: each item runs its action on click and is enabled unless an is false.
        void Eintrag(string text, Action a, bool an = true)
        {
            var punkt = new MenuItem { Header = text, IsEnabled = an };
            punkt.Click += (_, _) => a();
            menu.Items.Add(punkt);
        }
    }
}
