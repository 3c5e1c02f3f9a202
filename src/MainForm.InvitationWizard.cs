/*
 * Builds and runs the modal wizard for a new invitation run, with three tabs. The first holds
 * content fields filled from a chosen competition and a text template. The second holds a
 * filterable checkbox grid of active directory clubs, and the third chooses mail drafts or PDF
 * only, plus optional W-to-W packages. The competition list and the communication settings are
 * read once when the wizard opens, while the content fields are reloaded whenever the competition
 * changes. Preview and create both pass the same set of controls to BuildW2007Campaign; create
 * asks for confirmation, then hands the run to ExecuteW2007Campaign and closes the wizard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private void ShowW2007InvitationWizard()
        {
                            // Read-only mode leaves before the club directory defaults are ensured
                            // or any dialog is built.
                            if (readOnlyMode) { ShowExpiredNotice(); return; }
            W31ClubDirectoryTools.EnsureDefaults(data);
            // Competitions are listed newest date first. If no stored competition has the Id of
            // the currently open one, the current one is put in front, so it becomes the
            // preselected entry.
            var competitions = data.Competitions.Where(x => x != null).OrderByDescending(x => x.Date).ToList();
            if (current != null && !competitions.Any(x => x.Id == current.Id)) competitions.Insert(0, current);
            // This is only reached when there is no non-null stored competition and current is
            // null.
            if (competitions.Count == 0)
            {
                W500Localization.ShowMessage(
                    "Bitte zuerst einen Wettkampf anlegen und speichern.");
                return;
            }

            // This one settings object is shared by the template handlers and the default output
            // mode below. The save and delete handlers change it and write it back at once.
            W2007CommunicationSettings communication = W2007CommunicationStorage.Load(dataDirectory);
            using (Form wizard = new Form())
            {
                wizard.Text = "8.1 " + W2007Text.T("Neue Einladung erstellen") + " – W-1.1.3.1";
                wizard.StartPosition = FormStartPosition.CenterParent;
                wizard.Size = new Size(1280, 850);
                wizard.MinimumSize = new Size(1040, 700);

                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                TabPage contentTab = new TabPage(W2007Text.T("Wettkampf und Inhalt"));
                TabPage clubsTab = new TabPage(W2007Text.T("Vereine auswählen"));
                TabPage previewTab = new TabPage(W2007Text.T("Vorschau und Ausgabe"));
                tabs.TabPages.Add(contentTab);
                tabs.TabPages.Add(clubsTab);
                tabs.TabPages.Add(previewTab);

                // The four columns are caption, field, caption, field. With FixedSize growth the
                // table will not add rows, so RowCount 13 must cover rows 0 to 12 used below; a
                // new field needs RowCount and a RowStyle raised as well.
                TableLayoutPanel contentTable = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    Padding = new Padding(14),
                    ColumnCount = 4,
                    RowCount = 13,
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize
                };
                contentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
                contentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                contentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
                contentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // Rows 0 to 9 are 40 pixels high, then come the two multi-line texts and the
                // template bar. The RowStyles order must match the row indexes passed to the row
                // helpers.
                for (int rowIndex = 0; rowIndex < 10; rowIndex++)
                {
                    contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                }
                contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 100)); // Einladungstext
                contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 120)); // E-Mail-Text
                contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); // Vorlagenleiste

                ComboBox competitionBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (CompetitionRecord competition in competitions) competitionBox.Items.Add(competition);
                // Index 0 always exists because the empty list returned above. The items are
                // CompetitionRecord objects, so loadCompetition can cast SelectedItem back.
                competitionBox.SelectedIndex = 0;
                DateTimePicker date = new DateTimePicker { Dock = DockStyle.Left, Width = 170, Format = DateTimePickerFormat.Short };
                TextBox start = new TextBox { Dock = DockStyle.Fill };
                // The deadline starts unchecked; the check box shown by ShowCheckBox marks whether
                // a deadline is set at all.
                DateTimePicker deadline = new DateTimePicker { Dock = DockStyle.Left, Width = 200, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
                TextBox venue = new TextBox { Dock = DockStyle.Fill };
                TextBox address = new TextBox { Dock = DockStyle.Fill };
                TextBox disciplines = new TextBox { Dock = DockStyle.Fill };
                TextBox fee = new TextBox { Dock = DockStyle.Fill };
                TextBox payment = new TextBox { Dock = DockStyle.Fill };
                TextBox contact = new TextBox { Dock = DockStyle.Fill };
                TextBox reply = new TextBox { Dock = DockStyle.Fill };
                TextBox notes = new TextBox { Dock = DockStyle.Fill };
                TextBox subject = new TextBox { Dock = DockStyle.Fill };
                TextBox invitationText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
                TextBox mailBody = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };

                ComboBox templateBox = new ComboBox { Width = 270, DropDownStyle = ComboBoxStyle.DropDownList };
                // The handlers below cast SelectedItem to W2007InvitationTemplateRecord. An item
                // of any other type gives null there, and then no template is applied.
                foreach (W2007InvitationTemplateRecord t in communication.Templates) templateBox.Items.Add(W2007Text.LocalizeBuiltIn(t));
                if (templateBox.Items.Count > 0) templateBox.SelectedIndex = 0;
                FlowLayoutPanel templateRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                Button applyTemplate = MakeButton("Vorlage anwenden", null, false);
                Button saveTemplate = MakeButton("Als eigene Vorlage speichern", null, false);
                Button deleteTemplate = MakeButton("Eigene Vorlage löschen", null, false);
                templateRow.Controls.Add(templateBox);
                templateRow.Controls.Add(applyTemplate);
                templateRow.Controls.Add(saveTemplate);
                templateRow.Controls.Add(deleteTemplate);

                AddW2007WideRow(contentTable, 0, W2007Text.T("Wettkampf"), competitionBox);
                AddW2007PairRow(contentTable, 1, "Datum", date, W2007Text.T("Beginn"), start);
                AddW2007PairRow(contentTable, 2, W2007Text.T("Meldeschluss"), deadline, W2007Text.T("Startgeld"), fee);
                AddW2007WideRow(contentTable, 3, W2007Text.T("Austragungsort"), venue);
                AddW2007WideRow(contentTable, 4, W2007Text.T(""), address);
                AddW2007WideRow(contentTable, 5, W2007Text.T("Disziplinen"), disciplines);
                AddW2007WideRow(contentTable, 6, "Zahlungsangaben", payment);
                AddW2007PairRow(contentTable, 7, W2007Text.T("Ansprechpartner"), contact, W2007Text.T("Antwort-E-Mail"), reply);
                AddW2007WideRow(contentTable, 8, W2007Text.T("Zusätzliche Hinweise"), notes);
                AddW2007WideRow(contentTable, 9, W2007Text.T("Betreff"), subject);
                AddW2007WideRow(contentTable, 10, W2007Text.T("Einladungstext"), invitationText);
                AddW2007WideRow(contentTable, 11, W2007Text.T("E-Mail-Text"), mailBody);
                AddW2007WideRow(contentTable, 12, "Vorlage", templateRow);
                W5209ResponsiveLayout.BindWrappedFlowHeight(templateRow, 52);

                contentTab.Controls.Add(contentTable);

                // Every field is reset from the competition, so text typed earlier is lost on each
                // change of selection. A Date of DateTime.MinValue becomes today, and the deadline
                // is set to that date and unchecked. Code "A1" with name "B" gives the discipline
                // line "A1 B"; if both are empty the trimmed "" is filtered out and the field
                // stays empty. The reply address is reread from the stored settings on each call,
                // and the template is applied last, so it overwrites subject and both texts.
                Action loadCompetition = () =>
                {
                    CompetitionRecord record = competitionBox.SelectedItem as CompetitionRecord;
                    if (record == null) return;
                    date.Value = record.Date == DateTime.MinValue ? DateTime.Today : record.Date;
                    deadline.Value = date.Value.Date;
                    deadline.Checked = false;
                    start.Text = "";
                    venue.Text = record.Location ?? "";
                    address.Text = "";
                    fee.Text = "";
                    payment.Text = "";
                    disciplines.Text = string.Join(Environment.NewLine, new[] { (record.DisciplineCode + " " + record.DisciplineName).Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
                    contact.Text = record.Director ?? "";
                    reply.Text = W1800Storage.LoadSettings(dataDirectory).ReplyToEmail;
                    ApplyW2007Template(templateBox.SelectedItem as W2007InvitationTemplateRecord, record, subject, invitationText, mailBody);
                };
                competitionBox.SelectedIndexChanged += (s, ev) => { loadCompetition(); };
                // SelectedIndex was set before this handler was attached, so this direct call is
                // what fills the fields the first time.
                loadCompetition();

                // Applying again overwrites any edits in subject, invitation text and mail body.
                applyTemplate.Click += (s, ev) => ApplyW2007Template(templateBox.SelectedItem as W2007InvitationTemplateRecord, competitionBox.SelectedItem as CompetitionRecord, subject, invitationText, mailBody);
                // A blank or cancelled name does nothing. A user template with the same trimmed
                // name (ignoring case under the current culture) is removed from the stored list
                // before the new one is added, while built-in templates are never removed here.
                // The settings are saved before the combobox is updated.
                saveTemplate.Click += (s, ev) =>
                {
                    string name = PromptW2007TemplateName(wizard);
                    if (string.IsNullOrWhiteSpace(name)) return;
                    W2007InvitationTemplateRecord template = new W2007InvitationTemplateRecord { Name = name.Trim(), Subject = subject.Text, InvitationText = invitationText.Text, MailBody = mailBody.Text, BuiltIn = false };
                    communication.Templates.RemoveAll(x => x != null && x.BuiltIn == false && string.Equals(x.Name, template.Name, StringComparison.CurrentCultureIgnoreCase));
                    communication.Templates.Add(template);
                    W2007CommunicationStorage.Save(dataDirectory, communication);
                    templateBox.Items.Add(template);
                    templateBox.SelectedItem = template;
                };
                // No selection and built-in templates are refused with a message. Removal goes by
                // Id, the file is saved, and then the first remaining entry is selected.
                deleteTemplate.Click += (s, ev) =>
                {
                    W2007InvitationTemplateRecord selected = templateBox.SelectedItem as W2007InvitationTemplateRecord;
                    if (selected == null || selected.BuiltIn) { W500Localization.ShowMessage("Nur selbst gespeicherte Vorlagen können gelöscht werden."); return; }
                    communication.Templates.RemoveAll(x => x != null && x.Id == selected.Id);
                    W2007CommunicationStorage.Save(dataDirectory, communication);
                    templateBox.Items.Remove(selected);
                    if (templateBox.Items.Count > 0) templateBox.SelectedIndex = 0;
                };

                // The club tab has three rows: the search bar, the grid taking the remaining
                // height, and the button bar.
                TableLayoutPanel clubTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                clubTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                clubTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                clubTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                TextBox search = new TextBox { Width = 520 };
                W2007ControlExtensions.PlaceholderTextCompat(search, "Verein, Ort, Verband oder E-Mail suchen");
                ComboBox clubFederation = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
                clubFederation.Items.Add("Alle Verbände");
                // Only active clubs with a non-blank federation contribute. Duplicates that differ
                // only in case collapse to the first one seen, and "Alle Verbände" stays at index
                // 0 as the no-filter entry.
                foreach (string federation in data.ClubDirectory.Where(x => x != null && x.Active).Select(x => x.Federation).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x)) clubFederation.Items.Add(federation);
                clubFederation.SelectedIndex = 0;
                FlowLayoutPanel searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                searchRow.Controls.Add(search);
                searchRow.Controls.Add(new Label { Text = "Verband", AutoSize = true, Margin = new Padding(18, 8, 4, 0) });
                searchRow.Controls.Add(clubFederation);
                DataGridView clubGrid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                clubGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = W2007Text.T("Auswahl"), FillWeight = 35 });
                clubGrid.Columns.Add("Club", W2007Text.T("Verein"));
                clubGrid.Columns.Add("City", "Ort");
                clubGrid.Columns.Add("Email", "E-Mail");
                clubGrid.Columns.Add("Contact", W2007Text.T("Kontakt"));
                clubGrid.Columns.Add("Preferred", W2007Text.T("Versandart"));
                LoadW2007ClubGrid(clubGrid);
                // Rows are hidden instead of removed, so check marks on hidden rows are kept. Both
                // the search text and the joined name, city, federation and e-mail pass through
                // SearchKey before the substring test, and a blank search matches every row.
                Action applyClubFilter = () =>
                {
                    string filter = W31ClubDirectoryTools.SearchKey(search.Text);
                    string selectedFederation = Convert.ToString(clubFederation.SelectedItem);
                    foreach (DataGridViewRow row in clubGrid.Rows)
                    {
                        ClubDirectoryRecord club = row.Tag as ClubDirectoryRecord;
                        if (club == null) continue;
                        bool matchesText = string.IsNullOrWhiteSpace(filter) || W31ClubDirectoryTools.SearchKey(club.Name + " " + club.City + " " + club.Federation + " " + W2007ClubEmail(club)).Contains(filter);
                        bool matchesFederation = selectedFederation == "Alle Verbände" || string.Equals(club.Federation, selectedFederation, StringComparison.CurrentCultureIgnoreCase);
                        row.Visible = matchesText && matchesFederation;
                    }
                };
                search.TextChanged += (s, ev) => applyClubFilter();
                clubFederation.SelectedIndexChanged += (s, ev) => applyClubFilter();
                FlowLayoutPanel clubButtons = new FlowLayoutPanel { Dock = DockStyle.Fill };
                // Only rows visible under the current filter are checked; the clear button below
                // unchecks every row, hidden ones included.
                Button allClubs = MakeButton("Alle sichtbaren auswählen", (s, ev) => { foreach (DataGridViewRow row in clubGrid.Rows) if (row.Visible) row.Cells["Selected"].Value = true; }, false);
                Button noClubs = MakeButton("Auswahl aufheben", (s, ev) => { foreach (DataGridViewRow row in clubGrid.Rows) row.Cells["Selected"].Value = false; }, false);
                // Reloading the grid after editing the directory rebuilds every row unchecked, so
                // earlier selections are lost; the filter is then applied again to the new rows.
                Button manageClubs = MakeButton("Vereine bearbeiten/anlegen", (s, ev) => { ShowClubDirectory(); LoadW2007ClubGrid(clubGrid); applyClubFilter(); }, false);
                clubButtons.Controls.Add(allClubs); clubButtons.Controls.Add(noClubs); clubButtons.Controls.Add(manageClubs);
                clubTable.Controls.Add(searchRow, 0, 0);
                clubTable.Controls.Add(clubGrid, 0, 1);
                clubTable.Controls.Add(clubButtons, 0, 2);
                W5209ResponsiveLayout.BindWrappedFlowHeight(searchRow, 48);
                W5209ResponsiveLayout.BindWrappedFlowHeight(clubButtons, 52);
                clubsTab.Controls.Add(clubTable);

                // Six 58-pixel rows are followed by one filling row. The package check box sits in
                // row 1 without a caption, and the info text spans both columns of row 3.
                TableLayoutPanel preview = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 7 };
                preview.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
                preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int rowIndex = 0; rowIndex < 6; rowIndex++) preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                preview.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                ComboBox mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                mode.Items.Add(W2007Text.T("Über mein normales E-Mail-Programm"));
                mode.Items.Add(W2007Text.T("Nur PDF-Einladungen erstellen"));
                // Only a stored default of exactly "PDF" preselects the PDF-only entry (index 1).
                mode.SelectedIndex = communication.DefaultOutputMode == "PDF" ? 1 : 0;
                CheckBox createWsxPackages = new CheckBox { Dock = DockStyle.Fill, Text = W2007Text.T("Zusätzlich W-zu-W-Pakete erstellen"), Checked = true };
                Label previewInfo = new Label
                {
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    TextAlign = ContentAlignment.TopLeft,
                    Text = "W stellt Einladungen ausschließlich lokal bereit. Beim normalen E-Mailprogramm öffnet W je Verein einen Entwurf; erst Sie lösen dort den Versand aus. Empfängeradressen anderer Vereine bleiben unsichtbar."
                };
                AddW2007Row(preview, 0, W2007Text.T("Versandart"), mode);
                preview.Controls.Add(createWsxPackages, 1, 1);
                preview.Controls.Add(previewInfo, 0, 3);
                preview.SetColumnSpan(previewInfo, 2);
                previewTab.Controls.Add(preview);

                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                // Back closes the whole wizard without creating anything; it does not step between
                // tabs.
                Button back = MakeButton("← " + W2007Text.T("Zurück"), (s, ev) => wizard.Close(), false);
                Button showPreview = MakeButton(W2007Text.T("Vorschau anzeigen"), null, false);
                Button create = MakeButton(W2007Text.T("Einladungen jetzt erstellen"), null, true);
                // The campaign is built from the current control values. A null result leaves the
                // wizard open and shows no preview.
                showPreview.Click += (s, ev) =>
                {
                    InvitationCampaignRecord campaign = BuildW2007Campaign(competitionBox, date, start, deadline, venue, address, disciplines, fee, payment, contact, reply, notes, subject, invitationText, mailBody, mode, createWsxPackages, clubGrid);
                    if (campaign == null) return;
                    ShowTextPreview(W2007Text.T("Vorschau anzeigen"), W2007CampaignPreview(campaign));
                };
                // The run is built again here, so edits made after a preview are included. The
                // confirmation defaults to No (Button2), and the wizard only closes after
                // ExecuteW2007Campaign has returned.
                create.Click += (s, ev) =>
                {
                    InvitationCampaignRecord campaign = BuildW2007Campaign(competitionBox, date, start, deadline, venue, address, disciplines, fee, payment, contact, reply, notes, subject, invitationText, mailBody, mode, createWsxPackages, clubGrid);
                    if (campaign == null) return;
                    if (W500Localization.ShowMessage(W2007CampaignPreview(campaign) + "\r\n\r\nJetzt genau für diese Vereine erstellen?", "8.4 Vorschau und Freigabe", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    ExecuteW2007Campaign(campaign);
                    wizard.Close();
                };
                // With RightToLeft flow the first control added sits rightmost: back, then create,
                // then preview on the left.
                bottom.Controls.Add(back); bottom.Controls.Add(create); bottom.Controls.Add(showPreview);
                wizard.Controls.Add(tabs); wizard.Controls.Add(bottom);
                W5209ResponsiveLayout.BindWrappedFlowHeight(bottom, 64);
                // The dialog result is not used; all work happens in the button handlers.
                W400ThemeManager.ShowDialogPrepared(wizard, this);
            }
        }

        /// <summary>
        /// A two-column row: caption in column 0 and control in column 1. The 7-pixel top and
        /// bottom margins are applied to each control placed by these helpers.
        /// </summary>
        private void AddW2007Row(TableLayoutPanel table, int row, string caption, Control control)
        {
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = caption }, 0, row);
            control.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// The control spans columns 1 to 3 of the four-column content table. AutoEllipsis shortens
        /// captions too long for the 150-pixel caption column.
        /// </summary>
        private void AddW2007WideRow(TableLayoutPanel table, int row, string caption, Control control)
        {
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = caption, AutoEllipsis = true }, 0, row);
            control.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(control, 1, row);
            table.SetColumnSpan(control, 3);
        }

        /// <summary>
        /// Fills all four columns: left caption and control in columns 0 and 1, right caption and
        /// control in columns 2 and 3.
        /// </summary>
        private void AddW2007PairRow(TableLayoutPanel table, int row, string leftCaption, Control leftControl, string rightCaption, Control rightControl)
        {
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = leftCaption, AutoEllipsis = true }, 0, row);
            leftControl.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(leftControl, 1, row);
            table.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = rightCaption, AutoEllipsis = true }, 2, row);
            rightControl.Margin = new Padding(3, 7, 3, 7);
            table.Controls.Add(rightControl, 3, row);
        }

        /// <summary>
        /// Rows are rebuilt from the active clubs ordered by name. The values passed to Rows.Add
        /// must follow the column order Selected, Club, City, Email, Contact, Preferred, and the
        /// Tag keeps the record for the filter. A blank address shows the no-address text and one
        /// rejected by W2007IsValidEmail gets the "UNGÜLTIG: " prefix; rejected rows are drawn in
        /// dark red.
        /// </summary>
        private void LoadW2007ClubGrid(DataGridView clubGrid)
        {
            if (clubGrid == null) return;
            clubGrid.Rows.Clear();
            foreach (ClubDirectoryRecord club in data.ClubDirectory.Where(x => x != null && x.Active).OrderBy(x => x.Name))
            {
                string email = W2007ClubEmail(club);
                string displayEmail = string.IsNullOrWhiteSpace(email) ? W2007Text.T("Keine E-Mail-Adresse") : W2007IsValidEmail(email) ? email : "UNGÜLTIG: " + email;
                int index = clubGrid.Rows.Add(false, club.Name, club.City, displayEmail, club.ContactName, club.PreferredDispatch);
                clubGrid.Rows[index].Tag = club;
                if (!W2007IsValidEmail(email)) clubGrid.Rows[index].DefaultCellStyle.ForeColor = Color.DarkRed;
            }
        }

        /// <summary>
        /// Nothing changes when template or competition is null. In each of the three texts only
        /// {Wettkampf} and {Veranstalter} are replaced, with null names becoming empty; for example
        /// "Einladung {Wettkampf}" with Name "Pokal" becomes "Einladung Pokal".
        /// </summary>
        private void ApplyW2007Template(W2007InvitationTemplateRecord template, CompetitionRecord competition, TextBox subject, TextBox invitationText, TextBox mailBody)
        {
            if (template == null || competition == null) return;
            subject.Text = (template.Subject ?? "").Replace("{Wettkampf}", competition.Name ?? "").Replace("{Veranstalter}", competition.HostClub ?? "");
            invitationText.Text = (template.InvitationText ?? "").Replace("{Wettkampf}", competition.Name ?? "").Replace("{Veranstalter}", competition.HostClub ?? "");
            mailBody.Text = (template.MailBody ?? "").Replace("{Wettkampf}", competition.Name ?? "").Replace("{Veranstalter}", competition.HostClub ?? "");
        }

        /// <summary>
        /// On OK the trimmed text is returned and on cancel ""; a name of only spaces also comes
        /// back as "", which the save handler treats like a cancel.
        /// </summary>
        private string PromptW2007TemplateName(IWin32Window owner)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "Eigene Vorlage speichern";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(520, 150);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                TextBox name = new TextBox { Dock = DockStyle.Top, Margin = new Padding(14) };
                Panel top = new Panel { Dock = DockStyle.Top, Height = 65, Padding = new Padding(14) };
                top.Controls.Add(name);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Speichern", null, true);
                Button cancel = MakeButton("Abbrechen", null, false);
                ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
                dialog.Controls.Add(top); dialog.Controls.Add(buttons);
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                if (W400ThemeManager.ShowDialogPrepared(dialog, owner) == DialogResult.OK) return name.Text.Trim();
            }
            return "";
        }
    }
}
