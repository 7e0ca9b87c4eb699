/*
 * Runs the main window, which both shares this computer as a host and opens outbound viewer
 * sessions to other hosts. The constructor builds the layout, loads saved settings, picks a
 * private IPv4 address and wires the buttons. Host work goes through Run, which uses `life` as its
 * busy flag and resets the controls in its finally block. Each outbound connection is checked in
 * StartViewer, kept in `viewers` under its destination key and driven by RunViewer, which removes
 * the entry when it ends. ShutdownFromService cancels the host and the viewers, waits for their
 * tasks, then closes the form; until then FormClosing cancels every close and calls it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FennoVo;

internal sealed partial class MainForm : Form
{
    #region Native interop

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    #endregion

    #region History and outbound sessions

    /// <summary>
    /// At most one history window is kept; once it is disposed, ShowConnectionHistory replaces it
    /// with a new one.
    /// </summary>
    private ConnectionHistoryWindow? historyWindow;

    /// <summary>
    /// Brings an open history window to the front; otherwise creates one whose pick callback copies
    /// the chosen destination into the viewer fields.
    /// </summary>
    private void ShowConnectionHistory()
    {
        if (historyWindow is { IsDisposed: false })
        {
            historyWindow.Activate();
            return;
        }
        historyWindow = new ConnectionHistoryWindow(item =>
        {
            // Setting target.Text raises TextChanged, whose handler clears selectedDestination, so
            // the history selection must be stored after this line, not before.
            target.Text = item.Destination.Display;
            selectedDestination = item.Destination;
            // Credentials typed for another destination are cleared, so the operator must enter
            // the password for the chosen entry.
            remotePassword.Clear();
            fingerprint.Clear();
            historyWindow?.Close();
            Activate();
            remotePassword.Focus();
        });
        historyWindow.Show(this);
    }

    /// <summary>
    /// Only I/O, access and JSON errors from the history store are caught and shown in the viewer
    /// status; any other exception reaches the caller.
    /// </summary>
    private void RememberConnection(RemoteDestination request)
    {
        try
        {
            ConnectionHistory.Remember(request);
            if (historyWindow is { IsDisposed: false }) historyWindow.RefreshEntries();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // The session is already attached when this runs, so the message still reports the
            // connection as established.
            viewerStatus.Text = "Conectado. Histórico indisponível · " + e.Message;
        }
    }

    // A worker is one explicit outbound control connection. Its list contains
    // only live sessions and connection attempts; it is neither history nor a
    // server-side availability directory.
    private readonly Dictionary<string, OutboundSession> viewers = new(StringComparer.Ordinal);
    private readonly Label viewerStatus = Theme.Label("Nenhuma conexão de saída.", 9, foreColor: Theme.Muted);
    /// <summary>
    /// Set once by ShutdownFromService; afterwards Run and StartViewer return without starting
    /// anything.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Lets the final Close issued by ShutdownFromService pass through the FormClosing handler.
    /// </summary>
    private bool closingComplete;
    /// <summary>
    /// Destination picked from history; in StartViewer its mode, relay and port override the
    /// checkbox, relay box and port box. Editing the target text clears it.
    /// </summary>
    private RemoteDestination? selectedDestination;
    private readonly TextBox bind = new() { Text = "127.0.0.1", Width = 150 };
    private readonly TextBox target = new() { Text = "192.168.1.10", Width = 150 };
    private readonly TextBox password = new() { UseSystemPasswordChar = true, Width = 170 };
    private readonly TextBox fingerprint = new() { Width = 570 };
    private readonly CheckBox unattended = new() { Text = "Permitir acesso por senha sem aceite", AutoSize = true };
    private readonly CheckBox allowRestart = new() { Text = "Autorizar reinício por senha", AutoSize = true };
    private readonly ResumeAccess resumeAccess = new();
    private readonly Label status = new() { Text = "Parado. Nenhuma tela está sendo compartilhada.", AutoSize = true };
    private readonly TextBox temporaryPasswordField = new() { ReadOnly = true, AccessibleName = "Senha temporária" };
    private readonly Button start = new() { Text = "Iniciar anfitrião", AutoSize = true };
    private readonly Button connect = new() { Text = "Conectar", AutoSize = true };
    private readonly Button stop = new() { Text = "PARAR / DESCONECTAR TODAS", AutoSize = true };
    /// <summary>
    /// The port box accepts only 1024 to 65535.
    /// </summary>
    private readonly NumericUpDown port = new() { Minimum = 1024, Maximum = 65535, Value = 45870, Width = 85 };
    private readonly Button save = new() { Text = "Salvar modo / senha", AutoSize = true };
    private readonly TextBox remotePassword = new() { UseSystemPasswordChar = true };
    private readonly SessionPassword temporaryPassword = new();
    private readonly CheckBox internet = new();
    private readonly TextBox relayUrl = new();
    private readonly DeviceIdentity device;
    /// <summary>
    /// Display form of this device's ID, shown in the ID box when ID mode is on.
    /// </summary>
    private string localId = "";
    /// <summary>
    /// Private IPv4 address chosen at startup, shown in ID mode's place when it is off, and used to
    /// refuse connections to this machine.
    /// </summary>
    private string localIp = "127.0.0.1";
    private Stream? activeStream;
    /// <summary>
    /// Non-null while a host operation runs; Run refuses to start a second one until its finally
    /// block clears it.
    /// </summary>
    private CancellationTokenSource? life;
    private TcpListener? listener;
    private TcpClient? peer;
    /// <summary>
    /// Last host task, awaited by ShutdownFromService so the form closes only after it ends.
    /// </summary>
    private Task? operation;
    private Settings settings;
    private X509Certificate2? certificate;

    #endregion

    #region Establishment

    public MainForm(bool autoStart = true)
    {
        // With autoStart off, the identity gets a new, unique directory under the temp path; with
        // autoStart on it is created with null.
        device = new(autoStart ? null : Path.Combine(Path.GetTempPath(), "MasterRemote-layout-" + Guid.NewGuid().ToString("N")));
        localId = DeviceIdentity.Display(device.Id);
        BuildLayout();
        settings = Security.Load();
        unattended.Checked = settings.Unattended;
        allowRestart.Checked = settings.AllowRestart;
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && Security.Lan(a) && !IPAddress.IsLoopback(a))
            .Distinct()
            .OrderBy(a => a.GetAddressBytes()[0] == 192 ? 0 : 1)
            .ToArray();
        if (addresses.Length > 0) bind.Text = addresses[0].ToString();
        localIp = bind.Text;
        // BuildLayout has already attached the CheckedChanged handler, so this switch makes the ID
        // box read-only, shows localId in it and disables the port box.
        internet.Checked = true;
        RotatePassword();

        // Saving first stops the host and waits for Run to finish. With the fixed-password box
        // unchecked, the settings hold no password. Any exception, for example from
        // Security.Create, is shown in a message box, and the host restarts only after a
        // successful save.
        save.Click += async (_, _) =>
        {
            try
            {
                await StopCurrent();
                settings = unattended.Checked ? Security.Create(password.Text) : new Settings(false, "", "", false);
                // The restart permission is merged into whichever settings the previous line
                // produced.
                settings = settings with { AllowRestart = allowRestart.Checked };
                Security.Save(settings);
                password.Clear();
                status.Text = "Configuração salva para este usuário Windows.";
                await Run(Host);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        };
        start.Click += async (_, _) => await Run(Host);
        connect.Click += (_, _) => StartViewer();
        if (autoStart) Shown += async (_, _) => await Run(Host);
        // Typing a target drops the history selection, so the current checkbox, relay and port
        // apply again.
        target.TextChanged += (_, _) => selectedDestination = null;
        // Cancels the host and every outbound session without waiting for them to end.
        stop.Click += (_, _) => { Stop(); CancelViewers(); };
        // Closing goes ahead at once when shutdown is complete, or when nothing is running and no
        // shutdown has begun. Otherwise the close is cancelled and ShutdownFromService runs, which
        // closes the form again with closingComplete set.
        FormClosing += async (_, e) =>
        {
            if (closingComplete || (!closing && life is null && viewers.Count == 0)) return;
            e.Cancel = true;
            await ShutdownFromService();
        };
        FormClosed += (_, _) => device.Dispose();
    }

    /// <summary>
    /// Stop cancels the host token and disposes the listener, peer and stream so pending I/O fails
    /// at once. It does not wait, and it clears no fields; Run's finally block does that.
    /// </summary>
    private void Stop()
    {
        resumeAccess.Revoke();
        life?.Cancel();
        listener?.Stop();
        peer?.Dispose();
        activeStream?.Dispose();
    }

    /// <summary>
    /// Returns without doing anything while shutting down or while a host operation is running, so
    /// repeated start clicks have no effect.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        if (closing || life is not null) return;
        life = new();
        start.Enabled = false; connect.Enabled = true; internet.Enabled = relayUrl.Enabled = port.Enabled = bind.Enabled = false;
        // The task is stored before it is awaited, so ShutdownFromService can await the same
        // operation.
        try { operation = action(life.Token); await operation; }
        catch (Exception e)
        {
            // Failures after a cancellation, such as a click on stop, end quietly; any other
            // failure is shown to the user.
            if (!life.IsCancellationRequested) MessageBox.Show(this, e.Message, "Conexão encerrada");
        }
        finally
        {
            Stop();
            // Clearing life, peer and listener here marks the host as stopped for Run, StopCurrent
            // and FormClosing.
            life.Dispose(); life = null; peer = null; listener = null; certificate?.Dispose(); certificate = null;
            start.Enabled = connect.Enabled = true; internet.Enabled = relayUrl.Enabled = unattended.Enabled = bind.Enabled = true;
            // The port box is enabled again only when ID mode is off, matching the CheckedChanged
            // handler.
            port.Enabled = !internet.Checked; start.Text = "Iniciar anfitrião"; activeStream = null;
            status.Text = "Parado. Nenhuma tela está sendo compartilhada.";
        }
    }

    /// <summary>
    /// The closing flag makes repeated calls return early. Viewer completions are captured before
    /// cancelling, because each RunViewer removes its own entry from `viewers` when it ends.
    /// </summary>
    public async Task ShutdownFromService()
    {
        if (closing) return;
        closing = true;
        start.Enabled = save.Enabled = connect.Enabled = false;
        var pending = viewers.Values.Select(viewer => viewer.Completion).ToArray();
        Stop();
        CancelViewers();
        // Yields once before the waits, so the rest of the shutdown runs after the calling code,
        // such as the FormClosing handler, has returned.
        await Task.Yield();
        if (operation is not null)
            try { await operation; }
            catch { }
        await Task.WhenAll(pending);
        closingComplete = true;
        Close();
    }

    private void RotatePassword()
    {
        temporaryPassword.Rotate();
        temporaryPasswordField.Text = temporaryPassword.Code;
    }

    /// <summary>
    /// Polls every 20 ms until Run's finally block sets life to null; returns at once if no host
    /// operation is running.
    /// </summary>
    private async Task StopCurrent()
    {
        Stop();
        while (life is not null) await Task.Delay(20);
    }

    /// <summary>
    /// Shows a modal consent dialog and turns the user's choice into rights. Refusing, closing the
    /// dialog, the timeout and cancellation all return default, meaning no rights.
    /// </summary>
    private async Task<AccessRights> Consent(string remote, bool advanced, CancellationToken ct)
    {
        using var dialog = new Form
        {
            Text = "Solicitação de acesso remoto", Width = 560, Height = advanced ? 365 : 240,
            StartPosition = FormStartPosition.CenterParent
        };
        var text = new Label { Text = $"{remote} solicita ver sua tela, controlar teclado e mouse e enviar arquivos.\r\nAutorize somente se reconhecer a solicitação.", Dock = DockStyle.Top, Height = 85 };
        dialog.BackColor = Theme.Canvas; dialog.Font = new("Segoe UI", 10F); dialog.Padding = new(18);
        text.ForeColor = Theme.Ink;
        var rights = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var controlAllowed = new CheckBox { Text = "Permitir teclado e mouse", Checked = true, AutoSize = true };
        var filesAllowed = new CheckBox { Text = "Permitir arquivos", Checked = true, AutoSize = true };
        var clipboardAllowed = new CheckBox { Text = "Permitir área de transferência de texto", AutoSize = true };
        // The restart option can only be ticked when ServiceAgent.Enabled is true.
        var restartAllowed = new CheckBox { Text = "Permitir reiniciar o Windows", AutoSize = true, Enabled = ServiceAgent.Enabled };
        rights.Controls.AddRange([controlAllowed, filesAllowed, clipboardAllowed, restartAllowed]);
        var viewOnly = new Button { Text = "Somente visualizar", DialogResult = DialogResult.Retry, Dock = DockStyle.Bottom, Visible = advanced };
        var accept = new Button { Text = "Aceitar acesso", DialogResult = DialogResult.Yes, Dock = DockStyle.Bottom };
        var refuse = new Button { Text = "Recusar", DialogResult = DialogResult.No, Dock = DockStyle.Bottom };
        Theme.Button(viewOnly); Theme.Button(accept, true); Theme.Button(refuse);
        dialog.Controls.AddRange([rights, text, viewOnly, accept, refuse]);
        rights.Visible = advanced;
        // Escape and Enter both press refuse, so no key press alone grants access.
        dialog.CancelButton = refuse; dialog.AcceptButton = refuse;
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        int ticks = 0;
        // 150 ticks of 200 ms give 30 seconds, after which the dialog closes and the result is a
        // refusal. It also closes as soon as the token is cancelled.
        timer.Tick += (_, _) => { if (ct.IsCancellationRequested || ++ticks >= 150) dialog.Close(); };
        timer.Start();
        // Show once from an async continuation instead of waiting on a thread
        // pool task whose UI-affine continuations must then be marshalled back.
        await Task.Yield();
        var result = dialog.ShowDialog(this);
        // A cancellation that arrives while the dialog is open overrides whatever button was
        // pressed.
        if (ct.IsCancellationRequested) return default;
        if (result == DialogResult.Retry) return AccessRights.View;
        if (result != DialogResult.Yes) return default;
        // Accepting always grants View, plus each ticked option. In basic mode the boxes are
        // hidden but two start ticked, so Accept yields View, Control and Files.
        var selected = AccessRights.View;
        if (controlAllowed.Checked) selected |= AccessRights.Control;
        if (filesAllowed.Checked) selected |= AccessRights.Files;
        if (clipboardAllowed.Checked) selected |= AccessRights.Clipboard;
        if (restartAllowed.Checked) selected |= AccessRights.Restart;
        return selected;
    }

    #endregion

    #region Viewer

    /// <summary>
    /// Replaces the displayed ID with the display form of id, issues a new temporary password and
    /// marks the host as active.
    /// </summary>
    private void ShowInternetId(string id)
    {
        localId = DeviceIdentity.Display(id);
        bind.Text = localId;
        RotatePassword();
        start.Text = "Anfitrião ativo";
        status.Text = "Disponível pela internet • ID " + DeviceIdentity.Display(id);
    }

    private void StartViewer()
    {
        if (closing) return;
        // A history selection decides the mode; otherwise the checkbox decides.
        bool useInternet = selectedDestination?.Internet ?? internet.Checked;
        string targetAddress = target.Text.Trim();
        if (useInternet)
        {
            // Spaces and dashes are removed and the rest upper-cased, so "1234 567-890" becomes
            // "1234567890". Only 10 ASCII digits or 32 hex characters are accepted.
            targetAddress = targetAddress.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            if ((targetAddress.Length != 10 || !targetAddress.All(char.IsAsciiDigit)) &&
                (targetAddress.Length != 32 || !targetAddress.All(Uri.IsHexDigit)))
            { viewerStatus.Text = "Informe um ID remoto válido."; return; }
            // Both this device's current ID and its legacy ID are refused as targets.
            if (targetAddress == device.Id || targetAddress == device.LegacyId)
            { viewerStatus.Text = "Informe o ID de outro computador."; return; }
        }
        else
        {
            if (!IPAddress.TryParse(targetAddress, out var lan) || !Security.Lan(lan))
            { viewerStatus.Text = "Informe o IP privado do anfitrião."; return; }
            // The address is rewritten in its parsed text form, so the comparison with localIp and
            // the session key use the same text.
            targetAddress = lan.ToString();
            if (targetAddress == localIp || IPAddress.IsLoopback(lan))
            { viewerStatus.Text = "Informe o IP de outro computador."; return; }
        }
        // History values override the relay and port boxes. The fingerprint has spaces and colons
        // removed and is upper-cased, so "ab:cd" becomes "ABCD".
        var request = new RemoteDestination(useInternet,
            selectedDestination?.Relay ?? relayUrl.Text.Trim(),
            targetAddress,
            selectedDestination?.Port ?? (int)port.Value,
            fingerprint.Text.Replace(" ", "").Replace(":", "").Trim().ToUpperInvariant());
        // One connection or attempt per destination key; a second request for the same key is
        // refused.
        if (viewers.ContainsKey(request.Key))
        { viewerStatus.Text = request.Display + " · já existe uma conexão ou tentativa."; return; }
        // The password goes to the session and is cleared from the box at once.
        var outbound = new OutboundSession(request, remotePassword.Text);
        remotePassword.Clear();
        viewers.Add(request.Key, outbound);
        UpdateViewerStatus();
        // ShutdownFromService awaits this task for each entry in `viewers`.
        outbound.Completion = RunViewer(outbound);
    }

    /// <summary>
    /// A cancellation through the session's own token ends quietly. Any other error is reduced to
    /// its base exception's message and shown with the destination. The entry is removed and the
    /// session disposed in every case.
    /// </summary>
    private async Task RunViewer(OutboundSession outbound)
    {
        string? error = null;
        try { await View(outbound, outbound.Stop.Token); }
        catch (OperationCanceledException) when (outbound.Stop.IsCancellationRequested) { }
        catch (Exception e) { error = e.GetBaseException().Message; }
        finally
        {
            viewers.Remove(outbound.Request.Key);
            outbound.Dispose();
            if (error is null) UpdateViewerStatus();
            else viewerStatus.Text = outbound.Request.Display + " · " + error;
        }
    }

    private void UpdateViewerStatus() => viewerStatus.Text = viewers.Count switch
    {
        0 => "Nenhuma conexão de saída.",
        1 => "1 sessão ou tentativa de conexão.",
        _ => viewers.Count + " sessões ou tentativas de conexão."
    };

    /// <summary>
    /// The values are copied first, so entries removed while cancelling do not disturb the
    /// enumeration.
    /// </summary>
    private void CancelViewers()
    {
        foreach (var viewer in viewers.Values.ToArray()) viewer.Cancel();
    }

    /// <summary>
    /// Every 3 seconds sends type 15 with no payload, and for advanced hosts also type 22 with the
    /// current Stopwatch timestamp. A send failure on a live connection cancels it, which ends the
    /// read loop. Nothing is thrown out of the method, so awaiting it in Connect's finally block
    /// cannot replace the read loop's failure.
    /// </summary>
    private static async Task SendHeartbeats(Wire wire, CancellationTokenSource connection, bool advanced)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
            while (await timer.WaitForNextTickAsync(connection.Token))
            {
                await wire.Send(15, [], connection.Token);
                if (advanced) await wire.Send(22, BitConverter.GetBytes(Stopwatch.GetTimestamp()), connection.Token);
            }
        }
        catch (OperationCanceledException) when (connection.IsCancellationRequested) { }
        catch (Exception) when (!connection.IsCancellationRequested) { connection.Cancel(); }
        catch (Exception) when (connection.IsCancellationRequested) { }
    }

    /// <summary>
    /// Holds the state of one outbound connection across repeated calls to Connect: the resume
    /// value and the viewer window survive a reconnect, and Connect also resets retryUntil and
    /// restarting and sets restarting.
    /// </summary>
    private sealed class ViewerAttempt
    {
        public CancellationToken ct;
        public MainForm owner = null!;
        public OutboundSession outbound = null!;
        public RemoteDestination request = null!;
        /// <summary>
        /// An empty value means a first request with a 20 second timeout. A non-empty value
        /// requires an advanced host and shortens the timeout to 10 seconds.
        /// </summary>
        public string resume = null!;
        public Viewer? viewer;
        public DateTimeOffset? retryUntil;
        public bool restarting;
        public bool closedByOperator;

        public async Task Connect()
        {
            var expected = request.Fingerprint;
            bool advanced = false, realtime = false, extended = false;
            if (!request.Internet)
            {
                // LAN mode needs a fingerprint pasted by the user: 64 hex characters after spaces
                // and colons are removed. Over the relay the pin callback supplies it if empty.
                if (expected.Length != 64 || expected.Any(character => !Uri.IsHexDigit(character)))
                    throw new IOException("Copie a impressão SHA-256 exibida no anfitrião.");
            }
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One budget covers the TCP or relay connection, the TLS handshake and sending the
            // request.
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(resume.Length == 0 ? 20 : 10));
            // Only LAN mode opens its own TcpClient; the using statement accepts null in ID mode.
            TcpClient? client = request.Internet ? null : new TcpClient { NoDelay = true };
            using var _ = client;
            Stream stream;
            if (request.Internet)
                stream = await Relay.Open(request.Relay, owner.device, false, request.Target, _ => { }, requestTimeout.Token, null, null, "", pin => { if (expected.Length == 0) expected = pin; });
            else
            {
                await client!.ConnectAsync(IPAddress.Parse(request.Target), request.Port, requestTimeout.Token);
                stream = client.GetStream();
            }
            using var __ = stream;
            // This is checked after Relay.Open because the pin callback may have supplied
            // expected. Without a full 64-character pin, TLS is never attempted.
            if (expected.Length != 64) throw new IOException("Atualize o anfitrião para validar automaticamente sua identidade.");
            // The certificate is accepted only when its SHA-256 fingerprint matches expected;
            // chain and name checks are not used. The same callback reads the advanced flag from
            // the certificate.
            using var tls = new SslStream(stream, false, (_, cert, _, _) =>
            {
                if (cert is null || Security.Fingerprint(cert) != expected) return false;
                using var remote = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
                advanced = Security.SupportsAdvanced(remote);
                extended = realtime = advanced;
                return true;
            });
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "FennoVo", EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 }, requestTimeout.Token);
            using var wire = new Wire(tls);
            // Resuming needs an advanced host; on any other host the attempt fails before a
            // password is sent.
            if (resume.Length > 0 && !advanced) throw new IOException("O anfitrião não oferece retomada de sessão.");
            string password = outbound.TakePassword();
            // The opcode picks the request format: 18 with JSON password and resume for advanced
            // hosts, 1 with the bare password otherwise. realtime and extended always equal advanced, so 16
            // and 5 are never chosen.
            await wire.Text(advanced ? (byte)18 : realtime ? (byte)16 : extended ? (byte)5 : (byte)1, advanced ? JsonSerializer.Serialize(new AccessRequest(password, resume)) : password, requestTimeout.Token);
            if (viewer is null) owner.viewerStatus.Text = request.Display + " · aguardando autorização…";
            // The reply gets its own 40 second budget, longer than the 30 seconds the consent
            // dialog in this class stays open.
            using var authorization = CancellationTokenSource.CreateLinkedTokenSource(ct);
            authorization.CancelAfter(TimeSpan.FromSeconds(40));
            var response = await wire.Read(authorization.Token);
            // Any reply other than type 2 carrying "OK" clears resume, so a later attempt asks for
            // authorization from scratch.
            if (response.Type != 2 || Encoding.UTF8.GetString(response.Payload) != "OK") { resume = ""; throw new IOException("Acesso recusado. Conecte novamente para solicitar autorização."); }
            SessionDetails? details = null;
            if (advanced)
            {
                var detailsPacket = await wire.Read(authorization.Token);
                // Advanced hosts must follow with type 19 of at most 8192 bytes; its Resume value
                // replaces the stored one for the next reconnect.
                if (detailsPacket.Type != 19 || detailsPacket.Payload.Length > 8192) throw new IOException("Detalhes da sessão inválidos.");
                details = JsonSerializer.Deserialize<SessionDetails>(detailsPacket.Payload) ?? throw new IOException("Detalhes da sessão inválidos.");
                resume = details.Resume;
            }
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The window is created on the first success only; later reconnects attach the new
            // wire and token to the same window.
            bool created = viewer is null;
            if (created) viewer = new Viewer(wire, stop.Token, stop.Cancel, extended, CloseByOperator);
            viewer!.Attach(wire, stop.Token, stop.Cancel, details);
            // Showing the window, updating the count and recording history happen only on the
            // first successful connection.
            if (created)
            {
                viewer.Text = "WelveRel • " + request.Display;
                viewer.Show();
                owner.UpdateViewerStatus();
                owner.RememberConnection(request);
            }
            // A successful connection clears the retry deadline and the restart flag.
            retryUntil = null; restarting = false;
            var heartbeat = extended ? SendHeartbeats(wire, stop, advanced) : Task.CompletedTask;
            // With extended sessions, the connection is cancelled when 20 seconds pass without a
            // packet; each received packet restarts that deadline.
            if (extended) stop.CancelAfter(20_000);
            Exception? failure = null;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var packet = await wire.Read(stop.Token);
                    if (extended) stop.CancelAfter(20_000);
                    // Type 28 from an advanced host sets restarting for the code that decides
                    // whether to reconnect.
                    if (packet.Type == 28 && advanced) restarting = true;
                    await viewer.Receive(packet, realtime);
                }
            }
            catch (Exception e) { failure = e; }
            finally { stop.Cancel(); stream.Dispose(); await heartbeat; if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw(); }
        }

        /// <summary>
        /// Called by the viewer window when the operator closes it. It marks the close as the
        /// operator's, waits for TryEndSession while ignoring its errors, then cancels the session
        /// so RunViewer ends quietly.
        /// </summary>
        public async void CloseByOperator()
        {
            closedByOperator = true;
            var ending = viewer?.TryEndSession();
            if (ending is not null)
                try { await ending; }
                catch (Exception) { }
            outbound.Cancel();
        }
    }

    #endregion

    #region MainForm layout

    /// <summary>
    /// Builds the whole window from rows and columns of table panels. Local functions and handlers
    /// attached here keep the layout in line with width, DPI and the ID mode checkbox.
    /// </summary>
    private void BuildLayout()
    {
        Text = "WelveRel • Acesso remoto";
        Font = new("Segoe UI", 10F); ForeColor = Theme.Ink; BackColor = Theme.Canvas;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new(400, 460);
        ClientSize = new(1100, 800);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(22, 14, 22, 14) };
        Controls.Add(scroll);
        var root = Rows(); scroll.Controls.Add(root);

        var top = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, WrapContents = false, Margin = Padding.Empty };
        var master = Theme.Label("Master", 28, true); var sys = Theme.Label("Sys", 28, true, Theme.Teal);
        master.Margin = sys.Margin = Padding.Empty;
        top.Controls.AddRange([master, sys]);
        AddRow(root, top);
        AddRow(root, Theme.Label(ServiceAgent.Enabled ? "Acesso remoto • agente do serviço Windows" : "Acesso remoto • conexão com confiança", 11, foreColor: Theme.Muted));
        // The mode checkbox is hidden; the constructor checks it, so ID mode is the only mode the
        // user sees.
        internet.Text = "Conectar por ID (servidor)"; internet.AutoSize = true; internet.Visible = false;
        relayUrl.Text = "wss://relay.example/relay";
        var serverRow = Rows();
        AddRow(serverRow, Theme.Label("Servidor de conexão  ·  TLS", 9, true, Theme.Teal));
        AddRow(serverRow, Field(relayUrl, 42, 10));
        AddRow(root, serverRow);

        var cards = Columns(50, 50);
        AddRow(root, cards);
        var host = Card(out var left);
        AddRow(left, Theme.Label("Compartilhar este computador", 15, true));
        AddRow(left, Theme.Label("Você decide quem pode acessar sua tela.", 10, foreColor: Theme.Muted));
        AddRow(left, Theme.Label("Seu ID de acesso", 10, true));
        bind.AccessibleName = "Seu ID de acesso";
        AddRow(left, Field(bind, 62, 25, true, Theme.Teal));
        AddRow(left, Theme.Label("Senha temporária", 10, true));
        AddRow(left, Field(temporaryPasswordField, 47, 15, true));
        AddRow(left, Theme.Label("Muda após cada tentativa de acesso.", 9, foreColor: Theme.Muted));
        start.Text = "Iniciar anfitrião";
        AddRow(left, ActionButton(start, true));
        var operatorCard = Card(out var right);
        AddRow(right, Theme.Label("Acessar outro computador", 15, true));
        AddRow(right, Theme.Label("Conecte com aceite local ou senha autorizada.", 10, foreColor: Theme.Muted));
        AddRow(right, Theme.Label("ID do computador remoto", 10, true));
        AddRow(right, Field(target, 45));
        AddRow(right, Theme.Label("Senha temporária ou senha fixa do anfitrião", 10, true));
        AddRow(right, Field(remotePassword, 45));
        var connectRow = Columns(55, 45);
        var historyButton = new Button { Text = "Histórico" };
        historyButton.Click += (_, _) => ShowConnectionHistory();
        connect.Text = "Conectar";
        connectRow.Controls.Add(ActionButton(connect, true), 0, 0);
        connectRow.Controls.Add(ActionButton(historyButton), 1, 0);
        AddRow(right, connectRow);
        viewerStatus.AutoSize = true;
        AddRow(right, viewerStatus);
        cards.Controls.Add(host, 0, 0); cards.Controls.Add(operatorCard, 1, 0);

        var settingsCard = Card(out var settingsPanel);
        AddRow(settingsPanel, Theme.Label("Permissões e senha de acesso", 13, true));
        var settingsRow = Columns(40, 34, 26);
        unattended.Text = "Habilitar senha fixa de acesso"; unattended.AutoSize = true; unattended.Anchor = AnchorStyles.Left;
        password.PlaceholderText = "Senha • mínimo 12 caracteres";
        save.Text = "Salvar modo / senha";
        settingsRow.Controls.Add(unattended, 0, 0);
        settingsRow.Controls.Add(Field(password, 45), 1, 0);
        settingsRow.Controls.Add(ActionButton(save), 2, 0);
        AddRow(settingsPanel, settingsRow);
        AddRow(settingsPanel, allowRestart);
        AddRow(root, settingsCard);
        var footer = Columns(68, 32);
        status.AutoSize = true; status.ForeColor = Theme.Muted; status.Anchor = AnchorStyles.Left;
        stop.Text = "Parar / desconectar todas";
        footer.Controls.Add(status, 0, 0);
        footer.Controls.Add(ActionButton(stop, danger: true), 1, 0);
        AddRow(root, footer);
        // Starts as null so the first layout always arranges the panels.
        bool? stacked = null;

        void LayoutMainForm()
        {
            int dpi = DeviceDpi;
            // Usable width excludes the scroll panel's padding and a vertical scrollbar.
            int width = scroll.ClientSize.Width - scroll.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
            // The threshold is 880 logical pixels scaled by DPI: at 144 DPI, panels stack below
            // 1320 pixels.
            bool stack = width < 880 * dpi / 96;
            // Panels are rebuilt only when the stacking state changes; label widths are updated on
            // every call.
            if (stacked != stack)
            {
                stacked = stack;
                Arrange(cards, stack, [host, operatorCard], [50, 50]);
                // Picks the password field's frame, the only Surface in the row; Single throws if
                // the row ever holds none or more than one.
                Arrange(settingsRow, stack, [unattended, settingsRow.Controls.OfType<Surface>().Single(), save], [40, 34, 26]);
                Arrange(footer, stack, [status, stop], [68, 32]);
            }
            // Side by side, each card gets half the width.
            int column = stack ? width : width / 2;
            WrapLabels(left, column);
            WrapLabels(right, column);
            // Side by side, the status label gets 65 percent of the width, never less than 120
            // pixels.
            int statusWidth = stack ? width : width * 65 / 100;
            status.MaximumSize = new(Math.Max(120, statusWidth), 0);
        }

        scroll.SizeChanged += (_, _) => LayoutMainForm();
        // Runs the layout once the DPI change handler has returned, rather than during it.
        DpiChanged += (_, _) => BeginInvoke(new Action(LayoutMainForm));
        Load += (_, _) => LayoutMainForm();
        internet.CheckedChanged += (_, _) =>
        {
            bind.ReadOnly = internet.Checked;
            bind.Text = internet.Checked ? localId : localIp;
            // Switching to ID mode clears a target that parses as an IP address.
            if (internet.Checked && IPAddress.TryParse(target.Text, out _)) target.Clear();
            target.PlaceholderText = internet.Checked ? "ID do computador remoto" : "192.168.15.109";
            port.Enabled = !internet.Checked;
        };
    }

    #endregion

    #region Layout

    /// <summary>
    /// Single-column, auto-sizing table that grows by adding rows and takes the full width.
    /// </summary>
    private static TableLayoutPanel Rows() => new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, GrowStyle = TableLayoutPanelGrowStyle.AddRows, Margin = Padding.Empty, ColumnStyles = { new(SizeType.Percent, 100) } };
    /// <summary>
    /// Table with one column per percentage width, for example Columns(55, 45).
    /// </summary>
    private static TableLayoutPanel Columns(params float[] widths)
    {
        var row = Rows(); row.ColumnCount = widths.Length; row.ColumnStyles.Clear();
        foreach (var width in widths) row.ColumnStyles.Add(new(SizeType.Percent, width));
        return row;
    }
    private static void AddRow(TableLayoutPanel layout, Control control)
    {
        // RowCount++ returns the old count, so the new control goes into the row just added.
        int row = layout.RowCount++;
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(control, 0, row);
    }
    private static Surface Card(out TableLayoutPanel content)
    {
        var surface = new Surface { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(17, 15, 17, 14), Margin = new(4, 3, 4, 12) };
        content = Rows(); surface.Controls.Add(content); return surface;
    }
    private static Control Field(TextBox field, int height, float size = 10, bool bold = false, Color? color = null)
    {
        var frame = Theme.Field(field, height);
        frame.Margin = new(0, 0, 0, 9);
        field.Font = new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        field.ForeColor = color ?? Theme.Ink;
        return frame;
    }
    private static Button ActionButton(Button button, bool primary = false, bool danger = false)
    {
        Theme.Button(button, primary, danger);
        button.Dock = DockStyle.Fill; button.MinimumSize = new(0, 43);
        button.Margin = new(3, 3, 3, 8);
        return button;
    }
    /// <summary>
    /// Removes and re-adds children. Stacked gives one full-width column with one auto-sized row
    /// per child; otherwise one row with the given column widths. Layout is suspended so the panel
    /// lays out once.
    /// </summary>
    private static void Arrange(TableLayoutPanel panel, bool stacked, Control[] children, float[] widths)
    {
        panel.SuspendLayout();
        try
        {
            panel.Controls.Clear(); panel.ColumnStyles.Clear(); panel.RowStyles.Clear();
            panel.ColumnCount = stacked ? 1 : children.Length;
            panel.RowCount = stacked ? children.Length : 1;
            foreach (var width in stacked ? new[] { 100F } : widths) panel.ColumnStyles.Add(new(SizeType.Percent, width));
            for (int i = 0; i < panel.RowCount; i++) panel.RowStyles.Add(new(SizeType.AutoSize));
            for (int i = 0; i < children.Length; i++) panel.Controls.Add(children[i], stacked ? 0 : i, stacked ? i : 0);
        }
        finally { panel.ResumeLayout(); }
    }
    /// <summary>
    /// Caps the width of each direct Label child so long text wraps. Only changed values are
    /// written, to avoid needless layout passes.
    /// </summary>
    private static void WrapLabels(TableLayoutPanel panel, int width)
    {
        // Subtracts the card's horizontal padding and 24 pixels, never going below 120: with width
        // 500 and padding 34, labels are capped at 442.
        var maximum = new Size(Math.Max(120, width - panel.Parent!.Padding.Horizontal - 24), 0);
        foreach (var label in panel.Controls.OfType<Label>())
            if (label.MaximumSize != maximum) label.MaximumSize = maximum;
    }

    #endregion
}
