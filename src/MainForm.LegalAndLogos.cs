/*
 * These partial form methods show a legal notice in the current UI language and run the licence
 * dialog for time-limited editions. They also write a hashed safety backup before an import, offer
 * left and right logo management, and edit the extension-module settings stored under the data
 * directory. The legal notice uses its own text for Greek and Russian. Other languages come from
 * six parallel arrays picked by a clamped language index. The licence dialog passes each entered
 * code to W1703LicenseManager. It then re-evaluates the licence and refreshes both the main UI and
 * its own status label. The settings dialog loads one settings object, changes it only when Save
 * is clicked, and writes it back through W1800Storage.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private void ShowW1703LegalNotice()
        {
            // Greek is checked before the index mapping below because the six-entry arrays have no
            // Greek slot. It builds its own full text with the same section order and returns
            // early.
            if (string.Equals(W500Localization.CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase))
            {
                string titleEl = ("Πνευματικά δικαιώματα, άδεια χρήσης και νομικές πληροφορίες");
                string textEl = (titleEl + "\r\n\r\n" +
                    "© 2026 Fenridor - Software – δημιουργός και κάτοχος των δικαιωμάτων. Με την επιφύλαξη παντός δικαιώματος.\r\n\r\n" +
                    "Έκδοση: " + W1703EditionConfig.EditionText + "\r\n" +
                    "Κάτοχος άδειας: " + W1703EditionConfig.LegalLicenseeName + "\r\n" +
                    "Διεύθυνση: " + W1703EditionConfig.FixedAddress + "\r\n\r\n" +
                    "Το λογισμικό, ο πηγαίος κώδικάς του, οι κατάλογοι, τα εγχειρίδια, τα γραφικά και η τεκμηρίωση προστατεύονται από τη νομοθεσία περί πνευματικών δικαιωμάτων. Απαγορεύεται η μη εξουσιοδοτημένη τροποποίηση, αναπαραγωγή, διανομή, δημοσίευση ή εμπορική χρήση.\r\n\r\n" +
                    "Όλα τα δεδομένα υποβάλλονται σε επεξεργασία τοπικά. Ο χρήστης είναι υπεύθυνος για τη νομιμότητα των καταχωρίσεων, τη δημιουργία αντιγράφων ασφαλείας και την τήρηση των εκάστοτε ισχυόντων αθλητικών κανονισμών. Στον βαθμό που επιτρέπεται από τον νόμο, αποκλείεται η ευθύνη για σφάλματα χειρισμού, απώλεια δεδομένων, εσφαλμένες καταχωρίσεις ή αποφάσεις αθλητικού δικαίου.\r\n\r\n" +
                    "Οι εξατομικευμένες εκδόσεις δεν επιτρέπεται ποτέ να χρησιμοποιούνται ως γενική βάση ανάπτυξης.");
                ShowTextPreview("10.00 " + titleEl, textEl);
                return;
            }
            // Russian is handled the same way as Greek, with an inline text and an early return,
            // so it never reaches the array lookup.
            if (string.Equals(W500Localization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
            {
                string titleRu = ("Авторское право, лицензия и правовая информация");
                string textRu = (titleRu + "\r\n\r\n" +
                    "© 2026 Fenridor - Software — автор и правообладатель. Все права защищены.\r\n\r\n" +
                    "Версия: " + W1703EditionConfig.EditionText + "\r\n" +
                    "Лицензиат: " + W1703EditionConfig.LegalLicenseeName + "\r\n" +
                    "Адрес: " + W1703EditionConfig.FixedAddress + "\r\n\r\n" +
                    "Программа, её исходные тексты, каталоги, руководства, графика и документация защищены авторским правом. Несанкционированное изменение, копирование, распространение, публикация или коммерческое использование запрещены.\r\n\r\n" +
                    "Все данные обрабатываются локально. Пользователь отвечает за законность ввода, резервные копии и соблюдение действующих спортивных регламентов. В пределах, допускаемых законом, ответственность за ошибки управления, потерю данных, неверный ввод или спортивные решения исключается.\r\n\r\n" +
                    "Персонализированные выпуски нельзя использовать как общую основу разработки.");
                ShowTextPreview("10.00 " + titleRu, textRu);
                return;
            }
            // Maps the UI language index onto the arrays, which are ordered German, English,
            // Dutch, French, Spanish, Portuguese. An index of 0 or below gives 0, and otherwise
            // the index minus one is clamped to 0..5. For example, 1 gives 0 (German), 2 gives 1
            // (English), and 9 gives 5 (Portuguese). Every array below must keep six entries in
            // this same order, or a language shows mixed text or the lookup goes out of range.
            int index = W500Localization.CurrentIndex <= 0 ? 0 : Math.Max(0, Math.Min(W500Localization.CurrentIndex - 1, 5));
            string[] titles = {
                "Urheberrecht, Lizenz und Rechtliches",
                "Copyright, licence and legal information",
                "Auteursrecht, licentie en juridische informatie",
                "Droits d’auteur, licence et informations juridiques",
                "Derechos de autor, licencia e información legal",
                "Direitos de autor, licença e informações legais"
            };
            string[] protection = {
                "Die Software, ihre Quelltexte, Kataloge, Handbücher, Grafiken und Dokumentationen sind urheberrechtlich geschützt. Unautorisierte Veränderung, Vervielfältigung, Weitergabe, Veröffentlichung oder kommerzielle Nutzung sind untersagt.",
                "The software, source code, catalogues, manuals, graphics and documentation are protected by copyright. Unauthorised modification, reproduction, distribution, publication or commercial use is prohibited.",
                "De software, broncode, catalogi, handleidingen, afbeeldingen en documentatie zijn auteursrechtelijk beschermd. Ongeoorloofde wijziging, reproductie, verspreiding, publicatie of commercieel gebruik is verboden.",
                "Le logiciel, les codes sources, catalogues, manuels, graphiques et documents sont protégés par le droit d’auteur. Toute modification, reproduction, diffusion, publication ou utilisation commerciale non autorisée est interdite.",
                "El software, el código fuente, los catálogos, los manuales, los gráficos y la documentación están protegidos por derechos de autor. Se prohíbe toda modificación, reproducción, distribución, publicación o uso comercial no autorizado.",
                "O software, o código-fonte, os catálogos, os manuais, os gráficos e a documentação estão protegidos por direitos de autor. É proibida qualquer alteração, reprodução, distribuição, publicação ou utilização comercial não autorizada."
            };
            string[] responsibility = {
                "Alle Daten werden lokal verarbeitet. Der Anwender ist für rechtmäßige Eingaben, Datensicherungen und die Beachtung der jeweils aktuellen Sportordnungen verantwortlich. Eine Haftung für Bedienfehler, Datenverlust, fehlerhafte Eingaben oder sportrechtliche Entscheidungen ist – soweit gesetzlich zulässig – ausgeschlossen.",
                "All data are processed locally. The user is responsible for lawful data entry, backups and compliance with the current sporting rules. To the extent permitted by law, no liability is accepted for operating errors, data loss, incorrect entries or sporting decisions.",
                "Alle gegevens worden lokaal verwerkt. De gebruiker is verantwoordelijk voor rechtmatige invoer, back-ups en naleving van de actuele sportreglementen. Voor zover wettelijk toegestaan wordt geen aansprakelijkheid aanvaard voor bedieningsfouten, gegevensverlies, onjuiste invoer of sportrechtelijke beslissingen.",
                "Toutes les données sont traitées localement. L’utilisateur est responsable de la légalité des saisies, des sauvegardes et du respect des règlements sportifs en vigueur. Dans la mesure permise par la loi, aucune responsabilité n’est assumée pour les erreurs d’utilisation, les pertes de données, les saisies incorrectes ou les décisions sportives.",
                "Todos los datos se procesan localmente. El usuario es responsable de que las entradas sean legales, de las copias de seguridad y del cumplimiento de los reglamentos deportivos vigentes. En la medida permitida por la ley, no se asume responsabilidad por errores de manejo, pérdida de datos, entradas incorrectas o decisiones deportivas.",
                "Todos os dados são processados localmente. O utilizador é responsável pela legalidade das introduções, pelas cópias de segurança e pelo cumprimento dos regulamentos desportivos em vigor. Na medida permitida por lei, não é assumida responsabilidade por erros de utilização, perda de dados, introduções incorretas ou decisões desportivas."
            };
            string[] personalized = {
                "Personalisierte Ausgaben dürfen niemals als allgemeine Entwicklungsgrundlage verwendet werden.",
                "Personalised editions must never be used as a general development basis.",
                "Gepersonaliseerde uitgaven mogen nooit als algemene ontwikkelingsbasis worden gebruikt.",
                "Les éditions personnalisées ne doivent jamais servir de base générale de développement.",
                "Las ediciones personalizadas nunca deben utilizarse como base general de desarrollo.",
                "As edições personalizadas nunca devem ser utilizadas como base geral de desenvolvimento."
            };
            string[] copyrightLine = {
                CopyrightText,
                "© 2026 Fenridor - Software – author and rights holder. All rights reserved.",
                "© 2026 Fenridor - Software – auteur en rechthebbende. Alle rechten voorbehouden.",
                "© 2026 Fenridor - Software – auteur et titulaire des droits. Tous droits réservés.",
                "© 2026 Fenridor - Software – autor y titular de los derechos. Todos los derechos reservados.",
                "© 2026 Fenridor - Software – autor e titular dos direitos. Todos os direitos reservados."
            };
            // The three label arrays follow the same language order as the text arrays, so one
            // index selects matching labels and paragraphs.
            string[] editionLabel = { "Ausgabe", "Edition", "Uitgave", "Édition", "Edición", "Edição" };
            string[] licenseeLabel = { "Lizenznehmer", "Licensee", "Licentiehouder", "Titulaire de licence", "Titular de la licencia", "Titular da licença" };
            string[] addressLabel = { "Adresse", "Address", "Adres", "Adresse", "Dirección", "Endereço" };
            string title = titles[index];
            // The order here matches the Greek and Russian branches, so every language shows the
            // same sections.
            string text = title + "\r\n\r\n" +
                copyrightLine[index] + "\r\n\r\n" +
                editionLabel[index] + ": " + W1703EditionConfig.EditionText + "\r\n" +
                licenseeLabel[index] + ": " + W1703EditionConfig.LegalLicenseeName + "\r\n" +
                addressLabel[index] + ": " + W1703EditionConfig.FixedAddress + "\r\n\r\n" +
                protection[index] + "\r\n\r\n" +
                responsibility[index] + "\r\n\r\n" +
                personalized[index];
            ShowTextPreview("10.00 " + title, text);
        }

        /// <summary>
        /// Editions that are not time-limited only get an information box saying they are
        /// permanently unlocked, and no dialog opens. Time-limited editions get a modal dialog with
        /// a status label, a masked code box, an apply button and a close button.
        /// </summary>
        private void ShowW1703LicenseDialog()
        {
            if (!W1703EditionConfig.TimeLimited)
            {
                W500Localization.ShowMessage(W500Localization.T("Diese Master-/Vollversion ist dauerhaft freigeschaltet."), W500Localization.T("Lizenzstatus"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The using block disposes the dialog and its child controls once the modal call below
            // returns.
            using (var form = new Form())
            {
                form.Text = W500Localization.T("Laufzeit und Freischaltung");
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(620, 260);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
                var info = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = LicenseStatusText(), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
                // UseSystemPasswordChar hides the unlock code as it is typed.
                var codeBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
                var apply = new Button { Text = W500Localization.T("Freischaltcode anwenden"), Dock = DockStyle.Fill, Height = 42, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                var close = new Button { Text = W500Localization.T("Schließen"), Dock = DockStyle.Fill, Height = 40 };

                // The dialog stays open after each attempt so several codes can be entered in
                // turn. Every result, including an invalid code, is followed by re-evaluation, a
                // UI refresh and a cleared input box.
                apply.Click += (s, e) =>
                {
                    // ApplyCode gets the form's licenseFile and the raw box text and answers with
                    // a result keyword. FULL means a permanent unlock. EXT1 and EXT2 both show the
                    // same 90-day extension message, and USED1 and USED2 share the already-used
                    // warning. ORDER means the second extension was tried before the first, and
                    // any other value, an empty one included, is reported as an invalid code.
                    var result = W1703LicenseManager.ApplyCode(licenseFile, codeBox.Text);
                    if (result == "FULL")
                        W500Localization.ShowMessage(W500Localization.T("Die Vollversion wurde dauerhaft freigeschaltet."));
                    else if (result == "EXT1" || result == "EXT2")
                        W500Localization.ShowMessage(W500Localization.T("Die Laufzeit wurde um weitere 90 Tage verlängert."));
                    else if (result == "USED1" || result == "USED2")
                        W500Localization.ShowMessage(W500Localization.T("Dieser Verlängerungscode wurde bereits verwendet."), W500Localization.T("Code bereits verwendet"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else if (result == "ORDER")
                        W500Localization.ShowMessage(W500Localization.T("Zuerst muss der erste Verlängerungscode verwendet werden."), W500Localization.T("Reihenfolge beachten"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        W500Localization.ShowMessage(W500Localization.T("Der Freischaltcode ist ungültig."), W500Localization.T("Ungültiger Code"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // EvaluateLicense must run before the next two calls, because
                    // ApplyLicenseStateToUi and LicenseStatusText read the licence state and
                    // readOnlyMode it produces. Swapping the order would show the status from
                    // before the code was applied.
                    EvaluateLicense();
                    ApplyLicenseStateToUi();
                    info.Text = LicenseStatusText();
                    codeBox.Clear();
                };
                close.Click += (s, e) => form.Close();

                // The panel has four rows, one per control, in top-to-bottom order: status, code
                // box, apply, close.
                panel.Controls.Add(info, 0, 0);
                panel.Controls.Add(codeBox, 0, 1);
                panel.Controls.Add(apply, 0, 2);
                panel.Controls.Add(close, 0, 3);
                form.Controls.Add(panel);
                // Shows the dialog modally through the theme manager, with this form passed in
                // alongside it.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Returns a short status line for the licence dialog. A missing licence state, or an
        /// edition that is not time-limited, is reported as a permanent full version. Read-only
        /// mode wins over the remaining days, so an expired licence shows the read-only text.
        /// Otherwise the days are appended, so 12 remaining days gives the translated "Laufzeit
        /// aktiv · 12 Tag(e) verbleibend".
        /// </summary>
        private string LicenseStatusText()
        {
            if (licenseState == null || !W1703EditionConfig.TimeLimited) return W500Localization.T("Dauerhafte Vollversion");
            if (readOnlyMode) return W500Localization.T("Laufzeit abgelaufen – Nur-Lesen");
            return W500Localization.T("Laufzeit aktiv") + " · " + licenseState.DaysRemaining.ToString() + " " + W500Localization.T("Tag(e) verbleibend");
        }

        /// <summary>
        /// Writes a full backup of data to an "Import-Sicherungen" folder under dataDirectory and
        /// returns its path. Beside it goes a sidecar text file with the hash string that
        /// SaveVerifiedFullBackup returned.
        /// </summary>
        private string CreateW1703ImportSafetyBackup()
        {
            try
            {
                // Both directories are created first, and CreateDirectory does nothing when they
                // already exist, so the first backup on a fresh install works too.
                Directory.CreateDirectory(dataDirectory);
                var folder = Path.Combine(dataDirectory, "Import-Sicherungen");
                Directory.CreateDirectory(folder);
                // The file name holds a timestamp down to milliseconds plus a dashless GUID. Two
                // backups made in the same millisecond therefore still get distinct files, and the
                // names sort by time.
                string path = Path.Combine(folder, "VOR-M-IMPORT-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".xml");
                string hash = W6100DataSafety.SaveVerifiedFullBackup(data, path);
                // The sidecar line is the hash, two spaces, then the bare file name, which is the
                // layout sha256sum-style checkers read. It is written as UTF-8 next to the XML
                // file, with ".sha256.txt" appended to the full name.
                File.WriteAllText(path + ".sha256.txt", hash + "  " + Path.GetFileName(path) + Environment.NewLine, Encoding.UTF8);
                return path;
            }
            catch (Exception ex)
            {
                // Any failure in creating folders, saving or hashing is rethrown as one
                // IOException. Its German message comes first, followed by the original message,
                // and the original exception is kept as the inner exception. A caller catching
                // IOException therefore also receives these failures.
                throw new IOException("Die automatische Sicherung vor dem M-Import konnte nicht erstellt werden. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Opens a hub titled "9.6" with two entries, one that opens the left-logo dialog and one
        /// that opens the right-logo dialog.
        /// </summary>
        private void ShowW1103LogoAdministration()
        {
            ShowW1805Hub("9.6 " + W1102LeftLogo.T("ManageLogos"), new[]
            {
                Tuple.Create<string,EventHandler>(W1102LeftLogo.T("ManageLeft"), (s,e)=>ShowW1103LeftLogoDialog()),
                Tuple.Create<string,EventHandler>(W500Localization.T("Rechtes Logo verwalten"), (s,e)=>ShowW1703RightLogoDialog())
            });
        }

        /// <summary>
        /// When W1102LeftLogo.CanEdit is false, only a locked notice is shown. Otherwise Yes lets
        /// the user pick a new logo and No removes the current one. A success message appears only
        /// when Choose or Remove returns true, and Cancel changes nothing.
        /// </summary>
        private void ShowW1103LeftLogoDialog()
        {
            if (!W1102LeftLogo.CanEdit) { W500Localization.ShowMessage(W1102LeftLogo.T("Locked"), W1102LeftLogo.T("ManageLeft"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var result = W500Localization.ShowMessage(W1102LeftLogo.T("ManagePrompt"), W1102LeftLogo.T("ManageLeft"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Yes && W1102LeftLogo.Choose(this, DataSubfolder)) W500Localization.ShowMessage(W1102LeftLogo.T("Saved"));
            else if (result == DialogResult.No && W1102LeftLogo.Remove(DataSubfolder)) W500Localization.ShowMessage(W1102LeftLogo.T("Removed"));
        }
        /// <summary>
        /// Gated by RightLogoEditable instead of the left logo's CanEdit. Yes confirms only when
        /// Choose returns true, and the new logo appears after a restart. No always calls Remove
        /// and always shows the removal message, because Remove's result is not checked here,
        /// unlike the left-logo dialog.
        /// </summary>
        private void ShowW1703RightLogoDialog()
        {
            if (!W1703EditionConfig.RightLogoEditable) { W500Localization.ShowMessage(W500Localization.T("Das rechte Logo ist in dieser Ausgabe fest hinterlegt."), W500Localization.T("Logo"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var result = W500Localization.ShowMessage(W500Localization.T("Ja: neues rechtes Logo auswählen.\r\nNein: vorhandenes rechtes Logo entfernen.\r\nAbbrechen: nichts ändern."), W500Localization.T("Rechtes Logo verwalten"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Yes && W1703RightLogo.Choose(this, DataSubfolder)) W500Localization.ShowMessage(W500Localization.T("Das rechte Logo wurde gespeichert. Es wird nach dem Neustart angezeigt."));
            else if (result == DialogResult.No) { W1703RightLogo.Remove(DataSubfolder); W500Localization.ShowMessage(W500Localization.T("Das rechte Logo wurde entfernt. Die Position bleibt frei editierbar.")); }
        }

        /// <summary>
        /// Reads the settings from dataDirectory on every call with no cached copy, so the answer
        /// reflects the last saved state.
        /// </summary>
        private bool IsW1800StarterExchangeEnabled()
        {
            return W1800Storage.LoadSettings(dataDirectory).StarterExchangeEnabled;
        }

        /// <summary>
        /// Settings are loaded once when the dialog opens and copied into the controls. Changes
        /// reach disk only through Save, so closing the dialog discards anything edited.
        /// </summary>
        private void ShowW1800FeatureSettings()
        {
            var settings = W1800Storage.LoadSettings(dataDirectory);
            using (var form = new Form())
            {
                form.Text = "W 2.0.0.0 - " + W500Localization.ProgramText("Erweiterungsmodule");
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(620, 330);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                // The layout has two columns split 44/56 and seven rows. The three checkboxes, the
                // hint and the button row span both columns, and rows 3 and 4 pair a right-aligned
                // label with its text box.
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = 7 };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
                var enabled = new CheckBox { Text = W1800Text.T("Funktionsbereich aktiv"), Checked = settings.StarterExchangeEnabled, Dock = DockStyle.Fill, AutoSize = true };
                var import = new CheckBox { Text = W1800Text.T("Import aktiv"), Checked = settings.StarterExchangeImportEnabled, Dock = DockStyle.Fill, AutoSize = true };
                var export = new CheckBox { Text = W1800Text.T("Export aktiv"), Checked = settings.StarterExchangeExportEnabled, Dock = DockStyle.Fill, AutoSize = true };
                var clubId = new TextBox { Text = settings.LocalClubId, Dock = DockStyle.Fill };
                var email = new TextBox { Text = settings.ReplyToEmail, Dock = DockStyle.Fill };
                panel.Controls.Add(enabled, 0, 0); panel.SetColumnSpan(enabled, 2);
                panel.Controls.Add(import, 0, 1); panel.SetColumnSpan(import, 2);
                panel.Controls.Add(export, 0, 2); panel.SetColumnSpan(export, 2);
                panel.Controls.Add(new Label { Text = W1800Text.T("Lokale Vereinskennung"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 3);
                panel.Controls.Add(clubId, 1, 3);
                panel.Controls.Add(new Label { Text = W1800Text.T("Antwort-E-Mail"), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 4);
                panel.Controls.Add(email, 1, 4);
                var hint = new Label { Text = W1800Text.T("Austausch-Hinweis"), Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
                panel.Controls.Add(hint, 0, 5); panel.SetColumnSpan(hint, 2);
                // With right-to-left flow the first control added sits furthest right, so Close
                // ends up on the right with Save to its left.
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                var save = MakeButton(W1800Text.T("Einstellungen speichern"), null, true);
                var close = MakeButton(W1800Text.T("Schließen"), null, false);
                close.Click += (s,e)=>form.Close();
                save.Click += (s,e)=>
                {
                    settings.StarterExchangeEnabled = enabled.Checked;
                    settings.StarterExchangeImportEnabled = import.Checked;
                    settings.StarterExchangeExportEnabled = export.Checked;
                    // A blank or whitespace-only club id is replaced by a new 32-character hex
                    // GUID, while any other entry is trimmed. Saving again with the field still
                    // blank would create yet another id.
                    settings.LocalClubId = string.IsNullOrWhiteSpace(clubId.Text) ? Guid.NewGuid().ToString("N") : clubId.Text.Trim();
                    settings.ReplyToEmail = email.Text.Trim();
                    // The settings are written before the confirmation and before the dialog
                    // closes. The message states that the menus only fully update the next time
                    // the main form opens.
                    W1800Storage.SaveSettings(dataDirectory, settings);
                    W500Localization.ShowMessage("Die Erweiterungseinstellungen wurden gespeichert. Menüs werden nach dem nächsten Öffnen der Hauptmaske vollständig aktualisiert.", "Einstellungen gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    form.Close();
                };
                actions.Controls.Add(close); actions.Controls.Add(save );
                panel.Controls.Add(actions, 0, 6); panel.SetColumnSpan(actions, 2);
                form.Controls.Add(panel);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
