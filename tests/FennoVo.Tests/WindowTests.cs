using Xunit;

namespace FennoVo.Tests;

/// <summary>The main window, its saved mode and password, and the connection history.</summary>
public class WindowTests : WindowTest
{
    [Fact]
    public void MainWindowOpensWithIdTemporaryPasswordAndRelay() => Ui.Run(_ =>
    {
        using var form = new MainForm();
        form.Show();
        Ui.Pump(() => form.Visible);
        Assert.NotNull(Ui.Find<TextBox>(form, box => box.AccessibleName == "Seu ID de acesso"));
        Assert.Matches("^[0-9]{9}$", SessionTests.TemporaryPassword(form));
        Assert.NotNull(Ui.Find<TextBox>(form, box => box.Text == "wss://relay.example/relay"));
    });

    [Fact]
    public void SavingTheFixedPasswordKeepsItForTheNextStart() => Ui.Run(ui =>
    {
        using (var form = new MainForm(false))
        {
            form.Show();
            var password = Ui.Find<TextBox>(form, box => box.PlaceholderText == "Senha • mínimo 12 caracteres");
            var save = Ui.Find<Button>(form, button => button.Text == "Salvar modo / senha");
            var stop = Ui.Find<Button>(form, button => button.Text == "Parar / desconectar todas");
            Ui.Find<CheckBox>(form, box => box.Text == "Habilitar senha fixa de acesso").Checked = true;
            Ui.Find<CheckBox>(form, box => box.Text == "Autorizar reinício por senha").Checked = true;
            password.Text = "curta";
            save.PerformClick();
            Ui.Pump(() => ui.Messages.Count == 1);
            Assert.Equal("A senha fixa precisa ter no mínimo 12 caracteres.", ui.Messages[0]);
            // A rejected password leaves the stored settings unchanged.
            Assert.False(Security.Load().Unattended);

            password.Text = "Senha-fixa-123456";
            save.PerformClick();
            stop.PerformClick();
            // Stopping clears the password box, but the saved hash survives.
            Assert.Equal("", password.Text);
            Ui.Pump(() => SessionTests.Status(form).Text == "Parado. Nenhuma tela está sendo compartilhada.");
        }
        // The hash is read back after the form is disposed, so it must have been persisted, not
        // just held by the form.
        Assert.True(Security.Verify(Security.Load(), "Senha-fixa-123456"));
        using (var again = new MainForm(false))
        {
            again.Show();
            var unattended = Ui.Find<CheckBox>(again, box => box.Text == "Habilitar senha fixa de acesso");
            Assert.True(unattended.Checked);
            Assert.True(Ui.Find<CheckBox>(again, box => box.Text == "Autorizar reinício por senha").Checked);
            // Unticked, the stored password is dropped.
            unattended.Checked = false;
            Ui.Find<Button>(again, button => button.Text == "Salvar modo / senha").PerformClick();
            Ui.Find<Button>(again, button => button.Text == "Parar / desconectar todas").PerformClick();
            Ui.Pump(() => SessionTests.Status(again).Text == "Parado. Nenhuma tela está sendo compartilhada.");
        }
        Assert.Equal("", Security.Load().Hash);
        Assert.False(Security.Verify(Security.Load(), "Senha-fixa-123456"));
        // The failed short-password save is the only message in the whole test; the later saves
        // and stops raise none.
        Assert.Single(ui.Messages);
    });

    [Fact]
    public void HistoryGroupsRenamesAndUsesDestinations() => Ui.Run(ui =>
    {
        using var form = new MainForm(false);
        form.Show();
        Ui.Find<Button>(form, button => button.Text == "Histórico").PerformClick();
        var window = Ui.OpenForm<ConnectionHistoryWindow>();
        var tree = Ui.Find<TreeView>(window, _ => true);
        // The history starts with one top-level node and no entries under it.
        Ui.Pump(() => tree.Nodes.Count == 1 && tree.Nodes[0].Nodes.Count == 0);
        Button Click(string text) => Ui.Find<Button>(window, button => button.Text == text);
        // A group of -1 leaves the combo box untouched; the handler returns true once it has
        // clicked "Salvar".
        Func<Form, bool> Fill(string name, int group = -1) => dialog =>
        {
            Ui.Find<TextBox>(dialog, _ => true).Text = name;
            if (group >= 0) Ui.Find<ComboBox>(dialog, _ => true).SelectedIndex = group;
            Ui.Find<Button>(dialog, button => button.Text == "Salvar").PerformClick();
            return true;
        };

        ui.OnDialog(Fill(""));
        Click("Criar grupo").PerformClick();
        Ui.Pump(() => ui.Messages.Count == 1);
        Assert.Equal("Informe o nome do grupo.", ui.Messages[0]);
        ui.OnDialog(Fill("Clientes"));
        Click("Criar grupo").PerformClick();
        Ui.Pump(() => tree.Nodes.Cast<TreeNode>().Any(node => node.Text == "Clientes"));
        // Group names are compared without regard to case, so "clientes" is refused as a duplicate
        // of "Clientes".
        ui.OnDialog(Fill("clientes"));
        Click("Criar grupo").PerformClick();
        Ui.Pump(() => ui.Messages.Count == 2);
        Assert.Equal("Já existe um grupo com esse nome.", ui.Messages[1]);

        ConnectionHistory.Remember(new RemoteDestination(true, "wss://localhost:18443/relay", "1796771925", 45870, ""));
        window.RefreshEntries();
        // A new entry lands under the first top-level node until it is given a group.
        tree.SelectedNode = tree.Nodes[0].Nodes[0];
        ui.OnDialog(Fill("Escritório", 1));
        Click("Editar nome / grupo").PerformClick();
        Ui.Pump(() => tree.Nodes.Cast<TreeNode>().Single(node => node.Text == "Clientes").Nodes.Count == 1);
        var entry = tree.Nodes.Cast<TreeNode>().Single(node => node.Text == "Clientes").Nodes[0];
        // The display name is followed by the ID grouped in threes with spaces.
        Assert.Equal("Escritório  ·  1 796 771 925", entry.Text);

        tree.SelectedNode = entry;
        Click("Usar destino").PerformClick();
        // Using a destination closes the history window and puts the formatted ID into the main
        // form's remote ID box.
        Ui.Pump(() => window.IsDisposed || !window.Visible);
        Assert.Equal("1 796 771 925", Ui.Find<TextBox>(form, box => box.PlaceholderText == "ID do computador remoto").Text);
    });
}
