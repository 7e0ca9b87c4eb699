using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace FennoVo;

/// <summary>
/// Shows the current remote frame, lets the operator draw on it with the mouse, saves it to a file
/// and, when upload is given, sends it to the host as PNG.
/// </summary>
internal sealed class ScreenshotEditor : Form
{
    private readonly PictureBox picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(25, 28, 33) };
    private readonly ToolStripStatusLabel feedback = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private Bitmap? image;
    private Point? last;

    public ScreenshotEditor(Func<Bitmap?> capture, Func<byte[], Task>? upload)
    {
        Text = "WelveRel • Capturar / anotar"; Size = new(1000, 700); BackColor = Theme.Canvas; Font = new("Segoe UI", 10);
        var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, BackColor = Theme.Canvas };
        var again = new ToolStripButton("Capturar novamente");
        var save = new ToolStripButton("Salvar…");
        var send = new ToolStripButton("Enviar ao anfitrião") { Enabled = upload is not null };
        bar.Items.AddRange([again, save, send]);
        var footer = new StatusStrip { BackColor = Theme.Canvas };
        footer.Items.Add(feedback);
        Controls.Add(picture); Controls.Add(bar); Controls.Add(footer);

        void Capture()
        {
            var next = capture();
            picture.Image = next;
            image?.Dispose();
            image = next;
            feedback.Text = image is null ? "Nenhuma imagem remota disponível." : "Desenhe sobre a imagem com o mouse.";
        }
        Capture();
        again.Click += (_, _) => Capture();
        picture.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) last = ToImage(e.Location); };
        picture.MouseUp += (_, _) => last = null;
        picture.MouseMove += (_, e) =>
        {
            if (last is not { } from || image is null || ToImage(e.Location) is not { } to) return;
            using (var g = Graphics.FromImage(image))
            using (var pen = new Pen(Color.Red, Math.Max(3, image.Width / 400f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawLine(pen, from, to);
            }
            last = to;
            picture.Invalidate();
        };
        save.Click += (_, _) =>
        {
            if (image is null) return;
            using var dialog = new SaveFileDialog { Filter = "Imagem PNG|*.png|Imagem JPEG|*.jpg", FileName = "captura.png" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            image.Save(dialog.FileName, dialog.FilterIndex == 2 ? ImageFormat.Jpeg : ImageFormat.Png);
            feedback.Text = "Imagem salva em " + dialog.FileName;
        };
        send.Click += async (_, _) =>
        {
            if (image is null || upload is null) return;
            using var png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            await upload(png.ToArray());
            if (!IsDisposed) feedback.Text = "Imagem enviada ao anfitrião.";
        };
        FormClosed += (_, _) => { picture.Image = null; image?.Dispose(); };
    }

    /// <summary>Maps a point of the zoomed picture to the image's pixels; null outside the image.</summary>
    private Point? ToImage(Point point)
    {
        if (image is null) return null;
        var scale = Math.Min((float)picture.ClientSize.Width / image.Width, (float)picture.ClientSize.Height / image.Height);
        var x = (point.X - (picture.ClientSize.Width - image.Width * scale) / 2) / scale;
        var y = (point.Y - (picture.ClientSize.Height - image.Height * scale) / 2) / scale;
        return x < 0 || y < 0 || x >= image.Width || y >= image.Height ? null : new Point((int)x, (int)y);
    }
}
