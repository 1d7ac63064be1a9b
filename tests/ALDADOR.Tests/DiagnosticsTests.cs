using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ALDADOR.Core;
using ALDADOR.Infrastructure;

namespace ALDADOR.Tests;

public class DiagnosticsTests
{
    static readonly DateTimeOffset Day = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    static TempFolder DataFolder()
    {
        var folder = new TempFolder();
        AtomicJson.Save(folder["journal/history/a.json"], new PaymentRecord { AmountCents = -1250, CreatedAt = Day, State = PaymentState.Completed, Message = "=SUM(1)" });
        AtomicJson.Save(folder["journal/active.json"], new PaymentRecord { AmountCents = 700, CreatedAt = Day.AddDays(3), OperationId = "5", State = PaymentState.AcceptingCash });
        File.WriteAllText(folder["journal/history/broken.json"], "{");
        Directory.CreateDirectory(folder["logs"]);
        File.WriteAllLines(folder["logs/aldador.jsonl"], [$$"""{"at":"{{Day:O}}","event":"old"}""", $$"""{"at":"{{Day.AddDays(3):O}}","event":"new"}""", "no json"]);
        OcrFailureStore.Save(folder.Path, [1, 2], new OcrFailureDetails(Day, "low", "5,00", .5f, 500, .9f, true, new(0, 0, 10, 10), "1.0"));
        return folder;
    }

    [Fact]
    public void Read_lists_payments_newest_first_and_counts_unreadable_files()
    {
        using var folder = DataFolder();
        var snapshot = Diagnostics.Read(folder.Path);
        Assert.Equal([700L, -1250L], snapshot.Payments.Select(p => p.AmountCents));
        Assert.Equal(("Wartet auf Einzahlung", "5"), (snapshot.Payments[0].Status, snapshot.Payments[0].OperationId));
        Assert.Equal("Rückzahlung · Erfolgreich", snapshot.Payments[1].Status);
        Assert.Equal(1, snapshot.UnreadableFiles);
        Assert.Contains("\"new\"", snapshot.Logs);
    }

    static ZipArchive Export(TempFolder folder, DiagnosticDateRange? range)
    {
        var zip = folder["export.zip"];
        Diagnostics.Export(folder.Path, zip, Diagnostics.Read(folder.Path), 10_000_000, default, range, "1.0");
        return ZipFile.OpenRead(zip);
    }

    static string Text(ZipArchive zip, string entry) { using var reader = new StreamReader(zip.GetEntry(entry)!.Open()); return reader.ReadToEnd(); }

    [Fact]
    public void Export_writes_every_entry_and_formats_the_csv()
    {
        using var folder = DataFolder();
        using var zip = Export(folder, null);
        Assert.Equal(["Info.txt", "dateRange.json", "logs/aldador.jsonl", "ocr-failures", "ocr-failures", "zahlungen.csv", "zahlungen.json"],
            zip.Entries.Select(e => e.FullName.Split('/')[0] == "ocr-failures" ? "ocr-failures" : e.FullName).Order(StringComparer.Ordinal));
        var csv = Text(zip, "zahlungen.csv").Split('\n');
        Assert.StartsWith("\uFEFFZeit;Betrag EUR;Status", csv[0]);
        Assert.Contains("\"-12,50\";\"Rückzahlung · Erfolgreich\";\"Demo\"", csv[2]);
        Assert.Contains("\"'=SUM(1)\"", csv[2]);
        Assert.Contains("no json", Text(zip, "logs/aldador.jsonl"));
    }

