/*
 * Streams an update installer from a validated AppRelease into "update.msi" in the given folder,
 * computing a SHA-256 and reporting whole percents as it goes. The bytes go to a ".partial" file,
 * which is renamed only when both size and hash match the release. The finally block deletes that
 * file on any failure.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;

namespace ALDADOR.Infrastructure;

public sealed class AppUpdateDownload : IDisposable
{
    /// <summary>
    /// Upper bound in bytes for release.Size, checked before any request is sent.
    /// </summary>
    public const long MaximumSize=536870912;
    readonly HttpClient http;
    public AppUpdateDownload(HttpMessageHandler? handler=null)
    {
        // The default handler refuses redirects and cookies and allows only TLS 1.2.
        var selected=handler ?? new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,SslProtocols=SslProtocols.Tls12};
        // The client has no timeout of its own, so the ten-minute linked token in DownloadAsync is
        // the only deadline.
        http=new(selected){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
    }
    public async Task<string> DownloadAsync(AppRelease release,bool legacy,string folder,IProgress<int>? progress=null,CancellationToken ct=default)
    {
        // Re-runs the metadata rules on the release and throws away the result, so only a thrown
        // FormatException matters here.
        AppUpdates.Parse(JsonSerializer.Serialize(new{version=release.Version,url=release.Download.AbsoluteUri,size=release.Size,sha256=release.Sha256}),legacy);
        if(release.Size>MaximumSize)throw new InvalidDataException("Update ist zu groß.");
        Directory.CreateDirectory(folder);
        var destination=Path.Combine(folder,"update.msi");var partial=destination+".partial";
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            using var response=await http.GetAsync(release.Download,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length is accepted, and the running count in the read loop then
            // caps the body.
            if(response.Content.Headers.ContentLength is{}expected&&expected!=release.Size)throw new InvalidDataException("Updategröße stimmt nicht mit der Freigabe überein.");
            using var source=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var hash=SHA256.Create();long received=0;int last=-1;var buffer=new byte[64*1024];
            using(var target=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,useAsync:true))
            {int read;while((read=await source.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0)
            {received+=read;if(received>release.Size)throw new InvalidDataException("Update ist größer als angekündigt.");
                hash.TransformBlock(buffer,0,read,buffer,0);await target.WriteAsync(buffer,0,read,timeout.Token).ConfigureAwait(false);
                // Example: for a 1,000,000-byte release, the first 65,536 bytes give 6, which is
                // reported once.
                var percent=(int)(received*100/release.Size);if(percent!=last){last=percent;progress?.Report(percent);}}
                hash.TransformFinalBlock([],0,0);
                // A short body ends the loop without an error, so the byte total is checked as
                // well as the hash.
                if(received!=release.Size||!string.Equals(string.Concat(hash.Hash!.Select(b=>b.ToString("x2"))),release.Sha256,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Updateprüfung fehlgeschlagen (Größe oder SHA256). Bitte erneut versuchen.");
                await target.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            // Any earlier update.msi is overwritten, and after the move no partial file is left
            // for the finally block to delete.
            File.Move(partial,destination,true);return destination;
        }
        finally{if(File.Exists(partial))File.Delete(partial);}
    }
    public void Dispose()=>http.Dispose();
}
