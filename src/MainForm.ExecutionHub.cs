/*
 * Detects unsaved edits in the W-03 participant entry panel by comparing a text fingerprint of
 * every entry field with a snapshot taken when the fields were last loaded or saved. Loading a
 * participant fills the fields under the isLoadingControls flag and then takes a new snapshot. The
 * confirm method asks the user to save, discard or cancel before another action runs. Save calls
 * add or update depending on whether a participant is selected, and discard reloads the stored
 * participant. The remaining methods scroll the main layout to a result section and build hub
 * menus of labelled actions.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Joins the trimmed field texts with '|' separators, and series values with ';'. Booleans
        /// are written as True or False, and numbers use the invariant culture, so 1.5 never
        /// becomes "1,5". A null control adds an empty segment. An empty string is returned before
        /// the panel exists. The selected participant id is included, so switching participants
        /// also changes the fingerprint.
        /// </summary>
        private string W1805ParticipantFingerprint()
        {
            if (txtStartNumber == null) return "";
            var sb = new StringBuilder();
            sb.Append((txtStartNumber.Text ?? "").Trim()).Append('|');
            sb.Append((txtFirstName.Text ?? "").Trim()).Append('|');
            sb.Append((txtLastName.Text ?? "").Trim()).Append('|');
            sb.Append((cmbParticipantClub.Text ?? "").Trim()).Append('|');
            // Every series input adds its own ';', so a change in the number of inputs changes the
            // fingerprint even when the inputs are empty.
            foreach (var input in seriesValueInputs) sb.Append((input.Text ?? "").Trim()).Append(';');
            sb.Append('|').Append(chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked);
            sb.Append('|').Append(numCorrectedTotal == null ? "" : numCorrectedTotal.Value.ToString(CultureInfo.InvariantCulture));
            sb.Append('|').Append(txtTotalCorrectionReason == null ? "" : (txtTotalCorrectionReason.Text ?? "").Trim());
            sb.Append('|').Append(chkTieDistanceEntered != null && chkTieDistanceEntered.Checked);
            sb.Append('|').Append(numTieDistance == null ? "" : numTieDistance.Value.ToString(CultureInfo.InvariantCulture));
            sb.Append('|').Append(numManualPriority == null ? "" : numManualPriority.Value.ToString(CultureInfo.InvariantCulture));
            sb.Append('|').Append(txtParticipantNote == null ? "" : (txtParticipantNote.Text ?? "").Trim());
            sb.Append('|').Append(participantBirthDate ?? "");
            sb.Append('|').Append(participantGender ?? "");
            sb.Append('|').Append(participantValueClass ?? "");
            sb.Append('|').Append(participantExecution ?? "");
            sb.Append('|').Append(participantSight ?? "");
            sb.Append('|').Append(participantTeam ?? "");
            sb.Append('|').Append(selectedParticipantId ?? "");
            return sb.ToString();
        }

        private void W1805MarkParticipantDraftClean()
        {
            w1805ParticipantSnapshot = W1805ParticipantFingerprint();
        }

        /// <summary>
        /// The comparison is ordinal and exact. A null snapshot is treated as empty, and a built
        /// panel's fingerprint always contains separators. Until the first snapshot is taken, the
        /// panel therefore counts as having a draft.
        /// </summary>
        private bool W1805HasParticipantDraft()
        {
            if (txtStartNumber == null) return false;
            return !string.Equals(w1805ParticipantSnapshot ?? "", W1805ParticipantFingerprint(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true when the caller may go on. It returns true at once in read-only mode, while
        /// controls are loading, or when nothing has changed.
        /// </summary>
        private bool W1805ConfirmParticipantDraft(string nextAction)
        {
            if (readOnlyMode || isLoadingControls || !W1805HasParticipantDraft()) return true;
            // Button3 makes Cancel the default, so pressing Enter neither saves nor discards.
            var r = W500Localization.ShowMessage("In W-03 stehen noch nicht übernommene Angaben.\n\nJa: Angaben jetzt speichern\nNein: Angaben verwerfen\nAbbrechen: " + nextAction + " nicht ausführen", "W-03 Eingaben noch nicht übernommen", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button3);
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.No) { W1805ReloadParticipantDraft(); return true; }
            // Success is judged by comparing the fingerprint again after saving. If the fields
            // still differ from the snapshot, false is returned and the pending action is not run.
            if (string.IsNullOrWhiteSpace(selectedParticipantId)) AddParticipant(); else UpdateParticipant();
            return !W1805HasParticipantDraft();
        }

        private void W1805ReloadParticipantDraft()
        {
            // Looks up the selected id in the current event. The fields are cleared when there is
            // no event, no participant list, or no match.
            var p = current == null || current.Participants == null ? null : current.Participants.FirstOrDefault(x => x != null && x.Id == selectedParticipantId);
            if (p == null) ClearParticipantFields(); else W1805LoadParticipantToFields(p);
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// The previous flag value is restored instead of false, so a caller that had already set
        /// isLoadingControls keeps it set.
        /// </summary>
        private void W1805LoadParticipantToFields(ParticipantResult p)
        {
            if (p == null) return;
            bool old = isLoadingControls;
            isLoadingControls = true;
            try
            {
                selectedParticipantId = p.Id;
                txtStartNumber.Text = p.StartNumber;
                txtFirstName.Text = p.FirstName;
                txtLastName.Text = p.LastName;
                cmbParticipantClub.Text = p.Club;
                SetSeriesValueInputs(p.SeriesValues);
                chkUseCorrectedTotal.Checked = p.HasTotalCorrection;
                // Shows the corrected total when a correction exists, and the calculated total
                // otherwise. The value is clamped to the spinner range so that assigning it cannot
                // throw.
                numCorrectedTotal.Value = Clamp(p.HasTotalCorrection ? p.CorrectedTotal : p.CalculatedTotal, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum);
                txtTotalCorrectionReason.Text = p.TotalCorrectionReason ?? "";
                UpdateTotalCorrectionUi();
                UpdateTotalDisplay();
                numTieDistance.Value = Clamp(p.TieDistanceMm, numTieDistance.Minimum, numTieDistance.Maximum);
                chkTieDistanceEntered.Checked = p.TieDistanceEntered;
                numManualPriority.Value = Clamp(p.ManualPriority, numManualPriority.Minimum, numManualPriority.Maximum);
                txtParticipantNote.Text = p.Note ?? "";
                participantBirthDate = p.BirthDate ?? "";
                participantGender = p.Gender ?? "";
                // A blank value class is shown as "Offene Wertung". This value is also what enters
                // the fingerprint.
                participantValueClass = string.IsNullOrWhiteSpace(p.ValueClass) ? "Offene Wertung" : p.ValueClass;
                participantExecution = p.Execution ?? "";
                participantSight = p.Sight ?? "";
                participantTeam = p.Team ?? "";
            }
            finally { isLoadingControls = old; }
            // The snapshot is taken after the flag is restored, so the loaded values become the
            // clean baseline.
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// Does nothing before the layout or the target section exists. Otherwise it scrolls the
        /// section into view, gives it focus, and shows the section name in the status line.
        /// </summary>
        private void W1805GoTo(Control control, string status)
        {
            if (control == null || mainLayout == null) return;
            mainLayout.ScrollControlIntoView(control);
            control.Focus();
            UpdateStatus(status);
        }

        private void ShowW1805EntrySection() { W1805GoTo(entryGroupControl, "3.1 Ergebniserfassung - W-03"); }
        private void ShowW1805ControlSection() { W1805GoTo(participantGroupControl, "3.2 Teilnehmer und Ergebnisse kontrollieren - W-04"); }
        private void ShowW1805RankingSection() { W1805GoTo(rankingGroupControl, "3.3 Vorläufige Rangliste - W-05"); }

        /// <summary>
        /// Gives hub buttons a fixed minimum size of 250 by 62, a margin and a bold font, so they
        /// fill their cells evenly.
        /// </summary>
        private Button W1805HubButton(string text, EventHandler click, bool primary)
        {
            var b = MakeButton(text, click, primary);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(8);
            b.MinimumSize = new Size(250, 62);
            b.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            return b;
        }

        private void ShowW1805NominationsHub()
        {
            // Each tuple pairs a button caption with the handler that opens that function.
            ShowW1805Hub("2.0 Mitglieder, Starts und Meldungen", new[]
            {
                Tuple.Create<string, EventHandler>("2.1 Mitglieder und gemeldete Starts", (a,b)=>ShowMembersAndStarts()),
                Tuple.Create<string, EventHandler>("2.2 Digitaler W-zu-W-Starterlistenaustausch", (a,b)=>ShowW1800StarterExchange()),
                Tuple.Create<string, EventHandler>("2.3 Excel-Meldevorlage erstellen", (a,b)=>CreateExcelRegistrationTemplate()),
                Tuple.Create<string, EventHandler>("2.4 Excel-Meldung importieren", (a,b)=>ImportExcelRegistration())
            });
        }

        private void ShowW1805AnalysisHub()
        {
            ShowW1805Hub("3.0 Ergebnisse und Auswertungen", new[]
            {
                Tuple.Create<string, EventHandler>("3.1 Ergebniserfassung - W-03", (a,b)=>ShowW1805EntrySection()),
                Tuple.Create<string, EventHandler>("3.2 Teilnehmer und Ergebnisse kontrollieren - W-04", (a,b)=>ShowW1805ControlSection()),
                Tuple.Create<string, EventHandler>("3.3 Vorläufige Rangliste - W-05", (a,b)=>ShowW1805RankingSection()),
                Tuple.Create<string, EventHandler>("3.4 Leistungszentrum und Mitgliedervergleich", (a,b)=>ShowW1800PerformanceCenter()),
                Tuple.Create<string, EventHandler>("Leistungsentwicklung", (a,b)=>ShowW1101PersonalDevelopment()),
                Tuple.Create<string, EventHandler>("Wettkämpfe außerhalb", (a,b)=>ShowW1101ExternalCompetitions())
            });
        }

        private void ShowW1805OutputHub()
        {
            ShowW1805Hub("7.0 Druck, PDF und CSV", new[]
            {
                Tuple.Create<string, EventHandler>("7.1 Rangliste drucken oder als PDF ausgeben", (a,b)=>PrintRanking()),
                Tuple.Create<string, EventHandler>("7.2 Daten als CSV exportieren", (a,b)=>ExportCsv())
            });
        }
    }
}
