using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SchiesssportManagerW
{
    /// <summary>
    /// The ranking of one competition without a window, as the browser view shows it: the same
    /// rule as W-05 (RankedRow.Rank).
    /// </summary>
    internal static class W1130Ranking
    {
        internal static List<RankedRow> Build(CompetitionRecord competition, AppData data)
        {
            return competition == null ? new List<RankedRow>() : RankedRow.Rank(competition);
        }
    }
}
