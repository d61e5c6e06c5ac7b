/*
 * Draws one of three decorative posters into a rectangle of a Graphics surface, choosing the scene
 * from a style number. Draw rejects tiny rectangles, clips and translates to the rectangle,
 * derives a scale unit u and a margin m, and hands width, height, u and m to one scene method.
 * Each scene paints back to front with Theme primitives and DisplayArt glyph paths, placing shapes
 * at fractions of width and height plus offsets scaled by u. The small helpers dispose each brush,
 * pen and glyph path after one use, and every method that changes the clip saves and restores the
 * Graphics state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FolderLaunch {
  // Three composed launch posters, drawn directly at the target size.
  // Coordinates are fractions of the curtain, so the scene keeps the
  // same relationships at 280 px or full width.
  internal static class CurtainPoster {
    private static Color C(string c){ return Theme.C(c); }
    private static Color A(int a,Color c){ return Color.FromArgb(a,c); }
    /// <summary>
    /// Clamps negative sizes to zero so derived widths such as w-2*m cannot give an inverted
    /// rectangle; R(0,0,-5,10) yields width 0.
    /// </summary>
    private static RectangleF R(float x,float y,float w,float h){
      return new RectangleF(x,y,Math.Max(0,w),Math.Max(0,h));
    }

    /// <summary>
    /// Fill and Outline skip paths with no points, so an empty glyph path draws nothing.
    /// </summary>
    private static void Fill(Graphics g,GraphicsPath p,Color c){
      if(p.PointCount>0) using (var b=new SolidBrush(c)) g.FillPath(b,p);
    }
    private static void Outline(Graphics g,GraphicsPath p,Color c,float weight){
      if(p.PointCount>0) using (var pen=new Pen(c,weight)) {
        pen.LineJoin=LineJoin.Round; g.DrawPath(pen,p);
      }
    }
    /// <summary>
    /// Builds a glyph path for text t in face f fitted to b, fills it, then disposes the path;
    /// centered and custom pass straight through to PosterGlyph.
    /// </summary>
    private static void Ink(Graphics g,string t,int f,RectangleF b,Color c,
                            bool centered=false,bool custom=false){
      using (var p=DisplayArt.PosterGlyph(t,f,b,centered,custom)) Fill(g,p,c);
    }
    /// <summary>
    /// Outlined counterpart of Ink, always centred; the scenes use it for large faint letters
    /// behind other shapes.
    /// </summary>
    private static void Echo(Graphics g,string t,int f,RectangleF b,Color c,
                             float weight){
      using (var p=DisplayArt.PosterGlyph(t,f,b,true,false)) Outline(g,p,c,weight);
    }
    private static void Tag(Graphics g,string t,int f,float x,float y,
                            float w,float h,Color c){
      Ink(g,t,f,R(x,y,w,h),c,false,false);
    }
    private static void Line(Graphics g,Color c,float k,float x,float y,
                             float x2,float y2){
      Theme.Rule(g,c,k,x,y,x2,y2);
    }
    /// <summary>
    /// Converts a centre and radius into the bounding square Theme.Arc expects; radii of 1 or less
    /// are skipped.
    /// </summary>
    private static void Ring(Graphics g,Color c,float k,float x,float y,
                             float r,float a=0,float sweep=360){
      if(r>1) Theme.Arc(g,c,k,x-r,y-r,2*r,a,sweep);
    }
    private static void Curve(Graphics g,Color c,float k,PointF a,PointF b,
                              PointF d,PointF e){
      using (var p=new Pen(c,k)) g.DrawBezier(p,a,b,d,e);
    }
    /// <summary>
    /// Draws an L of two arms of length k: the horizontal arm runs right when dir is 1 and left
    /// when it is -1, the vertical arm runs down.
    /// </summary>
    private static void Corner(Graphics g,Color c,float x,float y,float k,
                               float dir){
      Line(g,c,1.4f,x,y,x+dir*k,y); Line(g,c,1.4f,x,y,x,y+k);
    }

    /// <summary>
    /// Fits one unwrapped line into the box; boxes narrower than 20 or shorter than 8 draw nothing.
    /// </summary>
    private static void Caption(Graphics g,string t,float x,float y,float w,
                                float h,Color c,bool serif){
      if(w<20||h<8) return;
      var old=g.Save();
      // Clipping to the box hides any text that still overflows after the shrink step below.
      g.SetClip(R(x,y,w,h),CombineMode.Intersect);
      using (var format=(StringFormat)StringFormat.GenericTypographic.Clone())
      using (var brush=new SolidBrush(c)) {
        format.FormatFlags|=StringFormatFlags.NoWrap;
        format.LineAlignment=StringAlignment.Center;
        // Starting size is 72% of the box height clamped to 8..17 px; with h=23 this gives 16.56.
        float size=Math.Max(8,Math.Min(17,h*0.72f));
        string family=serif?"Noto Serif SC SemiBold":"Noto Sans SC Medium";
        using (var probe=new Font(family,size,FontStyle.Regular,GraphicsUnit.Pixel)) {
          float width=g.MeasureString(t,probe,PointF.Empty,format).Width;
          // Shrinks the size in proportion to the overflow and never enlarges it: text measuring
          // 300 in a 200-wide box is scaled by 0.667.
          size*=Math.Min(1f,w/Math.Max(1,width));
        }
        // The 6 px floor can still exceed very narrow boxes; the clip set above keeps that
        // overflow inside the box.
        using (var font=new Font(family,Math.Max(6,size),FontStyle.Regular,
                                 GraphicsUnit.Pixel))
          g.DrawString(t,font,brush,R(x,y,w,h),format);
      }
      // Undoes the clip so later drawing is unaffected.
      g.Restore(old);
    }

    public static void Draw(Graphics g,int style,RectangleF b){
      // Rectangles under 48 wide or 42 high are left untouched.
      if(b.Width<48||b.Height<42) return;
      var old=g.Save();
      g.SetClip(b,CombineMode.Intersect);
      g.TranslateTransform(b.X,b.Y);
      float w=b.Width,h=b.Height;
      // u is the shorter side over 270, clamped to 0.6..1.8; for 280x500 it is 280/270, about
      // 1.04.
      float u=Math.Max(0.6f,Math.Min(1.8f,Math.Min(w,h)/270f));
      // Margin is the smaller of 8% of width and 24u; at w=280 and u=1.04 that is 22.4 rather than
      // 24.9.
      float m=Math.Min(w*0.08f,24f*u);
      // Any style other than Default or SignalBlack falls through to Masses.
      if(style==Theme.Style.Default) Wuling(g,w,h,u,m);
      else if(style==Theme.Style.SignalBlack) Lone(g,w,h,u,m);
      else Masses(g,w,h,u,m);
      g.Restore(old);
    }

    private static void Wuling(Graphics g,float w,float h,float u,float m){
      var night=C("#092F2C"); var forest=C("#164D46"); var mint=C("#387D70");
      var paper=C("#DCE9DF"); var green=C("#C4DB82");
      Theme.Rect(g,night,0,0,w,h);
      // slant follows whichever is smaller, 30% of width or 15% of height, so the bevels stay in
      // proportion on tall or wide curtains.
      float slant=Math.Min(w*0.3f,h*0.15f);
      // The forest panel ends at 0.79h and drops by 2*slant, with a diagonal cut slant wide at the
      // right edge.
      Theme.Face(g,forest,new[]{new PointF(0,0),new PointF(w,0),
        new PointF(w,h*0.79f),new PointF(w-slant,h*0.79f+2*slant),
        new PointF(0,h*0.79f+2*slant)});
      Theme.Face(g,C("#205B51"),new[]{new PointF(0,h*0.11f),
        new PointF(w,h*0.11f),new PointF(w,h*0.11f+slant),
        new PointF(w-slant,h*0.11f+3*slant),new PointF(0,h*0.11f+3*slant)});

      float x=m,wide=w-2*m;
      Tag(g,"WULING / CIVIC ARCHIVE",4,x,h*0.045f,wide,13*u,paper);
      Line(g,mint,1.2f*u,x,h*0.085f,w-m,h*0.085f);
      Theme.Rect(g,green,x,h*0.085f,Math.Min(38*u,wide*0.25f),3*u);

      // Top-right panel; its lower left corner juts left by 0.14*eh to give a slanted edge.
      float ex=w*0.51f,ey=h*0.12f,ew=w*0.42f,eh=h*0.23f;
      Theme.Face(g,C("#326E60"),new[]{new PointF(ex,ey),new PointF(w,ey),
        new PointF(w,ey+eh),new PointF(ex-eh*0.14f,ey+eh),
        new PointF(ex-eh*0.14f,ey+eh*0.72f)});
      // Three bands at 0.15, 0.39 and 0.63 of eh; the middle one uses paper, the others night,
      // each with four ticks a quarter of ew apart beneath it.
      for(int i=0;i<3;i++){
        float y=ey+eh*(0.15f+i*0.24f);
        Theme.Face(g,i==1?A(190,paper):A(175,night),new[]{
          new PointF(ex-ew*0.09f,y),new PointF(ex+ew,y),
          new PointF(ex+ew-eh*0.06f,y+eh*0.12f),new PointF(ex-ew*0.09f,y+eh*0.12f)});
        for(int j=0;j<4;j++){
          float px=ex+j*ew*0.25f;
          Theme.Rect(g,A(145,paper),px,y+eh*0.12f,ew*0.035f,eh*0.11f);
        }
      }
      Theme.BoxLine(g,A(145,paper),1.1f*u,ex,ey,ew,eh);
      // The box starts at a negative x so the letters bleed off the left edge; the clip from Draw
      // trims them.
      Echo(g,"WU",3,R(-w*0.16f,h*0.1f,w*0.99f,h*0.26f),
           A(105,paper),1.2f*u);
      Tag(g,"01",0,w*0.08f,h*0.13f,w*0.23f,h*0.105f,A(170,paper));
      Tag(g,"CITY / NETWORK",4,w*0.08f,h*0.25f,w*0.31f,12*u,paper);

      // A deliberately stepped civic slope connecting the two panels.
      float my=h*0.39f,mx=w*0.75f;
      // Both polylines step down at mx, so the slope links the upper and lower parts of the scene.
      Theme.Stroke(g,A(145,mint),2.2f*u,new[]{new PointF(0,my-28*u),
        new PointF(mx-30*u,my-28*u),new PointF(mx,my+32*u),new PointF(w,my+32*u)});
      Theme.Stroke(g,A(180,paper),1.0f*u,new[]{new PointF(0,my-21*u),
        new PointF(mx-34*u,my-21*u),new PointF(mx,my+47*u),new PointF(w,my+47*u)});
      Theme.Rect(g,green,mx-3*u,my+29*u,6*u,6*u);

      float ty=h*0.425f;
      float th=Math.Min(h*0.16f,w*0.32f);
      // Title height is the smaller of 16% of height and 32% of width.
      using (var glyph=DisplayArt.PosterGlyph("WULING",3,R(x,ty,wide,th),true,false)) {
        Fill(g,glyph,paper);
        if(glyph.PointCount>0) {
          var bounds=glyph.GetBounds(); var old=g.Save();
          // Clipping to the lower 43% of the glyph bounds and filling again gives a two-tone
          // title; the restore drops that clip before anything else is drawn.
          g.SetClip(R(bounds.Left,bounds.Top+bounds.Height*0.57f,bounds.Width,
                      bounds.Height*0.43f),CombineMode.Intersect);
          Fill(g,glyph,C("#A5D0B9")); g.Restore(old);
        }
      }
      // The rule sits 8u below the title box rather than the glyph, and the caption and tag stack
      // below it at fixed u offsets.
      float baseY=ty+th+8*u;
      Line(g,paper,1*u,x,baseY,w-m,baseY);
      Theme.Rect(g,green,x,baseY,wide*0.28f,4*u);
      Caption(g,"武陵 · 幽绿档案",x,baseY+8*u,wide,23*u,paper,false);
      Tag(g,"CIVIC INFRASTRUCTURE",4,x,baseY+36*u,wide,10*u,A(205,paper));

      // Close with a topographic lower band and a workspace notch.
      float lowY=h*0.72f,lowH=h*0.16f;
      Theme.Rect(g,C("#194942"),0,lowY,w,lowH);
      Theme.Face(g,C("#438573"),new[]{new PointF(0,lowY),
        new PointF(w*0.68f,lowY),new PointF(w*0.78f,lowY+lowH),
        new PointF(0,lowY+lowH)});
      // Four blocks stepping 0.105w apart, alternating between 0.14 and 0.47 of the band height;
      // the third uses paper.
      for(int i=0;i<4;i++){
        float rx=w*(0.06f+i*0.105f);
        float ry=lowY+lowH*(i%2==0?0.14f:0.47f);
        Theme.Rect(g,i==2?A(175,paper):A(170,night),rx,ry,w*0.075f,lowH*0.32f);
      }
      Theme.Stroke(g,paper,1.6f*u,new[]{new PointF(0,lowY+lowH*0.68f),
        new PointF(w*0.52f,lowY+lowH*0.68f),new PointF(w*0.57f,lowY+lowH*0.98f),
        new PointF(w,lowY+lowH*0.98f)});
      Theme.Rect(g,green,w*0.52f-3*u,lowY+lowH*0.68f-3*u,6*u,6*u);
      Echo(g,"LING",0,R(w*0.4f,lowY,w*0.6f,lowH),A(130,paper),1.2f*u);

      float footY=h*0.92f;
      Line(g,mint,1*u,x,footY,w-m,footY);
      Tag(g,"LOCAL WORKSPACE",4,x,footY+9*u,wide*0.75f,10*u,paper);
      // Ticks are laid out right to left from the margin, each 7u further left; the rightmost is
      // green.
      for(int i=0;i<4;i++) Theme.Rect(g,i==0?green:mint,
        w-m-5*u-i*7*u,footY+9*u,4*u,10*u);
    }

    private static void Lone(Graphics g,float w,float h,float u,float m){
      var ink=C("#141A1B"); var paper=C("#F3EAD8"); var orange=C("#E89A61");
      var teal=C("#78BDB6"); var star=C("#E8B34B"); var rust=C("#B94C3D");
      var slate=C("#50615F");
      Theme.Rect(g,ink,0,0,w,h);
      // Dial centre sits right of middle; r is the smaller of 31% of width and 56% of height.
      float cx=w*0.72f,cy=h*0.48f,r=Math.Min(w*0.31f,h*0.56f);

      // Measuring contours behind the copy, not in front of it.
      for(int i=0;i<6;i++) Ring(g,A(75+i*11,slate),1*u,cx,cy,r*(0.34f+i*0.15f),-28,315);
      Ring(g,A(190,orange),2*u,cx,cy,r*0.88f,195,91);
      Ring(g,A(200,teal),1.4f*u,cx,cy,r*0.6f,310,92);
      // 24 ticks at 15-degree steps; every third reaches out to 1.02r and is brighter.
      for(int i=0;i<24;i++){
        double a=i*Math.PI/12;
        float r1=r*0.93f,r2=r*(i%3==0?1.02f:0.98f);
        Line(g,A(i%3==0?160:75,paper),1*u,
          cx+(float)Math.Cos(a)*r1,cy+(float)Math.Sin(a)*r1,
          cx+(float)Math.Cos(a)*r2,cy+(float)Math.Sin(a)*r2);
      }
      Line(g,A(120,teal),1*u,cx-r,cy,cx+r,cy);
      Line(g,A(110,slate),1*u,cx,cy-r,cx,cy+r);
      Theme.Diamond(g,orange,cx,cy,4*u);
      Theme.BoxLine(g,A(130,slate),1.2f*u,cx-r*0.21f,cy-r*0.21f,r*0.42f,r*0.42f);
      Ring(g,A(175,orange),1.2f*u,cx,cy,r*0.21f,35,80);
      Echo(g,"TRAIL",1,R(w*0.25f,h*0.12f,w*0.85f,h*0.72f),
           A(65,paper),1.2f*u);

      float x=m,wide=w-2*m;
      Tag(g,"LOCAL INVESTIGATION ARCHIVE",4,x,h*0.065f,wide*0.62f,12*u,paper);
      Line(g,slate,1*u,x,h*0.15f,w-m,h*0.15f);
      // Title height is the smaller of 36% of height and 19% of the inner width.
      float ty=h*0.29f,th=Math.Min(h*0.36f,wide*0.19f),tw=wide*0.87f;
      using (var glyph=DisplayArt.PosterGlyph("LONE TRAIL",1,R(x,ty,tw,th),
                                               false,true)) {
        var bounds=glyph.GetBounds();
        // The colour bars and caption are placed from the glyph bounds, so they only draw when the
        // glyph has width.
        if(bounds.Width>0) {
          Fill(g,glyph,paper);
          float y=bounds.Bottom+7*u,sw=bounds.Width;
          // Bars take 33%, 33% and 34% of the glyph width so together they span it exactly.
          Theme.Rect(g,rust,bounds.Left,y,sw*0.33f,4*u);
          Theme.Rect(g,star,bounds.Left+sw*0.33f,y,sw*0.33f,4*u);
          Theme.Rect(g,teal,bounds.Left+sw*0.66f,y,sw*0.34f,4*u);
          Caption(g,"孤星 · 星核调查局",bounds.Left,y+10*u,tw,24*u,paper,false);
        }
      }

      float footY=h*0.85f;
      Line(g,slate,1*u,x,footY,w-m,footY);
      Tag(g,"OBSERVATION / LOCAL FILE INDEX",4,x,footY+9*u,wide*0.66f,
          10*u,A(220,paper));
      // Eight ticks ending at the right margin: x is w-m-(8-i)*8u, so the first three, leftmost,
      // are orange.
      for(int i=0;i<8;i++) Theme.Rect(g,i<3?orange:slate,
        w-m-(8-i)*8*u,footY+9*u,4*u,10*u);
    }

    private static void Masses(Graphics g,float w,float h,float u,float m){
      var navy=C("#192C65"); var indigo=C("#111B3C");
      var white=C("#F3F2EC"); var blue=C("#A7C6DB"); var sky=C("#168CCB");
      var rose=C("#A32970");
      Theme.Rect(g,navy,0,0,w,h);
      // The ring radius follows width alone, so on wide curtains the rings extend past the edges
      // and are clipped.
      float ox=w*0.56f,oy=h*0.3f,r=w*0.45f;
      Theme.Face(g,indigo,new[]{new PointF(0,0),new PointF(w,0),
        new PointF(w,h*0.34f),new PointF(w*0.24f,h*0.65f),new PointF(0,h*0.65f)});
      Theme.Face(g,C("#263F78"),new[]{new PointF(0,h*0.65f),new PointF(w,h*0.37f),
        new PointF(w,h),new PointF(0,h)});
      Ring(g,A(120,blue),1.1f*u,ox,oy,r,0,360);
      Ring(g,A(95,blue),1*u,ox,oy,r*0.78f,0,360);
      Theme.Stroke(g,A(135,blue),1.1f*u,new[]{new PointF(ox,oy-r),
        new PointF(ox+r,oy),new PointF(ox,oy+r),new PointF(ox-r,oy),
        new PointF(ox,oy-r)});
      // Four overlapping rings offset by 0.3r: i=0 up-left, 1 up-right, 2 down-left, 3 down-right.
      for(int i=0;i<4;i++){
        float a=ox+(i%2==0?-1:1)*r*0.3f,b=oy+(i<2?-1:1)*r*0.3f;
        Ring(g,A(75,blue),1*u,a,b,r*0.42f,0,360);
      }
      // ir is capped at 22.5% of height so the rosette fits under the roof line.
      float ir=Math.Min(r,h*0.225f),ix=w*0.69f,iy=h*0.23f;
      // Open arch path: two verticals joined by Beziers meeting at the apex (ix, 0.035h).
      using (var roof=new GraphicsPath()) {
        roof.AddLine(w*0.43f,h*0.39f,w*0.43f,h*0.24f);
        roof.AddBezier(w*0.43f,h*0.24f,w*0.43f,h*0.13f,ix-w*0.1f,h*0.065f,ix,h*0.035f);
        roof.AddBezier(ix,h*0.035f,ix+w*0.1f,h*0.065f,w*0.95f,h*0.13f,w*0.95f,h*0.24f);
        roof.AddLine(w*0.95f,h*0.24f,w*0.95f,h*0.39f);
        Outline(g,roof,A(165,blue),1.6f*u);
      }
      // Twelve kite petals every 30 degrees: tip at ir, sides 15 degrees either way at 0.64ir,
      // fourth point at the centre; colours cycle with i%3.
      for(int i=0;i<12;i++){
        double a=i*Math.PI/6,l=a+Math.PI/12,r2=a-Math.PI/12;
        var p=new PointF(ix+(float)Math.Cos(a)*ir,iy+(float)Math.Sin(a)*ir);
        var q=new PointF(ix+(float)Math.Cos(l)*ir*0.64f,iy+(float)Math.Sin(l)*ir*0.64f);
        var s=new PointF(ix+(float)Math.Cos(r2)*ir*0.64f,iy+(float)Math.Sin(r2)*ir*0.64f);
        Theme.Face(g,i%3==0?A(210,blue):i%3==1?A(170,sky):A(180,indigo),
                   new[]{p,q,new PointF(ix,iy),s});
      }
      Ring(g,A(180,white),1.3f*u,ix,iy,ir,0,360);
      Ring(g,A(150,blue),1.2f*u,ix,iy,ir*0.62f,0,360);
      Theme.Diamond(g,rose,ix,iy,5*u);
      Echo(g,"M",2,R(-w*0.1f,h*0.08f,w*0.68f,h*0.29f),A(155,blue),1.4f*u);
      Tag(g,"03",2,w*0.08f,h*0.12f,w*0.22f,h*0.1f,white);

      float x=m,wide=w-2*m;
      Tag(g,"A CHRONICLE / FOLIO",4,x,h*0.045f,wide,12*u,white);
      Line(g,blue,1*u,x,h*0.083f,w-m,h*0.083f);
      // Line height is the smaller of 14% of height and 31% of width.
      float fy=h*0.405f,fh=Math.Min(h*0.14f,w*0.31f),gap=8*u;
      Tag(g,"THE",2,x,fy-18*u,wide*0.36f,13*u,blue);
      using (var glyph=DisplayArt.PosterGlyph("MASSES'",2,R(x,fy,wide,fh),false,false)) {
        Fill(g,glyph,white);
        var b=glyph.GetBounds();
        // The swash hangs from the glyph's bottom left and is skipped when the glyph is 8 px wide
        // or less.
        if(b.Width>8) Curve(g,blue,1.3f*u,
          new PointF(b.Left,b.Bottom+2*u),
          new PointF(b.Left+wide*0.2f,b.Bottom+22*u),
          new PointF(b.Left+wide*0.32f,b.Bottom-8*u),
          new PointF(b.Left+wide*0.48f,b.Bottom+4*u));
      }
      float fy2=fy+fh+gap;
      // Second line sits one gap below the first box and is indented 10% of the inner width.
      using (var glyph=DisplayArt.PosterGlyph("TRAVELS",2,R(x+wide*0.1f,fy2,wide*0.9f,fh),false,false)) {
        Fill(g,glyph,white);
        var b=glyph.GetBounds();
        if(b.Width>8) Curve(g,white,1*u,
          new PointF(b.Right,b.Bottom),
          new PointF(b.Right-wide*0.2f,b.Bottom+18*u),
          new PointF(b.Right-wide*0.34f,b.Bottom+4*u),
          new PointF(b.Right-wide*0.5f,b.Bottom+9*u));
      }
      float ruleY=fy2+fh+14*u;
      Line(g,blue,1*u,x,ruleY,w-m,ruleY);
      Theme.Diamond(g,sky,x+wide*0.62f,ruleY,3*u);
      float cjk=Math.Min(18*u,h*0.04f);
      Caption(g,"众生行记 · 万象圣堂",x,ruleY+4*u,wide,cjk,white,true);
      // The archive band starts at 0.76h unless the caption ends lower, in which case it moves
      // down to 7u below it.
      float archiveY=Math.Max(h*0.76f,ruleY+cjk+7*u);
      // At least 1 high, so the band and arches keep a positive height even when archiveY passes
      // 0.9h.
      float archiveH=Math.Max(1,h*0.9f-archiveY);

      Theme.Face(g,A(165,indigo),new[]{new PointF(0,archiveY),
        new PointF(w*0.53f,archiveY),new PointF(w*0.43f,archiveY+archiveH),
        new PointF(0,archiveY+archiveH)});
      Theme.Face(g,A(130,blue),new[]{new PointF(w*0.64f,archiveY),
        new PointF(w,archiveY),new PointF(w,archiveY+archiveH),
        new PointF(w*0.54f,archiveY+archiveH)});
      // Three arches at 9%, 23% and 37% of width, each 11% wide, rising from the band's bottom to
      // an apex at archiveY.
      for(int i=0;i<3;i++){
        float bx=w*(0.09f+i*0.14f),bw=w*0.11f;
        using (var brick=new GraphicsPath()) {
          brick.AddLine(bx,archiveY+archiveH,bx,archiveY+archiveH*0.42f);
          brick.AddBezier(bx,archiveY+archiveH*0.42f,bx,archiveY+archiveH*0.2f,
                          bx+bw*0.25f,archiveY+archiveH*0.12f,bx+bw*0.5f,archiveY);
          brick.AddBezier(bx+bw*0.5f,archiveY,bx+bw*0.75f,archiveY+archiveH*0.12f,
                          bx+bw,archiveY+archiveH*0.2f,bx+bw,archiveY+archiveH*0.42f);
          brick.AddLine(bx+bw,archiveY+archiveH*0.42f,bx+bw,archiveY+archiveH);
          Outline(g,brick,A(160,blue),1.25f*u);
        }
      }
      Echo(g,"T",2,R(w*0.5f,archiveY,w*0.49f,archiveH),A(150,white),1.3f*u);
      // Small right triangle tucked into the bottom right margin corner.
      Theme.Face(g,rose,new[]{new PointF(w-m-15*u,h*0.87f),new PointF(w-m,h*0.87f),
        new PointF(w-m,h*0.87f+15*u)});
      float footY=h*0.93f;
      Line(g,A(160,blue),1*u,x,footY,w-m,footY);
      Tag(g,"THE FOLIO OF EVERY LIFE",4,x,footY+8*u,wide,10*u,white);
    }
  }
}
