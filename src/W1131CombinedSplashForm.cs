/*
 * Shows a borderless, topmost splash that fills the monitor under the cursor, draws each frame
 * through a separate renderer, plays an embedded sound and then closes itself after a fixed time.
 * The constructor builds the renderer and loads the audio into memory before the form is
 * displayed. OnShown starts the stopwatch, the sound and a 16 ms timer, once. Each tick either
 * invalidates the form, so OnPaint renders the scene at the elapsed stopwatch time, or closes it
 * once the duration is reached.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// W-1.1.3.1 Startsplash für Sportschützen und Bogenschützen.
    /// </summary>
    internal sealed class W1131CombinedSplashForm : Form
    {
        /// <summary>
        /// The tick handler compares elapsed stopwatch seconds with this value, so the form closes
        /// on the first tick at or after 8.1 s.
        /// </summary>
        internal const double DurationSeconds = 8.1D;
        internal const string RifleResource = "SchiesssportManagerW.W1131Combined.Rifle.png";
        internal const string PistolResource = "SchiesssportManagerW.W1131Combined.Pistol.png";
        internal const string AudioResource = "SchiesssportManagerW.W1131Combined.Audio.wav";

        private readonly Timer animationTimer;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly W1131CombinedSplashRenderer scene;
        /// <summary>
        /// Holds an in-memory copy of the embedded WAV that the player reads from; it is disposed
        /// together with the player.
        /// </summary>
        private MemoryStream audioStream;
        private SoundPlayer player;
        /// <summary>
        /// Set only when the duration has elapsed; OnFormClosing uses it to tell a timed close from
        /// a user close.
        /// </summary>
        private bool completed;
        /// <summary>
        /// Guards OnShown so the clock, sound and timer start at most once.
        /// </summary>
        private bool started;

        internal W1131CombinedSplashForm()
            : this(Screen.FromPoint(Cursor.Position), W500Localization.ProgramText("Sportschießen & Bogensport"), W500Localization.ProgramText("Entwickelt von einem Sportschützen, für Sportschützen."), "W-1.1.3.1")
        {
        }

        internal W1131CombinedSplashForm(Screen monitor, string subtitle, string slogan, string version)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // A null monitor falls back to the primary screen.
            Bounds = (monitor ?? Screen.PrimaryScreen).Bounds;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;
            TopMost = true;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Text = "NORDWERK";
            BackColor = Color.FromArgb(7, 21, 14);
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            scene = new W1131CombinedSplashRenderer(subtitle, slogan, version);
            PrepareAudio();

            animationTimer = new Timer { Interval = 16 };
            animationTimer.Tick += OnAnimationTick;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (started)
            {
                return;
            }

            started = true;
            // The clock has not started yet, so this synchronous paint draws the frame for time
            // zero before the sound begins.
            Refresh();
            clock.Start();
            try
            {
                if (player != null)
                {
                    // Play returns without waiting, so the animation runs alongside the sound.
                    player.Play();
                }
            }
            catch
            {
                // Der Startvorgang von W bleibt auch ohne Audiowiedergabe möglich.
            }
            animationTimer.Start();
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            if (clock.Elapsed.TotalSeconds >= DurationSeconds)
            {
                completed = true;
                animationTimer.Stop();
                Close();
                return;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            RenderAt(e.Graphics, ClientSize, clock.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Takes the viewport and time explicitly, so a frame can be drawn for any moment
        /// regardless of the stopwatch.
        /// </summary>
        internal void RenderAt(Graphics graphics, Size viewport, double timeSeconds)
        {
            scene.RenderAt(graphics, viewport, timeSeconds);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user close requests are cancelled; other close reasons still close the form
            // before the duration ends.
            if (!completed && e.CloseReason == CloseReason.UserClosing)
            {
                // Die Sequenz ist bewusst atomar: kein vorzeitiges Schließen per Benutzeraktion.
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        private void PrepareAudio()
        {
            try
            {
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(AudioResource))
                {
                    if (source == null)
                    {
                        return;
                    }
                    audioStream = new MemoryStream();
                    source.CopyTo(audioStream);
                }
                audioStream.Position = 0L;
                player = new SoundPlayer(audioStream);
                // Load reads the stream synchronously, so a broken resource fails here, inside the
                // try, rather than later in OnShown.
                player.Load();
            }
            catch
            {
                // On any failure both fields end up null, so OnShown simply skips playback.
                if (player != null)
                {
                    player.Dispose();
                    player = null;
                }
                if (audioStream != null)
                {
                    audioStream.Dispose();
                    audioStream = null;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                clock.Stop();
                if (animationTimer != null)
                {
                    animationTimer.Stop();
                    animationTimer.Dispose();
                }
                if (player != null)
                {
                    // An exception from Stop is ignored so that the remaining resources are still
                    // disposed.
                    try { player.Stop(); } catch { }
                    player.Dispose();
                    player = null;
                }
                if (audioStream != null)
                {
                    audioStream.Dispose();
                    audioStream = null;
                }
                if (scene != null)
                {
                    scene.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
