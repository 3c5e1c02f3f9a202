/*
 * Supplies the licence dialog's texts in the current interface language. Each property hands its
 * eight translations to L, which picks one by where W500Localization.CurrentLanguage sits in a
 * fixed list of language codes. The properties hold no state, so they can be read in any order.
 */
using System;

namespace SchiesssportManagerW
{
    internal static class W1101LicenseWords
    {
        /// <summary>
        /// Every caller passes all eight texts in the order German, Russian, English, Dutch, French,
        /// Spanish, Portuguese, Greek. An unknown language falls back to German.
        /// </summary>
        internal static string L(params string[] text)
        {
            // The order of this code array must match the order of L's arguments. A code that is
            // not in the array, such as one in another case, gives -1.
            int i = Array.IndexOf(new string[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" }, W500Localization.CurrentLanguage);
            // For "nl", i is 3 and the Dutch text is returned. For -1, index 0 gives the German
            // text.
            return text[i < 0 ? 0 : i];
        }

        /// <summary>
        /// Every property calls L again on each read, so a language switch shows up the next time
        /// the text is read.
        /// </summary>
        internal static string Title { get { return L("Lizenz und Installation", "Лицензия и установка", "License and installation", "Licentie en installatie", "Licence et installation", "Licencia e instalación", "Licença e instalação", "Άδεια και εγκατάσταση"); } }
        internal static string Full { get { return L("Vollversion aktiv", "Полная версия активна", "Full version active", "Volledige versie actief", "Version complète active", "Versión completa activa", "Versão completa ativa", "Πλήρης έκδοση ενεργή"); } }
        internal static string Import { get { return L("WLIZ übernehmen", "Импортировать WLIZ", "Import WLIZ", "WLIZ importeren", "Importer WLIZ", "Importar WLIZ", "Importar WLIZ", "Εισαγωγή WLIZ"); } }
        internal static string Copy { get { return L("Anfrage kopieren", "Копировать запрос", "Copy request", "Aanvraag kopiëren", "Copier la demande", "Copiar solicitud", "Copiar pedido", "Αντιγραφή αιτήματος"); } }
        internal static string Inactive { get { return L("LIZENZUMZUG – Diese Installation ist deaktiviert. Nur-Lesen; vorhandene Daten bleiben erhalten.", "ПЕРЕНОС ЛИЦЕНЗИИ – Эта установка деактивирована. Только чтение; данные сохраняются.", "LICENSE TRANSFER – This installation is deactivated. Read-only; existing data is retained.", "LICENTIEVERHUIZING – Deze installatie is gedeactiveerd. Alleen-lezen; bestaande gegevens blijven behouden.", "TRANSFERT DE LICENCE – Cette installation est désactivée. Lecture seule ; les données existantes sont conservées.", "TRASLADO DE LICENCIA – Esta instalación está desactivada. Solo lectura; los datos existentes se conservan.", "TRANSFERÊNCIA DE LICENÇA – Esta instalação está desativada. Só leitura; os dados existentes são mantidos.", "ΜΕΤΑΦΟΡΑ ΑΔΕΙΑΣ – Αυτή η εγκατάσταση απενεργοποιήθηκε. Μόνο ανάγνωση· τα υπάρχοντα δεδομένα διατηρούνται."); } }
    }
}
