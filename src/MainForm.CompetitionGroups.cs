/*
 * Builds the two main-form group boxes for competition header data and for discipline and scoring
 * settings, and keeps the discipline table laid out without scrollbars. Each builder creates its
 * controls, stores them in form fields, places them in fixed-size table grids, hands the editable
 * ones to RegisterEdit, and returns the group for the caller to place. In the discipline group, a
 * change of federation refreshes weapon types and then disciplines, a change of weapon type
 * refreshes disciplines, and a change of discipline applies the selected profile. User choices
 * made while isLoadingControls is false set profileSnapshotRefreshRequested, which later handlers
 * read. The profile detail overlay opens from its button, closes through its X button or its
 * timer, and the table's Layout event re-enters KeepW0102WithoutInternalScrollbar, which reads
 * fields this builder assigns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Linq;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;


namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fills a nine-row form table: the saved-competition selector with its manage button in
        /// row 0, one data field in each of rows 1 to 7, and a note spanning both columns in row 8.
        /// Controls are kept in fields such as cmbHistory and txtCompetitionName, and the method
        /// returns the group without adding it anywhere.
        /// </summary>
        private GroupBox BuildCompetitionGroup()
        {
            GroupBox group = MakeGroup("W-01  Wettkampf öffnen und Grunddaten erfassen");
            TableLayoutPanel table = MakeFormTable(9);
            group.Controls.Add(table);

            // The combo takes all remaining width through the 100 % column, while the AutoSize
            // column lets the manage button's caption set its own width.
            TableLayoutPanel historyPanel = new TableLayoutPanel();
            historyPanel.Dock = DockStyle.Fill;
            historyPanel.ColumnCount = 2;
            historyPanel.RowCount = 1;
            historyPanel.Margin = new Padding(0);
            historyPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            historyPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            cmbHistory = NewCombo();
            Button btnCompetitionManage = MakeButton("W-01.21 Verwalten ...", delegate(object sender, EventArgs e)
            {
                ShowCompetitionManagementDialog();
            }, false);

            historyPanel.Controls.Add(cmbHistory, 0, 0);
            historyPanel.Controls.Add(btnCompetitionManage, 1, 0);

            table.Controls.Add(NewRightLabel("W-01.20", "Gespeicherter Wettkampf"), 0, 0);
            table.Controls.Add(historyPanel, 1, 0);
            SetFieldHelp(cmbHistory, "Gespeicherter Wettkampf");
            // The handler is attached after the combo is placed, so filling the table raises no
            // HistoryChanged. Any later index change raises it, whether made by code or by the
            // user.
            cmbHistory.SelectedIndexChanged += new EventHandler(HistoryChanged);

            // Löschaktion liegt bewusst im W-01.21-Verwaltungsdialog.
            // Dadurch wird der Wettkampf-Kopf kompakter und die Löschung erhält
            // einen eigenen Sicherheitsdialog.
            chkDeleteCompetition = new CheckBox();
            chkDeleteCompetition.Visible = false;

            btnDeleteCompetition = MakeButton("Wettkampf löschen", delegate(object sender, EventArgs e)
            {
                DeleteSelectedCompetition();
            }, false);
            btnDeleteCompetition.Visible = false;

            txtCompetitionName = NewText();
            AddRow(table, 1, "W-01.30", "Bezeichnung", txtCompetitionName);
            dtCompetition = new DateTimePicker();
            dtCompetition.Dock = DockStyle.Fill;
            dtCompetition.Format = DateTimePickerFormat.Short;
            AddRow(table, 2, "W-01.40", "Datum", dtCompetition);
            cmbHostClub = NewComboEditable();
            AddRow(table, 3, "W-01.50", "Gastgeber", cmbHostClub);
            // Enabled is computed once here from HostClubEditable and readOnlyMode, so a later
            // change of either value does not reach the combo through this line.
            cmbHostClub.Enabled = HostClubEditable && !readOnlyMode;

            lblGuestClubs = NewRightLabel("W-01.60", "Gastvereine");
            pnlGuestClubs = new TableLayoutPanel();
            pnlGuestClubs.Dock = DockStyle.Fill;
            // The three columns are: field area at 100 %, an absolute column of width 0 that takes
            // no space, and an AutoSize column that holds the button in column 2. Column 1
            // receives no control.
            pnlGuestClubs.ColumnCount = 3;
            pnlGuestClubs.RowCount = 1;
            pnlGuestClubs.Margin = new Padding(0);
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0F));
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            cmbGuestClub = NewComboEditable();
            txtGuestClubSummary = NewText();
            // A read-only TextBox is drawn in the control colour by default, so the white
            // background keeps the summary looking like an ordinary field.
            txtGuestClubSummary.ReadOnly = true;
            txtGuestClubSummary.BackColor = Color.White;

            // The editable combo and the read-only summary share one cell and get no Dock here.
            // UpdateGuestClubModeUi is called at the end of this method, once both exist.
            Panel guestFieldHost = new Panel();
            guestFieldHost.Dock = DockStyle.Fill;
            guestFieldHost.Margin = new Padding(0);
            guestFieldHost.Controls.Add(cmbGuestClub);
            guestFieldHost.Controls.Add(txtGuestClubSummary);

            btnEditGuestClubs = MakeButton("Vereine ...", delegate(object sender, EventArgs e)
            {
                EditGuestClubs();
            }, false);

            pnlGuestClubs.Controls.Add(guestFieldHost, 0, 0);
            pnlGuestClubs.Controls.Add(btnEditGuestClubs, 2, 0);

            table.Controls.Add(lblGuestClubs, 0, 4);
            table.Controls.Add(pnlGuestClubs, 1, 4);
            // Field help is attached to the whole panel rather than to the combo, so it covers the
            // combo, the summary and the button.
            SetFieldHelp(pnlGuestClubs, "Gastvereine");

            cmbVenueMode = NewCombo();
            // The item order fixes the SelectedIndex values: 0 for Vereinsheim and 1 for Auswärts.
            cmbVenueMode.Items.AddRange(new object[] { "Vereinsheim", "Auswärts" });
            // Table rows follow the order given here, not the W-01 numbering. This row is 5
            // although its code is W-01.10. Each row from 0 to 8 is used exactly once.
            AddRow(table, 5, "W-01.10", "Austragungsart", cmbVenueMode);
            txtLocation = NewText();
            AddRow(table, 6, "W-01.70", "Schießstand / Ort", txtLocation);
            txtDirector = NewText();
            AddRow(table, 7, "W-01.80", "Wettkampfleitung", txtDirector);
            // As with the host club, Enabled is evaluated only while building, from
            // DirectorEditable and readOnlyMode.
            txtDirector.Enabled = DirectorEditable && !readOnlyMode;

            Label note = new Label();
            note.Dock = DockStyle.Fill;
            note.Text = "Ablauf: gespeicherten Wettkampf öffnen oder neuen Wettkampf anlegen, danach Bezeichnung, Datum, Vereine, Austragungsart, Ort und Wettkampfleitung prüfen.";
            note.ForeColor = Color.FromArgb(51, 65, 85);
            note.AutoEllipsis = true;
            table.Controls.Add(note, 0, 8);
            table.SetColumnSpan(note, 2);

            // Venue mode and weapon type both call VenueOrWeaponChanged, so both inputs share one
            // follow-up path.
            cmbVenueMode.SelectedIndexChanged += delegate(object sender, EventArgs e) { VenueOrWeaponChanged(); };
            // cmbHistory, the manage button and the hidden delete controls are not passed here.
            // Switching the saved competition therefore goes only through HistoryChanged.
            RegisterEdit(txtCompetitionName, dtCompetition, cmbHostClub, cmbGuestClub, btnEditGuestClubs, cmbVenueMode, txtLocation, txtDirector);
            UpdateGuestClubModeUi();
            return group;
        }

        /// <summary>
        /// Uses a three-row wrapper. Row 0 holds the auto-sizing discipline table, row 1 is a 100 %
        /// filler with no control, and row 2 is the 88 px info block. The discipline table has
        /// eight rows: type 0, championship 1, federation 2, weapon type 3, discipline 4, profile
        /// 5, distance 6 and scoring 7. Controls are created in a different order from their rows.
        /// </summary>
        private GroupBox BuildDisciplineGroup()
        {
            GroupBox group = MakeGroup("W-02  Veranstaltungsart, Verband, Disziplin und Wertung");

            TableLayoutPanel wrapper = new TableLayoutPanel();
            wrapper.Dock = DockStyle.Fill;
            wrapper.ColumnCount = 1;
            wrapper.RowCount = 3;
            wrapper.Margin = new Padding(0);
            wrapper.Padding = new Padding(0);
            wrapper.BackColor = Color.White;
            // With FixedSize, a control added outside the declared rows and columns raises an
            // exception instead of growing the grid.
            wrapper.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            wrapper.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            wrapper.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // 88 px covers the info panel's fixed rows, 24 + 19 + 24 = 67, and leaves 21 px for
            // its last, percentage row.
            wrapper.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
            group.Controls.Add(wrapper);

            TableLayoutPanel table = new TableLayoutPanel();
            table.Name = "W0102DisciplineTable";
            // Docked to the top and auto-sized, the table's height follows its rows: 7 × 40 + 72 =
            // 352 px, plus 4 px of padding on each side gives 360 px.
            table.Dock = DockStyle.Top;
            table.AutoSize = true;
            table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table.ColumnCount = 2;
            table.RowCount = 8;
            table.Padding = new Padding(4);
            table.BackColor = Color.White;
            table.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            table.AutoScroll = false;
            table.Margin = new Padding(0);
            // The field is assigned before the Layout handler is attached, because
            // KeepW0102WithoutInternalScrollbar reads it from that handler.
            disciplineEntryTable = table;
            // Layout fires on every layout pass, including those started by adding the controls
            // below. The helper must therefore cope with fields that are still null.
            table.Layout += delegate(object sender, LayoutEventArgs e) { KeepW0102WithoutInternalScrollbar(); };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Rows 0 to 6 are 40 px each. Row 5's height is later replaced by
            // KeepW0102WithoutInternalScrollbar.
            for (int i = 0; i < 7; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

            // Die Wertungszeile ist höher, da sie Beschriftung und Eingabefelder enthält.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));

            // Beschriftungsspalte: 31 % der nutzbaren Breite, begrenzt auf 150 bis 285 Pixel.
            table.Resize += delegate(object sender, EventArgs e)
            {
                // Worked examples: a client width of 600 gives usable 588, and 588 × 0.31 =
                // 182.28, which truncates to 182 and stays inside the range. A width of 400 gives
                // usable 440 through the floor, 136.4 truncates to 136, and the label column is
                // raised to 150. A width of 1000 gives 988 × 0.31 = 306, which is capped at 285.
                // Until the first Resize, the column keeps its initial 190 px.
                int usableWidth = Math.Max(440, table.ClientSize.Width - 12);
                int labelWidth = Math.Max(150, Math.Min(285, (int)(usableWidth * 0.31)));
                table.ColumnStyles[0].Width = labelWidth;
                // The overlay is repositioned after every width change of the table, in addition
                // to the group's own Resize handler further down.
                PositionProfileDetailOverlay();
            };

            wrapper.Controls.Add(table, 0, 0);

            cmbFederation = NewCombo();
            // Federation is created first but placed in row 2. Row indices are independent of
            // creation order.
            AddRow(table, 2, "W-02.10", "Verband", cmbFederation);

            cmbType = NewCombo();
            cmbType.Items.AddRange(new object[] { "Training", "Wettkampf", "Vergleichsschießen", "Meisterschaft" });
            AddRow(table, 0, "W-02.20", "Veranstaltungsart", cmbType);

            lblChampionship = NewRightLabel("W-02.30", "Meisterschaft");
            cmbChampionship = NewCombo();
            cmbChampionship.Items.AddRange(new object[] { "Kreismeisterschaft", "Landesmeisterschaft", "Deutsche Meisterschaft", "Europameisterschaft", "Weltmeisterschaft" });
            // The label and combo are placed by hand instead of through AddRow, so the label is
            // kept in the lblChampionship field.
            table.Controls.Add(lblChampionship, 0, 1);
            table.Controls.Add(cmbChampionship, 1, 1);
            SetFieldHelp(cmbChampionship, "Meisterschaft");

            cmbWeaponType = NewCombo();
            AddRow(table, 3, "W-02.40", "Waffenart", cmbWeaponType);

            lblDiscipline = NewRightLabel("W-02.50", "Disziplin");
            cmbDiscipline = NewComboEditable();
            table.Controls.Add(lblDiscipline, 0, 4);
            table.Controls.Add(cmbDiscipline, 1, 4);
            SetFieldHelp(cmbDiscipline, "Disziplin");

            cmbDistance = NewComboEditable();
            AddRow(table, 6, "W-02.60", "Entfernung", cmbDistance);

            TableLayoutPanel mainPanel = new TableLayoutPanel();
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.ColumnCount = 3;
            // Inline-Beschriftung oben, Nummerneingabe darunter.
            mainPanel.RowCount = 2;
            mainPanel.Margin = new Padding(0);
            mainPanel.Padding = new Padding(0);
            mainPanel.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            // The two inline rows total 38 + 30 = 68 px, which fits row 7's 72 px with 4 px spare.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            for (int i = 0; i < 3; i++) mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));

            mainPanel.Controls.Add(NewInlineHelpLabel("W-02.71", "Serien"), 0, 0);
            numSeriesCount = NewNumber(0, 60, 4);
            PrepareInlineNumber(numSeriesCount);
            mainPanel.Controls.Add(numSeriesCount, 0, 1);

            mainPanel.Controls.Add(NewInlineHelpLabel("W-02.72", "Schüsse je Serie"), 1, 0);
            numShotsPerSeries = NewNumber(0, 100, 5);
            PrepareInlineNumber(numShotsPerSeries);
            mainPanel.Controls.Add(numShotsPerSeries, 1, 1);

            mainPanel.Controls.Add(NewInlineHelpLabel("W-02.73", "Max. Ringwert je Schuss"), 2, 0);
            numMaxPerShot = NewNumber(0, 100, 10);
            // With one decimal place, the maximum shot value shows and accepts tenths, for example
            // 10.9.
            numMaxPerShot.DecimalPlaces = 1;
            PrepareInlineNumber(numMaxPerShot);
            mainPanel.Controls.Add(numMaxPerShot, 2, 1);

            table.Controls.Add(NewRightLabel("W-02.70", "Wertung"), 0, 7);
            table.Controls.Add(mainPanel, 1, 7);
            SetFieldHelp(mainPanel, "Wertung");

            TableLayoutPanel profilePanel = new TableLayoutPanel();
            profilePanel.Dock = DockStyle.Fill;
            profilePanel.ColumnCount = 2;
            profilePanel.RowCount = 1;
            profilePanel.Margin = new Padding(0);
            profilePanel.Padding = new Padding(0);
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The button column is a fixed 170 px. The button's minimum width of 160 px fits
            // inside it, so the summary alone absorbs any width change.
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));

            txtProfileSummary = new TextBox();
            txtProfileSummary.Dock = DockStyle.Fill;
            txtProfileSummary.ReadOnly = true;
            txtProfileSummary.Multiline = true;
            txtProfileSummary.ScrollBars = ScrollBars.None;
            txtProfileSummary.BackColor = Color.White;
            txtProfileSummary.ForeColor = Color.FromArgb(15, 23, 42);
            txtProfileSummary.BorderStyle = BorderStyle.FixedSingle;
            txtProfileSummary.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            txtProfileSummary.Margin = new Padding(0);
            txtProfileSummary.Tag = "LOCALIZE_CONTENT";
            btnProfileInfoToggle = MakeButton("W-02.81 Details anzeigen", delegate(object sender, EventArgs e)
            {
                ShowProfileInfo();
            }, false);
            // The 'Details anzeigen' button keeps a fixed size.
            btnProfileInfoToggle.Tag = "NO_LOCALIZE";
            // The button's text is set through W500Localization after its Tag is assigned, rather
            // than through the MakeButton caption alone.
            W500Localization.SetLocalizedText(btnProfileInfoToggle, "W-02.81 Details anzeigen");
            // AutoSize is turned off so the caption cannot widen the button past the 170 px
            // column. MinimumSize keeps the width at 160 px or more.
            btnProfileInfoToggle.AutoSize = false;
            btnProfileInfoToggle.AutoEllipsis = false;
            btnProfileInfoToggle.UseMnemonic = false;
            btnProfileInfoToggle.TextAlign = ContentAlignment.MiddleCenter;
            btnProfileInfoToggle.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            btnProfileInfoToggle.MinimumSize = new Size(160, 0);
            btnProfileInfoToggle.Margin = new Padding(0);

            W2309FixedInsetPanel profileFrame = new W2309FixedInsetPanel(0, 5, 0, 0, false);
            profileFrame.Margin = new Padding(0);
            profileFrame.AddContent(txtProfileSummary);
            profilePanel.Controls.Add(profileFrame, 0, 0);

            // W-02.81 toggle button.
            profileButtonFrameHost = new W2309FixedInsetPanel(1.5, 1.5, 0, 0, false);
            profileButtonFrameHost.Dock = DockStyle.Top;
            profileButtonFrameHost.Margin = new Padding(0);
            profileButtonFrameHost.AddContent(btnProfileInfoToggle);
            profilePanel.Controls.Add(profileButtonFrameHost, 1, 0);

            W2309FixedInsetPanel profileFrameHost = new W2309FixedInsetPanel(0, 5, 0, 0, false);
            profileFrameHost.Margin = new Padding(0);
            profileFrameHost.AddContent(NewRightLabel("W-02.80", "Disziplinprofil"));
            // Row 5 holds the profile label and the summary-and-button panel. Its height is
            // recomputed on each layout, not fixed at 40 px.
            table.Controls.Add(profileFrameHost, 0, 5);
            table.Controls.Add(profilePanel, 1, 5);
            SetFieldHelp(txtProfileSummary, "Disziplinprofil");

            // Info block below the W-02 work area.
            TableLayoutPanel bottomInfoPanel = new TableLayoutPanel();
            bottomInfoPanel.Dock = DockStyle.Fill;
            bottomInfoPanel.ColumnCount = 1;
            bottomInfoPanel.RowCount = 4;
            bottomInfoPanel.Margin = new Padding(0);
            bottomInfoPanel.Padding = new Padding(4, 0, 4, 0);
            bottomInfoPanel.BackColor = Color.White;
            bottomInfoPanel.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            // Row 0 holds the hint and row 2 holds the warning. Rows 1 and 3 stay empty as
            // spacing; the 19 px gap sits between the two labels.
            bottomInfoPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            bottomInfoPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 19F));
            bottomInfoPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            bottomInfoPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label standHintLabel = new Label();
            standHintLabel.Dock = DockStyle.Fill;
            standHintLabel.Text = "Profilwerte werden automatisch übernommen und bleiben für abweichende Ausschreibungen editierbar.";
            standHintLabel.ForeColor = Color.FromArgb(51, 65, 85);
            standHintLabel.TextAlign = ContentAlignment.MiddleLeft;
            standHintLabel.AutoEllipsis = true;
            standHintLabel.Padding = new Padding(4, 0, 4, 0);

            lblStandWarning = new Label();
            lblStandWarning.Dock = DockStyle.Fill;
            // Only the warning's colour comes from the current theme. The hint keeps its fixed
            // colour.
            lblStandWarning.ForeColor = W400ThemeManager.Current.Text;
            lblStandWarning.Font = new Font("Segoe UI", 8.0F, FontStyle.Bold);
            lblStandWarning.TextAlign = ContentAlignment.MiddleLeft;
            lblStandWarning.AutoEllipsis = true;
            lblStandWarning.Padding = new Padding(4, 0, 4, 0);

            bottomInfoPanel.Controls.Add(standHintLabel, 0, 0);
            bottomInfoPanel.Controls.Add(lblStandWarning, 0, 2);
            disciplineBottomInfoPanel = bottomInfoPanel;
            wrapper.Controls.Add(bottomInfoPanel, 0, 2);

            // Full profile details as a non-modal floating layer.
            pnlProfileDetailOverlay = new Panel();
            // The overlay starts hidden and gets no Dock. It is added to the group rather than to
            // the table, so it can float over the table's cells. Its position comes from
            // PositionProfileDetailOverlay.
            pnlProfileDetailOverlay.Visible = false;
            pnlProfileDetailOverlay.BackColor = Color.FromArgb(248, 250, 252);
            pnlProfileDetailOverlay.ForeColor = Color.FromArgb(15, 23, 42);
            pnlProfileDetailOverlay.Margin = new Padding(0);
            pnlProfileDetailOverlay.BorderStyle = BorderStyle.FixedSingle;
            pnlProfileDetailOverlay.Padding = new Padding(6);
            pnlProfileDetailOverlay.TabStop = true;

            TableLayoutPanel overlayInner = new TableLayoutPanel();
            overlayInner.Dock = DockStyle.Fill;
            overlayInner.ColumnCount = 1;
            overlayInner.RowCount = 2;
            overlayInner.Margin = new Padding(0);
            overlayInner.Padding = new Padding(0);
            overlayInner.BackColor = Color.FromArgb(248, 250, 252);
            overlayInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            overlayInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            TableLayoutPanel overlayTitle = new TableLayoutPanel();
            overlayTitle.Dock = DockStyle.Fill;
            overlayTitle.ColumnCount = 2;
            overlayTitle.RowCount = 1;
            overlayTitle.Margin = new Padding(0);
            overlayTitle.Padding = new Padding(0);
            overlayTitle.BackColor = Color.FromArgb(226, 232, 240);
            overlayTitle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            overlayTitle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36F));

            Label overlayTitleLabel = new Label();
            overlayTitleLabel.Dock = DockStyle.Fill;
            overlayTitleLabel.Text = "W-02.80 - vollständige Disziplininformationen";
            overlayTitleLabel.TextAlign = ContentAlignment.MiddleLeft;
            overlayTitleLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            overlayTitleLabel.ForeColor = Color.FromArgb(15, 23, 42);
            overlayTitleLabel.Padding = new Padding(6, 0, 4, 0);
            overlayTitleLabel.AutoEllipsis = true;
            overlayTitleLabel.UseMnemonic = false;

            btnProfileDetailClose = new Button();
            btnProfileDetailClose.Dock = DockStyle.Fill;
            btnProfileDetailClose.Text = "X";
            btnProfileDetailClose.FlatStyle = FlatStyle.Flat;
            btnProfileDetailClose.Font = new Font("Segoe UI", 9.0F, FontStyle.Bold);
            btnProfileDetailClose.BackColor = Color.FromArgb(254, 226, 226);
            btnProfileDetailClose.ForeColor = Color.FromArgb(153, 27, 27);
            btnProfileDetailClose.Margin = new Padding(2);
            btnProfileDetailClose.Padding = new Padding(0);
            btnProfileDetailClose.TabStop = true;
            btnProfileDetailClose.UseMnemonic = false;
            btnProfileDetailClose.FlatAppearance.BorderSize = 1;
            btnProfileDetailClose.Click += delegate(object sender, EventArgs e)
            {
                CloseProfileInfo();
            };

            lblProfileDetailText = new Label();
            lblProfileDetailText.Dock = DockStyle.Fill;
            lblProfileDetailText.AutoSize = false;
            lblProfileDetailText.BackColor = Color.FromArgb(248, 250, 252);
            lblProfileDetailText.ForeColor = Color.FromArgb(15, 23, 42);
            lblProfileDetailText.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            lblProfileDetailText.TextAlign = ContentAlignment.TopLeft;
            lblProfileDetailText.Padding = new Padding(6);
            lblProfileDetailText.UseMnemonic = false;

            overlayTitle.Controls.Add(overlayTitleLabel, 0, 0);
            overlayTitle.Controls.Add(btnProfileDetailClose, 1, 0);
            overlayInner.Controls.Add(overlayTitle, 0, 0);
            overlayInner.Controls.Add(lblProfileDetailText, 0, 1);
            pnlProfileDetailOverlay.Controls.Add(overlayInner);
            group.Controls.Add(pnlProfileDetailOverlay);

            // The detail layer closes 5 s after the mouse has left it.
            profileDetailCloseTimer = new System.Windows.Forms.Timer();
            // Setting Interval to 5000 ms means a countdown that starts on MouseLeave ends 5 s
            // later.
            profileDetailCloseTimer.Interval = 5000;
            profileDetailCloseTimer.Tick += delegate(object sender, EventArgs e)
            {
                // Stopping first makes each countdown fire only once.
                profileDetailCloseTimer.Stop();
                if (pnlProfileDetailOverlay == null || !pnlProfileDetailOverlay.Visible) return;

                // Leaving one child control for another can restart the countdown even though the
                // pointer is still inside. Checking the overlay's screen rectangle against the
                // cursor keeps it open in that case. It then stays open until the next MouseLeave
                // starts a new countdown.
                if (pnlProfileDetailOverlay.RectangleToScreen(pnlProfileDetailOverlay.ClientRectangle).Contains(Cursor.Position)) return;
                CloseProfileInfo();
            };
            EventHandler stopCloseTimer = delegate(object sender, EventArgs e)
            {
                if (profileDetailCloseTimer != null) profileDetailCloseTimer.Stop();
            };
            EventHandler restartCloseTimer = delegate(object sender, EventArgs e)
            {
                if (profileDetailCloseTimer != null)
                {
                    // Stop followed by Start resets the countdown to the full interval instead of
                    // continuing a running one.
                    profileDetailCloseTimer.Stop();
                    profileDetailCloseTimer.Start();
                }
            };
            // WinForms raises MouseEnter and MouseLeave per control. Moving from the panel onto
            // its title label raises Leave on the panel and then Enter on the label, so hooking
            // every part lets the Enter stop the countdown that the Leave just started.
            foreach (Control transientPart in new Control[] { pnlProfileDetailOverlay, overlayInner, overlayTitle, overlayTitleLabel, btnProfileDetailClose, lblProfileDetailText })
            {
                transientPart.MouseEnter += stopCloseTimer;
                transientPart.MouseLeave += restartCloseTimer;
            }
            // A control added later sits behind earlier siblings in z-order. BringToFront draws
            // the overlay above the wrapper, which was added first.
            pnlProfileDetailOverlay.BringToFront();
            group.Resize += new EventHandler(delegate(object sender, EventArgs e)
            {
                PositionProfileDetailOverlay();
            });

            // Weapon types are refreshed before disciplines, so the discipline refresh runs after
            // the weapon-type list has been rebuilt for the new federation.
            cmbFederation.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                RefreshWeaponTypeChoices();
                RefreshDisciplineChoices();
            };
            // SelectionChangeCommitted is raised for selections made by the user, not for
            // SelectedIndex set in code. The isLoadingControls check also ignores commits that
            // occur while loading.
            cmbFederation.SelectionChangeCommitted += delegate(object sender, EventArgs e)
            {
                if (!isLoadingControls) profileSnapshotRefreshRequested = true;
            };
            cmbWeaponType.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                VenueOrWeaponChanged();
                RefreshDisciplineChoices();
            };
            cmbWeaponType.SelectionChangeCommitted += delegate(object sender, EventArgs e)
            {
                if (!isLoadingControls) profileSnapshotRefreshRequested = true;
            };
            cmbDiscipline.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                ApplySelectedProfile();
            };
            cmbDiscipline.SelectionChangeCommitted += delegate(object sender, EventArgs e)
            {
                // The flag is set before ApplySelectedProfile runs, so that call already sees the
                // pick as requesting a refresh.
                if (!isLoadingControls) profileSnapshotRefreshRequested = true; ApplySelectedProfile();
            };
            cmbDiscipline.DropDownClosed += delegate(object sender, EventArgs e)
            {
                // Closing the drop-down reapplies the profile only when a refresh was requested
                // and IsOwnDisciplineSelection rejects the current text.
                if (profileSnapshotRefreshRequested && !IsOwnDisciplineSelection(cmbDiscipline.Text)) ApplySelectedProfile();
            };
            cmbDiscipline.TextChanged += delegate(object sender, EventArgs e)
            {
                UpdateOwnDisciplineLabel();
                // Only typing into the focused combo marks a refresh. Text set by code while the
                // combo is unfocused, or during loading, only updates the label.
                if (!isLoadingControls && cmbDiscipline.Focused) profileSnapshotRefreshRequested = true;
            };
            cmbType.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                UpdateChampionshipVisibility();
            };
            // Every change of the series count, including one set by code, goes to
            // QueueSeriesValueRebuild.
            numSeriesCount.ValueChanged += delegate(object sender, EventArgs e)
            {
                QueueSeriesValueRebuild();
            };

            // Nine editable W-02 controls are passed; the profile summary, the detail button and
            // the overlay are not among them.
            RegisterEdit(cmbFederation, cmbType, cmbChampionship, cmbWeaponType, cmbDiscipline, cmbDistance, numSeriesCount, numShotsPerSeries, numMaxPerShot);
            return group;
        }

        /// <summary>
        /// Keeps the discipline table free of internal scrollbars, aligns the
        /// profile button frame with the discipline row and sets the profile row
        /// height to the discipline row plus 5 mm.
        /// </summary>
        private void KeepW0102WithoutInternalScrollbar()
        {
            // Layout can fire while the builder is still adding controls or after disposal, so the
            // method returns while the table is missing or disposed.
            if (disciplineEntryTable == null || disciplineEntryTable.IsDisposed) return;
            // Each property is written only when it differs. This avoids needless writes from
            // inside the Layout handler.
            if (disciplineEntryTable.AutoScroll) disciplineEntryTable.AutoScroll = false;
            if (disciplineEntryTable.AutoScrollMinSize != Size.Empty) disciplineEntryTable.AutoScrollMinSize = Size.Empty;

            // More than five row styles are required, so that indices 4 (discipline) and 5
            // (profile) both exist.
            if (disciplineEntryTable.RowStyles.Count > 5)
            {
                var ownerRow = disciplineEntryTable.RowStyles[4];
                float shotDistanceHeight = ownerRow.Height + W2309LogicalMillimetres(disciplineEntryTable, 5.0);
                if (profileButtonFrameHost != null && !profileButtonFrameHost.IsDisposed)
                {
                    // The button frame height is the discipline row's height rounded half away
                    // from zero, for example 40.0 gives 40 and 40.5 gives 41. Math.Max keeps it at
                    // 1 or more when the row height is 0.
                    int desiredOuterProfileHeight = Math.Max(1, (int)Math.Round(ownerRow.Height, MidpointRounding.AwayFromZero));
                    if (profileButtonFrameHost.Height != desiredOuterProfileHeight)
                        profileButtonFrameHost.Height = desiredOuterProfileHeight;
                }
                // Assigning a row height can start another layout pass, which re-enters this
                // method through Layout. Writing only when the height differs by more than 0.5
                // lets that next pass finish without another change.
                if (Math.Abs(disciplineEntryTable.RowStyles[5].Height - shotDistanceHeight) > 0.5f)
                    disciplineEntryTable.RowStyles[5].Height = shotDistanceHeight;
            }
        }

    }
}
