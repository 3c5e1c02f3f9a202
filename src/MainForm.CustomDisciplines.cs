/*
 * Shows two modal dialogs: an editor for the records in data.CustomDisciplines, and a tabbed
 * certificate dialog. In the editor, the left list is filtered by owner scope and hidden state and
 * sorted naturally by code, and the right form edits one record. A captured local, selected, ties
 * the list selection to the save and hide handlers; null means the form describes a new record.
 * Save and hide take a snapshot of the whole AppData before changing anything and call SaveData.
 * On any exception they pass the snapshot to the recovery routine and then reset the list, the
 * form and the discipline choices. NextCustomCode proposes new codes from the highest trailing
 * number found in existing codes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Builds the editor dialog and shows it modally. Every control and handler lives only
        /// inside the using block, and the handlers share state through captured locals rather than
        /// fields.
        /// </summary>
        private void ShowCustomDisciplines()
        {
            // In read-only mode no dialog is built and the user sees only the expiry notice.
            if (readOnlyMode) { ShowExpiredNotice(); return; }

            using (Form dialog = new Form())
            {
                dialog.Text = W6400Text.T("CustomDisciplineEditor");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(1160, 650);
                dialog.MinimumSize = new Size(940, 560);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(dialog);
                // FixedPanel.Panel1 keeps the list side at its width when the dialog is resized,
                // so only the form side grows or shrinks.
                SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 335, FixedPanel = FixedPanel.Panel1 };
                // refresh reads index 0 as "only records submitted by the current customer" and
                // any other index as all custom records, so the order of the two items matters.
                ComboBox viewMode = new ComboBox { Dock = DockStyle.Top, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5F), Tag = "NO_LOCALIZE" };
                viewMode.Items.AddRange(new object[] { W6400Text.T("OnlyMine"), W6400Text.T("AllCustom") });
                viewMode.SelectedIndex = 0;
                CheckBox showHidden = new CheckBox { Dock = DockStyle.Top, Height = 32, Text = W6400Text.T("ShowHiddenDisciplines"), Padding = new Padding(4, 3, 0, 0), Tag = "NO_LOCALIZE" };
                ListBox list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), Tag = "NO_LOCALIZE" };
                split.Panel1.Padding = new Padding(10);
                split.Panel1.Controls.Add(list);
                split.Panel1.Controls.Add(showHidden);
                // Controls added later are docked first, so viewMode ends up at the very top,
                // showHidden sits below it, and the list fills the remaining space.
                split.Panel1.Controls.Add(viewMode);

                // The table has eight rows: six fixed 42 px field rows, a percent row that lets
                // the note box take the spare height, and a 58 px button row. With FixedSize,
                // adding a cell outside the 4 by 8 grid throws instead of growing the table.
                TableLayoutPanel table = new TableLayoutPanel { Name = "WCustomDisciplinesTable", Tag = "W5209-NoAutoScroll", Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 8, Padding = new Padding(12), GrowStyle = TableLayoutPanelGrowStyle.FixedSize, AutoScroll = false, AutoScrollMinSize = Size.Empty };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                for (int i = 0; i < 6; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                TextBox code = NewText(), name = NewText(); ComboBox weapon = NewCombo();
                weapon.Items.AddRange(new object[] { "Kurzwaffe", "Langwaffe", "Flinte", "Halbautomatische Flinte", "Druckluft", "Vorderlader" });
                W500Localization.SetToolTip(fieldToolTip, code,
                    "Kennung der eigenen Disziplin. Der Punkt ist das bevorzugte Trennzeichen, zum Beispiel K.23.LV. Leerzeichen, Bindestrich und Schrägstrich werden bei der Sortierung ebenfalls erkannt.");
                TextBox caliber = NewText(), distance = NewText();
                NumericUpDown series = NewNumber(1, 100, 1), shots = NewNumber(1, 500, 10), max = NewNumber(1, 100, 10);
                // One decimal place lets MaxPerShot hold values such as 10.9. Series and shots
                // stay whole numbers and are cast to int on save.
                max.DecimalPlaces = 1; TextBox time = NewText(), position = NewText(), target = NewText();
                TextBox note = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.None, WordWrap = true };
                AddCompactPairRow(table, 0, "", "Kürzel", code, "", "Waffenart", weapon);
                AddCompactWideRow(table, 1, "", "Bezeichnung", name);
                AddCompactPairRow(table, 2, "", "Kaliber", caliber, "", "Entfernung", distance);
                // A nested six-column table puts the three numeric fields and their labels into
                // row 3, which spans all four outer columns. The labels get fixed widths of 70,
                // 120 and 125 px, and the remaining width is split 33/33/34 among the inputs.
                TableLayoutPanel quadruple = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Margin = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
                quadruple.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70)); quadruple.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33)); quadruple.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); quadruple.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33)); quadruple.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125)); quadruple.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
                quadruple.Controls.Add(NewRightLabel("Serien"), 0, 0); quadruple.Controls.Add(series, 1, 0); quadruple.Controls.Add(NewRightLabel("Schüsse je Serie"), 2, 0); quadruple.Controls.Add(shots, 3, 0); quadruple.Controls.Add(NewRightLabel("Max. je Schuss"), 4, 0); quadruple.Controls.Add(max, 5, 0);
                table.Controls.Add(quadruple, 0, 3); table.SetColumnSpan(quadruple, 4);
                AddCompactPairRow(table, 4, "", "Zeit", time, "", "Anschlag", position);
                AddCompactWideRow(table, 5, "", "Scheibe", target);
                AddCompactWideRow(table, 6, "", "Bemerkung", note);
                TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, GrowStyle = TableLayoutPanelGrowStyle.FixedSize, AutoScroll = false, Margin = new Padding(0), Padding = new Padding(0) };
                for (int i = 0; i < 4; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                Button createNew = MakeButton(W6400Text.T("New"), null, false), save = MakeButton(W6400Text.T("Save"), null, true), hide = MakeButton(W6400Text.T("Hide"), null, false), back = MakeButton(W6400Text.T("Back"), null, false);
                back.Name = "WCustomDisciplinesBack";
                Button[] actionButtons = new[] { createNew, save, hide, back };
                for (int i = 0; i < actionButtons.Length; i++)
                {
                    Button buttonControl = actionButtons[i];
                    // Overrides the sizing that MakeButton applied so that each button fills its
                    // 25 % cell in the action row.
                    buttonControl.AutoSize = false;
                    buttonControl.MinimumSize = Size.Empty;
                    buttonControl.Dock = DockStyle.Fill;
                    buttonControl.Margin = new Padding(4, 3, 4, 3);
                    actions.Controls.Add(buttonControl, i, 0);
                }
                table.Controls.Add(actions, 0, 7); table.SetColumnSpan(actions, 4);
                Label identity = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(16, 7, 10, 4), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(55, 65, 81), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                SetW6400Help(viewMode, "TipDisciplineScope");
                SetW6400Help(showHidden, "TipShowHidden");
                SetW6400Help(list, "TipDisciplineEditorList");
                SetW6400Help(createNew, "TipDisciplineNew");
                SetW6400Help(save, "TipDisciplineSave");
                SetW6400Help(hide, "TipDisciplineHideAction");
                SetW6400Help(identity, "DefDisciplineId");
                // The table is added before the identity label, so the label is docked to the top
                // first and the table fills whatever space is left.
                split.Panel2.Controls.Add(table); split.Panel2.Controls.Add(identity); dialog.Controls.Add(split);
                // Shared by all handlers below. It is null while the form describes a new, unsaved
                // discipline.
                CustomDisciplineRecord selected = null;
                Action refresh = delegate
                {
                    list.Items.Clear();
                    // Null entries in the stored list are skipped here, and NextCustomCode treats
                    // them the same way.
                    IEnumerable<CustomDisciplineRecord> records = data.CustomDisciplines.Where(delegate(CustomDisciplineRecord x) { return x != null; });
                    if (viewMode.SelectedIndex == 0) records = records.Where(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer);
                    if (!showHidden.Checked) records = records.Where(delegate(CustomDisciplineRecord x) { return !x.Hidden; });
                    // Eigene Kurz-/Langkennung wird bewusst natürlich sortiert. Eine
                    // nur textliche Sortierung stellt K.150 vor K.15. Die gesamte
                    // Kennung von links nach rechts zerlegen, damit sowohl K.15.LV und
                    // K.15.LVapu als auch K.15/LLF, K.15 LLF und K.15-LLF folgende
                    // Zahlengruppen ebenfalls ihrem Wert nach statt nur textlich ordnen.
                    // Weitere Trennzeichen bleiben dafür erhalten und beeinflussen nur
                    // Gruppen gleichen Werts wie 007/LLF vor 7/LLF.
                    foreach (CustomDisciplineRecord record in records.OrderBy(delegate(CustomDisciplineRecord x) { return NaturalDisciplineSortKey(x.Code); }, StringComparer.OrdinalIgnoreCase).ThenBy(delegate(CustomDisciplineRecord x) { return x.Code; }, StringComparer.OrdinalIgnoreCase).ThenBy(delegate(CustomDisciplineRecord x) { return x.Name; }, StringComparer.CurrentCultureIgnoreCase)) list.Items.Add(record);
                    // The list shows each record's SelectionText property, not its ToString
                    // output.
                    list.DisplayMember = "SelectionText";
                };
                // Puts the form into the new-record state and proposes the next free F-code. Hide
                // is disabled because there is no record to act on.
                Action clear = delegate
                {
                    selected = null; code.Text = NextCustomCode(); name.Clear(); weapon.SelectedIndex = 0; caliber.Clear(); distance.Clear(); series.Value = 1; shots.Value = 10; max.Value = 10; time.Clear(); position.Clear(); target.Clear(); note.Clear(); identity.Text = W6400Text.F("NewOwnDiscipline", W1703EditionConfig.CustomerId); hide.Text = W6400Text.T("Hide"); hide.Enabled = false;
                };
                list.SelectedIndexChanged += delegate
                {
                    // Clearing the list also raises this event, and selected then becomes null. In
                    // that case the form is left unchanged.
                    selected = list.SelectedItem as CustomDisciplineRecord; if (selected == null) return;
                    W6400FreeDisciplineService.EnsureMetadata(selected);
                    code.Text = selected.Code; name.Text = selected.Name; weapon.Text = selected.WeaponType; caliber.Text = selected.Caliber; distance.Text = selected.Distance;
                    // Stored counts are clamped to the control bounds first, because
                    // NumericUpDown.Value throws for values outside Minimum to Maximum.
                    series.Value = Clamp(selected.SeriesCount, series.Minimum, series.Maximum); shots.Value = Clamp(selected.ShotsPerSeries, shots.Minimum, shots.Maximum); max.Value = Clamp(selected.MaxPerShot, max.Minimum, max.Maximum);
                    time.Text = selected.TimeText; position.Text = selected.Position; target.Text = selected.Target; note.Text = selected.Note;
                    // The origin part is appended only when OriginDisciplineId is not blank.
                    identity.Text = W6400Text.T("DisciplineIdLabel") + ": " + selected.DisciplineId + "\r\n" + W6400Text.T("CreatorLabel") + ": " + selected.OwnerCustomerId + (string.IsNullOrWhiteSpace(selected.OriginDisciplineId) ? "" : " · " + W6400Text.T("OriginLabel") + ": " + selected.OriginDisciplineId);
                    hide.Text = selected.Hidden ? W6400Text.T("ShowAgain") : W6400Text.T("Hide"); hide.Enabled = true;
                };
                createNew.Click += delegate { clear(); };
                save.Click += delegate
                {
                    if (string.IsNullOrWhiteSpace(code.Text) || string.IsNullOrWhiteSpace(name.Text)) { W500Localization.ShowMessage(W6400Text.T("EnterCodeAndName")); return; }
                    // edited is a new object that holds only the form values. RuleVersion is the
                    // one field copied over from the existing record.
                    CustomDisciplineRecord edited = new CustomDisciplineRecord { Code = code.Text.Trim(), Name = name.Text.Trim(), WeaponType = weapon.Text, Caliber = caliber.Text.Trim(), Distance = distance.Text.Trim(), SeriesCount = (int)series.Value, ShotsPerSeries = (int)shots.Value, MaxPerShot = max.Value, TimeText = time.Text.Trim(), Position = position.Text.Trim(), Target = target.Text.Trim(), Note = note.Text.Trim(), RuleVersion = selected == null ? "" : selected.RuleVersion };

                    string selectedSemanticHash = selected == null ? "" : W6400FreeDisciplineService.SemanticHash(selected);
                    string editSemanticHash = selected == null ? "" : W6400FreeDisciplineService.SemanticHash(edited);
                    // For a new record both hashes stay empty and contentChanged is false. The
                    // hashes are compared case-insensitively, so a change only in letter case is
                    // not treated as a change.
                    bool contentChanged = selected != null && !string.Equals(selectedSemanticHash, editSemanticHash, StringComparison.OrdinalIgnoreCase);
                    bool sourceWasForeign = selected != null && !W6400FreeDisciplineService.IsOwnedByCurrentCustomer(selected);
                    // A variant is only created when the source belongs to another customer and
                    // its content actually differs. Re-saving a foreign record without content
                    // changes takes the normal path.
                    bool foreignVariant = sourceWasForeign && contentChanged;
                    bool codeRenumbered = false;

                    // The selected record is not excluded in this check. Saving a changed foreign
                    // record under its own code is therefore a clash too, and the record gets a
                    // new code instead of an error. For example, if the highest trailing number is
                    // 3, the new code is F004.
                    if (foreignVariant && data.CustomDisciplines.Any(delegate(CustomDisciplineRecord x) { return x != null && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase); }))
                    {
                        edited.Code = NextCustomCode();
                        code.Text = edited.Code;
                        codeRenumbered = true;
                    }
                    // In the normal path, a code that collides with any record other than the one
                    // being edited stops the save.
                    if (!foreignVariant && data.CustomDisciplines.Any(delegate(CustomDisciplineRecord x) { return x != null && !object.ReferenceEquals(x, selected) && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase); }))
                    {
                        W500Localization.ShowMessage(W6400Text.T("CodeAlreadyExists"));
                        return;
                    }

                    // This snapshot is the rollback point if the mutation or SaveData throws.
                    AppData beforeDisciplineChange = CloneW1800AppData(data);
                    bool createdForeignVariant;
                    string saveMessage;
                    try
                    {
                        // SaveEditedRecord returns the record to select from now on. Its out flag
                        // decides which success message is shown.
                        selected = W6400FreeDisciplineService.SaveEditedRecord(data.CustomDisciplines, selected, edited, out createdForeignVariant);
                        SaveData();
                    }
                    catch (Exception ex)
                    {
                        string rollbackResult = RecoverW6400DisciplineMutation(beforeDisciplineChange, ex, "Freie-Disziplin-Bearbeitung");
                        // After a failed save, the list, the form and the selection are rebuilt
                        // from the recovered data so they don't show objects that are no longer in
                        // it.
                        selected = null;
                        refresh();
                        clear();
                        RefreshDisciplineChoices(true, false);
                        W500Localization.ShowMessage(dialog, W6400Text.T("DisciplineChangeFailed") + "\r\n\r\n" + ex.Message + rollbackResult, W6400Text.T("CustomDisciplineEditor"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // refresh clears the list, and that sets selected to null through the
                    // selection handler. The saved record is therefore kept here and selected
                    // again afterwards. Setting SelectedItem runs the handler again and reloads
                    // the form from the saved values.
                    CustomDisciplineRecord savedRecord = selected;
                    refresh();
                    selected = savedRecord;
                    list.SelectedItem = savedRecord;
                    RefreshDisciplineChoices(true, false);
                    saveMessage = createdForeignVariant ? W6400Text.T("ForeignVariantSaved") : W6400Text.T("CustomDisciplineSaved");
                    // Appends the automatically assigned code so the user learns that the entered
                    // code was replaced.
                    if (codeRenumbered) saveMessage += "\r\n\r\n" + W6400Text.F("AutomaticCodeAssigned", edited.Code);
                    W500Localization.ShowMessage(saveMessage);
                };
                hide.Click += delegate
                {
                    if (selected == null) return;
                    // The button toggles visibility. Only hiding asks for confirmation, and that
                    // prompt defaults to No.
                    bool restore = selected.Hidden;
                    if (!restore && W500Localization.ShowMessage(W6400Text.T("HideDisciplinePrompt"), W6400Text.T("HideDisciplineTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    AppData beforeVisibilityChange = CloneW1800AppData(data);
                    try
                    {
                        if (restore) W6400FreeDisciplineService.Restore(selected); else W6400FreeDisciplineService.Hide(selected);
                        SaveData();
                    }
                    catch (Exception ex)
                    {
                        string rollbackResult = RecoverW6400DisciplineMutation(beforeVisibilityChange, ex, "Freie-Disziplin-Sichtbarkeit");
                        selected = null;
                        refresh();
                        clear();
                        RefreshDisciplineChoices(true, false);
                        W500Localization.ShowMessage(dialog, W6400Text.T("DisciplineChangeFailed") + "\r\n\r\n" + ex.Message + rollbackResult, W6400Text.T("CustomDisciplineEditor"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // After a successful change the form returns to the new-record state, because
                    // a hidden record may drop out of the filtered list.
                    refresh(); clear(); RefreshDisciplineChoices(true, false);
                };
                back.Click += delegate { dialog.Close(); };
                // Changing the scope or the hidden filter discards the current selection, because
                // the selected record may no longer be listed.
                viewMode.SelectedIndexChanged += delegate { selected = null; refresh(); clear(); };
                showHidden.CheckedChanged += delegate { selected = null; refresh(); clear(); };
                // Fills the list and prepares an empty new-record form before the dialog first
                // appears.
                refresh(); clear(); W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }
        /// <summary>
        /// Scans all codes for a trailing run of digits and returns "F" plus the largest value plus
        /// one, padded to at least three digits. For example, codes K.23.LV (no trailing digits,
        /// ignored), F007 and K.150 give F151. An empty list gives F001, and 1000 gives F1001.
        /// Digit runs too large for int fail TryParse and are skipped.
        /// </summary>
        private string NextCustomCode()
        {
            int next = 0;
            foreach (CustomDisciplineRecord record in data.CustomDisciplines)
            {
                Match match = Regex.Match(record == null ? "" : (record.Code ?? ""), @"(\d+)$");
                int value;
                if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) next = Math.Max(next, value);
            }
            return "F" + (next + 1).ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns without a message when the feature is disabled. Otherwise any pending edits in
        /// the main form controls are written into the current record first, so the certificate
        /// pages work with up-to-date values; in read-only mode this step is skipped.
        /// </summary>
        private void ShowCertificateCreator()
        {
            if (!CertificateCreatorEnabled) return;
            if (current != null && !readOnlyMode) ReadControlsToCurrent();
            using (Form dialog = new Form())
            {
                dialog.Text = W500Localization.ProgramText("Urkunden und Teilnahmebescheinigungen – Eigentümerversion");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(1180, 820);
                dialog.MinimumSize = new Size(980, 700);
                TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F) };
                // Both pages receive the dialog itself as their owner.
                tabs.TabPages.Add(BuildAutomaticCertificatePage(dialog));
                tabs.TabPages.Add(BuildManualCertificatePage(dialog));
                dialog.Controls.Add(tabs); W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

    }
}
