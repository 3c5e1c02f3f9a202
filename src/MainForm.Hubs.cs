/*
 * Builds the modal hub dialogs for completion, mobile data, catalogs and administration, plus the
 * pre-closure audit, the catalog viewer and the saved-competition manager. Each hub method passes
 * a title and a list of label and handler pairs to ShowW1805Hub, which lays them out as a
 * two-column button grid between a heading and a back button. W1805ClosureIssues only reads the
 * shared current competition. ShowW1805ClosureAudit first copies the form controls into current,
 * then runs that check. If nothing is open, it stamps the record, writes it into data.Competitions
 * and saves. The nested panels shift their area upward by a lift given in millimetres, and
 * controls registered as stationary are pushed back down to their old position.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using W400Theming = SchiesssportManagerW.W400ThemeManager;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns German messages for every open point, and an empty list means the competition
        /// may be closed. It returns early twice: with one message when nothing is open, and right
        /// after the scoring check when there are no participants, so per-participant and tie
        /// checks need at least one participant.
        /// </summary>
        private List<string> W1805ClosureIssues()
        {
            var issues = new List<string>();
            if (current == null) { issues.Add("Kein Wettkampf geöffnet."); return issues; }
            if (string.IsNullOrWhiteSpace(current.Name)) issues.Add("W-01.30 Bezeichnung fehlt.");
            if (string.IsNullOrWhiteSpace(current.HostClub)) issues.Add("W-01.50 Gastgeber fehlt.");
            // A director that canonicalises to "Bitte eingeben" is compared ignoring case and
            // counts as missing, so the untouched default text cannot pass.
            if (string.IsNullOrWhiteSpace(current.Director) || string.Equals(W500Localization.Canonical(current.Director.Trim()), "Bitte eingeben", StringComparison.OrdinalIgnoreCase)) issues.Add("W-01.80 Wettkampfleitung fehlt.");
            if (string.IsNullOrWhiteSpace(current.Federation)) issues.Add("W-02.10 Verband fehlt.");
            // Either a discipline name or a discipline code is enough; only both being blank is
            // reported.
            if (string.IsNullOrWhiteSpace(current.DisciplineName) && string.IsNullOrWhiteSpace(current.DisciplineCode)) issues.Add("W-02.50 Disziplin fehlt.");
            const string scoringIssue = "W-02.71 bis W-02.73: Wertung ist nicht vollständig mit Werten größer als 0 festgelegt.";
            // The result gates the per-participant limit checks below, so limits derived from zero
            // or missing scoring values are never tested.
            bool scoringComplete = HasCompleteScoringConfiguration(current);
            if (!scoringComplete) issues.Add(scoringIssue);
            if (current.Participants == null || current.Participants.Count == 0) { issues.Add("W-04 enthält keine Teilnehmer und Ergebnisse."); return issues; }
            // Start numbers are trimmed and compared ignoring case under the current culture, and
            // blank numbers are skipped. "A1" and "a1 " therefore collide and are reported once,
            // under the key of that group.
            var duplicateNumbers = current.Participants.Where(x => x != null && !string.IsNullOrWhiteSpace(x.StartNumber)).GroupBy(x => x.StartNumber.Trim(), StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicateNumbers.Count > 0) issues.Add("Doppelte Startnummern: " + string.Join(", ", duplicateNumbers.ToArray()));
            foreach (var p in current.Participants.Where(x => x != null))
            {
                // Unnamed participants share one label, so their messages cannot be told apart by
                // name.
                string label = string.IsNullOrWhiteSpace(p.FullName) ? "Unbenannter Teilnehmer" : p.FullName;
                if (string.IsNullOrWhiteSpace(p.FullName)) issues.Add(label + ": Vor- oder Nachname fehlt.");
                if (scoringComplete)
                {
                    // The series count must match exactly. A null list and a list with too few or
                    // too many entries are all reported the same way.
                    if (p.SeriesValues == null || p.SeriesValues.Count != current.SeriesCount) issues.Add(label + ": W-03.50 enthält nicht genau " + current.SeriesCount.ToString() + " Serienwerte.");
                    // Example: 10 shots per series at 10.9 maximum gives a series maximum of 109.
                    // With 6 series the computed official maximum on the next lines is 654.
                    // Decimal arithmetic keeps fractional shot values exact.
                    decimal seriesMaximum = ((decimal)current.ShotsPerSeries) * current.MaxPerShot;
                    if (p.SeriesValues != null && p.SeriesValues.Any(v => v < 0 || v > seriesMaximum)) issues.Add(label + ": Serienwert außerhalb 0 bis " + seriesMaximum.ToString("0.##") + ".");
                    decimal officialMaximum = ((decimal)current.SeriesCount) * seriesMaximum;
                    // A positive stored snapshot overrides the maximum computed from the current
                    // settings. Zero or a negative snapshot falls back to the computed value.
                    decimal maximumResult = current.OfficialMaximumResultSnapshot > 0 ? current.OfficialMaximumResultSnapshot : officialMaximum;
                    if (p.Total < 0 || p.Total > maximumResult) issues.Add(label + ": Gesamtergebnis außerhalb 0 bis " + maximumResult.ToString("0.##") + ".");
                }
                // This check runs even when scoring is incomplete, because it does not depend on
                // any limit.
                if (p.HasTotalCorrection && string.IsNullOrWhiteSpace(p.TotalCorrectionReason)) issues.Add(label + ": W-03.55.3 Korrekturgrund fehlt.");
            }
            // Participants are grouped by effective ranking class, ignoring case, and then by
            // total. A group of two or more equal totals is unresolved if any member has neither
            // an entered tie distance nor a manual priority above zero. Example: two shooters in
            // one class both on 95.0, where only one has a tie distance, raises the issue.
            bool unresolvedTie = current.Participants.Where(x => x != null).GroupBy(x => GetEffectiveRankingClass(x), StringComparer.CurrentCultureIgnoreCase).SelectMany(g => g.GroupBy(x => x.Total).Where(t => t.Count() > 1)).Any(t => t.Any(x => !x.TieDistanceEntered && !(x.ManualPriority > 0)));
            if (unresolvedTie) issues.Add("Mindestens ein Gleichstand ist in W-03.60/W-03.62 noch nicht nachvollziehbar entschieden.");
            return issues;
        }
        /// <summary>
        /// Runs the closure check and shows the result. Only a clean result changes and saves data.
        /// </summary>
        private void ShowW1805ClosureAudit()
        {
            // Copies unsaved edits from the form into current first, so the check sees what the
            // user has typed rather than the last saved state.
            ReadControlsToCurrent();
            var issues = W1805ClosureIssues();
            string text = issues.Count == 0
                ? "Die Abschlussprüfung hat keine offenen Pflichtpunkte gefunden. Der Status wird auf 'Geprüft' gesetzt."
                : "Offene Punkte:\n\n- " + string.Join("\n- ", issues.ToArray());
            if (issues.Count == 0 && current != null)
            {
                // The revision rises by one but is at least 2 afterwards: revision 0 becomes 2,
                // and 5 becomes 6.
                current.Status = "Geprüft"; current.ModifiedAt = DateTime.Now; current.Revision = Math.Max(1, current.Revision) + 1;
                // Replaces the stored record with the same Id, or appends it if absent, so
                // SaveData writes the approved object.
                int index = data.Competitions.FindIndex(x => x != null && x.Id == current.Id); if (index >= 0) data.Competitions[index] = current; else data.Competitions.Add(current);
                // Saving happens before the history and participant views are refreshed, so they
                // show the stored status.
                SaveData(); RefreshHistory(current.Id); RefreshParticipantViews();
            }
            // The warning icon is used only when issues remain.
            W500Localization.ShowMessage(text, "6.1 Wettkampf vor Abschluss prüfen", MessageBoxButtons.OK, issues.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Each hub entry pairs a visible label with a handler. The lambdas ignore sender and event
        /// arguments and just call the target method.
        /// </summary>
        private void ShowW1805CompletionHub() { ShowW1805Hub("6.0 Wettkampf abschließen und sichern", new[] { Tuple.Create<string,EventHandler>("6.1 Wettkampf vor Abschluss prüfen", (a,b)=>ShowW1805ClosureAudit()), Tuple.Create<string,EventHandler>("6.2 Wettkampf abschließen", (a,b)=>CompleteCompetition()), Tuple.Create<string,EventHandler>("6.3 Sicherung erstellen", (a,b)=>BackupData()), Tuple.Create<string,EventHandler>("6.4 Sicherung prüfen und einlesen", (a,b)=>RestoreData()) }); }
        /// <summary>
        /// The last two labels are matched literally in ShowW1805Hub to register navigation, so
        /// changing their text changes that behaviour.
        /// </summary>
        private void ShowW1805MobileHub() { ShowW1805Hub("5.0 M-Daten, Import und Export", new[] { Tuple.Create<string,EventHandler>("5.1 M-Daten importieren (.smx)", (a,b)=>ImportMobileSmx()), Tuple.Create<string,EventHandler>("5.2 Importierte M-Daten anzeigen", (a,b)=>ShowImportedMobileData()), Tuple.Create<string,EventHandler>("5.3 Daten als CSV exportieren", (a,b)=>ExportCsv()), Tuple.Create<string,EventHandler>("Wettkämpfe außerhalb", (a,b)=>ShowW1101ExternalCompetitions()), Tuple.Create<string,EventHandler>("Leistungsentwicklung", (a,b)=>ShowW1101PersonalDevelopment()) }); }
        private void ShowW1805CatalogCenter() { ShowW1805Hub("4.0 Katalogzentrum", new[] { Tuple.Create<string,EventHandler>("4.1 Verbände, Organisationen und Mitgliedschaften", (a,b)=>ShowW3MasterData()), Tuple.Create<string,EventHandler>("4.2 Verbands- und Disziplinkatalog anzeigen", (a,b)=>ShowW1805CatalogBrowser()), Tuple.Create<string,EventHandler>("4.3 Freie Disziplinen", (a,b)=>ShowCustomDisciplines()), Tuple.Create<string,EventHandler>("4.4 Katalogergänzung importieren und prüfen", (a,b)=>ImportW1800CatalogContribution()), Tuple.Create<string,EventHandler>("4.5 Katalogdaten prüfen", (a,b)=>ShowW1805CatalogAudit()), Tuple.Create<string,EventHandler>("4.6 Freie Disziplinen austauschen", (a,b)=>ShowW6400DisciplineExchange()) }); }
        /// <summary>
        /// Read-only grid of all discipline profiles, sorted by federation, then weapon type, then
        /// code.
        /// </summary>
        private void ShowW1805CatalogBrowser()
        {
            using (var f = new Form { Text = "4.2 Verbands- und Disziplinkatalog anzeigen", StartPosition = FormStartPosition.CenterParent, Size = new Size(1160, 720), MinimumSize = new Size(900, 560) })
            {
                var g = NewGrid(); g.Dock = DockStyle.Fill; g.ReadOnly = true; g.BorderStyle = BorderStyle.None; g.AccessibleDescription = "W_NO_UNIFORM_FRAME"; g.Columns.Add("Federation", "Verband"); g.Columns.Add("Weapon", "Waffenart"); g.Columns.Add("Code", "Code"); g.Columns.Add("Name", "Disziplin"); g.Columns.Add("Distance", "Entfernung"); g.Columns.Add("Series", "Serien"); g.Columns.Add("Shots", "Schüsse je Serie"); g.Columns.Add("Max", "Max. Ringwert je Schuss");
                // MaxPerShot is formatted with at most two decimals, while the other values are
                // added as they are.
                foreach (var d in disciplines.Values.OrderBy(x => x.Federation).ThenBy(x => x.WeaponType).ThenBy(x => x.Code)) g.Rows.Add(d.Federation, d.WeaponType, d.Code, d.Name, d.Distance, d.SeriesCount, d.ShotsPerSeries, d.MaxPerShot.ToString("0.##")); f.Controls.Add(g); W400Theming.ShowDialogPrepared(f, this);
            }
        }
        /// <summary>
        /// Counts profiles with blank federation, code or name, and profiles whose series, shots or
        /// maximum is zero or less.
        /// </summary>
        private void ShowW1805CatalogAudit()
        {
            int total = disciplines.Count; int missingCode = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Code)); int missingName = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Name)); int missingFederation = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Federation)); int incomplete = disciplines.Values.Count(x => x.SeriesCount <= 0 || x.ShotsPerSeries <= 0 || x.MaxPerShot <= 0);
            // Only blank federation, code or name switch the icon to a warning. Incomplete scoring
            // values are shown but do not raise a warning on their own.
            W500Localization.ShowMessage("Katalogprofile: " + total + "\nFehlender Verband: " + missingFederation + "\nFehlender Code: " + missingCode + "\nFehlender Name: " + missingName + "\nUnvollständige Wertungsangaben: " + incomplete, "4.5 Katalogdaten prüfen", MessageBoxButtons.OK, missingCode + missingName + missingFederation > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        private void ShowW1805AdministrationHub() { ShowW1805Hub("9.0 Verwaltung", new[] { Tuple.Create<string,EventHandler>("9.1 Vereinsverzeichnis und Logos", (a,b)=>ShowClubDirectory()), Tuple.Create<string,EventHandler>("9.2 Darstellung und Einstellungen", (a,b)=>ShowStandSettings()), Tuple.Create<string,EventHandler>("9.3 Erweiterungsmodule und Funktionsschalter", (a,b)=>ShowW1800FeatureSettings()), Tuple.Create<string,EventHandler>(W500Localization.ProgramText("9.4 Zweifachansicht - nur bei aktiviertem Funktionsschalter"), (a,b)=>ShowDualStandView()), Tuple.Create<string,EventHandler>("9.5 Programm- und Datenverwaltung - kritischer Bereich", (a,b)=>ShowDataManagement()), Tuple.Create<string,EventHandler>("9.6 " + W1102LeftLogo.T("ManageLogos"), (a, b) => ShowW1103LogoAdministration()), Tuple.Create<string,EventHandler>("9.7 E-Mail- und SMTP-Einstellungen", (a,b)=>ShowW2007CommunicationSettings()), Tuple.Create<string,EventHandler>("9.8 W-System, Wartung und Nachweise", (a, b) => ShowW6400MaintenanceCenter()), Tuple.Create<string,EventHandler>("Menü und Online-Updates", (a,b)=>W1101UiSettings.Show(this)), Tuple.Create<string,EventHandler>(W1131StartupOptions.Text(0),(a,b)=>W1131StartupOptions.ShowSelector(this)),Tuple.Create<string,EventHandler>(W1101LicenseWords.Title,(a,b)=>ShowW1101LicenseCenter()) }); }
        /// <summary>
        /// Builds a modal hub from label and handler pairs. Null actions give an empty grid with
        /// just the heading and the back button.
        /// </summary>
        private void ShowW1805Hub(string title, IEnumerable<Tuple<string, EventHandler>> actions)
        {
            using (var form = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(1040, 700), MinimumSize = new Size(860, 600) })
            {
                var items = actions == null ? new List<Tuple<string, EventHandler>>() : actions.ToList();
                // The rows are half the item count rounded up, with at least one. Five items give
                // 3 rows.
                int rows = Math.Max(1, (items.Count + 1) / 2);
                // Two more rows than button rows: row 0 holds the heading and the last row holds
                // the back button.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows + 2, Padding = new Padding(18), AutoScroll = false };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
                // Button rows share the remaining height equally. With 3 rows, each gets a third
                // between the fixed 64 and 62 pixel rows.
                for (int r = 0; r < rows; r++) layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
                var heading = new Label { Text = title, Dock = DockStyle.Fill, Height = 58, Font = new Font("Segoe UI", 16f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8) }; layout.Controls.Add(heading, 0, 0); layout.SetColumnSpan(heading, 2);
                int row = 1, col = 0;
                foreach (var item in items)
                {
                    // Only the first, top-left button gets true as the third argument. The wrapper
                    // invokes the pair's handler with the original sender and arguments.
                    var button = W1805HubButton(item.Item1, (sender, e) => item.Item2(sender, e), row == 1 && col == 0);
                    layout.Controls.Add(button, col, row);
                    // Registration matches the exact label text, so only these two labels are
                    // registered.
                    if (item.Item1 == "Wettkämpfe außerhalb") W1101UiSettings.RegisterNavigation(button, "external");
                    if (item.Item1 == "Leistungsentwicklung") W1101UiSettings.RegisterNavigation(button, "development");
                    // Buttons fill left then right, then move to the next row. Item 3, counting
                    // from 1, lands in column 0 of row 2.
                    col++; if (col > 1) { col = 0; row++; }
                }
                // The back button closes only this hub form and spans both columns of the final
                // row.
                var back = W1805HubButton("← Zurück", (a, b) => form.Close(), false);
                layout.Controls.Add(back, 0, rows + 1); layout.SetColumnSpan(back, 2);
                form.Controls.Add(layout); W400Theming.ShowDialogPrepared(form, this);
            }
        }
        /// <summary>
        /// Lists saved competitions newest date first and allows permanent deletion of the selected
        /// one.
        /// </summary>
        private void ShowCompetitionManagementDialog()
        {
            using (var form = new Form { Text = "W-01.21 Gespeicherte Wettkämpfe verwalten", StartPosition = FormStartPosition.CenterParent, Size = new Size(820, 520) })
            {
                var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f) }; foreach (var r in data.Competitions.OrderByDescending(x => x.Date)) list.Items.Add(r);
                var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft };
                // The delete button starts with no handler. Its click logic is attached below
                // because it needs the list and the form.
                var close = MakeButton("Schließen", (a, b) => form.Close(), false); var delete = MakeButton("Ausgewählten Wettkampf endgültig löschen", null, false); delete.BackColor = Color.FromArgb(254, 226, 226); delete.ForeColor = Color.FromArgb(153, 27, 27);
                delete.Click += (a, b) =>
                {
                    // With no selection, or an item that is not a CompetitionRecord, the click
                    // does nothing.
                    var selected = list.SelectedItem as CompetitionRecord;
                    if (selected == null) return;
                    // The confirmation shows the participant count, using 0 when the list is null.
                    // Declining leaves everything unchanged.
                    if (!W343DeletionSafety.Confirm(form, "Wettkampf endgültig löschen", selected.ToString(), "Abhängige Teilnehmer und Ergebnisse: " + (selected.Participants == null ? 0 : selected.Participants.Count))) return;
                    // The record is removed by Id and saved. If it was the open competition,
                    // NewCompetition(false) replaces current so it no longer points at the deleted
                    // record. The history is then refreshed with the new current Id, or an empty
                    // string.
                    bool wasCurrent = current != null && current.Id == selected.Id; data.Competitions.RemoveAll(x => x != null && x.Id == selected.Id); SaveData(); if (wasCurrent) NewCompetition(false); RefreshHistory(current == null ? "" : current.Id); list.Items.Remove(selected);
                };
                bottom.Controls.Add(close); bottom.Controls.Add(delete); form.Controls.Add(list); form.Controls.Add(bottom); W400Theming.ShowDialogPrepared(form, this);
            }
        }
        /// <summary>
        /// Accepted date layouts: day-first with dots or slashes, with or without leading zeros,
        /// ISO dates, and date-time variants. In the last pattern, FFFFFFF allows optional
        /// fractional seconds and K allows an optional time-zone part.
        /// </summary>
        private static readonly string[] StableImportedDateFormats = new[] {
            "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy",
            "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" };

        /// <summary>
        /// Eight two-letter uppercase language codes.
        /// </summary>
        private static readonly string[] DocumentLanguageCodes = new[] { "DE", "RU", "EN", "NL", "FR", "ES", "PT", "EL" };

        /// <summary>
        /// A selectable shooter entry where a null Member stands for the all-shooters choice.
        /// </summary>
        private sealed class W1101ShooterChoice
        {
            internal MemberRecord Member;

            public override string ToString()
            {
                // Gives the localized all-shooters text for a null Member. Otherwise it gives the
                // full name, with the club appended after a middle dot only when a club is set.
                return Member == null
                    ? W1101Text.T("AllShooters")
                    : Member.FullName + (string.IsNullOrWhiteSpace(Member.Club) ? "" : " · " + Member.Club);
            }
        }

        /// <summary>
        /// Keeps the period selector, the two date pickers and their containing panel together, so
        /// they can be passed around as one unit.
        /// </summary>
        private sealed class W1101PeriodControls
        {
            internal ComboBox Period;
            internal DateTimePicker From;
            internal DateTimePicker To;
            internal FlowLayoutPanel Panel;
        }

        /// <summary>
        /// Derives from InvalidOperationException, so handlers for that base type also catch it.
        /// The cause is kept as the inner exception.
        /// </summary>
        private sealed class W6100GenerationConflictException : InvalidOperationException
        {
            internal W6100GenerationConflictException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Table panel that moves itself up by the lift and grows by the same amount, so its bottom
        /// edge stays put. Controls registered as stationary are moved back down after each layout.
        /// </summary>
        private sealed class W10ButtonLiftTableLayoutPanel : TableLayoutPanel
        {
            private readonly double liftMillimetres;
            private bool applyingStationaryBounds;
            private Rectangle lastRequestedBounds;
            private Rectangle lastAppliedBounds;
            private bool hasLastAppliedBounds;
            private int lastAppliedDpi;
            private readonly HashSet<Control> stationaryControls = new HashSet<Control>();

            internal W10ButtonLiftTableLayoutPanel(double liftMillimetres)
            {
                // Negative lifts are clamped to zero, which makes SetBoundsCore pass bounds
                // through unchanged.
                this.liftMillimetres = Math.Max(0d, liftMillimetres);
            }

            internal void KeepAtOriginalVerticalPosition(params Control[] controls)
            {
                // A null array is ignored and null entries are skipped. The HashSet makes repeated
                // registration harmless.
                if (controls == null) return;
                foreach (Control control in controls)
                    if (control != null) stationaryControls.Add(control);
            }

            protected override void SetBoundsCore(int x, int y, int width, int height,
                BoundsSpecified specified)
            {
                // Without a parent or a lift, bounds pass through and the history is dropped, so
                // the next lifted call starts again from Bounds.
                if (Parent == null || liftMillimetres <= 0d)
                {
                    base.SetBoundsCore(x, y, width, height, specified);
                    hasLastAppliedBounds = false;
                    return;
                }

                // The pixel lift is recomputed from the current DPI on each call. A DPI change
                // disables reapply detection for that call.
                int dpi = MainForm.W2309DeviceDpi(this);
                int lift = MainForm.W2309LogicalMillimetres(this, liftMillimetres);
                // BoundsSpecified.None is treated as changing every component.
                bool changesTop = specified == BoundsSpecified.None
                    || (specified & BoundsSpecified.Y) != 0;
                bool changesHeight = specified == BoundsSpecified.None
                    || (specified & BoundsSpecified.Height) != 0;
                bool previousStateMatches = hasLastAppliedBounds && dpi == lastAppliedDpi;

                // Presentation layers and windows can reapply bounds they originally observed.
                // Detecting this prevents an upward move from being applied twice.
                bool topWasReapplied = changesTop
                    && previousStateMatches
                    && y == lastAppliedBounds.Y
                    && y != lastRequestedBounds.Y;
                // Same reapply test as for the top, applied to the height.
                bool heightWasReapplied = changesHeight
                    && previousStateMatches
                    && height == lastAppliedBounds.Height
                    && height != lastRequestedBounds.Height;

                // Example with a lift of 8 pixels: a request for y 100 is applied as 92. If 92
                // comes back later while the last request was 100, it is taken as reapplied and
                // kept at 92 instead of dropping to 84. Height works the same way: 200 becomes
                // 208.
                int liftedY = changesTop && !topWasReapplied ? y - lift : y;
                int expandedHeight = changesHeight && !heightWasReapplied ? height + lift : height;

                // The remembered request starts from the previous request, or from Bounds when
                // there is none. Only components actually requested are overwritten. Reapplied
                // values are not recorded, so the unlifted request is kept.
                Rectangle requested = hasLastAppliedBounds ? lastRequestedBounds : Bounds;
                if (specified == BoundsSpecified.None || (specified & BoundsSpecified.X) != 0)
                    requested.X = x;
                if (changesTop && !topWasReapplied)
                    requested.Y = y;
                if (specified == BoundsSpecified.None || (specified & BoundsSpecified.Width) != 0)
                    requested.Width = width;
                if (changesHeight && !heightWasReapplied)
                    requested.Height = height;

                // The applied bounds are read back after the base call, because the base may
                // adjust what was passed in.
                base.SetBoundsCore(x, liftedY, width, expandedHeight, specified);
                lastRequestedBounds = requested;
                lastAppliedBounds = Bounds;
                hasLastAppliedBounds = true;
                lastAppliedDpi = dpi;
            }

            /// <summary>
            /// The base layout repositions the children first. The stationary controls are then
            /// pushed down again after every layout pass.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                ApplyStationaryBounds();
            }

            private void ApplyStationaryBounds()
            {
                // Moving children can trigger another layout. The flag stops re-entry, and
                // ResumeLayout(false) avoids starting a new layout pass.
                if (applyingStationaryBounds || stationaryControls.Count == 0) return;
                applyingStationaryBounds = true;
                SuspendLayout();
                try
                {
                    int lift = MainForm.W2309LogicalMillimetres(this, liftMillimetres);
                    foreach (Control control in stationaryControls)
                    {
                        // Controls that were disposed, or moved to another parent, are skipped but
                        // stay registered.
                        if (control == null || control.IsDisposed || control.Parent != this) continue;
                        Rectangle bounds = control.Bounds;
                        // Each control moves down by the lift and loses the same height, keeping
                        // at least 1 pixel. A child at y 0 with height 40 and a lift of 8 ends at
                        // y 8 with height 32.
                        control.SetBounds(bounds.X, bounds.Y + lift, bounds.Width,
                            Math.Max(1, bounds.Height - lift),
                            BoundsSpecified.Y | BoundsSpecified.Height);
                    }
                }
                finally
                {
                    ResumeLayout(false);
                    applyingStationaryBounds = false;
                }
            }
        }

        private sealed partial class W10StationaryFlowLayoutPanel : FlowLayoutPanel
        {
            /// <summary>
            /// Flow panel counterpart: the compensation distance in millimetres, clamped to zero or
            /// more.
            /// </summary>
            private readonly double compensationMillimetres;
            private bool applyingStationaryBounds;
            private readonly HashSet<Control> stationaryControls = new HashSet<Control>();
            /// <summary>
            /// Holds each stationary control's bottom margin as it was at registration time.
            /// </summary>
            private readonly Dictionary<Control, int> stationaryBaseBottomMargins = new Dictionary<Control, int>();

            internal W10StationaryFlowLayoutPanel(double compensationMillimetres)
            {
                this.compensationMillimetres = Math.Max(0d, compensationMillimetres);
            }

            internal void KeepAtOriginalVerticalPosition(params Control[] controls)
            {
                if (controls == null) return;
                // Null arrays and null entries are ignored. The margin is stored only when the
                // control is first added, so registering it again never overwrites the original
                // bottom margin.
                foreach (Control control in controls)
                    if (control != null && stationaryControls.Add(control))
                        stationaryBaseBottomMargins[control] = control.Margin.Bottom;
            }
        }
    }
}
