/*
 * Provides the members-and-starts dialog and the helpers behind member imports, club directory
 * logos, the external manual and flyer actions, local update package versions and the installation
 * audit report. The import helpers cooperate: FindExistingMember finds a stored member for an
 * import row within one club, FillMember merges the row's cells into that member, and AddClub
 * keeps the club list free of case-only duplicates; all of them read cells through Value and
 * Prefer. NormalizeMemberDate is shared by matching, merging and the audit's duplicate check, so
 * differently written birth dates compare equal. The methods work on the shared data set in the
 * data field and on the open competition in current. The dialog and the audit only read that data;
 * FillMember and AddClub change it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 2.1: lists members and reported starts and offers CSV import, taking matching starts
        /// into the open competition, the e-mail composer and the Admiral evaluation. The lists are
        /// rebuilt after each action, because every one of them can change data.
        /// </summary>
        internal void ShowMembersAndStarts()
        {
            // The using block disposes the dialog once it closes, so RefreshClubCombos after the
            // block runs only after the user has left the dialog.
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Mitglieder und gemeldete Starts – ") + VersionText;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1180, 760);
                form.MinimumSize = new Size(900, 600);
                // The first row takes all remaining height for the tabs, and the second row holds
                // the buttons at 92 pixels, the same height that is handed to
                // BindWrappedFlowHeight below.
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12) };
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                TabPage memberPage = new TabPage(), startPage = new TabPage();
                // Multi-select on the member grid lets several members go to the e-mail composer
                // at once.
                DataGridView members = NewGrid(), starts = NewGrid();
                members.MultiSelect = true;
                // The column order here must match the order of the values passed to Rows.Add in
                // reload, because rows are filled by position.
                members.Columns.Add("Name", "Schütze"); members.Columns.Add("Club", "Verein"); members.Columns.Add("Birth", "Geburtsdatum"); members.Columns.Add("Gender", "Geschlecht");
                members.Columns.Add("Number", "Mitgliedsnummer"); members.Columns.Add("Email", "E-Mail"); members.Columns.Add("Phone", "Telefon"); members.Columns.Add("Active", "Aktiv");
                starts.Columns.Add("Name", "Schütze"); starts.Columns.Add("Club", "Verein"); starts.Columns.Add("Competition", "Wettkampf"); starts.Columns.Add("Date", "Datum");
                starts.Columns.Add("Discipline", "Disziplin"); starts.Columns.Add("Execution", "Ausführung"); starts.Columns.Add("Sight", "Visierung"); starts.Columns.Add("Team", "Mannschaft"); starts.Columns.Add("Note", "Bemerkung");
                memberPage.Controls.Add(members); startPage.Controls.Add(starts);
                tabs.TabPages.Add(memberPage); tabs.TabPages.Add(startPage);
                root.Controls.Add(tabs, 0, 0);
                // Empties and refills both grids from data. It runs once before the dialog is
                // shown and again after a successful import.
                Action reload = delegate
                {
                    members.Rows.Clear(); starts.Rows.Clear();
                    // Null records are skipped and null names sort as "", so members without a
                    // club come first, ordered by last name and then first name within each club.
                    foreach (MemberRecord m in data.Members.Where(x => x != null).OrderBy(x => x.Club ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.LastName ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.FirstName ?? "", StringComparer.CurrentCultureIgnoreCase))
                    {
                        int index = members.Rows.Add(m.FullName, m.Club, m.BirthDate, m.Gender, m.MemberNumber, m.Email, m.Phone, m.Active ? W500Localization.ProgramText("Ja") : W500Localization.ProgramText("Nein"));
                        // The record is kept in Tag so that the e-mail button can read member ids
                        // straight from the selected rows.
                        members.Rows[index].Tag = m;
                    }
                    // Starts show the member's current name; a start whose member is gone keeps its
                    // row with the stored guest club, so it stays visible for correction.
                    foreach (StartRegistration s in data.StartRegistrations.Where(x => x != null).OrderByDescending(x => x.CompetitionDate).ThenBy(x => x.CompetitionName ?? ""))
                    {
                        // Each start searches the member list again, so reload time grows with
                        // members times starts.
                        MemberRecord m = data.Members.FirstOrDefault(x => x != null && x.Id == s.MemberId);
                        // A date of DateTime.MinValue means no date was stored and shows as an
                        // empty cell. For example, 5 March 2024 shows as 05.03.2024.
                        starts.Rows.Add(m == null ? "–" : m.FullName, m == null ? s.GuestClub : m.Club, s.CompetitionName, s.CompetitionDate == DateTime.MinValue ? "" : s.CompetitionDate.ToString("dd.MM.yyyy"), s.DisciplineCode, s.Execution, s.Sight, s.Team, s.Note);
                    }
                    // The tab captions carry the row counts, for example "Schützen (42)" for 42
                    // members.
                    memberPage.Text = W500Localization.ProgramText("Schützen (") + members.Rows.Count + ")";
                    startPage.Text = W500Localization.ProgramText("Starts (") + starts.Rows.Count + ")";
                    // Refilled rows come back with the first one selected; the composer must not take it as a choice.
                    members.ClearSelection();
                };
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
                // The grids are refilled only when ImportMembersCsv reports true.
                Button import = MakeButton("Mitglieder-CSV importieren", delegate { if (ImportMembersCsv()) reload(); });
                Button transfer = MakeButton("Passende Starts in aktuellen Wettkampf übernehmen", delegate { TransferMatchingStartsToCurrentCompetition(); }, true);
                // The selected members are preselected in the composer; with none selected the
                // composer opens without preselection.
                Button mail = MakeButton("Mitglieder per E-Mail informieren", delegate { ShowMemberEmailComposer(form, members.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as MemberRecord).Where(x => x != null).Select(x => x.Id).ToList()); });
                Button admiral = MakeButton("DSU Admiral-Pokal auswerten", delegate { ShowAdmiralEvaluation(); });
                Button close = MakeButton("← Zurück", delegate { form.Close(); });
                actions.Controls.Add(import); actions.Controls.Add(transfer); actions.Controls.Add(mail); actions.Controls.Add(admiral); actions.Controls.Add(close);
                root.Controls.Add(actions, 0, 1);
                W5209ResponsiveLayout.BindWrappedFlowHeight(actions, 92);
                form.Controls.Add(root);
                // Fills the grids before the dialog is shown, so the tabs open with their counts
                // in place.
                reload();
                // Nothing is preselected for the e-mail composer until the user selects members.
                form.Shown += delegate { members.ClearSelection(); };
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
            // Imports reached from here or before opening (Excel) may have added clubs.
            RefreshClubCombos();
        }

        /// <summary>
        /// Reads an import column by its canonical header. A missing column gives "", so callers
        /// treat absent and empty cells alike.
        /// </summary>
        private string Value(Dictionary<string, string> values, string key)
        {
            // Example: a cell " Anna " gives "Anna". A null dictionary, a missing key or a null
            // cell all give "".
            string value;
            return values != null && values.TryGetValue(key, out value) && value != null ? value.Trim() : "";
        }

        /// <summary>
        /// The first text wins unless it is blank; a null fallback gives "".
        /// </summary>
        private string Prefer(string preferred, string fallback)
        {
            // Example: Prefer("  ", " SV Nord ") gives "SV Nord", while Prefer("Anna", "Berta")
            // gives "Anna". Both results are trimmed.
            return string.IsNullOrWhiteSpace(preferred) ? (fallback ?? "").Trim() : preferred.Trim();
        }

        /// <summary>
        /// Adds a club name to the selection lists once, ignoring case and surrounding spaces.
        /// </summary>
        private void AddClub(string club)
        {
            // Blank names are never added.
            if (string.IsNullOrWhiteSpace(club)) return;
            // The club list is created on first use, so a data set loaded without one can still
            // take clubs.
            if (data.Clubs == null) data.Clubs = new List<string>();
            string name = club.Trim();
            // Stored entries are trimmed before the ordinal case-insensitive comparison, so "sv
            // nord" is not added next to "SV Nord ". The trimmed name is what gets stored.
            if (!data.Clubs.Any(x => string.Equals((x ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))) data.Clubs.Add(name);
        }

        /// <summary>
        /// Looks for the member of an import row within the same club. A member number that is
        /// present on both sides decides on its own; otherwise first and last name must match
        /// (ignoring case) and birth dates, where both are given, must not contradict. The
        /// Melde-ID of a registration file is only valid inside that file and is therefore not
        /// used for matching.
        /// </summary>
        private MemberRecord FindExistingMember(Dictionary<string, string> values, string club)
        {
            // The birth date is normalised first, so "1.2.1990" from the file matches a stored
            // "01.02.1990".
            string first = Value(values, "Vorname"), last = Value(values, "Nachname"), number = Value(values, "Mitgliedsnummer"), birth = NormalizeMemberDate(Value(values, "Geburtsdatum"));
            // Only members of the given club are candidates. A null club is compared as "", so it
            // matches members stored without a club.
            List<MemberRecord> sameClub = data.Members.Where(x => x != null && string.Equals((x.Club ?? "").Trim(), (club ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // A member number in the row is tried first; when no stored member in the club has it,
            // matching falls through to the names.
            if (number.Length > 0)
            {
                MemberRecord byNumber = sameClub.FirstOrDefault(x => string.Equals((x.MemberNumber ?? "").Trim(), number, StringComparison.OrdinalIgnoreCase));
                if (byNumber != null) return byNumber;
            }
            // The last condition means that a row whose number matched nobody can only match, by
            // name, a member who has no stored number. For example, row "Anna Berg, 123" does not
            // take over a stored "Anna Berg, 456", so the import creates a separate member.
            return sameClub.FirstOrDefault(x =>
                string.Equals((x.FirstName ?? "").Trim(), first, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((x.LastName ?? "").Trim(), last, StringComparison.OrdinalIgnoreCase) &&
                (birth.Length == 0 || string.IsNullOrWhiteSpace(x.BirthDate) || NormalizeMemberDate(x.BirthDate) == birth) &&
                (number.Length == 0 || string.IsNullOrWhiteSpace(x.MemberNumber)));
        }

        /// <summary>
        /// Copies the non-empty cells of an import row into the member; empty cells keep the stored
        /// values. The source id fills ExternalId only when none is stored yet. Revision rises only
        /// when a stored member actually changed.
        /// </summary>
        private void FillMember(MemberRecord member, Dictionary<string, string> values, string club, string sourceId)
        {
            // Whether the member is new is judged before any cell is copied. A record without
            // first and last name counts as new and gets no revision bump.
            bool isNew = string.IsNullOrWhiteSpace(member.FirstName) && string.IsNullOrWhiteSpace(member.LastName);
            // Snapshot of all merged fields, compared with the state after merging to detect a
            // real change.
            string before = MemberSignature(member);
            member.FirstName = Prefer(Value(values, "Vorname"), member.FirstName);
            member.LastName = Prefer(Value(values, "Nachname"), member.LastName);
            // The club comes from the caller's parameter, not from a cell of the row.
            member.Club = Prefer(club, member.Club);
            string birth = NormalizeMemberDate(Value(values, "Geburtsdatum"));
            member.BirthDate = Prefer(birth, member.BirthDate);
            // The gender cell passes through W500Localization.Canonical before it is stored.
            member.Gender = Prefer(W500Localization.Canonical(Value(values, "Geschlecht")), member.Gender);
            member.MemberNumber = Prefer(Value(values, "Mitgliedsnummer"), member.MemberNumber);
            member.FederationNumber = Prefer(Value(values, "Verbandsnummer"), member.FederationNumber);
            member.StateFederationNumber = Prefer(Value(values, "Landesverbandsnummer"), member.StateFederationNumber);
            member.Email = Prefer(Value(values, "E-Mail"), member.Email);
            member.Phone = Prefer(Value(values, "Telefon"), member.Phone);
            member.Note = Prefer(Value(values, "Bemerkung"), member.Note);
            // The stored ExternalId is the preferred value, so the source id only fills an empty
            // one and never replaces an existing one.
            member.ExternalId = Prefer(member.ExternalId, sourceId);
            // An empty or unrecognised value matches none of the words below and leaves Active as
            // it was.
            string active = W500Localization.Canonical(Value(values, "Aktiv")).ToLowerInvariant();
            if (active == "nein" || active == "0" || active == "false" || active == "inaktiv") member.Active = false;
            else if (active == "ja" || active == "1" || active == "true" || active == "aktiv") member.Active = true;
            if (!isNew && before != MemberSignature(member))
            {
                member.ModifiedAt = DateTime.Now;
                // Math.Max lifts a revision of 0 to 1 before adding one. Example: revision 0
                // becomes 2 and revision 4 becomes 5.
                member.Revision = Math.Max(1, member.Revision) + 1;
            }
        }

        /// <summary>
        /// Joins the fields that FillMember can change. ModifiedAt and Revision are left out, so
        /// updating them does not count as a change.
        /// </summary>
        private static string MemberSignature(MemberRecord m)
        {
            return string.Join("|", new[] { m.FirstName, m.LastName, m.Club, m.BirthDate, m.Gender, m.MemberNumber, m.FederationNumber, m.StateFederationNumber, m.Email, m.Phone, m.Note, m.ExternalId, m.Active.ToString() });
        }

        /// <summary>
        /// Dates are stored as dd.MM.yyyy. Text that is no recognisable date is kept as written.
        /// </summary>
        private static string NormalizeMemberDate(string text)
        {
            string value = (text ?? "").Trim();
            DateTime date;
            // The exact formats are tried first, so "2024-03-05" and "5.3.2024" both become
            // "05.03.2024". A two-digit year is resolved by the invariant culture's calendar.
            if (DateTime.TryParseExact(value, new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            double serial;
            // Text that is a number between 1 and 100000 is read as an OLE Automation date serial,
            // as spreadsheet cells often give. Example: 45000 becomes 15.03.2023.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) && serial > 1 && serial < 100000) return DateTime.FromOADate(serial).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Anything else is returned trimmed but otherwise as written, so unusual spellings are
            // not lost.
            return value;
        }

        /// <summary>
        /// Host and guest clubs of the open competition for print headings.
        /// </summary>
        private string BuildClubDisplayText()
        {
            // Without an open competition there is no heading text.
            if (current == null) return "";
            // The GuestClubs list takes precedence, and the single GuestClub field is used only
            // when the list is null or empty. Blanks are dropped and case-only duplicates are
            // merged.
            List<string> guests = (current.GuestClubs != null && current.GuestClubs.Count > 0 ? current.GuestClubs : new List<string> { current.GuestClub })
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string text = "Gastgeber: " + (current.HostClub ?? "").Trim();
            // Example: host "SV Nord" with guests "A" and "B" gives "Gastgeber: SV Nord ·
            // Gastvereine: A, B". With one guest the singular label is used.
            return guests.Count == 0 ? text : text + " · " + (guests.Count == 1 ? "Gastverein: " : "Gastvereine: ") + string.Join(", ", guests);
        }

        /// <summary>
        /// 9.1: the local club directory. Saving happens through the callback so that every change
        /// made in the directory is stored at once; the main club lists are rebuilt afterwards,
        /// because a club may have been taken into them.
        /// </summary>
        internal void ShowClubDirectory()
        {
            // The callback saves the data; a failed save is reported and not rethrown, so the
            // directory dialog stays open. readOnlyMode is passed on to the directory form.
            using (W31ClubDirectoryForm form = new W31ClubDirectoryForm(data, delegate
            {
                try { SaveData(); }
                catch (Exception ex) { W500Localization.ShowMessage("Die Änderung konnte nicht gespeichert werden.\n\n" + ex.Message, "Vereinsverzeichnis", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }, readOnlyMode))
                W400ThemeManager.ShowDialogPrepared(form, this);
            // Runs after the directory dialog is disposed, so club lists pick up entries taken
            // over there.
            RefreshClubCombos();
        }

        /// <summary>
        /// The stored logo of a club from the directory, found by name, short name or alias, with
        /// active records first. Null when the club or its logo is missing. The caller disposes the
        /// image.
        /// </summary>
        private Image GetClubDirectoryLogo(string club)
        {
            // Null input, missing data or a missing directory give null without a search.
            if (string.IsNullOrWhiteSpace(club) || data == null || data.ClubDirectory == null) return null;
            string name = club.Trim();
            // Records without a logo are filtered out before matching, so a logo-less active
            // record cannot hide one that has a logo. Because OrderByDescending is stable, active
            // records come first and directory order is kept among equal ones.
            ClubDirectoryRecord record = data.ClubDirectory
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.LogoDataBase64))
                .OrderByDescending(x => x.Active)
                .FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((x.ShortName ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)
                    || (x.AliasesText ?? "").Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries).Any(a => string.Equals(a.Trim(), name, StringComparison.OrdinalIgnoreCase)));
            if (record == null) return null;
            // A logo that cannot be turned into an image gives null instead of an exception, so
            // callers draw nothing.
            try { return W31ClubDirectoryTools.ImageFromRecord(record); }
            catch { return null; }
        }

        /// <summary>
        /// Draws the logo centred in the box with its aspect ratio kept.
        /// </summary>
        private void DrawClubDirectoryLogo(Graphics graphics, Image logo, RectangleF box)
        {
            if (graphics == null || logo == null || logo.Width <= 0 || logo.Height <= 0 || box.Width <= 0 || box.Height <= 0) return;
            // The smaller of the two scale factors keeps the logo inside the box. Example: a
            // 200×100 logo in a 50×50 box scales by 0.25 to 50×25 and is placed 12.5 units down.
            float scale = Math.Min(box.Width / logo.Width, box.Height / logo.Height);
            float width = logo.Width * scale, height = logo.Height * scale;
            // The previous interpolation mode is restored afterwards, so later drawing on the same
            // Graphics is not affected.
            InterpolationMode previous = graphics.InterpolationMode;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(logo, new RectangleF(box.X + (box.Width - width) / 2f, box.Y + (box.Height - height) / 2f, width, height));
            graphics.InterpolationMode = previous;
        }

        /// <summary>
        /// Document language codes are the upper-case two-letter codes of the installed set; an
        /// unknown or empty code falls back to DE.
        /// </summary>
        private string NormalizeDocumentLanguage(string language)
        {
            // Example: "en-us" and "EN_GB" both become "EN". A dash at position 0 is not cut, so
            // "-X" stays unknown and falls back to DE.
            string code = (language ?? "").Trim().ToUpperInvariant();
            int dash = code.IndexOfAny(new[] { '-', '_' });
            if (dash > 0) code = code.Substring(0, dash);
            return DocumentLanguageCodes.Contains(code) ? code : "DE";
        }

        private void OpenExternalDocument(string path)
        {
            // A missing file is reported as a warning and nothing is started.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { W500Localization.ShowMessage(W6400Text.T("HelpDocumentMissing"), "W-11", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // UseShellExecute lets the shell open the file with the program registered for its
            // type.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { W500Localization.ShowMessage("Das Dokument konnte nicht geöffnet werden.\n\n" + path + "\n\n" + ex.Message, "W-11", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Opens the language folder of the document set, or the document root when that folder
        /// does not exist.
        /// </summary>
        private void OpenExternalDocumentFolder(string language)
        {
            string root = W1101Documents.OpenDocumentFolderPath;
            string folder = Path.Combine(root, NormalizeDocumentLanguage(language));
            // When the language folder is missing, the document root is opened instead.
            if (!Directory.Exists(folder)) folder = root;
            try
            {
                // Creates the folder if it does not exist, which matters when the root itself is
                // missing; on an existing folder this does nothing.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex) { W500Localization.ShowMessage("Der Dokumentordner konnte nicht geöffnet werden.\n\n" + folder + "\n\n" + ex.Message, "W-11-05-00", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void ShareExternalFlyerViaEmail(string path)
        {
            string subject = W500Localization.ProgramText("Schießsport-Manager Wettkampf – Flyer");
            string body = W500Localization.ProgramText("Hallo,\r\n\r\nanbei der aktuelle W-Flyer. Die PDF-Datei bitte als Anhang hinzufügen:\r\n") + Path.GetFileName(path ?? "");
            // Subject and body are percent-escaped for the mailto link. The body names only the
            // file, not its full path.
            ShareExternalFlyer(path, "mailto:?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body), "E-Mail");
        }

        private void ShareExternalFlyerViaWhatsApp(string path)
        {
            string text = W500Localization.ProgramText("Der aktuelle W-Flyer: ") + Path.GetFileName(path ?? "");
            // The message text goes into the link's text parameter, escaped the same way.
            ShareExternalFlyer(path, "https://wa.me/?text=" + Uri.EscapeDataString(text), "WhatsApp");
        }

        /// <summary>
        /// Mail programs and messengers cannot take an attachment through a link, so the file path
        /// goes to the clipboard and the user attaches the PDF by hand.
        /// </summary>
        private void ShareExternalFlyer(string path, string link, string channel)
        {
            // The flyer must exist before any program is opened.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { W500Localization.ShowMessage(W6400Text.T("HelpDocumentMissing"), channel, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                // A clipboard failure is ignored, so the mail program or messenger still opens.
                try { Clipboard.SetText(path); } catch { }
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                // The hint about the clipboard is shown only after the link was started without an
                // exception.
                W500Localization.ShowMessage(channel + " wurde geöffnet. Der Pfad des Flyers liegt in der Zwischenablage; die PDF-Datei bitte als Anhang hinzufügen.\n\n" + path, channel, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { W500Localization.ShowMessage(channel + " konnte nicht geöffnet werden.\n\n" + ex.Message + "\n\n" + path, channel, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// The version string is parsed on every read; Version.Parse throws when
        /// InternalUpdateVersion is not a valid version.
        /// </summary>
        internal static Version W6328InstalledInternalVersion { get { return Version.Parse(InternalUpdateVersion); } }

        /// <summary>
        /// Reads the technical version of a local update package. The package carries it in
        /// W-Update.txt as TECHNICAL_VERSION (or INTERNAL_VERSION / BUILD) = a.b.c.d; without
        /// that entry the package file name is read like any other local update file.
        /// </summary>
        private bool TryReadW1101PackageVersion(string path, out Version version)
        {
            version = null;
            // The installed version is parsed before the archive is opened and is needed only for
            // the file-name fallback at the end.
            Version installed = Version.Parse(InternalUpdateVersion);
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // Entries are matched by file name alone, so W-Update.txt may sit in any
                    // folder of the package; the first one found is used.
                    ZipArchiveEntry info = archive.Entries.FirstOrDefault(e => string.Equals(e.Name, "W-Update.txt", StringComparison.OrdinalIgnoreCase));
                    // An info file of 64 KiB or more is not read, and the version then comes from
                    // the file name.
                    if (info != null && info.Length < 64 * 1024)
                    {
                        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        using (StreamReader reader = new StreamReader(info.Open(), Encoding.UTF8))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                int eq = line.IndexOf('=');
                                // Only key=value lines with a non-empty key are kept. A later line
                                // with the same key overwrites an earlier one, and keys ignore
                                // case.
                                if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                            }
                        }
                        // The keys are tried in this order, and the first one that parses as a
                        // version wins.
                        foreach (string key in new[] { "TECHNICAL_VERSION", "INTERNAL_VERSION", "BUILD" })
                        {
                            Version parsed;
                            string text;
                            if (values.TryGetValue(key, out text) && Version.TryParse(text, out parsed))
                            {
                                // The parsed version goes through NormalizeLocalUpdateVersion
                                // before it is returned.
                                version = NormalizeLocalUpdateVersion(parsed);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            // Reached when there is no info entry, when it is too large, or when none of its keys
            // holds a parsable version.
            return TryParseLocalUpdateVersionName(Path.GetFileName(path), installed, out version);
        }

        /// <summary>
        /// 11.9: checks the program's own installation and data set and returns the report text.
        /// Every finding is one line starting with FEHLER or HINWEIS; nothing is changed.
        /// </summary>
        internal string BuildW5223AuditReport()
        {
            // Errors and notes are collected separately and written together at the end, errors
            // first.
            List<string> errors = new List<string>(), notes = new List<string>();
            StringBuilder text = new StringBuilder();
            text.AppendLine(W500Localization.ProgramText("Qualitätsprüfung / Prüfbericht") + " – " + VersionText);
            text.AppendLine(W500Localization.ProgramText("Erstellt am ") + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " · " + W500Localization.ProgramText("Interner Stand: ") + InternalUpdateVersion);
            text.AppendLine();
            text.AppendLine(W500Localization.ProgramText("1 Installation"));
            text.AppendLine(W500Localization.ProgramText("Programmordner: ") + AppDomain.CurrentDomain.BaseDirectory);
            text.AppendLine(W500Localization.ProgramText("Datenordner: ") + dataDirectory);
            try
            {
                Directory.CreateDirectory(dataDirectory);
                // A file with a random name proves write access and is deleted right away. Any
                // failure here, including the drive query below, is reported as an unwritable data
                // folder.
                string probe = Path.Combine(dataDirectory, ".w-pruefung-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "W");
                File.Delete(probe);
                text.AppendLine(W500Localization.ProgramText("Datenordner beschreibbar: ja"));
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dataDirectory)));
                // The division rounds down to whole MiB, so 1.5 GiB free shows as 1536 MB.
                text.AppendLine(W500Localization.ProgramText("Freier Speicher: ") + (drive.AvailableFreeSpace / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MB");
                // Below 100 MiB free space gives a note, not an error.
                if (drive.AvailableFreeSpace < 100L * 1024 * 1024) notes.Add(W500Localization.ProgramText("Weniger als 100 MB freier Speicher im Datenlaufwerk."));
            }
            catch (Exception ex) { errors.Add(W500Localization.ProgramText("Datenordner ist nicht beschreibbar: ") + ex.Message); }
            // Competitions and shared master data are stored in two files.
            foreach (string file in new[] { dataFile, sharedDataFile }.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                if (!File.Exists(file)) { notes.Add(W500Localization.ProgramText("Noch keine Datenbank vorhanden.") + " " + file); continue; }
                // Size and SHA-256 hash of each existing data file go into the report; a read
                // failure becomes an error.
                try { text.AppendLine(W500Localization.ProgramText("Datenbank: ") + file + " · " + new FileInfo(file).Length.ToString(CultureInfo.InvariantCulture) + " Byte · SHA-256 " + ComputeSha256(file)); }
                catch (Exception ex) { errors.Add(W500Localization.ProgramText("Datenbank ist nicht lesbar: ") + file + " · " + ex.Message); }
            }
            if (!W6328DocumentUpdater.HasInstalledDocumentSet) notes.Add(W500Localization.ProgramText("Handbücher und Flyer sind nicht vollständig installiert (W-11)."));
            if (data.Settings != null && !string.IsNullOrWhiteSpace(data.Settings.BackupFolder) && !Directory.Exists(data.Settings.BackupFolder)) notes.Add(W500Localization.ProgramText("Der gespeicherte Sicherungsordner ist nicht erreichbar: ") + data.Settings.BackupFolder);

            text.AppendLine();
            text.AppendLine(W500Localization.ProgramText("2 Datenbestand"));
            // These counts include null entries in the lists.
            text.AppendLine(W500Localization.ProgramText("Wettkämpfe: ") + data.Competitions.Count + " · " + W500Localization.ProgramText("Schützen: ") + data.Members.Count + " · " + W500Localization.ProgramText("Starts: ") + data.StartRegistrations.Count + " · " + W500Localization.ProgramText("Vereine: ") + data.Clubs.Count);
            HashSet<string> memberIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (MemberRecord m in data.Members)
            {
                if (m == null) { errors.Add(W500Localization.ProgramText("Leerer Mitgliedsdatensatz.")); continue; }
                // The id set built here is used by the start and membership checks below. Because
                // of short-circuiting, a blank id is never added, and the second use of an id is
                // the one reported.
                if (string.IsNullOrWhiteSpace(m.Id) || !memberIds.Add(m.Id)) errors.Add(W500Localization.ProgramText("Mitglied mit fehlender oder doppelter ID: ") + m.FullName + " (" + m.Id + ")");
                if (string.IsNullOrWhiteSpace(m.FirstName) && string.IsNullOrWhiteSpace(m.LastName)) errors.Add(W500Localization.ProgramText("Mitglied ohne Namen: ") + m.Id);
            }
            // The duplicate key joins first name, last name, club and normalised birth date in
            // upper case, so differently written dates still group together. Members without a
            // last name are left out.
            foreach (var twin in data.Members.Where(x => x != null && !string.IsNullOrWhiteSpace(x.LastName)).GroupBy(x => ((x.FirstName ?? "").Trim() + "|" + (x.LastName ?? "").Trim() + "|" + (x.Club ?? "").Trim() + "|" + NormalizeMemberDate(x.BirthDate)).ToUpperInvariant()).Where(g => g.Count() > 1))
                notes.Add(W500Localization.ProgramText("Mögliche Dublette: ") + twin.First().FullName + " · " + twin.First().Club + " (" + twin.Count() + "×)");
            foreach (StartRegistration s in data.StartRegistrations.Where(x => x != null))
            {
                // A start without a member id is looked up as "", which is never in the set, so it
                // is always reported.
                if (!memberIds.Contains(s.MemberId ?? "")) errors.Add(W500Localization.ProgramText("Startmeldung ohne vorhandenes Mitglied: ") + s.CompetitionName + " · " + s.DisciplineCode + " · " + W500Localization.ProgramText("Mitglieds-ID ") + s.MemberId);
                if (string.IsNullOrWhiteSpace(s.DisciplineCode)) errors.Add(W500Localization.ProgramText("Startmeldung ohne Disziplin: ") + s.CompetitionName + " · " + s.Id);
            }
            foreach (MembershipRecord ms in data.Memberships.Where(x => x != null && !memberIds.Contains(x.MemberId ?? "")))
                errors.Add(W500Localization.ProgramText("Mitgliedschaft ohne vorhandenes Mitglied: ") + ms.OrganizationName + " · " + W500Localization.ProgramText("Mitglieds-ID ") + ms.MemberId);
            HashSet<string> competitionIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (CompetitionRecord c in data.Competitions.Where(x => x != null))
            {
                string name = (c.Name ?? "") + " (" + c.Date.ToString("dd.MM.yyyy") + ")";
                if (string.IsNullOrWhiteSpace(c.Id) || !competitionIds.Add(c.Id)) errors.Add(W500Localization.ProgramText("Wettkampf mit fehlender oder doppelter ID: ") + name);
                if (string.IsNullOrWhiteSpace(c.Name)) notes.Add(W500Localization.ProgramText("Wettkampf ohne Bezeichnung: ") + c.Id);
                // All three scoring values must be positive; otherwise no maximum is derived and
                // result checks against it are skipped.
                bool scoring = c.SeriesCount > 0 && c.ShotsPerSeries > 0 && c.MaxPerShot > 0;
                if (!scoring) errors.Add(W500Localization.ProgramText("Unvollständige Wertungsangaben: ") + name);
                // Example: 6 series × 10 shots × 10.9 per shot gives a maximum of 654.
                decimal maximum = scoring ? c.SeriesCount * c.ShotsPerSeries * c.MaxPerShot : 0m;
                List<ParticipantResult> participants = (c.Participants ?? new List<ParticipantResult>()).Where(x => x != null).ToList();
                // Start numbers are trimmed and compared ignoring case, so "12" and " 12" count as
                // one number.
                foreach (var number in participants.Where(x => !string.IsNullOrWhiteSpace(x.StartNumber)).GroupBy(x => x.StartNumber.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                    errors.Add(W500Localization.ProgramText("Doppelte Startnummer ") + number.Key + ": " + name);
                foreach (ParticipantResult p in participants)
                {
                    // Checked only when the competition has a usable maximum.
                    if (maximum > 0 && p.Total > maximum) errors.Add(W500Localization.ProgramText("Ergebnis über dem Höchstwert: ") + p.FullName + " " + p.Total.ToString("0.##") + " > " + maximum.ToString("0.##") + " · " + name);
                    if ((p.SeriesValues ?? new List<decimal>()).Any(v => v < 0)) errors.Add(W500Localization.ProgramText("Negativer Serienwert: ") + p.FullName + " · " + name);
                }
            }
            // Club entries that differ only in case or surrounding spaces are reported as
            // duplicates.
            foreach (var club in data.Clubs.Where(x => !string.IsNullOrWhiteSpace(x)).GroupBy(x => x.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                notes.Add(W500Localization.ProgramText("Verein mehrfach in der Vereinsliste: ") + club.Key);
            if (data.Clubs.Any(string.IsNullOrWhiteSpace)) notes.Add(W500Localization.ProgramText("Leerer Eintrag in der Vereinsliste."));
            // Null directory records are skipped; only named ones pass.
            if (data.ClubDirectory.Any(x => x != null && string.IsNullOrWhiteSpace(x.Name))) errors.Add(W500Localization.ProgramText("Vereinsverzeichnis enthält einen Verein ohne Namen."));

            text.AppendLine();
            text.AppendLine(W500Localization.ProgramText("3 Ergebnis"));
            foreach (string e in errors) text.AppendLine("FEHLER: " + e);
            foreach (string n in notes) text.AppendLine("HINWEIS: " + n);
            // Notes do not count toward the summary. Example: three errors and two notes end with
            // "3 Fehler gefunden.".
            text.AppendLine(errors.Count == 0 ? W500Localization.ProgramText("Keine Fehler gefunden.") : errors.Count + W500Localization.ProgramText(" Fehler gefunden."));
            return text.ToString();
        }
    }
}
