/*
 * Merges membership and session objects from parsed mobile-export JSON into the shared `data`
 * collections, and shows a read-only dialog listing the imported sessions. The Smx* helpers at the
 * end read each JSON property with a fixed default, so a missing property becomes "", 0, 0m or a
 * chosen fallback instead of an error. UpsertSmxMembership matches first by Id, then by member,
 * organization and federation, and overwrites only when the incoming revision is newer or the
 * record did not come from "M". The dialog sorts one snapshot of `data.MobileSessions` and
 * rebuilds its grid from that list whenever the search text or type filter changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Finds or creates the membership for the given member and increments the created or
        /// updated counter it touched. A null or non-object source, or a null member, returns
        /// without changes.
        /// </summary>
        private void UpsertSmxMembership(SmxJsonNode source, MemberRecord member, OrganizationRecord organization, ref int created, ref int updated)
        {
            if (source == null || source.Kind != SmxJsonKind.Object || member == null) return;
            var id = SmxString(source, "Id");
            var organizationName = SmxString(source, "OrganizationName");
            // The Id lookup only runs when the source carries a non-blank Id; a blank Id never
            // matches an existing record.
            var target = data.Memberships.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // The fallback match needs the same member, either the same organization Id or the
            // same organization name, and the same federation, with null treated as "".
            if (target == null) target = data.Memberships.FirstOrDefault(x => x != null && x.MemberId == member.Id && ((organization != null && x.OrganizationId == organization.Id) || string.Equals(x.OrganizationName, organizationName, StringComparison.CurrentCultureIgnoreCase)) && string.Equals(x.Federation ?? "", SmxString(source, "Federation") ?? "", StringComparison.CurrentCultureIgnoreCase));
            // A missing or zero Revision reads as 0 and is raised to 1, so every stored revision
            // is at least 1.
            var incomingRevision = Math.Max(1, SmxInt(source, "Revision"));
            var isNew = target == null;
            // A new record takes the source Id when one is given; otherwise it keeps the Id it was
            // constructed with. It is added to the list before its fields are filled.
            if (isNew) { target = new MembershipRecord(); if (!string.IsNullOrWhiteSpace(id)) target.Id = id; data.Memberships.Add(target); created++; }
            // Overwrites an existing record only when the incoming revision is newer or the record
            // is not marked "M". For example, a stored "M" record at revision 3 is skipped for
            // incoming 3 and updated for incoming 4. A record from another source system is always
            // replaced, even by a lower revision.
            if (isNew || incomingRevision > target.Revision || !string.Equals(target.SourceSystem, "M", StringComparison.OrdinalIgnoreCase))
            {
                target.MemberId = member.Id;
                target.Federation = SmxPrefer(SmxString(source, "Federation"), target.Federation);
                // With no resolved organization, the Id is taken as written in the source, even
                // when that value is blank.
                target.OrganizationId = organization == null ? SmxString(source, "OrganizationId") : organization.Id;
                target.OrganizationName = SmxPrefer(organizationName, target.OrganizationName);
                target.MemberNumber = SmxPrefer(SmxString(source, "MemberNumber"), target.MemberNumber);
                // An absent Active flag counts as active, and an absent SortOrder becomes 0 (next
                // line).
                target.Active = SmxBool(source, "Active", true);
                target.SortOrder = SmxInt(source, "SortOrder");
                // Keeps the stored creation time unless the source supplies a parseable one. A
                // record whose CreatedAt is still DateTime.MinValue gets the current time.
                target.CreatedAt = SmxDate(SmxString(source, "CreatedAt"), target.CreatedAt == DateTime.MinValue ? DateTime.Now : target.CreatedAt);
                target.ModifiedAt = SmxDate(SmxString(source, "ModifiedAt"), DateTime.Now);
                target.Revision = incomingRevision;
                target.SourceSystem = "M";
                target.RecordStatus = SmxPrefer(SmxString(source, "RecordStatus"), "aktiv");
                // New records were already counted as created, so only overwritten existing
                // records count as updated.
                if (!isNew) updated++;
            }
        }

        /// <summary>
        /// Overwrites every listed field of target from the session object. ReleaseLevel comes from
        /// the package object rather than the session. A null member leaves the member Id, sender
        /// name and user code blank.
        /// </summary>
        private void FillMobileSession(MobileSessionRecord target, SmxJsonNode source, SmxJsonNode package, MemberRecord member, string sourceFile)
        {
            target.Id = SmxString(source, "Id"); target.MemberId = member == null ? "" : member.Id; target.SenderName = member == null ? "" : member.FullName; target.UserCode = member == null ? "" : member.UserCode;
            target.Type = SmxString(source, "Type"); target.InputMode = SmxString(source, "InputMode"); target.ScoreUnit = SmxString(source, "ScoreUnit"); target.ScoreDirection = SmxString(source, "ScoreDirection"); target.DerivedMetricsAvailable = SmxBool(source, "DerivedMetricsAvailable", false);
            target.ChampionshipLevel = SmxString(source, "ChampionshipLevel"); target.Date = SmxString(source, "Date"); target.StartTime = SmxString(source, "StartTime"); target.EndTime = SmxString(source, "EndTime");
            target.DisciplineId = SmxString(source, "DisciplineId"); target.DisciplineCode = SmxString(source, "DisciplineCode"); target.DisciplineName = SmxString(source, "DisciplineName"); target.Federation = SmxString(source, "Federation"); target.WeaponType = SmxString(source, "WeaponType"); target.RuleVersion = SmxString(source, "RuleVersion");
            target.MembershipId = SmxString(source, "MembershipId"); target.OrganizationIdSnapshot = SmxString(source, "OrganizationIdSnapshot"); target.OrganizationNameSnapshot = SmxString(source, "OrganizationNameSnapshot"); target.MemberNumberSnapshot = SmxString(source, "MemberNumberSnapshot");
            target.ShotCount = SmxInt(source, "ShotCount"); target.Total = SmxDecimal(source, "Total"); target.MaxScore = SmxDecimal(source, "MaxScore"); target.Percent = SmxDecimal(source, "Percent"); target.AveragePerShot = SmxDecimal(source, "AveragePerShot"); target.BestSeries = SmxDecimal(source, "BestSeries"); target.WorstSeries = SmxDecimal(source, "WorstSeries");
            target.Distance = SmxString(source, "Distance"); target.Position = SmxString(source, "Position"); target.Caliber = SmxString(source, "Caliber"); target.TimeRule = SmxString(source, "TimeRule"); target.Note = SmxString(source, "Note");
            // ImportedAt and SourceFile describe this import run, not the mobile record.
            target.ReleaseLevel = SmxString(package, "ReleaseLevel"); target.SourceFile = sourceFile; target.ImportedAt = DateTime.Now;
            // ModifiedAt falls back to the resolved CreatedAt, so a session without either date
            // gets the same import time for both.
            target.CreatedAt = SmxDate(SmxString(source, "CreatedAt"), DateTime.Now); target.ModifiedAt = SmxDate(SmxString(source, "ModifiedAt"), target.CreatedAt); target.Revision = Math.Max(1, SmxInt(source, "Revision")); target.SourceSystem = "M"; target.RecordStatus = SmxPrefer(SmxString(source, "RecordStatus"), "aktiv"); target.WithdrawnAt = SmxString(source, "WithdrawnAt");
            // The shot list is replaced, not merged, so re-filling a record does not duplicate
            // series.
            target.ShotSeries = new List<MobileShotSeries>(); var series = source.Get("ShotValues");
            // ShotValues is read as an array of arrays and series are numbered from 1 in source
            // order. A row that is not an array still yields a numbered series with no values, so
            // the numbers keep their positions.
            if (series != null && series.Kind == SmxJsonKind.Array) { int number = 1; foreach (var row in series.ArrayItems) { var item = new MobileShotSeries { Number = number++ }; if (row != null && row.Kind == SmxJsonKind.Array) foreach (var shot in row.ArrayItems) item.Values.Add(shot.AsDecimal()); target.ShotSeries.Add(item); } }

            // Runs after every field above has been set on target, and gets the raw source and
            // package objects.
            W1101Exchange.Capture(target, source, package);
        }

        /// <summary>
        /// Opens a modal dialog with a filterable grid of imported sessions and a detail pane for
        /// the selected row. With no sessions it shows a message instead.
        /// </summary>
        private void ShowImportedMobileData()
        {
            if (data.MobileSessions == null || data.MobileSessions.Count == 0)
            {
                W500Localization.ShowMessage("Es wurden noch keine M-Datensätze importiert.", "Importierte M-Daten", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The using block disposes the dialog and its controls once the modal call returns.
            using (var form = new Form())
            {
                form.Text = W500Localization.ProgramText("5.2 Importierte M-Daten");
                form.StartPosition = FormStartPosition.CenterParent;
                var screenBounds = Screen.FromControl(this).WorkingArea;
                // The size is clamped between the minimum and the maximum. A 1920×1080 work area
                // gives 1280×820. A 1024×768 work area gives 980×688, because 944 is raised to 980
                // and 688 lies between 660 and 820.
                form.Size = new Size(Math.Min(1280, Math.Max(980, screenBounds.Width - 80)), Math.Min(820, Math.Max(660, screenBounds.Height - 80)));
                form.MinimumSize = new Size(980, 660);
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.AutoScroll = false;
                form.MaximizeBox = true;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;

                var layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.Padding = new Padding(14);
                layout.ColumnCount = 1;
                // Five rows are used: a fixed header (68), a fixed filter row (52), then grid and
                // details sharing the remaining height 59:41, and a fixed button row (54).
                layout.RowCount = 5;
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 59));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 41));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));

                var headerPanel = new Panel();
                headerPanel.Dock = DockStyle.Fill;
                var title = new Label();
                title.Dock = DockStyle.Top;
                title.Height = 36;
                title.TextAlign = ContentAlignment.MiddleLeft;
                title.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
                title.Text = "W-05-02-00  Importierte M-Daten";
                var summaryLabel = new Label();
                summaryLabel.Dock = DockStyle.Fill;
                summaryLabel.TextAlign = ContentAlignment.MiddleLeft;
                summaryLabel.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                // The Fill label is added before the Top label so the title takes the top 36
                // pixels and the summary fills what is left.
                headerPanel.Controls.Add(summaryLabel);
                headerPanel.Controls.Add(title);

                var filterPanel = new FlowLayoutPanel();
                filterPanel.Dock = DockStyle.Fill;
                filterPanel.FlowDirection = FlowDirection.LeftToRight;
                filterPanel.WrapContents = true;
                filterPanel.AutoScroll = false;
                filterPanel.Padding = new Padding(0, 5, 0, 3);
                var searchPromptLabel = new Label();
                searchPromptLabel.Text = W500Localization.ProgramText("Suche");
                searchPromptLabel.TextAlign = ContentAlignment.MiddleLeft;
                searchPromptLabel.AutoSize = false;
                searchPromptLabel.Width = 58;
                searchPromptLabel.Height = 34;
                var search = new TextBox();
                search.Width = 300;
                search.Height = 34;
                search.Name = "W0502Search";
                var typePromptLabel = new Label();
                typePromptLabel.Text = W500Localization.ProgramText("Art");
                typePromptLabel.TextAlign = ContentAlignment.MiddleLeft;
                typePromptLabel.AutoSize = false;
                typePromptLabel.Width = 44;
                typePromptLabel.Height = 34;
                typePromptLabel.Margin = new Padding(18, 0, 0, 0);
                var typeFilter = new ComboBox();
                typeFilter.DropDownStyle = ComboBoxStyle.DropDownList;
                typeFilter.Width = 170;
                typeFilter.Height = 34;
                typeFilter.Name = "W0502TypeFilter";
                // The item order matters: refreshGrid reads SelectedIndex 1, 2 and 3 as the
                // training, wettkampf and meisterschaft types, and 0 shows all.
                typeFilter.Items.Add(W500Localization.ProgramText("Alle"));
                typeFilter.Items.Add(W500Localization.ProgramText("Training"));
                typeFilter.Items.Add(W500Localization.ProgramText("Wettkampf"));
                typeFilter.Items.Add(W500Localization.ProgramText("Meisterschaft/Turnier"));
                typeFilter.SelectedIndex = 0;
                var reset = new Button();
                reset.Text = W500Localization.ProgramText("Filter zurücksetzen");
                reset.AutoSize = false;
                reset.Width = 170;
                reset.Height = 34;
                reset.Margin = new Padding(18, 0, 0, 0);
                filterPanel.Controls.Add(searchPromptLabel);
                filterPanel.Controls.Add(search);
                filterPanel.Controls.Add(typePromptLabel);
                filterPanel.Controls.Add(typeFilter);
                filterPanel.Controls.Add(reset);

                var grid = new DataGridView();
                grid.Name = "W0502ImportedMobileGrid";
                // This Tag string is a fixed marker on the grid and is not read anywhere in this
                // file.
                grid.Tag = "W5209-PreserveGridLayout";
                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                grid.AllowUserToDeleteRows = false;
                grid.AllowUserToResizeRows = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.MultiSelect = false;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                grid.RowHeadersVisible = false;
                grid.BorderStyle = BorderStyle.FixedSingle;
                grid.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.ColumnHeadersHeight = 38;
                grid.RowTemplate.Height = 30;
                // Cells are added as shown text, so automatic sorting on Total and Percent
                // compares the formatted values, not the numbers.
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Datum", Width = 104, MinimumWidth = 94, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shooter", HeaderText = "Schütze", Width = 180, MinimumWidth = 145, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Art", Width = 100, MinimumWidth = 86, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Discipline", HeaderText = "Disziplin", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 260, FillWeight = 100F, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Organization", HeaderText = "Organisation", Width = 170, MinimumWidth = 140, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shots", HeaderText = "Schüsse", Width = 78, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Gesamt", Width = 86, MinimumWidth = 76, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Percent", HeaderText = "%", Width = 70, MinimumWidth = 62, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Revision", HeaderText = "Revision", Width = 72, MinimumWidth = 66, SortMode = DataGridViewColumnSortMode.Automatic });

                var detailGroup = new GroupBox();
                detailGroup.Dock = DockStyle.Fill;
                detailGroup.Text = W500Localization.ProgramText("Details zum ausgewählten M-Datensatz");
                detailGroup.Padding = new Padding(10, 26, 10, 10);
                var details = new TextBox();
                details.Dock = DockStyle.Fill;
                details.Multiline = true;
                details.ReadOnly = true;
                details.ScrollBars = ScrollBars.Vertical;
                details.WordWrap = true;
                details.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                details.ShortcutsEnabled = true;
                detailGroup.Controls.Add(details);

                var buttonPanel = new FlowLayoutPanel();
                buttonPanel.Dock = DockStyle.Fill;
                // Right-to-left flow places the single Zurück button at the right edge.
                buttonPanel.FlowDirection = FlowDirection.RightToLeft;
                buttonPanel.WrapContents = false;
                buttonPanel.Padding = new Padding(0, 7, 0, 0);
                var close = new Button();
                close.Text = W500Localization.ProgramText("← Zurück");
                close.DialogResult = DialogResult.Cancel;
                close.Width = 160;
                close.Height = 36;
                buttonPanel.Controls.Add(close);
                // The Cancel result together with CancelButton lets Escape close the dialog as
                // well.
                form.CancelButton = close;

                // This list is built once when the dialog opens, so filtering never re-reads
                // `data.MobileSessions`. Dates are compared as strings, newest first, and equal
                // dates are ordered by sender name.
                var ordered = data.MobileSessions.Where(x => x != null).OrderByDescending(x => x.Date).ThenBy(x => x.SenderName).ToList();
                Action refreshDetails = delegate
                {
                    // Clears the pane when nothing is selected. A selected row without a session
                    // Tag leaves the previous text in place.
                    if (grid.SelectedRows.Count == 0) { details.Text = ""; return; }
                    var selected = grid.SelectedRows[0].Tag as MobileSessionRecord;
                    if (selected == null) return;
                    details.Text = BuildSmxMobileDetails(selected);
                    // Moving the caret to the start and scrolling to it shows each new detail text
                    // from its first line.
                    details.SelectionStart = 0;
                    details.SelectionLength = 0;
                    details.ScrollToCaret();
                };
                Action refreshGrid = delegate
                {
                    string selectedId = "";
                    // The selected session Id is saved before the rows are cleared, so the same
                    // session can be reselected after filtering.
                    if (grid.SelectedRows.Count > 0) { var selectedBefore = grid.SelectedRows[0].Tag as MobileSessionRecord; if (selectedBefore != null) selectedId = selectedBefore.Id ?? ""; }
                    string filter = (search.Text ?? "").Trim();
                    int selectedType = typeFilter.SelectedIndex;
                    grid.Rows.Clear();
                    foreach (var item in ordered)
                    {
                        if (selectedType == 1 && !string.Equals(item.Type, "training", StringComparison.OrdinalIgnoreCase)) continue;
                        if (selectedType == 2 && !string.Equals(item.Type, "wettkampf", StringComparison.OrdinalIgnoreCase)) continue;
                        if (selectedType == 3 && !string.Equals(item.Type, "meisterschaft", StringComparison.OrdinalIgnoreCase)) continue;
                        var discipline = SmxMobileDisciplineText(item);
                        // Fields are joined with newlines so a search term cannot match across the
                        // end of one field and the start of the next. UserCode is searchable even
                        // though it has no grid column.
                        var haystack = (item.Date ?? "") + "\n" + (item.SenderName ?? "") + "\n" + (item.Type ?? "") + "\n" + discipline + "\n" + (item.OrganizationNameSnapshot ?? "") + "\n" + (item.UserCode ?? "");
                        if (!string.IsNullOrWhiteSpace(filter) && haystack.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                        // Total and Percent use "0.##", so 98.50 shows as "98.5" and 100.00 as
                        // "100".
                        var row = grid.Rows.Add(item.Date, item.SenderName, SmxMobileTypeText(item.Type), discipline, item.OrganizationNameSnapshot, item.ShotCount, item.Total.ToString("0.##"), item.Percent.ToString("0.##"), item.Revision);
                        // The Tag holds the record itself, which refreshDetails and the
                        // reselection step read back.
                        grid.Rows[row].Tag = item;
                        if (!string.IsNullOrWhiteSpace(selectedId) && string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase)) grid.Rows[row].Selected = true;
                    }
                    // Shows visible rows over all sessions. For example, "Angezeigt: 12 / 40" when
                    // the filter hides 28.
                    summaryLabel.Text = W500Localization.ProgramText("Angezeigt: ") + grid.Rows.Count.ToString() + " / " + ordered.Count.ToString() + "   ·   " + W500Localization.ProgramText("Doppelklick oder Auswahl zeigt alle Details und Schusswerte.");
                    // When the earlier selection was filtered out, or there was none, the first
                    // visible row is selected and becomes current.
                    if (grid.Rows.Count > 0 && grid.SelectedRows.Count == 0) { grid.ClearSelection(); grid.Rows[0].Selected = true; grid.CurrentCell = grid.Rows[0].Cells[0]; }
                    // Called explicitly so the pane matches the final selection, even if no
                    // SelectionChanged event fired after the rebuild.
                    refreshDetails();
                };
                grid.SelectionChanged += delegate { refreshDetails(); };
                search.TextChanged += delegate { refreshGrid(); };
                typeFilter.SelectedIndexChanged += delegate { refreshGrid(); };
                // Clearing the text and resetting the index each fire their own change handler, so
                // the grid may rebuild twice.
                reset.Click += delegate { search.Text = ""; typeFilter.SelectedIndex = 0; search.Focus(); };

                layout.Controls.Add(headerPanel, 0, 0);
                layout.Controls.Add(filterPanel, 0, 1);
                layout.Controls.Add(grid, 0, 2);
                layout.Controls.Add(detailGroup, 0, 3);
                layout.Controls.Add(buttonPanel, 0, 4);
                // Gets the filter panel and the same 52 used as that row's fixed height.
                W5209ResponsiveLayout.BindWrappedFlowHeight(filterPanel, 52);
                form.Controls.Add(layout);
                form.Shown += delegate
                {
                    // BeginInvoke runs this after Shown has returned. The grid sizing is
                    // re-applied and the first rows are loaded only once the dialog is visible,
                    // overriding any change made to the grid between construction and display.
                    form.BeginInvoke((MethodInvoker)(() =>
                    {
                        ConfigureSmxMobileGrid(grid);
                        refreshGrid();
                        search.Focus();
                    }));
                };
                // Displays the dialog modally with this form as owner. The rows are first filled
                // by the Shown handler above.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Re-applies the fixed row and header heights, turns off automatic sizing, and makes
        /// Discipline the fill column. A null or disposed grid is ignored.
        /// </summary>
        private void ConfigureSmxMobileGrid(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.RowTemplate.Height = 30;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 38;
            if (grid.Columns["Discipline"] != null) grid.Columns["Discipline"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        /// <summary>
        /// Maps the three stored type keys, ignoring case, to display text. Any other value is
        /// returned unchanged, and null becomes "".
        /// </summary>
        private string SmxMobileTypeText(string value)
        {
            if (string.Equals(value, "training", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Training");
            if (string.Equals(value, "wettkampf", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Wettkampf");
            if (string.Equals(value, "meisterschaft", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Meisterschaft/Turnier");
            return value ?? "";
        }
        /// <summary>
        /// Builds the discipline label from code and name, using whichever exists when only one is
        /// set. Code "1.10" with name "Luftgewehr" gives "1.10 – Luftgewehr". A name that already
        /// starts with the code, such as "1.10 Luftgewehr", is returned alone.
        /// </summary>
        private string SmxMobileDisciplineText(MobileSessionRecord item)
        {
            if (item == null) return "";
            var code = (item.DisciplineCode ?? "").Trim();
            var name = (item.DisciplineName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code)) return name;
            if (string.IsNullOrWhiteSpace(name)) return code;
            if (name.StartsWith(code, StringComparison.CurrentCultureIgnoreCase)) return name;
            return code + " – " + name;
        }

        /// <summary>
        /// Builds the multi-line text for the detail pane. Optional parts are left out when blank,
        /// and the shot series are listed one per line.
        /// </summary>
        private string BuildSmxMobileDetails(MobileSessionRecord item)
        {
            if (item == null) return "";
            var builder = new StringBuilder();
            builder.AppendLine(W500Localization.ProgramText("Schütze: ") + item.SenderName + (string.IsNullOrWhiteSpace(item.UserCode) ? "" : " (" + item.UserCode + ")"));
            builder.AppendLine(W500Localization.ProgramText("Datum/Zeit: ") + item.Date + " " + item.StartTime + (string.IsNullOrWhiteSpace(item.EndTime) ? "" : " – " + item.EndTime));
            builder.AppendLine(W500Localization.ProgramText("Art: ") + SmxMobileTypeText(item.Type) + (string.IsNullOrWhiteSpace(item.ChampionshipLevel) ? "" : " · " + W500Localization.ProgramText(item.ChampionshipLevel)));
            // This comparison ignores case, like the type checks in the filter and in
            // SmxMobileTypeText.
            if (string.Equals(item.Type, "meisterschaft", StringComparison.OrdinalIgnoreCase))
                builder.AppendLine(W500Localization.ProgramText("M / externe Veranstaltung: ") + item.EventName + " · " + item.EventLocation + " · " + item.EventOrganizer + " · " + item.Placement + "/" + item.ParticipantCount);
            builder.AppendLine(W500Localization.ProgramText("Status: ") + item.RecordStatus + " · SMX: " + item.SmxExportId + " · " + W500Localization.ProgramText("Ursprung: ") + item.OriginRecordId + " · " + W500Localization.ProgramText("Eingabeart: ") + item.InputMode);
            builder.AppendLine(W500Localization.ProgramText("Disziplin: ") + W500Localization.ProfileNameText(SmxMobileDisciplineText(item)));
            // Append instead of AppendLine keeps the optional member number on the same line as
            // the organization; the AppendLine after it ends that line.
            builder.Append(W500Localization.ProgramText("Organisation: ") + item.OrganizationNameSnapshot);
            if (!string.IsNullOrWhiteSpace(item.MemberNumberSnapshot)) builder.Append(" · " + W500Localization.ProgramText("Mitgliedsnummer: ") + item.MemberNumberSnapshot);
            builder.AppendLine();
            // Total, maximum and percent use "0.##", so a total of 95 out of 100 shows as "95 /
            // 100 · 95 %".
            builder.AppendLine(W500Localization.ProgramText("Wertung: ") + item.Total.ToString("0.##") + " / " + item.MaxScore.ToString("0.##") + " · " + item.Percent.ToString("0.##") + " % · " + item.ShotCount.ToString() + " " + W500Localization.ProgramText("Schüsse"));
            builder.AppendLine(W500Localization.ProgramText("Freigabestufe: ") + W500Localization.ProgramText(item.ReleaseLevel) + " · " + W500Localization.ProgramText("Revision: ") + item.Revision.ToString() + " · UUID: " + item.Id);
            if (!string.IsNullOrWhiteSpace(item.Distance)) builder.AppendLine(W500Localization.ProgramText("Entfernung: ") + W500Localization.ProfileText(item.Distance));
            if (!string.IsNullOrWhiteSpace(item.Position)) builder.AppendLine(W500Localization.ProgramText("Anschlag: ") + W500Localization.ProfileValueText(item.Position));
            if (!string.IsNullOrWhiteSpace(item.Caliber)) builder.AppendLine(W500Localization.ProgramText("Kaliber: ") + W500Localization.ProfileValueText(item.Caliber));
            if (!string.IsNullOrWhiteSpace(item.TimeRule)) builder.AppendLine(W500Localization.ProgramText("Zeitregel: ") + W500Localization.ProfileValueText(item.TimeRule));
            if (item.ShotSeries != null && item.ShotSeries.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(W500Localization.ProgramText("Schusswerte:"));
                // Each series becomes one line of its values joined by " | ", followed by that
                // series' Total.
                foreach (var series in item.ShotSeries)
                    builder.AppendLine(W500Localization.ProgramText("Serie ") + series.Number.ToString() + ": " + string.Join(" | ", series.Values.Select(x => x.ToString("0.##")).ToArray()) + " = " + series.Total.ToString("0.##"));
            }
            if (!string.IsNullOrWhiteSpace(item.Note)) { builder.AppendLine(); builder.AppendLine(W500Localization.ProgramText("Bemerkung: ") + item.Note); }
            builder.AppendLine();
            // The import time uses a fixed day-month-year pattern with a 24-hour clock.
            builder.AppendLine(W500Localization.ProgramText("Importiert: ") + item.ImportedAt.ToString("dd.MM.yyyy HH:mm:ss"));
            builder.AppendLine(W500Localization.ProgramText("Quelldatei: ") + item.SourceFile);
            return builder.ToString();
        }

        /// <summary>
        /// These readers treat a null node and a missing property the same: the string reader
        /// returns "", the int reader 0, the decimal reader 0m.
        /// </summary>
        private string SmxString(SmxJsonNode node, string name) { var value = node == null ? null : node.Get(name); return value == null ? "" : value.AsString(); }
        private int SmxInt(SmxJsonNode node, string name) { var value = node == null ? null : node.Get(name); return value == null ? 0 : value.AsInt(); }
        private decimal SmxDecimal(SmxJsonNode node, string name) { var value = node == null ? null : node.Get(name); return value == null ? 0m : value.AsDecimal(); }
        /// <summary>
        /// The fallback is used when the property is missing and is also passed on to AsBool.
        /// </summary>
        private bool SmxBool(SmxJsonNode node, string name, bool fallback) { var value = node == null ? null : node.Get(name); return value == null ? fallback : value.AsBool(fallback); }
        /// <summary>
        /// Whitespace-only input counts as missing. "  Verein " gives "Verein", while "  " gives
        /// the fallback, or "" when the fallback is null.
        /// </summary>
        private string SmxPrefer(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? (fallback ?? "") : value.Trim(); }
        /// <summary>
        /// Parses with the invariant culture. RoundtripKind keeps a trailing "Z" or offset as the
        /// value's Kind. Text that does not parse returns the fallback.
        /// </summary>
        private DateTime SmxDate(string value, DateTime fallback) { DateTime date; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) ? date : fallback; }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, with null hashed
        /// as empty text.
        /// </summary>
        private string SmxSha256(string text) { using (var sha = SHA256.Create()) { var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")); var builder = new StringBuilder(hash.Length * 2); foreach (var b in hash) builder.Append(b.ToString("x2", CultureInfo.InvariantCulture)); return builder.ToString(); } }

    }
}
