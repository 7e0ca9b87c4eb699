using Xunit;
using static FennoVo.Tests.SessionTests;

namespace FennoVo.Tests;

/// <summary>The viewer side: a viewer window of this program connected to a host window.</summary>
[TestCaseOrderer("FennoVo.Tests.ClipboardFirst", "FennoVo.Tests")]
public class ViewerTests : WindowTest
{
    [Fact]
    public void ConnectingChecksTheIdAndThePassword() => Ui.Run(ui =>
    {
        using var host = StartHost();
        using var viewer = new MainForm(false);
        var status = Ui.Find<Label>(viewer, label => label.Text == "Nenhuma conexão de saída.");
        Connect("12345", "", viewer);
        Assert.Equal("Informe um ID remoto válido.", status.Text);
        Connect(HostId(host), "123456789", viewer);
        Ui.Pump(() => status.Text.Contains("Acesso recusado."), 60);
        Assert.Equal(DeviceIdentity.Display(HostId(host)) + " · Acesso recusado. Conecte novamente para solicitar autorização.", status.Text);
        // A fingerprint that the operator pasted stays the pin: a host with another certificate is
        // refused before the password goes out, whatever pin the relay reports.
        var pasted = (TextBox)typeof(MainForm).GetField("fingerprint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(viewer)!;
        pasted.Text = new string('0', 64);
        Ui.Pump(() => Status(host).Text.StartsWith("Disponível"), 30);
        Connect(HostId(host), TemporaryPassword(host), viewer);
        Ui.Pump(() => status.Text.StartsWith(DeviceIdentity.Display(HostId(host)) + " · ") && !status.Text.EndsWith("autorização…"), 60);
        Assert.DoesNotContain("Acesso recusado.", status.Text);
        // Once this computer has its own ID, that ID is refused as a target.
        Ui.Find<TextBox>(viewer, box => box.Text == "wss://relay.example/relay" || box.Text.StartsWith("wss://localhost")).Text = Environment.GetEnvironmentVariable("FENNOVO_RELAY_URL")!;
        Ui.Find<Button>(viewer, button => button.Text == "Iniciar anfitrião").PerformClick();
        Ui.Pump(() => HostId(viewer).Length == 10);
        Connect(HostId(viewer), "", viewer);
        Assert.Equal("Informe o ID de outro computador.", status.Text);
    });

    [Fact]
    public void SessionWindowShowsTheScreenAndCarriesInputChatClipboardAndCommands() => Ui.Run(ui =>
    {
        var (host, viewer, window) = OpenSession(ui, "Permitir teclado e mouse", "Permitir área de transferência de texto");
        Assert.Equal("WelveRel • " + DeviceIdentity.Display(HostId(host)), window.Text);
        Assert.Contains(ConnectionHistory.Read().Entries, entry => entry.Target == HostId(host));
        Ui.Pump(() => Ui.Find<StatusStrip>(window, _ => true).Items[1].Text.Contains(" ms  ·  ") && Ui.Find<StatusStrip>(window, _ => true).Items[1].Text.Contains(" fps  ·  "), 30);

        window.Activate();
        Ui.Pump(() => Form.ActiveForm == window);
        var picture = Ui.Find<PictureBox>(window, _ => true);
        var before = Cursor.Position;
        Raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, picture.Width / 2, picture.Height / 2, 0));
        Ui.Pump(() => Cursor.Position != before);
        var control = Ui.Find<CheckBox>(window, box => box.Text == "Teclado e mouse (F12 pausa)");
        Raise(window, "OnKeyDown", new KeyEventArgs(Keys.F12));
        Assert.False(control.Checked);

        Tool(window, "Chat").PerformClick();
        var chats = Application.OpenForms.OfType<SessionChat>();
        var local = chats.Single(chat => chat.Owner == window);
        Ui.Find<TextBox>(local, _ => true).Text = "Olá do operador";
        Ui.Find<Button>(local, button => button.Text == "Enviar").PerformClick();
        Ui.Pump(() => chats.Any(chat => chat.Owner == host && Ui.Find<RichTextBox>(chat, _ => true).Text.Contains("Olá do operador")));
        var remote = chats.Single(chat => chat.Owner == host);
        Ui.Find<TextBox>(remote, _ => true).Text = "Olá do anfitrião";
        Ui.Find<Button>(remote, button => button.Text == "Enviar").PerformClick();
        Ui.Pump(() => Ui.Find<RichTextBox>(local, _ => true).Text.Contains("Olá do anfitrião"));

        Clipboard.SetText("texto local");
        Tool(window, "Enviar texto local").PerformClick();
        Ui.Pump(() => Feedback(window) == "Texto copiado para a área de transferência do anfitrião.");
        Clipboard.SetText("texto remoto");
        Tool(window, "Receber texto remoto").PerformClick();
        Ui.Pump(() => Feedback(window) == "Texto remoto copiado.");

        Tool(window, "Bloquear teclado e mouse do anfitrião").PerformClick();
        Ui.Pump(() => Feedback(window) == "Teclado e mouse do anfitrião bloqueados.");
        Tool(window, "Enviar Ctrl+Alt+Del").PerformClick();
        Ui.Pump(() => Feedback(window) == "Ctrl+Alt+Del requer o MasterRemote instalado como serviço.");
        Assert.False(Tool(window, "Reiniciar e reconectar").Visible);
        Assert.Equal("1 · 1280 × 1024", ((ToolStripDropDownButton)Tool(window, "Monitores")).DropDownItems[0].Text);
    });

    [Fact]
    public void FilesAreSentReceivedAndBrowsedFromTheSessionWindow() => Ui.Run(ui =>
    {
        var (host, _, window) = OpenSession(ui, "Permitir teclado e mouse", "Permitir arquivos");
        var name = "fennovo-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        var local = Path.Combine(Path.GetTempPath(), name);
        File.WriteAllText(local, "enviado pelo operador");
        var folders = new List<string>();
        string Received() => Feedback(window).Substring(Feedback(window).IndexOf(" em ") + 4).TrimEnd('.');
        try
        {
            Raise(Ui.Find<PictureBox>(window, _ => true), "OnDragDrop",
                new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { local }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Ui.Pump(() => Feedback(window).StartsWith("1 arquivo(s) recebido(s) em "), 30);
            folders.Add(Received());
            Assert.Equal("enviado pelo operador", File.ReadAllText(Path.Combine(Received(), name)));

            // Ctrl+V with a text that another program copied is a key for the host; with files that a
            // file manager copied, an upload pasted on the host. Both come before this process (the host)
            // sets the clipboard (ClipboardFirst).
            window.Activate();
            Ui.Pump(() => Form.ActiveForm == window);
            bool CtrlV() => (bool)typeof(Viewer).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window, [new Message(), Keys.Control | Keys.V]);
            CopyInOtherProgram("ola");
            Assert.False(CtrlV());
            Raise(window, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));
            Raise(window, "OnKeyUp", new KeyEventArgs(Keys.Control | Keys.V));
            // Control off, so that the key the host types into this display is not sent back to it.
            var control = Ui.Find<CheckBox>(window, box => box.Text == "Teclado e mouse (F12 pausa)");
            control.Checked = false;
            var typed = new List<Keys>();
            window.KeyDown += (_, e) => typed.Add(e.KeyCode);
            Ui.Pump(() => typed.Contains(Keys.V));
            control.Checked = true;
            CopyInOtherProgram(new Uri(local).AbsoluteUri + "\r\n", "text/uri-list");
            Assert.True(CtrlV());
            Ui.Pump(() => Feedback(window).EndsWith("colado(s) na área de transferência."), 30);
            folders.Add(Received());

            // "Gerenciar arquivos" shows Public Documents; a folder opens, its file downloads, and a file goes into it.
            var folderName = Path.GetFileName(folders[0]);
            Tool(window, "Gerenciar arquivos").PerformClick();
            var browser = Application.OpenForms.OfType<RemoteFilesWindow>().Single();
            var list = Ui.Find<ListView>(browser, _ => true);
            Ui.Pump(() => list.Items.Cast<ListViewItem>().Any(item => item.Text == folderName));
            list.Items.Cast<ListViewItem>().Single(item => item.Text == folderName).Selected = true;
            Ui.Find<Button>(browser, button => button.Text == "Abrir pasta").PerformClick();
            Ui.Pump(() => list.Items.Count == 1 && list.Items[0].Text == name);
            list.Items[0].Selected = true;
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            ui.OnDialog(FolderDialog());
            Ui.Find<Button>(browser, button => button.Text == "Baixar selecionados").PerformClick();
            Ui.Pump(() => Feedback(window).StartsWith("Download concluído · "), 30);
            var downloaded = Path.Combine(Feedback(window).Substring("Download concluído · ".Length), name);
            Assert.Equal("enviado pelo operador", File.ReadAllText(downloaded));
            File.Delete(downloaded);

            // A large download is cancelled with "Cancelar transferência".
            File.WriteAllBytes(Path.Combine(folders[0], "grande.bin"), new byte[64 * 1024 * 1024]);
            Ui.Find<Button>(browser, button => button.Text == "Acima").PerformClick();
            Ui.Pump(() => list.Items.Cast<ListViewItem>().Any(item => item.Text == folderName));
            list.Items.Cast<ListViewItem>().Single(item => item.Text == folderName).Selected = true;
            Ui.Find<Button>(browser, button => button.Text == "Abrir pasta").PerformClick();
            Ui.Pump(() => list.Items.Cast<ListViewItem>().Any(item => item.Text == "grande.bin"));
            list.Items.Cast<ListViewItem>().Single(item => item.Text == "grande.bin").Selected = true;
            ui.OnDialog(FolderDialog());
            Ui.Find<Button>(browser, button => button.Text == "Baixar selecionados").PerformClick();
            Tool(window, "Cancelar transferência").PerformClick();
            Ui.Pump(() => Feedback(window) is "Download: cancelado." or "Download interrompido.", 30);
        }
        finally
        {
            File.Delete(local);
            foreach (var folder in folders) if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    });

    [Fact]
    public void ScreenshotIsAnnotatedAndSentToTheHost() => Ui.Run(ui =>
    {
        var (host, _, window) = OpenSession(ui, "Permitir teclado e mouse");
        Tool(window, "Capturar / anotar").PerformClick();
        var editor = Application.OpenForms.OfType<ScreenshotEditor>().Single();
        var picture = Ui.Find<PictureBox>(editor, _ => true);
        Ui.Pump(() => picture.Image is not null);
        var before = new Bitmap(picture.Image!);
        Raise(picture, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, picture.Width / 3, picture.Height / 3, 0));
        Raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, picture.Width / 2, picture.Height / 2, 0));
        Raise(picture, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, picture.Width / 2, picture.Height / 2, 0));
        var after = (Bitmap)picture.Image!;
        // The line's middle, from the zoomed picture to the image's pixels.
        var scale = Math.Min((float)picture.Width / after.Width, (float)picture.Height / after.Height);
        var centre = new Point((int)((picture.Width * 5 / 12f - (picture.Width - after.Width * scale) / 2) / scale),
            (int)((picture.Height * 5 / 12f - (picture.Height - after.Height * scale) / 2) / scale));
        bool Red(Color pixel) => pixel.R > 200 && pixel.G < 80 && pixel.B < 80;
        Assert.True(Red(after.GetPixel(centre.X, centre.Y)));
        Assert.False(Red(before.GetPixel(centre.X, centre.Y)));

        Ui.All(editor).OfType<ToolStrip>().First(strip => strip is not StatusStrip).Items.Cast<ToolStripItem>().Single(item => item.Text == "Enviar ao anfitrião").PerformClick();
        Ui.Pump(() => Application.OpenForms.Cast<Form>().Any(form => form.Owner == host && form.Text.StartsWith("Captura anotada · ID ")), 30);
    });

    [Fact]
    public void DroppedSessionComesBackInTheSameWindowAndClosingEndsIt() => Ui.Run(ui =>
    {
        var (host, viewer, window) = OpenSession(ui, "Permitir teclado e mouse");
        string? prompted = null;
        ui.OnDialog(dialog => { prompted = dialog.Text; dialog.Close(); return true; });
        // The link drops under the session (as when the relay connection is lost).
        ((Stream)typeof(MainForm).GetField("activeStream", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(host)!).Dispose();
        Ui.Pump(() => Feedback(window).StartsWith("Conexão interrompida. Reconectando…"), 30);
        Ui.Pump(() => Feedback(window) == "Conectado.", 90);
        Assert.Same(window, Application.OpenForms.OfType<Viewer>().Single());
        Assert.Null(prompted);
        Ui.Pump(() => Status(host).Text.StartsWith("Sessão ativa"), 30);

        window.Close();
        Ui.Pump(() => Status(host).Text.StartsWith("Disponível"), 30);
        var status = Ui.Find<Label>(viewer, label => label.Text == "Nenhuma conexão de saída." || label.Text.EndsWith("de conexão."));
        Ui.Pump(() => status.Text == "Nenhuma conexão de saída.");

        // "Parar / desconectar todas" ends every outbound session and closes its window.
        Connect(HostId(host), TemporaryPassword(host), viewer);
        ui.OnDialog(Answer("Aceitar acesso"));
        Ui.Pump(() => Application.OpenForms.OfType<Viewer>().Any(), 60);
        Ui.Find<Button>(viewer, button => button.Text == "Parar / desconectar todas").PerformClick();
        Ui.Pump(() => !Application.OpenForms.OfType<Viewer>().Any() && status.Text == "Nenhuma conexão de saída.", 30);
    });
}
