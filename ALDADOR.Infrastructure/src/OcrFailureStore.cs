namespace ALDADOR.Infrastructure;

/// <summary>
/// OCR captures as PNG of the OCR region plus JSON of OcrFailureDetails with the same base name:
/// failed readings under ocr-failures, the last accepted ones under ocr-accepted. Only the newest
/// captures of each folder are kept.
/// </summary>
public static class OcrFailureStore
{
    public const int Kept = 10;

    public static string Folder(string folder, bool accepted = false) => Path.Combine(folder, accepted ? "ocr-accepted" : "ocr-failures");

    public static IEnumerable<string> Files(string folder, bool accepted = false)
    {
        var directory = Folder(folder, accepted);
        return Directory.Exists(directory)
            ? Directory.GetFiles(directory).Where(f => Path.GetExtension(f).ToLowerInvariant() is ".png" or ".json").OrderBy(f => f, StringComparer.Ordinal).ToArray()
            : [];
    }

    public static void Save(string folder, byte[] png, OcrFailureDetails details, bool accepted = false)
    {
        var directory = Folder(folder, accepted);
        Directory.CreateDirectory(directory);
        var name = Path.Combine(directory, details.CapturedAt.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..8]);
        File.WriteAllBytes(name + ".png", png);
        AtomicJson.Save(name + ".json", details);
        foreach (var old in Directory.GetFiles(directory, "*.json").OrderByDescending(f => f, StringComparer.Ordinal).Skip(Kept))
        {
            File.Delete(old);
            File.Delete(Path.ChangeExtension(old, ".png"));
        }
    }
}
