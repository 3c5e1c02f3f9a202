/*
 * Rescales the shot times of the startup sound to the chosen display duration, and adds a themed
 * colour button in the top right corner of the splash form.
 */
using System;
using System.Windows.Forms;
namespace SchiesssportManagerW
{
    internal static class W2300StartupTimeline
    {
        /// <summary>
        /// These are the shot times in seconds within the source recording; W2300StartupAudio cuts
        /// its segments between consecutive entries, so the values must stay in ascending order.
        /// </summary>
        internal static readonly double[] OriginalShots = { .90, 1.65, 2.40, 3.50, 4.75 };
        internal static double[] ShotTimes(double duration)
        {
            // The duration is clamped to between 5 and 10 seconds, and every time is scaled so the
            // last shot lands one second before the end; for example, 6 s puts the last shot at
            // 5.0 and the first at about 0.947.
            double d = Math.Max(5, Math.Min(10, duration));
            var result = new double[OriginalShots.Length];
            for (int i = 0; i < result.Length; i++) result[i] = OriginalShots[i] / 4.75 * (d - 1);
            return result;
        }
        internal static Button CreateColorButton(Form form, Action open)
        {
            var button = new Button { Name = "W2300SplashColor", Text = W1131StartupOptions.SplashText(7), AutoSize = true,
                MinimumSize = new System.Drawing.Size(82, 36), Height = 36, Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat, Tag = "NO_LOCALIZE;NO_NUMBER", AccessibleName = W1131StartupOptions.SplashText(3) };
            button.Click += (_, __) => open();
            form.Controls.Add(button);
            // The button keeps an 18-pixel right margin, never moves left of x = 10 and stays at y
            // = 14; the placement runs again whenever the form or the button changes size.
            Action position = () => button.Location = new System.Drawing.Point(Math.Max(10, form.ClientSize.Width - button.Width - 18), 14);
            form.SizeChanged += (_, __) => position();
            button.SizeChanged += (_, __) => position();
            position();
            return button;
        }
        internal static void ApplyButtonTheme(Button button, W400ThemeManager.ThemeDefinition theme)
        { button.BackColor = theme.Surface; button.ForeColor = theme.Text; button.FlatAppearance.BorderColor = theme.Accent; }
    }
}
