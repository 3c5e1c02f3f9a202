/*
 * Imports exchange packages read from .smx or JSON files into the in-memory data, and provides
 * grid output as PDF, print-out or CSV for two performance evaluation dialogs. The import runs in
 * a fixed order: W1101ReadSmxPackage parses, checks the checksum and classifies the records. The
 * user confirms a summary and a per-record preview. A backup and an in-memory snapshot follow,
 * then W1101ApplySmxPackage changes data and the caller saves. Both evaluation dialogs rebuild
 * their grids from W1101Performance.Build on every filter change and hand those grids to
 * W1101PrintGrid and W1101ExportGridCsv, which share the line builder W1101GridLines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 5.1: reads a .smx package from M, shows the checked summary and the per-record preview,
        /// and applies only the accepted records. A safety backup precedes the change, and any
        /// failure rolls the data back.
        /// </summary>
        internal void ImportMobileSmx()
        {
            // In read-only mode the import stops before any dialog opens, so nothing can be read
            // or changed.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // A workstation running in client mode never imports packages; only the server
            // workstation writes M data, so the method informs the user and returns.
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("SMX-Dateien werden ausschließlich am Server-Arbeitsplatz importiert. Ergebnis-Arbeitsplätze bearbeiten nur vorhandene Schützen.", "M-Datenimport (.smx)", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog is disposed before any reading starts, so only the chosen path leaves the
            // using block.
            string fileName;
            using (OpenFileDialog dialog = new OpenFileDialog { Title = W500Localization.ProgramText("M-Datenimport (.smx)"), Filter = W500Localization.ProgramText("Schießsport-Manager-Austausch (*.smx)|*.smx|JSON-Dateien (*.json)|*.json|Alle Dateien (*.*)|*.*") })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                fileName = dialog.FileName;
            }
            // The snapshot stays null until both confirmations have passed, so a failure while
            // reading or previewing reaches the recovery call with nothing to restore.
            AppData snapshot = null;
            try
            {
                List<W1101ExchangePreview> items;
                SmxJsonNode package = W1101ReadSmxPackage(fileName, out items);
                // Declining either the summary or the preview returns before the backup, leaving
                // data untouched and no backup file created.
                if (W500Localization.ShowMessage(W1101SmxSummary(package), W500Localization.ProgramText("SMX-Import bestätigen"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                bool? externalStatistics;
                if (!W1101ConfirmExchangePreview(package, items, out externalStatistics)) return;
                // Backup and in-memory snapshot come before the first change, so a failure can
                // restore the state before the import.
                string backup = CreateW1703ImportSafetyBackup();
                snapshot = CloneW1800AppData(data);
                // Apply only changes the in-memory data, so SaveData after it is the single point
                // where the import reaches storage.
                ImportLogRecord log = W1101ApplySmxPackage(package, items, externalStatistics, fileName, backup);
                SaveData();
                // The member counts are read from the field that W1101ApplySmxPackage reset and
                // filled during this call, so they describe only this package.
                W500Localization.ShowMessage(W500Localization.ProgramText("SMX-Import abgeschlossen.\n\nNeue M-Datensätze: ") + log.NewRecords + W500Localization.ProgramText("\nAktualisierte M-Datensätze: ") + log.UpdatedRecords + W500Localization.ProgramText("\n\nMitglied neu/aktualisiert: ") + w1101MemberCounts[0] + "/" + w1101MemberCounts[1] + W500Localization.ProgramText("\nMitgliedschaft neu/aktualisiert: ") + w1101MemberCounts[2] + "/" + w1101MemberCounts[3], W500Localization.ProgramText("M-Daten importiert"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from reading, applying or saving lands here, and the text returned
                // by W1101RecoverExchange for the snapshot and exception is appended to the error
                // message.
                W500Localization.ShowMessage(W500Localization.ProgramText("Das M-Austauschpaket konnte nicht importiert werden.\n\n") + W500Localization.ProgramText(ex.Message) + W1101RecoverExchange(snapshot, ex, "SMX-Import"), W500Localization.ProgramText("SMX-Import fehlgeschlagen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Members created/updated and memberships created/updated by the last applied package.
        /// </summary>
        private int[] w1101MemberCounts = new int[4];

        /// <summary>
        /// Parses the file, checks the package checksum and classifies every record against the
        /// stored M data. Throws InvalidDataException for a damaged or altered package.
        /// </summary>
        internal SmxJsonNode W1101ReadSmxPackage(string fileName, out List<W1101ExchangePreview> items)
        {
            // The strict UTF-8 decoder throws on invalid byte sequences, so a file with broken
            // encoding fails here instead of being parsed with replacement characters.
            SmxJsonNode package = SmxJsonParser.Parse(File.ReadAllText(fileName, new UTF8Encoding(false, true)));
            SmxJsonNode records = package.Get("Records");
            // A package without a Records array is rejected before any checksum or preview work,
            // so later code may assume Records exists and is an array.
            if (records == null || records.Kind != SmxJsonKind.Array) throw new InvalidDataException("Unbekannter oder fehlender SMX-Ergebnisinhalt.");
            // Extended packages are checked inside Preview; a plain package is checked here when
            // it carries a checksum, over the same compact form without the Checksum property.
            string checksum = SmxString(package, "Checksum");
            // The hex comparison ignores case, so upper- and lower-case digests both match; an
            // empty checksum skips the check, and the summary then shows a warning instead.
            if (!W1101Exchange.IsExtended(package) && checksum != "" && !string.Equals(SmxSha256(package.ToCompactJson(true)), checksum, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die SHA-256-Prüfsumme des SMX-Pakets stimmt nicht.");
            // A missing session list is replaced by an empty one only for the comparison, so every
            // record is classified as new without changing data.
            items = W1101Exchange.Preview(package, data.MobileSessions ?? new List<MobileSessionRecord>());
            return package;
        }

        /// <summary>
        /// Builds the confirmation text from the sender, the date range of the records, the total
        /// shot count and the checksum state.
        /// </summary>
        private string W1101SmxSummary(SmxJsonNode package)
        {
            SmxJsonNode sender = package.Get("Sender");
            // Each record's Date wins over the snapshot date; empty values are dropped and the
            // rest sorted in ordinal string order, so dates[0] and the last entry are the first
            // and last by that order.
            List<string> dates = package.Get("Records").ArrayItems.Select(x => SmxPrefer(SmxString(x, "Date"), SmxString(x.Get("SessionSnapshot"), "date"))).Where(x => x != "").OrderBy(x => x, StringComparer.Ordinal).ToList();
            StringBuilder text = new StringBuilder();
            text.AppendLine(W500Localization.ProgramText("Die SMX-Datei wurde geprüft und ist importbereit."));
            text.AppendLine();
            // The name is trimmed so a missing first or last name leaves no stray space; the code
            // in brackets prefers UserCode and falls back to Id.
            text.AppendLine(W500Localization.ProgramText("Absender: ") + (SmxString(sender, "FirstName") + " " + SmxString(sender, "LastName")).Trim() + " (" + SmxPrefer(SmxString(sender, "UserCode"), SmxString(sender, "Id")) + ")");
            if (dates.Count > 0) text.AppendLine(W500Localization.ProgramText("Zeitraum: ") + dates[0] + " – " + dates[dates.Count - 1]);
            // A record's own ShotCount is used when the property is present, even if it is zero;
            // only records without it fall back to counting the snapshot's shot values.
            text.AppendLine(W500Localization.ProgramText("Schüsse gesamt: ") + package.Get("Records").ArrayItems.Sum(x => x.Get("ShotCount") != null ? SmxInt(x, "ShotCount") : W1101ShotCount(x.Get("SessionSnapshot"))));
            // The checksum is only shown here; the actual check ran in W1101ReadSmxPackage or in
            // Preview.
            text.AppendLine(SmxString(package, "Checksum") == "" ? W500Localization.ProgramText("ACHTUNG: Das Paket enthält keine prüfbare SHA-256-Prüfsumme.") : W500Localization.ProgramText("Prüfsumme: ") + SmxString(package, "Checksum"));
            text.AppendLine();
            text.AppendLine(W500Localization.ProgramText("Dubletten werden über UUID und Revision erkannt. Eingehende Datensätze mit gleicher oder älterer Revision werden abgelehnt und im Importprotokoll dokumentiert."));
            text.AppendLine();
            text.Append(W500Localization.ProgramText("M-Daten jetzt in W übernehmen?"));
            return text.ToString();
        }

        /// <summary>
        /// Number of shot values in an extended snapshot; 0 without one.
        /// </summary>
        private static int W1101ShotCount(SmxJsonNode snapshot)
        {
            SmxJsonNode values = snapshot == null ? null : snapshot.Get("shotValues");
            // shotValues is an array of arrays, so the count is the sum of the inner array
            // lengths; for example two series of 10 and 5 values give 15.
            return values == null ? 0 : values.ArrayItems.Sum(x => x.ArrayItems.Count);
        }

        /// <summary>
        /// Writes the accepted preview rows into data.MobileSessions, creates or updates the
        /// sending member and the package's memberships, and adds the import log entry. Nothing is
        /// saved here; the caller saves or rolls back.
        /// </summary>
        internal ImportLogRecord W1101ApplySmxPackage(SmxJsonNode package, List<W1101ExchangePreview> items, bool? externalStatistics, string sourceFile, string backup)
        {
            // Resetting the counts first makes the numbers shown after import belong to this
            // package alone, even when a previous import ran in the same session.
            w1101MemberCounts = new int[4];
            // The session list is created on demand, so new records can always be appended below.
            if (data.MobileSessions == null) data.MobileSessions = new List<MobileSessionRecord>();
            SmxJsonNode sender = package.Get("Sender");
            string senderId = SmxString(sender, "Id"), senderCode = SmxString(sender, "UserCode"), senderExternal = SmxString(sender, "ExternalId");
            // Same resolution order as the preview: Id, then UserCode, then ExternalId.
            MemberRecord member = data.Members.FirstOrDefault(x => x != null && string.Equals(x.Id, senderId, StringComparison.OrdinalIgnoreCase))
                ?? (senderCode == "" ? null : data.Members.FirstOrDefault(x => x != null && string.Equals(x.UserCode, senderCode, StringComparison.OrdinalIgnoreCase)))
                ?? (senderExternal == "" ? null : data.Members.FirstOrDefault(x => x != null && string.Equals(x.ExternalId, senderExternal, StringComparison.OrdinalIgnoreCase)));
            // When no existing member matches by any of the three keys, a new member is created
            // with the sender Id and counted once as new.
            if (member == null)
            {
                member = new MemberRecord { Id = senderId, SourceSystem = "M" };
                data.Members.Add(member);
                w1101MemberCounts[0]++;
            }
            // A fingerprint of the four imported fields taken before the update; comparing it
            // afterwards decides whether an existing member counts as updated.
            string before = member.FirstName + "\n" + member.LastName + "\n" + member.UserCode + "\n" + member.ExternalId;
            // SmxPrefer keeps the stored value when the package field is empty, so a sparse sender
            // never erases existing member data.
            member.FirstName = SmxPrefer(SmxString(sender, "FirstName"), member.FirstName);
            member.LastName = SmxPrefer(SmxString(sender, "LastName"), member.LastName);
            // When the member still has no full name after the update, the last name is filled
            // from the sender Name, else UserCode, else Id, so every member gets a displayable
            // name.
            if (string.IsNullOrWhiteSpace(member.FullName)) member.LastName = SmxPrefer(SmxString(sender, "Name"), SmxPrefer(senderCode, senderId));
            member.UserCode = SmxPrefer(senderCode, member.UserCode);
            member.ExternalId = SmxPrefer(senderExternal, member.ExternalId);
            // The sender Id is stored separately from the member Id, since an existing member may
            // have been matched by UserCode or ExternalId with a different local Id.
            member.MExchangeShooterId = SmxPrefer(senderId, member.MExchangeShooterId);
            // Only existing members count as updated; a member created above already counts as
            // new, and ModifiedAt changes only when one of the four fingerprint fields differs.
            if (w1101MemberCounts[0] == 0 && before != member.FirstName + "\n" + member.LastName + "\n" + member.UserCode + "\n" + member.ExternalId) { member.ModifiedAt = DateTime.Now; w1101MemberCounts[1]++; }
            // A null choice from the preview leaves the member's statistics flag as it was.
            if (externalStatistics.HasValue) member.ExternalResultsInOverallStatistics = externalStatistics.Value;

            SmxJsonNode memberships = package.Get("Memberships");
            // A missing Memberships property or one that is not an array simply skips membership
            // processing.
            if (memberships != null && memberships.Kind == SmxJsonKind.Array)
                foreach (SmxJsonNode source in memberships.ArrayItems)
                {
                    string organizationId = SmxString(source, "OrganizationId");
                    // The organization is looked up by Id only when the package supplies one,
                    // otherwise by name through W3DataTools.FindByName; the result may be null and
                    // is passed on as it is.
                    OrganizationRecord organization = (data.Organizations ?? new List<OrganizationRecord>()).FirstOrDefault(x => x != null && organizationId != "" && string.Equals(x.Id, organizationId, StringComparison.OrdinalIgnoreCase)) ?? W3DataTools.FindByName(data, SmxString(source, "OrganizationName"));
                    // The counters are passed by reference so UpsertSmxMembership raises the new
                    // and updated membership totals directly in the shared array.
                    UpsertSmxMembership(source, member, organization, ref w1101MemberCounts[2], ref w1101MemberCounts[3]);
                }

            bool extended = W1101Exchange.IsExtended(package);
            // The import type records whether the package used the extended format, so the log
            // tells the two formats apart.
            ImportLogRecord log = new ImportLogRecord { SourceSystem = "M", SourceFile = sourceFile, ImportType = extended ? "SMX " + W1101Exchange.Extension : "SMX" };
            foreach (W1101ExchangePreview item in items)
            {
                // Rows the user rejected in the preview are not written but still counted, so new,
                // updated and skipped together equal the number of preview rows.
                if (!item.Apply) { log.SkippedRecords++; continue; }
                MobileSessionRecord target = item.Existing;
                // A preview row without an existing record creates and appends a new session;
                // otherwise the matched record is overwritten in place.
                if (target == null) { target = new MobileSessionRecord(); data.MobileSessions.Add(target); log.NewRecords++; }
                else log.UpdatedRecords++;
                // The same target is filled for new and updated sessions, so both paths store
                // identical fields from the incoming record, package, member and file.
                FillMobileSession(target, item.Incoming, package, member, sourceFile);
                if (extended)
                {
                    // The confirmed mapping ties the record to the local discipline for exactly
                    // this rule snapshot, which the return package checks again.
                    target.LocalDisciplineKey = item.LocalDisciplineKey;
                    target.ConfirmedRuleChecksum = item.RuleChecksum;
                    // An empty competition id from the preview keeps any id the record already
                    // had.
                    if (!string.IsNullOrEmpty(item.ExternalCompetitionId)) target.ExternalCompetitionId = item.ExternalCompetitionId;
                }
            }
            // The details tie the log entry to the package export, the member, the checksum and
            // the backup path, so a later rollback can find the backup for this import.
            log.Details = "Export=" + SmxString(package, "ExportId") + "; Schütze=" + member.Id + "; Prüfsumme=" + SmxString(package, "Checksum") + "; Sicherung=" + backup;
            data.ImportLogs.Add(log);
            return log;
        }

        /// <summary>
        /// Offers the grid as PDF or print-out; both use the page layout of W1101ReportWriter.
        /// </summary>
        internal void W1101PrintGrid(DataGridView grid, string title)
        {
            // A line count below two means only the header line exists, so there is nothing to
            // print.
            List<string> lines = W1101GridLines(grid, " | ");
            if (lines.Count < 2) { W500Localization.ShowMessage(W1101Text.T("NoOutputData")); return; }
            try
            {
                // Pagination runs before the choice dialog, so a layout failure is reported
                // through the catch without the user having chosen anything.
                List<List<string>> pages = W1101ReportWriter.Paginate(lines);
                DialogResult choice;
                using (Form dialog = new Form { Text = W1101Text.T("ChooseOutput"), Size = new Size(460, 150), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
                {
                    FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
                    Button cancel = W1101UiSettings.NewButton("Cancel"), print = W1101UiSettings.NewButton("Print"), pdf = W1101UiSettings.NewButton("SavePdf");
                    // The button results encode the choice: Yes means PDF, No means printing,
                    // Cancel ends without output.
                    cancel.DialogResult = DialogResult.Cancel; print.DialogResult = DialogResult.No; pdf.DialogResult = DialogResult.Yes;
                    buttons.Controls.AddRange(new Control[] { cancel, print, pdf });
                    dialog.Controls.Add(buttons);
                    dialog.CancelButton = cancel;
                    choice = W400ThemeManager.ShowDialogPrepared(dialog, this);
                }
                if (choice == DialogResult.Yes)
                {
                    // The suggested name combines the cleaned title with a timestamp, so repeated
                    // exports of the same grid do not collide.
                    using (SaveFileDialog save = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = W1101SafeFileName(title) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf", OverwritePrompt = true })
                    {
                        if (save.ShowDialog(this) != DialogResult.OK) return;
                        W1101ReportWriter.WritePdf(save.FileName, title, pages);
                    }
                }
                else if (choice == DialogResult.No)
                {
                    // Both the document and the dialog are disposed after Print returns.
                    using (PrintDocument document = new PrintDocument { DocumentName = title })
                    using (PrintDialog printDialog = new PrintDialog { Document = document, UseEXDialog = true })
                    {
                        if (printDialog.ShowDialog(this) != DialogResult.OK) return;
                        int page = 0;
                        // Resetting the page index at BeginPrint makes each print run start at the
                        // first page.
                        document.BeginPrint += delegate { page = 0; };
                        document.PrintPage += (sender, e) =>
                        {
                            // Each page image keeps its A4 proportions inside the printable area.
                            using (Bitmap image = W1101ReportWriter.Render(title, pages[page], page + 1, pages.Count))
                            {
                                Rectangle area = e.MarginBounds;
                                // The smaller of the two ratios fits the image into the margins
                                // without distortion; for example a 700 by 1000 area and a 1400 by
                                // 1800 image give min(0.5, 0.556) = 0.5, drawn at 700 by 900.
                                float scale = Math.Min(area.Width / (float)image.Width, area.Height / (float)image.Height);
                                e.Graphics.DrawImage(image, area.Left, area.Top, image.Width * scale, image.Height * scale);
                            }
                            page++;
                            // Printing continues while pages remain; after the last page index the
                            // handler reports no more pages.
                            e.HasMorePages = page < pages.Count;
                        };
                        document.Print();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in pagination, PDF writing or printing is shown with the report
                // title as caption.
                W500Localization.ShowMessage(ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Saves the visible columns and rows of the grid as a semicolon-separated UTF-8 CSV file.
        /// </summary>
        internal void W1101ExportGridCsv(DataGridView grid)
        {
            // The null separator makes W1101GridLines produce CSV cells joined by semicolons.
            List<string> lines = W1101GridLines(grid, null);
            if (lines.Count < 2) { W500Localization.ShowMessage(W1101Text.T("NoOutputData")); return; }
            // The file name is taken from the title of the form hosting the grid, falling back to
            // a fixed name when the grid is not on a form.
            using (SaveFileDialog save = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = W1101SafeFileName(grid.FindForm() == null ? "Export" : grid.FindForm().Text) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv", OverwritePrompt = true })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Lines are joined with CRLF and the file ends with a final line break.
                    W1101ReportWriter.WriteCsv(save.FileName, string.Join("\r\n", lines) + "\r\n");
                    W500Localization.ShowMessage(W1101Text.T("CsvSaved"));
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage(ex.Message, W1101Text.T("ExportCsv"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Header line and one line per row, visible columns in display order. With a null
        /// separator the cells are written as CSV cells joined by semicolons.
        /// </summary>
        internal static List<string> W1101GridLines(DataGridView grid, string separator)
        {
            // Hidden columns are left out, and sorting by DisplayIndex follows the order the user
            // sees after reordering columns.
            List<DataGridViewColumn> columns = grid.Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).OrderBy(x => x.DisplayIndex).ToList();
            // Without a separator each cell passes through W1101ReportWriter.CsvCell before
            // joining with semicolons; with one the cells are joined unchanged.
            Func<IEnumerable<string>, string> join = cells => separator == null ? string.Join(";", cells.Select(W1101ReportWriter.CsvCell)) : string.Join(separator, cells);
            List<string> lines = new List<string> { join(columns.Select(x => x.HeaderText)) };
            foreach (DataGridViewRow row in grid.Rows)
                if (!row.IsNewRow && row.Visible) lines.Add(join(columns.Select(x => Convert.ToString(row.Cells[x.Index].FormattedValue, CultureInfo.CurrentCulture))));
            return lines;
        }

        /// <summary>
        /// Turns a title into a usable file name part.
        /// </summary>
        private static string W1101SafeFileName(string text)
        {
            // Each character that is invalid in a file name becomes a hyphen; for example "A/B"
            // becomes "A-B".
            string name = new string((text ?? "").Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '-' : x).ToArray()).Trim();
            // A title that is empty or only spaces yields the fixed name Export.
            return name == "" ? "Export" : name;
        }

        /// <summary>
        /// Personal performance development of one shooter: W results and released M data in the
        /// chosen period, evaluated per discipline and rule version, with the single results below.
        /// </summary>
        internal void ShowW1101PersonalDevelopment()
        {
            using (Form form = new Form { Text = W1101Text.T("Route.development"), Size = new Size(1160, 780), MinimumSize = new Size(850, 580), StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Dpi })
            {
                // Seven rows: hint, shooter, period, type and discipline filters, summary grid,
                // results grid and action buttons, matching the row styles added below.
                TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(12), Tag = "NO_LOCALIZE" };
                foreach (float height in new[] { 60F, 42F, 70F, 42F }) table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
                Label hint = new Label { Text = W1101Text.T("PerformanceHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                table.Controls.Add(hint, 0, 0);
                // The shooter list comes from W1101ShooterCombo; the current selection is read
                // back through W1101CurrentMember on each refresh.
                ComboBox shooter = W1101ShooterCombo(false);
                FlowLayoutPanel shooterRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; shooterRow.Controls.AddRange(new Control[] { W1101FilterLabel("Shooter"), shooter });
                table.Controls.Add(shooterRow, 0, 1);
                W1101PeriodControls dates = W1101CreatePeriodControls(); table.Controls.Add(dates.Panel, 0, 2);
                // The order of the type entries matches typeKeys.
                string[] typeKeys = { "", "training", "wettkampf", "meisterschaft" };
                ComboBox type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Tag = "NO_LOCALIZE" };
                foreach (string key in new[] { "AllTypes", "Training", "Competition", "Championship" }) type.Items.Add(W1101Text.T(key));
                type.SelectedIndex = 0;
                ComboBox discipline = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Tag = "NO_LOCALIZE" };
                discipline.Items.Add(W1101Text.T("AllDisciplines")); discipline.SelectedIndex = 0;
                FlowLayoutPanel filterRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; filterRow.Controls.AddRange(new Control[] { W1101FilterLabel("Type"), type, W1101FilterLabel("Discipline"), discipline });
                table.Controls.Add(filterRow, 0, 3);
                DataGridView summary = W1101NewGrid("Discipline", "RuleVersion", "Count", "Average", "Change", "AverageResult", "Unit");
                DataGridView results = W1101NewGrid("Date", "Type", "Discipline", "Result", "Maximum", "%", "Unit", "Source", "RuleVersion");
                GroupBox summaryBox = new GroupBox { Text = W1101Text.T("Summary"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; summaryBox.Controls.Add(summary);
                GroupBox resultBox = new GroupBox { Text = W1101Text.T("IndividualResults"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; resultBox.Controls.Add(results);
                table.Controls.Add(summaryBox, 0, 4); table.Controls.Add(resultBox, 0, 5);
                FlowLayoutPanel actionsRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Tag = "NO_LOCALIZE" };
                Button closeButton = W1101UiSettings.NewButton("Close"), pdf = W1101UiSettings.NewButton("PrintPdf"), csv = W1101UiSettings.NewButton("ExportCsv");
                actionsRow.Controls.AddRange(new Control[] { closeButton, pdf, csv }); table.Controls.Add(actionsRow, 0, 6);
                // The flag blocks re-entry while refresh rebuilds the discipline list, since
                // clearing and refilling it raises SelectedIndexChanged, which would otherwise
                // call refresh again.
                bool changing = false;
                Action refresh = delegate
                {
                    if (changing) return;
                    // Both grids are cleared first, so every early return below leaves them empty
                    // with only the hint text explaining why.
                    summary.Rows.Clear(); results.Rows.Clear(); hint.Text = W1101Text.T("PerformanceHint");
                    MemberRecord member = W1101CurrentMember(shooter);
                    if (member == null) { hint.Text = W1101Text.T("ChooseShooter"); return; }
                    // A start date after the end date stops the evaluation; only the date parts
                    // are compared, so times of day do not matter.
                    if (dates.From.Value.Date > dates.To.Value.Date) { hint.Text = W1101Text.T("InvalidPeriod"); return; }
                    // Math.Max guards against a selected index of -1, falling back to the empty
                    // key used for all types.
                    List<W1101PerformanceSample> samples = W1101Performance.Build(data, member.Id, dates.From.Value, dates.To.Value, typeKeys[Math.Max(0, type.SelectedIndex)]);
                    // The discipline list follows the shown samples; a choice that is no longer
                    // present falls back to all disciplines.
                    string chosen = discipline.SelectedIndex > 0 ? Convert.ToString(discipline.SelectedItem) : null;
                    changing = true; discipline.Items.Clear(); discipline.Items.Add(W1101Text.T("AllDisciplines"));
                    foreach (string name in samples.Select(x => x.Discipline).Distinct().OrderBy(x => x)) discipline.Items.Add(name);
                    // The flag is reset only after the selection is restored, so the rebuild
                    // itself never triggers a nested refresh.
                    discipline.SelectedIndex = chosen != null && discipline.Items.Contains(chosen) ? discipline.Items.IndexOf(chosen) : 0; changing = false;
                    if (discipline.SelectedIndex > 0) samples = samples.Where(x => x.Discipline == chosen).ToList();
                    // Each summary row covers one rule key; groups are ordered by the discipline
                    // and rule version of their first sample.
                    foreach (IGrouping<string, W1101PerformanceSample> group in samples.GroupBy(x => x.RuleKey).OrderBy(x => x.First().Discipline).ThenBy(x => x.First().RuleVersion))
                    {
                        List<decimal> percents = group.Where(x => x.Percent.HasValue).Select(x => x.Percent.Value).ToList();
                        W1101PerformanceSample first = group.First();
                        // The average uses only samples with a known percentage; the change is the
                        // last percentage minus the first in the order Build returned them, and
                        // needs at least two of them.
                        summary.Rows.Add(first.Discipline, W1101OrUnknown(first.RuleVersion), group.Count(), percents.Count == 0 ? W1101Text.T("Unknown") : percents.Average().ToString("0.0"), percents.Count < 2 ? W1101Text.T("Unknown") : (percents[percents.Count - 1] - percents[0]).ToString("+0.0;-0.0;0.0"), group.Average(x => x.Total).ToString("0.##"), W1101OrUnknown(group.Select(x => x.ScoreUnit).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))));
                    }
                    // The single results list all samples that passed the filters, in the order
                    // Build returned them.
                    foreach (W1101PerformanceSample sample in samples)
                        results.Rows.Add(sample.Date.ToShortDateString(), W1101TypeText(sample.Type), sample.Discipline, sample.Total.ToString("0.##"), sample.Maximum > 0m ? sample.Maximum.ToString("0.##") : W1101Text.T("Unknown"), sample.Percent.HasValue ? sample.Percent.Value.ToString("0.0") : W1101Text.T("Unknown"), W1101OrUnknown(sample.ScoreUnit), sample.Source, W1101OrUnknown(sample.RuleVersion));
                };
                // Every filter change rebuilds both grids from scratch.
                shooter.SelectedIndexChanged += delegate { refresh(); }; type.SelectedIndexChanged += delegate { refresh(); }; discipline.SelectedIndexChanged += delegate { refresh(); };
                dates.Period.SelectedIndexChanged += delegate { refresh(); }; dates.From.ValueChanged += delegate { refresh(); }; dates.To.ValueChanged += delegate { refresh(); };
                // Only the single-results grid is printed or exported; the title adds the chosen
                // shooter to the form caption.
                pdf.Click += delegate { W1101PrintGrid(results, form.Text + " – " + shooter.Text); };
                csv.Click += delegate { W1101ExportGridCsv(results); };
                closeButton.Click += delegate { form.Close(); };
                form.CancelButton = closeButton;
                // The first refresh fills the grids before the dialog is shown.
                form.Controls.Add(table); refresh(); W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        private static string W1101OrUnknown(string value) { return string.IsNullOrWhiteSpace(value) ? W1101Text.T("Unknown") : value; }
        /// <summary>
        /// Any key other than training and meisterschaft, including wettkampf, is shown as a
        /// competition.
        /// </summary>
        private static string W1101TypeText(string key) { return W1101Text.T(key == "training" ? "Training" : key == "meisterschaft" ? "Championship" : "Competition"); }

        /// <summary>
        /// One row of the member comparison: the results of one shooter under one discipline and
        /// rule version, the earlier half against the later half of the period.
        /// </summary>
        internal sealed class W1800ComparisonRow
        {
            /// <summary>
            /// Shooter, discipline and rule version come from the earliest sample of the group.
            /// </summary>
            internal string Shooter, Discipline, RuleVersion;
            internal int Count;
            internal decimal Baseline, Current, Best;
            /// <summary>
            /// Both stay null when the group has a single result, and ChangePercent also stays null
            /// when the baseline is zero.
            /// </summary>
            internal decimal? Change, ChangePercent;
        }

        /// <summary>
        /// Groups the samples by shooter and rule key. With n results in date order the first n/2
        /// form the baseline and the rest the current average; a single result is not comparable.
        /// </summary>
        internal static List<W1800ComparisonRow> W1800Compare(IEnumerable<W1101PerformanceSample> samples)
        {
            List<W1800ComparisonRow> rows = new List<W1800ComparisonRow>();
            // The key joins the upper-cased member id with the rule key, so member ids differing
            // only in case fall into the same group.
            foreach (IGrouping<string, W1101PerformanceSample> group in samples.GroupBy(x => (x.MemberId ?? "").ToUpperInvariant() + "\n" + x.RuleKey))
            {
                List<W1101PerformanceSample> ordered = group.OrderBy(x => x.Date).ToList();
                // For five results half is 2: the baseline averages results one and two, the
                // current value averages results three to five.
                int half = ordered.Count / 2;
                W1800ComparisonRow row = new W1800ComparisonRow { Shooter = ordered[0].Shooter, Discipline = ordered[0].Discipline, RuleVersion = ordered[0].RuleVersion, Count = ordered.Count };
                // Math.Max(1, half) keeps the baseline defined for a single result, where it
                // equals the only total and matches the current value.
                row.Baseline = ordered.Take(Math.Max(1, half)).Average(x => x.Total);
                row.Current = ordered.Skip(half).Average(x => x.Total);
                // For a score direction of lower the smallest total is the best; any other
                // direction takes the largest.
                row.Best = string.Equals(ordered[0].ScoreDirection, "lower", StringComparison.OrdinalIgnoreCase) ? ordered.Min(x => x.Total) : ordered.Max(x => x.Total);
                // Change is only set when at least two results exist; for example a baseline of 80
                // and a current value of 84 give +4 and +5 percent.
                if (half > 0) { row.Change = row.Current - row.Baseline; if (row.Baseline != 0m) row.ChangePercent = 100m * row.Change.Value / row.Baseline; }
                rows.Add(row);
            }
            // Within each discipline and rule version the highest current average comes first,
            // with the shooter name breaking ties.
            return rows.OrderBy(x => x.Discipline).ThenBy(x => x.RuleVersion).ThenByDescending(x => x.Current).ThenBy(x => x.Shooter).ToList();
        }

        /// <summary>
        /// 3.4: compares the development of all members over the chosen comparison period, per
        /// discipline and rule version.
        /// </summary>
        internal void ShowW1800PerformanceCenter()
        {
            using (Form form = new Form { Text = W500Localization.ProgramText("3.4 Leistungszentrum und Mitgliedervergleich"), Size = new Size(1160, 760), MinimumSize = new Size(850, 560), StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Dpi })
            {
                // Six rows: period, discipline filter, count label, comparison grid, detail text
                // and action buttons.
                TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(12) };
                foreach (float height in new[] { 70F, 42F, 34F }) table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 70F));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
                W1101PeriodControls dates = W1101CreatePeriodControls();
                dates.Panel.Controls.Add(new Label { Text = W500Localization.ProgramText("Vergleichszeitraum"), AutoSize = true, Margin = new Padding(7, 7, 4, 2) });
                // The caption label is appended last and then moved to index 0, so it appears
                // before the period controls in the flow panel.
                dates.Panel.Controls.SetChildIndex(dates.Panel.Controls[dates.Panel.Controls.Count - 1], 0);
                table.Controls.Add(dates.Panel, 0, 0);
                ComboBox discipline = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Tag = "NO_LOCALIZE" };
                FlowLayoutPanel filterRow = new FlowLayoutPanel { Dock = DockStyle.Fill }; filterRow.Controls.AddRange(new Control[] { new Label { Text = W500Localization.ProgramText("Disziplin"), AutoSize = true, Margin = new Padding(7, 7, 4, 2) }, discipline });
                table.Controls.Add(filterRow, 0, 1);
                Label count = new Label { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; table.Controls.Add(count, 0, 2);
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, Tag = "NO_LOCALIZE" };
                foreach (string header in new[] { "Schütze", "Disziplin", "Regelstand", "Ergebnisse", "Ausgangsdurchschnitt", "Aktueller Durchschnitt", "Absolute Veränderung", "Prozentuale Veränderung", "Bestwert" }) grid.Columns.Add(header, W500Localization.ProgramText(header));
                table.Controls.Add(grid, 0, 3);
                TextBox detail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; table.Controls.Add(detail, 0, 4);
                FlowLayoutPanel actionsRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Tag = "NO_LOCALIZE" };
                Button closeButton = W1101UiSettings.NewButton("Close"), pdf = W1101UiSettings.NewButton("PrintPdf"), csv = W1101UiSettings.NewButton("ExportCsv");
                actionsRow.Controls.AddRange(new Control[] { closeButton, pdf, csv }); table.Controls.Add(actionsRow, 0, 5);
                string notComparable = W500Localization.ProgramText("nicht vergleichbar");
                bool changing = false;
                Action refresh = delegate
                {
                    // The same flag as in the personal view prevents refresh from running again
                    // while the discipline list is rebuilt.
                    if (changing) return;
                    grid.Rows.Clear(); detail.Clear();
                    if (dates.From.Value.Date > dates.To.Value.Date) { count.Text = W1101Text.T("InvalidPeriod"); return; }
                    // An empty type key is the same value the personal view uses for its all-types
                    // entry.
                    List<W1101PerformanceSample> samples = W1101Performance.Build(data, "", dates.From.Value, dates.To.Value, "");
                    string chosen = discipline.SelectedIndex > 0 ? Convert.ToString(discipline.SelectedItem) : null;
                    changing = true; discipline.Items.Clear(); discipline.Items.Add(W500Localization.ProgramText("Alle Disziplinen"));
                    foreach (string name in samples.Select(x => x.Discipline).Distinct().OrderBy(x => x)) discipline.Items.Add(name);
                    // A discipline that no longer occurs in the samples falls back to the
                    // all-disciplines entry at index 0.
                    discipline.SelectedIndex = chosen != null && discipline.Items.Contains(chosen) ? discipline.Items.IndexOf(chosen) : 0; changing = false;
                    if (discipline.SelectedIndex > 0) samples = samples.Where(x => x.Discipline == chosen).ToList();
                    List<W1800ComparisonRow> rows = W1800Compare(samples);
                    foreach (W1800ComparisonRow row in rows)
                    {
                        int index = grid.Rows.Add(row.Shooter, row.Discipline, W1101OrUnknown(row.RuleVersion), row.Count, row.Baseline.ToString("0.##"), row.Current.ToString("0.##"), row.Change.HasValue ? row.Change.Value.ToString("+0.##;-0.##;0") : notComparable, row.ChangePercent.HasValue ? row.ChangePercent.Value.ToString("+0.0;-0.0;0.0") + " %" : notComparable, row.Best.ToString("0.##"));
                        // The row object is stored in the tag so the selection handler can show
                        // its details without parsing the cell texts.
                        grid.Rows[index].Tag = row;
                    }
                    count.Text = W500Localization.ProgramText("Ausgewertete Schützen/Disziplin-Kombinationen") + ": " + rows.Count;
                };
                grid.SelectionChanged += delegate
                {
                    // With no selected row, or a row without a comparison tag, the detail text is
                    // cleared.
                    W1800ComparisonRow row = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as W1800ComparisonRow;
                    // The period in the detail text is read from the date pickers when the
                    // selection changes, matching the period used by the last refresh.
                    detail.Text = row == null ? "" : W500Localization.ProgramText("Entwicklung: Veränderung des Durchschnittsergebnisses im gewählten Vergleichszeitraum.\r\n\r\n") + row.Shooter + " · " + row.Discipline + W500Localization.ProgramText("\r\nGewählter Zeitraum: ") + dates.From.Value.ToShortDateString() + " – " + dates.To.Value.ToShortDateString() + W500Localization.ProgramText("\r\nAbsolute Veränderung: ") + (row.Change.HasValue ? row.Change.Value.ToString("+0.##;-0.##;0") : notComparable) + W500Localization.ProgramText("\r\nProzentuale Veränderung: ") + (row.ChangePercent.HasValue ? row.ChangePercent.Value.ToString("+0.0;-0.0;0.0") + " %" : notComparable);
                };
                discipline.SelectedIndexChanged += delegate { refresh(); };
                dates.Period.SelectedIndexChanged += delegate { refresh(); }; dates.From.ValueChanged += delegate { refresh(); }; dates.To.ValueChanged += delegate { refresh(); };
                // The whole comparison grid is printed or exported under the form caption.
                pdf.Click += delegate { W1101PrintGrid(grid, form.Text); };
                csv.Click += delegate { W1101ExportGridCsv(grid); };
                closeButton.Click += delegate { form.Close(); };
                form.CancelButton = closeButton;
                // The initial refresh fills the grid with the default period before the dialog
                // appears.
                form.Controls.Add(table); refresh(); W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
