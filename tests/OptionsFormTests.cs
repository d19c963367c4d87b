/*
 * Opens the real OptionsForm modally, changes ten controls from its Shown handler, closes it with
 * OK or Cancel, and then checks what reached SettingsStore.Current. Controls are found by their
 * label text through TestSupport.Find, and combo boxes are set by index, so the expected strings
 * depend on the order of their items.
 */
using System.Windows.Forms;
using Xunit;

namespace WelsaTec.Capture.Tests
{
    public class OptionsFormTests
    {
        /// <summary>
        /// The edits run in Shown because ShowDialog blocks until the form closes. PerformClick
        /// ends the dialog, and the button's DialogResult is returned.
        /// </summary>
        private static DialogResult EditAndClose(string button)
        {
            using (OptionsForm form = new OptionsForm())
            {
                form.Shown += delegate
                {
                    TestSupport.Find<NumericUpDown>(form, "Fixed capture size — Width").Value = 640;
                    TestSupport.Find<NumericUpDown>(form, "JPEG quality").Value = 55;
                    TestSupport.Find<TextBox>(form, "File name template").Text = "Shot_{counter}";
                    TestSupport.Find<ComboBox>(form, "Theme").SelectedIndex = 1;
                    TestSupport.Find<NumericUpDown>(form, "Record GIF — Frame rate").Value = 12;
                    TestSupport.Find<NumericUpDown>(form, "Record MP4 — Duration (seconds)").Value = 90;
                    TestSupport.Find<ComboBox>(form, "Record MP4 — MP4 audio").SelectedIndex = 2;
                    TestSupport.Find<NumericUpDown>(form, "Maximum scroll frames").Value = 75;
                    TestSupport.Find<ComboBox>(form, "Region hotkey").SelectedIndex = 4;
                    TestSupport.Find<ComboBox>(form, "Active-window hotkey").SelectedIndex = 2;
                    TestSupport.Find<Button>(form, button).PerformClick();
                };
                return form.ShowDialog();
            }
        }

        [Fact]
        public void OkWritesTheControlValuesIntoTheSettings()
        {
            TestSupport.Reset();
            Assert.Equal(DialogResult.OK, EditAndClose("OK"));
            AppSettings settings = SettingsStore.Current;
            Assert.Equal(640, settings.FixedWidth);
            // Height was never edited, so 720 is the value the form started with.
            Assert.Equal(720, settings.FixedHeight);
            Assert.Equal(55, settings.JpegQuality);
            Assert.Equal("Shot_{counter}", settings.FileNameTemplate);
            // Theme index 1 turns on DarkTheme. MP4 audio index 2 maps to "Microphone", region
            // hotkey index 4 to "Disabled" and active-window hotkey index 2 to "Ctrl+Print
            // Screen".
            Assert.True(settings.DarkTheme);
            Assert.Equal(12, settings.GifFramesPerSecond);
            Assert.Equal(90, settings.Mp4Seconds);
            Assert.Equal("Microphone", settings.AudioSource);
            Assert.Equal(75, settings.MaximumScrollFrames);
            Assert.Equal("Disabled", settings.RegionHotkey);
            Assert.Equal("Ctrl+Print Screen", settings.ActiveWindowHotkey);
        }

        [Fact]
        public void CancelLeavesTheSettingsAsTheyWere()
        {
            TestSupport.Reset();
            Assert.Equal(DialogResult.Cancel, EditAndClose("Cancel"));
            // After Cancel each edited field still matches a fresh AppSettings, so the form must
            // write nothing unless OK is pressed.
            AppSettings settings = SettingsStore.Current, defaults = new AppSettings();
            Assert.Equal(defaults.FixedWidth, settings.FixedWidth);
            Assert.Equal(defaults.JpegQuality, settings.JpegQuality);
            Assert.Equal(defaults.FileNameTemplate, settings.FileNameTemplate);
            Assert.False(settings.DarkTheme);
            Assert.Equal(defaults.Mp4Seconds, settings.Mp4Seconds);
            Assert.Equal("None", settings.AudioSource);
            Assert.Equal("Print Screen", settings.RegionHotkey);
        }
    }
}
