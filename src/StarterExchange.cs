/*
 * Defines the serializable data carried by starter exchange files and catalog contribution files,
 * plus the local store that holds invitations, submissions and an audit trail. Constructors give
 * identifiers fresh GUIDs in "N" format (32 hex digits, no hyphens), start revisions at 1 and
 * create every list empty, so callers can add to lists without null checks. The Normalize methods
 * restore these defaults where a value is null, blank or below range. W1800StarterPackage also
 * turns discipline, class and start texts into comparison keys, and StartKey looks in the
 * package's own ClassStartOfferings before it falls back to the general key rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// The constructor switches on the feature and both directions of import and export, and it
    /// gives this club a new random LocalClubId.
    /// </summary>
    [Serializable]
    public class W1800FeatureSettings
    {
        public bool StarterExchangeEnabled { get; set; }
        public bool StarterExchangeImportEnabled { get; set; }
        public bool StarterExchangeExportEnabled { get; set; }
        public string LocalClubId { get; set; }
        public string ReplyToEmail { get; set; }
        public int SchemaVersion { get; set; }

        public W1800FeatureSettings()
        {
            StarterExchangeEnabled = true;
            StarterExchangeImportEnabled = true;
            StarterExchangeExportEnabled = true;
            LocalClubId = Guid.NewGuid().ToString("N");
            ReplyToEmail = "";
            SchemaVersion = 1;
        }

        /// <summary>
        /// Repairs values without overwriting any that are valid. A blank LocalClubId gets a new
        /// GUID, so the club's identity changes in that case. A SchemaVersion of 0 or below becomes
        /// 1, and higher values are kept. The three switches are left as they are.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(LocalClubId)) LocalClubId = Guid.NewGuid().ToString("N");
            if (ReplyToEmail == null) ReplyToEmail = "";
            if (SchemaVersion < 1) SchemaVersion = 1;
        }
    }

    /// <summary>
    /// A new entry has Status "neu", Revision 1 and a fresh RecordId. CreatedAt and ModifiedAt come
    /// from two separate DateTime.Now calls in local time, so they can differ by a few ticks. All
    /// other strings stay null until they are set.
    /// </summary>
    [Serializable]
    public class W1800StarterEntry
    {
        public string RecordId { get; set; }
        public string MemberId { get; set; }
        public string ExternalMemberId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string Discipline { get; set; }
        public string ClassName { get; set; }
        public string StartLabel { get; set; }
        public string Team { get; set; }
        public int Revision { get; set; }
        public string Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public string ExchangeRecordId { get; set; }
        public string DateOfBirth { get; set; }
        public string Gender { get; set; }

        public W1800StarterEntry()
        {
            RecordId = Guid.NewGuid().ToString("N");
            Revision = 1;
            Status = "neu";
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// Format and FormatVersion mark the file kind. Checksum starts empty, with only the algorithm
    /// name filled in. CompetitionDate and Deadline are not set here, so they stay
    /// DateTime.MinValue until assigned.
    /// </summary>
    [Serializable]
    public class W1800StarterPackage
    {
        public string Format { get; set; }
        public string FormatVersion { get; set; }
        public string PackageType { get; set; }
        public string PackageId { get; set; }
        public string ParentPackageId { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public DateTime Deadline { get; set; }
        public string HostClubId { get; set; }
        public string HostClubName { get; set; }
        public string GuestClubId { get; set; }
        public string GuestClubName { get; set; }
        public string ReplyToEmail { get; set; }
        public int Revision { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<string> AllowedDisciplines { get; set; }
        public List<string> AllowedClasses { get; set; }
        public List<string> AllowedStarts { get; set; }
        public List<W1800StarterEntry> Entries { get; set; }
        public string ChecksumAlgorithm { get; set; }
        public string Checksum { get; set; }
        public string Id { get; set; }
        public string LocalCompetitionId { get; set; }
        public string CreatorApp { get; set; }
        public string CreatorVersion { get; set; }
        public string Author { get; set; }
        public string Location { get; set; }
        public string EntryDeadline { get; set; }
        /// <summary>
        /// Like Deadline, this is DateTime.MinValue unless it is set.
        /// </summary>
        public DateTime WithdrawalDeadline { get; set; }
        public string HostClubNumber { get; set; }
        public string Federation { get; set; }
        public string Disciplines { get; set; }
        public string TargetSystems { get; set; }
        public string OfficialConditions { get; set; }
        public string SourceSystem { get; set; }
        public string SourceFile { get; set; }
        public string ReturnType { get; set; }
        /// <summary>
        /// The file this package was last written to or read from, set by W1800Storage.
        /// </summary>
        public string Filename { get; set; }
        public List<W1800GuestReservation> GuestClubReservations { get; set; }
        public List<W1800ClassStartOffering> ClassStartOfferings { get; set; }

        public W1800StarterPackage()
        {
            Format = "SCHIESSSPORT-MANAGER-W-STARTEREXCHANGE";
            FormatVersion = "1.0";
            PackageId = Guid.NewGuid().ToString("N");
            Revision = 1;
            CreatedAt = DateTime.Now;
            AllowedDisciplines = new List<string>();
            AllowedClasses = new List<string>();
            AllowedStarts = new List<string>();
            Entries = new List<W1800StarterEntry>();
            ChecksumAlgorithm = "SHA-256";
            Checksum = "";
            GuestClubReservations = new List<W1800GuestReservation>();
            ClassStartOfferings = new List<W1800ClassStartOffering>();
        }

        /// <summary>
        /// Keys compare discipline, class and start texts independent of case, spacing and
        /// punctuation: "LG 10 m" gives "lg-10-m".
        /// </summary>
        public string DisciplineKey(string discipline) { return Key(discipline); }
        /// <summary>
        /// Uses the same Key rule as DisciplineKey, so equal texts give equal keys in both.
        /// </summary>
        public string ClassKey(string className) { return Key(className); }

        /// <summary>
        /// A start label offered in ClassStartOfferings yields the key of that offering.
        /// </summary>
        public string StartKey(string start)
        {
            // The label has to match StartLabel exactly, ignoring case only. Spacing and
            // punctuation are not normalized here: "Auflage" matches "auflage", but "Auflage "
            // does not and falls back to Key. Offerings with a blank StartKey are skipped, and the
            // first match wins. A null start matches an offering whose StartLabel is null.
            W1800ClassStartOffering offering = ClassStartOfferings == null ? null : ClassStartOfferings.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(x.StartKey) && string.Equals(x.StartLabel, start, StringComparison.OrdinalIgnoreCase));
            return offering == null ? Key(start) : offering.StartKey;
        }

        /// <summary>
        /// Trims the text, lowercases it with invariant rules and keeps letters and digits,
        /// including umlauts. Any run of other characters becomes a single hyphen, a hyphen is
        /// never placed first, and a trailing one is cut off. Example: " Luftgewehr (Auflage) "
        /// gives "luftgewehr-auflage". Null, or text made only of punctuation, gives "".
        /// </summary>
        private static string Key(string text)
        {
            StringBuilder key = new StringBuilder();
            foreach (char c in (text ?? "").Trim().ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c)) key.Append(c);
                else if (key.Length > 0 && key[key.Length - 1] != '-') key.Append('-');
            }
            return key.ToString().TrimEnd('-');
        }
    }

    /// <summary>
    /// One class and start the host offers for a discipline. StartKey is what a submission
    /// carries for the start.
    /// </summary>
    [Serializable]
    public class W1800ClassStartOffering
    {
        public string DisciplineCode { get; set; }
        public string ClassCode { get; set; }
        public string StartLabel { get; set; }
        public string StartKey { get; set; }
    }

    /// <summary>
    /// Which guest club holds a submission for an invitation, and in which state.
    /// </summary>
    [Serializable]
    public class W1800GuestReservation
    {
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string PackageId { get; set; }
        public string State { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Values written into every package this program creates.
    /// </summary>
    internal static class W1800StandardInfo
    {
        /// <summary>
        /// Matches the FormatVersion that the W1800StarterPackage constructor writes.
        /// </summary>
        internal static string FormatVersion { get { return "1.0"; } }
        internal static string CreatorApp { get { return "Schießsport-Manager W"; } }
        internal static string ApplicationVersion { get { return "W-1.1.3.1"; } }
    }

    /// <summary>
    /// Dates inside exchange files are written as yyyy-MM-dd, independent of the UI culture.
    /// </summary>
    internal static class W1800Date
    {
        /// <summary>
        /// DateTime.MinValue, the unset Deadline value, is written as "0001-01-01".
        /// </summary>
        internal static string Text(DateTime date) { return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Combo box item for one stored invitation.
    /// </summary>
    internal sealed class W1800PackageChoice
    {
        internal W1800StarterPackage Package { get; private set; }
        internal W1800PackageChoice(W1800StarterPackage package) { Package = package; }
        /// <summary>
        /// Builds "Name | Host | R&lt;revision&gt;" and appends " | Meldefrist dd.MM.yyyy" only
        /// when Deadline is set. Null names are joined as empty text.
        /// </summary>
        public override string ToString()
        {
            if (Package == null) return "";
            return Package.CompetitionName + " | " + Package.HostClubName + " | R" + Package.Revision +
                (Package.Deadline == DateTime.MinValue ? "" : " | Meldefrist " + Package.Deadline.ToString("dd.MM.yyyy"));
        }
    }

    /// <summary>
    /// Each record gets its own GUID Id and a local-time Timestamp. The four record counters start
    /// at 0.
    /// </summary>
    [Serializable]
    public class W1800ExchangeAuditRecord
    {
        public string Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string Action { get; set; }
        public string PackageId { get; set; }
        public string ParentPackageId { get; set; }
        public string CompetitionId { get; set; }
        public string ClubName { get; set; }
        public int Revision { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int RemovedRecords { get; set; }
        public int SkippedRecords { get; set; }
        public string SourceFile { get; set; }
        public string Details { get; set; }

        public W1800ExchangeAuditRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Timestamp = DateTime.Now;
        }
    }

    [Serializable]
    public class W1800ExchangeStoreData
    {
        public List<W1800StarterPackage> Invitations { get; set; }
        public List<W1800StarterPackage> Submissions { get; set; }
        public List<W1800ExchangeAuditRecord> Audit { get; set; }

        public W1800ExchangeStoreData()
        {
            Invitations = new List<W1800StarterPackage>();
            Submissions = new List<W1800StarterPackage>();
            Audit = new List<W1800ExchangeAuditRecord>();
        }

        /// <summary>
        /// Replaces only null lists. Null entries inside a list are kept.
        /// </summary>
        public void Normalize()
        {
            if (Invitations == null) Invitations = new List<W1800StarterPackage>();
            if (Submissions == null) Submissions = new List<W1800StarterPackage>();
            if (Audit == null) Audit = new List<W1800ExchangeAuditRecord>();
        }
    }

    [Serializable]
    public class W1800CatalogDiscipline
    {
        public string Id { get; set; }
        public string Federation { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string WeaponType { get; set; }
        public string Distance { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string TimeText { get; set; }
        public string Position { get; set; }
        public string Target { get; set; }
        public string RuleVersion { get; set; }
        public string SourceNote { get; set; }
    }

    [Serializable]
    public class W1800CatalogOrganization
    {
        public string Id { get; set; }
        public string OrganizationCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string OrganizationType { get; set; }
        public string Federation { get; set; }
        public string Region { get; set; }
        public string SourceNote { get; set; }
    }

    /// <summary>
    /// The Format text differs from the starter package's, so the two file kinds can be told apart
    /// by this field. SourceSystem defaults to "M".
    /// </summary>
    [Serializable]
    public class W1800CatalogPackage
    {
        public string Format { get; set; }
        public string FormatVersion { get; set; }
        public string PackageId { get; set; }
        public string SourceSystem { get; set; }
        public string SenderName { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<W1800CatalogDiscipline> Disciplines { get; set; }
        public List<W1800CatalogOrganization> Organizations { get; set; }
        public string ChecksumAlgorithm { get; set; }
        public string Checksum { get; set; }

        public W1800CatalogPackage()
        {
            Format = "SCHIESSSPORT-MANAGER-CATALOG-CONTRIBUTION";
            FormatVersion = "1.0";
            PackageId = Guid.NewGuid().ToString("N");
            SourceSystem = "M";
            CreatedAt = DateTime.Now;
            Disciplines = new List<W1800CatalogDiscipline>();
            Organizations = new List<W1800CatalogOrganization>();
            ChecksumAlgorithm = "SHA-256";
            Checksum = "";
        }
    }
}
