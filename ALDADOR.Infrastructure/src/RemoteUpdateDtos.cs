/*
 * Sealed records holding a remote update job and a poll reply.
 */
namespace ALDADOR.Infrastructure;

public sealed record RemoteUpdateJob(Guid Id, string Status, DateTimeOffset ExpiresAt, AppRelease Release);

/// <summary>
/// Pairs a job with a polling delay in seconds.
/// </summary>
public sealed record RemoteUpdatePoll(RemoteUpdateJob Job, int PollAfterSeconds);
