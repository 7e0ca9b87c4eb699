/*
 * This file captures monitors as JPEG bytes and streams them through Wire until cancelled. In
 * realtime mode each frame takes one of two credits, and the viewer gives it back through
 * Acknowledge. This caps unconfirmed frames in flight, and a frame that is skipped as identical
 * returns its credit at once. Capture enters DesktopScope only for the screen copy. It then
 * downscales and encodes according to a quality level, and Adjust moves that level from measured
 * loop times. ServiceAgent holds the process-wide service flag, asks a per-session pipe to raise
 * Ctrl+Alt+Del, and listens on another pipe for a stop request.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.IO.Pipes;
namespace FennoVo;
sealed class ScreenFrames : IDisposable
{
    static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    /// <summary>
    /// MaxSide and Quality are parallel tables indexed by level. Level 0 allows the largest size
    /// and the highest quality, and each higher level lowers both.
    /// </summary>
    static readonly int[] MaxSide = [3840, 2560, 1920, 1600];
    static readonly long[] Quality = [88, 82, 76, 68];
    readonly SemaphoreSlim credits = new(2, 2);
    /// <summary>
    /// The capture and scaled bitmaps are reused between frames. The slow and fast fields count
    /// consecutive frames for Adjust.
    /// </summary>
    Bitmap? capture, scaled; int level, slow, fast, monitorIndex; MonitorDescription[] monitors = [];
    /// <summary>
    /// The primary screen comes first, and the others follow in ordinal name order. The list is
    /// capped at 32 entries, so an index always fits in the single prefix byte that Send writes.
    /// </summary>
    public static MonitorDescription[] ListMonitors() => Screen.AllScreens.OrderByDescending(screen => screen.Primary).ThenBy(screen => screen.DeviceName, StringComparer.Ordinal).Take(32).Select(screen => new MonitorDescription(screen.DeviceName, screen.Bounds.Width, screen.Bounds.Height)).ToArray();
    public void SetMonitors(MonitorDescription[] value) => monitors = value;
    /// <summary>
    /// The index is written with Volatile because another thread can change it while Send reads it
    /// once per frame.
    /// </summary>
    public void SelectMonitor(int index) => Volatile.Write(ref monitorIndex, index);
    /// <summary>
    /// This falls back to the primary screen when the name is null or matches no current screen.
    /// </summary>
    public static Rectangle MonitorBounds(string? name) => (name == null ? null : Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName == name))?.Bounds ?? Screen.PrimaryScreen!.Bounds;
    public void Acknowledge()
    {
        // Um retorno sem imagem em trânsito indica desincronização e encerra a
        // conexão, em vez de deixar a contagem de créditos crescer no viewer.
        try { credits.Release(); }
        catch (SemaphoreFullException) { throw new IOException("Confirmação de imagem inesperada."); }
    }

    public async Task Send(Wire wire, bool realtime, CancellationToken ct)
    {
        byte[]? previous = null;
        long lastSent = 0;
        while (!ct.IsCancellationRequested)
        {
            long start = Stopwatch.GetTimestamp();
            if (realtime)
            {
                // The loop blocks here until Acknowledge returns a credit or the token is
                // cancelled.
                await credits.WaitAsync(ct);
            }
            int index = Volatile.Read(ref monitorIndex);
            // Once a monitor list has been set, the JPEG is prefixed with the monitor index and
            // sent as packet 24 instead of 3. For example, a 1000-byte JPEG for monitor 1 becomes
            // 1001 bytes, with 1 at offset 0.
            var frame = Capture(realtime, index); byte packet = 3; if (monitors.Length > 0) { var withIndex = new byte[frame.Length + 1]; withIndex[0] = (byte)index; frame.CopyTo(withIndex, 1); frame = withIndex; packet = 24; }
            // isenta apenas imagens idênticas dentro da janela de captura da
            // mesma tela; se nada visível mudou no último segundo, mantém o refresh.
            if (realtime && previous != null && Stopwatch.GetElapsedTime(lastSent).TotalMilliseconds < 1000 && frame.AsSpan().SequenceEqual(previous)) { credits.Release(); }
            else { await wire.Send(packet, frame, ct); previous = realtime ? frame : null; lastSent = Stopwatch.GetTimestamp(); }
            // The elapsed time covers the credit wait, the capture, the encode and the send.
            int elapsed = (int)Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            if (realtime) Adjust(elapsed);
            // Realtime mode aims at a 50 ms cycle; for example, a 30 ms iteration sleeps 20 ms and
            // a 70 ms iteration does not sleep. Otherwise the loop waits a fixed 125 ms.
            await Task.Delay(realtime ? Math.Max(0, 50 - elapsed) : 125, ct);
        }
    }
    /// <summary>
    /// Three consecutive frames over 85 ms raise the level, and 50 consecutive frames under 55 ms
    /// lower it. Both counters restart after any change. A frame between 55 and 85 ms resets both
    /// counters.
    /// </summary>
    void Adjust(int elapsed)
    {
        slow = elapsed > 85 ? slow + 1 : 0; fast = elapsed < 55 ? fast + 1 : 0;
        if (slow >= 3 && level < MaxSide.Length - 1) { level++; slow = fast = 0; }
        if (fast >= 50 && level > 0) { level--; slow = fast = 0; }
    }
    byte[] Capture(bool realtime, int index)
    {
        Rectangle bounds; Bitmap image;
        // Only the screen copy runs on the input desktop. The thread is restored before scaling
        // and encoding.
        using (DesktopScope.EnterActive())
        {
            bounds = MonitorBounds(monitors.Length == 0 ? null : monitors[index].Name);
            // The bitmap is reallocated only when the monitor size changes.
            EnsureBitmap(ref capture, bounds.Size);
            using var g = Graphics.FromImage(capture!); g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        }
        image = capture!;
        if (realtime)
        {
            // For example, at level 2 a 3840x2160 screen gives a ratio of 1920/3840 = 0.5, so the
            // image becomes 1920x1080. A 1600x900 screen gives a ratio of 1 and is not scaled.
            double ratio = Math.Min(1, (double)MaxSide[level] / Math.Max(bounds.Width, bounds.Height));
            if (ratio < 1)
            {
                // Max(1, ...) keeps both sides nonzero even for extreme ratios.
                var size = new Size(Math.Max(1, (int)Math.Round(bounds.Width * ratio)), Math.Max(1, (int)Math.Round(bounds.Height * ratio)));
                EnsureBitmap(ref scaled, size);
                using var g = Graphics.FromImage(scaled!); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, new Rectangle(Point.Empty, size)); image = scaled!;
            }
        }
        using var stream = new MemoryStream(); using var parameters = new EncoderParameters(1);
        // Non-realtime frames keep full size and a fixed quality of 82.
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, realtime ? Quality[level] : 82);
        image.Save(stream, Jpeg, parameters); return stream.ToArray();
    }
    static void EnsureBitmap(ref Bitmap? image, Size size) { if (image?.Size == size) return; image?.Dispose(); image = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb); }
    public void Dispose()
    {
        credits.Dispose();
        capture?.Dispose(); scaled?.Dispose();
    }
}

static class ServiceAgent
{
    /// <summary>
    /// This is set only by Enable and never cleared. DesktopScope and SendSecureAttention read it.
    /// </summary>
    public static bool Enabled { get; private set; }

    public static void Enable()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        // Service mode is allowed only for LocalSystem running in an interactive session, meaning
        // any session other than 0.
        if (!identity.IsSystem || Process.GetCurrentProcess().SessionId == 0) throw new InvalidOperationException("O modo de serviço exige LocalSystem em uma sessão interativa. Use o instalador administrativo.");
        Enabled = true;
    }
    /// <summary>
    /// The request is a single byte of 1 written to the pipe for the current session, and the
    /// service's one-byte reply must also be 1.
    /// </summary>
    public static async Task SendSecureAttention(CancellationToken ct)
    {
        if (!Enabled) throw new IOException("Ctrl+Alt+Del requer o MasterRemote instalado como serviço.");
        if (!SecureAttentionPolicy.AllowsService()) throw new IOException("A política do Windows precisa permitir que serviços enviem Ctrl+Alt+Del.");
        int session = Process.GetCurrentProcess().SessionId;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One three-second budget covers the connect, the write and the read. When it expires but
        // the caller has not cancelled, the result is reported as IOException rather than as a
        // cancellation.
        timeout.CancelAfter(3000);
        // O nome inclui a sessão. O único comando é gerar o evento SAS.
        using var pipe = new NamedPipeClientStream(".", "MasterRemote.SAS." + session, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeout.Token);
            await pipe.WriteAsync(new byte[] { 1 }, timeout.Token);
            var reply = new byte[1];
            await pipe.ReadExactlyAsync(reply, timeout.Token);
            if (reply[0] != 1) throw new IOException("O serviço Windows recusou o comando Ctrl+Alt+Del.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException("Atualize o serviço Windows do MasterRemote para enviar Ctrl+Alt+Del.");
        }
    }
    /// <summary>
    /// This serves exactly one connection and reads one byte. A value of 1 schedules
    /// ShutdownFromService on the form's UI thread. Cancellation is swallowed only when it comes
    /// from ct.
    /// </summary>
    public static async Task Listen(MainForm form, CancellationToken ct)
    {
        string name = "MasterRemote.Stop." + Process.GetCurrentProcess().SessionId;
        try
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(ct);
            var value = new byte[1]; await pipe.ReadExactlyAsync(value, ct);
            if (value[0] == 1 && !form.IsDisposed)
                form.BeginInvoke(async () => await form.ShutdownFromService());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
