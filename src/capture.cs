/*
 * Captures screen areas into bitmaps, optionally with the mouse cursor, finds window rectangles
 * from the foreground window or a screen point, and writes encoded images to disk without leaving
 * partial files. A new capture is written to a uniquely named temporary file, then moved to a name
 * built from the settings template and a rising counter. Saving to a given path writes a temporary
 * sibling and swaps it in. Diagnostics append one JSON line per event to a size-rotated log, with
 * a named mutex serializing writers across processes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace WelsaTec.Capture {
 public static class CaptureEngine {
  public static Rectangle VirtualBounds { get { return SystemInformation.VirtualScreen; } }
  /// <summary>
  /// Bounds are virtual-screen coordinates and the caller owns the returned bitmap. On failure the
  /// bitmap is disposed before rethrowing so its GDI memory is not lost.
  /// </summary>
  public static Bitmap Capture(Rectangle bounds, bool cursor) {
   if (bounds.Width < 1 || bounds.Height < 1) throw new ArgumentException("Invalid capture bounds");
   var bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppPArgb);
   try { using (var g = Graphics.FromImage(bmp)) {
    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
    if (cursor) DrawCursor(g, bounds.Location);
   } } catch { bmp.Dispose(); throw; }
   return bmp;
  }
  /// <summary>
  /// Falls back to the primary screen when there is no foreground window or its rectangle cannot be
  /// read.
  /// </summary>
  public static Rectangle ActiveWindowBounds() {
   NativeMethods.RECT r;
   IntPtr h = NativeMethods.GetForegroundWindow();
   if (h != IntPtr.Zero && NativeMethods.GetWindowRect(h, out r)) return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
   return Screen.PrimaryScreen.Bounds;
  }
  public static Rectangle WindowAt(Point point, IntPtr overlay = default(IntPtr)) {
   IntPtr w = NativeMethods.WindowFromPoint(point);
   // Flag 2 is GA_ROOT, so a child control under the point resolves to its top-level window.
   w = NativeMethods.GetAncestor(w, 2u);
   NativeMethods.RECT r;
   // The capture overlay covers the desktop and would always be found, so the search goes on
   // beneath it in z-order (GetWindow 2 is GW_HWNDNEXT) to the next visible window at the point.
   if (overlay != IntPtr.Zero && w == NativeMethods.GetAncestor(overlay, 2u))
    do w = NativeMethods.GetWindow(w, 2u); while (w != IntPtr.Zero && !(NativeMethods.IsWindowVisible(w) && NativeMethods.GetWindowRect(w, out r) && Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom).Contains(point)));
   // Returns Rectangle.Empty when no window was found beneath the point.
   if (w != IntPtr.Zero && NativeMethods.IsWindowVisible(w) && NativeMethods.GetWindowRect(w, out r)) return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
   return Rectangle.Empty;
  }
  private static void DrawCursor(Graphics g, Point origin) {
   var ci = new NativeMethods.CURSORINFO();
   ci.cbSize = Marshal.SizeOf(ci);
   // Flag 1 is CURSOR_SHOWING, so a hidden cursor is not drawn.
   if (!NativeMethods.GetCursorInfo(out ci) || (ci.flags & 1) == 0) return;
   Point exact;
   if (NativeMethods.GetPhysicalCursorPos(out exact)) ci.ptScreenPos = exact;
   NativeMethods.ICONINFO ii;
   if (!NativeMethods.GetIconInfo(ci.hCursor, out ii)) return;
   try {
    // The hotspot is subtracted so the cursor image lands where the pointer tip is. For example, a
    // pointer at (500, 300) with origin (-1920, 0) and hotspot (0, 0) draws at (2420, 300).
    int x = ci.ptScreenPos.X - origin.X - ii.xHotspot;
    int y = ci.ptScreenPos.Y - origin.Y - ii.yHotspot;
    using (var cursor = new Cursor(ci.hCursor)) cursor.Draw(g, new Rectangle(x, y, cursor.Size.Width, cursor.Size.Height));
   } finally {
    // GetIconInfo creates bitmaps the caller must delete, and the finally block frees them even if
    // Draw throws.
    if (ii.hbmColor != IntPtr.Zero) NativeMethods.DeleteObject(ii.hbmColor);
    if (ii.hbmMask != IntPtr.Zero) NativeMethods.DeleteObject(ii.hbmMask);
   }
  }
 }
 public static class ImageFiles {
  /// <summary>
  /// Shared by every commit and only advanced through Interlocked, so concurrent saves get distinct
  /// counters. It starts at 0, so the first commit uses 1.
  /// </summary>
  static int nextCounter;
  /// <summary>
  /// Always previews counter 1 without reserving it, so the final name can differ.
  /// </summary>
  public static string SuggestPath() {
   Directory.CreateDirectory(SettingsStore.Current.OutputFolder);
   return CandidatePath(SettingsStore.Current.Format, 1);
  }
  public static string SaveNew(Bitmap image) { return SaveNew(image, SettingsStore.Current.Format); }
  /// <summary>
  /// If encoding or the move fails, the temporary file is removed and the error rethrown.
  /// </summary>
  public static string SaveNew(Bitmap image, string format) {
   string temporary = CreateTemporaryPath();
   try {
    AtomicFile.WriteNew(temporary, stream => Encode(image, stream, format));
    return CommitTemporary(temporary, format);
   } catch {
    TryDelete(temporary);
    throw;
   }
  }
  public static string CreateTemporaryPath() {
   Directory.CreateDirectory(SettingsStore.Current.OutputFolder);
   return Path.Combine(SettingsStore.Current.OutputFolder, ".welsatec-capture-" + Guid.NewGuid().ToString("N") + ".tmp");
  }
  public static string CommitTemporary(string temporary, string format) {
   // A missing or zero-length temporary file is rejected so an empty image is never committed.
   if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0) throw new IOException("The temporary output is empty.");
   // If the move fails because the target exists, the next counter is tried, up to 100000 times.
   // Any other IOException propagates.
   for (int attempt = 0; attempt < 100000; attempt++) {
    int counter = Interlocked.Increment(ref nextCounter);
    string target = CandidatePath(format, counter);
    try {
     File.Move(temporary, target);
     return target;
    } catch (IOException) { if (File.Exists(target)) continue; throw; }
   }
   throw new IOException("Could not allocate a unique output file name.");
  }
  private static string CandidatePath(string format, int counter) {
   var now = DateTime.Now;
   // Counters are padded to at least three digits, so template "Shot-{counter}" gives "Shot-007"
   // for 7 and "Shot-1234" for 1234.
   string name = SettingsStore.Current.FileNameTemplate.Replace("{yyyy-MM-dd}", now.ToString("yyyy-MM-dd")).Replace("{HH-mm-ss}", now.ToString("HH-mm-ss")).Replace("{counter}", counter.ToString("000"));
   // "jpeg" and "jpg" both map to ".jpg". Any other format becomes its lowercase name, so "PNG"
   // gives ".png".
   string ext = format.ToLowerInvariant() == "jpeg" || format.ToLowerInvariant()=="jpg" ? ".jpg" : "." + format.ToLowerInvariant();
   // Invalid file-name characters, including path separators, become underscores, so the name
   // stays inside the output folder. A blank result becomes "Capture".
   name = SafeName(name);
   return Path.Combine(SettingsStore.Current.OutputFolder, name + ext);
  }
  private static string SafeName(string value) {
   foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
   return string.IsNullOrWhiteSpace(value) ? "Capture" : value;
  }
  public static void Save(Bitmap image, string path) {
   // The encoder is chosen from the path's extension, and an unknown or missing extension is
   // written as PNG.
   string format = Path.GetExtension(path).TrimStart('.');
   AtomicFile.Replace(path, stream => Encode(image, stream, format));
  }
  private static void Encode(Bitmap image, Stream stream, string format) {
   string ext = "." + format.TrimStart('.').ToLowerInvariant();
   if (ext == ".jpg" || ext == ".jpeg") {
    ImageCodecInfo jpeg = null;
    // If several encoders report image/jpeg, the last one is kept.
    foreach (var c in ImageCodecInfo.GetImageEncoders()) if (c.MimeType == "image/jpeg") jpeg = c;
    using (var p = new EncoderParameters(1)) {
     p.Param[0] = new EncoderParameter(Encoder.Quality, (long)SettingsStore.Current.JpegQuality);
     image.Save(stream, jpeg, p);
    }
   } else if (ext == ".bmp") image.Save(stream, ImageFormat.Bmp);
   else if (ext == ".gif") image.Save(stream, ImageFormat.Gif);
   else if (ext == ".tif" || ext == ".tiff") image.Save(stream, ImageFormat.Tiff);
   else image.Save(stream, ImageFormat.Png);
  }
  private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch {} }
 }
 public static class AtomicFile {
  public static void WriteNew(string path, Action<Stream> writer) {
   // CreateNew fails if the file already exists. WriteThrough and Flush(true) push the bytes to
   // disk before the caller moves the file.
   using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough)) {
    writer(stream); stream.Flush(true);
   }
  }
  public static void Replace(string target, Action<Stream> writer) {
   string directory = Path.GetDirectoryName(Path.GetFullPath(target));
   Directory.CreateDirectory(directory);
   string temporary = Path.Combine(directory, ".welsatec-replace-" + Guid.NewGuid().ToString("N") + ".tmp");
   try {
    WriteNew(temporary, writer);
    // If the target exists it is swapped in place with no backup. The finally block deletes the
    // temporary file only if it is still present after a failure.
    if (File.Exists(target)) File.Replace(temporary, target, null, true);
    else File.Move(temporary, target);
   } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch {} }
  }
 }
 internal static class LocalDiagnostics {
  public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaTec", "Capture"); } }
  public static string PathName { get { return Path.Combine(Folder, "diagnostics.ndjson"); } }
  public static void Write(string stage, CaptureMode mode, long elapsedMilliseconds = 0, Exception error = null) {
   try {
    Directory.CreateDirectory(Folder);
    // The Local mutex is shared by processes in the same session. If it is not acquired within one
    // second the entry is dropped, and any exception in Write is swallowed.
    using (var gate = new System.Threading.Mutex(false, @"Local\SoldaVexDiagnostics")) {
     bool owned = false;
     try {
      owned = gate.WaitOne(1000);
      if (!owned) return;
      // Rotation runs while the mutex is held, so two writers cannot rotate at once.
      Rotate();
      byte[] line = new System.Text.UTF8Encoding(false).GetBytes(FormatLine(stage, mode, elapsedMilliseconds, error) + Environment.NewLine);
      using (var stream = new FileStream(PathName, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough)) { stream.Write(line, 0, line.Length); stream.Flush(true); }
     } finally { if (owned) gate.ReleaseMutex(); }
    }
   } catch {}
  }
  internal static string FormatLine(string stage, CaptureMode mode, long elapsedMilliseconds, Exception error) {
   string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
   string code = error == null ? "" : error.GetType().Name;
   // Negative elapsed times are clamped to 0. errorCode holds only the exception type name and is
   // empty when there is no error.
   return "{\"utc\":\"" + DateTime.UtcNow.ToString("o") + "\",\"version\":\"" + Escape(version) + "\",\"mode\":\"" + mode + "\",\"stage\":\"" + Escape(stage) + "\",\"elapsedMs\":" + Math.Max(0L, elapsedMilliseconds) + ",\"errorCode\":\"" + Escape(code) + "\"}";
  }
  private static void Rotate() {
   try {
    // Past 1 MiB the log moves to ".1", replacing any older copy, so at most one rotated file is
    // kept.
    if (File.Exists(PathName) && new FileInfo(PathName).Length > 1048576) {
     string previous = PathName + ".1";
     if (File.Exists(previous)) File.Delete(previous);
     File.Move(PathName, previous);
    }
   } catch {}
  }
  /// <summary>
  /// Backslashes and quotes are escaped, carriage returns are dropped and line feeds become spaces,
  /// so each entry stays on one line.
  /// </summary>
  private static string Escape(string value) { return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " "); }
 }
}
