using System;

namespace SchiesssportManagerW
{
    /// <summary>
    /// A text template for invitations: subject, invitation text and mail body with the braced
    /// placeholders. Built-in templates are translated on display; custom ones are kept as typed.
    /// </summary>
    [Serializable]
    public class W2007InvitationTemplateRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool BuiltIn { get; set; }
        public string Subject { get; set; }
        public string InvitationText { get; set; }
        public string MailBody { get; set; }

        public W2007InvitationTemplateRecord()
        {
            Id = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The template combo box shows the name.
        /// </summary>
        public override string ToString()
        {
            return Name ?? "";
        }
    }
}
