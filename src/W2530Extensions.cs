/*
 * Provides four independent helpers for the program's Windows Forms interface: a fixed translation
 * table with navigation numbering, a dialog and splash-screen button for the crest and rights
 * notice, a loader for the images in the left and right logo slots, and a calculator for reporting
 * periods. The translation lookup T is the shared piece: the crest dialog, the splash button and
 * the path builder all pass German source texts through it. T falls back to the German text when
 * no entry exists. The logo loader and the period calculator share no state with the rest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SchiesssportManagerW {
    /// <summary>
    /// Translates menu and notice texts and builds numbered breadcrumb paths for section titles,
    /// with German as the source language.
    /// </summary>
    internal static class W2530Navigation {
        /// <summary>
        /// Each constant value is also a key in Words, so passing a constant to T yields its
        /// translated form.
        /// </summary>
        internal const string Work = "1 Arbeiten";
        internal const string Settings = "2 Grunddaten, Einstellungen und Verwaltung";
        internal const string Appearance = "2.2.1 Darstellung, Sprache und Bedienung";
        internal const string Data = "2.2.2 Daten, Sicherung und Austausch";
        internal const string Clubs = "2.2.3 Vereine, Logos und Kommunikation";
        internal const string System = "2.2.4 System, Lizenz und Wartung";
        internal const string CrestInfo = "Wappen-Info";
        /// <summary>
        /// Maps each German source text to exactly eight forms. Index 0 repeats the key, so
        /// language 0 returns the text unchanged. Ordinal comparison means a key must match
        /// character for character, including case and typographic punctuation.
        /// </summary>
        private static readonly Dictionary<string,string[]> Words =
            new Dictionary<string,string[]>(StringComparer.Ordinal) {
            {"Wettkampf anlegen und bearbeiten", new[]{"Wettkampf anlegen und bearbeiten","Создать и редактировать соревнование","Create and edit competition","Wedstrijd aanmaken en bewerken","Créer et modifier une compétition","Crear y editar una competición","Criar e editar uma competição","Δημιουργία και επεξεργασία αγώνα"}},
            {"Mitglieder, Starts und Meldungen", new[]{"Mitglieder, Starts und Meldungen","Члены, старты и заявки","Members, starts and registrations","Leden, starts en inschrijvingen","Membres, départs et inscriptions","Socios, participaciones e inscripciones","Membros, participações e inscrições","Μέλη, συμμετοχές και δηλώσεις"}},
            {"Ergebnisse und Auswertungen", new[]{"Ergebnisse und Auswertungen","Результаты и анализ","Results and evaluations","Resultaten en evaluaties","Résultats et évaluations","Resultados y evaluaciones","Resultados e avaliações","Αποτελέσματα και αξιολογήσεις"}},
            {"Katalogzentrum", new[]{"Katalogzentrum","Центр каталогов","Catalogue centre","Cataloguscentrum","Centre des catalogues","Centro de catálogos","Centro de catálogos","Κέντρο καταλόγων"}},
            {"M-Daten, Import und Export", new[]{"M-Daten, Import und Export","Данные M, импорт и экспорт","M data, import and export","M-gegevens, import en export","Données M, importation et exportation","Datos M, importación y exportación","Dados M, importação e exportação","Δεδομένα M, εισαγωγή και εξαγωγή"}},
            {"Wettkampf abschließen und sichern", new[]{"Wettkampf abschließen und sichern","Завершить соревнование и создать копию","Complete and back up competition","Wedstrijd afsluiten en back-up maken","Clôturer et sauvegarder la compétition","Finalizar y guardar una copia de seguridad de la competición","Concluir e fazer cópia de segurança da competição","Ολοκλήρωση και αντίγραφο ασφαλείας αγώνα"}},
            {"Druck, PDF und CSV", new[]{"Druck, PDF und CSV","Печать, PDF и CSV","Print, PDF and CSV","Afdrukken, PDF en CSV","Impression, PDF et CSV","Impresión, PDF y CSV","Impressão, PDF e CSV","Εκτύπωση, PDF και CSV"}},
            {"Einladungen und Vereinskommunikation", new[]{"Einladungen und Vereinskommunikation","Приглашения и связь с клубами","Invitations and club communication","Uitnodigingen en verenigingscommunicatie","Invitations et communication des clubs","Invitaciones y comunicación con clubes","Convites e comunicação com clubes","Προσκλήσεις και επικοινωνία συλλόγων"}},
            {"Verwaltung", new[]{"Verwaltung","Управление","Administration","Beheer","Administration","Administración","Administração","Διαχείριση"}},
            {"Urkunden erstellen", new[]{"Urkunden erstellen","Создать дипломы","Create certificates","Oorkonden maken","Créer des diplômes","Crear certificados","Criar certificados","Δημιουργία διπλωμάτων"}},
            {"Hilfe und Dokumentation", new[]{"Hilfe und Dokumentation","Помощь и документация","Help and documentation","Hulp en documentatie","Aide et documentation","Ayuda y documentación","Ajuda e documentação","Βοήθεια και τεκμηρίωση"}},
            {"Kundendaten und Lizenzverwaltung", new[]{"Kundendaten und Lizenzverwaltung","Данные клиента и управление лицензией","Customer details and licence management","Klantgegevens en licentiebeheer","Coordonnées et gestion de licence","Datos del cliente y gestión de licencia","Dados do cliente e gestão de licença","Στοιχεία πελάτη και διαχείριση άδειας"}},
            {"Vorhandene Lizenzdatei verwalten", new[]{"Vorhandene Lizenzdatei verwalten","Управление имеющимся файлом лицензии","Manage existing licence file","Bestaand licentiebestand beheren","Gérer le fichier de licence existant","Gestionar el archivo de licencia existente","Gerir o ficheiro de licença existente","Διαχείριση υπάρχοντος αρχείου άδειας"}},
            {"Die Vollversion ist bereits freigeschaltet. Hier verwaltest du deine Kundendaten. Eine erneute Freischaltung ist nicht erforderlich.", new[]{"Die Vollversion ist bereits freigeschaltet. Hier verwaltest du deine Kundendaten. Eine erneute Freischaltung ist nicht erforderlich.","Полная версия уже активирована. Здесь можно изменить данные клиента. Повторная активация не требуется.","The full version is already activated. Manage your customer details here. No further activation is required.","De volledige versie is al geactiveerd. Hier beheer je je klantgegevens. Opnieuw activeren is niet nodig.","La version complète est déjà activée. Gérez ici vos coordonnées. Aucune nouvelle activation n’est nécessaire.","La versión completa ya está activada. Aquí puede gestionar sus datos de cliente. No se necesita una nueva activación.","A versão completa já está ativada. Gira aqui os seus dados de cliente. Não é necessária uma nova ativação.","Η πλήρης έκδοση είναι ήδη ενεργοποιημένη. Διαχειριστείτε εδώ τα στοιχεία πελάτη. Δεν απαιτείται νέα ενεργοποίηση."}},
            {"1 Arbeiten", new[]{"1 Arbeiten","1 Работа","1 Work","1 Werken","1 Travailler","1 Trabajar","1 Trabalhar","1 Εργασία"}},
            {"2 Grunddaten, Einstellungen und Verwaltung", new[]{"2 Grunddaten, Einstellungen und Verwaltung","2 Основные данные, настройки и управление","2 Master data, settings and administration","2 Stamgegevens, instellingen en beheer","2 Données de base, réglages et administration","2 Datos maestros, ajustes y administración","2 Dados de base, definições e administração","2 Βασικά δεδομένα, ρυθμίσεις και διαχείριση"}},
            {"2.2.1 Darstellung, Sprache und Bedienung", new[]{"2.2.1 Darstellung, Sprache und Bedienung","2.2.1 Вид, язык и управление","2.2.1 Appearance, language and controls","2.2.1 Weergave, taal en bediening","2.2.1 Affichage, langue et commandes","2.2.1 Apariencia, idioma y manejo","2.2.1 Aspeto, idioma e utilização","2.2.1 Εμφάνιση, γλώσσα και χειρισμός"}},
            {"2.2.2 Daten, Sicherung und Austausch", new[]{"2.2.2 Daten, Sicherung und Austausch","2.2.2 Данные, резервные копии и обмен","2.2.2 Data, backup and exchange","2.2.2 Gegevens, back-up en uitwisseling","2.2.2 Données, sauvegarde et échange","2.2.2 Datos, copia de seguridad e intercambio","2.2.2 Dados, cópia de segurança e intercâmbio","2.2.2 Δεδομένα, αντίγραφα ασφαλείας και ανταλλαγή"}},
            {"2.2.3 Vereine, Logos und Kommunikation", new[]{"2.2.3 Vereine, Logos und Kommunikation","2.2.3 Клубы, логотипы и связь","2.2.3 Clubs, logos and communication","2.2.3 Verenigingen, logo’s en communicatie","2.2.3 Clubs, logos et communication","2.2.3 Clubes, logotipos y comunicación","2.2.3 Clubes, logótipos e comunicação","2.2.3 Σύλλογοι, λογότυπα και επικοινωνία"}},
            {"2.2.4 System, Lizenz und Wartung", new[]{"2.2.4 System, Lizenz und Wartung","2.2.4 Система, лицензия и обслуживание","2.2.4 System, licence and maintenance","2.2.4 Systeem, licentie en onderhoud","2.2.4 Système, licence et maintenance","2.2.4 Sistema, licencia y mantenimiento","2.2.4 Sistema, licença e manutenção","2.2.4 Σύστημα, άδεια και συντήρηση"}},
            {"Einstellungen und Verwaltung", new[]{"Einstellungen und Verwaltung","Настройки и управление","Settings and administration","Instellingen en beheer","Réglages et administration","Ajustes y administración","Definições e administração","Ρυθμίσεις και διαχείριση"}},
            {"Druck, PDF, CSV und Urkunden", new[]{"Druck, PDF, CSV und Urkunden","Печать, PDF, CSV и дипломы","Print, PDF, CSV and certificates","Afdrukken, PDF, CSV en oorkonden","Impression, PDF, CSV et diplômes","Impresión, PDF, CSV y certificados","Impressão, PDF, CSV e certificados","Εκτύπωση, PDF, CSV και διπλώματα"}},
            {"Menü und Online-Updates", new[]{"Menü und Online-Updates","Меню и онлайн-обновления","Menu and online updates","Menu en online-updates","Menu et mises à jour en ligne","Menú y actualizaciones en línea","Menu e atualizações online","Μενού και διαδικτυακές ενημερώσεις"}},
            {"Arbeit zuerst; Grunddaten und Einstellungen stehen darunter.", new[]{"Arbeit zuerst; Grunddaten und Einstellungen stehen darunter.","Работа сверху; основные данные и настройки ниже.","Work first; master data and settings are below.","Werken bovenaan; stamgegevens en instellingen eronder.","Le travail d’abord ; les données de base et réglages sont en dessous.","El trabajo primero; los datos maestros y ajustes están debajo.","O trabalho primeiro; os dados de base e definições ficam abaixo.","Πρώτα η εργασία· τα βασικά δεδομένα και οι ρυθμίσεις βρίσκονται παρακάτω."}},
            {"Wappen-Info", new[]{"Wappen-Info","О гербе","Coat of arms info","Wapeninformatie","Informations sur les armoiries","Información del escudo","Informações do brasão","Πληροφορίες θυρεού"}},
            {"Zum Wappen und zu den Nutzungsrechten", new[]{"Zum Wappen und zu den Nutzungsrechten","О гербе и правах использования","About the coat of arms and usage rights","Over het wapen en de gebruiksrechten","À propos des armoiries et des droits d’utilisation","Sobre el escudo y los derechos de uso","Sobre o brasão e os direitos de utilização","Σχετικά με τον θυρεό και τα δικαιώματα χρήσης"}},
            {"Das Fenridor-Wappen kennzeichnet die Programme von Fenridor-Software. Es ist kein Vereins- oder Verbandslogo des Anwenders.", new[]{"Das Fenridor-Wappen kennzeichnet die Programme von Fenridor-Software. Es ist kein Vereins- oder Verbandslogo des Anwenders.","Герб Fenridor обозначает программы Fenridor-Software. Он не является логотипом клуба или федерации пользователя.","The Fenridor coat of arms identifies Fenridor-Software programs. It is separate from the user’s club or federation logo.","Het wapen Fenridor markeert de programma’s van Fenridor-Software. Het staat los van het verenigings- of bondslogo van de gebruiker.","Les armoiries Fenridor identifient les programmes de Fenridor-Software. Elles sont distinctes du logo du club ou de la fédération de l’utilisateur.","El escudo Fenridor identifica los programas de Fenridor-Software. Es independiente del logotipo del club o federación del usuario.","O brasão Fenridor identifica os programas da Fenridor-Software. É independente do logótipo do clube ou federação do utilizador.","Ο θυρεός Fenridor αναγνωρίζει τα προγράμματα της Fenridor-Software. Είναι ανεξάρτητος από το λογότυπο του συλλόγου ή της ομοσπονδίας του χρήστη."}},
            {"Copyright und Nutzung", new[]{"Copyright und Nutzung","Авторские права и использование","Copyright and use","Auteursrecht en gebruik","Droits d’auteur et utilisation","Derechos de autor y uso","Direitos de autor e utilização","Πνευματικά δικαιώματα και χρήση"}},
            {"© Rechte vorbehalten. Die Rechte an Wappen, Logos und Grafiken verbleiben bei ihren jeweiligen Rechteinhabern.", new[]{"© Rechte vorbehalten. Die Rechte an Wappen, Logos und Grafiken verbleiben bei ihren jeweiligen Rechteinhabern.","© Все права защищены. Права на гербы, логотипы и графику принадлежат соответствующим правообладателям.","© All rights reserved. Rights to coats of arms, logos and graphics remain with their respective rights holders.","© Alle rechten voorbehouden. Rechten op wapens, logo’s en afbeeldingen blijven bij hun respectieve rechthebbenden.","© Tous droits réservés. Les droits sur les armoiries, logos et illustrations restent à leurs titulaires respectifs.","© Todos los derechos reservados. Los derechos de los escudos, logotipos y gráficos pertenecen a sus respectivos titulares.","© Todos os direitos reservados. Os direitos sobre brasões, logótipos e imagens pertencem aos respetivos titulares.","© Με επιφύλαξη παντός δικαιώματος. Τα δικαιώματα θυρεών, λογοτύπων και γραφικών παραμένουν στους αντίστοιχους δικαιούχους."}},
            {"Ohne vorherige Zustimmung der jeweiligen Rechteinhaber ist das Kopieren, Verändern, Verbreiten, Veröffentlichen oder sonstige Verwenden geschützter Grafiken nicht gestattet. Die Anzeige erteilt keine Nutzungslizenz. Gesetzlich erlaubte Nutzungen bleiben unberührt. Rechtswidrige Nutzungen können zivilrechtlich verfolgt und, soweit die gesetzlichen Voraussetzungen vorliegen, strafrechtlich angezeigt werden.", new[]{"Ohne vorherige Zustimmung der jeweiligen Rechteinhaber ist das Kopieren, Verändern, Verbreiten, Veröffentlichen oder sonstige Verwenden geschützter Grafiken nicht gestattet. Die Anzeige erteilt keine Nutzungslizenz. Gesetzlich erlaubte Nutzungen bleiben unberührt. Rechtswidrige Nutzungen können zivilrechtlich verfolgt und, soweit die gesetzlichen Voraussetzungen vorliegen, strafrechtlich angezeigt werden.","Без предварительного согласия соответствующих правообладателей копирование, изменение, распространение, публикация и иное использование защищённой графики не разрешены. Показ не предоставляет лицензию на использование. Использование, разрешённое законом, не ограничивается. Неправомерное использование может повлечь гражданско-правовое преследование и, при наличии предусмотренных законом оснований, заявление о преступлении.","Protected graphics may not be copied, modified, distributed, published or otherwise used without prior permission from the respective rights holders. Display does not grant a licence. Uses permitted by law remain unaffected. Unlawful use may lead to civil action and, where the statutory requirements are met, a criminal complaint.","Beschermde afbeeldingen mogen niet zonder voorafgaande toestemming van de betreffende rechthebbenden worden gekopieerd, gewijzigd, verspreid, gepubliceerd of anderszins gebruikt. Weergave verleent geen gebruikslicentie. Wettelijk toegestaan gebruik blijft onverlet. Onrechtmatig gebruik kan civielrechtelijk worden vervolgd en, indien aan de wettelijke voorwaarden is voldaan, worden aangegeven.","La copie, modification, diffusion, publication ou autre utilisation des illustrations protégées nécessite l’accord préalable des titulaires des droits. L’affichage n’accorde aucune licence. Les utilisations autorisées par la loi restent permises. Une utilisation illicite peut donner lieu à une action civile et, lorsque les conditions légales sont réunies, à une plainte pénale.","No se permite copiar, modificar, distribuir, publicar ni utilizar de otro modo los gráficos protegidos sin el permiso previo de los titulares de los derechos. La visualización no concede una licencia. Los usos permitidos por la ley no se ven afectados. Los usos ilícitos pueden dar lugar a acciones civiles y, cuando se cumplan los requisitos legales, a una denuncia penal.","Não é permitido copiar, alterar, distribuir, publicar ou utilizar de outra forma os gráficos protegidos sem autorização prévia dos respetivos titulares. A apresentação não concede uma licença. As utilizações permitidas por lei não são afetadas. A utilização ilícita pode dar origem a ações cíveis e, quando se verifiquem os requisitos legais, a denúncia criminal.","Δεν επιτρέπεται η αντιγραφή, τροποποίηση, διανομή, δημοσίευση ή άλλη χρήση προστατευόμενων γραφικών χωρίς προηγούμενη άδεια των αντίστοιχων δικαιούχων. Η προβολή δεν χορηγεί άδεια χρήσης. Οι χρήσεις που επιτρέπονται από τον νόμο παραμένουν ανεπηρέαστες. Η παράνομη χρήση μπορεί να οδηγήσει σε αστικές ενέργειες και, εφόσον πληρούνται οι νόμιμες προϋποθέσεις, σε ποινική καταγγελία."}}
        };
        /// <summary>
        /// Uses the current UI language index and returns the input itself when there is no entry,
        /// so callers never get null back for non-null text.
        /// </summary>
        internal static string T(string text) { string v; return TryTranslate(text, W500Localization.CurrentIndex, out v) ? v : text; }
        /// <summary>
        /// Returns false and sets translated to null when text is null or has no entry; otherwise
        /// it picks the form for the given language index.
        /// </summary>
        internal static bool TryTranslate(string text, int language, out string translated) {
            translated = null;
            string[] forms;
            if (text == null || !Words.TryGetValue(text, out forms)) return false;
            // Clamps the index into 0..7 so an out-of-range language cannot throw. For example, -1
            // gives form 0 (German) and 12 gives form 7.
            translated = forms[Math.Max(0, Math.Min(7, language))];
            return true;
        }
        /// <summary>
        /// Reverse lookup that turns a displayed text in any of the eight languages back into its
        /// German key. Text found in no entry, including null, is returned as it came in.
        /// </summary>
        internal static string Canonical(string text) {
            // Scans every form of every entry, so the cost grows with table size. If a form
            // appeared in several entries, the first one enumerated would win.
            foreach (KeyValuePair<string,string[]> p in Words)
                if (p.Value.Contains(text, StringComparer.Ordinal)) return p.Key;
            return text;
        }
        /// <summary>
        /// Maps a navigation target name to its menu number. The eight work targets get 1.1 to 1.8
        /// from their position in the array, so "output" becomes "1.5".
        /// </summary>
        internal static string Number(string target) {
            int index = Array.IndexOf(new[]{
                "main","analysis","nominations","mobile","output","certificates","finish","communications"}, target);
            if (index >= 0) return "1." + (index + 1);
            // Only "catalog" and "administration" have fixed numbers outside the work list. Every
            // other value, including null or an unknown name, falls through to "2.3".
            if (target == "catalog") return "2.1";
            return target == "administration" ? "2.2" : "2.3";
        }
        /// <summary>
        /// Builds a breadcrumb of the form "parent  ›  title", renumbering older section prefixes
        /// to the current scheme before the title is translated.
        /// </summary>
        internal static string Path(string title) {
            // Titles already in the 2.2.x scheme have their own table entries, so they are
            // translated directly with T and always placed under the settings root.
            if (title.StartsWith("2.2.", StringComparison.Ordinal))
                return T(Settings) + "  ›  " + T(title);
            // The root is chosen from the title as it came in, before renumbering. A title
            // starting "9.0 X" therefore still counts as a system page even though it becomes "2.2
            // X".
            bool system = title.StartsWith("4.", StringComparison.Ordinal) || title.StartsWith("9.", StringComparison.Ordinal) || title.StartsWith("11.", StringComparison.Ordinal);
            string t = title;
            // The two arrays are parallel: the prefix at index i is replaced by the prefix at the
            // same index. Each prefix ends with a space, so "11.0 X" cannot be mistaken for a "1."
            // prefix.
            string[] oldPrefixes = {"2.0 ", "3.0 ", "4.0 ", "5.0 ", "6.0 ", "7.0 ", "9.0 ", "11.0 "};
            string[] newPrefixes = {"1.3 ", "1.2 ", "2.1 ", "1.4 ", "1.7 ", "1.5 ", "2.2 ", "2.3 "};
            // Stops at the first match, so at most one prefix is rewritten. For example, "3.0 X"
            // becomes "1.2 X", while a title with none of these prefixes keeps its text.
            for (int i = 0; i < oldPrefixes.Length; i++)
                if (t.StartsWith(oldPrefixes[i], StringComparison.Ordinal)) { t = newPrefixes[i] + t.Substring(oldPrefixes[i].Length); break; }
            // Example: "5.0 X" is not a system title, so the result is the translated work root,
            // then "  ›  ", then the program translation of "1.4 X".
            return T(system ? Settings : Work) + "  ›  " + W500Localization.ProgramText(t);
        }
    }
    /// <summary>
    /// Shows the crest and rights notice as a modal dialog, and adds a button and hover tooltips
    /// that lead to it from a splash form.
    /// </summary>
    internal static class W2530CrestInfo {
        /// <summary>
        /// These German texts are also keys in the navigation table, so T can translate them. If a
        /// text is edited here, its key there must be edited to match or T will return the German
        /// text unchanged.
        /// </summary>
        private const string Intro="Das Fenridor-Wappen kennzeichnet die Programme von Fenridor-Software. Es ist kein Vereins- oder Verbandslogo des Anwenders.";
        private const string Copyright="© Rechte vorbehalten. Die Rechte an Wappen, Logos und Grafiken verbleiben bei ihren jeweiligen Rechteinhabern.";
        private const string Rights="Ohne vorherige Zustimmung der jeweiligen Rechteinhaber ist das Kopieren, Verändern, Verbreiten, Veröffentlichen oder sonstige Verwenden geschützter Grafiken nicht gestattet. Die Anzeige erteilt keine Nutzungslizenz. Gesetzlich erlaubte Nutzungen bleiben unberührt. Rechtswidrige Nutzungen können zivilrechtlich verfolgt und, soweit die gesetzlichen Voraussetzungen vorliegen, strafrechtlich angezeigt werden.";
        /// <summary>
        /// Builds, shows and disposes a fresh dialog on each call. The method returns only after
        /// the user closes it.
        /// </summary>
        internal static void Show(IWin32Window owner) {
            using(Form form=new Form{Text=W2530Navigation.T("Wappen-Info"),Size=new Size(760,700),MinimumSize=new Size(540,520),StartPosition=FormStartPosition.CenterParent, AutoScaleMode=AutoScaleMode.Dpi}) {
            // The crest image stays loaded for the whole time the dialog is shown, because the
            // paint handler draws it. It is disposed when this block ends, after the modal call
            // returns.
            using(Image image = W2300StartupBranding.Load("SchiesssportManagerW.W2300.CrestWhite.png")) {
            // One column with four rows: crest, heading, scrolling text and close button. Every
            // control is given the same marker tag because its text is already translated here.
            TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(20),Tag = "NO_LOCALIZE;NO_NUMBER"};
            // Fixed heights of 215 and 38 pixels for the crest and heading rows, then the text row
            // takes all remaining height, and the button row is fixed at 48 pixels.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,215));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            // The image is assigned and then cleared, so the PictureBox paints nothing itself. The
            // crest is drawn only by the Paint handler below.
            PictureBox crest=new PictureBox{Dock=DockStyle.Fill,Image=image,SizeMode=PictureBoxSizeMode.Zoom,AllowDrop=false,ContextMenuStrip=new ContextMenuStrip(),AccessibleName="Fenridor-Software",Tag="NO_LOCALIZE;NO_NUMBER"}; crest.Image=null;
            W2300StartupBranding branding=new W2300StartupBranding();
            // Draws the crest in a 190 by 205 rectangle, 4 pixels from the top and centred
            // horizontally, tinted with the current theme's text colour. For a 680-pixel-wide box,
            // the left edge is (680 − 190) / 2 = 245.
            crest.Paint+=(sender,e)=>branding.DrawCrest(e.Graphics,image,new RectangleF((crest.Width-190)/2f,4,190,205),W400ThemeManager.Current.Text);
            // The branding helper lives as long as the form, because the paint handler keeps using
            // it until the dialog closes.
            form.Disposed+=(a,b)=>branding.Dispose();
            panel.Controls.Add(crest,0,0);
            Label copyright=new Label{Text=W2530Navigation.T("Copyright und Nutzung"),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",13,FontStyle.Bold),Tag="NO_LOCALIZE;NO_NUMBER"};
            panel.Controls.Add(copyright,0,1);
            TextBox text=new TextBox{Text=W2530Navigation.T(Intro)+Environment.NewLine+Environment.NewLine+W2530Navigation.T("Copyright und Nutzung")+Environment.NewLine+W2530Navigation.T(Copyright)+Environment.NewLine+Environment.NewLine+W2530Navigation.T(Rights),ReadOnly=true,Multiline=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,Font=new Font("Segoe UI",11),Tag="NO_LOCALIZE;NO_NUMBER"};
            panel.Controls.Add(text,0,2);
            // The Cancel result together with the CancelButton setting below lets both the button
            // and the Esc key close the dialog.
            Button close=new Button{Text=W500Localization.ProgramText("← Zurück"),Dock=DockStyle.Fill,DialogResult=DialogResult.Cancel,Tag="NO_LOCALIZE;NO_NUMBER"};
            panel.Controls.Add(close,0,3);
            form.Controls.Add(panel);form.CancelButton=close;
            // Shows the form modally, owned by the given window, through the theme manager.
            W400ThemeManager.ShowDialogPrepared(form,owner);
            }
        } }
        private static string TCopyright()
        { return W2530Navigation.T("Zum Wappen und zu den Nutzungsrechten")+Environment.NewLine+W2530Navigation.T(Copyright); }
        /// <summary>
        /// Adds a crest-info button to a splash form and returns it. Clicking it calls the supplied
        /// action instead of opening the dialog directly, so the caller decides what happens.
        /// </summary>
        internal static Button AddSplashButton(Form form,Action show) {
            Button b=new Button{Text=W2530Navigation.T("Wappen-Info"),Name="W2530CrestInfo",AutoSize=true,MinimumSize=new Size(100,34),FlatStyle=FlatStyle.Flat,Tag="NO_LOCALIZE;NO_NUMBER"};
            b.Click+=(a,c)=>show();
            form.Controls.Add(b);
            b.AccessibleDescription=TCopyright();
            // The button is pinned to the top-left corner. The same position is applied again on
            // every resize, so layout changes on the form do not move it.
            Action position=()=>b.Location=new Point(18,14);
            form.SizeChanged+=(a,c)=>position();
            position();
            // A long initial delay of 1.2 seconds keeps the tooltip from flashing during ordinary
            // mouse movement, and the 14-second pop delay leaves time to read it.
            ToolTip tips=new ToolTip{InitialDelay=1200,ReshowDelay=300,AutoPopDelay=14000};
            tips.SetToolTip(b,TCopyright());
            // Remembers whether the pointer was in a crest zone on the last move, so the form
            // tooltip changes only when the pointer crosses a boundary.
            bool overCrest=false;
            form.MouseMove+=(sender,e)=>{
                // The zones are bands from 5.5% to 36% of the client height at the outer 18% on
                // either side. For a 1000 by 600 client, that is y between 33 and 216 with x below
                // 180 or above 820.
                bool inside=e.Y>form.ClientSize.Height*.055f&&e.Y<form.ClientSize.Height*.36f
                    &&(e.X<form.ClientSize.Width*.18f||e.X>form.ClientSize.Width*.82f);
                if(inside==overCrest) return;
                overCrest=inside;
                // An empty string clears the form's tooltip when the pointer leaves a zone.
                tips.SetToolTip(form,inside?TCopyright():"");
            };
            // The ToolTip is not a control on the form, so it is disposed explicitly along with
            // the form.
            form.Disposed+=(a,c)=>tips.Dispose();
            return b;
        }
    }
    /// <summary>
    /// Supplies images for the left and right logo slots from licence data or from image files.
    /// </summary>
    internal static class W1703LogoImages {
        /// <summary>
        /// Recognises the three reserved marker strings that stand for logos held in memory rather
        /// than file paths. The match is exact and case-sensitive.
        /// </summary>
        internal static bool IsLicensePath(string path) { return string.Equals(path, "@W1-LIZENZLOGO-LINKS-RAM@", StringComparison.Ordinal) || string.Equals(path, "@W1-LIZENZLOGO-RECHTS-RAM@", StringComparison.Ordinal) || string.Equals(path, "@W1-LIZENZLOGO-RAM@", StringComparison.Ordinal); }
        /// <summary>
        /// Returns null when no image can be produced, including on any exception, so callers must
        /// treat null as an empty slot.
        /// </summary>
        internal static Image LoadForSlot(bool left, string path) {
            // Licence logos take priority over any path. Fixed licence logos apply to both slots,
            // a signed logo only to the right slot (the operator precedence reads A || (!left &&
            // B)), and a marker path to whichever slot it is given for.
            try { if (W6320Activation.HasLicenseFixedLogos || !left && W6320Activation.HasSignedLogo) return W6320Activation.CreateInMemoryLogoImage(left); if (IsLicensePath(path)) return W6320Activation.CreateInMemoryLogoImage(left);
                // The file image is copied into a new Bitmap and the loaded one is disposed.
                // Image.FromFile keeps the file locked until disposal, and the copy avoids that.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null; using(Image loaded=Image.FromFile(path)) return new Bitmap(loaded); }
            catch { return null; }
        }
    }
    /// <summary>
    /// Works out a selected date range and an equally long comparison range just before it.
    /// </summary>
    internal static class WDevelopmentPeriods {
        /// <summary>
        /// The selection index that means a user-chosen range. It is handled in Resolve before any
        /// month lookup.
        /// </summary>
        internal const int CustomIndex = 4;
        /// <summary>
        /// Maps selections 0 to 3 to 1, 3, 6 and 12 months. Any other value, including the custom
        /// index 4, throws.
        /// </summary>
        internal static int MonthsForSelection(int selection) {
            switch(selection) {case 0:return 1;case 1:return 3;case 2:return 6;case 3:return 12;default:throw new ArgumentOutOfRangeException("selection");}
        }
        /// <summary>
        /// Returns four dates: selected start, selected end, comparison start and comparison end,
        /// all without time of day.
        /// </summary>
        internal static DateTime[] Resolve(int selection, DateTime today, DateTime customFrom, DateTime customTo) {
            if(selection==CustomIndex){
                // Times are dropped and reversed bounds are swapped, so the arguments can be given
                // in either order.
                DateTime from=customFrom.Date,to=customTo.Date;if(from>to){DateTime swap=from;from=to;to=swap;}
                // The day count includes both ends. A 10-day range starting on day d gets a
                // comparison range covering the 10 days from d − 10 to d − 1.
                int days=(to-from).Days+1;return new[]{from,to,from.AddDays(-days),from.AddDays(-1)};
            }
            // Month ranges end with the last complete month, so the current month is excluded
            // whatever today's day is.
            int months=MonthsForSelection(selection);DateTime firstOfMonth=new DateTime(today.Year,today.Month,1);
            DateTime selectedFrom=firstOfMonth.AddMonths(-months);
            // With selection 1 (three months) and today in month M, the selection runs from the
            // first of M−3 to the last day of M−1. The comparison covers the three months before
            // that, ending the day before the selection starts.
            return new[]{selectedFrom,firstOfMonth.AddDays(-1),selectedFrom.AddMonths(-months),selectedFrom.AddDays(-1)};
        }
    }
}
