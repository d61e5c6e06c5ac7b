/*
 * Paints a header banner whose layout scales from its height, showing a title, the total Count,
 * GroupCount and a per-group breakdown taken from Distribution. OnPaint clears the control, works
 * out the scale s, the margin m and the bottom line, and then does one of two things. For the
 * default style it draws the forest-and-lime layout itself. For any other style it passes the same
 * values to DrawAlternate, which picks the survey layout for SignalBlack and the cathedral layout
 * otherwise. All layouts read the three public fields only while painting. Decorative blocks
 * follow a save, clip, draw, restore pattern, so each clip ends before the next block starts.
 */
using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Windows.Forms;

namespace FolderLaunch {
internal class Head : Canvas {
 /// <summary>
 /// Count is the big printed number and the divisor for every breakdown. Each Distribution entry n
 /// is drawn as the share n/Count, so segments reach the full length or circle only when the
 /// entries add up to Count. The empty default draws no segments, and in the alternate layouts a
 /// Count of zero skips the breakdowns.
 /// </summary>
 public int Count; public int GroupCount; public int[] Distribution = new int[0];
 /// <summary>
 /// s is 1 at a height of 170 px and 0.8 at 136 px; 0.8 is the cutoff below which the optional fine
 /// details further down are skipped. Non-default styles return here so none of the default drawing
 /// lands on top of them.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.Clear(Theme.Paper);g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;int w=Width,h=Height;float s=h/170f;int m=Theme.Scale(25,s),bottom=h-Theme.Scale(15,s);if(Theme.Current!=Theme.Style.Default){DrawAlternate(g,w,h,s,m,bottom);return;}
  // mx is the left edge of the right-hand count panel. The band's bottom edge sits at slash, 29
  // units left of mx, and its top edge at slashFar, shifted right by Theme.Cut(bottom), which
  // makes the band lean. markClear is the gap from markSL to 8 units short of slashFar, floored at
  // 0 so the clip width is never negative.
  int mw=Theme.Scale(214,s),mx=w-mw;float slashSh=29f*s,slash=mx-slashSh;float slashFar=slash+Theme.Cut(bottom),limeW=20f*s,markSL=mx-188f*s;float markClear=Math.Max(0,slashFar-markSL-8f*s);
  // Faint arcs, axis rules and a ring node, clipped to the strip left of the slanted band so they
  // stop before reaching it.
  if(s>=.8f){var sv=g.Save();g.SetClip(new RectangleF(markSL,0,Math.Max(0,markClear),bottom));float ycx=mx-104f*s,ycy=bottom-51f*s,yr=69f*s;Theme.Arc(g,Theme.PaperRule,Theme.Hair(s),ycx-yr,ycy-yr,yr*2,175,180);Theme.Arc(g,Theme.Gold,Theme.Hair(s),ycx-yr,ycy-yr,yr*2,207,39);Theme.Arc(g,Theme.PaperRule,Theme.Hair(s),ycx-yr-12*s,ycy-yr-12*s,yr*2+24*s,228,84);Theme.Rule(g,Theme.PaperRule,Theme.Hair(s),ycx,12*s,ycx,bottom-5*s);Theme.Rule(g,Theme.PaperRule,Theme.Hair(s),markSL,ycy,slashFar,ycy);Theme.RingNode(g,Theme.GoldDark,ycx,ycy-yr,2.5f*s,s);g.Restore(sv);}
  // The band, the darker strip along its leading edge and the accent rules are painted before the
  // plate. The concentric route arcs are clipped to the band polygon, so they show only inside it.
  Theme.Face(g,Theme.Forest,new[]{new PointF(slashFar,0),new PointF(w,0),new PointF(w,bottom),new PointF(slash,bottom)});Theme.Face(g,Theme.Deep,new[]{new PointF(slashFar,0),new PointF(slashFar+limeW,0),new PointF(slash+limeW,bottom),new PointF(slash,bottom)});Theme.Rule(g,Theme.Lime,Theme.Key(s),slashFar+3f*s,0,slashFar+3f*s-Theme.Cut(36f*s),36f*s);Theme.Rule(g,Theme.RouteInk,Theme.Hair(s),slashFar+limeW+4f*s,0,slash+limeW+4f*s,bottom);{float ty=bottom-22f*s,tx=slash+limeW+4f*s+Theme.Cut(22f*s);Theme.Rule(g,Theme.PaleLime,Theme.Key(s),tx,ty,slash+limeW+4f*s,bottom);}float plateFar=w-10f*s,plateSL=plateFar-Theme.Cut(bottom);Theme.Face(g,Theme.PlateInk,new[]{new PointF(plateFar,0),new PointF(w,0),new PointF(w,bottom),new PointF(plateSL,bottom)});using(var clip=new GraphicsPath()){clip.AddPolygon(new[]{new PointF(slashFar,0),new PointF(w,0),new PointF(w,bottom),new PointF(slash,bottom)});var sv=g.Save();g.SetClip(clip);float cx=w-21f*s,cy=bottom-25f*s,R=64f*s;Theme.Arc(g,Theme.Tint(Theme.RouteInk,55),Theme.Hair(s),cx-R,cy-R,R*2,145,112);Theme.Arc(g,Theme.Tint(Theme.RouteInk,42),Theme.Hair(s),cx-R-12*s,cy-R-12*s,2*(R+12*s),147,108);Theme.Arc(g,Theme.Gold,Theme.Hair(s),cx-R-12*s,cy-R-12*s,2*(R+12*s),192,20);Theme.Rule(g,Theme.Tint(Theme.RouteInk,68),Theme.Hair(s),slash+32*s,bottom-8*s,w-26*s,bottom-8*s);g.Restore(sv);}Theme.Corner(g,Theme.Gold,s,w-Theme.Scale(13,s),Theme.Scale(12,s),-1,1,15);Theme.Corner(g,Theme.Gold,s,w-Theme.Scale(13,s),bottom-Theme.Scale(10,s),-1,-1,15);
  if(s>=.8f){Theme.Rule(g,Theme.RouteInk,Theme.Hair(s),w-68*s,16*s,w-22*s,16*s);Theme.Rule(g,Theme.PaleLime,Theme.Key(s),w-32*s,16*s,w-22*s,16*s);}
  // Footer rail: a forest bar between the margins, at least 1 px wide so a very narrow control
  // still gets a valid rectangle. A lime wedge at its right end has a top edge shortened by
  // Theme.Cut(wh), and a hairline with a gold lead and diamond runs 4 units above it.
  int wy=h-Theme.Scale(9,s),wh=Theme.Scale(7,s);Theme.Fill(g,Theme.Forest,new Rectangle(m,wy,Math.Max(1,w-2*m),wh));float wcut=54f*s;int wx=w-m;Theme.Face(g,Theme.Lime,new[]{new PointF(wx-wcut+Theme.Cut(wh),wy),new PointF(wx,wy),new PointF(wx,wy+wh),new PointF(wx-wcut,wy+wh)});Theme.Rule(g,Theme.Rail,Theme.Hair(s),m,wy-4*s,w-m,wy-4*s);Theme.Rule(g,Theme.GoldDark,Theme.Hair(s),m,wy-4*s,m+44*s,wy-4*s);Theme.Diamond(g,Theme.GoldDark,m+47*s,wy-4*s,1.8f*s);
  // Vertical forest bar in the left margin, with a lime cap over its top 14 units.
  Theme.Fill(g,Theme.Forest,new Rectangle(m+Theme.Scale(6,s),Theme.Scale(31,s),Theme.Scale(8,s),Theme.Scale(98,s)));Theme.Fill(g,Theme.Lime,new Rectangle(m+Theme.Scale(6,s),Theme.Scale(31,s),Theme.Scale(8,s),Theme.Scale(14,s)));
  // tw keeps 125 units clear before the panel. The title size is the smaller of 57s and tw/5.2, so
  // a narrow column shrinks the five-character title before EndEllipsis has to cut it. For
  // example, tw = 208 at s = 1 gives 40 px instead of 57.
  int tx2=m+Theme.Scale(30,s),tw=Math.Max(1,mx-tx2-Theme.Scale(125,s));using(var f=Theme.PX(Math.Min(57f*s,tw/5.2f),true))Theme.Txt(g,"一键文件夹",f,Theme.Ink,new Rectangle(tx2,Theme.Scale(20,s),tw,Theme.Scale(74,s)),TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
  using(var f=Theme.PX(21*s,true))Theme.Txt(g,"本地工作台 · 共 "+Count+" 个位置",f,Theme.Ink,new Rectangle(tx2,Theme.Scale(96,s),Math.Max(1,mx-tx2-Theme.Scale(110,s)),Theme.Scale(39,s)),TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
  // The eyebrow needs s ≥ 0.8 and tw above 215 units. Its trailing gold rule starts at 226 units
  // and appears only when tw exceeds 248s, which leaves it room to run to the column's right end.
  if(s>=.8f&&tw>Theme.Scale(215,s)){using(var f=Theme.Mono(10*s,false))Theme.Txt(g,"FOLDER INDEX / LOCAL WORKSPACE",f,Theme.Muted,new Rectangle(tx2,Theme.Scale(3,s),tw,Theme.Scale(15,s)),TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);float eyebrowR=tx2+tw;if(tw>248*s)Theme.Rule(g,Theme.Gold,Theme.Hair(s),tx2+226*s,12*s,eyebrowR,12*s);}
  // idxR is capped both 180 units before the panel and 270 units after the text start.
  int iy=Theme.Scale(143,s),idxR=Math.Min(mx-Theme.Scale(180,s),tx2+Theme.Scale(270,s));
  // The index band is drawn only when more than 90 units are available. It begins 48 units in,
  // after the forest dash and the lime square, and gets at least 3 px of height.
  if(idxR>tx2+Theme.Scale(90,s)){Theme.Rule(g,Theme.Forest,Theme.Key(s),tx2,iy,tx2+32*s,iy);Theme.Fill(g,Theme.Lime,new Rectangle(tx2+Theme.Scale(35,s),iy-Theme.Scale(2,s),Theme.Scale(6,s),Theme.Scale(5,s)));Theme.IndexBand(g,tx2+48f*s,iy-2*s,idxR-tx2-48f*s,Math.Max(3,3f*s),Distribution,Count);}
  // bookL and bookTop stand the front folder on the bottom line, 169 units left of the panel.
  // bookO and bookU place a back folder 40 units right and 36 units up, so it shows behind the
  // front one.
  float bookW=132f*s,bookH=88f*s,bookL=mx-169f*s,bookTop=bottom-bookH,bookO=bookL+40f*s,bookU=bookTop-36f*s;
  // The back shape is painted first so the front shape overlaps it. Its 5-unit paper-coloured
  // outline with mitred joins separates the two shapes, and its inner tab stroke is clipped to the
  // shape.
  using(var shadow=new GraphicsPath()){shadow.AddPolygon(new[]{new PointF(bookO,bookU+23*s),new PointF(bookO+11.5f*s,bookU),new PointF(bookO+53*s,bookU),new PointF(bookO+67*s,bookU+14*s),new PointF(bookO+116*s,bookU+14*s),new PointF(bookO+116*s,bookU+94*s),new PointF(bookO,bookU+94*s)});using(var b=new SolidBrush(Theme.Lime))g.FillPath(b,shadow);using(var p=new Pen(Theme.Paper,5*s)){p.LineJoin=LineJoin.Miter;g.DrawPath(p,shadow);}var sv=g.Save();g.SetClip(shadow);Theme.Stroke(g,Theme.Deep,Theme.Hair(s),new PointF(bookO+9*s,bookU+30*s),new PointF(bookO+20*s,bookU+8*s),new PointF(bookO+49*s,bookU+8*s),new PointF(bookO+63*s,bookU+22*s),new PointF(bookO+106*s,bookU+22*s));Theme.Rule(g,Theme.Deep,Theme.Key(s),bookO+88*s,bookU+29*s,bookO+106*s,bookU+29*s);g.Restore(sv);}
  using(var openBook=new GraphicsPath()){openBook.AddPolygon(new[]{new PointF(bookL,bookTop+bookH),new PointF(bookL,bookTop+24*s),new PointF(bookL+12*s,bookTop),new PointF(bookL+53*s,bookTop),new PointF(bookL+68*s,bookTop+15*s),new PointF(bookL+bookW,bookTop+15*s),new PointF(bookL+bookW,bookTop+bookH)});using(var b=new SolidBrush(Theme.Forest))g.FillPath(b,openBook);using(var p=new Pen(Theme.Paper,5*s)){p.LineJoin=LineJoin.Miter;g.DrawPath(p,openBook);}
   // Clipped to the front folder, a darker triangle fills the lower-right corner. pageCut lies
   // Theme.Cut(bookH − 15s) left of the right edge, and a paper line marks the fold. The tab
   // outline is then traced twice at an offset, and the lime square is kept at least 3 px.
   var sv=g.Save();g.SetClip(openBook);float pageCut=bookL+bookW-Theme.Cut(bookH-15*s);Theme.Face(g,Theme.Deep,new[]{new PointF(bookL+bookW,bookTop+15*s),new PointF(bookL+bookW,bookTop+bookH),new PointF(pageCut,bookTop+bookH)});Theme.Rule(g,Theme.Paper,Math.Max(3f,4f*s),pageCut,bookTop+bookH,bookL+bookW,bookTop+15*s);Theme.Stroke(g,Theme.PlateInk,Theme.Key(s),new PointF(bookL+9*s,bookTop+bookH-21*s),new PointF(bookL+9*s,bookTop+26*s),new PointF(bookL+18*s,bookTop+8*s),new PointF(bookL+49*s,bookTop+8*s),new PointF(bookL+64*s,bookTop+23*s),new PointF(bookL+bookW-13*s,bookTop+23*s));Theme.Stroke(g,Theme.RouteInk,Theme.Hair(s),new PointF(bookL+12*s,bookTop+bookH-23*s),new PointF(bookL+12*s,bookTop+27*s),new PointF(bookL+20*s,bookTop+11*s),new PointF(bookL+48*s,bookTop+11*s),new PointF(bookL+63*s,bookTop+26*s),new PointF(bookL+bookW-14.5f*s,bookTop+26*s));Theme.Rule(g,Theme.Gold,Theme.Hair(s),bookL+16f*s,bookTop+bookH-12*s,bookL+48*s,bookTop+bookH-12*s);Theme.Diamond(g,Theme.Gold,bookL+16*s,bookTop+bookH-12*s,2.4f*s);Theme.Fill(g,Theme.Lime,new Rectangle((int)(bookL+53*s),(int)(bookTop+bookH-14*s),Math.Max(3,Theme.Scale(5,s)),Math.Max(3,Theme.Scale(5,s))));g.Restore(sv);}
  // Count is formatted with "00", so 7 prints as "07". The font size is min(121s, (mw −
  // 18s)/max(1.2, digits × 0.64)). With two digits, s = 1 and mw of 214 this gives min(121, 153) =
  // 121; five digits give a divisor of 3.2 and about 61 px, so wide counts stay inside the panel.
  Rectangle countBox=new Rectangle(mx+Theme.Scale(4,s),Theme.Scale(1,s),mw-Theme.Scale(16,s),bottom-Theme.Scale(22,s));using(var f=Theme.Num(Math.Min(121f*s,(mw-18f*s)/Math.Max(1.2f,Count.ToString("00").Length*.64f))))Theme.Txt(g,Count.ToString("00"),f,Theme.Paper,countBox,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
  if(s>=.8f){using(var f=Theme.Mono(9.5f*s,true))Theme.Txt(g,"LOCAL POSITIONS",f,Theme.PaleLime,new Rectangle(mx+Theme.Scale(14,s),bottom-Theme.Scale(22,s),mw-Theme.Scale(36,s),Theme.Scale(18,s)),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);}}
 /// <summary>
 /// DrawSurvey is a dark layout: the title sits in a left column 45% of the text width, and the
 /// dial sits right of baseline.
 /// </summary>
 void DrawAlternate(Graphics g,int w,int h,float s,int m,int bottom){if(Theme.Current==Theme.Style.SignalBlack)DrawSurvey(g,w,h,s,m,bottom);else DrawCathedral(g,w,h,s,m,bottom);}void DrawSurvey(Graphics g,int w,int h,float s,int m,int bottom){
// Everything up to the Restore is clipped to the region right of baseline and above outer (134
// units), so the larger rings are cut off at that height. The dark face leans by Theme.Cut(outer)
// and carries two parallel edge rules 12 units apart.
Color background=Theme.C("#101617"),ivory=Theme.C("#F0E5D0"),orange=Theme.C("#FF985B"),rule=Theme.C("#596561"),dark=Theme.C("#293430"),coordinate=Theme.C("#C6B8A3");g.Clear(background);float left=m,right=w-m,text=right-left,column=text*.45f,baseline=left+column;float cx=right-116*s,cy=71*s,site=58*s,outer=134*s;var sv=g.Save();g.SetClip(new RectangleF(baseline,0,Math.Max(1,right-baseline),outer));Theme.Face(g,dark,new[]{new PointF(baseline+Theme.Cut(outer),0),new PointF(right,0),new PointF(right,outer),new PointF(baseline,outer)});Theme.Rule(g,rule,1,baseline+Theme.Cut(outer),0,baseline,outer);Theme.Rule(g,rule,1,baseline+Theme.Cut(outer)+12*s,0,baseline+12*s,outer);
for(int i=0;i<3;i++){float r=site+i*13*s;Theme.Arc(g,rule,1,cx-r,cy-r,2*r,0,360);}Theme.Rule(g,rule,1,baseline,cy,right,cy);Theme.Rule(g,rule,1,cx,0,cx,outer);
// The isometric chip is drawn only when more than 60 units separate baseline from chipR, which
// lies 29 units left of the site ring. Its half-width r is at most 29 units or 24% of that gap.
// Three outlines step up 9 units each, and an orange leader runs to a node at chipR.
float chipR=cx-site-29*s;if(chipR-baseline>60*s){float x=(chipR+baseline)/2+8*s,y=cy+11*s,r=Math.Min(29*s,(chipR-baseline)*.24f);Theme.Face(g,Theme.C("#38433E"),new[]{new PointF(x-r,y),new PointF(x,y-r*.5f),new PointF(x+r,y),new PointF(x,y+r*.5f)});for(int i=1;i<=3;i++){float yy=y-i*9*s;Theme.Stroke(g,i==3?coordinate:rule,1,new[]{new PointF(x-r,yy),new PointF(x,yy-r*.5f),new PointF(x+r,yy),new PointF(x,yy+r*.5f),new PointF(x-r,yy)});}Theme.Rule(g,rule,1,x,y-50*s,x,y+25*s);Theme.Rule(g,orange,1.5f*s,x+r,y,chipR,y);Theme.RingNode(g,orange,chipR,y,2.5f*s,s);using(var f=Theme.Mono(9*s,true))Theme.Type(g,"INDEX / "+GroupCount.ToString("00"),f,coordinate,baseline+18*s,109*s,chipR-baseline-20*s,16*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);}
Theme.Arc(g,ivory,1.5f*s,cx-site,cy-site,2*site,198,89);Theme.Arc(g,ivory,1.5f*s,cx-site,cy-site,2*site,18,89);
// Each group's arc sweeps 360·n/Count, starting at −90 (straight up, since GDI+ angles run
// clockwise) and advancing by running totals. Gaps come from moving the start by min(2, 12% of
// sweep) and shortening by min(4, 24%), with a floor of 0.3. With Count 10 and {4,6}, the arcs are
// drawn from −88 for 140° and from 56 for 212°. Ticks, one per position, appear only up to 60
// positions, and a background box then clears the centre for the number.
if(Count>0){int running=0;foreach(int n in Distribution){float start=-90+360f*running/Count,sweep=360f*n/Count;Theme.Arc(g,orange,Math.Max(2,5*s),cx-site-8*s,cy-site-8*s,2*(site+8*s),start+Math.Min(2,sweep*.12f),Math.Max(.3f,sweep-Math.Min(4,sweep*.24f)));running+=n;}if(Count<=60)for(int i=0;i<Count;i++){double a=-90+360.0*i/Count;var p1=Theme.Polar(cx,cy,site-4*s,a);var p2=Theme.Polar(cx,cy,site-12*s,a);Theme.Rule(g,coordinate,1,p1.X,p1.Y,p2.X,p2.Y);}}Theme.Face(g,background,new[]{new PointF(cx-43*s,cy-23*s),new PointF(cx+43*s,cy-23*s),new PointF(cx+43*s,cy+23*s),new PointF(cx-43*s,cy+23*s)});
// Size is 80s/max(1.4, digits × 0.65), capped at 51s; two digits give 57s, so the cap applies.
using(var f=Theme.Mono(Math.Min(51*s,80*s/Math.Max(1.4f,Count.ToString("00").Length*.65f)),true))Theme.Type(g,Count.ToString("00"),f,ivory,cx-44*s,cy-32*s,88*s,62*s,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
// Four nodes sit on the diagonals 14 units outside the site ring. The orange leader bends down to
// baseline, and a 5-unit orange bar marks the right edge before the clip is released.
foreach(int a0 in new[]{45,135,225,315}){var p=Theme.Polar(cx,cy,site+14*s,a0);Theme.RingNode(g,coordinate,p.X,p.Y,2.4f*s,s);}Theme.Stroke(g,orange,1.5f*s,new PointF(cx-55*s,cy+41*s),new PointF(cx-70*s,cy+71*s),new PointF(baseline+10*s,cy+71*s));Theme.Rect(g,orange,right-5*s,0,5*s,outer);g.Restore(sv);
Theme.Rect(g,orange,left,9*s,42*s,4*s);Theme.Rule(g,rule,1,left+48*s,11*s,baseline-8*s,11*s);DisplayArt.Type(g,"LONE TRAIL / LOCAL ARCHIVE",4,orange,new RectangleF(left,18*s,column,20*s),13*s,false);
using(var f=Theme.PX(Math.Min(53*s,column/5.2f),true))Theme.Type(g,"一键文件夹",f,ivory,left,38*s,column,62*s,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);using(var f=Theme.PX(14*s,false))Theme.Type(g,"孤星 · 知识源于探索",f,coordinate,left,103*s,column,24*s,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
// The bar breakdown uses the text width minus 125 units reserved for the regions label. Each
// group's bar starts at its running position, stops 3 units short of the next one and gets a tick.
// With lw = 375, Count 10 and {4,6}, the bars span 0–147 and 150–372.
Theme.Rule(g,rule,1,left,134*s,right,134*s);float lw=Math.Max(1,text-125*s);int run2=0;if(Count>0)foreach(int n in Distribution){float from=left+lw*run2/Count;run2+=n;float to=left+lw*run2/Count;Theme.Rect(g,orange,from,144*s,Math.Max(0,to-from-3*s),6*s);Theme.Rule(g,coordinate,1,from,153*s,from,158*s);}using(var f=Theme.Mono(10*s,true))Theme.Type(g,GroupCount.ToString("00")+" / REGIONS",f,coordinate,right-120*s,138*s,120*s,20*s,TextFormatFlags.VerticalCenter|TextFormatFlags.Right);Theme.Rule(g,rule,1,left,162*s,right,162*s);}
 void DrawCathedral(Graphics g,int w,int h,float s,int m,int bottom){
// DrawCathedral is a light layout: a title column 43% wide, with a rose window beside it.
Color ink=Theme.C("#191D25"),night=Theme.C("#192C65"),blue=Theme.C("#168CCB"),paper=Theme.Paper,red=Theme.C("#A32970"),morning=Theme.C("#DCE7F1"),quiet=Theme.C("#9CAFC8");
g.Clear(paper);
float left=m,right=w-m,text=right-left,column=text*.43f,baseline=left+column;
// This 134-unit-tall clip, right of baseline, covers all drawing up to the Restore below.
float cx=right-114*s,cy=68*s,outer=58*s;var save=g.Save();g.SetClip(new RectangleF(baseline,0,Math.Max(1,right-baseline),134*s));
// The night triangle rises from mouth, 134 units left of the right edge, to the top-right corner,
// and a red triangle sits in that corner.
Theme.Rect(g,morning,baseline,0,right-baseline,134*s);float mouth=right-134*s;Theme.Face(g,night,new[]{new PointF(mouth,134*s),new PointF(right,0),new PointF(right,134*s)});Theme.Face(g,red,new[]{new PointF(right-38*s,0),new PointF(right,0),new PointF(right,38*s)});Theme.Face(g,Theme.C("#C2D6E9"),new[]{new PointF(baseline,0),new PointF(baseline+64*s,0),new PointF(baseline,64*s)});
Theme.Rule(g,quiet,1,baseline,cy,right,cy);Theme.Rule(g,night,1,cx,0,cx,134*s);
float chipEnd=cx-outer-24*s;
// The arch chip needs more than 48 units between baseline and chipEnd, which lies 24 units left of
// the outer ring. Its half-width ah is min(43s, 44% of that gap).
if(chipEnd-baseline>48*s){float ar=(baseline+chipEnd)/2,ah=Math.Min(43*s,(chipEnd-baseline)*.44f);Theme.Face(g,Theme.C("#B1C9E1"),new[]{new PointF(baseline,134*s),new PointF(ar,cy),new PointF(chipEnd,134*s)});Theme.Arch(g,quiet,1,ar-ah,33*s,2*ah,99*s);Theme.Arc(g,night,1,ar-ah,cy-ah,2*ah,0,360);Theme.Arc(g,quiet,1,ar-ah*.72f,cy-ah*.72f,ah*1.44f,0,360);Theme.Rule(g,night,1,ar,cy-ah,ar,134*s);Theme.Diamond(g,blue,ar,cy,5*s);Theme.Rule(g,night,1,ar,cy,chipEnd,cy);Theme.Diamond(g,night,chipEnd,cy,3*s);using(var f=Theme.Mono(9*s,true))Theme.Type(g,GroupCount.ToString("00")+" / FOLIOS",f,night,baseline+8*s,108*s,chipEnd-baseline-12*s,15*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);}
// Three rings step inward 10 units each from outer; only the outermost is 2s thick.
for(int i=0;i<3;i++){float r=outer-i*10*s;Theme.Arc(g,night,i==0?2*s:1,cx-r,cy-r,2*r,0,360);}
// Eight kite petals at 45° steps, starting straight up. Each runs from p1 on the outer ring to
// points at 0.82 radius and ±22.5°, meeting at 0.61 radius, alternating night and blue.
for(int i=0;i<8;i++){double a=i*45-90;var p1=Theme.Polar(cx,cy,outer,a);var p2=Theme.Polar(cx,cy,outer*.61f,a);var p3=Theme.Polar(cx,cy,outer*.82f,a+22.5);var p4=Theme.Polar(cx,cy,outer*.82f,a-22.5);Theme.Face(g,i%2==0?night:blue,new[]{p1,p3,p2,p4});}
// A paper disc at 55% radius covers the petal tips and leaves room for the count. The Georgia size
// is 60s/max(1.3, digits × 0.64), capped at 41s with a 12 px floor: two digits give 41s, four give
// about 23s.
float inner=outer*.55f;using(var b=new SolidBrush(paper))g.FillEllipse(b,cx-inner,cy-inner,2*inner,2*inner);Theme.Arc(g,night,1.5f*s,cx-inner,cy-inner,2*inner,0,360);using(var f=new Font("Georgia",Math.Max(12f,Math.Min(41f*s,60f*s/Math.Max(1.3f,Count.ToString("00").Length*.64f))),FontStyle.Regular,GraphicsUnit.Pixel))Theme.Type(g,Count.ToString("00"),f,night,cx-34*s,cy-25*s,68*s,50*s,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);Theme.Arch(g,night,1.5f*s,cx-85*s,3*s,170*s,130*s);Theme.Arch(g,quiet,1,cx-96*s,-9*s,192*s,143*s);
Theme.Rule(g,night,1,baseline,125*s,right,125*s);Theme.Rule(g,night,1,baseline,130*s,right,130*s);
g.Restore(save);
// Left column, drawn after the clip is released: a header rule with its tab, the eyebrow, the
// title sized like the other layouts but capped at 52s, and the subtitle.
Theme.Rule(g,ink,2*s,left,9*s,baseline-8*s,9*s);Theme.Rect(g,ink,left,9*s,48*s,5*s);using(var f=Theme.Mono(11*s,true))Theme.Type(g,"A CHRONICLE / FOLIO",f,night,left,18*s,column,19*s,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);using(var f=Theme.Display(Math.Min(52*s,column/5.2f)))Theme.Type(g,"一键文件夹",f,ink,left,38*s,column,62*s,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);using(var f=Theme.PX(14*s,false))Theme.Type(g,"众生行记 · 万象各有其位",f,Theme.Muted,left,103*s,column,24*s,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
// Each group gets a night line from its running start, marked by a blue diamond. A bar below
// appears only when the segment is wider than 10 units, inset 5 units at each end. The closing
// diamond at left + tw2 is drawn even when Count is 0.
Theme.Rule(g,ink,1,left,139*s,right,139*s);float tw2=Math.Max(1,text-106*s);int run=0;if(Count>0)foreach(int n in Distribution){float from=left+tw2*run/Count;run+=n;float to=left+tw2*run/Count;Theme.Rule(g,night,1.4f*s,from,151*s,to,151*s);Theme.Diamond(g,blue,from,151*s,4*s);if(to-from>10*s)Theme.Rect(g,night,from+5*s,155*s,to-from-10*s,2*s);}Theme.Diamond(g,blue,left+tw2,151*s,4*s);
// Right-aligned in the 102 units that tw2 leaves free.
using(var f=Theme.Mono(10*s,true))Theme.Type(g,GroupCount.ToString("00")+" CHAPTERS",f,night,right-102*s,140*s,102*s,20*s,TextFormatFlags.VerticalCenter|TextFormatFlags.Right);}
}
}
