using System.Text;
using System.Text.Json;
using Xunit;
using static FennoVo.Tests.SessionTests;

namespace FennoVo.Tests;

/// <summary>The host window answering a viewer that speaks the protocol packet by packet.</summary>
public class HostTests : WindowTest
{
    private const AccessRights All = AccessRights.View | AccessRights.Control | AccessRights.Files | AccessRights.Clipboard;

    [Fact]
    public void StartingRegistersAndStopEndsTheHost() => Ui.Run(_ =>
    {
        using var host = StartHost();
        Assert.Matches("^[0-9]{9}$", TemporaryPassword(host));
        Assert.StartsWith("Disponível pela internet • ID ", Status(host).Text);
        Ui.Find<Button>(host, button => button.Text == "Parar / desconectar todas").PerformClick();
        Ui.Pump(() => Status(host).Text == "Parado. Nenhuma tela está sendo compartilhada.");
    });

    [Fact]
    public void TemporaryPasswordNeedsConsentAndChangesAfterEachAttempt() => Ui.Run(ui =>
    {
        using var host = StartHost();
        using (var wrong = RawViewer.Open(host, "123456789")) Assert.Equal("DENIED", wrong.Answer);

        ui.OnDialog(Answer("Recusar"));
        using (var refused = RawViewer.Open(host)) Assert.Equal("DENIED", refused.Answer);
        ui.OnDialog(Answer("Somente visualizar", "Permitir teclado e mouse"));
        using (var viewOnly = RawViewer.Open(host)) { Assert.Equal("OK", viewOnly.Answer); Assert.Equal(AccessRights.View, viewOnly.Details!.Rights); }
        ui.OnDialog(Answer("Aceitar acesso", "Permitir arquivos"));
        using (var accepted = RawViewer.Open(host))
        {
            Assert.Equal(AccessRights.View | AccessRights.Files, accepted.Details!.Rights);
            // Changed by the attempt itself, while its session still runs.
            Assert.DoesNotMatch(accepted.Password, TemporaryPassword(host));
            Assert.Equal(64, accepted.Details.Resume.Length);
            Assert.NotEmpty(accepted.Details.Monitors);
        }
        // Nobody answers: the prompt closes itself after 30 seconds, as a refusal.
        ui.OnDialog(_ => false);
        using (var unanswered = RawViewer.Open(host)) Assert.Equal("DENIED", unanswered.Answer);
    });

    [Fact]
    public void FixedPasswordOpensWithoutPromptAndRestartOnlyWhenAllowed() => Ui.Run(ui =>
    {
        Security.Save(Security.Create("Senha-fixa-123456") with { AllowRestart = true });
        using var host = StartHost();
        using (var viewer = RawViewer.Open(host, "Senha-fixa-123456"))
        {
            Assert.Equal(All | AccessRights.Restart, viewer.Details!.Rights);
            viewer.Send(8, "RESTART");
            viewer.Next(28);
            Assert.Equal("Reiniciar e reconectar exige o serviço Windows instalado.", viewer.NextText(7));
        }
        // Saved again without "Autorizar reinício por senha": the host restarts without Restart.
        Ui.Find<CheckBox>(host, box => box.Text == "Autorizar reinício por senha").Checked = false;
        Ui.Find<TextBox>(host, box => box.PlaceholderText == "Senha • mínimo 12 caracteres").Text = "Senha-fixa-123456";
        Ui.Find<Button>(host, button => button.Text == "Salvar modo / senha").PerformClick();
        Ui.Pump(() => Status(host).Text.StartsWith("Disponível"));
        using (var viewer = RawViewer.Open(host, "Senha-fixa-123456")) Assert.Equal(All, viewer.Details!.Rights);
        Assert.Empty(ui.Messages);
    });

