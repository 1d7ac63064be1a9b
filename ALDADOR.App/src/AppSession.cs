using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ALDADOR.App.Windows;
using ALDADOR.Core;
using ALDADOR.Infrastructure;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace ALDADOR.App;

/// <summary>
/// Joins settings, licence, device, payments, OCR and the vendor's remote jobs for MainWindow.
/// A background loop polls an open payment every second, refreshes the connection, checks the
/// validation zone while detection is not paused and, while licensed, answers remote diagnostics
/// and update jobs. Updated is raised on the thread that created the session.
/// </summary>
public sealed class AppSession : IDisposable
{
    public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.80.0";
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly LicenseStorage licenseStorage;
    private readonly LicenseClient licenseClient = new();
    private readonly AuditLog audit;
    private readonly PosActions posActions;
    private readonly AmountStability stability = new();
    private readonly CancellationTokenSource stop = new();
    private readonly object mode = new();
    private readonly Task loop;
    private ScreenOcr? ocr;
    private string password;
    private (ConnectionSettings Connection, string Password)? deviceKey;

    public string Folder { get; }
    public string CertificateFile => Path.Combine(Folder, "brirarix-certificates.txt");
    public WindowsSettings Store { get; }
    public AppSettings ConfiguredSettings { get; private set; }
    public AppSettings Settings { get; private set; }
    public IBriraRix Device { get; private set; } = null!;
    public PaymentCoordinator Payments { get; private set; } = null!;
    public PosTarget? Target { get; set; }
    public bool DetectionPaused { get; set; }

    public LicenseState License { get; private set; }
    public bool RealLicensed => SerialNumber != "—" && License.Allows(SerialNumber);
    public string LicenseMessage { get; private set; } = "Keine Lizenz. Nur Demo-Modus verfügbar.";
    public bool LicenseBusy { get; private set; }
    public string LicenseSerial => License.Cache?.Serial ?? "—";
    public string LicenseChecked { get; private set; } = "—";
    public bool LicenseServerBusy { get; private set; }
    public bool LicenseServerAvailable { get; private set; }
    public string LicenseServerMessage { get; private set; } = "Lizenzserver nicht geprüft.";

    public bool ConnectionAvailable { get; private set; }
    public string ConnectionStatus { get; private set; } = "Verbindung wird geprüft …";
    public Brush ConnectionColor { get; private set; } = Brushes.Goldenrod;
    public string? ConnectionFailure { get; private set; }
    public string SerialNumber { get; private set; } = "—";
    public string? DeviceAlias { get; private set; }
    public string? ExecutingOperation { get; private set; }
    public string DeviceStatus { get; private set; } = "BriraRix";

    public OcrReading? Reading { get; private set; }
    public bool OcrStable { get; private set; }
    public string OcrStatus { get; private set; } = "OCR bereit.";
    public bool ValidationMatched { get; private set; }

    public event Action? Updated;
    /// <summary>
    /// Raised before each till click, the first one included.
    /// </summary>
    public event Action? BeforeActions;
    /// <summary>
    /// A request sent (true) or an answer received (false) with its round trip in milliseconds.
    /// </summary>
    public event Action<bool, double?>? ConnectionActivity;

    public AppSession(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        Store = new WindowsSettings(folder);
        ConfiguredSettings = Store.Load();
        password = Store.Password();
        audit = new AuditLog(folder, () => ConfiguredSettings.Logging);
        posActions = new PosActions(() => Settings!.CheckSoftwareWindow, () => Raise(BeforeActions, wait: true));
        licenseStorage = new LicenseStorage(folder);
        License = NewLicense();
        try
        {
            if (licenseStorage.Load() is { } cache)
                LicenseMessage = License.Accept(cache.Token, new LicenseRequest(cache.Key, License.InstallationId, cache.Serial, Environment.MachineName, Version, cache.Nonce))
                    ? $"Lizenz für BriraRix {cache.Serial} gespeichert." : "Gespeicherte Lizenz ungültig: " + License.RejectionReason;
        }
        catch (Exception error) when (error is InvalidDataException or IOException or JsonException) { LicenseMessage = error.Message; }
        Settings = RemoteJobs.Effective(ConfiguredSettings, RealLicensed, new FileJournal(Path.Combine(folder, "journal")).Load());
        UseDevice();
        Target = SelectTarget();
        loop = Task.Run(() => LoopAsync(stop.Token));
    }

