/*
 * Creates and removes an artificial demo data set inside AppData: four clubs with six shooters
 * each, their memberships and club directory entries, and one shared K2 competition that holds all
 * 24 results with matching start registrations. Every created record is tagged with IsDemo,
 * DemoGroupId = GroupId and SourceSystem "W-DEMO". IsGroupDemo recognizes records by that tag, and
 * Exists, NeedsSharedCompetitionMigration and Remove all rely on it to find them again.
 * CreateOrReplace first calls Remove, so running it again replaces the set instead of duplicating
 * it. The results are fixed: BuildSeries derives each shooter's four series from a rank table, so
 * every run produces the same ranking.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace SchiesssportManagerW
{
    internal static class W1713DemoData
    {
        /// <summary>
        /// Records are matched to this id ignoring case. A record with another group id is still
        /// found if its SourceSystem is DemoSource.
        /// </summary>
        public const string GroupId = "W-DEMO-K2-4X6-V1";
        public const string GroupName = "W-Demodaten K2 – gemeinsamer Vereinsvergleich mit vier Vereinen und je sechs Schützen";
        /// <summary>
        /// Matching this SourceSystem alone makes a record count as demo, even without IsDemo.
        /// Mobile sessions and import logs are removed by this test only.
        /// </summary>
        private const string DemoSource = "W-DEMO";

        /// <summary>
        /// The index c gives the club code "DEMO-K2-0&lt;c+1&gt;". Index 0 becomes the competition
        /// host and indexes 1 to 3 the guests. Remove also uses these names to clean the plain
        /// Clubs list.
        /// </summary>
        private static readonly string[] DemoClubNames =
        {
            "DEMO – SV Morgenstern",
            "DEMO – Schützengilde Eichenhain",
            "DEMO – Sportschützen Falkenhorst",
            "DEMO – Schützenfreunde Silberwald"
        };

        /// <summary>
        /// Holds one row per club, in the same order as DemoClubNames. Each entry is "First|Last"
        /// and is split at '|'. The creation loop reads exactly six entries per row, and
        /// RankByClubAndShooter has six columns to match.
        /// </summary>
        private static readonly string[][] DemoShooterNames =
        {
            new[] { "Aurelia|Sonnenlauf", "Benno|Falkenwind", "Celine|Mondtal", "Dario|Eichenquell", "Elara|Sternhain", "Fabian|Silberbach" },
            new[] { "Greta|Morgenfels", "Hanno|Waldstern", "Ilva|Rosenquell", "Jaron|Lichtberg", "Kira|Tannenwind", "Lio|Nebelhain" },
            new[] { "Mira|Falkenrot", "Niko|Sonnenfels", "Ophelia|Wiesenstern", "Peer|Eichenwind", "Runa|Silberquell", "Silas|Morgenhain" },
            new[] { "Talia|Wolkenbach", "Urian|Lindenstern", "Vera|Falkenquell", "Wido|Sonnenhain", "Xenia|Abendrot", "Yaro|Bergwind" }
        };

        /// <summary>
        /// Each value from 1 to 24 occurs exactly once; rows are clubs and columns are shooters.
        /// BuildSeries computes total = 197 - rank, so rank 1 scores 196 and rank 24 scores 173.
        /// </summary>
        private static readonly int[,] RankByClubAndShooter =
        {
            {  1,  8, 12, 17, 21, 24 },
            {  2,  6, 11, 15, 20, 23 },
            {  3,  7, 10, 14, 18, 22 },
            {  4,  5,  9, 13, 16, 19 }
        };

        /// <summary>
        /// Carries each created member and club from the creation loop to the competition loop,
        /// together with the indexes BuildSeries needs.
        /// </summary>
        private sealed class DemoSeed
        {
            public MemberRecord Member { get; set; }
            public OrganizationRecord Club { get; set; }
            public int ClubIndex { get; set; }
            public int ShooterIndex { get; set; }
        }

        /// <summary>
        /// Returns true if a demo group record with GroupId exists, or any competition passes
        /// IsGroupDemo. Null data gives false, and null entries in Competitions never match.
        /// </summary>
        public static bool Exists(AppData data)
        {
            if (data == null)
            {
                return false;
            }

            bool groupExists = data.DemoGroups != null && data.DemoGroups.Any(x => x != null && string.Equals(x.Id, GroupId, StringComparison.OrdinalIgnoreCase));
            bool competitionExists = data.Competitions != null && data.Competitions.Any(x => IsGroupDemo(x != null && x.IsDemo, x == null ? null : x.DemoGroupId, x == null ? null : x.SourceSystem));

            return groupExists || competitionExists;
        }

        /// <summary>
        /// Returns true when demo data exists but does not have the single shared layout: exactly
        /// one demo competition with 24 participants from 4 distinct clubs. Example: four demo
        /// competitions give a Count of 4, so the result is true. A demo group with no competition
        /// gives a Count of 0, which is also true.
        /// </summary>
        public static bool NeedsSharedCompetitionMigration(AppData data)
        {
            if (!Exists(data) || data == null || data.Competitions == null)
            {
                return false;
            }

            var demoCompetitions = data.Competitions.Where(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem)).ToList();
            if (demoCompetitions.Count != 1)
            {
                return true;
            }

            var competition = demoCompetitions[0];
            if (competition.Participants == null || competition.Participants.Count != 24)
            {
                return true;
            }

            // Null participants are skipped. A missing club name counts as "", which makes it a
            // club of its own. Names are compared with the current culture, ignoring case.
            var clubs = competition.Participants
                .Where(x => x != null)
                .Select(x => x.Club ?? "")
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Count();

            return clubs != 4;
        }

        /// <summary>
        /// Throws ArgumentNullException for null data. Returns how many clubs, members and starts
        /// were created, with Competitions set to 1.
        /// </summary>
        public static W1713DemoDataResult CreateOrReplace(AppData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The lists must exist before Remove clears any earlier demo set. Remove's own counts
            // are not kept.
            EnsureLists(data);
            Remove(data);

            if (data.Settings == null)
            {
                data.Settings = StandSettings.CreateDefaults();
            }
            // This flag is set to true here and also in Remove, so it is true after either call.
            data.Settings.K2DemoDataProvisioned = true;

            // Runs before the "DSU" lookup. If no such organization is found, each club's ParentId
            // becomes "".
            W3DataTools.EnsureW3Data(data);

            // One shared timestamp gives every record in the set identical CreatedAt and
            // ModifiedAt values.
            var now = DateTime.Now;
            var result = new W1713DemoDataResult();
            var federation = W3DataTools.FindByShortName(data, "DSU");
            var clubs = new List<OrganizationRecord>();
            var seeds = new List<DemoSeed>();

            data.DemoGroups.Add(new DemoGroupRecord
            {
                Id = GroupId,
                Name = GroupName,
                Description = "Ausschließlich künstliche Testdaten. Ein gemeinsamer K2-Wettkampf enthält alle 24 Schützen aus vier Vereinen. Jeder Datensatz ist technisch als Demo markiert und separat löschbar.",
                Version = "2",
                CreatedAt = now,
                Active = true
            });

            for (int c = 0; c < DemoClubNames.Length; c++)
            {
                string clubName = DemoClubNames[c];
                // For example, c = 0 gives "DEMO-K2-01" and short name "DEMO 01".
                string code = "DEMO-K2-" + (c + 1).ToString("00");
                var club = new OrganizationRecord
                {
                    OrganizationCode = code,
                    Name = clubName,
                    ShortName = "DEMO " + (c + 1).ToString("00"),
                    OrganizationType = "Verein / lokale Organisation",
                    Federation = "DSU",
                    ParentId = federation == null ? "" : federation.Id,
                    Region = "Fantasieland",
                    SortOrder = 9000 + c,
                    Active = true,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                };
                data.Organizations.Add(club);
                clubs.Add(club);

                // Clubs is a plain list of names. A name already present, compared ignoring case,
                // is not added again.
                if (!data.Clubs.Any(x => string.Equals(x, clubName, StringComparison.CurrentCultureIgnoreCase)))
                {
                    data.Clubs.Add(clubName);
                }

                data.ClubDirectory.Add(new ClubDirectoryRecord
                {
                    Name = clubName,
                    ShortName = club.ShortName,
                    PostalCode = "0000" + (c + 1).ToString(),
                    City = "Demostadt " + (c + 1).ToString(),
                    State = "Fantasieland",
                    Federation = "DSU",
                    OrganizationCode = code,
                    DataSource = DemoSource,
                    DataStatus = "Demo",
                    Active = true,
                    UserDefined = false,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                });
                result.Clubs++;

                for (int s = 0; s < 6; s++)
                {
                    string[] parts = DemoShooterNames[c][s].Split('|');
                    var member = new MemberRecord
                    {
                        FirstName = parts[0],
                        LastName = parts[1],
                        BirthDate = (1972 + (c * 4) + s).ToString("0000") + "-" + ((s % 9) + 1).ToString("00") + "-" + (((s * 3) % 24) + 1).ToString("00"),
                        Gender = (s % 2 == 0) ? "weiblich" : "männlich",
                        Club = clubName,
                        MemberNumber = "D" + (c + 1).ToString("00") + (s + 1).ToString("00"),
                        FederationNumber = "DEMO-DSU",
                        UserCode = "DEMO-" + (c + 1).ToString("00") + "-" + (s + 1).ToString("00"),
                        Active = true,
                        Note = "DEMO – künstlicher Schützendatensatz",
                        SourceSystem = DemoSource,
                        RecordStatus = "demo",
                        IsDemo = true,
                        DemoGroupId = GroupId,
                        CreatedAt = now,
                        ModifiedAt = now,
                        Revision = 1
                    };
                    data.Members.Add(member);

                    data.Memberships.Add(new MembershipRecord
                    {
                        MemberId = member.Id,
                        Federation = "DSU",
                        OrganizationId = club.Id,
                        OrganizationName = clubName,
                        MemberNumber = member.MemberNumber,
                        StartDate = DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd"),
                        IsPrimary = true,
                        Active = true,
                        SortOrder = s + 1,
                        SourceSystem = DemoSource,
                        RecordStatus = "demo",
                        IsDemo = true,
                        DemoGroupId = GroupId,
                        CreatedAt = now,
                        ModifiedAt = now,
                        Revision = 1
                    });

                    // Seeds are collected club by club, so the start numbers run 001–006 for the
                    // first club, 007–012 for the second, and so on.
                    seeds.Add(new DemoSeed { Member = member, Club = club, ClubIndex = c, ShooterIndex = s });
                    result.Members++;
                }
            }

            // The first club hosts. GuestClub holds the second club, and GuestClubs holds the
            // other three. Four series of five shots at a maximum of 10 allow 200 points, so all
            // demo totals from 173 to 196 fit.
            var competition = new CompetitionRecord
            {
                Name = "DEMO K2 – Vereinsvergleich 4 × 6",
                Date = DateTime.Today,
                VenueMode = "Neutraler Austragungsort",
                HostClub = clubs[0].Name,
                GuestClub = clubs[1].Name,
                GuestClubs = clubs.Skip(1).Select(x => x.Name).ToList(),
                Location = "DEMO-Schießstand",
                Director = "Demo-Schießleitung",
                Federation = "DSU",
                EventType = "Wettkampf",
                ChampionshipLevel = "Vereinsvergleich",
                WeaponType = "Kurzwaffe",
                DisciplineCode = "K2",
                DisciplineName = "Zeitserien-Mehrdistanz",
                Distance = "10 m / 15 m",
                ProfileSummary = "DEMO – DSU K2, gemeinsamer Vereinsvergleich, 4 Serien × 5 Schuss",
                SeriesCount = 4,
                ShotsPerSeries = 5,
                MaxPerShot = 10m,
                Status = "Abgeschlossen",
                HostOrganizationId = clubs[0].Id,
                RuleVersion = "DEMO-K2-V2",
                SourceSystem = DemoSource,
                RecordStatus = "demo",
                IsDemo = true,
                DemoGroupId = GroupId,
                CreatedAt = now,
                ModifiedAt = now,
                Revision = 1,
                Participants = new List<ParticipantResult>()
            };

            int start = 1;
            foreach (var seed in seeds)
            {
                var member = seed.Member;
                var club = seed.Club;
                var series = BuildSeries(seed.ClubIndex, seed.ShooterIndex);

                competition.Participants.Add(new ParticipantResult
                {
                    StartNumber = start.ToString("000"),
                    FirstName = member.FirstName,
                    LastName = member.LastName,
                    Club = club.Name,
                    BirthDate = member.BirthDate,
                    Gender = member.Gender,
                    ValueClass = "Offene Wertung",
                    Execution = "K2 DEMO",
                    Sight = "offen",
                    Team = club.ShortName,
                    SeriesValues = series,
                    Note = "DEMO – K2-Ergebnis im gemeinsamen Vereinsvergleich",
                    MemberId = member.Id,
                    FederationSnapshot = "DSU",
                    OrganizationIdSnapshot = club.Id,
                    OrganizationNameSnapshot = club.Name,
                    MemberNumberSnapshot = member.MemberNumber,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                });

                // Each participant also gets a start registration. It refers to competition.Id,
                // which is read before the competition is added to data.Competitions.
                data.StartRegistrations.Add(new StartRegistration
                {
                    MemberId = member.Id,
                    CompetitionId = competition.Id,
                    CompetitionName = competition.Name,
                    CompetitionDate = competition.Date,
                    GuestClub = club.Name,
                    DisciplineCode = "K2",
                    Execution = "K2 DEMO",
                    Sight = "offen",
                    Team = club.ShortName,
                    Note = "DEMO – Startmeldung im gemeinsamen Vereinsvergleich",
                    ImportedAt = now,
                    FederationSnapshot = "DSU",
                    OrganizationIdSnapshot = club.Id,
                    OrganizationNameSnapshot = club.Name,
                    MemberNumberSnapshot = member.MemberNumber,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                });
                result.Starts++;
                start++;
            }

            // The competition is added only after all 24 participants are attached.
            data.Competitions.Add(competition);
            result.Competitions = 1;

            return result;
        }

        /// <summary>
        /// For null data, returns zero counts and changes nothing. Otherwise it counts removed
        /// competitions, starts, members and organizations, and it removes memberships, directory
        /// entries, sessions, logs and the group record without counting them.
        /// </summary>
        public static W1713DemoDataResult Remove(AppData data)
        {
            var result = new W1713DemoDataResult();
            if (data == null)
            {
                return result;
            }

            EnsureLists(data);
            if (data.Settings == null)
            {
                data.Settings = StandSettings.CreateDefaults();
            }
            data.Settings.K2DemoDataProvisioned = true;

            result.Competitions = data.Competitions.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            result.Starts = data.StartRegistrations.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            data.MobileSessions.RemoveAll(x => x != null && string.Equals(x.SourceSystem, DemoSource, StringComparison.OrdinalIgnoreCase));
            data.ImportLogs.RemoveAll(x => x != null && string.Equals(x.SourceSystem, DemoSource, StringComparison.OrdinalIgnoreCase));
            data.Memberships.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            result.Members = data.Members.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            data.ClubDirectory.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            result.Clubs = data.Organizations.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            data.DemoGroups.RemoveAll(x => x != null && string.Equals(x.Id, GroupId, StringComparison.OrdinalIgnoreCase));

            // Runs after the demo records are gone, so the checks see only the remaining data. A
            // demo club name leaves the Clubs list only if no non-demo member, host or guest entry
            // of a competition, or organization uses it.
            foreach (string demoClubName in DemoClubNames)
            {
                bool realMemberExists = data.Members.Any(x => x != null && !x.IsDemo && string.Equals(x.Club, demoClubName, StringComparison.CurrentCultureIgnoreCase));
                bool realCompetitionExists = data.Competitions.Any(x => x != null && !x.IsDemo && (string.Equals(x.HostClub, demoClubName, StringComparison.CurrentCultureIgnoreCase) || string.Equals(x.GuestClub, demoClubName, StringComparison.CurrentCultureIgnoreCase)));
                bool realOrganizationExists = data.Organizations.Any(x => x != null && !x.IsDemo && string.Equals(x.Name, demoClubName, StringComparison.CurrentCultureIgnoreCase));

                if (!realMemberExists && !realCompetitionExists && !realOrganizationExists)
                {
                    data.Clubs.RemoveAll(x => string.Equals(x, demoClubName, StringComparison.CurrentCultureIgnoreCase));
                }
            }

            return result;
        }

        /// <summary>
        /// Splits the total into four near-equal series, and the first remainder series get one
        /// extra point. Example: rank 6 gives total 191, base 47 and remainder 3, so the series are
        /// 48, 48, 48, 47. Rank 1 gives four series of 49. No series exceeds 50.
        /// </summary>
        private static List<decimal> BuildSeries(int clubIndex, int shooterIndex)
        {
            int rank = RankByClubAndShooter[clubIndex, shooterIndex];
            int total = 197 - rank;

            int baseValue = total / 4;
            int remainder = total % 4;
            var values = new List<decimal>();
            for (int i = 0; i < 4; i++)
            {
                values.Add(baseValue + (i < remainder ? 1m : 0m));
            }
            return values;
        }

        /// <summary>
        /// Matches either the demo flag together with GroupId, or DemoSource as SourceSystem on its
        /// own. Both tests ignore case. A flagged record from another group with another source
        /// does not match.
        /// </summary>
        private static bool IsGroupDemo(bool isDemo, string demoGroupId, string sourceSystem)
        {
            return (isDemo && string.Equals(demoGroupId, GroupId, StringComparison.OrdinalIgnoreCase)) ||
                   string.Equals(sourceSystem, DemoSource, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces only null lists, and data must not be null. Settings are handled separately by
        /// the callers.
        /// </summary>
        private static void EnsureLists(AppData data)
        {
            if (data.Competitions == null) data.Competitions = new List<CompetitionRecord>();
            if (data.Clubs == null) data.Clubs = new List<string>();
            if (data.Members == null) data.Members = new List<MemberRecord>();
            if (data.StartRegistrations == null) data.StartRegistrations = new List<StartRegistration>();
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            if (data.Memberships == null) data.Memberships = new List<MembershipRecord>();
            if (data.ImportLogs == null) data.ImportLogs = new List<ImportLogRecord>();
            if (data.MobileSessions == null) data.MobileSessions = new List<MobileSessionRecord>();
            if (data.ClubDirectory == null) data.ClubDirectory = new List<ClubDirectoryRecord>();
            if (data.DemoGroups == null) data.DemoGroups = new List<DemoGroupRecord>();
        }
    }
}
