/*
 * LoadSnapshot returns the authoritative data only when its fingerprint equals the editor's and
 * the caller's local check passes, while Commit performs the locked write and returns a
 * W2510ClubCommitResult with two clones of the candidate, the backup path, generation, warnings
 * and a WriteBlocked flag. Failures before the save rethrow unchanged, an unconfirmed save becomes
 * W2510ClubCommitException, and failures after acceptance fold into the result.
 * W2510ClubCommitText supplies localized commit messages.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection.Emit;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW {
    // Commits a prepared club import to the authoritative storage. The transaction
    // holds the exclusive maintenance lock and rechecks the authority, the stored
    // data and the plan fingerprint. It then builds the imported candidate and
    // writes a verified backup. It checks the generation again and only then
    // saves the candidate. Local copies are updated after the authority accepted
    // the candidate. Once that happened, later errors are reported as warnings
    // and block further writes instead of rolling back.
    static class W2510ClubCommit {
        /// <summary>
        /// Throws the ReadOnly text for a selected or running multi-user client, a license
        /// deactivated by a move, or an expired license file in dataRoot; Commit repeats it before
        /// the lock, under it and before the final reload.
        /// </summary>
        static void RequireAuthority(string dataRoot) {
            if (W6100MultiUser.ClientModeSelected || W6100MultiUser.IsClient
                || W1101LicenseMove.IsDeactivated
                || W1703LicenseManager.Evaluate(Path.Combine(dataRoot, "lizenz-w1703.dat")).IsExpired)
                throw new InvalidOperationException(W2510ClubText.T("ReadOnly"));
        }

        /// <summary>
        /// The generation read here is not returned; verifyLocal rejects a local state by throwing.
        /// </summary>
        internal static AppData LoadSnapshot(AppData editor, string dataRoot, Action<AppData> verifyLocal) {
            RequireAuthority(dataRoot);
            long generation;
            AppData current = W6100MultiUser.LoadAuthoritativeData(out generation);
            if (!String.Equals(W2510ClubImportPlan.Fingerprint(editor), W2510ClubImportPlan.Fingerprint(current), StringComparison.Ordinal))
                throw new InvalidDataException(W2510ClubText.T("Changed"));
            if (verifyLocal != null) verifyLocal(current);
            return current;
        }

        internal static W2510ClubCommitResult Commit(W2510ClubImportPlan plan, AppData editor,
                                                     string dataRoot, Action<AppData> verifyLocal) {
            if (plan == null) throw new ArgumentNullException("plan");
            if (editor == null) throw new ArgumentNullException("editor");
            RequireAuthority(dataRoot);
            // Checked before the lock, so a stale plan fails without taking it.
            plan.VerifyFingerprint(editor);
            string lockReason;
            if (!W6100MultiUser.TryBeginExclusiveMaintenance(W2510ClubText.T("Preview"), out lockReason))
                throw new InvalidOperationException(lockReason);
            // releaseLock stays true until CompleteExclusiveMaintenance succeeds, so finally
            // cancels the lock on every other path; writeMayHaveStarted marks where a failure
            // leaves the stored state uncertain; authorityAccepted marks that the authoritative
            // data holds the candidate.
            bool releaseLock = true; bool writeMayHaveStarted = false; bool authorityAccepted = false;
            string backup = ""; string fingerprint = ""; AppData candidate = null; W2510ClubCommitResult result = null;
            long originalGeneration = 0;
            try {
                RequireAuthority(dataRoot);
                AppData lockedCurrent = W6100MultiUser.LoadAuthoritativeData(out originalGeneration);
                plan.VerifyFingerprint(lockedCurrent); plan.VerifyFingerprint(editor);
                if (verifyLocal != null) verifyLocal(lockedCurrent);
                candidate = plan.BuildCandidate();
                fingerprint = W2510ClubImportPlan.Fingerprint(candidate);
                result = new W2510ClubCommitResult { EditorCopy = W2510ClubImportPlan.Clone(candidate), OtherEditorCopy = W2510ClubImportPlan.Clone(candidate) };
                string backupFolder = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(dataRoot, "Import-Sicherungen"), W2510ClubText.T("Preview"));
                // The backup is taken from the locked pre-import data, reloaded and compared with
                // the plan's OriginalFingerprint, proving it holds the state the plan was built
                // from.
                backup = W6100DataSafety.CreateVerifiedMergedSnapshot(lockedCurrent, backupFolder, "VOR-VEREINS-CSV");
                AppData backupSnapshot; string backupError;
                if (!W6100DataSafety.TryLoadVerifiedFullBackup(backup, out backupSnapshot, out backupError) || !String.Equals(W2510ClubImportPlan.Fingerprint(backupSnapshot), plan.OriginalFingerprint, StringComparison.Ordinal))
                    throw new InvalidDataException(W2510ClubText.T("Backup") + "\r\n" + backupError);
                result.BackupPath = backup;
                RequireAuthority(dataRoot);
                long actualGeneration;
                AppData authoritativeCurrent = W6100MultiUser.LoadAuthoritativeData(out actualGeneration);
                // Any change since the locked read, for example generation 7 now reading as 8,
                // aborts before anything is written.
                if (actualGeneration != originalGeneration) throw new InvalidDataException(W2510ClubText.T("Changed"));
                plan.VerifyFingerprint(authoritativeCurrent); plan.VerifyFingerprint(editor);
                if (verifyLocal != null) verifyLocal(authoritativeCurrent);
                // From here on, an unconfirmed failure is reported as W2510ClubCommitException
                // with the backup path.
                writeMayHaveStarted = true;
                try { result.Data = W6100MultiUser.SaveAuthoritativeData(candidate, originalGeneration); authorityAccepted = true; }
                catch (Exception saveError) {
                    // A failed save counts as accepted only when the
                    // authoritative data now matches the imported candidate;
                    // otherwise the error is rethrown.
                    long afterGeneration;
                    AppData afterFailure = W6100MultiUser.LoadAuthoritativeData(out afterGeneration);
                    if (!String.Equals(W2510ClubImportPlan.Fingerprint(afterFailure), fingerprint, StringComparison.Ordinal))
                        throw;
                    result.Data = afterFailure; authorityAccepted = true;
                    // With original generation 7, an after-generation of 7 or lower blocks further
                    // writes; 8 does not.
                    result.WriteBlocked = afterGeneration <= originalGeneration;
                    result.Warning = saveError.Message;
                }
                result.Generation = W6100MultiUser.KnownGeneration;
                // authorityAccepted is already true, so this throw reaches the catch below and
                // becomes a warning with WriteBlocked.
                if (result.Data == null || !String.Equals(W2510ClubImportPlan.Fingerprint(result.Data), fingerprint, StringComparison.Ordinal))
                    throw new InvalidDataException(W2510ClubText.T("Changed"));
                // On success finally no longer cancels the lock; on failure it still does, and
                // writes are blocked.
                try { W6100MultiUser.CompleteExclusiveMaintenance(result.Data); releaseLock = false; }
                catch (Exception releaseError) { result.WriteBlocked = true; result.Warning = Join(result.Warning, releaseError.Message); }
                try {
                    // A tracking failure only adds a warning because the data is already saved.
                    using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                        new XmlSerializer(typeof(AppData)).Serialize(writer, result.Data);
                        W2500LocalState.Track(writer.ToString(), W2500LocalState.LoadSettings());
                    }
                }
                catch (Exception trackingError) { result.Warning = Join(result.Warning, W2500Text.T("Title") + ": " + trackingError.Message); }
                return result;
            }
            catch (Exception failure) {
                // Nothing is rolled back after acceptance: the failure becomes a warning, writes
                // are blocked, and the candidate stands in when no data was read.
                if (authorityAccepted && result != null) {
                    result.WriteBlocked = true; result.Generation = W6100MultiUser.KnownGeneration;
                    result.Warning = Join(result.Warning, failure.Message);
                    if (result.Data == null) result.Data = candidate;
                    return result;
                }
                if (writeMayHaveStarted) throw new W2510ClubCommitException(W2510ClubCommitText.Uncertain + "\r\n" + backup + "\r\n" + failure.Message, failure, true);
                // Before the save nothing was written; the error passes unchanged and finally
                // cancels the lock.
                throw;
            }
            finally {
                // Changes to result here still reach the caller because it holds the same object;
                // a cancel failure before acceptance is ignored.
                if (releaseLock) {
                    try { W6100MultiUser.CancelExclusiveMaintenance(); }
                    catch (Exception releaseError) { if (authorityAccepted && result != null) { result.WriteBlocked = true; result.Warning = Join(result.Warning, releaseError.Message); } }
                }
            }
        }

        /// <summary>
        /// Join(null, "b") gives "b"; Join("a", "b") gives "a", CRLF, "b".
        /// </summary>
        static string Join(string first, string next) { return String.IsNullOrEmpty(first) ? next : first + "\r\n" + next; }

        /// <summary>
        /// Replaces only the clubs, club directory, organizations and import logs of destination;
        /// its other sections stay unchanged.
        /// </summary>
        internal static void AdoptPreparedClubSections(AppData destination, AppData prepared) {
            destination.Clubs = prepared.Clubs;
            destination.ClubDirectory = prepared.ClubDirectory;
            destination.Organizations = prepared.Organizations;
            destination.ImportLogs = prepared.ImportLogs;
        }
    }

    internal static class W2510ClubCommitText {
        /// <summary>
        /// Case-sensitive match against Codes; an unknown code falls back to index 0, German.
        /// </summary>
        static string Pick(string[] values) {
            int i = Array.IndexOf(Codes, W500Localization.CurrentLanguage); return values[i < 0 ? 0 : i];
        }
        /// <summary>
        /// Each text array follows Codes order, which places Russian seventh, unlike
        /// W2103CatalogText.
        /// </summary>
        internal static string Uncertain {
            get {
                return Pick(new[] { "Der Schreibabschluss konnte nicht eindeutig festgestellt werden. Weitere Änderungen sind gesperrt. Schutzsicherung:", "The write completion could not be determined. Further changes are blocked. Safety backup:", "De schrijfvoltooiing kon niet worden vastgesteld. Verdere wijzigingen zijn geblokkeerd. Veiligheidskopie:", "La fin de l’écriture n’a pas pu être établie. Les modifications sont bloquées. Sauvegarde de protection :", "No se pudo determinar la finalización de la escritura. Más cambios bloqueados. Copia de seguridad:", "Não foi possível determinar a conclusão da gravação. Novas alterações bloqueadas. Backup de proteção:", "Завершение записи не удалось установить. Дальнейшие изменения запрещены. Резервная копия:", "Δεν επιβεβαιώθηκε η ολοκλήρωση εγγραφής. Περαιτέρω αλλαγές αποκλείονται. Αντίγραφο ασφαλείας:" });
            }
        }
        internal static string Committed {
            get {
                return Pick(new[] { "Der Vereinsimport ist gespeichert. Hinweis zum anschließenden Schritt:", "The club import is saved. Note about the following step:", "De verenigingsimport is opgeslagen. Opmerking over de volgende stap:", "L’import de clubs est enregistré. Remarque sur l’étape suivante :", "La importación de clubes está guardada. Aviso sobre el paso siguiente:", "A importação de clubes foi salva. Observação sobre a etapa seguinte:", "Импорт клубов сохранён. Примечание о следующем шаге:", "Η εισαγωγή συλλόγων αποθηκεύτηκε. Σημείωση για το επόμενο βήμα:" });
            }
        }
        static readonly string[] Codes = new[] { "de","en","nl","fr","es","pt","ru","el" };
    }
}
