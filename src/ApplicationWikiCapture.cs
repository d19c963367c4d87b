using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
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
public sealed class Mp4Encoder:IDisposable {
 const int MfVersion=0x20070; readonly int width,height,fps,stream,audioStream,audioBlock,audioRate; readonly long duration; MfNative.IMFSinkWriter writer; long nextTime; long audioNextTime; bool finalized,disposed;
 readonly object writerLock=new object();
 public Mp4Encoder(string path,int width,int height,int fps,int bitrate):this(path,width,height,fps,bitrate,0,0,0,false){}
 public Mp4Encoder(string path,int width,int height,int fps,int bitrate,int audioSampleRate,int audioChannels,int audioBitsPerSample,bool audioFloat){
  // The encoder needs even, nonzero sizes; odd sizes are rejected here rather than failing inside
  // Media Foundation.
  if((width&1)!=0||(height&1)!=0||width<2||height<2)throw new ArgumentException("MP4 dimensions must be positive even numbers.");
  // Frame rate is clamped to 1..60 and each frame lasts 10^7/fps ticks of 100 ns with the
  // remainder dropped, e.g. 30 fps gives 333333, so timestamps drift slightly short over long
  // recordings.
  this.width=width; this.height=height; this.fps=Math.Max(1,Math.Min(60,fps)); duration=10000000L/this.fps; audioStream=-1;
  audioRate=audioSampleRate; audioBlock=audioChannels>0&&audioBitsPerSample>0?audioChannels*audioBitsPerSample/8:0;
  Check(MfNative.MFStartup(MfVersion,0)); MfNative.IMFMediaType attr=null,inputType=null,audioOut=null,audioIn=null;
  try{
   Check(MfNative.MFCreateSinkWriterFromURL(path,IntPtr.Zero,null,out writer));
   Check(MfNative.MFCreateMediaType(out attr));
   Check(attr.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Video)); Check(attr.SetGUID(MfNative.MF_MT_SUBTYPE,MfNative.MFVideoFormat.H264));
   Check(attr.SetUINT32(MfNative.MF_MT_AVG_BITRATE,Math.Max(250000,bitrate))); Check(attr.SetUINT32(MfNative.MF_MT_INTERLACE_MODE,2));
   Check(attr.SetUINT64(MfNative.MF_MT_FRAME_SIZE,Pack(width,height))); Check(attr.SetUINT64(MfNative.MF_MT_FRAME_RATE,Pack(this.fps,1))); Check(attr.SetUINT64(MfNative.MF_MT_PIXEL_ASPECT_RATIO,Pack(1,1)));
   Check(writer.AddStream(attr,out stream));
   Check(MfNative.MFCreateMediaType(out inputType));
   Check(inputType.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Video)); Check(inputType.SetGUID(MfNative.MF_MT_SUBTYPE,MfNative.MFVideoFormat.RGB32));
   Check(inputType.SetUINT32(MfNative.MF_MT_INTERLACE_MODE,2)); Check(inputType.SetUINT64(MfNative.MF_MT_FRAME_SIZE,Pack(width,height))); Check(inputType.SetUINT64(MfNative.MF_MT_FRAME_RATE,Pack(this.fps,1))); Check(inputType.SetUINT64(MfNative.MF_MT_PIXEL_ASPECT_RATIO,Pack(1,1)));
   Check(writer.SetInputMediaType(stream,inputType,null));
   // Audio is added only when rate, channel count and sample size are all positive; otherwise
   // audioStream stays -1 and WriteAudio ignores data.
   if(audioSampleRate>0&&audioChannels>0&&audioBitsPerSample>0){
    Check(MfNative.MFCreateMediaType(out audioOut)); Check(audioOut.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Audio));
    Check(audioOut.SetGUID(MfNative.MF_MT_SUBTYPE,MfNative.MFAudioFormat.AAC)); Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_NUM_CHANNELS,audioChannels));
    Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_SAMPLES_PER_SECOND,audioSampleRate)); Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_BITS_PER_SAMPLE,16));
    Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_AVG_BYTES_PER_SECOND,audioChannels==1?12000:20000)); Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_BLOCK_ALIGNMENT,1));
    int ai; Check(writer.AddStream(audioOut,out ai)); audioStream=ai;
    Check(MfNative.MFCreateMediaType(out audioIn)); Check(audioIn.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Audio));
    Check(audioIn.SetGUID(MfNative.MF_MT_SUBTYPE,audioFloat?MfNative.MFAudioFormat.Float:MfNative.MFAudioFormat.PCM));
    Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_NUM_CHANNELS,audioChannels)); Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_SAMPLES_PER_SECOND,audioSampleRate));
    Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_BITS_PER_SAMPLE,audioBitsPerSample)); Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_BLOCK_ALIGNMENT,audioBlock));
    Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_AVG_BYTES_PER_SECOND,audioSampleRate*audioBlock)); Check(writer.SetInputMediaType(audioStream,audioIn,null));
   }
   Check(writer.BeginWriting());
  }catch{Dispose();throw;}finally{Release(attr);Release(inputType);Release(audioOut);Release(audioIn);}
 }
 public void WriteFrame(Bitmap source){
  // Only the top-left width by height region of a larger frame is encoded.
  if(source==null||source.Width<width||source.Height<height)throw new ArgumentException("Frame is smaller than the configured MP4 size.");
  MfNative.IMFMediaBuffer buffer=null;MfNative.IMFSample sample=null;BitmapData data=null;
  try{
   int total=checked(width*height*4); Check(MfNative.MFCreateMemoryBuffer(total,out buffer));
   IntPtr ptr;int max,cur;Check(buffer.Lock(out ptr,out max,out cur));
   try{
    Rectangle r=new Rectangle(0,0,width,height);data=source.LockBits(r,ImageLockMode.ReadOnly,PixelFormat.Format32bppRgb);
    byte[] row=new byte[width*4];
    // Source rows are copied bottom-up into the buffer, so row 0 of the frame lands last; this
    // yields the bottom-up layout used for uncompressed RGB32 input. Each row is staged through a
    // managed array because the stride of the locked bitmap can differ from width*4.
    for(int y=0;y<height;y++){int src=height-1-y;IntPtr p=IntPtr.Add(data.Scan0,src*data.Stride);Marshal.Copy(p,row,0,row.Length);Marshal.Copy(row,0,IntPtr.Add(ptr,y*row.Length),row.Length);}
   }finally{if(data!=null)source.UnlockBits(data);Check(buffer.Unlock());}
   Check(buffer.SetCurrentLength(total));Check(MfNative.MFCreateSample(out sample));Check(sample.AddBuffer(buffer));
   // Timestamps are read and advanced under the same lock as the write, so video and audio from
   // different threads each keep a gapless running clock.
   lock(writerLock){Check(sample.SetSampleTime(nextTime));Check(sample.SetSampleDuration(duration));
   Check(writer.WriteSample(stream,sample));nextTime+=duration;}
  }finally{Release(sample);Release(buffer);}
 }
 public void WriteAudio(byte[] data,int count){
  if(audioStream<0||data==null||count<=0||audioBlock<=0)return;
  // A trailing partial block is dropped so that every sample holds whole frames; anything under
  // one block writes nothing.
  count-=count%audioBlock;if(count<=0)return;
  MfNative.IMFMediaBuffer buffer=null;MfNative.IMFSample sample=null;
  try{
   Check(MfNative.MFCreateMemoryBuffer(count,out buffer));IntPtr ptr;int max,cur;Check(buffer.Lock(out ptr,out max,out cur));
   try{Marshal.Copy(data,0,ptr,count);}finally{Check(buffer.Unlock());}
   Check(buffer.SetCurrentLength(count));Check(MfNative.MFCreateSample(out sample));Check(sample.AddBuffer(buffer));
   // Duration in 100-ns units is whole blocks over the byte rate, e.g. 17640 bytes of 16-bit
   // stereo at 44100 Hz is 17640*10^7/(4*44100) = 1,000,000, or 0.1 s; it never drops below 1.
   long dur=Math.Max(1,(long)count*10000000L/((long)audioBlock*audioRate));
   lock(writerLock){Check(sample.SetSampleTime(audioNextTime));Check(sample.SetSampleDuration(dur));
   Check(writer.WriteSample(audioStream,sample));audioNextTime+=dur;}
  }finally{Release(sample);Release(buffer);}
 }
 public void Finish(){if(writer==null||finalized)return;
  lock(writerLock){Check(writer.Finalize_());finalized=true;}
 }
 /// <summary>
 /// Errors from finalizing are swallowed so the writer is always released and the startup is matched
 /// by one shutdown, however often Dispose is called.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;try{if(writer!=null&&!finalized)Finish();}catch{}finally{Release(writer);writer=null;MfNative.MFShutdown();}}
 /// <summary>
 /// Packs two 32-bit values into one attribute with the first in the high half, e.g.
 /// Pack(1920,1080) is 1920&lt;&lt;32 | 1080, as the frame size and ratio attributes expect.
 /// </summary>
 static long Pack(int high,int low){return (((long)(uint)high)<<32)|(uint)low;}
 static void Check(int result){if(result<0)Marshal.ThrowExceptionForHR(result);}
 static void Release(object value){if(value!=null&&Marshal.IsComObject(value))Marshal.FinalReleaseComObject(value);}
}
}
