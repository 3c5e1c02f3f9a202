/*
 * Shows a borderless, always-on-top startup screen that animates a pistol and a rifle, plays their
 * shot sounds on a fixed schedule and then closes itself. A 16 ms timer starts only once the form
 * is shown. On each tick it reads a stopwatch, fires each pistol shot and then the rifle shot when
 * due, records when each started and repaints. OnPaint draws the whole scene in a fixed 1150×620
 * layout scaled into the window, and the draw helpers turn the recorded shot times into recoil,
 * raise angle and muzzle flash. Images and sounds come from embedded resources; any that fail to
 * load are skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Media;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal sealed class W400SplashForm : Form
    {
        private readonly Timer animationTimer;
        private readonly Stopwatch animationClock = new Stopwatch();
        private bool rifleShotPlayed;
        private readonly SplashTheme theme;
        private Image rifleImage;
        private Image pistolImage;
        private const string RifleResource = "SchiesssportManagerW.WStart.Rifle.png";
        private const string PistolResource = "SchiesssportManagerW.WStart.Pistol.png";
        private const string ShotResource = "SchiesssportManagerW.WStart.Shot.wav";
        private const string RifleShotResource = "SchiesssportManagerW.WStart.RifleShot.wav";
        /// <summary>
        /// Milliseconds after the form is shown at which each pistol shot fires. The index also
        /// selects the sound player and the entries in shotPlayed and shotStarted.
        /// </summary>
        private static readonly int[] ShotTimes = new[] { 1872, 2592, 3384 };
        /// <summary>
        /// The rifle fires this long after the third pistol shot actually started, so at about 3384
        /// + 1000 = 4384 ms when ticks land on time.
        /// </summary>
        private const int RifleDelayMilliseconds = 1000;
        private const int RifleFlashMilliseconds = 440;
        /// <summary>
        /// Earliest close time. The tick also waits 2200 ms after the rifle shot; with the rifle at
        /// about 4384 ms that wait ends near 6584 ms, so this limit decides.
        /// </summary>
        private const int SplashDurationMilliseconds = 7400;
        private readonly bool[] shotPlayed = new bool[3];
        /// <summary>
        /// -1 means the shot has not fired yet; otherwise it holds the stopwatch time of the shot,
        /// which drives pistol recoil, the flash and the rifle delay.
        /// </summary>
        private readonly long[] shotStarted = new long[] { -1, -1, -1 };
        private long rifleShotStarted = -1;
        /// <summary>
        /// Parallel to soundPlayers, with one entry per resource in PrepareShotPlayers order and
        /// null where loading failed, so index i means the same shot in both lists.
        /// </summary>
        private readonly List<MemoryStream> soundStreams = new List<MemoryStream>();
        private readonly List<SoundPlayer> soundPlayers = new List<SoundPlayer>();

        public W400SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            // Design size that the paint layout coordinates assume; the fit call below may change
            // the window size, and OnPaint scales the layout to match.
            ClientSize = new Size(1150, 620);
            MinimumSize = new Size(820, 440);
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            W400ThemeManager.FitBorderlessToWorkingArea(this, null);
            theme = LoadSavedTheme();
            BackColor = theme.Background;
            rifleImage = LoadEmbeddedImage(RifleResource);
            pistolImage = LoadEmbeddedImage(PistolResource);
            PrepareShotPlayers();

            // About 60 updates a second; the timer is started in the Shown handler, not here.
            animationTimer = new Timer { Interval = 16 };
            animationTimer.Tick += (s, e) =>
            {
                var elapsed = animationClock.ElapsedMilliseconds;
                for (var i = 0; i < ShotTimes.Length; i++)
                {
                    // Each shot fires once. Because ticks are about 16 ms apart, the recorded
                    // start can trail the schedule, e.g. a tick at 1880 ms records 1880 for the
                    // 1872 ms shot.
                    if (!shotPlayed[i] && elapsed >= ShotTimes[i])
                    {
                        shotPlayed[i] = true;
                        shotStarted[i] = elapsed;
                        PlayShot(i);
                    }
                }
                // Waits for the third pistol shot to have started; PlayShot(3) plays the rifle
                // sound, the fourth prepared player.
                if (!rifleShotPlayed && shotStarted[2] >= 0 && elapsed - shotStarted[2] >= RifleDelayMilliseconds)
                {
                    rifleShotPlayed = true;
                    rifleShotStarted = elapsed;
                    PlayShot(3);
                }
                Invalidate();
                if (elapsed >= SplashDurationMilliseconds && rifleShotPlayed && elapsed - rifleShotStarted >= 2200)
                {
                    // The timer is stopped before Close so that OnFormClosing sees it disabled and
                    // lets this close through.
                    animationTimer.Stop();
                    Close();
                }
            };

            // Resetting here makes the schedule count from the moment the form becomes visible,
            // whatever time construction took, and rewinding the streams makes each sound start
            // from its beginning.
            Shown += (s, e) =>
            {
                W400ThemeManager.FitBorderlessToWorkingArea(this, null);
                for (var i = 0; i < shotPlayed.Length; i++) { shotPlayed[i] = false; shotStarted[i] = -1; }
                rifleShotPlayed = false;
                rifleShotStarted = -1;
                foreach (var stream in soundStreams)
                    if (stream != null && stream.CanSeek)
                        stream.Position = 0;
                animationClock.Restart();
                animationTimer.Start();
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // A uniform scale keeps the layout's aspect ratio, and the leftover space is split
            // evenly on both sides. Example: a 1300×620 client gives scale 1, x = 75 and y = 0.
            var scale = Math.Min(ClientSize.Width / 1150f, ClientSize.Height / 620f);
            var x = (ClientSize.Width - 1150f * scale) / 2f;
            var y = (ClientSize.Height - 620f * scale) / 2f;
            // Everything below is drawn in design coordinates; the saved state is restored at the
            // end so the transform does not outlive this paint.
            var state = g.Save();
            g.TranslateTransform(x, y);
            g.ScaleTransform(scale, scale);

            using (var background = new SolidBrush(theme.Background))
                g.FillRectangle(background, 0, 0, 1150, 620);

            // A rounded panel inset 24 units from every edge, with a 24-unit corner radius, filled
            // with the surface color and outlined in the accent color.
            using (var border = BuildRoundedPath(new RectangleF(24, 24, 1102, 572), 24))
            using (var fill = new SolidBrush(theme.Surface))
            using (var pen = new Pen(theme.Accent, 4.8f))
            {
                g.FillPath(fill, border);
                g.DrawPath(pen, border);
            }

            using (var titleFont = new Font("Segoe UI", 31f, FontStyle.Bold, GraphicsUnit.Point))
            using (var versionFont = new Font("Segoe UI", 17f, FontStyle.Bold, GraphicsUnit.Point))
            using (var editionFont = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point))
            using (var titleBrush = new SolidBrush(theme.Text))
            using (var mutedBrush = new SolidBrush(theme.Muted))
            {
                DrawCentered(g, "Schießsport-Manager Wettkampf",
                    titleFont, titleBrush, new RectangleF(50, 48, 1050, 58));
                DrawCentered(g, MainForm.VersionText,
                    versionFont, titleBrush, new RectangleF(50, 105, 1050, 34));
                DrawCentered(g, W1703EditionConfig.EditionText,
                    editionFont, mutedBrush, new RectangleF(50, 139, 1050, 28));
            }

            // A missing image is skipped, so the splash still shows its text.
            if (rifleImage != null)
                DrawAnimatedRifle(g, animationClock.ElapsedMilliseconds);

            if (pistolImage != null)
                DrawAnimatedPistol(g, animationClock.ElapsedMilliseconds);

            g.Restore(state);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close is refused while the animation runs.
            if (e.CloseReason == CloseReason.UserClosing && animationTimer != null && animationTimer.Enabled)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void DrawAnimatedRifle(Graphics g, long elapsed)
        {
            var flashStart = rifleShotStarted;
            // recoil holds the milliseconds since the rifle shot, or -1 before it fires. Over the
            // first 280 ms the rifle shifts left along a half sine, reaching -9 units at 140 ms
            // and returning to 0 at 280 ms.
            var recoil = flashStart < 0 ? -1f : (float)(elapsed - flashStart);
            var offset = recoil >= 0 && recoil <= 280
                ? (float)(-9 * Math.Sin(Math.PI * recoil / 280))
                : 0f;
            var bounds = FitInside(rifleImage,
                new RectangleF(145 + offset, 172, 860, 258));
            g.DrawImage(rifleImage, bounds);

            var age = flashStart >= 0 ? elapsed - flashStart : -1f;
            if (age < 0 || age > RifleFlashMilliseconds)
                return;

            // Muzzle location in the rifle artwork.
            float muzzleX = bounds.Left + bounds.Width * 0.9886010f;
            float muzzleY = bounds.Top + bounds.Height * 0.4724138f;
            // Opacity fades linearly from 255 at the shot to about 89 at 440 ms; e.g. age 220
            // gives 255 × 0.675 = 172. The clamps keep the value in the 0–255 range that
            // Color.FromArgb accepts.
            var alpha = (int)(255 * (1f - 0.65f * age / RifleFlashMilliseconds));
            if (alpha < 0)
                alpha = 0;
            if (alpha > 255)
                alpha = 255;

            var state = g.Save();
            // The flash shapes are defined relative to the muzzle and extend to its right along
            // the x axis.
            g.TranslateTransform(muzzleX, muzzleY);
            using (var outer = new GraphicsPath())
            using (var inner = new GraphicsPath())
            using (var red = new SolidBrush(Color.FromArgb(alpha, 229, 54, 16)))
            using (var orange = new SolidBrush(Color.FromArgb(alpha, 255, 139, 23)))
            using (var yellow = new SolidBrush(Color.FromArgb(alpha, 255, 232, 81)))
            using (var white = new SolidBrush(Color.FromArgb(alpha, 255, 255, 232)))
            {
                outer.AddPolygon(new[] {
                    new PointF(0, -5), new PointF(24, -15), new PointF(46, -31),
                    new PointF(49, -12), new PointF(91, -20), new PointF(77, -5),
                    new PointF(110, 0), new PointF(76, 8), new PointF(91, 24),
                    new PointF(46, 15), new PointF(39, 31), new PointF(21, 13),
                    new PointF(0, 5) });
                inner.AddPolygon(new[] {
                    new PointF(0, -4), new PointF(28, -11), new PointF(62, -15),
                    new PointF(52, -5), new PointF(84, 0), new PointF(48, 8),
                    new PointF(62, 17), new PointF(24, 11), new PointF(0, 4) });
                // Layers are painted back to front: the red outer shape, the orange inner shape,
                // then the yellow and white cores, so the brightest colors lie on top near the
                // muzzle.
                g.FillPath(red, outer);
                g.FillPath(orange, inner);
                g.FillEllipse(yellow, 1, -9, 49, 18);
                g.FillEllipse(white, 1, -4, 31, 8);
            }
            g.Restore(state);
        }

        private void DrawAnimatedPistol(Graphics g, long elapsed)
        {
            // The raise runs from 800 ms to 1800 ms. Smoothstep easing, 3p² − 2p³, then turns the
            // angle from 50° down to 0°. Example: at 1300 ms p = 0.5, eased = 0.5 and the angle is
            // 25°.
            var raiseProgress = Math.Max(0f, Math.Min(1f, (elapsed - 800f) / 1000f));
            var eased = raiseProgress * raiseProgress * (3f - 2f * raiseProgress);
            var angle = 50f * (1f - eased);
            float recoil = 0f;
            var shooting = false;
            // Each shot younger than 180 ms pushes the pistol left along a half sine, up to -12
            // units. Math.Min keeps the strongest push if two shots overlap, and the flash shows
            // only during a shot's first 105 ms.
            for (var i = 0; i < ShotTimes.Length; i++)
            {
                if (shotStarted[i] < 0)
                    continue;
                var age = elapsed - shotStarted[i];
                if (age < 0 || age > 180)
                    continue;
                recoil = Math.Min(recoil, (float)(-12 * Math.Sin(Math.PI * age / 180)));
                if (age <= 105)
                    shooting = true;
            }

            var bounds = FitInside(pistolImage,
                new RectangleF(739 + recoil, 292, 318, 230));
            var rotationX = bounds.Left + bounds.Width * 0.58f;
            var rotationY = bounds.Top + bounds.Height * 0.65f;
            // The pistol rotates about a pivot 58 % across and 65 % down its drawn bounds:
            // translate to the pivot, rotate, translate back. The flash is drawn under the same
            // transform, so it follows the rotated barrel.
            var state = g.Save();
            g.TranslateTransform(rotationX, rotationY);
            g.RotateTransform(angle);
            g.TranslateTransform(-rotationX, -rotationY);
            g.DrawImage(pistolImage, bounds);

            if (shooting)
            {
                var muzzleX = bounds.Left + bounds.Width * 0.9244898f;
                var muzzleY = bounds.Top + bounds.Height * 0.34366196f;
                // The flash shapes are built around the muzzle point and enlarged by 1.18.
                g.TranslateTransform(muzzleX, muzzleY);
                g.ScaleTransform(1.18f, 1.18f);
                using (var outer = new GraphicsPath())
                using (var inner = new GraphicsPath())
                using (var red = new SolidBrush(Color.FromArgb(238, 220, 38, 20)))
                using (var orange = new SolidBrush(Color.FromArgb(248, 255, 128, 22)))
                using (var yellow = new SolidBrush(Color.FromArgb(255, 224, 45)))
                using (var white = new SolidBrush(Color.FromArgb(255, 255, 255, 225)))
                {
                    var x = 0f;
                    var y = -22.5f;
                    outer.AddPolygon(new[] {
                        new PointF(x, y + 20), new PointF(x + 18, y + 11), new PointF(x + 64, y + 20),
                        new PointF(x + 27, y + 27), new PointF(x + 40, y + 40), new PointF(x + 15, y + 31),
                        new PointF(x, y + 36), new PointF(x + 6, y + 22) });
                    inner.AddPolygon(new[] {
                        new PointF(x + 2, y + 20), new PointF(x + 15, y + 15), new PointF(x + 45, y + 20),
                        new PointF(x + 20, y + 25), new PointF(x + 29, y + 33), new PointF(x + 12, y + 28),
                        new PointF(x + 3, y + 31), new PointF(x + 7, y + 22) });
                    g.FillPath(red, outer);
                    g.FillPath(orange, inner);
                    g.FillEllipse(yellow, x + 4, y + 15, 27, 15);
                    g.FillEllipse(white, x + 5, y + 18, 17, 9);
                }
            }
            // Undoes the rotation and the flash transforms together.
            g.Restore(state);
        }

        /// <summary>
        /// Returns the largest rectangle with the image's aspect ratio that fits inside bounds,
        /// centered in them. Example: a 400×400 image in 318×230 scales by 0.575 to 230×230 and
        /// sits 44 units in from the left.
        /// </summary>
        private static RectangleF FitInside(Image image, RectangleF bounds)
        {
            var scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
            var width = image.Width * scale;
            var height = image.Height * scale;
            return new RectangleF(
                bounds.Left + (bounds.Width - width) / 2f,
                bounds.Top + (bounds.Height - height) / 2f,
                width, height);
        }

        /// <summary>
        /// Builds four quarter arcs clockwise from the top-left, joined by the straight edges
        /// between them. The diameter is at least 2, so a zero radius still gives valid arcs. The
        /// caller disposes the returned path.
        /// </summary>
        private static GraphicsPath BuildRoundedPath(RectangleF rectangle, float radius)
        {
            var path = new GraphicsPath();
            var diameter = Math.Max(2f, radius * 2f);
            var arc = new RectangleF(rectangle.X, rectangle.Y, diameter, diameter);
            path.AddArc(arc, 180, 90);
            arc.X = rectangle.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = rectangle.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = rectangle.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        private static void DrawCentered(Graphics g, string value, Font font,
            Brush brush, RectangleF bounds)
        {
            // Centers the text on both axes within bounds.
            using (var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
                g.DrawString(value, font, brush, bounds, format);
        }

        private static SplashTheme LoadSavedTheme()
        {
            // One entry per theme index, so the saved number maps directly to an array position.
            var definitions = Enumerable.Range(0, W400ThemeManager.ThemeCount)
                .Select(index => W400ThemeManager.DefinitionAt(index))
                .Select(t => new SplashTheme { Background = t.Background, Surface = t.Surface, Accent = t.Accent, Text = t.Text, Muted = t.Muted })
                .ToArray();
            var selected = 0;
            // Any failure while reading the settings file keeps the first theme.
            try
            {
                var settings = Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "dashboard-w5201.ini");
                if (File.Exists(settings))
                    foreach (var line in File.ReadAllLines(settings))
                    {
                        // Only the first line that starts with Theme= is used; case is ignored and
                        // leading spaces are allowed. A non-numeric value ends the search and
                        // keeps theme 0. An out-of-range number is clamped, so Theme=99 with five
                        // themes selects index 4.
                        if (!line.TrimStart().StartsWith("Theme=", StringComparison.OrdinalIgnoreCase))
                            continue;
                        int requested;
                        if (!int.TryParse(line.Substring(line.IndexOf('=') + 1).Trim(), out requested))
                            break;
                        selected = Math.Max(0, Math.Min(requested, definitions.Length - 1));
                        break;
                    }
            }
            catch { }
            return definitions[selected];
        }

        private static Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;
                    // Copying into a new Bitmap lets the resource stream be disposed, since an
                    // Image loaded by FromStream needs its stream kept open for as long as the
                    // image is used.
                    using (var source = Image.FromStream(stream))
                        return new Bitmap(source);
                }
            }
            catch { return null; }
        }

        private void PrepareShotPlayers()
        {
            // Three separate copies of the pistol sound serve indexes 0 to 2, matching the pistol
            // schedule, and the rifle sound is index 3.
            foreach (var resourceName in new[] { ShotResource, ShotResource, ShotResource, RifleShotResource })
            {
                MemoryStream stream = null;
                SoundPlayer player = null;
                try
                {
                    using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        if (source != null)
                        {
                            // The resource is copied into memory so the stream can be rewound and
                            // played again.
                            stream = new MemoryStream();
                            source.CopyTo(stream);
                            stream.Position = 0;
                            player = new SoundPlayer(stream);
                            // Load reads the whole sound now rather than at the first Play.
                            player.Load();
                        }
                    }
                }
                catch
                {
                    // The visual splash remains usable if a local audio device is unavailable.
                    if (player != null) player.Dispose();
                    if (stream != null) stream.Dispose();
                    player = null;
                    stream = null;
                }
                // An entry is added even when loading failed, which keeps the list indexes aligned
                // with the index passed to PlayShot.
                soundStreams.Add(stream);
                soundPlayers.Add(player);
            }
        }

        private void PlayShot(int index)
        {
            // Out-of-range indexes and entries that failed to load are skipped without playing
            // anything.
            if (index < 0 || index >= soundPlayers.Count || index >= soundStreams.Count)
                return;
            var player = soundPlayers[index];
            if (player == null || soundStreams[index] == null)
                return;
            try
            {
                var stream = soundStreams[index];
                // Rewinds the stream so the sound plays from its start each time.
                if (stream != null && stream.CanSeek)
                    stream.Position = 0;
                player.Play();
            }
            catch
            {
                // Audio failures must not interrupt the splash.
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (animationTimer != null) animationTimer.Dispose();
                if (rifleImage != null) rifleImage.Dispose();
                if (pistolImage != null) pistolImage.Dispose();
                // Players are stopped and disposed before the streams they read from are disposed.
                foreach (var player in soundPlayers)
                    if (player != null)
                    {
                        try { player.Stop(); } catch { }
                        player.Dispose();
                    }
                foreach (var stream in soundStreams)
                    if (stream != null) stream.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Holds the five colors copied from a theme definition that the splash paints with.
        /// </summary>
        private sealed class SplashTheme
        {
            public Color Background;
            public Color Surface;
            public Color Accent;
            public Color Text;
            public Color Muted;
        }
    }

}
