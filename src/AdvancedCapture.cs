/*
 * Captures screen regions larger than what is visible by scrolling a window and stitching the
 * frames together, and records regions over time to GIF or MP4 files. Scrolling capture moves the
 * cursor onto the region and sends wheel input to the window under it. It grabs a frame after each
 * scroll and stops when two frames barely differ. It then joins the frames by estimating how many
 * rows or columns each new frame repeats from the previous one, and finally puts back the scroll
 * position and the cursor. GIF output is built by hand: GDI+ encodes each frame alone, its palette
 * and compressed pixels are pulled out, and they are written as one frame of a looping animation
 * after a shared header. MP4 recording captures frames on a fixed schedule and can also take audio
 * from a separate capture thread, which reaches the encoder through a queue before each frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelsaTec.Capture
{
    public static class AdvancedCapture
    {
        /// <summary>
        /// Runs the full scrolling capture with no way to cancel and no progress reports.
        /// </summary>
        public static Bitmap CaptureScrolling(Rectangle bounds, int maximumFrames)
        {
            return CaptureScrolling(bounds, maximumFrames, CancellationToken.None, null);
        }

        /// <summary>
        /// Scrolls the window under the region's centre downward and returns one tall image
        /// stitched from the frames; maximumFrames includes the first, unscrolled frame. Progress
        /// receives (frames captured so far, maximumFrames). On cancellation,
        /// ThrowIfCancellationRequested throws OperationCanceledException, and the finally block
        /// still scrolls back, restores the cursor and disposes the frames. The returned bitmap is
        /// new and belongs to the caller.
        /// </summary>
        public static Bitmap CaptureScrolling(Rectangle bounds, int maximumFrames, CancellationToken cancellation, Action<int, int> progress)
        {
            // At least one scroll must be tried, so the minimum is the first frame plus one.
            if (maximumFrames < 2) maximumFrames = 2;
            var frames = new List<Bitmap>();
            // Counts scrolls that changed the picture; the finally block undoes exactly this many.
            int scrolled = 0;
            IntPtr target = IntPtr.Zero;
            Point oldCursor;
            // Saved so the finally block can return the cursor to where the user left it.
            NativeMethods.GetCursorPos(out oldCursor);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                // Keeping the cursor over the recorded region lets the wheel input reach the
                // window the operator chose. No click is injected, and the original cursor is always restored.
                NativeMethods.SetCursorPos(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
                // Gives the window time to react to the pointer before the first frame is taken.
                Thread.Sleep(180);
                // GetAncestor with 2 (GA_ROOT) climbs from the control under the point to its
                // top-level window, which then receives the wheel messages.
                target = NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2)), 2);
                // Taken before any scrolling, so the stitched image starts at the current
                // position.
                frames.Add(CaptureEngine.Capture(bounds, false));
                if (progress != null) progress(1, maximumFrames);
                for (int i = 1; i < maximumFrames; i++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // A negative wheel delta scrolls down; 240 is two standard notches of 120.
                    const int wheelDelta = -240;
                    // WM_MOUSEWHEEL (0x20a) carries the delta in the high word of wParam.
                    IntPtr wheel = new IntPtr(wheelDelta << 16);
                    // lParam packs screen coordinates: y in the high word, x masked to the low 16
                    // bits. For a region at (100, 200) sized 800×600 the point is (500, 500),
                    // giving (500 << 16) | 500.
                    IntPtr pointer = new IntPtr((((bounds.Top + bounds.Height / 2) << 16) | ((bounds.Left + bounds.Width / 2) & 0xffff)));
                    // Post to the root window under the pointer; fall back to synthetic wheel input.
                    if (target == IntPtr.Zero || !NativeMethods.PostMessage(target, 0x20a, wheel, pointer))
                    {
                        // MOUSEEVENTF_WHEEL (0x0800) injects the same delta at the current cursor
                        // position, which was moved onto the region above.
                        NativeMethods.mouse_event(0x0800, 0, 0, unchecked((uint)wheelDelta), UIntPtr.Zero);
                    }
                    // Lets the window scroll and repaint before the next grab.
                    Thread.Sleep(220);
                    cancellation.ThrowIfCancellationRequested();
                    Bitmap next = CaptureEngine.Capture(bounds, false);
                    // A mean channel difference under 1.2 means the scroll did not move the
                    // content, which is taken as the end of the page; the unchanged frame is
                    // dropped rather than stitched.
                    if (SampleDifference(frames[frames.Count - 1], next) < 1.2)
                    {
                        next.Dispose();
                        break;
                    }
                    frames.Add(next);
                    scrolled++;
                    if (progress != null) progress(frames.Count, maximumFrames);
                }
                cancellation.ThrowIfCancellationRequested();
                // StitchVertical returns a new bitmap even for a single frame, so disposing the
                // frames in finally leaves the result intact.
                return StitchVertical(frames);
            }
            finally
            {
                // Scrolling back only happens when there is a window to post to; the final wheel
                // step that produced no change is not counted.
                if (target != IntPtr.Zero && scrolled > 0)
                {
                    // A positive delta scrolls back up by the same two notches per step.
                    const int wheelDelta = 240;
                    IntPtr wheel = new IntPtr(wheelDelta << 16);
                    IntPtr pointer = new IntPtr((((bounds.Top + bounds.Height / 2) << 16) | ((bounds.Left + bounds.Width / 2) & 0xffff)));
                    // Restore the original scroll position after the selected element has been captured.
                    for (int restore = 0; restore < scrolled; restore++)
                    {
                        NativeMethods.PostMessage(target, 0x20a, wheel, pointer);
                        // Spaces out the restoring messages instead of posting them all at once.
                        Thread.Sleep(35);
                    }
                }
                NativeMethods.SetCursorPos(oldCursor.X, oldCursor.Y);
                // Runs on every path, including cancellation and exceptions thrown while
                // stitching.
                foreach (Bitmap frame in frames) frame.Dispose();
            }
        }

        /// <summary>
        /// Same procedure as the vertical capture, but with horizontal wheel messages and frames
        /// joined side by side. A positive delta scrolls right, and the finally block scrolls back
        /// left the same number of steps.
        /// </summary>
        public static Bitmap CaptureScrollingHorizontal(Rectangle bounds, int maximumFrames, CancellationToken cancellation, Action<int, int> progress)
        {
            if (maximumFrames < 2) maximumFrames = 2;
            var frames = new List<Bitmap>();
            int scrolled = 0;
            IntPtr target = IntPtr.Zero;
            Point oldCursor;
            NativeMethods.GetCursorPos(out oldCursor);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                int pointerX = bounds.Left + bounds.Width / 2;
                int pointerY = bounds.Top + bounds.Height / 2;
                NativeMethods.SetCursorPos(pointerX, pointerY);
                Thread.Sleep(180);
                target = NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(new Point(pointerX, pointerY)), 2);
                frames.Add(CaptureEngine.Capture(bounds, false));
                if (progress != null) progress(1, maximumFrames);
                for (int i = 1; i < maximumFrames; i++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    const int wheelDelta = 240;
                    // WM_MOUSEHWHEEL (0x20e) uses the same wParam and lParam layout as the
                    // vertical wheel message.
                    IntPtr wheel = new IntPtr(wheelDelta << 16);
                    IntPtr pointer = new IntPtr((pointerY << 16) | (pointerX & 0xffff));
                    // Post a horizontal wheel message to the root window under the pointer;
                    // fall back to synthetic horizontal wheel input.
                    if (target == IntPtr.Zero || !NativeMethods.PostMessage(target, 0x20e, wheel, pointer))
                    {
                        // MOUSEEVENTF_HWHEEL (0x1000) is the horizontal counterpart of the
                        // vertical fallback.
                        NativeMethods.mouse_event(0x1000, 0, 0, unchecked((uint)wheelDelta), UIntPtr.Zero);
                    }
                    Thread.Sleep(220);
                    cancellation.ThrowIfCancellationRequested();
                    Bitmap next = CaptureEngine.Capture(bounds, false);
                    // Same end-of-content test as the vertical capture.
                    if (SampleDifference(frames[frames.Count - 1], next) < 1.2)
                    {
                        next.Dispose();
                        break;
                    }
                    frames.Add(next);
                    scrolled++;
                    if (progress != null) progress(frames.Count, maximumFrames);
                }
                cancellation.ThrowIfCancellationRequested();
                // StitchHorizontal also copies a lone frame, so the finally block can dispose the
                // originals.
                return StitchHorizontal(frames);
            }
            finally
            {
                if (target != IntPtr.Zero && scrolled > 0)
                {
                    const int wheelDelta = -240;
                    IntPtr wheel = new IntPtr(wheelDelta << 16);
                    IntPtr pointer = new IntPtr((((bounds.Top + bounds.Height / 2) << 16) | ((bounds.Left + bounds.Width / 2) & 0xffff)));
                    // Restore the target's original horizontal position after reading.
                    for (int restore = 0; restore < scrolled; restore++)
                    {
                        NativeMethods.PostMessage(target, 0x20e, wheel, pointer);
                        Thread.Sleep(35);
                    }
                }
                NativeMethods.SetCursorPos(oldCursor.X, oldCursor.Y);
                foreach (Bitmap frame in frames) frame.Dispose();
            }
        }

        /// <summary>
        /// Joins frames left to right, dropping from each frame the leading columns that repeat the
        /// previous one. A first pass measures every overlap to size the canvas, and a second pass
        /// draws. Example: three 1000-pixel frames with overlaps 600 and 650 give 1000 + 400 + 350
        /// = 1750 pixels. Throws on an empty list or on frames of different heights.
        /// </summary>
        public static Bitmap StitchHorizontal(IList<Bitmap> frames)
        {
            if (frames == null || frames.Count == 0) throw new ArgumentException("No frames to stitch.");
            // Returns a copy, so the caller can dispose its frames independently.
            if (frames.Count == 1) return new Bitmap(frames[0]);
            int height = frames[0].Height;
            List<int> overlaps = new List<int>();
            int width = frames[0].Width;
            for (int i = 1; i < frames.Count; i++)
            {
                if (frames[i].Height != height) throw new ArgumentException("All scrolling frames must have the same height.");
                int overlap = FindHorizontalOverlap(frames[i - 1], frames[i]);
                overlaps.Add(overlap);
                width += frames[i].Width - overlap;
            }
            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.DrawImageUnscaled(frames[0], 0, 0);
                int cursor = frames[0].Width;
                for (int i = 1; i < frames.Count; i++)
                {
                    int overlap = overlaps[i - 1];
                    // Skips the first overlap columns of the new frame, which already appear at
                    // the right edge of the canvas.
                    Rectangle source = new Rectangle(overlap, 0, frames[i].Width - overlap, height);
                    Rectangle destination = new Rectangle(cursor, 0, source.Width, height);
                    graphics.DrawImage(frames[i], destination, source, GraphicsUnit.Pixel);
                    cursor += source.Width;
                }
            }
            return result;
        }

        // Rotate both frames a quarter turn so the horizontal overlap becomes a vertical one.
        public static int FindHorizontalOverlap(Bitmap previous, Bitmap next)
        {
            if (previous == null || next == null) throw new ArgumentNullException();
            // Copies are rotated because RotateFlip changes a bitmap in place, and the callers'
            // frames must stay as they are.
            using (Bitmap rotatedPrevious = new Bitmap(previous)) using (Bitmap rotatedNext = new Bitmap(next))
            {
                // Rotate90FlipNone turns clockwise, so left columns become top rows and right
                // columns become bottom rows. The previous frame's right edge then lines up with
                // the next frame's top, as in vertical scrolling. The rotated height equals the
                // original width, so the returned count is in columns.
                rotatedPrevious.RotateFlip(RotateFlipType.Rotate90FlipNone);
                rotatedNext.RotateFlip(RotateFlipType.Rotate90FlipNone);
                return FindVerticalOverlap(rotatedPrevious, rotatedNext);
            }
        }

        /// <summary>
        /// Stacks frames top to bottom, each without the top rows it repeats from the previous one.
        /// For frames 700 pixels tall with overlaps 500 and 450, the result is 700 + 200 + 250 =
        /// 1150 rows. Throws on an empty list or unequal widths; one frame is returned as a copy.
        /// </summary>
        public static Bitmap StitchVertical(IList<Bitmap> frames)
        {
            if (frames == null || frames.Count == 0) throw new ArgumentException("No frames to stitch.");
            if (frames.Count == 1) return new Bitmap(frames[0]);

            int width = frames[0].Width;
            List<int> overlaps = new List<int>();
            int height = frames[0].Height;
            for (int i = 1; i < frames.Count; i++)
            {
                if (frames[i].Width != width) throw new ArgumentException("All scrolling frames must have the same width.");
                int overlap = FindVerticalOverlap(frames[i - 1], frames[i]);
                overlaps.Add(overlap);
                height += frames[i].Height - overlap;
            }

            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.DrawImageUnscaled(frames[0], 0, 0);
                int cursor = frames[0].Height;
                for (int i = 1; i < frames.Count; i++)
                {
                    int overlap = overlaps[i - 1];
                    // The source starts below the repeated rows; the destination starts where the
                    // previous frame ended.
                    Rectangle source = new Rectangle(0, overlap, width, frames[i].Height - overlap);
                    Rectangle destination = new Rectangle(0, cursor, width, source.Height);
                    graphics.DrawImage(frames[i], destination, source, GraphicsUnit.Pixel);
                    cursor += source.Height;
                }
            }
            return result;
        }

        // Search a translation range rather than assuming one exact wheel delta. On equal
        // scores the larger total overlap wins.
        public static int FindVerticalOverlap(Bitmap previous, Bitmap next)
        {
            if (previous == null || next == null) throw new ArgumentNullException();
            // Both frames are shrunk to a grid of at most 64 columns by h rows, so each grid row
            // stands for next.Height / h source rows. Each trial compares the bottom overlap rows
            // of the previous grid with rows shift to shift + overlap − 1 of the next grid. A
            // match means the first shift + overlap rows of the next frame are already shown. The
            // trial with the lowest mean channel difference wins, and its row count is scaled back
            // to source pixels.
            int maxShift = Math.Min(previous.Height, next.Height);
            const int sampleHeight = 160;
            int h = Math.Min(sampleHeight, maxShift);
            int sampleWidth = Math.Min(64, Math.Min(previous.Width, next.Width));
            byte[] before = BuildSampleGrid(previous, sampleWidth, h);
            byte[] after = BuildSampleGrid(next, sampleWidth, h);
            // For h = 160 the shortest candidate is 32 grid rows; below h = 30 the floor of 6
            // applies.
            int minOverlap = Math.Max(6, h / 5); // ignore a single repeated status/chrome row
            // The total translation is converted from sampled rows back to source rows below.
            int searchedTranslations = Math.Min(h / 4, Math.Max(0, (int)Math.Ceiling(240 * h / (double)Math.Max(1, next.Height))));
            double best = double.MaxValue;
            // If no trial produces samples, the minimum overlap is the value that gets scaled and
            // returned.
            int bestOverlap = minOverlap;
            for (int shift = 0; shift <= searchedTranslations; shift++)
            {
                // Equals h − shift − 2, which keeps shift + row inside the next frame's grid.
                int limit = Math.Min(h - 2, h - shift - 2);
                for (int overlap = minOverlap; overlap <= limit; overlap++)
                {
                    long total = 0, samples = 0;
                    int nextStart = h - overlap;
                    // Thins the rows and columns to bound each trial's cost: steps of overlap / 28
                    // rows and sampleWidth / 32 columns, each at least 1.
                    int rowStep = Math.Max(1, overlap / 28);
                    int columnStep = Math.Max(1, sampleWidth / 32);
                    // The first and last rows and columns of the compared band are left out.
                    for (int row = 1; row < overlap - 1; row += rowStep)
                    {
                        for (int column = 1; column < sampleWidth - 1; column += columnStep)
                        {
                            // Each grid pixel is three bytes; i reads the previous frame's band
                            // and j the next frame's.
                            int i = ((nextStart + row) * sampleWidth + column) * 3;
                            int j = ((shift + row) * sampleWidth + column) * 3;
                            total += Math.Abs(before[i] - after[j]) + Math.Abs(before[i + 1] - after[j + 1]) + Math.Abs(before[i + 2] - after[j + 2]);
                            samples += 3;
                        }
                    }
                    if (samples == 0) continue;
                    double score = total / (double)samples;
                    int totalOverlap = shift + overlap;
                    // Outside the 0.001 tie band, a trial must beat the best score by more than
                    // 0.001 to replace it.
                    if (score < best - 0.001 || (Math.Abs(score - best) < 0.001 && totalOverlap > bestOverlap))
                    {
                        best = score;
                        bestOverlap = totalOverlap;
                    }
                }
            }
            // Scales grid rows back to source rows, rounds, and keeps the result between 1 and
            // next.Height − 8. Example: 100 grid rows with h = 160 and next.Height = 800 give 500
            // pixels.
            return Math.Min(next.Height - 8, Math.Max(1, (int)Math.Round(bestOverlap * next.Height / (double)h)));
        }

        /// <summary>
        /// Shrinks the whole bitmap to width × height with bilinear filtering and returns its
        /// pixels as packed rows of three bytes each, in blue, green, red order for Format24bppRgb.
        /// SourceCopy writes pixels without blending them.
        /// </summary>
        private static byte[] BuildSampleGrid(Bitmap source, int width, int height)
        {
            using (Bitmap sample = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(sample))
                {
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(source, new Rectangle(0, 0, width, height));
                }
                Rectangle rect = new Rectangle(0, 0, width, height);
                BitmapData data = sample.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    // raw holds the padded rows and grid holds width × 3 bytes per row. Example:
                    // width 63 gives 189 bytes of pixels in a 192-byte stride.
                    byte[] raw = new byte[Math.Abs(data.Stride) * height];
                    byte[] grid = new byte[width * height * 3];
                    Marshal.Copy(data.Scan0, raw, 0, raw.Length);
                    // Drop the DWORD row padding so the rows are contiguous.
                    for (int y = 0; y < height; y++)
                    {
                        Buffer.BlockCopy(raw, y * Math.Abs(data.Stride), grid, y * width * 3, width * 3);
                    }
                    return grid;
                }
                finally { sample.UnlockBits(data); }
            }
        }

        /// <summary>
        /// Mean absolute difference per colour channel, from 0 to 255, over a grid of sampled
        /// pixels spaced at least 4 pixels or 1/64 of the size apart. Bitmaps of different sizes
        /// give double.MaxValue, which the scrolling loops treat as a change.
        /// </summary>
        public static double SampleDifference(Bitmap a, Bitmap b)
        {
            if (a.Size != b.Size) return double.MaxValue;
            long total = 0, samples = 0;
            // For a 1280×720 frame the steps are 20 and 11 pixels, so 64 × 66 points are read.
            int xs = Math.Max(4, a.Width / 64), ys = Math.Max(4, a.Height / 64);
            for (int y = 0; y < a.Height; y += ys)
                for (int x = 0; x < a.Width; x += xs)
                {
                    var pa = a.GetPixel(x, y); var pb = b.GetPixel(x, y);
                    total += Math.Abs(pa.R - pb.R) + Math.Abs(pa.G - pb.G) + Math.Abs(pa.B - pb.B);
                    samples += 3;
                }
            return samples == 0 ? 0 : total / (double)samples;
        }

        /// <summary>
        /// Records without drawing the cursor.
        /// </summary>
        public static void RecordGif(Rectangle bounds, string path, int seconds, int framesPerSecond)
        {
            RecordGif(bounds, path, seconds, framesPerSecond, false);
        }

        /// <summary>
        /// Captures the region for a fixed time and writes each frame to the GIF file as soon as it
        /// is taken, disposing it at once. Seconds are clamped to 1..60 and fps to 2..12, so 10 s
        /// at 12 fps gives 120 frames.
        /// </summary>
        public static void RecordGif(Rectangle bounds, string path, int seconds, int framesPerSecond, bool includeCursor)
        {
            seconds = Math.Max(1, Math.Min(60, seconds));
            framesPerSecond = Math.Max(2, Math.Min(12, framesPerSecond));
            int frameCount = seconds * framesPerSecond;
            double intervalMilliseconds = 1000.0 / framesPerSecond;
            // Start of the schedule; frame n is due n + 1 intervals after it.
            DateTime next = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Drive the whole GIF timeline in centiseconds. Deriving each delay from the
                // planned end points keeps rounding errors from accumulating over the clip.
                for (int index = 0; index < frameCount; index++)
                {
                    // Example: 1 second at 3 fps gives points 0, 33, 67 and 100 centiseconds, so
                    // the delays 33, 34 and 33 add up to exactly 100.
                    int start = (int)Math.Round(index * seconds * 100.0 / frameCount);
                    int end = (int)Math.Round((index + 1) * seconds * 100.0 / frameCount);
                    // Within the clamped rates delays are at least 8 centiseconds, so the floor of
                    // 2 does not come into play here.
                    int delay = Math.Max(2, end - start);
                    using (Bitmap frame = CaptureEngine.Capture(bounds, includeCursor))
                    {
                        // The first captured frame also provides the final GIF logical-screen size.
                        if (index == 0) WriteGifHeader(output, frame.Width, frame.Height);
                        WriteGifFrameCentiseconds(output, frame, delay);
                    }
                    var target = next.AddMilliseconds((index + 1) * intervalMilliseconds);
                    // If capture ran late, the sleep is skipped; later frames keep their own due
                    // times, so the clip catches up instead of drifting.
                    int sleep = (int)(target - DateTime.UtcNow).TotalMilliseconds;
                    if (sleep > 0) Thread.Sleep(sleep);
                }
                // 0x3B is the GIF trailer that ends the file.
                output.WriteByte(0x3B);
                // Flush(true) also asks the operating system to write its buffers to disk.
                output.Flush(true);
            }
        }

        /// <summary>
        /// Records without the cursor and without audio.
        /// </summary>
        public static void RecordMp4(Rectangle bounds, string path, int seconds, int framesPerSecond)
        {
            RecordMp4(bounds, path, seconds, framesPerSecond, false);
        }

        /// <summary>
        /// Records without audio.
        /// </summary>
        public static void RecordMp4(Rectangle bounds, string path, int seconds, int framesPerSecond, bool includeCursor)
        {
            RecordMp4(bounds, path, seconds, framesPerSecond, includeCursor, "None");
        }

        /// <summary>
        /// Records video, and optionally audio, into one MP4 file. audioSource "System" or
        /// "Microphone" selects a source; any other value, including "None", records video only.
        /// Seconds are clamped to 1..1800 and fps to 2..30. On an audio error or any other
        /// exception, Finish is not called, and the exception propagates after the capture device
        /// is stopped and disposed.
        /// </summary>
        public static void RecordMp4(Rectangle bounds, string path, int seconds, int framesPerSecond, bool includeCursor, string audioSource)
        {
            seconds = Math.Max(1, Math.Min(1800, seconds));
            framesPerSecond = Math.Max(2, Math.Min(30, framesPerSecond));
            // H.264 encoder inputs are 4:2:0 and must have even dimensions. Trim at most one
            // physical pixel here, then pass the same dimensions to every captured frame.
            bounds.Width &= ~1;
            // Example: 1279 × 721 becomes 1278 × 720.
            bounds.Height &= ~1;
            if (bounds.Width < 2 || bounds.Height < 2) throw new ArgumentException("The MP4 capture region is too small.");
            int frameCount = seconds * framesPerSecond;
            // The interval is kept exact, for example 1000 / 30 = 33.33 ms.
            double intervalMilliseconds = 1000.0 / framesPerSecond;
            var next = DateTime.UtcNow;
            // Scale the bitrate with the pixel rate, within fixed limits.
            int bitrate = Math.Max(750000, Math.Min(12000000, bounds.Width * bounds.Height * framesPerSecond / 5));
            NAudio.Wave.IWaveIn waveIn = null;
            // Set by RecordingStopped, so the last audio can be drained after stopping.
            using (var stopped = new ManualResetEventSlim(false))
            {
                // Written on the audio thread; read on the recording thread before each frame and
                // after stopping.
                Exception audioFailure = null;
                // Hands converted PCM from the audio callback thread to this thread, so only this
                // thread calls the encoder.
                var audioQueue = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
                try
                {
                    // System records the default output device by loopback; Microphone records
                    // the default input device.
                    if (string.Equals(audioSource, "System", StringComparison.OrdinalIgnoreCase))
                        waveIn = new NAudio.Wave.WasapiLoopbackCapture();
                    else if (string.Equals(audioSource, "Microphone", StringComparison.OrdinalIgnoreCase))
                        waveIn = new NAudio.CoreAudioApi.WasapiCapture();
                    // The encoder's audio track takes its sample rate and channel count from the
                    // normalizer, with 16 bits per sample.
                    var normalizer = waveIn == null ? null : new AudioPcm16Normalizer(waveIn.WaveFormat);
                    using (var encoder = normalizer == null
                        ? new Mp4Encoder(path, bounds.Width, bounds.Height, framesPerSecond, bitrate)
                        : new Mp4Encoder(path, bounds.Width, bounds.Height, framesPerSecond, bitrate,
                            normalizer.SampleRate, normalizer.Channels, 16, false))
                    {
                        if (waveIn != null)
                        {
                            waveIn.DataAvailable += (sender, e) =>
                            {
                                try
                                {
                                    // Only BytesRecorded bytes of the buffer are valid; empty
                                    // results are not queued.
                                    var pcm = normalizer.Convert(e.Buffer, e.BytesRecorded);
                                    if (pcm.Length > 0) audioQueue.Enqueue(pcm);
                                }
                                catch (Exception ex) { audioFailure = ex; }
                            };
                            // Keeps any stop error for the recording thread and releases the wait
                            // after the loop.
                            waveIn.RecordingStopped += (sender, e) =>
                            {
                                if (e.Exception != null) audioFailure = e.Exception;
                                stopped.Set();
                            };
                            waveIn.StartRecording();
                        }
                        for (int index = 0; index < frameCount; index++)
                        {
                            // An audio error from the other thread ends the recording at the next
                            // frame.
                            if (audioFailure != null) throw new InvalidOperationException("Audio recording failed.", audioFailure);
                            // Feed all queued PCM before each video frame.
                            byte[] audioBuffer;
                            while (audioQueue.TryDequeue(out audioBuffer)) encoder.WriteAudio(audioBuffer, audioBuffer.Length);
                            // Each frame is captured from the trimmed bounds that were given to
                            // the encoder.
                            using (Bitmap frame = CaptureEngine.Capture(bounds, includeCursor)) encoder.WriteFrame(frame);
                            // Each frame is due at a fixed time from the start, so rounding never adds up.
                            var target = next.AddMilliseconds((index + 1) * intervalMilliseconds);
                            int sleep = (int)(target - DateTime.UtcNow).TotalMilliseconds;
                            if (sleep > 0) Thread.Sleep(sleep);
                        }
                        if (waveIn != null)
                        {
                            waveIn.StopRecording();
                            // Waits at most 2 seconds for the stop event; after a timeout the
                            // method continues with whatever audio has been queued.
                            stopped.Wait(2000);
                        }
                        if (audioFailure != null) throw new InvalidOperationException("Audio recording failed.", audioFailure);
                        byte[] finalAudio;
                        while (audioQueue.TryDequeue(out finalAudio)) encoder.WriteAudio(finalAudio, finalAudio.Length);
                        // Reached only when no exception occurred; disposing the encoder follows.
                        encoder.Finish();
                    }
                }
                finally
                {
                    if (waveIn != null)
                    {
                        // A second stop after the normal one, or the first after a failure; any
                        // exception from it is ignored so that disposal still runs.
                        try { waveIn.StopRecording(); } catch { }
                        waveIn.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Writes frames that were already captured as a looping GIF, with the same delay for each.
        /// Delays are rounded to centiseconds: 95 ms becomes 10, and anything under 15 ms becomes
        /// the 2-centisecond minimum. All frames must share the first frame's size.
        /// </summary>
        public static void SaveAnimatedGif(IList<Bitmap> frames, string path, int delayMilliseconds)
        {
            if (frames == null || frames.Count == 0) throw new ArgumentException("No frames to encode.");
            int width = frames[0].Width, height = frames[0].Height;
            foreach (var frame in frames) if (frame.Width != width || frame.Height != height) throw new ArgumentException("All GIF frames must have the same dimensions.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                WriteGifHeader(output, width, height);
                foreach (var frame in frames) WriteGifFrame(output, frame, delayMilliseconds);
                output.WriteByte(0x3B);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Writes the GIF89a signature, the logical screen size and a looping block. The packed
        /// byte 0x70 declares no global color table, so every frame carries its own palette;
        /// background index and aspect ratio are 0.
        /// </summary>
        private static void WriteGifHeader(Stream output, int width, int height)
        {
            WriteAscii(output, "GIF89a");
            WriteU16(output, width); WriteU16(output, height);
            output.WriteByte(0x70); output.WriteByte(0); output.WriteByte(0);
            // Infinite looping application extension.
            output.WriteByte(0x21); output.WriteByte(0xFF); output.WriteByte(11);
            // A 3-byte sub-block holding id 1 and a loop count of 0, which loops forever, followed
            // by the block terminator.
            WriteAscii(output, "NETSCAPE2.0"); output.WriteByte(3); output.WriteByte(1); WriteU16(output, 0); output.WriteByte(0);
        }

        /// <summary>
        /// Converts milliseconds to centiseconds with rounding, clamped to 2..65535 so the value
        /// fits the 16-bit delay field.
        /// </summary>
        private static void WriteGifFrame(Stream output, Bitmap bitmap, int delayMilliseconds)
        {
            WriteGifFrameCentiseconds(output, bitmap, Math.Max(2, Math.Min(65535, (delayMilliseconds + 5) / 10)));
        }

        /// <summary>
        /// GDI+ saves one bitmap as a complete GIF, and ParseSingleGif takes out its palette and
        /// compressed image data. These are rewritten as one frame of the animation with a local
        /// color table, so each frame keeps its own palette.
        /// </summary>
        private static void WriteGifFrameCentiseconds(Stream output, Bitmap bitmap, int delayCentiseconds)
        {
            byte[] encoded;
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Gif);
                encoded = memory.ToArray();
            }
            GifFrame decoded = ParseSingleGif(encoded);
            ushort delay = (ushort)Math.Max(2, Math.Min(65535, delayCentiseconds));
            // Graphic Control Extension: packed 0x08 selects disposal 2, restore to background,
            // with no transparency; then come the delay, a transparent index of 0 and the
            // terminator.
            output.WriteByte(0x21); output.WriteByte(0xF9); output.WriteByte(4); output.WriteByte(0x08); WriteU16(output, delay); output.WriteByte(0); output.WriteByte(0);
            // Image descriptor placed at 0,0 with the frame's own size.
            output.WriteByte(0x2C); WriteU16(output, 0); WriteU16(output, 0); WriteU16(output, bitmap.Width); WriteU16(output, bitmap.Height);
            // 0x80 flags a local color table; the low three bits give its size, 3 × 2^(bits+1)
            // bytes.
            output.WriteByte((byte)(0x80 | decoded.ColorTableSizeBits));
            output.Write(decoded.ColorTable, 0, decoded.ColorTable.Length);
            // ImageData holds the LZW minimum code size and all data sub-blocks, up to and
            // including the zero terminator.
            output.Write(decoded.ImageData, 0, decoded.ImageData.Length);
        }

        /// <summary>
        /// Pieces taken from a single-frame GIF: the palette bytes, the compressed image bytes and
        /// the palette size field.
        /// </summary>
        private sealed class GifFrame { public byte[] ColorTable; public byte[] ImageData; public byte ColorTableSizeBits; }

        /// <summary>
        /// Walks a GIF from the GDI+ encoder: header and screen descriptor, optional global table,
        /// any extension blocks, then the first image descriptor. A local table, if present,
        /// replaces the global one. Throws InvalidDataException when a block is cut short, an
        /// unknown block appears, or no image or palette is found.
        /// </summary>
        private static GifFrame ParseSingleGif(byte[] data)
        {
            if (data.Length < 20 || data[0] != 'G' || data[1] != 'I' || data[2] != 'F') throw new InvalidDataException("The GIF encoder returned invalid data.");
            // Byte 10 is the packed field after the 6-byte signature and two 16-bit sizes; its low
            // three bits size the global table, so 7 gives 3 × 256 = 768 bytes.
            int packed = data[10], gctSize = packed & 0x07;
            int gctLength = (packed & 0x80) != 0 ? 3 * (1 << (gctSize + 1)) : 0;
            // 13 bytes: the 6-byte signature plus the 7-byte screen descriptor.
            int cursor = 13;
            byte[] imageColorTable = new byte[gctLength];
            if (gctLength > 0)
            {
                if (cursor + gctLength > data.Length) throw new InvalidDataException("Truncated GIF color table.");
                Buffer.BlockCopy(data, cursor, imageColorTable, 0, gctLength); cursor += gctLength;
            }
            while (cursor < data.Length && data[cursor] != 0x2C)
            {
                int introducer = data[cursor++];
                if (introducer == 0x3B) throw new InvalidDataException("GIF has no image frame.");
                if (introducer != 0x21 || cursor >= data.Length) throw new InvalidDataException("Unsupported GIF block.");
                // Skips the extension label, then its sub-blocks.
                cursor++; SkipSubBlocks(data, ref cursor);
            }
            // Ten bytes: the separator, four 16-bit geometry fields and the packed byte.
            if (cursor + 10 > data.Length) throw new InvalidDataException("Truncated GIF image descriptor.");
            cursor++; cursor += 8; // image separator and geometry
            int imagePacked = data[cursor++];
            var colorTable = imageColorTable;
            byte sizeBits = (byte)gctSize;
            if ((imagePacked & 0x80) != 0)
            {
                sizeBits = (byte)(imagePacked & 0x07);
                int localLength = 3 * (1 << (sizeBits + 1));
                if (cursor + localLength > data.Length) throw new InvalidDataException("Truncated GIF local color table.");
                colorTable = new byte[localLength];
                Buffer.BlockCopy(data, cursor, colorTable, 0, localLength); cursor += localLength;
            }
            if (colorTable.Length == 0 || cursor >= data.Length) throw new InvalidDataException("GIF frame has no palette or image data.");
            int imageStart = cursor;
            // Steps over the LZW minimum code size byte, which stays in the copied range because
            // imageStart points at it.
            cursor++;
            SkipSubBlocks(data, ref cursor);
            byte[] imageData = new byte[cursor - imageStart];
            Buffer.BlockCopy(data, imageStart, imageData, 0, imageData.Length);
            return new GifFrame { ColorTable = colorTable, ImageData = imageData, ColorTableSizeBits = sizeBits };
        }

        /// <summary>
        /// Moves past a chain of length-prefixed sub-blocks and leaves cursor just after the
        /// zero-length terminator.
        /// </summary>
        private static void SkipSubBlocks(byte[] data, ref int cursor)
        {
            while (true)
            {
                if (cursor >= data.Length) throw new InvalidDataException("Truncated GIF data.");
                int length = data[cursor++];
                if (length == 0) return;
                if (cursor + length > data.Length) throw new InvalidDataException("Truncated GIF data block.");
                cursor += length;
            }
        }

        private static void WriteAscii(Stream stream, string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Little-endian, as GIF requires: 1000 (0x03E8) is written as E8 03.
        /// </summary>
        private static void WriteU16(Stream stream, int value)
        {
            stream.WriteByte((byte)(value & 255));
            stream.WriteByte((byte)((value >> 8) & 255));
        }
    }
}
