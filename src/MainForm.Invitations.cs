/*
 * Builds the 8.0 menu hub, whose entries each open another dialog, after checking the stored
 * communication settings. If the area is switched off, the user gets a message and nothing opens.
 */
using System;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The 8.0 hub. The switch "Bereich 8.0 aktiv" from 9.7 is checked on opening; the 9.7
        /// settings stay reachable under 9.0 Verwaltung.
        /// </summary>
        internal void ShowW2007InvitationCenter()
        {
            // The settings are loaded again from the data directory each time this runs, so a
            // changed switch takes effect the next time the hub is opened.
            if (!W2007CommunicationStorage.Load(dataDirectory).Enabled)
            {
                W500Localization.ShowMessage("Der Bereich 8.0 ist intern deaktiviert. Unter 9.7 E-Mail- und Ausgabeeinstellungen kann er wieder aktiviert werden.", "Funktionsbereich deaktiviert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The number prefixes are joined outside the translation call, so only the captions
            // are translated. Entries 8.5 and 8.6 open the same overview and differ only in the
            // flag they pass.
            ShowW1805Hub("8.0 " + W2007Text.T("Einladungen und Vereinskommunikation"), new[]
            {
                Tuple.Create<string, EventHandler>("8.1 " + W2007Text.T("Neue Einladung erstellen"), (a,b)=>ShowW2007InvitationWizard()),
                Tuple.Create<string, EventHandler>("8.5 " + W2007Text.T("Versandstatus und Rückmeldungen"), (a,b)=>ShowW2007CampaignOverview(false)),
                Tuple.Create<string, EventHandler>("8.6 " + W2007Text.T("Erinnerungen und Fristen"), (a,b)=>ShowW2007CampaignOverview(true)),
                Tuple.Create<string, EventHandler>("2.2 " + W2007Text.T("W-zu-W-/Excel-Starterlistenaustausch"), (a,b)=>ShowW1800StarterExchange()),
                Tuple.Create<string, EventHandler>("9.1 " + W2007Text.T("Vereinsverzeichnis und Kontaktdaten"), (a,b)=>ShowClubDirectory()),
                Tuple.Create<string, EventHandler>("9.7 " + W2007Text.T("E-Mail- und Ausgabeeinstellungen"), (a,b)=>ShowW2007CommunicationSettings())
            });
        }
    }
}
