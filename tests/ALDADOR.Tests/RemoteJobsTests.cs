/*
 * Tests the remote job logic in RemoteJobs against fake HTTP handlers. It covers how licence state
 * and a payment record shape the effective settings, how a diagnostics poll leads to an upload or
 * a fail report, and how an update job reports its steps. Each network test builds a Handler whose
 * answer function routes by request path. The handler's Seen list then records the order of calls
 * the client made, with the poll always first.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ALDADOR.Core;
using ALDADOR.Infrastructure;

namespace ALDADOR.Tests;

public class RemoteJobsTests
{
    static readonly ConnectionSettings Real = new("cash.local", 443, "user", "T1", false);
    /// <summary>
    /// Actions are enabled and one click action is set, so the unlicensed case can show
    /// ActionsEnabled being switched off.
    /// </summary>
    static readonly AppSettings Configured = new() { Connection = Real, ActionsEnabled = true, Actions = [new(ActionKind.Click, 1, 1)] };
    static readonly LicenseRequest Request = new("k", "i", "s", "pc", "0.80.0", "n");

    [Fact]
    public void Effective_settings_follow_the_licence_and_a_pending_payment()
    {
        // With a licence the very same instance comes back, checked by reference rather than by
        // value.
        Assert.Same(Configured, RemoteJobs.Effective(Configured, true, null));
        // With no licence and no payment, the connection becomes demo and actions go off, but the
        // host is kept.
        var unlicensed = RemoteJobs.Effective(Configured, false, null);
        Assert.Equal((true, false, "cash.local"), (unlicensed.Connection.Demo, unlicensed.ActionsEnabled, unlicensed.Connection.Host));
        // A pending payment restores the payment's connection even though the stored one was demo,
        // while actions stay off.
        var pending = RemoteJobs.Effective(Configured with { Connection = Real with { Demo = true } }, false, new PaymentRecord { Connection = Real });
        Assert.Equal((Real, false), (pending.Connection, pending.ActionsEnabled));
        // An archived payment counts as no payment, so the connection falls back to demo.
        Assert.True(RemoteJobs.Effective(Configured, false, new PaymentRecord { Connection = Real, Archived = true }).Connection.Demo);
    }

    /// <summary>
    /// Shared by the poll payload, the upload path and the upload reply, so every id the client
    /// compares agrees.
    /// </summary>
    static readonly Guid Job = Guid.NewGuid();

    /// <summary>
    /// The poll always offers one job with a 120-second delay. Upload paths go to the given
    /// function when one is passed. Every other path, including the fail endpoint, gets an empty
    /// JSON object.
    /// </summary>
    static (Handler Handler, RemoteDiagnosticsClient Client) Diagnostics(Func<HttpRequestMessage, HttpResponseMessage>? upload = null)
    {
        var handler = new Handler(r => r.RequestUri!.AbsolutePath switch
        {
            "/v1/diagnostics/poll" => Handler.Json(JsonSerializer.Serialize(new { pollAfterSeconds = 120, job = new { id = Job, expiresAt = DateTimeOffset.UtcNow.AddHours(1), uploadToken = "t", maxBytes = 5_000_000, uploadUrl = RemoteDiagnosticsClient.Origin + RemoteDiagnosticsClient.UploadPath(Job) } })),
            var p when p.EndsWith("/upload") && upload is not null => upload(r),
            _ => Handler.Json("{}")
        });
        return (handler, new RemoteDiagnosticsClient(handler));
    }

    [Fact]
    public async Task Diagnostics_job_uploads_the_export_or_reports_why_not()
    {
        using var folder = new TempFolder();
        var store = new DiagnosticPackageStore(folder.Path);
        var (handler, client) = Diagnostics(r =>
        {
            // Reads the uploaded bytes synchronously so the reply can echo their exact length and
            // lowercase SHA-256 hex.
            var bytes = r.Content!.ReadAsByteArrayAsync().Result;
            return Handler.Json(JsonSerializer.Serialize(new { status = "completed", jobId = Job, size = bytes.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) }));
        });
        // The returned value is the poll's pollAfterSeconds, 120.
        Assert.Equal(120, await RemoteJobs.DiagnosticsAsync(client, store, folder.Path, Request, true, "0.80.0", default));
        // Seen[0] is the poll, so Seen[1] ending in /upload shows the export was sent straight
        // after it.
        Assert.EndsWith("/upload", handler.Seen[1].Uri.AbsolutePath);
        // After a successful upload nothing is left in the outbox under the data folder.
        Assert.Empty(Directory.GetFiles(folder["diagnostic-outbox"]));

        var (off, offClient) = Diagnostics();
        // With the flag false, no upload is attempted: the second request goes to a path ending in
        // /fail with code logging_disabled.
        await RemoteJobs.DiagnosticsAsync(offClient, store, folder.Path, Request, false, "0.80.0", default);
        Assert.Equal(("/fail", "{\"code\":\"logging_disabled\"}"), (off.Seen[1].Uri.AbsolutePath[^5..], off.Seen[1].Body));

        // An upload answered with 400 ends in a fail report with code collection_failed, read from
        // the last request seen.
        var (rejected, rejectedClient) = Diagnostics(_ => new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest));
        await RemoteJobs.DiagnosticsAsync(rejectedClient, store, folder.Path, Request, true, "0.80.0", default);
        Assert.Equal("{\"code\":\"collection_failed\"}", rejected.Seen[^1].Body);
    }

    /// <summary>
    /// Version 0.81.0, size 3 and a 64-character hash of 'a's; the download delegate is faked, so
    /// these bytes are never checked.
    /// </summary>
    static readonly AppRelease Release = new("0.81.0", new("https://updates.vendor.example/latest.msi"), 3, new string('a', 64));

    /// <summary>
    /// Runs one update job from a running version of 0.80.0 and returns each posted status, with
    /// ":errorCode" appended when the error code is a string. The published release defaults to
    /// Release at the job's target version, and download and install are replaced by delegates.
    /// </summary>
    static async Task<List<string>> Update(string version = "0.81.0", AppRelease? published = null, Exception? downloadError = null, bool installed = true)
    {
        var statuses = new List<string>();
        var handler = new Handler(r =>
        {
            if (r.RequestUri!.AbsolutePath.EndsWith("/poll"))
                return Handler.Json(JsonSerializer.Serialize(new { pollAfterSeconds = 60, job = new { id = Job, status = "requested", expiresAt = DateTimeOffset.UtcNow.AddHours(1), targetVersion = version, url = Release.Download.AbsoluteUri, size = 3, sha256 = Release.Sha256 } }));
            // Every request that is not the poll is a status report. GetProperty throws if
            // errorCode is absent, so each report must carry it, even as null.
            using var body = JsonDocument.Parse(r.Content!.ReadAsStringAsync().Result);
            var status = body.RootElement.GetProperty("status").GetString()!;
            statuses.Add(status + (body.RootElement.GetProperty("errorCode").GetString() is { } code ? ":" + code : ""));
            return Handler.Json(JsonSerializer.Serialize(new { jobId = Job, status }));
        });
        using var client = new RemoteUpdateClient(handler);
        await RemoteJobs.UpdateAsync(client, Request, "0.80.0", () => Task.FromResult(published ?? Release with { Version = version }),
            _ => downloadError is null ? Task.FromResult("update.msi") : Task.FromException<string>(downloadError), _ => Task.FromResult(installed), default);
        return statuses;
    }

    [Fact]
    public async Task Update_job_reports_each_step_and_each_failure()
    {
        // The success path reports downloading, then installing, then succeeded.
        Assert.Equal(["downloading", "installing", "succeeded"], await Update());
        // A target equal to the running 0.80.0 fails with unsupported_version before any download.
        Assert.Equal(["failed:unsupported_version"], await Update("0.80.0"));
        // If the published release differs from the job's target, the job fails with
        // release_changed.
        Assert.Equal(["failed:release_changed"], await Update(published: Release with { Version = "0.82.0" }));
        // An InvalidDataException from the download maps to hash_mismatch, and an
        // HttpRequestException maps to download_failed.
        Assert.Equal(["downloading", "failed:hash_mismatch"], await Update(downloadError: new InvalidDataException()));
        Assert.Equal(["downloading", "failed:download_failed"], await Update(downloadError: new HttpRequestException()));
        // An installer returning false reports install_failed after installing.
        Assert.Equal(["downloading", "installing", "failed:install_failed"], await Update(installed: false));
    }
}
