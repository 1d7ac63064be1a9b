using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

public sealed record SettingsBackup(string Format, int Version, AppSettings Settings, PixelRegion? PaymentPosition);
