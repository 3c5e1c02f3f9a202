/*
 * Shows a maximized window in which two independent entry panels record shooting results side by
 * side, and starts the application. Both panels share the same AppData and save delegate, so a
 * result saved on either stand is appended to the same competition's participant list and
 * persisted through the same callback. Each panel builds one numeric input per series from the
 * selected competition's scoring, checks the entry against limits and duplicates, and remembers
 * only its own last saved result for a single undo step. Main checks the installation and holds a
 * guard for the whole run. It shows a splash, sets up language, theme and multi-user mode,
 * requires a client connection with one retry, and runs the dashboard; any exception ends in one
 * error message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Globalization;

namespace SchiesssportManagerW {
    /// <summary>
    /// Window for two parallel stands: the splitter is kept centred so both stands get equal width,
    /// and input borders are unified once after the window is shown.
    /// </summary>
    internal class W3DualStandForm : Form {
        private readonly AppData data;
        private readonly Action saveAction;
        private StandEntryPanel left;
        private StandEntryPanel right;
        private SplitContainer split;
        /// <summary>
        /// Set while BalanceDualStandPanels adjusts the splitter, so a nested call during that
        /// adjustment returns at once instead of recursing.
        /// </summary>
        private bool balancingSplit;

        public W3DualStandForm(AppData appData, Action save) {
            data = appData;
            saveAction = save;
            Text = "W-09-04-00 Zweifachansicht für zwei parallele Erfassungsstände";
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 560);
            AutoScaleMode = AutoScaleMode.Dpi;

            // This is only a notice: construction continues, and the stands open with empty
            // competition lists.
            if (data.Competitions == null || data.Competitions.Count == 0) {
                W500Localization.ShowMessage("Für die Zweifachansicht muss zuerst mindestens ein Wettkampf gespeichert werden.", "Kein Wettkampf", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            // Fixed 58-pixel row for the back button; the split container takes all remaining
            // height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // RightToLeft flow places the single back button at the right edge of the top bar.
            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(8, 6, 12, 4) };
            var btnClose = new Button { Text = "← Zurück", Width = 180, Height = 44, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            btnClose.Click += delegate { Close(); };
            top.Controls.Add(btnClose);
            root.Controls.Add(top, 0, 0);

            split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Margin = new Padding(0);
            split.Orientation = Orientation.Vertical;
            split.FixedPanel = FixedPanel.None;
            split.IsSplitterFixed = false;
            split.SplitterWidth = 8;
            // Both stands receive the same data and save delegate, so they write into the same
            // competitions.
            left = new StandEntryPanel("Stand 1", data, saveAction);
            right = new StandEntryPanel("Stand 2", data, saveAction);
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(right);
            root.Controls.Add(split, 0, 1);
            Controls.Add(root);

            // Re-centring on every size change means a splitter the user dragged is pulled back to
            // the middle at the next resize.
            split.SizeChanged += delegate { BalanceDualStandPanels(); };
            // BeginInvoke queues the work to run after the Shown event has returned, when the
            // maximized size is in effect; the frames are normalized once here, over the whole
            // form.
            Shown += delegate { BeginInvoke((MethodInvoker)delegate {
                BalanceDualStandPanels();
                NormalizeDualStandFrames(this);
            }); };
        }

        /// <summary>
        /// Puts the splitter at half the usable width, clamped by both panel minimum sizes; e.g. a
        /// width of 1208 with an 8-pixel splitter gives 1200 available and a target of 600.
        /// </summary>
        private void BalanceDualStandPanels() {
            // Widths of 48 pixels or less (splitter plus 40) are too narrow to balance and are
            // skipped.
            if (balancingSplit || split == null || split.IsDisposed || split.ClientSize.Width <= split.SplitterWidth + 40) return;
            try {
                balancingSplit = true;
                int available = split.ClientSize.Width - split.SplitterWidth;
                int minLeft = Math.Max(0, split.Panel1MinSize);
                int maxLeft = available - Math.Max(0, split.Panel2MinSize);
                // When the two minimum sizes together exceed the available width, no distance
                // satisfies both, so the splitter is left as it is.
                if (maxLeft < minLeft) return;
                int target = Math.Max(minLeft, Math.Min(maxLeft, available / 2));
                // A one-pixel tolerance avoids reassigning the distance when odd widths round the
                // half down.
                if (Math.Abs(split.SplitterDistance - target) > 1) split.SplitterDistance = target;
            }
            finally { balancingSplit = false; }
        }

        /// <summary>
        /// Walks the control tree recursively: text boxes and numeric inputs get single-line
        /// borders, combo boxes the standard style. Series inputs created later by RebuildSeries
        /// set their own border.
        /// </summary>
        private static void NormalizeDualStandFrames(Control root) {
            if (root == null || root.IsDisposed) return;
            var tb = root as TextBoxBase;
            if (tb != null) { tb.BorderStyle = BorderStyle.FixedSingle; tb.Invalidate(); }
            var num = root as NumericUpDown;
            if (num != null) { num.BorderStyle = BorderStyle.FixedSingle; num.Invalidate(); }
            var cb = root as ComboBox;
            if (cb != null) { cb.FlatStyle = FlatStyle.Standard; cb.Invalidate(); }
            foreach (Control child in root.Controls) NormalizeDualStandFrames(child);
        }

        /// <summary>
        /// One stand's entry form: competition, start number, name, organization and per-series
        /// values, with save, clear and single-step undo.
        /// </summary>
        private class StandEntryPanel : UserControl {
            private readonly string standName;
            private readonly AppData data;
            private readonly Action saveAction;
            private ComboBox competitionBox;
            private TextBox startNumber;
            private TextBox firstName;
            private TextBox lastName;
            private ComboBox club;
            private FlowLayoutPanel seriesPanel;
            /// <summary>
            /// Holds the series inputs in series order, parallel to the cells in seriesPanel;
            /// SaveResult reads the values in this order.
            /// </summary>
            private List<NumericUpDown> seriesInputs = new List<NumericUpDown>();
            private Label status;
            /// <summary>
            /// Id of the competition and participant saved last on this stand only; empty means
            /// there is nothing to undo.
            /// </summary>
            private string lastCompetitionId = "";
            private string lastParticipantId = "";

            public StandEntryPanel(string name, AppData appData, Action save) {
                standName = name;
                data = appData;
                saveAction = save;
                Dock = DockStyle.Fill;
                Padding = new Padding(10);
                AutoScroll = true;
                // Build must run first: RefreshCompetitions selects the first competition, which
                // fires RebuildSeries, and that needs seriesPanel, club and status to exist.
                Build();
                RefreshCompetitions();
            }

            private void Build() {
                // Ten fixed rows: header (0), five field rows (1–5), three rows shared by the
                // series panel (6–8) and the status and button area (9). FixedSize makes adding a
                // control outside this grid fail rather than grow it.
                var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 566, MinimumSize = new Size(390, 566), Padding = new Padding(2), ColumnCount = 2, RowCount = 10, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                for (int i = 1; i <= 5; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));

                var header = new Label { Text = standName, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 18F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White, Padding = new Padding(12, 0, 0, 0) };
                grid.Controls.Add(header, 0, 0); grid.SetColumnSpan(header, 2);

                competitionBox = new ComboBox { Dock = DockStyle.Fill, Margin = new Padding(6, 7, 8, 7), DropDownStyle = ComboBoxStyle.DropDownList };
                // Any change of competition discards the series values already typed and builds
                // new inputs.
                competitionBox.SelectedIndexChanged += delegate { RebuildSeries(); };
                startNumber = TextBox();
                firstName = TextBox();
                lastName = TextBox();
                club = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(6, 7, 8, 7) };

                AddRow(grid, 1, "Wettkampf", competitionBox);
                AddRow(grid, 2, "Startnummer", startNumber);
                AddRow(grid, 3, "Vorname", firstName);
                AddRow(grid, 4, "Nachname", lastName);
                AddRow(grid, 5, "Organisation", club);

                var seriesLabel = new Label { Text = W500Localization.T("Serienwerte"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 5, 3, 5), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
                seriesPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(4), Margin = new Padding(4, 3, 6, 3) };
                grid.Controls.Add(seriesLabel, 0, 6);
                grid.Controls.Add(seriesPanel, 1, 6);
                // Spanning rows 6–8 gives the wrapping series cells 150 pixels of height.
                grid.SetRowSpan(seriesPanel, 3);

                var statusHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0, 2, 0, 0) };
                statusHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                statusHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(5, 0, 5, 0), AutoEllipsis = true };
                statusHost.Controls.Add(status, 0, 0);

                var actionHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0), Padding = new Padding(0, 4, 0, 2) };
                // Three equal columns so the save, clear and undo buttons share the width evenly.
                for (int c = 0; c < 3; c++) actionHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
                var save = new Button { Text = W500Localization.T("Ergebnis speichern"), Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, Margin = new Padding(3), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
                save.Click += delegate { SaveResult(); };
                var clear = new Button { Text = W500Localization.T("Felder leeren"), Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, Margin = new Padding(3), Font = new Font("Segoe UI", 8.5F) };
                clear.Click += delegate { ClearFields(); };
                var undo = new Button { Text = W500Localization.T("Letzte Eingabe rückgängig"), Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, Margin = new Padding(3), Font = new Font("Segoe UI", 8.25F) };
                undo.Click += delegate { UndoLast(); };
                actionHost.Controls.Add(save, 0, 0);
                actionHost.Controls.Add(clear, 1, 0);
                actionHost.Controls.Add(undo, 2, 0);
                statusHost.Controls.Add(actionHost, 0, 1);

                grid.Controls.Add(statusHost, 0, 9); grid.SetColumnSpan(statusHost, 2);
                Controls.Add(grid);
            }

            private TextBox TextBox() { return new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(6, 7, 8, 7) }; }
            /// <summary>
            /// Puts a bold caption in column 0 and the given control in column 1 of the same row.
            /// </summary>
            private void AddRow(TableLayoutPanel layout, int row, string text, Control control) {
                var label = new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 5, 3, 5), Padding = new Padding(0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
                layout.Controls.Add(label, 0, row);
                layout.Controls.Add(control, 1, row);
            }

            /// <summary>
            /// Lists competitions newest first. Selecting index 0 immediately builds that
            /// competition's series inputs. Without Organizations, the club list falls back to the
            /// plain club names.
            /// </summary>
            private void RefreshCompetitions() {
                competitionBox.Items.Clear();
                if (data.Competitions != null) foreach (var c in data.Competitions.OrderByDescending(x => x.Date)) competitionBox.Items.Add(new CompetitionChoice(c));
                if (competitionBox.Items.Count > 0) competitionBox.SelectedIndex = 0;
                club.Items.Clear();
                var hostOrganizations = data.Organizations == null
                    ? (data.Clubs ?? new List<string>()).AsEnumerable()
                    : data.Organizations
                        .Where(x => x != null && x.Active)
                        .Where(x => (x.OrganizationType ?? "").IndexOf("Bund", StringComparison.CurrentCultureIgnoreCase) < 0)
                        .Where(x => (x.OrganizationType ?? "").IndexOf("Landes", StringComparison.CurrentCultureIgnoreCase) < 0)
                        .Select(x => x.Name);
                // Active organizations whose type contains neither "Bund" nor "Landes" are
                // offered. Blanks are dropped, names that differ only by case are merged keeping
                // the first, and the rest are sorted. For example, "SV Nord", "sv nord" and ""
                // yield one entry "SV Nord".
                foreach (var item in hostOrganizations.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x)) club.Items.Add(item);
            }

            /// <summary>
            /// Returns null when nothing is selected or the selected item carries no competition.
            /// </summary>
            private CompetitionRecord SelectedCompetition() {
                var choice = competitionBox.SelectedItem as CompetitionChoice;
                return choice == null ? null : choice.Competition;
            }

            /// <summary>
            /// Clearing first means that for no selection or unusable scoring, no series inputs
            /// remain, so SaveResult cannot read stale values.
            /// </summary>
            private void RebuildSeries() {
                seriesPanel.Controls.Clear(); seriesInputs.Clear();
                var c = SelectedCompetition();
                if (c == null) return;
                // Without series count, shots per series and maximum per shot, no inputs can be
                // built; the host club is still prefilled.
                if (c.SeriesCount <= 0 || c.ShotsPerSeries <= 0 || c.MaxPerShot <= 0) {
                    if (string.IsNullOrWhiteSpace(club.Text)) club.Text = c.HostClub;
                    status.Text = W500Localization.T("Wertung unvollständig: Serien, Schüsse je Serie und Maximalwert müssen zuerst in W-02 festgelegt werden.");
                    return;
                }
                // Regular maximum, e.g. 4 series × 10 shots × 10 per shot = 400.
                decimal expected = c.SeriesCount * c.ShotsPerSeries * c.MaxPerShot;
                // A stored official maximum that differs from the regular product is special
                // scoring that a plain series sum cannot represent, so this stand offers no inputs
                // for it.
                if (c.OfficialMaximumResultSnapshot > 0 && c.OfficialMaximumResultSnapshot != expected) {
                    if (string.IsNullOrWhiteSpace(club.Text)) club.Text = c.HostClub;
                    status.Text = W500Localization.T("Sonderwertung: Ergebnis bitte in W-03 mit nachvollziehbarer Gesamtkorrektur erfassen.");
                    return;
                }
                for (int i = 0; i < c.SeriesCount; i++) {
                    var cell = new TableLayoutPanel { Width = 112, Height = 74, RowCount = 2, ColumnCount = 1, Margin = new Padding(4) };
                    cell.Controls.Add(new Label { Text = W500Localization.T("Serie") + " " + (i + 1), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) }, 0, 0);
                    // Each series is capped at shots × maximum per shot, e.g. 10 × 10 = 100, with
                    // two decimals and steps of 0.1 for decimal ring values.
                    var input = new NumericUpDown { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(6, 3, 6, 6), DecimalPlaces = 2, Minimum = 0, Maximum = c.ShotsPerSeries * c.MaxPerShot, Increment = 0.1M };
                    cell.Controls.Add(input, 0, 1);
                    seriesPanel.Controls.Add(cell);
                    seriesInputs.Add(input);
                }
                // The host club is filled in only when the field is empty, so an organization kept
                // from the previous shooter stays.
                if (string.IsNullOrWhiteSpace(club.Text)) club.Text = c.HostClub;
                status.Text = c.DisciplineCode + " – " + c.DisciplineName + " · " + c.Distance;
            }

            /// <summary>
            /// Runs the checks in order; every failing check shows a message and returns before
            /// anything is changed or saved.
            /// </summary>
            private void SaveResult() {
                var c = SelectedCompetition();
                if (c == null) { W500Localization.ShowMessage(this, "Bitte einen Wettkampf auswählen."); return; }
                if (c.SeriesCount <= 0 || c.ShotsPerSeries <= 0 || c.MaxPerShot <= 0) {
                    W500Localization.ShowMessage(this, "Die Wertung ist unvollständig. Bitte Serien, Schüsse je Serie und Maximalwert zuerst in W-02 festlegen.");
                    return;
                }
                decimal expected = c.SeriesCount * c.ShotsPerSeries * c.MaxPerShot;
                if (c.OfficialMaximumResultSnapshot > 0 && c.OfficialMaximumResultSnapshot != expected) {
                    W500Localization.ShowMessage(this, "Diese Sonderwertung kann an diesem Stand nicht nachvollziehbar erfasst werden. Bitte W-03 mit begründeter Gesamtkorrektur verwenden.");
                    return;
                }
                // Catches inputs built for an earlier state of the competition, e.g. when its
                // series count changed after the inputs were created.
                if (seriesInputs.Count != c.SeriesCount) { W500Localization.ShowMessage(this, "Die Eingabefelder passen nicht mehr zum Wettkampf. Bitte den Wettkampf erneut auswählen."); return; }
                // One of the two names suffices; both blank is refused.
                if (string.IsNullOrWhiteSpace(firstName.Text) && string.IsNullOrWhiteSpace(lastName.Text)) { W500Localization.ShowMessage(this, "Bitte mindestens Vor- oder Nachname eingeben."); return; }
                string number = startNumber.Text.Trim();
                // An empty start number skips this check, so several participants may share a
                // blank number; other numbers are compared trimmed and ignoring case.
                if (number.Length > 0 && c.Participants.Any(x => x != null && string.Equals((x.StartNumber ?? "").Trim(), number, StringComparison.CurrentCultureIgnoreCase))) {
                    W500Localization.ShowMessage(this, "Die Startnummer ist in diesem Wettkampf bereits vergeben.");
                    return;
                }
                // A shooter counts as a duplicate when first name, last name and organization all
                // match, trimmed and ignoring case.
                if (c.Participants.Any(x => x != null && string.Equals((x.FirstName ?? "").Trim(), firstName.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) && string.Equals((x.LastName ?? "").Trim(), lastName.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) && string.Equals((x.Club ?? "").Trim(), club.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))) {
                    W500Localization.ShowMessage(this, "Dieser Schütze ist im ausgewählten Wettkampf bereits vorhanden.");
                    return;
                }
                var p = new ParticipantResult();
                p.StartNumber = number;
                p.FirstName = firstName.Text.Trim();
                p.LastName = lastName.Text.Trim();
                p.Club = club.Text.Trim();
                p.ValueClass = "Offene Wertung";
                p.SeriesValues = seriesInputs.Select(x => x.Value).ToList();
                // The stored official maximum wins when positive; otherwise the regular product is
                // the limit, e.g. 400.
                decimal officialMaximum = c.OfficialMaximumResultSnapshot > 0 ? c.OfficialMaximumResultSnapshot : expected;
                if (p.Total > officialMaximum) {
                    W500Localization.ShowMessage(this, "Das Gesamtergebnis überschreitet den für diesen Wettkampf gespeicherten offiziellen Maximalwert von " + officialMaximum.ToString("0.##", CultureInfo.CurrentCulture) + ".");
                    return;
                }

                // An organization not found by name leaves the id empty and takes the federation
                // from the competition.
                OrganizationRecord org = W3DataTools.FindByName(data, p.Club);
                p.OrganizationIdSnapshot = org == null ? "" : org.Id;
                p.OrganizationNameSnapshot = p.Club;
                p.FederationSnapshot = org == null ? c.Federation : org.Federation;
                // The member is matched by first and last name only, taking the first match in
                // list order; the organization is not part of this match.
                MemberRecord member = data.Members.FirstOrDefault(x => x != null && string.Equals((x.FirstName ?? "").Trim(), p.FirstName, StringComparison.CurrentCultureIgnoreCase) && string.Equals((x.LastName ?? "").Trim(), p.LastName, StringComparison.CurrentCultureIgnoreCase));
                if (member != null) {
                    p.MemberId = member.Id;
                    // Among this member's memberships matching the organization id or name, a
                    // primary one is preferred, since ordering descending by a bool puts true
                    // first.
                    MembershipRecord mem = data.Memberships.Where(x => x != null && x.MemberId == member.Id && (x.OrganizationId == p.OrganizationIdSnapshot || string.Equals(x.OrganizationName, p.OrganizationNameSnapshot, StringComparison.CurrentCultureIgnoreCase))).OrderByDescending(x => x.IsPrimary).FirstOrDefault();
                    if (mem != null) p.MemberNumberSnapshot = mem.MemberNumber;
                }

                c.Participants.Add(p);
                c.ModifiedAt = DateTime.Now;
                // Revisions below 1 are lifted before incrementing: 0 becomes 2, 5 becomes 6.
                c.Revision = Math.Max(1, c.Revision) + 1;
                // Undo data is recorded only after all checks passed and the result was added.
                lastCompetitionId = c.Id;
                lastParticipantId = p.Id;
                if (saveAction != null) saveAction();
                status.Text = W500Localization.T("Gespeichert: ") + p.FullName + " · " + p.Total.ToString("0.##", CultureInfo.CurrentCulture) + " " + W500Localization.T("Ringe") + " · " + DateTime.Now.ToString("HH:mm:ss");
                // Clears the person and series fields but keeps the "saved" status visible.
                ClearFieldsKeepStatus();
            }

            /// <summary>
            /// Undoes only this stand's last saved result, found again by id, and only once: the
            /// ids are cleared afterwards, so a second undo reports that nothing is left.
            /// </summary>
            private void UndoLast() {
                if (string.IsNullOrWhiteSpace(lastParticipantId)) {
                    W500Localization.ShowMessage(this, "Für " + standName + " ist keine letzte Eingabe zum Rückgängigmachen vorhanden.");
                    return;
                }
                CompetitionRecord c = data.Competitions.FirstOrDefault(x => x != null && x.Id == lastCompetitionId);
                ParticipantResult p = c == null ? null : c.Participants.FirstOrDefault(x => x != null && x.Id == lastParticipantId);
                // The entry may have been removed elsewhere, e.g. through the other data views,
                // after it was saved here.
                if (p == null) {
                    W500Localization.ShowMessage(this, "Die letzte Eingabe wurde bereits verändert oder entfernt.");
                    return;
                }
                // Declining the confirmation leaves the participant, the revision and the undo ids
                // unchanged.
                if (!W343DeletionSafety.Confirm(this, "Letzte Eingabe endgültig entfernen", "Teilnehmer: " + p.FullName, "Abhängige Ergebnisdatensätze: 1")) return;
                c.Participants.Remove(p);
                c.ModifiedAt = DateTime.Now;
                c.Revision = Math.Max(1, c.Revision) + 1;
                if (saveAction != null) saveAction();
                status.Text = W500Localization.T("Letzte Eingabe entfernt: ") + p.FullName;
                lastParticipantId = "";
                lastCompetitionId = "";
            }

            /// <summary>
            /// Same as ClearFieldsKeepStatus, but replaces the status line with a cleared notice.
            /// </summary>
            private void ClearFields() { ClearFieldsKeepStatus(); status.Text = W500Localization.T("Eingabefelder geleert."); }
            private void ClearFieldsKeepStatus() {
                startNumber.Text = "";
                firstName.Text = "";
                lastName.Text = "";
                foreach (var input in seriesInputs) input.Value = 0;
                // Keep competition and club; clear individual result inputs for next shooter.
                firstName.Focus();
            }

            /// <summary>
            /// Wraps a competition for the combo box, which shows ToString; a null competition is
            /// shown as empty text.
            /// </summary>
            private class CompetitionChoice {
                public CompetitionRecord Competition;
                public CompetitionChoice(CompetitionRecord item) { Competition = item; }
                public override string ToString() { return Competition == null ? "" : Competition.ToString(); }
            }
        }
    }

    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                // The program directory is validated and the installed role is set before the
                // installation guard is taken.
                W1703DataSeparation.ValidateProgramBaseDirectory();
                W1703InstalledRole.Initialize();
                // The lease blocks a second start of this installation until the program ends.
                using (W2520InstallationGuard.Acquire(W1703DataSeparation.ProductRoot)) {
                    // The data folder is created before any settings, language or competition
                    // files under it are used.
                    string dataRoot = W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder);
                    System.IO.Directory.CreateDirectory(dataRoot);
                    // Startup variant 1 shows the combined splash, any other value the standard
                    // one; the using block disposes it after the modal display.
                    using (Form intro = W1131StartupOptions.ReadVariant(W1131StartupOptions.DefaultSettingsPath) == 1 ? (Form)new W1131CombinedSplashForm() : new W400SplashForm())
                        intro.ShowDialog();
                    // Language and theme are read from stored choices, defaulting to 0, only after
                    // the splash has closed.
                    W500Localization.Initialize(dataRoot, W400DashboardForm.ReadStoredChoice("Language", 0));
                    W400ThemeManager.SetTheme(W400DashboardForm.ReadStoredChoice("Theme", 0));
                    W400ThemeManager.StartWatcher();
                    W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(W1703EditionConfig.DataSubfolder), W1703DataSeparation.SharedFile(W1703EditionConfig.DataSubfolder));
                    string message;
                    // A W2 that cannot reach W1 may take a new Arbeitsplatz-Code and try once more.
                    if (!W6100MultiUser.RequireClientConnectionAtStartup(out message)) {
                        // Whatever the answer, the connection is tried exactly once more below;
                        // "Yes" only first opens the dialog for a new workstation code.
                        if (W500Localization.ShowMessage(message + "\r\n\r\nArbeitsplatz-Code neu eingeben und einmal erneut versuchen?", W1703EditionConfig.ProductTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                            W400DashboardForm.ShowNetworkRoleDialog(null);
                        // A second failure throws; the catch below shows its message, and leaving
                        // the using block releases the installation guard.
                        if (!W6100MultiUser.RequireClientConnectionAtStartup(out message))
                            throw new W6100W2StartupBlockedException(message);
                    }
                    W6100MultiUser.StartConfiguredRole();
                    Application.Run(new W400DashboardForm());
                    // Reached only when the dashboard closes normally; an exception from Run skips
                    // the shutdown and goes straight to the error message.
                    W6100MultiUser.ShutdownCleanly();
                }
            }
            catch (Exception ex) {
                // Every startup or runtime exception ends here in one error box, after which Main
                // returns and the program exits.
                W500Localization.ShowMessage(ex.Message, W1703EditionConfig.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
