/*
 * Renders one frame of an animated splash scene from an elapsed-seconds value, keeping no
 * animation state, so the same seconds always give the same picture. The constructor loads two
 * embedded weapon images and prerenders the static background. RenderAt maps a 1440×810 design
 * space into the viewport, then draws background, particles, weapons, bow, flashes, smoke,
 * projectiles and labels in that order. The shots are chained: arrows fly from the bow to the
 * pistol, the rifle bullet flies to the bow, and each target falls off screen when hit. The
 * instance owns its images, background bitmap and fonts, and Dispose releases them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace SchiesssportManagerW
{
    internal sealed class W1131CombinedSplashRenderer : IDisposable
    {
        /// <summary>
        /// All drawing coordinates are in this fixed design space; RenderAt maps it to the viewport
        /// with one uniform scale.
        /// </summary>
        private const float DesignWidth = 1440f, DesignHeight = 810f;
        /// <summary>
        /// Times are seconds from the start. The rifle fires at 2.73 and its bullet needs 0.2,
        /// landing at 2.93, which is BowFallTime; the arrow released at 2.48 needs 0.9, landing at
        /// 3.38, which is PistolFallTime.
        /// </summary>
        private const double Pi = Math.PI, RifleTime = 2.73, ArrowFlight = 0.9, RifleFlight = 0.2;
        internal const double BowFallTime = 2.93, PistolFallTime = 3.38;
        /// <summary>
        /// A negative angle turns the pistol's barrel upward on screen, since GDI+ y grows
        /// downward.
        /// </summary>
        private const double PistolAngle = -10.0 * Pi / 180.0;
        private static readonly double[] PistolTimes = { 0.75, 1.24, 1.73 }, ArrowTimes = { 1.1, 2.48 };
        private static readonly PointF RifleBase = new PointF(96f, 365f), PistolBase = new PointF(342f, 490f), BowBase = new PointF(1090f, 398f);
        /// <summary>
        /// Static readonly fields initialize in textual order, so each derived value must stay
        /// below the fields it reads, or it would see zero. PistolHit is the point (15, −3) in the
        /// pistol's rotated frame, where arrows strike.
        /// </summary>
        internal static readonly PointF PistolHit = World(PistolBase, PistolAngle, 15, -3);
        /// <summary>
        /// Points from the pistol hit toward the bow centre, so the bow's local +x axis faces away
        /// from the pistol.
        /// </summary>
        private static readonly double BowAngle = Math.Atan2(BowBase.Y - PistolHit.Y, BowBase.X - PistolHit.X);
        internal static readonly PointF BowHit = World(BowBase, BowAngle, -17, 0);
        /// <summary>
        /// The rifle aims from its pivot at BowHit, so the bullet path from RifleStart to BowHit
        /// runs along the barrel.
        /// </summary>
        private static readonly double RifleAngle = Math.Atan2(BowHit.Y - RifleBase.Y, BowHit.X - RifleBase.X);
        /// <summary>
        /// ArrowStart is 110 units from the bow centre toward the pistol; RifleStart is the muzzle,
        /// 469 units along the barrel, matching DrawRifle's Origin when there is no recoil.
        /// </summary>
        private static readonly PointF ArrowStart = World(BowBase, BowAngle, -110, 0), RifleStart = World(RifleBase, RifleAngle, 469, 0);
        private readonly Image rifleImage, pistolImage;
        private readonly Bitmap background;
        private readonly string subtitle, slogan, version;
        /// <summary>
        /// Pixel-unit fonts scale with the design transform like the rest of the scene.
        /// </summary>
        private readonly Font brandFont = new Font("Segoe UI", 42f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font subtitleFont = new Font("Segoe UI", 18f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font familyFont = new Font("Segoe UI", 22f, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font footerFont = new Font("Segoe UI", 15f, FontStyle.Regular, GraphicsUnit.Pixel);

        /// <summary>
        /// Null texts become empty so DrawLabels needs no checks; throws if an embedded image is
        /// missing.
        /// </summary>
        internal W1131CombinedSplashRenderer(string subtitle, string slogan, string version)
        {
            this.subtitle = subtitle ?? string.Empty;
            this.slogan = slogan ?? string.Empty;
            this.version = version ?? string.Empty;
            rifleImage = LoadImage("SchiesssportManagerW.W1131Combined.Rifle.png");
            pistolImage = LoadImage("SchiesssportManagerW.W1131Combined.Pistol.png");
            background = CreateBackground();
        }

        /// <summary>
        /// Frames can be requested in any order. The caller's Graphics state is restored on exit,
        /// even after an exception.
        /// </summary>
        internal void RenderAt(Graphics g, Size viewport, double seconds)
        {
            if (g == null) throw new ArgumentNullException("g");
            // A zero or negative size would give a zero or negative scale, so nothing is drawn.
            if (viewport.Width <= 0 || viewport.Height <= 0) return;
            // NaN becomes 0; other values, infinities included, clamp to [0, 8.1], so later times
            // show a frozen final frame.
            double t = double.IsNaN(seconds) ? 0 : Math.Max(0, Math.Min(8.1, seconds));
            GraphicsState save = g.Save();
            try
            {
                // Clearing the whole surface fills the letterbox bars left outside the scaled
                // design rectangle.
                g.Clear(Color.FromArgb(7, 21, 14));
                // Example: a 1920×1200 viewport gives scale min(1.333, 1.481) = 1.333, a 1920×1080
                // scene, and 60-pixel bars above and below.
                float scale = Math.Min(viewport.Width / DesignWidth, viewport.Height / DesignHeight);
                g.TranslateTransform((viewport.Width - DesignWidth * scale) / 2f, (viewport.Height - DesignHeight * scale) / 2f);
                g.ScaleTransform(scale, scale);
                // The clip keeps falling weapons, glows and particles out of the letterbox bars.
                g.SetClip(new RectangleF(0, 0, DesignWidth, DesignHeight), CombineMode.Intersect);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawImage(background, 0, 0, DesignWidth, DesignHeight);
                DrawParticles(g, t);
                // This nested state confines the shake offset to the scene; it is restored before
                // the labels, so the text never shakes.
                GraphicsState scene = g.Save();
                // For 0.16 s after the rifle shot, the scene shakes horizontally by up to 2.3
                // units, with an envelope falling linearly to zero; at t = 2.81 the envelope is 1
                // − 0.08/0.16 = 0.5.
                double shake = t >= RifleTime && t < RifleTime + 0.16 ? Math.Sin((t - RifleTime) * 115) * (1 - (t - RifleTime) / 0.16) * 2.3 : 0;
                g.TranslateTransform((float)shake, 0);
                // The weapons return their recoiled muzzle positions, which the flash and smoke
                // calls below need, so these must be drawn first.
                Origin rifleOrigin = DrawRifle(g, t), pistolOrigin = DrawPistol(g, t);
                DrawBow(g, t);
                // The seed start × 10 gives the three pistol flashes different flicker phases.
                foreach (double start in PistolTimes) { DrawFlash(g, pistolOrigin, t - start, 0.15, 109, start * 10); DrawSmoke(g, pistolOrigin, t - start); }
                DrawFlash(g, rifleOrigin, t - RifleTime, 0.4, 191, 7); DrawSmoke(g, rifleOrigin, t - RifleTime);
                DrawRifleProjectile(g, t); DrawFlyingArrows(g, t);
                g.Restore(scene); DrawLabels(g, t);
            }
            finally { g.Restore(save); }
        }

        /// <summary>
        /// Throws InvalidOperationException when the manifest resource is absent. The decoded image
        /// is copied into a new Bitmap because an Image from Image.FromStream needs its stream open
        /// for its whole lifetime.
        /// </summary>
        private static Image LoadImage(string resource)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) throw new InvalidOperationException("Startbild-Ressource fehlt: " + resource);
                using (Image source = Image.FromStream(stream)) return new Bitmap(source);
            }
        }

        /// <summary>
        /// Draws the unchanging parts once at design size, so each frame needs only one DrawImage
        /// for them.
        /// </summary>
        private static Bitmap CreateBackground()
        {
            Bitmap image = new Bitmap(1440, 810);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush brush = new LinearGradientBrush(new PointF(0, 0), new PointF(0, DesignHeight), Color.Black, Color.Black))
                {
                    // This three-stop blend replaces the Black endpoint colours given to the
                    // constructor.
                    brush.InterpolationColors = new ColorBlend { Colors = new[] { C("09100e"), C("10231a"), C("07150e") }, Positions = new[] { 0f, .5f, 1f } };
                    g.FillRectangle(brush, 0, 0, DesignWidth, DesignHeight);
                }
                Glow(g, 220, 460, 500, Color.FromArgb(31, 67, 141, 55));
                Glow(g, 1140, 420, 480, Color.FromArgb(31, 94, 146, 66));
                // Five faint rings around (730, 410) with radii 260, 337, 414, 491 and 568.
                for (int i = 0; i < 5; i++)
                {
                    float ex = 260 + i * 77;
                    using (Pen ring = new Pen(Color.FromArgb(11, 155, 206, 130), 1f)) g.DrawEllipse(ring, 730 - ex, 410 - ex, ex * 2, ex * 2);
                }
                Line(g, 85, 717, 1355, 717, Color.FromArgb(51, 143, 198, 108), 1f);
            }
            return image;
        }

        /// <summary>
        /// Positions derive from the index alone, with no randomness. x steps by 173.13 modulo
        /// 1440, y lies in 185..695 and bobs by up to 3 units, alpha pulses between about 5 and 35,
        /// and radii cycle through 1, 1.5 and 2.
        /// </summary>
        private static void DrawParticles(Graphics g, double t)
        {
            for (int i = 0; i < 42; i++)
            {
                double x = (i * 173.13) % 1440, y = 185 + (i * 59.31) % 510 - Math.Sin(t + i) * 3;
                double opacity = .08 + .06 * Math.Sin(i + t * .7);
                Ellipse(g, x, y, 1 + (i % 3) * .5, 1 + (i % 3) * .5, Color.FromArgb((int)(255 * opacity), 173, 216, 137));
            }
        }

        private Origin DrawRifle(Graphics g, double t)
        {
            // Recoil pushes the rifle left along screen x and decreases its angle by recoil ×
            // 0.0006 rad.
            double recoil = Recoil(t, new[] { RifleTime }, 18);
            double angle = RifleAngle - recoil * .0006;
            GraphicsState save = g.Save();
            g.TranslateTransform((float)(RifleBase.X - recoil), RifleBase.Y);
            g.RotateTransform((float)(angle * 180 / Pi));
            // The negative offsets place the local origin, and thus the rotation pivot, 12.1 units
            // right and 69.6 down inside the image.
            g.DrawImage(rifleImage, -12.10321f, -69.59355f, 486.65054f, 146.24731f);
            g.Restore(save);
            // The muzzle is computed from the same recoiled pivot and angle as the transform, so
            // the flash stays on the kicking barrel.
            return new Origin(World(new PointF((float)(RifleBase.X - recoil), RifleBase.Y), angle, 469, 0), angle);
        }

        private Origin DrawPistol(Graphics g, double t)
        {
            double recoil = Recoil(t, PistolTimes, 10);
            // Seconds since the fall began. At fall = 0.5 the pistol has drifted 0.5·23 = 11.5
            // right, dropped 0.25·550 = 137.5, and turned 0.5·1.8 = 0.9 rad.
            double fall = Math.Max(0, t - PistolFallTime);
            GraphicsState save = g.Save();
            g.TranslateTransform((float)(PistolBase.X - recoil + fall * 23), (float)(PistolBase.Y + fall * fall * 550));
            g.RotateTransform((float)((PistolAngle - recoil * .007 + fall * 1.8) * 180 / Pi));
            g.DrawImage(pistolImage, -111.96484f, -75.03015f, 291.78394f, 211.39447f);
            // The stuck arrow is drawn inside the pistol's transform, so it falls and spins with
            // the pistol.
            if (t >= PistolFallTime)
            {
                // The offset makes the arrow's world angle BowAngle before the pistol turns. The
                // 16-unit shift puts the arrowhead's point, which DrawArrow draws at local x =
                // −16, exactly on (15, −3).
                double offset = BowAngle - PistolAngle, length = 16; PointF tip = new PointF((float)(15 + length * Math.Cos(offset)), (float)(-3 + length * Math.Sin(offset)));
                DrawArrow(g, tip.X, tip.Y, offset);
            }
            g.Restore(save);
            double angle = PistolAngle - recoil * .007;
            // The fall is ignored here; the last pistol flash or smoke window ends at 1.73 + 1.3 =
            // 3.03, before PistolFallTime.
            return new Origin(World(new PointF((float)(PistolBase.X - recoil), PistolBase.Y), angle, 156, 0), angle);
        }

        /// <summary>
        /// Draws in the bow's frame, whose +x faces away from the pistol: mirrored limbs, the
        /// riser, the grip, the drawn string and the resting arrow.
        /// </summary>
        private static void DrawBow(Graphics g, double t)
        {
            // whole is seconds since the bow fell; plus is the time since a release within 0.4 s,
            // or −1; minus is the draw distance.
            double whole = Math.Max(0, t - BowFallTime); double plus = -1, minus = 0;
            foreach (double start in ArrowTimes)
            {
                double elapsed = t - start; if (elapsed >= 0 && elapsed < .4) plus = elapsed;
                // The draw follows a sine curve over the 0.65 s before a release, up to 45 units;
                // 0.325 s before release it is sin(π/4)·45 ≈ 31.8.
                double ahead = start - t; if (ahead > 0 && ahead < .65) minus = Math.Sin(Clamp((.65 - ahead) / .65) * Pi / 2) * 45;
            }
            // After release the string vibrates at 112 rad/s with amplitude 9, damped by
            // e^(−13·plus).
            double release = plus < 0 ? 0 : Math.Sin(plus * 112) * Math.Exp(-plus * 13) * 9;
            GraphicsState save = g.Save();
            // The falling bow drifts 28 units/s left, drops 510·whole² and turns at −1.45 rad/s.
            g.TranslateTransform((float)(BowBase.X - whole * 28), (float)(BowBase.Y + whole * whole * 510));
            g.RotateTransform((float)((BowAngle - whole * 1.45) * 180 / Pi));
            using (LinearGradientBrush limb = new LinearGradientBrush(new PointF(-25, -207), new PointF(45, 207), C("dac18c"), C("d8bd86")))
            {
                limb.InterpolationColors = new ColorBlend { Colors = new[] { C("dac18c"), C("906130"), C("d0b37b"), C("000000"), C("d8bd86") }, Positions = new[] { 0, .22f, .5f, .76f, 1 } };
                // Runs for side −1 (upper limb) and side 1 (lower limb), mirroring every y.
                for (int side = -1; side <= 1; side += 2)
                {
                    using (GraphicsPath outer = new GraphicsPath())
                    {
                        outer.AddBezier(55, side * 207, 33, side * 200, 28, side * 188, 40, side * 172); outer.AddBezier(40, side * 172, 48, side * 151, -27, side * 116, -30, side * 64); outer.AddLine(-30, side * 64, -9, side * 37);
                        using (Pen wood = new Pen(limb, 12) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawPath(wood, outer);
                    }
                    using (GraphicsPath inner = new GraphicsPath())
                    {
                        inner.AddBezier(55, side * 207, 35, side * 200, 31, side * 188, 43, side * 172); inner.AddBezier(43, side * 172, 52, side * 150, -22, side * 112, -24, side * 64); inner.AddLine(-24, side * 64, -5, side * 41);
                        using (Pen highlight = new Pen(C("e4cd92"), 2)) g.DrawPath(highlight, inner);
                    }
                }
            }
            using (GraphicsPath window = new GraphicsPath())
            {
                window.AddBezier(-12, -46, 1, -41, 6, -31, 1, -21); window.AddLine(1, -21, -3, -6); window.AddBezier(-3, -6, -14, -3, -14, 2, -3, 7); window.AddLine(-3, 7, 1, 21); window.AddBezier(1, 21, 6, 31, 1, 41, -12, 46); window.AddLine(-12, 46, -27, 40);
                window.AddBezier(-27, 40, -20, 28, -19, 18, -25, 8); window.AddBezier(-25, 8, -30, 2, -31, -3, -24, -10); window.AddBezier(-24, -10, -18, -21, -17, -31, -27, -40); window.CloseFigure();
                using (LinearGradientBrush metal = new LinearGradientBrush(new PointF(-30, -45), new PointF(-30, 45), C("93a59f"), C("111a17"))) using (Pen edge = new Pen(C("9ac08e"), 2)) { g.FillPath(metal, window); g.DrawPath(edge, window); }
            }
            using (GraphicsPath grip = RoundedRect(-23, -10, 19, 36, 6)) using (SolidBrush rubber = new SolidBrush(C("0f1513"))) using (Pen rubberEdge = new Pen(C("b39461"), 1.2f)) { g.FillPath(rubber, grip); g.DrawPath(rubberEdge, grip); }
            for (int i = 0; i < 5; i++) Line(g, -21, 1 + i * 4, -7, -2 + i * 4, C("a48b52"), 1);
            // The string runs from both limb tips to a nocking point at x = 58 + draw + vibration.
            Line(g, 55, -207, 58 + minus + release, 0, C("c5d4ae"), 1.6f); Line(g, 58 + minus + release, 0, 55, 207, C("c5d4ae"), 1.6f);
            Ellipse(g, 55, -207, 3, 3, C("ffe2aa")); Ellipse(g, 55, 207, 3, 3, C("ffe2aa"));
            // The resting arrow is hidden for 0.48 s after the first release and is gone after the
            // second. At full draw its point is at −139 + 45 − 16 = −110, which is ArrowStart,
            // where the flying arrow takes over.
            bool releasing = t > ArrowTimes[0] && t < ArrowTimes[0] + .48; if (t < ArrowTimes[1] && !releasing) DrawArrow(g, -139 + minus, 0, 0);
            g.Restore(save);
        }

        /// <summary>
        /// In the local frame (angle in radians), the point is at x = −16, the shaft runs to 192,
        /// and the nock is at 190..198, so (x, y) lies 16 units behind the point.
        /// </summary>
        private static void DrawArrow(Graphics g, double x, double y, double angle)
        {
            GraphicsState save = g.Save(); g.TranslateTransform((float)x, (float)y); g.RotateTransform((float)(angle * 180 / Pi));
            Line(g, -2, 0, 192, 0, C("272b24"), 3); Line(g, 26, -1, 189, -1, C("edf2d6"), 1);
            Polygon(g, new[] { P(-16, 0), P(8, -6), P(3, 0), P(8, 6) }, C("c8dad0"), C("000000"), 1);
            Polygon(g, new[] { P(150, -1), P(167, -10), P(188, -8), P(179, -1) }, C("aee963"), C("000000"), 1);
            Polygon(g, new[] { P(150, 1), P(167, 10), P(188, 8), P(179, 1) }, C("66983f"), C("aacd75"), 1);
            Line(g, 190, 0, 198, 0, C("6f3c20"), 3); g.Restore(save);
        }

        /// <summary>
        /// Nothing is drawn outside 0 ≤ elapsed ≤ duration.
        /// </summary>
        private static void DrawFlash(Graphics g, Origin origin, double elapsed, double duration, double size, double seed)
        {
            if (elapsed < 0 || elapsed > duration) return;
            // Opacity fades linearly; flicker swings between 0.78 and 1.0.
            double opacity = Clamp(1 - elapsed / duration), flicker = .78 + .22 * Math.Sin(elapsed * 97 + seed);
            GraphicsState save = g.Save(); g.TranslateTransform(origin.X, origin.Y); g.RotateTransform((float)(origin.Angle * 180 / Pi));
            Glow(g, 28, 0, size * 1.05, Color.FromArgb((int)(opacity * 110), 255, 190, 75));
            // The flame shortens from size to 0.55·size, and alpha stays full for the first half.
            // At 0.3 s into the 0.4 s rifle flash, opacity is 0.25 and alpha is 127.
            double length = size * (.55 + .45 * opacity) * flicker; int alpha = (int)(255 * Math.Min(1, opacity * 2));
            Polygon(g, new[] { P(0, 0), P(length * .27, -13), P(length * .17, -28), P(length * .55, -9), P(length, -3), P(length * .66, 5), P(length * .75, 17), P(length * .32, 11), P(length * .15, 24), P(4, 5) }, Color.FromArgb(alpha, 237, 152, 31), Color.Empty, 0);
            Polygon(g, new[] { P(0, 0), P(length * .37, -7), P(length * .79, 0), P(length * .31, 7) }, Color.FromArgb(alpha, 255, 244, 200), Color.Empty, 0);
            Polygon(g, new[] { P(0, 0), P(length * .4, 0), P(length * .12, 3) }, Color.FromArgb(alpha, 255, 255, 255), Color.Empty, 0);
            g.Restore(save);
        }

        /// <summary>
        /// Six puffs per shot for 1.3 s drift right and up in design coordinates rather than along
        /// the barrel; alpha fades from 24 to zero.
        /// </summary>
        private static void DrawSmoke(Graphics g, Origin origin, double elapsed)
        {
            if (elapsed < 0 || elapsed > 1.3) return;
            for (int i = 0; i < 6; i++) { double radius = 4 + elapsed * (10 + i * 2); double x = origin.X + 10 + elapsed * (31 + i * 18); double y = origin.Y - elapsed * (25 + i * 5) + Math.Sin(i + elapsed * 4) * 7; Glow(g, x, y, radius, Color.FromArgb((int)((1 - elapsed / 1.3) * 24), 176, 195, 173)); }
        }

        /// <summary>
        /// A 0.27 s burst of nine rays 40° apart, each drawn from 45% to 100% of a growing length,
        /// plus a shrinking centre dot.
        /// </summary>
        private static void DrawImpact(Graphics g, PointF target, double dt, Color color)
        {
            if (dt < 0 || dt > .27) return;
            double opacity = 1 - dt / .27;
            for (int i = 0; i < 9; i++)
            {
                double angle = i * 2 * Pi / 9, length = 7 + dt * 110;
                Line(g, target.X + Math.Cos(angle) * length * .45, target.Y + Math.Sin(angle) * length * .45, target.X + Math.Cos(angle) * length, target.Y + Math.Sin(angle) * length, Color.FromArgb((int)(255 * opacity), color), 2.2f);
            }
            Ellipse(g, target.X, target.Y, 4 * opacity, 4 * opacity, Color.FromArgb((int)(255 * opacity), 255, 244, 191));
        }

        /// <summary>
        /// The bow's hit burst starts at BowFallTime, the moment the bullet arrives.
        /// </summary>
        private static void DrawRifleProjectile(Graphics g, double t)
        {
            double elapsed = t - RifleTime;
            if (elapsed >= 0 && elapsed < RifleFlight)
            {
                // The tail trails the head by 14% of the path and is held at the muzzle at first,
                // so the streak grows out of the barrel.
                double p = elapsed / RifleFlight, tailP = Math.Max(0, p - .14);
                PointF position = Lerp(RifleStart, BowHit, p), tail = Lerp(RifleStart, BowHit, tailP);
                Line(g, tail.X, tail.Y, position.X, position.Y, C("ffe6a6"), 3.5f);
                Ellipse(g, position.X, position.Y, 3, 2, C("fff9e3"));
            }
            DrawImpact(g, BowHit, t - BowFallTime, C("ffd37f"));
        }

        /// <summary>
        /// Each arrow flies linearly in 0.9 s, and its hit burst on the pistol starts on arrival.
        /// </summary>
        private static void DrawFlyingArrows(Graphics g, double t)
        {
            foreach (double start in ArrowTimes)
            {
                double elapsed = t - start;
                if (elapsed >= 0 && elapsed < ArrowFlight)
                {
                    PointF head = Lerp(ArrowStart, PistolHit, elapsed / ArrowFlight);
                    // This faint trail runs 20 to 200 units behind the point, along BowAngle.
                    Line(g, head.X + 20 * Math.Cos(BowAngle), head.Y + 20 * Math.Sin(BowAngle), head.X + 200 * Math.Cos(BowAngle), head.Y + 200 * Math.Sin(BowAngle), Color.FromArgb(51, 196, 230, 151), 2);
                    DrawArrow(g, head.X + 16 * Math.Cos(BowAngle), head.Y + 16 * Math.Sin(BowAngle), BowAngle);
                }
                DrawImpact(g, PistolHit, elapsed - ArrowFlight, C("ffd37f"));
            }
        }

        private void DrawLabels(Graphics g, double t)
        {
            CenterText(g, "DRALEVEX", brandFont, C("ecf4ec"), 48, 62); CenterText(g, subtitle, subtitleFont, C("a6ca9d"), 113, 34);
            // After BowFallTime the right label fades over 0.55 s to alpha 255·0.3 ≈ 76 and stays
            // there.
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush leftBrush = new SolidBrush(C("b6ee7c"))) using (SolidBrush rightBrush = new SolidBrush(Color.FromArgb((int)(255 * (1 - Clamp((t - BowFallTime) / .55) * .7)), C("b6ee7c"))))
            { g.DrawString("W · M", familyFont, leftBrush, new RectangleF(186, 637, 260, 36), format); g.DrawString("BW · BM", familyFont, rightBrush, new RectangleF(1008, 637, 260, 36), format); }
            CenterText(g, version, footerFont, C("a6ca9d"), 727, 25); CenterText(g, slogan, footerFont, C("91a696"), 756, 28);
        }

        /// <summary>
        /// Centres a single line in a 1296-wide band around x = 720, trimming long text with an
        /// ellipsis.
        /// </summary>
        private static void CenterText(Graphics g, string value, Font font, Color color, float y, float height)
        {
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(value, font, brush, new RectangleF(72, y, 1296, height), format);
        }

        /// <summary>
        /// Each shot younger than 0.36 s adds a sine rise over 55 ms times e^(−13·elapsed). For
        /// power 18 this peaks near 9.7 around 40 ms and drops from about 0.17 to zero at the
        /// cutoff.
        /// </summary>
        private static double Recoil(double t, double[] shots, double power)
        {
            double total = 0;
            foreach (double start in shots)
            {
                double elapsed = t - start; if (elapsed < 0 || elapsed >= .36) continue;
                total += power * Math.Exp(-elapsed * 13) * Math.Sin(Math.Min(1, elapsed / .055) * Pi / 2);
            }
            return total;
        }

        /// <summary>
        /// Six hex digits give RGB, and OR-ing 0xff000000 forces full opacity; invalid text throws
        /// FormatException.
        /// </summary>
        private static Color C(string hex) { return Color.FromArgb(int.Parse(hex, System.Globalization.NumberStyles.HexNumber) | unchecked((int)0xff000000)); }
        private static double Clamp(double n) { return Math.Max(0, Math.Min(1, n)); }
        private static PointF P(double x, double y) { return new PointF((float)x, (float)y); }
        /// <summary>
        /// Uses the same mapping as TranslateTransform followed by RotateTransform, so computed
        /// points land on drawn ones.
        /// </summary>
        private static PointF World(PointF b, double angle, double x, double y) { return P(b.X + x * Math.Cos(angle) - y * Math.Sin(angle), b.Y + x * Math.Sin(angle) + y * Math.Cos(angle)); }
        /// <summary>
        /// u is not clamped.
        /// </summary>
        private static PointF Lerp(PointF a, PointF b, double u) { return P(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u); }
        private static void Line(Graphics g, double x, double y, double x2, double y2, Color color, float width) { using (Pen pen = new Pen(color, width)) g.DrawLine(pen, (float)x, (float)y, (float)x2, (float)y2); }
        /// <summary>
        /// x and y are the centre; zero or negative radii draw nothing, as when DrawImpact's dot
        /// has faded out.
        /// </summary>
        private static void Ellipse(Graphics g, double x, double y, double rx, double ry, Color fill) { if (rx <= 0 || ry <= 0) return; using (SolidBrush brush = new SolidBrush(fill)) g.FillEllipse(brush, (float)(x - rx), (float)(y - ry), (float)(rx * 2), (float)(ry * 2)); }
        private static void Polygon(Graphics g, PointF[] points, Color fill, Color stroke, float width) { using (SolidBrush brush = new SolidBrush(fill)) g.FillPolygon(brush, points); if (width > 0 && !stroke.IsEmpty) using (Pen pen = new Pen(stroke, width)) g.DrawPolygon(pen, points); }
        /// <summary>
        /// Radial fade from centre colour to transparent at the rim.
        /// </summary>
        private static void Glow(Graphics g, double x, double y, double radius, Color center) { if (center.A == 0 || radius <= 0) return; using (GraphicsPath path = new GraphicsPath()) { path.AddEllipse((float)(x - radius), (float)(y - radius), (float)(radius * 2), (float)(radius * 2)); using (PathGradientBrush brush = new PathGradientBrush(path)) { brush.CenterColor = center; brush.SurroundColors = new[] { Color.FromArgb(0, center) }; brush.CenterPoint = P(x, y); g.FillPath(brush, path); } } }
        /// <summary>
        /// The caller owns and disposes the returned path.
        /// </summary>
        private static GraphicsPath RoundedRect(float x, float y, float w, float h, float radius) { GraphicsPath path = new GraphicsPath(); float d = radius * 2; path.AddArc(x, y, d, d, 180, 90); path.AddArc(x + w - d, y, d, d, 270, 90); path.AddArc(x + w - d, y + h - d, d, d, 0, 90); path.AddArc(x, y + h - d, d, d, 90, 90); path.CloseFigure(); return path; }
        public void Dispose() { rifleImage.Dispose(); pistolImage.Dispose(); background.Dispose(); brandFont.Dispose(); subtitleFont.Dispose(); familyFont.Dispose(); footerFont.Dispose(); }
        /// <summary>
        /// Design-space muzzle point and barrel angle in radians.
        /// </summary>
        private struct Origin { internal float X, Y; internal double Angle; internal Origin(PointF p, double angle) { X = p.X; Y = p.Y; Angle = angle; } }
    }
}
