/*
 * Paints one group's block in a sidebar list: a left lane with the group name, a count, a
 * two-digit ordinal and a Count/Total progress measure, plus a spine with a connector to each
 * child Row. OnPaint picks a layout from Theme.Current. Masses hands the whole paint to
 * DrawChapter, SignalBlack draws a dark instrument lane inline, and any other style falls through
 * to the seal-and-spine layout. All layouts read the same public fields and multiply design
 * lengths by ArtScale; each one calls DrawVacant when nothing is visible. MotifFor, Identity and
 * ArtBias turn the group name into a stable art variant.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;


namespace FolderLaunch {
/// <summary>
/// Row positions (Top, Height) and IsRouteActive are read only while painting, so spine nodes
/// reflect the rows as they stand at the last repaint.
/// </summary>
internal class Section : Canvas {
  /// <summary>
  /// Display name and art key. It must be non-null before painting, because OnPaint and DrawChapter
  /// read Group.Length directly; MotifFor and Identity treat null as empty.
  /// </summary>
  public string Group;
  /// <summary>
  /// Shown padded to at least two digits (7 becomes "07", 123 stays "123") and used as the
  /// numerator of the progress fraction.
  /// </summary>
  public int Count;
  /// <summary>
  /// Zero switches the SignalBlack and default layouts to the vacant placeholder; the value also
  /// appears in the visible/total readouts.
  /// </summary>
  public int VisibleCount;
  public int Ordinal;
  /// <summary>
  /// Progress denominator. Zero or less gives a fraction of 0 instead of dividing; only the default
  /// layout also caps the fraction at 1.
  /// </summary>
  public int Total;
  public int DesignH = 100;
  public int Gap = 8;
  /// <summary>
  /// Multiplies nearly every design length (e.g. 24*s), so 1.5 draws the same artwork half again as
  /// large; Side itself is not multiplied.
  /// </summary>
  public float ArtScale = 1f;
  /// <summary>
  /// Recomputed from Group on every read.
  /// </summary>
  public int Motif { get { return MotifFor(Group); } }
  /// <summary>
  /// These four fixed names get their motif directly and receive no ArtBias.
  /// </summary>
  public bool OriginalMotif { get { return Group == "学习" || Group == "创作" || Group == "小说" || Group == "其他"; } }
  /// <summary>
  /// For other names, (hash &gt;&gt; 8) % 9 picks one of nine steps, giving an offset from -0.072
  /// to +0.072 in steps of 0.018. For example, a step of 7 gives (7-4)*0.018 = 0.054. DrawChapter
  /// adds this to the art centre's fractional position.
  /// </summary>
  public float ArtBias { get { return OriginalMotif ? 0f : ((Identity(Group) >> 8) % 9 - 4f) * 0.018f; } }
  /// <summary>
  /// Lane width in pixels, used unscaled; row connectors end at Side+4*s.
  /// </summary>
  public int Side = 130;
  /// <summary>
  /// The four fixed names map to 0..3 directly. Any other name, null included, is hashed with
  /// 32-bit FNV-1a over its trimmed, upper-cased UTF-16 chars and reduced mod 4. The result is
  /// always 0..3 and the same across runs; names differing only in case or outer spaces share a
  /// motif.
  /// </summary>
  public static int MotifFor(string name) {
    switch(name ?? "") {
      case "学习": return 0; case "创作": return 1; case "小说": return 2; case "其他": return 3;
    }
    // Same loop as Identity, so for non-fixed names the result equals Identity(name) % 4.
    uint h=2166136261u; foreach(char c in (name??"").Trim().ToUpperInvariant()) h=unchecked((h^c)*16777619);
    return (int)(h%4);
  }
  /// <summary>
  /// Full FNV-1a value without the mod. The unchecked multiply makes wrap-around part of the hash
  /// rather than an overflow error.
  /// </summary>
  public static uint Identity(string name){ uint h=2166136261u; foreach(char c in (name??"").Trim().ToUpperInvariant()) h=unchecked((h^c)*16777619); return h; }
  /// <summary>
  /// Fills the strip right of the lane, from Side+4*s to Width-4*s and between y and bottom, with a
  /// tinted panel, a style-specific art tile and a one-line hint. Nothing is drawn when that width
  /// is under 20*s, and the height is floored at 1.
  /// </summary>
  private void DrawVacant(Graphics g, float s, float y, float bottom){
    float x=Side+4*s, right=Width-4*s, h=Math.Max(1,bottom-y), w=right-x;
    if(w<20*s)return;
    // Default and SignalBlack each have a palette; every other style shares the third set.
    Color paper=Theme.C(Theme.Current==Theme.Style.Default?"#D9E7DE":Theme.Current==Theme.Style.SignalBlack?"#E9DDC5":"#E4EBF1");
    Color ink=Theme.C(Theme.Current==Theme.Style.Default?"#164D46":Theme.Current==Theme.Style.SignalBlack?"#293332":"#192C65");
    Color soft=Theme.C(Theme.Current==Theme.Style.Default?"#87A99B":Theme.Current==Theme.Style.SignalBlack?"#A66F4A":"#739CB9");
    Theme.Rect(g,paper,x,y,w,h);
    // The tile takes 28% of the width, up to 100*s; for example, w=300 at s=1 gives 84. It is
    // skipped at 24*s or narrower.
    float art=Math.Min(w*.28f,100*s), ax=right-art;
    if(art>24*s){
      // The clip keeps shapes such as the slanted Default face inside the tile. Save/Restore
      // returns the caller's clip afterwards.
      GraphicsState st=g.Save(); g.SetClip(new RectangleF(ax,y,art,h));
      if(Theme.Current==Theme.Style.Default){
        Theme.Face(g,ink,new PointF[]{new PointF(ax+h/2,y),new PointF(right,y),new PointF(right,bottom),new PointF(ax,bottom)});
        Theme.Rule(g,paper,1,ax+art*.65f,y,ax+art*.65f,bottom);
      } else if(Theme.Current==Theme.Style.SignalBlack){
        float r=Math.Min(h*.35f,art*.36f); float cx=ax+art*.6f,cy=y+h/2;
        Theme.Rect(g,ink,ax,y,art,h); Theme.Arc(g,paper,1.4f*s,cx-r,cy-r,2*r,0,360); Theme.Rule(g,soft,1,cx-r,cy,cx+r,cy);
      } else {
        float r=Math.Min(h*.4f,art*.4f),cx=ax+art*.54f,cy=y+h/2; Theme.Arc(g,ink,1.4f*s,cx-r,cy-r,2*r,0,360);
        Theme.Face(g,soft,new PointF[]{new PointF(cx,cy-r),new PointF(cx+r,cy),new PointF(cx,cy+r)});
        Theme.Rule(g,ink,1,cx,y,cx,bottom);
      }
      g.Restore(st);
    }
    // The text box always subtracts the tile width, even when the tile was skipped, and is floored
    // at 1.
    float tw=Math.Max(1,w-art-18*s);
    using(Font f=Theme.PX(14*s,false)) Theme.Type(g,"暂无文件夹 · 右键分类添加",f,ink,x+10*s,y,tw,h,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
  }
  /// <summary>
  /// Splits the items from start to count into the fewest bands of at most six, with lengths
  /// differing by at most one and the longer bands first, then reports the band holding index.
  /// Index is clamped into range, and an empty span counts as one item. Example: start 0, count 14
  /// gives three bands of 5, 5 and 4. Index 11 lands in band 2 with first 10 and len 4; index 7
  /// lands in band 1 with first 5 and len 5.
  /// </summary>
  public static void TailBand(int index,int count,int start,out int first,out int len,out int band){
    int n=Math.Max(1,count-start),bands=Math.Max(1,(n+5)/6),baseLen=n/bands,rem=n%bands,j=Math.Max(0,Math.Min(n-1,index-start)),head=(baseLen+1)*rem;
    // head counts the items in the longer bands; positions past it are divided by the shorter
    // length instead.
    band=j<head?j/(baseLen+1):rem+(j-head)/Math.Max(1,baseLen); first=start+band*baseLen+Math.Min(band,rem); len=baseLen+(band<rem?1:0);
  }
  /// <summary>
  /// Returns, in this order: seal, the top block height capped at 88*scale; diagnostic, what
  /// remains after seal and a 40*scale gap, clamped to 0..88*scale; ramp, side minus
  /// Theme.Cut(seal); and route, ramp minus Theme.Cut(diagnostic). At scale 1, h=100 gives seal 88
  /// and diagnostic 0, while h=300 gives 88 and 88.
  /// </summary>
  public static float[] Geometry(float side, float h, float scale){
    float seal = Math.Min(h, 88*scale);
    float diagnostic = Math.Min(Math.Max(0, h - seal - 40*scale), 88*scale);
    float ramp = side - Theme.Cut(seal);
    float route = ramp - Theme.Cut(diagnostic);
    return new float[]{ seal, diagnostic, ramp, route };
  }
  protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e);
    var g=e.Graphics;
    g.SmoothingMode=SmoothingMode.AntiAlias; g.PixelOffsetMode=PixelOffsetMode.HighQuality;
    float s=ArtScale;
    float side=Side;
    // Takes Theme.Scale(6,s) off the height and floors the result at 1, leaving a bottom strip
    // that only the closing rules enter.
    float h=Math.Max(1,Height-Theme.Scale(6,s));
    float[] geom=Geometry(side,h,s);
    // Masses replaces the whole layout, so nothing below applies to it.
    if(Theme.Current==Theme.Style.Masses){ DrawChapter(g,s); return; }
    if(Theme.Current==Theme.Style.SignalBlack){
      // The lane stops 3*s short of Side, but connectors still run to Side+4*s.
      float laneW=Math.Max(1,Side-3*s);
      Color accent=Theme.C("#FF985B"), paper=Theme.C("#F0E5D0"), ink=Theme.C("#202727"), rule=Theme.C("#596560"), muted=Theme.C("#AD795A"), coordinate=Theme.C("#C6B8A3");
      float fill=Total>0?(float)Count/Total:0;
      Theme.Rect(g,paper,0,0,Width,h); Theme.Rect(g,ink,0,0,laneW,h);
      // A machined rear chamfer keeps the directory as a single boxed instrument
      // rather than a panel occupying the full viewport width.
      Theme.Face(g,Theme.C("#303A37"),new[]{new PointF(0,0),new PointF(laneW,0),new PointF(laneW-24*s,48*s),new PointF(laneW-24*s,h),new PointF(0,h)});
      Theme.Rule(g,rule,1,laneW,0,laneW-24*s,48*s); Theme.Rule(g,rule,1,laneW-24*s,48*s,laneW-24*s,h);
      Theme.Rect(g,accent,0,0,4*s,h); Theme.Rule(g,rule,1,8*s,0,8*s,h);
      Theme.Rect(g,Theme.C("#414842"),12*s,0,laneW-35*s,16*s);
      DisplayArt.Type(g,"REGION / "+Ordinal.ToString("00"),4,coordinate,new RectangleF(16*s,0,Math.Max(1,laneW-39*s),16*s),10*s,false);
      // The name font shrinks with length: 87/Length is capped to 9..25, then scaled. A 4-char
      // name gets 21.75*s, and a 12-char name hits the floor of 9*s.
      using(Font f=Theme.PX(Math.Max(9,Math.Min(25,87f/Math.Max(1,Group.Length)))*s,true)) Theme.Type(g,Group,f,paper,15*s,18*s,laneW-27*s,31*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
      // The font is 70 divided by the digit count, capped at 29: "07" gets 29*s and "123" about
      // 23.3*s.
      using(Font m=Theme.Mono(Math.Min(29,70f/Math.Max(2,Count.ToString("00").Length))*s,true)) Theme.Type(g,Count.ToString("00"),m,paper,15*s,47*s,55*s,32*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
      using(Font tiny=Theme.Mono(10*s,true)) Theme.Type(g,(100f*fill).ToString("0.0")+"%",tiny,coordinate,62*s,53*s,laneW-78*s,23*s,TextFormatFlags.Right|TextFormatFlags.VerticalCenter);
      // The grey track is drawn first, then the accent overlay, whose length is the fill share of
      // laneW-31*s.
      Theme.Rule(g,rule,3*s,15*s,82*s,laneW-16*s,82*s); Theme.Rule(g,accent,3*s,15*s,82*s,15*s+(laneW-31*s)*fill,82*s);

      // The dial block needs a lane taller than 128*s; the readout and the bracket inside it need
      // 205*s and 270*s.
      if(h>128*s){
        GraphicsState st=g.Save(); g.SetClip(new RectangleF(10*s,94*s,Math.Max(1,laneW-36*s),Math.Max(1,h-94*s)));
        // The radius is the smaller of 35*s and half the usable width. The centre sits at 144*s
        // but moves up so the circle plus 11*s stays above h.
        float cx=(laneW-17*s)/2,gr=Math.Min(35*s,(laneW-39*s)/2),cy=Math.Min(h-gr-11*s,144*s);
        Theme.Face(g,Theme.C("#26302F"),new[]{new PointF(10*s,h),new PointF(10*s,cy+gr),new PointF(laneW-24*s,cy+gr-(laneW-34*s)*2),new PointF(laneW-24*s,h)});
        Theme.Rule(g,rule,1,cx,94*s,cx,h); Theme.Rule(g,rule,1,10*s,cy,laneW-24*s,cy);
        Theme.Arc(g,rule,1,cx-gr,cy-gr,2*gr,0,360); Theme.Arc(g,rule,1,cx-gr+8*s,cy-gr+8*s,2*(gr-8*s),0,360);
        // Passes -90 as the start and 360*fill as the sweep, so a complete group closes the ring;
        // nothing is drawn at zero.
        if(fill>0) Theme.Arc(g,accent,2*s,cx-gr,cy-gr,2*gr,-90,360*fill);
        float ur=gr*.54f;
        // Three rhombus outlines stacked 7*s apart, with the top one in the lighter colour.
        for(int i=0;i<3;i++){ float y=cy-7*s+i*7*s; Theme.Stroke(g,i==0?coordinate:rule,1,new[]{new PointF(cx-ur,y),new PointF(cx,y-ur/2),new PointF(cx+ur,y),new PointF(cx,y+ur/2),new PointF(cx-ur,y)}); }
        if(h>205*s){
          Theme.Rule(g,rule,1,15*s,188*s,laneW-30*s,188*s);
          using(Font coordFont=Theme.Mono(9*s,false)) Theme.Type(g,VisibleCount.ToString("00")+" / "+Count.ToString("00"),coordFont,coordinate,15*s,193*s,laneW-40*s,15*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
        }
        if(h>270*s){
          float y=h-45*s; Theme.Stroke(g,rule,1,new[]{new PointF(15*s,y+28*s),new PointF(15*s,y),new PointF(29*s,y-28*s),new PointF(laneW-29*s,y-28*s)});
          Theme.Rule(g,rule,1,23*s,y+28*s,23*s,y); Theme.Rule(g,rule,1,23*s,y,37*s,y-28*s); Theme.Rect(g,accent,15*s,y+25*s,14*s,3*s);
        }
        // The clip is restored before the row connectors, which must reach past the lane edge.
        g.Restore(st);
      }

      float node=laneW-12*s;
      // Cast requires every child control to be a Row; any other type throws. The spine endpoints
      // come from the first and last rows in collection order, whereas the default layout sorts by
      // Top.
      var rows=Controls.Cast<Row>().ToArray();
      if(rows.Length>0){ float first=rows.First().Top+rows.First().Height/2f,last=rows.Last().Top+rows.Last().Height/2f; Theme.Rule(g,muted,1,node,first,node,last); Theme.Rule(g,rule,1,node-5*s,first,node-5*s,last);
        // Active rows get the accent colour, a 2*s connector and a 4*s ring; the others get 1
        // pixel and 2.5*s.
        foreach(Row r in rows){ float y=r.Top+r.Height/2f; Color rc=r.IsRouteActive?accent:muted; Theme.Rule(g,rc,r.IsRouteActive?2*s:1,node,y,Side+4*s,y); Theme.RingNode(g,rc,node,y,r.IsRouteActive?4*s:2.5f*s,s); Theme.Rule(g,rc,1,node-9*s,y,node-5*s,y); }
      }
      // The placeholder covers the full height starting at 0.
      if(VisibleCount==0) DrawVacant(g,s,0,h);
      // Returns so the default layout below does not paint over this one.
      Theme.Rule(g,rule,1,0,Height-1,Width,Height-1); return;
    }
    Color deep=Theme.C("#123F3B"), shade=Theme.C("#082C2C"), teal=Theme.C("#286A60"), sage=Theme.C("#759C8E"), pale=Theme.C("#DCE8DB"), mist=Theme.C("#E8EDE2"), jade=Theme.C("#3E8C7D");
    // sealW is the header text width, kept 23*s short of side so the spine column fits. seal is
    // the header height, and spineX is where the spine runs.
    float sealW=side-23*s, seal=37*s, spineX=side-10*s;
    // Clears the whole control on every paint, so stale artwork never survives.
    g.Clear(Theme.Paper); Theme.Rect(g,mist,0,0,side,h);
    // A header trapezoid whose right edge slants from side at the top to side-seal/2 at the
    // bottom; the next face darkens its lowest 7*s along the same slant.
    Theme.Face(g,deep,new[]{new PointF(0,0),new PointF(side,0),new PointF(side-seal/2,seal),new PointF(0,seal)});
    Theme.Face(g,shade,new[]{new PointF(0,seal-7*s),new PointF(side-(seal-7*s)/2,seal-7*s),new PointF(side-seal/2,seal),new PointF(0,seal)});
    Theme.Rect(g,Theme.Lime,0,0,27*s,3*s); Theme.Rule(g,Theme.PaleLime,1,34*s,2*s,sealW-3*s,2*s);
    // Same length rule as SignalBlack but 82/Length capped to 10..25, so a 4-char name gets
    // 20.5*s.
    float nameSize=Math.Max(10,Math.Min(25,82f/Math.Max(1,Group.Length)))*s;
    using(Font f=Theme.PX(nameSize,true)) Theme.Type(g,Group,f,Theme.Paper,10*s,5*s,sealW-15*s,27*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
    Theme.Rule(g,teal,1,0,seal+3*s,sealW,seal+3*s);
    Theme.Rect(g,pale,0,seal+5*s,sealW,h-seal-5*s);
    // 82 divided by the digit count, capped at 34: "07" gets 34*s and "123" about 27.3*s.
    using(Font c=Theme.Mono(Math.Min(34,82f/Math.Max(2,Count.ToString("00").Length))*s,true)) Theme.Type(g,Count.ToString("00"),c,deep,8*s,seal+6*s,sealW-10*s,35*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
    using(Font coord=Theme.Mono(10*s,true)) Theme.Type(g,"D"+Ordinal.ToString("00"),coord,teal,sealW-43*s,seal+33*s,40*s,15*s,TextFormatFlags.Right|TextFormatFlags.VerticalCenter);

    // Capped at 1 here. The bar runs from ux to uw-39*s, leaving a gap before the spine column.
    float frac=Total>0?Math.Min(1,(float)Count/Total):0; float ux=9*s,uw=sealW-9*s,uy=seal+45*s;
    Theme.Rule(g,sage,2*s,ux,uy,uw-39*s,uy);
    Theme.Rule(g,teal,2*s,ux,uy,ux+(uw-39*s-ux)*frac,uy);
    // OfType skips non-Row children and OrderBy sorts by Top, so the spine endpoints and the
    // index-based ticks below follow visual order.
    var ordered=Controls.OfType<Row>().OrderBy(r=>r.Top).ToArray();

    // Insight panel: it is subordinate to the count but deliberately
    // asymmetric so every sidebar does not read as the same rectangle.
    if(h>123*s){
      // The panel starts at 100*s. iw and ix are its left and right limits, each 9*s in from the
      // seal column edges.
      float imgY=100*s, ix=sealW-9*s, iw=9*s;
      // The clip keeps the panel art inside the seal column and 1*s above h.
      GraphicsState clip=g.Save(); g.SetClip(new RectangleF(0,imgY-7*s,sealW,Math.Max(1,h-imgY-1*s)));
      float innerY=imgY+36*s, innerW=ix-iw;
      // Motif 2 gets the framed-sheet drawing; every other motif shares the striped grid.
      if(Motif==2){
        Theme.Rect(g,Theme.Paper,iw,imgY,innerW,74*s);
        Theme.Face(g,Theme.C("#B7D4C4"),new[]{new PointF(iw+4*s,imgY+8*s),new PointF(ix-6*s,imgY+8*s),new PointF(ix-6*s,imgY+66*s),new PointF(iw+4*s,imgY+66*s)});
        Theme.BoxLine(g,teal,1.3f*s,iw+9*s,imgY+13*s,innerW-20*s,48*s);
        Theme.Face(g,teal,new[]{new PointF(iw+16*s,imgY+20*s),new PointF(ix-16*s,imgY+20*s),new PointF(ix-25*s,imgY+38*s),new PointF(iw+16*s,imgY+38*s)});
        Theme.Rect(g,Theme.Paper,iw+17*s,imgY+43*s,Math.Max(4*s,innerW-40*s),10*s);
        Theme.Stroke(g,jade,2*s,new[]{new PointF(iw+4*s,innerY),new PointF(iw+10*s,innerY),new PointF(iw+19*s,innerY+18*s),new PointF(ix-7*s,innerY+18*s)});
        Theme.Rect(g,Theme.Lime,ix-12*s,innerY+16*s,4*s,4*s);
      } else {
        Theme.Rect(g,Theme.C("#C5DDCE"),iw,imgY,innerW,74*s);
        Theme.Rect(g,jade,iw+innerW*.43f,imgY,innerW*.19f,74*s);
        Theme.Rule(g,deep,1.4f*s,iw+innerW*.43f,imgY,iw+innerW*.43f,imgY+74*s);
        Theme.Rule(g,deep,1.4f*s,iw+innerW*.62f,imgY,iw+innerW*.62f,imgY+74*s);
        for(int i=0;i<3;i++){float y=imgY+6*s+i*22*s,x=(i%2==0?iw+4*s:iw+innerW*.68f),w=innerW*.27f; Theme.Rect(g,i==1?teal:Theme.Paper,x,y,w,16*s); Theme.BoxLine(g,teal,1,x,y,w,16*s);}
        Theme.Rect(g,Theme.Paper,iw+innerW*.34f,imgY+30*s,innerW*.37f,7*s);
        Theme.Rule(g,teal,1,iw+innerW*.34f,imgY+30*s,iw+innerW*.71f,imgY+30*s);
      }
      // The text readouts appear only above 190*s; the percentage is rounded to a whole number.
      if(h>190*s){
        using(Font pf=Theme.Mono(12*s,true))Theme.Type(g,(100f*frac).ToString("0")+"%",pf,deep,iw,imgY+78*s,ix-iw-25*s,16*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
        using(Font cf=Theme.Mono(9*s,false)) Theme.Type(g,VisibleCount.ToString("00")+"/"+Count.ToString("00"),cf,teal,iw,imgY+94*s,ix-iw-24*s,13*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
      }

      // This 240*s gate covers both the row track and the bottom progress strip.
      if(h>240*s){
        // The track needs at least seven rows. It starts at the fourth row's top or 122*s below
        // the panel top, whichever is lower, and ends 25*s above h.
        if(ordered.Length>=7){
          float st=Math.Max(imgY+122*s,ordered[3].Top),track=h-25*s,trackW=iw+5*s,trackH=Math.Max(8*s,ix-trackW-15*s);
          // Drawn only when the track is longer than 30*s.
          if(track-st>30*s){
            Theme.Rect(g,Theme.C("#D2E2D7"),trackW,st,trackH,track-st);
            // The arrow notch sits 44% of the way down the track; its size is 20% of the track
            // length, up to 21*s.
            float tx=trackW+trackH*.54f,ah=Math.Min(21*s,(track-st)*.2f),ay=st+(track-st)*.44f;
            Theme.Face(g,teal,new[]{new PointF(tx,st),new PointF(trackW+trackH,st),new PointF(trackW+trackH,track),new PointF(tx-ah/2,track),new PointF(tx-ah/2,ay+ah),new PointF(tx,ay)});
            Theme.Stroke(g,Theme.Paper,1.3f*s,new[]{new PointF(tx+5*s,st),new PointF(tx+5*s,ay),new PointF(tx+5*s-ah/2,ay+ah),new PointF(tx+5*s-ah/2,track)});
            // Ticks mark every tenth row from index 5 (the sixth, sixteenth, and so on), labelled
            // with that Row's Number. Rows within 10*s of either track end are skipped so their
            // labels stay inside the track.
            for(int i=5;i<ordered.Length;i+=10){ float y=ordered[i].Top+ordered[i].Height/2f; if(y<st+10*s||y>track-10*s)continue; Theme.Rule(g,deep,1.2f*s,trackW,y,trackW+trackH,y); using(Font tf=Theme.Mono(10*s,true)) Theme.Type(g,ordered[i].Number.ToString("00"),tf,deep,trackW+2*s,y-16*s,trackH*0.48f,15*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter); }
          }
        }
        // The lime bar is at least 3*s wide, so an empty group still shows a mark.
        float py=h-18*s; Theme.Rect(g,teal,0,py,ix-5*s,12*s); Theme.Rect(g,Theme.Lime,0,py,Math.Max(3*s,(ix-5*s)*frac),3*s);
      }
      g.Restore(clip);
    }
    // Backs the column between sealW and side where the spine runs.
    Theme.Rect(g,Theme.C("#C8DDD0"),sealW,seal+5*s,side-sealW,h-seal-5*s); Theme.Rule(g,teal,1,sealW,seal+5*s,sealW,h);

    if(ordered.Length>0){ float first=ordered[0].Top+ordered[0].Height/2f,last=ordered[ordered.Length-1].Top+ordered[ordered.Length-1].Height/2f; Theme.Rule(g,jade,2*s,spineX-4*s,first,spineX-4*s,last); Theme.Rule(g,teal,1,spineX+3*s,first,spineX+3*s,last);
      // Each row gets a connector from sealW to side+4*s and a square node. Active rows get a 2*s
      // connector and lime fills.
      foreach(Row r in ordered){ float y=r.Top+r.Height/2f; bool a=r.IsRouteActive; Color ink=a?deep:teal; Theme.Rule(g,ink,a?2*s:1,sealW,y,side+4*s,y); Theme.Rect(g,a?Theme.Lime:Theme.Paper,spineX-5*s,y-4*s,8*s,8*s); Theme.BoxLine(g,ink,1,spineX-5*s,y-4*s,8*s,8*s); Theme.Rect(g,a?Theme.Lime:jade,spineX-3*s,y-2*s,4*s,4*s); }
    }
    // Drawn after the spine, so the placeholder covers the row area beside it.
    if(VisibleCount==0) DrawVacant(g,s,0,h);
    // Closing double rule in the bottom strip that h left free.
    Theme.Rule(g,deep,2*s,0,Height-1,Width,Height-1); Theme.Rule(g,teal,1,0,Height-5*s,Width,Height-5*s);
  }
  /// <summary>
  /// Lays out a full-width header band, 52*s tall, holding the compass, name, art strip, ring gauge
  /// and count tab. Below it, a body column Side+4*s wide holds the rail and row markers.
  /// </summary>
  private void DrawChapter(Graphics g,float s){
    Color ocean=Theme.C("#192C65"),ink=Theme.C("#191D25"),acc=Theme.C("#168CCB"),muted=Theme.C("#505968"),paper=Theme.Paper,rule=Theme.C("#91A9C5"),pink=Theme.C("#A32970"),pale=Theme.C("#E4EBF1"),blue=Theme.C("#B7D1E7");
    // The rail sits at 53% of the column width. The fill here is not capped at 1.
    float W=Width,H=Height,header=52*s,side=Side+4*s,rail=side*.53f,fill=Total>0?(float)Count/Total:0;
    float centerY=header/2;
    g.Clear(paper); Theme.Rect(g,paper,0,0,W,header); Theme.Rect(g,ink,0,0,side,header);
    float cx=side*.53f,cy=centerY,n=22*s;
    // Compact blueprint compass: present, but never large enough to look trimmed.
    Theme.Face(g,ocean,new[]{new PointF(0,header),new PointF(side,0),new PointF(side,header)});
    Theme.Arc(g,rule,1,cx-n,cy-n,2*n,0,360);
    // Eight triangles at 45-degree steps. Each has its tip on radius n and its base corners at
    // ±22.5 degrees and 0.58n, alternating blue and accent.
    for(int j=0;j<8;j++){ double ang=j*Math.PI/4,a0=ang+Math.PI/8,a1=ang-Math.PI/8;
      PointF p0=new PointF(cx+(float)Math.Cos(ang)*n,cy+(float)Math.Sin(ang)*n),p1=new PointF(cx+(float)Math.Cos(a0)*n*.58f,cy+(float)Math.Sin(a0)*n*.58f),p2=new PointF(cx+(float)Math.Cos(a1)*n*.58f,cy+(float)Math.Sin(a1)*n*.58f);
      Theme.Face(g,j%2==0?blue:acc,new[]{p0,p1,p2}); }
    // A 24*s disc behind the ordinal; the font size is floored at 9 pixels.
    using(SolidBrush b=new SolidBrush(ink)) g.FillEllipse(b,cx-12*s,cy-12*s,24*s,24*s); using(Font f=new Font("Cascadia Mono SemiBold",Math.Max(9,11*s),FontStyle.Regular,GraphicsUnit.Pixel)) Theme.Type(g,Ordinal.ToString("00"),f,paper,cx-13*s,cy-12*s,26*s,24*s,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);

    // One central mark remains; the plate is reduced to a real directory code,
    // section name, chapter count, and progress. No chart-style fourth box.
    float panelX=side+12*s,panelRight=W-4*s,code=66*s;
    // Reserves the 66*s count tab plus 108*s for the ring gauge and its percentage at the right.
    float panelCenter=panelRight-code-108*s;
    // The route ends where the reconstructed mark begins, avoiding a trailing
    // grey block while keeping the same calibration placement.
    float routeW=Math.Min(Math.Max(105*s,(Group.Length+1)*27*s),Math.Max(1,panelCenter-panelX-8*s));
    // Names of at most four chars, all within U+3400..U+9FFF, are spaced out with thin spaces
    // (U+2009); other names print as they are.
    string label=(Group.Length<=4 && Group.All(c=>c>='\u3400'&&c<='\u9FFF'))?string.Join("\u2009",Group.Select(c=>c.ToString()).ToArray()):Group;
    // The size is routeW over 1.12 per char, capped at 29*s and floored at 9. For a 4-char name
    // with routeW 135*s, 135/4.48 ≈ 30.1, which is capped to 29*s.
    using(Font sf=new Font("Noto Serif SC SemiBold",Math.Max(9,Math.Min(29*s,routeW/Math.Max(1f,Group.Length*1.12f))),FontStyle.Regular,GraphicsUnit.Pixel)) Theme.Type(g,label,sf,ink,panelX,s,routeW,header-12*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
    Theme.Rule(g,ocean,1,panelX,header-7*s,panelX+Math.Min(routeW,58*s),header-7*s);
    Theme.Diamond(g,acc,panelX+Math.Min(routeW,58*s),header-7*s,2*s);

    // The art strip fills the space between the label and the gauge and is drawn only when wider
    // than 42*s.
    float paintX=panelX+routeW+8*s,paintRight=panelCenter-9*s;
    if(paintRight-paintX>42*s){
      GraphicsState st=g.Save(); g.SetClip(new RectangleF(paintX,1*s,paintRight-paintX,header-2*s));
      // The centre sits at 62% for odd motifs and 37% for even ones, plus ArtBias. For example,
      // motif 1, bias 0 and paintW 200 put cx2 at paintX+124.
      float paintW=paintRight-paintX, cx2=paintX+paintW*((Motif%2==1?.62f:.37f)+ArtBias);
      float r=31*s;
      Theme.Rect(g,pale,paintX,1*s,paintW,header-2*s);
      // Motif is always 0..3, so the final else handles 3.
      int artType=Motif;
      if(artType==0){
        Theme.Face(g,ink,new[]{new PointF(paintX,0),new PointF(paintX+paintW*.28f,0),new PointF(paintX+paintW*.28f-header/2,header),new PointF(paintX,header)});
        Theme.Face(g,blue,new[]{new PointF(cx2,0),new PointF(cx2+header,header),new PointF(paintRight,header),new PointF(paintRight,0)});
        Theme.Face(g,ocean,new[]{new PointF(cx2,0),new PointF(cx2+header/2,header/2),new PointF(cx2,header),new PointF(cx2-header/2,header/2)});
      } else if(artType==1){
        Theme.Face(g,blue,new[]{new PointF(paintX,0),new PointF(cx2,0),new PointF(cx2-header/2,header),new PointF(paintX,header)});
        Theme.Face(g,ocean,new[]{new PointF(cx2+header/2,0),new PointF(paintRight,0),new PointF(paintRight,header),new PointF(cx2,header)});
        Theme.Face(g,paper,new[]{new PointF(cx2,0),new PointF(cx2+header/2,header/2),new PointF(cx2,header),new PointF(cx2-header/2,header/2)});
      } else if(artType==2){
        Theme.Face(g,ink,new[]{new PointF(paintX,header),new PointF(paintX+header/2,0),new PointF(cx2+header/2,0),new PointF(cx2,header)});
        Theme.Face(g,blue,new[]{new PointF(cx2+header/2,0),new PointF(paintRight,0),new PointF(paintRight,header),new PointF(cx2,header)});
        Theme.Face(g,paper,new[]{new PointF(cx2,0),new PointF(cx2+header/2,header),new PointF(cx2-header/2,header)});
      } else {
        Theme.Face(g,ocean,new[]{new PointF(paintX,0),new PointF(cx2,0),new PointF(cx2-header/2,header),new PointF(paintX,header)});
        Theme.Face(g,blue,new[]{new PointF(cx2,0),new PointF(paintRight,0),new PointF(paintRight,header),new PointF(cx2+header/2,header)});
        Theme.Face(g,ink,new[]{new PointF(cx2,0),new PointF(cx2+header/2,header/2),new PointF(cx2,header),new PointF(cx2-header/2,header/2)});
      }
      // Shared overlays: a crosshair and a 31*s circle. The circle is taller than the band, so the
      // clip trims its top and bottom.
      Theme.Rule(g,rule,1,paintX,centerY,paintRight,centerY);
      Theme.Rule(g,rule,1,cx2,0,cx2,header);
      Theme.Arc(g,ocean,1,cx2-r,centerY-r,2*r,0,360);
      if(artType==0){
        Theme.Arc(g,paper,1.5f*s,cx2-r*.82f-9*s,centerY-r*.82f,r*1.64f,0,360);
        Theme.Arc(g,ocean,1,cx2-r*.82f+9*s,centerY-r*.82f,r*1.64f,0,360);
        Theme.Arch(g,paper,1.4f*s,cx2-17*s,4*s,34*s,header-5*s);
        Theme.Diamond(g,acc,cx2,centerY,4*s);
      } else if(artType==1){
        float petal=13*s;
        foreach(int deg in new[]{0,90,180,270}){ double rad=deg*Math.PI/180; float px=cx2+(float)Math.Cos(rad)*petal,py=centerY+(float)Math.Sin(rad)*petal; Theme.Arc(g,ocean,1,px-petal,py-petal,2*petal,0,360); }
        Theme.Stroke(g,paper,1.4f*s,new[]{new PointF(cx2-r,centerY),new PointF(cx2,centerY-r),new PointF(cx2+r,centerY),new PointF(cx2,centerY+r),new PointF(cx2-r,centerY)});
        Theme.Diamond(g,acc,cx2,centerY,4*s);
      } else if(artType==2){
        for(int k=0;k<3;k++){ float rr=r-k*8*s; Theme.Stroke(g,k==1?paper:ocean,1.2f*s,new[]{new PointF(cx2-rr,centerY),new PointF(cx2,centerY-rr),new PointF(cx2+rr,centerY),new PointF(cx2,centerY+rr),new PointF(cx2-rr,centerY)}); }
        Theme.Face(g,acc,new[]{new PointF(cx2,centerY-7*s),new PointF(cx2+7*s,centerY),new PointF(cx2,centerY+7*s),new PointF(cx2-7*s,centerY)});
      } else {
        for(int j=0;j<8;j++){ double ang=j*Math.PI/4,a0=ang+Math.PI/8,a1=ang-Math.PI/8;
          Theme.Face(g,j%2==0?blue:ocean,new[]{new PointF(cx2+(float)Math.Cos(ang)*r,centerY+(float)Math.Sin(ang)*r),new PointF(cx2+(float)Math.Cos(a0)*r*.56f,centerY+(float)Math.Sin(a0)*r*.56f),new PointF(cx2+(float)Math.Cos(a1)*r*.56f,centerY+(float)Math.Sin(a1)*r*.56f)}); }
        Theme.Arc(g,paper,1.3f*s,cx2-r*.64f,centerY-r*.64f,r*1.28f,0,360);
        Theme.Diamond(g,acc,cx2,centerY,4*s);
      }
      // A pink corner marker, then a progress rule 38% of the strip wide, ending 8*s before its
      // right edge.
      Theme.Face(g,pink,new[]{new PointF(paintRight-9*s,0),new PointF(paintRight,0),new PointF(paintRight,9*s)});
      float progressW=paintW*.38f;
      Theme.Rule(g,rule,1,paintRight-progressW-8*s,header-7*s,paintRight-8*s,header-7*s);
      if(fill>0) Theme.Rule(g,acc,2*s,paintRight-progressW-8*s,header-7*s,paintRight-progressW-8*s+progressW*fill,header-7*s);
      g.Restore(st);
    }
    // The ring gauge sits 19*s right of panelCenter with a 14*s radius; its arc starts at -90 like
    // the SignalBlack dial.
    float railX=panelCenter+19*s;
    Theme.Rule(g,rule,1,panelCenter-3*s,8*s,panelCenter-3*s,header-8*s);
    Theme.Arc(g,rule,1,railX-14*s,centerY-14*s,28*s,0,360);
    if(fill>0) Theme.Arc(g,acc,3*s,railX-14*s,centerY-14*s,28*s,-90,360*fill);
    Theme.Diamond(g,ocean,railX,centerY,2.5f*s);
    // The percentage keeps one decimal.
    using(Font pf=new Font("Cascadia Mono",Math.Max(9,12*s),FontStyle.Regular,GraphicsUnit.Pixel)) Theme.Type(g,(100f*fill).ToString("0.0")+"%",pf,muted,panelCenter+38*s,3*s,67*s,header-6*s,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);

    // Directory-code tab on the right edge: a protrusion with a real directional
    // tail, not a second square containing another chart.
    Theme.Rect(g,ocean,panelRight-code,0,code+4*s,header);
    // The tab rectangle runs code+4*s from panelRight-code, reaching the control's right edge;
    // this triangle gives it a slanted tail.
    Theme.Face(g,ink,new[]{new PointF(panelRight-code,header),new PointF(panelRight-code+header/2,0),new PointF(panelRight-code,0)});
    Theme.Rule(g,blue,1,panelRight-code+7*s,5*s,panelRight-code+7*s,header-5*s);
    // The size is (code-13*s) divided by 0.64 per digit, with at least 1.2, capped at 32*s and
    // floored at 10. Two digits give 53*s/1.28 ≈ 41.4*s, which is capped to 32*s.
    using(Font f=new Font("Noto Serif SC Medium",Math.Max(10,Math.Min(32*s,(code-13*s)/Math.Max(1.2f,Count.ToString("00").Length*.64f))),FontStyle.Regular,GraphicsUnit.Pixel)) Theme.Type(g,Count.ToString("00"),f,paper,panelRight-code+10*s,0,code-12*s,header,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    Theme.Rule(g,ink,2*s,0,0,W,0); Theme.Rule(g,ocean,1,0,header-1,W,header-1);

    // Body height below the header, less 3*s, floored at 1.
    float bodyH=Math.Max(1,H-header-3*s);
    Theme.Rect(g,Theme.C("#E2E9ED"),0,header,side,bodyH);
    GraphicsState body=g.Save(); g.SetClip(new RectangleF(0,header,side,bodyH));
    Theme.Rect(g,ocean,0,header,6*s,bodyH);
    Theme.Rect(g,Theme.C("#BCCFDE"),6*s,header,side*.24f,bodyH);
    Theme.Rule(g,ocean,1,side-6*s,header,side-6*s,header+bodyH);
    // As in SignalBlack, every child must be a Row, and order follows the collection.
    var rows=Controls.Cast<Row>().ToArray();
    // The top arch is up to 85*s tall and drawn only when taller than 12*s.
    float topMark=Math.Min(bodyH-4*s,85*s), pin=side-21*s;
    if(topMark>12*s){ Theme.Arch(g,ocean,1.5f*s,10*s,header+2*s,pin,topMark);Theme.Rule(g,ocean,1,10*s,header+2*s+topMark,10*s,header+bodyH);Theme.Rule(g,ocean,1,side-11*s,header+2*s+topMark,side-11*s,header+bodyH); }
    // The rail runs from the header down to the last row's centre.
    if(rows.Length>0){ float last=rows.Last().Top+rows.Last().Height/2f;
      Theme.Rule(g,ocean,1.4f*s,rail,header,rail,last);
      foreach(Row r in rows){ float y=r.Top+r.Height/2f;bool a=r.IsRouteActive; Color tone=a?ocean:acc; Theme.Rule(g,tone,a?2*s:1,rail,y,side,y);
        if(a)Theme.Arc(g,ocean,1,rail-8*s,y-8*s,16*s,0,360);
        Theme.Diamond(g,tone,rail,y,a?5*s:3.5f*s);
        // A short tick at each row's bottom edge, plus a 5*s stripe along active rows.
        Theme.Rule(g,rule,1,side-13*s,r.Bottom-1,side-5*s,r.Bottom-1);
      if(a)Theme.Rect(g,ocean,side-5*s,r.Top,5*s,r.Height);} }
    // The clip is restored first so the placeholder can extend right of the column. Here the
    // placeholder depends on having no Row children, not on VisibleCount.
    g.Restore(body); if(rows.Length==0) DrawVacant(g,s,header,H-5*s);
    // The lower edge is a survey rail, not a shadow.
    Theme.Rule(g,Theme.C("#AEC0CD"),.8f*s,2*s,header,2*s,H-5*s);       // physical rail, not an outline
    Theme.Rule(g,Theme.C("#A9BCCD"),.8f*s,side-3*s,header+3*s,side-3*s,H-6*s);
    // Bottom-left corner bracket; the one at 305 mirrors it on the right.
    Theme.Stroke(g,rule,1*s,new[]{new PointF(4*s,H-13*s),new PointF(4*s,H-5*s),new PointF(14*s,H-5*s),new PointF(18*s,H-1*s)});
    Theme.Rule(g,Theme.C("#C3D2DB"),.8f*s,20*s,H-4*s,W-25*s,H-4*s);
    Theme.Stroke(g,rule,1*s,new[]{new PointF(W-21*s,H-4*s),new PointF(W-7*s,H-4*s),new PointF(W-3*s,H-8*s)});
    Theme.Rule(g,ocean,1,0,H-1,W,H-1);
  }
}
}
