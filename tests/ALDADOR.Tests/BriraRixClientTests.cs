using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ALDADOR.Core;
using ALDADOR.Infrastructure;

namespace ALDADOR.Tests;

public class BriraRixClientTests
{
    static readonly ConnectionSettings Connection = new("cash.local", 8443, "user", "T1", false);

    /// <summary>Answers like the device's web service, by the operation named in the query.</summary>
    internal static HttpResponseMessage Device(HttpRequestMessage request, string alias)
    {
        var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query);
        var body = query["operation"] switch
        {
            "startOperation" => """{"operationId":"41"}""",
            "askOperation" => """{"operation":{"operationid":"41","state":"F","total":"1250","totalin":"2000","totalout":"-750","amountchangenotavailable":"0"},"withError":false}""",
            "askMovements" => $$$"""{"movements":{"movements":[{"AliasId":"other","PosId":"T1","Type":4,"Amount":1,"OperationId":"3"},{"AliasId":"{{{alias}}}","PosId":"T1","Type":4,"Amount":1250,"OperationId":"41"}]}}""",
            "finishOperation" => "{}",
            _ => null
        };
        return Handler.Json(body is null ? """{"code":5}""" : $$$"""{"code":1,"response":{"errorMessage":"none","operation":{{{body}}}}}""");
    }

    [Fact]
    public async Task Start_ask_cancel_and_find_by_alias_speak_the_device_protocol()
    {
        var record = new PaymentRecord { AmountCents = 1250, Connection = Connection };
        var handler = new Handler(r => Device(r, record.LocalId));
        using var client = new BriraRixClient(Connection, "pw&1", handler);
        Assert.Equal("41", await client.StartAsync(1250, record.LocalId, default));
        var snapshot = await client.AskAsync("41", default);
        Assert.Equal(("F", 2000L, -750L), (snapshot.State, snapshot.TotalIn, snapshot.TotalOut));
        await client.CancelAsync("41", default);
        Assert.Equal("41", await client.FindByAliasAsync(record, default));
        var start = handler.Seen[0].Uri;
        Assert.Equal("https://cash.local:8443/Brirarix3WS/index3.php", start.GetLeftPart(UriPartial.Path));
        Assert.Contains("password=pw%261", start.Query);
        Assert.Contains("type=4", start.Query);
        Assert.Contains($"aliasid={record.LocalId}", start.Query);
        Assert.Contains("type=2", handler.Seen[2].Uri.Query);
        var refused = await Assert.ThrowsAsync<BriraRixException>(() => client.TestAsync(default));
        Assert.Equal(5, refused.Code);
    }

    [Fact]
    public async Task Unreadable_or_failed_answers_carry_no_code()
    {
        using var broken = new BriraRixClient(Connection, "pw", new Handler(_ => Handler.Json("""{"code":1,"response":{"errorMessage":"none","operation":{"operation":{"operationid":"9"}}}}""")));
        Assert.Null((await Assert.ThrowsAsync<BriraRixException>(() => broken.AskAsync("9", default))).Code);
        using var down = new BriraRixClient(Connection, "pw", new Handler(_ => throw new HttpRequestException()));
        Assert.Null((await Assert.ThrowsAsync<BriraRixException>(() => down.StartAsync(100, "a", default))).Code);
        using var http = new BriraRixClient(Connection, "pw", new Handler(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError)));
        Assert.Null((await Assert.ThrowsAsync<BriraRixException>(() => http.TestAsync(default))).Code);
    }

    [Fact]
    public async Task The_first_trusted_certificate_is_kept_and_another_one_is_refused()
    {
        using var folder = new TempFolder();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var connection = new ConnectionSettings("localhost", ((IPEndPoint)listener.LocalEndpoint).Port, "user", "T1", false);
        async Task<Exception?> TestWith(X509Certificate2 certificate)
        {
            var served = Task.Run(async () =>
            {
                using var tcp = await listener.AcceptTcpClientAsync();
                using var tls = new SslStream(tcp.GetStream());
                var request = new StringBuilder(); var buffer = new byte[1024]; var read = 1;
                try
                {
                    // Under TLS 1.3 the client checks the certificate after the server's handshake and then closes.
                    await tls.AuthenticateAsServerAsync(certificate);
                    while (read > 0 && !request.ToString().Contains("\r\n\r\n")) request.Append(Encoding.ASCII.GetString(buffer, 0, read = await tls.ReadAsync(buffer)));
                    var body = """{"code":1,"response":{"errorMessage":"none"}}""";
                    await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                }
                catch (Exception) { }
            });
            using var client = new BriraRixClient(connection, "pw", certificateFile: folder["brirarix-certificates.txt"]);
            var error = await Record.ExceptionAsync(() => client.TestAsync(default));
            await served;
            return error;
        }
        static X509Certificate2 SelfSigned() =>
            new CertificateRequest("CN=localhost", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var device = SelfSigned();
        Assert.Null(await TestWith(device));
        Assert.Null(await TestWith(device));
        Assert.IsType<BriraRixException>(await TestWith(SelfSigned()));
        listener.Stop();
    }
}
