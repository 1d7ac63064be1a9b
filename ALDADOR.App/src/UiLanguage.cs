/*
 * Holds the current interface language and translates German texts in WPF element trees into it.
 * Translate(string) returns the English form of an exact whole text, or otherwise swaps known
 * German fragments inside a built text. Apply walks an element's logical tree and remembers, per
 * element and property, the German source and the text it last showed, so it can translate again,
 * restore German, or notice that the program put in a new text. Attach registers windows by weak
 * reference and starts one shared timer. Every 500 ms, while the language is not German, that
 * timer reapplies the language to every attached window still alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ALDADOR.App;

/// <summary>
/// The interface languages. German is the source text; every German text shown has its English
/// form below (texts built with values are translated by their fixed parts). Attached windows are
/// translated again twice a second, so texts the program sets later follow the language too.
/// </summary>
public static class UiLanguage
{
    /// <summary>
    /// Codes and Names are parallel by index, and Flag takes the same index.
    /// </summary>
    public static readonly string[] Codes = ["de-DE", "en-US"];
    public static readonly string[] Names = ["Deutsch", "English"];
    /// <summary>
    /// German is both the start value and the fallback for an unknown code.
    /// </summary>
    public static string Code { get; private set; } = "de-DE";
    /// <summary>
    /// Weak references let attached windows be collected; entries whose window is gone are skipped
    /// by Set.
    /// </summary>
    private static readonly List<WeakReference<Window>> attached = [];
    /// <summary>
    /// Keyed weakly by element, so the stored texts go away with their elements; per property it
    /// keeps the German source and the text last set.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string Source, string Shown)>> texts = new();
    /// <summary>
    /// A single timer for all windows, created by the first Attach.
    /// </summary>
    private static DispatcherTimer? timer;

    /// <summary>
    /// Keys are whole German texts matched exactly and case-sensitively; a text differing by one
    /// character or a trailing space falls through to the fragment pass.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["Abbrechen"] = "Cancel", ["ALDADOR ist aktuell."] = "ALDADOR is up to date.", ["ALDADOR wird beendet. Laufende Verarbeitung wird abgeschlossen …"] = "ALDADOR is closing. Running processing is being completed …",
        ["Aktion"] = "Action", ["Allgemein"] = "General", ["Anzeigen"] = "Show", ["Archivieren"] = "Archive", ["Beenden"] = "Quit", ["Benutzer"] = "User",
        ["Bereich ziehen · Esc bricht ab"] = "Drag the area · Esc cancels", ["Bereitschaftsanzeige"] = "Standby display", ["Betrag erkannt, Bestätigung läuft …"] = "Amount recognised, confirming …",
        ["Betrag nicht sicher/stabil erkannt."] = "Amount not recognised reliably/stably.", ["Betrag stabil erkannt."] = "Amount recognised stably.", ["Betragsbereich jetzt auswählen."] = "Now select the amount area.",
        ["Betragsbereich wählen"] = "Select amount area", ["Betragsbereich ziehen · Esc bricht ab"] = "Drag the amount area · Esc cancels", ["Betragserkennung"] = "Amount recognition", ["Betrieb"] = "Operation",
        ["Bildschirmbereiche"] = "Screen areas", ["Bildschirmmitte"] = "Screen centre", ["Breite"] = "Width", ["BriraRix bereit."] = "BriraRix ready.", ["BriraRix meldet einen Fehler."] = "BriraRix reports an error.",
        ["BriraRix nicht erreichbar"] = "BriraRix not reachable", ["BriraRix nicht erreichbar."] = "BriraRix not reachable.", ["BriraRix verbunden"] = "BriraRix connected", ["BriraRix · Bezahlen"] = "BriraRix · Pay",
        ["BriraRix · Zahlung"] = "BriraRix · Payment", ["BriraRix-Button-Bereich wählen"] = "Select BriraRix button area", ["BriraRix-Button: Breite und Höhe müssen mindestens 1 Pixel betragen."] = "BriraRix button: width and height must be at least 1 pixel.",
        ["BriraRix-Button: X, Y, Breite und Höhe als ganze Zahlen eingeben."] = "BriraRix button: enter X, Y, width and height as whole numbers.", ["BriraRix-Weboberfläche öffnen"] = "Open BriraRix web interface",
        ["Demo"] = "Demo", ["Demo starten"] = "Start demo", ["Demo zuerst starten."] = "Start the demo first.", ["Demo-Betrag ungültig."] = "Invalid demo amount.", ["Demo-Fehler auflösen"] = "Resolve demo fault",
        ["Demo-Modus"] = "Demo mode", ["Demo-Modus nicht aktiv."] = "Demo mode not active.", ["Demo-Modus: Simulator, keine Verbindung nötig."] = "Demo mode: simulator, no connection needed.",
        ["Demo-Modus: keine Live-Ansicht des BriraRix."] = "Demo mode: no live view of the BriraRix.", ["Diagnosepaket exportieren"] = "Export diagnostics package", ["Einstellungen"] = "Settings",
        ["Einstellungen exportieren"] = "Export settings", ["Einstellungen importieren"] = "Import settings", ["Einstellungen speichern"] = "Save settings",
        ["Einstellungen geladen. Passwort eingeben und Einstellungen speichern. Bildschirmbereiche auf diesem PC prüfen."] = "Settings loaded. Enter the password and save the settings. Check the screen areas on this PC.",
        ["Erneut abgleichen"] = "Reconcile again", ["Geldeinwurf wird simuliert. Aktivierte Kassenaktionen führen echte Klicks aus."] = "Cash insertion is simulated. Enabled till actions perform real clicks.",
        ["Gespeicherte Lizenz auf diesem PC wirklich löschen? Ohne Lizenz ist nur Demo möglich. Eine laufende Zahlung kann abgeschlossen werden. Die Zuordnung auf dem Lizenzserver bleibt bestehen."] = "Really delete the stored licence on this PC? Without a licence only the demo is possible. A running payment can be completed. The assignment on the licence server remains.",
        ["Host"] = "Host", ["Höhe"] = "Height", ["In den Hintergrund"] = "To background", ["Info"] = "About", ["Installation fehlgeschlagen."] = "Installation failed.", ["Kasse manuell geprüft"] = "Till checked manually",
        ["Kassenaktionen"] = "Till actions", ["Kassenaktionen nach erfolgreicher Zahlung ausführen"] = "Run till actions after a successful payment", ["Kassenfenster für Kassenaktionen fehlt."] = "Till window for till actions is missing.",
        ["Kassenfenster und OCR-Bereich zuerst speichern."] = "Save the till window and OCR area first.", ["Kein Bereich gewählt"] = "No area selected", ["Kein Lizenzschlüssel gespeichert."] = "No licence key stored.",
        ["Kein OCR-Bereich gespeichert."] = "No OCR area stored.", ["Kein sicherer Betrag erkannt."] = "No reliable amount recognised.", ["Keine laufende Operation gemeldet."] = "No running operation reported.",
        ["Keine Lizenz. Nur Demo-Modus verfügbar."] = "No licence. Demo mode only.", ["Klick hinzufügen"] = "Add click", ["Klickposition in der Kassenanwendung auswählen · Esc bricht ab"] = "Select the click position in the till application · Esc cancels",
        ["Lanrivo BriraRix Vision"] = "Lanrivo BriraRix Vision", ["Links"] = "Left", ["Live-Ansicht nicht verfügbar (Grafikfehler). Die Zahlungsabwicklung läuft weiter."] = "Live view unavailable (graphics error). Payment processing continues.",
        ["Live-Ansicht wird geladen …"] = "Loading live view …", ["Lizenz"] = "Licence", ["Lizenz aktivieren"] = "Activate licence", ["Lizenz löschen"] = "Delete licence", ["Lizenz prüfen"] = "Check licence",
        ["Lizenz wird geprüft …"] = "Checking licence …", ["Lizenzschlüssel"] = "Licence key", ["Lizenzschlüssel eingeben"] = "Enter licence key", ["Lizenzserver nicht erreichbar oder Antwort ungültig."] = "Licence server not reachable or answer invalid.",
        ["Lizenzserver nicht geprüft."] = "Licence server not checked.", ["Lizenzserver prüfen"] = "Check licence server", ["Lizenzserver wird geprüft …"] = "Checking licence server …", ["Maximal fünf Aktionen."] = "At most five actions.",
        ["Maximalbetrag (€)"] = "Maximum amount (€)", ["Maximalbetrag als deutschen Betrag eingeben."] = "Enter the maximum amount in German format.", ["Menü / Einstellungen"] = "Menu / settings", ["Mindestens 4 × 4 Pixel auswählen."] = "Select at least 4 × 4 pixels.",
        ["Mindestkonfidenz"] = "Minimum confidence", ["Mit Windows starten"] = "Start with Windows", ["Nach Updates suchen"] = "Check for updates", ["Netzwerk umschalten"] = "Toggle network", ["Noch kein Validierungsbereich gespeichert"] = "No validation area stored yet",
        ["Noch keine Zahlungen gespeichert."] = "No payments stored yet.", ["Nur im Demo-Modus verfügbar."] = "Only available in demo mode.", ["OCR bereit."] = "OCR ready.", ["OCR testen"] = "Test OCR", ["Offenen Vorgang zuerst abschließen."] = "Finish the open transaction first.",
        ["Overlay: Aus"] = "Overlay: off", ["Overlay: Ein"] = "Overlay: on", ["Passwort"] = "Password", ["Pause hinzufügen"] = "Add pause", ["Port"] = "Port", ["Position"] = "Position", ["Position innerhalb des Kassenfensters auswählen."] = "Select a position inside the till window.",
        ["Position zurücksetzen"] = "Reset position", ["Protokoll"] = "Log", ["Protokollierung"] = "Logging", ["Rechts"] = "Right", ["Restbetrag einwerfen"] = "Insert remaining amount", ["Schließen"] = "Close",
        ["Schließen nach Abbruch (s)"] = "Close after cancel (s)", ["Schließen nach Erfolg (s)"] = "Close after success (s)", ["Simulation ohne Bargeld und ohne Kassenaktionen. Für Echtbetrieb Lizenz aktivieren."] = "Simulation without cash and without till actions. Activate a licence for real operation.",
        ["Simulator verbunden"] = "Simulator connected", ["Speicherung fehlgeschlagen. Keine weiteren Zahlungen ausführen; Datenordner prüfen."] = "Saving failed. Take no further payments; check the data folder.",
        ["Speicherung oder Aufnahme fehlgeschlagen. Vorheriger Bereich bleibt erhalten."] = "Saving or capture failed. The previous area is kept.", ["Standard: oben rechts · 160 × 52"] = "Default: top right · 160 × 52", ["Terminal-ID"] = "Terminal ID",
        ["Transparenz (%)"] = "Transparency (%)", ["Update herunterladen und installieren"] = "Download and install update", ["Update installiert. ALDADOR neu starten."] = "Update installed. Restart ALDADOR.", ["Updateserver nicht erreichbar."] = "Update server not reachable.",
        ["Validierungszone wählen"] = "Select validation zone", ["Validierungszone ziehen · Esc bricht ab"] = "Drag the validation zone · Esc cancels", ["Verbindung"] = "Connection", ["Verbindung testen"] = "Test connection",
        ["Verbindung wird geprüft …"] = "Checking connection …", ["Verlauf"] = "History", ["Vorgang ausgeführt."] = "Done.", ["Wechselgeldfehler"] = "Change fault", ["Windows-Zugangsdaten konnten nicht verarbeitet werden."] = "Windows credentials could not be processed.",
        ["Zahlungen"] = "Payments", ["Zahlungsfenster"] = "Payment window", ["Zertifikat des BriraRix vertrauen"] = "Trust the BriraRix certificate", ["5,00 € einwerfen"] = "Insert €5.00", ["Warten davor (ms)"] = "Wait before (ms)",
        ["Betrag muss größer als 0 sein."] = "The amount must be greater than 0.", ["Keine gültige Lizenz. Nur Demo-Modus verfügbar."] = "No valid licence. Demo mode only.", ["Laufenden Vorgang erst beenden, prüfen oder archivieren."] = "Finish, check or archive the running transaction first.",
        ["Bitte Geld einwerfen."] = "Please insert cash.", ["Betrag erreicht. Abschluss und Rückgeld abwarten."] = "Amount reached. Wait for completion and change.", ["Abbruch angefordert. Rückzahlung abwarten."] = "Cancel requested. Wait for the refund.",
        ["Abgebrochen – vollständige Rückzahlung bestätigt."] = "Cancelled – full refund confirmed.", ["Zahlung finanziell bestätigt. Verarbeitung wird quittiert."] = "Payment confirmed financially. Processing is being acknowledged.",
        ["BriraRix bereitet den Vorgang vor."] = "BriraRix is preparing the transaction.", ["Klärung erforderlich. Keine automatische Kassenbestätigung."] = "Check required. No automatic till confirmation.", ["Abschlussaktion gesendet."] = "Final action sent.",
        ["Wartet auf Einzahlung"] = "Waiting for cash", ["Geldausgabe"] = "Dispensing", ["Abbruch / Rückzahlung"] = "Cancel / refund", ["Klärung erforderlich"] = "Check required", ["Bezahlt"] = "Paid", ["Abgebrochen"] = "Cancelled",
        ["Fehlgeschlagen"] = "Failed", ["Erfolgreich"] = "Successful", ["Gestartet"] = "Started", ["Wird gestartet"] = "Starting", ["Start wird bestätigt"] = "Confirming start", ["Geräteabgleich erforderlich"] = "Device reconciliation required",
        ["Kassenabschluss läuft"] = "Till confirmation running", ["Bezahlt · Kassenabschluss prüfen"] = "Paid · check till confirmation",
        ["Lizenzprüfung läuft. Lizenz erst danach löschen."] = "Licence check running. Delete the licence afterwards.",
    };

    /// <summary>
    /// The fixed parts of texts built with values, longest first.
    /// </summary>
    private static readonly (string German, string English)[] Fragments = new (string, string)[]
    {
        ("Gespeichert: Bildschirmzone", "Saved: screen zone"), ("Gespeichert:", "Saved:"), ("Auswahl nicht gespeichert:", "Selection not saved:"), ("Kassenfenster erkannt:", "Till window detected:"),
        ("Layout geändert: übrige Klickpositionen prüfen.", "Layout changed: check the other click positions."), ("Einstellungen speichern.", "save the settings."), ("Seriennummer:", "Serial number:"), ("Gerät:", "Device:"),
        ("Datenordner:", "Data folder:"), ("Installations-ID:", "Installation ID:"), ("Letzte Serverprüfung:", "Last server check:"), ("Aktive BriraRix-Operation:", "Active BriraRix operation:"),
        ("Zahlungsabwicklung:", "Payment processing:"), ("Engine-Konfidenz", "engine confidence"), ("Kein Betrag", "No amount"), ("Eingezahlt:", "Inserted:"), ("Rückgeld:", "Change:"), ("Rückzahlung", "Refund"),
        ("Lizenz aktiv für BriraRix", "Licence active for BriraRix"), ("Lizenz abgelehnt:", "Licence refused:"), ("Gespeicherte Lizenz ungültig:", "Stored licence invalid:"), ("Verbindung erfolgreich · Seriennummer", "Connection successful · serial number"),
        ("Neue Version verfügbar:", "New version available:"), ("Diagnosepaket gespeichert:", "Diagnostics package saved:"), ("nicht lesbare Dateien.", "unreadable files."), ("WebView2 nicht verfügbar:", "WebView2 not available:"),
        ("Lizenz konnte nicht gelöscht werden:", "The licence could not be deleted:"),
    }.OrderByDescending(f => f.Item1.Length).ToArray();

    /// <summary>
    /// German text in the current language.
    /// </summary>
    public static string Translate(string text)
    {
        // German needs no lookup, so the current text is returned unchanged.
        if (Code == "de-DE" || text.Length == 0) return text;
        // A whole-text match wins over the fragment pass.
        if (English.TryGetValue(text, out var exact)) return exact;
        // Longest fragments go first so that "Gespeichert: Bildschirmzone" becomes "Saved: screen
        // zone" before the shorter "Gespeichert:" can turn it into "Saved: Bildschirmzone". For
        // "Eingezahlt: 5,00 € · Rückgeld: 0,00 €" the result is "Inserted: 5,00 € · Change: 0,00
        // €", with the values kept in German format.
        foreach (var (german, english) in Fragments) text = text.Replace(german, english, StringComparison.Ordinal);
        return text;
    }

    public static void Set(string code)
    {
        // Any code not in Codes, including null, falls back to German; switching to German
        // restores each recorded source text.
        Code = Codes.Contains(code) ? code : "de-DE";
        // Iterates over a copy, because Attach may add to the list while windows are being
        // updated.
        foreach (var reference in attached.ToArray())
            if (reference.TryGetTarget(out var window)) Apply(window);
    }

    public static void Attach(Window window)
    {
        // The window is translated at once, before the timer's next tick.
        attached.Add(new WeakReference<Window>(window));
        Apply(window);
        if (timer is not null) return;
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // While German is active the timer does nothing, because any text the program sets is
        // already German. In English it reapplies the language, so texts set later are translated
        // within about half a second.
        timer.Tick += (_, _) => { if (Code != "de-DE") Set(Code); };
        timer.Start();
    }

    /// <summary>
    /// Translates the texts of an element and everything inside it. Each text keeps its German
    /// source, so switching back restores it, and a text the program replaced is taken as new
    /// source.
    /// </summary>
    public static void Apply(DependencyObject root)
    {
        // Only the first matching case applies: a TextBlock's text, the header of a headered
        // control such as an Expander, or a window's title.
        switch (root)
        {
            case TextBlock block: Translate(block, TextBlock.TextProperty); break;
            case HeaderedContentControl headered: Translate(headered, HeaderedContentControl.HeaderProperty); break;
            case Window window: Translate(window, Window.TitleProperty); break;
        }
        // The string content of buttons, check boxes and similar controls is translated; a
        // window's content is skipped here.
        if (root is ContentControl content and not Window) Translate(content, ContentControl.ContentProperty);
        // Only tooltips that are plain strings are translated; tooltips holding elements are left
        // as they are.
        if (root is FrameworkElement { ToolTip: string }) Translate(root, FrameworkElement.ToolTipProperty);
        // Recurses into logical children; non-element children such as string content are filtered
        // out. A TextBox matches none of the cases above, so the log text in the history view is
        // never translated.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) Apply(child);
    }

    private static void Translate(DependencyObject element, DependencyProperty property)
    {
        // Non-string values, such as elements used as content, are left alone.
        if (element.GetValue(property) is not string current) return;
        var known = texts.GetOrCreateValue(element);
        // If the property still shows what was set last time, the stored German source is reused;
        // otherwise the program has replaced the text and the current value becomes the new
        // source. For example, a block showing "Cancel" from source "Abbrechen" returns to
        // "Abbrechen" in German, but once the program sets "Bezahlt", "Bezahlt" becomes the
        // source.
        var source = known.TryGetValue(property, out var entry) && entry.Shown == current ? entry.Source : current;
        var shown = Translate(source);
        known[property] = (source, shown);
        // Writing only on change avoids needless property updates on every timer tick.
        if (shown != current) element.SetValue(property, shown);
    }

    /// <summary>
    /// A small flag for the language at the index: black, red and gold for German; blue with a red
    /// cross on white for English.
    /// </summary>
    public static UIElement Flag(int index)
    {
        // The flag is a fixed 20 by 13 grid, and ClipToBounds keeps its children inside it.
        var flag = new Grid { Width = 20, Height = 13, Margin = new Thickness(0, 0, 8, 0), ClipToBounds = true };
        if (Codes[index] == "de-DE")
        {
            // Three rows of equal height, filled top to bottom in the order of the colours.
            var stripes = new UniformGrid { Rows = 3 };
            foreach (var color in new[] { Colors.Black, Color.FromRgb(221, 0, 0), Color.FromRgb(255, 206, 0) }) stripes.Children.Add(new Rectangle { Fill = new SolidColorBrush(color) });
            flag.Children.Add(stripes);
        }
        else
        {
            // The grid's children are drawn in order and centred. The white bars 5 and 6 units
            // wide come first and the red bars 3 wide go on top, leaving a white edge of 1 unit on
            // each side of the horizontal cross bar and 1.5 units on each side of the vertical
            // one.
            flag.Background = new SolidColorBrush(Color.FromRgb(1, 33, 105));
            flag.Children.Add(new Rectangle { Width = 20, Height = 5, Fill = Brushes.White });
            flag.Children.Add(new Rectangle { Width = 6, Height = 13, Fill = Brushes.White });
            flag.Children.Add(new Rectangle { Width = 20, Height = 3, Fill = new SolidColorBrush(Color.FromRgb(200, 16, 46)) });
            flag.Children.Add(new Rectangle { Width = 3, Height = 13, Fill = new SolidColorBrush(Color.FromRgb(200, 16, 46)) });
        }
        return flag;
    }
}
