/*
 * Exercises the capture modes end to end against real windows and real pointer input, then checks
 * the returned rectangles and the saved pixels against the pattern put on screen. Each test starts
 * with TestSupport.Reset, and the helpers read SettingsStore.Current, so settings a test needs,
 * such as the fixed size, are set after that Reset. RunOverlay yields the rectangle a mode
 * selects, CaptureAndLoad turns any rectangle into a saved and reloaded image, and
 * WithScrollingWindow hosts the scrolling tests in a separate wish process. xdotool runs beside
 * the test, so timing rests on its sleeps and on pumping the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WelsaTec.Capture.Tests
{
    /// <summary>
    /// The capture modes as CaptureWindow.BeginCapture joins them: overlay or bounds, then
    /// CaptureEngine.Capture with the IncludeCursor setting, then ImageFiles.SaveNew. The screen is
    /// the 1280 × 800 Xvfb display, and user32 is the stand-in in stubs/.
    /// </summary>
    public class CaptureModeTests
    {
        /// <summary>
        /// The rectangle the shared target window occupies on screen; the active-window,
        /// choose-window, scrolling and GIF tests all compare against it.
        /// </summary>
        private static readonly Rectangle TargetBounds = TestSupport.TargetBounds;

        /// <summary>
        /// Shows the overlay modally while xdotool gives it the input.
        /// </summary>
        private static Rectangle RunOverlay(CaptureMode mode, string input, DialogResult expected)
        {
            // The overlay takes the fixed size from the settings at this point, so
            // FixedSizeSelection has to set FixedWidth and FixedHeight before calling here.
            // xdotool is started from Shown so its input begins only once the overlay is up, and
            // the process handle is disposed at once without waiting, because ShowDialog must keep
            // this thread's message loop running until the input closes the dialog. The expected
            // result is what the input leads to: OK for a selection, Cancel after Escape.
            using (CaptureOverlay overlay = new CaptureOverlay(mode, SettingsStore.Current.FixedWidth, SettingsStore.Current.FixedHeight))
            {
                overlay.Shown += delegate { Process.Start("xdotool", "sleep 0.5 " + input).Dispose(); };
                Assert.Equal(expected, overlay.ShowDialog());
                TestSupport.Pump(300);
                return overlay.SelectedBounds;
            }
        }

        private static Bitmap CaptureAndLoad(Rectangle bounds)
        {
            string saved;
            // A copy of the capture goes to SaveNew while the capture itself is disposed by the
            // using; the file must land in the configured output folder as a PNG.
            using (Bitmap captured = CaptureEngine.Capture(bounds, SettingsStore.Current.IncludeCursor)) saved = ImageFiles.SaveNew(new Bitmap(captured));
            Assert.Equal(SettingsStore.Current.OutputFolder, Path.GetDirectoryName(saved));
            Assert.EndsWith(".png", saved);
            // Image.FromFile keeps the file open until the image is disposed, so the pixels are
            // copied into a new Bitmap and the file is released before the test goes on.
            using (Image image = Image.FromFile(saved)) return new Bitmap(image);
        }

        /// <summary>
        /// The press at (150, 130) and release at (350, 280) give a width of 350 − 150 = 200 and a
        /// height of 280 − 130 = 150. The saved pixels must equal the pattern from (50, 30), where
        /// the press falls inside the target's content.
        /// </summary>
        [Fact]
        public void RegionDragSavesTheDraggedScreenPixels()
        {
            TestSupport.Reset();
            using (Bitmap content = TestSupport.Pattern(300, 300))
            using (Form target = TestSupport.ShowTarget(content))
            {
                Rectangle bounds = RunOverlay(CaptureMode.Region, "mousemove 150 130 mousedown 1 mousemove 250 200 mousemove 350 280 mouseup 1", DialogResult.OK);
                Assert.Equal(new Rectangle(150, 130, 200, 150), bounds);
                using (Bitmap saved = CaptureAndLoad(bounds))
                {
                    Assert.Equal(new Size(200, 150), saved.Size);
                    Assert.Equal(0, TestSupport.Difference(saved, content, new Point(50, 30)));
                }
            }
        }

        /// <summary>
        /// On this single 1280 × 800 screen the virtual bounds and the monitor under the cursor are
        /// the same rectangle, so both modes must give a full-size image.
        /// </summary>
        [Fact]
        public void FullScreenAndCurrentMonitorSaveTheWholeScreen()
        {
            TestSupport.Reset();
            using (Bitmap full = CaptureAndLoad(CaptureEngine.VirtualBounds)) Assert.Equal(new Size(1280, 800), full.Size);
            using (Bitmap monitor = CaptureAndLoad(Screen.FromPoint(Cursor.Position).Bounds)) Assert.Equal(new Size(1280, 800), monitor.Size);
        }

        [Fact]
        public void ActiveWindowIsTheFocusedWindow()
        {
            TestSupport.Reset();
            using (Bitmap content = TestSupport.Pattern(300, 300))
            using (Form target = TestSupport.ShowTarget(content))
            {
                // --sync makes xdotool wait until the focus has actually moved, so
                // ActiveWindowBounds reads the target and not whatever had focus before.
                TestSupport.Input("windowfocus --sync " + target.Handle.ToInt64());
                Rectangle bounds = CaptureEngine.ActiveWindowBounds();
                Assert.Equal(TargetBounds, bounds);
                using (Bitmap saved = CaptureAndLoad(bounds)) Assert.Equal(0, TestSupport.Difference(saved, content, Point.Empty));
            }
        }

        [Fact]
        public void ChooseWindowSelectsTheWindowUnderTheClickAndNothingOnTheBareDesktop()
        {
            TestSupport.Reset();
            using (Bitmap content = TestSupport.Pattern(300, 300))
            using (Form target = TestSupport.ShowTarget(content))
            {
                // A click at (250, 250) lands inside the target and closes the overlay with the
                // target's bounds; a click at (900, 600) hits no window and leaves the overlay
                // open, so only Escape closes it, with Cancel and an empty rectangle.
                Assert.Equal(TargetBounds, RunOverlay(CaptureMode.Window, "mousemove 250 250 sleep 0.3 click 1", DialogResult.OK));
                Assert.Equal(Rectangle.Empty, RunOverlay(CaptureMode.Window, "mousemove 900 600 sleep 0.3 click 1 sleep 0.5 key Escape", DialogResult.Cancel));
            }
        }

        [Fact]
        public void FixedSizeSelectionKeepsItsSizeInsideTheScreen()
        {
            TestSupport.Reset();
            SettingsStore.Current.FixedWidth = 400; SettingsStore.Current.FixedHeight = 300;
            // A 400 × 300 box placed from a click at (1250, 780) would pass the screen's right and
            // bottom edges, so it is pushed back to X 880 = 1280 − 400 and Y 500 = 800 − 300 with
            // its size kept.
            Rectangle bounds = RunOverlay(CaptureMode.FixedRegion, "mousemove 1200 700 mousemove 1250 780 sleep 0.3 click 1", DialogResult.OK);
            Assert.Equal(new Rectangle(880, 500, 400, 300), bounds);
            using (Bitmap saved = CaptureAndLoad(bounds)) Assert.Equal(new Size(400, 300), saved.Size);
        }

        [Fact]
        public void RepeatLastCapturesTheRegionSavedInTheSettings()
        {
            TestSupport.Reset();
            // Replacing Current with a fresh AppSettings that keeps only the output folder drops
            // the region held in memory, so the equality after Load can only hold if Save wrote
            // the region and Load read it back.
            SettingsStore.Current.LastRegion = new Rectangle(120, 140, 90, 60);
            SettingsStore.Save();
            SettingsStore.Current = new AppSettings { OutputFolder = SettingsStore.Current.OutputFolder };
            SettingsStore.Load();
            Assert.Equal(new Rectangle(120, 140, 90, 60), SettingsStore.Current.LastRegion);
            using (Bitmap saved = CaptureAndLoad(SettingsStore.Current.LastRegion)) Assert.Equal(new Size(90, 60), saved.Size);
        }

        /// <summary>
        /// Runs capture on a worker thread, as CaptureWindow does, against a Tk window that
        /// scrolls content, and checks that the view is back at its start afterwards.
        /// </summary>
        private static void WithScrollingWindow(Bitmap content, Action<Rectangle> capture)
        {
            // Reset returns the fresh test folder, where the content is written as a PNG for the
            // Tk script to show.
            string image = Path.Combine(TestSupport.Reset(), "content.png");
            content.Save(image, ImageFormat.Png);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scrollview.tcl");
            // The script gets the image path and the numbers 100 100 300 300; stdout is redirected
            // so the test can wait for the script's ready line instead of guessing when the window
            // is up.
            ProcessStartInfo info = new ProcessStartInfo("wish", string.Format("\"{0}\" \"{1}\" 100 100 300 300", script, image)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process wish = Process.Start(info))
            {
                // The try makes wish get killed even when an assertion fails, so no Tk window is
                // left on screen for the next test.
                try
                {
                    Assert.Equal("ready", wish.StandardOutput.ReadLine());
                    // The sleeps give the window time to draw before capture and to finish
                    // scrolling back after it.
                    Thread.Sleep(300);
                    capture(TargetBounds);
                    Thread.Sleep(300);
                    // A plain capture without the cursor, compared with the content from its
                    // top-left corner, is what shows the view was scrolled back.
                    using (Bitmap after = CaptureEngine.Capture(TargetBounds, false)) Assert.Equal(0, TestSupport.Difference(after, content, Point.Empty));
                }
                finally { wish.Kill(); }
            }
        }

        /// <summary>
        /// The 300 × 300 view shows a third of the 900-pixel banded content, so the stitched image
        /// must grow to 300 × 900 or 900 × 300 and match the content pixel for pixel.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScrollingStitchesTheWholeContent(bool horizontal)
        {
            using (Bitmap content = horizontal ? TestSupport.Bands(900, 300, true) : TestSupport.Bands(300, 900, false))
                WithScrollingWindow(content, bounds =>
                {
                    // The capture runs on a worker thread while this thread keeps its message loop
                    // going with DoEvents; reading Result before completion would block that loop
                    // for the whole run.
                    Task<Bitmap> task = Task.Run(() => horizontal
                        ? AdvancedCapture.CaptureScrollingHorizontal(bounds, SettingsStore.Current.MaximumScrollFrames, CancellationToken.None, null)
                        : AdvancedCapture.CaptureScrolling(bounds, SettingsStore.Current.MaximumScrollFrames, CancellationToken.None, null));
                    while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
                    using (Bitmap stitched = task.Result)
                    {
                        Assert.Equal(content.Size, stitched.Size);
                        Assert.Equal(0, TestSupport.Difference(stitched, content, Point.Empty));
                    }
                });
        }

        [Fact]
        public void CancelledScrollingThrowsAndScrollsBack()
        {
            using (Bitmap content = TestSupport.Bands(300, 900, false))
                WithScrollingWindow(content, bounds =>
                {
                    // A token cancelled beforehand must throw; the second call cancels from the
                    // progress callback once three frames are reported done, so cancellation
                    // during a run is checked too. Both times WithScrollingWindow then requires
                    // the view back at its start.
                    Assert.Throws<OperationCanceledException>(() => AdvancedCapture.CaptureScrolling(bounds, 30, new CancellationToken(true), null));
                    using (CancellationTokenSource cancellation = new CancellationTokenSource())
                        Assert.Throws<OperationCanceledException>(() => AdvancedCapture.CaptureScrolling(bounds, 30, cancellation.Token, (done, total) => { if (done == 3) cancellation.Cancel(); }));
                });
        }

        [Fact]
        public void GifRecordingWritesEveryFrameUnderAFinalName()
        {
            TestSupport.Reset();
            string temporary = ImageFiles.CreateTemporaryPath();
            // The 4 given to RecordGif must come back as four time frames, each the size of the
            // target.
            AdvancedCapture.RecordGif(TargetBounds, temporary, 1, 4, SettingsStore.Current.IncludeCursor);
            // CommitTemporary gives the recording its final name: the temporary file must be gone
            // and the name must follow the Capture_ timestamp pattern with the .gif extension.
            string saved = ImageFiles.CommitTemporary(temporary, "GIF");
            Assert.False(File.Exists(temporary));
            Assert.Matches(new Regex(@"^Capture_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_\d{3,}\.gif$"), Path.GetFileName(saved));
            using (Image gif = Image.FromFile(saved))
            {
                Assert.Equal(TargetBounds.Size, gif.Size);
                Assert.Equal(4, gif.GetFrameCount(FrameDimension.Time));
            }
        }
    }
}
