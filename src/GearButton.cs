/*
 * Draws a flat settings button as a gear on the forest background: a ring, a hub and eight spokes
 * in paper colour. A gold corner mark appears while the button has focus or the pointer is over
 * it. Mouse enter and leave only force a repaint, because hover is worked out from the cursor
 * position when painting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FolderLaunch {
    internal class GearButton : Button {
        public GearButton() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            AccessibleName = "设置";
            Cursor = Cursors.Hand;
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.Forest);
            float cx = Width / 2f, cy = Height / 2f;
            // r is 32% of the shorter side. For a 28x28 button, r is 8.96 and the ring radius
            // 0.68r is about 6.1. The pen width is clamped to 1.5, because 0.13r is only about
            // 1.16.
            float r = Math.Min(Width, Height) * .32f;
            using (Pen pen = new Pen(Theme.Paper, Math.Max(1.5f, r * .13f))) {
                g.DrawEllipse(pen, cx - r * .68f, cy - r * .68f, r * 1.36f, r * 1.36f);
                g.DrawEllipse(pen, cx - r * .25f, cy - r * .25f, r * .5f, r * .5f);
                for (int i = 0; i < 8; i++) {
                    double a = i * Math.PI / 4;
                    float x = (float)Math.Cos(a), y = (float)Math.Sin(a);
                    // Each spoke runs from the ring at 0.68r out to r, one every 45 degrees
                    // starting at the right.
                    g.DrawLine(pen, cx + x * r * .68f, cy + y * r * .68f, cx + x * r, cy + y * r);
                }
            }
            // Hover is tested against the live cursor position rather than a stored flag, so it is
            // re-evaluated on every repaint.
            if (Focused || ClientRectangle.Contains(PointToClient(Cursor.Position))) Theme.Corner(g, Theme.Gold, 1, Width - 3, 3, -1, 1, 6);
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
    }
}
