using System.Drawing;
using System.Windows.Forms;

namespace FennoVo;

/// <summary>
/// Chat window for a session. Closing it only hides it, so the history lasts until the form is
/// disposed.
/// </summary>
internal sealed class SessionChat : Form
{
    private readonly RichTextBox history;
    private readonly TextBox message;

    private readonly Font authorFont;
    private readonly Font messageFont;

    public SessionChat(Func<string, Task> send)
    {
        history = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.White,
            ForeColor = Theme.Ink,
            BorderStyle = BorderStyle.None,
            DetectUrls = false
        };

        message = new TextBox
        {
            Dock = DockStyle.Fill,
            MaxLength = 1000,
            PlaceholderText = "Escreva uma mensagem…"
        };

        authorFont = new Font("Segoe UI", 9F, FontStyle.Bold);
        messageFont = new Font("Segoe UI", 11F);

        Text = "WelveRel • Chat da sessão";
        ClientSize = new Size(540, 405);
        MinimumSize = new Size(420, 300);
        BackColor = Theme.Canvas;
        Font = new Font("Segoe UI", 10F);
        Padding = new Padding(16);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64
        };

        var title = Theme.Label("Chat da sessão", 17F, true);
        title.Location = new Point(0, 0);

        var subtitle = Theme.Label("Converse com quem está do outro lado da conexão.", 10F, false, Theme.Muted);
        subtitle.Location = new Point(0, 36);

        header.Controls.AddRange([title, subtitle]);

        var frame = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(12)
        };
        frame.Controls.Add(history);

        var composer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 59,
            ColumnCount = 2,
            Padding = new Padding(0, 10, 0, 0)
        };
        composer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        composer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 102F));

        var button = new Button
        {
            Text = "Enviar",
            Dock = DockStyle.Fill
        };
        Theme.Button(button, true);

        composer.Controls.Add(Theme.Field(message, 46), 0, 0);
        composer.Controls.Add(button, 1, 0);

        // The fill control comes first in the collection so it takes the space left after the
        // composer and header dock.
        Controls.AddRange([frame, composer, header]);
        AcceptButton = button;

        button.Click += async (_, _) =>
        {
            var value = message.Text.Trim();
            if (value.Length == 0)
                return;

            // Disabled during the send so Enter or repeated clicks cannot send the same text
            // twice.
            button.Enabled = false;
            try
            {
                await send(value);
                // The form can be disposed while send is awaited, and touching its controls then
                // would throw.
                if (IsDisposed)
                    return;

                Append("Você", value);
                message.Clear();
                message.Focus();
            }
            catch
            {
                // The text stays in the box so the user can retry.
                Append("Sessão", "A mensagem não pôde ser enviada.");
            }
            finally
            {
                if (!IsDisposed)
                    button.Enabled = true;
            }
        };

        FormClosing += (_, e) =>
        {
            // Only user closes become hides; app shutdown and other reasons still close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };

        Disposed += (_, _) =>
        {
            authorFont.Dispose();
            messageFont.Dispose();
        };
    }

    public void Append(string author, string value)
    {
        if (IsDisposed)
            return;

        // Past 32,000 characters the whole history is dropped, not trimmed.
        if (history.TextLength > 32_000)
            history.Clear();

        // The caret goes to the end so the selection color and font apply to the appended text.
        history.SelectionStart = history.TextLength;

        history.SelectionColor = author == "Você" ? Theme.Teal : Theme.Muted;
        history.SelectionFont = authorFont;
        history.AppendText($"{author}  ·  {DateTime.Now:HH:mm}{Environment.NewLine}");

        history.SelectionColor = Theme.Ink;
        history.SelectionFont = messageFont;
        history.AppendText(value + Environment.NewLine + Environment.NewLine);

        history.ScrollToCaret();
    }
}
