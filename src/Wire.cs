using System.Net.WebSockets;
using System.Text;

namespace FennoVo;

/// <summary>The packet types of a file transfer, as RemoteFiles.Send writes them.</summary>
internal static class WireType
{
    public const byte FileBegin = 9, FileChunk = 10, FileEnd = 11, FileStart = 12, FileDone = 13, FileAbort = 14;
}

/// <summary>
/// Packets over a stream: one type byte, a four-byte big-endian length and the payload. Sends from
/// several tasks are written one whole packet at a time.
/// </summary>
internal sealed class Wire(Stream stream) : IDisposable
{
    /// <summary>Larger than any frame or file chunk; a longer length is refused before it is read.</summary>
    public const int MaxPayload = 32 * 1024 * 1024;
    private readonly SemaphoreSlim writing = new(1, 1);

    public async Task Send(byte type, byte[] payload, CancellationToken ct = default)
    {
        var packet = new byte[5 + payload.Length];
        packet[0] = type;
        packet[1] = (byte)(payload.Length >> 24); packet[2] = (byte)(payload.Length >> 16); packet[3] = (byte)(payload.Length >> 8); packet[4] = (byte)payload.Length;
        payload.CopyTo(packet, 5);
        await writing.WaitAsync(ct);
        try
        {
            await stream.WriteAsync(packet, 0, packet.Length, ct);
            await stream.FlushAsync(ct);
        }
        finally { writing.Release(); }
    }

    public Task Text(byte type, string text, CancellationToken ct = default) => Send(type, Encoding.UTF8.GetBytes(text), ct);

    public async Task<(byte Type, byte[] Payload)> Read(CancellationToken ct = default)
    {
        var header = new byte[5];
        await stream.ReadExactlyAsync(header, ct);
        int length = header[1] << 24 | header[2] << 16 | header[3] << 8 | header[4];
        if (length < 0 || length > MaxPayload) throw new IOException("Pacote excede o limite do protocolo.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct);
        return (header[0], payload);
    }

    public void Dispose() => stream.Dispose();
}

/// <summary>
/// A stream over the relay's WebSocket: each write is one binary message, reads return message
/// bytes of any size, and the peer's close ends the stream. A connection silent for longer than the
/// keep-alive interval plus KeepAliveTimeout is dropped.
/// </summary>
internal sealed class WebSocketStream(ClientWebSocket socket) : Stream
{
    private readonly TimeSpan silence = socket.Options.KeepAliveTimeout == Timeout.InfiniteTimeSpan
        ? Timeout.InfiniteTimeSpan : socket.Options.KeepAliveInterval + socket.Options.KeepAliveTimeout;
    private bool ended;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        while (!ended)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (silence != Timeout.InfiniteTimeSpan) wait.CancelAfter(silence);
            WebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), wait.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                socket.Abort();
                throw new IOException("O servidor de conexão parou de responder.");
            }
            if (result.MessageType == WebSocketMessageType.Close) { ended = true; break; }
            if (result.Count > 0) return result.Count;
        }
        return 0;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        socket.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) socket.Dispose();
        base.Dispose(disposing);
    }
}
