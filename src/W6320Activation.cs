/*
 * Keeps the activation state of this installation. The stored personal licence file is read and
 * signature-checked lazily, cached for the current licence folder and installation id, and exposed
 * through properties and ...Or(fallback) accessors that return signed values only while activated.
 * ImportFile checks role and readiness, hands other licence formats to W6320ProLicense, compares a
 * verified candidate with the active licence, writes it atomically and reloads it from disk under
 * the same lock. A W2 keeps a separately verified licence from its W1 in the inherited field,
 * which only IsFullVersion and the Effective... properties read. Every read and write of the
 * mutable static fields happens under Gate.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Activation state of this installation. A personal licence (BS-LIZENZ-5 or BS-LIZENZ-6,
    /// RSA-3072 signed) is verified again on every load and is valid only for the W1 installation id
    /// it names. Without an imported licence the state is inactive and every ...Or(value) returns
    /// its argument. A W2 inherits the verified licence of its W1 only in memory.
    /// </summary>
    internal static class W6320Activation
    {
        private const string StoredFileName = "freischaltung-w6020.wliz";
        /// <summary>
        /// Strict UTF-8: invalid byte sequences throw instead of being replaced. LoadLocked turns
        /// that into a read failure, and ImportFile turns it into a refusal.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly object Gate = new object();
        /// <summary>
        /// The "root|installationId" key that active and readFailure were last loaded for. It is
        /// null until the first access, so the first read of Active always loads.
        /// </summary>
        private static string loadedKey;
        private static W6320ActivationState active = W6320ActivationState.Inactive();
        private static bool readFailure;
        /// <summary>
        /// Null unless ApplyInheritedFromW1 succeeded. It is held only in memory and never written
        /// to disk.
        /// </summary>
        private static W6320ActivationState inherited;

        /// <summary>
        /// The stored licence is read once for each licence folder and installation id that
        /// W1101LicenseMove reports, and again after an import.
        /// </summary>
        private static W6320ActivationState Active
        {
            get
            {
                string root = W1101LicenseMove.Root, installationId = W1101LicenseMove.InstallationId;
                lock (Gate)
                {
                    // Comparing the composed key means that a change of either the licence folder
                    // or the installation id triggers a reload on the next read.
                    if (!string.Equals(loadedKey, root + "|" + installationId, StringComparison.Ordinal))
                        LoadLocked(root, installationId);
                    return active;
                }
            }
        }

        private static void LoadLocked(string root, string installationId)
        {
            // The key is set before anything can fail, so a missing or broken file is not read
            // again on every access. Only a key change or an import, which calls this method
            // directly, reloads it.
            loadedKey = root + "|" + installationId;
            active = W6320ActivationState.Inactive();
            readFailure = false;
            // Without a licence folder the state stays inactive, and this is not reported as a
            // read failure.
            if (string.IsNullOrEmpty(root)) return;
            string path = Path.Combine(root, StoredFileName);
            try
            {
                // A missing file is the demo state, not a failure. An existing file larger than
                // W2100LicenseV6.MaximumBytes counts as a read failure without being read.
                if (!File.Exists(path)) return;
                W6320ActivationState state;
                string error;
                // A stored licence that no longer verifies leaves the demo state and reports a
                // read failure; it is never taken as valid.
                if (new FileInfo(path).Length <= W2100LicenseV6.MaximumBytes && TryVerify(File.ReadAllText(path, Utf8), installationId, out state, out error))
                    active = state;
                else
                    readFailure = true;
            }
            catch { readFailure = true; }
        }

        private static W6320ActivationState Inherited { get { lock (Gate) return inherited; } }

        /// <summary>
        /// Only the installation's own valid licence counts here, not an inherited one. On a W2,
        /// every accessor gated by IsActivated therefore returns null, 0, "" or its fallback.
        /// </summary>
        internal static bool IsActivated { get { return !W1101LicenseMove.IsDeactivated && Active.IsValid; } }

        internal static bool IsFullVersion
        {
            get
            {
                // Deactivation by a licence move overrides both sources. Otherwise either the
                // installation's own valid full-version licence or an inherited licence with
                // FullVersion is enough.
                if (W1101LicenseMove.IsDeactivated) return false;
                W6320ActivationState fromW1 = Inherited;
                return Active.IsValid && Active.FullVersion || fromW1 != null && fromW1.FullVersion;
            }
        }

        /// <summary>
        /// Reading Active first performs any pending reload, so readFailure belongs to the current
        /// folder and id. The nested lock inside Active is fine because Monitor locks are
        /// re-entrant.
        /// </summary>
        internal static bool HasReadFailure { get { lock (Gate) { W6320ActivationState ignored = Active; return readFailure; } } }

        internal static W2000LicensedIdentity VerifiedPersonalIdentity { get { return IsActivated ? Active.PersonalIdentity : null; } }

        internal static int AdditionalWorkstations { get { return IsActivated ? Active.AdditionalWorkstations : 0; } }

        internal static int EffectiveAdditionalWorkstations
        {
            // An inherited licence takes precedence whenever one is present. Otherwise the value
            // is the installation's own count, which is 0 while not activated.
            get { W6320ActivationState fromW1 = Inherited; return fromW1 != null ? fromW1.AdditionalWorkstations : AdditionalWorkstations; }
        }

        internal static string LicenseFamilyId { get { return IsActivated ? Active.LicenseId : ""; } }

        internal static string EffectiveLicenseId
        {
            // Uses the same precedence as EffectiveAdditionalWorkstations. Without inheritance and
            // without activation the result is "".
            get { W6320ActivationState fromW1 = Inherited; return fromW1 != null ? fromW1.LicenseId : LicenseFamilyId; }
        }

        /// <summary>
        /// The exact signed text that W1 hands to its W2 workstations.
        /// </summary>
        internal static string SignedSourceTextForNetwork { get { return IsActivated ? Active.SourceText : ""; } }

        internal static bool HasSignedLogo
        {
            // Logo(false) already resolves to the identity's right logo or to the state's LogoPng,
            // so this is true whenever either source has bytes.
            get { return IsActivated && (Active.LogoPng.Length > 0 || Logo(false).Length > 0); }
        }

        internal static bool HasLicenseFixedLogos
        {
            get
            {
                W2000LicensedIdentity identity = VerifiedPersonalIdentity;
                // The policy must match "LICENSE_FIXED" exactly (ordinal, case-sensitive), and at
                // least one slot must resolve to bytes.
                return identity != null && identity.LogoPolicy == "LICENSE_FIXED" && (Logo(true).Length > 0 || Logo(false).Length > 0);
            }
        }

        private static byte[] Logo(bool left)
        {
            // The left slot uses only the identity's LeftLogoPng. The right slot falls back to
            // Active.LogoPng when the identity has no right logo. The result is never null, so
            // callers test Length.
            W2000LicensedIdentity identity = VerifiedPersonalIdentity;
            byte[] bytes = identity == null ? null : left ? identity.LeftLogoPng : identity.RightLogoPng;
            if (!left && (bytes == null || bytes.Length == 0) && IsActivated) bytes = Active.LogoPng;
            return bytes ?? new byte[0];
        }

        /// <summary>
        /// Returns null when the licence carries no logo for the slot.
        /// </summary>
        internal static Image CreateInMemoryLogoImage(bool left)
        {
            byte[] bytes = Logo(left);
            if (bytes.Length == 0) return null;
            // Image.FromStream needs its stream to stay open for the image's lifetime. Copying
            // into a new Bitmap lets both the stream and the loaded image be disposed here. The
            // caller owns the returned Bitmap.
            using (MemoryStream stream = new MemoryStream(bytes))
            using (Image loaded = Image.FromStream(stream))
                return new Bitmap(loaded);
        }

        private static string SignedOr(Func<W6320ActivationState, string> pick, string fallback)
        {
            // When not activated, pick is never called. A whitespace-only signed value also falls
            // back; for example, a ClubName of "  " with fallback "Verein" returns "Verein".
            string value = IsActivated ? pick(Active) : null;
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        internal static string ClubNameOr(string fallback) { return SignedOr(s => s.ClubName, fallback); }
        internal static string AddressOr(string fallback) { return SignedOr(s => s.Address, fallback); }
        internal static string ContactOr(string fallback) { return SignedOr(s => s.ContactPerson, fallback); }
        internal static string ContactFirstNameOr(string fallback) { return SignedOr(s => s.PersonalIdentity == null ? null : s.PersonalIdentity.FirstName, fallback); }
        internal static string ContactLastNameOr(string fallback) { return SignedOr(s => s.PersonalIdentity == null ? null : s.PersonalIdentity.LastName, fallback); }
        internal static string CustomerIdOr(string fallback) { return SignedOr(s => s.CustomerId, fallback); }
        /// <summary>
        /// Some accessors share one source: CustomerIdOr and OrganizationIdOr both read CustomerId,
        /// UserCodeOr and LicenseFamilyIdOr both read LicenseId, and EditionNameOr and
        /// EditionTextOr both read Edition.
        /// </summary>
        internal static string OrganizationIdOr(string fallback) { return SignedOr(s => s.CustomerId, fallback); }
        internal static string UserCodeOr(string fallback) { return SignedOr(s => s.LicenseId, fallback); }
        internal static string LicenseFamilyIdOr(string fallback) { return SignedOr(s => s.LicenseId, fallback); }
        internal static string EditionNameOr(string fallback) { return SignedOr(s => s.Edition, fallback); }
        internal static string EditionTextOr(string fallback) { return SignedOr(s => s.Edition, fallback); }
        internal static string LogoFileOr(string fallback) { return SignedOr(s => s.StoredLogoPath, fallback); }

        /// <summary>
        /// A W1 installation id is a GUID in its lower-case 32-digit form.
        /// </summary>
        internal static bool IsCanonicalInstallationId(string value)
        {
            Guid parsed;
            // TryParseExact with "N" also accepts upper-case hex digits. The round-trip comparison
            // with parsed.ToString("N") therefore admits only the lower-case 32-digit form; an
            // upper-case id parses but compares unequal and yields false.
            return value != null && Guid.TryParseExact(value, "N", out parsed) && value == parsed.ToString("N");
        }

        internal static bool TryParseCanonicalUtc(string text, out DateTime value)
        {
            return W6320ProLicense.TryParseCanonicalUtc(text, out value);
        }

        /// <summary>
        /// The personal licences are checked against the universal key; proLine selects the key of
        /// the W-LIZENZ-1 workstation licences.
        /// </summary>
        internal static bool VerifySignature(byte[] data, byte[] signature, bool proLine)
        {
            return W6320ProLicense.VerifySignature(data, signature, proLine ? W6320ProLicense.PublicModulus : W6320ProLicense.UniversalPublicModulus);
        }

        private static bool TryVerify(string text, string installationId, out W6320ActivationState state, out string error)
        {
            // Both outputs are set first, so every return path leaves a defined state and error.
            state = W6320ActivationState.Inactive();
            error = "";
            bool verified;
            // The format is chosen from the first line, which must match exactly, including a lone
            // "\n". A file whose first line ends in "\r\n" matches neither branch and is refused
            // as not a personal licence.
            if (text != null && text.StartsWith("FORMAT=" + W2000LicenseV5.Format + "\n", StringComparison.Ordinal))
                verified = W2000LicenseV5.TryParseAndVerify(text, out state, out error);
            else if (text != null && text.StartsWith("FORMAT=" + W2100LicenseV6.Format + "\n", StringComparison.Ordinal))
                verified = W2100LicenseV6.TryParseAndVerify(text, out state, out error);
            else
            {
                error = "Die Datei ist keine persönliche W-Lizenz.";
                return false;
            }
            // A signature-valid licence made for another W1 installation id is reset to inactive,
            // so callers never receive its data. The id comparison is ordinal.
            if (verified && !string.Equals(state.TargetW1InstallationId, installationId, StringComparison.Ordinal))
            {
                state = W6320ActivationState.Inactive();
                error = "Diese W-Lizenz gehört zu einer anderen W1-Installation.";
                return false;
            }
            return verified;
        }

        internal static W6320ActivationImportResult ImportFile(string path)
        {
            // This overload has no hash pin: any verifying file is accepted.
            return ImportFile(path, null);
        }

        /// <summary>
        /// expectedSha256 (lower-case hex) pins the import to the bytes the user already confirmed.
        /// Files that are no personal licence go on to the W-LIZENZ-1 workstation import.
        /// </summary>
        internal static W6320ActivationImportResult ImportFile(string path, string expectedSha256)
        {
            // Refuse only sets Success and Message. Flags already set on result (Recognized,
            // DowngradeRejected, State) stay visible to the caller.
            var result = new W6320ActivationImportResult();
            try
            {
                // The checks run in order: a pending role change, a deactivated installation, a
                // non-W1 role, then missing initialisation. The first one that matches supplies
                // the message.
                if (W1101RoleSetup.RoleChangePending) return Refuse(result, W1101RoleSetupWords.PendingMessage);
                if (W1101LicenseMove.IsDeactivated) return Refuse(result, W1130GuideWords.T("MoveHelp"));
                if (!W1703InstalledRole.IsW1) return Refuse(result, W1130GuideWords.T("ClientHelp"));
                string root = W1101LicenseMove.Root, installationId = W1101LicenseMove.InstallationId;
                if (string.IsNullOrEmpty(root) || !IsCanonicalInstallationId(installationId))
                    return Refuse(result, "Die W-Lizenzverwaltung ist noch nicht initialisiert.");
                // The extension is compared case-insensitively, so ".WLIZ" is accepted.
                if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetExtension(path), ".wliz", StringComparison.OrdinalIgnoreCase))
                    return Refuse(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                // The size is checked before reading. For a missing path, FileInfo.Length throws
                // FileNotFoundException, and the outer catch reports it as a refusal with the
                // exception message.
                if (new FileInfo(path).Length > W2100LicenseV6.MaximumBytes) return Refuse(result, "Die W-Lizenzdatei ist leer oder zu gross.");
                byte[] bytes = File.ReadAllBytes(path);
                // The hash of the exact bytes read is compared case-insensitively with the pinned
                // value, so a file changed after the user's confirmation is refused.
                if (expectedSha256 != null && !string.Equals(Sha256Hex(bytes), expectedSha256, StringComparison.OrdinalIgnoreCase))
                    return Refuse(result, "Die W-Lizenzdatei wurde nach der Prüfung verändert und wurde nicht übernommen.");
                string text = Utf8.GetString(bytes);
                if (!text.StartsWith("FORMAT=" + W2000LicenseV5.Format + "\n", StringComparison.Ordinal) && !text.StartsWith("FORMAT=" + W2100LicenseV6.Format + "\n", StringComparison.Ordinal))
                {
                    // Non-personal files go to W6320ProLicense, which reads the path itself.
                    // Recognized is true only for the W-LIZENZ-1 format prefix, and the outcome
                    // flags and message are copied over.
                    W6320LicenseImportResult pro = W6320ProLicense.ImportFile(path);
                    result.Recognized = text.StartsWith("FORMAT=" + W6320ProLicense.LicenseFormat + "\n", StringComparison.Ordinal);
                    result.Success = pro.Success; result.AlreadyActive = pro.AlreadyActive; result.DowngradeRejected = pro.DowngradeRejected;
                    result.Message = pro.Message;
                    return result;
                }
                result.Recognized = true;
                W6320ActivationState candidate;
                string error;
                // Verification happens before taking the lock. A failure returns TryVerify's
                // message, such as the foreign-installation text.
                if (!TryVerify(text, installationId, out candidate, out error)) return Refuse(result, error);
                lock (Gate)
                {
                    // Holding Gate across the comparison, write and reload keeps other readers of
                    // Active from seeing a half-finished replacement.
                    W6320ActivationState current = Active;
                    if (current.IsValid)
                    {
                        result.State = current;
                        // An identical signed text is reported as success with AlreadyActive, and
                        // nothing is written.
                        if (string.Equals(candidate.SourceText, current.SourceText, StringComparison.Ordinal))
                        {
                            result.Success = true; result.AlreadyActive = true;
                            result.Message = "Diese W-Lizenz ist bereits aktiv. Es wurde nichts verändert.";
                            return result;
                        }
                        // Replacing a valid licence requires the same LicenseId, no fewer
                        // workstations and an IssuedUtc that is not earlier. For example, an
                        // active licence with 3 workstations and a candidate with 2 sets
                        // DowngradeRejected. Equal issue times are allowed. If the current state
                        // is not valid, any verified licence for this installation is written.
                        if (!string.Equals(candidate.LicenseId, current.LicenseId, StringComparison.Ordinal))
                            return Refuse(result, "Die W-Lizenz gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.");
                        if (candidate.AdditionalWorkstations < current.AdditionalWorkstations)
                        {
                            result.DowngradeRejected = true;
                            return Refuse(result, "Die W-Lizenz enthält weniger Arbeitsplätze als die aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.");
                        }
                        if (candidate.IssuedUtc < current.IssuedUtc)
                            return Refuse(result, "Die W-Lizenz ist älter als die aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.");
                    }
                    // The exact file bytes are stored, then LoadLocked reads and verifies them
                    // again from disk. The returned state is therefore what a later load will see.
                    WriteAtomic(Path.Combine(root, StoredFileName), bytes);
                    LoadLocked(root, installationId);
                    result.State = active;
                    if (!active.IsValid) return Refuse(result, "Die gespeicherte W-Lizenz konnte nicht wieder gelesen werden.");
                    result.Success = true;
                    result.Message = "W wurde erfolgreich als Vollversion freigeschaltet.";
                    return result;
                }
            }
            catch (Exception ex)
            {
                return Refuse(result, "Die W-Freischaltdatei konnte nicht übernommen werden: " + ex.Message);
            }
        }

        private static W6320ActivationImportResult Refuse(W6320ActivationImportResult result, string message)
        {
            result.Success = false;
            result.Message = message;
            return result;
        }

        private static void WriteAtomic(string path, byte[] bytes)
        {
            // The temporary file sits next to the target with a random name. After a successful
            // Replace or Move it no longer exists, so the finally block deletes only a leftover
            // from a failed write.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(path)) File.Replace(temporary, path, null, true);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        private static string Sha256Hex(byte[] bytes)
        {
            // Produces 64 lower-case hex digits without dashes, the form the expectedSha256
            // comparison uses.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// W2 only: takes over the licence W1 sent with its grant after verifying it for that W1.
        /// A failed check drops any earlier inherited authorization.
        /// </summary>
        internal static bool ApplyInheritedFromW1(string signedText, string w1InstallationId, out string error)
        {
            W6320ActivationState state;
            // TryVerify binds the licence to the given W1 id, so a licence signed for another W1
            // is rejected here.
            if (!TryVerify(signedText, w1InstallationId, out state, out error))
            {
                // A failed check also drops any earlier inheritance, so the W2 stops reporting
                // that W1's full version and workstation count.
                ClearInheritedAuthorization();
                return false;
            }
            lock (Gate) inherited = state;
            return true;
        }

        internal static void ClearInheritedAuthorization()
        {
            lock (Gate) inherited = null;
        }
    }
}
