/*
 * Handles the SMX exchange between mobile records and this form's data: it previews and confirms
 * incoming records, maps them to local disciplines, writes personal return packages, and switches
 * whether a shooter's external results count in the overall statistics.
 * W1101ConfirmExchangePreview finds the sending member, then collects a decision for each record
 * in a grid. It then assigns a local discipline to each applied record, using mappings learned
 * from stored sessions or asking the user through W1101ConfirmDisciplineMapping. For championship
 * records it also picks a shared competition id, using W1101ExternalEventKey.
 * W1101ExportMobileSelection writes to a temporary file, checks the checksum, and only then
 * replaces the target. W1101SetExternalStatistics backs up, snapshots, changes and saves the data,
 * and hands failures to W1101RecoverExchange.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        internal const string VersionText = "W-1.1.3.1";
        private const string InternalUpdateVersion = "7.10.1131.0";
        private const string CopyrightText = "© 2026 Fenridor - Software – Urheber und Rechteinhaber. Alle Rechte vorbehalten.";
        private const string DevelopmentShortText = "W-1.1.3.1 / A01131: Eine Demo für Installation, Freischaltung und Updates. M-Austausch, externe Wettkämpfe und persönliche Leistungsentwicklung.";
        private const int DemoDays = 45;

        private readonly string dataDirectory;
        private readonly string dataFile;
        private readonly string licenseFile;
        private AppData data;
        private CompetitionRecord current;
        private string selectedParticipantId;
        private W1703LicenseStatus licenseState;
        private bool licenseReadOnlyMode;
        private bool isLoadingControls;
        private bool hasUnsavedChanges;
        private bool dirtyTrackingEnabled;
        /// <summary>
        /// Set to true by W1101RecoverExchange when a recovery attempt itself throws, so the data
        /// is no longer left writable after a half-finished rollback.
        /// </summary>
        private bool dataWriteBlocked;
        private bool catalogLoadFailureShown;
        private bool profileSnapshotRefreshRequested;
        private bool suppressProfileApplication;
        private bool w1703FullVersion;
        private bool w1805SelectionGuard;
        private int printPageNumber;

        private ComboBox cmbHistory;
        private CheckBox chkDeleteCompetition;
        private Button btnDeleteCompetition;
        private ComboBox cmbVenueMode;
        private TextBox txtCompetitionName;
        private DateTimePicker dtCompetition;
        private ComboBox cmbHostClub;
        private ComboBox cmbGuestClub;
        private Label lblGuestClubs;
        private TableLayoutPanel pnlGuestClubs;
        private TextBox txtGuestClubSummary;
        private Button btnEditGuestClubs;
        private TextBox txtLocation;
        private TextBox txtDirector;
        private ComboBox cmbFederation;
        private ComboBox cmbType;
        private ComboBox cmbChampionship;
        private Label lblChampionship;
        private ComboBox cmbWeaponType;
        private ComboBox cmbDiscipline;
        private Label lblDiscipline;
        private ComboBox cmbDistance;
        private NumericUpDown numSeriesCount;
        private NumericUpDown numShotsPerSeries;
        private NumericUpDown numMaxPerShot;
        private TextBox txtProfileSummary;
        private Panel pnlProfileDetailOverlay;
        private Label lblProfileDetailText;
        private Button btnProfileInfoToggle;
        private W2309FixedInsetPanel profileButtonFrameHost;
        private Button btnProfileDetailClose;
        private System.Windows.Forms.Timer profileDetailCloseTimer;
        private Control disciplineBottomInfoPanel;
        private Label lblStandWarning;
        private TextBox txtStartNumber;
        private TextBox txtFirstName;
        private TextBox txtLastName;
        private ComboBox cmbParticipantClub;
        private Panel pnlSeriesValues;
        private TextBox txtCalculatedTotal;
        private CheckBox chkUseCorrectedTotal;
        private NumericUpDown numCorrectedTotal;
        private TextBox txtTotalCorrectionReason;
        private NumericUpDown numTieDistance;
        private CheckBox chkTieDistanceEntered;
        private NumericUpDown numManualPriority;
        private TextBox txtParticipantNote;
        private Button btnParticipantDetails;
        private DataGridView gridParticipants;
        private DataGridView gridRanking;
        private Label lblSummary;
        private Label lblStatus;
        private Label lblDemoBanner;
        private PrintDocument printDocument;
        private List<RankedRow> printRows;
        private int printRowIndex;

        private Button btnNew;
        private Button btnSave;
        private Button btnRestore;
        private Button btnParameters;
        private Button btnAddParticipant;
        private Button btnUpdateParticipant;
        private Button btnDeleteParticipant;
        private Button btnClearParticipant;
        private Button btnExcelTemplate;
        private Button btnExcelImport;
        private Button btnCustomDisciplines;
        private Button btnCertificateCreator;

        private bool w1101InputsPaused;
        private bool w1101LastClientHealthy;
        private TableLayoutPanel mainLayout;
        private TableLayoutPanel disciplineEntryTable;
        private Control competitionGroupControl;
        private Control disciplineGroupControl;
        private Control entryGroupControl;
        private Control participantGroupControl;
        private Control rankingGroupControl;
        private int lastSeriesPanelWidth;
        private bool initialDisplayPrepared;
        private bool preparingInitialDisplay;
        private bool applyingResponsiveLayout;
        private bool? lastResponsivePortraitOrNarrow;
        private System.Windows.Forms.Timer seriesRebuildTimer;
        private System.Windows.Forms.Timer w6100SyncTimer;
        private long w6100LoadedGeneration;
        private readonly bool dashboardRouteHostMode;
        private bool dashboardReusableInstance;
        private bool dashboardBackNavigationRequested;

        /// <summary>
        /// Internal entry point that only forwards to ShowW1101LicenseCenter, so callers outside
        /// the form reach the same license dialog.
        /// </summary>
        internal void ShowW1130LicenseCenter()
        {
            ShowW1101LicenseCenter();
        }

        /// <summary>
        /// Returns false when the user cancels the preview, a discipline mapping, an event merge
        /// question or the statistics question. Throws before any dialog opens if a record already
        /// belongs to another shooter. On success, each item's Apply, LocalDisciplineKey and
        /// ExternalCompetitionId reflect the user's choices. externalStatisticsChoice stays null
        /// unless the statistics question was actually asked.
        /// </summary>
        private bool W1101ConfirmExchangePreview(SmxJsonNode package, List<W1101ExchangePreview> items, out bool? externalStatisticsChoice)
        {
            externalStatisticsChoice = null;
            SmxJsonNode senderNode = package.Get("Sender");
            string senderId = SmxString(senderNode, "Id");
            string senderCode = SmxString(senderNode, "UserCode");
            string senderExternal = SmxString(senderNode, "ExternalId");
            // The sender is matched to a member by Id first, then by UserCode, then by ExternalId.
            // All comparisons ignore case, and each later step runs only while no member has been
            // found.
            MemberRecord resolvedMember = data.Members.FirstOrDefault(x => x != null && string.Equals(x.Id, senderId, StringComparison.OrdinalIgnoreCase));
            if (resolvedMember == null && !string.IsNullOrEmpty(senderCode))
            {
                resolvedMember = data.Members.FirstOrDefault(x => x != null && string.Equals(x.UserCode, senderCode, StringComparison.OrdinalIgnoreCase));
            }
            if (resolvedMember == null && !string.IsNullOrEmpty(senderExternal))
            {
                resolvedMember = data.Members.FirstOrDefault(x => x != null && string.Equals(x.ExternalId, senderExternal, StringComparison.OrdinalIgnoreCase));
            }
            // If an existing record carries a MemberId that differs from the resolved member, the
            // whole import is refused. The same happens when no member could be resolved and the
            // record has any MemberId. For example, an existing record with MemberId "X" and a
            // sender resolving to "Y" aborts the import.
            if (items.Any(x => x.Existing != null && !string.IsNullOrEmpty(x.Existing.MemberId) && (resolvedMember == null || !string.Equals(x.Existing.MemberId, resolvedMember.Id, StringComparison.OrdinalIgnoreCase))))
            {
                throw new InvalidDataException("Eine Datensatzkennung gehört bereits zu einem anderen Schützen. Der Import wurde abgebrochen.");
            }

            using (Form dialog = new Form { Text = W500Localization.ProgramText("SMX-Importvorschau"), Size = new Size(1040, 650), MinimumSize = new Size(760, 470), StartPosition = FormStartPosition.CenterParent })
            {
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Tag = "NO_LOCALIZE" };
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = W1101Text.T("Record"), ReadOnly = true });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = W1101Text.T("Date"), ReadOnly = true });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = W1101Text.T("Type"), ReadOnly = true });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = W1101Text.T("Preview"), ReadOnly = true });
                DataGridViewComboBoxColumn decisionColumn = new DataGridViewComboBoxColumn { Name = "Decision", HeaderText = W1101Text.T("Decision"), DisplayMember = "Value", ValueMember = "Key" };
                // The combo column stores the internal German keys as cell values and shows only
                // the localized text, so the decision checks below compare against these fixed
                // keys.
                decisionColumn.DataSource = new[]
                {
                    new KeyValuePair<string, string>("M-Stand", W1101Text.T("MVersion")),
                    new KeyValuePair<string, string>("W-Stand", W1101Text.T("WVersion")),
                    new KeyValuePair<string, string>("Überspringen", W1101Text.T("Skip"))
                };
                grid.Columns.Add(decisionColumn);

                foreach (W1101ExchangePreview item in items)
                {
                    // Conflict rows start with no decision, so the user must choose one. Other
                    // rows are preset to M-Stand when the item is already marked to apply, and to
                    // Überspringen otherwise.
                    int rowIndex = grid.Rows.Add(
                        SmxString(item.Incoming, "Id"),
                        SmxString(item.Incoming, "Date"),
                        SmxMobileTypeText(SmxString(item.Incoming, "Type")),
                        W500Localization.ProgramText(item.Status),
                        item.Conflict ? null : (item.Apply ? "M-Stand" : "Überspringen"));
                    grid.Rows[rowIndex].Tag = item;
                    grid.Rows[rowIndex].Cells["Status"].ToolTipText = W500Localization.ProgramText(item.Reason ?? "");
                    if (item.Conflict)
                    {
                        grid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.MistyRose;
                    }
                }

                FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, FlowDirection = FlowDirection.RightToLeft };
                Button cancelButton = new Button { Text = W500Localization.ProgramText("Abbrechen"), DialogResult = DialogResult.Cancel, AutoSize = true };
                Button confirmButton = new Button { Text = W500Localization.ProgramText("Vorschau bestätigen"), AutoSize = true };
                confirmButton.Click += (o, args) =>
                {
                    // Commits a combo edit that is still open, so the loop reads the value the
                    // user last picked rather than the previous one.
                    grid.EndEdit();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        string decision = Convert.ToString(row.Cells["Decision"].Value, CultureInfo.InvariantCulture);
                        // Any row without one of the three keys keeps the dialog open, because
                        // DialogResult is not set. Rows handled earlier in the loop have their
                        // Apply recomputed on the next click.
                        if (decision != "M-Stand" && decision != "W-Stand" && decision != "Überspringen")
                        {
                            W500Localization.ShowMessage("Bitte jeden Konflikt ausdrücklich entscheiden: M-Stand, W-Stand oder Überspringen.");
                            return;
                        }
                        W1101ExchangePreview preview = (W1101ExchangePreview)row.Tag;
                        // Only M-Stand applies the incoming record, and only when its status is
                        // not unchanged. W-Stand keeps the existing record, so it ends the same
                        // way as Skip, with Apply set to false.
                        preview.Apply = decision == "M-Stand" && preview.Status != "unverändert" && preview.Status != "unverändert/älter";
                    }
                    dialog.DialogResult = DialogResult.OK;
                };
                buttonPanel.Controls.Add(cancelButton);
                buttonPanel.Controls.Add(confirmButton);
                Label hint = new Label { Dock = DockStyle.Top, Height = 72, Padding = new Padding(12), Text = W500Localization.ProgramText("Neu, geändert, unverändert, zurückgezogen/gelöscht und Konflikte werden einzeln angezeigt. M-Stand übernimmt den eingehenden Datensatz; W-Stand erhält den vorhandenen. Eine Sicherung erfolgt vor jeder Übernahme."), AutoEllipsis = false };
                dialog.Controls.Add(grid);
                dialog.Controls.Add(hint);
                dialog.Controls.Add(buttonPanel);
                dialog.CancelButton = cancelButton;
                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK)
                {
                    return false;
                }
            }

            // The sender Id is kept for the member lookup before the statistics question further
            // down.
            string shooter = SmxString(package.Get("Sender"), "Id");
            Dictionary<string, string> knownMappings = new Dictionary<string, string>(StringComparer.Ordinal);
            // Builds a map from "disciplineId:semantic rule checksum" to a local discipline key,
            // using stored sessions only. A session counts only if its discipline still exists and
            // the hash of its stored rule snapshot still equals the checksum confirmed earlier.
            foreach (MobileSessionRecord session in data.MobileSessions.Where(x => x != null && !string.IsNullOrWhiteSpace(x.LocalDisciplineKey) && !string.IsNullOrWhiteSpace(x.SessionSnapshotJson)))
            {
                try
                {
                    SmxJsonNode snapshot = SmxJsonParser.Parse(session.SessionSnapshotJson);
                    if (!disciplines.ContainsKey(session.LocalDisciplineKey) || W1101Exchange.Hash(W1101Exchange.Canonical(snapshot.Get("ruleSnapshot"))) != session.ConfirmedRuleChecksum)
                    {
                        continue;
                    }
                    string ruleKey = SmxString(snapshot, "disciplineId") + ":" + W1101Exchange.SemanticRuleChecksum(snapshot);
                    string existingKey;
                    // Two sessions with the same rule key but different local disciplines mark
                    // that key with an empty string as ambiguous. Example: sessions mapping to "A"
                    // and then to "B" leave "", and a later "A" does not restore it, because ""
                    // differs from "A". An ambiguous key makes the user choose again below.
                    if (knownMappings.TryGetValue(ruleKey, out existingKey) && existingKey != session.LocalDisciplineKey)
                    {
                        knownMappings[ruleKey] = "";
                    }
                    else if (!knownMappings.ContainsKey(ruleKey))
                    {
                        knownMappings[ruleKey] = session.LocalDisciplineKey;
                    }
                }
                catch (InvalidDataException)
                {
                    // Unreadable stored snapshots are skipped for the mapping lookup.
                }
            }

            Dictionary<string, string> eventIds = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only records that will be applied get a discipline or competition assignment. This
            // only happens for extended packages, checked with W1101Exchange.IsExtended.
            foreach (W1101ExchangePreview preview in items.Where(x => x.Apply))
            {
                if (W1101Exchange.IsExtended(package))
                {
                    SmxJsonNode snapshot = preview.Incoming.Get("SessionSnapshot");
                    // A preset local discipline that no longer exists in the catalog is cleared,
                    // so the record goes through mapping again.
                    if (!string.IsNullOrEmpty(preview.LocalDisciplineKey) && !disciplines.ContainsKey(preview.LocalDisciplineKey))
                    {
                        preview.LocalDisciplineKey = "";
                    }
                    string mappingKey = SmxString(snapshot, "disciplineId") + ":" + W1101Exchange.SemanticRuleChecksum(snapshot);
                    if (string.IsNullOrWhiteSpace(preview.LocalDisciplineKey))
                    {
                        string mappedKey;
                        // A missing or ambiguous mapping opens the explicit mapping dialog, and
                        // cancelling it aborts the whole import. The answer is stored under the
                        // rule key, so later records with the same rules reuse it without asking
                        // again.
                        if (!knownMappings.TryGetValue(mappingKey, out mappedKey) || string.IsNullOrWhiteSpace(mappedKey))
                        {
                            mappedKey = W1101ConfirmDisciplineMapping(snapshot);
                            if (string.IsNullOrEmpty(mappedKey))
                            {
                                return false;
                            }
                            knownMappings[mappingKey] = mappedKey;
                        }
                    }
                    // When the record still has no discipline, knownMappings now holds a non-empty
                    // entry for mappingKey, either from a stored session or from the dialog just
                    // above.
                    if (string.IsNullOrWhiteSpace(preview.LocalDisciplineKey))
                    {
                        preview.LocalDisciplineKey = knownMappings[mappingKey];
                    }
                    // Championship records are grouped into one external competition. eventIds
                    // caches the chosen id per normalized event key for this import, so the merge
                    // question comes up at most once per event.
                    if (SmxString(snapshot, "type") == "meisterschaft")
                    {
                        string key = W1101ExternalEventKey(SmxString(snapshot, "eventName"), SmxString(snapshot, "date"), SmxString(snapshot, "eventLocation"), SmxString(snapshot, "eventOrganizer"));
                        string competitionId;
                        if (!eventIds.TryGetValue(key, out competitionId))
                        {
                            MobileSessionRecord existingEvent = data.MobileSessions.FirstOrDefault(x => x != null && x.Type == "meisterschaft" && !string.IsNullOrEmpty(x.ExternalCompetitionId) && W1101ExternalEventKey(x.EventName, x.Date, x.EventLocation, x.EventOrganizer) == key);
                            if (existingEvent != null)
                            {
                                DialogResult mergeAnswer = W500Localization.ShowMessage(W1101Text.F("MergeEventPrompt", existingEvent.EventName, existingEvent.Date, existingEvent.EventLocation, existingEvent.EventOrganizer), W1101Text.T("Route.external"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                                if (mergeAnswer == DialogResult.Cancel)
                                {
                                    return false;
                                }
                                // Yes joins the existing event's competition id and No starts a
                                // new one. The default button is No, so confirming by accident
                                // does not merge events.
                                competitionId = mergeAnswer == DialogResult.Yes ? existingEvent.ExternalCompetitionId : Guid.NewGuid().ToString("N");
                            }
                            else
                            {
                                competitionId = Guid.NewGuid().ToString("N");
                            }
                            eventIds[key] = competitionId;
                        }
                        // A record that already has an external competition id keeps it. Only
                        // records without one take the id chosen for the event.
                        preview.ExternalCompetitionId = preview.Existing != null && !string.IsNullOrEmpty(preview.Existing.ExternalCompetitionId) ? preview.Existing.ExternalCompetitionId : competitionId;
                    }
                }
            }

            // The statistics question is asked only when at least one applied record is a
            // championship. It is also skipped when the matched member already has a stored
            // preference.
            if (items.Any(x => x.Apply && SmxString(x.Incoming.Get("SessionSnapshot"), "type") == "meisterschaft"))
            {
                string userCode = SmxString(package.Get("Sender"), "UserCode");
                MemberRecord member = data.Members.FirstOrDefault(x => x.Id == shooter || (!string.IsNullOrEmpty(userCode) && x.UserCode == userCode));
                if (member == null || !member.ExternalResultsInOverallStatistics.HasValue)
                {
                    DialogResult statisticsAnswer = W500Localization.ShowMessage("Sollen die externen Wettkampfergebnisse dieses Schützen in seine vollständige Leistungsstatistik einbezogen werden?\n\nJa: einbeziehen.\nNein: getrennt anzeigen.\nDie Auswahl bleibt im Bereich Wettkämpfe außerhalb änderbar.", "Persönliche Leistungsstatistik", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (statisticsAnswer == DialogResult.Cancel)
                    {
                        return false;
                    }
                    // Yes gives true and No gives false. The value is only handed back to the
                    // caller, and this method does not store it on the member.
                    externalStatisticsChoice = statisticsAnswer == DialogResult.Yes;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a case- and whitespace-insensitive event identity by trimming, uppercasing and
        /// joining the four parts with "|", with null treated as empty. Example: " Pokal", "",
        /// "Halle ", null becomes "POKAL||HALLE|".
        /// </summary>
        private static string W1101ExternalEventKey(string name, string date, string location, string organizer)
        {
            return string.Join("|", new[] { name, date, location, organizer }.Select(x => (x ?? "").Trim().ToUpperInvariant()).ToArray());
        }

        /// <summary>
        /// Returns the key of the local discipline the user picked, or "" if the dialog was
        /// cancelled. The text box shows the incoming discipline code, its name and the canonical
        /// rule snapshot, so the user can compare them before choosing.
        /// </summary>
        private string W1101ConfirmDisciplineMapping(SmxJsonNode snapshot)
        {
            using (Form dialog = new Form { Text = W500Localization.ProgramText("Disziplin ausdrücklich zuordnen"), Size = new Size(820, 470), MinimumSize = new Size(640, 400), StartPosition = FormStartPosition.CenterParent })
            {
                TextBox details = new TextBox();
                details.Dock = DockStyle.Fill;
                details.Multiline = true;
                details.ReadOnly = true;
                details.ScrollBars = ScrollBars.Vertical;
                details.Tag = "NO_LOCALIZE";
                details.Text = "M: " + SmxString(snapshot, "disciplineCodeSnapshot") + " – " + SmxString(snapshot, "disciplineNameSnapshot") + "\r\n" + W1101Exchange.Canonical(snapshot.Get("ruleSnapshot")) + "\r\n\r\n" + W1101Text.T("MapHint");

                ComboBox catalog = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value", ValueMember = "Key", Height = 36 };
                // The list is sorted by federation and then by code. Each entry pairs a discipline
                // key with display text made of its federation and selection text.
                catalog.DataSource = disciplines
                    .OrderBy(x => x.Value.Federation)
                    .ThenBy(x => x.Value.Code)
                    .Select(x => new KeyValuePair<string, string>(x.Key, x.Value.Federation + " · " + x.Value.SelectionText))
                    .ToList();
                // No discipline is preselected, so the confirm button below does nothing until the
                // user has actively chosen an entry.
                catalog.SelectedIndex = -1;

                FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
                Button cancelButton = new Button { Text = W500Localization.ProgramText("Abbrechen"), AutoSize = true, DialogResult = DialogResult.Cancel };
                Button confirmButton = new Button { Text = W500Localization.ProgramText("Zuordnung bestätigen"), AutoSize = true };
                confirmButton.Click += (o, args) =>
                {
                    if (catalog.SelectedIndex >= 0)
                    {
                        dialog.DialogResult = DialogResult.OK;
                    }
                };
                buttonPanel.Controls.Add(cancelButton);
                buttonPanel.Controls.Add(confirmButton);
                dialog.Controls.Add(details);
                dialog.Controls.Add(catalog);
                dialog.Controls.Add(buttonPanel);
                dialog.CancelButton = cancelButton;

                if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK)
                {
                    return "";
                }
                KeyValuePair<string, string> selected = (KeyValuePair<string, string>)catalog.SelectedItem;
                return selected.Key;
            }
        }

        /// <summary>
        /// Writes the chosen sessions as a return package after a Yes/No confirmation and a file
        /// dialog. Any exception along the way, including a checksum mismatch, ends in an error
        /// message rather than being thrown to the caller.
        /// </summary>
        private void W1101ExportMobileSelection(IEnumerable<MobileSessionRecord> selection)
        {
            try
            {
                List<MobileSessionRecord> sessions = selection == null ? new List<MobileSessionRecord>() : selection.ToList();
                // The package gets a fresh package id and a UTC creation time.
                SmxJsonNode returnPackage = W1101Exchange.CreateReturn(sessions, Guid.NewGuid().ToString("N"), DateTime.UtcNow);
                // The confirmation text uses the number of sessions and the sender name and
                // shooter id of the first session. The default button is No.
                if (W500Localization.ShowMessage(W1101Text.F("ReturnPrompt", sessions.Count, sessions[0].SenderName, sessions[0].ExchangeShooterId), W1101Text.T("ReturnPackage"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                using (SaveFileDialog saveDialog = new SaveFileDialog { Filter = "SMX (*.smx)|*.smx", FileName = "W-M-Rueckpaket-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".smx", OverwritePrompt = true })
                {
                    if (saveDialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // The temporary file sits next to the target with a random suffix, so the
                    // target file is not touched until the written content has been checked.
                    string tempFile = saveDialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        // The UTF-8 encoding writes no byte order mark and throws on invalid
                        // bytes, both on writing and on reading back.
                        File.WriteAllText(tempFile, returnPackage.ToCompactJson(false), new UTF8Encoding(false, true));
                        // The file is read back and parsed, and its compact JSON is hashed again.
                        // The result must equal the stored Checksum field, otherwise an
                        // IOException aborts the export before the target is replaced.
                        SmxJsonNode written = SmxJsonParser.Parse(File.ReadAllText(tempFile, new UTF8Encoding(false, true)));
                        if (W1101Exchange.Hash(written.ToCompactJson(true)) != SmxString(written, "Checksum"))
                        {
                            throw new IOException("Prüfsumme der geschriebenen Datei stimmt nicht.");
                        }
                        // An existing target is swapped in with File.Replace, and a new target is
                        // created with File.Move. In both cases the temporary file is consumed.
                        if (File.Exists(saveDialog.FileName))
                        {
                            File.Replace(tempFile, saveDialog.FileName, null);
                        }
                        else
                        {
                            File.Move(tempFile, saveDialog.FileName);
                        }
                    }
                    finally
                    {
                        // After a successful replace or move, the temporary file no longer exists.
                        // This cleanup therefore only removes leftovers from a failed write or
                        // check.
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                    }
                    W500Localization.ShowMessage("Das persönliche SMX-Rückpaket wurde mit SHA-256-Prüfsumme gespeichert. Die gemeinsame M/W-Praxisfreigabe bleibt erforderlich.");
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message, "SMX-Rückpaket", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Does nothing in client mode or for a null member, and only shows a notice when the data
        /// is read-only. Otherwise it records the choice with a safety backup and a log entry, and
        /// saves.
        /// </summary>
        private void W1101SetExternalStatistics(MemberRecord member, bool include)
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            if (W6100MultiUser.ClientModeSelected || member == null)
            {
                return;
            }
            AppData snapshot = null;
            try
            {
                // The backup is made before the snapshot is taken. If creating the backup throws,
                // snapshot is still null, so W1101RecoverExchange attempts no rollback and only
                // the error text is shown.
                string backup = CreateW1703ImportSafetyBackup();
                // The snapshot captures the data before the member is changed. It is handed to the
                // recovery logic if the log entry or SaveData fails.
                snapshot = CloneW1800AppData(data);
                member.ExternalResultsInOverallStatistics = include;
                ImportLogRecord log = new ImportLogRecord();
                log.SourceSystem = "W";
                log.ImportType = "Externe Leistungsstatistik";
                // The log keeps the member id, the new setting and the backup reference, so the
                // change can be traced back to its backup.
                log.Details = "Schütze=" + member.Id + "; Einbeziehen=" + include.ToString() + "; Sicherung=" + backup;
                data.ImportLogs.Add(log);
                SaveData();
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message + W1101RecoverExchange(snapshot, ex, "Externe Leistungsstatistik"));
            }
        }

        /// <summary>
        /// Returns text to append to an error message: "" when there is no snapshot, otherwise the
        /// result of RecoverFailedDataMutation. If that recovery throws, writing is blocked and the
        /// failure is stored in dataLoadFailure before an explanatory suffix is returned.
        /// </summary>
        private string W1101RecoverExchange(AppData snapshot, Exception error, string operation)
        {
            if (snapshot == null)
            {
                return "";
            }
            try
            {
                return RecoverFailedDataMutation(snapshot, error, operation);
            }
            catch (Exception ex)
            {
                dataWriteBlocked = true;
                dataLoadFailure = operation + ": " + ex.Message;
                return "\n\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte. " + ex.Message;
            }
        }
    }
}
