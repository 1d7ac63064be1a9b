/*
 * Tests update release parsing, the checked download and the remote update job client. They use an
 * in-memory installer whose length and SHA-256 make up the valid release JSON. Release builds that
 * JSON with one field overridden at a time, so each refusal case differs from the accepted one by
 * a single value.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ALDADOR.Infrastructure;

namespace ALDADOR.Tests;

public class UpdateTests
{
    static readonly byte[] Msi = "installer bytes"u8.ToArray();
    static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData(Msi));
    /// <summary>
    /// Size and sha256 default to the real length and hash of Msi, so an unmodified call describes
    /// a download that matches.
    /// </summary>
    static string Release(string url = "https://updates.vendor.example/latest.msi", string version = "1.2.3", long? size = null, string? sha = null) =>
        JsonSerializer.Serialize(new { version, url, size = size ?? Msi.Length, sha256 = sha ?? Sha });

    [Fact]
    public void Parse_accepts_the_vendor_release_and_refuses_others()
    {
        var release = AppUpdates.Parse(Release(), false);
        Assert.Equal(("1.2.3", Msi.Length), (release.Version, (int)release.Size));
        // With the flag true, the latest-win7.msi file on the download host is accepted.
        Assert.Equal("https://download.vendor.example/latest-win7.msi", AppUpdates.Parse(Release("https://download.vendor.example/latest-win7.msi"), true).Download.AbsoluteUri);
        // A foreign host is refused. So is the win7 file on the updates host when the flag is
        // false.
        Assert.Throws<FormatException>(() => AppUpdates.Parse(Release("https://evil.example/latest.msi"), false));
        Assert.Throws<FormatException>(() => AppUpdates.Parse(Release("https://updates.vendor.example/latest-win7.msi"), false));
        // The next three cases are refused: a non-numeric version, a hash that is not 64 hex
        // characters, and a duplicated JSON key.
        Assert.Throws<FormatException>(() => AppUpdates.Parse(Release(version: "1.2-beta"), false));
        Assert.Throws<FormatException>(() => AppUpdates.Parse(Release(sha: "abc"), false));
        Assert.Throws<FormatException>(() => AppUpdates.Parse("""{"version":"1.0","version":"2.0"}""", false));
    }

    [Fact]
    public async Task Download_keeps_a_matching_file_and_refuses_a_mismatch()
    {
        using var folder = new TempFolder();
        using var download = new AppUpdateDownload(new Handler(_ => new HttpResponseMessage { Content = new ByteArrayContent(Msi) }));
        var path = await download.DownloadAsync(AppUpdates.Parse(Release(), false), false, folder.Path);
        Assert.Equal(Msi, File.ReadAllBytes(path));
        // Removed so that the final emptiness check only sees what the failed downloads leave
        // behind.
        File.Delete(path);
        await Assert.ThrowsAsync<InvalidDataException>(() => download.DownloadAsync(AppUpdates.Parse(Release(sha: new string('0', 64)), false), false, folder.Path));
        await Assert.ThrowsAsync<InvalidDataException>(() => download.DownloadAsync(AppUpdates.Parse(Release(size: Msi.Length + 1), false), false, folder.Path));
        Assert.Empty(Directory.GetFiles(folder.Path));
    }

    static readonly Guid Job = Guid.NewGuid();
    /// <summary>
    /// The status parameter lets ParsePoll be fed a job that has already finished.
    /// </summary>
    static string UpdatePoll(string status = "requested") => JsonSerializer.Serialize(new { pollAfterSeconds = 5, job = new { id = Job, status, expiresAt = DateTimeOffset.UtcNow.AddHours(1), targetVersion = "1.2.3", url = "https://updates.vendor.example/latest.msi", size = Msi.Length, sha256 = Sha } });
    static readonly ALDADOR.Infrastructure.LicenseRequest Request = new("ALDADOR-KEY", "install", "SN1", "PC", "1.0.0", "nonce");

    [Fact]
    public async Task Remote_update_poll_and_status_round_trip()
    {
        // Every status post is answered with "downloading", whatever status was sent.
        var handler = new Handler(r => Handler.Json(r.RequestUri!.AbsolutePath.EndsWith("/poll") ? UpdatePoll() : JsonSerializer.Serialize(new { jobId = Job, status = "downloading" })));
        using var client = new RemoteUpdateClient(handler);
        var poll = await client.PollAsync(Request, default);
        // The payload says 5 seconds, but PollAfterSeconds reads 60, so the client does not take
        // the raw delay as given.
        Assert.Equal((60, Job, "1.2.3"), (poll.PollAfterSeconds, poll.Job!.Id, poll.Job.Release.Version));
        await client.StatusAsync(Job, Request, "downloading", null, default);
        Assert.Equal($"https://license.service.example/v1/updates/jobs/{Job:D}/status", handler.Seen[1].Uri.AbsoluteUri);
        Assert.Contains("\"status\":\"downloading\"", handler.Seen[1].Body);
        // The echoed status is "downloading" while "installing" was sent, and that mismatch throws
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.StatusAsync(Job, Request, "installing", null, default));
        // An unknown error code, "other", is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.StatusAsync(Job, Request, "failed", "other", default));
        // A poll whose job is already "succeeded" is rejected.
        Assert.Throws<InvalidDataException>(() => RemoteUpdateClient.ParsePoll(UpdatePoll("succeeded")));
    }
}
