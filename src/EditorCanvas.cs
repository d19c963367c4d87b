using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace WelsaTec.Capture {
public sealed class PointEventArgs : EventArgs {
 public Point Point;
 public PointEventArgs(Point p){Point=p;} }
public sealed class CanvasEditEventArgs : EventArgs {
 public EditTool Tool;
 public Point Start;
 public Point End;
 public List<Point> Points;
 /// <summary>
 /// Normalized so the rectangle is the same whichever corner the drag started from.
 /// </summary>
 public Rectangle Area { get { return Rectangle.FromLTRB(Math.Min(Start.X,End.X),Math.Min(Start.Y,End.Y),Math.Max(Start.X,End.X),Math.Max(Start.Y,End.Y)); } }
}
sealed class EditorCanvas : Button {
 Bitmap image; readonly List<Point> points=new List<Point>();
 public EditTool Tool=EditTool.Arrow; public Color Color=Color.Red; public int LineWidth=4;
 public int NextStepNumber=1; float zoom; public float Zoom { get { return zoom; } set { zoom=value; Invalidate(); } }
 bool drawing; Point start,end;
 Point keyboardPoint;
 string AccessibilityValue { get { Point p=keyboardPoint; return image.Width+" × "+image.Height+"; X "+p.X+", Y "+p.Y; } }
 public event EventHandler<CanvasEditEventArgs> EditCommitted; public event EventHandler<PointEventArgs> PointerChanged;
 public EditorCanvas(Bitmap image){
  this.image=image;
  keyboardPoint=new Point(image.Width/2,image.Height/2);
  DoubleBuffered=true; BackColor=Color.FromArgb(42,47,57); FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0;
  Text=Localizer.T("canvas"); Cursor=Cursors.Cross; AccessibleName=Localizer.T("canvas"); AccessibleDescription=Localizer.T("select_hint"); AccessibleRole=AccessibleRole.PushButton;
  SetStyle(ControlStyles.StandardClick|ControlStyles.Selectable,true); TabStop=true;
 }
 public void SetImage(Bitmap value){
  image=value;
  // The keyboard point is clamped to the new image, which may be smaller than the old one.
  keyboardPoint=new Point(Math.Max(0,Math.Min(image.Width-1,keyboardPoint.X)),Math.Max(0,Math.Min(image.Height-1,keyboardPoint.Y)));
  AccessibilityNotifyClients(AccessibleEvents.ValueChange,-1); Invalidate();
 }
 public void CancelCurrent(){drawing=false;points.Clear();Invalidate();}
 Rectangle ImageRect(){
  if(image==null)return Rectangle.Empty;
  // A zoom of zero or less means fit to the control with a 15-pixel margin on each side; any zoom
  // is floored at 0.02 so the image never collapses.
  float z=zoom<=0?Math.Min((Width-30f)/image.Width,(Height-30f)/image.Height):zoom;
  z=Math.Max(0.02f,z);
  int w=Math.Max(1,(int)(image.Width*z)), h=Math.Max(1,(int)(image.Height*z));
  return new Rectangle((Width-w)/2,(Height-h)/2,w,h);
 }
 Point ToImage(Point p){
  Rectangle r=ImageRect(); if(r.IsEmpty)return Point.Empty;
  // Client points map back to image pixels and are clamped to the image, so a drag ending outside
  // the picture still yields a valid corner.
  return new Point(Math.Max(0,Math.Min(image.Width-1,(int)((p.X-r.X)*image.Width/(float)r.Width))),Math.Max(0,Math.Min(image.Height-1,(int)((p.Y-r.Y)*image.Height/(float)r.Height))));
 }
 Point ToClientImage(Point p){
  Rectangle r=ImageRect(); return new Point(r.X+(int)(p.X*r.Width/(float)image.Width),r.Y+(int)(p.Y*r.Height/(float)image.Height));
 }
 protected override void OnMouseDown(MouseEventArgs e){
  base.OnMouseDown(e); if(e.Button!=MouseButtons.Left||!ImageRect().Contains(e.Location))return;
  Focus(); drawing=true; start=end=ToImage(e.Location); points.Clear(); points.Add(start);
  // One-click tools commit on press with start equal to end instead of waiting for the release.
  if(Tool==EditTool.Step || Tool==EditTool.Text || Tool==EditTool.ColorPicker)Finish();
 }
 protected override void OnMouseMove(MouseEventArgs e){
  base.OnMouseMove(e); Point ip=ToImage(e.Location); if(PointerChanged!=null)PointerChanged(this,new PointEventArgs(ip));
  if(!drawing)return; end=ip; if(Tool==EditTool.Pen||Tool==EditTool.Highlight)points.Add(ip); Invalidate();
 }
 protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e); if(drawing && e.Button==MouseButtons.Left){end=ToImage(e.Location);Finish();}}
 // A button leaves arrow keys to the form, which would move the focus; the canvas takes them itself.
 protected override bool IsInputKey(Keys keyData){Keys k=keyData&Keys.KeyCode;return k==Keys.Left||k==Keys.Right||k==Keys.Up||k==Keys.Down||base.IsInputKey(keyData);}
 protected override void OnKeyDown(KeyEventArgs e){
  base.OnKeyDown(e);
  int step=e.Shift?10:1;
  bool moved=true;
  if(e.KeyCode==Keys.Left)keyboardPoint.X-=step;
  else if(e.KeyCode==Keys.Right)keyboardPoint.X+=step;
  else if(e.KeyCode==Keys.Up)keyboardPoint.Y-=step;
  else if(e.KeyCode==Keys.Down)keyboardPoint.Y+=step;
  else moved=false;
  if(moved){
   keyboardPoint.X=Math.Max(0,Math.Min(image.Width-1,keyboardPoint.X));
   keyboardPoint.Y=Math.Max(0,Math.Min(image.Height-1,keyboardPoint.Y));
   // While a shape is in progress, arrow keys move its end point, and for freehand tools add to
   // the stroke, just as mouse movement does.
   if(drawing){end=keyboardPoint;if(Tool==EditTool.Pen||Tool==EditTool.Highlight)points.Add(end);}
   if(PointerChanged!=null)PointerChanged(this,new PointEventArgs(keyboardPoint));
   e.Handled=true; Invalidate(); return;
  }
  // Space or Return starts a shape at the keyboard point and a second press commits it, giving a
  // full keyboard alternative to dragging.
  if(e.KeyCode==Keys.Space || e.KeyCode==Keys.Return){
   if(!drawing){
    drawing=true;start=end=keyboardPoint;points.Clear();points.Add(start);
    if(Tool==EditTool.Step||Tool==EditTool.Text||Tool==EditTool.ColorPicker)Finish();
   }else{end=keyboardPoint;Finish();}
   e.Handled=true;
  }
 }
 protected override AccessibleObject CreateAccessibilityInstance(){return new CanvasAccessibleObject(this);}
 sealed class CanvasAccessibleObject:ControlAccessibleObject{readonly EditorCanvas canvas; public CanvasAccessibleObject(EditorCanvas owner):base(owner){canvas=owner;} public override string Value{get{return canvas.AccessibilityValue;}}}
 protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);AccessibilityNotifyClients(AccessibleEvents.Focus,-1);Invalidate();}
 protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
 /// <summary>
 /// The event receives a copy of the points because the list is cleared right after raising it.
 /// </summary>
 void Finish(){drawing=false;if(EditCommitted!=null)EditCommitted(this,new CanvasEditEventArgs{Tool=Tool,Start=start,End=end,Points=new List<Point>(points)});points.Clear();Invalidate();}
 protected override void OnPaint(PaintEventArgs e){
  base.OnPaint(e); if(image==null)return;
  // Bicubic smoothing is used only when shrinking; enlarged views keep hard pixel edges.
  Rectangle r=ImageRect(); e.Graphics.InterpolationMode=r.Width<image.Width?InterpolationMode.HighQualityBicubic:InterpolationMode.NearestNeighbor;
  e.Graphics.DrawImage(image,r);
  if(Focused){
   Point fp=ToClientImage(keyboardPoint);
   Rectangle fr=new Rectangle(fp.X-6,fp.Y-6,12,12);
   ControlPaint.DrawFocusRectangle(e.Graphics,fr,Color.White,BackColor);
  }
  if(!drawing)return; e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
  // Line width is given in image pixels and scaled to the view, but never drawn thinner than 2
  // pixels.
  Point s=ToClientImage(start), ep=ToClientImage(end); float w=Math.Max(2,LineWidth*r.Width/(float)image.Width);
  // Highlight strokes are drawn four times wider and mostly transparent, other tools nearly
  // opaque.
  using(Pen pen=new Pen(Color.FromArgb(Tool==EditTool.Highlight?95:235,Color),Tool==EditTool.Highlight?w*4:w)){
   pen.StartCap=pen.EndCap=LineCap.Round; Rectangle rr=Rectangle.FromLTRB(Math.Min(s.X,ep.X),Math.Min(s.Y,ep.Y),Math.Max(s.X,ep.X),Math.Max(s.Y,ep.Y));
   if(Tool==EditTool.Rectangle||Tool==EditTool.Crop||Tool==EditTool.Blur||Tool==EditTool.Pixelate||Tool==EditTool.Redact)e.Graphics.DrawRectangle(pen,rr);
   else if(Tool==EditTool.Ellipse)e.Graphics.DrawEllipse(pen,rr);
   else if(Tool==EditTool.Line||Tool==EditTool.Arrow||Tool==EditTool.Measure)e.Graphics.DrawLine(pen,s,ep);
   else if((Tool==EditTool.Pen||Tool==EditTool.Highlight)&&points.Count>1){
    Point[] pp=new Point[points.Count]; for(int i=0;i<pp.Length;i++)pp[i]=ToClientImage(points[i]); e.Graphics.DrawLines(pen,pp);
   }
  }
 }
}
}
