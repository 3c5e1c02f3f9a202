/*
 * Runs the main window's administration actions: the settings dialog, license and network locking
 * of inputs, and the launchers for child dialogs and K2 demo data. ShowStandSettings fills a modal
 * dialog from data.Settings and writes back only when Speichern is clicked; it then saves and
 * refreshes the main-form views that read those settings. ApplyLicenseStateToUi first calls
 * UpdateW1101InputPause and ApplyNetworkRoleToUi, then sets the banner, buttons and fixed host or
 * director fields. Child dialogs get callbacks into SaveData. CreateK2DemoData edits a clone of
 * the loaded authoritative data inside exclusive maintenance, then replaces the in-memory data and
 * reselects the current competition by Id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens the settings dialog, or only the expiry notice in read-only mode. Controls are
        /// filled with values from data.Settings, and nothing is written back unless Speichern
        /// passes validation, so Abbrechen or closing the window leaves the settings as they were.
        /// </summary>
        private void ShowStandSettings()
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            using (Form f = new Form())
            {
                f.Text = W500Localization.ProgramText("W-09-02-00 Darstellung und Einstellungen"); f.StartPosition = FormStartPosition.CenterParent; f.Size = new Size(940, 690); f.MinimumSize = new Size(820, 600); f.MinimizeBox = false; f.MaximizeBox = true;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10) };
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                TabPage standTab = new TabPage("W-09-02-10 Schießstände / Entfernungen");
                TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(10) };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 48)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 48)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
                // Each list offers a fixed set of choices and checks those whose exact text is in
                // the stored list. For example, a stored "25 m" checks the 25 m entry. A stored
                // value that is not among the choices is not shown, and Save drops it because the
                // list is rebuilt only from checked items.
                var homeHand = MakeDistanceList("W-09-02-11 Vereinsheim – Kurzwaffe", new[] { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m" }, data.Settings.HomeHandgunDistances);
                var homeLong = MakeDistanceList("W-09-02-12 Vereinsheim – Langwaffe", new[] { "50 m", "100 m" }, data.Settings.HomeLonggunDistances);
                var awayHand = MakeDistanceList("W-09-02-13 Auswärts – Kurzwaffe", new[] { "5 m", "10 m", "15 m", "20 m", "25 m", "50 m", "100 m" }, data.Settings.AwayHandgunDistances);
                var awayLong = MakeDistanceList("W-09-02-14 Auswärts – Langwaffe", new[] { "50 m", "100 m", "300 m", "500 m", "600 m", "1000 m", "1200 m" }, data.Settings.AwayLonggunDistances);
                grid.Controls.Add(homeHand.Item1, 0, 0); grid.Controls.Add(homeLong.Item1, 1, 0); grid.Controls.Add(awayHand.Item1, 0, 1); grid.Controls.Add(awayLong.Item1, 1, 1);
                CheckBox chk50 = new CheckBox { Text = "W-09-02-15 Vereinsheim – Kurzwaffe: 50 m auf dem Langwaffenstand zusätzlich anzeigen", AutoSize = true, Checked = data.Settings.ShowHomeHandgun50RifleRange, Margin = new Padding(10, 8, 20, 0) };
                grid.Controls.Add(chk50, 0, 2); grid.SetColumnSpan(chk50, 2); standTab.Controls.Add(grid);

                TabPage optionsTab = new TabPage("W-09-02-20 Zusatzfunktionen / Vereine");
                TableLayoutPanel optionsGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 8, Padding = new Padding(18) };
                optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320)); optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int r = 0; r < 8; r++) optionsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, r == 0 ? 64 : 48));
                Label lblOptInfo = new Label { Dock = DockStyle.Fill, Text = "Optionale Funktionen werden hier zentral ein- oder ausgeschaltet. Deaktivierte Funktionen verschwinden aus der Hauptmaske.", AutoSize = false, ForeColor = Color.FromArgb(51, 65, 85) };
                optionsGrid.Controls.Add(lblOptInfo, 0, 0); optionsGrid.SetColumnSpan(lblOptInfo, 2);
                CheckBox chkMulti = new CheckBox { Text = "Vergleichsschießen mit mehreren Gastvereinen", AutoSize = true, Checked = data.Settings.EnableMultipleClubs, Margin = new Padding(3, 10, 3, 3) };
                optionsGrid.Controls.Add(chkMulti, 0, 1); optionsGrid.SetColumnSpan(chkMulti, 2);
                optionsGrid.Controls.Add(new Label { Text = "Anzahl zusätzlicher Gastvereine", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0) }, 0, 2);
                // The stored count is clamped to 1..8 before it is assigned, because NumericUpDown
                // throws when Value is outside Minimum and Maximum. A stored 0 shows as 1 and a
                // stored 12 shows as 8.
                NumericUpDown numGuests = new NumericUpDown { Minimum = 1, Maximum = 8, Value = Math.Max(1, Math.Min(8, data.Settings.AdditionalGuestClubCount)), Width = 100, Anchor = AnchorStyles.Left, TextAlign = HorizontalAlignment.Right };
                optionsGrid.Controls.Add(numGuests, 1, 2);
                optionsGrid.Controls.Add(new Label { Text = HostClubEditable ? "Standard-Gastgeber" : "Fest hinterlegter Gastgeber", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0) }, 0, 3);
                // When the host is not editable, the box shows FixedHostClub and is disabled, so
                // Save ignores its text.
                TextBox txtDefaultHost = NewText(); txtDefaultHost.Text = HostClubEditable ? data.Settings.DefaultHostClub : FixedHostClub; txtDefaultHost.Enabled = HostClubEditable; optionsGrid.Controls.Add(txtDefaultHost, 1, 3);
                Label lblHost = new Label { Dock = DockStyle.Fill, Text = HostClubEditable ? "Der Gastgeber wird bei neuen Wettkämpfen vorbelegt und bleibt in der Hauptmaske editierbar." : "Diese Version ist fest auf " + FixedHostClub + " personalisiert. Der Gastgeber ist nicht änderbar.", ForeColor = Color.FromArgb(51, 65, 85) };
                optionsGrid.Controls.Add(lblHost, 0, 4); optionsGrid.SetColumnSpan(lblHost, 2);
                Label lblMode = new Label { Dock = DockStyle.Fill, Text = "Bei deaktivierter Mehrvereinsfunktion steht in der Hauptmaske nur ein einzelnes Feld 'Gastverein' zur Verfügung.", ForeColor = Color.FromArgb(51, 65, 85) };
                optionsGrid.Controls.Add(lblMode, 0, 5); optionsGrid.SetColumnSpan(lblMode, 2);
                CheckBox chkDualStand = new CheckBox { Text = "Zweifachansicht für zwei parallele Erfassungsstände aktivieren", AutoSize = true, Checked = data.Settings.EnableDualStandView, Margin = new Padding(3, 10, 3, 3) };
                optionsGrid.Controls.Add(chkDualStand, 0, 6); optionsGrid.SetColumnSpan(chkDualStand, 2);
                // The box is checked unless PrintMode equals "Direct", ignoring case, so a null or
                // unknown mode counts as dialog mode. Save writes back only "Dialog" or "Direct".
                CheckBox chkPrinterDialog = new CheckBox { Text = W500Localization.ProgramText("Vor jedem Druck die Windows-Druckerauswahl anzeigen (empfohlen; enthält auch PDF-Drucker)"), AutoSize = true, Checked = !string.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase), Margin = new Padding(3, 10, 3, 3) };
                optionsGrid.Controls.Add(chkPrinterDialog, 0, 7); optionsGrid.SetColumnSpan(chkPrinterDialog, 2);
                // The handler covers later changes, and the direct assignment sets the starting
                // state, because CheckedChanged does not fire for the initial Checked value.
                chkMulti.CheckedChanged += delegate { numGuests.Enabled = chkMulti.Checked; }; numGuests.Enabled = chkMulti.Checked;
                optionsTab.Controls.Add(optionsGrid);

                TabPage creatorTab = new TabPage("W-09-02-30 Urkundendruck");
                TableLayoutPanel creatorGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(22) };
                creatorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290)); creatorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                creatorGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); creatorGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); creatorGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); creatorGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                Label lblCreatorHint = new Label { Dock = DockStyle.Fill, Text = "Darstellung der Platzierung auf Urkunden und Siegerurkunden. Die Eingabe im Creator bleibt eine einfache Zahl, z. B. 1, 2 oder 3.", ForeColor = Color.FromArgb(51, 65, 85), AutoSize = false };
                creatorGrid.Controls.Add(lblCreatorHint, 0, 0); creatorGrid.SetColumnSpan(lblCreatorHint, 2);
                creatorGrid.Controls.Add(new Label { Text = "Platzierungsdarstellung", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0) }, 0, 1);
                ComboBox cmbPlacementStyle = NewCombo();
                cmbPlacementStyle.Items.AddRange(new object[] { "Platz: 1", "1. Platz", "Erster Platz" });
                // Assigning Text selects a matching item. If the stored style selects none,
                // SelectedIndex stays -1 and the first style is forced, so the dialog never starts
                // with an empty placement style.
                cmbPlacementStyle.Text = data.Settings.CertificatePlacementStyle;
                if (cmbPlacementStyle.SelectedIndex < 0) cmbPlacementStyle.SelectedIndex = 0;
                creatorGrid.Controls.Add(cmbPlacementStyle, 1, 1);
                Label lblCreatorExample = new Label { Dock = DockStyle.Fill, Text = "Beispiele: Platz: 1  ·  1. Platz  ·  Erster Platz. Bei ausgeschriebener Schreibweise werden die Plätze 1 bis 20 automatisch als Wörter ausgegeben; höhere Plätze erscheinen als Zahl.", ForeColor = Color.FromArgb(30, 64, 175), AutoSize = false };
                creatorGrid.Controls.Add(lblCreatorExample, 0, 2); creatorGrid.SetColumnSpan(lblCreatorExample, 2);
                creatorTab.Controls.Add(creatorGrid);

                tabs.TabPages.Add(standTab);
                tabs.TabPages.Add(optionsTab);
                // Without the certificate creator the tab is not shown, but its combo still exists
                // and Save still writes its text into CertificatePlacementStyle.
                if (CertificateCreatorEnabled) tabs.TabPages.Add(creatorTab);
                root.Controls.Add(tabs, 0, 0);
                FlowLayoutPanel bb = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Speichern", null, true), cancel = MakeButton("Abbrechen", null, false);
                cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; f.Close(); };
                ok.Click += delegate {
                    // A blank editable host stops the save with a message and focuses the box, and
                    // the dialog stays open. A fixed host always passes because FixedHostClub is
                    // used instead of the text.
                    string defaultHost = HostClubEditable ? txtDefaultHost.Text.Trim() : FixedHostClub;
                    if (string.IsNullOrWhiteSpace(defaultHost)) { W500Localization.ShowMessage("Bitte einen Standard-Gastgeber eintragen.", "Gastgeber fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information); txtDefaultHost.Focus(); return; }
                    data.Settings.HomeHandgunDistances = CheckedValues(homeHand.Item2); data.Settings.HomeLonggunDistances = CheckedValues(homeLong.Item2); data.Settings.AwayHandgunDistances = CheckedValues(awayHand.Item2); data.Settings.AwayLonggunDistances = CheckedValues(awayLong.Item2); data.Settings.ShowHomeHandgun50RifleRange = chk50.Checked;
                    // SchemaVersion is set to 9 and Normalize runs after all fields are copied, so
                    // Normalize sees the complete new settings and may adjust them.
                    data.Settings.EnableMultipleClubs = chkMulti.Checked; data.Settings.EnableDualStandView = chkDualStand.Checked; data.Settings.PrintMode = chkPrinterDialog.Checked ? "Dialog" : "Direct"; data.Settings.AdditionalGuestClubCount = (int)numGuests.Value; data.Settings.DefaultHostClub = defaultHost; data.Settings.CertificatePlacementStyle = cmbPlacementStyle.Text; data.Settings.SchemaVersion = 9; data.Settings.Normalize();
                    // FixedHostClub is applied again after Normalize so that nothing Normalize
                    // does can replace the fixed host.
                    if (!HostClubEditable) data.Settings.DefaultHostClub = FixedHostClub;
                    if (current != null)
                    {
                        if (!HostClubEditable) current.HostClub = FixedHostClub;
                        // Resizes the open competition's guest list to the normalized count. Two
                        // entries with a count of 4 get two empty strings added. Five entries with
                        // a count of 3 keep the first three. Nothing changes when multiple clubs
                        // are off.
                        if (data.Settings.EnableMultipleClubs)
                        {
                            if (current.GuestClubs == null) current.GuestClubs = new List<string>();
                            while (current.GuestClubs.Count < data.Settings.AdditionalGuestClubCount) current.GuestClubs.Add("");
                            if (current.GuestClubs.Count > data.Settings.AdditionalGuestClubCount) current.GuestClubs = current.GuestClubs.Take(data.Settings.AdditionalGuestClubCount).ToList();
                        }
                    }
                    // Data is saved before the refreshes, and these refreshes are given no
                    // settings values as arguments.
                    SaveData(); RefreshDistanceChoices(); CheckStandAvailability(); UpdateGuestClubModeUi(); RefreshClubCombos(); f.DialogResult = DialogResult.OK; f.Close();
                };
                bb.Controls.Add(ok); bb.Controls.Add(cancel); root.Controls.Add(bb, 0, 1); f.Controls.Add(root);
                // Control numbering is attached before the themed modal display;
                // ShowDialogPrepared receives the dialog and this window.
                W5210ControlNumbering.Attach(f); W400ThemeManager.ShowDialogPrepared(f, this);
            }
        }

        /// <summary>
        /// Returns the group box for layout and the checked list for reading back on Save. The
        /// selected list must not be null, and Contains does an exact, case-sensitive string match.
        /// </summary>
        private Tuple<GroupBox, CheckedListBox> MakeDistanceList(string title, string[] available, List<string> selected)
        {
            GroupBox g = MakeGroup(title); CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            foreach (string d in available) list.Items.Add(d, selected.Contains(d)); g.Controls.Add(list); return Tuple.Create(g, list);
        }

        /// <summary>
        /// Returns the checked items in list order, converted to strings.
        /// </summary>
        private List<string> CheckedValues(CheckedListBox list) { return list.CheckedItems.Cast<object>().Select(x => Convert.ToString(x)).ToList(); }

        /// <summary>
        /// Updates the input pause and network role first, then the license banner. A writable full
        /// or unlimited license returns early, so the host, director, correction and championship
        /// updates further down run only for trial or read-only states.
        /// </summary>
        private void ApplyLicenseStateToUi()
        {
            UpdateW1101InputPause();
            ApplyNetworkRoleToUi();

            if (!readOnlyMode && (!HasTimeLimit || W6320Activation.IsFullVersion))
            {
                lblDemoBanner.Visible = false;
                UpdateStatus("Vollversion - dauerhaft freigeschaltet");
                return;
            }

            lblDemoBanner.Visible = true;
            if (readOnlyMode)
            {
                // Banner text priority: a deactivated license comes first, then the client-role
                // edition's multi-user status, and otherwise the expired-trial notice.
                lblDemoBanner.Text = W1101LicenseMove.IsDeactivated
                    ? W1101LicenseWords.Inactive
                    : (W1703EditionConfig.RequiresClientRole ? W500Localization.ProgramText(W6100MultiUser.StatusMessage) : W500Localization.ProgramText("TESTZEIT ABGELAUFEN – Nur-Lesen. Vorhandene Daten bleiben erhalten. Upgrade auf die Vollversion möglich."));
                lblDemoBanner.BackColor = Color.FromArgb(127, 29, 29);
                lblDemoBanner.ForeColor = Color.White;
                // Read-only mode disables all edit controls and the main action buttons, but
                // re-enables the history combo so stored competitions can still be selected. The
                // delete checkbox and button are null-checked because they may not exist.
                foreach (Control c in editControls) c.Enabled = false;
                btnNew.Enabled = false; btnSave.Enabled = false; btnRestore.Enabled = false; btnParameters.Enabled = false;
                cmbHistory.Enabled = true;
                if (chkDeleteCompetition != null) chkDeleteCompetition.Enabled = false;
                if (btnDeleteCompetition != null) btnDeleteCompetition.Visible = false;
                UpdateStatus(lblDemoBanner.Text);
            }
            else
            {
                // Trial banner built from DemoDays, LicenseClub and the remaining days, for
                // example 30-day version with 12 days left.
                lblDemoBanner.Text = W500Localization.ProgramText(DemoDays + "-Tage-Laufzeitversion für ") + LicenseClub + W500Localization.ProgramText(" · noch ") + licenseState.DaysRemaining + W500Localization.ProgramText(" Tag(e) · danach Nur-Lesen");
                UpdateStatus("Bearbeitungszeit aktiv · " + licenseState.DaysRemaining + " Tag(e) verbleibend");
            }
            if (cmbHostClub != null)
            {
                // The host combo is editable only when the host is editable and the program is not
                // read-only. A fixed host is written into the combo each time this runs.
                cmbHostClub.Enabled = HostClubEditable && !readOnlyMode;
                if (!HostClubEditable) cmbHostClub.Text = FixedHostClub;
            }
            if (txtDirector != null)
            {
                txtDirector.Enabled = DirectorEditable && !readOnlyMode;
                if (!DirectorEditable) txtDirector.Text = FixedDirector;
            }
            UpdateTotalCorrectionUi();
            UpdateChampionshipVisibility();
        }

        /// <summary>
        /// In client mode or read-only mode, the listed competition and participant fields and
        /// buttons are disabled. Otherwise they are enabled, because the state is recomputed on
        /// each call. Null entries are skipped. The tooltip is set only in client mode and is not
        /// cleared when client mode ends.
        /// </summary>
        private void ApplyNetworkRoleToUi()
        {
            bool clientMode = W6100MultiUser.ClientModeSelected;
            foreach (Control c in new Control[] { cmbVenueMode, txtCompetitionName, dtCompetition, cmbHostClub, cmbGuestClub, txtGuestClubSummary, btnEditGuestClubs, txtLocation, txtDirector, cmbFederation, cmbType, cmbChampionship, cmbWeaponType, cmbDiscipline, cmbDistance, numSeriesCount, numShotsPerSeries, numMaxPerShot, txtProfileSummary, txtStartNumber, txtFirstName, txtLastName, cmbParticipantClub })
            {
                if (c != null) c.Enabled = !clientMode && !readOnlyMode;
            }
            if (btnNew != null) btnNew.Enabled = !clientMode && !readOnlyMode;
            if (btnSave != null) btnSave.Enabled = !clientMode && !readOnlyMode;
            if (btnRestore != null) btnRestore.Enabled = !clientMode && !readOnlyMode;
            if (btnParameters != null) btnParameters.Enabled = !clientMode && !readOnlyMode;
            if (btnAddParticipant != null) btnAddParticipant.Enabled = !clientMode && !readOnlyMode;
            if (btnDeleteParticipant != null) btnDeleteParticipant.Enabled = !clientMode && !readOnlyMode;
            if (btnParticipantDetails != null) btnParticipantDetails.Enabled = !clientMode && !readOnlyMode;
            if (clientMode && lblStatus != null)
                W500Localization.SetToolTip(fieldToolTip, lblStatus, "Ergebnis-Arbeitsplatz: Nur Serien, Korrektur, Stechwert, Priorität und Ergebnisnotiz sind änderbar.");
        }

        /// <summary>
        /// Mirrors readOnlyMode and does nothing when the state has not changed, so the recorded
        /// Enabled values are not overwritten by a second pause.
        /// </summary>
        private void UpdateW1101InputPause()
        {
            bool paused = readOnlyMode;
            if (paused == w1101InputsPaused) return;

            if (paused)
            {
                w1101PausedControls.Clear();
                // Distinct keeps a control found in both sequences from being recorded twice. A
                // second record would capture the false that the first pass just set, and would
                // then restore it as disabled.
                foreach (Control ctl in editControls.Concat(seriesValueInputs.Cast<Control>()).Distinct())
                {
                    if (ctl == null || ctl.IsDisposed) continue;
                    w1101PausedControls[ctl] = ctl.Enabled;
                    ctl.Enabled = false;
                }
            }
            else
            {
                // Restores each recorded Enabled value, skipping disposed controls, then clears
                // the map for the next pause.
                foreach (KeyValuePair<Control, bool> entry in w1101PausedControls)
                {
                    if (!entry.Key.IsDisposed) entry.Key.Enabled = entry.Value;
                }
                w1101PausedControls.Clear();
            }

            w1101InputsPaused = paused;
            // Series inputs are set after the restore, so on resume they end up enabled whatever
            // state was recorded for them.
            foreach (TextBox input in seriesValueInputs) input.Enabled = !paused;
            UpdateTotalCorrectionUi();
        }

        /// <summary>
        /// Captures the current data object so that the dialog's save callback can detect whether
        /// data was replaced while the dialog was open.
        /// </summary>
        private void ShowW3MasterData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            AppData editorData = data;
            using (W3MasterDataForm dlg = new W3MasterDataForm(editorData, delegate { SaveDataEditorState(editorData); }))
                W400ThemeManager.ShowDialogPrepared(dlg, this);
        }

        /// <summary>
        /// Refuses to save if data now refers to a different object than the one the dialog edits,
        /// for example after CreateK2DemoData replaced it, so stale data is not written back.
        /// </summary>
        private void SaveDataEditorState(AppData editorData)
        {
            if (!ReferenceEquals(data, editorData))
                throw new InvalidOperationException("Der autoritative Serverstand wurde inzwischen neu geladen. Diese Stammdatenmaske arbeitet noch mit dem alten Stand und darf nicht erneut speichern. Bitte die Maske schließen und neu öffnen.");
            SaveData();
        }

        /// <summary>
        /// A null Settings object does not block the view; only an explicit false does. History and
        /// participant views are refreshed after the dialog closes because its callback may have
        /// saved changes.
        /// </summary>
        private void ShowDualStandView()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (data.Settings != null && !data.Settings.EnableDualStandView)
            {
                W500Localization.ShowMessage("Die Zweifachansicht ist in den Parametern deaktiviert.", "Zweifachansicht", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (W3DualStandForm dlg = new W3DualStandForm(data, delegate { SaveData(); }))
                W400ThemeManager.ShowDialogPrepared(dlg, this);
            RefreshHistory();
            RefreshParticipantViews();
        }

        private void ShowProgramHistory()
        {
            using (W3ProgramHistoryForm dlg = new W3ProgramHistoryForm())
                W400ThemeManager.ShowDialogPrepared(dlg, this);
        }

        /// <summary>
        /// Passes callbacks for each maintenance action and the data directory. No read-only check
        /// is made here; CreateK2DemoData checks for itself.
        /// </summary>
        private void ShowDataManagement()
        {
            using (W3DataManagementForm dlg = new W3DataManagementForm(
                delegate { BackupData(); },
                delegate { RestoreData(); },
                delegate { CreateK2DemoData(); },
                delegate { DeleteK2DemoData(); },
                delegate { ResetAllData(); },
                delegate { StartUninstall(); },
                dataDirectory))
                W400ThemeManager.ShowDialogPrepared(dlg, this);
        }

        /// <summary>
        /// Creates or replaces the K2 demo data after confirmation, inside exclusive maintenance.
        /// The order is: load authoritative data, take a safety snapshot, change a clone, save,
        /// complete maintenance, then switch the in-memory state.
        /// </summary>
        private void CreateK2DemoData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            bool hadDemo = W1713DemoData.Exists(data);
            string prompt = hadDemo
                ? "Die vorhandenen K2-Demodaten werden vollständig durch einen frischen Demobestand ersetzt. Echte Daten bleiben unverändert.\r\n\r\nFortfahren?"
                : "Es werden vier eindeutig als DEMO gekennzeichnete Fantasievereine mit jeweils sechs Fantasieschützen in einem gemeinsamen K2-Vereinsvergleich angelegt. Echte Daten bleiben unverändert.\r\n\r\nFortfahren?";
            // The default button is No, so pressing Enter cancels.
            if (W500Localization.ShowMessage(prompt, "K2-Demodaten", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            string error;
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("K2-Demodaten anlegen", out error))
            {
                W500Localization.ShowMessage(error, "Demodaten gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Set only after CompleteExclusiveMaintenance succeeds. Any exception before that
            // point, during load, snapshot, change or save, makes finally cancel the maintenance;
            // an error during the later UI refresh does not.
            bool cleanupDone = false;
            try
            {
                long demoExpectedGeneration;
                AppData demoServerData = W6100MultiUser.LoadAuthoritativeData(out demoExpectedGeneration);
                // The snapshot is taken from the loaded server data before any change, and is
                // stored under Datenrettung in the data directory.
                W6100DataSafety.CreateVerifiedMergedSnapshot(demoServerData, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMODATEN");
                // Changes are made to a clone, so demoServerData stays unmodified if
                // CreateOrReplace or the save throws.
                AppData demoChanged = W6100MultiUser.CloneForTransaction(demoServerData);
                W1713DemoDataResult result = W1713DemoData.CreateOrReplace(demoChanged);
                // The generation read at load is passed with the changed data. The returned object
                // becomes the new in-memory data.
                AppData demoSavedData = W6100MultiUser.SaveAuthoritativeData(demoChanged, demoExpectedGeneration);
                W6100MultiUser.CompleteExclusiveMaintenance(demoSavedData);
                cleanupDone = true;
                // The open competition is reselected by Id in the new data. With a blank Id, or no
                // match, the previous object is kept. Unsaved changes count only if that same
                // object is still current. For example, Id "A" found in the new data gives a new
                // object, so hasUnsavedChanges becomes false.
                string currentId = current == null ? "" : current.Id;
                var previous = current;
                bool unsaved = hasUnsavedChanges;
                data = demoSavedData;
                NormalizeLoadedData(data);
                current = string.IsNullOrWhiteSpace(currentId) ? previous : data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId) ?? previous;
                hasUnsavedChanges = unsaved && ReferenceEquals(current, previous);
                // Records the generation that the multi-user layer now reports as known for the
                // loaded data.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                RefreshHistory(current == null ? "" : current.Id);
                RefreshClubCombos();
                W500Localization.ShowMessage(
                    "K2-Demodaten wurden angelegt.\r\n\r\n" +
                    "Vereine: " + result.Clubs + "\r\n" +
                    "Schützen: " + result.Members + "\r\n" +
                    "K2-Wettkämpfe: " + result.Competitions + "\r\n" +
                    "Startmeldungen: " + result.Starts + "\r\n\r\n" +
                    "Alle Demodatensätze tragen die feste Demo-Gruppen-ID W-DEMO-K2-4X6-V1 und können getrennt von echten Daten gelöscht werden.",
                    "K2-Demodaten angelegt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure, including in the UI refresh after saving, is shown with the
                // exception message; maintenance is cancelled only if it was not yet completed.
                W500Localization.ShowMessage("Die K2-Demodaten konnten nicht angelegt werden.\r\n\r\n" + ex.Message, "Demodatenfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!cleanupDone) W6100MultiUser.CancelExclusiveMaintenance();
            }
        }
    }
}
