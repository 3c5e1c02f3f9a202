/*
 * Shows the local club directory from AppData.ClubDirectory in a filterable grid with a logo
 * preview. It lets the user create, edit, activate or deactivate clubs, import or remove a logo,
 * import club data from a semicolon-separated CSV file and write a CSV template. Every view change
 * goes through RefreshGrid, which rebuilds all rows from the search text and the two filter
 * combos, restores the previous selection by Id and then calls UpdatePreview once. Edits change
 * the record objects in place, raise their Revision, set DataChanged and call the save callback
 * before refreshing. The Revision counter is what invalidates both the search-text cache and the
 * preview cache. The refreshingGrid and refreshingFilters flags silence selection events while
 * controls are refilled, and the read-only flag disables the editing buttons and makes the
 * editing, logo, activation and CSV-import methods return early.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Modal window over the shared club records; it owns the image shown in the preview box and
    /// disposes it whenever that image is replaced or the window closes.
    /// </summary>
    internal sealed class W31ClubDirectoryForm : Form
    {
        /// <summary>
        /// Shared data store; records in ClubDirectory are edited in place, so grid row Tags and
        /// this list refer to the same objects.
        /// </summary>
        private readonly AppData data;
        /// <summary>
        /// Persistence callback run after each change; when it is null, changes stay in memory and
        /// DataChanged is the only signal to the caller.
        /// </summary>
        private readonly Action saveAction;
        /// <summary>
        /// When true, ApplyReadOnly disables the editing buttons and the mutating methods return
        /// before touching data.
        /// </summary>
        private readonly bool readOnly;
        private TextBox search;
        private ComboBox federationFilter;
        private ComboBox stateFilter;
        private DataGridView grid;
        private PictureBox logoPreview;
        private Label status;
        private Button addButton, editButton, logoButton, removeLogoButton, deactivateButton;
        /// <summary>
        /// Set while the grid or the filter combos are refilled, so their selection-changed
        /// handlers neither trigger a nested refresh nor redraw the preview for every inserted row.
        /// </summary>
        private bool refreshingGrid, refreshingFilters;
        /// <summary>
        /// Identity of the record shown in the preview, compared in UpdatePreview to skip decoding
        /// the logo again; a revision of -1 matches no record and forces the next redraw.
        /// </summary>
        private string previewRecordId = "";
        private int previewRevision = -1;
        private string previewLogoData = "";
        /// <summary>
        /// Normalized search text per record, keyed by Id (or by Name when Id is blank) and tagged
        /// with the record's Revision; an entry is reused only while the revision is unchanged,
        /// which is why every edit raises Revision.
        /// </summary>
        private readonly Dictionary<string, Tuple<int, string>> searchKeyCache = new Dictionary<string, Tuple<int, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by every method that altered data, so the opener can tell after closing whether
        /// anything needs reloading.
        /// </summary>
        internal bool DataChanged { get; private set; }

        public W31ClubDirectoryForm(AppData appData, Action save, bool isReadOnly)
        {
            data = appData;
            saveAction = save;
            readOnly = isReadOnly;
            // Runs before Build and the refresh calls because both refresh methods enumerate
            // data.ClubDirectory.
            W31ClubDirectoryTools.EnsureDefaults(data);
            Text = "W-09-01-00 Offline-Vereinsverzeichnis und Vereinslogos";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1240, 780);
            MinimumSize = new Size(980, 620);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The preview image is detached from the PictureBox before it is disposed, so the
            // control never paints a disposed bitmap; the preview key is reset as well.
            FormClosed += (a, b) => { Image shown = logoPreview == null ? null : logoPreview.Image; if (logoPreview != null) logoPreview.Image = null; if (shown != null) shown.Dispose(); previewRecordId = ""; previewRevision = -1; previewLogoData = ""; };
            // Order matters: controls must exist before the filters are filled, the filters must
            // be filled before the grid reads their selection, and ApplyReadOnly runs last so its
            // status text replaces the one written by the first preview.
            Build();
            RefreshFilters();
            RefreshGrid();
            ApplyReadOnly();
        }

        /// <summary>
        /// Builds a five-row layout: a notice, the filter bar, the grid beside the logo preview,
        /// the wrapping action buttons and a back button; the fields used by other methods are
        /// assigned here.
        /// </summary>
        private void Build()
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.Padding = new Padding(12);
            panel.ColumnCount = 1;
            panel.RowCount = 5;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            Label notice = new Label();
            notice.Dock = DockStyle.Fill;
            notice.Padding = new Padding(10);
            notice.BackColor = Color.FromArgb(241, 245, 249);
            notice.Text = W500Localization.ProgramText("Das Vereinsverzeichnis arbeitet vollständig lokal. Vereinsdaten können per CSV ergänzt werden. Logos werden nur lokal im W-Datenbestand gespeichert und dürfen ausschließlich bei bestehender Nutzungsberechtigung importiert werden.");
            panel.Controls.Add(notice, 0, 0);

            TableLayoutPanel filterPanel = new TableLayoutPanel();
            filterPanel.Dock = DockStyle.Fill;
            filterPanel.ColumnCount = 6;
            filterPanel.RowCount = 1;
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            filterPanel.Controls.Add(FilterLabel("W-09-01-10 Suche"), 0, 0);
            search = new TextBox() { Dock = DockStyle.Fill, Margin = new Padding(3, 10, 10, 10) };
            // Each keystroke rebuilds the grid; the per-record search text cache spares
            // recomputing every record's key each time.
            search.TextChanged += (a, b) => RefreshGrid();
            filterPanel.Controls.Add(search, 1, 0);
            filterPanel.Controls.Add(FilterLabel("W-09-01-20 Verband"), 2, 0);
            federationFilter = new ComboBox() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 10, 10, 10), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            // The guard matters because RefreshFilters clears and refills the items, which fires
            // this event several times.
            federationFilter.SelectedIndexChanged += (a, b) => { if (!refreshingFilters) RefreshGrid(); };
            filterPanel.Controls.Add(federationFilter, 3, 0);
            filterPanel.Controls.Add(FilterLabel("W-09-01-30 Bundesland"), 4, 0);
            stateFilter = new ComboBox() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 10, 3, 10), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            stateFilter.SelectedIndexChanged += (a, b) => { if (!refreshingFilters) RefreshGrid(); };
            filterPanel.Controls.Add(stateFilter, 5, 0);
            panel.Controls.Add(filterPanel, 0, 1);

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            split.SplitterDistance = 930;
            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowHeadersVisible = false;
            grid.BorderStyle = BorderStyle.None; grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            grid.Columns.Add("Name", "Verein");
            grid.Columns.Add("Short", "Kurzname");
            grid.Columns.Add("Postal", "PLZ");
            grid.Columns.Add("City", "Ort");
            grid.Columns.Add("Federation", "Verband");
            grid.Columns.Add("Email", "E-Mail");
            grid.Columns.Add("Contact", "Ansprechpartner");
            grid.Columns.Add("Dispatch", "Versand");
            grid.Columns.Add("Logo", "Logo");
            // Skipped while RefreshGrid clears and refills rows; RefreshGrid calls UpdatePreview
            // itself once at the end.
            grid.SelectionChanged += (a, b) => { if (!refreshingGrid) UpdatePreview(); };
            // Double-click opens the editor for the selected row; EditSelected does nothing when
            // no row is selected.
            grid.CellDoubleClick += (a, b) => EditSelected();
            W2309FixedInsetPanel gridInset = new W2309FixedInsetPanel(new Padding(MainForm.W2309LogicalMillimetres(1D), MainForm.W2309LogicalMillimetres(4D), MainForm.W2309LogicalMillimetres(1D), MainForm.W2309LogicalMillimetres(1D)), true);
            gridInset.AddContent(grid);
            split.Panel1.Controls.Add(gridInset);

            TableLayoutPanel preview = new TableLayoutPanel();
            preview.Dock = DockStyle.Fill;
            preview.Padding = new Padding(10);
            preview.RowCount = 3;
            preview.ColumnCount = 1;
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
            preview.Controls.Add(new Label() { Text = "Vereinslogo", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10F, FontStyle.Bold) }, 0, 0);
            // Zoom scales the logo to fit while keeping its aspect ratio.
            logoPreview = new PictureBox() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            preview.Controls.Add(logoPreview, 0, 1);
            status = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopCenter, Padding = new Padding(4), AutoEllipsis = true };
            preview.Controls.Add(status, 0, 2);
            split.Panel2.Controls.Add(preview);
            panel.Controls.Add(split, 0, 2);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.FlowDirection = FlowDirection.LeftToRight;
            actions.WrapContents = true;
            actions.Padding = new Padding(2, 10, 2, 2);
            // These five buttons are kept in fields so ApplyReadOnly can disable them; the three
            // CSV and take-over buttons added below stay enabled, and ImportCsv checks readOnly
            // itself.
            addButton = Button("Verein neu", (a, b) => EditClub(null));
            editButton = Button("Bearbeiten", (a, b) => EditSelected());
            logoButton = Button("Logo importieren", (a, b) => ImportLogo());
            removeLogoButton = Button("Logo entfernen", (a, b) => RemoveLogo());
            deactivateButton = Button("Aktiv/Inaktiv", (a, b) => ToggleActive());
            actions.Controls.Add(addButton);
            actions.Controls.Add(editButton);
            actions.Controls.Add(logoButton);
            actions.Controls.Add(removeLogoButton);
            actions.Controls.Add(deactivateButton);
            actions.Controls.Add(Button("CSV-Vereinsdaten importieren", (a, b) => ImportCsv()));
            actions.Controls.Add(Button("CSV-Vorlage erstellen", (a, b) => ExportCsvTemplate()));
            actions.Controls.Add(Button("Ausgewählten Verein übernehmen", (a, b) => AddSelectedToClubList()));
            panel.Controls.Add(actions, 0, 3);
            W5209ResponsiveLayout.BindWrappedFlowHeight(actions, 72);
            TableLayoutPanel dialogActions = new TableLayoutPanel();
            dialogActions.Dock = DockStyle.Fill;
            dialogActions.ColumnCount = 2;
            dialogActions.RowCount = 1;
            dialogActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            dialogActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            // Closing only dismisses the window; every action already called the save callback
            // when it changed data.
            Button back = Button("← Zurück", (a, b) => Close());
            back.Dock = DockStyle.Fill; back.Margin = new Padding(3, 4, 3, 4); back.AutoSize = false; dialogActions.Controls.Add(back, 1, 0); panel.Controls.Add(dialogActions, 0, 4);
            Controls.Add(panel);
        }

        /// <summary>
        /// Shared label style for the filter bar, with vertical margins matching the combos so text
        /// and boxes line up.
        /// </summary>
        private Label FilterLabel(string text) { return new Label() { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 10, 3, 10), Padding = new Padding(0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) }; }
        /// <summary>
        /// Helper that shares its name with the Button type; a null handler leaves the button
        /// unwired, which EditClub relies on to attach its own save and cancel handlers.
        /// </summary>
        private Button Button(string text, EventHandler click) { Button b = new Button(); b.Text = text; b.AutoSize = true; b.Height = 34; b.Padding = new Padding(8, 2, 8, 2); if (click != null) b.Click += click; return b; }

        private void ApplyReadOnly()
        {
            // Only the five stored buttons are disabled; the status label shows the read-only
            // notice until the next preview update overwrites it.
            if (!readOnly) return; addButton.Enabled = editButton.Enabled = logoButton.Enabled = removeLogoButton.Enabled = deactivateButton.Enabled = false; status.Text = W500Localization.ProgramText("Nur-Lesen-Modus");
        }

        /// <summary>
        /// Returns the record stored in the Tag of the first selected row, or null when nothing is
        /// selected; MultiSelect is off, so at most one row is selected.
        /// </summary>
        private ClubDirectoryRecord Selected() { return grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as ClubDirectoryRecord; }

        /// <summary>
        /// Refills both filter combos from the distinct non-blank Federation and State values of
        /// the directory and keeps the current choice when that value still exists.
        /// </summary>
        private void RefreshFilters()
        {
            // Captured before the items are cleared; a null selection converts to an empty string,
            // which matches no item and so falls back to the placeholder.
            string selectedFederation = federationFilter == null ? "" : Convert.ToString(federationFilter.SelectedItem);
            string selectedState = stateFilter == null ? "" : Convert.ToString(stateFilter.SelectedItem);
            string placeholder = W500Localization.ProgramText("Hier auswählen");
            refreshingFilters = true;
            try
            {
                federationFilter.BeginUpdate();
                stateFilter.BeginUpdate();
                federationFilter.Items.Clear();
                // Index 0 is always the placeholder, and RefreshGrid treats SelectedIndex <= 0 as
                // no filter.
                federationFilter.Items.Add(placeholder);
                // Values differing only in case collapse to the first spelling met, and the list
                // is then sorted in the current culture ignoring case.
                foreach (string value in data.ClubDirectory.Where(x => x != null).Select(x => x.Federation).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)) federationFilter.Items.Add(value);
                stateFilter.Items.Clear();
                stateFilter.Items.Add(placeholder);
                foreach (string value in data.ClubDirectory.Where(x => x != null).Select(x => x.State).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)) stateFilter.Items.Add(value);
                object selectedF = federationFilter.Items.Cast<object>().FirstOrDefault(x => string.Equals(Convert.ToString(x, CultureInfo.InvariantCulture), selectedFederation, StringComparison.OrdinalIgnoreCase));
                object selectedS = stateFilter.Items.Cast<object>().FirstOrDefault(x => string.Equals(Convert.ToString(x, CultureInfo.InvariantCulture), selectedState, StringComparison.OrdinalIgnoreCase));
                // If the earlier value vanished, for example after the last club with that
                // federation was changed, the combo falls back to the placeholder and the grid
                // becomes unfiltered on that field.
                federationFilter.SelectedItem = selectedF ?? placeholder;
                stateFilter.SelectedItem = selectedS ?? placeholder;
            }
            finally
            {
                federationFilter.EndUpdate();
                stateFilter.EndUpdate();
                // Reset in finally so a failure while filling the combos does not leave filter
                // changes ignored for good.
                refreshingFilters = false;
            }
        }

        /// <summary>
        /// Builds or reuses the text a record is searched against, covering names, address,
        /// federation data, aliases and all contact fields; it goes through the same SearchKey as
        /// the typed filter so both sides are compared in one normalized form.
        /// </summary>
        private string SearchText(ClubDirectoryRecord club)
        {
            if (club == null)
                return "";
            // Records without an Id are cached under their Name; the Revision check below decides
            // whether the stored text is still current.
            string cacheKey = string.IsNullOrWhiteSpace(club.Id) ? (club.Name ?? "") : club.Id;
            Tuple<int, string> cached;
            if (searchKeyCache.TryGetValue(cacheKey, out cached) && cached.Item1 == club.Revision)
                return cached.Item2;
            string value = W31ClubDirectoryTools.SearchKey(string.Join(" ", new[] { club.Name, club.ShortName, club.PostalCode, club.City, club.State, club.Federation, club.StateFederation, club.District, club.OrganizationCode, club.AliasesText, club.Email, club.ContactName, club.ContactRole, club.ContactEmail, club.Phone, club.StreetAddress, club.AdditionalContactsText }));
            searchKeyCache[cacheKey] = Tuple.Create(club.Revision, value);
            return value;
        }
        /// <summary>
        /// Rebuilds every row from the directory, applying the search tokens and both combo
        /// filters, then restores the selection and refreshes the preview.
        /// </summary>
        private void RefreshGrid()
        {
            if (grid == null)
                return;
            // Remembered by Id rather than by row, because every row is recreated below.
            ClubDirectoryRecord previouslySelected = Selected();
            string selectedId = previouslySelected == null ? "" : (previouslySelected.Id ?? "");
            string filter = W31ClubDirectoryTools.SearchKey(search == null ? "" : search.Text);
            // SelectedIndex <= 0 covers both the placeholder and the no-selection value of -1.
            string federation = federationFilter == null || federationFilter.SelectedIndex <= 0 ? "" : Convert.ToString(federationFilter.SelectedItem);
            string state = stateFilter == null || stateFilter.SelectedIndex <= 0 ? "" : Convert.ToString(stateFilter.SelectedItem);
            IEnumerable<ClubDirectoryRecord> items = data.ClubDirectory.Where(x => x != null);
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The normalized filter is split at spaces and every token must occur as a
                // substring of the record's text; typing two words keeps a record only when both
                // appear somewhere in it, in any order.
                string[] tokens = filter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // These Where clauses are lazy and run during the ordered enumeration below, so
                // SearchText is evaluated once per record per refresh.
                items = items.Where(x =>
                {
                    string haystack = SearchText(x);
                    return tokens.All(token => haystack.Contains(token));
                });
            }
            if (!string.IsNullOrWhiteSpace(federation))
                items = items.Where(x => string.Equals(x.Federation, federation, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(state))
                items = items.Where(x => string.Equals(x.State, state, StringComparison.OrdinalIgnoreCase));
            DataGridViewRow rowToSelect = null;
            refreshingGrid = true;
            try
            {
                grid.Rows.Clear();
                // Sorted by Name and then City, ignoring case in the current culture.
                foreach (ClubDirectoryRecord club in items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.City, StringComparer.CurrentCultureIgnoreCase))
                {
                    string contact = string.Join(" / ", new[] { club.ContactName, club.ContactRole }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
                    // The e-mail column shows ContactEmail when set and otherwise the general
                    // Email, the same preference the preview uses; inactive clubs get a localized
                    // prefix on the name and gray text.
                    int rowIndex = grid.Rows.Add(new object[] { (club.Active ? "" : W500Localization.ProgramText("[inaktiv] ")) + club.Name, club.ShortName, club.PostalCode, club.City, club.Federation, string.IsNullOrWhiteSpace(club.ContactEmail) ? club.Email : club.ContactEmail, contact, club.PreferredDispatch, string.IsNullOrWhiteSpace(club.LogoDataBase64) ? "–" : W500Localization.ProgramText("vorhanden") });
                    // The Tag links the row to the live record, which is how Selected and every
                    // action find the club.
                    grid.Rows[rowIndex].Tag = club;
                    if (!club.Active)
                        grid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Gray;
                    // Only the first row whose Id equals the remembered one, ignoring case, is
                    // picked for reselection.
                    if (rowToSelect == null && !string.IsNullOrWhiteSpace(selectedId) && string.Equals(club.Id ?? "", selectedId, StringComparison.OrdinalIgnoreCase))
                        rowToSelect = grid.Rows[rowIndex];
                }
                // Selection is set explicitly: the previous record if it survived the filters,
                // otherwise the first row; with no rows nothing is selected.
                grid.ClearSelection();
                if (grid.Rows.Count > 0)
                {
                    if (rowToSelect == null)
                        rowToSelect = grid.Rows[0];
                    rowToSelect.Selected = true;
                    if (rowToSelect.Cells.Count > 0)
                        grid.CurrentCell = rowToSelect.Cells[0];
                }
            }
            finally
            {
                refreshingGrid = false;
            }
            // Called after the guard is lifted, so the preview reflects the final selection
            // exactly once.
            UpdatePreview();
        }
        /// <summary>
        /// Shows the selected club's logo and a three-line status (display name, effective e-mail,
        /// logo state) and skips the work when the same record with the same revision and logo data
        /// is already shown.
        /// </summary>
        private void UpdatePreview()
        {
            ClubDirectoryRecord club = Selected();
            if (club == null)
            {
                // With no selection the old image is detached and disposed and the key reset, so
                // selecting any record afterwards redraws it.
                Image oldEmpty = logoPreview.Image;
                logoPreview.Image = null;
                if (oldEmpty != null)
                    oldEmpty.Dispose();
                previewRecordId = "";
                previewRevision = -1;
                previewLogoData = "";
                status.Text = W500Localization.ProgramText("Kein Verein ausgewählt");
                return;
            }
            string recordId = club.Id ?? "";
            string logoData = club.LogoDataBase64 ?? "";
            // Three-part key of Id, Revision and the raw logo string; importing a logo raises
            // Revision and changes LogoDataBase64, so the key differs and the image is rebuilt.
            if (string.Equals(previewRecordId, recordId, StringComparison.OrdinalIgnoreCase) && previewRevision == club.Revision && string.Equals(previewLogoData, logoData, StringComparison.Ordinal))
                return;
            // The box is emptied before the old image is disposed, so it never paints a disposed
            // bitmap.
            Image old = logoPreview.Image;
            logoPreview.Image = null;
            if (old != null)
                old.Dispose();
            previewRecordId = recordId;
            previewRevision = club.Revision;
            previewLogoData = logoData;
            // The image built from the record's data is owned by this form and disposed on the
            // next change or when the form closes.
            logoPreview.Image = W31ClubDirectoryTools.ImageFromRecord(club);
            string contactText = string.IsNullOrWhiteSpace(club.ContactEmail) ? club.Email : club.ContactEmail;
            // Inactive clubs get an extra marker at the end of the status text.
            status.Text = club.DisplayName + "\r\n" + (string.IsNullOrWhiteSpace(contactText) ? W500Localization.ProgramText("Keine E-Mail hinterlegt") : contactText) + "\r\n" + (string.IsNullOrWhiteSpace(club.LogoDataBase64) ? W500Localization.ProgramText("Kein Logo hinterlegt") : W500Localization.ProgramText("Logo lokal gespeichert · ") + club.LogoFileName) + (club.Active ? "" : W500Localization.ProgramText(" · INAKTIV"));
        }

        /// <summary>
        /// Clubs whose name W3DataTools.IsFixedPersonalizedOrganization accepts cannot be edited,
        /// deactivated or have their logo changed here, and the CSV import skips them.
        /// </summary>
        private bool IsProtectedPersonalizedClub(ClubDirectoryRecord club) { return club != null && W3DataTools.IsFixedPersonalizedOrganization(club.Name); }

        private void EditSelected()
        {
            ClubDirectoryRecord club = Selected();
            if (club != null) EditClub(club);
        }

        /// <summary>
        /// Opens a modal editor for an existing record or, with null, a new one; Save writes the
        /// fields back in place or appends the new record, adds the name to data.Clubs, calls
        /// W31ClubDirectoryTools.SynchronizeOrganization and leads to a refresh of filters and
        /// grid.
        /// </summary>
        private void EditClub(ClubDirectoryRecord club)
        {
            // The protection check comes before the read-only check, so a protected club shows its
            // message even in read-only mode; null never counts as protected.
            if (IsProtectedPersonalizedClub(club)) { W500Localization.ShowMessage("Dieser Verein ist in dieser personalisierten Ausgabe fest hinterlegt und kann nicht geändert werden.", "Personalisierung gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (readOnly)
                return;
            bool isNew = club == null;
            // A new club is edited on a fresh record that is appended only when Save succeeds, so
            // Cancel leaves the directory untouched.
            ClubDirectoryRecord target = club ?? new ClubDirectoryRecord();
            Form form = new Form();
            try
            {
            form.Text = isNew ? "Verein anlegen" : "Verein bearbeiten";
            form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(1120, 760); form.MinimumSize = new Size(980, 720);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            Panel scrollHost = new Panel(); scrollHost.Dock = DockStyle.Fill; scrollHost.AutoScroll = true;
            TableLayoutPanel layout = new TableLayoutPanel();
            // Fixed grid of four columns (label, field, label, field) and fifteen rows: thirteen
            // 42-pixel field rows and two taller rows for the hint and the buttons; with
            // GrowStyle.FixedSize, placing a control outside these cells throws.
            layout.Dock = DockStyle.Top; layout.AutoSize = true; layout.Padding = new Padding(14); layout.ColumnCount = 4; layout.RowCount = 15;
            layout.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            for (int row = 0; row < 13; row++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            TextBox name = WideField(layout, 0, "Vereinsname", target.Name);
            TextBox shortName = Field(layout, 1, 0, "Kurzname", target.ShortName);
            // The club identifier is shown read-only; its value comes from
            // W3DataTools.AssignedOrganizationCode and is recomputed from the name and this text
            // on save.
            TextBox code = Field(layout, 1, 2, "Vereinskennung", W3DataTools.AssignedOrganizationCode(target.Name, target.OrganizationCode)); code.ReadOnly = true; code.BackColor = SystemColors.Control;
            TextBox street = WideField(layout, 2, "Straße und Hausnummer", target.StreetAddress);
            TextBox postal = Field(layout, 3, 0, "Postleitzahl", target.PostalCode); TextBox city = Field(layout, 3, 2, "Ort", target.City);
            TextBox state = Field(layout, 4, 0, "Bundesland", target.State); ComboBox federation = ComboField(layout, 4, 2, "Zugeordneter Verband", W3DataTools.AvailableFederations(data), target.Federation);
            TextBox stateFederation = Field(layout, 5, 0, "Landesverband", target.StateFederation); TextBox district = Field(layout, 5, 2, "Bezirk/Kreis/Gruppe", target.District);
            TextBox website = Field(layout, 6, 0, "Website", target.Website); TextBox email = Field(layout, 6, 2, "Allgemeine E-Mail", target.Email);
            TextBox contactName = Field(layout, 7, 0, "Ansprechpartner", target.ContactName); TextBox contactRole = Field(layout, 7, 2, "Funktion", target.ContactRole);
            TextBox contactEmail = Field(layout, 8, 0, "Kontakt-E-Mail", target.ContactEmail); TextBox phone = Field(layout, 8, 2, "Telefon", target.Phone);
            TextBox furtherContacts = WideField(layout, 9, "Weitere Kontakte", target.AdditionalContactsText);
            // The dispatch choices are fixed; a stored value not among them leaves the blank first
            // item selected.
            ComboBox dispatch = ComboField(layout, 10, 0, "Bevorzugte Ausgabe", new[] { "E-Mail-Programm", "SMTP", "PDF" }, target.PreferredDispatch);
            // LastContactCheck uses DateTime.MinValue as "not checked": the picker's checkbox then
            // starts unchecked showing today's date, and saving with it unchecked writes MinValue
            // back.
            DateTimePicker contactCheck = new DateTimePicker() { Dock = DockStyle.Fill, Margin = new Padding(3, 7, 3, 7), Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = target.LastContactCheck != DateTime.MinValue, Value = target.LastContactCheck == DateTime.MinValue ? DateTime.Today : target.LastContactCheck };
            layout.Controls.Add(new Label() { Text = "Kontakt geprüft am", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 2, 10); layout.Controls.Add(contactCheck, 3, 10);
            TextBox aliases = Field(layout, 11, 0, "Suchbegriffe/Aliase", target.AliasesText); TextBox source = Field(layout, 11, 2, "Datenquelle", target.DataSource);
            TextBox logoSource = WideField(layout, 12, "Logo-Herkunft", target.LogoSourceNote);
            Label hint = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Text = "Für Einladungen wird bevorzugt die Kontakt-E-Mail verwendet; fehlt sie, verwendet W die allgemeine E-Mail-Adresse. Weitere Kontakte können z. B. als Funktion | Name | E-Mail erfasst werden." };
            FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill; buttons.FlowDirection = FlowDirection.RightToLeft;
            // Cancel closes with DialogResult.Cancel, so the caller skips the refresh.
            Button save = Button("Speichern", null); Button cancel = Button("Abbrechen", null); cancel.Click += (a, b) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
            save.Click += (a, b) =>
            {
                // The club name is the only required field; focus returns to it and the dialog
                // stays open.
                if (string.IsNullOrWhiteSpace(name.Text)) { W500Localization.ShowMessage("Bitte einen Vereinsnamen eingeben.", "Pflichtfeld fehlt"); name.Focus(); return; }
                // Text is trimmed on the way back. Saving also marks the record active,
                // user-defined and local, stamps ModifiedAt and raises Revision via Math.Max(1, r)
                // + 1: a record at 0 or 1 becomes 2, one at 5 becomes 6.
                target.Name = name.Text.Trim(); target.ShortName = shortName.Text.Trim(); target.StreetAddress = street.Text.Trim(); target.PostalCode = postal.Text.Trim(); target.City = city.Text.Trim(); target.State = state.Text.Trim(); target.Federation = federation.SelectedItem == null ? "" : Convert.ToString(federation.SelectedItem, CultureInfo.InvariantCulture).Trim(); target.StateFederation = stateFederation.Text.Trim(); target.District = district.Text.Trim(); target.Website = website.Text.Trim(); target.Email = email.Text.Trim(); target.ContactName = contactName.Text.Trim(); target.ContactRole = contactRole.Text.Trim(); target.ContactEmail = contactEmail.Text.Trim(); target.Phone = phone.Text.Trim(); target.AdditionalContactsText = furtherContacts.Text.Trim(); target.PreferredDispatch = dispatch.SelectedItem == null ? "E-Mail-Programm" : Convert.ToString(dispatch.SelectedItem, CultureInfo.InvariantCulture); target.LastContactCheck = contactCheck.Checked ? contactCheck.Value.Date : DateTime.MinValue; target.OrganizationCode = W3DataTools.AssignedOrganizationCode(target.Name, code.Text); target.AliasesText = aliases.Text.Trim(); target.DataSource = source.Text.Trim(); target.LogoSourceNote = logoSource.Text.Trim(); target.Active = true; target.UserDefined = true; target.ModifiedAt = DateTime.Now; target.Revision = Math.Max(1, target.Revision) + 1; target.SourceSystem = "W"; target.RecordStatus = "aktiv"; target.DataStatus = "lokal";
                // An edited record is already in the list; only a new record is appended, and only
                // after validation passed.
                if (isNew) data.ClubDirectory.Add(target);
                // The name is added to data.Clubs only when no case-insensitive match is already
                // there.
                if (!data.Clubs.Any(x => string.Equals(x, target.Name, StringComparison.OrdinalIgnoreCase))) data.Clubs.Add(target.Name);
                W31ClubDirectoryTools.SynchronizeOrganization(data, target);
                DataChanged = true;
                // The save callback runs before the dialog closes, so the stored data already
                // holds the change when the grid refreshes.
                if (saveAction != null) saveAction(); form.DialogResult = DialogResult.OK; form.Close();
            };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel);
            layout.Controls.Add(hint, 0, 13); layout.SetColumnSpan(hint, 4); layout.Controls.Add(buttons, 0, 14); layout.SetColumnSpan(buttons, 4);
            scrollHost.Controls.Add(layout);
            form.Controls.Add(scrollHost);
            // Filters are refilled too, because a saved federation or state may add a new combo
            // value.
            if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK) { RefreshFilters(); RefreshGrid(); }
            }
            finally { if (form != null) form.Dispose(); }
        }

        /// <summary>
        /// Adds a label at labelColumn and a text box in the next column of the given row; a null
        /// value shows as empty text.
        /// </summary>
        private TextBox Field(TableLayoutPanel table, int row, int labelColumn, string label, string value)
        {
            Label l = new Label() { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            TextBox box = new TextBox() { Text = value ?? "", Dock = DockStyle.Fill, Margin = new Padding(3, 7, 3, 7) };
            table.Controls.Add(l, labelColumn, row); table.Controls.Add(box, labelColumn + 1, row);
            return box;
        }
        /// <summary>
        /// Like Field in column 0, with the text box spanning columns 1 to 3.
        /// </summary>
        private TextBox WideField(TableLayoutPanel table, int row, string label, string value) { TextBox box = Field(table, row, 0, label, value); table.SetColumnSpan(box, 3); return box; }
        /// <summary>
        /// Drop-down list with a blank first item followed by the distinct non-blank values; the
        /// stored value is selected ignoring case, otherwise the blank item.
        /// </summary>
        private ComboBox ComboField(TableLayoutPanel table, int row, int labelColumn, string label, IEnumerable<string> values, string value)
        {
            Label l = new Label() { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            ComboBox box = new ComboBox() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 7, 3, 7) };
            box.Items.Add("");
            foreach (string item in values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) box.Items.Add(item);
            object selected = box.Items.Cast<object>().FirstOrDefault(x => string.Equals(Convert.ToString(x, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(value) && selected != null) box.SelectedItem = selected; else box.SelectedIndex = 0;
            table.Controls.Add(l, labelColumn, row); table.Controls.Add(box, labelColumn + 1, row);
            return box;
        }

        /// <summary>
        /// Replaces the selected club's logo after the user confirms usage rights and picks an
        /// image; the file is size-checked, handed to W1810LogoTransparency, re-encoded as PNG and
        /// stored as base64 on the record.
        /// </summary>
        private void ImportLogo()
        {
            if (readOnly)
                return;
            ClubDirectoryRecord club = Selected();
            if (club == null)
                return;
            if (IsProtectedPersonalizedClub(club)) { W500Localization.ShowMessage("Das fest hinterlegte Vereinslogo dieser personalisierten Ausgabe kann nicht ersetzt werden.", "Logo gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The default button is the second one (No), so pressing Enter declines.
            DialogResult confirmation = W500Localization.ShowMessage("Es dürfen nur Logos verwendet werden, zu deren Nutzung der Anwender oder der betreffende Verein berechtigt ist. Das Logo wird ausschließlich lokal im W-Datenbestand gespeichert und nicht automatisch weitergegeben.\n\nBerechtigung bestätigen und Datei auswählen?",
                "Nutzungsberechtigung für Vereinslogo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirmation != DialogResult.Yes)
                return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = W500Localization.ProgramText("Bilddateien (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif");
                dialog.Title = W500Localization.ProgramText("Vereinslogo für ") + club.Name + W500Localization.ProgramText(" auswählen");
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    FileInfo source = new FileInfo(dialog.FileName);
                    // Files over 10 * 1024 * 1024 = 10,485,760 bytes are rejected before loading;
                    // the exception text appears in the error message below.
                    if (source.Length > 10 * 1024 * 1024) throw new InvalidDataException("Die Bilddatei ist größer als 10 MB.");
                    // The chosen file goes to W1810LogoTransparency.PreserveOriginal with the
                    // edition's data subfolder and a name built from the club name, before the
                    // image is decoded.
                    W1810LogoTransparency.PreserveOriginal(dialog.FileName, W1703EditionConfig.DataSubfolder, "Vereinslogo-" + club.Name);
                    // Image.FromFile keeps the file open until disposal; these using blocks
                    // release the source image, the prepared bitmap and the stream once the base64
                    // string is built.
                    using (Image image = Image.FromFile(dialog.FileName))
                    using (Bitmap normalized = NormalizeImage(image, 1200, 1200))
                    using (MemoryStream output = new MemoryStream())
                    {
                        normalized.Save(output, ImageFormat.Png);
                        // The record holds only the re-encoded PNG, not the bytes of the chosen
                        // file.
                        club.LogoDataBase64 = Convert.ToBase64String(output.ToArray());
                    }
                    // LogoFileName keeps the chosen file's name, while LogoMimeType is always
                    // image/png because of the re-encoding.
                    club.LogoFileName = Path.GetFileName(dialog.FileName);
                    club.LogoMimeType = "image/png"; club.LogoUsageConfirmed = true;
                    // An existing source note is kept; only an empty one gets the default text.
                    club.LogoSourceNote = string.IsNullOrWhiteSpace(club.LogoSourceNote) ? "Vom Anwender lokal importiert" : club.LogoSourceNote;
                    club.ModifiedAt = DateTime.Now; club.Revision = Math.Max(1, club.Revision) + 1;
                    DataChanged = true;
                    if (saveAction != null) saveAction();
                    RefreshGrid();
                }
                catch (Exception exception)
                {
                    // Any exception from reading, preparing or saving is shown with its message
                    // instead of propagating.
                    W500Localization.ShowMessage("Das Logo konnte nicht importiert werden.\n\n" + exception.Message, "Logoimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Delegates to W1810LogoTransparency.PrepareLogo with the given bounds; ImportLogo passes
        /// 1200 by 1200.
        /// </summary>
        private Bitmap NormalizeImage(Image source, int maxWidth, int maxHeight)
        {
            return W1810LogoTransparency.PrepareLogo(source, maxWidth, maxHeight);
        }

        /// <summary>
        /// Clears the logo after W343DeletionSafety.Confirm agrees; does nothing when no club is
        /// selected or it has no logo.
        /// </summary>
        private void RemoveLogo()
        {
            if (readOnly)
                return;
            ClubDirectoryRecord club = Selected();
            if (club == null || string.IsNullOrWhiteSpace(club.LogoDataBase64))
                return;
            if (IsProtectedPersonalizedClub(club)) { W500Localization.ShowMessage("Das fest hinterlegte Vereinslogo dieser personalisierten Ausgabe kann nicht entfernt werden.", "Logo gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!W343DeletionSafety.Confirm(this, "Vereinslogo endgültig entfernen", "Verein: " + club.Name, "Abhängige lokale Logodateien: 1"))
                return;
            club.LogoDataBase64 = "";
            // All four logo fields are cleared together and Revision raised, so both the grid's
            // logo column and the preview change on refresh.
            club.LogoFileName = ""; club.LogoMimeType = ""; club.LogoUsageConfirmed = false; club.ModifiedAt = DateTime.Now; club.Revision = Math.Max(1, club.Revision) + 1;
            DataChanged = true;
            if (saveAction != null) saveAction();
            RefreshGrid();
        }

        /// <summary>
        /// Flips Active and keeps RecordStatus in step, then raises Revision, saves and refreshes;
        /// inactive clubs stay listed, grayed and prefixed.
        /// </summary>
        private void ToggleActive()
        {
            if (readOnly) return;
            ClubDirectoryRecord club = Selected(); if (club == null) return;
            if (IsProtectedPersonalizedClub(club)) { W500Localization.ShowMessage("Dieser Verein ist in dieser personalisierten Ausgabe fest hinterlegt und kann nicht deaktiviert werden.", "Verein gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            club.Active = !club.Active; club.RecordStatus = club.Active ? "aktiv" : "inaktiv"; club.ModifiedAt = DateTime.Now; club.Revision = Math.Max(1, club.Revision) + 1; DataChanged = true; if (saveAction != null) saveAction(); RefreshGrid();
        }

        /// <summary>
        /// Puts the selected club's name into data.Clubs unless a case-insensitive match is already
        /// there.
        /// </summary>
        private void AddSelectedToClubList()
        {
            ClubDirectoryRecord club = Selected();
            if (club == null) return;
            bool added = !data.Clubs.Any(x => string.Equals(x, club.Name, StringComparison.OrdinalIgnoreCase));
            if (added) data.Clubs.Add(club.Name);
            // In read-only mode the name is still added to the in-memory list, but DataChanged
            // stays false and nothing is saved; the confirmation appears whether or not the name
            // was new.
            if (added && !readOnly) { DataChanged = true; if (saveAction != null) saveAction(); }
            W500Localization.ShowMessage("„" + club.Name + "“ steht jetzt in den Vereinsauswahllisten zur Verfügung.", "Verein übernommen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes a header line with every column name ImportCsv reads, followed by one example
        /// row.
        /// </summary>
        private void ExportCsvTemplate()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv"); dialog.FileName = "W-Club-Directory-Template.csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                StringBuilder sb = new StringBuilder();
                // These header names are the keys ImportCsv looks up, ignoring case, so renaming
                // one here needs the same change there.
                sb.AppendLine("Vereinsname;Kurzname;Strasse;PLZ;Ort;Bundesland;Verband;Landesverband;Bezirk_Kreis_Landesgruppe;Website;E-Mail;Ansprechpartner;Funktion;Kontakt-E-Mail;Telefon;Weitere_Kontakte;Bevorzugte_Ausgabe;Kontakt_geprueft_am;Vereinskennung;Aliase;Datenquelle");
                sb.AppendLine("Beispiel-Schützenverein;BSV;Musterweg 1;12345;Beispielstadt;Hessen;DSB;Hessischer Schützenverband;;https://beispiel.de;info@beispiel.de;Erika Beispiel;Schriftführerin;erika@beispiel.de;01234 56789;Sportleiter | Max Beispiel | sport@beispiel.de;E-Mail-Programm;12.08.2026;;BSV Beispiel;Vom Verein bereitgestellt");
                try
                {
                    // UTF8Encoding(true) writes a byte order mark; File.ReadAllLines detects and
                    // drops it on import, so the first header stays exactly "Vereinsname".
                    File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Only file-system and access errors are caught; the success message appears
                    // only after a completed write.
                    W500Localization.ShowMessage("Die CSV-Vorlage konnte nicht gespeichert werden.\n\n" + exception.Message, "CSV-Vorlage", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                W500Localization.ShowMessage("CSV-Vorlage wurde erstellt.");
            }
        }

        /// <summary>
        /// Imports club rows from a semicolon-separated CSV whose first line names the columns;
        /// each row updates a matching record or creates one, and the run is logged in
        /// data.ImportLogs with its counts.
        /// </summary>
        private void ImportCsv()
        {
            if (readOnly) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv"); dialog.Title = W500Localization.ProgramText("Offline-Vereinsdaten importieren");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string[] lines = File.ReadAllLines(dialog.FileName, Encoding.UTF8);
                    // A file with only a header, or empty, is rejected; the catch below turns this
                    // into the failure message.
                    if (lines.Length < 2) throw new InvalidDataException("Die CSV-Datei enthält keine Datensätze.");
                    // Maps each trimmed header name to its column index, ignoring case; a
                    // duplicate header name makes ToDictionary throw, which aborts the import
                    // before any row is applied.
                    Dictionary<string, int> map = ParseCsvLine(lines[0]).Select((x, i) => new { Key = (x ?? "").Trim(), Index = i }).ToDictionary(x => x.Key, x => x.Index, StringComparer.OrdinalIgnoreCase);
                    if (!map.ContainsKey("Vereinsname")) throw new InvalidDataException("Die Spalte „Vereinsname“ fehlt.");
                    int added = 0, updated = 0, skipped = 0;
                    for (int r = 1; r < lines.Length; r++)
                    {
                        // Blank lines are ignored and do not count as skipped.
                        if (string.IsNullOrWhiteSpace(lines[r])) continue;
                        List<string> values = ParseCsvLine(lines[r]);
                        string name = CsvValue(values, map, "Vereinsname").Trim();
                        if (string.IsNullOrWhiteSpace(name)) { skipped++; continue; }
                        // Protected organizations are counted as skipped rather than updated.
                        if (W3DataTools.IsFixedPersonalizedOrganization(name)) { skipped++; continue; }
                        string postal = CsvValue(values, map, "PLZ").Trim();
                        string city = CsvValue(values, map, "Ort").Trim();
                        string code = CsvValue(values, map, "Vereinskennung").Trim();
                        // A record matches when the row gives a Vereinskennung equal to its
                        // OrganizationCode, or when name, PLZ and Ort all equal its own; both
                        // tests ignore case and the first hit wins.
                        ClubDirectoryRecord match = data.ClubDirectory.FirstOrDefault(x => x != null && ((!string.IsNullOrWhiteSpace(code) && string.Equals(x.OrganizationCode, code, StringComparison.OrdinalIgnoreCase)) || (string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(x.PostalCode ?? "", postal, StringComparison.OrdinalIgnoreCase) && string.Equals(x.City ?? "", city, StringComparison.OrdinalIgnoreCase))));
                        bool isNew = match == null;
                        // New records are appended at once, so a later row of the same file can
                        // match and update them.
                        if (isNew) { match = new ClubDirectoryRecord(); data.ClubDirectory.Add(match); added++; } else updated++;
                        // Each mapped field is overwritten, with empty text when a column is
                        // absent or a row is short, so a partial CSV clears those fields on
                        // existing records; LastContactCheck changes only when the date parses.
                        // Existing records gain one revision; new ones get Math.Max(1, r), so a
                        // record at 0 gets 1.
                        match.Name = name; match.ShortName = CsvValue(values, map, "Kurzname").Trim(); match.StreetAddress = CsvValue(values, map, "Strasse").Trim(); match.PostalCode = postal; match.City = city; match.State = CsvValue(values, map, "Bundesland").Trim(); match.Federation = CsvValue(values, map, "Verband").Trim(); match.StateFederation = CsvValue(values, map, "Landesverband").Trim(); match.District = CsvValue(values, map, "Bezirk_Kreis_Landesgruppe").Trim(); match.Website = CsvValue(values, map, "Website").Trim(); match.Email = CsvValue(values, map, "E-Mail").Trim(); match.ContactName = CsvValue(values, map, "Ansprechpartner").Trim(); match.ContactRole = CsvValue(values, map, "Funktion").Trim(); match.ContactEmail = CsvValue(values, map, "Kontakt-E-Mail").Trim(); match.Phone = CsvValue(values, map, "Telefon").Trim(); match.AdditionalContactsText = CsvValue(values, map, "Weitere_Kontakte").Trim(); match.PreferredDispatch = CsvValue(values, map, "Bevorzugte_Ausgabe").Trim(); if (string.IsNullOrWhiteSpace(match.PreferredDispatch)) match.PreferredDispatch = "E-Mail-Programm"; DateTime importedDate; if (TryParseImportedDate(CsvValue(values, map, "Kontakt_geprueft_am"), out importedDate)) match.LastContactCheck = importedDate.Date; match.OrganizationCode = W3DataTools.AssignedOrganizationCode(name, code); match.AliasesText = CsvValue(values, map, "Aliase").Trim(); match.DataSource = CsvValue(values, map, "Datenquelle").Trim(); match.DataStatus = "CSV-Import"; match.UserDefined = true; match.Active = true; match.RecordStatus = "aktiv"; match.ModifiedAt = DateTime.Now; match.Revision = Math.Max(1, match.Revision) + (!isNew ? 1 : 0);
                        if (!data.Clubs.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) data.Clubs.Add(name);
                        // Each row is synchronized right after it is applied, not in a batch at
                        // the end.
                        W31ClubDirectoryTools.SynchronizeOrganization(data, match);
                    }
                    // One log entry per import, with new, updated and skipped counts and a note
                    // that logos are not part of CSV data.
                    data.ImportLogs.Add(new ImportLogRecord() { SourceSystem = "CSV", SourceFile = dialog.FileName, ImportType = "Offline-Vereinsverzeichnis", NewRecords = added, UpdatedRecords = updated, SkippedRecords = skipped, Details = "Vereinsdaten ohne Logos" });
                    // Saving happens once after all rows; an exception in any row jumps to the
                    // catch and skips both the log and the save, while rows applied before it stay
                    // in memory.
                    DataChanged = true; if (saveAction != null) saveAction();
                    RefreshFilters();
                    RefreshGrid(); W500Localization.ShowMessage("Vereinsimport abgeschlossen.\n\nNeu: " + added + "\nAktualisiert: " + updated + "\nÜbersprungen: " + skipped, "Vereinsdaten importiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception) { W500Localization.ShowMessage("Die Vereinsdaten konnten nicht importiert werden.\n\n" + exception.Message, "CSV-Import fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Splits one line at semicolons outside double quotes; a doubled quote inside a quoted
        /// part becomes one literal quote and other quotes are dropped. Example: a;"b;c";"d""e"
        /// gives a, b;c and d"e. An empty line gives one empty value, and a trailing semicolon adds
        /// a final empty value.
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            List<string> values = new List<string>(); StringBuilder sb = new StringBuilder(); bool quoted = false;
            for (int i = 0; i < (line ?? "").Length; i++) { char c = line[i]; if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else quoted = !quoted; } else if (c == ';' && !quoted) { values.Add(sb.ToString()); sb.Clear(); } else sb.Append(c); }
            values.Add(sb.ToString()); return values;
        }
        /// <summary>
        /// Returns an empty string when the column is missing from the header or the row has fewer
        /// values than that index.
        /// </summary>
        private string CsvValue(List<string> values, Dictionary<string, int> map, string name) { int index; return map.TryGetValue(name, out index) && index >= 0 && index < values.Count ? values[index] : ""; }
        /// <summary>
        /// Accepts dotted day-first dates, ISO dates and slash dates with day first, optionally
        /// with a time; matching is exact against these formats in the invariant culture, and any
        /// other text returns false, leaving the record's date unchanged.
        /// </summary>
        private static bool TryParseImportedDate(string text, out DateTime date)
        {
            string[] formats = new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" };
            return DateTime.TryParseExact((text ?? "").Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }
    }
}
