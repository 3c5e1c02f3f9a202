/*
 * Converts millimetres to pixels and builds two small modal dialogs in code. The DPI comes from
 * Control.DeviceDpi, which is looked up once by reflection, or else from the screen's DPI, which
 * is read once and then kept in a static field. Both dialogs use MakeButton for their buttons and
 * are shown through W400ThemeManager.ShowDialogPrepared with this form as owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Millimetres at the control's DPI, rounded to whole pixels (halves away from zero). Five
        /// millimetres give 19 px at 96 DPI and 28 px at 144 DPI.
        /// </summary>
        internal static int W2309LogicalMillimetres(Control control, double millimetres)
        {
            // At 120 DPI, 5 mm gives 5 × 120 / 25.4 = 23.62, which rounds to 24 px. AwayFromZero
            // only matters at an exact .5.
            return (int)Math.Round(millimetres * W2309DeviceDpi(control) / 25.4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Millimetres in logical pixels at 96 DPI, for values that the form scales itself later.
        /// </summary>
        internal static int W2309LogicalMillimetres(double millimetres)
        {
            // 10 mm gives 10 × 96 / 25.4 = 37.795, which rounds to 38 logical pixels.
            return (int)Math.Round(millimetres * 96.0 / 25.4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Control.DeviceDpi where the framework has it (.NET Framework 4.7 and later, not Mono).
        /// </summary>
        private static readonly System.Reflection.PropertyInfo W2309DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");
        /// <summary>
        /// Cached screen DPI shared by all callers; 0 means not read yet.
        /// </summary>
        private static int w2309ScreenDpi;

        /// <summary>
        /// The control's DeviceDpi; where the framework has none, the screen's horizontal DPI, read
        /// once. Anything unreadable counts as 96.
        /// </summary>
        internal static int W2309DeviceDpi(Control control)
        {
            try
            {
                if (control != null && W2309DeviceDpiProperty != null)
                {
                    // The boxed value is unboxed to int. Zero or a negative value falls through to
                    // the screen DPI.
                    int deviceDpi = (int)W2309DeviceDpiProperty.GetValue(control, null);
                    if (deviceDpi > 0) return deviceDpi;
                }
                if (w2309ScreenDpi <= 0)
                {
                    // A Graphics for a zero window handle measures the screen. A non-positive DpiX
                    // is stored as 96, so the screen is only queried once.
                    using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero))
                        w2309ScreenDpi = screen.DpiX > 0 ? (int)Math.Round(screen.DpiX) : 96;
                }
                return w2309ScreenDpi;
            }
            catch { return 96; }
        }

        /// <summary>
        /// Shows a finished, already translated text read-only, with copying to the clipboard.
        /// </summary>
        internal void ShowTextPreview(string title, string text)
        {
            using (Form form = new Form())
            {
                form.Text = title ?? "";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(860, 640);
                form.MinimumSize = new Size(520, 360);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12) };
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                // Line endings are normalised in two steps so mixed input is not doubled:
                // "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc", which the multiline
                // TextBox shows as three lines.
                TextBox content = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Font = new Font("Segoe UI", 10F), BackColor = Color.White, Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), Tag = "NO_LOCALIZE" };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button close = MakeButton("Schließen", null, true);
                close.DialogResult = DialogResult.OK;
                // Copying is skipped for empty text, and clipboard exceptions are swallowed so the
                // dialog stays open.
                Button copy = MakeButton("Kopieren", delegate { try { if (content.Text.Length > 0) Clipboard.SetText(content.Text); } catch { } });
                // RightToLeft flow puts the first added control on the right, so Schließen sits
                // right of Kopieren.
                buttons.Controls.Add(close); buttons.Controls.Add(copy);
                root.Controls.Add(content, 0, 0); root.Controls.Add(buttons, 0, 1);
                form.Controls.Add(root);
                // Enter and Escape both close the preview through the same button.
                form.AcceptButton = close; form.CancelButton = close;
                // Places the caret at the start with nothing selected, so the text does not open
                // fully highlighted.
                content.Select(0, 0);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Asks for one line of text. Returns the trimmed entry, or "" when cancelled.
        /// </summary>
        internal string PromptText(string title, string prompt, string initial)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = title ?? "";
                dialog.StartPosition = FormStartPosition.CenterParent;
                // A fixed client size and FixedDialog border make the prompt non-resizable.
                dialog.ClientSize = new Size(520, 160);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(14) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                Label label = new Label { Dock = DockStyle.Fill, Text = prompt ?? "", TextAlign = ContentAlignment.MiddleLeft };
                TextBox input = new TextBox { Dock = DockStyle.Fill, Text = initial ?? "", Tag = "NO_LOCALIZE" };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("OK", null, true);
                Button cancel = MakeButton("Abbrechen", null, false);
                ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                // With RightToLeft flow, Abbrechen ends up rightmost and OK to its left.
                buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
                root.Controls.Add(label, 0, 0); root.Controls.Add(input, 0, 1); root.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(root);
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // Only OK returns the text, trimmed. Cancel, Escape or closing the window all give
                // "", so an empty entry cannot be told apart from a cancel.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) == DialogResult.OK) return input.Text.Trim();
            }
            return "";
        }
    }
}
