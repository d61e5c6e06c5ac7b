/*
 * Paints a footer strip with hint text, the control's Text as a status line, a shortcut label and
 * a progress rule. The rule's fill comes from the share of items shown, or of items selected while
 * managing. SetMetrics stores the counts and either jumps to the new ratio or eases currentRatio
 * toward it over 200 ms using its own timer and stopwatch. OnPaint reads only currentRatio and the
 * stored counts. Non-default themes use a compact layout and return early. The Default theme draws
 * the fuller panel and track.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FolderLaunch
{
    internal class FooterArt : Canvas
    {
        /// <summary>
        /// OnPaint reads these values. In the Default theme the progress track is drawn only when
        /// Total is greater than 0.
        /// </summary>
        public int Total, Shown, Selected; public bool Managing;
        /// <summary>
        /// currentRatio is the value painted. fromRatio and toRatio are the endpoints of the
        /// running ease.
        /// </summary>
        private float currentRatio;
        private float fromRatio;
        private float toRatio;
        /// <summary>
        /// This stays false until the first SetMetrics call, which always jumps straight to its
        /// target instead of animating from 0.
        /// </summary>
        private bool metricsReady;
        private Timer progressTimer;
        /// <summary>
        /// The status line is painted from Text, so any text change needs a repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }
        public static float Ratio(int total, int shown, int selected, bool managing)
        {
            // This returns 0 when there are no items, and otherwise a share clamped to 0–1. For
            // example, total 10 with shown 4 gives 0.4. While managing, selected 12 of 10 is
            // clamped to 1.
            return total <= 0 ? 0 : Math.Max(0, Math.Min(1, (managing ? selected : shown) / (float)total));
        }
        public void SetMetrics(int total, int shown, int selected, bool managing, bool animate)
        {
            Total = total; Shown = shown; Selected = selected; Managing = managing;
            float target = Ratio(total, shown, selected, managing);
            // If the target is unchanged, only a repaint is needed, because the counts or Text may
            // still differ. This also avoids restarting a running ease toward the same point.
            if (metricsReady && Math.Abs(target - toRatio) < 0.0001f) { Invalidate(); return; }
            // Starting from currentRatio lets a target change part-way through an ease continue
            // smoothly from where the rule is drawn now.
            fromRatio = currentRatio;
            toRatio = target;
            // The ease is skipped on the first call, when the caller opts out, or when system menu
            // animation is off. Any running ease is stopped so that it cannot overwrite the jump.
            if (!metricsReady || !animate || !SystemInformation.IsMenuAnimationEnabled)
            {
                if (progressTimer != null) progressTimer.Stop();
                currentRatio = target;
                metricsReady = true;
                Invalidate();
                return;
            }
            if (progressTimer == null)
            {
                progressTimer = new Timer { Interval = 16 };
                progressTimer.Tick += delegate
                {
                    // The value eases with an ease-out cubic over 200 ms. For example, from 0.2 to
                    // 0.6 at 100 ms, p = 0.5 gives 0.2 + 0.4 × 0.875 = 0.55.
                    float p = Math.Min(1, (float)progressWatch.Elapsed.TotalMilliseconds / 200);
                    currentRatio = fromRatio + (toRatio - fromRatio) * (1 - (float)Math.Pow(1 - p, 3));
                    if (p >= 1) progressTimer.Stop();
                    Invalidate();
                };
            }
            progressWatch.Restart();
            progressTimer.Start();
            Invalidate();
        }
        /// <summary>
        /// Field initializers run before any method, so the watch exists by the time SetMetrics
        /// first uses it.
        /// </summary>
        private readonly Stopwatch progressWatch = new Stopwatch();
        protected override void Dispose(bool d)
        {
            if (d && progressTimer != null) { progressTimer.Stop(); progressTimer.Dispose(); }
            base.Dispose(d);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Paper);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // All geometry is scaled against a 75 px design height.
            int w = Width, h = Height; float k = h / 75f; int pad = Theme.Scale(25, k);
            // Non-default themes draw a compact layout: a top accent rule, a progress rule with a
            // marker, the two text lines and a boxed label. They then return before the Default
            // drawing.
            if (Theme.Current != Theme.Style.Default)
            {
                bool signal = Theme.Current == Theme.Style.SignalBlack;
                Color accentLine = signal ? Theme.Gold : Theme.Forest;
                Theme.Rule(g, accentLine, Theme.Key(k), pad, 3 * k, w - pad, 3 * k);
                // Despite its name, total is the x coordinate where the track ends. It leaves 120k
                // at the right for the shortcut and box.
                float total = w - pad - 120 * k;
                Theme.Rule(g, Theme.Line, 1f, pad, 45 * k, total, 45 * k);
                // The marker position is clamped so that a track narrower than the padding keeps
                // it at pad.
                float mid = pad + Math.Max(0, total - pad) * currentRatio;
                Theme.Rule(g, accentLine, 2 * k, pad, 45 * k, mid, 45 * k);
                if (signal) Theme.Rect(g, accentLine, mid - 2 * k, 42 * k, 4 * k, 6 * k);
                else Theme.Diamond(g, Theme.Gold, mid, 45 * k, 3 * k);
                using (Font f = Theme.PX(14 * k, true)) Theme.Txt(g, "1–9 快速打开 · 拖入添加 · 批量管理",
                    f, Theme.Ink, new Rectangle(pad, Theme.Scale(9,k), Math.Max(1, w - 2 * pad - Theme.Scale(126,k)),
                    Theme.Scale(32, k)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                using (Font f = Theme.PX(12.5f * k)) Theme.Txt(g, Text, f, Theme.Ink,
                    new Rectangle(pad, Theme.Scale(50,k), Math.Max(1, w - 2 * pad - Theme.Scale(120,k)), Theme.Scale(20, k)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                using (Font f = Theme.Mono(10 * k)) Theme.Txt(g, "Ctrl+K", f, accentLine,
                    new Rectangle(w - pad - Theme.Scale(105,k), Theme.Scale(51,k), Theme.Scale(105,k), Theme.Scale(20,k)),
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                Theme.BoxLine(g, accentLine, 1f, w - pad - 101 * k, 18 * k, 101 * k, 35 * k);
                using (Font f = Theme.PX(11 * k, true)) Theme.Txt(g, "设置", f, accentLine,
                    new Rectangle(w - pad - Theme.Scale(99,k), Theme.Scale(18,k), Theme.Scale(54,k), Theme.Scale(35,k)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // The Default theme starts with a forest top band that has a lime lead segment,
            // followed by a thin rail below it.
            Theme.Fill(g, Theme.Forest, new Rectangle(pad, 0, Math.Max(1, w - 2 * pad), Theme.Scale(3, k)));
            Theme.Fill(g, Theme.Lime, new Rectangle(pad, 0, Theme.Scale(42, k), Theme.Scale(3, k)));
            Theme.Rule(g, Theme.Rail, Math.Max(1f, 0.65f * k), pad, Theme.Scale(7, k), w - pad, Theme.Scale(7, k));
            int side = Theme.Scale(22, k), rh = Theme.Scale(16, k);
            for (int i = 0; i < 3; i++) Theme.Slash(g, Theme.Lime, pad + 12 * i * k, side, 7 * k, rh);
            // The right-hand panel is 101k by 35k, placed 18k from the top and aligned to the
            // right padding. Cut insets its top-left corner so the left edge is slanted.
            float cw = 101 * k, ch = 35 * k, cr = w - pad - cw, ct = 18 * k;
            Theme.Face(g, Theme.Forest, new[] { new PointF(cr + Theme.Cut(ch), ct), new PointF(w - pad, ct), new PointF(w - pad, ct + ch), new PointF(cr, ct + ch) });
            Theme.Stroke(g, Theme.PaleLime, Theme.Hair(k), new[]
            {
                new PointF(cr + 7*k, ct + ch - 4*k),
                new PointF(cr + 7*k + Theme.Cut(ch - 9*k), ct + 5*k),
                new PointF(w - pad - 7*k, ct + 5*k)
            });
            Theme.Corner(g, Theme.Gold, k, w - pad - Theme.Scale(6,k), Theme.Scale(48,k), -1, -1, 7);
            Theme.Rule(g, Theme.Gold, Theme.Hair(k), cr + Theme.Cut(ch) + 8 * k, ct + ch - 7 * k, w - pad - 14 * k, ct + ch - 7 * k);
            Theme.Diamond(g, Theme.Gold, w - pad - 10 * k, ct + ch - 7 * k, 2 * k);
            Theme.Rule(g, Theme.Forest, Theme.Hair(k), pad, Theme.Scale(47, k), pad + Theme.Scale(38,k), Theme.Scale(47, k));
            // The track appears only when there are items and the strip is wider than the scaled
            // 400 px. It runs from after the left marks to 14 px short of the panel.
            if (Total > 0 && w > Theme.Scale(400, k))
            {
                int start = pad + Theme.Scale(49, k),
                    end = w - pad - (int)cw - Theme.Scale(14, k), y = Theme.Scale(47, k);
                // span is at least 1, so a squeezed layout still gives a valid mark position.
                int span = Math.Max(1, end - start);
                Theme.Rule(g, Theme.Line, Math.Max(1f, 0.8f * k), start, y, end, y);
                float mark = start + span * currentRatio;
                Theme.Rule(g, Theme.Forest, Theme.Key(k), start, y, mark, y);
                // The lime tip is drawn only after more than 10k of the track is filled, so it
                // never extends past the track start.
                if (mark - start > 10 * k) Theme.Rule(g, Theme.Lime, Theme.Key(k), mark - 8 * k, y, mark, y);
                // A 4 × 4 square is centered on the current fill position.
                Theme.Fill(g, Theme.Forest, new Rectangle((int)mark - 2, y - 2, 4, 4));
            }
            using (Font f = Theme.PX(16 * k, true)) Theme.Txt(g,
                "1–9 快速打开 · 拖入文件夹即可添加 · 批量管理可多选移除", f, Theme.Ink,
                new Rectangle(pad + Theme.Scale(49,k), Theme.Scale(10,k), Math.Max(1, w - 2 * pad - (int)cw - Theme.Scale(52,k)),
                Theme.Scale(38, k)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            using (Font f = Theme.PX(12.5f * k, true)) Theme.Txt(g, Text, f, Theme.Forest, new Rectangle(pad,
                Theme.Scale(51,k), Math.Max(1, w - 2*pad - Theme.Scale(120,k)), Theme.Scale(20, k)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            using (Font f = Theme.PX(12 * k, true)) Theme.Txt(g, "Ctrl+K 检索", f, Theme.Forest,
                new Rectangle(w - pad - Theme.Scale(108,k), Theme.Scale(51,k), Theme.Scale(108,k), Theme.Scale(20,k)), 
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }
}
