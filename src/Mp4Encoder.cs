/*
 * Encodes bitmaps as H.264 video, plus optional PCM or float audio as AAC, into an MP4 file
 * through the Media Foundation sink writer. The constructor starts Media Foundation, adds each
 * output stream with its input type and calls BeginWriting. WriteFrame and WriteAudio copy data
 * into memory buffers and submit samples. Each stream has its own timestamp counter, and both
 * counters advance under one shared lock. Finish finalizes the file once, and Dispose finalizes if
 * needed, releases the writer and shuts Media Foundation down. A constructor failure disposes
 * before rethrowing.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
namespace WelsaTec.Capture {
public sealed class Mp4Encoder:IDisposable {
 /// <summary>
 /// Times and durations are in 100-nanosecond units; nextTime and audioNextTime advance separately
 /// for video and audio.
 /// </summary>
 const int MfVersion=0x20070; readonly int width,height,fps,stream,audioStream,audioBlock,audioRate; readonly long duration; MfNative.IMFSinkWriter writer; long nextTime; long audioNextTime; bool finalized,disposed;
 readonly object writerLock=new object();
 public Mp4Encoder(string path,int width,int height,int fps,int bitrate):this(path,width,height,fps,bitrate,0,0,0,false){}
 public Mp4Encoder(string path,int width,int height,int fps,int bitrate,int audioSampleRate,int audioChannels,int audioBitsPerSample,bool audioFloat){
  if((width&1)!=0||(height&1)!=0||width<2||height<2)throw new ArgumentException("MP4 dimensions must be positive even numbers.");
  // Fps is clamped to 1..60 and each frame lasts 10,000,000/fps ticks, truncated: at 30 fps that
  // is 333333, so one second of frames totals 9999990. The value -1 marks no audio stream.
  this.width=width; this.height=height; this.fps=Math.Max(1,Math.Min(60,fps)); duration=10000000L/this.fps; audioStream=-1;
  // Bytes per sample frame: 2 channels at 16 bits give 4.
  audioRate=audioSampleRate; audioBlock=audioChannels>0&&audioBitsPerSample>0?audioChannels*audioBitsPerSample/8:0;
  Check(MfNative.MFStartup(MfVersion,0)); MfNative.IMFMediaType attr=null,inputType=null,audioOut=null,audioIn=null;
  try{
   Check(MfNative.MFCreateSinkWriterFromURL(path,IntPtr.Zero,null,out writer));
   Check(MfNative.MFCreateMediaType(out attr));
   Check(attr.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Video)); Check(attr.SetGUID(MfNative.MF_MT_SUBTYPE,MfNative.MFVideoFormat.H264));
   // Bitrate is raised to at least 250,000 bits per second; interlace mode 2 is progressive in
   // MFVideoInterlaceMode.
   Check(attr.SetUINT32(MfNative.MF_MT_AVG_BITRATE,Math.Max(250000,bitrate))); Check(attr.SetUINT32(MfNative.MF_MT_INTERLACE_MODE,2));
   // Pack puts width in the high half: 1920x1080 becomes (1920<<32)|1080.
   Check(attr.SetUINT64(MfNative.MF_MT_FRAME_SIZE,Pack(width,height))); Check(attr.SetUINT64(MfNative.MF_MT_FRAME_RATE,Pack(this.fps,1))); Check(attr.SetUINT64(MfNative.MF_MT_PIXEL_ASPECT_RATIO,Pack(1,1)));
   Check(writer.AddStream(attr,out stream));
   Check(MfNative.MFCreateMediaType(out inputType));
   Check(inputType.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Video)); Check(inputType.SetGUID(MfNative.MF_MT_SUBTYPE,MfNative.MFVideoFormat.RGB32));
   Check(inputType.SetUINT32(MfNative.MF_MT_INTERLACE_MODE,2)); Check(inputType.SetUINT64(MfNative.MF_MT_FRAME_SIZE,Pack(width,height))); Check(inputType.SetUINT64(MfNative.MF_MT_FRAME_RATE,Pack(this.fps,1))); Check(inputType.SetUINT64(MfNative.MF_MT_PIXEL_ASPECT_RATIO,Pack(1,1)));
   Check(writer.SetInputMediaType(stream,inputType,null));
   // Audio is added only when rate, channels and bits are all positive.
   if(audioSampleRate>0&&audioChannels>0&&audioBitsPerSample>0){
    Check(MfNative.MFCreateMediaType(out audioOut)); Check(audioOut.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Audio));
    Check(audioOut.SetGUID(MfNative.MF_MT_SUBTYPE,MfNative.MFAudioFormat.AAC)); Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_NUM_CHANNELS,audioChannels));
    Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_SAMPLES_PER_SECOND,audioSampleRate)); Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_BITS_PER_SAMPLE,16));
    // AAC output is 16-bit at 12000 bytes per second for mono, 20000 otherwise.
    Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_AVG_BYTES_PER_SECOND,audioChannels==1?12000:20000)); Check(audioOut.SetUINT32(MfNative.MF_MT_AUDIO_BLOCK_ALIGNMENT,1));
    Check(writer.AddStream(audioOut,out audioStream));
    Check(MfNative.MFCreateMediaType(out audioIn)); Check(audioIn.SetGUID(MfNative.MF_MT_MAJOR_TYPE,MfNative.MFMediaType.Audio));
    Check(audioIn.SetGUID(MfNative.MF_MT_SUBTYPE,audioFloat?MfNative.MFAudioFormat.Float:MfNative.MFAudioFormat.PCM));
    Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_NUM_CHANNELS,audioChannels)); Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_SAMPLES_PER_SECOND,audioSampleRate));
    Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_BITS_PER_SAMPLE,audioBitsPerSample)); Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_BLOCK_ALIGNMENT,audioBlock));
    Check(audioIn.SetUINT32(MfNative.MF_MT_AUDIO_AVG_BYTES_PER_SECOND,audioSampleRate*audioBlock)); Check(writer.SetInputMediaType(audioStream,audioIn,null));
   }
   // BeginWriting comes after every stream and input type is configured.
   Check(writer.BeginWriting());
  }catch{Dispose();throw;}finally{Release(attr);Release(inputType);Release(audioOut);Release(audioIn);}
 }
 public void WriteFrame(Bitmap source){
  // A larger source is cropped to its top-left width by height region.
  if(source==null||source.Width<width||source.Height<height)throw new ArgumentException("Frame is smaller than the configured MP4 size.");
  MfNative.IMFMediaBuffer buffer=null;MfNative.IMFSample sample=null;BitmapData data=null;
  try{
   int total=checked(width*height*4); Check(MfNative.MFCreateMemoryBuffer(total,out buffer));
   IntPtr ptr;int max,cur;Check(buffer.Lock(out ptr,out max,out cur));
   try{
    Rectangle r=new Rectangle(0,0,width,height);data=source.LockBits(r,ImageLockMode.ReadOnly,PixelFormat.Format32bppRgb);
    byte[] row=new byte[width*4];
    // Output row y comes from source row height-1-y, flipping the image vertically. The row array
    // copies exactly width*4 bytes, skipping any padding beyond that in Stride.
    for(int y=0;y<height;y++){int src=height-1-y;IntPtr p=IntPtr.Add(data.Scan0,src*data.Stride);Marshal.Copy(p,row,0,row.Length);Marshal.Copy(row,0,IntPtr.Add(ptr,y*row.Length),row.Length);}
   }finally{if(data!=null)source.UnlockBits(data);Check(buffer.Unlock());}
   Check(buffer.SetCurrentLength(total));Check(MfNative.MFCreateSample(out sample));Check(sample.AddBuffer(buffer));
   // Stamping and advancing inside the lock keeps concurrent callers from reusing a timestamp.
   lock(writerLock){Check(sample.SetSampleTime(nextTime));Check(sample.SetSampleDuration(duration));
   Check(writer.WriteSample(stream,sample));nextTime+=duration;}
  }finally{Release(sample);Release(buffer);}
 }
 public void WriteAudio(byte[] data,int count){
  if(audioStream<0||data==null||count<=0||audioBlock<=0)return;
  // Partial sample frames are dropped: with 4-byte blocks, 1027 bytes become 1024.
  count-=count%audioBlock;if(count<=0)return;
  MfNative.IMFMediaBuffer buffer=null;MfNative.IMFSample sample=null;
  try{
   Check(MfNative.MFCreateMemoryBuffer(count,out buffer));IntPtr ptr;int max,cur;Check(buffer.Lock(out ptr,out max,out cur));
   try{Marshal.Copy(data,0,ptr,count);}finally{Check(buffer.Unlock());}
   Check(buffer.SetCurrentLength(count));Check(MfNative.MFCreateSample(out sample));Check(sample.AddBuffer(buffer));
   // Ticks are bytes*10,000,000/(block*rate): 1024 bytes at 4-byte blocks and 48000 Hz give 256
   // frames and 53333 ticks, at least 1.
   long dur=Math.Max(1,(long)count*10000000L/((long)audioBlock*audioRate));
   lock(writerLock){Check(sample.SetSampleTime(audioNextTime));Check(sample.SetSampleDuration(dur));
   Check(writer.WriteSample(audioStream,sample));audioNextTime+=dur;}
  }finally{Release(sample);Release(buffer);}
 }
 /// <summary>
 /// Finish does nothing without a writer or after it has already finalized once.
 /// </summary>
 public void Finish(){if(writer==null||finalized)return;
  lock(writerLock){Check(writer.Finalize_());finalized=true;}
 }
 /// <summary>
 /// Errors from finalizing are swallowed so the writer is always released and the startup is matched
 /// by one shutdown, however often Dispose is called.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;try{if(writer!=null&&!finalized)Finish();}catch{}finally{Release(writer);writer=null;MfNative.MFShutdown();}}
 /// <summary>
 /// The uint casts stop a negative low value from sign-extending over the high half.
 /// </summary>
 static long Pack(int high,int low){return (((long)(uint)high)<<32)|(uint)low;}
 static void Check(int result){if(result<0)Marshal.ThrowExceptionForHR(result);}
 /// <summary>
 /// Null and non-COM values are skipped; FinalReleaseComObject drops every runtime reference.
 /// </summary>
 static void Release(object value){if(value!=null&&Marshal.IsComObject(value))Marshal.FinalReleaseComObject(value);}
}
}
