/*
 * Immutable records hold shared data: an action kind with an optional point and delay, a pixel
 * rectangle, a target's handle, process, title, size and DPI, and connection defaults.
 */
namespace ALDADOR.Core;

public sealed record PosAction(ActionKind Kind, int X = 0, int Y = 0, int DelayMs = 0)
{
    /// <summary>
    /// False unless set in an object initializer, since it is not a positional parameter.
    /// </summary>
    public bool ScreenCoordinates { get; init; }
}

public sealed record PixelRegion(int X, int Y, int Width, int Height);

public sealed record PosTarget(
    long Handle,
    int ProcessId,
    long ProcessStartTicks,
    string ProcessName,
    string Title,
    int Width,
    int Height,
    uint Dpi);

public sealed record ConnectionSettings(
    string Host = "",
    int Port = 443,
    string User = "",
    string TerminalId = "ALDADOR-01",
    bool Demo = true)
{
    /// <summary>
    /// Defaults to true and, being outside the constructor, changes only through an initializer or
    /// a with-expression.
    /// </summary>
    public bool TrustBriraRixCertificate { get; init; } = true;
}
