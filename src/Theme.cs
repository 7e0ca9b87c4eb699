namespace FennoVo;

/// <summary>The program's colours and the shared look of labels, buttons, fields and stacks.</summary>
internal static class Theme
{
    public static readonly Color Canvas = Color.FromArgb(244, 246, 248);
    public static readonly Color Ink = Color.FromArgb(29, 35, 42);
    public static readonly Color Muted = Color.FromArgb(96, 106, 118);
    public static readonly Color Teal = Color.FromArgb(0, 122, 122);
    private static readonly Color Danger = Color.FromArgb(184, 42, 42);

    public static Label Label(string text, float size = 10, bool bold = false, Color? foreColor = null) => new()
    {
        Text = text, AutoSize = true, BackColor = Color.Transparent, ForeColor = foreColor ?? Ink,
        Font = new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new(0, 2, 0, 4)
    };

    public static void Button(Button button, bool primary = false, bool danger = false)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = primary || danger ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(200, 206, 212);
        button.BackColor = danger ? Danger : primary ? Teal : Color.White;
        button.ForeColor = primary || danger ? Color.White : Ink;
        button.Cursor = Cursors.Hand;
        if (button.Height < 36) button.Height = 36;
    }

    /// <summary>Frames a text box in a white surface of the given height, the box centred in it.</summary>
    public static Surface Field(TextBox field, int height)
    {
        var frame = new Surface { Height = height, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, Padding = new(10, 0, 10, 0) };
        field.BorderStyle = BorderStyle.None; field.BackColor = Color.White; field.Dock = DockStyle.None;
        frame.Controls.Add(field);
        frame.Layout += (_, _) => field.SetBounds(frame.Padding.Left, Math.Max(0, (frame.ClientSize.Height - field.Height) / 2),
            Math.Max(0, frame.ClientSize.Width - frame.Padding.Horizontal), field.Height);
        return frame;
    }

    public static TableLayoutPanel Stack() => new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(16), ColumnStyles = { new(SizeType.Percent, 100) } };

    public static void Add(TableLayoutPanel stack, Control control, int height)
    {
        stack.RowStyles.Add(new(SizeType.Absolute, height));
        stack.Controls.Add(control, 0, stack.RowCount++);
    }
}

/// <summary>A white card with a thin border, used for the window's sections and around fields.</summary>
internal sealed class Surface : Panel
{
    public Surface()
    {
        BackColor = Color.White;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(214, 219, 224));
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
