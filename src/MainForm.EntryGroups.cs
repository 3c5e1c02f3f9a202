/*
 * Builds three group boxes for the main form: the W-03 entry editor, the W-04 participant grid and
 * the W-05 ranking grid. It also provides the shared dirty tracking: RegisterEdit attaches change
 * handlers, and each one funnels into MarkDirty. The entry editor is not docked. Delegates re-run
 * on Resize to size and place it by hand: fitEntryRows spreads height over nine fixed rows, and
 * positionEntryTable and positionActions clamp and centre the field table and the button block.
 * BuildEntryGroup also runs those delegates once itself, after every child control exists, so the
 * layout is right before the first resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// While true, MarkDirty ignores every change, so edits never raise the unsaved-changes
        /// flag.
        /// </summary>
        private bool readOnlyMode { get; set; }
        /// <summary>
        /// One tooltip instance shared by the W-03 fields; each hint is attached through
        /// W500Localization.SetToolTip.
        /// </summary>
        private readonly ToolTip fieldToolTip;
        /// <summary>
        /// Controls already wired by RegisterEdit. The Contains check there uses this list, so a
        /// control registered twice still gets only one dirty handler.
        /// </summary>
        private readonly List<Control> editControls;

        /// <summary>
        /// Builds a one-column shell with two fixed rows: 430 px for the field table and 120 px for
        /// the buttons. Because neither row auto-sizes, the buttons keep their place however the
        /// fields are laid out.
        /// </summary>
        private GroupBox BuildEntryGroup()
        {
            GroupBox entryGroup = MakeGroup("W-03  Schütze, Wertung/Mannschaft und Ergebnis eingeben");

            TableLayoutPanel entryShell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.White,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            entryShell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            entryShell.RowStyles.Add(new RowStyle(SizeType.Absolute, 430));
            entryShell.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            entryGroup.Controls.Add(entryShell);

            // W-03.80 buttons stay below W-03.70 in a container with fixed
            // rows and no AutoSize.
            Panel fieldScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = false,
                BackColor = Color.White,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            entryShell.Controls.Add(fieldScroll, 0, 0);

            // MakeFormTable returns a docked, auto-scrolling table with 40-px rows. The settings
            // that follow undo that, so the table has no scroll bar, is not docked and is sized
            // and placed only by fitEntryRows and positionEntryTable.
            TableLayoutPanel table = MakeFormTable(9);
            table.Name = "W03EntryTable";
            table.AccessibleName = "W-03 Eingabetabelle ohne interne Scrollleiste";
            table.AutoScroll = false;
            table.AutoScrollMinSize = System.Drawing.Size.Empty;
            table.Dock = DockStyle.None;
            table.AutoSize = false;
            table.Margin = new Padding(0);
            table.Padding = new Padding(4, 4, 4, 4);
            // Only a starting value; fitEntryRows overwrites Height with the sum of the row
            // heights.
            table.Height = 454;
            table.MinimumSize = new Size(0, 0);
            table.RowStyles.Clear();
            // The minimum heights sum to 4×34+58+60+58+42+46 = 400, which equals
            // minimumTableHeight below. The preferred heights sum to 4×38+60+66+62+42+48 = 430,
            // which equals preferredTableHeight.
            int[] minimumEntryRowHeights = new int[] { 34, 34, 34, 34, 58, 60, 58, 42, 46 };
            int[] preferredEntryRowHeights = new int[] { 38, 38, 38, 38, 60, 66, 62, 42, 48 };
            fieldScroll.Controls.Add(table);

            Action fitEntryRows = delegate
            {
                // The field table has its own compact-to-preferred policy
                // within the editor row, which is limited to 430 px.
                int minimumTableHeight = 400;
                int preferredTableHeight = 430;
                // Clamps the usable height to 400..430, taking 2 px off the viewport. Example: a
                // viewport height of 430 gives 428, so spare = 428 − 400 = 28 px.
                int assignedHeight = Math.Max(minimumTableHeight, Math.Min(preferredTableHeight, fieldScroll.ClientSize.Height - 2));
                int[] heights = (int[])minimumEntryRowHeights.Clone();
                int minimumTotal = 0;
                foreach (int height in heights) minimumTotal += height;
                int spare = Math.Max(0, assignedHeight - minimumTotal);

                // Give spare height first to the variable multi-line rows.
                int[] growOrder = new int[] { 4, 5, 6, 8, 0, 1, 2, 3 };
                // Hands out spare one pixel per row per pass, in growOrder, skipping rows that are
                // already at their preferred height. Row 7 is left out because its minimum and
                // preferred are both 42. Traced with spare 28: the first two passes give all eight
                // rows +1 each, leaving 12, and rows 4 and 8 are then full. Pass three gives 6 px
                // to rows 5, 6 and 0–3. Pass four does the same, filling row 6 and rows 0–3 and
                // leaving row 5 at 64 of 66. The progress flag ends the loop once no row can grow.
                bool progress = true;
                while (spare > 0 && progress)
                {
                    progress = false;
                    foreach (int row in growOrder)
                    {
                        if (spare <= 0) break;
                        if (heights[row] < preferredEntryRowHeights[row])
                        {
                            heights[row] += 1;
                            spare -= 1;
                            progress = true;
                        }
                    }
                }

                table.RowStyles.Clear();
                int total = 0;
                foreach (int height in heights)
                {
                    table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                    total += height;
                }
                // The table is not docked, so its height has to follow the rows by hand. Otherwise
                // rows would be cut off or leave a gap.
                table.Height = total;
            };

            Action positionEntryTable = delegate
            {
                // Width is clamped to 560..980 and the label column to 22 % of it, within
                // 130..210. Example: viewport 800 → available 786 → table 786 → label 172 → Left =
                // (800 − 786)/2 = 7. With a viewport of 500, the table stays 560 wide at Left 4
                // and reaches past the right edge; since AutoScroll is off, that part is clipped.
                int fieldViewportWidth = fieldScroll.ClientSize.Width;
                int availableTableWidth = Math.Max(180, fieldViewportWidth - 14);
                int tableWidth = Math.Max(560, Math.Min(980, availableTableWidth));
                int labelWidth = Math.Min(210, Math.Max(130, (int)(tableWidth * 0.22D)));

                // Height and Width are set first. The column styles are then cleared and rebuilt,
                // so this label width replaces whatever MakeFormTable's own Resize handler wrote
                // while those sizes changed.
                fitEntryRows();
                table.Width = tableWidth;
                table.Left = availableTableWidth >= tableWidth ? Math.Max(4, (fieldViewportWidth - tableWidth) / 2) : 4;
                table.Top = 0;
                table.ColumnStyles.Clear();
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                fieldScroll.AutoScrollMinSize = System.Drawing.Size.Empty;
            };
            // Every resize of the viewport re-runs the full fit: row heights, width, centring and
            // column widths.
            fieldScroll.Resize += delegate { positionEntryTable(); };

            txtStartNumber = NewText();
            txtStartNumber.Name = "W0310Startnummer";
            txtStartNumber.AccessibleName = "W-03.10 Startnummer";
            AddRow(table, 0, "W-03.10", "Startnummer", txtStartNumber);
            txtFirstName = NewText();
            txtFirstName.Name = "W0320Vorname";
            txtFirstName.AccessibleName = "W-03.20 Vorname";
            AddRow(table, 1, "W-03.20", "Vorname", txtFirstName);
            txtLastName = NewText();
            txtLastName.Name = "W0330Nachname";
            txtLastName.AccessibleName = "W-03.30 Nachname";
            AddRow(table, 2, "W-03.30", "Nachname", txtLastName);
            cmbParticipantClub = NewComboEditable();
            cmbParticipantClub.Name = "W0340Verein";
            cmbParticipantClub.AccessibleName = "W-03.40 Verein";
            AddRow(table, 3, "W-03.40", "Verein", cmbParticipantClub);

            pnlSeriesValues = new Panel { Dock = DockStyle.Fill, AutoScroll = false, Margin = new Padding(0), Padding = new Padding(2), BackColor = Color.FromArgb(226, 232, 240), BorderStyle = BorderStyle.None, AccessibleDescription = "W_NO_UNIFORM_FRAME" };
            // Rebuilds the series inputs only when the width has moved by 70 px or more since the
            // last rebuild, not on every pixel of a drag. Example: last 600, then 650 does
            // nothing, then 680 queues a rebuild and records 680. A zero width is ignored.
            pnlSeriesValues.Resize += delegate
            {
                int seriesViewportWidth = pnlSeriesValues.ClientSize.Width;
                if (seriesViewportWidth > 0 && Math.Abs(seriesViewportWidth - lastSeriesPanelWidth) >= 70)
                {
                    lastSeriesPanelWidth = seriesViewportWidth;
                    QueueSeriesValueRebuild();
                }
            };
            pnlSeriesValues.Name = "W0350Serienwerte";
            pnlSeriesValues.AccessibleName = "W-03.50 Ringe je Serie";
            AddRow(table, 4, "W-03.50", "Ringe je Serie", pnlSeriesValues);

            // Four columns: a 78-px label, the computed total (28 % of the free width), the 146-px
            // correction checkbox and the corrected value (72 %). In the second row the reason box
            // spans columns 1–3.
            TableLayoutPanel totalRing = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            totalRing.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
            totalRing.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));
            totalRing.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146f));
            totalRing.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72f));
            totalRing.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            totalRing.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            totalRing.Controls.Add(new Label { Text = "W-03.55.1 Berechnet", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(2) }, 0, 0);
            txtCalculatedTotal = NewText(); txtCalculatedTotal.ReadOnly = true; txtCalculatedTotal.BackColor = Color.White; txtCalculatedTotal.TextAlign = HorizontalAlignment.Center; txtCalculatedTotal.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold); totalRing.Controls.Add(txtCalculatedTotal, 1, 0);
            chkUseCorrectedTotal = new CheckBox { Text = "W-03.55.2 Korrektur", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = false, Font = new Font("Segoe UI", 8.25F, FontStyle.Regular), Margin = new Padding(6, 2, 2, 2) };
            totalRing.Controls.Add(chkUseCorrectedTotal, 2, 0);
            numCorrectedTotal = NewNumber(0, 999999, 0); numCorrectedTotal.DecimalPlaces = 2; numCorrectedTotal.Increment = 0.1M; totalRing.Controls.Add(numCorrectedTotal, 3, 0);
            totalRing.Controls.Add(new Label { Text = "W-03.55.3 Grund", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(2) }, 0, 1);
            txtTotalCorrectionReason = NewText(); totalRing.Controls.Add(txtTotalCorrectionReason, 1, 1); totalRing.SetColumnSpan(txtTotalCorrectionReason, 3);
            txtCalculatedTotal.Name = "W0355BerechneteGesamtringzahl"; txtCalculatedTotal.AccessibleName = "W-03.55.1 berechnete Gesamtringzahl";
            chkUseCorrectedTotal.Name = "W0355KorrekturAktiv"; chkUseCorrectedTotal.AccessibleName = "W-03.55.2 Korrektur aktiv";
            numCorrectedTotal.Name = "W0355Korrekturwert"; numCorrectedTotal.AccessibleName = "W-03.55.2 korrigierte Gesamtringzahl";
            txtTotalCorrectionReason.Name = "W0355Korrekturgrund"; txtTotalCorrectionReason.AccessibleName = "W-03.55.3 Korrekturgrund";
            AddRow(table, 5, "W-03.55", "Gesamtringzahl", totalRing);
            W500Localization.SetToolTip(fieldToolTip, txtCalculatedTotal, "Automatisch aus den eingegebenen Serienwerten berechnete Gesamtringzahl.");
            W500Localization.SetToolTip(fieldToolTip, chkUseCorrectedTotal, "Nur nach einer erneuten Auszählung aktivieren. Serienwerte bleiben unverändert; Korrekturwert, Grund und Zeitpunkt werden separat gespeichert.");
            W500Localization.SetToolTip(fieldToolTip, txtTotalCorrectionReason, "Pflichtangabe bei einer manuellen Korrektur, z. B. 'erneut ausgezählt'.");
            // Changing the checkbox first updates the correction fields through
            // UpdateTotalCorrectionUi. The other two handlers mark dirty only when tracking is on
            // and values are not being loaded.
            chkUseCorrectedTotal.CheckedChanged += delegate { UpdateTotalCorrectionUi(); if (!isLoadingControls) MarkDirty(); };
            numCorrectedTotal.ValueChanged += delegate { if (dirtyTrackingEnabled && !isLoadingControls) MarkDirty(); };
            txtTotalCorrectionReason.TextChanged += delegate { if (dirtyTrackingEnabled && !isLoadingControls) MarkDirty(); };
            // Called once here so the correction fields start out matching the unchecked box
            // before any data is loaded.
            UpdateTotalCorrectionUi();

            TableLayoutPanel decisionTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            decisionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            decisionTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            decisionTable.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            decisionTable.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            numTieDistance = NewNumber(0, 9999, 0); numTieDistance.DecimalPlaces = 2; numTieDistance.Increment = 0.1M;
            chkTieDistanceEntered = new CheckBox { Text = "W-03.61 erfasst", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(6, 2, 2, 2) };
            numManualPriority = NewNumber(0, 999, 0);
            decisionTable.Controls.Add(numTieDistance, 0, 0);
            decisionTable.Controls.Add(chkTieDistanceEntered, 1, 0);
            decisionTable.Controls.Add(new Label { Text = "W-03.62 Priorität", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Padding = new Padding(0, 0, 8, 0) }, 0, 1);
            decisionTable.Controls.Add(numManualPriority, 1, 1);
            numTieDistance.Name = "W0360Trefferlage"; numTieDistance.AccessibleName = "W-03.60 Trefferlage in Millimeter";
            chkTieDistanceEntered.Name = "W0361TrefferlageErfasst"; chkTieDistanceEntered.AccessibleName = "W-03.61 Trefferlage erfasst";
            numManualPriority.Name = "W0362Prioritaet"; numManualPriority.AccessibleName = "W-03.62 manuelle Priorität";
            AddRow(table, 6, "W-03.60", "Trefferlage / Entscheidung", decisionTable);
            W500Localization.SetToolTip(fieldToolTip, chkTieDistanceEntered, "Aktivieren, wenn die Trefferlage tatsächlich gemessen wurde. Dadurch ist auch 0,00 mm als gültiger Bestwert möglich.");
            W500Localization.SetToolTip(fieldToolTip, numManualPriority, "Nur bei weiterhin identischem Gleichstand verwenden: 1 ist besser als 2. 0 bedeutet keine manuelle Entscheidung.");
            // Any positive distance ticks "erfasst" by itself. A value of 0 never unticks it, so a
            // measured 0.00 mm can stay marked as entered. While values are being loaded, the
            // checkbox keeps its loaded state.
            numTieDistance.ValueChanged += delegate { if (!isLoadingControls && numTieDistance.Value > 0) chkTieDistanceEntered.Checked = true; };

            Label decisionHelp = new Label { Dock = DockStyle.Fill, Text = "Kleinerer mm-Wert ist besser. Bei identischen Werten kann die Priorität 1, 2, 3 ...\r\nden Gleichstand auflösen.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(30, 64, 175), Font = new Font("Segoe UI", 8.25F, FontStyle.Bold), AutoEllipsis = false, UseMnemonic = false, Padding = new Padding(4, 0, 4, 0) };
            // The help text spans both columns of row 7 and has no label. That row keeps a fixed
            // 42 px and is left out of growOrder.
            table.Controls.Add(decisionHelp, 0, 7);
            table.SetColumnSpan(decisionHelp, 2);
            txtParticipantNote = NewText();
            txtParticipantNote.Name = "W0370Bemerkung";
            txtParticipantNote.AccessibleName = "W-03.70 Bemerkung";
            txtParticipantNote.Margin = new Padding(3);
            AddRow(table, 8, "W-03.70", "Bemerkung", txtParticipantNote);

            Panel actionsHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0), Padding = new Padding(0) };
            entryShell.Controls.Add(actionsHost, 0, 1);
            // Three 36-px rows plus 2 px of padding top and bottom give 112 px, which fits the
            // 120-px action row of the shell.
            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.None, ColumnCount = 2, RowCount = 3, Margin = new Padding(0), Padding = new Padding(2), Height = 112, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            actionsHost.Controls.Add(actions);

            Action positionActions = delegate
            {
                // The button block is at least 260 and at most 820 px wide and is centred both
                // ways. Example: a host of 1000×120 gives width 820, Left (1000 − 820)/2 = 90 and
                // Top (120 − 112)/2 = 4.
                int availableActionWidth = Math.Max(260, actionsHost.ClientSize.Width - 12);
                actions.Width = Math.Min(820, availableActionWidth);
                actions.Left = Math.Max(4, (actionsHost.ClientSize.Width - actions.Width) / 2);
                actions.Top = Math.Max(0, (actionsHost.ClientSize.Height - actions.Height) / 2);
            };
            actionsHost.Resize += delegate { positionActions(); };

            btnAddParticipant = MakeButton("W-03.80 Schütze und Ergebnis hinzufügen", delegate { AddParticipant(); }, true);
            btnUpdateParticipant = MakeButton("W-03.81 Ausgewählten Eintrag speichern", delegate { UpdateParticipant(); }, false);
            btnDeleteParticipant = MakeButton("W-03.82 Ausgewählten Eintrag löschen", delegate { DeleteParticipant(); }, false);
            btnClearParticipant = MakeButton("W-03.83 Eingabefelder leeren", delegate { ClearParticipantFields(); }, false);
            btnParticipantDetails = MakeButton("W-03.84 Wertung und Mannschaft festlegen", delegate { ShowParticipantDetails(); }, false);
            btnAddParticipant.Name = "W03Hinzufuegen";
            btnUpdateParticipant.Name = "W03AenderungSpeichern";
            btnDeleteParticipant.Name = "W03Loeschen";
            btnClearParticipant.Name = "W03FelderLeeren";
            btnParticipantDetails.Name = "W03WertungMannschaft";
            // Every button fills its cell and shortens long text with an ellipsis, so the fixed
            // 36-px rows never grow.
            foreach (Button button in new Button[] { btnAddParticipant, btnUpdateParticipant, btnDeleteParticipant, btnClearParticipant, btnParticipantDetails })
            {
                button.AutoSize = false;
                button.AutoEllipsis = true;
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(3, 2, 3, 2);
                button.Padding = new Padding(8, 3, 8, 4);
                button.MinimumSize = new Size(0, 30);
                button.TextAlign = ContentAlignment.MiddleCenter;
                button.UseCompatibleTextRendering = true;
            }
            // Layout: the details button spans the top row; add and save share the middle row;
            // clear and delete share the bottom row.
            actions.Controls.Add(btnParticipantDetails, 0, 0);
            actions.SetColumnSpan(btnParticipantDetails, 2);
            actions.Controls.Add(btnAddParticipant, 0, 1);
            actions.Controls.Add(btnUpdateParticipant, 1, 1);
            actions.Controls.Add(btnClearParticipant, 0, 2);
            actions.Controls.Add(btnDeleteParticipant, 1, 2);
            btnDeleteParticipant.BackColor = Color.FromArgb(254, 226, 226);
            btnDeleteParticipant.ForeColor = Color.FromArgb(153, 27, 27);
            // Wires generic dirty tracking for the editable fields. The read-only computed total
            // and the series panel are not passed in.
            RegisterEdit(txtStartNumber, txtFirstName, txtLastName, cmbParticipantClub, chkUseCorrectedTotal, numCorrectedTotal, txtTotalCorrectionReason, numTieDistance, chkTieDistanceEntered, numManualPriority, txtParticipantNote);
            // The first layout and the first series inputs are built explicitly, because the
            // Resize handlers only react to later size changes.
            positionEntryTable();
            positionActions();
            RebuildSeriesValueInputs();
            return entryGroup;
        }

        /// <summary>
        /// The participant grid ends with a hidden Id column. Selecting a row is handled by
        /// ParticipantSelectionChanged.
        /// </summary>
        private GroupBox BuildParticipantGridGroup()
        {
            GroupBox group = MakeGroup("W-04  Teilnehmer und Ringe je Serie");
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label helpLabel = new Label { Dock = DockStyle.Fill, Text = "Zeile auswählen, um den Eintrag oben in W-03 zu bearbeiten. Nicht übernommene W-03-Eingaben werden vor dem Wechsel geschützt.", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 6, 0), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            layout.Controls.Add(helpLabel, 0, 0);
            gridParticipants = NewGrid();
            gridParticipants.BorderStyle = BorderStyle.None;
            gridParticipants.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            gridParticipants.Columns.Add("Start", "W-04.10  Startnr.");
            gridParticipants.Columns.Add("Name", "W-04.20  Schütze");
            gridParticipants.Columns.Add("Club", "W-04.30  Verein");
            gridParticipants.Columns.Add("ValueClass", "W-04.40  Wertungsklasse");
            gridParticipants.Columns.Add("Series", "W-04.50  Ringe je Serie");
            gridParticipants.Columns.Add("Total", "W-04.60  Gesamt");
            gridParticipants.Columns.Add("Tie", "W-04.70  Trefferlage mm");
            gridParticipants.Columns.Add("Id", "Id"); gridParticipants.Columns["Id"].Visible = false;
            gridParticipants.SelectionChanged += new EventHandler(ParticipantSelectionChanged);
            // The grid sits inside a W2309FixedInsetPanel, not directly in the layout cell.
            W2309FixedInsetPanel gridInset = new W2309FixedInsetPanel(1, 3, 1, 1, false);
            gridInset.AddContent(gridParticipants);
            layout.Controls.Add(gridInset, 0, 1);
            group.Controls.Add(layout);
            return group;
        }

        /// <summary>
        /// The column widths are set once and again on every resize of the ranking grid, so they
        /// follow its size.
        /// </summary>
        private GroupBox BuildRankingGroup()
        {
            GroupBox group = MakeGroup("W-05  Rangliste – höchste Ringzahl zuerst");
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            lblSummary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Padding = new Padding(4, 0, 0, 0) };
            layout.Controls.Add(lblSummary, 0, 0);
            gridRanking = NewGrid();
            gridRanking.BorderStyle = BorderStyle.None;
            gridRanking.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            gridRanking.Columns.Add("Place", "W-01-05-10  Platz");
            gridRanking.Columns.Add("Name", "W-01-05-20  Schütze");
            gridRanking.Columns.Add("Club", "W-01-05-30  Verein");
            gridRanking.Columns.Add("ValueClass", "W-01-05-40  Wertungsklasse");
            gridRanking.Columns.Add("Total", "W-01-05-50  Ringe");
            gridRanking.Columns.Add("Decision", "W-01-05-60  Gleichstand / Entscheidung");
            ConfigureNumberedHeaderGrid(gridRanking);
            ConfigureRankingColumnWidths(gridRanking);
            gridRanking.Resize += delegate { ConfigureRankingColumnWidths(gridRanking); };
            W2309FixedInsetPanel rankingInset = new W2309FixedInsetPanel(3, 3, 3, 1, false);
            rankingInset.AddContent(gridRanking);
            layout.Controls.Add(rankingInset, 0, 1);
            group.Controls.Add(layout);
            return group;
        }

        /// <summary>
        /// Skips null and already-registered controls, so each control gets at most one handler.
        /// The type checks are exclusive and TextBoxBase wins first. A control of none of these
        /// types is still listed but gets no handler. The handlers call MarkDirty unconditionally
        /// and rely on its guards.
        /// </summary>
        private void RegisterEdit(params Control[] controls)
        {
            foreach (Control control in controls)
            {
                if (control == null || editControls.Contains(control)) continue;
                editControls.Add(control);
                TextBoxBase text = control as TextBoxBase;
                ComboBox combo = control as ComboBox;
                NumericUpDown number = control as NumericUpDown;
                CheckBox check = control as CheckBox;
                DateTimePicker date = control as DateTimePicker;
                if (text != null) text.TextChanged += delegate { MarkDirty(); };
                else if (combo != null) combo.TextChanged += delegate { MarkDirty(); };
                else if (number != null) number.ValueChanged += delegate { MarkDirty(); };
                else if (check != null) check.CheckedChanged += delegate { MarkDirty(); };
                else if (date != null) date.ValueChanged += delegate { MarkDirty(); };
            }
        }

        /// <summary>
        /// Does nothing while tracking is off, while controls are being loaded or in read-only
        /// mode. Repeated calls just set the same flag and status text again.
        /// </summary>
        private void MarkDirty()
        {
            if (!dirtyTrackingEnabled || isLoadingControls || readOnlyMode) return;
            hasUnsavedChanges = true;
            UpdateStatus("Ungespeicherte Änderungen");
        }

        /// <summary>
        /// Every group uses the same bold 9-pt font, 10-px padding and white fill style.
        /// </summary>
        private GroupBox MakeGroup(string title)
        {
            return new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(10), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), BackColor = Color.White };
        }

        /// <summary>
        /// Each row starts at a fixed 40 px. The scroll minimum is rows×40 plus the vertical
        /// padding (8) plus 8, so 9 rows give 376.
        /// </summary>
        private TableLayoutPanel MakeFormTable(int rows)
        {
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows, Padding = new Padding(4), BackColor = Color.White, GrowStyle = TableLayoutPanelGrowStyle.FixedSize, AutoScroll = true, Margin = new Padding(0) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int row = 0; row < rows; row++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            t.AutoScrollMinSize = new Size(0, rows * 40 + t.Padding.Vertical + 8);
            t.Resize += delegate
            {
                // On resize, the label column becomes 31 % of the usable width, within 150..285.
                // Usable width subtracts the scroll-bar width and 12 px, with a floor of 440.
                // Example: a client width of 900 and a 17-px bar give 871, so the label column is
                // 270.
                int usableWidth = Math.Max(440, t.ClientSize.Width - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth - 12);
                int labelWidth = Math.Max(150, Math.Min(285, (int)(usableWidth * 0.31D)));
                t.ColumnStyles[0].Width = labelWidth;
            };
            W5209ResponsiveLayout.Attach(t);
            return t;
        }

        /// <summary>
        /// Forwards with an empty string as the code argument, for rows that have only a caption.
        /// </summary>
        private void AddRow(TableLayoutPanel table, int row, string label, Control control)
        {
            AddRow(table, row, "", label, control);
        }
    }
}
