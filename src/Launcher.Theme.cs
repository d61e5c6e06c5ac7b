/*
 * Holds the active colour palette, the persisted style choice, and GDI+ drawing helpers for the
 * launcher's painted controls. Apply overwrites all 25 static colour fields from one of three rows
 * of hex strings. The field initializers equal row 0, so the palette starts in the default style.
 * ReadStyle and SaveStyle keep the style index in "style.txt" beside the config file. The drawing
 * helpers create and dispose their own pens and brushes, and most clamp stroke widths to at least
 * 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FolderLaunch {
    /// <summary>
    /// Every colour field is mutable and shared by all painting code. Anything that caches a Color
    /// must re-read it after Apply.
    /// </summary>
    static class Theme {
        public static Color Paper=ColorTranslator.FromHtml("#F5F2E9"), Ink=ColorTranslator.FromHtml("#172B2A"),
            Forest=ColorTranslator.FromHtml("#123F3B"), Deep=ColorTranslator.FromHtml("#082C2C"), Lime=ColorTranslator.FromHtml("#C2DC84"),
            Line=ColorTranslator.FromHtml("#CBD2C8"), Muted=ColorTranslator.FromHtml("#536761"), Hover=ColorTranslator.FromHtml("#E3EBE0"),
            Danger=ColorTranslator.FromHtml("#A5362E"), White=ColorTranslator.FromHtml("#FAF9F3"), Rail=ColorTranslator.FromHtml("#8CA8A0"),
            GreenPrint=ColorTranslator.FromHtml("#467C73"), PaleLime=ColorTranslator.FromHtml("#D8E6B5"), Gold=ColorTranslator.FromHtml("#C1AD7B"),
            GoldDark=ColorTranslator.FromHtml("#8B784B"), Celadon=ColorTranslator.FromHtml("#DDE7CE"), Jade=ColorTranslator.FromHtml("#326D63"),
            Mist=ColorTranslator.FromHtml("#E8EAE0");
        /// <summary>
        /// Index of the active style, written only by Apply and clamped to 0–2. Display reads it to
        /// pick a font family.
        /// </summary>
        public static int Current=0;
        /// <summary>
        /// These values match the StyleNames indices and the row order inside Apply.
        /// </summary>
        public static class Style{public const int Default=0,SignalBlack=1,Masses=2;}
        public static readonly string[] StyleNames=new[]{"幽绿档案","孤星 · 星核调查局","众生行记 · 万象圣堂"};
        /// <summary>
        /// Keys ignore case, so "#ffffff" and "#FFFFFF" share one entry.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string,Color> ColorCache=
            new System.Collections.Generic.Dictionary<string,Color>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caps CutRecord's fold at twice the width, matching its 2:1 corner slant.
        /// </summary>
        public const float CutSlope=2f;
        /// <summary>
        /// A missing file, an unreadable file, non-numeric text or a value outside 0–2 all yield 0.
        /// The result is not applied, so callers must pass it to Apply.
        /// </summary>
        public static int ReadStyle(string config){
            try{int n;return int.TryParse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(config),"style.txt")),out n)&&n>=0&&n<3?n:0;}
            catch{return 0;}
        }
        /// <summary>
        /// Writes to a temporary file and then swaps it in. File.Replace gets no backup name, so no
        /// ".bak" is kept here.
        /// </summary>
        public static void SaveStyle(string config,int n){
            if(n<0||n>=3)throw new ArgumentException("style");string target=Path.Combine(Path.GetDirectoryName(config),"style.txt");
            string temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{
                File.WriteAllText(temp,n.ToString());
                if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);
            }finally{if(File.Exists(temp))File.Delete(temp);}
        }
        /// <summary>
        /// Returns a new 25-element array in the same order as Apply's rows, so element i matches
        /// column i of the active row.
        /// </summary>
        public static Color[] Colors(){return new[]{Paper,Ink,Forest,Deep,Lime,Line,Muted,Hover,Danger,White,Rail,GreenPrint,PaleLime,Gold,GoldDark,Celadon,Jade,Mist,PaperRule,ReliefLight,ReliefDark,RouteInk,PlateInk,PlateMid,Quiet};}
        public static void Apply(int n){
            // Out-of-range input is clamped, so Apply(5) selects style 2 and Apply(-1) selects
            // style 0. Each row must hold exactly 25 hex strings.
            Current=Math.Max(0,Math.Min(2,n));string[][] p={
                new[]{"#F5F2E9","#172B2A","#123F3B","#082C2C","#C2DC84","#CBD2C8","#536761","#E3EBE0","#A5362E","#FAF9F3","#8CA8A0","#467C73","#D8E6B5","#C1AD7B","#8B784B","#DDE7CE","#326D63","#E8EAE0","#E0E1D7","#E9EBDA","#B4C0AE","#8CBAAB","#0C3536","#205B56","#DFE5D8"},
                new[]{"#171A1B","#F6EAD6","#F0E3CF","#CFBCA0","#923C1D","#4D514E","#C6B8A3","#32312D","#A5362E","#222627","#817F71","#A49B88","#615342","#FF985B","#FF985B","#30302C","#B5A58A","#30302C","#303533","#30302C","#505249","#978A73","#CDBB9A","#B9A789","#343630"},
                new[]{"#F4F3EF","#191D25","#192C65","#142047","#C8E6F6","#C7CDD6","#505968","#E1E8F1","#A5362E","#FFFFFF","#879CB4","#557FA9","#D6E8FA","#168CCB","#005F94","#E1E8F1","#00728D","#E4ECEE","#DCE2EA","#E1EAED","#B8CBCD","#7BAFCC","#122C58","#254D86","#DCE7E8"}};
            var c=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(p[Current],ColorTranslator.FromHtml));
            // Assignment positions must match the column order of the rows. Adding a colour means
            // adding a column to all three rows and updating Colors.
            Paper=c[0];Ink=c[1];Forest=c[2];Deep=c[3];Lime=c[4];Line=c[5];Muted=c[6];Hover=c[7];Danger=c[8];White=c[9];Rail=c[10];GreenPrint=c[11];
            PaleLime=c[12];Gold=c[13];GoldDark=c[14];Celadon=c[15];Jade=c[16];Mist=c[17];
            PaperRule=c[18];ReliefLight=c[19];ReliefDark=c[20];RouteInk=c[21];PlateInk=c[22];PlateMid=c[23];Quiet=c[24];
        }
        /// <summary>
        /// Style 2 uses a different family, and size is floored at 9 pixels. The caller owns and
        /// must dispose the returned Font.
        /// </summary>
        public static Font Display(float n){return new Font(Current==2?"SimSun":"Noto Sans SC",Math.Max(9,n),FontStyle.Bold,GraphicsUnit.Pixel);}
        /// <summary>
        /// Quiet and the six fields below are also overwritten by Apply, at positions 24 and 18–23.
        /// </summary>
        public static Color Quiet=ColorTranslator.FromHtml("#DFE5D8");
        public static Color PaperRule=ColorTranslator.FromHtml("#E0E1D7"), ReliefLight=ColorTranslator.FromHtml("#E9EBDA"),
            ReliefDark=ColorTranslator.FromHtml("#B4C0AE"), RouteInk=ColorTranslator.FromHtml("#8CBAAB"),
            PlateInk=ColorTranslator.FromHtml("#0C3536"), PlateMid=ColorTranslator.FromHtml("#205B56");
        /// <summary>
        /// The cache stops growing at 512 entries. After that, new strings are parsed on every call
        /// but still returned correctly.
        /// </summary>
        public static Color C(string hex){
            Color c;
            if(ColorCache.TryGetValue(hex,out c))return c;
            c=ColorTranslator.FromHtml(hex);
            if(ColorCache.Count<512)ColorCache[hex]=c;
            return c;
        }
        /// <summary>
        /// A zero or negative size draws nothing, as in BoxLine.
        /// </summary>
        public static void Rect(Graphics g,Color c,float x,float y,float w,float h){if(w<=0||h<=0)return;using(var b=new SolidBrush(c))g.FillRectangle(b,x,y,w,h);}
        public static void BoxLine(Graphics g,Color c,float pen,float x,float y,float w,float h){if(w<=0||h<=0)return;using(var p=new Pen(c,Math.Max(1f,pen)))g.DrawRectangle(p,x,y,w,h);}
        /// <summary>
        /// Draws open sides rising from the bottom to 48% of the height, then two Béziers meeting
        /// at the top centre. The figure is never closed, so no bottom edge is drawn.
        /// </summary>
        public static void Arch(Graphics g,Color c,float width,float x,float y,float w,float h){
            if(w<=0||h<=0)return;using(var p=new System.Drawing.Drawing2D.GraphicsPath()){p.StartFigure();
                p.AddLine(x,y+h,x,y+h*.48f);p.AddBezier(x,y+h*.48f,x,y+h*.21f,x+w*.34f,y+h*.16f,x+w*.5f,y);
                p.AddBezier(x+w*.5f,y,x+w*.66f,y+h*.16f,x+w,y+h*.21f,x+w,y+h*.48f);p.AddLine(x+w,y+h*.48f,x+w,y+h);
                Outline(g,c,width,p);}
        }
        /// <summary>
        /// Rotates about (cx,cy) by angle degrees and draws the ellipse centred on the new origin.
        /// Restore puts the caller's transform back.
        /// </summary>
        public static void Orbit(Graphics g,Color c,float weight,float cx,float cy,float rx,float ry,float angle){
            var st=g.Save();g.TranslateTransform(cx,cy);g.RotateTransform(angle);
            using(var p=new Pen(c,Math.Max(1,weight)))g.DrawEllipse(p,-rx,-ry,rx*2,ry*2);g.Restore(st);
        }
        /// <summary>
        /// The angle is in degrees, and screen y points down. Polar(0,0,10,-90) gives (0,-10),
        /// directly above the centre.
        /// </summary>
        public static PointF Polar(float x,float y,float r,double angle){
            double a=angle*Math.PI/180;
            return new PointF(x+(float)Math.Cos(a)*r,y+(float)Math.Sin(a)*r);
        }
        /// <summary>
        /// Draws a ring, then eight kites with tips at 91% of r and waists at 35% of r, ±22.5°
        /// either side. They alternate ink and accent, starting with ink pointing straight up. A
        /// diamond of 22% r covers their meeting point.
        /// </summary>
        public static void Rosette(Graphics g,float x,float y,float r,Color ink,Color accent,float s){
            Arc(g,ink,Math.Max(1,s),x-r,y-r,r*2,0,360);
            for(int i=0;i<8;i++){
                var outer=Polar(x,y,r*.91f,i*45-90);
                var left=Polar(x,y,r*.35f,i*45-67.5);
                var right=Polar(x,y,r*.35f,i*45-112.5);
                Face(g,i%2==0?ink:accent,outer,left,new PointF(x,y),right);
            }
            Diamond(g,accent,x,y,r*.22f);
        }
        /// <summary>
        /// Cuts the top-right and bottom-left corners at a 2:1 slope. For w=10, h=30 and fold=40,
        /// the fold becomes min(40, min(30, 20)) = 20.
        /// </summary>
        public static void CutRecord(Graphics g,Color c,float x,float y,float w,float h,float fold){
            fold=Math.Min(fold,Math.Min(h,w*CutSlope));
            Face(g,c,new PointF(x,y),new PointF(x+w-fold/2,y),new PointF(x+w,y+fold),new PointF(x+w,y+h),new PointF(x+fold/2,y+h),new PointF(x,y+h-fold));
        }
        /// <summary>
        /// Truncates to integers and keeps width and height at least 1, so Txt does not skip the
        /// text.
        /// </summary>
        public static void Type(Graphics g,string t,Font f,Color c,float x,float y,float w,float h,
                                TextFormatFlags flags=TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter){
            Txt(g,t,f,c,new Rectangle((int)x,(int)y,Math.Max(1,(int)w),Math.Max(1,(int)h)),flags);
        }
        public static void Arc(Graphics g,Color c,float weight,float x,float y,float diameter,float start,float sweep){
            if(diameter<=0)return;using(var p=new Pen(c,Math.Max(1,weight)))g.DrawArc(p,x,y,diameter,diameter,start,sweep);
        }
        public static void RingNode(Graphics g,Color c,float x,float y,float r,float s){
            using(var p=new Pen(c,Hair(s)))g.DrawEllipse(p,x-r,y-r,r*2,r*2);
        }
        public static void RuleMark(Graphics g,Color c,float x,float y,float s){
            Rule(g,c,Hair(s),x-5*s,y,x+5*s,y);Rule(g,c,Hair(s),x,y-5*s,x,y+5*s);
        }
        /// <summary>
        /// A fold of half the height gives the 2:1 slant shared by CutTag, CutPanel and Slash.
        /// </summary>
        public static float Cut(float height){return height/2f;}
        /// <summary>
        /// Relative luminance of the sRGB channels after gamma linearization, ranging from 0 for
        /// black to 1 for white.
        /// </summary>
        public static double Lum(Color c){
            Func<int,double> f=v=>{double x=v/255.0;return x<=.04045?x/12.92:Math.Pow((x+.055)/1.055,2.4);};
            return .2126*f(c.R)+.7152*f(c.G)+.0722*f(c.B);
        }
        /// <summary>
        /// Ranges from 1 to 21. White against black gives 1.05 / 0.05 = 21.
        /// </summary>
        public static double Contrast(Color a,Color b){double x=Lum(a),y=Lum(b);return(Math.Max(x,y)+.05)/(Math.Min(x,y)+.05);}
        /// <summary>
        /// The right edge slants inward towards the bottom. With h=20, the bottom-right point is at
        /// x+w-10.
        /// </summary>
        public static void CutTag(Graphics g,Color c,float x,float y,float w,float h){
            float fold=Cut(h);
            Face(g,c,new PointF(x,y),new PointF(x+w,y),new PointF(x+w-fold,y+h),new PointF(x,y+h));
        }
        /// <summary>
        /// Only the top-left corner is slanted, with the top edge starting at x+fold.
        /// </summary>
        public static void CutPanel(Graphics g,Color c,float x,float y,float w,float h){
            float fold=Cut(h);
            Face(g,c,new PointF(x+fold,y),new PointF(x+w,y),new PointF(x+w,y+h),new PointF(x,y+h));
        }
        /// <summary>
        /// Vertical lines step leftward from the right edge, so the grid aligns to the right.
        /// Neither border gets a line. The clip keeps strokes inside the area, and an area smaller
        /// than one step is skipped.
        /// </summary>
        public static void Grid(Graphics g, RectangleF area, float step, float scale){
            if(area.Width<step||area.Height<step)return;
            var state=g.Save();g.SetClip(area);
            for(float x=area.Right-step;x>area.Left;x-=step)Rule(g,PaperRule,Hair(scale),x,area.Top,x,area.Bottom);
            for(float y=area.Top+step;y<area.Bottom;y+=step)Rule(g,PaperRule,Hair(scale),area.Left,y,area.Right,y);
            g.Restore(state);
        }
        public static void Outline(Graphics g,Color c,float weight,System.Drawing.Drawing2D.GraphicsPath p){
            using(var pen=new Pen(c,Math.Max(1,weight))){pen.LineJoin=System.Drawing.Drawing2D.LineJoin.Miter;g.DrawPath(pen,p);}
        }
        public static float Hair(float scale){return Math.Max(1,scale);}
        /// <summary>
        /// At least 2 and twice the scale, while Hair is at least 1.
        /// </summary>
        public static float Key(float scale){return Math.Max(2,2*scale);}
        public static void Face(Graphics g,Color c,params PointF[] points){using(var b=new SolidBrush(c))g.FillPolygon(b,points);}
        public static void Stroke(Graphics g,Color c,float weight,params PointF[] points){
            using(var p=new Pen(c,Math.Max(1,weight))){p.LineJoin=System.Drawing.Drawing2D.LineJoin.Miter;g.DrawLines(p,points);}
        }
        public static void Rule(Graphics g,Color c,float weight,float x1,float y1,float x2,float y2){
            using(var p=new Pen(c,Math.Max(1,weight)))g.DrawLine(p,x1,y1,x2,y2);
        }
        /// <summary>
        /// An L-shaped mark whose arms point by the signs of dx and dy. With dx=1 and dy=1 and s=1,
        /// it runs from (x,y+8) to the corner and then to (x+8,y).
        /// </summary>
        public static void Corner(Graphics g,Color c,float s,int x,int y,int dx,int dy,int length=8){
            float m=length*s;Stroke(g,c,Math.Max(1,s),new PointF(x,y+dy*m),new PointF(x,y),new PointF(x+dx*m,y));
        }
        /// <summary>
        /// A parallelogram whose top edge is shifted right by half its height.
        /// </summary>
        public static void Slash(Graphics g,Color c,float x,float y,float w,float h){
            float fold=Cut(h);
            Face(g,c,new PointF(x,y+h),new PointF(x+w,y+h),new PointF(x+w+fold,y),new PointF(x+fold,y));
        }
        public static void Diamond(Graphics g,Color c,float x,float y,float r){
            using(SolidBrush b=new SolidBrush(c))g.FillPolygon(b,new[]{new PointF(x,y-r),new PointF(x+r,y),new PointF(x,y+r),new PointF(x-r,y)});
        }
        public static Color Tint(Color c,int a){return Color.FromArgb(a,c);}
        /// <summary>
        /// Unlike the other strokes, the width is used as given. The pattern of 2 on and 2 off is
        /// measured in multiples of that width.
        /// </summary>
        public static void Dash(Graphics g,Color c,float weight,float x1,float y1,float x2,float y2){
            using(var p=new Pen(c,weight)){p.DashPattern=new float[]{2,2};p.StartCap=System.Drawing.Drawing2D.LineCap.Flat;p.EndCap=System.Drawing.Drawing2D.LineCap.Flat;g.DrawLine(p,x1,y1,x2,y2);}
        }
        /// <summary>
        /// Splits the width in proportion to counts and leaves a 2-pixel gap after each segment.
        /// Colours cycle through three palette entries. With width=100, counts {1,3} and total=4,
        /// segments start at 0 and 25 and are 23 and 73 wide.
        /// </summary>
        public static void IndexBand(Graphics g,float x,float y,float width,float height,int[] counts,int total){
            if(total<=0||width<=0)return;int start=0;
            for(int i=0;i<counts.Length;i++){
                float from=x+width*start/total;start+=counts[i];
                float to=x+width*start/total;
                using(var b=new SolidBrush(i%3==0?Forest:(i%3==1?GreenPrint:Rail)))
                    g.FillRectangle(b,from,y,Math.Max(0,to-from-2),height);
            }
        }
        /// <summary>
        /// Math.Round rounds halves to even, so Scale(5,0.5) gives 2.
        /// </summary>
        public static int Scale(int v,float scale){return (int)Math.Round(v*scale);}
        /// <summary>
        /// Pixel-unit fonts floored at 9. Num floors at 12, and F uses points with no floor.
        /// </summary>
        public static Font PX(float n,bool bold=false){return new Font("Noto Sans SC",Math.Max(9,n),bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);}
        public static Font Num(float n){return new Font("Noto Sans SC",Math.Max(12,n),FontStyle.Bold,GraphicsUnit.Pixel);}
        public static Font Mono(float n,bool bold=false){return new Font("Cascadia Mono",Math.Max(9,n),bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);}
        public static Font F(float n,bool bold=false){return new Font("Noto Sans SC",n,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Point);}
        public static void Poly(Graphics g,Color c,params Point[] p){using(var b=new SolidBrush(c))g.FillPolygon(b,p);}
        public static void Fill(Graphics g,Color c,Rectangle r){using(var b=new SolidBrush(c))g.FillRectangle(b,r);}
        /// <summary>
        /// Forces single-line output with no padding, and "&amp;" is drawn literally instead of as
        /// a mnemonic.
        /// </summary>
        public static void Txt(Graphics g,string s,Font f,Color c,Rectangle r,TextFormatFlags flags=TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter){
            if(r.Width>0&&r.Height>0)TextRenderer.DrawText(g,s,f,r,c,flags|TextFormatFlags.NoPadding|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix);
        }
        /// <summary>
        /// Folder silhouette with its tab across the left third. The 3–8 pixel offsets do not scale
        /// with w or h.
        /// </summary>
        public static void Folder(Graphics g,int x,int y,int w,int h,Color c){
            using(var p=new System.Drawing.Drawing2D.GraphicsPath()){p.AddLines(new[]{new Point(x,y+h),new Point(x,y+4),new Point(x+4,y),new Point(x+w/3,y),new Point(x+w/3+4,y+5),new Point(x+w-3,y+5),new Point(x+w,y+8),new Point(x+w,y+h)});p.CloseFigure();using(var b=new SolidBrush(c))g.FillPath(b,p);}
        }
    }
    /// <summary>
    /// Double buffering paints off-screen before display, and ResizeRedraw repaints the whole panel
    /// on every size change.
    /// </summary>
    class Canvas:Panel{public Canvas(){DoubleBuffered=true;ResizeRedraw=true;}}
}
