/*
 * Shows saved destinations in a tree grouped by folder and lets the user pick one, rename or
 * regroup it, or create a folder. Every edit goes through ConnectionHistory.Update, and
 * RefreshEntries then rebuilds the whole tree from the file, so the tree holds no state of its
 * own. Connection nodes carry their SavedConnection in Tag while folder nodes carry nothing, which
 * is how selection tells them apart. Edit and create run inside RunHistoryAction, which turns
 * expected file, JSON and validation errors into a message box.
 */
using System.Text.Json;

namespace FennoVo;

/// <summary>Manages local connection folders and selects a destination for the WelveRel connection dialog.</summary>
internal sealed class ConnectionHistoryWindow : Form
{
    /// <summary>
    /// Callback that receives the picked connection; the window does not close itself after calling
    /// it.
    /// </summary>
    private readonly Action<SavedConnection> choose;
    private readonly TreeView tree = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly Button use = new() { Text = "Usar destino" };
    private readonly Button edit = new() { Text = "Editar nome / grupo" };
    private readonly Button create = new() { Text = "Criar grupo" };

    public ConnectionHistoryWindow(Action<SavedConnection> choose)
    {
        this.choose = choose;
        Text = "WelveRel • Histórico de conexões"; Size = new(650, 480); MinimumSize = new(530, 350);
        StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Canvas;
        Font = new("Segoe UI", 10);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 62, Padding = new(8) };
        foreach (Button button in new[] { use, edit, create })
        {
            Theme.Button(button); button.Width = 156; buttons.Controls.Add(button);
        }
        Controls.Add(tree); Controls.Add(buttons);
        use.Click += (_, _) => ChooseSelected();
        edit.Click += (_, _) => RunHistoryAction(EditSelected);
        create.Click += (_, _) => RunHistoryAction(CreateGroup);
        // Use and edit are enabled only when the selected node is a connection, not a folder.
        tree.AfterSelect += (_, _) => use.Enabled = edit.Enabled = Selected is not null;
        tree.NodeMouseDoubleClick += (_, e) => { if (e.Node?.Tag is SavedConnection item) choose(item); };
        // The first load runs once the form is shown and goes through RunHistoryAction, so an
        // unreadable history shows a message instead of escaping the constructor.
        Shown += (_, _) => RunHistoryAction(() => RefreshEntries());
    }

    /// <summary>
    /// Null for folder nodes, whose Tag is never set.
    /// </summary>
    private SavedConnection? Selected => tree.SelectedNode?.Tag as SavedConnection;

    private void ChooseSelected()
    {
        if (Selected is { } item) choose(item);
    }

    public void RefreshEntries()
    {
        // The selection is remembered by destination key because the rebuild replaces every node.
        string? selectedKey = Selected?.Destination.Key;
        ConnectionHistory history = ConnectionHistory.Read();
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            TreeNode ungrouped = tree.Nodes.Add("Sem grupo");
            Dictionary<Guid, TreeNode> groups = new();
            // Folders are sorted by name ignoring case, and entries below them follow newest
            // first.
            foreach (ConnectionGroup group in history.Groups.OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase))
                groups[group.Id] = tree.Nodes.Add(group.Name);
            foreach (SavedConnection item in history.Entries.OrderByDescending(item => item.LastConnected))
            {
                // An entry whose group id matches no folder falls back under the ungrouped node,
                // for example after that folder disappears from the file.
                TreeNode parent = item.Group is { } id && groups.TryGetValue(id, out TreeNode? found) ? found : ungrouped;
                TreeNode node = parent.Nodes.Add(item.ToString());
                node.Tag = item;
                if (item.Destination.Key == selectedKey) tree.SelectedNode = node;
            }
            tree.ExpandAll();
            // Button state is set again here because the remembered entry may no longer exist.
            use.Enabled = edit.Enabled = Selected is not null;
        }
        finally { tree.EndUpdate(); }
    }

    private void EditSelected()
    {
        if (Selected is not { } item) return;
        List<ConnectionGroup> groups = ConnectionHistory.Read().Groups
            .OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        TextBox name = new() { Text = item.Name, MaxLength = 80 };
        ComboBox group = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        group.Items.Add("Sem grupo");
        foreach (ConnectionGroup value in groups) group.Items.Add(value.Name);
        // Combo index 0 is the ungrouped choice and sorted folder i sits at i+1. FindIndex returns
        // -1 when nothing matches, which gives 0. For an entry in the second folder, FindIndex
        // gives 1 and the index becomes 2.
        group.SelectedIndex = groups.FindIndex(value => item.Group is { } id && value.Id == id) + 1;
        using Form editor = Editor("Editar conexão", ("Nome da conexão", name), ("Grupo", group));
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        // Maps the combo index back to a folder the same way, with 0 meaning no group.
        Guid? groupId = group.SelectedIndex <= 0 ? null : groups[group.SelectedIndex - 1].Id;
        ConnectionHistory.Update(current =>
        {
            // The entry is looked up again by key in freshly read history; if it was removed
            // meanwhile, nothing changes.
            int index = current.Entries.FindIndex(entry => entry.Destination.Key == item.Destination.Key);
            if (index >= 0) current.Entries[index] = current.Entries[index] with { Name = name.Text.Trim(), Group = groupId };
        });
        RefreshEntries();
    }

    private void CreateGroup()
    {
        TextBox name = new() { MaxLength = 80 };
        using Form editor = Editor("Criar grupo", ("Nome do grupo", name));
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        string value = name.Text.Trim();
        // Thrown here and caught by RunHistoryAction, which shows the message.
        if (value.Length == 0) throw new InvalidOperationException("Informe o nome do grupo.");
        ConnectionHistory.Update(history =>
        {
            // The case-insensitive duplicate check runs inside Update against the current file;
            // throwing aborts the change before anything is written.
            if (history.Groups.Any(group => StringComparer.CurrentCultureIgnoreCase.Equals(group.Name, value)))
                throw new InvalidOperationException("Já existe um grupo com esse nome.");
            history.Groups.Add(new(Guid.NewGuid(), value));
        });
        RefreshEntries();
    }

    /// <summary>
    /// Builds a modal editor with one label and one control per field. The height allows 65 pixels
    /// per field (24 for the label, 41 for the control) plus 103 for buttons and margins, so two
    /// fields give 233. Save and Cancel close it through their DialogResult, and Enter and Escape
    /// map to them. The caller owns and disposes the form.
    /// </summary>
    private static Form Editor(string title, params (string Label, Control Editor)[] fields)
    {
        Form form = new()
        {
            Text = title, Font = new("Segoe UI", 10), BackColor = Theme.Canvas, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new(410, 103 + fields.Length * 65),
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
        };
        TableLayoutPanel stack = Theme.Stack(); form.Controls.Add(stack);
        foreach ((string label, Control editor) in fields) { Theme.Add(stack, Theme.Label(label), 24); editor.Dock = DockStyle.Fill; Theme.Add(stack, editor, 41); }
        Button save = new() { Text = "Salvar", DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        Theme.Button(save, true); Theme.Button(cancel); save.Width = cancel.Width = 135;
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill }; actions.Controls.AddRange([save, cancel]);
        Theme.Add(stack, actions, 52); form.AcceptButton = save; form.CancelButton = cancel;
        return form;
    }

    private void RunHistoryAction(Action action)
    {
        // Only these exception types are shown to the user; any other type propagates.
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        { MessageBox.Show(this, ex.Message, "Histórico de conexões"); }
    }
}