    private LicenseState NewLicense() => new(licenseStorage.InstallationId(), LicenseVerifier.Production(), licenseStorage.Save);

    private void Raise(Action? handler, bool wait = false)
    {
        if (handler is null) return;
        if (context is null) handler();
        else if (wait) context.Send(_ => handler(), null);
        else context.Post(_ => handler(), null);
    }

    private void Changed() => Raise(Updated);

    /// <summary>
    /// Keeps the device while a payment is open or its connection is unchanged (a demo device
    /// stays the same instance); otherwise the device and the payment engine are made anew.
    /// </summary>
    private void UseDevice()
    {
        (ConnectionSettings, string)? wanted = Settings.Connection.Demo ? null : (Settings.Connection, password);
        if (Payments is not null && (Payments.HasPending || Payments.IsStarting || wanted == deviceKey)) return;
        var previous = Device;
        Device = wanted is null ? previous as DemoBriraRix ?? new DemoBriraRix(Path.Combine(Folder, "demo-brirarix.json")) : new BriraRixClient(Settings.Connection, password, certificateFile: CertificateFile);
        if (!ReferenceEquals(previous, Device)) (previous as IDisposable)?.Dispose();
        deviceKey = wanted;
        Payments = new PaymentCoordinator(Device, new FileJournal(Path.Combine(Folder, "journal")), audit, posActions, () => RealLicensed);
        Payments.Load();
        Payments.Changed += _ => Changed();
    }

    private void ApplyMode()
    {
        lock (mode)
        {
            Settings = RemoteJobs.Effective(ConfiguredSettings, RealLicensed, Payments.Current);
            UseDevice();
        }
        Changed();
    }

    public void Save(AppSettings settings, string password)
    {
        Store.Save(settings, password);
        // The licence is bound to the serial number, so another device is unknown until it is read;
        // its certificate is trusted anew.
        if (settings.Connection != ConfiguredSettings.Connection) { (SerialNumber, DeviceAlias) = ("—", null); File.Delete(CertificateFile); }
        ConfiguredSettings = settings;
        this.password = password;
        SetAutoStart(settings.AutoStart);
        ApplyMode();
    }

    public void SetLanguage(string language) => Save(ConfiguredSettings with { Language = language }, password);

    /// <summary>
    /// The HKCU Run entry starts this program with this data folder; turning it off removes only
    /// an entry that does so.
    /// </summary>
    private void SetAutoStart(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        var command = $"\"{Environment.ProcessPath}\" --data-dir \"{Folder}\"";
        if (enabled) run.SetValue("ALDADOR", command);
        else if (run.GetValue("ALDADOR") as string == command) run.DeleteValue("ALDADOR");
    }

    private PosTarget? SelectTarget()
    {
        var settings = ConfiguredSettings;
        if (settings.ProcessName.Length == 0) return Target;
        long? regionHandle = null;
        if (settings.ScreenOcrRegion is { } region)
            try { regionHandle = PosWindows.TargetAt(region).Handle; } catch (InvalidOperationException) { }
        return PosTargetSelection.Select(PosWindows.List(), settings.ProcessName, settings.WindowTitle, regionHandle, Target?.Handle);
    }

