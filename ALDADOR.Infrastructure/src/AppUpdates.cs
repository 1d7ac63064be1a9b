/*
 * Fixes where update metadata and installers live and checks release metadata JSON before it
 * becomes an AppRelease. CheckAsync fetches the metadata with a short-lived client and hands the
 * text to Parse, which checks each field against fixed rules.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ALDADOR.Infrastructure;

public static class AppUpdates
{
    public static Uri Metadata(bool legacy)=>new("https://updates.vendor.example/"+(legacy?"latest-win7.json":"latest.json"));
    /// <summary>
    /// For each flag only two exact absolute URLs pass, so an extra query, a fragment or another
    /// file name fails.
    /// </summary>
    public static bool IsDownload(Uri url,bool legacy=false)
    {var file=legacy?"latest-win7.msi":"latest.msi";return url.AbsoluteUri=="https://updates.vendor.example/"+file||url.AbsoluteUri=="https://download.vendor.example/"+file;}
    public static Version ParseVersion(string value)
    {if(!Regex.IsMatch(value,@"\A[0-9]+(?:\.[0-9]+){1,3}\z")||!Version.TryParse(value,out var parsed))throw new FormatException("Unsupported release version.");
        // Version.TryParse leaves missing parts at -1 and Math.Max turns them into 0, so "1.2"
        // becomes 1.2.0.0.
        return new Version(parsed.Major,parsed.Minor,Math.Max(0,parsed.Build),Math.Max(0,parsed.Revision));}
    public static AppRelease Parse(string json,bool legacy)
    {using var document=JsonDocument.Parse(json);var root=document.RootElement;var fields=new HashSet<string>(StringComparer.Ordinal);
        foreach(var property in root.EnumerateObject())if(!fields.Add(property.Name))throw new FormatException("Duplicate release field.");
        var version=root.GetProperty("version").GetString()??"";ParseVersion(version);
        // Comparing raw with AbsoluteUri rejects any spelling the Uri class would rewrite, such as
        // an upper-case host.
        var raw=root.GetProperty("url").GetString();if(!Uri.TryCreate(raw,UriKind.Absolute,out var url)||!IsDownload(url,legacy)||raw!=url.AbsoluteUri)throw new FormatException("Unexpected download URL.");
        var size=root.GetProperty("size").GetInt64();var sha=root.GetProperty("sha256").GetString()??"";
        if(size<=0||!Regex.IsMatch(sha,@"\A[0-9a-fA-F]{64}\z"))throw new FormatException("Invalid release metadata.");
        return new AppRelease(version,url,size,sha);
    }
    public static async Task<AppRelease> CheckAsync(bool legacy)
    {using var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,SslProtocols=SslProtocols.Tls12};
     // No redirects, a ten-second timeout and at most 20,000 buffered response bytes.
     using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(10),MaxResponseContentBufferSize=20_000};
     using var response=await client.GetAsync(Metadata(legacy)).ConfigureAwait(false);response.EnsureSuccessStatusCode();
     return Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false),legacy);}
}
