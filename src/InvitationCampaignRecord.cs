/*
 * Holds one invitation campaign as a serializable record; a new instance gets a fresh Id, the
 * e-mail output mode, an empty recipient list, equal creation and modification times and revision
 * 1.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One run of the 8.0 invitation wizard: the competition details printed into every
    /// invitation, the texts, the output mode and one recipient per invited club. Stored in
    /// AppData.InvitationCampaigns and serialized by XmlSerializer.
    /// </summary>
    [Serializable]
    public class InvitationCampaignRecord
    {
        public string Id { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public string EventType { get; set; }
        /// <summary>
        /// The constructor does not set this or Deadline, so both stay DateTime.MinValue until
        /// assigned.
        /// </summary>
        public DateTime CompetitionDate { get; set; }
        public string StartTime { get; set; }
        public DateTime Deadline { get; set; }
        public string HostClub { get; set; }
        public string Venue { get; set; }
        public string VenueAddress { get; set; }
        public string DisciplinesText { get; set; }
        public string EntryFee { get; set; }
        public string PaymentDetails { get; set; }
        public string ContactName { get; set; }
        public string ReplyToEmail { get; set; }
        public string AdditionalNotes { get; set; }
        public string Subject { get; set; }
        public string InvitationText { get; set; }
        public string MailBody { get; set; }
        /// <summary>
        /// "E-Mail-Programm" or "PDF".
        /// </summary>
        public string OutputMode { get; set; }
        public bool CreateWsxPackages { get; set; }
        public string OutputFolder { get; set; }
        public string InternalReportPath { get; set; }
        public List<InvitationRecipientRecord> Recipients { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public InvitationCampaignRecord()
        {
            // Format "N" gives 32 hex digits without hyphens, so each new record gets a distinct
            // compact Id.
            Id = Guid.NewGuid().ToString("N");
            OutputMode = "E-Mail-Programm";
            // Starts as an empty list, not null, so recipients can be added at once.
            Recipients = new List<InvitationRecipientRecord>();
            CreatedAt = DateTime.Now;
            // Copies CreatedAt instead of reading the clock again, so both times are equal on a
            // new record.
            ModifiedAt = CreatedAt;
            Revision = 1;
        }
    }
}
