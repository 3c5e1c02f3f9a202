/*
 * Shows a modal dialog in which the user picks this workstation's network role and applies it
 * through W6100MultiUser. One shared refresh delegate rereads the configured role, the status text
 * and the server pairing code. It runs at start, after every radio change and after every apply,
 * so the window shows the current state. Apply branches on the checked radio. Local switches
 * server mode off, and server switches it on. On a W2 edition, client stores a pairing code and
 * connects. On any other edition, it records the switch to W2 for the next start through
 * StoreClientRoleForNextStart.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    partial class W400DashboardForm
    {
        /// <summary>
        /// Chooses how this PC takes part: local single workstation, server W1 (which shows its
        /// Arbeitsplatz-Code) or result workstation W2 (which takes the code and connects). A W1
        /// becomes W2 only through W1101RoleSetup after a verified full backup, from the next start.
        /// </summary>
        internal static void ShowNetworkRoleDialog(Form owner)
        {
            // The using block disposes the dialog and its controls once ShowDialogPrepared
            // returns.
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Netzwerkrolle");
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(560, 380);
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
                Label status = new Label { AutoSize = true, MaximumSize = new Size(530, 0), Font = new Font(form.Font, FontStyle.Bold) };
                RadioButton local = new RadioButton { AutoSize = true, Text = W500Localization.ProgramText("Lokaler Einzelplatz") };
                RadioButton server = new RadioButton { AutoSize = true, Text = W500Localization.ProgramText("Dieser Rechner fungiert als Server") + " (W1)" };
                RadioButton client = new RadioButton { AutoSize = true, Text = W500Localization.ProgramText("Ergebnis-Arbeitsplatz") + " (W2) – " + W1101RoleSetupWords.Title };
                Label codeHint = new Label { AutoSize = true, MaximumSize = new Size(530, 0), Text = W500Localization.ProgramText("Bitte den 16-stelligen Arbeitsplatz-Code eingeben, der am W-Server angezeigt wird.\r\nDer Code wird für diesen Windows-Benutzer verschlüsselt gespeichert.") };
                // Input is forced to upper case, so the code reaches SetClientPairingCode in one
                // letter case whatever the user types.
                TextBox code = new TextBox { Width = 240, MaxLength = 19, CharacterCasing = CharacterCasing.Upper, Font = new Font(FontFamily.GenericMonospace, 11f) };
                Label serverCode = new Label { AutoSize = true, Font = new Font(FontFamily.GenericMonospace, 14f, FontStyle.Bold) };
                FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
                Button close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, DialogResult = DialogResult.Cancel };
                Button apply = new Button { Text = W500Localization.ProgramText("Übernehmen"), AutoSize = true };
                buttons.Controls.Add(close);
                buttons.Controls.Add(apply);
                // Controls stack in this order in the single column; the button panel flows right
                // to left, so close, added first, ends up rightmost with apply to its left.
                foreach (Control control in new Control[] { status, local, server, client, codeHint, code, serverCode, buttons }) root.Controls.Add(control);
                form.Controls.Add(root);
                form.CancelButton = close;

                Action refresh = delegate
                {
                    W6100NetworkRole role = W6100MultiUser.ConfiguredRole;
                    status.Text = W500Localization.ProgramText(W6100MultiUser.StatusMessage ?? "");
                    // Radios are seeded from the stored role only while none is checked, so a
                    // pending choice survives later refreshes. Setting Checked fires
                    // CheckedChanged and re-enters refresh, and that nested call sees a checked
                    // radio and skips this block. On a W2 edition client is checked whatever role
                    // is stored.
                    if (!local.Checked && !server.Checked && !client.Checked)
                    {
                        local.Checked = role == W6100NetworkRole.Local;
                        server.Checked = role == W6100NetworkRole.Server;
                        client.Checked = role == W6100NetworkRole.Client || W1703EditionConfig.RequiresClientRole;
                    }
                    string display = W6100MultiUser.ServerPairingCodeDisplay;
                    serverCode.Text = string.IsNullOrEmpty(display) ? "" : W500Localization.ProgramText("Arbeitsplatz-Code") + ": " + display;
                    // A W2 edition cannot choose local or server, and the code hint and entry are
                    // shown only there and only while client is checked.
                    bool isW2 = W1703EditionConfig.RequiresClientRole;
                    local.Enabled = !isW2;
                    server.Enabled = !isW2;
                    codeHint.Visible = code.Visible = client.Checked && isW2;
                };
                EventHandler changed = delegate { refresh(); };
                local.CheckedChanged += changed;
                server.CheckedChanged += changed;
                client.CheckedChanged += changed;
                // message collects the text shown at the end; each branch fills it through an out
                // parameter or directly, and an exception replaces it with its own text.
                apply.Click += delegate
                {
                    string message = "";
                    try
                    {
                        form.Cursor = Cursors.WaitCursor;
                        if (local.Checked)
                        {
                            // Server mode is switched off only when it is running or configured;
                            // otherwise nothing changes and the current status is reported.
                            if (W6100MultiUser.IsServer || W6100MultiUser.ConfiguredRole == W6100NetworkRole.Server) W6100MultiUser.SetServerEnabled(false, out message);
                            else message = W6100MultiUser.StatusMessage;
                        }
                        else if (server.Checked)
                        {
                            W6100MultiUser.SetServerEnabled(true, out message);
                            // The pairing code is appended only when the server actually runs
                            // after the call.
                            if (W6100MultiUser.IsServer) message += "\r\n\r\n" + W500Localization.ProgramText("Arbeitsplatz-Code") + ": " + W6100MultiUser.ServerPairingCodeDisplay;
                        }
                        else if (W1703EditionConfig.RequiresClientRole)
                        {
                            // A new code is stored first; without one the stored code is used.
                            if (code.Text.Trim().Length == 0 || W6100MultiUser.SetClientPairingCode(code.Text, out message))
                                W6100MultiUser.SetClientEnabled(true, out message);
                        }
                        else
                        {
                            // The wait cursor is reset before the role-switch questions open,
                            // because those message boxes wait on the user.
                            form.Cursor = Cursors.Default;
                            // Checking client on an edition that is not W2 does not connect now;
                            // the result is the pending-switch text, or "" if either question is
                            // declined.
                            message = StoreClientRoleForNextStart(form);
                        }
                    }
                    catch (Exception ex) { message = ex.Message; }
                    finally { form.Cursor = Cursors.Default; }
                    // Refreshing after apply shows whether the change took effect; an empty or
                    // whitespace message, such as a declined role switch, shows no box at all.
                    refresh();
                    if (!string.IsNullOrWhiteSpace(message)) W500Localization.ShowMessage(form, message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
                // The first refresh runs before the dialog is shown, so the radios, status line
                // and code line are already set when it appears.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }

        /// <summary>
        /// W1 to W2: the data are saved as a verified full backup first, then the ROLLE marker is
        /// written after a second confirmation. Returns the text to show; "" when declined.
        /// </summary>
        private static string StoreClientRoleForNextStart(Form owner)
        {
            // Declining the first question returns "" before any data are loaded or any file is
            // written.
            if (W500Localization.ShowMessage(owner, W1101RoleSetupWords.Hint, W1101RoleSetupWords.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return "";
            AppData data = W6100MultiUser.LoadAuthoritativeData();
            string folder = Path.Combine(W1101Installation.ProductRoot, "Rollenwechsel-Sicherungen");
            Directory.CreateDirectory(folder);
            // The file name joins a millisecond timestamp and a new GUID, so two role-switch
            // backups do not share a name.
            string path = Path.Combine(folder, "VOR-W2-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".xml");
            // The returned hash is handed to StoreClientRole together with the path, so the role
            // marker refers to this exact backup.
            string hash = W6100DataSafety.SaveVerifiedFullBackup(data, path);
            // Declining here leaves the backup file on disk but writes no role marker.
            if (W500Localization.ShowMessage(owner, W1101RoleSetupWords.Confirm, W1101RoleSetupWords.ConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return "";
            // The marker is written only after both confirmations and a finished backup; the
            // returned text tells the user the change waits for the next start.
            W1101RoleSetup.StoreClientRole(W1101Installation.ProductRoot, path, hash);
            return W1101RoleSetupWords.PendingMessage;
        }
    }
}
