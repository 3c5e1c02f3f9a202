/*
 * Exposes edition settings read from W1703EditionConfig, works out the licence and read-only
 * state, and shows a licence dialog. EvaluateLicense stores the licence state and the two
 * read-only flags on the form, where the rest of the class can read them. The dialog calls
 * EvaluateLicense again after each of its action buttons, then calls ApplyLicenseStateToUi and
 * rebuilds its own text, so the main window and the dialog both show the new state at once.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private DateTime w1101LastLicenseEvaluation;

        // The edition values come from W1703EditionConfig, which already folds in the activation.
        internal bool HasTimeLimit { get { return W1703EditionConfig.TimeLimited; } }
        internal string LicenseClub { get { return W1703EditionConfig.FixedName; } }
        internal string SoftwareClubId { get { return W1703EditionConfig.SoftwareOrganizationId; } }
        internal string FixedHostClub { get { return W1703EditionConfig.FixedHostClub; } }
        internal bool HostClubEditable { get { return W1703EditionConfig.HostClubEditable; } }
        internal string FixedDirector { get { return W1703EditionConfig.FixedDirector; } }
        internal bool DirectorEditable { get { return W1703EditionConfig.DirectorEditable; } }
        internal bool CertificateCreatorEnabled { get { return W1703EditionConfig.CertificateCreatorEnabled; } }
        internal bool CertificateLeftLogoEditable { get { return W1703EditionConfig.CertificateLeftLogoEditable; } }
        internal bool CertificateRightLogoEditable { get { return W1703EditionConfig.CertificateRightLogoEditable; } }
        internal string LeftLogoFile { get { return W1703EditionConfig.LeftLogoFile; } }
        internal string RightLogoFile { get { return W1703EditionConfig.DefaultRightLogoFile; } }
        internal string RightLogoTooltip { get { return W1703EditionConfig.RightLogoTooltip; } }
        internal string EditionText { get { return W1703EditionConfig.EditionText; } }
        internal string DataSubfolder { get { return W1703EditionConfig.DataSubfolder; } }

        /// <summary>
        /// Reads the demo clock and sets the read-only mode: an expired or rolled-back demo and a
        /// deactivated installation lock editing, and so does a W2 without its W1 connection.
        /// </summary>
        internal void EvaluateLicense()
        {
            // licenseState has to be set first, because both flags below are derived from it.
            licenseState = W1703LicenseManager.Evaluate(licenseFile);
            w1703FullVersion = licenseState.FullVersion;
            // This flag holds only the licence lock and is kept apart from readOnlyMode. For
            // example, with a valid licence on a client that may not write, licenseReadOnlyMode is
            // false while readOnlyMode is true.
            licenseReadOnlyMode = licenseState.IsExpired || W1101LicenseMove.IsDeactivated;
            // An expired or deactivated licence makes this true whatever the multi-user state.
            readOnlyMode = licenseReadOnlyMode || !W6100MultiUser.ClientWritesAllowed;
        }

        /// <summary>
        /// Shows the licence state with its remaining days and opens the activation guide and the
        /// activation dialog (profile, .lzmreq request, .wliz import).
        /// </summary>
        internal void ShowW1101LicenseCenter()
        {
            using (Form form = new Form { Text = W1101LicenseWords.Title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(680, 400), MinimumSize = new Size(520, 340), MinimizeBox = false, MaximizeBox = false, AutoScaleMode = AutoScaleMode.Dpi })
            {
                // Row 0 takes all the height that is left for the status text. Row 1 grows to fit
                // the buttons, which wrap onto further lines in a narrow window.
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12), Tag = "NO_LOCALIZE;NO_NUMBER" };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                TextBox info = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10F), Tag = "NO_LOCALIZE;NO_NUMBER" };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Tag = "NO_LOCALIZE;NO_NUMBER" };
                // The text is built again on every call, so it always shows the current state.
                // Null entries are filtered out, so the inactive line appears only when the
                // installation is deactivated. The empty string is kept and shows as a blank
                // separator line.
                Action refresh = () => info.Text = string.Join("\r\n", new[] {
                    W1130ActivationGuide.LicenseCenterStatusText(),
                    LicenseStatusText(),
                    W1101LicenseMove.IsDeactivated ? W1101LicenseWords.Inactive : null,
                    "",
                    W500Localization.T("Ausgabe") + ": " + W1703EditionConfig.EditionName + " · " + W500Localization.ProgramText(W1703EditionConfig.EditionText),
                    W1101LicenseWords.L("Lizenznehmer", "Лицензиат", "Licensee", "Licentiehouder", "Titulaire de la licence", "Titular de la licencia", "Titular da licença", "Κάτοχος άδειας") + ": " + W1703EditionConfig.LegalLicenseeName,
                    W500Localization.T("Arbeitsplätze") + ": " + W6320ProLicense.StatusText,
                    W1101LicenseWords.L("Installations-ID", "ID установки", "Installation ID", "Installatie-ID", "ID d’installation", "ID de instalación", "ID da instalação", "Αναγνωριστικό εγκατάστασης") + ": " + W6320ProLicense.InstallationId }.Where(line => line != null));
                // Every button made here runs the same steps after its action: evaluate the
                // licence, update the main window, then rebuild the dialog text.
                Action<string, Action> addButton = (text, action) =>
                {
                    Button button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(0, 38), Margin = new Padding(4), Tag = "NO_LOCALIZE;NO_NUMBER" };
                    button.Click += delegate
                    {
                        action();
                        // An import may have changed the state, so the demo clock and the main
                        // window follow at once.
                        EvaluateLicense();
                        ApplyLicenseStateToUi();
                        refresh();
                    };
                    buttons.Controls.Add(button);
                };
                // The activation dialog opens after the guide only when W1130ActivationGuide.Show
                // returns true.
                addButton(W1130GuideWords.T("Open"), () => { if (W1130ActivationGuide.Show(form)) W2000ActivationUi.Show(form); });
                addButton(W2000ActivationUi.Title, () => W2000ActivationUi.Show(form));
                // Close has no click handler, so closing does not evaluate the licence again. Its
                // DialogResult.Cancel ends the modal dialog.
                Button close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, MinimumSize = new Size(0, 38), Margin = new Padding(4), DialogResult = DialogResult.Cancel, Tag = "NO_LOCALIZE;NO_NUMBER" };
                buttons.Controls.Add(close);
                // As CancelButton, close also answers the Escape key.
                form.CancelButton = close;
                layout.Controls.Add(info, 0, 0);
                layout.Controls.Add(buttons, 0, 1);
                form.Controls.Add(layout);
                // Fills the text once before the dialog opens. Before this call the box is empty.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
