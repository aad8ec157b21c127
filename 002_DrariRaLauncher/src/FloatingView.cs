/*
 * Shows launcher progress in a borderless window that OnPaint draws entirely from the theme's
 * images and rectangles. Other threads report status, progress, footer visibility and errors
 * through the Set methods. Each method routes its change through Post onto the UI thread and
 * repaints, and OnPaint then reads the changed fields. Escape or a left click in the theme's close
 * area either closes the window, when an error is shown, or raises CancelRequested for the owner
 * to handle. A left press in the drag area moves the window with the mouse until release, and
 * disposing the form disposes its theme too.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrariRa.Launcher
{
    /// <summary>
    /// The borderless splash window painted from a FloatingTheme, which it owns and disposes. The
    /// Set methods may be called from any thread: they post the change to the UI thread and never
    /// throw.
    /// </summary>
    internal class FloatingView : Form
    {
        private FloatingTheme theme;
        private string status = LauncherLocale20.Get("searching");
        private string error;
        private bool footerVisible = true;
        private long progressValue;
        private long progressTotal;
        /// <summary>
        /// Set once by CloseAfterWork so that repeated calls, for example from both the owner and
        /// the close button, call Close only once.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Cursor position in client coordinates at the moment the drag began.
        /// </summary>
        private Point dragStart;
        private bool dragging;

        internal event EventHandler CancelRequested;

        internal FloatingView(FloatingTheme theme)
        {
            this.theme = theme;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = theme.CanvasSize;
            BackColor = Color.FromArgb(255, 16, 12, 33);
            Text = "DrariRa";
            // OptimizedDoubleBuffer with UserPaint and AllPaintingInWmPaint lets OnPaint draw the
            // whole window off screen without background flicker. ResizeRedraw repaints it if the
            // size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        internal void SetStatus(string text) { Post(delegate { status = text; }); }

        internal void SetFooterVisible(bool visible) { Post(delegate { footerVisible = visible; }); }

        internal void SetProgress(long value, long total) { Post(delegate { progressValue = value; progressTotal = total; }); }

        /// <summary>
        /// The error replaces the status and progress; the window stays open until its close
        /// button (or Esc) closes it.
        /// </summary>
        internal void SetError(string text) { Post(delegate { error = text; }); }

        /// <summary>
        /// Runs directly on the calling thread, unlike the Set methods, which go through Post.
        /// </summary>
        internal void CloseAfterWork()
        {
            if (closing || IsDisposed) { return; }
            closing = true;
            Close();
        }

        private void Post(Action change)
        {
            Action apply = delegate
            {
                // A BeginInvoke queued before disposal can still run afterwards, so this check
                // stops it from touching the dead form.
                if (IsDisposed) { return; }
                change();
                Invalidate();
            };
            try
            {
                // Posting from a worker thread is asynchronous, so the caller never waits for the
                // UI. On the UI thread the change is applied and invalidated at once.
                if (InvokeRequired) { BeginInvoke(apply); } else { apply(); }
            }
            // A closing or disposed window (ObjectDisposedException included) just drops the change.
            catch (InvalidOperationException) { }
        }

        private void RequestClose()
        {
            // With an error on screen there is no work left to cancel, so the window closes.
            if (error != null) { CloseAfterWork(); return; }
            // Without an error the window does not close itself; it only raises the event, and
            // closing is left to the handler.
            var handler = CancelRequested;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keys)
        {
            if (keys == Keys.Escape) { RequestClose(); return true; }
            return base.ProcessCmdKey(ref message, keys);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) { return; }
            // The close area is tested first, so a close button lying inside the drag area closes
            // the window instead of starting a drag.
            if (theme.CloseBounds.Contains(e.Location)) { RequestClose(); return; }
            if (theme.DragBounds.Contains(e.Location)) { dragging = true; dragStart = e.Location; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Because the window moves with the cursor, the cursor returns to dragStart in client
            // coordinates after each move. For example, with dragStart (10,5) and the mouse at
            // (14,5), the window shifts 4 pixels right.
            if (dragging) { Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            // With a loading skin, the art and logo go into the skin's own rectangles. Otherwise
            // the base image is stretched over the whole canvas.
            LoadingSkin20 skin = theme.Loading20;
            if (skin != null)
            {
                graphics.DrawImage(theme.BaseImage, skin.ArtBounds);
                graphics.DrawImage(skin.Logo, skin.LogoBounds);
            }
            else
            {
                graphics.DrawImage(theme.BaseImage, new Rectangle(Point.Empty, theme.CanvasSize));
            }
            if (theme.PaintCloseButton) { PaintClose(graphics, theme.CloseBounds); }
            if (error != null)
            {
                Rectangle bounds = skin != null ? skin.ErrorBounds : theme.WrappedErrorBounds20;
                DrawText(graphics, error, bounds, theme.StatusFontPixels, StringAlignment.Near, true);
                // Returning here skips the status, progress bar, percent and footer, so only the
                // error text is visible.
                return;
            }
            DrawText(graphics, status, theme.StatusBounds, theme.StatusFontPixels, StringAlignment.Near, false);
            // The ratio is clamped to 0..1, and a total of 0 or less gives an empty bar. For
            // example, 300 of 1200 gives 0.25, so a 400-pixel track fills 100 pixels.
            float fraction = progressTotal <= 0 ? 0.0F : (float)Math.Min(1.0, Math.Max(0.0, (double)progressValue / progressTotal));
            Rectangle track = theme.ProgressBounds;
            var filled = new Rectangle(track.X, track.Y, (int)Math.Round(track.Width * fraction), track.Height + 1);
            if (skin != null)
            {
                LoadingSkin20.DrawTrack(graphics, track);
                using (GraphicsPath path = LoadingSkin20.TrackPath(track))
                using (var region = new Region(path))
                using (Brush fill = new SolidBrush(Color.FromArgb(255, 191, 158, 97)))
                {
                    // Intersecting the track's outline path with the filled rectangle makes the
                    // fill keep the track's shape at both ends.
                    region.Intersect(filled);
                    graphics.FillRegion(fill, region);
                }
                LoadingSkin20.DrawTrackOutline(graphics, track);
            }
            else if (theme.ProgressImage != null && theme.ProgressPolygon != null)
            {
                using (var path = new GraphicsPath())
                {
                    path.AddPolygon(theme.ProgressPolygon);
                    // The clip is the progress polygon cut down to the filled rectangle. Drawing
                    // the full-canvas progress image through it reveals only the filled part, and
                    // Restore then removes the clip for the text drawn afterwards.
                    GraphicsState saved = graphics.Save();
                    graphics.SetClip(path);
                    graphics.IntersectClip(filled);
                    graphics.DrawImage(theme.ProgressImage, new Rectangle(Point.Empty, theme.CanvasSize));
                    graphics.Restore(saved);
                }
            }
            if (progressTotal > 0 && !theme.PercentBounds.IsEmpty)
            {
                // Flooring means 99.9% still reads 99%, so 100% appears only when value reaches
                // total.
                DrawText(graphics, (int)Math.Floor(fraction * 100) + "%", theme.PercentBounds, theme.PercentFontPixels, StringAlignment.Far, false);
            }
            if (footerVisible && !theme.FooterBounds.IsEmpty)
            {
                DrawText(graphics, theme.FooterText, theme.FooterBounds, theme.FooterFontPixels, StringAlignment.Near, false);
            }
        }

        private void DrawText(Graphics graphics, string text, Rectangle bounds, float pixels, StringAlignment alignment, bool wrap)
        {
            if (String.IsNullOrEmpty(text)) { return; }
            // The skin's font is used when there is one; otherwise Segoe UI is sized in pixels to
            // match the theme's pixel sizes. Either font is disposed after each draw.
            using (Font font = theme.Loading20 != null ? theme.Loading20.TextFont(pixels, FontStyle.Regular) : new Font("Segoe UI", pixels, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Brush brush = new SolidBrush(Color.White))
            using (var format = new StringFormat())
            {
                format.Alignment = alignment;
                // Wrapped text starts at the top of its box. Single-line text is centred
                // vertically and cut with an ellipsis when too long.
                format.LineAlignment = wrap ? StringAlignment.Near : StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                if (!wrap) { format.FormatFlags = StringFormatFlags.NoWrap; }
                graphics.DrawString(text, font, brush, bounds, format);
            }
        }

        private static void PaintClose(Graphics graphics, Rectangle bounds)
        {
            // Shrinking by a third on each side leaves the middle third. For example, a 30×30
            // button gives a 10×10 square whose diagonals form the cross.
            Rectangle cross = Rectangle.Inflate(bounds, -bounds.Width / 3, -bounds.Height / 3);
            using (Pen pen = new Pen(Color.FromArgb(255, 191, 158, 97), 2.0F))
            {
                graphics.DrawLine(pen, cross.Left, cross.Top, cross.Right, cross.Bottom);
                graphics.DrawLine(pen, cross.Right, cross.Top, cross.Left, cross.Bottom);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                // The finally block disposes the theme even if base.Dispose throws. Setting theme
                // to null keeps a second Dispose call from disposing it twice.
                if (disposing && theme != null)
                {
                    theme.Dispose();
                    theme = null;
                }
            }
        }
    }
}
