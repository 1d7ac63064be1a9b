/*
 * Checks a UTC time window of at most fourteen days, read from a job's JSON fromUtc and toUtc
 * strings, and tests instants against it as a half-open interval. ParseJob returns null when both
 * are absent or null. It throws InvalidDataException when only one is given or either fails
 * TryTimestamp.
 */
using System.Text.Json;

namespace ALDADOR.Infrastructure;

public sealed record DiagnosticDateRange {
  public DateTimeOffset FromUtc { get; }
  public DateTimeOffset ToUtc { get; }

  public DiagnosticDateRange(DateTimeOffset fromUtc, DateTimeOffset toUtc) {
    // Both ends need offset zero. A span of exactly 14 days passes; one tick more throws.
    if(fromUtc.Offset != TimeSpan.Zero
      || toUtc.Offset != TimeSpan.Zero
      || toUtc <= fromUtc
      || (toUtc - fromUtc) > TimeSpan.FromDays(14)) throw new InvalidDataException("Invalid diagnostic date range");
    FromUtc = fromUtc;
    ToUtc = toUtc;
  }

  public bool Contains(DateTimeOffset at) => at >= FromUtc && at < ToUtc;

  public static bool TryTimestamp(JsonElement root, string property, out DateTimeOffset at) {
    at = default;
    // The regex requires a trailing Z or ±hh:mm, so a string with no zone designator returns
    // false. A +02:00 value passes here but fails the constructor's offset check.
    if(root.ValueKind != JsonValueKind.Object
      || !root.TryGetProperty(property, out var timestamp)
      || timestamp.ValueKind != JsonValueKind.String
      || !System.Text.RegularExpressions.Regex.IsMatch(timestamp.GetString() ?? "", "(?:Z|[+-][0-9]{2}:[0-9]{2})$")) return false;
    return timestamp.TryGetDateTimeOffset(out at);
  }

  public static DiagnosticDateRange? ParseJob(JsonElement job) {
    var hasFrom = job.TryGetProperty("fromUtc", out var fromElement) && fromElement.ValueKind != JsonValueKind.Null;
    var hasTo = job.TryGetProperty("toUtc", out var toElement) && toElement.ValueKind != JsonValueKind.Null;
    if(!hasFrom && !hasTo) return null;
    if(!hasFrom || !hasTo
      || !TryTimestamp(job, "fromUtc", out var from)
      || !TryTimestamp(job, "toUtc", out var to)) throw new InvalidDataException("Invalid diagnostic date range");
    return new(from, to);
  }
}
