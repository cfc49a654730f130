/*
 * Draws a scrollable, selectable list of rows by hand and maps mouse and keyboard input onto it.
 * Every row sits at a fixed pitch of RowH+Gap, so painting, hit-testing and scrollbar maths all
 * derive positions from that pitch and from Scroll, which Clamp holds between zero and Max.
 * Selection lives in Sel and is separate from Rows, and each change to it raises OnChange. In
 * CheckMode each click toggles a row's checkbox instead of replacing the selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.IO.Compression;
using System.Management;

public class ListW:W{
 public List<Row> Rows=new List<Row>();
 public HashSet<Row> Sel=new HashSet<Row>();
 public float RowH=76,Gap=8;
 public bool CheckMode,PathSub=true;
 public float Scroll;
 public string EmptyTitle="Здесь пусто",EmptySub="",EmptyGlyph="\uE73E";
 public Action<Row> OnOpen;public Action OnChange;
 int hov=-1;bool dragBar;float dragY,dragScroll;
 public override Cursor Cursor{get{return Cursors.Default;}}
 /// <summary>
 /// The total height counts a gap after every row, including the last: 10 rows at the defaults give
 /// 10*84 = 840.
 /// </summary>
 float Content{get{return Rows.Count*(RowH+Gap);}}
 /// <summary>
 /// With 840 of content in a 600-high area, Max is 240; it is zero when everything fits, which also
 /// hides the scrollbar.
 /// </summary>
 float Max{get{return Math.Max(0,Content-Bounds.Height);}}
 public void Clamp(){Scroll=Math.Max(0,Math.Min(Max,Scroll));}
 public void Set(IEnumerable<Row> rows){Rows=rows.ToList();Sel.Clear();Scroll=0;hov=-1;Redraw();Changed();}
 /// <summary>
 /// Appending only raises Max, so no clamp is needed, and OnChange is not raised because the
 /// selection is untouched.
 /// </summary>
 public void Add(Row r){Rows.Add(r);Redraw();}
 /// <summary>
 /// Removing a row can shrink Max below the current Scroll, so the scroll is clamped again and the
 /// stale hover index is dropped.
 /// </summary>
 public void Remove(Row r){Rows.Remove(r);Sel.Remove(r);Clamp();hov=-1;Redraw();Changed();}
 /// <summary>
 /// The result follows row order rather than the unordered set.
 /// </summary>
 public List<Row> Selected(){return Rows.Where(r=>Sel.Contains(r)).ToList();}
 void Changed(){if(OnChange!=null)OnChange();}
 /// <summary>
 /// Converts a point to a row index, or -1 when the point falls in a gap. With a pitch of 84,
 /// yy=170 gives i=2, offset 2, so row 2 is hit; yy=80 gives i=0, but offset 80 &gt; 76, so the
 /// point is in the gap.
 /// </summary>
 int At(PointF p){if(!Bounds.Contains(p))return -1;float yy=p.Y-Bounds.Y+Scroll;int i=(int)(yy/(RowH+Gap));if(i<0||i>=Rows.Count||yy-i*(RowH+Gap)>RowH)return -1;return i;}
 public override void Paint(Graphics g){
  var gs=g.Save();g.SetClip(Th.Inf(Bounds,3));
  if(Rows.Count==0){float top=Bounds.Y+Math.Min(Bounds.Height/2-30,150);var iA=new RectangleF(Bounds.X+Bounds.Width/2-34,top-34,68,68);Th.Radial(g,new PointF(iA.X+34,iA.Y+34),80,Th.Cyan,36);Th.IconCircle(g,iA,EmptyGlyph,Th.Cyan,Th.Green);Th.Str(g,EmptyTitle,Th.B(17),Th.Text,new RectangleF(Bounds.X,iA.Bottom+14,Bounds.Width,26),7);Th.Str(g,EmptySub,Th.F(13),Th.Sub,new RectangleF(Bounds.X+60,iA.Bottom+44,Bounds.Width-120,60),7);}
  // Rows lose 14 px of width when the scrollbar is shown, and painting starts at the first row
  // that reaches the visible area.
  float cw=Bounds.Width-(Max>0?14:0);int first=Math.Max(0,(int)(Scroll/(RowH+Gap)));
  for(int i=first;i<Rows.Count;i++){float y=Bounds.Y+i*(RowH+Gap)-Scroll;if(y>Bounds.Bottom)break;PaintRow(g,Rows[i],new RectangleF(Bounds.X,y,cw,RowH),i==hov&&Hover);}
  // The thumb's height is proportional to the visible fraction, with a minimum of 36. Its top
  // moves linearly from the track top at Scroll=0 to the track bottom at Max.
  if(Max>0){float th=Math.Max(36,Bounds.Height*Bounds.Height/Content),ty=Bounds.Y+(Bounds.Height-th)*Scroll/Max;Th.Fill(g,new RectangleF(Bounds.Right-6,ty,5,th),2.5f,Th.A(Color.White,dragBar?120:55));}
  g.Restore(gs);
 }
 void PaintRow(Graphics g,Row r,RectangleF b,bool hot){
  bool sel=Sel.Contains(r);Color c=r.Off?Th.Sub:r.Col;
  // Outside CheckMode a selected row gets a cyan fill; in CheckMode the checkbox shows the
  // selection instead.
  Th.Fill(g,b,16,sel&&!CheckMode?Th.A(Th.Cyan,24):hot&&!r.Off?Th.CardHi:Th.Card);Th.Stroke(g,b,16,sel&&!CheckMode?Th.A(Th.Cyan,150):Th.Line,1);
  Th.Fill(g,new RectangleF(b.X,b.Y+14,3.5f,b.Height-28),2,c);
  float x=b.X+16;
  if(CheckMode){var bx=new RectangleF(x+2,b.Y+(b.Height-24)/2,24,24);if(sel&&!r.Off){Th.Grad(g,bx,7,Th.Cyan,Th.Green,45);Th.Check(g,Th.Inf(bx,-2),Th.Ink,2.6f);}else{Th.Fill(g,bx,7,Th.A(Color.White,r.Off?8:18));Th.Stroke(g,bx,7,Th.A(Color.White,r.Off?30:70),1.2f);}x+=38;}
  float sz=Math.Min(42,b.Height-22);
  var iR=new RectangleF(x,b.Y+(b.Height-sz)/2,sz,sz);Th.IconCircle(g,iR,r.Glyph??"\uE8A5",c,c);x=iR.Right+14;
  // The pill is right-aligned, and its returned width pw narrows the title. It is centred
  // vertically unless there is a note.
  float pw=0;if(!string.IsNullOrEmpty(r.Pill))pw=Th.Pill(g,r.Pill,c,b.Right-16,b.Y+(string.IsNullOrEmpty(r.Note)?(b.Height-24)/2:14));
  // The note line is drawn only when rows are at least 70 high, because it needs the third text
  // line.
  bool hasN=!string.IsNullOrEmpty(r.Note)&&b.Height>=70;
  float ty=hasN?b.Y+10:b.Y+(b.Height-42)/2;
  Th.Str(g,r.Title,Th.B(14.5f),r.Off?Th.Sub:Th.Text,new RectangleF(x,ty,b.Right-x-pw-28,22),0);
  Th.Str(g,r.Sub,Th.F(12.5f),Th.Sub,new RectangleF(x,ty+22,b.Right-x-(hasN?20:pw+28),19),PathSub?3:0);
  if(hasN)Th.Str(g,r.Note,Th.F(12.5f),Th.Mix(c,Th.Text,.35f),new RectangleF(x,ty+41,b.Right-x-20,19),0);
 }
 public override void Move(PointF p){int h=At(p);if(h!=hov){hov=h;Redraw();}}
 public override void Leave(){hov=-1;Redraw();}
 public override void Press(PointF p,Keys m){
  // A press in the rightmost 14 px starts a scrollbar drag and records the starting pointer and
  // scroll values.
  if(Max>0&&p.X>Bounds.Right-14){dragBar=true;dragY=p.Y;dragScroll=Scroll;return;}
  // Clicking empty space clears the selection, except in CheckMode or while Ctrl is held.
  int i=At(p);if(i<0){if(!CheckMode&&(m&Keys.Control)==0&&Sel.Count>0){Sel.Clear();Redraw();Changed();}return;}
  var r=Rows[i];if(r.Off)return;
  if(CheckMode||(m&Keys.Control)!=0){if(!Sel.Remove(r))Sel.Add(r);}
  else{Sel.Clear();Sel.Add(r);}
  Redraw();Changed();
 }
 /// <summary>
 /// Moving the pointer by the free track length (height minus thumb) scrolls by the full Max. The
 /// Math.Max(1,…) guards keep the divisions away from zero.
 /// </summary>
 public override void Drag(PointF p){if(!dragBar)return;float th=Math.Max(36,Bounds.Height*Bounds.Height/Math.Max(1,Content));Scroll=dragScroll+(p.Y-dragY)*Max/Math.Max(1,Bounds.Height-th);Clamp();Redraw();}
 public override void Release(){if(dragBar){dragBar=false;Redraw();}}
 /// <summary>
 /// A standard wheel notch of 120 scrolls 84 px, exactly one row pitch at the default sizes.
 /// </summary>
 public override void Wheel(int d){Scroll-=d*.7f;Clamp();Redraw();}
 public override void DoubleClick(PointF p){int i=At(p);if(i>=0&&OnOpen!=null)OnOpen(Rows[i]);}
 /// <summary>
 /// Ctrl+A selects every row that is not Off.
 /// </summary>
 public override void Key(Keys k){if(k==(Keys.A|Keys.Control)){Sel=new HashSet<Row>(Rows.Where(r=>!r.Off));Redraw();Changed();}}
}
