/*
 * Implements the wire layer of the multi-user mode. It covers server epoch checks and shutdown,
 * per-address admission limits, message headers, length-prefixed XML framing, HMAC-SHA256
 * signatures and AES-CBC payload encryption, all keyed from a 32-byte key derived from a
 * 16-character pairing code. Pairing codes are stored per Windows user with DPAPI through a
 * temp-file swap with read-back and rollback. On the send side, a response passes through
 * PrepareResponse and then WriteWire, which encrypts, signs, serializes and frames it. Most shared
 * state is guarded by gate, and the admission table by admissionGate. LoadWorkstationLedger
 * refuses to start the server unless the ledger, its marker, its high-water anchor and the server
 * pairing hash agree.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// True only while epoch is still the current serverEpoch, the server role is active, no
        /// stop or shutdown is under way, and listener is still the current tcpListener. A loop
        /// started on an older listener therefore sees false once StopServer has bumped the epoch
        /// or a new listener has replaced it.
        /// </summary>
        private static bool IsServerEpochActive(TcpListener listener, long epoch)
        {
            lock (gate)
            {
                return IsServerEpochActiveLocked(epoch) && tcpListener == listener;
            }
        }

        /// <summary>
        /// Same test as the TCP overload, but for the UDP discovery listener.
        /// </summary>
        private static bool IsServerEpochActive(UdpClient listener, long epoch)
        {
            lock (gate)
            {
                return IsServerEpochActiveLocked(epoch) && discoveryListener == listener;
            }
        }

        /// <summary>
        /// Epoch-only variant, for server work not tied to a specific listener.
        /// </summary>
        private static bool IsServerEpochActive(long epoch)
        {
            lock (gate)
            {
                return IsServerEpochActiveLocked(epoch);
            }
        }

        /// <summary>
        /// Caller must hold gate; all four conditions are read together so they form one consistent
        /// snapshot.
        /// </summary>
        private static bool IsServerEpochActiveLocked(long epoch)
        {
            return epoch == serverEpoch && !stopping && !shutdownInProgress && activeRole == W6100NetworkRole.Server;
        }

        private static void StopServer()
        {
            lock (gate)
            {
                // Setting stopping and bumping serverEpoch first makes every IsServerEpochActive
                // call carrying an older epoch return false, even before the listeners are closed.
                stopping = true;
                serverEpoch++;
                StopBrowserServerLocked();
                // Errors from Stop/Close are swallowed so the rest of the reset always runs.
                try { if (tcpListener != null) tcpListener.Stop(); } catch { }
                try { if (discoveryListener != null) discoveryListener.Close(); } catch { }
                tcpListener = null;
                discoveryListener = null;
                // Sessions, record locks, replay nonces and the cached data set are dropped, so no
                // state from this server run carries into the next one.
                sessions.Clear();
                recordLocks.Clear();
                recentHelloNonces.Clear();
                serverData = null;
                activeServerLicenseId = "";
                activeRole = W6100NetworkRole.Unavailable;
                exclusiveMaintenanceActive = false; exclusiveMaintenanceOperation = ""; exclusiveMaintenanceStartGeneration = 0;
            }
        }

        /// <summary>
        /// Counts open connections per address string and rejects a new one once
        /// MaximumConnectionsPerAddress is reached; blank addresses are always rejected. Each true
        /// result must be balanced by ExitConnection. CleanupIpAdmissions only removes entries
        /// whose count is zero, so an unbalanced entry stays in the table.
        /// </summary>
        private static bool TryEnterConnection(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            lock (admissionGate)
            {
                DateTime now = DateTime.UtcNow;
                CleanupIpAdmissions(now);
                // A new entry starts its hello window now, so AllowHelloAttempt does not
                // immediately reset it.
                W6100IpAdmissionInfo admission; if (!ipAdmissions.TryGetValue(address, out admission)) { admission = new W6100IpAdmissionInfo { HelloWindowUtc = now }; ipAdmissions.Add(address, admission); }
                if (admission.ActiveConnections >= MaximumConnectionsPerAddress) return false;
                admission.ActiveConnections++; admission.LastSeenUtc = now; return true;
            }
        }

        /// <summary>
        /// Decrements without going below zero and ignores unknown addresses. Updating LastSeenUtc
        /// starts the three-minute idle period that CleanupIpAdmissions uses to drop the entry.
        /// </summary>
        private static void ExitConnection(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return;
            lock (admissionGate)
            {
                W6100IpAdmissionInfo admission; if (!ipAdmissions.TryGetValue(address, out admission)) return;
                if (admission.ActiveConnections > 0) admission.ActiveConnections--; admission.LastSeenUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Fixed one-minute window per address, measured from HelloWindowUtc rather than from the
        /// last attempt. Rejected attempts are counted too. With a limit of 5, the sixth attempt
        /// within 60 s returns false. The first attempt 60 s or more after the window opened resets
        /// the count to 1 and returns true.
        /// </summary>
        private static bool AllowHelloAttempt(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            lock (admissionGate)
            {
                DateTime now = DateTime.UtcNow; CleanupIpAdmissions(now);
                W6100IpAdmissionInfo admission; if (!ipAdmissions.TryGetValue(address, out admission)) { admission = new W6100IpAdmissionInfo { HelloWindowUtc = now }; ipAdmissions.Add(address, admission); }
                // An unset window (DateTime.MinValue) also opens a fresh window.
                if (admission.HelloWindowUtc == DateTime.MinValue || now - admission.HelloWindowUtc >= TimeSpan.FromMinutes(1)) { admission.HelloWindowUtc = now; admission.HelloAttempts = 0; }
                admission.HelloAttempts++; admission.LastSeenUtc = now;
                return admission.HelloAttempts <= MaximumHelloAttemptsPerMinute;
            }
        }

        /// <summary>
        /// Keys are copied with ToList before removal, because removing from a Dictionary while
        /// enumerating it throws. The caller holds admissionGate.
        /// </summary>
        private static void CleanupIpAdmissions(DateTime now)
        {
            foreach (string key in ipAdmissions.Where(x => x.Value.ActiveConnections <= 0 && now - x.Value.LastSeenUtc > TimeSpan.FromMinutes(3)).Select(x => x.Key).ToList()) ipAdmissions.Remove(key);
        }

        private static W6100WireMessage NewMessage(string kind)
        {
            // LicenseId is the client network authorization id on editions that require the client
            // role, and the Pro license id otherwise. Every message gets its own nonce and UTC
            // timestamp; ServerId and SessionId are left for the caller to set.
            return new W6100WireMessage { Kind = kind, Protocol = ProtocolVersion, ProductVersion = ProductVersion, InstallationId = installationId, LicenseId = W1703EditionConfig.RequiresClientRole ? clientNetworkAuthorizationId : W6320ProLicense.LicenseId, ComputerName = ComputerName, Nonce = NewNonce(), TimestampUtcTicks = DateTime.UtcNow.Ticks };
        }

        private static W6100WireMessage NewResponse(bool success, string text)
        {
            // Kind "RESPONSE" makes WriteWire apply the response size limit instead of the request
            // limit.
            W6100WireMessage result = NewMessage("RESPONSE");
            result.Success = success; result.Message = text ?? ""; result.Generation = generation;
            return result;
        }

        /// <summary>
        /// Binds a response to its request before signing: CorrelationId becomes the request nonce,
        /// and the nonce, timestamp and ServerId are refreshed. Call it before WriteWire, since
        /// Sign covers all of these fields. GetServerProtocolKey may create or read the pairing
        /// file and can throw here.
        /// </summary>
        private static void PrepareResponse(W6100WireMessage request, W6100WireMessage response)
        {
            if (response == null) throw new ArgumentNullException("response");
            response.Protocol = ProtocolVersion;
            response.ProductVersion = ProductVersion;
            response.ComputerName = ComputerName;
            response.CorrelationId = request == null ? "" : (request.Nonce ?? "");
            response.Nonce = NewNonce();
            response.TimestampUtcTicks = DateTime.UtcNow.Ticks;
            lock (gate)
            {
                response.ServerId = ComputeServerId(GetServerProtocolKey());
                // A SessionId already set by the handler wins; only a blank one is copied from the
                // request.
                if (string.IsNullOrWhiteSpace(response.SessionId) && request != null) response.SessionId = request.SessionId ?? "";
            }
        }

        private static string ParticipantLockKey(string competitionId, string participantId)
        {
            // A blank id on either side yields "", so callers can tell that no lock key applies.
            // Example: (" C1 ", "P7") gives "PARTICIPANT:C1:P7".
            if (string.IsNullOrWhiteSpace(competitionId) || string.IsNullOrWhiteSpace(participantId)) return "";
            return "PARTICIPANT:" + competitionId.Trim() + ":" + participantId.Trim();
        }

        private static string CleanComputerName(string value)
        {
            // Keeps only letters, digits, '-' and '_', capped at 64 characters. For example, "PC
            // 01.lan" becomes "PC01lan". Input with nothing left falls back to the fixed
            // placeholder name.
            string clean = new string((value ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(64).ToArray());
            return string.IsNullOrWhiteSpace(clean) ? "Unbekannter-Arbeitsplatz" : clean;
        }

        private static string SerializeData(AppData value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The size limit applies to the serialized XML before Base64, and the encoded
                // string is about 4/3 as long.
                dataSerializer.Serialize(stream, value);
                if (stream.Length > MaximumDataBytes) throw new InvalidDataException("W-Datenbestand ist größer als 8 MiB.");
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static AppData DeserializeData(string value)
        {
            // Null becomes "", which decodes to zero bytes and is rejected. Malformed Base64
            // throws FormatException from Convert.
            byte[] raw = Convert.FromBase64String(value ?? "");
            if (raw.Length == 0 || raw.Length > MaximumDataBytes) throw new InvalidDataException("W-Datenbestand ist ungültig oder größer als 8 MiB.");
            using (MemoryStream stream = new MemoryStream(raw, false)) return (AppData)dataSerializer.Deserialize(stream);
        }

        private static void WriteWire(Stream stream, W6100WireMessage value, byte[] key)
        {
            // Order matters: the payload is encrypted first, then the message is signed. The
            // signature therefore covers the encrypted payload's hash and PayloadProtected = true.
            // A later Verify only matches while the message is still in that protected form,
            // because UnprotectPayload changes both fields.
            ProtectPayload(value, key);
            Sign(value, key);
            byte[] raw;
            using (MemoryStream ms = new MemoryStream()) { wireSerializer.Serialize(ms, value); raw = ms.ToArray(); }
            int maximum = string.Equals(value.Kind, "RESPONSE", StringComparison.Ordinal) ? MaximumResponseMessageBytes : MaximumRequestMessageBytes;
            if (raw.Length == 0 || raw.Length > maximum) throw new InvalidDataException("Ungültige Nachrichtengröße.");
            // The length prefix is a 4-byte big-endian integer; a 300-byte body is preceded by 00
            // 00 01 2C.
            byte[] prefix = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(raw.Length));
            stream.Write(prefix, 0, prefix.Length);
            stream.Write(raw, 0, raw.Length);
            stream.Flush();
        }

        /// <summary>
        /// The length is checked before the body is read, so a corrupt prefix cannot force an
        /// oversized buffer. The caller chooses maximumBytes. No signature check or decryption
        /// happens here.
        /// </summary>
        private static W6100WireMessage ReadWire(Stream stream, int maximumBytes)
        {
            byte[] prefix = ReadExactly(stream, 4);
            int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(prefix, 0));
            if (length <= 0 || length > maximumBytes) throw new InvalidDataException("Ungültige Nachrichtengröße.");
            using (MemoryStream ms = new MemoryStream(ReadExactly(stream, length), false)) return (W6100WireMessage)wireSerializer.Deserialize(ms);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so it loops until count bytes arrive.
        /// A return of 0 means the peer closed the connection and raises EndOfStreamException. A
        /// count of 0 returns an empty array.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) throw new EndOfStreamException("W-Verbindung wurde unerwartet beendet.");
                offset += read;
            }
            return buffer;
        }

        private static void Sign(W6100WireMessage message, byte[] key)
        {
            if (message == null) return;
            message.Signature = SignText(SignatureBody(message), key);
        }

        /// <summary>
        /// Returns false instead of throwing on a missing or wrong-size key. The comparison goes
        /// through ConstantEquals.
        /// </summary>
        private static bool Verify(W6100WireMessage message, byte[] key)
        {
            if (message == null || key == null || key.Length != 32) return false;
            return ConstantEquals(message.Signature, SignText(SignatureBody(message), key));
        }

        /// <summary>
        /// Joins every header field with '|' in a fixed order, and the payload enters only as its
        /// Base64 SHA-256 hash. The Signature field itself is excluded. Null fields concatenate as
        /// empty, so null and "" sign the same. Booleans appear as "True"/"False", so both sides
        /// must build this string identically.
        /// </summary>
        private static string SignatureBody(W6100WireMessage message)
        {
            string payloadHash;
            using (SHA256 sha = SHA256.Create()) payloadHash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(message.Payload ?? "")));
            return message.Kind + "|" + message.Protocol + "|" + message.ProductVersion + "|" + message.InstallationId + "|" + message.LicenseId + "|" + message.ComputerName + "|" +
                message.SessionId + "|" + message.LockKey + "|" + payloadHash + "|" + message.PayloadProtected.ToString() + "|" + message.Message + "|" + message.Generation.ToString() + "|" +
                message.Success.ToString() + "|" + message.Nonce + "|" + message.CorrelationId + "|" + message.ServerId + "|" + message.TimestampUtcTicks.ToString() + "|" + message.Sequence.ToString() + "|" + message.RecordRevision.ToString();
        }

        private static void ProtectPayload(W6100WireMessage message, byte[] key)
        {
            // Already-protected or empty payloads are skipped, so the payload is never encrypted
            // twice.
            if (message == null || message.PayloadProtected || string.IsNullOrEmpty(message.Payload)) return;
            using (Aes aes = Aes.Create())
            {
                // A random IV is generated for each message and stored in front of the ciphertext:
                // Base64(IV ‖ ciphertext). For example, a 20-byte payload pads to 32 bytes of
                // ciphertext, giving 48 bytes and 64 Base64 characters. Tampering is detected by
                // the HMAC signature, not by CBC itself.
                aes.Key = DerivePurposeKey(key, "DATEN");
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] plain = Encoding.UTF8.GetBytes(message.Payload);
                byte[] encrypted;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] joined = new byte[aes.IV.Length + encrypted.Length];
                Buffer.BlockCopy(aes.IV, 0, joined, 0, aes.IV.Length);
                Buffer.BlockCopy(encrypted, 0, joined, aes.IV.Length, encrypted.Length);
                message.Payload = Convert.ToBase64String(joined);
                message.PayloadProtected = true;
            }
        }

        private static void UnprotectPayload(W6100WireMessage message, byte[] key)
        {
            if (message == null || !message.PayloadProtected || string.IsNullOrEmpty(message.Payload)) return;
            byte[] joined = Convert.FromBase64String(message.Payload);
            // 17 bytes is the minimum: a 16-byte IV plus at least one ciphertext byte. Input that
            // is not a whole number of 16-byte blocks, or has bad padding, fails in
            // TransformFinalBlock with a CryptographicException.
            if (joined.Length < 17 || joined.Length > MaximumResponseMessageBytes) throw new InvalidDataException("Ungültiges geschütztes W-Datenpaket.");
            using (Aes aes = Aes.Create())
            {
                aes.Key = DerivePurposeKey(key, "DATEN");
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(joined, 0, iv, 0, iv.Length);
                aes.IV = iv;
                byte[] encrypted = new byte[joined.Length - iv.Length];
                Buffer.BlockCopy(joined, iv.Length, encrypted, 0, encrypted.Length);
                byte[] plain;
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                message.Payload = Encoding.UTF8.GetString(plain);
                message.PayloadProtected = false;
            }
        }

        /// <summary>
        /// Derives a separate 32-byte subkey per purpose (HMAC-SHA256 over a fixed label,
        /// ProtocolVersion and the purpose), so the same protocol key yields unrelated AES keys per
        /// purpose. Changing ProtocolVersion changes every subkey.
        /// </summary>
        private static byte[] DerivePurposeKey(byte[] key, string purpose)
        {
            if (key == null || key.Length != 32) throw new InvalidOperationException("W-Netzwerkschlüssel fehlt.");
            using (HMACSHA256 hmac = new HMACSHA256(key)) return hmac.ComputeHash(Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|" + ProtocolVersion + "|" + purpose));
        }

        /// <summary>
        /// Produces a 44-character Base64 HMAC-SHA256 over the UTF-8 text; a key that is not 32
        /// bytes throws.
        /// </summary>
        private static string SignText(string value, byte[] key)
        {
            if (key == null || key.Length != 32) throw new InvalidOperationException("W-Netzwerkschlüssel fehlt.");
            using (HMACSHA256 hmac = new HMACSHA256(key)) return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }

        /// <summary>
        /// Runs over the longer length regardless of where the first difference is, and the length
        /// mismatch is folded in via XOR. The shorter array wraps modulo its length. For example,
        /// "ab" vs "abab" has matching wrapped bytes, but 2 ^ 4 = 6, so the result is false. Two
        /// empty strings compare equal.
        /// </summary>
        private static bool ConstantEquals(string a, string b)
        {
            byte[] x = Encoding.UTF8.GetBytes(a ?? "");
            byte[] y = Encoding.UTF8.GetBytes(b ?? "");
            int diff = x.Length ^ y.Length;
            int max = Math.Max(x.Length, y.Length);
            for (int i = 0; i < max; i++)
            {
                byte xb = x.Length == 0 ? (byte)0 : x[i % x.Length];
                byte yb = y.Length == 0 ? (byte)0 : y[i % y.Length];
                diff |= xb ^ yb;
            }
            return diff == 0;
        }

        internal static bool SetClientPairingCode(string code, out string message)
        {
            // Only client-role editions accept a workstation code.
            if (!W1703EditionConfig.RequiresClientRole) { message = "Ein Arbeitsplatz-Code wird ausschließlich auf W2 eingelesen."; return false; }
            string normalized = NormalizePairingCode(code);
            // The code is normalized first, so dashes, spaces and lower case are accepted; the
            // result must be exactly PairingCodeLength characters from PairingAlphabet.
            if (normalized.Length != PairingCodeLength || normalized.Any(c => PairingAlphabet.IndexOf(c) < 0))
            {
                message = "Der Arbeitsplatz-Code muss aus genau 16 zulässigen Buchstaben/Ziffern bestehen.";
                return false;
            }
            try
            {
                if (string.IsNullOrWhiteSpace(clientPairingFile)) throw new InvalidOperationException("W-Datenordner ist noch nicht initialisiert.");
                // The protected file is written before any in-memory state changes; if writing
                // fails, the old key and session stay untouched.
                WriteProtectedPairingFile(clientPairingFile, normalized, "ARBEITSPLATZ");
                // A running session is logged out with the previous key first, so the server does
                // not keep this installation as still signed in.
                DisconnectClient(true);
                lock (gate)
                {
                    // Deriving the new key and clearing the session id, sequence counter, held
                    // locks and last server makes the next connection start a fresh session under
                    // the new code.
                    clientProtocolKey = DeriveProtocolKey(normalized);
                    clientSessionKey = null;
                    sessionId = "";
                    requestSequence = 0;
                    clientHeldLockRevisions.Clear();
                    lastServerAddress = "";
                    lastServerId = "";
                    configuredRole = W6100NetworkRole.Client;
                    activeRole = W6100NetworkRole.Unavailable;
                    settingsIntegrityFailure = false;
                    SaveSettings();
                }
                message = "Arbeitsplatz-Code sicher gespeichert.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Der Arbeitsplatz-Code konnte nicht sicher gespeichert werden: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Logs out first while the old key is still available, then drops keys and session state
        /// and deletes the file, ignoring delete errors. Client editions end up Unavailable until a
        /// new code is set; other editions return to the server role.
        /// </summary>
        internal static void ClearClientPairingCode()
        {
            DisconnectClient(true);
            lock (gate)
            {
                clientProtocolKey = null;
                clientSessionKey = null;
                sessionId = "";
                requestSequence = 0;
                clientHeldLockRevisions.Clear();
                lastServerAddress = "";
                lastServerId = "";
                try { if (!string.IsNullOrWhiteSpace(clientPairingFile) && File.Exists(clientPairingFile)) File.Delete(clientPairingFile); } catch { }
                configuredRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.Client : W6100NetworkRole.Server;
                activeRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.Unavailable : W6100NetworkRole.Server;
                settingsIntegrityFailure = false;
                SaveSettings();
            }
        }

        private static void EnsureServerPairingCode()
        {
            // Returns at once when a valid key and code are already cached.
            if (serverProtocolKey != null && serverProtocolKey.Length == 32 && !string.IsNullOrWhiteSpace(serverPairingCode)) return;
            string code;
            if (File.Exists(serverPairingFile))
            {
                // A present but unreadable or invalid file throws instead of being replaced. A new
                // code would change the key, so workstations paired with the old code would no
                // longer match.
                try { code = NormalizePairingCode(ReadProtectedPairingFile(serverPairingFile, "SERVER")); }
                catch (Exception ex) { throw new InvalidDataException("Der geschützte Server-Paarungscode ist beschädigt oder gehört nicht zu diesem Windows-Benutzer. Er wird nicht unbemerkt ersetzt.", ex); }
                if (code.Length != PairingCodeLength || code.Any(c => PairingAlphabet.IndexOf(c) < 0)) throw new InvalidDataException("Der geschützte Server-Paarungscode ist ungültig. Er wird nicht unbemerkt ersetzt.");
            }
            else
            {
                // A missing code with an existing ledger high-water anchor means the server
                // already had workstations, so no new code is generated.
                // serverPairingCreatedThisStart later lets LoadWorkstationLedger accept a missing
                // ledger.
                if (File.Exists(WorkstationLedgerHighWaterPath())) throw new InvalidDataException("Der geschützte Server-Paarungscode fehlt trotz vorhandener Arbeitsplatzhistorie. Er wird nicht unbemerkt ersetzt.");
                code = GeneratePairingCode();
                WriteProtectedPairingFile(serverPairingFile, code, "SERVER");
                serverPairingCreatedThisStart = true;
            }
            serverPairingCode = code;
            serverProtocolKey = DeriveProtocolKey(code);
        }

        private static void LoadClientPairingCode()
        {
            // Errors are swallowed: a missing or damaged file leaves clientProtocolKey null. Only
            // a configured client is switched to Unavailable with a status text.
            clientProtocolKey = null;
            try
            {
                if (!File.Exists(clientPairingFile))
                {
                    if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = "ARBEITSPLATZ-CODE FEHLT – keine lokale Datenfreigabe"; }
                    return;
                }
                string code = NormalizePairingCode(ReadProtectedPairingFile(clientPairingFile, "ARBEITSPLATZ"));
                if (code.Length != PairingCodeLength || code.Any(c => PairingAlphabet.IndexOf(c) < 0)) throw new InvalidDataException("Der gespeicherte Arbeitsplatz-Code ist ungültig.");
                clientProtocolKey = DeriveProtocolKey(code);
            }
            catch
            {
                clientProtocolKey = null;
                if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = "ARBEITSPLATZ-CODE BESCHÄDIGT – keine lokale Datenfreigabe"; }
            }
        }

        private static byte[] GetServerProtocolKey()
        {
            EnsureServerPairingCode();
            // A copy is returned so callers cannot alter the cached key.
            return (byte[])serverProtocolKey.Clone();
        }

        private static string NormalizePairingCode(string code)
        {
            // Trims, upper-cases invariantly and keeps letters and digits: "abcd-efgh ijkl-mnop"
            // becomes "ABCDEFGHIJKLMNOP". Non-ASCII letters survive here and are rejected later by
            // the alphabet check.
            return new string((code ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        private static string FormatPairingCode(string code)
        {
            string normalized = NormalizePairingCode(code);
            if (normalized.Length != PairingCodeLength) return normalized;
            // Splits the normalized code into four groups of four, e.g. "ABCD-EFGH-IJKL-MNOP"; a
            // code of any other length is returned unformatted.
            return string.Join("-", Enumerable.Range(0, 4).Select(i => normalized.Substring(i * 4, 4)));
        }

        private static string GeneratePairingCode()
        {
            byte[] raw = RandomBytes(16);
            char[] result = new char[PairingCodeLength];
            // The low five bits of each random byte select an index from 0 to 31, so
            // PairingAlphabet needs at least 32 characters. Only 16 bytes are drawn, so a
            // PairingCodeLength above 16 would throw IndexOutOfRangeException.
            for (int i = 0; i < result.Length; i++) result[i] = PairingAlphabet[raw[i] & 31];
            return new string(result);
        }

        private static byte[] DeriveProtocolKey(string code)
        {
            byte[] salt;
            // The salt is fixed per ProtocolVersion, so server and client derive the same key from
            // the same code.
            using (SHA256 sha = SHA256.Create()) salt = sha.ComputeHash(Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|" + ProtocolVersion + "|PAARUNG"));
            // This constructor uses PBKDF2 with HMAC-SHA1 at 100000 iterations, which is costly,
            // so the result is cached in the protocol key fields. Normalizing here makes formatted
            // and raw codes produce the same key.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(NormalizePairingCode(code), salt, 100000)) return pbkdf2.GetBytes(32);
        }

        private static void WriteProtectedPairingFile(string path, string code, string purpose)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Dateipfad für die W-Paarung fehlt.");
            // Encrypted with DPAPI for the current Windows user, with purpose-specific entropy, so
            // only that user can read it.
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(code), PairingEntropy(purpose), DataProtectionScope.CurrentUser);
            string unique = Guid.NewGuid().ToString("N");
            string uniqueTemp = path + "." + unique + ".tmp";
            string rollback = path + "." + unique + ".rollback";
            bool hadPrevious = File.Exists(path);
            bool committed = false;
            try
            {
                // Immer in eine neue, eindeutige temporäre Datei schreiben und
                // anschließend atomar austauschen.
                WriteBytesDurably(uniqueTemp, protectedData);
                // File.Replace keeps the previous file as the rollback copy until the read-back
                // succeeds.
                if (hadPrevious) File.Replace(uniqueTemp, path, rollback, true);
                else File.Move(uniqueTemp, path);
                committed = true;
                // The read-back confirms that DPAPI under this user can decrypt exactly what was
                // written.
                string readBack = ReadProtectedPairingFile(path, purpose);
                if (!string.Equals(readBack, code, StringComparison.Ordinal)) throw new InvalidDataException("Die Rückleseprüfung des geschützten W-Paarungscodes ist fehlgeschlagen.");
                if (File.Exists(rollback)) File.Delete(rollback);
            }
            catch (Exception ex)
            {
                try
                {
                    // Undo only applies after the swap committed: the previous file is restored
                    // from the rollback copy, or a newly created file is removed. If undo itself
                    // fails, both errors are reported together.
                    if (committed && hadPrevious && File.Exists(rollback))
                    {
                        if (File.Exists(path)) File.Replace(rollback, path, null, true);
                        else File.Move(rollback, path);
                    }
                    else if (committed && !hadPrevious && File.Exists(path)) File.Delete(path);
                }
                catch (Exception rollbackEx)
                {
                    throw new InvalidDataException("Der W-Paarungscode konnte weder gespeichert noch sicher zurückgesetzt werden: " + rollbackEx.Message, ex);
                }
                // Rethrows the original error with its stack trace intact.
                throw;
            }
            finally
            {
                // The temp file is removed whatever happened; the rollback file is deleted only on
                // success.
                try { if (File.Exists(uniqueTemp)) File.Delete(uniqueTemp); } catch { }
            }
        }

        private static string ReadProtectedPairingFile(string path, string purpose)
        {
            byte[] protectedData;
            // The size is capped by BrowserBodyLimit before decryption. Wrong purpose entropy or a
            // different Windows user makes Unprotect throw.
            if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out protectedData)) throw new InvalidDataException("Der geschützte W-Paarungscode besitzt eine unzulässige Größe.");
            byte[] raw = ProtectedData.Unprotect(protectedData, PairingEntropy(purpose), DataProtectionScope.CurrentUser);
            // A strict decoder that throws on invalid UTF-8 instead of substituting characters.
            return new UTF8Encoding(false, true).GetString(raw);
        }

        private static byte[] PairingEntropy(string purpose)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|" + ProtocolVersion + "|DPAPI|" + purpose));
        }

        /// <summary>
        /// Starts from an empty list, so any throw leaves no workstations loaded. Each
        /// InvalidDataException keeps the server locked. A marker without its anchor is accepted
        /// only as a one-time legacy migration. With marker or anchor present, both must agree on
        /// generation, id and hash, and the hash must match the server pairing hash. After that,
        /// the primary file or its backup must match the anchor. With neither present, only a first
        /// start or a clean legacy pair is accepted.
        /// </summary>
        private static void LoadWorkstationLedger()
        {
            knownWorkstations.Clear();
            workstationLedgerGeneration = 0;
            string backup = workstationLedgerFile + ".bak";
            string anchorPath = WorkstationLedgerHighWaterPath();
            bool hasMarker = File.Exists(workstationLedgerMarkerFile), hasAnchor = File.Exists(anchorPath);
            if (hasMarker && !hasAnchor)
            {
                long legacyMarkerGeneration;
                string legacyMarkerId, legacyMarkerHash; bool legacyMarkerFormat;
                Dictionary<string, W6100KnownWorkstation> legacyEntries;
                long legacyEntryGeneration; bool legacyEntriesValid;
                byte[] legacyBytes;
                // Legacy migration requires legacy marker format, settingsGeneration 1, and a
                // valid ledger of at most 256 KiB with generation 0. SaveWorkstationLedger then
                // writes the new format, including the anchor.
                if (TryReadWorkstationLedgerMarker(out legacyMarkerGeneration, out legacyMarkerId, out legacyMarkerHash, out legacyMarkerFormat) && legacyMarkerFormat && settingsGeneration == 1 &&
                    TryReadFileBytesOnce(workstationLedgerFile, 262144, out legacyBytes) && TryReadWorkstationLedgerBytes(legacyBytes, out legacyEntries, out legacyEntryGeneration, out legacyEntriesValid) &&
                    legacyEntriesValid && legacyEntryGeneration == 0)
                {
                    CopyWorkstationLedger(legacyEntries, knownWorkstations);
                    legacyLedgerMigrationInProgress = true;
                    SaveWorkstationLedger();
                    return;
                }
                throw new InvalidDataException("Der alte Schutzvermerk der Arbeitsplatzliste ist nicht eindeutig migrierbar. Der Server bleibt gesperrt.");
            }
            if (hasMarker || hasAnchor)
            {
                long markerGeneration, anchorGeneration; string markerId, anchorId, markerHash, anchorHash, serverHash;
                bool legacyFormat;
                if (!hasMarker || !hasAnchor || !TryReadWorkstationLedgerMarker(out markerGeneration, out markerId, out markerHash, out legacyFormat) || legacyFormat || markerGeneration < 1 ||
                    !TryReadWorkstationLedgerHighWater(anchorPath, out anchorGeneration, out anchorId, out anchorHash) || anchorGeneration != markerGeneration ||
                    !string.Equals(anchorId, markerId, StringComparison.Ordinal) || !string.Equals(anchorHash, markerHash, StringComparison.Ordinal) ||
                    !TryReadServerPairingHash(out serverHash) || !string.Equals(serverHash, markerHash, StringComparison.Ordinal))
                    throw new InvalidDataException("Der unabhängige Schutzanker der Arbeitsplatzliste ist beschädigt oder zurückgesetzt. Der Server bleibt gesperrt.");
                Dictionary<string, W6100KnownWorkstation> loadedPrimary;
                // When the primary matches, the mirror is rebuilt from it if needed. The primary
                // is then read a second time, and its entries are taken from that second read, so
                // a change in between is detected.
                if (WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, markerGeneration, markerId, out loadedPrimary))
                {
                    Dictionary<string, W6100KnownWorkstation> continuityCheck;
                    if (!WorkstationLedgerFileMatchesAnchor(backup, markerGeneration, markerId, out continuityCheck) && !RestoreWorkstationLedgerMirrorFromPrimary(markerGeneration, markerId))
                        throw new InvalidDataException("Der Spiegel der geschützten Arbeitsplatzliste konnte nicht sicher wiederhergestellt werden.");
                    if (!WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, markerGeneration, markerId, out continuityCheck))
                        throw new InvalidDataException("Die geschützte Arbeitsplatzliste änderte sich während der Rückleseprüfung.");
                    workstationLedgerGeneration = markerGeneration;
                    CopyWorkstationLedger(continuityCheck, knownWorkstations);
                    return;
                }
                Dictionary<string, W6100KnownWorkstation> loadedBackup;
                // When only the backup matches the anchor, the primary is restored from it before
                // the backup entries are used.
                if (WorkstationLedgerFileMatchesAnchor(backup, markerGeneration, markerId, out loadedBackup) && RestoreWorkstationLedgerFromBackup(backup, markerGeneration, markerId))
                {
                    workstationLedgerGeneration = markerGeneration;
                    CopyWorkstationLedger(loadedBackup, knownWorkstations);
                    return;
                }
                throw new InvalidDataException("Die geschützte Liste der bekannten W-Arbeitsplätze fehlt oder ist beschädigt. Der Server bleibt gesperrt.");
            }
            if (!File.Exists(workstationLedgerFile) && !File.Exists(backup))
            {
                // No ledger files at all is accepted only when the pairing code was created on
                // this start or the settings are at generation 1.
                if (!serverPairingCreatedThisStart && settingsGeneration != 1)
                    throw new InvalidDataException("Die Arbeitsplatzhistorie fehlt trotz bereits initialisiertem Server. Der Server bleibt gesperrt.");
                SaveWorkstationLedger();
                return;
            }
            Dictionary<string, W6100KnownWorkstation> primary, mirror;
            long primaryGeneration, mirrorGeneration; bool primaryValid, mirrorValid;
            byte[] primaryBytes, mirrorBytes;
            // Migrating two files without a marker requires primary and mirror to both be valid,
            // both at generation 0 and equal in content.
            if (settingsGeneration == 1 &&
                TryReadFileBytesOnce(workstationLedgerFile, 262144, out primaryBytes) && TryReadFileBytesOnce(backup, 262144, out mirrorBytes) &&
                TryReadWorkstationLedgerBytes(primaryBytes, out primary, out primaryGeneration, out primaryValid) && TryReadWorkstationLedgerBytes(mirrorBytes, out mirror, out mirrorGeneration, out mirrorValid) &&
                primaryValid && mirrorValid && primaryGeneration == 0 && mirrorGeneration == 0 && WorkstationLedgersEqual(primary, mirror))
            {
                CopyWorkstationLedger(primary, knownWorkstations);
                legacyLedgerMigrationInProgress = true;
                SaveWorkstationLedger();
                return;
            }
            throw new InvalidDataException("Die geschützte Liste der bekannten W-Arbeitsplätze fehlt oder ist beschädigt. Der Server bleibt gesperrt.");
        }

        /// <summary>
        /// Reads at most 256 KiB and returns the parser's result without looking at its generation
        /// or validity flag. Any exception yields an empty dictionary and false.
        /// </summary>
        private static bool TryReadWorkstationLedger(string path, out Dictionary<string, W6100KnownWorkstation> loaded)
        {
            loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            try
            {
                byte[] bytes;
                if (!TryReadFileBytesOnce(path, 262144, out bytes)) return false;
                long ignoredGeneration; bool ignoredValid;
                return TryReadWorkstationLedgerBytes(bytes, out loaded, out ignoredGeneration, out ignoredValid);
            }
            catch { loaded.Clear(); return false; }
        }
    }
}
