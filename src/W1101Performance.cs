/*
 * Collects shooting results from club competitions and mobile sessions into one list of samples,
 * sorted by date and then shooter, for performance views. Build filters both sources by date
 * range, an optional member and a normalized event type, and skips withdrawn records, plus demo
 * records on the competition side. It then fills one sample per competition participant or mobile
 * session. TypeKey sorts event types into three buckets. Key builds composite keys so that samples
 * scored under the same rules share a RuleKey.
 */
namespace SchiesssportManagerW {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;

    internal sealed class W1101PerformanceSample {
        internal DateTime Date;
        internal string Shooter, MemberId, Type, Discipline, RuleVersion, RuleKey, Source, ScoreUnit, ScoreDirection;
        internal bool DerivedMetricsAvailable;
        internal decimal Total, Maximum;
        /// <summary>
        /// Null when Maximum is not positive or Total lies outside 0..Maximum; for mobile samples
        /// also when the score is not numeric.
        /// </summary>
        internal decimal? Percent;
    }

    internal static class W1101Performance {
        /// <summary>
        /// Anything other than training or championship, including null or empty input, falls into
        /// "wettkampf".
        /// </summary>
        internal static string TypeKey(string value) {
            var key = (W500Localization.Canonical(value ?? "")).Trim().ToLowerInvariant();
            return key == "training" ? "training" : key == "meisterschaft" || key == "championship" ? "meisterschaft" : "wettkampf";
        }

        internal static bool TryDate(string value, out DateTime date) {
            // Parsing uses the invariant culture, so the result does not depend on the machine's
            // locale.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out date);
        }

        /// <summary>
        /// Each value is written as its length, a colon and its text, so ("ab","c") gives "2:ab1:c"
        /// and ("a","bc") gives "1:a2:bc", and the two never collide; null becomes "0:".
        /// </summary>
        private static string Key(params object[] values) {
            return string.Concat(values.Select(x => { string text = Convert.ToString(x, CultureInfo.InvariantCulture) ?? ""; return text.Length.ToString(CultureInfo.InvariantCulture) + ":" + text; }));
        }

