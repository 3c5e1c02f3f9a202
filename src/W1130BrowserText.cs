/*
 * Translates fixed German status and error texts of the browser access feature into one of eight
 * languages, with a variant for the BW product. ForLanguage first maps BW wording back to the W
 * form and looks the German text up in a table of translations. If there is no exact entry, it
 * tries keys that end in a space as prefixes, translating the prefix and recursing on the
 * remainder. Texts the table does not know are handed to W500Localization. ProductText turns W
 * wording back into BW wording on the chosen translation, so the table only has to store the W
 * form.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Holds no state besides the two lookup tables. They are filled once when the type is
    /// initialised and are only read afterwards, by ForLanguage.
    /// </summary>
    internal static class W1130BrowserText
    {
        /// <summary>
        /// Language codes in column order: a code's position here is the index into every
        /// translation array, so de is 0, en is 2 and el is 7. Adding a language means appending
        /// its code here and a string at the same position in every array of Texts. Otherwise
        /// translated[index] throws IndexOutOfRangeException for the new code. Codes are stored in
        /// lower case because the lookup lowercases its input.
        /// </summary>
        private static readonly string[] Codes = new string[]
        {
            "de", "ru", "en", "nl", "fr", "es", "pt", "el"
        };

        /// <summary>
        /// Maps each German source text to its eight translations, ordered like Codes. The first
        /// element repeats the key, so German output is the key itself. Lookup is Ordinal, so case,
        /// spacing and punctuation must match exactly, including the trailing space and colon on
        /// prefix keys. Four keys end in a space. They are message beginnings followed by appended
        /// detail, for example a port number, and ForLanguage matches them as prefixes.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Browserzugang ist noch nicht gestartet.", new string[] {
                "Browserzugang ist noch nicht gestartet.",
                "Доступ через браузер ещё не запущен.",
                "Browser access has not started yet.",
                "Browsertoegang is nog niet gestart.",
                "L’accès par navigateur n’est pas encore démarré.",
                "El acceso por navegador aún no se ha iniciado.",
                "O acesso pelo navegador ainda não foi iniciado.",
                "Η πρόσβαση μέσω προγράμματος περιήγησης δεν έχει ξεκινήσει ακόμη."
            } },
            { "Zuerst W1 als Server starten.", new string[] {
                "Zuerst W1 als Server starten.",
                "Сначала запустите W1 как сервер.",
                "Start W1 as the server first.",
                "Start eerst W1 als server.",
                "Démarrez d’abord W1 comme serveur.",
                "Primero inicie W1 como servidor.",
                "Inicie primeiro o W1 como servidor.",
                "Ξεκινήστε πρώτα το W1 ως διακομιστή."
            } },
            { "Browserzugang nicht verfügbar: ", new string[] {
                "Browserzugang nicht verfügbar: ",
                "Доступ через браузер недоступен: ",
                "Browser access is unavailable: ",
                "Browsertoegang is niet beschikbaar: ",
                "L’accès par navigateur est indisponible : ",
                "El acceso por navegador no está disponible: ",
                "O acesso pelo navegador não está disponível: ",
                "Η πρόσβαση μέσω προγράμματος περιήγησης δεν είναι διαθέσιμη: "
            } },
            { "Browser-Zertifikat ist noch nicht verfügbar.", new string[] {
                "Browser-Zertifikat ist noch nicht verfügbar.",
                "Сертификат браузера ещё недоступен.",
                "The browser certificate is not available yet.",
                "Het browsercertificaat is nog niet beschikbaar.",
                "Le certificat du navigateur n’est pas encore disponible.",
                "El certificado del navegador aún no está disponible.",
                "O certificado do navegador ainda não está disponível.",
                "Το πιστοποιητικό του προγράμματος περιήγησης δεν είναι ακόμη διαθέσιμο."
            } },
            { "Zielpfad fehlt.", new string[] {
                "Zielpfad fehlt.",
                "Не указан путь назначения.",
                "The destination path is missing.",
                "Het doelpad ontbreekt.",
                "Le chemin de destination manque.",
                "Falta la ruta de destino.",
                "Falta o caminho de destino.",
                "Λείπει η διαδρομή προορισμού."
            } },
            { "Öffentliches Browser-Zertifikat gespeichert.", new string[] {
                "Öffentliches Browser-Zertifikat gespeichert.",
                "Открытый сертификат браузера сохранён.",
                "Public browser certificate saved.",
                "Openbaar browsercertificaat opgeslagen.",
                "Certificat public du navigateur enregistré.",
                "Certificado público del navegador guardado.",
                "Certificado público do navegador guardado.",
                "Το δημόσιο πιστοποιητικό του προγράμματος περιήγησης αποθηκεύτηκε."
            } },
            { "Zertifikat konnte nicht gespeichert werden: ", new string[] {
                "Zertifikat konnte nicht gespeichert werden: ",
                "Не удалось сохранить сертификат: ",
                "The certificate could not be saved: ",
                "Het certificaat kon niet worden opgeslagen: ",
                "Le certificat n’a pas pu être enregistré : ",
                "No se pudo guardar el certificado: ",
                "Não foi possível guardar o certificado: ",
                "Δεν ήταν δυνατή η αποθήκευση του πιστοποιητικού: "
            } },
            { "HTTPS-Browserzugang aktiv · Port ", new string[] {
                "HTTPS-Browserzugang aktiv · Port ",
                "HTTPS-доступ через браузер активен · Порт ",
                "HTTPS browser access active · Port ",
                "HTTPS-browsertoegang actief · Poort ",
                "Accès HTTPS par navigateur actif · Port ",
                "Acceso HTTPS por navegador activo · Puerto ",
                "Acesso HTTPS pelo navegador ativo · Porta ",
                "Ενεργή πρόσβαση HTTPS μέσω προγράμματος περιήγησης · Θύρα "
            } },
            { "Browserzugang beendet.", new string[] {
                "Browserzugang beendet.",
                "Доступ через браузер завершён.",
                "Browser access stopped.",
                "Browsertoegang gestopt.",
                "Accès par navigateur arrêté.",
                "Acceso por navegador detenido.",
                "Acesso pelo navegador terminado.",
                "Η πρόσβαση μέσω προγράμματος περιήγησης τερματίστηκε."
            } },
            { "W-Datenordner fehlt.", new string[] {
                "W-Datenordner fehlt.",
                "Папка данных отсутствует.",
                "The data folder is missing.",
                "De gegevensmap ontbreekt.",
                "Le dossier de données manque.",
                "Falta la carpeta de datos.",
                "Falta a pasta de dados.",
                "Λείπει ο φάκελος δεδομένων."
            } },
            { "Browser-Zertifikatsdatei ist ungültig.", new string[] {
                "Browser-Zertifikatsdatei ist ungültig.",
                "Файл сертификата браузера недействителен.",
                "The browser certificate file is invalid.",
                "Het browsercertificaatbestand is ongeldig.",
                "Le fichier du certificat du navigateur est invalide.",
                "El archivo del certificado del navegador no es válido.",
                "O ficheiro do certificado do navegador é inválido.",
                "Το αρχείο πιστοποιητικού του προγράμματος περιήγησης δεν είναι έγκυρο."
            } },
            { "Browser-Zertifikat ist abgelaufen oder unvollständig.", new string[] {
                "Browser-Zertifikat ist abgelaufen oder unvollständig.",
                "Сертификат браузера истёк или неполон.",
                "The browser certificate has expired or is incomplete.",
                "Het browsercertificaat is verlopen of onvolledig.",
                "Le certificat du navigateur a expiré ou est incomplet.",
                "El certificado del navegador ha caducado o está incompleto.",
                "O certificado do navegador expirou ou está incompleto.",
                "Το πιστοποιητικό του προγράμματος περιήγησης έχει λήξει ή είναι ελλιπές."
            } },
            { "Browser-Zertifikat besitzt keine Serveradressen.", new string[] {
                "Browser-Zertifikat besitzt keine Serveradressen.",
                "В сертификате браузера нет адресов сервера.",
                "The browser certificate contains no server addresses.",
                "Het browsercertificaat bevat geen serveradressen.",
                "Le certificat du navigateur ne contient aucune adresse de serveur.",
                "El certificado del navegador no contiene direcciones del servidor.",
                "O certificado do navegador não contém endereços do servidor.",
                "Το πιστοποιητικό του προγράμματος περιήγησης δεν περιέχει διευθύνσεις διακομιστή."
            } },
            { "Browser-Zertifikat passt nicht zum Rechnernamen.", new string[] {
                "Browser-Zertifikat passt nicht zum Rechnernamen.",
                "Сертификат браузера не соответствует имени компьютера.",
                "The browser certificate does not match the computer name.",
                "Het browsercertificaat komt niet overeen met de computernaam.",
                "Le certificat du navigateur ne correspond pas au nom de l’ordinateur.",
                "El certificado del navegador no coincide con el nombre del equipo.",
                "O certificado do navegador não corresponde ao nome do computador.",
                "Το πιστοποιητικό του προγράμματος περιήγησης δεν αντιστοιχεί στο όνομα του υπολογιστή."
            } },
            { "Ungültiges Zertifikat.", new string[] {
                "Ungültiges Zertifikat.",
                "Недействительный сертификат.",
                "Invalid certificate.",
                "Ongeldig certificaat.",
                "Certificat invalide.",
                "Certificado no válido.",
                "Certificado inválido.",
                "Μη έγκυρο πιστοποιητικό."
            } },
            { "W1 ist nicht mehr aktiv.", new string[] {
                "W1 ist nicht mehr aktiv.",
                "W1 больше не активен.",
                "W1 is no longer active.",
                "W1 is niet meer actief.",
                "W1 n’est plus actif.",
                "W1 ya no está activo.",
                "O W1 já não está ativo.",
                "Το W1 δεν είναι πλέον ενεργό."
            } },
            { "Anfrage konnte nicht verarbeitet werden: ", new string[] {
                "Anfrage konnte nicht verarbeitet werden: ",
                "Не удалось обработать запрос: ",
                "The request could not be processed: ",
                "De aanvraag kon niet worden verwerkt: ",
                "La requête n’a pas pu être traitée : ",
                "No se pudo procesar la solicitud: ",
                "Não foi possível processar o pedido: ",
                "Δεν ήταν δυνατή η επεξεργασία του αιτήματος: "
            } },
            { "HTTP-Kopf ist zu groß.", new string[] {
                "HTTP-Kopf ist zu groß.",
                "Заголовок HTTP слишком большой.",
                "The HTTP header is too large.",
                "De HTTP-header is te groot.",
                "L’en-tête HTTP est trop volumineux.",
                "La cabecera HTTP es demasiado grande.",
                "O cabeçalho HTTP é demasiado grande.",
                "Η κεφαλίδα HTTP είναι υπερβολικά μεγάλη."
            } },
            { "Ungültige HTTP-Anfrage.", new string[] {
                "Ungültige HTTP-Anfrage.",
                "Недействительный HTTP-запрос.",
                "Invalid HTTP request.",
                "Ongeldige HTTP-aanvraag.",
                "Requête HTTP invalide.",
                "Solicitud HTTP no válida.",
                "Pedido HTTP inválido.",
                "Μη έγκυρο αίτημα HTTP."
            } },
            { "Ungültige HTTP-Kopfzeile.", new string[] {
                "Ungültige HTTP-Kopfzeile.",
                "Недействительный заголовок HTTP.",
                "Invalid HTTP header.",
                "Ongeldige HTTP-header.",
                "En-tête HTTP invalide.",
                "Cabecera HTTP no válida.",
                "Cabeçalho HTTP inválido.",
                "Μη έγκυρη κεφαλίδα HTTP."
            } },
            { "Doppelte HTTP-Kopfzeile.", new string[] {
                "Doppelte HTTP-Kopfzeile.",
                "Повторяющийся заголовок HTTP.",
                "Duplicate HTTP header.",
                "Dubbele HTTP-header.",
                "En-tête HTTP en double.",
                "Cabecera HTTP duplicada.",
                "Cabeçalho HTTP duplicado.",
                "Διπλή κεφαλίδα HTTP."
            } },
            { "Übertragungscodierung wird nicht unterstützt.", new string[] {
                "Übertragungscodierung wird nicht unterstützt.",
                "Кодирование передачи не поддерживается.",
                "Transfer encoding is not supported.",
                "Overdrachtscodering wordt niet ondersteund.",
                "L’encodage de transfert n’est pas pris en charge.",
                "La codificación de transferencia no es compatible.",
                "A codificação de transferência não é suportada.",
                "Η κωδικοποίηση μεταφοράς δεν υποστηρίζεται."
            } },
            { "Anfrageinhalt ist zu groß oder ungültig.", new string[] {
                "Anfrageinhalt ist zu groß oder ungültig.",
                "Содержимое запроса слишком большое или недействительное.",
                "The request body is too large or invalid.",
                "De aanvraaginhoud is te groot of ongeldig.",
                "Le contenu de la requête est trop volumineux ou invalide.",
                "El contenido de la solicitud es demasiado grande o no válido.",
                "O conteúdo do pedido é demasiado grande ou inválido.",
                "Το περιεχόμενο του αιτήματος είναι υπερβολικά μεγάλο ή μη έγκυρο."
            } },
            { "Inhaltslänge fehlt.", new string[] {
                "Inhaltslänge fehlt.",
                "Не указана длина содержимого.",
                "Content length is missing.",
                "De inhoudslengte ontbreekt.",
                "La longueur du contenu manque.",
                "Falta la longitud del contenido.",
                "Falta o comprimento do conteúdo.",
                "Λείπει το μήκος περιεχομένου."
            } },
            { "Unerwarteter Anfrageinhalt.", new string[] {
                "Unerwarteter Anfrageinhalt.",
                "Неожиданное содержимое запроса.",
                "Unexpected request body.",
                "Onverwachte aanvraaginhoud.",
                "Contenu de requête inattendu.",
                "Contenido de solicitud inesperado.",
                "Conteúdo de pedido inesperado.",
                "Μη αναμενόμενο περιεχόμενο αιτήματος."
            } },
            { "Serveradresse ist nicht erlaubt.", new string[] {
                "Serveradresse ist nicht erlaubt.",
                "Адрес сервера не разрешён.",
                "The server address is not allowed.",
                "Het serveradres is niet toegestaan.",
                "L’adresse du serveur n’est pas autorisée.",
                "La dirección del servidor no está permitida.",
                "O endereço do servidor não é permitido.",
                "Η διεύθυνση του διακομιστή δεν επιτρέπεται."
            } },
            { "Fremder Ursprung wurde abgelehnt.", new string[] {
                "Fremder Ursprung wurde abgelehnt.",
                "Запрос из постороннего источника отклонён.",
                "A request from another origin was rejected.",
                "Een aanvraag van een andere oorsprong is geweigerd.",
                "Une requête d’une autre origine a été refusée.",
                "Se ha rechazado una solicitud de otro origen.",
                "Foi rejeitado um pedido de outra origem.",
                "Απορρίφθηκε αίτημα από άλλη προέλευση."
            } },
            { "Methode ist nicht erlaubt.", new string[] {
                "Methode ist nicht erlaubt.",
                "Метод не разрешён.",
                "The method is not allowed.",
                "De methode is niet toegestaan.",
                "La méthode n’est pas autorisée.",
                "El método no está permitido.",
                "O método não é permitido.",
                "Η μέθοδος δεν επιτρέπεται."
            } },
            { "Seite nicht gefunden.", new string[] {
                "Seite nicht gefunden.",
                "Страница не найдена.",
                "Page not found.",
                "Pagina niet gevonden.",
                "Page introuvable.",
                "Página no encontrada.",
                "Página não encontrada.",
                "Η σελίδα δεν βρέθηκε."
            } },
            { "Ursprungsprüfung fehlgeschlagen.", new string[] {
                "Ursprungsprüfung fehlgeschlagen.",
                "Не удалось проверить источник запроса.",
                "Origin verification failed.",
                "Verificatie van de oorsprong is mislukt.",
                "La vérification de l’origine a échoué.",
                "Ha fallado la verificación del origen.",
                "A verificação da origem falhou.",
                "Η επαλήθευση προέλευσης απέτυχε."
            } },
            { "JSON-Anfrage erforderlich.", new string[] {
                "JSON-Anfrage erforderlich.",
                "Требуется JSON-запрос.",
                "A JSON request is required.",
                "Een JSON-aanvraag is vereist.",
                "Une requête JSON est requise.",
                "Se requiere una solicitud JSON.",
                "É necessário um pedido JSON.",
                "Απαιτείται αίτημα JSON."
            } },
            { "Bitte erneut am W1 anmelden. Ungespeicherte Eingaben bleiben im Browser erhalten.", new string[] {
                "Bitte erneut am W1 anmelden. Ungespeicherte Eingaben bleiben im Browser erhalten.",
                "Повторно войдите в W1. Несохранённые данные остаются в браузере.",
                "Please sign in to W1 again. Unsaved entries remain in the browser.",
                "Meld u opnieuw aan bij W1. Niet-opgeslagen invoer blijft in de browser bewaard.",
                "Reconnectez-vous à W1. Les saisies non enregistrées restent dans le navigateur.",
                "Vuelva a iniciar sesión en W1. Los datos sin guardar permanecen en el navegador.",
                "Volte a iniciar sessão no W1. Os dados não guardados permanecem no navegador.",
                "Συνδεθείτε ξανά στο W1. Οι μη αποθηκευμένες καταχωρίσεις παραμένουν στο πρόγραμμα περιήγησης."
            } },
            { "Sicherheitskennung fehlt. Bitte Seite neu laden.", new string[] {
                "Sicherheitskennung fehlt. Bitte Seite neu laden.",
                "Отсутствует идентификатор безопасности. Перезагрузите страницу.",
                "The security token is missing. Please reload the page.",
                "De beveiligingscode ontbreekt. Laad de pagina opnieuw.",
                "Le jeton de sécurité manque. Rechargez la page.",
                "Falta el token de seguridad. Vuelva a cargar la página.",
                "Falta o código de segurança. Volte a carregar a página.",
                "Λείπει το διακριτικό ασφαλείας. Φορτώστε ξανά τη σελίδα."
            } },
            { "Wettkampf wurde nicht gefunden.", new string[] {
                "Wettkampf wurde nicht gefunden.",
                "Соревнование не найдено.",
                "Competition not found.",
                "Wedstrijd niet gevonden.",
                "Compétition introuvable.",
                "Competición no encontrada.",
                "Competição não encontrada.",
                "Ο αγώνας δεν βρέθηκε."
            } },
            { "Diese Aktion benötigt POST.", new string[] {
                "Diese Aktion benötigt POST.",
                "Для этого действия требуется POST.",
                "This action requires POST.",
                "Deze actie vereist POST.",
                "Cette action nécessite POST.",
                "Esta acción requiere POST.",
                "Esta ação requer POST.",
                "Αυτή η ενέργεια απαιτεί POST."
            } },
            { "Anfrageinhalt fehlt.", new string[] {
                "Anfrageinhalt fehlt.",
                "Отсутствует содержимое запроса.",
                "The request body is missing.",
                "De aanvraaginhoud ontbreekt.",
                "Le contenu de la requête manque.",
                "Falta el contenido de la solicitud.",
                "Falta o conteúdo do pedido.",
                "Λείπει το περιεχόμενο του αιτήματος."
            } },
            { "Ergebnisdatensatz fehlt.", new string[] {
                "Ergebnisdatensatz fehlt.",
                "Отсутствует запись результата.",
                "The result record is missing.",
                "Het resultaatrecord ontbreekt.",
                "L’enregistrement du résultat manque.",
                "Falta el registro del resultado.",
                "Falta o registo do resultado.",
                "Λείπει η εγγραφή αποτελέσματος."
            } },
            { "Aktion nicht gefunden.", new string[] {
                "Aktion nicht gefunden.",
                "Действие не найдено.",
                "Action not found.",
                "Actie niet gevonden.",
                "Action introuvable.",
                "Acción no encontrada.",
                "Ação não encontrada.",
                "Η ενέργεια δεν βρέθηκε."
            } },
            { "Zu viele Anmeldeversuche. Bitte eine Minute warten.", new string[] {
                "Zu viele Anmeldeversuche. Bitte eine Minute warten.",
                "Слишком много попыток входа. Подождите одну минуту.",
                "Too many sign-in attempts. Please wait one minute.",
                "Te veel aanmeldpogingen. Wacht één minuut.",
                "Trop de tentatives de connexion. Patientez une minute.",
                "Demasiados intentos de inicio de sesión. Espere un minuto.",
                "Demasiadas tentativas de início de sessão. Aguarde um minuto.",
                "Πάρα πολλές προσπάθειες σύνδεσης. Περιμένετε ένα λεπτό."
            } },
            { "Anmeldedaten fehlen.", new string[] {
                "Anmeldedaten fehlen.",
                "Отсутствуют данные для входа.",
                "Sign-in details are missing.",
                "De aanmeldgegevens ontbreken.",
                "Les données de connexion manquent.",
                "Faltan los datos de inicio de sesión.",
                "Faltam os dados de início de sessão.",
                "Λείπουν τα στοιχεία σύνδεσης."
            } },
            { "Arbeitsplatzname, Browserkennung oder Arbeitsplatz-Code ist ungültig.", new string[] {
                "Arbeitsplatzname, Browserkennung oder Arbeitsplatz-Code ist ungültig.",
                "Недействительное имя рабочего места, идентификатор браузера или код рабочего места.",
                "The workstation name, browser ID or workstation code is invalid.",
                "De werkpleknaam, browser-ID of werkplekcode is ongeldig.",
                "Le nom du poste, l’identifiant du navigateur ou le code du poste est invalide.",
                "El nombre del puesto, el identificador del navegador o el código del puesto no es válido.",
                "O nome do posto, o identificador do navegador ou o código do posto é inválido.",
                "Το όνομα θέσης εργασίας, το αναγνωριστικό προγράμματος περιήγησης ή ο κωδικός θέσης εργασίας δεν είναι έγκυρο."
            } },
            { "Arbeitsplatz-Code stimmt nicht.", new string[] {
                "Arbeitsplatz-Code stimmt nicht.",
                "Код рабочего места не совпадает.",
                "The workstation code does not match.",
                "De werkplekcode komt niet overeen.",
                "Le code du poste ne correspond pas.",
                "El código del puesto no coincide.",
                "O código do posto não corresponde.",
                "Ο κωδικός θέσης εργασίας δεν ταιριάζει."
            } },
            { "Bereits am W1 angemeldet.", new string[] {
                "Bereits am W1 angemeldet.",
                "Вход в W1 уже выполнен.",
                "Already signed in to W1.",
                "Al aangemeld bij W1.",
                "Déjà connecté à W1.",
                "Ya ha iniciado sesión en W1.",
                "Já tem sessão iniciada no W1.",
                "Έχετε ήδη συνδεθεί στο W1."
            } },
            { "Am W1 angemeldet.", new string[] {
                "Am W1 angemeldet.",
                "Вход в W1 выполнен.",
                "Signed in to W1.",
                "Aangemeld bij W1.",
                "Connecté à W1.",
                "Sesión iniciada en W1.",
                "Sessão iniciada no W1.",
                "Συνδεθήκατε στο W1."
            } },
            { "Vollversion aktiv", new string[] {
                "Vollversion aktiv",
                "Полная версия активна",
                "Full version active",
                "Volledige versie actief",
                "Version complète active",
                "Versión completa activa",
                "Versão completa ativa",
                "Πλήρης έκδοση ενεργή"
            } },
            { "45-Tage-Demo", new string[] {
                "45-Tage-Demo",
                "45-дневная демоверсия",
                "45-day demo",
                "Demo van 45 dagen",
                "Démo de 45 jours",
                "Demo de 45 días",
                "Demonstração de 45 dias",
                "Δοκιμαστική έκδοση 45 ημερών"
            } },
            { "Browseroberfläche fehlt im Programmpaket.", new string[] {
                "Browseroberfläche fehlt im Programmpaket.",
                "В пакете программы отсутствует интерфейс браузера.",
                "The browser interface is missing from the program package.",
                "De browserinterface ontbreekt in het programmapakket.",
                "L’interface du navigateur manque dans le paquet du programme.",
                "La interfaz del navegador falta en el paquete del programa.",
                "A interface do navegador falta no pacote do programa.",
                "Η διεπαφή του προγράμματος περιήγησης λείπει από το πακέτο του προγράμματος."
            } },
            { "Browseroberfläche ist ungültig.", new string[] {
                "Browseroberfläche ist ungültig.",
                "Недействительный интерфейс браузера.",
                "The browser interface is invalid.",
                "De browserinterface is ongeldig.",
                "L’interface du navigateur est invalide.",
                "La interfaz del navegador no es válida.",
                "A interface do navegador é inválida.",
                "Η διεπαφή του προγράμματος περιήγησης δεν είναι έγκυρη."
            } },
            { "Browserantwort ist zu groß.", new string[] {
                "Browserantwort ist zu groß.",
                "Ответ браузеру слишком большой.",
                "The browser response is too large.",
                "Het browserantwoord is te groot.",
                "La réponse au navigateur est trop volumineuse.",
                "La respuesta al navegador es demasiado grande.",
                "A resposta ao navegador é demasiado grande.",
                "Η απόκριση προς το πρόγραμμα περιήγησης είναι υπερβολικά μεγάλη."
            } }
        };

        /// <summary>
        /// Resolution order is: exact table hit, then one prefix key plus a recursive translation
        /// of the remainder, then W500Localization for anything else. The product value only
        /// switches between the W and BW wording of W1 and of the data-folder name. It never
        /// changes which language column is used.
        /// </summary>
        internal static string ForLanguage(
            string text,
            string language,
            string product)
        {
            // Null and empty input are returned unchanged, so a null text yields null rather than
            // an exception.
            if (string.IsNullOrEmpty(text)) return text;
            // A null language defaults to German. The code is then trimmed and lowercased with the
            // invariant culture, so " EN " finds index 2. Only the bare two-letter codes match: a
            // regional tag such as "de-DE" or "pt-BR" is not found and gives -1.
            int index = Array.IndexOf(
                Codes,
                (language ?? "de").Trim().ToLowerInvariant());
            // Unknown codes fall back to index 0, so table entries come back in German instead of
            // failing. The fallback call at the end still receives the language string as passed,
            // not this corrected index.
            if (index < 0) index = 0;
            // BW is detected by an exact, case-sensitive comparison, so "bw" or a null product
            // counts as the W product.
            bool bow = string.Equals(product, "BW", StringComparison.Ordinal);
            // For BW, the table key is recovered by rewriting BW1 to W1 and BW-Datenordner to
            // W-Datenordner, because the table only stores W wording. Example: "Zuerst BW1 als
            // Server starten." becomes the key "Zuerst W1 als Server starten.". For any other
            // product the text is used unchanged as the key, so BW wording passed with a non-BW
            // product finds no entry.
            string key = bow ? text.Replace("BW1", "W1").Replace(
                "BW-Datenordner", "W-Datenordner") : text;
            string[] translated;
            // Exact match: the column for the language is picked and, for BW, converted back to BW
            // wording. Continuing the example with language "en": translated[2] is "Start W1 as
            // the server first." and ProductText returns "Start BW1 as the server first.".
            if (Texts.TryGetValue(key, out translated))
                return ProductText(translated[index], bow);
            // No exact entry, so the loop scans for a key that is a message beginning. Dictionary
            // enumeration order is not specified. However, none of the four keys ending in a space
            // is a prefix of another, so at most one of them can match a given key and the order
            // does not change the result.
            foreach (KeyValuePair<string, string[]> pair in Texts)
            {
                // Only keys ending in a space take part. This keeps complete sentences such as
                // "Seite nicht gefunden." from matching longer texts that merely begin with them.
                // The test runs against key, the BW-normalised form, with Ordinal rules as in the
                // table.
                if (pair.Key.EndsWith(" ", StringComparison.Ordinal) &&
                    key.StartsWith(pair.Key, StringComparison.Ordinal))
                {
                    // The remainder is cut from the original text at the prefix length, not taken
                    // from key. The recursive call therefore receives the product's own wording
                    // and repeats the BW mapping itself. Example: "HTTPS-Browserzugang aktiv ·
                    // Port 8443" matches the key "HTTPS-Browserzugang aktiv · Port ", leaving rest
                    // as "8443".
                    string rest = text.Substring(pair.Key.Length);
                    // Returns the translated prefix plus the translated remainder. The remainder
                    // may itself start with a prefix key and is then split again. Recursion ends
                    // because each step removes a non-empty prefix. In the example with language
                    // "en", the result is "HTTPS browser access active · Port " followed by
                    // whatever the recursive call returns for "8443". That call reaches
                    // W500Localization, since no table key covers it.
                    return ProductText(pair.Value[index], bow) +
                        ForLanguage(rest, language, product);
                }
            }
            // Texts the table does not cover go to the general program localisation. It gets the
            // original text, so BW wording is passed through as given. It also gets the raw
            // language with only the null default applied, not the trimmed and lowercased code
            // used above.
            return W500Localization.ProgramTextForLanguage(
                text,
                language ?? "de");
        }

        /// <summary>
        /// Reapplies BW product wording to a text already chosen from the table, reversing the key
        /// mapping done in ForLanguage.
        /// </summary>
        private static string ProductText(string text, bool bow)
        {
            // For the W product the table text already has the right wording and is returned as
            // is.
            if (!bow) return text;
            // Only substrings present in the chosen translation are rewritten. In the W1 messages
            // every language contains W1, so each one gets BW1. W-Datenordner occurs only in the
            // German entry of its message, so the other languages of that message stay unchanged.
            // Every W1 occurrence is replaced: "Bereits am W1 angemeldet." becomes "Bereits am BW1
            // angemeldet.".
            return text.Replace("W1", "BW1").Replace(
                "W-Datenordner",
                "BW-Datenordner");
        }
    }
}
