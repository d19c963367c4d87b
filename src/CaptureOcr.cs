/*
 * Runs text recognition on a bitmap. The bitmap is saved as a PNG into a fresh temporary folder,
 * then the capture-ocr.ps1 script from the application's assets folder is started through
 * powershell.exe, and the JSON the script writes is read back. The first CaptureOcrResult in that
 * JSON is returned, and a non-zero exit code or a reported Error becomes an exception with a short
 * message. SensitiveRegions takes such a result and returns padded boxes, clipped to the image,
 * for words shaped like e-mail addresses, dotted four-part numbers or long digit runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WelsaTec.Capture
{
    public sealed class CaptureOcrWord
    {
        public string Text { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Line { get; set; }

        public Rectangle Bounds
        {
            // Rounds outward so the integer box fully covers the fractional word box.
            get { return Rectangle.FromLTRB((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Ceiling(X + Width), (int)Math.Ceiling(Y + Height)); }
        }
    }

    public sealed class CaptureOcrResult
    {
        public string Text { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public List<CaptureOcrWord> Words { get; set; }
        public string Error { get; set; }
    }

    public static class CaptureOcr
    {
        private static readonly Regex Email = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Ip = new Regex(@"^(?:\d{1,3}\.){3}\d{1,3}$", RegexOptions.CultureInvariant);

        public static CaptureOcrResult Recognize(Bitmap bitmap, string language)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            // A new GUID per call keeps separate recognitions from sharing files. The finally
            // block removes the folder whatever the outcome and ignores any failure to delete it.
            string workDirectory = Path.Combine(Path.GetTempPath(), "WelsaTec", "Capture", "ocr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            string imagePath = Path.Combine(workDirectory, "capture.png");
            string outputPath = Path.Combine(workDirectory, "result.json");
            try
            {
                bitmap.Save(imagePath, ImageFormat.Png);
                string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "capture-ocr.ps1");
                if (!File.Exists(script)) throw new FileNotFoundException("The local OCR component is missing.", script);
                string ocrLanguage = OcrLanguage(language);
                ProcessStartInfo info = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) +
                    " -InputPath " + Quote(imagePath) +
                    " -OutputJson " + Quote(outputPath) +
                    " -Language " + Quote(ocrLanguage))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    StandardErrorEncoding = Encoding.UTF8
                };
                using (Process process = Process.Start(info))
                {
                    // Standard error is read to the end before WaitForExit, so a script writing a
                    // lot of error output cannot stall on a full pipe.
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException(Friendly(error));
                }
                string json = File.ReadAllText(outputPath, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                // The output must be a JSON array. Only its first element is used, and a null or
                // empty array counts as no result.
                var results = serializer.Deserialize<List<CaptureOcrResult>>(json);
                CaptureOcrResult result = results == null ? null : results.FirstOrDefault();
                if (result == null) throw new InvalidDataException("OCR did not return a result.");
                if (!string.IsNullOrEmpty(result.Error)) throw new InvalidOperationException(result.Error);
                // Lets callers enumerate Words without a null check.
                if (result.Words == null) result.Words = new List<CaptureOcrWord>();
                return result;
            }
            finally
            {
                try { if (Directory.Exists(workDirectory)) Directory.Delete(workDirectory, true); } catch { }
            }
        }

        public static List<Rectangle> SensitiveRegions(CaptureOcrResult result, Size imageSize)
        {
            List<Rectangle> regions = new List<Rectangle>();
            if (result == null || result.Words == null) return regions;
            foreach (CaptureOcrWord word in result.Words)
            {
                string value = (word.Text ?? "").Trim().Trim(',', ';', ':', '(', ')', '[', ']');
                string digits = new string(value.Where(char.IsDigit).ToArray());
                // A word is kept if it has an e-mail shape, or is four dot-separated groups of one
                // to three digits, or holds 7 to 19 digits in total wherever they sit, as in
                // "12-34-567".
                if (!Email.IsMatch(value) && !Ip.IsMatch(value) && !(digits.Length >= 7 && digits.Length <= 19))
                    continue;
                Rectangle bounds = word.Bounds;
                // A word at X 10.4, Y 20, size 30.2 × 12 has Bounds 10,20 to 41,32. Inflating by 4
                // and 3 gives 6,17 to 45,35.
                bounds.Inflate(4, 3);
                regions.Add(Rectangle.Intersect(bounds, new Rectangle(Point.Empty, imageSize)));
            }
            // Words lying outside the image intersect to empty rectangles and are dropped here.
            return regions.Where(x => x.Width > 0 && x.Height > 0).ToList();
        }

        private static string OcrLanguage(string requested)
        {
            // A blank or "auto" request falls back to the current UI culture. Short codes listed
            // below map to full tags, and any other value, including a full name such as "en-US",
            // passes through unchanged.
            string value = string.IsNullOrWhiteSpace(requested) || requested == "auto"
                ? CultureInfo.CurrentUICulture.Name
                : requested;
            switch (value.ToLowerInvariant())
            {
                case "en": return "en-US";
                case "zh-cn": return "zh-Hans-CN";
                case "zh-tw": return "zh-Hant-TW";
                case "de": return "de-DE";
                case "es": return "es-ES";
                case "fr": return "fr-FR";
                case "ja": return "ja-JP";
                case "ko": return "ko-KR";
                case "pt-br": return "pt-BR";
                case "ru": return "ru-RU";
                default: return value;
            }
        }

        private static string Friendly(string error)
        {
            string value = (error ?? "").ToLowerInvariant();
            // Any error text containing "not installed" or "language" is reported as a missing OCR
            // language, and everything else gets a generic message.
            return value.Contains("not installed") || value.Contains("language")
                ? "The selected Windows OCR language is not installed."
                : "Local OCR could not recognize this image.";
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes and doubles any quotes inside it.
            return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
