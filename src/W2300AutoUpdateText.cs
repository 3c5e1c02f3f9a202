/*
 * Looks up user-interface text for the update feature by key and returns the version for the
 * current language. Texts maps each key to an array of translations in a fixed column order. T
 * picks the column from W500Localization.CurrentIndex. If that index is out of range it falls back
 * to the first column, and if the key is unknown it returns the key itself. The table is built
 * once, when the class is first used, and afterwards only T reads it. Some entries are format
 * strings with a {0} placeholder, which T returns without filling in.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Static, so no instance exists and callers reach the text only through T. The table is
    /// private, so the T shown here is its only reader and the only way any caller sees a
    /// translation.
    /// </summary>
    internal static class W2300AutoUpdateText
    {
        /// <summary>
        /// Returns the translation of key for the current language without formatting it, so the
        /// {0} in Found and Ready is left for the caller to fill with the version text. The result
        /// is never null. A null key is replaced by an empty string before the lookup, and any key
        /// not in the table comes back unchanged, which puts the raw key on screen instead of
        /// throwing. Matching is ordinal and case-sensitive, so "check" returns "check" rather than
        /// the Check text, and keys differing only in case or accents never match.
        /// </summary>
        internal static string T(string key)
        {
            string[] values;
            // Replacing null with an empty string avoids the ArgumentNullException that Dictionary
            // throws for a null key. The same substitution is repeated in the return so that a
            // missing key never produces null. No entry in the table uses an empty key, so a null
            // key ends up returning an empty string.
            if (!Texts.TryGetValue(key ?? "", out values))
                return key ?? "";
            // CurrentIndex selects the column. In every array shown the order is German, Russian,
            // English, Dutch, French, Spanish, Portuguese, Greek, so 2 yields English and 7 yields
            // Greek. Adding a language therefore means appending one entry to every array at the
            // position this index will report for it. Adding a key means supplying all eight
            // columns in that same order.
            int i = W500Localization.CurrentIndex;
            // Any index outside the array falls back to column 0, for example -1, or 8 with the
            // current eight-entry arrays, so Cancel becomes Abbrechen. The check uses each array's
            // own length. An array left shorter than the others therefore falls back to German for
            // its missing columns instead of throwing IndexOutOfRangeException, which can hide an
            // untranslated entry.
            if (i < 0 || i >= values.Length)
                i = 0;
            // Example: key Busy with CurrentIndex 2 passes both checks and returns "An update
            // check is already running.", and the same key with CurrentIndex 3 returns the Dutch
            // sentence.
            return values[i];
        }

        /// <summary>
        /// Keys are the identifiers callers pass to T, and each value holds one string per language
        /// in the column order that T indexes. The collection initializer calls Add, so a
        /// duplicated key throws ArgumentException while the type is initialized. That surfaces as
        /// a TypeInitializationException on the first call to T, and every later call fails the
        /// same way. Several values contain "\r\n\r\n" to put a blank line between a statement and
        /// its question. Found and Ready hold a {0} slot for the version, so any translation of
        /// them must keep exactly that placeholder for string.Format to fill.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Title", new[] {
                "W aktualisieren", "Обновить W", "Update W", "W bijwerken", "Mettre W à jour", "Actualizar W", "Atualizar W", "Ενημέρωση W"
            } },
            { "Check", new[] {
                "Jetzt nach Updates suchen", "Проверить обновления сейчас", "Check for updates now", "Nu naar updates zoeken", "Rechercher des mises à jour", "Buscar actualizaciones ahora", "Procurar atualizações agora", "Έλεγχος ενημερώσεων τώρα"
            } },
            { "Checking", new[] {
                "Suche nach Updates …", "Поиск обновлений …", "Checking for updates …", "Zoeken naar updates …", "Recherche de mises à jour …", "Buscando actualizaciones …", "A procurar atualizações …", "Έλεγχος για ενημερώσεις …"
            } },
            { "Auto", new[] {
                "Beim Start automatisch nach Updates suchen", "Автоматически проверять обновления при запуске", "Automatically check for updates at startup", "Bij het starten automatisch naar updates zoeken", "Rechercher automatiquement au démarrage", "Buscar actualizaciones automáticamente al iniciar", "Procurar atualizações automaticamente ao iniciar", "Αυτόματος έλεγχος ενημερώσεων στην εκκίνηση"
            } },
            { "SettingsHint", new[] {
                "W prüft höchstens einmal täglich. Herunterladen und Installieren erfolgen erst nach Ihrer Zustimmung. Ohne Internet bleibt W nutzbar.",
                "W проверяет обновления не чаще одного раза в день. Загрузка и установка выполняются только с вашего согласия. W работает и без интернета.",
                "W checks at most once a day. Downloading and installation require your consent. W remains usable without internet access.",
                "W controleert hoogstens één keer per dag. Downloaden en installeren gebeuren alleen met uw toestemming. W blijft zonder internet bruikbaar.",
                "W vérifie au maximum une fois par jour. Le téléchargement et l’installation nécessitent votre accord. W reste utilisable sans Internet.",
                "W comprueba como máximo una vez al día. La descarga y la instalación requieren su consentimiento. W sigue funcionando sin Internet.",
                "W verifica no máximo uma vez por dia. A transferência e a instalação exigem o seu consentimento. W continua a funcionar sem Internet.",
                "Το W ελέγχει το πολύ μία φορά την ημέρα. Η λήψη και εγκατάσταση απαιτούν τη συγκατάθεσή σας. Το W λειτουργεί και χωρίς διαδίκτυο."
            } },
            { "Found", new[] {
                "W-{0} ist verfügbar.\r\n\r\nJetzt herunterladen und prüfen?",
                "Доступна W-{0}.\r\n\r\nЗагрузить и проверить сейчас?",
                "W-{0} is available.\r\n\r\nDownload and verify it now?",
                "W-{0} is beschikbaar.\r\n\r\nNu downloaden en controleren?",
                "W-{0} est disponible.\r\n\r\nTélécharger et vérifier maintenant ?",
                "W-{0} está disponible.\r\n\r\n¿Descargar y verificar ahora?",
                "W-{0} está disponível.\r\n\r\nTransferir e verificar agora?",
                "Η έκδοση W-{0} είναι διαθέσιμη.\r\n\r\nΛήψη και επαλήθευση τώρα;"
            } },
            { "Downloading", new[] {
                "Update wird heruntergeladen und geprüft …", "Загрузка и проверка обновления …", "Downloading and verifying the update …", "Update downloaden en controleren …", "Téléchargement et vérification de la mise à jour …", "Descargando y verificando la actualización …", "A transferir e verificar a atualização …", "Λήψη και επαλήθευση ενημέρωσης …"
            } },
            { "Ready", new[] {
                "Update W-{0} ist geprüft. W wird normal geschlossen, Ihre Daten werden gesichert und das Update wird installiert. Anschließend startet W wieder.\r\n\r\nJetzt installieren?",
                "Обновление W-{0} проверено. W будет закрыта обычным образом, данные будут сохранены в резервной копии, затем установится обновление. После этого W запустится снова.\r\n\r\nУстановить сейчас?",
                "Update W-{0} has been verified. W will close normally, your data will be backed up and the update will be installed. W will then restart.\r\n\r\nInstall now?",
                "Update W-{0} is gecontroleerd. W wordt normaal gesloten, uw gegevens worden geback-upt en de update wordt geïnstalleerd. Daarna start W opnieuw.\r\n\r\nNu installeren?",
                "La mise à jour W-{0} est vérifiée. W se fermera normalement, vos données seront sauvegardées et la mise à jour sera installée. W redémarrera ensuite.\r\n\r\nInstaller maintenant ?",
                "La actualización W-{0} está verificada. W se cerrará normalmente, se guardará una copia de sus datos y se instalará la actualización. Después W se reiniciará.\r\n\r\n¿Instalar ahora?",
                "A atualização W-{0} foi verificada. W será fechado normalmente, será feita uma cópia dos seus dados e a atualização será instalada. Depois W voltará a iniciar.\r\n\r\nInstalar agora?",
                "Η ενημέρωση W-{0} επαληθεύτηκε. Το W θα κλείσει κανονικά, θα δημιουργηθεί αντίγραφο των δεδομένων σας και θα εγκατασταθεί η ενημέρωση. Μετά το W θα επανεκκινήσει.\r\n\r\nΕγκατάσταση τώρα;"
            } },
            { "Current", new[] {
                "Es ist kein neueres Update verfügbar.", "Более новой версии нет.", "No newer update is available.", "Er is geen nieuwere update beschikbaar.", "Aucune mise à jour plus récente n’est disponible.", "No hay una actualización más reciente disponible.", "Não está disponível uma atualização mais recente.", "Δεν υπάρχει νεότερη ενημέρωση."
            } },
            { "Failed", new[] {
                "Das Update konnte nicht ausgeführt werden. W bleibt unverändert.", "Не удалось выполнить обновление. W остаётся без изменений.", "The update could not be completed. W remains unchanged.", "De update kon niet worden uitgevoerd. W blijft ongewijzigd.", "La mise à jour n’a pas pu être effectuée. W reste inchangé.", "No se pudo realizar la actualización. W permanece sin cambios.", "Não foi possível executar a atualização. W mantém-se inalterado.", "Η ενημέρωση δεν ολοκληρώθηκε. Το W παραμένει αμετάβλητο."
            } },
            { "Cancel", new[] { "Abbrechen", "Отмена", "Cancel", "Annuleren", "Annuler", "Cancelar", "Cancelar", "Ακύρωση" } },
            { "Close", new[] { "Schließen", "Закрыть", "Close", "Sluiten", "Fermer", "Cerrar", "Fechar", "Κλείσιμο" } },
            { "CloseCancelled", new[] {
                "W bleibt geöffnet. Das Update wurde nicht installiert.", "W остаётся открытой. Обновление не установлено.", "W remains open. The update was not installed.", "W blijft geopend. De update is niet geïnstalleerd.", "W reste ouvert. La mise à jour n’a pas été installée.", "W sigue abierto. No se ha instalado la actualización.", "W continua aberto. A atualização não foi instalada.", "Το W παραμένει ανοικτό. Η ενημέρωση δεν εγκαταστάθηκε."
            } },
            { "Return", new[] {
                "Das geprüfte Update ist bereit. Schließen Sie offene Unterfenster und kehren Sie zur Startseite zurück; dort können Sie die Installation starten.",
                "Проверенное обновление готово. Закройте открытые подокна и вернитесь на главный экран; там можно начать установку.",
                "The verified update is ready. Close any open subwindows and return to the main screen; you can start installation there.",
                "De gecontroleerde update staat klaar. Sluit geopende deelvensters en keer terug naar het startscherm; daar kunt u de installatie starten.",
                "La mise à jour vérifiée est prête. Fermez les fenêtres secondaires ouvertes et revenez à l’écran principal pour lancer l’installation.",
                "La actualización verificada está lista. Cierre las ventanas secundarias abiertas y vuelva a la pantalla principal; allí puede iniciar la instalación.",
                "A atualização verificada está pronta. Feche as janelas secundárias abertas e volte ao ecrã principal; aí pode iniciar a instalação.",
                "Η επαληθευμένη ενημέρωση είναι έτοιμη. Κλείστε τα ανοικτά υποπαράθυρα και επιστρέψτε στην κύρια οθόνη για να ξεκινήσετε την εγκατάσταση."
            } },
            { "Unsupported", new[] {
                "Automatische Installation ist nur aus der eingerichteten W-Installation möglich. Bitte das vollständige Paket normal installieren.",
                "Автоматическая установка доступна только из установленной W. Установите полный пакет обычным способом.",
                "Automatic installation is only available from an installed copy of W. Please install the complete package normally.",
                "Automatisch installeren is alleen mogelijk vanuit een ingerichte W-installatie. Installeer het volledige pakket op de normale manier.",
                "L’installation automatique est disponible uniquement depuis une installation de W. Veuillez installer normalement le paquet complet.",
                "La instalación automática solo está disponible desde una instalación de W. Instale el paquete completo de la forma habitual.",
                "A instalação automática só está disponível numa instalação configurada de W. Instale o pacote completo da forma habitual.",
                "Η αυτόματη εγκατάσταση είναι διαθέσιμη μόνο από εγκατεστημένο W. Εγκαταστήστε το πλήρες πακέτο με τον συνήθη τρόπο."
            } },
            { "Busy", new[] {
                "Es läuft bereits eine Updateprüfung.", "Проверка обновлений уже выполняется.", "An update check is already running.", "Er wordt al naar updates gezocht.", "Une recherche de mise à jour est déjà en cours.", "Ya hay una búsqueda de actualizaciones en curso.", "Já está em curso uma verificação de atualizações.", "Εκτελείται ήδη έλεγχος ενημερώσεων."
            } },
            { "Local", new[] {
                "Lokalen Updateordner prüfen", "Проверить локальную папку обновления", "Check a local update folder", "Lokale updatemap controleren", "Vérifier un dossier local de mise à jour", "Comprobar una carpeta local de actualización", "Verificar uma pasta local de atualização", "Έλεγχος τοπικού φακέλου ενημέρωσης"
            } },
            { "Download", new[] {
                "ww.zip im Browser herunterladen", "Загрузить ww.zip в браузере", "Download ww.zip in the browser", "ww.zip in de browser downloaden", "Télécharger ww.zip dans le navigateur", "Descargar ww.zip en el navegador", "Transferir ww.zip no navegador", "Λήψη ww.zip στον περιηγητή"
            } },
            { "HelperBackup", new[] {
                "Datensicherung vor dem Update", "Резервная копия перед обновлением", "Data backup before updating", "Reservekopie vóór de update", "Sauvegarde avant la mise à jour", "Copia de seguridad antes de actualizar", "Cópia de segurança antes da atualização", "Αντίγραφο δεδομένων πριν την ενημέρωση"
            } },
            { "HelperFailed", new[] {
                "W konnte nicht aktualisiert werden. Vorhandene Sicherungen und das Updateprotokoll finden Sie hier:",
                "Не удалось обновить W. Имеющиеся резервные копии и журнал обновления находятся здесь:",
                "W could not be updated. Any existing backups and the update log can be found here:",
                "W kon niet worden bijgewerkt. Aanwezige reservekopieën en het updatelogboek vindt u hier:",
                "W n’a pas pu être mis à jour. Les sauvegardes existantes et le journal de mise à jour se trouvent ici :",
                "No se pudo actualizar W. Las copias de seguridad existentes y el registro se encuentran aquí:",
                "Não foi possível atualizar W. As cópias de segurança existentes e o registo da atualização encontram-se aqui:",
                "Το W δεν ενημερώθηκε. Τα υπάρχοντα αντίγραφα και το αρχείο καταγραφής βρίσκονται εδώ:"
            } },
            { "HelperInstalled", new[] {
                "W wurde aktualisiert und wird neu gestartet.", "W обновлена и будет запущена снова.", "W has been updated and is restarting.", "W is bijgewerkt en wordt opnieuw gestart.", "W a été mis à jour et va redémarrer.", "W se ha actualizado y se reiniciará.", "W foi atualizado e voltará a iniciar.", "Το W ενημερώθηκε και επανεκκινείται."
            } }
        };
    }
}
