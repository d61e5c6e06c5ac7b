using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace FolderLaunch
{
/// <summary>
/// The loading screen that covers the form while the config loads and the rows are built. Only
/// Progress moves it.
/// </summary>
internal class BootOverlay : Control
{
    /// <summary>
    /// Background, ink and accent per style, taken from the palettes in Theme.Apply.
    /// </summary>
    private static readonly string[][] Palettes = {
        new[] { "#082C2C", "#F5F2E9", "#C2DC84" },
        new[] { "#171A1B", "#F6EAD6", "#FF985B" },
        new[] { "#192C65", "#F4F3EF", "#C8E6F6" } };
    private readonly int style;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private int percent, done, total;
    private string label = "";
    public Action FirstDraw;
    public long FirstPaintMs = -1;
    public BootOverlay(int style)
    {
        // Styles outside 0–2 are clamped, as in Theme.Apply.
        this.style = Math.Max(0, Math.Min(2, style));
        AccessibleName = "正在加载";
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
    }
    public void Progress(int percent, string label, int completed, int total)
    {
        this.percent = Math.Max(0, Math.Min(100, percent));
        this.label = label ?? "";
        done = completed;
        this.total = total;
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (FirstPaintMs < 0)
        {
            FirstPaintMs = clock.ElapsedMilliseconds;
            if (FirstDraw != null) FirstDraw();
        }
        float w = Width, h = Height;
        if (w < 1 || h < 1) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color bg = Theme.C(Palettes[style][0]), ink = Theme.C(Palettes[style][1]), accent = Theme.C(Palettes[style][2]);
        g.Clear(bg);
        // The scale follows the tighter axis against the 800×960 design size, as in StartupSequence.
        float s = Math.Max(.48f, Math.Min(w / 800f, h / 960f)), m = w * .08f, trackW = w - 2 * m;
        using (GraphicsPath path = DisplayArt.PosterGlyph("FOLDER", 3, new RectangleF(m, h * .3f, trackW, h * .1f), false, false))
        using (SolidBrush brush = new SolidBrush(ink)) if (path.PointCount > 0) g.FillPath(brush, path);
        using (Font title = Theme.PX(30 * s, true)) Theme.Type(g, "一键文件夹", title, ink, m, h * .43f, trackW, h * .06f);
        using (Font small = Theme.PX(15 * s))
        {
            Theme.Type(g, label, small, accent, m, h * .56f, trackW * .7f, h * .04f);
            // The row count shows only while rows are being built; the percent always shows.
            Theme.Type(g, (total > 0 ? done + " / " + total + "  ·  " : "") + percent + "%", small, ink, m, h * .56f, trackW, h * .04f,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
        Theme.Rect(g, Color.FromArgb(70, ink), m, h * .61f, trackW, 5 * s);
        Theme.Rect(g, accent, m, h * .61f, trackW * percent / 100f, 5 * s);
    }
}
}
