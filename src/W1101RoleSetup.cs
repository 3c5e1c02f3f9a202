/*
 * Turns a demo installation into a secondary workstation by writing a fixed role marker file under
 * the product root, after checking that a verified full backup exists. The W1101RoleSetupWords
 * class supplies every user-facing message in eight languages. StoreClientRole runs its checks in
 * a set order: pending state, installation state, stray markers, backup verification and hash,
 * reparse points. Only then does it write the marker through a temporary file and read it back. A
 * static flag guarded by one lock records that the marker was written, and it refuses any further
 * role change until the process ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Each property passes its eight translations to L in the fixed language order and returns the
    /// one for the current language.
    /// </summary>
    internal static class W1101RoleSetupWords
    {
        /// <summary>
        /// Picks a translation by the position of W500Localization.CurrentLanguage in the language
        /// list. For example, "nl" gives index 3, which is the fourth argument. An unknown or null
        /// language gives -1 and falls back to index 0, the German text. Callers must pass all
        /// eight texts in order, or a higher index goes past the end of the array.
        /// </summary>
        private static string L(params string[] text)
        {
            int i = Array.IndexOf(new string[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" }, W500Localization.CurrentLanguage);
            return text[i < 0 ? 0 : i];
        }

        internal static string Title { get { return L("Mit vorhandener W1 verbinden", "Подключиться к существующему W1", "Connect to an existing W1", "Verbinden met bestaande W1", "Se connecter à un W1 existant", "Conectar con un W1 existente", "Ligar a um W1 existente", "Σύνδεση σε υπάρχον W1"); } }
        internal static string ConfirmTitle { get { return L("W2 einrichten", "Настроить W2", "Set up W2", "W2 instellen", "Configurer W2", "Configurar W2", "Configurar W2", "Ρύθμιση W2"); } }
        /// <summary>
        /// Explains the backup-then-confirm sequence that StoreClientRole enforces: the backup is
        /// verified first, and the marker is written only on a separate call.
        /// </summary>
        internal static string Hint { get { return L("Dieser Rechner wird zum zusätzlichen Arbeitsplatz W2. W2 benötigt bei jedem Start eine erreichbare W1 und einmalig deren Arbeitsplatz-Code. Während der 45-Tage-Demo gibt W1 zwei W2-Clients frei. Nach dem Kauf gelten Vollversion und Clientzahl aus der LZM-WLIZ auf W1.\r\n\r\nZuerst sichern wir Ihre vorhandenen Daten. Offene Eingaben werden als Entwurf gespeichert. Nichts wird gelöscht. Erst eine separate Bestätigung richtet W2 für den nächsten Start ein. Fortfahren?", "Этот компьютер станет дополнительным рабочим местом W2. При каждом запуске W2 требуется доступный W1; его код рабочего места вводится один раз. В течение 45-дневного пробного периода W1 разрешает два клиента W2. После покупки полная версия и число клиентов определяются LZM-WLIZ на W1.\r\n\r\nСначала сохраним резервную копию данных. Открытые записи будут сохранены как черновик. Ничего не удаляется. Только отдельное подтверждение настроит W2 для следующего запуска. Продолжить?", "This computer will become an additional W2 workstation. W2 requires a reachable W1 on every start and its workstation code once. During the 45-day trial, W1 allows two W2 clients. After purchase, full access and the client count follow the LZM WLIZ on W1.\r\n\r\nFirst we back up your existing data. Open entries are saved as drafts. Nothing is deleted. A separate confirmation sets up W2 for the next start. Continue?", "Deze computer wordt een extra W2-werkplek. W2 vereist bij elke start een bereikbare W1 en eenmalig diens werkplekcode. Tijdens de proefperiode van 45 dagen staat W1 twee W2-clients toe. Na aankoop gelden de volledige toegang en het aantal clients uit de LZM-WLIZ op W1.\r\n\r\nEerst maken we een back-up. Open invoer wordt als concept opgeslagen. Er wordt niets verwijderd. Een afzonderlijke bevestiging stelt W2 in voor de volgende start. Doorgaan?", "Cet ordinateur deviendra un poste W2 supplémentaire. À chaque démarrage, W2 nécessite un W1 accessible et, une seule fois, son code de poste. Pendant les 45 jours d’essai, W1 autorise deux clients W2. Après l’achat, l’accès complet et le nombre de clients sont définis par la WLIZ du LZM sur W1.\r\n\r\nNous sauvegardons d’abord vos données. Les saisies ouvertes sont enregistrées comme brouillons. Rien n’est supprimé. Une confirmation séparée configure W2 pour le prochain démarrage. Continuer ?", "Este equipo será un puesto W2 adicional. W2 requiere un W1 accesible en cada inicio y su código de puesto una sola vez. Durante los 45 días de prueba, W1 permite dos clientes W2. Tras la compra, el acceso completo y el número de clientes se definen mediante la WLIZ del LZM en W1.\r\n\r\nPrimero guardamos una copia de sus datos. Las entradas abiertas se guardan como borradores. No se borra nada. Una confirmación independiente configura W2 para el siguiente inicio. ¿Continuar?", "Este computador será um posto W2 adicional. W2 requer um W1 acessível em cada arranque e o respetivo código de posto uma vez. Durante os 45 dias de demonstração, W1 permite dois clientes W2. Após a compra, o acesso completo e o número de clientes são definidos pela WLIZ do LZM no W1.\r\n\r\nPrimeiro guardamos uma cópia dos dados. As entradas abertas são guardadas como rascunhos. Nada é eliminado. Uma confirmação separada configura W2 para o próximo arranque. Continuar?", "Αυτός ο υπολογιστής θα γίνει πρόσθετος σταθμός W2. Το W2 απαιτεί προσβάσιμο W1 σε κάθε εκκίνηση και τον κωδικό σταθμού του μία φορά. Κατά τη δοκιμή 45 ημερών, το W1 επιτρέπει δύο πελάτες W2. Μετά την αγορά, η πλήρης πρόσβαση και ο αριθμός πελατών καθορίζονται από τη WLIZ του LZM στο W1.\r\n\r\nΠρώτα αποθηκεύουμε αντίγραφο των δεδομένων σας. Οι ανοικτές καταχωρίσεις αποθηκεύονται ως πρόχειρα. Δεν διαγράφεται τίποτε. Ξεχωριστή επιβεβαίωση ρυθμίζει το W2 για την επόμενη εκκίνηση. Συνέχεια;"); } }
        internal static string Confirm { get { return L("Die vollständige Sicherung wurde gespeichert und geprüft.\r\n\r\nDiesen Rechner jetzt für den nächsten Start als W2 einrichten? Danach arbeitet er mit den Daten und der Freigabe der vorhandenen W1. Seine bisherigen lokalen Daten bleiben erhalten und sind in der Sicherung verfügbar. W2 kann nicht allein starten.", "Полная резервная копия сохранена и проверена.\r\n\r\nНастроить этот компьютер как W2 для следующего запуска? Он будет использовать данные и разрешение существующего W1. Прежние локальные данные сохраняются и доступны в резервной копии. W2 не запускается отдельно.", "The full backup has been saved and verified.\r\n\r\nSet up this computer as W2 for its next start? It will then use the data and authorization of the existing W1. Its previous local data is retained and available in the backup. W2 cannot start on its own.", "De volledige back-up is opgeslagen en gecontroleerd.\r\n\r\nDeze computer instellen als W2 voor de volgende start? Hij gebruikt dan de gegevens en toestemming van de bestaande W1. De eerdere lokale gegevens blijven behouden en staan in de back-up. W2 kan niet zelfstandig starten.", "La sauvegarde complète a été enregistrée et vérifiée.\r\n\r\nConfigurer cet ordinateur en W2 pour son prochain démarrage ? Il utilisera les données et l’autorisation du W1 existant. Ses anciennes données locales sont conservées et disponibles dans la sauvegarde. W2 ne peut pas démarrer seul.", "La copia completa se ha guardado y verificado.\r\n\r\n¿Configurar este equipo como W2 para su próximo inicio? Utilizará los datos y la autorización del W1 existente. Sus datos locales anteriores se conservan y están disponibles en la copia. W2 no puede iniciarse solo.", "A cópia completa foi guardada e verificada.\r\n\r\nConfigurar este computador como W2 para o próximo arranque? Usará os dados e a autorização do W1 existente. Os dados locais anteriores são mantidos e estão disponíveis na cópia. W2 não pode iniciar sozinho.", "Το πλήρες αντίγραφο αποθηκεύτηκε και επαληθεύτηκε.\r\n\r\nΝα ρυθμιστεί αυτός ο υπολογιστής ως W2 για την επόμενη εκκίνηση; Θα χρησιμοποιεί τα δεδομένα και την εξουσιοδότηση του υπάρχοντος W1. Τα προηγούμενα τοπικά δεδομένα διατηρούνται και είναι διαθέσιμα στο αντίγραφο. Το W2 δεν ξεκινά αυτόνομα."); } }
        /// <summary>
        /// Also serves as the exception text when StoreClientRole is called again while a change is
        /// pending, and when the final read-back of the marker fails.
        /// </summary>
        internal static string PendingMessage { get { return L("W2 ist für den nächsten Start eingerichtet. Bitte W jetzt normal schließen und neu starten. Halten Sie den Arbeitsplatz-Code der gestarteten W1 bereit. Bis zum Neustart werden keine weiteren Freischaltungen übernommen.", "W2 настроен для следующего запуска. Закройте W обычным способом и запустите снова. Подготовьте код рабочего места запущенного W1. До перезапуска новые активации не принимаются.", "W2 is set up for the next start. Close W normally and start it again. Have the workstation code from the running W1 ready. Further activations are blocked until restart.", "W2 is ingesteld voor de volgende start. Sluit W normaal af en start opnieuw. Houd de werkplekcode van de actieve W1 bij de hand. Verdere activeringen zijn tot de herstart geblokkeerd.", "W2 est configuré pour le prochain démarrage. Fermez W normalement puis redémarrez-le. Préparez le code de poste du W1 démarré. Les autres activations sont bloquées jusqu’au redémarrage.", "W2 está configurado para el próximo inicio. Cierre W normalmente y vuelva a iniciarlo. Tenga preparado el código de puesto del W1 en ejecución. Las nuevas activaciones quedan bloqueadas hasta reiniciar.", "W2 está configurado para o próximo arranque. Feche W normalmente e volte a iniciá-lo. Tenha disponível o código de posto do W1 em execução. Outras ativações ficam bloqueadas até reiniciar.", "Το W2 ρυθμίστηκε για την επόμενη εκκίνηση. Κλείστε κανονικά το W και εκκινήστε το ξανά. Έχετε έτοιμο τον κωδικό σταθμού του ενεργού W1. Άλλες ενεργοποιήσεις αποκλείονται μέχρι την επανεκκίνηση."); } }
        internal static string Blocked { get { return L("Nur eine noch nicht vollaktivierte W1-Demo kann hier als W2 eingerichtet werden. Eine bestehende Vollversion oder deaktivierte Installation wird nicht umgestellt.", "Здесь можно настроить как W2 только демоверсию W1 без полной активации. Полная версия или деактивированная установка не изменяется.", "Only a W1 demo without full activation can be set up as W2 here. An existing full version or deactivated installation is not changed.", "Alleen een W1-demo zonder volledige activering kan hier als W2 worden ingesteld. Een bestaande volledige versie of gedeactiveerde installatie wordt niet gewijzigd.", "Seule une démo W1 sans activation complète peut être configurée en W2 ici. Une version complète ou une installation désactivée n’est pas modifiée.", "Aquí solo se puede configurar como W2 una demo W1 sin activación completa. Una versión completa o instalación desactivada no se modifica.", "Só uma demonstração W1 sem ativação completa pode ser configurada como W2 aqui. Uma versão completa ou instalação desativada não é alterada.", "Μόνο δοκιμαστικό W1 χωρίς πλήρη ενεργοποίηση μπορεί να ρυθμιστεί ως W2 εδώ. Πλήρης έκδοση ή απενεργοποιημένη εγκατάσταση δεν αλλάζει."); } }
        /// <summary>
        /// Thrown for an empty backup path or hash, a backup path that equals the marker file, a
        /// failed verified load, or a SHA-256 mismatch.
        /// </summary>
        internal static string BackupFailed { get { return L("Die Vollsicherung fehlt, wurde verändert oder konnte nicht geprüft werden. W2 wurde nicht eingerichtet.", "Резервная копия отсутствует, изменена или не прошла проверку. W2 не настроен.", "The full backup is missing, changed or could not be verified. W2 was not set up.", "De volledige back-up ontbreekt, is gewijzigd of kon niet worden gecontroleerd. W2 is niet ingesteld.", "La sauvegarde complète est absente, modifiée ou invérifiable. W2 n’a pas été configuré.", "La copia completa falta, se ha modificado o no se ha podido verificar. W2 no se ha configurado.", "A cópia completa falta, foi alterada ou não pôde ser verificada. W2 não foi configurado.", "Το πλήρες αντίγραφο λείπει, άλλαξε ή δεν επαληθεύτηκε. Το W2 δεν ρυθμίστηκε."); } }
        /// <summary>
        /// Thrown for a marker found in the application folder, for a reparse point on the role
        /// folder or marker file, and for a temporary file whose read-back differs.
        /// </summary>
        internal static string ExistingAssignment { get { return L("Eine vorhandene Rollenmarkierung im Programmordner muss zuerst geklärt werden. Sie wurde nicht überschrieben.", "Сначала необходимо проверить существующую отметку роли в папке программы. Она не перезаписана.", "An existing role marker in the program folder needs review first. It was not overwritten.", "Een bestaande rolmarkering in de programmamap moet eerst worden gecontroleerd. Deze is niet overschreven.", "Une attribution de rôle existante dans le dossier du programme doit être vérifiée. Elle n’a pas été remplacée.", "Primero debe revisarse la asignación de rol existente en la carpeta del programa. No se ha sobrescrito.", "É necessário verificar primeiro a atribuição de função na pasta do programa. Não foi substituída.", "Πρέπει πρώτα να ελεγχθεί υπάρχουσα σήμανση ρόλου στον φάκελο προγράμματος. Δεν αντικαταστάθηκε."); } }
    }

    /// <summary>
    /// Holds the one-way switch to the client role; the process keeps a record that it happened
    /// until it restarts.
    /// </summary>
    internal static class W1101RoleSetup
    {
        /// <summary>
        /// Serializes StoreClientRole and every read of roleChangePending, so two concurrent calls
        /// cannot both pass the pending check.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set once the marker file has been moved into place and never reset here, so all later
        /// StoreClientRole calls in this process throw.
        /// </summary>
        private static bool roleChangePending;
        /// <summary>
        /// The exact marker content, with plain \n line endings. Both read-back checks compare the
        /// file byte for byte against the encoding of this string.
        /// </summary>
        private const string ClientMarker = "FORMAT=FENRIDOR-W-ROLLE-1\nROLLE=W2\n";

        /// <summary>
        /// Read under Gate so callers see the flag as StoreClientRole last left it.
        /// </summary>
        internal static bool RoleChangePending { get { lock (Gate) { return roleChangePending; } } }

        /// <summary>
        /// Writes the client role marker to productRoot\ROLLE\W-ROLLE.ini only if every check
        /// passes; otherwise it throws before writing anything. expectedBackupHash is a hex SHA-256
        /// string of the backup file, compared without case. The lock is held for the whole
        /// operation, including file I/O.
        /// </summary>
        internal static void StoreClientRole(string productRoot, string backupPath, string expectedBackupHash)
        {
            lock (Gate)
            {
                // The pending check comes first, so a second call gets the restart message rather
                // than any other error.
                if (roleChangePending) throw new InvalidOperationException(W1101RoleSetupWords.PendingMessage);
                // Proceeds only when the installation is W1 and is neither a full version nor
                // deactivated; any one of those conditions blocks the change.
                if (!W1703InstalledRole.IsW1 || W6320Activation.IsFullVersion || W1101LicenseMove.IsDeactivated)
                    throw new InvalidOperationException(W1101RoleSetupWords.Blocked);

                // The full path is resolved before combining, so later comparisons against other
                // full paths can use plain string equality.
                string roleDir = Path.Combine(Path.GetFullPath(productRoot), "ROLLE");
                string roleFile = Path.Combine(roleDir, "W-ROLLE.ini");
                // Marker files in the application folder itself, or in its ROLLE subfolder, must
                // not be overridden silently.
                string application = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string old in new string[] { Path.Combine(application, "W-ROLLE.ini"), Path.Combine(application, "ROLLE", "W-ROLLE.ini") })
                {
                    // A marker at one of these spots is tolerated only when it is the same file as
                    // roleFile (case-insensitive), which happens when productRoot resolves to the
                    // application folder.
                    if (File.Exists(old) && !string.Equals(Path.GetFullPath(old), roleFile, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(W1101RoleSetupWords.ExistingAssignment);
                }

                AppData backup;
                string state;
                // Rejects a missing path or hash, and a backup path that points at the marker file
                // itself. Only then does it load and verify the backup; the loaded data and state
                // are not used further.
                if (string.IsNullOrWhiteSpace(backupPath) || string.IsNullOrWhiteSpace(expectedBackupHash)
                    || string.Equals(Path.GetFullPath(backupPath), roleFile, StringComparison.OrdinalIgnoreCase)
                    || !W6100DataSafety.TryLoadVerifiedFullBackup(backupPath, out backup, out state))
                    throw new InvalidDataException(W1101RoleSetupWords.BackupFailed);
                // Hashes the backup file separately and compares the hash with the caller's value.
                // BitConverter yields "AB-CD-…", which becomes "ABCD…" once the dashes are
                // removed, and it matches a lowercase expected value as well.
                using (var stream = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create())
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), expectedBackupHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(W1101RoleSetupWords.BackupFailed);
                // Creates the folder if needed; an existing folder is left as is, and the reparse
                // check follows.
                Directory.CreateDirectory(roleDir);
                // Refuses when the role folder, or an existing marker file, is a reparse point.
                // The && binds tighter than ||, so the file's attributes are read only when the
                // file exists.
                if ((File.GetAttributes(roleDir) & FileAttributes.ReparsePoint) != 0 || File.Exists(roleFile) && (File.GetAttributes(roleFile) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(W1101RoleSetupWords.ExistingAssignment);

                // The encoding has no BOM and throws on invalid characters, so the bytes are
                // exactly the ASCII marker.
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(ClientMarker);
                // The temporary file sits in the same folder as the marker with a random suffix,
                // so the later Move or Replace stays within one volume.
                string temp = roleFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // The finally block removes the temporary file whenever it is still present. After
                // a successful Move or Replace it no longer exists. Delete errors are swallowed so
                // the original exception, if any, propagates.
                try
                {
                    // CreateNew fails if the name already exists, and Flush(true) pushes the bytes
                    // to disk before the read-back.
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                    // Verifies the temporary copy before it replaces anything.
                    if (!File.ReadAllBytes(temp).SequenceEqual(bytes)) throw new IOException(W1101RoleSetupWords.ExistingAssignment);
                    // An existing marker is swapped with File.Replace, keeping no backup copy and
                    // ignoring metadata errors; otherwise the temporary file is renamed into
                    // place.
                    if (File.Exists(roleFile)) File.Replace(temp, roleFile, null, true);
                    else File.Move(temp, roleFile);
                    // Set as soon as the marker is in place. Even if the read-back below throws,
                    // later calls are refused with the pending message.
                    roleChangePending = true;
                    // Confirms that the final file holds exactly the marker bytes after the move.
                    if (!File.ReadAllBytes(roleFile).SequenceEqual(bytes)) throw new IOException(W1101RoleSetupWords.PendingMessage);
                }
                finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
            }
        }
    }
}
