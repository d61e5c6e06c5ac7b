/*
 * Paints a themed action button that draws its own fill, optional line glyph, auto-sized label and
 * hover details for each Theme.Style. Entering the button starts an AccentSweep, which grows an
 * underline. Moving the pointer feeds a PointerMotion trail that its own 16 ms timer advances.
 * Leaving the button releases the trail and lets that timer run until the trail finishes. Both
 * animations are skipped when menu animation is turned off, and the pressed, hot and focus states
 * still show.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FolderLaunch
{
    internal class ActionButton : Button
    {
        /// <summary>
        /// OnPaint draws Symbol values 1 to 7 as glyphs. Any other non-zero value reserves the icon
        /// space but draws nothing. With 0, the label starts at x = 4.
        /// </summary>
        public int Symbol, RefSymbol; public bool RefNormal;
        private bool hot, down;
        private AccentSweep sweep;
        private PointerMotion motion;
        private Timer motionTimer;

        public ActionButton()
        {
            // The button owns the sweep and disposes it in Dispose.
            sweep = new AccentSweep(this);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e); hot = true; sweep.Start(); Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e); hot = down = false;
            // The timer is restarted after Release so the trail can run out its remaining motion
            // instead of freezing at the last cursor point.
            if (motion != null) { motion.Release(); if (motionTimer != null) motionTimer.Start(); }
            sweep.Stop(); Invalidate();
        }
        protected override void Dispose(bool d)
        {
            if (d) { if (sweep != null) sweep.Dispose(); if (motionTimer != null) motionTimer.Dispose(); }
            base.Dispose(d);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Reduced motion remains fully usable: hover geometry and terminal states are
            // unchanged, but no motion timer or segment state exists.
            if (!SystemInformation.IsMenuAnimationEnabled) return;
            // The trail is created lazily on the first move, using the theme that is current at
            // that moment.
            if (motion == null) motion = PointerMotion.Create(Theme.Current);
            // Sample only the cursor's horizontal track on the lower instrument rail.
            motion.TraceMove(new PointF(e.X, Height - 9));
            if (motionTimer == null)
            {
                motionTimer = new Timer { Interval = 16 };
                // Each tick advances the trail by 0.016 s, matching the 16 ms interval. When
                // Advance returns false the timer stops. The trail is dropped only once it was
                // released, so a settled trail that is still hovered is reused by the next move.
                motionTimer.Tick += delegate(object sender, EventArgs args) {
                    if (motion == null || !motion.Advance(0.016f))
                    {
                        motionTimer.Stop();
                        if (motion != null && motion.Released) motion = null;
                    }
                    Invalidate();
                };
            }
            motionTimer.Start();
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); down = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // k scales the details to the button height and never drops below 0.68. For example, h
            // = 48 gives k = 1, and h = 24 gives 0.5, which is raised to 0.68.
            int w = Width, h = Height; float k = Math.Max(0.68f, h / 48f);
            // A BackColor other than Paper marks the button as accented. This switches it to the
            // filled-accent variants below.
            bool accented = BackColor != Theme.Paper;
            // The state priority is disabled, then pressed, then hot, then the resting BackColor.
            // A disabled button that is still under the mouse therefore shows only the disabled
            // fill.
            Color fill = !Enabled ? Theme.Hover : down ? Theme.Line : hot ? (accented ? ControlPaint.Light(BackColor, 0.13f) : Theme.Hover) : BackColor;
            Color ink = Enabled ? ForeColor : Theme.Muted;
            g.Clear(Theme.Paper);
            Theme.Fill(g, fill, new Rectangle(0, 0, w, h));
            // In SignalBlack, an accented button repaints its whole face with its own fill and ink
            // and adds a left bar 3k wide. This overrides the fill chosen above.
            if (Theme.Current == Theme.Style.SignalBlack)
            {
                if (accented && Enabled && ForeColor != Color.White)
                {
                    fill = hot ? Theme.C("#FFA979") : Theme.C("#FF985B");
                    ink = Theme.C("#171A1B");
                    Theme.Rect(g, fill, 0, 0, w, h);
                    Theme.Rect(g, ink, 0, 0, 3 * k, h);
                }
                else
                {
                    Theme.Rule(g, Theme.C("#555850"), 1, 0, 4, 0, h - 4);
                    if (hot) Theme.Rule(g, Theme.Gold, 2 * k, 0, h - 2, w, h - 2);
                }
            }
            else if (Theme.Current == Theme.Style.Masses)
            {
                // In Masses, an accented button gets white ink on a solid block with a bar 4k high
                // along the bottom edge.
                if (accented && Enabled && ForeColor != Color.White)
                {
                    ink = Color.White;
                    Theme.Rect(g, hot ? Theme.C("#294984") : Theme.Forest, 0, 0, w, h);
                    Theme.Rect(g, Theme.Gold, 0, h - 4 * k, w, 4 * k);
                }
                else
                {
                    Theme.Rule(g, Theme.Line, 1, 0, 6, 0, h - 6);
                    if (hot) Theme.Rule(g, Theme.Forest, 2 * k, 4, h - 2, w - 4, h - 2);
                }
            }
            else if (accented && Enabled) Theme.Fill(g, ForeColor == Color.White ? Theme.Ink : Theme.Forest, new Rectangle(0, 0, 3, h));
            // Injection seams and physical calibration-mark margins belong only to the
            // default family. Other board systems use their own established details.
            if (Theme.Current == Theme.Style.Default && !accented)
            {
                Theme.Rule(g, Theme.Line, Math.Max(1f, 0.75f * k), 0, 5, 0, h - 5);
                Theme.Rule(g, Theme.Rail, Math.Max(1f, 0.7f * k), 0, 5, Theme.Scale(5,k), 5);
            }
            // Accented Default buttons get a bottom rule inset by the scaled 7 px edge, a corner
            // mark and a cut panel in the top-right corner.
            if (Theme.Current == Theme.Style.Default && accented && Enabled && ForeColor != Color.White)
            {
                int edge = Theme.Scale(7,k);
                Theme.Rule(g, Theme.Forest, Math.Max(1f, 0.8f * k), edge, h - Theme.Scale(4,k), w - edge, h - Theme.Scale(4,k));
                Theme.Corner(g, Theme.Forest, k, w - edge, edge, -1, 1, 8);
                Theme.CutPanel(g, Theme.Forest, w - 27 * k, 0, 27 * k, 12 * k);
                Theme.Rule(g, Theme.Gold, Theme.Hair(k), w - 12 * k, 3 * k, w - 4 * k, 3 * k);
            }
            if (Theme.Current == Theme.Style.Default && hot && Enabled)
            {
                Theme.Rule(g, accented ? Theme.Forest : Theme.Lime, Math.Max(2f, 2f * k), Theme.Scale(8,k), h - 2, w - Theme.Scale(8,k), h - 2);
                Theme.Corner(g, ink, k, w - Theme.Scale(5,k), Theme.Scale(5,k), -1, 1, 6);
            }
            // Buttons narrower than 125k use the compact icon size and gap. For example, at k = 1
            // a 120 px button takes the smaller 20 and 6 values before scaling.
            int ico = Theme.Scale(w < 125*k ? 20 : 26,k), gap = Theme.Scale(w < 125*k ? 6 : 11,k),
                ix = gap, iy = (h - ico) / 2;
            if (Symbol != 0)
            {
                // The glyphs are drawn on a 22-unit grid that is translated to the icon origin and
                // scaled to ico pixels. Save and Restore undo the transform before the text is
                // drawn.
                GraphicsState state = g.Save(); g.TranslateTransform(ix, iy); g.ScaleTransform(ico/22f, ico/22f);
                using (Pen p = new Pen(ink, 1.9f)) {
                    p.StartCap=LineCap.Round; p.EndCap=LineCap.Round; p.LineJoin=LineJoin.Round;
                    if (Symbol == 1) g.DrawLines(p, new[] { new Point(1,20), new Point(1,3), new Point(8,3), new Point(12,7), new Point(21,7), new Point(21,20), new Point(1,20) });
                    else if (Symbol == 2) { g.DrawLine(p,11,2,11,20); g.DrawLine(p,2,11,20,11); }
                    else if (Symbol == 3) for (int i=0;i<3;i++) { g.DrawEllipse(p,1,2+i*7,2,2); g.DrawLine(p,7,3+i*7,21,3+i*7); }
                    else if (Symbol == 4) { g.DrawArc(p,2,2,18,18,40,300); g.DrawLines(p,new[]{new Point(20,2),new Point(20,9),new Point(13,9)}); }
                    else if (Symbol == 5) { g.DrawPolygon(p,new[]{new Point(11,1),new Point(21,7),new Point(11,13),new Point(1,7)}); g.DrawLines(p,new[]{new Point(1,12),new Point(11,18),new Point(21,12)}); g.DrawLines(p,new[]{new Point(1,17),new Point(11,22),new Point(21,17)}); }
                    else if (Symbol == 6) { g.DrawRectangle(p,5,6,12,14); g.DrawLine(p,2,3,20,3); g.DrawLine(p,8,0,14,0); }
                    else if (Symbol == 7) { g.DrawRectangle(p,2,2,17,17); g.DrawLines(p,new[]{new Point(5,10),new Point(9,15),new Point(17,5)}); }
                } g.Restore(state);
            }
            // The gap between icon and label follows the same compact-width rule as the icon size.
            int textx = Symbol == 0 ? 4 : ix + ico + Theme.Scale(w < 125*k ? 3 : 7,k);
            // The starting size divides the free width by the character count, capped at 19k and
            // floored at 9. For example, w = 200, k = 1, no symbol and 4 characters give (200 − 4
            // − 10) / 4 = 46.5, which is capped to 19. Math.Max(1, …) keeps an empty label from
            // dividing by zero.
            float sz = Math.Min(19 * k, Math.Max(9, (w - textx - 10f) / Math.Max(1, Text.Length)));
            // The size shrinks in 0.5 steps until the single-line measured width fits within w −
            // textx − 9, or until it reaches 9. Any text still too long is ellipsized when drawn.
            while (sz > 9) { using (Font f = Theme.PX(sz, true)) if (TextRenderer.MeasureText(Text, f, new Size(int.MaxValue, h), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= w - textx - 9) break; sz -= 0.5f; }
            using (Font f = Theme.PX(sz, true)) Theme.Txt(g, Text, f, ink, new Rectangle(textx, 0, Math.Max(1,w-textx-4), h), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The sweep underline grows from the left inset toward the mirrored right inset, at a
            // length proportional to sweep.Value.
            if (hot && sweep.Active)
            {
                float x0 = Theme.Scale(8, k), x1 = x0 + (w - 2*x0) * sweep.Value;
                Theme.Rule(g, accented ? Theme.Deep : Theme.Forest, Math.Max(1f, 1.6f * k), x0, h - Theme.Scale(7,k), x1, h - Theme.Scale(7,k));
            }
            if (Enabled && motion != null && SystemInformation.IsMenuAnimationEnabled)
            {
                GraphicsState state = g.Save();
                // The clip limits the trail to a band 13k high at the bottom, near the sampled y
                // of Height − 9. Restore removes the clip afterwards.
                g.SetClip(new RectangleF(0,h-13*k,w,13*k),CombineMode.Intersect);
                motion.Render(g,w,h,k*0.68f);
                g.Restore(state);
            }
            // The focus frame is drawn last so that no fill can cover it.
            if (Focused && ShowFocusCues) using (Pen p = new Pen(accented ? Theme.Deep : Theme.Forest, 2f)) g.DrawRectangle(p, 2, 2, w - 5, h - 5);
        }
    }
}
