/*
 * Holds the capture tool's user settings and keeps them in a key=value text file under the local
 * application data folder, with a backup copy beside it. Callers share the single static Current
 * instance. Load fills that instance in place from the main file, or from the backup if the main
 * file cannot be read, so any key not found keeps its default value. Save writes every field,
 * sends the same bytes to the main file and then to the backup, and restores in Load everything it
 * writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace WelsaTec.Capture
{
  /// <summary>
  /// Field initializers are the defaults used before Load runs and for any key that is missing or
  /// fails to parse in the file.
  /// </summary>
  public sealed class AppSettings
  {
    public string Language = "auto";
    public int DelaySeconds;
    public bool IncludeCursor = true;
    public bool CopyAfterCapture = true;
    public bool SaveAfterCapture = true;
    public bool OpenEditor = true;
    public bool DarkTheme;
    public int FixedWidth = 1280;
    public int FixedHeight = 720;
    public int JpegQuality = 92;
    public int GifSeconds = 6;
    public int GifFramesPerSecond = 6;
    public int Mp4Seconds = 6;
    public int Mp4FramesPerSecond = 10;
    public string AudioSource = "None";
    public int MaximumScrollFrames = 30;
    public string Format = "PNG";
    public string FileNameTemplate = "Capture_{yyyy-MM-dd}_{HH-mm-ss}_{counter}";
    /// <summary>
    /// The default output folder is a subfolder of the user's Pictures folder, worked out when the
    /// object is created.
    /// </summary>
    public string OutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "WelsaTec Capture");
    /// <summary>
    /// An empty rectangle is saved as 0,0,0,0 and comes back from Load as an empty rectangle again.
    /// </summary>
    public Rectangle LastRegion = Rectangle.Empty;
    public string RegionHotkey = "Print Screen";
    public string ActiveWindowHotkey = "Alt+Print Screen";
  }

  public static class SettingsStore
  {
    /// <summary>
    /// Load writes into this object field by field instead of replacing it, so code holding a
    /// reference to it sees the loaded values.
    /// </summary>
    public static AppSettings Current = new AppSettings();
    private static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaTec", "Capture"); } }
    private static string FilePath { get { return Path.Combine(Folder, "settings.ini"); } }
    private static string BackupPath { get { return FilePath + ".bak"; } }

    public static void Load()
    {
      // The backup is read only when TryLoad reports false, which means the main file is missing
      // or reading it threw an exception.
      if (!TryLoad(FilePath))
        TryLoad(BackupPath);
    }

    private static bool TryLoad(string path)
    {
      try
      {
        if (!File.Exists(path)) return false;
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
          // The split is at the first '=', so a value may itself contain '='. Lines with no '=' or
          // with an empty key are skipped.
          int index = line.IndexOf('='); if (index <= 0) continue;
          string key = line.Substring(0, index), value = line.Substring(index + 1);
          // Unknown keys are ignored. Numeric values are clamped, for example DelaySeconds=15
          // becomes 10 and -3 becomes 0, and MaximumScrollFrames=5 becomes 30. Values that fail to
          // parse leave the field unchanged, while text keys such as Format are stored as they
          // are.
          if (key == "Language") Current.Language = value;
          else if (key == "DelaySeconds" && int.TryParse(value, out int delay)) Current.DelaySeconds = Math.Max(0, Math.Min(10, delay));
          else if (key == "IncludeCursor" && bool.TryParse(value, out bool cursor)) Current.IncludeCursor = cursor;
          else if (key == "CopyAfterCapture" && bool.TryParse(value, out bool copy)) Current.CopyAfterCapture = copy;
          else if (key == "SaveAfterCapture" && bool.TryParse(value, out bool save)) Current.SaveAfterCapture = save;
          else if (key == "OpenEditor" && bool.TryParse(value, out bool editor)) Current.OpenEditor = editor;
          else if (key == "FixedWidth" && int.TryParse(value, out int fixedWidth)) Current.FixedWidth = Math.Max(32, Math.Min(16384, fixedWidth));
          else if (key == "FixedHeight" && int.TryParse(value, out int fixedHeight)) Current.FixedHeight = Math.Max(32, Math.Min(16384, fixedHeight));
          else if (key == "JpegQuality" && int.TryParse(value, out int quality)) Current.JpegQuality = Math.Max(1, Math.Min(100, quality));
          else if (key == "GifSeconds" && int.TryParse(value, out int gifSeconds)) Current.GifSeconds = Math.Max(1, Math.Min(60, gifSeconds));
          else if (key == "GifFramesPerSecond" && int.TryParse(value, out int gifFramesPerSecond)) Current.GifFramesPerSecond = Math.Max(2, Math.Min(12, gifFramesPerSecond));
          else if (key == "Mp4Seconds" && int.TryParse(value, out int mp4Seconds)) Current.Mp4Seconds = Math.Max(1, Math.Min(1800, mp4Seconds));
          else if (key == "Mp4FramesPerSecond" && int.TryParse(value, out int mp4Fps)) Current.Mp4FramesPerSecond = Math.Max(2, Math.Min(30, mp4Fps));
          else if (key == "AudioSource" && (value == "None" || value == "System" || value == "Microphone")) Current.AudioSource = value;
          else if (key == "MaximumScrollFrames" && int.TryParse(value, out int maxScroll)) Current.MaximumScrollFrames = Math.Max(30, Math.Min(100, maxScroll));
          else if (key == "Format") Current.Format = value;
          else if (key == "FileNameTemplate") Current.FileNameTemplate = value;
          else if (key == "OutputFolder") Current.OutputFolder = value;
          else if (key == "DarkTheme" && bool.TryParse(value, out bool dark)) Current.DarkTheme = dark;
          else if (key == "RegionHotkey") Current.RegionHotkey = value;
          else if (key == "ActiveWindowHotkey") Current.ActiveWindowHotkey = value;
          else if (key == "LastRegion")
          {
            string[] p = value.Split(new[] { ',' });
            // The region is set only when there are exactly four parts and all of them parse as
            // integers.
            if (p.Length == 4 && int.TryParse(p[0], out int x) && int.TryParse(p[1], out int y) && int.TryParse(p[2], out int w) && int.TryParse(p[3], out int h))
              Current.LastRegion = new Rectangle(x, y, w, h);
          }
        }
        return true;
      }
      catch { return false; }
    }

    public static void Save()
    {
      Directory.CreateDirectory(Folder);
      // Booleans are written as True or False, which bool.TryParse in Load reads back because it
      // ignores case.
      string[] lines = new[] { "Language=" + Current.Language, "DelaySeconds=" + Current.DelaySeconds, "IncludeCursor=" + Current.IncludeCursor, "CopyAfterCapture=" + Current.CopyAfterCapture, "SaveAfterCapture=" + Current.SaveAfterCapture, "OpenEditor=" + Current.OpenEditor, "FixedWidth=" + Current.FixedWidth, "FixedHeight=" + Current.FixedHeight, "JpegQuality=" + Current.JpegQuality, "Format=" + Current.Format, "GifSeconds=" + Current.GifSeconds, "GifFramesPerSecond=" + Current.GifFramesPerSecond, "Mp4Seconds=" + Current.Mp4Seconds, "Mp4FramesPerSecond=" + Current.Mp4FramesPerSecond, "AudioSource=" + Current.AudioSource, "MaximumScrollFrames=" + Current.MaximumScrollFrames, "FileNameTemplate=" + Current.FileNameTemplate, "OutputFolder=" + Current.OutputFolder, "DarkTheme=" + Current.DarkTheme, "RegionHotkey=" + Current.RegionHotkey, "ActiveWindowHotkey=" + Current.ActiveWindowHotkey, string.Format("LastRegion={0},{1},{2},{3}", Current.LastRegion.X, Current.LastRegion.Y, Current.LastRegion.Width, Current.LastRegion.Height) };
      // UTF8Encoding(false) writes no byte-order mark, and every line, including the last, ends
      // with a newline.
      byte[] data = new UTF8Encoding(false).GetBytes(string.Join(Environment.NewLine, lines) + Environment.NewLine);
      AtomicFile.Replace(FilePath, stream => stream.Write(data, 0, data.Length));
      // The backup receives the same bytes after the main file is replaced, so after a successful
      // save both files hold the same settings.
      AtomicFile.Replace(BackupPath, stream => stream.Write(data, 0, data.Length));
    }
  }
}
