/*
 * Plays a timed, skippable opening animation as a WinForms control that covers its parent and then
 * cuts itself away to expose what lies beneath. A 16 ms timer maps stopwatch time to a phase in
 * 0..1 through TimedPhase, and SetPhase stores that phase, rebuilds the control's Region and
 * repaints. PaintScene draws panels, glyphs and a progress bar whose parts ease in over staggered
 * phase windows. OnPaint adds a short band shift between phase 0.72 and 0.74 and caches the
 * finished scene from 0.74 on, while UpdateMask carves two growing polygons out of the Region
 * until it is empty. Begin starts the clock, and End runs the finish callback at most once,
 * whether it is reached by time, a mouse press or a direct call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace FolderLaunch
{
internal class StartupSequence : Control
{
    /// <summary>
    /// Timeline in milliseconds: phase 1 runs from 0 to 420, the scene holds until 700, a 40 ms
    /// transition follows, and phase 2 then lasts 200 ms, so 700 + 40 + 200 = 940 marks the end.
    /// </summary>
    private const long StartupTotalMs = 940;
    private const long Phase1Ms = 420;
    private const long HoldEndMs = 700;
    private const long TransitionMs = 40;
    private const long Phase2Ms = 200;
    /// <summary>
    /// Phase values for that timeline: the phase ramps to 0.72, holds at 0.72, rises to 0.74 during
    /// the transition, and phase 2 covers 0.74 to 1.
    /// </summary>
    private const float Phase1Start = 0.72f;
    private const float HoldEndPhase = 0.72f;
    private const float Phase2Start = 0.74f;
    private readonly Action done;
    private readonly int count;
    private readonly Stopwatch clock = new Stopwatch();
    private readonly Timer timer;
    private float phase;
    private bool ended;
    /// <summary>
    /// Rendered copy of the finished scene, reused for every frame at phase 0.74 and above; it is
    /// tied to the current Width and Height.
    /// </summary>
    private Bitmap finalScene;
    /// <summary>
    /// Size and reveal that the current Region was built for. maskReveal starts at -1, which no
    /// eased value equals, so the first UpdateMask always builds a Region.
    /// </summary>
    private int startupMaskW;
    private int startupMaskH;
    private float maskReveal = -1f;
    public StartupSequence(int n, Action finish)
    {
        // A negative count is shown as 0.
        count = Math.Max(0, n);
        done = finish;
        AccessibleName = "开场动画，点击或按 Esc 跳过";
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        TabStop = false;
        timer = new Timer();
        // About 60 ticks per second. Each tick reads the stopwatch instead of counting ticks, so a
        // late tick does not slow the animation.
        timer.Interval = 16;
        timer.Tick += delegate
        {
            long ms = clock.ElapsedMilliseconds;
            // Once 940 ms have passed, the sequence finishes instead of setting another phase.
            if (ms >= StartupTotalMs) End(); else SetPhase(TimedPhase(ms));
        };
    }
    private static Color C(string s)
    {
        return Theme.C(s);
    }
    private static Color A(int a, Color c)
    {
        // Alpha is clamped to 0..255, so computed values such as 255 * p4, or half of that, can be
        // passed straight in.
        return Color.FromArgb(Math.Max(0, Math.Min(255, a)), c);
    }
    private static float Clamp(float a)
    {
        return Math.Max(0f, Math.Min(1f, a));
    }
    private static float Ease(float a)
    {
        a = Clamp(a);
        // Smoothstep on clamped input: 0, 0.5 and 1 map to themselves, and 0.25 becomes 0.15625.
        return a * a * (3f - 2f * a);
    }
    private static float E(float t, float a, float b)
    {
        // Eased progress of t across the window from a to b. For example, E(0.4, 0.28, 0.52) gives
        // 0.12 / 0.24 = 0.5, which eases to 0.5; it is 0 before a and 1 after b. Every call here
        // passes a different a and b.
        return Ease((t - a) / (b - a));
    }
    public static float TimedPhase(long ms)
    {
        // Worked values: 210 ms gives 0.36, 500 ms holds at 0.72, 720 ms gives 0.73, 840 ms gives
        // 0.74 + 0.26 * 0.5 = 0.87, and 940 ms or later gives 1.
        return ms < Phase1Ms
            ? Phase1Start * Clamp(ms / (float)Phase1Ms)
            : ms < HoldEndMs
                ? Phase1Start
                : ms < HoldEndMs + TransitionMs
                    ? Phase1Start + 0.02f *
                      Clamp((ms - HoldEndMs) / (float)TransitionMs)
                    : Phase2Start + (1f - Phase2Start) *
                      Clamp((ms - HoldEndMs - TransitionMs) / (float)Phase2Ms);
    }
    public void Begin()
    {
        // A finished sequence cannot be restarted.
        if (ended) return;
        clock.Restart();
        SetPhase(0f);
        timer.Start();
    }
    public void End()
    {
        if (ended) return;
        // Setting ended first makes later calls from the timer or a click return at once, so done
        // runs at most once.
        ended = true;
        timer.Stop();
        clock.Stop();
        if (done != null) done();
    }
    public void SetPhase(float t)
    {
        float next = Clamp(t);
        // The work is skipped when the phase is unchanged, unless no Region exists yet, so the
        // first call always builds the mask.
        if (next == phase && Region != null) return;
        phase = next;
        UpdateMask();
        Invalidate();
    }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The cached scene has the old dimensions, so it is freed and rebuilt on the next paint;
        // the mask is then rebuilt for the new size.
        if (finalScene != null)
        {
            finalScene.Dispose();
            finalScene = null;
        }
        UpdateMask();
    }
    private void UpdateMask()
    {
        if (Width < 1 || Height < 1) return;
        // The reveal stays 0 up to phase 0.74 and eases to 1 across phase 2.
        float reveal = E(phase, Phase2Start, 1f);
        if (maskReveal == reveal && startupMaskW == Width &&
            startupMaskH == Height && Region != null) return;
        maskReveal = reveal;
        startupMaskW = Width;
        startupMaskH = Height;
        // Starts from the full client rectangle. The excluded polygons become holes through which
        // whatever lies beneath the control shows.
        Region next = new Region(new Rectangle(0, 0, Width, Height));
        if (reveal > 0f)
        {
            float w = Width, h = Height;
            // The upper cut grows from the left edge over the area above 58% of the height, and
            // the lower cut grows from the right edge below that line; each cut spans reveal *
            // Width.
            float ySplit = h * 0.58f, width = w * reveal;
            // The notch depth is capped by 28% of the cut width, 15% of the height and 10% of the
            // width, and it fades to zero over the last quarter of the reveal; at reveal 0.9 the
            // factor is 0.4.
            float slant = Math.Min(width * 0.28f, Math.Min(h * 0.15f, w * 0.10f)) *
                Math.Min(1f, (1f - reveal) * 4f);
            using (GraphicsPath left = new GraphicsPath())
            {
                left.AddPolygon(new PointF[] { new PointF(0, 0), new PointF(width, 0),
                    new PointF(Math.Max(0, width - slant), slant * 2), new PointF(Math.Max(0, width - slant), ySplit),
                    new PointF(0, ySplit) });
                next.Exclude(left);
            }
            using (GraphicsPath right = new GraphicsPath())
            {
                right.AddPolygon(new PointF[] { new PointF(w - width, ySplit), new PointF(w, ySplit),
                    new PointF(w, h), new PointF(w - width + slant, h),
                    new PointF(w - width + slant, h - 2 * slant),
                    new PointF(w - width, ySplit) });
                next.Exclude(right);
            }
            // At a reveal of 0.999 or more the Region is emptied outright, so no part of the
            // control stays visible.
            if (reveal >= 0.999f) next.MakeEmpty();
        }
        // The new Region is assigned before the old one is disposed, so the control never holds a
        // disposed Region.
        Region old = Region;
        Region = next;
        if (old != null) old.Dispose();
    }
    private static void Glyph(Graphics g, string text, int family, RectangleF box,
        Color color, bool center = false, bool custom = false, bool outline = false, float penWidth = 1f)
    {
        // A box under one pixel, or an empty glyph path, draws nothing.
        if (box.Width < 1 || box.Height < 1) return;
        using (GraphicsPath path = DisplayArt.PosterGlyph(text, family, box,
            center, custom))
        {
            if (path.PointCount == 0) return;
            if (outline)
                using (Pen pen = new Pen(color, Math.Max(1f, penWidth))) g.DrawPath(pen, path);
            else
                using (SolidBrush brush = new SolidBrush(color)) g.FillPath(brush, path);
        }
    }
    private static void TextAt(Graphics g, string t, float x, float y, float w,
        float h, float size, Color c, bool bold = false)
    {
        if (w < 10 || h < 6) return;
        int bw = Math.Max(1, (int)w), bh = Math.Max(1, (int)h);
        // The text is drawn into an offscreen bitmap cleared to the lower panel's colour and then
        // copied unscaled. Both calls place it below the 58% split, where PaintScene fills that
        // same colour.
        using (Bitmap bmp = new Bitmap(bw, bh))
        using (Graphics tg = Graphics.FromImage(bmp))
        using (Font f = Theme.PX(Math.Max(9f, Math.Min(size, h * .75f)), bold))
        {
            tg.Clear(C("#203A32"));
            Theme.Txt(tg, t, f, c, new Rectangle(0, 0, bw, bh),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            g.DrawImageUnscaled(bmp, (int)x, (int)y);
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 1 || Height < 1) return;
        // From phase 0.73 onward every eased value in PaintScene is 1, so the scene no longer
        // changes. It is rendered once into finalScene and copied on later frames, while only the
        // Region keeps changing.
        if (phase >= Phase2Start)
        {
            if (finalScene == null)
            {
                finalScene = new Bitmap(Width, Height);
                using (Graphics fg = Graphics.FromImage(finalScene)) PaintScene(fg);
            }
            e.Graphics.DrawImageUnscaled(finalScene, 0, 0);
            return;
        }
        // During the transition a horizontal band is shifted right along a sine arc. At phase
        // 0.73, lt is 0.5 and show is 1, which gives a shift of 1.8% of the width; at both ends of
        // the transition the shift is 0.
        if (phase > HoldEndPhase && phase < Phase2Start)
        {
            using (Bitmap scene = new Bitmap(Width, Height))
            {
                using (Graphics sg = Graphics.FromImage(scene)) PaintScene(sg);
                Graphics g = e.Graphics;
                g.DrawImageUnscaled(scene, 0, 0);
                float lt = (phase - HoldEndPhase) / 0.02f;
                float show = (float)Math.Sin(lt * Math.PI);
                int shift = (int)(Width * 0.018f * show);
                int y = (int)(Height * 0.47f);
                int h = Math.Max(1, (int)(Height * 0.034f));
                // The band is copied from the same bitmap only when the shift comes to at least
                // one pixel.
                if (shift > 0)
                    g.DrawImage(scene, new Rectangle(shift, y, Width - shift, h),
                        new Rectangle(0, y, Width - shift, h), GraphicsUnit.Pixel);
                Theme.Rule(g, C("#D7E94B"), Math.Max(1f, Height * 0.002f),
                    Width * 0.08f, y + h, Width * 0.92f, y + h);
            }
            return;
        }
        PaintScene(e.Graphics);
    }
    private void PaintScene(Graphics g)
    {
        float w = Width, h = Height;
        if (w < 1 || h < 1) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Scale for strokes and sizes, relative to an 800 × 960 layout and never below 0.48.
        float s = Math.Max(.48f, Math.Min(w / 800f, h / 960f));
        float m = w * .065f, split = h * .58f;
        Color ink = C("#15201E"), bg = C("#101615"), paper = C("#F0F2E9"),
            jade = C("#377D6D"), line = C("#77978B"), sage = C("#A4D3C1"),
            lime = C("#D7E94B");
        g.Clear(bg);
        // Staggered eased progress values. p1 slides the paper panel in from the left, p2 slides
        // the jade panel in from the right, p3 wipes in the title and rule, and p4 wipes in the
        // card and fades in the labels. All four reach 1 by phase 0.52, before the hold.
        float p1 = E(phase, 0f, .22f), p2 = E(phase, .06f, .31f),
              p3 = E(phase, .18f, .44f), p4 = E(phase, .28f, .52f);
        float outX = w * (1f - p1), slant = Math.Min(w * .13f, h * .13f);
        Theme.Rect(g, ink, 0, 0, w, h);
        Theme.Face(g, paper, new PointF[] {
            new PointF(-outX, 0), new PointF(w * .75f - outX, 0),
            new PointF(w * .75f - outX, h * .17f),
            new PointF(w * .75f - slant - outX, h * .17f + 2 * slant),
            new PointF(w * .75f - slant - outX, h * .43f),
            new PointF(-outX, h * .43f) });
        float inX = w * (1f - p2);
        Theme.Face(g, jade, new PointF[] {
            new PointF(w * .62f + inX, 0), new PointF(w + inX, 0),
            new PointF(w + inX, h * .58f), new PointF(w * .48f + inX, h * .58f),
            new PointF(w * .48f + inX, h * .24f),
            new PointF(w * .62f + inX, h * .24f - 2 * w * .14f) });
        Theme.Rect(g, C("#203A32"), 0, split, w, h - split);
        float cx = w * .52f, cy = h * .65f, cw = w * .40f, ch = h * .22f;
        if (p4 > .001f)
        {
            GraphicsState st = g.Save();
            // Clipping the drawing to a width of cw * p4 reveals the card from left to right.
            g.SetClip(new RectangleF(cx, cy, cw * p4, ch), CombineMode.Intersect);
            Theme.Face(g, C("#294D42"), new PointF[] {
                new PointF(cx, cy + ch * .24f), new PointF(cx + cw * .1f, cy + ch * .1f),
                new PointF(cx + cw * .39f, cy + ch * .1f),
                new PointF(cx + cw * .49f, cy + ch * .25f), new PointF(cx + cw, cy + ch * .25f),
                new PointF(cx + cw, cy + ch * .9f), new PointF(cx, cy + ch * .9f) });
            Theme.Face(g, sage, new PointF[] {
                new PointF(cx + cw * .045f, cy + ch * .38f), new PointF(cx + cw, cy + ch * .38f),
                new PointF(cx + cw * .88f, cy + ch * .9f), new PointF(cx + cw * .045f, cy + ch * .9f) });
            Theme.Face(g, jade, new PointF[] {
                new PointF(cx + cw * .09f, cy + ch * .45f), new PointF(cx + cw * .91f, cy + ch * .45f),
                new PointF(cx + cw * .82f, cy + ch * .81f), new PointF(cx + cw * .09f, cy + ch * .81f) });
            for (int i = 0; i < 3; i++)
            {
                float ry = cy + ch * (.5f + i * .1f);
                Theme.Rule(g, sage, 1.5f * s, cx + cw * .14f, ry, cx + cw * .73f, ry);
            }
            Theme.BoxLine(g, line, 1.1f * s, cx, cy, cw, ch);
            Theme.Rect(g, lime, cx, cy, cw * .15f, 4 * s);
            g.Restore(st);
        }
        if (p3 > .001f)
        {
            float my = h * .255f, mh = h * .12f;
            GraphicsState st = g.Save();
            g.SetClip(new RectangleF(m, my, (w - 2 * m) * p3, mh), CombineMode.Intersect);
            using (GraphicsPath path = DisplayArt.PosterGlyph("FOLDER", 3,
                new RectangleF(m, my, w - 2 * m, mh), false, false))
            {
                using (SolidBrush b = new SolidBrush(paper)) g.FillPath(b, path);
                GraphicsState ps = g.Save();
                // Title letters inside the top-left rectangle are filled again in ink, so they
                // take a different colour there than elsewhere.
                g.SetClip(new RectangleF(0, 0, w * .48f, h * .43f), CombineMode.Intersect);
                using (SolidBrush dark = new SolidBrush(ink)) g.FillPath(dark, path);
                g.Restore(ps);
            }
            g.Restore(st);
            Glyph(g, "INDEX", 1, new RectangleF(m, h * .445f, (w - 2 * m) * p3, h * .115f),
                paper, false, true, false, 1f);
            Theme.Rule(g, lime, 2 * s, m, h * .572f, m + (w - 2 * m) * p3, h * .572f);
        }
        if (p4 > .001f)
        {
            // The labels fade in with p4; at p4 = 0.5, a is 127.
            int a = (int)(255 * p4);
            Glyph(g, "LOCAL WORKSPACE", 4, new RectangleF(m, h * .047f, w * .5f,
                h * .027f), A(a, ink), false, false, false, 1f);
            Theme.Rule(g, ink, 1.5f * s, m, h * .091f, w * .47f, h * .091f);
            Theme.Rect(g, lime, m, h * .091f, w * .075f, 4 * s);
            Glyph(g, "01", 0, new RectangleF(w * .77f, h * .046f, w * .17f, h * .085f),
                A(a, paper), true, false, false, 1f);
            Glyph(g, "/ INDEX", 4, new RectangleF(w * .76f, h * .14f, w * .19f,
                h * .022f), A(a, paper), true, false, false, 1f);
            float boxX = w * .66f, boxY = h * .18f, boxW = w * .28f, boxH = h * .055f;
            Theme.BoxLine(g, A(a / 2, sage), 1.1f * s, boxX, boxY, boxW, boxH);
            for (int i = 0; i < 4; i++)
            {
                float rx = boxX + i * boxW / 4f;
                Theme.Rect(g, A(a / 2, sage), rx + boxW * .025f, boxY + boxH * .22f,
                    boxW * .18f, boxH * .2f);
                Theme.Rule(g, A(a / 2, sage), 1 * s, rx, boxY, rx, boxY + boxH);
            }
            Theme.Rect(g, lime, boxX, boxY, boxW * .19f, 3 * s);
            Theme.Stroke(g, line, 1.5f * s, new PointF[] {
                new PointF(m, h * .2f), new PointF(w * .38f, h * .2f),
                new PointF(w * .42f, h * .28f), new PointF(w * .92f, h * .28f) });
            Theme.Rect(g, lime, w * .42f - 3 * s, h * .28f - 3 * s, 6 * s, 6 * s);
            TextAt(g, "一键文件夹", m, h * .625f, w * .45f, h * .046f, 32f * s, paper, true);
            Glyph(g, "LOCAL POSITIONS", 4, new RectangleF(m, h * .69f, w * .37f,
                h * .021f), A(a, sage), false, false, false, 1f);
            // The count is shown with at least two digits, so 7 appears as 07.
            Glyph(g, count.ToString("00"), 0, new RectangleF(m, h * .725f, w * .36f,
                h * .12f), paper, false, false, false, 1f);
            Theme.Rule(g, line, s, m, h * .87f, w - m, h * .87f);
            Glyph(g, "WORKSPACE / ACCESS", 4, new RectangleF(m, h * .885f, w * .58f,
                h * .022f), sage, false, false, false, 1f);
        }
        // The progress bar fills between phase 0.10 and 0.73, so it is nearly full during the hold
        // at 0.72 and completely full from 0.73.
        float skip = E(phase, .10f, .73f);
        float trackW = w - 2 * m;
        Theme.Rect(g, C("#314B41"), m, h * .935f, trackW, 5 * s);
        Theme.Rect(g, lime, m, h * .935f, trackW * skip, 5 * s);
        Theme.Rect(g, paper, m + trackW * skip - 2 * s, h * .935f - 3 * s, 4 * s,
            11 * s);
        TextAt(g, "ESC / 点击跳过", m, h * .953f, trackW, h * .032f,
            Math.Max(11f, 14 * s), sage, false);
    }
    /// <summary>
    /// Paints the current frame onto another Graphics, clipped to the Region so the cut-away areas
    /// are left untouched, and then restores the caller's state. With an empty Region nothing is
    /// drawn.
    /// </summary>
    public void Composite(Graphics g)
    {
        GraphicsState st = g.Save();
        if (Region != null)
            g.SetClip(Region, CombineMode.Intersect);
        OnPaint(new PaintEventArgs(g, ClientRectangle));
        g.Restore(st);
    }
    /// <summary>
    /// Any mouse press skips straight to the end.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); End(); }
    protected override void Dispose(bool d)
    {
        if (d)
        {
            // The timer is stopped before it is disposed, so no tick runs on a disposed control.
            timer.Stop();
            timer.Dispose();
            clock.Stop();
            if (finalScene != null)
            {
                finalScene.Dispose();
                finalScene = null;
            }
        }
        base.Dispose(d);
    }
}
}
