/*
 * Shows a remote screen from JPEG frames and forwards local keyboard and mouse input as text
 * commands over a Wire. It also offers session tools for monitors, clipboard text, file upload and
 * download, chat, restart and screenshots. Incoming packets enter through Receive, which draws
 * frames, acknowledges them with packet type 17 and passes other types to ReadTools. Outgoing
 * input goes through Send and the coalescing SendMove. Attach replaces the wire, token and
 * disconnect callback given to the constructor and applies the negotiated rights to the toolbar;
 * until it supplies details, monitor frames and tool packets are rejected. Shared flags such as
 * online, waitingMonitor, sendingFiles and downloadFolder decide which actions are allowed at any
 * moment.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace FennoVo;

internal sealed class Viewer : Form
{
    private readonly PictureBox picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(25, 28, 33) };
    private readonly CheckBox control = new() { Text = "Teclado e mouse (F12 pausa)", Checked = true, AutoSize = true, Margin = new Padding(12, 12, 10, 0) };
    /// <summary>
    /// Wire, token and disconnect callback of the current connection. Attach replaces all three, so
    /// async senders copy them into locals before awaiting and report failures to the connection
    /// they started on.
    /// </summary>
    private Wire wire;
    private CancellationToken ct;
    private Action disconnect;
    /// <summary>
    /// Newest unsent mouse move. SendMove overwrites it, so while a write is in flight only the
    /// latest position survives.
    /// </summary>
    private string? latestMove;
    /// <summary>
    /// True while a SendMove loop is draining latestMove, so at most one such loop runs at a time.
    /// </summary>
    private bool sendingMove;
    /// <summary>
    /// Number of Send writes not yet finished; going past 128 calls disconnect instead of queuing
    /// more.
    /// </summary>
    private int pending;
    private readonly ToolStripStatusLabel feedback = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private SessionChat chat = null!;
    private bool sendingFiles;
    /// <summary>
    /// Keeps the constructor's extended flag, so Attach and the Ctrl+V handler leave file tools off
    /// when it was false.
    /// </summary>
    private bool sessionTools;
    /// <summary>
    /// Null until Attach supplies it. Some rights checks let null pass (`!= false`, `?? true`),
    /// while others require an explicit right (`== true`, `is true`).
    /// </summary>
    private SessionDetails? details;
    private readonly ToolStripDropDownButton monitorsMenu = new("Monitores");
    private readonly ToolStripDropDownButton clipboardMenu = new("Área de transferência");
    private readonly ToolStripButton quickUpload = new("Enviar arquivos…");
    private readonly ToolStripButton filesMenu = new("Gerenciar arquivos");
    private readonly ToolStripButton screenshot = new("Capturar / anotar");
    private readonly ToolStripButton cancelFiles = new("Cancelar transferência");
    private readonly ToolStripStatusLabel diagnostics = new();
    private ToolStripItem? restartMenu;
    /// <summary>
    /// Set by Attach and cleared by Suspend; Send, Command, ToolRequest and the file and clipboard
    /// actions do nothing while it is false.
    /// </summary>
    private bool online = true;
    /// <summary>
    /// True from a monitor switch request until a frame of the requested monitor is shown;
    /// ForwardInput blocks input meanwhile.
    /// </summary>
    private bool waitingMonitor;
    private int requestedMonitor;
    private int shownMonitor;
    /// <summary>
    /// Stopwatch timestamp that starts the current frame-rate window; frames counts the frames
    /// shown since then.
    /// </summary>
    private long fpsSince;
    private int frames;
    private double fps;
    /// <summary>
    /// Latency text from the last type 23 packet, shown next to the frame rate.
    /// </summary>
    private string delay = "—";
    private RemoteFilesWindow? browser;
    private IncomingFiles? incoming;
    /// <summary>
    /// Local folder for the requested download. Non-null also means a download is in progress, and
    /// it is cleared when the download finishes, aborts or fails.
    /// </summary>
    private string? downloadFolder;
    /// <summary>
    /// Linked source for the running upload, so the cancel button can stop the upload without
    /// cancelling the session token.
    /// </summary>
    private CancellationTokenSource? uploadStop;
    private ScreenshotEditor? screenshotEditor;

    public Viewer(Wire wire, CancellationToken ct, Action disconnect, bool extended, Action close)
    {
        this.wire = wire; this.ct = ct; this.disconnect = disconnect;
        Font = new Font("Segoe UI", 10);
        control.BackColor = Theme.Canvas; control.ForeColor = Theme.Ink; control.Height = 46;
        Text = "WelveRel • Tela remota"; Width = 1100; Height = 760; KeyPreview = true;
        Controls.Add(picture);
        BuildToolbar(extended);
        control.TabStop = false;
        // Unchecking sends RELEASE so nothing stays pressed on the remote side, then gives the
        // picture focus back.
        control.CheckedChanged += (_, _) => { if (!control.Checked) Send("RELEASE"); picture.Focus(); };
        picture.MouseMove += (_, e) => Mouse(e, 0);
        // Left press maps to flag 2 and right press to 8; any other button gives 0, which Mouse
        // treats as a plain move.
        picture.MouseDown += (_, e) => { picture.Focus(); Mouse(e, e.Button == MouseButtons.Left ? 2u : e.Button == MouseButtons.Right ? 8u : 0u); };
        picture.MouseUp += (_, e) => Mouse(e, e.Button == MouseButtons.Left ? 4u : e.Button == MouseButtons.Right ? 16u : 0u);
        picture.MouseWheel += (_, e) => Mouse(e, 2048, e.Delta);
        KeyDown += (_, e) =>
        {
            // F12 is always handled locally, even while forwarding; unchecking the box also fires
            // CheckedChanged, which sends RELEASE.
            if (e.KeyCode == Keys.F12) { control.Checked = false; e.Handled = e.SuppressKeyPress = true; return; }
            // Sends the integer Keys value with 1 for down and 0 for up, and suppresses the key so
            // it has no local effect.
            if (ForwardInput) { Send($"K,{(int)e.KeyCode},1"); e.Handled = e.SuppressKeyPress = true; }
        };
        KeyUp += (_, e) => { if (ForwardInput) { Send($"K,{(int)e.KeyCode},0"); e.Handled = e.SuppressKeyPress = true; } };
        // Once the form loses focus its key-up events stop arriving, so everything held is
        // released.
        Deactivate += (_, _) => Send("RELEASE");
        FormClosed += (_, _) =>
        {
            close();
            screenshotEditor?.Dispose();
            chat.Dispose();
            incoming?.Dispose();
            picture.Image?.Dispose();
        };
    }

    /// <summary>
    /// Maps a point in the zoomed, letterboxed picture to the image. For example, a 1000×600 client
    /// showing a 1920×1080 frame gives scale 0.5208, a drawn size of 1000×562 and a vertical offset
    /// of 19, so e.Y 19 becomes y 0.
    /// </summary>
    private void Mouse(MouseEventArgs e, uint flag, int delta = 0, string? monitor = null)
    {
        if (!ForwardInput || picture.Image is null) return;
        var image = picture.Image;
        var scale = Math.Min((float)picture.ClientSize.Width / image.Width, (float)picture.ClientSize.Height / image.Height);
        var width = (int)(image.Width * scale);
        var height = (int)(image.Height * scale);
        var x = e.X - (picture.ClientSize.Width - width) / 2;
        var y = e.Y - (picture.ClientSize.Height - height) / 2;
        // Events outside the drawn image are dropped. A button release there still sends RELEASE,
        // so a press that began inside is not left held.
        if (x < 0 || y < 0 || x >= width || y >= height) { if (flag is 4 or 16) Send("RELEASE"); return; }
        // Scales to 0..65535 across the drawn image. With width 1000, x 999 gives 999*65535/999 =
        // 65535 and x 0 gives 0; Math.Max guards a width of 1.
        var sx = (int)Math.Round(x * 65535.0 / Math.Max(1, width - 1));
        var sy = (int)Math.Round(y * 65535.0 / Math.Max(1, height - 1));
        var command = $"M,{sx},{sy},{flag},{delta}";
        // Plain moves are coalesced. Button and wheel events drop any queued move and go through
        // Send, keeping their order.
        if (flag == 0) SendMove(command);
        else { latestMove = null; Send(command); }
    }

    /// <summary>
    /// async void fire-and-forget. Only the first caller runs the loop, and later calls just
    /// replace latestMove.
    /// </summary>
    private async void SendMove(string command)
    {
        latestMove = command;
        if (sendingMove) return;
        sendingMove = true;
        var currentWire = wire; var currentToken = ct; var interrupt = disconnect;
        try
        {
            // Ends when no newer move is queued, forwarding is off or the token is cancelled;
            // moves that arrive during one write collapse into a single next write.
            while (latestMove is { } next && ForwardInput && !currentToken.IsCancellationRequested)
            {
                latestMove = null;
                await currentWire.Text(4, next, currentToken);
            }
        }
        catch { if (!currentToken.IsCancellationRequested) interrupt(); }
        finally { latestMove = null; sendingMove = false; }
    }

    /// <summary>
    /// Fire-and-forget writer on the same channel 4 as moves. Clearing latestMove on RELEASE keeps
    /// a stale move from being sent after the release.
    /// </summary>
    private async void Send(string text)
    {
        if (text == "RELEASE") latestMove = null;
        if (!online || IsDisposed || ct.IsCancellationRequested) return;
        // Backpressure guard: if writes pile up past 128, the connection is dropped rather than
        // queuing input without limit.
        if (++pending > 128) { pending--; disconnect(); return; }
        var interrupt = disconnect; var currentToken = ct;
        try
        {
            await wire.Text(4, text, currentToken);
        }
        catch
        {
            if (!currentToken.IsCancellationRequested) interrupt();
        }
        finally { pending--; }
    }

    /// <summary>
    /// Decodes off the UI thread. new Bitmap copies the pixels, so the result no longer depends on
    /// the stream disposed at the end of the lambda.
    /// </summary>
    public async Task Frame(byte[] jpeg)
    {
        var decoded = await Task.Run(() =>
        {
            using var stream = new MemoryStream(jpeg);
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }, ct);
        // A frame decoded after the form closed or the session ended is disposed and not shown.
        if (IsDisposed || ct.IsCancellationRequested) { decoded.Dispose(); return; }
        // The new image is set before the old one is disposed, so the PictureBox never holds a
        // disposed image.
        var previous = picture.Image;
        picture.Image = decoded;
        previous?.Dispose();
    }
    /// <summary>
    /// Requires this form to be the active one, so nothing is forwarded while the chat, a dialog or
    /// another window has focus.
    /// </summary>
    private bool ForwardInput => online && !waitingMonitor && control.Enabled && control.Checked && Form.ActiveForm == this;

    private void BuildToolbar(bool extended)
    {
        sessionTools = extended;
        // The lambda reads the wire and ct fields when a message is sent, so chat follows the
        // connection set by the latest Attach.
        chat = new SessionChat(message => wire.Text(6, message, ct));
        var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, BackColor = Theme.Canvas, ForeColor = Theme.Ink, Padding = new Padding(8, 3, 8, 3) };
        var actions = new ToolStripDropDownButton("Comandos");
        // Each entry sends its command text as a type 8 packet through Command.
        foreach (var (caption, command) in new (string, string)[] { ("Enviar Ctrl+Alt+Del", "SAS"), ("Bloquear teclado e mouse do anfitrião", "LOCAL_INPUT_OFF"), ("Liberar teclado e mouse do anfitrião", "LOCAL_INPUT_ON") })
            actions.DropDownItems.Add(caption).Click += async (_, _) => await Command(command);
        quickUpload.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Multiselect = true, Title = "Selecionar arquivos para o computador remoto" };
            if (dialog.ShowDialog(this) == DialogResult.OK) await Transfer(dialog.FileNames, false);
        };
        var chatButton = new ToolStripButton("Chat"); chatButton.Click += (_, _) => { if (!chat.Visible) chat.Show(this); chat.Activate(); };
        bar.Items.AddRange([new ToolStripControlHost(control), new ToolStripSeparator(), quickUpload, chatButton, actions]);
        var footer = new StatusStrip { BackColor = Theme.Canvas, ForeColor = Theme.Ink };
        feedback.Text = "Arraste arquivos para a tela remota ou copie no Explorer e pressione Ctrl+V aqui.";
        footer.Items.Add(feedback);

        // These items are added unconditionally; Attach later shows or hides them according to the
        // negotiated rights.
        AddAdvancedToolbar(bar, footer, actions);
        Controls.Add(footer); Controls.Add(bar);
        // When extended is false these stay disabled; Attach re-enables upload only when
        // sessionTools is true.
        quickUpload.Enabled = chatButton.Enabled = actions.Enabled = extended;
        if (!extended) feedback.Text = "Atualize o anfitrião para usar arquivos, chat e comandos.";
        picture.AllowDrop = extended;
        // Accepts only file lists, and only while no upload is running.
        picture.DragEnter += (_, e) => e.Effect = !sendingFiles && e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        picture.DragDrop += async (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) await Transfer(paths, false);
        };
    }

    /// <summary>
    /// Runs before KeyDown. Returning true keeps Ctrl+V from being forwarded as keystrokes when
    /// files are pasted; text-only clipboards fall through and are forwarded normally.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (sessionTools && details?.Rights.HasFlag(AccessRights.Files) != false && keyData == (Keys.Control | Keys.V) && ForwardInput)
        {
            try
            {
                if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropPaths() is { Length: > 0 } paths)
                {
                    // Releases remote keys first, because the Ctrl press has already been
                    // forwarded.
                    Send("RELEASE");
                    // Not awaited, so the key handler returns at once; Transfer reports progress
                    // through feedback.
                    _ = Transfer(paths, true);
                    return true;
                }
            }
            catch (ExternalException) { feedback.Text = "Área de transferência ocupada. Tente novamente."; return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Sends a type 8 command after releasing held input. A failure only shows a message and does
    /// not disconnect, unlike Send.
    /// </summary>
    private async Task Command(string command)
    {
        if (!online || ct.IsCancellationRequested) return;
        Send("RELEASE");
        try { await wire.Text(8, command, ct); } catch (Exception) { if (!IsDisposed) feedback.Text = "Comando não enviado. Verifique a conexão."; }
    }

    /// <summary>
    /// Runs one upload at a time. destination is empty for drop and paste, and "DIR:" plus a remote
    /// path when started from the file browser.
    /// </summary>
    private async Task Transfer(string[] paths, bool paste, string destination = "")
    {
        if (!online || details?.Rights.HasFlag(AccessRights.Files) == false) return;
        if (sendingFiles) { feedback.Text = "Aguarde a transferência em andamento."; return; }
        // Rejects an empty or oversized list and any path that is not an existing file, so folders
        // are refused.
        if (paths.Length == 0 || paths.Length > IncomingFiles.MaxFiles || paths.Any(path => !File.Exists(path)))
        {
            feedback.Text = "Selecione de 1 a 100 arquivos. Pastas devem ser compactadas primeiro.";
            return;
        }
        sendingFiles = true;
        var currentWire = wire; var token = ct;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            uploadStop = stop;
            // Gets both the upload token and the session token; the text callback updates the
            // footer only while the form exists.
            await RemoteFiles.Send(currentWire, paths, destination, File.OpenRead, message => { if (!IsDisposed) feedback.Text = message; }, stop.Token, token, paste);
            if (!IsDisposed) feedback.Text = "Envio concluído. Aguardando confirmação do destino…";
        }
        catch (Exception ex)
        {
            // No message is shown when the session token itself was cancelled.
            if (!IsDisposed && !token.IsCancellationRequested)
                feedback.Text = ex is OperationCanceledException ? "Transferência cancelada." : $"Transferência interrompida. {ex.Message}";
        }
        finally { uploadStop = null; sendingFiles = false; }
    }

    /// <summary>
    /// Dispatches one packet by type. Unknown or badly sized packets throw IOException to the
    /// caller.
    /// </summary>
    public async Task Receive((byte Type, byte[] Payload) packet, bool realtime)
    {
        if (IsDisposed) return;
        // Type 24 carries a monitor index byte followed by JPEG data, and is handled only once
        // Attach has set details.
        if (packet.Type == 24 && packet.Payload.Length > 1 && details is not null)
        {
            var index = (int)packet.Payload[0];
            if (index >= details.Monitors.Length) throw new IOException("Monitor remoto inválido.");
            // Wait until the decoded frame is displayed before asking for another one.
            await Frame(packet.Payload[1..]);
            if (!IsDisposed && !ct.IsCancellationRequested)
            {
                MeasureFrame(index);
                // Monitor frames are always acknowledged with type 17; type 3 frames only when
                // realtime is true.
                await wire.Send(17, [], ct);
            }
        }
        else if (packet.Type == 3)
        {
            await Frame(packet.Payload);
            // Type 3 frames count as monitor 0, so a pending switch to another monitor stays
            // pending.
            MeasureFrame(0);
            if (realtime && !ct.IsCancellationRequested) await wire.Send(17, [], ct);
        }
        else if (packet.Type == 7 && packet.Payload.Length <= 4000)
        {
            feedback.Text = Encoding.UTF8.GetString(packet.Payload);
            // Status text starting with "Download:" ends any download in progress and frees the
            // receiver.
            if (feedback.Text.StartsWith("Download:", StringComparison.Ordinal))
            { incoming?.Dispose(); incoming = null; downloadFolder = null; }
        }
        else if (packet.Type == 6 && packet.Payload.Length <= 4000)
        {
            chat.Append("Anfitrião", Encoding.UTF8.GetString(packet.Payload));
            if (!chat.Visible) chat.Show(this);
        }
        else if (!ReadTools(packet)) throw new IOException("Pacote da sessão inválido.");
    }

    private void AddAdvancedToolbar(ToolStrip bar, StatusStrip footer, ToolStripDropDownButton commands)
    {
        restartMenu = commands.DropDownItems.Add("Reiniciar e reconectar");
        restartMenu.Click += async (_, _) =>
        {
            // Restart needs an explicit Restart right, so null details deny it, and a confirmation
            // whose default button is No.
            if (online && details?.Rights.HasFlag(AccessRights.Restart) is true
                && MessageBox.Show(this, "Reiniciar o computador remoto agora? Peça ao usuário para salvar o trabalho.",
                    "Reiniciar computador", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                await Command("RESTART");
        };
        clipboardMenu.DropDownItems.Add("Enviar texto local", null, async (_, _) => await ClipboardCommand(false));
        clipboardMenu.DropDownItems.Add("Receber texto remoto", null, async (_, _) => await ClipboardCommand(true));
        filesMenu.Click += async (_, _) => await OpenFiles();
        screenshot.Click += (_, _) => ShowScreenshot();
        cancelFiles.Click += async (_, _) =>
        {
            uploadStop?.Cancel();
            // Cancels an upload through its token; an active download is cancelled with an empty
            // type 27 request.
            if (downloadFolder is not null) await ToolRequest(27, []);
        };
        bar.Items.AddRange([monitorsMenu, clipboardMenu, filesMenu, cancelFiles, screenshot]);
        footer.Items.Add(diagnostics);
    }

    /// <summary>
    /// Starts or restarts a session: resets the monitor and frame-rate state, applies rights to
    /// each control and rebuilds the monitor menu.
    /// </summary>
    public void Attach(Wire next, CancellationToken token, Action interrupt, SessionDetails? negotiated)
    {
        wire = next; ct = token; disconnect = interrupt; details = negotiated; online = true;
        waitingMonitor = false; requestedMonitor = shownMonitor = 0;
        fpsSince = Stopwatch.GetTimestamp(); frames = 0; fps = 0; delay = "—";
        // With no negotiated details the control checkbox stays enabled.
        control.Enabled = negotiated?.Rights.HasFlag(AccessRights.Control) ?? true;
        monitorsMenu.Visible = negotiated?.Monitors.Length > 0;
        clipboardMenu.Visible = negotiated?.Rights.HasFlag(AccessRights.Clipboard) == true;
        quickUpload.Enabled = sessionTools && (negotiated?.Rights.HasFlag(AccessRights.Files) ?? true);
        filesMenu.Visible = negotiated?.Rights.HasFlag(AccessRights.Files) == true;
        cancelFiles.Visible = filesMenu.Visible;
        // restartMenu is created by AddAdvancedToolbar during construction, so it is set here.
        restartMenu!.Visible = negotiated?.Rights.HasFlag(AccessRights.Restart) == true;
        picture.AllowDrop = sessionTools && (negotiated?.Rights.HasFlag(AccessRights.Files) ?? true);
        monitorsMenu.DropDownItems.Clear();
        if (negotiated is not null)
            for (var index = 0; index < negotiated.Monitors.Length; index++)
            {
                // Copies the loop variable so each click handler keeps its own monitor index.
                var monitorIndex = index; var description = negotiated.Monitors[index];
                monitorsMenu.DropDownItems.Add($"{index + 1} · {description.Width} × {description.Height}").Click += async (_, _) =>
                {
                    // Ignored while a switch is pending or when that monitor is already requested.
                    // Setting waitingMonitor blocks input until MeasureFrame sees a frame with
                    // this index.
                    if (!online || waitingMonitor || monitorIndex == requestedMonitor) return;
                    Send("RELEASE");
                    requestedMonitor = monitorIndex;
                    waitingMonitor = true;
                    await ToolRequest(20, [(byte)monitorIndex]);
                };
            }
        feedback.Text = "Conectado.";
    }

    /// <summary>
    /// Keeps the window and last frame but goes offline, closes the file browser and discards any
    /// partial download; a later Attach turns it back on.
    /// </summary>
    public void Suspend(string message)
    {
        if (IsDisposed) return;
        online = false; feedback.Text = message;
        browser?.Close(); browser = null;
        incoming?.Dispose(); incoming = null; downloadFolder = null;
    }

    /// <summary>
    /// Sends type 29 only for a negotiated, live session, with a token that is cancelled after 500
    /// ms.
    /// </summary>
    public async Task TryEndSession()
    {
        if (!online || details is null || ct.IsCancellationRequested) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(500);
        await wire.Send(29, [], timeout.Token);
    }

    /// <summary>
    /// Failures appear in the footer and do not disconnect.
    /// </summary>
    private async Task ToolRequest(byte type, byte[] payload)
    {
        if (!online || ct.IsCancellationRequested) return;
        try { await wire.Send(type, payload, ct); }
        catch (Exception ex) { if (!IsDisposed) feedback.Text = ex.Message; }
    }

    /// <summary>
    /// Type 21 with an empty payload asks for the remote text; a non-empty payload sends the local
    /// text.
    /// </summary>
    private async Task ClipboardCommand(bool receive)
    {
        if (!online || details?.Rights.HasFlag(AccessRights.Clipboard) == false) return;
        try
        {
            var payload = receive ? [] : Encoding.UTF8.GetBytes(Clipboard.GetText());
            if (!receive && payload.Length == 0) { feedback.Text = "Copie um texto primeiro."; return; }
            // Limits the UTF-8 bytes to 65536, the same cap ReadTools accepts for the reply.
            if (payload.Length > 65536) throw new IOException("O texto excede 64 KiB.");
            await ToolRequest(21, payload);
        }
        catch (Exception ex) { feedback.Text = ex.Message; }
    }

    /// <summary>
    /// Keeps a single browser window. Navigation sends type 25 with a UTF-8 path, and the initial
    /// empty request asks for the starting listing.
    /// </summary>
    private async Task OpenFiles()
    {
        if (!online || details?.Rights.HasFlag(AccessRights.Files) == false) return;
        if (browser is not null && !browser.IsDisposed) { browser.Activate(); return; }
        browser = new RemoteFilesWindow(path => ToolRequest(25, Encoding.UTF8.GetBytes(path)), DownloadFiles,
            (paths, path) => Transfer(paths, false, "DIR:" + path));
        browser.Show(this);
        await ToolRequest(25, []);
    }

    /// <summary>
    /// Records the target folder before sending the type 27 JSON request; file packets are written
    /// there only while downloadFolder is set.
    /// </summary>
    private async Task DownloadFiles(string path, string[] names)
    {
        if (names.Length == 0) { feedback.Text = "Selecione arquivos para baixar."; return; }
        if (downloadFolder is not null) { feedback.Text = "Já há um download em andamento."; return; }
        using var picker = new FolderBrowserDialog { Description = "Escolha a pasta local para receber os arquivos" };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        downloadFolder = picker.SelectedPath;
        await ToolRequest(27, JsonSerializer.SerializeToUtf8Bytes(new DownloadRequest(path, names)));
    }

    /// <summary>
    /// Returns false for unknown types, oversized payloads or missing details. A thrown exception
    /// abandons the download, shows its message and returns true, so the session continues.
    /// </summary>
    private bool ReadTools((byte Type, byte[] Payload) packet)
    {
        if (details is null) return false;
        try
        {
            switch (packet.Type)
            {
                case 23 when packet.Payload.Length is 8:
                    // Reads the 8 bytes as a Stopwatch timestamp and shows the local time elapsed
                    // since it, rounded to whole milliseconds.
                    delay = Stopwatch.GetElapsedTime(BitConverter.ToInt64(packet.Payload)).TotalMilliseconds.ToString("F0") + " ms";
                    return true;
                case 21 when packet.Payload.Length <= 65536:
                    if (packet.Payload.Length == 0) feedback.Text = "A área de transferência remota está sem texto.";
                    else { Clipboard.SetText(Encoding.UTF8.GetString(packet.Payload)); feedback.Text = "Texto remoto copiado."; }
                    return true;
                case 28:
                    feedback.Text = "Reinício solicitado. Aguardando o computador voltar."; return true;
                case 26 when packet.Payload.Length <= 262144:
                    // A listing that arrives after the browser was closed is dropped.
                    if (browser is { IsDisposed: false })
                        browser.Display(JsonSerializer.Deserialize<RemoteDirectory>(packet.Payload) ?? throw new IOException("Lista remota inválida."));
                    return true;
                case WireType.FileStart:
                    // A receiver opens only for a requested download; without one incoming stays
                    // null and the following file packets are ignored.
                    if (downloadFolder is not null) { incoming?.Dispose(); incoming = new IncomingFiles(downloadFolder); incoming.Begin(null, true); }
                    return true;
                case WireType.FileBegin: incoming?.Start(packet.Payload); return true;
                case WireType.FileChunk: incoming?.Write(packet.Payload); return true;
                case WireType.FileEnd:
                    if (incoming is not null) { incoming.End(); feedback.Text = "Arquivo recebido. Aguardando o restante…"; }
                    return true;
                case WireType.FileDone:
                {
                    if (incoming is null) return true;
                    // Completes before disposing, then clears state so a new download can start.
                    var result = incoming.Complete(); incoming.Dispose(); incoming = null; downloadFolder = null;
                    feedback.Text = "Download concluído · " + result.Folder;
                    return true;
                }
                case WireType.FileAbort:
                    incoming?.Dispose(); incoming = null; downloadFolder = null; feedback.Text = "Download interrompido.";
                    return true;
                default: return false;
            }
        }
        catch (Exception ex)
        {
            incoming?.Dispose(); incoming = null; downloadFolder = null;
            feedback.Text = ex.Message; return true;
        }
    }

    /// <summary>
    /// Clears waitingMonitor once the shown monitor matches the request. For example, 45 frames
    /// over 1.5 s gives 30.0 fps, after which the counter and window restart.
    /// </summary>
    private void MeasureFrame(int index)
    {
        shownMonitor = index;
        waitingMonitor = requestedMonitor != shownMonitor;
        frames++;
        // Update at most once per second rather than per frame.
        var seconds = Stopwatch.GetElapsedTime(fpsSince).TotalSeconds;
        if (seconds < 1) return;
        fps = frames / seconds; frames = 0; fpsSince = Stopwatch.GetTimestamp();
        var image = picture.Image;
        if (image is not null) diagnostics.Text = $"{delay}  ·  {fps:F1} fps  ·  {image.Width} × {image.Height}";
    }

    private void ShowScreenshot()
    {
        if (screenshotEditor is { IsDisposed: false }) { screenshotEditor.Activate(); return; }
        // The editor can upload an image as type 30 only when online with an explicit Control
        // right; otherwise it gets null.
        Func<byte[], Task>? upload = online && details?.Rights.HasFlag(AccessRights.Control) == true
            ? bytes => ToolRequest(30, bytes) : null;
        // Hand the editor a Bitmap clone so the live frame held by the PictureBox stays owned here.
        screenshotEditor = new ScreenshotEditor(() => picture.Image is { } image ? new Bitmap(image) : null, upload);
        screenshotEditor.Show();
    }
}
