/*
 * Backs up the stored application data and restores it from a chosen file. The backup path reads
 * the authoritative stored state, writes a verified snapshot under the data directory's
 * Sicherungen folder, copies it to the user's target and records the run in the operation history.
 * The restore path validates the chosen file, asks for confirmation and takes an exclusive
 * maintenance lock before it reads anything stored. It then saves an emergency copy of the old
 * state, writes the loaded data with the known generation and resets the form's in-memory state to
 * the saved result. The lock must end in either CompleteExclusiveMaintenance or
 * CancelExclusiveMaintenance.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Second stored data file next to dataFile. Restore copies it raw to Datenrettung when the
        /// previous state cannot be loaded as a whole.
        /// </summary>
        private readonly string sharedDataFile;
        /// <summary>
        /// Cleared after a successful restore, because the restored data replace whatever failed to
        /// load.
        /// </summary>
        private string dataLoadFailure;
        private string currentStatusText;

        /// <summary>
        /// 6.3: The saved authoritative state is written as a verified merged snapshot under
        /// Sicherungen and copied from there to the freely chosen target, which gets its own
        /// checksum file. Read-only mode may still back up.
        /// </summary>
        private void BackupData()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = W500Localization.T("6.3 Sicherung erstellen – Ziel frei wählen");
                dialog.Filter = "W-Datensicherung (*.xml)|*.xml";
                // Starts in the configured backup folder if it exists. A null data or Settings
                // object gives "", so the dialog falls back to dataDirectory.
                dialog.InitialDirectory = ExistingFolderOr(data == null || data.Settings == null ? "" : data.Settings.BackupFolder, dataDirectory);
                // The default name carries a timestamp to the second, so backups in different
                // seconds get different names; OverwritePrompt covers a clash.
                dialog.FileName = "W-Sicherung-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".xml";
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Builds the backup from the freshly loaded stored state, not from the form's
                    // data field, so unsaved edits in the form are not part of it.
                    string snapshot = W6100DataSafety.CreateVerifiedMergedSnapshot(W6100MultiUser.LoadAuthoritativeData(), Path.Combine(dataDirectory, "Sicherungen"), "W-Sicherung");
                    // The returned SHA-256 is shown to the user so the copy can be checked against
                    // its checksum file.
                    string hash = CreateVerifiedBackupCopy(snapshot, dialog.FileName);
                    string historyWarning;
                    // A failed history entry does not fail the backup. It only adds the warning
                    // text to the message and switches the icon from Information to Warning.
                    bool historySaved = W6400OperationStore.RecordBackup(dataDirectory, false, dialog.FileName, out historyWarning);
                    UpdateStatus("Sicherung erstellt: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                    W500Localization.ShowMessage(this, "Sicherung wurde erstellt und geprüft.\r\n\r\n" + dialog.FileName + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(historySaved, historyWarning), "Sicherung erstellen", MessageBoxButtons.OK, historySaved ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    // Any exception from the snapshot, the copy or the history step ends here, and
                    // the status line is left unchanged.
                    W500Localization.ShowMessage(this, "Die Datensicherung konnte nicht erstellt werden." + "\n\n" + ex.Message, "Sicherung erstellen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// 6.4: The chosen file is checked completely before anything changes. A damaged or
        /// foreign file is refused and the data stay as they were. Before the replacement the
        /// previous state goes to Datenrettung: as a verified snapshot, or, when it cannot be read,
        /// as raw copies of both data files.
        /// </summary>
        private void RestoreData()
        {
            // Restoring is refused in read-only mode, although BackupData still runs there.
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            string path;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.T("6.4 Sicherung prüfen und einlesen");
                dialog.Filter = "W-Datensicherung (*.xml)|*.xml";
                // Folder fallback chain: the configured backup folder, then AutoSicherungen, then
                // dataDirectory.
                dialog.InitialDirectory = ExistingFolderOr(data == null || data.Settings == null ? "" : data.Settings.BackupFolder, ExistingFolderOr(Path.Combine(dataDirectory, "AutoSicherungen"), dataDirectory));
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
            }
            AppData loaded;
            string error;
            // The file is parsed before the confirmation and before the lock. An unreadable file
            // therefore never touches the stored data.
            if (!TryLoadAppData(path, out loaded, out error))
            {
                W500Localization.ShowMessage(this, "Die ausgewählte Sicherung ist nicht lesbar und wurde nicht übernommen.\n\n" + error, "Ungültige Sicherung", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The default button is No (Button2), so pressing Enter does not replace the data.
            if (W500Localization.ShowMessage(this, "Willst du die vorhandenen Daten wirklich vollständig durch diese Sicherung ersetzen?\n\nAlle derzeitigen Wettkämpfe, Teilnehmer, Ergebnisse, Schützen, Mitgliedschaften, Organisationen, Disziplinen und Einstellungen werden auf den Stand der Sicherungsdatei zurückgesetzt.\n\nDer vorherige Stand ist danach nur noch über die automatisch erzeugte Notfallsicherung wiederherstellbar.", "Vorhandenen Datenbestand wirklich ersetzen?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            string lockMessage;
            // Without the exclusive lock nothing has changed yet, so the method only reports the
            // reason and returns.
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("Sicherung einlesen", out lockMessage))
            {
                W500Localization.ShowMessage(this, lockMessage, "Wiederherstellung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Becomes true once CompleteExclusiveMaintenance has run. The finally block cancels
            // the maintenance in every other case, including exceptions before the save.
            bool completed = false;
            try
            {
                // Holds the known generation in case the load below fails. A successful load
                // overwrites it with the generation that was read, and the save uses that value.
                long generation = W6100MultiUser.KnownGeneration;
                AppData previous = null;
                // A load failure is tolerated only when writes are already blocked, meaning the
                // current data could not be loaded before. Then previous stays null and the raw
                // files are archived instead. Otherwise the exception aborts the restore.
                try { previous = W6100MultiUser.LoadAuthoritativeData(out generation); }
                catch { if (!dataWriteBlocked) throw; }
                // Holds the emergency snapshot path, or the two archive results separated by a
                // newline. It is shown to the user at the end.
                string emergency = previous != null
                    ? W6100DataSafety.CreateVerifiedMergedSnapshot(previous, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-WIEDERHERSTELLUNG")
                    : ArchiveFile(dataFile, "NOTFALL-VOR-WIEDERHERSTELLUNG-WETTKAEMPFE") + "\n" + ArchiveFile(sharedDataFile, "NOTFALL-VOR-WIEDERHERSTELLUNG-STAMMDATEN");
                AppData saved = W6100MultiUser.SaveAuthoritativeData(loaded, generation);
                W6100MultiUser.CompleteExclusiveMaintenance(saved);
                completed = true;
                // The form adopts the saved object and normalises it. It then clears the blocking
                // flags, the current competition and the selection, and syncs its generation with
                // the multi-user layer before it rebuilds the UI.
                data = saved;
                NormalizeLoadedData(data);
                dataWriteBlocked = false;
                dataLoadFailure = "";
                current = null;
                selectedParticipantId = null;
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                hasUnsavedChanges = false;
                RefreshHistory();
                RefreshClubCombos();
                NewCompetition(false);
                UpdateStatus("Sicherung eingelesen: " + Path.GetFileName(path));
                W500Localization.ShowMessage(this, "Die Sicherung wurde eingelesen.\n\nNotfallsicherung der vorherigen Datenbank:\n" + emergency, "Wiederherstellung abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(this, "Die Wiederherstellung wurde abgebrochen. Die ausgewählte Datei wurde nicht als gültiger Arbeitsstand übernommen.\n\n" + ex.Message, "Wiederherstellung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!completed)
                    W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// A blank or non-existent folder yields the fallback, which itself is not checked.
        /// </summary>
        private static string ExistingFolderOr(string folder, string fallback)
        {
            return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? folder : fallback;
        }
    }
}
