/*
 * Builds a multilingual development-history dialog whose texts come from a static table keyed by
 * language code, with the "de" entry as the fallback. TextFor turns one language's entry into
 * three levels of detail: a short summary, a longer overview, and the milestone list joined into
 * one text. CreateForm places those three levels on tab pages below a notice label and above a
 * close button. Show builds the form for W500Localization.CurrentLanguage, passes it to
 * W400ThemeManager.ShowDialogPrepared and disposes it afterwards. No state changes after type
 * initialization, and each CreateForm call creates new controls and fonts, which the form releases
 * when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Static holder with no instance state; the only shared data is the read-only Copies table.
    /// Callers use four entry points: MenuText for a menu caption, TextFor for raw text at a given
    /// level, CreateForm for an unshown form, and Show for the complete build-show-dispose
    /// sequence.
    /// </summary>
    internal static class W2510History
    {
        /// <summary>
        /// One language's complete set of dialog texts. It has plain fields that are filled only by
        /// the object initializers inside Copies, and nothing in this class assigns them
        /// afterwards, so a Copy can be treated as fixed once the type is initialized.
        /// </summary>
        private sealed class Copy
        {
            /// <summary>
            /// Used twice: as the start of the window caption in CreateForm and as the value of
            /// MenuText.
            /// </summary>
            internal string Title;
            /// <summary>
            /// Caption of the dialog's only button.
            /// </summary>
            internal string Close;
            /// <summary>
            /// Shown in the label above the tabs; CreateForm appends a second line with a fixed
            /// version label, so this text should not end with its own line break.
            /// </summary>
            internal string Notice;
            /// <summary>
            /// Level 0 text for TextFor and the first tab. Paragraphs are separated by "\n\n",
            /// which CreateForm converts to "\r\n\r\n" before display.
            /// </summary>
            internal string Short;
            /// <summary>
            /// Level 1 text for TextFor and the second tab; the longest prose block, with
            /// paragraphs also separated by "\n\n".
            /// </summary>
            internal string Standard;
            /// <summary>
            /// Tab captions in level order 0, 1, 2. CreateForm indexes positions 0 to 2 without a
            /// length check, so every entry needs at least three captions; each of the eight
            /// entries in Copies has exactly three. The same strings also become the text boxes'
            /// AccessibleName.
            /// </summary>
            internal string[] Tabs;
            /// <summary>
            /// Each entry is a heading line, a "\n", and then a description. TextFor keeps the
            /// array order exactly as written, with no sorting, and joins the entries with a blank
            /// line, so the order here is the order shown on the third tab.
            /// </summary>
            internal string[] Milestones;
        }
        /// <summary>
        /// Keyed by language code with StringComparer.OrdinalIgnoreCase, so "EN" and "en" find the
        /// same entry, but a regional code such as "en-US" matches nothing and falls back. There
        /// are eight entries: de, en, nl, fr, es, pt, ru and el. The "de" key must stay, because
        /// ForLanguage indexes it directly as the fallback, and without it every unknown language
        /// would throw KeyNotFoundException. The field cannot be reassigned, but the dictionary
        /// itself is mutable; nothing in this class adds or removes entries after initialization.
        /// </summary>
        private static readonly Dictionary<string, Copy> Copies = new Dictionary<string, Copy>(StringComparer.OrdinalIgnoreCase)
        {
            { "de", new Copy {
                Title="Entwicklungshistorie",
                Close="Schließen",
                Notice="„Ich“ bedeutet hier: der Entwickler. Frühe Datumsangaben stammen aus der erhaltenen Chronik. Versionsnummern wurden mehrfach neu geordnet.",
                Short="Der frühe Ansatz war einfach: Wettkämpfe anlegen, Teilnehmer erfassen und Ranglisten ausgeben. Das beschreibt der früheste erhaltene Historieneintrag zu W-1.0.0 vom 09.07.2026.\n\nDaraus entstand eine Windows-Anwendung für Vereine: mit Mitgliedern, Disziplinen, Ergebnissen, Urkunden, Sicherungen, mehreren Arbeitsplätzen und dem Dateiaustausch mit M. M bleibt die verwandte Android-App für persönliche Trainingsdaten.\n\nW-2.5.0.0 ergänzte den freiwilligen OneDrive-Abgleich mit Vorschau, Zusammenführen und Backup. W-2.5.1.0 ergänzt eine kompakte Historie, die einheitliche Versionsanzeige, die vier Kernformate und die abschaltbare Spracheingabe als Goodie ohne zugesicherte Funktion.",
                Standard="Beginn: Aus dem frühen Dreischritt Wettkampf – Teilnehmer – Rangliste wuchs im Juli 2026 die Vereins- und Wettkampfverwaltung. Die erhaltene Chronik nennt Excel-Meldungen, Mitglieder und Starts, freie Disziplinen, Urkunden, automatische Sicherungen und das lokale Vereinsverzeichnis. Das ursprüngliche Startdatum außerhalb dieser Belege ist nicht gesichert.\n\nAusbau: Im August und September folgten Leistungsentwicklung, klarere Navigation und Feldhilfe, mehr Sprachen, Druck- und Darstellungskorrekturen sowie der Betrieb mehrerer Arbeitsplätze im lokalen Vereinsnetz. Datenprüfung, Wiederherstellung und Schutz vor widersprüchlichen Änderungen wurden schrittweise verstärkt. Handbücher und Flyer erhielten einen eigenen signierten Aktualisierungsweg. Ältere Versionsreihen bleiben erhalten; ihre Nummern allein geben keine zeitliche Reihenfolge an.\n\nJüngere Stände: W-2.1.0.3 erweiterte den bewussten Dateiaustausch mit M und die Auswertungszeiträume. W-2.2.0.0 und W-2.3.0.0 entwickelten den Vorspann, Updateablauf und die Arbeitsplatzverbindung weiter. W-2.5.0.0 ergänzte optionales OneDrive: Vorschau, eigene Konfliktentscheidung und Sicherung vor der Übernahme. Programmupdates kommen weiterhin über die Homepage.\n\nDieser Stand W-2.5.1.0 ergänzt die verständliche Historie, einheitliche Versionsangaben und formatabhängige Export-/Importwege für XLSX, CSV, JSON und PDF. Sprache ist ein abschaltbares Goodie ohne zugesicherte Funktion. Eine technische Prüfung ersetzt keine Prüfung an echten Windows-Rechnern und mit Microsoft-Konten.",
                Tabs=new[]{"Kurz","Überblick","Meilensteine"},
                Milestones=new[]{
                    "09.07.2026 · W-1.0.0\nFrühester erhaltener Historieneintrag: Wettkampf anlegen, Teilnehmer erfassen und Ranglisten ausgeben. Der tatsächliche Projektbeginn ist damit nicht unabhängig bewiesen.",
                    "12.–16.07.2026 · W-1.5.0 bis W-4.0.0\nExcel-Meldungen, Mitglieder und Starts, freie Disziplinen, Urkunden, Sicherungen, Vereinsverzeichnis und feste Feldkennungen erscheinen in der Chronik.",
                    "27.07.–14.08.2026 · ältere W-B-/W-1.8-/W-2.0-Reihen\nVereinszuordnung, Leistungszentrum, Katalogzentrum, Hilfe, Dokumente und Bedienoberfläche werden ausgebaut.",
                    "21.–30.08.2026 · ältere W-2.1-/W-2.3-Reihe, intern 6.x\nLokaler Mehrplatzbetrieb, Datensicherheit und Darstellung werden schrittweise überarbeitet. Diese historische Nummernreihe ist von den späteren A02xxx-Bauten zu unterscheiden.",
                    "01.–08.09.2026 · ältere W-2.3.2.1 bis W-2.4.1.0, intern 6.x\nGriechisch, getrennte signierte Dokumentupdates, Reparatursicherung und geprüfte Katalogübernahme werden in der erhaltenen Chronik dokumentiert.",
                    "15.09.2026 · W-1.1.3.3 / A01133, intern 7.10.1133.0\nEin weiterer Versionsstrang ist durch ein eigenes Baujournal belegt. Frühere sichtbare Nummern werden nicht nachträglich umbenannt.",
                    "27.09.2026 · W-2.1.0.1 / A02101\nLesbarere Hilfe und Dokumentkarten sowie versionsneutrale Unterlagen in acht Sprachen.",
                    "28.09.2026 · W-2.1.0.3 / A02103\nErweiterter Dateiaustausch mit M: Vorschau, Revisionen, Rücknahmen und Konfliktentscheidungen. Einheitliche Auswertungszeiträume. A02102 wurde zuvor nach der Prüfung zurückgestellt und nicht ausgeliefert.",
                    "28.09.2026 · W-2.1.0.4 / A02104\nEin gesicherter Nachfolgeschlüssel ermöglicht neue signierte Dokumentupdates; gültige ältere Signaturen bleiben prüfbar.",
                    "28.09.2026 · W-2.2.0.0 / A02200 und W-2.3.0.0 / A02300\nWeiterentwickelter Vorspann, bestätigter Updateablauf, klare Fenster-Rückkehr und bewusste W1-/W2-Verbindung.",
                    "02.10.2026 · W-2.5.0.0 / A02500\nOptionaler OneDrive-Abgleich und Backup: Vorschau, Zusammenführen, einzelne Konfliktentscheidungen und Sicherung vor der Übernahme. Echte Microsoft- und Windows-Praxistests bleiben gesondert nötig.",
                    "W-2.5.1.0 · dieser Stand\nKompakte Entwicklungshistorie, einheitliche Versionsanzeige, XLSX/CSV/JSON/PDF mit formatabhängigen Importwegen und abschaltbare Sprache als Goodie."}}},
            { "en", new Copy {
                Title="Development history",
                Close="Close",
                Notice="“I” means the developer here. Early dates come from the retained chronicle. Version numbering was reorganised several times.",
                Short="The early approach was simple: create competitions, enter participants and produce rankings. The earliest retained history entry describes this for W-1.0.0 on 9 July 2026.\n\nIt grew into a Windows application for clubs, covering members, disciplines, results, certificates, backups, multiple workstations and file exchange with M. M remains the related Android app for personal training data.\n\nW-2.5.0.0 added optional OneDrive comparison, merging and backup. W-2.5.1.0 adds a compact history, consistent version labels, four core file formats and switchable voice input as an extra without guaranteed functionality.",
                Standard="Beginning: The early competition – participant – ranking workflow grew into club and competition management in July 2026. The retained chronicle records Excel registration, members and entries, custom disciplines, certificates, automatic backups and the local club directory. An original start date beyond this evidence is not established.\n\nExpansion: August and September brought performance development, clearer navigation and field help, more languages, printing and display improvements, and several workstations on the local club network. Data validation, recovery and protection against conflicting changes were strengthened step by step. Manuals and flyers gained their own signed update path. Earlier version series are retained; their numbers alone do not establish chronology.\n\nRecent versions: W-2.1.0.3 expanded deliberate file exchange with M and the analysis periods. W-2.2.0.0 and W-2.3.0.0 developed the startup screen, update process and workstation connections. W-2.5.0.0 added optional OneDrive previews, your own conflict decisions and backups before applying changes. Program updates still come through the homepage.\n\nThis W-2.5.1.0 version adds readable history, consistent version labels and format-specific export/import paths for XLSX, CSV, JSON and PDF. Voice is a switchable extra without guaranteed functionality. Technical checks do not replace tests on real Windows devices or with real Microsoft accounts.",
                Tabs=new[]{"Brief","Overview","Milestones"},
                Milestones=new[]{
                    "9 July 2026 · W-1.0.0\nEarliest retained history entry: create competitions, enter participants and produce rankings. This does not independently establish the actual project start.",
                    "12–16 July 2026 · W-1.5.0 to W-4.0.0\nExcel registration, members and entries, custom disciplines, certificates, backups, club directory and fixed field identifiers appear in the chronicle.",
                    "27 July–14 August 2026 · earlier W-B-/W-1.8-/W-2.0 series\nClub assignments, performance centre, catalogue centre, help, documents and interface are expanded.",
                    "21–30 August 2026 · earlier W-2.1-/W-2.3 series, internal 6.x\nLocal multi-workstation operation, data safety and display are improved step by step. This historical numbering differs from the later A02xxx builds.",
                    "1–8 September 2026 · earlier W-2.3.2.1 to W-2.4.1.0, internal 6.x\nGreek, separate signed document updates, repair backups and validated catalogue imports are recorded in the retained chronicle.",
                    "15 September 2026 · W-1.1.3.3 / A01133, internal 7.10.1133.0\nAnother version series is evidenced by its own build journal. Earlier visible versions are not renamed retrospectively.",
                    "27 September 2026 · W-2.1.0.1 / A02101\nMore readable help and document cards, with version-neutral documentation in eight languages.",
                    "28 September 2026 · W-2.1.0.3 / A02103\nExpanded file exchange with M: preview, revisions, withdrawals and conflict choices. Consistent analysis periods. A02102 was previously rejected after verification and was not delivered.",
                    "28 September 2026 · W-2.1.0.4 / A02104\nA retained successor key enables new signed document updates; valid earlier signatures remain verifiable.",
                    "28 September 2026 · W-2.2.0.0 / A02200 and W-2.3.0.0 / A02300\nDeveloped startup screen, confirmed update process, clear return to the calling window and deliberate W1/W2 connections.",
                    "2 October 2026 · W-2.5.0.0 / A02500\nOptional OneDrive sync and backup: preview, merging, individual conflict choices and backup before applying. Real Microsoft-account and Windows tests remain separately necessary.",
                    "W-2.5.1.0 · this version\nCompact development history, consistent version labels, XLSX/CSV/JSON/PDF with format-specific import paths and switchable voice as an extra."}}},
            { "nl", new Copy {
                Title="Ontwikkelingshistorie",
                Close="Sluiten",
                Notice="“Ik” betekent hier de ontwikkelaar. Vroege datums komen uit de bewaarde kroniek. Versienummers zijn meerdere keren opnieuw ingedeeld.",
                Short="Het eerste uitgangspunt was eenvoudig: wedstrijden aanmaken, deelnemers invoeren en ranglijsten maken. Dit staat bij W-1.0.0 in het vroegste bewaarde historie-item van 9 juli 2026.\n\nDaaruit groeide een Windows-programma voor verenigingen, met leden, disciplines, resultaten, oorkonden, back-ups, meerdere werkplekken en bestandsuitwisseling met M. M blijft de verwante Android-app voor persoonlijke trainingsgegevens.\n\nW-2.5.0.0 voegde optionele OneDrive-vergelijking, samenvoeging en back-up toe. W-2.5.1.0 voegt een compacte historie, uniforme versieaanduiding, vier kernformaten en uitschakelbare spraakinvoer als extra zonder gegarandeerde werking toe.",
                Standard="Begin: De eenvoudige stappen wedstrijd – deelnemers – ranglijst groeiden in juli 2026 uit tot verenigings- en wedstrijdbeheer. De bewaarde kroniek noemt Excel-aanmelding, leden en starts, eigen disciplines, oorkonden, automatische back-ups en een lokaal verenigingsregister. Een eerdere werkelijke startdatum is niet vastgesteld.\n\nUitbreiding: In augustus en september volgden prestatieontwikkeling, duidelijkere navigatie en veldhulp, meer talen, druk- en weergaveverbeteringen en meerdere werkplekken in het lokale verenigingsnetwerk. Gegevenscontrole, herstel en bescherming tegen tegenstrijdige wijzigingen zijn stapsgewijs versterkt. Handleidingen en folders kregen een eigen ondertekende updateweg. Oudere versiereeksen blijven bewaard; alleen het nummer bepaalt de volgorde niet.\n\nRecente versies: W-2.1.0.3 breidde de bewuste bestandsuitwisseling met M en de analyseperioden uit. W-2.2.0.0 en W-2.3.0.0 verbeterden het startscherm, de updates en de verbinding tussen werkplekken. W-2.5.0.0 voegde optioneel OneDrive met voorbeeld, eigen conflictkeuze en back-up vóór toepassing toe. Programma-updates komen nog steeds via de homepage.\n\nDeze W-2.5.1.0 voegt een begrijpelijke historie, uniforme versieaanduidingen en formaatafhankelijke export-/importwegen voor XLSX, CSV, JSON en PDF toe. Spraak is een uitschakelbare extra zonder gegarandeerde werking. Technische controles vervangen geen tests op echte Windows-apparaten of met echte Microsoft-accounts.",
                Tabs=new[]{"Kort","Overzicht","Mijlpalen"},
                Milestones=new[]{
                    "9 juli 2026 · W-1.0.0\nVroegste bewaarde historie-item: wedstrijden aanmaken, deelnemers invoeren en ranglijsten maken. Geen onafhankelijk bewijs van de werkelijke projectstart.",
                    "12–16 juli 2026 · W-1.5.0 tot W-4.0.0\nExcel-aanmelding, leden en starts, eigen disciplines, oorkonden, back-ups, verenigingsregister en vaste veldcodes verschijnen in de kroniek.",
                    "27 juli–14 augustus 2026 · oudere W-B-/W-1.8-/W-2.0-reeksen\nVerenigingstoewijzing, prestatiecentrum, cataloguscentrum, hulp, documenten en bediening worden uitgebreid.",
                    "21–30 augustus 2026 · oudere W-2.1-/W-2.3-reeks, intern 6.x\nLokaal gebruik met meerdere werkplekken, gegevensveiligheid en weergave worden verbeterd. Deze nummerreeks verschilt van de latere A02xxx-bouwen.",
                    "1–8 september 2026 · oudere W-2.3.2.1 tot W-2.4.1.0, intern 6.x\nGrieks, afzonderlijke ondertekende documentupdates, reparatieback-ups en gecontroleerde catalogusimport staan in de bewaarde kroniek.",
                    "15 september 2026 · W-1.1.3.3 / A01133, intern 7.10.1133.0\nEen andere versiereeks is met een eigen bouwverslag aangetoond. Oudere zichtbare nummers worden niet achteraf gewijzigd.",
                    "27 september 2026 · W-2.1.0.1 / A02101\nBeter leesbare hulp en documentkaarten, met versieneutrale documentatie in acht talen.",
                    "28 september 2026 · W-2.1.0.3 / A02103\nUitgebreide bestandsuitwisseling met M: voorbeeld, revisies, intrekkingen en conflictkeuzes. Vaste analyseperioden. A02102 werd na controle afgewezen en niet geleverd.",
                    "28 september 2026 · W-2.1.0.4 / A02104\nEen bewaarde opvolgerssleutel maakt nieuwe ondertekende documentupdates mogelijk; geldige oudere handtekeningen blijven controleerbaar.",
                    "28 september 2026 · W-2.2.0.0 / A02200 en W-2.3.0.0 / A02300\nVerbeterd startscherm, bevestigde updates, duidelijke terugkeer naar het vorige venster en bewuste W1/W2-verbinding.",
                    "2 oktober 2026 · W-2.5.0.0 / A02500\nOptionele OneDrive-synchronisatie en back-up: voorbeeld, samenvoegen, afzonderlijke conflictkeuzes en back-up vóór toepassing. Echte Microsoft- en Windows-tests blijven apart nodig.",
                    "W-2.5.1.0 · deze versie\nCompacte ontwikkelingshistorie, uniforme versieaanduidingen, XLSX/CSV/JSON/PDF met formaatafhankelijke import en uitschakelbare spraak als extra."}}},
            { "fr", new Copy {
                Title="Historique du développement",
                Close="Fermer",
                Notice="« Je » désigne ici le développeur. Les premières dates proviennent de la chronique conservée. La numérotation a été réorganisée plusieurs fois.",
                Short="L’approche initiale était simple : créer des compétitions, saisir les participants et produire des classements. C’est ce que décrit la plus ancienne entrée conservée, W-1.0.0 du 9 juillet 2026.\n\nElle est devenue une application Windows pour les clubs : membres, disciplines, résultats, diplômes, sauvegardes, postes multiples et échange de fichiers avec M. M reste l’application Android apparentée pour les données personnelles d’entraînement.\n\nW-2.5.0.0 a ajouté la comparaison, la fusion et la sauvegarde facultatives via OneDrive. W-2.5.1.0 ajoute un historique compact, une indication de version uniforme, quatre formats principaux et une saisie vocale désactivable, proposée comme supplément sans fonctionnement garanti.",
                Standard="Début : Le parcours compétition – participants – classement est devenu une gestion des clubs et compétitions en juillet 2026. La chronique conservée cite les inscriptions Excel, membres et départs, disciplines personnelles, diplômes, sauvegardes automatiques et annuaire local des clubs. Une date de début antérieure n’est pas établie.\n\nÉvolution : En août et septembre sont venus le suivi des performances, une navigation et une aide des champs plus claires, davantage de langues, des corrections d’impression et d’affichage et plusieurs postes sur le réseau local du club. Validation, restauration et protection contre les modifications contradictoires ont été renforcées progressivement. Manuels et dépliants ont obtenu une voie de mise à jour signée distincte. Les anciennes séries sont conservées ; leur numéro seul n’indique pas l’ordre chronologique.\n\nVersions récentes : W-2.1.0.3 a élargi l’échange volontaire de fichiers avec M et les périodes d’analyse. W-2.2.0.0 et W-2.3.0.0 ont amélioré le démarrage, les mises à jour et les connexions entre postes. W-2.5.0.0 a ajouté OneDrive facultatif avec aperçu, décision personnelle en cas de conflit et sauvegarde avant application. Les mises à jour du programme passent toujours par le site.\n\nCette version W-2.5.1.0 ajoute un historique lisible, une indication de version uniforme et des voies d’export/import adaptées aux formats XLSX, CSV, JSON et PDF. La voix est un supplément désactivable sans fonctionnement garanti. Les contrôles techniques ne remplacent pas les essais sur de vrais appareils Windows et comptes Microsoft.",
                Tabs=new[]{"Bref","Vue d’ensemble","Étapes"},
                Milestones=new[]{
                    "9 juillet 2026 · W-1.0.0\nPlus ancienne entrée conservée : créer des compétitions, saisir les participants et produire des classements. Elle ne prouve pas indépendamment le véritable début du projet.",
                    "12–16 juillet 2026 · W-1.5.0 à W-4.0.0\nInscriptions Excel, membres et départs, disciplines personnelles, diplômes, sauvegardes, annuaire des clubs et identifiants fixes des champs apparaissent dans la chronique.",
                    "27 juillet–14 août 2026 · anciennes séries W-B-/W-1.8-/W-2.0\nAffectation des clubs, centres de performance et de catalogue, aide, documents et interface sont développés.",
                    "21–30 août 2026 · ancienne série W-2.1-/W-2.3, interne 6.x\nFonctionnement local multiposte, sécurité des données et affichage sont améliorés. Cette numérotation diffère des constructions A02xxx ultérieures.",
                    "1–8 septembre 2026 · anciennes W-2.3.2.1 à W-2.4.1.0, interne 6.x\nGrec, mises à jour documentaires signées distinctes, sauvegarde de réparation et importation de catalogue validée sont documentés.",
                    "15 septembre 2026 · W-1.1.3.3 / A01133, interne 7.10.1133.0\nUne autre série est attestée par son propre journal de construction. Les anciens numéros visibles ne sont pas renommés rétroactivement.",
                    "27 septembre 2026 · W-2.1.0.1 / A02101\nAide et cartes documentaires plus lisibles, avec documentation indépendante de la version en huit langues.",
                    "28 septembre 2026 · W-2.1.0.3 / A02103\nÉchange élargi avec M : aperçu, révisions, retraits et décisions de conflit. Périodes d’analyse uniformes. A02102 avait été rejetée après contrôle et non livrée.",
                    "28 septembre 2026 · W-2.1.0.4 / A02104\nUne clé de remplacement conservée permet de nouvelles mises à jour documentaires signées ; les anciennes signatures valides restent vérifiables.",
                    "28 septembre 2026 · W-2.2.0.0 / A02200 et W-2.3.0.0 / A02300\nDémarrage amélioré, mise à jour confirmée, retour clair à la fenêtre appelante et connexion volontaire W1/W2.",
                    "2 octobre 2026 · W-2.5.0.0 / A02500\nOneDrive et sauvegarde facultatifs : aperçu, fusion, décisions individuelles et sauvegarde avant application. Les essais Windows et Microsoft réels restent nécessaires séparément.",
                    "W-2.5.1.0 · cette version\nHistorique compact, indication de version uniforme, XLSX/CSV/JSON/PDF avec import adapté au format et voix désactivable comme supplément."}}},
            { "es", new Copy {
                Title="Historial de desarrollo",
                Close="Cerrar",
                Notice="Aquí «yo» significa el desarrollador. Las fechas iniciales proceden de la crónica conservada. La numeración se reorganizó varias veces.",
                Short="El planteamiento inicial era sencillo: crear competiciones, registrar participantes y generar clasificaciones. Así lo describe la primera entrada conservada, W-1.0.0 del 9 de julio de 2026.\n\nDe ahí surgió una aplicación Windows para clubes: socios, disciplinas, resultados, diplomas, copias de seguridad, varios puestos e intercambio de archivos con M. M sigue siendo la aplicación Android relacionada para datos personales de entrenamiento.\n\nW-2.5.0.0 añadió comparación, fusión y copias opcionales con OneDrive. W-2.5.1.0 añade un historial compacto, una indicación uniforme de versión, cuatro formatos principales y entrada de voz desactivable como extra sin funcionamiento garantizado.",
                Standard="Inicio: La secuencia competición – participantes – clasificación pasó a ser gestión de clubes y competiciones en julio de 2026. La crónica conservada cita inscripciones Excel, socios y salidas, disciplinas propias, diplomas, copias automáticas y directorio local de clubes. No está establecida una fecha anterior de inicio real.\n\nAmpliación: En agosto y septiembre llegaron la evolución del rendimiento, navegación y ayuda de campos más claras, más idiomas, mejoras de impresión y visualización y varios puestos en la red local del club. Validación, restauración y protección frente a cambios contradictorios se reforzaron gradualmente. Manuales y folletos obtuvieron una vía propia de actualización firmada. Se mantienen las series anteriores; sus números por sí solos no indican la cronología.\n\nVersiones recientes: W-2.1.0.3 amplió el intercambio consciente de archivos con M y los periodos de análisis. W-2.2.0.0 y W-2.3.0.0 desarrollaron el inicio, las actualizaciones y la conexión entre puestos. W-2.5.0.0 añadió OneDrive opcional con vista previa, decisión propia ante conflictos y copia antes de aplicar cambios. Las actualizaciones del programa siguen llegando desde la web.\n\nEsta W-2.5.1.0 añade historial comprensible, versiones uniformes y vías de exportación/importación según el formato XLSX, CSV, JSON o PDF. La voz es un extra desactivable sin funcionamiento garantizado. Las comprobaciones técnicas no sustituyen las pruebas en dispositivos Windows y cuentas Microsoft reales.",
                Tabs=new[]{"Breve","Resumen","Hitos"},
                Milestones=new[]{
                    "9 de julio de 2026 · W-1.0.0\nPrimera entrada conservada: crear competiciones, registrar participantes y generar clasificaciones. No prueba de forma independiente el inicio real del proyecto.",
                    "12–16 de julio de 2026 · W-1.5.0 a W-4.0.0\nLa crónica incorpora inscripciones Excel, socios y salidas, disciplinas propias, diplomas, copias, directorio de clubes e identificadores fijos de campos.",
                    "27 de julio–14 de agosto de 2026 · series anteriores W-B-/W-1.8-/W-2.0\nSe amplían asignación de clubes, centro de rendimiento, catálogo, ayuda, documentos e interfaz.",
                    "21–30 de agosto de 2026 · serie anterior W-2.1-/W-2.3, interna 6.x\nMejoras graduales del funcionamiento local con varios puestos, seguridad y visualización. Esta serie difiere de las compilaciones A02xxx posteriores.",
                    "1–8 de septiembre de 2026 · anteriores W-2.3.2.1 a W-2.4.1.0, interna 6.x\nSe documentan griego, actualizaciones documentales firmadas separadas, copia de reparación e importación validada del catálogo.",
                    "15 de septiembre de 2026 · W-1.1.3.3 / A01133, interna 7.10.1133.0\nOtra serie consta en su propio registro de compilación. No se cambian retrospectivamente los números visibles anteriores.",
                    "27 de septiembre de 2026 · W-2.1.0.1 / A02101\nAyuda y tarjetas documentales más legibles, con documentación independiente de la versión en ocho idiomas.",
                    "28 de septiembre de 2026 · W-2.1.0.3 / A02103\nIntercambio ampliado con M: vista previa, revisiones, retiradas y decisiones de conflicto. Periodos de análisis uniformes. A02102 fue rechazada tras comprobarla y no se entregó.",
                    "28 de septiembre de 2026 · W-2.1.0.4 / A02104\nUna clave sucesora conservada permite nuevas actualizaciones documentales firmadas; siguen comprobándose las firmas anteriores válidas.",
                    "28 de septiembre de 2026 · W-2.2.0.0 / A02200 y W-2.3.0.0 / A02300\nInicio mejorado, actualización confirmada, regreso claro a la ventana de origen y conexión consciente W1/W2.",
                    "2 de octubre de 2026 · W-2.5.0.0 / A02500\nOneDrive y copias opcionales: vista previa, fusión, decisiones individuales y copia antes de aplicar. Siguen siendo necesarias pruebas reales de Windows y Microsoft.",
                    "W-2.5.1.0 · esta versión\nHistorial compacto, versiones uniformes, XLSX/CSV/JSON/PDF con importación según el formato y voz desactivable como extra."}}},
            { "pt", new Copy {
                Title="Histórico de desenvolvimento",
                Close="Fechar",
                Notice="Aqui, «eu» significa o desenvolvedor. As datas iniciais vêm da crónica preservada. A numeração foi reorganizada várias vezes.",
                Short="A ideia inicial era simples: criar competições, registar participantes e produzir classificações. É o que descreve a primeira entrada preservada, W-1.0.0 de 9 de julho de 2026.\n\nDaí surgiu uma aplicação Windows para clubes: membros, disciplinas, resultados, certificados, backups, vários postos e troca de ficheiros com M. M continua a aplicação Android relacionada para dados pessoais de treino.\n\nW-2.5.0.0 acrescentou comparação, combinação e backup opcionais com OneDrive. W-2.5.1.0 acrescenta histórico compacto, indicação uniforme de versão, quatro formatos principais e entrada de voz desativável como extra sem funcionamento garantido.",
                Standard="Início: A sequência competição – participantes – classificação tornou-se gestão de clubes e competições em julho de 2026. A crónica preservada refere inscrições Excel, membros e partidas, disciplinas próprias, certificados, backups automáticos e diretório local de clubes. Não está estabelecida uma data anterior de início real.\n\nExpansão: Em agosto e setembro chegaram evolução do desempenho, navegação e ajuda dos campos mais claras, mais idiomas, melhorias de impressão e apresentação e vários postos na rede local do clube. Validação, recuperação e proteção contra alterações contraditórias foram reforçadas gradualmente. Manuais e folhetos passaram a ter uma via própria de atualização assinada. As séries anteriores são mantidas; só os seus números não indicam a ordem cronológica.\n\nVersões recentes: W-2.1.0.3 ampliou a troca deliberada de ficheiros com M e os períodos de análise. W-2.2.0.0 e W-2.3.0.0 desenvolveram o arranque, as atualizações e a ligação entre postos. W-2.5.0.0 acrescentou OneDrive opcional com prévia, decisão própria em conflitos e backup antes de aplicar. As atualizações do programa continuam pela página web.\n\nEsta W-2.5.1.0 acrescenta histórico compreensível, versões uniformes e caminhos de exportação/importação conforme XLSX, CSV, JSON ou PDF. A voz é um extra desativável sem funcionamento garantido. Verificações técnicas não substituem testes em dispositivos Windows e contas Microsoft reais.",
                Tabs=new[]{"Breve","Visão geral","Marcos"},
                Milestones=new[]{
                    "9 de julho de 2026 · W-1.0.0\nPrimeira entrada preservada: criar competições, registar participantes e produzir classificações. Não comprova de forma independente o início real do projeto.",
                    "12–16 de julho de 2026 · W-1.5.0 a W-4.0.0\nInscrições Excel, membros e partidas, disciplinas próprias, certificados, backups, diretório de clubes e identificadores fixos dos campos surgem na crónica.",
                    "27 de julho–14 de agosto de 2026 · séries anteriores W-B-/W-1.8-/W-2.0\nAtribuição de clubes, centros de desempenho e catálogo, ajuda, documentos e interface são ampliados.",
                    "21–30 de agosto de 2026 · série anterior W-2.1-/W-2.3, interna 6.x\nOperação local com vários postos, segurança e apresentação são melhoradas. Esta numeração difere das compilações A02xxx posteriores.",
                    "1–8 de setembro de 2026 · anteriores W-2.3.2.1 a W-2.4.1.0, interna 6.x\nGrego, atualizações documentais assinadas separadas, backup de reparação e importação validada do catálogo estão documentados.",
                    "15 de setembro de 2026 · W-1.1.3.3 / A01133, interna 7.10.1133.0\nOutra série tem o seu próprio diário de compilação. Os números visíveis antigos não são alterados retroativamente.",
                    "27 de setembro de 2026 · W-2.1.0.1 / A02101\nAjuda e cartões de documentos mais legíveis, com documentação independente da versão em oito idiomas.",
                    "28 de setembro de 2026 · W-2.1.0.3 / A02103\nTroca ampliada com M: prévia, revisões, retiradas e decisões de conflito. Períodos de análise uniformes. A02102 foi rejeitada após verificação e não entregue.",
                    "28 de setembro de 2026 · W-2.1.0.4 / A02104\nUma chave sucessora preservada permite novas atualizações documentais assinadas; as assinaturas antigas válidas continuam verificáveis.",
                    "28 de setembro de 2026 · W-2.2.0.0 / A02200 e W-2.3.0.0 / A02300\nArranque melhorado, atualização confirmada, retorno claro à janela de origem e ligação deliberada W1/W2.",
                    "2 de outubro de 2026 · W-2.5.0.0 / A02500\nOneDrive e backup opcionais: prévia, combinação, decisões individuais e backup antes de aplicar. Testes Windows e Microsoft reais continuam necessários separadamente.",
                    "W-2.5.1.0 · esta versão\nHistórico compacto, versões uniformes, XLSX/CSV/JSON/PDF com importação conforme o formato e voz desativável como extra."}}},
            { "ru", new Copy {
                Title="История разработки",
                Close="Закрыть",
                Notice="«Я» здесь означает разработчика. Ранние даты взяты из сохранённой хроники. Нумерация версий неоднократно менялась.",
                Short="Первоначальный подход был прост: создать соревнование, ввести участников и получить таблицу мест. Именно так описана W-1.0.0 в самой ранней сохранившейся записи от 9 июля 2026 года.\n\nИз этого выросла программа Windows для клубов: участники клуба, дисциплины, результаты, грамоты, резервные копии, несколько рабочих мест и обмен файлами с M. M остаётся родственным приложением Android для личных тренировочных данных.\n\nW-2.5.0.0 добавила необязательные сравнение, объединение и резервное копирование через OneDrive. W-2.5.1.0 добавляет компактную историю, единое обозначение версии, четыре основных формата и отключаемый голосовой ввод как дополнительную возможность без гарантии работоспособности.",
                Standard="Начало: Простая последовательность соревнование – участники – места в июле 2026 года выросла в управление клубами и соревнованиями. Сохранённая хроника упоминает заявки Excel, участников и старты, собственные дисциплины, грамоты, автоматические резервные копии и локальный справочник клубов. Более ранняя фактическая дата начала не установлена.\n\nРазвитие: В августе и сентябре появились анализ результатов, более понятная навигация и подсказки полей, дополнительные языки, исправления печати и отображения, работа нескольких мест в локальной сети клуба. Проверка данных, восстановление и защита от противоречивых изменений постепенно усиливались. Руководства и буклеты получили отдельный путь обновления с подписью. Старые серии сохранены; их номера сами по себе не определяют хронологию.\n\nНедавние версии: W-2.1.0.3 расширила осознанный обмен файлами с M и периоды анализа. W-2.2.0.0 и W-2.3.0.0 развили заставку, обновления и подключение рабочих мест. W-2.5.0.0 добавила необязательный OneDrive с просмотром, личным выбором при конфликтах и резервной копией перед применением. Обновления программы по-прежнему приходят с сайта.\n\nЭтот вариант W-2.5.1.0 добавляет понятную историю, единое обозначение версии и пути экспорта/импорта с учётом форматов XLSX, CSV, JSON и PDF. Голос — отключаемая дополнительная возможность без гарантии работоспособности. Технические проверки не заменяют испытания на реальных устройствах Windows и с реальными учётными записями Microsoft.",
                Tabs=new[]{"Кратко","Обзор","Этапы"},
                Milestones=new[]{
                    "9 июля 2026 · W-1.0.0\nСамая ранняя сохранённая запись: создание соревнований, ввод участников и таблицы мест. Фактическое начало проекта независимо не подтверждено.",
                    "12–16 июля 2026 · W-1.5.0 — W-4.0.0\nВ хронике появляются заявки Excel, участники и старты, собственные дисциплины, грамоты, копии, справочник клубов и постоянные коды полей.",
                    "27 июля — 14 августа 2026 · старые серии W-B-/W-1.8-/W-2.0\nРасширяются привязка клубов, центры результатов и каталога, справка, документы и интерфейс.",
                    "21–30 августа 2026 · старая серия W-2.1-/W-2.3, внутренняя 6.x\nПостепенно улучшаются локальная работа нескольких мест, безопасность и отображение. Эта серия отличается от последующих сборок A02xxx.",
                    "1–8 сентября 2026 · старые W-2.3.2.1 — W-2.4.1.0, внутренняя 6.x\nДокументированы греческий язык, отдельные подписанные обновления документов, копия для ремонта и проверенная загрузка каталога.",
                    "15 сентября 2026 · W-1.1.3.3 / A01133, внутренняя 7.10.1133.0\nДругая серия подтверждена собственным журналом сборки. Прежние видимые номера задним числом не переименовываются.",
                    "27 сентября 2026 · W-2.1.0.1 / A02101\nБолее читаемая справка и карточки документов, документация без привязки к версии на восьми языках.",
                    "28 сентября 2026 · W-2.1.0.3 / A02103\nРасширенный обмен с M: просмотр, ревизии, отзыв записей и выбор при конфликтах. Единые периоды анализа. A02102 отклонена после проверки и не поставлялась.",
                    "28 сентября 2026 · W-2.1.0.4 / A02104\nСохранённый новый ключ позволяет подписывать обновления документов; прежние действительные подписи остаются проверяемыми.",
                    "28 сентября 2026 · W-2.2.0.0 / A02200 и W-2.3.0.0 / A02300\nРазвитая заставка, обновление с подтверждением, понятный возврат к исходному окну и осознанное подключение W1/W2.",
                    "2 октября 2026 · W-2.5.0.0 / A02500\nНеобязательные OneDrive и копирование: просмотр, объединение, отдельные решения конфликтов и копия перед применением. Реальные проверки Microsoft и Windows нужны отдельно.",
                    "W-2.5.1.0 · этот вариант\nКомпактная история, единое обозначение версии, XLSX/CSV/JSON/PDF с импортом по возможностям формата и отключаемый голос."}}},
            { "el", new Copy {
                Title="Ιστορικό ανάπτυξης",
                Close="Κλείσιμο",
                Notice="Το «εγώ» εδώ σημαίνει τον δημιουργό. Οι πρώτες ημερομηνίες προέρχονται από το διατηρημένο χρονικό. Η αρίθμηση άλλαξε αρκετές φορές.",
                Short="Η αρχική προσέγγιση ήταν απλή: δημιουργία αγώνων, καταχώριση συμμετεχόντων και παραγωγή κατάταξης. Αυτό περιγράφει η παλαιότερη διατηρημένη εγγραφή, W-1.0.0 της 9ης Ιουλίου 2026.\n\nΑπό αυτήν αναπτύχθηκε εφαρμογή Windows για συλλόγους: μέλη, αγωνίσματα, αποτελέσματα, διπλώματα, αντίγραφα ασφαλείας, πολλοί σταθμοί και ανταλλαγή αρχείων με το M. Το M παραμένει η συγγενική εφαρμογή Android για προσωπικά δεδομένα προπόνησης.\n\nΤο W-2.5.0.0 πρόσθεσε προαιρετική σύγκριση, συγχώνευση και αντίγραφα μέσω OneDrive. Το W-2.5.1.0 προσθέτει σύντομο ιστορικό, ενιαία ένδειξη έκδοσης, τέσσερις βασικές μορφές και απενεργοποιούμενη φωνητική εισαγωγή ως πρόσθετη δυνατότητα χωρίς εγγυημένη λειτουργία.",
                Standard="Αρχή: Η ακολουθία αγώνας – συμμετέχοντες – κατάταξη εξελίχθηκε σε διαχείριση συλλόγων και αγώνων τον Ιούλιο του 2026. Το διατηρημένο χρονικό αναφέρει δηλώσεις Excel, μέλη και συμμετοχές, προσωπικά αγωνίσματα, διπλώματα, αυτόματα αντίγραφα και τοπικό κατάλογο συλλόγων. Προγενέστερη πραγματική ημερομηνία έναρξης δεν έχει τεκμηριωθεί.\n\nΕπέκταση: Τον Αύγουστο και Σεπτέμβριο προστέθηκαν εξέλιξη επιδόσεων, σαφέστερη πλοήγηση και βοήθεια πεδίων, περισσότερες γλώσσες, διορθώσεις εκτύπωσης και εμφάνισης και πολλοί σταθμοί στο τοπικό δίκτυο του συλλόγου. Έλεγχος δεδομένων, επαναφορά και προστασία από αντικρουόμενες αλλαγές ενισχύθηκαν σταδιακά. Εγχειρίδια και φυλλάδια απέκτησαν ξεχωριστή διαδρομή υπογεγραμμένων ενημερώσεων. Οι παλιές σειρές διατηρούνται· οι αριθμοί μόνοι τους δεν δηλώνουν τη χρονική σειρά.\n\nΠρόσφατες εκδόσεις: Το W-2.1.0.3 διεύρυνε τη συνειδητή ανταλλαγή αρχείων με το M και τις περιόδους ανάλυσης. Τα W-2.2.0.0 και W-2.3.0.0 ανέπτυξαν την εκκίνηση, τις ενημερώσεις και τις συνδέσεις σταθμών. Το W-2.5.0.0 πρόσθεσε προαιρετικό OneDrive με προεπισκόπηση, προσωπική απόφαση σε συγκρούσεις και αντίγραφο πριν την εφαρμογή. Οι ενημερώσεις του προγράμματος συνεχίζουν από τον ιστότοπο.\n\nΑυτό το W-2.5.1.0 προσθέτει κατανοητό ιστορικό, ενιαία ένδειξη έκδοσης και εξαγωγή/εισαγωγή ανάλογα με τις μορφές XLSX, CSV, JSON και PDF. Η φωνή είναι απενεργοποιούμενη πρόσθετη δυνατότητα χωρίς εγγυημένη λειτουργία. Οι τεχνικοί έλεγχοι δεν αντικαθιστούν δοκιμές σε πραγματικές συσκευές Windows και λογαριασμούς Microsoft.",
                Tabs=new[]{"Σύντομα","Επισκόπηση","Ορόσημα"},
                Milestones=new[]{
                    "9 Ιουλίου 2026 · W-1.0.0\nΠαλαιότερη διατηρημένη εγγραφή: δημιουργία αγώνων, καταχώριση συμμετεχόντων και κατάταξη. Δεν αποδεικνύει ανεξάρτητα την πραγματική έναρξη του έργου.",
                    "12–16 Ιουλίου 2026 · W-1.5.0 έως W-4.0.0\nΣτο χρονικό εμφανίζονται δηλώσεις Excel, μέλη και συμμετοχές, προσωπικά αγωνίσματα, διπλώματα, αντίγραφα, κατάλογος συλλόγων και σταθεροί κωδικοί πεδίων.",
                    "27 Ιουλίου–14 Αυγούστου 2026 · παλιές σειρές W-B-/W-1.8-/W-2.0\nΕπεκτείνονται αντιστοίχιση συλλόγων, κέντρα επιδόσεων και καταλόγου, βοήθεια, έγγραφα και περιβάλλον.",
                    "21–30 Αυγούστου 2026 · παλιά σειρά W-2.1-/W-2.3, εσωτερική 6.x\nΒελτιώνονται σταδιακά τοπική λειτουργία πολλών σταθμών, ασφάλεια και εμφάνιση. Αυτή η αρίθμηση διαφέρει από τις μεταγενέστερες κατασκευές A02xxx.",
                    "1–8 Σεπτεμβρίου 2026 · παλιές W-2.3.2.1 έως W-2.4.1.0, εσωτερική 6.x\nΤεκμηριώνονται ελληνικά, ξεχωριστές υπογεγραμμένες ενημερώσεις εγγράφων, αντίγραφο επισκευής και ελεγμένη εισαγωγή καταλόγου.",
                    "15 Σεπτεμβρίου 2026 · W-1.1.3.3 / A01133, εσωτερική 7.10.1133.0\nΆλλη σειρά τεκμηριώνεται από το δικό της αρχείο κατασκευής. Οι παλιοί εμφανείς αριθμοί δεν αλλάζουν αναδρομικά.",
                    "27 Σεπτεμβρίου 2026 · W-2.1.0.1 / A02101\nΠιο ευανάγνωστη βοήθεια και κάρτες εγγράφων, με τεκμηρίωση ανεξάρτητη από την έκδοση σε οκτώ γλώσσες.",
                    "28 Σεπτεμβρίου 2026 · W-2.1.0.3 / A02103\nΔιευρυμένη ανταλλαγή με το M: προεπισκόπηση, αναθεωρήσεις, ανακλήσεις και αποφάσεις συγκρούσεων. Ενιαίες περίοδοι ανάλυσης. Το A02102 απορρίφθηκε μετά τον έλεγχο και δεν διανεμήθηκε.",
                    "28 Σεπτεμβρίου 2026 · W-2.1.0.4 / A02104\nΔιατηρημένο νέο κλειδί επιτρέπει υπογεγραμμένες ενημερώσεις εγγράφων· οι παλιές έγκυρες υπογραφές συνεχίζουν να ελέγχονται.",
                    "28 Σεπτεμβρίου 2026 · W-2.2.0.0 / A02200 και W-2.3.0.0 / A02300\nΒελτιωμένη εκκίνηση, ενημέρωση με επιβεβαίωση, σαφής επιστροφή στο αρχικό παράθυρο και συνειδητή σύνδεση W1/W2.",
                    "2 Οκτωβρίου 2026 · W-2.5.0.0 / A02500\nΠροαιρετικά OneDrive και αντίγραφα: προεπισκόπηση, συγχώνευση, επιμέρους αποφάσεις και αντίγραφο πριν την εφαρμογή. Πραγματικές δοκιμές Microsoft και Windows απαιτούνται ξεχωριστά.",
                    "W-2.5.1.0 · αυτή η έκδοση\nΣύντομο ιστορικό, ενιαία ένδειξη έκδοσης, XLSX/CSV/JSON/PDF με εισαγωγή ανάλογα με τη μορφή και απενεργοποιούμενη φωνή ως πρόσθετο."}}}
        };
        /// <summary>
        /// Resolves a language code to its Copy and never returns null: it tries the exact key
        /// first, case-insensitively, and otherwise uses the "de" entry.
        /// </summary>
        private static Copy ForLanguage(string language)
        {
            // Set by TryGetValue only when the lookup succeeds; on a miss it stays null, but the
            // conditional below never returns it in that case.
            Copy c;
            // Dictionary.TryGetValue throws ArgumentNullException for a null key, so null is first
            // turned into an empty string, which matches none of the eight keys and therefore
            // falls back. For example, "FR" returns the French entry, while null, "xx" or "pt-BR"
            // all return the "de" entry.
            return Copies.TryGetValue(language ?? "", out c) ? c : Copies["de"];
        }
        /// <summary>
        /// Resolved again on every get with no caching, so reading it after the current language
        /// changes gives the new language's title. An unknown current language yields the "de"
        /// title.
        /// </summary>
        internal static string MenuText { get { return ForLanguage(W500Localization.CurrentLanguage).Title; } }
        /// <summary>
        /// Returns one language's text at a detail level: 0 gives Short, 1 gives Standard, 2 gives
        /// all Milestones joined into one string. Any other level throws. CreateForm calls it once
        /// per tab, using the tab index as the level, so level numbers and tab positions must stay
        /// aligned.
        /// </summary>
        internal static string TextFor(string language, int level)
        {
            // Any language string is accepted; an unknown or null code silently gives the "de"
            // texts instead of failing.
            var c = ForLanguage(language);
            // Level 0 is the short summary on the first tab.
            if (level == 0)
                return c.Short;
            // Level 1 is the longer overview on the second tab.
            if (level == 1)
                return c.Standard;
            // Entries are separated by one blank line, and the "\n" inside each entry is left as
            // it is. For two entries "A\nx" and "B\ny" the result is "A\nx\r\n\r\nB\ny", with
            // mixed line endings that CreateForm normalizes before display. An empty Milestones
            // array would give an empty string.
            if (level == 2)
                return string.Join("\r\n\r\n", c.Milestones);
            // Reached for any level other than 0, 1 or 2, including negative values. The
            // single-argument constructor sets the exception's parameter name to "level".
            throw new ArgumentOutOfRangeException("level");
        }
        /// <summary>
        /// Builds the dialog for a language without showing it. The caller owns the returned form
        /// and must dispose it, because the fonts created here are released only in the form's
        /// Disposed handler. Show does this with a using block; any other caller has to do the same
        /// to avoid leaking the five fonts.
        /// </summary>
        internal static Form CreateForm(string language)
        {
            // Resolved once here for captions and labels. The text boxes below call TextFor with
            // the same language argument, so they receive the same entry and the captions match
            // their contents.
            var c = ForLanguage(language);
            // The caption is the localized title plus " – W", for example "Development history –
            // W" for "en". The dialog is centred on its parent, scales by DPI, opens with an
            // 860×630 client area, cannot be shrunk below 630×440 and has no minimize box.
            var form = new Form {
                Text=c.Title + " – W", Tag="NO_LOCALIZE", StartPosition=FormStartPosition.CenterParent,
                AutoScaleMode=AutoScaleMode.Dpi, ClientSize=new System.Drawing.Size(860,630),
                MinimumSize=new System.Drawing.Size(630,440), MinimizeBox=false
            };
            // Single-column table that stacks the notice, the tabs and the button bar vertically,
            // with 12 pixels of padding around everything.
            var root = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Padding=new Padding(12), Tag="NO_LOCALIZE" };
            // The only column takes the full width, so each of the three rows stretches
            // horizontally with the window.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Row 0 holds the notice and sizes to its content.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 1 holds the tabs and takes all the height the other two rows leave, so resizing
            // the window grows or shrinks only the text area.
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Row 2 holds the button bar and sizes to its content, keeping the close button at the
            // bottom edge.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Shows the localized notice followed by a second line with a fixed version label.
            // AutoEllipsis is off, so the label does not cut the text short with an ellipsis, and
            // the extra bottom padding keeps it apart from the tab headers.
            var note = new Label {
                Text=c.Notice + "\r\nVersion: W-2.5.3.0",
                Dock=DockStyle.Fill, AutoSize=true, Tag="NO_LOCALIZE",
                Padding=new Padding(3,3,3,10), Font=new Font("Segoe UI",10.5f), AutoEllipsis=false
            };
            // Holds one page per detail level. Its 11-point font sets the size of the tab
            // captions.
            var tabs = new TabControl { Dock=DockStyle.Fill, Tag="NO_LOCALIZE", Font=new Font("Segoe UI",11) };
            // Collects every font created in this method so they can be disposed together with the
            // form. It starts with the notice and tab fonts; the loop adds one per text box,
            // giving five in total.
            var fonts = new List<Font> { note.Font, tabs.Font };
            // The counter is both the tab index and the detail level passed to TextFor, so page 0
            // shows Short, page 1 shows Standard and page 2 shows the milestones. The fixed bound
            // of 3 matches the three captions in every Tabs array.
            for (int i = 0; i < 3; i++)
            {
                // The page caption comes from the same position in Tabs, so the caption order has
                // to follow the level order.
                var page = new TabPage(c.Tabs[i]) { Padding=new Padding(6), Tag="NO_LOCALIZE" };
                // A multi-line TextBox breaks lines only at "\r\n", so all line endings are
                // normalized in two steps: existing "\r\n" first become "\n", then every "\n"
                // becomes "\r\n". Converting directly would turn "\r\n" into "\r\r\n". For
                // example, "a\nb\r\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc". The box is
                // read-only but can still be reached with Tab, can be selected and scrolls
                // vertically; it wraps words, so no horizontal scroll bar is needed.
                var text = new TextBox {
                    Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, WordWrap=true,
                    ScrollBars=ScrollBars.Vertical, Text=TextFor(language,i).Replace("\r\n","\n").Replace("\n","\r\n"),
                    Font=new Font("Segoe UI",12), Tag="NO_LOCALIZE", TabStop=true, AccessibleName=c.Tabs[i],
                    BorderStyle=System.Windows.Forms.BorderStyle.None
                };
                // Pages are added in loop order, so each page's position in TabPages equals its
                // detail level.
                page.Controls.Add(text); tabs.TabPages.Add(page);
                // The 12-point font created for each text box is added here so it is disposed with
                // the others.
                fonts.Add(text.Font);
            }
            // Right-to-left flow places the close button at the right edge of the bottom row. The
            // top padding of 8 pixels separates it from the tab area.
            var bar = new FlowLayoutPanel {
                Dock=DockStyle.Fill, AutoSize=true, FlowDirection=System.Windows.Forms.FlowDirection.RightToLeft,
                Padding=new Padding(0,8,0,0), Tag="NO_LOCALIZE"
            };
            // AutoSize lets the button grow for long translated captions, while MinimumSize keeps
            // it at least 135×42. Setting DialogResult to Cancel gives a modal display a result
            // when the button is clicked.
            var close = new Button { Text=c.Close, AutoSize=true, MinimumSize=new System.Drawing.Size(135,42), Padding=new Padding(12,5,12,5), DialogResult=DialogResult.Cancel, Tag="NO_LOCALIZE" };
            // Calls Close explicitly, so clicking ends the dialog however the caller displays the
            // form, not only when it runs as a modal dialog.
            close.Click += delegate { form.Close(); };
            // Makes the Escape key trigger the close button, so Escape and a click behave the same
            // way.
            form.CancelButton = close;
            // The bar holds only this one button.
            bar.Controls.Add(close);
            // Cells are given as (column, row): notice in row 0, tabs in the stretching row 1,
            // button bar in row 2, matching the row styles set above.
            root.Controls.Add(note,0,0); root.Controls.Add(tabs,0,1); root.Controls.Add(bar,0,2);
            // The table fills the whole client area of the form.
            form.Controls.Add(root);
            // The controls do not take ownership of fonts assigned to them, so all five fonts
            // created here are disposed once the form itself is disposed. They must not be reused
            // outside this form after that point.
            form.Disposed += delegate { foreach (var f in fonts) f.Dispose(); };
            return form;
        }
        /// <summary>
        /// Builds the dialog for W500Localization.CurrentLanguage and hands it, together with the
        /// owner window, to W400ThemeManager.ShowDialogPrepared.
        /// </summary>
        internal static void Show(IWin32Window owner)
        {
            // The using block disposes the form when ShowDialogPrepared returns or throws, which
            // raises Disposed and releases the fonts collected in CreateForm; each call builds a
            // new form.
            using (var form = CreateForm(W500Localization.CurrentLanguage))
                W400ThemeManager.ShowDialogPrepared(form, owner);
        }
    }
}
