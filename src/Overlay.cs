/*
 * Shows a borderless modal message box with a hand-drawn body and returns whether the user
 * confirmed it. Ask builds the form, shows it modally and reads ok after it closes. Yes or Enter
 * sets ok; No, Escape or closing leaves it false. Kind picks the accent colours, the glyph and the
 * Yes button style.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

public class Dialog:Form{
 bool ok;
 Dialog(string title,string text,string yes,string no,int kind){
  FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterParent;
  ShowInTaskbar=false;KeyPreview=true;BackColor=Th.Bg1;Text=title;
  // The message area is measured at the final width and capped at 380, and the client size is then
  // scaled by Th.S.
  float fw=520,fh=Math.Min(380,Th.Height(text,Th.F(14),fw-60)+8);
  ClientSize=new Size((int)(fw*Th.S),(int)((90+fh+20+44+28)*Th.S));
  var b=new Body{Title=title,Message=text,Kind=kind};
  // Kinds 2 and 3 pass through as the button style; any other kind uses style 0.
  b.Yes=b.Add(new Btn(null,yes,kind==3?3:kind==2?2:0,()=>{ok=true;Close();}));
  if(no!=null)b.No=b.Add(new Btn(null,no,1,()=>{ok=false;Close();}));
  b.Dock=DockStyle.Fill;Controls.Add(b);
  KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Escape)Close();else if(e.KeyCode==Keys.Return){ok=true;Close();}};
 }
 /// <summary>
 /// Adds the Win32 drop-shadow class style to the borderless window.
 /// </summary>
 protected override CreateParams CreateParams{get{var cp=base.CreateParams;cp.ClassStyle|=0x00020000;return cp;}}
 public static bool Ask(IWin32Window owner,string title,string text,string yes,string no,int kind){
  using(var d=new Dialog(title,text,yes,no,kind)){
   // Without a visible owner form, the dialog centres on the screen and stays topmost so it cannot
   // open behind other windows.
   var f=owner as Form;if(f==null||!f.Visible){d.StartPosition=FormStartPosition.CenterScreen;d.TopMost=true;d.ShowDialog();}else d.ShowDialog(owner);
   return d.ok;
  }
 }
 public static void Info(IWin32Window owner,string title,string text){Ask(owner,title,text,"Понятно",null,0);}
 public static void Warn(IWin32Window owner,string title,string text){Ask(owner,title,text,"Понятно",null,2);}
 class Body:Canvas{
  public string Title,Message;public int Kind;public Btn Yes,No;
  Color C1{get{return Kind==3?Th.Red:Kind==2?Th.Gold:Th.Cyan;}}
  /// <summary>
  /// The top 80 px act as a title bar for dragging the window.
  /// </summary>
  protected override bool DragZone(PointF p){return p.Y<80;}
  protected override void PaintBgExtra(Graphics g){using(var p=new Pen(Th.A(C1,110),Math.Max(1,Th.S)))g.DrawRectangle(p,0,0,Width-1,Height-1);}
  protected override void Draw(Graphics g){
   Color c2=Kind==3?Th.Pink:Kind==2?Th.Orange:Th.Violet;Th.Radial(g,new PointF(50,48),110,C1,50);
   Th.IconCircle(g,new RectangleF(28,26,46,46),Kind>=2?"\uE7BA":"\uE946",C1,c2);
   Th.Str(g,Title,Th.B(19),Th.Text,new RectangleF(88,36,LW-112,30),0);
   Th.Str(g,Message,Th.F(14),Th.Mix(Th.Text,Th.Sub,.25f),new RectangleF(30,90,LW-60,LH-90-86),4);
 }
  public override void DoLayout(float w,float h){
   // Buttons are right-aligned 28 px above the bottom edge, with No placed 12 px to the left of
   // Yes.
   if(Yes==null)return;float by=h-28-44;float wy=Yes.Width(44);Yes.Bounds=new RectangleF(w-28-wy,by,wy,44);
   if(No!=null){float wn=No.Width(44);No.Bounds=new RectangleF(Yes.Bounds.X-12-wn,by,wn,44);}
  }
 }
}
public enum Level{Clean,Info,Suspicious,Malicious}
