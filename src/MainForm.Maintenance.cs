/*
 * Maintenance actions for the main form: deleting only the tagged K2 demo records, wiping the
 * whole data set, finding newer update files in a local folder, polling a shared data store,
 * handling close, and routing dashboard targets to their sections. Both destructive actions follow
 * the same order: confirm, take the exclusive maintenance lock, load the authoritative data with
 * its generation, write an emergency snapshot, save against that generation, complete maintenance,
 * then swap the in-memory `data`. A `completed` flag and a `finally` block cancel the lock
 * whenever that sequence stops early. The sync timer and these actions share `data`, `current`,
 * `selectedParticipantId`, `hasUnsavedChanges`, `w6100LoadedGeneration` and `dataWriteBlocked`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Deletes the demo-group records from the stored data set under the exclusive maintenance
        /// lock, then reattaches the open competition and refreshes the history and club lists.
        /// </summary>
        private void DeleteK2DemoData()
        {
            // In read-only mode no write is attempted; the expiry notice explains why instead.
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            // This check uses the in-memory data, so when nothing is found no lock is taken and no
            // snapshot is written.
            if (!W1713DemoData.Exists(data))
            {
                W500Localization.ShowMessage("Es sind keine K2-Demodaten vorhanden.", "K2-Demodaten", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // The default button is No (Button2), and any answer except Yes returns before the
            // lock is requested.
            if (W500Localization.ShowMessage("Ausschließlich Datensätze mit der festen Demo-Kennzeichnung werden gelöscht. Echte Vereine, Schützen, Wettkämpfe und Ergebnisse bleiben unverändert.\r\n\r\nK2-Demodaten jetzt löschen?", "Nur K2-Demodaten löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            string lockMessage;
            // When the lock cannot be taken, the returned message is shown and nothing has been
            // changed.
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("K2-Demodaten löschen", out lockMessage))
            {
                W500Localization.ShowMessage(lockMessage, "Demodaten gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // This is set to true only after CompleteExclusiveMaintenance succeeds; the finally
            // block reads it to cancel the lock on every earlier exception.
            bool completed = false;
            try
            {
                // These values are captured before `data` is replaced. They record whether the
                // open competition belongs to the fixed demo group (compared case-insensitively),
                // its Id, the object itself, and whether it had unsaved edits.
                bool currentIsDemo = current != null && current.IsDemo && string.Equals(current.DemoGroupId, "W-DEMO-K2-4X6-V1", StringComparison.OrdinalIgnoreCase);
                string currentId = current == null ? "" : current.Id;
                CompetitionRecord previous = current;
                bool hadUnsavedChanges = hasUnsavedChanges;
                long generation;
                // The removal works on a fresh load from the store rather than on the in-memory
                // `data`. The returned generation is passed to the save below.
                AppData loaded = W6100MultiUser.LoadAuthoritativeData(out generation);
                // The snapshot is written to the Datenrettung folder before anything changes. If
                // it throws, the catch reports the error, the finally cancels the lock, and
                // nothing is saved.
                W6100DataSafety.CreateVerifiedMergedSnapshot(loaded, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMODATEN-LOESCHUNG");
                // The records are removed from a clone, so `loaded` keeps the state that was
                // snapshotted.
                AppData working = W6100MultiUser.CloneForTransaction(loaded);
                W1713DemoDataResult result = W1713DemoData.Remove(working);
                // The save uses the generation read at load time, and the object it returns
                // becomes the new in-memory data.
                AppData saved = W6100MultiUser.SaveAuthoritativeData(working, generation);
                W6100MultiUser.CompleteExclusiveMaintenance(saved);
                // From here on, an exception in the UI refresh below is still reported, but the
                // lock is no longer cancelled because maintenance is already complete.
                completed = true;
                data = saved;
                NormalizeLoadedData(data);
                // The generation just written is stored so the sync timer's TryGetNewerData
                // compares against this saved state.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                // The open demo competition no longer exists in the store, so it and its unsaved
                // edits are dropped and an empty competition is started.
                if (currentIsDemo)
                {
                    current = null;
                    selectedParticipantId = null;
                    hasUnsavedChanges = false;
                    NewCompetition(false);
                }
                else
                {
                    // Otherwise the competition is looked up by Id in the saved data. If it is not
                    // found, or had no Id, the previous object is kept even though it is not part
                    // of `data.Competitions`.
                    current = string.IsNullOrWhiteSpace(currentId)
                        ? previous
                        : (data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId) ?? previous);
                    // The unsaved flag survives only when the previous object is kept. For
                    // example, if competition "A" had unsaved edits and "A" is found in the saved
                    // data, `current` becomes the reloaded object, ReferenceEquals is false, and
                    // the flag is cleared because those edits are not in that object.
                    hasUnsavedChanges = hadUnsavedChanges && ReferenceEquals(current, previous);
                }
                RefreshHistory(current == null ? "" : current.Id);
                RefreshClubCombos();
                // The counts shown here come from the removal result, not from a recount of the
                // data.
                W500Localization.ShowMessage("Die K2-Demodaten wurden getrennt gelöscht.\r\n\r\nVereine: " + result.Clubs + "\r\nSchützen: " + result.Members + "\r\nK2-Wettkämpfe: " + result.Competitions + "\r\nStartmeldungen: " + result.Starts + "\r\n\r\nEchte Daten wurden nicht verändert.", "K2-Demodaten gelöscht", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die K2-Demodaten konnten nicht gelöscht werden.\r\n\r\n" + ex.Message, "Demodatenfehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                // This cancels the lock on any path that did not reach completion, including the
                // catch above.
                if (!completed)
                    W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// Opens the uninstall script from the product root through the shell. Nothing is launched
        /// if the file is missing or the user does not answer Yes; launch errors are shown in a
        /// message.
        /// </summary>
        private void StartUninstall()
        {
            try
            {
                string uninstaller = Path.Combine(W1703DataSeparation.ProductRoot, "W-Entfernen.cmd");
                if (!File.Exists(uninstaller))
                {
                    W500Localization.ShowMessage("Die Deinstallationsdatei wurde nicht gefunden.\n\n" + uninstaller, "W deinstallieren", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                if (W500Localization.ShowMessage("Vor der Deinstallation empfiehlt sich eine aktuelle Datensicherung.\n\nDer Deinstaller entfernt ausschließlich diese Programminstallation. Der gemeinsam verwendete Datenordner und alle darin gespeicherten Daten bleiben vollständig erhalten.\n\nDeinstallation jetzt öffnen?", "W deinstallieren", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                // UseShellExecute lets the shell run the .cmd file. The working directory is the
                // application base directory, not the product root.
                Process.Start(new ProcessStartInfo(uninstaller) { UseShellExecute = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die Deinstallation konnte nicht gestartet werden.\n\n" + ex.Message, "W deinstallieren", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Replaces the whole stored data set with a new, empty AppData, after a deletion-safety
        /// confirmation and an emergency snapshot of the stored state.
        /// </summary>
        private void ResetAllData()
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            // These counts describe the in-memory data shown in the confirmation. The stored state
            // loaded later under the lock may differ.
            string summary = "Wettkämpfe: " + data.Competitions.Count + ", Schützen: " + data.Members.Count + ", Starts: " + data.StartRegistrations.Count + ", Organisationen: " + data.Organizations.Count + ", Mitgliedschaften: " + data.Memberships.Count + ", freie Disziplinen: " + data.CustomDisciplines.Count;
            if (!W343DeletionSafety.Confirm(this, "Gesamten Datenbestand endgültig löschen", "Alle Daten dieser W-Installation", summary))
                return;
            string lockMessage;
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("Komplettreset", out lockMessage))
            {
                W500Localization.ShowMessage(lockMessage, "Zurücksetzen gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            bool completed = false;
            try
            {
                long generation;
                // The snapshot is taken from the authoritative load, and that load's generation
                // guards the save. The returned path is shown at the end; a blank path is reported
                // as "nicht erforderlich".
                string snapshot = W6100DataSafety.CreateVerifiedMergedSnapshot(W6100MultiUser.LoadAuthoritativeData(out generation), Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-KOMPLETTRESET");
                var fresh = new AppData();
                fresh.Settings.K2DemoDataProvisioned = true;
                // The fresh set is normalized before saving, and the object returned by the save
                // is normalized again below.
                NormalizeLoadedData(fresh);
                AppData saved = W6100MultiUser.SaveAuthoritativeData(fresh, generation);
                W6100MultiUser.CompleteExclusiveMaintenance(saved);
                completed = true;
                data = saved;
                NormalizeLoadedData(data);
                // The open competition and selection are dropped, because none of the old records
                // exist after the reset.
                current = null;
                selectedParticipantId = null;
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                hasUnsavedChanges = false;
                RefreshHistory();
                NewCompetition();
                LoadCurrentToControls();
                W500Localization.ShowMessage("Der gesamte Datenbestand wurde zurückgesetzt.\n\nAutomatische Notfallsicherung des vorherigen Standes:\n" + (string.IsNullOrWhiteSpace(snapshot) ? "nicht erforderlich" : snapshot), "Datenbestand zurückgesetzt", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Der Datenbestand konnte nicht zurückgesetzt werden.\n\n" + ex.Message, "Zurücksetzen fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                if (!completed)
                    W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// This is a thin entry point that goes straight to the mobile import.
        /// </summary>
        private void ShowMobileImportPreparation()
        {
            ImportMobileSmx();
        }

        /// <summary>
        /// Replaces undefined Build and Revision components (-1) with 0. For example, 3.2 becomes
        /// 3.2.0.0. Without this, Version.CompareTo treats 3.2 as lower than 3.2.0.0.
        /// </summary>
        private static Version NormalizeLocalUpdateVersion(Version value)
        {
            if (value == null) return null;
            int build = value.Build < 0 ? 0 : value.Build;
            int revision = value.Revision < 0 ? 0 : value.Revision;
            return new Version(value.Major, value.Minor, build, revision);
        }

        private static Version MapVisibleUpdateToInternal(Version visibleVersion, Version currentInternalVersion)
        {
            if (visibleVersion == null || currentInternalVersion == null) return null;
            int build = visibleVersion.Build < 0 ? 0 : visibleVersion.Build;
            int revision = visibleVersion.Revision < 0 ? 0 : visibleVersion.Revision;
            return new Version(currentInternalVersion.Major, visibleVersion.Minor, build, revision);
        }

        /// <summary>
        /// Derives an internal update version from a file name. It first tries a version tagged
        /// with INTERN, BUILD or UPDATE, then falls back to a W-tagged visible version. It returns
        /// false and null when neither yields a version whose major matches.
        /// </summary>
        private static bool TryParseLocalUpdateVersionName(string fileName, Version currentInternalVersion, out Version normalizedVersion)
        {
            normalizedVersion = null;
            if (string.IsNullOrWhiteSpace(fileName) || currentInternalVersion == null)
                return false;
            Version visible;
            // The visible version is parsed from VersionText with an optional "W-" prefix
            // stripped. If that fails, no file name is accepted.
            if (!Version.TryParse(VersionText.StartsWith("W-", StringComparison.OrdinalIgnoreCase) ? VersionText.Substring(2) : VersionText, out visible))
                return false;
            // Matches a keyword, an optional '-', '_' or space, then three or four dotted numbers,
            // ignoring case. For example, "Setup_BUILD-7.5.1.exe" yields "7.5.1".
            Match internalMatch = Regex.Match(fileName, "(?:INTERN|BUILD|UPDATE)[-_ ]?(\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase);
            Version parsed;
            if (internalMatch.Success && Version.TryParse(internalMatch.Groups[1].Value, out parsed))
            {
                // A major number equal to the installed internal major is taken as an internal
                // version and only padded with zeros.
                if (parsed.Major == currentInternalVersion.Major)
                {
                    normalizedVersion = NormalizeLocalUpdateVersion(parsed);
                    return true;
                }
                // A major number equal to the visible major is read as visible numbering and
                // mapped onto the internal major. Any other major falls through to the W pattern
                // below.
                if (parsed.Major == visible.Major)
                {
                    normalizedVersion = MapVisibleUpdateToInternal(parsed, currentInternalVersion);
                    return true;
                }
            }
            // The W must be at the start of the name or follow a character outside A-Z and 0-9.
            // For example, "Paket W-11.4.2.exe" yields "11.4.2", which is accepted only if 11
            // equals the visible major.
            Match visibleMatch = Regex.Match(fileName, "(?:^|[^A-Z0-9])W[-_ ]?(\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase);
            if (!visibleMatch.Success || !Version.TryParse(visibleMatch.Groups[1].Value, out parsed) || parsed.Major != visible.Major)
                return false;
            normalizedVersion = MapVisibleUpdateToInternal(parsed, currentInternalVersion);
            return normalizedVersion != null;
        }

        /// <summary>
        /// Looks in the local update folder for .zip or .exe files newer than the installed
        /// internal version. It offers to open the folder, or to back up and then select the newest
        /// file in Explorer; it never installs anything itself.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                // The default folder is Updates\verein-<club id> under the data directory. A
                // non-blank Settings.UpdateFolder takes its place.
                string defaultFolder = Path.Combine(dataDirectory, "Updates", "verein-" + SoftwareClubId);
                string folder = data.Settings == null || string.IsNullOrWhiteSpace(data.Settings.UpdateFolder) ? defaultFolder : data.Settings.UpdateFolder;
                // The folder is created so that a missing folder leads to the "none found" dialog
                // and can still be opened.
                Directory.CreateDirectory(folder);
                Version installed;
                // An unparsable installed version throws into the catch below, so no comparison is
                // attempted.
                if (!Version.TryParse(InternalUpdateVersion, out installed))
                    throw new InvalidDataException("Der interne Updatestand konnte nicht ausgelesen werden: " + InternalUpdateVersion);
                // Only the top level of the folder is searched, and only .zip and .exe files are
                // kept.
                List<string> files = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly)
                    .Where(path =>
                    {
                        string ext = Path.GetExtension(path);
                        return ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase);
                    })
                    .ToList();
                var candidates = new List<Tuple<Version, string>>();
                foreach (string file in files)
                {
                    string name = Path.GetFileName(file);
                    Version version = null;
                    // For .zip files the version is read from the package itself; for .exe files
                    // it is taken from the file name.
                    bool found = Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase)
                        ? TryReadW1101PackageVersion(file, out version)
                        : TryParseLocalUpdateVersionName(name, installed, out version);
                    // If an .exe name gives no version, the file's version resource is tried
                    // instead. A missing or unparsable FileVersion leaves the file skipped.
                    if (!found && Path.GetExtension(file).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                        found = Version.TryParse(FileVersionInfo.GetVersionInfo(file).FileVersion, out version);
                    // Only versions strictly greater than the installed one become candidates.
                    if (found && version.CompareTo(installed) > 0)
                        candidates.Add(Tuple.Create(version, file));
                }
                if (candidates.Count == 0)
                {
                    if (W500Localization.ShowMessage("Im lokalen Updateordner wurde kein neuerer interner Updatestand gefunden.\n\nSichtbare Version: " + VersionText + "\nInterner Updatestand: " + installed + "\nUpdateordner:\n" + folder + "\n\nUpdateordner jetzt öffnen?", "Keine neuere Version gefunden", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                        Process.Start("explorer.exe", "\"" + folder + "\"");
                    return;
                }
                // The highest version wins. Because OrderByDescending is stable, a tie goes to the
                // file listed first by GetFiles.
                Tuple<Version, string> newest = candidates.OrderByDescending(x => x.Item1).First();
                if (W500Localization.ShowMessage("Ein neuerer interner Updatestand wurde gefunden:\n\nInterner Stand " + newest.Item1 + "\n" + newest.Item2 + "\n\nVor einer Installation zuerst eine Datensicherung erstellen und anschließend den Updateordner öffnen?", "Update gefunden", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    // The backup runs before Explorer opens with the newest file selected.
                    BackupData();
                    Process.Start("explorer.exe", "/select,\"" + newest.Item2 + "\"");
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die lokale Updateprüfung konnte nicht ausgeführt werden.\n\n" + ex.Message, "Updateprüfung", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void ShowDevelopmentInfo()
        {
            W500Localization.ShowMessage(
                W500Localization.ProgramText("Schießsport-Manager Wettkampf\n\n") + VersionText +
                W500Localization.ProgramText("\nInterne Build-ID: ") + InternalUpdateVersion + "\n\n" +
                W500Localization.ProgramText(EditionText) + ".\n\n" +
                W500Localization.ProgramText("W-11 lädt Handbücher, Flyer und weitere PDFs extern aus dem Sprachordner der gewählten Programmsprache.") + "\n\n" +
                W500Localization.ProgramText("Rückmeldungen und Verbesserungsvorschläge:") +
                "\nMusterfirma | musterfirma.example\nkontakt@musterfirma.example\n+49 000 0000000\n\n" +
                W500Localization.ProgramText(CopyrightText),
                W500Localization.ProgramText("Info") + " - " + VersionText,
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// The clock-rollback sentence is added before the expiry text only when the license state
        /// reports a rollback.
        /// </summary>
        private void ShowExpiredNotice()
        {
            W500Localization.ShowMessage((licenseState != null && licenseState.ClockRollbackDetected ? "Die Systemzeit wurde gegenüber dem letzten Start zurückgestellt.\n\n" : "") + "Die freigeschaltete Bearbeitungszeit ist abgelaufen.\n\nAlle vorhandenen Daten bleiben vollständig erhalten und können weiterhin angesehen, gedruckt, als CSV exportiert und gesichert werden.\n\nDurch ein Upgrade auf die Vollversion wird die Bearbeitung wieder freigeschaltet. Die vorhandene Datenbank wird dabei unverändert übernommen.\n\nKontakt: Musterfirma\nkontakt@musterfirma.example oder alternativ per WhatsApp", "Bearbeitungszeit abgelaufen – Daten bleiben erhalten", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void UpdateStatus(string text)
        {
            // The text is stored before the null check, so a call made before the label exists
            // still records it.
            currentStatusText = string.IsNullOrWhiteSpace(text) ? CopyrightText : text;
            if (lblStatus == null) return;
            lblStatus.Text = dataWriteBlocked
                ? VersionText + " · " + W500Localization.ProgramText("SCHREIBSPERRE") + " – " + W500Localization.ProgramText(currentStatusText)
                : VersionText + " · " + W500Localization.ProgramText(currentStatusText);
            W500Localization.SetToolTip(fieldToolTip, lblStatus, W500Localization.ProgramText(currentStatusText) + " · " + W500Localization.T("Daten") + ": " + dataFile);
            // While writes are blocked and a load failure is known, the failure tooltip replaces
            // the normal one set above.
            if (dataWriteBlocked && !string.IsNullOrWhiteSpace(dataLoadFailure))
                W500Localization.SetToolTip(fieldToolTip, lblStatus, "SCHREIBSPERRE: " + dataLoadFailure);
        }

        /// <summary>
        /// Starts a 2.5-second timer that re-evaluates the license and pulls newer shared data into
        /// the form. A second call does nothing while the timer exists.
        /// </summary>
        private void StartW6100Synchronization()
        {
            if (w6100SyncTimer != null) return;
            w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
            // A WinForms timer ticks on the UI thread, so the handler can change controls and form
            // fields directly.
            w6100SyncTimer = new System.Windows.Forms.Timer { Interval = 2500 };
            w6100SyncTimer.Tick += (sender, args) =>
            {
                bool wasPaused = w1101InputsPaused;
                bool healthy = W6100MultiUser.ClientConnectionHealthy;
                // The license is re-evaluated when the client connection has just become healthy,
                // or when a minute has passed since the last evaluation. The && is evaluated
                // before the ||.
                if (healthy && !w1101LastClientHealthy || DateTime.UtcNow - w1101LastLicenseEvaluation >= TimeSpan.FromMinutes(1))
                {
                    EvaluateLicense();
                    w1101LastLicenseEvaluation = DateTime.UtcNow;
                }
                w1101LastClientHealthy = healthy;
                UpdateW1101InputPause();
                // The license state is reapplied to the UI only when the input pause actually
                // changed on this tick.
                if (wasPaused != w1101InputsPaused)
                    ApplyLicenseStateToUi();
                ApplyNetworkRoleToUi();
                // No data is pulled when the workstation is neither client nor server, is
                // read-only, or holds unsaved changes or a participant draft. Incoming data
                // therefore never overwrites local edits.
                if (!W6100MultiUser.IsClient && !W6100MultiUser.IsServer || readOnlyMode || hasUnsavedChanges || W1805HasParticipantDraft())
                    return;
                AppData newer;
                // After a failed load the write block stays set, so every tick tries a full
                // reload. Any exception is swallowed, and the next tick tries again.
                if (dataWriteBlocked)
                {
                    try
                    {
                        newer = W6100MultiUser.LoadAuthoritativeData();
                    }
                    catch
                    {
                        return;
                    }
                }
                else if (!W6100MultiUser.TryGetNewerData(w6100LoadedGeneration, out newer) || newer == null)
                {
                    return;
                }
                // The competition and participant Ids are captured before `data` is swapped, so
                // the selection can be restored by Id afterwards.
                string competitionId = current == null ? "" : current.Id;
                string participantId = selectedParticipantId ?? "";
                NormalizeLoadedData(newer);
                data = newer;
                // A successful load lifts the write block and clears its failure text.
                dataWriteBlocked = false;
                dataLoadFailure = "";
                // Unlike the demo deletion, a competition that is missing from the new data is not
                // kept; `current` becomes null.
                current = string.IsNullOrWhiteSpace(competitionId) ? null : data.Competitions.FirstOrDefault(x => x != null && x.Id == competitionId);
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                RefreshHistory(competitionId);
                RefreshParticipantViews();
                // The participant's fields are reloaded only if that participant still exists in
                // the reattached competition.
                if (current != null && !string.IsNullOrWhiteSpace(participantId))
                {
                    ParticipantResult participant = current.Participants.FirstOrDefault(x => x != null && x.Id == participantId);
                    if (participant != null)
                        W1805LoadParticipantToFields(participant);
                }
                UpdateStatus("Aktuellen Datenstand vom Server übernommen");
                ApplyNetworkRoleToUi();
            };
            w6100SyncTimer.Start();
        }

        /// <summary>
        /// Decides whether closing hides the form, is cancelled, or goes ahead after saving a
        /// draft. When it goes ahead, the sync timer is stopped and the participant lock is
        /// released.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // For back navigation the form is only hidden and the instance kept. The base method
            // still runs, so FormClosing handlers see Cancel set to true.
            if (dashboardBackNavigationRequested)
            {
                dashboardBackNavigationRequested = false;
                e.Cancel = true;
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Hide();
                base.OnFormClosing(e);
                return;
            }
            // A reusable dashboard instance is hidden only when the user closes it. Other close
            // reasons fall through to a real close.
            if (dashboardReusableInstance && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Hide();
                base.OnFormClosing(e);
                return;
            }
            // The participant draft is confirmed before the unsaved-changes question; a refusal
            // cancels the close.
            if (!readOnlyMode && !W1805ConfirmParticipantDraft("Programm beenden"))
            {
                e.Cancel = true;
                return;
            }
            // Yes saves a draft silently, No closes without saving, and Cancel or a failed save
            // keeps the form open.
            if (!readOnlyMode && hasUnsavedChanges)
            {
                var answer = W500Localization.ShowMessage("Ungespeicherte Änderungen vor dem Beenden als Entwurf sichern?", "Programm beenden", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == System.Windows.Forms.DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (answer == System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        PersistCurrentSilently();
                    }
                    catch (Exception ex)
                    {
                        W500Localization.ShowMessage("Speichern fehlgeschlagen:\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        e.Cancel = true;
                        return;
                    }
                }
            }
            // Cleanup runs only when the close goes ahead. The timer is disposed and nulled so it
            // cannot tick on a closed form, and the open participant's lock is released.
            if (!e.Cancel)
            {
                if (w6100SyncTimer != null)
                {
                    w6100SyncTimer.Stop();
                    w6100SyncTimer.Dispose();
                    w6100SyncTimer = null;
                }
                if (current != null && !string.IsNullOrWhiteSpace(selectedParticipantId))
                    W6100MultiUser.ReleaseParticipantLock(current.Id, selectedParticipantId);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Routes a dashboard target name, compared case-insensitively, to the matching section. A
        /// blank name, "main", or an unknown name does nothing.
        /// </summary>
        public void OpenDashboardTarget(string target)
        {
            if (string.IsNullOrWhiteSpace(target) || target.Equals("main", StringComparison.OrdinalIgnoreCase))
                return;
            // In client mode only the analysis, entry, control, output, ui-settings, license and
            // help targets are allowed. Any other target shows a notice instead.
            if (W6100MultiUser.ClientModeSelected
                && !target.Equals("analysis", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("entry", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("control", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("output", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("ui-settings", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("license", StringComparison.OrdinalIgnoreCase)
                && !target.Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                W500Localization.ShowMessage("Dieser Ergebnis-Arbeitsplatz darf vorhandene Ergebnisse erfassen, kontrollieren und ausgeben. Der gewählte Bereich bleibt dem Server-Arbeitsplatz vorbehalten.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // An exception thrown while opening a section is reported with the program version as
            // the caption.
            try
            {
                if (target.Equals("members", StringComparison.OrdinalIgnoreCase))
                    ShowMembersAndStarts();
                else if (target.Equals("nominations", StringComparison.OrdinalIgnoreCase))
                    ShowW1805NominationsHub();
                else if (target.Equals("entry", StringComparison.OrdinalIgnoreCase))
                    ShowW1805EntrySection();
                else if (target.Equals("control", StringComparison.OrdinalIgnoreCase))
                    ShowW1805ControlSection();
                else if (target.Equals("analysis", StringComparison.OrdinalIgnoreCase))
                    ShowW1805AnalysisHub();
                else if (target.Equals("output", StringComparison.OrdinalIgnoreCase))
                    ShowW1805OutputHub();
                else if (target.Equals("finish", StringComparison.OrdinalIgnoreCase))
                    ShowW1805CompletionHub();
                else if (target.Equals("mobile", StringComparison.OrdinalIgnoreCase))
                    ShowW1805MobileHub();
                else if (target.Equals("external", StringComparison.OrdinalIgnoreCase))
                    ShowW1101ExternalCompetitions();
                else if (target.Equals("development", StringComparison.OrdinalIgnoreCase))
                    ShowW1101PersonalDevelopment();
                else if (target.Equals("ui-settings", StringComparison.OrdinalIgnoreCase))
                    W1101UiSettings.Show(this);
                else if (target.Equals("license", StringComparison.OrdinalIgnoreCase))
                    ShowW1101LicenseCenter();
                else if (target.Equals("catalog", StringComparison.OrdinalIgnoreCase))
                    ShowW1805CatalogCenter();
                else if (target.Equals("catalog-custom", StringComparison.OrdinalIgnoreCase))
                    ShowCustomDisciplines();
                else if (target.Equals("catalog-exchange", StringComparison.OrdinalIgnoreCase))
                    ShowW6400DisciplineExchange();
                else if (target.Equals("catalog-import", StringComparison.OrdinalIgnoreCase))
                    ImportW1800CatalogContribution();
                else if (target.Equals("communications", StringComparison.OrdinalIgnoreCase))
                    ShowW2007InvitationCenter();
                else if (target.Equals("certificates", StringComparison.OrdinalIgnoreCase))
                    ShowCertificateCreator();
                else if (target.Equals("administration", StringComparison.OrdinalIgnoreCase))
                    ShowW1805AdministrationHub();
                else if (target.Equals("help", StringComparison.OrdinalIgnoreCase))
                    ShowHelpCenter();
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Der gewählte Bereich konnte nicht geöffnet werden.\n\n" + ex.Message, VersionText, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Shows a modal dialog with two actions, creating an Excel registration template and
        /// importing an Excel registration. The dialog stays open after each action until Schließen
        /// is clicked.
        /// </summary>
        private void ShowExcelRegistrationHub()
        {
            // The using block disposes the dialog and its controls after the modal call returns.
            using (var form = new Form())
            {
                form.Text = W500Localization.ProgramText("Excel-Meldungen – " + VersionText);
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(660, 250);

                // The three rows are a 70-pixel title, a button row that fills the remaining
                // space, and a 52-pixel close row. The two columns split the width equally.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(18) };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));

                var title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Text = "Excel-Teilnehmermeldungen für Gastvereine" };
                layout.Controls.Add(title, 0, 0);
                layout.SetColumnSpan(title, 2);

                Button templateButton = MakeButton("Excel-Meldevorlage erstellen", null, true);
                Button importButton = MakeButton("Excel-Datei importieren", null, false);
                templateButton.Dock = DockStyle.Fill;
                importButton.Dock = DockStyle.Fill;
                templateButton.Margin = new Padding(8);
                importButton.Margin = new Padding(8);
                templateButton.Click += (s, e) => CreateExcelRegistrationTemplate();
                importButton.Click += (s, e) => ImportExcelRegistration();
                layout.Controls.Add(templateButton, 0, 1);
                layout.Controls.Add(importButton, 1, 1);

                Button closeButton = MakeButton("Schließen", null, false);
                closeButton.Dock = DockStyle.Fill;
                closeButton.Margin = new Padding(8, 4, 8, 4);
                closeButton.Click += (s, e) => form.Close();
                layout.Controls.Add(closeButton, 0, 2);
                layout.SetColumnSpan(closeButton, 2);

                form.Controls.Add(layout);
                // The theme is applied before the dialog is shown modally over this form.
                W400ThemeManager.ApplyNow(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
