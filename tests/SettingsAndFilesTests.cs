/*
 * Checks the helpers behind the main window: ImageFiles naming, encoding and commits;
 * SettingsStore saving, loading and clamping; CaptureProfileStore files; LocalDiagnostics JSON
 * lines; and Localizer language mapping. Changed builds settings that differ from the defaults,
 * and AssertSame compares every public field of AppSettings through reflection. Several facts read
 * or write settings.ini under the local application data folder after TestSupport.Reset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace WelsaTec.Capture.Tests
{
    /// <summary>
    /// The logic behind the main window: capture files, settings, workflow profiles,
    /// diagnostics and languages.
    /// </summary>
    public class SettingsAndFilesTests
    {
        private static string SettingsFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaTec", "Capture", "settings.ini"); } }

        /// <summary>
        /// Values unlike the defaults and inside every range.
        /// </summary>
        private static AppSettings Changed(string outputFolder)
        {
            // The template holds an '=' and a non-ASCII letter, and LastRegion has a negative X. A
            // round trip that cut values at '=' or lost characters or signs would fail AssertSame.
            return new AppSettings
            {
                Language = "fr", DelaySeconds = 3, IncludeCursor = false, CopyAfterCapture = false, SaveAfterCapture = false, OpenEditor = false, DarkTheme = true,
                FixedWidth = 800, FixedHeight = 600, JpegQuality = 70, GifSeconds = 9, GifFramesPerSecond = 8, Mp4Seconds = 120, Mp4FramesPerSecond = 24,
                AudioSource = "System", MaximumScrollFrames = 55, Format = "BMP", FileNameTemplate = "Shot=a\u00e9_{counter}", OutputFolder = outputFolder,
                LastRegion = new Rectangle(-10, 20, 300, 200), RegionHotkey = "Ctrl+Print Screen", ActiveWindowHotkey = "Disabled"
            };
        }

        private static void AssertSame(AppSettings expected, AppSettings actual, params string[] except)
        {
            // GetFields returns public fields only, and Equals(object, object) compares boxed
            // values such as Rectangle. Names in except are skipped.
            foreach (var field in typeof(AppSettings).GetFields().Where(f => !except.Contains(f.Name)))
                Assert.True(Equals(field.GetValue(expected), field.GetValue(actual)), field.Name + " is " + field.GetValue(actual));
        }

        [Fact]
        public void SavedCapturesAreNamedFromTheTemplateAndNeverOverwrite()
        {
            TestSupport.Reset();
            // The date, time and counter tokens are filled in, and the slash comes back as an
            // underscore, as the pattern below requires.
            SettingsStore.Current.FileNameTemplate = "Shot {yyyy-MM-dd} {HH-mm-ss} #{counter} a/b";
            SettingsStore.Current.Format = "JPEG";
            using (Bitmap image = TestSupport.Pattern(20, 10))
            {
                string first = ImageFiles.SaveNew(image), second = ImageFiles.SaveNew(image);
                Regex name = new Regex(@"^Shot \d{4}-\d\d-\d\d \d\d-\d\d-\d\d #(\d{3,}) a_b\.jpg$");
                Match a = name.Match(Path.GetFileName(first)), b = name.Match(Path.GetFileName(second));
                Assert.True(a.Success && b.Success, first + " " + second);
                // The counter has at least three digits and grows from one save to the next.
                Assert.True(int.Parse(b.Groups[1].Value) > int.Parse(a.Groups[1].Value));
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(second).Take(2));

                // A name without a counter is taken once; later saves find no free name.
                SettingsStore.Current.FileNameTemplate = "Fixed";
                string taken = ImageFiles.SaveNew(image);
                byte[] bytes = File.ReadAllBytes(taken);
                Assert.Equal("Fixed.jpg", Path.GetFileName(taken));
                // The failed save leaves the existing file's bytes untouched, and the folder holds
                // only the two numbered files and Fixed.jpg.
                Assert.Equal("Could not allocate a unique output file name.", Assert.Throws<IOException>(() => ImageFiles.SaveNew(image)).Message);
                Assert.Equal(bytes, File.ReadAllBytes(taken));
                Assert.Equal(3, Directory.GetFiles(SettingsStore.Current.OutputFolder).Length);
            }
            // CommitTemporary refuses a zero-length temporary file and leaves it in place.
            string empty = ImageFiles.CreateTemporaryPath();
            File.WriteAllBytes(empty, new byte[0]);
            Assert.Equal("The temporary output is empty.", Assert.Throws<IOException>(() => ImageFiles.CommitTemporary(empty, "GIF")).Message);
            Assert.True(File.Exists(empty));
        }

        [Fact]
        public void SaveEncodesByTheExtension()
        {
            string folder = TestSupport.Reset();
            var magic = new Dictionary<string, byte[]>
            {
                { ".jpg", new byte[] { 0xFF, 0xD8 } }, { ".bmp", Encoding.ASCII.GetBytes("BM") }, { ".gif", Encoding.ASCII.GetBytes("GIF8") },
                { ".tiff", new byte[] { 0x49, 0x49, 0x2A, 0x00 } }, { ".webp", new byte[] { 0x89, 0x50, 0x4E, 0x47 } }
            };
            using (Bitmap image = TestSupport.Pattern(20, 10))
                foreach (var pair in magic)
                {
                    string path = Path.Combine(folder, "image" + pair.Key);
                    // Each file first holds plain text, so matching leading bytes show that Save
                    // replaced it with the encoder chosen by the extension. The final count shows
                    // no extra files were written beside them.
                    File.WriteAllText(path, "older content");
                    ImageFiles.Save(image, path);
                    Assert.Equal(pair.Value, File.ReadAllBytes(path).Take(pair.Value.Length));
                }
            Assert.Equal(magic.Count, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void SettingsComeBackFromTheFileOrItsBackup()
        {
            string folder = TestSupport.Reset();
            AppSettings saved = Changed(Path.Combine(folder, "elsewhere"));
            SettingsStore.Current = saved;
            SettingsStore.Save();
            SettingsStore.Current = new AppSettings();
            SettingsStore.Load();
            AssertSame(saved, SettingsStore.Current);
            // With the main file deleted, Load must still bring back every saved value from the
            // backup copy that Save wrote.
            File.Delete(SettingsFile);
            SettingsStore.Current = new AppSettings();
            SettingsStore.Load();
            AssertSame(saved, SettingsStore.Current);
        }

        [Fact]
        public void LoadedNumbersAreClampedAndUnknownOrBadValuesIgnored()
        {
            TestSupport.Reset();
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // 25 clamps to 10, 5 to 30, 0 to 1, 99999 to 16384, 1 to 2 and 61 to 60. A bad value,
            // an unknown key, an empty key or a line without '=' leaves the default, and "a=b"
            // shows that only the first '=' splits a line.
            File.WriteAllLines(SettingsFile, new[]
            {
                "DelaySeconds=25", "MaximumScrollFrames=5", "JpegQuality=0", "FixedWidth=99999", "Mp4FramesPerSecond=1", "GifSeconds=61",
                "AudioSource=Loud", "IncludeCursor=maybe", "LastRegion=10,20,300", "Mystery=1", "=Orphan", "no separator", "FileNameTemplate=a=b"
            });
            SettingsStore.Load();
            AppSettings loaded = SettingsStore.Current;
            Assert.Equal(new[] { 10, 30, 1, 16384, 2, 60 }, new[] { loaded.DelaySeconds, loaded.MaximumScrollFrames, loaded.JpegQuality, loaded.FixedWidth, loaded.Mp4FramesPerSecond, loaded.GifSeconds });
            Assert.Equal("a=b", loaded.FileNameTemplate);
            // OutputFolder is copied from the loaded settings so that it drops out of the
            // comparison. Every other field must equal a fresh AppSettings.
            AssertSame(new AppSettings { OutputFolder = loaded.OutputFolder }, loaded, "DelaySeconds", "MaximumScrollFrames", "JpegQuality", "FixedWidth", "Mp4FramesPerSecond", "GifSeconds", "FileNameTemplate");
        }

        [Fact]
        public void ProfilesKeepTheirValuesAndRefuseDamagedFiles()
        {
            string folder = TestSupport.Reset();
            string path = Path.Combine(folder, "workflow.uvcapture");
            AppSettings saved = Changed(Path.Combine(folder, "elsewhere"));
            CaptureProfileStore.Save(path, saved);
            AppSettings loaded = CaptureProfileStore.Load(path);
            // A profile keeps every field except LastRegion, which comes back empty.
            AssertSame(saved, loaded, "LastRegion");
            Assert.Equal(Rectangle.Empty, loaded.LastRegion);

            string[] lines = File.ReadAllLines(path);
            // The first line is kept and values are written as base64. "Loud" decodes but is not a
            // known source, so AudioSource stays "None".
            File.WriteAllLines(path, new[] { lines[0], "AudioSource=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Loud")), "delayseconds=25" });
            loaded = CaptureProfileStore.Load(path);
            Assert.Equal("None", loaded.AudioSource);
            Assert.Equal(10, loaded.DelaySeconds);

            // A file without its first line, or with a value that is not base64, is refused with
            // InvalidDataException.
            File.WriteAllLines(path, lines.Skip(1));
            Assert.Throws<InvalidDataException>(() => CaptureProfileStore.Load(path));
            File.WriteAllLines(path, new[] { lines[0], "Language=not base64!" });
            Assert.Throws<InvalidDataException>(() => CaptureProfileStore.Load(path));
        }

        [Fact]
        public void DiagnosticsWriteOneJsonLinePerCall()
        {
            TestSupport.Reset();
            LocalDiagnostics.Write("start", CaptureMode.Region);
            LocalDiagnostics.Write("complete", CaptureMode.Scrolling, 1234);
            // Elapsed time defaults to 0 and a negative value is written as 0. The error code is
            // the exception's type name, and the newline in its message must not split the record
            // into two lines.
            LocalDiagnostics.Write("failure", CaptureMode.RecordMp4, -5, new IOException("two\nlines"));
            string[] lines = File.ReadAllLines(LocalDiagnostics.PathName);
            Assert.Equal(3, lines.Length);
            var records = lines.Select(line => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line)).ToList();
            Assert.Equal(new[] { "start", "complete", "failure" }, records.Select(r => (string)r["stage"]));
            Assert.Equal(new[] { "Region", "Scrolling", "RecordMp4" }, records.Select(r => (string)r["mode"]));
            Assert.Equal(new[] { 0, 1234, 0 }, records.Select(r => (int)r["elapsedMs"]));
            Assert.Equal(new[] { "", "", "IOException" }, records.Select(r => (string)r["errorCode"]));
        }

        [Fact]
        public void LanguagesMapOntoTheTenTables()
        {
            // Traditional Chinese tags map to zh-TW and Simplified or Singapore tags to zh-CN,
            // pt-PT maps to pt-BR, case does not matter, and an unsupported language falls back to
            // en.
            var expected = new Dictionary<string, string>
            {
                { "de-AT", "de" }, { "ZH-TW", "zh-TW" }, { "zh-HK", "zh-TW" }, { "zh-Hant-TW", "zh-TW" }, { "zh-SG", "zh-CN" }, { "zh-Hans", "zh-CN" },
                { "pt-PT", "pt-BR" }, { "ru-RU", "ru" }, { "ja", "ja" }, { "ko-KR", "ko" }, { "es-MX", "es" }, { "fr-CA", "fr" }, { "it-IT", "en" }
            };
            foreach (var pair in expected)
            {
                Localizer.SetLanguage(pair.Key);
                Assert.True(pair.Value == Localizer.Language, pair.Key + " gave " + Localizer.Language);
            }
            Localizer.SetLanguage("de");
            Assert.Equal("Speichern", Localizer.T("save"));
            // A key without a translation comes back as the key itself. The language is then reset
            // to "en" because Localizer keeps it in static state.
            Assert.Equal("nope", Localizer.T("nope"));
            Localizer.SetLanguage("en");
        }
    }
}
