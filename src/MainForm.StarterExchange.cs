/*
 * Builds the dialogs that create and read starter-exchange packages and lets the user pick the
 * competition they belong to. ShowW1800StarterExchange opens a hub window. Its buttons launch the
 * package workflows, and after each one it reloads the audit grid from the exchange store.
 * Creating an invitation runs in three steps: SelectW1800Competition picks the competition,
 * EditW1800Invitation collects the invitation fields, and CreateW1800InvitationPackage writes the
 * file and records it. Importing reads chosen files into the same store. The persisted state
 * shared by these methods is the exchange store and feature settings loaded from dataDirectory.
 * Each workflow loads them fresh and saves them back itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SchiesssportManagerW
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Opens the modal exchange hub, or shows a message and returns at once when the master
        /// switch in the feature settings is off. The export and import switches are checked later,
        /// per button click, not here.
        /// </summary>
        private void ShowW1800StarterExchange()
        {
            // The settings are captured by the click handlers below. The settings button reassigns
            // this variable, so later clicks see the new switch values without the hub being
            // reopened.
            W1800FeatureSettings settings = W1800Storage.LoadSettings(dataDirectory);
            if (!settings.StarterExchangeEnabled)
            {
                W500Localization.ShowMessage("Der digitale Starterlisten-Austausch ist intern deaktiviert. Unter Verwaltung - Erweiterungsmodule kann er wieder aktiviert werden.", "Funktionsbereich deaktiviert", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            using (System.Windows.Forms.Form form = new System.Windows.Forms.Form())
            {
                form.Text = W1800Text.T("Digitaler Starterlisten-Austausch") + " - W 2.0.0.0";
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                form.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
                form.AutoScroll = false;
                SchiesssportManagerW.W5209ResponsiveLayout.SuppressOuterFormScroll(form);
                form.Size = new System.Drawing.Size(1040, 700);
                form.MinimumSize = new System.Drawing.Size(860, 600);

                // Two columns split 34/66 between the action buttons and the audit grid. Three
                // rows hold a fixed 78 px intro, a middle row that takes all remaining height, and
                // a fixed 62 px footer.
                System.Windows.Forms.TableLayoutPanel root = new System.Windows.Forms.TableLayoutPanel();
                root.Dock = System.Windows.Forms.DockStyle.Fill;
                root.ColumnCount = 2;
                root.RowCount = 3;
                root.Padding = new System.Windows.Forms.Padding(14);
                root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 34f));
                root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 66f));
                root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 78f));
                root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
                root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 62f));

                System.Windows.Forms.Label intro = new System.Windows.Forms.Label();
                intro.Dock = System.Windows.Forms.DockStyle.Fill;
                intro.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                intro.Text = "Der W-zu-W-Austausch ist technisch vom bestehenden Excel- und M-SMX-Import getrennt. Einladung, Meldung, Revision, Abmeldung, Vorschau, Sicherung und Rollback werden separat verarbeitet.";
                root.Controls.Add(intro, 0, 0);
                root.SetColumnSpan(intro, 2);

                System.Windows.Forms.TableLayoutPanel actions = new System.Windows.Forms.TableLayoutPanel();
                actions.Dock = System.Windows.Forms.DockStyle.Fill;
                actions.ColumnCount = 1;
                actions.RowCount = 6;
                actions.Margin = new System.Windows.Forms.Padding(0);
                actions.Padding = new System.Windows.Forms.Padding(0);
                actions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));

                // Six equal percentage rows, one for each button in the array below. Changing the
                // button count needs this loop bound and RowCount changed too.
                for (int index = 0; index < 6; index++)
                {
                    actions.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.666666f));
                }

                System.Windows.Forms.Button inviteButton = MakeButton(W1800Text.T("Einladungspaket erstellen"), null, true);
                System.Windows.Forms.Button inviteImportButton = MakeButton(W1800Text.T("Einladungspaket einlesen"), null, false);
                System.Windows.Forms.Button submitButton = MakeButton(W1800Text.T("Schützen melden"), null, false);
                System.Windows.Forms.Button importButton = MakeButton(W1800Text.T("Starterliste einlesen"), null, false);
                System.Windows.Forms.Button catalogAssessButton = MakeButton(W1800Text.T("Katalogergänzung prüfen"), null, false);
                System.Windows.Forms.Button settingsButton = MakeButton(W1800Text.T("Erweiterungsmodule / Funktionsschalter"), null, false);
                System.Windows.Forms.Button[] buttons = new System.Windows.Forms.Button[] { inviteButton, inviteImportButton, submitButton, importButton, catalogAssessButton, settingsButton };

                // Each button fills its own row. The array index is the row number, so the order
                // of the array decides the order on screen.
                for (int index = 0; index < buttons.Length; index++)
                {
                    buttons[index].Dock = System.Windows.Forms.DockStyle.Fill;
                    buttons[index].AutoSize = false;
                    buttons[index].Width = 0;
                    actions.Controls.Add(buttons[index], 0, index);
                }

                System.Windows.Forms.DataGridView audit = new System.Windows.Forms.DataGridView();
                audit.Dock = System.Windows.Forms.DockStyle.Fill;
                audit.ReadOnly = true;
                audit.AllowUserToAddRows = false;
                audit.AllowUserToDeleteRows = false;
                audit.RowHeadersVisible = false;
                audit.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
                audit.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
                audit.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                audit.BorderStyle = System.Windows.Forms.BorderStyle.None;
                audit.ColumnHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
                audit.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                audit.Columns.Add("Time", W1800Text.T("Zeit"));
                audit.Columns.Add("Action", W1800Text.T("Vorgang"));
                audit.Columns.Add("Competition", W1800Text.T("Wettkampfkennung"));
                audit.Columns.Add("Club", W1800Text.T("Verein"));
                audit.Columns.Add("Revision", W1800Text.T("Revision"));
                audit.Columns.Add("Result", W1800Text.T("Austauschergebnis"));
                // FillWeight values are relative within Fill mode. Result gets the largest share
                // because it holds the four-part count string built in refreshAudit.
                audit.Columns["Time"].FillWeight = 92f;
                audit.Columns["Action"].FillWeight = 118f;
                audit.Columns["Competition"].FillWeight = 112f;
                audit.Columns["Club"].FillWeight = 100f;
                audit.Columns["Revision"].FillWeight = 68f;
                audit.Columns["Result"].FillWeight = 210f;

                // Rebuilds the grid from disk each time rather than from memory, so entries
                // written by any workflow appear. It shows at most the 250 newest records by
                // Timestamp.
                Action refreshAudit = delegate()
                {
                    audit.Rows.Clear();
                    foreach (W1800ExchangeAuditRecord record in W1800Storage.LoadExchangeStore(dataDirectory).Audit.OrderByDescending(x => x.Timestamp).Take(250))
                    {
                        // The last column packs four counters as "new / updated / removed /
                        // skipped". For example, an accepted first-time invitation import shows "1
                        // / 0 / 0 / 0" and a rejected file shows "0 / 0 / 0 / 1".
                        audit.Rows.Add(
                            record.Timestamp.ToString("dd.MM.yyyy HH:mm"),
                            record.Action,
                            record.CompetitionId,
                            record.ClubName,
                            record.Revision,
                            record.NewRecords + " / " + record.UpdatedRecords + " / " + record.RemovedRecords + " / " + record.SkippedRecords);
                    }
                };

                // Each workflow handler refreshes the audit after the called method returns. This
                // also happens when that method was cancelled, which only costs a reload.
                inviteButton.Click += delegate(object sender, EventArgs e)
                {
                    if (!settings.StarterExchangeExportEnabled) { W500Localization.ShowMessage("Der Export ist intern deaktiviert."); return; }
                    ShowW2007InvitationWizard();
                    refreshAudit();
                };

                inviteImportButton.Click += delegate(object sender, EventArgs e)
                {
                    if (!settings.StarterExchangeImportEnabled) { W500Localization.ShowMessage("Der Import ist intern deaktiviert."); return; }
                    ImportW1800InvitationPackages();
                    refreshAudit();
                };

                submitButton.Click += delegate(object sender, EventArgs e)
                {
                    if (!settings.StarterExchangeExportEnabled) { W500Localization.ShowMessage("Der Export ist intern deaktiviert."); return; }
                    CreateW1800SubmissionPackage();
                    refreshAudit();
                };

                importButton.Click += delegate(object sender, EventArgs e)
                {
                    if (!settings.StarterExchangeImportEnabled) { W500Localization.ShowMessage("Der Import ist intern deaktiviert."); return; }
                    ImportW1800SubmissionPackages();
                    refreshAudit();
                };

                // This button is gated by neither the export switch nor the import switch.
                catalogAssessButton.Click += delegate(object sender, EventArgs e)
                {
                    ImportW1800CatalogContribution();
                    refreshAudit();
                };

                // Only the settings are reloaded here, because the feature-settings dialog can
                // change the switches the other handlers read. StarterExchangeEnabled is not
                // rechecked, so the hub stays open even if it was turned off.
                settingsButton.Click += delegate(object sender, EventArgs e)
                {
                    ShowW1800FeatureSettings();
                    settings = W1800Storage.LoadSettings(dataDirectory);
                };

                System.Windows.Forms.Button close = MakeButton("← " + W1800Text.T("Zurück"), null, false);
                close.Click += delegate(object sender, EventArgs e) { form.Close(); };
                System.Windows.Forms.FlowLayoutPanel footer = new System.Windows.Forms.FlowLayoutPanel();
                footer.Dock = System.Windows.Forms.DockStyle.Fill;
                footer.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
                footer.Controls.Add(close);

                root.Controls.Add(actions, 0, 1);
                root.Controls.Add(audit, 1, 1);
                root.Controls.Add(footer, 0, 2);
                root.SetColumnSpan(footer, 2);
                form.Controls.Add(root);

                // The first fill happens on Shown rather than before the dialog opens, so the grid
                // is populated once the form is actually visible.
                form.Shown += delegate(object sender, EventArgs e) { refreshAudit(); };
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Returns the competition the user confirms, or null when there are no competitions or the
        /// dialog is cancelled. Callers must treat null as "stop".
        /// </summary>
        private CompetitionRecord SelectW1800Competition(string title)
        {
            // Null entries are dropped before sorting, so the later Id comparisons cannot
            // dereference null. The newest date comes first.
            List<CompetitionRecord> competitions = this.data.Competitions.Where(x => x != null).OrderByDescending(x => x.Date).ToList();
            // The current competition is put at the top when no listed entry shares its Id, so it
            // can be chosen even if it is not in data.Competitions. When it is already listed, it
            // keeps its date-sorted position.
            if (this.current != null && !competitions.Any(x => x.Id == this.current.Id))
            {
                competitions.Insert(0, this.current);
            }
            // The empty check guards SelectedIndex = 0 below, which would throw on an empty combo.
            if (competitions.Count == 0)
            {
                W500Localization.ShowMessage("Es ist kein Wettkampf vorhanden.");
                return null;
            }
            using (System.Windows.Forms.Form form = new System.Windows.Forms.Form())
            {
                form.Text = title;
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                form.ClientSize = new System.Drawing.Size(680, 160);
                form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                System.Windows.Forms.ComboBox combo = new System.Windows.Forms.ComboBox();
                combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
                combo.Dock = System.Windows.Forms.DockStyle.Top;
                combo.Height = 32;
                // Items are the records themselves, so the combo shows each one's ToString and
                // SelectedItem casts straight back.
                foreach (CompetitionRecord competition in competitions) { combo.Items.Add(competition); }
                combo.SelectedIndex = 0;
                System.Windows.Forms.FlowLayoutPanel buttons = new System.Windows.Forms.FlowLayoutPanel();
                buttons.Dock = System.Windows.Forms.DockStyle.Bottom;
                buttons.Height = 54;
                buttons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
                System.Windows.Forms.Button ok = MakeButton(W1800Text.T("Übernehmen"), null, true);
                System.Windows.Forms.Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false);
                ok.DialogResult = System.Windows.Forms.DialogResult.OK;
                cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                form.Controls.Add(combo);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Only OK yields a selection. Closing the window or pressing Cancel falls through
                // to the null return after the dialog is disposed.
                if (W400ThemeManager.ShowDialogPrepared(form, this) == System.Windows.Forms.DialogResult.OK)
                {
                    return combo.SelectedItem as CompetitionRecord;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the invitation form pre-filled from the competition. It returns true only when OK
        /// was pressed and the guest club and all three lists are non-empty. The out values are
        /// assigned on every path, but callers should only use them when the result is true.
        /// </summary>
        private bool EditW1800Invitation(CompetitionRecord competition, out string guestClub, out DateTime deadline, out string email, out List<string> disciplines, out List<string> classes, out List<string> starts)
        {
            // Every out parameter gets a value before the first return, as C# requires. These
            // values also act as the form's defaults.
            guestClub = "";
            // The default deadline is 21 days from today; for example, a form opened on the 1st of
            // a month starts at the 22nd.
            deadline = DateTime.Today.AddDays(21);
            // The reply address starts from the saved settings and can be overridden for this
            // invitation only. Nothing here writes it back to the settings.
            email = W1800Storage.LoadSettings(dataDirectory).ReplyToEmail;
            disciplines = new List<string>();
            classes = new List<string>();
            starts = new List<string>();
            using (System.Windows.Forms.Form form = new System.Windows.Forms.Form())
            {
                form.Text = W1800Text.T("Einladungspaket erstellen");
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                form.ClientSize = new System.Drawing.Size(760, 520);
                form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                System.Windows.Forms.TableLayoutPanel table = new System.Windows.Forms.TableLayoutPanel();
                table.Dock = System.Windows.Forms.DockStyle.Fill;
                table.Padding = new System.Windows.Forms.Padding(16);
                table.ColumnCount = 2;
                table.RowCount = 8;
                table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 190f));
                table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                System.Windows.Forms.TextBox guest = new System.Windows.Forms.TextBox(); guest.Dock = System.Windows.Forms.DockStyle.Fill;
                System.Windows.Forms.DateTimePicker deadlinePicker = new System.Windows.Forms.DateTimePicker(); deadlinePicker.Dock = System.Windows.Forms.DockStyle.Left; deadlinePicker.Width = 160; deadlinePicker.Value = deadline; deadlinePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
                System.Windows.Forms.TextBox mail = new System.Windows.Forms.TextBox(); mail.Dock = System.Windows.Forms.DockStyle.Fill; mail.Text = email;
                System.Windows.Forms.TextBox disciplineBox = new System.Windows.Forms.TextBox(); disciplineBox.Dock = System.Windows.Forms.DockStyle.Fill; disciplineBox.Multiline = true; disciplineBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
                // The discipline is pre-filled as "code - name" only when a code exists; otherwise
                // the box starts empty and the user must type one.
                disciplineBox.Text = string.IsNullOrWhiteSpace(competition.DisciplineCode) ? "" : competition.DisciplineCode + " - " + competition.DisciplineName;
                System.Windows.Forms.TextBox classBox = new System.Windows.Forms.TextBox(); classBox.Dock = System.Windows.Forms.DockStyle.Fill; classBox.Multiline = true; classBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
                // Offers each distinct non-blank participant class once, one per line. When no
                // participant has a class, the box starts with the single line "Offen". The class
                // list is therefore never empty by default.
                classBox.Text = string.Join(Environment.NewLine, competition.Participants.Select(x => x.ValueClass).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().DefaultIfEmpty("Offen").ToArray());
                System.Windows.Forms.TextBox startBox = new System.Windows.Forms.TextBox(); startBox.Dock = System.Windows.Forms.DockStyle.Fill; startBox.Multiline = true; startBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
                // Three placeholder starts are offered so the required starts list is not empty by
                // default.
                startBox.Text = "Start 1\r\nStart 2\r\nStart 3";
                table.Controls.Add(new System.Windows.Forms.Label { Text = W1800Text.T("Wettkampf"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = System.Windows.Forms.DockStyle.Fill }, 0, 0); table.Controls.Add(new System.Windows.Forms.Label { Text = competition.ToString(), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Dock = System.Windows.Forms.DockStyle.Fill }, 1, 0);
                table.Controls.Add(new System.Windows.Forms.Label { Text = W1800Text.T("Gastverein"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = System.Windows.Forms.DockStyle.Fill }, 0, 1); table.Controls.Add(guest, 1, 1);
                table.Controls.Add(new System.Windows.Forms.Label { Text = W1800Text.T("Meldefrist"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = System.Windows.Forms.DockStyle.Fill }, 0, 2); table.Controls.Add(deadlinePicker, 1, 2);
                table.Controls.Add(new System.Windows.Forms.Label { Text = W1800Text.T("Antwort-E-Mail"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = System.Windows.Forms.DockStyle.Fill }, 0, 3); table.Controls.Add(mail, 1, 3);
                table.Controls.Add(new System.Windows.Forms.Label { Text = W1800Text.T("Disziplinen (eine je Zeile)"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = System.Windows.Forms.DockStyle.Fill }, 0, 4); table.Controls.Add(disciplineBox, 1, 4);
                table.Controls.Add(new System.Windows.Forms.Label { Text = W1800Text.T("Klassen (eine je Zeile)"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = System.Windows.Forms.DockStyle.Fill }, 0, 5); table.Controls.Add(classBox, 1, 5);
                table.Controls.Add(new System.Windows.Forms.Label { Text = W1800Text.T("Starts (einer je Zeile)"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = System.Windows.Forms.DockStyle.Fill }, 0, 6); table.Controls.Add(startBox, 1, 6);
                System.Windows.Forms.FlowLayoutPanel flow = new System.Windows.Forms.FlowLayoutPanel();
                flow.Dock = System.Windows.Forms.DockStyle.Fill;
                flow.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
                System.Windows.Forms.Button ok = MakeButton(W1800Text.T("Paket erstellen"), null, true);
                System.Windows.Forms.Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false);
                ok.DialogResult = System.Windows.Forms.DialogResult.OK;
                cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                flow.Controls.Add(cancel);
                flow.Controls.Add(ok);
                table.Controls.Add(flow, 0, 7);
                table.SetColumnSpan(flow, 2);
                form.Controls.Add(table);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Anything but OK returns false with the defaults set above still in the out
                // parameters.
                if (W400ThemeManager.ShowDialogPrepared(form, this) != System.Windows.Forms.DialogResult.OK) { return false; }
                guestClub = guest.Text.Trim();
                // Date drops the time part, so the deadline is a whole day.
                deadline = deadlinePicker.Value.Date;
                email = mail.Text.Trim();
                // Each line is trimmed, blank lines are dropped and duplicates are removed
                // ignoring case. For example, the lines "LG", " lg " and "" give the single entry
                // "LG", keeping the first spelling.
                disciplines = disciplineBox.Lines.Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                classes = classBox.Lines.Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                starts = startBox.Lines.Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                // Validation runs after parsing, so lines containing only spaces count as empty.
                // The reply e-mail is not required and is not format-checked.
                if (string.IsNullOrWhiteSpace(guestClub) || disciplines.Count == 0 || classes.Count == 0 || starts.Count == 0)
                {
                    W500Localization.ShowMessage("Gastverein, Disziplinen, Klassen und Starts müssen angegeben werden.");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Creates one invitation file for a chosen competition and guest club, records it in the
        /// exchange store with an audit entry, then opens a mail draft with the file attached.
        /// Cancelling any of the three dialogs stops the process before anything is saved.
        /// </summary>
        private void CreateW1800InvitationPackage()
        {
            CompetitionRecord competition = this.SelectW1800Competition(W1800Text.T("Einladungspaket erstellen"));
            if (competition == null) { return; }
            string guestClub; DateTime deadline; string email; List<string> allowedDisciplines; List<string> allowedClasses; List<string> allowedStarts;
            if (!EditW1800Invitation(competition, out guestClub, out deadline, out email, out allowedDisciplines, out allowedClasses, out allowedStarts)) { return; }
            W1800FeatureSettings settings = W1800Storage.LoadSettings(dataDirectory);
            W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
            // Revisions count per competition and guest club, with club names compared ignoring
            // case. For example, stored revisions 1 and 2 for the same pair give 3, and no earlier
            // invitation gives 1.
            int revision = store.Invitations.Where(x => x != null && x.CompetitionId == competition.Id && string.Equals(x.GuestClubName, guestClub, StringComparison.CurrentCultureIgnoreCase)).Select(x => x.Revision).DefaultIfEmpty(0).Max() + 1;
            // GuestClubId is left empty. Only the guest club's name identifies it in this package.
            W1800StarterPackage package = new W1800StarterPackage
            {
                PackageType = "Invitation",
                CompetitionId = competition.Id,
                CompetitionName = competition.Name,
                CompetitionDate = competition.Date,
                Deadline = deadline,
                HostClubId = settings.LocalClubId,
                HostClubName = competition.HostClub,
                GuestClubId = "",
                GuestClubName = guestClub,
                ReplyToEmail = email,
                Revision = revision,
                AllowedDisciplines = allowedDisciplines,
                AllowedClasses = allowedClasses,
                AllowedStarts = allowedStarts
            };
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Filter = "W-Starteraustausch (*.wsx)|*.wsx";
                dialog.FileName = "W-Einladung-" + SanitizeW1800FileName(competition.Name) + "-R" + revision + ".wsx";
                // Cancelling here discards the package. Because nothing was stored, the same
                // revision number is computed again next time.
                if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) { return; }
                // The file is written before the store is changed. If writing throws, the store
                // and audit stay as they were.
                W1800Storage.SaveStarterPackage(dialog.FileName, package);
                // Removing any entry with the same PackageId first keeps package ids unique in the
                // stored list.
                store.Invitations.RemoveAll(x => x != null && x.PackageId == package.PackageId);
                store.Invitations.Add(package);
                store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Einladung erstellt", PackageId = package.PackageId, CompetitionId = package.CompetitionId, ClubName = guestClub, Revision = revision, SourceFile = dialog.FileName, Details = "Meldefrist " + deadline.ToString("dd.MM.yyyy") });
                // The store is saved before the mail draft is attempted, so the record exists even
                // if mail handling fails.
                W1800Storage.SaveExchangeStore(dataDirectory, store);
                bool mailOpened = W1800Mail.OpenDraft(email, "Startermeldung - " + competition.Name, "Anbei das Einladungspaket für " + competition.Name + ".\r\nMeldefrist: " + deadline.ToString("dd.MM.yyyy"), dialog.FileName);
                // When no draft could be opened, the file is selected in Explorer instead so the
                // user can attach it by hand. Any failure to start Explorer is ignored, and the
                // closing message is still shown.
                if (!mailOpened)
                {
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\""); } catch { }
                }
                W500Localization.ShowMessage("Das Einladungspaket wurde erstellt und geprüft.\n\n" + dialog.FileName + (mailOpened ? "\n\nDas Standard-Mailprogramm wurde mit Anlage geöffnet." : "\n\nDas Standard-Mailprogramm konnte nicht automatisch geöffnet werden; die Datei wurde im Explorer markiert."), "Einladung erstellt", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Reads one or more invitation files into the exchange store. It loads the store once,
        /// processes each file on its own and saves the store once at the end. The totals shown
        /// afterwards split the files into new, updated and skipped or rejected.
        /// </summary>
        private void ImportW1800InvitationPackages()
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Filter = "W-Starteraustausch (*.wsx)|*.wsx";
                dialog.Multiselect = true;
                dialog.Title = W1800Text.T("Einladungspaket einlesen");
                if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) { return; }
                W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory);
                int imported = 0; int updated = 0; int rejected = 0;
                foreach (string path in dialog.FileNames)
                {
                    try
                    {
                        // Each file has its own try block, so an unreadable or wrong-type file is
                        // counted and audited while the remaining files are still processed.
                        W1800StarterPackage package = W1800Storage.LoadStarterPackage(path);
                        // A package of any other type is turned into an exception, so it takes the
                        // same rejection path as a load failure.
                        if (package.PackageType != "Invitation") { throw new InvalidDataException("Die Datei ist keine Einladung."); }
                        W1800StarterPackage existing = store.Invitations.FirstOrDefault(x => x != null && x.PackageId == package.PackageId);
                        // A package is only accepted if it is strictly newer than the stored one
                        // with the same PackageId. For example, stored revision 2 rejects files of
                        // revision 1 or 2 and accepts revision 3. Such skips add to the rejected
                        // count but write no audit record.
                        if (existing != null && existing.Revision >= package.Revision) { rejected++; continue; }
                        // An accepted newer revision replaces the stored package rather than being
                        // added beside it, so each PackageId stays at most once in the list.
                        if (existing != null) { store.Invitations.Remove(existing); updated++; } else { imported++; }
                        store.Invitations.Add(package);
                        // The audit names the host club here, while the create path records the
                        // guest club. The new and updated counters are 1 or 0 to match the branch
                        // taken above.
                        store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Einladung eingelesen", PackageId = package.PackageId, CompetitionId = package.CompetitionId, ClubName = package.HostClubName, Revision = package.Revision, NewRecords = existing == null ? 1 : 0, UpdatedRecords = existing != null ? 1 : 0, SourceFile = path, Details = "SHA-256 geprüft" });
                    }
                    catch (Exception ex) { rejected++; store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Einladung abgelehnt", SourceFile = path, SkippedRecords = 1, Details = ex.Message }); }
                }
                // Saving happens once after the loop, so the whole selection is written together.
                // A failure in this save loses every file's changes from this run.
                W1800Storage.SaveExchangeStore(dataDirectory, store);
                W500Localization.ShowMessage("Einladungsimport abgeschlossen.\nNeu: " + imported + "\nAktualisiert: " + updated + "\nÜbersprungen/abgelehnt: " + rejected, "Einladungen eingelesen", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
    }
}
