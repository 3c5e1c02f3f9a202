/*
 * Translates whole strings through two lookup tables and maps translated strings back to their
 * source keys. Forward lookups try Overrides first, then Exact, and return the input unchanged
 * when neither has it. The reverse map is built from both tables, with Overrides entries added
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Media;
using System.Security;
using System.Security.Cryptography;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal static partial class W6320GreekText
    {
        /// <summary>
        /// Consulted before Exact, so its entries win both in forward lookups and in the reverse
        /// map.
        /// </summary>
        private static readonly Dictionary<string, string> Overrides;

        private static readonly Dictionary<string, string> Exact;

        /// <summary>
        /// Reverse map from a translated value to its source key.
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalExact;

        /// <summary>
        /// Both source tables must be filled before this runs. Because Overrides is added first, a
        /// shared value keeps the override key: with Overrides "A"→"X" and Exact "B"→"X",
        /// Canonical("X") returns "A".
        /// </summary>
        private static Dictionary<string, string> BuildCanonicalExact()
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            AddCanonical(result, W6320GreekText.Overrides);
            AddCanonical(result, W6320GreekText.Exact);
            return result;
        }

        private static void AddCanonical(Dictionary<string, string> canonical, Dictionary<string, string> source)
        {
            foreach (KeyValuePair<string, string> item in source)
            {
                // Empty values are skipped, and a value that is already present keeps its first
                // key, so duplicates never make Add throw.
                if (!string.IsNullOrEmpty(item.Value) && !canonical.ContainsKey(item.Value))
                {
                    canonical.Add(item.Value, item.Key);
                }
            }
        }

        internal static string TranslateExact(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            string result;
            if (Overrides.TryGetValue(text, out result))
            {
                return result;
            }
            // Unmatched text comes back unchanged, so the result alone can't show a miss;
            // CanTranslateExact can.
            if (!Exact.TryGetValue(text, out result))
            {
                return text;
            }
            return result;
        }

        internal static bool CanTranslateExact(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                if (!Overrides.ContainsKey(text))
                {
                    return Exact.ContainsKey(text);
                }
                return true;
            }
            return false;
        }

        internal static string Canonical(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            string result;
            // Text that is not a known translation, including untranslated source text, is
            // returned as is.
            if (!CanonicalExact.TryGetValue(text, out result))
            {
                return text;
            }
            return result;
        }

        internal static void AddCanonicalTranslations(Dictionary<string, string> canonical)
        {
            if (canonical == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> item in CanonicalExact)
            {
                // Entries the caller already has are kept, and only missing keys are added.
                if (!canonical.ContainsKey(item.Key))
                {
                    canonical.Add(item.Key, item.Value);
                }
            }
        }
    }
}
