/*
 * Runs speech input for form fields in controlled steps. A session decides when recognized text
 * may become a field's value. A policy class decides which field keys qualify, what counts as a
 * spoken cancel and whether text is an acceptable number. A table supplies the localized texts,
 * and a small local file stores whether the feature is switched on. A caller starts a session to
 * get a token, passes recognizer results and the end event with that token, lets the user edit the
 * preview, and then applies or discards it. Each step that ends or restarts listening bumps a
 * generation counter, so results carrying an older token are ignored.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Holds one preview at a time and moves it through these states: idle, listening, reviewing,
    /// cancel marked, then applied or discarded. Methods return false or do nothing instead of
    /// throwing for stale or out-of-order events. The only exceptions are Start, when the feature
    /// or field is not allowed, and ApplyPreview, when CanApply is false.
    /// </summary>
    internal sealed class W2510VoiceSession
    {
        /// <summary>
        /// Token counter. Start returns its new value. Every later Start, Complete, CancelTap,
        /// Discard and spoken cancel increments it again, so a callback holding an earlier token
        /// fails the check in Recognized and Complete.
        /// </summary>
        private long generation;
        /// <summary>
        /// Counts Cancel taps since the last Start, Discard or spoken cancel. The second tap
        /// discards the preview.
        /// </summary>
        private int cancelTaps;
        /// <summary>
        /// Set by Start and cleared only by Discard. It keeps EditPreview and CanApply from acting
        /// on a session that was never started or has already been applied or discarded.
        /// </summary>
        private bool started;
        /// <summary>
        /// Never null. It starts as "" and EditPreview turns null into "", so Length and the
        /// whitespace checks are always safe.
        /// </summary>
        private string preview = "";
        internal bool Listening { get; private set; }
        internal bool CancelMarked { get; private set; }
        internal string Preview { get { return preview; } }
        internal long Generation { get { return generation; } }
        internal bool HasPreview { get { return !String.IsNullOrWhiteSpace(preview); } }
        /// <summary>
        /// Apply is allowed only after a started session has stopped listening, is not marked for
        /// cancel, and holds something other than whitespace. For example, after Start,
        /// Recognized("10") and Complete, CanApply is true. A later CancelTap makes it false.
        /// </summary>
        internal bool CanApply { get { return started && HasPreview && !Listening && !CancelMarked; } }

        /// <summary>
        /// Refuses to start unless both flags are true. Otherwise it resets the preview and cancel
        /// state from any earlier session and returns the fresh token. The caller must pass this
        /// token back with each recognizer callback.
        /// </summary>
        internal long Start(bool enabled, bool fieldAllowed)
        {
            if (!enabled || !fieldAllowed) throw new InvalidOperationException("Speech input is disabled or this field is not editable.");
            // The preview is cleared on each start, so text from a previous session is never
            // appended to.
            generation++; preview = ""; cancelTaps = 0; CancelMarked = false; Listening = true; started = true;
            return generation;
        }

        /// <summary>
        /// Accepts one recognized phrase for the current token. It returns true when the phrase was
        /// used, either as a cancel or as preview text. It returns false for an old token, after
        /// listening has stopped, or for blank text.
        /// </summary>
        internal bool Recognized(long token, string text, string language)
        {
            if (!Listening || token != generation || String.IsNullOrWhiteSpace(text)) return false;
            // A spoken cancel word stops listening and marks cancel but keeps the preview. It
            // resets cancelTaps to 0, so two more taps are still needed to discard. Bumping
            // generation rejects any further results from this recognition run.
            if (W2510VoicePolicy.IsCancelCommand(text, language))
            { CancelMarked = true; cancelTaps = 0; Listening = false; generation++; return true; }
            // Appends the trimmed phrase, separated by one space. For example, "" plus "  Meier "
            // gives "Meier", and a following "Hans" gives "Meier Hans".
            preview = (preview.Length == 0 ? "" : preview + " ") + text.Trim();
            return true;
        }

        /// <summary>
        /// Handles the end of recognition for the current token. It stops listening and bumps
        /// generation so a late Recognized with the same token is ignored. A second call, or a call
        /// with an old token, returns false.
        /// </summary>
        internal bool Complete(long token)
        { if (token != generation || !Listening) return false; Listening = false; generation++; return true; }

        /// <summary>
        /// Manual correction is possible only while reviewing: after Start, once listening has
        /// stopped, and before any cancel mark. Calls outside that window are silently ignored.
        /// </summary>
        internal void EditPreview(string text)
        { if (!started || Listening || CancelMarked) return; preview = text ?? ""; }

        /// <summary>
        /// Each call stops listening and marks cancel, even when no session is running. The first
        /// tap returns false and keeps the preview. The second tap since the last reset calls
        /// Discard and returns true.
        /// </summary>
        internal bool CancelTap()
        {
            Listening = false; generation++; CancelMarked = true; cancelTaps++;
            if (cancelTaps < 2) return false;
            Discard(); return true;
        }

        /// <summary>
        /// Returns the preview exactly as stored, untrimmed, and then resets the session. Calling
        /// it again throws until a new Start produces a new reviewable preview.
        /// </summary>
        internal string ApplyPreview()
        {
            if (!CanApply) throw new InvalidOperationException("There is no confirmed preview available.");
            string value = preview; Discard(); return value;
        }

        /// <summary>
        /// Fully resets the session, including started. It bumps generation so every token handed
        /// out so far becomes stale.
        /// </summary>
        internal void Discard()
        { generation++; preview = ""; Listening = false; CancelMarked = false; cancelTaps = 0; started = false; }
    }

    /// <summary>
    /// Pure checks with no state: which field keys may take speech input, whether a phrase is the
    /// cancel word, and whether text is a plain number within bounds.
    /// </summary>
    internal static class W2510VoicePolicy
    {
        /// <summary>
        /// A null key falls through to the default branch, where the null check returns false
        /// before Regex.IsMatch, which would throw on null.
        /// </summary>
        internal static bool IsAllowedField(string key)
        {
            switch (key)
            {
                case "W-01.30": case "W-03.30": case "W-01.70": case "W-03.70": case "W-01.80":
                case "W-03.20": case "W-03.60": case "W-03.62": case "W-03.55.2": case "W-03.55.3":
                    return true;
                default:
                    // The pattern must match the whole key. \A and \z also reject a trailing
                    // newline. The series number must be 1 to 60 with no leading zero:
                    // "W-03.50-Serie-60" matches, while "W-03.50-Serie-61", "-0" and "-07" do not.
                    return key != null && Regex.IsMatch(key, @"\AW-03\.50-Serie-(?:[1-9]|[1-5][0-9]|60)\z", RegexOptions.CultureInvariant);
            }
        }

        /// <summary>
        /// Language codes are compared in lower case, so "EN" gives "cancel". Null is treated as
        /// "de", and any code not listed also returns the German word.
        /// </summary>
        internal static string CancelCommand(string language)
        {
            switch ((language ?? "de").ToLowerInvariant())
            {
                case "en": return "cancel";
                case "nl": return "annuleren";
                case "fr": return "annuler";
                case "es": return "cancelar";
                case "pt": return "cancelar";
                case "ru": return "отмена";
                case "el": return "ακύρωση";
                default: return "abbruch";
            }
        }
        /// <summary>
        /// Matches only when the whole phrase is the cancel word. Surrounding whitespace and
        /// trailing or leading punctuation are stripped, so "Cancel!" matches for "en", but "cancel
        /// please" does not. The German word is accepted in every language, in addition to the
        /// language's own word.
        /// </summary>
        internal static bool IsCancelCommand(string text, string language)
        {
            string clean = (text ?? "").Trim().Trim('.', ',', '!', '?', ';', ':').Trim();
            return String.Equals(clean, "abbruch", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(clean, CancelCommand(language), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns true and sets value only if the text is a plain number inside the inclusive
        /// range [minimum, maximum] with at most decimalPlaces decimals. Otherwise value is 0.
        /// </summary>
        internal static bool TryNumber(string text, CultureInfo culture, decimal minimum, decimal maximum,
            int decimalPlaces, out decimal value)
        {
            value = 0; string clean = (text ?? "").Trim();
            // Accepts an optional sign, digits, and at most one '.' or ',' followed by digits.
            // This rejects thousands separators ("1.000,5"), exponents, a leading or trailing
            // separator (".5", "5."), and inner spaces.
            if (!Regex.IsMatch(clean, @"\A[+-]?[0-9]+(?:[.,][0-9]+)?\z", RegexOptions.CultureInvariant)) return false;
            decimal number;
            // Turns a comma into a point so invariant parsing works for either decimal mark. For
            // example, "9,75" with range 0–10.9 and 1 decimal place parses to 9.75, but rounding
            // gives a different value, so it is rejected. "10.50" with 1 place passes, because
            // decimal equality ignores trailing zeros. A digit string too large for decimal makes
            // TryParse fail. A negative decimalPlaces makes decimal.Round throw.
            if (!decimal.TryParse(clean.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out number) || number < minimum || number > maximum ||
                decimal.Round(number, decimalPlaces) != number) return false;
            value = number; return true;
        }
    }

    /// <summary>
    /// Looks up localized speech-input texts by key.
    /// </summary>
    internal static class W2510VoiceText
    {
        /// <summary>
        /// Uses W500Localization.CurrentLanguage as the language.
        /// </summary>
        internal static string T(string key) { return T(key, W500Localization.CurrentLanguage); }
        /// <summary>
        /// An unknown key throws ArgumentException. A null language is treated as "de", and an
        /// unknown language falls back to index 0, which is the German entry.
        /// </summary>
        internal static string T(string key, string language)
        {
            string[] values;
            if (!Words.TryGetValue(key, out values)) throw new ArgumentException("Unknown speech text key.", "key");
            int index = Array.IndexOf(Languages, (language ?? "de").ToLowerInvariant());
            return values[index < 0 ? 0 : index];
        }
        /// <summary>
        /// Fixes the column order of every array in Words. Each array must list its texts in this
        /// order. An array shorter than this list would make the lookup for a later language throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] Languages = { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive and must be spelled exactly as
        /// in calls to T.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> Words =
            new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "CompetitionName", new[] { "Bezeichnung", "Название соревнования", "Competition name", "Wedstrijdnaam", "Nom de la compétition", "Nombre de la competición", "Nome da competição", "Όνομα αγώνα" } },
            { "Location", new[] { "Schießstand / Ort", "Стрельбище / место", "Shooting range / location", "Schietbaan / plaats", "Stand de tir / lieu", "Campo de tiro / lugar", "Carreira de tiro / local", "Σκοπευτήριο / τόπος" } },
            { "Director", new[] { "Wettkampfleitung", "Руководитель соревнования", "Competition director", "Wedstrijdleiding", "Direction de la compétition", "Dirección de competición", "Direção da competição", "Διεύθυνση αγώνα" } },
            { "FirstName", new[] { "Vorname", "Имя", "First name", "Voornaam", "Prénom", "Nombre", "Nome", "Όνομα" } },
            { "LastName", new[] { "Nachname", "Фамилия", "Last name", "Achternaam", "Nom", "Apellidos", "Sobrenome", "Επώνυμο" } },
            { "CorrectionReason", new[] { "Korrekturgrund", "Причина исправления", "Correction reason", "Reden voor correctie", "Motif de correction", "Motivo de corrección", "Motivo da correção", "Αιτία διόρθωσης" } },
            { "Note", new[] { "Bemerkung", "Примечание", "Note", "Opmerking", "Remarque", "Observación", "Observação", "Παρατήρηση" } }, { "CorrectedTotal", new[] { "Korrigierte Gesamtringzahl", "Исправленный итоговый результат", "Corrected total score", "Gecorrigeerde totaalscore", "Score total corrigé", "Puntuación total corregida", "Pontuação total corrigida", "Διορθωμένη συνολική βαθμολογία" } },
            { "TieDistance", new[] { "Trefferlage in Millimeter", "Расстояние попадания в миллиметрах", "Hit distance in millimetres", "Trefferafstand in millimeters", "Distance d'impact en millimètres", "Distancia de impacto en milímetros", "Distância do impacto em milímetros", "Απόσταση βολής σε χιλιοστά" } },
            { "Priority", new[] { "Manuelle Priorität", "Ручной приоритет", "Manual priority", "Handmatige prioriteit", "Priorité manuelle", "Prioridad manual", "Prioridade manual", "Χειροκίνητη προτεραιότητα" } },
            { "Series", new[] { "Serie", "Серия", "Series", "Serie", "Série", "Serie", "Série", "Σειρά" } },
            { "Title", new[] { "Spracheingabe – optionales Goodie, ohne zugesicherte Funktion", "Голосовой ввод — необязательная возможность без гарантии работы", "Speech input – optional extra, with no guaranteed functionality", "Spraakinvoer – optioneel extraatje, zonder gegarandeerde werking", "Saisie vocale – option facultative, sans garantie de fonctionnement", "Entrada de voz – función opcional, sin funcionamiento garantizado", "Entrada por voz – extra opcional, sem funcionamento garantido", "Φωνητική εισαγωγή – προαιρετική δυνατότητα χωρίς εγγύηση λειτουργίας" } },
            { "Enabled", new[] { "Spracheingabe einschalten (Goodie)", "Включить голосовой ввод (дополнительно)", "Enable speech input (optional extra)", "Spraakinvoer inschakelen (extraatje)", "Activer la saisie vocale (option)", "Activar entrada de voz (opcional)", "Ativar entrada por voz (extra)", "Ενεργοποίηση φωνητικής εισαγωγής (προαιρετικά)" } },
            { "Menu", new[] { "Spracheingabe (Goodie)", "Голосовой ввод (дополнительно)", "Speech input (optional extra)", "Spraakinvoer (extraatje)", "Saisie vocale (option)", "Entrada de voz (opcional)", "Entrada por voz (extra)", "Φωνητική εισαγωγή (προαιρετικά)" } },
            { "Help", new[] { "Standardmäßig ausgeschaltet. Einschalten startet kein Mikrofon. W verwendet einen passenden, in Windows installierten Spracherkenner; fehlende Sprachpakete oder Mikrofonrechte können die Funktion verhindern. Ein Feld auswählen, Mikrofon antippen, Vorschau prüfen und ausdrücklich Übernehmen wählen. Bis dahin bleibt das Feld unverändert. Danach gelten die vorhandenen Änderungs-, Entwurfs- und Speicherregeln des Feldes. W betätigt dabei keine Speichern- oder Bestätigungsschaltfläche. Das gesprochene Wort Abbruch markiert Abbrechen; erst zwei Tipps verwerfen die Vorschau. Kennungen, Passwörter, Lizenz-, OneDrive- und Importfelder sind ausgeschlossen.", "Изначально выключено. Включение не запускает микрофон. W использует подходящий распознаватель, установленный в Windows; отсутствие языкового пакета или разрешения на микрофон может мешать работе. Выберите поле, нажмите микрофон, проверьте текст и явно выберите «Применить». До этого поле не меняется. Затем действуют обычные правила изменений, черновиков и сохранения этого поля. W не нажимает кнопки сохранения или подтверждения. Слово «Отмена» выделяет отмену; только два нажатия удаляют предварительный текст. Идентификаторы, пароли, лицензии, OneDrive и поля импорта исключены.", "Off by default. Enabling does not start the microphone. W uses a matching recognizer installed in Windows; missing language packs or microphone permission may prevent it from working. Choose a field, tap the microphone, check the preview and explicitly choose Apply. The field remains unchanged until then. Afterwards the field's existing change, draft and saving rules apply. W does not press a Save or confirmation button. Saying Cancel highlights Cancel; only two taps discard the preview. Identifiers, passwords, licence, OneDrive and import fields are excluded.", "Standaard uitgeschakeld. Inschakelen start de microfoon niet. W gebruikt een passende herkenner die in Windows is geïnstalleerd; ontbrekende taalpakketten of microfoonrechten kunnen werking verhinderen. Kies een veld, tik op de microfoon, controleer de tekst en kies uitdrukkelijk Overnemen. Tot dan blijft het veld ongewijzigd. Daarna gelden de bestaande regels voor wijzigingen, concepten en opslaan van het veld. W drukt niet op Opslaan of een bevestigingsknop. Annuleren zeggen markeert Annuleren; pas twee tikken verwerpen de tekst. Identificaties, wachtwoorden, licentie-, OneDrive- en importvelden zijn uitgesloten.", "Désactivée par défaut. L'activation ne démarre pas le microphone. W utilise un moteur adapté installé dans Windows ; les packs linguistiques ou autorisations manquants peuvent empêcher son fonctionnement. Choisissez un champ, touchez le microphone, vérifiez le texte puis choisissez explicitement Appliquer. Le champ reste inchangé jusque-là. Ensuite, ses règles habituelles de modification, de brouillon et d'enregistrement s'appliquent. W n'actionne aucun bouton Enregistrer ou de confirmation. Dire Annuler met Annuler en évidence ; seuls deux appuis suppriment l'aperçu. Identifiants, mots de passe, licences, OneDrive et importations sont exclus.", "Desactivada de forma predeterminada. Activarla no inicia el micrófono. W usa un reconocedor compatible instalado en Windows; la falta de paquetes de idioma o permiso de micrófono puede impedir su funcionamiento. Elija un campo, pulse el micrófono, revise el texto y elija explícitamente Aplicar. Hasta entonces el campo no cambia. Después se aplican sus reglas habituales de cambios, borradores y guardado. W no pulsa botones de Guardar o confirmar. Decir Cancelar resalta Cancelar; solo dos pulsaciones descartan la vista previa. Se excluyen identificadores, contraseñas, licencias, OneDrive y campos de importación.", "Desativada por padrão. Ativar não inicia o microfone. W usa um reconhecedor compatível instalado no Windows; pacotes de idioma ou permissão de microfone ausentes podem impedir o funcionamento. Escolha um campo, toque no microfone, confira o texto e selecione explicitamente Aplicar. Até então, o campo não muda. Depois valem suas regras habituais de alterações, rascunhos e gravação. W não aciona botões de Salvar ou confirmar. Dizer Cancelar destaca Cancelar; apenas dois toques descartam a prévia. Identificadores, senhas, licenças, OneDrive e campos de importação são excluídos.", "Αρχικά απενεργοποιημένη. Η ενεργοποίηση δεν ξεκινά το μικρόφωνο. Το W χρησιμοποιεί συμβατό μηχανισμό εγκατεστημένο στα Windows· η έλλειψη γλωσσικού πακέτου ή άδειας μικροφώνου μπορεί να εμποδίσει τη λειτουργία. Επιλέξτε πεδίο, πατήστε το μικρόφωνο, ελέγξτε το κείμενο και επιλέξτε ρητά Εφαρμογή. Ως τότε το πεδίο δεν αλλάζει. Έπειτα ισχύουν οι συνήθεις κανόνες αλλαγών, πρόχειρων και αποθήκευσης του πεδίου. Το W δεν πατά κουμπιά αποθήκευσης ή επιβεβαίωσης. Η λέξη Ακύρωση επισημαίνει την ακύρωση· μόνο δύο πατήματα απορρίπτουν την προεπισκόπηση. Εξαιρούνται αναγνωριστικά, κωδικοί, άδειες, OneDrive και πεδία εισαγωγής." } },
            { "Field", new[] { "Zielfeld", "Поле назначения", "Target field", "Doelveld", "Champ cible", "Campo de destino", "Campo de destino", "Πεδίο προορισμού" } },
            { "Preview", new[] { "Erkannter Text – prüfen und bei Bedarf korrigieren", "Распознанный текст — проверьте и исправьте", "Recognized text – review and correct if needed", "Herkende tekst – controleren en zo nodig corrigeren", "Texte reconnu – vérifier et corriger si nécessaire", "Texto reconocido – revisar y corregir si hace falta", "Texto reconhecido – confira e corrija se necessário", "Αναγνωρισμένο κείμενο – έλεγχος και διόρθωση" } },
            { "Microphone", new[] { "Mikrofon starten", "Запустить микрофон", "Start microphone", "Microfoon starten", "Démarrer le microphone", "Iniciar micrófono", "Iniciar microfone", "Έναρξη μικροφώνου" } },
            { "Stop", new[] { "Aufnahme stoppen", "Остановить запись", "Stop listening", "Opname stoppen", "Arrêter l'écoute", "Detener escucha", "Parar escuta", "Διακοπή ακρόασης" } },
            { "Apply", new[] { "Übernehmen", "Применить", "Apply", "Overnemen", "Appliquer", "Aplicar", "Aplicar", "Εφαρμογή" } },
            { "Cancel", new[] { "Abbrechen", "Отмена", "Cancel", "Annuleren", "Annuler", "Cancelar", "Cancelar", "Ακύρωση" } },
            { "Close", new[] { "Schließen", "Закрыть", "Close", "Sluiten", "Fermer", "Cerrar", "Fechar", "Κλείσιμο" } },
            { "Ready", new[] { "Mikrofon aus. Ein bearbeitbares Feld auswählen, dann Mikrofon starten.", "Микрофон выключен. Выберите доступное поле и запустите микрофон.", "Microphone off. Choose an editable field, then start the microphone.", "Microfoon uit. Kies een bewerkbaar veld en start de microfoon.", "Microphone arrêté. Choisissez un champ modifiable, puis démarrez le microphone.", "Micrófono apagado. Elija un campo editable e inicie el micrófono.", "Microfone desligado. Escolha um campo editável e inicie o microfone.", "Μικρόφωνο κλειστό. Επιλέξτε επεξεργάσιμο πεδίο και ξεκινήστε το μικρόφωνο." } },
            { "Listening", new[] { "Mikrofon aktiv – maximal 30 Sekunden. Übernehmen bleibt gesperrt.", "Микрофон активен — не более 30 секунд. Применение пока заблокировано.", "Microphone active – at most 30 seconds. Apply is disabled.", "Microfoon actief – maximaal 30 seconden. Overnemen is geblokkeerd.", "Microphone actif – 30 secondes maximum. Appliquer est désactivé.", "Micrófono activo – 30 segundos como máximo. Aplicar está desactivado.", "Microfone ativo – no máximo 30 segundos. Aplicar está desativado.", "Μικρόφωνο ενεργό – έως 30 δευτερόλεπτα. Η Εφαρμογή είναι ανενεργή." } },
            { "Review", new[] { "Mikrofon aus. Vorschau prüfen. Nur Übernehmen ändert das Zielfeld; danach gelten dessen bisherige Speicherregeln.", "Микрофон выключен. Проверьте текст. Только «Применить» меняет поле; затем действуют обычные правила сохранения.", "Microphone off. Review the preview. Only Apply changes the target field; its usual saving rules then apply.", "Microfoon uit. Controleer de tekst. Alleen Overnemen wijzigt het doelveld; daarna gelden de bestaande opslagregels.", "Microphone arrêté. Vérifiez l'aperçu. Seul Appliquer modifie le champ ; ses règles habituelles d'enregistrement s'appliquent ensuite.", "Micrófono apagado. Revise el texto. Solo Aplicar cambia el campo; después rigen sus reglas habituales de guardado.", "Microfone desligado. Confira a prévia. Só Aplicar altera o campo; depois valem as regras habituais de gravação.", "Μικρόφωνο κλειστό. Ελέγξτε το κείμενο. Μόνο η Εφαρμογή αλλάζει το πεδίο· έπειτα ισχύουν οι συνήθεις κανόνες αποθήκευσης." } },
            { "NoResult", new[] { "Kein Text erkannt. Es wurde kein Zielfeld geändert.", "Текст не распознан. Поле назначения не изменено.", "No text recognized. No target field was changed.", "Geen tekst herkend. Er is geen doelveld gewijzigd.", "Aucun texte reconnu. Aucun champ cible n'a été modifié.", "No se reconoció texto. Ningún campo ha cambiado.", "Nenhum texto reconhecido. Nenhum campo foi alterado.", "Δεν αναγνωρίστηκε κείμενο. Κανένα πεδίο δεν άλλαξε." } },
            { "Unavailable", new[] { "Kein nutzbarer Windows-Spracherkenner für diese Sprache oder kein freigegebenes Mikrofon. Windows-Sprachpaket und Mikrofonrechte prüfen. Das Goodie ist optional.", "Нет подходящего распознавателя Windows для этого языка или доступа к микрофону. Проверьте языковой пакет и разрешения Windows. Функция необязательна.", "No usable Windows recognizer for this language, or no permitted microphone. Check the Windows language pack and microphone permissions. This extra is optional.", "Geen bruikbare Windows-herkenner voor deze taal of geen toegestane microfoon. Controleer taalpakket en microfoonrechten. Het extraatje is optioneel.", "Aucun moteur Windows utilisable pour cette langue ou aucun microphone autorisé. Vérifiez le pack linguistique et les autorisations Windows. Cette option est facultative.", "No hay reconocedor Windows utilizable para este idioma o permiso de micrófono. Compruebe el paquete de idioma y los permisos. La función es opcional.", "Não há reconhecedor Windows utilizável para este idioma ou microfone autorizado. Verifique o pacote de idioma e as permissões. Este extra é opcional.", "Δεν υπάρχει κατάλληλος μηχανισμός Windows για τη γλώσσα ή άδεια μικροφώνου. Ελέγξτε το γλωσσικό πακέτο και τις άδειες Windows. Η δυνατότητα είναι προαιρετική." } },
            { "Disabled", new[] { "Spracheingabe ist ausgeschaltet. Hier mit dem Schalter einschalten; dabei startet kein Mikrofon.", "Голосовой ввод выключен. Включите его здесь переключателем; микрофон при этом не запускается.", "Speech input is off. Enable it with the switch here; this does not start the microphone.", "Spraakinvoer staat uit. Schakel deze hier in; de microfoon start dan niet.", "Saisie vocale désactivée. Activez-la ici avec l'interrupteur ; cela ne démarre pas le microphone.", "Entrada de voz desactivada. Actívela con el interruptor aquí; esto no inicia el micrófono.", "Entrada por voz desativada. Ative com o interruptor aqui; isso não inicia o microfone.", "Φωνητική εισαγωγή κλειστή. Ενεργοποιήστε την από τον διακόπτη εδώ· το μικρόφωνο δεν ξεκινά." } },
            { "SettingFailed", new[] { "Die lokale Einstellung konnte nicht gespeichert werden. Der bisherige Zustand bleibt erhalten; Mikrofon aus.", "Локальная настройка не сохранена. Прежнее состояние сохранено; микрофон выключен.", "The local setting could not be saved. The previous state is retained; microphone off.", "De lokale instelling kon niet worden opgeslagen. De vorige toestand blijft behouden; microfoon uit.", "Le réglage local n'a pas pu être enregistré. L'état précédent est conservé ; microphone arrêté.", "No se pudo guardar el ajuste local. Se conserva el estado anterior; micrófono apagado.", "Não foi possível gravar a configuração local. O estado anterior permanece; microfone desligado.", "Δεν αποθηκεύτηκε η τοπική ρύθμιση. Διατηρείται η προηγούμενη κατάσταση· μικρόφωνο κλειστό." } },
            { "NoField", new[] { "Derzeit ist kein erlaubtes Feld bearbeitbar. Vorhandene W1/W2- und Leserechte gelten unverändert.", "Сейчас нет разрешённого поля для редактирования. Обычные права W1/W2 и режим чтения сохраняются.", "No allowed field is currently editable. Existing W1/W2 and read-only permissions still apply.", "Er is momenteel geen toegestaan veld bewerkbaar. Bestaande W1/W2- en leesrechten blijven gelden.", "Aucun champ autorisé n'est actuellement modifiable. Les droits W1/W2 et de lecture restent applicables.", "No hay un campo permitido editable. Se mantienen los permisos W1/W2 y de solo lectura.", "Nenhum campo permitido está editável. Os direitos W1/W2 e de leitura continuam valendo.", "Κανένα επιτρεπόμενο πεδίο δεν είναι επεξεργάσιμο. Ισχύουν τα υπάρχοντα δικαιώματα W1/W2 και ανάγνωσης." } },
            { "Changed", new[] { "Das Zielfeld oder die Bearbeitungsrechte haben sich geändert. Nichts übernommen; bitte eine neue Vorschau starten.", "Поле или права изменились. Ничего не применено; начните новый предварительный ввод.", "The target field or editing permissions changed. Nothing applied; please start a new preview.", "Het doelveld of de rechten zijn gewijzigd. Niets overgenomen; start een nieuwe tekstvoorvertoning.", "Le champ ou les droits ont changé. Rien n'a été appliqué ; démarrez un nouvel aperçu.", "El campo o los permisos han cambiado. No se aplicó nada; inicie una nueva vista previa.", "O campo ou as permissões mudaram. Nada foi aplicado; inicie uma nova prévia.", "Το πεδίο ή τα δικαιώματα άλλαξαν. Δεν εφαρμόστηκε τίποτα· ξεκινήστε νέα προεπισκόπηση." } },
            { "Invalid", new[] { "Der Text passt nicht in dieses Feld. Zahlen als Ziffern prüfen: Punkt oder Komma als Dezimalzeichen, kein Tausendertrenner; erlaubten Bereich und Nachkommastellen beachten.", "Текст не подходит для поля. Проверьте цифры: точка или запятая как десятичный знак, без разделителя тысяч; соблюдайте диапазон и точность.", "The text does not fit this field. Check numbers as digits: decimal point or comma, no thousands separators; respect the range and decimal places.", "De tekst past niet in dit veld. Controleer cijfers: punt of komma als decimaalteken, geen duizendtalscheiding; let op bereik en decimalen.", "Le texte ne convient pas au champ. Vérifiez les chiffres : point ou virgule décimale, aucun séparateur de milliers ; respectez la plage et les décimales.", "El texto no cabe en este campo. Revise las cifras: punto o coma decimal, sin separadores de miles; respete el rango y los decimales.", "O texto não cabe neste campo. Confira os dígitos: ponto ou vírgula decimal, sem separador de milhares; respeite o intervalo e as casas decimais.", "Το κείμενο δεν ταιριάζει στο πεδίο. Ελέγξτε τους αριθμούς ως ψηφία: τελεία ή κόμμα δεκαδικών, χωρίς διαχωριστικά χιλιάδων· τηρήστε εύρος και δεκαδικά." } },
            { "CancelMarked", new[] { "Abbrechen ist markiert. Zweimal tippen verwirft nur diese Vorschau; kein Datensatz wird gelöscht.", "Отмена выделена. Два нажатия удалят только этот текст; записи не удаляются.", "Cancel is highlighted. Two taps discard only this preview; no record is deleted.", "Annuleren is gemarkeerd. Twee tikken verwerpen alleen deze tekst; geen record wordt verwijderd.", "Annuler est mis en évidence. Deux appuis suppriment seulement cet aperçu ; aucun enregistrement n'est supprimé.", "Cancelar está resaltado. Dos pulsaciones descartan solo este texto; no se borra ningún registro.", "Cancelar está destacado. Dois toques descartam apenas esta prévia; nenhum registro é excluído.", "Η Ακύρωση επισημάνθηκε. Δύο πατήματα απορρίπτουν μόνο το κείμενο· καμία εγγραφή δεν διαγράφεται." } },
            { "CancelAgain", new[] { "Noch einmal Abbrechen tippen: nur die Vorschau wird verworfen.", "Нажмите «Отмена» ещё раз: удалится только предварительный текст.", "Tap Cancel once more: only the preview will be discarded.", "Tik nogmaals op Annuleren: alleen de tekst wordt verworpen.", "Appuyez encore sur Annuler : seul l'aperçu sera supprimé.", "Pulse Cancelar otra vez: solo se descartará el texto.", "Toque em Cancelar novamente: apenas a prévia será descartada.", "Πατήστε Ακύρωση άλλη μία φορά: απορρίπτεται μόνο το κείμενο." } }
        };
    }

    /// <summary>
    /// Stores the on/off switch for speech input in a small text file under the edition's data
    /// folder. Reads fail closed, meaning they report off. Writes go through a temporary file.
    /// </summary>
    internal static class W2510VoicePreferences
    {
        /// <summary>
        /// Recomputed on each access from W1703DataSeparation.DataRoot with
        /// W1703EditionConfig.DataSubfolder.
        /// </summary>
        private static string PathName
        {
            get { return System.IO.Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "w-voice-goodie-local.txt"); }
        }
        internal static bool Load() { return Load(PathName); }
        /// <summary>
        /// Returns true only if the file exists, is at most 16 bytes, and contains exactly "1"
        /// after trimming, so the "1\n" written by Save counts as on. A missing, oversized, other
        /// or unreadable file, including I/O and access errors, counts as off. Other exception
        /// types still propagate.
        /// </summary>
        internal static bool Load(string path)
        {
            try { return System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length <= 16 && String.Equals(System.IO.File.ReadAllText(path).Trim(), "1", StringComparison.Ordinal); }
            catch (System.IO.IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        internal static void Save(bool enabled) { Save(PathName, enabled); }
        /// <summary>
        /// Creates the folder if needed and writes "1\n" or "0\n" to a uniquely named temporary
        /// file in the same folder. It then swaps that file in with File.Replace, or moves it into
        /// place if no file exists yet, so the target is not left half-written. Failures propagate
        /// to the caller.
        /// </summary>
        internal static void Save(string path, bool enabled)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(temporary, enabled ? "1\n" : "0\n");
                // File.Replace needs an existing target, hence the branch. The null argument means
                // no backup copy is kept.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temporary, path, null);
                else System.IO.File.Move(temporary, path);
            }
            finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
        }
    }
}
