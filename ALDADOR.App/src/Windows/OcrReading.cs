using System;

namespace ALDADOR.App.Windows;

/// <summary>One OCR result with quality score.</summary>
public sealed record OcrReading(
    string Text,
    float Confidence,
    long? Cents,
    DateTimeOffset At,
    bool Rejected = false);
