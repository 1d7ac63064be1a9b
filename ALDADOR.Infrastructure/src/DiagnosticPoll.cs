namespace ALDADOR.Infrastructure;

/// <summary>
/// Describes one diagnostic upload; Range stays null unless explicitly supplied.
/// </summary>
public sealed record DiagnosticJob(
    Guid Id,
    DateTimeOffset ExpiresAt,
    string UploadToken,
    long MaxBytes,
    DiagnosticDateRange? Range = null);

// How often to check back when there isn't a job yet, and which, if any, to do.
public sealed record DiagnosticPoll(DiagnosticJob? Job, int PollAfterSeconds);
