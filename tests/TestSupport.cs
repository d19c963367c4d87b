using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test shares one X display, one pointer and SettingsStore.Current.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaTec.Capture.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// English texts and default settings whose settings file and output folder lie in a new
        /// temporary folder, which is returned.
        /// </summary>
        public static string Reset()
        {
            string root = Path.Combine(Path.GetTempPath(), "welsatec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Localizer.SetLanguage("en");
            SettingsStore.Current = new AppSettings { OutputFolder = Path.Combine(root, "out") };
            return root;
        }

        public static readonly Rectangle TargetBounds = new Rectangle(100, 100, 300, 300);

        /// <summary>
        /// A borderless window of the test's own showing content at TargetBounds.
        /// </summary>
        public static Form ShowTarget(Bitmap content)
        {
            Form form = new Form { StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.None, Bounds = TargetBounds, ShowInTaskbar = false };
            form.Controls.Add(new PictureBox { Image = content, Size = content.Size });
            form.Show();
            Pump(500);
            return form;
        }

        public static T Find<T>(Control root, string accessibleName) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && child.AccessibleName == accessibleName) return (T)child;
                T found = Find<T>(child, accessibleName);
                if (found != null) return found;
            }
            return null;
        }

        public static void Pump(int milliseconds)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Real pointer and key input through xdotool, one run for each command in turn (a typed
        /// text ends a command). The caller's message loop keeps running until the input is done
        /// and handled.
        /// </summary>
        public static void Input(params string[] commands)
        {
            string script = string.Join(" && ", Array.ConvertAll(commands, command => "xdotool " + command));
            using (Process process = Process.Start(new ProcessStartInfo("sh", "-c \"" + script + "\"") { UseShellExecute = false }))
            {
                while (!process.HasExited) { Application.DoEvents(); Thread.Sleep(10); }
                Assert.Equal(0, process.ExitCode);
            }
            Pump(300);
        }

        public static Bitmap Pattern(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) bitmap.SetPixel(x, y, Color.FromArgb((x * 7) % 256, (y * 5) % 256, (x * y) % 256));
            return bitmap;
        }

        /// <summary>
        /// Random colour bands, so that every part of the content is unlike every other.
        /// </summary>
        public static Bitmap Bands(int width, int height, bool horizontal)
        {
            Random random = new Random(7);
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                for (int along = 0; along < (horizontal ? width : height); along += 6)
                    for (int half = 0; half < 2; half++)
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
                        {
                            int across = (horizontal ? height : width) / 2;
                            if (horizontal) graphics.FillRectangle(brush, along + half * 3, half * across, 6, across);
                            else graphics.FillRectangle(brush, half * across, along + half * 3, across, 6);
                        }
            }
            return bitmap;
        }

        /// <summary>
        /// Mean channel difference between image and the part of expected at offset.
        /// </summary>
        public static double Difference(Bitmap image, Bitmap expected, Point offset)
        {
            long total = 0, samples = 0;
            for (int y = 0; y < image.Height; y += 3)
                for (int x = 0; x < image.Width; x += 3)
                {
                    Color a = image.GetPixel(x, y), b = expected.GetPixel(x + offset.X, y + offset.Y);
                    total += Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B); samples += 3;
                }
            return total / (double)samples;
        }
    }
}
