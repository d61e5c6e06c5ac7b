/*
 * Paints a button tile that previews one visual style. It shows a gold stripe on the left, a style
 * emblem, a divider, the style name above a description, a check panel when Active, and an outline
 * on hover or focus. StyleId chooses the colours and the emblem, and all sizes scale from the
 * control's height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FolderLaunch {
    internal class StyleTile : Button {
        /// <summary>
        /// StyleId selects the colours and the emblem, and it also indexes Theme.StyleNames, so it
        /// must be a valid index into that table.
        /// </summary>
        public int StyleId;
        /// <summary>
        /// Active and Description are read only while painting, so after changing either the tile
        /// must be invalidated before the change shows.
        /// </summary>
        public bool Active;
        public string Description;
        private bool hot;

        public StyleTile() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = Width, h = Height;
            // Layout is designed for a 64-pixel-tall tile. A 48-pixel tile gives s = 0.75, and
            // shorter tiles are clamped to 0.75.
            float s = Math.Max(.75f, h / 64f);
            // Any style other than Default or SignalBlack gets the light background, and the text
            // colour is dark only for Masses.
            Color bg = StyleId == Theme.Style.Default ? Theme.C("#123F3B") : StyleId == Theme.Style.SignalBlack ? Theme.C("#101415") : Theme.C("#F4F3EF");
            Color paper = StyleId == Theme.Style.Masses ? Theme.C("#192C65") : Theme.C("#F0E5D0");
            Color gold = StyleId == Theme.Style.Default ? Theme.C("#C2DC84") : StyleId == Theme.Style.SignalBlack ? Theme.C("#FF985B") : Theme.C("#168CCB");
            g.Clear(bg); Theme.Rect(g, gold, 0, 0, 4 * s, h);
            // The emblem is centred 38s from the left with radius 22s, so it spans 16s to 60s and
            // clears the divider at 72s.
            float cx = 38 * s, cy = h / 2f, r = 22 * s;
            if (StyleId == Theme.Style.Default) Theme.Face(g, gold, new PointF[]{new PointF(cx - r, cy - r), new PointF(cx + r, cy - r), new PointF(cx, cy + r), new PointF(cx - r, cy + r)});
            else if (StyleId == Theme.Style.SignalBlack) { Theme.Arc(g, paper, 1, cx - r, cy - r, 2 * r, 0, 360); Theme.Orbit(g, gold, 1, cx, cy, r, r * .37f, -32); Theme.Diamond(g, gold, cx, cy, 7 * s); }
            else Theme.Rosette(g, cx, cy, r, paper, gold, s);
            Theme.Rule(g, gold, 1, 72 * s, 8 * s, 72 * s, h - 8 * s);
            // Name and description share the text column that starts at 84s and ends 44s short of
            // the right edge, leaving room for the 32s check panel. The name band covers the top
            // 56% of the height and the description band starts at 54%.
            using (Font name = Theme.PX(18 * s, true)) Theme.Type(g, Theme.StyleNames[StyleId], name, paper, 84 * s, 3 * s, w - 128 * s, h * .56f, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            using (Font desc = Theme.PX(12 * s, false)) Theme.Type(g, Description, desc, paper, 84 * s, h * .54f, w - 128 * s, h * .39f, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // The check mark is white for Masses and near-black for the other styles.
            if (Active) { Theme.Rect(g, gold, w - 32 * s, 0, 32 * s, h); using (Font check = Theme.PX(15 * s, true)) Theme.Type(g, "✓", check, StyleId == Theme.Style.Masses ? Color.White : Theme.C("#101415"), w - 32 * s, 0, 32 * s, h, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
            // The outline shows while hot, which mouse enter sets and mouse leave clears, or while
            // the tile has keyboard focus.
            if (hot || Focused) Theme.BoxLine(g, gold, 2, 1, 1, w - 3, h - 3);
        }
    }
}
