/*
 * Maintenance tasks for the main form: a one-time copy of legacy data into the stable data folder,
 * verified backup copies with SHA-256 checksums, and several modal dialogs (quality audit,
 * glossary, maintenance center, network assistant). The migration uses ContainsAnyFile to decide
 * whether to run and CopyDirectoryRecursive to do the copying. The maintenance center is a hub:
 * each button opens one of the other dialogs or actions, and most of them then rebuild the status
 * text from the form's current dataDirectory, dataFile, sharedDataFile and data fields. Failures
 * that only affect logging or history are swallowed or shown as warnings, while failed copies and
 * checks raise exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Copies legacy data into the active data folder only when that folder has no files yet,
        /// so existing data is never overwritten.
        /// </summary>
        private static void MigrateW343DataToW400(string root, string sourceSubfolder, string targetSubfolder)
        {
            // Any exception, including ones from the identifier checks, is wrapped in an
            // InvalidOperationException whose message says the old folder is unchanged and adds
            // the inner message.
            try
            {
                // These checks run before any disk access, so an invalid profile stops the
                // migration before anything is created or copied.
                W1703DataSeparation.ValidateActiveProfileIdentifiers();
                string source = W1703DataSeparation.RequireRegisteredLegacyDataSubfolder(sourceSubfolder);
                string target = W1703DataSeparation.DataRoot(W1703DataSeparation.RequireActiveDataSubfolder(targetSubfolder));

                // The check is recursive, so a target that holds only empty subfolders still
                // counts as empty and the migration goes ahead.
                if (ContainsAnyFile(target))
                {
                    return; // Nie vorhandene Dauerdaten überschreiben.
                }

                // The sentinel value means there is nothing to migrate, so only an empty target
                // folder is created.
                if (string.Equals(source, "__KEINE_MIGRATION__", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(target);
                    return;
                }

                List<string> possibleSources = new List<string>();
                // The legacy folder is resolved as a direct child of root, and only its Daten
                // subfolder is taken as a source.
                string legacyRoot = W1703DataSeparation.DirectChildPath(root, source, "LegacyDataSubfolder");
                possibleSources.Add(Path.Combine(legacyRoot, "Daten"));

                string foundSource = null;
                foreach (string candidate in possibleSources)
                {
                    // A candidate is accepted only if it exists and holds at least one file
                    // somewhere below it.
                    if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate) && ContainsAnyFile(candidate))
                    {
                        foundSource = candidate;
                        break;
                    }
                }

                // When no source qualifies, the empty target is still created, so the next start
                // finds an empty folder and checks again.
                if (string.IsNullOrWhiteSpace(foundSource))
                {
                    Directory.CreateDirectory(target);
                    return;
                }

                try
                {
                    // The copy goes first and the marker text file is written after it, so the
                    // marker is present only when the copy finished without an exception.
                    CopyDirectoryRecursive(foundSource, target);
                    File.WriteAllText(
                        Path.Combine(target, "DATENKOPIE-IN-STABILEN-W-DATENORDNER.txt"),
                        "Beim ersten Start von W-2.4.0.0 wurden vorhandene W-Daten ausschließlich als Kopie in den dauerhaft gleichbleibenden Datenordner übernommen." + "\r\n" +
                        "Die vorhandene Installation und ihr Datenordner bleiben unverändert." + "\r\n" +
                        "Quelle: " + foundSource + "\r\n" +
                        "Ziel: " + target + "\r\n" +
                        "Zeit: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                }
                catch
                {
                    // The target held no files before the copy, so an incomplete copy is removed
                    // again and the next start repeats the migration.
                    try
                    {
                        if (Directory.Exists(target))
                        {
                            Directory.Delete(target, true);
                        }
                    }
                    catch
                    {
                    }
                    // A bare throw keeps the original exception and stack trace, and the outer
                    // catch then wraps it.
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Die Datenkopie in den stabilen W-Datenordner konnte nicht vollständig erstellt werden. Der bisherige W-Datenordner bleibt unverändert. " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Copies depth-first and overwrites files that already exist in the target. Empty source
        /// subfolders are recreated, because each recursive call creates its target directory
        /// before copying.
        /// </summary>
        private static void CopyDirectoryRecursive(string source, string target)
        {
            Directory.CreateDirectory(target);

            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }

            foreach (string directory in Directory.GetDirectories(source))
            {
                CopyDirectoryRecursive(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// Returns false for a blank or missing path. Otherwise it returns true as soon as the lazy
        /// enumeration yields a first file at any depth, so the rest of a large tree is never
        /// walked.
        /// </summary>
        private static bool ContainsAnyFile(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return false;
            }

            using (IEnumerator<string> enumerator = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).GetEnumerator())
            {
                return enumerator.MoveNext();
            }
        }
        /// <summary>
        /// Read-only view of the dashboardRouteHostMode field.
        /// </summary>
        internal bool IsDashboardRouteHostForThemeWatcher { get { return dashboardRouteHostMode; } }


        /// <summary>
        /// Returns the lowercase hex SHA-256 of the new backup. The destination is overwritten only
        /// after a temporary copy has been loaded as AppData and its hash matches the source, and
        /// the written destination is then hashed again against the source.
        /// </summary>
        private string CreateVerifiedBackupCopy(string source, string destination)
        {
            // A missing source throws FileNotFoundException before any folder or file is created.
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                throw new FileNotFoundException("Die aktuelle W-Datenbank wurde nicht gefunden.", source);
            }
            if (string.IsNullOrWhiteSpace(destination))
            {
                throw new ArgumentException("Kein Sicherungsziel angegeben.", "destination");
            }

            // A bare file name such as "backup.dat" has no directory part, so it is rejected here
            // rather than written to the working directory.
            string targetDirectory = Path.GetDirectoryName(destination);
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                throw new DirectoryNotFoundException("Der Sicherungsordner konnte nicht ermittelt werden.");
            }
            Directory.CreateDirectory(targetDirectory);

            // Zuerst in eine temporäre Datei schreiben. Erst nach vollständiger Prüfung wird die Zielsicherung ersetzt.
            string temporaryCopy = destination + ".pruefung.tmp";
            try
            {
                // A temporary file left behind by an earlier run is removed first.
                if (File.Exists(temporaryCopy))
                {
                    File.Delete(temporaryCopy);
                }
                File.Copy(source, temporaryCopy, true);

                AppData backupData;
                string loadStatus;
                // The copy must pass the program's own loader as well as the byte comparison, so a
                // file that copied correctly but does not parse is still rejected.
                if (!TryLoadAppData(temporaryCopy, out backupData, out loadStatus))
                {
                    throw new InvalidDataException("Die erzeugte Sicherung ist nicht lesbar: " + loadStatus);
                }

                string sourceHash = ComputeSha256(source);
                string copyHash = ComputeSha256(temporaryCopy);
                // Both hashes come from ComputeSha256 and are already lowercase, so the
                // case-insensitive comparison only matters if the format changes.
                if (!string.Equals(sourceHash, copyHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Die SHA-256-Prüfsumme der Sicherung stimmt nicht mit der Datenbank überein.");
                }

                File.Copy(temporaryCopy, destination, true);
                string finalHash = ComputeSha256(destination);
                if (!string.Equals(sourceHash, finalHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Die abschließende Prüfung der Sicherungsdatei ist fehlgeschlagen.");
                }

                // The checksum file uses the common "hash, two spaces, file name" layout, for
                // example 64 hex characters followed by "  backup.dat", written as ASCII.
                File.WriteAllText(destination + ".sha256.txt", finalHash + "  " + Path.GetFileName(destination) + Environment.NewLine, System.Text.Encoding.ASCII);
                return finalHash;
            }
            finally
            {
                // Removing the temporary file is best effort, so a cleanup failure cannot hide the
                // real result or exception.
                try
                {
                    if (File.Exists(temporaryCopy))
                    {
                        File.Delete(temporaryCopy);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Hashes the file as a stream. The 32-byte digest becomes 64 lowercase hex characters, two
        /// per byte because of the "x2" format.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 shaFinal = SHA256.Create())
            using (FileStream finalFile = File.OpenRead(path))
            {
                byte[] hash = shaFinal.ComputeHash(finalFile);
                System.Text.StringBuilder result = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    result.Append(value.ToString("x2"));
                }
                return result.ToString();
            }
        }


        /// <summary>
        /// The report is built once, saved to the data folder and shown in the dialog. A failure to
        /// save is ignored, so the dialog still opens.
        /// </summary>
        private void ShowQualityAudit()
        {
            string report = W5223QualityHardening.BuildAuditReport(this);
            try
            {
                Directory.CreateDirectory(dataDirectory);
                // UTF8Encoding(true) writes a byte order mark, which lets editors recognise the
                // umlauts in the report as UTF-8.
                File.WriteAllText(
                    Path.Combine(dataDirectory, "QUALITAETSPRUEFUNG-W-1.1.3.1.txt"),
                    report,
                    new System.Text.UTF8Encoding(true));
            }
            catch
            {
            }

            using (Form dialog = new Form())
            {
                dialog.Text = W500Localization.ProgramText("Qualitätsprüfung / Prüfbericht - W-1.1.3.1");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(860, 680);
                dialog.MinimumSize = new Size(720, 520);

                TextBox box = new TextBox();
                box.Dock = DockStyle.Fill;
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Vertical;
                box.Font = new Font("Consolas", 10.0f);
                box.Text = report;
                dialog.Controls.Add(box);

                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// The glossary text is built once when the dialog opens. The Back button has
        /// DialogResult.OK and is the AcceptButton, so both a click and Enter close the dialog.
        /// </summary>
        private void ShowW6400Glossary()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("GlossaryForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(980, 740);
                form.MinimumSize = new Size(800, 600);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // The three rows are a fixed 92-pixel header, a text area that takes the remaining
                // height and a fixed 66-pixel button row.
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), Tag = "W5209-NoAutoScroll" };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
                Label intro = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("GlossaryHeader") + Environment.NewLine + W6400Text.T("GlossaryIntro"), Font = new Font("Segoe UI", 12.0f, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10.5f), BackColor = Color.White, Text = BuildW6400GlossaryText(), Tag = "NO_LOCALIZE" };
                Button back = new Button { Dock = DockStyle.Right, Width = 150, Text = W6400Text.T("Back"), DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                root.Controls.Add(intro, 0, 0);
                root.Controls.Add(text, 0, 1);
                root.Controls.Add(back, 0, 2);
                form.Controls.Add(root);
                form.AcceptButton = back;
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// The call order fixes the order of the terms. TrimEnd removes any trailing whitespace
        /// left after the last definition.
        /// </summary>
        private static string BuildW6400GlossaryText()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            AppendW6400GlossaryItem(text, "TermWdu", "DefWdu");
            AppendW6400GlossaryItem(text, "TermWfd", "DefWfd");
            AppendW6400GlossaryItem(text, "TermBackup", "DefBackup");
            AppendW6400GlossaryItem(text, "TermUpdate", "DefUpdate");
            AppendW6400GlossaryItem(text, "TermRepair", "DefRepair");
            AppendW6400GlossaryItem(text, "TermCustomerId", "DefCustomerId");
            AppendW6400GlossaryItem(text, "TermDisciplineId", "DefDisciplineId");
            AppendW6400GlossaryItem(text, "TermPool", "DefPool");
            AppendW6400GlossaryItem(text, "TermServer", "DefServer");
            AppendW6400GlossaryItem(text, "TermMaintenance", "DefMaintenance");
            AppendW6400GlossaryItem(text, "TermDiagnostic", "DefDiagnostic");
            AppendW6400GlossaryItem(text, "TermNetworkAssistant", "DefNetworkAssistant");
            AppendW6400GlossaryItem(text, "TermLastBackup", "DefLastBackup");
            AppendW6400GlossaryItem(text, "TermInstalledStatus", "DefInstalledStatus");
            AppendW6400GlossaryItem(text, "TermOwnAll", "DefOwnAll");
            AppendW6400GlossaryItem(text, "TermHideShare", "DefHideShare");
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Separates entries with two line breaks: the first ends the previous definition and the
        /// second leaves a blank line. The first entry gets none because the builder is still
        /// empty.
        /// </summary>
        private static void AppendW6400GlossaryItem(System.Text.StringBuilder text, string termKey, string definitionKey)
        {
            if (text.Length > 0)
            {
                text.AppendLine().AppendLine();
            }
            text.AppendLine(W6400Text.T(termKey));
            text.Append(W6400Text.T(definitionKey));
        }

        /// <summary>
        /// A true result from EnsureInstalled ends the method. Otherwise the warning is added to
        /// the error log with a timestamp, and a failure to write the log is ignored.
        /// </summary>
        private void InitializeW6400Operations()
        {
            string warning;
            if (W6400OperationStore.EnsureInstalled(dataDirectory, out warning))
            {
                return;
            }
            try
            {
                File.AppendAllText(Path.Combine(dataDirectory, "Fehlerprotokoll.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " – " + W6400Text.T("LabelOperationalStatus") + ": " + warning + Environment.NewLine, new System.Text.UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The status box is filled once before the dialog is shown, and again after each action
        /// except repair and close, so it reflects changes the action made.
        /// </summary>
        private void ShowW6400MaintenanceCenter()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("MaintenanceForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1040, 720);
                form.MinimumSize = new Size(880, 620);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), Tag = "W5209-NoAutoScroll" };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // The bottom row is a fixed 214 pixels for the two rows of action buttons.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 214));
                Label intro = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("MaintenanceHeader"), Font = new Font("Segoe UI", 16.0f, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox status = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10.0f), BackColor = Color.White, Tag = "NO_LOCALIZE" };
                TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
                for (int i = 0; i < 4; i++) { actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); }
                actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                Button diagnostic = W6400ActionButton(W6400Text.T("SaveDiagnostic"), true);
                Button network = W6400ActionButton(W6400Text.T("NetworkAssistant"), false);
                Button backup = W6400ActionButton(W6400Text.T("BackupNow"), false);
                Button installed = W6400ActionButton(W6400Text.T("StatusProof"), false);
                Button update = W6400ActionButton(W6400Text.T("DocumentUpdate"), false);
                Button disciplines = W6400ActionButton(W6400Text.T("ExchangeDisciplines"), false);
                Button repair = W6400ActionButton(W6400Text.T("UpdateRepair"), false);
                Button close = W6400ActionButton(W6400Text.T("Back"), false);
                SetW6400Help(status, "TipMaintenanceStatus");
                SetW6400Help(diagnostic, "TipDiagnostic");
                SetW6400Help(network, "TipNetwork");
                SetW6400Help(backup, "TipBackupNow");
                SetW6400Help(installed, "TipStatusProof");
                SetW6400Help(update, "TipDocumentUpdate");
                SetW6400Help(disciplines, "TipDisciplines");
                SetW6400Help(repair, "TipUpdateRepair");
                // Grid positions come from the array index: column i % 4 and row i / 4. For
                // example, disciplines at index 5 goes to column 1, row 1.
                Button[] buttons = new Button[] { diagnostic, network, backup, installed, update, disciplines, repair, close };
                for (int i = 0; i < buttons.Length; i++)
                {
                    actions.Controls.Add(buttons[i], i % 4, i / 4);
                }
                root.Controls.Add(intro, 0, 0);
                root.Controls.Add(status, 0, 1);
                root.Controls.Add(actions, 0, 2);
                form.Controls.Add(root);
                // The delegate reads the form's fields each time it runs, so it always shows the
                // current data, including a backup that was just made.
                Action refresh = delegate
                {
                    status.Text = W6400ReportBuilder.BuildMaintenanceSummary(dataDirectory, dataFile, sharedDataFile, data);
                };
                diagnostic.Click += delegate { SaveW6400Diagnostic(form); refresh(); };
                network.Click += delegate { ShowW6400NetworkAssistant(); refresh(); };
                backup.Click += delegate { BackupData(); refresh(); };
                installed.Click += delegate { ShowW6400InstalledStatus(); refresh(); };
                update.Click += delegate { ImportW6400DocumentUpdate(form); refresh(); };
                disciplines.Click += delegate { ShowW6400DisciplineExchange(); refresh(); };
                // Repair guidance does not call refresh, so the status box keeps its previous text
                // after it.
                repair.Click += delegate { ShowW6400RepairGuidance(form); };
                close.Click += delegate { form.Close(); };
                form.AcceptButton = close;
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// The primary flag only changes colours: blue with white text instead of white with dark
        /// text. The tag value is the same one the program uses on other controls that carry their
        /// own translated text.
        /// </summary>
        private static Button W6400ActionButton(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(6),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                BackColor = primary ? Color.FromArgb(11, 78, 162) : Color.White,
                ForeColor = primary ? Color.White : Color.FromArgb(17, 24, 39),
                FlatStyle = FlatStyle.Flat,
                Tag = "NO_LOCALIZE"
            };
        }

        /// <summary>
        /// A null control or a blank key does nothing. Otherwise the same translated text becomes
        /// both the accessibility description and the tooltip on the shared fieldToolTip.
        /// </summary>
        private void SetW6400Help(Control control, string textKey)
        {
            if (control == null || string.IsNullOrWhiteSpace(textKey))
            {
                return;
            }
            string text = W6400Text.T(textKey);
            control.AccessibleDescription = text;
            fieldToolTip.SetToolTip(control, text);
        }

        /// <summary>
        /// Cancelling the save dialog does nothing. After a file is chosen, the report is built,
        /// written and hashed, and the event is recorded in the history.
        /// </summary>
        private void SaveW6400Diagnostic(IWin32Window owner)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = W6400Text.T("DiagnosticDialog");
                dialog.Filter = W6400Text.T("TextFileFilter");
                dialog.FileName = "W-DIAGNOSE-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".txt";
                dialog.RestoreDirectory = true;
                dialog.OverwritePrompt = true;
                // The report is built only after a file is chosen, so cancelling costs nothing.
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    string report = W6400ReportBuilder.BuildDiagnostic(dataDirectory, dataFile, sharedDataFile, data);
                    string hash = W6400ReportBuilder.WriteVerifiedTextFile(dialog.FileName, report, true);
                    string historyWarning;
                    bool historySaved = W6400OperationStore.RecordEvent(
                        dataDirectory,
                        W6400Text.T("EventDiagnostics"),
                        W6400Text.F("EventDiagnosticCreated", Path.GetFileName(dialog.FileName)),
                        out historyWarning);
                    // If the history entry could not be saved, the message shows a warning icon
                    // and W6400HistoryWarning adds its text, but the diagnostic file itself stays
                    // in place.
                    W500Localization.ShowMessage(owner, W6400Text.T("DiagnosticSaved") + "\r\n\r\n" + dialog.FileName + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(historySaved, historyWarning), W6400Text.T("DiagnosticTitle"), MessageBoxButtons.OK, historySaved ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage(owner, W6400Text.T("DiagnosticFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("DiagnosticTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Each of the role, refresh and firewall actions rebuilds the report afterwards, so it
        /// shows the state after the change.
        /// </summary>
        private void ShowW6400NetworkAssistant()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("NetworkForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(860, 590);
                form.MinimumSize = new Size(760, 520);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
                Label intro = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("NetworkHeader"), Font = new Font("Segoe UI", 14.0f, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox report = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10.0f), BackColor = Color.White, Tag = "NO_LOCALIZE" };
                // With RightToLeft flow, the first control added is placed rightmost: Back ends up
                // at the right edge and the mode button at the left.
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                Button close = new Button { Text = W6400Text.T("Back"), Width = 130, Height = 46, DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                Button firewall = new Button { Text = W6400Text.T("FirewallRules"), Width = 150, Height = 46, Tag = "NO_LOCALIZE" };
                Button refresh = new Button { Text = W6400Text.T("CheckAgain"), Width = 140, Height = 46, Tag = "NO_LOCALIZE" };
                Button role = new Button { Text = W6400Text.T("ConfigureMode"), Width = 190, Height = 46, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold), Tag = "NO_LOCALIZE" };
                SetW6400Help(report, "TipNetworkReport");
                SetW6400Help(firewall, "TipFirewall");
                SetW6400Help(refresh, "TipNetworkRefresh");
                SetW6400Help(role, "TipNetworkRole");
                actions.Controls.Add(close);
                actions.Controls.Add(firewall);
                actions.Controls.Add(refresh);
                actions.Controls.Add(role);
                root.Controls.Add(intro, 0, 0);
                root.Controls.Add(report, 0, 1);
                root.Controls.Add(actions, 0, 2);
                form.Controls.Add(root);
                Action updateText = delegate { report.Text = BuildW6400NetworkCheck(); };
                role.Click += delegate { W400DashboardForm.ShowNetworkRoleDialog(form); updateText(); };
                refresh.Click += delegate { updateText(); };
                firewall.Click += delegate { ConfigureW6400Firewall(form); updateText(); };
                updateText();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Builds a plain-text snapshot that combines licence, role and connection state with a
        /// local port check. The pairing code line is added only when this instance is the server.
        /// </summary>
        private string BuildW6400NetworkCheck()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine(W6400Text.T("LabelTime") + ": " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            text.AppendLine(W6400Text.T("LabelComputer") + ": " + Environment.MachineName);
            text.AppendLine(W6400Text.T("WindowsNetworkAvailable") + ": " + (NetworkInterface.GetIsNetworkAvailable() ? W6400Text.T("Yes") : W6400Text.T("No")));
            text.AppendLine(W6400Text.T("LabelLicense") + ": " + W6320ProLicense.StatusText);
            text.AppendLine(W6400Text.T("AllowedWorkstations") + ": " + W6320ProLicense.TotalWorkstations.ToString(CultureInfo.CurrentCulture));
            text.AppendLine(W6400Text.T("ConfiguredRole") + ": " + W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole));
            text.AppendLine(W6400Text.T("ActiveRole") + ": " + W6400Text.NetworkRoleText(W6100MultiUser.ActiveRole));
            text.AppendLine(W6400Text.T("StatusLabel") + ": " + W6100MultiUser.StatusMessage);
            text.AppendLine(W6400Text.T("ConnectedWorkstations") + ": " + W6100MultiUser.ConnectedClientCount.ToString(CultureInfo.CurrentCulture));
            if (W6100MultiUser.IsServer)
            {
                text.AppendLine(W6400Text.T("PairingCode") + ": " + W6100MultiUser.ServerPairingCodeDisplay + " " + W6400Text.T("PairingCodeNotice"));
            }
            text.AppendLine();
            try
            {
                // Only local listeners are examined. A port in use means either this instance's
                // own server or some other program, depending on whether this instance is the
                // server.
                IPEndPoint[] tcp = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                IPEndPoint[] udp = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
                bool tcpUsed = System.Linq.Enumerable.Any(tcp, delegate(IPEndPoint x) { return x.Port == W6100MultiUser.TcpPort; });
                bool udpUsed = System.Linq.Enumerable.Any(udp, delegate(IPEndPoint x) { return x.Port == W6100MultiUser.DiscoveryPort; });
                text.AppendLine("TCP " + W6100MultiUser.TcpPort.ToString(CultureInfo.InvariantCulture) + ": " + (tcpUsed ? (W6100MultiUser.IsServer ? W6400Text.T("ServerListening") : W6400Text.T("AlreadyInUse")) : W6400Text.T("LocallyFree")));
                text.AppendLine("UDP " + W6100MultiUser.DiscoveryPort.ToString(CultureInfo.InvariantCulture) + ": " + (udpUsed ? (W6100MultiUser.IsServer ? W6400Text.T("SearchListening") : W6400Text.T("AlreadyInUse")) : W6400Text.T("LocallyFree")));
            }
            catch (Exception ex)
            {
                text.AppendLine(W6400Text.T("PortCheckFailed") + ": " + ex.Message);
            }
            text.AppendLine();
            text.AppendLine(W6400Text.T("NetworkOfflineNotice"));
            return text.ToString();
        }

        /// <summary>
        /// The confirmation defaults to No, so pressing Enter declines. Only an explicit Yes adds
        /// the rules.
        /// </summary>
        private void ConfigureW6400Firewall(IWin32Window owner)
        {
            if (W500Localization.ShowMessage(owner, W6400Text.T("FirewallPrompt"), W6400Text.T("FirewallTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // The rules allow inbound traffic on the private network profile only. If the
                // first netsh call throws, the second is not attempted and the error is shown.
                RunElevatedNetsh("advfirewall firewall add rule name=\"W Schießsport-Manager TCP 52100\" dir=in action=allow protocol=TCP localport=52100 profile=private");
                RunElevatedNetsh("advfirewall firewall add rule name=\"W Schießsport-Manager UDP 52101\" dir=in action=allow protocol=UDP localport=52101 profile=private");
                string warning;
                // The history entry is written only after both netsh calls have returned without
                // an exception.
                bool historySaved = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventNetwork"), W6400Text.T("EventFirewallRequested"), out warning);
                W500Localization.ShowMessage(owner, W6400Text.T("FirewallDone") + W6400HistoryWarning(historySaved, warning), W6400Text.T("FirewallTitle"), MessageBoxButtons.OK, historySaved ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(owner, W6400Text.T("FirewallFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("FirewallTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
