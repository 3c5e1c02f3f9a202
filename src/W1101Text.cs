/*
 * Supplies interface text in eight languages from one in-memory table, where each row holds a
 * key's text and a fixed column is chosen per two-letter language code. Lookups by key go through
 * T, which reads the language from W500Localization.CurrentLanguage. F formats the looked-up
 * pattern with arguments, and ThemeName and SessionType first turn their input into a key and then
 * call T. A second table is built once from the first and keyed by each row's German text, so
 * TryTranslateGerman can turn German strings into another language at run time. Both tables are
 * static, and no method here changes them after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// The class is static, so callers need no instance; its only state is the two static
    /// dictionaries at the end, created once when the type is first used. A malformed row is
    /// handled differently on the two lookup paths: T throws for it, while the German reverse
    /// lookup leaves it out without any error.
    /// </summary>
    internal static class W1101Text
    {
        /// <summary>
        /// Builds the reverse index for TryTranslateGerman by walking the rows of Values and
        /// storing each whole array under its German text, position 0. It reads Values during
        /// static initialization, so it relies on Values being declared before GermanEntries. C#
        /// runs static field initializers in textual order, and swapping the two declarations would
        /// leave Values null here and make the foreach throw NullReferenceException inside the type
        /// initializer, which would make every later use of the class fail.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string[]> BuildGermanEntries()
        {
            // Ordinal comparison makes the reverse lookup exact and case-sensitive, with no
            // culture rules. "Speichern" finds the Save row, but "speichern" or "Speichern " with
            // a trailing space does not.
            var result = new System.Collections.Generic.Dictionary<string, string[]>(
                System.StringComparer.Ordinal);
            // Each row adds at most one entry. The row's own key in Values (such as "Save") plays
            // no part here; only the German text inside the array is used as the new key.
            foreach (var pair in Values)
            {
                // Rows that are null or do not hold exactly eight texts are skipped rather than
                // failing, so such a row simply cannot be reverse-translated. The indexer
                // assignment, unlike Add, does not throw when two rows share the same German text.
                // The row enumerated later replaces the earlier one, so that German text would
                // translate by one row only.
                if (pair.Value != null && pair.Value.Length == 8)
                    result[pair.Value[0]] = pair.Value;
            }
            // The new dictionary holds references to the same arrays as Values, since arrays are
            // reference types and only the reference is assigned, so both tables see the same
            // eight strings for each row.
            return result;
        }

        /// <summary>
        /// Translates a string that is expected to be one of the table's German texts into the
        /// language named by languageCode. It returns true only when the exact German text is
        /// found. On every false path, translated still holds the input, so callers can use it
        /// either way. Example: ("Abbrechen", "es") finds the Cancel row, LanguageIndex gives 5,
        /// and translated becomes "Cancelar".
        /// </summary>
        internal static bool TryTranslateGerman(string text, string languageCode,
            out string translated)
        {
            // Assigned before any early return because an out parameter must be set on every path.
            // Using the input rather than null lets a caller show translated without checking the
            // result, falling back to the original German string.
            translated = text;
            // Null and empty input return false, with translated equal to the input, so null stays
            // null. This check also keeps TryGetValue from getting a null key, for which the
            // dictionary would throw ArgumentNullException.
            if (string.IsNullOrEmpty(text)) return false;
            string[] languages;
            // A miss covers any text that is not a German entry. That includes text already in
            // another language, such as the English "Save", and text that differs from a German
            // entry only in case or surrounding whitespace.
            if (!GermanEntries.TryGetValue(text, out languages)) return false;
            // Arrays in GermanEntries all have eight elements, because BuildGermanEntries keeps
            // only those, so any index from LanguageIndex (0 to 7) is in range. An unknown code
            // maps to 0, which returns the German text itself while still reporting success. For
            // example, ("Urkunden", "it") yields "Urkunden" and true.
            translated = languages[LanguageIndex(languageCode)];
            // True means a row was found, not that the text changed. For German or unrecognized
            // codes, translated is the same string as the input, so callers cannot use the result
            // to tell whether a translation took place.
            return true;
        }

        /// <summary>
        /// Maps a language code to a column of a row: de 0, ru 1, en 2, nl 3, fr 4, es 5, pt 6, el
        /// 7, in the column order the table's comment gives. Any other value falls back to 0, so
        /// German is the default and the result always fits an eight-element row. That includes
        /// null, empty, whitespace and regional forms such as "en-US" or "pt_BR".
        /// </summary>
        private static int LanguageIndex(string code)
        {
            // Null is replaced by "de" before Trim, so the call cannot throw. Trimming and
            // ToLowerInvariant turn both " EN " and "En" into "en". The invariant culture keeps
            // the lowering the same on every machine, for example unaffected by Turkish dotted and
            // dotless i rules.
            code = (code ?? "de").Trim().ToLowerInvariant();
            // The chained conditional tests whole-string equality, so only the bare two-letter
            // codes listed match. "ru" gives 1, while "rus" or "ru-RU" gives 0 and so German text.
            return code == "ru" ? 1 : code == "en" ? 2 : code == "nl" ? 3 :
                code == "fr" ? 4 : code == "es" ? 5 :
                code == "pt" ? 6 : code == "el" ? 7 : 0;
        }

        /// <summary>
        /// Returns the text for key in the current application language. Unlike TryTranslateGerman,
        /// it fails loudly. A key missing from Values, or a row without exactly eight texts, raises
        /// InvalidOperationException naming the key, so a misspelled key shows up at its first call
        /// instead of as blank or wrong text. Example: with CurrentLanguage "nl", T("Save") returns
        /// "Opslaan".
        /// </summary>
        internal static string T(string key)
        {
            string[] languages;
            // Keys are compared ordinally, so "save" or "Save " count as missing and throw. A null
            // key never reaches this message, because TryGetValue throws ArgumentNullException for
            // it first. The length test guards the indexing below, since a short row could
            // otherwise raise IndexOutOfRangeException for a later language.
            if (!Values.TryGetValue(key, out languages) || languages.Length != 8)
                throw new InvalidOperationException("Incomplete W1101 text: " + key);
            // The language value is read anew on every call rather than stored, so the result
            // follows whatever W500Localization.CurrentLanguage holds at call time. The index is
            // between 0 and 7, and the length check above makes sure the row has that element.
            return languages[LanguageIndex(W500Localization.CurrentLanguage)];
        }

        /// <summary>
        /// Looks up a composite format pattern with T and fills its numbered placeholders from
        /// arguments. MergeEventPrompt uses {0} to {3} and ReturnPrompt {0} to {2}. Passing fewer
        /// arguments than the highest placeholder needs makes string.Format throw FormatException,
        /// while extra arguments are ignored. Example: F("Months", 3) with language "en" gives "3
        /// month(s)", and with "fr" gives "3 mois".
        /// </summary>
        internal static string F(string key, params object[] arguments)
        {
            // How numbers and dates in the arguments are rendered is set by CurrentCulture, not by
            // the selected text language. A German pattern can therefore show an English-style
            // decimal separator if the thread culture is English. A missing key throws from T
            // before any formatting takes place.
            return string.Format(CultureInfo.CurrentCulture, T(key), arguments);
        }

        /// <summary>
        /// Turns a stored theme name into its display name for the current language by adding the
        /// prefix "Theme." and looking it up through T. Two names are first rewritten to the
        /// spelling used in the table's keys: "Hellblau" becomes "Blau" and "Blendfreies Weiß"
        /// becomes "Blendfrei Weiß". All other names pass through unchanged and must match a Theme
        /// row exactly. Example: "Hellblau" with language "fr" looks up "Theme.Blau" and gives
        /// "Bleu".
        /// </summary>
        internal static string ThemeName(string name)
        {
            // A name with no matching row makes T throw InvalidOperationException, so callers must
            // pass only names the table knows. That includes null, which concatenates to just
            // "Theme.", and any difference in capitalization. The match is ordinal, so every
            // character, including ß, must be the same as in the key; "Weiss" does not match
            // "Weiß".
            return T("Theme." + (name == "Hellblau" ? "Blau" :
                name == "Blendfreies Weiß" ? "Blendfrei Weiß" : name));
        }

        /// <summary>
        /// Maps a session type string, in any case and with surrounding whitespace, to one of three
        /// translated labels. "training" selects Training, and "meisterschaft" or "championship"
        /// select Championship. Every other value falls through to Competition, including null,
        /// empty and "competition" itself, so an unknown type is labeled rather than rejected.
        /// </summary>
        internal static string SessionType(string type)
        {
            // Null becomes an empty string before Trim, so no exception occurs. ToLowerInvariant
            // makes the comparison independent of culture; for example, " TRAINING " becomes
            // "training".
            var normalized = (type ?? "").Trim().ToLowerInvariant();
            // The chosen key is always one of three rows that each hold all eight texts, so T's
            // missing-key exception does not arise from this call. Example: "Meisterschaft" with
            // language "es" gives "Campeonato". "Wettkampf" with language "de" gives "Wettkampf",
            // but only because it reaches the default branch, not by matching a German name.
            return T(normalized == "training" ? "Training" :
                normalized == "meisterschaft" || normalized == "championship" ?
                    "Championship" : "Competition");
        }

        // Einheitliche Wörterbuchtabelle: Schlüssel je Sprache
        // in Deutsch, Russisch, Englisch, Niederländisch, Französisch, Spanisch,
        // Portugiesisch und Griechisch. Jede Zeile enthält acht Übersetzungen.
        private static readonly Dictionary<string, string[]> Values =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {"AverageResult", new[]{"Ø Ergebnis", "Средний результат", "Average result", "Gemiddeld resultaat", "Résultat moyen", "Resultado medio", "Resultado médio", "Μέσο αποτέλεσμα"}},
            {"Unit", new[]{"Einheit", "Единица", "Unit", "Eenheid", "Unité", "Unidad", "Unidade", "Μονάδα"}},
            {"PrintPdf", new[]{"Drucken / PDF", "Печать / PDF", "Print / PDF", "Afdrukken / PDF", "Imprimer / PDF", "Imprimir / PDF", "Imprimir / PDF", "Εκτύπωση / PDF"}},
            {"ExportCsv", new[]{"CSV exportieren", "Экспорт CSV", "Export CSV", "CSV exporteren", "Exporter CSV", "Exportar CSV", "Exportar CSV", "Εξαγωγή CSV"}},
            {"Summary", new[]{"Zusammenfassung", "Сводка", "Summary", "Samenvatting", "Synthèse", "Resumen", "Resumo", "Σύνοψη"}},
            {"IndividualResults", new[]{"Einzelergebnisse", "Отдельные результаты", "Individual results", "Afzonderlijke resultaten", "Résultats individuels", "Resultados individuales", "Resultados individuais", "Ατομικά αποτελέσματα"}},
            {"SavePdf", new[]{"PDF speichern", "Сохранить PDF", "Save PDF", "PDF opslaan", "Enregistrer PDF", "Guardar PDF", "Guardar PDF", "Αποθήκευση PDF"}},
            {"Print", new[]{"Drucken", "Печать", "Print", "Afdrukken", "Imprimer", "Imprimir", "Imprimir", "Εκτύπωση"}},
            {"ChooseOutput", new[]{"Ausgabe wählen", "Выбрать вывод", "Choose output", "Uitvoer kiezen", "Choisir la sortie", "Elegir salida", "Escolher saída", "Επιλογή εξόδου"}},
            {"NoOutputData", new[]{"Keine Daten zur Ausgabe vorhanden.", "Нет данных для вывода.", "No data available for output.", "Geen gegevens beschikbaar voor uitvoer.", "Aucune donnée à exporter.", "No hay datos para la salida.", "Não existem dados para a saída.", "Δεν υπάρχουν δεδομένα για έξοδο."}},
            {"CsvSaved", new[]{"CSV-Datei wurde gespeichert.", "Файл CSV сохранён.", "The CSV file was saved.", "Het CSV-bestand is opgeslagen.", "Le fichier CSV a été enregistré.", "Se guardó el archivo CSV.", "O ficheiro CSV foi guardado.", "Το αρχείο CSV αποθηκεύτηκε."}},
            {"ParallelChanges", new[]{"M und W besitzen unterschiedliche Ausgangsstände oder parallele Änderungen.", "У M и W разные исходные версии или параллельные изменения.", "M and W have different base versions or parallel changes.", "M en W hebben verschillende basisversies of gelijktijdige wijzigingen.", "M et W ont des versions initiales différentes ou des modifications parallèles.", "M y W tienen versiones de origen distintas o cambios paralelos.", "M e W têm versões de base diferentes ou alterações paralelas.", "Τα M και W έχουν διαφορετικές αρχικές εκδόσεις ή παράλληλες αλλαγές."}},
            {"LegacyConflict", new[]{"Eine alte SMX-Datei darf einen erweiterten Datensatz nicht still überschreiben.", "Старый файл SMX не может незаметно перезаписать расширенную запись.", "An old SMX file must not silently overwrite an extended record.", "Een oud SMX-bestand mag een uitgebreid record niet ongemerkt overschrijven.", "Un ancien fichier SMX ne doit pas écraser silencieusement un enregistrement étendu.", "Un archivo SMX antiguo no puede sobrescribir silenciosamente un registro ampliado.", "Um ficheiro SMX antigo não pode substituir silenciosamente um registo alargado.", "Ένα παλιό αρχείο SMX δεν επιτρέπεται να αντικαθιστά σιωπηρά εκτεταμένη εγγραφή."}},
            {"ExchangePreview", new[]{"SMX-Importvorschau", "Предпросмотр импорта SMX", "SMX import preview", "SMX-importvoorbeeld", "Aperçu de l’import SMX", "Vista previa de importación SMX", "Pré-visualização da importação SMX", "Προεπισκόπηση εισαγωγής SMX"}},
            {"Record", new[]{"Datensatz", "Запись", "Record", "Record", "Enregistrement", "Registro", "Registo", "Εγγραφή"}},
            {"Preview", new[]{"Vorschau", "Предпросмотр", "Preview", "Voorbeeld", "Aperçu", "Vista previa", "Pré-visualização", "Προεπισκόπηση"}},
            {"Decision", new[]{"Entscheidung", "Решение", "Decision", "Beslissing", "Décision", "Decisión", "Decisão", "Απόφαση"}},
            {"MVersion", new[]{"M-Stand", "Версия M", "M version", "M-versie", "Version M", "Versión M", "Versão M", "Έκδοση M"}},
            {"WVersion", new[]{"W-Stand", "Версия W", "W version", "W-versie", "Version W", "Versión W", "Versão W", "Έκδοση W"}},
            {"Skip", new[]{"Überspringen", "Пропустить", "Skip", "Overslaan", "Ignorer", "Omitir", "Ignorar", "Παράλειψη"}},
            {"ConfirmPreview", new[]{"Vorschau bestätigen", "Подтвердить предпросмотр", "Confirm preview", "Voorbeeld bevestigen", "Confirmer l’aperçu", "Confirmar vista previa", "Confirmar pré-visualização", "Επιβεβαίωση προεπισκόπησης"}},
            {"DecideConflict", new[]{"Bitte jeden Konflikt ausdrücklich entscheiden: M-Stand, W-Stand oder Überspringen.", "Для каждого конфликта выберите явно: версия M, версия W или пропустить.", "Explicitly resolve every conflict: M version, W version or skip.", "Beslis elk conflict expliciet: M-versie, W-versie of overslaan.", "Décidez explicitement pour chaque conflit : version M, version W ou ignorer.", "Resuelva cada conflicto expresamente: versión M, versión W u omitir.", "Resolva cada conflito explicitamente: versão M, versão W ou ignorar.", "Επιλύστε ρητά κάθε σύγκρουση: έκδοση M, έκδοση W ή παράλειψη."}},
            {"PreviewHint", new[]{"Neu, geändert, unverändert, zurückgezogen/gelöscht und Konflikte werden einzeln angezeigt. M-Stand übernimmt den eingehenden Datensatz; W-Stand erhält den vorhandenen. Eine Sicherung erfolgt vor jeder Übernahme.", "Новые, изменённые, неизменённые, отозванные/удалённые записи и конфликты показаны отдельно. Версия M принимает входящую запись; версия W сохраняет существующую. Перед каждым применением создаётся резервная копия.", "New, changed, unchanged, withdrawn/deleted records and conflicts are shown individually. M version accepts the incoming record; W version keeps the existing one. A backup is created before applying changes.", "Nieuwe, gewijzigde, ongewijzigde, ingetrokken/verwijderde records en conflicten staan apart. M-versie neemt het inkomende record over; W-versie behoudt het bestaande. Voor overname wordt een back-up gemaakt.", "Les éléments nouveaux, modifiés, inchangés, retirés/supprimés et les conflits sont affichés séparément. Version M accepte l’entrée ; version W conserve l’existant. Une sauvegarde précède l’application.", "Se muestran por separado registros nuevos, cambiados, sin cambios, retirados/eliminados y conflictos. Versión M acepta el registro entrante; versión W conserva el existente. Se crea una copia antes de aplicar cambios.", "Registos novos, alterados, inalterados, retirados/eliminados e conflitos surgem separadamente. Versão M aceita o registo recebido; versão W conserva o existente. É criada uma cópia antes da aplicação.", "Νέες, αλλαγμένες, αμετάβλητες, αποσυρμένες/διαγραμμένες εγγραφές και συγκρούσεις εμφανίζονται χωριστά. Η έκδοση M δέχεται την εισερχόμενη εγγραφή· η W κρατά την υπάρχουσα. Προηγείται αντίγραφο ασφαλείας."}},
            {"MergeEventPrompt", new[]{"Mögliche gemeinsame externe Veranstaltung:\n\n{0}\n{1} · {2}\n{3}\n\nJa: ausdrücklich dieser Veranstaltung zuordnen.\nNein: getrennte Veranstaltung anlegen.\nAbbrechen: gesamten Import abbrechen.", "Возможное общее внешнее мероприятие:\n\n{0}\n{1} · {2}\n{3}\n\nДа: явно связать с этим мероприятием.\nНет: создать отдельное мероприятие.\nОтмена: отменить весь импорт.", "Possible shared external event:\n\n{0}\n{1} · {2}\n{3}\n\nYes: explicitly link to this event.\nNo: create a separate event.\nCancel: cancel the entire import.", "Mogelijk gezamenlijk extern evenement:\n\n{0}\n{1} · {2}\n{3}\n\nJa: expliciet hieraan koppelen.\nNee: afzonderlijk evenement maken.\nAnnuleren: volledige import annuleren.", "Événement extérieur potentiellement commun :\n\n{0}\n{1} · {2}\n{3}\n\nOui : associer explicitement à cet événement.\nNon : créer un événement séparé.\nAnnuler : annuler tout l’import.", "Posible evento externo común:\n\n{0}\n{1} · {2}\n{3}\n\nSí: asociar expresamente a este evento.\nNo: crear un evento separado.\nCancelar: cancelar toda la importación.", "Possível evento externo comum:\n\n{0}\n{1} · {2}\n{3}\n\nSim: associar explicitamente a este evento.\nNão: criar um evento separado.\nCancelar: cancelar toda a importação.", "Πιθανή κοινή εξωτερική διοργάνωση:\n\n{0}\n{1} · {2}\n{3}\n\nΝαι: ρητή αντιστοίχιση σε αυτήν.\nΌχι: δημιουργία χωριστής διοργάνωσης.\nΑκύρωση: ακύρωση όλης της εισαγωγής."}},
            {"IncludePrompt", new[]{"Sollen die externen Wettkampfergebnisse dieses Schützen in seine vollständige Leistungsstatistik einbezogen werden?\n\nJa: einbeziehen.\nNein: getrennt anzeigen.\nDie Auswahl bleibt im Bereich Wettkämpfe außerhalb änderbar.", "Включить внешние результаты этого стрелка в полную статистику?\n\nДа: включить.\nНет: показывать отдельно.\nВыбор можно изменить в разделе внешних соревнований.", "Include this shooter’s external results in their complete performance statistics?\n\nYes: include.\nNo: display separately.\nYou can change this choice under External competitions.", "Externe resultaten van deze schutter opnemen in de volledige prestatiestatistiek?\n\nJa: opnemen.\nNee: apart tonen.\nDit blijft wijzigbaar bij Externe wedstrijden.", "Inclure les résultats extérieurs de ce tireur dans ses statistiques complètes ?\n\nOui : inclure.\nNon : afficher séparément.\nCe choix reste modifiable dans Compétitions extérieures.", "¿Incluir los resultados externos de este tirador en sus estadísticas completas?\n\nSí: incluir.\nNo: mostrar por separado.\nPuede cambiarlo en Competiciones externas.", "Incluir os resultados externos deste atirador nas estatísticas completas?\n\nSim: incluir.\nNão: mostrar separadamente.\nPode alterar a escolha em Competições externas.", "Να συμπεριληφθούν τα εξωτερικά αποτελέσματα του σκοπευτή στα πλήρη στατιστικά του;\n\nΝαι: συμπερίληψη.\nΌχι: χωριστή προβολή.\nΗ επιλογή αλλάζει στους Εξωτερικούς αγώνες."}},
            {"MapDiscipline", new[]{"Disziplin ausdrücklich zuordnen", "Явно сопоставить дисциплину", "Explicitly map discipline", "Discipline expliciet koppelen", "Associer explicitement la discipline", "Asociar la disciplina expresamente", "Associar explicitamente a disciplina", "Ρητή αντιστοίχιση αγωνίσματος"}},
            {"MapHint", new[]{"Die Zuordnung verknüpft den W-Katalog. Die historischen Regeln und Ergebnisse bleiben unverändert.", "Сопоставление связывает каталог W. Исторические правила и результаты сохраняются без изменений.", "Mapping links the W catalogue. Historical rules and results remain unchanged.", "De koppeling verbindt de W-catalogus. Historische regels en resultaten blijven ongewijzigd.", "L’association relie le catalogue W. Les règles et résultats historiques restent inchangés.", "La asociación enlaza el catálogo W. Se conservan las reglas y resultados históricos.", "A associação liga o catálogo W. As regras e resultados históricos ficam inalterados.", "Η αντιστοίχιση συνδέει τον κατάλογο W. Οι ιστορικοί κανόνες και τα αποτελέσματα διατηρούνται."}},
            {"ConfirmMapping", new[]{"Zuordnung bestätigen", "Подтвердить сопоставление", "Confirm mapping", "Koppeling bevestigen", "Confirmer l’association", "Confirmar asociación", "Confirmar associação", "Επιβεβαίωση αντιστοίχισης"}},
            {"ReturnPackage", new[]{"SMX-Rückpaket für M", "Ответный пакет SMX для M", "SMX return package for M", "SMX-retourpakket voor M", "Paquet SMX de retour pour M", "Paquete SMX de retorno para M", "Pacote SMX de retorno para M", "Πακέτο επιστροφής SMX για M"}},
            {"ReturnPrompt", new[]{"Ausgewählte Datensätze: {0}\nSchütze: {1}\nEmpfängerkennung: {2}\n\nDieses persönliche Rückpaket jetzt speichern?", "Выбранных записей: {0}\nСтрелок: {1}\nИдентификатор получателя: {2}\n\nСохранить личный ответный пакет?", "Selected records: {0}\nShooter: {1}\nRecipient ID: {2}\n\nSave this personal return package now?", "Geselecteerde records: {0}\nSchutter: {1}\nOntvanger-ID: {2}\n\nDit persoonlijke retourpakket nu opslaan?", "Enregistrements sélectionnés : {0}\nTireur : {1}\nIdentifiant destinataire : {2}\n\nEnregistrer ce paquet personnel de retour ?", "Registros seleccionados: {0}\nTirador: {1}\nIdentificador destinatario: {2}\n\n¿Guardar ahora este paquete personal?", "Registos selecionados: {0}\nAtirador: {1}\nIdentificador do destinatário: {2}\n\nGuardar agora este pacote pessoal?", "Επιλεγμένες εγγραφές: {0}\nΣκοπευτής: {1}\nΑναγνωριστικό παραλήπτη: {2}\n\nΑποθήκευση του προσωπικού πακέτου επιστροφής;"}},
            {"ReturnSaved", new[]{"Das persönliche SMX-Rückpaket wurde mit SHA-256-Prüfsumme gespeichert. Die gemeinsame M/W-Praxisfreigabe bleibt erforderlich.", "Личный ответный пакет SMX сохранён с контрольной суммой SHA-256. Совместная практическая проверка M/W ещё требуется.", "The personal SMX return package was saved with a SHA-256 checksum. Joint M/W practical validation is still required.", "Het persoonlijke SMX-retourpakket is met SHA-256-controlesom opgeslagen. Gezamenlijke M/W-praktijkvalidatie blijft nodig.", "Le paquet personnel SMX a été enregistré avec une somme SHA-256. La validation pratique commune M/W reste nécessaire.", "Se guardó el paquete SMX personal con suma SHA-256. Sigue pendiente la validación práctica conjunta M/W.", "O pacote SMX pessoal foi guardado com soma SHA-256. Continua necessária a validação prática conjunta M/W.", "Το προσωπικό πακέτο SMX αποθηκεύτηκε με άθροισμα SHA-256. Απαιτείται ακόμη κοινή πρακτική επικύρωση M/W."}},
            {"ChecksumFailed", new[]{"Prüfsumme der geschriebenen Datei stimmt nicht.", "Контрольная сумма записанного файла не совпадает.", "The written file’s checksum does not match.", "De controlesom van het geschreven bestand klopt niet.", "La somme de contrôle du fichier écrit ne correspond pas.", "No coincide la suma de comprobación del archivo escrito.", "A soma de verificação do ficheiro gravado não coincide.", "Το άθροισμα ελέγχου του αρχείου δεν συμφωνεί."}},
            {"ExtendedRequired", new[]{"Für eine sichere Rückkorrektur ist ein erweitertes M-SMX-Paket mit unveränderlichem Regelsnapshot erforderlich.", "Для безопасного обратного исправления нужен расширенный пакет M-SMX с неизменяемым снимком правил.", "Safe return corrections require an extended M-SMX package with an immutable rule snapshot.", "Veilige retourcorrecties vereisen een uitgebreid M-SMX-pakket met een onveranderlijke regelmomentopname.", "Une correction de retour sûre exige un paquet M-SMX étendu avec un instantané immuable des règles.", "La corrección segura de retorno exige un paquete M-SMX ampliado con una instantánea inmutable de reglas.", "A correção segura de retorno exige um pacote M-SMX alargado com um registo imutável das regras.", "Η ασφαλής διόρθωση επιστροφής απαιτεί εκτεταμένο πακέτο M-SMX με αμετάβλητο στιγμιότυπο κανόνων."}},
            {"EditMRecord", new[]{"M-Datensatz korrigieren", "Исправить запись M", "Correct M record", "M-record corrigeren", "Corriger l’enregistrement M", "Corregir registro M", "Corrigir registo M", "Διόρθωση εγγραφής M"}},
            {"WithdrawRecord", new[]{"Datensatz zurückziehen", "Отозвать запись", "Withdraw record", "Record intrekken", "Retirer l’enregistrement", "Retirar registro", "Retirar registo", "Απόσυρση εγγραφής"}},
            {"SaveRevision", new[]{"Neue Revision speichern", "Сохранить новую редакцию", "Save new revision", "Nieuwe revisie opslaan", "Enregistrer la nouvelle révision", "Guardar nueva revisión", "Guardar nova revisão", "Αποθήκευση νέας αναθεώρησης"}},
            {"RevisionHint", new[]{"Diese Korrektur erstellt eine neue Revision. Ergebniswerte und historische Regeln bleiben erhalten. Vor dem Speichern wird eine vollständige Sicherung erstellt; anschließend ist ein persönliches SMX-Rückpaket möglich.", "Исправление создаёт новую редакцию. Результаты и исторические правила сохраняются. Перед сохранением создаётся полная резервная копия; затем можно создать личный ответный пакет SMX.", "This correction creates a new revision. Result values and historical rules are preserved. A full backup is created before saving; a personal SMX return package can then be created.", "Deze correctie maakt een nieuwe revisie. Resultaten en historische regels blijven behouden. Voor opslaan wordt een volledige back-up gemaakt; daarna is een persoonlijk SMX-retourpakket mogelijk.", "Cette correction crée une nouvelle révision. Les résultats et règles historiques sont conservés. Une sauvegarde complète précède l’enregistrement ; un paquet personnel SMX peut ensuite être créé.", "La corrección crea una nueva revisión. Se conservan resultados y reglas históricas. Antes de guardar se crea una copia completa; después puede crear un paquete SMX personal de retorno.", "A correção cria uma nova revisão. Os resultados e regras históricos são preservados. É criada uma cópia completa antes de guardar; depois pode criar um pacote SMX pessoal de retorno.", "Η διόρθωση δημιουργεί νέα αναθεώρηση. Αποτελέσματα και ιστορικοί κανόνες διατηρούνται. Προηγείται πλήρες αντίγραφο ασφαλείας· μετά είναι δυνατή η προσωπική επιστροφή SMX."}},
            {"WholeNumbers", new[]{"Platzierung/Teilnehmerzahl müssen ganze Zahlen sein.", "Место и число участников должны быть целыми числами.", "Placement and participant count must be whole numbers.", "Plaats en deelnemersaantal moeten gehele getallen zijn.", "Classement et nombre de participants doivent être des entiers.", "El puesto y el número de participantes deben ser enteros.", "A classificação e o número de participantes devem ser inteiros.", "Η κατάταξη και ο αριθμός συμμετεχόντων πρέπει να είναι ακέραιοι."}},
            {"StatusNew", new[]{"neu", "новая", "new", "nieuw", "nouveau", "nuevo", "novo", "νέο"}},
            {"StatusChanged", new[]{"geändert", "изменена", "changed", "gewijzigd", "modifié", "cambiado", "alterado", "τροποποιημένο"}},
            {"StatusUnchanged", new[]{"unverändert", "без изменений", "unchanged", "ongewijzigd", "inchangé", "sin cambios", "inalterado", "αμετάβλητο"}},
            {"StatusOlder", new[]{"unverändert/älter", "без изменений/старее", "unchanged/older", "ongewijzigd/ouder", "inchangé/antérieur", "sin cambios/anterior", "inalterado/anterior", "αμετάβλητο/παλαιότερο"}},
            {"StatusConflict", new[]{"Konflikt", "Конфликт", "Conflict", "Conflict", "Conflit", "Conflicto", "Conflito", "Σύγκρουση"}},
            {"StatusWithdrawn", new[]{"zurückgezogen/gelöscht", "отозвана/удалена", "withdrawn/deleted", "ingetrokken/verwijderd", "retiré/supprimé", "retirado/eliminado", "retirado/eliminado", "αποσυρμένο/διαγραμμένο"}},
            {"UiSettings", new[]{"Optionale Menüs und Updates", "Необязательные меню и обновления", "Optional menus and updates", "Optionele menu’s en updates", "Menus facultatifs et mises à jour", "Menús opcionales y actualizaciones", "Menus opcionais e atualizações", "Προαιρετικά μενού και ενημερώσεις"}},
            {"NavigationHint", new[]{"Angekreuzte Menüs werden angezeigt. Ausblenden verändert keine Daten oder Freischaltungen. Bearbeiten, Datensicherung, Hilfe und Einstellungen bleiben erreichbar.", "Отмеченные меню видны. Скрытие не меняет данные или права. Редактирование, резервное копирование, справка и настройки остаются доступны.", "Checked menus are visible. Hiding menus changes no data or licensed rights. Editing, backup, help and settings remain accessible.", "Aangevinkte menu’s zijn zichtbaar. Verbergen verandert geen gegevens of licentierechten. Bewerken, back-up, hulp en instellingen blijven bereikbaar.", "Les menus cochés sont visibles. Les masquer ne modifie ni les données ni les droits. Modification, sauvegarde, aide et paramètres restent accessibles.", "Se muestran los menús marcados. Ocultarlos no cambia datos ni permisos. Edición, copia de seguridad, ayuda y ajustes siguen accesibles.", "Os menus assinalados ficam visíveis. Ocultá-los não altera dados nem direitos. Edição, cópia de segurança, ajuda e definições continuam acessíveis.", "Τα επιλεγμένα μενού εμφανίζονται. Η απόκρυψη δεν αλλάζει δεδομένα ή δικαιώματα. Επεξεργασία, αντίγραφα, βοήθεια και ρυθμίσεις παραμένουν διαθέσιμα."}},
            {"OnlineUpdates", new[]{"Online-Updates wünschen (standardmäßig aus)", "Запрашивать онлайн-обновления (по умолчанию выключено)", "Request online updates (off by default)", "Online-updates wensen (standaard uit)", "Souhaiter les mises à jour en ligne (désactivé par défaut)", "Solicitar actualizaciones en línea (desactivado de inicio)", "Solicitar atualizações online (desativado por defeito)", "Επιθυμία διαδικτυακών ενημερώσεων (αρχικά ανενεργή)"}},
            {"UpdatesPrepared", new[]{"Online-Updates sind vorbereitet, aber noch nicht freigegeben. Die Auswahl wird gespeichert; es wird keine Verbindung hergestellt. Bis zur Freigabe aktualisiert das neue W-Demo-Paket auch Ihre Vollversion.", "Онлайн-обновления подготовлены, но ещё не разрешены. Выбор сохраняется; соединение не устанавливается. До разрешения новый пакет W Demo обновляет и полную версию.", "Online updates are prepared but not released. Your preference is saved; no connection is made. Until release, the new W Demo package also updates your full version.", "Online-updates zijn voorbereid maar nog niet vrijgegeven. Uw voorkeur wordt bewaard; er wordt geen verbinding gemaakt. Het nieuwe W Demo-pakket werkt ook uw volledige versie bij.", "Les mises à jour en ligne sont préparées mais pas encore activées. Votre choix est enregistré sans connexion. Le nouveau paquet W Demo met aussi à jour votre version complète.", "Las actualizaciones en línea están preparadas, pero no activadas. Se guarda la elección sin conectar. El nuevo paquete W Demo también actualiza la versión completa.", "As atualizações online estão preparadas mas não ativadas. A preferência é guardada sem ligação. O novo pacote W Demo também atualiza a versão completa.", "Οι διαδικτυακές ενημερώσεις είναι έτοιμες αλλά δεν έχουν ενεργοποιηθεί. Η επιλογή αποθηκεύεται χωρίς σύνδεση. Το νέο πακέτο W Demo ενημερώνει και την πλήρη έκδοση."}},
            {"Route.mobile", new[]{"M-Datenaustausch", "Обмен данными M", "M data exchange", "M-gegevensuitwisseling", "Échange de données M", "Intercambio de datos M", "Troca de dados M", "Ανταλλαγή δεδομένων M"}},
            {"Route.external", new[]{"Wettkämpfe außerhalb", "Внешние соревнования", "External competitions", "Externe wedstrijden", "Compétitions extérieures", "Competiciones externas", "Competições externas", "Εξωτερικοί αγώνες"}},
            {"Route.development", new[]{"Persönliche Leistungsentwicklung", "Личная динамика результатов", "Personal performance development", "Persoonlijke prestatieontwikkeling", "Progression personnelle des résultats", "Evolución personal del rendimiento", "Evolução pessoal do desempenho", "Προσωπική εξέλιξη επιδόσεων"}},
            {"Route.catalog", new[]{"Disziplinkatalog", "Каталог дисциплин", "Discipline catalogue", "Disciplinecatalogus", "Catalogue des disciplines", "Catálogo de disciplinas", "Catálogo de disciplinas", "Κατάλογος αγωνισμάτων"}},
            {"Route.free-disciplines", new[]{"Freie Disziplinen und Austausch", "Свободные дисциплины и обмен", "Custom disciplines and exchange", "Eigen disciplines en uitwisseling", "Disciplines personnalisées et échange", "Disciplinas propias e intercambio", "Disciplinas próprias e troca", "Προσαρμοσμένα αγωνίσματα και ανταλλαγή"}},
            {"Route.invitations", new[]{"Einladungen", "Приглашения", "Invitations", "Uitnodigingen", "Invitations", "Invitaciones", "Convites", "Προσκλήσεις"}},
            {"Route.certificates", new[]{"Urkunden", "Грамоты", "Certificates", "Oorkonden", "Diplômes", "Diplomas", "Diplomas", "Διπλώματα"}},
            {"Route.club-directory", new[]{"Vereinsverzeichnis", "Справочник клубов", "Club directory", "Verenigingenregister", "Annuaire des clubs", "Directorio de clubes", "Diretório de clubes", "Κατάλογος συλλόγων"}},
            {"Save", new[]{"Speichern", "Сохранить", "Save", "Opslaan", "Enregistrer", "Guardar", "Guardar", "Αποθήκευση"}},
            {"Cancel", new[]{"Abbrechen", "Отмена", "Cancel", "Annuleren", "Annuler", "Cancelar", "Cancelar", "Ακύρωση"}},
            {"Close", new[]{"Schließen", "Закрыть", "Close", "Sluiten", "Fermer", "Cerrar", "Fechar", "Κλείσιμο"}},
            {"Defaults", new[]{"Standard wiederherstellen", "Восстановить стандарт", "Restore defaults", "Standaard herstellen", "Rétablir les valeurs initiales", "Restaurar valores iniciales", "Repor valores iniciais", "Επαναφορά προεπιλογών"}},
            {"ShowAll", new[]{"Alles anzeigen", "Показать всё", "Show all", "Alles tonen", "Tout afficher", "Mostrar todo", "Mostrar tudo", "Εμφάνιση όλων"}},
            {"SaveFailed", new[]{"Die Änderung konnte nicht gespeichert werden.", "Не удалось сохранить изменение.", "The change could not be saved.", "De wijziging kon niet worden opgeslagen.", "La modification n’a pas pu être enregistrée.", "No se pudo guardar el cambio.", "Não foi possível guardar a alteração.", "Η αλλαγή δεν αποθηκεύτηκε."}},
            {"Theme.Grün", new[]{"Grün", "Зелёный", "Green", "Groen", "Vert", "Verde", "Verde", "Πράσινο"}},
            {"Theme.Blau", new[]{"Blau", "Синий", "Blue", "Blauw", "Bleu", "Azul", "Azul", "Μπλε"}},
            {"Theme.Rot", new[]{"Rot", "Красный", "Red", "Rood", "Rouge", "Rojo", "Vermelho", "Κόκκινο"}},
            {"Theme.Anthrazit", new[]{"Anthrazit", "Антрацит", "Anthracite", "Antraciet", "Anthracite", "Antracita", "Antracite", "Ανθρακί"}},
            {"Theme.Blendfrei Weiß", new[]{"Blendfrei Weiß", "Белый без бликов", "Glare-free white", "Wit zonder verblinding", "Blanc sans éblouissement", "Blanco sin deslumbramiento", "Branco sem encandeamento", "Λευκό χωρίς θάμβωση"}},
            {"Theme.Schwarz", new[]{"Schwarz", "Чёрный", "Black", "Zwart", "Noir", "Negro", "Preto", "Μαύρο"}},
            {"Theme.Weiß", new[]{"Weiß", "Белый", "White", "Wit", "Blanc", "Blanco", "Branco", "Λευκό"}},
            {"Shooter", new[]{"Schütze", "Стрелок", "Shooter", "Schutter", "Tireur", "Tirador", "Atirador", "Σκοπευτής"}},
            {"AllShooters", new[]{"Alle Schützen", "Все стрелки", "All shooters", "Alle schutters", "Tous les tireurs", "Todos los tiradores", "Todos os atiradores", "Όλοι οι σκοπευτές"}},
            {"Period", new[]{"Zeitraum", "Период", "Period", "Periode", "Période", "Período", "Período", "Περίοδος"}},
            {"Months", new[]{"{0} Monat(e)", "{0} мес.", "{0} month(s)", "{0} maand(en)", "{0} mois", "{0} mes(es)", "{0} mês/meses", "{0} μήνες"}},
            {"FreePeriod", new[]{"Freier Zeitraum", "Произвольный период", "Custom period", "Vrije periode", "Période libre", "Período libre", "Período livre", "Ελεύθερη περίοδος"}},
            {"From", new[]{"Von", "С", "From", "Van", "Du", "Desde", "De", "Από"}},
            {"To", new[]{"Bis", "По", "To", "Tot", "Au", "Hasta", "Até", "Έως"}},
            {"AllTypes", new[]{"Alle Arten gemeinsam", "Все виды вместе", "All types combined", "Alle soorten samen", "Tous les types ensemble", "Todos los tipos juntos", "Todos os tipos juntos", "Όλοι οι τύποι μαζί"}},
            {"Training", new[]{"Training", "Тренировка", "Training", "Training", "Entraînement", "Entrenamiento", "Treino", "Προπόνηση"}},
            {"Competition", new[]{"Wettkampf", "Соревнование", "Competition", "Wedstrijd", "Compétition", "Competición", "Competição", "Αγώνας"}},
            {"Championship", new[]{"Meisterschaft", "Чемпионат", "Championship", "Kampioenschap", "Championnat", "Campeonato", "Campeonato", "Πρωτάθλημα"}},
            {"Discipline", new[]{"Disziplin", "Дисциплина", "Discipline", "Discipline", "Discipline", "Disciplina", "Disciplina", "Αγώνισμα"}},
            {"AllDisciplines", new[]{"Alle Disziplinen (getrennt)", "Все дисциплины (отдельно)", "All disciplines (separate)", "Alle disciplines (apart)", "Toutes les disciplines (séparées)", "Todas las disciplinas (separadas)", "Todas as disciplinas (separadas)", "Όλα τα αγωνίσματα (χωριστά)"}},
            {"Date", new[]{"Datum", "Дата", "Date", "Datum", "Date", "Fecha", "Data", "Ημερομηνία"}},
            {"Event", new[]{"Veranstaltung", "Мероприятие", "Event", "Evenement", "Événement", "Evento", "Evento", "Διοργάνωση"}},
            {"Organizer", new[]{"Ausrichter", "Организатор", "Organizer", "Organisator", "Organisateur", "Organizador", "Organizador", "Διοργανωτής"}},
            {"Location", new[]{"Ort", "Место", "Location", "Locatie", "Lieu", "Lugar", "Local", "Τόπος"}},
            {"Level", new[]{"Ebene", "Уровень", "Level", "Niveau", "Niveau", "Nivel", "Nível", "Επίπεδο"}},
            {"Type", new[]{"Art", "Вид", "Type", "Soort", "Type", "Tipo", "Tipo", "Τύπος"}},
            {"Result", new[]{"Ergebnis", "Результат", "Result", "Resultaat", "Résultat", "Resultado", "Resultado", "Αποτέλεσμα"}},
            {"Maximum", new[]{"Maximum", "Максимум", "Maximum", "Maximum", "Maximum", "Máximo", "Máximo", "Μέγιστο"}},
            {"Placement", new[]{"Platzierung", "Место в зачёте", "Placement", "Plaats", "Classement", "Puesto", "Classificação", "Κατάταξη"}},
            {"Participants", new[]{"Teilnehmerzahl", "Число участников", "Participants", "Deelnemers", "Participants", "Participantes", "Participantes", "Συμμετέχοντες"}},
            {"Revision", new[]{"Revision", "Редакция", "Revision", "Revisie", "Révision", "Revisión", "Revisão", "Αναθεώρηση"}},
            {"Source", new[]{"Quelle", "Источник", "Source", "Bron", "Source", "Origen", "Origem", "Πηγή"}},
            {"Details", new[]{"Details", "Подробности", "Details", "Details", "Détails", "Detalles", "Detalhes", "Λεπτομέρειες"}},
            {"EditEvent", new[]{"Veranstaltung / Notiz bearbeiten", "Изменить мероприятие / заметку", "Edit event / note", "Evenement / notitie bewerken", "Modifier événement / note", "Editar evento / nota", "Editar evento / nota", "Επεξεργασία διοργάνωσης / σημείωσης"}},
            {"ReturnToM", new[]{"Auswahl persönlich an M zurückgeben", "Вернуть выбор лично в M", "Return personal selection to M", "Persoonlijke selectie terug naar M", "Renvoyer la sélection personnelle vers M", "Devolver selección personal a M", "Devolver seleção pessoal ao M", "Επιστροφή προσωπικής επιλογής στο M"}},
            {"ExternalInclude", new[]{"Externe Ergebnisse dieses Schützen in Gesamtstatistik berücksichtigen", "Учитывать внешние результаты этого стрелка в общей статистике", "Include this shooter’s external results in overall statistics", "Externe resultaten van deze schutter meetellen in totaalstatistiek", "Inclure les résultats extérieurs de ce tireur dans les statistiques globales", "Incluir resultados externos de este tirador en las estadísticas generales", "Incluir resultados externos deste atirador nas estatísticas globais", "Συμπερίληψη εξωτερικών αποτελεσμάτων του σκοπευτή στα συνολικά στατιστικά"}},
            {"ExternalHint", new[]{"Aus M übernommene externe Meisterschaften. Zusammengehörige Meldungen bleiben nachvollziehbar; eine Zuordnung wird ausdrücklich bestätigt. Für die Gesamtauswertung bitte je Schütze entscheiden.", "Внешние чемпионаты, полученные из M. Связанные записи остаются прослеживаемыми; объединение требует подтверждения. Для общей статистики выберите каждого стрелка.", "External championships received from M. Related entries remain traceable; grouping requires explicit confirmation. Choose inclusion in overall statistics per shooter.", "Externe kampioenschappen uit M. Bijbehorende meldingen blijven traceerbaar; groeperen vereist bevestiging. Kies deelname aan totaalstatistiek per schutter.", "Championnats extérieurs reçus de M. Les inscriptions liées restent traçables ; leur regroupement exige confirmation. Choisissez l’inclusion statistique par tireur.", "Campeonatos externos recibidos de M. Las entradas relacionadas siguen trazables; agrupar exige confirmación. Decida la inclusión estadística por tirador.", "Campeonatos externos recebidos do M. As entradas relacionadas permanecem rastreáveis; agrupar exige confirmação. Decida a inclusão estatística por atirador.", "Εξωτερικά πρωταθλήματα από το M. Οι σχετικές εγγραφές παραμένουν ανιχνεύσιμες· η ομαδοποίηση απαιτεί επιβεβαίωση. Επιλέξτε συμπερίληψη ανά σκοπευτή."}},
            {"ChooseShooter", new[]{"Bitte genau einen Schützen auswählen.", "Выберите одного стрелка.", "Please select one shooter.", "Kies één schutter.", "Sélectionnez un seul tireur.", "Seleccione un solo tirador.", "Selecione um só atirador.", "Επιλέξτε έναν σκοπευτή."}},
            {"SelectRows", new[]{"Bitte die gewünschten Zeilen auswählen.", "Выберите нужные строки.", "Please select the desired rows.", "Selecteer de gewenste rijen.", "Sélectionnez les lignes souhaitées.", "Seleccione las filas deseadas.", "Selecione as linhas pretendidas.", "Επιλέξτε τις επιθυμητές γραμμές."}},
            {"InvalidPeriod", new[]{"Das Enddatum muss am oder nach dem Anfangsdatum liegen.", "Конечная дата должна быть не раньше начальной.", "The end date must be on or after the start date.", "De einddatum moet op of na de begindatum liggen.", "La date de fin doit suivre ou égaler la date de début.", "La fecha final no puede ser anterior a la inicial.", "A data final não pode ser anterior à inicial.", "Η τελική ημερομηνία πρέπει να είναι ίδια ή μεταγενέστερη της αρχικής."}},
            {"PerformanceHint", new[]{"W-Ergebnisse und freigegebene M-Daten. Disziplinen und Regelstände werden getrennt ausgewertet. Mittelwerte verwenden nur vorhandene gültige Maximalwerte; unbekannte Werte werden nicht als Null gewertet.", "Результаты W и переданные данные M. Дисциплины и версии правил анализируются отдельно. Средние учитывают только известные допустимые максимумы; неизвестные значения не равны нулю.", "W results and shared M data. Disciplines and rule versions are analyzed separately. Averages use valid known maximum scores; unknown values are not treated as zero.", "W-resultaten en gedeelde M-gegevens. Disciplines en regelversies worden apart beoordeeld. Gemiddelden gebruiken geldige bekende maxima; onbekende waarden tellen niet als nul.", "Résultats W et données M partagées. Disciplines et versions de règles sont analysées séparément. Les moyennes utilisent les maxima valides connus ; une valeur inconnue n’est pas zéro.", "Resultados W y datos M compartidos. Disciplinas y versiones de reglas se analizan por separado. Las medias usan máximos válidos conocidos; los desconocidos no cuentan como cero.", "Resultados W e dados M partilhados. Disciplinas e versões de regras são analisadas separadamente. As médias usam máximos válidos conhecidos; valores desconhecidos não contam como zero.", "Αποτελέσματα W και κοινοποιημένα δεδομένα M. Αγωνίσματα και εκδόσεις κανόνων αναλύονται χωριστά. Οι μέσοι όροι χρησιμοποιούν γνωστά έγκυρα μέγιστα· οι άγνωστες τιμές δεν είναι μηδέν."}},
            {"Average", new[]{"Ø Leistung (%)", "Средний результат (%)", "Average performance (%)", "Gemiddelde prestatie (%)", "Performance moyenne (%)", "Rendimiento medio (%)", "Desempenho médio (%)", "Μέση επίδοση (%)"}},
            {"Count", new[]{"Ergebnisse", "Результаты", "Results", "Resultaten", "Résultats", "Resultados", "Resultados", "Αποτελέσματα"}},
            {"Change", new[]{"Letztes − erstes (Prozentpunkte)", "Последний − первый (п. п.)", "Last − first (percentage points)", "Laatste − eerste (procentpunten)", "Dernier − premier (points de %)", "Último − primero (puntos porcentuales)", "Último − primeiro (pontos percentuais)", "Τελευταίο − πρώτο (ποσοστιαίες μονάδες)"}},
            {"RuleVersion", new[]{"Regelstand", "Версия правил", "Rule version", "Regelversie", "Version des règles", "Versión de reglas", "Versão das regras", "Έκδοση κανόνων"}},
            {"Unknown", new[]{"unbekannt", "неизвестно", "unknown", "onbekend", "inconnu", "desconocido", "desconhecido", "άγνωστο"}},
            {"RevisionFutureOnly", new[]{"Änderungen gelten für zukünftige Ergebnisse. Vorhandene Ergebnis- und Regelstände bleiben erhalten.", "Изменения действуют для будущих результатов. Существующие результаты и версии правил сохраняются.", "Changes apply to future results. Existing result and rule snapshots are preserved.", "Wijzigingen gelden voor toekomstige resultaten. Bestaande resultaten en regelversies blijven behouden.", "Les modifications s’appliquent aux résultats futurs. Les résultats et règles existants sont conservés.", "Los cambios se aplican a resultados futuros. Se conservan los resultados y reglas existentes.", "As alterações aplicam-se a resultados futuros. Os resultados e regras existentes são preservados.", "Οι αλλαγές ισχύουν για μελλοντικά αποτελέσματα. Τα υπάρχοντα αποτελέσματα και οι κανόνες διατηρούνται."}}
        };

        // Ordinalsuche über die deutschen Texte für Laufzeitübersetzungen.
        private static readonly System.Collections.Generic.Dictionary<string, string[]>
            GermanEntries = BuildGermanEntries();
    }
}
