/*
 * Hosts an image editor window that keeps its own copy of a captured bitmap and changes it in
 * response to finished gestures reported by an EditorCanvas. Each committed edit first pushes a
 * full copy of the current bitmap onto a 30-deep undo stack, changes the image in place or swaps
 * in a new one, clears the redo stack and then hands the result back to the canvas with SetImage.
 * Toolbar buttons and the KeyDown handler call the same handlers for saving, project files,
 * copying, OCR text, automatic redaction and code scanning. An edit counter lets Save write the
 * file's original bytes back unchanged while no net edit exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WelsaTec.Capture
{
    public sealed class EditorForm : Form
    {
        /// <summary>
        /// The current bitmap, owned by this form: every path that replaces it disposes the old one
        /// first, and FormClosed disposes the last one.
        /// </summary>
        private Bitmap image;
        private readonly EditorCanvas canvas;
        /// <summary>
        /// Snapshots owned by the form, newest on top; they are disposed when trimmed, cleared or
        /// when the form closes.
        /// </summary>
        private readonly Stack<Bitmap> undo = new Stack<Bitmap>();
        private readonly Stack<Bitmap> redo = new Stack<Bitmap>();
        private readonly ToolStrip toolbar = new ToolStrip();
        private readonly ToolStripComboBox widthBox = new ToolStripComboBox();
        private readonly ToolStripComboBox zoomBox = new ToolStripComboBox();
        private readonly ToolStripButton colorButton = new ToolStripButton();
        private readonly ToolStripStatusLabel dimensions = new ToolStripStatusLabel();
        private EditTool tool;
        /// <summary>
        /// Default drawing colour; the colour button, PickColor and the colour picker tool keep
        /// this field and canvas.Color equal.
        /// </summary>
        private Color color = Color.FromArgb(231, 68, 79);
        /// <summary>
        /// Starts at 4 to match widthBox's initial index 1 in the widths table.
        /// </summary>
        private int lineWidth = 4;
        private float zoom = 1f;
        private string currentPath;
        private string currentProjectPath;
        /// <summary>
        /// The file's bytes as read at open time; null when there is no path, the file is missing,
        /// reading failed, or a project was loaded.
        /// </summary>
        private byte[] originalFileBytes;
        /// <summary>
        /// Net count of edits since the image was opened: edits and Redo add one, Undo subtracts
        /// one but never below zero.
        /// </summary>
        private int editDepth;

        public EditorForm(Bitmap source, string path)
        {
            // Copies the source, so the caller keeps ownership of its bitmap and may dispose it.
            image = new Bitmap(source);
            currentPath = path;
            // A failed read is ignored and leaves originalFileBytes null, so SaveCurrent then
            // re-encodes the image instead.
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) { try { originalFileBytes = File.ReadAllBytes(path); } catch { } }
            Text = Localizer.T("edit") + " — " + Localizer.T("app");
            AccessibleName = Text;
            AccessibleRole = AccessibleRole.Window;
            BackColor = SettingsStore.Current.DarkTheme || SystemInformation.HighContrast ? Color.FromArgb(30, 35, 45) : Color.White;
            ForeColor = SettingsStore.Current.DarkTheme || SystemInformation.HighContrast ? Color.FromArgb(240, 244, 250) : Color.FromArgb(31, 45, 72);
            Font = new Font("Segoe UI", 12);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(640, 480);
            Size = new Size(1180, 800);
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;

            canvas = new EditorCanvas(image) { Dock = DockStyle.Fill };
            canvas.EditCommitted += new EventHandler<CanvasEditEventArgs>(CommitEdit);
            // Shows the image size plus the pointer position the canvas reports, e.g. "800 × 600
            // X 12, Y 40".
            canvas.PointerChanged += delegate(object sender, PointEventArgs e) { dimensions.Text = string.Format("{0} × {1}   X {2}, Y {3}", image.Width, image.Height, e.Point.X, e.Point.Y); };
            BuildToolbar();
            StatusStrip status = new StatusStrip { Font = new Font("Segoe UI", 12), BackColor = BackColor, ForeColor = ForeColor };
            status.Items.Add(dimensions); dimensions.Text = string.Format("{0} × {1}", image.Width, image.Height);
            Controls.Add(canvas); Controls.Add(status); Controls.Add(toolbar); toolbar.Dock = DockStyle.Top;
            // Releases every snapshot on both stacks and the current image when the window closes.
            FormClosed += delegate { ClearStack(undo); ClearStack(redo); image.Dispose(); };
            // KeyPreview lets this handler see keys before the focused control; the toolbar
            // shortcuts are only shown in tooltips and are acted on here.
            KeyDown += new KeyEventHandler(EditorKeys);
            // Arrow is the starting tool, and this call also pushes the initial colour and width
            // to the canvas and checks the matching button.
            SelectTool(EditTool.Arrow);
        }

        private void BuildToolbar()
        {
            // Dark colours are used for the dark theme and also whenever Windows high contrast is
            // on.
            bool dark = SettingsStore.Current.DarkTheme || SystemInformation.HighContrast;
            toolbar.Font = new Font("Segoe UI", 12);
            toolbar.AutoSize = true; toolbar.GripStyle = ToolStripGripStyle.Hidden; toolbar.Padding = new Padding(8, 7, 8, 7); toolbar.ImageScalingSize = new Size(20, 20); toolbar.LayoutStyle = ToolStripLayoutStyle.Flow; toolbar.CanOverflow = false;
            toolbar.AccessibleName = Localizer.T("edit"); toolbar.BackColor = dark ? Color.FromArgb(30, 35, 45) : Color.White; toolbar.ForeColor = dark ? Color.FromArgb(240, 244, 250) : Color.FromArgb(31, 45, 72); toolbar.RenderMode = ToolStripRenderMode.System;
            AddCommand(Localizer.T("save"), "save", SaveCurrent, Keys.Control | Keys.S);
            AddCommand(Localizer.T("save_as"), "folder_add", SaveAs, Keys.Control | Keys.Shift | Keys.S);
            AddCommand(Localizer.T("open_project"), "folder_add", OpenProject, Keys.Control | Keys.Shift | Keys.O);
            AddCommand(Localizer.T("save_project"), "save", SaveProject, Keys.Control | Keys.Alt | Keys.S);
            AddCommand(Localizer.T("copy"), "copy", CopyImage, Keys.Control | Keys.C);
            AddCommand(Localizer.T("canvas"), "select_all_off", FocusCanvas, Keys.F6);
            AddCommand(Localizer.T("copy_text"), "text_t", CopyRecognizedText, Keys.Control | Keys.Shift | Keys.C);
            AddCommand(Localizer.T("auto_redact"), "square", AutoRedactSensitive, Keys.Control | Keys.Shift | Keys.R);
            AddCommand(Localizer.T("scan_codes"), "screenshot", ScanCodes, Keys.Control | Keys.Shift | Keys.B);
            toolbar.Items.Add(new ToolStripSeparator());
            AddCommand(Localizer.T("undo"), "arrow_undo", Undo, Keys.Control | Keys.Z);
            AddCommand(Localizer.T("redo"), "arrow_redo", Redo, Keys.Control | Keys.Y);
            toolbar.Items.Add(new ToolStripSeparator());
            AddTool(EditTool.Crop, "crop", "crop");
            AddTool(EditTool.Arrow, "arrow", "arrow_right");
            AddTool(EditTool.Line, "line", "line_horizontal_1");
            AddTool(EditTool.Rectangle, "rectangle", "square");
            AddTool(EditTool.Ellipse, "ellipse", "circle");
            AddTool(EditTool.Pen, "pen", "pen");
            AddTool(EditTool.Highlight, "highlight", "highlight");
            AddTool(EditTool.Text, "text", "text_t");
            AddTool(EditTool.Step, "step", "number_symbol");
            AddTool(EditTool.Blur, "blur", "blur");
            AddTool(EditTool.Pixelate, "pixelate", "screenshot");
            AddTool(EditTool.Redact, "redact", "square");
            AddTool(EditTool.ColorPicker, "picker", "color");
            AddTool(EditTool.Measure, "measure", "line_horizontal_1");
            toolbar.Items.Add(new ToolStripSeparator());
            colorButton.Text = Localizer.T("color"); colorButton.AccessibleName = Localizer.T("drawing_color");
            colorButton.AccessibleRole = AccessibleRole.PushButton;
            colorButton.BackColor = color; colorButton.DisplayStyle = ToolStripItemDisplayStyle.Text; colorButton.Click += new EventHandler(PickColor); toolbar.Items.Add(colorButton);
            widthBox.AccessibleName = Localizer.T("line_width"); widthBox.AccessibleRole = AccessibleRole.ComboBox; widthBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Selecting index 1 here happens before the handler is attached, so no event fires for
            // the initial "4 px".
            widthBox.Items.AddRange(new object[] { "2 px", "4 px", "6 px", "10 px", "16 px" }); widthBox.SelectedIndex = 1;
            // The index maps through the same order as the list items, e.g. index 3 ("10 px")
            // gives a width of 10.
            widthBox.SelectedIndexChanged += delegate { int[] widths = new int[] { 2, 4, 6, 10, 16 }; lineWidth = widths[widthBox.SelectedIndex]; canvas.LineWidth = lineWidth; }; toolbar.Items.Add(widthBox);
            zoomBox.AccessibleName = Localizer.T("zoom"); zoomBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 is the localized "Fit" entry, which ZoomChanged turns into a zoom of 0.
            zoomBox.Items.AddRange(new object[] { Localizer.T("fit"), "50%", "75%", "100%", "125%", "150%", "200%", "300%" }); zoomBox.SelectedIndex = 0;
            zoomBox.SelectedIndexChanged += ZoomChanged; toolbar.Items.Add(zoomBox);
        }

        /// <summary>
        /// The shortcut only feeds the tooltip text such as "Save (Ctrl+S)"; EditorKeys does the
        /// actual key handling.
        /// </summary>
        private void AddCommand(string text, string icon, EventHandler handler, Keys shortcut)
        {
            // LoadPng may return null, in which case the button shows only its text.
            ToolStripButton button = new ToolStripButton(text, LoadPng(icon));
            button.AccessibleName = text; button.AccessibleRole = AccessibleRole.PushButton;
            button.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText; button.Click += handler;
            button.ToolTipText = text + " (" + new KeysConverter().ConvertToString(shortcut) + ")"; toolbar.Items.Add(button);
        }

        private void AddTool(EditTool value, string key, string icon)
        {
            ToolStripButton button = new ToolStripButton(Localizer.T(key), LoadPng(icon));
            // The Tag holds the tool value so SelectTool can find and check tool buttons while
            // command buttons, which have no Tag, are skipped.
            button.Tag = value; button.AccessibleName = Localizer.T(key); button.AccessibleRole = AccessibleRole.PushButton;
            button.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText; button.CheckOnClick = true;
            // CheckOnClick toggles the button, but SelectTool then sets every tool button's check
            // state again so exactly the clicked tool stays checked.
            button.Click += delegate { SelectTool((EditTool)button.Tag); }; toolbar.Items.Add(button);
        }

        private void SelectTool(EditTool value)
        {
            tool = value; canvas.Tool = value; canvas.Color = color; canvas.LineWidth = lineWidth;
            foreach (ToolStripItem item in toolbar.Items) { ToolStripButton button = item as ToolStripButton; if (button != null && button.Tag is EditTool) button.Checked = (EditTool)button.Tag == value; }
        }

        /// <summary>
        /// Receives each finished canvas gesture and turns it into a change to the image, except
        /// the picker and measure tools, which change no pixels and so push no undo snapshot.
        /// </summary>
        private void CommitEdit(object sender, CanvasEditEventArgs e)
        {
            if (e.Tool == EditTool.ColorPicker)
            {
                // Clamps the point into the image, e.g. X = -3 becomes 0 and X = width + 5 becomes
                // width - 1, so GetPixel never gets an out-of-range coordinate.
                color = image.GetPixel(Math.Max(0, Math.Min(image.Width - 1, e.Start.X)), Math.Max(0, Math.Min(image.Height - 1, e.Start.Y)));
                colorButton.BackColor = color; canvas.Color = color; return;
            }
            if (e.Tool == EditTool.Measure)
            {
                // Straight-line Euclidean distance in image pixels, e.g. from (0,0) to (3,4) gives
                // 5.0.
                double distance = Math.Sqrt(Math.Pow(e.End.X - e.Start.X, 2) + Math.Pow(e.End.Y - e.Start.Y, 2));
                dimensions.Text = string.Format("{0} × {1}   {2}: {3:0.0} px", image.Width, image.Height, Localizer.T("measure"), distance); return;
            }
            // The snapshot is taken before any change so that Undo, and the catch below, can
            // restore the image as it was.
            PushUndo();
            try
            {
                if (e.Tool == EditTool.Crop) Crop(e.Area);
                else if (e.Tool == EditTool.Blur) ApplyPrivacy(e.Area, true);
                else if (e.Tool == EditTool.Pixelate) ApplyPrivacy(e.Area, false);
                else if (e.Tool == EditTool.Redact) Redact(image, e.Area);
                else DrawEdit(e);
                editDepth++;
                // A new edit makes the redo history unreachable, so its bitmaps are disposed.
                ClearStack(redo);
                // Crop may have replaced the image with a new bitmap, so the canvas is always
                // given the current one and the size label is refreshed.
                canvas.SetImage(image); dimensions.Text = string.Format("{0} × {1}", image.Width, image.Height);
            }
            catch { if (undo.Count > 0) { image.Dispose(); image = undo.Pop(); canvas.SetImage(image); } throw; }
        }

        /// <summary>
        /// Draws vector edits directly onto the current image with antialiasing; the stroke tools
        /// use one round-capped pen, while text and step markers use their own brushes and fonts.
        /// </summary>
        private void DrawEdit(CanvasEditEventArgs e)
        {
            using (Graphics g = Graphics.FromImage(image))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Highlight uses alpha 92 of 255, so the marker lets the image show through.
                Color drawing = e.Tool == EditTool.Highlight ? Color.FromArgb(92, color) : color;
                // Highlight widens the stroke to four times the line width but at least 12, e.g. 4
                // px gives 16 and 2 px gives 12.
                using (Pen pen = new Pen(drawing, e.Tool == EditTool.Highlight ? Math.Max(12, lineWidth * 4) : lineWidth))
                {
                    pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round; pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    if (e.Tool == EditTool.Line) g.DrawLine(pen, e.Start, e.End);
                    else if (e.Tool == EditTool.Arrow) DrawArrow(g, pen, e.Start, e.End);
                    else if (e.Tool == EditTool.Rectangle) g.DrawRectangle(pen, Normalize(e.Start, e.End));
                    else if (e.Tool == EditTool.Ellipse) g.DrawEllipse(pen, Normalize(e.Start, e.End));
                    else if (e.Tool == EditTool.Pen || e.Tool == EditTool.Highlight) { if (e.Points.Count > 1) g.DrawLines(pen, e.Points.ToArray()); }
                }
                if (e.Tool == EditTool.Text)
                {
                    // The text is asked for after the undo snapshot was pushed; a cancelled or
                    // empty entry draws nothing.
                    string text = PromptText();
                    // Font size in pixels is four times the line width but at least 14, e.g. 4 px
                    // gives 16 and 2 px gives 14.
                    if (!string.IsNullOrEmpty(text)) using (SolidBrush brush = new SolidBrush(color)) using (Font font = new Font("Segoe UI", Math.Max(14, lineWidth * 4), FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString(text, font, brush, e.Start);
                }
                else if (e.Tool == EditTool.Step)
                {
                    // Takes the canvas counter and advances it, so successive step markers are
                    // numbered 1, 2, 3 and so on.
                    int step = canvas.NextStepNumber++;
                    // A 36 px circle centred on the click point, i.e. 18 px in each direction.
                    Rectangle circle = new Rectangle(e.Start.X - 18, e.Start.Y - 18, 36, 36);
                    using (SolidBrush fill = new SolidBrush(color)) g.FillEllipse(fill, circle);
                    using (Font font = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel)) using (SolidBrush brush = new SolidBrush(Color.White))
                    { string s = step.ToString(); SizeF size = g.MeasureString(s, font); g.DrawString(s, font, brush, e.Start.X - size.Width / 2, e.Start.Y - size.Height / 2); }
                }
            }
        }

        private void Crop(Rectangle r)
        {
            // The selection is clipped to the image first; a result narrower or lower than 2 px
            // leaves the image as it is.
            r = Rectangle.Intersect(r, new Rectangle(Point.Empty, image.Size)); if (r.Width < 2 || r.Height < 2) return;
            Bitmap cropped = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(cropped)) g.DrawImage(image, new Rectangle(Point.Empty, cropped.Size), r, GraphicsUnit.Pixel);
            // The old bitmap is disposed and replaced, so CommitEdit has to hand the new one to
            // the canvas afterwards.
            image.Dispose(); image = cropped;
        }

        private void ApplyPrivacy(Rectangle r, bool blur)
        {
            // Clips to the image and ignores areas under 2 px in either direction, which also
            // keeps Pixelate inside the bitmap.
            r = Rectangle.Intersect(r, new Rectangle(Point.Empty, image.Size)); if (r.Width < 2 || r.Height < 2) return;
            if (!blur) { Pixelate(image, r, 12); return; }
            // Blurs by shrinking the area to one fourteenth, e.g. 280 × 140 to 20 × 10, with a
            // floor of 1 px, and then stretching it back with bilinear filtering.
            using (Bitmap temp = new Bitmap(Math.Max(1, r.Width / 14), Math.Max(1, r.Height / 14)))
            {
                using (Graphics small = Graphics.FromImage(temp)) { small.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; small.DrawImage(image, new Rectangle(Point.Empty, temp.Size), r, GraphicsUnit.Pixel); }
                using (Graphics g = Graphics.FromImage(image)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; g.DrawImage(temp, r); }
            }
        }

        /// <summary>
        /// Replaces each block-sized tile of the area with the average colour of a few sampled
        /// pixels; it does no clipping of its own, so area must lie inside the bitmap.
        /// </summary>
        public static void Pixelate(Bitmap bitmap, Rectangle area, int block)
        {
            for (int y = area.Top; y < area.Bottom; y += block)
                for (int x = area.Left; x < area.Right; x += block)
                {
                    // Tiles at the right and bottom edges are cut to what is left of the area,
                    // e.g. 5 px when 5 px remain.
                    int width = Math.Min(block, area.Right - x), height = Math.Min(block, area.Bottom - y);
                    long a = 0, r = 0, g = 0, b = 0, n = 0;
                    // Samples about every third pixel of the tile, e.g. a step of 4 in a 12 px
                    // tile gives 3 × 3 = 9 samples; tiles under 3 px sample every pixel, and n is
                    // at least 1 because the tile is never empty.
                    for (int yy = y; yy < y + height; yy += Math.Max(1, height / 3))
                        for (int xx = x; xx < x + width; xx += Math.Max(1, width / 3)) { Color c = bitmap.GetPixel(xx, yy); a += c.A; r += c.R; g += c.G; b += c.B; n++; }
                    // A new Graphics is created per tile; a tile is read before it is filled, so
                    // later tiles still average original pixels.
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(a / n), (int)(r / n), (int)(g / n), (int)(b / n)))) graphics.FillRectangle(brush, x, y, width, height);
                }
        }

        /// <summary>
        /// Fills the area with solid black after clipping it to the bitmap; an area entirely
        /// outside does nothing.
        /// </summary>
        public static void Redact(Bitmap bitmap, Rectangle area)
        {
            area = Rectangle.Intersect(area, new Rectangle(Point.Empty, bitmap.Size));
            if (area.Width < 1 || area.Height < 1) return;
            using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.FillRectangle(Brushes.Black, area);
        }

        private static void DrawArrow(Graphics g, Pen p, Point a, Point b)
        {
            g.DrawLine(p, a, b);
            // The arrowhead length is four times the pen width but at least 12, e.g. a 4 px pen
            // gives 16.
            double angle = Math.Atan2(b.Y - a.Y, b.X - a.X), size = Math.Max(12, p.Width * 4);
            // The two head corners lie size pixels back from the tip, turned 30 degrees (π/6) to
            // either side of the line's direction.
            Point l = new Point((int)(b.X - size * Math.Cos(angle - Math.PI / 6)), (int)(b.Y - size * Math.Sin(angle - Math.PI / 6)));
            Point r = new Point((int)(b.X - size * Math.Cos(angle + Math.PI / 6)), (int)(b.Y - size * Math.Sin(angle + Math.PI / 6)));
            using (SolidBrush brush = new SolidBrush(p.Color)) g.FillPolygon(brush, new[] { b, l, r });
        }

        /// <summary>
        /// Shows a modal multiline text dialog and returns the typed text on OK or null on Cancel
        /// or close; Enter and Escape map to OK and Cancel through AcceptButton and CancelButton.
        /// </summary>
        private string PromptText()
        {
            using (Form form = new Form { Text = Localizer.T("text"), Font = this.Font, StartPosition = FormStartPosition.CenterParent, Width = 520, Height = 180, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog })
            using (TextBox box = new TextBox { Multiline = true, Dock = DockStyle.Fill, AccessibleName = Localizer.T("text") })
            using (FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft })
            using (Button ok = new Button { Text = Localizer.T("ok"), DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(90, 40) })
            using (Button cancel = new Button { Text = Localizer.T("cancel"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(90, 40) })
            { buttons.Controls.Add(ok); buttons.Controls.Add(cancel); form.Controls.Add(box); form.Controls.Add(buttons); form.AcceptButton = ok; form.CancelButton = cancel; return form.ShowDialog(this) == DialogResult.OK ? box.Text : null; }
        }

        /// <summary>
        /// Keeps at most 30 snapshots: ToArray lists newest first, so the newest 30 are pushed back
        /// oldest-first to keep the newest on top, and the rest are disposed, e.g. with 31 only the
        /// oldest is dropped.
        /// </summary>
        private void PushUndo() { undo.Push(new Bitmap(image)); while (undo.Count > 30) { Bitmap[] items = undo.ToArray(); undo.Clear(); for (int i = Math.Min(29, items.Length - 1); i >= 0; i--) undo.Push(items[i]); for (int i = 30; i < items.Length; i++) items[i].Dispose(); } }
        /// <summary>
        /// Moves the current image onto redo as a copy, then makes the top undo snapshot current.
        /// </summary>
        private void Undo(object sender, EventArgs e) { if (undo.Count == 0) return; redo.Push(new Bitmap(image)); image.Dispose(); image = undo.Pop(); if (editDepth > 0) editDepth--; canvas.SetImage(image); }
        /// <summary>
        /// The mirror of Undo: the current image goes onto undo as a copy and the top redo snapshot
        /// becomes current.
        /// </summary>
        private void Redo(object sender, EventArgs e) { if (redo.Count == 0) return; undo.Push(new Bitmap(image)); image.Dispose(); image = redo.Pop(); editDepth++; canvas.SetImage(image); }
        private static void ClearStack(Stack<Bitmap> stack) { while (stack.Count > 0) stack.Pop().Dispose(); }
        /// <summary>
        /// Without a path this falls through to Save As; with no net edits and the original bytes
        /// known it writes those bytes back instead of re-encoding the image.
        /// </summary>
        private void SaveCurrent(object sender, EventArgs e) { if (string.IsNullOrEmpty(currentPath)) { SaveAs(sender, e); return; } if (editDepth == 0 && originalFileBytes != null) AtomicFile.Replace(currentPath, delegate(Stream stream) { stream.Write(originalFileBytes, 0, originalFileBytes.Length); }); else ImageFiles.Save(image, currentPath); Text = Localizer.T("edit") + " — " + Path.GetFileName(currentPath); }
        private void SaveAs(object sender, EventArgs e)
        {
            using (SaveFileDialog save = new SaveFileDialog { Title = Localizer.T("save_as"), Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp|GIF (*.gif)|*.gif|TIFF (*.tiff)|*.tiff", FileName = string.IsNullOrEmpty(currentPath) ? Path.GetFileName(ImageFiles.SuggestPath()) : Path.GetFileName(currentPath), InitialDirectory = SettingsStore.Current.OutputFolder })
            { if (save.ShowDialog(this) == DialogResult.OK) { ImageFiles.Save(image, save.FileName); currentPath = save.FileName; Text = Localizer.T("edit") + " — " + Path.GetFileName(currentPath); } }
        }
        /// <summary>
        /// Writes the image, both history stacks, the edit count and the export path into a project
        /// file, asking for a file name only on the first project save.
        /// </summary>
        private void SaveProject(object sender, EventArgs e)
        {
            string path = currentProjectPath;
            if (string.IsNullOrEmpty(path))
                using (SaveFileDialog save = new SaveFileDialog { Title = Localizer.T("save_project"), Filter = "WelsaTec Capture project (*.uvcap)|*.uvcap", DefaultExt = "uvcap", AddExtension = true, InitialDirectory = SettingsStore.Current.OutputFolder, FileName = "Capture project.uvcap" })
                {
                    if (save.ShowDialog(this) != DialogResult.OK) return;
                    path = save.FileName;
                }
            try
            {
                // Both stacks are passed newest first, the order OpenProject expects when it
                // pushes them back.
                CaptureProject.Save(path, image, undo.ToArray(), redo.ToArray(), editDepth, currentPath);
                // The project path is only kept after a successful save, so a failed first save
                // asks for a file name again next time.
                currentProjectPath = path;
                dimensions.Text = Localizer.T("project_saved");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localizer.T("save_project"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        private void OpenProject(object sender, EventArgs e)
        {
            using (OpenFileDialog open = new OpenFileDialog { Title = Localizer.T("open_project"), Filter = "WelsaTec Capture project (*.uvcap)|*.uvcap", InitialDirectory = SettingsStore.Current.OutputFolder })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                CaptureProjectData data = null;
                try
                {
                    data = CaptureProject.Load(open.FileName);
                    // Only after the project loaded is the current state released; a failed load
                    // leaves the editor as it was.
                    ClearStack(undo); ClearStack(redo); image.Dispose();
                    // Ownership of the image moves to the form, and data no longer refers to it
                    // when CaptureProject.Dispose runs in finally.
                    image = data.Image; data.Image = null;
                    // Pushing from the end means data.Undo[0], the newest snapshot as saved, ends
                    // up on top.
                    for (int i = data.Undo.Count - 1; i >= 0; i--) undo.Push(data.Undo[i]);
                    // The cleared lists leave the snapshots, now owned by the stacks, out of reach
                    // of CaptureProject.Dispose.
                    data.Undo.Clear();
                    for (int i = data.Redo.Count - 1; i >= 0; i--) redo.Push(data.Redo[i]);
                    data.Redo.Clear();
                    // Original bytes are dropped because they belonged to an earlier file, so
                    // saves after loading a project always re-encode.
                    editDepth = data.EditDepth; currentPath = data.ExportPath; currentProjectPath = open.FileName; originalFileBytes = null;
                    canvas.SetImage(image); dimensions.Text = Localizer.T("project_loaded");
                    Text = Localizer.T("edit") + " — " + Path.GetFileName(open.FileName);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Localizer.T("open_project"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { CaptureProject.Dispose(data); }
            }
        }
        private void CopyImage(object sender, EventArgs e) { Clipboard.SetImage(image); dimensions.Text = Localizer.T("clipboard"); }
        private void CopyRecognizedText(object sender, EventArgs e)
        {
            try
            {
                UseWaitCursor = true;
                // Recognition runs on the UI thread with the wait cursor shown until it returns or
                // fails.
                CaptureOcrResult result = CaptureOcr.Recognize(image, SettingsStore.Current.Language);
                // A null recognized text is copied as an empty string; the status shows how many
                // words were found.
                Clipboard.SetText(result.Text ?? ""); dimensions.Text = string.Format(Localizer.T("text_copied"), result.Words.Count);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localizer.T("copy_text"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { UseWaitCursor = false; }
        }
        private void AutoRedactSensitive(object sender, EventArgs e)
        {
            try
            {
                UseWaitCursor = true;
                CaptureOcrResult result = CaptureOcr.Recognize(image, SettingsStore.Current.Language);
                List<Rectangle> regions = CaptureOcr.SensitiveRegions(result, image.Size);
                // The wait cursor is turned off before any message box so the dialogs do not show
                // a busy pointer.
                UseWaitCursor = false;
                if (regions.Count == 0) { MessageBox.Show(this, Localizer.T("no_sensitive"), Localizer.T("auto_redact"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The No button is the default, so pressing Enter does not redact.
                if (MessageBox.Show(this, string.Format(Localizer.T("redact_confirm"), regions.Count), Localizer.T("auto_redact"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // One snapshot covers every region, so a single Undo restores all of them
                // together.
                PushUndo();
                foreach (Rectangle region in regions) Redact(image, region);
                editDepth++;
                ClearStack(redo);
                canvas.SetImage(image);
                dimensions.Text = string.Format(Localizer.T("redacted_count"), regions.Count);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localizer.T("auto_redact"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { UseWaitCursor = false; }
        }
        private void ScanCodes(object sender, EventArgs e)
        {
            try
            {
                List<ScannedCode> codes = BarcodeScanner.Scan(image);
                if (codes.Count == 0) { MessageBox.Show(this, Localizer.T("no_codes"), Localizer.T("scan_codes"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Puts each code on its own line as its format, a tab and its decoded text.
                string text = string.Join(Environment.NewLine, codes.ConvertAll(delegate(ScannedCode x) { return x.Format + "\t" + x.Text; }).ToArray());
                Clipboard.SetText(text);
                MessageBox.Show(this, string.Format(Localizer.T("codes_copied"), codes.Count), Localizer.T("scan_codes"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localizer.T("scan_codes"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        private void FocusCanvas(object sender, EventArgs e) { canvas.Focus(); dimensions.Text = Localizer.T("select_hint"); }
        private void PickColor(object sender, EventArgs e) { using (ColorDialog dialog = new ColorDialog { Color = color, FullOpen = true }) if (dialog.ShowDialog(this) == DialogResult.OK) { color = dialog.Color; colorButton.BackColor = color; canvas.Color = color; } }
        /// <summary>
        /// "Fit" becomes a zoom of 0, and percentages are divided by 100, e.g. "150%" gives 1.5.
        /// </summary>
        private void ZoomChanged(object sender, EventArgs e) { string value = zoomBox.SelectedItem == null ? Localizer.T("fit") : zoomBox.SelectedItem.ToString(); zoom = value == Localizer.T("fit") ? 0 : int.Parse(value.TrimEnd('%')) / 100f; canvas.Zoom = zoom; }
        private void EditorKeys(object sender, KeyEventArgs e)
        {
            // The Shift and Alt combinations are tested before the plain Ctrl ones, because a
            // Ctrl+C or Ctrl+S test would otherwise also match Ctrl+Shift+C or Ctrl+Alt+S.
            if (e.Control && e.Shift && e.KeyCode == Keys.O) { OpenProject(sender, e); e.Handled = true; return; }
            if (e.Control && e.Alt && e.KeyCode == Keys.S) { SaveProject(sender, e); e.Handled = true; return; }
            if (e.Control && e.Shift && e.KeyCode == Keys.B) { ScanCodes(sender, e); e.Handled = true; return; }
            if (e.Control && e.Shift && e.KeyCode == Keys.C) { CopyRecognizedText(sender, e); e.Handled = true; return; }
            if (e.Control && e.Shift && e.KeyCode == Keys.R) { AutoRedactSensitive(sender, e); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.C) { CopyImage(sender, e); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.S) { if (e.Shift) SaveAs(sender, e); else SaveCurrent(sender, e); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.Z) { Undo(sender, e); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.Y) { Redo(sender, e); e.Handled = true; return; }
            if (e.KeyCode == Keys.F6) { FocusCanvas(sender, e); e.Handled = true; return; }
            // Escape tells the canvas to drop the gesture in progress and is not marked handled.
            if (e.KeyCode == Keys.Escape) canvas.CancelCurrent();
        }
        /// <summary>
        /// Icons come from assets/icons/dark or light beside the executable, named like
        /// "save-20.png"; a missing file or load error gives null.
        /// </summary>
        private Image LoadPng(string name) { try { string theme = SettingsStore.Current.DarkTheme || SystemInformation.HighContrast ? "dark" : "light"; string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "icons", theme, name + "-20.png"); return File.Exists(path) ? Image.FromFile(path) : null; } catch { return null; } }
        /// <summary>
        /// Turns two corners in any order into a top-left based rectangle, e.g. (10,20) and (4,5)
        /// give left 4, top 5, right 10, bottom 20.
        /// </summary>
        private static Rectangle Normalize(Point a, Point b) { return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }
    }
}
