using System.Text;
using Xunit;

namespace FennoVo.Tests;

/// <summary>A host window and a viewer window of this program, meeting through the relay stand-in.</summary>
public class SessionTests : WindowTest
{
    private static string RelayUrl => Environment.GetEnvironmentVariable("FENNOVO_RELAY_URL") ?? throw new InvalidOperationException("FENNOVO_RELAY_URL: inicie stubs/relay (run.sh test faz isso).");

    /// <summary>Starts a host window on the stand-in and returns it once it shows its ID.</summary>
    internal static MainForm StartHost()
    {
        var host = new MainForm(false);
        host.Show();
        Ui.Find<TextBox>(host, box => box.Text == "wss://relay.example/relay").Text = RelayUrl;
        Ui.Find<Button>(host, button => button.Text == "Iniciar anfitrião").PerformClick();
        Ui.Pump(() => HostId(host).Length == 10);
        return host;
    }

    internal static string HostId(MainForm host) => Ui.Find<TextBox>(host, box => box.AccessibleName == "Seu ID de acesso").Text.Replace(" ", "");
    internal static string TemporaryPassword(MainForm host) => Ui.Find<TextBox>(host, box => box.AccessibleName == "Senha temporária").Text;
    /// <summary>The status line of the host at the window's foot.</summary>
    internal static Label Status(MainForm form) => Ui.Find<Label>(form, label => label.Parent is TableLayoutPanel { ColumnCount: 2 } && label.ForeColor == Theme.Muted);

    /// <summary>Fills the viewer's target and password and presses Conectar.</summary>
    internal static MainForm Connect(string target, string password, MainForm? viewer = null)
    {
        viewer ??= new MainForm(false);
        viewer.Show();
        Ui.Find<TextBox>(viewer, box => box.Text == "wss://relay.example/relay" || box.Text == RelayUrl).Text = RelayUrl;
        Ui.Find<TextBox>(viewer, box => box.PlaceholderText == "ID do computador remoto").Text = target;
        Ui.Find<TextBox>(viewer, box => box.UseSystemPasswordChar && box.PlaceholderText == "").Text = password;
        Ui.Find<Button>(viewer, button => button.Text == "Conectar").PerformClick();
        return viewer;
    }

    internal static Func<Form, bool> Answer(string button, params string[] ticks) => dialog =>
    {
        if (dialog.Text != "Solicitação de acesso remoto") return false;
        foreach (var box in Ui.All(dialog).OfType<CheckBox>()) box.Checked = ticks.Contains(box.Text);
        Ui.Find<Button>(dialog, b => b.Text == button).PerformClick();
        return true;
    };

    [Fact]
    public void TemporaryPasswordWithConsentOpensTheHostsScreen() => Ui.Run(ui =>
    {
        using var host = StartHost();
        var password = TemporaryPassword(host);
        ui.OnDialog(Answer("Aceitar acesso", "Permitir teclado e mouse", "Permitir arquivos", "Permitir área de transferência de texto"));
        using var viewer = Connect(HostId(host), password);
        Ui.Pump(() => Application.OpenForms.OfType<Viewer>().Any(), 60);
        var window = Application.OpenForms.OfType<Viewer>().Single();
        var picture = Ui.Find<PictureBox>(window, _ => true);
        Ui.Pump(() => picture.Image is not null, 30);
        Assert.Contains(DeviceIdentity.Display(HostId(host)), window.Text);
        Assert.NotEqual(password, TemporaryPassword(host));
        Assert.Contains(ConnectionHistory.Read().Entries, entry => entry.Target == HostId(host));
        window.Close();
        Ui.Pump(() => Ui.All(host).OfType<Label>().Any(l => l.Text.StartsWith("Sessão encerrada")), 20);
    });
}