    private LicenseRequest LicenseRequestFor(string key, string serial) => new(key, License.InstallationId, serial, Environment.MachineName, Version, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));

    /// <summary>
    /// With a key it activates that key, otherwise it checks the stored one, for the serial number
    /// of the configured BriraRix.
    /// </summary>
    public async Task RefreshLicenseAsync(string? key = null)
    {
        LicenseBusy = true;
        Changed();
        try
        {
            var licenseKey = LicenseKeyFormat.Normalize(key ?? License.Cache?.Key ?? "");
            if (licenseKey.Length == 0) { LicenseMessage = "Kein Lizenzschlüssel gespeichert."; return; }
            if (ConfiguredSettings.Connection.Demo) { LicenseMessage = "Für die Lizenz zuerst die BriraRix-Verbindung einrichten (Seriennummer)."; return; }
            using (var client = new BriraRixClient(ConfiguredSettings.Connection, password, certificateFile: CertificateFile)) (SerialNumber, DeviceAlias) = await client.IdentityAsync(stop.Token);
            var request = LicenseRequestFor(licenseKey, SerialNumber);
            var token = key is null ? await licenseClient.CheckAsync(request, stop.Token) : await licenseClient.ActivateAsync(request, stop.Token);
            LicenseChecked = DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm");
            LicenseMessage = License.Accept(token, request) ? $"Lizenz aktiv für BriraRix {SerialNumber}." : "Lizenz abgelehnt: " + License.RejectionReason;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or BriraRixException or InvalidOperationException or IOException)
        {
            LicenseMessage = error is BriraRixException ? error.Message : "Lizenzserver nicht erreichbar oder Antwort ungültig.";
        }
        finally
        {
            LicenseBusy = false;
            ApplyMode();
        }
    }

    public async Task ProbeLicenseServerAsync()
    {
        LicenseServerBusy = true;
        Changed();
        var reachability = await licenseClient.ProbeAsync(stop.Token);
        (LicenseServerAvailable, LicenseServerMessage, LicenseServerBusy) = (reachability.Available, reachability.Message, false);
        Changed();
    }

    /// <summary>
    /// Deletes the stored licence; the installation id and the stored settings stay.
    /// </summary>
    public void DeleteLicense()
    {
        if (LicenseBusy) throw new InvalidOperationException("Lizenzprüfung läuft. Lizenz erst danach löschen.");
        try { licenseStorage.Delete(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { LicenseMessage = "Lizenz konnte nicht gelöscht werden: " + error.Message; throw; }
        License = NewLicense();
        LicenseMessage = "Keine Lizenz. Nur Demo-Modus verfügbar.";
        ApplyMode();
    }

    /// <summary>
    /// Queries the device in use: reachability, its running operation and its diagnosis, and for
    /// a real device its serial number.
    /// </summary>
    public async Task TestConnection()
    {
        var device = Device;
        var watch = Stopwatch.StartNew();
        Raise(() => ConnectionActivity?.Invoke(true, null));
        try
        {
            await device.TestAsync(stop.Token);
            ExecutingOperation = await device.ExecutingAsync(stop.Token);
            DeviceStatus = await device.DiagnosisAsync(stop.Token) ? "BriraRix meldet einen Fehler." : "BriraRix bereit.";
            if (device is BriraRixClient client) (SerialNumber, DeviceAlias) = await client.IdentityAsync(stop.Token);
            (ConnectionAvailable, ConnectionStatus, ConnectionColor, ConnectionFailure) = (true, Settings.Connection.Demo ? "Simulator verbunden" : "BriraRix verbunden", Brushes.LimeGreen, null);
            Raise(() => ConnectionActivity?.Invoke(false, watch.Elapsed.TotalMilliseconds));
        }
        catch (BriraRixException error)
        {
            (ConnectionAvailable, ConnectionStatus, ConnectionColor, ConnectionFailure) = (false, "BriraRix nicht erreichbar", Brushes.IndianRed, error.Message);
            (ExecutingOperation, DeviceStatus) = (null, "BriraRix nicht erreichbar.");
        }
        // The licence is bound to the configured BriraRix, so its serial number is read even while
        // the demo runs.
        if (device is not BriraRixClient && License.Cache is not null && !ConfiguredSettings.Connection.Demo)
            try
            {
                using var configured = new BriraRixClient(ConfiguredSettings.Connection, password, certificateFile: CertificateFile);
                (SerialNumber, DeviceAlias) = await configured.IdentityAsync(stop.Token);
            }
            catch (BriraRixException error) { ConnectionFailure = error.Message; }
        if (Settings != RemoteJobs.Effective(ConfiguredSettings, RealLicensed, Payments.Current)) ApplyMode();
        else Changed();
    }

    /// <summary>
    /// Tests the connection of the configured settings, whatever the licence allows.
    /// </summary>
    public async Task<string> TestConfiguredConnectionAsync()
    {
        if (ConfiguredSettings.Connection.Demo) return "Demo-Modus: Simulator, keine Verbindung nötig.";
        try
        {
            using var client = new BriraRixClient(ConfiguredSettings.Connection, password, certificateFile: CertificateFile);
            await client.TestAsync(stop.Token);
            (SerialNumber, DeviceAlias) = await client.IdentityAsync(stop.Token);
            ApplyMode();
            return $"Verbindung erfolgreich · Seriennummer {SerialNumber}";
        }
        catch (BriraRixException error) { return error.Message; }
    }

    private static byte[] CapturePng(PixelRegion region)
    {
        using var bitmap = VisualValidation.Capture(region);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return png.ToArray();
    }

    private void CheckValidation()
    {
        var settings = Settings;
        ValidationMatched = settings.ScreenValidationRegion is { } zone && settings.ValidationReference is { } reference && VisualValidation.Matches(VisualValidation.CaptureScreen(zone), reference);
    }

    /// <summary>
    /// One OCR read of the amount region (and a check of the validation zone). Failed readings
    /// and stable ones are kept for diagnostics.
    /// </summary>
    public async Task ReadOcr()
    {
        var settings = Settings;
        await Task.Run(CheckValidation);
        if (settings.ScreenOcrRegion is not { } region) { OcrStatus = "Kein OCR-Bereich gespeichert."; Changed(); return; }
        var png = await Task.Run(() => CapturePng(region));
        var reading = await Task.Run(() => (ocr ??= new ScreenOcr()).Recognize(png, settings.MaximumCents));
        Reading = reading;
        OcrStable = stability.Observe(reading.Cents, reading.Confidence, settings.MinimumConfidence, reading.At);
        var failed = reading.Cents is null || reading.Confidence < settings.MinimumConfidence;
        OcrStatus = OcrStable ? "Betrag stabil erkannt." : failed ? "Kein sicherer Betrag erkannt." : "Betrag erkannt, Bestätigung läuft …";
        if (failed || OcrStable)
        {
            var details = new OcrFailureDetails(reading.At, failed ? (reading.Cents is null ? "no_amount" : "low_confidence") : "accepted", reading.Text, reading.Confidence, reading.Cents, settings.MinimumConfidence, reading.Rejected, region, Version);
            try { OcrFailureStore.Save(Folder, png, details, accepted: !failed); } catch (IOException) { }
        }
        Changed();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset nextConnection = now, nextDiagnostics = now, nextUpdate = now;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (Payments.HasPending && !Payments.IsStarting) await Payments.PollAsync(ct);
            }
            catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested) { Changed(); }
            try
            {
                if (DateTimeOffset.UtcNow >= nextConnection)
                {
                    nextConnection = DateTimeOffset.UtcNow.AddSeconds(5);
                    Target = SelectTarget();
                    await TestConnection();
                }
                if (!DetectionPaused) { var matched = ValidationMatched; CheckValidation(); if (matched != ValidationMatched) Changed(); }
                if (RealLicensed && License.Cache is { } cache && ConnectionAvailable)
                {
                    if (DateTimeOffset.UtcNow >= nextDiagnostics)
                    {
                        using var client = new RemoteDiagnosticsClient();
                        nextDiagnostics = DateTimeOffset.UtcNow.AddSeconds(await RemoteJobs.DiagnosticsAsync(client, new DiagnosticPackageStore(Folder), Folder, LicenseRequestFor(cache.Key, cache.Serial), ConfiguredSettings.Logging, Version, ct));
                    }
                    if (DateTimeOffset.UtcNow >= nextUpdate)
                    {
                        using var client = new RemoteUpdateClient();
                        using var download = new AppUpdateDownload();
                        nextUpdate = DateTimeOffset.UtcNow.AddSeconds(await RemoteJobs.UpdateAsync(client, LicenseRequestFor(cache.Key, cache.Serial), Version,
                            () => AppUpdates.CheckAsync(false), release => download.DownloadAsync(release, false, Path.Combine(Folder, "updates"), null, ct), InstallAsync, ct));
                    }
                }
            }
            catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                nextDiagnostics = nextUpdate = DateTimeOffset.UtcNow.AddMinutes(5);
            }
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Runs the downloaded installer and waits for it; true when it succeeded.
    /// </summary>
    public static async Task<bool> InstallAsync(string msi)
    {
        using var installer = Process.Start(new ProcessStartInfo("msiexec.exe", $"/i \"{msi}\" /passive /norestart") { UseShellExecute = false })!;
        await installer.WaitForExitAsync();
        return installer.ExitCode == 0;
    }

    public async Task StopAsync()
    {
        stop.Cancel();
        try { await loop; } catch (OperationCanceledException) { }
        finally { await Payments.StopAsync(); }
    }

    public void Dispose()
    {
        stop.Cancel();
        (Device as IDisposable)?.Dispose();
        licenseClient.Dispose();
        ocr?.Dispose();
    }
}
