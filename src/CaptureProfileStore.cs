using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace WelsaTec.Capture
{
    public static class CaptureProfileStore
    {
        public static void Save(string path, AppSettings settings)
        {
            string[] lines = new string[]
            {
                "SoldaVexProfile=1","Language="+Enc(settings.Language),
                "DelaySeconds="+settings.DelaySeconds,"IncludeCursor="+settings.IncludeCursor,
                "CopyAfterCapture="+settings.CopyAfterCapture,"SaveAfterCapture="+settings.SaveAfterCapture,
                "OpenEditor="+settings.OpenEditor,"FixedWidth="+settings.FixedWidth,
                "FixedHeight="+settings.FixedHeight,"JpegQuality="+settings.JpegQuality,
                "GifSeconds="+settings.GifSeconds,"GifFramesPerSecond="+settings.GifFramesPerSecond,"Mp4Seconds="+settings.Mp4Seconds,"Mp4FramesPerSecond="+settings.Mp4FramesPerSecond,"AudioSource="+Enc(settings.AudioSource),"MaximumScrollFrames="+settings.MaximumScrollFrames,
                "Format="+Enc(settings.Format),"FileNameTemplate="+Enc(settings.FileNameTemplate),
                "OutputFolder="+Enc(settings.OutputFolder),"DarkTheme="+settings.DarkTheme,
                "RegionHotkey="+Enc(settings.RegionHotkey),"ActiveWindowHotkey="+Enc(settings.ActiveWindowHotkey)
            };
            // The text is written as UTF-8 without a BOM, with a trailing newline. ReadAllLines in
            // Load accepts it either way.
            byte[] data = new UTF8Encoding(false).GetBytes(string.Join(Environment.NewLine, lines) + Environment.NewLine);
            AtomicFile.Replace(path, stream => { stream.Write(data, 0, data.Length); });
        }

        public static AppSettings Load(string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            // The first line must be exactly the version marker. Empty files and other versions
            // are rejected before any key is read.
            if (lines.Length == 0 || lines[0] != "SoldaVexProfile=1")
                throw new InvalidDataException("This is not a valid WelsaTec Capture profile.");
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int separator = lines[i].IndexOf('=');
                // Lines with no '=' or an empty key are skipped. Keys match case-insensitively,
                // and a later duplicate overwrites an earlier one.
                if (separator > 0) data[lines[i].Substring(0, separator)] = lines[i].Substring(separator + 1);
            }
            AppSettings result = new AppSettings();
            result.Language = Dec(data, "Language", result.Language);
            int number;
            // Numbers are clamped into range instead of rejected; 25 becomes 10, for example. A
            // missing or unparsable value keeps the AppSettings default.
            if (Int(data, "DelaySeconds", out number)) result.DelaySeconds = Math.Max(0, Math.Min(10, number));
            bool flag;
            if (Bool(data, "IncludeCursor", out flag)) result.IncludeCursor = flag;
            if (Bool(data, "CopyAfterCapture", out flag)) result.CopyAfterCapture = flag;
            if (Bool(data, "SaveAfterCapture", out flag)) result.SaveAfterCapture = flag;
            if (Bool(data, "OpenEditor", out flag)) result.OpenEditor = flag;
            if (Int(data, "FixedWidth", out number)) result.FixedWidth = Math.Max(32, Math.Min(16384, number));
            if (Int(data, "FixedHeight", out number)) result.FixedHeight = Math.Max(32, Math.Min(16384, number));
            if (Int(data, "JpegQuality", out number)) result.JpegQuality = Math.Max(1, Math.Min(100, number));
            if (Int(data, "GifSeconds", out number)) result.GifSeconds = Math.Max(1, Math.Min(60, number));
            if (Int(data, "GifFramesPerSecond", out number)) result.GifFramesPerSecond = Math.Max(2, Math.Min(12, number));
            if (Int(data, "Mp4Seconds", out number)) result.Mp4Seconds = Math.Max(1, Math.Min(1800, number));
            if (Int(data, "Mp4FramesPerSecond", out number)) result.Mp4FramesPerSecond = Math.Max(2, Math.Min(30, number));
            result.AudioSource = Dec(data, "AudioSource", result.AudioSource);
            // Only these three audio sources are accepted. Any other decoded text falls back to
            // "None".
            if (result.AudioSource != "None" && result.AudioSource != "System" && result.AudioSource != "Microphone") result.AudioSource = "None";
            if (Int(data, "MaximumScrollFrames", out number)) result.MaximumScrollFrames = Math.Max(30, Math.Min(100, number));
            result.Format = Dec(data, "Format", result.Format);
            result.FileNameTemplate = Dec(data, "FileNameTemplate", result.FileNameTemplate);
            result.OutputFolder = Dec(data, "OutputFolder", result.OutputFolder);
            if (Bool(data, "DarkTheme", out flag)) result.DarkTheme = flag;
            result.RegionHotkey = Dec(data, "RegionHotkey", result.RegionHotkey);
            result.ActiveWindowHotkey = Dec(data, "ActiveWindowHotkey", result.ActiveWindowHotkey);
            return result;
        }

        /// <summary>
        /// Base64 keeps newlines and '=' in user text from breaking the key=value line format. A
        /// null value is stored as an empty string. For example, "Hi" is stored as "SGk=".
        /// </summary>
        private static string Enc(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
        private static string Dec(Dictionary<string,string> d, string key, string fallback)
        {
            string value;
            if (!d.TryGetValue(key, out value)) return fallback;
            // A missing key falls back to the default, but a value that is not valid Base64
            // rejects the whole profile.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
            catch { throw new InvalidDataException("The profile contains invalid text data."); }
        }
        /// <summary>
        /// The out value is 0 when the key is missing or unparsable, but callers only use it when
        /// the method returns true.
        /// </summary>
        private static bool Int(Dictionary<string,string> d, string key, out int value) { value=0; string s; return d.TryGetValue(key, out s) && int.TryParse(s, out value); }
        /// <summary>
        /// bool.TryParse accepts "True" or "False" in any case, which matches what bool.ToString
        /// writes in Save.
        /// </summary>
        private static bool Bool(Dictionary<string,string> d, string key, out bool value) { value=false; string s; return d.TryGetValue(key, out s) && bool.TryParse(s, out value); }
    }
}
