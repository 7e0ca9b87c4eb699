namespace FennoVo;

// Stand-ins until the issues "Share this computer" and "Connect to another computer" land.
internal sealed partial class MainForm
{
    private Task Host(CancellationToken ct) => throw new NotSupportedException("O anfitrião ainda não está disponível.");
    private Task View(OutboundSession outbound, CancellationToken ct) => throw new NotSupportedException("A conexão ainda não está disponível.");
}

internal sealed class RemoteFilesWindow : Form
{
    public RemoteFilesWindow(Func<string, Task> navigate, Func<string, string[], Task> download, Func<string[], string, Task> upload) => throw new NotSupportedException();
    public void Display(RemoteDirectory directory) => throw new NotSupportedException();
}

internal sealed class ScreenshotEditor : Form
{
    public ScreenshotEditor(Func<Bitmap?> capture, Func<byte[], Task>? upload) => throw new NotSupportedException();
}
