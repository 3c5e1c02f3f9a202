using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One line of the W-05 ranking. Places are counted separately in every ranking class.
    /// </summary>
    internal sealed class RankedRow
    {
        public int Place { get; set; }
        public string StartNumber { get; set; }
        public string Name { get; set; }
        public string Club { get; set; }
        public string ValueClass { get; set; }
        public string Series { get; set; }
        public decimal Total { get; set; }
        public string Decision { get; set; }

        /// <summary>
        /// The class a participant is ranked in: the value class ("Offene Wertung" when empty),
        /// followed by execution and sight where they are set, because shooters with another
        /// execution or sight do not compete with each other.
        /// </summary>
        internal static string RankingClass(ParticipantResult p)
        {
            string valueClass = p == null || string.IsNullOrWhiteSpace(p.ValueClass) ? "Offene Wertung" : p.ValueClass.Trim();
            if (p == null) return valueClass;
            return string.Join(" · ", new[] { valueClass, p.Execution, p.Sight }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray());
        }

        /// <summary>
        /// Highest total first. An equal total is decided by the measured tie distance (an
        /// entered distance beats a missing one, a smaller one beats a larger one), then by the
        /// manual priority (1 before 2, 0 means none). Participants still equal after that share
        /// the place, and the next place is skipped (1, 2, 2, 4).
        /// </summary>
        internal static List<RankedRow> Rank(CompetitionRecord competition)
        {
            List<RankedRow> rows = new List<RankedRow>();
            if (competition == null || competition.Participants == null) return rows;
            var classes = competition.Participants.Where(x => x != null)
                .GroupBy(RankingClass, StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);
            foreach (var group in classes)
            {
                List<ParticipantResult> ordered = group.OrderBy(x => x, Comparer<ParticipantResult>.Create(Compare))
                    .ThenBy(x => NaturalKey(x.StartNumber), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.FullName, StringComparer.CurrentCultureIgnoreCase).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    ParticipantResult p = ordered[i];
                    int first = i;
                    while (first > 0 && Compare(ordered[first - 1], p) == 0) first--;
                    rows.Add(new RankedRow
                    {
                        Place = first + 1,
                        StartNumber = p.StartNumber ?? "",
                        Name = p.FullName,
                        Club = p.Club ?? "",
                        ValueClass = group.Key,
                        Series = string.Join(" / ", (p.SeriesValues ?? new List<decimal>()).Select(v => v.ToString("0.##", CultureInfo.CurrentCulture)).ToArray()),
                        Total = p.Total,
                        Decision = DecisionText(p, ordered)
                    });
                }
            }
            return rows;
        }

        private static int Compare(ParticipantResult a, ParticipantResult b)
        {
            int result = b.Total.CompareTo(a.Total);
            if (result != 0) return result;
            if (a.TieDistanceEntered != b.TieDistanceEntered) return a.TieDistanceEntered ? -1 : 1;
            if (a.TieDistanceEntered && (result = a.TieDistanceMm.CompareTo(b.TieDistanceMm)) != 0) return result;
            return Priority(a).CompareTo(Priority(b));
        }

        private static int Priority(ParticipantResult p)
        {
            return p.ManualPriority > 0 ? p.ManualPriority : int.MaxValue;
        }

        private static string DecisionText(ParticipantResult p, List<ParticipantResult> group)
        {
            List<ParticipantResult> tied = group.Where(x => !ReferenceEquals(x, p) && x.Total == p.Total).ToList();
            if (tied.Count == 0) return "";
            if (tied.Any(x => Compare(x, p) == 0)) return "Gleichstand – noch nicht entschieden";
            if (p.TieDistanceEntered && !tied.Any(x => x.TieDistanceEntered && x.TieDistanceMm == p.TieDistanceMm))
                return "Gleichstand – Trefferlage " + p.TieDistanceMm.ToString("0.00", CultureInfo.CurrentCulture) + " mm";
            if (p.ManualPriority > 0) return "Gleichstand – Priorität " + p.ManualPriority.ToString(CultureInfo.InvariantCulture);
            return "Gleichstand – Trefferlage nicht erfasst";
        }

        /// <summary>
        /// Digit groups padded to ten places, so "10" sorts after "9" and K.150 after K.15.
        /// </summary>
        internal static string NaturalKey(string value)
        {
            return System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\d+", m => m.Value.TrimStart('0').PadLeft(10, '0'));
        }
    }
}
