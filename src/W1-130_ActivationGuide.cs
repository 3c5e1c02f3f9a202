/*
 * Shows an embedded, illustrated activation guide in a modal dialog, next to a localized line
 * describing the current license state. ReadState collects flags from the license, activation,
 * edition and multi-user types and passes them to W1130GuidePolicy.Resolve; if any of that throws,
 * the state becomes LicenseProblem. Description maps a state to a key in W1130GuideWords, and T
 * picks the string for the current language. Show loads a per-language PNG from the assembly
 * resources and adds zoom buttons. It re-reads the state every second so the text and the license
 * button stay current, and it closes itself once the state becomes Full.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    /// <summary>
    /// Holds every text the guide shows, each in eight languages, with one array column per entry
    /// of Codes.
    /// </summary>
    internal static class W1130GuideWords {
        /// <summary>
        /// Order matters: position i here selects element i of every array in Texts. A new language
        /// needs a code appended here and a string appended to every array at the same position.
        /// </summary>
        private static readonly string[] Codes = { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };

        /// <summary>
        /// Keys are either fixed labels or the names of W1130GuideState members, because
        /// Description passes state.ToString() as the key. A state without an entry here would make
        /// T throw KeyNotFoundException.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> Texts =
            new System.Collections.Generic.Dictionary<string, string[]> {
                { "Open", new[] {
                    "Vollversion freischalten – Anleitung",
                    "Активировать полную версию – инструкция",
                    "Activate full version – guide",
                    "Volledige versie activeren – handleiding",
                    "Activer la version complète – guide",
                    "Activar versión completa – guía",
                    "Ativar versão completa – guia",
                    "Ενεργοποίηση πλήρους έκδοσης – οδηγός" } },
                { "Help", new[] {
                    "Bebilderte Hilfe",
                    "Иллюстрированная справка",
                    "Illustrated help",
                    "Hulp met afbeeldingen",
                    "Aide illustrée",
                    "Ayuda ilustrada",
                    "Ajuda ilustrada",
                    "Εικονογραφημένη βοήθεια" } },
                { "Demo", new[] {
                    "DEMO · Schritt für Schritt zur Vollversion. Ihre Daten bleiben erhalten.",
                    "ДЕМО · Пошаговая активация полной версии. Ваши данные сохраняются.",
                    "DEMO · Step by step to the full version. Your data is retained.",
                    "DEMO · Stap voor stap naar de volledige versie. Uw gegevens blijven behouden.",
                    "DÉMO · Pas à pas vers la version complète. Vos données sont conservées.",
                    "DEMO · Paso a paso a la versión completa. Sus datos se conservan.",
                    "DEMO · Passo a passo para a versão completa. Os seus dados são mantidos.",
                    "DEMO · Βήμα προς βήμα στην πλήρη έκδοση. Τα δεδομένα σας διατηρούνται." } },
                { "ClientDemo", new[] {
                    "W2 DEMO · Die Vollversion wird ausschließlich auf W1 freigeschaltet.",
                    "W2 ДЕМО · Полная версия активируется только на W1.",
                    "W2 DEMO · The full version is activated exclusively on W1.",
                    "W2 DEMO · De volledige versie wordt uitsluitend op W1 geactiveerd.",
                    "W2 DÉMO · La version complète s’active uniquement sur W1.",
                    "W2 DEMO · La versión completa se activa exclusivamente en W1.",
                    "W2 DEMO · A versão completa é ativada exclusivamente no W1.",
                    "W2 DEMO · Η πλήρης έκδοση ενεργοποιείται αποκλειστικά στο W1." } },
                { "ClientWaiting", new[] {
                    "W2 · Verbindung zu W1 prüfen. Das ist kein bestätigter Demo-Rückfall.",
                    "W2 · Проверьте соединение с W1. Возврат к демо не подтверждён.",
                    "W2 · Check the connection to W1. A return to demo has not been confirmed.",
                    "W2 · Controleer de verbinding met W1. Een terugval naar demo is niet bevestigd.",
                    "W2 · Vérifiez la connexion à W1. Le retour en démo n’est pas confirmé.",
                    "W2 · Compruebe la conexión con W1. No se ha confirmado una vuelta a demo.",
                    "W2 · Verifique a ligação ao W1. O regresso à demo não foi confirmado.",
                    "W2 · Ελέγξτε τη σύνδεση με το W1. Δεν έχει επιβεβαιωθεί επιστροφή σε demo." } },
                { "Deactivated", new[] {
                    "LIZENZUMZUG · Diese Installation ist deaktiviert. Bitte Contoso Labs kontaktieren; keine neue Demofrist.",
                    "ПЕРЕНОС ЛИЦЕНЗИИ · Эта установка деактивирована. Свяжитесь с Contoso Labs; новый демопериод не начинается.",
                    "LICENSE TRANSFER · This installation is deactivated. Contact Contoso Labs; no new trial period starts.",
                    "LICENTIEVERHUIZING · Deze installatie is gedeactiveerd. Neem contact op met Contoso Labs; geen nieuwe demoperiode.",
                    "TRANSFERT DE LICENCE · Cette installation est désactivée. Contactez Contoso Labs ; aucun nouvel essai ne commence.",
                    "TRASLADO DE LICENCIA · Esta instalación está desactivada. Contacte con Contoso Labs; no comienza una nueva prueba.",
                    "TRANSFERÊNCIA DE LICENÇA · Esta instalação está desativada. Contacte a Contoso Labs; não começa um novo período de teste.",
                    "ΜΕΤΑΦΟΡΑ ΑΔΕΙΑΣ · Αυτή η εγκατάσταση απενεργοποιήθηκε. Επικοινωνήστε με την Contoso Labs· δεν αρχίζει νέα δοκιμή." } },
                { "ServerDeactivated", new[] {
                    "W1-LIZENZ DEAKTIVIERT · Bitte den W1-Verantwortlichen kontaktieren. Keine 60-Minuten-Nachlaufzeit.",
                    "ЛИЦЕНЗИЯ W1 ДЕАКТИВИРОВАНА · Свяжитесь с ответственным за W1. Период 60 минут не действует.",
                    "W1 LICENSE DEACTIVATED · Contact the W1 administrator. The 60-minute grace period does not apply.",
                    "W1-LICENTIE GEDEACTIVEERD · Neem contact op met de W1-beheerder. De respijtperiode van 60 minuten geldt niet.",
                    "LICENCE W1 DÉSACTIVÉE · Contactez le responsable W1. Le délai de 60 minutes ne s’applique pas.",
                    "LICENCIA W1 DESACTIVADA · Contacte con el responsable de W1. No se aplica el plazo de 60 minutos.",
                    "LICENÇA W1 DESATIVADA · Contacte o responsável pelo W1. Não se aplica o prazo de 60 minutos.",
                    "Η ΑΔΕΙΑ W1 ΑΠΕΝΕΡΓΟΠΟΙΗΘΗΚΕ · Επικοινωνήστε με τον υπεύθυνο W1. Δεν ισχύει η περίοδος 60 λεπτών." } },
                { "LicenseProblem", new[] {
                    "LIZENZPRÜFUNG FEHLGESCHLAGEN · Bitte Contoso Labs kontaktieren. Das ist keine bestätigte Demo.",
                    "ОШИБКА ПРОВЕРКИ ЛИЦЕНЗИИ · Свяжитесь с Contoso Labs. Демо-статус не подтверждён.",
                    "LICENSE CHECK FAILED · Contact Contoso Labs. Demo status has not been confirmed.",
                    "LICENTIECONTROLE MISLUKT · Neem contact op met Contoso Labs. Demostatus is niet bevestigd.",
                    "ÉCHEC DU CONTRÔLE DE LICENCE · Contactez Contoso Labs. Le statut démo n’est pas confirmé.",
                    "ERROR AL VERIFICAR LICENCIA · Contacte con Contoso Labs. El estado de demo no está confirmado.",
                    "FALHA NA VERIFICAÇÃO DA LICENÇA · Contacte a Contoso Labs. O estado de demo não foi confirmado.",
                    "ΑΠΟΤΥΧΙΑ ΕΛΕΓΧΟΥ ΑΔΕΙΑΣ · Επικοινωνήστε με την Contoso Labs. Δεν έχει επιβεβαιωθεί κατάσταση demo." } },
                { "Checking", new[] {
                    "Lizenzstatus wird geprüft. Die Anleitung ist bereits erreichbar.",
                    "Проверяется статус лицензии. Инструкция уже доступна.",
                    "Checking license status. The guide is already available.",
                    "Licentiestatus wordt gecontroleerd. De handleiding is al beschikbaar.",
                    "Vérification de la licence en cours. Le guide est déjà accessible.",
                    "Comprobando la licencia. La guía ya está disponible.",
                    "A verificar a licença. O guia já está disponível.",
                    "Έλεγχος κατάστασης άδειας. Ο οδηγός είναι ήδη διαθέσιμος." } },
                { "ClientHelp", new[] {
                    "W2 wird über W1 freigeschaltet. Diese Anleitung ist für den W1-Verantwortlichen. Auf W2 keine .wliz einlesen.",
                    "W2 активируется через W1. Эта инструкция предназначена ответственному за W1. Не импортируйте .wliz на W2.",
                    "W2 is activated through W1. This guide is for the W1 administrator. Do not import .wliz on W2.",
                    "W2 wordt via W1 geactiveerd. Deze handleiding is voor de W1-beheerder. Lees geen .wliz in op W2.",
                    "W2 s’active via W1. Ce guide est destiné au responsable W1. N’importez pas de .wliz sur W2.",
                    "W2 se activa mediante W1. Esta guía es para el responsable de W1. No importe .wliz en W2.",
                    "O W2 é ativado através do W1. Este guia destina-se ao responsável pelo W1. Não importe .wliz no W2.",
                    "Το W2 ενεργοποιείται μέσω του W1. Ο οδηγός αφορά τον υπεύθυνο W1. Μην εισάγετε .wliz στο W2." } },
                { "MoveHelp", new[] {
                    "Die alte Lizenzdatei reaktiviert diese deaktivierte Installation nicht. Bitte den Lizenzumzug mit Contoso Labs abschließen.",
                    "Старый файл лицензии не активирует эту деактивированную установку. Завершите перенос с Contoso Labs.",
                    "The old license file does not reactivate this deactivated installation. Complete the transfer with Contoso Labs.",
                    "Het oude licentiebestand reactiveert deze gedeactiveerde installatie niet. Rond de verhuizing af met Contoso Labs.",
                    "L’ancien fichier de licence ne réactive pas cette installation désactivée. Terminez le transfert avec Contoso Labs.",
                    "El archivo de licencia antiguo no reactiva esta instalación desactivada. Complete el traslado con Contoso Labs.",
                    "O ficheiro de licença antigo não reativa esta instalação desativada. Conclua a transferência com a Contoso Labs.",
                    "Το παλιό αρχείο άδειας δεν επανενεργοποιεί αυτή την εγκατάσταση. Ολοκληρώστε τη μεταφορά με την Contoso Labs." } },
                { "Offline", new[] {
                    "Bebilderte Anleitung · offline lesbar · Vergrößern mit +",
                    "Инструкция с иллюстрациями · доступна офлайн · увеличение: +",
                    "Illustrated guide · available offline · zoom in with +",
                    "Handleiding met afbeeldingen · offline beschikbaar · vergroten met +",
                    "Guide illustré · disponible hors ligne · agrandir avec +",
                    "Guía ilustrada · disponible sin conexión · ampliar con +",
                    "Guia ilustrado · disponível offline · ampliar com +",
                    "Εικονογραφημένος οδηγός · διαθέσιμος εκτός σύνδεσης · μεγέθυνση με +" } },
                { "Fit", new[] {
                    "An Breite anpassen",
                    "По ширине",
                    "Fit width",
                    "Aan breedte aanpassen",
                    "Ajuster à la largeur",
                    "Ajustar al ancho",
                    "Ajustar à largura",
                    "Προσαρμογή στο πλάτος" } },
                { "ImageMissing", new[] {
                    "Die eingebettete Anleitung konnte nicht geladen werden. Öffnen Sie „Lizenz und Installation“ oder kontaktieren Sie Contoso Labs.",
                    "Не удалось загрузить встроенную инструкцию. Откройте раздел лицензии и установки или свяжитесь с Contoso Labs.",
                    "The embedded guide could not be loaded. Open License and installation or contact Contoso Labs.",
                    "De ingebouwde handleiding kon niet worden geladen. Open Licentie en installatie of neem contact op met Contoso Labs.",
                    "Le guide intégré n’a pas pu être chargé. Ouvrez Licence et installation ou contactez Contoso Labs.",
                    "No se pudo cargar la guía integrada. Abra Licencia e instalación o contacte con Contoso Labs.",
                    "Não foi possível carregar o guia integrado. Abra Licença e instalação ou contacte a Contoso Labs.",
                    "Δεν ήταν δυνατή η φόρτωση του οδηγού. Ανοίξτε Άδεια και εγκατάσταση ή επικοινωνήστε με την Contoso Labs." } }
            };

        /// <summary>
        /// Returns the text for key in the current language, falling back to the first column
        /// (German) when the language is null or not in Codes. Example: "FR" is lowercased to "fr",
        /// which is at index 4, so the French string is returned; "it" gives -1 and therefore
        /// column 0.
        /// </summary>
        internal static string T(string key) {
            // Lowercasing makes the comparison with the lowercase codes case-insensitive.
            int index = Array.IndexOf(Codes, (W500Localization.CurrentLanguage ?? "de").ToLowerInvariant());
            return Texts[key][index < 0 ? 0 : index];
        }
    }

    /// <summary>
    /// Derives the guide state from the license subsystems and hosts the guide dialog; it keeps no
    /// state of its own between calls.
    /// </summary>
    internal static class W1130ActivationGuide {
        /// <summary>
        /// Gathers the current license signals and lets W1130GuidePolicy.Resolve decide the state.
        /// The revocation and connection flags are ANDed with client, so an installation without
        /// the client role always passes false for both.
        /// </summary>
        internal static W1130GuideState ReadState() {
            try {
                // Read once so that both client-gated arguments see the same role value.
                bool client = W1703EditionConfig.RequiresClientRole;
                return W1130GuidePolicy.Resolve(
                    W6320ProLicense.IsInitialized,
                    client,
                    W1101LicenseMove.IsDeactivated,
                    client && W6100MultiUser.ClientLicenseRevoked,
                    W6320ProLicense.HasIntegrityFailure,
                    W6320Activation.HasReadFailure,
                    W6320Activation.IsFullVersion,
                    client && W6100MultiUser.ClientConnectionHealthy);
            } catch {
                // Any exception while reading the flags or resolving them is reported as
                // LicenseProblem, never as Demo or Full.
                return W1130GuideState.LicenseProblem;
            }
        }

        /// <summary>
        /// Full has no text entry of its own, so it shows the "Offline" line. Every other state
        /// uses its enum name as the key, for example Deactivated uses "Deactivated" and Demo uses
        /// "Demo".
        /// </summary>
        internal static string Description(W1130GuideState state) {
            return W1130GuideWords.T(state == W1130GuideState.Full ? "Offline" : state.ToString());
        }

        /// <summary>
        /// Status line for the license center: Full and Demo use the program-wide texts, and every
        /// other state uses the guide's own description.
        /// </summary>
        internal static string LicenseCenterStatusText() {
            W1130GuideState state = ReadState();
            if (state == W1130GuideState.Full) return W1101LicenseWords.Full;
            if (state == W1130GuideState.Demo) return W500Localization.ProgramText("45-Tage-Demo");
            return Description(state);
        }

        /// <summary>
        /// Shows the guide modally and returns true only when the dialog ends with DialogResult.OK,
        /// which the license button sets. Closing the window, pressing Escape, clicking Close or
        /// the automatic close on Full all return false.
        /// </summary>
        internal static bool Show(IWin32Window owner) {
            // Captured once, so the refresh lambda uses this value for the whole time the dialog
            // is open.
            bool client = W1703EditionConfig.RequiresClientRole;
            using (Form form = new Form()) {
                form.Text = W1130GuideWords.T("Help");
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(850, 790);
                form.MinimumSize = new Size(660, 480);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // The timer drives the state refresh once per second; the using block disposes it
                // when ShowDialog returns.
                using (Timer stateTimer = new Timer { Interval = 1000 }) {
                    // Uses the owner's screen when the owner is a Control, otherwise the form's
                    // own screen, then clamps the form to 24 pixels less than the working area.
                    // Example: on a working area 768 pixels high, the height becomes at most 744.
                    Rectangle workArea = Screen.FromControl(owner as Control ?? form).WorkingArea;
                    form.Size = new Size(Math.Min(form.Width, workArea.Width - 24), Math.Min(form.Height, workArea.Height - 24));

                    TableLayoutPanel layout = new TableLayoutPanel();
                    layout.Dock = DockStyle.Fill;
                    layout.ColumnCount = 1;
                    layout.RowCount = 3;
                    layout.Padding = new Padding(10);
                    layout.Tag = "NO_LOCALIZE;NO_NUMBER";
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    // Only the middle row, which holds the image viewport, stretches; the
                    // description row and the button row size to their content.
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    Label description = new Label();
                    description.AutoSize = true;
                    description.Dock = DockStyle.Fill;
                    description.Padding = new Padding(4, 4, 4, 12);
                    description.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
                    description.Tag = "NO_LOCALIZE;NO_NUMBER";
                    Panel viewport = new Panel();
                    viewport.Dock = DockStyle.Fill;
                    viewport.AutoScroll = true;
                    viewport.BackColor = Color.White;
                    // Anchored at the top-left of the auto-scrolling panel. Zoom changes this
                    // box's size, not the panel's, so the panel shows scrollbars when the page
                    // grows larger than the panel.
                    PictureBox page = new PictureBox();
                    page.Location = new Point(0, 0);
                    page.SizeMode = PictureBoxSizeMode.Zoom;
                    page.BackColor = Color.White;
                    page.TabStop = false;
                    viewport.Controls.Add(page);
                    // Stays null when loading fails; resizePage and the final dispose both check
                    // for that.
                    Image document = null;
                    try {
                        // The resource name uses the uppercase language code, e.g. "FR" gives
                        // "W1130.ActivationGuide.FR.png". If that resource is absent, the German
                        // image is tried next.
                        string language = (W500Localization.CurrentLanguage ?? "DE").ToUpperInvariant();
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        using (Stream stream = assembly.GetManifestResourceStream("W1130.ActivationGuide." + language + ".png")
                            ?? assembly.GetManifestResourceStream("W1130.ActivationGuide.DE.png"))
                        using (Image loaded = stream == null ? null : Image.FromStream(stream)) {
                            // Copied into a new Bitmap because an image from Image.FromStream
                            // needs its stream for its whole lifetime, and the stream is disposed
                            // when this using block ends.
                            if (loaded != null) document = new Bitmap(loaded);
                        }
                        // Sends the case where neither resource exists through the same fallback
                        // as a decoding error.
                        if (document == null) throw new InvalidDataException();
                        page.Image = document;
                    } catch {
                        // On any load failure the viewport shows this text label instead of the
                        // picture, and the PictureBox stays empty.
                        viewport.Controls.Add(new Label { Text = W1130GuideWords.T("ImageMissing"), Dock = DockStyle.Top, AutoSize = true, Tag = "NO_LOCALIZE;NO_NUMBER" });
                    }

                    FlowLayoutPanel buttons = new FlowLayoutPanel();
                    buttons.Dock = DockStyle.Fill;
                    buttons.AutoSize = true;
                    buttons.WrapContents = true;
                    buttons.Padding = new Padding(0, 10, 0, 0);
                    buttons.Tag = "NO_LOCALIZE;NO_NUMBER";
                    Button zoomOut = new Button { Text = "−", Width = 45, Height = 38, AccessibleName = "Zoom −", Tag = "NO_LOCALIZE;NO_NUMBER" };
                    Button zoomIn = new Button { Text = "+", Width = 45, Height = 38, AccessibleName = "Zoom +", Tag = "NO_LOCALIZE;NO_NUMBER" };
                    Button fit = new Button { Text = W1130GuideWords.T("Fit"), AutoSize = true, MinimumSize = new Size(0, 38), Tag = "NO_LOCALIZE;NO_NUMBER" };
                    // Because its DialogResult is OK, clicking this button closes the dialog and
                    // makes Show return true.
                    Button license = new Button { Text = W1101LicenseWords.Title, AutoSize = true, MinimumSize = new Size(0, 38), DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE;NO_NUMBER" };
                    // Also set as CancelButton below, so Escape acts like this button and returns
                    // false.
                    Button close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, MinimumSize = new Size(0, 38), DialogResult = DialogResult.Cancel, Tag = "NO_LOCALIZE;NO_NUMBER" };
                    buttons.Controls.AddRange(new Control[] { zoomOut, zoomIn, fit, license, close });
                    layout.Controls.Add(description, 0, 0);
                    layout.Controls.Add(viewport, 0, 1);
                    layout.Controls.Add(buttons, 0, 2);
                    form.Controls.Add(layout);
                    form.CancelButton = close;

                    // Zoom factor shared by the button handlers and resizePage. It runs from 0.5
                    // to 3 in steps of 0.25; 1 means the page fills the viewport width.
                    float zoom = 1f;
                    Action resizePage = () => {
                        if (document == null) return;
                        // Takes the viewport's inner width minus a scrollbar width and an 8-pixel
                        // margin, multiplies it by zoom, and never goes below 100. Example:
                        // viewport 830, scrollbar 17, zoom 1.25 gives (830 - 17 - 8) * 1.25 =
                        // 1006.
                        int width = Math.Max(100, (int)((viewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8) * zoom));
                        // Height keeps the image's aspect ratio, and the double arithmetic avoids
                        // int overflow in width * height. Example: a 1000 x 1400 image at width
                        // 805 gives a height of 1127.
                        page.Size = new Size(width, Math.Max(1, (int)((double)width * document.Height / document.Width)));
                    };
                    // Each zoom click is clamped and resizes at once; clicking at a limit leaves
                    // the size unchanged.
                    zoomOut.Click += delegate { zoom = Math.Max(0.5f, zoom - 0.25f); resizePage(); };
                    zoomIn.Click += delegate { zoom = Math.Min(3f, zoom + 0.25f); resizePage(); };
                    fit.Click += delegate { zoom = 1f; resizePage(); };
                    // Caps the description label's width at the form width minus 40 (at least 200)
                    // so long text wraps instead of widening the form. The page is also refitted
                    // because the viewport width changed.
                    viewport.Resize += delegate { description.MaximumSize = new Size(Math.Max(200, form.ClientSize.Width - 40), 0); resizePage(); };

                    // Re-reads the license state and updates the dialog to match. It runs on Shown
                    // and on every timer tick.
                    Action refresh = () => {
                        W1130GuideState state = ReadState();
                        if (state == W1130GuideState.Full) {
                            // When activation completes, the dialog closes with Cancel, so Show
                            // returns false even though the license is now full.
                            form.DialogResult = DialogResult.Cancel;
                            form.Close();
                            return;
                        }
                        string text = Description(state);
                        // A client installation always gets the client hint whatever its state.
                        // Otherwise Deactivated gets the transfer hint and every other non-Full
                        // state gets the offline-guide line. Example: Demo without the client role
                        // shows the Demo text followed by the Offline text.
                        if (client) text = text + "\r\n" + W1130GuideWords.T("ClientHelp");
                        else if (state == W1130GuideState.Deactivated) text = text + "\r\n" + W1130GuideWords.T("MoveHelp");
                        else text = text + "\r\n" + W1130GuideWords.T("Offline");
                        // Assigns only on change, so the label is not laid out again on every
                        // tick.
                        if (description.Text != text) description.Text = text;
                        // W1130GuidePolicy decides from the state and the role whether the license
                        // button, and so the OK path, is offered.
                        license.Visible = W1130GuidePolicy.CanOpenLicense(state, client);
                    };
                    stateTimer.Tick += delegate { refresh(); };
                    // The first refresh runs on Shown so the text is correct before the first tick
                    // one second later. resizePage runs once the layout has given the viewport its
                    // real size, and polling starts only after that.
                    form.Shown += delegate { refresh(); resizePage(); stateTimer.Start(); };
                    try {
                        return form.ShowDialog(owner) == DialogResult.OK;
                    } finally {
                        // Polling stops before cleanup so no tick runs while the form is being
                        // torn down. The image is detached from the PictureBox before the bitmap
                        // is disposed so it is never painted after disposal.
                        stateTimer.Stop();
                        page.Image = null;
                        if (document != null) document.Dispose();
                    }
                }
            }
        }
    }
}
