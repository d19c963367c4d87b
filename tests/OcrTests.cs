/*
 * Runs CaptureOcr.Recognize on text drawn into bitmaps and checks the words, their line numbers
 * and boxes, the regions chosen for redaction, and the error for a language that is not installed.
 * SensitiveRegions is also given hand-built word lists, so its matching, padding and clipping
 * rules can be checked against exact rectangles without running recognition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace WelsaTec.Capture.Tests
{
    /// <summary>
    /// OCR through CaptureOcr, assets/capture-ocr.ps1 and the PowerShell stand-in in stubs/.
    /// </summary>
    public class OcrTests
    {
        /// <summary>
        /// Each line gets 70 pixels, plus 40 for the margins, and is drawn at y = 30 + 70 × i. Two
        /// lines make a 900×180 image.
        /// </summary>
        private static Bitmap Text(params string[] lines)
        {
            Bitmap bitmap = new Bitmap(900, 70 * lines.Length + 40);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font("DejaVu Sans", 30, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, Brushes.Black, 30, 30 + 70 * i);
            }
            return bitmap;
        }

        [Fact]
        public void CopyTextReturnsTheWordsWithBoxesInsideTheImage()
        {
            TestSupport.Reset();
            using (Bitmap image = Text("Quarterly report", "shipped on Monday"))
            {
                CaptureOcrResult result = CaptureOcr.Recognize(image, "en");
                Assert.Equal(new[] { "Quarterly", "report", "shipped", "on", "Monday" }, result.Words.Select(w => w.Text));
                // Line numbers count from zero in the order the lines were drawn.
                Assert.Equal(new[] { 0, 0, 1, 1, 1 }, result.Words.Select(w => w.Line));
                foreach (string word in new[] { "Quarterly", "report", "shipped", "Monday" }) Assert.Contains(word, result.Text);
                Assert.Equal(image.Width, result.Width);
                // Every word box must lie inside the image and have a positive width and height.
                Assert.All(result.Words, w => Assert.True(new Rectangle(Point.Empty, image.Size).Contains(w.Bounds) && w.Width > 0 && w.Height > 0));
            }
        }

        [Fact]
        public void AutoRedactBlacksOutTheSensitiveWordsOnly()
        {
            TestSupport.Reset();
            using (Bitmap image = Text("Contact anna.berg@example.com today", "Server 192.168.10.25 card 4111111111111111"))
            {
                CaptureOcrResult result = CaptureOcr.Recognize(image, "en");
                // Exactly three regions are expected, one each for the mail address, the IP
                // address and the 16-digit number. None may touch the plain words.
                List<Rectangle> regions = CaptureOcr.SensitiveRegions(result, image.Size);
                Assert.Equal(3, regions.Count);
                foreach (string plain in new[] { "Contact", "today", "Server", "card" })
                    Assert.DoesNotContain(regions, r => r.IntersectsWith(result.Words.Single(w => w.Text == plain).Bounds));
                foreach (Rectangle region in regions) EditorForm.Redact(image, region);
                foreach (string secret in new[] { "anna.berg@example.com", "192.168.10.25", "4111111111111111" })
                {
                    Rectangle box = result.Words.Single(w => w.Text == secret).Bounds;
                    // The centre of each sensitive word must be pure black after Redact. Point (5,
                    // 5), outside every word, must stay white.
                    Assert.Equal(Color.Black.ToArgb(), image.GetPixel(box.X + box.Width / 2, box.Y + box.Height / 2).ToArgb());
                }
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(5, 5).ToArgb());
            }
        }

        [Fact]
        public void LanguageThatIsNotInstalledFails()
        {
            TestSupport.Reset();
            using (Bitmap image = Text("Guten Tag"))
            {
                // The exact message is checked, so a missing language must surface as this
                // InvalidOperationException text.
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => CaptureOcr.Recognize(image, "de"));
                Assert.Equal("The selected Windows OCR language is not installed.", error.Message);
            }
        }

        /// <summary>
        /// Every built word is 40.5 × 20 at the given position.
        /// </summary>
        private static CaptureOcrWord Word(string text, double x, double y) { return new CaptureOcrWord { Text = text, X = x, Y = y, Width = 40.5, Height = 20 }; }

        [Fact]
        public void SensitiveRegionsFollowTheirRules()
        {
            CaptureOcrResult result = new CaptureOcrResult
            {
                Words = new List<CaptureOcrWord>
                {
                    Word("123456", 100, 100), Word("1234567", 100, 130), Word("(ID:1234567890123456789),", 100, 160), Word("12345678901234567890", 100, 190),
                    Word("10.0.0.1", 100, 220), Word("10.0.0", 100, 250), Word("a@b.c", 100, 280), Word("a@b", 100, 310), Word("hello", 100, 340),
                    Word("7654321", -60, 370), Word("7654321", 0.4, 0)
                }
            };
            List<Rectangle> regions = CaptureOcr.SensitiveRegions(result, new Size(200, 400));
            // A word lying wholly left of the image is dropped. The one at (0.4, 0) is clipped at
            // the image edge to (0, 0)–(45, 23).
            Assert.Equal(new[]
            {
                Rectangle.FromLTRB(96, 127, 145, 153), Rectangle.FromLTRB(96, 157, 145, 183), Rectangle.FromLTRB(96, 217, 145, 243),
                Rectangle.FromLTRB(96, 277, 145, 303), Rectangle.FromLTRB(0, 0, 45, 23)
            }, regions);
            // A result with no words gives an empty list.
            Assert.Empty(CaptureOcr.SensitiveRegions(new CaptureOcrResult(), new Size(200, 400)));
        }
    }
}
