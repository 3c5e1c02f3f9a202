/*
 * Provides a modal editor for the shared master data: an organization hierarchy with federations,
 * shooters, and each shooter's memberships, plus a read-only tab that summarizes the data model.
 * Every grid is rebuilt from the lists in data, and each row's Tag holds the record Id. SelectedId
 * reads that Id to find the record behind the selected row. Each edit opens a small sub-form built
 * from EditorTable, AddEditorRow and DialogButtons. Its apply callback checks the input, writes
 * the fields into the record in place, raises the revision and returns OK, after which MarkChanged
 * and a grid refresh follow. Choosing a shooter in the member grid sets selectedMemberId, and that
 * field filters the membership grid and every membership edit. The injected save action runs when
 * Speichern is pressed (always), or when Zurück is pressed or the form closes (only if a change is
 * pending).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal class W3MasterDataForm : Form
    {
        /// <summary>
        /// The data set that every grid reads and every editor changes directly. For an existing
        /// record, fields are written only inside the apply callback after validation, so Abbrechen
        /// leaves the record as it was.
        /// </summary>
        private readonly AppData data;
        /// <summary>
        /// Called by PersistPending(bool). When it is null, persisting only clears the pending
        /// flag.
        /// </summary>
        private readonly Action saveAction;
        private DataGridView organizationGrid;
        private DataGridView memberGrid;
        private DataGridView membershipGrid;
        /// <summary>
        /// Id of the shooter whose memberships are shown. It is an empty string when no member row
        /// is selected, because SelectedId never returns null. EditMembership refuses to open while
        /// it is blank, and new memberships take this value as their MemberId.
        /// </summary>
        private string selectedMemberId;
        /// <summary>
        /// Set by MarkChanged and cleared whenever PersistPending(bool) gets past its guard. It
        /// decides whether Zurück and FormClosing call the save action.
        /// </summary>
        private bool pendingChanges;

        /// <summary>
        /// Set together with pendingChanges but never reset, so it stays true after a save. This
        /// lets a caller see after closing whether any edit was applied.
        /// </summary>
        internal bool DataChanged { get; private set; }

        /// <summary>
        /// The grids must exist before the refresh calls, because RefreshOrganizations and
        /// RefreshMembers return at once while their grid is still null. EnsureW3Data runs before
        /// BuildUi, and the model tab reads the counts in data during BuildUi.
        /// </summary>
        public W3MasterDataForm(AppData appData, Action save)
        {
            data = appData;
            saveAction = save;
            W3DataTools.EnsureW3Data(data);

            Text = MainForm.VersionText + " – " + W500Localization.ProgramText("4.1 Verbände, Organisationen und Mitgliedschaften");
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = false;
            W5209ResponsiveLayout.SuppressOuterFormScroll(this);
            Size = new Size(1180, 760);
            MinimumSize = new Size(960, 620);

            BuildUi();
            RefreshOrganizations();
            RefreshMembers();
            // Runs on every way of closing, including the window's close box. It saves only when a
            // change is pending, so after Zurück has already persisted, the call does nothing.
            FormClosing += (a, b) =>
            {
                PersistPending();
            };
        }

        /// <summary>
        /// Creates an auto-sized button 32 pixels high. Buttons with danger set, used for the
        /// delete actions here, get bold dark red text. A null handler leaves the button without a
        /// click handler.
        /// </summary>
        private Button Button(string text, EventHandler handler, bool danger)
        {
            var b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Height = 32;
            b.Padding = new Padding(8, 2, 8, 2);

            if (danger)
            {
                b.ForeColor = Color.DarkRed;
                b.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            }

            if (handler != null)
                b.Click += handler;
            return b;
        }

        /// <summary>
        /// Every grid is read-only with single full-row selection. Changes go only through the
        /// dialog editors, and SelectedId depends on SelectedRows, which this selection mode fills.
        /// </summary>
        private DataGridView Grid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
        }

        /// <summary>
        /// A panel of fixed size whose buttons wrap onto new lines instead of scrolling. AutoSize
        /// and AutoScroll are off, so the table row that holds it sets its size.
        /// </summary>
        private FlowLayoutPanel Toolbar()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                AutoScroll = false,
                WrapContents = true,
                Padding = new Padding(4)
            };
        }

        private void BuildUi()
        {
            var tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.TabPages.Add(BuildOrganizationsTab());
            tabs.TabPages.Add(BuildMembersTab());
            tabs.TabPages.Add(BuildModelTab());
            Controls.Add(tabs);
        }

        /// <summary>
        /// The layout has three rows: the toolbar at 54 px, the grid taking the remaining height,
        /// and the footer at 52 px. The two view buttons only change the order in which the grid is
        /// filled and do not touch any data.
        /// </summary>
        private TabPage BuildOrganizationsTab()
        {
            var page = new TabPage("4.1.1 Verbände und Organisationen");
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 3;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            var top = Toolbar();
            top.Controls.Add(Button("3.1.01 Neu", (a, b) => EditOrganization(null), false));
            top.Controls.Add(Button("3.1.02 Bearbeiten", (a, b) => EditSelectedOrganization(), false));
            top.Controls.Add(Button("3.1.03 Löschen", (a, b) => DeleteSelectedOrganization(), true));
            // Up and Down always work on the SortOrder order, even while the grid is shown
            // alphabetically. The refresh after a move shows the manual order again.
            top.Controls.Add(Button("4.1.04 Nach oben", (a, b) => MoveOrganization(-1), false));
            top.Controls.Add(Button("4.1.05 Nach unten", (a, b) => MoveOrganization(1), false));
            top.Controls.Add(Button("3.1.06 Alphabetisch anzeigen", (a, b) => RefreshOrganizations(true), false));
            top.Controls.Add(Button("3.1.07 Manuelle Reihenfolge", (a, b) => RefreshOrganizations(false), false));
            top.Controls.Add(Button("W-10-10 Drucken", (a, b) => PrintOrganizations(), false));

            organizationGrid = Grid();
            organizationGrid.BorderStyle = BorderStyle.None;
            organizationGrid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            organizationGrid.Columns.Add("Code", "W-31.10 Vereinskennung");
            organizationGrid.Columns.Add("Name", "W-31.20 Organisation");
            organizationGrid.Columns.Add("Type", "W-31.30 Ebene / Typ");
            organizationGrid.Columns.Add("Federation", "W-31.40 Zugeordneter Verband");
            organizationGrid.Columns.Add("Path", "W-31.50 Hierarchie");
            organizationGrid.Columns.Add("Status", "W-31.60 Status");
            // Double-clicking goes through the same path as the Bearbeiten button. With no row
            // selected, that path opens the editor for a new organization.
            organizationGrid.CellDoubleClick += (a, b) => EditSelectedOrganization();

            var bottom = Toolbar();
            // With right-to-left flow, the first button added (Zurück) sits at the right edge and
            // Speichern sits to its left.
            bottom.FlowDirection = FlowDirection.RightToLeft;
            // Zurück saves only when a change is pending. Speichern always calls the save action
            // and then shows a confirmation.
            bottom.Controls.Add(Button("4.1.98 Zurück", (a, b) =>
            {
                PersistPending();
                Close();
            }, false));
            bottom.Controls.Add(Button("4.1.99 Speichern", (a, b) => Persist(), false));

            root.Controls.Add(top, 0, 0);
            root.Controls.Add(organizationGrid, 0, 1);
            root.Controls.Add(bottom, 0, 2);
            W5209ResponsiveLayout.BindWrappedFlowHeight(top, 54);
            W5209ResponsiveLayout.BindWrappedFlowHeight(bottom, 52);
            page.Controls.Add(root);
            return page;
        }

        /// <summary>
        /// The upper pane of the horizontal split lists the shooters. The lower pane lists the
        /// memberships of the selected shooter, and the member grid's SelectionChanged event keeps
        /// that list current.
        /// </summary>
        private TabPage BuildMembersTab()
        {
            var page = new TabPage("4.1.2 Schützen und Mitgliedschaften");
            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterDistance = 300;

            var memberPanel = new TableLayoutPanel();
            memberPanel.Dock = DockStyle.Fill;
            memberPanel.RowCount = 2;
            memberPanel.ColumnCount = 1;
            memberPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            memberPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var memberToolbar = Toolbar();
            memberToolbar.Controls.Add(Button("3.1.21 Schütze neu", (a, b) => EditMember(null), false));
            memberToolbar.Controls.Add(Button("3.1.22 Schütze bearbeiten", (a, b) => EditSelectedMember(), false));
            memberToolbar.Controls.Add(Button("3.1.23 Schütze löschen", (a, b) => DeleteSelectedMember(), true));

            memberGrid = Grid();
            memberGrid.Columns.Add("Name", "W-31.110 Schütze");
            memberGrid.Columns.Add("Birth", "W-31.120 Geburtsdatum");
            memberGrid.Columns.Add("Gender", "W-31.130 Geschlecht");
            memberGrid.Columns.Add("Club", "W-31.140 bisheriger Verein");
            memberGrid.Columns.Add("Status", "W-31.150 Status");
            // Every selection change, including those caused by clearing and re-adding rows,
            // rewrites selectedMemberId and reloads the membership grid.
            memberGrid.SelectionChanged += (a, b) => SelectMemberFromGrid();
            memberGrid.CellDoubleClick += (a, b) => EditSelectedMember();

            memberPanel.Controls.Add(memberToolbar, 0, 0);
            memberPanel.Controls.Add(memberGrid, 0, 1);
            W5209ResponsiveLayout.BindWrappedFlowHeight(memberToolbar, 50);
            split.Panel1.Controls.Add(memberPanel);

            var membershipPanel = new TableLayoutPanel();
            membershipPanel.Dock = DockStyle.Fill;
            membershipPanel.RowCount = 3;
            membershipPanel.ColumnCount = 1;
            membershipPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            membershipPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            membershipPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var membershipToolbar = Toolbar();
            // A new membership can only be added while a shooter is selected. EditMembership shows
            // a message instead when selectedMemberId is blank.
            membershipToolbar.Controls.Add(Button("3.1.31 Mitgliedschaft hinzufügen", (a, b) => EditMembership(null), false));
            membershipToolbar.Controls.Add(Button("3.1.32 Mitgliedschaft bearbeiten", (a, b) => EditSelectedMembership(), false));
            membershipToolbar.Controls.Add(Button("3.1.33 Mitgliedschaft löschen", (a, b) => DeleteSelectedMembership(), true));
            membershipToolbar.Controls.Add(Button("4.1.04 Nach oben", (a, b) => MoveMembership(-1), false));
            membershipToolbar.Controls.Add(Button("4.1.05 Nach unten", (a, b) => MoveMembership(1), false));

            membershipGrid = Grid();
            membershipGrid.Columns.Add("Federation", "W-31.210 Verband");
            membershipGrid.Columns.Add("Organization", "W-31.220 Verein / Organisation");
            membershipGrid.Columns.Add("MemberNumber", "W-31.230 Mitgliedsnummer");
            membershipGrid.Columns.Add("Period", "W-31.240 Zeitraum");
            membershipGrid.Columns.Add("Primary", "W-31.250 Hauptmitgliedschaft");
            membershipGrid.Columns.Add("Status", "Status");
            membershipGrid.CellDoubleClick += (a, b) => EditSelectedMembership();

            var footer = Toolbar();
            footer.FlowDirection = FlowDirection.RightToLeft;
            footer.Controls.Add(Button("4.1.98 Zurück", (a, b) =>
            {
                PersistPending();
                Close();
            }, false));
            footer.Controls.Add(Button("4.1.99 Speichern", (a, b) => Persist(), false));

            membershipPanel.Controls.Add(membershipToolbar, 0, 0);
            membershipPanel.Controls.Add(membershipGrid, 0, 1);
            membershipPanel.Controls.Add(footer, 0, 2);
            W5209ResponsiveLayout.BindWrappedFlowHeight(membershipToolbar, 50);
            W5209ResponsiveLayout.BindWrappedFlowHeight(footer, 48);
            split.Panel2.Controls.Add(membershipPanel);

            page.Controls.Add(split);
            return page;
        }

        /// <summary>
        /// The counts are read once while the form is built. They do not change after edits in the
        /// other tabs until the form is opened again.
        /// </summary>
        private TabPage BuildModelTab()
        {
            var page = new TabPage("3.1.3 Datenmodell");
            var text = new TextBox();
            text.Dock = DockStyle.Fill;
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.Font = new Font("Consolas", 10);
            text.BackColor = Color.White;
            text.Text =
                W500Localization.ProgramText("W-1.1.3.1 – gemeinsames, versioniertes Datenmodell") + "\r\n\r\n" +
                W500Localization.ProgramText("• UUID für Schützen, Organisationen, Mitgliedschaften, Wettkämpfe, Starts, Ergebnisse und Disziplinen") + "\r\n" +
                W500Localization.ProgramText("• createdAt / modifiedAt / revision / sourceSystem / recordStatus") + "\r\n" +
                W500Localization.ProgramText("• historische Organisations- und Mitglieds-Snapshots je Start/Ergebnis") + "\r\n" +
                W500Localization.ProgramText("• dynamische Hierarchie: Bund → Landesverband/Region → Bezirk/Kreis → Verein/lokale Organisation") + "\r\n" +
                W500Localization.ProgramText("• Verein → zugeordneter Verband → zugehörige Disziplinen in W und M") + "\r\n" +
                W500Localization.ProgramText("• vorbereitet für späteren M→W-Datenaustausch und Dublettenerkennung") + "\r\n\r\n" +
                W500Localization.ProgramText("Aktueller Schema-Stand: ") + data.Settings.SchemaVersion + "\r\n" +
                W500Localization.ProgramText("Organisationen: ") + data.Organizations.Count + "\r\n" +
                W500Localization.ProgramText("Schützen: ") + data.Members.Count + "\r\n" +
                W500Localization.ProgramText("Mitgliedschaften: ") + data.Memberships.Count + "\r\n" +
                W500Localization.ProgramText("Wettkämpfe: ") + data.Competitions.Count;
            page.Controls.Add(text);
            return page;
        }

        /// <summary>
        /// The parameterless call uses the manual order. After every edit, delete or move, the grid
        /// therefore returns to the SortOrder view.
        /// </summary>
        private void RefreshOrganizations()
        {
            RefreshOrganizations(false);
        }

        /// <summary>
        /// Rebuilds every row and keeps the selection by Id. The selected Id is read before the
        /// rows are cleared, and the row with the same Id is selected again. Manual order sorts by
        /// SortOrder and then by Name with the default comparer. Example: C with 5, then A and B
        /// both with 10, gives C, A, B. Alphabetical order ignores SortOrder and compares names
        /// case-insensitively in the current culture.
        /// </summary>
        private void RefreshOrganizations(bool alphabetical)
        {
            // Lets the constructor's refresh and other early calls run safely before BuildUi has
            // created the grid.
            if (organizationGrid == null) return;
            string selected = SelectedId(organizationGrid);
            organizationGrid.Rows.Clear();
            // Null entries in the list are skipped, so they never appear as rows.
            IEnumerable<OrganizationRecord> ordered = data.Organizations.Where(x => x != null);
            ordered = alphabetical
                ? ordered.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                : ordered.OrderBy(x => x.SortOrder).ThenBy(x => x.Name);
            foreach (var item in ordered)
            {
                int index = organizationGrid.Rows.Add(
                    item.OrganizationCode,
                    item.Name,
                    item.OrganizationType,
                    item.Federation,
                    W3DataTools.OrganizationPath(data, item),
                    item.Active ? "aktiv" : "inaktiv");
                // The Tag holds the record Id. SelectedId, SelectRow and the reselection below all
                // rely on it.
                organizationGrid.Rows[index].Tag = item.Id;
                if (item.Id == selected) organizationGrid.Rows[index].Selected = true;
            }
        }

        /// <summary>
        /// Prints the organization list in landscape format. The order matches the manual view,
        /// except that names with equal SortOrder are compared case-insensitively. The PrintPage
        /// handler captures rowIndex and pageNumber. Each page redraws the title and column header,
        /// draws as many rows as fit, and asks for another page while rows remain.
        /// </summary>
        private void PrintOrganizations()
        {
            List<OrganizationRecord> items = data.Organizations.Where(x => x != null).OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // With no organizations at all, an information message is shown and no print job is
            // started.
            if (items.Count == 0)
            {
                W500Localization.ShowMessage("Es sind keine Verbände oder Organisationen zum Drucken vorhanden.", "W-10-10", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int rowIndex = 0;
            int pageNumber = 1;
            using (PrintDocument document = new PrintDocument())
            {
                document.DocumentName = W500Localization.ProgramText("W-10-10 Verbände und Organisationen");
                document.DefaultPageSettings.Landscape = true;
                // Resets both counters at the start of each print run, so every run begins with
                // the first row on page 1.
                document.BeginPrint += (a, b) =>
                {
                    rowIndex = 0;
                    pageNumber = 1;
                };
                document.PrintPage += (sender, e) =>
                {
                    // MarginBounds is in hundredths of an inch, the default page unit of printer
                    // graphics, so all fixed sizes below use that unit.
                    Rectangle bounds = e.MarginBounds;
                    // The watermark is drawn before the text so the table is printed on top of it.
                    W6320DemoOutput.DrawWatermark(e.Graphics, bounds);
                    using (Font titleFont = new Font("Segoe UI", 16f, FontStyle.Bold))
                    using (Font headerFont = new Font("Segoe UI", 9f, FontStyle.Bold))
                    using (Font cellFont = new Font("Segoe UI", 8.5f))
                    using (Font footerFont = new Font("Segoe UI", 8f))
                    using (Pen borderPen = new Pen(Color.FromArgb(148, 163, 184), 1f))
                    {
                        float y = bounds.Top;
                        e.Graphics.DrawString(W500Localization.ProgramText("W-10-10  Verbände und Organisationen"), titleFont, Brushes.Black, bounds.Left, y);
                        y += titleFont.GetHeight(e.Graphics) + 10f;
                        e.Graphics.DrawString(W500Localization.ProgramText("Schießsport-Manager W-1.1.3.1 · Stand ") + DateTime.Now.ToString("dd.MM.yyyy"), cellFont, Brushes.Black, bounds.Left, y);
                        y += cellFont.GetHeight(e.Graphics) + 12f;

                        // Four columns have fixed widths totalling 665 units, and the last column
                        // takes the rest. Example: a margin area 1000 units wide gives the
                        // hierarchy/status column 1000 − 665 = 335.
                        float[] columns = { 95f, 260f, 175f, 135f, bounds.Width - 95f - 260f - 175f - 135f };
                        string[] headers = { "Kennung", "Organisation", "Ebene / Typ", "Verband", "Hierarchie / Status" };
                        float x = bounds.Left;
                        float headerHeight = 32f;
                        for (int i = 0; i < headers.Length; i++)
                        {
                            // The text rectangle is inset by 3 units on each side, so it is 6
                            // smaller in width and height than the border cell. Wrapped text
                            // therefore stays inside the cell lines.
                            RectangleF headerRect = new RectangleF(x + 3f, y + 3f, columns[i] - 6f, headerHeight - 6f);
                            e.Graphics.DrawString(W500Localization.ProgramText(headers[i]), headerFont, Brushes.Black, headerRect);
                            e.Graphics.DrawRectangle(borderPen, x, y, columns[i], headerHeight);
                            x += columns[i];
                        }
                        y += headerHeight;

                        float rowHeight = 36f;
                        // A row is drawn only if its full 36-unit height ends above a 34-unit
                        // strip kept free for the footer. Example: Bottom 750 and y 700 give 700 +
                        // 36 = 736, which exceeds 716, so the page ends there.
                        while (rowIndex < items.Count && y + rowHeight <= bounds.Bottom - 34f)
                        {
                            OrganizationRecord item = items[rowIndex];
                            // Null fields print as empty text. Status is appended to the hierarchy
                            // path so that five columns are enough.
                            string[] values = {
                                item.OrganizationCode ?? "",
                                item.Name ?? "",
                                item.OrganizationType ?? "",
                                item.Federation ?? "",
                                W3DataTools.OrganizationPath(data, item) + (item.Active ? " · aktiv" : " · inaktiv")
                            };
                            x = bounds.Left;
                            for (int i = 0; i < values.Length; i++)
                            {
                                RectangleF cellRect = new RectangleF(x + 3f, y + 3f, columns[i] - 6f, rowHeight - 6f);
                                // Only the type column (index 2) and the path/status column (index
                                // 4) go through ProgramText. Code, name and federation are printed
                                // as stored.
                                e.Graphics.DrawString(i == 2 || i == 4 ? W500Localization.ProgramText(values[i]) : values[i], cellFont, Brushes.Black, cellRect);
                                e.Graphics.DrawRectangle(borderPen, x, y, columns[i], rowHeight);
                                x += columns[i];
                            }
                            y += rowHeight;
                            rowIndex++;
                        }

                        // The footer shows the current page number and the total number of
                        // entries, not the number of rows on this page.
                        string footer = W500Localization.ProgramText("Seite ") + pageNumber + " · W-10-10 · " + W500Localization.ProgramText("Einträge ") + items.Count;
                        e.Graphics.DrawString(footer, footerFont, Brushes.Black, bounds.Left, bounds.Bottom - 22f);
                        // More pages are requested while unprinted rows remain. The page number is
                        // raised only then, so the last page keeps its number.
                        e.HasMorePages = rowIndex < items.Count;
                        if (e.HasMorePages) pageNumber++;
                    }
                };
                // A print dialog is shown unless the settings ask for "Direct" mode, compared
                // without regard to case. Missing data or settings also lead to the dialog. The
                // dialog only allows printing the whole list, and cancelling it returns without
                // printing.
                if (data == null || data.Settings == null || !string.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase))
                {
                    using (PrintDialog dialog = new PrintDialog())
                    {
                        dialog.Document = document;
                        dialog.UseEXDialog = true;
                        dialog.AllowCurrentPage = false;
                        dialog.AllowSelection = false;
                        dialog.AllowSomePages = false;
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    }
                }
                // Reached both after a confirmed dialog and directly in Direct mode. The document
                // is disposed when the using block ends.
                MainForm.PrintThroughPrinter(document);
            }
        }

        /// <summary>
        /// Lists shooters by last name and then first name, and selects the row whose Id matches
        /// selectedMemberId again.
        /// </summary>
        private void RefreshMembers()
        {
            if (memberGrid == null) return;
            // The Id is copied before clearing because clearing the rows changes the selection,
            // and SelectionChanged then overwrites selectedMemberId.
            string selected = selectedMemberId;
            memberGrid.Rows.Clear();
            foreach (var item in data.Members.OrderBy(x => x.LastName).ThenBy(x => x.FirstName))
            {
                int index = memberGrid.Rows.Add(item.FullName, item.BirthDate, item.Gender, item.Club, item.Active ? "aktiv" : "inaktiv");
                memberGrid.Rows[index].Tag = item.Id;
                if (item.Id == selected) memberGrid.Rows[index].Selected = true;
            }
            // If no row matches, for example after a deletion set the Id to "", the first shooter
            // is selected so the membership grid shows a member whenever one exists.
            if (memberGrid.Rows.Count > 0 && memberGrid.SelectedRows.Count == 0)
                memberGrid.Rows[0].Selected = true;
            // Called explicitly so that selectedMemberId and the membership grid reflect the final
            // selection, whatever SelectionChanged did during the rebuild.
            SelectMemberFromGrid();
        }

        private void SelectMemberFromGrid()
        {
            selectedMemberId = SelectedId(memberGrid);
            RefreshMemberships();
        }

        /// <summary>
        /// Shows only the memberships of selectedMemberId, ordered by SortOrder and then by
        /// organization name. Unlike the organization grid, it does not restore a selection. With
        /// no member selected, selectedMemberId is "", so only memberships whose MemberId equals ""
        /// would match.
        /// </summary>
        private void RefreshMemberships()
        {
            if (membershipGrid == null) return;
            membershipGrid.Rows.Clear();
            foreach (var item in data.Memberships
                .Where(x => x != null && x.MemberId == selectedMemberId)
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.OrganizationName))
            {
                // A blank EndDate shows the start date alone. Otherwise both are joined with a
                // dash. Example: start S and end E shows "S – E", while start S with an empty end
                // shows "S".
                string period = item.StartDate + (string.IsNullOrWhiteSpace(item.EndDate) ? "" : " – " + item.EndDate);
                int index = membershipGrid.Rows.Add(item.Federation, item.OrganizationName, item.MemberNumber, period, item.IsPrimary ? "Ja" : "", item.Active ? "aktiv" : "inaktiv");
                membershipGrid.Rows[index].Tag = item.Id;
            }
        }

        /// <summary>
        /// Returns "" rather than null when nothing is selected, and the rest of the form treats
        /// that value as "no selection". Lookups with "" find no record unless a record has an
        /// empty Id.
        /// </summary>
        private string SelectedId(DataGridView grid)
        {
            if (grid == null || grid.SelectedRows.Count == 0) return "";
            return Convert.ToString(grid.SelectedRows[0].Tag, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Always saves, even with nothing pending, because it forces PersistPending. The
        /// confirmation is shown after the save action returns.
        /// </summary>
        private void Persist()
        {
            W3DataTools.EnsureW3Data(data);
            PersistPending(true);
            W500Localization.ShowMessage(this, "Die Stammdaten wurden gespeichert.", "Gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Called only after an applied edit, delete or move, never for opening or cancelling a
        /// dialog.
        /// </summary>
        private void MarkChanged()
        {
            pendingChanges = true;
            DataChanged = true;
        }

        private void PersistPending()
        {
            PersistPending(false);
        }

        /// <summary>
        /// Without force, it returns when no change is pending. After the save action has run, the
        /// pending flag is cleared, while DataChanged keeps its value.
        /// </summary>
        private void PersistPending(bool force)
        {
            if (!pendingChanges && !force) return;
            if (saveAction != null) saveAction();
            pendingChanges = false;
        }

        /// <summary>
        /// With no row selected, the lookup yields null and EditOrganization opens in new mode
        /// instead of doing nothing.
        /// </summary>
        private void EditSelectedOrganization()
        {
            string id = SelectedId(organizationGrid);
            EditOrganization(data.Organizations.FirstOrDefault(x => x != null && x.Id == id));
        }

        /// <summary>
        /// Edits the given record in place, or with null prepares a new record that is added to the
        /// list only when the dialog is applied. The controls are filled from the record. Nothing
        /// is written back until Übernehmen passes validation, and after an OK result the changes
        /// are marked and the grid is rebuilt.
        /// </summary>
        private void EditOrganization(OrganizationRecord item)
        {
            bool isNew = item == null;
            OrganizationRecord working = isNew ? new OrganizationRecord() : item;

            using (Form form = new Form())
            {
                form.Text = isNew ? "4.1.1 Organisation hinzufügen" : "4.1.1 Organisation bearbeiten";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(790, 650);
                form.MinimumSize = new Size(720, 610);
                TableLayoutPanel table = EditorTable(10);
                // When W3DataTools reports the name as fixed, the name box is read-only, so that
                // name is kept on apply.
                bool fixedPersonalizedOrganization = W3DataTools.IsFixedPersonalizedOrganization(working.Name);
                // The code is only displayed. On apply, the code is derived again from the new
                // name and the stored code.
                TextBox code = TextField(W3DataTools.AssignedOrganizationCode(working.Name, working.OrganizationCode));
                code.ReadOnly = true;
                code.BackColor = SystemColors.Control;
                TextBox name = TextField(working.Name);
                name.ReadOnly = fixedPersonalizedOrganization;
                TextBox shortName = TextField(working.ShortName);
                ComboBox type = ComboField(new[] {
                    "Bund / Dachverband",
                    "Landesverband",
                    "Landesgruppe / Region",
                    "Bezirk / Kreis",
                    "Verein / lokale Organisation",
                    "SLG",
                    "Kameradschaft",
                    "RAG",
                    "Bruderschaft / Gilde",
                    "Sonstige Organisation"
                }, working.OrganizationType);
                ComboBox federation = new ComboBox();
                federation.Dock = DockStyle.Fill;
                federation.DropDownStyle = ComboBoxStyle.DropDownList;
                // The placeholder starts with an en dash, which the apply step uses to recognize
                // "no federation". A stored federation that is not among AvailableFederations
                // falls back to this placeholder, and applying then stores an empty federation.
                federation.Items.Add("– nicht zugeordnet –");
                foreach (string federationName in W3DataTools.AvailableFederations(data)) federation.Items.Add(federationName);
                if (!String.IsNullOrWhiteSpace(working.Federation) && federation.Items.Contains(working.Federation))
                    federation.SelectedItem = working.Federation;
                else
                    federation.SelectedIndex = 0;
                ComboBox parent = new ComboBox();
                parent.Dock = DockStyle.Fill;
                parent.DropDownStyle = ComboBoxStyle.DropDownList;
                // The "no parent" entry has an empty Id, so choosing it stores an empty ParentId.
                parent.Items.Add(new OrganizationChoice("", "– keine übergeordnete Organisation –"));
                // The organization being edited and its descendants are left out so it cannot be
                // its own parent or ancestor.
                foreach (OrganizationRecord candidate in data.Organizations.Where(x => x != null && x.Id != working.Id && !IsDescendantOf(x, working.Id)).OrderBy(x => W3DataTools.OrganizationPath(data, x)))
                    parent.Items.Add(new OrganizationChoice(candidate.Id, W3DataTools.OrganizationPath(data, candidate)));
                // An empty or unknown ParentId, including a parent that was filtered out above,
                // selects the first entry, which means no parent.
                SelectChoice(parent, working.ParentId);
                TextBox region = TextField(working.Region);
                // Aliases are shown joined with "; " and split again on semicolons on apply.
                TextBox aliases = TextField(working.Aliases == null ? "" : String.Join("; ", working.Aliases.ToArray()));
                CheckBox active = new CheckBox();
                active.Text = W500Localization.T("aktiv");
                active.Checked = working.Active;
                active.Dock = DockStyle.Left;
                NumericUpDown order = new NumericUpDown();
                order.Dock = DockStyle.Left;
                order.Minimum = 0;
                order.Maximum = 999999;
                // A negative SortOrder is shown as 0, and applying the dialog then saves it as 0.
                order.Value = Math.Max(0, working.SortOrder);

                AddEditorRow(table, 0, "W-31.10 Vereinskennung", code);
                AddEditorRow(table, 1, "W-31.20 Name", name);
                AddEditorRow(table, 2, "W-31.30 Kurzname", shortName);
                AddEditorRow(table, 3, "W-31.40 Ebene / Typ", type);
                AddEditorRow(table, 4, "W-31.50 Zugeordneter Verband", federation);
                AddEditorRow(table, 5, "W-31.60 Übergeordnete Organisation", parent);
                AddEditorRow(table, 6, "W-31.70 Region", region);
                AddEditorRow(table, 7, "W-31.80 Alternative Namen", aliases);
                AddEditorRow(table, 8, "W-31.90 Reihenfolge", order);
                AddEditorRow(table, 9, "W-31.100 Status", active);
                // Validation failures return without setting DialogResult, so the sub-form stays
                // open with the user's input. A new record is added to the list only after all
                // checks have passed.
                FlowLayoutPanel buttons = DialogButtons(form, () =>
                {
                    string newName = name.Text.Trim();
                    if (String.IsNullOrWhiteSpace(newName))
                    {
                        W500Localization.ShowMessage(form, "Bitte einen Organisationsnamen eingeben.");
                        return;
                    }
                    // Uses the combo text, so a type the user typed freely is checked as well as
                    // one picked from the list.
                    bool localType = W3DataTools.IsLocalOrganizationType(type.Text);
                    string selectedFederation = federation.SelectedItem == null ? "" : Convert.ToString(federation.SelectedItem, System.Globalization.CultureInfo.InvariantCulture);
                    // Any entry beginning with the en dash, such as the placeholder, counts as no
                    // federation.
                    if (selectedFederation.StartsWith("–", StringComparison.CurrentCulture)) selectedFederation = "";
                    // Local organization types must name a federation. Higher levels may stay
                    // unassigned.
                    if (localType && String.IsNullOrWhiteSpace(selectedFederation))
                    {
                        W500Localization.ShowMessage(form, "Bitte dem Verein bzw. der lokalen Organisation einen Verband aus dem vorhandenen Bestand zuordnen.\r\n\r\nDiese Zuordnung steuert die verfügbaren Disziplinen in W und M.");
                        return;
                    }

                    working.OrganizationCode = W3DataTools.AssignedOrganizationCode(newName, working.OrganizationCode);
                    working.Name = newName;
                    working.ShortName = shortName.Text.Trim();
                    working.OrganizationType = type.Text.Trim();
                    working.Federation = selectedFederation;
                    OrganizationChoice selectedParent = parent.SelectedItem as OrganizationChoice;
                    working.ParentId = selectedParent == null ? "" : selectedParent.Id;
                    // For a local organization, the chosen parent is kept only if its federation
                    // matches the selected one, after trimming and ignoring case. Otherwise the
                    // organization found by FindFederationOrganization becomes the parent, or the
                    // parent is cleared if none is found. Example: a club set to federation X
                    // under a district of federation Y is moved under X's organization.
                    if (localType && !String.IsNullOrWhiteSpace(selectedFederation))
                    {
                        OrganizationRecord currentParent = String.IsNullOrWhiteSpace(working.ParentId) ? null : data.Organizations.FirstOrDefault(x => x != null && x.Id == working.ParentId);
                        if (currentParent == null || !String.Equals((currentParent.Federation ?? "").Trim(), selectedFederation, StringComparison.CurrentCultureIgnoreCase))
                        {
                            OrganizationRecord federationOrganization = W3DataTools.FindFederationOrganization(data, selectedFederation);
                            working.ParentId = federationOrganization == null ? "" : federationOrganization.Id;
                        }
                    }
                    working.Region = region.Text.Trim();
                    // Entries are split on semicolons, trimmed, and freed of blanks and
                    // case-insensitive duplicates, and the first spelling is kept. Example: "a;
                    // b;; A " becomes "a" and "b".
                    working.Aliases = aliases.Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0)
                        .Distinct(StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
                    working.SortOrder = (int)order.Value;
                    working.Active = active.Checked;
                    working.ModifiedAt = DateTime.Now;
                    // A new record with revision 0 gets 1. An existing record goes up by one, for
                    // example 3 becomes 4, and an existing 0 becomes 2.
                    working.Revision = Math.Max(1, working.Revision) + (isNew ? 0 : 1);
                    working.RecordStatus = working.Active ? "aktiv" : "inaktiv";
                    if (isNew) data.Organizations.Add(working);
                    // Only for local organization types, the first club directory entry whose
                    // trimmed name matches the new name, ignoring case, takes over the federation
                    // and code and gets a higher revision.
                    if (data.ClubDirectory != null && localType)
                    {
                        ClubDirectoryRecord clubEntry = data.ClubDirectory.FirstOrDefault(x => x != null && String.Equals((x.Name ?? "").Trim(), working.Name, StringComparison.CurrentCultureIgnoreCase));
                        if (clubEntry != null)
                        {
                            clubEntry.Federation = working.Federation;
                            clubEntry.OrganizationCode = working.OrganizationCode;
                            clubEntry.ModifiedAt = DateTime.Now;
                            clubEntry.Revision = Math.Max(1, clubEntry.Revision) + 1;
                        }
                    }
                    // Memberships store the organization's name and federation as copies. Every
                    // membership that points to this organization is updated and gets a higher
                    // revision, even when neither value changed.
                    foreach (MembershipRecord membership in data.Memberships.Where(x => x != null && x.OrganizationId == working.Id))
                    {
                        membership.Federation = working.Federation;
                        membership.OrganizationName = working.Name;
                        membership.ModifiedAt = DateTime.Now;
                        membership.Revision = Math.Max(1, membership.Revision) + 1;
                    }
                    form.DialogResult = DialogResult.OK;
                });
                table.Controls.Add(buttons, 0, 10);
                table.SetColumnSpan(buttons, 2);

                form.Controls.Add(table);
                // Only the OK result set by the apply callback counts as a change. Cancelling or
                // closing the sub-form leaves data and grid untouched.
                if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK)
                {
                    MarkChanged();
                    RefreshOrganizations();
                }
            }
        }

        /// <summary>
        /// Follows the ParentId chain upward from the candidate and returns true as soon as
        /// ancestorId appears. The seen set stops at a cycle, and a missing parent ends the walk
        /// with false. Example: C under B under A, so IsDescendantOf(C, A) visits B, then A, and
        /// returns true. A blank ancestorId is never matched, because the loop stops at blank
        /// parents.
        /// </summary>
        private bool IsDescendantOf(OrganizationRecord candidate, string ancestorId)
        {
            var seen = new HashSet<string>();
            string parentId = candidate.ParentId;
            while (!String.IsNullOrWhiteSpace(parentId) && seen.Add(parentId))
            {
                if (parentId == ancestorId) return true;
                OrganizationRecord next = data.Organizations.FirstOrDefault(x => x != null && x.Id == parentId);
                if (next == null) return false;
                parentId = next.ParentId;
            }
            return false;
        }

        /// <summary>
        /// Deleting is refused while child organizations or memberships refer to the organization.
        /// Only then is the confirmation shown, so its dependency line always reports 0.
        /// </summary>
        private void DeleteSelectedOrganization()
        {
            string id = SelectedId(organizationGrid);
            OrganizationRecord item = data.Organizations.FirstOrDefault(x => x != null && x.Id == id);
            if (item == null) return;
            bool hasChildren = data.Organizations.Any(x => x != null && x.ParentId == id);
            bool hasMemberships = data.Memberships.Any(x => x != null && x.OrganizationId == id);
            if (hasChildren)
            {
                W500Localization.ShowMessage(this, "Diese Organisation besitzt noch Untergliederungen. Diese zuerst verschieben oder löschen.");
                return;
            }
            if (hasMemberships)
            {
                W500Localization.ShowMessage(this, "Diese Organisation ist noch Mitgliedschaften zugeordnet und kann nicht gelöscht werden.");
                return;
            }
            if (!W343DeletionSafety.Confirm(this, "Organisation endgültig löschen",
                                            "Organisation: " + item.Name,
                                            "Abhängige Untergliederungen: 0")) return;
            data.Organizations.Remove(item);
            MarkChanged();
            RefreshOrganizations();
        }

        /// <summary>
        /// Swaps the selected organization with its neighbour in SortOrder order, then numbers the
        /// whole list 10, 20, 30 and so on. Example: A 10, B 20, C 25 with C moved up becomes A 10,
        /// C 20, B 30. Because every organization is renumbered, the first move also removes gaps
        /// and ties. Inactive organizations take part in the sequence.
        /// </summary>
        private void MoveOrganization(int direction)
        {
            string id = SelectedId(organizationGrid);
            var ordered = data.Organizations.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
            int index = ordered.FindIndex(x => x.Id == id);
            int target = index + direction;
            // Does nothing when no row is selected (index −1) or when the row is already at the
            // top or bottom.
            if (index < 0 || target < 0 || target >= ordered.Count) return;
            var temp = ordered[index]; ordered[index] = ordered[target]; ordered[target] = temp;
            for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = (i + 1) * 10;
            MarkChanged();
            RefreshOrganizations();
            // RefreshOrganizations has already selected the row again. SelectRow also makes it the
            // current cell.
            SelectRow(organizationGrid, id);
        }

        /// <summary>
        /// As for organizations, with no row selected this opens the editor for a new shooter.
        /// </summary>
        private void EditSelectedMember()
        {
            string id = SelectedId(memberGrid);
            EditMember(data.Members.FirstOrDefault(x => x != null && x.Id == id));
        }

        /// <summary>
        /// Follows the same pattern as EditOrganization: an in-place edit, or a new record added
        /// only when applied. After an OK result the member is selected again.
        /// </summary>
        private void EditMember(MemberRecord item)
        {
            bool isNew = item == null;
            MemberRecord working = isNew ? new MemberRecord() : item;
            using (Form form = new Form())
            {
                form.Text = isNew ? "Schütze hinzufügen" : "Schütze bearbeiten";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(660, 590);
                TableLayoutPanel table = EditorTable(12);
                TextBox first = TextField(working.FirstName);
                TextBox last = TextField(working.LastName);
                TextBox birth = TextField(working.BirthDate);
                ComboBox gender = ComboField(new[] { "", "Herr", "Frau", "divers" }, working.Gender);
                TextBox email = TextField(working.Email);
                TextBox phone = TextField(working.Phone);
                TextBox external = TextField(working.ExternalId);
                TextBox userCode = TextField(working.UserCode);
                // A blank user code is replaced by a suggested one in the text box. It reaches the
                // record only if the dialog is applied.
                if (String.IsNullOrWhiteSpace(userCode.Text)) userCode.Text = W3DataTools.NextUserCode(data, W1703EditionConfig.SoftwareOrganizationId);
                TextBox oldClub = TextField(working.Club);
                TextBox note = TextField(working.Note);
                note.Multiline = true;
                CheckBox active = new CheckBox();
                active.Text = W500Localization.T("aktiv");
                active.Checked = working.Active;
                active.Dock = DockStyle.Left;
                // Shows the record's Id for reference only. It cannot be edited here.
                TextBox uuid = TextField(working.Id);
                uuid.ReadOnly = true;

                AddEditorRow(table, 0, "W-31.110 Vorname", first);
                AddEditorRow(table, 1, "W-31.120 Nachname", last);
                AddEditorRow(table, 2, "W-31.130 Geburtsdatum", birth);
                AddEditorRow(table, 3, "W-31.140 Geschlecht", gender);
                AddEditorRow(table, 4, "W-31.150 E-Mail", email);
                AddEditorRow(table, 5, "W-31.160 Telefon", phone);
                AddEditorRow(table, 6, "W-31.170 Interne Nutzerkennung", userCode);
                AddEditorRow(table, 7, "W-31.180 Externe Kennung", external);
                AddEditorRow(table, 8, "W-31.190 bisheriger Verein", oldClub);
                AddEditorRow(table, 9, "W-31.200 Bemerkung", note);
                AddEditorRow(table, 10, "W-31.201 Status", active);
                AddEditorRow(table, 11, "W-31.202 UUID", uuid);
                FlowLayoutPanel buttons = DialogButtons(form, () =>
                {
                    // At least one of the two names must be given. Every other field may be empty.
                    if (String.IsNullOrWhiteSpace(first.Text) && String.IsNullOrWhiteSpace(last.Text))
                    {
                        W500Localization.ShowMessage(form, "Bitte mindestens Vor- oder Nachname eingeben.");
                        return;
                    }
                    working.FirstName = first.Text.Trim();
                    working.LastName = last.Text.Trim();
                    working.BirthDate = birth.Text.Trim();
                    working.Gender = gender.Text.Trim();
                    working.Email = email.Text.Trim();
                    working.Phone = phone.Text.Trim();
                    working.UserCode = userCode.Text.Trim();
                    working.ExternalId = external.Text.Trim();
                    working.Club = oldClub.Text.Trim();
                    working.Note = note.Text.Trim();
                    working.Active = active.Checked;
                    working.ModifiedAt = DateTime.Now;
                    // Uses the same revision rule as organizations: new records start at 1 and
                    // existing ones go up by one.
                    working.Revision = Math.Max(1, working.Revision) + (isNew ? 0 : 1);
                    working.RecordStatus = working.Active ? "aktiv" : "inaktiv";
                    if (isNew) data.Members.Add(working);
                    form.DialogResult = DialogResult.OK;
                });
                table.Controls.Add(buttons, 0, 12);
                table.SetColumnSpan(buttons, 2);
                form.Controls.Add(table);
                if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK)
                {
                    MarkChanged();
                    // Setting the Id before the refresh makes RefreshMembers select the new or
                    // edited shooter and load their memberships.
                    selectedMemberId = working.Id;
                    RefreshMembers();
                }
            }
        }

        /// <summary>
        /// Deleting a shooter also removes their memberships and start registrations. Both counts
        /// are shown in the confirmation first, and competition results are not touched here.
        /// </summary>
        private void DeleteSelectedMember()
        {
            string id = SelectedId(memberGrid);
            MemberRecord item = data.Members.FirstOrDefault(x => x != null && x.Id == id);
            if (item == null) return;
            int membershipCount = data.Memberships.Count(x => x != null && x.MemberId == id);
            int startCount = data.StartRegistrations.Count(x => x != null && x.MemberId == id);
            if (!W343DeletionSafety.Confirm(this, "Schütze endgültig löschen",
                                            "Schütze: " + item.FullName,
                                            "Abhängige Mitgliedschaften: " + membershipCount + "\r\n" +
                                            "Abhängige gemeldete Starts: " + startCount + "\r\n" +
                                            "Historische Wettkampfergebnisse bleiben als Momentaufnahme erhalten.")) return;
            data.Members.Remove(item);
            data.Memberships.RemoveAll(x => x != null && x.MemberId == id);
            data.StartRegistrations.RemoveAll(x => x != null && x.MemberId == id);
            MarkChanged();
            // Clearing the Id makes RefreshMembers fall back to the first remaining shooter.
            selectedMemberId = "";
            RefreshMembers();
        }

        private void EditSelectedMembership()
        {
            string id = SelectedId(membershipGrid);
            EditMembership(data.Memberships.FirstOrDefault(x => x != null && x.Id == id));
        }

        /// <summary>
        /// Works only for the selected shooter. A new membership is added to the list only after
        /// the dialog is applied, and it takes selectedMemberId as its owner.
        /// </summary>
        private void EditMembership(MembershipRecord item)
        {
            if (string.IsNullOrWhiteSpace(selectedMemberId))
            {
                W500Localization.ShowMessage(this, "Bitte zuerst einen Schützen auswählen.");
                return;
            }
            bool isNew = item == null;
            MembershipRecord working = isNew ? new MembershipRecord() : item;
            using (Form form = new Form())
            {
                form.Text = isNew ? "4.1.2 Mitgliedschaft hinzufügen" : "4.1.2 Mitgliedschaft bearbeiten";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(760, 570);
                form.MinimumSize = new Size(700, 530);
                TableLayoutPanel table = EditorTable(8);

                ComboBox organization = new ComboBox();
                organization.Dock = DockStyle.Fill;
                organization.DropDownStyle = ComboBoxStyle.DropDownList;
                // Active organizations and the membership's current one are offered; when the
                // membership's organization is not among them, SelectChoice falls back to the first entry.
                foreach (var org in data.Organizations.Where(x => x != null && (x.Active || x.Id == working.OrganizationId)).OrderBy(x => W3DataTools.OrganizationPath(data, x)))
                    organization.Items.Add(new OrganizationChoice(org.Id, W3DataTools.OrganizationPath(data, org)));
                TextBox federation = TextField("");
                federation.ReadOnly = true;
                federation.BackColor = SystemColors.Control;
                // Keeps the read-only federation box showing the federation of the organization
                // currently chosen in the list.
                organization.SelectedIndexChanged += (sender, e) =>
                {
                    OrganizationChoice selected = organization.SelectedItem as OrganizationChoice;
                    OrganizationRecord selectedOrg = selected == null ? null : data.Organizations.FirstOrDefault(x => x != null && x.Id == selected.Id);
                    federation.Text = selectedOrg == null ? "" : (selectedOrg.Federation ?? "");
                };
                // Selecting the stored organization raises SelectedIndexChanged. The line below
                // still sets the federation text itself, which covers the case where the list is
                // empty.
                SelectChoice(organization, working.OrganizationId);
                OrganizationChoice initialChoice = organization.SelectedItem as OrganizationChoice;
                OrganizationRecord initialOrg = initialChoice == null ? null : data.Organizations.FirstOrDefault(x => x != null && x.Id == initialChoice.Id);
                // Uses the membership's stored federation only when no organization could be
                // selected. Otherwise it shows the chosen organization's current federation.
                federation.Text = initialOrg == null ? (working.Federation ?? "") : (initialOrg.Federation ?? "");

                TextBox number = TextField(working.MemberNumber);
                TextBox startDate = TextField(working.StartDate);
                TextBox endDate = TextField(working.EndDate);
                CheckBox primary = new CheckBox();
                primary.Text = W500Localization.T("Hauptmitgliedschaft");
                primary.Checked = working.IsPrimary;
                primary.Dock = DockStyle.Left;
                CheckBox active = new CheckBox();
                active.Text = W500Localization.T("aktiv");
                active.Checked = working.Active;
                active.Dock = DockStyle.Left;
                NumericUpDown order = new NumericUpDown();
                order.Dock = DockStyle.Left;
                order.Minimum = 0;
                order.Maximum = 999999;
                order.Value = Math.Max(0, working.SortOrder);

                AddEditorRow(table, 0, "W-31.210 Verein / Organisation", organization);
                AddEditorRow(table, 1, "W-31.220 Zugeordneter Verband", federation);
                AddEditorRow(table, 2, "W-31.230 Mitgliedsnummer", number);
                AddEditorRow(table, 3, "W-31.240 Beginn", startDate);
                AddEditorRow(table, 4, "W-31.250 Ende", endDate);
                AddEditorRow(table, 5, "W-31.260 Hauptmitgliedschaft", primary);
                AddEditorRow(table, 6, "W-31.270 Reihenfolge", order);
                AddEditorRow(table, 7, "W-31.280 Status", active);
                FlowLayoutPanel buttons = DialogButtons(form, () =>
                {
                    OrganizationChoice choice = organization.SelectedItem as OrganizationChoice;
                    // Requires an organization that still exists. A local organization must also
                    // have a federation, otherwise the user is sent back to the organization
                    // editor.
                    if (choice == null) { W500Localization.ShowMessage(form, "Bitte einen Verein oder eine Organisation auswählen."); return; }
                    OrganizationRecord org = data.Organizations.FirstOrDefault(x => x != null && x.Id == choice.Id);
                    if (org == null) { W500Localization.ShowMessage(form, "Die ausgewählte Organisation wurde nicht gefunden."); return; }
                    if (W3DataTools.IsLocalOrganizationType(org.OrganizationType) && String.IsNullOrWhiteSpace(org.Federation))
                    {
                        W500Localization.ShowMessage(form, "Diesem Verein ist noch kein Verband zugeordnet.\r\n\r\nBitte zuerst unter 4.1.1 den Verband auswählen. Erst danach können die passenden Verbandsdisziplinen verwendet werden.");
                        return;
                    }
                    working.MemberId = selectedMemberId;
                    // Federation and name are copied from the organization at this point.
                    // EditOrganization refreshes these copies whenever the organization is saved.
                    working.Federation = (org.Federation ?? "").Trim();
                    working.OrganizationId = org.Id;
                    working.OrganizationName = org.Name;
                    working.MemberNumber = number.Text.Trim();
                    working.StartDate = startDate.Text.Trim();
                    working.EndDate = endDate.Text.Trim();
                    working.IsPrimary = primary.Checked;
                    working.SortOrder = (int)order.Value;
                    working.Active = active.Checked;
                    working.ModifiedAt = DateTime.Now;
                    working.Revision = Math.Max(1, working.Revision) + (isNew ? 0 : 1);
                    working.RecordStatus = working.Active ? "aktiv" : "inaktiv";
                    // Only one membership per shooter can be primary. Choosing this one clears the
                    // flag on all of the shooter's other memberships, without raising their
                    // revisions.
                    if (working.IsPrimary)
                    {
                        foreach (var other in data.Memberships.Where(x => x != null && x.MemberId == selectedMemberId && x.Id != working.Id))
                            other.IsPrimary = false;
                    }
                    if (isNew) data.Memberships.Add(working);
                    form.DialogResult = DialogResult.OK;
                });
                table.Controls.Add(buttons, 0, 8);
                table.SetColumnSpan(buttons, 2);
                form.Controls.Add(table);
                if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK)
                {
                    MarkChanged();
                    RefreshMemberships();
                }
            }
        }

        /// <summary>
        /// Removes only the selected membership record. The shooter and the organization stay
        /// unchanged.
        /// </summary>
        private void DeleteSelectedMembership()
        {
            string id = SelectedId(membershipGrid);
            MembershipRecord item = data.Memberships.FirstOrDefault(x => x != null && x.Id == id);
            if (item == null) return;
            if (!W343DeletionSafety.Confirm(this, "Mitgliedschaft endgültig löschen",
                                            "Organisation: " + item.OrganizationName,
                                            "Abhängige Mitgliedschaftsdatensätze: 1")) return;
            data.Memberships.Remove(item);
            MarkChanged();
            RefreshMemberships();
        }

        /// <summary>
        /// Works like MoveOrganization, but only within the selected shooter's memberships. Only
        /// those are renumbered 10, 20, 30 and so on.
        /// </summary>
        private void MoveMembership(int direction)
        {
            string id = SelectedId(membershipGrid);
            var ordered = data.Memberships.Where(x => x != null && x.MemberId == selectedMemberId)
                .OrderBy(x => x.SortOrder).ThenBy(x => x.OrganizationName).ToList();
            int index = ordered.FindIndex(x => x.Id == id);
            int target = index + direction;
            if (index < 0 || target < 0 || target >= ordered.Count) return;
            var temp = ordered[index]; ordered[index] = ordered[target]; ordered[target] = temp;
            for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = (i + 1) * 10;
            MarkChanged();
            RefreshMemberships();
            SelectRow(membershipGrid, id);
        }

        /// <summary>
        /// Selects the first row whose Tag matches the Id and makes it the current cell. Nothing
        /// changes if no row matches.
        /// </summary>
        private void SelectRow(DataGridView grid, string id)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (Convert.ToString(row.Tag, CultureInfo.InvariantCulture) == id)
                {
                    row.Selected = true;
                    grid.CurrentCell = row.Cells[0];
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the two-column editor layout: labels at 265 px, with the controls filling the
        /// rest. There are dataRows rows of equal percentage height, then a 52 px button row at
        /// index dataRows. Example: 10 data rows get 10 % each, and callers place the buttons at
        /// row 10.
        /// </summary>
        private TableLayoutPanel EditorTable(int dataRows)
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.Padding = new Padding(12);
            table.ColumnCount = 2;
            table.RowCount = dataRows + 1;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 265));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < dataRows; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / dataRows));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            return table;
        }

        /// <summary>
        /// Puts a bold label in column 0 and the control in column 1 of the given row. The label
        /// text is also used as the control's accessible name.
        /// </summary>
        private void AddEditorRow(TableLayoutPanel table, int row, string label, Control control)
        {
            Label l = new Label();
            l.Text = label;
            l.Dock = DockStyle.Fill;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            control.Margin = new Padding(3, 5, 3, 5);
            l.AccessibleName = label;
            control.AccessibleName = label;
            table.Controls.Add(l, 0, row);
            table.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Null values show as an empty text box.
        /// </summary>
        private TextBox TextField(string value)
        {
            return new TextBox { Dock = DockStyle.Fill, Text = value ?? "" };
        }

        /// <summary>
        /// The editable drop-down lets the user type values that are not in the list. A stored
        /// value missing from the list still appears as text.
        /// </summary>
        private ComboBox ComboField(string[] values, string value)
        {
            ComboBox combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
            combo.Items.AddRange(values);
            combo.Text = value ?? "";
            return combo;
        }

        /// <summary>
        /// With right-to-left flow, Abbrechen sits at the right edge and Übernehmen sits to its
        /// left. Setting DialogResult on the modal form closes it. Übernehmen closes it only if the
        /// save callback sets OK itself.
        /// </summary>
        private FlowLayoutPanel DialogButtons(Form form, Action save)
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Controls =
                {
                    Button("Abbrechen", (a, b) => { form.DialogResult = DialogResult.Cancel; }, false),
                    Button("Übernehmen", (a, b) => { if (save != null) save(); }, false)
                }
            };
        }

        /// <summary>
        /// Selects the first OrganizationChoice whose Id equals id, with null treated as "".
        /// Otherwise it selects the first item, and with an empty list it selects nothing.
        /// </summary>
        private void SelectChoice(ComboBox combo, string id)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                OrganizationChoice choice = combo.Items[i] as OrganizationChoice;
                if (choice != null && choice.Id == (id ?? ""))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// A list item for organization combo boxes that carries the record Id. ToString returns
        /// the display text, because ComboBox uses it to show the item.
        /// </summary>
        private class OrganizationChoice
        {
            public string Id;
            public string Text;
            public OrganizationChoice(string id, string text) { Id = id; Text = text; }
            public override string ToString() { return Text; }
        }
    }
}
