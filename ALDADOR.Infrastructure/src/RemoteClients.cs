/*
 * Talks to the vendor server for remote diagnostics and remote updates, and keeps the built
 * diagnostic zips on disk. RemoteDiagnosticsClient and RemoteUpdateClient share Origin as base
 * address and use handlers with redirects and cookies off and TLS 1.2. Each of their calls has its
 * own short timeout, and every JSON answer they read is capped at 32768 bytes. For a diagnostics
 * job the order is PollAsync, then DiagnosticPackageStore.GetOrCreate, then UploadAsync or
 * FailAsync, then Complete to drop the zip.
 */
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ALDADOR.Infrastructure;

public sealed class RemoteDiagnosticsClient : IDisposable
{
	private readonly HttpClient http;
	/// <summary>
	/// 134,217,728 bytes. ParsePoll rejects a job whose maxBytes is above this, and UploadAsync
	/// refuses a file above it.
	/// </summary>
	public const long MaximumBytes = 128L * 1024 * 1024;
	public const string Origin = "https://license.service.example/";
	public RemoteDiagnosticsClient(HttpMessageHandler? handler = null)
	{
		var primary = handler ?? new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,SslProtocols=SslProtocols.Tls12};
		// Infinite here because each call links its own deadline: 15 seconds for poll and fail, 10
		// minutes for upload.
		http=new HttpClient(primary){BaseAddress=new(Origin),Timeout=System.Threading.Timeout.InfiniteTimeSpan};
	}
	public static DiagnosticPoll ParsePoll(string text)
	{
		using var doc=JsonDocument.Parse(text);var root=doc.RootElement;
		// Clamped to 60..900 seconds, so 5 becomes 60, 3600 becomes 900 and 120 stays 120.
		int seconds=Math.Max(60,Math.Min(900,root.GetProperty("pollAfterSeconds").GetInt32()));
		var job=root.GetProperty("job");if(job.ValueKind==JsonValueKind.Null)return new DiagnosticPoll(null,seconds);
		var id=Guid.Parse(job.GetProperty("id").GetString()!);var expires=job.GetProperty("expiresAt").GetDateTimeOffset();var token=job.GetProperty("uploadToken").GetString()??"";var max=job.GetProperty("maxBytes").GetInt64();
		// The job's uploadUrl must equal exactly the URL UploadAsync will post to, and the expiry
		// must lie within the next two days. The token must be 1 to 16000 characters with no
		// whitespace, so it can go into the Bearer header.
		if(id==Guid.Empty||expires<=DateTimeOffset.UtcNow||expires>DateTimeOffset.UtcNow.AddDays(2)||token.Length<1||token.Length>16000||token.Any(char.IsWhiteSpace)||max<1||max>MaximumBytes||job.GetProperty("uploadUrl").GetString()!=Origin+UploadPath(id))throw new InvalidDataException("Invalid diagnostics job");
		return new DiagnosticPoll(new DiagnosticJob(id,expires,token,max,DiagnosticDateRange.ParseJob(job)),seconds);
	}
	public static string UploadPath(Guid id)=>$"v1/diagnostics/jobs/{id:D}/upload";
	public async Task<DiagnosticPoll> PollAsync(LicenseRequest data,CancellationToken ct)
	{
		using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));
		// Sends only these request fields, plus protocolVersion 1.
		using var request=new HttpRequestMessage(HttpMethod.Post,"v1/diagnostics/poll"){Content=new StringContent(JsonSerializer.Serialize(new{data.licenseKey,data.installationId,data.brirarixSerial,data.pcName,data.appVersion,data.nonce,protocolVersion=1}),Encoding.UTF8,"application/json")};
		// Headers only, so the body is not buffered by HttpClient; ReadSmallAsync applies the size
		// cap instead.
		using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
		response.EnsureSuccessStatusCode();
		return ParsePoll(await ReadSmallAsync(response,timeout.Token));
	}
	public async Task UploadAsync(DiagnosticJob job,string path,CancellationToken ct)
	{
		using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(10));
		using var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
		// The size is checked before hashing, so an oversized file is never read.
		if(source.Length>job.MaxBytes||source.Length>MaximumBytes)throw new InvalidDataException("Diagnostic package too large");
		// Hashing reads the stream to its end, so Position must go back to 0 before StreamContent
		// sends it, or the body would be empty.
		string hash;using(var sha=SHA256.Create())hash=string.Concat(sha.ComputeHash(source).Select(b=>b.ToString("x2")));
		var length=source.Length;source.Position=0;
		using var request=new HttpRequestMessage(HttpMethod.Post,UploadPath(job.Id)){Content=new StreamContent(source)};
		request.Headers.Authorization=new("Bearer",job.UploadToken);request.Content.Headers.ContentType=new("application/zip");
		using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
		// 400 and 413 become failure codes that FailAsync accepts; DiagnosticsAsync passes them on
		// to it.
		if(response.StatusCode==HttpStatusCode.BadRequest)throw new DiagnosticUploadRejectedException("collection_failed");
		if(response.StatusCode==HttpStatusCode.RequestEntityTooLarge)throw new DiagnosticUploadRejectedException("package_too_large");
		response.EnsureSuccessStatusCode();
		using var doc=JsonDocument.Parse(await ReadSmallAsync(response,timeout.Token));var root=doc.RootElement;
		// The receipt must report completed, the same job id, the byte count sent and the same
		// SHA-256 (case ignored). Any other answer throws InvalidDataException, which
		// DiagnosticsAsync reports as collection_failed.
		if(root.GetProperty("status").GetString()!="completed"||!Guid.TryParse(root.GetProperty("jobId").GetString(),out var id)||id!=job.Id||root.GetProperty("size").GetInt64()!=length||!string.Equals(root.GetProperty("sha256").GetString(),hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Diagnostic receipt mismatch");
	}
	public async Task FailAsync(DiagnosticJob job,string code,CancellationToken ct)
	{
		// Only these three codes are sent; any other throws before a request is made.
		if(code!="logging_disabled"&&code!="collection_failed"&&code!="package_too_large")throw new ArgumentException("Invalid failure code");
		using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));
		using var request=new HttpRequestMessage(HttpMethod.Post,$"v1/diagnostics/jobs/{job.Id:D}/fail"){Content=new StringContent(JsonSerializer.Serialize(new{code}),Encoding.UTF8,"application/json")};
		request.Headers.Authorization=new("Bearer",job.UploadToken);using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
	}
	/// <summary>
	/// Reads in 2048-byte chunks and throws as soon as the total would pass 32768. For example,
	/// 32000 bytes held plus 2048 more makes 34048 and throws.
	/// </summary>
	private static async Task<string> ReadSmallAsync(HttpResponseMessage response,CancellationToken ct)
	{using var stream=await response.Content.ReadAsStreamAsync();using var output=new MemoryStream();var buffer=new byte[2048];int n;while((n=await stream.ReadAsync(buffer,ct))>0){if(output.Length+n>32768)throw new InvalidDataException("Diagnostics response too large");output.Write(buffer,0,n);}return Encoding.UTF8.GetString(output.ToArray());}
	public void Dispose()=>http.Dispose();
}
public sealed class DiagnosticPackageStore
{
	private readonly string directory;
	public DiagnosticPackageStore(string folder)=>directory=Path.Combine(folder,"diagnostic-outbox");
	public string PathFor(Guid jobId)=>Path.Combine(directory,jobId.ToString("D")+".zip");
	/// <summary>
	/// An existing zip for the id is returned as is, so a retried job is not rebuilt. create writes
	/// to the .building name, and only a finished build is moved to the final name. The finally
	/// block removes the temporary file if create or the move threw. Prune runs first, so an old
	/// final zip may be deleted and rebuilt.
	/// </summary>
	public string GetOrCreate(Guid id,Action<string> create){Directory.CreateDirectory(directory);Prune();var final=PathFor(id);if(File.Exists(final))return final;var temp=final+".building";try{create(temp);File.Move(temp,final);return final;}finally{if(File.Exists(temp))File.Delete(temp);}}
	/// <summary>
	/// Called after an upload or a reported failure, so the zip is not reused for that job.
	/// </summary>
	public void Complete(Guid id){var path=PathFor(id);if(File.Exists(path))File.Delete(path);}
	public void Prune()
	{if(!Directory.Exists(directory))return;
		foreach(var stale in new DirectoryInfo(directory).GetFiles("*.building*"))
		{var n=stale.Name;if(n.Length>=49&&Guid.TryParseExact(n[..36],"D",out _)&&n[36..].StartsWith(".zip.building",StringComparison.Ordinal)&&stale.LastWriteTimeUtc<DateTime.UtcNow.AddDays(-1))stale.Delete();}
		// Keeps at most the two newest GUID-named zips, and deletes even those once they are more
		// than a day old.
		var files=new DirectoryInfo(directory).GetFiles("*.zip").Where(f=>Guid.TryParseExact(Path.GetFileNameWithoutExtension(f.Name),"D",out _)).OrderByDescending(f=>f.LastWriteTimeUtc).ToArray();for(var i=0;i<files.Length;i++)if(i>=2||files[i].LastWriteTimeUtc<DateTime.UtcNow.AddDays(-1))files[i].Delete();}
}
public sealed class RemoteUpdateClient : IDisposable
{
	private readonly HttpClient http;
	public RemoteUpdateClient(HttpMessageHandler? handler=null)
	{
		var primary = handler ?? new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,SslProtocols=SslProtocols.Tls12};
		http=new(primary){BaseAddress=new(RemoteDiagnosticsClient.Origin),Timeout=TimeSpan.FromSeconds(15)};
	}
	public static RemoteUpdatePoll ParsePoll(string text)
	{
		using var doc=JsonDocument.Parse(text);var root=doc.RootElement;
		// Same 60..900 second clamp as the diagnostics poll.
		var seconds=Math.Max(60,Math.Min(900,root.GetProperty("pollAfterSeconds").GetInt32()));
		var job=root.GetProperty("job");if(job.ValueKind==JsonValueKind.Null)return new RemoteUpdatePoll(null,seconds);
		var id=Guid.Parse(job.GetProperty("id").GetString()!);var status=job.GetProperty("status").GetString();var expires=job.GetProperty("expiresAt").GetDateTimeOffset();
		var version=job.GetProperty("targetVersion").GetString();var url=job.GetProperty("url").GetString();var size=job.GetProperty("size").GetInt64();var hash=job.GetProperty("sha256").GetString();
		// The job's release fields go through AppUpdates.Parse, so they are checked by the same
		// parser as other releases.
		var release=AppUpdates.Parse(JsonSerializer.Serialize(new{version,url,size,sha256=hash}),false);
		// Only the statuses requested, downloading and installing pass. The expiry must lie within
		// two days and the size within AppUpdateDownload.MaximumSize.
		if(id==Guid.Empty||status is not ("requested" or "downloading" or "installing")||expires<=DateTimeOffset.UtcNow||expires>DateTimeOffset.UtcNow.AddDays(2)||release.Size>AppUpdateDownload.MaximumSize)throw new InvalidDataException("Invalid update job");
		return new RemoteUpdatePoll(new RemoteUpdateJob(id,status!,expires,release),seconds);
	}
	/// <summary>
	/// UpdateAsync uses this to compare the job's release with the published one. Version, size and
	/// hash (case ignored) must agree, and both download addresses must pass IsDownload.
	/// </summary>
	public static bool Matches(AppRelease a,AppRelease b)=>a.Version==b.Version&&AppUpdates.IsDownload(a.Download,false)&&AppUpdates.IsDownload(b.Download,false)&&a.Size==b.Size&&string.Equals(a.Sha256,b.Sha256,StringComparison.OrdinalIgnoreCase);
	public async Task<RemoteUpdatePoll> PollAsync(LicenseRequest data,CancellationToken ct)=>ParsePoll(await PostAsync("v1/updates/poll",data,ct));
	public async Task StatusAsync(Guid id,LicenseRequest data,string status,string? errorCode,CancellationToken ct)
	{if(status is not ("downloading" or "installing" or "succeeded" or "failed"))throw new ArgumentException("Invalid status");if(status=="failed"&&errorCode is not ("download_failed" or "hash_mismatch" or "release_changed" or "install_failed" or "update_cancelled" or "unsupported_version"))throw new ArgumentException("Invalid failure");
		// The server must echo the same job id and status, or the report counts as not received.
		using var doc=JsonDocument.Parse(await PostAsync($"v1/updates/jobs/{id:D}/status",new{data.licenseKey,data.installationId,data.brirarixSerial,data.pcName,data.appVersion,data.nonce,status,errorCode},ct));if(doc.RootElement.GetProperty("jobId").GetGuid()!=id||doc.RootElement.GetProperty("status").GetString()!=status)throw new InvalidDataException("Update receipt mismatch");}
	private async Task<string> PostAsync(string path,object data,CancellationToken ct)
	{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));using var request=new HttpRequestMessage(HttpMethod.Post,path){Content=new StringContent(JsonSerializer.Serialize(data),Encoding.UTF8,"application/json")};
		using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
		// Same 32768-byte cap and chunking as ReadSmallAsync.
		using var stream=await response.Content.ReadAsStreamAsync();using var output=new MemoryStream();var buffer=new byte[2048];int n;while((n=await stream.ReadAsync(buffer,timeout.Token))>0){if(output.Length+n>32768)throw new InvalidDataException("Update response too large");output.Write(buffer,0,n);}return Encoding.UTF8.GetString(output.ToArray());}
	public void Dispose()=>http.Dispose();
}
