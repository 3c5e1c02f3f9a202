/*
 * Holds the built-in settings of a time-limited demo edition and derives the effective values from
 * activation state, then splits the application's XML data into a competition file and a shared
 * master-data file under a checked local folder. W1703EditionConfig combines its Base constants
 * with W6320Activation, W2000ActivationUi and W1101Installation, and W1703DataSeparation reads
 * DataSubfolder, LegacyDataSubfolder and LicenseIdentity from it before it builds any path. Every
 * storage path goes through ValidateLocalCStoragePolicy: canonical full path, fixed drive C: (or
 * the Unix root), outside OneDrive folders and free of reparse points. Data is split by
 * CompetitionPart and SharedPart, saved atomically with a .bak copy and recombined by Merge.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Each effective property starts from a Base constant or flag and either passes it to a
    /// W6320Activation or W1101Installation member or combines it with activation flags. The Base
    /// values alone therefore describe only the unactivated demo, and callers should read the
    /// derived properties.
    /// </summary>
    internal static class W1703EditionConfig
    {
        /// <summary>
        /// Three version strings in different formats. Nothing in this file compares or parses
        /// them.
        /// </summary>
        public const string VisibleVersion = "2.0.0.0";
        public const string InternalVersion = "A02000";
        public const string TechnicalVersion = "7.10.2000.0";

        /// <summary>
        /// The Base strings below are the values this edition has before activation. Empty strings
        /// here are passed on unchanged as the base value to the activation lookups.
        /// </summary>
        public const string BasePackageChannel = "W-DEMO-NEUGENERATION";
        public const string BaseEditionName = "B-Software W";
        public const string BaseFixedName = "45-Tage-Demo";
        public const string BaseFixedAddress = "";
        public const string BaseFixedUserFirstName = "";
        public const string BaseFixedUserLastName = "";
        public const string BaseSoftwareOrganizationId = "W-DEMO";
        public const string BaseFixedUserCode = "W-DEMO-BENUTZER";
        /// <summary>
        /// Length of the demo period in days. No code in this file counts days against it;
        /// W1703LicenseStatus only carries the resulting fields.
        /// </summary>
        public const int BaseDays = 45;
        public const int BaseDemoAdditionalWorkstations = 2;
        public const string Extension1Hash = "";
        public const string Extension2Hash = "";
        public const string FullVersionHash = "";
        public const string BaseLeftLogoFile = "";
        public const string BaseDefaultRightLogoFile = "";
        public const string ProductTitle = "Schie\u00dfsport-Manager Wettkampf";
        public const string BaseEditionText = "45-Tage-Demo";
        public const string BaseDashboardPersonalizedUser = "";
        public const string BaseDataSubfolder = "DATEN";
        public const string BaseLegacyDataSubfolder = "__KEINE_MIGRATION__";
        public const string BaseLicenseIdentity = "W-DEMO-NEUGENERATION";
        public const string BaseCustomerId = "W-DEMO-NEUGENERATION";
        /// <summary>
        /// Returned by CustomerId only while OwnerMaster is true. With OwnerMaster false, that
        /// property goes to W6320Activation instead.
        /// </summary>
        public const string PermanentCustomerId = "W-DEMO-NEUGENERATION";
        public const string CustomerCode = "W-DEMO";
        public const string BaseExpectedLicenseFamilyId = "W-DEMO-NICHT-AKTIVIERT";
        public const int OwnerMasterAdditionalWorkstations = 10;
        public const string BaseFixedHostClub = "";
        public const string BaseFixedDirector = "Bitte eingeben";
        public const string BaseRightLogoTooltip = "Optionales eigenes Vereins- oder Verbandslogo";

        /// <summary>
        /// These flags are static readonly rather than const, so they are read at run time and
        /// expressions that combine them are not folded into constants at compile time.
        /// </summary>
        public static readonly bool BasePersonalized = false;
        public static readonly bool BaseTimeLimited = true;
        public static readonly bool BaseLeftLogoLocked = false;
        public static readonly bool BaseRightLogoEditable = true;
        public static readonly bool BaseUseFederationRightLogoDefault = false;
        public static readonly bool BaseOwnerMaster = false;
        public static readonly bool OwnerMaster = false;
        public static readonly bool AllowsWliz2Activation = false;
        public static readonly bool AllowsWliz3Activation = true;
        public static readonly bool BaseHostClubEditable = true;
        public static readonly bool BaseDirectorEditable = true;
        public static readonly bool BasePersonalizationLocked = false;
        public static readonly bool BaseCertificateCreatorEnabled = true;
        public static readonly bool BaseCertificateLeftLogoEditable = true;
        public static readonly bool BaseCertificateRightLogoEditable = true;

        /// <summary>
        /// Sentinel for "no legacy migration". It must match BaseLegacyDataSubfolder, because
        /// W1703DataSeparation.NoLegacyMigration is defined from that constant and compared against
        /// LegacyDataSubfolder.
        /// </summary>
        private const string NoLegacyMigrationValue = "__KEINE_MIGRATION__";

        public static string EditionName
        {
            get { return W6320Activation.EditionNameOr(BaseEditionName); }
        }

        /// <summary>
        /// Order of precedence: the full name of a verified personal identity, then the edition
        /// name for an owner master build, then FixedName. With OwnerMaster false, the middle
        /// branch is never taken.
        /// </summary>
        public static string LegalLicenseeName
        {
            get
            {
                W2000LicensedIdentity identity = W6320Activation.VerifiedPersonalIdentity;
                if (identity != null)
                    return identity.FullName;
                if (OwnerMaster)
                    return BaseEditionName;
                return FixedName;
            }
        }

        public static string FixedName
        {
            get
            {
                // The club name from activation (base "45-Tage-Demo") is passed through
                // W2000ActivationUi.ContactValue with true, the same call FixedHostClub uses.
                // FixedAddress passes false instead.
                return W2000ActivationUi.ContactValue(true, W6320Activation.ClubNameOr(BaseFixedName));
            }
        }

        public static string FixedAddress
        {
            get { return W2000ActivationUi.ContactValue(false, W6320Activation.AddressOr(BaseFixedAddress)); }
        }

        public static string FixedUserFirstName
        {
            get { return W6320Activation.ContactFirstNameOr(BaseFixedUserFirstName); }
        }

        public static string FixedUserLastName
        {
            get { return W6320Activation.ContactLastNameOr(BaseFixedUserLastName); }
        }

        public static string SoftwareOrganizationId
        {
            get { return W6320Activation.OrganizationIdOr(BaseSoftwareOrganizationId); }
        }

        public static string FixedUserCode
        {
            get { return W6320Activation.UserCodeOr(BaseFixedUserCode); }
        }

        /// <summary>
        /// Becomes true as soon as activation is present, even though BasePersonalized is false.
        /// </summary>
        public static bool Personalized
        {
            get { return BasePersonalized || W6320Activation.IsActivated; }
        }

        /// <summary>
        /// BaseTimeLimited is true, so this amounts to "not a full version". Activation without
        /// full-version status keeps the time limit.
        /// </summary>
        public static bool TimeLimited
        {
            get { return BaseTimeLimited && W6320Activation.IsFullVersion == false; }
        }

        /// <summary>
        /// Activation locks the left logo. The base flag alone leaves it unlocked.
        /// </summary>
        public static bool LeftLogoLocked
        {
            get { return BaseLeftLogoLocked || W6320Activation.IsActivated; }
        }

        /// <summary>
        /// A signed logo from activation makes the right logo read-only, whatever the base flag
        /// says.
        /// </summary>
        public static bool RightLogoEditable
        {
            get { return BaseRightLogoEditable && W6320Activation.HasSignedLogo == false; }
        }

        /// <summary>
        /// BaseUseFederationRightLogoDefault is false, so this property is false regardless of the
        /// signed-logo state.
        /// </summary>
        public static bool UseFederationRightLogoDefault
        {
            get { return BaseUseFederationRightLogoDefault && W6320Activation.HasSignedLogo == false; }
        }

        public static string LeftLogoFile
        {
            get { return BaseLeftLogoFile; }
        }

        public static string DefaultRightLogoFile
        {
            get { return W6320Activation.LogoFileOr(BaseDefaultRightLogoFile); }
        }

        public static string EditionText
        {
            get { return W6320Activation.EditionTextOr(BaseEditionText); }
        }

        public static string DashboardPersonalizedUser
        {
            get { return W6320Activation.ContactOr(BaseDashboardPersonalizedUser); }
        }

        /// <summary>
        /// Unlike the other properties, this does not use a Base constant. BaseDataSubfolder is not
        /// read here, and the value comes from W1101Installation and is later checked by
        /// RequireActiveDataSubfolder.
        /// </summary>
        public static string DataSubfolder
        {
            get { return W1101Installation.DataSubfolder; }
        }

        /// <summary>
        /// The result is checked by RequireRegisteredLegacyDataSubfolder. With the current
        /// constants, both branches yield the same "__KEINE_MIGRATION__" sentinel.
        /// </summary>
        public static string LegacyDataSubfolder
        {
            get { return W6320Activation.IsActivated ? BaseLegacyDataSubfolder : NoLegacyMigrationValue; }
        }

        /// <summary>
        /// Looked up under the key "LicenseIdentity" with the base value as the second argument.
        /// ValidateActiveProfileIdentifiers requires the result to be a canonical identifier.
        /// </summary>
        public static string LicenseIdentity
        {
            get
            {
                return W1101Installation.CompatibilityValue("LicenseIdentity", BaseLicenseIdentity);
            }
        }

        /// <summary>
        /// With OwnerMaster false, the activation lookup with BaseCustomerId is used.
        /// CompatibilityCustomerId below uses W1101Installation instead.
        /// </summary>
        public static string CustomerId
        {
            get { return OwnerMaster ? PermanentCustomerId : W6320Activation.CustomerIdOr(BaseCustomerId); }
        }

        public static string CompatibilityCustomerId
        {
            get
            {
                return W1101Installation.CompatibilityValue("CompatibilityCustomerId", BaseCustomerId);
            }
        }

        public static string ExpectedLicenseFamilyId
        {
            get { return W6320Activation.LicenseFamilyIdOr(BaseExpectedLicenseFamilyId); }
        }

        /// <summary>
        /// A verified personal identity always allows editing. Otherwise editing is allowed only
        /// before activation and only when the base flag permits it.
        /// </summary>
        public static bool HostClubEditable
        {
            get { return W6320Activation.VerifiedPersonalIdentity != null || (!W6320Activation.IsActivated && BaseHostClubEditable); }
        }

        public static string FixedHostClub
        {
            get { return W2000ActivationUi.ContactValue(true, W6320Activation.ClubNameOr(BaseFixedHostClub)); }
        }

        /// <summary>
        /// Editable only before activation. Unlike HostClubEditable, a verified identity does not
        /// re-enable it.
        /// </summary>
        public static bool DirectorEditable
        {
            get { return !W6320Activation.IsActivated && BaseDirectorEditable; }
        }

        public static string FixedDirector
        {
            get { return W6320Activation.ContactOr(BaseFixedDirector); }
        }

        public static bool PersonalizationLocked
        {
            get { return BasePersonalizationLocked || W6320Activation.IsActivated; }
        }

        public static bool CertificateCreatorEnabled
        {
            get { return BaseCertificateCreatorEnabled; }
        }

        public static bool CertificateLeftLogoEditable
        {
            get { return BaseCertificateLeftLogoEditable && W6320Activation.HasSignedLogo == false; }
        }

        public static bool CertificateRightLogoEditable
        {
            get { return BaseCertificateRightLogoEditable && W6320Activation.HasSignedLogo == false; }
        }

        /// <summary>
        /// Replaces the base tooltip with a fixed German text once a signed logo is present,
        /// matching the signed-logo checks in the editability properties above.
        /// </summary>
        public static string RightLogoTooltip
        {
            get { return W6320Activation.HasSignedLogo ? "Signiertes Kundenlogo" : BaseRightLogoTooltip; }
        }

        /// <summary>
        /// Both role requirements map directly to W1703InstalledRole flags and do not depend on
        /// activation.
        /// </summary>
        public static bool RequiresServerRole
        {
            get { return W1703InstalledRole.IsW1; }
        }

        public static bool RequiresClientRole
        {
            get { return W1703InstalledRole.IsW2; }
        }
    }

    /// <summary>
    /// Path policy, profile-identifier checks and the two-file data split. All path-producing
    /// members end in ValidateLocalCStoragePolicy, and all identifiers are checked by
    /// RequireCanonicalProfileIdentifier before they become folder names.
    /// </summary>
    internal static class W1703DataSeparation
    {
        /// <summary>
        /// The legacy-folder sentinel. It fails the canonical identifier rules because it starts
        /// with an underscore, which is why it is accepted before those rules are applied.
        /// </summary>
        public const string NoLegacyMigration = W1703EditionConfig.BaseLegacyDataSubfolder;
        /// <summary>
        /// Cache for the validated product root. It is read and written only under
        /// LocalStorageGate.
        /// </summary>
        private static string validatedProductRoot;
        private static readonly object LocalStorageGate = new object();

        /// <summary>
        /// Validates on first use and caches the result. If validation throws, the field stays
        /// empty and the next access validates again.
        /// </summary>
        internal static string ProductRoot
        {
            get
            {
                // A fixed root is not enough by itself. Resolve the generated
                // profile root through the same absolute C:-only policy used
                // for engine and data paths.
                lock (LocalStorageGate)
                {
                    // A whitespace-only or null cache counts as "not yet validated", so an empty
                    // root is never returned from the cache.
                    if (string.IsNullOrWhiteSpace(validatedProductRoot))
                        validatedProductRoot = ValidateLocalCStoragePolicy(W1101Installation.ProductRoot, "W-Produktstamm");
                    return validatedProductRoot;
                }
            }
        }

        /// <summary>
        /// Turns a path into an absolute form without trailing separators and rejects null, blank
        /// and UNC-style paths. For example, "C:\Daten\" becomes "C:\Daten", and "C:\" becomes
        /// "C:", which still counts as rooted.
        /// </summary>
        private static string CanonicalFullPath(string path, string purpose)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "W") + " fehlt.");
            // Trimming trailing separators lets SamePathOrChild and DirectChildPath compare roots
            // with a plain string comparison.
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A leading double backslash or double slash marks a network share. Such paths are
            // refused even though they are rooted.
            if (string.IsNullOrWhiteSpace(fullPath) || Path.IsPathRooted(fullPath) == false ||
                fullPath.StartsWith(@"\\", StringComparison.Ordinal) || fullPath.StartsWith("//", StringComparison.Ordinal))
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "W") + " muss ein lokaler Windows-Pfad sein.");
            return fullPath;
        }

        /// <summary>
        /// Case-insensitive test for "equal or inside". Both sides are canonicalized first, so
        /// either one may throw InvalidDataException.
        /// </summary>
        private static bool SamePathOrChild(string candidate, string root)
        {
            string left = CanonicalFullPath(candidate, "Pfadprüfung");
            string right = CanonicalFullPath(root, "Pfadprüfung");
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            // A separator is appended to the root so that a sibling sharing a prefix is not
            // treated as a child. Example: "C:\U\OneDriveX" is not inside "C:\U\OneDrive", but
            // "C:\U\OneDrive\a" is.
            return left.StartsWith(right + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   left.StartsWith(right + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Structural check on the path text alone. It matches a segment named exactly "OneDrive"
        /// or starting with "OneDrive - ", ignoring case, and works whether or not the folder
        /// exists.
        /// </summary>
        private static bool HasOneDrivePathSegment(string fullPath)
        {
            string[] segments = fullPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                if (string.Equals(segment, "OneDrive", StringComparison.OrdinalIgnoreCase) ||
                    segment.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Two layers of checks: first the segment names, then every OneDrive root reported through
        /// an environment variable. A variable that is unset, blank or not a local path is skipped
        /// rather than treated as an error.
        /// </summary>
        private static void RejectOneDriveManagedPath(string fullPath, string purpose)
        {
            // Reject OneDrive paths structurally, including the folders reported
            // by the Windows OneDrive environment variables.
            if (HasOneDrivePathSegment(fullPath))
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "W") + " liegt in OneDrive und ist nicht zulässig.");
            foreach (string variableName in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                string oneDriveRoot = Environment.GetEnvironmentVariable(variableName);
                if (string.IsNullOrWhiteSpace(oneDriveRoot))
                    continue;
                string oneDrivePath;
                try
                {
                    // A root that CanonicalFullPath rejects, such as a network path, cannot be
                    // compared and is ignored by the catch below.
                    oneDrivePath = CanonicalFullPath(oneDriveRoot, variableName);
                }
                catch
                {
                    continue;
                }
                // Equal-or-child test, so the OneDrive root itself is refused as well as anything
                // below it.
                if (SamePathOrChild(fullPath, oneDrivePath))
                    throw new InvalidDataException("Der Pfad für " + (purpose ?? "W") + " liegt in einem von Windows gemeldeten OneDrive-Ordner.");
            }
        }

        /// <summary>
        /// Walks from the path up through each parent to the drive root and refuses any existing
        /// element marked as a reparse point. Parts that do not exist yet are skipped, so a folder
        /// that is still to be created can pass.
        /// </summary>
        private static void RejectExistingReparsePath(string fullPath, string purpose)
        {
            string current = fullPath;
            while (string.IsNullOrWhiteSpace(current) == false)
            {
                try
                {
                    // The InvalidDataException thrown here is not caught by the two catch clauses
                    // below, so it leaves the method. Only "not found" errors are ignored.
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("Der Pfad für " + (purpose ?? "W") + " führt über eine Verknüpfung oder Umleitung.");
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                // A failing GetParent ends the walk like reaching the root does, instead of
                // throwing.
                DirectoryInfo parent;
                try { parent = Directory.GetParent(current); }
                catch { parent = null; }
                if (parent == null)
                    break;
                current = parent.FullName;
            }
        }

        /// <summary>
        /// Returns the drive type of the path's root, or throws if the drive is neither the fixed
        /// C: drive nor, when allowRemovable is set, a removable drive. The only call in this class
        /// passes false.
        /// </summary>
        private static DriveType RequireAllowedDrive(string fullPath, string purpose, bool allowRemovable)
        {
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidDataException("Das Laufwerk für " + (purpose ?? "W") + " fehlt.");
            // DriveInfo is built from the root string, so the drive type reflects the volume
            // currently mounted at that letter.
            var drive = new DriveInfo(root);
            DriveType driveType = drive.DriveType;
            // Only the fixed drive C: qualifies. The root "C:\" is trimmed to "C:" before the
            // case-insensitive compare, and a fixed D: is refused. Under Unix the file-system root
            // "/" is the system's fixed drive.
            bool isInternalC = (Environment.OSVersion.Platform == PlatformID.Unix && root == "/") || driveType == DriveType.Fixed &&
                               string.Equals(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "C:", StringComparison.OrdinalIgnoreCase);
            // Only reachable when the caller asks for it. It has no effect when allowRemovable is
            // false.
            bool isAllowedRemovable = allowRemovable && driveType == DriveType.Removable;
            if (isInternalC == false && isAllowedRemovable == false)
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "W") + (allowRemovable
                    ? " muss auf dem festen Laufwerk C: oder einem USB-Wechseldatenträger liegen."
                    : " muss auf dem festen lokalen Laufwerk C: liegen."));
            return driveType;
        }

        /// <summary>
        /// Fixed order: canonicalize, check the drive, check OneDrive, check reparse points. The
        /// returned canonical path is the one that passed every check, so callers should use it
        /// rather than their input.
        /// </summary>
        internal static string ValidateLocalCStoragePolicy(string path, string purpose)
        {
            string fullPath = CanonicalFullPath(path, purpose);
            RequireAllowedDrive(fullPath, purpose, false);
            RejectOneDriveManagedPath(fullPath, purpose);
            RejectExistingReparsePath(fullPath, purpose);
            return fullPath;
        }

        /// <summary>
        /// Applies the storage policy to the folder the program was started from, so running from a
        /// network share, another drive or a OneDrive folder throws.
        /// </summary>
        internal static string ValidateProgramBaseDirectory()
        {
            return ValidateLocalCStoragePolicy(AppDomain.CurrentDomain.BaseDirectory, "W-Programmstart");
        }

        /// <summary>
        /// Used instead of char.IsLetterOrDigit so that only ASCII counts. For example, "Ü" and
        /// full-width digits are rejected.
        /// </summary>
        private static bool IsAsciiLetterOrDigit(char value)
        {
            return (value >= 'A' && value <= 'Z') ||
                   (value >= 'a' && value <= 'z') ||
                   (value >= '0' && value <= '9');
        }

        /// <summary>
        /// Recognises Windows device names that cannot be used as folder names, ignoring case.
        /// </summary>
        private static bool IsWindowsReservedDeviceName(string value)
        {
            string baseName = value;
            // Only the part before the first dot counts, so "nul.txt" and "com1.x.y" are treated
            // as reserved.
            int dot = baseName.IndexOf('.');
            if (dot >= 0) baseName = baseName.Substring(0, dot);
            if (string.Equals(baseName, "CON", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseName, "PRN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseName, "AUX", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseName, "NUL", StringComparison.OrdinalIgnoreCase))
                return true;
            // COM and LPT names count only with a digit from 1 to 9. "COM0" and "COM10" are not
            // reserved.
            return baseName.Length == 4 &&
                   ((baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
                     baseName[3] >= '1' && baseName[3] <= '9') ||
                    (baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) &&
                     baseName[3] >= '1' && baseName[3] <= '9'));
        }

        /// <summary>
        /// Accepts 1 to 96 characters, made of ASCII letters, digits, '-', '_' and '.'. The value
        /// must start and end with a letter or digit, must not contain "..", and must not be a
        /// device name. It is returned unchanged, so it can be used directly as one path segment.
        /// </summary>
        internal static string RequireCanonicalProfileIdentifier(string value, string fieldName)
        {
            // The length limit is checked before any indexing, so the value[0] and
            // value[value.Length - 1] checks below never meet an empty string.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 96)
                throw new InvalidDataException("Das aktive W-Profil enthält keine kanonische Kennung für " + (fieldName ?? "Profilfeld") + ".");
            // Rejects surrounding whitespace, rooted forms, drive colons, both separators and
            // trailing dots or spaces. Example: "DATEN" passes, while "DATEN." and "_x" fail.
            if (!string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
                Path.IsPathRooted(value) || value == "." || value == ".." ||
                value.IndexOf("..", StringComparison.Ordinal) >= 0 ||
                value.IndexOf(':') >= 0 || value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0 ||
                value.EndsWith(".", StringComparison.Ordinal) || value.EndsWith(" ", StringComparison.Ordinal) ||
                !IsAsciiLetterOrDigit(value[0]) || !IsAsciiLetterOrDigit(value[value.Length - 1]) ||
                IsWindowsReservedDeviceName(value))
                throw new InvalidDataException("Das aktive W-Profil enthält keine kanonische Kennung für " + (fieldName ?? "Profilfeld") + ".");
            // The character whitelist. It alone would reject ':', '/' and '\', and it also
            // excludes spaces and non-ASCII letters everywhere in the value.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (IsAsciiLetterOrDigit(c) == false && c != '-' && c != '_' && c != '.')
                    throw new InvalidDataException("Das aktive W-Profil enthält keine kanonische ASCII-Kennung für " + (fieldName ?? "Profilfeld") + ".");
            }
            return value;
        }

        /// <summary>
        /// Only the active profile's folder is allowed. The requested name must equal it exactly,
        /// including case, and the configured value must itself be canonical.
        /// </summary>
        internal static string RequireActiveDataSubfolder(string dataSubfolder)
        {
            string expected = RequireCanonicalProfileIdentifier(W1703EditionConfig.DataSubfolder, "DataSubfolder");
            if (string.Equals(dataSubfolder, expected, StringComparison.Ordinal) == false)
                throw new InvalidDataException("Der angeforderte W-Datenordner gehört nicht zum aktiven Kundenprofil.");
            return expected;
        }

        /// <summary>
        /// The requested legacy folder must equal the configured one exactly. The sentinel is
        /// returned before the canonical check because it would fail that check.
        /// </summary>
        internal static string RequireRegisteredLegacyDataSubfolder(string legacyDataSubfolder)
        {
            string expectedMigrationSource = W1703EditionConfig.LegacyDataSubfolder;
            if (string.Equals(legacyDataSubfolder, expectedMigrationSource, StringComparison.Ordinal) == false)
                throw new InvalidDataException("Der angeforderte W-Altdatenordner gehört nicht zum aktiven Kundenprofil.");
            // This is the no-migration case. Callers can compare the result with NoLegacyMigration
            // to decide whether to migrate.
            if (string.Equals(expectedMigrationSource, NoLegacyMigration, StringComparison.Ordinal))
                return expectedMigrationSource;
            return RequireCanonicalProfileIdentifier(expectedMigrationSource, "LegacyDataSubfolder");
        }

        /// <summary>
        /// Checks all three profile identifiers and throws on the first failure. Nothing is
        /// returned.
        /// </summary>
        internal static void ValidateActiveProfileIdentifiers()
        {
            RequireActiveDataSubfolder(W1703EditionConfig.DataSubfolder);
            RequireRegisteredLegacyDataSubfolder(W1703EditionConfig.LegacyDataSubfolder);
            // LicenseIdentity must be a canonical identifier, but it is not
            // required to match a data-folder name.
            RequireCanonicalProfileIdentifier(W1703EditionConfig.LicenseIdentity, "LicenseIdentity");
        }

        /// <summary>
        /// Builds root\subfolder and confirms that the result sits exactly one level below the
        /// root. This repeats the protection of the identifier check against segments such as ".."
        /// after GetFullPath normalizes the path.
        /// </summary>
        internal static string DirectChildPath(string root, string subfolder, string fieldName)
        {
            string safeName = RequireCanonicalProfileIdentifier(subfolder, fieldName);
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidDataException("Der W-Profilstammordner fehlt.");

            string absoluteRoot = Path.GetFullPath(root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // GetFullPath normalizes the combined path before the parent comparison, so the
            // comparison sees the real resulting folder.
            string candidate = Path.GetFullPath(Path.Combine(absoluteRoot, safeName));
            string parent = (Path.GetDirectoryName(candidate) ?? "")
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example: root "C:\P" and "DATEN" give "C:\P\DATEN", whose parent "C:\P" matches. Any
            // result whose parent is not the root throws.
            if (string.Equals(parent, absoluteRoot, StringComparison.OrdinalIgnoreCase) == false)
                throw new InvalidDataException("Der W-Profilordner ist kein direkter Unterordner des Datenstamms.");
            return candidate;
        }

        /// <summary>
        /// Checks the subfolder name, builds it below the validated ProductRoot and applies the
        /// storage policy again, because the child itself may be a reparse point or a OneDrive
        /// path.
        /// </summary>
        public static string DataRoot(string dataSubfolder)
        {
            string safeSubfolder = RequireActiveDataSubfolder(dataSubfolder);
            // The folder is not created here. SaveAtomic and MigrateLegacy create directories when
            // they write.
            return ValidateLocalCStoragePolicy(DirectChildPath(ProductRoot, safeSubfolder, "DataSubfolder"), "W-Datenordner");
        }

        /// <summary>
        /// Both file helpers go through DataRoot, so every call repeats the full validation and may
        /// throw InvalidDataException.
        /// </summary>
        public static string WCompetitionFile(string dataSubfolder)
        {
            return Path.Combine(DataRoot(dataSubfolder), "w-wettkaempfe.xml");
        }

        public static string SharedFile(string dataSubfolder)
        {
            return Path.Combine(DataRoot(dataSubfolder), "gemeinsame-stammdaten.xml");
        }

        /// <summary>
        /// One-time split of a single legacy file into the competition file and the shared file.
        /// Targets that already exist are left as they are, and any exception ends the method
        /// without reaching the caller.
        /// </summary>
        public static void MigrateLegacy(string legacyFile, string wFile, string sharedFile)
        {
            try
            {
                // The folder of the competition file is created even when no legacy file exists.
                Directory.CreateDirectory(Path.GetDirectoryName(wFile));
                if (File.Exists(legacyFile) == false)
                    return;
                // The whole legacy file is copied as the competition file. Only the shared file is
                // rebuilt, through SaveShared, which keeps only the shared part.
                if (File.Exists(wFile) == false)
                    File.Copy(legacyFile, wFile, true);
                if (File.Exists(sharedFile) == false)
                {
                    AppData legacyData;
                    using (FileStream stream = File.OpenRead(legacyFile))
                        legacyData = (AppData)new System.Xml.Serialization.XmlSerializer(typeof(AppData)).Deserialize(stream);
                    if (legacyData != null)
                        SaveShared(legacyData, sharedFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one AppData from two: competition lists come from the first argument, and master
        /// data and settings come from the second. Null arguments or null lists become empty, and
        /// missing settings become StandSettings.CreateDefaults(). List instances are reused, not
        /// copied.
        /// </summary>
        public static AppData Merge(AppData competitionData, AppData sharedData)
        {
            AppData competition = competitionData ?? new AppData();
            AppData shared = sharedData ?? new AppData();
            return new AppData
            {
                Competitions = competition.Competitions ?? new System.Collections.Generic.List<CompetitionRecord>(),
                StartRegistrations = competition.StartRegistrations ?? new System.Collections.Generic.List<StartRegistration>(),
                ImportLogs = competition.ImportLogs ?? new System.Collections.Generic.List<ImportLogRecord>(),
                MobileSessions = competition.MobileSessions ?? new System.Collections.Generic.List<MobileSessionRecord>(),
                InvitationCampaigns = competition.InvitationCampaigns ?? new System.Collections.Generic.List<InvitationCampaignRecord>(),
                Clubs = shared.Clubs ?? new System.Collections.Generic.List<string>(),
                Members = shared.Members ?? new System.Collections.Generic.List<MemberRecord>(),
                CustomDisciplines = shared.CustomDisciplines ?? new System.Collections.Generic.List<CustomDisciplineRecord>(),
                Organizations = shared.Organizations ?? new System.Collections.Generic.List<OrganizationRecord>(),
                Memberships = shared.Memberships ?? new System.Collections.Generic.List<MembershipRecord>(),
                ClubDirectory = shared.ClubDirectory ?? new System.Collections.Generic.List<ClubDirectoryRecord>(),
                DemoGroups = shared.DemoGroups ?? new System.Collections.Generic.List<DemoGroupRecord>(),
                Settings = shared.Settings ?? StandSettings.CreateDefaults()
            };
        }

        /// <summary>
        /// Reverse of Merge for the competition file. It keeps the competition lists and writes
        /// empty master-data lists and default settings. A null source gives an AppData whose
        /// members are left at their constructor values.
        /// </summary>
        public static AppData CompetitionPart(AppData source)
        {
            AppData result = new AppData();
            if (source == null)
                return result;
            result.Competitions = source.Competitions ?? new System.Collections.Generic.List<CompetitionRecord>();
            result.StartRegistrations = source.StartRegistrations ?? new System.Collections.Generic.List<StartRegistration>();
            result.ImportLogs = source.ImportLogs ?? new System.Collections.Generic.List<ImportLogRecord>();
            result.MobileSessions = source.MobileSessions ?? new System.Collections.Generic.List<MobileSessionRecord>();
            result.InvitationCampaigns = source.InvitationCampaigns ?? new System.Collections.Generic.List<InvitationCampaignRecord>();
            result.Clubs = new System.Collections.Generic.List<string>();
            result.Members = new System.Collections.Generic.List<MemberRecord>();
            result.CustomDisciplines = new System.Collections.Generic.List<CustomDisciplineRecord>();
            result.Organizations = new System.Collections.Generic.List<OrganizationRecord>();
            result.Memberships = new System.Collections.Generic.List<MembershipRecord>();
            result.ClubDirectory = new System.Collections.Generic.List<ClubDirectoryRecord>();
            result.DemoGroups = new System.Collections.Generic.List<DemoGroupRecord>();
            result.Settings = StandSettings.CreateDefaults();
            return result;
        }

        /// <summary>
        /// Reverse of Merge for the shared file. It empties the competition lists before the null
        /// check, so even a null source gives empty competition lists.
        /// </summary>
        public static AppData SharedPart(AppData source)
        {
            AppData result = new AppData();
            result.Competitions = new System.Collections.Generic.List<CompetitionRecord>();
            result.StartRegistrations = new System.Collections.Generic.List<StartRegistration>();
            result.ImportLogs = new System.Collections.Generic.List<ImportLogRecord>();
            result.MobileSessions = new System.Collections.Generic.List<MobileSessionRecord>();
            result.InvitationCampaigns = new System.Collections.Generic.List<InvitationCampaignRecord>();
            if (source == null)
                return result;
            result.Clubs = source.Clubs ?? new System.Collections.Generic.List<string>();
            result.Members = source.Members ?? new System.Collections.Generic.List<MemberRecord>();
            result.CustomDisciplines = source.CustomDisciplines ?? new System.Collections.Generic.List<CustomDisciplineRecord>();
            result.Organizations = source.Organizations ?? new System.Collections.Generic.List<OrganizationRecord>();
            result.Memberships = source.Memberships ?? new System.Collections.Generic.List<MembershipRecord>();
            result.ClubDirectory = source.ClubDirectory ?? new System.Collections.Generic.List<ClubDirectoryRecord>();
            result.DemoGroups = source.DemoGroups ?? new System.Collections.Generic.List<DemoGroupRecord>();
            result.Settings = source.Settings ?? StandSettings.CreateDefaults();
            return result;
        }

        /// <summary>
        /// SHA-256 over the XML serialization of SharedPart, as Base64 (44 characters). Equal
        /// shared content gives the same fingerprint regardless of the competition data.
        /// </summary>
        public static string SharedFingerprint(AppData source)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(AppData));
            using (MemoryStream memory = new MemoryStream())
            using (SHA256 sha = SHA256.Create())
            {
                // The stream is rewound after writing, so the hash covers the whole serialized
                // document.
                serializer.Serialize(memory, SharedPart(source));
                memory.Position = 0;
                return Convert.ToBase64String(sha.ComputeHash(memory));
            }
        }

        /// <summary>
        /// Never throws. A missing file, an XML error or a null result gives false and a message in
        /// error; on success error stays "".
        /// </summary>
        internal static bool TryDeserialize(string path, out AppData result, out string error)
        {
            result = null;
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path) || File.Exists(path) == false)
                {
                    error = "Die XML-Datei fehlt: " + path;
                    return false;
                }
                using (FileStream stream = File.OpenRead(path))
                    result = (AppData)new System.Xml.Serialization.XmlSerializer(typeof(AppData)).Deserialize(stream);
                if (result == null)
                    throw new InvalidDataException("Die XML-Datei enthält keinen Datenbestand.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the deserialized data, or throws with the file path and the reason. It does not
        /// fall back to a .bak file.
        /// </summary>
        public static AppData TryLoad(string path)
        {
            AppData result;
            string error;
            if (TryDeserialize(path, out result, out error))
                return result ?? new AppData();
            // A single W member must never be recovered from its own .bak and
            // then combined with the other member of a different data
            // generation.
            throw new InvalidDataException(
                "Die einzelne W-Datendatei ist nicht lesbar. Eine Einzeldatei darf nicht aus .bak " +
                "wiederhergestellt und mit einer anderen Datengeneration vermischt werden. Der " +
                "vollständige Paar-Ladeweg muss die jüngste gemeinsam geprüfte Generation verwenden. " +
                "Datei: " + path + " | Fehler: " + error);
        }

        /// <summary>
        /// Each save writes only its own half, so saving the same AppData to both paths keeps the
        /// two files disjoint.
        /// </summary>
        public static void SaveCompetition(AppData source, string path)
        {
            SaveAtomic(CompetitionPart(source), path);
        }

        public static void SaveShared(AppData source, string path)
        {
            SaveAtomic(SharedPart(source), path);
        }

        /// <summary>
        /// Writes to path + ".tmp", reads it back to make sure it deserializes, and only then puts
        /// it in place. If the write or read-back fails, the existing file is left untouched.
        /// </summary>
        public static void SaveAtomic(AppData value, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp name is fixed per target, so two concurrent saves to the same path would
            // share one temp file.
            string temp = path + ".tmp";
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(AppData));
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                serializer.Serialize(stream, value);
            // The read-back result is discarded. Its only purpose is to throw before the target is
            // replaced.
            using (FileStream stream = File.OpenRead(temp))
                serializer.Deserialize(stream);
            // An existing target is replaced in one step, with the previous file kept as path +
            // ".bak". A first save simply moves the temp file into place.
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak", true);
            else
                File.Move(temp, path);
        }

        /// <summary>
        /// Saves atomically and returns the hash of the bytes actually written, in the same format
        /// as Sha256File.
        /// </summary>
        public static string SaveMergedBackup(AppData data, string path)
        {
            SaveAtomic(data, path);
            return Sha256File(path);
        }

        /// <summary>
        /// Lower-case hex without separators, 64 characters. This differs from the Base64 format of
        /// SharedFingerprint, so the two cannot be compared directly.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Public mutable fields with no logic. Nothing in this class derives DaysRemaining or
    /// IsExpired from the dates, so whoever fills it must keep them consistent.
    /// </summary>
    internal sealed class W1703LicenseStatus
    {
        public DateTime FirstStartUtc;
        public DateTime LastRunUtc;
        public DateTime ExpiresUtc;
        public int ExtensionsUsed;
        public bool FullVersion;
        public bool ClockRollbackDetected;
        public int DaysRemaining;
        public bool IsExpired;
    }
}
