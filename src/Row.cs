/*
 * Paints one folder entry as an owner-drawn button whose look depends on Theme.Current. Value 1 or
 * 2 goes through DrawRecord and any other value through DrawWuling, while the row's index within
 * its parent Section (FolioLocal) picks a slice of larger artwork that runs across neighbouring
 * rows. OnPaint either draws directly or blits a bitmap from Art, which paints the background
 * first and then stamps the name and path into the pixels with AdaptiveInk, so the text colour
 * follows the luminance underneath. All rows share one byte budget for these bitmaps through the
 * static artLRU list and artBytes counter, and the least recently used row gives up its bitmap
 * first. Pointer trails and the hover sweep are drawn over the bitmap on every paint and never
 * enter the cache.
 */
#pragma warning disable 1591
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FolderLaunch {
    /// <summary>
    /// Button subclass that takes over all painting. Item supplies the name and path text, Number
    /// is the ordinal printed on the row, and the parent Section, when present, supplies the group
    /// data that the spanning artwork needs.
    /// </summary>
    internal class Row : Button {
        /// <summary>
        /// Shared ceiling for all cached row bitmaps, 32 &lt;&lt; 20 = 33,554,432 bytes. A 400×52
        /// bitmap at 4 bytes per pixel takes 83,200 bytes, so about 403 such rows can stay cached
        /// at once.
        /// </summary>
        const long ArtLimit = 32L << 20;
        /// <summary>
        /// Values compared against Theme.Current. Any other theme value falls through to the
        /// DrawWuling look.
        /// </summary>
        const int SurveyTheme = 1, MassesTheme = 2;
        /// <summary>
        /// One list shared by every Row. The front holds the row whose bitmap was used most
        /// recently, and Art evicts from the tail until a new bitmap fits under ArtLimit.
        /// </summary>
        static readonly LinkedList<Row> artLRU = new LinkedList<Row>();
        public Entry Item;
        public int Number;
        /// <summary>
        /// FolioLocal is the row's index inside its section and drives the spread, route and band
        /// arithmetic below. When DesignH is 80 or more, larger name and path fonts are chosen.
        /// </summary>
        public int FolioLocal, DesignH = 52;
        public bool Managing, Chosen;
        /// <summary>
        /// Layout scale: nearly every length below is a design size multiplied by this value. It is
        /// also part of the cache key in Art, so changing it forces a fresh bitmap.
        /// </summary>
        public float ArtScale = 1f;
        /// <summary>
        /// True while the row is hovered, selected, or focused with focus cues shown. This one
        /// value switches every theme to its accent colours.
        /// </summary>
        public bool IsRouteActive { get { return hot || Chosen || (Focused && ShowFocusCues); } }
        /// <summary>
        /// The parent is repainted too, so anything it draws from IsRouteActive stays in step with
        /// hover and focus changes.
        /// </summary>
        void NotifyRoute() { if (Parent != null) Parent.Invalidate(); }
        bool hot, down;
        AccentSweep sweep;
        PointerMotion pointer;
        /// <summary>
        /// Drives the pointer animation at a 16 ms interval. pointerStamp holds the timestamp of
        /// the previous tick so each step can measure real elapsed time.
        /// </summary>
        Timer pointerTimer;
        long pointerStamp;
        /// <summary>
        /// Set only by DemoPointerFrame. It lets DrawPointer render even when the system
        /// menu-animation setting is off, and ClearPointer resets it.
        /// </summary>
        bool pointerDemo;
        static long artBytes;
        Bitmap art;
        LinkedListNode<Row> artNode;
        /// <summary>
        /// Cache key of the current bitmap, compared in Art before reuse. artFlags holds the
        /// ArtFlags bit set captured when the bitmap was rendered.
        /// </summary>
        int artTheme = -1, artFlags;
        int artW, artH;
        float artS;
        /// <summary>
        /// Called at most once, when the context-menu message arrives and no ContextMenuStrip is
        /// set yet; the menu it returns is then kept. Dispose clears this reference.
        /// </summary>
        public Func<ContextMenuStrip> MenuFactory;
        /// <summary>
        /// UserPaint together with the empty OnPaintBackground means OnPaint alone produces every
        /// pixel. Double buffering avoids flicker while the sweep and pointer timers repaint.
        /// </summary>
        public Row() {
            sweep = new AccentSweep(this);
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            BackColor = Theme.Paper; ForeColor = Theme.Ink; Cursor = Cursors.Hand; TabStop = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        public void BindArt() { }
        /// <summary>
        /// Creates the PointerMotion on first use, records the new position, and makes sure the
        /// tick timer is running. Each tick advances the motion by the real elapsed time and
        /// repaints.
        /// </summary>
        void FeedPointer(Point p) {
            if (pointer == null) { pointer = PointerMotion.Create(Theme.Current); pointer.RowSurface = true; }
            pointer.TraceMove(p);
            if (pointerTimer == null) { pointerTimer = new Timer { Interval = 16 };
                pointerTimer.Tick += delegate {
                    long now = Stopwatch.GetTimestamp();
                    // Elapsed seconds since the previous tick, clamped to 0.001–0.05. A 200 ms
                    // stall therefore advances the trail by only 0.05 s, so it never jumps; two
                    // ticks in the same instant still advance by 0.001 s.
                    float dt = Math.Min(0.05f, Math.Max(0.001f, (now - pointerStamp) / (float)Stopwatch.Frequency));
                    pointerStamp = now;
                    // Advance returning false stops the timer. The motion is discarded only once
                    // it has been released; an idle trail that hasn't been released is kept for
                    // the next move.
                    if (pointer == null || !pointer.Advance(dt)) { pointerTimer.Stop(); if (pointer != null && pointer.Released) pointer = null; }
                    Invalidate();
                }; }
            // The stamp is reset on restart so that the first tick measures only the time since
            // this move, not the time since the last animation ended.
            if (!pointerTimer.Enabled) { pointerStamp = Stopwatch.GetTimestamp(); pointerTimer.Start(); }
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e) { 
            base.OnMouseMove(e); 
            // Pointer trails follow the system menu-animation setting, so with that setting off,
            // mouse moves feed nothing.
            if (SystemInformation.IsMenuAnimationEnabled) FeedPointer(e.Location);
        }
        /// <summary>
        /// Releases the trail instead of dropping it. The timer is restarted, if needed, so the
        /// release can animate out until Advance reports it is finished.
        /// </summary>
        void ClearPointer() { pointerDemo = false; if (pointer != null) { pointer.Release(); if (pointerTimer != null && !pointerTimer.Enabled) { pointerStamp = Stopwatch.GetTimestamp(); pointerTimer.Start(); } } }
        /// <summary>
        /// Builds a fixed trail for a preview: 12 points moving from 30% to 68.5% of the width
        /// along a sine wave around 60% of the height (±24%), each followed by a 0.023 s step, then
        /// five 0.016 s steps to let it settle.
        /// </summary>
        public void DemoPointerFrame() { pointerDemo = true; pointer = PointerMotion.Create(Theme.Current); pointer.RowSurface = true; for (int i = 0; i < 12; i++) { pointer.TraceMove(new PointF(Width * (.3f + i * .035f), Height * (.6f + (float)Math.Sin(i * .48) * .24f))); pointer.Advance(.023f); } for (int i = 0; i < 5; i++) pointer.Advance(.016f); Invalidate(); }
        /// <summary>
        /// Renders the trail clipped to the band between the selection handle (plus 6·s) and 45·s
        /// from the right edge. The graphics state is saved and restored so the clip doesn't leak
        /// into later drawing.
        /// </summary>
        void DrawPointer(Graphics g, int w, int h, float s) {
            if (pointer == null || (!pointerDemo && !SystemInformation.IsMenuAnimationEnabled)) return;
            float left = Managing ? Theme.Scale(25, s) : 0, inset = left + 6 * s, right = w - 45 * s;
            // With s = 1 and no handle, inset is 6 and right is w − 45, so rows narrower than 59
            // px draw no trail.
            if (right <= inset + 8 * s) return;
            GraphicsState state = g.Save(); g.SetClip(new RectangleF(inset, 0, right - inset, h), CombineMode.Intersect); pointer.Render(g, w, h, s); g.Restore(state);
        }
        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            hot = true;
            sweep.Start();
            Invalidate();
            NotifyRoute();
        }
        /// <summary>
        /// Leaving also clears the pressed flag, so a drag that ends outside the row doesn't leave
        /// the pressed look behind. The sweep stops and the trail is released to fade.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; down = false; ClearPointer(); sweep.Stop(); Invalidate(); NotifyRoute(); }
        protected override void Dispose(bool d) {
            // DropArt returns this row's bytes to the shared budget and unlinks it from artLRU;
            // otherwise the static list would keep the disposed row alive. Both timers owned by
            // the row are stopped and disposed here.
            if (d) { DropArt(); MenuFactory = null; if (sweep != null) sweep.Dispose(); if (pointerTimer != null) { pointerTimer.Stop(); pointerTimer.Dispose(); } }
            base.Dispose(d);
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); NotifyRoute(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); NotifyRoute(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); down = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
        /// <summary>
        /// Removes the row from the LRU list and subtracts exactly the bytes Art added: the bitmap
        /// was created at w×h, so Width·Height·4 matches the earlier need. Calling it twice is
        /// harmless because both references are set to null.
        /// </summary>
        void DropArt() {
            if (artNode != null) { artLRU.Remove(artNode); artNode = null; }
            if (art != null) { artBytes -= (long)art.Width * art.Height * 4; art.Dispose(); art = null; }
        }
        /// <summary>
        /// Packs every visual state that changes the cached pixels into bits: hot 1, pressed 2,
        /// chosen 4, managing 8, focus cue 16. A hovered, selected row gives 5, and pressing it
        /// makes 7, which no longer matches the cached artFlags.
        /// </summary>
        int ArtFlags() { return (hot ? 1 : 0) | (down ? 2 : 0) | (Chosen ? 4 : 0) | (Managing ? 8 : 0) | (Focused && ShowFocusCues ? 16 : 0); }
        /// <summary>
        /// Returns a bitmap for the current size, scale, theme and state, rebuilding it if any key
        /// changed. It then moves the row to the front of artLRU, so only rows that haven't been
        /// drawn lately get evicted.
        /// </summary>
        Bitmap Art(int w, int h, float s) {
            int flags = ArtFlags();
            // Any key mismatch discards the old bitmap first, so its bytes are freed before the
            // budget check below.
            if (art != null && (artW != w || artH != h || artS != s || artTheme != Theme.Current || artFlags != flags)) DropArt();
            if (art == null) {
                // Evicts from the tail until the new bitmap fits. The loop stops once the list is
                // empty, so a single bitmap larger than ArtLimit is still created, leaving the
                // total above the limit.
                long need = (long)w * h * 4;
                while (artLRU.Count > 0 && artBytes + need > ArtLimit) artLRU.Last.Value.DropArt();
                // The format has no alpha channel, so every renderer below paints an opaque
                // background before anything else. AdaptiveInk also locks the bitmap in this same
                // format.
                Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppRgb);
                // If rendering throws, the half-drawn bitmap is disposed and the exception
                // propagates before any field or byte count changes, so the cache stays
                // consistent.
                try {
                    using (Graphics g = Graphics.FromImage(b)) {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // In the Masses theme the text is left out of the drawing whenever the
                        // structure panel has width or the section shows six or more rows. Only in
                        // the six-or-more case is it then stamped by DrawMassesText.
                        if (Theme.Current == MassesTheme) { int off = Managing ? Theme.Scale(25, s) : 0; bool deferText = MassesArtWidth(g, w, s, off) > 0 || (Parent is Section && ((Section)Parent).VisibleCount >= 6); DrawRecord(g, w, h, s, deferText); }
                        else if (Theme.Current == SurveyTheme) DrawRecord(g, w, h, s, true);
                        else DrawWuling(g, w, h, s, true);
                    }
                    // Text is stamped after the Graphics is disposed, so the vector drawing is
                    // finished before AdaptiveInk reads and rewrites the pixels through LockBits.
                    if (Theme.Current == MassesTheme) { if (Parent is Section && ((Section)Parent).VisibleCount >= 6) DrawMassesText(b, w, h, s); }
                    else DrawAtlasText(b, w, h, s, Theme.Current == SurveyTheme);
                } catch { b.Dispose(); throw; }
                // The key is recorded only after a successful render, and need is added to
                // artBytes here. This mirrors the subtraction in DropArt.
                art = b; artBytes += need; artW = w; artH = h; artS = s; artTheme = Theme.Current; artFlags = flags;
            }
            else if (artNode != null) artLRU.Remove(artNode);
            // A row that is already cached was unlinked in the branch above, so every row appears
            // in artLRU at most once.
            artNode = artLRU.AddFirst(this);
            return art;
        }
        /// <summary>
        /// Pre-renders the bitmap under the same condition OnPaint uses for the cached path, so a
        /// later paint is a plain blit. Rows of zero size are skipped because Bitmap can't have a
        /// zero dimension.
        /// </summary>
        public void WarmArt() { if (Width > 0 && Height > 0 && (Theme.Current != MassesTheme || (Parent is Section && ((Section)Parent).VisibleCount >= 6))) Art(Width, Height, ArtScale); }
        protected override void WndProc(ref Message m) {
            // The menu is built only when this message arrives and none is attached yet. Because
            // the result is assigned before base handling runs, base processing finds it and later
            // messages reuse it.
            if (m.Msg == 0x7B && ContextMenuStrip == null && MenuFactory != null) ContextMenuStrip = MenuFactory();
            base.WndProc(ref m);
        }
        /// <summary>
        /// Left empty on purpose: every OnPaint path covers the full client area, so erasing first
        /// would only add flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {}
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            int w = Width, h = Height; float s = ArtScale;
            // A zero-size control draws nothing; Art would otherwise try to allocate an empty
            // bitmap.
            if (w <= 0 || h <= 0) return;
            // Despite its name, this flag chooses the cached bitmap path. It is true for every
            // theme except Masses, and for Masses only when the parent Section shows six or more
            // rows; otherwise DrawRecord paints live with its text.
            bool deferText = Theme.Current != MassesTheme || (Parent is Section && ((Section)Parent).VisibleCount >= 6);
            if (deferText) g.DrawImageUnscaled(Art(w, h, s), 0, 0);
            else DrawRecord(g, w, h, s, false);
            // Masses-only hover underline, drawn live on top of the bitmap. Its length grows with
            // sweep.Value: at 0.5 with s = 1, no handle and w = 400, it runs from x = 6 to 6 +
            // 391·0.5 ≈ 201.5.
            if (Theme.Current == MassesTheme && IsRouteActive && hot && sweep.Active) {
                float left = (Managing ? Theme.Scale(25, s) : 0) + 6 * s;
                Theme.Rule(g, Theme.C("#168CCB"), 2 * s, left, h - 3 * s,
                    left + (w - left - 3 * s) * sweep.Value, h - 3 * s);
            }
            DrawPointer(g, w, h, s);
        }
        /// <summary>
        /// Paints the Wuling look: the terrain background, the numbered plate at the left, a folder
        /// tab with a glyph, and an arrow tab on the right. Name and path are drawn here only when
        /// deferText is false; otherwise DrawAtlasText stamps them into the bitmap later.
        /// </summary>
        void DrawWuling(Graphics g, int w, int h, float s, bool deferText=false) {
            g.Clear(down ? Theme.Line : (Chosen || hot ? Theme.Hover : Theme.Paper));
            int off = Managing ? Theme.Scale(25, s) : 0; float mid = h / 2f;
            bool active = IsRouteActive;
            Color green = Theme.C("#123F3B"), glade = Theme.C("#286A60"), sage = Theme.C("#759C8E"),
                  mintWash = Theme.C("#DCE8DB"), seed = Theme.C("#3E8C7D"), paper = Theme.Paper;
            // DrawTerrain paints the full background and the spanning folio artwork with palette
            // 0. Everything after it is drawn over that.
            DrawTerrain(g, w, h, s, off, false, active, Theme.Paper);
            // Selection checkbox inside the handle column. When chosen, the box is filled and a
            // white tick drawn from three points around mid.
            if (Managing) {
                int bs = Theme.Scale(16, s), by = (h - bs) / 2, bx = Theme.Scale(4, s);
                Theme.BoxLine(g, Chosen ? paper : green, 1.5f * s, bx, by, bs, bs);
                if (Chosen) { Theme.Rect(g, green, bx, by, bs, bs); Theme.BoxLine(g, paper, 1.2f * s, bx, by, bs, bs);
                    Theme.Stroke(g, paper, 2f * s, new PointF(bx + 3 * s, mid), new PointF(bx + 7 * s, mid + 4 * s), new PointF(bx + 14 * s, mid - 5 * s)); }
            }
            // The plate is 51·s wide and 40·s tall, centred on the row middle (starting 20·s above
            // it). Its lower right corner is cut by 6·s and it has a lighter inner face at the
            // right edge.
            float plateX = off + 5 * s, plateY = mid - 20 * s, slant = 40 * s;
            Theme.Face(g, green, new PointF(plateX, plateY), new PointF(plateX + 51 * s, plateY),
                new PointF(plateX + 51 * s, plateY + 28 * s),
                new PointF(plateX + 45 * s, plateY + slant),
                new PointF(plateX,          plateY + slant));
            Theme.Face(g, glade, new PointF(plateX + 42 * s, plateY), new PointF(plateX + 51 * s, plateY),
                new PointF(plateX + 51 * s, plateY + 28 * s),
                new PointF(plateX + 45 * s, plateY + slant),
                new PointF(plateX + 36 * s, plateY + slant),
                new PointF(plateX + 42 * s, plateY + 28 * s));
            Theme.Rect(g, active ? Theme.Lime : sage, plateX, plateY, 3 * s, slant);
            Theme.Rule(g, active ? Theme.Lime : sage, 1, off, mid, plateX, mid);
            // Two-digit formatting pads single digits, so 7 becomes "07". Numbers above 99 switch
            // from a 24 to a 15 design-size font so three digits fit the 41·s text box.
            using (Font num = Theme.Mono((Number > 99 ? 15 : 24) * s, true))
                Theme.Type(g, Number.ToString("00"), num, paper, plateX + 5 * s, plateY, 41 * s, slant, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The folder tab begins 66·s after the handle, and a short seed-coloured rule links it
            // to the plate at mid height.
            float tabX = off + 66 * s, tabY = mid - 20 * s, tabW = 53 * s;
            Theme.Face(g, mintWash, new PointF(tabX, tabY + 12 * s), new PointF(tabX + 6 * s, tabY),
                new PointF(tabX + tabW, tabY), new PointF(tabX + tabW, tabY + 40 * s),
                new PointF(tabX, tabY + 40 * s));
            Theme.Stroke(g, sage, 1, new PointF(tabX, tabY + 40 * s), new PointF(tabX, tabY + 12 * s),
                new PointF(tabX + 6 * s, tabY), new PointF(tabX + tabW, tabY));
            Theme.Rule(g, seed, 1, plateX + 51 * s, mid, tabX, mid);
            Theme.Rect(g, active ? Theme.Lime : seed, tabX - 5 * s, mid - 2 * s, 4 * s, 4 * s);
            float lx = tabX + 8 * s, ly = mid - 13 * s, lw = 35 * s, lh = 26 * s;
            Theme.Face(g, glade, new PointF(lx, ly), new PointF(lx + 12 * s, ly),
                new PointF(lx + 15 * s, ly + 6 * s), new PointF(lx + lw, ly + 6 * s),
                new PointF(lx + lw, ly + lh), new PointF(lx, ly + lh));
            Theme.Face(g, green, new PointF(lx + 2 * s, ly + 10 * s), new PointF(lx + lw + 5 * s, ly + 10 * s),
                new PointF(lx + lw + 5 * s, ly + lh - 8 * s), new PointF(lx + lw + 1 * s, ly + lh),
                new PointF(lx + 2 * s, ly + lh));
            Theme.Rule(g, paper, 1, lx + 6 * s, ly + 14 * s, lx + lw, ly + 14 * s);
            Theme.Rule(g, Theme.PaleLime, 1, lx + 6 * s, ly + lh - 5 * s, lx + 18 * s, ly + lh - 5 * s);
            Theme.Rule(g, sage, 1, tabX + 4 * s, tabY + 36 * s, tabX + tabW - 4 * s, tabY + 36 * s);
            Theme.Rule(g, sage, 1, off + 126 * s, mid - 20 * s, off + 126 * s, mid + 20 * s);
            // Text column starts 138·s after the handle and stops 58·s before the right edge,
            // keeping it clear of the arrow tab. The width is kept at least 1 so narrow rows still
            // form a valid rectangle.
            int tx = off + Theme.Scale(138, s);
            int tw = Math.Max(1, w - tx - Theme.Scale(58, s));
            // The name sits in a 29·s box ending 4·s above mid, and the path in a 22·s box
            // starting 3·s below mid. The name is cut with an end ellipsis, the path with a path
            // ellipsis that keeps the last segment.
            if (!deferText)
                using (Font nf = Theme.PX((DesignH >= 80 ? 22 : 20) * s, true))
                    Theme.Txt(g, Item.name, nf, Theme.Ink,
                        new Rectangle(tx, (int)(mid - 25 * s), tw, Theme.Scale(29, s)),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (!deferText)
                using (Font pf = Theme.PX((DesignH >= 80 ? 16f : 14.2f) * s, false))
                    Theme.Txt(g, Item.path, pf, Theme.C("#3E5750"),
                        new Rectangle(tx, (int)(mid + 3 * s), tw, Theme.Scale(22, s)),
                        TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
            // The arrow tab is hidden in management mode, where clicks select rows rather than
            // open them.
            if (!Managing) {
                float ax = w - 36f * s, ay = mid - 18f * s;
                float ax2 = 30 * s, ay2 = 36 * s;
                Theme.Face(g, active ? green : mintWash, new PointF(ax + 8 * s, ay), new PointF(ax + ax2, ay),
                    new PointF(ax + ax2, ay + ay2), new PointF(ax, ay + ay2), new PointF(ax, ay + 16 * s));
                Theme.Stroke(g, active ? Theme.Lime : sage, 1, new PointF(ax, ay + ay2), new PointF(ax, ay + 16 * s),
                    new PointF(ax + 8 * s, ay), new PointF(ax + ax2, ay));
                Theme.Rect(g, active ? Theme.Lime : glade, ax + ax2 - 3 * s, ay + ay2 - 10 * s, 3 * s, 10 * s);
                Theme.Stroke(g, active ? paper : green, 2f * s, new PointF(ax + 10 * s, mid - 7 * s), new PointF(ax + 17 * s, mid), new PointF(ax + 10 * s, mid + 7 * s));
            }
            Theme.Rule(g, Theme.Line, 1, off, h - 1, w - 1, h - 1);
            // Underline below the plate area only. It thickens to 2·s and turns lime when active.
            Theme.Rule(g, active ? Theme.Lime : sage, active ? 2 * s : 1, off + 5 * s, h - 3 * s, off + 118 * s, h - 3 * s);
            if (active) { Theme.Rect(g, Theme.Lime, 0, 0, 3 * s, h); Theme.Rule(g, green, 1, off + 5 * s, 1, w - 2 * s, 1); }
            // The focus rectangle is inset 2 px and drawn only when keyboard cues are on, matching
            // the focus bit in ArtFlags.
            if (Focused && ShowFocusCues) Theme.BoxLine(g, green, 2 * s, 2, 2, w - 5, h - 5);
        }
        /// <summary>
        /// Rows per spread for the eight spread positions; a cycle of eight spreads covers 34 rows.
        /// The three tables after it are indexed by the same position and vary size, colour depth
        /// and stroke weight.
        /// </summary>
        static readonly int[] SpreadRows = { 4,3,5,4,6,3,5,4 };
        static readonly float[] SpreadSize = { .92f,.72f,1.04f,.82f,1.16f,.66f,.98f,.78f };
        static readonly float[] SpreadDepth = { 1f,.53f,.8f,.66f,.91f,.44f,.73f,.59f };
        static readonly float[] SpreadWeight = { 1.48f,.94f,1.82f,1.16f,2.05f,.82f,1.64f,1.3f };
        /// <summary>
        /// Always 4+3+5+4+6+3+5+4 = 34.
        /// </summary>
        public static int CycleRows { get { return SpreadRows.Sum(); } }
        /// <summary>
        /// Row count of a spread position, taken modulo 8 so that pattern indices past 7 wrap.
        /// </summary>
        public static int SpreadLength(int pattern) { return SpreadRows[pattern % 8]; }
        public static int PatternIndex(int local) { int a, n; return SpreadAt(local, out a, out n); }
        /// <summary>
        /// Maps a row index to its spread position, the index of that spread's first row, and its
        /// length. For local 10: cycle 0, spreads 0 and 1 cover rows 0–6, so it returns 2 with
        /// first 7 and len 5. Local 40 falls in cycle 1 (first 34) and returns 1 with first 38 and
        /// len 3. Negative input is treated as 0.
        /// </summary>
        public static int SpreadAt(int local, out int first, out int len) {
            int i = Math.Max(0, local), cycle = i / CycleRows;
            first = cycle * CycleRows;
            // Walks the eight spreads of the current cycle, moving first past each one until the
            // row falls inside.
            for (int pos = 0; pos < 8; pos++) { len = SpreadRows[pos]; if (i < first + len) return pos; first += len; }
            len = SpreadRows[0]; return 0;
        }
        /// <summary>
        /// Linear blend of the RGB channels with full opacity; each channel is truncated, not
        /// rounded. t = 0 gives a and t = 1 gives b, while mixing black and white at 0.5 gives 127
        /// per channel.
        /// </summary>
        static Color Mix(Color a, Color b, float t) {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
        /// <summary>
        /// Rows 3, 7, 11, … (every fourth row, starting at index 3) carry a large inscription, but
        /// only in sections with at least four rows.
        /// </summary>
        public static bool InscriptionAt(int local, int count) { return count >= 4 && local >= 3 && (local + 1) % 4 == 0; }
        /// <summary>
        /// Draws one row's slice of an artwork that spans its whole spread. Shapes are laid out in
        /// spread coordinates, then translated up by the row's offset and clipped to the row, so
        /// adjacent rows join into one picture. Static, so it depends only on its arguments.
        /// </summary>
        public static void DrawFolioArt(Graphics g, float x, float right, float h, float s, int palette,
                                        int local, int count, string group, bool active) {
            // Too narrow an area (under 60·s) or a degenerate height draws nothing at all, not
            // even the paper fill.
            float w = right - x; if (w < 60 * s || h < 10) return;
            // span is how many rows of the spread actually exist, clamped to 1…len. A spread of 5
            // starting at row 7 in a 9-row section has span 2, so the artwork is laid out for two
            // rows instead of five.
            int first, len, pos = SpreadAt(local, out first, out len), span = Math.Max(1, Math.Min(len, count - first));
            // With local 10 in a spread starting at 7, y0 is 3·h, so this row shows the fourth
            // row-height band of a cell span·h tall.
            float innerStep = h, cell = span * h, y0 = (local - first) * h, weight = SpreadWeight[pos];
            // Palette 1 is what DrawTerrain passes for the survey theme, 0 for the other terrain,
            // and 2 comes from the Masses branch of DrawRecord. active picks a more saturated
            // paper.
            Color paperA = Theme.C(palette == 1 ? (active ? "#F5D8B4" : "#F2E8D2") : palette == 0 ? (active ? "#E0EDC9" : "#F0F3EB") : (active ? "#E1EAF6" : "#F5F6F5"));
            Color paperB = Theme.C(palette == 1 ? "#E5D5B7" : palette == 0 ? "#D6E5D8" : "#E0E9F0");
            Color bone = Theme.C(palette == 1 ? "#B8A181" : palette == 0 ? "#9BBEAB" : "#B7CFDF");
            Color ink = Theme.C(palette == 1 ? "#293332" : palette == 0 ? "#164D46" : "#192C65");
            Color ink2 = Theme.C(palette == 1 ? "#9D8568" : palette == 0 ? "#779C8A" : "#789DB8");
            Color signal = Theme.C(palette == 1 ? "#E89A61" : palette == 0 ? "#B8D975" : "#168CCB");
            // Clips to this row's rectangle (innerStep stays equal to the row height after h is
            // reassigned below), so nothing from the spread spills onto neighbouring rows.
            GraphicsState st = g.Save(); g.SetClip(new RectangleF(x, 0, w, innerStep), CombineMode.Intersect);
            Theme.Rect(g, paperA, x, 0, w, innerStep);
            // The structure column takes 43% of the width, at most 232·s, and is right-aligned;
            // separator is its left edge.
            float structW = Math.Min(w * 0.43f, 232 * s), separator = right - structW;
            Color structPaper = Theme.C(palette == 1 ? "#F2E8D2" : palette == 0 ? "#F0F3EB" : "#F5F6F5");
            // Spread depth pulls the drawing colours toward paperB. At depth 1 the ink mix is 0.86
            // of the way to ink; at 0.44 it is only about 0.49, so shallow spreads look fainter.
            ink = Mix(paperB, ink, 0.2f + SpreadDepth[pos] * 0.66f);
            bone = Mix(paperB, bone, 0.4f + SpreadDepth[pos] * 0.4f);
            ink2 = Mix(paperB, ink2, 0.65f + SpreadDepth[pos] * 0.35f);
            // The inscription is drawn in row coordinates, before the spread translation, so it
            // belongs to this row alone and is clipped to the field left of separator.
            if (InscriptionAt(local, count)) {
                // Rows 3, 7, 11, … give local/4 = 0, 1, 2, …, so successive inscriptions step
                // through the eight styles in order.
                int style = (local / 4) % 8;
                float[] left = { .29f, .65f, .14f, .48f, .72f, .23f, .52f, .36f };
                float[] size = { 1.88f, 1.35f, 2.1f, 1.5f, 1.72f, 2.35f, 1.42f, 1.95f };
                float[] y = { -.53f, .34f, -.2f, .56f, -.65f, .12f, -.37f, .44f };
                float[] trace = { .28f, .17f, .35f, .2f, .24f, .13f, .31f, .19f };
                // The text field starts at most 26·s in from x and ends at the structure column;
                // below 48·s wide it is skipped.
                float sx = x + Math.Min(w * .1f, 26 * s), sw = separator - sx;
                if (sw >= 48 * s) {
                    string label = DisplayArt.English(group);
                    // Even styles show the group's label; odd styles show a fixed word chosen by
                    // palette.
                    string[] alt = { label, palette == 2 ? "FOLIO" : palette == 1 ? "ATLAS" : "REGION", label,
                        palette == 2 ? "VERSE" : palette == 1 ? "TRACE" : "DISTRICT", label,
                        palette == 2 ? "CHAPTER" : palette == 1 ? "INDEX" : "CIVIC", label,
                        palette == 2 ? "CODA" : palette == 1 ? "ARCHIVE" : "SECTOR" };
                    // style % 3 picks the face: 1 uses the signal colour, 2 the ink, 0 the
                    // secondary ink.
                    Color face = (style % 3 == 1 ? signal : (style % 3 == 2 ? ink : ink2));
                    GraphicsState fieldState = g.Save(); g.SetClip(new RectangleF(sx, 0, sw, innerStep), CombineMode.Intersect);
                    // The type box is deliberately larger than the field (at least 180·s wide and
                    // 1.28 to 1.98 row heights tall) and is offset by the left and y tables, so
                    // only a cropped part of the letters shows.
                    float faceW = Math.Max(sw * size[style], 180 * s), faceH = innerStep * (1.28f + (style % 3) * .35f);
                    // Alpha comes from the trace table, so 0.28 gives 71 out of 255.
                    DisplayArt.Type(g, alt[style], palette, Color.FromArgb((int)(trace[style] * 255), face),
                                    new RectangleF(sx - sw * left[style], innerStep * y[style], faceW, faceH), 170 * s, false);
                    g.Restore(fieldState);
                }
            }
            // From here on, y is measured from the top of the spread: y0 shifts the row's band to
            // the origin, and h now holds the full cell height.
            GraphicsState fg = g.Save(); g.TranslateTransform(0, -y0); h = cell;
            float[] ox = { .91f,.36f,.72f,.94f,.48f,.26f,.88f,.58f };
            float[] oy = { .29f,.64f,.72f,.36f,.48f,.77f,.2f,.58f };
            float[] size4 = { .56f,.35f,.49f,.37f,.62f,.27f,.44f,.34f }, shift = { .62f,.22f,.4f,.18f,.5f,.1f,.36f,.26f };
            // Per-position offsets place the motif centre inside the structure column. stripHalf,
            // the motif half-size, is capped at 40% of the cell height. Position % 3 picks one of
            // three strip heights, and position % 2 picks the strip's left rule.
            float stripCx = separator + structW * ox[pos], stripCy = h * oy[pos],
                  stripHalf = Math.Min(structW * size4[pos], h * .4f),
                  stripLeft = separator + 8 * s,
                  stripRight = right - 7 * s,
                  stripW = Math.Min(structW * .18f, 30 * s),
                  stripTop = pos % 3 == 0 ? 0 : h * .17f,
                  stripBottom = h * (pos % 3 == 0 ? .64f : (pos % 3 == 1 ? .58f : .45f)),
                  stripRule = separator + structW * (pos % 2 == 0 ? .13f : .37f);
            // shift sets how far the strip paper moves from the column paper toward paperB, so
            // each position gets a slightly different tone.
            Color stripPaper = Mix(structPaper, paperB, shift[pos]);
            // The corner slant is capped at half the strip height, so the cut corner never crosses
            // the strip's bottom edge.
            float stripSlant = Math.Min(stripW, stripBottom / 2);
            Theme.Face(g, stripPaper, new PointF(stripRule + stripSlant, stripTop),
                new PointF(right, stripTop), new PointF(right, stripTop + stripBottom),
                new PointF(stripRule, stripTop + stripBottom),
                new PointF(stripRule, stripTop + stripSlant * 2));
            // Only spread positions 0, 4 and 6 outline the strip's slanted corner.
            if (pos == 0 || pos == 4 || pos == 6)
                Theme.Rule(g, Mix(structPaper, ink2, .45f), 1 * s, stripRule + stripSlant,
                    stripTop, stripRule, stripTop + stripSlant * 2);
            // Restricts the motif to the structure column, in spread coordinates. Combined with
            // the row clip, each row shows only its band of the motif.
            g.SetClip(new RectangleF(separator + 1, 0, structW - 1, h), CombineMode.Intersect);
            // Stroke widths and offsets in the motifs below scale by the spread weight, for
            // example ×2.05 at position 4. Lengths computed above keep the unweighted s.
            s *= weight; Color white = structPaper;
            // Each palette has eight motif variants, one per spread position; palette 0 uses block
            // and bar shapes.
            if (palette == 0) switch (pos) {
                case 0: Theme.Rect(g, ink, stripCx - stripHalf, stripCy - stripHalf * .7f, stripHalf*2, stripHalf*.58f);
                    Theme.Rect(g, bone, stripCx - stripHalf * .76f, stripCy + stripHalf * .1f, stripHalf * 1.52f, stripHalf*.58f);
                    Theme.Rule(g, ink, 1.5f*s, stripCx - stripHalf, stripCy + stripHalf * .81f, stripCx + stripHalf, stripCy + stripHalf * .81f); break;
                case 1: Theme.Rect(g, bone, stripCx - stripHalf * .78f, stripCy - stripHalf * 1.4f, stripHalf * 1.56f, stripHalf*2.8f);
                    Theme.Rect(g, ink, stripCx - stripHalf * .19f, stripCy - stripHalf * .78f, stripHalf * .38f, stripHalf * 1.5f);
                    Theme.Rect(g, white, stripLeft, stripCy - 3 * s, stripRight - stripLeft, 6 * s);
                    Theme.Rect(g, signal, stripCx - 3 * s, stripCy - 3 * s, 6 * s, 6 * s); break;
                case 2: Theme.BoxLine(g, ink, 1.6f*s, stripCx-stripHalf, stripCy-stripHalf*.65f, stripHalf*2, stripHalf*1.3f);
                    Theme.BoxLine(g, ink2, 1, stripCx-stripHalf*.6f, stripCy-stripHalf*.33f, stripHalf*1.2f, stripHalf*.66f);
                    Theme.Rect(g, ink, stripCx+stripHalf*.6f, stripCy-stripHalf*.65f, stripHalf*.4f, stripHalf*1.3f); break;
                // Three stepped bars, each shifted right and down and shortened, with the middle
                // one inked.
                case 3: for (int i=0;i<3;i++) { Theme.Rect(g, i==1?ink:bone, stripCx-stripHalf+i*stripHalf*.34f, stripCy-stripHalf*.64f+i*stripHalf*.42f,
                            stripHalf*(1.9f-i*.34f), stripHalf*.25f); } break;
                case 4: Theme.Rect(g, ink, stripCx-stripHalf*.78f, stripCy-stripHalf*.18f, stripHalf*1.8f, stripHalf*.36f);
                    Theme.Rect(g, bone, stripCx-stripHalf*.65f, stripCy+stripHalf*.18f, stripHalf*.2f, stripHalf*.7f);
                    Theme.Rect(g, bone, stripCx+stripHalf*.42f, stripCy+stripHalf*.18f, stripHalf*.2f, stripHalf*.7f);
                    Theme.Rule(g, signal, 2*s, stripLeft, stripCy - stripHalf*.22f, stripRight, stripCy - stripHalf*.22f);
                    break;
                // Two-by-two grid of tiles from i % 2 and i / 2; only the lower-left tile (i = 2)
                // is inked.
                case 5: for (int i=0;i<4;i++) { float fx = stripCx-stripHalf+(i%2)*stripHalf, fy = stripCy-stripHalf*.65f+(i/2)*stripHalf*.65f;
                    Theme.Rect(g, i==2?ink:bone, fx, fy, stripHalf*.81f, stripHalf*.49f); } break;
                case 6: Theme.Face(g, ink, new PointF(stripCx-stripHalf,stripCy), new PointF(stripCx-stripHalf*.72f,stripCy-stripHalf*.56f),
                                 new PointF(stripCx+stripHalf,stripCy-stripHalf*.56f), new PointF(stripCx+stripHalf,stripCy));
                        Theme.Rect(g, bone, stripCx-stripHalf*.6f, stripCy, stripHalf*1.2f, stripHalf*.55f);
                        Theme.Rule(g, ink, 1, stripCx-stripHalf*.6f, stripCy+stripHalf*.55f, stripCx+stripHalf*.6f, stripCy+stripHalf*.55f); break;
                case 7: Theme.Rect(g, bone, stripCx-stripHalf, stripCy-stripHalf, stripHalf*.5f, stripHalf*2);
                    Theme.Rect(g, bone, stripCx+stripHalf*.5f, stripCy-stripHalf*.6f, stripHalf*.5f, stripHalf*1.6f);
                    Theme.BoxLine(g, ink, 1.5f*s, stripCx-stripHalf*.48f, stripCy-stripHalf*.65f, stripHalf*.96f, stripHalf*1.3f);
                    Theme.Rule(g, signal, 2*s, stripCx-stripHalf*.48f, stripCy, stripCx+stripHalf*.48f, stripCy); break;
            } else if (palette == 1) switch (pos) {
                case 0: Theme.Arc(g, ink, 1.6f*s, stripCx-stripHalf, stripCy-stripHalf, stripHalf*2, 45, 245);
                    Theme.Arc(g, signal, 2*s, stripCx-stripHalf*.74f, stripCy-stripHalf*.74f, stripHalf*1.48f, 210, 95);
                    Theme.Rule(g, ink2, 1, stripLeft, stripCy+stripHalf*.42f, stripCx-stripHalf*.14f, stripCy+stripHalf*.42f); break;
                case 1: Theme.Stroke(g, ink, 1.6f*s, new PointF(stripCx-stripHalf,stripCy), new PointF(stripCx,stripCy-stripHalf),
                                     new PointF(stripCx+stripHalf,stripCy), new PointF(stripCx,stripCy+stripHalf),
                                     new PointF(stripCx-stripHalf,stripCy));
                        Theme.Rule(g, signal, 2*s, stripCx, stripCy-stripHalf, stripCx, stripCy+stripHalf); break;
                // Three concentric circles shrinking by 0.48·stripHalf in diameter per step, the
                // middle one in the signal colour.
                case 2: for (int i=0;i<3;i++) Theme.Arc(g, i==1?signal:ink, 1.4f*s, stripCx-stripHalf+i*stripHalf*.24f,
                            stripCy-stripHalf+i*stripHalf*.24f, stripHalf*2-i*stripHalf*.48f, 0, 360); break;
                case 3: Theme.BoxLine(g, ink, 1.4f*s, stripCx-stripHalf, stripCy-stripHalf*.65f, stripHalf*2, stripHalf*1.3f);
                        Theme.Rule(g, ink2, 1, stripCx-stripHalf, stripCy, stripCx+stripHalf, stripCy);
                        Theme.Rect(g, signal, stripCx-stripHalf*.14f, stripCy-stripHalf*.14f, stripHalf*.28f, stripHalf*.28f); break;
                case 4: Theme.Orbit(g, ink, 1.6f*s, stripCx, stripCy, stripHalf, stripHalf*.4f, -32);
                        Theme.Orbit(g, ink2, 1.2f*s, stripCx, stripCy, stripHalf, stripHalf*.4f, 32);
                        Theme.Diamond(g, signal, stripCx, stripCy, 4*s); break;
                case 5: Theme.Face(g, ink, new PointF(stripCx-stripHalf, stripCy-stripHalf*.55f),
                                new PointF(stripCx+stripHalf*.65f, stripCy-stripHalf*.55f),
                                new PointF(stripCx+stripHalf, stripCy+stripHalf*.15f),
                                new PointF(stripCx-stripHalf, stripCy+stripHalf*.15f));
                        Theme.Rule(g, signal, 2*s, stripCx-stripHalf, stripCy+stripHalf*.36f, stripCx+stripHalf, stripCy+stripHalf*.36f); break;
                // Five vertical rules spaced half a stripHalf apart; the middle one is thicker and
                // uses the signal colour.
                case 6: for (int i=0;i<5;i++) Theme.Rule(g, i==2?signal:ink, i==2?2*s:s, stripCx-stripHalf+i*stripHalf*.5f,
                                stripCy-stripHalf*.55f, stripCx-stripHalf+i*stripHalf*.5f, stripCy+stripHalf*.55f);
                        Theme.Rule(g, ink2, 1, stripLeft, stripCy, stripRight, stripCy); break;
                case 7: Theme.Arc(g, ink, 1.5f*s, stripCx-stripHalf, stripCy-stripHalf, stripHalf*2, 180, 180);
                        Theme.Arc(g, ink2, 1.5f*s, stripCx-stripHalf, stripCy-stripHalf, stripHalf*2, 0, 180);
                        Theme.Face(g, bone, new PointF(stripCx, stripCy-stripHalf), new PointF(stripCx+stripHalf, stripCy),
                                    new PointF(stripCx, stripCy));
                        Theme.Rule(g, signal, 2*s, stripCx-stripHalf, stripCy, stripCx+stripHalf, stripCy); break;
            } else switch (pos) {
                case 0: Theme.Arc(g, ink, 1.5f*s, stripCx-stripHalf, stripCy-stripHalf, stripHalf*2, 48, 252);
                        Theme.Face(g, Mix(paperB, ink, .73f), new PointF(stripCx-stripHalf*.26f, stripCy-stripHalf*.72f),
                                    new PointF(stripCx+stripHalf*.8f, stripCy+stripHalf*.15f),
                                    new PointF(stripCx-stripHalf*.26f, stripCy+stripHalf*.68f));
                        Theme.Rule(g, ink2, 1, stripLeft, stripCy+stripHalf*.48f, stripCx-stripHalf*.2f, stripCy+stripHalf*.48f); break;
                case 1: Theme.Arch(g, ink, 1.6f*s, stripCx-stripHalf*.65f, stripCy-stripHalf*.7f, stripHalf*1.3f, stripHalf*1.6f);
                        Theme.Arch(g, ink2, 1, stripCx-stripHalf*.45f, stripCy-stripHalf*.48f, stripHalf*.9f, stripHalf*1.38f);
                        Theme.Rule(g, signal, 1.8f*s, stripCx, stripCy-stripHalf*1.15f, stripCx, stripCy+stripHalf*.95f); break;
                case 2: Theme.Face(g, ink, new PointF(stripCx,stripCy-stripHalf), new PointF(stripCx+stripHalf,stripCy),
                                    new PointF(stripCx,stripCy+stripHalf), new PointF(stripCx-stripHalf,stripCy));
                        Theme.Face(g, white, new PointF(stripCx-stripHalf*.17f,stripCy-stripHalf*.5f),
                                    new PointF(stripCx+stripHalf*.42f,stripCy+stripHalf*.08f),
                                    new PointF(stripCx-stripHalf*.17f,stripCy+stripHalf*.66f),
                                    new PointF(stripCx-stripHalf*.75f,stripCy+stripHalf*.08f));
                        Theme.Rule(g, ink2, 1.1f*s, stripCx-stripHalf*.95f,stripCy-stripHalf*.62f,
                                    stripCx+stripHalf*.25f,stripCy-stripHalf*.62f); break;
                case 3: Theme.Arc(g, ink, 1.5f*s, stripCx-stripHalf*1.1f, stripCy-stripHalf, stripHalf*2, 0, 360);
                        Theme.Arc(g, ink2, 1.5f*s, stripCx-stripHalf*.45f, stripCy-stripHalf, stripHalf*2, 0, 360);
                        Theme.Diamond(g, signal, stripCx+stripHalf*.21f, stripCy, 3*s); break;
                // An eight-point star: each triangle reaches out to stripHalf along one of eight
                // 45° directions, with its base 0.35 rad either side at 42% of the radius. Ink and
                // bone alternate.
                case 4: for (int i=0;i<8;i++) { double angle = i*Math.PI/4;
                        Theme.Face(g, i%2==0?ink:bone, new PointF(stripCx+(float)Math.Cos(angle)*stripHalf, stripCy+(float)Math.Sin(angle)*stripHalf),
                            new PointF(stripCx+(float)Math.Cos(angle+.35)*stripHalf*.42f, stripCy+(float)Math.Sin(angle+.35)*stripHalf*.42f),
                            new PointF(stripCx+(float)Math.Cos(angle-.35)*stripHalf*.42f, stripCy+(float)Math.Sin(angle-.35)*stripHalf*.42f)); } break;
                case 5: Theme.BoxLine(g, ink, 1.4f*s, stripCx-stripHalf*.7f, stripCy-stripHalf*.7f, stripHalf*1.4f, stripHalf*1.4f);
                        Theme.Arc(g, ink2, 1.2f*s, stripCx-stripHalf, stripCy-stripHalf, stripHalf*2, 0, 360);
                        Theme.Rule(g, signal, 1.6f*s, stripLeft, stripCy, stripRight, stripCy); break;
                case 6: Theme.Face(g, ink, new PointF(stripCx-stripHalf, stripCy-stripHalf*.5f), new PointF(stripCx, stripCy-stripHalf*.5f),
                                    new PointF(stripCx+stripHalf*.5f, stripCy+stripHalf*.5f), new PointF(stripCx-stripHalf, stripCy+stripHalf*.5f));
                        Theme.Face(g, bone, new PointF(stripCx+stripHalf*.15f, stripCy-stripHalf*.5f), new PointF(stripCx+stripHalf, stripCy-stripHalf*.5f),
                            new PointF(stripCx+stripHalf, stripCy+stripHalf*.5f)); break;
                case 7: Theme.Arc(g, ink, 1.6f*s, stripCx-stripHalf, stripCy-stripHalf, stripHalf*2, 200, 140);
                        Theme.Arc(g, ink2, 1.6f*s, stripCx-stripHalf, stripCy-stripHalf, stripHalf*2, 20, 140);
                        Theme.Rule(g, ink2, 1, stripCx, stripCy-stripHalf*1.2f, stripCx, stripCy+stripHalf*.82f);
                        Theme.Diamond(g, signal, stripCx, stripCy, 4*s); break;
            }
            g.Restore(fg);
            g.Restore(st);
        }
        /// <summary>
        /// Draws the wide reading field left of the route column for DrawContinuation. y and hh are
        /// the route group's top and height relative to this row, so each row paints its own band
        /// of a shape that spans the group.
        /// </summary>
        void DrawReadingField(Graphics g, float x, float edge, int h, float s, float y, float hh, int palette,
                              bool active, string group, int band) {
            // Fields under 35·s wide are skipped.
            float fieldW = edge - x; if (fieldW < 35 * s) return;
            GraphicsState st = g.Save(); g.SetClip(new RectangleF(x, 0, fieldW, h), CombineMode.Intersect);
            Color paper = Theme.C(palette == 1 ? (active ? "#EECDA8" : "#E5D5B7")
                        : palette == 0 ? (active ? "#D3E4BD" : "#D6E5D8") : (active ? "#D2E2F0" : "#DAE8F0"));
            Color shadow = Theme.C(palette == 1 ? "#DBC9AA" : palette == 0 ? "#C3DACB" : "#CDDFEC");
            Color rule = Theme.C(palette == 1 ? "#C5AE8D" : palette == 0 ? "#ACCAAB" : "#B0C7DA");
            Color ink = Theme.C(palette == 1 ? "#A48A68" : palette == 0 ? "#779B88" : "#789DB8");
            // Reference heights inside the group: 18%, 50% and 82% of its height.
            float mid = y + hh * .5f, upper = y + hh * .18f, lower = y + hh * .82f;
            // depth sets the size of the stepped notches (at most 40·s); span and reach mark 10%
            // and 88% of the field width.
            float depth = Math.Min(fieldW * .17f, 40 * s), span = x + fieldW * .1f, reach = x + fieldW * .88f;
            if (palette == 0) {
                Theme.Face(g, paper, new PointF(x, y), new PointF(reach, y),
                    new PointF(reach, upper), new PointF(reach - depth, upper + 2 * depth),
                    new PointF(reach - depth, mid), new PointF(x, mid));
                Theme.Face(g, shadow, new PointF(x, mid), new PointF(span, mid),
                    new PointF(span + depth, mid + 2 * depth), new PointF(reach, mid + 2 * depth),
                    new PointF(reach, lower), new PointF(x, lower));
                Theme.Stroke(g, rule, 1.3f * s, new PointF(x, upper),
                    new PointF(reach - depth * 2, upper), new PointF(reach - depth, upper + 2 * depth),
                    new PointF(edge, upper + 2 * depth));
                Theme.Rule(g, rule, 1.1f * s, span, mid + 2 * depth, edge, mid + 2 * depth);
                Theme.Rule(g, rule, 1.1f * s, span, lower, edge, lower);
            } else if (palette == 1) {
                float radius = Math.Min(fieldW * .8f, hh * .4f), cx = x + fieldW * .69f;
                Theme.Face(g, paper, new PointF(x, y), new PointF(reach, y),
                    new PointF(reach - depth, upper + 2 * depth), new PointF(reach - depth, mid), new PointF(x, mid));
                using (SolidBrush b = new SolidBrush(Color.FromArgb(100, shadow))) g.FillEllipse(b, cx - radius, mid - radius, 2 * radius, 2 * radius);
                Theme.Arc(g, rule, 1.25f * s, cx - radius, mid - radius, 2 * radius, 0, 360);
                Theme.Arc(g, rule, 1f * s, cx - radius * .78f, mid - radius * .78f, radius * 1.56f, 0, 360);
                Theme.Rule(g, rule, 1.2f * s, x, mid, edge, mid);
            } else {
                float radius = Math.Min(fieldW * .42f, hh * .31f), cx = x + fieldW * .65f, top = upper;
                Theme.Face(g, paper, new PointF(x, y), new PointF(reach, y), new PointF(reach, mid),
                    new PointF(reach - depth, mid + 2 * depth), new PointF(x, mid + 2 * depth));
                Theme.Face(g, shadow, new PointF(x, lower), new PointF(cx - radius, lower),
                    new PointF(cx - radius, y + hh), new PointF(x, y + hh));
                Theme.Arch(g, rule, 1.3f * s, cx - radius, top, 2 * radius, Math.Min(hh * .59f, 3 * radius));
                Theme.Arch(g, rule, 1f * s, cx - radius + 9 * s, top + 9 * s, Math.Max(1, 2 * radius - 18 * s),
                    Math.Max(1, Math.Min(hh * .59f, 3 * radius) - 9 * s));
                Theme.Rule(g, rule, 1 * s, cx, top, cx, y + hh);
            }
            // The group label appears only on groups at least three rows tall with a field of
            // 110·s or more. Smaller fields would crop it beyond recognition.
            if (hh >= 3 * h && fieldW >= 110 * s && !string.IsNullOrEmpty(group)) {
                // One group name gets a fixed label instead of going through DisplayArt.English.
                string label = group == "其他" ? "MISCELLANEA" : DisplayArt.English(group);
                float textW = Math.Min(155 * s, hh * .3f);
                // The label is centred at 72% of the group height on even bands and 30% on odd
                // bands, so consecutive groups alternate. textW serves as the text box height
                // here.
                float textY = y + hh * (band % 2 == 0 ? .72f : .3f) - textW / 2;
                DisplayArt.Type(g, label, palette, Color.FromArgb(palette == 2 ? 80 : (palette == 1 ? 96 : 92), ink),
                                new RectangleF(x + 9 * s, textY, fieldW - 18 * s, textW), 145 * s, false);
            }
            g.Restore(st);
        }
        /// <summary>
        /// Draws this row's slice of a route diagram that joins the rows of a route group. The
        /// section's visible rows are split into groups of about twelve, and each row draws a lane
        /// line from its own lane at the top to the next row's lane at the bottom, so the lines
        /// meet across row edges.
        /// </summary>
        void DrawContinuation(Graphics g, int h, float s, float x, float right, int start, int palette, bool active) {
            Section sec = Parent as Section; if (sec == null) return;
            // visible is at least 1, so the division and the arc sweep below are never by zero.
            int visible = Math.Max(1, sec.VisibleCount), folio = FolioLocal;
            float w = right - x;
            if (w < 60 * s) return;
            float structW = Math.Min(w * .48f, 250 * s), baseX = right - structW, spine = right - 8 * s;
            Color paper = Theme.C(palette == 1 ? (active ? "#F6DABB" : "#F3EAD7")
                        : palette == 0 ? (active ? "#DFEDCF" : "#F3F5EC") : (active ? "#E1EAF6" : "#F5F6F5"));
            Color shadow = Theme.C(palette == 1 ? "#E4D6BC" : palette == 0 ? "#DCE9DF" : "#E0E9F0");
            Color ink = Theme.C(palette == 1 ? "#A99A84" : palette == 0 ? "#9DBEAE" : "#A7C6DB");
            Color bone = Theme.C(palette == 1 ? "#202B2B" : palette == 0 ? "#164B42" : "#192D63");
            Color void_ = Theme.C(palette == 1 ? "#172120" : palette == 0 ? "#103B35" : "#16234C");
            Color route = Theme.C(palette == 1 ? "#E89A61" : palette == 0 ? "#C4DB82" : "#168CCB");
            Color graph = Theme.C(palette == 1 ? "#9F8B70" : palette == 0 ? "#6F978A" : "#739BB7");
            // One route per twelve rows, rounded up: 25 rows give (25 + 11) / 12 = 3.
            int routeCount = Math.Max(1, (visible + 11) / 12);
            // Rows are shared out as evenly as possible: the first rowRemainder routes get one
            // extra row, and firstRow is where the shorter routes begin. For 25 rows: rowBase 8,
            // remainder 1, firstRow 9.
            int rowBase = visible / routeCount, rowRemainder = visible % routeCount, firstRow = (rowBase + 1) * rowRemainder;
            // For 25 rows, folio 5 lands in route 0 (rows 0–8). Folio 12 lands in route 1 + (12 −
            // 9) / 8 = 1, which starts at 9 and has 8 rows, ending at 16.
            int routeIndex = folio < firstRow ? folio / (rowBase + 1) : rowRemainder + (folio - firstRow) / Math.Max(1, rowBase);
            int routeStart = routeIndex * rowBase + Math.Min(routeIndex, rowRemainder);
            int routeLength = rowBase + (routeIndex < rowRemainder ? 1 : 0);
            int routeEnd = routeStart + routeLength - 1;
            // scroll places the top of the route group relative to this row. For folio 12 in a
            // group starting at 9 it is −3·h, so shapes sized to groupH line up across the group's
            // rows.
            float scroll = -(folio - routeStart) * h, groupH = routeLength * h;
            // Picks a lane x for any row index from a 17-step cycle offset by the section motif.
            // With motif 1 and index 4: (4 + 2) % 17 = 6 gives drift 0.7, so the lane sits at 0.12
            // + 0.294 = 0.414 of the column width.
            Func<int, float> laneFor = index => {
                int visibleIndex = Math.Max(0, Math.Min(visible, index));
                int motif = (visibleIndex + sec.Motif * 2) % 17;
                float drift = motif < 3 ? .25f : (motif < 7 ? .7f : (motif < 11 ? .42f : (motif < 15 ? .92f : .55f)));
                return baseX + structW * (.12f + drift * .42f);
            };
            float lane = laneFor(folio);
            // The jog between lanes is at 45°: it drops and shifts by the same targetY, capped at
            // half a row. path centres the jog vertically; equal lanes give targetY 0 and a
            // straight line.
            float next = laneFor(folio + 1), targetY = Math.Min(h / 2f, Math.Abs(next - lane)),
                  targetX = lane + Math.Sign(next - lane) * targetY,
                  path = (h - targetY * 2) / 2f;
            // The line starts at this row's lane at the top and ends at the next row's lane at the
            // bottom. Since the next row computes its own start the same way, the segments join at
            // the row edge.
            PointF[] routePoints = { new PointF(lane, 0), new PointF(lane, path),
                new PointF(targetX, path + targetY * 2), new PointF(next, path + targetY * 2), new PointF(next, h) };
            GraphicsState st = g.Save(); g.SetClip(new RectangleF(x, 0, w, h), CombineMode.Intersect);
            Theme.Rect(g, paper, x, 0, w, h);
            DrawReadingField(g, x, baseX, h, s, scroll, groupH, palette, active, sec.Group, routeIndex);
            // Closing the route points along the right edge fills everything right of the route
            // line.
            List<PointF> into = new List<PointF>(routePoints);
            into.Add(new PointF(right, h)); into.Add(new PointF(right, 0));
            Theme.Rect(g, shadow, baseX, 0, structW, h);
            Theme.Face(g, palette == 2 ? ink : bone, into.ToArray());
            Theme.Stroke(g, palette == 2 ? bone : graph, 1.2f * s, routePoints);
            Theme.Rule(g, palette == 2 ? graph : Color.FromArgb(110, shadow), 1f, spine, 0, spine, h);
            // The route mark sits at 34% of the group height on even routes and 64% on odd ones.
            // Its radius is capped at 21% of the group height.
            float markY = scroll + groupH * (routeIndex % 2 == 0 ? .34f : .64f), markX = baseX + structW * .64f,
                  markR = Math.Min(structW * .46f, groupH * .21f);
            Color trace = palette == 2 ? bone : Color.FromArgb(170, shadow);
            if (palette == 0) {
                float notchX = baseX - structW * .1f, notchY = markY - markR * .64f, notchEnd = right - 16 * s;
                Theme.Face(g, ink, new PointF(notchX + markR * .23f, notchY), new PointF(notchEnd, notchY),
                    new PointF(notchEnd, notchY + markR * .23f), new PointF(notchX + markR * .23f, notchY + markR * .23f),
                    new PointF(notchX, notchY + markR * .68f), new PointF(notchX, notchY + markR * .45f));
                Theme.Rule(g, trace, 1.6f * s, notchX + markR * .32f, notchY + markR * .36f, notchEnd, notchY + markR * .36f);
                Theme.Face(g, shadow, new PointF(notchX + markR * .08f, notchY + markR * .35f), new PointF(notchX + markR * .7f, notchY + markR * .35f),
                    new PointF(notchX + markR * .52f, notchY + markR * .71f), new PointF(notchX + markR * .08f, notchY + markR * .71f));
                Theme.BoxLine(g, trace, 1.2f * s, markX - markR * .47f, markY + markR * .02f, markR * .95f, markR * .75f);
                Theme.Rule(g, trace, 1.2f * s, markX + markR * .48f, markY + markR * .77f, right - 8 * s, markY + markR * .77f);
            } else if (palette == 1) {
                Theme.Arc(g, trace, 1.4f * s, markX - markR, markY - markR, 2 * markR, 0, 360);
                Theme.Arc(g, trace, 1.1f * s, markX - markR * .72f, markY - markR * .72f, markR * 1.44f, 0, 360);
                // Arc proportional to the route's share of the section: a 10-row route in a 30-row
                // section sweeps 120° from the top.
                Theme.Arc(g, route, 2 * s, markX - markR, markY - markR, markR * 2, -90, 360f * routeLength / visible);
                Theme.Stroke(g, trace, 1.2f * s, new PointF(markX - markR, markY + markR * .5f), new PointF(markX, markY),
                    new PointF(markX + markR, markY - markR * .5f));
                Theme.Rule(g, graph, 1, markX, markY - markR - 10 * s, markX, markY + markR + 10 * s);
            } else {
                float disc = markR * .98f;
                using (SolidBrush b = new SolidBrush(shadow)) g.FillEllipse(b, markX - disc, markY - disc, 2 * disc, 2 * disc);
                Theme.Face(g, bone, new PointF(markX, markY - disc), new PointF(markX + disc, markY), new PointF(markX, markY + disc));
                Theme.Arc(g, bone, 1.4f * s, markX - disc, markY - disc, 2 * disc, 0, 360);
                Theme.Arc(g, graph, 1.1f * s, markX - disc * .72f, markY - disc * .72f, disc * 1.44f, 0, 360);
                Theme.Rule(g, trace, 1, markX - disc - 10 * s, markY, markX + disc + 10 * s, markY);
                Theme.Rule(g, trace, 1, markX, markY - disc, markX, markY + disc);
            }
            // With one route the stub shows the total row count; otherwise it shows the route's
            // last row number, 1-based. For 30 rows, route 1 (rows 10–19) shows "20".
            string ordinal = (routeCount == 1 ? visible : (routeStart + routeLength)).ToString("00");
            float ordinalY = scroll + groupH * (routeIndex % 2 == 0 ? .77f : .23f);
            float stubW = Math.Min(structW * .66f, 135 * s);
            // Ordinal height is the smallest of 82·s, 18% of the group height, and what the stub
            // width allows per character. With s = 1, h = 52, a 10-row group and a 135 px stub,
            // "20" gets min(82, 93.6, 105.5) = 82.
            float oh = Math.Min(82 * s, Math.Min(groupH * .18f, stubW / (ordinal.Length * .64f)));
            if (oh > 19 * s && stubW > 48 * s) {
                float stubH = oh + 25 * s, stubX = right - stubW,
                      stubY = ordinalY - stubH / 2, stubSlant = Math.Min(12 * s, stubH / 2);
                Color stubPaper = palette == 2 ? bone : void_;
                Theme.Face(g, stubPaper, new PointF(stubX + stubSlant, stubY), new PointF(right, stubY),
                    new PointF(right, stubY + stubH), new PointF(stubX, stubY + stubH),
                    new PointF(stubX, stubY + stubSlant * 2));
                Theme.Rule(g, route, 2 * s, stubX + stubSlant, stubY, right - 8 * s, stubY);
                using (Font fo = palette == 2 ? new Font("Noto Serif SC SemiBold", oh, FontStyle.Regular, GraphicsUnit.Pixel)
                                              : new Font("Cascadia Mono SemiBold", oh, FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush ko = new SolidBrush(palette == 2 ? Theme.C("#F5F6F5") : Theme.C("#F3EAD7")))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center,
                                    FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
                    g.DrawString(ordinal, fo, ko, new PointF(right - 8 * s, ordinalY + 7 * s), sf);
                Color stubSub = palette == 1 ? Theme.C("#F3EAD7") : palette == 0 ? Theme.C("#DCE9DF") : Theme.C("#DDE9F5");
                DisplayArt.Type(g, DisplayArt.English(sec.Group), palette, stubSub,
                    new RectangleF(stubX + 10 * s, stubY + 3 * s, stubW - 17 * s, 16 * s), 18 * s, true);
            }
            // Only the last row of a route prints the number range, bottom right.
            if (folio == routeEnd) {
                // Assumes the rows of a route carry consecutive Numbers ending at this one: Number
                // 20 with a 10-row route prints "11–20".
                string range = (Number - routeLength + 1).ToString("00") + "–" + Number.ToString("00");
                float rw = Math.Min(structW * .84f, 95 * s);
                Theme.Rect(g, void_, right - rw, h - 17 * s, rw, 15 * s);
                using (Font to = Theme.Mono(Math.Min(11 * s, rw / (range.Length * .67f)), false))
                    Theme.Type(g, range, to, Color.White, right - rw + 2*s,
                                h - 17*s, rw - 5*s, 15*s, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                Theme.Rule(g, route, 2 * s, right - rw, h - 1, right, h - 1);
            }
            // The first row of the section gets a short rule at the top of the structure column.
            if (folio == 0)
                Theme.Rule(g, route, 2*s, baseX, 2*s, baseX + Math.Min(35*s, structW*.3f), 2*s);
            // Active rows get a 2·s rule at the top and bottom across the whole continuation area.
            if (active) { Theme.Rule(g, route, 2*s, x, 1, right, 1); Theme.Rule(g, route, 2*s, x, h-2, right, h-2); }
            g.Restore(st);
        }
        /// <summary>
        /// Like DrawContinuation, but for the band that Section.TailBand reports for this folio.
        /// first is the band's first folio, count its row count, and band varies the
        /// motif. Rows before start draw nothing here.
        /// </summary>
        void DrawShortContinuation(Graphics g, int h, float s, float x, float right, int start, int palette, bool active) {
            Section sec = Parent as Section;
            // Rows before start draw nothing from this method, so the caller's background shows
            // there.
            if (sec == null || FolioLocal < start) return;
            // TailBand supplies the band this folio falls in; scroll and groupH below are derived
            // from it the same way as in DrawContinuation.
            int first, count, band; Section.TailBand(FolioLocal, sec.VisibleCount, start, out first, out count, out band);
            float w = right - x; if (w < 75 * s) return;
            // mid is the band's vertical centre relative to this row, so a motif centred there is
            // split across the band's rows.
            float scroll = -(FolioLocal - first) * h, groupH = count * h, bottom = scroll + groupH, mid = scroll + groupH * .5f;
            float structW = Math.Min(w * .47f, 210 * s), baseX = right - structW;
            // The slant of the corner cut is capped at half the band height, 38·s, and 28% of the
            // structure width.
            float slant = Math.Min(groupH * .5f, Math.Min(38 * s, structW * .28f));
            Color paper = Theme.C(palette == 1 ? (active ? "#F5D8B4" : "#F2E8D2")
                        : (palette == 0 ? (active ? "#E1EDC9" : "#F0F3EB") : (active ? "#DFEAF3" : "#F7F8F7")));
            Color shadow = Theme.C(palette == 1 ? "#E5D5B7" : palette == 0 ? "#D8E7DE" : "#E4ECF2");
            Color ink = Theme.C(palette == 1 ? "#B6A18A" : palette == 0 ? "#A9C9B8" : "#B7CFDF");
            Color bone = Theme.C(palette == 1 ? "#293332" : palette == 0 ? "#164D46" : "#192C65");
            Color route = Theme.C(palette == 1 ? "#8C7861" : palette == 0 ? "#709889" : "#819FB9");
            Color signal = Theme.C(palette == 1 ? "#E89A61" : palette == 0 ? "#C4DB82" : "#168CCB");
            GraphicsState st = g.Save(); g.SetClip(new RectangleF(x, 0, w, h), CombineMode.Intersect);
            Theme.Rect(g, paper, x, 0, w, h);
            Theme.Face(g, shadow, new PointF(baseX + slant, scroll), new PointF(right, scroll),
                new PointF(right, bottom), new PointF(baseX, bottom),
                new PointF(baseX, scroll + slant * 2));
            Theme.Rule(g, route, 1, baseX + slant, scroll, baseX, scroll + slant * 2);
            Theme.Rule(g, route, 1, baseX, scroll + slant * 2, baseX, bottom);
            // The four variants cycle with the section motif and the band, so neighbouring
            // bands differ.
            int variant = (sec.Motif + band + 1) % 4;
            // Motif radius is capped by both the column width and the band height, so one-row
            // bands get small marks.
            float cx = baseX + structW * .56f, r = Math.Min(structW * .38f, groupH * .38f);
            if (palette == 0) {
                if (variant == 0) {
                    Theme.Rect(g, ink, baseX + structW * .42f, scroll, structW * .58f, groupH);
                    float bandY = mid - r * .35f;
                    Theme.Face(g, bone, new PointF(baseX + structW * .17f, bandY), new PointF(right, bandY),
                                new PointF(right, bandY + r * .32f), new PointF(baseX + structW * .17f, bandY + r * .32f));
                    Theme.Rule(g, route, 1, baseX + structW * .24f, bandY + r * .52f, right, bandY + r * .52f);
                } else if (variant == 1) {
                    Theme.Face(g, bone, new PointF(right - structW * .3f, scroll), new PointF(right, scroll),
                                new PointF(right, bottom), new PointF(right - structW * .3f, bottom),
                                new PointF(right - structW * .3f, mid + slant), new PointF(right - structW * .55f, mid),
                                new PointF(right - structW * .3f, mid - slant));
                    Theme.Stroke(g, ink, 1.5f * s, new PointF(right - structW * .22f, scroll),
                                new PointF(right - structW * .22f, mid - slant), new PointF(right - structW * .47f, mid),
                                new PointF(right - structW * .22f, mid + slant), new PointF(right - structW * .22f, bottom));
                } else if (variant == 2) {
                    Theme.Rect(g, ink, baseX + structW * .24f, mid - r * .65f, structW * .76f, r * 1.3f);
                    Theme.BoxLine(g, bone, 1.3f * s, baseX + structW * .33f, mid - r * .43f, structW * .51f, r * .86f);
                    Theme.Rect(g, bone, baseX + structW * .78f, scroll, structW * .22f, groupH);
                } else {
                    Theme.Face(g, ink, new PointF(baseX + structW * .24f, scroll), new PointF(right, scroll),
                                new PointF(right, bottom), new PointF(baseX + structW * .6f, bottom),
                                new PointF(baseX + structW * .6f, mid), new PointF(baseX + structW * .24f, mid));
                    Theme.Stroke(g, bone, 1.4f * s, new PointF(baseX + structW * .42f, scroll), new PointF(baseX + structW * .42f, mid),
                               new PointF(baseX + structW * .74f, mid), new PointF(baseX + structW * .74f, bottom));
                    Theme.Rect(g, bone, right - structW * .14f, scroll, structW * .14f, groupH);
                }
            } else if (palette == 1) {
                Theme.Rect(g, bone, baseX + structW * .42f, scroll, structW * .58f, groupH);
                if (variant == 0 || variant == 2) {
                    Theme.Arc(g, ink, 1.4f * s, cx - r, mid - r, 2 * r, 0, 360);
                    Theme.Arc(g, signal, 1.8f * s, cx - r, mid - r, 2 * r, 195, variant == 0 ? 105 : 155);
                    Theme.Rule(g, route, 1, cx - r, mid, right, mid);
                    if (variant == 2) Theme.Face(g, ink, new PointF(cx, mid - r), new PointF(cx + r, mid), new PointF(cx, mid + r));
                } else {
                    float half = r * .73f;
                    Theme.Stroke(g, ink, 1.3f * s, new PointF(cx - half, mid), new PointF(cx, mid - half), new PointF(cx + half, mid),
                        new PointF(cx, mid + half), new PointF(cx - half, mid));
                    if (variant == 1) Theme.Arc(g, ink, 1, cx - r, mid - r, 2 * r, 0, 360);
                    else Theme.Rule(g, signal, 1.5f * s, cx, mid - half, cx, mid + half);
                }
            }
            else switch (variant) {
                    case 0: Theme.Arc(g, route, 1.4f * s, cx - r, mid - r, 2 * r, 0, 360);
                            Theme.Face(g, ink, new PointF(cx, mid - r), new PointF(cx + r, mid), new PointF(cx, mid + r));
                            Theme.Rule(g, bone, 1, cx, scroll, cx, bottom); break;
                    case 1: Theme.Rect(g, ink, baseX + structW * .64f, scroll, structW * .36f, groupH);
                            float cr = Math.Min(r, groupH * .36f);
                            Theme.Arch(g, bone, 1.5f * s, cx - cr, mid - cr, 2 * cr, 2 * cr);
                            Theme.Rule(g, route, 1, cx - cr, mid + cr, cx - cr, bottom); break;
                    case 2: Theme.Face(g, ink, new PointF(cx, mid - r), new PointF(cx + r, mid), new PointF(cx, mid + r), new PointF(cx - r, mid));
                            Theme.Face(g, bone, new PointF(cx, mid - r), new PointF(cx + r, mid), new PointF(cx, mid));
                            Theme.Arc(g, route, 1, cx - r, mid - r, 2 * r, 0, 360); break;
                    case 3: using (SolidBrush ob = new SolidBrush(ink)) g.FillEllipse(ob, cx - r, mid - r, 2 * r, 2 * r);
                            Theme.Arc(g, bone, 1.5f * s, cx - r, mid - r, 2 * r, 180, 180);
                            Theme.Rule(g, bone, 1, cx - r, mid, right, mid); break;
                }
            // The chapter label is drawn only on bands of at least two rows with a column of 90·s
            // or more, near the band's top.
            if (groupH >= 2 * h && structW >= 90 * s) {
                float chapH = Math.Min(26 * s, groupH * .23f), chapW = structW - 16 * s, chapY = scroll + Math.Min(12 * s, groupH * .08f);
                Theme.Rect(g, palette == 1 ? bone : paper, baseX + 8 * s, chapY, chapW, chapH);
                DisplayArt.Type(g, DisplayArt.English(sec.Group), palette, palette == 1 ? paper : bone,
                                new RectangleF(baseX + 12 * s, chapY, chapW - 8 * s, chapH), 24 * s, true);
                Theme.Rule(g, signal, 1.3f * s, baseX + 8 * s, chapY + chapH, baseX + 8 * s + chapW, chapY + chapH);
            }
            // Only the band's last row prints the number range, using the same consecutive-Number
            // assumption as DrawContinuation.
            if (FolioLocal == first + count - 1) {
                string range = (Number - count + 1).ToString("00") + "–" + Number.ToString("00");
                // Font size follows the column width but is clamped between 9·s and 16·s. "07–11"
                // in a 210·s column gives 210·s / 3.5 = 60·s, clamped to 16·s.
                float fontSize = Math.Min(16 * s, Math.Max(9 * s, structW / (range.Length * .7f)));
                Color tint = palette == 1 ? Theme.C("#F2E8D2") : bone;
                float rw = Math.Min(structW * .83f, 86 * s);
                Theme.Rect(g, palette == 1 ? bone : paper, right - rw - 3 * s, h - 18 * s, rw, 15 * s);
                using (Font to = Theme.Mono(fontSize, false))
                    Theme.Type(g, range, to, tint, right - rw - 3 * s,
                                h - 18 * s, rw, 15 * s, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                Theme.Rule(g, signal, 2 * s, baseX, h - 2 * s, right, h - 2 * s);
            }
            g.Restore(st);
        }
        /// <summary>
        /// Paints the terrain background shared by the survey look (survey true, palette 1) and the
        /// Wuling look (palette 0): paper fill, spanning folio artwork, management handle, and a
        /// dark end cap with an accent bar.
        /// </summary>
        void DrawTerrain(Graphics g, int w, int h, float s, int off, bool survey, bool active, Color face) {
            Section terrainSection = Parent as Section;
            // Folio artwork runs from just past the plate area (113·s or 131·s after the handle)
            // to 43·s before the right edge, leaving room for the end cap.
            float artLeft = off + (survey ? 113f : 131f) * s, artRight = w - 43 * s;
            Color sp = Theme.C(survey ? (active?"#F5D8B4":"#F2E8D2") : (active?"#E0EDC9":"#F0F2E8")),
                  bd = Theme.C(survey ? "#DCC8A5" : "#C5DDD0"),
                  ink = Theme.C(survey ? "#293332" : "#164D46"), void_ = Theme.C(survey ? "#172120" : "#113C36");
            Color signal = Theme.C(survey ? "#E89A61" : "#C4DB82"), card = Theme.C(survey ? "#52605A" : "#3C7165");
            // Pressed rows get a darker paper, overriding the active shade.
            if (down) sp = Theme.C(survey ? "#E7C6A4" : "#CBDDC0");
            g.Clear(sp);
            // The folio artwork appears only for rows inside a Section, because the spread layout
            // needs the section's row count and group.
            if (terrainSection != null) DrawFolioArt(g, artLeft, artRight, h, s, survey ? 1 : 0, FolioLocal,
                                                    terrainSection.VisibleCount, terrainSection.Group, active);
            // In management mode the handle column is painted over the artwork; chosen rows get
            // the ink fill and a signal bar.
            if (Managing) {
                Theme.Rect(g, Chosen ? ink : bd, 0, 0, off, h);
                Theme.Rule(g, card, 1, off - 1, 0, off - 1, h);
                if (Chosen) Theme.Rect(g, signal, 0, 0, 3 * s, h);
            }
            // The Wuling look gets a tinted band, at most 128·s wide, behind the plate and tab,
            // with a rule at its right edge.
            if (!survey) {
                Color prefix = Theme.C(active ? "#BCD9B3" : "#D9E7DE");
                Theme.Rect(g, prefix, off, 0, Math.Min(w - off, 128 * s), h);
                Theme.Rule(g, Theme.C("#9FBDB0"), 1, off + 128 * s, 0, off + 128 * s, h);
            }
            // With a positive artRight, the area right of it is painted as a dark cap and a 3·s
            // accent bar is drawn at the right edge.
            if (artRight > 0) {
                Theme.Rect(g, void_, artRight, 0, w - artRight, h);
                Theme.Rect(g, active ? signal : card, w - 3 * s, 0, 3 * s, h);
            }
        }
        /// <summary>
        /// Returns tw unchanged; none of the other arguments affect the result.
        /// </summary>
        int ContinuationPathWidth(int tw, int w, float s, int off, int start, int palette, bool title = false) { return tw; }
        /// <summary>
        /// Stamps the name and path into the cached bitmap with AdaptiveInk, using palette 1 for
        /// the survey look and 0 otherwise. The path passes metadata true, which picks softer dark
        /// tones on light backgrounds.
        /// </summary>
        void DrawAtlasText(Bitmap canvas, int w, int h, float s, bool survey) {
            int off = Managing ? Theme.Scale(25, s) : 0, tx = off + Theme.Scale(survey ? 120 : 138, s);
            int tw = Math.Max(1, w - tx - Theme.Scale(survey ? 48 : 58, s));
            float mid = h / 2f;
            TextFormatFlags flags = TextFormatFlags.VerticalCenter;
            // Name fonts: 23 when DesignH is 80 or more, otherwise 20 (survey) or 21.
            using (Font nf = Theme.PX((DesignH >= 80 ? 23 : (survey ? 20 : 21)) * s, true))
                AdaptiveInk(canvas, Item.name, nf, new Rectangle(tx, (int)(mid - 26 * s),
                    ContinuationPathWidth(tw, w, s, off, 0, survey ? 1 : 0, true), Theme.Scale(30, s)), flags | TextFormatFlags.EndEllipsis, false, survey ? 1 : 0);
            using (Font pf = Theme.PX((survey ? 14f : (DesignH >= 80 ? 16f : 14.2f)) * s, false))
                AdaptiveInk(canvas, Item.path, pf, new Rectangle(tx, (int)(mid + 3 * s),
                    ContinuationPathWidth(tw, w, s, off, 6, survey ? 1 : 0), Theme.Scale(23, s)), flags | TextFormatFlags.PathEllipsis, true, survey ? 1 : 0);
        }
        /// <summary>
        /// Width of the Masses structure panel, or 0 for none. Rows outside a Section or in one-row
        /// sections get none, and neither do panels that would come out narrower than 48·s.
        /// </summary>
        float MassesArtWidth(Graphics g, int w, float s, int off) {
            Section sec = Parent as Section;
            int visible = sec == null ? 1 : Math.Max(1, sec.VisibleCount);
            if (visible <= 1) return 0;
            // 56% of the space past the 110·s number area, at most 280·s. With s = 1 and no
            // handle, w = 600 gives 274.4, while w = 180 gives 39.2, which is below 48 and so
            // returns 0.
            float area = Math.Min(280f * s, (w - off - 110f * s) * .56f);
            return area >= 48 * s ? area : 0;
        }
        /// <summary>
        /// Lookup table from an 8-bit sRGB value to linear light, using the standard sRGB transfer
        /// curve: linear below 0.04045, a 2.4 power above.
        /// </summary>
        static readonly double[] LinearInk = Enumerable.Range(0, 256).Select(i => { double c = i / 255.0; return c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4); }).ToArray();
        /// <summary>
        /// Draws text into a bitmap with a colour chosen per pixel from the luminance underneath.
        /// The glyphs are rendered white on black into a mask, and each covered pixel is then
        /// blended toward light or dark ink, whichever contrasts with the background at that spot.
        /// </summary>
        static void AdaptiveInk(Bitmap canvas, string value, Font font, Rectangle box, TextFormatFlags flags, bool metadata = false, int palette = 2) {
            // Clipping the box to the canvas keeps LockBits inside the bitmap. An empty result or
            // empty text returns without drawing.
            box = Rectangle.Intersect(box, new Rectangle(0, 0, canvas.Width, canvas.Height));
            if (box.Width <= 0 || box.Height <= 0 || string.IsNullOrEmpty(value)) return;
            PixelFormat format = PixelFormat.Format32bppRgb;
            // The mask matches the clipped box, so mask pixel (x, y) lines up with canvas pixel
            // (box.X + x, box.Y + y).
            using (Bitmap mask = new Bitmap(box.Width, box.Height, format)) {
                using (Graphics mg = Graphics.FromImage(mask)) {
                    // White on black makes each channel of the mask equal the glyph coverage at
                    // that pixel.
                    mg.Clear(Color.Black); mg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    TextRenderer.DrawText(mg, value, font, new Rectangle(0, 0, box.Width, box.Height), Color.White,
                        flags | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                }
                // Both bitmaps stay locked while the rows are processed. The nested finally blocks
                // unlock each one even if copying throws.
                BitmapData mdata = mask.LockBits(new Rectangle(0, 0, mask.Width, mask.Height), ImageLockMode.ReadOnly, format);
                try {
                    BitmapData cdata = canvas.LockBits(box, ImageLockMode.ReadWrite, format);
                    try {
                        // Buffers for one row of each bitmap, 4 bytes per pixel. Rows are read at
                        // Scan0 + y·Stride, so any padding at the end of a row is never touched.
                        byte[] glyphs = new byte[box.Width * 4], surface = new byte[box.Width * 4];
                        for (int y = 0; y < box.Height; y++) {
                            IntPtr srcRow = IntPtr.Add(mdata.Scan0, y * mdata.Stride), dstRow = IntPtr.Add(cdata.Scan0, y * cdata.Stride);
                            Marshal.Copy(srcRow, glyphs, 0, glyphs.Length); Marshal.Copy(dstRow, surface, 0, surface.Length);
                            for (int i = 0; i < surface.Length; i += 4) {
                                // Coverage is the rounded mean of the three mask channels. Zero
                                // means no glyph, and that pixel is left as it is.
                                int coverage = (glyphs[i] + glyphs[i + 1] + glyphs[i + 2] + 1) / 3;
                                if (coverage == 0) continue;
                                // Relative luminance of the background, reading bytes in memory
                                // order B, G, R. Weights 0.2126, 0.7152 and 0.0722 apply to R, G
                                // and B.
                                double background = .2126 * LinearInk[surface[i + 2]] + .7152 * LinearInk[surface[i + 1]] + .0722 * LinearInk[surface[i]];
                                // 0.179 is where black and white text give equal contrast: solving
                                // 1.05/(L + 0.05) = (L + 0.05)/0.05 gives L ≈ 0.179. Darker
                                // backgrounds get white ink.
                                int putative = background < .179 ? 255 : 0;
                                // On light backgrounds the dark ink is softened. At luminance 0.5,
                                // metadata text gets RGB 43, 55, 68 and other text 25, 29, 37; at
                                // or below 0.26 it is pure black.
                                int bB = putative == 255 ? 255 : metadata && background > .39 ? 68 : background > .26 ? 37 : 0;
                                int bG = putative == 255 ? 255 : metadata && background > .39 ? 55 : background > .26 ? 29 : 0;
                                int bR = putative == 255 ? 255 : metadata && background > .39 ? 43 : background > .26 ? 25 : 0;
                                // Palettes 0 and 1 swap in tinted inks: a warm off-white instead
                                // of white, and a palette-coloured dark only above luminance 0.4.
                                if (palette != 2) {
                                    if (putative == 255) { bR = 255; bG = palette == 0 ? 250 : 243; bB = palette == 0 ? 235 : 219; }
                                    else if (background > .4) { bR = palette == 0 ? 20 : 40; bG = palette == 0 ? 54 : 36;
                                        bB = palette == 0 ? 45 : 32; }
                                    else bR = bG = bB = 0;
                                    double chosenLight = .2126 * LinearInk[bR] + .7152 * LinearInk[bG] + .0722 * LinearInk[bB];
                                    // Falls back to pure white or black when the tint's contrast
                                    // ratio is below 4.5. Against a 0.178 background, palette 0's
                                    // light tint (luminance about 0.964) gives about 4.45 and is
                                    // replaced by white, which gives about 4.61.
                                    if ((Math.Max(background, chosenLight) + .05) / (Math.Min(background, chosenLight) + .05) < 4.5)
                                        bR = bG = bB = putative;
                                }
                                // Channel indices 0, 1 and 2 are B, G and R in memory; the fourth
                                // byte of each pixel is left unchanged.
                                for (int channel = 0; channel < 3; channel++) {
                                    int tone = channel == 0 ? bB : (channel == 1 ? bG : bR);
                                    // Rounded alpha blend by coverage. Half coverage (128) of
                                    // black ink over 200 gives (200·127 + 127) / 255 = 100.
                                    surface[i + channel] = (byte)((surface[i + channel] * (255 - coverage) + tone * coverage + 127) / 255);
                                }
                            }
                            // The blended row is written straight back; the unlocks in the finally
                            // blocks then commit the pixels.
                            Marshal.Copy(surface, 0, dstRow, surface.Length);
                        }
                    } finally { canvas.UnlockBits(cdata); }
                } finally { mask.UnlockBits(mdata); }
            }
        }
        /// <summary>
        /// Masses counterpart of DrawAtlasText: text starts 110·s after the handle and leaves 42·s
        /// at the right. Fonts are at least 9 px, and the fixed palette 2 keeps the pure white and
        /// black inks.
        /// </summary>
        void DrawMassesText(Bitmap canvas, int w, int h, float s) {
            int off = Managing ? Theme.Scale(25, s) : 0, tx = off + Theme.Scale(110, s);
            int tw = Math.Max(1, w - tx - Theme.Scale(42, s)); float mid = h / 2f;
            TextFormatFlags flags = TextFormatFlags.VerticalCenter;
            using (Font nf = new Font("Noto Serif SC SemiBold", Math.Max(9, 21 * s), FontStyle.Regular, GraphicsUnit.Pixel))
                AdaptiveInk(canvas, Item.name, nf, new Rectangle(tx, (int)(mid - 26*s), ContinuationPathWidth(tw, w, s, off, 0, 2, true), Theme.Scale(29,s)), flags|TextFormatFlags.EndEllipsis, false, 2);
            using (Font pf = new Font("Noto Sans SC", Math.Max(9, 14 * s), FontStyle.Regular, GraphicsUnit.Pixel))
                AdaptiveInk(canvas, Item.path, pf, new Rectangle(tx, (int)(mid + 3*s), ContinuationPathWidth(tw, w, s, off, 3, 2), Theme.Scale(23,s)), flags|TextFormatFlags.PathEllipsis, true, 2);
        }
        /// <summary>
        /// Paints the survey look (theme 1) and the Masses look (any other value that reaches it;
        /// the callers here pass only theme 2). Survey uses DrawTerrain plus a numbered tab and
        /// folder icon. Masses uses a number field, an optional structure panel that spans the
        /// first rows, and the palette-2 folio artwork.
        /// </summary>
        void DrawRecord(Graphics g, int w, int h, float s, bool deferText=false) {
            bool survey = Theme.Current == SurveyTheme, active = IsRouteActive;
            int off = Managing ? Theme.Scale(25, s) : 0;
            Color paper = survey ? Theme.C("#F0E5D0") : Theme.C("#F4F3EF"),
                  void_ = survey ? Theme.C("#202727") : Theme.C("#191D25"),
                  ink = survey ? Theme.C("#50483D") : Theme.C("#505968"),
                  bone = survey ? Theme.C("#A33E1A") : Theme.C("#192C65"),
                  signal = survey ? Theme.C("#BC7754") : Theme.C("#168CCB"),
                  white = survey ? Theme.C("#F7D9B8") : Theme.C("#E1E8F1"),
                  face = down ? (survey ? Theme.C("#E5C6A2") : Theme.C("#CDDCEC"))
                         : (active ? white : paper);
            // Base fill: the pressed colour, the active white, or paper. The survey and Masses
            // branches then repaint the background with their own fills.
            g.Clear(face);
            float mid = h / 2f;
            float artLeft = off + 6 * s;
            // Survey gets the full terrain, folio artwork and handle from DrawTerrain before the
            // tab and icon are drawn over it.
            if (survey) {
                 DrawTerrain(g, w, h, s, off, true, active, face);
            }
            // Despite its name, artRight holds the structure panel width from MassesArtWidth (0
            // means no panel); survey never draws one.
            float artRight = survey ? 0f : MassesArtWidth(g, w, s, off);
            if (!survey) {
                Section sec = Parent as Section; int motif = sec == null ? 0 : sec.Motif;
                int visible = sec == null ? 1 : Math.Max(1, sec.VisibleCount);
                // The structure spans at most the first three rows of a section.
                int groupRows = Math.Min(3, visible);
                Color body = down ? Theme.C("#C9DFED") : (active ? Theme.C("#DBE7F2") : Theme.C("#F7F8F7"));
                // Masses repaints the whole row with its own pressed, active or idle body colour.
                g.Clear(body);
                float fieldEnd = off + 98 * s, continuityRight = w - 4 * s;
                Color navy = Theme.C("#192C65"), steel = Theme.C("#759BB9"), mist = Theme.C("#E3EBEF");
                Color field = Theme.C("#E3EBF1"), border = Theme.C("#B7CFDF");
                Theme.Rect(g, field, off, 0, fieldEnd - off, h);
                Theme.Rule(g, Theme.C("#B5C7D3"), 1, fieldEnd, 0, fieldEnd, h);
                // The structure panel sits right-aligned, 30·s in from continuityRight.
                if (artRight > 0) {
                    // groupRight is the panel's left edge, so the panel covers groupRight to
                    // groupRight + structW.
                    float structW = artRight, groupRight = continuityRight - structW - 30 * s;
                    float slant = sec == null ? 0 : sec.ArtBias;
                    // Shapes are laid out for a group of groupRows rows starting at the section's
                    // first row. For FolioLocal 1 at h = 52: groupScroll is −52, groupH 156 and
                    // groupMid 26, so the centre mark lands in this row's middle. Past the group,
                    // the shapes lie above the row, and only the full-height mist panel (types 0,
                    // 2, 3) shows.
                    float groupScroll = -FolioLocal * h, groupH = groupRows * h;
                    float groupMid = groupScroll + groupH / 2;
                    // For motif type 3, the first row gets a navy band with a slanted edge
                    // reaching to the panel, but only on rows wider than 340·s after the handle.
                    if (motif % 4 == 3 && FolioLocal == 0 && w - off > 340*s) {
                        float seamL = off + Theme.Scale(110, s); float seamR = seamL + 38 * s;
                        Theme.Face(g, navy, new PointF(seamR, 0), new PointF(groupRight + 2 * s, 0),
                            new PointF(groupRight + 2 * s, h), new PointF(seamR + h / 2, h));
                    }
                    GraphicsState structState = g.Save();
                    // SetClip without a combine mode replaces the clip, limiting the drawing to
                    // the panel; the state is restored afterwards.
                    g.SetClip(new RectangleF(groupRight, 0, structW, h));
                    // motif % 4 chooses one of four panel designs. ArtBias, read into slant,
                    // shifts the circle centre as a fraction of the panel width.
                    int type = motif % 4;
                    if (type == 0) {
                        Theme.Rect(g, mist, groupRight, 0, structW, h);
                        Theme.Face(g, border, new PointF(groupRight + structW * .22f, groupScroll),
                                    new PointF(groupRight + structW * .78f, groupScroll),
                                    new PointF(groupRight + structW * .78f, groupScroll + groupH),
                                    new PointF(groupRight + structW * .22f, groupScroll + groupH));
                        float r = Math.Min(structW * .4f, groupH * .44f), circleX = groupRight + structW * (.5f + slant);
                        Theme.Arc(g, navy, 1.5f * s, circleX - r, groupMid - r, 2 * r, 0, 360);
                        Theme.Rule(g, navy, 1, circleX, groupScroll, circleX, groupScroll+groupH);
                        Theme.Face(g, navy, new PointF(circleX, groupMid - r), new PointF(circleX + r, groupMid), new PointF(circleX, groupMid + r));
                        Theme.Rule(g, Theme.C("#F3F4F2"), 1, circleX, groupMid, circleX + r, groupMid);
                    } else if (type == 1) {
                        Theme.Face(g, mist, new PointF(groupRight, groupScroll + groupH),
                                    new PointF(groupRight + groupH / 2, groupScroll),
                                    new PointF(groupRight + structW, groupScroll),
                                    new PointF(groupRight + structW, groupScroll + groupH));
                        float cx = groupRight + structW * (.63f + slant), r = Math.Min(groupH * .43f, structW * .32f);
                        using (SolidBrush b = new SolidBrush(navy)) g.FillEllipse(b, cx - r, groupMid - r, 2 * r, 2 * r);
                        Theme.Face(g, border, new PointF(groupRight, groupScroll + groupH),
                                    new PointF(groupRight + structW * .49f, groupScroll),
                                    new PointF(groupRight + structW * .49f, groupScroll + groupH));
                        Theme.Rule(g, Theme.C("#F3F4F2"), 1, cx - r, groupMid, cx + r, groupMid);
                    } else if (type == 2) {
                        Theme.Rect(g, mist, groupRight, 0, structW, h);
                        float cx = groupRight + structW * (.75f + slant), r = Math.Min(structW * .62f, groupH * .46f);
                        Theme.Face(g, border, new PointF(groupRight, groupScroll), new PointF(cx, groupScroll),
                                    new PointF(cx - r, groupScroll + groupH), new PointF(groupRight, groupScroll + groupH));
                        Theme.Face(g, navy, new PointF(cx, groupMid - r), new PointF(cx + r, groupMid),
                                    new PointF(cx, groupMid + r), new PointF(cx - r, groupMid));
                        Theme.Face(g, Theme.C("#F3F4F2"), new PointF(cx, groupMid - r), new PointF(cx, groupMid + r),
                                    new PointF(cx - r, groupMid));
                        Theme.Arc(g, steel, 1.4f * s, cx - r, groupMid - r, 2 * r, 0, 360);
                        Theme.Rule(g, navy, 1, groupRight, groupMid, groupRight + structW, groupMid);
                    } else {
                        Theme.Rect(g, mist, groupRight, 0, structW, h);
                        float cx = groupRight + structW * (.55f + slant), r = Math.Min(structW * .4f, groupH * .43f);
                        using (SolidBrush b = new SolidBrush(border)) g.FillEllipse(b, cx - r, groupMid - r, 2 * r, 2 * r);
                        Theme.Arc(g, navy, 2 * s, cx - r, groupMid - r, 2 * r, 180, 180);
                        Theme.Face(g, navy, new PointF(groupRight + structW * .78f, groupScroll),
                                    new PointF(groupRight + structW, groupScroll), new PointF(groupRight + structW, groupScroll + groupH),
                                    new PointF(groupRight + structW * .78f, groupScroll + groupH));
                        Theme.Rule(g, navy, 1, groupRight, groupMid, groupRight + structW * .78f, groupMid);
                        Theme.Rule(g, navy, 1, cx, groupScroll, cx, groupScroll + groupH);
                        if (FolioLocal == 0)
                            Theme.Rect(g, Theme.C("#A32970"), groupRight + structW * .78f, 0, 6*s, 10*s);
                    }
                    // The section ordinal is drawn faintly (alpha 40) in the panel's lower right,
                    // only on panels wider than 78·s.
                    if (sec != null && structW > 78 * s) {
                        // Ordinal size is 38% of the group height, clamped to 22·s…64·s; three
                        // rows at h = 52, s = 1 give about 59.
                        float ordinalSize = Math.Min(64 * s, Math.Max(22 * s, groupH * .38f));
                        using (Font num = new Font("Noto Serif SC Medium", ordinalSize, FontStyle.Regular, GraphicsUnit.Pixel))
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(40, navy)))
                        using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
                            g.DrawString(sec.Ordinal.ToString("00"), num, brush, new PointF(groupRight + structW - 6*s, groupScroll + groupH - ordinalSize * .48f), sf);
                        Theme.Rule(g, Color.FromArgb(100, navy), 1f, groupRight + 7*s, groupScroll + groupH - 5*s, groupRight + structW - 7*s, groupScroll + groupH - 5*s);
                    }
                    g.Restore(structState);
                }
                // The palette-2 folio artwork fills the space between the number field and the
                // right strip, only when more than 180·s remain.
                if (w - fieldEnd > 180 * s) {
                    float strip = continuityRight - 31 * s, inset = strip - fieldEnd;
                    GraphicsState continuation = g.Save();
                    g.SetClip(new RectangleF(fieldEnd, 0, Math.Max(1, inset), h));
                    // Drawn in the same row-slice way as the terrain artwork, using the section's
                    // visible count and group.
                    if (sec != null) DrawFolioArt(g, fieldEnd, strip, h, s, 2, FolioLocal, visible, sec.Group, active);
                    g.Restore(continuation);
                    Theme.Rule(g, Theme.C("#BBCDD7"), .8f * s, continuityRight - 3 * s, 0, continuityRight - 3 * s, h);
                    // Corner ticks mark the section's first row (top right) and last row (bottom
                    // right).
                    if (FolioLocal == 0) Theme.Stroke(g, Theme.C("#A3B9CB"), 1 * s,
                        new PointF(continuityRight-16*s,2*s), new PointF(continuityRight-3*s,2*s), new PointF(continuityRight-3*s,13*s));
                    if (FolioLocal == visible - 1) Theme.Stroke(g, Theme.C("#A3B9CB"), 1 * s,
                        new PointF(continuityRight-16*s,h-3*s), new PointF(continuityRight-3*s,h-3*s), new PointF(continuityRight-3*s,h-14*s));
                }
                Theme.Rule(g, Theme.C("#CFD8DF"), 1, fieldEnd + 8 * s, h - 1, continuityRight, h - 1);
                // Active rows get a 3·s signal bar at the handle edge and a short underline under
                // the number field.
                if (active) { Theme.Rect(g, signal, off, 0, 3 * s, h); Theme.Rule(g, signal, 2 * s, fieldEnd + 8 * s, h - 2, fieldEnd + 46 * s, h - 2); }
            }
            // The management handle and checkbox are drawn after the background so they stay on
            // top in both looks.
            if (Managing) {
                int bs = Theme.Scale(16, s), bx = Theme.Scale(5, s), top = (h - bs) / 2;
                if (!survey) {
                    Color handle = Chosen ? bone : Theme.C("#DCE8F1");
                    Theme.Rect(g, handle, 0, 0, off, h); Theme.Rule(g, signal, 1, off - 1, 0, off - 1, h);
                }
                Theme.BoxLine(g, Chosen ? paper : bone, 1.5f * s, bx, top, bs, bs);
                if (Chosen) { Theme.Rect(g, bone, bx, top, bs, bs); Theme.BoxLine(g, paper, 1.2f * s, bx, top, bs, bs);
                    Theme.Stroke(g, Color.White, 2f*s, new PointF(bx+3*s, mid), new PointF(bx+7*s, mid+4*s),
                        new PointF(bx+14*s, mid-5*s)); }
            }
            // Survey number tab: a cut-corner record box with a side tab that brightens when
            // active, the number centred in it, and a ringed folder icon to its right.
            if (survey) {
                float tabX = artLeft + 6*s, tabTop = mid-19*s, tabH = 38*s, tabW = 48*s;
                Theme.Face(g, Theme.C("#D8C9B0"), new PointF(artLeft, 0), new PointF(artLeft+59*s, 0),
                    new PointF(artLeft+59*s - Theme.Cut(h), h), new PointF(artLeft, h));
                Theme.CutRecord(g, void_, tabX, tabTop, tabW, tabH, 12 * s);
                Theme.Face(g, active ? Theme.C("#FF985B") : Theme.C("#B5A58A"), new PointF(tabX, tabTop), new PointF(tabX+6*s, tabTop),
                    new PointF(tabX+6*s, tabTop+tabH-12*s), new PointF(tabX, tabTop+tabH-12*s));
                Theme.Rule(g, Theme.C("#9C8C72"), 1, tabX+6*s,tabTop+tabH+3*s,tabX+tabW,tabTop+tabH+3*s);
                // As in DrawWuling, numbers above 99 drop to a smaller font (15 against 22) so
                // three digits fit the 39·s tab.
                using (Font num = Theme.Mono((Number>99?15:22)*s, true))
                    Theme.Type(g, Number.ToString("00"), num, paper, tabX+6*s,tabTop,tabW-9*s,tabH, TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                float iconX = artLeft + 83*s, iconR = 16*s;
                Theme.Rule(g, signal, 1, artLeft + 54*s, mid, iconX - iconR, mid);
                Theme.Arc(g, bone, 1, iconX - iconR, mid - iconR, 2*iconR, 0, 360);
                Theme.Arc(g, signal, 1, iconX - iconR - 4*s, mid - iconR - 4*s, 2*(iconR+4*s), 215, 110);
                Theme.Arc(g, signal, 1, iconX - iconR - 4*s, mid - iconR - 4*s, 2*(iconR+4*s), 35, 110);
                Theme.Rule(g, signal, 1, iconX-iconR-6*s, mid, iconX-iconR+1*s, mid);
                Theme.Rule(g, signal, 1, iconX+iconR-1*s, mid, iconX+iconR+6*s, mid);
                Theme.Rule(g, signal, 1, iconX, mid-iconR-6*s, iconX, mid-iconR+1*s);
                Theme.Rule(g, signal, 1, iconX, mid+iconR-1*s, iconX, mid+iconR+6*s);
                Theme.Folder(g, (int)(iconX-10*s), (int)(mid-8*s), Theme.Scale(20,s), Theme.Scale(16,s), void_);
                Theme.Rule(g, paper, 1, iconX-6*s, mid+4*s, iconX+7*s, mid+4*s);
                Theme.Rule(g, Theme.C("#CEBEA5"), 1, artLeft + 110*s, h-1, w, h-1);
                if (active) { Theme.Rule(g, bone, 2 * s, artLeft, 1, w - 2 * s, 1); Theme.Rect(g, bone, 0, 0, 3 * s, h); }
            } else {
                // Masses number field: a rule ending in a diamond, the two-digit number, an accent
                // dash under it and a folder icon.
                float ruleLeft = artLeft + 4*s, labelLeft = artLeft + 68*s;
                Theme.Rule(g, active ? bone : signal, 1, off, mid, ruleLeft + 5*s, mid);
                Theme.Diamond(g, active ? bone : signal, ruleLeft, mid, 2.7f*s);
                string ordinal = Number.ToString("00");
                // The font shrinks with digit count: "07" gives 43/1.24 ≈ 34.7, capped at 28·s,
                // and "123" gives about 23.1·s. It never goes below 9 px.
                using (Font num = new Font("Noto Serif SC Medium", Math.Max(9, Math.Min(28f*s,43f*s/(ordinal.Length*.62f))), FontStyle.Regular, GraphicsUnit.Pixel))
                    Theme.Type(g, ordinal, num, bone, ruleLeft+8*s, mid-19*s, 42*s, 37*s,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                Theme.Rule(g, active ? signal : Theme.C("#7999B1"), 1.5f*s, ruleLeft+10*s, mid+18*s,
                            ruleLeft+25*s, mid+18*s);
                Theme.Folder(g, (int)(labelLeft-9*s), (int)(mid-7*s), Theme.Scale(18,s), Theme.Scale(14,s), bone);
                if (active) Theme.Rule(g, bone, 1.5f*s, artLeft, 1, w-2*s, 1);
            }
            // Survey text column; it uses the same left edge (120·s) and right margin (48·s) as
            // DrawAtlasText in survey mode, so the live and stamped text line up.
            int textLeft = off + Theme.Scale(120, s);
            int textWidth = Math.Max(1, w - textLeft - Theme.Scale(48, s));
            // Text is drawn here only when deferText is false; on the cached path it is stamped
            // afterwards by DrawAtlasText or DrawMassesText.
            if (survey) {
                if (!deferText) {
                    using (Font nf = Theme.PX((DesignH >= 80 ? 22 : 19.5f) * s, true))
                        Theme.Txt(g, Item.name, nf, void_,
                            new Rectangle(textLeft, (int)(mid-25*s), textWidth, Theme.Scale(29,s)),
                            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
                if (!deferText) {
                    using (Font pf = Theme.PX(14f * s, false))
                        Theme.Txt(g, Item.path, pf, ink,
                            new Rectangle(textLeft, (int)(mid+3*s), textWidth, Theme.Scale(23,s)),
                            TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
                }
            } else if (!deferText) {
                // Masses text column, matching DrawMassesText: 110·s after the handle, 42·s right
                // margin.
                int massesLeft = off + Theme.Scale(110, s);
                int massesWidth = Math.Max(1, w - massesLeft - Theme.Scale(42, s));
                using (Font nf = new Font("Noto Serif SC SemiBold", Math.Max(9, 21 * s), FontStyle.Regular, GraphicsUnit.Pixel))
                    Theme.Txt(g, Item.name, nf, void_,
                        new Rectangle(massesLeft, (int)(mid - 26 * s), massesWidth, Theme.Scale(29,s)),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                using (Font pf = new Font("Noto Sans SC", Math.Max(9, 14f * s), FontStyle.Regular, GraphicsUnit.Pixel))
                    Theme.Txt(g, Item.path, pf, ink,
                        new Rectangle(massesLeft, (int)(mid + 3 * s), massesWidth, Theme.Scale(23,s)),
                        TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
            }
            // The right-edge arrow appears only outside management mode. Survey uses a cut tab
            // with a chevron; Masses uses a chevron that sits on a filled square when active.
            if (!Managing) {
                float ax = w - 21 * s;
                if (survey) {
                    Theme.Face(g, active?bone:Theme.C("#E1D1B7"), new PointF(ax-12*s,mid-13*s), new PointF(ax+12*s,mid-13*s), new PointF(ax+12*s,mid+13*s), new PointF(ax-5.5f*s,mid+13*s), new PointF(ax-12*s,mid));
                    Theme.Rule(g, bone, 1, ax-12*s, mid-13*s, ax+12*s, mid-13*s);
                    Theme.Rule(g, bone, 1, ax+12*s, mid-13*s, ax+12*s, mid+13*s);
                } else {
                    if (active) Theme.Rect(g, bone, ax - 12*s, mid-12*s, 24*s, 24*s);
                    Theme.Stroke(g, active?Color.White:bone, 1.8f*s, new PointF(ax-3*s, mid-6*s),
                            new PointF(ax + 3 * s, mid), new PointF(ax-3*s, mid+6*s));
                }
                // Survey chevron, drawn after the tab so it stays on top; white when active, bone
                // otherwise.
                if (survey)
                    Theme.Stroke(g, active?Color.White:bone, 1.6f*s, new PointF(ax - 4*s, mid-6*s),
                        new PointF(ax + 3 * s, mid), new PointF(ax - 4 * s, mid + 6 * s));
            }
            // Focus rectangle in the bone colour, inset 2 px, drawn only with keyboard cues on;
            // the same condition is the focus bit in ArtFlags.
            if (Focused && ShowFocusCues) Theme.BoxLine(g, bone, 1.5f*s, 2, 2, w - 5, h - 5);
        }
    }
}
