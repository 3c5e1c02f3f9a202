/*
 * Supplies user-interface strings in eight languages, looked up by a fixed text key. A static
 * table maps each key to an array whose positions follow the language order German, Russian,
 * English, Dutch, French, Spanish, Portuguese, Greek. LanguageIndex turns the language setting of
 * W500Localization into a position in that array. T reads the string at that position, F passes it
 * to String.Format, and NetworkRoleText maps a W6100NetworkRole value to one of the role keys. The
 * language is read again on every call, so changing W500Localization.CurrentLanguage affects later
 * results without any reset here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SchiesssportManagerW
{
    internal static partial class W6400Text
    {
        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive: T("ready") finds nothing and
        /// throws. Position n of every array must hold the language that LanguageIndex maps to n.
        /// Adding a language therefore means lengthening every array, changing the length check in
        /// T, and extending LanguageIndex and LanguageCode together. Placeholders such as {0} are
        /// filled by F, and the highest placeholder in a template sets how many arguments callers
        /// must pass.
        /// </summary>
        private static readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Ready", new[] { "Bereit", "Готово", "Ready", "Gereed", "Prêt", "Listo", "Pronto", "Έτοιμο" } },
            { "Browse", new[] { "Durchsuchen ...", "Выбрать...", "Browse ...", "Bladeren ...", "Parcourir...", "Examinar...", "Procurar...", "Περιήγηση..." } },
            { "Start", new[] { "Starten", "Запуск", "Start", "Starten", "Démarrer", "Iniciar", "Iniciar", "Εκκίνηση" } },
            { "Stop", new[] { "Stoppen", "Стоп", "Stop", "Stoppen", "Arrêter", "Detener", "Parar", "Διακοπή" } },
            { "CheckEnvironment", new[] { "Umgebung prüfen", "Проверить среду", "Check environment", "Omgeving controleren", "Vérifier l'environnement", "Comprobar entorno", "Verificar ambiente", "Έλεγχος περιβάλλοντος" } },
            { "SelfCheckRunning", new[] { "Selbsttest läuft...", "Самопроверка...", "Self-check running...", "Zelftest bezig...", "Autotest en cours...", "Autocomprobación en curso...", "Autoteste em execução...", "Εκτέλεση αυτοελέγχου..." } },
            { "Copy", new[] { "Kopieren", "Копировать", "Copy", "Kopiëren", "Copier", "Copiar", "Copiar", "Αντιγραφή" } },
            { "Repair", new[] { "Reparieren", "Исправить", "Repair", "Repareren", "Réparer", "Reparar", "Reparar", "Επισκευή" } },
            { "Remove", new[] { "Entfernen", "Удалить", "Remove", "Verwijderen", "Supprimer", "Quitar", "Remover", "Αφαίρεση" } },
            { "Close", new[] { "Schließen", "Закрыть", "Close", "Sluiten", "Fermer", "Cerrar", "Fechar", "Κλείσιμο" } },
            { "First", new[] { "Erster", "Первый", "First", "Eerste", "Premier", "Primero", "Primeiro", "Πρώτο" } },
            { "Last", new[] { "Letzter", "Последний", "Last", "Laatste", "Dernier", "Último", "Último", "Τελευταίο" } },
            { "Next", new[] { "Nächster", "Следующий", "Next", "Volgende", "Suivant", "Siguiente", "Próximo", "Επόμενο" } },
            { "Previous", new[] { "Vorheriger", "Предыдущий", "Previous", "Vorige", "Précédent", "Anterior", "Anterior", "Προηγούμενο" } },
            { "RoleLabel", new[] { "Rolle:", "Роль:", "Role:", "Rol:", "Rôle :", "Rol:", "Função:", "Ρόλος:" } },
            { "StateLabel", new[] { "Status:", "Статус:", "State:", "Status:", "État :", "Estado:", "Estado:", "Κατάσταση:" } },
            { "AddressLabel", new[] { "Adresse:", "Адрес:", "Address:", "Adres:", "Adresse :", "Dirección:", "Endereço:", "Διεύθυνση:" } },
            { "PortLabel", new[] { "Port:", "Порт:", "Port:", "Poort:", "Port :", "Puerto:", "Porta:", "Θύρα:" } },
            { "ConnectionsLabel", new[] { "Verbindungen:", "Подключения:", "Connections:", "Verbindingen:", "Connexions :", "Conexiones:", "Conexões:", "Συνδέσεις:" } },
            { "ServerLabel", new[] { "Server:", "Сервер:", "Server:", "Server:", "Serveur :", "Servidor:", "Servidor:", "Διακομιστής:" } },
            { "ProtocolLabel", new[] { "Protokoll:", "Протокол:", "Protocol:", "Protocol:", "Protocole :", "Protocolo:", "Protocolo:", "Πρωτόκολλο:" } },
            { "ReadyStateTimestamp", new[] { "Bereitschaft: {0}", "Готовность: {0}", "Readiness: {0}", "Gereedheid: {0}", "Préparation : {0}", "Preparación: {0}", "Prontidão: {0}", "Ετοιμότητα: {0}" } },
            { "VersionTitle", new[] { "Version", "Версия", "Version", "Versie", "Version", "Versión", "Versão", "Έκδοση" } },
            { "VersionBody", new[] { "Schießsport-Manager W\r\n{0}\r\n\r\nW-Architektur", "Schießsport-Manager W\r\n{0}\r\n\r\nВерсия W", "Schießsport-Manager W\r\n{0}\r\n\r\nW architecture", "Schießsport-Manager W\r\n{0}\r\n\r\nW-architectuur", "Schießsport-Manager W\r\n{0}\r\n\r\nArchitecture W", "Schießsport-Manager W\r\n{0}\r\n\r\nArquitectura W", "Schießsport-Manager W\r\n{0}\r\n\r\nArquitetura W", "Schießsport-Manager W\r\n{0}\r\n\r\nΑρχιτεκτονική W" } },
            { "ImprintTitle", new[] { "Impressum", "Импрессум", "Imprint", "Colofon", "Imprimé", "Aviso legal", "Informações legais", "Αποτύπωμα" } },
            { "ImprintBody", new[] { "Herausgegeben von:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nKontakt:\r\n{4}\r\nTelefon: {5}\r\nE-Mail: {6}\r\nWeb: {7}", "Издатель:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nКонтакт:\r\n{4}\r\nТелефон: {5}\r\nЭлектронная почта: {6}\r\nИнтернет: {7}", "Publisher:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nContact:\r\n{4}\r\nPhone: {5}\r\nE-mail: {6}\r\nWeb: {7}", "Uitgever:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nContact:\r\n{4}\r\nTelefoon: {5}\r\nE-mail: {6}\r\nWeb: {7}", "Éditeur:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nContact:\r\n{4}\r\nTéléphone: {5}\r\nE-mail: {6}\r\nWeb: {7}", "Editor:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nContacto:\r\n{4}\r\nTeléfono: {5}\r\nCorreo: {6}\r\nWeb: {7}", "Editor:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nContacto:\r\n{4}\r\nTelefone: {5}\r\nE-mail: {6}\r\nWeb: {7}", "Εκδότης:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\nΕπικοινωνία:\r\n{4}\r\nΤηλέφωνο: {5}\r\nE-mail: {6}\r\nWeb: {7}" } },
            { "LicenseTitle", new[] { "Urheberrecht und Lizenz", "Авторские права и лицензия", "Copyright and licence", "Auteursrecht en licentie", "Copyright et licence", "Derechos de autor y licencia", "Direitos de autor e licença", "Πνευματικά δικαιώματα και άδεια" } },
            { "LicenseBody", new[] { "Dieses Programm steht unter der GNU General Public License Version 2 oder jeder späteren Version.\r\n\r\nSprache: {0}\r\nAnmeldung: {1}\r\n\r\n{2}", "Программа распространяется по лицензии GNU General Public License версии 2 или любой более поздней.\r\n\r\nЯзык: {0}\r\nВход: {1}\r\n\r\n{2}", "This programme is covered by the GNU General Public License Version 2 or any later version.\r\n\r\nLanguage: {0}\r\nLogin: {1}\r\n\r\n{2}", "Dit programma valt onder GNU General Public License versie 2 of elke latere versie.\r\n\r\nTaal: {0}\r\nAanmelding: {1}\r\n\r\n{2}", "Ce programme est couvert par la GNU General Public License version 2 ou toute version ultérieure.\r\n\r\nLangue : {0}\r\nConnexion : {1}\r\n\r\n{2}", "Este programa está cubierto por la GNU General Public License versión 2 o cualquier versión posterior.\r\n\r\nIdioma: {0}\r\nInicio de sesión: {1}\r\n\r\n{2}", "Este programa está coberto pela GNU General Public License versão 2 ou qualquer versão posterior.\r\n\r\nIdioma: {0}\r\nLogin: {1}\r\n\r\n{2}", "Αυτό το πρόγραμμα καλύπτεται από την GNU General Public License Έκδοση 2 ή οποιαδήποτε μεταγενέστερη έκδοση.\r\n\r\nΓλώσσα: {0}\r\nΣύνδεση: {1}\r\n\r\n{2}" } },
            { "ConfigureTitle", new[] { "Konfiguration", "Конфигурация", "Configuration", "Configuratie", "Configuration", "Configuración", "Configuração", "Διαμόρφωση" } },
            { "ConfigureSummary", new[] { "Sprache: {0}\r\nVerbindungsrolle änderbar: {1}", "Язык: {0}\r\nИзменяемая роль подключения: {1}", "Language: {0}\r\nEditable connection role: {1}", "Taal: {0}\r\nVerbindingsrol aanpasbaar: {1}", "Langue : {0}\r\nRôle de connexion modifiable : {1}", "Idioma: {0}\r\nRol de conexión editable: {1}", "Idioma: {0}\r\nFunção de ligação editável: {1}", "Γλώσσα: {0}\r\nΕπεξεργάσιμος ρόλος σύνδεσης: {1}" } },
            { "DefaultAddress", new[] { "Standard-Server-Adresse", "Стандартный серверный адрес", "Default server address", "Standaard serveradres", "Adresse serveur par défaut", "Dirección de servidor predeterminada", "Endereço de servidor predefinido", "Προεπιλεγμένη διεύθυνση διακομιστή" } },
            { "DefaultPort", new[] { "Standard-Server-Port", "Стандартный серверный порт", "Default server port", "Standaard serverpoort", "Port serveur par défaut", "Puerto de servidor predeterminado", "Porta de servidor predefinida", "Προεπιλεγμένη θύρα διακομιστή" } },
            { "LicenseTest", new[] { "Lizenzprüfung:", "Проверка лицензии:", "Licence check:", "Licentiecontrole:", "Contrôle de licence :", "Comprobación de licencia:", "Verificação de licença:", "Έλεγχος άδειας:" } },
            { "ServerAddress", new[] { "Server-Adresse", "Серверный адрес", "Server address", "Serveradres", "Adresse serveur", "Dirección de servidor", "Endereço do servidor", "Διεύθυνση διακομιστή" } },
            { "ServerPort", new[] { "Server-Port", "Серверный порт", "Server port", "Serverpoort", "Port serveur", "Puerto de servidor", "Porta do servidor", "Θύρα διακομιστή" } },
            { "SavedSuccess", new[] { "Die Konfiguration wurde gespeichert.", "Конфигурация сохранена.", "The configuration has been saved.", "De configuratie is opgeslagen.", "La configuration a été enregistrée.", "La configuración se ha guardado.", "A configuração foi guardada.", "Η διαμόρφωση αποθηκεύτηκε." } },
            { "ProgramFolder", new[] { "Programmordner", "Папка программы", "Programme folder", "Programmamap", "Dossier du programme", "Carpeta del programa", "Pasta do programa", "Φάκελος προγράμματος" } },
            { "RoleLocal", new[] { "Lokal", "Локальный", "Local", "Lokaal", "Local", "Local", "Local", "Τοπικός" } },
            { "RoleServer", new[] { "Server", "Сервер", "Server", "Server", "Serveur", "Servidor", "Servidor", "Διακομιστής" } },
            { "RoleClient", new[] { "Client", "Клиент", "Client", "Client", "Client", "Cliente", "Cliente", "Πελάτης" } },
            { "StateStopped", new[] { "gestoppt", "остановлен", "stopped", "gestopt", "arrêté", "detenido", "parado", "διακόπηκε" } },
            { "StateRunning", new[] { "läuft", "выполняется", "running", "actief", "en cours", "en ejecución", "em execução", "εκτελείται" } },
            { "StateError", new[] { "Fehler", "ошибка", "error", "fout", "erreur", "error", "erro", "σφάλμα" } },
            { "MonitorTitle", new[] { "Client-Überwachung", "Мониторинг клиента", "Client monitoring", "Clientbewaking", "Surveillance client", "Supervisión de cliente", "Monitorização do cliente", "Παρακολούθηση πελάτη" } }
        };
        /// <summary>
        /// Returns the text for key in the current language. A key that is absent, or whose array
        /// is null or not exactly eight long, raises InvalidOperationException instead of showing a
        /// blank label. Example: with CurrentLanguage " EN ", T("Stop") yields "Stop", and with
        /// "fr" it yields "Arrêter".
        /// </summary>
        internal static string T(string key)
        {
            string[] values;
            if (!Values.TryGetValue(key, out values) || values == null || values.Length != 8)
            {
                throw new InvalidOperationException("W6400 text key is missing or incomplete: " + key);
            }
            // LanguageIndex returns a value from 0 to 7, so once the length check above has
            // passed, this array access cannot go out of range.
            int index = LanguageIndex();
            string result = values[index];
            // If the selected language's entry is null, empty or whitespace, the German entry at
            // position 0 is used, so a gap in a translation still shows some text.
            return String.IsNullOrWhiteSpace(result) ? values[0] : result;
        }

        /// <summary>
        /// Formats the localized template for key with the given arguments. Numbers and dates in
        /// the arguments follow CultureInfo.CurrentCulture, not the language index used to pick the
        /// template. A null arguments array, as in F(key, null), is replaced by an empty one. A
        /// template that contains {0} then makes String.Format throw FormatException, as does
        /// passing fewer arguments than the highest placeholder needs; ImprintBody, for example,
        /// needs eight (indexes 0 to 7). Example: F("ReadyStateTimestamp", "12:00") in English
        /// gives "Readiness: 12:00".
        /// </summary>
        internal static string F(string key, params object[] arguments)
        {
            return String.Format(CultureInfo.CurrentCulture, T(key), arguments ?? new object[0]);
        }

        /// <summary>
        /// Gives the localized display name of a network role by routing Local, Server and Client
        /// through T with the RoleLocal, RoleServer and RoleClient keys.
        /// </summary>
        internal static string NetworkRoleText(W6100NetworkRole role)
        {
            switch (role)
            {
                case W6100NetworkRole.Local: return T("RoleLocal");
                case W6100NetworkRole.Server: return T("RoleServer");
                case W6100NetworkRole.Client: return T("RoleClient");
                default: return T("NotAvailable");
            }
        }

        /// <summary>
        /// The normalized code of the active language: the setting is trimmed and lowercased, and
        /// null or any code other than the seven non-German ones becomes "de". It applies the same
        /// normalization and code set as LanguageIndex, so this code and the index that T uses
        /// always name the same language. A change to one must be made to the other.
        /// </summary>
        internal static string LanguageCode
        {
            get
            {
                // Null falls back to "de". ToLowerInvariant keeps the match independent of the
                // current culture, so a code such as "EL" still matches under any culture.
                string code = (W500Localization.CurrentLanguage ?? "de").Trim().ToLowerInvariant();
                return code == "ru" || code == "en" || code == "nl" || code == "fr" || code == "es" || code == "pt" || code == "el" ? code : "de";
            }
        }

        /// <summary>
        /// Maps the active language to a position in the Values arrays: de 0, ru 1, en 2, nl 3, fr
        /// 4, es 5, pt 6, el 7. Unknown codes get 0, which is German. That includes regional forms
        /// such as "en-US": after lowercasing it becomes "en-us", which is not equal to "en".
        /// </summary>
        private static int LanguageIndex()
        {
            string code = (W500Localization.CurrentLanguage ?? "de").Trim().ToLowerInvariant();
            if (code == "ru") return 1;
            if (code == "en") return 2;
            if (code == "nl") return 3;
            if (code == "fr") return 4;
            if (code == "es") return 5;
            if (code == "pt") return 6;
            if (code == "el") return 7;
            return 0;
        }
    }
}
