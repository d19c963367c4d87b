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
        /// Real pointer and key input through xdotool. The caller's message loop keeps running
        /// until the input is done and handled.
        /// </summary>
        public static void Input(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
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
    }
}
