/*
 * Replaces the native borders of buttons, group boxes, bordered panels and grids, and of controls
 * marked "W_UNIFORM_FRAME", with a rounded border drawn in a Paint handler. Apply stores the color
 * in a shared static field and walks the control tree. Each matching control has its native border
 * flattened, gets the Paint handler once, and has its color recorded in a FrameState kept in a
 * ConditionalWeakTable. Buttons also receive a rounded Region that is rebuilt on SizeChanged.
 * Controls carrying SuppressFrameMarker lose any attached handler, region and native border, but
 * their children are still processed, and a control is invalidated only when something actually
 * changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Einheitliche, abgerundete Rahmen für Schaltflächen, Gruppen und
    /// umrandete Panels bzw. Tabellen. Native Rahmen werden dabei entfernt.
    /// </summary>
    internal static class W1814UniformFrames
    {
        /// <summary>
        /// The pen is centered on the path, so 2.4 pixels fall on each side; with the 3.5 inset
        /// used when drawing, the stroke stays inside the client area.
        /// </summary>
        internal const float BorderWidth = 4.8f;
        /// <summary>
        /// Corner radius of the painted frame; the clipping region of a button is built with 14
        /// instead.
        /// </summary>
        internal const int Radius = 12;
        /// <summary>
        /// Compared against AccessibleDescription, ignoring case.
        /// </summary>
        internal const string SuppressFrameMarker = "W_NO_UNIFORM_FRAME";

        /// <summary>
        /// Weak keys: an entry does not keep its control alive and disappears together with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, FrameState> FrameStates =
            new ConditionalWeakTable<Control, FrameState>();
        /// <summary>
        /// Shared by every Apply call. PaintUniformFrame falls back to it for controls that have no
        /// stored color.
        /// </summary>
        private static Color currentBorderColor = Color.FromArgb(120, 190, 225);

        /// <summary>
        /// A null or disposed root is ignored, and the shared color stays unchanged.
        /// </summary>
        public static void Apply(Control root, Color borderColor)
        {
            if (root == null || root.IsDisposed)
            {
                return;
            }
            currentBorderColor = borderColor;
            ApplyRecursive(root);
        }

        private static void ApplyRecursive(Control control)
        {
            if (control == null || control.IsDisposed)
            {
                return;
            }
            // A suppressed control loses its frame, but its children are still visited, so a child
            // can keep a frame of its own.
            if (string.Equals(control.AccessibleDescription, SuppressFrameMarker, StringComparison.OrdinalIgnoreCase))
            {
                RemoveFrame(control);
                foreach (Control child in control.Controls)
                {
                    ApplyRecursive(child);
                }
                return;
            }

            bool isButton = control is Button;
            bool isGroupBox = control is GroupBox;
            bool hasPanelBorder = HasExistingPanelBorder(control);
            DataGridView grid = control as DataGridView;
            bool hasGridBorder = grid != null && grid.BorderStyle != BorderStyle.None;
            bool isMarked = string.Equals(control.AccessibleDescription, "W_UNIFORM_FRAME", StringComparison.OrdinalIgnoreCase);
            FrameState state;
            // Keeps framing controls whose native border was already set to None by an earlier
            // pass; without this, a panel or grid would no longer be detected the second time.
            bool hasKnownFrame = FrameStates.TryGetValue(control, out state) && state.ExistingFrame;

            if (isButton || isGroupBox || hasPanelBorder || hasGridBorder || isMarked || hasKnownFrame)
            {
                if (state == null)
                {
                    // GetValue creates an entry only when none exists for this control.
                    state = FrameStates.GetValue(control, delegate(Control key) { return new FrameState(); });
                }
                // changed collects first-time framing, border normalization, handler attachment
                // and a color change; Invalidate runs only if any of these happened.
                bool changed = !state.ExistingFrame;
                state.ExistingFrame = true;
                changed |= NormalizeNativeBorder(control);
                changed |= Attach(control, state);
                // A later Apply with a new color updates each framed control's state and forces a
                // repaint.
                if (!state.HasBorderColor || state.BorderColor != currentBorderColor)
                {
                    state.HasBorderColor = true;
                    state.BorderColor = currentBorderColor;
                    changed = true;
                }
                if (changed)
                {
                    control.Invalidate();
                }
            }

            // Children are visited whether or not this control matched.
            foreach (Control child in control.Controls)
            {
                ApplyRecursive(child);
            }
        }

        /// <summary>
        /// Undoes the work of ApplyRecursive and clears ExistingFrame, so hasKnownFrame stops
        /// matching. Panels and grids end up with BorderStyle None, which means no border of any
        /// kind. A button keeps its flat style.
        /// </summary>
        private static void RemoveFrame(Control control)
        {
            bool changed = false;
            FrameState state;
            if (FrameStates.TryGetValue(control, out state))
            {
                if (state.PaintAttached)
                {
                    control.Paint -= PaintUniformFrame;
                    state.PaintAttached = false;
                    changed = true;
                }
                if (state.ExistingFrame)
                {
                    state.ExistingFrame = false;
                    changed = true;
                }
                if (state.RegionAttached)
                {
                    control.SizeChanged -= UpdateRoundedRegion;
                    state.RegionAttached = false;
                    // The old region is disposed only after the control no longer refers to it.
                    Region previous = control.Region;
                    control.Region = null;
                    if (previous != null)
                    {
                        previous.Dispose();
                    }
                    changed = true;
                }
            }
            Panel panel = control as Panel;
            if (panel != null && panel.BorderStyle != BorderStyle.None)
            {
                panel.BorderStyle = BorderStyle.None;
                changed = true;
            }
            DataGridView grid = control as DataGridView;
            if (grid != null && grid.BorderStyle != BorderStyle.None)
            {
                grid.BorderStyle = BorderStyle.None;
                changed = true;
            }
            if (changed)
            {
                control.Invalidate();
            }
        }

        private static bool HasExistingPanelBorder(Control control)
        {
            Panel panel = control as Panel;
            return panel != null && panel.BorderStyle != BorderStyle.None;
        }

        /// <summary>
        /// Returns true when something changed. Buttons become flat with a zero border size; group
        /// boxes pass through unchanged.
        /// </summary>
        private static bool NormalizeNativeBorder(Control control)
        {
            bool changed = false;
            Button button = control as Button;
            if (button != null)
            {
                if (button.FlatStyle != FlatStyle.Flat)
                {
                    button.FlatStyle = FlatStyle.Flat;
                    changed = true;
                }
                if (button.FlatAppearance.BorderSize != 0)
                {
                    button.FlatAppearance.BorderSize = 0;
                    changed = true;
                }
                return changed;
            }
            Panel panel = control as Panel;
            if (panel != null && panel.BorderStyle != BorderStyle.None)
            {
                panel.BorderStyle = BorderStyle.None;
                changed = true;
            }
            DataGridView grid = control as DataGridView;
            if (grid != null && grid.BorderStyle != BorderStyle.None)
            {
                grid.BorderStyle = BorderStyle.None;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Returns false when the handler is already attached, so repeated Apply calls never
        /// subscribe twice.
        /// </summary>
        private static bool Attach(Control control, FrameState state)
        {
            if (state.PaintAttached)
            {
                return false;
            }
            state.PaintAttached = true;
            control.Paint += PaintUniformFrame;
            AttachRoundedRegion(control, state);
            return true;
        }

        private static void AttachRoundedRegion(Control control, FrameState state)
        {
            if (!NeedsRoundedRegion(control) || state.RegionAttached)
            {
                return;
            }
            state.RegionAttached = true;
            control.SizeChanged += UpdateRoundedRegion;
            ApplyRoundedRegion(control, state);
        }

        /// <summary>
        /// Only buttons get a clipping region.
        /// </summary>
        private static bool NeedsRoundedRegion(Control control)
        {
            return control is Button;
        }

        private static void UpdateRoundedRegion(object sender, EventArgs e)
        {
            Control control = sender as Control;
            if (control == null || control.IsDisposed)
            {
                return;
            }
            FrameState state;
            if (FrameStates.TryGetValue(control, out state))
            {
                ApplyRoundedRegion(control, state);
            }
        }

        /// <summary>
        /// Skips controls smaller than 8 pixels, and skips rebuilding while a region exists for the
        /// same size. For a 100x40 button, the bounds are 0.25, 0.25, 99.5, 39.5, with corner
        /// diameter 28.
        /// </summary>
        private static void ApplyRoundedRegion(Control control, FrameState state)
        {
            if (control.ClientSize.Width < 8 || control.ClientSize.Height < 8)
            {
                return;
            }
            if (control.Region != null && state.RoundedRegionSize == control.ClientSize)
            {
                return;
            }
            RectangleF bounds = new RectangleF(
                0.25f,
                0.25f,
                Math.Max(1f, control.ClientSize.Width - 0.5f),
                Math.Max(1f, control.ClientSize.Height - 0.5f));
            using (GraphicsPath path = BuildPath(bounds, 14))
            {
                Region previous = control.Region;
                // The new region is assigned before the old one is disposed.
                control.Region = new Region(path);
                if (previous != null)
                {
                    previous.Dispose();
                }
                state.RoundedRegionSize = control.ClientSize;
            }
        }

        private static void PaintUniformFrame(object sender, PaintEventArgs e)
        {
            Control control = sender as Control;
            // The same 8-pixel minimum as the region: tiny controls get no frame.
            if (control == null || control.IsDisposed || control.ClientSize.Width < 8 || control.ClientSize.Height < 8)
            {
                return;
            }
            FrameState state;
            Color color = FrameStates.TryGetValue(control, out state) && state.HasBorderColor
                ? state.BorderColor
                : currentBorderColor;
            GroupBox group = control as GroupBox;
            if (group != null)
            {
                PaintGroupBox(group, e, color);
                return;
            }
            DrawFrame(e.Graphics, control.ClientRectangle, color);
        }

        /// <summary>
        /// Clears the whole background and then draws the frame and caption itself. For a text
        /// height of 17 and a font height of 15, headerHeight is max(19, 21) = 21 and top is 3 +
        /// 10.5 = 13.5, so the frame line runs through the middle of the caption.
        /// </summary>
        private static void PaintGroupBox(GroupBox group, PaintEventArgs e, Color borderColor)
        {
            e.Graphics.Clear(group.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            string text = group.Text ?? string.Empty;
            Size textSize = TextRenderer.MeasureText(text, group.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            int headerHeight = Math.Max(textSize.Height + 2, group.Font.Height + 6);
            float inset = 3.5f;
            float top = string.IsNullOrEmpty(text) ? inset : 3f + headerHeight / 2f;
            RectangleF bounds = new RectangleF(
                inset,
                top,
                Math.Max(1f, group.ClientSize.Width - inset * 2f),
                Math.Max(1f, group.ClientSize.Height - top - inset));
            using (GraphicsPath path = BuildPath(bounds, Radius))
            using (Pen pen = new Pen(borderColor, BorderWidth))
            {
                pen.Alignment = PenAlignment.Center;
                e.Graphics.DrawPath(pen, path);
            }
            if (!string.IsNullOrEmpty(text))
            {
                // Fills from x=12, textSize.Width + 12 wide, to hide the frame line behind the
                // caption, which is drawn from x=16.
                Rectangle background = new Rectangle(Radius, 3, textSize.Width + Radius, headerHeight);
                using (SolidBrush brush = new SolidBrush(group.BackColor))
                {
                    e.Graphics.FillRectangle(brush, background);
                }
                TextRenderer.DrawText(
                    e.Graphics,
                    text,
                    group.Font,
                    new Rectangle(16, 3, textSize.Width + 6, headerHeight),
                    group.ForeColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// For a 200x100 client area, the path bounds are 3.5, 3.5, 192.5, 92.5.
        /// </summary>
        private static void DrawFrame(Graphics graphics, Rectangle clientRectangle, Color color)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float inset = 3.5f;
            RectangleF bounds = new RectangleF(
                inset,
                inset,
                Math.Max(1f, clientRectangle.Width - inset * 2f - 0.5f),
                Math.Max(1f, clientRectangle.Height - inset * 2f - 0.5f));
            using (GraphicsPath path = BuildPath(bounds, Radius))
            using (Pen pen = new Pen(color, BorderWidth))
            {
                pen.Alignment = PenAlignment.Center;
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Radius 12 gives diameter 24, clamped to the shorter side, so a 20-pixel-tall rectangle
        /// gets semicircular ends. The arcs run clockwise from the top left, AddArc joins them with
        /// straight edges, and CloseFigure adds the left edge.
        /// </summary>
        private static GraphicsPath BuildPath(RectangleF rectangle, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Max(2f, radius * 2f);
            diameter = Math.Min(diameter, Math.Min(rectangle.Width, rectangle.Height));
            RectangleF arc = new RectangleF(rectangle.X, rectangle.Y, diameter, diameter);
            path.AddArc(arc, 180f, 90f);
            arc.X = rectangle.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = rectangle.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = rectangle.Left;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// These flags let Apply and RemoveFrame run repeatedly without double subscriptions.
        /// RoundedRegionSize remembers the client size of the last region that was built.
        /// </summary>
        private sealed class FrameState
        {
            public bool ExistingFrame;
            public bool PaintAttached;
            public bool RegionAttached;
            public bool HasBorderColor;
            public Color BorderColor;
            public Size RoundedRegionSize;
        }
    }
}
