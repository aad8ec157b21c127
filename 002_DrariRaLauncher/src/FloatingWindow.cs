/*
 * Builds the artwork and layout for the launcher's floating window. FloatingThemes.Current picks a
 * theme key from an environment variable, or at random, and stores it back for the process. It
 * then passes the key to Load, which supplies fixed pixel geometry per key to
 * FloatingTheme.FromEmbedded. FromEmbedded reads the manifest resource images, and the constructor
 * checks every rectangle and font size against the canvas before keeping premultiplied copies of
 * the bitmaps. The resulting FloatingTheme owns those copies and any attached LoadingSkin20, so
 * callers must Dispose it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DrariRa.Launcher
{
    internal static class FloatingThemes
    {
        /// <summary>
        /// Order matters here: Current's random fallback indexes only the first three entries,
        /// while Load accepts all four.
        /// </summary>
        internal static readonly string[] Keys = new string[] { "orbit", "alchemy", "ranger", "travel" };

        internal static FloatingTheme Current()
        {
            var value = Environment.GetEnvironmentVariable("DRARIRA_LAUNCHER_THEME");
            // An unset variable gives null, and any value not exactly equal to an entry (the match
            // is case-sensitive) falls through to a random pick.
            if (Array.IndexOf(Keys, value) < 0)
            {
                // A random byte from 0 to 255 modulo 3 yields 0, 1 or 2, so the fallback is orbit,
                // alchemy or ranger; for example, byte 200 gives 200 % 3 = 2, which is ranger.
                value = Keys[Guid.NewGuid().ToByteArray()[0] % 3];
            }
            // Writing the choice back at process scope makes later calls in this process return
            // the same theme instead of picking again.
            Environment.SetEnvironmentVariable("DRARIRA_LAUNCHER_THEME", value, EnvironmentVariableTarget.Process);
            return Load(value);
        }

        internal static FloatingTheme Load(string key)
        {
            // These three keys share one layout and differ only in the image resource name, which
            // is built from the key; they have no separate progress image.
            if (key == "orbit" || key == "alchemy" || key == "ranger")
            {
                var theme = FloatingTheme.FromEmbedded(
                    Assembly.GetExecutingAssembly(),
                    key,
                    "DrariRa.Loading20." + key,
                    null,
                    new Size(960, 541),
                    new Rectangle(500, 333, 300, 32),
                    new Rectangle(510, 370, 224, 14),
                    new Rectangle(802, 198, 50, 50),
                    new Rectangle(493, 252, 360, 84),
                    21.0F,
                    new Rectangle(744, 366, 58, 26),
                    new Rectangle(504, 395, 292, 22),
                    20.0F,
                    16.0F,
                    LauncherLocale20.Get("automatic"));
                // The skin is sized from the decoded base image, not from CanvasSize.
                theme.Loading20 = new LoadingSkin20(theme.BaseImage.Size);
                theme.PaintCloseButton = true;
                return theme;
            }
            if (key == "travel")
            {
                // Travel has its own layout and a separate fill image for the progress area.
                var travel = FloatingTheme.FromEmbedded(
                    Assembly.GetExecutingAssembly(),
                    "travel",
                    "DrariRa.Themes.travel.base",
                    "DrariRa.Themes.travel.fill",
                    new Size(960, 541),
                    new Rectangle(125, 302, 257, 28),
                    new Rectangle(134, 341, 276, 18),
                    new Rectangle(111, 203, 47, 47),
                    new Rectangle(149, 211, 247, 75),
                    20.0F,
                    new Rectangle(422, 336, 51, 25),
                    new Rectangle(125, 366, 245, 23),
                    23.0F,
                    15.0F,
                    LauncherLocale20.Get("automatic"));
                travel.WrappedErrorBounds20 = new Rectangle(125, 273, 300, 60);
                // Every point must lie inside ProgressBounds (134,341,276,18), that is X 134..410
                // and Y 341..359, so this call has to come after construction.
                travel.SetProgressPolygon(new Point[]
                {
                    new Point(140, 341), new Point(405, 341), new Point(410, 346), new Point(410, 354),
                    new Point(405, 358), new Point(139, 358), new Point(134, 353), new Point(134, 346)
                });
                return travel;
            }
            // Any other key, including null, is rejected.
            throw new ArgumentOutOfRangeException("key");
        }
    }

    /// <summary>
    /// Immutable layout geometry plus owned bitmaps. Only the polygon, close-button flag, loading
    /// skin and wrapped error bounds can change after construction.
    /// </summary>
    internal sealed class FloatingTheme : IDisposable
    {
        internal readonly string Key;
        internal Bitmap BaseImage { get; private set; }
        internal Bitmap ProgressImage { get; private set; }
        internal readonly Size CanvasSize;
        internal readonly Rectangle StatusBounds;
        internal readonly Rectangle ProgressBounds;
        internal readonly Rectangle CloseBounds;
        internal readonly Rectangle DragBounds;
        internal readonly Rectangle PercentBounds;
        internal readonly Rectangle FooterBounds;
        internal readonly float StatusFontPixels;
        internal readonly float PercentFontPixels;
        internal readonly float FooterFontPixels;
        internal readonly string FooterText;
        internal Point[] ProgressPolygon { get; private set; }
        internal bool PaintCloseButton { get; set; }
        internal LoadingSkin20 Loading20 { get; set; }
        internal Rectangle WrappedErrorBounds20 { get; set; }

        /// <summary>
        /// In this shorter form the percent and footer areas are left empty and footer text is
        /// empty. Both extra font sizes reuse fontPixels, which always passes the 8..64 check
        /// because the base size must already be at least 9.
        /// </summary>
        internal FloatingTheme(
            string key,
            Bitmap image,
            Bitmap progress,
            Size canvas,
            Rectangle status,
            Rectangle track,
            Rectangle close,
            Rectangle drag,
            float fontPixels)
            : this(key, image, progress, canvas, status, track, close, drag, fontPixels,
                Rectangle.Empty, Rectangle.Empty, fontPixels, fontPixels, String.Empty)
        {
        }

        internal FloatingTheme(
            string key,
            Bitmap image,
            Bitmap progress,
            Size canvas,
            Rectangle status,
            Rectangle track,
            Rectangle close,
            Rectangle drag,
            float fontPixels,
            Rectangle percent,
            Rectangle footer,
            float percentFontPixels,
            float footerFontPixels,
            string footerText)
        {
            if (image == null) { throw new ArgumentNullException("image"); }
            // The canvas must be between 64 and 2048 pixels on each side.
            if (canvas.Width < 64 || canvas.Height < 64 || canvas.Width > 2048 || canvas.Height > 2048) { throw new ArgumentOutOfRangeException("canvas"); }
            var canvasRect = new Rectangle(Point.Empty, canvas);
            foreach (var rect in new Rectangle[] { status, track, close, drag })
            {
                // Contains requires the whole rectangle to be inside the canvas; for example,
                // orbit's status area (500,333,300,32) ends at 800,365, which is inside 960x541.
                if (rect.Width <= 0 || rect.Height <= 0 || !canvasRect.Contains(rect)) { throw new ArgumentOutOfRangeException("geometry"); }
            }
            foreach (var rect in new Rectangle[] { percent, footer })
            {
                // Percent and footer are optional: Rectangle.Empty skips the check, but any other
                // value must be a proper rectangle inside the canvas.
                if (!rect.IsEmpty && (rect.Width <= 0 || rect.Height <= 0 || !canvasRect.Contains(rect))) { throw new ArgumentOutOfRangeException("geometry"); }
            }
            if (fontPixels < 9.0F || fontPixels > 64.0F) { throw new ArgumentOutOfRangeException("fontPixels"); }
            if (percentFontPixels < 8.0F || percentFontPixels > 64.0F || footerFontPixels < 8.0F || footerFontPixels > 64.0F) { throw new ArgumentOutOfRangeException("fontPixels"); }

            Key = key ?? "theme";
            CanvasSize = canvas;
            StatusBounds = status;
            ProgressBounds = track;
            CloseBounds = close;
            DragBounds = drag;
            StatusFontPixels = fontPixels;
            PercentBounds = percent;
            FooterBounds = footer;
            PercentFontPixels = percentFontPixels;
            FooterFontPixels = footerFontPixels;
            FooterText = footerText ?? String.Empty;
            // The passed bitmaps are copied rather than kept, so the caller still owns and must
            // dispose its own; FromEmbedded does this through its using blocks.
            BaseImage = CopyPremultiplied(image);
            try
            {
                ProgressImage = progress == null ? null : CopyPremultiplied(progress);
            }
            catch
            {
                // A throwing constructor yields no object to Dispose, so the already-copied base
                // image is released here before the exception is rethrown.
                BaseImage.Dispose();
                BaseImage = null;
                throw;
            }
        }

        internal static FloatingTheme FromEmbedded(
            Assembly assembly,
            string key,
            string imageResource,
            string progressResource,
            Size canvas,
            Rectangle status,
            Rectangle track,
            Rectangle close,
            Rectangle drag,
            float fontPixels)
        {
            if (assembly == null) { throw new ArgumentNullException("assembly"); }
            // A null or empty progressResource leaves progress null, which using accepts and the
            // constructor treats as having no fill image.
            using (var image = ReadImage(assembly, imageResource))
            using (var progress = String.IsNullOrEmpty(progressResource) ? null : ReadImage(assembly, progressResource))
            {
                return new FloatingTheme(key, image, progress, canvas, status, track, close, drag, fontPixels);
            }
        }

        internal static FloatingTheme FromEmbedded(
            Assembly assembly,
            string key,
            string imageResource,
            string progressResource,
            Size canvas,
            Rectangle status,
            Rectangle track,
            Rectangle close,
            Rectangle drag,
            float fontPixels,
            Rectangle percent,
            Rectangle footer,
            float percentFontPixels,
            float footerFontPixels,
            string footerText)
        {
            if (assembly == null) { throw new ArgumentNullException("assembly"); }
            using (var image = ReadImage(assembly, imageResource))
            using (var progress = String.IsNullOrEmpty(progressResource) ? null : ReadImage(assembly, progressResource))
            {
                return new FloatingTheme(key, image, progress, canvas, status, track, close, drag, fontPixels,
                    percent, footer, percentFontPixels, footerFontPixels, footerText);
            }
        }

        private static Bitmap ReadImage(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                // GetManifestResourceStream returns null for an unknown name, which is turned into
                // a descriptive error here.
                if (stream == null) { throw new System.IO.InvalidDataException("Missing launcher artwork: " + name); }
                // GDI+ needs the source stream for the whole life of an image made by FromStream,
                // so the pixels are copied into an independent bitmap before the stream closes.
                using (var image = Image.FromStream(stream, true, true))
                {
                    // Images over 8192 pixels on either side are rejected before any copy is
                    // allocated.
                    if (image.Width > 8192 || image.Height > 8192) { throw new System.IO.InvalidDataException("Launcher artwork is too large."); }
                    return CopyPremultiplied(image);
                }
            }
        }

        internal void SetProgressPolygon(Point[] points)
        {
            if (points == null)
            {
                ProgressPolygon = null;
                return;
            }
            // Null clears the polygon; otherwise it needs 3 to 32 points.
            if (points.Length < 3 || points.Length > 32) { throw new ArgumentOutOfRangeException("points"); }
            foreach (var point in points)
            {
                // Right and Bottom are X+Width and Y+Height, and equality is allowed, so points
                // may sit on the far edge of the progress bounds.
                if (point.X < ProgressBounds.Left || point.X > ProgressBounds.Right || point.Y < ProgressBounds.Top || point.Y > ProgressBounds.Bottom)
                {
                    throw new ArgumentOutOfRangeException("points");
                }
            }
            // The array is cloned so later changes to the caller's array do not alter the stored
            // shape.
            ProgressPolygon = (Point[])points.Clone();
        }

        internal static Bitmap CopyPremultiplied(Image image)
        {
            // Format32bppPArgb stores color already multiplied by alpha, the layout GDI+
            // composites fastest.
            var output = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // Fixing the resolution at 96 DPI gives every copy the same resolution whatever the
            // source file stated; the draw below uses explicit pixel rectangles, so the pixel size
            // is unchanged.
            output.SetResolution(96.0F, 96.0F);
            using (var graphics = Graphics.FromImage(output))
            {
                // SourceCopy writes the source pixels, including alpha, as they are instead of
                // blending them over the new bitmap's transparent contents.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
            }
            return output;
        }

        public void Dispose()
        {
            // Each member is nulled after disposal, so a second Dispose call does nothing; the
            // theme also disposes Loading20, which it treats as owned.
            if (BaseImage != null) { BaseImage.Dispose(); BaseImage = null; }
            if (ProgressImage != null) { ProgressImage.Dispose(); ProgressImage = null; }
            if (Loading20 != null) { Loading20.Dispose(); Loading20 = null; }
        }
    }
}