    [Fact]
    public void SessionCarriesScreenInputChatClipboardAndCommands() => Ui.Run(ui =>
    {
        using var host = StartHost();
        ui.OnDialog(Answer("Aceitar acesso", "Permitir teclado e mouse", "Permitir área de transferência de texto"));
        using var viewer = RawViewer.Open(host);
        var frame = viewer.Next(24);
        using (var picture = Image.FromStream(new MemoryStream(frame.Payload[1..]))) Assert.Equal(Screen.PrimaryScreen!.Bounds.Size, picture.Size);
        viewer.Send(22, BitConverter.GetBytes(123456789L));
        Assert.Equal(123456789L, BitConverter.ToInt64(viewer.Next(23).Payload, 0));
        viewer.Send(20, [0]);
        Assert.Equal(0, viewer.Next(24).Payload[0]);

        // The pointer and a key reach this display: a box under the pointer gets the letter.
        using var target = new Form { StartPosition = FormStartPosition.Manual, Location = new(300, 300), Size = new(300, 120) };
        var box = new TextBox { Dock = DockStyle.Fill };
        target.Controls.Add(box);
        target.Show(); box.Focus();
        var centre = box.PointToScreen(new Point(box.Width / 2, box.Height / 2));
        var screen = Screen.PrimaryScreen.Bounds;
        // A pointer packet: the position on this screen scaled to 0..65535, then the button flags.
        void Pointer(Point at, int flags) => viewer.Send(4, $"M,{at.X * 65535 / (screen.Width - 1)},{at.Y * 65535 / (screen.Height - 1)},{flags},0");
        Pointer(centre, 0);
        Ui.Pump(() => Math.Abs(Cursor.Position.X - centre.X) <= 1 && Math.Abs(Cursor.Position.Y - centre.Y) <= 1);
        viewer.Send(4, "K,65,1"); viewer.Send(4, "K,65,0");
        Ui.Pump(() => box.Text == "a");

        viewer.Send(6, "Olá, anfitrião");
        Ui.Pump(() => Application.OpenForms.OfType<SessionChat>().Any(chat => chat.Visible));
        var chat = Application.OpenForms.OfType<SessionChat>().Single();
        Assert.Contains("Olá, anfitrião", Ui.Find<RichTextBox>(chat, _ => true).Text);
        // A click in the middle of the message field's frame puts the focus in the box.
        var message = Ui.Find<TextBox>(chat, _ => true);
        Ui.Find<RichTextBox>(chat, _ => true).Focus();
        var middle = message.Parent!.PointToScreen(new Point(message.Parent.Width / 2, message.Parent.Height / 2));
        foreach (var flags in new[] { 0, 2, 4 }) Pointer(middle, flags);
        Ui.Pump(() => message.Focused);
        message.Text = "Olá, operador";
        Ui.Find<Button>(chat, button => button.Text == "Enviar").PerformClick();
        Assert.Equal("Olá, operador", viewer.NextText(6));

        viewer.Send(21, "texto do operador");
        Assert.Equal("Texto copiado para a área de transferência do anfitrião.", viewer.NextText(7));
        Assert.Equal("texto do operador", Clipboard.GetText());
        Clipboard.SetText("texto do anfitrião");
        viewer.Send(21, []);
        Assert.Equal("texto do anfitrião", viewer.NextText(21));
        // Another program's text, once the session has set the clipboard: Mono can't read it (README), and says so.
        CopyInOtherProgram("vindo do anfitriao");
        viewer.Send(21, []);
        Assert.NotEmpty(viewer.NextText(7));

        viewer.Send(8, "LOCAL_INPUT_OFF");
        Assert.Equal("Teclado e mouse do anfitrião bloqueados.", viewer.NextText(7));
        viewer.Send(8, "LOCAL_INPUT_ON");
        Assert.Equal("Teclado e mouse do anfitrião liberados.", viewer.NextText(7));
        viewer.Send(8, "SAS");
        Assert.Equal("Ctrl+Alt+Del requer o MasterRemote instalado como serviço.", viewer.NextText(7));
        viewer.Send(8, "RESTART");
        Assert.Equal("Comando não permitido nesta sessão.", viewer.NextText(7));

        Assert.StartsWith("Sessão ativa · ID ", Status(host).Text);
        viewer.Send(29, []);
        Ui.Pump(() => Status(host).Text.StartsWith("Sessão encerrada") || Status(host).Text.StartsWith("Disponível"));
    });

    [Fact]
    public void FilesAreUploadedBrowsedDownloadedAndCancelled() => Ui.Run(ui =>
    {
        var folderName = "fennovo-test-" + Guid.NewGuid().ToString("N")[..8];
        var folder = Directory.CreateDirectory(Path.Combine(RemoteFiles.PublicDocuments, folderName)).FullName;
        var local = Path.Combine(Path.GetTempPath(), "amostra-" + folderName + ".txt");
        File.WriteAllText(local, "conteúdo de teste");
        var created = new List<string> { folder };
        try
        {
            using var host = StartHost();
            ui.OnDialog(Answer("Aceitar acesso", "Permitir arquivos"));
            using var viewer = RawViewer.Open(host);
            void Upload(string destination, bool paste) =>
                Ui.Await(RemoteFiles.Send(viewer.Wire, [local], destination, File.OpenRead, null, CancellationToken.None, CancellationToken.None, paste));

            Upload("", false);
            var received = viewer.NextText(7);
            var newFolder = received.Substring(received.IndexOf(" em ") + 4).TrimEnd('.');
            created.Add(newFolder);
            Assert.Equal("conteúdo de teste", File.ReadAllText(Path.Combine(newFolder, Path.GetFileName(local))));
            Assert.StartsWith(RemoteFiles.PublicDocuments, newFolder);

            Upload("DIR:" + folderName, true);
            Assert.EndsWith("colado(s) na área de transferência.", viewer.NextText(7));
            var arrived = Path.Combine(folder, Path.GetFileName(local));
            Assert.True(File.Exists(arrived));
            Assert.Contains(arrived, Clipboard.GetFileDropList().Cast<string>());

            viewer.Send(25, folderName);
            var listing = JsonSerializer.Deserialize<RemoteDirectory>(viewer.Next(26).Payload)!;
            Assert.Equal(folderName, listing.Path);
            Assert.Contains(listing.Items, item => item.Name == Path.GetFileName(local) && !item.Folder && item.Length == new FileInfo(local).Length);
            viewer.Send(25, "../fora");
            Assert.Equal("Caminho remoto inválido.", viewer.NextText(7));

            viewer.Send(27, JsonSerializer.SerializeToUtf8Bytes(new DownloadRequest(folderName, [Path.GetFileName(local)])));
            Assert.Equal("", viewer.NextText(12));
            Assert.Equal(Path.GetFileName(local), JsonSerializer.Deserialize<TransferHeader>(viewer.Next(9).Payload)!.Name);
            Assert.Equal("conteúdo de teste", viewer.NextText(10));
            viewer.Next(11); viewer.Next(13);

            File.WriteAllBytes(Path.Combine(folder, "grande.bin"), new byte[64 * 1024 * 1024]);
            viewer.Send(27, JsonSerializer.SerializeToUtf8Bytes(new DownloadRequest(folderName, ["grande.bin"])));
            viewer.Next(10);
            viewer.Send(27, []);
            Assert.Equal("Download: cancelado.", viewer.NextText(7));
        }
        finally
        {
            File.Delete(local);
            foreach (var path in created) Directory.Delete(path, true);
        }
    });
}
