/*
 * Wraps one invitation campaign so that a combo box shows it through ToString, joining competition
 * name, date, creation time and club count with en dashes.
 */
namespace SchiesssportManagerW
{
    /// <summary>
    /// Combo box item for one invitation run in the 8.5/8.6 overview.
    /// </summary>
    internal sealed class W2007CampaignChoice
    {
        internal InvitationCampaignRecord Campaign { get; private set; }

        internal W2007CampaignChoice(InvitationCampaignRecord campaign)
        {
            Campaign = campaign;
        }

        public override string ToString()
        {
            // A null campaign shows as an empty entry.
            if (Campaign == null) return "";
            // Labels are translated through W2007Text.T; the dots in the date formats are literal,
            // so they stay the same in every culture.
            return Campaign.CompetitionName + " – " + Campaign.CompetitionDate.ToString("dd.MM.yyyy") + " – " +
                W2007Text.T("Erstellt") + " " + Campaign.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " – " +
                Campaign.Recipients.Count + " " + W2007Text.T("Vereine");
        }
    }
}
