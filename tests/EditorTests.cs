/*
 * Drives EditorForm as a user would and checks the results in the image file it saves. Editor
 * writes the source to a fresh folder, opens the editor on it at 100 % zoom and turns image pixels
 * into screen points, so drags, clicks and keys reach the real canvas through xdotool. Each check
 * saves through the toolbar and reloads the file, which makes Save both the way to read the image
 * and, in some tests, the thing under test. Colours are compared within a tolerance, since saved
 * pixels may differ slightly from the exact drawing colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelsaTec.Capture.Tests
{
    /// <summary>
    /// An EditorForm shown under Xvfb at 100 % zoom, driven through its toolbar, its shortcut keys
    /// and real pointer input on its canvas. Its image is read back through its own Save command.
    /// </summary>
    internal sealed class Editor : IDisposable
    {
        /// <summary>
        /// Strokes drawn without picking a colour are checked against this value, so it has to
        /// match the editor's starting drawing colour.
        /// </summary>
        public static readonly Color Drawing = Color.FromArgb(231, 68, 79);
        public readonly EditorForm Form;
        public readonly string File;
        public readonly EditorCanvas Canvas;
        private readonly ToolStrip toolbar;
        private readonly StatusStrip status;
        /// <summary>
        /// Every change of the first status text is recorded, because later pointer moves overwrite
        /// messages such as the measured distance before a test could read them.
        /// </summary>
        public readonly List<string> StatusTexts = new List<string>();

        public Editor(Bitmap source, string extension = ".png")
        {
            // A JPEG source is saved lossy here, so the editor starts from the decoded pixels
            // exactly as the file holds them.
            File = Path.Combine(TestSupport.Reset(), "image" + extension);
            source.Save(File, extension == ".jpg" ? ImageFormat.Jpeg : ImageFormat.Png);
            // The loaded image is copied before the file-backed Image is disposed, which releases
            // the file so the editor's Save can overwrite it.
            using (Image image = Image.FromFile(File)) using (Bitmap copy = new Bitmap(image)) Form = new EditorForm(copy, File);
            Form.Show();
            Canvas = TestSupport.Find<EditorCanvas>(Form, "Editing canvas");
            // StatusStrip derives from ToolStrip, so it has to be excluded to find the toolbar.
            toolbar = Form.Controls.OfType<ToolStrip>().First(strip => !(strip is StatusStrip));
            status = Form.Controls.OfType<StatusStrip>().First();
            status.Items[0].TextChanged += delegate { StatusTexts.Add(status.Items[0].Text); };
            ((ToolStripComboBox)Item("Zoom")).SelectedItem = "100%";
            // Screen assumes the image is centred at 100 %, so the zoom is set before any pixel is
            // converted.
            TestSupport.Pump(500);
        }

        /// <summary>
        /// Toolbar items are found by their accessible names, the same names the tests click; First
        /// throws if none matches.
        /// </summary>
        public ToolStripItem Item(string name) { return toolbar.Items.Cast<ToolStripItem>().First(item => item.AccessibleName == name); }
        public void Click(string name) { Item(name).PerformClick(); TestSupport.Pump(100); }
        public string Status { get { return status.Items[0].Text; } }

        public void Width(string width) { ((ToolStripComboBox)Item("Line width")).SelectedItem = width; }

        /// <summary>
        /// Screen position of an image pixel: at 100 % the image is centred in the canvas.
        /// </summary>
        public Point Screen(Point pixel)
        {
            // The size is read back from the accessible value: "300 × 200; X 150, Y 100" gives 300
            // and 200. With a 500 pixel wide canvas the image starts at (500 − 300) / 2 = 100, so
            // pixel X 50 is client X 150 before PointToScreen.
            string[] size = Canvas.AccessibilityObject.Value.Split(';')[0].Split('×');
            int width = int.Parse(size[0].Trim()), height = int.Parse(size[1].Trim());
            return Canvas.PointToScreen(new Point((Canvas.Width - width) / 2 + pixel.X, (Canvas.Height - height) / 2 + pixel.Y));
        }

        /// <summary>
        /// Presses at the first pixel, moves through the others and releases at the last.
        /// </summary>
        public void Drag(params Point[] pixels)
        {
            // The whole gesture goes into one xdotool call so the button stays down across every
            // move; only the first and last pixels are press and release.
            string input = "mousemove " + Position(pixels[0]) + " mousedown 1";
            // The pauses keep Mono from folding the moves into one.
            for (int i = 1; i < pixels.Length; i++) input += " sleep 0.05 mousemove " + Position(pixels[i]);
            TestSupport.Input(input + " mouseup 1");
        }

        /// <summary>
        /// The further input runs in the same call after the click, while the pointer still rests
        /// on the canvas.
        /// </summary>
        public void ClickAt(Point pixel, string then = "") { TestSupport.Input("mousemove " + Position(pixel) + " click 1 " + then); }

        /// <summary>
        /// Opens a file dialog with its shortcut key, types the path into it and accepts it, then
        /// gives the further input, if any.
        /// </summary>
        public void FileDialog(string shortcut, string path, params string[] then)
        {
            // The pointer goes to the form's centre first so the shortcut reaches the editor. The
            // 1.5 s sleep waits for the dialog, ctrl+a replaces whatever name it holds, and the
            // sleep after Return gives the dialog time to close before the further input.
            Point centre = new Point(Form.Left + Form.Width / 2, Form.Top + Form.Height / 2);
            TestSupport.Input(new[] { string.Format("mousemove {0} {1} key {2} sleep 1.5 key ctrl+a type '{3}'", centre.X, centre.Y, shortcut, path), "key Return sleep 1" }.Concat(then).ToArray());
            // Mono leaves no control focused once the dialog has closed; the canvas command
            // focuses the canvas again for the shortcut keys.
            Click("Editing canvas");
        }

        /// <summary>
        /// Formats the screen point as "X Y" for xdotool.
        /// </summary>
        public string Position(Point pixel) { Point point = Screen(pixel); return point.X + " " + point.Y; }

        public Bitmap Saved()
        {
            // Save writes to the file the editor was opened on, so reading it back gives the
            // current image; the copy again frees the file for the next Save.
            Click("Save");
            using (Image image = Image.FromFile(File)) return new Bitmap(image);
        }

        public void Dispose() { Form.Close(); Form.Dispose(); }
    }

    public class EditorTests
    {
        /// <summary>
        /// White image with a blue 30 × 30 square from (260, 10) to (290, 40); the tests check its
        /// centre, (275, 25), to see that drawing elsewhere left it blue, and the colour picker
        /// reads it.
        /// </summary>
        private static Bitmap White(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(Brushes.Blue, 260, 10, 30, 30);
            }
            return bitmap;
        }

        /// <summary>
        /// Compares red, green and blue only, each within the tolerance: (231, 68, 79) against
        /// (240, 70, 75) passes at the default 12.
        /// </summary>
        private static bool Near(Color expected, Color actual, int tolerance = 12)
        {
            return Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance && Math.Abs(expected.B - actual.B) <= tolerance;
        }

        private static void AssertPixel(Color expected, Bitmap image, int x, int y)
        {
            Color actual = image.GetPixel(x, y);
            Assert.True(Near(expected, actual), string.Format("({0},{1}) is {2}, expected {3}", x, y, actual, expected));
        }

        /// <summary>
        /// A drag from (50, 100) through (150, 120) to (250, 150) places the shapes by its end
        /// points: the line passes (150, 125), not the middle point, and the rectangle and ellipse
        /// fit the box from (50, 100) to (250, 150). Pen and highlighter follow all five points of
        /// a V that turns at (150, 150).
        /// </summary>
        [Theory]
        [InlineData("Line")]
        [InlineData("Arrow")]
        [InlineData("Rectangle")]
        [InlineData("Ellipse")]
        [InlineData("Pen")]
        [InlineData("Highlighter")]
        public void StrokesDrawInTheChosenColourAndWidth(string tool)
        {
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source))
            {
                editor.Click(tool);
                editor.Width("10 px");
                if (tool == "Pen" || tool == "Highlighter") editor.Drag(new Point(50, 50), new Point(100, 100), new Point(150, 150), new Point(200, 100), new Point(250, 50));
                else editor.Drag(new Point(50, 100), new Point(150, 120), new Point(250, 150));
                using (Bitmap result = editor.Saved())
                {
                    Color white = Color.White;
                    if (tool == "Line" || tool == "Arrow")
                    {
                        // At x = 150 the line from (50, 100) to (250, 150) is at y = 125; rows 125
                        // and 128 lie inside the 10 px width, rows 133 and 117 outside it.
                        AssertPixel(Editor.Drawing, result, 150, 125); AssertPixel(Editor.Drawing, result, 150, 128);
                        AssertPixel(white, result, 150, 133); AssertPixel(white, result, 150, 117);
                        // The arrow head is four times the width: 40 px back from the tip, ±30°.
                        AssertPixel(tool == "Arrow" ? Editor.Drawing : white, result, 230, 136);
                    }
                    else if (tool == "Rectangle")
                    {
                        // The left edge at x = 50 covers about 45 to 55 at 10 px, so x = 54 is
                        // drawn and x = 60 is not; the top edge passes (150, 100), and the centre
                        // stays white because the rectangle is not filled.
                        AssertPixel(Editor.Drawing, result, 50, 125); AssertPixel(Editor.Drawing, result, 54, 125); AssertPixel(Editor.Drawing, result, 150, 100);
                        AssertPixel(white, result, 60, 125); AssertPixel(white, result, 150, 125);
                    }
                    else if (tool == "Ellipse")
                    {
                        // Left, top and bottom of the box lie on the outline, while (53, 103),
                        // just inside the box's corner, is outside the curve and stays white, as
                        // does the centre.
                        AssertPixel(Editor.Drawing, result, 50, 125); AssertPixel(Editor.Drawing, result, 150, 100); AssertPixel(Editor.Drawing, result, 150, 150);
                        AssertPixel(white, result, 53, 103); AssertPixel(white, result, 150, 125);
                    }
                    else if (tool == "Pen")
                    {
                        // (150, 146) is 4 px above the turning point, inside half the 10 px width;
                        // (150, 100) and (150, 160) lie clear of both legs.
                        AssertPixel(Editor.Drawing, result, 100, 100); AssertPixel(Editor.Drawing, result, 150, 146);
                        AssertPixel(white, result, 150, 100); AssertPixel(white, result, 150, 160);
                    }
                    else
                    {
                        // Highlighter strokes are 40 px wide and let the white show through.
                        Color blend = Color.FromArgb(255 - (255 - 231) * 92 / 255, 255 - (255 - 68) * 92 / 255, 255 - (255 - 79) * 92 / 255);
                        // The expected colour is the drawing colour over white at 92/255 opacity
                        // in integer steps: 255 − 24 × 92 / 255 = 247 for red, then 188 and 192.
                        // (150, 132) is about 12.7 px from each leg, inside the 20 px half width,
                        // and (150, 100) about 35 px, outside it.
                        AssertPixel(blend, result, 150, 150); AssertPixel(blend, result, 150, 132);
                        AssertPixel(white, result, 150, 100);
                    }
                    // The blue square must come through each tool unchanged.
                    AssertPixel(Color.Blue, result, 275, 25);
                }
            }
        }

        [Fact]
        public void TextAndStepsAreDrawnWhereClicked()
        {
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source))
            {
                editor.Click("Text");
                editor.Width("10 px");
                // The prompt opens centred on the editor; keys go to the window under the pointer.
                Rectangle bounds = editor.Form.Bounds;
                // The one-second sleep gives the prompt time to open before the pointer moves onto
                // it, and --delay 80 sends the four H's and Return 80 ms apart.
                editor.ClickAt(new Point(40, 40), string.Format("sleep 1 mousemove {0} {1} key --delay 80 H H H H Return", bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
                editor.Click("Step");
                editor.ClickAt(new Point(100, 150));
                editor.ClickAt(new Point(200, 150));
                // Two step clicks after a start at 1 leave 3 as the next number.
                Assert.Equal(3, editor.Canvas.NextStepNumber);
                using (Bitmap result = editor.Saved())
                {
                    int text = 0;
                    // The text is checked only by counting drawing-coloured pixels in the 160 × 60
                    // area right of and below the click, since the exact glyphs depend on the
                    // font.
                    for (int y = 40; y < 100; y++) for (int x = 40; x < 200; x++) if (Near(Editor.Drawing, result.GetPixel(x, y))) text++;
                    Assert.True(text > 100, text + " text pixels");
                    // Each step marker reaches 15 px above and below its click point, at (100,
                    // 135) and (200, 165), while (150, 150) between them stays white.
                    AssertPixel(Editor.Drawing, result, 100, 135); AssertPixel(Editor.Drawing, result, 200, 165);
                    AssertPixel(Color.White, result, 150, 150);
                }
            }
        }

        /// <summary>
        /// Counts pixels whose ARGB differs, only inside area when inside is true and only outside
        /// it otherwise; Rectangle.Empty contains no point, so with inside false the whole image is
        /// counted.
        /// </summary>
        private static int Changed(Bitmap before, Bitmap after, Rectangle area, bool inside)
        {
            int changed = 0;
            for (int y = 0; y < before.Height; y++)
                for (int x = 0; x < before.Width; x++)
                    if (area.Contains(x, y) == inside && before.GetPixel(x, y).ToArgb() != after.GetPixel(x, y).ToArgb()) changed++;
            return changed;
        }

        [Fact]
        public void CropAndPrivacyToolsChangeOnlyTheirArea()
        {
            using (Bitmap source = TestSupport.Pattern(300, 200))
            using (Editor editor = new Editor(source))
            {
                Bitmap before = editor.Saved();
                foreach (string tool in new[] { "Blur", "Pixelate", "Redact" })
                {
                    Rectangle area = tool == "Blur" ? new Rectangle(20, 20, 80, 60) : tool == "Pixelate" ? new Rectangle(120, 20, 80, 60) : new Rectangle(220, 20, 60, 60);
                    editor.Click(tool);
                    editor.Drag(area.Location, new Point(area.Right, area.Bottom));
                    Bitmap after = editor.Saved();
                    // Under Mono, libgdiplus's bilinear filter also touches the row and column
                    // just after a blurred area, so those are left out.
                    Assert.True(Changed(before, after, new Rectangle(area.X, area.Y, area.Width + 1, area.Height + 1), false) == 0, tool + " changed pixels outside its area");
                    // More than half the area must change: 80 × 60 / 2 = 2400 pixels for blur and
                    // pixelate, 1800 for redact, whose 60 × 60 box around (250, 50) must turn
                    // black.
                    Assert.True(Changed(before, after, area, true) > area.Width * area.Height / 2, tool);
                    if (tool == "Redact") Assert.Equal(Color.Black.ToArgb(), after.GetPixel(250, 50).ToArgb());
                    // Each tool is then judged against the image after the previous one, so
                    // earlier changes don't count against it.
                    before.Dispose(); before = after;
                }
                // Blur and pixelate need 2 px on a side, redact 1 px, crop 2 px.
                editor.Click("Blur"); editor.Drag(new Point(40, 120), new Point(41, 180));
                // The one-pixel-wide blur, the click with no drag and the 1 × 1 crop all fall
                // below those sizes and must leave the image as it was.
                editor.Click("Redact"); editor.ClickAt(new Point(60, 150));
                editor.Click("Crop"); editor.Drag(new Point(100, 120), new Point(101, 121));
                using (Bitmap unchanged = editor.Saved()) Assert.Equal(0, Changed(before, unchanged, Rectangle.Empty, false));
                // Cropping (50, 40) to (250, 140) gives 200 × 100, and old pixel (150, 130)
                // becomes (150 − 50, 130 − 40) = (100, 90).
                editor.Drag(new Point(50, 40), new Point(250, 140));
                using (Bitmap cropped = editor.Saved())
                {
                    Assert.Equal(new Size(200, 100), cropped.Size);
                    Assert.Equal(before.GetPixel(150, 130).ToArgb(), cropped.GetPixel(100, 90).ToArgb());
                }
                before.Dispose();
            }
        }

        [Fact]
        public void PickedColourDrawsAndMeasureShowsTheDistance()
        {
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source))
            {
                editor.Click("Color picker");
                // The picker reads the blue square and makes it the drawing colour, which the
                // following line then uses.
                editor.ClickAt(new Point(275, 25));
                Assert.Equal(Color.Blue.ToArgb(), editor.Item("Drawing color").BackColor.ToArgb());
                editor.Click("Line");
                editor.Drag(new Point(20, 100), new Point(200, 100));
                using (Bitmap result = editor.Saved()) AssertPixel(Color.Blue, result, 100, 100);
                editor.Click("Measure");
                // A drag from (0, 0) to (30, 40) spans √(30² + 40²) = 50 px, reported after the
                // image size.
                editor.Drag(new Point(0, 0), new Point(30, 40));
                // Any later pointer move shows the position in the status again.
                Assert.Contains("300 × 200   Measure: 50.0 px", editor.StatusTexts);
            }
        }

        [Fact]
        public void UndoAndRedoFollowTheHistory()
        {
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source))
            {
                byte[] original = File.ReadAllBytes(editor.File);
                editor.Click("Line");
                editor.Drag(new Point(20, 100), new Point(280, 100));
                // Undoing the only edit returns to the opened state, so Save writes the file back
                // byte for byte.
                TestSupport.Input("key ctrl+z");
                editor.Click("Save");
                Assert.Equal(original, File.ReadAllBytes(editor.File));
                TestSupport.Input("key ctrl+y");
                using (Bitmap redone = editor.Saved()) AssertPixel(Editor.Drawing, redone, 150, 100);
                TestSupport.Input("key ctrl+z");
                editor.Click("Rectangle");
                editor.Drag(new Point(20, 20), new Point(80, 60));
                // Drawing after an undo discards the redo step, so ctrl+y brings nothing back: the
                // line stays gone and only the rectangle's left edge shows at (20, 40).
                TestSupport.Input("key ctrl+y");
                using (Bitmap result = editor.Saved())
                {
                    AssertPixel(Color.White, result, 150, 100);
                    AssertPixel(Editor.Drawing, result, 20, 40);
                }
            }
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source))
            {
                // 31 steps, then 31 undos: only 30 snapshots are kept, so the first step stays.
                editor.Click("Step");
                // Step i goes to column i % 8 and row i / 8, 37 and 45 px apart, so the first step
                // sits at (20, 22) and the second at (57, 22); a marker reaching 14 px above its
                // centre shows at y = 8 only while that step exists.
                string input = "";
                for (int i = 0; i < 31; i++) input += "mousemove " + editor.Position(new Point(20 + 37 * (i % 8), 22 + 45 * (i / 8))) + " click 1 sleep 0.05 ";
                // --repeat 31 sends the 31 undos in the same call, after the last click.
                TestSupport.Input(input + "key --repeat 31 --delay 30 ctrl+z");
                using (Bitmap result = editor.Saved())
                {
                    AssertPixel(Editor.Drawing, result, 20, 8);
                    AssertPixel(Color.White, result, 57, 8);
                }
            }
        }

        [Fact]
        public void SaveWritesAnUneditedFileBackAndReencodesAnEditedOne()
        {
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source, ".jpg"))
            {
                byte[] original = File.ReadAllBytes(editor.File);
                // The canvas command focuses the canvas so ctrl+s reaches the editor; with no edit
                // the title shows just the file name and the JPEG is written back unchanged.
                editor.Click("Editing canvas");
                TestSupport.Input("mousemove " + editor.Position(new Point(150, 100)) + " key ctrl+s");
                Assert.Equal(Localizer.T("edit") + " — image.jpg", editor.Form.Text);
                Assert.Equal(original, File.ReadAllBytes(editor.File));
                // The click at (150, 100) changes the image, so ctrl+s must encode a new JPEG: the
                // bytes start with the FF D8 start-of-image marker but differ from the original.
                editor.ClickAt(new Point(150, 100), "key ctrl+s");
                byte[] edited = File.ReadAllBytes(editor.File);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, edited.Take(2));
                Assert.NotEqual(original, edited);
            }
        }

        [Fact]
        public void CopyPutsTheImageOnTheClipboard()
        {
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source))
            {
                // Putting text on the clipboard first makes sure any image found afterwards came
                // from ctrl+c.
                Clipboard.SetText("before");
                Assert.False(Clipboard.ContainsImage());
                editor.ClickAt(new Point(150, 100), "key ctrl+c");
                Assert.True(Clipboard.ContainsImage());
                Assert.Equal(Localizer.T("clipboard"), editor.Status);
            }
        }

        [Fact]
        public void ProjectBringsBackImageHistoryAndExportPath()
        {
            using (Bitmap source = White(300, 200))
            using (Editor editor = new Editor(source))
            {
                byte[] original = File.ReadAllBytes(editor.File);
                string folder = Path.GetDirectoryName(editor.File);
                string project = Path.Combine(folder, "work.uvcap");
                // The line stays while the rectangle is undone, so the project is saved holding a
                // redo step.
                editor.Click("Line"); editor.Drag(new Point(20, 100), new Point(280, 100));
                editor.Click("Rectangle"); editor.Drag(new Point(20, 20), new Point(80, 60));
                TestSupport.Input("key ctrl+z");
                // ctrl+alt+s saves a project and ctrl+shift+o opens one, each through a file
                // dialog.
                editor.FileDialog("ctrl+alt+s", project);
                Assert.Contains(Localizer.T("project_saved"), editor.StatusTexts);
                // The ellipse is drawn after the project was saved, so loading must drop it.
                editor.Click("Ellipse"); editor.Drag(new Point(100, 20), new Point(200, 80));
                editor.FileDialog("ctrl+shift+o", project);
                Assert.Contains(Localizer.T("project_loaded"), editor.StatusTexts);
                using (Bitmap loaded = editor.Saved())
                {
                    // After loading, the line is back, while the rectangle's left edge at (20, 40)
                    // and the ellipse's top at (150, 20) stay white.
                    AssertPixel(Editor.Drawing, loaded, 150, 100);
                    AssertPixel(Color.White, loaded, 20, 40); AssertPixel(Color.White, loaded, 150, 20);
                }
                // ctrl+y restoring the rectangle shows the redo history came back with the
                // project.
                TestSupport.Input("key ctrl+y");
                using (Bitmap redone = editor.Saved()) AssertPixel(Editor.Drawing, redone, 20, 40);
                // Two undos bring the edit depth to zero: Save encodes the loaded image again, which
                // gives the export file's own bytes.
                TestSupport.Input("key ctrl+z ctrl+z ctrl+s");
                Assert.Equal(original, File.ReadAllBytes(editor.File));
                string damaged = Path.Combine(folder, "damaged.uvcap");
                File.WriteAllText(damaged, "not a project");
                string title = editor.Form.Text;
                editor.StatusTexts.Clear();
                editor.FileDialog("ctrl+shift+o", damaged, "key Return sleep 0.5");
                // Opening text that is no project must leave the editor as it was: same title, no
                // loaded status and, on Save, the same bytes.
                Assert.Equal(title, editor.Form.Text);
                Assert.DoesNotContain(Localizer.T("project_loaded"), editor.StatusTexts);
                editor.Click("Save");
                Assert.Equal(original, File.ReadAllBytes(editor.File));
                // An unedited project made from another image saves its own image to its export path.
                string other = Path.Combine(folder, "other.png");
                string otherProject = Path.Combine(folder, "other.uvcap");
                using (Bitmap black = new Bitmap(300, 200))
                {
                    using (Graphics graphics = Graphics.FromImage(black)) graphics.Clear(Color.Black);
                    // The project is written directly with a black image and other.png as its
                    // export path, without going through the editor.
                    CaptureProject.Save(otherProject, black, new Bitmap[0], new Bitmap[0], 0, other);
                }
                editor.FileDialog("ctrl+shift+o", otherProject);
                // Saving straight after loading must write the project's black image to other.png
                // rather than to image.png.
                TestSupport.Input("key ctrl+s");
                using (Bitmap saved = new Bitmap(other)) AssertPixel(Color.Black, saved, 150, 100);
            }
        }
    }
}
