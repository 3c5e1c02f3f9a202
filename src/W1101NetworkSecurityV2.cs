/*
 * Provides two parts of a W2 workstation's link to W1: a lookup that turns German status and error
 * messages into seven other languages, and a lease that decides whether W2 still holds W1
 * authorization and may write. The translator tries a whole-message match first, then a few
 * patterned messages that carry runtime numbers or trailing details. The lease runs no timer of
 * its own. Callers report verified connections, disconnects and revocations, and the properties
 * compute the current state from a tick clock each time they are read, including a one-hour grace
 * period.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SchiesssportManagerW
{
    /// <summary>
    /// German text is both the lookup key and the source language, so a message translates only if
    /// the caller's German string matches a key character for character (ordinal comparison,
    /// including dashes and the middle dot).
    /// </summary>
    internal static class W1101NetworkText
    {
        /// <summary>
        /// Status template whose {0} and {1} placeholders also appear in every translation;
        /// TryTranslate matches concrete counts with a regex that must keep this exact wording.
        /// </summary>
        private const string ConnectedTemplate = "W1-SERVER AKTIV · {0} von {1} W2-Arbeitsplätzen angemeldet";
        /// <summary>
        /// Prefix followed by a variable German reason; only this prefix is translated, and the
        /// rest is appended unchanged.
        /// </summary>
        private const string DemoBindingScopePrefix = "Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: ";

        /// <summary>
        /// Position in this array selects the translation column. German at 0 has no column because
        /// it is the key itself, so ru at 1 reads column 0 of each row, and el at 7 reads column 6.
        /// </summary>
        private static readonly string[] Languages = { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
        /// <summary>
        /// Each row maps a German message to exactly seven translations in the order ru, en, nl,
        /// fr, es, pt, el; a row with fewer entries would throw IndexOutOfRangeException for the
        /// later languages.
        /// </summary>
        private static readonly Dictionary<string, string[]> Text = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            { "Keine Ergebnisänderungen; aktueller Serverstand übernommen.", new string[]{ "Изменений результатов нет; загружены актуальные данные сервера.", "No result changes; current server data loaded.", "Geen resultaatwijzigingen; actuele servergegevens overgenomen.", "Aucune modification des résultats ; données actuelles du serveur récupérées.", "Sin cambios en los resultados; se han cargado los datos actuales del servidor.", "Sem alterações nos resultados; foram carregados os dados atuais do servidor.", "Δεν υπάρχουν αλλαγές στα αποτελέσματα· φορτώθηκαν τα τρέχοντα δεδομένα του διακομιστή." } },
            { "W1-Lizenz deaktiviert – W2-Freigaben gesperrt.", new string[]{ "Лицензия W1 деактивирована — доступ W2 заблокирован.", "W1 license deactivated – W2 access blocked.", "W1-licentie gedeactiveerd – W2-toegang geblokkeerd.", "Licence W1 désactivée – accès W2 bloqué.", "Licencia W1 desactivada: acceso W2 bloqueado.", "Licença W1 desativada – acesso W2 bloqueado.", "Η άδεια W1 απενεργοποιήθηκε – η πρόσβαση W2 αποκλείστηκε." } },
            { "W1-Lizenz deaktiviert – W2-Freigabe gesperrt.", new string[]{ "Лицензия W1 деактивирована — доступ W2 заблокирован.", "W1 license deactivated – W2 access blocked.", "W1-licentie gedeactiveerd – W2-toegang geblokkeerd.", "Licence W1 désactivée – accès W2 bloqué.", "Licencia W1 desactivada: acceso W2 bloqueado.", "Licença W1 desativada – acesso W2 bloqueado.", "Η άδεια W1 απενεργοποιήθηκε – η πρόσβαση W2 αποκλείστηκε." } },
            { "W2 wartet auf die verifizierte Freigabe von W1 – Eingaben gesperrt.", new string[]{ "W2 ожидает проверенного разрешения W1 — ввод заблокирован.", "W2 is waiting for verified W1 authorization – input blocked.", "W2 wacht op geverifieerde toestemming van W1 – invoer geblokkeerd.", "W2 attend l’autorisation vérifiée de W1 – saisie bloquée.", "W2 espera la autorización verificada de W1: entrada bloqueada.", "W2 aguarda a autorização verificada de W1 – introdução bloqueada.", "Το W2 αναμένει επαληθευμένη εξουσιοδότηση W1 – η εισαγωγή έχει αποκλειστεί." } },
            { "VERBINDUNG ZU W1 VERLOREN – Eingaben pausiert; automatische Wiederverbindung läuft.", new string[]{ "СВЯЗЬ С W1 ПОТЕРЯНА — ввод приостановлен; выполняется автоматическое подключение.", "W1 CONNECTION LOST – input paused; reconnecting automatically.", "VERBINDING MET W1 VERLOREN – invoer gepauzeerd; automatisch opnieuw verbinden.", "CONNEXION W1 PERDUE – saisie suspendue ; reconnexion automatique en cours.", "CONEXIÓN CON W1 PERDIDA: entrada pausada; reconexión automática en curso.", "LIGAÇÃO A W1 PERDIDA – introdução suspensa; a restabelecer automaticamente.", "ΧΑΘΗΚΕ Η ΣΥΝΔΕΣΗ W1 – η εισαγωγή ανεστάλη· αυτόματη επανασύνδεση σε εξέλιξη." } },
            { "W2 abgemeldet – ohne W1 sind Eingaben gesperrt.", new string[]{ "W2 отключён — без W1 ввод заблокирован.", "W2 signed out – input requires W1.", "W2 afgemeld – invoer vereist W1.", "W2 déconnecté – la saisie nécessite W1.", "W2 desconectado: la entrada requiere W1.", "W2 desligado – a introdução requer W1.", "Το W2 αποσυνδέθηκε – η εισαγωγή απαιτεί W1." } },
            { "W2 benötigt den Arbeitsplatz-Code von W1 und eine erreichbare W1. W2 kann nicht allein starten.", new string[]{ "W2 требуется код рабочего места W1 и доступный W1. W2 не запускается отдельно.", "W2 needs the workstation code from W1 and a reachable W1. W2 cannot start on its own.", "W2 heeft de werkplekcode van W1 en een bereikbare W1 nodig. W2 kan niet zelfstandig starten.", "W2 nécessite le code de poste de W1 et un W1 accessible. W2 ne peut pas démarrer seul.", "W2 necesita el código de puesto de W1 y un W1 accesible. W2 no puede iniciarse solo.", "W2 precisa do código de posto de W1 e de um W1 acessível. W2 não pode iniciar sozinho.", "Το W2 χρειάζεται τον κωδικό σταθμού του W1 και προσβάσιμο W1. Το W2 δεν ξεκινά αυτόνομα." } },
            { "W2 kann nicht allein starten. Bitte W1 starten und die Netzwerkverbindung prüfen.", new string[]{ "W2 не запускается отдельно. Запустите W1 и проверьте сетевое соединение.", "W2 cannot start on its own. Start W1 and check the network connection.", "W2 kan niet zelfstandig starten. Start W1 en controleer de netwerkverbinding.", "W2 ne peut pas démarrer seul. Démarrez W1 et vérifiez la connexion réseau.", "W2 no puede iniciarse solo. Inicie W1 y compruebe la conexión de red.", "W2 não pode iniciar sozinho. Inicie W1 e verifique a ligação de rede.", "Το W2 δεν ξεκινά αυτόνομα. Εκκινήστε το W1 και ελέγξτε τη σύνδεση δικτύου." } },
            { "W1 hat die Lizenz deaktiviert. Die W2-Vollfreigabe ist sofort beendet; die 60-Minuten-Frist gilt hier nicht.", new string[]{ "W1 деактивировал лицензию. Полный доступ W2 прекращён немедленно; срок 60 минут здесь не действует.", "W1 has deactivated the license. W2 full access ends immediately; the 60-minute period does not apply.", "W1 heeft de licentie gedeactiveerd. Volledige W2-toegang eindigt direct; de termijn van 60 minuten geldt hier niet.", "W1 a désactivé la licence. L’accès complet W2 cesse immédiatement ; le délai de 60 minutes ne s’applique pas.", "W1 ha desactivado la licencia. El acceso completo de W2 termina inmediatamente; no se aplica el plazo de 60 minutos.", "W1 desativou a licença. O acesso completo de W2 termina imediatamente; o prazo de 60 minutos não se aplica.", "Το W1 απενεργοποίησε την άδεια. Η πλήρης πρόσβαση W2 λήγει αμέσως· δεν ισχύει η περίοδος 60 λεπτών." } },
            { "W2 kann keine W1-Serverrolle übernehmen.", new string[]{ "W2 не может выполнять роль сервера W1.", "W2 cannot take the W1 server role.", "W2 kan de W1-serverrol niet overnemen.", "W2 ne peut pas assumer le rôle serveur W1.", "W2 no puede asumir el rol de servidor W1.", "W2 não pode assumir a função de servidor W1.", "Το W2 δεν μπορεί να αναλάβει τον ρόλο διακομιστή W1." } },
            { "Diesen Rechner zuerst über „Mit vorhandener W1 verbinden“ als W2 einrichten.", new string[]{ "Сначала настройте этот компьютер как W2 через «Подключиться к существующему W1».", "First set up this computer as W2 using “Connect to an existing W1”.", "Stel deze computer eerst als W2 in via ‘Verbinden met bestaande W1’.", "Configurez d’abord cet ordinateur comme W2 via « Se connecter à un W1 existant ».", "Configure primero este equipo como W2 mediante «Conectar con un W1 existente».", "Configure primeiro este computador como W2 através de «Ligar a um W1 existente».", "Ρυθμίστε πρώτα αυτόν τον υπολογιστή ως W2 μέσω «Σύνδεση με υπάρχον W1»." } },
            { "Eine Verbindung als W2 setzt die Arbeitsplatzrolle W2 voraus.", new string[]{ "Для подключения как W2 требуется роль рабочего места W2.", "Connecting as W2 requires the W2 workstation role.", "Verbinden als W2 vereist de W2-werkplekrol.", "La connexion en tant que W2 nécessite le rôle de poste W2.", "La conexión como W2 requiere el rol de puesto W2.", "A ligação como W2 requer a função de posto W2.", "Η σύνδεση ως W2 απαιτεί τον ρόλο σταθμού W2." } },
            { "Ein Arbeitsplatz-Code wird ausschließlich auf W2 eingelesen.", new string[]{ "Код рабочего места вводится только на W2.", "A workstation code is entered only on W2.", "Een werkplekcode wordt uitsluitend op W2 ingevoerd.", "Un code de poste est saisi uniquement sur W2.", "El código de puesto se introduce únicamente en W2.", "O código de posto é introduzido apenas em W2.", "Ο κωδικός σταθμού εισάγεται μόνο στο W2." } },
            { "Diese W1-Freigabe enthält keinen zusätzlichen W2-Arbeitsplatz.", new string[]{ "Эта лицензия W1 не включает дополнительные рабочие места W2.", "This W1 authorization includes no additional W2 workstation.", "Deze W1-toestemming bevat geen extra W2-werkplek.", "Cette autorisation W1 ne comprend aucun poste W2 supplémentaire.", "Esta autorización W1 no incluye ningún puesto W2 adicional.", "Esta autorização W1 não inclui postos W2 adicionais.", "Αυτή η εξουσιοδότηση W1 δεν περιλαμβάνει πρόσθετο σταθμό W2." } },
            { "Die W1-Lizenz wurde deaktiviert. W2-Freigaben bleiben gesperrt.", new string[]{ "Лицензия W1 деактивирована. Доступ W2 остаётся заблокированным.", "The W1 license was deactivated. W2 access remains blocked.", "De W1-licentie is gedeactiveerd. W2-toegang blijft geblokkeerd.", "La licence W1 a été désactivée. L’accès W2 reste bloqué.", "La licencia W1 se ha desactivado. El acceso W2 sigue bloqueado.", "A licença W1 foi desativada. O acesso W2 permanece bloqueado.", "Η άδεια W1 απενεργοποιήθηκε. Η πρόσβαση W2 παραμένει αποκλεισμένη." } },
            { "Die signierte W1-Freischaltung ist unvollständig.", new string[]{ "Подписанная активация W1 неполна.", "The signed W1 activation is incomplete.", "De ondertekende W1-activering is onvolledig.", "L’activation W1 signée est incomplète.", "La activación firmada de W1 está incompleta.", "A ativação assinada de W1 está incompleta.", "Η υπογεγραμμένη ενεργοποίηση W1 είναι ελλιπής." } },
            { "W1 besitzt keine gültige Netzwerkfreigabe.", new string[]{ "W1 не имеет действительного сетевого разрешения.", "W1 has no valid network authorization.", "W1 heeft geen geldige netwerktoestemming.", "W1 ne dispose d’aucune autorisation réseau valide.", "W1 no tiene una autorización de red válida.", "W1 não tem uma autorização de rede válida.", "Το W1 δεν διαθέτει έγκυρη εξουσιοδότηση δικτύου." } },
            { "Die 45-Tage-Demo von W1 ist abgelaufen.", new string[]{ "45-дневная демоверсия W1 истекла.", "The W1 45-day demo has expired.", "De 45-daagse W1-demo is verlopen.", "La démo W1 de 45 jours a expiré.", "La demo de 45 días de W1 ha caducado.", "A demonstração de 45 dias de W1 expirou.", "Η δοκιμή 45 ημερών του W1 έληξε." } },
            { "Die W1-Freigabe fehlt.", new string[]{ "Отсутствует разрешение W1.", "The W1 authorization is missing.", "De W1-toestemming ontbreekt.", "L’autorisation W1 est absente.", "Falta la autorización de W1.", "Falta a autorização de W1.", "Λείπει η εξουσιοδότηση W1." } },
            { "Die verifizierte W1-Freigabe hat ein unbekanntes Format.", new string[]{ "Проверенное разрешение W1 имеет неизвестный формат.", "The verified W1 authorization has an unknown format.", "De geverifieerde W1-toestemming heeft een onbekend formaat.", "L’autorisation W1 vérifiée possède un format inconnu.", "La autorización W1 verificada tiene un formato desconocido.", "A autorização W1 verificada tem um formato desconhecido.", "Η επαληθευμένη εξουσιοδότηση W1 έχει άγνωστη μορφή." } },
            { "Der W1-Sitzungsschlüssel ist ungültig.", new string[]{ "Ключ сеанса W1 недействителен.", "The W1 session key is invalid.", "De W1-sessiesleutel is ongeldig.", "La clé de session W1 est invalide.", "La clave de sesión W1 no es válida.", "A chave de sessão W1 é inválida.", "Το κλειδί συνεδρίας W1 είναι μη έγκυρο." } },
            { "Die W1-Arbeitsplatzfreigabe ist ungültig.", new string[]{ "Разрешение рабочего места W1 недействительно.", "The W1 workstation authorization is invalid.", "De W1-werkplektoestemming is ongeldig.", "L’autorisation de poste W1 est invalide.", "La autorización de puesto W1 no es válida.", "A autorização de posto W1 é inválida.", "Η εξουσιοδότηση σταθμού W1 είναι μη έγκυρη." } },
            { "Die 45-Tage-Freigabe von W1 ist abgelaufen oder ungültig.", new string[]{ "45-дневное разрешение W1 истекло или недействительно.", "The W1 45-day authorization has expired or is invalid.", "De 45-daagse W1-toestemming is verlopen of ongeldig.", "L’autorisation W1 de 45 jours a expiré ou est invalide.", "La autorización W1 de 45 días ha caducado o no es válida.", "A autorização W1 de 45 dias expirou ou é inválida.", "Η εξουσιοδότηση 45 ημερών του W1 έληξε ή είναι μη έγκυρη." } },
            { "Die WLIZ von W1 konnte nicht verifiziert werden.", new string[]{ "Не удалось проверить WLIZ от W1.", "The WLIZ from W1 could not be verified.", "De WLIZ van W1 kon niet worden geverifieerd.", "La WLIZ de W1 n’a pas pu être vérifiée.", "No se pudo verificar la WLIZ de W1.", "Não foi possível verificar a WLIZ de W1.", "Δεν ήταν δυνατή η επαλήθευση της WLIZ του W1." } },
            { "Die Netzfreigabe stimmt nicht mit der signierten WLIZ überein.", new string[]{ "Сетевое разрешение не соответствует подписанной WLIZ.", "The network authorization does not match the signed WLIZ.", "De netwerktoestemming komt niet overeen met de ondertekende WLIZ.", "L’autorisation réseau ne correspond pas à la WLIZ signée.", "La autorización de red no coincide con la WLIZ firmada.", "A autorização de rede não corresponde à WLIZ assinada.", "Η εξουσιοδότηση δικτύου δεν αντιστοιχεί στην υπογεγραμμένη WLIZ." } },
            { DemoBindingScopePrefix, new string[]{ "Не удалось перенести существующую привязку демоверсии в полную версию: ", "The existing demo workstation binding could not be carried into the full version: ", "De bestaande demowerkplekbinding kon niet naar de volledige versie worden overgezet: ", "L’association du poste de démonstration n’a pas pu être conservée dans la version complète : ", "No se pudo conservar la vinculación del puesto de demo en la versión completa: ", "Não foi possível manter a associação do posto de demonstração na versão completa: ", "Δεν ήταν δυνατή η διατήρηση της σύνδεσης του δοκιμαστικού σταθμού στην πλήρη έκδοση: " } },
            { ConnectedTemplate, new string[]{ "СЕРВЕР W1 АКТИВЕН · подключено рабочих мест W2: {0} из {1}", "W1 SERVER ACTIVE · {0} of {1} W2 workstations connected", "W1-SERVER ACTIEF · {0} van {1} W2-werkplekken verbonden", "SERVEUR W1 ACTIF · {0} postes W2 connectés sur {1}", "SERVIDOR W1 ACTIVO · {0} de {1} puestos W2 conectados", "SERVIDOR W1 ATIVO · {0} de {1} postos W2 ligados", "ΔΙΑΚΟΜΙΣΤΗΣ W1 ΕΝΕΡΓΟΣ · συνδεδεμένοι σταθμοί W2: {0} από {1}" } }
        };

        /// <summary>
        /// Returns true when the text is recognized, with result set to the translation, or to the
        /// unchanged text for German. On false, result still holds the original text, so callers
        /// can display it either way.
        /// </summary>
        internal static bool TryTranslate(string text, string language, out string result)
        {
            result = text;
            // Null or empty text is never recognized, and result stays as passed in.
            if (string.IsNullOrEmpty(text)) return false;
            // A null language defaults to German. The code is lowercased invariantly, so EN works,
            // but region codes such as en-US are not found and give -1.
            int index = Array.IndexOf(Languages, (language ?? "de").ToLowerInvariant());
            // German (0) and unknown languages (-1) both keep the German text; the return value
            // then only reports whether the message is a known key.
            if (index <= 0) return Text.ContainsKey(text);
            string[] parts;
            // An exact whole-message match is tried before any pattern.
            if (Text.TryGetValue(text, out parts))
            {
                result = parts[index - 1];
                return true;
            }
            // Diese wenigen Berichte enthalten Laufdaten; Vorlage übersetzen,
            // dynamischen deutschen Rest streng bis zum Trennzeichen übernehmen.
            System.Text.RegularExpressions.Match connectedMatch =
                System.Text.RegularExpressions.Regex.Match(text, @"^W1-SERVER AKTIV · ([0-9]+) von ([0-9]+) W2-Arbeitsplätzen angemeldet$");
            if (connectedMatch.Success)
            {
                // Example: 'W1-SERVER AKTIV · 2 von 5 W2-Arbeitsplätzen angemeldet' in en becomes
                // 'W1 SERVER ACTIVE · 2 of 5 W2 workstations connected', with both digit groups
                // copied as captured.
                result = string.Format(Text[ConnectedTemplate][index - 1], connectedMatch.Groups[1].Value, connectedMatch.Groups[2].Value);
                return true;
            }
            // Ordinal prefix check; the German remainder after the prefix is appended
            // untranslated.
            if (text.StartsWith(DemoBindingScopePrefix, StringComparison.Ordinal))
            {
                result = Text[DemoBindingScopePrefix][index - 1] +
                    text.Substring(DemoBindingScopePrefix.Length);
                return true;
            }
            // Handles messages built as a known headline, a blank line, then further text. The
            // headline must be non-empty (firstBreak > 0) and must match a key exactly.
            int firstBreak = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (firstBreak > 0 && Text.TryGetValue(text.Substring(0, firstBreak), out parts))
            {
                string meldung;
                // Recursive call on the tail, which may contain further blank-line sections. Its
                // return value is ignored because an unrecognized tail still comes back as the
                // original text.
                TryTranslate(text.Substring(firstBreak + 4), language, out meldung);
                result = parts[index - 1] + "\r\n\r\n" + meldung;
                // Returns true once the headline has matched, even if the tail stayed German.
                return true;
            }
            // No rule matched, and result still holds the original text.
            return false;
        }
    }

    /// <summary>
    /// Authorization state of a W2 client. Writes need a live verified connection, while
    /// authorization survives a disconnect for up to 3600 seconds after the last verification and
    /// ends at once on revocation.
    /// </summary>
    internal sealed class W1101ClientLease
    {
        /// <summary>
        /// Tick source read on every GraceRemaining call and in MarkVerifiedConnection; frequency
        /// is its ticks per second.
        /// </summary>
        private readonly Func<long> readClock;
        private readonly long frequency;
        /// <summary>
        /// Clock reading at the most recent MarkVerifiedConnection; the grace countdown starts
        /// here, not at the disconnect.
        /// </summary>
        private long lastVerified;
        /// <summary>
        /// False until the first verified connection; while false, every query reports no
        /// authorization.
        /// </summary>
        private bool everVerified;
        private bool connected;
        /// <summary>
        /// Stays true until the next MarkVerifiedConnection; MarkDisconnected does not clear it.
        /// </summary>
        private bool revoked;

        /// <summary>
        /// The default uses Stopwatch timestamps and Stopwatch.Frequency.
        /// </summary>
        internal W1101ClientLease() : this(Stopwatch.GetTimestamp, Stopwatch.Frequency) { }

        internal W1101ClientLease(Func<long> clock, long ticksPerSecond)
        {
            // A non-positive frequency is rejected because GraceRemaining divides by it.
            if (clock == null || ticksPerSecond <= 0) throw new ArgumentException("Ungültige Netzwerkzeitquelle.");
            readClock = clock;
            frequency = ticksPerSecond;
        }

        internal bool Revoked { get { return revoked; } }
        /// <summary>
        /// False during the grace period even when AuthorizationAvailable is true, so input pauses
        /// while authorization lives on.
        /// </summary>
        internal bool WritesAllowed { get { return connected && !revoked; } }
        internal bool AuthorizationAvailable
        {
            // Requires a past verification, no revocation, and either a live connection or some
            // grace left.
            get { return !revoked && everVerified && (connected || GraceRemaining > TimeSpan.Zero); }
        }
        internal TimeSpan GraceRemaining
        {
            get
            {
                if (!everVerified || revoked) return TimeSpan.Zero;
                // While connected, the full hour is reported; the countdown only runs after
                // MarkDisconnected.
                if (connected) return TimeSpan.FromSeconds(3600);
                // Decimal arithmetic keeps the tick difference exact without long overflow, and a
                // reading behind lastVerified counts as zero elapsed. Example at 10,000,000 ticks
                // per second: 18,000,000,000 ticks since verification is 1800 seconds elapsed.
                decimal elapsed = Math.Max(0m, (decimal)readClock() - lastVerified) / frequency;
                // Leaves 3600 minus elapsed seconds (1800 in the example) and clamps at zero once
                // more than 3600 seconds have passed.
                return TimeSpan.FromSeconds((double)Math.Max(0m, 3600m - elapsed));
            }
        }

        /// <summary>
        /// Call on every verified contact with W1: it restarts the grace reference and lifts any
        /// earlier revocation.
        /// </summary>
        internal void MarkVerifiedConnection()
        {
            lastVerified = readClock();
            everVerified = true;
            connected = true;
            revoked = false;
        }

        internal void MarkDisconnected()
        {
            // lastVerified is kept, so the remaining grace is measured from the last verification;
            // if that was 50 minutes ago, only 10 minutes are left.
            connected = false;
        }

        /// <summary>
        /// Ends authorization at once, with no grace; only a later MarkVerifiedConnection restores
        /// it.
        /// </summary>
        internal void Revoke()
        {
            revoked = true;
            connected = false;
        }
    }

}
