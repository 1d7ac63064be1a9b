using System.Text.Json;

namespace ALDADOR.Infrastructure;

/// <summary>
/// Writes go to a temporary file that is moved over the target, so a crash leaves either the old
/// or the new file, never a partial one. Names keep their PascalCase, so readers with default
/// options read the files back.
/// </summary>
public static class AtomicJson
{
    public static JsonSerializerOptions Options { get; } = new() { WriteIndented = true };

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns null when the file does not exist.
    /// </summary>
    public static T? Load<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : default;
}
