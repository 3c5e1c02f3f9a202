/*
 * Loads, checks and repairs the multi-user network settings, and holds small helpers for nonces,
 * server IDs, message freshness and request rate limits. On load, an encrypted settings file and
 * its `.bak` mirror are only accepted when their SHA-256 matches both a protection marker and a
 * separate high-water file, and both of those must agree on role, generation and hash. A broken
 * copy is rebuilt from the verified other copy through a temp file, `File.Replace` and a read-back
 * check. A missing or unanchored settings file is only accepted on a first-run path or an
 * authorized legacy migration. Every other case sets the integrity-failure state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Writes to a new file only: `FileMode.CreateNew` throws if the path exists, which is why
        /// callers pass GUID-based temp names. `Flush(true)` pushes the data through to the disk
        /// before the caller swaps the file into place.
        /// </summary>
        private static void WriteBytesDurably(string path, byte[] bytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
        /// <summary>
        /// Opens the file with read-only sharing, so writers are shut out while it is read. The
        /// empty, oversize and truncation checks are left to `TryReadOpenStreamBytes`. Any I/O
        /// error becomes a false return with `bytes` set to null.
        /// </summary>
        private static bool TryReadFileBytesOnce(string path, int maximumBytes, out byte[] bytes)
        {
            bytes = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || maximumBytes <= 0) return false;
                using (FileStream stream = new FileStream(path, FileMode.Open,
                        FileAccess.Read, FileShare.Read))
                {
                    return TryReadOpenStreamBytes(stream, maximumBytes, out bytes);
                }
            }
            catch
            {
                bytes = null;
                return false;
            }
        }

        /// <summary>
        /// Reads a file of 1 to `maximumBytes` bytes in one pass. `stream.Length` is taken as the
        /// expected size, so it must lie between 1 and the limit.
        /// </summary>
        private static bool TryReadOpenStreamBytes(FileStream stream, int maximumBytes,
            out byte[] bytes)
        {
            bytes = null;
            try
            {
                if (stream == null || !stream.CanRead || maximumBytes <= 0 ||
                    stream.Length <= 0 || stream.Length > maximumBytes) return false;
                stream.Position = 0;
                // The cast cannot overflow, because the length was just checked to be at most
                // `maximumBytes`, which is an int.
                byte[] loaded = new byte[checked((int)stream.Length)];
                int offset = 0;
                while (offset < loaded.Length)
                {
                    int read = stream.Read(loaded, offset, loaded.Length - offset);
                    // A zero read before the buffer is full means the file shrank after its length
                    // was taken.
                    if (read <= 0) return false;
                    offset += read;
                }
                // One more byte after the expected length means the file grew during the read.
                // Either change makes the read fail, so only a consistent snapshot is returned.
                if (stream.ReadByte() != -1) return false;
                bytes = loaded;
                return true;
            }
            catch
            {
                bytes = null;
                return false;
            }
        }
        /// <summary>
        /// Fills the buffer from the cryptographic random number generator. This is not
        /// `System.Random`.
        /// </summary>
        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);
            return bytes;
        }

        private static string NewNonce()
        {
            // 16 random bytes give 32 uppercase hex characters once the dashes are removed, which
            // is exactly the form `IsValidNonce` accepts.
            return BitConverter.ToString(RandomBytes(16)).Replace("-", "");
        }

        /// <summary>
        /// An HMAC-SHA256 of a fixed label under the given key. It yields 32 bytes, shown as 64
        /// uppercase hex characters, so the same key always gives the same ID.
        /// </summary>
        private static string ComputeServerId(byte[] key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(
                        "SchiesssportManagerW|Mehrplatz|Generation3|W-MEHRPLATZ-5|SERVER-ID")))
                    .Replace("-", "");
        }

        /// <summary>
        /// Accepts 64 hex characters in either case. This is the length `ComputeServerId` produces.
        /// </summary>
        private static bool IsValidServerId(string value)
        {
            return value != null && value.Length == 64 &&
                   value.All(delegate(char c) { return Uri.IsHexDigit(c); });
        }

        private static bool IsValidNonce(string value)
        {
            return value != null && value.Length == 32 &&
                   value.All(delegate(char c) { return Uri.IsHexDigit(c); });
        }

        private static bool IsFreshMessage(W6100WireMessage message)
        {
            // Ticks outside the `DateTime` range are rejected before the subtraction, so a wild
            // timestamp never takes part in it.
            if (message == null || message.TimestampUtcTicks < DateTime.MinValue.Ticks ||
                message.TimestampUtcTicks > DateTime.MaxValue.Ticks) return false;
            // A positive delta means the message is in the past and a negative one means it is in
            // the future. For example, a message 45 s old gives delta = 450,000,000 ticks, which
            // exceeds 300,000,000 (30 s), so it is stale. A clock 10 s ahead gives -100,000,000,
            // which is accepted.
            long delta = DateTime.UtcNow.Ticks - message.TimestampUtcTicks;
            return delta >= -TimeSpan.FromSeconds(30).Ticks &&
                   delta <= TimeSpan.FromSeconds(30).Ticks;
        }

        private static void RemoveExpiredHelloNonces()
        {
            // Entries first seen more than two minutes ago are dropped. That is well beyond the
            // ±30 s freshness window, so a replayed hello still inside that window is still found.
            DateTime cutoff = DateTime.UtcNow.AddMinutes(-2);
            // The expired keys are copied to a list first, so the removals do not change the
            // collection while it is being enumerated.
            foreach (string key in recentHelloNonces
                .Where(delegate(KeyValuePair<string, DateTime> x) { return x.Value < cutoff; })
                .Select(delegate(KeyValuePair<string, DateTime> x) { return x.Key; }).ToList())
                recentHelloNonces.Remove(key);
        }

        /// <summary>
        /// A fixed one-minute window per session. The first request after 60 s, or the first
        /// request ever (`MinValue`), starts a new window at zero. Within a window, the request
        /// that brings the count to `MaximumRequestsPerMinute + 1` and all later ones return false.
        /// </summary>
        private static bool AllowSessionRequest(W6100SessionInfo session, string kind)
        {
            DateTime now = DateTime.UtcNow;
            if (session.RequestWindowUtc == DateTime.MinValue ||
                now - session.RequestWindowUtc >= TimeSpan.FromMinutes(1))
            {
                session.RequestWindowUtc = now;
                session.RequestsInWindow = 0;
            }
            // The counter also goes up for rejected requests, but that cannot lock a session out
            // beyond the current window.
            session.RequestsInWindow++;
            return session.RequestsInWindow <= MaximumRequestsPerMinute;
        }
        private static void LoadSettings()
        {
            // `installationId` must be set first, because the settings entropy, the high-water
            // path and the `InstallationId` checks in every parser depend on it.
            installationId = W6320ProLicense.InstallationId;
            // All state is reset to Local defaults first, so each early return leaves a known
            // state behind unless `SetSettingsIntegrityFailure` has overridden it.
            configuredRole = W6100NetworkRole.Local;
            activeRole = W6100NetworkRole.Local;
            settingsIntegrityFailure = false;
            legacySettingsMigrationInProgress = false;
            settingsGeneration = 0;
            lastServerAddress = "";
            lastServerId = "";
            string backup = settingsFile + ".bak";
            string highWaterFile = SettingsHighWaterPath();
            bool markerPresent = File.Exists(settingsProtectionMarkerFile);
            bool highWaterPresent = File.Exists(highWaterFile);
            // If either anchor file exists, the settings have been committed under protection
            // before. From then on only anchor-verified copies are accepted, and the unprotected
            // paths below are never reached.
            if (markerPresent || highWaterPresent)
            {
                W6100NetworkRole protectedRole = W6100NetworkRole.Unavailable;
                string protectedHash = "";
                long protectedGeneration = 0;
                bool markerLegacy = false;
                W6100NetworkRole highWaterRole;
                string highWaterHash;
                long highWaterGeneration;
                // The check fails when the initialization barrier is missing, when only one of the
                // two anchor files exists, when the marker is unreadable, legacy or below
                // generation 1, or when the high-water file disagrees with it on role, generation
                // or hash.
                if ((!W6320ProLicense.HasNetworkStateInitializationBarrier ||
                     !markerPresent || !highWaterPresent ||
                     !TryReadSettingsProtectionMarker(out protectedRole,
                        out protectedGeneration, out protectedHash, out markerLegacy)) ||
                    markerLegacy || protectedGeneration < 1 ||
                    !TryReadSettingsHighWater(highWaterFile, out highWaterRole,
                        out highWaterGeneration, out highWaterHash) ||
                    highWaterRole != protectedRole || highWaterGeneration != protectedGeneration ||
                    !string.Equals(highWaterHash, protectedHash, StringComparison.Ordinal))
                {
                    SetSettingsIntegrityFailure(
                        "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                    return;
                }
                W6100NetworkRole loadedRole;
                string address, storedServerId;
                // The primary matches the anchor. The backup is then checked, and if it does not
                // match it is rebuilt from the primary.
                if (SettingsFileMatchesAnchor(settingsFile, protectedRole, protectedGeneration,
                        protectedHash, out loadedRole, out address, out storedServerId))
                {
                    if (!SettingsFileMatchesAnchor(backup, protectedRole, protectedGeneration,
                            protectedHash, out loadedRole, out address, out storedServerId) &&
                        !RestoreSettingsMirrorFromPrimary(protectedRole, protectedGeneration,
                            protectedHash))
                    {
                        SetSettingsIntegrityFailure(
                            "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                        return;
                    }
                    // The primary is read again because a failed `SettingsFileMatchesAnchor` call
                    // on the backup may leave its out values holding the backup's data or
                    // defaults. This re-read ensures that the applied values come from the
                    // verified primary.
                    if (!SettingsFileMatchesAnchor(settingsFile, protectedRole, protectedGeneration,
                            protectedHash, out loadedRole, out address, out storedServerId))
                    {
                        SetSettingsIntegrityFailure(
                            "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                        return;
                    }
                    settingsGeneration = protectedGeneration;
                    // The barrier must be completed before the settings are applied. If it cannot
                    // be completed, the integrity failure set inside it stands.
                    if (!CompleteInitialSettingsBarrierAfterCommit()) return;
                    ApplyLoadedSettings(loadedRole, address, storedServerId);
                    CompleteLegacySettingsMigrationIfAuthorized();
                    return;
                }
                // The primary is bad. The backup is used only if it matches the anchor and can be
                // copied back over the primary and verified.
                if (SettingsFileMatchesAnchor(backup, protectedRole, protectedGeneration,
                        protectedHash, out loadedRole, out address, out storedServerId) &&
                    RestoreSettingsFromBackup(backup, protectedRole, protectedGeneration,
                        protectedHash))
                {
                    settingsGeneration = protectedGeneration;
                    if (!CompleteInitialSettingsBarrierAfterCommit()) return;
                    ApplyLoadedSettings(loadedRole, address, storedServerId);
                    CompleteLegacySettingsMigrationIfAuthorized();
                    return;
                }
                SetSettingsIntegrityFailure(
                    "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                return;
            }
            // Pairing or workstation ledger files show that this installation was set up before,
            // even without anchor files.
            bool pairingDataExists = File.Exists(serverPairingFile) ||
                                     File.Exists(clientPairingFile) ||
                                     File.Exists(workstationLedgerFile) ||
                                     File.Exists(workstationLedgerMarkerFile);
            if (!File.Exists(settingsFile))
            {
                // A missing settings file is accepted only on a true first run. Leftover pairing
                // data, a backup or a pending legacy migration authorization all mean the file was
                // lost.
                if (pairingDataExists || File.Exists(backup) ||
                    W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization)
                {
                    SetSettingsIntegrityFailure(
                        "NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe");
                    return;
                }
                if (W6320ProLicense.HasCompletedNetworkStateInitialization)
                {
                    SetSettingsIntegrityFailure(
                        "NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe");
                    return;
                }
                // First-run order: prepare the barrier if needed, save the Local defaults, then
                // complete the barrier after the save.
                if (!W6320ProLicense.HasNetworkStateInitializationBarrier)
                    W6320ProLicense.PrepareInitialNetworkStateInitialization();
                SaveSettings();
                CompleteInitialSettingsBarrierAfterCommit();
                return;
            }
            W6100NetworkRole legacyRole;
            string legacyAddress, legacyStoredServerId;
            // The settings file exists but has no anchors. It is only accepted as a generation-0
            // legacy file when a migration is authorized and initialization has completed. The
            // migration flag is set before `SaveSettings`, so the save runs with it set.
            if (W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization &&
                W6320ProLicense.HasCompletedNetworkStateInitialization &&
                TryReadAuthorizedLegacySettings(out legacyRole, out legacyAddress,
                    out legacyStoredServerId))
            {
                settingsGeneration = 0;
                ApplyLoadedSettings(legacyRole, legacyAddress, legacyStoredServerId);
                legacySettingsMigrationInProgress = true;
                SaveSettings();
                CompleteLegacySettingsMigrationIfAuthorized();
                return;
            }
            // Anything else, such as an unanchored file without authorization or an unreadable
            // legacy file, is treated as damage.
            SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
        }

        /// <summary>
        /// Returns true at once if initialization is already complete. Otherwise it completes it
        /// and reads the flag back, rather than trusting that a call which did not throw succeeded.
        /// An exception sets the integrity failure.
        /// </summary>
        private static bool CompleteInitialSettingsBarrierAfterCommit()
        {
            if (W6320ProLicense.HasCompletedNetworkStateInitialization) return true;
            try
            {
                W6320ProLicense.CompleteInitialNetworkStateInitialization();
                return W6320ProLicense.HasCompletedNetworkStateInitialization;
            }
            catch
            {
                SetSettingsIntegrityFailure(
                    "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                return false;
            }
        }

        private static bool TryReadAuthorizedLegacySettings(out W6100NetworkRole role,
            out string address, out string serverId)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            try
            {
                // The stream is opened before the authorization is rechecked,
                // and the same handle is then decrypted.  This closes the gap
                // between token verification and the state decision.
                using (FileStream stream = new FileStream(settingsFile, FileMode.Open,
                        FileAccess.Read, FileShare.Read))
                {
                    // The license state is refreshed while the handle is held, so the
                    // authorization checked here applies to the exact bytes read next.
                    W6320ProLicense.Refresh();
                    if (!W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization)
                        return false;
                    byte[] stored;
                    if (!TryReadOpenStreamBytes(stream, 65536, out stored)) return false;
                    long loadedGeneration;
                    bool legacy;
                    // Only the unencrypted legacy layout at generation 0 counts. An already
                    // protected file does not qualify for migration.
                    return TryReadSettingsBytes(stored, true, out role, out address,
                               out serverId, out loadedGeneration, out legacy) && legacy &&
                           loadedGeneration == 0;
                }
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                address = "";
                serverId = "";
                return false;
            }
        }

        /// <summary>
        /// Does nothing without an authorization. A failed completion marks the settings as damaged
        /// but leaves the settings already applied in place.
        /// </summary>
        private static void CompleteLegacySettingsMigrationIfAuthorized()
        {
            if (!W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization) return;
            try { W6320ProLicense.CompleteLegacyNetworkSettingsMigration(); }
            catch
            {
                SetSettingsIntegrityFailure(
                    "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
            }
        }

        private static void ApplyLoadedSettings(W6100NetworkRole role, string address,
            string serverId)
        {
            // `Unavailable` and any other enum value throw, so a parsed role can never put the
            // object in the failure state by this path.
            if (role != W6100NetworkRole.Local && role != W6100NetworkRole.Server &&
                role != W6100NetworkRole.Client)
                throw new InvalidDataException(
                    "Die geladene W-Netzwerkrolle ist ungültig. Eine lokale Datenfreigabe wurde verhindert.");
            configuredRole = role;
            lastServerAddress = address ?? "";
            lastServerId = serverId ?? "";
        }

        /// <summary>
        /// Even on failure, `configuredRole` reflects the pairing files on disk, and the client
        /// file wins if both exist. `activeRole` is always `Unavailable`, so nothing is shared.
        /// </summary>
        private static void SetSettingsIntegrityFailure(string message)
        {
            settingsIntegrityFailure = true;
            configuredRole = File.Exists(clientPairingFile) ? W6100NetworkRole.Client :
                             (File.Exists(serverPairingFile) ? W6100NetworkRole.Server :
                             W6100NetworkRole.Unavailable);
            activeRole = W6100NetworkRole.Unavailable;
            statusMessage = W6320LicenseText.T(message);
        }

        /// <summary>
        /// Reads the file at most 64 KiB and hands the bytes to the parser. A read failure and a
        /// parse failure both come back as false.
        /// </summary>
        private static bool TryReadSettingsFile(string path, bool allowLegacy,
            out W6100NetworkRole role, out string address, out string serverId,
            out long loadedGeneration, out bool legacy)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            loadedGeneration = 0;
            legacy = false;
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(path, 65536, out stored)) return false;
                return TryReadSettingsBytes(stored, allowLegacy, out role, out address,
                    out serverId, out loadedGeneration, out legacy);
            }
            catch { return false; }
        }

        /// <summary>
        /// Parses either the DPAPI-protected format or, when allowed, the plaintext legacy format.
        /// Both use the same `key=value` lines, and every field is strictly validated.
        /// </summary>
        private static bool TryReadSettingsBytes(byte[] stored, bool allowLegacy,
            out W6100NetworkRole role, out string address, out string serverId,
            out long loadedGeneration, out bool legacy)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            loadedGeneration = 0;
            legacy = false;
            try
            {
                if (stored == null || stored.Length == 0 || stored.Length > 65536) return false;
                string text;
                bool protectedFormat = false;
                try
                {
                    // Decryption uses the per-user scope and the installation-bound entropy. Bytes
                    // protected by another user or for another installation fail here.
                    byte[] plain = ProtectedData.Unprotect(stored, NetworkSettingsEntropy(),
                        DataProtectionScope.CurrentUser);
                    // The strict UTF-8 decoder throws on invalid bytes instead of replacing them.
                    text = new UTF8Encoding(false, true).GetString(plain);
                    // If decryption succeeded but the header is wrong, the data is rejected
                    // outright. There is no fallback to legacy parsing in that case.
                    if (!text.StartsWith("W-NETZWERK-EINSTELLUNGEN-2\n", StringComparison.Ordinal))
                        return false;
                    text = text.Substring("W-NETZWERK-EINSTELLUNGEN-2\n".Length);
                    protectedFormat = true;
                }
                catch
                {
                    // Only an exception from decryption or decoding leads to the legacy path. The
                    // raw bytes are then read as plaintext UTF-8.
                    if (!allowLegacy) return false;
                    text = new UTF8Encoding(false, true).GetString(stored);
                    legacy = true;
                }
                Dictionary<string, string> values =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // All line endings become `\n` and trailing blank lines are removed before the
                // text is split.
                string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
                    .TrimEnd('\n').Split('\n');
                // The previous file format remains readable for one upgrade run.
                int expectedLines = protectedFormat ? 5 : 4;
                if (lines.Length != expectedLines) return false;
                foreach (string line in lines)
                {
                    int separator = line.IndexOf('=');
                    // A line with no `=` or an empty key (for example `=x`, where the separator is
                    // at index 0) rejects the whole file.
                    if (separator <= 0) return false;
                    string key = line.Substring(0, separator);
                    string value = line.Substring(separator + 1);
                    // Key names must match exactly, so `mode=` is rejected, and a repeated key
                    // fails. Because of the exact line count, every expected key must then appear
                    // once.
                    if (values.ContainsKey(key) || (key != "InstallationId" &&
                        key != "Generation" && key != "Mode" && key != "LastServer" &&
                        key != "LastServerId")) return false;
                    values.Add(key, value);
                }
                // A legacy file that uses `Generation` in place of a required key passes the
                // count, but the later dictionary lookup throws and the catch turns that into
                // false.
                if (values.Count != expectedLines ||
                    !string.Equals(values["InstallationId"], installationId, StringComparison.Ordinal))
                    return false;
                if (protectedFormat)
                {
                    // `NumberStyles.None` rejects signs and whitespace. The round-trip comparison
                    // rejects non-canonical forms, such as `007`, which parses to 7 but is not
                    // equal to `"7"`.
                    if (!long.TryParse(values["Generation"], NumberStyles.None,
                            CultureInfo.InvariantCulture, out loadedGeneration) ||
                        loadedGeneration < 1 || !string.Equals(values["Generation"],
                            loadedGeneration.ToString(CultureInfo.InvariantCulture),
                            StringComparison.Ordinal)) return false;
                }
                W6100NetworkRole parsedRole;
                if (string.Equals(values["Mode"], "Local", StringComparison.Ordinal))
                    parsedRole = W6100NetworkRole.Local;
                else if (string.Equals(values["Mode"], "Server", StringComparison.Ordinal))
                    parsedRole = W6100NetworkRole.Server;
                else if (string.Equals(values["Mode"], "Client", StringComparison.Ordinal))
                    parsedRole = W6100NetworkRole.Client;
                else return false;
                // An empty `LastServer` is allowed. A non-empty one must be at most 255
                // characters, a literal IP address and accepted by `IsPrivateOrLocalAddress`.
                if (values["LastServer"].Length > 255 ||
                    values["LastServer"].IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0)
                    return false;
                if (!string.IsNullOrEmpty(values["LastServer"]))
                {
                    IPAddress remembered;
                    if (!IPAddress.TryParse(values["LastServer"], out remembered) ||
                        !IsPrivateOrLocalAddress(remembered)) return false;
                }
                // An empty `LastServerId` is allowed. Otherwise it must be 64 hex characters.
                if (!string.IsNullOrEmpty(values["LastServerId"]) &&
                    !IsValidServerId(values["LastServerId"])) return false;
                role = parsedRole;
                address = values["LastServer"];
                serverId = values["LastServerId"];
                return true;
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                address = "";
                serverId = "";
                loadedGeneration = 0;
                legacy = false;
                return false;
            }
        }

        /// <summary>
        /// The entropy is a SHA-256 over a fixed label, the customer ID and the installation ID.
        /// Settings and marker blobs therefore only decrypt for this installation.
        /// </summary>
        private static byte[] NetworkSettingsEntropy()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|NETZWERK-EINSTELLUNGEN-1|" +
                    W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
        }

        /// <summary>
        /// Null and empty compare as equal, and the text comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool SettingsValuesEqual(W6100NetworkRole leftRole, string leftAddress,
            string leftServerId, W6100NetworkRole rightRole, string rightAddress,
            string rightServerId)
        {
            return leftRole == rightRole &&
                   string.Equals(leftAddress ?? "", rightAddress ?? "", StringComparison.Ordinal) &&
                   string.Equals(leftServerId ?? "", rightServerId ?? "", StringComparison.Ordinal);
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes ?? new byte[0])).Replace("-", "");
        }

        /// <summary>
        /// Succeeds only for the protected format, never legacy, when the role and generation
        /// match. After a false return, the out values may still hold parsed data, so callers
        /// should use them only on true.
        /// </summary>
        private static bool SettingsFileMatchesAnchor(string path, W6100NetworkRole expectedRole,
            long expectedGeneration, string expectedHash,
            out W6100NetworkRole role, out string address, out string serverId)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            byte[] stored;
            long loadedGeneration;
            bool legacy;
            try
            {
                // The hash authenticates this exact opened primary or backup
                // copy; the encrypted body must then individually agree with
                // the marker generation and mode.
                if (!TryReadFileBytesOnce(path, 65536, out stored) ||
                    !string.Equals(Sha256Hex(stored), expectedHash, StringComparison.Ordinal) ||
                    !TryReadSettingsBytes(stored, false, out role, out address,
                        out serverId, out loadedGeneration, out legacy) || legacy ||
                    role != expectedRole || loadedGeneration != expectedGeneration) return false;
                return true;
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                address = "";
                serverId = "";
                return false;
            }
        }

        /// <summary>
        /// Versions 1 and 2 of the marker return true with only `legacyMarker` set and generation
        /// 0. `LoadSettings` rejects both. Only version 3 yields usable values.
        /// </summary>
        private static bool TryReadSettingsProtectionMarker(out W6100NetworkRole role,
            out long markerGeneration, out string settingsHash, out bool legacyMarker)
        {
            role = W6100NetworkRole.Unavailable;
            markerGeneration = 0;
            settingsHash = "";
            legacyMarker = false;
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(settingsProtectionMarkerFile, 65536, out stored))
                        return false;
                byte[] plain = ProtectedData.Unprotect(stored, NetworkSettingsEntropy(),
                    DataProtectionScope.CurrentUser);
                string text = new UTF8Encoding(false, true).GetString(plain);
                if (string.Equals(text, "W-NETZWERK-EINSTELLUNGEN-PROTECTED-1",
                        StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                if (text.StartsWith("W-NETZWERK-EINSTELLUNGEN-PROTECTED-2\n",
                        StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                // Version 3 must end with exactly one `\n` and contain no `\r`. After the final
                // newline is removed, it must split into exactly five lines in fixed order.
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                    return false;
                string[] lines = text.Substring(0, text.Length - 1).Split('\n');
                if (lines.Length != 5 ||
                    lines[0] != "W-NETZWERK-EINSTELLUNGEN-PROTECTED-3" ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("Generation=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("Mode=", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("SettingsHash=", StringComparison.Ordinal))
                    return false;
                if (!string.Equals(lines[1].Substring("InstallationId=".Length),
                        installationId, StringComparison.Ordinal)) return false;
                string generationText = lines[2].Substring("Generation=".Length);
                if (!long.TryParse(generationText, NumberStyles.None,
                        CultureInfo.InvariantCulture, out markerGeneration) ||
                    markerGeneration < 1 || !string.Equals(generationText,
                        markerGeneration.ToString(CultureInfo.InvariantCulture),
                        StringComparison.Ordinal)) return false;
                string modeValue = lines[3].Substring("Mode=".Length);
                if (modeValue == "Local") role = W6100NetworkRole.Local;
                else if (modeValue == "Server") role = W6100NetworkRole.Server;
                else if (modeValue == "Client") role = W6100NetworkRole.Client;
                else return false;
                settingsHash = lines[4].Substring("SettingsHash=".Length);
                // The hash must be 64 hex characters, all in uppercase. That is the form
                // `Sha256Hex` and `CreateSettingsProtectionMarkerBytes` produce.
                return settingsHash.Length == 64 &&
                       settingsHash.All(delegate(char c) { return Uri.IsHexDigit(c); }) &&
                       string.Equals(settingsHash, settingsHash.ToUpperInvariant(), StringComparison.Ordinal);
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                markerGeneration = 0;
                settingsHash = "";
                legacyMarker = false;
                return false;
            }
        }

        /// <summary>
        /// The high-water file lives in its own directory apart from the settings file. Both the
        /// folder and file names are SHA-256 hex values, so the raw customer and installation IDs
        /// do not appear in the path.
        /// </summary>
        private static string SettingsHighWaterPath()
        {
            string customer = Sha256Hex(Encoding.UTF8.GetBytes(
                W1703EditionConfig.CompatibilityCustomerId));
            string fileName = Sha256Hex(Encoding.UTF8.GetBytes(
                W1703EditionConfig.CompatibilityCustomerId + "|" + installationId)) + ".dat";
            return W1703DataSeparation.ValidateLocalCStoragePolicy(
                Path.Combine(W1703DataSeparation.ProductRoot,
                    "Netzwerk-Sicherheitsanker", customer, fileName),
                "Schutzanker der Netzwerkeinstellungen");
        }

        /// <summary>
        /// The label differs from the settings entropy, so under DPAPI a marker blob cannot be
        /// decrypted as a high-water blob or the other way round.
        /// </summary>
        private static byte[] NetworkSettingsHighWaterEntropy()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|NETZWERK-HIGHWATER-1|" +
                    W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
        }

        /// <summary>
        /// Uses the same five-line layout and checks as the version 3 marker, but with its own
        /// header and entropy. `LoadSettings` requires the two results to be equal.
        /// </summary>
        private static bool TryReadSettingsHighWater(string path, out W6100NetworkRole role,
            out long highWaterGeneration, out string settingsHash)
        {
            role = W6100NetworkRole.Unavailable;
            highWaterGeneration = 0;
            settingsHash = "";
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out stored)) return false;
                byte[] plain = ProtectedData.Unprotect(stored, NetworkSettingsHighWaterEntropy(),
                    DataProtectionScope.CurrentUser);
                string text = new UTF8Encoding(false, true).GetString(plain);
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                    return false;
                string[] lines = text.Substring(0, text.Length - 1).Split('\n');
                if (lines.Length != 5 || lines[0] != "W-NETZWERK-HIGHWATER-1" ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("Generation=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("Mode=", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("SettingsHash=", StringComparison.Ordinal) ||
                    !string.Equals(lines[1].Substring("InstallationId=".Length),
                        installationId, StringComparison.Ordinal)) return false;
                string generationText = lines[2].Substring("Generation=".Length);
                if (!long.TryParse(generationText, NumberStyles.None,
                        CultureInfo.InvariantCulture, out highWaterGeneration) ||
                    highWaterGeneration < 1 || !string.Equals(generationText,
                        highWaterGeneration.ToString(CultureInfo.InvariantCulture),
                        StringComparison.Ordinal)) return false;
                string modeValue = lines[3].Substring("Mode=".Length);
                if (modeValue == "Local") role = W6100NetworkRole.Local;
                else if (modeValue == "Server") role = W6100NetworkRole.Server;
                else if (modeValue == "Client") role = W6100NetworkRole.Client;
                else return false;
                settingsHash = lines[4].Substring("SettingsHash=".Length);
                return settingsHash.Length == 64 &&
                       settingsHash.All(delegate(char c) { return Uri.IsHexDigit(c); }) &&
                       string.Equals(settingsHash, settingsHash.ToUpperInvariant(), StringComparison.Ordinal);
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                highWaterGeneration = 0;
                settingsHash = "";
                return false;
            }
        }

        private static bool RestoreSettingsFromBackup(string backup, W6100NetworkRole expectedRole,
            long expectedGeneration, string expectedHash)
        {
            // The backup itself remains available until the restored primary
            // has been verified.
            string tempFile = settingsFile + "." + Guid.NewGuid().ToString("N") + ".restore";
            string rollbackFile = settingsFile + "." + Guid.NewGuid().ToString("N") + ".rollback";
            bool primaryExisted = File.Exists(settingsFile);
            bool replacementAttempted = false;
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(backup, 65536, out stored)) return false;
                // The backup is hashed again right before it is copied, so only bytes matching the
                // anchor are written.
                if (!string.Equals(Sha256Hex(stored), expectedHash, StringComparison.Ordinal))
                    return false;
                WriteBytesDurably(tempFile, stored);
                // `File.Replace` keeps the old primary as the rollback file. If there was no
                // primary, a plain move is used.
                if (primaryExisted) File.Replace(tempFile, settingsFile, rollbackFile, true);
                else File.Move(tempFile, settingsFile);
                replacementAttempted = true;
                W6100NetworkRole verifiedRole;
                string verifiedAddress, verifiedServer;
                // The restored primary is read back and fully checked. A mismatch throws, which
                // leads to the rollback in the catch.
                if (!SettingsFileMatchesAnchor(settingsFile, expectedRole, expectedGeneration,
                        expectedHash, out verifiedRole, out verifiedAddress,
                        out verifiedServer))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung der wiederhergestellten Netzwerkeinstellungen ist fehlgeschlagen.");
                try { if (File.Exists(rollbackFile)) File.Delete(rollbackFile); }
                catch { }
                return true;
            }
            catch
            {
                try
                {
                    // On failure after the swap, the old primary is put back from the rollback
                    // file, or the new primary is deleted if none existed before. Errors during
                    // this rollback are ignored and the method still returns false.
                    if (replacementAttempted && primaryExisted && File.Exists(rollbackFile))
                    {
                        if (File.Exists(settingsFile))
                            File.Replace(rollbackFile, settingsFile, null, true);
                        else File.Move(rollbackFile, settingsFile);
                    }
                    else if (replacementAttempted && !primaryExisted && File.Exists(settingsFile))
                    {
                        File.Delete(settingsFile);
                    }
                }
                catch { }
                return false;
            }
            finally
            {
                // The temp file is removed on every path, including early returns.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// Works the same way as `RestoreSettingsFromBackup` in the other direction: the verified
        /// primary is copied over the `.bak` mirror, with rollback if the read-back fails.
        /// </summary>
        private static bool RestoreSettingsMirrorFromPrimary(W6100NetworkRole expectedRole,
            long expectedGeneration, string expectedHash)
        {
            string backupFile = settingsFile + ".bak";
            // One operation ID ties the temp and rollback names of this call together.
            string operationId = Guid.NewGuid().ToString("N");
            string tempFile = backupFile + "." + operationId + ".tmp";
            string rollbackFile = backupFile + "." + operationId + ".rollback";
            bool backupExisted = File.Exists(backupFile);
            bool replacementAttempted = false;
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(settingsFile, 65536, out stored)) return false;
                if (!string.Equals(Sha256Hex(stored), expectedHash, StringComparison.Ordinal))
                    return false;
                WriteBytesDurably(tempFile, stored);
                if (backupExisted) File.Replace(tempFile, backupFile, rollbackFile, true);
                else File.Move(tempFile, backupFile);
                replacementAttempted = true;
                W6100NetworkRole verifiedRole;
                string verifiedAddress, verifiedServer;
                if (!SettingsFileMatchesAnchor(backupFile, expectedRole, expectedGeneration,
                        expectedHash, out verifiedRole, out verifiedAddress,
                        out verifiedServer))
                    throw new InvalidDataException(
                        "Die Rückleseprüfung der gespiegelten Netzwerkeinstellungen ist fehlgeschlagen.");
                try { if (File.Exists(rollbackFile)) File.Delete(rollbackFile); }
                catch { }
                return true;
            }
            catch
            {
                try
                {
                    if (replacementAttempted && backupExisted && File.Exists(rollbackFile))
                    {
                        if (File.Exists(backupFile)) File.Replace(rollbackFile, backupFile, null, true);
                        else File.Move(rollbackFile, backupFile);
                    }
                    else if (replacementAttempted && !backupExisted && File.Exists(backupFile))
                    {
                        File.Delete(backupFile);
                    }
                }
                catch { }
                return false;
            }
            finally
            {
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }
        /// <summary>
        /// Produces exactly the version 3 layout that `TryReadSettingsProtectionMarker` parses. For
        /// example, role Server at generation 3 gives `Generation=3` and `Mode=Server` lines. The
        /// hash is uppercased to meet the reader's uppercase rule.
        /// </summary>
        private static byte[] CreateSettingsProtectionMarkerBytes(W6100NetworkRole role,
            long markerGeneration, string settingsHash)
        {
            ValidateSettingsAnchorValues(role, markerGeneration, settingsHash);
            string marker = "W-NETZWERK-EINSTELLUNGEN-PROTECTED-3\n" +
                "InstallationId=" + installationId + "\n" +
                "Generation=" + markerGeneration.ToString(CultureInfo.InvariantCulture) + "\n" +
                "Mode=" + role.ToString() + "\n" +
                "SettingsHash=" + settingsHash.ToUpperInvariant() + "\n";
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(marker),
                NetworkSettingsEntropy(), DataProtectionScope.CurrentUser);
        }
        /// <summary>
        /// Same fields as the marker, but with the high-water header and entropy. Writing both with
        /// equal role, generation and hash is what lets `LoadSettings` accept the settings.
        /// </summary>
        private static byte[] CreateSettingsHighWaterBytes(W6100NetworkRole role,
            long highWaterGeneration, string settingsHash)
        {
            ValidateSettingsAnchorValues(role, highWaterGeneration, settingsHash);
            string text = "W-NETZWERK-HIGHWATER-1\n" +
                "InstallationId=" + installationId + "\n" +
                "Generation=" + highWaterGeneration.ToString(CultureInfo.InvariantCulture) + "\n" +
                "Mode=" + role.ToString() + "\n" +
                "SettingsHash=" + settingsHash.ToUpperInvariant() + "\n";
            return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text),
                NetworkSettingsHighWaterEntropy(), DataProtectionScope.CurrentUser);
        }
    }
}
