using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Texts of the 2.2 starter-list exchange. Most keys are the German text itself. The few short
    /// keys below stand for a longer German text; the Russian table holds them under the key.
    /// </summary>
    internal static class W1800Text
    {
        private static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Austausch-Hinweis", "Der Starterlisten-Austausch ist technisch abgetrennt. Ist er ausgeschaltet, arbeiten alle anderen Funktionen von W unverändert weiter." },
            { "Austauschergebnis", "Neu / geändert / abgemeldet / übersprungen" }
        };

        internal static string T(string key)
        {
            string text = key ?? "";
            string german;
            if (!string.Equals(W500Localization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase) && German.TryGetValue(text, out german))
                text = german;
            return W500Localization.ProgramText(text);
        }
    }
}
