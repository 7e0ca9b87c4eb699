using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace FennoVo.Tests;

/// <summary>A viewer that speaks the session protocol packet by packet, to check the host's answers.</summary>
internal sealed class RawViewer : IDisposable
{
    private static readonly Lazy<DeviceIdentity> identity = new(() => new DeviceIdentity(Path.Combine(Path.GetTempPath(), "fennovo-raw-viewer")));
    private readonly Stream stream;
    private readonly SslStream tls;
    public Wire Wire { get; }
    public string Answer { get; private set; } = "";
    public string Password { get; private set; } = "";
    public SessionDetails? Details { get; private set; }

    private RawViewer(Stream stream)
    {
        this.stream = stream;
        tls = new SslStream(stream, false, (_, certificate, _, _) => certificate is not null);
        Wire = new Wire(tls);
    }

    /// <summary>
    /// Opens a session to the host with an advanced request (18), or a plain one (1); the host's
    /// answer is in Answer. Without a password, the one the host shows once TLS is up is sent.
    /// </summary>
    public static RawViewer Open(MainForm host, string? password = null, string resume = "", bool advanced = true)
    {
        var hostId = SessionTests.HostId(host);
        return Ui.Await(Task.Run(async () =>
    {
        // The host registers again after each session; until then the relay refuses.
        Stream stream;
        for (int tries = 0; ; tries++)
            try { stream = await Relay.Open(Environment.GetEnvironmentVariable("FENNOVO_RELAY_URL")!, identity.Value, false, hostId, _ => { }, CancellationToken.None); break; }
            catch (IOException) when (tries < 60) { await Task.Delay(500); }
        var viewer = new RawViewer(stream);
        await viewer.tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "FennoVo", EnabledSslProtocols = SslProtocols.Tls12 }, CancellationToken.None);
        password ??= (string)host.Invoke(new Func<string>(() => SessionTests.TemporaryPassword(host)));
        viewer.Password = password;
        if (advanced) await viewer.Wire.Text(18, JsonSerializer.Serialize(new AccessRequest(password, resume)));
        else await viewer.Wire.Text(1, password);
        var answer = await viewer.Wire.Read();
        viewer.Answer = Encoding.UTF8.GetString(answer.Payload);
        if (advanced && viewer.Answer == "OK") viewer.Details = JsonSerializer.Deserialize<SessionDetails>((await viewer.Wire.Read()).Payload);
        return viewer;
    }), 90);
    }

    public static string ViewerId => identity.Value.Id;

    public void Send(byte type, string text) => Ui.Await(Wire.Text(type, text));
    public void Send(byte type, byte[] payload) => Ui.Await(Wire.Send(type, payload));

    /// <summary>The next packet of the given type; frames are acknowledged and other packets skipped on the way.</summary>
    public (byte Type, byte[] Payload) Next(byte type, int seconds = 30) => Ui.Await(Task.Run(async () =>
    {
        while (true)
        {
            var packet = await Wire.Read();
            if (packet.Type == 24) await Wire.Send(17, []);
            if (packet.Type == type) return packet;
        }
    }), seconds);

    public string NextText(byte type, int seconds = 30) => Encoding.UTF8.GetString(Next(type, seconds).Payload);

    public void Dispose()
    {
        tls.Dispose();
        stream.Dispose();
    }
}
