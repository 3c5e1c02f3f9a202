/*
 * Supplies the texts of the update dialog in eight languages, keyed by ordinal and case-sensitive
 * names. The language comes from W500Localization.CurrentIndex and is clamped to 0 to 7, so an
 * out-of-range index uses German or Greek instead of failing. A key that is missing from the table
 * throws KeyNotFoundException, and every array must keep all eight entries in the same language
 * order as the startup tables.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    internal static class W2300UpdateText
    {
        /// <summary>
        /// The language index is read anew on each call, so texts fetched after a language switch
        /// come out in the new language, while strings fetched earlier stay as they were.
        /// </summary>
        internal static string T(string key)
        {
            return Values[key][Math.Max(0, Math.Min(7, W500Localization.CurrentIndex))];
        }

        /// <summary>
        /// StringComparer.Ordinal makes the keys match exactly, so "title" will not find "Title".
        /// In every language the Instructions entries put their steps on separate lines using \r\n,
        /// and they leave the w.zip and .cmd file names untranslated. ManualOnly tells the user
        /// that a download starts only after their click and that nothing is checked or installed
        /// automatically. DownloadFailed asks the user to open the displayed address by hand.
        /// </summary>
        private static readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Title", new[]{"W aktualisieren", "Обновить W", "Update W", "W bijwerken", "Mettre W à jour", "Actualizar W", "Atualizar W", "Ενημέρωση W"} },
            { "Installed", new[]{"Installierte Version:", "Установленная версия:", "Installed version:", "Geïnstalleerde versie:", "Version installée :", "Versión instalada:", "Versão instalada:", "Εγκατεστημένη έκδοση:"} },
            { "Download", new[]{"w.zip herunterladen", "Скачать w.zip", "Download w.zip", "w.zip downloaden", "Télécharger w.zip", "Descargar w.zip", "Descarregar w.zip", "Λήψη w.zip"} },
            { "Local", new[]{"Lokalen Ordner prüfen", "Проверить локальную папку", "Check local folder", "Lokale map controleren", "Vérifier le dossier local", "Revisar carpeta local", "Verificar pasta local", "Έλεγχος τοπικού φακέλου"} },
            { "Close", new[]{"Schließen", "Закрыть", "Close", "Sluiten", "Fermer", "Cerrar", "Fechar", "Κλείσιμο"} },
            { "Instructions", new[]{
                "1. w.zip im Browser herunterladen und vollständig entpacken.\r\n2. Vor der Installation die Daten in W sichern und W schließen.\r\n3. Die vorhandene Rolle starten: W1-Hauptrechner.cmd oder W2-Zusatzrechner.cmd.\r\nDas Paket aktualisiert auch eine vorhandene Vollversion. Daten, Lizenz und Rolle bleiben erhalten.",
                "1. Скачайте w.zip в браузере и полностью распакуйте.\r\n2. Перед установкой создайте резервную копию данных в W и закройте W.\r\n3. Запустите файл для существующей роли: W1-Hauptrechner.cmd или W2-Zusatzrechner.cmd.\r\nПакет обновляет и полную версию. Данные, лицензия и роль сохраняются.",
                "1. Download w.zip in your browser and extract it completely.\r\n2. Back up your data in W and close W before installation.\r\n3. Start the existing role: W1-Hauptrechner.cmd or W2-Zusatzrechner.cmd.\r\nThe package also updates an existing full version. Data, license and role are preserved.",
                "1. Download w.zip in de browser en pak het volledig uit.\r\n2. Maak vóór de installatie een back-up in W en sluit W.\r\n3. Start de bestaande rol: W1-Hauptrechner.cmd of W2-Zusatzrechner.cmd.\r\nHet pakket werkt ook een volledige versie bij. Gegevens, licentie en rol blijven behouden.",
                "1. Téléchargez w.zip dans le navigateur et décompressez-le entièrement.\r\n2. Sauvegardez les données dans W et fermez W avant l’installation.\r\n3. Lancez le rôle existant : W1-Hauptrechner.cmd ou W2-Zusatzrechner.cmd.\r\nLe paquet met aussi à jour une version complète. Données, licence et rôle sont conservés.",
                "1. Descargue w.zip en el navegador y extráigalo por completo.\r\n2. Antes de instalar, haga una copia de seguridad en W y cierre W.\r\n3. Inicie el rol existente: W1-Hauptrechner.cmd o W2-Zusatzrechner.cmd.\r\nEl paquete también actualiza una versión completa. Se conservan datos, licencia y rol.",
                "1. Descarregue w.zip no navegador e extraia-o por completo.\r\n2. Antes de instalar, faça uma cópia de segurança no W e feche o W.\r\n3. Inicie a função existente: W1-Hauptrechner.cmd ou W2-Zusatzrechner.cmd.\r\nO pacote também atualiza uma versão completa. Os dados, a licença e a função são mantidos.",
                "1. Κατεβάστε το w.zip στο πρόγραμμα περιήγησης και αποσυμπιέστε το πλήρως.\r\n2. Πριν την εγκατάσταση, δημιουργήστε αντίγραφο ασφαλείας στο W και κλείστε το W.\r\n3. Εκκινήστε τον υπάρχοντα ρόλο: W1-Hauptrechner.cmd ή W2-Zusatzrechner.cmd.\r\nΤο πακέτο ενημερώνει και την πλήρη έκδοση. Δεδομένα, άδεια και ρόλος διατηρούνται."
            }},
            { "ManualOnly", new[]{"Der Download startet nach Ihrem Klick im Browser. W prüft das Internet nicht automatisch und installiert kein Update selbstständig.", "Загрузка начинается в браузере после нажатия. W не проверяет интернет автоматически и не устанавливает обновления самостоятельно.", "The download opens in your browser after your click. W does not check the internet automatically or install updates by itself.", "De download opent na uw klik in de browser. W controleert niet automatisch online en installeert geen updates zelfstandig.", "Le téléchargement s’ouvre dans le navigateur après votre clic. W ne vérifie pas Internet automatiquement et n’installe aucune mise à jour seul.", "La descarga se abre en el navegador al pulsar. W no busca en internet automáticamente ni instala actualizaciones por sí solo.", "A transferência abre no navegador após o clique. O W não verifica a internet automaticamente nem instala atualizações por si só.", "Η λήψη ανοίγει στο πρόγραμμα περιήγησης μετά το πάτημα. Το W δεν ελέγχει αυτόματα το διαδίκτυο ούτε εγκαθιστά ενημερώσεις μόνο του."} },
            { "DownloadFailed", new[]{"Der Browser konnte nicht geöffnet werden. Bitte die angezeigte Adresse im Browser aufrufen.", "Не удалось открыть браузер. Откройте показанный адрес вручную.", "The browser could not be opened. Please open the displayed address in your browser.", "De browser kon niet worden geopend. Open het getoonde adres in uw browser.", "Le navigateur n’a pas pu être ouvert. Ouvrez l’adresse affichée dans votre navigateur.", "No se pudo abrir el navegador. Abra la dirección mostrada en su navegador.", "Não foi possível abrir o navegador. Abra o endereço indicado no navegador.", "Δεν ήταν δυνατό το άνοιγμα του προγράμματος περιήγησης. Ανοίξτε τη διεύθυνση που εμφανίζεται."} }
        };
    }
}
