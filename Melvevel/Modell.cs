using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using VallaVel;

namespace Melvevel;

/// <summary>Alles, was melvevel nach außen wahrgenommen hat – Tray, Fenster, Symbol.</summary>
sealed class Modell : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    private void Geaendert([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new(n));
    public event System.Action<string, string> Meldet;   // Ballon: Überschrift, Text
    /// Soll das Hochladen genehmigt werden?
    public System.Func<Firma, int, Freigabe> FrageFreigabe;
    private static string Einstellungsdatei => System.IO.Path.Combine(Daten, "einstellungen.json");

    public enum Freigabe { Hochladen, AndererOrdner, Abbrechen }

    private sealed class Einstellungen
    {
        public string Wurzel { get; set; }
        public List<Firma> Firmen { get; set; } = new();
        public List<string> Bestaetigt { get; set; } = new(); // einmal bestätigt → kein Abfragefenster mehr nötig
        public Dictionary<string, List<string>> NurCloud { get; set; } = new();
        public string Portal { get; set; } = "https://app.portal.example/api/v1";   // die API; ein Stand-in auf diesem Rechner steht hier
    }
    private static Einstellungen LiesEinstellungen()
    {
        try
        {
            return JsonSerializer.Deserialize<Einstellungen>(System.IO.File.ReadAllText(Einstellungsdatei)) ?? new();
        }
        catch
        {
            return new();
        }
    }
    private void Sichere()
    {
        var e = new Einstellungen { Firmen = Firmen.ToList(), Bestaetigt = bestaetigt.ToList(), Wurzel = Wurzel, NurCloud = nurCloud, Portal = portalAdresse };
        var tmp = Einstellungsdatei + ".neu";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(e, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(tmp, Einstellungsdatei, overwrite: true);
    }

    // ── Zustand ---------------------------------------------------------
    public string Wurzel { get; private set; }
    public static string Geraetename => System.Environment.MachineName + " (Windows)";
    public static string Version => typeof(Modell).Assembly.GetName().Version?.ToString(3) ?? "0";
    public ObservableCollection<Firma> Firmen { get; } = new();
    public ObservableCollection<Eintrag> Verlauf { get; } = new();
    public Dictionary<string, Speicher> Belegung { get; } = new();

    private readonly HashSet<string> bestaetigt = new();       // einmal bestätigt → kein Abfragefenster mehr nötig
    private readonly Dictionary<string, List<string>> nurCloud = new();
    public Dictionary<string, List<Spiegler.Datei>> Dateien { get; } = new();
    /// Der letzte Eigene-Ordner-Abgleich je Firma
    public Dictionary<string, EigeneAbgleich.Bericht> EigeneBericht { get; } = new();
    /// Je Firma, wie viele Dateien in „melvevel Cloud“ liegen – liest sich noch ohne Verbindung.
    public Dictionary<string, int> EigeneAnzahl { get; } = new();
    /// Der Papierkorb im Portal je Firma (Löschungen aus „melvevel Cloud“)
    public Dictionary<string, List<PortalClient.PapierkorbEintrag>> Papierkorb { get; } = new();
    private readonly HashSet<string> loeschenFreigegeben = new(); // nur ganz gezielt
    private readonly List<Meldung> puffer = new();
    private readonly Dictionary<string, DateTime> speicherAbgefragt = new();

    public Dictionary<string, BelegStatus> InVerarbeitung { get; } = new();
    /// Je Mandant: der letzte Beleg ist fertig. Gemerkt, bis aufgeräumt ist.
    public Dictionary<string, (string Text, DateTime Wann)> VerarbeitungFertig { get; } = new();

    /// Upload-Stapel je Firma. melvevel legt jede Datei einzeln in die Warteschlange und
    /// leert sie im Hintergrund – die Zahl steht also laufend zurück. Der Stapel merkt
    /// sich das Maximum (= Dateien dieses Uploads) und rechnet, wie viele schon durch
    /// sind.
    public Dictionary<string, (int Groesste, int Ende)> UploadStapel { get; } = new();
    private readonly Dictionary<string, DateTime> statusAbgefragt = new();
    public List<Eintrag> Offene { get; private set; } = new();
    public Dictionary<string, Monatsblick> MonatsZahlen { get; } = new();
    private readonly ConcurrentDictionary<string, DateTime> monatAbgefragt = new();
    private readonly ConcurrentDictionary<string, bool> gesperrt = new();

    // ELSTER: was je Firma zu erledigen ist. Das Senden läuft
    // immer auf diesem Rechner, mit dem Ausweis in der AusweisApp.
    public Dictionary<string, List<ElsterAuftrag>> Elster { get; } = new();
    public string ElsterSchritt { get; private set; } = ""; // was melvevel gerade tut, für die Ansicht
    /// Der Text, der auf dem Bildschirm steht.
    public string ElsterMeldung { get; set; }
    public int? ElsterSendet { get; private set; } // welcher Auftrag gerade unterwegs ist
    // Endgültig gesendet, aber die Rückmeldung ans Portal hat nicht geklappt.
    // Nachholen statt nochmal an ELSTER – die Meldung geht dort raus.
    private readonly ConcurrentDictionary<int, (ElsterErgebnis Ergebnis, Firma Firma)> elsterNachzuholen = new();

    /// Abholstand – was aus der letzten Ablage noch unterwegs ist.
    public record AblageStandDaten(double Anteil, string Text, bool Fehler, bool Fertig);
    /// Nur den Stand; den Ablauf bestimmt die Seite.
    public AblageStandDaten AblageStand
    {
        get
        {
            if (Abgelegt.Count == 0) return null;
            int gesamt = Abgelegt.Count;
            var einträge = Abgelegt.Select(p => schlange.NachQuelle(p)).ToList();
            int fertig = einträge.Count(x => x != null && Zustaende.IstEnde(x.Zustand));
            var abgelehnt = einträge.Where(x => x?.Zustand == Zustand.Abgelehnt).ToList();
            var kaputt = einträge.FirstOrDefault(x => x != null && (x.Zustand == Zustand.WartetAufNetz || x.Zustand == Zustand.Angehalten));

            if (kaputt != null && fertig < gesamt)
            {
                string grund = kaputt.Fehler == "D-4002" ? "Hochladen ist aus" : "bitte neu verbinden";
                return new AblageStandDaten((double)fertig / gesamt, $"{kaputt.Name}: {(kaputt.Zustand == Zustand.WartetAufNetz ? "wartet auf Verbindung" : grund)}", Fehler: true, Fertig: false);
            }
            if (fertig < gesamt)
            {
                int aktiv = einträge.FindIndex(x => x == null || !Zustaende.IstEnde(x.Zustand));
                string wird = System.IO.Path.GetFileName(Abgelegt[Math.Max(0, aktiv)]);
                return new AblageStandDaten((double)fertig / gesamt,
                    gesamt == 1 ? $"{wird} wird hochgeladen" : $"Datei {fertig + 1} von {gesamt} wird hochgeladen: {wird}", abgelehnt.Count > 0, Fertig: false);
            }
            int neu = einträge.Count(x => x?.Zustand == Zustand.Hochgeladen);
            int schon = einträge.Count(x => x?.Zustand == Zustand.Dublette);
            var teile = new List<string>();
            if (neu > 0) teile.Add(neu == 1 ? "1 Datei hochgeladen" : $"{neu} Dateien hochgeladen");
            if (schon > 0) teile.Add(schon == 1 ? "1 schon vorhanden" : $"{schon} schon vorhanden");
            var text = string.Join(", ", teile);
            foreach (var k in abgelehnt.Take(3))
                text += (text.Length > 0 ? "\n" : "") + $"Nicht angenommen: {(k.Fehler != null && Enum.TryParse<Fehlernummer>(k.Fehler.Replace("-", ""), out var n) ? FehlerTexte.Text(n, k.Name, Firmenname(k.Mandant), "") : k.Fehler)}";
            if (abgelehnt.Count > 3) text += $"\n… und {abgelehnt.Count - 3} weitere nicht angenommen";
            return new AblageStandDaten(1.0, text, abgelehnt.Count > 0, Fertig: true);
        }
    }

    /// Eine Datei der letzten Ablage, knapp und ohne Technik.
    public enum AblageArt { Laeuft, Fertig, Fehler }
    public sealed record AblageZeile(string Name, AblageArt Art, string Text);
    /// Je Datei aus der letzten Ablage: wie es steht und warum es hakt.
    public List<AblageZeile> AblageZeilen => Abgelegt.Select(p =>
    {
        string name = System.IO.Path.GetFileName(p);
        var e = schlange.NachQuelle(p);
        if (e == null) return new AblageZeile(name, AblageArt.Laeuft, "Wird geprüft");
        if (OhneVerbindung(e)) return new AblageZeile(name, AblageArt.Fehler, "Nicht verbunden. Bitte die Firma neu verbinden.");
        switch (e.Zustand)
        {
            case Zustand.Hochgeladen: return new AblageZeile(name, AblageArt.Fertig, "Hochgeladen");
            case Zustand.Dublette: return new AblageZeile(name, AblageArt.Fertig, "Schon vorhanden");
            case Zustand.Abgelehnt:
                string grund = e.Fehler != null && Enum.TryParse<Fehlernummer>(e.Fehler.Replace("-", ""), out var fn) ? FehlerTexte.Text(fn, e.Name, Firmenname(e.Mandant)) : e.Fehler ?? "Nicht angenommen";
                return new AblageZeile(name, AblageArt.Fehler, grund);
            case Zustand.Angehalten:
                {
                    // D-4002: Hochladen ist aus. Liegt eine Sperrung vor, steht deren Grund da.
                    string warum = e.Fehler == "D-4002"
                        ? (Sperrgrund ?? "Hochladen ist aus.")
                        : "Bitte die Firma neu verbinden.";
                    return new AblageZeile(name, AblageArt.Fehler, warum);
                }
            case Zustand.WartetAufNetz: return new AblageZeile(name, AblageArt.Laeuft, "Wartet auf Verbindung");
            default: return new AblageZeile(name, AblageArt.Laeuft, "Wird hochgeladen");
        }
    }).ToList();

    /// Die Dateien der letzten Ablage.
    public List<string> Abgelegt { get; private set; } = new();

    readonly VallaVel.Warteschlange schlange;
    readonly VallaVel.PortalClient portal;
    readonly string portalAdresse;
    readonly VallaVel.Ablauf ablauf;
    readonly Spiegler spiegler;
    readonly EigeneAbgleich eigene;
    public static readonly string Daten = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "melvevel");
    readonly List<FileSystemWatcher> waechter = new();
    System.Threading.Timer zeitgeber;
    readonly Channel<bool> anstoss = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    Verbindung laufendeVerbindung;
    bool pausiert;
    bool netzGestoert;

    public Modell()
    {
        System.IO.Directory.CreateDirectory(Daten);
        var einstellungen = LiesEinstellungen();
        Wurzel = einstellungen.Wurzel ?? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "melvevel Belege");
        foreach (var firma in einstellungen.Firmen) Firmen.Add(firma);
        foreach (var mandant in einstellungen.Bestaetigt) bestaetigt.Add(mandant);
        foreach (var (mandant, pfade) in einstellungen.NurCloud) nurCloud[mandant] = pfade;

        portalAdresse = einstellungen.Portal;
        portal = new VallaVel.PortalClient(new Uri(portalAdresse), null);
        schlange = new VallaVel.Warteschlange(System.IO.Path.Combine(Daten, "warteschlange.sqlite"));
        ablauf = new VallaVel.Ablauf(schlange, portal, System.IO.Path.Combine(Daten, "arbeit"), Tresor.Lies,
            m => { lock (puffer) { puffer.Add(m); } }, null, 20L * 1024 * 1024);
        spiegler = new Spiegler(portal, Daten, OperatingSystem.IsWindows() ? new WindowsSchutz() : null, 90, null);
        // Gelöscht wird in den Papierkorb von Windows, nie endgültig.
        eigene = new EigeneAbgleich(portal, Daten, pfad =>
        {
            if (System.IO.Directory.Exists(pfad))
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(pfad, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                return;
            }
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(pfad, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }, null);
        foreach (var firma in Firmen) LadeUebersicht(firma);
        Aktualisiere();
    }

    public void Starte()
    {
        System.IO.Directory.CreateDirectory(Wurzel);
        BeobachteNeu();
        zeitgeber = new System.Threading.Timer(_ => StossAn(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
        _ = Task.Run(async () =>
        {
            await foreach (var _ in anstoss.Reader.ReadAllAsync())
            {
                try { await Runde(); }
                catch (Exception e) { Trace.WriteLine(e); }
            }
        });
        _ = Task.Run(() => BeobachteVerarbeitung());
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await LadeElster();
                await MeldeElsterNach();
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        });
    }

    public void StossAn() => anstoss.Writer.TryWrite(true);

    void BeobachteNeu()
    {
        foreach (var alt in waechter) alt.Dispose();
        waechter.Clear();
        foreach (var firma in Firmen)
        {
            var ordner = firma.Upload.Ordner;
            try
            {
                System.IO.Directory.CreateDirectory(ordner);
                var w = new FileSystemWatcher(ordner) { IncludeSubdirectories = true, EnableRaisingEvents = true };
                w.Created += (_, _) => StossAn();
                w.Changed += (_, _) => StossAn();
                w.Renamed += (_, _) => StossAn();
                waechter.Add(w);
            }
            catch { }
        }
    }

    public bool Pausiert
    {
        get => pausiert;
        set { pausiert = value; Geaendert("Pausiert"); Geaendert("Statuszeile"); StossAn(); }
    }

    // Zwei Dinge, auf die die Ansicht nicht von selbst kommt:
    public bool Probleme => Offene.Any(e => (e.Zustand == Zustand.Abgelehnt || e.Zustand == Zustand.WartetAufNetz || e.Zustand == Zustand.Angehalten) && !IstGesperrt(e));
    public string Sperrgrund { get; private set; }   // der Freitext des Portals, wenn eine Sperrung vorliegt
    public bool IstGesperrt(Eintrag e) => e.Zustand == Zustand.Angehalten && e.Fehler == "D-4002" && Sperrgrund != null;
    public bool Laeuft => Offene.Any(e => !Zustaende.IstEnde(e.Zustand) && e.Zustand != Zustand.Angehalten);

    public enum Symbolzustand { Ruhig, Laedt, Fehler, NichtAngemeldet }
    public Symbolzustand Symbol
    {
        get
        {
            if (Firmen.Count == 0 || Firmen.Any(f => Tresor.Lies(f.Mandant) == null)) return Symbolzustand.NichtAngemeldet;
            if (Offene.Any(e => e.Zustand == Zustand.Angehalten && e.Fehler != "D-4002")) return Symbolzustand.Fehler;
            if (Offene.Any(e => e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt)) return Symbolzustand.Fehler;
            if (Offene.Any(e => !Zustaende.IstEnde(e.Zustand))) return Symbolzustand.Laedt;
            return Symbolzustand.Ruhig;
        }
    }
    public string Statuszeile
    {
        get
        {
            int fehler = Offene.Count(e => e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt);
            int offen = Offene.Count(e => !Zustaende.IstEnde(e.Zustand) && e.Zustand != Zustand.Angehalten);
            if (Firmen.Count == 0) return "Noch mit keiner Firma verbunden";
            if (Pausiert) return "Pausiert";
            if (fehler > 0 && Offene.Where(e => e.Zustand is Zustand.Angehalten or Zustand.Abgelehnt).All(IstGesperrt))
                return "Hochladen ist aus";
            if (fehler > 0) return fehler == 1 ? "1 Datei braucht dich" : $"{fehler} Dateien brauchen dich";
            if (offen > 0)
            {
                int gesamt = Math.Max(UploadStapel.Values.Sum(x => x.Groesste), offen);
                return Verarbeitung.Hochladen(gesamt - offen, gesamt);
            }
            int arbeiten = InVerarbeitung.Values.Sum(x => x.Open);
            if (arbeiten > 0) return arbeiten == 1 ? "1 Beleg in Arbeit" : $"{arbeiten} Belege in Arbeit";
            if (netzGestoert) return "Keine Verbindung, melvevel versucht es weiter";
            int neu = Dateien.Values.Sum(l => l.Count(d => d.Gewaehlt && !d.Lokal));
            return neu > 0 ? (neu == 1 ? "1 Beleg wird geladen" : $"{neu} Belege werden geladen") : "Alles aktuell";
        }
    }
    public bool MonatFehler { get; private set; }
    /// ELSTER-Aufträge aller Firmen, je mit ihrer Firma.
    public List<(ElsterAuftrag Auftrag, Firma Firma)> ElsterOffen =>
        Firmen.SelectMany(f => (Elster.TryGetValue(f.Mandant, out var l) ? l : new List<ElsterAuftrag>()).Select(a => (a, f))).ToList();

    static string EricBasis => System.IO.Path.Combine(Daten, "eric");
    bool ericGeprueft;
    async Task PruefeEric(Firma firma)
    {
        var token = Tresor.Lies(firma.Mandant);
        if (token == null) return;
        await VallaVel.Eric.Aktualisiere(portal, token, EricBasis);
    }

    public async Task LadeElster()
    {
        if (!ericGeprueft)
        {
            // Einmal beim Start reicht.
            var erste = Firmen.FirstOrDefault(IstBestaetigt);
            if (erste != null) { ericGeprueft = true; await PruefeEric(erste); }
        }
        foreach (var firma in Firmen.ToList())
        {
            if (!IstBestaetigt(firma) || gesperrt.ContainsKey("elster:" + firma.Mandant)) continue;
            var token = Tresor.Lies(firma.Mandant);
            if (token == null) continue;
            try
            {
                var auftraege = await portal.ElsterAuftraege(token);
                Ui(() => { Elster[firma.Mandant] = auftraege; Geaendert("Elster"); });
            }
            catch (ApiFehler e) when (e.Status is 403 or 404)
            {
                gesperrt["elster:" + firma.Mandant] = true;   // nicht freigeschaltet – nicht jede Runde fragen
                Ui(() => { Elster.Remove(firma.Mandant); Geaendert("Elster"); });
            }
            catch { }   // nächste Runde
        }
    }

    const string ElsterDatenschutzDatei = "elster-datenschutz-bestaetigt";

    /// Ein ELSTER-Auftrag wird gesendet – immer vor Ort, mit der AusweisApp.
    public async Task SendeElster(ElsterAuftrag a, Firma firma)
    {
        if (ElsterSendet != null) return;

        // Die Bestätigung zum Datenschutz erscheint genau einmal –
        // danach ist die Frage erledigt.
        var datei = System.IO.Path.Combine(Daten, ElsterDatenschutzDatei);
        if (!System.IO.File.Exists(datei))
        {
            if (ElsterDatenschutz?.Invoke() != true) return;
            System.IO.File.WriteAllText(datei, DateTime.UtcNow.ToString("o"));
        }

        ElsterSendet = a.Id;
        ElsterSchritt = "ELSTER-Baustein wird geprüft";
        SetzeElsterMeldung(null);
        try { await SendeElsterKern(a, firma, SetzeElsterMeldung); }
        finally
        {
            ElsterSendet = null;
            ElsterSchritt = "";
            Geaendert("Elster");
        }
        await LadeElster();
    }

    /// Entscheidung: ja/nein, zu dieser Sendung.
    public Func<bool> ElsterDatenschutz;
    /// Das Ergebnis einer Sendung: angekommen?, Überschrift, Text.
    public Action<bool, string, string> ElsterErgebnisZeigen;

    async Task SendeElsterKern(ElsterAuftrag a, Firma firma, Action<string> melde)
    {
        await PruefeEric(firma);   // der Baustein – fehlt er, lädt das Portal ihn
        if (!Eric.Vorhanden) { melde("Der ELSTER-Baustein ließ sich nicht laden. Bitte prüfe die Internetverbindung und versuche es noch einmal."); return; }

        ElsterSchritt = "AusweisApp wird gesucht";
        Geaendert("Elster");
        if (!await VallaVel.AusweisApp.Laeuft()) { melde("Bitte starte zuerst die AusweisApp und lege den Ausweis bereit. Danach noch einmal „Mit Ausweis senden“."); return; }
        var token = Tresor.Lies(firma.Mandant);
        if (token == null) { melde("Bitte die Firma neu verbinden."); return; }

        ElsterSchritt = "AusweisApp fragt nach dem Ausweis";
        Geaendert("Elster");
        var ergebnis = await Eric.Sende(a, System.IO.Path.Combine(Daten, "eric-log"));
        try
        {
            var r = await portal.ElsterErgebnisMelden(a.Id, ergebnis, token);
            melde(r.Status == "gesendet"
                ? $"{a.Art} {a.Bezeichnung} ist an ELSTER gesendet." + (r.Ticket != null ? $" Ticket {r.Ticket}." : "")
                : (r.Meldung ?? "ELSTER hat die Meldung nicht angenommen.") + (ergebnis.Code != 0 ? $" (ERiC {ergebnis.Code})" : ""));
            bool ok = r.Status == "gesendet";
            Ui(() => ElsterErgebnisZeigen?.Invoke(ok,
                ok ? $"{a.Art} {a.Bezeichnung} ist bei ELSTER angekommen" : $"{a.Art} {a.Bezeichnung} wurde nicht gesendet",
                ok
                    ? "ELSTER hat die Meldung angenommen." + (r.Ticket != null ? $" Transferticket: {r.Ticket}." : "") + " Das Protokoll liegt im Portal."
                    : (!string.IsNullOrEmpty(r.Meldung) ? r.Meldung : ergebnis.Text + (ergebnis.Code != 0 ? $" (ERiC {ergebnis.Code})" : "") + "\n\n" + ElsterHinweis.Schritt(ergebnis.Code))));
        }
        catch (ApiFehler e) when (e.Status == 409)
        {
            melde("Dieser Auftrag wartet nicht mehr. Im Portal steht der aktuelle Stand.");
        }
        catch
        {
            // Bei ELSTER angekommen, aber das Portal weiß es noch nicht: später nachmelden.
            if (ergebnis.Ok) elsterNachzuholen[a.Id] = (ergebnis, firma);
            melde(ergebnis.Ok
                ? "An ELSTER gesendet, aber das Portal war nicht erreichbar. melvevel meldet es beim nächsten Mal."
                : "Senden ging nicht: " + (ergebnis.Text.Length > 0 ? ergebnis.Text : $"Fehler {ergebnis.Code}"));
            Ui(() => ElsterErgebnisZeigen?.Invoke(ergebnis.Ok,
                ergebnis.Ok ? $"{a.Art} {a.Bezeichnung} ist bei ELSTER angekommen" : $"{a.Art} {a.Bezeichnung} wurde nicht gesendet",
                ergebnis.Ok
                    ? "ELSTER hat die Meldung angenommen. Das Portal erfährt es beim nächsten Mal."
                    : (ergebnis.Text.Length > 0 ? ergebnis.Text : $"Fehler {ergebnis.Code}") + $" (ERiC {ergebnis.Code})\n\n{ElsterHinweis.Schritt(ergebnis.Code)}"));
        }
    }

    /// Meldet ausstehende Ergebnisse nach, die beim ersten Mal nicht durchkamen.
    public async Task MeldeElsterNach()
    {
        foreach (var (id, (ergebnis, firma)) in elsterNachzuholen.ToList())
        {
            var token = Tresor.Lies(firma.Mandant);
            if (token == null) continue;
            try
            {
                await portal.ElsterErgebnisMelden(id, ergebnis, token);
                elsterNachzuholen.TryRemove(id, out _);
            }
            catch (ApiFehler e) when (e.Status == 409) { elsterNachzuholen.TryRemove(id, out _); }
            catch { }
        }
    }

    /// Auftrag zurückziehen – er wird nicht gesendet.
    public async Task BrecheElsterAb(ElsterAuftrag a, Firma firma)
    {
        var token = Tresor.Lies(firma.Mandant);
        if (token == null) return;
        try { await portal.ElsterAbbrechen(a.Id, token); Elster.GetValueOrDefault(firma.Mandant)?.RemoveAll(x => x.Id == a.Id); ElsterMeldung = $"{a.Art} {a.Bezeichnung} wird nicht gesendet."; }
        catch { ElsterMeldung = "Abbrechen ging gerade nicht."; }
        Geaendert("Elster");
        await LadeElster();
    }

    // Die Monatszahlen je Firma – höchstens einmal die Minute gefragt, außer auf Wunsch.
    public async Task LadeMonat(bool neu = false)
    {
        foreach (var firma in Firmen.ToList())
        {
            if (!neu && monatAbgefragt.TryGetValue(firma.Mandant, out var wann) && DateTime.UtcNow - wann < TimeSpan.FromMinutes(1)) continue;
            if (gesperrt.ContainsKey("monat:" + firma.Mandant)) continue;
            var token = Tresor.Lies(firma.Mandant);
            if (token == null) continue;
            monatAbgefragt[firma.Mandant] = DateTime.UtcNow;
            try { var m = await portal.Monat(token); Ui(() => { MonatsZahlen[firma.Mandant] = m; MonatFehler = false; Geaendert("MonatsZahlen"); }); }
            catch (ApiFehler e) when (e.Status == 403) { gesperrt["monat:" + firma.Mandant] = true; }
            catch { Ui(() => { MonatFehler = !MonatsZahlen.ContainsKey(firma.Mandant); Geaendert("MonatsZahlen"); }); }
        }
    }

    /// Fragt je Firma, welche Belege das Portal gerade verarbeitet – eine eigene
    /// Schleife neben dem Abgleich, alle zehn Sekunden.
    async Task BeobachteVerarbeitung()
    {
        while (true)
        {
            foreach (var firma in Firmen.ToList())
            {
                try
                {
                    if (gesperrt.ContainsKey("status:" + firma.Mandant)) continue;
                    var token = Tresor.Lies(firma.Mandant);
                    if (token == null) continue;
                    // Ist nichts in Arbeit und nichts im Upload, reicht alle zwei Minuten.
                    if (!InVerarbeitung.ContainsKey(firma.Mandant) && !UploadStapel.ContainsKey(firma.Mandant)
                        && statusAbgefragt.TryGetValue(firma.Mandant, out var wann) && DateTime.UtcNow - wann < TimeSpan.FromMinutes(2)) continue;
                    statusAbgefragt[firma.Mandant] = DateTime.UtcNow;

                    BelegStatus stand;
                    try { stand = await portal.BelegStatus(token, null); }
                    catch (ApiFehler e) when (e.Status == 403) { gesperrt["status:" + firma.Mandant] = true; continue; }

                    if (stand.Open > 0)
                    {
                        Ui(() =>
                        {
                            InVerarbeitung[firma.Mandant] = stand;
                            VerarbeitungFertig.Remove(firma.Mandant);
                            Geaendert("InVerarbeitung");
                            Geaendert("Statuszeile");
                        });
                    }
                    else if (InVerarbeitung.TryGetValue(firma.Mandant, out var vorher))
                    {
                        var ende = vorher;
                        try { ende = await portal.BelegStatus(token, vorher.Since); }
                        catch { }
                        Ui(() =>
                        {
                            InVerarbeitung.Remove(firma.Mandant);
                            var text = Verarbeitung.Fertig(ende);
                            if (text != null) VerarbeitungFertig[firma.Mandant] = (text, DateTime.UtcNow);
                            Geaendert("InVerarbeitung");
                            Geaendert("Statuszeile");
                        });
                        await LadeMonat(neu: true);
                    }
                }
                catch (Exception e) { Trace.WriteLine(e); }
            }
            Ui(RaeumeFertigeAuf);
            await Task.Delay(TimeSpan.FromSeconds(10));
        }
    }

    // ── Was der Mensch wissen muss ───────────────────────────────────
    public string Hinweis { get { return hinweis; } set { hinweis = value; Geaendert("Hinweis"); } }
    string hinweis;

    void Verteile(List<Meldung> meldungen)
    {
        // Stille Meldungen (Netz) zeigen sich nur in der Statuszeile, solange noch etwas auf einen neuen Versuch wartet.
        netzGestoert = meldungen.Any(m => FehlerTexte.Still(m.Nummer))
            || (netzGestoert && Offene.Any(e => e.Zustand == Zustand.WartetAufNetz));

        var laut = meldungen.Where(m => !FehlerTexte.Still(m.Nummer)).ToList();
        var sperre = laut.LastOrDefault(m => m.Nummer == Fehlernummer.D4002);
        if (sperre != null) { Sperrgrund = sperre.Text; Geaendert("Probleme"); }
        Geaendert("Statuszeile");
        if (laut.Count == 0) return;

        Hinweis = laut[^1].Text;
        if (laut.Count > 3)
        {
            Meldet?.Invoke("melvevel braucht dich", $"{laut.Count} Dateien wurden nicht hochgeladen. Die Liste zeigt, warum.");
        }
        else foreach (var m in laut)
            Meldet?.Invoke("melvevel braucht dich",
                m.Datei != null ? $"Eine Datei wurde nicht hochgeladen. Die Liste zeigt, warum. ({FehlerTexte.Nummer(m.Nummer)})" : m.Text);
    }

    // ── Anmeldung ------------------------------------------------------

    public void StarteVerbindung()
    {
        laufendeVerbindung = new Verbindung();
        Oeffne(laufendeVerbindung.Adresse(portal.PortalBasis, Geraetename).ToString());
    }

    /// Die eine Verbindung bekommt nur die eine Antwort, die zu ihr gehört.
    public async Task<string> Empfange(string adresse)
    {
        var verbindung = laufendeVerbindung;
        if (verbindung == null) return Hinweis = FehlerTexte.Text(Fehlernummer.D4003);
        var pruefung = verbindung.Pruefe(adresse);
        if (pruefung.Art == Verbindung.Art.Fremd) return Hinweis = FehlerTexte.Text(Fehlernummer.D4003);
        laufendeVerbindung = null;
        if (pruefung.Art == Verbindung.Art.Abgelaufen) return Hinweis = FehlerTexte.Text(Fehlernummer.D4004);
        try
        {
            var (token, konto) = await portal.LoeseEin(pruefung.Code, verbindung.Verifier, Geraetename);
            return Hinweis = Uebernimm(token, konto);
        }
        catch (ApiFehler e)
        {
            var text = e.Status == 401 ? FehlerTexte.Text(Fehlernummer.D4004)
                     : e.Status == 0 ? FehlerTexte.Text(Fehlernummer.D3001)
                     : e.Meldung;
            return Hinweis = text;
        }
        catch { return Hinweis = FehlerTexte.Text(Fehlernummer.D4003); }
    }

    public static readonly bool Testbau =
#if MELVEVEL_TESTBAU
        true;
#else
        false;
#endif

    /// Verbindet beim ersten Start mit einer Test-Firma, wenn im Testbau ein Test-Token da ist.
    public void TestVerbindung()
    {
        if (!Testbau) return;
        var token = System.Environment.GetEnvironmentVariable("MELVEVEL_TEST_TOKEN");
        var mandant = System.Environment.GetEnvironmentVariable("MELVEVEL_TEST_MANDANT");
        if (token == null || mandant == null) return;
        if (Firmen.Any(f => f.Mandant == mandant)) return;   // schon einmal angelegt
        Tresor.Schreibe(token, mandant);
        var name = System.Environment.GetEnvironmentVariable("MELVEVEL_TEST_FIRMA") ?? "Testfirma";
        var firma = new Firma(mandant, name, System.IO.Path.Combine(Wurzel, name));
        firma.RichteEin();
        Firmen.Add(firma);
        bestaetigt.Add(mandant);   // auf dem Testrechner keine Frage
        Sichere();
        BeobachteNeu();
    }

    string Uebernimm(string token, Konto konto)
    {
        var mandant = konto.Mandant;
        if (!Tresor.Schreibe(token, mandant)) return "Windows hat den Zugang nicht gespeichert.";

        var name = konto.Tenant.Name ?? konto.User.Name;
        var firma = Firmen.FirstOrDefault(f => f.Mandant == mandant) ?? new Firma(mandant, name, System.IO.Path.Combine(Wurzel, Ordnername(name)));
        try { firma.RichteEin(); firma.Upload.RichteEin(); } catch { return FehlerTexte.Text(Fehlernummer.D1006); }

        if (!Firmen.Any(f => f.Mandant == mandant)) Firmen.Add(firma);
        schlange.SetzeFort(mandant);
        Sichere();
        BeobachteNeu();
        Aktualisiere();
        Frage(firma);
        return null;   // Erfolg
    }

    string Ordnername(string name)
    {
        // Windows kennt hässliche Namen nicht: kein Punkt am Ende, keins der : * ? " < > |
        var sauber = string.Join(" ", name.Split(System.IO.Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.');
        if (sauber.Length == 0) sauber = "Firma";
        var vorn = sauber;
        int n = 2;
        // Gleich lautende Firmen bekommen je einen eigenen Ordner.
        while (Firmen.Any(f => System.IO.Path.GetFileName(f.Ordner) == vorn)) vorn = $"{sauber} ({n++})";
        return vorn;
    }

    /// Fragt, ob die Dateien im Upload-Ordner dieser Firma hochgeladen werden dürfen.
    public void Frage(Firma firma)
    {
        // Im Testbau mit Test-Token gilt die Firma ohne Frage als bestätigt.
        if (Testbau && Environment.GetEnvironmentVariable("MELVEVEL_TEST_TOKEN") != null)
        {
            bestaetigt.Add(firma.Mandant);
            Sichere();
            return;
        }
        var liegend = ablauf.Kandidaten(firma.Upload).Count;
        var wahl = FrageFreigabe?.Invoke(firma, liegend) ?? Freigabe.Abbrechen;
        switch (wahl)
        {
            case Freigabe.Hochladen:
                bestaetigt.Add(firma.Mandant);
                Sichere();
                StossAn();
                Geaendert("Firmen");
                break;
            case Freigabe.AndererOrdner:
                var ordner = WaehleOrdnerDialog?.Invoke(firma.Name);
                if (ordner == null) { Frage(firma); break; }   // nochmal gefragt wird sonst nirgends
                var warum = WaehleOrdner(ordner, firma, fragen: false);
                if (warum != null) Hinweis = warum;
                var neu = Firmen.FirstOrDefault(f => f.Mandant == firma.Mandant);   // WaehleOrdner sichert und ersetzt
                if (neu != null) Frage(neu);
                break;
        }
    }
    public Func<string, string> WaehleOrdnerDialog;
    /// Eine Frage mit zwei Antworten. Das Fenster liegt in der Ansicht.
    public Func<string, string, string, bool> Bestaetige;

    public bool IstBestaetigt(Firma f) => bestaetigt.Contains(f.Mandant);

    /// Anderen Ordner einrichten, alles liegt am alten Ort, nichts wird wortlos verschoben.
    public string WaehleOrdner(string ordner, Firma firma, bool fragen = true)
    {
        var idx = Firmen.IndexOf(Firmen.FirstOrDefault(f => f.Mandant == firma.Mandant));
        if (idx < 0) return null;

        var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (Ordnerwahl.Ungeeignet(ordner, profil))
            return "Nimm einen eigenen Ordner, nicht den Benutzerordner, „Downloads“ oder einen Systemordner.";

        var konflikt = Ordnerwahl.Konflikt(ordner, Firmen.Where(f => f.Mandant != firma.Mandant));
        if (konflikt != null) return $"Dieser Ordner gehört schon zu {konflikt.Name} oder liegt darin. Jede Firma braucht einen eigenen Ordner.";

        // Ein Ordner, der schon einer anderen Firma gehört, wird nicht übernommen.
        try { var drin = System.IO.File.ReadAllText(System.IO.Path.Combine(ordner, Firma.Kennungsdatei)).Trim(); if (drin.Length > 0 && drin != firma.Mandant) return "In diesem Ordner war schon eine andere Firma eingerichtet. Nimm einen anderen Ordner."; } catch { }

        var sync = Ordnerwahl.SyncDienst(ordner, profil);
        if (sync != null && Bestaetige?.Invoke("Dieser Ordner liegt in " + sync, "Dort können Dateien als Platzhalter oder doppelt erscheinen. Empfohlen ist ein Ort außerhalb.", "Trotzdem verwenden") != true) return null;

        var neu = firma with { Ordner = ordner };
        spiegler.GibFrei(firma); spiegler.Vergiss(firma.Mandant); eigene.Vergiss(firma.Mandant);
        try { neu.RichteEin(); neu.Upload.RichteEin(); }
        catch { return "melvevel darf in diesem Ordner nicht schreiben. (" + FehlerTexte.Nummer(Fehlernummer.D1006) + ")"; }

        foreach (var e in schlange.Offene(firma.Mandant).Where(e => !Zustaende.IstEnde(e.Zustand))) schlange.Entferne(e.Id);   // der neue Ordner ist noch leer

        Firmen[idx] = neu;
        bestaetigt.Remove(firma.Mandant);   // neuer Ordner, neue Frage
        Sichere();
        BeobachteNeu();
        Aktualisiere();
        if (fragen) Frage(neu);
        return null;
    }

    /// Trennt die Firma von diesem Rechner. Ihre Dateien bleiben liegen.
    public async Task MeldeAb(Firma firma)
    {
        var token = Tresor.Lies(firma.Mandant);
        if (token != null) await portal.Abmelden(token);
        Tresor.Loesche(firma.Mandant);
        spiegler.GibFrei(firma); spiegler.Vergiss(firma.Mandant); eigene.Vergiss(firma.Mandant);
        Dateien.Remove(firma.Mandant);
        Firmen.Remove(Firmen.First(f => f.Mandant == firma.Mandant));
        bestaetigt.Remove(firma.Mandant);
        Belegung.Remove(firma.Mandant);
        Sichere();
        BeobachteNeu();
        Aktualisiere();
    }

    async Task Runde()
    {
        if (Pausiert) return;
        foreach (var firma in Firmen.ToList())
        {
            if (!bestaetigt.Contains(firma.Mandant)) continue;      // erst fragen, dann hochladen

            // Fehlt die Markierung im Upload-Ordner, wird er neu eingerichtet.
            var uploadOrdner = firma.Upload;
            if (!System.IO.File.Exists(System.IO.Path.Combine(uploadOrdner.Ordner, Firma.Kennungsdatei))) try { uploadOrdner.RichteEin(); } catch { }

            await ablauf.Sichte(uploadOrdner, 5);
            Ui(Aktualisiere);
            await ablauf.LadeHoch(uploadOrdner);
            Ui(Aktualisiere);

            // Der Speicherstand: höchstens alle zehn Minuten gefragt.
            if (!speicherAbgefragt.TryGetValue(firma.Mandant, out var wann) || DateTime.UtcNow - wann > TimeSpan.FromMinutes(10))
            {
                speicherAbgefragt[firma.Mandant] = DateTime.UtcNow;
                var zugang = Tresor.Lies(firma.Mandant);
                if (zugang != null)
                    try
                    {
                        var konto = await portal.Ich(zugang);
                        if (konto.Speicher != null) Ui(() => { Belegung[firma.Mandant] = konto.Speicher; Geaendert("Belegung"); });
                    }
                    catch (ApiFehler e) when (e.Status == 401) { speicherAbgefragt.Remove(firma.Mandant); }   // Zugang abgelaufen, nächste Runde wieder fragen
                    catch { }   // nächste Runde fragen
            }

            var token = Tresor.Lies(firma.Mandant);
            if (token != null)
            {
                await spiegler.Abgleich(firma, token, NurCloud(firma), () => Ui(() => LadeUebersicht(firma)));
                Ui(() => LadeUebersicht(firma));

                // Die Freigabe zum Löschen gilt genau für diese eine Runde.
                var freigegeben = loeschenFreigegeben.Remove(firma.Mandant);
                var bericht = await eigene.Abgleich(firma, token, true, freigegeben);
                Ui(() =>
                {
                    EigeneBericht[firma.Mandant] = bericht;
                    EigeneAnzahl[firma.Mandant] = ZaehleEigene(firma);

                    if (bericht.ZuGross.Count > 0)
                        Hinweis = "Nicht hochgeladen, größer als 25 MB oder Verknüpfung: " + string.Join(", ", bericht.ZuGross);
                    if (bericht.NameGehtNicht.Count > 0)
                        Hinweis = "Name geht im Portal nicht (keine : * ? \" < > | und kein Punkt am Ende): " + string.Join(", ", bericht.NameGehtNicht);
                    if (bericht.Meldung != null) Hinweis = bericht.Meldung;
                    Geaendert("EigeneBericht");
                });
            }
        }
        // Was der Ablauf seit der letzten Runde gemeldet hat.
        List<Meldung> neueMeldungen;
        lock (puffer)
        {
            neueMeldungen = puffer.ToList();
            puffer.Clear();
        }
        await LadeMonat();
        if (neueMeldungen.Count > 0) Ui(() => Verteile(neueMeldungen));
    }

    static void Ui(Action a) => System.Windows.Application.Current?.Dispatcher.Invoke(a);

    public void Aktualisiere()
    {
        Offene = schlange.Offene();
        // Der Zähler läuft mit: was je Firma noch aussteht, gezählt gegen die Zahl der Warteschlange.
        foreach (var f in Firmen)
        {
            int liegt = Offene.Count(e => e.Mandant == f.Mandant && !Zustaende.IstEnde(e.Zustand)
                && e.Zustand != Zustand.Angehalten && e.Zustand != Zustand.Abgelehnt);
            if (liegt == 0) { UploadStapel.Remove(f.Mandant); continue; }
            var (groesste, ende) = UploadStapel.TryGetValue(f.Mandant, out var alt) ? alt : (0, 0);
            UploadStapel[f.Mandant] = (Math.Max(groesste, Math.Max(0, groesste - ende) + liegt), liegt);
        }
        var letzte = schlange.Letzte(50);
        // Offenes und Abgelehntes zuerst, dann das Erledigte.
        var ansicht = letzte.Where(e => !Zustaende.IstEnde(e.Zustand) || e.Zustand == Zustand.Abgelehnt)
                            .Concat(letzte.Where(e => Zustaende.IstEnde(e.Zustand) && e.Zustand != Zustand.Abgelehnt));
        Verlauf.Clear();
        foreach (var e in ansicht) Verlauf.Add(e);
        Geaendert("Offene"); Geaendert("Statuszeile"); Geaendert("Symbol"); Geaendert("Probleme"); Geaendert("Laeuft");
    }

    public bool VerbindungFehlt => Firmen.Count == 0 || Firmen.Any(f => Tresor.Lies(f.Mandant) == null) || Offene.Any(OhneVerbindung);
    /// Dieser Eintrag ist hängen geblieben, weil er keinen Token mehr hat.
    public bool OhneVerbindung(Eintrag e)
    {
        if (e.Zustand is Zustand.Hochgeladen or Zustand.Dublette or Zustand.Abgelehnt) return false;
        var f = Firmen.FirstOrDefault(x => x.Mandant == e.Mandant);
        return f == null || Tresor.Lies(f.Mandant) == null;
    }
    public string Firmenname(string mandant) => Firmen.FirstOrDefault(f => f.Mandant == mandant)?.Name ?? mandant;
    public void SetzeLokal(string pfad, bool lokal, Firma firma)
    {
        var liste = new HashSet<string>(NurCloud(firma));
        if (lokal)
        {
            liste.RemoveWhere(a => pfad == a || pfad.StartsWith(a + "/") || a.StartsWith(pfad + "/"));
        }
        else
        {
            liste.RemoveWhere(a => a.StartsWith(pfad + "/"));      // Kinder mitnehmen
            liste.Add(pfad);
        }
        nurCloud[firma.Mandant] = liste.OrderBy(x => x, StringComparer.Ordinal).ToList();
        Sichere(); LadeUebersicht(firma); StossAn();
    }
    public void LadeUebersicht(Firma firma)
    {
        Dateien[firma.Mandant] = spiegler.Uebersicht(firma, NurCloud(firma));
        Geaendert("Dateien");
        Geaendert("Statuszeile");
    }

    public IReadOnlyCollection<string> NurCloud(Firma f) => nurCloud.TryGetValue(f.Mandant, out var l) ? l : new List<string>();

    int ZaehleEigene(Firma f)
    {
        try
        {
            var ordner = System.IO.Path.Combine(f.Ordner, Eigene.Ordner);
            return System.IO.Directory.Exists(ordner) ? System.IO.Directory.EnumerateFiles(ordner, "*", System.IO.SearchOption.AllDirectories).Count(d => !VallaVel.Eigene.Uebersprungen(System.IO.Path.GetFileName(d))) : 0;
        }
        catch { return 0; }
    }

    public async Task LadePapierkorb(Firma firma)
    {
        var token = Tresor.Lies(firma.Mandant);
        if (token == null) return;
        try { Papierkorb[firma.Mandant] = await portal.Papierkorb(token); Geaendert("Papierkorb"); }
        catch { Hinweis = "Der Papierkorb ließ sich nicht laden. Prüfe die Verbindung."; }
    }

    /// Aus dem Portal-Papierkorb zurück: wieder in „melvevel Cloud“.
    public async Task StelleWiederHer(PortalClient.PapierkorbEintrag e, Firma firma)
    {
        var token = Tresor.Lies(firma.Mandant);
        if (token == null) return;
        try
        {
            await portal.Wiederherstellen(e.Id, token);
            eigene.LiesNeu(firma.Mandant);
            await LadePapierkorb(firma);
            StossAn();
        }
        catch { Hinweis = "„" + e.Pfad + "“ ließ sich nicht wiederherstellen."; }
    }

    /// Gibt das Löschen für genau eine Runde frei.
    public void GibLoeschenFrei(Firma firma) { loeschenFreigegeben.Add(firma.Mandant); StossAn(); }

    public void OeffneUnterordner(Firma firma, string pfad) => Oeffne(System.IO.Path.Combine(firma.Ordner, pfad.Replace('/', System.IO.Path.DirectorySeparatorChar)));

    /// Legt Dateien in den Upload-Ordner der Firma (ohne Angabe: die erste).
    public void Sende(IEnumerable<string> dateien, Firma an = null)
    {
        var firma = an ?? Firmen.FirstOrDefault();
        if (firma == null) { Hinweis = "Verbinde zuerst eine Firma."; return; }
        try
        {
            Abgelegt = Ordnerwahl.Sende(dateien, firma.Upload.Ordner);
            Geaendert("Offene");
            StossAn();
        }
        catch { Hinweis = FehlerTexte.Text(Fehlernummer.D1001, "Datei"); }
    }

    public void VersucheErneut()
    {
        foreach (var firma in Firmen) schlange.SetzeFort(firma.Mandant);
        speicherAbgefragt.Clear();
        StossAn();
        Aktualisiere();
    }

    public void RaeumeAbgelehnte()
    {
        schlange.RaeumeAbgelehnte();
        Aktualisiere();
    }

    public void OeffneOrdner(Firma f = null) { foreach (var o in f != null ? new[] { f.Ordner } : Firmen.Count > 0 ? Firmen.Select(x => x.Ordner).ToArray() : new[] { Wurzel }) { System.IO.Directory.CreateDirectory(o); Oeffne(o); } }

    /// Öffnet den Browser auf den Beleg im Portal.
    public void OeffneImPortal(Eintrag e) { if (e.BelegId is int a) OeffnePortal($"/belege/{a}", e.Mandant); }

    /// Öffnet den Browser auf dem Portal. Auf Wunsch auf einer Unterseite.
    public void OeffnePortal() => OeffnePortal(null);
    public void OeffnePortal(string ziel, string mandant = null)
    {
        Uri ersatz = ziel != null ? new Uri(portal.PortalBasis, ziel.TrimStart('/')) : portal.PortalBasis;
        var firma = Firmen.FirstOrDefault(f => f.Mandant == mandant) ?? Firmen.FirstOrDefault(f => Tresor.Lies(f.Mandant) != null);
        var token = firma != null ? Tresor.Lies(firma.Mandant) : null;

        // Ohne Zugang auch kein Weg ins Portal.
        if (firma == null || token == null) { VerbindenNoetig(); return; }

        if (gesperrt.ContainsKey("link:" + firma.Mandant)) { Oeffne(ersatz.ToString()); return; }

        _ = Task.Run(async () =>
        {
            Uri url;
            try { url = await portal.PortalLink(token, ziel); }
            catch (ApiFehler e) when (e.Status == 401) { Ui(() => VerbindenNoetig()); return; }   // eingelöst, abgelaufen, neuer Zugang
            catch (ApiFehler e) when (e.Status == 403) { gesperrt["link:" + firma.Mandant] = true; url = ersatz; }
            catch { url = ersatz; }   // sonst die normale Adresse
            Ui(() => Oeffne(url.ToString()));
        });
    }

    void VerbindenNoetig()
    {
        Hinweis = "Dieser Rechner ist nicht mit melvevel verbunden. Bitte neu verbinden, dann öffnet sich das Portal ohne Passwort.";
        (System.Windows.Application.Current as App)?.ZeigeVerbinden();
    }

    public static void Oeffne(string ziel)
    {
        try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
    }

    void SetzeElsterMeldung(string m)
    {
        ElsterMeldung = m;
        Geaendert("Elster");
    }

    void RaeumeFertigeAuf()
    {
        foreach (var firma in VerarbeitungFertig.Where(f => DateTime.UtcNow - f.Value.Wann > TimeSpan.FromMinutes(30)).Select(f => f.Key).ToList())
        {
            VerarbeitungFertig.Remove(firma);
            Geaendert("InVerarbeitung");
        }
    }
}
