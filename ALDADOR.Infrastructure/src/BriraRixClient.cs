/*
 * Talks to a BriraRix device over HTTPS. Every operation is a GET to one fixed path, with a query
 * that carries the operation name, the user, the password and any extra fields. Every reply passes
 * through BriraRixParser.Parse before the caller reads it, and transport or timeout failures
 * become BriraRixException. Later calls address an operation by its id, and FindByAliasAsync
 * recovers that id from a PaymentRecord whose LocalId was sent as the alias. When certificate
 * trust is switched on, the first certificate a host and port present is pinned in a file.
 */
using ALDADOR.Core;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ALDADOR.Infrastructure;

public sealed class BriraRixClient:IBriraRix,IDisposable
{
    private readonly HttpClient http;private readonly ConnectionSettings settings;private readonly string password;
    /// <summary>
    /// The settings are validated with Demo forced off before anything is stored, and an exception
    /// from that validation stops construction.
    /// </summary>
    public BriraRixClient(ConnectionSettings settings,string password,HttpMessageHandler? testHandler=null,string? certificateFile=null)
    {new AppSettings{Connection=settings with{Demo=false}}.Validate();
        this.settings=settings;this.password=password;
        // With the trust flag set, a certificate with no policy errors passes; otherwise the pin
        // file decides, and with no file the certificate fails. Without the flag, default
        // validation applies.
        HttpMessageHandler selected=testHandler??new SocketsHttpHandler
        {AllowAutoRedirect=false,UseCookies=false,ConnectTimeout=TimeSpan.FromSeconds(4),
         ActivityHeadersPropagator=null,
         SslOptions=settings.TrustBriraRixCertificate?new(){RemoteCertificateValidationCallback=(_,certificate,_,errors)=>errors==SslPolicyErrors.None||certificate is not null&&certificateFile is not null&&Trusted(certificateFile,settings,certificate)}:new()};
        // Eight seconds overall and a 1,048,576-byte response buffer, while the handler limits
        // connecting alone to four seconds.
        http=new HttpClient(selected);http.Timeout=TimeSpan.FromSeconds(8);http.MaxResponseContentBufferSize=1_048_576;
    }
    /// <summary>
    /// The trusted BriraRix certificate: the first one a host presents is kept in the file, and later
    /// connections to that host accept only that certificate.
    /// </summary>
    public static bool Trusted(string file,ConnectionSettings settings,X509Certificate certificate)
    {var host=$"{settings.Host}:{settings.Port} ";var pin=host+certificate.GetCertHashString(HashAlgorithmName.SHA256);
        // The trailing space ends the prefix, so port 44 never matches a line kept for port 443,
        // and only the first matching line counts.
        var kept=File.Exists(file)?File.ReadLines(file).FirstOrDefault(line=>line.StartsWith(host,StringComparison.Ordinal)):null;
        // A certificate whose SHA-256 hash string differs from the kept line is rejected by an
        // exact ordinal comparison.
        if(kept is null)File.AppendAllLines(file,[pin]);return kept is null||kept==pin;}
    private async Task<JsonDocument> Send(string operation,CancellationToken ct,params (string,string)[] extra)
    {var fields=new List<(string,string)>{("operation",operation),("name",settings.User),("password",password)};fields.AddRange(extra);
        var builder=new UriBuilder(Uri.UriSchemeHttps,settings.Host,settings.Port,"/Brirarix3WS/index3.php");
        // Credentials come first in the query, followed by the extra fields in the order given,
        // with each name and value percent-escaped.
        builder.Query=string.Join("&",fields.Select(f=>$"{Uri.EscapeDataString(f.Item1)}={Uri.EscapeDataString(f.Item2)}"));
        try{using var request=new HttpRequestMessage(HttpMethod.Get,builder.Uri);request.Headers.Accept.ParseAdd("application/json");
            // Waits for the whole body, which the client limits to the buffer size set in the
            // constructor.
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseContentRead,ct).ConfigureAwait(false);
            if(!response.IsSuccessStatusCode)throw new BriraRixException($"BriraRix HTTP-Fehler {(int)response.StatusCode}.");
            // A BriraRixException from the parser for a rejected or malformed reply passes through
            // the catch blocks below unchanged. The caller owns the returned document and must
            // dispose it.
            return BriraRixParser.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));}
        catch(HttpRequestException)
        {throw new BriraRixException("BriraRix nicht erreichbar oder TLS-Zertifikat nicht vertrauenswürdig.");}
        catch(OperationCanceledException)
        {throw new BriraRixException("BriraRix-Zeitüberschreitung. Ausgang der Anfrage möglicherweise unbekannt.");}
    }
    public async Task TestAsync(CancellationToken ct)
    {using var _=await Send("doTest",ct);}
    public async Task<(string SerialNumber,string PhysicalId)> IdentityAsync(CancellationToken ct)
    {using var document=await Send("getBrirarixId",ct);var response=BriraRixParser.Field(document.RootElement,"response");
        var serial=BriraRixParser.Text(response,"numSerieBrirarix").Trim();var physicalId=BriraRixParser.Text(response,"idBrirarix").Trim();
        // An empty device id is allowed, but the serial must not be blank. Both are limited to 128
        // characters with no control characters.
        if(string.IsNullOrWhiteSpace(serial)||serial.Length>128||serial.Any(char.IsControl)||physicalId.Length>128||physicalId.Any(char.IsControl))
        throw new BriraRixException("BriraRix liefert keine gültige Seriennummer.");return(serial,physicalId);}
    public async Task<bool> DiagnosisAsync(CancellationToken ct)
    {using var document=await Send("getDiagnosis",ct);
        return BriraRixParser.Boolean(BriraRixParser.Field(BriraRixParser.Field(document.RootElement,"response"),"operation"),"WithError");}
    public async Task<string?> ExecutingAsync(CancellationToken ct)
    {using var document=await Send("askOperationExecuting",ct);
        var operation=BriraRixParser.Field(BriraRixParser.Field(document.RootElement,"response"),"operation");
        // "-1" means nothing is running and gives null; any other value must be a non-negative
        // integer.
        return BriraRixParser.Text(operation,"OperationId")=="-1"?null:BriraRixParser.OperationId(operation,"OperationId");}
    /// <summary>
    /// Zero and long.MinValue are refused, the latter because Math.Abs of it would overflow, and an
    /// alias may have at most 50 characters.
    /// </summary>
    public async Task<string> StartAsync(long cents,string alias,CancellationToken ct)
    {if(cents==0||cents==long.MinValue||alias.Length>50)throw new ArgumentOutOfRangeException(nameof(cents));
        var parameters=JsonSerializer.Serialize(new{amount=Math.Abs(cents).ToString(System.Globalization.CultureInfo.InvariantCulture)});
        // The sign picks the type and only the magnitude is sent, so -1250 becomes type "3" with
        // parameters {"amount":"1250"}.
        using var document=await Send("startOperation",ct,("type",cents<0?"3":"4"),("posid",settings.TerminalId),("aliasid",alias),("parameters",parameters));
        return BriraRixParser.OperationId(BriraRixParser.Field(BriraRixParser.Field(document.RootElement,"response"),"operation"),"operationId");}
    public async Task AcknowledgeAsync(string id,CancellationToken ct){using var _=await Send("acknowledgeOperationId",ct,("operationId",id));}
    public async Task<DeviceSnapshot> AskAsync(string id,CancellationToken ct)
    {using var document=await Send("askOperation",ct,("operationId",id));return BriraRixParser.Snapshot(document,id);}
    public async Task CancelAsync(string id,CancellationToken ct){using var _=await Send("finishOperation",ct,("operationId",id),("type","2"));}
    public async Task ImportAsync(string id,CancellationToken ct){using var _=await Send("setOperationImported",ct,("operationId",id));}
    public async Task<string?> FindByAliasAsync(PaymentRecord record,CancellationToken ct)
    {
        // askMovements uses local terminal dates.
        // Boundaries are safely widened by one day and exact metadata is reconciled below.
        using var document=await Send("askMovements",ct,("fromDate",record.CreatedAt.LocalDateTime.AddDays(-1).ToString("yyyy-MM-dd_HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture))
            ,("toDate",DateTime.Now.AddDays(1).ToString("yyyy-MM-dd_HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture)),("group","false"),
            ("operationType",record.AmountCents<0?"[{\"Id\":3}]":"[{\"Id\":4}]"));
        var movements=BriraRixParser.Field(BriraRixParser.Field(BriraRixParser.Field(BriraRixParser.Field(document.RootElement,"response"),"operation"),"movements"),"movements");
        // A missing level already throws in Field, and a list that is present but not an array is
        // also rejected instead of being read as empty.
        if(movements.ValueKind!=JsonValueKind.Array)throw new BriraRixException("Vorgangsliste ist nicht eindeutig lesbar.");
        var matches=new List<string>();
        // An alias match whose terminal, type or amount differs from the record throws instead of
        // being skipped, and so does a second match.
        foreach(var movement in movements.EnumerateArray())
        {if(movement.TryGetProperty("AliasId",out var aliasValue)&&aliasValue.ValueKind==JsonValueKind.String&&aliasValue.GetString()==record.LocalId)
            {if(BriraRixParser.Text(movement,"PosId")!=record.Connection.TerminalId||BriraRixParser.Integer(movement,"Type")!=(record.AmountCents<0?3:4)||
                BriraRixParser.Integer(movement,"Amount")!=Math.Abs(record.AmountCents))
                    throw new BriraRixException("Alias gefunden, aber Terminal oder Betrag widerspricht dem Journal.");
                matches.Add(BriraRixParser.OperationId(movement,"OperationId"));}}
        if(matches.Count>1)throw new BriraRixException("Mehrere Vorgänge mit derselben Alias-ID. Manuelle Klärung erforderlich.");
        return matches.SingleOrDefault(); // null only means no match within the queried date range.
    }
    public void Dispose()=>http.Dispose();
}
