/*
 * Manages the body text, range rules, logos and printing of certificates. Settings-based methods
 * first create defaults if data.Settings is null and then call Normalize. They map the document
 * type to a canonical name and pick one of four stored body-text fields, Participation, Winner,
 * Team or Standard, with everything unknown going to Standard. A blank stored text means "use the
 * built-in default", so a reset only needs to write an empty string. The manual page copies its
 * field values into one CertificatePrintItem and hands it to CreateCertificateDocument, which
 * prints one portrait page per item. Logo paths come from settings when that side is editable,
 * otherwise from files beside the executable.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a modal grid editor for place-range texts and returns true only when the dialog
        /// ends with OK. The caller's list changes only after every row passes validation. Cancel,
        /// closing the window or a validation error leaves the list untouched.
        /// </summary>
        private bool EditCertificateTextRules(IWin32Window owner, List<CertificateTextRule> rules)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = W500Localization.ProgramText("Individuelle Urkundentexte nach Platzierungsbereich");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(920, 560);
                dialog.MinimumSize = new Size(760, 460);

                // Three rows: a fixed 58 px row for the hint, a row for the grid that takes the
                // remaining height, and a fixed 52 px row for the buttons.
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                root.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "Für frei definierbare Bereiche können unterschiedliche Texte verwendet werden, z. B. 1–3, 4–10 und 11–20. Nicht erfasste Plätze verwenden den allgemeinen Urkundentext.",
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(51, 65, 85)
                }, 0, 0);

                DataGridView grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = true,
                    AllowUserToDeleteRows = true,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    BackgroundColor = Color.White,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect
                };
                // The column names "From", "To" and "Text" are looked up by name in the OK
                // handler, so renaming a column there breaks parsing.
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "From", HeaderText = "Von Platz", FillWeight = 24, MinimumWidth = 80 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "To", HeaderText = "Bis Platz", FillWeight = 24, MinimumWidth = 80 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Text", HeaderText = "Individueller Text", FillWeight = 152, MinimumWidth = 420 });
                // Rules are listed sorted by start place. Their int values come back as objects
                // and are re-read as text on OK.
                foreach (CertificateTextRule rule in rules.OrderBy(x => x.FromPlace))
                    grid.Rows.Add(rule.FromPlace, rule.ToPlace, rule.Text);
                root.Controls.Add(grid, 0, 1);

                // Flow is right to left, so the first control added (Cancel) sits rightmost, then
                // OK, with the example button furthest left.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                Button cancel = MakeButton("Abbrechen", null, false);
                Button ok = MakeButton("Bereiche übernehmen", null, true);
                Button example = MakeButton("Beispiel 1–3 / 4–10", null, false);
                // Replaces every row instead of appending. Nothing reaches the rules list until OK
                // succeeds.
                example.Click += delegate
                {
                    grid.Rows.Clear();
                    grid.Rows.Add(1, 3, "Für die hervorragende sportliche Leistung wird diese Urkunde verliehen.");
                    grid.Rows.Add(4, 10, "Für die erfolgreiche Teilnahme und die gezeigte sportliche Leistung wird diese Urkunde verliehen.");
                };
                cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                // A failed check shows a message and returns without closing, so the user's grid
                // input stays for correction.
                ok.Click += delegate
                {
                    List<CertificateTextRule> parsed = new List<CertificateTextRule>();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        // Skips the empty placeholder row that AllowUserToAddRows keeps at the
                        // bottom.
                        if (row.IsNewRow) continue;
                        // Convert.ToString turns a null cell value into an empty string, so Trim
                        // is safe on untouched cells.
                        string fromText = Convert.ToString(row.Cells["From"].Value).Trim();
                        string toText = Convert.ToString(row.Cells["To"].Value).Trim();
                        string text = Convert.ToString(row.Cells["Text"].Value).Trim();
                        // Fully blank rows are ignored silently; only partly filled rows are
                        // treated as errors.
                        if (fromText.Length == 0 && toText.Length == 0 && text.Length == 0) continue;
                        int from;
                        int to;
                        // Non-numeric or non-positive places, or a missing text, reject the whole
                        // edit. For example, a row "0 / 3 / text" fails because 0 is not above
                        // zero.
                        if (!int.TryParse(fromText, out from) || !int.TryParse(toText, out to) || from <= 0 || to <= 0 || text.Length == 0)
                        {
                            W500Localization.ShowMessage("Jede Zeile benötigt einen gültigen Von-Platz, Bis-Platz und einen Text.", "Ungültige Bereichsangabe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // A reversed range is accepted and turned around: from 10 to 4 is stored
                        // as 4–10.
                        if (from > to)
                        {
                            int swap = from;
                            from = to;
                            to = swap;
                        }
                        parsed.Add(new CertificateTextRule { FromPlace = from, ToPlace = to, Text = text });
                    }
                    // Sorting by start, then end, lets the overlap check below compare only
                    // neighbouring entries.
                    parsed = parsed.OrderBy(x => x.FromPlace).ThenBy(x => x.ToPlace).ToList();
                    // Ranges are inclusive, so 1–3 and 3–5 are rejected (3 <= 3), while 1–3 and
                    // 4–10 pass (4 > 3). If no neighbour pair overlaps, each start is above the
                    // previous end and ends keep rising, so no distant pair can overlap either.
                    for (int i = 1; i < parsed.Count; i++)
                    {
                        if (parsed[i].FromPlace <= parsed[i - 1].ToPlace)
                        {
                            W500Localization.ShowMessage("Die Platzierungsbereiche dürfen sich nicht überschneiden.", "Überschneidung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    // Clear plus AddRange changes the caller's list instance itself, so the caller
                    // sees the new rules through its existing reference.
                    rules.Clear();
                    rules.AddRange(parsed);
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                buttons.Controls.Add(example);
                root.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(root);
                return W400ThemeManager.ShowDialogPrepared(dialog, owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Returns the localized built-in text for a canonical type, matched ignoring case. Any
        /// other value, including null, gets the general certificate text.
        /// </summary>
        private string DefaultCertificateBodyText(string canonicalType)
        {
            if (string.Equals(canonicalType, "Teilnahmebescheinigung", System.StringComparison.OrdinalIgnoreCase))
                return W500Localization.ProgramText("Für die erfolgreiche Teilnahme an diesem Wettkampf wird diese Bescheinigung ausgestellt.");
            if (string.Equals(canonicalType, "Siegerurkunde", System.StringComparison.OrdinalIgnoreCase))
                return W500Localization.ProgramText("Für die hervorragende sportliche Leistung wird diese Siegerurkunde verliehen.");
            if (string.Equals(canonicalType, "Mannschaftsurkunde", System.StringComparison.OrdinalIgnoreCase))
                return W500Localization.ProgramText("Für die hervorragende Mannschaftsleistung wird diese Urkunde verliehen.");
            return W500Localization.ProgramText("Für die erfolgreiche Teilnahme und die gezeigte sportliche Leistung wird diese Urkunde verliehen.");
        }

        /// <summary>
        /// Reads the saved body text for a type. An empty or whitespace-only saved value falls back
        /// to the default, which is how a reset takes effect on the next read.
        /// </summary>
        private string GetSavedCertificateBodyText(string documentType)
        {
            if (data.Settings == null)
                data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonicalType = W500Localization.Canonical(documentType);
            string savedText;
            if (string.Equals(canonicalType, "Teilnahmebescheinigung", System.StringComparison.OrdinalIgnoreCase))
                savedText = data.Settings.CertificateBodyParticipation;
            else if (string.Equals(canonicalType, "Siegerurkunde", System.StringComparison.OrdinalIgnoreCase))
                savedText = data.Settings.CertificateBodyWinner;
            else if (string.Equals(canonicalType, "Mannschaftsurkunde", System.StringComparison.OrdinalIgnoreCase))
                savedText = data.Settings.CertificateBodyTeam;
            else
                savedText = data.Settings.CertificateBodyStandard;
            return string.IsNullOrWhiteSpace(savedText) ? DefaultCertificateBodyText(canonicalType) : savedText;
        }

        /// <summary>
        /// Stores the trimmed body in the field chosen by canonical type and then persists all data
        /// through SaveData. Nothing is written in read-only mode.
        /// </summary>
        private void SaveCertificateTextSettings(string documentType, string bodyText, List<CertificateTextRule> rules)
        {
            if (readOnlyMode)
            {
                W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (data.Settings == null)
                data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonicalType = W500Localization.Canonical(documentType);
            // A null body is stored as an empty string. Saving an empty or blank body therefore
            // acts like a reset, because reading falls back to the default.
            string cleanText = (bodyText ?? "").Trim();
            if (string.Equals(canonicalType, "Teilnahmebescheinigung", System.StringComparison.OrdinalIgnoreCase))
                data.Settings.CertificateBodyParticipation = cleanText;
            else if (string.Equals(canonicalType, "Siegerurkunde", System.StringComparison.OrdinalIgnoreCase))
                data.Settings.CertificateBodyWinner = cleanText;
            else if (string.Equals(canonicalType, "Mannschaftsurkunde", System.StringComparison.OrdinalIgnoreCase))
                data.Settings.CertificateBodyTeam = cleanText;
            else
                data.Settings.CertificateBodyStandard = cleanText;
            // Null rules keep the stored rules unchanged. Otherwise each rule is copied into a new
            // object, so later edits to the caller's rule objects do not reach the settings.
            if (rules != null)
                data.Settings.CertificateTextRules = rules.Select(x => new CertificateTextRule { FromPlace = x.FromPlace, ToPlace = x.ToPlace, Text = x.Text }).ToList();
            SaveData();
        }

        /// <summary>
        /// Clears the body field for the type so reads return the default. With resetRules it also
        /// replaces the rule list with an empty one, then saves.
        /// </summary>
        private void ResetCertificateTextSettings(string documentType, bool resetRules)
        {
            if (readOnlyMode)
            {
                W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (data.Settings == null)
                data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string canonicalType = W500Localization.Canonical(documentType);
            if (string.Equals(canonicalType, "Teilnahmebescheinigung", System.StringComparison.OrdinalIgnoreCase))
                data.Settings.CertificateBodyParticipation = "";
            else if (string.Equals(canonicalType, "Siegerurkunde", System.StringComparison.OrdinalIgnoreCase))
                data.Settings.CertificateBodyWinner = "";
            else if (string.Equals(canonicalType, "Mannschaftsurkunde", System.StringComparison.OrdinalIgnoreCase))
                data.Settings.CertificateBodyTeam = "";
            else
                data.Settings.CertificateBodyStandard = "";
            if (resetRules)
                data.Settings.CertificateTextRules = new List<CertificateTextRule>();
            SaveData();
        }

        /// <summary>
        /// Picks the first rule, by start place, whose inclusive range contains the place. With
        /// rules 1–3 and 4–10, place 5 gets the 4–10 text, trimmed, while place 11 gets the
        /// fallback, and a null fallback becomes "". A matching rule with blank text also yields
        /// the fallback; no further rule is tried.
        /// </summary>
        private string ResolveCertificateBodyText(int place, string fallback, List<CertificateTextRule> rules)
        {
            if (rules != null)
            {
                CertificateTextRule match = rules.OrderBy(x => x.FromPlace)
                    .FirstOrDefault(x => place >= x.FromPlace && place <= x.ToPlace);
                if (match != null && !string.IsNullOrWhiteSpace(match.Text))
                    return match.Text.Trim();
            }
            return fallback ?? "";
        }

        /// <summary>
        /// Builds the manual single-certificate tab. It prefills competition data from current when
        /// that is set, otherwise it uses empty fields and today's date.
        /// </summary>
        private TabPage BuildManualCertificatePage(Form owner)
        {
            TabPage page = new TabPage("W-10-02-00 Einzelurkunde manuell");
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel inp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 14, Padding = new Padding(14) };
            inp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            inp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 10 and 11 hold the logo pickers and get 52 px; the other twelve fixed rows get
            // 42 px. Row 13, the body text, takes the remaining height.
            for (int i = 0; i < 13; i++) inp.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 10 || i == 11 ? 52 : 42));
            inp.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Index 0 is selected before the SelectedIndexChanged handler is attached, so the body
            // is initialised explicitly from "Urkunde" further down instead of through the
            // handler.
            ComboBox type = NewCombo(); type.Items.AddRange(new object[] { "Urkunde", "Teilnahmebescheinigung", "Siegerurkunde", "Mannschaftsurkunde" }); type.SelectedIndex = 0;
            TextBox recipient = NewText(); TextBox club = NewText(); club.Text = current == null ? "" : current.HostClub;
            TextBox cmp = NewText(); cmp.Text = current == null ? "" : current.Name;
            TextBox dis = NewText(); dis.Text = GetCurrentCertificateDisciplineText();
            TextBox res = NewText(); TextBox pl = NewText(); TextBox loc = NewText(); loc.Text = current == null ? "" : current.Location; TextBox dat = NewText(); dat.Text = current == null ? DateTime.Today.ToString("dd.MM.yyyy") : current.Date.ToString("dd.MM.yyyy");
            TextBox clubLocation = NewText(); clubLocation.Text = GetClubLocation(club.Text);
            // The location changes only when the directory gives a non-empty city for the new club
            // name, so a location typed by hand survives when the club is unknown.
            club.TextChanged += delegate
            {
                string location = GetClubLocation(club.Text);
                if (!string.IsNullOrWhiteSpace(location))
                    clubLocation.Text = location;
            };
            // Loading the logo paths before attaching the persistence handlers keeps the loaded
            // values from passing through PersistCertificateLogoSelection. A director that counts
            // as a placeholder is shown as a localized prompt instead.
            TextBox leftImage = NewText(); TextBox rightImage = NewText(); LoadCertificateLogoPaths(leftImage, rightImage); AttachCertificateLogoPersistence(leftImage, rightImage); TextBox sig = NewText(); sig.Text = current == null ? "" : (IsDirectorPlaceholder(current.Director) ? W500Localization.ProgramText("Bitte eingeben") : current.Director);
            TextBox body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = GetSavedCertificateBodyText("Urkunde") };
            // Switching the type replaces the body box with the saved or default text for the new
            // type, discarding unsaved edits.
            type.SelectedIndexChanged += delegate { body.Text = GetSavedCertificateBodyText(W500Localization.Canonical(type.Text)); };
            AddRow(inp, 0, "W-10-02-10 Dokumentart", type);
            AddRow(inp, 1, "W-10-02-11 Name / Empfänger", recipient);
            AddRow(inp, 2, "W-10-02-12 Veranstalter / Verein", club);
            AddRow(inp, 3, "W-10-02-13 Vereinsort", clubLocation);
            AddRow(inp, 4, "W-10-02-14 Wettkampf", cmp);
            AddRow(inp, 5, "W-10-02-15 Disziplin", dis);
            AddRow(inp, 6, "W-10-02-16 Ergebnis", res);
            AddRow(inp, 7, "W-10-02-17 Platz", pl);
            AddRow(inp, 8, "W-10-02-18 Ort der Urkunde", loc);
            AddRow(inp, 9, "W-10-02-19 Datum", dat);
            inp.Controls.Add(NewRightLabel("W-10-02-20 Grafik links"), 0, 10);
            inp.Controls.Add(BuildImagePicker(leftImage, owner, CertificateLeftLogoEditable, "W-10-02-21"), 1, 10);
            inp.Controls.Add(NewRightLabel("W-10-02-22 Grafik rechts"), 0, 11);
            inp.Controls.Add(BuildImagePicker(rightImage, owner, CertificateRightLogoEditable, "W-10-02-23"), 1, 11);
            AddRow(inp, 12, "W-10-02-24 Unterzeichner", sig);
            inp.Controls.Add(NewRightLabel("W-10-02-25 Urkundentext"), 0, 13); inp.Controls.Add(body, 1, 13);
            FlowLayoutPanel act = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 6, 10, 6) };
            Button back = MakeButton("← Zurück", null, false);
            Button printButton = MakeButton("Drucken / PDF", null, true);
            Button preview = MakeButton("Vorschau", null, false);
            Button saveText = MakeButton("Text speichern", null, true);
            Button restoreText = MakeButton("Standardtext wiederherstellen", null, false);
            // Must run after MakeButton has set the caption, because SetCertificateNumber prefixes
            // the existing text.
            SetCertificateNumber(back, "W-10-02-90");
            SetCertificateNumber(printButton, "W-10-02-83");
            SetCertificateNumber(preview, "W-10-02-82");
            SetCertificateNumber(saveText, "W-10-02-81");
            SetCertificateNumber(restoreText, "W-10-02-80");
            back.Click += delegate { owner.Close(); };
            // The read-only check is repeated here so the success message is not shown when
            // SaveCertificateTextSettings returns without saving. Null rules leave the range rules
            // as they are.
            saveText.Click += delegate { if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } SaveCertificateTextSettings(type.Text, body.Text, null); W500Localization.ShowMessage("Der individuelle Urkundentext wurde dauerhaft gespeichert.", "Urkundentext gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            restoreText.Click += delegate
            {
                // The same read-only guard keeps the confirmation message from appearing when no
                // reset happened.
                if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                ResetCertificateTextSettings(type.Text, false);
                // After the reset the stored field is empty, so this read returns the built-in
                // default for the type.
                body.Text = GetSavedCertificateBodyText(W500Localization.Canonical(type.Text));
                W500Localization.ShowMessage("Der Standardtext wurde wiederhergestellt.", "Standardtext", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // Manuelle Einzelurkunde benutzt denselben Hochformat-Druckgenerator wie die Serienausgabe.
            Func<PrintDocument> createDocument = delegate
            {
                CertificatePrintItem item = new CertificatePrintItem
                {
                    Recipient = recipient.Text.Trim(),
                    Club = club.Text.Trim(),
                    ClubLocation = clubLocation.Text.Trim(),
                    ParticipantClub = "",
                    Competition = cmp.Text.Trim(),
                    Discipline = dis.Text.Trim(),
                    ValueClass = "",
                    Result = res.Text.Trim(),
                    Place = pl.Text.Trim(),
                    Location = loc.Text.Trim(),
                    DateText = dat.Text.Trim()
                };
                // If IsDirectorPlaceholder reports the signer field as a placeholder, an empty
                // signer is passed instead of the field text.
                string signerText = IsDirectorPlaceholder(sig.Text) ? "" : sig.Text.Trim();
                return CreateCertificateDocument(new List<CertificatePrintItem> { item }, type.Text, leftImage.Text, rightImage.Text, signerText, body.Text);
            };
            // Each click builds a fresh document from the current field values and disposes it
            // once preview or printing returns.
            preview.Click += delegate { using (PrintDocument doc = createDocument()) { ShowPrintPreviewWithConfiguredPrinter(doc, owner, 1100, 850); } };
            printButton.Click += delegate { using (PrintDocument doc = createDocument()) { PrintWithConfiguredPrinter(doc, owner); } }; act.Controls.Add(printButton);
            act.Controls.Add(preview);
            act.Controls.Add(saveText);
            act.Controls.Add(restoreText);
            // The break after the restore button moves Back onto its own line in the right-to-left
            // flow.
            act.SetFlowBreak(restoreText, true);
            act.Controls.Add(back);
            scroll.Controls.Add(inp); scroll.Controls.Add(act);
            // W5209: Buttonleiste bei schmalem Formular umbrechen.
            W5209ResponsiveLayout.BindWrappedFlowHeight(act, 70);
            page.Controls.Add(scroll); return page;
        }

        /// <summary>
        /// Places two label/control pairs in columns 0–3, so the table needs at least four columns.
        /// </summary>
        private void AddRowFourColumns(TableLayoutPanel table, int row, string leftLabel, Control leftControl, string rightLabel, Control rightControl)
        {
            table.Controls.Add(NewRightLabel(leftLabel), 0, row);
            table.Controls.Add(leftControl, 1, row);
            table.Controls.Add(NewRightLabel(rightLabel), 2, row);
            table.Controls.Add(rightControl, 3, row);
        }

        /// <summary>
        /// Like the four-column row, but labels carry support IDs and both controls also get field
        /// help and a support ID.
        /// </summary>
        private void AddCompactPairRow(TableLayoutPanel table, int row, string leftSupportId, string leftLabel, Control leftControl, string rightSupportId, string rightLabel, Control rightControl)
        {
            table.Controls.Add(NewRightLabel(leftSupportId, leftLabel), 0, row);
            table.Controls.Add(leftControl, 1, row);
            table.Controls.Add(NewRightLabel(rightSupportId, rightLabel), 2, row);
            table.Controls.Add(rightControl, 3, row);
            SetFieldHelp(leftControl, leftLabel);
            SetSupportId(leftControl, leftSupportId, leftLabel);
            SetFieldHelp(rightControl, rightLabel);
            SetSupportId(rightControl, rightSupportId, rightLabel);
        }

        /// <summary>
        /// The control spans columns 1–3, so one field uses the full width beside its label.
        /// </summary>
        private void AddCompactWideRow(TableLayoutPanel table, int row, string supportId, string label, Control control)
        {
            table.Controls.Add(NewRightLabel(supportId, label), 0, row);
            table.Controls.Add(control, 1, row);
            table.SetColumnSpan(control, 3);
            SetFieldHelp(control, label);
            SetSupportId(control, supportId, label);
        }

        /// <summary>
        /// Turns caption "Vorschau" with number "W-10-02-82" into "W-10-02-82 Vorschau", and sets
        /// AccessibleName the same way. It replaces any existing Tag with a marker string. A null
        /// control or blank number changes nothing, and a second call would add a second prefix.
        /// </summary>
        private void SetCertificateNumber(Control control, string number)
        {
            if (control == null || string.IsNullOrWhiteSpace(number)) return;
            string text = control.Text ?? string.Empty;
            control.Text = number + " " + text;
            control.AccessibleName = number + (string.IsNullOrWhiteSpace(text) ? string.Empty : " " + text);
            control.Tag = "W5210-TwoLineNumber";
        }

        /// <summary>
        /// Finds the first directory entry whose trimmed name equals the trimmed club name,
        /// ignoring case, and returns its city. A blank name, a missing directory, no match or a
        /// blank city all give "". Later entries with the same name are not consulted.
        /// </summary>
        private string GetClubLocation(string clubName)
        {
            string key = (clubName ?? "").Trim();
            if (key.Length == 0)
                return "";
            if (data != null && data.ClubDirectory != null)
            {
                ClubDirectoryRecord club = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals((x.Name ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
                if (club != null)
                {
                    string city = (club.City ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(city))
                        return city;
                }
            }
            return "";
        }

        /// <summary>
        /// Joins code and name with " – " when both are present, otherwise returns whichever is
        /// present, or "" when there is no current competition.
        /// </summary>
        private string GetCurrentCertificateDisciplineText()
        {
            if (current == null) return "";
            string code = (current.DisciplineCode ?? "").Trim();
            string name = (current.DisciplineName ?? "").Trim();
            if (code.Length > 0 && name.Length > 0) return code + " – " + name;
            if (code.Length > 0) return code;
            return name;
        }

        /// <summary>
        /// Builds a portrait document with 35-unit margins that prints one page per non-null item.
        /// The document name gets a series suffix for several items, the recipient for one, and
        /// nothing for none.
        /// </summary>
        private PrintDocument CreateCertificateDocument(List<CertificatePrintItem> items, string documentType, string leftPath, string rightPath, string signer, string body)
        {
            List<CertificatePrintItem> printableItems = items == null ? new List<CertificatePrintItem>() : items.Where(x => x != null).ToList();
            int pageIndex = 0;
            PrintDocument document = new PrintDocument
            {
                DocumentName = documentType + (printableItems.Count > 1 ? " – Serienausgabe" : (printableItems.Count == 1 ? " – " + printableItems[0].Recipient : "")),
                DefaultPageSettings = { Landscape = false, Margins = new Margins(35, 35, 35, 35) }
            };
            // pageIndex is shared by both handlers. Resetting it at BeginPrint lets the same
            // document print again from the first item instead of ending at once.
            document.BeginPrint += delegate { pageIndex = 0; };
            document.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                // An empty list still gets one PrintPage call, which draws nothing and ends the
                // job.
                if (pageIndex >= printableItems.Count) { e.HasMorePages = false; return; }
                // The watermark is drawn first, so certificate content lies on top of it.
                W6320DemoOutput.DrawWatermark(e.Graphics, e.MarginBounds);
                CertificatePrintItem item = printableItems[pageIndex];
                // A non-blank per-item body text overrides the shared body passed in.
                string itemBody = string.IsNullOrWhiteSpace(item.BodyText) ? body : item.BodyText;
                DrawCertificatePage(e.Graphics, e.MarginBounds, documentType, item.Recipient, item.Club, item.ClubLocation, item.ParticipantClub, item.Competition, item.Discipline, item.Result, item.Place, item.Location, item.DateText, leftPath, rightPath, signer, itemBody, item.ValueClass);
                pageIndex++;
                // With three items, the flag stays true after pages 1 and 2 and becomes false
                // after page 3, when pageIndex reaches 3.
                e.HasMorePages = pageIndex < printableItems.Count;
            };
            return document;
        }

        /// <summary>
        /// Resolves against the application base directory. A null file name yields that directory
        /// itself.
        /// </summary>
        private string GetBundledLogoPath(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName ?? "");
        }

        /// <summary>
        /// An existing saved file wins. A saved path to a missing file silently falls back to the
        /// bundled file, and "" is returned if that is missing too.
        /// </summary>
        private string ResolveCertificateLogoPath(string savedPath, string fallbackFileName)
        {
            string cleaned = (savedPath ?? "").Trim();
            if (cleaned.Length > 0 && File.Exists(cleaned))
                return cleaned;
            string bundled = GetBundledLogoPath(fallbackFileName);
            return File.Exists(bundled) ? bundled : "";
        }

        /// <summary>
        /// A non-editable side ignores its saved path, always shows the bundled file and is made
        /// read-only.
        /// </summary>
        private void LoadCertificateLogoPaths(TextBox leftImage, TextBox rightImage)
        {
            if (leftImage == null || rightImage == null)
                return;
            if (data.Settings == null)
                data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            string rightFile = RightLogoFile;
            string left = CertificateLeftLogoEditable ? data.Settings.CertificateLeftLogoPath : "";
            string right = CertificateRightLogoEditable ? data.Settings.CertificateRightLogoPath : "";
            leftImage.Text = ResolveCertificateLogoPath(left, LeftLogoFile);
            rightImage.Text = ResolveCertificateLogoPath(right, rightFile);
            leftImage.ReadOnly = !CertificateLeftLogoEditable;
            rightImage.ReadOnly = !CertificateRightLogoEditable;
        }

        /// <summary>
        /// Only editable sides persist, on every text change: true marks the left logo and false
        /// the right.
        /// </summary>
        private void AttachCertificateLogoPersistence(TextBox leftImage, TextBox rightImage)
        {
            if (leftImage == null || rightImage == null)
                return;
            if (CertificateLeftLogoEditable)
                leftImage.TextChanged += delegate { PersistCertificateLogoSelection(leftImage, true); };
            if (CertificateRightLogoEditable)
                rightImage.TextChanged += delegate { PersistCertificateLogoSelection(rightImage, false); };
        }
    }
}
