/*
 * Shows a borderless topmost form over CaptureEngine.VirtualBounds, painted with the bitmap
 * CaptureEngine.Capture returns for those bounds, and lets the user pick a rectangle in one of
 * three CaptureMode behaviours. In Window mode, a click takes the rectangle CaptureEngine.WindowAt
 * gives for the pointer. In FixedRegion mode, a box of the given size follows the pointer.
 * Otherwise the user drags a rectangle. Mouse and arrow-key handlers update start, current and
 * dragging, SelectionClient turns that state into a client rectangle, and OnPaint redraws from it.
 * Complete stores the screen rectangle in SelectedBounds and closes with OK, while Escape closes
 * with Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelsaTec.Capture
{
    public sealed class CaptureOverlay : Form
    {
        private readonly CaptureMode mode;
        private readonly Bitmap backdrop;
        private Point start;
        private Point current;
        private bool dragging;
        private Rectangle hoverWindow;
        private readonly int fixedWidth;
        private readonly int fixedHeight;

        public Rectangle SelectedBounds { get; private set; }

        public CaptureOverlay(CaptureMode mode, int fixedWidth, int fixedHeight)
        {
            this.mode = mode;
            this.fixedWidth = fixedWidth;
            this.fixedHeight = fixedHeight;
            Rectangle virtualBounds = CaptureEngine.VirtualBounds;
            StartPosition = FormStartPosition.Manual;
            // The form spans exactly these bounds with no border, so client coordinates line up
            // with backdrop pixels, which painting and the magnifier rely on.
            Bounds = virtualBounds;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            AccessibleName = Localizer.T("select_hint");
            backdrop = CaptureEngine.Capture(virtualBounds, false);
            MouseDown += Down;
            MouseMove += PointerMove;
            MouseUp += Up;
            KeyDown += KeysDown;
        }

        protected override void Dispose(bool disposing)
        {
            // The form owns the backdrop bitmap and releases it only on an explicit dispose.
            if (disposing) backdrop.Dispose();
            base.Dispose(disposing);
        }

        private void Down(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // In Window mode a click completes at once and dragging stays false, so the following
            // MouseUp is ignored.
            if (mode == CaptureMode.Window)
            {
                Rectangle window = CaptureEngine.WindowAt(PointToScreen(e.Location), Handle);
                if (!window.IsEmpty) Complete(window);
                return;
            }
            start = current = e.Location;
            dragging = true;
            Invalidate();
        }

        private void PointerMove(object sender, MouseEventArgs e)
        {
            current = e.Location;
            if (mode == CaptureMode.Window) hoverWindow = CaptureEngine.WindowAt(PointToScreen(e.Location), Handle);
            // Any movement marks the fixed box as active, so releasing the left button accepts the
            // box centred on the pointer.
            if (mode == CaptureMode.FixedRegion) dragging = true;
            Invalidate();
        }

        private void Up(object sender, MouseEventArgs e)
        {
            if (!dragging || e.Button != MouseButtons.Left) return;
            current = e.Location;
            Rectangle rectangle = SelectionClient();
            // Selections under 2 px in either direction are discarded and the state is cleared.
            if (rectangle.Width >= 2 && rectangle.Height >= 2)
            {
                Complete(RectangleToScreen(rectangle));
            }
            else
            {
                dragging = false;
                Invalidate();
            }
        }

        private void Complete(Rectangle screenBounds)
        {
            // Clipping to the virtual screen trims a rectangle that extends past the screens.
            SelectedBounds = Rectangle.Intersect(screenBounds, CaptureEngine.VirtualBounds);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void KeysDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                Rectangle selection = SelectionClient();
                if (!selection.IsEmpty) Complete(RectangleToScreen(selection));
                e.Handled = true;
                return;
            }

            // Arrows step 1 px, or 10 px with Shift. Other keys return without being marked
            // handled.
            int dx = 0, dy = 0, step = e.Shift ? 10 : 1;
            if (e.KeyCode == Keys.Left) dx = -step;
            else if (e.KeyCode == Keys.Right) dx = step;
            else if (e.KeyCode == Keys.Up) dy = -step;
            else if (e.KeyCode == Keys.Down) dy = step;
            else return;

            if (mode == CaptureMode.Window)
            {
                Point point = Cursor.Position;
                // In Window mode the arrows move the real cursor and re-pick the rectangle beneath
                // it.
                NativeMethods.SetCursorPos(point.X + dx, point.Y + dy);
                current = PointToClient(Cursor.Position);
                hoverWindow = CaptureEngine.WindowAt(Cursor.Position, Handle);
            }
            else if (mode == CaptureMode.FixedRegion)
            {
                current.Offset(dx, dy);
                dragging = true;
            }
            else
            {
                if (!dragging)
                {
                    Point pointer = PointToClient(Cursor.Position);
                    // A keyboard selection with no drag in progress starts as a 320 × 200 box with
                    // its top-left 160 px left of and 100 px above the pointer, clamped to the
                    // form. A pointer at 50,40 gives 0,0 to 320,200.
                    start = new Point(Math.Max(0, pointer.X - 160), Math.Max(0, pointer.Y - 100));
                    current = new Point(Math.Min(Width - 1, start.X + 320), Math.Min(Height - 1, start.Y + 200));
                    dragging = true;
                }
                // With Ctrl both corners move, so the whole box slides. Otherwise only the current
                // corner moves, resizing the box. Both corners are then clamped to the client
                // area.
                if (e.Control)
                {
                    start.Offset(dx, dy);
                    current.Offset(dx, dy);
                }
                else current.Offset(dx, dy);
                start.X = Math.Max(0, Math.Min(Width - 1, start.X));
                start.Y = Math.Max(0, Math.Min(Height - 1, start.Y));
                current.X = Math.Max(0, Math.Min(Width - 1, current.X));
                current.Y = Math.Max(0, Math.Min(Height - 1, current.Y));
            }
            Invalidate();
            e.Handled = true;
        }

        private Rectangle SelectionClient()
        {
            if (mode == CaptureMode.Window)
            {
                return hoverWindow.IsEmpty ? Rectangle.Empty : RectangleToClient(hoverWindow);
            }
            if (mode == CaptureMode.FixedRegion)
            {
                // The box is capped at the form size, centred on the pointer and kept inside the
                // form. On a 1920-wide form, an 800-wide box at X 100 starts at 0, and at X 1800
                // it starts at 1120.
                int width = Math.Min(fixedWidth, Width), height = Math.Min(fixedHeight, Height);
                return new Rectangle(
                    Math.Max(0, Math.Min(Width - width, current.X - width / 2)),
                    Math.Max(0, Math.Min(Height - height, current.Y - height / 2)),
                    width, height);
            }
            // Orders the corners so that dragging up or left still gives a positive size.
            return !dragging ? Rectangle.Empty : Rectangle.FromLTRB(
                Math.Min(start.X, current.X), Math.Min(start.Y, current.Y),
                Math.Max(start.X, current.X), Math.Max(start.Y, current.Y));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawImageUnscaled(backdrop, 0, 0);
            Rectangle selection = SelectionClient();
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(145, 12, 20, 34)))
            {
                Region outside = new Region(ClientRectangle);
                if (!selection.IsEmpty) outside.Exclude(selection);
                e.Graphics.FillRegion(dim, outside);
                outside.Dispose();
            }
            if (!selection.IsEmpty)
            {
                using (Pen pen = new Pen(Color.FromArgb(74, 144, 226), 2))
                {
                    pen.DashStyle = DashStyle.Solid;
                    e.Graphics.DrawRectangle(pen, selection);
                }
                string dimensions = string.Format("{0} × {1}", selection.Width, selection.Height);
                SizeF size = e.Graphics.MeasureString(dimensions, Font);
                // The size badge goes above the selection but never higher than Y 4, so near the
                // top edge it overlaps the selection.
                RectangleF badge = new RectangleF(selection.X, Math.Max(4, selection.Y - size.Height - 12), size.Width + 16, size.Height + 8);
                using (SolidBrush back = new SolidBrush(Color.FromArgb(235, 25, 35, 55))) e.Graphics.FillRectangle(back, badge);
                using (SolidBrush text = new SolidBrush(Color.White)) e.Graphics.DrawString(dimensions, Font, text, badge.X + 8, badge.Y + 4);
            }
            DrawMagnifier(e.Graphics, current);
            string hint = Localizer.T("select_hint");
            using (Font f = new Font("Segoe UI", 13, FontStyle.Bold))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(225, 22, 31, 48)))
            using (SolidBrush text = new SolidBrush(Color.White))
            {
                SizeF size = e.Graphics.MeasureString(hint, f);
                e.Graphics.FillRectangle(back, 16, 14, size.Width + 22, size.Height + 14);
                e.Graphics.DrawString(hint, f, text, 27, 21);
            }
        }

        private void DrawMagnifier(Graphics g, Point p)
        {
            // Nothing is drawn while the point lies outside the backdrop.
            if (p.X < 0 || p.Y < 0 || p.X >= backdrop.Width || p.Y >= backdrop.Height) return;
            const int source = 21, zoom = 6;
            // The zoomed view is 21 × 21 pixels at 6×, a 126 px square, placed 24 px right of and
            // below the pointer. It is pulled back from the right and bottom edges and kept at
            // least 8 px from the left and top.
            int x = Math.Min(Width - source * zoom - 18, p.X + 24), y = Math.Min(Height - source * zoom - 48, p.Y + 24);
            if (x < 8) x = 8;
            if (y < 8) y = 8;
            // The source square is centred on the pointer, 10 px each side, and shifted back
            // inside the bitmap at its edges.
            Rectangle sourceRect = new Rectangle(Math.Max(0, Math.Min(backdrop.Width - source, p.X - source / 2)), Math.Max(0, Math.Min(backdrop.Height - source, p.Y - source / 2)), source, source);
            // Nearest-neighbour sampling with a half-pixel offset draws each source pixel as a
            // sharp 6 × 6 block.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(backdrop, new Rectangle(x, y, source * zoom, source * zoom), sourceRect, GraphicsUnit.Pixel);
            using (Pen pen = new Pen(Color.White, 2))
            {
                g.DrawRectangle(pen, x, y, source * zoom, source * zoom);
                // The crosshair marks the centre of the zoomed view.
                g.DrawLine(pen, x + source * zoom / 2, y, x + source * zoom / 2, y + source * zoom);
                g.DrawLine(pen, x, y + source * zoom / 2, x + source * zoom, y + source * zoom / 2);
            }
        }
    }
}
