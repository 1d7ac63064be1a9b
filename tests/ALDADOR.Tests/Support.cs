/*
 * Test helpers: a fake HTTP handler that records each request's URI and body before answering it,
 * and a temporary folder that removes itself with all its contents when disposed.
 */
using System.Net;
using System.Text;

namespace ALDADOR.Tests;

/// <summary>Answers each request with the given function and keeps the URIs and bodies it saw.</summary>
sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(Uri Uri, string Body)> Seen { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is captured before answer runs. A request without content is stored as an empty
        // string.
        Seen.Add((request.RequestUri!, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        return answer(request);
    }
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates a fresh, uniquely named directory with the prefix "aldador-".
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("aldador-").FullName;
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    public void Dispose() => Directory.Delete(Path, true);
}
