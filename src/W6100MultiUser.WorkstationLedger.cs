/*
 * Keeps the list of known workstations in a DPAPI-protected, generation-numbered ledger that is
 * stored twice, as a primary and a .bak mirror. The ledger is bound to two further protected
 * records, a marker file and a high-water anchor under a hashed path, each carrying the
 * generation, the SHA-256 of the encrypted ledger bytes and the hash of the encrypted server
 * pairing file. SaveWorkstationLedger first checks that the last committed state is still intact.
 * It then writes all four files through temp files in the order primary, mirror, marker, anchor,
 * reads each back before promoting the next, and rolls all four back to their captured bytes on
 * failure. The readers parse strict LF-only formats, reject non-canonical numbers and return false
 * on any exception, while TryValidateCommittedWorkstationLedgerState checks the whole chain before
 * and after a save. Whenever the state cannot be proven consistent, the server is stopped and
 * marked unavailable through shared static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Parses encrypted ledger bytes into a map keyed by workstation id, ignoring case, and
        /// reports the generation and whether the old header without a generation was found. Every
        /// failure, including a DPAPI or UTF-8 decoding exception, returns false with an empty map,
        /// generation 0 and legacy false, so callers may use the outputs only when true is
        /// returned.
        /// </summary>
        private static bool TryReadWorkstationLedgerBytes(byte[] stored, out Dictionary<string, W6100KnownWorkstation> loaded,
            out long loadedGeneration, out bool legacy)
        {
            loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            loadedGeneration = 0L;
            legacy = false;
            try
            {
                // Empty input and anything above four times BrowserBodyLimit are rejected before
                // decryption; the same limit is used wherever ledger files are read.
                if (stored == null || stored.Length == 0 || stored.Length > W6100MultiUser.BrowserBodyLimit * 4)
                    return false;
                // Decryption uses the ledger entropy in the current-user scope, so bytes protected
                // for another installation id, customer id or user throw and end in the catch.
                byte[] bytes = ProtectedData.Unprotect(stored, WorkstationLedgerEntropy(),
                    DataProtectionScope.CurrentUser);
                // The throwing UTF-8 decoder turns invalid byte sequences into an exception
                // instead of silently inserting replacement characters.
                string text = new UTF8Encoding(false, true).GetString(bytes);
                // Only LF line endings are accepted and the text must end with one, so the split
                // below always yields an empty last element.
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                    return false;
                string[] lines = text.Split(new[] { '\n' });
                int firstWorkstationLine;
                // The current format needs at least a header line, a generation line and the
                // trailing empty element.
                if (lines.Length >= 3 && lines[0] == "W-ARBEITSPLAETZE-2"
                    && lines[1].StartsWith("Generation=", StringComparison.Ordinal))
                {
                    // The generation must be a plain positive integer in canonical form:
                    // "Generation=7" passes, "Generation=007" parses to 7 but fails the round-trip
                    // comparison, and "Generation=0" fails the lower bound.
                    if (!long.TryParse(lines[1].Substring("Generation=".Length),
                        NumberStyles.None, CultureInfo.InvariantCulture, out loadedGeneration)
                        || loadedGeneration < 1L
                        || !string.Equals(lines[1].Substring("Generation=".Length),
                            loadedGeneration.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                        return false;
                    firstWorkstationLine = 2;
                }
                else if (lines.Length >= 2 && lines[0] == "W-ARBEITSPLAETZE-1")
                {
                    // The old header carries no generation, so loadedGeneration stays 0 and
                    // entries start on the second line; callers that require a committed state
                    // reject this case through the legacy flag.
                    legacy = true;
                    firstWorkstationLine = 1;
                }
                else
                {
                    return false;
                }
                // lines.Length counts the trailing empty element, so the entry count is
                // lines.Length minus firstWorkstationLine minus 1. Example: a current ledger with
                // two workstations splits into header, generation, two entries and "", length 5,
                // giving 2 entries. The upper bound allows at most MaximumKnownWorkstations
                // entries, and a ledger with zero entries is valid.
                if (lines.Length < firstWorkstationLine + 1
                    || lines.Length > W6100MultiUser.MaximumKnownWorkstations
                        + firstWorkstationLine + 1
                    || lines[lines.Length - 1].Length != 0)
                    return false;
                // The loop stops before the trailing empty element, and the first malformed line
                // rejects the whole ledger rather than being skipped.
                for (int i = firstWorkstationLine; i < lines.Length - 1; i++)
                {
                    string[] parts = lines[i].Split(new[] { '|' });
                    Guid id;
                    // Each line is id|license|computer name. The id must be a 32-digit "N" GUID,
                    // or "browser-" and 32 hex digits as a browser login writes it, and the name
                    // must already be in the form CleanComputerName produces.
                    // Duplicate ids, compared case-insensitively, reject the whole file.
                    if (parts.Length != 3 || !Guid.TryParseExact(parts[0].StartsWith("browser-", StringComparison.Ordinal) ? parts[0].Substring(8) : parts[0], "N", out id)
                        || !IsValidIdentifier(parts[1], 96)
                        || parts[2].Length == 0 || parts[2].Length > 64
                        || parts[2] != CleanComputerName(parts[2])
                        || loaded.ContainsKey(parts[0]))
                        return false;
                    // The key is stored exactly as written, including any "browser-" prefix, while
                    // the GUID check above only looks at the part after the prefix.
                    loaded.Add(parts[0], new W6100KnownWorkstation
                        { LicenseId = parts[1], ComputerName = parts[2] });
                }
                return true;
            }
            catch
            {
                // Resets every output to the same empty state set at entry, so nothing partly
                // parsed is visible to the caller.
                loaded.Clear();
                loadedGeneration = 0L;
                legacy = false;
                return false;
            }
        }

        /// <summary>
        /// Persists knownWorkstations as the next generation. It requires the count to be within
        /// MaximumKnownWorkstations and, once a generation has been committed, requires the marker,
        /// anchor, pairing hash and both ledger copies to still agree on it. Success advances
        /// workstationLedgerGeneration and clears the legacy migration flag; any failure locks the
        /// server and throws.
        /// </summary>
        private static void SaveWorkstationLedger()
        {
            if (knownWorkstations.Count > W6100MultiUser.MaximumKnownWorkstations)
                throw new InvalidDataException("Zu viele bekannte W-Arbeitsplätze.");
            string backup = workstationLedgerFile + ".bak";
            string highWaterPath = W6100MultiUser.WorkstationLedgerHighWaterPath();
            // Any of the four files counts as evidence of an earlier ledger, including a lone
            // anchor or marker whose ledger copies are gone.
            bool ledgerEvidenceExists = File.Exists(workstationLedgerFile)
                || File.Exists(backup)
                || File.Exists(workstationLedgerMarkerFile)
                || File.Exists(highWaterPath);
            // With a committed generation, the on-disk state must still validate before it may be
            // replaced, so a change made outside this process is detected instead of overwritten.
            if (workstationLedgerGeneration > 0L)
            {
                if (!TryValidateCommittedWorkstationLedgerState(workstationLedgerGeneration))
                {
                    FailWorkstationLedgerIntegrity();
                    throw new InvalidDataException("Die geschützte Arbeitsplatzliste wurde außerhalb der laufenden Transaktion verändert.");
                }
            }
            else if (ledgerEvidenceExists && !legacyLedgerMigrationInProgress)
            {
                // Generation 0 while files exist means no committed history was loaded, and only
                // an explicit legacy migration may write over it. With no evidence at all, this is
                // a first save and proceeds to generation 1.
                FailWorkstationLedgerIntegrity();
                throw new InvalidDataException("Eine unvollständige Arbeitsplatzhistorie darf nicht unbemerkt überschrieben werden.");
            }

            Dictionary<string, W6100KnownWorkstation> desiredLedger =
                new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            // The ledger is serialised from a copy so that the map compared against each read-back
            // is exactly what was written; null entries are dropped by the copy.
            W6100MultiUser.CopyWorkstationLedger(knownWorkstations, desiredLedger);
            // checked makes an overflow at long.MaxValue throw here, before any file is touched.
            long nextGeneration = checked(workstationLedgerGeneration + 1L);
            StringBuilder payload = new StringBuilder();
            // The payload uses the format the reader accepts: a header line, a generation line,
            // one id|license|name line per entry sorted by key ignoring case, and a final LF. An
            // entry the reader would reject, such as a name containing '|', makes the read-back
            // below fail and triggers the rollback.
            payload.Append("W-ARBEITSPLAETZE-2\n");
            payload.Append("Generation=").Append(nextGeneration.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (KeyValuePair<string, W6100KnownWorkstation> entry
                in desiredLedger.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (entry.Value == null)
                    throw new InvalidDataException("Ungültiger Eintrag in der Arbeitsplatzliste.");
                payload.Append(entry.Key).Append('|').Append(entry.Value.LicenseId)
                    .Append('|').Append(entry.Value.ComputerName).Append('\n');
            }
            byte[] desiredBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(payload.ToString()),
                WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser);
            // The hash is taken over the encrypted bytes, so marker and anchor pin the exact file
            // content, and every later check hashes the raw file before decrypting it.
            string desiredHash = Sha256Hex(desiredBytes);
            string pairingHash;
            // The pairing hash must be obtainable before anything is written, because it is
            // recorded in both marker and anchor and compared with the live pairing file on every
            // validation.
            if (!TryReadServerPairingHash(out pairingHash))
            {
                FailWorkstationLedgerIntegrity();
                throw new InvalidDataException(
                    "Der Server-Paarungscode kann nicht sicher an die Arbeitsplatzliste gebunden werden.");
            }
            byte[] markerBytes = W6100MultiUser.CreateWorkstationLedgerMarkerBytes(
                nextGeneration, desiredHash, pairingHash);
            byte[] anchorBytes = W6100MultiUser.CreateWorkstationLedgerHighWaterBytes(
                nextGeneration, desiredHash, pairingHash);
            // A fresh GUID per save gives unique temp and rollback names, so leftovers from an
            // earlier failed save cannot collide with this one; the anchor uses short prefixed
            // names in its own directory.
            string operationId = Guid.NewGuid().ToString("N");
            string tempPath = workstationLedgerFile + "." + operationId + ".tmp";
            string rollbackPath = workstationLedgerFile + "." + operationId + ".rollback";
            string backupTempPath = backup + "." + operationId + ".tmp";
            string backupRollbackPath = backup + "." + operationId + ".rollback";
            string markerTempPath = workstationLedgerMarkerFile + "." + operationId + ".tmp";
            string markerRollbackPath = workstationLedgerMarkerFile + "." + operationId + ".rollback";
            string highWaterTempPath = Path.Combine(Path.GetDirectoryName(highWaterPath),
                "hwt-" + operationId + ".tmp");
            string highWaterRollbackPath = Path.Combine(Path.GetDirectoryName(highWaterPath),
                "hwr-" + operationId + ".rbk");
            // The existence and content of all four files are captured up front. The flags tell
            // the rollback whether a target existed, and the bytes let the catch verify the
            // restored state against what was there before.
            bool primaryExistedBefore = File.Exists(workstationLedgerFile);
            bool backupExistedBefore = File.Exists(backup);
            bool markerExistedBefore = File.Exists(workstationLedgerMarkerFile);
            bool anchorExistedBefore = File.Exists(highWaterPath);
            bool primaryPromoted = false;
            bool backupPromoted = false;
            bool markerPromoted = false;
            bool anchorPromoted = false;
            byte[] oldPrimaryBytes = null;
            byte[] oldBackupBytes = null;
            byte[] oldMarkerBytes = null;
            byte[] oldAnchorBytes = null;
            // A file that exists but cannot be read within its size limit stops the save before
            // any write, because without its old bytes a rollback could not be verified.
            if ((primaryExistedBefore && !W6100MultiUser.TryReadFileBytesOnce(workstationLedgerFile,
                    W6100MultiUser.BrowserBodyLimit * 4, out oldPrimaryBytes))
                || (backupExistedBefore && !W6100MultiUser.TryReadFileBytesOnce(backup,
                    W6100MultiUser.BrowserBodyLimit * 4, out oldBackupBytes))
                || (markerExistedBefore && !W6100MultiUser.TryReadFileBytesOnce(workstationLedgerMarkerFile,
                    W6100MultiUser.BrowserBodyLimit, out oldMarkerBytes))
                || (anchorExistedBefore && !W6100MultiUser.TryReadFileBytesOnce(highWaterPath,
                    W6100MultiUser.BrowserBodyLimit, out oldAnchorBytes)))
            {
                // Keine beschädigten oder parallel veränderten Arbeitsplatzdaten überschreiben.
                W6100MultiUser.FailWorkstationLedgerIntegrity();
                throw new InvalidDataException("Der vorherige Arbeitsplatzlisten-Zustand kann nicht sicher gelesen werden.");
            }

            try
            {
                // All four new contents go to temp files first, and only then are the targets
                // replaced one by one, so a failure while preparing leaves every target as it was.
                Directory.CreateDirectory(Path.GetDirectoryName(highWaterPath));
                W6100MultiUser.WriteBytesDurably(tempPath, desiredBytes);
                W6100MultiUser.WriteBytesDurably(backupTempPath, desiredBytes);
                W6100MultiUser.WriteBytesDurably(markerTempPath, markerBytes);
                W6100MultiUser.WriteBytesDurably(highWaterTempPath, anchorBytes);

                // Der Marker wird erst nach der Rückleseprüfung beider Kopien veröffentlicht.
                W6100MultiUser.PromotePreparedFile(tempPath, workstationLedgerFile,
                    rollbackPath, primaryExistedBefore);
                // Each promoted flag is set right after its promotion, so the catch knows which
                // targets were replaced and need rolling back.
                primaryPromoted = true;
                Dictionary<string, W6100KnownWorkstation> readPrimaryEarly;
                // The primary read-back checks the hash of the raw file, decryption, the current
                // header, the new generation, and that the parsed entries equal the intended ones.
                if (!W6100MultiUser.WorkstationLedgerFileMatchesAnchor(workstationLedgerFile,
                        nextGeneration, desiredHash, out readPrimaryEarly)
                    || !W6100MultiUser.WorkstationLedgersEqual(desiredLedger, readPrimaryEarly))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung der geschützten Arbeitsplatzliste ist fehlgeschlagen.");

                W6100MultiUser.PromotePreparedFile(backupTempPath, backup,
                    backupRollbackPath, backupExistedBefore);
                backupPromoted = true;
                Dictionary<string, W6100KnownWorkstation> readBackupEarly;
                // The mirror is checked the same way, so both copies are proven identical to the
                // payload before the marker names the new generation.
                if (!W6100MultiUser.WorkstationLedgerFileMatchesAnchor(backup,
                        nextGeneration, desiredHash, out readBackupEarly)
                    || !W6100MultiUser.WorkstationLedgersEqual(desiredLedger, readBackupEarly))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung des Spiegels der Arbeitsplatzliste ist fehlgeschlagen.");

                W6100MultiUser.PromotePreparedFile(markerTempPath, workstationLedgerMarkerFile,
                    markerRollbackPath, markerExistedBefore);
                markerPromoted = true;
                long readBackGeneration;
                string readBackHash;
                string readBackPairing;
                bool readBackLegacy;
                // The marker is read back through the regular reader; a legacy marker or any field
                // that differs from what was just written fails the save.
                if (!W6100MultiUser.TryReadWorkstationLedgerMarker(out readBackGeneration,
                        out readBackHash, out readBackPairing, out readBackLegacy)
                    || readBackLegacy
                    || readBackGeneration != nextGeneration
                    || !string.Equals(readBackHash, desiredHash, StringComparison.Ordinal)
                    || !string.Equals(readBackPairing, pairingHash, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung des Arbeitsplatzlisten-Markers ist fehlgeschlagen.");

                // The anchor is promoted last, so until this point the old anchor still holds the
                // previous generation and the chain cannot validate at the new one.
                W6100MultiUser.PromotePreparedFile(highWaterTempPath, highWaterPath,
                    highWaterRollbackPath, anchorExistedBefore);
                anchorPromoted = true;
                // After the anchor is in place, the full chain is validated at nextGeneration,
                // which also rereads both ledger copies and the current pairing file.
                if (!W6100MultiUser.TryReadWorkstationLedgerHighWater(highWaterPath,
                        out readBackGeneration, out readBackHash, out readBackPairing)
                    || readBackGeneration != nextGeneration
                    || !string.Equals(readBackHash, desiredHash, StringComparison.Ordinal)
                    || !string.Equals(readBackPairing, pairingHash, StringComparison.Ordinal)
                    || !TryValidateCommittedWorkstationLedgerState(nextGeneration))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung des unabhängigen Arbeitsplatzlisten-Ankers ist fehlgeschlagen.");

                // The in-memory generation advances only after every check has passed; on failure
                // it keeps the old value, matching the rolled-back files.
                workstationLedgerGeneration = nextGeneration;
                legacyLedgerMigrationInProgress = false;
                // Once committed, the rollback copies are no longer needed; errors while deleting
                // them are ignored because the commit is already complete.
                try
                {
                    if (File.Exists(rollbackPath))
                        File.Delete(rollbackPath);
                }
                catch
                {
                }
                try
                {
                    if (File.Exists(backupRollbackPath))
                        File.Delete(backupRollbackPath);
                }
                catch
                {
                }
                try
                {
                    if (File.Exists(markerRollbackPath))
                        File.Delete(markerRollbackPath);
                }
                catch
                {
                }
                try
                {
                    if (File.Exists(highWaterRollbackPath))
                        File.Delete(highWaterRollbackPath);
                }
                catch
                {
                }
            }
            catch (Exception saveException)
            {
                // The rollback runs in reverse order, anchor first and primary last, and continues
                // after a failing step; only the first restore error is kept for the message.
                Exception restoreException = null;
                try
                {
                    W6100MultiUser.RollbackPromotedFile(highWaterPath, highWaterRollbackPath,
                        anchorExistedBefore, anchorPromoted);
                }
                catch (Exception fileException) { restoreException = fileException; }
                try
                {
                    W6100MultiUser.RollbackPromotedFile(workstationLedgerMarkerFile,
                        markerRollbackPath, markerExistedBefore, markerPromoted);
                }
                catch (Exception fileException)
                { if (restoreException == null) restoreException = fileException; }
                try
                {
                    W6100MultiUser.RollbackPromotedFile(backup, backupRollbackPath,
                        backupExistedBefore, backupPromoted);
                }
                catch (Exception fileException)
                { if (restoreException == null) restoreException = fileException; }
                try
                {
                    W6100MultiUser.RollbackPromotedFile(workstationLedgerFile,
                        rollbackPath, primaryExistedBefore, primaryPromoted);
                }
                catch (Exception fileException)
                { if (restoreException == null) restoreException = fileException; }
                // If every rollback call returned normally, each file is still checked against the
                // existence flag and bytes captured before the save, and any mismatch is treated
                // as a failed restore.
                if (restoreException == null
                    && (!W6100MultiUser.PreviousFileStateMatches(workstationLedgerFile,
                            primaryExistedBefore, oldPrimaryBytes)
                        || !W6100MultiUser.PreviousFileStateMatches(backup,
                            backupExistedBefore, oldBackupBytes)
                        || !W6100MultiUser.PreviousFileStateMatches(workstationLedgerMarkerFile,
                            markerExistedBefore, oldMarkerBytes)
                        || !W6100MultiUser.PreviousFileStateMatches(highWaterPath,
                            anchorExistedBefore, oldAnchorBytes)))
                    restoreException = new InvalidDataException(
                        "Die Rückleseprüfung des zurückgesetzten Arbeitsplatzlisten-Zustands ist fehlgeschlagen.");
                // A failed restore leaves the files in an unknown state. The server is locked with
                // its own status, and the thrown exception carries the restore error in its
                // message and the save error as its inner exception.
                if (restoreException != null)
                {
                    W6100MultiUser.StopServer();
                    configuredRole = W6100NetworkRole.Server;
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste ist in einem unbekannten Zustand.";
                    throw new InvalidDataException(
                        "Die geschützte Arbeitsplatzliste konnte weder gespeichert noch sicher zurückgesetzt werden: "
                        + restoreException.Message, saveException);
                }
                // A clean rollback still locks the server, and the original exception is rethrown
                // with its stack intact.
                W6100MultiUser.StopServer();
                configuredRole = W6100NetworkRole.Server;
                activeRole = W6100NetworkRole.Unavailable;
                statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste konnte nicht sicher gespeichert werden.";
                throw;
            }
            finally
            {
                // Temp files are deleted whether the save succeeded or not; delete errors are
                // ignored so they cannot replace the save's own outcome or exception.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                try { if (File.Exists(backupTempPath)) File.Delete(backupTempPath); } catch { }
                try { if (File.Exists(markerTempPath)) File.Delete(markerTempPath); } catch { }
                try { if (File.Exists(highWaterTempPath)) File.Delete(highWaterTempPath); } catch { }
            }
        }

        /// <summary>
        /// Locks the server: stops it, keeps the configured role as server, sets the active role to
        /// unavailable and leaves a status message. Callers throw right after calling it.
        /// </summary>
        private static void FailWorkstationLedgerIntegrity()
        {
            W6100MultiUser.StopServer();
            configuredRole = W6100NetworkRole.Server;
            activeRole = W6100NetworkRole.Unavailable;
            statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste besitzt keinen sicheren Zustand.";
        }

        /// <summary>
        /// Replaces the target's content with new entry objects holding the same license and
        /// computer name, so later changes to one map do not reach the other. Null entries are
        /// skipped, and the keys use the target's own comparer.
        /// </summary>
        private static void CopyWorkstationLedger(Dictionary<string, W6100KnownWorkstation> source,
            Dictionary<string, W6100KnownWorkstation> target)
        {
            target.Clear();
            foreach (KeyValuePair<string, W6100KnownWorkstation> entry in source)
            {
                if (entry.Value == null)
                    continue;
                target.Add(entry.Key, new W6100KnownWorkstation
                {
                    LicenseId = entry.Value.LicenseId,
                    ComputerName = entry.Value.ComputerName
                });
            }
        }

        /// <summary>
        /// Ledgers are equal when they have the same count and every key of left is found in right
        /// with matching fields. The license comparison is ordinal, the computer name comparison
        /// ignores case, and key lookup uses right's comparer. A null map or a null entry makes
        /// them unequal.
        /// </summary>
        private static bool WorkstationLedgersEqual(Dictionary<string, W6100KnownWorkstation> left,
            Dictionary<string, W6100KnownWorkstation> right)
        {
            if (left == null || right == null || left.Count != right.Count)
                return false;
            foreach (KeyValuePair<string, W6100KnownWorkstation> entry in left)
            {
                W6100KnownWorkstation other;
                if (entry.Value == null || !right.TryGetValue(entry.Key, out other) || other == null
                    || !string.Equals(entry.Value.LicenseId, other.LicenseId, StringComparison.Ordinal)
                    || !string.Equals(entry.Value.ComputerName, other.ComputerName, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Derives 32 bytes of DPAPI entropy from a fixed label plus the customer id and
        /// installation id, so protected ledger and marker data only decrypt for the same
        /// installation. The marker shares this entropy, and their different header lines keep one
        /// format from being parsed as the other.
        /// </summary>
        private static byte[] WorkstationLedgerEntropy()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|ARBEITSPLAETZE-1|"
                    + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
        }

        /// <summary>
        /// Checks one ledger copy against an expected generation and hash. The raw bytes are hashed
        /// before decryption and then parsed, and a legacy ledger or one with another generation
        /// fails. On failure, the out map is an empty dictionary rather than null.
        /// </summary>
        private static bool WorkstationLedgerFileMatchesAnchor(string path, long expectedGeneration,
            string expectedHash, out Dictionary<string, W6100KnownWorkstation> loaded)
        {
            try
            {
                byte[] bytes;
                long readGeneration;
                bool readLegacy;
                if (!W6100MultiUser.TryReadFileBytesOnce(path, W6100MultiUser.BrowserBodyLimit * 4, out bytes)
                    || !string.Equals(Sha256Hex(bytes), expectedHash, StringComparison.Ordinal)
                    || !W6100MultiUser.TryReadWorkstationLedgerBytes(bytes, out loaded, out readGeneration, out readLegacy)
                    || readLegacy
                    || readGeneration != expectedGeneration)
                {
                    loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
                    return false;
                }
                return true;
            }
            catch
            {
                loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
                return false;
            }
        }

        /// <summary>
        /// Copies the backup over the primary only if the backup's raw bytes hash to expectedHash,
        /// then verifies the new primary against the expected generation. On failure, it puts the
        /// old primary back or removes a primary it created, and returns false instead of throwing.
        /// </summary>
        private static bool RestoreWorkstationLedgerFromBackup(string backup, long expectedGeneration, string expectedHash)
        {
            string operationId = Guid.NewGuid().ToString("N");
            string tempPath = workstationLedgerFile + "." + operationId + ".restore";
            string rollbackPath = workstationLedgerFile + "." + operationId + ".rollback";
            bool primaryExistedBefore = File.Exists(workstationLedgerFile);
            bool promoted = false;
            try
            {
                byte[] backupBytes;
                if (!W6100MultiUser.TryReadFileBytesOnce(backup, W6100MultiUser.BrowserBodyLimit * 4, out backupBytes))
                    return false;
                if (!string.Equals(Sha256Hex(backupBytes), expectedHash, StringComparison.Ordinal))
                    return false;
                W6100MultiUser.WriteBytesDurably(tempPath, backupBytes);
                // File.Replace keeps the previous primary at rollbackPath; when no primary
                // existed, a plain move is used, because Replace needs an existing destination.
                if (primaryExistedBefore)
                    File.Replace(tempPath, workstationLedgerFile, rollbackPath, true);
                else
                    File.Move(tempPath, workstationLedgerFile);
                promoted = true;
                Dictionary<string, W6100KnownWorkstation> restored;
                if (!W6100MultiUser.WorkstationLedgerFileMatchesAnchor(workstationLedgerFile,
                    expectedGeneration, expectedHash, out restored))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung der wiederhergestellten Arbeitsplatzliste ist fehlgeschlagen.");
                try
                {
                    if (File.Exists(rollbackPath))
                        File.Delete(rollbackPath);
                }
                catch
                {
                }
                return true;
            }
            catch
            {
                try
                {
                    // Only a promoted write is undone: the saved previous primary is moved back,
                    // or a primary that did not exist before is deleted. Errors here are swallowed
                    // so the method still reports false.
                    if (promoted && primaryExistedBefore && File.Exists(rollbackPath))
                    {
                        if (File.Exists(workstationLedgerFile))
                            File.Replace(rollbackPath, workstationLedgerFile, null, true);
                        else
                            File.Move(rollbackPath, workstationLedgerFile);
                    }
                    else if (promoted && !primaryExistedBefore && File.Exists(workstationLedgerFile))
                    {
                        File.Delete(workstationLedgerFile);
                    }
                }
                catch
                {
                }
                return false;
            }
            finally
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Rebuilds the .bak mirror from the primary in the same way as the restore above. The
        /// primary's raw bytes must hash to expectedHash, the mirror is verified afterwards, and a
        /// failure undoes the replacement and returns false.
        /// </summary>
        private static bool RestoreWorkstationLedgerMirrorFromPrimary(long expectedGeneration, string expectedHash)
        {
            string backup = workstationLedgerFile + ".bak";
            string operationId = Guid.NewGuid().ToString("N");
            string tempPath = backup + "." + operationId + ".tmp";
            string rollbackPath = backup + "." + operationId + ".rollback";
            bool backupExistedBefore = File.Exists(backup);
            bool promoted = false;
            try
            {
                byte[] primaryBytes;
                if (!W6100MultiUser.TryReadFileBytesOnce(workstationLedgerFile,
                    W6100MultiUser.BrowserBodyLimit * 4, out primaryBytes))
                    return false;
                if (!string.Equals(Sha256Hex(primaryBytes), expectedHash, StringComparison.Ordinal))
                    return false;
                W6100MultiUser.WriteBytesDurably(tempPath, primaryBytes);
                if (backupExistedBefore)
                    File.Replace(tempPath, backup, rollbackPath, true);
                else
                    File.Move(tempPath, backup);
                promoted = true;
                Dictionary<string, W6100KnownWorkstation> restored;
                if (!W6100MultiUser.WorkstationLedgerFileMatchesAnchor(backup,
                    expectedGeneration, expectedHash, out restored))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung des wiederhergestellten Arbeitsplatzspiegels ist fehlgeschlagen.");
                try
                {
                    if (File.Exists(rollbackPath))
                        File.Delete(rollbackPath);
                }
                catch
                {
                }
                return true;
            }
            catch
            {
                try
                {
                    if (promoted && backupExistedBefore && File.Exists(rollbackPath))
                    {
                        if (File.Exists(backup))
                            File.Replace(rollbackPath, backup, null, true);
                        else
                            File.Move(rollbackPath, backup);
                    }
                    else if (promoted && !backupExistedBefore && File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                }
                catch
                {
                }
                return false;
            }
            finally
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Builds the anchor path below ProductRoot from two SHA-256 hex digests: a folder from the
        /// customer id, and a file name from the customer id, installation id and a fixed suffix.
        /// Changing either id changes the path, so each installation is checked against its own
        /// anchor.
        /// </summary>
        private static string WorkstationLedgerHighWaterPath()
        {
            string customerId = W1703EditionConfig.CompatibilityCustomerId;
            string scope = Sha256Hex(Encoding.UTF8.GetBytes(customerId));
            string file = Sha256Hex(Encoding.UTF8.GetBytes(
                customerId + "|" + installationId + "|LEDGER"));
            return W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(
                W1703DataSeparation.ProductRoot, "Server-Sicherheitsanker", scope, file + ".dat"),
                "Schutzanker der Arbeitsplatzliste");
        }

        /// <summary>
        /// Uses a different label from WorkstationLedgerEntropy, so anchor bytes do not decrypt
        /// with the ledger entropy, and marker or ledger bytes do not decrypt as an anchor.
        /// </summary>
        private static byte[] WorkstationLedgerHighWaterEntropy()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|ARBEITSPLAETZE-HIGHWATER-1|"
                    + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
        }

        /// <summary>
        /// Guards both writers: the generation must be at least 1, and both hashes must be 64 hex
        /// characters, the length of one SHA-256 digest in hex; otherwise it throws before anything
        /// is protected.
        /// </summary>
        private static void ValidateWorkstationLedgerAnchorValues(long ledgerGeneration,
            string ledgerHash, string pairingHash)
        {
            if (ledgerGeneration < 1L || string.IsNullOrWhiteSpace(ledgerHash)
                || ledgerHash.Length != 64 || !ledgerHash.All(Uri.IsHexDigit)
                || string.IsNullOrWhiteSpace(pairingHash)
                || pairingHash.Length != 64 || !pairingHash.All(Uri.IsHexDigit))
                throw new InvalidDataException("Ungültiger Schutzvermerk der Arbeitsplatzliste.");
        }

        private static byte[] CreateWorkstationLedgerMarkerBytes(long ledgerGeneration,
            string ledgerHash, string pairingHash)
        {
            ValidateWorkstationLedgerAnchorValues(ledgerGeneration, ledgerHash, pairingHash);
            // The marker text holds the installation id, the generation and both hashes
            // upper-cased, one field per LF-terminated line, which is the layout
            // TryReadWorkstationLedgerMarker expects.
            string payload = "W-ARBEITSPLAETZE-PROTECTED-3\n"
                + "InstallationId=" + installationId + "\n"
                + "Generation=" + ledgerGeneration.ToString(CultureInfo.InvariantCulture) + "\n"
                + "LedgerHash=" + ledgerHash.ToUpperInvariant() + "\n"
                + "PairingHash=" + pairingHash.ToUpperInvariant() + "\n";
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(payload),
                WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser);
        }

        private static byte[] CreateWorkstationLedgerHighWaterBytes(long ledgerGeneration,
            string ledgerHash, string pairingHash)
        {
            ValidateWorkstationLedgerAnchorValues(ledgerGeneration, ledgerHash, pairingHash);
            // Holds the same fields as the marker under a different header and is protected with
            // the anchor entropy, so the anchor is a second, separately protected copy of the
            // commit data.
            string payload = "W-ARBEITSPLAETZE-HIGHWATER-1\n"
                + "InstallationId=" + installationId + "\n"
                + "Generation=" + ledgerGeneration.ToString(CultureInfo.InvariantCulture) + "\n"
                + "LedgerHash=" + ledgerHash.ToUpperInvariant() + "\n"
                + "PairingHash=" + pairingHash.ToUpperInvariant() + "\n";
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(payload),
                WorkstationLedgerHighWaterEntropy(), DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Reads the marker. A version-1 or version-2 marker returns true with legacyMarker set and
        /// the other outputs empty, so callers must check the flag. A current marker needs exactly
        /// five lines, this installation's id, a canonical positive generation and two 64-character
        /// upper-case hex hashes; any exception yields false with reset outputs.
        /// </summary>
        private static bool TryReadWorkstationLedgerMarker(out long ledgerGeneration, out string ledgerHash,
            out string pairingHash, out bool legacyMarker)
        {
            ledgerGeneration = 0L;
            ledgerHash = "";
            pairingHash = "";
            legacyMarker = false;
            try
            {
                byte[] encrypted;
                if (!W6100MultiUser.TryReadFileBytesOnce(workstationLedgerMarkerFile,
                    W6100MultiUser.BrowserBodyLimit, out encrypted))
                    return false;
                byte[] bytes = ProtectedData.Unprotect(encrypted, WorkstationLedgerEntropy(),
                    DataProtectionScope.CurrentUser);
                string text = new UTF8Encoding(false, true).GetString(bytes);
                // Version 1 must match the whole text exactly, while version 2 is recognised by
                // its first line alone.
                if (text == "W-ARBEITSPLAETZE-PROTECTED-1")
                {
                    legacyMarker = true;
                    return true;
                }
                if (text.StartsWith("W-ARBEITSPLAETZE-PROTECTED-2\n", StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                    return false;
                // Removing the final LF before splitting means a valid marker splits into exactly
                // five lines; an extra blank line makes six and fails.
                string[] lines = text.Substring(0, text.Length - 1).Split(new[] { '\n' });
                if (lines.Length != 5 || lines[0] != "W-ARBEITSPLAETZE-PROTECTED-3"
                    || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[2].StartsWith("Generation=", StringComparison.Ordinal)
                    || !lines[3].StartsWith("LedgerHash=", StringComparison.Ordinal)
                    || !lines[4].StartsWith("PairingHash=", StringComparison.Ordinal)
                    || !string.Equals(lines[1].Substring("InstallationId=".Length), installationId,
                        StringComparison.Ordinal))
                    return false;
                if (!long.TryParse(lines[2].Substring("Generation=".Length), NumberStyles.None,
                        CultureInfo.InvariantCulture, out ledgerGeneration)
                    || ledgerGeneration < 1L
                    || !string.Equals(lines[2].Substring("Generation=".Length),
                        ledgerGeneration.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    return false;
                ledgerHash = lines[3].Substring("LedgerHash=".Length);
                pairingHash = lines[4].Substring("PairingHash=".Length);
                // Upper case is required because the writers upper-case both hashes, so a value
                // read here compares ordinally with what was written.
                return ledgerHash.Length == 64 && ledgerHash.All(Uri.IsHexDigit)
                    && string.Equals(ledgerHash, ledgerHash.ToUpperInvariant(), StringComparison.Ordinal)
                    && pairingHash.Length == 64 && pairingHash.All(Uri.IsHexDigit)
                    && string.Equals(pairingHash, pairingHash.ToUpperInvariant(), StringComparison.Ordinal);
            }
            catch
            {
                ledgerGeneration = 0L;
                ledgerHash = "";
                pairingHash = "";
                legacyMarker = false;
                return false;
            }
        }

        /// <summary>
        /// Reads the anchor from the given path with the same layout rules as a current marker, but
        /// with its own header and entropy and no legacy form.
        /// </summary>
        private static bool TryReadWorkstationLedgerHighWater(string path, out long ledgerGeneration,
            out string ledgerHash, out string pairingHash)
        {
            ledgerGeneration = 0L;
            ledgerHash = "";
            pairingHash = "";
            try
            {
                byte[] encrypted;
                if (!W6100MultiUser.TryReadFileBytesOnce(path, W6100MultiUser.BrowserBodyLimit, out encrypted))
                    return false;
                byte[] bytes = ProtectedData.Unprotect(encrypted, WorkstationLedgerHighWaterEntropy(),
                    DataProtectionScope.CurrentUser);
                string text = new UTF8Encoding(false, true).GetString(bytes);
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                    return false;
                string[] lines = text.Substring(0, text.Length - 1).Split(new[] { '\n' });
                if (lines.Length != 5 || lines[0] != "W-ARBEITSPLAETZE-HIGHWATER-1"
                    || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[2].StartsWith("Generation=", StringComparison.Ordinal)
                    || !lines[3].StartsWith("LedgerHash=", StringComparison.Ordinal)
                    || !lines[4].StartsWith("PairingHash=", StringComparison.Ordinal)
                    || !string.Equals(lines[1].Substring("InstallationId=".Length), installationId,
                        StringComparison.Ordinal))
                    return false;
                // The generation must round-trip: "12" passes, while "012" or "0" fails.
                if (!long.TryParse(lines[2].Substring("Generation=".Length), NumberStyles.None,
                        CultureInfo.InvariantCulture, out ledgerGeneration)
                    || ledgerGeneration < 1L
                    || !string.Equals(lines[2].Substring("Generation=".Length),
                        ledgerGeneration.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    return false;
                ledgerHash = lines[3].Substring("LedgerHash=".Length);
                pairingHash = lines[4].Substring("PairingHash=".Length);
                return ledgerHash.Length == 64 && ledgerHash.All(Uri.IsHexDigit)
                    && string.Equals(ledgerHash, ledgerHash.ToUpperInvariant(), StringComparison.Ordinal)
                    && pairingHash.Length == 64 && pairingHash.All(Uri.IsHexDigit)
                    && string.Equals(pairingHash, pairingHash.ToUpperInvariant(), StringComparison.Ordinal);
            }
            catch
            {
                ledgerGeneration = 0L;
                ledgerHash = "";
                pairingHash = "";
                return false;
            }
        }

        /// <summary>
        /// Succeeds only if the server pairing file decrypts under the server pairing entropy to a
        /// 16-character code drawn from PairingAlphabet after normalisation. The returned hash is
        /// the SHA-256 of the encrypted file bytes rather than of the code, so any change to the
        /// file's bytes changes it.
        /// </summary>
        private static bool TryReadServerPairingHash(out string pairingHash)
        {
            pairingHash = "";
            try
            {
                byte[] encrypted;
                if (!W6100MultiUser.TryReadFileBytesOnce(serverPairingFile,
                    W6100MultiUser.BrowserBodyLimit, out encrypted))
                    return false;
                byte[] bytes = ProtectedData.Unprotect(encrypted, PairingEntropy("SERVER"),
                    DataProtectionScope.CurrentUser);
                string code = NormalizePairingCode(new UTF8Encoding(false, true).GetString(bytes));
                if (code.Length != 16
                    || code.Any(c => PairingAlphabet.IndexOf(c) < 0))
                    return false;
                pairingHash = W6100MultiUser.Sha256Hex(encrypted);
                return true;
            }
            catch
            {
                pairingHash = "";
                return false;
            }
        }

        /// <summary>
        /// Proves a committed state at expectedGeneration. The marker must be current and at that
        /// generation, and the anchor must agree with it on generation, ledger hash and pairing
        /// hash. The live pairing file must still hash to the recorded value, and both the primary
        /// and the .bak must match. Example: after generation 4 is saved, replacing only the mirror
        /// or the pairing file makes this return false.
        /// </summary>
        private static bool TryValidateCommittedWorkstationLedgerState(long expectedGeneration)
        {
            // Generation 0 means nothing has been committed, so there is no state to prove.
            if (expectedGeneration < 1L)
                return false;
            long markerGeneration;
            string ledgerHash;
            string pairingHash;
            bool legacyMarker;
            long anchorGeneration;
            string anchorHash;
            string anchorPairing;
            string currentPairing;
            Dictionary<string, W6100KnownWorkstation> loaded;
            if (!W6100MultiUser.TryReadWorkstationLedgerMarker(out markerGeneration, out ledgerHash,
                    out pairingHash, out legacyMarker)
                || legacyMarker
                || markerGeneration != expectedGeneration
                || !W6100MultiUser.TryReadWorkstationLedgerHighWater(
                    W6100MultiUser.WorkstationLedgerHighWaterPath(), out anchorGeneration,
                    out anchorHash, out anchorPairing)
                || anchorGeneration != markerGeneration
                || !string.Equals(anchorHash, ledgerHash, StringComparison.Ordinal)
                || !string.Equals(anchorPairing, pairingHash, StringComparison.Ordinal)
                || !W6100MultiUser.TryReadServerPairingHash(out currentPairing)
                || !string.Equals(currentPairing, pairingHash, StringComparison.Ordinal)
                || !W6100MultiUser.WorkstationLedgerFileMatchesAnchor(workstationLedgerFile,
                    markerGeneration, ledgerHash, out loaded)
                || !W6100MultiUser.WorkstationLedgerFileMatchesAnchor(workstationLedgerFile + ".bak",
                    markerGeneration, ledgerHash, out loaded))
                return false;
            return true;
        }
    }
}
