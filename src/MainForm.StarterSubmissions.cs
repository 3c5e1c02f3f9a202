/*
 * Exchanges starter lists with other clubs through package files. A guest club picks a stored
 * invitation, ticks its members and writes a submission package. A host club reads submission
 * packages and catalog additions back into its own data. Each import works in the same order: a
 * text preview with counts, a Yes/No confirmation, a safety backup file, an in-memory XML clone of
 * the data, then the changes and a save. If applying or saving fails, the clone is passed to the
 * recovery routine and the error is rethrown. Start registrations are keyed as "wsx-" plus the
 * entry's record id, so a later package with a higher revision updates the same registration
 * instead of adding another one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW {
    public partial class MainForm : Form {
        /// <summary>
        /// Lets the user choose one stored invitation package. It returns null when the store holds
        /// no invitation, when the dialog is cancelled, or when the selected item does not wrap a
        /// package.
        /// </summary>
        private W1800StarterPackage SelectW1800Invitation() {
            // Null entries and packages of any type other than "Invitation" are left out. Sorting
            // by CreatedAt descending puts the newest invitation at index 0, so it is the one
            // preselected.
            var invitations = W1800Storage.LoadExchangeStore(dataDirectory)
                .Invitations.Where(x => x != null && x.PackageType == "Invitation")
                .OrderByDescending(x => x.CreatedAt).ToList();
            if (invitations.Count == 0) {
                W500Localization.ShowMessage("Es wurde noch kein Einladungspaket eingelesen.");
                return null;
            }
            using (Form dialog = new Form()) {
                dialog.Text = W1800Text.T("Einladung auswählen");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new System.Drawing.Size(780, 190);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                ComboBox choice = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Height = 34 };
                foreach (var invitation in invitations)
                    choice.Items.Add(new W1800PackageChoice(invitation));
                // Index 0 always exists here, because an empty list has already returned above.
                choice.SelectedIndex = 0;
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button accept = MakeButton(W1800Text.T("Übernehmen"), null, true);
                Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false);
                accept.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                actions.Controls.Add(cancel); actions.Controls.Add(accept);
                dialog.Controls.Add(choice); dialog.Controls.Add(actions);
                dialog.AcceptButton = accept; dialog.CancelButton = cancel;
                // The selection is read inside the using block, while the combo box still belongs
                // to the undisposed dialog; W1800PackageChoice is the item that carries the
                // package for display.
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) == DialogResult.OK) {
                    W1800PackageChoice selected = choice.SelectedItem as W1800PackageChoice;
                    return selected == null ? null : selected.Package;
                }
            }
            return null;
        }
        /// <summary>
        /// Builds a submission package from the active, non-demo members the user ticks for the
        /// chosen invitation. It saves the package file and records both the submission and the
        /// updated invitation in the exchange store.
        /// </summary>
        private void CreateW1800SubmissionPackage() {
            W1800StarterPackage invitation = SelectW1800Invitation();
            if (invitation == null) return;
            // DateTime.MinValue stands for no deadline. The comparison uses whole dates, so the
            // deadline day itself is still open. After the deadline the user must answer Yes to go
            // on, and the default button is No.
            if (invitation.Deadline != DateTime.MinValue && DateTime.Today > invitation.Deadline.Date &&
                W500Localization.ShowMessage("Die Meldefrist ist abgelaufen. Trotzdem eine Meldung erstellen?", "Meldefrist", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // The grid lists members sorted by last name and then by first name; if none qualify,
            // no dialog is shown at all.
            var members = data.Members.Where(x => x != null && x.Active && !x.IsDemo).OrderBy(x => x.LastName).ThenBy(x => x.FirstName).ToList();
            if (members.Count == 0) { W500Localization.ShowMessage("Es sind keine aktiven Mitglieder vorhanden."); return; }
            using (Form form = new Form()) {
                form.Text = W1800Text.T("Schützen melden") + " - " + invitation.CompetitionName;
                form.StartPosition = FormStartPosition.CenterParent; form.Size = new System.Drawing.Size(1180, 760); form.MinimumSize = new System.Drawing.Size(900, 600);
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                DataGridViewCheckBoxColumn checkColumn = new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = W1800Text.T("Melden"), FillWeight = 45 };
                grid.Columns.Add(checkColumn); grid.Columns.Add("Name", W1800Text.T("Schütze")); grid.Columns.Add("Club", W1800Text.T("Verein"));
                DataGridViewComboBoxColumn disciplineColumn = new DataGridViewComboBoxColumn { Name = "Discipline", HeaderText = W1800Text.T("Disziplin"), FlatStyle = FlatStyle.Flat };
                // The combo columns offer only the values the invitation allows, so a cell cannot
                // hold a discipline, class or start outside those lists.
                foreach (string item in invitation.AllowedDisciplines) disciplineColumn.Items.Add(item);
                grid.Columns.Add(disciplineColumn);
                DataGridViewComboBoxColumn classColumn = new DataGridViewComboBoxColumn { Name = "Class", HeaderText = W1800Text.T("Klasse"), FlatStyle = FlatStyle.Flat };
                foreach (string item in invitation.AllowedClasses) classColumn.Items.Add(item); grid.Columns.Add(classColumn);
                DataGridViewComboBoxColumn startColumn = new DataGridViewComboBoxColumn { Name = "Start", HeaderText = W1800Text.T("Start"), FlatStyle = FlatStyle.Flat };
                foreach (string item in invitation.AllowedStarts) startColumn.Items.Add(item); grid.Columns.Add(startColumn);
                grid.Columns.Add("Team", W1800Text.T("")); grid.Columns.Add("Status", W1800Text.T("Meldestatus"));
                foreach (MemberRecord member in members) {
                    // Cell values follow the column order: unchecked, name, club, first allowed
                    // discipline, class and start, empty team, and status "neu". An empty allowed
                    // list gives an empty cell. The row's Tag keeps the member for the create
                    // step.
                    int rowIndex = grid.Rows.Add(false, member.FullName, member.Club,
                        invitation.AllowedDisciplines.FirstOrDefault() ?? "", invitation.AllowedClasses.FirstOrDefault() ?? "", invitation.AllowedStarts.FirstOrDefault() ?? "", "", "neu");
                    grid.Rows[rowIndex].Tag = member;
                }
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft };
                Button create = MakeButton(W1800Text.T("Meldedatei erstellen"), null, true);
                Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false);
                cancel.Click += delegate { form.Close(); };
                create.Click += delegate {
                    // A revision of zero or below is raised to 1. A missing competition id is
                    // filled from LocalCompetitionId, or else from the competition name. Both
                    // changes are made on the invitation object itself, which is written back into
                    // the exchange store further down.
                    if (invitation.Revision <= 0) invitation.Revision = 1;
                    if (string.IsNullOrWhiteSpace(invitation.CompetitionId)) invitation.CompetitionId = string.IsNullOrWhiteSpace(invitation.LocalCompetitionId) ? invitation.CompetitionName : invitation.LocalCompetitionId;
                    // The package copies the invitation's competition, host and rule data and gets
                    // a fresh id. ParentPackageId links it to the invitation, and the local club
                    // is set as guest. The three allowed lists are copied into new lists, so later
                    // edits to one side do not reach the other.
                    W1800StarterPackage package = new W1800StarterPackage {
                        FormatVersion = W1800StandardInfo.FormatVersion, PackageId = Guid.NewGuid().ToString("N"),
                        ParentPackageId = invitation.PackageId, PackageType = "Submission", CreatorApp = W1800StandardInfo.CreatorApp,
                        CreatorVersion = W1800StandardInfo.ApplicationVersion, CreatedAt = DateTime.Now, Revision = invitation.Revision,
                        Author = data.TrainerName, Location = invitation.Location, CompetitionId = invitation.CompetitionId, CompetitionName = invitation.CompetitionName,
                        CompetitionDate = invitation.CompetitionDate, EntryDeadline = invitation.Deadline == default(DateTime) ? "" : W1800Date.Text(invitation.Deadline),
                        WithdrawalDeadline = invitation.WithdrawalDeadline,
                        HostClubName = invitation.HostClubName, HostClubId = invitation.HostClubId, HostClubNumber = invitation.HostClubNumber,
                        Federation = invitation.Federation, Disciplines = invitation.Disciplines, TargetSystems = invitation.TargetSystems,
                        OfficialConditions = invitation.OfficialConditions, AllowedDisciplines = new List<string>(invitation.AllowedDisciplines),
                        AllowedClasses = new List<string>(invitation.AllowedClasses), AllowedStarts = new List<string>(invitation.AllowedStarts),
                        SourceSystem = invitation.SourceSystem, SourceFile = invitation.Filename,
                        GuestClubName = data.Settings.DefaultHostClub, GuestClubId = W1800Storage.LoadSettings(dataDirectory).LocalClubId, ReturnType = "Submission"
                    };
                    foreach (DataGridViewRow row in grid.Rows) {
                        // Only ticked rows become entries; Convert.ToBoolean turns a null cell
                        // into false. Rows without a member in their Tag are skipped.
                        if (!Convert.ToBoolean(row.Cells["Selected"].Value)) continue;
                        MemberRecord member = row.Tag as MemberRecord; if (member == null) continue;
                        string classCode = Convert.ToString(row.Cells["Class"].Value);
                        string startLabel = Convert.ToString(row.Cells["Start"].Value);
                        // The row's discipline, class and start are matched against the
                        // invitation's offerings. The class is compared case-insensitively in the
                        // current culture. The start matches the offering's label or its key, both
                        // case-insensitively.
                        var offering = invitation.ClassStartOfferings.FirstOrDefault(x => x != null && x.DisciplineCode == Convert.ToString(row.Cells["Discipline"].Value) &&
                            string.Equals(x.ClassCode, classCode, StringComparison.CurrentCultureIgnoreCase) &&
                            (string.Equals(x.StartLabel, startLabel, StringComparison.OrdinalIgnoreCase) || string.Equals(x.StartKey, startLabel, StringComparison.OrdinalIgnoreCase)));
                        // When an offering matches, its StartKey replaces the label, so the entry
                        // stores the key. When none matches, the cell text is kept as it is.
                        if (offering != null) startLabel = offering.StartKey;
                        // Each entry gets two fresh ids. ExternalMemberId is "member:" plus the
                        // local member id, which the host side can use to recognise the same
                        // member on a later import. A member without a club falls back to the
                        // settings' DefaultHostClub.
                        W1800StarterEntry entry = new W1800StarterEntry {
                            ExchangeRecordId = Guid.NewGuid().ToString("N"), RecordId = Guid.NewGuid().ToString("N"), MemberId = member.Id, ExternalMemberId = "member:" + member.Id,
                            FirstName = member.FirstName, LastName = member.LastName, DateOfBirth = member.BirthDate,
                            Gender = member.Gender, ClubName = string.IsNullOrWhiteSpace(member.Club) ? data.Settings.DefaultHostClub : member.Club,
                            Discipline = Convert.ToString(row.Cells["Discipline"].Value), ClassName = classCode, StartLabel = startLabel, Team = Convert.ToString(row.Cells["Team"].Value),
                            Status = "" + invitation.CompetitionId + ":" + invitation.DisciplineKey(Convert.ToString(row.Cells["Discipline"].Value)) + ":" +
                                package.ClassKey(classCode) + ":" + package.StartKey(startLabel)
                        };
                        // The entry leaves with status "offen", the same state the audit details
                        // name.
                        entry.Status = "offen";
                        package.Entries.Add(entry);
                    }
                    // With no row ticked, nothing is saved and the dialog stays open, so the user
                    // can correct the selection.
                    if (package.Entries.Count == 0) { W500Localization.ShowMessage("Es wurde kein Schütze ausgewählt."); return; }
                    // The reservation is added to the invitation before the invitation is put back
                    // into the store, so the stored copy carries it.
                    invitation.GuestClubReservations.Add(new W1800GuestReservation { ClubId = package.GuestClubId, ClubName = package.GuestClubName, PackageId = package.PackageId, State = "Meldung erstellt", UpdatedAt = package.CreatedAt });
                    // The package file is written first. The exchange store is then reloaded from
                    // disk, and the result is saved back after the invitation, submission and
                    // audit record are in place.
                    W1800Storage.SaveStarterPackage(dataDirectory, package);
                    W1800ExchangeStoreData exchangeStore = W1800Storage.LoadExchangeStore(dataDirectory);
                    if (string.IsNullOrWhiteSpace(invitation.Id)) invitation.Id = invitation.PackageId;
                    // Every stored copy with the same PackageId is removed before the invitation
                    // is added again, so the store keeps exactly one, current version of it.
                    exchangeStore.Invitations.RemoveAll(existing => existing != null && existing.PackageId == invitation.PackageId);
                    exchangeStore.Invitations.Add(invitation);
                    exchangeStore.Submissions.Add(package);
                    exchangeStore.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung erzeugt", PackageId = package.PackageId, ParentPackageId = package.ParentPackageId, CompetitionId = package.CompetitionId, ClubName = package.GuestClubName, Revision = package.Revision, NewRecords = package.Entries.Count, Details = "Einladungen " + invitation.PackageId + "; Status offen" });
                    W1800Storage.SaveExchangeStore(dataDirectory, exchangeStore);
                    // The returned number of created memberships decides whether the main data
                    // needs saving as well.
                    int confirmedMemberships = ClubDirectoryService.CreateConfirmedMembershipsFromSubmission(data, package);
                    if (confirmedMemberships > 0) SaveData();
                    W500Localization.ShowMessage((W1800Text.T("Startermeldung erzeugt") + ":\n" + package.Filename + (confirmedMemberships > 0 ? "\n" + confirmedMemberships + " automatische Vereinszuordnungen geführt." : "")).Replace("{confirmedMemberships}", confirmedMemberships.ToString()));
                    form.Close();
                };
                actions.Controls.Add(cancel); actions.Controls.Add(create); form.Controls.Add(grid); form.Controls.Add(actions);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
        /// <summary>
        /// Reads one or more .wsx submission files. Each file is checked, previewed, confirmed and
        /// applied on its own, so a rejected or declined file does not stop the files after it.
        /// </summary>
        private void ImportW1800SubmissionPackages() {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "W-Starteraustausch (*.wsx)|*.wsx", Multiselect = true, Title = W1800Text.T("Starterliste einlesen") }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // These are running totals over all files. A declined file adds all its entries to
                // skipped, and a rejected file adds 1.
                int imported = 0, updated = 0, removed = 0, skipped = 0;
                foreach (string filename in dialog.FileNames) {
                    try {
                        W1800StarterPackage package = W1800Storage.LoadStarterPackage(filename);
                        // A wrong package type or an unknown competition id raises
                        // InvalidDataException. The outer catch then rejects the file and writes
                        // an audit record.
                        if (package.PackageType != "Submission") throw new InvalidDataException("Die Datei ist keine Startermeldung.");
                        CompetitionRecord competition = data.Competitions.FirstOrDefault(x => x != null && x.Id == package.CompetitionId);
                        if (competition == null) throw new InvalidDataException("Die Wettkampfkennung ist in diesem W-Datenbestand unbekannt.");
                        StringBuilder preview = new StringBuilder();
                        int pendingNew = 0, pendingUpdated = 0, pendingRemoved = 0, pendingSkipped = 0;
                        // This first pass only classifies the entries and changes no data. It
                        // follows the same rules as ApplyW1800StarterEntry, so the counts shown
                        // match what applying will do.
                        foreach (W1800StarterEntry entry in package.Entries) {
                            string registrationId = "wsx-" + entry.RecordId;
                            StartRegistration existing = data.StartRegistrations.FirstOrDefault(x => x != null && x.Id == registrationId);
                            string decision;
                            // The cases are checked in this order. A same or older revision is
                            // skipped. A withdrawal "abgemeldet" removes an existing registration,
                            // or is skipped when there is none. Anything else is new or a change.
                            // Example: an existing registration at revision 2 skips an entry at
                            // revision 2 and is changed by one at revision 3.
                            if (existing != null && existing.Revision >= entry.Revision) { decision = W500Localization.ProgramText("ÜBERSPRINGEN - gleiche/ältere Revision"); pendingSkipped++; }
                            else if (entry.Status == "abgemeldet") { decision = existing == null ? W500Localization.ProgramText("ÜBERSPRINGEN - keine vorhandene Meldung") : W500Localization.ProgramText("ABMELDEN"); if (existing == null) pendingSkipped++; else pendingRemoved++; }
                            else if (existing == null) { decision = W500Localization.ProgramText("NEU"); pendingNew++; }
                            else { decision = W500Localization.ProgramText("ÄNDERN"); pendingUpdated++; }
                            // Unknown members and values outside the package's allowed lists only
                            // add notes to the preview line; they do not block the import. An
                            // empty allowed list turns that particular check off.
                            if (!data.Members.Any(x => x != null && (x.Id == entry.MemberId || (!string.IsNullOrWhiteSpace(entry.ExternalMemberId) && x.ExternalId == entry.ExternalMemberId)))) decision += " | " + W500Localization.ProgramText("unbekannter Schütze - wird nach Bestätigung angelegt");
                            if (package.AllowedDisciplines.Count > 0 && !package.AllowedDisciplines.Contains(entry.Discipline)) decision += " | " + W500Localization.ProgramText("KONFLIKT Disziplin");
                            if (package.AllowedClasses.Count > 0 && !package.AllowedClasses.Contains(entry.ClassName)) decision += " | " + W500Localization.ProgramText("KONFLIKT Klasse");
                            if (package.AllowedStarts.Count > 0 && !package.AllowedStarts.Contains(entry.StartLabel)) decision += " | " + W500Localization.ProgramText("KONFLIKT Start");
                            preview.AppendLine(entry.FirstName + " " + entry.LastName + " | " + entry.Discipline + " | " + entry.ClassName + " | " + entry.StartLabel + " | " + decision);
                        }
                        string previewTitle = W500Localization.ProgramText("Importvorschau") + " - " + package.CompetitionName;
                        string previewText = W500Localization.ProgramText("Datei: ") + filename + "\r\n" + W500Localization.ProgramText("Wettkampfkennung: ") + package.CompetitionId + "\r\n" + W500Localization.ProgramText("Vereinskennung: ") + package.GuestClubId + "\r\n" + W500Localization.ProgramText("Revision: ") + package.Revision + "\r\n\r\n" + preview;
                        ShowTextPreview(previewTitle, previewText);
                        // Answering No counts all of this file's entries as skipped and moves on
                        // to the next file.
                        if (W500Localization.ShowMessage("Die Startermeldung enthält:\nNeu: " + pendingNew + "\nGeändert: " + pendingUpdated + "\nAbgemeldet: " + pendingRemoved + "\nÜbersprungen: " + pendingSkipped + "\n\nJetzt mit Sicherung und Transaktion übernehmen?", "Import bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { skipped += package.Entries.Count; continue; }
                        // The backup file is written before any change. The clone is the state
                        // that recovery receives if applying or saving fails.
                        string backupFilename = CreateW1703ImportSafetyBackup();
                        AppData before = CloneW1800AppData(data);
                        try {
                            // All entries are applied, then the linked update runs, then one save,
                            // all inside one try. Any failure hands the clone to
                            // RecoverFailedDataMutation and rethrows with its notice attached,
                            // which the outer catch reports as a rejected file.
                            foreach (W1800StarterEntry entry in package.Entries) ApplyW1800StarterEntry(package, competition, entry);
                            UpdateW2007FromSubmission(package);
                            SaveData();
                        }
                        catch (Exception saveError) { string recoveryNotice = RecoverFailedDataMutation(before, saveError, "Starterimport"); throw new InvalidOperationException(saveError.Message + recoveryNotice, saveError); }
                        // Only after a successful save is the submission recorded in the exchange
                        // store, with an audit record that holds the counts and the backup file
                        // name.
                        W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
                        store.Submissions.Add(package);
                        store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung übernommen", PackageId = package.PackageId, ParentPackageId = package.ParentPackageId, CompetitionId = package.CompetitionId, ClubName = package.GuestClubName, Revision = package.Revision, NewRecords = pendingNew, UpdatedRecords = pendingUpdated, RemovedRecords = pendingRemoved, SkippedRecords = pendingSkipped, SourceFile = filename, Details = "Sicherung: " + backupFilename });
                        W1800Storage.SaveExchangeStore(dataDirectory, store);
                        // The totals take the preview counts, which match what was applied because
                        // both passes use the same rules.
                        imported += pendingNew; updated += pendingUpdated; removed += pendingRemoved; skipped += pendingSkipped;
                    } catch (Exception ex) {
                        // The store is reloaded for each rejection, so the audit record is
                        // appended to the current contents on disk.
                        skipped++;
                        W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
                        store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung abgelehnt", SourceFile = filename, SkippedRecords = 1, Details = ex.Message });
                        W1800Storage.SaveExchangeStore(dataDirectory, store);
                        W500Localization.ShowMessage("Datei abgelehnt:\n" + filename + "\n\n" + ex.Message, "Starterimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                W500Localization.ShowMessage("Starterlistenimport abgeschlossen.\nNeu: " + imported + "\nGeändert: " + updated + "\nAbgemeldet: " + removed + "\nÜbersprungen/abgelehnt: " + skipped, "Starterlistenimport", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Applies one entry to the start registrations. Its id is "wsx-" plus RecordId, so
        /// importing the same record again reaches the same registration.
        /// </summary>
        private void ApplyW1800StarterEntry(W1800StarterPackage package, CompetitionRecord competition, W1800StarterEntry entry) {
            // An entry without a record id aborts the whole file, because the exception propagates
            // to the import's catch.
            if (entry == null || string.IsNullOrWhiteSpace(entry.RecordId)) throw new InvalidDataException("Eine Startermeldung besitzt keine Datensatzkennung.");
            string registrationId = "wsx-" + entry.RecordId;
            StartRegistration existing = data.StartRegistrations.FirstOrDefault(x => x != null && x.Id == registrationId);
            // Only a strictly newer revision changes an existing registration.
            if (existing != null && existing.Revision >= entry.Revision) return;
            // A withdrawal removes the registration if there is one and otherwise does nothing. It
            // never creates a member.
            if (entry.Status == "abgemeldet") { if (existing != null) data.StartRegistrations.Remove(existing); return; }
            // The member is found by local id, or by a non-empty external id. Otherwise a new
            // member is created with the entry's id or a new GUID and a revision of at least 1,
            // and the member's club is registered through AddClub.
            MemberRecord member = data.Members.FirstOrDefault(x => x != null && (x.Id == entry.MemberId || (!string.IsNullOrWhiteSpace(entry.ExternalMemberId) && x.ExternalId == entry.ExternalMemberId)));
            if (member == null) {
                member = new MemberRecord { Id = string.IsNullOrWhiteSpace(entry.MemberId) ? Guid.NewGuid().ToString("N") : entry.MemberId, ExternalId = entry.ExternalMemberId, FirstName = entry.FirstName, LastName = entry.LastName, Club = entry.ClubName, SourceSystem = "W-W", Revision = Math.Max(1, entry.Revision), RecordStatus = "aktiv" };
                data.Members.Add(member); AddClub(member.Club);
            }
            // An existing registration is updated in place. A new one is added to the list only
            // after all its fields are set.
            StartRegistration registration = existing ?? new StartRegistration();
            registration.Id = registrationId; registration.MemberId = member.Id; registration.CompetitionId = competition.Id; registration.CompetitionName = competition.Name;
            registration.CompetitionDate = competition.Date; registration.GuestClub = entry.ClubName; registration.DisciplineCode = entry.Discipline;
            // The class is stored in Execution and the start in Sight.
            registration.Execution = entry.ClassName; registration.Sight = entry.StartLabel; registration.Team = entry.Team;
            registration.Note = "W-W Starteraustausch | Paket " + package.PackageId + " | Status " + entry.Status;
            registration.ImportedAt = DateTime.Now; registration.OrganizationIdSnapshot = entry.ClubId; registration.OrganizationNameSnapshot = entry.ClubName;
            // The revision is at least 1. Example: an entry at revision 0 is stored as 1, and a
            // reimport of that entry at revision 0 or 1 is then skipped.
            registration.MemberNumberSnapshot = member.MemberNumber; registration.ModifiedAt = DateTime.Now; registration.Revision = Math.Max(1, entry.Revision); registration.SourceSystem = "W-W"; registration.RecordStatus = "aktiv";
            if (existing == null) data.StartRegistrations.Add(registration);
        }
        /// <summary>
        /// Makes a deep copy through an XML round trip: serialize into memory, rewind, deserialize.
        /// Only what XmlSerializer writes for AppData ends up in the copy.
        /// </summary>
        private AppData CloneW1800AppData(AppData source) {
            XmlSerializer serializer = new XmlSerializer(typeof(AppData));
            using (MemoryStream memory = new MemoryStream()) {
                serializer.Serialize(memory, source);
                // Without rewinding, Deserialize would start reading at the end of the stream.
                memory.Position = 0;
                return (AppData)serializer.Deserialize(memory);
            }
        }
        /// <summary>
        /// Imports a .wcat or XML catalog package of disciplines and organizations. It adds only
        /// records that are not present yet and never overwrites existing ones.
        /// </summary>
        private void ImportW1800CatalogContribution() {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "W/M-Katalogergänzung (*.wcat)|*.wcat|XML-Dateien (*.xml)|*.xml" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try {
                    W1800CatalogPackage package = W1800Storage.LoadCatalogPackage(dialog.FileName);
                    int newDisciplines = 0, duplicateDisciplines = 0, newOrganizations = 0, duplicateOrganizations = 0;
                    StringBuilder preview = new StringBuilder();
                    preview.AppendLine(W500Localization.ProgramText("KATALOGERGÄNZUNG - PRÜFVORSCHAU"));
                    preview.AppendLine(W500Localization.ProgramText("Absender: ") + package.SenderName);
                    preview.AppendLine(W500Localization.ProgramText("Paket: ") + package.PackageId);
                    preview.AppendLine();
                    foreach (W1800CatalogDiscipline item in package.Disciplines) {
                        // A discipline counts as a duplicate when both its code and its name
                        // match, case-insensitively in the current culture.
                        bool duplicate = data.CustomDisciplines.Any(x => x != null && string.Equals(x.Code, item.Code, StringComparison.CurrentCultureIgnoreCase) && string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase));
                        if (duplicate) duplicateDisciplines++; else newDisciplines++;
                        preview.AppendLine((duplicate ? W500Localization.ProgramText("DUBLETTE") : W500Localization.ProgramText("NEU")) + " " + W500Localization.ProgramText("Disziplin: ") + item.Federation + " " + item.Code + " - " + W500Localization.ProfileNameText(item.Name) + " | " + W500Localization.RuleStatusText(item.RuleVersion));
                    }
                    foreach (W1800CatalogOrganization item in package.Organizations) {
                        // An organization counts as a duplicate when its non-empty organization
                        // code matches, ignoring case, or when its name matches.
                        bool duplicate = data.Organizations.Any(x => x != null && ((!string.IsNullOrWhiteSpace(item.OrganizationCode) && string.Equals(x.OrganizationCode, item.OrganizationCode, StringComparison.OrdinalIgnoreCase)) || string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase)));
                        if (duplicate) duplicateOrganizations++; else newOrganizations++;
                        preview.AppendLine((duplicate ? W500Localization.ProgramText("DUBLETTE") : W500Localization.ProgramText("NEU")) + " " + W500Localization.ProgramText("Organisation: ") + item.OrganizationCode + " - " + item.Name + " | " + item.Federation);
                    }
                    ShowTextPreview(W500Localization.ProgramText("Katalogergänzung"), preview.ToString());
                    // The default button is No; declining leaves the data untouched and writes no
                    // backup.
                    if (W500Localization.ShowMessage("Neue Disziplinen: " + newDisciplines + "\nDubletten Disziplinen: " + duplicateDisciplines + "\nNeue Organisationen: " + newOrganizations + "\nDubletten Organisationen: " + duplicateOrganizations + "\n\nNur neue, geprüfte Datensätze übernehmen?", "Katalogergänzung bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    string backupFilename = CreateW1703ImportSafetyBackup();
                    AppData before = CloneW1800AppData(data);
                    try {
                        foreach (W1800CatalogDiscipline item in package.Disciplines) {
                            // The duplicate test runs again against the live lists. A record added
                            // earlier in this loop is already present, so a second identical item
                            // from the same package is skipped here.
                            if (data.CustomDisciplines.Any(x => x != null && string.Equals(x.Code, item.Code, StringComparison.CurrentCultureIgnoreCase) && string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase))) continue;
                            // The id comes from the package or is a new GUID. Series count and
                            // shots per series are at least 1, and a maximum per shot of zero or
                            // below becomes 10.
                            data.CustomDisciplines.Add(new CustomDisciplineRecord { Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id, Code = item.Code, Name = item.Name, WeaponType = item.WeaponType, Distance = item.Distance, SeriesCount = Math.Max(1, item.SeriesCount), ShotsPerSeries = Math.Max(1, item.ShotsPerSeries), MaxPerShot = item.MaxPerShot <= 0 ? 10 : item.MaxPerShot, TimeText = item.TimeText, Position = item.Position, Target = item.Target, RuleVersion = item.RuleVersion, Note = "Geprüfte Entwickler-Ergänzung aus " + package.SourceSystem + ". " + item.SourceNote, SourceSystem = "CATALOG-IMPORT", Revision = 1, RecordStatus = "aktiv" });
                        }
                        foreach (W1800CatalogOrganization item in package.Organizations) {
                            if (data.Organizations.Any(x => x != null && ((!string.IsNullOrWhiteSpace(item.OrganizationCode) && string.Equals(x.OrganizationCode, item.OrganizationCode, StringComparison.OrdinalIgnoreCase)) || string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase)))) continue;
                            data.Organizations.Add(new OrganizationRecord { Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id, OrganizationCode = item.OrganizationCode, Name = item.Name, ShortName = item.ShortName, OrganizationType = item.OrganizationType, Federation = item.Federation, Region = item.Region, SourceSystem = "CATALOG-IMPORT", Revision = 1, RecordStatus = "aktiv" });
                            // Each new organization's name is also registered as a club.
                            AddClub(item.Name);
                        }
                        // The import log takes its new and skipped numbers from the preview counts
                        // and names the backup file.
                        data.ImportLogs.Add(new ImportLogRecord { SourceSystem = package.SourceSystem, SourceFile = dialog.FileName, ImportType = "Katalogergänzung 1.0", NewRecords = newDisciplines + newOrganizations, UpdatedRecords = 0, SkippedRecords = duplicateDisciplines + duplicateOrganizations, Details = "Paket " + package.PackageId + "; Sicherung " + backupFilename });
                        SaveData();
                    } catch (Exception catalogError) {
                        string recoveryNotice = RecoverFailedDataMutation(before, catalogError, "Katalogimport");
                        throw new InvalidOperationException(catalogError.Message + recoveryNotice, catalogError);
                    }
                    // The discipline choices are refreshed only after a successful save, so the
                    // lists show the new records.
                    RefreshDisciplineChoices(true, false);
                    W500Localization.ShowMessage("Die geprüften Katalogergänzungen wurden ohne Überschreiben vorhandener Daten übernommen.\n\nSicherung: " + backupFilename, "Katalog aktualisiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception ex) { W500Localization.ShowMessage("Katalogpaket abgelehnt.\n\n" + ex.Message, "Katalogimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
        /// <summary>
        /// Turns text into a file-name part. Empty text becomes "Wettkampf", and invalid file-name
        /// characters and spaces become hyphens. Example: " Kreis Pokal/2 " is trimmed, '/' becomes
        /// '-', then the space becomes '-', giving "Kreis-Pokal-2".
        /// </summary>
        private string SanitizeW1800FileName(string text) {
            string value = string.IsNullOrWhiteSpace(text) ? "Wettkampf" : text.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
            return value.Replace(' ', '-');
        }
    }
}
