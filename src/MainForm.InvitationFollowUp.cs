/*
 * Handles follow-up work on invitation campaigns: reminders, re-issuing one invitation, archiving
 * campaigns one at a time or by retention age, and marking recipients as answered when starter
 * lists come in. The reminder and resend paths first show a confirmation dialog. They then write
 * PDFs into the campaign's output folder, or into dataDirectory\Einladungen when none is set. Each
 * run either stops at the PDF or opens a mail draft, records status and error text on the
 * recipient records, and bumps the campaign's ModifiedAt and Revision. Archiving clones data
 * before changing anything and moves the output folder under Archivierte-Einladungen through
 * ArchiveOwnedW2007OutputFolder. It then removes the campaign and calls SaveData; on failure it
 * moves folders back with TryRestoreW2007OutputFolder and hands the clone to
 * RecoverFailedDataMutation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a preview of every recipient, then writes one reminder PDF per recipient whatever
        /// the mode. In mail mode it also checks the address and opens a draft with that PDF
        /// attached. Only in-memory records change here; SaveData is not called.
        /// </summary>
        private void SendW2007Reminders(InvitationCampaignRecord campaign, IList<InvitationRecipientRecord> recipients)
        {
            // Null or empty input returns before any dialog is shown, so no files are written.
            if (campaign == null || recipients == null || recipients.Count == 0) return;
            // These texts are only shown, after W2007Text.T; the mode is later read from
            // SelectedIndex, where 1 means PDF only.
            const string modeMail = "Über mein normales E-Mail-Programm";
            const string modePdf = "Nur PDF-Einladungen erstellen";
            using (Form dialog = new Form())
            {
                dialog.Text = W2007Text.T("Erinnerung erstellen/senden");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(720, 330);
                ComboBox mode = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                mode.Items.AddRange(new object[] { W2007Text.T(modeMail), W2007Text.T(modePdf) });
                // Only an OutputMode of exactly "PDF" preselects PDF-only; any other value, null
                // included, preselects the mail option.
                mode.SelectedIndex = campaign.OutputMode == "PDF" ? 1 : 0;
                TextBox preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Tag = "NO_LOCALIZE" };
                // Recipients without an address are listed with a ProgramText marker, so the user
                // can see before running which ones will fail in mail mode.
                preview.Text = W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName + "\r\n" + W2007Text.T("Meldeschluss") + ": " + campaign.Deadline.ToString("dd.MM.yyyy") + "\r\n" + W2007Text.T("Vereine") + ": " + recipients.Count + "\r\n\r\n" + string.Join("\r\n", recipients.Select(x => "- " + x.ClubName + " | " + (string.IsNullOrWhiteSpace(x.Email) ? W500Localization.ProgramText("keine E-Mail") : x.Email)).ToArray());
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button run = MakeButton("Nach dieser Vorschau ausführen", null, true), cancel = MakeButton("Abbrechen", null, false);
                run.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                // With RightToLeft flow the first control added sits rightmost, so cancel ends up
                // on the right and run to its left.
                buttons.Controls.Add(cancel); buttons.Controls.Add(run);
                // WinForms docks later-added controls first, so adding the Fill preview first lets
                // it take only the space left after the top and bottom controls.
                dialog.Controls.Add(preview); dialog.Controls.Add(mode); dialog.Controls.Add(buttons);
                dialog.AcceptButton = run; dialog.CancelButton = cancel;
                // Any result other than OK, including closing the window, ends the method before
                // any file or status changes.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return;

                // An empty OutputFolder falls back to dataDirectory\Einladungen; CreateDirectory
                // does nothing if the folder already exists.
                string output = string.IsNullOrWhiteSpace(campaign.OutputFolder) ? Path.Combine(dataDirectory, "Einladungen") : campaign.OutputFolder;
                Directory.CreateDirectory(output);
                // The host club is matched by name, ignoring case under the current culture, once
                // per run, and reused for every PDF; it is null when no club matches.
                ClubDirectoryRecord club = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase));
                foreach (InvitationRecipientRecord recipient in recipients)
                {
                    string pdfPath = Path.Combine(output, "Erinnerung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(recipient.ClubName) + ".pdf");
                    // A fresh image is taken for each recipient and disposed by the using block
                    // after the write.
                    using (Image image = W31ClubDirectoryTools.ImageFromRecord(club)) W2007PdfWriter.WriteReminder(pdfPath, campaign, recipient, image);
                    // PDF-only mode counts as done without looking at the address.
                    if (mode.SelectedIndex == 1)
                    {
                        recipient.ReminderStatus = "Erinnerung erstellt"; recipient.Error = "";
                    }
                    else if (!W2007IsValidEmail(recipient.Email))
                    {
                        // Missing and malformed addresses get different error texts; the reminder
                        // PDF has already been written by this point.
                        recipient.ReminderStatus = "Erinnerung fehlgeschlagen"; recipient.Error = string.IsNullOrWhiteSpace(recipient.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig.";
                    }
                    else
                    {
                        // Subject and body are fixed texts built here, not the campaign's Subject
                        // and MailBody templates that the resend path uses.
                        bool opened = W1800Mail.OpenDraft(recipient.Email, "Erinnerung – " + campaign.CompetitionName, "Zu unserer Einladung liegt uns noch keine Rückmeldung vor. Bitte beachten Sie den Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy") + ".", new[] { pdfPath });
                        // The status shows whether the draft window opened, not whether a mail was
                        // actually sent.
                        recipient.ReminderStatus = opened ? "Erinnerungsentwurf geöffnet" : "Erinnerung fehlgeschlagen"; recipient.Error = opened ? "" : "E-Mailprogramm konnte nicht geöffnet werden.";
                    }
                    // UpdatedAt is set for every recipient handled, failures included.
                    recipient.UpdatedAt = DateTime.Now;
                }
                // Revision goes up once per run, not once per recipient.
                campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
            }
        }
        /// <summary>
        /// Re-issues one invitation. The existing PDF is reused while its file exists; otherwise a
        /// new one is written and its path stored. Attachments are that PDF plus the WSX file when
        /// present. The outcome goes to DispatchStatus and is copied to Status.
        /// </summary>
        private void ResendW2007Invitation(InvitationCampaignRecord campaign, InvitationRecipientRecord recipient)
        {
            if (campaign == null || recipient == null) return;
            const string modeMail = "Über mein normales E-Mail-Programm", modePdf = "Nur PDF-Einladungen erstellen";
            using (Form dialog = new Form())
            {
                dialog.Text = "Einladung erneut ausgeben"; dialog.StartPosition = FormStartPosition.CenterParent; dialog.ClientSize = new Size(680, 260);
                ComboBox mode = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList }; mode.Items.AddRange(new object[] { W2007Text.T(modeMail), W2007Text.T(modePdf) }); mode.SelectedIndex = campaign.OutputMode == "PDF" ? 1 : 0;
                TextBox info = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Tag = "NO_LOCALIZE" }; info.Text = W500Localization.ProgramText("Verein: ") + recipient.ClubName + W500Localization.ProgramText("\r\nE-Mail: ") + (string.IsNullOrWhiteSpace(recipient.Email) ? W500Localization.ProgramText("nicht hinterlegt") : recipient.Email) + W500Localization.ProgramText("\r\nBisheriger Status: ") + W500Localization.ProgramText(recipient.DispatchStatus) + W500Localization.ProgramText("\r\n\r\nDie Ausgabe wird erst nach Ihrer Bestätigung erneut ausgeführt.");
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft }; Button run = MakeButton("Erneut ausgeben", null, true), cancel = MakeButton("Abbrechen", null, false); run.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel; buttons.Controls.Add(cancel); buttons.Controls.Add(run);
                dialog.Controls.Add(info); dialog.Controls.Add(mode); dialog.Controls.Add(buttons); dialog.AcceptButton = run; dialog.CancelButton = cancel;
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return;
                string output = string.IsNullOrWhiteSpace(campaign.OutputFolder) ? Path.Combine(dataDirectory, "Einladungen") : campaign.OutputFolder; Directory.CreateDirectory(output);
                // If the file exists it is attached unchanged, even when campaign data has changed
                // since it was written.
                if (string.IsNullOrWhiteSpace(recipient.PdfPath) || !File.Exists(recipient.PdfPath))
                {
                    // The "Einladung-" prefix keeps these files apart from the "Erinnerung-"
                    // reminders written to the same folder.
                    recipient.PdfPath = Path.Combine(output, "Einladung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(recipient.ClubName) + ".pdf");
                    ClubDirectoryRecord club = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase));
                    using (Image image = W31ClubDirectoryTools.ImageFromRecord(club)) W2007PdfWriter.WriteInvitation(recipient.PdfPath, campaign, recipient, image);
                }
                List<string> attachments = new List<string> { recipient.PdfPath };
                // A WSX path whose file no longer exists is left out without any message.
                if (!string.IsNullOrWhiteSpace(recipient.WsxPath) && File.Exists(recipient.WsxPath)) attachments.Add(recipient.WsxPath);
                // Error is cleared up front so the PDF-only branch ends with it empty.
                recipient.Error = "";
                // Mail mode runs Subject and MailBody through PersonalizeW2007Text for this
                // recipient before opening the draft.
                if (mode.SelectedIndex == 1) recipient.DispatchStatus = "Einladung erstellt";
                else if (!W2007IsValidEmail(recipient.Email)) { recipient.DispatchStatus = "Versand fehlgeschlagen"; recipient.Error = string.IsNullOrWhiteSpace(recipient.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig."; }
                else { bool opened = W1800Mail.OpenDraft(recipient.Email, PersonalizeW2007Text(campaign.Subject, campaign, recipient), PersonalizeW2007Text(campaign.MailBody, campaign, recipient), attachments.ToArray()); recipient.DispatchStatus = opened ? "E-Mail-Entwurf geöffnet" : "Versand fehlgeschlagen"; recipient.Error = opened ? "" : "Das Standard-E-Mailprogramm konnte nicht geöffnet werden."; }
                // Status mirrors DispatchStatus, so the general status shows the result of this
                // latest attempt.
                recipient.Status = recipient.DispatchStatus; recipient.UpdatedAt = DateTime.Now; campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
            }
        }
        /// <summary>
        /// Archives one campaign after a Yes/No prompt whose default is No. It returns true only
        /// after SaveData has succeeded; every failure is reported and returns false with the
        /// campaign left active.
        /// </summary>
        private bool ArchiveW2007Campaign(InvitationCampaignRecord campaign)
        {
            if (campaign == null) return false;
            if (W500Localization.ShowMessage("Den ausgewählten Einladungsdurchlauf aus der aktiven Ansicht archivieren?\r\n\r\nJa: Vorher eine geprüfte Gesamtsicherung erstellen und Datensatz samt Ausgabeordner in das W-Archiv verschieben.\r\nNein: Abbrechen.", "Einladungsdurchlauf archivieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
            // The clone is taken before the backup and the folder move, so it is the state that
            // recovery goes back to.
            AppData workingSnapshot = CloneW1800AppData(data);
            // originalOutputFolder is where the folder is moved back to on failure; archiveFolder
            // stays empty until ArchiveOwnedW2007OutputFolder returns.
            string originalOutputFolder = campaign.OutputFolder; string archiveFolder = "";
            try
            {
                // The backup runs first, so if it throws nothing has been moved and the restore
                // step finds nothing to do.
                W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Sicherungen", "Vor-Archivierung"), "W-Vor-Einladungsarchiv");
                archiveFolder = ArchiveOwnedW2007OutputFolder(campaign.OutputFolder, campaign);
                campaign.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder;
                // The campaign is removed before SaveData, so a failed save is handled by the
                // catch block below.
                data.InvitationCampaigns.Remove(campaign);
                SaveData();
                return true;
            }
            catch (Exception ex)
            {
                // The clone's copy of the campaign, matched by Id, is the one changed here,
                // because recovery replaces the live data with the clone.
                InvitationCampaignRecord liveCampaign = workingSnapshot.InvitationCampaigns.FirstOrDefault(x => x != null && x.Id == campaign.Id);
                string folderNotice;
                // ArchiveOwnedW2007OutputFolder sets campaign.OutputFolder before writing its XML,
                // so if that write throws, archiveFolder is still empty but OutputFolder already
                // points into the archive. For example,
                // ...\Archivierte-Einladungen\<stamp>-abcd1234\Ausgabe yields ...\<stamp>-abcd1234
                // once the trailing Ausgabe is stripped.
                if (string.IsNullOrWhiteSpace(archiveFolder) && !string.IsNullOrWhiteSpace(campaign.OutputFolder) && !string.Equals(campaign.OutputFolder, originalOutputFolder, StringComparison.OrdinalIgnoreCase))
                    archiveFolder = string.Equals(Path.GetFileName(campaign.OutputFolder), "Ausgabe", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(campaign.OutputFolder) : campaign.OutputFolder;
                // If the folder cannot be moved back, the restored record is pointed at its
                // archived location so it still finds its files.
                if (!TryRestoreW2007OutputFolder(archiveFolder, originalOutputFolder, out folderNotice) && liveCampaign != null && !string.IsNullOrWhiteSpace(archiveFolder))
                    liveCampaign.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder;
                string recoveryNotice;
                // If recovery itself throws, dataWriteBlocked is set and the reason is added to
                // the message.
                try { recoveryNotice = RecoverFailedDataMutation(workingSnapshot, ex, "Einladungsarchiv"); }
                catch (Exception recoveryError) { dataWriteBlocked = true; recoveryNotice = "\r\n\r\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte: " + recoveryError.Message; }
                // folderNotice is assigned on every path through TryRestoreW2007OutputFolder, so
                // it can be added to the message without a null check.
                W500Localization.ShowMessage("Der Durchlauf konnte nicht vollständig archiviert werden und bleibt aktiv.\r\n\r\n" + ex.Message + folderNotice + recoveryNotice, "Archivierung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// Picks the newest campaign by CreatedAt with the package's CompetitionId. A recipient
        /// matches on ClubId when the package carries a guest club id, or on club name in either
        /// case; the first match in list order wins. Nothing is saved here.
        /// </summary>
        private void UpdateW2007FromSubmission(W1800StarterPackage package)
        {
            if (package == null || data == null || data.InvitationCampaigns == null) return;
            InvitationCampaignRecord campaign = data.InvitationCampaigns.Where(x => x != null && string.Equals(x.CompetitionId, package.CompetitionId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (campaign == null) return;
            InvitationRecipientRecord recipient = campaign.Recipients.FirstOrDefault(x => x != null && ((!string.IsNullOrWhiteSpace(package.GuestClubId) && string.Equals(x.ClubId, package.GuestClubId, StringComparison.OrdinalIgnoreCase)) || string.Equals(x.ClubName, package.GuestClubName, StringComparison.CurrentCultureIgnoreCase)));
            if (recipient == null) return;
            // Clearing StatusChangedManually lets the automatic response status apply again over
            // an earlier manual change.
            recipient.ResponseStatus = "Starterliste eingegangen"; recipient.StatusChangedManually = false; recipient.UpdatedAt = DateTime.Now; recipient.Error = "";
            campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
        }
        /// <summary>
        /// Import files carry no competition id, so the campaign is matched by name (current
        /// culture, ignoring case) and by calendar date; the newest by CreatedAt wins, and the
        /// recipient is matched by club name only.
        /// </summary>
        private void UpdateW2007FromRegistrationImport(RegistrationImportFile import)
        {
            if (import == null || data == null || data.InvitationCampaigns == null) return;
            var campaign = data.InvitationCampaigns.Where(x => x != null && string.Equals(x.CompetitionName, import.CompetitionName, StringComparison.CurrentCultureIgnoreCase) && x.CompetitionDate.Date == import.CompetitionDate.Date).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (campaign == null) return;
            var recipient = campaign.Recipients.FirstOrDefault(x => x != null && string.Equals(x.ClubName, import.GuestClub, StringComparison.CurrentCultureIgnoreCase));
            if (recipient == null) return;
            recipient.ResponseStatus = "Starterliste eingegangen"; recipient.StatusChangedManually = false; recipient.UpdatedAt = DateTime.Now; recipient.Error = "";
            campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
        }
        private void CleanupW2007Retention()
        {
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dataDirectory);
            // RetentionDays of zero or less means unlimited, and nothing is archived.
            if (settings.RetentionDays <= 0) { W500Localization.ShowMessage("Die Aufbewahrung ist derzeit unbegrenzt. Unter 9.7 kann eine Tageszahl eingestellt werden."); return; }
            // For example, with RetentionDays 30, campaigns created more than 30 days before now
            // count as expired.
            DateTime cutoff = DateTime.Now.AddDays(-settings.RetentionDays);
            List<InvitationCampaignRecord> expired = data.InvitationCampaigns.Where(x => x != null && x.CreatedAt < cutoff).ToList();
            if (expired.Count == 0) { W500Localization.ShowMessage("Es gibt keine Einladungsdurchläufe, die älter als " + settings.RetentionDays + " Tage sind."); return; }
            if (W500Localization.ShowMessage(expired.Count + " Einladungsdurchläufe vor dem " + cutoff.ToString("dd.MM.yyyy") + " aus der aktiven Ansicht archivieren?\r\n\r\nVorher entsteht eine geprüfte Gesamtsicherung. Ausgabeordner und Datensätze werden in das W-Archiv verschoben und nicht gelöscht.", "Aufbewahrung archivieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Here the backup runs before the clone is taken, and an exception from it is not
            // caught inside this method.
            W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Sicherungen", "Vor-Archivierung"), "W-Vor-Aufbewahrungsarchiv");
            // Both dictionaries are keyed by campaign Id, ignoring case. originalFolders gets an
            // entry before each attempt; archiveFolders only gets one for items whose folder move
            // returned.
            AppData workingSnapshot = CloneW1800AppData(data); Dictionary<string,string> archiveFolders = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); Dictionary<string,string> originalFolders = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); int archived=0; List<string> notices = new List<string>();
            try
            {
                foreach (var item in expired)
                {
                    // A failure on one item is collected as a notice and the loop continues; that
                    // item stays in the active list.
                    try { originalFolders[item.Id]=item.OutputFolder; string archiveFolder = ArchiveOwnedW2007OutputFolder(item.OutputFolder, item); archiveFolders[item.Id]=archiveFolder; item.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder; data.InvitationCampaigns.Remove(item); archived++; }
                    catch (Exception itemError) { notices.Add((item.CompetitionName ?? item.Id) + ": " + itemError.Message); }
                }
                // A single SaveData covers all items, so if it throws, every archived item is
                // rolled back together.
                SaveData();
            }
            catch (Exception ex)
            {
                // Items that failed on their own have no archiveFolders entry and are skipped. For
                // the rest, each folder is moved back; if that fails, the clone's record is
                // pointed at the archived location.
                foreach (KeyValuePair<string,string> archivedItem in archiveFolders) { InvitationCampaignRecord live=workingSnapshot.InvitationCampaigns.FirstOrDefault(x=>x!=null&&x.Id==archivedItem.Key); string originalFolder; originalFolders.TryGetValue(archivedItem.Key,out originalFolder); string folderNotice; bool restored=TryRestoreW2007OutputFolder(archivedItem.Value,originalFolder,out folderNotice); if(!string.IsNullOrWhiteSpace(folderNotice)) notices.Add(folderNotice.Trim()); if(!restored&&live!=null) live.OutputFolder=Directory.Exists(Path.Combine(archivedItem.Value,"Ausgabe"))?Path.Combine(archivedItem.Value,"Ausgabe"):archivedItem.Value; }
                string recoveryNotice; try { recoveryNotice = RecoverFailedDataMutation(workingSnapshot, ex, "Aufbewahrungsarchiv"); }
                catch (Exception recoveryError) { dataWriteBlocked = true; recoveryNotice = "\r\n\r\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte: " + recoveryError.Message; }
                W500Localization.ShowMessage("Die Archivierung wurde abgebrochen. Alle Durchläufe bleiben im Datenbestand.\r\n\r\n" + ex.Message + recoveryNotice + (notices.Count==0?"":"\r\n\r\nHinweise:\r\n"+string.Join("\r\n",notices.ToArray())), "Archivierung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // For example, 5 expired campaigns with 1 item failure reports 4 archived and 1 still
            // active, plus that item's notice.
            W500Localization.ShowMessage("Archivierte Durchläufe: " + archived + "\r\nWeiterhin aktiv: " + (expired.Count-archived) + (notices.Count==0?"":"\r\n\r\nHinweise:\r\n"+string.Join("\r\n",notices.ToArray())));
        }
        /// <summary>
        /// Creates a new archive folder named by the current time down to ten-millionths of a
        /// second plus up to eight characters of the campaign Id, or of a new GUID when the Id is
        /// empty. The output folder is moved there as Ausgabe. The campaign is then written there
        /// as XML, with OutputFolder already set to the archived location.
        /// </summary>
        private string ArchiveOwnedW2007OutputFolder(string folder, InvitationCampaignRecord campaign)
        {
            string ownedRoot = Path.Combine(dataDirectory, "Einladungen");
            // The trailing separator makes the prefix test match whole folder names, so
            // ...\Einladungen2\x does not count as inside ...\Einladungen\.
            string ownedRootPath = Path.GetFullPath(ownedRoot + Path.DirectorySeparatorChar);
            string archivesRoot = Path.Combine(dataDirectory, "Archivierte-Einladungen");
            Directory.CreateDirectory(archivesRoot);
            // An Id shorter than eight characters, such as "abc", is used whole.
            string campaignId = campaign == null || string.IsNullOrWhiteSpace(campaign.Id) ? Guid.NewGuid().ToString("N") : campaign.Id;
            string archiveFolder = Path.Combine(archivesRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + campaignId.Substring(0, Math.Min(8, campaignId.Length)));
            Directory.CreateDirectory(archiveFolder);
            // A missing or empty folder is not an error; the archive folder still gets its XML
            // record.
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                string source = Path.GetFullPath(folder);
                string sourcePath = source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Both folders outside the owned root and the root itself are rejected, so the
                // whole Einladungen folder is never moved.
                if (!sourcePath.StartsWith(ownedRootPath, StringComparison.OrdinalIgnoreCase) || string.Equals(sourcePath, ownedRootPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Der Ausgabeordner liegt nicht sicher innerhalb des W-Einladungsordners und wird nicht verschoben: " + source);
                // Directory.Move needs a target that does not exist yet; Ausgabe is new inside the
                // just-created folder.
                Directory.Move(source, Path.Combine(archiveFolder, "Ausgabe"));
            }
            if (campaign != null)
            {
                campaign.OutputFolder = Directory.Exists(Path.Combine(archiveFolder, "Ausgabe")) ? Path.Combine(archiveFolder, "Ausgabe") : archiveFolder;
                var serializer = new XmlSerializer(typeof(InvitationCampaignRecord));
                // CreateNew throws if the file already exists instead of overwriting it.
                using (FileStream stream = new FileStream(Path.Combine(archiveFolder, "EINLADUNGSDURCHLAUF.xml"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) serializer.Serialize(stream, campaign);
            }
            return archiveFolder;
        }

        /// <summary>
        /// Returns true when there is nothing to move back: either path is empty or no Ausgabe
        /// folder exists. Otherwise it moves the folder back only into the owned root and only if
        /// the original path is free; any error returns false with a notice, and the folder stays
        /// in the archive.
        /// </summary>
        private bool TryRestoreW2007OutputFolder(string archiveFolder, string originalFolder, out string notice)
        {
            notice = "";
            if (string.IsNullOrWhiteSpace(archiveFolder) || string.IsNullOrWhiteSpace(originalFolder)) return true;
            string archivedOutput = Path.Combine(archiveFolder, "Ausgabe");
            if (!Directory.Exists(archivedOutput)) return true;
            try
            {
                string ownedRootPath = Path.GetFullPath(Path.Combine(dataDirectory, "Einladungen") + Path.DirectorySeparatorChar);
                string source = Path.GetFullPath(originalFolder);
                string sourcePath = source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!sourcePath.StartsWith(ownedRootPath, StringComparison.OrdinalIgnoreCase) || string.Equals(sourcePath, ownedRootPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Der ursprüngliche Ausgabeordner liegt nicht sicher innerhalb des W-Einladungsordners.");
                // An existing folder at the original place is never merged or overwritten.
                if (Directory.Exists(source)) throw new IOException("Der ursprüngliche Ausgabeordner existiert bereits und wird nicht überschrieben: " + source);
                string parent = Path.GetDirectoryName(source);
                // The parent is created again in case it has been removed since the folder was
                // archived.
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                Directory.Move(archivedOutput, source);
                notice = "\r\n\r\nDer verschobene Ausgabeordner wurde an seinen ursprünglichen Ort zurückgesetzt.";
                return true;
            }
            catch (Exception ex)
            {
                notice = "\r\n\r\nDer Ausgabeordner bleibt sicher im Archiv erhalten; die automatische Ordnerrücksetzung war nicht möglich: " + ex.Message;
                return false;
            }
        }
    }
}
