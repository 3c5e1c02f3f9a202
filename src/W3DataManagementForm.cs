/*
 * Builds a two-column maintenance window whose buttons only invoke the delegates the caller passes
 * in. The form does no backup, restore, demo, reset or uninstall work itself. A null delegate
 * leaves its button disabled. The one action the form carries out itself is opening the data
 * folder it was given, and it creates that folder first. Reset and uninstall are set apart with a
 * red palette, and the back button also serves as the Escape target.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// W-09-05-00: rarely needed maintenance actions. The form only offers them; every action
    /// keeps its own confirmations, locks and messages in MainForm.
    /// </summary>
    internal sealed class W3DataManagementForm : Form
    {
        /// <summary>
        /// Shown in the folder line and opened by OpenDataFolder; a null argument becomes "", so
        /// neither the label nor the open call ever sees null.
        /// </summary>
        private readonly string dataDirectory;

        public W3DataManagementForm(Action backup, Action restore, Action createDemo, Action deleteDemo, Action resetAll, Action uninstall, string dataFolder)
        {
            dataDirectory = dataFolder ?? "";
            Text = W500Localization.ProgramText("9.5 Programm- und Datenverwaltung");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 640);
            MinimumSize = new Size(760, 560);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Seven rows: notice, folder line, three equal action rows, an 8-pixel spacer and the
            // back-button row; the spacer row gets no control and stays an empty gap.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            for (int i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));

            Label notice = new Label { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(120, 53, 15), Font = new Font("Segoe UI", 9.5F),
                Text = W500Localization.ProgramText("Enthält selten benötigte Wartungs-, Lösch- und Rücksetzfunktionen. Vor Änderungen immer eine Sicherung erstellen.") + "\r\n" + W500Localization.ProgramText("9.5 Datensicherung: Das Sicherungsziel ist frei wählbar, auch USB, Netzlaufwerk und NAS. Beim Einlesen wird die geprüfte Sicherung immer in den fest vorgegebenen Datenordner dieser W-Version übernommen. Vor dem Ersetzen wird automatisch eine Notfallsicherung angelegt."), Tag = "NO_LOCALIZE" };
            // Spanning both columns lets the long two-paragraph notice wrap across the full width
            // of the window.
            layout.Controls.Add(notice, 0, 0); layout.SetColumnSpan(notice, 2);

            Label folder = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Text = W500Localization.ProgramText("Fester Datenordner:") + " " + dataDirectory, Tag = "NO_LOCALIZE" };
            Button openFolder = ActionButton("Festen Datenordner öffnen", OpenDataFolder, false);
            layout.Controls.Add(folder, 0, 1); layout.Controls.Add(openFolder, 1, 1);

            layout.Controls.Add(ActionButton("6.3 Sicherung erstellen", backup, false), 0, 2);
            layout.Controls.Add(ActionButton("6.4 Sicherung prüfen und einlesen", restore, false), 1, 2);
            layout.Controls.Add(ActionButton("9.5.2 K2-Demodaten anlegen oder erneuern", createDemo, false), 0, 3);
            layout.Controls.Add(ActionButton("9.5.3 Nur K2-Demodaten löschen", deleteDemo, false), 1, 3);
            layout.Controls.Add(ActionButton("9.5.4 Gesamten Datenbestand zurücksetzen", resetAll, true), 0, 4);
            layout.Controls.Add(ActionButton("9.5.5 W vollständig deinstallieren", uninstall, true), 1, 4);

            // Close is passed as a method group, so the back button is built by the same
            // ActionButton path; as CancelButton it also closes the form on Escape.
            Button back = ActionButton("← Zurück", Close, false);
            layout.Controls.Add(back, 1, 6);
            CancelButton = back;
            Controls.Add(layout);
        }

        /// <summary>
        /// Each button is built here, so its text is localized once and a missing action gives a
        /// disabled button rather than a dead one; critical switches from the grey palette to the
        /// red one.
        /// </summary>
        private Button ActionButton(string text, Action action, bool critical)
        {
            Button button = new Button { Text = W500Localization.ProgramText(text), Dock = DockStyle.Fill, Margin = new Padding(6), Font = new Font("Segoe UI", 10F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, AutoEllipsis = true };
            button.BackColor = critical ? Color.FromArgb(254, 226, 226) : Color.FromArgb(226, 232, 240);
            button.ForeColor = critical ? Color.FromArgb(153, 27, 27) : Color.FromArgb(15, 23, 42);
            button.Enabled = action != null;
            // The delegate runs directly on the UI thread with no error handling of its own here,
            // so any confirmation or error message must come from the action itself.
            if (action != null) button.Click += delegate { action(); };
            return button;
        }

        private void OpenDataFolder()
        {
            try
            {
                // Creating the directory first means the shell can open it even before any data
                // have been written; with an empty path CreateDirectory throws and the catch below
                // reports it.
                Directory.CreateDirectory(dataDirectory);
                // UseShellExecute hands the folder path to the operating system shell, which opens
                // it in the file browser instead of trying to run it.
                Process.Start(new ProcessStartInfo(dataDirectory) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure is shown with the path and the exception text, and the maintenance
                // window stays open.
                W500Localization.ShowMessage("Der Datenordner konnte nicht geöffnet werden.\n\n" + dataDirectory + "\n\n" + ex.Message, "Datenordner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
