/*
 * Turns text into outline paths sized to a box, and draws trails and marks that follow the
 * pointer. DisplayArt loads embedded font faces on first use and lays text out one glyph at a time
 * with fixed spacing. Poster paths are cached at a 100-unit size, and callers get fitted clones.
 * PointerMotion keeps timed pointer samples grouped into strokes, fades them by age, and hands the
 * moving head mark to one of three subclasses picked by style. Input calls TraceMove and Release,
 * and each frame calls Advance with the elapsed seconds, then Render while Advance returns true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FolderLaunch
{
    /// <summary>
    /// Static helpers share the lazily filled face slots and the poster path cache, so every caller
    /// sees the same loaded fonts.
    /// </summary>
    internal static class DisplayArt
    {
        /// <summary>
        /// Slot p holds the face named by files[p]. Face fills a slot the first time that index is
        /// asked for, and it stays filled afterwards.
        /// </summary>
        private static readonly PrivateFontCollection[] collections = new PrivateFontCollection[5];
        private static readonly string[] files = {
            "BarlowCondensed-Bold.ttf",
            "texgyreadventor-bold.otf",
            "CinzelDecorative-Regular.ttf",
            "Michroma-Regular.ttf",
            "SpaceGrotesk-Medium.ttf"
        };
        private static readonly string[] fallbacks = {
            "Bahnschrift Condensed",
            "Agency FB",
            "Bodoni MT"
        };
        /// <summary>
        /// Holds unscaled paths at 100 units, keyed by family, custom flag and text. The cache owns
        /// these paths; PosterGlyph only hands out clones.
        /// </summary>
        private static readonly Dictionary<string, GraphicsPath> posterGlyphs =
            new Dictionary<string, GraphicsPath>();

        /// <summary>
        /// Loads face p from the manifest resource "Display." plus its file name, copies the bytes
        /// into an unmanaged block, and registers that block with a new collection before filling
        /// the slot.
        /// </summary>
        private static Font Face(int p, float size)
        {
            if (collections[p] == null)
            {
                PrivateFontCollection coll = new PrivateFontCollection();
                using (Stream s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Display." + files[p]))
                {
                    if (s == null) throw new Exception("Missing display face " + files[p]);
                    byte[] raw = new byte[s.Length];
                    int filled = 0;
                    // Stream.Read may return fewer bytes than asked, so the loop repeats until the
                    // buffer is full. A read of zero before that point means the stream ended
                    // early.
                    while (filled < raw.Length)
                    {
                        int n = s.Read(raw, filled, raw.Length - filled);
                        if (n <= 0) throw new Exception("Incomplete font");
                        filled += n;
                    }
                    IntPtr ptr = Marshal.AllocHGlobal(raw.Length);
                    Marshal.Copy(raw, 0, ptr, raw.Length);
                    coll.AddMemoryFont(ptr, raw.Length);
                }
                collections[p] = coll;
            }
            FontFamily family = collections[p].Families[0];
            // Only faces 0 and 1 ask for Bold, and only when the family offers it; the others use
            // Regular.
            FontStyle style = ((p == 0 || p == 1) && family.IsStyleAvailable(FontStyle.Bold))
                ? FontStyle.Bold : FontStyle.Regular;
            // The size is in pixels and never below 7. For example, a request for 4 gives a
            // 7-pixel font.
            return new Font(family, Math.Max(7f, size), style, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Picks an uppercase heading in three passes: exact matches for a fixed set of Chinese
        /// labels, then plain ASCII-style labels uppercased unchanged, then keyword checks.
        /// Anything else becomes "COLLECTION". Null becomes the empty string, which fails the
        /// pattern and also ends as "COLLECTION".
        /// </summary>
        public static string English(string group)
        {
            string g = (group ?? "").Trim();
            switch (g)
            {
                case "学习": return "STUDIES";
                case "创作": return "CREATIVE";
                case "小说": return "FICTION";
                case "工作": return "WORK";
                case "资料": return "ARCHIVES";
                case "视频": return "MOTION";
                case "图片": return "IMAGERY";
                case "音乐": return "MUSIC";
                case "项目": return "PROJECTS";
                case "生活": return "LIFE";
                case "素材": return "ASSETS";
                case "其他": return "OTHER";
                case "长目录测试": return "EXTENDED INDEX";
            }
            // The label must start with a letter or digit, and may then use letters, digits,
            // space, dot, underscore, slash and hyphen. For example, "my-docs" gives "MY-DOCS".
            if (Regex.IsMatch(g, "^[A-Za-z0-9][A-Za-z0-9 ._/-]*$"))
            {
                return g.ToUpperInvariant();
            }
            // These checks run in order and the first hit wins, so a label containing both 项目 and
            // 视频 gives "PROJECTS".
            if (g.Contains("项目")) return "PROJECTS";
            if (g.Contains("视频") || g.Contains("动画")) return "MOTION";
            if (g.Contains("学习") || g.Contains("课程")) return "STUDIES";
            if (g.Contains("创作") || g.Contains("设计")) return "CREATIVE";
            if (g.Contains("小说") || g.Contains("文学")) return "FICTION";
            if (g.Contains("素材") || g.Contains("资源")) return "ASSETS";
            if (g.Contains("资料") || g.Contains("档案")) return "ARCHIVES";
            return "COLLECTION";
        }

        /// <summary>
        /// Builds the whole text as one path at 100 units per glyph and scales it to fit the box.
        /// The max argument caps the final pixel size. Face 3 is also stretched 1.12 times
        /// horizontally, and drawing is clipped to the box.
        /// </summary>
        public static void Sign(Graphics g, string text, int p, Color color,
            RectangleF box, float max, bool centered, bool monumental = false)
        {
            // Boxes narrower than 10 or shorter than 6 draw nothing, and so does empty text.
            if (box.Width < 10 || box.Height < 6 || string.IsNullOrEmpty(text)) return;
            // Style 0 is drawn with face 3; the other values use their own face.
            int family = (p == 0 ? 3 : p);
            const float BaseSize = 100f;
            using (Font source = Face(family, BaseSize))
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
            using (GraphicsPath path = new GraphicsPath())
            {
                format.FormatFlags |= StringFormatFlags.NoWrap;
                float cursor = 0;
                // Gaps between glyphs are in 100-unit space, so they scale with the glyphs: 3.2
                // for face 3, 4.8 for face 1, 2.5 otherwise.
                float letterSpacing = family == 3 ? 3.2f
                    : family == 1 ? 4.8f : 2.5f;
                foreach (char ch in text)
                {
                    string one = ch.ToString();
                    // A space adds no outline and moves the cursor 32 units.
                    if (ch == ' ') { cursor += BaseSize * 0.32f; continue; }
                    using (GraphicsPath glyphPath = new GraphicsPath())
                    {
                        glyphPath.AddString(one, source.FontFamily, (int)source.Style, BaseSize,
                            new PointF(0, 0), format);
                        RectangleF gb = glyphPath.GetBounds();
                        // A character whose outline comes out empty is skipped without moving the
                        // cursor.
                        if (gb.Width <= 0 || gb.Height <= 0) continue;
                        using (Matrix move = new Matrix())
                        {
                            // Shifting by the glyph's left ink edge ignores side bearings. Each
                            // gap is therefore measured from ink to ink.
                            move.Translate(cursor - gb.Left, 0);
                            glyphPath.Transform(move);
                        }
                        path.AddPath(glyphPath, false);
                        cursor += gb.Width + letterSpacing;
                    }
                }
                if (path.PointCount == 0) return;
                RectangleF bounds = path.GetBounds();
                // Fits the height, capped at max pixels. For example, with a 40-pixel box and
                // 70-unit ink height, fitting gives 0.571; with max 30 the cap gives 0.3, so 0.3
                // is used.
                float scale = Math.Min(box.Height / bounds.Height, max / BaseSize);
                float monoExtra = family == 3 ? 1.12f : 1f;
                if (bounds.Width * scale * monoExtra > box.Width)
                {
                    // When the stretched width overflows, width decides the scale, divided by the
                    // stretch for face 3. For example, 500 units into 200 pixels gives 0.4, then
                    // 0.357, and 0.357 × 1.12 × 500 is 200.
                    scale = box.Width / bounds.Width;
                    scale = Math.Min(scale, scale / monoExtra);
                }
                // Horizontal centring uses the stretched width. The text is always centred
                // vertically.
                float x = centered ? box.X + (box.Width - bounds.Width * scale * monoExtra) / 2f : box.X;
                float y = box.Y + (box.Height - bounds.Height * scale) / 2f;
                // X is scaled by scale times the stretch and Y by scale alone. The offset moves
                // the ink's top-left corner to (x, y).
                using (Matrix fit = new Matrix(scale * monoExtra, 0, 0, scale,
                    x - bounds.Left * scale * monoExtra, y - bounds.Top * scale))
                {
                    path.Transform(fit);
                }
                // The clip is set inside a saved state so it does not reach drawing done after
                // this call.
                GraphicsState state = g.Save();
                g.SetClip(box, CombineMode.Intersect);
                using (SolidBrush brush = new SolidBrush(color))
                    g.FillPath(brush, path);
                // The extra outline thickens face 3 only above scale 0.32. Its width is 1.8 ×
                // scale, at least 0.5 pixels.
                if (monumental && family == 3 && scale > 0.32f)
                {
                    using (Pen pen = new Pen(color, Math.Max(0.5f, scale * 1.8f)))
                        g.DrawPath(pen, path);
                }
                g.Restore(state);
            }
        }

        /// <summary>
        /// Same as Sign with monumental turned on.
        /// </summary>
        public static void Type(Graphics g, string text, int p, Color color,
            RectangleF box, float max, bool centered)
        {
            Sign(g, text, p, color, box, max, centered, true);
        }

        /// <summary>
        /// Draws the English heading for a group, left-aligned.
        /// </summary>
        public static void Chapter(Graphics g, string group, int palette,
            Color ink, RectangleF box, float size)
        {
            Type(g, English(group), palette, ink, box, size, false);
        }

        /// <summary>
        /// Returns a new path that the caller must dispose, scaled uniformly to fit the box,
        /// optionally centred horizontally, always centred vertically. The unscaled layout is built
        /// once per key.
        /// </summary>
        public static GraphicsPath PosterGlyph(string text, int family,
            RectangleF box, bool center, bool custom)
        {
            string key = family + "|" + custom + "|" + text;
            GraphicsPath cached;
            if (!posterGlyphs.TryGetValue(key, out cached))
            {
                // Nonzero winding fill, so overlapping contours follow winding direction rather
                // than even-odd.
                cached = new GraphicsPath(FillMode.Winding);
                float cursor = 0;
                using (Font source = Face(family, 100))
                using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    format.FormatFlags |= StringFormatFlags.NoWrap;
                    foreach (char ch in text)
                    {
                        // Spaces advance 18 units for face 1 and 26 for the others.
                        if (ch == ' ') { cursor += family == 1 ? 18 : 26; continue; }
                        using (GraphicsPath glyph = new GraphicsPath())
                        {
                            glyph.AddString(ch.ToString(), source.FontFamily, (int)source.Style,
                                100, PointF.Empty, format);
                            RectangleF b = glyph.GetBounds();
                            if (b.Width < .01f) continue;
                            // For face 1 with custom set, the A outline is replaced by two
                            // four-sided strokes inside the glyph bounds, with no crossbar. For
                            // example, a 60-wide glyph gets feet 10.8 wide and a top edge from
                            // 25.8 to 34.2.
                            if (custom && family == 1 && ch == 'A')
                            {
                                glyph.Reset();
                                float l = b.X, t = b.Y, r = b.Width, m = b.Height;
                                float over = r * .18f;
                                glyph.AddPolygon(new[] {
                                    new PointF(l, t + m), new PointF(l + r * .43f, t),
                                    new PointF(l + r * .57f, t), new PointF(l + over, t + m) });
                                glyph.AddPolygon(new[] {
                                    new PointF(l + r * .57f, t), new PointF(l + r, t + m),
                                    new PointF(l + r - over, t + m), new PointF(l + r * .48f, t + m * .34f) });
                            }
                            using (Matrix place = new Matrix())
                            {
                                place.Translate(cursor - b.Left, 0);
                                glyph.Transform(place);
                            }
                            cached.AddPath(glyph, false);
                            cursor += b.Width + (family == 2 ? 3f : family == 1 ? 2.2f : 4.2f);
                        }
                    }
                }
                // At 192 entries the whole cache is disposed and emptied before the new entry is
                // added. Returned paths are clones, so they are not affected.
                if (posterGlyphs.Count >= 192)
                {
                    foreach (GraphicsPath old in posterGlyphs.Values) old.Dispose();
                    posterGlyphs.Clear();
                }
                posterGlyphs.Add(key, cached);
            }
            // Cloning keeps the cached path at its 100-unit size.
            GraphicsPath fitted = (GraphicsPath)cached.Clone();
            if (fitted.PointCount == 0) return fitted;
            RectangleF bounds = fitted.GetBounds();
            // Max(1, …) prevents division by zero for tiny bounds. For example, a 300×100 box and
            // 600×80 bounds give min(0.5, 1.25) = 0.5.
            float scale = Math.Min(box.Width / Math.Max(1, bounds.Width), box.Height / Math.Max(1, bounds.Height));
            // A box with zero or negative size yields an empty path.
            if (scale <= 0) { fitted.Reset(); return fitted; }
            float x = box.X + (center ? (box.Width - bounds.Width * scale) / 2 : 0);
            float y = box.Y + (box.Height - bounds.Height * scale) / 2;
            using (Matrix m = new Matrix(scale, 0, 0, scale, x - bounds.X * scale, y - bounds.Y * scale))
                fitted.Transform(m);
            return fitted;
        }

        /// <summary>
        /// Loads each of the five faces and throws if the font's family name differs from the
        /// loaded family. A missing resource throws earlier, inside Face.
        /// </summary>
        public static void Verify()
        {
            for (int p = 0; p < 5; p++)
            {
                using (Font f = Face(p, 25))
                {
                    if (f.FontFamily.Name != collections[p].Families[0].Name)
                        throw new Exception("Display font fallback");
                }
            }
        }
    }

    // The pointer motion. A frame-stepped mark with three characters
    // (Canal, Scan, Prism) drawn over a shared, fading trail of the
    // pointer's recent positions. Each trail segment appears after a
    // Delay and fades out over its Life; a release starts a new stroke.
    internal abstract class PointerMotion
    {
        /// <summary>
        /// Set by Release and cleared by the next TraceMove.
        /// </summary>
        public bool Released { get { return released; } }
        public int TraceCount { get { return echo.Count; } }

        private readonly List<Echo> echo = new List<Echo>(96);
        /// <summary>
        /// Seconds summed from Advance. Each sample's T is read from this clock.
        /// </summary>
        private float traceClock;
        /// <summary>
        /// Goes up on the first move after a release, so Render never joins samples from different
        /// strokes.
        /// </summary>
        private int strokeId;
        private bool released;
        private int palette;
        /// <summary>
        /// Set by the caller. The subclasses then draw a compact mark at the pointer row instead of
        /// the bottom-edge design.
        /// </summary>
        public bool RowSurface;

        private struct Echo
        {
            public PointF P; public float T; public int Stroke;
            public Echo(PointF p, float t, int stroke) { P = p; T = t; Stroke = stroke; }
        }
        /// <summary>
        /// Times are in seconds. For example, with palette 0 a segment is hidden until it is 0.065
        /// s old and removed after 0.585 s.
        /// </summary>
        private float Delay { get { return palette == 0 ? .065f : palette == 1 ? .095f : .11f; } }
        private float Life { get { return palette == 0 ? .52f : palette == 1 ? .6f : .72f; } }
        /// <summary>
        /// A new stroke starts here after a release. Move is always forwarded, even when no sample
        /// is recorded.
        /// </summary>
        public void TraceMove(PointF p)
        {
            if (released) { released = false; strokeId++; }
            // A sample is recorded at the start, at a new stroke, or after at least 2 pixels of
            // Manhattan travel. For example, going from (10,10) to (11,10.5) is 1.5 and is not
            // recorded. Past 96 samples, the oldest is dropped.
            if (echo.Count == 0 || echo[echo.Count - 1].Stroke != strokeId ||
                Math.Abs(p.X - echo[echo.Count - 1].P.X) + Math.Abs(p.Y - echo[echo.Count - 1].P.Y) >= 2f)
            {
                echo.Add(new Echo(p, traceClock, strokeId));
                if (echo.Count > 96) echo.RemoveAt(0);
            }
            Move(p);
        }
        public void Release()
        {
            released = true;
        }
        /// <summary>
        /// Samples older than Life + Delay are removed from the front; samples are in time order,
        /// so the loop can stop at the first young one. Step is not called once released. The
        /// result is true while the head still moves or any trail remains.
        /// </summary>
        public bool Advance(float dt)
        {
            traceClock += dt;
            while (echo.Count > 0 && traceClock - echo[0].T > Life + Delay) echo.RemoveAt(0);
            bool alive = !released && Step(dt);
            return alive || echo.Count > 0;
        }
        public void Render(Graphics g, float w, float h, float s)
        {
            for (int i = 1; i < echo.Count; i++)
            {
                Echo prev = echo[i - 1], cur = echo[i];
                // A torn trail is also a disappearing trail: connecting across a
                // release would invent a segment nobody made.
                if (prev.Stroke != cur.Stroke) continue;
                // Age is measured from the older end of the segment.
                float age = traceClock - prev.T;
                if (age < Delay) continue;
                // Fade runs from 1 to 0 over Life after Delay. For example, with palette 1 and age
                // 0.395, (0.395 − 0.095) / 0.6 = 0.5, so alpha is 90.
                float fade = 1f - Clamp((age - Delay) / Life, 0f, 1f); if (fade <= 0) continue;
                // The trail shows where the pointer was Delay seconds ago. A segment whose newer
                // end is after that moment is cut short at it.
                float frozen = traceClock - Delay;
                PointF a = prev.P, b = cur.P;
                // The T check avoids dividing by zero. For example, prev.T 1.0, cur.T 1.1 and
                // frozen 1.05 give k = 0.5, the midpoint.
                if (cur.T > frozen && cur.T > prev.T)
                {
                    float k = Clamp((frozen - prev.T) / (cur.T - prev.T), 0f, 1f);
                    b = new PointF(a.X + (b.X - a.X) * k,
                        a.Y + (b.Y - a.Y) * k);
                }
                float dx = b.X - a.X;
                // Palette 0 draws a bezier with horizontal handles at 40% of the x span, plus a
                // lime rule 3·s lower.
                if (palette == 0)
                {
                    Color c = Color.FromArgb((int)(145 * fade), Theme.C("#286A60"));
                    using (Pen p = new Pen(c, Math.Max(1, 2.6f * s * fade)))
                    {
                        p.StartCap = p.EndCap = LineCap.Round;
                        g.DrawBezier(p, a, new PointF(a.X + dx * .4f, a.Y), new PointF(b.X - dx * .4f, b.Y), b);
                    }
                    Theme.Rule(g, Color.FromArgb((int)(80 * fade), Theme.C("#B8D95C")), 1 * s, a.X, a.Y + 3 * s, b.X, b.Y + 3 * s);
                }
                else if (palette == 1)
                {
                    // Palette 1 snaps x to a grid of at least 8 pixels and draws an L-shaped step.
                    // For example, with s = 1 the grid is 12, so x = 17 snaps to 12. Every fifth
                    // segment gets a small square.
                    Color near = Color.FromArgb((int)(180 * fade), Theme.C("#C45D29"));
                    float sq = Math.Max(8, 12 * s);
                    float x1 = (float)Math.Round(a.X / sq) * sq;
                    float x2 = (float)Math.Round(b.X / sq) * sq;
                    Theme.Stroke(g, near, 1.4f * s, new[] { new PointF(x1, a.Y), new PointF(x2, a.Y), new PointF(x2, b.Y) });
                    if (i % 5 == 0) Theme.Rect(g, near, x2 - 1.5f * s, b.Y - 1.5f * s, 3 * s, 3 * s);
                }
                else
                {
                    // The ghost line's offset shrinks as the segment fades, and every sixth
                    // segment gets a diamond.
                    Color tick = Color.FromArgb((int)(145 * fade), Theme.C("#168CCB")), ghost = Color.FromArgb((int)(85 * fade), Theme.C("#192C65"));
                    Theme.Rule(g, tick, 1.6f * s, a.X, a.Y, b.X, b.Y);
                    Theme.Rule(g, ghost, 1 * s, a.X, a.Y + 4 * s * fade, b.X, b.Y + 4 * s * fade);
                    if (i % 6 == 0) Theme.Diamond(g, tick, b.X, b.Y, 2.4f * s);
                }
            }
            // The head mark is hidden after release, while the trail keeps fading.
            if (!released) Paint(g, w, h, s);
        }
        /// <summary>
        /// The subclass contract: Move receives every pointer position, Step returns true while the
        /// mark is still settling, and Paint draws the head.
        /// </summary>
        public abstract void Move(PointF p);
        public abstract bool Step(float dt);
        public abstract void Paint(Graphics g, float w, float h, float s);

        // Factory: style picks the character.
        public static PointerMotion Create(int style)
        {
            // The palette keeps the raw style value, and the trail code compares it with 0 and 1
            // directly.
            PointerMotion m = style == Theme.Style.SignalBlack ? new ScanMotion()
                : style == Theme.Style.Default ? new CanalMotion() : new PrismMotion();
            m.palette = style; return m;
        }

        /// <summary>
        /// If lo is greater than hi, the result is lo.
        /// </summary>
        protected static float Clamp(float v, float lo, float hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }
    }

    // Canal follows the hand with a short exponential drag. A dark teal
    // wake of six segments trails the head near the bottom edge, and a
    // lime mouth at the head tilts toward the direction of travel.
    internal sealed class CanalMotion : PointerMotion
    {
        /// <summary>
        /// target is the latest pointer position, and head eases toward it.
        /// </summary>
        private PointF target;
        private PointF head;
        /// <summary>
        /// Until the first Move, Step reports settled and Paint draws nothing.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Each wake point chases the point ahead of it; the first chases the head.
        /// </summary>
        private readonly PointF[] wake = new PointF[6];

        public CanalMotion() { }

        public override void Move(PointF p)
        {
            target = p;
            // The first Move snaps head and wake to the pointer so nothing slides in from the
            // origin.
            if (!ready)
            {
                ready = true;
                head = p;
                for (int i = 0; i < wake.Length; i++) wake[i] = p;
            }
        }

        // Told the dt of this frame. Returns true while the surface must keep
        // painting because the motion has not yet settled.
        public override bool Step(float dt)
        {
            // exponential settle, dt-scaled so timing is frame-rate independent
            if (!ready) return false;
            // At 60 fps, a = 1 − e^(−19/60) ≈ 0.27, so the head closes about 27% of the gap each
            // frame.
            float a = 1f - (float)Math.Exp(-dt * 19.0);
            head = new PointF(head.X + (target.X - head.X) * a,
                head.Y + (target.Y - head.Y) * a);
            // wake trails the head with a per-seg differing rate
            PointF prev = head;
            // Sums the head's gap and every wake link. Below 0.75 pixels in total, the motion
            // counts as settled.
            float moved = Math.Abs(head.X - target.X) + Math.Abs(head.Y - target.Y);
            for (int i = 0; i < wake.Length; i++)
            {
                // The rate falls from 13 to 8.5 at the sixth point, so later points lag more.
                float rate = 13f - i * 0.9f;
                float aw = 1f - (float)Math.Exp(-dt * rate);
                wake[i] = new PointF(wake[i].X + (prev.X - wake[i].X) * aw,
                    wake[i].Y + (prev.Y - wake[i].Y) * aw);
                moved += Math.Abs(wake[i].X - prev.X) + Math.Abs(wake[i].Y - prev.Y);
                prev = wake[i];
            }
            return moved > 0.75f;
        }

        public override void Paint(Graphics g, float w, float h, float s)
        {
            if (!ready) return;
            // Outside row mode, only head.X is used; the mark sits 4·s above the bottom.
            float y = h - 4 * s;
            float x = head.X;
            Color deep = Theme.C("#286A60");
            Color lime = Theme.C("#B8D95C");
            // Row mode draws a 6·s square at the head row, kept 5·s away from both edges.
            if (RowSurface)
            {
                Theme.Rect(g, lime, x - 3 * s, Math.Max(5 * s, Math.Min(h - 5 * s, head.Y)) - 3 * s, 6 * s, 6 * s);
                return;
            }
            // wake: settling marks (back to front)
            for (int i = wake.Length - 1; i >= 0; i--)
            {
                float wx = wake[i].X;
                float wy = y - 2 * s - i * 0.65f * s;
                // Each wake piece is horizontal, stacked 0.65·s higher per step, with alpha
                // falling from 180 to 70.
                Theme.Rule(g, Color.FromArgb(180 - i * 22, deep),
                    2 * s, wx, wy, i == 0 ? x : wake[i - 1].X, wy);
            }
            // the mouth tilts with velocity.
            float tilt = Clamp(target.X - x, -22 * s, 22 * s);
            float rise = Math.Min(9 * s, Math.Abs(tilt));
            Theme.Stroke(g, deep, 1.6f * s, new PointF[] {
            new PointF(x - 24 * s, y), new PointF(x - rise, y),
            new PointF(x, y - rise * 2), new PointF(x + 18 * s, y - rise * 2) });
            Theme.Rect(g, lime, x - 3 * s, y - 5 * s, 6 * s, 4 * s);
        }
    }

    // Scan locks onto a 24-pixel cell column and opens a reticle there
    // that expands over a short time.
    internal sealed class ScanMotion : PointerMotion
    {
        private PointF target;

        private int cell = -1;
        private PointF locked;
        private bool ready;
        private float age;

        public ScanMotion() { }

        public override void Move(PointF p)
        {
            target = p;
            // 24-pixel columns. For example, x = 50 gives cell 2 and a locked x of 60.
            int c = (int)(p.X / 24);
            // Staying in the same column keeps the row locked at entry and does not restart the
            // opening.
            if (!ready || c != cell)
            {
                ready = true;
                cell = c;
                locked = new PointF(c * 24 + 12, p.Y);
                age = 0;
            }
        }

        public override bool Step(float dt)
        {
            // The opening finishes at 0.3 s; Step reports motion until age reaches its 0.48 s cap.
            age = Math.Min(0.48f, age + dt);
            return age < 0.48f;
        }

        public override void Paint(Graphics g, float w, float h, float s)
        {
            if (!ready) return;
            float x = locked.X;
            float baseline = h - 5 * s;
            float u = Clamp(age / 0.3f, 0, 1);
            Color sun = Theme.C("#D8773C");
            Color copper = Theme.C("#A34B24");

            // The radius grows from 8·s to 16·s as u goes from 0 to 1.
            float r = (8 + 8 * u) * s;
            float rowY = Clamp(locked.Y, 10 * s, h - 10 * s);
            // Reticle: an opening arc and a copper bracket at the locked row.
            if (!RowSurface) Theme.Rule(g, sun, 1.5f * s, x - 22 * s, baseline, x + 22 * s, baseline);
            if (!RowSurface) Theme.Rule(g, sun, 1.4f * s, x, rowY + 5 * s, x, baseline);
            // Alpha falls from 215 to 90, and the angle argument moves from 220 to 310.
            Theme.Arc(g, Color.FromArgb((int)(215 - 125 * u), sun), 1.6f * s, x - r, rowY - r, 2 * r, 220 + 90 * u, 120);
            Theme.Stroke(g, copper, 1.3f * s, new[] {
            new PointF(x - 6 * s, rowY - 3 * s), new PointF(x - 6 * s, rowY + 3 * s),
            new PointF(x + 6 * s, rowY + 3 * s), new PointF(x + 6 * s, rowY - 3 * s) });
            // The bar grows to 44·s and disappears once u reaches 1.
            if (!RowSurface && u < 1) Theme.Rect(g, sun, x - 22 * s, baseline - 3 * s, 44 * s * u, 2 * s);
        }
    }

    // Prism springs toward the hand and tilts with its horizontal speed.
    // Its size grows with energy: every input sample adds 0.018 per pixel
    // moved, capped at 1, and the energy decays exponentially each frame.
    internal sealed class PrismMotion : PointerMotion
    {
        private PointF target;
        private PointF pos;
        private float vx;
        private float vy;
        private float angle;
        private float energy;
        private bool ready;

        public PrismMotion() { }

        public override void Move(PointF p)
        {
            // The first Move sets target to the pointer, so that sample adds no energy.
            if (!ready) { ready = true; pos = target = p; }
            // For example, a 30-pixel Manhattan step adds 0.54.
            energy = Math.Min(1f,
                energy + (Math.Abs(p.X - target.X) + Math.Abs(p.Y - target.Y)) * 0.018f);
            target = p;
        }

        public override bool Step(float dt)
        {
            if (!ready) return false;
            // Integration is capped at 0.025 s per call, so a long frame cannot kick the spring.
            // The spring uses stiffness 100 and damping e^(−11u).
            float u = Math.Min(0.025f, dt);
            vx += (target.X - pos.X) * 100 * u;
            vy += (target.Y - pos.Y) * 100 * u;
            float d = (float)Math.Exp(-u * 11.0);
            vx *= d; vy *= d;
            pos = new PointF(pos.X + vx * u, pos.Y + vy * u);
            // The angle eases toward vx × 0.003, and Paint multiplies it by 40 to get degrees. For
            // example, vx = 500 gives 60 degrees.
            angle += (vx * 0.003f - angle) * Math.Min(1, u * 10);
            // Energy decays with the full dt, not the capped step.
            energy *= (float)Math.Exp(-dt * 4.5);
            // Settled once speed plus offset is at most 0.7 and energy is at most 0.025.
            return Math.Abs(vx) + Math.Abs(vy) + Math.Abs(target.X - pos.X) + Math.Abs(target.Y - pos.Y) > 0.7f || energy > 0.025f;
        }

        public override void Paint(Graphics g, float w, float h, float s)
        {
            if (!ready) return;
            float x = pos.X, y = Clamp(pos.Y, 10 * s, h - 10 * s);
            // The size grows from 6·s to 11·s with energy.
            float size = (6 + energy * 5) * s;
            Color blue = Theme.C("#168CCB"), ink = Theme.C("#192C65");
            // The rotation is undone before the arc, so the arc is drawn unrotated.
            GraphicsState st = g.Save();
            g.TranslateTransform(x, y); g.RotateTransform(angle * 40f);
            Theme.Face(g, Color.FromArgb(85, blue), new[] { new PointF(0, -size), new PointF(size, 0), new PointF(0, size), new PointF(-size, 0) });
            Theme.Stroke(g, ink, 1.2f * s, new[] { new PointF(0, -size), new PointF(size, 0), new PointF(0, size), new PointF(-size, 0), new PointF(0, -size) });
            Theme.Rule(g, blue, 1.2f * s, -size, 0, size, 0);
            g.Restore(st);
            Theme.Arc(g, Color.FromArgb((int)(90 + 100 * energy), blue), 1.3f * s, x - size * 1.7f, y - size * 1.7f, size * 3.4f, 210, 120);
        }
    }
}
