namespace FennoVo;

/// <summary>
/// Browses a folder of the host's Public Documents: folders first, opening a folder, going up,
/// downloading the selected files and uploading local files into the folder shown.
/// </summary>
internal sealed class RemoteFilesWindow : Form
{
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
    private readonly Label location = Theme.Label("Documentos Públicos", 10, true);
    private string current = "";

    public RemoteFilesWindow(Func<string, Task> navigate, Func<string, string[], Task> download, Func<string[], string, Task> upload)
    {
        Text = "WelveRel • Arquivos remotos"; Size = new(720, 520); MinimumSize = new(520, 360);
        BackColor = Theme.Canvas; Font = new("Segoe UI", 10);
        list.Columns.Add("Nome", 420); list.Columns.Add("Tamanho", 160, HorizontalAlignment.Right);
        var up = new Button { Text = "Acima" };
        var open = new Button { Text = "Abrir pasta" };
        var get = new Button { Text = "Baixar selecionados" };
        var send = new Button { Text = "Enviar para esta pasta" };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new(8) };
        foreach (var button in new[] { up, open, get, send }) { Theme.Button(button, button == get); button.AutoSize = true; buttons.Controls.Add(button); }
        location.Dock = DockStyle.Top; location.Padding = new(8);
        Controls.Add(list); Controls.Add(location); Controls.Add(buttons);

        string Child(string name) => current.Length == 0 ? name : current + "/" + name;
        var folders = () => list.SelectedItems.Cast<ListViewItem>().Where(item => item.Tag is true).Select(item => item.Text).ToArray();
        var files = () => list.SelectedItems.Cast<ListViewItem>().Where(item => item.Tag is false).Select(item => item.Text).ToArray();
        up.Click += async (_, _) => { if (current.Length > 0) await navigate(current.Contains('/') ? current[..current.LastIndexOf('/')] : ""); };
        open.Click += async (_, _) => { if (folders().FirstOrDefault() is { } name) await navigate(Child(name)); };
        list.ItemActivate += async (_, _) => { if (folders().FirstOrDefault() is { } name) await navigate(Child(name)); };
        get.Click += async (_, _) => await download(current, files());
        send.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Multiselect = true, Title = "Selecionar arquivos para esta pasta remota" };
            if (dialog.ShowDialog(this) == DialogResult.OK) await upload(dialog.FileNames, current);
        };
    }

    public void Display(RemoteDirectory directory)
    {
        current = directory.Path;
        location.Text = "Documentos Públicos" + (current.Length == 0 ? "" : " / " + current.Replace("/", " / "));
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var item in directory.Items)
            list.Items.Add(new ListViewItem([item.Name, item.Folder ? "Pasta" : $"{item.Length:N0} bytes"]) { Tag = item.Folder });
        list.EndUpdate();
    }
}
