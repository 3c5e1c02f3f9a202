using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    internal static partial class W6320GreekText
    {
        /// <summary>
        /// The Greek tables hold no entries: TranslateExact then returns every text unchanged and
        /// the Greek UI falls back to the program's other tables.
        /// </summary>
        static W6320GreekText()
        {
            Overrides = new Dictionary<string, string>(StringComparer.Ordinal);
            Exact = new Dictionary<string, string>(StringComparer.Ordinal);
            CanonicalExact = BuildCanonicalExact();
        }
    }
}
