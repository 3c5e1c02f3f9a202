/*
 * Holds the application's data in one serializable object: twelve typed lists, the stand settings
 * and a trainer name. The constructor starts every list empty and fills the settings with
 * defaults, so a new instance can be used before anything is loaded.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace SchiesssportManagerW {
    [Serializable]
    public class AppData {
        public List<CompetitionRecord> Competitions { get; set; }
        /// <summary>
        /// Clubs are plain names, unlike the other collections, which hold record objects.
        /// </summary>
        public List<string> Clubs { get; set; }
        public List<MemberRecord> Members { get; set; }
        public List<StartRegistration> StartRegistrations { get; set; }
        public List<CustomDisciplineRecord> CustomDisciplines { get; set; }
        public List<OrganizationRecord> Organizations { get; set; }
        public List<MembershipRecord> Memberships { get; set; }
        public List<ImportLogRecord> ImportLogs { get; set; }
        public List<MobileSessionRecord> MobileSessions { get; set; }
        public List<ClubDirectoryRecord> ClubDirectory { get; set; }
        public List<InvitationCampaignRecord> InvitationCampaigns { get; set; }
        public List<DemoGroupRecord> DemoGroups { get; set; }
        /// <summary>
        /// Unlike the lists, the settings start from StandSettings.CreateDefaults() rather than an
        /// empty object.
        /// </summary>
        public StandSettings Settings { get; set; }
        /// <summary>
        /// The constructor leaves this null, so readers must handle a missing trainer name.
        /// </summary>
        public string TrainerName { get; set; }
        /// <summary>
        /// Initialises all twelve lists to new empty lists and the settings to their defaults.
        /// </summary>
        public AppData() { Competitions = new List<CompetitionRecord>(); Clubs = new List<string>(); Members = new List<MemberRecord>(); StartRegistrations = new List<StartRegistration>(); CustomDisciplines = new List<CustomDisciplineRecord>(); Organizations = new List<OrganizationRecord>(); Memberships = new List<MembershipRecord>(); ImportLogs = new List<ImportLogRecord>(); MobileSessions = new List<MobileSessionRecord>(); ClubDirectory = new List<ClubDirectoryRecord>(); InvitationCampaigns = new List<InvitationCampaignRecord>(); DemoGroups = new List<DemoGroupRecord>(); Settings = StandSettings.CreateDefaults(); }
    }
}
