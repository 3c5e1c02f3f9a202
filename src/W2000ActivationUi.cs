/*
 * Runs the activation dialog for the W1 role. It loads the stored customer profile into editable
 * boxes and lets the user save those details, create a request, export it as a .lzmreq file, hand
 * it over by email or WhatsApp, confirm sending and import a signed .wliz licence. All stored data
 * goes through a W2000ActivationRequestStore rooted at the edition's data folder. Most buttons
 * reload the pending request from that store before acting, and every successful click ends with a
 * status refresh. ImportLicense asks for confirmation before importing a BS-LIZENZ-5 licence aimed
 * at this installation, then marks the matching pending request as activated; other licence files
 * go straight to W6320Activation.ImportFile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static class W2000ActivationUi
    {
        /// <summary>
        /// Marker stored in the Tag of the layout panels, labels, text boxes and buttons this
        /// dialog builds.
        /// </summary>
        const string NoLocalize = "NO_LOCALIZE;NO_NUMBER";
        /// <summary>
        /// Plain-text file under Root that holds the provider's activation email address;
        /// ReadRecipient loads it and SaveRecipient overwrites it.
        /// </summary>
        const string RecipientFileName = "freischalt-email.txt";
        /// <summary>
        /// Target opened through the shell for the WhatsApp route; no request data is added to it,
        /// so the user attaches the exported file by hand.
        /// </summary>
        const string WhatsAppUrl = "https://wa.me/490000000000";

        /// <summary>
        /// Forwards the translation list to W1101LicenseWords.L; every call in this class passes
        /// eight texts in the order German, Russian, English, Dutch, French, Spanish, Portuguese,
        /// Greek.
        /// </summary>
        internal static string L(params string[] values) { return W1101LicenseWords.L(values); }

        /// <summary>
        /// Used as the dialog caption and as the caption of every message box raised here.
        /// </summary>
        internal static string Title
        {
            get { return L("Freischaltung und Kundendaten", "Активация и данные клиента", "Activation and customer details", "Activering en klantgegevens", "Activation et coordonnées", "Activación y datos del cliente", "Ativação e dados do cliente", "Ενεργοποίηση και στοιχεία πελάτη"); }
        }

        /// <summary>
        /// Resolved again on every read from the edition's data subfolder, so each store and
        /// recipient-file access uses the current location.
        /// </summary>
        static string Root
        {
            get { return W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder); }
        }

        /// <summary>
        /// Returns the club name when club is true, otherwise the street and place from the stored
        /// profile of the verified identity. It returns fallback when there is no verified
        /// identity, when the edition requires the client role, or when loading the profile throws.
        /// </summary>
        internal static string ContactValue(bool club, string fallback)
        {
            W2000LicensedIdentity identity = W6320Activation.VerifiedPersonalIdentity;
            if (identity == null || W1703EditionConfig.RequiresClientRole) return fallback;
            try
            {
                W2000ActivationProfile profile = new W2000ActivationRequestStore(Root).LoadProfile(identity);
                // With Street "Hauptstr. 1", PostalCode "12345" and City "Bonn" this gives
                // "Hauptstr. 1\n12345 Bonn"; when all three are empty the joined "\n " trims to
                // "", and that empty text is returned instead of fallback.
                return club ? profile.OrganizationName : (profile.Street + "\n" + profile.PostalCode + " " + profile.City).Trim();
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Step summary shown above the fields and shown again as the confirmation text before a
        /// new request is created.
        /// </summary>
        static string Info
        {
            get { return L("1. Daten prüfen · 2. Anfrage speichern und als Anhang senden · 3. WLIZ übernehmen. Nur W1 wird freigeschaltet; Zusatzplätze werden über W1 angebunden. Ihr signierter Name bleibt fest, Kontaktdaten und Verein bleiben änderbar.", "1. Проверьте данные · 2. Сохраните запрос и отправьте вложением · 3. Импортируйте WLIZ. Активируется только W1; дополнительные места подключаются через W1. Подписанное имя фиксировано; контакты и клуб можно менять.", "1. Check details · 2. Save the request and send it as an attachment · 3. Import WLIZ. Only W1 is activated; additional seats connect through W1. Your signed name is fixed; contact and club details remain editable.", "1. Controleer gegevens · 2. Sla de aanvraag op en stuur als bijlage · 3. Importeer WLIZ. Alleen W1 wordt geactiveerd; extra plaatsen via W1. Uw ondertekende naam staat vast; contact en club blijven wijzigbaar.", "1. Vérifiez les données · 2. Enregistrez la demande et envoyez-la en pièce jointe · 3. Importez WLIZ. Seul W1 est activé ; postes supplémentaires via W1. Le nom signé est fixe ; coordonnées et club modifiables.", "1. Revise los datos · 2. Guarde la solicitud y envíela como adjunto · 3. Importe WLIZ. Solo se activa W1; puestos adicionales mediante W1. El nombre firmado queda fijo; contacto y club editables.", "1. Confira os dados · 2. Guarde o pedido e envie como anexo · 3. Importe WLIZ. Só o W1 é ativado; postos adicionais através do W1. O nome assinado fica fixo; contacto e clube editáveis.", "1. Ελέγξτε τα στοιχεία · 2. Αποθηκεύστε και στείλτε το αίτημα ως συνημμένο · 3. Εισαγάγετε WLIZ. Ενεργοποιείται μόνο το W1· πρόσθετες θέσεις μέσω W1. Το υπογεγραμμένο όνομα μένει σταθερό· επαφή και σύλλογος αλλάζουν."); }
        }

        /// <summary>
        /// Opens the dialog only on a W1 installation with no pending role change; otherwise it
        /// shows the client help text. Any exception from building or running the dialog ends in a
        /// warning box, so it does not reach the caller.
        /// </summary>
        internal static void Show(IWin32Window owner)
        {
            if (!W1703InstalledRole.IsW1 || W1101RoleSetup.RoleChangePending)
            {
                MessageBox.Show(owner, W1130GuideWords.T("ClientHelp"), Title);
                return;
            }
            try { ShowCore(owner); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        static void ShowCore(IWin32Window owner)
        {
            W2000ActivationRequestStore store = new W2000ActivationRequestStore(Root);
            W2000LicensedIdentity identity = W6320Activation.VerifiedPersonalIdentity;
            // The profile is loaded for the verified identity, which may be null; the same null
            // check later decides whether the name boxes are locked.
            W2000ActivationProfile profile = store.LoadProfile(identity);
            // The installation ID is read once and used as the key for every store call made while
            // the dialog is open.
            string installation = W6320ProLicense.InstallationId;
            using (Form form = new Form { Text = Title, ClientSize = new Size(960, 760), MinimumSize = new Size(450, 430), StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Dpi })
            {
                // Shrinks the window to the working area of the owner's screen minus a 24 px
                // margin, using the form itself when the owner is not a Control. For example, a
                // 700 px high working area limits the height to 676.
                Rectangle area = Screen.FromControl(owner as Control ?? form).WorkingArea;
                form.Size = new Size(Math.Min(form.Width, area.Width - 24), Math.Min(form.Height, area.Height - 24));
                // Three rows: the intro sizes to its text, the field area takes all remaining
                // height, and the button strip has a fixed 175 px.
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12), Tag = NoLocalize };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 175f));
                Label intro = new Label { Text = Info, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(4, 4, 4, 10), Tag = NoLocalize };
                FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Tag = NoLocalize };
                Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
                List<Panel> panels = new List<Panel>();
                // Builds one labelled input panel and records it in two places: panels, which the
                // resize step lays out, and boxes, keyed by field name, which collect and the
                // buttons read. Dictionary.Add throws on a repeated key, so each key may be added
                // only once.
                Action<string, string, string> addField = (key, title, value) =>
                {
                    Panel panel = new Panel { Height = 66, Margin = new Padding(4), Tag = NoLocalize };
                    Label label = new Label { Text = title, AutoSize = true, Location = new Point(0, 0), Tag = NoLocalize };
                    // A null profile value shows as an empty box, and input is capped at 512
                    // characters.
                    TextBox box = new TextBox { Text = value ?? "", Location = new Point(0, 28), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, MaxLength = 512, Tag = NoLocalize };
                    panel.Controls.Add(label);
                    panel.Controls.Add(box);
                    fields.Controls.Add(panel);
                    panels.Add(panel);
                    boxes.Add(key, box);
                };
                addField("FirstName", L("Vorname *", "Имя *", "First name *", "Voornaam *", "Prénom *", "Nombre *", "Nome *", "Όνομα *"), profile.FirstName);
                addField("LastName", L("Nachname *", "Фамилия *", "Last name *", "Achternaam *", "Nom *", "Apellidos *", "Apelido *", "Επώνυμο *"), profile.LastName);
                addField("Street", L("Straße / Hausnummer *", "Улица / дом *", "Street / number *", "Straat / nummer *", "Rue / numéro *", "Calle / número *", "Rua / número *", "Οδός / αριθμός *"), profile.Street);
                addField("PostalCode", L("Postleitzahl *", "Индекс *", "Postal code *", "Postcode *", "Code postal *", "Código postal *", "Código postal *", "Ταχυδρομικός κώδικας *"), profile.PostalCode);
                addField("City", L("Wohnort *", "Город *", "City *", "Woonplaats *", "Ville *", "Ciudad *", "Localidade *", "Πόλη *"), profile.City);
                // The label is the same in all languages, so it is not passed through L.
                addField("Email", "E-Mail *", profile.Email);
                addField("Phone", L("Mobil / WhatsApp *", "Мобильный / WhatsApp *", "Mobile / WhatsApp *", "Mobiel / WhatsApp *", "Mobile / WhatsApp *", "Móvil / WhatsApp *", "Telemóvel / WhatsApp *", "Κινητό / WhatsApp *"), profile.Phone);
                addField("OrganizationName", L("Vereinsname *", "Название клуба *", "Club name *", "Clubnaam *", "Nom du club *", "Nombre del club *", "Nome do clube *", "Όνομα συλλόγου *"), profile.OrganizationName);
                addField("OrganizationPostalCode", L("Verein: Postleitzahl *", "Клуб: индекс *", "Club: postal code *", "Club: postcode *", "Club : code postal *", "Club: código postal *", "Clube: código postal *", "Σύλλογος: ΤΚ *"), profile.OrganizationPostalCode);
                addField("OrganizationCity", L("Verein: Ort *", "Клуб: город *", "Club: city *", "Club: plaats *", "Club : ville *", "Club: ciudad *", "Clube: localidade *", "Σύλλογος: πόλη *"), profile.OrganizationCity);
                addField("OrganizationEmail", L("Verein: E-Mail *", "Клуб: E-Mail *", "Club: email *", "Club: e-mail *", "Club : e-mail *", "Club: correo *", "Clube: e-mail *", "Σύλλογος: e-mail *"), profile.OrganizationEmail);
                addField("CustomerReference", L("Kundennummer (optional)", "Номер клиента (необязательно)", "Customer reference (optional)", "Klantnummer (optioneel)", "Référence client (facultatif)", "Referencia cliente (opcional)", "Referência cliente (opcional)", "Αριθμός πελάτη (προαιρετικό)"), profile.CustomerReference);
                addField("OrderReference", L("Auftragsnummer (optional)", "Номер заказа (необязательно)", "Order reference (optional)", "Ordernummer (optioneel)", "Référence commande (facultatif)", "Referencia pedido (opcional)", "Referência pedido (opcional)", "Αριθμός παραγγελίας (προαιρετικό)"), profile.OrderReference);
                // The move proof always starts empty and is not part of the profile; it is read
                // only when a new request is created.
                addField("Proof", L("Umzug: Deaktivierungscode vom alten W1", "Перенос: код деактивации старого W1", "Move: deactivation proof from old W1", "Verhuizing: deactiveringscode oude W1", "Transfert : code de désactivation ancien W1", "Traslado: código de desactivación del W1 anterior", "Transferência: código de desativação do W1 antigo", "Μεταφορά: κωδικός απενεργοποίησης παλιού W1"), "");
                // Raises the 512-character limit that addField set, so a long deactivation proof
                // fits in this box.
                boxes["Proof"].MaxLength = 24000;
                // Prefilled from the recipient file. ReadRecipient can throw, which aborts
                // ShowCore, and Show then reports the error.
                addField("Recipient", L("Freischalt-E-Mail (optional, vom Anbieter)", "E-mail активации (от поставщика)", "Activation email (optional, from provider)", "Activerings-e-mail (optioneel, aanbieder)", "E-mail activation (facultatif, fournisseur)", "Correo activación (opcional, proveedor)", "E-mail ativação (opcional, fornecedor)", "E-mail ενεργοποίησης (προαιρετικό, πάροχος)"), ReadRecipient());
                // With a verified identity the signed first and last name cannot be edited; the
                // box values are still read back by collect.
                boxes["FirstName"].ReadOnly = identity != null;
                boxes["LastName"].ReadOnly = identity != null;

                // The seat selector gets the same panel shape and is added to panels so the resize
                // step stacks it like the text fields.
                Panel seatPanel = new Panel { Height = 66, Margin = new Padding(4), Tag = NoLocalize };
                seatPanel.Controls.Add(new Label { Text = L("Zusätzliche W2-Plätze (0 bis 10)", "Дополнительные места W2 (0–10)", "Additional W2 seats (0 to 10)", "Extra W2-plaatsen (0 tot 10)", "Postes W2 supplémentaires (0 à 10)", "Puestos W2 adicionales (0 a 10)", "Postos W2 adicionais (0 a 10)", "Πρόσθετες θέσεις W2 (0 έως 10)"), AutoSize = true, Tag = NoLocalize });
                // The stored seat count is clamped to 0..10 because NumericUpDown throws when
                // Value is outside Minimum..Maximum; 12 becomes 10 and -1 becomes 0.
                NumericUpDown seats = new NumericUpDown { Minimum = 0, Maximum = 10, Value = Math.Max(0, Math.Min(10, W6320Activation.AdditionalWorkstations)), Location = new Point(0, 28), Width = 110 };
                seatPanel.Controls.Add(seats);
                panels.Add(seatPanel);
                fields.Controls.Add(seatPanel);

                // The status label comes first and gets a flow break, so the buttons always start
                // on the next line below it.
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, AutoScroll = true, WrapContents = true, Tag = NoLocalize };
                Label status = new Label { AutoSize = true, Padding = new Padding(4, 4, 4, 8), Tag = NoLocalize };
                bottom.Controls.Add(status);
                bottom.SetFlowBreak(status, true);

                // The initial load uses the identity captured at start; later loads re-read
                // W6320Activation.VerifiedPersonalIdentity, because an import can change it.
                W2000PendingActivationRequest pending = store.LoadPending(installation, identity);
                // Reloads the pending request from the store and rewrites the status line. A
                // recorded activated licence ID replaces the sent or not-sent text with
                // W1101LicenseWords.Full.
                Action refresh = () =>
                {
                    pending = store.LoadPending(installation, W6320Activation.VerifiedPersonalIdentity);
                    status.Text = pending == null
                        ? L("Noch keine gespeicherte Anfrage.", "Сохранённых запросов нет.", "No saved request yet.", "Nog geen opgeslagen aanvraag.", "Aucune demande enregistrée.", "Sin solicitud guardada.", "Nenhum pedido guardado.", "Δεν υπάρχει αποθηκευμένο αίτημα.")
                        : "ID: " + pending.RequestId + " · " + (pending.Sent
                            ? L("Versand von Ihnen bestätigt", "Отправка подтверждена вами", "Sending confirmed by you", "Verzending door u bevestigd", "Envoi confirmé par vous", "Envío confirmado por usted", "Envio confirmado por si", "Η αποστολή επιβεβαιώθηκε από εσάς")
                            : L("Versand noch nicht bestätigt", "Отправка не подтверждена", "Sending not yet confirmed", "Verzending nog niet bevestigd", "Envoi non confirmé", "Envío no confirmado", "Envio não confirmado", "Η αποστολή δεν επιβεβαιώθηκε"));
                    if (pending != null && !string.IsNullOrEmpty(pending.ActivatedLicenseId))
                        status.Text = "ID: " + pending.RequestId + " · " + W1101LicenseWords.Full;
                };
                // Snapshots the text boxes into a new profile; the proof, the recipient and the
                // seat count are not part of it.
                Func<W2000ActivationProfile> collect = () => new W2000ActivationProfile
                {
                    FirstName = boxes["FirstName"].Text, LastName = boxes["LastName"].Text, Street = boxes["Street"].Text,
                    PostalCode = boxes["PostalCode"].Text, City = boxes["City"].Text, Email = boxes["Email"].Text, Phone = boxes["Phone"].Text,
                    OrganizationName = boxes["OrganizationName"].Text, OrganizationPostalCode = boxes["OrganizationPostalCode"].Text,
                    OrganizationCity = boxes["OrganizationCity"].Text, OrganizationEmail = boxes["OrganizationEmail"].Text,
                    CustomerReference = boxes["CustomerReference"].Text, OrderReference = boxes["OrderReference"].Text
                };
                // Adds a button whose action runs inside a try block. After a normal return,
                // including an early return on cancel, the status is refreshed. If the action
                // throws, the message appears in a warning box, the refresh is skipped and the
                // dialog stays open.
                Action<string, Action> addButton = (text, action) =>
                {
                    Button button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(0, 36), Margin = new Padding(4), Tag = NoLocalize };
                    button.Click += delegate
                    {
                        try
                        {
                            action();
                            refresh();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(form, ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    };
                    bottom.Controls.Add(button);
                };
                // The profile is stored before the recipient, so an invalid recipient address
                // throws only after the profile has already been saved.
                addButton(L("Daten speichern", "Сохранить данные", "Save details", "Gegevens opslaan", "Enregistrer les données", "Guardar datos", "Guardar dados", "Αποθήκευση στοιχείων"), () =>
                {
                    store.SaveProfile(collect(), W6320Activation.VerifiedPersonalIdentity);
                    SaveRecipient(boxes["Recipient"].Text);
                });
                addButton(L("Neue Anfrage erstellen", "Создать новый запрос", "Create new request", "Nieuwe aanvraag maken", "Créer une demande", "Crear nueva solicitud", "Criar novo pedido", "Νέο αίτημα"), () =>
                {
                    // Once the licence has been moved away, creating a request is refused, and the
                    // move help text is shown as the error.
                    if (W1101LicenseMove.IsDeactivated) throw new InvalidOperationException(W1130GuideWords.T("MoveHelp"));
                    // The confirmation defaults to Cancel, so pressing Enter does not create a
                    // request.
                    if (MessageBox.Show(form, Info, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
                    // Passes the collected profile, the installation ID, fixed version and product
                    // strings, the chosen seat count and the proof text to the store. The stored
                    // result replaces pending, and the refresh that follows reloads it anyway.
                    pending = store.PrepareRequest(collect(), installation, "2.0.0.0", "A02000", (int)seats.Value, boxes["Proof"].Text, true, W6320Activation.VerifiedPersonalIdentity);
                });
                // Reloads the pending request and saves it as W-<RequestId>.lzmreq. With no
                // request the current status text, such as "No saved request yet.", becomes the
                // error message. It returns the chosen path, or null when the save dialog is
                // cancelled.
                Func<string> export = () =>
                {
                    pending = store.LoadPending(installation, W6320Activation.VerifiedPersonalIdentity);
                    if (pending == null) throw new InvalidOperationException(status.Text);
                    using (SaveFileDialog dialog = new SaveFileDialog { Filter = "LZM (*.lzmreq)|*.lzmreq", FileName = "W-" + pending.RequestId + ".lzmreq", OverwritePrompt = true })
                    {
                        if (dialog.ShowDialog(form) != DialogResult.OK) return null;
                        store.ExportPending(dialog.FileName, pending.RequestId, installation, W6320Activation.VerifiedPersonalIdentity);
                        return dialog.FileName;
                    }
                };
                // Exports only; the returned path is not used here.
                addButton(L("Anfrage speichern", "Сохранить запрос", "Save request", "Aanvraag opslaan", "Enregistrer demande", "Guardar solicitud", "Guardar pedido", "Αποθήκευση αιτήματος"), () => { export(); });
                addButton(W1101LicenseWords.Copy, () =>
                {
                    pending = store.LoadPending(installation, W6320Activation.VerifiedPersonalIdentity);
                    // Copies the stored request text; when no request exists nothing happens.
                    if (pending != null) Clipboard.SetText(pending.RequestText);
                });
                // For email the recipient is validated before the save dialog opens, so a bad
                // address fails without exporting anything. After export and the user's OK, the
                // shell opens a mailto link or the WhatsApp URL; the file is not attached
                // automatically, which the hint text tells the user.
                Action<bool> send = email =>
                {
                    string recipient = email ? ValidateRecipient(boxes["Recipient"].Text) : "";
                    string file = export();
                    if (file == null) return;
                    string hint = L("Die gespeicherte .lzmreq bitte selbst als Dateianhang hinzufügen und senden. Das Öffnen von WhatsApp/E-Mail ist noch kein Versand.", "Добавьте сохранённый .lzmreq вложением и отправьте. Открытие WhatsApp/E-Mail не означает отправку.", "Attach the saved .lzmreq file yourself and send it. Opening WhatsApp/email does not send the request.", "Voeg het opgeslagen .lzmreq-bestand zelf als bijlage toe en verzend. WhatsApp/e-mail openen is nog geen verzending.", "Ajoutez vous-même le fichier .lzmreq enregistré et envoyez-le. Ouvrir WhatsApp/e-mail ne signifie pas envoyer.", "Adjunte el archivo .lzmreq guardado y envíelo. Abrir WhatsApp/correo no envía la solicitud.", "Anexe o ficheiro .lzmreq guardado e envie. Abrir WhatsApp/e-mail não envia o pedido.", "Επισυνάψτε το αποθηκευμένο .lzmreq και στείλτε το. Το άνοιγμα WhatsApp/e-mail δεν είναι αποστολή.");
                    if (MessageBox.Show(form, hint + "\r\n\r\n" + file, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                    // The recipient is escaped into the mailto address, and ValidateRecipient has
                    // already rejected '?', '&' and line breaks, which would otherwise change the
                    // link's query part.
                    Process.Start(new ProcessStartInfo(email ? "mailto:" + Uri.EscapeDataString(recipient) + "?subject=W%20Freischaltung" : WhatsAppUrl) { UseShellExecute = true });
                };
                addButton("WhatsApp", () => send(false));
                addButton("E-Mail", () => send(true));
                // Uses pending as last loaded, normally by the refresh after the previous click.
                // When no request exists the button does nothing. The question defaults to No, and
                // only Yes records the sending in the store.
                addButton(L("Ich habe die Datei versendet", "Я отправил файл", "I have sent the file", "Ik heb het bestand verstuurd", "J’ai envoyé le fichier", "He enviado el archivo", "Enviei o ficheiro", "Έστειλα το αρχείο"), () =>
                {
                    if (pending != null && MessageBox.Show(form, L("Versand wirklich erfolgt?", "Файл действительно отправлен?", "Was the file actually sent?", "Is het bestand echt verstuurd?", "Le fichier a-t-il été envoyé ?", "¿Se envió realmente el archivo?", "O ficheiro foi mesmo enviado?", "Στάλθηκε πράγματι το αρχείο;"), Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                        store.ConfirmSent(pending.RequestId, installation, W6320Activation.VerifiedPersonalIdentity);
                });
                // A null result means the user cancelled the licence summary. On success the
                // dialog closes; otherwise the message is shown and the dialog stays open.
                addButton(W1101LicenseWords.Import, () =>
                {
                    using (OpenFileDialog dialog = new OpenFileDialog { Filter = "W (*.wliz)|*.wliz", CheckFileExists = true })
                    {
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        W6320ActivationImportResult result = ImportLicense(form, dialog.FileName);
                        if (result == null) return;
                        MessageBox.Show(form, result.Message, Title);
                        if (result.Success) form.Close();
                    }
                });
                addButton(W500Localization.ProgramText("Schließen"), () => form.Close());

                // Lays out the field panels in two columns when the field area is at least 710 px
                // wide, otherwise in one. With a width of 936 and a 17 px scroll bar: (936 - 17 -
                // 12) / 2 - 8 = 445 px per panel, never less than 180.
                Action resize = () =>
                {
                    int columns = fields.ClientSize.Width >= 710 ? 2 : 1;
                    int width = Math.Max(180, (fields.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 12) / columns - 8);
                    foreach (Panel panel in panels)
                    {
                        panel.Width = width;
                        // Labels wrap at the panel width, and the tallest label sets the row
                        // height, never below 22 px.
                        int labelHeight = 22;
                        foreach (Control control in panel.Controls)
                        {
                            Label label = control as Label;
                            if (label == null) continue;
                            label.MaximumSize = new Size(width - 4, 0);
                            labelHeight = Math.Max(labelHeight, label.PreferredSize.Height);
                        }
                        int bottomEdge = labelHeight;
                        foreach (Control control in panel.Controls)
                        {
                            if (!(control is TextBox) && !(control is NumericUpDown)) continue;
                            // Each input sits 4 px below the label, text boxes stretch to the
                            // panel width, and the panel height follows the lowest input plus 8
                            // px.
                            control.Top = labelHeight + 4;
                            if (control is TextBox) control.Width = width - 4;
                            bottomEdge = Math.Max(bottomEdge, control.Bottom);
                        }
                        panel.Height = bottomEdge + 8;
                    }
                    // The intro and status texts wrap at the form's client width minus 40 px,
                    // never below 200 px.
                    intro.MaximumSize = new Size(Math.Max(200, form.ClientSize.Width - 40), 0);
                    status.MaximumSize = intro.MaximumSize;
                };
                layout.Controls.Add(intro, 0, 0);
                layout.Controls.Add(fields, 0, 1);
                layout.Controls.Add(bottom, 0, 2);
                form.Controls.Add(layout);
                // Layout runs on every resize of the field area and once when the form first
                // appears, after real sizes are known.
                fields.Resize += delegate { resize(); };
                form.Shown += delegate { resize(); };
                // Fills the status line before the dialog opens.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }

        /// <summary>
        /// Returns "" when the file does not exist. A file over 1024 bytes is rejected. Decoding
        /// uses a strict UTF-8 decoder that throws on invalid bytes, and the result is trimmed.
        /// </summary>
        static string ReadRecipient()
        {
            string path = Path.Combine(Root, RecipientFileName);
            if (!File.Exists(path)) return "";
            if (new FileInfo(path).Length > 1024L) throw new InvalidDataException("Freischalt-E-Mail: ungültige Konfiguration.");
            return File.ReadAllText(path, new UTF8Encoding(false, true)).Trim();
        }

        static string ValidateRecipient(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length == 0)
                throw new InvalidOperationException(L("Bitte die Freischalt-E-Mail vom Anbieter eintragen oder WhatsApp wählen.", "Укажите e-mail поставщика или выберите WhatsApp.", "Enter the provider’s activation email or use WhatsApp.", "Vul het activeringsadres van de aanbieder in of kies WhatsApp.", "Saisissez l’e-mail du fournisseur ou choisissez WhatsApp.", "Introduzca el correo del proveedor o elija WhatsApp.", "Introduza o e-mail do fornecedor ou escolha WhatsApp.", "Εισαγάγετε το e-mail του παρόχου ή επιλέξτε WhatsApp."));
            MailAddress address = new MailAddress(value);
            if (address.Address != value || value.IndexOfAny(new char[] { '\r', '\n', '?', '&' }) >= 0) throw new InvalidDataException("E-Mail");
            return value;
        }

        /// <summary>
        /// Empty input is allowed and writes an empty file, which clears the stored recipient;
        /// non-empty input must pass ValidateRecipient first, so an invalid address is never
        /// written. The file is written as UTF-8 without a BOM.
        /// </summary>
        static void SaveRecipient(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length > 0) value = ValidateRecipient(value);
            File.WriteAllText(Path.Combine(Root, RecipientFileName), value, new UTF8Encoding(false));
        }

        /// <summary>
        /// Imports a licence file. On a W1 with no role change and no move, BS-LIZENZ-5 licences
        /// for this installation are verified, checked against the pending request and confirmed by
        /// the user before they are imported with the file's SHA-256 hash. Returns null when the
        /// user cancels.
        /// </summary>
        internal static W6320ActivationImportResult ImportLicense(IWin32Window owner, string path)
        {
            // Installations outside the plain W1 state skip the check and confirmation steps
            // entirely.
            if (!W1703InstalledRole.IsW1 || W1101RoleSetup.RoleChangePending || W1101LicenseMove.IsDeactivated)
                return W6320Activation.ImportFile(path);
            byte[] bytes;
            // Reads the whole file, up to 524288 bytes (512 KiB). The loop is needed because Read
            // may return fewer bytes than asked; if the stream ends early, EndOfStreamException is
            // thrown.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 524288L) throw new InvalidDataException("WLIZ: Datei zu groß.");
                bytes = new byte[(int)stream.Length];
                int total = 0, read;
                while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0) total += read;
                if (total != bytes.Length) throw new EndOfStreamException();
            }
            // Strict decoding: invalid UTF-8 throws instead of being replaced with substitute
            // characters.
            string text = new UTF8Encoding(false, true).GetString(bytes);
            // Only files that begin with this exact header line, using LF and compared ordinally,
            // take the checked path; any other file is imported without a hash.
            if (!text.StartsWith("FORMAT=BS-LIZENZ-5\n", StringComparison.Ordinal)) return W6320Activation.ImportFile(path);
            W6320ActivationState state;
            string error;
            // A version-5 licence that fails verification is reported as recognized with the
            // parser's error, and nothing is imported.
            if (!W2000LicenseV5.TryParseAndVerify(text, out state, out error))
                return new W6320ActivationImportResult { Recognized = true, Message = error };
            // A licence for another installation ID is handed to ImportFile without the pending
            // check or the confirmation.
            if (state.TargetW1InstallationId != W6320ProLicense.InstallationId) return W6320Activation.ImportFile(path);
            W2000LicensedIdentity licensed = state.PersonalIdentity;
            W2000ActivationRequestStore store = new W2000ActivationRequestStore(Root);
            // Any exception from this check propagates to the caller, for example the Import
            // button's warning box, before the user sees a summary.
            store.VerifyResponseAgainstPending(licensed, state.AdditionalWorkstations);
            W2000PendingActivationRequest pending = store.LoadPending(W6320ProLicense.InstallationId, W6320Activation.VerifiedPersonalIdentity);
            // The summary shows the identity and seat count signed in the licence, for example "W1
            // + 3 W2", followed by the licence ID.
            string summary = licensed.FullName + "\r\n" + licensed.Street + ", " + licensed.PostalCode + " " + licensed.City + "\r\n" + licensed.OrganizationName
                + "\r\nW1 + " + state.AdditionalWorkstations + " W2\r\n" + licensed.LicenseId;
            summary += "\r\n\r\n" + L("Bitte mit Ihrer Anfrage vergleichen. Die Lizenz enthält keine signierte Anfrage-ID.", "Сравните с запросом. Лицензия не содержит подписанный ID запроса.", "Compare with your request. The licence has no signed request ID.", "Vergelijk met uw aanvraag. De licentie bevat geen ondertekend aanvraag-ID.", "Comparez avec votre demande. La licence n’a pas d’identifiant de demande signé.", "Compare con su solicitud. La licencia no incluye ID de solicitud firmado.", "Compare com o pedido. A licença não tem ID de pedido assinado.", "Συγκρίνετε με το αίτημά σας. Η άδεια δεν περιέχει υπογεγραμμένο ID αιτήματος.");
            // When a request is pending, its ID and requested seat count are appended so the user
            // can compare the two lines by eye.
            if (pending != null) summary += "\r\n" + pending.RequestId + " · W1 + " + pending.AdditionalClients + " W2";
            // The box defaults to Cancel; declining returns null, which callers treat as "nothing
            // imported".
            if (MessageBox.Show(owner, summary, W1101LicenseWords.Import, MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.OK) return null;
            string hash;
            // The SHA-256 of the exact bytes read, as 64 lowercase hex characters without dashes,
            // is passed along with the path.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            W6320ActivationImportResult result = W6320Activation.ImportFile(path, hash);
            // The pending request is marked activated only after a successful import, and only
            // once; if an activated licence ID is already recorded, it is left unchanged.
            if (result.Success && pending != null && string.IsNullOrEmpty(pending.ActivatedLicenseId))
            {
                // A failure to record the completion does not undo the activation; its message is
                // appended to the success message instead.
                try { store.ConfirmActivated(pending.RequestId, W6320ProLicense.InstallationId, result.State.PersonalIdentity); }
                catch (Exception ex)
                {
                    result.Message = result.Message + "\r\n" + L("Die Vollversion ist aktiv; der lokale Vorgangsabschluss konnte nicht gespeichert werden: ", "Полная версия активна; завершение запроса не сохранено: ", "Full version is active; local request completion could not be saved: ", "Volledige versie actief; afronding aanvraag niet opgeslagen: ", "Version complète active ; clôture locale non enregistrée : ", "Versión completa activa; cierre local no guardado: ", "Versão completa ativa; conclusão local não guardada: ", "Η πλήρης έκδοση είναι ενεργή· το τοπικό κλείσιμο δεν αποθηκεύτηκε: ") + ex.Message;
                }
            }
            return result;
        }
    }
}