    [Fact]
    public void Export_with_a_range_keeps_only_what_lies_inside()
    {
        using var folder = DataFolder();
        using var zip = Export(folder, new DiagnosticDateRange(Day.AddDays(2), Day.AddDays(4)));
        Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("ocr-"));
        Assert.Equal("""{"at":"2026-12-04T10:00:00.0000000+00:00","event":"new"}""", Text(zip, "logs/aldador.jsonl").Trim());
        Assert.Single(JsonDocument.Parse(Text(zip, "zahlungen.json")).RootElement.EnumerateArray());
        Assert.Equal(1, JsonDocument.Parse(Text(zip, "dateRange.json")).RootElement.GetProperty("InvalidEntries").GetInt32());
    }

    [Fact]
    public void Export_past_the_size_limit_leaves_no_file()
    {
        using var folder = DataFolder();
        Assert.Throws<DiagnosticPackageTooLargeException>(() => Diagnostics.Export(folder.Path, folder["x.zip"], Diagnostics.Read(folder.Path), 100));
        Assert.Empty(Directory.GetFiles(folder.Path));
    }

    static readonly Guid Id = Guid.NewGuid();
    static string DiagnosticPoll(string? uploadUrl = null) => JsonSerializer.Serialize(new { pollAfterSeconds = 3600, job = new { id = Id, expiresAt = DateTimeOffset.UtcNow.AddHours(1), uploadToken = "tok", maxBytes = 1000, uploadUrl = uploadUrl ?? RemoteDiagnosticsClient.Origin + RemoteDiagnosticsClient.UploadPath(Id), fromUtc = "2026-12-01T00:00:00Z", toUtc = "2026-12-02T00:00:00Z" } });

    [Fact]
    public async Task Remote_diagnostics_poll_upload_and_fail()
    {
        using var folder = new TempFolder();
        var package = folder["p.zip"];
        File.WriteAllBytes(package, [1, 2, 3]);
        var sha = Convert.ToHexStringLower(SHA256.HashData([1, 2, 3]));
        var rejected = false;
        var handler = new Handler(r => r.RequestUri!.AbsolutePath switch
        {
            "/v1/diagnostics/poll" => Handler.Json(DiagnosticPoll()),
            var p when p.EndsWith("/upload") => rejected ? new HttpResponseMessage(HttpStatusCode.RequestEntityTooLarge) : Handler.Json(JsonSerializer.Serialize(new { status = "completed", jobId = Id, size = 3, sha256 = sha })),
            _ => Handler.Json("{}")
        });
        using var client = new RemoteDiagnosticsClient(handler);
        var poll = await client.PollAsync(new("k", "i", "s", "pc", "1.0", "n"), default);
        Assert.Equal((900, Id, new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero)), (poll.PollAfterSeconds, poll.Job!.Id, poll.Job.Range!.FromUtc));
        await client.UploadAsync(poll.Job, package, default);
        rejected = true;
        Assert.Equal("package_too_large", (await Assert.ThrowsAsync<DiagnosticUploadRejectedException>(() => client.UploadAsync(poll.Job, package, default))).Code);
        await client.FailAsync(poll.Job, "package_too_large", default);
        Assert.Equal($"/v1/diagnostics/jobs/{Id:D}/fail", handler.Seen[^1].Uri.AbsolutePath);
        await Assert.ThrowsAsync<ArgumentException>(() => client.FailAsync(poll.Job, "other", default));
        Assert.Throws<InvalidDataException>(() => RemoteDiagnosticsClient.ParsePoll(DiagnosticPoll("https://evil.example/upload")));
    }

    [Fact]
    public void Package_store_reuses_a_finished_package_and_drops_a_failed_build()
    {
        using var folder = new TempFolder();
        var store = new DiagnosticPackageStore(folder.Path);
        var path = store.GetOrCreate(Id, temp => File.WriteAllText(temp, "zip"));
        Assert.Equal(path, store.GetOrCreate(Id, _ => throw new InvalidOperationException()));
        store.Complete(Id);
        Assert.Throws<IOException>(() => store.GetOrCreate(Id, temp => { File.WriteAllText(temp, "part"); throw new IOException(); }));
        Assert.Empty(Directory.GetFiles(folder["diagnostic-outbox"]));
    }

    [Fact]
    public void Settings_transfer_round_trips_and_refuses_foreign_files()
    {
        using var folder = new TempFolder();
        var settings = new AppSettings { Actions = [new(ActionKind.DoubleClick, 3, 4)], PaymentPosition = PaymentWindowPosition.Left };
        SettingsTransfer.Export(folder["s.json"], settings, new(1, 2, 300, 200));
        var backup = SettingsTransfer.Import(folder["s.json"]);
        Assert.Equal((PaymentWindowPosition.Left, ActionKind.DoubleClick, new PixelRegion(1, 2, 300, 200)), (backup.Settings.PaymentPosition, backup.Settings.Actions[0].Kind, backup.PaymentPosition));
        File.WriteAllText(folder["s.json"], """{"Format":"Other","Version":1}""");
        Assert.Throws<InvalidOperationException>(() => SettingsTransfer.Import(folder["s.json"]));
        File.WriteAllText(folder["s.json"], "{");
        Assert.Throws<InvalidOperationException>(() => SettingsTransfer.Import(folder["s.json"]));
    }
}
