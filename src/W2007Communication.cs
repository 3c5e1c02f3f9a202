/*
 * Keeps the settings for inviting clubs to competitions: the output mode, internal recipients,
 * retention period, invitation templates and a schema version. It also translates the invitation
 * screens and the three built-in templates, and stores the settings as one XML file.
 * W2007CommunicationSettings.Normalize enforces the data rules and runs on every load and every
 * save, so callers always receive a usable object. Save writes to a temporary file and then swaps
 * it in, keeping the previous file as a ".bak" copy. Load falls back to that copy when the main
 * file cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Collections;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Plain data object serialized by XmlSerializer, so it keeps a public parameterless
    /// constructor and public read/write properties, and every public property becomes part of the
    /// stored XML.
    /// </summary>
    [Serializable]
    public class W2007CommunicationSettings
    {
        /// <summary>
        /// Stored and defaulted to true, but none of the code shown here reads it.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Sets the defaults for a fresh object. XmlSerializer runs this constructor before it
        /// fills in the properties, so any element missing from an older file keeps these values.
        /// Templates starts empty on purpose, because Normalize adds the built-in templates when
        /// nothing usable is present.
        /// </summary>
        public W2007CommunicationSettings()
        {
            Enabled = true;
            DefaultOutputMode = "E-Mail-Programm";
            RetentionDays = 365;
            Templates = new List<W2007InvitationTemplateRecord>();
            SchemaVersion = 1;
        }

        /// <summary>
        /// After Normalize only the two values "PDF" and "E-Mail-Programm" remain. The check is
        /// ordinal and case-sensitive, so "pdf" or any unknown mode becomes "E-Mail-Programm".
        /// </summary>
        public string DefaultOutputMode { get; set; }

        /// <summary>
        /// Free text that this class does not parse. Normalize turns null into an empty string so
        /// callers can use it without a null check.
        /// </summary>
        public string InternalRecipients { get; set; }

        /// <summary>
        /// Defaults to 365. Normalize raises negative values to 0 and sets no upper limit, so -5
        /// becomes 0 and 10000 is kept.
        /// </summary>
        public int RetentionDays { get; set; }

        /// <summary>
        /// After Normalize this list is never null, holds no null entries and no entries with a
        /// blank name, and contains at least one template.
        /// </summary>
        public List<W2007InvitationTemplateRecord> Templates { get; set; }

        /// <summary>
        /// Has a floor of 1 after Normalize. A file written without the element keeps the
        /// constructor value of 1.
        /// </summary>
        public int SchemaVersion { get; set; }

        /// <summary>
        /// Repairs the object in place and can be run repeatedly with the same result, which
        /// matters because Load and Save both call it. The order of the template steps matters:
        /// invalid entries are removed before the emptiness check. For example, a list holding only
        /// a template named "  " ends up empty after removal and then receives the three built-in
        /// templates.
        /// </summary>
        public void Normalize()
        {
            if (!string.Equals(DefaultOutputMode, "PDF", StringComparison.Ordinal))
                DefaultOutputMode = "E-Mail-Programm";
            if (InternalRecipients == null)
                InternalRecipients = "";
            if (RetentionDays < 0)
                RetentionDays = 0;
            if (Templates == null)
                Templates = new List<W2007InvitationTemplateRecord>();
            // The null test must come first in the predicate, because x.Name on a null entry would
            // throw.
            Templates.RemoveAll(delegate(W2007InvitationTemplateRecord x) { return x == null || string.IsNullOrWhiteSpace(x.Name); });
            // The built-in templates are only added when nothing is left. A list with one valid
            // custom template keeps exactly that one entry, so built-ins the user deleted do not
            // come back.
            if (Templates.Count == 0)
                Templates.AddRange(CreateDefaultTemplates());
            if (SchemaVersion < 1)
                SchemaVersion = 1;
        }

        /// <summary>
        /// Returns new instances on every call, so each settings object gets its own template
        /// records. The German texts here match the German column of W2007Text, and the braced
        /// tokens {Verein}, {Wettkampf} and {Meldeschluss} are left in place as written.
        /// </summary>
        private static IEnumerable<W2007InvitationTemplateRecord> CreateDefaultTemplates()
        {
            return new[]
            {
                new W2007InvitationTemplateRecord
                {
                    // W2007Text.LocalizeBuiltIn picks the translation for this record by the start
                    // of Name ("Standard" or "Kurz"), so changing these names changes which
                    // translated texts a built-in record receives.
                    Name = "Standard – sportlich",
                    BuiltIn = true,
                    Subject = "Einladung – {Wettkampf}",
                    InvitationText = "wir laden den Verein {Verein} herzlich zu {Wettkampf} ein.\r\n\r\nBitte geben Sie uns bis {Meldeschluss} eine Rückmeldung.",
                    MailBody = "Sehr geehrte Damen und Herren,\r\n\r\nim Anhang finden Sie Ihre persönliche Einladung zu {Wettkampf}.\r\nBitte antworten Sie bis {Meldeschluss}.\r\n\r\nMit sportlichen Grüßen"
                },
                new W2007InvitationTemplateRecord
                {
                    Name = "Kurz und freundlich",
                    BuiltIn = true,
                    Subject = "{Wettkampf} – Einladung für {Verein}",
                    InvitationText = "schön, dass wir Sie zu {Wettkampf} einladen dürfen. Wir freuen uns über Ihre Rückmeldung bis {Meldeschluss}.",
                    MailBody = "Guten Tag,\r\n\r\nanbei erhalten Sie die Einladung zu {Wettkampf}.\r\nWir freuen uns auf Ihre Rückmeldung bis {Meldeschluss}.\r\n\r\nSportliche Grüße"
                },
                new W2007InvitationTemplateRecord
                {
                    Name = "Formell",
                    BuiltIn = true,
                    Subject = "Offizielle Einladung – {Wettkampf}",
                    InvitationText = "hiermit spricht der ausrichtende Verein die offizielle Einladung an {Verein} zu {Wettkampf} aus.\r\n\r\nDie Rückmeldung wird bis {Meldeschluss} erbeten.",
                    MailBody = "Sehr geehrte Damen und Herren,\r\n\r\nbeigefügt übersenden wir die offizielle Einladung zu {Wettkampf}.\r\nRückmeldeschluss ist der {Meldeschluss}.\r\n\r\nMit sportlichen Grüßen"
                }
            };
        }
    }

    /// <summary>
    /// Maps German source texts to their translations. Each key is the German text itself, or a
    /// TPL_ identifier for a long template body. Each value holds six strings in the fixed order
    /// German, English, Dutch, French, Spanish, Portuguese.
    /// </summary>
    internal static class W2007Text
    {
        /// <summary>
        /// Uses the ordinal comparer, so a lookup succeeds only on an exact character match,
        /// including the en dash in "Standard – sportlich" and the trailing comma or full stop of
        /// the sentence keys. Every array needs six entries, because T reads indexes up to 5. For
        /// the TPL_ keys, entry 0 holds the German body and not the key itself.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Einladungen und Vereinskommunikation", new[] { "Einladungen und Vereinskommunikation", "Invitations and club communication", "Uitnodigingen en verenigingscommunicatie", "Invitations et communication des clubs", "Invitaciones y comunicación con clubes", "Convites e comunicação com clubes" } },
            { "Neue Einladung erstellen", new[] { "Neue Einladung erstellen", "Create new invitation", "Nieuwe uitnodiging maken", "Créer une invitation", "Crear una invitación", "Criar convite" } },
            { "Versandstatus und Rückmeldungen", new[] { "Versandstatus und Rückmeldungen", "Dispatch status and responses", "Verzendstatus en reacties", "État des envois et réponses", "Estado de envío y respuestas", "Estado de envio e respostas" } },
            { "Erinnerungen und Fristen", new[] { "Erinnerungen und Fristen", "Reminders and deadlines", "Herinneringen en termijnen", "Rappels et délais", "Recordatorios y plazos", "Lembretes e prazos" } },
            { "W-zu-W-/Excel-Starterlistenaustausch", new[] { "W-zu-W-/Excel-Starterlistenaustausch", "W-to-W/Excel starter-list exchange", "W-naar-W/Excel-startlijstuitwisseling", "Échange de listes W-à-W/Excel", "Intercambio de listas W-a-W/Excel", "Intercâmbio de listas W-a-W/Excel" } },
            { "Vereinsverzeichnis und Kontaktdaten", new[] { "Vereinsverzeichnis und Kontaktdaten", "Club directory and contacts", "Verenigingsregister en contacten", "Annuaire des clubs et contacts", "Directorio de clubes y contactos", "Diretório de clubes e contactos" } },
            { "E-Mail- und Ausgabeeinstellungen", new[] { "E-Mail- und Ausgabeeinstellungen", "Email and output settings", "E-mail- en uitvoerinstellingen", "Paramètres d’e-mail et de sortie", "Configuración de correo y salida", "Definições de e-mail e saída" } },
            { "Wettkampf und Inhalt", new[] { "Wettkampf und Inhalt", "Competition and content", "Wedstrijd en inhoud", "Compétition et contenu", "Competición y contenido", "Competição e conteúdo" } },
            { "Vereine auswählen", new[] { "Vereine auswählen", "Select clubs", "Verenigingen selecteren", "Sélectionner les clubs", "Seleccionar clubes", "Selecionar clubes" } },
            { "Vorschau und Ausgabe", new[] { "Vorschau und Ausgabe", "Preview and output", "Voorbeeld en uitvoer", "Aperçu et sortie", "Vista previa y salida", "Pré-visualização e saída" } },
            { "Wettkampf", new[] { "Wettkampf", "Competition", "Wedstrijd", "Compétition", "Competición", "Competição" } },
            { "Beginn", new[] { "Beginn", "Start time", "Aanvang", "Début", "Inicio", "Início" } },
            { "Meldeschluss", new[] { "Meldeschluss", "Entry deadline", "Inschrijfdeadline", "Date limite", "Fecha límite", "Prazo de inscrição" } },
            { "Austragungsort", new[] { "Austragungsort", "Venue", "Locatie", "Lieu", "Lugar", "Local" } },
            { "Anschrift", new[] { "Anschrift", "Address", "Adres", "Adresse", "Dirección", "Endereço" } },
            { "Disziplinen", new[] { "Disziplinen", "Disciplines", "Disciplines", "Disciplines", "Disciplinas", "Disciplinas" } },
            { "Startgeld", new[] { "Startgeld", "Entry fee", "Inschrijfgeld", "Frais d'inscription", "Cuota de inscripción", "Taxa de inscrição" } },
            { "Ansprechpartner", new[] { "Ansprechpartner", "Contact", "Contactpersoon", "Contact", "Contacto", "Contacto" } },
            { "Antwort-E-Mail", new[] { "Antwort-E-Mail", "Reply email", "Antwoord-e-mail", "E-mail de réponse", "Correo de respuesta", "E-mail de resposta" } },
            { "Zusätzliche Hinweise", new[] { "Zusätzliche Hinweise", "Additional notes", "Aanvullende informatie", "Informations complémentaires", "Información adicional", "Informações adicionais" } },
            { "Betreff", new[] { "Betreff", "Subject", "Onderwerp", "Objet", "Asunto", "Assunto" } },
            { "Einladungstext", new[] { "Einladungstext", "Invitation text", "Uitnodigingstekst", "Texte d'invitation", "Texto de invitación", "Texto do convite" } },
            { "E-Mail-Text", new[] { "E-Mail-Text", "Email text", "E-mailtekst", "Texte de l'e-mail", "Texto del correo", "Texto do e-mail" } },
            { "Suche", new[] { "Suche", "Search", "Zoeken", "Recherche", "Buscar", "Pesquisar" } },
            { "Auswahl", new[] { "Auswahl", "Select", "Selectie", "Sélection", "Selección", "Seleção" } },
            { "Verein", new[] { "Verein", "Club", "Vereniging", "Club", "Club", "Clube" } },
            { "Vereine", new[] { "Vereine", "clubs", "verenigingen", "clubs", "clubes", "clubes" } },
            { "Kontakt", new[] { "Kontakt", "Contact", "Contact", "Contact", "Contacto", "Contacto" } },
            { "Versandart", new[] { "Versandart", "Output method", "Verzendwijze", "Mode d'envoi", "Método de envío", "Método de envio" } },
            { "Über mein normales E-Mail-Programm", new[] { "Über mein normales E-Mail-Programm", "Use my normal email program", "Via mijn normale e-mailprogramma", "Via mon logiciel de messagerie", "Mediante mi programa de correo", "Através do meu programa de e-mail" } },
            { "Nur PDF-Einladungen erstellen", new[] { "Nur PDF-Einladungen erstellen", "Create PDF invitations only", "Alleen PDF-uitnodigingen maken", "Créer uniquement les invitations PDF", "Crear solo invitaciones PDF", "Criar apenas convites PDF" } },
            { "Zusätzlich W-zu-W-Pakete erstellen", new[] { "Zusätzlich W-zu-W-Pakete erstellen", "Also create W-to-W packages", "Ook W-naar-W-pakketten maken", "Créer aussi des paquets W-à-W", "Crear también paquetes W-a-W", "Criar também pacotes W-a-W" } },
            { "Vorschau anzeigen", new[] { "Vorschau anzeigen", "Show preview", "Voorbeeld tonen", "Afficher l'aperçu", "Mostrar vista previa", "Mostrar pré-visualização" } },
            { "Einladungen jetzt erstellen", new[] { "Einladungen jetzt erstellen", "Create invitations now", "Uitnodigingen nu maken", "Créer les invitations", "Crear invitaciones ahora", "Criar convites agora" } },
            { "Zurück", new[] { "Zurück", "Back", "Terug", "Retour", "Atrás", "Voltar" } },
            { "Keine E-Mail-Adresse", new[] { "Keine E-Mail-Adresse", "No email address", "Geen e-mailadres", "Aucune adresse e-mail", "Sin dirección de correo", "Sem endereço de e-mail" } },
            { "Einladung", new[] { "Einladung", "Invitation", "Uitnodiging", "Invitation", "Invitación", "Convite" } },
            { "Sehr geehrte Damen und Herren,", new[] { "Sehr geehrte Damen und Herren,", "Dear Sir or Madam,", "Geachte heer/mevrouw,", "Madame, Monsieur,", "Estimados señores:", "Exmos. Senhores," } },
            { "hiermit laden wir Ihren Verein herzlich zu unserem Wettkampf ein.", new[] { "hiermit laden wir Ihren Verein herzlich zu unserem Wettkampf ein.", "we cordially invite your club to our competition.", "hierbij nodigen wij uw vereniging van harte uit voor onze wedstrijd.", "nous avons le plaisir d'inviter votre club à notre compétition.", "invitamos cordialmente a su club a nuestra competición.", "convidamos cordialmente o seu clube para a nossa competição." } },
            { "Wir bitten um Rückmeldung bis zum angegebenen Meldeschluss.", new[] { "Wir bitten um Rückmeldung bis zum angegebenen Meldeschluss.", "Please reply by the stated entry deadline.", "Wij verzoeken u te reageren vóór de vermelde inschrijfdatum.", "Merci de répondre avant la date limite indiquée.", "Rogamos respondan antes de la fecha límite indicada.", "Solicitamos resposta até ao prazo indicado." } },
            { "Mit sportlichen Grüßen", new[] { "Mit sportlichen Grüßen", "Kind regards", "Met sportieve groet", "Cordialement", "Saludos deportivos", "Com cumprimentos desportivos" } },
            { "Schließen", new[] { "Schließen", "Close", "Sluiten", "Fermer", "Cerrar", "Fechar" } },
            { "Status", new[] { "Status", "Status", "Status", "Statut", "Estado", "Estado" } },
            { "Fehler", new[] { "Fehler", "Error", "Fout", "Erreur", "Error", "Erro" } },
            { "Einladung erstellt", new[] { "Einladung erstellt", "Invitation created", "Uitnodiging gemaakt", "Invitation créée", "Invitación creada", "Convite criado" } },
            { "E-Mail-Entwurf geöffnet", new[] { "E-Mail-Entwurf geöffnet", "Email draft opened", "E-mailconcept geopend", "Brouillon ouvert", "Borrador abierto", "Rascunho aberto" } },
            { "Versand fehlgeschlagen", new[] { "Versand fehlgeschlagen", "Dispatch failed", "Verzending mislukt", "Échec de l’envoi", "Error de envío", "Falha no envio" } },
            { "Rückmeldung ausstehend", new[] { "Rückmeldung ausstehend", "Response pending", "Reactie uitstaand", "Réponse en attente", "Respuesta pendiente", "Resposta pendente" } },
            { "zugesagt", new[] { "zugesagt", "accepted", "toegezegd", "accepté", "aceptado", "aceite" } },
            { "abgesagt", new[] { "abgesagt", "declined", "afgezegd", "refusé", "rechazado", "recusado" } },
            { "Erinnerung erstellt", new[] { "Erinnerung erstellt", "Reminder created", "Herinnering gemaakt", "Rappel créé", "Recordatorio creado", "Lembrete criado" } },
            { "Erinnerungsentwurf geöffnet", new[] { "Erinnerungsentwurf geöffnet", "Reminder draft opened", "Herinneringsconcept geopend", "Brouillon de rappel ouvert", "Borrador de recordatorio abierto", "Rascunho de lembrete aberto" } },
            { "Erinnerung fehlgeschlagen", new[] { "Erinnerung fehlgeschlagen", "Reminder failed", "Herinnering mislukt", "Échec du rappel", "Error del recordatorio", "Falha no lembrete" } },
            { "Zugesagt", new[] { "Zugesagt", "Accepted", "Toegezegd", "Accepté", "Aceptado", "Aceite" } },
            { "Abgesagt", new[] { "Abgesagt", "Declined", "Afgezegd", "Refusé", "Rechazado", "Recusado" } },
            { "Starterliste eingegangen", new[] { "Starterliste eingegangen", "Starter list received", "Startlijst ontvangen", "Liste reçue", "Lista recibida", "Lista recebida" } },
            { "Erinnerung erstellen/senden", new[] { "Erinnerung erstellen/senden", "Create/send reminder", "Herinnering maken/verzenden", "Créer/envoyer un rappel", "Crear/enviar recordatorio", "Criar/enviar lembrete" } },
            { "Speichern", new[] { "Speichern", "Save", "Opslaan", "Enregistrer", "Guardar", "Guardar" } },
            { "Standard – sportlich", new[] { "Standard – sportlich", "Standard – sporting", "Standaard – sportief", "Standard – sportif", "Estándar – deportivo", "Padrão – desportivo" } },
            { "Kurz und freundlich", new[] { "Kurz und freundlich", "Short and friendly", "Kort en vriendelijk", "Court et amical", "Breve y cordial", "Curto e cordial" } },
            { "Formell", new[] { "Formell", "Formal", "Formeel", "Formel", "Formal", "Formal" } },
            { "Einladung – {Wettkampf}", new[] { "Einladung – {Wettkampf}", "Invitation – {Wettkampf}", "Uitnodiging – {Wettkampf}", "Invitation – {Wettkampf}", "Invitación – {Wettkampf}", "Convite – {Wettkampf}" } },
            { "{Wettkampf} – Einladung für {Verein}", new[] { "{Wettkampf} – Einladung für {Verein}", "{Wettkampf} – invitation for {Verein}", "{Wettkampf} – uitnodiging voor {Verein}", "{Wettkampf} – invitation pour {Verein}", "{Wettkampf} – invitación para {Verein}", "{Wettkampf} – convite para {Verein}" } },
            { "Offizielle Einladung – {Wettkampf}", new[] { "Offizielle Einladung – {Wettkampf}", "Official invitation – {Wettkampf}", "Officiële uitnodiging – {Wettkampf}", "Invitation officielle – {Wettkampf}", "Invitación oficial – {Wettkampf}", "Convite oficial – {Wettkampf}" } },
            { "TPL_STANDARD_INV", new[] { "wir laden den Verein {Verein} herzlich zu {Wettkampf} ein.\r\n\r\nBitte geben Sie uns bis {Meldeschluss} eine Rückmeldung.", "we cordially invite {Verein} to {Wettkampf}.\r\n\r\nPlease reply by {Meldeschluss}.", "wij nodigen {Verein} van harte uit voor {Wettkampf}.\r\n\r\nGraag ontvangen wij uw reactie uiterlijk {Meldeschluss}.", "nous avons le plaisir d’inviter {Verein} à {Wettkampf}.\r\n\r\nMerci de répondre avant le {Meldeschluss}.", "invitamos cordialmente a {Verein} a {Wettkampf}.\r\n\r\nRogamos responder antes del {Meldeschluss}.", "convidamos cordialmente {Verein} para {Wettkampf}.\r\n\r\nSolicitamos resposta até {Meldeschluss}." } },
            { "TPL_STANDARD_MAIL", new[] { "Sehr geehrte Damen und Herren,\r\n\r\nim Anhang finden Sie Ihre persönliche Einladung zu {Wettkampf}.\r\nBitte antworten Sie bis {Meldeschluss}.\r\n\r\nMit sportlichen Grüßen", "Dear Sir or Madam,\r\n\r\nPlease find attached your personal invitation to {Wettkampf}.\r\nPlease reply by {Meldeschluss}.\r\n\r\nKind regards", "Geachte heer/mevrouw,\r\n\r\nBijgaand vindt u uw persoonlijke uitnodiging voor {Wettkampf}.\r\nGraag ontvangen wij uw reactie uiterlijk {Meldeschluss}.\r\n\r\nMet sportieve groet", "Madame, Monsieur,\r\n\r\nVeuillez trouver en pièce jointe votre invitation personnelle à {Wettkampf}.\r\nMerci de répondre avant le {Meldeschluss}.\r\n\r\nCordialement", "Estimados señores:\r\n\r\nAdjuntamos su invitación personal a {Wettkampf}.\r\nRogamos responder antes del {Meldeschluss}.\r\n\r\nSaludos deportivos", "Exmos. Senhores,\r\n\r\nSegue em anexo o convite pessoal para {Wettkampf}.\r\nSolicitamos resposta até {Meldeschluss}.\r\n\r\nCom cumprimentos desportivos" } },
            { "TPL_SHORT_INV", new[] { "schön, dass wir Sie zu {Wettkampf} einladen dürfen. Wir freuen uns über Ihre Rückmeldung bis {Meldeschluss}.", "we are pleased to invite you to {Wettkampf}. We look forward to your reply by {Meldeschluss}.", "wij nodigen u graag uit voor {Wettkampf}. We ontvangen uw reactie graag uiterlijk {Meldeschluss}.", "nous avons le plaisir de vous inviter à {Wettkampf}. Nous attendons votre réponse avant le {Meldeschluss}.", "nos complace invitarles a {Wettkampf}. Esperamos su respuesta antes del {Meldeschluss}.", "temos o prazer de vos convidar para {Wettkampf}. Aguardamos resposta até {Meldeschluss}." } },
            { "TPL_SHORT_MAIL", new[] { "Guten Tag,\r\n\r\nanbei erhalten Sie die Einladung zu {Wettkampf}.\r\nWir freuen uns auf Ihre Rückmeldung bis {Meldeschluss}.\r\n\r\nSportliche Grüße", "Hello,\r\n\r\nAttached is the invitation to {Wettkampf}.\r\nWe look forward to your reply by {Meldeschluss}.\r\n\r\nKind regards", "Goedendag,\r\n\r\nBijgaand ontvangt u de uitnodiging voor {Wettkampf}.\r\nWij zien uw reactie uiterlijk {Meldeschluss} graag tegemoet.\r\n\r\nMet sportieve groet", "Bonjour,\r\n\r\nVeuillez trouver ci-joint l’invitation à {Wettkampf}.\r\nNous attendons votre réponse avant le {Meldeschluss}.\r\n\r\nCordialement", "Buenos días:\r\n\r\nAdjuntamos la invitación a {Wettkampf}.\r\nEsperamos su respuesta antes del {Meldeschluss}.\r\n\r\nSaludos deportivos", "Bom dia,\r\n\r\nSegue em anexo o convite para {Wettkampf}.\r\nAguardamos a vossa resposta até {Meldeschluss}.\r\n\r\nCumprimentos desportivos" } },
            { "TPL_FORMAL_INV", new[] { "hiermit spricht der ausrichtende Verein die offizielle Einladung an {Verein} zu {Wettkampf} aus.\r\n\r\nDie Rückmeldung wird bis {Meldeschluss} erbeten.", "the host club hereby formally invites {Verein} to {Wettkampf}.\r\n\r\nA reply is requested by {Meldeschluss}.", "de organiserende vereniging nodigt {Verein} hierbij officieel uit voor {Wettkampf}.\r\n\r\nWij verzoeken om een reactie uiterlijk {Meldeschluss}.", "le club organisateur invite officiellement {Verein} à {Wettkampf}.\r\n\r\nUne réponse est demandée avant le {Meldeschluss}.", "el club organizador invita oficialmente a {Verein} a {Wettkampf}.\r\n\r\nSe solicita respuesta antes del {Meldeschluss}.", "o clube organizador convida oficialmente {Verein} para {Wettkampf}.\r\n\r\nSolicita-se resposta até {Meldeschluss}." } },
            { "TPL_FORMAL_MAIL", new[] { "Sehr geehrte Damen und Herren,\r\n\r\nbeigefügt übersenden wir die offizielle Einladung zu {Wettkampf}.\r\nRückmeldeschluss ist der {Meldeschluss}.\r\n\r\nMit sportlichen Grüßen", "Dear Sir or Madam,\r\n\r\nPlease find attached the official invitation to {Wettkampf}.\r\nThe response deadline is {Meldeschluss}.\r\n\r\nKind regards", "Geachte heer/mevrouw,\r\n\r\nBijgaand zenden wij de officiële uitnodiging voor {Wettkampf}.\r\nDe reactietermijn is {Meldeschluss}.\r\n\r\nMet sportieve groet", "Madame, Monsieur,\r\n\r\nVeuillez trouver ci-joint l’invitation officielle à {Wettkampf}.\r\nLa date limite de réponse est le {Meldeschluss}.\r\n\r\nCordialement", "Estimados señores:\r\n\r\nAdjuntamos la invitación oficial a {Wettkampf}.\r\nEl plazo de respuesta es {Meldeschluss}.\r\n\r\nSaludos deportivos", "Exmos. Senhores,\r\n\r\nSegue em anexo o convite oficial para {Wettkampf}.\r\nO prazo de resposta é {Meldeschluss}.\r\n\r\nCom cumprimentos desportivos" } },
            { "Erinnerung", new[] { "Erinnerung", "Reminder", "Herinnering", "Rappel", "Recordatorio", "Lembrete" } },
            { "Termin", new[] { "Termin", "Date", "Datum", "Date", "Fecha", "Data" } },
            { "Ort", new[] { "Ort", "Venue", "Plaats", "Lieu", "Lugar", "Local" } },
            { "Zahlung", new[] { "Zahlung", "Payment", "Betaling", "Paiement", "Pago", "Pagamento" } },
            { "An", new[] { "An", "To", "Aan", "À", "Para", "Para" } },
            { "Erstellt", new[] { "Erstellt", "Created", "Aangemaakt", "Créé", "Creado", "Criado" } },
            { "Versand", new[] { "Versand", "Dispatch", "Verzending", "Envoi", "Envío", "Envio" } },
            { "Antwort", new[] { "Antwort", "Response", "Reactie", "Réponse", "Respuesta", "Resposta" } },
            { "Interne Versandübersicht", new[] { "Interne Versandübersicht", "Internal dispatch report", "Intern verzendoverzicht", "Rapport interne d’envoi", "Informe interno de envío", "Relatório interno de envio" } },
            { "zu unserer Einladung für {Wettkampf} liegt uns noch keine Rückmeldung vor.", new[] { "zu unserer Einladung für {Wettkampf} liegt uns noch keine Rückmeldung vor.", "we have not yet received a response to our invitation to {Wettkampf}.", "wij hebben nog geen reactie ontvangen op onze uitnodiging voor {Wettkampf}.", "nous n’avons pas encore reçu de réponse à notre invitation à {Wettkampf}.", "aún no hemos recibido respuesta a nuestra invitación a {Wettkampf}.", "ainda não recebemos resposta ao nosso convite para {Wettkampf}." } },
            { "Bitte teilen Sie uns bis {Meldeschluss} mit, ob Ihr Verein teilnimmt.", new[] { "Bitte teilen Sie uns bis {Meldeschluss} mit, ob Ihr Verein teilnimmt.", "Please let us know by {Meldeschluss} whether your club will participate.", "Laat ons uiterlijk {Meldeschluss} weten of uw vereniging deelneemt.", "Merci de nous indiquer avant le {Meldeschluss} si votre club participera.", "Indíquenos antes del {Meldeschluss} si su club participará.", "Informe-nos até {Meldeschluss} se o seu clube participará." } }
        };

        /// <summary>
        /// Resolves text through a fixed order of checks: Russian and Greek go straight to
        /// W500Localization.ProgramText, and so does any key missing from the table. Otherwise the
        /// column for the current language is returned. For example, with CurrentLanguage "fr",
        /// T("Zurück") returns index 3, "Retour". A null argument is treated as an empty string.
        /// </summary>
        public static string T(string text)
        {
            // This check runs before the table lookup, so for "ru" and "el" even the TPL_ keys are
            // passed to ProgramText unchanged and the table is never read.
            if (string.Equals(W500Localization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase) || string.Equals(W500Localization.CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase))
                return W500Localization.ProgramText(text ?? "");
            string[] pair;
            // Keys not in the table are not passed through unchanged but handed to ProgramText, so
            // T can be used for any program text.
            if (!Texts.TryGetValue(text ?? "", out pair))
                return W500Localization.ProgramText(text ?? "");
            string lang = W500Localization.CurrentLanguage;
            // Only the exact codes "en", "nl", "fr", "es" and "pt" select a translation. "de",
            // null, or any other code such as "it" selects index 0, the German text.
            int index = lang == "en" ? 1 : lang == "nl" ? 2 : lang == "fr" ? 3 : lang == "es" ? 4 : lang == "pt" ? 5 : 0;
            return pair[index];
        }

        /// <summary>
        /// Returns null and custom templates (BuiltIn false) as the very same instance. For a
        /// built-in template it builds a new record with the same Id, and its name, subject and
        /// both bodies come from the table for the current language. Edits to a built-in record's
        /// texts are therefore not carried over. The record passed in is never modified.
        /// </summary>
        public static W2007InvitationTemplateRecord LocalizeBuiltIn(W2007InvitationTemplateRecord template)
        {
            if (template == null || !template.BuiltIn)
                return template;
            // A null name is treated as empty, and an empty name falls through to the formal
            // template in the checks below.
            string name = template.Name ?? "";
            // The prefix test ignores case. "Standard – sportlich" and the French "Standard –
            // sportif" both match, so the standard texts are chosen.
            bool standard = name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase) || Array.IndexOf(Texts["Standard – sportlich"], name) >= 0;
            // Also accepts the English prefix "Short", so a record that was last saved with the
            // English name "Short and friendly" still maps to the short template.
            bool shortTemplate = name.StartsWith("Kurz", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Short", StringComparison.OrdinalIgnoreCase) || Array.IndexOf(Texts["Kurz und freundlich"], name) >= 0;
            // Any name that is neither standard nor short is treated as formal. For example,
            // "Formell" and "Formal" both select the formal texts.
            string baseName = standard ? "Standard – sportlich" : shortTemplate ? "Kurz und freundlich" : "Formell";
            string baseSubject = standard ? "Einladung – {Wettkampf}" : shortTemplate ? "{Wettkampf} – Einladung für {Verein}" : "Offizielle Einladung – {Wettkampf}";
            string baseInv = standard ? "TPL_STANDARD_INV" : shortTemplate ? "TPL_SHORT_INV" : "TPL_FORMAL_INV";
            string baseMail = standard ? "TPL_STANDARD_MAIL" : shortTemplate ? "TPL_SHORT_MAIL" : "TPL_FORMAL_MAIL";
            // Only Id, Name, BuiltIn, Subject, InvitationText and MailBody are set on the new
            // record. BuiltIn stays true so that the result can be localized again later.
            return new W2007InvitationTemplateRecord
            {
                Id = template.Id,
                Name = T(baseName),
                BuiltIn = true,
                Subject = T(baseSubject),
                InvitationText = T(baseInv),
                MailBody = T(baseMail)
            };
        }
    }

    /// <summary>
    /// Reads and writes the settings file in the data directory passed in. The file names used are
    /// "w2007-communication-settings.xml", the same name plus ".bak" for the previous version, plus
    /// ".tmp" while writing, and plus a ".BESCHAEDIGT-" timestamp suffix for a set-aside damaged
    /// file.
    /// </summary>
    internal static class W2007CommunicationStorage
    {
        /// <summary>
        /// Returns settings that have already been normalized. A missing main file gives defaults
        /// without writing anything to disk and without looking at the ".bak" copy. A main file
        /// that cannot be read is replaced by the backup when the backup can be read. If both fail,
        /// an InvalidDataException carries both error messages and uses the backup failure as its
        /// inner exception.
        /// </summary>
        public static W2007CommunicationSettings Load(string dataDirectory)
        {
            string path = Path.Combine(dataDirectory, "w2007-communication-settings.xml");
            if (!File.Exists(path))
            {
                W2007CommunicationSettings defaults = new W2007CommunicationSettings();
                // The defaults are normalized here so that a first start already sees the three
                // built-in templates.
                defaults.Normalize();
                return defaults;
            }
            // Any exception from Deserialize leads to the backup path. That includes a file over
            // the size limit, XML that cannot be parsed, and a null result.
            try { return Deserialize(path); }
            catch (Exception first)
            {
                string backup = path + ".bak";
                try
                {
                    // The backup is read first, so the main file is renamed only when there is
                    // something valid to restore.
                    W2007CommunicationSettings restored = Deserialize(backup);
                    // Moves the damaged file aside instead of deleting it. The suffix uses the
                    // format yyyyMMdd-HHmmss-fffffff, with seven fractional-second digits, so
                    // repeated recoveries get distinct names.
                    File.Move(path, path + ".BESCHAEDIGT-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff"));
                    // Copies rather than moves, so the ".bak" file stays in place as a fallback.
                    // If this Copy or the Move above throws, the combined InvalidDataException is
                    // raised even though the backup itself was readable.
                    File.Copy(backup, path, true);
                    return restored;
                }
                catch (Exception second) { throw new InvalidDataException("Kommunikationseinstellungen und Sicherheitskopie sind nicht lesbar. Hauptdatei: " + first.Message + " | Sicherheitskopie: " + second.Message, second); }
            }
        }

        /// <summary>
        /// Shared by the main-file read and the backup read. It checks that the file exists and its
        /// size, then deserializes and normalizes. Any failure becomes an exception, and Load
        /// relies on that exception to decide whether to recover.
        /// </summary>
        private static W2007CommunicationSettings Deserialize(string path)
        {
            // The explicit check gives a FileNotFoundException with a clear message and the path.
            // That matters mostly for a missing ".bak" file during recovery.
            if (!File.Exists(path)) throw new FileNotFoundException("Datei fehlt.", path);
            // The limit of 4194304 bytes is 4 × 1024 × 1024, the 4 MB named in the message. The
            // size is checked before parsing starts.
            if (new FileInfo(path).Length > 4194304L) throw new InvalidDataException("Kommunikationseinstellungen sind groesser als 4 MB.");
            XmlSerializer serializer = new XmlSerializer(typeof(W2007CommunicationSettings));
            // Opened read-only with FileShare.Read, so other readers can open the file at the same
            // time but no writer can.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                W2007CommunicationSettings value = serializer.Deserialize(stream) as W2007CommunicationSettings;
                // A null result counts as damage, so Load tries the backup instead of returning
                // null.
                if (value == null) throw new InvalidDataException("Kommunikationseinstellungen sind leer.");
                // Values from an edited or older file are brought back within the rules before the
                // caller sees them.
                value.Normalize();
                return value;
            }
        }

        /// <summary>
        /// Normalizes the object passed in, in place, so the caller's instance reflects the stored
        /// state afterwards. A null argument saves a fresh default object. The new content is
        /// written to ".tmp" first and only then takes the place of the main file, so the main file
        /// is never left half written. The previous main file becomes ".bak", which is what Load
        /// recovers from.
        /// </summary>
        public static void Save(string dataDirectory, W2007CommunicationSettings settings)
        {
            if (settings == null) settings = new W2007CommunicationSettings();
            settings.Normalize();
            // Creates the directory when it is missing and does nothing when it already exists.
            Directory.CreateDirectory(dataDirectory);
            string path = Path.Combine(dataDirectory, "w2007-communication-settings.xml");
            string temp = path + ".tmp";
            XmlSerializer serializer = new XmlSerializer(typeof(W2007CommunicationSettings));
            // FileMode.Create truncates a ".tmp" file left over from an earlier save that was cut
            // short. FileShare.None keeps other processes out while it is being written.
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                serializer.Serialize(stream, settings);
            // File.Replace needs an existing destination, so the very first save moves the temp
            // file into place instead. A first save therefore creates no ".bak" file. With the
            // last argument true, Replace ignores metadata merge errors.
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak", true);
            else
                File.Move(temp, path);
        }
    }
}
