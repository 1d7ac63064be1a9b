using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

// Context of an OCR failure, attached to telemetry to turn "OCR 72% low
// (minimum 80%)" into something you can act on: the number found, how
// confident it was, which region was read, and whether it was rejected.
public sealed record OcrFailureDetails(
    DateTimeOffset CapturedAt,
    string Reason,
    string? Text,
    float? Confidence,
    long? Cents,
    float MinimumConfidence,
    bool Rejected,
    PixelRegion Region,
    string AppVersion);
