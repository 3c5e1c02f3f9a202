/*
 * Declares the data records the program keeps: stand and certificate settings, members, start
 * registrations, custom disciplines, organizations, memberships, import logs, mobile shot
 * sessions, a club directory, competitions with participant results, and certificate print items.
 * Most records have public get/set properties and a parameterless constructor that assigns a new
 * 32-digit hex Guid id, the current time, revision 1, a source marker and the status "aktiv".
 * XmlSerializer rebuilds an object by calling that constructor and then setting each stored
 * property, so ids and timestamps read from a file replace the generated ones. StandSettings comes
 * either from CreateDefaults or from a loaded file, and Normalize must run on a loaded file before
 * use to fill gaps and migrate old schema values. Computed properties are marked XmlIgnore, so
 * only their inputs are stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Settings for stands, guest clubs, folders, certificates and printing. A new instance from
    /// CreateDefaults is already complete, while a deserialized one may contain nulls or outdated
    /// values until Normalize has run on it.
    /// </summary>
    [Serializable]
    public class StandSettings
    {
        // Legacy-Feldnamen bleiben aus Kompatibilität erhalten:
        // In W 4.0 steht „Kurzwaffe“ für Handwaffen allgemein und „Langwaffe“ für Gewehre allgemein.
        public List<string> HomeHandgunDistances { get; set; }
        /// <summary>
        /// Each distance list holds display strings such as "50 m", not numbers. A list missing
        /// after loading is refilled with the same defaults that CreateDefaults uses.
        /// </summary>
        public List<string> HomeLonggunDistances { get; set; }
        public List<string> AwayHandgunDistances { get; set; }
        public List<string> AwayLonggunDistances { get; set; }
        public bool ShowHomeHandgun50RifleRange { get; set; }

        // W 1.41: Mehrere Gästevereine je Wettkampf
        public bool EnableMultipleClubs { get; set; }
        /// <summary>
        /// Normalize clamps this value to the range 1 to 8, so a stored 0 becomes 1 and a stored 12
        /// becomes 8.
        /// </summary>
        public int AdditionalGuestClubCount { get; set; }
        public string DefaultHostClub { get; set; }

        // W 1.61: Datensicherung
        public string BackupFolder { get; set; }
        public string TemplateFolder { get; set; }

        // W 1.62: Urkunden-Layout für Siegerehrungen
        public string CertificatePlacementStyle { get; set; }

        public string CertificateLeftLogoPath { get; set; }
        public string CertificateRightLogoPath { get; set; }
        public bool EnableDualStandView { get; set; }

        // W 1.64: Programmaktualisierung
        public string UpdateFolder { get; set; }

        /// <summary>
        /// Drives the migration steps in Normalize. A file from before the property existed loads
        /// as 0 and passes through both upgrade blocks, while CreateDefaults writes 9 so that new
        /// settings skip them.
        /// </summary>
        public int SchemaVersion { get; set; }

        public bool K2DemoDataProvisioned { get; set; }

        /// <summary>
        /// Normalize keeps only "Dialog" or "Direct", compared case-sensitively. Any other text,
        /// including "direct", becomes "Dialog".
        /// </summary>
        public string PrintMode { get; set; }

        // W 4.03: Schema 6 – ligaspezifische Urkundentexte (nach Wertung / Platzierungsbereich)
        public List<CertificateTextRule> CertificateTextRules { get; set; }
        /// <summary>
        /// The four body texts are never null after Normalize, because it turns null into an empty
        /// string.
        /// </summary>
        public string CertificateBodyWinner { get; set; }
        public string CertificateBodyStandard { get; set; }
        public string CertificateBodyParticipation { get; set; }
        public string CertificateBodyTeam { get; set; }

        /// <summary>
        /// Builds settings with every list and string filled in. The distance lists here repeat the
        /// fallbacks in Normalize, so a change to one set of defaults should be made to the other
        /// as well.
        /// </summary>
        public static StandSettings CreateDefaults()
        {
            return new StandSettings
            {
                HomeHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m" },
                HomeLonggunDistances = new List<string> { "50 m", "100 m" },
                AwayHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m" },
                AwayLonggunDistances = new List<string> { "50 m", "100 m", "300 m" },
                ShowHomeHandgun50RifleRange = true,
                EnableMultipleClubs = true,
                AdditionalGuestClubCount = 2,
                DefaultHostClub = "",
                BackupFolder = "",
                TemplateFolder = "",
                CertificatePlacementStyle = "Platz: 1",
                CertificateLeftLogoPath = "",
                CertificateRightLogoPath = "",
                EnableDualStandView = true,
                UpdateFolder = "",
                SchemaVersion = 9,
                K2DemoDataProvisioned = false,
                PrintMode = "Dialog",
                CertificateTextRules = new List<CertificateTextRule>(),
                CertificateBodyWinner = "",
                CertificateBodyStandard = "",
                CertificateBodyParticipation = "",
                CertificateBodyTeam = ""
            };
        }

        /// <summary>
        /// Repairs the instance in place and does not replace it. It only replaces lists that are
        /// null, so an empty list saved by the user stays empty. After one run SchemaVersion is 9
        /// and every value is in range, so a second call changes nothing.
        /// </summary>
        public void Normalize()
        {
            if (HomeHandgunDistances == null) HomeHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m" };
            if (HomeLonggunDistances == null) HomeLonggunDistances = new List<string> { "50 m", "100 m" };
            if (AwayHandgunDistances == null) AwayHandgunDistances = new List<string> { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m" };
            if (AwayLonggunDistances == null) AwayLonggunDistances = new List<string> { "50 m", "100 m", "300 m" };

            // Runs before the clamp below, so the forced count of 2 still goes through the same 1
            // to 8 check as any other value.
            if (SchemaVersion < 2)
            {
                // W 1.41: Gästevereinsfeature war optisch vorhanden, wurde aber nicht gespeichert.
                // Alte Einstellungsdateien werden daher kontrolliert auf die neue Funktion umgestellt.
                EnableMultipleClubs = true;
                AdditionalGuestClubCount = 2;
                if (DefaultHostClub == null) DefaultHostClub = "";
                // Only raises the version to 2. The check for versions below 9 further down raises
                // it again in the same call, so a file at version 0 ends at 9.
                SchemaVersion = 2;
            }

            // Example: a stored 0 gives Math.Min(8, 0) = 0 and then Math.Max(1, 0) = 1.
            AdditionalGuestClubCount = Math.Max(1, Math.Min(8, AdditionalGuestClubCount));
            if (DefaultHostClub == null) DefaultHostClub = "";
            if (BackupFolder == null) BackupFolder = "";
            if (TemplateFolder == null) TemplateFolder = "";

            // Only these three exact spellings survive. Blank, unknown or differently cased values
            // are reset to "Platz: 1", which is also the default in CreateDefaults.
            if (string.IsNullOrWhiteSpace(CertificatePlacementStyle) ||
                (CertificatePlacementStyle != "Platz: 1" && CertificatePlacementStyle != "1. Platz" && CertificatePlacementStyle != "Erster Platz"))
            {
                CertificatePlacementStyle = "Platz: 1";
            }

            if (CertificateLeftLogoPath == null) CertificateLeftLogoPath = "";
            if (CertificateRightLogoPath == null) CertificateRightLogoPath = "";
            if (UpdateFolder == null) UpdateFolder = "";

            if (string.IsNullOrWhiteSpace(PrintMode) || (PrintMode != "Dialog" && PrintMode != "Direct")) PrintMode = "Dialog";

            if (CertificateTextRules == null) CertificateTextRules = new List<CertificateTextRule>();
            // Drops null rules, rules with a place of zero or less, and rules with blank text,
            // then sorts them. For example (3–5), (1–3), (1–1) becomes (1–1), (1–3), (3–5). Ranges
            // where FromPlace is greater than ToPlace, and overlapping ranges, are kept as they
            // are.
            CertificateTextRules = CertificateTextRules.Where(x => x != null && x.FromPlace > 0 && x.ToPlace > 0 && !string.IsNullOrWhiteSpace(x.Text))
                .OrderBy(x => x.FromPlace).ThenBy(x => x.ToPlace).ToList();
            if (CertificateBodyWinner == null) CertificateBodyWinner = "";
            if (CertificateBodyStandard == null) CertificateBodyStandard = "";
            if (CertificateBodyParticipation == null) CertificateBodyParticipation = "";
            if (CertificateBodyTeam == null) CertificateBodyTeam = "";
            // Settings below version 9 get the dual stand view switched on whatever value they had
            // saved. From version 9 on, the stored choice is kept unchanged.
            if (SchemaVersion < 9)
            {
                EnableDualStandView = true;
                SchemaVersion = 9;
            }
        }
    }

    /// <summary>
    /// A named group with its own id and creation time. Other records carry an IsDemo flag and a
    /// DemoGroupId string next to their data.
    /// </summary>
    [Serializable]
    public class DemoGroupRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool Active { get; set; }

        public DemoGroupRecord()
        {
            // The "N" format gives 32 hexadecimal digits without hyphens. All the records in this
            // file create their ids this way.
            Id = Guid.NewGuid().ToString("N");
            CreatedAt = DateTime.Now;
            Active = true;
        }
    }

    /// <summary>
    /// A club member with contact data, numbers and bookkeeping fields. BirthDate is stored as free
    /// text and is not parsed here.
    /// </summary>
    [Serializable]
    public class MemberRecord
    {
        public string Id { get; set; }
        public string ExternalId { get; set; }
        /// <summary>The shooter id of M that an .smx import took this member from.</summary>
        public string MExchangeShooterId { get; set; }
        public string UserCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string Club { get; set; }
        public string MemberNumber { get; set; }
        public string FederationNumber { get; set; }
        public string StateFederationNumber { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public bool Active { get; set; }
        public string Note { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        /// <summary>
        /// A new member starts active at revision 1, with SourceSystem "W" and RecordStatus
        /// "aktiv". CreatedAt and ModifiedAt come from two separate DateTime.Now calls, so they can
        /// differ by a tick.
        /// </summary>
        public MemberRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }

        /// <summary>
        /// A null name part concatenates as empty, and Trim removes the spare space. A member with
        /// only a last name gives " Last", which becomes "Last".
        /// </summary>
        [XmlIgnore]
        public string FullName
        {
            get { return (FirstName + " " + LastName).Trim(); }
        }

        /// <summary>
        /// Nullable, so a member can leave this choice unset, which is kept apart from an explicit
        /// true or false.
        /// </summary>
        public bool? ExternalResultsInOverallStatistics { get; set; }
    }


    /// <summary>
    /// Links a member id to a competition id. It also stores its own copies of the competition name
    /// and date and of the federation, organization and member number strings, so these values stay
    /// as written even if the referenced records change.
    /// </summary>
    [Serializable]
    public class StartRegistration
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public string GuestClub { get; set; }
        public string DisciplineCode { get; set; }
        public string Execution { get; set; }
        public string Sight { get; set; }
        public string Team { get; set; }
        public string Note { get; set; }
        public DateTime ImportedAt { get; set; }

        // W 1.90: Nachweis verwendeter Verband/Organisationspfad
        public string FederationSnapshot { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string MemberNumberSnapshot { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        /// <summary>
        /// ImportedAt is set to the creation time, just like CreatedAt and ModifiedAt.
        /// </summary>
        public StartRegistration()
        {
            Id = Guid.NewGuid().ToString("N");
            ImportedAt = DateTime.Now;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }


    /// <summary>
    /// A user-defined or imported discipline. Its shot layout, made up of series count, shots per
    /// series and per-shot maximum, is stored next to its pool and origin keys, and earlier states
    /// are kept in HistoricalRevisions.
    /// </summary>
    [Serializable]
    public class CustomDisciplineRecord
    {
        /// <summary>
        /// Starts as an empty list in the constructor, so code that adds snapshots does not need a
        /// null check on a freshly created record.
        /// </summary>
        public List<W1101DisciplineRevisionSnapshot> HistoricalRevisions { get; set; }
        public string Id { get; set; }
        // W 1.10: Der technische Disziplinschlüssel besteht aus Besitzer, Herkunft und Quellkennung.
        // Der alte Name DisciplineId bleibt als Kompatibilitätsfeld erhalten.
        public string DisciplineId { get; set; }
        public string OwnerCustomerId { get; set; }
        public string OriginCustomerId { get; set; }
        public string OriginDisciplineId { get; set; }
        public List<string> ContributorCustomerIds { get; set; }
        public List<string> AlternativeNames { get; set; }
        public bool Hidden { get; set; }
        public DateTime ImportedAt { get; set; }
        public string PoolRevision { get; set; }
        public string SemanticHash { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string WeaponType { get; set; }
        public string Caliber { get; set; }
        public string Distance { get; set; }
        /// <summary>
        /// The defaults give one series of ten shots with 10 as the per-shot ceiling, while
        /// CompetitionRecord defaults to four series of five.
        /// </summary>
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string TimeText { get; set; }
        public string Position { get; set; }
        public string Target { get; set; }
        public string Note { get; set; }
        public string RuleVersion { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }

        public CustomDisciplineRecord()
        {
            HistoricalRevisions = new List<W1101DisciplineRevisionSnapshot>();
            Id = Guid.NewGuid().ToString("N");
            DisciplineId = "";
            OwnerCustomerId = "";
            OriginCustomerId = "";
            OriginDisciplineId = "";
            ContributorCustomerIds = new List<string>();
            AlternativeNames = new List<string>();
            Hidden = false;
            // Unlike the other timestamps, this starts at DateTime.MinValue rather than the
            // current time, so a record created locally carries no import time that could be
            // mistaken for a real one.
            ImportedAt = DateTime.MinValue;
            PoolRevision = "";
            SemanticHash = "";
            SeriesCount = 1;
            ShotsPerSeries = 10;
            MaxPerShot = 10M;
            SortOrder = 100;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }

        /// <summary>
        /// Builds the text shown for selection. Trim(' ', '–') removes the separator when one side
        /// is empty: an empty Code with a name gives " – name", which becomes "name", and a null
        /// Name gives "Code – ", which becomes "Code". Hidden records get a bracketed marker from
        /// W6400Text.T("HiddenMarker") in front.
        /// </summary>
        public string SelectionText
        {
            get
            {
                string prefix = Hidden ? "[" + W6400Text.T("HiddenMarker") + "] " : "";
                return prefix + (Code + " – " + Name).Trim(' ', '–');
            }
        }
    }

    /// <summary>
    /// An organization entry. The type and federation are free-text strings, ParentId holds another
    /// id as a string, and Aliases starts as an empty list.
    /// </summary>
    [Serializable]
    public class OrganizationRecord
    {
        public string Id { get; set; }
        public string OrganizationCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        // Verein, Landesverband, Bundesverband, Dachverband, weitere Organisation
        public string OrganizationType { get; set; }
        // Freies fachliches Verbandskürzel, z. B. DSL, KSL, BSL, ISSF oder eine Sonderorganisation
        public string Federation { get; set; }
        public string ParentId { get; set; }
        public string Region { get; set; }
        public List<string> Aliases { get; set; }
        public bool Active { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        public OrganizationRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Aliases = new List<string>();
            Active = true;
            SortOrder = 100;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }

        /// <summary>
        /// With a ShortName the result is "Short – Name", even when Name is null, which gives
        /// "Short – ". Without a ShortName it falls back to Name, or "" when that is null.
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrWhiteSpace(ShortName)) return ShortName + " – " + Name;
            return Name ?? "";
        }
    }

    /// <summary>
    /// Ties a member id to a federation and organization with its own member number. StartDate and
    /// EndDate are plain strings, and IsPrimary and Active are independent flags.
    /// </summary>
    [Serializable]
    public class MembershipRecord
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        // Freies fachliches Verbandskürzel wie DSU, BSU, KSU, DSL, BSL, KSL, ISSF oder sonstige Organisation
        public string Federation { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string MemberNumber { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public bool IsPrimary { get; set; }
        public bool Active { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        public MembershipRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
            SortOrder = 100;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }

    /// <summary>
    /// Counts of new, updated and skipped records for one import run, with free-text details.
    /// Unlike the data records it has no revision or status fields.
    /// </summary>
    [Serializable]
    public class ImportLogRecord
    {
        public string Id { get; set; }
        public DateTime ImportedAt { get; set; }
        public string SourceSystem { get; set; }
        public string SourceFile { get; set; }
        public string ImportType { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int SkippedRecords { get; set; }
        public string Details { get; set; }

        public ImportLogRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            ImportedAt = DateTime.Now;
            SourceSystem = "W";
        }
    }





    /// <summary>
    /// One numbered series of single shot values from a mobile session.
    /// </summary>
    [Serializable]
    public class MobileShotSeries
    {
        public int Number { get; set; }
        public List<decimal> Values { get; set; }

        public MobileShotSeries()
        {
            Values = new List<decimal>();
        }

        /// <summary>
        /// Not serialized: it is recomputed from Values on every read. Example: 9.5, 10.1 and 8 add
        /// up to 27.6, and a null list gives 0.
        /// </summary>
        [XmlIgnore]
        public decimal Total
        {
            get
            {
                if (Values == null) return 0M;
                return Values.Sum();
            }
        }
    }

    /// <summary>
    /// A training or competition session received from M, including origin ids, checksums and
    /// revision numbers. Total, MaxScore, Percent, AveragePerShot, BestSeries and WorstSeries are
    /// stored values, and nothing in this class recomputes them from ShotSeries.
    /// </summary>
    [Serializable]
    public class MobileSessionRecord
    {
        public string ExchangeExtension { get; set; }
        public string ExchangeShooterId { get; set; }
        // W 4.17 Revision 3178: Herkunft/Revision der Schützenaccount-Übertragung.
        public string OriginSystem { get; set; }
        public string OriginRecordId { get; set; }
        public string OriginShooterId { get; set; }
        public string SessionSnapshotJson { get; set; }
        public string ContentChecksum { get; set; }
        public string ImportedContentChecksum { get; set; }
        public int ImportedRevision { get; set; }
        public int BaseRevision { get; set; }
        public string BaseChecksum { get; set; }
        public string SmxExportId { get; set; }
        public string SmxPackageChecksum { get; set; }
        public string ExternalCompetitionId { get; set; }
        public string EventName { get; set; }
        public string EventOrganizer { get; set; }
        public string EventLocation { get; set; }
        public string Placement { get; set; }
        public string ParticipantCount { get; set; }
        public string InputMode { get; set; }
        public string ScoreUnit { get; set; }
        public string ScoreDirection { get; set; }
        public bool DerivedMetricsAvailable { get; set; }
        public int DisciplineRevision { get; set; }
        public string LocalDisciplineKey { get; set; }
        public string ConfirmedRuleChecksum { get; set; }
        /// <summary>
        /// Stored as a string rather than a DateTime, so any format or parsing is left to the code
        /// that writes and reads it.
        /// </summary>
        public string WithdrawnAt { get; set; }
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string SenderName { get; set; }
        public string UserCode { get; set; }

        public string Type { get; set; }
        public string ChampionshipLevel { get; set; }
        public string Date { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        public string DisciplineId { get; set; }
        public string DisciplineCode { get; set; }
        public string DisciplineName { get; set; }
        public string Federation { get; set; }
        public string WeaponType { get; set; }
        public string RuleVersion { get; set; }

        // W 1.91: M-Snapshot enthält Herkunftssystem, Verband, Organisation und Mitgliedsnummer.
        public string MembershipId { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string MemberNumberSnapshot { get; set; }
        public int ShotCount { get; set; }
        public decimal Total { get; set; }

        public decimal MaxScore { get; set; }
        public decimal Percent { get; set; }
        public decimal AveragePerShot { get; set; }
        public decimal BestSeries { get; set; }
        public decimal WorstSeries { get; set; }

        public List<MobileShotSeries> ShotSeries { get; set; }

        public string Distance { get; set; }
        public string Position { get; set; }
        public string Caliber { get; set; }
        public string TimeRule { get; set; }

        public string Note { get; set; }
        public string ReleaseLevel { get; set; }
        public string SourceFile { get; set; }
        public DateTime ImportedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }

        /// <summary>
        /// SourceSystem defaults to "M" here instead of "W" as in the other records, and
        /// ReleaseLevel starts at "summary".
        /// </summary>
        public MobileSessionRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            ShotSeries = new List<MobileShotSeries>();
            ImportedAt = DateTime.Now;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "M";
            RecordStatus = "aktiv";
            ReleaseLevel = "summary";
        }
    }

    /// <summary>
    /// A club directory entry with address, contacts, dispatch preference, organization code and an
    /// optional embedded logo.
    /// </summary>
    [Serializable]
    public class ClubDirectoryRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        // Bundesland/Verbandsgebiet als fachlicher Ablageordner im lokalen Vereinspool
        public string State { get; set; }
        public string Federation { get; set; }
        public string StateFederation { get; set; }
        public string District { get; set; }
        public string Website { get; set; }
        // W 1.81: Postanschrift ohne PLZ/Ort; ersetzt still die frühere Straße/Haus-Nummer
        public string StreetAddress { get; set; }
        public string Email { get; set; }
        public string ContactName { get; set; }
        public string ContactRole { get; set; }
        public string ContactEmail { get; set; }
        public string Phone { get; set; }
        // Zusätzliche Ansprechpartner und Kontaktangaben als lokale Mehrfachangaben
        public string AdditionalContactsText { get; set; }
        public string PreferredDispatch { get; set; }
        public DateTime LastContactCheck { get; set; }

        // W 1.69: K-2-Organisations-ID und aktuelle Zuordnung aus data/-Dateien.
        public string OrganizationCode { get; set; }
        public string AliasesText { get; set; }
        public string DataSource { get; set; }
        public string DataStatus { get; set; }

        // W 1.67: Lokale Sammlung heruntergeladener Vereinslogos.
        // Das Logo ist ein optionaler Klub-Stammdateninhalt, keine Rechtegarantie.
        public string LogoFileName { get; set; }
        public string LogoMimeType { get; set; }
        /// <summary>
        /// The logo bytes are held as Base64 text next to their MIME type, so the image travels
        /// inside the serialized record with no separate file.
        /// </summary>
        public string LogoDataBase64 { get; set; }
        public string LogoSourceNote { get; set; }
        public bool LogoUsageConfirmed { get; set; }

        public bool Active { get; set; }
        public bool UserDefined { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        /// <summary>
        /// New entries count as user-defined, with DataStatus "lokal" and "E-Mail-Programm" as the
        /// preferred dispatch.
        /// </summary>
        public ClubDirectoryRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
            UserDefined = true;
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
            DataStatus = "lokal";
            PreferredDispatch = "E-Mail-Programm";
        }

        /// <summary>
        /// Joins the non-blank parts of postal code and city with a space and appends them after "
        /// – ". Example: code "12345" and no city gives "Name – 12345". With neither part it
        /// returns Name, or "" when Name is null. A null Name with a location gives " – location".
        /// </summary>
        [XmlIgnore]
        public string DisplayName
        {
            get
            {
                string ort = String.Join(" ", new string[] { PostalCode ?? "", City ?? "" }.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray());
                return String.IsNullOrWhiteSpace(ort) ? (Name ?? "") : Name + " – " + ort;
            }
        }
    }

    /// <summary>
    /// Holds the parsed content of a registration import. Each member row and start row is a
    /// string-to-string dictionary, and both lists start empty rather than null.
    /// </summary>
    public class RegistrationImportFile
    {
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public string HostClub { get; set; }
        public string GuestClub { get; set; }
        public List<Dictionary<string, string>> MemberRows { get; set; }
        public List<Dictionary<string, string>> StartRows { get; set; }

        public RegistrationImportFile()
        {
            MemberRows = new List<Dictionary<string, string>>();
            StartRows = new List<Dictionary<string, string>>();
        }
    }

    /// <summary>
    /// A competition with its venue, clubs, discipline profile and participant results. GuestClub
    /// keeps a single club next to the GuestClubs list, as the comment above describes.
    /// </summary>
    [Serializable]
    public class CompetitionRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The constructor sets Date to DateTime.Today, which is midnight, whereas CreatedAt and
        /// ModifiedAt use DateTime.Now.
        /// </summary>
        public DateTime Date { get; set; }

        // Eigenes Vereinsheim, fremdes Vereinsheim oder Schießstätte
        public string VenueMode { get; set; }

        // Beide Vereine für die nachträgliche Bearbeitung vollständig im Datensatz halten.
        // Der Ergebnis-Export nutzt für die Kompatibilität weiterhin den jeweils letzten aktiven Gastverein.
        public string HostClub { get; set; }
        public string GuestClub { get; set; }
        public List<string> GuestClubs { get; set; }
        public string Location { get; set; }
        public string Director { get; set; }
        public string Federation { get; set; }
        public string EventType { get; set; }

        // DSU-Migrationsprofil v1.8:
        // Wettkampfart, Waffenart, Standardprogramm, Ergebnisblatt
        public string ChampionshipLevel { get; set; }
        public string WeaponType { get; set; }
        public string DisciplineCode { get; set; }
        public string DisciplineName { get; set; }
        public string Distance { get; set; }
        public string ProfileSummary { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        /// <summary>
        /// A stored value that is not derived from SeriesCount, ShotsPerSeries and MaxPerShot in
        /// this class.
        /// </summary>
        public decimal OfficialMaximumResultSnapshot { get; set; }
        public string Status { get; set; }
        public string HostOrganizationId { get; set; }
        public string FederationOrganizationId { get; set; }
        public string RuleVersion { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public List<ParticipantResult> Participants { get; set; }

        public CompetitionRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Date = DateTime.Today;
            VenueMode = "Vereinsheim";
            Federation = "DSU";
            EventType = "Wettkampf";
            WeaponType = "Kurzwaffe";
            SeriesCount = 4;
            ShotsPerSeries = 5;
            MaxPerShot = 10M;
            Status = "Entwurf";
            GuestClubs = new List<string>();
            Participants = new List<ParticipantResult>();
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }

        /// <summary>
        /// In the custom format the dots are literal, so the date always reads day.month.year. A
        /// blank name and a blank status give "… – Unbenannter Wettkampf [Entwurf]".
        /// </summary>
        public override string ToString()
        {
            string status = string.IsNullOrWhiteSpace(Status) ? "Entwurf" : Status;
            return string.Format("{0:dd.MM.yyyy} – {1} [{2}]",
                Date,
                string.IsNullOrWhiteSpace(Name) ? "Unbenannter Wettkampf" : Name,
                status);
        }
    }

    /// <summary>
    /// One shooter's entry in a competition. It holds a value per series, an optional manual total
    /// correction, tie-break data and copies of the member and organization values.
    /// </summary>
    [Serializable]
    public class ParticipantResult
    {
        public string Id { get; set; }
        public string StartNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Club { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string ValueClass { get; set; }
        public string Execution { get; set; }
        public string Sight { get; set; }
        public string Team { get; set; }
        /// <summary>
        /// One decimal per series. CalculatedTotal is their sum, so the order of values does not
        /// affect it.
        /// </summary>
        public List<decimal> SeriesValues { get; set; }

        // Kontrollierte Korrektur der Endsumme bei unvollständiger schriftlicher Eingabe
        public bool HasTotalCorrection { get; set; }
        public decimal CorrectedTotal { get; set; }
        public decimal CalculatedTotalAtCorrection { get; set; }
        public string TotalCorrectionReason { get; set; }
        public DateTime TotalCorrectedAt { get; set; }

        // Stich- oder Abstechdistanz in Millimetern.
        // Kleinere Werte sind besser. Wird nur benötigt, wenn echter Ringstich oder Abstich vorliegt.
        public decimal TieDistanceMm { get; set; }
        /// <summary>
        /// Lets an entered tie distance of 0 be told apart from a distance that was never entered,
        /// since TieDistanceMm is 0 in both cases.
        /// </summary>
        public bool TieDistanceEntered { get; set; }

        // Sportlich belastbare manuelle Entscheidung im Stechen/Abstechen.
        // 0 = nicht gesetzt, 1 = höhere manuelle Priorität, spätere Werte folgen der Klickreihenfolge.
        public int ManualPriority { get; set; }
        public string Note { get; set; }

        // W 1.90: Historischer Mitglieds-/Verbandsbezug für konsistente Websiteberichte
        public string MemberId { get; set; }
        public string FederationSnapshot { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string MemberNumberSnapshot { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }

        /// <summary>
        /// Sums SeriesValues and gives 0 when the list is null. It ignores any correction.
        /// </summary>
        [XmlIgnore]
        public decimal CalculatedTotal
        {
            get
            {
                if (SeriesValues == null) return 0M;
                return SeriesValues.Sum();
            }
        }

        /// <summary>
        /// When HasTotalCorrection is set, CorrectedTotal replaces the series sum completely.
        /// Series of 90 and 85 with a corrected total of 180 give 180, not 175.
        /// </summary>
        [XmlIgnore]
        public decimal Total
        {
            get
            {
                return HasTotalCorrection ? CorrectedTotal : CalculatedTotal;
            }
        }

        /// <summary>
        /// The "0.##" format drops trailing zeros and rounds to two places, so 95.50 shows as 95.5
        /// and 95.456 as 95.46. The decimal separator follows the current culture, and corrected
        /// totals get " (korr.)" appended.
        /// </summary>
        [XmlIgnore]
        public string TotalDisplay
        {
            get
            {
                return Total.ToString("0.##") + (HasTotalCorrection ? " (korr.)" : "");
            }
        }

        [XmlIgnore]
        public string FullName
        {
            get { return (FirstName + " " + LastName).Trim(); }
        }

        /// <summary>
        /// TotalCorrectionReason starts as "" instead of null. TotalCorrectedAt stays at
        /// DateTime.MinValue until a correction sets it.
        /// </summary>
        public ParticipantResult()
        {
            Id = Guid.NewGuid().ToString("N");
            SeriesValues = new List<decimal>();
            TotalCorrectionReason = "";
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
            Revision = 1;
            SourceSystem = "W";
            RecordStatus = "aktiv";
        }
    }

    /// <summary>
    /// Text-only data for one certificate. Every field is an already formatted string, and the
    /// class has no id or serialization attribute.
    /// </summary>
    public class CertificatePrintItem
    {
        public string Recipient { get; set; }
        public string Club { get; set; }
        public string ClubLocation { get; set; }
        public string ParticipantClub { get; set; }
        public string Competition { get; set; }
        public string Discipline { get; set; }
        public string ValueClass { get; set; }
        public string Result { get; set; }
        public string Place { get; set; }
        public string Location { get; set; }
        public string DateText { get; set; }
        public string BodyText { get; set; }
    }

}
