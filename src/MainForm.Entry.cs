/*
 * Handles the participant entry area of the main form. It builds one input box per series and
 * totals what is typed into them. It checks and copies the entry fields into a participant result,
 * and adds, updates and deletes entries in the open competition, saving after each change. Row
 * selection in the participant grid loads that entry into the fields, after asking about an
 * unsaved draft and taking a server lock on it. Loading work runs under isLoadingControls and
 * w1805SelectionGuard, so that programmatic changes are neither marked dirty nor treated as a new
 * selection. After each change, both grids and the summary line are rebuilt from the competition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        // W-03.50: one input per series of the open competition.
        private readonly List<TextBox> seriesValueInputs = new List<TextBox>();

        // Enabled state of each input before the W 1.101 input pause, restored afterwards.
        private readonly Dictionary<Control, bool> w1101PausedControls = new Dictionary<Control, bool>();

        // W-03 fingerprint at the last load, clear or save (W1805ParticipantFingerprint).
        private string w1805ParticipantSnapshot;

        // Set in W-03.84 "Wertung und Mannschaft festlegen" and stored with the entry.
        private string participantBirthDate;
        /// <summary>
        /// These hold the W-03.84 details between loads, because they have no control of their own
        /// on the form. ClearParticipantFields resets them, with the value class defaulting to
        /// "Offene Wertung". ShowParticipantDetails changes them only when its dialog is confirmed.
        /// </summary>
        private string participantGender;
        private string participantValueClass;
        private string participantExecution;
        private string participantSight;
        private string participantTeam;

        /// <summary>
        /// Limits value to the closed range from minimum to maximum; for example Clamp(150, 0, 100)
        /// gives 100 and Clamp(-5, 0, 100) gives 0.
        /// </summary>
        private decimal Clamp(decimal value, decimal minimum, decimal maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// Builds one input per series (W-02.71) in rows that fit the panel width. Typed values
        /// are kept for the series that still exist; an untouched W-03 stays untouched.
        /// </summary>
        private void RebuildSeriesValueInputs()
        {
            // Returns early while the form's controls are not built yet.
            if (pnlSeriesValues == null || numSeriesCount == null) return;
            // Whether a draft existed is taken before anything changes, so that a form with no
            // draft before the rebuild counts as having none afterwards as well.
            bool untouched = !W1805HasParticipantDraft();
            // Texts are copied before the old boxes are disposed, so that series 1..n keep what
            // was typed; boxes beyond a lowered count lose their text, and new ones start empty.
            List<string> values = seriesValueInputs.Select(x => x.Text).ToList();
            int count = (int)numSeriesCount.Value;
            bool oldLoading = isLoadingControls;
            // Loading mode suppresses MarkDirty in the TextChanged handlers while the boxes get
            // their initial text; the previous flag is restored in finally, so nested callers keep
            // their own state.
            isLoadingControls = true;
            pnlSeriesValues.SuspendLayout();
            try
            {
                foreach (TextBox old in seriesValueInputs) { pnlSeriesValues.Controls.Remove(old); old.Dispose(); }
                seriesValueInputs.Clear();
                // Layout example: client width 404 gives width 400 and 400 / 64 = 6 boxes per row;
                // 10 series then need 2 rows, each box 400 / 6 - 4 = 62 pixels wide. A count of 0
                // still gives perRow and rows of 1, so no division by zero occurs.
                int width = Math.Max(120, pnlSeriesValues.ClientSize.Width - 4);
                int perRow = Math.Max(1, Math.Min(Math.Max(1, count), width / 64));
                int rows = Math.Max(1, (count + perRow - 1) / perRow);
                int boxWidth = width / perRow - 4;
                // Box height is shared out over the rows but kept between 22 and 30; with client
                // height 70 and 2 rows, (66 / 2) - 2 = 31 is capped to 30.
                int boxHeight = Math.Max(22, Math.Min(30, (pnlSeriesValues.ClientSize.Height - 4) / rows - 2));
                // Scrolling is switched on only when the rows, with their 2-pixel gaps, are taller
                // than the panel.
                pnlSeriesValues.AutoScroll = rows * (boxHeight + 2) > pnlSeriesValues.ClientSize.Height;
                for (int i = 0; i < count; i++)
                {
                    TextBox input = new TextBox
                    {
                        Name = "W0350Serie" + (i + 1).ToString(CultureInfo.InvariantCulture),
                        AccessibleName = "W-03.50 Serie " + (i + 1).ToString(CultureInfo.InvariantCulture),
                        TextAlign = HorizontalAlignment.Center,
                        BorderStyle = BorderStyle.FixedSingle,
                        Font = new Font("Segoe UI", 9.5F),
                        BackColor = Color.White,
                        ForeColor = Color.Black,
                        Bounds = new Rectangle(2 + (i % perRow) * (boxWidth + 4), 2 + (i / perRow) * (boxHeight + 2), boxWidth, boxHeight),
                        Text = i < values.Count ? values[i] : "",
                        Enabled = !readOnlyMode && !w1101InputsPaused
                    };
                    ApplyInputFocusStyle(input);
                    W500Localization.SetToolTip(fieldToolTip, input, "Serie " + (i + 1).ToString(CultureInfo.InvariantCulture));
                    // Every keystroke refreshes the total; only edits made outside loading mode
                    // mark the form dirty.
                    input.TextChanged += delegate { UpdateTotalDisplay(); if (!isLoadingControls) MarkDirty(); };
                    seriesValueInputs.Add(input);
                    pnlSeriesValues.Controls.Add(input);
                }
            }
            finally
            {
                pnlSeriesValues.ResumeLayout();
                isLoadingControls = oldLoading;
            }
            // Total is recomputed once after layout, because the per-box handlers fired while the
            // boxes were still being filled.
            UpdateTotalDisplay();
            // Restores the clean snapshot, so that a layout rebuild alone never turns an empty
            // form into an unsaved draft.
            if (untouched) W1805MarkParticipantDraftClean();
        }

        private void SetSeriesValueInputs(List<decimal> values)
        {
            // Rebuilds first when the number of boxes no longer matches the series count, so every
            // value has a box; values beyond the box count are dropped, and boxes without a value
            // are cleared.
            if (numSeriesCount != null && seriesValueInputs.Count != (int)numSeriesCount.Value) RebuildSeriesValueInputs();
            for (int i = 0; i < seriesValueInputs.Count; i++)
                seriesValueInputs[i].Text = values != null && i < values.Count ? values[i].ToString("0.##", CultureInfo.CurrentCulture) : "";
            UpdateTotalDisplay();
        }

        /// <summary>
        /// Reads the series inputs. An empty input counts as 0; comma and point are both taken as
        /// decimal separator. Returns false with a message text for a value that is no number or
        /// lies outside 0 to shots per series × maximum per shot.
        /// </summary>
        private bool TryReadSeriesValues(out List<decimal> values, out string error)
        {
            values = new List<decimal>();
            error = "";
            // Upper limit per series is shots per series times maximum per shot; for example 10
            // shots at 10.9 allow up to 109. It is 0 when either control is missing, and then only
            // the lower limit of 0 is checked.
            decimal seriesMaximum = numShotsPerSeries == null || numMaxPerShot == null ? 0m : numShotsPerSeries.Value * numMaxPerShot.Value;
            for (int i = 0; i < seriesValueInputs.Count; i++)
            {
                string text = (seriesValueInputs[i].Text ?? "").Trim();
                decimal value = 0m;
                // Commas are turned into points before parsing with the invariant culture, so
                // "9,5" and "9.5" both read as 9.5.
                if (text.Length > 0 && !decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                {
                    // The first bad series stops the loop; values holds only the series read
                    // before it.
                    error = "Serie " + (i + 1) + ": '" + text + "' ist kein gültiger Ringwert.";
                    return false;
                }
                // With a limit of 109, "110" or "-1" is rejected here; with a limit of 0 no upper
                // check applies.
                if (value < 0 || (seriesMaximum > 0 && value > seriesMaximum))
                {
                    error = "Serie " + (i + 1) + ": Serienwert außerhalb 0 bis " + seriesMaximum.ToString("0.##", CultureInfo.CurrentCulture) + ".";
                    return false;
                }
                values.Add(value);
            }
            return true;
        }

        /// <summary>
        /// W-03.55.1 shows the sum of the readable series values. Without a correction the
        /// correction field follows the sum, so switching the correction on starts from it.
        /// </summary>
        private void UpdateTotalDisplay()
        {
            // Returns early while the form's controls are not built yet.
            if (txtCalculatedTotal == null) return;
            decimal sum = 0m;
            bool complete = true;
            foreach (TextBox input in seriesValueInputs)
            {
                string text = (input.Text ?? "").Trim();
                decimal value;
                // Blank boxes are skipped, so they add 0 to the sum without marking it incomplete.
                if (text.Length == 0) continue;
                // Unreadable text is left out of the sum and flags the total as incomplete. Values
                // outside the allowed series range are still added here, because range checks
                // happen only on save.
                if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value)) sum += value; else complete = false;
            }
            // For inputs "9,5", "" and "x", the display is 9.5 in the current culture followed by
            // " ?".
            txtCalculatedTotal.Text = sum.ToString("0.##", CultureInfo.CurrentCulture) + (complete ? "" : " ?");
            if (chkUseCorrectedTotal != null && numCorrectedTotal != null && !chkUseCorrectedTotal.Checked)
            {
                bool oldLoading = isLoadingControls;
                isLoadingControls = true;
                // The sum is clamped because a NumericUpDown throws when Value is set outside
                // Minimum and Maximum. Loading mode marks the change as programmatic rather than
                // as a user edit.
                try { numCorrectedTotal.Value = Clamp(sum, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum); }
                finally { isLoadingControls = oldLoading; }
            }
        }

        /// <summary>
        /// Correction value and reason are only editable while W-03.55.2 is ticked and input is
        /// allowed.
        /// </summary>
        private void UpdateTotalCorrectionUi()
        {
            // Returns early while the form's controls are not built yet.
            if (chkUseCorrectedTotal == null || numCorrectedTotal == null || txtTotalCorrectionReason == null) return;
            // Only the checkbox follows the general input permission; the value and the reason
            // also need the checkbox ticked.
            bool editable = !readOnlyMode && !w1101InputsPaused;
            chkUseCorrectedTotal.Enabled = editable;
            numCorrectedTotal.Enabled = editable && chkUseCorrectedTotal.Checked;
            txtTotalCorrectionReason.Enabled = editable && chkUseCorrectedTotal.Checked;
        }

        private void ClearParticipantFields()
        {
            // An empty start number control means the entry area is not built, so there is nothing
            // to clear.
            if (txtStartNumber == null) return;
            bool oldLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                selectedParticipantId = null;
                txtStartNumber.Text = "";
                txtFirstName.Text = "";
                txtLastName.Text = "";
                cmbParticipantClub.Text = "";
                // Passing an empty list blanks every series box but keeps their number, which
                // follows the series count.
                SetSeriesValueInputs(new List<decimal>());
                chkUseCorrectedTotal.Checked = false;
                numCorrectedTotal.Value = 0m;
                txtTotalCorrectionReason.Text = "";
                numTieDistance.Value = 0m;
                chkTieDistanceEntered.Checked = false;
                numManualPriority.Value = 0m;
                txtParticipantNote.Text = "";
                participantBirthDate = "";
                participantGender = "";
                participantValueClass = "Offene Wertung";
                participantExecution = "";
                participantSight = "";
                participantTeam = "";
                // The selection guard stops ParticipantSelectionChanged from reacting to the
                // cleared grid selection.
                if (gridParticipants != null)
                {
                    bool oldGuard = w1805SelectionGuard;
                    w1805SelectionGuard = true;
                    try { gridParticipants.ClearSelection(); }
                    finally { w1805SelectionGuard = oldGuard; }
                }
            }
            finally { isLoadingControls = oldLoading; }
            // Runs after the checkbox was unticked, so the correction value and reason become
            // disabled.
            UpdateTotalCorrectionUi();
            UpdateTotalDisplay();
            // The emptied form becomes the new clean snapshot, so leaving it does not prompt about
            // a draft.
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// Checks the W-03 fields and writes them into target. Nothing is written when a check
        /// fails; the message names the field. Start numbers must be unique in the competition
        /// (trimmed, ignoring case); blank numbers are allowed more than once.
        /// </summary>
        private bool TryReadParticipantFields(ParticipantResult target)
        {
            List<decimal> values;
            string error;
            // Series are read first, but a name error or a duplicate start number below replaces
            // the series error message. The correction checks run only when the series are valid.
            bool seriesValid = TryReadSeriesValues(out values, out error);
            string number = txtStartNumber.Text.Trim();
            // Comparison skips target itself, so an entry that keeps its own number on update does
            // not collide; "A12 " and "a12" count as the same number.
            if (string.IsNullOrWhiteSpace(txtFirstName.Text) && string.IsNullOrWhiteSpace(txtLastName.Text)) error = "Bitte mindestens Vor- oder Nachname eingeben.";
            else if (number.Length > 0 && current.Participants.Any(x => x != null && !ReferenceEquals(x, target) && string.Equals((x.StartNumber ?? "").Trim(), number, StringComparison.CurrentCultureIgnoreCase)))
                error = "Die Startnummer " + number + " ist in diesem Wettkampf bereits vergeben.";
            else if (seriesValid && chkUseCorrectedTotal.Checked && string.IsNullOrWhiteSpace(txtTotalCorrectionReason.Text)) error = "Bitte unter W-03.55.3 den Grund der Korrektur eintragen.";
            else if (seriesValid && chkUseCorrectedTotal.Checked && current.OfficialMaximumResultSnapshot > 0 && numCorrectedTotal.Value > current.OfficialMaximumResultSnapshot)
                error = "Das Gesamtergebnis überschreitet den offiziellen Maximalwert von " + current.OfficialMaximumResultSnapshot.ToString("0.##", CultureInfo.CurrentCulture) + ".";
            // Any error leaves target unchanged, because every assignment follows this check.
            if (!string.IsNullOrEmpty(error))
            {
                W500Localization.ShowMessage(error, "W-03 Eingabe prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            target.StartNumber = number;
            target.FirstName = txtFirstName.Text.Trim();
            target.LastName = txtLastName.Text.Trim();
            target.Club = cmbParticipantClub.Text.Trim();
            // The list from TryReadSeriesValues is stored as it is, one value per series box, with
            // blanks as 0.
            target.SeriesValues = values;
            if (chkUseCorrectedTotal.Checked)
            {
                // Time and the series sum are recorded when the correction is made or changed.
                if (!target.HasTotalCorrection || target.CorrectedTotal != numCorrectedTotal.Value || target.TotalCorrectionReason != txtTotalCorrectionReason.Text.Trim())
                {
                    target.TotalCorrectedAt = DateTime.Now;
                    target.CalculatedTotalAtCorrection = values.Sum();
                }
                target.HasTotalCorrection = true;
                target.CorrectedTotal = numCorrectedTotal.Value;
                target.TotalCorrectionReason = txtTotalCorrectionReason.Text.Trim();
            }
            else
            {
                // Removing the correction resets all correction fields, including its time, to
                // their empty values.
                target.HasTotalCorrection = false;
                target.CorrectedTotal = 0m;
                target.CalculatedTotalAtCorrection = 0m;
                target.TotalCorrectionReason = "";
                target.TotalCorrectedAt = DateTime.MinValue;
            }
            target.TieDistanceMm = numTieDistance.Value;
            // A distance above 0 counts as entered even when the checkbox is clear; for example
            // 1.25 with the box clear stores TieDistanceEntered as true.
            target.TieDistanceEntered = chkTieDistanceEntered.Checked || numTieDistance.Value > 0;
            target.ManualPriority = (int)numManualPriority.Value;
            target.Note = txtParticipantNote.Text.Trim();
            target.BirthDate = participantBirthDate ?? "";
            target.Gender = participantGender ?? "";
            // Blank value classes fall back to the open class, so every stored entry has a class
            // to be ranked in.
            target.ValueClass = string.IsNullOrWhiteSpace(participantValueClass) ? "Offene Wertung" : participantValueClass.Trim();
            target.Execution = participantExecution ?? "";
            target.Sight = participantSight ?? "";
            target.Team = participantTeam ?? "";
            // Same snapshot rule as the other entry paths: organization by club name, federation
            // of the competition when the club is unknown.
            OrganizationRecord org = W3DataTools.FindByName(data, target.Club);
            target.OrganizationIdSnapshot = org == null ? "" : org.Id;
            target.OrganizationNameSnapshot = target.Club;
            target.FederationSnapshot = org == null ? current.Federation : org.Federation;
            // The first member whose trimmed first and last names match, ignoring case, supplies
            // MemberId. When none matches, target keeps whatever MemberId it already had.
            MemberRecord member = data.Members.FirstOrDefault(x => x != null && string.Equals((x.FirstName ?? "").Trim(), target.FirstName, StringComparison.CurrentCultureIgnoreCase) && string.Equals((x.LastName ?? "").Trim(), target.LastName, StringComparison.CurrentCultureIgnoreCase));
            if (member != null) target.MemberId = member.Id;
            target.ModifiedAt = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Common checks of W-03.80 to W-03.82: the program may edit, a competition is open and
        /// not completed, and its scoring (W-02.71 to W-02.73) is complete.
        /// </summary>
        private bool CanEditParticipants()
        {
            // Read-only mode is checked first, so an expired program shows its notice before
            // anything else happens.
            if (readOnlyMode) { ShowExpiredNotice(); return false; }
            // With no competition open, a new one is started silently, so a first entry can be
            // made straight away.
            if (current == null) NewCompetition(false);
            if (RefuseCompletedCompetitionEdit()) return false;
            // Form controls are read into current before the check, so scoring values typed but
            // not yet saved count.
            ReadControlsToCurrent();
            if (!HasCompleteScoringConfiguration(current))
            {
                W500Localization.ShowMessage("Bitte zuerst die Wertungsfelder Serien, Schüsse je Serie und Maximalwert vollständig mit Werten größer als 0 eintragen.", "Wertungsdaten fehlen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Saves after a change of the participant list. A failed save leaves the change in
        /// memory, marked as unsaved, so 1.2 can store it later.
        /// </summary>
        private void PersistParticipantChange()
        {
            try
            {
                // Any exception during saving is caught here, so the caller's steps of refreshing
                // and clearing still run.
                PersistCurrentSilently();
            }
            catch (Exception ex)
            {
                // The flag keeps the change marked as unsaved for a later save.
                hasUnsavedChanges = true;
                W500Localization.ShowMessage("Speichern fehlgeschlagen. Die Änderung bleibt ungespeichert erhalten.\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void AddParticipant()
        {
            if (!CanEditParticipants()) return;
            ParticipantResult participant = new ParticipantResult();
            // The new entry joins the competition only after its fields pass every check, so a
            // failed check adds nothing.
            if (!TryReadParticipantFields(participant)) return;
            current.Participants.Add(participant);
            PersistParticipantChange();
            RefreshParticipantViews();
            // Fields are cleared after the views are rebuilt, and focus returns to the start
            // number for the next entry.
            ClearParticipantFields();
            UpdateStatus("Hinzugefügt: " + participant.FullName);
            if (txtStartNumber != null) txtStartNumber.Focus();
        }

        private ParticipantResult SelectedParticipant()
        {
            // Lookup is by the stored id, not the grid row; it gives null when nothing is selected
            // or the id is no longer in the list.
            return current == null || string.IsNullOrWhiteSpace(selectedParticipantId) ? null : current.Participants.FirstOrDefault(x => x != null && x.Id == selectedParticipantId);
        }

        private void UpdateParticipant()
        {
            if (!CanEditParticipants()) return;
            ParticipantResult participant = SelectedParticipant();
            if (participant == null)
            {
                W500Localization.ShowMessage("Bitte zuerst in W-04 einen Eintrag auswählen.", "Kein Eintrag ausgewählt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The lock is renewed before saving; after a reconnect the new session takes it again.
            string lockMessage;
            // Lock must be held before fields are written, so a refused lock leaves the entry
            // unchanged.
            if (!W6100MultiUser.TryAcquireParticipantLock(current.Id, participant.Id, out lockMessage))
            {
                W500Localization.ShowMessage(lockMessage, "W-03.81 Ausgewählten Eintrag speichern", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!TryReadParticipantFields(participant)) return;
            // Revision counts from at least 1: revision 0 or 1 becomes 2, revision 3 becomes 4.
            participant.Revision = Math.Max(1, participant.Revision) + 1;
            PersistParticipantChange();
            RefreshParticipantViews();
            // Reloading the saved entry makes its stored state the new clean snapshot of the
            // fields.
            W1805LoadParticipantToFields(participant);
            UpdateStatus("Gespeichert: " + participant.FullName);
        }

        private void DeleteParticipant()
        {
            // Unlike add and update, deletion does not go through CanEditParticipants, so it needs
            // no complete scoring configuration and does not read the form into current.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (RefuseCompletedCompetitionEdit()) return;
            ParticipantResult participant = SelectedParticipant();
            if (participant == null)
            {
                W500Localization.ShowMessage("Bitte zuerst in W-04 einen Eintrag auswählen.", "Kein Eintrag ausgewählt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Default button is No (Button2), so pressing Enter does not delete the entry.
            if (W500Localization.ShowMessage("Den ausgewählten Eintrag endgültig löschen?\n\n" + participant.FullName + " · " + participant.TotalDisplay, "W-03.82 Ausgewählten Eintrag löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            current.Participants.Remove(participant);
            // Id is cleared before the views are rebuilt, so the deleted row is not selected
            // again.
            selectedParticipantId = null;
            PersistParticipantChange();
            RefreshParticipantViews();
            ClearParticipantFields();
            UpdateStatus("Gelöscht: " + participant.FullName);
        }

        /// <summary>
        /// W-03.84: value class, execution, sight and team of the entry in W-03. The values are
        /// kept with the fields and stored with W-03.80/W-03.81.
        /// </summary>
        private void ShowParticipantDetails()
        {
            // The dialog edits copies of the detail fields; they change only when it is closed
            // with OK, and reach the stored entry only through W-03.80 or W-03.81.
            using (Form dialog = new Form { Text = W500Localization.ProgramText("Wertung, Ausführung und Mannschaft"), StartPosition = FormStartPosition.CenterParent, Size = new Size(620, 420), MinimizeBox = false, MaximizeBox = false })
            {
                TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 8, Padding = new Padding(12) };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Seven fixed 40-pixel rows hold the inputs and the automatic button; the last row
                // takes the remaining height for the buttons.
                for (int i = 0; i < 7; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                TextBox birth = NewText(); birth.Text = participantBirthDate ?? "";
                ComboBox gender = NewComboEditable(); gender.Items.AddRange(new object[] { "Herr", "Frau" }); gender.Text = participantGender ?? "";
                ComboBox valueClass = NewComboEditable(); valueClass.Items.AddRange(new object[] { "Offene Wertung", "Herren", "Damen", "Junioren", "Senioren 1", "Senioren 2", "Senioren 3" }); valueClass.Text = string.IsNullOrWhiteSpace(participantValueClass) ? "Offene Wertung" : participantValueClass;
                ComboBox execution = NewComboEditable(); execution.Items.AddRange(new object[] { "GK-Pistole", "GK-Revolver", "KK-Pistole", "KK-Revolver", "sonstige" }); execution.Text = participantExecution ?? "";
                ComboBox sight = NewComboEditable(); sight.Items.AddRange(new object[] { "offen", "Leuchtpunkt", "Zielfernrohr", "sonstige" }); sight.Text = participantSight ?? "";
                TextBox team = NewText(); team.Text = participantTeam ?? "";
                Button automatic = MakeButton("Wertungsklasse aus Geburtsdatum und Geschlecht", null, false);
                // The class is computed from the dialog's current birth date and gender, not the
                // stored ones, and is dated on the competition day, or today when no competition
                // is open.
                automatic.Click += delegate
                {
                    valueClass.Text = DetermineValueClass(new MemberRecord { BirthDate = birth.Text.Trim(), Gender = gender.Text.Trim() }, current == null ? DateTime.Today : current.Date);
                };
                AddRow(table, 0, "Geburtsdatum", birth);
                AddRow(table, 1, "Geschlecht", gender);
                AddRow(table, 2, "Wertungsklasse", valueClass);
                table.Controls.Add(automatic, 1, 3);
                AddRow(table, 4, "Ausführung", execution);
                AddRow(table, 5, "Visierung", sight);
                AddRow(table, 6, "Mannschaft", team);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Übernehmen", null, true), cancel = MakeButton("Abbrechen", null, false);
                ok.Click += delegate { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                // In read-only mode the dialog can still be opened to view the values, but cannot
                // be confirmed.
                ok.Enabled = !readOnlyMode;
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                table.Controls.Add(buttons, 0, 7);
                table.SetColumnSpan(buttons, 2);
                dialog.Controls.Add(table);
                // Cancel or closing the window leaves every stored detail field unchanged.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return;
                participantBirthDate = birth.Text.Trim();
                participantGender = gender.Text.Trim();
                participantValueClass = string.IsNullOrWhiteSpace(valueClass.Text) ? "Offene Wertung" : valueClass.Text.Trim();
                participantExecution = execution.Text.Trim();
                participantSight = sight.Text.Trim();
                participantTeam = team.Text.Trim();
            }
        }

        /// <summary>
        /// A row chosen in W-04 is loaded into W-03. An unsaved W-03 draft is asked about first;
        /// on cancel the previous row stays selected.
        /// </summary>
        private void ParticipantSelectionChanged(object sender, EventArgs e)
        {
            // Returns during programmatic selection changes, loading, or before the grid or a
            // competition exists.
            if (w1805SelectionGuard || isLoadingControls || gridParticipants == null || current == null) return;
            DataGridViewRow row = gridParticipants.SelectedRows.Count > 0 ? gridParticipants.SelectedRows[0] : null;
            // Id comes from the hidden last column filled by RefreshParticipantViews; clicking the
            // row already loaded does nothing.
            string id = row == null ? null : Convert.ToString(row.Cells["Id"].Value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(id) || id == selectedParticipantId) return;
            // Guard stays set while the confirmation dialog is open, so selection changes caused
            // by the dialog are ignored.
            w1805SelectionGuard = true;
            bool proceed;
            try { proceed = W1805ConfirmParticipantDraft("Eintrag wechseln"); }
            finally { w1805SelectionGuard = false; }
            // Declining to leave the draft puts the selection back on the row that is still
            // loaded.
            if (!proceed) { SelectParticipantRow(selectedParticipantId); return; }
            ParticipantResult participant = current.Participants.FirstOrDefault(x => x != null && x.Id == id);
            // The chosen participant is locked at the server before its fields open; the one
            // left is released. A refused lock keeps the previous row.
            string lockMessage;
            // The new lock is taken before the old one is released, so a refused lock leaves the
            // previous entry locked and loaded.
            if (participant != null && !W6100MultiUser.TryAcquireParticipantLock(current.Id, participant.Id, out lockMessage))
            {
                W500Localization.ShowMessage(lockMessage, "Eintrag wechseln", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SelectParticipantRow(selectedParticipantId);
                return;
            }
            if (participant != null && !string.IsNullOrWhiteSpace(selectedParticipantId)) W6100MultiUser.ReleaseParticipantLock(current.Id, selectedParticipantId);
            if (participant != null) W1805LoadParticipantToFields(participant);
            // Reselects the row of selectedParticipantId, keeping the grid selection in step with
            // the entry held in the fields; when the id was not found in the list, this restores
            // the previous row.
            SelectParticipantRow(selectedParticipantId);
        }

        private void SelectParticipantRow(string id)
        {
            if (gridParticipants == null) return;
            bool oldGuard = w1805SelectionGuard;
            // Earlier guard value is restored afterwards, so calls made inside another guarded
            // block do not clear that block's guard.
            w1805SelectionGuard = true;
            try
            {
                gridParticipants.ClearSelection();
                foreach (DataGridViewRow row in gridParticipants.Rows)
                    if (!string.IsNullOrWhiteSpace(id) && Convert.ToString(row.Cells["Id"].Value, CultureInfo.InvariantCulture) == id) row.Selected = true;
            }
            finally { w1805SelectionGuard = oldGuard; }
        }

        private string GetEffectiveRankingClass(ParticipantResult participant)
        {
            // Class is taken from RankedRow.RankingClass, so W-04 shows the same class that the
            // ranking uses.
            return RankedRow.RankingClass(participant);
        }

        /// <summary>
        /// Value class from age on the competition day and gender: under 21 Junioren, from 46
        /// Senioren 1, from 56 Senioren 2, from 66 Senioren 3, otherwise Damen or Herren. Without
        /// a readable birth date and gender it is the open class.
        /// </summary>
        private string DetermineValueClass(MemberRecord member, DateTime competitionDate)
        {
            // Without a member there is nothing to judge, so the open class is used.
            if (member == null) return "Offene Wertung";
            DateTime birth;
            // Age classes apply only when the birth date parses in one of the four formats and
            // lies before the competition date; otherwise the class comes from gender alone.
            if (DateTime.TryParseExact((member.BirthDate ?? "").Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd.MM.yy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out birth) && birth < competitionDate)
            {
                int age = competitionDate.Year - birth.Year;
                // Age counts whole years: someone 46 by year difference whose birthday falls after
                // the competition day is 45, and so goes to the gender check rather than Senioren
                // 1.
                if (competitionDate.Date < birth.Date.AddYears(age)) age--;
                if (age < 21) return "Junioren";
                if (age >= 66) return "Senioren 3";
                if (age >= 56) return "Senioren 2";
                if (age >= 46) return "Senioren 1";
            }
            string gender = (member.Gender ?? "").Trim().ToLowerInvariant();
            // Gender is matched by first letter, ignoring case: "Frau" gives Damen and "Herr"
            // gives Herren, while any other text gives the open class.
            if (gender.StartsWith("w") || gender.StartsWith("f") || gender.StartsWith("d")) return "Damen";
            if (gender.StartsWith("m") || gender.StartsWith("h")) return "Herren";
            return "Offene Wertung";
        }

        /// <summary>
        /// Fills W-04 (entries in input order) and W-05 (ranking) from the open competition and
        /// keeps the selected entry selected.
        /// </summary>
        private void RefreshParticipantViews()
        {
            if (gridParticipants == null || gridRanking == null) return;
            // Guard stops the row clearing and refilling from firing selection handling for each
            // change.
            bool oldGuard = w1805SelectionGuard;
            w1805SelectionGuard = true;
            try
            {
                gridParticipants.Rows.Clear();
                gridRanking.Rows.Clear();
                // With no competition open, both grids stay empty and the summary is blank.
                if (current == null) { if (lblSummary != null) lblSummary.Text = ""; return; }
                foreach (ParticipantResult p in current.Participants.Where(x => x != null))
                {
                    // Column order must match the grid columns; the id goes last and is read back
                    // through the "Id" cell. A tie distance shows only when one was entered.
                    gridParticipants.Rows.Add(p.StartNumber, p.FullName, p.Club, W500Localization.T(GetEffectiveRankingClass(p)),
                        string.Join(" / ", (p.SeriesValues ?? new List<decimal>()).Select(v => v.ToString("0.##", CultureInfo.CurrentCulture)).ToArray()),
                        p.TotalDisplay, p.TieDistanceEntered ? p.TieDistanceMm.ToString("0.00", CultureInfo.CurrentCulture) : "", p.Id);
                }
                List<RankedRow> ranking = BuildRanking();
                foreach (RankedRow row in ranking)
                    gridRanking.Rows.Add(row.Place.ToString(CultureInfo.InvariantCulture), row.Name, row.Club, W500Localization.T(row.ValueClass), row.Total.ToString("0.##", CultureInfo.CurrentCulture), W500Localization.ProgramText(row.Decision));
                // Title priority: a completed competition wins over the status "Geprüft", and
                // anything else is preliminary.
                string title = IsCompetitionCompleted(current) ? "Abgeschlossene Rangliste" : (string.Equals(current.Status, "Geprüft", StringComparison.OrdinalIgnoreCase) ? "Geprüfte Rangliste" : "Vorläufige Rangliste");
                if (lblSummary != null)
                    lblSummary.Text = string.Format(W500Localization.ProgramText("{0} · {1} Teilnehmer · {2} Wertungsklasse(n) · bestes Ergebnis: {3}"),
                        W500Localization.ProgramText(title), ranking.Count, ranking.Select(x => x.ValueClass).Distinct(StringComparer.CurrentCultureIgnoreCase).Count(),
                        ranking.Count == 0 ? "–" : ranking.Max(x => x.Total).ToString("0.##", CultureInfo.CurrentCulture));
            }
            finally { w1805SelectionGuard = oldGuard; }
            // Runs after the guard is released and restores the selection cleared by Rows.Clear.
            SelectParticipantRow(selectedParticipantId);
        }
    }
}
