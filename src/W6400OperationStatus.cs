/*
 * Keeps a sealed operation status record (installed version, last backup times and path, event
 * log) as XML in a data folder, stored as two identical copies plus a transaction file that exists
 * only while a write is in progress. Each public operation locks one shared gate, loads or creates
 * the state, optionally changes it and saves it, and reports failure as false plus the exception
 * message. Loading first replays any leftover transaction, then reconciles the two copies,
 * repairing a missing or invalid one from the other and refusing to continue on conflict or total
 * corruption.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One log entry; Kind and Detail start as empty strings and are trimmed when added through
    /// AddEvent.
    /// </summary>
    [Serializable]
    public sealed class W6400OperationEvent
    {
        public DateTime Utc { get; set; }
        public string Kind { get; set; }
        public string Detail { get; set; }

        public W6400OperationEvent()
        {
            Kind = "";
            Detail = "";
        }
    }

    /// <summary>
    /// Root of the serialized record; every field except SealSha256 feeds the seal, and TryLoad
    /// accepts a file only when Format matches the store's constant and the seal verifies.
    /// </summary>
    [Serializable]
    [XmlRoot("WBetriebsstatus")]
    public sealed class W6400OperationState
    {
        public string Format { get; set; }
        public string InstalledVisibleVersion { get; set; }
        public string InstalledInternalVersion { get; set; }
        public DateTime InstalledUtc { get; set; }
        public DateTime LastManualBackupUtc { get; set; }
        public DateTime LastAutomaticBackupUtc { get; set; }
        public string LastBackupPath { get; set; }
        public List<W6400OperationEvent> Events { get; set; }
        /// <summary>
        /// Lowercase hex SHA-256 of the canonical form of the other fields, as computed by
        /// CalculateSeal.
        /// </summary>
        public string SealSha256 { get; set; }

        public W6400OperationState()
        {
            Format = "W-BETRIEBSSTATUS-1";
            InstalledVisibleVersion = "";
            InstalledInternalVersion = "";
            LastBackupPath = "";
            Events = new List<W6400OperationEvent>();
            SealSha256 = "";
        }
    }

    internal static class W6400OperationStore
    {
        /// <summary>
        /// Must equal the default set in the state constructor; TryLoad rejects any file whose
        /// Format differs.
        /// </summary>
        private const string Format = "W-BETRIEBSSTATUS-1";
        /// <summary>
        /// Enforced on both sides: Save trims to this many newest events, TryLoad rejects files
        /// holding more.
        /// </summary>
        private const int MaximumEvents = 500;
        private const string TransactionFileName = "W-BETRIEBSSTATUS-1.transaktion.xml";
        /// <summary>
        /// Serializes every public operation within the process; the private helpers assume it is
        /// already held.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Writes only when the stored version pair differs from the hard-coded one, so a repeat
        /// call just reads; on a brand-new folder LoadOrCreate has already stored this pair, so no
        /// second installation event is added.
        /// </summary>
        internal static bool EnsureInstalled(string dataRoot, out string error)
        {
            error = "";
            lock (Gate)
            {
                try
                {
                    W6400OperationState state = LoadOrCreate(dataRoot);
                    if (!string.Equals(state.InstalledVisibleVersion, "2.0.0.0", StringComparison.Ordinal) ||
                        !string.Equals(state.InstalledInternalVersion, "A02000", StringComparison.Ordinal))
                    {
                        state.InstalledVisibleVersion = "2.0.0.0";
                        state.InstalledInternalVersion = "A02000";
                        state.InstalledUtc = DateTime.UtcNow;
                        AddEvent(state, W6400Text.T("EventInstallation"), W6400Text.F("EventInstalledVersion", "2.0.0.0", "A02000"));
                        Save(dataRoot, state);
                    }
                    return true;
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Updates only the timestamp matching the backup kind, so LastSuccessfulBackupUtc can
        /// compare both; the event detail names just the file, while the full path goes into
        /// LastBackupPath.
        /// </summary>
        internal static bool RecordBackup(string dataRoot, bool automatic, string path, out string error)
        {
            error = "";
            lock (Gate)
            {
                try
                {
                    W6400OperationState state = LoadOrCreate(dataRoot);
                    DateTime moment = DateTime.UtcNow;
                    if (automatic)
                        state.LastAutomaticBackupUtc = moment;
                    else
                        state.LastManualBackupUtc = moment;
                    // A null path becomes empty because XmlSerializer omits null strings and a
                    // read-back copy would hold "" instead, failing the ordinal comparison in
                    // Save's verification.
                    state.LastBackupPath = path ?? "";
                    AddEvent(state, automatic ? W6400Text.T("EventAutomaticBackup") : W6400Text.T("EventManualBackup"),
                        string.IsNullOrWhiteSpace(path) ? W6400Text.T("EventBackupChecked") : W6400Text.F("EventFileChecked", Path.GetFileName(path)));
                    Save(dataRoot, state);
                    return true;
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Kind and detail are stored trimmed and otherwise unchecked.
        /// </summary>
        internal static bool RecordEvent(string dataRoot, string kind, string detail, out string error)
        {
            error = "";
            lock (Gate)
            {
                try
                {
                    W6400OperationState state = LoadOrCreate(dataRoot);
                    AddEvent(state, kind, detail);
                    Save(dataRoot, state);
                    return true;
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Even a read can write: LoadOrCreate may replay a transaction, repair a copy or create
        /// the first state. On failure state stays null.
        /// </summary>
        internal static bool TryRead(string dataRoot, out W6400OperationState state, out string error)
        {
            state = null;
            error = "";
            lock (Gate)
            {
                try
                {
                    state = LoadOrCreate(dataRoot);
                    return true;
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the later of the two backup times, for example manual at 10:00 and automatic at
        /// 09:00 gives 10:00; when reading fails, or neither backup was ever recorded, the result
        /// is DateTime.MinValue.
        /// </summary>
        internal static DateTime LastSuccessfulBackupUtc(string dataRoot)
        {
            W6400OperationState state;
            string error;
            if (!TryRead(dataRoot, out state, out error) || state == null)
                return DateTime.MinValue;
            return state.LastManualBackupUtc > state.LastAutomaticBackupUtc ? state.LastManualBackupUtc : state.LastAutomaticBackupUtc;
        }

        /// <summary>
        /// Throws on unusable input rather than returning a default, so callers never continue with
        /// a silently reset state.
        /// </summary>
        private static W6400OperationState LoadOrCreate(string dataRoot)
        {
            if (string.IsNullOrWhiteSpace(dataRoot))
                throw new ArgumentException(W6400Text.T("DataFolderMissing"), "dataRoot");
            Directory.CreateDirectory(dataRoot);
            string left = Path.Combine(dataRoot, "W-BETRIEBSSTATUS-1.xml");
            string right = Path.Combine(dataRoot, "W-BETRIEBSSTATUS-1.spiegel.xml");
            string transaction = Path.Combine(dataRoot, TransactionFileName);
            // A surviving transaction file means a Save stopped before cleanup; its content is the
            // newest intended state, so it overrides both copies and is written into each.
            if (File.Exists(transaction))
            {
                W6400OperationState pending;
                // A corrupt transaction aborts the load instead of falling back to possibly older
                // copies.
                if (!TryLoad(transaction, out pending))
                    throw new InvalidDataException(W6400Text.T("OperationTransactionCorrupt"));
                WriteOne(left, pending);
                WriteOne(right, pending);
                W6400OperationState leftRead;
                W6400OperationState rightRead;
                if (!TryLoad(left, out leftRead) || !TryLoad(right, out rightRead) ||
                    !OperationStatesEqual(pending, leftRead) || !OperationStatesEqual(pending, rightRead) || !OperationStatesEqual(leftRead, rightRead))
                    throw new InvalidDataException(W6400Text.T("OperationStateReadbackFailed"));
                // The transaction is removed only after both copies verify; if deletion fails, the
                // next load simply replays the same state again.
                TryDelete(transaction);
                return pending;
            }
            bool leftExists = File.Exists(left);
            bool rightExists = File.Exists(right);
            W6400OperationState leftState;
            W6400OperationState rightState;
            bool leftValid = TryLoad(left, out leftState);
            bool rightValid = TryLoad(right, out rightState);
            // Two valid but different copies are a conflict, and neither is preferred.
            if (leftValid && rightValid)
            {
                if (!OperationStatesEqual(leftState, rightState))
                    throw new InvalidDataException(W6400Text.T("OperationStateConflict"));
                return leftState;
            }
            // A single valid copy rewrites the other, whether that one was missing or failed its
            // checks.
            if (leftValid)
            {
                WriteOne(right, leftState);
                return leftState;
            }
            if (rightValid)
            {
                WriteOne(left, rightState);
                return rightState;
            }
            // Files exist but none is valid: throwing here keeps a fresh state from overwriting
            // what might still be recoverable.
            if (leftExists || rightExists)
                throw new InvalidDataException(W6400Text.T("OperationStateCorrupt"));

            // No files at all counts as first start, and the new state is saved at once.
            W6400OperationState created = new W6400OperationState();
            created.InstalledVisibleVersion = "2.0.0.0";
            created.InstalledInternalVersion = "A02000";
            created.InstalledUtc = DateTime.UtcNow;
            AddEvent(created, W6400Text.T("EventInstallation"), W6400Text.F("EventFirstStart", "2.0.0.0"));
            Save(dataRoot, created);
            return created;
        }

        /// <summary>
        /// Returns false instead of throwing for a missing, empty, oversized, malformed,
        /// wrong-format or badly sealed file.
        /// </summary>
        private static bool TryLoad(string path, out W6400OperationState state)
        {
            state = null;
            if (!File.Exists(path))
                return false;
            try
            {
                FileInfo file = new FileInfo(path);
                // Limits the file to 1 byte up to 4 MiB before parsing.
                if (file.Length <= 0 || file.Length > 4 * 1024 * 1024)
                    return false;
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are refused and no resolver is set, so external entities are not loaded.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                settings.MaxCharactersInDocument = 4 * 1024 * 1024;
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(W6400OperationState));
                    state = (W6400OperationState)serializer.Deserialize(reader);
                }
                // Structural checks precede the seal check: format, non-null list, at most 500
                // entries and no null entries.
                if (state == null || !string.Equals(state.Format, Format, StringComparison.Ordinal) ||
                    state.Events == null || state.Events.Count > MaximumEvents ||
                    Array.Exists(state.Events.ToArray(), delegate(W6400OperationEvent item) { return item == null; }))
                    return false;
                // The seal is recomputed the same way Save computes it and then restored, because
                // OperationStatesEqual also compares stored seals.
                string expected = state.SealSha256;
                state.SealSha256 = "";
                string actual = CalculateSeal(state);
                state.SealSha256 = expected;
                // Hex case is ignored when comparing, while IsSha256 still demands exactly 64 hex
                // digits.
                return IsSha256(expected) && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Changes the caller's object in place: the list may be trimmed, and Format and the seal
        /// are reset.
        /// </summary>
        private static void Save(string dataRoot, W6400OperationState state)
        {
            if (state == null)
                throw new ArgumentNullException("state");
            if (state.Events == null)
                state.Events = new List<W6400OperationEvent>();
            // Keeps the newest 500 by Utc and restores ascending order; since loaded files hold at
            // most 500 and callers add one, usually only the single oldest entry is dropped.
            if (state.Events.Count > MaximumEvents)
                state.Events = state.Events
                    .OrderByDescending(delegate(W6400OperationEvent item) { return item.Utc; })
                    .Take(MaximumEvents)
                    .OrderBy(delegate(W6400OperationEvent item) { return item.Utc; })
                    .ToList();
            state.Format = Format;
            state.SealSha256 = "";
            state.SealSha256 = CalculateSeal(state);
            string left = Path.Combine(dataRoot, "W-BETRIEBSSTATUS-1.xml");
            string right = Path.Combine(dataRoot, "W-BETRIEBSSTATUS-1.spiegel.xml");
            string transaction = Path.Combine(dataRoot, TransactionFileName);
            // The transaction file is written first, so a stop between the two copy writes leaves
            // it for LoadOrCreate to replay.
            WriteOne(transaction, state);
            WriteOne(left, state);
            WriteOne(right, state);
            W6400OperationState leftState;
            W6400OperationState rightState;
            // Both copies are read back from disk and must match the saved state and each other
            // before the transaction is dropped.
            if (!TryLoad(left, out leftState) || !TryLoad(right, out rightState) ||
                !OperationStatesEqual(state, leftState) || !OperationStatesEqual(state, rightState) || !OperationStatesEqual(leftState, rightState))
                throw new InvalidDataException(W6400Text.T("OperationStateReadbackFailed"));
            TryDelete(transaction);
        }

        /// <summary>
        /// Writes a sibling temporary file, verifies it by reading it back, then swaps it into
        /// place, so the target is never left half written.
        /// </summary>
        private static void WriteOne(string path, W6400OperationState state)
        {
            // A fresh GUID in the name together with CreateNew guarantees the temporary file is
            // new and not an older leftover.
            string temporary = path + ".neu-" + Guid.NewGuid().ToString("N");
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = new UTF8Encoding(false);
                settings.Indent = true;
                settings.NewLineChars = "\r\n";
                // Line breaks in values are written as character references; otherwise the reader
                // would normalize them and the read-back strings and seal would no longer match.
                settings.NewLineHandling = NewLineHandling.Entitize;
                using (MemoryStream memory = new MemoryStream())
                {
                    using (XmlWriter writer = XmlWriter.Create(memory, settings))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(W6400OperationState));
                        serializer.Serialize(writer, state);
                    }
                    byte[] bytes = memory.ToArray();
                    // Write-through plus Flush(true) push the bytes to disk before verification
                    // and the swap.
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough))
                    {
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush(true);
                    }
                }
                W6400OperationState readback;
                if (!TryLoad(temporary, out readback) || !OperationStatesEqual(state, readback))
                    throw new InvalidDataException(W6400Text.T("OperationStateReadbackFailed"));
                // File.Replace needs an existing destination, so the first write moves instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                // Removes the temporary file when verification or the swap failed; cleanup errors
                // are ignored so the original exception propagates.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Timestamps with the current UTC time; null kind or detail become empty strings.
        /// </summary>
        private static void AddEvent(W6400OperationState state, string kind, string detail)
        {
            if (state.Events == null)
                state.Events = new List<W6400OperationEvent>();
            state.Events.Add(new W6400OperationEvent { Utc = DateTime.UtcNow, Kind = (kind ?? "").Trim(), Detail = (detail ?? "").Trim() });
        }

        /// <summary>
        /// Builds a length-prefixed string from the fixed fields followed by each event in list
        /// order, then hashes its UTF-8 bytes; the seal field itself is left out, and times enter
        /// as ticks only, so DateTimeKind is not covered.
        /// </summary>
        private static string CalculateSeal(W6400OperationState state)
        {
            StringBuilder canonical = new StringBuilder();
            AppendCanonical(canonical, state.Format);
            AppendCanonical(canonical, state.InstalledVisibleVersion);
            AppendCanonical(canonical, state.InstalledInternalVersion);
            AppendCanonical(canonical, state.InstalledUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            AppendCanonical(canonical, state.LastManualBackupUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            AppendCanonical(canonical, state.LastAutomaticBackupUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            AppendCanonical(canonical, state.LastBackupPath);
            foreach (W6400OperationEvent item in state.Events.Where(delegate(W6400OperationEvent entry) { return entry != null; }))
            {
                AppendCanonical(canonical, item.Utc.Ticks.ToString(CultureInfo.InvariantCulture));
                AppendCanonical(canonical, item.Kind);
                AppendCanonical(canonical, item.Detail);
            }
            return Hash(Encoding.UTF8.GetBytes(canonical.ToString()));
        }

        /// <summary>
        /// Each value is written as length, colon, value, semicolon, for example "abc" gives
        /// "3:abc;" and null or empty gives "0:;", so shifting text between adjacent fields changes
        /// the result.
        /// </summary>
        private static void AppendCanonical(StringBuilder target, string value)
        {
            string safe = value ?? "";
            target.Append(safe.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(safe).Append(';');
        }

        /// <summary>
        /// Field-by-field equality used for read-back checks: strings compare ordinally, the seal
        /// ignores case, dates compare by ticks, and events must match in the same order.
        /// </summary>
        private static bool OperationStatesEqual(W6400OperationState left, W6400OperationState right)
        {
            if (left == null || right == null || left.Events == null || right.Events == null ||
                !string.Equals(left.Format, right.Format, StringComparison.Ordinal) ||
                !string.Equals(left.InstalledVisibleVersion, right.InstalledVisibleVersion, StringComparison.Ordinal) ||
                !string.Equals(left.InstalledInternalVersion, right.InstalledInternalVersion, StringComparison.Ordinal) ||
                left.InstalledUtc != right.InstalledUtc ||
                left.LastManualBackupUtc != right.LastManualBackupUtc ||
                left.LastAutomaticBackupUtc != right.LastAutomaticBackupUtc ||
                !string.Equals(left.LastBackupPath, right.LastBackupPath, StringComparison.Ordinal) ||
                !string.Equals(left.SealSha256, right.SealSha256, StringComparison.OrdinalIgnoreCase) ||
                left.Events.Count != right.Events.Count)
                return false;
            for (int index = 0; index < left.Events.Count; index++)
            {
                W6400OperationEvent a = left.Events[index];
                W6400OperationEvent b = right.Events[index];
                if (a == null || b == null || a.Utc != b.Utc || !string.Equals(a.Kind, b.Kind, StringComparison.Ordinal) ||
                    !string.Equals(a.Detail, b.Detail, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts exactly 64 hex digits of either case.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (value == null || value.Length != 64)
                return false;
            foreach (char character in value)
            {
                if (!Uri.IsHexDigit(character))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Produces lowercase hex, two digits per byte, 64 characters in total.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hash = new StringBuilder(64);
                foreach (byte item in sha.ComputeHash(bytes))
                    hash.Append(item.ToString("x2", CultureInfo.InvariantCulture));
                return hash.ToString();
            }
        }
    }

    /// <summary>
    /// Holds the current page text and a history appendix; CompleteText joins them with one blank
    /// line between.
    /// </summary>
    internal sealed class W6400StatusReport
    {
        internal string CurrentPage = "";
        internal string HistoryAppendix = "";

        internal string CompleteText
        {
            get { return CurrentPage + "\r\n\r\n" + HistoryAppendix; }
        }
    }
}
