using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

/// <summary>
/// What the session does while licensed and connected: the effective settings for the licence
/// state, and one round of the vendor's remote diagnostics and remote update jobs.
/// </summary>
public static class RemoteJobs
{
    /// <summary>
    /// Without a real licence the program runs the demo with the till actions off, while the
    /// configured values stay in the store. A payment still open in the journal keeps the
    /// connection it was started on, so it finishes on its own device.
    /// </summary>
    public static AppSettings Effective(AppSettings configured, bool realLicensed, PaymentRecord? pending)
    {
        var allowed = realLicensed ? configured : configured with { ActionsEnabled = false };
        if (pending is { Archived: false }) return allowed with { Connection = pending.Connection };
        return realLicensed ? allowed : allowed with { Connection = configured.Connection with { Demo = true } };
    }

    /// <summary>
    /// Polls for a diagnostics job and answers it: with logging off it reports logging_disabled;
    /// otherwise it builds the package (once per job) and uploads it, reporting package_too_large
    /// or collection_failed when that fails. Returns the seconds until the next poll.
    /// </summary>
    public static async Task<int> DiagnosticsAsync(RemoteDiagnosticsClient client, DiagnosticPackageStore packages, string folder, LicenseRequest request, bool logging, string appVersion, CancellationToken ct)
    {
        var poll = await client.PollAsync(request, ct);
        if (poll.Job is not { } job) return poll.PollAfterSeconds;
        string? failure = null;
        try
        {
            if (!logging) failure = "logging_disabled";
            else
            {
                var path = packages.GetOrCreate(job.Id, temporary => Diagnostics.Export(folder, temporary, Diagnostics.Read(folder, ct), job.MaxBytes, ct, job.Range, appVersion));
                await client.UploadAsync(job, path, ct);
                packages.Complete(job.Id);
            }
        }
        catch (DiagnosticPackageTooLargeException) { failure = "package_too_large"; }
        catch (DiagnosticUploadRejectedException rejected) { failure = rejected.Code; }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { failure = "collection_failed"; }
        if (failure is not null)
        {
            await client.FailAsync(job, failure, ct);
            packages.Complete(job.Id);
        }
        return poll.PollAfterSeconds;
    }

    /// <summary>
    /// Polls for an update job and carries it out: a version not newer than this one is
    /// unsupported_version, a job that no longer matches the published release is release_changed,
    /// then the download (download_failed, hash_mismatch) and the install (install_failed), each
    /// step reported. Returns the seconds until the next poll.
    /// </summary>
    public static async Task<int> UpdateAsync(RemoteUpdateClient client, LicenseRequest request, string appVersion, Func<Task<AppRelease>> published, Func<AppRelease, Task<string>> download, Func<string, Task<bool>> install, CancellationToken ct)
    {
        var poll = await client.PollAsync(request, ct);
        if (poll.Job is not { } job) return poll.PollAfterSeconds;
        Task Status(string status, string? error = null) => client.StatusAsync(job.Id, request, status, error, ct);
        if (AppUpdates.ParseVersion(job.Release.Version) <= AppUpdates.ParseVersion(appVersion)) { await Status("failed", "unsupported_version"); return poll.PollAfterSeconds; }
        if (!RemoteUpdateClient.Matches(job.Release, await published())) { await Status("failed", "release_changed"); return poll.PollAfterSeconds; }
        await Status("downloading");
        string path;
        try { path = await download(job.Release); }
        catch (InvalidDataException) { await Status("failed", "hash_mismatch"); return poll.PollAfterSeconds; }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException) { await Status("failed", "download_failed"); return poll.PollAfterSeconds; }
        await Status("installing");
        if (await install(path)) await Status("succeeded");
        else await Status("failed", "install_failed");
        return poll.PollAfterSeconds;
    }
}
