using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The launcher's dark look: one set of colours and fonts shared by every window.
/// </summary>
public static class UndergroundTheme
{
    // Background also serves as the ink of primary buttons, so it stays dark enough to read on
    // Yellow.
    public static readonly Color Background = Color.FromArgb(16, 24, 29);
    public static readonly Color Surface = Color.FromArgb(28, 39, 46);
    public static readonly Color Ink = Color.FromArgb(236, 240, 242);
    public static readonly Color Muted = Color.FromArgb(145, 158, 167);
    public static readonly Color Yellow = Color.FromArgb(255, 203, 5);
    // Edge of panels and secondary buttons, a step lighter than Surface.
    internal static readonly Color Edge = Color.FromArgb(52, 67, 77);

    public static void Apply(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = Ink;
        form.Font = new Font("Segoe UI", 9F);
    }

    public static void StyleButton(Button button, bool primary)
    {
        // Flat with a visible border, so DiscordUi.Style can recolour the border afterwards.
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = primary ? Yellow : Edge;
        button.BackColor = primary ? Yellow : Surface;
        button.ForeColor = primary ? Background : Ink;
        // A font set here stops inheriting the form's, so it names the theme's face itself.
        if (primary) button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
    }

    /// <summary>
    /// Shows the form, lets it paint and saves its client area as a PNG. Under Mono
    /// DrawToBitmap leaves out child controls, so the pixels are copied from the screen.
    /// </summary>
    public static void Render(Form form, string path)
    {
        // A fixed corner keeps the whole client area on screen, where it can be copied.
        form.StartPosition = FormStartPosition.Manual;
        form.Location = Point.Empty;
        form.Show();
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 1500) { Application.DoEvents(); Thread.Sleep(20); }
        form.Refresh();
        Application.DoEvents();
        Size size = form.ClientSize;
        using (var bitmap = new Bitmap(size.Width, size.Height))
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, size);
            bitmap.Save(path, ImageFormat.Png);
        }
        form.Close();
    }
}

/// <summary>
/// The top banner of the main window, painted with the launcher's title.
/// </summary>
public sealed class UndergroundHeader : Control
{
    public UndergroundHeader()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = UndergroundTheme.Background;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle band = ClientRectangle;
        if (band.Width <= 0 || band.Height <= 0) return;
        using (var fill = new LinearGradientBrush(band, Color.FromArgb(9, 14, 17), UndergroundTheme.Surface, LinearGradientMode.Horizontal))
            g.FillRectangle(fill, band);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        // The build derives the product name from the exe name, so the title never drifts from it.
        string title = Application.ProductName.ToUpperInvariant();
        using (var font = new Font("Arial", 28F, FontStyle.Bold | FontStyle.Italic))
        using (var shadow = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
        using (var ink = new SolidBrush(UndergroundTheme.Yellow))
        {
            float top = (band.Height - 3 - font.GetHeight(g)) / 2;
            g.DrawString(title, font, shadow, 28, top + 2);
            g.DrawString(title, font, ink, 26, top);
        }
        using (var line = new SolidBrush(UndergroundTheme.Yellow))
            g.FillRectangle(line, 0, band.Height - 3, band.Width, 3);
    }
}

/// <summary>
/// A dark panel that groups controls. Labels moved into it keep a Transparent back colour, so
/// it needs a solid one of its own.
/// </summary>
public sealed class CarbonPanel : Panel
{
    public CarbonPanel()
    {
        DoubleBuffered = true;
        BackColor = UndergroundTheme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var pen = new Pen(UndergroundTheme.Edge))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>
/// The artwork area above the selected city's details.
/// </summary>
public sealed class CityArtwork : Control
{
    public CityArtwork()
    {
        // Placeholder for the city art, which the project does not have: a plain dark fill, a
        // shade under Background so the slot still reads as part of the panel.
        BackColor = Color.FromArgb(10, 15, 18);
    }
}
