/*
 * Provides two desktop dialogs over mobile session records: one corrects a single record, and one
 * lists external championship results. W1101EditMobileSession edits the record's stored JSON
 * snapshot in place and writes a new revision only when the canonical hash changes. Before that
 * write it takes a backup and a clone of data, then adds an import log entry and saves.
 * ShowW1101ExternalCompetitions builds a filtered grid from data.MobileSessions using the shared
 * period, shooter and grid helpers. For one selected row it opens the correction dialog and then
 * rebuilds the grid. Both paths read and change the form's shared data object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// The dialog's Save handler changes the parsed snapshot object directly. The code after
        /// the dialog hashes that same object, so the edits reach the record only through the
        /// snapshot.
        /// </summary>
        private void W1101EditMobileSession(MobileSessionRecord session)
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // Client mode and a null session return silently, while read-only mode shows a notice
            // first.
            if (W6100MultiUser.ClientModeSelected || session == null) return;
            // Every edit is written into the snapshot, so a record without one has nothing to
            // correct.
            if (string.IsNullOrEmpty(session.SessionSnapshotJson))
            {
                W500Localization.ShowMessage("Für eine sichere Rückkorrektur ist ein erweitertes M-SMX-Paket mit unveränderlichem Regelsnapshot erforderlich.");
                return;
            }
            // preWrite stays null until just before the first change to session. The outer catch
            // hands it to W1101RecoverExchange, so failures before that point pass null.
            AppData preWrite = null;
            try
            {
                // A parse failure goes straight to the outer catch with preWrite still null.
                SmxJsonNode snapshot = SmxJsonParser.Parse(session.SessionSnapshotJson);
                using (Form dialog = new Form { Text = W500Localization.ProgramText("M-Datensatz korrigieren"), Size = new Size(740, 620), MinimumSize = new Size(640, 520), StartPosition = FormStartPosition.CenterParent })
                {
                    TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(15) };
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68F));
                    // Only championship sessions expose the event fields. Every other type gets
                    // just the note field.
                    bool championship = W1101Performance.TypeKey(session.Type) == "meisterschaft";
                    // keys and labels are parallel arrays: index i pairs a key with its label and
                    // also picks the table row. Both arrays must keep the same order and length.
                    string[] keys = championship ? new[] { "eventName", "eventOrganizer", "eventLocation", "championshipLevel", "placement", "participantCount", "note" } : new[] { "note" };
                    string[] labels = championship ? new[] { "Veranstaltung", "Veranstalter", "Ort", "Meisterschaftsebene/Turnierart", "Platzierung", "Teilnehmerzahl", "Bemerkung" } : new[] { "Bemerkung" };
                    Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // Each box is prefilled from the current snapshot value for its key.
                        TextBox box = new TextBox { Text = SmxString(snapshot, keys[i]), Dock = DockStyle.Fill, MaxLength = 4000 };
                        inputs[keys[i]] = box;
                        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                        table.Controls.Add(new Label { Text = W500Localization.ProgramText(labels[i]), Dock = DockStyle.Fill }, 0, i);
                        table.Controls.Add(box, 1, i);
                    }
                    // The checkbox starts from the record's current status, so unchecking it
                    // reactivates a withdrawn record.
                    CheckBox withdraw = new CheckBox { Text = W500Localization.ProgramText("Datensatz zurückziehen"), Checked = W1101Exchange.IsWithdrawn(session.RecordStatus), AutoSize = true };
                    // The checkbox goes in column 1 of the row after the last input, row
                    // keys.Length.
                    table.Controls.Add(withdraw, 1, keys.Length);
                    Label notice = new Label { Dock = DockStyle.Bottom, Height = 80, Padding = new Padding(12), Text = W500Localization.ProgramText("Diese Korrektur erstellt eine neue Revision. Ergebniswerte und historische Regeln bleiben erhalten. Vor dem Speichern wird eine vollständige Sicherung erstellt; anschließend ist ein persönliches SMX-Rückpaket möglich.") };
                    FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
                    Button cancel = new Button { Text = W500Localization.ProgramText("Abbrechen"), DialogResult = DialogResult.Cancel, AutoSize = true };
                    Button save = new Button { Text = W500Localization.ProgramText("Neue Revision speichern"), AutoSize = true };
                    // Every click sets every key again. Values left in the snapshot by a failed
                    // attempt are therefore overwritten on the next try.
                    save.Click += delegate
                    {
                        try
                        {
                            foreach (KeyValuePair<string, TextBox> pair in inputs)
                            {
                                // Only non-empty placement and participant values become numbers;
                                // empty ones are stored as the string "". Input " 12 " is trimmed
                                // to 12. Input "-3" or "1,5" is rejected, because
                                // NumberStyles.None allows no sign, separators or spaces.
                                string raw = pair.Value.Text.Trim();
                                if ((pair.Key == "placement" || pair.Key == "participantCount") && raw != "")
                                { int number; if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out number)) throw new InvalidDataException("Platzierung/Teilnehmerzahl müssen ganze Zahlen sein."); W1101Exchange.Set(snapshot, pair.Key, W1101Exchange.Number(number)); }
                                else W1101Exchange.Set(snapshot, pair.Key, W1101Exchange.String(raw));
                            }
                            // The status is always written explicitly, as "zurueckgezogen" or
                            // "aktiv".
                            W1101Exchange.Set(snapshot, "recordStatus", W1101Exchange.String(withdraw.Checked ? "zurueckgezogen" : "aktiv"));
                            // If validation throws, DialogResult is never set, so the dialog stays
                            // open and shows the message.
                            W1101Exchange.ValidateSnapshot(snapshot);
                            // Setting DialogResult on a modal form closes it with OK.
                            dialog.DialogResult = DialogResult.OK;
                        }
                        catch (Exception exception) { W500Localization.ShowMessage(exception.Message); }
                    };
                    buttons.Controls.Add(cancel); buttons.Controls.Add(save);
                    dialog.Controls.Add(table); dialog.Controls.Add(notice); dialog.Controls.Add(buttons);
                    dialog.CancelButton = cancel;
                    // Cancel or closing the window leaves both the session and the data untouched.
                    if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return;
                    string newHash = W1101Exchange.Hash(W1101Exchange.Canonical(snapshot));
                    // If the canonical content matches the stored checksum, nothing changed. No
                    // revision, backup or log entry is made.
                    if (newHash == session.ContentChecksum) return;
                    // checked arithmetic throws at int.MaxValue before any write, so the outer
                    // catch still sees a null preWrite.
                    int nextRevision = checked(session.Revision + 1);
                    // The backup is made before the clone and before any change to session. The
                    // string it returns is recorded in the log entry.
                    string backup = CreateW1703ImportSafetyBackup();
                    // The clone is taken immediately before the first write to session, so a later
                    // failure can be passed the data as it was.
                    preWrite = CloneW1800AppData(data);
                    // The snapshot, the checksum and the revision are written together, so the
                    // stored checksum matches the stored JSON.
                    session.SessionSnapshotJson = snapshot.ToCompactJson(false);
                    session.ContentChecksum = newHash;
                    session.Revision = nextRevision;
                    session.ModifiedAt = DateTime.UtcNow;
                    session.SourceSystem = "W";
                    W1101Exchange.ApplySnapshot(session, snapshot);
                    // A withdrawal gets a UTC timestamp with milliseconds and a trailing Z.
                    // Reactivating the record clears the field to an empty string.
                    session.WithdrawnAt = withdraw.Checked ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : "";
                    data.ImportLogs.Add(new ImportLogRecord { SourceSystem = "W", ImportType = "SMX-Korrektur", UpdatedRecords = 1, Details = "Datensatz=" + session.Id + "; Revision=" + nextRevision + "; Inhaltsprüfsumme=" + newHash + "; Sicherung=" + backup });
                    // An exception from saving reaches the catch with preWrite set.
                    SaveData();
                }
            }
            catch (Exception exception)
            { W500Localization.ShowMessage(exception.Message + W1101RecoverExchange(preWrite, exception, "SMX-Korrektur"), "SMX-Korrektur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// The combo has five entries. Indexes 0 to 3 map to 1, 3, 12 and 24 months, and index 4 is
        /// the free period. The default index 2 matches From's initial value of today minus 12
        /// months.
        /// </summary>
        private W1101PeriodControls W1101CreatePeriodControls()
        {
            W1101PeriodControls controls = new W1101PeriodControls
            {
                Period = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Tag = "NO_LOCALIZE" },
                From = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 125, Value = DateTime.Today.AddMonths(-12) },
                To = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 125, Value = DateTime.Today },
                Panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Tag = "NO_LOCALIZE" }
            };
            foreach (int months in new[] { 1, 3, 12, 24 }) controls.Period.Items.Add(W1101Text.F("Months", months));
            controls.Period.Items.Add(W1101Text.T("FreePeriod"));
            // This selection happens before the handler below is attached, so the handler does not
            // run for it.
            controls.Period.SelectedIndex = 2;
            controls.Panel.Controls.AddRange(new Control[] { W1101FilterLabel("Period"), controls.Period, W1101FilterLabel("From"), controls.From, W1101FilterLabel("To"), controls.To });
            controls.Period.SelectedIndexChanged += delegate
            {
                // The date pickers can be edited only in the free period.
                bool free = controls.Period.SelectedIndex == 4;
                controls.From.Enabled = free; controls.To.Enabled = free;
                // Example: index 1 sets From to today minus 3 months and To to today. Math.Max
                // turns an index of -1 into 0.
                if (!free) { controls.To.Value = DateTime.Today; controls.From.Value = DateTime.Today.AddMonths(-(new[] { 1, 3, 12, 24 })[Math.Max(0, controls.Period.SelectedIndex)]); }
            };
            // The pickers start disabled because a preset period is selected by default.
            controls.From.Enabled = false; controls.To.Enabled = false;
            return controls;
        }
        private static Label W1101FilterLabel(string key) { return new Label { Text = W1101Text.T(key), AutoSize = true, Margin = new Padding(7, 7, 4, 2), Tag = "NO_LOCALIZE" }; }
        /// <summary>
        /// With includeAll, the first item has no Member, and W1101CurrentMember maps it to null,
        /// meaning all shooters. Null and demo members are left out and sorted by last name, then
        /// first name.
        /// </summary>
        private ComboBox W1101ShooterCombo(bool includeAll)
        {
            ComboBox combo = new ComboBox { Width = 310, DropDownStyle = ComboBoxStyle.DropDownList, Tag = "NO_LOCALIZE" };
            if (includeAll) combo.Items.Add(new W1101ShooterChoice());
            foreach (MemberRecord member in (data.Members ?? new List<MemberRecord>()).Where(delegate(MemberRecord x){return x != null && !x.IsDemo;}).OrderBy(delegate(MemberRecord x){return x.LastName;}).ThenBy(delegate(MemberRecord x){return x.FirstName;}))
                combo.Items.Add(new W1101ShooterChoice { Member = member });
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }
        /// <summary>
        /// The member is looked up again by Id, ignoring case, in the current data.Members. The
        /// result is the member instance now in data, or null if it was removed.
        /// </summary>
        private MemberRecord W1101CurrentMember(ComboBox combo)
        {
            W1101ShooterChoice choice = combo.SelectedItem as W1101ShooterChoice;
            if (choice == null || choice.Member == null) return null;
            return (data.Members ?? new List<MemberRecord>()).FirstOrDefault(delegate(MemberRecord x){return x != null && string.Equals(x.Id, choice.Member.Id, StringComparison.OrdinalIgnoreCase);});
        }
        private static DataGridView W1101NewGrid(params string[] columns)
        {
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, RowHeadersVisible = false, AutoGenerateColumns = false, Tag = "NO_LOCALIZE" };
            // Each header is a localized text for the column key, except "%", which is used as is.
            foreach (string column in columns) grid.Columns.Add(column, column == "%" ? "%" : W1101Text.T(column));
            return grid;
        }

        private void ShowW1101ExternalCompetitions()
        {
            using (Form form = new Form { Text = W1101Text.T("Route.external"), Size = new Size(1160, 760), MinimumSize = new Size(850, 580), StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Dpi })
            {
                // The table has seven rows: four fixed rows (hint, shooter, period, checkbox), the
                // grid at 65%, the detail box at 35%, and the buttons.
                TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(12), Tag = "NO_LOCALIZE" };
                foreach (float height in new[] { 60F, 42F, 70F, 52F }) table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 65F));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
                table.Controls.Add(new Label { Text = W1101Text.T("ExternalHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }, 0, 0);
                ComboBox shooter = W1101ShooterCombo(true);
                FlowLayoutPanel shooterRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; shooterRow.Controls.AddRange(new Control[] { W1101FilterLabel("Shooter"), shooter });
                table.Controls.Add(shooterRow, 0, 1);
                W1101PeriodControls dates = W1101CreatePeriodControls(); table.Controls.Add(dates.Panel, 0, 2);
                CheckBox include = new CheckBox { Text = W1101Text.T("ExternalInclude"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; table.Controls.Add(include, 0, 3);
                DataGridView grid = W1101NewGrid("Date", "Shooter", "Event", "Organizer", "Location", "Level", "Discipline", "Result", "Placement", "Participants", "Revision");
                table.Controls.Add(grid, 0, 4);
                TextBox detail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }; table.Controls.Add(detail, 0, 5);
                FlowLayoutPanel actionsRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Tag = "NO_LOCALIZE" };
                Button closeButton = W1101UiSettings.NewButton("Close"), returnToM = W1101UiSettings.NewButton("ReturnToM"), edit = W1101UiSettings.NewButton("EditEvent"), pdf = W1101UiSettings.NewButton("PrintPdf"), csv = W1101UiSettings.NewButton("ExportCsv");
                actionsRow.Controls.AddRange(new Control[] { closeButton, returnToM, edit, pdf, csv }); table.Controls.Add(actionsRow, 0, 6);
                // changing stops CheckedChanged from saving while refresh sets the checkbox
                // itself.
                bool changing = false;
                Action refresh = delegate
                {
                    MemberRecord member = W1101CurrentMember(shooter);
                    // The checkbox is enabled only for a single selected shooter when writing is
                    // allowed.
                    changing = true; include.Enabled = member != null && !readOnlyMode && !W6100MultiUser.ClientModeSelected;
                    include.Checked = member != null && member.ExternalResultsInOverallStatistics == true;
                    changing = false; grid.Rows.Clear(); detail.Clear();
                    // A reversed period clears the grid and shows a message instead of rows.
                    if (dates.From.Value.Date > dates.To.Value.Date) { detail.Text = W1101Text.T("InvalidPeriod"); return; }
                    // Only championship sessions that are not withdrawn are listed, ordered by the
                    // raw Date string in descending order.
                    foreach (MobileSessionRecord session in (data.MobileSessions ?? new List<MobileSessionRecord>()).Where(delegate(MobileSessionRecord x){return x != null && W1101Performance.TypeKey(x.Type) == "meisterschaft" && !W1101Exchange.IsWithdrawn(x.RecordStatus);}).OrderByDescending(delegate(MobileSessionRecord x){return x.Date;}))
                    {
                        // Sessions with dates that cannot be parsed are skipped. Both period
                        // bounds are inclusive.
                        DateTime parsed; if (!W1101Performance.TryDate(session.Date, out parsed) || parsed.Date < dates.From.Value.Date || parsed.Date > dates.To.Value.Date) continue;
                        // With the all-shooters entry, member is null and no shooter filter
                        // applies.
                        if (member != null && !string.Equals(member.Id, session.MemberId, StringComparison.OrdinalIgnoreCase)) continue;
                        int index = grid.Rows.Add(parsed.ToShortDateString(), session.SenderName, session.EventName, session.EventOrganizer, session.EventLocation, session.ChampionshipLevel, SmxMobileDisciplineText(session), session.Total.ToString("0.##"), session.Placement, session.ParticipantCount, session.Revision);
                        // The row Tag holds the record, which the detail, export and edit handlers
                        // read back.
                        grid.Rows[index].Tag = session;
                    }
                    edit.Enabled = !readOnlyMode && !W6100MultiUser.ClientModeSelected;
                };
                // Any change to the shooter or the period rebuilds the grid.
                shooter.SelectedIndexChanged += delegate { refresh(); }; dates.Period.SelectedIndexChanged += delegate { refresh(); }; dates.From.ValueChanged += delegate { refresh(); }; dates.To.ValueChanged += delegate { refresh(); };
                include.CheckedChanged += delegate
                {
                    // Changes made by refresh itself are ignored, and the all-shooters entry has
                    // no member to update.
                    if (changing) return; MemberRecord member = W1101CurrentMember(shooter); if (member == null) return;
                    try { W1101SetExternalStatistics(member, include.Checked); } catch (Exception exception) { MessageBox.Show(form, W1101Text.T("SaveFailed") + Environment.NewLine + exception.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    // The refresh afterwards resets the checkbox to the member's stored flag, even
                    // if saving failed.
                    refresh();
                };
                // The detail box shows only the first selected row.
                grid.SelectionChanged += delegate { MobileSessionRecord session = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as MobileSessionRecord; detail.Text = session == null ? "" : BuildSmxMobileDetails(session); };
                // All selected rows are exported together, and an empty selection only shows a
                // hint.
                returnToM.Click += delegate { List<MobileSessionRecord> sessions = grid.SelectedRows.Cast<DataGridViewRow>().Select(delegate(DataGridViewRow x) { return x.Tag as MobileSessionRecord; }).Where(delegate(MobileSessionRecord x) { return x != null; }).ToList(); if (sessions.Count == 0) { MessageBox.Show(form, W1101Text.T("SelectRows"), form.Text); return; } W1101ExportMobileSelection(sessions); };
                // Editing needs exactly one row. The refresh afterwards shows the new revision,
                // and a record that was withdrawn drops out through the filter.
                edit.Click += delegate { if (grid.SelectedRows.Count != 1) { MessageBox.Show(form, W1101Text.T("SelectRows"), form.Text); return; } MobileSessionRecord session = grid.SelectedRows[0].Tag as MobileSessionRecord; if (session != null) { W1101EditMobileSession(session); refresh(); } };
                pdf.Click += delegate { W1101PrintGrid(grid, form.Text); };
                csv.Click += delegate { W1101ExportGridCsv(grid); };
                closeButton.Click += delegate { form.Close(); };
                form.CancelButton = closeButton;
                // The grid is filled once before the dialog is shown.
                form.Controls.Add(table); refresh(); W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
