using System;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One invited club of a campaign with the files written for it and its dispatch, response
    /// and reminder states. The states stay empty until set; loading the data fills the blanks.
    /// </summary>
    [Serializable]
    public class InvitationRecipientRecord
    {
        public string Id { get; set; }
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string Email { get; set; }
        public string PdfPath { get; set; }
        public string WsxPath { get; set; }
        public string Status { get; set; }
        public string DispatchStatus { get; set; }
        public string ResponseStatus { get; set; }
        public string ReminderStatus { get; set; }
        public bool StatusChangedManually { get; set; }
        public string Error { get; set; }
        public DateTime UpdatedAt { get; set; }

        public InvitationRecipientRecord()
        {
            Id = Guid.NewGuid().ToString("N");
        }
    }
}
