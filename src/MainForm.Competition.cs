/*
 * Keeps the open competition (`current`) in step with the W-01 and W-02 controls, the stored data
 * set and the guest-club and stand-distance helpers. `NewCompetition` builds an unstored record
 * and shows it through `LoadCurrentToControls`. `SaveCurrentCompetition` checks the name and hands
 * off to `PersistCurrentSilently`, which copies the controls back with `ReadControlsToCurrent` and
 * replaces the stored record with the same Id. The shared flags `isLoadingControls`,
 * `hasUnsavedChanges` and `dirtyTrackingEnabled` separate programmatic loading from user edits. A
 * record whose Status matches `CompletedStatus` is never overwritten from the controls, and the
 * editing entry points refuse it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Matched ignoring case by `IsCompetitionCompleted`; a record with this status is frozen
        /// against edits.
        /// </summary>
        private const string CompletedStatus = "Abgeschlossen";

        // Id of the competition last chosen in W-01.20, kept while the placeholder is selected.
        private string selectedCompetitionIdForDelete;

        /// <summary>
        /// 1.1: starts a new, not yet stored competition. With confirm, a W-03 draft and unsaved
        /// changes are asked about first; without it (after a deletion) the old state is dropped.
        /// The competition is added to the history with its first save.
        /// </summary>
        private void NewCompetition(bool confirm)
        {
            // At start there is no open competition and so nothing to confirm.
            if (confirm && current != null)
            {
                // The draft check comes before the unsaved-changes question; if either is
                // declined, `current` stays as it is.
                if (!W1805ConfirmParticipantDraft("Neuer Wettkampf")) return;
                // Asked only when dirty tracking is on and changes are pending; No is the default
                // button, so Enter keeps the open competition.
                if (dirtyTrackingEnabled && hasUnsavedChanges && W500Localization.ShowMessage("Ungespeicherte Änderungen verwerfen und einen neuen Wettkampf anlegen?", "Ungespeicherte Änderungen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            // The record is not added to `data.Competitions` here; `PersistCurrentSilently`
            // appends it on its first save. An editable host club starts from the settings
            // default, or empty when there are no settings.
            current = new CompetitionRecord
            {
                HostClub = HostClubEditable ? (data.Settings == null ? "" : data.Settings.DefaultHostClub) : FixedHostClub,
                Director = DirectorEditable ? "" : FixedDirector
            };
            selectedParticipantId = null;
            // `LoadCurrentToControls` clears `hasUnsavedChanges` and turns dirty tracking on, so
            // the fresh competition starts unchanged.
            LoadCurrentToControls();
            // An empty id is passed because the new record is not yet in the stored list.
            RefreshHistory("");
            UpdateStatus("Neuer Wettkampf – noch nicht gespeichert");
        }

        /// <summary>
        /// 1.2: stores the header and all participants of the open competition.
        /// </summary>
        private void SaveCurrentCompetition()
        {
            // The order matters: read-only first, then a record is made if none is open, then the
            // completed check, and only then are the controls read.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // A blank record made here has no name, so the name check below stops the save with a
            // notice.
            if (current == null) NewCompetition(false);
            if (RefuseCompletedCompetitionEdit()) return;
            if (!W1805ConfirmParticipantDraft("Wettkampf speichern")) return;
            // The controls are read before the name check so the name just typed is the one
            // tested.
            ReadControlsToCurrent();
            if (string.IsNullOrWhiteSpace(current.Name))
            {
                W500Localization.ShowMessage("Bitte zuerst unter W-01.30 eine Bezeichnung für den Wettkampf eintragen.", "Bezeichnung fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (txtCompetitionName != null) txtCompetitionName.Focus();
                return;
            }
            try
            {
                // This reads the controls a second time and stamps `ModifiedAt` and `Revision`. On
                // an exception `hasUnsavedChanges` stays set, because the reset line is skipped.
                PersistCurrentSilently();
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Speichern fehlgeschlagen:\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Writes the open competition into the data set (replacing the record with the same id)
        /// and saves without asking. Failures are thrown to the caller.
        /// </summary>
        private void PersistCurrentSilently()
        {
            // Returns without error when nothing is open or in read-only mode.
            if (current == null || readOnlyMode) return;
            ReadControlsToCurrent();
            current.ModifiedAt = DateTime.Now;
            // Revisions 0 or 1 become 2 and 5 becomes 6, so a first save always gives at least 2.
            current.Revision = Math.Max(1, current.Revision) + 1;
            // Matches by Id and skips null entries; with no match the record is appended.
            int index = data.Competitions.FindIndex(x => x != null && x.Id == current.Id);
            if (index >= 0) data.Competitions[index] = current; else data.Competitions.Add(current);
            // If this throws, the record is already placed in `data.Competitions` in memory while
            // the dirty flag stays set.
            SaveData();
            hasUnsavedChanges = false;
            RefreshHistory(current == null ? "" : current.Id);
        }

        private bool IsCompetitionCompleted(CompetitionRecord competition)
        {
            // A null competition counts as not completed.
            return competition != null && string.Equals(competition.Status, CompletedStatus, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A completed competition (6.2) keeps its results: every edit is refused with a notice.
        /// </summary>
        private bool RefuseCompletedCompetitionEdit()
        {
            // True tells the caller to stop; the notice has already been shown.
            if (!IsCompetitionCompleted(current)) return false;
            W500Localization.ShowMessage("Der Wettkampf ist abgeschlossen. Grunddaten, Teilnehmer und Ergebnisse können nicht mehr geändert werden.", "Wettkampf abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Shows the open competition in W-01 to W-05. All handlers see isLoadingControls, so no
        /// profile values are applied and nothing counts as a user change.
        /// </summary>
        private void LoadCurrentToControls()
        {
            // Before the controls exist nothing is loaded, and the dirty flags are left as they
            // are.
            if (current == null || txtCompetitionName == null) return;
            // The previous flag is kept and restored so an enclosing load keeps its own state.
            bool oldLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                txtCompetitionName.Text = current.Name ?? "";
                // `DateTimePicker.Value` throws outside `MinDate`..`MaxDate`, so an out-of-range
                // stored date, such as an unset one, shows as today.
                dtCompetition.Value = current.Date < dtCompetition.MinDate || current.Date > dtCompetition.MaxDate ? DateTime.Today : current.Date;
                cmbHostClub.Text = HostClubEditable ? (current.HostClub ?? "") : FixedHostClub;
                // The single field shows only the first guest club; the full list appears in the
                // summary updated below.
                cmbGuestClub.Text = GetCurrentGuestClubs().FirstOrDefault() ?? "";
                FillChoices(cmbVenueMode, new[] { "Vereinsheim", "Auswärts" }, current.VenueMode);
                txtLocation.Text = current.Location ?? "";
                txtDirector.Text = DirectorEditable ? (current.Director ?? "") : FixedDirector;
                RefreshFederationChoices(current.Federation);
                FillChoices(cmbType, new[] { "Training", "Wettkampf", "Vergleichsschießen", "Meisterschaft" }, current.EventType);
                FillChoices(cmbChampionship, new[] { "Kreismeisterschaft", "Landesmeisterschaft", "Deutsche Meisterschaft", "Europameisterschaft", "Weltmeisterschaft" }, current.ChampionshipLevel);
                // With no stored level the combo is left with nothing selected.
                if (string.IsNullOrWhiteSpace(current.ChampionshipLevel)) cmbChampionship.SelectedIndex = -1;
                RefreshWeaponTypeChoices(current.WeaponType);
                RefreshDisciplineChoices(false, false);
                DisciplineProfile profile;
                // Catalog key built from trimmed parts, e.g. federation A, weapon Kurzwaffe, code
                // 1.10 gives "A|Kurzwaffe|1.10".
                string key = (current.Federation ?? "").Trim() + "|" + (current.WeaponType ?? "").Trim() + "|" + (current.DisciplineCode ?? "").Trim();
                // The catalog text is used only if the profile exists and is among the current
                // choices. Otherwise "Code – Name" is trimmed of spaces and dashes, so a missing
                // code with name "Luftpistole" shows just "Luftpistole".
                cmbDiscipline.Text = disciplines.TryGetValue(key, out profile) && disciplineChoiceKeys.ContainsKey(profile.SelectionText)
                    ? profile.SelectionText
                    : (current.DisciplineCode + " – " + current.DisciplineName).Trim(' ', '–');
                RefreshDistanceChoices();
                // Set after the choices are refilled, so a stored distance shows even when it is
                // not offered.
                cmbDistance.Text = current.Distance ?? "";
                // `NumericUpDown.Value` throws outside `Minimum`..`Maximum`, so stored values are
                // clamped to each control's range.
                numSeriesCount.Value = Clamp(current.SeriesCount, numSeriesCount.Minimum, numSeriesCount.Maximum);
                numShotsPerSeries.Value = Clamp(current.ShotsPerSeries, numShotsPerSeries.Minimum, numShotsPerSeries.Maximum);
                numMaxPerShot.Value = Clamp(current.MaxPerShot, numMaxPerShot.Minimum, numMaxPerShot.Maximum);
                txtProfileSummary.Text = current.ProfileSummary ?? "";
                profileSnapshotRefreshRequested = false;
                selectedParticipantId = null;
            }
            finally
            {
                // Restored even when a step above throws.
                isLoadingControls = oldLoading;
            }
            CloseProfileInfo();
            UpdateGuestClubModeUi();
            UpdateGuestClubSummary();
            UpdateChampionshipVisibility();
            UpdateOwnDisciplineLabel();
            CheckStandAvailability();
            RebuildSeriesValueInputs();
            ClearParticipantFields();
            RefreshParticipantViews();
            // Set after all the refreshes above, so the just-loaded state counts as unchanged.
            hasUnsavedChanges = false;
            dirtyTrackingEnabled = true;
        }

        /// <summary>
        /// Copies W-01 and W-02 into the open competition. A completed competition is left as it
        /// is. The discipline is taken from the catalog entry when one is selected; an own text
        /// "Code – Name" is split at the dash.
        /// </summary>
        private void ReadControlsToCurrent()
        {
            // A completed competition keeps its stored values even if its controls were altered.
            if (current == null || txtCompetitionName == null || IsCompetitionCompleted(current)) return;
            current.Name = txtCompetitionName.Text.Trim();
            current.Date = dtCompetition.Value.Date;
            current.HostClub = HostClubEditable ? cmbHostClub.Text.Trim() : FixedHostClub;
            // In single-club mode the field text goes into `GuestClubs` first, so the normalising
            // below trims it. For example "  Club A " becomes ["Club A"] and an empty field
            // becomes an empty list.
            if (data.Settings == null || !data.Settings.EnableMultipleClubs)
            {
                current.GuestClubs = new List<string> { cmbGuestClub.Text };
                current.GuestClub = "";
            }
            current.GuestClubs = GetCurrentGuestClubs();
            current.GuestClub = current.GuestClubs.FirstOrDefault() ?? "";
            // `VenueMode`, `EventType` and `ChampionshipLevel` are stored through
            // `W500Localization.Canonical` rather than as the raw combo text.
            current.VenueMode = W500Localization.Canonical(cmbVenueMode.Text);
            current.Location = txtLocation.Text.Trim();
            current.Director = DirectorEditable ? txtDirector.Text.Trim() : FixedDirector;
            current.Federation = cmbFederation.Text.Trim();
            current.EventType = W500Localization.Canonical(cmbType.Text);
            // The level is kept only for the type Meisterschaft and is cleared for every other
            // type.
            current.ChampionshipLevel = current.EventType == "Meisterschaft" ? W500Localization.Canonical(cmbChampionship.Text) : "";
            current.WeaponType = cmbWeaponType.Text.Trim();
            DisciplineProfile profile = SelectedDisciplineProfile();
            if (profile != null)
            {
                current.DisciplineCode = profile.Code;
                current.DisciplineName = profile.Name;
                // `RuleVersion` takes the catalog stand when one is set, otherwise the rule
                // status.
                current.RuleVersion = string.IsNullOrWhiteSpace(profile.CatalogStand) ? profile.RuleStatus : profile.CatalogStand;
            }
            else
            {
                string text = cmbDiscipline.Text.Trim();
                // Splits at the first space–en dash–space. For "K.23 – Eigene" the code is "K.23"
                // and the name "Eigene"; `+3` skips the separator. Text without the separator, or
                // starting with it, becomes the name with an empty code. `RuleVersion` is left
                // unchanged here.
                int dash = text.IndexOf(" – ", StringComparison.Ordinal);
                current.DisciplineCode = dash > 0 ? text.Substring(0, dash).Trim() : "";
                current.DisciplineName = dash > 0 ? text.Substring(dash + 3).Trim() : text;
            }
            current.Distance = cmbDistance.Text.Trim();
            current.SeriesCount = (int)numSeriesCount.Value;
            current.ShotsPerSeries = (int)numShotsPerSeries.Value;
            current.MaxPerShot = numMaxPerShot.Value;
            // For example, 4 series × 10 shots × 10.9 points gives 436.
            current.OfficialMaximumResultSnapshot = current.SeriesCount * current.ShotsPerSeries * current.MaxPerShot;
            current.ProfileSummary = txtProfileSummary.Text.Trim();
            // The organisation ids are empty when no organisation matches the name.
            OrganizationRecord host = W3DataTools.FindByName(data, current.HostClub);
            current.HostOrganizationId = host == null ? "" : host.Id;
            OrganizationRecord federation = W3DataTools.FindFederationOrganization(data, current.Federation);
            current.FederationOrganizationId = federation == null ? "" : federation.Id;
        }

        /// <summary>
        /// The guest clubs of the open competition: trimmed, without blanks and duplicates. In
        /// single-club mode this is the one W-01.60 entry.
        /// </summary>
        private List<string> GetCurrentGuestClubs()
        {
            if (current == null) return new List<string>();
            // A copy, so filtering never alters the record's list; the single `GuestClub` value is
            // used only when the list is empty.
            List<string> clubs = new List<string>(current.GuestClubs ?? new List<string>());
            if (clubs.Count == 0 && !string.IsNullOrWhiteSpace(current.GuestClub)) clubs.Add(current.GuestClub);
            // Order is kept; for names that differ only in case, the first spelling wins.
            return clubs.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// W 1.41: with several guest clubs the row shows the read-only list and the
        /// "Vereine ..." button; otherwise the single editable field.
        /// </summary>
        private void UpdateGuestClubModeUi()
        {
            if (cmbGuestClub == null || txtGuestClubSummary == null || btnEditGuestClubs == null) return;
            // Missing data or settings count as multi-club mode here.
            bool multiple = data == null || data.Settings == null || data.Settings.EnableMultipleClubs;
            cmbGuestClub.Visible = !multiple;
            txtGuestClubSummary.Visible = multiple;
            btnEditGuestClubs.Visible = multiple;
            if (multiple) txtGuestClubSummary.BringToFront(); else cmbGuestClub.BringToFront();
            // " [?]" is appended only when help text exists for Gastvereine.
            if (lblGuestClubs != null) lblGuestClubs.Text = "W-01.60  " + W500Localization.ProgramText(multiple ? "Gastvereine" : "Gastverein") + (string.IsNullOrWhiteSpace(GetFieldHelp("Gastvereine")) ? "" : "  [?]");
            UpdateGuestClubSummary();
        }

        private void UpdateGuestClubSummary()
        {
            if (txtGuestClubSummary == null) return;
            List<string> guests = GetCurrentGuestClubs();
            txtGuestClubSummary.Text = guests.Count == 0 ? W500Localization.ProgramText("Keine Gastvereine eingetragen") : string.Join(", ", guests.ToArray());
        }

        /// <summary>
        /// One field per additional guest club, as many as set in 9.2.
        /// </summary>
        private void EditGuestClubs()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (current == null) NewCompetition(false);
            if (RefuseCompletedCompetitionEdit()) return;
            // Without settings there are 2 fields; otherwise the setting is clamped to 1..8 (0
            // gives 1, 12 gives 8). It is then raised to the number of existing guests so none are
            // dropped.
            int count = data.Settings == null ? 2 : Math.Max(1, Math.Min(8, data.Settings.AdditionalGuestClubCount));
            List<string> guests = GetCurrentGuestClubs();
            count = Math.Max(count, guests.Count);
            // The height grows 40 px per field; three fields give 270 px.
            using (Form dialog = new Form { Text = W500Localization.ProgramText("Gastvereine bearbeiten"), StartPosition = FormStartPosition.CenterParent, Size = new Size(560, 150 + count * 40), MinimizeBox = false, MaximizeBox = false })
            {
                // Row 0 holds the hint, rows 1..count hold the fields, and the last row holds the
                // buttons.
                TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = count + 2, Padding = new Padding(12) };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
                Label hint = new Label { Dock = DockStyle.Fill, Text = W500Localization.ProgramText("Gastvereine bearbeiten") + W500Localization.ProgramText("\nBitte die zusätzlichen Gastvereine eintragen.") };
                table.Controls.Add(hint, 0, 0);
                table.SetColumnSpan(hint, 2);
                List<ComboBox> fields = new List<ComboBox>();
                for (int i = 0; i < count; i++)
                {
                    table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                    ComboBox field = NewComboEditable();
                    // Each field offers the same suggestions as the single guest-club combo.
                    if (cmbGuestClub != null) foreach (object item in cmbGuestClub.Items) field.Items.Add(item);
                    field.Text = i < guests.Count ? guests[i] : "";
                    table.Controls.Add(NewRightLabel(W500Localization.ProgramText("Gastverein ") + (i + 1)), 0, i + 1);
                    table.Controls.Add(field, 1, i + 1);
                    fields.Add(field);
                }
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Übernehmen", null, true), cancel = MakeButton("Abbrechen", null, false);
                ok.Click += delegate { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                table.Controls.Add(buttons, 0, count + 1);
                table.SetColumnSpan(buttons, 2);
                dialog.Controls.Add(table);
                // On Cancel or close nothing changes and nothing is marked dirty; the `using`
                // block still disposes the dialog.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return;
                // Empty entries are dropped and duplicates removed ignoring case; the first
                // remaining entry also becomes `GuestClub`.
                current.GuestClubs = fields.Select(x => x.Text.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                current.GuestClub = current.GuestClubs.FirstOrDefault() ?? "";
            }
            UpdateGuestClubSummary();
            // Only marks the change; storing waits for a save.
            MarkDirty();
        }

        private bool IsHandgun(string weaponType)
        {
            string weapon = weaponType ?? "";
            // A case-insensitive substring test, so "Kurzwaffe" and "Luftpistole" both count as
            // handguns.
            return weapon.IndexOf("Kurz", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("Pistole", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("Revolver", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsAwayVenue()
        {
            // With no venue combo the venue counts as the home range.
            return cmbVenueMode != null && string.Equals(W500Localization.Canonical(cmbVenueMode.Text), "Auswärts", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The distances released in 9.2 for the venue and weapon type. At the club's own range a
        /// handgun may also use 50 m on the rifle range when that option is set.
        /// </summary>
        private List<string> AllowedStandDistances()
        {
            // Falls back to default settings when none are stored.
            StandSettings settings = data.Settings ?? StandSettings.CreateDefaults();
            bool handgun = IsHandgun(cmbWeaponType == null ? "" : cmbWeaponType.Text);
            // Copied into a new list so the added 50 m never changes the settings lists.
            List<string> values = new List<string>(IsAwayVenue()
                ? (handgun ? settings.AwayHandgunDistances : settings.AwayLonggunDistances)
                : (handgun ? settings.HomeHandgunDistances : settings.HomeLonggunDistances));
            // Added only at home, for a handgun, with the option set, and when no entry already
            // matches; "50m" counts as a match.
            if (!IsAwayVenue() && handgun && settings.ShowHomeHandgun50RifleRange && !values.Any(x => SameDistance(x, "50 m"))) values.Add("50 m");
            return values;
        }

        private static bool SameDistance(string a, string b)
        {
            // All whitespace is removed before a case-insensitive compare, so "50 m", "50m" and "
            // 50  M" are equal; null counts as empty.
            return string.Equals(new string((a ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()), new string((b ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()), StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshDistanceChoices()
        {
            if (cmbDistance == null || data == null) return;
            // The typed text is kept and written back after the list is refilled.
            string keep = cmbDistance.Text;
            bool oldLoading = isLoadingControls;
            isLoadingControls = true;
            try { FillChoices(cmbDistance, AllowedStandDistances(), ""); cmbDistance.Text = keep; }
            finally { isLoadingControls = oldLoading; }
            // The W-02 info line follows a typed distance too (attached once).
            cmbDistance.TextChanged -= DistanceTextChanged;
            // Removing before adding means repeated refreshes attach the handler only once;
            // removing a handler that was never attached does nothing.
            cmbDistance.TextChanged += DistanceTextChanged;
        }

        private void DistanceTextChanged(object sender, EventArgs e)
        {
            CheckStandAvailability();
        }

        /// <summary>
        /// W-02 info line: at the club's own range only released distances fit; away from home
        /// any distance may be used.
        /// </summary>
        private void CheckStandAvailability()
        {
            if (lblStandWarning == null || cmbDistance == null || data == null) return;
            string distance = cmbDistance.Text.Trim();
            bool warning = false;
            string text;
            // Checked in order: away venue, then empty distance, then a distance not released at
            // home (the only warning), then a fitting distance.
            if (IsAwayVenue()) text = "Auswärts: Entfernung frei wählbar; 300 m wird bei Langwaffe angeboten.";
            else if (distance.Length == 0) text = "Vereinsheim: nur in den Parametern freigegebene Standardentfernungen werden angeboten.";
            else if (!AllowedStandDistances().Any(x => SameDistance(x, distance))) { text = "Achtung: Disziplin verlangt eine im Vereinsheim nicht freigegebene Entfernung."; warning = true; }
            else text = "Disziplin ist mit der aktuellen Standkonfiguration grundsätzlich abbildbar.";
            lblStandWarning.Text = W500Localization.ProgramText(text);
            // Red only for the warning; otherwise the theme's text colour.
            lblStandWarning.ForeColor = warning ? Color.FromArgb(185, 28, 28) : W400ThemeManager.Current.Text;
        }

        private void VenueOrWeaponChanged()
        {
            // The offered distances depend on venue and weapon, so the list is rebuilt before the
            // check.
            RefreshDistanceChoices();
            CheckStandAvailability();
        }

        /// <summary>
        /// W-02.30 is only shown for the event type Meisterschaft.
        /// </summary>
        private void UpdateChampionshipVisibility()
        {
            if (cmbType == null || cmbChampionship == null) return;
            // Compared ignoring case after canonical mapping; any other type hides the level combo
            // and its label.
            bool championship = string.Equals(W500Localization.Canonical(cmbType.Text), "Meisterschaft", StringComparison.OrdinalIgnoreCase);
            cmbChampionship.Visible = championship;
            if (lblChampionship != null) lblChampionship.Visible = championship;
        }
    }
}
