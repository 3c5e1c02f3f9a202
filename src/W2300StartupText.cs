/*
 * Holds the startup-screen captions and colour names as fixed tables with one row per key and
 * eight language columns. The columns are, in order, German, Russian, English, Dutch, French,
 * Spanish, Portuguese and Greek. Both lookups clamp the language to 0 to 7, but they do not check
 * the key, so a key outside a table throws IndexOutOfRangeException.
 */
using System;

namespace SchiesssportManagerW
{
    internal static class W2300StartupText
    {
        /// <summary>
        /// A language below 0 falls back to column 0 (German) and one above 7 to column 7 (Greek);
        /// for example, language 9 returns the Greek text.
        /// </summary>
        internal static string Caption(int key, int language)
        {
            return Captions[key][Math.Max(0, Math.Min(7, language))];
        }
        /// <summary>
        /// Uses the same clamping as Caption; the keys run from 0 to 6 to match the rows of Colors.
        /// </summary>
        internal static string ColorName(int key, int language)
        {
            return Colors[key][Math.Max(0, Math.Min(7, language))];
        }

        /// <summary>
        /// The row position is the key, from 0 to 10, so inserting or reordering rows changes what
        /// every caller gets; every row needs all eight entries, or the higher languages throw.
        /// </summary>
        private static readonly string[][] Captions =
        {
            new[]{"Wettkampfsoftware", "Программа соревнований", "Competition software", "Wedstrijdsoftware", "Logiciel de compétition", "Software de competición", "Software de competição", "Λογισμικό αγώνων"},
            new[]{"für Sportschützenvereine", "для стрелковых клубов", "for shooting sports clubs", "voor schietsportverenigingen", "pour les clubs de tir sportif", "para clubes de tiro deportivo", "para clubes de tiro desportivo", "για συλλόγους αθλητικής σκοποβολής"},
            new[]{"Version:", "Версия:", "Version:", "Versie:", "Version :", "Versión:", "Versão:", "Έκδοση:"},
            new[]{"Startseitenfarbe", "Цвет заставки", "Startup screen colour", "Kleur van het startscherm", "Couleur de l’écran de démarrage", "Color de la pantalla inicial", "Cor do ecrã inicial", "Χρώμα οθόνης εκκίνησης"},
            new[]{"Wie Programm", "Как в программе", "Same as program", "Zoals het programma", "Comme le logiciel", "Como el programa", "Igual ao programa", "Όπως το πρόγραμμα"},
            new[]{"Anzeigedauer", "Длительность показа", "Display duration", "Weergaveduur", "Durée d’affichage", "Duración de visualización", "Duração da apresentação", "Διάρκεια προβολής"},
            new[]{"Sekunden", "секунд", "seconds", "seconden", "secondes", "segundos", "segundos", "δευτερόλεπτα"},
            new[]{"Farbe", "Цвет", "Colour", "Kleur", "Couleur", "Color", "Cor", "Χρώμα"},
            new[]{"Übernehmen", "Применить", "Apply", "Toepassen", "Appliquer", "Aplicar", "Aplicar", "Εφαρμογή"},
            new[]{"Abbrechen", "Отмена", "Cancel", "Annuleren", "Annuler", "Cancelar", "Cancelar", "Ακύρωση"},
            new[]{"Entwickelt von einem Sportschützen, für Sportschützen.", "Разработано стрелком для стрелков.", "Developed by a sport shooter, for sport shooters.", "Ontwikkeld door een sportschutter, voor sportschutters.", "Développé par un tireur sportif, pour les tireurs sportifs.", "Desarrollado por un tirador deportivo, para tiradores deportivos.", "Desenvolvido por um atirador desportivo, para atiradores desportivos.", "Αναπτύχθηκε από έναν αθλητή σκοποβολής, για αθλητές σκοποβολής."}
        };
        /// <summary>
        /// Colour keys 0 to 6 follow this row order, and the same rule about eight entries per row
        /// applies.
        /// </summary>
        private static readonly string[][] Colors =
        {
            new[]{"Grün", "Зелёный", "Green", "Groen", "Vert", "Verde", "Verde", "Πράσινο"},
            new[]{"Blau", "Синий", "Blue", "Blauw", "Bleu", "Azul", "Azul", "Μπλε"},
            new[]{"Rot", "Красный", "Red", "Rood", "Rouge", "Rojo", "Vermelho", "Κόκκινο"},
            new[]{"Anthrazit", "Антрацит", "Anthracite", "Antraciet", "Anthracite", "Antracita", "Antracite", "Ανθρακί"},
            new[]{"Blendfrei Weiß", "Мягкий белый", "Glare-free white", "Mat wit", "Blanc anti-éblouissement", "Blanco sin reflejos", "Branco sem encandeamento", "Λευκό χωρίς θάμβωση"},
            new[]{"Schwarz", "Чёрный", "Black", "Zwart", "Noir", "Negro", "Preto", "Μαύρο"},
            new[]{"Weiß", "Белый", "White", "Wit", "Blanc", "Blanco", "Branco", "Λευκό"}
        };
    }
}
