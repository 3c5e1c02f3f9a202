using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SchiesssportManagerW
{
    /// <summary>
    /// The ranking of one competition without a window, as the browser view shows it. Within each
    /// value class the highest total comes first; equal totals are decided by the smaller entered
    /// tie distance (Trefferlage), then by the manual priority (1 before 2, unset last). Rows that
    /// nothing separates share a place.
    /// </summary>
    internal static class W1130Ranking
    {
        internal static List<RankedRow> Build(CompetitionRecord competition, AppData data)
        {
            List<RankedRow> rows = new List<RankedRow>();
            if (competition == null) return rows;
            var groups = (competition.Participants ?? new List<ParticipantResult>()).Where(x => x != null)
                .GroupBy(x => (x.ValueClass ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                List<ParticipantResult> ordered = group
                    .OrderByDescending(x => x.Total)
                    .ThenBy(x => x.TieDistanceEntered ? x.TieDistanceMm : decimal.MaxValue)
                    .ThenBy(x => x.ManualPriority > 0 ? x.ManualPriority : int.MaxValue)
                    .ThenBy(x => x.StartNumber ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToList();
                int place = 0;
                for (int i = 0; i < ordered.Count; i++)
                {
                    ParticipantResult value = ordered[i];
                    ParticipantResult before = i > 0 ? ordered[i - 1] : null;
                    if (before == null || !Tied(before, value)) place = i + 1;
                    bool sharesTotal = ordered.Any(x => !ReferenceEquals(x, value) && x.Total == value.Total);
                    rows.Add(new RankedRow
                    {
                        Place = place,
                        StartNumber = value.StartNumber ?? "",
                        Name = value.FullName,
                        Club = value.Club ?? "",
                        ValueClass = group.Key,
                        Series = string.Join(" / ", (value.SeriesValues ?? new List<decimal>()).Select(x => x.ToString("0.##", CultureInfo.InvariantCulture))),
                        Total = value.Total,
                        Decision = !sharesTotal ? "" : value.TieDistanceEntered ? "Trefferlage " + value.TieDistanceMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm" : value.ManualPriority > 0 ? "Manuelle Entscheidung " + value.ManualPriority : "Gleichstand"
                    });
                }
            }
            return rows;
        }

        private static bool Tied(ParticipantResult left, ParticipantResult right)
        {
            return left.Total == right.Total &&
                   left.TieDistanceEntered == right.TieDistanceEntered && (!left.TieDistanceEntered || left.TieDistanceMm == right.TieDistanceMm) &&
                   left.ManualPriority == right.ManualPriority;
        }
    }
}
