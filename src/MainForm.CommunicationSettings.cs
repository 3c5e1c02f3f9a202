/*
 * Shows a modal dialog for the communication and output settings, which are loaded from the data
 * directory and edited in a four-column grid. The controls are filled from the loaded settings
 * object but do not write back to it while the user edits. The apply delegate copies the control
 * values into that object only when Save is clicked, and the object is then stored. Closing with
 * the back button therefore discards all edits. An error from applying or saving is shown as a
 * message, and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        private void ShowW2007CommunicationSettings()
        {
            var settings = W2007CommunicationStorage.Load(dataDirectory);
            using (var form = new Form())
            {
                form.Text = "9.7 " + W2007Text.T("E-Mail- und Ausgabeeinstellungen");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1000, 390);
                form.MinimumSize = new Size(860, 350);
                // The grid has four columns and five rows: three field rows, one note row and one
                // button row. FixedSize stops the grid from adding rows or columns, so every
                // control must be placed in an explicit cell inside these bounds.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), ColumnCount = 4, RowCount = 5, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // The three 52-pixel rows hold the field pairs. The percent row gives all leftover
                // height to the note, and the 64-pixel row holds the buttons.
                for (int i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
                var enabled = new CheckBox { Checked = settings.Enabled, Dock = DockStyle.Fill, Text = "Bereich 8.0 aktiv" };
                var defaultMode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                defaultMode.Items.AddRange(new object[] { "E-Mail-Programm", "PDF" });
                // A stored value that matches neither item leaves the selection empty.
                // Convert.ToString then turns the null selection into an empty string on save.
                defaultMode.SelectedItem = settings.DefaultOutputMode;
                var internalRecipients = new TextBox { Dock = DockStyle.Fill, Text = settings.InternalRecipients };
                // The stored days are clamped before they are assigned, because a Value outside
                // Minimum and Maximum would throw. For example, 5000 is shown as 3650 and -3 is
                // shown as 0.
                var retention = new NumericUpDown { Dock = DockStyle.Left, Width = 140, Minimum = 0, Maximum = 3650, Value = Math.Min(3650, Math.Max(0, settings.RetentionDays)) };
                var note = new Label { Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Text = "W baut keine Internetverbindung auf und versendet nichts automatisch. E-Mail-Ausgaben werden als Entwurf an Ihr Standard-Mailprogramm übergeben; dort prüfen und senden Sie selbst." };
                AddW2007PairRow(layout, 0, "Funktionsschalter", enabled, "Standard-Ausgabe", defaultMode);
                AddW2007WideRow(layout, 1, "Interne Empfänger", internalRecipients);
                // The empty label fills the right-hand pair so that this row has the same
                // four-cell shape as row 0.
                AddW2007PairRow(layout, 2, "Aufbewahrung in Tagen (0 = unbegrenzt)", retention, "", new Label());
                layout.Controls.Add(note, 0, 3); layout.SetColumnSpan(note, 4);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                // The button is created without a handler. Its click handler is attached below,
                // after the apply delegate exists.
                var save = MakeButton(W2007Text.T("Speichern"), null, true);
                var back = MakeButton("← " + W2007Text.T("Zurück"), (a, b) => form.Close(), false);
                // The delegate changes the loaded settings object in place. It trims the
                // recipients and truncates the decimal spinner value to int.
                Action apply = delegate
                {
                    settings.Enabled = enabled.Checked;
                    settings.DefaultOutputMode = Convert.ToString(defaultMode.SelectedItem);
                    settings.InternalRecipients = internalRecipients.Text.Trim();
                    settings.RetentionDays = (int)retention.Value;
                };
                save.Click += delegate
                {
                    // The steps run in order: apply, save, confirm, close. If Save throws, the
                    // dialog stays open with the edits still in the controls, but the in-memory
                    // settings object has already been changed.
                    try { apply(); W2007CommunicationStorage.Save(dataDirectory, settings); W500Localization.ShowMessage("Einstellungen wurden gespeichert."); form.Close(); }
                    catch (Exception ex) { W500Localization.ShowMessage(ex.Message, "Einstellungen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };
                // With right-to-left flow, the first control added sits at the far right. Back is
                // therefore rightmost and Save appears to its left.
                buttons.Controls.Add(back); buttons.Controls.Add(save);
                layout.Controls.Add(buttons, 0, 4); layout.SetColumnSpan(buttons, 4);
                form.Controls.Add(layout);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
