/*
 * Translates fixed German license and activation messages into the language currently selected, or
 * into one chosen by the caller. The German text itself is the lookup key. Each key maps to an
 * array whose slots follow the order of the language codes, so a code's position in that list
 * picks the slot. T reads the current language and hands off to ForLanguage, which falls back to
 * the German input whenever a lookup cannot be resolved. AddCanonicalTranslations works the other
 * way round: it fills a caller's dictionary that maps any translated text back to its German key.
 * CanTranslateExact lets callers ask in advance whether a string is one of the known keys.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    // Lokalisiert die C#-eigenen W-Freischaltmeldungen in den unterstützten Sprachen.
    internal static class W6320LicenseText
    {
        /// <summary>
        /// Translates a German message into the language returned by
        /// W500Localization.CurrentLanguage at the moment of the call. Nothing is cached, so after
        /// a language switch the next call already returns the new language. The argument must
        /// match a key character for character, including trailing spaces, colons and leading line
        /// breaks. For example "Lizenzstatus: " matches, but "Lizenzstatus:" without the space
        /// comes back unchanged. Text that is not a key, null or empty is returned exactly as
        /// passed in, so callers can route any string through here without a prior check.
        /// </summary>
        internal static string T(string german)
        {
            // All fallback handling lives in ForLanguage, so this wrapper only supplies the
            // language. A null language is turned into German there, and an unknown one falls back
            // to the German slot.
            return ForLanguage(german, W500Localization.CurrentLanguage);
        }

        /// <summary>
        /// Tells callers whether a string is one of the German keys exactly as stored. The match is
        /// ordinal, so it is case-sensitive and ignores culture. A caller can use this to decide
        /// between this table and some other translation path before calling T. The check looks
        /// only at whether the key is present. It does not check the length of the stored array,
        /// which ForLanguage also requires before it will translate.
        /// </summary>
        internal static bool CanTranslateExact(string text)
        {
            // The empty check comes first because a Dictionary lookup with a null key throws
            // ArgumentNullException. Short-circuiting turns null and empty input into a plain
            // false. Example: "Pro" returns true, "pro" returns false because the comparison is
            // ordinal, and "" returns false without touching the dictionary.
            return !string.IsNullOrEmpty(text) && Exact.ContainsKey(text);
        }

        /// <summary>
        /// Fills the caller's dictionary with reverse mappings from every translated text back to
        /// its German key. Afterwards, a message already rendered in any supported language can be
        /// normalised back to German, for example "License status: " maps to "Lizenzstatus: ".
        /// Index 0 of each array is the German text itself, so every German key also maps to
        /// itself. Entries already in the dictionary are kept and never overwritten. How keys in
        /// the dictionary are compared depends on the comparer it was created with, not on this
        /// method.
        /// </summary>
        internal static void AddCanonicalTranslations(Dictionary<string, string> canonical)
        {
            // A null target is rejected up front with the parameter name. Otherwise the
            // ContainsKey call below would fail with a less specific NullReferenceException
            // partway through the loop.
            if (canonical == null) throw new ArgumentNullException("canonical");
            // This walks the Dictionary's own enumeration order, which the framework does not
            // promise to follow insertion order. When two entries share an identical translated
            // string, which German key wins in the target depends on this order. For a given text,
            // only the first mapping reached is kept.
            foreach (KeyValuePair<string, string[]> entry in Exact)
            {
                // Entries whose array does not have one slot per language code are skipped
                // entirely. This matches ForLanguage, which refuses to translate such entries, so
                // the reverse map never contains text that the forward lookup would not produce.
                if (entry.Value == null || entry.Value.Length != Codes.Length) continue;
                // Every slot is added, including index 0 (the German text). A message that is
                // already in German therefore also resolves to itself through the reverse map.
                foreach (string value in entry.Value)
                {
                    // Null or empty slots are skipped because a null dictionary key throws and an
                    // empty string carries no message. The ContainsKey guard is needed because
                    // Dictionary.Add throws ArgumentException on a duplicate key. Several
                    // languages can share the same text: the "Pro" entry holds "Pro" in all eight
                    // slots, so only the first pass adds "Pro" → "Pro" and the other seven are
                    // skipped. The same guard keeps any mapping the caller added before this call.
                    if (!string.IsNullOrEmpty(value) && !canonical.ContainsKey(value)) canonical.Add(value, entry.Key);
                }
            }
        }

        /// <summary>
        /// Looks up the German text and returns the slot for the given language code, falling back
        /// to the German input at every step that cannot be resolved. It never throws for unknown
        /// text or unknown languages. Placeholders such as {0} are returned as they are, because
        /// this method does no formatting. For example, "W wurde erfolgreich als {0}
        /// freigeschaltet." with "en" yields "W was successfully activated as {0}.". Leading
        /// "\r\n\r\n" and trailing ": " in the keys are kept in every translation, so fragments can
        /// still be joined in the order the caller expects.
        /// </summary>
        internal static string ForLanguage(string german, string languageCode)
        {
            // Null and empty inputs are passed straight back. This avoids the null-key exception
            // of the dictionary lookup and keeps null as null for the caller.
            if (string.IsNullOrEmpty(german)) return german;
            // Receives the translation array from TryGetValue below. It stays null whenever the
            // key is not found.
            string[] values;
            // There are three ways to fall back to the unchanged German text: the key is absent,
            // the stored array is null, or its length differs from the number of language codes.
            // The length check keeps the index computed below inside the array. For example, an
            // entry with only seven values would make a lookup of "el" (index 7) run past the end,
            // so such an entry is treated as untranslated instead.
            if (!Exact.TryGetValue(german, out values) || values == null || values.Length != Codes.Length) return german;
            // A null code becomes "de", and codes are lowercased with the invariant culture, so
            // "EN" and "en" both find index 2. Only the bare two-letter codes in the list match. A
            // regional form such as "de-DE" or "en-US", an empty string, or an unsupported code
            // such as "it" gives -1 from Array.IndexOf.
            int index = Array.IndexOf(Codes, (languageCode ?? "de").ToLowerInvariant());
            // A miss (-1) selects slot 0, which holds the German text. For example, "it" returns
            // the German message, and "fr" returns slot 4. If the chosen slot is null, the German
            // input is returned instead of null, so callers always get text back for any non-empty
            // key.
            return values[index < 0 ? 0 : index] ?? german;
        }

        /// <summary>
        /// Fixes the column order shared by all arrays in Exact. A code's position here is the slot
        /// it reads: "de" 0, "ru" 1, "en" 2, "nl" 3, "fr" 4, "es" 5, "pt" 6, "el" 7. Slot 0 also
        /// serves as the fallback for unknown codes, so German must stay first. To add a language,
        /// append its code here and append one value to every array below. Any array left one short
        /// is then rejected by the length checks, and its message silently stays German in all
        /// languages.
        /// </summary>
        private static readonly string[] Codes =
        {
            "de", "ru", "en", "nl", "fr", "es", "pt", "el"
        };

        /// <summary>
        /// Maps each German message, used verbatim as the key, to its translations in the order of
        /// the language codes. Index 0 repeats the key. The ordinal comparer makes lookups exact
        /// and case-sensitive, so keys and call sites must agree down to spaces, typographic dashes
        /// and apostrophes, and "\r\n" sequences. The collection initializer calls Add for each
        /// pair, so a repeated German key would throw while the static fields are being
        /// initialised. That would make every member of this class unusable, surfacing as a
        /// TypeInitializationException. Keep new keys unique, and put the same placeholders such as
        /// {0} in every translation as in the German text.
        /// </summary>
        private static readonly Dictionary<string, string[]> Exact =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {
                "Datenordner für die W-Lizenz fehlt.",
                new[]
                {
                    "Datenordner für die W-Lizenz fehlt.",
                    "Не указана папка данных для лицензии W.",
                    "The data folder for the W license is missing.",
                    "De gegevensmap voor de W-licentie ontbreekt.",
                    "Le dossier de données de la licence W est manquant.",
                    "Falta la carpeta de datos de la licencia W.",
                    "Falta a pasta de dados da licença W.",
                    "Λείπει ο φάκελος δεδομένων για την άδεια W."
                }
            },
            {
                "Die W-Lizenz wurde bereits für einen anderen Datenordner initialisiert.",
                new[]
                {
                    "Die W-Lizenz wurde bereits für einen anderen Datenordner initialisiert.",
                    "Лицензия W уже инициализирована для другой папки данных.",
                    "The W license has already been initialized for a different data folder.",
                    "De W-licentie is al voor een andere gegevensmap geïnitialiseerd.",
                    "La licence W a déjà été initialisée pour un autre dossier de données.",
                    "La licencia W ya se ha inicializado para otra carpeta de datos.",
                    "A licença W já foi inicializada para outra pasta de dados.",
                    "Η άδεια W έχει ήδη αρχικοποιηθεί για διαφορετικό φάκελο δεδομένων."
                }
            },
            {
                "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).",
                new[]
                {
                    "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).",
                    "Выбранный файл не является файлом активации W (.wliz).",
                    "The selected file is not a W activation file (.wliz).",
                    "Het geselecteerde bestand is geen W-activeringsbestand (.wliz).",
                    "Le fichier sélectionné n’est pas un fichier d’activation W (.wliz).",
                    "El archivo seleccionado no es un archivo de activación de W (.wliz).",
                    "O ficheiro selecionado não é um ficheiro de ativação do W (.wliz).",
                    "Το επιλεγμένο αρχείο δεν είναι αρχείο ενεργοποίησης W (.wliz)."
                }
            },
            {
                "Die W-Freischaltdatei wurde nicht gefunden.",
                new[]
                {
                    "Die W-Freischaltdatei wurde nicht gefunden.",
                    "Файл активации W не найден.",
                    "The W activation file was not found.",
                    "Het W-activeringsbestand is niet gevonden.",
                    "Le fichier d’activation W est introuvable.",
                    "No se ha encontrado el archivo de activación de W.",
                    "O ficheiro de ativação do W não foi encontrado.",
                    "Το αρχείο ενεργοποίησης W δεν βρέθηκε."
                }
            },
            {
                "Die W-Freischaltdatei besitzt eine unzulässige Größe.",
                new[]
                {
                    "Die W-Freischaltdatei besitzt eine unzulässige Größe.",
                    "Размер файла активации W недопустим.",
                    "The W activation file has an invalid size.",
                    "Het W-activeringsbestand heeft een ongeldige grootte.",
                    "La taille du fichier d’activation W n’est pas autorisée.",
                    "El archivo de activación de W tiene un tamaño no válido.",
                    "O ficheiro de ativação do W tem um tamanho inválido.",
                    "Το αρχείο ενεργοποίησης W έχει μη επιτρεπτό μέγεθος."
                }
            },
            {
                "Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Pro-Stufe. Die vorhandene Freischaltung bleibt unverändert.",
                new[]
                {
                    "Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Pro-Stufe. Die vorhandene Freischaltung bleibt unverändert.",
                    "Загруженный уровень лицензии ниже уже активного уровня Pro. Текущая активация не изменена.",
                    "The imported license tier is lower than the active Pro tier. The existing activation remains unchanged.",
                    "Het ingelezen licentieniveau is lager dan het actieve Pro-niveau. De bestaande activering blijft ongewijzigd.",
                    "Le niveau de licence importé est inférieur au niveau Pro déjà actif. L’activation existante reste inchangée.",
                    "El nivel de licencia importado es inferior al nivel Pro ya activo. La activación existente no cambia.",
                    "O nível de licença importado é inferior ao nível Pro já ativo. A ativação existente permanece inalterada.",
                    "Το επίπεδο της άδειας που εισήχθη είναι χαμηλότερο από το ήδη ενεργό επίπεδο Pro. Η υπάρχουσα ενεργοποίηση παραμένει αμετάβλητη."
                }
            },
            {
                "Diese W-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.",
                new[]
                {
                    "Diese W-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.",
                    "Этот файл активации W уже активен. Ничего не изменено.",
                    "This W activation file is already active. Nothing was changed.",
                    "Dit W-activeringsbestand is al actief. Er is niets gewijzigd.",
                    "Ce fichier d’activation W est déjà actif. Aucune modification n’a été effectuée.",
                    "Este archivo de activación de W ya está activo. No se ha modificado nada.",
                    "Este ficheiro de ativação do W já está ativo. Nada foi alterado.",
                    "Αυτό το αρχείο ενεργοποίησης W είναι ήδη ενεργό. Δεν έγινε καμία αλλαγή."
                }
            },
            {
                "Die geschützte Rückleseprüfung der W-Lizenz ist fehlgeschlagen.",
                new[]
                {
                    "Die geschützte Rückleseprüfung der W-Lizenz ist fehlgeschlagen.",
                    "Защищённая контрольная проверка лицензии W после записи завершилась ошибкой.",
                    "The protected read-back check of the W license failed.",
                    "De beveiligde terugleescontrole van de W-licentie is mislukt.",
                    "Le contrôle protégé de relecture de la licence W a échoué.",
                    "Ha fallado la comprobación protegida de relectura de la licencia W.",
                    "A verificação protegida de releitura da licença W falhou.",
                    "Ο προστατευμένος επανέλεγχος της άδειας W μετά την εγγραφή απέτυχε."
                }
            },
            {
                "W wurde erfolgreich als {0} freigeschaltet.",
                new[]
                {
                    "W wurde erfolgreich als {0} freigeschaltet.",
                    "W успешно активирована как {0}.",
                    "W was successfully activated as {0}.",
                    "W is succesvol geactiveerd als {0}.",
                    "W a été activé avec succès en tant que {0}.",
                    "W se ha activado correctamente como {0}.",
                    "O W foi ativado com êxito como {0}.",
                    "Το W ενεργοποιήθηκε επιτυχώς ως {0}."
                }
            },
            {
                "Die W-Freischaltdatei ist nicht gültig UTF-8-codiert.",
                new[]
                {
                    "Die W-Freischaltdatei ist nicht gültig UTF-8-codiert.",
                    "Файл активации W не имеет допустимой кодировки UTF-8.",
                    "The W activation file is not valid UTF-8.",
                    "Het W-activeringsbestand is niet geldig als UTF-8 gecodeerd.",
                    "Le fichier d’activation W n’est pas encodé correctement en UTF-8.",
                    "El archivo de activación de W no está codificado correctamente en UTF-8.",
                    "O ficheiro de ativação do W não está codificado corretamente em UTF-8.",
                    "Το αρχείο ενεργοποίησης W δεν είναι έγκυρα κωδικοποιημένο σε UTF-8."
                }
            },
            {
                "Die W-Freischaltdatei konnte nicht übernommen werden: ",
                new[]
                {
                    "Die W-Freischaltdatei konnte nicht übernommen werden: ",
                    "Не удалось применить файл активации W: ",
                    "The W activation file could not be applied: ",
                    "Het W-activeringsbestand kon niet worden toegepast: ",
                    "Le fichier d’activation W n’a pas pu être appliqué : ",
                    "No se ha podido aplicar el archivo de activación de W: ",
                    "Não foi possível aplicar o ficheiro de ativação do W: ",
                    "Δεν ήταν δυνατή η εφαρμογή του αρχείου ενεργοποίησης W: "
                }
            },
            {
                "Die W-Freischaltdatei ist leer.",
                new[]
                {
                    "Die W-Freischaltdatei ist leer.",
                    "Файл активации W пуст.",
                    "The W activation file is empty.",
                    "Het W-activeringsbestand is leeg.",
                    "Le fichier d’activation W est vide.",
                    "El archivo de activación de W está vacío.",
                    "O ficheiro de ativação do W está vazio.",
                    "Το αρχείο ενεργοποίησης W είναι κενό."
                }
            },
            {
                "Die W-Freischaltdatei enthält unzulässige Zeichen.",
                new[]
                {
                    "Die W-Freischaltdatei enthält unzulässige Zeichen.",
                    "Файл активации W содержит недопустимые символы.",
                    "The W activation file contains invalid characters.",
                    "Het W-activeringsbestand bevat ongeldige tekens.",
                    "Le fichier d’activation W contient des caractères non autorisés.",
                    "El archivo de activación de W contiene caracteres no válidos.",
                    "O ficheiro de ativação do W contém caracteres inválidos.",
                    "Το αρχείο ενεργοποίησης W περιέχει μη επιτρεπτούς χαρακτήρες."
                }
            },
            {
                "Die W-Freischaltdatei besitzt nicht den vorgeschriebenen Aufbau.",
                new[]
                {
                    "Die W-Freischaltdatei besitzt nicht den vorgeschriebenen Aufbau.",
                    "Структура файла активации W не соответствует требованиям.",
                    "The W activation file does not have the required structure.",
                    "Het W-activeringsbestand heeft niet de voorgeschreven structuur.",
                    "Le fichier d’activation W ne respecte pas la structure requise.",
                    "El archivo de activación de W no tiene la estructura requerida.",
                    "O ficheiro de ativação do W não possui a estrutura exigida.",
                    "Το αρχείο ενεργοποίησης W δεν έχει την απαιτούμενη δομή."
                }
            },
            {
                "Die W-Freischaltdatei enthält eine ungültige Zeile.",
                new[]
                {
                    "Die W-Freischaltdatei enthält eine ungültige Zeile.",
                    "Файл активации W содержит недопустимую строку.",
                    "The W activation file contains an invalid line.",
                    "Het W-activeringsbestand bevat een ongeldige regel.",
                    "Le fichier d’activation W contient une ligne non valide.",
                    "El archivo de activación de W contiene una línea no válida.",
                    "O ficheiro de ativação do W contém uma linha inválida.",
                    "Το αρχείο ενεργοποίησης W περιέχει μη έγκυρη γραμμή."
                }
            },
            {
                "Die W-Freischaltdatei besitzt eine falsche oder doppelte Feldzuordnung.",
                new[]
                {
                    "Die W-Freischaltdatei besitzt eine falsche oder doppelte Feldzuordnung.",
                    "Файл активации W содержит неверное или повторяющееся поле.",
                    "The W activation file contains an incorrect or duplicate field assignment.",
                    "Het W-activeringsbestand bevat een onjuiste of dubbele veldtoewijzing.",
                    "Le fichier d’activation W contient une affectation de champ incorrecte ou en double.",
                    "El archivo de activación de W contiene una asignación de campo incorrecta o duplicada.",
                    "O ficheiro de ativação do W contém uma atribuição de campo incorreta ou duplicada.",
                    "Το αρχείο ενεργοποίησης W περιέχει λανθασμένη ή διπλή αντιστοίχιση πεδίου."
                }
            },
            {
                "Das Format der W-Freischaltdatei wird nicht unterstützt.",
                new[]
                {
                    "Das Format der W-Freischaltdatei wird nicht unterstützt.",
                    "Формат файла активации W не поддерживается.",
                    "The W activation file format is not supported.",
                    "Het formaat van het W-activeringsbestand wordt niet ondersteund.",
                    "Le format du fichier d’activation W n’est pas pris en charge.",
                    "El formato del archivo de activación de W no es compatible.",
                    "O formato do ficheiro de ativação do W não é suportado.",
                    "Η μορφή του αρχείου ενεργοποίησης W δεν υποστηρίζεται."
                }
            },
            {
                "Die Freischaltdatei gehört nicht zum Produkt W.",
                new[]
                {
                    "Die Freischaltdatei gehört nicht zum Produkt W.",
                    "Файл активации не относится к продукту W.",
                    "The activation file does not belong to product W.",
                    "Het activeringsbestand hoort niet bij product W.",
                    "Le fichier d’activation n’appartient pas au produit W.",
                    "El archivo de activación no pertenece al producto W.",
                    "O ficheiro de ativação não pertence ao produto W.",
                    "Το αρχείο ενεργοποίησης δεν ανήκει στο προϊόν W."
                }
            },
            {
                "Die Freischaltdatei gehört nicht zu dieser personalisierten W.",
                new[]
                {
                    "Die Freischaltdatei gehört nicht zu dieser personalisierten W.",
                    "Файл активации не предназначен для этой персонализированной версии W.",
                    "The activation file does not belong to this personalized W.",
                    "Het activeringsbestand hoort niet bij deze gepersonaliseerde W.",
                    "Le fichier d’activation ne correspond pas à cette version personnalisée de W.",
                    "El archivo de activación no corresponde a esta W personalizada.",
                    "O ficheiro de ativação não corresponde a este W personalizado.",
                    "Το αρχείο ενεργοποίησης δεν αντιστοιχεί σε αυτό το εξατομικευμένο W."
                }
            },
            {
                "Die Lizenzkennung der W-Freischaltdatei ist ungültig.",
                new[]
                {
                    "Die Lizenzkennung der W-Freischaltdatei ist ungültig.",
                    "Идентификатор лицензии в файле активации W недействителен.",
                    "The license ID in the W activation file is invalid.",
                    "De licentie-ID in het W-activeringsbestand is ongeldig.",
                    "L’identifiant de licence du fichier d’activation W n’est pas valide.",
                    "El identificador de licencia del archivo de activación de W no es válido.",
                    "O identificador de licença do ficheiro de ativação do W é inválido.",
                    "Το αναγνωριστικό άδειας στο αρχείο ενεργοποίησης W δεν είναι έγκυρο."
                }
            },
            {
                "Das Signaturverfahren der W-Freischaltdatei wird nicht unterstützt.",
                new[]
                {
                    "Das Signaturverfahren der W-Freischaltdatei wird nicht unterstützt.",
                    "Алгоритм подписи файла активации W не поддерживается.",
                    "The signature algorithm of the W activation file is not supported.",
                    "Het handtekeningalgoritme van het W-activeringsbestand wordt niet ondersteund.",
                    "L’algorithme de signature du fichier d’activation W n’est pas pris en charge.",
                    "El algoritmo de firma del archivo de activación de W no es compatible.",
                    "O algoritmo de assinatura do ficheiro de ativação do W não é suportado.",
                    "Ο αλγόριθμος υπογραφής του αρχείου ενεργοποίησης W δεν υποστηρίζεται."
                }
            },
            {
                "Der Ausstellungszeitpunkt der W-Freischaltdatei ist ungültig.",
                new[]
                {
                    "Der Ausstellungszeitpunkt der W-Freischaltdatei ist ungültig.",
                    "Время выпуска файла активации W недействительно.",
                    "The issue time of the W activation file is invalid.",
                    "Het uitgiftetijdstip van het W-activeringsbestand is ongeldig.",
                    "La date d’émission du fichier d’activation W n’est pas valide.",
                    "La fecha de emisión del archivo de activación de W no es válida.",
                    "A data de emissão do ficheiro de ativação do W é inválida.",
                    "Ο χρόνος έκδοσης του αρχείου ενεργοποίησης W δεν είναι έγκυρος."
                }
            },
            {
                "Der Ausstellungszeitpunkt der W-Freischaltdatei liegt unzulässig in der Zukunft.",
                new[]
                {
                    "Der Ausstellungszeitpunkt der W-Freischaltdatei liegt unzulässig in der Zukunft.",
                    "Время выпуска файла активации W недопустимо находится в будущем.",
                    "The issue time of the W activation file is impermissibly in the future.",
                    "Het uitgiftetijdstip van het W-activeringsbestand ligt ongeldig in de toekomst.",
                    "La date d’émission du fichier d’activation W se situe de manière non autorisée dans le futur.",
                    "La fecha de emisión del archivo de activación de W se encuentra indebidamente en el futuro.",
                    "A data de emissão do ficheiro de ativação do W encontra-se indevidamente no futuro.",
                    "Ο χρόνος έκδοσης του αρχείου ενεργοποίησης W βρίσκεται ανεπίτρεπτα στο μέλλον."
                }
            },
            {
                "Die Arbeitsplatzstufe muss exakt +1, +2, +3 oder +4 sein.",
                new[]
                {
                    "Die Arbeitsplatzstufe muss exakt +1, +2, +3 oder +4 sein.",
                    "Уровень рабочих мест должен быть строго +1, +2, +3 или +4.",
                    "The workstation tier must be exactly +1, +2, +3 or +4.",
                    "Het werkplekniveau moet exact +1, +2, +3 of +4 zijn.",
                    "Le niveau de postes doit être exactement +1, +2, +3 ou +4.",
                    "El nivel de puestos debe ser exactamente +1, +2, +3 o +4.",
                    "O nível de postos deve ser exatamente +1, +2, +3 ou +4.",
                    "Το επίπεδο σταθμών εργασίας πρέπει να είναι ακριβώς +1, +2, +3 ή +4."
                }
            },
            {
                "Die Signatur der W-Freischaltdatei ist ungültig codiert.",
                new[]
                {
                    "Die Signatur der W-Freischaltdatei ist ungültig codiert.",
                    "Подпись файла активации W закодирована неверно.",
                    "The signature in the W activation file is encoded incorrectly.",
                    "De handtekening in het W-activeringsbestand is ongeldig gecodeerd.",
                    "La signature du fichier d’activation W est encodée de manière non valide.",
                    "La firma del archivo de activación de W está codificada incorrectamente.",
                    "A assinatura do ficheiro de ativação do W está codificada incorretamente.",
                    "Η υπογραφή στο αρχείο ενεργοποίησης W είναι κωδικοποιημένη εσφαλμένα."
                }
            },
            {
                "Die digitale Signatur der W-Freischaltdatei ist ungültig. Die Datei wurde nicht übernommen.",
                new[]
                {
                    "Die digitale Signatur der W-Freischaltdatei ist ungültig. Die Datei wurde nicht übernommen.",
                    "Цифровая подпись файла активации W недействительна. Файл не применён.",
                    "The digital signature of the W activation file is invalid. The file was not applied.",
                    "De digitale handtekening van het W-activeringsbestand is ongeldig. Het bestand is niet toegepast.",
                    "La signature numérique du fichier d’activation W n’est pas valide. Le fichier n’a pas été appliqué.",
                    "La firma digital del archivo de activación de W no es válida. El archivo no se ha aplicado.",
                    "A assinatura digital do ficheiro de ativação do W é inválida. O ficheiro não foi aplicado.",
                    "Η ψηφιακή υπογραφή του αρχείου ενεργοποίησης W δεν είναι έγκυρη. Το αρχείο δεν εφαρμόστηκε."
                }
            },
            {
                "Die W-Freischaltdatei wurde abgelehnt.",
                new[]
                {
                    "Die W-Freischaltdatei wurde abgelehnt.",
                    "Файл активации W отклонён.",
                    "The W activation file was rejected.",
                    "Het W-activeringsbestand is geweigerd.",
                    "Le fichier d’activation W a été refusé.",
                    "El archivo de activación de W ha sido rechazado.",
                    "O ficheiro de ativação do W foi rejeitado.",
                    "Το αρχείο ενεργοποίησης W απορρίφθηκε."
                }
            },
            {
                "Die W-Lizenz konnte nicht sicher zurückgesetzt werden: ",
                new[]
                {
                    "Die W-Lizenz konnte nicht sicher zurückgesetzt werden: ",
                    "Не удалось безопасно восстановить прежнюю лицензию W: ",
                    "The previous W license could not be restored safely: ",
                    "De vorige W-licentie kon niet veilig worden hersteld: ",
                    "La licence W précédente n’a pas pu être restaurée en toute sécurité : ",
                    "No se ha podido restaurar de forma segura la licencia W anterior: ",
                    "Não foi possível restaurar com segurança a licença W anterior: ",
                    "Δεν ήταν δυνατή η ασφαλής επαναφορά της προηγούμενης άδειας W: "
                }
            },
            {
                "Die W-Lizenzverwaltung ist noch nicht initialisiert.",
                new[]
                {
                    "Die W-Lizenzverwaltung ist noch nicht initialisiert.",
                    "Управление лицензией W ещё не инициализировано.",
                    "W license management has not yet been initialized.",
                    "Het W-licentiebeheer is nog niet geïnitialiseerd.",
                    "La gestion de la licence W n’est pas encore initialisée.",
                    "La gestión de la licencia W aún no se ha inicializado.",
                    "A gestão da licença W ainda não foi inicializada.",
                    "Η διαχείριση αδειών W δεν έχει ακόμη αρχικοποιηθεί."
                }
            },
            {
                "Ein anderer W-Lizenzimport läuft bereits. Bitte den Vorgang danach erneut starten.",
                new[]
                {
                    "Ein anderer W-Lizenzimport läuft bereits. Bitte den Vorgang danach erneut starten.",
                    "Уже выполняется другой импорт лицензии W. Повторите операцию после его завершения.",
                    "Another W license import is already running. Please retry after it has finished.",
                    "Er wordt al een andere W-licentie geïmporteerd. Probeer het opnieuw nadat die bewerking is voltooid.",
                    "Une autre importation de licence W est déjà en cours. Réessayez une fois celle-ci terminée.",
                    "Ya se está ejecutando otra importación de licencia W. Vuelva a intentarlo cuando haya finalizado.",
                    "Já está em curso outra importação de licença W. Tente novamente depois de esta terminar.",
                    "Εκτελείται ήδη άλλη εισαγωγή άδειας W. Δοκιμάστε ξανά αφού ολοκληρωθεί."
                }
            },
            {
                "Die gespeicherte W-Installationskennung ist beschädigt oder gehört nicht zu diesem Windows-Benutzer.",
                new[]
                {
                    "Die gespeicherte W-Installationskennung ist beschädigt oder gehört nicht zu diesem Windows-Benutzer.",
                    "Сохранённый идентификатор установки W повреждён или не принадлежит этому пользователю Windows.",
                    "The stored W installation ID is damaged or does not belong to this Windows user.",
                    "De opgeslagen W-installatie-ID is beschadigd of hoort niet bij deze Windows-gebruiker.",
                    "L’identifiant d’installation W enregistré est endommagé ou n’appartient pas à cet utilisateur Windows.",
                    "El identificador de instalación de W guardado está dañado o no pertenece a este usuario de Windows.",
                    "O identificador de instalação do W guardado está danificado ou não pertence a este utilizador do Windows.",
                    "Το αποθηκευμένο αναγνωριστικό εγκατάστασης W είναι κατεστραμμένο ή δεν ανήκει σε αυτόν τον χρήστη Windows."
                }
            },
            {
                "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.",
                new[]
                {
                    "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.",
                    "Сохранённая лицензия W повреждена или не принадлежит этой установке Windows. Режим Pro остаётся надёжно заблокированным.",
                    "The stored W license is damaged or does not belong to this Windows installation. Pro remains securely locked.",
                    "De opgeslagen W-licentie is beschadigd of hoort niet bij deze Windows-installatie. Pro blijft veilig geblokkeerd.",
                    "La licence W enregistrée est endommagée ou n’appartient pas à cette installation Windows. Le mode Pro reste verrouillé en toute sécurité.",
                    "La licencia W guardada está dañada o no pertenece a esta instalación de Windows. Pro permanece bloqueado de forma segura.",
                    "A licença W guardada está danificada ou não pertence a esta instalação do Windows. O Pro permanece bloqueado em segurança.",
                    "Η αποθηκευμένη άδεια W είναι κατεστραμμένη ή δεν ανήκει σε αυτή την εγκατάσταση των Windows. Το Pro παραμένει με ασφάλεια κλειδωμένο."
                }
            },
            {
                "Die eingelesene W-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.",
                new[]
                {
                    "Die eingelesene W-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.",
                    "Загруженный файл активации W относится к другому семейству лицензий. Текущая активация не изменена.",
                    "The imported W activation file belongs to a different license family. The existing activation remains unchanged.",
                    "Het ingelezen W-activeringsbestand hoort bij een andere licentiefamilie. De bestaande activering blijft ongewijzigd.",
                    "Le fichier d’activation W importé appartient à une autre famille de licences. L’activation existante reste inchangée.",
                    "El archivo de activación de W importado pertenece a otra familia de licencias. La activación existente no cambia.",
                    "O ficheiro de ativação do W importado pertence a outra família de licenças. A ativação existente permanece inalterada.",
                    "Το αρχείο ενεργοποίησης W που εισήχθη ανήκει σε διαφορετική οικογένεια αδειών. Η υπάρχουσα ενεργοποίηση παραμένει αμετάβλητη."
                }
            },
            {
                "Standard ist aktiv. Server und Mehrplatzbetrieb benötigen eine gültige persönliche W-Freischaltdatei (.wliz).",
                new[]
                {
                    "Standard ist aktiv. Server und Mehrplatzbetrieb benötigen eine gültige persönliche W-Freischaltdatei (.wliz).",
                    "Активен режим Standard. Для сервера и многопользовательского режима требуется действительный личный файл активации W (.wliz).",
                    "Standard is active. Server and multi-user operation require a valid personal W activation file (.wliz).",
                    "Standard is actief. Voor server- en meergebruikersbedrijf is een geldig persoonlijk W-activeringsbestand (.wliz) nodig.",
                    "Le mode Standard est actif. Le serveur et le mode multiposte nécessitent un fichier d’activation W personnel valide (.wliz).",
                    "Standard está activo. El servidor y el modo multipuesto requieren un archivo personal de activación de W válido (.wliz).",
                    "O modo Standard está ativo. O servidor e o modo multiposto exigem um ficheiro pessoal de ativação do W válido (.wliz).",
                    "Η λειτουργία Standard είναι ενεργή. Ο διακομιστής και η λειτουργία πολλών σταθμών απαιτούν έγκυρο προσωπικό αρχείο ενεργοποίησης W (.wliz)."
                }
            },
            {
                "\r\n\r\nFreischaltdatei jetzt auswählen?",
                new[]
                {
                    "\r\n\r\nFreischaltdatei jetzt auswählen?",
                    "\r\n\r\nВыбрать файл активации сейчас?",
                    "\r\n\r\nSelect the activation file now?",
                    "\r\n\r\nActiveringsbestand nu selecteren?",
                    "\r\n\r\nSélectionner maintenant le fichier d’activation ?",
                    "\r\n\r\n¿Seleccionar ahora el archivo de activación?",
                    "\r\n\r\nSelecionar agora o ficheiro de ativação?",
                    "\r\n\r\nΝα επιλεγεί τώρα το αρχείο ενεργοποίησης;"
                }
            },
            {
                "Persönliche W-Freischaltdatei auswählen",
                new[]
                {
                    "Persönliche W-Freischaltdatei auswählen",
                    "Выбрать личный файл активации W",
                    "Select personal W activation file",
                    "Persoonlijk W-activeringsbestand selecteren",
                    "Sélectionner le fichier d’activation W personnel",
                    "Seleccionar archivo personal de activación de W",
                    "Selecionar ficheiro pessoal de ativação do W",
                    "Επιλογή προσωπικού αρχείου ενεργοποίησης W"
                }
            },
            {
                "W-Freischaltdateien",
                new[]
                {
                    "W-Freischaltdateien",
                    "Файлы активации W",
                    "W activation files",
                    "W-activeringsbestanden",
                    "Fichiers d’activation W",
                    "Archivos de activación de W",
                    "Ficheiros de ativação do W",
                    "Αρχεία ενεργοποίησης W"
                }
            },
            {
                "\r\n\r\nEine bereits geöffnete W übernimmt den neuen Lizenzstatus beim nächsten Öffnen der Netzwerkeinstellungen.",
                new[]
                {
                    "\r\n\r\nEine bereits geöffnete W übernimmt den neuen Lizenzstatus beim nächsten Öffnen der Netzwerkeinstellungen.",
                    "\r\n\r\nУже открытая W применит новый статус лицензии при следующем открытии сетевых настроек.",
                    "\r\n\r\nAn already open W will apply the new license status the next time the network settings are opened.",
                    "\r\n\r\nEen reeds geopende W neemt de nieuwe licentiestatus over zodra de netwerkinstellingen opnieuw worden geopend.",
                    "\r\n\r\nUne instance W déjà ouverte appliquera le nouveau statut de licence lors de la prochaine ouverture des paramètres réseau.",
                    "\r\n\r\nUna W ya abierta aplicará el nuevo estado de licencia la próxima vez que se abran los ajustes de red.",
                    "\r\n\r\nUm W já aberto aplicará o novo estado da licença quando as definições de rede forem abertas novamente.",
                    "\r\n\r\nΈνα ήδη ανοιχτό W θα εφαρμόσει τη νέα κατάσταση άδειας την επόμενη φορά που θα ανοίξουν οι ρυθμίσεις δικτύου."
                }
            },
            {
                "Lizenzstatus: ",
                new[]
                {
                    "Lizenzstatus: ",
                    "Статус лицензии: ",
                    "License status: ",
                    "Licentiestatus: ",
                    "Statut de la licence : ",
                    "Estado de la licencia: ",
                    "Estado da licença: ",
                    "Κατάσταση άδειας: "
                }
            },
            {
                "Serverfunktion: ",
                new[]
                {
                    "Serverfunktion: ",
                    "Функция сервера: ",
                    "Server function: ",
                    "Serverfunctie: ",
                    "Fonction serveur : ",
                    "Función del servidor: ",
                    "Função de servidor: ",
                    "Λειτουργία διακομιστή: "
                }
            },
            {
                "über W-LIZENZ-1 freigeschaltet",
                new[]
                {
                    "über W-LIZENZ-1 freigeschaltet",
                    "активирована через W-LIZENZ-1",
                    "enabled through W-LIZENZ-1",
                    "vrijgegeven via W-LIZENZ-1",
                    "activée via W-LIZENZ-1",
                    "activada mediante W-LIZENZ-1",
                    "ativada através de W-LIZENZ-1",
                    "ενεργοποιημένη μέσω W-LIZENZ-1"
                }
            },
            {
                "im Standardmodus gesperrt",
                new[]
                {
                    "im Standardmodus gesperrt",
                    "заблокирована в режиме Standard",
                    "locked in Standard mode",
                    "geblokkeerd in Standard-modus",
                    "verrouillée en mode Standard",
                    "bloqueada en modo Standard",
                    "bloqueada no modo Standard",
                    "κλειδωμένη στη λειτουργία Standard"
                }
            },
            {
                "Arbeitsplatz-Code: ",
                new[]
                {
                    "Arbeitsplatz-Code: ",
                    "Код рабочего места: ",
                    "Workstation code: ",
                    "Werkplekcode: ",
                    "Code du poste : ",
                    "Código del puesto: ",
                    "Código do posto: ",
                    "Κωδικός σταθμού εργασίας: "
                }
            },
            {
                "Diesen Code nur an die vorgesehenen Ergebnis-Arbeitsplätze weitergeben.",
                new[]
                {
                    "Diesen Code nur an die vorgesehenen Ergebnis-Arbeitsplätze weitergeben.",
                    "Передавайте этот код только предназначенным для этого рабочим местам ввода результатов.",
                    "Share this code only with the designated results workstations.",
                    "Geef deze code alleen door aan de daarvoor bestemde resultatenwerkplekken.",
                    "Ne transmettez ce code qu’aux postes de résultats prévus.",
                    "Facilite este código únicamente a los puestos de resultados previstos.",
                    "Partilhe este código apenas com os postos de resultados previstos.",
                    "Δώστε αυτόν τον κωδικό μόνο στους προβλεπόμενους σταθμούς εργασίας αποτελεσμάτων."
                }
            },
            {
                "Standard – lokaler Einzelplatz",
                new[]
                {
                    "Standard – lokaler Einzelplatz",
                    "Standard — локальное одиночное рабочее место",
                    "Standard – local single workstation",
                    "Standard – lokale enkele werkplek",
                    "Standard – poste local unique",
                    "Standard – puesto local único",
                    "Standard – posto local único",
                    "Standard – τοπικός μεμονωμένος σταθμός εργασίας"
                }
            },
            {
                "Pro",
                new[] { "Pro", "Pro", "Pro", "Pro", "Pro", "Pro", "Pro", "Pro" }
            },
            {
                "Arbeitsplätze insgesamt",
                new[]
                {
                    "Arbeitsplätze insgesamt",
                    "рабочих мест всего",
                    "workstations in total",
                    "werkplekken in totaal",
                    "postes au total",
                    "puestos en total",
                    "postos no total",
                    "σταθμοί εργασίας συνολικά"
                }
            },
            {
                "Pro ist nicht freigeschaltet. Bitte eine gültige persönliche W-Freischaltdatei (.wliz) per Doppelklick einlesen.",
                new[]
                {
                    "Pro ist nicht freigeschaltet. Bitte eine gültige persönliche W-Freischaltdatei (.wliz) per Doppelklick einlesen.",
                    "Pro не активирован. Откройте действительный личный файл активации W (.wliz) двойным щелчком.",
                    "Pro is not enabled. Open a valid personal W activation file (.wliz) by double-clicking it.",
                    "Pro is niet vrijgegeven. Open een geldig persoonlijk W-activeringsbestand (.wliz) met een dubbelklik.",
                    "Pro n’est pas activé. Ouvrez un fichier d’activation W personnel valide (.wliz) par double-clic.",
                    "Pro no está activado. Abra con doble clic un archivo personal de activación de W válido (.wliz).",
                    "O Pro não está ativado. Abra com duplo clique um ficheiro pessoal de ativação do W válido (.wliz).",
                    "Το Pro δεν είναι ενεργοποιημένο. Ανοίξτε με διπλό κλικ ένα έγκυρο προσωπικό αρχείο ενεργοποίησης W (.wliz)."
                }
            },
            {
                "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.",
                new[]
                {
                    "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.",
                    "Pro не активирован. Многопользовательский режим остаётся заблокированным.",
                    "Pro is not enabled. Multi-user operation remains locked.",
                    "Pro is niet vrijgegeven. Het meergebruikersbedrijf blijft geblokkeerd.",
                    "Pro n’est pas activé. Le mode multiposte reste verrouillé.",
                    "Pro no está activado. El modo multipuesto permanece bloqueado.",
                    "O Pro não está ativado. O modo multiposto permanece bloqueado.",
                    "Το Pro δεν είναι ενεργοποιημένο. Η λειτουργία πολλών σταθμών παραμένει κλειδωμένη."
                }
            },
            {
                "Der Server besitzt keine gültige Pro-Freischaltung. Der Mehrplatzbetrieb bleibt gesperrt.",
                new[]
                {
                    "Der Server besitzt keine gültige Pro-Freischaltung. Der Mehrplatzbetrieb bleibt gesperrt.",
                    "На сервере нет действительной активации Pro. Многопользовательский режим остаётся заблокированным.",
                    "The server does not have a valid Pro activation. Multi-user operation remains locked.",
                    "De server heeft geen geldige Pro-activering. Het meergebruikersbedrijf blijft geblokkeerd.",
                    "Le serveur ne dispose pas d’une activation Pro valide. Le mode multiposte reste verrouillé.",
                    "El servidor no tiene una activación Pro válida. El modo multipuesto permanece bloqueado.",
                    "O servidor não possui uma ativação Pro válida. O modo multiposto permanece bloqueado.",
                    "Ο διακομιστής δεν διαθέτει έγκυρη ενεργοποίηση Pro. Η λειτουργία πολλών σταθμών παραμένει κλειδωμένη."
                }
            },
            {
                "Die Pro-Freischaltung des Servers ist nicht mehr gültig oder passt nicht zu dieser Sitzung.",
                new[]
                {
                    "Die Pro-Freischaltung des Servers ist nicht mehr gültig oder passt nicht zu dieser Sitzung.",
                    "Активация Pro на сервере больше недействительна или не соответствует этому сеансу.",
                    "The server’s Pro activation is no longer valid or does not match this session.",
                    "De Pro-activering van de server is niet meer geldig of hoort niet bij deze sessie.",
                    "L’activation Pro du serveur n’est plus valide ou ne correspond pas à cette session.",
                    "La activación Pro del servidor ya no es válida o no corresponde a esta sesión.",
                    "A ativação Pro do servidor já não é válida ou não corresponde a esta sessão.",
                    "Η ενεργοποίηση Pro του διακομιστή δεν είναι πλέον έγκυρη ή δεν αντιστοιχεί σε αυτή τη συνεδρία."
                }
            },
            {
                "Die W-Freischaltdatei dieses Arbeitsplatzes gehört nicht zur Lizenzfamilie des Servers.",
                new[]
                {
                    "Die W-Freischaltdatei dieses Arbeitsplatzes gehört nicht zur Lizenzfamilie des Servers.",
                    "Файл активации W этого рабочего места не относится к семейству лицензий сервера.",
                    "This workstation’s W activation file does not belong to the server’s license family.",
                    "Het W-activeringsbestand van deze werkplek hoort niet bij de licentiefamilie van de server.",
                    "Le fichier d’activation W de ce poste n’appartient pas à la famille de licences du serveur.",
                    "El archivo de activación de W de este puesto no pertenece a la familia de licencias del servidor.",
                    "O ficheiro de ativação do W deste posto não pertence à família de licenças do servidor.",
                    "Το αρχείο ενεργοποίησης W αυτού του σταθμού δεν ανήκει στην οικογένεια αδειών του διακομιστή."
                }
            },
            {
                "Die freigeschaltete Arbeitsplatzgrenze ist erreicht. Dieser Arbeitsplatz wurde nicht angemeldet.",
                new[]
                {
                    "Die freigeschaltete Arbeitsplatzgrenze ist erreicht. Dieser Arbeitsplatz wurde nicht angemeldet.",
                    "Достигнут разрешённый предел рабочих мест. Это рабочее место не подключено.",
                    "The licensed workstation limit has been reached. This workstation was not signed in.",
                    "De vrijgegeven werkpleklimiet is bereikt. Deze werkplek is niet aangemeld.",
                    "La limite de postes autorisée est atteinte. Ce poste n’a pas été connecté.",
                    "Se ha alcanzado el límite de puestos autorizado. Este puesto no ha iniciado sesión.",
                    "Foi atingido o limite de postos autorizado. Este posto não iniciou sessão.",
                    "Έχει επιτευχθεί το αδειοδοτημένο όριο σταθμών εργασίας. Αυτός ο σταθμός δεν συνδέθηκε."
                }
            },
            {
                "Zu viele Anmeldeversuche von diesem Rechner. Bitte eine Minute warten.",
                new[]
                {
                    "Zu viele Anmeldeversuche von diesem Rechner. Bitte eine Minute warten.",
                    "Слишком много попыток входа с этого компьютера. Подождите одну минуту.",
                    "Too many sign-in attempts from this computer. Please wait one minute.",
                    "Te veel aanmeldpogingen vanaf deze computer. Wacht één minuut.",
                    "Trop de tentatives de connexion depuis cet ordinateur. Attendez une minute.",
                    "Demasiados intentos de inicio de sesión desde este equipo. Espere un minuto.",
                    "Demasiadas tentativas de início de sessão a partir deste computador. Aguarde um minuto.",
                    "Πάρα πολλές προσπάθειες σύνδεσης από αυτόν τον υπολογιστή. Περιμένετε ένα λεπτό."
                }
            },
            {
                "Arbeitsplatzkennung passt nicht zur Sitzung.",
                new[]
                {
                    "Arbeitsplatzkennung passt nicht zur Sitzung.",
                    "Идентификатор рабочего места не соответствует сеансу.",
                    "The workstation ID does not match the session.",
                    "De werkplek-ID hoort niet bij de sessie.",
                    "L’identifiant du poste ne correspond pas à la session.",
                    "El identificador del puesto no corresponde a la sesión.",
                    "O identificador do posto não corresponde à sessão.",
                    "Το αναγνωριστικό σταθμού εργασίας δεν αντιστοιχεί στη συνεδρία."
                }
            },
            {
                "W-Lizenzkennung passt nicht zur Sitzung. Der Mehrplatzbetrieb wurde gesperrt.",
                new[]
                {
                    "W-Lizenzkennung passt nicht zur Sitzung. Der Mehrplatzbetrieb wurde gesperrt.",
                    "Идентификатор лицензии W не соответствует сеансу. Многопользовательский режим заблокирован.",
                    "The W license ID does not match the session. Multi-user operation has been locked.",
                    "De W-licentie-ID hoort niet bij de sessie. Het meergebruikersbedrijf is geblokkeerd.",
                    "L’identifiant de licence W ne correspond pas à la session. Le mode multiposte a été verrouillé.",
                    "El identificador de licencia de W no corresponde a la sesión. El modo multipuesto se ha bloqueado.",
                    "O identificador de licença do W não corresponde à sessão. O modo multiposto foi bloqueado.",
                    "Το αναγνωριστικό άδειας W δεν αντιστοιχεί στη συνεδρία. Η λειτουργία πολλών σταθμών κλειδώθηκε."
                }
            },
            {
                "W-Lizenzkennung fehlt. Der Mehrplatzbetrieb wurde gesperrt.",
                new[]
                {
                    "W-Lizenzkennung fehlt. Der Mehrplatzbetrieb wurde gesperrt.",
                    "Идентификатор лицензии W отсутствует. Многопользовательский режим заблокирован.",
                    "The W license ID is missing. Multi-user operation has been locked.",
                    "De W-licentie-ID ontbreekt. Het meergebruikersbedrijf is geblokkeerd.",
                    "L’identifiant de licence W est manquant. Le mode multiposte a été verrouillé.",
                    "Falta el identificador de licencia de W. El modo multipuesto se ha bloqueado.",
                    "Falta o identificador de licença do W. O modo multiposto foi bloqueado.",
                    "Λείπει το αναγνωριστικό άδειας W. Η λειτουργία πολλών σταθμών κλειδώθηκε."
                }
            },
            {
                "Arbeitsplatzkennung fehlt oder ist ungültig. Bitte die Netzwerkeinstellung dieses Arbeitsplatzes zurücksetzen.",
                new[]
                {
                    "Arbeitsplatzkennung fehlt oder ist ungültig. Bitte die Netzwerkeinstellung dieses Arbeitsplatzes zurücksetzen.",
                    "Идентификатор рабочего места отсутствует или недействителен. Сбросьте сетевые настройки этого рабочего места.",
                    "The workstation ID is missing or invalid. Reset this workstation’s network settings.",
                    "De werkplek-ID ontbreekt of is ongeldig. Stel de netwerkinstellingen van deze werkplek opnieuw in.",
                    "L’identifiant du poste est manquant ou non valide. Réinitialisez les paramètres réseau de ce poste.",
                    "El identificador del puesto falta o no es válido. Restablezca los ajustes de red de este puesto.",
                    "O identificador do posto está em falta ou é inválido. Reponha as definições de rede deste posto.",
                    "Το αναγνωριστικό σταθμού εργασίας λείπει ή δεν είναι έγκυρο. Επαναφέρετε τις ρυθμίσεις δικτύου αυτού του σταθμού."
                }
            },
            {
                "W-Installations- und Lizenzkennung passen nicht zusammen. Der Mehrplatzbetrieb wurde gesperrt.",
                new[]
                {
                    "W-Installations- und Lizenzkennung passen nicht zusammen. Der Mehrplatzbetrieb wurde gesperrt.",
                    "Идентификаторы установки и лицензии W не соответствуют друг другу. Многопользовательский режим заблокирован.",
                    "The W installation and license IDs do not match. Multi-user operation has been locked.",
                    "De W-installatie- en licentie-ID horen niet bij elkaar. Het meergebruikersbedrijf is geblokkeerd.",
                    "Les identifiants d’installation et de licence W ne correspondent pas. Le mode multiposte a été verrouillé.",
                    "Los identificadores de instalación y licencia de W no coinciden. El modo multipuesto se ha bloqueado.",
                    "Os identificadores de instalação e de licença do W não correspondem. O modo multiposto foi bloqueado.",
                    "Τα αναγνωριστικά εγκατάστασης και άδειας W δεν αντιστοιχούν. Η λειτουργία πολλών σταθμών κλειδώθηκε."
                }
            },
            {
                "Die W-Lizenz konnte nicht sicher geprüft werden: ",
                new[]
                {
                    "Die W-Lizenz konnte nicht sicher geprüft werden: ",
                    "Не удалось безопасно проверить лицензию W: ",
                    "The W license could not be verified securely: ",
                    "De W-licentie kon niet veilig worden gecontroleerd: ",
                    "La licence W n’a pas pu être vérifiée de manière sûre : ",
                    "No se ha podido verificar de forma segura la licencia de W: ",
                    "Não foi possível verificar a licença W com segurança: ",
                    "Δεν ήταν δυνατός ο ασφαλής έλεγχος της άδειας W: "
                }
            },
            {
                "Die aktive Pro-Stufe wurde geändert. Überzählige Arbeitsplätze wurden sicher abgemeldet.",
                new[]
                {
                    "Die aktive Pro-Stufe wurde geändert. Überzählige Arbeitsplätze wurden sicher abgemeldet.",
                    "Активный уровень Pro был изменён. Лишние рабочие места были безопасно отключены.",
                    "The active Pro tier was changed. Excess workstations were signed out safely.",
                    "Het actieve Pro-niveau is gewijzigd. Overtollige werkplekken zijn veilig afgemeld.",
                    "Le niveau Pro actif a été modifié. Les postes excédentaires ont été déconnectés en toute sécurité.",
                    "Se ha cambiado el nivel Pro activo. Los puestos excedentes se han desconectado de forma segura.",
                    "O nível Pro ativo foi alterado. Os postos excedentes foram desligados com segurança.",
                    "Το ενεργό επίπεδο Pro άλλαξε. Οι επιπλέον σταθμοί εργασίας αποσυνδέθηκαν με ασφάλεια."
                }
            },
            {
                "SERVER GESPERRT – die aktive Pro-Freischaltung ist nicht mehr gültig.",
                new[]
                {
                    "SERVER GESPERRT – die aktive Pro-Freischaltung ist nicht mehr gültig.",
                    "СЕРВЕР ЗАБЛОКИРОВАН — активная лицензия Pro больше недействительна.",
                    "SERVER LOCKED – the active Pro activation is no longer valid.",
                    "SERVER GEBLOKKEERD – de actieve Pro-activering is niet meer geldig.",
                    "SERVEUR VERROUILLÉ – l’activation Pro active n’est plus valide.",
                    "SERVIDOR BLOQUEADO – la activación Pro activa ya no es válida.",
                    "SERVIDOR BLOQUEADO – a ativação Pro ativa já não é válida.",
                    "Ο ΔΙΑΚΟΜΙΣΤΗΣ ΚΛΕΙΔΩΘΗΚΕ – η ενεργή άδεια Pro δεν είναι πλέον έγκυρη."
                }
            },
            {
                "SERVER GESPERRT – die Pro-Freischaltung konnte nicht sicher geprüft werden.",
                new[]
                {
                    "SERVER GESPERRT – die Pro-Freischaltung konnte nicht sicher geprüft werden.",
                    "СЕРВЕР ЗАБЛОКИРОВАН — не удалось безопасно проверить активацию Pro.",
                    "SERVER LOCKED – the Pro activation could not be verified safely.",
                    "SERVER GEBLOKKEERD – de Pro-activering kon niet veilig worden gecontroleerd.",
                    "SERVEUR VERROUILLÉ – l’activation Pro n’a pas pu être vérifiée de manière sûre.",
                    "SERVIDOR BLOQUEADO – no se pudo verificar de forma segura la activación Pro.",
                    "SERVIDOR BLOQUEADO – não foi possível verificar com segurança a ativação Pro.",
                    "Ο ΔΙΑΚΟΜΙΣΤΗΣ ΚΛΕΙΔΩΘΗΚΕ – δεν ήταν δυνατή η ασφαλής επαλήθευση της ενεργοποίησης Pro."
                }
            },
            {
                "NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe",
                new[]
                {
                    "NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe",
                    "СЕТЕВЫЕ НАСТРОЙКИ ОТСУТСТВУЮТ — локальный доступ к данным запрещён",
                    "NETWORK SETTINGS MISSING – no local data access",
                    "NETWERKINSTELLINGEN ONTBREKEN – geen lokale gegevenstoegang",
                    "PARAMÈTRES RÉSEAU MANQUANTS – aucun accès local aux données",
                    "FALTAN LOS AJUSTES DE RED – sin acceso local a los datos",
                    "DEFINIÇÕES DE REDE EM FALTA – sem acesso local aos dados",
                    "ΛΕΙΠΟΥΝ ΟΙ ΡΥΘΜΙΣΕΙΣ ΔΙΚΤΥΟΥ – δεν επιτρέπεται τοπική πρόσβαση στα δεδομένα"
                }
            },
            {
                "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe",
                new[]
                {
                    "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe",
                    "СЕТЕВЫЕ НАСТРОЙКИ ПОВРЕЖДЕНЫ — локальный доступ к данным запрещён",
                    "NETWORK SETTINGS DAMAGED – no local data access",
                    "NETWERKINSTELLINGEN BESCHADIGD – geen lokale gegevenstoegang",
                    "PARAMÈTRES RÉSEAU ENDOMMAGÉS – aucun accès local aux données",
                    "AJUSTES DE RED DAÑADOS – sin acceso local a los datos",
                    "DEFINIÇÕES DE REDE DANIFICADAS – sem acesso local aos dados",
                    "ΟΙ ΡΥΘΜΙΣΕΙΣ ΔΙΚΤΥΟΥ ΕΧΟΥΝ ΚΑΤΑΣΤΡΑΦΕΙ – δεν επιτρέπεται τοπική πρόσβαση στα δεδομένα"
                }
            },
            {
                "Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden.",
                new[]
                {
                    "Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden.",
                    "Повреждённые сетевые настройки нельзя незаметно перезаписывать.",
                    "Damaged network settings must not be overwritten without notice.",
                    "Beschadigde netwerkinstellingen mogen niet ongemerkt worden overschreven.",
                    "Les paramètres réseau endommagés ne doivent pas être remplacés sans avertissement.",
                    "Los ajustes de red dañados no deben sobrescribirse sin aviso.",
                    "As definições de rede danificadas não podem ser substituídas sem aviso.",
                    "Οι κατεστραμμένες ρυθμίσεις δικτύου δεν επιτρέπεται να αντικατασταθούν χωρίς προειδοποίηση."
                }
            },
            {
                "Die W-Freischaltdatei besitzt ungültige Zeilenumbrüche.",
                new[]
                {
                    "Die W-Freischaltdatei besitzt ungültige Zeilenumbrüche.",
                    "Файл активации W содержит недопустимые переводы строк.",
                    "The W activation file contains invalid line breaks.",
                    "Het W-activeringsbestand bevat ongeldige regeleinden.",
                    "Le fichier d’activation W contient des sauts de ligne non valides.",
                    "El archivo de activación de W contiene saltos de línea no válidos.",
                    "O ficheiro de ativação do W contém quebras de linha inválidas.",
                    "Το αρχείο ενεργοποίησης W περιέχει μη έγκυρες αλλαγές γραμμής."
                }
            },
            {
                "Die Arbeitsplatzstufe besitzt keine kanonische Schreibweise.",
                new[]
                {
                    "Die Arbeitsplatzstufe besitzt keine kanonische Schreibweise.",
                    "Уровень рабочих мест записан не в каноническом виде.",
                    "The workstation tier is not written in canonical form.",
                    "Het werkplekniveau is niet in de canonieke vorm geschreven.",
                    "Le niveau de postes n’est pas écrit sous sa forme canonique.",
                    "El nivel de puestos no está escrito en su forma canónica.",
                    "O nível de postos não está escrito na forma canónica.",
                    "Το επίπεδο σταθμών εργασίας δεν είναι γραμμένο σε κανονικοποιημένη μορφή."
                }
            },
            {
                "Die Signatur der W-Freischaltdatei besitzt keine kanonische RSA-3072-Codierung.",
                new[]
                {
                    "Die Signatur der W-Freischaltdatei besitzt keine kanonische RSA-3072-Codierung.",
                    "Подпись файла активации W не имеет канонической кодировки RSA-3072.",
                    "The signature of the W activation file does not have canonical RSA-3072 encoding.",
                    "De handtekening van het W-activeringsbestand heeft geen canonieke RSA-3072-codering.",
                    "La signature du fichier d’activation W ne possède pas un codage RSA-3072 canonique.",
                    "La firma del archivo de activación de W no tiene una codificación RSA-3072 canónica.",
                    "A assinatura do ficheiro de ativação do W não possui uma codificação RSA-3072 canónica.",
                    "Η υπογραφή του αρχείου ενεργοποίησης W δεν έχει κανονικοποιημένη κωδικοποίηση RSA-3072."
                }
            },
            {
                "Die W-Freischaltdatei besitzt unzulässige Leerzeilen.",
                new[]
                {
                    "Die W-Freischaltdatei besitzt unzulässige Leerzeilen.",
                    "Файл активации W содержит недопустимые пустые строки.",
                    "The W activation file contains invalid blank lines.",
                    "Het W-activeringsbestand bevat niet-toegestane lege regels.",
                    "Le fichier d’activation W contient des lignes vides non autorisées.",
                    "El archivo de activación de W contiene líneas en blanco no permitidas.",
                    "O ficheiro de ativação do W contém linhas em branco não permitidas.",
                    "Το αρχείο ενεργοποίησης W περιέχει μη επιτρεπτές κενές γραμμές."
                }
            },
            {
                "Die W-Freischaltdatei besitzt unzulässige Rand- oder Tabulatorzeichen.",
                new[]
                {
                    "Die W-Freischaltdatei besitzt unzulässige Rand- oder Tabulatorzeichen.",
                    "Файл активации W содержит недопустимые краевые символы или табуляцию.",
                    "The W activation file contains invalid leading, trailing, or tab characters.",
                    "Het W-activeringsbestand bevat niet-toegestane begin-, eind- of tabtekens.",
                    "Le fichier d’activation W contient des caractères de début, de fin ou de tabulation non autorisés.",
                    "El archivo de activación de W contiene caracteres iniciales, finales o de tabulación no permitidos.",
                    "O ficheiro de ativação do W contém carateres iniciais, finais ou de tabulação não permitidos.",
                    "Το αρχείο ενεργοποίησης W περιέχει μη επιτρεπτούς χαρακτήρες στην αρχή, στο τέλος ή χαρακτήρες στηλοθέτη."
                }
            },
            {
                "Die W-Freischaltdatei enthält unzulässige Steuerzeichen.",
                new[]
                {
                    "Die W-Freischaltdatei enthält unzulässige Steuerzeichen.",
                    "Файл активации W содержит недопустимые управляющие символы.",
                    "The W activation file contains invalid control characters.",
                    "Het W-activeringsbestand bevat niet-toegestane besturingstekens.",
                    "Le fichier d’activation W contient des caractères de contrôle non autorisés.",
                    "El archivo de activación de W contiene caracteres de control no permitidos.",
                    "O ficheiro de ativação do W contém carateres de controlo não permitidos.",
                    "Το αρχείο ενεργοποίησης W περιέχει μη επιτρεπτούς χαρακτήρες ελέγχου."
                }
            },
            {
                "Die eingelesene Lizenzstufe liegt unter der dauerhaft gesicherten höchsten Pro-Stufe. Die vorhandene Bindung bleibt unverändert.",
                new[]
                {
                    "Die eingelesene Lizenzstufe liegt unter der dauerhaft gesicherten höchsten Pro-Stufe. Die vorhandene Bindung bleibt unverändert.",
                    "Загруженный уровень лицензии ниже постоянно сохранённого максимального уровня Pro. Существующая привязка не изменена.",
                    "The imported license tier is below the permanently secured highest Pro tier. The existing binding remains unchanged.",
                    "Het ingelezen licentieniveau ligt onder het permanent beveiligde hoogste Pro-niveau. De bestaande binding blijft ongewijzigd.",
                    "Le niveau de licence importé est inférieur au niveau Pro maximal sécurisé durablement. La liaison existante reste inchangée.",
                    "El nivel de licencia importado es inferior al nivel Pro máximo protegido de forma permanente. La vinculación existente no cambia.",
                    "O nível de licença importado é inferior ao nível Pro máximo protegido de forma permanente. A associação existente permanece inalterada.",
                    "Το επίπεδο άδειας που εισήχθη είναι χαμηλότερο από το μόνιμα ασφαλισμένο υψηλότερο επίπεδο Pro. Η υπάρχουσα δέσμευση παραμένει αμετάβλητη."
                }
            },
            {
                "Die eingelesene W-Freischaltdatei gehört zu einer anderen dauerhaft gebundenen Lizenzfamilie. Die vorhandene Bindung bleibt unverändert.",
                new[]
                {
                    "Die eingelesene W-Freischaltdatei gehört zu einer anderen dauerhaft gebundenen Lizenzfamilie. Die vorhandene Bindung bleibt unverändert.",
                    "Загруженный файл активации W относится к другому постоянно привязанному семейству лицензий. Существующая привязка не изменена.",
                    "The imported W activation file belongs to a different permanently bound license family. The existing binding remains unchanged.",
                    "Het ingelezen W-activeringsbestand hoort bij een andere permanent gebonden licentiefamilie. De bestaande binding blijft ongewijzigd.",
                    "Le fichier d’activation W importé appartient à une autre famille de licences liée durablement. La liaison existante reste inchangée.",
                    "El archivo de activación de W importado pertenece a otra familia de licencias vinculada permanentemente. La vinculación existente no cambia.",
                    "O ficheiro de ativação do W importado pertence a outra família de licenças associada permanentemente. A associação existente permanece inalterada.",
                    "Το αρχείο ενεργοποίησης W που εισήχθη ανήκει σε διαφορετική, μόνιμα δεσμευμένη οικογένεια αδειών. Η υπάρχουσα δέσμευση παραμένει αμετάβλητη."
                }
            },
            {
                "Die eingelesene W-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.",
                new[]
                {
                    "Die eingelesene W-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.",
                    "Загруженный файл активации W старше уже активной лицензии. Текущая активация не изменена.",
                    "The imported W activation file is older than the activation already in use. The existing activation remains unchanged.",
                    "Het ingelezen W-activeringsbestand is ouder dan de reeds actieve activering. De bestaande activering blijft ongewijzigd.",
                    "Le fichier d’activation W importé est antérieur à l’activation déjà active. L’activation existante reste inchangée.",
                    "El archivo de activación de W importado es anterior a la activación ya activa. La activación existente no cambia.",
                    "O ficheiro de ativação do W importado é anterior à ativação já ativa. A ativação existente permanece inalterada.",
                    "Το αρχείο ενεργοποίησης W που εισήχθη είναι παλαιότερο από την ήδη ενεργή άδεια. Η υπάρχουσα ενεργοποίηση παραμένει αμετάβλητη."
                }
            },
            {
                "Die eingelesene W-Freischaltdatei ist älter als die dauerhaft gesicherte Freischaltung. Die vorhandene Bindung bleibt unverändert.",
                new[]
                {
                    "Die eingelesene W-Freischaltdatei ist älter als die dauerhaft gesicherte Freischaltung. Die vorhandene Bindung bleibt unverändert.",
                    "Загруженный файл активации W старше постоянно сохранённой лицензии. Существующая привязка не изменена.",
                    "The imported W activation file is older than the permanently secured activation. The existing binding remains unchanged.",
                    "Het ingelezen W-activeringsbestand is ouder dan de permanent beveiligde activering. De bestaande binding blijft ongewijzigd.",
                    "Le fichier d’activation W importé est antérieur à l’activation sécurisée durablement. La liaison existante reste inchangée.",
                    "El archivo de activación de W importado es anterior a la activación protegida de forma permanente. La vinculación existente no cambia.",
                    "O ficheiro de ativação do W importado é anterior à ativação protegida de forma permanente. A associação existente permanece inalterada.",
                    "Το αρχείο ενεργοποίησης W που εισήχθη είναι παλαιότερο από τη μόνιμα ασφαλισμένη άδεια. Η υπάρχουσα δέσμευση παραμένει αμετάβλητη."
                }
            },
            {
                "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.",
                new[]
                {
                    "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.",
                    "Защищённая привязка лицензии W повреждена. Смена лицензии заблокирована до безопасного восстановления.",
                    "The protected W license binding is damaged. License changes remain locked until it is repaired safely.",
                    "De beveiligde W-licentiebinding is beschadigd. Licentiewijzigingen blijven geblokkeerd tot een veilige reparatie.",
                    "La liaison protégée de la licence W est endommagée. Tout changement de licence reste verrouillé jusqu’à une réparation sûre.",
                    "La vinculación protegida de la licencia de W está dañada. Los cambios de licencia permanecen bloqueados hasta una reparación segura.",
                    "A associação protegida da licença W está danificada. As alterações de licença permanecem bloqueadas até uma reparação segura.",
                    "Η προστατευμένη δέσμευση της άδειας W είναι κατεστραμμένη. Οι αλλαγές άδειας παραμένουν κλειδωμένες μέχρι την ασφαλή αποκατάσταση."
                }
            },
            {
                "Die Arbeitsplatzkennung konnte am Server nicht sicher gespeichert werden: ",
                new[]
                {
                    "Die Arbeitsplatzkennung konnte am Server nicht sicher gespeichert werden: ",
                    "Не удалось безопасно сохранить идентификатор рабочего места на сервере: ",
                    "The workstation ID could not be stored securely on the server: ",
                    "De werkplek-ID kon niet veilig op de server worden opgeslagen: ",
                    "L’identifiant du poste n’a pas pu être enregistré de manière sûre sur le serveur : ",
                    "No se ha podido guardar de forma segura el identificador del puesto en el servidor: ",
                    "Não foi possível guardar com segurança o identificador do posto no servidor: ",
                    "Δεν ήταν δυνατή η ασφαλής αποθήκευση του αναγνωριστικού σταθμού εργασίας στον διακομιστή: "
                }
            },
            {
                "Diese W-Installationskennung ist dauerhaft einem anderen Rechner oder einer anderen Lizenzfamilie zugeordnet. Eine kopierte Installation wurde gesperrt.",
                new[]
                {
                    "Diese W-Installationskennung ist dauerhaft einem anderen Rechner oder einer anderen Lizenzfamilie zugeordnet. Eine kopierte Installation wurde gesperrt.",
                    "Этот идентификатор установки W постоянно связан с другим компьютером или другим семейством лицензий. Скопированная установка заблокирована.",
                    "This W installation ID is permanently assigned to another computer or license family. A copied installation was locked.",
                    "Deze W-installatie-ID is permanent aan een andere computer of licentiefamilie gekoppeld. Een gekopieerde installatie is geblokkeerd.",
                    "Cet identifiant d’installation W est lié durablement à un autre ordinateur ou à une autre famille de licences. Une installation copiée a été verrouillée.",
                    "Este identificador de instalación de W está vinculado permanentemente a otro equipo o a otra familia de licencias. Se ha bloqueado una instalación copiada.",
                    "Este identificador de instalação do W está associado permanentemente a outro computador ou a outra família de licenças. Foi bloqueada uma instalação copiada.",
                    "Αυτό το αναγνωριστικό εγκατάστασης W είναι μόνιμα αντιστοιχισμένο σε άλλον υπολογιστή ή άλλη οικογένεια αδειών. Μια αντιγραμμένη εγκατάσταση κλειδώθηκε."
                }
            }
        };
    }
}
