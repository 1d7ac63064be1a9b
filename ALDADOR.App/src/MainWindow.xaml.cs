/*
 * Main settings window of the app, which also owns the tray icon, the payment window, the idle
 * overlay and the floating cash button. It keeps all of them in step with AppSession: the session
 * raises Updated, and Update repaints every control and child window from session state. Each user
 * command goes through Run, which sets commandBusy and pauses detection so that only one command
 * runs at a time and screen picks are not disturbed. Closing or minimizing only sends the window
 * to the background. Quit is the only way out: it waits for a running command, stops the session
 * and disposes everything. RenderPreview and RenderLivePreview drive the window through scripted
 * checks and write PASS or FAIL files.
 */
using ALDADOR.Core;
using ALDADOR.Infrastructure;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ALDADOR.App.Windows;
using WinForms = System.Windows.Forms;
using DrawingIcon = System.Drawing.Icon;

namespace ALDADOR.App;
public partial class MainWindow : Window
{
    private readonly AppSession session;
    private readonly PaymentWindow payment;
    private readonly IdleWindow idle;
    private readonly BriraRixLiveView liveView;
    private readonly WinForms.NotifyIcon tray;
    private readonly DrawingIcon trayIcon;
    /// <summary>
    /// Form-side copies of the screen OCR zone, validation zone and button zone. Populate fills
    /// them, the pickers update them, and SaveSettings writes them back.
    /// </summary>
    private PixelRegion? region, validationRegion, buttonRegion;
    /// <summary>
    /// Image captured from validationRegion when that zone was picked. PickValidation always
    /// replaces it together with the region, so the two stay paired.
    /// </summary>
    private byte[]? validationReference;
    /// <summary>
    /// Kept in the same order as ActionRows.Children. SaveSettings reads Value() from each editor
    /// in this order, and AddEditor caps the count at five.
    /// </summary>
    private readonly List<ActionEditor> actionEditors = [];
    private readonly BriraRixButtonWindow cashButton;
    /// <summary>
    /// Window found by the last click-position pick. SaveSettings takes the process name, title,
    /// size and DPI from it, or keeps the old values while it is null. Importing settings resets
    /// it.
    /// </summary>
    private PosTarget? selected;
    /// <summary>
    /// quitting is set only late in Quit, so the Closing handler lets a close through only then.
    /// commandBusy gates Run and the action pickers. openingMenu stops OpenSettings from
    /// re-entering itself.
    /// </summary>
    private bool overlayEnabled = true, quitting, commandBusy, openingMenu;
    /// <summary>
    /// Backup loaded from a file but not yet saved. SaveSettings uses it as the base and clears it
    /// only after a successful save.
    /// </summary>
    private SettingsBackup? importedSettings;
    /// <summary>
    /// Time of the last received response, null until the first one arrives; shown in the activity
    /// tooltip together with lastResponseMs.
    /// </summary>
    private DateTimeOffset? lastResponse;
    private double lastResponseMs;
    /// <summary>
    /// Blinks still owed to the activity LED, capped at two. pulsingActivity marks that a blink
    /// loop is already running.
    /// </summary>
    private int pendingActivityPulses;
    private bool pulsingActivity;
    /// <summary>
    /// Set at the start of Quit. From then on the menu will not reopen and the overlay and cash
    /// button stay hidden.
    /// </summary>
    private bool shutdownRequested;
    public MainWindow(AppSession session)
    {
        // The language handler can fire during InitializeComponent, before session is assigned.
        // This is why ChangeLanguage and RevealLicenseKeyChanged check for a null session.
        InitializeComponent();
        this.session = session;
        payment = new PaymentWindow(session);
        // The idle overlay gets OpenSettings as its callback, so it can bring the menu back.
        idle = new IdleWindow(OpenSettings);
        // A click on the floating cash button takes the same path as the pay button, with this
        // window as sender.
        cashButton = new BriraRixButtonWindow(() => PayOcr(this, new RoutedEventArgs()));
        liveView = new BriraRixLiveView(session);
        LiveScreenHost.Content = liveView;
        var history = new HistoryView(session.Folder);
        HistoryHost.Content = history;
        AboutHost.Content = new AboutView(history);
        // The resource stream is closed once the icon is built. The icon is scaled to the system
        // small-icon size and kept in a field so Quit can dispose it.
        using (var iconStream = typeof(MainWindow).Assembly.GetManifestResourceStream("ALDADOR.TrayIcon")!)
            trayIcon = new DrawingIcon(iconStream, WinForms.SystemInformation.SmallIconSize);
        tray = new WinForms.NotifyIcon { Icon = trayIcon, Visible = true, Text = "Lanrivo BriraRix Vision" };
        // Tray events come from WinForms, so Dispatcher.Invoke moves the work onto the WPF
        // dispatcher. Only a left click opens the menu; a right click shows the context menu set
        // below.
        tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) Dispatcher.Invoke(OpenSettings); };
        var trayMenu = new WinForms.ContextMenuStrip();
        trayMenu.Items.Add("Menü / Einstellungen", null, (_, _) => Dispatcher.Invoke(OpenSettings));
        trayMenu.Items.Add("Zahlungsfenster", null, (_, _) => Dispatcher.Invoke(TogglePaymentWindow));
        trayMenu.Items.Add("Beenden", null, (_, _) => Dispatcher.Invoke(Quit));
        tray.ContextMenuStrip = trayMenu;
        // Each connection event makes the activity LED blink through ShowConnectionActivity.
        session.ConnectionActivity += ShowConnectionActivity;
        ActivityStrip.ToolTip = new ToolTip { Background = new SolidColorBrush(Color.FromRgb(20, 31, 49)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(53, 73, 99)), FontFamily = new("Consolas"), Padding = new(10), Content = "BriraRix · LAN" };
        ToolTipService.SetInitialShowDelay(ActivityStrip, 400);
        // The tooltip text is built each time it opens, so it shows current values rather than the
        // state at construction. Its lines are the endpoint (or LOCAL in demo), the mode, the
        // round trip time, the receive time and, when a failure is recorded, an ERR line.
        ActivityStrip.ToolTipOpening += (_, _) =>
        {
            var connection = session.Settings.Connection;
            var mode = connection.Demo ? "DEMO · SIMULIERT" : "HTTPS · " + (session.ConnectionAvailable ? "ONLINE" : "OFFLINE");
            var rtt = lastResponse is null ? "—" : $"{lastResponseMs:0} ms";
            var rx = lastResponse?.ToLocalTime().ToString("HH:mm:ss") ?? "—";
            ((ToolTip)ActivityStrip.ToolTip).Content = $"{(connection.Demo ? "LOCAL" : connection.Host + ":" + connection.Port)}\n{mode}\nRTT   {rtt}\nRX    {rx}" + (session.ConnectionFailure is null ? "" : "\nERR   " + session.ConnectionFailure);
        };
        // Updated repaints the window. BeforeActions hides the window before clicks are sent to
        // the POS window, so the clicks land there and not on this menu.
        session.Updated += Update;
        session.BeforeActions += PreparePosActions;
        // The X button only cancels the close and goes to the background, until Quit has set
        // quitting.
        Closing += (_, e) => { if (!quitting) { e.Cancel = true; EnterBackground(); } };
        // Minimizing also goes to the background. EnterBackground resets WindowState to Normal, so
        // the next Show does not reopen a minimized window.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) EnterBackground(); };
        // Indices are sorted by display name with a German, case-insensitive comparer. Sorting
        // indices rather than names keeps the code, the name and the flag of each entry aligned.
        foreach (var language in Enumerable.Range(0, UiLanguage.Codes.Length).OrderBy(i => UiLanguage.Names[i], StringComparer.Create(CultureInfo.GetCultureInfo("de-DE"), true)))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            row.Children.Add(UiLanguage.Flag(language));
            row.Children.Add(new TextBlock { Text = UiLanguage.Names[language], Foreground = new SolidColorBrush(Color.FromRgb(240, 245, 250)), VerticalAlignment = VerticalAlignment.Center });
            LanguageInput.Items.Add(new ComboBoxItem { Tag = UiLanguage.Codes[language], Content = row });
        }
        // A stored code that is not in the list shows as de-DE in the combo box. The next line
        // still passes the stored code as it is to UiLanguage.Set.
        LanguageInput.SelectedValue = UiLanguage.Codes.Contains(session.Settings.Language) ? session.Settings.Language : "de-DE";
        UiLanguage.Set(session.Settings.Language);
        UiLanguage.Attach(this);
        UiLanguage.Attach(payment);
        UiLanguage.Attach(idle);
        // Populate must run before Update, so the form fields hold the saved settings before the
        // status texts are drawn.
        Populate();
        Update();
    }
    private void ChangeLanguage(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events that fire before session exists, and items without a string tag.
        if (session is null || LanguageInput.SelectedItem is not ComboBoxItem { Tag: string language }) return;
        try
        {
            // The language is saved first and the UI switched after that. When saving throws an IO
            // or access error, the footer shows it and the UI keeps its current language.
            session.SetLanguage(language);
            UiLanguage.Set(language);
            // A pending import gets the new language too, so the later SaveSettings, which uses
            // the import as its base, does not put the old language back.
            if (importedSettings is not null) importedSettings = importedSettings with { Settings = importedSettings.Settings with { Language = language } };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Footer.Text = error.Message; }
    }
    public void ShowOverlay()
    {
        overlayEnabled = true;
        Update();
    }
    /// <summary>
    /// Returns what the live view reports. RenderLivePreview expects false for an unrelated error
    /// and true for a COMException.
    /// </summary>
    public bool HandleLiveGraphicsFailure(Exception error) => liveView.HandleGraphicsFailure(error);
    /// <summary>
    /// The payment window is switched to pass-through and this menu is hidden, so queued POS clicks
    /// reach the POS window. RenderPreview checks that the payment window stays visible through
    /// this.
    /// </summary>
    private void PreparePosActions() { payment.SetActionPassthrough(true); Hide(); }
    /// <summary>
    /// The idle overlay is shown only while the overlay is on, no command is running and no
    /// shutdown is under way. Run therefore hides it for the whole length of a command.
    /// </summary>
    private void RefreshOverlay()
    {
        OverlayButton.Content = overlayEnabled ? "Overlay: Ein" : "Overlay: Aus";
        if (overlayEnabled && !commandBusy && !shutdownRequested)
        {
            if (!idle.IsVisible) idle.Show();
        }
        else
        {
            idle.Hide();
        }
    }
    private void ToggleOverlay(object sender, RoutedEventArgs e) { overlayEnabled = !overlayEnabled; Update(); }
    /// <summary>
    /// Going to the background always turns the overlay back on, even after the user switched it
    /// off. RenderPreview relies on this after minimize and close.
    /// </summary>
    private void EnterBackground()
    {
        Hide();
        ShowInTaskbar = false;
        WindowState = WindowState.Normal;
        ShowOverlay();
    }
    public void OpenSettings()
    {
        // The re-entrancy flag matters because Show, Activate and Focus can raise events that call
        // back into this method.
        if (openingMenu || quitting || shutdownRequested) return;
        openingMenu = true;
        try
        {
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            if (!IsVisible) Show();
            // Setting Topmost to true and then to false brings the window to the front without
            // leaving it always on top. RenderPreview checks that Topmost is false afterwards.
            Topmost = true;
            Activate();
            Topmost = false;
            Focus();
        }
        finally { openingMenu = false; }
    }
    /// <summary>
    /// Fills every form field from an imported backup, or else from the saved settings, and
    /// rebuilds the action editors. Nothing is saved here; the values reach storage only through
    /// SaveSettings.
    /// </summary>
    private void Populate(AppSettings? imported = null)
    {
        var s = imported ?? session.ConfiguredSettings;
        // The editor list and the visual rows are cleared together, so AddEditor's limit of five
        // counts only the rows shown.
        actionEditors.Clear();
        ActionRows.Children.Clear();
        // The enum value is used directly as the combo index, so the item order must match
        // PaymentWindowPosition. SaveSettings casts the index back the same way.
        PaymentPositionInput.SelectedIndex = (int)s.PaymentPosition;
        TransparencyInput.Text = s.PaymentTransparencyPercent.ToString();
        TrustCertificateInput.IsChecked = s.Connection.TrustBriraRixCertificate;
        SuccessCloseInput.Text = s.SuccessCloseSeconds.ToString();
        CancelCloseInput.Text = s.CancelCloseSeconds.ToString();
        DemoMode.IsChecked = s.Connection.Demo; HostInput.Text = s.Connection.Host; PortInput.Text = s.Connection.Port.ToString();
        // An imported backup brings no password, so the field is left empty for the user to fill
        // in. Otherwise the stored password is loaded.
        UserInput.Text = s.Connection.User; PasswordInput.Password = imported is null ? session.Store.Password() : "";
        TerminalInput.Text = s.Connection.TerminalId;
        // Cents are shown as a German amount, for example 12345 becomes "123,45".
        MaximumInput.Text = (s.MaximumCents / 100m).ToString("F2", CultureInfo.GetCultureInfo("de-DE"));
        ConfidenceInput.Text = s.MinimumConfidence.ToString("F2", CultureInfo.GetCultureInfo("de-DE"));
        // The idle checkbox is always ticked, and SaveSettings always writes IdleOverlay as true.
        AutoStartInput.IsChecked = s.AutoStart; IdleInput.IsChecked = true; LoggingInput.IsChecked = s.Logging;
        ActionsEnabled.IsChecked = s.ActionsEnabled;
        region = s.ScreenOcrRegion;
        validationRegion = s.ScreenValidationRegion;
        validationReference = s.ValidationReference;
        buttonRegion = s.BriraRixButtonRegion; DataPath.Text = "Datenordner: " + session.Folder;
        PopulateButtonFields();
        foreach (var action in s.Actions) AddEditor(action);
        TargetText.Text = validationRegion is null ? "Noch kein Validierungsbereich gespeichert" : $"Gespeichert: X={validationRegion.X} · Y={validationRegion.Y} · {validationRegion.Width} × {validationRegion.Height} px";
        ButtonRegionText.Text = buttonRegion is null ? "Standard: oben rechts · 160 × 52" : $"Gespeichert: X={buttonRegion.X} · Y={buttonRegion.Y} · {buttonRegion.Width} × {buttonRegion.Height} px";
        RegionText.Text = region is null ? "Kein Bereich gewählt" : $"X={region.X} · Y={region.Y} · {region.Width} × {region.Height} px";
    }
    /// <summary>
    /// Invariant culture lets negative values such as -1200 round-trip through ReadButtonFields. A
    /// null region leaves all four fields empty.
    /// </summary>
    private void PopulateButtonFields()
    {
        ButtonXInput.Text = buttonRegion?.X.ToString(CultureInfo.InvariantCulture) ?? "";
        ButtonYInput.Text = buttonRegion?.Y.ToString(CultureInfo.InvariantCulture) ?? "";
        ButtonWidthInput.Text = buttonRegion?.Width.ToString(CultureInfo.InvariantCulture) ?? "";
        ButtonHeightInput.Text = buttonRegion?.Height.ToString(CultureInfo.InvariantCulture) ?? "";
    }
    /// <summary>
    /// Turns the four button fields back into a region. The four values are checked only for being
    /// integers, with no range check, so negative positions and 1 × 1 sizes are accepted.
    /// </summary>
    private PixelRegion? ReadButtonFields()
    {
        string[] values = [ButtonXInput.Text, ButtonYInput.Text, ButtonWidthInput.Text, ButtonHeightInput.Text];
        // All four fields blank means "use the default placement", shown as top right 160 × 52.
        // Only some fields blank fails to parse and throws below.
        if (values.All(string.IsNullOrWhiteSpace)) return null;
        int[] numbers = new int[4];
        for (var index = 0; index < 4; index++)
        {
            if (!int.TryParse(values[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[index]))
                throw new InvalidOperationException("BriraRix-Button: X, Y, Breite und Höhe als ganze Zahlen eingeben.");
        }
        return new PixelRegion(numbers[0], numbers[1], numbers[2], numbers[3]);
    }
    /// <summary>
    /// Handles activity events from the session. sent is false for a received response, which also
    /// records the time and the round trip (null counts as 0). While a loop is already running, new
    /// events only add to the pulse count, capped at 2. Example: three quick events make one loop
    /// that blinks three times; a fourth arriving while two are still queued is dropped.
    /// </summary>
    private async void ShowConnectionActivity(bool sent, double? milliseconds)
    {
        if (!sent)
        {
            lastResponse = DateTimeOffset.UtcNow;
            lastResponseMs = milliseconds ?? 0;
        }
        pendingActivityPulses = Math.Min(2, pendingActivityPulses + 1);
        if (pulsingActivity) return;
        pulsingActivity = true;
        try
        {
            while (pendingActivityPulses > 0 && !shutdownRequested)
            {
                pendingActivityPulses--;
                ActivityLed.Fill = Brushes.Gold;
                // One pulse lasts 90 ms lit and 80 ms dark, 170 ms in all.
                await Task.Delay(90);
                ActivityLed.Fill = new SolidColorBrush(Color.FromRgb(66, 59, 32));
                await Task.Delay(80);
            }
        }
        finally
        {
            pulsingActivity = false;
            ActivityLed.Fill = new SolidColorBrush(Color.FromRgb(66, 59, 32));
        }
    }
    /// <summary>
    /// Repaints everything from session state. It runs on session.Updated and after each command,
    /// and it passes the new state on to the cash button, the payment window, the idle overlay and
    /// the live view before refreshing the overlay.
    /// </summary>
    private void Update()
    {
        var current = session.Payments.Current; var pending = session.Payments.HasPending;
        var demo = session.Settings.Connection.Demo;
        ModeText.Text = demo ? "DEMO · 0.80" : "BRIRARIX · 0.80";
        DemoPanel.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
        LicenseStatus.Text = session.LicenseBusy ? "Lizenz wird geprüft …" : session.LicenseMessage;
        LicenseStatus.Foreground = session.RealLicensed ? Brushes.Turquoise : Brushes.Goldenrod;
        UpdateSavedLicenseKey();
        LicenseServerStatus.Text = session.LicenseServerBusy ? "Lizenzserver wird geprüft …" : session.LicenseServerMessage;
        LicenseServerStatus.Foreground = session.LicenseServerAvailable ? Brushes.Turquoise : Brushes.Goldenrod;
        ProbeLicenseServerButton.IsEnabled = !session.LicenseServerBusy;
        DemoHint.Text = session.RealLicensed ? "Geldeinwurf wird simuliert. Aktivierte Kassenaktionen führen echte Klicks aus." : "Simulation ohne Bargeld und ohne Kassenaktionen. Für Echtbetrieb Lizenz aktivieren.";
        LicenseDetails.Text = $"BriraRix: {session.LicenseSerial} · PC: {Environment.MachineName}\nInstallations-ID: {session.License.InstallationId} · Letzte Serverprüfung: {session.LicenseChecked}";
        ActivateLicenseButton.IsEnabled = !session.LicenseBusy && !commandBusy;
        // A license check needs a cached license, so the button stays disabled when none exists.
        CheckLicenseButton.IsEnabled = !session.LicenseBusy && !commandBusy && session.License.Cache is not null;
        DeleteLicenseButton.IsEnabled = !session.LicenseBusy && !commandBusy;
        LinkLed.Fill = session.ConnectionAvailable ? Brushes.LimeGreen : new SolidColorBrush(Color.FromRgb(35, 59, 44));
        DisconnectedSlash.Visibility = session.ConnectionAvailable ? Visibility.Collapsed : Visibility.Visible;
        ConnectionText.Text = session.ConnectionStatus;
        ConnectionText.Foreground = session.ConnectionColor;
        // A reading adds a second line with the amount, or "Kein Betrag", and the confidence as a
        // percentage, so 0.96 shows as 96 %.
        OcrText.Text = session.OcrStatus + (session.Reading is { } ocr ? $"\n{(ocr.Cents.HasValue ? AmountValidator.Format(ocr.Cents.Value) : "Kein Betrag")} · Engine-Konfidenz {ocr.Confidence:P0}" : "");
        OcrTestResult.Text = OcrText.Text;
        // Saving is blocked while a payment is pending, so settings cannot change under a running
        // payment.
        SaveButton.IsEnabled = !pending && !commandBusy;
        AmountText.Text = session.DeviceStatus;
        AmountText.Foreground = session.ConnectionColor;
        PaymentStatus.Text = session.ConnectionStatus;
        DetailsText.Text = session.ExecutingOperation is { } activeOperation ? "Aktive BriraRix-Operation: " + activeOperation : "Keine laufende Operation gemeldet.";
        // current is dereferenced only when HasPending is true.
        if (pending) DetailsText.Text += "\nZahlungsabwicklung: " + current!.Message;
        // The cash button is shown only while the overlay is on, the screen validation matches, no
        // payment is pending, no command is running and no shutdown is under way. OCR stability
        // and the saved button region are passed along for drawing.
        cashButton.Update(overlayEnabled && session.ValidationMatched && !pending && !commandBusy && !shutdownRequested, session.OcrStable, session.Settings.BriraRixButtonRegion);
        payment.Update();
        idle.Update(session.ConnectionColor, (demo ? "Demo · " : "") + session.ConnectionStatus);
        SerialText.Text = "Seriennummer: " + session.SerialNumber + (string.IsNullOrEmpty(session.DeviceAlias) || session.DeviceAlias == session.SerialNumber ? "" : " · Gerät: " + session.DeviceAlias);
        // The live view refresh is not awaited, so Update returns without waiting for it.
        _ = liveView.RefreshAsync();
        RefreshOverlay();
    }
    /// <summary>
    /// Runs one command at a time. A click while another command runs is ignored without a message.
    /// Detection is paused for the whole command, and the finally block always clears both flags
    /// and repaints.
    /// </summary>
    private async Task Run(Func<Task> action, bool revealErrors = false)
    {
        if (commandBusy) return;
        commandBusy = true; session.DetectionPaused = true; Update();
        // The footer reports success whenever the action returns, including when a dialog or pick
        // was cancelled.
        try { await action(); Footer.Text = "Vorgang ausgeführt."; }
        catch (Exception error) when (error is InvalidOperationException or BriraRixException or FormatException or OverflowException or IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            // Storage errors tell the user to stop taking payments and check the data folder.
            // Cryptographic errors get a message about Windows credentials. All other caught
            // errors show their own message.
            Footer.Text = error is IOException or UnauthorizedAccessException
                ? "Speicherung fehlgeschlagen. Keine weiteren Zahlungen ausführen; Datenordner prüfen."
                : error is System.Security.Cryptography.CryptographicException
                    ? "Windows-Zugangsdaten konnten nicht verarbeitet werden."
                    : error.Message;
            // With revealErrors, the user is shown the open payment if there is one, and otherwise
            // the menu.
            if (revealErrors)
            {
                if (session.Payments.HasPending) payment.Present();
                else OpenSettings();
            }
        }
        finally { commandBusy = false; session.DetectionPaused = false; Update(); }
    }

    /// <summary>
    /// Builds the new settings from the form on top of the old ones with a with-expression, so
    /// fields the form does not show are kept. Parse failures of port, confidence or the
    /// whole-number fields throw FormatException or OverflowException, which Run shows in the
    /// footer.
    /// </summary>
    private async void SaveSettings(object sender, RoutedEventArgs e) => await Run(() =>
    {
        // The maximum must parse as a German amount no larger than 100_000_000 cents.
        if (!AmountValidator.TryParse(MaximumInput.Text, 100_000_000, out var maximum)) throw new InvalidOperationException("Maximalbetrag als deutschen Betrag eingeben.");
        // A pending import is the base when there is one; otherwise the saved settings are.
        var old = importedSettings?.Settings ?? session.ConfiguredSettings;
        var settings = old with
        {
            Connection = new(HostInput.Text.Trim(), int.Parse(PortInput.Text), UserInput.Text.Trim(), TerminalInput.Text.Trim(), DemoMode.IsChecked == true) { TrustBriraRixCertificate = TrustCertificateInput.IsChecked == true },
            ProcessName = selected?.ProcessName ?? old.ProcessName,
            WindowTitle = selected?.Title ?? old.WindowTitle,
            ScreenValidationRegion = validationRegion,
            ValidationRegion = null,
            ValidationReference = validationReference,
            BriraRixButtonRegion = ReadButtonFields(),
            ScreenOcrRegion = region,
            OcrRegion = null,
            CalibrationWidth = selected?.Width ?? old.CalibrationWidth,
            CalibrationHeight = selected?.Height ?? old.CalibrationHeight,
            CalibrationDpi = selected?.Dpi ?? old.CalibrationDpi,
            MaximumCents = maximum,
            MinimumConfidence = float.Parse(ConfidenceInput.Text, CultureInfo.GetCultureInfo("de-DE")),
            ActionsEnabled = ActionsEnabled.IsChecked == true,
            Actions = [.. actionEditors.Select(x => x.Value())],
            PaymentPosition = (PaymentWindowPosition)PaymentPositionInput.SelectedIndex,
            PaymentTransparencyPercent = int.Parse(TransparencyInput.Text),
            SuccessCloseSeconds = int.Parse(SuccessCloseInput.Text),
            CancelCloseSeconds = int.Parse(CancelCloseInput.Text),
            AutoStart = AutoStartInput.IsChecked == true,
            IdleOverlay = true,
            Logging = LoggingInput.IsChecked == true
        };
        // The password is handed to the session on its own, apart from the settings record.
        session.Save(settings, PasswordInput.Password);
        buttonRegion = settings.BriraRixButtonRegion;
        PopulateButtonFields();
        ButtonRegionText.Text = buttonRegion is null ? "Standard: oben rechts · 160 × 52" : $"Gespeichert: X={buttonRegion.X} · Y={buttonRegion.Y} · {buttonRegion.Width} × {buttonRegion.Height} px";
        // session.Target is overwritten even when selected is null, which clears any target from
        // before. The combo box is synced back with the same de-DE fallback used in the
        // constructor.
        session.Target = selected; UiLanguage.Set(settings.Language); LanguageInput.SelectedValue = UiLanguage.Codes.Contains(settings.Language) ? settings.Language : "de-DE";
        // The imported payment-window position is applied only after a successful save. If Save
        // throws, the import stays pending and the user can try again.
        if (importedSettings is not null) { payment.ImportPosition(importedSettings.PaymentPosition); importedSettings = null; }
        return Task.CompletedTask;
    }, false);

    /// <summary>
    /// Exports the saved settings, not unsaved form edits, together with the stored payment-window
    /// position.
    /// </summary>
    private async void ExportSettings(object sender, RoutedEventArgs e) => await Run(() =>
    {
        var dialog = new SaveFileDialog { Filter = "ALDADOR-Einstellungen (*.json)|*.json", FileName = "ALDADOR-Einstellungen.json" };
        if (dialog.ShowDialog(this) == true) SettingsTransfer.Export(dialog.FileName, session.ConfiguredSettings, AtomicJson.Load<PixelRegion>(Path.Combine(session.Folder, "payment-position.json")));
        return Task.CompletedTask;
    });
    /// <summary>
    /// Loads a backup into the form only. Nothing is saved until SaveSettings, and clearing
    /// selected keeps the backup's calibration values.
    /// </summary>
    private async void ImportSettings(object sender, RoutedEventArgs e) => await Run(() =>
    {
        var dialog = new OpenFileDialog { Filter = "ALDADOR-Einstellungen (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        var backup = SettingsTransfer.Import(dialog.FileName);
        importedSettings = backup;
        selected = null;
        Populate(backup.Settings);
        TestResult.Text = "Einstellungen geladen. Passwort eingeben und Einstellungen speichern. Bildschirmbereiche auf diesem PC prüfen.";
        return Task.CompletedTask;
    });

    private async void TestConnection(object sender, RoutedEventArgs e) => await Run(async () => { TestResult.Text = await session.TestConfiguredConnectionAsync(); });
    /// <summary>
    /// Picks the validation zone on screen and saves it right away, based on the saved settings
    /// rather than the form. It refuses while a payment is pending.
    /// </summary>
    private async void PickValidation(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (session.Payments.HasPending) throw new InvalidOperationException("Offenen Vorgang zuerst abschließen.");
        // All app windows are hidden so they are neither picked nor captured. The 300 ms delay
        // gives them time to disappear first.
        Hide();
        idle.Hide();
        cashButton.Hide();
        try
        {
            await Task.Delay(300);
            var picked = await Selection.PickAsync(acceptWholeScreen: true, "Validierungszone ziehen · Esc bricht ab");
            // Escape returns null. The finally block still reopens the menu.
            if (picked is null) return;
            if (picked.Width < 4 || picked.Height < 4) throw new InvalidOperationException("Mindestens 4 × 4 Pixel auswählen.");
            // This second delay lets the selection overlay vanish before the reference image is
            // captured.
            await Task.Delay(250);
            var reference = VisualValidation.CaptureScreen(picked);
            // A new validation zone also clears the OCR zone. The status line then asks the user
            // to pick the amount area again.
            session.Save(session.ConfiguredSettings with { ScreenValidationRegion = picked, ValidationRegion = null, ValidationReference = reference, ScreenOcrRegion = null, OcrRegion = null }, session.Store.Password());
            validationRegion = picked;
            validationReference = reference;
            region = null;
            TargetText.Text = $"Gespeichert: Bildschirmzone X={picked.X} · Y={picked.Y} · {picked.Width} × {picked.Height} px";
            RegionText.Text = "Betragsbereich jetzt auswählen.";
        }
        catch (Exception error)
        {
            // The user sees why nothing was saved, and the rethrow still lets Run fill in the
            // footer.
            TargetText.Text = "Auswahl nicht gespeichert: " + (error is InvalidOperationException ? error.Message : "Speicherung oder Aufnahme fehlgeschlagen. Vorheriger Bereich bleibt erhalten.");
            throw;
        }
        finally { OpenSettings(); }
    });
    /// <summary>
    /// Same hide, pick and reopen sequence as the validation pick, but any size of at least 1 × 1
    /// is accepted and no image is captured.
    /// </summary>
    private async void PickButton(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (session.Payments.HasPending) throw new InvalidOperationException("Offenen Vorgang zuerst abschließen.");
        Hide();
        idle.Hide();
        cashButton.Hide();
        try
        {
            await Task.Delay(300);
            var picked = await Selection.PickAsync(acceptWholeScreen: true, "Bereich ziehen · Esc bricht ab");
            if (picked is null) return;
            if (picked.Width < 1 || picked.Height < 1) throw new InvalidOperationException("BriraRix-Button: Breite und Höhe müssen mindestens 1 Pixel betragen.");
            session.Save(session.ConfiguredSettings with { BriraRixButtonRegion = picked }, session.Store.Password());
            buttonRegion = picked;
            PopulateButtonFields();
            ButtonRegionText.Text = $"Gespeichert: X={picked.X} · Y={picked.Y} · {picked.Width} × {picked.Height} px";
        }
        finally { OpenSettings(); }
    });
    /// <summary>
    /// Picks the OCR amount zone after a longer 400 ms delay, with the picker's default options,
    /// and saves it right away.
    /// </summary>
    private async void PickOcr(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (session.Payments.HasPending) throw new InvalidOperationException("Offenen Vorgang zuerst abschließen.");
        Hide();
        idle.Hide();
        cashButton.Hide();
        try
        {
            await Task.Delay(400);
            var picked = await Selection.PickAsync();
            if (picked is null) return;
            if (picked.Width < 4 || picked.Height < 4) throw new InvalidOperationException("Mindestens 4 × 4 Pixel auswählen.");
            session.Save(session.ConfiguredSettings with { ScreenOcrRegion = picked, OcrRegion = null }, session.Store.Password()); region = picked;
            RegionText.Text = $"Gespeichert: Bildschirmzone X={region.X} · Y={region.Y} · {region.Width} × {region.Height} px";
        }
        finally { OpenSettings(); }
    });
    private async void TestOcr(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await CaptureStable();
        OpenSettings();
    });
    /// <summary>
    /// Needs a saved OCR zone, so zones that are only in the form do not count. With reopen (the
    /// OCR test) it always reads three times, 550 ms apart. Without reopen (paying) it starts after
    /// 50 ms and stops at the first stable reading, so the worst case is 50 ms plus three reads and
    /// two 550 ms pauses.
    /// </summary>
    private async Task CaptureStable(bool reopen = true)
    {
        if (session.Settings.ScreenOcrRegion is null) throw new InvalidOperationException("Kassenfenster und OCR-Bereich zuerst speichern.");
        Hide();
        idle.Hide();
        cashButton.Hide();
        await Task.Delay(reopen ? 300 : 50);
        try
        {
            const int stableCaptures = 3;
            for (var index = 0; index < stableCaptures; index++)
            {
                await session.ReadOcr();
                if (!reopen && session.OcrStable) break;
                if (index < stableCaptures - 1) await Task.Delay(550);
            }
        }
        finally { if (reopen) OpenSettings(); }
    }
    private async void PayOcr(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // A second pay request while one is pending just brings the open payment to the front.
        if (session.Payments.HasPending) { payment.Present(); return; }
        await CaptureStable(reopen: false);
        var reading = session.Reading;
        // The reading must be stable, must hold an amount and must be at most 2 seconds old. For
        // example, a reading taken 2.5 s ago is rejected.
        if (!session.OcrStable || reading?.Cents is not { } cents || DateTimeOffset.UtcNow - reading.At > TimeSpan.FromSeconds(2)) throw new InvalidOperationException("Betrag nicht sicher/stabil erkannt.");
        PosTarget? target = null;
        if (session.Settings.ActionsEnabled)
        {
            // Uses the stored target, or else the one listed window whose process matches. More
            // than one match makes SingleOrDefault throw InvalidOperationException, which Run
            // reports.
            target = session.Target ?? PosWindows.List().SingleOrDefault(w => w.ProcessName == session.Settings.ProcessName) ?? throw new InvalidOperationException("Kassenfenster für Kassenaktionen fehlt.");
            PosWindows.Validate(target);
        }
        try { await session.Payments.StartAsync(cents, session.Settings, target, ocrConfidence: reading.Confidence); }
        finally { if (session.Payments.HasPending) payment.Present(); }
    }, revealErrors: true);
    /// <summary>
    /// Starts a payment for a typed amount in demo mode, limited by the configured maximum, and
    /// resolves the POS target the same way as PayOcr.
    /// </summary>
    private async void StartDemo(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (!session.Settings.Connection.Demo) throw new InvalidOperationException("Demo-Modus nicht aktiv.");
        if (!AmountValidator.TryParse(DemoAmount.Text, session.Settings.MaximumCents, out var cents)) throw new InvalidOperationException("Demo-Betrag ungültig.");
        PosTarget? target = null;
        if (session.Settings.ActionsEnabled)
        {
            target = session.Target ?? PosWindows.List().SingleOrDefault(w => w.ProcessName == session.Settings.ProcessName) ?? throw new InvalidOperationException("Kassenfenster für Kassenaktionen fehlt.");
            PosWindows.Validate(target);
        }
        await session.Payments.StartAsync(cents, session.Settings, target);
        payment.Present();
    });
    /// <summary>
    /// Demo-only commands get the simulated device here, and anywhere else they fail with a
    /// message.
    /// </summary>
    private DemoBriraRix Demo() => session.Device as DemoBriraRix ?? throw new InvalidOperationException("Nur im Demo-Modus verfügbar.");
    /// <summary>
    /// Each simulated insert is followed by a poll, so the payment state picks up the new money.
    /// </summary>
    private async void InsertFive(object sender, RoutedEventArgs e) => await Run(async () => { Demo().Insert(500); await session.Payments.PollAsync(); });
    /// <summary>
    /// Inserts what is still owed, at least 1 cent. For example, with 1250 due and 500 already in,
    /// it inserts 750.
    /// </summary>
    private async void InsertExact(object sender, RoutedEventArgs e) => await Run(async () => { var payment = session.Payments.Current ?? throw new InvalidOperationException("Demo zuerst starten."); Demo().Insert(Math.Max(1, payment.AmountCents - (payment.Snapshot?.TotalIn ?? 0))); await session.Payments.PollAsync(); });
    private async void DemoError(object sender, RoutedEventArgs e) => await Run(async () => { Demo().FailChange(); await session.Payments.PollAsync(); });
    /// <summary>
    /// Switches the simulated device offline or online and then queries the connection again, so
    /// the status texts update.
    /// </summary>
    private async void ToggleNetwork(object sender, RoutedEventArgs e) => await Run(async () => { var device = Demo(); device.Offline = !device.Offline; await session.TestConnection(); });

    private void ShowPayment(object sender, RoutedEventArgs e) => TogglePaymentWindow();
    private async void ResetPaymentPosition(object sender, RoutedEventArgs e) => await Run(() => { payment.ResetPosition(); return Task.CompletedTask; });
    private void TogglePaymentWindow()
    {
        if (payment.IsVisible) payment.Hide();
        else payment.Present();
    }
    private void OpenBriraRixWeb(object sender, RoutedEventArgs e) => liveView.OpenWebsite();
    private void GoBackground(object sender, RoutedEventArgs e) => EnterBackground();
    private void QuitProgram(object sender, RoutedEventArgs e) => Quit();
    /// <summary>
    /// New actions start with zero values. A click position is set later through the editor's pick
    /// callback.
    /// </summary>
    private void AddClick(object sender, RoutedEventArgs e) => AddEditor(new PosAction(ActionKind.Click, 0, 0, 0));
    private void AddDelay(object sender, RoutedEventArgs e) => AddEditor(new PosAction(ActionKind.Delay, 0, 0, 0));
    /// <summary>
    /// Adds a row of at most five. The pick callback has its own busy gate rather than Run and
    /// returns null when busy or cancelled.
    /// </summary>
    private void AddEditor(PosAction action)
    {
        if (actionEditors.Count >= 5) { Footer.Text = "Maximal fünf Aktionen."; return; }
        var editor = new ActionEditor(action, async () =>
        {
            if (commandBusy) return null;
            commandBusy = true;
            session.DetectionPaused = true;
            // The payment window is hidden as well, but shown again afterwards only if it was
            // visible before.
            var paymentWasVisible = payment.IsVisible;
            Hide(); idle.Hide(); cashButton.Hide(); payment.Hide();
            try
            {
                await Task.Delay(300);
                var picked = await Selection.PickAsync(acceptWholeScreen: false, "Klickposition in der Kassenanwendung auswählen · Esc bricht ab");
                if (picked is null) return null;
                await Task.Delay(150);
                // The screen point is turned into coordinates inside the client area of the window
                // under it. It must fall in 0 ≤ x < Width and 0 ≤ y < Height; on an 800-pixel-wide
                // window, x = 800 is rejected.
                var target = PosWindows.TargetAt(picked);
                var point = new PosWindows.Point(picked.X, picked.Y);
                if (!PosWindows.ScreenToClient(target.Handle, ref point) || point.X < 0 || point.Y < 0 || point.X >= target.Width || point.Y >= target.Height)
                    throw new InvalidOperationException("Position innerhalb des Kassenfensters auswählen.");
                // Flags a layout change when the window's process, size or DPI differs from the
                // saved calibration, or when it is a different window from the last pick. In that
                // case the other stored positions may no longer fit.
                var changed = target.ProcessName != session.Settings.ProcessName || target.Width != session.Settings.CalibrationWidth || target.Height != session.Settings.CalibrationHeight || target.Dpi != session.Settings.CalibrationDpi || selected is not null && selected.Handle != target.Handle;
                selected = target;
                // While a payment is pending, the session keeps the window it started with.
                if (!session.Payments.HasPending) session.Target = target;
                Footer.Text = $"Kassenfenster erkannt: {target.Title}{(changed ? " · Layout geändert: übrige Klickpositionen prüfen." : "")} · Einstellungen speichern.";
                return point;
            }
            finally
            {
                commandBusy = false;
                session.DetectionPaused = false;
                OpenSettings();
                if (paymentWasVisible) payment.Show();
                Update();
            }
        });
        // Removal takes the editor out of both the list and the panel, so saved actions match the
        // rows shown.
        editor.RemoveRequested += () => { actionEditors.Remove(editor); ActionRows.Children.Remove(editor); };
        actionEditors.Add(editor); ActionRows.Children.Add(editor);
    }
    /// <summary>
    /// Shuts down in order. New shutdown requests are ignored, input is disabled, and the method
    /// waits in 50 ms steps until a running command finishes. Only then does it stop the session
    /// and release the live view, the tray icon, the idle window and the session before ending the
    /// application.
    /// </summary>
    private async void Quit()
    {
        if (shutdownRequested) return;
        shutdownRequested = true;
        IsEnabled = false;
        payment.PrepareShutdown();
        cashButton.Hide();
        Footer.Text = "ALDADOR wird beendet. Laufende Verarbeitung wird abgeschlossen …";
        while (commandBusy) await Task.Delay(50);
        await session.StopAsync();
        // quitting is set only after the session has stopped, so any close during shutdown now
        // passes the Closing handler.
        quitting = true;
        liveView.Dispose();
        tray.Dispose();
        trayIcon.Dispose();
        idle.Close();
        session.Dispose();
        Application.Current.Shutdown();
    }
    /// <summary>
    /// Queued at ApplicationIdle so it runs after startup layout. It waits up to 40 × 500 ms (20 s)
    /// for the live view, saves a PNG, and checks that the live view survives hiding and showing.
    /// It then checks that only a COMException counts as a graphics failure and that the fallback
    /// lasts through a menu reopen. The result goes to live-test.txt, and it always ends in Quit.
    /// </summary>
    public void RenderLivePreview(string folder)
    {
        Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                await session.TestConnection();
                for (var attempt = 0; attempt < 40 && !liveView.IsLiveReady; attempt++) await Task.Delay(500);
                await Task.Delay(2000);
                await liveView.SavePreviewAsync(Path.Combine(folder, "brirarix-live.png"));
                Hide();
                await Task.Delay(100);
                if (!liveView.IsLiveReady) throw new InvalidOperationException("Hidden live view was unnecessarily destroyed.");
                Show();
                for (var attempt = 0; attempt < 40 && !liveView.IsLiveReady; attempt++) await Task.Delay(500);
                if (!liveView.IsLiveReady) throw new InvalidOperationException("Live view did not resume.");
                if (HandleLiveGraphicsFailure(new InvalidOperationException("unrelated"))) throw new InvalidOperationException("Unrelated error was swallowed.");
                if (!HandleLiveGraphicsFailure(new System.Runtime.InteropServices.COMException("Simulated D3D failure"))) throw new InvalidOperationException("Graphics failure not handled.");
                await Task.Delay(200);
                Hide();
                Show();
                await liveView.RefreshAsync();
                await session.TestConnection();
                if (!liveView.GraphicsUnavailable || liveView.IsLiveReady || !IsVisible) throw new InvalidOperationException("Graphics fallback did not survive menu reopen.");
                File.WriteAllText(Path.Combine(folder, "live-test.txt"), "PASS BriraRix identity: " + session.SerialNumber + "; live loaded and resumed; injected D3D failure isolated; menu reopened and device status queried; unrelated error not swallowed; no transaction commands sent.");
            }
            catch (Exception e)
            {
                // Only the exception type name is written on failure.
                File.WriteAllText(Path.Combine(folder, "live-test.txt"), "FAIL " + e.GetType().Name);
            }
            finally { Quit(); }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Scripted walk through the UI in demo mode, writing screenshots and a PASS or FAIL line to
    /// ui-smoke.txt. It changes saved settings along the way and restores them, and it always ends
    /// in Quit.
    /// </summary>
    public void RenderPreview(string folder)
    {
        Dispatcher.BeginInvoke(async () =>
        {
            // Renders a window at its current size at 96 DPI into a PNG file in folder.
            void Capture(Window w, string name)
            {
                w.UpdateLayout();
                var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)w.ActualWidth, (int)w.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(w);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                Directory.CreateDirectory(folder);
                using var file = File.Create(Path.Combine(folder, name));
                encoder.Save(file);
            }
            try
            {
                await Task.Delay(400);
                UpdateLayout();
                var device = session.Device;
                var maximum = MaximumInput.Text;
                // Each language is chosen through the combo box, which saves it through
                // ChangeLanguage. The check confirms that it was stored, that the device object
                // and the maximum field are unchanged, and that the save button is translated.
                foreach (var language in UiLanguage.Codes.Select((code, index) => (code, index)))
                {
                    LanguageInput.SelectedValue = language.code;
                    await Task.Delay(50);
                    UiLanguage.Apply(this);
                    if (session.Store.Load().Language != language.code || !ReferenceEquals(device, session.Device) || MaximumInput.Text != maximum)
                        throw new InvalidOperationException("Language persistence or isolation failed.");
                    if (!Equals(SaveButton.Content, UiLanguage.Translate("Einstellungen speichern")))
                        throw new InvalidOperationException("Language switch failed: " + UiLanguage.Code);
                    Tabs.SelectedIndex = 1;
                    UpdateLayout();
                    Capture(this, $"language-{UiLanguage.Code}.png");
                }
                LanguageInput.SelectedValue = "de-DE";
                UiLanguage.Apply(this);
                Tabs.SelectedIndex = 0;
                // Stops before any settings are written unless the saved configuration is in demo
                // mode.
                if (!session.ConfiguredSettings.Connection.Demo) throw new InvalidOperationException("Vorschau nur im isolierten Demo-Modus.");
                // A validation zone is placed over this window's own pixels and captured at once,
                // so a read with no POS target must match. The original settings are saved back
                // afterwards.
                var topLeft = PointToScreen(new Point(50, 140));
                var button = new PixelRegion((int)topLeft.X, (int)topLeft.Y, 80, 30);
                var settings = session.ConfiguredSettings;
                var reference = VisualValidation.CaptureScreen(button);
                session.Save(settings with { ScreenValidationRegion = button, ValidationReference = reference }, "");
                session.Target = null;
                await session.ReadOcr();
                if (!session.ValidationMatched) throw new InvalidOperationException("Screen validation unexpectedly requires a POS window.");
                session.Save(settings, "");
                Capture(this, "aldador-settings.png");
                Capture(idle, "aldador-idle.png");
                cashButton.Update(true, true, new PixelRegion(100, 100, 480, 100));
                await Task.Delay(80);
                Capture(cashButton, "aldador-brirarix-button.png");
                cashButton.Hide();
                // Off-screen positions and an oversized area must be applied exactly. The button
                // window's real rectangle must equal each region, with no clamping to the screen.
                PixelRegion[] buttonBounds = [new(-1200, -700, 17, 9), new(-10000, -10000, 1, 1), new(-10000, -10000, 2200, 1200)];
                foreach (var bounds in buttonBounds)
                {
                    File.AppendAllText(Path.Combine(folder, "button-bounds.txt"), $"Testing {bounds}{Environment.NewLine}");
                    cashButton.Update(true, true, bounds);
                    await Task.Delay(40);
                    if (!PosWindows.GetWindowRect(new System.Windows.Interop.WindowInteropHelper(cashButton).Handle, out var raw)
                        || raw.Left != bounds.X || raw.Top != bounds.Y || raw.Right - raw.Left != bounds.Width || raw.Bottom - raw.Top != bounds.Height)
                        throw new InvalidOperationException($"BriraRix button bounds were restricted: {bounds} -> {raw.Left},{raw.Top},{raw.Right - raw.Left},{raw.Bottom - raw.Top}");
                }
                cashButton.Update(true, true, new PixelRegion(100, 100, 48, 16));
                await Task.Delay(40);
                Capture(cashButton, "aldador-brirarix-button-small.png");
                cashButton.Hide();
                // Manual field values must round-trip through ReadButtonFields and storage as
                // -1200, -700, 1 × 1.
                ButtonXInput.Text = "-1200";
                ButtonYInput.Text = "-700";
                ButtonWidthInput.Text = "1";
                ButtonHeightInput.Text = "1";
                var manual = ReadButtonFields();
                session.Save(session.ConfiguredSettings with { BriraRixButtonRegion = manual }, "");
                if (session.Store.Load().BriraRixButtonRegion != new PixelRegion(-1200, -700, 1, 1)) throw new InvalidOperationException("BriraRix button settings did not roundtrip");
                session.Save(settings, "");
                Populate();
                for (var i = 1; i < Tabs.Items.Count; i++)
                {
                    Tabs.SelectedIndex = i;
                    await Task.Delay(30);
                    Capture(this, $"aldador-settings-{i}.png");
                }
                Tabs.SelectedIndex = 0;
                // A minimized payment window must come back as Normal, visible and with usable
                // bounds.
                payment.WindowState = WindowState.Minimized;
                payment.Present();
                if (payment.WindowState != WindowState.Normal || !payment.IsVisible || !payment.HasUsableBounds())
                    throw new InvalidOperationException("Zahlungsfenster wird nicht in sichtbarer Größe wiederhergestellt.");
                payment.SavePosition();
                var positionFile = Path.Combine(session.Folder, "payment-position.json");
                if (AtomicJson.Load<PixelRegion>(positionFile) is null) throw new InvalidOperationException("Fensterposition nicht gespeichert.");
                // A stored position far off screen must still open on screen, and ResetPosition
                // must delete the file.
                AtomicJson.Save(positionFile, new PixelRegion(-100000, -100000, 380, 422));
                var restored = new PaymentWindow(session);
                restored.Present();
                if (!restored.HasUsableBounds()) throw new InvalidOperationException("Gespeicherte Position liegt außerhalb des Bildschirms.");
                restored.ResetPosition();
                restored.Hide();
                if (File.Exists(positionFile)) throw new InvalidOperationException("Position nicht zurückgesetzt.");
                payment.ResetPosition();
                payment.Hide();
                TogglePaymentWindow();
                if (!payment.IsVisible) throw new InvalidOperationException("Zahlungsfenster öffnet nicht.");
                TogglePaymentWindow();
                Update();
                if (payment.IsVisible) throw new InvalidOperationException("Zahlungsfenster bleibt nach zweitem Klick sichtbar.");
                // With the overlay off, Update must hide both the idle overlay and the cash
                // button. EnterBackground must then turn the overlay on again.
                cashButton.Update(true, true, new PixelRegion(100, 100, 480, 100));
                ToggleOverlay(this, new RoutedEventArgs());
                Update();
                if (idle.IsVisible || cashButton.IsVisible) throw new InvalidOperationException("Overlay-Aus wird nicht beibehalten.");
                EnterBackground();
                if (IsVisible || ShowInTaskbar || !idle.IsVisible) throw new InvalidOperationException("Hintergrundmodus fehlerhaft.");
                // Twenty rounds of double OpenSettings must each leave the window visible, active
                // and not topmost.
                for (var i = 0; i < 20; i++) { OpenSettings(); OpenSettings(); await Task.Delay(20); if (!IsVisible || !IsActive || Topmost) throw new InvalidOperationException("Menüaktivierung fehlerhaft."); EnterBackground(); }
                OpenSettings();
                ToggleOverlay(this, new RoutedEventArgs());
                WindowState = WindowState.Minimized;
                await Task.Delay(100);
                if (IsVisible || ShowInTaskbar || !idle.IsVisible) throw new InvalidOperationException("Minimieren blendet Menü nicht aus.");
                OpenSettings();
                ToggleOverlay(this, new RoutedEventArgs());
                Close();
                if (IsVisible || ShowInTaskbar || !idle.IsVisible) throw new InvalidOperationException("X aktiviert Overlay nicht.");
                OpenSettings();
                // A 1250-cent payment with a 500-cent insert must show TotalIn as 500.
                await session.Payments.StartAsync(1250, session.Settings, ocrConfidence: .96f);
                payment.Show();
                payment.Update();
                await Task.Delay(100);
                Capture(payment, "aldador-payment.png");
                await payment.InsertDemoAsync(500);
                var partial = session.Payments.Current;
                if (partial?.Snapshot?.TotalIn != 500) throw new InvalidOperationException("Demo-Einwurf aus Zahlungsfenster fehlt.");
                Capture(payment, "aldador-payment-partial.png");
                // Watches for the payment window hiding, both during PreparePosActions and during
                // completion. The finished payment must be Dispensing with the success view, and
                // must close on its own within 5.5 s.
                var hiddenDuringTransition = false;
                DependencyPropertyChangedEventHandler visibleChanged = (_, _) => { if (!payment.IsVisible) hiddenDuringTransition = true; };
                payment.IsVisibleChanged += visibleChanged;
                PreparePosActions();
                if (!payment.IsVisible) throw new InvalidOperationException("Kassenaktionen blenden das Zahlungsfenster aus.");
                await payment.InsertDemoAsync();
                Capture(payment, "aldador-payment-success.png");
                payment.IsVisibleChanged -= visibleChanged;
                if (hiddenDuringTransition) throw new InvalidOperationException("Erfolgsübergang blendet Fenster aus.");
                if (session.Payments.Current?.State is not PaymentState.Dispensing) throw new InvalidOperationException("Demo-Abschluss fehlgeschlagen.");
                if (!payment.IsSuccessPresentation) throw new InvalidOperationException("Grüne Erfolgsanzeige fehlt.");
                await Task.Delay(5500);
                if (payment.IsVisible || session.Payments.HasPending) throw new InvalidOperationException("Automatischer Abschluss fehlt.");
                // Cancelling after 500 cents were inserted must show the refund view with TotalOut
                // at -500 and close within 5.5 s.
                await session.Payments.StartAsync(1250, session.Settings);
                payment.Show();
                hiddenDuringTransition = false;
                payment.IsVisibleChanged += visibleChanged;
                Demo().Insert(500);
                await session.Payments.PollAsync();
                await payment.RequestCancel();
                payment.IsVisibleChanged -= visibleChanged;
                if (hiddenDuringTransition) throw new InvalidOperationException("Abbruchübergang blendet Fenster aus.");
                if (!payment.IsCancelPresentation || session.Payments.Current?.Snapshot?.TotalOut != -500)
                    throw new InvalidOperationException("Rückzahlung nicht bestätigt.");
                Capture(payment, "aldador-payment-cancelled.png");
                await Task.Delay(5500);
                if (payment.IsVisible || session.Payments.HasPending) throw new InvalidOperationException("Abbruchfenster bleibt offen.");
                // Cancelling with nothing inserted must close within 200 ms.
                await session.Payments.StartAsync(1250, session.Settings);
                payment.Show();
                await payment.RequestCancel();
                await Task.Delay(200);
                if (payment.IsVisible || session.Payments.HasPending) throw new InvalidOperationException("Leerer Abbruch schließt nicht sofort.");
                Tabs.SelectedIndex = 2;
                await Task.Delay(100);
                // The history tab is rendered with every expander opened.
                if (HistoryHost.Content is HistoryView historyView)
                {
                    await historyView.RefreshAsync();
                    foreach (var expander in historyView.Children.OfType<System.Windows.Controls.Expander>()) expander.IsExpanded = true;
                    UpdateLayout();
                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)historyView.ActualWidth, (int)historyView.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(historyView);
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    using var f = File.Create(Path.Combine(folder, "aldador-history.png")); enc.Save(f);
                }
                File.WriteAllText(Path.Combine(folder, "ui-smoke.txt"), "PASS settings, success auto-close, orange refund 500 cents and delayed close, zero-deposit immediate close");
                // A last payment is started and its LocalId written out, then Quit runs while that
                // payment is still pending.
                await session.Payments.StartAsync(1250, session.Settings);
                File.WriteAllText(Path.Combine(folder, "shutdown-id.txt"), session.Payments.Current!.LocalId);
                Quit();
            }
            catch (Exception e)
            {
                File.WriteAllText(Path.Combine(folder, "ui-smoke.txt"), "FAIL " + e);
                Quit();
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Not run through Run, so commandBusy and detection stay as they are.
    /// </summary>
    private async void ActivateLicense(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LicenseKeyInput.Text))
        {
            LicenseStatus.Text = "Lizenzschlüssel eingeben";
            return;
        }
        await session.RefreshLicenseAsync(LicenseKeyInput.Text);
        // The input is cleared only when the refresh produced a real license whose cached key
        // equals the normalized input, so a rejected key stays for correction.
        if (session.RealLicensed && session.License.Cache?.Key == LicenseKeyFormat.Normalize(LicenseKeyInput.Text)) LicenseKeyInput.Clear();
    }
    private void UpdateSavedLicenseKey()
    {
        var key = session.License.Cache?.Key;
        SavedLicenseKeyPanel.Visibility = key is null ? Visibility.Collapsed : Visibility.Visible;
        // The masked form shows a fixed prefix plus the last 8 characters; a key shorter than 8 is
        // shown in full after the prefix.
        SavedLicenseKey.Text = key is null ? "" : RevealLicenseKey.IsChecked == true ? key : "ALDADOR-••••••••-••••••••-••••••••-" + key.Substring(Math.Max(0, key.Length - 8));
    }
    private void RevealLicenseKeyChanged(object sender, RoutedEventArgs e) { if (session is not null) UpdateSavedLicenseKey(); }
    private async void CheckLicense(object sender, RoutedEventArgs e) => await session.RefreshLicenseAsync();
    private void DeleteLicense(object sender, RoutedEventArgs e)
    {
        // Asks first, with No as the default answer.
        if (MessageBox.Show(this, UiLanguage.Translate("Gespeicherte Lizenz auf diesem PC wirklich löschen? Ohne Lizenz ist nur Demo möglich. Eine laufende Zahlung kann abgeschlossen werden. Die Zuordnung auf dem Lizenzserver bleibt bestehen."), UiLanguage.Translate("Lizenz löschen"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            session.DeleteLicense();
            LicenseKeyInput.Clear();
            RevealLicenseKey.IsChecked = false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { Footer.Text = session.LicenseBusy ? error.Message : session.LicenseMessage; }
    }
    private async void ProbeLicenseServer(object sender, RoutedEventArgs e) => await session.ProbeLicenseServerAsync();
}
