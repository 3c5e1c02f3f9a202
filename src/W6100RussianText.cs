/*
 * Translates display text into Russian. Exact lookups come first, with the override table checked
 * before the general table. Otherwise ordered phrase and fragment keys are substituted inside
 * longer text. A reverse map turns a translation back into its source text, and when two sources
 * share a translation the override source is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    internal static partial class W6100RussianText
    {
        private static Dictionary<string,string> BuildCanonicalExact()
        {
            // Keys here are translations, compared case-insensitively under the current culture,
            // so Canonical ignores case.
            Dictionary<string,string> canonical=new Dictionary<string,string>(StringComparer.CurrentCultureIgnoreCase);
            AddCanonicalExact(canonical,ProgramExactOverrides);
            AddCanonicalExact(canonical,Exact);
            return canonical;
        }

        private static void AddCanonicalExact(Dictionary<string,string> canonical,Dictionary<string,string> source)
        {
            // Entries with null values are skipped, and a translation already present keeps its
            // first source.
            foreach(KeyValuePair<string,string> pair in source)
                if(pair.Value!=null&&!canonical.ContainsKey(pair.Value))canonical.Add(pair.Value,pair.Key);
        }

        internal static bool CanTranslate(string text)
        {
            if(string.IsNullOrWhiteSpace(text))return false;
            // True for an exact key or for any ordered key found anywhere as an ordinal substring,
            // without Replace's whole-word rule.
            return Exact.ContainsKey(text)||Fragments.ContainsKey(text)||OrderedExact.Any(x=>text.IndexOf(x.Key,StringComparison.Ordinal)>=0)||OrderedFragments.Any(x=>text.IndexOf(x.Key,StringComparison.Ordinal)>=0);
        }

        internal static bool CanTranslateExact(string text)
        {
            if(string.IsNullOrWhiteSpace(text))return false;
            return ProgramExactOverrides.ContainsKey(text)||Exact.ContainsKey(text);
        }

        internal static string TranslateExact(string text)
        {
            // Null or empty input comes back unchanged, but whitespace still goes to lookup.
            if(string.IsNullOrEmpty(text))return text;
            string exact;
            if(ProgramExactOverrides.TryGetValue(text,out exact))return exact;
            return Exact.TryGetValue(text,out exact)?exact:text;
        }

        internal static string Translate(string text)
        {
            if(string.IsNullOrEmpty(text))return text;
            string exact;
            if(ProgramExactOverrides.TryGetValue(text,out exact))return exact;
            if(Exact.TryGetValue(text,out exact))return exact;

            // Phrases are applied before fragments, each on the previous output, so a later key
            // can match text an earlier replacement produced.
            string result=text;
            foreach(KeyValuePair<string,string> pair in OrderedExact)
                result=Replace(result,pair.Key,pair.Value);
            foreach(KeyValuePair<string,string> pair in OrderedFragments)
                result=Replace(result,pair.Key,pair.Value);
            return result;
        }

        internal static string Canonical(string text)
        {
            if(string.IsNullOrEmpty(text))return text;
            string original;
            return CanonicalExact.TryGetValue(text,out original)?original:text;
        }

        private static string Replace(string text,string source,string target)
        {
            if(string.IsNullOrEmpty(source)||text.IndexOf(source,StringComparison.Ordinal)<0)return text;
            // Single-token keys of at most 14 characters replace only whole words, so "Zeit" is
            // left alone inside "Zeitplan". Longer keys or keys with spaces are plain ordinal
            // replacements.
            bool word=Regex.IsMatch(source,@"^[\p{L}\p{N}ÄÖÜäöüß\-]+$")&&source.Length<=14;
            return word?Regex.Replace(text,@"(?<![\p{L}\p{N}_])"+Regex.Escape(source)+@"(?![\p{L}\p{N}_])",target):text.Replace(source,target);
        }
    }
}
