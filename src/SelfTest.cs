/*
 * These checks run in process, collect "PASS" lines and write them to self-test.txt in the
 * application folder. Each Assert throws on its first failure, so no file is written when a core
 * check fails. The core checks cover password rotation, stored password checks, the
 * private-network test, certificates, Wire framing and the size limit, rejection of service mode,
 * persistence and signing of the device identity, and incoming file transfers. The optional TLS
 * loopback test is the only part whose failure is recorded as FAIL, and it sets the exit code to 1
 * instead of throwing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text;
using System.IO.Pipes;
namespace FennoVo;
static class SelfTest
{
    public static void Run(bool network = true)
    {
        var results = new List<string>();
        void Assert(bool good, string name) { if (!good) throw new Exception(name); results.Add("PASS " + name); }
        var password = new SessionPassword();
        var firstPassword = password.Code;
        Assert(password.Verify(firstPassword), "senha temporária válida");
        password.Rotate();
        // Codes come from the range 100000000 to 999999999, so every code has exactly nine digits.
        Assert(!password.Verify(firstPassword) && password.Verify(password.Code) && password.Code.Length == 9, "senha temporária anterior invalidada após rotação");
        var s = Security.Create("Teste-local-123456");
        Assert(Security.Verify(s, "Teste-local-123456"), "senha correta");
        Assert(!Security.Verify(s, "senha incorreta"), "senha incorreta");
        // A Settings built with these arguments must reject any password.
        Assert(!Security.Verify(new Settings(false, "", "", false), "qualquer"), "acesso por senha desabilitado");
        Assert(Security.Lan(IPAddress.Parse("192.168.1.2")) && !Security.Lan(IPAddress.Parse("8.8.8.8")), "limite de rede privada");
        using var cert = Security.Certificate();
        Assert(cert.HasPrivateKey && Security.Fingerprint(cert).Length == 64, "certificado efêmero");
        using var advanced = Security.Certificate(true);
        // An ordinary certificate must not signal advanced support, and one created with true
        // must.
        Assert(!Security.SupportsAdvanced(cert) && Security.SupportsAdvanced(advanced), "negociação preserva anfitrião antigo");
        // protocolo e limites.
        using (var ms = new MemoryStream())
        {
            using (var wire = new Wire(ms))
            {
                // The same MemoryStream is written and then read back, which is why Position is
                // reset to 0.
                wire.Text(4, "RELEASE").GetAwaiter().GetResult();
                ms.Position = 0;
                var packet = wire.Read().GetAwaiter().GetResult();
                Assert(packet.Type == 4 && Encoding.UTF8.GetString(packet.Payload) == "RELEASE", "protocolo roundtrip");
                // The stream is emptied, and a header that Read must refuse with IOException is
                // written in its place.
                ms.SetLength(0);
                ms.Write([3, 127, 255, 255, 255]); ms.Position = 0;
                bool rejected = false;
                try { wire.Read().GetAwaiter().GetResult(); } catch (IOException) { rejected = true; }
                Assert(rejected, "rejeita pacote excessivo");
                using var identityUser = WindowsIdentity.GetCurrent();
                // This runs only when Enable must fail, because a successful call would set the
                // process-wide flag for good.
                if (!identityUser.IsSystem || Process.GetCurrentProcess().SessionId == 0)
                {
                    bool serviceRejected = false;
                    try { ServiceAgent.Enable(); } catch (InvalidOperationException) { serviceRejected = true; }
                    Assert(serviceRejected && !ServiceAgent.Enabled, "modo de serviço rejeita processo sem contexto autorizado");
                }
                var identityFolder = Path.Combine(Path.GetTempPath(), "MasterRemoteIdentityTest-" + Guid.NewGuid().ToString("N"));
                using (var first = new DeviceIdentity(identityFolder))
                using (var second = new DeviceIdentity(identityFolder))
                {
                    // Two instances opened on the same folder must report the same ID and key.
                    Assert(first.Id == second.Id && first.PublicKey == second.PublicKey, "identidade persistente ao reabrir");
                    using var rsa = RSA.Create(); rsa.ImportFromPem(first.PublicKey);
                    var challenge = RandomNumberGenerator.GetBytes(32);
                    // Sign returns Base64, and the signature is checked with SHA-256 and PKCS#1
                    // against the exported PEM. A fresh random challenge must fail with the same
                    // proof.
                    var proof = Convert.FromBase64String(first.Sign(challenge));
                    Assert(rsa.VerifyData(challenge, proof, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) && !rsa.VerifyData(RandomNumberGenerator.GetBytes(32), proof, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), "prova de posse vinculada ao desafio");
                    // The confirmed ID of 32 'A' characters must be what a new instance reads
                    // back.
                    first.Registered(new string('A', 32));
                    using var reopened = new DeviceIdentity(identityFolder);
                    Assert(reopened.Id == new string('A', 32), "ID confirmado persiste ao reabrir");
                }
            }
        }
        var incomingFolder = Path.Combine(Path.GetTempPath(), "MasterRemoteFiles-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(incomingFolder);
        try
        {
            using (var files = new IncomingFiles(incomingFolder))
            {
                files.Begin();
                bool escapeRejected = false;
                // A relative path that climbs out of the target folder must raise IOException.
                try { files.Start(JsonSerializer.SerializeToUtf8Bytes(new TransferHeader(@"..\fora.txt", 1))); }
                catch (IOException) { escapeRejected = true; }
                Assert(escapeRejected, "transferência rejeita caminho fora da pasta");
                byte[] expected = [10, 20, 30];
                files.Start(JsonSerializer.SerializeToUtf8Bytes(new TransferHeader("amostra.txt", expected.Length)));
                // The content arrives in two chunks of 1 and 2 bytes to check that writes are
                // joined in order.
                files.Write(expected[..1]); files.Write(expected[1..]); files.End();
                var completed = files.Complete();
                Assert(completed.Files.Count == 1 && File.ReadAllBytes(completed.Files[0]).SequenceEqual(expected), "transferência preserva o nome e os bytes");
                files.Begin();
                files.Start(JsonSerializer.SerializeToUtf8Bytes(new TransferHeader("incompleto.txt", 4)));
                files.Write(expected);
                // The header announced 4 bytes but only 3 were written, so Dispose runs while the
                // transfer is still open.
                files.Dispose();
                // The single remaining entry is the completed amostra.txt, so the partial file
                // must be gone.
                Assert(Directory.GetFileSystemEntries(incomingFolder).Length == 1, "cancelamento remove arquivo parcial");
            }
        }
        finally { Directory.Delete(incomingFolder, true); }
        if (network)
        {
            try { TlsTest().GetAwaiter().GetResult(); results.Add("PASS TLS loopback, pinning, autenticação e recusa"); }
            catch (Exception e) { results.Add("FAIL TLS loopback: " + e.GetBaseException().Message); Environment.ExitCode = 1; }
        }
        else results.Add("NOT RUN TLS loopback (modo core explícito)");
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test.txt"), results);
    }

    /// <summary>
    /// One loopback listener on an OS-chosen port serves three handshakes in turn: correct
    /// password, wrong password, and a client whose pinned fingerprint is not the server's. A
    /// single 20-second token bounds every step.
    /// </summary>
    static async Task TlsTest()
    {
        using var cert = Security.Certificate();
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // For each connection the server expects packet type 1 holding the password and
            // answers with type 2, "OK" or "DENIED".
            foreach (bool valid in new[] { true, false })
            {
                var server = Task.Run(async () =>
                {
                    using var socket = await listener.AcceptTcpClientAsync(timeout.Token);
                    using var ssl = new SslStream(socket.GetStream(), false);
                    await ssl.AuthenticateAsServerAsync(new() { ServerCertificate = cert, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, timeout.Token);
                    using var wire = new Wire(ssl);
                    var packet = await wire.Read(timeout.Token);
                    if (packet.Type != 1) throw new Exception("Tipo de autenticação");
                    bool good = Security.Verify(Security.Create("Senha-teste-123456"), Encoding.UTF8.GetString(packet.Payload));
                    await wire.Text(2, good ? "OK" : "DENIED", timeout.Token);
                });
                using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
                using (var ssl = new SslStream(client.GetStream(), false, (_, c, _, _) =>
                {
                    // Each validation writes tls-peer.txt with the issuer, the subject and both
                    // fingerprints for diagnosis. The certificate is then accepted only if its
                    // fingerprint equals the server's.
                    File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "tls-peer.txt"), "Issuer=" + c?.Issuer + "; Subject=" + c?.Subject + "; Expected=" + Security.Fingerprint(cert) + "; Received=" + (c == null ? "null" : Security.Fingerprint(c)));
                    return c != null && Security.Fingerprint(c) == Security.Fingerprint(cert);
                }))
                {
                    try { await ssl.AuthenticateAsClientAsync(new() { TargetHost = "FennoVo", EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, timeout.Token); }
                    catch (Exception e) { try { await server; } catch (Exception serverError) { throw new AggregateException(e, serverError); } throw; }
                    using var wire = new Wire(ssl); await wire.Text(1, valid ? "Senha-teste-123456" : "errada", timeout.Token);
                    var packet = await wire.Read(timeout.Token);
                    if (Encoding.UTF8.GetString(packet.Payload) != (valid ? "OK" : "DENIED")) throw new Exception("Falha de autenticação TLS");
                    // Awaiting here surfaces any exception from the server side of this round.
                    await server;
                }
            }
            // Um certificado fora do pinning deve ser recusado antes da autenticação.
            var badServer = Task.Run(async () =>
            {
                using var socket = await listener.AcceptTcpClientAsync(timeout.Token);
                using var ssl = new SslStream(socket.GetStream(), false);
                // The server ignores these two exceptions because the client is expected to abort
                // the handshake.
                try { await ssl.AuthenticateAsServerAsync(new() { ServerCertificate = cert }, timeout.Token); } catch (AuthenticationException) { } catch (IOException) { }
            });
            using var badClient = new TcpClient(); await badClient.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            using var badSsl = new SslStream(badClient.GetStream(), false, (_, c, _, _) => c != null && Security.Fingerprint(c) == new string('0', 64));
            bool rejected = false;
            try { await badSsl.AuthenticateAsClientAsync(new() { TargetHost = "FennoVo" }, timeout.Token); } catch (AuthenticationException) { rejected = true; }
            // The client is disposed before the server is awaited so that the server's pending
            // handshake ends.
            badClient.Dispose(); await badServer;
            // The round passes only if the client handshake ended in AuthenticationException.
            if (!rejected) throw new Exception("Certificado não confiável aceito");
        }
        finally { listener.Stop(); }
    }
}
