/*
 * Draws the startup crest with a caption beneath it, using the black crest on light backgrounds
 * and the white one on dark backgrounds. DrawCrest crops the image, scales it to fit the bounds
 * while keeping room for the caption, draws it through a clip mask and then shrinks the caption to
 * the crest's width. Both images are loaded from embedded resources when the object is created,
 * and they are disposed together with the font.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace SchiesssportManagerW
{
    internal sealed class W2300StartupBranding : IDisposable
    {
        private readonly Image white = Load("SchiesssportManagerW.W2300.CrestWhite.png");
        private readonly Image black = Load("SchiesssportManagerW.W2300.CrestBlack.png");
        private readonly Font logoText = new Font("Georgia", 15, FontStyle.Bold, GraphicsUnit.Pixel);
        internal void DrawCrests(Graphics g, W400ThemeManager.ThemeDefinition theme)
        { var source = theme.Background.GetBrightness() >= .5f ? black : white; DrawCrest(g, source, new RectangleF(60, 58, 160, 178), theme.Text); DrawCrest(g, source, new RectangleF(1220, 58, 160, 178), theme.Text); }
        internal void DrawCrest(Graphics g, Image crest, RectangleF bounds, Color text)
        {
            // Only the top 84.9% of the image's height is used as the source.
            var source = new RectangleF(0, 0, crest.Width, crest.Height * .848899F);
            // The height is limited to the bounds height minus 26 pixels for the caption and to
            // the height that the bounds width allows at the source aspect ratio; the width then
            // follows from that height.
            float height = Math.Min(bounds.Height - 26, bounds.Width * source.Height / source.Width), width = height * source.Width / source.Height;
            float x = bounds.X + (bounds.Width - width) / 2;
            var saved = g.Save();
            // The mask combines the upper 97.3% of the crest with a narrow centred strip, about
            // 20% of the width, for the rest of the height; Save and Restore undo the clip
            // afterwards.
            try { float body = height * .97316635F; using (var masked = new GraphicsPath()) { masked.AddRectangle(new RectangleF(x, bounds.Y, width, body));
                    masked.AddRectangle(new RectangleF(x + width * .39363486F, bounds.Y + body, width * .20100503F, height - body));
                    g.SetClip(masked, CombineMode.Intersect); g.DrawImage(crest, new RectangleF(x, bounds.Y, width, height), source, GraphicsUnit.Pixel); } } finally { g.Restore(saved); }
            using (var brush = new SolidBrush(text)) using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            using (var font = new Font(logoText.FontFamily, Math.Min(logoText.Size, logoText.Size * width / Math.Max(1, g.MeasureString("Fenridor-Software", logoText).Width)), FontStyle.Bold, GraphicsUnit.Pixel))
                g.DrawString("Fenridor-Software", font, brush, new RectangleF(x, bounds.Y + height + 5, width, 24), format);
        }
        /// <summary>
        /// The decoded image is copied into a new Bitmap so that the resource stream can be closed;
        /// a missing resource throws InvalidOperationException.
        /// </summary>
        internal static Image Load(string resource) { using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) { if (stream == null) throw new InvalidOperationException("Startbild-Ressource fehlt: " + resource); using (var image = Image.FromStream(stream)) return new Bitmap(image); } }
        public void Dispose() { white.Dispose(); black.Dispose(); logoText.Dispose(); }
    }
}
