using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ALDADOR.Infrastructure;

public static class LicenseKeyFormat
{
    /// <summary>
    /// The canonical key "ALDADOR-" plus four groups of eight letters or digits, upper case, from
    /// input with any case, spaces, dashes or without the prefix. Input that does not hold such a
    /// key comes back trimmed and upper case; it never throws.
    /// </summary>
    public static string Normalize(string? key)
    {
        var text = (key ?? "").Trim().ToUpperInvariant();
        var characters = new string(text.Where(char.IsAsciiLetterOrDigit).ToArray());
        if (characters.StartsWith("ALDADOR", StringComparison.Ordinal)) characters = characters[7..];
        return characters.Length == 32 ? "ALDADOR-" + string.Join("-", Enumerable.Range(0, 4).Select(i => characters.Substring(i * 8, 8))) : text;
    }
}

/// <summary>
/// The installation id, kept for good, and the cached licence in license.dat. Writing and
/// deleting put the marker license-write.pending down first and take it away last, so an
/// unfinished change is seen on the next load.
/// </summary>
public sealed class LicenseStorage(string folder)
{
    private string Marker => Path.Combine(folder, "license-write.pending");
    private string LicenseFile => Path.Combine(folder, "license.dat");

    public string InstallationId()
    {
        var path = Path.Combine(folder, "installation-id");
        if (File.Exists(path) && Guid.TryParseExact(File.ReadAllText(path).Trim(), "N", out var id)) return id.ToString("N");
        Directory.CreateDirectory(folder);
        var created = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, created);
        return created;
    }

    public void Save(LicenseCache cache)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Marker, "save");
        AtomicJson.Save(LicenseFile, cache);
        File.Delete(Marker);
    }

    /// <summary>
    /// Null when no licence is stored. Throws InvalidDataException while an unfinished write or
    /// delete left its marker.
    /// </summary>
    public LicenseCache? Load()
    {
        if (File.Exists(Marker)) throw new InvalidDataException("Lizenzdatei unvollständig geschrieben oder gelöscht. Lizenz erneut löschen oder aktivieren.");
        return AtomicJson.Load<LicenseCache>(LicenseFile);
    }

    /// <summary>
    /// A license.dat that cannot be deleted leaves the marker and throws IOException.
    /// </summary>
    public void Delete()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Marker, "delete");
        File.Delete(LicenseFile);
        File.Delete(Marker);
    }
}

/// <summary>
/// A token is base64url(payload JSON) "." base64url(ECDSA P-256 SHA-256 signature of the payload).
/// </summary>
public sealed class LicenseVerifier(byte[]? subjectPublicKeyInfo)
{
    /// <summary>
    /// The vendor's public key is not part of these sources, so this verifier holds none and no
    /// token verifies: real mode stays locked.
    /// </summary>
    public static LicenseVerifier Production() => new(null);

    public bool Verify(byte[] payload, byte[] signature)
    {
        if (subjectPublicKeyInfo is null) return false;
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        return key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
    }
}

public sealed class LicenseState(string installationId, LicenseVerifier verifier, Action<LicenseCache> persist)
{
    public string InstallationId { get; } = installationId;
    public LicenseCache? Cache { get; private set; }
    public string? RejectionReason { get; private set; }

    /// <summary>
    /// Accepts an active token whose signature verifies and that names the request's key,
    /// installation id, serial and nonce; the cache is then set and persisted. Otherwise
    /// RejectionReason tells why (the server's reason for a refused licence) and nothing is
    /// stored.
    /// </summary>
    public bool Accept(string? token, LicenseRequest request)
    {
        var parts = (token ?? "").Split('.');
        try
        {
            if (parts.Length != 2) return Reject("invalid_token");
            var payload = Base64Url(parts[0]);
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            var decision = new LicenseDecision(Text("status"), Text("reason"), root.TryGetProperty("issuedAt", out var issued) && issued.TryGetInt64(out var at) ? at : 0);
            if (decision.Status != "active") return Reject(decision.Reason.Length > 0 ? decision.Reason : decision.Status);
            if (!verifier.Verify(payload, Base64Url(parts[1]))) return Reject("invalid_signature");
            if (Text("licenseKey") != request.licenseKey || Text("installationId") != request.installationId || Text("installationId") != InstallationId ||
                Text("brirarixSerial") != request.brirarixSerial || Text("nonce") != request.nonce) return Reject("request_mismatch");
            var cache = new LicenseCache(request.licenseKey, request.brirarixSerial, request.nonce, token!, decision.IssuedAt);
            persist(cache);
            Cache = cache;
            RejectionReason = null;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException) { return Reject("invalid_token"); }
    }

    private bool Reject(string reason) { RejectionReason = reason; return false; }

    private static byte[] Base64Url(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));

    public bool Allows(string serial) => Cache is not null && Cache.Serial == serial;

}

/// <summary>
/// The licence server: activate and check answer {"token": …} to a LicenseRequest.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient http;
    public LicenseClient(HttpMessageHandler? handler = null)
    {
        var primary = handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, SslProtocols = SslProtocols.Tls12 };
        http = new HttpClient(primary) { BaseAddress = new(RemoteDiagnosticsClient.Origin), Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32768 };
    }

    public Task<string?> ActivateAsync(LicenseRequest request, CancellationToken ct) => TokenAsync("v1/licenses/activate", request, ct);

    public Task<string?> CheckAsync(LicenseRequest request, CancellationToken ct) => TokenAsync("v1/licenses/check", request, ct);

    private async Task<string?> TokenAsync(string path, LicenseRequest request, CancellationToken ct)
    {
        using var response = await http.PostAsync(path, new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json"), ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return document.RootElement.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String ? token.GetString() : null;
    }

    public async Task<LicenseReachability> ProbeAsync(CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync("v1/health", ct);
            return response.IsSuccessStatusCode ? new(true, "Lizenzserver erreichbar.") : new(false, $"Lizenzserver antwortet mit HTTP {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return new(false, "Lizenzserver nicht erreichbar."); }
    }

    public void Dispose() => http.Dispose();
}
