/*
 * Declares plain data holders for an import: string tables, numbered input rows, per-row member
 * changes gathered into a plan with errors, and an output sheet with column widths.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace SchiesssportManagerW {
    sealed class W2510Table { internal string Name; internal List<string> Headers = new List<string>(); internal List<List<string>> Rows = new List<List<string>>(); }

    /// <summary>
    /// Field keys compare ordinally, so lookups by header name are case-sensitive and
    /// culture-independent.
    /// </summary>
    sealed class W2510ImportRow { internal int Number; internal Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal); }
    sealed class W2510MemberChange { internal W2510ImportRow Input; internal string ExistingId; internal bool Same; internal bool Apply; }
    sealed class W2510MemberPlan { internal string Fingerprint; internal List<W2510MemberChange> Changes = new List<W2510MemberChange>(); internal List<string> Errors = new List<string>(); }
    sealed class W2510Sheet { internal string Name; internal string[] Headers; internal double[] Widths; internal List<object[]> Rows = new List<object[]>(); }
}
