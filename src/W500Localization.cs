/*
 * Translates the program's German UI texts into a language picked from a fixed list of forty
 * codes, stores that choice in a settings file, and pushes a change to open forms and registered
 * tooltips. Each incoming text, even one already shown in another language, is first folded back
 * to its German key by Canonical. T then resolves it for the current language, and
 * ProgramTextForLanguageIndex for any given language. Both try helper translators, the exact-text
 * and phrase tables, and then split off suffixes, numbered prefixes, labels and lines.
 * languageIndex is the shared state every lookup reads, and SetLanguage only persists the choice
 * after Initialize has set settingsPath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal static partial class W500Localization
    {
        /// <summary>
        /// Language codes aligned by index with Names: index 0 "de" is the source language, index 1
        /// "ru", and the last index (39) "el". The translation tables depend on this exact order.
        /// </summary>
        private static readonly string[] Codes =
        {
            "de", "ru", "en", "fr", "es", "it", "nl", "tr", "uk", "ro", "pl",
            "bg", "sr", "hr", "mk", "cs", "be", "lt", "lv", "sv", "hy",
            "ka", "he", "ar", "fa", "mn", "az", "kk", "ky", "tg", "ug", "uz",
            "zh", "ja", "ko", "kn", "sa", "sl", "ce", "el"
        };

        /// <summary>
        /// Display names, one per entry in Codes at the same index; both arrays hold forty entries.
        /// </summary>
        private static readonly string[] Names =
        {
            "Deutsch (DE)",
            "Русский (RU)",
            "English (EN)",
            "Français (FR)",
            "Español (ES)",
            "Italiano (IT)",
            "Nederlands (NL)",
            "Türkçe (TR)",
            "Українська (UK)",
            "Română (RO)",
            "Polski (PL)",
            "Български (BG)",
            "Srpski (SR)",
            "Hrvatski (HR)",
            "Македонски (MK)",
            "Česky (CS)",
            "Беларуская (BE)",
            "Lietuvių (LT)",
            "Latviešu (LV)",
            "Svenska (SV)",
            "Հայերեն (HY)",
            "ქართული (KA)",
            "עברית (HE)",
            "العربية (AR)",
            "فارسی (FA)",
            "ᠮᠤᠨᠭᠭᠤᠯ ᠬᠡᠯᠡ (MN)",
            "Azərbaycan (AZ)",
            "Қазақша (KK)",
            "Кыргызча (KY)",
            "Тоҷикӣ (TG)",
            "ئۇيغۇرچە (UG)",
            "O‘zbekча (UZ)",
            "中文 (ZH)",
            "日本語 (JA)",
            "한국어 (KO)",
            "ಕನ್ನಡ (KN)",
            "संस्कृतम् (SA)",
            "Slovenščina (SL)",
            "Чеченский (CE)",
            "Ελληνικά (EL)"
        };

        /// <summary>
        /// German key to per-language translations, matched case-sensitively. TryExactProgramText
        /// reads the array layout from its length: forty entries, thirty-nine (no Greek) or
        /// thirty-eight (no Russian and no Greek).
        /// </summary>
        private static readonly Dictionary<string, string[]> ExactProgramTexts = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// Weak-keyed stores of each UI element's untranslated text. An entry disappears once its
        /// control, item, column or node is collected, so recording text never keeps a closed form
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, OriginalTextState> OriginalControlText = new ConditionalWeakTable<Control, OriginalTextState>();
        private static readonly ConditionalWeakTable<ToolStripItem, OriginalTextState> OriginalItemText = new ConditionalWeakTable<ToolStripItem, OriginalTextState>();
        private static readonly ConditionalWeakTable<DataGridViewColumn, OriginalTextState> OriginalColumnText = new ConditionalWeakTable<DataGridViewColumn, OriginalTextState>();
        private static readonly ConditionalWeakTable<ColumnHeader, OriginalTextState> OriginalListColumnText = new ConditionalWeakTable<ColumnHeader, OriginalTextState>();
        private static readonly ConditionalWeakTable<TreeNode, OriginalTextState> OriginalTreeNodeText = new ConditionalWeakTable<TreeNode, OriginalTextState>();
        /// <summary>
        /// Weak-keyed sets of list controls and grids, each tagged with a FormattingMarker.
        /// </summary>
        private static readonly ConditionalWeakTable<ListControl, FormattingMarker> FormattedListControls = new ConditionalWeakTable<ListControl, FormattingMarker>();
        private static readonly ConditionalWeakTable<DataGridView, FormattingMarker> FormattedGrids = new ConditionalWeakTable<DataGridView, FormattingMarker>();
        /// <summary>
        /// Per-control list of tooltip bindings. An entry is dropped when the control fires
        /// Disposed.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, ToolTipBindingCollection> ToolTipBindingsByControl = new ConditionalWeakTable<Control, ToolTipBindingCollection>();
        /// <summary>
        /// Flat list of weak references to every binding, walked on a language change and compacted
        /// from time to time.
        /// </summary>
        private static readonly List<WeakReference> ToolTipBindings = new List<WeakReference>();

        /// <summary>
        /// Phrase table laid out German-first with no Russian slot, so for languages after Russian
        /// the value sits at languageIndex - 1 (English, index 2, reads values[1]).
        /// </summary>
        private static readonly Dictionary<string, string[]> Phrases = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private static readonly string[] ProfileCompositeKeys = new string[0];
        /// <summary>
        /// Reverse map from any known translation back to its German key. Field initializers run in
        /// textual order, so ExactProgramTexts and Phrases must stay declared above these two
        /// builders.
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalProgramTexts = BuildCanonicalProgramTexts();
        /// <summary>
        /// Keys that contain line breaks or end with ": ", longest first, used by T for substring
        /// replacement.
        /// </summary>
        private static readonly string[] StructuredProgramCompositeKeys = BuildStructuredProgramCompositeKeys();

        /// <summary>
        /// Index into Codes. Every setter clamps it to 0..39, and 0 means the source text is
        /// returned unchanged.
        /// </summary>
        private static int languageIndex;
        /// <summary>
        /// Null until Initialize runs, which stops SetLanguage from writing anywhere.
        /// </summary>
        private static string settingsPath;
        /// <summary>
        /// Cultures of the thread that first touches this class, restored when switching away from
        /// Greek.
        /// </summary>
        private static readonly CultureInfo InitialCulture = Thread.CurrentThread.CurrentCulture;
        private static readonly CultureInfo InitialUiCulture = Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// Exact-table values are added before phrase values, and the helper classes add theirs
        /// last. Because the first mapping of a value wins, an exact-table key takes precedence
        /// over a phrase key for the same translation.
        /// </summary>
        private static Dictionary<string, string> BuildCanonicalProgramTexts()
        {
            // Case-insensitive, so translations differing only in letter case share one entry and
            // only the first one added survives.
            Dictionary<string, string> canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddCanonicalProgramTexts(canonical, ExactProgramTexts);
            AddCanonicalProgramTexts(canonical, Phrases);
            W6320LicenseText.AddCanonicalTranslations(canonical);
            W6320GreekText.AddCanonicalTranslations(canonical);
            return canonical;
        }

        /// <summary>
        /// Maps every non-null value of every entry, including the German one, to that entry's key,
        /// and skips null arrays.
        /// </summary>
        private static void AddCanonicalProgramTexts(Dictionary<string, string> canonical, Dictionary<string, string[]> source)
        {
            foreach (KeyValuePair<string, string[]> entry in source)
            {
                string[] values = entry.Value;
                if (values == null) continue;
                for (int i = 0; i < values.Length; i++)
                {
                    string value = values[i];
                    if (value != null && !canonical.ContainsKey(value))
                        canonical.Add(value, entry.Key);
                }
            }
        }

        /// <summary>
        /// Returns the existing state untouched when the key is already registered; only the first
        /// call stores text, and null becomes an empty string. Callers that need the latest text
        /// assign Text themselves.
        /// </summary>
        private static OriginalTextState GetOrAddOriginalText<TKey>(ConditionalWeakTable<TKey, OriginalTextState> table, TKey key, string text) where TKey : class
        {
            OriginalTextState state;
            if (table.TryGetValue(key, out state)) return state;
            state = new OriginalTextState { Text = text ?? string.Empty };
            table.Add(key, state);
            return state;
        }

        /// <summary>
        /// Gathers composite keys from both tables without duplicates. Sorting by descending length
        /// makes T replace a long key before any shorter key it contains, so "AB: " is handled
        /// before "B: ".
        /// </summary>
        private static string[] BuildStructuredProgramCompositeKeys()
        {
            List<string> keys = new List<string>();
            foreach (string key in ExactProgramTexts.Keys)
            {
                if (IsStructuredProgramCompositeKey(key) && !keys.Contains(key))
                    keys.Add(key);
            }
            foreach (string key in Phrases.Keys)
            {
                if (IsStructuredProgramCompositeKey(key) && !keys.Contains(key))
                    keys.Add(key);
            }
            // List.Sort is not stable, so keys of equal length end up in no fixed order.
            keys.Sort((left, right) => right.Length.CompareTo(left.Length));
            return keys.ToArray();
        }

        /// <summary>
        /// "Name: " qualifies but "Name:" does not; null and empty keys never do.
        /// </summary>
        private static bool IsStructuredProgramCompositeKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            return key.IndexOf('\n') >= 0 || key.IndexOf('\r') >= 0 || key.EndsWith(": ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Raised by SetLanguage with a null sender, after forms and tooltips have been updated.
        /// </summary>
        public static event EventHandler LanguageChanged;

        public static string CurrentLanguage
        {
            // Clamps again so a bad index can never throw here.
            get { return Codes[Math.Max(0, Math.Min(languageIndex, Codes.Length - 1))]; }
        }

        public static string CurrentLanguageName
        {
            get { return Names[Math.Max(0, Math.Min(languageIndex, Names.Length - 1))]; }
        }

        /// <summary>
        /// Raw index as stored, already clamped by every writer.
        /// </summary>
        public static int CurrentIndex
        {
            get { return languageIndex; }
        }

        public static int LanguageCount
        {
            get { return Codes.Length; }
        }

        /// <summary>
        /// A negative index yields the first name, an index past the end the last.
        /// </summary>
        internal static string LanguageName(int index)
        {
            return Names[Math.Max(0, Math.Min(index, Names.Length - 1))];
        }

        /// <summary>
        /// Only the calling thread's cultures change: Greek gets el-GR for formatting and
        /// resources, and every other language gets back the cultures captured at type
        /// initialization. Failures are swallowed so a missing culture cannot block the switch.
        /// </summary>
        private static void ApplyLanguageCulture()
        {
            try
            {
                bool greek = string.Equals(CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase);
                Thread.CurrentThread.CurrentCulture = greek ? CultureInfo.GetCultureInfo("el-GR") : InitialCulture;
                Thread.CurrentThread.CurrentUICulture = greek ? CultureInfo.GetCultureInfo("el-GR") : InitialUiCulture;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false with translated = text when the key is missing or its array is null or
        /// empty. A null slot falls back to the key.
        /// </summary>
        private static bool TryExactProgramText(string text, out string translated)
        {
            translated = text;
            string[] values;
            if (!ExactProgramTexts.TryGetValue(text, out values) || values == null || values.Length == 0)
                return false;

            // Full layout: direct index.
            if (values.Length == Codes.Length)
            {
                translated = values[Math.Max(0, Math.Min(languageIndex, values.Length - 1))] ?? text;
                return true;
            }

            // Layout without Greek: indexes 0..38 map directly, and Greek is derived from the
            // German value at values[0].
            if (values.Length == Codes.Length - 1)
            {
                if (languageIndex != Codes.Length - 1)
                    translated = values[Math.Max(0, Math.Min(languageIndex, values.Length - 1))] ?? text;
                else
                    translated = W6320GreekText.TranslateExact(values[0] ?? text);
                return true;
            }

            // Layout without Russian and Greek: both are derived from values[0], and the rest
            // shift down one, so French (3) reads values[2] and "ce" (38) reads values[37].
            if (values.Length == Codes.Length - 2)
            {
                if (languageIndex == 1)
                {
                    translated = W6100RussianText.TranslateExact(values[0] ?? text);
                }
                else if (languageIndex == Codes.Length - 1)
                {
                    translated = W6320GreekText.TranslateExact(values[0] ?? text);
                }
                else
                {
                    int index = languageIndex <= 0 ? 0 : languageIndex - 1;
                    translated = values[Math.Max(0, Math.Min(index, values.Length - 1))] ?? text;
                }
                return true;
            }

            // Any other length is indexed directly and clamped, so indexes beyond the array get
            // its last element.
            translated = values[Math.Max(0, Math.Min(languageIndex, values.Length - 1))] ?? text;
            return true;
        }

        /// <summary>
        /// Same German-first layout as the thirty-eight-entry exact arrays. Russian and Greek come
        /// from values[0], and other languages read languageIndex - 1, clamped. Null or empty
        /// arrays yield "".
        /// </summary>
        private static string PhraseValue(string[] values)
        {
            if (values == null || values.Length == 0) return "";
            if (string.Equals(CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
                return W6100RussianText.TranslateExact(values[0]);
            if (string.Equals(CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase))
                return W6320GreekText.TranslateExact(values[0]);
            int index = languageIndex <= 0 ? 0 : languageIndex - 1;
            return values[Math.Max(0, Math.Min(index, values.Length - 1))];
        }

        /// <summary>
        /// dataFolder must be non-null, because Path.Combine runs outside the try. The clamped
        /// preferredIndex is the fallback when the file is missing, unreadable or unrecognized.
        /// </summary>
        public static void Initialize(string dataFolder, int preferredIndex)
        {
            settingsPath = Path.Combine(dataFolder, "language-w500.ini");
            languageIndex = Math.Max(0, Math.Min(preferredIndex, Codes.Length - 1));
            try
            {
                if (File.Exists(settingsPath))
                {
                    string stored = File.ReadAllText(settingsPath).Trim();
                    int storedIndex;
                    // A numeric entry is accepted with the values 1 through 5 moved up by one (2
                    // becomes 3, "fr"). 0 and values above 5 are used as they stand and then
                    // clamped, so 99 gives Greek.
                    if (int.TryParse(stored, out storedIndex))
                    {
                        if (storedIndex >= 1 && storedIndex <= 5)
                            storedIndex++;
                        languageIndex = Math.Max(0, Math.Min(storedIndex, Codes.Length - 1));
                    }
                    else
                    {
                        // Otherwise the text is treated as a language code, lower-cased for
                        // comparison; an unknown code leaves the fallback in place.
                        int codeIndex = Array.IndexOf(Codes, stored.ToLowerInvariant());
                        if (codeIndex >= 0)
                            languageIndex = codeIndex;
                    }
                }
            }
            catch
            {
            }
            // Runs even when reading fails, so the thread culture always matches the final index.
            ApplyLanguageCulture();
        }

        /// <summary>
        /// Order matters: culture first, then persistence of the code (not the number, so the next
        /// Initialize takes the code path), then re-translation of forms and tooltips, and only
        /// then the event. Handlers therefore see updated UI.
        /// </summary>
        public static void SetLanguage(int index)
        {
            languageIndex = Math.Max(0, Math.Min(index, Codes.Length - 1));
            ApplyLanguageCulture();
            try
            {
                if (!string.IsNullOrWhiteSpace(settingsPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                    File.WriteAllText(settingsPath, CurrentLanguage);
                }
            }
            catch
            {
            }
            ApplyAllOpenForms();
            ApplyToolTips();
            EventHandler handler = LanguageChanged;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Translates through T and then replaces each profile composite key that occurs in the
        /// result with its phrase value. Null, empty or German output returns at once.
        /// </summary>
        public static string ProfileText(string text)
        {
            string result = ProgramText(text);
            if (string.IsNullOrEmpty(result) || languageIndex == 0) return result;
            string[] values;
            foreach (string key in ProfileCompositeKeys)
            {
                if (result.IndexOf(key, StringComparison.Ordinal) >= 0 && Phrases.TryGetValue(key, out values))
                {
                    string replacement = PhraseValue(values);
                    if (!string.Equals(key, replacement, StringComparison.Ordinal))
                        result = result.Replace(key, replacement);
                }
            }
            return result;
        }

        /// <summary>
        /// When the translation still shows German, the name is rebuilt as its leading "X – " or "X
        /// - " prefix plus the translated word for discipline. Without such a prefix only that word
        /// is returned.
        /// </summary>
        public static string ProfileNameText(string text)
        {
            string result = ProfileText(text);
            if (string.IsNullOrWhiteSpace(result) || languageIndex == 0) return result;
            if (!ContainsGermanProfileResidue(result)) return result;
            // The lazy group stops at the first dash preceded by whitespace, and something must
            // follow it: "A – B – C" keeps "A – ".
            Match prefix = Regex.Match(result, "^(.+?\\s+[–-]\\s+).+$");
            if (!prefix.Success) return T("Disziplin");
            return prefix.Groups[1].Value + T("Disziplin");
        }

        /// <summary>
        /// Any German residue swaps the whole description for one fixed, translated catalogue
        /// notice.
        /// </summary>
        public static string ProfileDescriptionText(string text)
        {
            string result = ProfileText(text);
            if (string.IsNullOrWhiteSpace(result) || languageIndex == 0) return result;
            if (!ContainsGermanProfileResidue(result)) return result;
            return T("Offizieller Katalogeintrag. Wertungsablauf, Klassen und Sonderregeln sind vor dem Wettkampf anhand der aktuellen Sportordnung und Ausschreibung zu prüfen.");
        }

        public static string ProfileSummaryText(string text)
        {
            string result = ProfileText(text);
            if (string.IsNullOrWhiteSpace(result) || languageIndex == 0) return result;
            if (!ContainsGermanProfileResidue(result)) return result;
            return T("Offizieller Katalogeintrag. Wertungsablauf, Klassen und Sonderregeln sind vor dem Wettkampf anhand der aktuellen Sportordnung und Ausschreibung zu prüfen.");
        }

        /// <summary>
        /// German residue is replaced by a generic translated phrase rather than shown
        /// half-translated.
        /// </summary>
        public static string ProfileValueText(string text)
        {
            string result = ProfileText(text);
            if (string.IsNullOrWhiteSpace(result) || languageIndex == 0) return result;
            if (!ContainsGermanProfileResidue(result)) return result;
            return T("gemäß aktuellem Regelwerk und Ausschreibung");
        }

        /// <summary>
        /// With German residue, returns the translated status phrase and appends the first
        /// date-like token from the untranslated input, joined by " – ".
        /// </summary>
        public static string RuleStatusText(string text)
        {
            string result = ProfileText(text);
            if (string.IsNullOrWhiteSpace(result) || languageIndex == 0) return result;
            if (!ContainsGermanProfileResidue(result)) return result;
            // Matches day.month.year or slash forms, month/four-digit year, or a bare four-digit
            // year starting with 20, in that order of preference.
            Match date = Regex.Match(text ?? string.Empty, "\\b\\d{1,2}[./]\\d{1,2}[./]\\d{2,4}\\b|\\b\\d{1,2}/\\d{4}\\b|\\b20\\d{2}\\b");
            string status = T("aktuelle Sportordnung");
            if (!date.Success) return status;
            return status + " – " + date.Value;
        }

        /// <summary>
        /// Treats text as untranslated when it has any of ä, ö, ü or ß anywhere, whatever the
        /// target language, or contains a listed German word as a whole word.
        /// </summary>
        private static bool ContainsGermanProfileResidue(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The Dutch pattern leaves out lauf, klasse(n), serie(n), positionen, dynamisch,
            // intervall and duell, so those words do not count as German in Dutch output.
            string pattern = string.Equals(CurrentLanguage, "nl", StringComparison.OrdinalIgnoreCase)
                ? "(?i)(?:[äöüß]|\\b(?:schießen|schiessen|gewehr|büchse|pistole|flinte|kurzwaffe|langwaffe|visierung|mehrdistanz|zeitserie|präzision|auflage|scheibe|scheiben|sportordnung|sporthandbuch|regelheft|regelwerksstand|katalogeintrag|detailablauf|kennziffernliste|ergänzungen|ergänzungsblatt|wettkampf|ausschreibung|geprüft|offiziell|dienst|ordonnanz|perkussion|steinschloss|luntenschloss|selbstlader|repetier|vorderlader|hinterlader|schwarzpulver|mindestens|höchstens|unter|über|für|freier|freie|freies|klassische|klassisches|frühe|stationen|stellung|stehend|kniend|liegend|beidhändig|einhändig|freihändig|rahmen|patronen|verstellbare|zivil|auch|schuss|ringe|wertung|zeitvorgabe|sekunden|beginn|wechsel|entfernung|grundprofil|arbeitsprofil|prüfung|jugend|nachwuchs|magazinwechsel|sicherheitskontrolle|standortwechsel|kommando|gemäß)\\b)"
                : "(?i)(?:[äöüß]|\\b(?:schießen|schiessen|gewehr|büchse|pistole|flinte|kurzwaffe|langwaffe|visierung|mehrdistanz|zeitserie|präzision|auflage|scheibe|scheiben|sportordnung|sporthandbuch|regelheft|regelwerksstand|katalogeintrag|detailablauf|kennziffernliste|ergänzungen|ergänzungsblatt|wettkampf|ausschreibung|geprüft|offiziell|dienst|ordonnanz|perkussion|steinschloss|luntenschloss|selbstlader|repetier|vorderlader|hinterlader|schwarzpulver|mindestens|höchstens|unter|über|für|freier|freie|freies|klassische|klassisches|frühe|stationen|stellung|stehend|kniend|liegend|beidhändig|einhändig|freihändig|lauf|rahmen|patronen|verstellbare|zivil|auch|klasse|klassen|serie|serien|schuss|ringe|wertung|zeitvorgabe|sekunden|beginn|wechsel|positionen|entfernung|grundprofil|arbeitsprofil|prüfung|jugend|nachwuchs|dynamisch|intervall|duell|magazinwechsel|sicherheitskontrolle|standortwechsel|kommando|gemäß)\\b)";
            return Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant);
        }

        public static string ProgramText(string text)
        {
            return T(text);
        }

        /// <summary>
        /// The code is trimmed and compared case-insensitively. Null means "de", and an unknown
        /// code falls back to index 0, which returns the canonical German text.
        /// </summary>
        public static string ProgramTextForLanguage(string text, string languageCode)
        {
            int targetIndex = 0;
            string code = (languageCode ?? "de").Trim().ToLowerInvariant();
            for (int i = 0; i < Codes.Length; i++)
            {
                if (string.Equals(Codes[i], code, StringComparison.OrdinalIgnoreCase))
                {
                    targetIndex = i;
                    break;
                }
            }
            return ProgramTextForLanguageIndex(text, targetIndex);
        }

        /// <summary>
        /// Same resolution chain as T, but for an explicit target index and without reading or
        /// changing languageIndex. Unlike T it has no final composite-key replacement and no extra
        /// Russian retry for numbered prefixes.
        /// </summary>
        private static string ProgramTextForLanguageIndex(string text, int targetIndex)
        {
            if (string.IsNullOrEmpty(text)) return text;
            targetIndex = Math.Max(0, Math.Min(targetIndex, Codes.Length - 1));

            string translated;
            // The helper translators are asked in a fixed order and the first hit wins, before any
            // table lookup or canonicalization.
            if (W1101DiagnosticText.TryTranslate(text, Codes[targetIndex], out translated)) return translated;
            if (W1101NetworkText.TryTranslate(text, Codes[targetIndex], out translated)) return translated;
            if (W1101Text.TryTranslateGerman(text, Codes[targetIndex], out translated)) return translated;

            // License text is tried on the raw input and again on its canonical form, so text
            // already shown in another language is still recognized.
            string licensed = W6320LicenseText.ForLanguage(text, Codes[targetIndex]);
            if (!string.Equals(licensed, text, StringComparison.Ordinal)) return licensed;
            string canonical = Canonical(text);
            licensed = W6320LicenseText.ForLanguage(canonical, Codes[targetIndex]);
            if (!string.Equals(licensed, canonical, StringComparison.Ordinal)) return licensed;

            // German target: the canonical key is the answer.
            if (targetIndex == 0) return canonical;

            // A trailing " ▼" marker is stripped, the rest translated recursively, and the marker
            // put back.
            if (canonical.EndsWith(" ▼", StringComparison.Ordinal))
                return ProgramTextForLanguageIndex(canonical.Substring(0, canonical.Length - " ▼".Length), targetIndex) + " ▼";

            string[] values;
            if (ExactProgramTexts.TryGetValue(canonical, out values) && values != null && values.Length != 0)
            {
                // A null slot in the full layout falls back to the German key.
                if (values.Length == Codes.Length)
                    return values[targetIndex] ?? canonical;

                if (values.Length == Codes.Length - 1)
                {
                    string value;
                    if (targetIndex != Codes.Length - 1)
                    {
                        value = values[Math.Max(0, Math.Min(targetIndex, values.Length - 1))];
                        if (value == null) return canonical;
                    }
                    else
                    {
                        value = W6320GreekText.TranslateExact(values[0] ?? canonical);
                    }
                    return value;
                }

                if (values.Length == Codes.Length - 2)
                {
                    if (targetIndex == 1)
                        return W6100RussianText.TranslateExact(values[0] ?? canonical);
                    if (targetIndex == Codes.Length - 1)
                        return W6320GreekText.TranslateExact(values[0] ?? canonical);
                    int index = targetIndex <= 0 ? 0 : targetIndex - 1;
                    return values[Math.Max(0, Math.Min(index, values.Length - 1))] ?? canonical;
                }

                return values[Math.Max(0, Math.Min(targetIndex, values.Length - 1))] ?? canonical;
            }

            if (Phrases.TryGetValue(canonical, out values) && values != null && values.Length != 0)
            {
                if (targetIndex == 1)
                    return W6100RussianText.TranslateExact(values[0] ?? canonical);
                if (targetIndex == Codes.Length - 1)
                    return W6320GreekText.TranslateExact(values[0] ?? canonical);
                // Unlike T there is no guard for index 0 here, because the German target has
                // already returned and the clamp covers the rest.
                int index = targetIndex - 1;
                return values[Math.Max(0, Math.Min(index, values.Length - 1))] ?? canonical;
            }

            // Last-resort Russian and Greek translators, used only when they change the text.
            if (targetIndex == 1)
            {
                string russian = W6100RussianText.TranslateExact(canonical);
                if (!string.Equals(russian, canonical, StringComparison.Ordinal)) return russian;
            }

            if (targetIndex == Codes.Length - 1)
            {
                string greek = W6320GreekText.TranslateExact(canonical);
                if (!string.Equals(greek, canonical, StringComparison.Ordinal)) return greek;
            }

            // "Text [?]" is translated as "Text" with " [?]" kept, but only when the inner part
            // actually changes.
            Match unresolved = Regex.Match(canonical, "^(.*?)(\\s+\\[\\?\\])$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (unresolved.Success)
            {
                string inner = ProgramTextForLanguageIndex(unresolved.Groups[1].Value, targetIndex);
                if (!string.Equals(inner, unresolved.Groups[1].Value, StringComparison.Ordinal))
                    return inner + unresolved.Groups[2].Value;
            }

            // Splits off identifiers such as "W-12-34", "W-3.1" or "2.1" followed by " - " or
            // whitespace, and translates the remainder. A bare "1 Text" does not match, because
            // plain digits need at least one ".n".
            Match numbered = Regex.Match(canonical, "^((?:(?:W-\\d{2}(?:-\\d{2}){1,2})|(?:W-\\d+(?:\\.\\d+)*)|(?:\\d+(?:\\.\\d+)+))(?:\\s+-\\s+|\\s+))(.+)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (numbered.Success)
            {
                string rest = numbered.Groups[2].Value;
                string restTranslated = ProgramTextForLanguageIndex(rest, targetIndex);
                if (!string.Equals(restTranslated, rest, StringComparison.Ordinal))
                    return numbered.Groups[1].Value + restTranslated;
            }

            if (canonical.StartsWith("Farbe: ", StringComparison.Ordinal))
                return ProgramTextForLanguageIndex("Farbe", targetIndex) + ": " + ProgramTextForLanguageIndex(canonical.Substring(7), targetIndex);

            // The language label always shows the target language's own display name, whatever
            // text followed the colon.
            if (canonical.StartsWith("Sprache: ", StringComparison.Ordinal))
                return ProgramTextForLanguageIndex("Sprache", targetIndex) + ": " + Names[targetIndex];

            if (canonical.IndexOf('\n') >= 0)
            {
                // The capture group keeps each "\n" or "\r\n" as its own array element, so Concat
                // rebuilds the original line breaks exactly. A lone "\r" is not a split point.
                string[] lines = Regex.Split(canonical, "(\\r?\\n)");
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i] == "\r\n" || lines[i] == "\n") continue;
                    string line = ProgramTextForLanguageIndex(lines[i], targetIndex);
                    if (!string.Equals(line, lines[i], StringComparison.Ordinal))
                    {
                        lines[i] = line;
                        changed = true;
                    }
                }
                if (changed) return string.Concat(lines);
            }

            return canonical;
        }

        /// <summary>
        /// Folds a text in any supported language back to its German key: Greek and Russian
        /// canonical forms first, then the case-insensitive reverse map. Unknown text, null and
        /// empty input come back unchanged.
        /// </summary>
        public static string Canonical(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            text = W6320GreekText.Canonical(text);
            text = W6100RussianText.Canonical(text);
            string canonical;
            if (!CanonicalProgramTexts.TryGetValue(text, out canonical)) return text;
            return canonical;
        }

        /// <summary>
        /// Records the untranslated text weakly against the control, overwriting any earlier
        /// record, then shows its translation. Disposed or null controls are ignored, and null text
        /// counts as empty.
        /// </summary>
        public static void SetLocalizedText(Control control, string originalText)
        {
            if (control == null || control.IsDisposed) return;
            GetOrAddOriginalText(OriginalControlText, control, originalText).Text = originalText ?? string.Empty;
            string translated = ProgramText(originalText ?? string.Empty);
            // Text is only assigned when the translation differs from what is shown.
            if (!string.Equals(control.Text, translated, StringComparison.Ordinal))
                control.Text = translated;
        }

        /// <summary>
        /// Resolution order: helper translators, license text (raw, then canonical), early return
        /// for German, the " ▼" marker, exact table, phrases, Russian or Greek translators, and
        /// then structural splitting. Each recursive call runs the whole chain on its piece, and
        /// null or empty text comes back as is.
        /// </summary>
        public static string T(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            string translated;
            if (W1101DiagnosticText.TryTranslate(text, CurrentLanguage, out translated)) return translated;
            if (W1101NetworkText.TryTranslate(text, CurrentLanguage, out translated)) return translated;
            if (W1101Text.TryTranslateGerman(text, CurrentLanguage, out translated)) return translated;

            string licensed = W6320LicenseText.T(text);
            if (!string.Equals(licensed, text, StringComparison.Ordinal)) return licensed;
            string canonical = Canonical(text);
            licensed = W6320LicenseText.T(canonical);
            if (!string.Equals(licensed, canonical, StringComparison.Ordinal)) return licensed;

            if (languageIndex == 0) return canonical;

            // Trims " ▼" (space plus marker, two characters), translates the rest, and re-appends
            // it.
            if (canonical.EndsWith(" ▼", StringComparison.Ordinal))
                return T(canonical.Substring(0, canonical.Length - " ▼".Length)) + " ▼";

            string exact;
            if (TryExactProgramText(canonical, out exact)) return exact;

            string[] values;
            if (Phrases.TryGetValue(canonical, out values)) return PhraseValue(values);

            if (string.Equals(CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
            {
                string russian = W6100RussianText.TranslateExact(canonical);
                if (!string.Equals(russian, canonical, StringComparison.Ordinal)) return russian;
            }

            if (string.Equals(CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase))
            {
                string greek = W6320GreekText.TranslateExact(canonical);
                if (!string.Equals(greek, canonical, StringComparison.Ordinal)) return greek;
            }

            text = canonical;

            Match unresolved = Regex.Match(text, "^(.*?)(\\s+\\[\\?\\])$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (unresolved.Success)
            {
                string inner = T(unresolved.Groups[1].Value);
                if (!string.Equals(inner, unresolved.Groups[1].Value, StringComparison.Ordinal))
                    return inner + unresolved.Groups[2].Value;
            }

            // The remainder after an identifier prefix goes back through T; if that leaves it
            // unchanged, Russian gets one more direct try on the bare remainder.
            Match numbered = Regex.Match(text, "^((?:(?:W-\\d{2}(?:-\\d{2}){1,2})|(?:W-\\d+(?:\\.\\d+)*)|(?:\\d+(?:\\.\\d+)+))(?:\\s+-\\s+|\\s+))(.+)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (numbered.Success)
            {
                string rest = numbered.Groups[2].Value;
                string restTranslated = T(rest);
                if (!string.Equals(restTranslated, rest, StringComparison.Ordinal))
                    return numbered.Groups[1].Value + restTranslated;
                if (string.Equals(CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
                {
                    string russianRest = W6100RussianText.TranslateExact(rest);
                    if (!string.Equals(russianRest, rest, StringComparison.Ordinal))
                        return numbered.Groups[1].Value + russianRest;
                }
            }

            // The label "Farbe: " is split off, and both the label and the value after it are
            // translated separately.
            if (text.StartsWith("Farbe: ", StringComparison.Ordinal))
                return T("Farbe") + ": " + T(text.Substring(7));

            if (text.StartsWith("Sprache: ", StringComparison.Ordinal))
                return T("Sprache") + ": " + CurrentLanguageName;

            if (text.IndexOf('\n') >= 0)
            {
                string[] lines = Regex.Split(text, "(\\r?\\n)");
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i] == "\r\n" || lines[i] == "\n") continue;
                    string line = T(lines[i]);
                    if (!string.Equals(line, lines[i], StringComparison.Ordinal))
                    {
                        lines[i] = line;
                        changed = true;
                    }
                }
                if (changed) return string.Concat(lines);
            }

            // Text without ": " or line breaks cannot contain a composite key, so it is returned
            // untranslated here.
            if (text.IndexOf(": ", StringComparison.Ordinal) < 0 && text.IndexOf('\n') < 0 && text.IndexOf('\r') < 0)
                return text;

            string result = text;
            // Longest keys first, and every occurrence is replaced. Later, shorter keys search the
            // partly replaced result, so they may also match inside a replacement already
            // inserted.
            foreach (string key in StructuredProgramCompositeKeys)
            {
                if (result.IndexOf(key, StringComparison.Ordinal) < 0) continue;
                string replacement;
                if (!TryExactProgramText(key, out replacement))
                {
                    if (!Phrases.TryGetValue(key, out values)) continue;
                    replacement = PhraseValue(values);
                }
                if (!string.Equals(key, replacement, StringComparison.Ordinal))
                    result = result.Replace(key, replacement);
            }
            return result;
        }

        /// <summary>
        /// Each overload passes its text and caption through ProgramText before showing the box,
        /// and the buttons, icon, default button and owner arguments unchanged.
        /// </summary>
        public static DialogResult ShowMessage(string text)
        {
            return MessageBox.Show(ProgramText(text));
        }

        public static DialogResult ShowMessage(string text, string caption)
        {
            return MessageBox.Show(ProgramText(text), ProgramText(caption));
        }

        public static DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(ProgramText(text), ProgramText(caption), buttons, icon);
        }

        public static DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(ProgramText(text), ProgramText(caption), buttons, icon, defaultButton);
        }

        public static DialogResult ShowMessage(IWin32Window owner, string text)
        {
            return MessageBox.Show(owner, ProgramText(text));
        }

        public static DialogResult ShowMessage(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, ProgramText(text), ProgramText(caption), buttons, icon);
        }

        public static DialogResult ShowMessage(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(owner, ProgramText(text), ProgramText(caption), buttons, icon, defaultButton);
        }

        /// <summary>
        /// Keeps one binding per ToolTip and control pair, updating its original text when the pair
        /// is registered again. The Disposed handler is attached only when the control's collection
        /// is first created, and disposed or null arguments are ignored.
        /// </summary>
        public static void SetToolTip(ToolTip toolTip, Control control, string originalText)
        {
            if (toolTip == null || control == null || control.IsDisposed) return;

            ToolTipBindingCollection collection;
            if (!ToolTipBindingsByControl.TryGetValue(control, out collection))
            {
                collection = new ToolTipBindingCollection();
                ToolTipBindingsByControl.Add(control, collection);
                control.Disposed += RemoveToolTipBindings;
            }

            ToolTipBinding binding = null;
            foreach (ToolTipBinding existing in collection.Bindings)
            {
                if (existing != null && ReferenceEquals(existing.ToolTip, toolTip))
                {
                    binding = existing;
                    break;
                }
            }

            if (binding == null)
            {
                // The binding holds the ToolTip strongly but the control only weakly, and the
                // global list holds the binding weakly.
                binding = new ToolTipBinding { ToolTip = toolTip, Control = new WeakReference(control) };
                collection.Bindings.Add(binding);
                ToolTipBindings.Add(new WeakReference(binding));
            }

            binding.OriginalText = originalText ?? string.Empty;
            toolTip.SetToolTip(control, ProgramText(binding.OriginalText));

            // Compaction runs each time the list reaches a multiple of 64 above 64 (128, 192, …),
            // which keeps the sweep occasional.
            if (ToolTipBindings.Count > 64 && (ToolTipBindings.Count & 63) == 0)
                CompactToolTipBindings();
        }

        /// <summary>
        /// Dropping the collection releases the control's bindings, so their weak entries in
        /// ToolTipBindings die and are removed by the next sweep.
        /// </summary>
        private static void RemoveToolTipBindings(object sender, EventArgs e)
        {
            Control control = sender as Control;
            if (control != null)
                ToolTipBindingsByControl.Remove(control);
        }

        /// <summary>
        /// Walks backwards so RemoveAt never skips an element. Removes entries whose binding,
        /// ToolTip or control is gone, or whose control is disposed.
        /// </summary>
        private static void CompactToolTipBindings()
        {
            for (int i = ToolTipBindings.Count - 1; i >= 0; i--)
            {
                WeakReference reference = ToolTipBindings[i];
                ToolTipBinding binding = reference == null ? null : reference.Target as ToolTipBinding;
                Control control = binding == null || binding.Control == null ? null : binding.Control.Target as Control;
                if (binding == null || binding.ToolTip == null || control == null || control.IsDisposed)
                    ToolTipBindings.RemoveAt(i);
            }
        }

        /// <summary>
        /// Same sweep as CompactToolTipBindings, but each live binding gets its stored original
        /// text re-translated into the current language.
        /// </summary>
        private static void ApplyToolTips()
        {
            for (int i = ToolTipBindings.Count - 1; i >= 0; i--)
            {
                WeakReference reference = ToolTipBindings[i];
                ToolTipBinding binding = reference == null ? null : reference.Target as ToolTipBinding;
                Control control = binding == null || binding.Control == null ? null : binding.Control.Target as Control;
                if (binding == null || binding.ToolTip == null || control == null || control.IsDisposed)
                    ToolTipBindings.RemoveAt(i);
                else
                    binding.ToolTip.SetToolTip(control, ProgramText(binding.OriginalText ?? string.Empty));
            }
        }

        public static string CurrentDocumentSuffix
        {
            // The current code in upper case, for example "EN".
            get { return CurrentLanguage.ToUpperInvariant(); }
        }

        /// <summary>
        /// Any exception, including one raised inside Apply, ends the loop and is swallowed, so
        /// forms after the failing one keep their previous text.
        /// </summary>
        public static void ApplyAllOpenForms()
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                    Apply(form);
            }
            catch
            {
            }
        }
    }
}
