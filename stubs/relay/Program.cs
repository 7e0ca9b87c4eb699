// Stand-in for the relay server (wss://) that FennoVo's hosts and viewers meet through; the real
// server is outside this code. It speaks what Relay.Open expects: a challenge, a signed answer,
// the client's ID, pairing of a viewer with the host waiting under its target ID, then binary
// messages passed unchanged both ways.
//   dotnet run --project stubs/relay -- [--port 8443] [--certificate PATH.pfx]
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var settings = new ConfigurationBuilder().AddEnvironmentVariables("RELAY_").AddCommandLine(args).Build();
int port = int.Parse(settings["port"] ?? "8443");
string certificatePath = settings["certificate"] ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fennovo-relay", "relay.pfx");
var certificate = LoadOrCreateCertificate(certificatePath);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
var waiting = new ConcurrentDictionary<string, WaitingHost>();

app.Map("/relay", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    try { await Serve(socket, context.RequestAborted); }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
    finally { socket.Abort(); }
});

Console.WriteLine($"wss://localhost:{port}/relay");
Console.WriteLine(Convert.ToHexString(SHA256.HashData(certificate.RawData)));
await app.RunAsync();

async Task Serve(WebSocket socket, CancellationToken ct)
{
    var nonce = RandomNumberGenerator.GetBytes(32);
    await SendJson(socket, new { challenge = Convert.ToBase64String(nonce) }, ct);
    using var hello = JsonDocument.Parse(await ReadText(socket, ct));
    var root = hello.RootElement;
    string publicKey = root.GetProperty("publicKey").GetString() ?? "", role = root.GetProperty("role").GetString() ?? "",
        target = root.GetProperty("target").GetString() ?? "", fingerprint = root.GetProperty("certificate").GetString() ?? "";
    byte[] key;
    using (var rsa = RSA.Create())
    {
        try
        {
            rsa.ImportFromPem(publicKey);
            key = rsa.ExportSubjectPublicKeyInfo();
            var bound = Encoding.UTF8.GetBytes(Convert.ToBase64String(nonce) + "|" + role + "|" + target + "|" + fingerprint);
            if (!rsa.VerifyData(bound, Convert.FromBase64String(root.GetProperty("signature").GetString() ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException();
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException or FormatException)
        {
            await Refuse(socket, "Assinatura do dispositivo inválida.", ct);
            return;
        }
    }
    // The same public key always gets the same 10-digit ID.
    string id = (BitConverter.ToUInt64(SHA256.HashData(key), 0) % 9_000_000_000UL + 1_000_000_000UL).ToString();
    if (role == "host")
    {
        var entry = new WaitingHost(socket, id, fingerprint);
        if (!waiting.TryAdd(id, entry)) { await Refuse(socket, "Este ID já está aguardando conexão em outro anfitrião.", ct); return; }
        var buffer = new byte[65536];
        Task<WebSocketReceiveResult> pending;
        bool left = false;
        try
        {
            await SendJson(socket, new { id }, ct);
            // A message or close from the host before pairing ends its wait.
            pending = socket.ReceiveAsync(buffer, ct);
            await Task.WhenAny(pending, entry.Paired.Task);
        }
        finally
        {
            // Whoever removes the entry owns it: the host leaving, or the viewer pairing with it.
            left = waiting.TryRemove(new KeyValuePair<string, WaitingHost>(id, entry));
        }
        if (left) return;
        var viewer = await entry.Paired.Task.WaitAsync(ct);
        await Pump(socket, viewer, buffer, pending, ct);
    }
    else if (role == "viewer")
    {
        await SendJson(socket, new { id }, ct);
        if (!waiting.TryRemove(target, out var host)) { await Refuse(socket, "O computador remoto não está disponível.", ct); return; }
        await SendJson(host.Socket, new { state = "paired", peer = id, certificate = host.Certificate }, ct);
        await SendJson(socket, new { state = "paired", peer = host.Id, certificate = host.Certificate }, ct);
        host.Paired.TrySetResult(socket);
        var buffer = new byte[65536];
        await Pump(socket, host.Socket, buffer, socket.ReceiveAsync(buffer, ct), ct);
    }
    else await Refuse(socket, "Papel desconhecido.", ct);
}

// Passes messages from one side to the other unchanged; when the source closes or fails, the
// other side is closed too, which ends its own pump.
async Task Pump(WebSocket from, WebSocket to, byte[] buffer, Task<WebSocketReceiveResult> receive, CancellationToken ct)
{
    try
    {
        while (true)
        {
            var result = await receive;
            if (result.MessageType == WebSocketMessageType.Close) break;
            await to.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, ct);
            receive = from.ReceiveAsync(buffer, ct);
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
    finally
    {
        try { await to.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(2000).Token); }
        catch (Exception) { to.Abort(); }
    }
}

static async Task Refuse(WebSocket socket, string message, CancellationToken ct)
{
    await SendJson(socket, new { error = message }, ct);
    await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "", ct);
    // Waits for the client to leave, so the refusal is not lost in a reset of the connection.
    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
    wait.CancelAfter(5000);
    var buffer = new byte[1024];
    while ((await socket.ReceiveAsync(buffer, wait.Token)).MessageType != WebSocketMessageType.Close) { }
}

static Task SendJson(WebSocket socket, object value, CancellationToken ct) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, ct);

static async Task<byte[]> ReadText(WebSocket socket, CancellationToken ct)
{
    using var bytes = new MemoryStream();
    var buffer = new byte[4096];
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, ct);
        if (result.MessageType != WebSocketMessageType.Text || bytes.Length + result.Count > 65536) throw new IOException("Mensagem inválida.");
        bytes.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    return bytes.ToArray();
}

// The certificate is kept between starts, so a machine that trusts it once (stubs/trust-relay.sh)
// goes on trusting it; relay.crt beside it is its public part in PEM.
static X509Certificate2 LoadOrCreateCertificate(string path)
{
    if (!File.Exists(path))
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.ChangeExtension(path, ".crt"), created.ExportCertificatePem() + "\n");
    }
    return X509CertificateLoader.LoadPkcs12FromFile(path, null);
}

sealed record WaitingHost(WebSocket Socket, string Id, string Certificate)
{
    public TaskCompletionSource<WebSocket> Paired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
