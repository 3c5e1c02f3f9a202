/*
 * A panel whose padding is stored in millimetres and converted to device pixels on every layout
 * pass, optionally with a margin fixed in 96-DPI pixels plus extra millimetres at the bottom. The
 * constructors clamp negative values to zero and fill the parent. With drawUniformFrame they mark
 * the panel for W1814UniformFrames and give it a FixedSingle border. ApplyDeviceMetrics performs
 * all conversions, guarded by a flag because setting Padding or Margin can start another layout.
 */
using System;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Panel mit festen, in Millimetern angegebenen Innenabständen,
    /// die an die DPI des Geräts angepasst werden.
    /// </summary>
    internal sealed class W2309FixedInsetPanel : Panel
    {
        /// <summary>
        /// Set once in the constructor and never negative.
        /// </summary>
        private readonly double paddingLeftMillimetres;
        private readonly double paddingTopMillimetres;
        private readonly double paddingRightMillimetres;
        private readonly double paddingBottomMillimetres;
        /// <summary>
        /// Only read after FixMargin has set keepFixedMargin.
        /// </summary>
        private Padding fixedLogicalMargin;
        private double fixedMarginBottomExtraMillimetres;
        private bool keepFixedMargin;
        /// <summary>
        /// Re-entry guard for ApplyDeviceMetrics.
        /// </summary>
        private bool applyingDeviceMetrics;

        internal W2309FixedInsetPanel(
            double leftMillimetres,
            double topMillimetres,
            double rightMillimetres,
            double bottomMillimetres,
            bool drawUniformFrame)
        {
            paddingLeftMillimetres = Math.Max(0d, leftMillimetres);
            paddingTopMillimetres = Math.Max(0d, topMillimetres);
            paddingRightMillimetres = Math.Max(0d, rightMillimetres);
            paddingBottomMillimetres = Math.Max(0d, bottomMillimetres);
            Dock = DockStyle.Fill;
            /* Kleiner Standardabstand; mit FixMargin wird die Margin exakt fixiert. */
            Margin = new Padding(3);
            // Applied at once so Padding is right before the first layout.
            ApplyDeviceMetrics();

            if (drawUniformFrame)
            {
                // Matches the marker W1814UniformFrames looks for. The FixedSingle border also
                // makes this a bordered panel there, and that border is then replaced by the drawn
                // frame.
                AccessibleDescription = "W_UNIFORM_FRAME";
                BorderStyle = BorderStyle.FixedSingle;
            }
        }

        /// <summary>
        /// Konstruktor für Innenabstände in logischen 96-DPI-Pixeln.
        /// </summary>
        internal W2309FixedInsetPanel(
            Padding logical96Padding,
            bool drawUniformFrame)
            : this(
                Logical96PixelsToMillimetres(logical96Padding.Left),
                Logical96PixelsToMillimetres(logical96Padding.Top),
                Logical96PixelsToMillimetres(logical96Padding.Right),
                Logical96PixelsToMillimetres(logical96Padding.Bottom),
                drawUniformFrame)
        {
        }

        /// <summary>
        /// Recomputed before the base layout arranges children, so a DPI change is reflected in the
        /// same pass.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            ApplyDeviceMetrics();
            base.OnLayout(levent);
        }

        /// <summary>
        /// Margin values are 96-DPI pixels. The bottom extra is in millimetres, is added after
        /// scaling, and is clamped at zero. Once called, the fixed margin stays in effect.
        /// </summary>
        internal void FixMargin(Padding logicalMargin, double bottomExtraMillimetres)
        {
            fixedLogicalMargin = logicalMargin;
            fixedMarginBottomExtraMillimetres = Math.Max(0d, bottomExtraMillimetres);
            keepFixedMargin = true;
            ApplyDeviceMetrics();
        }

        /// <summary>
        /// Null is ignored. Content fills the padded area with no margin of its own.
        /// </summary>
        internal void AddContent(Control content)
        {
            if (content == null)
            {
                return;
            }
            content.Dock = DockStyle.Fill;
            content.Margin = new Padding(0);
            Controls.Add(content);
        }

        private void ApplyDeviceMetrics()
        {
            if (applyingDeviceMetrics)
            {
                return;
            }
            applyingDeviceMetrics = true;
            try
            {
                Padding desired = new Padding(
                    MainForm.W2309LogicalMillimetres(this, paddingLeftMillimetres),
                    MainForm.W2309LogicalMillimetres(this, paddingTopMillimetres),
                    MainForm.W2309LogicalMillimetres(this, paddingRightMillimetres),
                    MainForm.W2309LogicalMillimetres(this, paddingBottomMillimetres));
                // Assigned only when different, to avoid starting layouts that are not needed.
                if (!Padding.Equals(desired))
                {
                    Padding = desired;
                }
                if (keepFixedMargin)
                {
                    // An unreadable DPI is treated as 96, that is, no scaling.
                    int dpi = MainForm.W2309DeviceDpi(this);
                    Func<int, int> scale = delegate(int value)
                    {
                        // At 144 DPI, a margin of 5 becomes 7.5, which rounds away from zero to 8.
                        return (int)Math.Round(value * dpi / 96.0, MidpointRounding.AwayFromZero);
                    };
                    Padding desiredMargin = new Padding(
                        scale(fixedLogicalMargin.Left),
                        scale(fixedLogicalMargin.Top),
                        scale(fixedLogicalMargin.Right),
                        scale(fixedLogicalMargin.Bottom) +
                            MainForm.W2309LogicalMillimetres(this, fixedMarginBottomExtraMillimetres));
                    if (!Margin.Equals(desiredMargin))
                    {
                        Margin = desiredMargin;
                    }
                }
            }
            finally
            {
                applyingDeviceMetrics = false;
            }
        }

        /// <summary>
        /// 96 pixels equal 25.4 mm, so 12 pixels give 3.175 mm; negative input gives 0.
        /// </summary>
        private static double Logical96PixelsToMillimetres(int pixels)
        {
            return Math.Max(0, pixels) * 25.4d / 96.0d;
        }
    }
}
