using System.Text.Json;
using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

/// <summary>
/// One JSON line per event in logs/aldador.jsonl, stamped with the local time and its offset.
/// Nothing is written while logging is off. A file past its size limit is rotated to
/// aldador.jsonl.1.
/// </summary>
public sealed class AuditLog(string folder, Func<bool>? enabled = null) : IAudit
{
    private const long MaximumBytes = 5 * 1024 * 1024;
    private readonly object write = new();

    public void Write(string eventName, string? transaction = null, long? cents = null, string? detail = null)
    {
        if (enabled?.Invoke() == false) return;
        var line = JsonSerializer.Serialize(new { at = DateTimeOffset.Now, @event = eventName, transaction, cents, detail }) + "\n";
        var logs = Path.Combine(folder, "logs");
        var path = Path.Combine(logs, "aldador.jsonl");
        lock (write)
        {
            Directory.CreateDirectory(logs);
            if (File.Exists(path) && new FileInfo(path).Length > MaximumBytes) File.Move(path, path + ".1", true);
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
            stream.Write(System.Text.Encoding.UTF8.GetBytes(line));
        }
    }
}
