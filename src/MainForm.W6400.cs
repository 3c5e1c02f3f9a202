/*
 * Builds the modal dialogs behind several maintenance commands: exchanging custom discipline
 * records as .wfd files, viewing the installed-status report and saving it or opening it for
 * printing, importing a document update file, showing repair guidance, and running netsh with
 * elevation. Export writes the checked records that are not hidden and remembers the written path.
 * Only after that do the email and WhatsApp buttons share that file, by opening a target and
 * copying the path to the clipboard. Import first writes a verified backup, then works on a cloned
 * record list and swaps it into the data only when Import returns, rolling back if saving fails.
 * Each operation is also recorded in the operation history; if recording fails, the message gets a
 * warning icon and an extra note, but the operation itself is not undone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Starts netsh through the shell with the "runas" verb so Windows asks for elevation, and
        /// blocks until it exits. Verb only takes effect with UseShellExecute set to true. A
        /// process that did not start or a non-zero exit code becomes an InvalidOperationException
        /// for the caller, and an exception from Process.Start itself propagates unchanged.
        /// </summary>
        private static void RunElevatedNetsh(string arguments)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo("netsh.exe", arguments);
            processStartInfo.UseShellExecute = true;
            processStartInfo.Verb = "runas";
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (var process = Process.Start(processStartInfo))
            {
                // With shell execution, Process.Start can return null when no new process is
                // started, so there is no exit code to wait for.
                if (process == null)
                    throw new InvalidOperationException(W6400Text.T("NetshStartFailed"));
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(W6400Text.F("NetshExitCode", process.ExitCode));
            }
        }

        /// <summary>
        /// In read-only mode the method shows the expiry notice and opens no dialog. Otherwise all
        /// controls and handlers are built here and share local state through closures, so nothing
        /// persists between openings except what is written to data and disk.
        /// </summary>
        private void ShowW6400DisciplineExchange()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (var form = new Form())
            {
                form.Text = W6400Text.T("DisciplineForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(940, 670);
                form.MinimumSize = new Size(800, 560);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // The root has four rows: a 58 px header, a 52 px filter bar, the list taking all
                // remaining height, and an 82 px action bar.
                var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
                var header = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("DisciplineHeader"), Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                var filterPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                var view = new ComboBox { Width = 260, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Tag = "NO_LOCALIZE" };
                // Index 0 means the user's own records and index 1 means all custom records.
                // refresh, the import scope text and the import's own-only flag all test
                // SelectedIndex == 0, so this order must stay as it is.
                view.Items.AddRange(new object[] { W6400Text.T("OnlyMine"), W6400Text.T("AllCustom") });
                view.SelectedIndex = 0;
                var showHidden = new CheckBox { Width = 245, Height = 34, Text = W6400Text.T("ShowHidden"), Padding = new Padding(8, 4, 0, 0), Tag = "NO_LOCALIZE" };
                var hint = new Label { AutoSize = true, Padding = new Padding(8, 7, 0, 0), Text = W6400Text.T("CheckHint"), Tag = "NO_LOCALIZE" };
                filterPanel.Controls.Add(view); filterPanel.Controls.Add(showHidden); filterPanel.Controls.Add(hint);
                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("Segoe UI", 10), IntegralHeight = false, Tag = "NO_LOCALIZE" };
                // The flow runs right to left, so the first button added (Back) sits at the far
                // right and Import at the far left.
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 12, 0, 0) };
                var back = new Button { Text = W6400Text.T("Back"), Width = 120, Height = 46, DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                // Email and WhatsApp start disabled and are enabled only after an export in this
                // dialog succeeds, because they share the exported file.
                var email = new Button { Text = W6400Text.T("OpenEmail"), Width = 130, Height = 46, Enabled = false, Tag = "NO_LOCALIZE" };
                var whatsapp = new Button { Text = W6400Text.T("PrepareWhatsApp"), Width = 170, Height = 46, Enabled = false, Tag = "NO_LOCALIZE" };
                var export = new Button { Text = W6400Text.T("ExportSelection"), Width = 175, Height = 46, Font = new Font("Segoe UI", 9, FontStyle.Bold), Tag = "NO_LOCALIZE" };
                var import = new Button { Text = W6400Text.T("ImportFile"), Width = 155, Height = 46, Tag = "NO_LOCALIZE" };
                SetW6400Help(view, "TipDisciplineScope");
                SetW6400Help(showHidden, "TipShowHidden");
                SetW6400Help(list, "TipDisciplineList");
                SetW6400Help(export, "TipDisciplineExport");
                SetW6400Help(import, "TipDisciplineImport");
                SetW6400Help(whatsapp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");
                actions.Controls.Add(back); actions.Controls.Add(email); actions.Controls.Add(whatsapp); actions.Controls.Add(export); actions.Controls.Add(import);
                root.Controls.Add(header, 0, 0); root.Controls.Add(filterPanel, 0, 1); root.Controls.Add(list, 0, 2); root.Controls.Add(actions, 0, 3);
                form.Controls.Add(root);
                // Holds the path of the last successful export, captured by the share handlers. It
                // stays empty until Export returns, and each share helper checks it again before
                // use.
                string lastExport = "";
                // Rebuilds the list from data.CustomDisciplines, skipping null entries, keeping
                // only the user's own records when index 0 is chosen and dropping hidden records
                // unless Show hidden is checked. Items are sorted by Code and then Name, ignoring
                // case, in the current culture. All items are added unchecked, so any checks are
                // lost whenever the filter changes.
                Action refresh = () =>
                {
                    list.Items.Clear();
                    IEnumerable<CustomDisciplineRecord> records = data.CustomDisciplines.Where(x => x != null);
                    if (view.SelectedIndex == 0)
                        records = records.Where(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer);
                    if (!showHidden.Checked)
                        records = records.Where(x => !x.Hidden);
                    foreach (CustomDisciplineRecord record in records.OrderBy(x => x.Code, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                        list.Items.Add(record, false);
                    // Items are CustomDisciplineRecord objects, and the list shows each one's
                    // SelectionText property.
                    list.DisplayMember = "SelectionText";
                };
                export.Click += (sender, eventArgs) =>
                {
                    // Hidden records are removed here even if they were checked while shown. If
                    // only hidden records were checked, the list is empty and the user gets the
                    // select-at-least-one message.
                    List<CustomDisciplineRecord> selected = list.CheckedItems.Cast<object>().OfType<CustomDisciplineRecord>().Where(x => !x.Hidden).ToList();
                    if (selected.Count == 0)
                    { W500Localization.ShowMessage(form, W6400Text.T("SelectAtLeastOne")); return; }
                    using (SaveFileDialog dialog = new SaveFileDialog())
                    {
                        dialog.Title = W6400Text.T("SaveExchange");
                        dialog.Filter = W6400Text.T("ExchangeFilter");
                        // The default name combines the customer id with the local time to the
                        // minute (yyyy-MM-dd-HHmm), so two exports within the same minute suggest
                        // the same name and rely on the overwrite prompt.
                        dialog.FileName = "W-FREIE-DISZIPLINEN-" + W1703EditionConfig.CustomerId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".wfd";
                        dialog.RestoreDirectory = true;
                        dialog.OverwritePrompt = true;
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        try
                        {
                            // Export writes the file and returns the hash that is shown to the
                            // user as SHA-256.
                            string hash = W6400FreeDisciplineService.Export(dialog.FileName, selected);
                            // lastExport and the share buttons are set only after Export returns.
                            // If Export fails, the catch below leaves them pointing at the
                            // previous export, if any.
                            lastExport = dialog.FileName;
                            whatsapp.Enabled = true; email.Enabled = true;
                            string recordError;
                            // A failed history write does not undo the export. It only turns the
                            // icon into a warning and appends the history error to the message.
                            bool tracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventCustomDisciplines"), W6400Text.F("EventDisciplinesExported", selected.Count), out recordError);
                            W500Localization.ShowMessage(form, W6400Text.T("DefWfd") + "\r\n\r\n" + lastExport + "\r\n\r\nSHA-256: " + hash + "\r\n\r\n" + W6400Text.T("ManualTransferNotice") + W6400HistoryWarning(tracked, recordError), W6400Text.T("ExportTitle"), MessageBoxButtons.OK, tracked ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        }
                        catch (Exception ex) { W500Localization.ShowMessage(form, W6400Text.T("ExportFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("ExportTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                };
                import.Click += (sender, eventArgs) =>
                {
                    using (OpenFileDialog dialog = new OpenFileDialog())
                    {
                        dialog.Title = W6400Text.T("SelectExchange");
                        dialog.Filter = W6400Text.T("ExchangeFilter");
                        dialog.CheckFileExists = true; dialog.Multiselect = false;
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        string scope = view.SelectedIndex == 0 ? W6400Text.T("OnlyMine") : W6400Text.T("AllCustom");
                        // The second button (No) is the default, so pressing Enter cancels the
                        // import before anything is changed.
                        if (W500Localization.ShowMessage(form, W6400Text.T("ImportPrompt") + "\r\n\r\n" + W6400Text.T("ImportScope") + ": " + scope, W6400Text.T("ImportTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                        try
                        {
                            // The backup snapshot is written before any data is touched. If it
                            // throws, the outer catch reports the failure and data stays as it
                            // was.
                            string backup = W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Import-Sicherungen"), "VOR-FREIE-DISZIPLINEN-IMPORT");
                            string backupHistoryError;
                            bool backupTracked = W6400OperationStore.RecordBackup(dataDirectory, true, backup, out backupHistoryError);
                            // snapshot keeps the full data for rollback. candidate is a separate
                            // copy of the records that Import may change, so if Import throws,
                            // data.CustomDisciplines is left untouched.
                            AppData snapshot = CloneW1800AppData(data);
                            List<CustomDisciplineRecord> candidate = W6400FreeDisciplineService.CloneRecords(data.CustomDisciplines);
                            // The third argument is true when the own-records view is selected,
                            // tying the import scope to the filter shown in the prompt.
                            W6400DisciplineImportReport report = W6400FreeDisciplineService.Import(dialog.FileName, candidate, view.SelectedIndex == 0);
                            // The candidate list replaces the live list only now. If saving
                            // throws, the data is restored from snapshot and the save error is
                            // rethrown with any rollback-failure text appended, so the outer catch
                            // shows both.
                            try { data.CustomDisciplines = candidate; SaveData(); }
                            catch (Exception saveEx)
                            {
                                string rollbackSuffix = RecoverW6400DisciplineMutation(snapshot, saveEx, "WFD-Import");
                                throw new InvalidOperationException(saveEx.Message + rollbackSuffix, saveEx);
                            }
                            // Runs only after a successful save, so other discipline selections
                            // and this list never show records that were not saved.
                            RefreshDisciplineChoices(true, false);
                            refresh();
                            string historyError;
                            bool historyTracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventCustomDisciplines"), W6400Text.F("EventExchangeImported", Path.GetFileName(dialog.FileName)), out historyError);
                            // History failures are added to the report's own messages so they
                            // appear in the same summary text.
                            if (!backupTracked) report.Messages.Add(W6400Text.F("HistoryRecordFailed", backupHistoryError));
                            if (!historyTracked) report.Messages.Add(W6400Text.F("HistoryRecordFailed", historyError));
                            // A warning icon is shown when the report has conflicts or when either
                            // history write failed; otherwise an information icon is shown.
                            W500Localization.ShowMessage(form, report.ToDisplayText(), W6400Text.T("ImportTitle"), MessageBoxButtons.OK, report.Conflicts > 0 || !backupTracked || !historyTracked ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                        }
                        catch (Exception ex) { W500Localization.ShowMessage(form, W6400Text.T("ImportFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("ImportTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                };
                // The lambda reads lastExport when clicked, so it always uses the most recent
                // successful export.
                whatsapp.Click += (sender, eventArgs) => PrepareW6400ManualShare(form, lastExport, "WhatsApp");
                // A mailto link cannot attach files, so the body names only the file.
                // OpenW6400ShareTarget puts the full path on the clipboard so the user can attach
                // it by hand.
                email.Click += (sender, eventArgs) => OpenW6400ShareTarget(form, "mailto:?subject=" + Uri.EscapeDataString(W6400Text.T("EmailSubject")) + "&body=" + Uri.EscapeDataString(W6400Text.F("EmailBody", Path.GetFileName(lastExport))), lastExport, "E-Mail");
                view.SelectedIndexChanged += (sender, eventArgs) => refresh();
                showHidden.CheckedChanged += (sender, eventArgs) => refresh();
                // Fills the list once before the dialog is shown; later refreshes come from the
                // filter events and after an import.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Does nothing except warn "export first" when the path is blank or the file no longer
        /// exists. Otherwise it opens target through the shell (for a mailto link, the default mail
        /// handler), copies filePath to the clipboard and confirms. Any exception from these steps
        /// is shown as an error under the given name.
        /// </summary>
        private static void OpenW6400ShareTarget(IWin32Window owner, string target, string filePath, string name)
        {
            if (String.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            { W500Localization.ShowMessage(owner, W6400Text.T("ExportFirst"), name, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                Clipboard.SetText(filePath);
                W500Localization.ShowMessage(owner, name + " " + W6400Text.T("ShareOpened") + "\r\n\r\n" + filePath, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { W500Localization.ShowMessage(owner, name + " " + W6400Text.T("ShareFailed") + "\r\n\r\n" + ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Makes the same existence check as OpenW6400ShareTarget, then copies the path and opens
        /// Explorer with /select,"path", which highlights the file so the user can drag or attach
        /// it themselves.
        /// </summary>
        private static void PrepareW6400ManualShare(IWin32Window owner, string filePath, string name)
        {
            if (String.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            { W500Localization.ShowMessage(owner, W6400Text.T("ExportFirst"), name, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                Clipboard.SetText(filePath);
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"") { UseShellExecute = true });
                W500Localization.ShowMessage(owner, W6400Text.T("ManualWhatsApp") + "\r\n\r\n" + filePath, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { W500Localization.ShowMessage(owner, W6400Text.T("ExplorerFailed") + "\r\n\r\n" + ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Turns a rollback failure into text instead of a second exception. It returns "" when
        /// RecoverFailedDataMutation succeeds, or a blank line plus the rollback error otherwise,
        /// so the caller's save error is never replaced.
        /// </summary>
        private string RecoverW6400DisciplineMutation(AppData snapshot, Exception failure, string operation)
        {
            try { RecoverFailedDataMutation(snapshot, failure, operation); return ""; }
            catch (Exception rollbackEx) { return "\r\n\r\n" + W6400Text.F("DisciplineRollbackFailed", rollbackEx.Message); }
        }

        /// <summary>
        /// Returns "" when the history write succeeded. Otherwise it returns two line breaks and
        /// the formatted history error, with a null error treated as "". For example, tracked false
        /// with error "disk full" gives "\r\n\r\n" followed by the HistoryRecordFailed text
        /// containing "disk full".
        /// </summary>
        private static string W6400HistoryWarning(bool tracked, string error)
        {
            return tracked ? "" : ("\r\n\r\n" + W6400Text.F("HistoryRecordFailed", error ?? ""));
        }

        private void ShowW6400InstalledStatus()
        {
            // The report is built once when the dialog opens. Save and print both render this same
            // report, so changes made while the dialog is open are not included.
            W6400StatusReport report = W6400ReportBuilder.BuildInstalledStatus(dataDirectory, data);
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("StatusForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(960, 740);
                form.MinimumSize = new Size(820, 620);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                var preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 10), Text = report.CompleteText, Tag = "NO_LOCALIZE" };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
                var back = new Button { Text = W6400Text.T("Back"), Width = 120, Height = 44, DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                var print = new Button { Text = W6400Text.T("OpenPrint"), Width = 170, Height = 44, Tag = "NO_LOCALIZE" };
                var save = new Button { Text = W6400Text.T("SaveA4Html"), Width = 160, Height = 44, Font = new Font("Segoe UI", 9, FontStyle.Bold), Tag = "NO_LOCALIZE" };
                var email = new Button { Text = W6400Text.T("OpenEmail"), Width = 130, Height = 44, Enabled = false, Tag = "NO_LOCALIZE" };
                var whatsapp = new Button { Text = W6400Text.T("PrepareWhatsApp"), Width = 170, Height = 44, Enabled = false, Tag = "NO_LOCALIZE" };
                SetW6400Help(preview, "TipStatusPreview");
                SetW6400Help(save, "TipStatusSave");
                SetW6400Help(print, "TipStatusPrint");
                SetW6400Help(whatsapp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");
                buttons.Controls.Add(back); buttons.Controls.Add(email); buttons.Controls.Add(whatsapp); buttons.Controls.Add(print); buttons.Controls.Add(save);
                form.Controls.Add(preview); form.Controls.Add(buttons);
                string lastStatusPath = "";
                // Accepts only a non-blank path to an existing file. SaveW6400StatusHtml returns
                // "" on cancel or failure, so those cases leave the previous path and the button
                // states as they were.
                Action<string> remember = (path) => { if (!String.IsNullOrWhiteSpace(path) && File.Exists(path)) { lastStatusPath = path; whatsapp.Enabled = true; email.Enabled = true; } };
                save.Click += (sender, eventArgs) => remember(SaveW6400StatusHtml(form, report, false));
                print.Click += (sender, eventArgs) => remember(SaveW6400StatusHtml(form, report, true));
                whatsapp.Click += (sender, eventArgs) => PrepareW6400ManualShare(form, lastStatusPath, "WhatsApp");
                email.Click += (sender, eventArgs) => OpenW6400ShareTarget(form, "mailto:?subject=" + Uri.EscapeDataString(W6400Text.T("StatusEmailSubject")) + "&body=" + Uri.EscapeDataString(W6400Text.F("StatusEmailBody", Path.GetFileName(lastStatusPath))), lastStatusPath, "E-Mail");
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Writes the report as printable HTML and returns the written path, or "" when the user
        /// cancels or writing fails. For printing (openAfterSave true) the path is fixed to a file
        /// in the "Nachweise" folder under dataDirectory, with no dialog; otherwise the user picks
        /// the path.
        /// </summary>
        private string SaveW6400StatusHtml(IWin32Window owner, W6400StatusReport report, bool openAfterSave)
        {
            string target;
            if (openAfterSave)
            {
                string directory = Path.Combine(dataDirectory, "Nachweise");
                // CreateDirectory does nothing if the folder already exists, so repeated print
                // views reuse the same folder and file name.
                Directory.CreateDirectory(directory);
                target = Path.Combine(directory, "W-INSTALLATIONSSTATUS-DRUCKANSICHT.html");
            }
            else
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = W6400Text.T("SaveStatusDialog");
                    dialog.Filter = W6400Text.T("HtmlFilter");
                    dialog.FileName = "W-KUNDEN-UND-INSTALLATIONSSTATUS-" + DateTime.Now.ToString("yyyy-MM-dd") + ".html";
                    dialog.RestoreDirectory = true;
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return "";
                    target = dialog.FileName;
                }
            }
            try
            {
                // Writes the file and returns its hash. A failure here reaches the outer catch,
                // which returns "" so the share buttons stay unchanged.
                string hash = W6400ReportBuilder.WriteVerifiedTextFile(target, W6400ReportBuilder.ToPrintableHtml(report), false);
                string historyError;
                bool tracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventStatusRecord"), openAfterSave ? W6400Text.T("EventPrintViewCreated") : W6400Text.T("EventStatusSaved"), out historyError);
                if (openAfterSave)
                {
                    // When the file opens, a history failure gets its own warning box with the
                    // leading line breaks trimmed. When opening throws, the history note is folded
                    // into the open-failure message together with the hash.
                    try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); if (!tracked) W500Localization.ShowMessage(owner, W6400HistoryWarning(false, historyError).Trim(), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    catch (Exception ex) { W500Localization.ShowMessage(owner, W6400Text.F("StatusOpenFailed", target, ex.Message) + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(tracked, historyError), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
                else { W500Localization.ShowMessage(owner, W6400Text.T("StatusSaved") + "\r\n\r\n" + target + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(tracked, historyError), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, tracked ? MessageBoxIcon.Information : MessageBoxIcon.Warning); }
                // Reached even if opening the print view failed, because the file itself was
                // written and can still be shared.
                return target;
            }
            catch (Exception ex) { W500Localization.ShowMessage(owner, W6400Text.T("StatusFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error); return ""; }
        }

        /// <summary>
        /// Lets the user pick a document update file and passes it to W6328DocumentUpdater.Import,
        /// which returns the message to show. Only a successful import writes a history event,
        /// naming the result's revision. historyTracked starts as true so a failed import is shown
        /// with an error icon and is not also flagged as a history failure. On success the icon is
        /// information, or a warning if the history write failed.
        /// </summary>
        private void ImportW6400DocumentUpdate(IWin32Window owner)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W6400Text.T("SelectWdu");
                dialog.Filter = W6400Text.T("WduFilter");
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                W6328DocumentUpdateResult result = W6328DocumentUpdater.Import(dialog.FileName);
                string message = result.Message;
                bool historyTracked = true;
                if (result.Success)
                {
                    string historyError;
                    historyTracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventDocumentUpdate"), W6400Text.F("EventDocumentRevisionChecked", result.Revision), out historyError);
                    message += W6400HistoryWarning(historyTracked, historyError);
                }
                W500Localization.ShowMessage(owner, message, W6400Text.T("WduTitle"), MessageBoxButtons.OK, result.Success ? (historyTracked ? MessageBoxIcon.Information : MessageBoxIcon.Warning) : MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows the repair guide text as a single information message; nothing is changed.
        /// </summary>
        private static void ShowW6400RepairGuidance(IWin32Window owner)
        {
            W500Localization.ShowMessage(owner, W6400Text.T("RepairGuide"), W6400Text.T("RepairTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
