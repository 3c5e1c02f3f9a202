/*
 * Scales a logo image down to fit a size limit and makes its outer white background transparent,
 * then writes the result as PNG, either to a given path or to a timestamped file in a folder. Both
 * save paths first try to copy the untouched source file into a Logo-Originale folder under the
 * data root. They then load the source, run PrepareLogo with a 1600 by 1600 limit and save the
 * result. PrepareLogo redraws the image into a 32-bit ARGB bitmap and hands it to a flood fill
 * that clears only near-white pixels reachable from the image edge. A small extension attaches a
 * text to a text box as a tooltip.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W2007ControlExtensions
    {
        /// <summary>
        /// Shows the value as a hover tooltip on the box; a null box is ignored and a null value
        /// becomes empty text.
        /// </summary>
        public static void PlaceholderTextCompat(this TextBox box, string value)
        {
            if (box == null) return;
            var tip = new ToolTip();
            tip.SetToolTip(box, value ?? "");
        }
    }

    internal static class W1810LogoTransparency
    {
        /// <summary>
        /// A pixel counts as background only if its smallest colour channel is at least this value.
        /// </summary>
        private const int WhiteThreshold = 224;
        /// <summary>
        /// Largest allowed gap between the highest and lowest channel, so only nearly grey or white
        /// pixels qualify; for example 230,240,250 has a gap of 20 and passes.
        /// </summary>
        private const int NeutralTolerance = 34;

        public static Bitmap PrepareLogo(Image source, int maxWidth, int maxHeight)
        {
            if (source == null) throw new ArgumentNullException("source");
            // The scale is capped at 1.0, so images are only shrunk, never enlarged, and Max(1,
            // ...) guards against a zero-sized source. Example: a 3200 by 1600 source with both
            // limits at 1600 gives min(0.5, 1.0) = 0.5, so 1600 by 800.
            double scale = Math.Min(1.0, Math.Min((double)maxWidth / Math.Max(1, source.Width), (double)maxHeight / Math.Max(1, source.Height)));
            int targetWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            int targetHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            using (Bitmap normalized = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(normalized))
                {
                    g.Clear(Color.Transparent);
                    // SourceCopy writes the source alpha directly instead of blending it over the
                    // cleared transparent pixels.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(source, new Rectangle(0, 0, targetWidth, targetHeight));
                }
                // The returned bitmap is a separate copy, so disposing normalized at the end of
                // the using block does not affect it.
                return RemoveBorderConnectedWhite(normalized);
            }
        }

        public static void SaveProcessedLogo(string sourcePath, string targetPath, string dataSubfolder, string logicalName)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("Logo-Datei nicht gefunden.", sourcePath);
            // The backup copy is attempted before the source is loaded or the target is written.
            PreserveOriginal(sourcePath, dataSubfolder, logicalName);
            using (Image original = Image.FromFile(sourcePath))
            using (Bitmap processed = PrepareLogo(original, 1600, 1600))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                processed.Save(targetPath, ImageFormat.Png);
            }
        }

        public static string CreateProcessedCopy(string sourcePath, string targetFolder, string dataSubfolder, string logicalName)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("Logo-Datei nicht gefunden.", sourcePath);
            PreserveOriginal(sourcePath, dataSubfolder, logicalName);
            Directory.CreateDirectory(targetFolder);
            string safeName = Sanitize(logicalName);
            // The millisecond timestamp gives repeated calls with the same logical name distinct
            // file names.
            string target = Path.Combine(targetFolder, safeName + "-freigestellt-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".png");
            using (Image original = Image.FromFile(sourcePath))
            using (Bitmap processed = PrepareLogo(original, 1600, 1600))
                processed.Save(target, ImageFormat.Png);
            return target;
        }

        /// <summary>
        /// Any exception, including a name clash from File.Copy with overwrite set to false, is
        /// swallowed, so callers continue without a backup copy.
        /// </summary>
        public static void PreserveOriginal(string sourcePath, string dataSubfolder, string logicalName)
        {
            try
            {
                string root = W1703DataSeparation.DataRoot(dataSubfolder);
                string folder = Path.Combine(root, "Logo-Originale");
                Directory.CreateDirectory(folder);
                string extension = Path.GetExtension(sourcePath);
                // Files without an extension are stored with .img.
                if (string.IsNullOrWhiteSpace(extension)) extension = ".img";
                string target = Path.Combine(folder, Sanitize(logicalName) + "-original-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + extension.ToLowerInvariant());
                File.Copy(sourcePath, target, false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Blank names become Logo, each invalid file-name character becomes a dash, and the result
        /// is cut to 70 characters.
        /// </summary>
        private static string Sanitize(string value)
        {
            string text = string.IsNullOrWhiteSpace(value) ? "Logo" : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) text = text.Replace(invalid, '-');
            return text.Length <= 70 ? text : text.Substring(0, 70);
        }

        /// <summary>
        /// Only background-like pixels linked to an edge through other background-like pixels
        /// become fully transparent, so white areas enclosed by the logo's coloured outline stay
        /// opaque.
        /// </summary>
        private static Bitmap RemoveBorderConnectedWhite(Bitmap input)
        {
            // Works on a fresh copy, so the caller's bitmap is left unchanged.
            Bitmap result = new Bitmap(input.Width, input.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImageUnscaled(input, 0, 0);
            }
            Rectangle area = new Rectangle(0, 0, result.Width, result.Height);
            BitmapData data = result.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                int stride = data.Stride;
                // Byte offsets use the stride because rows can be padded beyond Width * 4 bytes,
                // while the queued array is indexed densely by y * Width + x.
                int length = Math.Abs(stride) * result.Height;
                byte[] pixels = new byte[length];
                Marshal.Copy(data.Scan0, pixels, 0, length);
                bool[] queued = new bool[result.Width * result.Height];
                System.Collections.Generic.Queue<int> queue = new System.Collections.Generic.Queue<int>();
                // Marks a pixel as queued before it is processed, so each pixel enters the queue
                // at most once and the fill ends; out-of-range and non-background neighbours are
                // dropped.
                Action<int, int> enqueue = delegate(int x, int y)
                {
                    if (x < 0 || y < 0 || x >= result.Width || y >= result.Height) return;
                    int index = y * result.Width + x;
                    if (queued[index]) return;
                    int offset = y * stride + x * 4;
                    if (!IsBackgroundCandidate(pixels, offset)) return;
                    queued[index] = true;
                    queue.Enqueue(index);
                };
                // Seeds the fill with the background-like pixels on all four edges; corners are
                // offered twice, but the queued check skips the repeat.
                for (int x = 0; x < result.Width; x++) { enqueue(x, 0); enqueue(x, result.Height - 1); }
                for (int y = 0; y < result.Height; y++) { enqueue(0, y); enqueue(result.Width - 1, y); }
                while (queue.Count > 0)
                {
                    int index = queue.Dequeue();
                    int x = index % result.Width, y = index / result.Width;
                    int offset = y * stride + x * 4;
                    // Only the alpha byte is cleared; in 32bpp ARGB memory the byte order is blue,
                    // green, red, alpha.
                    pixels[offset + 3] = 0;
                    enqueue(x - 1, y);
                    enqueue(x + 1, y);
                    enqueue(x, y - 1);
                    enqueue(x, y + 1);
                }
                // Writes the edited buffer back before UnlockBits in the finally block releases
                // the lock.
                Marshal.Copy(pixels, 0, data.Scan0, length);
            }
            finally { result.UnlockBits(data); }
            return result;
        }

        private static bool IsBackgroundCandidate(byte[] pixels, int offset)
        {
            int blue = pixels[offset], green = pixels[offset + 1], red = pixels[offset + 2], alpha = pixels[offset + 3];
            // Already transparent pixels do not count as background, so the fill does not spread
            // through them.
            if (alpha == 0) return false;
            int maximum = Math.Max(red, Math.Max(green, blue));
            int minimum = Math.Min(red, Math.Min(green, blue));
            return minimum >= WhiteThreshold && maximum - minimum <= NeutralTolerance;
        }
    }
}
