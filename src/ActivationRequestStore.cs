/*
 * Stores one activation request per data folder in an XML state file with a backup, and tracks
 * whether it was sent and activated. Every public operation takes an exclusive lock file, reads
 * and fully re-validates the state, and then either returns a snapshot or writes a new revision
 * atomically. Requests are built as fixed-order KEY=value lines. Personal fields are
 * Base64-encoded and a SHA-256 checksum covers all preceding lines. The same strict parser checks
 * each request when it is created, loaded or exported. When a licensed identity is supplied, the
 * stored request must belong to its installation and, until activation, carry its exact signed
 * first and last name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Editable person and club data for a request. Every field starts as an empty string;
    /// NormalizeProfile also maps null to empty, so later checks can rely on non-null text.
    /// </summary>
    public sealed class W2000ActivationProfile
    {
        public string FirstName = "";
        public string LastName = "";
        public string Street = "";
        public string PostalCode = "";
        public string City = "";
        public string Email = "";
        public string Phone = "";
        public string OrganizationName = "";
        public string OrganizationPostalCode = "";
        public string OrganizationCity = "";
        public string OrganizationEmail = "";
        public string CustomerReference = "";
        public string OrderReference = "";

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field is an immutable string, so the
        /// copy can be edited without changing the stored or caller-owned profile.
        /// </summary>
        internal W2000ActivationProfile Copy() { return (W2000ActivationProfile)MemberwiseClone(); }
    }

    /// <summary>
    /// Persisted state. Read accepts it only if Format is 1, Revision is non-negative and Profile
    /// is present, and ActivatedLicenseId and ActivatedUtc are both set or both unset. When
    /// RequestBytes is null, every timestamp and status must stay at its default.
    /// </summary>
    public sealed class W2000ActivationStorage
    {
        public int Format = 1;
        /// <summary>
        /// Raised by one in Write before each save, with overflow checking.
        /// </summary>
        public long Revision;
        public W2000ActivationProfile Profile = new W2000ActivationProfile();
        /// <summary>
        /// The exact UTF-8 bytes of the request text; null means no request exists. Read rejects an
        /// empty array or one longer than 32768 bytes.
        /// </summary>
        public byte[] RequestBytes;
        public DateTime CreatedUtc;
        public bool Sent;
        public DateTime SentUtc;
        public string ActivatedLicenseId = "";
        public DateTime ActivatedUtc;
    }

    /// <summary>
    /// Snapshot builds this only from text that has already passed ParseRequest, so the dictionary
    /// lookups and int.Parse in the constructor find well-formed values.
    /// </summary>
    internal sealed class W2000PendingActivationRequest
    {
        internal string RequestId { get; private set; }
        internal string RequestText { get; private set; }
        internal string Sha256 { get; private set; }
        internal string Kind { get; private set; }
        internal int AdditionalClients { get; private set; }
        internal DateTime CreatedUtc { get; private set; }
        internal bool Sent { get; private set; }
        internal DateTime SentUtc { get; private set; }
        internal string ActivatedLicenseId { get; private set; }
        internal DateTime ActivatedUtc { get; private set; }

        internal W2000PendingActivationRequest(string text, System.Collections.Generic.Dictionary<string, string> values,
            DateTime createdUtc, bool sent, DateTime sentUtc, string activatedLicenseId, DateTime activatedUtc)
        {
            RequestId = values["REQUEST_ID"];
            RequestText = text;
            Sha256 = values["SHA256"];
            Kind = values["KIND"];
            AdditionalClients = int.Parse(values["ADDITIONAL_CLIENTS"], CultureInfo.InvariantCulture);
            CreatedUtc = createdUtc;
            Sent = sent;
            SentUtc = sentUtc;
            ActivatedLicenseId = activatedLicenseId;
            ActivatedUtc = activatedUtc;
        }
    }

    /// <summary>
    /// Public operations follow the pattern Acquire, Read, check, and optionally Write, all within
    /// one lock scope, so no other opener can interleave a read-modify-write.
    /// </summary>
    internal sealed class W2000ActivationRequestStore
    {
        private readonly string root;
        private readonly string statePath;
        private readonly string lockPath;
        /// <summary>
        /// UTF-8 without a BOM and with throwOnInvalidBytes set, so malformed bytes or lone
        /// surrogates throw instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Line order of every request. CreateRequest pairs its 23 values with the first 23 keys
        /// and appends the SHA256 line itself; ParseRequest requires line i to start with Keys[i].
        /// Reordering or inserting keys makes every stored request unreadable.
        /// </summary>
        private static readonly string[] Keys = {
            "FORMAT","REQUEST_ID","PRODUCT","VISIBLE_VERSION","BUILD","INSTALLATION_ID","KIND","SHOOTER_ID",
            "FIRST_NAME_B64","LAST_NAME_B64","STREET_B64","POSTAL_CODE_B64","CITY_B64","EMAIL_B64","PHONE_B64",
            "ORGANIZATION_NAME_B64","ORGANIZATION_POSTAL_CODE_B64","ORGANIZATION_CITY_B64","ORGANIZATION_EMAIL_B64",
            "CUSTOMER_REFERENCE_B64","ORDER_REFERENCE_B64","ADDITIONAL_CLIENTS","DEACTIVATION_PROOF_B64","SHA256"};

        /// <summary>
        /// Confines all state to the "Freischaltung" subfolder. The reparse-point check runs before
        /// CreateDirectory, so the folder is never created through a link.
        /// </summary>
        internal W2000ActivationRequestStore(string dataRoot)
        {
            if (string.IsNullOrWhiteSpace(dataRoot)) throw new ArgumentException("Der W-Datenordner fehlt.", "dataRoot");
            root = Path.GetFullPath(Path.Combine(dataRoot, "Freischaltung"));
            EnsureNoReparsePoints(root);
            Directory.CreateDirectory(root);
            statePath = Path.Combine(root, "Profil-Anfrage.xml");
            lockPath = Path.Combine(root, "Profil-Anfrage.lock");
        }

        /// <summary>
        /// Returns the profile for the form. Without an identity the stored profile is returned as
        /// is; with one, the signed names always override.
        /// </summary>
        internal W2000ActivationProfile LoadProfile(W2000LicensedIdentity identity)
        {
            using (Acquire())
            {
                // Checked inside the lock and before Read, because Read returns an empty default
                // state when the file is missing. Contact and club data are therefore prefilled
                // from the identity only before the first save; after that, saved edits win.
                bool existed = File.Exists(statePath);
                W2000ActivationProfile p = Read().Profile.Copy();
                if (identity != null)
                {
                    if (!existed)
                    {
                        p.Street = identity.Street; p.PostalCode = identity.PostalCode; p.City = identity.City;
                        p.Email = identity.Email; p.Phone = identity.Phone;
                        p.OrganizationName = identity.OrganizationName; p.OrganizationPostalCode = identity.OrganizationPostalCode;
                        p.OrganizationCity = identity.OrganizationCity; p.OrganizationEmail = identity.OrganizationEmail;
                        p.CustomerReference = identity.CustomerId;
                    }
                    // The names always come from the identity, because AssertSignedName rejects
                    // any other names on save and on request creation.
                    p.FirstName = identity.FirstName; p.LastName = identity.LastName;
                }
                // complete is false here, so a partly filled form still loads and empty fields
                // stay allowed.
                return NormalizeProfile(p, false);
            }
        }

        /// <summary>
        /// Validates before taking the lock, so bad input fails without touching the file. Only
        /// Profile is replaced; an existing request and its history stay as they are.
        /// </summary>
        internal void SaveProfile(W2000ActivationProfile profile, W2000LicensedIdentity identity)
        {
            W2000ActivationProfile normalized = NormalizeProfile(profile, false);
            AssertSignedName(normalized, identity);
            using (Acquire())
            {
                W2000ActivationStorage state = Read();
                state.Profile = normalized;
                Write(state);
            }
        }

        internal W2000PendingActivationRequest PrepareRequest(W2000ActivationProfile profile, string installationId,
            string visibleVersion, string build, int additionalClients, string deactivationProof, bool regenerate, W2000LicensedIdentity identity)
        {
            AssertInstallation(installationId);
            AssertIdentityDevice(identity, installationId);
            using (Acquire())
            {
                W2000ActivationStorage state = Read();
                // Without regenerate the existing request wins, even if the profile passed in
                // differs. Snapshot still checks the device and the signed names.
                if (!regenerate && state.RequestBytes != null) return Snapshot(state, installationId, identity);

                // complete is true, so every personal and club field must be filled; only the two
                // references may stay empty.
                W2000ActivationProfile normalized = NormalizeProfile(profile, true);
                AssertSignedName(normalized, identity);
                string text = CreateRequest(normalized, installationId, visibleVersion, build, additionalClients,
                    deactivationProof, Guid.NewGuid().ToString("D"));
                state.Profile = normalized;
                state.RequestBytes = Utf8.GetBytes(text);
                state.CreatedUtc = DateTime.UtcNow;
                // A new request restarts the history. Read requires ActivatedUtc to be MinValue
                // whenever ActivatedLicenseId is empty, so both are reset together.
                state.Sent = false; state.SentUtc = DateTime.MinValue;
                state.ActivatedLicenseId = ""; state.ActivatedUtc = DateTime.MinValue;
                Write(state);
                return Snapshot(state, installationId, identity);
            }
        }

        internal W2000PendingActivationRequest LoadPending(string installationId, W2000LicensedIdentity identity)
        {
            AssertInstallation(installationId);
            using (Acquire())
            {
                W2000ActivationStorage state = Read();
                // Returns null when no request has been created yet. A stored request is still
                // checked against the device and names.
                return state.RequestBytes == null ? null : Snapshot(state, installationId, identity);
            }
        }

        /// <summary>
        /// Copies the current request text out for sending. The path must end in ".lzmreq"
        /// (case-sensitive) and lie outside the store folder.
        /// </summary>
        internal void ExportPending(string path, string requestId, string installationId, W2000LicensedIdentity identity)
        {
            AssertInstallation(installationId);
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Der Zielpfad fehlt.", "path");
            string destination = Path.GetFullPath(path);
            if (!string.Equals(Path.GetExtension(destination), ".lzmreq", StringComparison.Ordinal))
                throw new InvalidDataException("Die Anfrage muss als .lzmreq gespeichert werden.");
            string directory = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator is appended so that a sibling such as "Freischaltung2" does not count
            // as inside. Example: with root "C:\Data\Freischaltung",
            // "C:\Data\freischaltung\x.lzmreq" is rejected because the comparison ignores case,
            // while "C:\Data\x.lzmreq" passes.
            if (destination.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Bitte die Anfrage außerhalb des internen Freischaltungsordners speichern.");
            using (Acquire())
            {
                W2000PendingActivationRequest pending = RequirePending(Read(), requestId, installationId, identity);
                // Writes the same bytes as the stored request. No .bak file is kept for the
                // exported copy.
                WriteAtomic(destination, Utf8.GetBytes(pending.RequestText), false);
            }
        }

        /// <summary>
        /// Marks the request as sent. RequirePending makes sure the caller still refers to the
        /// current request.
        /// </summary>
        internal void ConfirmSent(string requestId, string installationId, W2000LicensedIdentity identity)
        {
            AssertInstallation(installationId);
            using (Acquire())
            {
                W2000ActivationStorage state = Read();
                RequirePending(state, requestId, installationId, identity);
                // A repeat call writes nothing, so SentUtc keeps the time of the first
                // confirmation.
                if (state.Sent) return;
                state.Sent = true; state.SentUtc = DateTime.UtcNow;
                Write(state);
            }
        }

        /// <summary>
        /// Checks a licence response against the open request. It does nothing when no request
        /// exists or the request is already activated; otherwise the licensed number of additional
        /// clients must equal the requested number.
        /// </summary>
        internal void VerifyResponseAgainstPending(W2000LicensedIdentity identity, int additionalClients)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            AssertInstallation(identity.InstallationId);
            // The same 0 to 10 range as CreateRequest and ParseRequest, so an out-of-range value
            // fails before the lock is taken.
            if (additionalClients < 0 || additionalClients > 10)
                throw new InvalidDataException("Die geprüften Arbeitsplatzrechte sind ungültig.");
            using (Acquire())
            {
                W2000ActivationStorage state = Read();
                if (state.RequestBytes == null || !string.IsNullOrEmpty(state.ActivatedLicenseId)) return;
                W2000PendingActivationRequest pending = Snapshot(state, identity.InstallationId, identity);
                if (pending.AdditionalClients != additionalClients)
                    throw new InvalidDataException("Die Arbeitsplatzanzahl der Lizenz stimmt nicht mit der offenen Anfrage überein. Bitte mit DraleVex klären oder ausdrücklich eine passende neue Anfrage erstellen.");
            }
        }

        /// <summary>
        /// Records which licence completed the request. Confirming again with the same licence ID
        /// returns without writing; a different ID throws.
        /// </summary>
        internal void ConfirmActivated(string requestId, string installationId, W2000LicensedIdentity identity)
        {
            if (identity == null || string.IsNullOrWhiteSpace(identity.LicenseId))
                throw new InvalidOperationException("Der Abschluss benötigt die tatsächlich geprüfte und übernommene Personenlizenz.");
            AssertInstallation(installationId);
            AssertIdentityDevice(identity, installationId);
            using (Acquire())
            {
                W2000ActivationStorage state = Read();
                RequirePending(state, requestId, installationId, identity);
                if (!string.IsNullOrEmpty(state.ActivatedLicenseId))
                {
                    if (state.ActivatedLicenseId != identity.LicenseId) throw new InvalidOperationException("Diese Anfrage wurde bereits mit einer anderen Lizenz abgeschlossen.");
                    return;
                }
                state.ActivatedLicenseId = identity.LicenseId;
                state.ActivatedUtc = DateTime.UtcNow;
                Write(state);
            }
        }

        /// <summary>
        /// Guards against a stale caller. The requestId must equal the stored request's ID exactly,
        /// so a caller holding an older ID fails after a regeneration.
        /// </summary>
        private static W2000PendingActivationRequest RequirePending(W2000ActivationStorage state, string requestId, string installationId, W2000LicensedIdentity identity)
        {
            if (state.RequestBytes == null) throw new InvalidOperationException("Es wurde noch keine Anfrage erstellt.");
            W2000PendingActivationRequest pending = Snapshot(state, installationId, identity);
            if (!string.Equals(pending.RequestId, requestId, StringComparison.Ordinal))
                throw new InvalidOperationException("Inzwischen wurde eine andere Anfrage erstellt. Bitte den aktuellen Stand erneut öffnen.");
            return pending;
        }

        /// <summary>
        /// Re-parses the stored bytes on every call rather than trusting earlier checks. Before
        /// activation, the request's decoded names must equal the identity's. After activation this
        /// name check is skipped, so a completed request stays readable.
        /// </summary>
        private static W2000PendingActivationRequest Snapshot(W2000ActivationStorage state, string installationId, W2000LicensedIdentity identity)
        {
            AssertIdentityDevice(identity, installationId);
            string text = Utf8.GetString(state.RequestBytes);
            var values = ParseRequest(text);
            if (!string.Equals(values["INSTALLATION_ID"], installationId, StringComparison.Ordinal))
                throw new InvalidDataException("Die gespeicherte Anfrage gehört zu einem anderen Gerät. Bitte ausdrücklich eine neue Anfrage erstellen.");
            W2000ActivationProfile storedProfile = ProfileFrom(values);
            if (string.IsNullOrEmpty(state.ActivatedLicenseId)) AssertSignedName(storedProfile, identity);
            return new W2000PendingActivationRequest(text, values, state.CreatedUtc, state.Sent, state.SentUtc, state.ActivatedLicenseId, state.ActivatedUtc);
        }

        private static string CreateRequest(W2000ActivationProfile p, string installationId, string version, string build,
            int clients, string proof, string requestId)
        {
            if (!Regex.IsMatch(version ?? "", @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") ||
                !Regex.IsMatch(build ?? "", @"\AA[0-9]{5,10}\z")) throw new InvalidDataException("Version oder Baukennung der Anfrage ist ungültig.");
            if (clients < 0 || clients > 10) throw new InvalidDataException("Zusätzliche W-Arbeitsplätze: bitte 0 bis 10 wählen.");
            proof = CheckText(proof, "Deaktivierungsnachweis", 16384, false);
            if (proof.Length > 0 && !Regex.IsMatch(proof, @"\ABSMOVE1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\z"))
                throw new InvalidDataException("Für den W-Umzug wird der vollständige BSMOVE1-Deaktivierungsnachweis benötigt.");
            string[] values = { "BS-LZM-REQUEST-1", requestId, "W", version, build, installationId,
                proof.Length == 0 ? "ACTIVATION" : "MOVE", "-", B64(p.FirstName), B64(p.LastName), B64(p.Street),
                B64(p.PostalCode), B64(p.City), B64(p.Email), B64(p.Phone), B64(p.OrganizationName),
                B64(p.OrganizationPostalCode), B64(p.OrganizationCity), B64(p.OrganizationEmail), B64(p.CustomerReference),
                B64(p.OrderReference), clients.ToString(CultureInfo.InvariantCulture), B64(proof) };
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < values.Length; i++) builder.Append(Keys[i]).Append('=').Append(values[i]).Append('\n');
            string payload = builder.ToString();
            // The checksum covers every preceding line, including the final "\n", and is written
            // as 64 lowercase hex characters; ParseRequest rebuilds the same payload to compare.
            string full = payload + "SHA256=" + Hash(Utf8.GetBytes(payload)) + "\n";
            // The result is discarded; this round trip only throws, so text the reader would
            // reject is never stored or returned.
            ParseRequest(full);
            return full;
        }

        /// <summary>
        /// Accepts only text of at most 32768 characters, containing printable ASCII and "\n" only,
        /// ending in exactly one "\n", with exactly the Keys lines in order and no surrounding
        /// spaces on any value. It returns the values by key.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> ParseRequest(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 32768 || text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\n\n", StringComparison.Ordinal))
                throw new InvalidDataException("Die gespeicherte Anfrage ist beschädigt oder zu groß.");
            foreach (char ch in text) if (ch > '~' || (ch < ' ' && ch != '\n')) throw new InvalidDataException("Die Anfrage enthält unzulässige Zeichen.");
            // The final "\n" is cut off before splitting so no empty last element appears; "\n\n"
            // endings were already rejected above.
            string[] lines = text.Substring(0, text.Length - 1).Split('\n');
            if (lines.Length != Keys.Length) throw new InvalidDataException("Die Anfrage hat falsche Felder.");
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < lines.Length; i++)
            {
                string prefix = Keys[i] + "=";
                if (!lines[i].StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Die Feldreihenfolge der Anfrage ist beschädigt.");
                string value = lines[i].Substring(prefix.Length);
                if (value != value.Trim()) throw new InvalidDataException("Die Anfrage enthält unzulässige Rand-Leerzeichen.");
                values.Add(Keys[i], value);
            }
            Guid requestId;
            // The ToString comparison demands the canonical lowercase form, so a GUID written with
            // uppercase hex fails even though TryParseExact accepts it. The empty GUID is also
            // refused.
            if (values["FORMAT"] != "BS-LZM-REQUEST-1" || values["PRODUCT"] != "W" || values["SHOOTER_ID"] != "-" ||
                !Guid.TryParseExact(values["REQUEST_ID"], "D", out requestId) || requestId == Guid.Empty || requestId.ToString("D") != values["REQUEST_ID"] ||
                !Regex.IsMatch(values["VISIBLE_VERSION"], @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z") ||
                !Regex.IsMatch(values["BUILD"], @"\AA[0-9]{5,10}\z")) throw new InvalidDataException("Format, Produkt oder Kennungen der Anfrage sind ungültig.");
            AssertInstallation(values["INSTALLATION_ID"]);
            int clients;
            // NumberStyles.None forbids signs and whitespace, and the round-trip comparison
            // rejects leading zeros; for example "05" parses to 5 but fails.
            if (!int.TryParse(values["ADDITIONAL_CLIENTS"], NumberStyles.None, CultureInfo.InvariantCulture, out clients) ||
                clients < 0 || clients > 10 || clients.ToString(CultureInfo.InvariantCulture) != values["ADDITIONAL_CLIENTS"])
                throw new InvalidDataException("Die Anfrage enthält ungültige Arbeitsplatzrechte.");
            // Rebuilds exactly the text that CreateRequest hashed: all lines except SHA256, joined
            // with "\n", plus a trailing "\n".
            string payload = String.Join("\n", lines, 0, lines.Length - 1) + "\n";
            if (!string.Equals(Hash(Utf8.GetBytes(payload)), values["SHA256"], StringComparison.Ordinal))
                throw new InvalidDataException("Die Anfrage-Prüfsumme stimmt nicht. Es wird nichts versendet.");
            // Called only for its checks: every decoded field must be canonical, and all required
            // fields must be filled.
            NormalizeProfile(ProfileFrom(values), true);
            string proof = FromB64(values["DEACTIVATION_PROOF_B64"], "Deaktivierungsnachweis", 16384);
            // ACTIVATION must carry an empty proof, MOVE must carry a full BSMOVE1 proof, and any
            // other KIND is rejected.
            if ((values["KIND"] == "ACTIVATION" && proof.Length != 0) ||
                (values["KIND"] == "MOVE" && !Regex.IsMatch(proof, @"\ABSMOVE1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\z")) ||
                (values["KIND"] != "ACTIVATION" && values["KIND"] != "MOVE")) throw new InvalidDataException("Vorgangsart und Deaktivierungsnachweis passen nicht zusammen.");
            return values;
        }

        /// <summary>
        /// Decodes each Base64 field with the same length limits that NormalizeProfile uses for
        /// that field.
        /// </summary>
        private static W2000ActivationProfile ProfileFrom(System.Collections.Generic.Dictionary<string, string> v)
        {
            return new W2000ActivationProfile
            {
                FirstName = FromB64(v["FIRST_NAME_B64"], "Vorname", 120), LastName = FromB64(v["LAST_NAME_B64"], "Nachname", 120),
                Street = FromB64(v["STREET_B64"], "Straße", 180), PostalCode = FromB64(v["POSTAL_CODE_B64"], "PLZ", 24),
                City = FromB64(v["CITY_B64"], "Wohnort", 160), Email = FromB64(v["EMAIL_B64"], "E-Mail", 254),
                Phone = FromB64(v["PHONE_B64"], "Mobil/WhatsApp", 80),
                OrganizationName = FromB64(v["ORGANIZATION_NAME_B64"], "Vereinsname", 200),
                OrganizationPostalCode = FromB64(v["ORGANIZATION_POSTAL_CODE_B64"], "Vereins-PLZ", 24),
                OrganizationCity = FromB64(v["ORGANIZATION_CITY_B64"], "Vereinsort", 160),
                OrganizationEmail = FromB64(v["ORGANIZATION_EMAIL_B64"], "Vereins-E-Mail", 254),
                CustomerReference = FromB64(v["CUSTOMER_REFERENCE_B64"], "Kundenreferenz", 120),
                OrderReference = FromB64(v["ORDER_REFERENCE_B64"], "Auftragsreferenz", 160)
            };
        }

        /// <summary>
        /// Returns a trimmed, checked copy and never changes the argument. The references stay
        /// optional even when complete is true.
        /// </summary>
        private static W2000ActivationProfile NormalizeProfile(W2000ActivationProfile profile, bool complete)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            W2000ActivationProfile p = profile.Copy();
            p.FirstName = CheckText(p.FirstName, "Vorname", 120, complete);
            p.LastName = CheckText(p.LastName, "Nachname", 120, complete);
            p.Street = CheckText(p.Street, "Straße und Hausnummer", 180, complete);
            p.PostalCode = CheckText(p.PostalCode, "PLZ", 24, complete);
            p.City = CheckText(p.City, "Wohnort", 160, complete);
            p.Email = CheckText(p.Email, "E-Mail", 254, complete);
            p.Phone = CheckText(p.Phone, "Mobil/WhatsApp", 80, complete);
            p.OrganizationName = CheckText(p.OrganizationName, "Vereinsname", 200, complete);
            p.OrganizationPostalCode = CheckText(p.OrganizationPostalCode, "Vereins-PLZ", 24, complete);
            p.OrganizationCity = CheckText(p.OrganizationCity, "Vereinsort", 160, complete);
            p.OrganizationEmail = CheckText(p.OrganizationEmail, "Vereins-E-Mail", 254, complete);
            p.CustomerReference = CheckText(p.CustomerReference, "Kundenreferenz", 120, false);
            p.OrderReference = CheckText(p.OrderReference, "Auftragsreferenz", 160, false);
            if ((p.Email.Length > 0 && !Regex.IsMatch(p.Email, @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z")) ||
                (p.OrganizationEmail.Length > 0 && !Regex.IsMatch(p.OrganizationEmail, @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z")))
                throw new InvalidDataException("Bitte eine gültige persönliche und eine gültige Vereins-E-Mail-Adresse eingeben.");
            return p;
        }

        /// <summary>
        /// Without an identity, any names are allowed. With one, the names must match exactly,
        /// including case and inner spacing.
        /// </summary>
        private static void AssertSignedName(W2000ActivationProfile p, W2000LicensedIdentity identity)
        {
            if (identity != null && (!string.Equals(p.FirstName, identity.FirstName, StringComparison.Ordinal) ||
                !string.Equals(p.LastName, identity.LastName, StringComparison.Ordinal)))
                throw new InvalidOperationException("Vor- und Nachname sind durch die geprüfte Vollversion festgelegt. Kontakt- und Vereinsdaten dürfen geändert werden.");
        }

        /// <summary>
        /// Maps null to empty and trims. It then enforces the maximum in UTF-16 characters and
        /// rejects control characters other than tab, line feed and carriage return. Trimming
        /// happens first, so surrounding spaces never count toward the limit.
        /// </summary>
        private static string CheckText(string text, string label, int maximum, bool required)
        {
            text = (text ?? "").Trim();
            if (text.Length > maximum || Regex.IsMatch(text, @"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]")) throw new InvalidDataException(label + " enthält unzulässige Zeichen oder ist zu lang.");
            if (required && string.IsNullOrWhiteSpace(text)) throw new InvalidDataException(label + " fehlt.");
            // The count is unused; because Utf8 throws on invalid input, this rejects text
            // containing lone surrogates.
            Utf8.GetByteCount(text);
            return text;
        }

        private static string B64(string value) { return Convert.ToBase64String(Utf8.GetBytes(value)); }

        /// <summary>
        /// Accepts only canonical Base64 whose decoded text is already trimmed. Example: with
        /// maximum 120, an encoded value may have at most 488 characters and decode to at most 480
        /// bytes. Invalid Base64 makes Convert.FromBase64String throw FormatException, not
        /// InvalidDataException.
        /// </summary>
        private static string FromB64(string value, string label, int maximum)
        {
            if (value.Length > maximum * 4 + 8) throw new InvalidDataException(label + " ist zu lang.");
            byte[] bytes = Convert.FromBase64String(value);
            // Re-encoding must reproduce the input, so embedded whitespace or other non-canonical
            // spellings that the decoder tolerates are rejected.
            if (Convert.ToBase64String(bytes) != value || bytes.Length > maximum * 4) throw new InvalidDataException(label + " ist nicht kanonisch.");
            string text = Utf8.GetString(bytes);
            string normalized = CheckText(text, label, maximum, false);
            if (text != normalized) throw new InvalidDataException(label + " enthält Rand-Leerzeichen.");
            return text;
        }

        private static void AssertInstallation(string id)
        {
            // Exactly 32 lowercase hex characters; null is treated as empty and therefore fails.
            if (!Regex.IsMatch(id ?? "", @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Die W-Installations-ID ist ungültig.");
        }

        private static void AssertIdentityDevice(W2000LicensedIdentity identity, string installationId)
        {
            // Skipped when identity is null, so anonymous calls only get the format check from
            // AssertInstallation.
            if (identity != null && !string.Equals(identity.InstallationId, installationId, StringComparison.Ordinal))
                throw new InvalidDataException("Die geprüfte Personenlizenz gehört nicht zu dieser Installation.");
        }

        private static string Hash(byte[] bytes)
        {
            // Lowercase hex without dashes, 64 characters for the 32-byte digest.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Opens the lock file with FileShare.None, so a second opener, even within the same
        /// process, gets an IOException instead of waiting. The caller must dispose the stream to
        /// release the lock.
        /// </summary>
        private FileStream Acquire()
        {
            EnsureNoReparsePoints(root);
            EnsureNoReparsePoints(lockPath);
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// A missing file yields a fresh default state. Otherwise the file must be between 1 byte
        /// and 256 KiB, DTDs are refused, and no resolver is used. All state invariants and the
        /// stored request are re-checked on each read.
        /// </summary>
        private W2000ActivationStorage Read()
        {
            EnsureNoReparsePoints(statePath);
            if (!File.Exists(statePath)) return new W2000ActivationStorage();
            FileInfo info = new FileInfo(statePath);
            // An empty file counts as damage rather than as missing, so it is never silently
            // replaced with a fresh state.
            if (info.Length <= 0 || info.Length > 262144L)
                throw new InvalidDataException("Der Freischaltungsstand ist leer oder zu groß. Die Sicherung wurde nicht überschrieben.");
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 262144L };
            W2000ActivationStorage state;
            using (FileStream stream = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader reader = XmlReader.Create(stream, settings))
                state = (W2000ActivationStorage)new XmlSerializer(typeof(W2000ActivationStorage)).Deserialize(reader);
            if (state == null || state.Format != 1 || state.Revision < 0 || state.Profile == null)
                throw new InvalidDataException("Der gespeicherte Freischaltungsstand ist ungültig.");
            state.ActivatedLicenseId = CheckText(state.ActivatedLicenseId, "Abgeschlossene Lizenz-ID", 128, false);
            if ((state.ActivatedLicenseId.Length == 0) != (state.ActivatedUtc == DateTime.MinValue))
                throw new InvalidDataException("Der gespeicherte Lizenzabschluss ist unvollständig.");
            // Lenient normalization, so a saved half-filled profile still loads.
            state.Profile = NormalizeProfile(state.Profile, false);
            if (state.RequestBytes != null)
            {
                if (state.RequestBytes.Length == 0 || state.RequestBytes.Length > 32768) throw new InvalidDataException("Die gespeicherte Anfrage ist ungültig.");
                ParseRequest(Utf8.GetString(state.RequestBytes));
                // A request needs a creation time, and Sent must agree with whether SentUtc is
                // set.
                if (state.CreatedUtc == DateTime.MinValue || (state.Sent && state.SentUtc == DateTime.MinValue) || (!state.Sent && state.SentUtc != DateTime.MinValue))
                    throw new InvalidDataException("Der Anfrage-Verlauf ist unvollständig.");
            }
            else if (state.Sent || state.SentUtc != DateTime.MinValue || state.CreatedUtc != DateTime.MinValue || state.ActivatedLicenseId.Length > 0)
                throw new InvalidDataException("Ein Versandstatus ohne zugehörige Anfrage wird nicht übernommen.");
            return state;
        }

        /// <summary>
        /// Raises Revision on the passed object before serializing, so the file holds the new
        /// number. Serializing into memory first lets the size check run before the disk is
        /// touched.
        /// </summary>
        private void Write(W2000ActivationStorage state)
        {
            state.Revision = checked(state.Revision + 1);
            // Entitize writes newline characters inside values as character references, so they
            // survive the round trip.
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = Utf8, Indent = true, NewLineChars = "\n", NewLineHandling = NewLineHandling.Entitize };
            byte[] bytes;
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings)) new XmlSerializer(typeof(W2000ActivationStorage)).Serialize(writer, state);
                bytes = stream.ToArray();
            }
            if (bytes.Length > 262144) throw new InvalidDataException("Der Freischaltungsstand ist zu groß.");
            WriteAtomic(statePath, bytes, true);
        }

        /// <summary>
        /// Writes to a uniquely named temp file in the target folder with write-through and a flush
        /// to disk, then swaps it in. File.Replace keeps the previous file as ".bak" when a backup
        /// is requested; File.Move is used when there is no file yet.
        /// </summary>
        private static void WriteAtomic(string destination, byte[] bytes, bool retainBackup)
        {
            EnsureNoReparsePoints(destination);
            if (!Directory.Exists(Path.GetDirectoryName(destination))) throw new DirectoryNotFoundException("Der Zielordner wurde nicht gefunden.");
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backup = retainBackup ? destination + ".bak" : null;
            if (backup != null) EnsureNoReparsePoints(backup);
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // Checked again right before the swap, because the destination could have been
                // replaced by a link while the temp file was being written.
                EnsureNoReparsePoints(destination);
                if (File.Exists(destination)) File.Replace(temporary, destination, backup);
                else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Walks from the full path up through each parent to the drive root and throws if any
        /// existing element is a reparse point, such as a symbolic link or junction. Parts that do
        /// not exist are skipped, and the loop ends when GetDirectoryName returns null at the root.
        /// </summary>
        private static void EnsureNoReparsePoints(string path)
        {
            string full = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(full))
            {
                if ((File.Exists(full) || Directory.Exists(full)) && ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0))
                    throw new IOException("Der Freischaltungspfad darf keine Verknüpfung oder Umleitung enthalten.");
                full = Path.GetDirectoryName(full);
            }
        }
    }
}
