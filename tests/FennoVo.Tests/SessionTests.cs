using System.Diagnostics;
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

    /// <summary>A host window, a viewer window connected to it with the given rights, and the viewer's session window.</summary>
    internal static (MainForm Host, MainForm Viewer, Viewer Window) OpenSession(Ui ui, params string[] ticks)
    {
        var host = StartHost();
        ui.OnDialog(Answer("Aceitar acesso", ticks));
        var viewer = Connect(HostId(host), TemporaryPassword(host));
        Ui.Pump(() => Application.OpenForms.OfType<Viewer>().Any(), 60);
        var window = Application.OpenForms.OfType<Viewer>().Single();
        Ui.Pump(() => Ui.Find<PictureBox>(window, _ => true).Image is not null, 30);
        return (host, viewer, window);
    }

    internal static ToolStripItem Tool(Viewer window, string text) =>
        Ui.All(window).OfType<ToolStrip>().SelectMany(strip => strip.Items.Cast<ToolStripItem>())
            .SelectMany(item => item is ToolStripDropDownItem menu ? menu.DropDownItems.Cast<ToolStripItem>().Prepend(item) : [item])
            .First(item => item.Text == text);

    internal static string Feedback(Viewer window) => Ui.Find<StatusStrip>(window, _ => true).Items[0].Text;

    /// <summary>Raises one of a control's protected On… methods, as Windows Forms does for a user's action.</summary>
    internal static void Raise(Control control, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(control, [e]);

    /// <summary>Another program (xclip) takes this display's clipboard with the text under the target, as an editor or a file manager does.</summary>
    internal static void CopyInOtherProgram(string text, string target = "UTF8_STRING")
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, text);
        // Output redirected, so that the child xclip leaves to serve the clipboard does not hold the test host's.
        Process Xclip(string arguments) => Process.Start(new ProcessStartInfo("xclip", "-selection clipboard " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        Xclip($"-i -t {target} \"{file}\"").Dispose();
        // That child takes the clipboard after xclip returns: it is ready once it answers with the text.
        Ui.Pump(() => Ui.Await(Task.Run(() => { using var output = Xclip($"-o -t {target}"); return output.StandardOutput.ReadToEnd(); })) == text);
        File.Delete(file);
    }

    /// <summary>Answers the folder dialog with its first folder (the user's Desktop) and OK.</summary>
    internal static Func<Form, bool> FolderDialog() => dialog =>
    {
        var folders = Ui.Find<TreeView>(dialog, _ => true);
        folders.SelectedNode = folders.Nodes[0];
        Ui.Find<Button>(dialog, b => b.Text == "OK").PerformClick();
        return true;
    };
}