        internal static List<W1101PerformanceSample> Build(AppData data, string memberId, DateTime from, DateTime to, string type) {
            var result = new List<W1101PerformanceSample>();
            // A reversed range yields an empty list.
            if (data == null || from.Date > to.Date) return result;
            // Members are looked up by Id case-insensitively, and when Ids repeat the first record
            // wins.
            var members = (data.Members ?? new List<MemberRecord>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var competition in data.Competitions ?? new List<CompetitionRecord>()) {
                if (competition == null || competition.IsDemo || W1101Exchange.IsWithdrawn(competition.RecordStatus) || competition.Date.Date < from.Date || competition.Date.Date > to.Date) continue;
                // A non-empty type must already be one of TypeKey's outputs, or nothing matches.
                var kind = TypeKey(competition.EventType); if (!string.IsNullOrEmpty(type) && kind != type) continue;
                // A positive snapshot wins; otherwise the maximum is computed, e.g. 6 series × 10
                // shots × 10 = 600.
                decimal maximum = competition.OfficialMaximumResultSnapshot > 0m ? competition.OfficialMaximumResultSnapshot : competition.SeriesCount * competition.ShotsPerSeries * competition.MaxPerShot;
                foreach (var participant in competition.Participants ?? new List<ParticipantResult>()) {
                    if (participant == null || participant.IsDemo || W1101Exchange.IsWithdrawn(participant.RecordStatus) || string.IsNullOrWhiteSpace(participant.MemberId) || !string.IsNullOrEmpty(memberId) && !string.Equals(memberId, participant.MemberId, StringComparison.OrdinalIgnoreCase)) continue;
                    // An unknown member leaves member null, and the shooter's name falls back to
                    // the participant's own name.
                    MemberRecord member; members.TryGetValue(participant.MemberId, out member);
                    // The trim drops the separator when the code or name is empty, so " · Name"
                    // becomes "Name". A total of 540 out of 600 gives Percent 90.
                    result.Add(new W1101PerformanceSample { Date = competition.Date.Date, Shooter = member == null ? participant.FullName : member.FullName, MemberId = participant.MemberId, Type = kind, Discipline = (competition.DisciplineCode + " · " + competition.DisciplineName).Trim(' ', '·'), RuleVersion = competition.RuleVersion, Source = "W", Total = participant.Total, Maximum = maximum, ScoreUnit = "Ringe", ScoreDirection = "higher", DerivedMetricsAvailable = true, Percent = maximum > 0m && participant.Total >= 0m && participant.Total <= maximum ? 100m * participant.Total / maximum : (decimal?)null, RuleKey = Key("W", competition.Federation, competition.DisciplineCode, competition.RuleVersion, competition.Distance, competition.SeriesCount, competition.ShotsPerSeries, competition.MaxPerShot, maximum, competition.ProfileSummary) });
                }
            }
            foreach (var session in data.MobileSessions ?? new List<MobileSessionRecord>()) {
                if (session == null || W1101Exchange.IsWithdrawn(session.RecordStatus)) continue;
                DateTime date; if (!TryDate(session.Date, out date) || date.Date < from.Date || date.Date > to.Date || string.IsNullOrWhiteSpace(session.MemberId) || !string.IsNullOrEmpty(memberId) && !string.Equals(memberId, session.MemberId, StringComparison.OrdinalIgnoreCase)) continue;
                var kind = TypeKey(session.Type); if (!string.IsNullOrEmpty(type) && kind != type) continue;
                MemberRecord member; members.TryGetValue(session.MemberId, out member);
                // With no type filter, championship sessions count only for members whose
                // ExternalResultsInOverallStatistics is true; an explicit "meisterschaft" filter
                // includes them all.
                if (kind == "meisterschaft" && string.IsNullOrEmpty(type) && (member == null || member.ExternalResultsInOverallStatistics != true)) continue;
                // A percentage is only meaningful for higher-is-better scores that have a unit.
                bool numeric = session.DerivedMetricsAvailable && !string.IsNullOrWhiteSpace(session.ScoreUnit) && string.Equals(session.ScoreDirection, "higher", StringComparison.OrdinalIgnoreCase);
                result.Add(new W1101PerformanceSample { Date = date.Date, Shooter = member == null ? session.SenderName : member.FullName, MemberId = session.MemberId, Type = kind, Discipline = (session.DisciplineCode + " · " + session.DisciplineName).Trim(' ', '·'), RuleVersion = session.RuleVersion, Source = "M", Total = session.Total, Maximum = session.MaxScore, ScoreUnit = session.ScoreUnit, ScoreDirection = session.ScoreDirection, DerivedMetricsAvailable = session.DerivedMetricsAvailable, Percent = numeric && session.MaxScore > 0m && session.Total >= 0m && session.Total <= session.MaxScore ? 100m * session.Total / session.MaxScore : (decimal?)null, RuleKey = MobileRuleKey(session) });
            }
            return result.OrderBy(x => x.Date).ThenBy(x => x.Shooter).ToList();
        }

        /// <summary>
        /// With a snapshot and a non-blank checksum, the key is built from the checksum. A parse
        /// failure gives a per-session key that matches no other sample. Anything else falls back
        /// to the descriptive fields.
        /// </summary>
        private static string MobileRuleKey(MobileSessionRecord session) {
            if (!string.IsNullOrWhiteSpace(session.SessionSnapshotJson)) {
                try { string checksum = W1101Exchange.SemanticRuleChecksum(SmxJsonParser.Parse(session.SessionSnapshotJson)); if (!string.IsNullOrWhiteSpace(checksum)) return Key("M", session.LocalDisciplineKey, checksum, session.ShotCount, session.MaxScore, session.ScoreUnit, session.ScoreDirection); } catch (Exception) { return Key("M-unverified", session.Id); }
            }
            return Key("M-legacy", session.Federation, session.DisciplineId, session.DisciplineCode, session.RuleVersion, session.Distance, session.Position, session.TimeRule, session.ShotCount, session.MaxScore, session.ScoreUnit, session.ScoreDirection);
        }
    }
}
