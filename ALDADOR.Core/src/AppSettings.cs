/*
 * Holds the application's configuration as an immutable record whose init-only properties carry
 * defaults, so a partly filled object still has usable values. Validate checks the whole object
 * and throws InvalidOperationException with a German message at the first rule that fails,
 * returning nothing on success. Several rules tie fields together: pixel regions must fit the
 * calibrated window size, validation regions need a reference of fixed length, and enabling
 * actions needs a non-empty action list.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
namespace ALDADOR.Core;

public sealed record AppSettings
{
    public bool NegativeAmountsAsRefunds { get; init; }
    public int Version { get; init; } = 1;
    public float? OcrConfidence { get; init; }
    public ConnectionSettings Connection { get; init; } = new("", 443, "", "ALDADOR-01", true);
    public string ProcessName { get; init; } = "";
    public string WindowTitle { get; init; } = "";
    public PixelRegion? ScreenValidationRegion { get; init; }
    public PixelRegion? ScreenOcrRegion { get; init; }
    public PixelRegion? OcrRegion { get; init; }
    public PixelRegion? ValidationRegion { get; init; }
    public byte[]? ValidationReference { get; init; }
    public PixelRegion? BriraRixButtonRegion { get; init; }
    public int CalibrationWidth { get; init; }
    public int CalibrationHeight { get; init; }
    public uint CalibrationDpi { get; init; }
    public long MaximumCents { get; init; } = 1_000_000;
    public float MinimumConfidence { get; init; } = 0.90f;
    public bool ActionsEnabled { get; init; }
    public bool CheckSoftwareWindow { get; init; } = true;
    public bool ShowPaymentDuringActions { get; init; } = true;
    public PosAction[] Actions { get; init; } = [];
    public bool AutoStart { get; init; }
    public bool IdleOverlay { get; init; } = true;
    public int PaymentTransparencyPercent { get; init; } = 25;
    public PaymentWindowPosition PaymentPosition { get; init; } = PaymentWindowPosition.Right;
    public int SuccessCloseSeconds { get; init; } = 5;
    public int CancelCloseSeconds { get; init; } = 5;
    public bool Logging { get; init; } = true;
    public string Language { get; init; } = "de-DE";
    /// <summary>
    /// Checks run in order and only the first failing one is reported, so a config with several
    /// faults shows one message at a time.
    /// </summary>
    public void Validate()
    {
        if (!Enum.IsDefined(PaymentPosition)) throw new InvalidOperationException("Ungültige Zahlungsfenster-Position.");
        // Only the size of these screen regions is checked, not their position; null regions are
        // skipped.
        if (new[] { ScreenValidationRegion, ScreenOcrRegion }.Any(r => r is not null && (r.Width < 4 || r.Height < 4))) throw new InvalidOperationException("Bildschirmbereich muss mindestens 4 × 4 Pixel groß sein.");
        // The reference must hold exactly 32 × 36 = 1152 bytes; a null reference also fails, since
        // the null-conditional comparison yields not-equal.
        if (ScreenValidationRegion is not null && ValidationReference?.Length != 32 * 36) throw new InvalidOperationException("Validierungsreferenz fehlt.");
        if (PaymentTransparencyPercent is < 0 or > 80) throw new InvalidOperationException("Durchsichtigkeit muss zwischen 0 und 80 Prozent liegen.");
        if (SuccessCloseSeconds is < 0 or > 300 || CancelCloseSeconds is < 0 or > 300) throw new InvalidOperationException("Schließzeiten müssen zwischen 0 und 300 Sekunden liegen.");
        // Sums are widened to long so X + Width near int.MaxValue cannot wrap negative and slip
        // past the bound. With CalibrationWidth left at 0, any region fails here, since its width
        // must be at least 4.
        if (ValidationRegion is { } v && (v.X < 0 || v.Y < 0 || v.Width < 4 || v.Height < 4 || (long)v.X + v.Width > CalibrationWidth || (long)v.Y + v.Height > CalibrationHeight || ValidationReference?.Length != 32 * 36)) throw new InvalidOperationException("Validierungsbereich erneut auswählen.");
        if (BriraRixButtonRegion is { } button && (button.Width < 1 || button.Height < 1)) throw new InvalidOperationException("BriraRix-Button: Breite und Höhe müssen mindestens 1 Pixel betragen.");
        if (Version != 1 || MaximumCents < 1 || MaximumCents > 100_000_000 || !Compatibility.IsFinite(MinimumConfidence) || MinimumConfidence is < 0.5f or > 1f) throw new InvalidOperationException("Ungültige OCR-Grenzwerte oder Konfigurationsversion.");
        if (Connection.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(Connection.TerminalId) || Connection.TerminalId.Length > 50) throw new InvalidOperationException("Port oder Terminal-ID ist ungültig (maximal 50 Zeichen).");
        // In demo mode host and user are not checked. Uri.CheckHostName returns Unknown for an
        // empty host or for one with a scheme or path, such as a full URL.
        if (!Connection.Demo && (Uri.CheckHostName(Connection.Host) == UriHostNameType.Unknown || string.IsNullOrWhiteSpace(Connection.User))) throw new InvalidOperationException("BriraRix-Hostname ohne Protokoll/Pfad und Benutzer eingeben.");
        // Negative coordinates pass only for actions with ScreenCoordinates set; an empty list
        // passes while ActionsEnabled is false.
        if (Actions.Length > 5 || (ActionsEnabled && Actions.Length == 0) || Actions.Any(a => !Enum.IsDefined(a.Kind) || a.DelayMs is < 0 or > 10_000 || (!a.ScreenCoordinates && (a.X < 0 || a.Y < 0)))) throw new InvalidOperationException("Aktionsprofil ungültig: 1–5 Aktionen, Wartezeit 0–10000 ms.");
        if (OcrRegion is { } o && (o.X < 0 || o.Y < 0 || o.Width < 4 || o.Height < 4 || (long)o.X + o.Width > CalibrationWidth || (long)o.Y + o.Height > CalibrationHeight)) throw new InvalidOperationException("OCR-Bereich liegt außerhalb des kalibrierten Kassenfensters.");
    }
}
