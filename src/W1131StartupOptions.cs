/*
 * Stores a two-valued startup intro choice as a key=value line in an INI file, lets the user
 * change it, and supplies localized texts for both the choice and the intro. ReadVariant and
 * WriteVariant scan the file line by line. The write path keeps every unrelated line and replaces
 * the file through a temporary copy. CreateSelectionPanel reads the saved value once, writes each
 * new combo box selection immediately, and puts the box back when the write fails; ShowSelector
 * wraps that panel in a modal dialog with a single Close button. Text picks its language from the
 * current UI index, whereas SplashText reads the Language line from the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Persistent, per-workstation selector for the startup intro variant.
    /// </summary>
    internal static class W1131StartupOptions
    {
        /// <summary>
        /// Both reading and writing match this key against the trimmed text before the first '=',
        /// ignoring case.
        /// </summary>
        internal const string SettingKey = "SplashVariant";

        /// <summary>
        /// Rows are the keys used by Text: 0 is the title and label, 1 and 2 are the combo entries
        /// in variant order (0, then 1), 3 is the note, and 4 is the save-failure message. Every
        /// row must keep eight columns, because Text can index up to column 7.
        /// </summary>
        private static readonly string[][] Labels = new string[][] {
            new string[] { "Vorspann", "Заставка", "Intro", "Intro", "Animation d’ouverture", "Animación de inicio", "Animação de abertura", "Εισαγωγική κίνηση" },
            new string[] { "Bisheriger Vorspann (Standard)", "Прежняя заставка (по умолчанию)", "Existing intro (default)", "Bestaande intro (standaard)", "Animation actuelle (par défaut)", "Animación anterior (predeterminada)", "Animação anterior (padrão)", "Προηγούμενη εισαγωγή (προεπιλογή)" },
            new string[] { "Neuer Vorspann mit Bogen", "Новая заставка с луком", "New intro with bow", "Nieuwe intro met boog", "Nouvelle animation avec arc", "Nueva animación con arco", "Nova animação com arco", "Νέα εισαγωγή με τόξο" },
            new string[] { "Gilt ab dem nächsten Start. Die Auswahl bleibt für diesen Arbeitsplatz gespeichert.", "Применяется при следующем запуске. Выбор сохраняется для этого рабочего места.", "Applies from the next start. The selection is saved for this workstation.", "Geldt vanaf de volgende start. De keuze wordt voor deze werkplek opgeslagen.", "S’applique au prochain démarrage. Le choix est enregistré pour ce poste.", "Se aplica en el próximo inicio. La selección se guarda para este puesto.", "Aplica-se no próximo início. A seleção fica guardada para este posto.", "Ισχύει από την επόμενη εκκίνηση. Η επιλογή αποθηκεύεται για αυτή τη θέση εργασίας." },
            new string[] { "Die Auswahl konnte nicht gespeichert werden. Die bisherige Einstellung bleibt gültig.", "Не удалось сохранить выбор. Прежняя настройка остаётся в силе.", "The selection could not be saved. The previous setting remains in effect.", "De keuze kon niet worden opgeslagen. De vorige instelling blijft gelden.", "Le choix n’a pas pu être enregistré. Le réglage précédent reste actif.", "No se pudo guardar la selección. Se mantiene la configuración anterior.", "Não foi possível guardar a seleção. Mantém-se a definição anterior.", "Δεν ήταν δυνατή η αποθήκευση. Παραμένει η προηγούμενη ρύθμιση." }
        };

        /// <summary>
        /// SplashText reads its Language and LanguageSchema lines from this same file, so the
        /// variant line shares the file with other settings.
        /// </summary>
        internal static string DefaultSettingsPath
        {
            /* Do not migrate or redirect this value: the selection is already
               stored in this INI file. */
            get { return Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "dashboard-w5201.ini"); }
        }

        /// <summary>
        /// Returns 0 when the file is missing or unreadable or has no matching line. When the key
        /// appears several times, the last occurrence wins. Only a value that is exactly "1" after
        /// trimming gives 1, so "SplashVariant = 2" reads as 0.
        /// </summary>
        internal static int ReadVariant(string path)
        {
            try
            {
                if (!File.Exists(path)) return 0;
                int result = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    int i = line.IndexOf('=');
                    // Lines without '=' are skipped, and so are lines with any other key; "
                    // splashvariant =1" still matches.
                    if (i < 0 || !line.Substring(0, i).Trim().Equals(SettingKey, StringComparison.OrdinalIgnoreCase)) continue;
                    result = line.Substring(i + 1).Trim() == "1" ? 1 : 0;
                }
                return result;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Throws before touching the disk unless variant is 0 or 1. Every existing key line is
        /// dropped and the other lines keep their order, with one new key line appended at the end.
        /// I/O exceptions reach the caller, which is CreateSelectionPanel's handler.
        /// </summary>
        internal static void WriteVariant(string path, int variant)
        {
            if (variant != 0 && variant != 1) throw new ArgumentOutOfRangeException("variant");
            // GetFullPath lets a bare relative file name still yield a directory; CreateDirectory
            // does nothing when the directory already exists.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);

            List<string> lines = new List<string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int i = line.IndexOf('=');
                    if (i >= 0 && line.Substring(0, i).Trim().Equals(SettingKey, StringComparison.OrdinalIgnoreCase)) continue;
                    lines.Add(line);
                }
            }
            lines.Add(SettingKey + "=" + variant.ToString());

            // The temporary file sits in the target directory so Replace or Move stays on one
            // volume. The GUID name keeps concurrent writers from colliding.
            string temporary = Path.Combine(directory, ".w1131-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllLines(temporary, lines.ToArray(), new UTF8Encoding(false));
                // File.Replace needs an existing destination, hence the branch; the null backup
                // name means no backup copy is kept.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone; this only removes
                // a copy left behind by a failed step.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// key must be 0 to 4. The language index is clamped to 0..7, so CurrentIndex 9 selects
        /// column 7 and -1 selects column 0.
        /// </summary>
        internal static string Text(int key)
        {
            return Labels[key][Math.Max(0, Math.Min(7, W500Localization.CurrentIndex))];
        }

        /// <summary>Vorspanntext in der Sprache aus der Arbeitsplatz-Einstellung.
        /// Ohne LanguageSchema=2 werden die alten Werte 1..5 um eins verschoben.</summary>
        internal static string SplashText(int key)
        {
            // Row 0 and row 1 are the two intro lines, each in the same eight-language column
            // order as Labels.
            string[][] text = new string[][] {
                new string[] { "Sportschießen & Bogensport", "Спортивная стрельба и стрельба из лука", "Shooting sports & archery", "Schietsport & boogsport", "Tir sportif et tir à l’arc", "Tiro deportivo y tiro con arco", "Tiro desportivo e tiro com arco", "Αθλητική σκοποβολή και τοξοβολία" },
                new string[] { "Entwickelt von einem Sportschützen, für Sportschützen.", "Разработано стрелком для стрелков.", "Developed by a sport shooter, for sport shooters.", "Ontwikkeld door een sportschutter, voor sportschutters.", "Développé par un tireur sportif, pour les tireurs sportifs.", "Desarrollado por un tirador deportivo, para tiradores deportivos.", "Desenvolvido por um atirador desportivo, para atiradores desportivos.", "Αναπτύχθηκε από έναν αθλητή σκοποβολής, για αθλητές σκοποβολής." }
            };
            // Stays 0 when the file is missing or unreadable (the exception is swallowed) or when
            // no Language line parses as an integer.
            int index = 0;
            try
            {
                string[] lines = File.ReadAllLines(DefaultSettingsPath);
                // The marker must make up the whole trimmed line with no spaces around '=';
                // "LanguageSchema = 2" does not count.
                bool explicitLanguageSchema = Array.Exists(lines, delegate(string line) { return line.Trim().Equals("LanguageSchema=2", StringComparison.OrdinalIgnoreCase); });
                foreach (string line in lines)
                {
                    int separator = line.IndexOf('=');
                    int v;
                    if (separator >= 0
                        && line.Substring(0, separator).Trim().Equals("Language", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(line.Substring(separator + 1).Trim(), out v))
                    {
                        // Without the marker, Language=3 becomes 4; with it, 3 stays 3. Values 0,
                        // 6 and 7 are never shifted. When several Language lines parse, the last
                        // one decides.
                        if (!explicitLanguageSchema && v >= 1 && v <= 5) v += 1; /* old numbering */
                        // Clamped to the eight columns, so Language=12 gives 7 and Language=-2
                        // gives 0.
                        index = Math.Max(0, Math.Min(7, v));
                    }
                }
            }
            catch { }
            // key must be 0 or 1; any other value throws.
            return text[key][index];
        }

        internal static void ShowSelector(IWin32Window owner)
        {
            ShowSelector(owner, DefaultSettingsPath);
        }

        /// <summary>
        /// The panel saves every change by itself, so the dialog result is never read. The dialog
        /// is disposed in the finally block, even if showing it throws.
        /// </summary>
        internal static void ShowSelector(IWin32Window owner, string settingsFile)
        {
            Form dialog = new Form();
            try
            {
                dialog.Text = Text(0);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new System.Drawing.Size(680, 240);
                dialog.MinimumSize = new System.Drawing.Size(480, 260);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;

                TableLayoutPanel layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.Padding = new Padding(12);
                layout.ColumnCount = 1;
                layout.RowCount = 2;
                layout.Tag = "NO_LOCALIZE;NO_NUMBER";
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                // The button strip gets a fixed 55-pixel row, and the selection panel fills the
                // percent row above it.
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55f));
                layout.Controls.Add(CreateSelectionPanel(settingsFile), 0, 0);

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                // Right-to-left flow puts the single Close button at the right edge.
                buttons.FlowDirection = FlowDirection.RightToLeft;
                Button close = new Button();
                close.Text = W500Localization.T("Schließen");
                close.AutoSize = true;
                close.MinimumSize = new System.Drawing.Size(135, 40);
                close.DialogResult = DialogResult.OK;
                close.Tag = "NO_LOCALIZE;NO_NUMBER";
                buttons.Controls.Add(close);
                layout.Controls.Add(buttons, 0, 1);

                dialog.Controls.Add(layout);
                // Enter and Escape both end up on the same Close button.
                dialog.AcceptButton = close;
                dialog.CancelButton = close;
                W400ThemeManager.ShowDialogPrepared(dialog, owner);
            }
            finally
            {
                if (dialog != null) dialog.Dispose();
            }
        }

        /// <summary>Embedded options editor without a nested dialog title bar or second Close control.</summary>
        internal static System.Windows.Forms.Control CreateSelectionPanel(string settingsFile)
        {
            // Three rows: 25 pixels for the label, 36 for the combo box, and the remainder for the
            // note.
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 3;
            panel.Padding = new Padding(10, 3, 10, 3);
            panel.Tag = "NO_LOCALIZE;NO_NUMBER";
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Label label = new Label();
            label.Text = Text(0);
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            label.Tag = "NO_LOCALIZE;NO_NUMBER";

            ComboBox choices = new ComboBox();
            choices.Name = "W1131SplashVariant";
            choices.Dock = DockStyle.Fill;
            choices.DropDownStyle = ComboBoxStyle.DropDownList;
            choices.Tag = "NO_LOCALIZE;NO_NUMBER";
            choices.Items.Add(Text(1));
            choices.Items.Add(Text(2));
            // ReadVariant only returns 0 or 1, which always fits the two items. The selection is
            // set before the handler is attached, so this initial assignment writes nothing. The
            // handler captures saved and keeps it as the last value that was written successfully.
            int saved = ReadVariant(settingsFile);
            choices.SelectedIndex = saved;

            Label note = new Label();
            note.Text = Text(3);
            note.Dock = DockStyle.Fill;
            note.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            note.Tag = "NO_LOCALIZE;NO_NUMBER";

            // Set only while a failed choice is being put back, so the handler ignores the change
            // it causes itself.
            bool reverting = false;
            choices.SelectedIndexChanged += delegate
            {
                // Picking the item that is already saved causes no write.
                if (reverting || choices.SelectedIndex == saved) return;
                try
                {
                    WriteVariant(settingsFile, choices.SelectedIndex);
                    // Updated only after WriteVariant returns, so saved never holds a value that
                    // failed to persist.
                    saved = choices.SelectedIndex;
                }
                catch
                {
                    reverting = true;
                    choices.SelectedIndex = saved;
                    reverting = false;
                    // The message appears after the revert, so the box already shows the setting
                    // that stays in effect.
                    MessageBox.Show(panel.FindForm(), Text(4), Text(0), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(choices, 0, 1);
            panel.Controls.Add(note, 0, 2);
            return panel;
        }
    }
}
