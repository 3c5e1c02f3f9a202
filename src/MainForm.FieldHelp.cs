/*
 * Builds the labelled input rows, tooltips and click-to-open help used on the form, all keyed by
 * the German field label through one lookup, and optionally by a support id shown next to the
 * label. The factory methods give combo boxes, text boxes, number boxes, buttons and grids a
 * shared look, and the input controls all share one focus highlight. Grids whose header text
 * starts with an id such as "W-01-05-10" get a taller header painted in two lines: id above, label
 * below. A summary dialog lists every id with its translated name and help text. Loading app data
 * runs a verified backup load first and normalizes the result only when that load succeeds.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Puts the label in column 0 and the control in column 1 of the given row. SetSupportId
        /// runs after SetFieldHelp, so when a support id is given its combined id, name and help
        /// text is the last tooltip set on the control. With an empty id, only the plain help
        /// tooltip remains.
        /// </summary>
        private void AddRow(TableLayoutPanel table, int row, string supportId, string label, Control control)
        {
            table.Controls.Add(NewRightLabel(supportId, label), 0, row);
            table.Controls.Add(control, 1, row);
            SetFieldHelp(control, label);
            SetSupportId(control, supportId, label);
        }

        private Label NewRightLabel(string text)
        {
            return NewRightLabel("", text);
        }
        /// <summary>
        /// Help is looked up by the plain label text, never by the prefixed text shown. For
        /// example, id "W-01-01-40" and text "Datum" display as "W-01-01-40  Datum  [?]". A label
        /// without help text gets no "[?]", no help cursor, no tooltip and no click handler.
        /// UseMnemonic is off so an '&amp;' in a label shows as typed, and only "Ringe je Serie" is
        /// set in bold.
        /// </summary>
        private Label NewRightLabel(string supportId, string text)
        {
            string help = GetFieldHelp(text);
            string suffix = string.IsNullOrWhiteSpace(help) ? "" : "  [?]";
            string supportPrefix = string.IsNullOrWhiteSpace(supportId) ? "" : supportId + "  ";
            Label label = new Label
            {
                Text = supportPrefix + text + suffix,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 6, 0),
                AutoEllipsis = true,
                UseMnemonic = false,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 9, text == "Ringe je Serie" ? FontStyle.Bold : FontStyle.Regular),
                Cursor = string.IsNullOrWhiteSpace(help) ? Cursors.Default : Cursors.Help
            };
            if (!string.IsNullOrWhiteSpace(help))
            {
                W500Localization.SetToolTip(fieldToolTip, label, help);
                // The handler captures this call's help and text, so each label opens its own
                // message, titled with the field name.
                label.Click += delegate { W500Localization.ShowMessage(help, text, MessageBoxButtons.OK, MessageBoxIcon.Information); };
            }
            return label;
        }


        /// <summary>
        /// Matches the exact, case-sensitive German label. Any label not listed, including a
        /// translated or prefixed one, returns an empty string, which every caller here treats as
        /// "no help available".
        /// </summary>
        private string GetFieldHelp(string fieldName)
        {
            switch (fieldName)
            {
                case "Austragungsort":
                    return "Vereinsheim oder Auswärts. Die Auswahl steuert, welche Schießstände und Entfernungen angeboten werden.";
                case "Gespeichert":
                    return "Hier einen bereits gespeicherten Wettkampf auswählen. Zum endgültigen Löschen rechts 'zum Löschen' markieren.";
                case "Bezeichnung":
                    return "Eindeutiger Name des Wettkampfs, zum Beispiel 'Vergleichsschießen Verein A - Verein B'.";
                case "Datum":
                    return "Datum, an dem der Wettkampf stattfindet oder stattgefunden hat.";
                case "Veranstalter":
                    return "Verein, der den Wettkampf ausrichtet.";
                case "Gastgeber":
                    return "Gastgebender Verein. In personalisierten Vereinsversionen ist dieses Feld fest vorgegeben.";
                case "Gastverein":
                    return "Teilnehmender Gastverein. Bei einem internen Wettkampf kann das Feld leer bleiben.";
                case "Gastvereine":
                    return "Bei aktivierter Mehrvereinsfunktion werden hier alle zusätzlichen Gastvereine verwaltet. Der Gastgeber wird separat geführt.";
                case "Schießstand / Ort":
                    return "Name oder Ort des verwendeten Schießstands.";
                case "Wettkampfleitung":
                    return "Name der Person, die für Durchführung und Auswertung verantwortlich ist.";
                case "Verband":
                    return "Sportverband auswählen. Dadurch werden die passenden Disziplinen angeboten.";
                case "Art":
                    return "Training, Wettkampf oder Meisterschaft. Nur bei Meisterschaft wird zusätzlich die Meisterschaftsstufe eingeblendet.";
                case "Meisterschaft":
                    return "Stufe der Meisterschaft, zum Beispiel Kreis-, Landes- oder Deutsche Meisterschaft.";
                case "Waffenart":
                    return "Waffenart der Disziplin. Die Auswahl beeinflusst Disziplinen und verfügbare Entfernungen.";
                case "Disziplin":
                    return "Offizielle Disziplin auswählen oder eine eigene Disziplin eintragen. Hinterlegte Profilwerte werden automatisch übernommen.";
                case "Entfernung":
                    return "Schussentfernung. Bei offiziellen Disziplinen wird sie automatisch vorbelegt, bleibt bei Bedarf aber änderbar.";
                case "Wertung":
                    return "Serien = Anzahl der Serien; Schuss = Schüsse je Serie; Max = maximaler Ringwert je Schuss.";
                case "Profil":
                    return "Kurzbeschreibung der gewählten Disziplin mit Entfernung, Zeiten, Anschlag, Kalibern und Ablauf.";
                case "Startnummer":
                    return "Optionale Startnummer des Schützen für Listen und Ausdrucke.";
                case "Vorname":
                    return "Vorname des teilnehmenden Schützen.";
                case "Nachname":
                    return "Nachname des teilnehmenden Schützen.";
                case "Verein":
                    return "Verein des Schützen. Bereits verwendete Vereine werden zur Auswahl gespeichert.";
                case "Ringe je Serie":
                    return "Für jede Serie die erreichte Ringsumme eintragen. Die Gesamtwertung wird automatisch berechnet.";
                case "Trefferlage zur Mitte (mm)":
                    return "Nur bei Ringgleichstand nötig. Der kleinere Abstand zur Scheibenmitte erhält die bessere Platzierung.";
                case "Bemerkung":
                    return "Optionale Notiz zum Schützen oder Ergebnis, zum Beispiel Besonderheiten oder Entscheidungen.";
                case "Serien":
                    return "Anzahl der zu wertenden Serien.";
                case "Schuss":
                    return "Anzahl der Schüsse pro Serie.";
                case "Max":
                    return "Maximal möglicher Ringwert pro Schuss.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Does nothing for a null control or for a label without help, so no empty tooltip is ever
        /// set.
        /// </summary>
        private void SetFieldHelp(Control control, string fieldName)
        {
            if (control == null) return;
            string help = GetFieldHelp(fieldName);
            if (string.IsNullOrWhiteSpace(help)) return;
            W500Localization.SetToolTip(fieldToolTip, control, help);
        }

        /// <summary>
        /// Needs both a control and a non-blank support id. For id "W-01-01-40" and field "Datum"
        /// the accessible name becomes "W-01-01-40 Datum". The tooltip becomes "W-01-01-40 - Datum"
        /// followed by a line break and the help text, or just the first line when GetFieldHelp
        /// returns nothing.
        /// </summary>
        private void SetSupportId(Control control, string supportId, string fieldName)
        {
            if (control == null || string.IsNullOrWhiteSpace(supportId)) return;
            control.AccessibleName = supportId + " " + fieldName;
            string help = GetFieldHelp(fieldName);
            W500Localization.SetToolTip(fieldToolTip, control, supportId + " - " + fieldName + (string.IsNullOrWhiteSpace(help) ? "" : "\r\n" + help));
        }

        private Label NewInlineHelpLabel(string text)
        {
            return NewInlineHelpLabel("", text);
        }

        /// <summary>
        /// Unlike NewRightLabel, this always appends " [?]" and always uses the help cursor, even
        /// when GetFieldHelp finds no entry. A given support id goes on its own line above the
        /// text.
        /// </summary>
        private Label NewInlineHelpLabel(string supportId, string text)
        {
            string visibleText = string.IsNullOrWhiteSpace(supportId)
                ? text + " [?]"
                : supportId + Environment.NewLine + text + " [?]";
            Label label = new Label
            {
                Text = visibleText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(15, 23, 42),
                Cursor = Cursors.Help,
                AutoEllipsis = true,
                Padding = new Padding(3, 0, 3, 0),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };
            // The tooltip and the click message are still added only when help text exists for the
            // plain text.
            string help = GetFieldHelp(text);
            if (!string.IsNullOrWhiteSpace(help))
            {
                W500Localization.SetToolTip(fieldToolTip, label, help);
                label.Click += delegate { W500Localization.ShowMessage(help, text, MessageBoxButtons.OK, MessageBoxIcon.Information); };
            }
            return label;
        }

        /// <summary>
        /// Each entry is "id|German name". The German name is both translated for display and used
        /// untranslated as the key for GetFieldHelp.
        /// </summary>
        private void ShowFieldHelpOverview()
        {
            string[] entries = new string[] {
                "W-00-00-00|Kopfbereich und Hauptmenü",
                "W-00-00-10|Vereinslogo links",
                "W-00-00-20|Programmtitel und Versionsangabe",
                "W-00-00-30|Hauptmenüs 2.0 bis 11.0",
                "W-00-00-40|Schnellaktionen: Startseite, Neuer Wettkampf und Wettkampfdaten speichern",
                "W-00-00-50|Eigenes rechtes Logo",
                "W-00-00-81|Farbe",
                "W-00-00-82|Sprache",
                "W-01-01-10|Austragungsart",
                "W-01-01-20|Gespeicherter Wettkampf",
                "W-01-01-30|Bezeichnung",
                "W-01-01-40|Datum",
                "W-01-01-50|Gastgeber",
                "W-01-01-60|Gastvereine",
                "W-01-01-70|Schießstand / Ort",
                "W-01-01-80|Wettkampfleitung",
                "W-01-02-10|Verband",
                "W-01-02-20|Veranstaltungsart",
                "W-01-02-30|Meisterschaft",
                "W-01-02-40|Waffenart",
                "W-01-02-50|Disziplin",
                "W-01-02-60|Entfernung",
                "W-01-02-70|Wertung",
                "W-01-02-71|Serien",
                "W-01-02-72|Schüsse je Serie",
                "W-01-02-73|Max. Ringwert je Schuss",
                "W-01-02-80|Disziplinprofil",
                "W-01-02-81|Disziplinprofil vollständig anzeigen",
                "W-01-03-10|Startnummer",
                "W-01-03-20|Vorname",
                "W-01-03-30|Nachname",
                "W-01-03-40|Verein",
                "W-01-03-50|Ringe je Serie",
                "W-01-03-55|Gesamtringzahl",
                "W-01-03-56|Berechnete Gesamtringzahl",
                "W-01-03-57|Korrigierte Gesamtringzahl",
                "W-01-03-58|Korrekturgrund",
                "W-01-03-60|Trefferlage / Entscheidung",
                "W-01-03-61|Trefferlage erfasst",
                "W-01-03-62|Manuelle Priorität",
                "W-01-03-70|Bemerkung",
                "W-01-04-10|Teilnehmerliste: Startnummer",
                "W-01-04-20|Teilnehmerliste: Schütze",
                "W-01-04-30|Teilnehmerliste: Verein",
                "W-01-04-40|Teilnehmerliste: Wertungsklasse",
                "W-01-04-50|Teilnehmerliste: Ringe je Serie",
                "W-01-04-60|Teilnehmerliste: Gesamt",
                "W-01-04-70|Teilnehmerliste: Trefferlage",
                "W-01-05-10|Rangliste: Platz",
                "W-01-05-20|Rangliste: Schütze",
                "W-01-05-30|Rangliste: Verein",
                "W-01-05-40|Rangliste: Wertungsklasse",
                "W-01-05-50|Rangliste: Ringe",
                "W-01-05-60|Rangliste: Gleichstand / Entscheidung",
            };
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(W500Localization.ProgramText("Feldkennungen und Feldhilfe") + " - " + VersionText);
            sb.AppendLine();
            sb.AppendLine(W500Localization.ProgramText("Die Kennungen bleiben versionsübergreifend stabil. Neue Felder erhalten freie Zwischennummern; bestehende Kennungen werden nicht umnummeriert."));
            sb.AppendLine();

            foreach (string entry in entries)
            {
                // Limiting the split to two parts keeps a '|' inside the name intact. An entry
                // without '|' yields an empty name and so no help line.
                string[] parts = entry.Split(new char[] { '|' }, 2);
                string supportId = parts[0];
                string fieldName = parts.Length > 1 ? parts[1] : "";
                string translatedFieldName = fieldName;
                // The list prefixes are translated apart from the rest of the name. For example,
                // "Teilnehmerliste: Schütze" becomes ProgramText("Teilnehmerliste") + ": " +
                // ProgramText("Schütze"), so each piece can match a translation on its own.
                if (translatedFieldName.StartsWith("Teilnehmerliste: ", StringComparison.Ordinal))
                {
                    translatedFieldName = W500Localization.ProgramText("Teilnehmerliste") + ": " + W500Localization.ProgramText(translatedFieldName.Substring("Teilnehmerliste: ".Length));
                }
                else if (translatedFieldName.StartsWith("Rangliste: ", StringComparison.Ordinal))
                {
                    translatedFieldName = W500Localization.ProgramText("Rangliste") + ": " + W500Localization.ProgramText(translatedFieldName.Substring("Rangliste: ".Length));
                }
                else
                {
                    translatedFieldName = W500Localization.ProgramText(translatedFieldName);
                }
                sb.AppendLine(supportId + "  " + translatedFieldName);
                // The help key is the untranslated name with both list prefixes removed.
                // "Rangliste: Verein" looks up "Verein", and the German help text is then passed
                // through ProgramText for display.
                string help = GetFieldHelp(fieldName.Replace("Teilnehmerliste: ", "").Replace("Rangliste: ", ""));
                if (!string.IsNullOrWhiteSpace(help)) sb.AppendLine(W500Localization.ProgramText(help));
                sb.AppendLine();
            }

            // The using block disposes the dialog once the modal call returns. The text box is a
            // child control and is disposed with it.
            using (Form helpForm = new Form())
            {
                helpForm.Text = W500Localization.ProgramText("Feldkennungen / Feldhilfe - ") + VersionText;
                helpForm.StartPosition = FormStartPosition.CenterParent;
                helpForm.Size = new Size(820, 720);
                helpForm.MinimumSize = new Size(680, 520);
                // Read-only multiline text in a fixed-width font keeps the ids in a column and
                // lets the user select and copy them.
                TextBox tb = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Font = new Font("Consolas", 10),
                    Text = sb.ToString()
                };
                helpForm.Controls.Add(tb);
                W400ThemeManager.ShowDialogPrepared(helpForm, this);
            }
        }

        /// <summary>
        /// DropDownList lets the user pick only existing items. NewComboEditable differs only in
        /// allowing free typing.
        /// </summary>
        private ComboBox NewCombo()
        {
            ComboBox c = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard,
                Font = new Font("Segoe UI", 9.5F)
            };
            ApplyInputFocusStyle(c);
            return c;
        }

                private ComboBox NewComboEditable()
        {
            ComboBox c = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard,
                Font = new Font("Segoe UI", 9.5F)
            };
            ApplyInputFocusStyle(c);
            return c;
        }

        private TextBox NewText()
        {
            TextBox t = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5F)
            };
            ApplyInputFocusStyle(t);
            return t;
        }

        /// <summary>
        /// The initializer sets Minimum and Maximum before Value, so Value is checked against the
        /// new range. A value outside min..max makes the NumericUpDown throw an
        /// ArgumentOutOfRangeException.
        /// </summary>
        private NumericUpDown NewNumber(decimal min, decimal max, decimal value)
        {
            NumericUpDown n = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = min,
                Maximum = max,
                Value = value,
                TextAlign = HorizontalAlignment.Right,
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5F)
            };
            ApplyInputFocusStyle(n);
            return n;
        }


        /// <summary>
        /// A null argument is ignored. Undocking and anchoring only left and right lets a
        /// TableLayoutPanel stretch the box across its cell while leaving its height to the control
        /// itself. The small margin keeps it off the cell edges.
        /// </summary>
        private static void PrepareInlineNumber(NumericUpDown number)
        {
            if (number == null) return;
            number.Dock = DockStyle.None;
            number.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            number.Margin = new Padding(3, 2, 3, 2);
        }

        /// <summary>
        /// Each call attaches new Enter and Leave handlers, so it should run once per control. The
        /// highlight appears only for enabled controls while readOnlyMode is false, checked at the
        /// moment focus arrives. Leave always restores white and black, whatever the mode.
        /// </summary>
        private void ApplyInputFocusStyle(Control control)
        {
            control.Enter += delegate
            {
                if (control.Enabled && !readOnlyMode)
                {
                    control.BackColor = Color.FromArgb(255, 251, 220);
                    control.ForeColor = Color.Black;
                }
            };
            control.Leave += delegate
            {
                control.BackColor = Color.White;
                control.ForeColor = Color.Black;
            };
        }
        

        /// <summary>
        /// A null handler adds no click subscription, so the button can be wired later. primary
        /// picks the blue style with white text, otherwise grey with dark text.
        /// </summary>
        private Button MakeButton(string text, EventHandler handler = null, bool primary = false)
        {
            Button b = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                Padding = new Padding(8, 2, 8, 2)
            };
            b.FlatAppearance.BorderSize = 1;
            b.BackColor = primary ? Color.FromArgb(29, 78, 216) : Color.FromArgb(203, 213, 225);
            b.ForeColor = primary ? Color.White : Color.FromArgb(15, 23, 42);
            b.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            b.Click += handler;
            return b;
        }

        /// <summary>
        /// MinimumSize keeps AutoSize from shrinking the button below 32 pixels high. The
        /// left-aligned text with an ellipsis is cut off cleanly when the layout gives the button
        /// less width than its text.
        /// </summary>
        private Button MakeHeaderButton(string text, EventHandler handler, bool primary = false)
        {
            Button b = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(0, 32),
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                Tag = "NO_NUMBER",
                Padding = new Padding(8, 2, 8, 2),
                Margin = new Padding(3, 2, 3, 4),
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            b.FlatAppearance.BorderSize = 1;
            b.BackColor = primary ? Color.FromArgb(29, 78, 216) : Color.FromArgb(203, 213, 225);
            b.ForeColor = primary ? Color.White : Color.FromArgb(15, 23, 42);
            b.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            if (handler != null) b.Click += handler;
            return b;
        }

        /// <summary>
        /// The menu opens at the button's lower left corner, because the point is in button
        /// coordinates and y equals the button height. The button has no handler of its own.
        /// </summary>
        private Button MakeHeaderMenuButton(string text, ContextMenuStrip menu)
        {
            Button button = MakeHeaderButton(text + " ▼", null, false);
            button.Click += delegate { menu.Show(button, new Point(0, button.Height)); };
            return button;
        }

        /// <summary>
        /// EnableHeadersVisualStyles is turned off because, with visual styles on, WinForms ignores
        /// the custom header colours. The grid is display-only, with single full-row selection and
        /// columns filling the width.
        /// </summary>
        private DataGridView NewGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(148, 163, 184),
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle =
                {
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    BackColor = Color.FromArgb(30, 41, 59),
                    ForeColor = Color.White
                },
                DefaultCellStyle =
                {
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(15, 23, 42),
                    SelectionBackColor = Color.FromArgb(37, 99, 235),
                    SelectionForeColor = Color.White
                },
                AlternatingRowsDefaultCellStyle =
                {
                    BackColor = Color.FromArgb(241, 245, 249)
                }
            };
        }

        /// <summary>
        /// The fixed 54 pixel header gives room for both lines drawn by
        /// NumberedGridHeaderCellPainting: the id starts 4 pixels down and is 15 high, and the
        /// label starts at 19. The regex accepts ids like "W-01-05-10" or "W-05.2.1", then
        /// whitespace and the label. Only columns that already exist get the parsed pair cached in
        /// Tag, so columns are added first. Every call subscribes the paint handler again.
        /// </summary>
        private void ConfigureNumberedHeaderGrid(DataGridView grid)
        {
            if (grid == null) return;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 54;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 2, 6, 2);

            foreach (DataGridViewColumn column in grid.Columns)
            {
                var match = Regex.Match(column.HeaderText ?? string.Empty,
                    @"^((?:W-\d{2}-\d{2}-\d{2}|W-\d{2}(?:\.\d+)*))\s+(.+)$");
                if (match.Success)
                    column.Tag = Tuple.Create(match.Groups[1].Value, match.Groups[2].Value.Trim());
            }
            grid.CellPainting += NumberedGridHeaderCellPainting;
        }

        /// <summary>
        /// Runs only with at least six columns and a positive client width, for example not before
        /// layout while the width is still 0. FillWeight values are relative, so only their ratios
        /// count. Example: a 902 pixel grid gives available = 900. At 96 dpi, 8 mm is about 30.24
        /// pixels. Each of the four short columns gets max(48, 150 - 30.24) = 119.76. That leaves
        /// 420.96, of which "ValueClass" gets 36% (151.55) and "Decision" the rest (269.41). Column
        /// names not present are skipped.
        /// </summary>
        private static void ConfigureRankingColumnWidths(DataGridView grid)
        {
            if (grid == null || grid.Columns.Count < 6) return;
            int available = grid.ClientSize.Width - 2;
            if (available <= 0) return;
            int dpi = W2309DeviceDpi(grid);
            float panelMargin = (float)(8d * dpi / 25.4);
            float equalTextUnit = available / 6f;
            float shortWidth = Math.Max(48, equalTextUnit - panelMargin);
            float textAvailable = Math.Max(1, available - 4f * shortWidth);
            float wideWidth = textAvailable * 0.36F;
            float decisionWidth = textAvailable - wideWidth;

            foreach (string name in new[] { "Place", "Name", "Club", "Total" })
            {
                if (grid.Columns.Contains(name))
                    grid.Columns[name].FillWeight = shortWidth;
            }
            if (grid.Columns.Contains("ValueClass")) grid.Columns["ValueClass"].FillWeight = wideWidth;
            if (grid.Columns.Contains("Decision")) grid.Columns["Decision"].FillWeight = decisionWidth;
        }

        /// <summary>
        /// Only header cells of real columns are handled: RowIndex -1 is the header row, and
        /// ColumnIndex -1 is the top-left corner cell, which is skipped. The current header text is
        /// parsed first, so a header renamed after ConfigureNumberedHeaderGrid still shows its new
        /// label. The cached Tag is used only when the current text carries no id. Headers without
        /// either are left to default painting.
        /// </summary>
        private void NumberedGridHeaderCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex != -1 || e.ColumnIndex < 0) return;
            DataGridView grid = sender as DataGridView;
            if (grid == null || e.ColumnIndex >= grid.Columns.Count) return;
            DataGridViewColumn column = grid.Columns[e.ColumnIndex];
            Tuple<string, string> label = null;
            Match match = Regex.Match(column.HeaderText ?? string.Empty,
                @"^((?:W-\d{2}-\d{2}-\d{2}|W-\d{2}(?:\.\d+)*))\s+(.+)$");
            if (match.Success)
                label = Tuple.Create(match.Groups[1].Value, match.Groups[2].Value.Trim());
            if (label == null) label = column.Tag as Tuple<string, string>;
            if (label == null) return;

            // Only background and border come from the default painter. Setting Handled afterwards
            // stops the grid from also drawing the raw header text over the custom lines.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
            // An empty style colour falls back to the grid's header default, so the text never
            // uses the empty colour.
            Color foreColor = e.CellStyle.ForeColor.IsEmpty ? grid.ColumnHeadersDefaultCellStyle.ForeColor : e.CellStyle.ForeColor;
            Rectangle bounds = e.CellBounds;
            using (Font numberFont = new Font("Segoe UI", 7.5F, FontStyle.Regular))
            using (Font labelFont = new Font("Segoe UI", 9.25F, FontStyle.Bold))
            {
                // With numbering enabled, the id goes on a small first line and the label below
                // it. Otherwise only the label is drawn, using nearly the full height. Every text
                // rectangle is inset 7 pixels on each side and kept at least 8 pixels wide.
                if (W5210ControlNumbering.Enabled)
                {
                    Rectangle numberBounds = new Rectangle(bounds.Left + 7, bounds.Top + 4, Math.Max(8, bounds.Width - 14), 15);
                    Rectangle labelBounds = new Rectangle(bounds.Left + 7, bounds.Top + 19, Math.Max(8, bounds.Width - 14), Math.Max(18, bounds.Height - 22));
                    TextRenderer.DrawText(e.Graphics, label.Item1, numberFont, numberBounds, foreColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(e.Graphics, label.Item2, labelFont, labelBounds, foreColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    Rectangle labelBounds = new Rectangle(bounds.Left + 7, bounds.Top + 4, Math.Max(8, bounds.Width - 14), Math.Max(18, bounds.Height - 8));
                    TextRenderer.DrawText(e.Graphics, label.Item2, labelFont, labelBounds, foreColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
            }
            e.Handled = true;
        }

        
        /// <summary>
        /// When the verified backup load fails, it returns false at once. loaded and error are left
        /// exactly as TryLoadVerifiedFullBackup set them, and NormalizeLoadedData is skipped. On
        /// success the data is normalized before true is returned, so callers only ever receive
        /// normalized data.
        /// </summary>
        private bool TryLoadAppData(string path, out AppData loaded, out string error)
        {
            if (!W6100DataSafety.TryLoadVerifiedFullBackup(path, out loaded, out error))
                return false;
            NormalizeLoadedData(loaded);
            return true;
        }
    }
}
