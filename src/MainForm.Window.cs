/*
 * Builds the main competition window and keeps its five content groups arranged to fit the client
 * area. The constructor resolves the data paths, loads data, builds the five groups, and stacks
 * them under the header, which `BuildHeader` assembles. `ApplyResponsiveLayout` then places the
 * groups in a two-column grid when the window is narrow or portrait, and in a three-column grid
 * otherwise. After a layout change it rebuilds the series input fields, either at once or through
 * a 90 ms debounce timer. The flags `preparingInitialDisplay`, `initialDisplayPrepared` and
 * `applyingResponsiveLayout` decide whether the rebuild runs synchronously and block a nested
 * layout pass. `PrepareForFirstDisplay` creates the handle and lays out the groups once before the
 * window is first shown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Windows.Forms;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Places the five group controls in mainLayout for the current client size. With force
        /// false, the controls and columns are rebuilt only when the layout mode flips or the
        /// control count is off; otherwise only the row heights are recomputed.
        /// </summary>
        private void ApplyResponsiveLayout(bool force)
        {
            // Returns while there is no handle yet or the form is being torn down. As a result,
            // Resize events raised during construction do nothing, and the first real arrangement
            // comes from PrepareForFirstDisplay or the Shown handler.
            if (!IsHandleCreated || IsDisposed || Disposing) return;
            // The applyingResponsiveLayout check stops a nested call while a pass is running. Such
            // a call could otherwise clear mainLayout halfway through a rebuild.
            if (mainLayout == null || competitionGroupControl == null || applyingResponsiveLayout) return;
            // Anything narrower than 1500 pixels counts as portrait even when it is wider than
            // tall. For example, 1440x900 uses the two-column layout, while 1920x1080 uses the
            // three-column one.
            bool portrait = ClientSize.Height > ClientSize.Width || ClientSize.Width < 1500;
            // The 204 pixels are subtracted from the client height, with 690 as the floor. For
            // example, a client height of 1080 gives 876, and 800 gives the floor of 690.
            int topAreaHeight = Math.Max(690, ClientSize.Height - 204);
            // A full rebuild is needed on a forced call, on the first call (no stored mode yet),
            // on a mode flip, or when mainLayout does not hold exactly the five groups.
            bool structureChanged = force || !lastResponsivePortraitOrNarrow.HasValue || lastResponsivePortraitOrNarrow.Value != portrait || mainLayout.Controls.Count != 5;
            // The flag is set before any change to mainLayout and cleared in the finally block, so
            // an exception cannot leave later passes blocked.
            applyingResponsiveLayout = true;
            // The drawing suspension and SuspendLayout are both undone in the finally block, so
            // the pair stays balanced on every exit path.
            W400ThemeManager.SuspendDrawing(mainLayout);
            mainLayout.SuspendLayout();
            try
            {
                // A full rebuild removes the controls and the column and row styles. A height-only
                // refresh keeps the controls and columns and clears only the rows, which are
                // re-added below from the new topAreaHeight.
                if (structureChanged)
                {
                    mainLayout.Controls.Clear();
                    mainLayout.ColumnStyles.Clear();
                    mainLayout.RowStyles.Clear();
                }
                else
                {
                    mainLayout.RowStyles.Clear();
                }

                if (portrait)
                {
                    // The top row gets 31 percent of topAreaHeight, clamped to 438..558. For
                    // example, 1440x900 gives topAreaHeight 696 and 696*0.31=215, which clamps to
                    // 438.
                    int topHeight = Math.Max(438, Math.Min(558, (int)(topAreaHeight * 0.31)));
                    // The middle row gets 46 percent, clamped to 580..700. With topAreaHeight 696
                    // this is 320, which clamps to 580. Because mainLayout has AutoScroll, fixed
                    // rows taller than the client area lead to scrolling rather than shrinking.
                    int bottomHeight = Math.Max(580, Math.Min(700, (int)(topAreaHeight * 0.46)));

                    if (structureChanged)
                    {
                        mainLayout.ColumnCount = 2;
                        mainLayout.RowCount = 3;
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                    }

                    // Two fixed rows are followed by one percentage row that takes whatever height
                    // remains.
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, topHeight));
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, bottomHeight));
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                    if (structureChanged)
                    {
                        // The portrait grid has competition and discipline side by side on top,
                        // entry across both columns in the middle, and participants and ranking
                        // side by side at the bottom.
                        mainLayout.Controls.Add(competitionGroupControl, 0, 0);
                        mainLayout.Controls.Add(disciplineGroupControl, 1, 0);

                        mainLayout.Controls.Add(entryGroupControl, 0, 1);
                        mainLayout.SetColumnSpan(entryGroupControl, 2);

                        mainLayout.Controls.Add(participantGroupControl, 0, 2);
                        // The spans are reset explicitly because the same control instances are
                        // re-added after each mode flip, and a span set by the other layout would
                        // otherwise remain.
                        mainLayout.SetColumnSpan(participantGroupControl, 1);
                        mainLayout.Controls.Add(rankingGroupControl, 1, 2);
                        mainLayout.SetColumnSpan(rankingGroupControl, 1);
                    }
                }
                else
                {
                    // Both landscape rows share one fixed height of 68 percent, clamped to
                    // 590..704. For example, 1920x1080 gives topAreaHeight 876, and 876*0.68=595
                    // stays within the range.
                    int rowHeight = Math.Max(590, Math.Min(704, (int)(topAreaHeight * 0.68)));

                    if (structureChanged)
                    {
                        mainLayout.ColumnCount = 3;
                        mainLayout.RowCount = 2;
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                    }

                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                    if (structureChanged)
                    {
                        // The landscape grid has the three input groups across the top row, with
                        // participants spanning the first two columns below and ranking under
                        // entry in the third.
                        mainLayout.Controls.Add(competitionGroupControl, 0, 0);
                        mainLayout.SetColumnSpan(competitionGroupControl, 1);
                        mainLayout.Controls.Add(disciplineGroupControl, 1, 0);
                        mainLayout.SetColumnSpan(disciplineGroupControl, 1);
                        mainLayout.Controls.Add(entryGroupControl, 2, 0);
                        mainLayout.SetColumnSpan(entryGroupControl, 1);
                        mainLayout.Controls.Add(participantGroupControl, 0, 1);
                        mainLayout.SetColumnSpan(participantGroupControl, 2);
                        mainLayout.Controls.Add(rankingGroupControl, 2, 1);
                        mainLayout.SetColumnSpan(rankingGroupControl, 1);
                    }
                }

                // The mode is stored only after the grid has been built, so the next non-forced
                // call compares against the layout actually shown.
                lastResponsivePortraitOrNarrow = portrait;
            }
            finally
            {
                // Layout is resumed without an immediate pass and then PerformLayout runs one
                // explicit pass with the new styles. Drawing resumes only after that pass.
                mainLayout.ResumeLayout(false);
                mainLayout.PerformLayout();
                // The second argument is false during PrepareForFirstDisplay and before it has
                // completed.
                W400ThemeManager.ResumeDrawing(mainLayout, initialDisplayPrepared && !preparingInitialDisplay);
                applyingResponsiveLayout = false;
            }

            // The series inputs depend on the arranged sizes, so they are rebuilt after every
            // structural or forced pass. Before or during the first display this happens
            // synchronously; afterwards it is queued through the timer.
            if (structureChanged || force)
            {
                if (preparingInitialDisplay || !initialDisplayPrepared)
                    RebuildSeriesValueInputs();
                else
                    QueueSeriesValueRebuild();
            }
        }


        /// <summary>
        /// Debounces series input rebuilds. Each call restarts a 90 ms one-shot timer, so a burst
        /// of resize events produces one rebuild 90 ms after the last event.
        /// </summary>
        private void QueueSeriesValueRebuild()
        {
            // Without the series panel or the count control there is nothing to rebuild.
            if (pnlSeriesValues == null || numSeriesCount == null) return;
            // Before the first display, or without a window handle, the rebuild runs immediately
            // so the first paint already shows the inputs.
            if (preparingInitialDisplay || !initialDisplayPrepared || !IsHandleCreated)
            {
                RebuildSeriesValueInputs();
                return;
            }

            // The timer is created on first use and reused afterwards. It is a Windows Forms
            // timer, so the Tick handler runs on the UI thread and can touch the controls.
            if (seriesRebuildTimer == null)
            {
                seriesRebuildTimer = new Timer();
                seriesRebuildTimer.Interval = 90;
                seriesRebuildTimer.Tick += delegate
                {
                    // The timer is stopped inside Tick so it fires once per queued request instead
                    // of repeating.
                    seriesRebuildTimer.Stop();
                    if (!IsDisposed && !Disposing)
                        RebuildSeriesValueInputs();
                };
            }

            // Stop followed by Start resets the interval, which gives the debounce its effect.
            seriesRebuildTimer.Stop();
            seriesRebuildTimer.Start();
        }



        /// <summary>
        /// Builds the dark header strip: a left logo column, a middle title and menu area, and an
        /// optional right logo column.
        /// </summary>
        private Control BuildHeader()
        {
            Image RightLogo = LoadHeaderImage(RightLogoFile);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.ColumnCount = 3;
            header.RowCount = 1;
            header.Padding = new Padding(12, 4, 12, 4);
            header.MinimumSize = new Size(0, 144);
            header.BackColor = Color.FromArgb(8, 10, 14);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // When no right logo could be loaded, its column gets width 0, so the middle column
            // takes the freed space.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, RightLogo == null ? 0F : 118F));

            PictureBox logoPb = new PictureBox();
            logoPb.Dock = DockStyle.Fill;
            logoPb.SizeMode = PictureBoxSizeMode.Zoom;
            logoPb.Margin = new Padding(2, 3, 12, 3);
            logoPb.BackColor = Color.Transparent;
            // The left logo always gets a PictureBox. If the image cannot be loaded, it stays
            // empty but keeps its 118 pixel column.
            logoPb.Image = LoadHeaderImage(LeftLogoFile);
            logoPb.AccessibleName = "W-00.10 Vereinslogo links";
            W500Localization.SetToolTip(fieldToolTip, logoPb, "W-00.10 - Vereinslogo links\r\n" + W1703EditionConfig.FixedHostClub + " – Software-Vereins-ID " + SoftwareClubId);
            header.Controls.Add(logoPb, 0, 0);

            if (RightLogo != null)
            {
                PictureBox rightPb = new PictureBox();
                rightPb.Dock = DockStyle.Fill;
                rightPb.SizeMode = PictureBoxSizeMode.Zoom;
                rightPb.Margin = new Padding(6, 8, 2, 8);
                rightPb.BackColor = Color.Transparent;
                rightPb.BorderStyle = BorderStyle.None;
                rightPb.Image = RightLogo;
                rightPb.AccessibleName = "W-00.50 Verbandslogo rechts";
                W500Localization.SetToolTip(fieldToolTip, rightPb, "W-00.50 - Verbandslogo rechts\r\n" + RightLogoTooltip);
                header.Controls.Add(rightPb, 2, 0);
            }

            // The middle column is split into a fixed 30 pixel title row and a menu area that
            // fills the rest.
            TableLayoutPanel rowLeft = new TableLayoutPanel();
            rowLeft.Dock = DockStyle.Fill;
            rowLeft.ColumnCount = 1;
            rowLeft.RowCount = 2;
            rowLeft.BackColor = Color.Transparent;
            rowLeft.Margin = new Padding(0);
            rowLeft.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            rowLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            TableLayoutPanel titleRow = new TableLayoutPanel();
            titleRow.Dock = DockStyle.Fill;
            titleRow.ColumnCount = 2;
            titleRow.RowCount = 1;
            titleRow.Margin = new Padding(0);
            titleRow.Padding = new Padding(0);
            titleRow.BackColor = Color.Transparent;
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            Label lblProgramName = new Label();
            lblProgramName.Dock = DockStyle.Fill;
            lblProgramName.AutoSize = true;
            lblProgramName.TextAlign = ContentAlignment.MiddleLeft;
            lblProgramName.Font = new Font("Segoe UI", 14.5F, FontStyle.Bold);
            lblProgramName.ForeColor = Color.White;
            lblProgramName.Text = "W-00  Schießsport-Manager - Wettkampf";
            lblProgramName.AccessibleName = "W-00 Kopfbereich und Hauptmenü";
            lblProgramName.AutoEllipsis = false;
            lblProgramName.UseMnemonic = false;
            lblProgramName.Margin = new Padding(0, 0, 8, 0);

            Label lblVersion = new Label();
            lblVersion.Dock = DockStyle.Fill;
            lblVersion.TextAlign = ContentAlignment.MiddleLeft;
            lblVersion.ForeColor = Color.FromArgb(203, 213, 225);
            lblVersion.Font = new Font("Segoe UI", 6.75F, FontStyle.Regular);
            lblVersion.AutoEllipsis = true;
            lblVersion.UseMnemonic = false;
            // The en dash in VersionText is replaced by a hyphen to match the hyphens around it in
            // the version label.
            lblVersion.Text = "- " + VersionText.Replace("–", "-") + " - " + EditionText;

            titleRow.Controls.Add(lblProgramName, 0, 0);
            titleRow.Controls.Add(lblVersion, 1, 0);
            rowLeft.Controls.Add(titleRow, 0, 0);

            TableLayoutPanel rows = new TableLayoutPanel();
            rows.Dock = DockStyle.Fill;
            rows.ColumnCount = 2;
            rows.RowCount = 3;
            rows.Margin = new Padding(0);
            rows.Padding = new Padding(0);
            rows.BackColor = Color.Transparent;
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The three equal rows are needed for the back button, which takes row 0 of the 104
            // pixel column. The menu grid spans all three rows of the second column.
            for (int rowIndex = 0; rowIndex < 3; rowIndex++) rows.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333333F));

            // Der Hauptzugang wird als zusammenhängendes 4x3-Raster neben der Zurück-Schaltfläche aufgebaut.
            TableLayoutPanel headerMenu = new TableLayoutPanel();
            headerMenu.Dock = DockStyle.Fill;
            headerMenu.ColumnCount = 4;
            headerMenu.RowCount = 3;
            // FixedSize caps the grid at 4x3 = 12 cells. Adding a control beyond that throws an
            // ArgumentException instead of growing the grid, so assembledButtons must not exceed
            // 12 entries.
            headerMenu.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            headerMenu.AutoScroll = false;
            headerMenu.Padding = new Padding(0);
            headerMenu.BackColor = Color.Transparent;
            headerMenu.Name = "WMainHeaderMenu";
            headerMenu.Tag = "NoHorizontalScroll";
            headerMenu.Margin = new Padding(4, 0, 0, 0);

            for (int i = 0; i < 4; i++)
                headerMenu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            for (int i = 0; i < 3; i++)
                headerMenu.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333333F));

            btnNew = MakeHeaderButton("1.1 Neuer Wettkampf", delegate { NewCompetition(); });
            btnSave = MakeHeaderButton("1.2 Wettkampfdaten speichern", delegate { SaveCurrentCompetition(); }, true);

            btnParameters = MakeHeaderButton("9.2 Darstellung und Einstellungen", delegate { ShowStandSettings(); });
            btnRestore = MakeHeaderButton("6.4 Sicherung prüfen und einlesen", delegate { RestoreData(); });
            btnExcelTemplate = MakeHeaderButton("2.3 Excel-Meldevorlage erstellen", delegate { CreateExcelRegistrationTemplate(); });
            btnExcelImport = MakeHeaderButton("2.4 Excel-Meldung importieren", delegate { ImportExcelRegistration(); });
            btnCustomDisciplines = MakeHeaderButton("4.3 Freie Disziplinen", delegate { ShowCustomDisciplines(); });

            // The certificate button exists only when CertificateCreatorEnabled is true; otherwise
            // the field is null and the grid skips it.
            btnCertificateCreator = CertificateCreatorEnabled ? MakeHeaderButton("10.0 Urkunden erstellen", delegate { ShowCertificateCreator(); }) : null;

            ContextMenuStrip miMenu = new ContextMenuStrip();
            miMenu.Items.Add("2.1 Mitglieder und gemeldete Starts", null, delegate { ShowMembersAndStarts(); });
            miMenu.Items.Add("2.2 Digitaler W-zu-W-Starterlistenaustausch", null, delegate { ShowW1800StarterExchange(); });
            miMenu.Items.Add("2.3 Excel-Meldevorlage erstellen", null, delegate { CreateExcelRegistrationTemplate(); });
            miMenu.Items.Add("2.4 Excel-Meldung importieren", null, delegate { ImportExcelRegistration(); });

            ContextMenuStrip ergebnisMenu = new ContextMenuStrip();
            ergebnisMenu.Items.Add("3.1 Ergebniserfassung - W-03", null, delegate { ShowW1805EntrySection(); });
            ergebnisMenu.Items.Add("3.2 Teilnehmer und Ergebnisse kontrollieren - W-04", null, delegate { ShowW1805ControlSection(); });
            ergebnisMenu.Items.Add("3.3 Vorläufige Rangliste - W-05", null, delegate { ShowW1805RankingSection(); });
            ergebnisMenu.Items.Add(new ToolStripSeparator());
            ergebnisMenu.Items.Add("3.4 Leistungszentrum und Mitgliedervergleich", null, delegate { ShowW1800PerformanceCenter(); });

            ContextMenuStrip stammdatenMenu = new ContextMenuStrip();
            stammdatenMenu.Items.Add("4.1 Verbände, Organisationen und Mitgliedschaften", null, delegate { ShowW3MasterData(); });
            stammdatenMenu.Items.Add("4.2 Verbands- und Disziplinkatalog anzeigen", null, delegate { ShowW1805CatalogBrowser(); });
            stammdatenMenu.Items.Add("4.3 Freie Disziplinen", null, delegate { ShowCustomDisciplines(); });
            stammdatenMenu.Items.Add("4.4 Katalogergänzung importieren und prüfen", null, delegate { ImportW1800CatalogContribution(); });
            stammdatenMenu.Items.Add("4.5 Katalogdaten prüfen", null, delegate { ShowW1805CatalogAudit(); });
            stammdatenMenu.Items.Add("4.6 Freie Disziplinen austauschen", null, delegate { ShowW6400DisciplineExchange(); });

            ContextMenuStrip mobilMenu = new ContextMenuStrip();
            mobilMenu.Items.Add("5.1 M-Daten importieren (.smx)", null, delegate { ImportMobileSmx(); });
            mobilMenu.Items.Add("5.2 Importierte M-Daten anzeigen", null, delegate { ShowImportedMobileData(); });
            mobilMenu.Items.Add("5.3 Daten als CSV exportieren", null, delegate { ExportCsv(); });

            ContextMenuStrip abschlussMenu = new ContextMenuStrip();
            abschlussMenu.Items.Add("6.1 Wettkampf vor Abschluss prüfen", null, delegate { ShowW1805ClosureAudit(); });
            abschlussMenu.Items.Add("6.2 Wettkampf abschließen", null, delegate { CompleteCompetition(); });
            abschlussMenu.Items.Add(new ToolStripSeparator());
            abschlussMenu.Items.Add("6.3 Sicherung erstellen", null, delegate { BackupData(); });
            abschlussMenu.Items.Add("6.4 Sicherung prüfen und einlesen", null, delegate { RestoreData(); });

            ContextMenuStrip vereinsMenu = new ContextMenuStrip();
            vereinsMenu.Items.Add("9.1 Vereinsverzeichnis und Logos", null, delegate { ShowClubDirectory(); });
            vereinsMenu.Items.Add("9.2 Darstellung und Einstellungen", null, delegate { ShowStandSettings(); });
vereinsMenu.Items.Add("9.3 Erweiterungsmodule und Funktionsschalter", null, delegate { ShowW1800FeatureSettings(); });
vereinsMenu.Items.Add(
    W500Localization.ProgramText("9.4 Zweifachansicht - nur bei aktiviertem Funktionsschalter"),
    null,
    delegate { ShowDualStandView(); });
            vereinsMenu.Items.Add(new ToolStripSeparator());
            vereinsMenu.Items.Add("9.5 Programm- und Datenverwaltung - kritischer Bereich", null, delegate { ShowDataManagement(); });
            vereinsMenu.Items.Add("9.6 " + W1102LeftLogo.T("ManageLogos"), null, delegate { ShowW1103LogoAdministration(); });
            vereinsMenu.Items.Add("9.7 E-Mail- und SMTP-Einstellungen", null, delegate { ShowW2007CommunicationSettings(); });
            vereinsMenu.Items.Add("9.8 W-System, Wartung und Nachweise", null, delegate { ShowW6400MaintenanceCenter(); });

            // Each context menu is passed to ApplyMenu after its items are added. The print and
            // help menus follow the same pattern once they are built below.
            W400ThemeManager.ApplyMenu(miMenu);
            W400ThemeManager.ApplyMenu(ergebnisMenu);
            W400ThemeManager.ApplyMenu(stammdatenMenu);
            W400ThemeManager.ApplyMenu(mobilMenu);
            W400ThemeManager.ApplyMenu(abschlussMenu);
            W400ThemeManager.ApplyMenu(vereinsMenu);

            ContextMenuStrip druckMenu = new ContextMenuStrip();
            druckMenu.Items.Add("7.1 Rangliste drucken oder als PDF ausgeben", null, delegate { PrintRanking(); });
            druckMenu.Items.Add("7.2 Daten als CSV exportieren", null, delegate { ExportCsv(); });
            W400ThemeManager.ApplyMenu(druckMenu);

            ContextMenuStrip helpMenu = new ContextMenuStrip();
            helpMenu.Items.Add("W-11-00-00 Hilfe und Dokumentation", null, delegate { ShowHelpCenter(); });
            helpMenu.Items.Add(new ToolStripSeparator());
            helpMenu.Items.Add("11.6 Feldkennungen und Feldhilfe", null, delegate { ShowFieldHelpOverview(); });
            helpMenu.Items.Add("11.7 Programm-Historie", null, delegate { ShowProgramHistory(); });
            helpMenu.Items.Add("11.8 Nach Updates suchen", null, delegate { CheckForUpdates(); });
            helpMenu.Items.Add("11.9 Qualitätsprüfung und Prüfbericht", null, delegate { ShowQualityAudit(); });
            helpMenu.Items.Add(new ToolStripSeparator());
            helpMenu.Items.Add("11.10 Info und Programmstand", null, delegate { ShowDevelopmentInfo(); });
            helpMenu.Items.Add("11.11 In eigener Sache", null, delegate { W5222StartupSecurity.ShowOwnMatter(this); });
            helpMenu.Items.Add("11.12 Rechtliches und Copyright", null, delegate { ShowW1703LegalNotice(); });
            helpMenu.Items.Add("11.13 Laufzeit und Freischaltung", null, delegate { ShowW1703LicenseDialog(); });
            W400ThemeManager.ApplyMenu(helpMenu);
            // The back button sits outside the 4x3 grid, in its own column, and is docked to fill
            // it.
            Button btnBack = MakeHeaderButton("← Zurück", delegate { NavigateBackToDashboard(); });
            btnBack.Name = "WMainHeaderBack";
            btnBack.AccessibleName = "Zurück zum vorherigen Menü";
            btnBack.AutoSize = false;
            btnBack.MinimumSize = Size.Empty;
            btnBack.Dock = DockStyle.Fill;
            btnBack.Margin = new Padding(0, 1, 4, 1);
            rows.Controls.Add(btnBack, 0, 0);

            Button btnMiMenu = MakeHeaderMenuButton("2.0 Mitglieder, Starts und Meldungen", miMenu);
            Button btnErgebnisMenu = MakeHeaderMenuButton("3.0 Ergebnisse und Auswertungen", ergebnisMenu);
            Button btnStammdatenMenu = MakeHeaderMenuButton("4.0 Katalogzentrum", stammdatenMenu);
            Button btnMobilMenu = MakeHeaderMenuButton("5.0 M-Daten, Import und Export", mobilMenu);
            Button btnAbschlussMenu = MakeHeaderMenuButton("6.0 Wettkampf abschließen und sichern", abschlussMenu);
            Button btnDruckMenu = MakeHeaderMenuButton("7.0 Druck, PDF und CSV", druckMenu);
            Button btnAnmeldungen = MakeHeaderButton("8.0 Einladungen und Vereinskommunikation", delegate { ShowW2007InvitationCenter(); });
            Button btnVereinsMenu = MakeHeaderMenuButton("9.0 Verwaltung", vereinsMenu);

            // The order of this list decides grid placement, row by row and four per row. There
            // are ten fixed entries, plus the optional certificate button, plus help: 11 or 12
            // buttons.
            List<Button> assembledButtons = new List<Button>(new[]
            {
                btnNew,btnSave,btnMiMenu,btnErgebnisMenu,btnStammdatenMenu,btnMobilMenu,
                btnAbschlussMenu,btnDruckMenu,btnAnmeldungen,btnVereinsMenu
            });
            if (btnCertificateCreator != null) assembledButtons.Add(btnCertificateCreator);
            Button btnHelpCenter = MakeHeaderMenuButton("11.0 Hilfe und Dokumentation", helpMenu);
            assembledButtons.Add(btnHelpCenter);
            for (int i = 0; i < assembledButtons.Count; i++)
            {
                Button currentButton = assembledButtons[i];
                // A null entry is skipped but still uses up its index, so its cell stays empty.
                if (currentButton == null) continue;
                currentButton.AutoSize = false;
                currentButton.MinimumSize = Size.Empty;
                currentButton.Dock = DockStyle.Fill;
                currentButton.Margin = new Padding(3, 1, 3, 1);
                // The cell is column i % 4, row i / 4. For example, help at index 11 lands in
                // column 3, row 2, and at index 10 when the certificate button is absent it lands
                // in column 2, row 2.
                headerMenu.Controls.Add(currentButton, i % 4, i / 4);
            }

            rows.Controls.Add(headerMenu, 1, 0);
            rows.SetRowSpan(headerMenu, 3);

            rowLeft.Controls.Add(rows, 0, 1);
            header.Controls.Add(rowLeft, 1, 0);

            // The array includes btnCertificateCreator, which is null when the certificate creator
            // is disabled.
            RegisterEdit(new Control[] { btnNew, btnSave, btnParameters, btnRestore, btnExcelTemplate, btnExcelImport, btnCustomDisciplines, btnCertificateCreator });
            return header;
        }

        /// <summary>
        /// Runs when the back button is clicked. If W1805ConfirmParticipantDraft returns false, the
        /// form stays open and the flag is left unchanged.
        /// </summary>
        private void NavigateBackToDashboard()
        {
            if (!W1805ConfirmParticipantDraft("zum vorherigen Menü zurückkehren"))
                return;

            // The flag is set before Close so that the closing path can tell a back navigation
            // apart from an ordinary close.
            dashboardBackNavigationRequested = true;
            Close();
        }

        /// <summary>
        /// Loads a header logo, or returns null when the name is blank, the file is missing, or any
        /// step throws. The header then drops the right column or shows an empty left box.
        /// </summary>
        private Image LoadHeaderImage(string fileName)
        {
            try
            {
                string fullPath;
                // A blank name or the right logo file name is resolved through
                // W1703RightLogo.Resolve within DataSubfolder. Any other name is taken relative to
                // the application base directory.
                if (string.IsNullOrWhiteSpace(fileName) || string.Equals(fileName, RightLogoFile, StringComparison.OrdinalIgnoreCase))
                    fullPath = W1703RightLogo.Resolve(DataSubfolder, fileName);
                else
                    fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath)) return null;
                // Image.FromFile keeps the file locked while the image lives. Both returned images
                // are built from sourceImage, which is then disposed by the using block, so the
                // returned image does not hold the file.
                using (Image sourceImage = Image.FromFile(fullPath))
                {
                    // Only the right logo goes through PrepareLogo, with the arguments 1600 and
                    // 1600. Other logos are copied unchanged into a new Bitmap.
                    if (string.Equals(fileName, RightLogoFile, StringComparison.OrdinalIgnoreCase))
                        return W1810LogoTransparency.PrepareLogo(sourceImage, 1600, 1600);
                    return new Bitmap(sourceImage);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The parameterless constructor opens the form as a normal window, not as a dashboard
        /// route host.
        /// </summary>
        public MainForm() : this(false)
        {
        }

        /// <summary>
        /// A dashboard route host stays alive between routes: closing it by the user or by
        /// "← Zurück" only hides it (OnFormClosing).
        /// </summary>
        internal MainForm(bool dashboardRoute)
        {
            // Both route flags take the constructor argument. The data, shared and license paths
            // all derive from DataSubfolder, with the license file placed inside the data
            // directory.
            dashboardRouteHostMode = dashboardRoute;
            dashboardReusableInstance = dashboardRoute;
            dataDirectory = W1703DataSeparation.DataRoot(DataSubfolder);
            dataFile = W1703DataSeparation.WCompetitionFile(DataSubfolder);
            sharedDataFile = W1703DataSeparation.SharedFile(DataSubfolder);
            licenseFile = Path.Combine(dataDirectory, "lizenz-w1703.dat");
            fieldToolTip = new ToolTip();
            editControls = new List<Control>();

            Text = W1703EditionConfig.ProductTitle + " – " + VersionText;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1024, 720);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Data, catalog and license state are loaded before any group is built, so the group
            // builders and NewCompetition below work with loaded data.
            InitializeW6400Operations();
            LoadData();
            LoadDisciplineCatalog();
            EvaluateLicense();

            printDocument = new PrintDocument();
            printDocument.PrintPage += PrintDocument_PrintPage;
            lblDemoBanner = new Label { Dock = DockStyle.Fill, MinimumSize = new Size(0, 30), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Tag = "NO_LOCALIZE" };
            lblStatus = new Label { Dock = DockStyle.Fill, MinimumSize = new Size(0, 28), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
            // mainLayout starts empty. Its grid is filled only by ApplyResponsiveLayout once a
            // handle exists.
            mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(6) };
            // The five group controls are built once and kept in fields. Layout passes only move
            // these same instances between grid cells.
            competitionGroupControl = BuildCompetitionGroup();
            disciplineGroupControl = BuildDisciplineGroup();
            entryGroupControl = BuildEntryGroup();
            participantGroupControl = BuildParticipantGridGroup();
            rankingGroupControl = BuildRankingGroup();
            // Header, demo banner, the five groups (arranged by ApplyResponsiveLayout), status line.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // BuildHeader runs after the groups are built, because it reads fields such as
            // fieldToolTip, which is set earlier in the constructor.
            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(lblDemoBanner, 0, 1);
            root.Controls.Add(mainLayout, 0, 2);
            root.Controls.Add(lblStatus, 0, 3);
            Controls.Add(root);

            // The initial competition and license state are applied after the whole control tree
            // exists, since they act on the built controls.
            RefreshHistory();
            NewCompetition(false);
            ApplyLicenseStateToUi();

            // The Shown handler runs once. It forces a full layout, starts synchronization, and
            // shows the expiry notice when the license put the form into read-only mode.
            Shown += delegate
            {
                ApplyResponsiveLayout(true);
                StartW6100Synchronization();
                if (licenseReadOnlyMode) ShowExpiredNotice();
            };
            // Resize passes force false, so most resizes only recompute row heights. The grid is
            // rebuilt only when the layout mode flips.
            Resize += delegate { ApplyResponsiveLayout(false); };
        }

        /// <summary>
        /// Called by W400ThemeManager.ShowDialogPrepared before the window is shown: the handle
        /// is created and the groups are arranged once, so the first paint shows the final layout.
        /// </summary>
        internal void PrepareForFirstDisplay()
        {
            // Runs at most once. A repeated or nested call returns at once because one of the two
            // flags is already set.
            if (initialDisplayPrepared || preparingInitialDisplay) return;
            // While this flag is set, ApplyResponsiveLayout rebuilds the series inputs
            // synchronously instead of through the timer.
            preparingInitialDisplay = true;
            try
            {
                // The handle is created here because ApplyResponsiveLayout returns early without
                // one.
                if (!IsHandleCreated) CreateHandle();
                ApplyResponsiveLayout(true);
            }
            finally
            {
                // initialDisplayPrepared is set even if the layout throws, so preparation is not
                // retried. Later rebuilds then go through the debounce timer.
                preparingInitialDisplay = false;
                initialDisplayPrepared = true;
            }
        }
    }
}
