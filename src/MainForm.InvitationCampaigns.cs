/*
 * Builds an invitation campaign from dialog controls, previews it, carries it out and shows a
 * follow-up dialog for its recipients. BuildW2007Campaign validates the input and returns a
 * record, or null after showing a message. ExecuteW2007Campaign writes one PDF per club, an
 * optional .wsx package and a mail draft, records each recipient's status, writes an internal
 * report, then adds the campaign to data.InvitationCampaigns and calls SaveData. Run results are
 * matched by literal status strings such as "Versand fehlgeschlagen" and "PDF", so these must
 * match wherever they appear. The overview dialog edits the stored recipient records in place and
 * saves after each action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        // 8.0 — Einladungsprozess produktiv zu Ende ziehen:
        // Empfänger aus der Vereinsdatenbank auswählen, zweisprachige 8.9-PDFs erstellen,
        // fehlende Adressen ausweisen, E-Mail-Entwürfe öffnen, optional W-zu-W-Pakete beilegen
        // und eine interne Versandübersicht erzeugen.
        private InvitationCampaignRecord BuildW2007Campaign(
            ComboBox competitionBox, DateTimePicker date, TextBox start, DateTimePicker deadline,
            TextBox venue, TextBox address, TextBox disciplines, TextBox fee, TextBox payment,
            TextBox contact, TextBox reply, TextBox notes, TextBox subject, TextBox invitationText,
            TextBox mailBody, ComboBox mode, CheckBox wsx, DataGridView clubGrid)
        {
            // The "as" cast yields null when nothing is selected, and the check below rejects that
            // case.
            var competition = competitionBox.SelectedItem as CompetitionRecord;
            // A row counts only if its "Selected" cell converts to true and its Tag holds a
            // ClubDirectoryRecord. A null cell value falls back to false, so it counts as
            // unchecked.
            var clubs = clubGrid.Rows.Cast<DataGridViewRow>()
                .Where(x => Convert.ToBoolean(x.Cells["Selected"].Value ?? false))
                .Select(x => x.Tag as ClubDirectoryRecord)
                .Where(x => x != null)
                .ToList();
            // Each failed check shows a message and returns null, so callers must treat null as
            // "no campaign built".
            if (competition == null || clubs.Count == 0)
            {
                W500Localization.ShowMessage(
                    "Bitte einen Wettkampf und mindestens einen Verein auswählen.");
                return null;
            }
            // Checked is false while the picker's checkbox is cleared. No default deadline is
            // filled in, so the user must set one.
            if (!deadline.Checked)
            {
                W500Localization.ShowMessage(
                    "Bitte den Meldeschluss bewusst festlegen und das Kontrollkästchen im " +
                    "Datumsfeld aktivieren. W erfindet keine fehlende Antwortfrist.");
                return null;
            }
            // Only the dates are compared, so a deadline on the competition day passes. With a
            // competition on the 12th, a deadline of the 12th is accepted and the 13th is
            // rejected.
            if (deadline.Value.Date > date.Value.Date)
            {
                W500Localization.ShowMessage(
                    "Der Meldeschluss darf nicht nach dem Wettkampftermin liegen.");
                return null;
            }
            if (string.IsNullOrWhiteSpace(subject.Text) ||
                string.IsNullOrWhiteSpace(invitationText.Text))
            {
                W500Localization.ShowMessage(
                    "Betreff und Einladungstext dürfen nicht leer sein.");
                return null;
            }
            // Only index 1 maps to "PDF". Every other index, including -1 for no selection,
            // becomes mail mode. ExecuteW2007Campaign and DispatchW2007InternalReport test for the
            // exact string "PDF".
            var normalizedOutputMode = mode.SelectedIndex == 1 ? "PDF" : "E-Mail-Programm";
            // Text values are trimmed and both dates are cut to midnight, so later comparisons and
            // the dd.MM.yyyy output ignore the time of day.
            var campaign = new InvitationCampaignRecord
            {
                CompetitionId = competition.Id,
                CompetitionName = competition.Name,
                EventType = competition.EventType,
                CompetitionDate = date.Value.Date,
                StartTime = start.Text.Trim(),
                Deadline = deadline.Value.Date,
                HostClub = competition.HostClub,
                Venue = venue.Text.Trim(),
                VenueAddress = address.Text.Trim(),
                DisciplinesText = disciplines.Text.Trim(),
                EntryFee = fee.Text.Trim(),
                PaymentDetails = payment.Text.Trim(),
                ContactName = contact.Text.Trim(),
                ReplyToEmail = reply.Text.Trim(),
                AdditionalNotes = notes.Text.Trim(),
                Subject = subject.Text.Trim(),
                InvitationText = invitationText.Text.Trim(),
                MailBody = mailBody.Text.Trim(),
                OutputMode = normalizedOutputMode,
                CreateWsxPackages = wsx.Checked
            };
            // One recipient per selected club. The address may be empty or malformed at this
            // point; the preview lists such cases, and a mail-mode run marks them as failed.
            foreach (var club in clubs)
                campaign.Recipients.Add(new InvitationRecipientRecord
                {
                    ClubId = club.Id,
                    ClubName = club.Name,
                    Email = W2007ClubEmail(club)
                });
            return campaign;
        }

        /// <summary>
        /// Builds the plain-text summary shown before a run, with one line per recipient after the
        /// header block.
        /// </summary>
        private string W2007CampaignPreview(InvitationCampaignRecord campaign)
        {
            var builder = new StringBuilder();
            builder.AppendLine(W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName);
            builder.AppendLine(W2007Text.T("Termin") + ": " +
                campaign.CompetitionDate.ToString("dd.MM.yyyy") + " " + campaign.StartTime);
            builder.AppendLine(W2007Text.T("Meldeschluss") + ": " +
                campaign.Deadline.ToString("dd.MM.yyyy"));
            builder.AppendLine(W2007Text.T("Ort") + ": " + campaign.Venue + " " +
                campaign.VenueAddress);
            builder.AppendLine(W2007Text.T("Disziplinen") + ": " + campaign.DisciplinesText);
            builder.AppendLine(W2007Text.T("Versandart") + ": " +
                W500Localization.ProgramText(campaign.OutputMode));
            builder.AppendLine(W500Localization.ProgramText("W-zu-W-Pakete: ") +
                W500Localization.ProgramText(campaign.CreateWsxPackages ? "JA" : "NEIN"));
            builder.AppendLine();
            builder.AppendLine(W500Localization.ProgramText("Ausgewählte Vereine: ") +
                campaign.Recipients.Count);
            // W2007IsValidEmail returns false for blank values, so this count covers missing
            // addresses as well as malformed ones.
            builder.AppendLine(W500Localization.ProgramText("Fehlende/ungültige E-Mail-Adressen: ") +
                campaign.Recipients.Count(x => !W2007IsValidEmail(x.Email)));
            // Each line shows one of three things: the "no address" text for blank addresses, the
            // address itself if it is valid, or the address with an UNGÜLTIG prefix.
            foreach (var recipient in campaign.Recipients)
                builder.AppendLine("- " + recipient.ClubName + " | " +
                    (string.IsNullOrWhiteSpace(recipient.Email)
                        ? W2007Text.T("Keine E-Mail-Adresse")
                        : W2007IsValidEmail(recipient.Email)
                            ? recipient.Email
                            : W500Localization.ProgramText("UNGÜLTIG: ") + recipient.Email));
            return builder.ToString();
        }

        private void ExecuteW2007Campaign(InvitationCampaignRecord campaign)
        {
            // The sanitized competition name is reused in the folder name, the PDF and .wsx names
            // and the report name.
            var safe = SanitizeW1800FileName(campaign.CompetitionName);
            // The timestamp to the second plus the first six characters of campaign.Id keep
            // repeated runs in separate folders. Substring requires Id to have at least six
            // characters.
            var folder = Path.Combine(dataDirectory, "Einladungen",
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + safe + "-" +
                campaign.Id.Substring(0, 6));
            Directory.CreateDirectory(folder);
            // Stored on the campaign so the overview's "Ausgabeordner öffnen" button can reopen
            // this folder later.
            campaign.OutputFolder = folder;
            // Loaded once before the loop; it is only needed afterwards to find the internal
            // report recipients.
            var settings = W2007CommunicationStorage.Load(dataDirectory);
            // The logo comes from the club directory entry whose name matches the host club,
            // ignoring case. The using block disposes it once after every PDF is written, and a
            // null result is allowed by using.
            using (var logo = W31ClubDirectoryTools.ImageFromRecord(
                data.ClubDirectory.FirstOrDefault(x => x != null &&
                    string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase))))
            {
                foreach (var recipient in campaign.Recipients)
                {
                    // Each recipient has its own try block, so an exception marks only that club
                    // as failed and the loop goes on to the next one.
                    try
                    {
                        var baseName = safe + "-" + SanitizeW1800FileName(recipient.ClubName);
                        recipient.PdfPath = Path.Combine(folder, "Einladung-" + baseName + ".pdf");
                        W2007PdfWriter.WriteInvitation(recipient.PdfPath, campaign, recipient, logo);
                        // The PDF is always the first attachment; the .wsx path is added only when
                        // packages are requested.
                        var attachments = new List<string> { recipient.PdfPath };
                        if (campaign.CreateWsxPackages)
                        {
                            recipient.WsxPath = CreateW2007WsxInvitation(
                                campaign, recipient, folder);
                            attachments.Add(recipient.WsxPath);
                        }
                        // In PDF mode the address is not checked and no draft is opened. The
                        // status is "Einladung erstellt" even for clubs without an address.
                        if (campaign.OutputMode == "PDF")
                        {
                            recipient.DispatchStatus = "Einladung erstellt";
                            recipient.Status = recipient.DispatchStatus;
                        }
                        else if (!W2007IsValidEmail(recipient.Email))
                        {
                            recipient.DispatchStatus = "Versand fehlgeschlagen";
                            recipient.Status = recipient.DispatchStatus;
                            recipient.Error = string.IsNullOrWhiteSpace(recipient.Email)
                                ? "Keine E-Mail-Adresse hinterlegt."
                                : "Die E-Mail-Adresse ist ungültig.";
                        }
                        else
                        {
                            // Subject and body are personalized per club before the draft opens;
                            // the returned flag decides the status.
                            var opened = W1800Mail.OpenDraft(recipient.Email,
                                PersonalizeW2007Text(campaign.Subject, campaign, recipient),
                                PersonalizeW2007Text(campaign.MailBody, campaign, recipient),
                                attachments.ToArray());
                            // DispatchStatus and Status receive the same value in every branch,
                            // including the catch.
                            recipient.DispatchStatus = opened
                                ? "E-Mail-Entwurf geöffnet"
                                : "Versand fehlgeschlagen";
                            recipient.Status = recipient.DispatchStatus;
                            if (!opened)
                                recipient.Error = "Das Standard-E-Mailprogramm konnte nicht geöffnet werden.";
                        }
                    }
                    catch (Exception ex)
                    {
                        recipient.DispatchStatus = "Versand fehlgeschlagen";
                        recipient.Status = recipient.DispatchStatus;
                        recipient.Error = ex.Message;
                    }
                    // Set after the try/catch, so every recipient gets a timestamp whether it
                    // succeeded or failed.
                    recipient.UpdatedAt = DateTime.Now;
                }
            }

            // The report is written after the loop so that it shows every recipient's final
            // status.
            campaign.InternalReportPath = Path.Combine(folder,
                "Interne-Versanduebersicht-" + safe + ".pdf");
            W2007PdfWriter.WriteReport(campaign.InternalReportPath, campaign);
            // Must run after WriteReport, because the drafts attach InternalReportPath.
            DispatchW2007InternalReport(campaign, settings);
            // The campaign is stored only here. An exception from the report step leaves the
            // loop's files on disk without a stored campaign.
            data.InvitationCampaigns.Add(campaign);
            SaveData();
            // Counted by the literal failure string, which covers missing addresses, malformed
            // addresses, draft errors and exceptions. This matches the "Fehler/fehlende E-Mail"
            // label below.
            var failures = campaign.Recipients.Count(
                x => x.DispatchStatus == "Versand fehlgeschlagen");
            // Errors while opening Explorer are swallowed; the message below still shows the
            // folder path.
            try { System.Diagnostics.Process.Start("explorer.exe", folder); } catch { }
            // The icon switches to Warning as soon as one recipient has failed.
            W500Localization.ShowMessage(
                "Einladungsdurchlauf abgeschlossen.\r\n\r\n" +
                "Vereine: " + campaign.Recipients.Count + "\r\n" +
                "Fehler/fehlende E-Mail: " + failures + "\r\n\r\nAblage: " + folder,
                "8.0 Einladungen",
                MessageBoxButtons.OK,
                failures == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private string CreateW2007WsxInvitation(
            InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, string folder)
        {
            // Settings and the exchange store are loaded again for every recipient, so each
            // package sees the revisions saved by earlier calls.
            var settings = W1800Storage.LoadSettings(dataDirectory);
            var store = W1800Storage.LoadExchangeStore(dataDirectory);
            // The next revision is the highest revision already stored for this competition and
            // guest club (club id compared ignoring case) plus one. An empty set gives 0 + 1 = 1,
            // and stored revisions 1 and 3 give 4.
            var nextRevision = store.Invitations
                .Where(x => x != null && x.CompetitionId == campaign.CompetitionId &&
                    string.Equals(x.GuestClubId, recipient.ClubId, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Revision).DefaultIfEmpty(0).Max() + 1;
            // One discipline per line. Removing CR makes CRLF text split cleanly, and blank lines
            // are dropped, so "LG\r\n\r\n KK" becomes ["LG", "KK"].
            var disciplines = campaign.DisciplinesText.Replace("\r", "").Split('\n')
                .Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // The host club id comes from the local settings, while the host name comes from the
            // campaign. Classes and starts are fixed to one entry each.
            var package = new W1800StarterPackage
            {
                PackageType = "Invitation",
                CompetitionId = campaign.CompetitionId,
                CompetitionName = campaign.CompetitionName,
                CompetitionDate = campaign.CompetitionDate,
                Deadline = campaign.Deadline,
                HostClubId = settings.LocalClubId,
                HostClubName = campaign.HostClub,
                GuestClubId = recipient.ClubId,
                GuestClubName = recipient.ClubName,
                ReplyToEmail = campaign.ReplyToEmail,
                Revision = nextRevision,
                AllowedDisciplines = disciplines,
                AllowedClasses = new List<string> { "Offen" },
                AllowedStarts = new List<string> { "Start nach Einteilung" }
            };
            // The "-R" revision suffix gives each rerun for the same club a new file instead of
            // overwriting the earlier package.
            var path = Path.Combine(folder, "W-Einladung-" +
                SanitizeW1800FileName(campaign.CompetitionName) + "-" +
                SanitizeW1800FileName(recipient.ClubName) + "-R" + nextRevision + ".wsx");
            // The package file is written before the store. The store, with the new package and
            // its audit entry, is saved once at the end of the call.
            W1800Storage.SaveStarterPackage(path, package);
            store.Invitations.Add(package);
            store.Audit.Add(new W1800ExchangeAuditRecord
            {
                Action = "Einladung aus 8.0 erstellt",
                PackageId = package.PackageId, CompetitionId = package.CompetitionId,
                ClubName = recipient.ClubName, Revision = nextRevision,
                SourceFile = path, Details = "Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy")
            });
            W1800Storage.SaveExchangeStore(dataDirectory, store);
            return path;
        }

        private string PersonalizeW2007Text(
            string body, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient)
        {
            // Placeholders are replaced literally and case-sensitively, one after another. A null
            // body becomes "", and a null campaign or recipient blanks its placeholders. A
            // deadline equal to DateTime.MinValue gives an empty {Meldeschluss}. For example,
            // "Hallo {Verein}" with club "SV Nord" gives "Hallo SV Nord".
            return (body ?? "").Replace("{Verein}", recipient == null ? "" : recipient.ClubName)
                .Replace("{E-Mail}", recipient == null ? "" : recipient.Email)
                .Replace("{Wettkampf}", campaign == null ? "" : campaign.CompetitionName ?? "")
                .Replace("{Meldeschluss}", campaign == null || campaign.Deadline == DateTime.MinValue
                    ? "" : campaign.Deadline.ToString("dd.MM.yyyy"))
                .Replace("{Veranstalter}", campaign == null ? "" : campaign.HostClub ?? "")
                .Replace("{Ort}", campaign == null ? "" : campaign.Venue ?? "");
        }

        private void DispatchW2007InternalReport(
            InvitationCampaignRecord campaign, W2007CommunicationSettings settings)
        {
            // Addresses come from the communication settings loaded in ExecuteW2007Campaign.
            var recipients = SplitW2007Addresses(settings.InternalRecipients);
            // PDF runs and an empty recipient list open no drafts. Otherwise each internal address
            // gets its own draft with the report attached.
            if (campaign.OutputMode == "PDF" || recipients.Count == 0) return;
            foreach (var recipient in recipients)
                W1800Mail.OpenDraft(recipient,
                    "Interne Versandübersicht – " + campaign.CompetitionName,
                    "Anbei die interne Übersicht der eingeladenen Vereine und Versandresultate.",
                    new[] { campaign.InternalReportPath });
        }

        private List<string> SplitW2007Addresses(string text)
        {
            // Splits on semicolons and commas, trims the parts, drops empty ones and removes
            // duplicates ignoring case, keeping the first spelling in its original order. For
            // example, " A ; a,,B" becomes ["A", "B"].
            return (text ?? "").Split(new [] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(
                    StringComparer.OrdinalIgnoreCase).ToList();
        }

        private string W2007ClubEmail(ClubDirectoryRecord club)
        {
            // A null club yields an empty address, which the validity check and the preview treat
            // as missing.
            if (club == null) return "";
            // ContactEmail wins when it is not blank. Only then is the general Email field used,
            // and both are trimmed.
            if (!string.IsNullOrWhiteSpace(club.ContactEmail)) return club.ContactEmail.Trim();
            return (club.Email ?? "").Trim();
        }

        // Produktive Prüfung ohne ungefragte Netzwerkverbindung: eine nutzbare Empfängeradresse
        // muss genau eine lokale Identität, eine plausible Domain und eine TLD enthalten.
        private bool W2007IsValidEmail(string value)
        {
            // Null, empty or whitespace-only input is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(value)) return false;
            var address = value.Trim();
            // The whole address is limited to 254 characters. Whitespace, control characters,
            // semicolons and commas are refused; semicolons and commas would also split the
            // address in list fields.
            if (address.Length > 254 || address.Any(char.IsWhiteSpace) ||
                address.Any(char.IsControl) || address.Contains(";") || address.Contains(",")) return false;
            var separator = address.IndexOf('@');
            if (separator <= 0 || separator != address.LastIndexOf('@') ||
                separator >= address.Length - 1) return false;
            var localPart = address.Substring(0, separator);
            var domain = address.Substring(separator + 1);
            // The local part may have at most 64 characters and the domain at most 253. The local
            // part may not start or end with a dot or contain two dots in a row.
            if (localPart.Length > 64 || domain.Length > 253 ||
                localPart.StartsWith(".", StringComparison.Ordinal) ||
                localPart.EndsWith(".", StringComparison.Ordinal) ||
                localPart.Contains("..")) return false;
            // Besides these specials, char.IsLetterOrDigit also accepts non-ASCII letters and
            // digits in the local part.
            const string localSpecials = ".!#$%&'*+-/=?^_`{|}~";
            if (localPart.Any(character => !char.IsLetterOrDigit(character) &&
                localSpecials.IndexOf(character) < 0)) return false;
            // The domain needs at least two labels, each with 1 to 63 letters, digits or hyphens
            // and no hyphen at either end. So "x@verein" fails with one label, "x@verein..de"
            // fails with an empty label and "x@-a.de" fails with a leading hyphen.
            var labels = domain.Split('.');
            if (labels.Length < 2 || labels.Any(label => label.Length == 0 || label.Length > 63 ||
                label.StartsWith("-", StringComparison.Ordinal) ||
                label.EndsWith("-", StringComparison.Ordinal) ||
                label.Any(character => !char.IsLetterOrDigit(character) && character != '-')))
                return false;
            return true;
        }

        /// <summary>
        /// reminderMode picks the title and decides whether the due-date filter is shown, whether
        /// several rows can be selected and whether the response buttons appear.
        /// </summary>
        private void ShowW2007CampaignOverview(bool reminderMode)
        {
            // Sorted newest first, so selection index 0 is the latest campaign.
            var campaigns = data.InvitationCampaigns.Where(x => x != null)
                .OrderByDescending(x => x.CreatedAt).ToList();
            if (campaigns.Count == 0)
            {
                W500Localization.ShowMessage("Es wurden noch keine Einladungen mit 8.0 erstellt.");
                return;
            }
            using (var form = new Form())
            {
                form.Text = (reminderMode ? "8.6 " : "8.5 ") + W2007Text.T(
                    reminderMode ? "Erinnerungen und Fristen" : "Versandstatus und Rückmeldungen");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1180, 760);
                form.MinimumSize = new Size(920, 600);
                var selection = new ComboBox { Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var campaign in campaigns)
                    selection.Items.Add(new W2007CampaignChoice(campaign));
                selection.SelectedIndex = 0;
                // Only added to the form in reminder mode; refresh reads its value only in that
                // mode.
                var dueAsOf = new DateTimePicker { Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
                // Starts checked in reminder mode. In status mode the box is never added to the
                // form and stays unchecked, so the filter never applies there.
                var onlyOutstanding = new CheckBox { AutoSize = true, Checked = reminderMode,
                    Text = "Nur ausstehende Rückmeldungen", Margin = new Padding(14, 7, 4, 0) };
                var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, WrapContents = true,
                    Padding = new Padding(6) };
                top.Controls.Add(selection);
                if (reminderMode)
                {
                    top.Controls.Add(new Label { AutoSize = true, Text = "Fällig bis",
                        Margin = new Padding(14, 7, 4, 0) });
                    top.Controls.Add(dueAsOf);
                    top.Controls.Add(onlyOutstanding);
                }
                var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false, RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = reminderMode };
                grid.Columns.Add("Club", W2007Text.T("Verein"));
                grid.Columns.Add("Email", "E-Mail");
                grid.Columns.Add("Dispatch", "Versandstatus");
                grid.Columns.Add("Response", "Rückmeldung");
                grid.Columns.Add("Reminder", "Erinnerung");
                grid.Columns.Add("Updated", "Stand");
                grid.Columns.Add("Error", W2007Text.T("Fehler"));
                // Rebuilds the grid from the selected campaign. Each row's Tag holds the recipient
                // record itself, so the buttons change the stored data directly.
                Action refresh = () =>
                {
                    grid.Rows.Clear();
                    var campaign = (selection.SelectedItem as W2007CampaignChoice)?.Campaign;
                    if (campaign == null) return;
                    IEnumerable<InvitationRecipientRecord> recipients = campaign.Recipients.OrderBy(x => x.ClubName);
                    // In reminder mode a campaign whose deadline lies after the "Fällig bis" date
                    // shows no rows. With a deadline on the 20th, picking the 15th empties the
                    // grid and picking the 20th shows the clubs.
                    if (reminderMode && campaign.Deadline.Date > dueAsOf.Value.Date)
                        recipients = new InvitationRecipientRecord[0];
                    // "Outstanding" means an empty response or exactly "Rückmeldung ausstehend";
                    // any other value hides the row.
                    if (onlyOutstanding.Checked)
                        recipients = recipients.Where(x => string.IsNullOrWhiteSpace(x.ResponseStatus) ||
                            x.ResponseStatus == "Rückmeldung ausstehend");
                    foreach (var recipient in recipients)
                    {
                        var row = grid.Rows.Add(recipient.ClubName, recipient.Email, recipient.DispatchStatus,
                            recipient.ResponseStatus, recipient.ReminderStatus,
                            recipient.UpdatedAt.ToString("dd.MM.yyyy HH:mm"), recipient.Error);
                        grid.Rows[row].Tag = recipient;
                    }
                };
                // These handlers are attached after SelectedIndex was set to 0, so the first fill
                // comes from form.Shown.
                selection.SelectedIndexChanged += (s, e) => refresh();
                dueAsOf.ValueChanged += (s, e) => refresh();
                onlyOutstanding.CheckedChanged += (s, e) => refresh();

                var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 68,
                    FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
                // Only the first selected row is changed. The recipient is marked as changed by
                // hand, the campaign revision is raised, the data is saved and the grid is
                // rebuilt.
                Action<string> setStatus = newStatus =>
                {
                    if (grid.SelectedRows.Count == 0) return;
                    var recipient = grid.SelectedRows[0].Tag as InvitationRecipientRecord;
                    var campaign = (selection.SelectedItem as W2007CampaignChoice)?.Campaign;
                    if (recipient == null || campaign == null) return;
                    recipient.ResponseStatus = newStatus;
                    recipient.StatusChangedManually = true;
                    recipient.UpdatedAt = DateTime.Now;
                    campaign.ModifiedAt = DateTime.Now;
                    campaign.Revision++;
                    SaveData();
                    refresh();
                };
                // The response and resend buttons exist only in status mode, where MultiSelect is
                // off.
                if (!reminderMode)
                {
                    actions.Controls.Add(MakeButton(W2007Text.T("Zugesagt"), (s, e) => setStatus("zugesagt"), true));
                    actions.Controls.Add(MakeButton(W2007Text.T("Abgesagt"), (s, e) => setStatus("abgesagt"), false));
                    actions.Controls.Add(MakeButton(W2007Text.T("Starterliste eingegangen"), (s, e) => setStatus("Starterliste eingegangen"), false));
                    // After ResendW2007Invitation returns, the data is saved and the grid reloads
                    // to show the new values.
                    actions.Controls.Add(MakeButton("Fehlgeschlagene Einladung erneut ausgeben", (s, e) =>
                    {
                        if (grid.SelectedRows.Count == 0) return;
                        var campaign = (selection.SelectedItem as W2007CampaignChoice)?.Campaign;
                        var recipient = grid.SelectedRows[0].Tag as InvitationRecipientRecord;
                        if (campaign != null && recipient != null)
                        {
                            ResendW2007Invitation(campaign, recipient);
                            SaveData();
                            refresh();
                        }
                    }, false));
                }
                // The reminder button appears in both modes and passes every selected recipient,
                // not only the first.
                var remind = MakeButton(W2007Text.T("Erinnerung erstellen/senden"), null, reminderMode);
                remind.Click += (s, e) =>
                {
                    if (grid.SelectedRows.Count == 0) return;
                    var campaign = (selection.SelectedItem as W2007CampaignChoice)?.Campaign;
                    if (campaign == null) return;
                    var selected = grid.SelectedRows.Cast<DataGridViewRow>()
                        .Select(x => x.Tag as InvitationRecipientRecord).Where(x => x != null).ToList();
                    SendW2007Reminders(campaign, selected);
                    SaveData();
                    refresh();
                };
                actions.Controls.Add(remind);
                actions.Controls.Add(MakeButton("Ausgabeordner öffnen", (s, e) =>
                {
                    var campaign = (selection.SelectedItem as W2007CampaignChoice)?.Campaign;
                    if (campaign != null && !string.IsNullOrWhiteSpace(campaign.OutputFolder))
                        try { System.Diagnostics.Process.Start("explorer.exe", campaign.OutputFolder); } catch { }
                }, false));
                // The campaign leaves the list and the combo box only if ArchiveW2007Campaign
                // returns true. When none remain the dialog closes; otherwise the first remaining
                // campaign is selected.
                actions.Controls.Add(MakeButton("Einladungsdurchlauf archivieren", (s, e) =>
                {
                    var selected = selection.SelectedItem as W2007CampaignChoice;
                    if (selected == null || !ArchiveW2007Campaign(selected.Campaign)) return;
                    campaigns.Remove(selected.Campaign); selection.Items.Remove(selected);
                    if (selection.Items.Count == 0) form.Close(); else selection.SelectedIndex = 0;
                }, false));
                actions.Controls.Add(MakeButton("← " + W2007Text.T("Zurück"), (s, e) => form.Close(), false));
                // Adding the Fill grid before the docked panels lets the top and bottom panels
                // take their edges first, so the grid fills only the space between them.
                form.Controls.Add(grid); form.Controls.Add(top); form.Controls.Add(actions);
                W5209ResponsiveLayout.BindWrappedFlowHeight(top, 48);
                W5209ResponsiveLayout.BindWrappedFlowHeight(actions, 68);
                form.Shown += (s, e) => refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
