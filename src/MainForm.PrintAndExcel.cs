/*
 * Prints, exports and exchanges competition data for the main form. PrintDocument_PrintPage draws
 * the ranking from printRows one page at a time, keeping its position in the shared fields
 * printRowIndex and printPageNumber. The handler only advances these fields, so they must be set
 * before a print run starts. ExportCsv writes the result of BuildRanking to a semicolon-separated
 * file. The Excel pair works as a round trip: CreateExcelRegistrationTemplate writes a template
 * for one guest club picked through ChooseGuestClub, and ImportExcelRegistration reads a filled
 * copy back, validates it, shows a preview and then merges members and starts into data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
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
        /// Builds a modal preview window of width × height, never smaller than 760 × 560, around
        /// the given document. It adds a toolbar for printing, paging and closing. The using block
        /// disposes only the window, not the document, so the caller still owns the document. A
        /// null document returns without showing anything.
        /// </summary>
        private void ShowPrintPreviewWithConfiguredPrinter(PrintDocument document, IWin32Window owner, int width, int height)
        {
            if (document == null) return;
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Druckvorschau");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(width, height);
                form.MinimumSize = new Size(760, 560);
                form.ShowIcon = false;

                PrintPreviewControl previewControl = new PrintPreviewControl
                {
                    Dock = DockStyle.Fill,
                    Document = document,
                    AutoZoom = true,
                    UseAntiAlias = true,
                    Rows = 1,
                    Columns = 1
                };

                ToolStrip toolbar = new ToolStrip
                {
                    Dock = DockStyle.Top,
                    GripStyle = ToolStripGripStyle.Hidden,
                    RenderMode = ToolStripRenderMode.System
                };

                ToolStripButton printButton = new ToolStripButton(W500Localization.ProgramText("Drucken / PDF"));
                ToolStripButton previousButton = new ToolStripButton("◀");
                ToolStripButton nextButton = new ToolStripButton("▶");
                ToolStripLabel pageLabel = new ToolStripLabel(W500Localization.ProgramText("Seite ") + "1");
                ToolStripButton closeButton = new ToolStripButton(W500Localization.ProgramText("Schließen"));

                // Printing goes through PrintWithConfiguredPrinter, with the preview window as
                // owner so any printer dialog opens on top of it.
                printButton.Click += delegate { PrintWithConfiguredPrinter(document, form); };
                previousButton.Click += delegate
                {
                    // StartPage is zero-based, so the guard stops it at the first page and the
                    // label adds one to show it 1-based.
                    if (previewControl.StartPage > 0) previewControl.StartPage--;
                    pageLabel.Text = W500Localization.ProgramText("Seite ") + (previewControl.StartPage + 1).ToString(CultureInfo.InvariantCulture);
                };
                nextButton.Click += delegate
                {
                    // An exception from stepping past the available pages is swallowed, and the
                    // label is then rebuilt from whatever StartPage now holds.
                    try { previewControl.StartPage++; }
                    catch { }
                    pageLabel.Text = W500Localization.ProgramText("Seite ") + (previewControl.StartPage + 1).ToString(CultureInfo.InvariantCulture);
                };
                closeButton.Click += delegate { form.Close(); };

                toolbar.Items.Add(printButton);
                toolbar.Items.Add(new ToolStripSeparator());
                toolbar.Items.Add(previousButton);
                toolbar.Items.Add(nextButton);
                toolbar.Items.Add(pageLabel);
                toolbar.Items.Add(new ToolStripSeparator());
                toolbar.Items.Add(closeButton);

                // The fill control is added before the toolbar. WinForms docks the last-added
                // control first, so the toolbar takes the top edge and the preview fills only the
                // remaining space.
                form.Controls.Add(previewControl);
                form.Controls.Add(toolbar);
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }


        /// <summary>
        /// Draws one page of the ranking. Each call repeats the watermark, logos, title block and
        /// column headers, then draws rows from printRowIndex until the space above the footer runs
        /// out. Setting HasMorePages makes the PrintDocument call this handler again, and that next
        /// call continues at the row where this one stopped.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            W6320DemoOutput.DrawWatermark(e.Graphics, e.MarginBounds);

            float x = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;

            using (Font titleFont = new Font("Segoe UI", 14, FontStyle.Bold))
            using (Font headerFont = new Font("Segoe UI", 16, FontStyle.Bold))
            using (Font smallBold = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (Font normal = new Font("Segoe UI", 8))
            {
                // The guest logo comes from the first entry of GuestClubs when that list exists,
                // otherwise from GuestClub. A missing logo simply skips its drawing.
                using (Image hostLogo = GetClubDirectoryLogo(current == null ? "" : current.HostClub))
                using (Image guestLogo = GetClubDirectoryLogo(current == null ? "" : (current.GuestClubs == null ? current.GuestClub : current.GuestClubs.FirstOrDefault())))
                {
                    float logoY = y;
                    // Both logos sit right-aligned in 76 × 54 boxes. The host box starts 164 units
                    // left of the right margin and the guest box 82, which leaves a 6-unit gap
                    // between them and 6 units at the edge.
                    if (hostLogo != null) DrawClubDirectoryLogo(e.Graphics, hostLogo, new RectangleF(e.MarginBounds.Right - 164, logoY, 76, 54));
                    if (guestLogo != null) DrawClubDirectoryLogo(e.Graphics, guestLogo, new RectangleF(e.MarginBounds.Right - 82, logoY, 76, 54));
                }
                // The three title lines advance y by 28, 18 and 24, so the table header starts 70
                // units below the top margin.
                e.Graphics.DrawString(W500Localization.ProgramText("Ergebnisliste"), headerFont, Brushes.Black, x, y); y += 28;
                e.Graphics.DrawString(current.Name + " · " + current.Date.ToString("dd.MM.yyyy"), smallBold, Brushes.Black, x, y); y += 18;
                e.Graphics.DrawString(W500Localization.ProgramText(BuildClubDisplayText() + " · " + current.DisciplineCode + " " + current.DisciplineName + " – " + current.Distance + " · " + current.EventType), normal, Brushes.Black, x, y); y += 24;

                float totalWidth = e.MarginBounds.Width;
                // The fractions sum to 1.0, so the table spans the full margin width. For example,
                // a width of 700 gives columns of 42, 56, 133, 112, 126, 70 and 161. The order
                // must match both headers and the cell array below.
                float[] widths = new float[] { 0.06f, 0.08f, 0.19f, 0.16f, 0.18f, 0.10f, 0.23f }.Select(s => totalWidth * s).ToArray();
                string[] headers = new[] { "Platz", "Startnr.", "Schütze", "Verein", "Wertungsklasse", "Ergebnis", "Entscheidung" };
                float tableX = x;
                for (int i = 0; i < headers.Length; i++)
                {
                    e.Graphics.DrawRectangle(Pens.Black, tableX, y, widths[i], 24);
                    e.Graphics.DrawString(W500Localization.ProgramText(headers[i]), smallBold, Brushes.Black, new RectangleF(tableX + 3, y + 4, widths[i] - 6, 18));
                    tableX += widths[i];
                }
                y += 24;

                // A row fits only while its top plus 32 stays above Bottom − 58, which keeps the
                // footer zone free. Example: with Top 100 and Bottom 1000, rows start at 194 and
                // continue while y < 910. Rows are 30 high, so 24 rows fit, the last at y = 884.
                while (printRowIndex < printRows.Count && y + 32 < e.MarginBounds.Bottom - 58)
                {
                    var row = printRows[printRowIndex];
                    // Total uses "0.##" without a culture, so it shows at most two decimals with
                    // the current culture's separator (95.5 → "95.5" or "95,5").
                    string[] cells = new[] { row.Place.ToString(), row.StartNumber, row.Name, row.Club, W500Localization.T(row.ValueClass), row.Total.ToString("0.##"), W500Localization.ProgramText(row.Decision) };
                    tableX = x;
                    for (int i = 0; i < cells.Length; i++)
                    {
                        e.Graphics.DrawRectangle(Pens.Black, tableX, y, widths[i], 30);
                        // A null cell draws as empty text. The 3-unit inset keeps the text off the
                        // cell border.
                        e.Graphics.DrawString(cells[i] ?? "", normal, Brushes.Black, new RectangleF(tableX + 3, y + 3, widths[i] - 6, 24));
                        tableX += widths[i];
                    }
                    y += 30;
                    printRowIndex++;
                }
            }

            using (Font footerFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            {
                e.Graphics.DrawString(W500Localization.ProgramText("Seite ") + printPageNumber.ToString() + " · " + VersionText, footerFont, Brushes.Black, x, e.MarginBounds.Bottom - 38);
                e.Graphics.DrawString(W500Localization.ProgramText(CopyrightText), footerFont, Brushes.Black, x, e.MarginBounds.Bottom - 20);
            }

            // The page number is increased only when another page follows, so the next page's
            // footer shows the correct number.
            e.HasMorePages = printRowIndex < printRows.Count;
            if (e.HasMorePages) printPageNumber++;
        }

        /// <summary>
        /// Thin wrapper that hands the graphics and bounds to W6320DemoOutput.DrawWatermark.
        /// </summary>
        private void DrawDemoWatermark(Graphics graphics, Rectangle bounds)
        {
            W6320DemoOutput.DrawWatermark(graphics, bounds);
        }

        /// <summary>
        /// Writes the ranking from BuildRanking, not from printRows. An optional demo marker line,
        /// an info line and the column header come before the data rows. With no competition or no
        /// participants it only shows a message. Place and Total use invariant culture and are
        /// unquoted; every text field is quoted through Csv, so semicolons inside names stay within
        /// their field.
        /// </summary>
        private void ExportCsv()
        {
            if (current == null || current.Participants.Count == 0)
            {
                W500Localization.ShowMessage("Keine Ergebnisse zum Exportieren vorhanden.");
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv"), FileName = SafeFileName(current.Name) + "-Ergebnisliste.csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                StringBuilder text = new StringBuilder();
                if (W6320DemoOutput.IsDemo) text.AppendLine(W500Localization.ProgramText(W6320DemoOutput.CsvMarker));
                text.AppendLine(W500Localization.ProgramText("Software im Entwicklungsstatus;Fehler, Wünsche und Verbesserungsvorschläge;Muster - Software;kontakt@muster-software.example oder alternativ per WhatsApp"));
                text.AppendLine(W500Localization.ProgramText("Platz;Startnummer;Schütze;Verein;Wertungsklasse;Serien;Gesamt;Entscheidung"));
                foreach (RankedRow row in BuildRanking())
                {
                    text.AppendLine(string.Join(";", new[]
                    {
                        row.Place.ToString(CultureInfo.InvariantCulture),
                        Csv(row.StartNumber),
                        Csv(row.Name),
                        Csv(row.Club),
                        Csv(W500Localization.T(row.ValueClass)),
                        Csv(W500Localization.ProgramText(row.Series)),
                        row.Total.ToString("0.##", CultureInfo.InvariantCulture),
                        Csv(W500Localization.ProgramText(row.Decision))
                    }));
                }
                // The encoding writes a UTF-8 byte order mark. Any existing file is overwritten,
                // and write errors are not caught here.
                File.WriteAllText(dialog.FileName, text.ToString(), new UTF8Encoding(true));
                W500Localization.ShowMessage("CSV-Datei wurde gespeichert.");
            }
        }

        /// <summary>
        /// Wraps text in double quotes and doubles any quote inside it; null becomes an empty
        /// quoted field. Example: Ab"c becomes "Ab""c".
        /// </summary>
        private string Csv(string text)
        {
            return "\"" + (text ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names with an underscore, so "A/B:
        /// C" becomes "A_B_ C" on Windows. A result that is empty or whitespace becomes
        /// "Wettkampf". The name must not be null, because Replace is called on it directly.
        /// </summary>
        private string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "Wettkampf" : name;
        }


        /// <summary>
        /// Refuses in read-only mode. Otherwise it copies the controls into current, asks for a
        /// guest club, and writes a template file named from the competition and the club. The
        /// template folder is stored and saved only after the write succeeds, and the next save
        /// dialog opens there if the folder still exists.
        /// </summary>
        private void CreateExcelRegistrationTemplate()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // With no current competition, NewCompetition runs before the control values are read
            // back.
            if (current == null) NewCompetition();
            ReadControlsToCurrent();
            string guestClub = ChooseGuestClub();
            if (string.IsNullOrWhiteSpace(guestClub)) return;

            // The same trimmed name, or the fallback "Wettkampf", is used both inside the template
            // and in the file name.
            string competitionName = string.IsNullOrWhiteSpace(current.Name) ? "Wettkampf" : current.Name.Trim();
            string fileName = "Teilnehmermeldung_" + SafeFileName(competitionName) + "_" + SafeFileName(guestClub) + ".xlsx";
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("Excel-Meldevorlage speichern");
                dialog.Filter = W500Localization.ProgramText("Excel-Arbeitsmappe (*.xlsx)|*.xlsx");
                dialog.FileName = fileName;
                if (!string.IsNullOrWhiteSpace(data.Settings.TemplateFolder) && Directory.Exists(data.Settings.TemplateFolder)) dialog.InitialDirectory = data.Settings.TemplateFolder;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    XlsxLite.WriteRegistrationTemplate(dialog.FileName, competitionName, current.Date, current.HostClub, guestClub, VersionText);
                    data.Settings.TemplateFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
                    SaveData();
                    W500Localization.ShowMessage("Die Excel-Meldevorlage wurde erstellt.\n\n" + dialog.FileName + "\n\nSie kann jetzt per USB-Stick, lokalem Datenträger, E-Mail oder WhatsApp manuell an den Gastverein weitergegeben werden.", "Meldevorlage erstellt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The explorer argument /select opens the folder with the new file already
                    // highlighted.
                    if (W500Localization.ShowMessage("Soll der Zielordner geöffnet werden?", "Ordner öffnen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\"");
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage("Die Excel-Meldevorlage konnte nicht erstellt werden.\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Collects the guest clubs, dropping blanks and merging case-insensitive duplicates; the
        /// first spelling wins. When none exist, the combo text is used as the only candidate.
        /// Exactly one candidate is returned at once. Zero or several open a dialog with an
        /// editable combo. The return value is the trimmed entry, or an empty string when the
        /// dialog is cancelled.
        /// </summary>
        private string ChooseGuestClub()
        {
            List<string> clubs = GetCurrentGuestClubs().Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (clubs.Count == 0 && !string.IsNullOrWhiteSpace(cmbGuestClub.Text)) clubs.Add(cmbGuestClub.Text.Trim());
            if (clubs.Count == 1) return clubs[0];

            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Gastverein für Meldevorlage"); form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(560, 180); form.MinimizeBox = false; form.MaximizeBox = false;
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.Controls.Add(new Label { Text = "Gastverein auswählen oder eintragen:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                ComboBox combo = NewComboEditable(); foreach (string c in clubs) combo.Items.Add(c); if (clubs.Count > 0) combo.Text = clubs[0];
                layout.Controls.Add(combo, 0, 1);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Übernehmen", null, true), cancel = MakeButton("Abbrechen", null, false);
                // A blank entry ignores OK, so the dialog stays open until text is entered or
                // Cancel is chosen.
                ok.Click += delegate { if (!string.IsNullOrWhiteSpace(combo.Text)) { form.DialogResult = DialogResult.OK; form.Close(); } };
                cancel.Click += delegate { form.DialogResult = DialogResult.Cancel; form.Close(); };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 2); form.Controls.Add(layout);
                return W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK ? combo.Text.Trim() : "";
            }
        }

        /// <summary>
        /// Runs in two phases. First it reads and validates the file and shows a preview. Any
        /// formal error ends the process at that point, before data is touched. After the user
        /// confirms, a backup and a snapshot are made, then members and starts are merged, a log
        /// entry is added and data is saved.
        /// </summary>
        private void ImportExcelRegistration()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("Ausgefüllte Excel-Teilnehmermeldung auswählen");
                dialog.Filter = W500Localization.ProgramText("Excel-Arbeitsmappe (*.xlsx)|*.xlsx");
                if (!string.IsNullOrWhiteSpace(data.Settings.TemplateFolder) && Directory.Exists(data.Settings.TemplateFolder)) dialog.InitialDirectory = data.Settings.TemplateFolder;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    RegistrationImportFile import = XlsxLite.ReadRegistrationTemplate(dialog.FileName);
                    // A file without a guest club prompts for one. A blank answer ends the import
                    // silently.
                    if (string.IsNullOrWhiteSpace(import.GuestClub)) import.GuestClub = PromptText("Gastverein", "Name des Gastvereins:", "");
                    if (string.IsNullOrWhiteSpace(import.GuestClub)) return;

                    List<string> formalErrors = new List<string>();
                    List<string> warnings = new List<string>();
                    // Member rows are keyed by Melde-ID, compared case-insensitively, so "a1" and
                    // "A1" count as duplicates. The first row with an ID is kept and every later
                    // one is reported as an error.
                    Dictionary<string, Dictionary<string, string>> memberRowsById = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (Dictionary<string, string> row in import.MemberRows)
                    {
                        string id = Value(row, "Melde-ID"); string first = Value(row, "Vorname"); string last = Value(row, "Nachname");
                        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(last)) { formalErrors.Add(W500Localization.ProgramText("Schützenblatt: Melde-ID, Vorname oder Nachname fehlt.")); continue; }
                        if (memberRowsById.ContainsKey(id)) { formalErrors.Add(W500Localization.ProgramText("Schützenblatt: Melde-ID ") + id + W500Localization.ProgramText(" ist doppelt vorhanden.")); continue; }
                        memberRowsById[id] = row;
                    }
                    // A start row is an error when its ID or discipline is missing, or when its ID
                    // has no valid member row. An unknown discipline code is only a warning, and
                    // the row is still imported with that code.
                    foreach (Dictionary<string, string> row in import.StartRows)
                    {
                        string id = Value(row, "Melde-ID"); string code = NormalizeDisciplineCode(Value(row, "Disziplin"));
                        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(code)) formalErrors.Add(W500Localization.ProgramText("Startblatt: Melde-ID oder Disziplin fehlt."));
                        else if (!memberRowsById.ContainsKey(id)) formalErrors.Add(W500Localization.ProgramText("Startblatt: Die Melde-ID ") + id + W500Localization.ProgramText(" ist im Blatt Schützen nicht vorhanden."));
                        if (!string.IsNullOrWhiteSpace(code) && !IsKnownDisciplineCode(code)) warnings.Add(W500Localization.ProgramText("Disziplin") + " " + code + W500Localization.ProgramText(" ist nicht im aktuellen Katalog hinterlegt und wird als freie Angabe übernommen."));
                    }
                    StringBuilder summary = new StringBuilder();
                    summary.AppendLine(W500Localization.ProgramText("Wettkampf: ") + import.CompetitionName);
                    summary.AppendLine(W500Localization.ProgramText("Datum: ") + import.CompetitionDate.ToString("dd.MM.yyyy"));
                    summary.AppendLine(W500Localization.ProgramText("Gastverein: ") + import.GuestClub);
                    // The shooter count covers only valid member rows, while the start count
                    // includes every start row read.
                    summary.AppendLine(W500Localization.ProgramText("Schützen: ") + memberRowsById.Count.ToString());
                    summary.AppendLine(W500Localization.ProgramText("Starts: ") + import.StartRows.Count.ToString());
                    summary.AppendLine();
                    // Distinct collapses identical messages, so repeated rows with the same
                    // missing field are listed once.
                    if (formalErrors.Count > 0) { summary.AppendLine(W500Localization.ProgramText("FEHLER – Import ist noch nicht möglich:")); foreach (string e in formalErrors.Distinct()) summary.AppendLine("• " + e); }
                    if (warnings.Count > 0) { summary.AppendLine(); summary.AppendLine(W500Localization.ProgramText("HINWEISE:")); foreach (string w in warnings.Distinct()) summary.AppendLine("• " + w); }
                    if (formalErrors.Count == 0) summary.AppendLine(W500Localization.ProgramText("Die Datei ist importbereit."));
                    ShowTextPreview(W500Localization.ProgramText("Importvorschau"), summary.ToString());
                    if (formalErrors.Count > 0) return;
                    if (W500Localization.ShowMessage(string.Format(W500Localization.ProgramText("Sollen die {0} Schützen und {1} Starts jetzt eingelesen werden?"), memberRowsById.Count, import.StartRows.Count), "Import bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                    // The snapshot is taken before any change, so RecoverFailedDataMutation can be
                    // given the state from before the import.
                    string safetyBackup = CreateW1703ImportSafetyBackup();
                    AppData before = CloneW1800AppData(data);
                    Dictionary<string, string> importedMemberIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    int memberNew = 0, memberMerged = 0, startNew = 0, skipped = 0;
                    // Any exception in this block, including one from SaveData, goes to
                    // RecoverFailedDataMutation together with the snapshot. Its notice is added to
                    // the message of a rethrown InvalidOperationException, which the outer catch
                    // then shows.
                    try
                    {
                        foreach (KeyValuePair<string, Dictionary<string, string>> pair in memberRowsById)
                    {
                        Dictionary<string, string> r = pair.Value;
                        // An existing member found by FindExistingMember is refilled and counted
                        // as merged; otherwise a new record is added. Either way the source ID is
                        // mapped to the record's Id for the start rows.
                        MemberRecord member = FindExistingMember(r, import.GuestClub);
                        if (member == null) { member = new MemberRecord(); data.Members.Add(member); memberNew++; } else memberMerged++;
                        FillMember(member, r, import.GuestClub, pair.Key);
                        importedMemberIds[pair.Key] = member.Id;
                        AddClub(import.GuestClub);
                    }
                    foreach (Dictionary<string, string> row in import.StartRows)
                    {
                        string sourceId = Value(row, "Melde-ID"); string memberId;
                        // Start rows are linked to members only through this map. A row whose
                        // Melde-ID was not imported is skipped without being counted.
                        if (!importedMemberIds.TryGetValue(sourceId, out memberId)) continue;
                        string code = NormalizeDisciplineCode(Value(row, "Disziplin")); string execution = W500Localization.Canonical(Value(row, "Ausführung")); string sight = W500Localization.Canonical(Value(row, "Visierung")); string team = Value(row, "Mannschaft");
                        // A start counts as a duplicate when member, competition name
                        // (case-insensitive), day, normalized discipline, execution, sight and
                        // team all match, with null treated as empty. Starts added earlier in this
                        // loop are already in the list, so repeats within the file are caught too.
                        // Example: the same shooter and discipline with a different team is still
                        // added as a new start.
                        bool duplicate = data.StartRegistrations.Any(x => x.MemberId == memberId && string.Equals(x.CompetitionName ?? "", import.CompetitionName ?? "", StringComparison.OrdinalIgnoreCase) && x.CompetitionDate.Date == import.CompetitionDate.Date && string.Equals(NormalizeDisciplineCode(x.DisciplineCode), code, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Execution ?? "", execution ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(x.Sight ?? "", sight ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(x.Team ?? "", team ?? "", StringComparison.OrdinalIgnoreCase));
                        if (duplicate) { skipped++; continue; }
                        // CompetitionId points to current only when its name matches
                        // case-insensitively and its date falls on the same day; otherwise it
                        // stays empty. The federation, organization and member number are copied
                        // at import time from the club found by name and from the member's
                        // matching membership.
                        data.StartRegistrations.Add(new StartRegistration
                        {
                            MemberId = memberId,
                            CompetitionId = current != null && string.Equals(current.Name, import.CompetitionName, StringComparison.OrdinalIgnoreCase) && current.Date.Date == import.CompetitionDate.Date ? current.Id : "",
                            CompetitionName = import.CompetitionName,
                            CompetitionDate = import.CompetitionDate,
                            GuestClub = import.GuestClub,
                            FederationSnapshot = W3DataTools.FindByName(data, import.GuestClub) == null ? "" : W3DataTools.FindByName(data, import.GuestClub).Federation,
                            OrganizationIdSnapshot = W3DataTools.FindByName(data, import.GuestClub) == null ? "" : W3DataTools.FindByName(data, import.GuestClub).Id,
                            OrganizationNameSnapshot = import.GuestClub,
                            MemberNumberSnapshot = data.Memberships.Where(m => m != null && m.MemberId == memberId && string.Equals(m.OrganizationName, import.GuestClub, StringComparison.OrdinalIgnoreCase)).Select(m => m.MemberNumber).FirstOrDefault() ?? "",
                            DisciplineCode = code,
                            Execution = execution,
                            Sight = sight,
                            Team = team,
                            Note = Value(row, "Bemerkung"),
                            ImportedAt = DateTime.Now
                        });
                        startNew++;
                    }
                    data.Settings.TemplateFolder = Path.GetDirectoryName(dialog.FileName) ?? data.Settings.TemplateFolder;
                    // The log counts new members plus new starts as new records, merged members as
                    // updated and duplicate starts as skipped. The backup reference is stored in
                    // the details.
                    data.ImportLogs.Add(new ImportLogRecord { SourceSystem = "Excel", SourceFile = dialog.FileName, ImportType = "Teilnehmermeldung", NewRecords = memberNew + startNew, UpdatedRecords = memberMerged, SkippedRecords = skipped, Details = "Gastverein: " + import.GuestClub + "; Wettkampf: " + import.CompetitionName + "; Sicherung: " + safetyBackup });
                    UpdateW2007FromRegistrationImport(import);
                    SaveData();
                    W500Localization.ShowMessage("Import abgeschlossen.\n\nNeue Schützen: " + memberNew + "\nVorhandene Schützen ergänzt/zugeordnet: " + memberMerged + "\nNeue Starts: " + startNew + "\nDoppelte Starts übersprungen: " + skipped, "Teilnehmermeldung importiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // The members and starts view opens only after the save and the summary
                        // message.
                        ShowMembersAndStarts();
                    }
                    catch (Exception mutationEx) { string recoveryNotice = RecoverFailedDataMutation(before, mutationEx, "Excel-Import"); throw new InvalidOperationException(mutationEx.Message + recoveryNotice, mutationEx); }
                }
                catch (Exception ex)
                {
                    // Shows read errors, validation exceptions and rethrown merge failures, the
                    // latter including the recovery notice.
                    W500Localization.ShowMessage("Die Meldedatei konnte nicht eingelesen werden.\n\n" + ex.Message, "Importfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
