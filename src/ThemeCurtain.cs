using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace FolderLaunch
{
/// <summary>
/// The transition of a style change: the new style's poster slides in over the window, holds, then
/// opens in two halves to reveal the recoloured window. The Region is the part still covered.
/// </summary>
internal class ThemeCurtain : Control
{
    /// <summary>
    /// Phase runs 0 to .24 through the intro, stays at .24 through the hold, then reaches 1 at the
    /// end of the reveal.
    /// </summary>
    private const float IntroEnd = .24f;
    public readonly float Intro = 320f, Hold = 600f, Reveal = 260f;
    private readonly int style;
    private readonly Action done;
    private readonly Stopwatch clock = new Stopwatch();
    private readonly Timer timer;
    private float phase;
    private bool ended;
    private Bitmap poster;
    public ThemeCurtain(int style, Action finish)
    {
        this.style = style;
        done = finish;
        AccessibleName = "风格切换";
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
        timer = new Timer();
        // 16 ms gives roughly 60 ticks per second, on the UI thread.
        timer.Interval = 16;
        timer.Tick += delegate
        {
            long ms = clock.ElapsedMilliseconds;
            if (ms >= Duration) End(); else SetPhase(TimeAt(ms));
        };
    }
    public float Duration { get { return Intro + Hold + Reveal; } }
    public float Phase { get { return phase; } }
    private static float Clamp(float a)
    {
        return Math.Max(0f, Math.Min(1f, a));
    }
    private static float Ease(float a)
    {
        a = Clamp(a);
        return a * a * (3f - 2f * a);
    }
    /// <summary>
    /// Linear in each stage. For example, the middle of the reveal gives .24 + .76 × .5 = .62.
    /// </summary>
    public float TimeAt(float ms)
    {
        return ms < Intro ? IntroEnd * Clamp(ms / Intro)
            : ms < Intro + Hold ? IntroEnd
            : IntroEnd + (1f - IntroEnd) * Clamp((ms - Intro - Hold) / Reveal);
    }
    public void Begin()
    {
        if (ended) return;
        clock.Restart();
        SetPhase(0f);
        timer.Start();
    }
    private void End()
    {
        // The finish callback runs once; MainForm's StopCurtain then removes and disposes this.
        if (ended) return;
        ended = true;
        timer.Stop();
        clock.Stop();
        SetPhase(1f);
        if (done != null) done();
    }
    public void SetPhase(float t)
    {
        float next = Clamp(t);
        // The Region check forces the first call to build a mask even at the default phase 0.
        if (next == phase && Region != null) return;
        phase = next;
        UpdateMask();
        Invalidate();
    }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The cached poster matches the old size and must be redrawn.
        if (poster != null)
        {
            poster.Dispose();
            poster = null;
        }
        UpdateMask();
    }
    /// <summary>
    /// How far the poster has come in (0–1) and how far it has opened (0–1).
    /// </summary>
    private float Cover { get { return Ease(phase / IntroEnd); } }
    private float Open { get { return Ease((phase - IntroEnd) / (1f - IntroEnd)); } }
    private void UpdateMask()
    {
        if (Width < 1 || Height < 1) return;
        Region old = Region;
        Region = Mask(Width, Height, Cover, Open);
        // The old region is disposed only after the new one is assigned.
        if (old != null) old.Dispose();
    }
    private static Region Mask(float w, float h, float cover, float open)
    {
        if (cover >= 1f && open <= 0f) return new Region(new RectangleF(0, 0, w, h));
        Region next = new Region();
        next.MakeEmpty();
        if (open >= .999f) return next;
        float split = h * .5f;
        using (GraphicsPath path = new GraphicsPath())
        {
            if (open <= 0f)
            {
                // The leading edge slants by up to 12% of the width and straightens as it arrives.
                float x = w * cover, slant = Math.Min(w * .12f, x) * (1f - cover);
                if (x > 0) path.AddPolygon(new[] { new PointF(0, 0), new PointF(x, 0), new PointF(x - slant, h), new PointF(0, h) });
            }
            else
            {
                // The upper half retreats to the right and the lower half to the left.
                path.AddRectangle(new RectangleF(w * open, 0, w * (1f - open), split));
                path.AddRectangle(new RectangleF(0, split, w * (1f - open), h - split));
            }
            next.Union(path);
        }
        return next;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 1 || Height < 1) return;
        if (poster == null)
        {
            poster = new Bitmap(Width, Height);
            using (Graphics pg = Graphics.FromImage(poster))
            {
                pg.SmoothingMode = SmoothingMode.AntiAlias;
                pg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                CurtainPoster.Draw(pg, style, new RectangleF(0, 0, Width, Height));
            }
        }
        // Through the intro the poster travels with its leading edge; Cover is 1 afterwards, so it
        // stands still.
        e.Graphics.DrawImageUnscaled(poster, (int)(-Width * (1f - Cover)), 0);
    }
    public void Composite(Graphics g)
    {
        GraphicsState st = g.Save();
        if (Region != null)
            g.SetClip(Region, CombineMode.Intersect);
        OnPaint(new PaintEventArgs(g, ClientRectangle));
        g.Restore(st);
    }
    private static float Area(Region r)
    {
        float a = 0;
        using (Matrix m = new Matrix())
            foreach (RectangleF s in r.GetRegionScans(m)) a += s.Width * s.Height;
        return a;
    }
    /// <summary>
    /// Checks the mask at 400×300: whole at the end of the intro, shrinking through the reveal and
    /// empty at 1.
    /// </summary>
    public static void VerifyMasks()
    {
        using (ThemeCurtain probe = new ThemeCurtain(0, null))
        {
            probe.Size = new Size(400, 300);
            probe.SetPhase(IntroEnd);
            if (Math.Abs(Area(probe.Region) - 400 * 300) > 1) throw new Exception("curtain cover");
            float last = float.MaxValue;
            foreach (float t in new[] { .3f, .5f, .7f, .9f })
            {
                probe.SetPhase(t);
                float a = Area(probe.Region);
                if (a >= last) throw new Exception("curtain reveal " + t);
                last = a;
            }
            probe.SetPhase(1f);
            if (Area(probe.Region) > 0) throw new Exception("curtain end");
        }
    }
    protected override void Dispose(bool d)
    {
        if (d)
        {
            timer.Stop();
            timer.Dispose();
            clock.Stop();
            if (poster != null)
            {
                poster.Dispose();
                poster = null;
            }
        }
        base.Dispose(d);
    }
}
}
