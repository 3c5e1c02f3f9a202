/*
 * Builds a tab page that turns the current competition's ranking into a list of placed shooters.
 * The user ticks who gets a certificate, fills in the document details, and then previews or
 * prints. Every selection control goes through applySelection, which rewrites the Print checkbox
 * of each grid row and refreshes the count label. collectItems reads the ticked rows back through
 * the RankedRow stored in each row's Tag, adds the form fields, and builds the
 * CertificatePrintItem list that CreateCertificateDocument renders. The grid's Print column and a
 * local copy of the placement text rules are shared by the rule editor, the save button and the
 * restore button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds and returns the whole page. owner is the parent for the rule editor and the image
        /// pickers, it is closed by the Back button, and it hosts the print preview.
        /// </summary>
        TabPage BuildAutomaticCertificatePage(Form owner)
        {
            var page = new TabPage("W-10-01-00 Platzierte automatisch");
            // The five rows are, top to bottom: the competition info, the grid, the selection
            // bars, the document fields and the bottom buttons. The RowStyles below must stay in
            // this order.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            // The grid row takes all remaining height. The auto-sized row below lets the two
            // selection bars grow when their contents wrap.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));

            var info = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Text = W500Localization.ProgramText("Wettkampf: ") + (current == null || string.IsNullOrWhiteSpace(current.Name) ? W500Localization.ProgramText("Kein Wettkampf gewählt") : current.Name) + W500Localization.ProgramText("\r\nDie Platzierungen, Namen, Vereine, Wertungsklassen und Ergebnisse werden direkt aus der Rangliste übernommen."),
                Tag = "NO_LOCALIZE"
            };
            root.Controls.Add(info, 0, 0);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(148, 163, 184),
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false
            };
            // Overrides the FixedSingle border set in the initializer, so the grid draws no border
            // of its own inside the frame panel it is placed in below.
            grid.BorderStyle = BorderStyle.None;
            grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";

            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 41, 59);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);

            // Print is added first, so it is column index 0. The CellValueChanged handler relies
            // on that index, so inserting a column before it would stop the count label from
            // updating.
            var printColumn = new DataGridViewCheckBoxColumn
            {
                Name = "Print",
                HeaderText = "Drucken",
                FillWeight = 42,
                MinimumWidth = 62
            };
            grid.Columns.Add(printColumn);
            // All other columns are read-only, so the Print checkbox is the only cell the user can
            // edit.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Place", HeaderText = "Platz", ReadOnly = true, FillWeight = 40, MinimumWidth = 55 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Schütze", ReadOnly = true, FillWeight = 115, MinimumWidth = 140 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Club", HeaderText = "Verein", ReadOnly = true, FillWeight = 100, MinimumWidth = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ValueClass", HeaderText = "Wertungsklasse", ReadOnly = true, FillWeight = 95, MinimumWidth = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Result", HeaderText = "Ergebnis", ReadOnly = true, FillWeight = 60, MinimumWidth = 80 });

            // Each ranked entry becomes one grid row in ranking order. Its result is formatted
            // with "0.##", so 95.5 shows as "95.5" and 96.0 shows as "96", using the current
            // culture's decimal separator.
            var ranking = BuildRanking();
            foreach (var r in ranking)
            {
                // Places 1 to 3 start ticked. This matches the preselected "Siegerurkunde",
                // because setting SelectedIndex further down runs before the SelectedIndexChanged
                // handler is attached and so never reselects.
                int index = grid.Rows.Add(r.Place <= 3, r.Place, r.Name, r.Club, r.ValueClass, r.Total.ToString("0.##"));
                // The RankedRow kept in Tag is the source that applySelection and collectItems
                // read. The displayed cell texts are never parsed back.
                grid.Rows[index].Tag = r;
            }
            {
                var w2309GridFrame = new W2309FixedInsetPanel(1, 3, 1, 1, true);
                w2309GridFrame.FixMargin(new Padding(3), 4);
                w2309GridFrame.AddContent(grid);
                root.Controls.Add(w2309GridFrame, 0, 1);
            }

            const int certificateActionGap = 5;
            // Two fixed 52-pixel rows hold the range controls and the quick-selection controls.
            // BindWrappedFlowHeight further down sets each bar's height when its content wraps.
            var actionsTable = new W10ButtonLiftTableLayoutPanel(5)
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0, 4, 0, 0)
            };
            actionsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            actionsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            var selectionActions = new W10StationaryFlowLayoutPanel(certificateActionGap) { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false, Padding = new Padding(0, 2, 0, 0) };
            var labelPlace = new Label { AutoSize = true, Text = "Plätze je Wertungsklasse:", Margin = new Padding(0, 9, 8, 0), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            var labelFrom = new Label { AutoSize = true, Text = "von", Margin = new Padding(0, 9, 5, 0) };
            // Both range boxes accept 1 to 999. Their defaults of 1 and 3 match the podium preset
            // and the places ticked when the grid is filled.
            var numPlaceFrom = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = 66, Margin = new Padding(0, 4, 8, 0), TextAlign = HorizontalAlignment.Center };
            var labelTo = new Label { AutoSize = true, Text = "bis", Margin = new Padding(0, 9, 5, 0) };
            var numPlaceTo = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 3, Width = 66, Margin = new Padding(0, 4, 8, 0), TextAlign = HorizontalAlignment.Center };
            var selectRangeButton = MakeButton("Bereich auswählen", null, true);
            var selectAllButton = MakeButton("Alle Platzierungen", null, false);
            var clearSelectionButton = MakeButton("Auswahl aufheben", null, false);
            SetCertificateNumber(labelPlace, "W-10-01-10");
            SetCertificateNumber(labelFrom, "W-10-01-11");
            SetCertificateNumber(labelTo, "W-10-01-12");
            SetCertificateNumber(selectRangeButton, "W-10-01-20");
            SetCertificateNumber(selectAllButton, "W-10-01-21");
            SetCertificateNumber(clearSelectionButton, "W-10-01-22");
            selectionActions.Controls.Add(labelPlace);
            selectionActions.Controls.Add(labelFrom);
            selectionActions.Controls.Add(numPlaceFrom);
            selectionActions.Controls.Add(labelTo);
            selectionActions.Controls.Add(numPlaceTo);
            selectionActions.Controls.Add(selectRangeButton);
            selectionActions.Controls.Add(selectAllButton);
            selectionActions.Controls.Add(clearSelectionButton);
            selectionActions.KeepAtOriginalVerticalPosition(labelPlace, labelFrom, numPlaceFrom, labelTo, numPlaceTo);

            // The settings must exist and be normalized before CertificateTextRules is read just
            // below.
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();

            // The rules are copied into new objects. Edits made in the rule editor on this page
            // therefore change only this list until "Texte speichern" hands it to
            // SaveCertificateTextSettings.
            var placementTextRules = new List<CertificateTextRule>(data.Settings.CertificateTextRules.Select(x => new CertificateTextRule
            {
                FromPlace = x.FromPlace,
                ToPlace = x.ToPlace,
                Text = x.Text
            }));

            var quickSelectionActions = new W10StationaryFlowLayoutPanel(5) { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false, Padding = new Padding(0, 1, 0, 0) };
            var podiumButton = MakeButton("Platz 1–3", null, false);
            var winnerButton = MakeButton("Nur Sieger", null, false);
            var placementTextButton = MakeButton("Individuelle Platztexte 1–x", null, false);
            SetCertificateNumber(podiumButton, "W-10-01-30");
            SetCertificateNumber(winnerButton, "W-10-01-31");
            SetCertificateNumber(placementTextButton, "W-10-01-32");
            var placementRuleCount = new Label { AutoSize = true, Text = "Keine individuellen Platztexte", Margin = new Padding(10, 9, 0, 0), ForeColor = Color.FromArgb(71, 85, 105) };
            var placementRuleHint = new Label { AutoSize = true, Text = "Der Bereich gilt in jeder Wertungsklasse separat.", Margin = new Padding(14, 9, 0, 0), ForeColor = Color.FromArgb(71, 85, 105) };
            var selectionCountLabel = new Label { AutoSize = true, Margin = new Padding(18, 9, 0, 0), Font = new Font("Segoe UI", 9, FontStyle.Bold) };

            quickSelectionActions.Controls.Add(podiumButton);
            quickSelectionActions.Controls.Add(winnerButton);
            quickSelectionActions.Controls.Add(placementTextButton);
            quickSelectionActions.Controls.Add(placementRuleCount);
            quickSelectionActions.Controls.Add(placementRuleHint);
            quickSelectionActions.Controls.Add(selectionCountLabel);
            quickSelectionActions.KeepAtOriginalVerticalPosition(placementRuleCount, placementRuleHint, selectionCountLabel);

            actionsTable.Controls.Add(selectionActions, 0, 0);
            actionsTable.Controls.Add(quickSelectionActions, 0, 1);
            root.Controls.Add(actionsTable, 0, 2);
            W5209ResponsiveLayout.BindWrappedFlowHeight(selectionActions, 52);
            W5209ResponsiveLayout.BindWrappedFlowHeight(quickSelectionActions, 52);

            // Counts the rows whose Print cell converts to true. A null cell counts as not
            // selected.
            Action updateSelectionCount = () =>
            {
                int selected = 0;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    object value = row.Cells["Print"].Value;
                    if (value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture)) selected++;
                }
                selectionCountLabel.Text = selected + W500Localization.ProgramText(" Urkunde(n) ausgewählt");
            };

            // Ends any pending cell edit first, so the editing value of the current checkbox does
            // not compete with the values written here. A row without a RankedRow tag is always
            // unticked, whatever the predicate returns.
            Action<Func<RankedRow, bool>> applySelection = predicate =>
            {
                grid.EndEdit();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    var ranked = row.Tag as RankedRow;
                    row.Cells["Print"].Value = ranked != null && predicate(ranked);
                }
                updateSelectionCount();
            };

            // Selects places from..to inclusive. If the bounds are reversed, they are swapped and
            // written back to the controls, so from 5 and to 2 become 2 and 5, and places 2
            // through 5 are ticked.
            Action applyRangeSelection = () =>
            {
                int from = (int)numPlaceFrom.Value;
                int to = (int)numPlaceTo.Value;
                if (from > to)
                {
                    int tmp = from;
                    from = to;
                    to = tmp;
                    numPlaceFrom.Value = from;
                    numPlaceTo.Value = to;
                }
                applySelection(r => r.Place >= from && r.Place <= to);
            };

            selectRangeButton.Click += (a, b) => applyRangeSelection();
            // Pressing Enter in either box applies the range. SuppressKeyPress stops the key press
            // from being passed on to the control.
            numPlaceFrom.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) { applyRangeSelection(); e.SuppressKeyPress = true; } };
            numPlaceTo.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) { applyRangeSelection(); e.SuppressKeyPress = true; } };
            // The presets set the range boxes and then reuse the range path. The boxes therefore
            // show the range that was applied.
            podiumButton.Click += (a, b) => { numPlaceFrom.Value = 1; numPlaceTo.Value = 3; applyRangeSelection(); };
            winnerButton.Click += (a, b) => { numPlaceFrom.Value = 1; numPlaceTo.Value = 1; applyRangeSelection(); };
            placementTextButton.Click += (a, b) =>
            {
                // EditCertificateTextRules edits the local list in place. The rule count label is
                // refreshed only when the editor returns true.
                if (EditCertificateTextRules(owner, placementTextRules))
                    placementRuleCount.Text = placementTextRules.Count == 0 ? W500Localization.ProgramText("Keine individuellen Platztexte") : placementTextRules.Count + " " + W500Localization.ProgramText("Bereich(e) festgelegt");
            };
            selectAllButton.Click += (a, b) => applySelection(r => true);
            clearSelectionButton.Click += (a, b) => applySelection(r => false);
            // A checkbox click normally stays uncommitted until the cell loses focus. Committing
            // it at once raises CellValueChanged right away, so the count label follows each
            // click.
            grid.CurrentCellDirtyStateChanged += (a, b) =>
            {
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += (sender, e) =>
            {
                // Only column 0, the Print checkbox, affects the count. Header rows have index -1
                // and are skipped.
                if (e.RowIndex >= 0 && e.ColumnIndex == 0) updateSelectionCount();
            };

            // Shows the initial count, which reflects the rows with places 1 to 3 ticked while the
            // grid was filled.
            updateSelectionCount();
            placementRuleCount.Text = placementTextRules.Count == 0 ? W500Localization.ProgramText("Keine individuellen Platztexte") : placementTextRules.Count + " " + W500Localization.ProgramText("Bereich(e) festgelegt");

            // Holds label/field pairs across four columns. The rows carry type and place, date and
            // signer, the two logos, and the body text, which spans the last three columns.
            var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, Padding = new Padding(8), BackColor = Color.FromArgb(248, 250, 252) };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var type = NewCombo();
            type.Items.AddRange(new object[] { "Siegerurkunde", "Urkunde", "Teilnahmebescheinigung" });
            type.SelectedIndex = 0;
            var location = NewText();
            location.Text = current == null ? "" : current.Location;
            var date = NewText();
            // Uses the competition date, or today's date when no competition is loaded, always in
            // dd.MM.yyyy form.
            date.Text = current == null ? DateTime.Today.ToString("dd.MM.yyyy") : current.Date.ToString("dd.MM.yyyy");
            var signer = NewText();
            // A placeholder director is replaced by a prompt text. At print time
            // IsDirectorPlaceholder is checked again on the signer box, so leaving a placeholder
            // there prints no signer.
            signer.Text = current == null ? "" : IsDirectorPlaceholder(current.Director) ? W500Localization.ProgramText("Bitte eingeben") : current.Director;
            var leftImage = NewText();
            var rightImage = NewText();
            LoadCertificateLogoPaths(leftImage, rightImage);
            AttachCertificateLogoPersistence(leftImage, rightImage);
            // The body is loaded explicitly with the "Siegerurkunde" text. The SelectedIndex set
            // above ran before the handler below was attached, so that handler never loaded it.
            var body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = GetSavedCertificateBodyText("Siegerurkunde") };
            // Changing the document type reloads the saved body text for that type. It also resets
            // the selection: every row for "Teilnahmebescheinigung", places 1 to 3 for
            // "Siegerurkunde". "Urkunde" leaves the current ticks unchanged. The shown text is
            // passed through W500Localization.Canonical before it is compared with these names.
            type.SelectedIndexChanged += (a, b) =>
            {
                string kind = W500Localization.Canonical(type.Text);
                body.Text = GetSavedCertificateBodyText(kind);
                if (string.Equals(kind, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase))
                    applySelection(r => true);
                else if (string.Equals(kind, "Siegerurkunde", StringComparison.OrdinalIgnoreCase))
                    applySelection(r => r.Place <= 3);
            };
            AddRowFourColumns(form, 0, "W-10-01-40 Dokumentart", type, "W-10-01-41 Ort", location);
            AddRowFourColumns(form, 1, "W-10-01-42 Datum", date, "W-10-01-43 Unterzeichner", signer);
            form.Controls.Add(NewRightLabel("W-10-01-44 Grafik links"), 0, 2);
            form.Controls.Add(BuildImagePicker(leftImage, owner, CertificateLeftLogoEditable, "W-10-01-45"), 1, 2);
            form.Controls.Add(NewRightLabel("W-10-01-46 Grafik rechts"), 2, 2);
            form.Controls.Add(BuildImagePicker(rightImage, owner, CertificateRightLogoEditable, "W-10-01-47"), 3, 2);
            form.Controls.Add(NewRightLabel("W-10-01-48 Urkundentext"), 0, 3);
            {
                var w2309BodyFrame = new W2309FixedInsetPanel(0, 5, 0, 0, false);
                w2309BodyFrame.Margin = new Padding(3);
                w2309BodyFrame.AddContent(body);
                form.Controls.Add(w2309BodyFrame, 1, 3);
                form.SetColumnSpan(w2309BodyFrame, 3);
            }
            root.Controls.Add(form, 0, 3);

            // Builds one print item per ticked row that carries a RankedRow, in grid order. Empty
            // values are used for the competition fields when no competition is loaded. The host
            // club comes from the competition, while the participant's club comes from the row.
            Func<List<CertificatePrintItem>> collectItems = () =>
            {
                grid.EndEdit();
                var items = new List<CertificatePrintItem>();
                // A participation certificate prints no place, so Place is left empty only for
                // "Teilnahmebescheinigung".
                bool includePlace = !string.Equals(W500Localization.Canonical(type.Text), "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase);
                string disciplineText = GetCurrentCertificateDisciplineText();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    object selected = row.Cells["Print"].Value;
                    if (selected == null || !Convert.ToBoolean(selected, CultureInfo.InvariantCulture)) continue;
                    var ranked = row.Tag as RankedRow;
                    if (ranked == null) continue;
                    items.Add(new CertificatePrintItem
                    {
                        Recipient = ranked.Name,
                        Club = current == null ? "" : current.HostClub,
                        ClubLocation = current == null ? "" : GetClubLocation(current.HostClub),
                        ParticipantClub = ranked.Club,
                        Competition = current == null ? "" : current.Name,
                        Discipline = disciplineText,
                        ValueClass = ranked.ValueClass,
                        Result = ranked.Total.ToString("0.##") + " Ringe",
                        Place = includePlace ? ranked.Place.ToString(CultureInfo.InvariantCulture) : "",
                        Location = location.Text.Trim(),
                        DateText = date.Text.Trim(),
                        BodyText = ResolveCertificateBodyText(ranked.Place, body.Text, placementTextRules)
                    });
                }
                return items;
            };

            // RightToLeft flow puts the first button added at the right edge, so "Auswahl drucken
            // / PDF" ends up rightmost. The flow break after restoreTexts moves Back onto its own
            // line.
            var lower = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(0, 6, 0, 0) };
            var back = MakeButton("← Zurück", null, false);
            var print = MakeButton("Auswahl drucken / PDF", null, true);
            var preview = MakeButton("Auswahl als Vorschau", null, false);
            var saveTexts = MakeButton("Texte speichern", null, true);
            var restoreTexts = MakeButton("Standardtexte wiederherstellen", null, false);
            SetCertificateNumber(back, "W-10-01-90");
            SetCertificateNumber(print, "W-10-01-83");
            SetCertificateNumber(preview, "W-10-01-82");
            SetCertificateNumber(saveTexts, "W-10-01-81");
            SetCertificateNumber(restoreTexts, "W-10-01-80");

            back.Click += (a, b) => owner.Close();
            saveTexts.Click += (a, b) =>
            {
                // Read-only mode blocks saving before anything is written.
                if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                SaveCertificateTextSettings(type.Text, body.Text, placementTextRules);
                W500Localization.ShowMessage("Die individuellen Urkundentexte wurden dauerhaft gespeichert.", "Urkundentexte gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            restoreTexts.Click += (a, b) =>
            {
                if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Resets the stored texts for the selected type, then clears the local rules and
                // reloads the body text. The page then matches the reset settings.
                ResetCertificateTextSettings(type.Text, true);
                placementTextRules.Clear();
                body.Text = GetSavedCertificateBodyText(W500Localization.Canonical(type.Text));
                placementRuleCount.Text = W500Localization.ProgramText("Keine individuellen Platztexte");
                W500Localization.ShowMessage("Die Standardtexte wurden wiederhergestellt.", "Standardtexte", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            preview.Click += (a, b) =>
            {
                // Preview and print share the same steps: collect the items, stop when nothing is
                // ticked, clear a placeholder signer, then build the document.
                var items = collectItems();
                if (items.Count == 0) { W500Localization.ShowMessage("Bitte mindestens einen Platzierten auswählen.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                string signerText = IsDirectorPlaceholder(signer.Text) ? "" : signer.Text.Trim();
                // The using block disposes the document once the preview call returns.
                using (PrintDocument doc = CreateCertificateDocument(items, type.Text, leftImage.Text, rightImage.Text, signerText, body.Text))
                    ShowPrintPreviewWithConfiguredPrinter(doc, owner, 1180, 860);
            };
            print.Click += (a, b) =>
            {
                var items = collectItems();
                if (items.Count == 0) { W500Localization.ShowMessage("Bitte mindestens einen Platzierten auswählen.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                string signerText = IsDirectorPlaceholder(signer.Text) ? "" : signer.Text.Trim();
                // The same document is built as for the preview, so the preview shows exactly what
                // this button prints.
                using (PrintDocument doc = CreateCertificateDocument(items, type.Text, leftImage.Text, rightImage.Text, signerText, body.Text))
                    PrintWithConfiguredPrinter(doc, owner);
            };
            lower.Controls.Add(print);
            lower.Controls.Add(preview);
            lower.Controls.Add(saveTexts);
            lower.Controls.Add(restoreTexts);
            lower.SetFlowBreak(restoreTexts, true);
            lower.Controls.Add(back);
            root.Controls.Add(lower, 0, 4);
            W5209ResponsiveLayout.BindWrappedFlowHeight(lower, 70);

            // The empty-ranking note is appended after the page is built. An empty grid still
            // shows the full page, and preview and print then report that nothing is selected.
            if (ranking.Count == 0) info.Text += W500Localization.ProgramText("\r\nFür den aktuellen Wettkampf sind noch keine Ranglistendaten vorhanden.");
            page.Controls.Add(root);
            return page;
        }
    }
}
