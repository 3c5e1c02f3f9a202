/*
 * Brings an AppData instance into a consistent state for its organizations, memberships and
 * members. EnsureW3Data creates any missing lists and seeds a fixed set of top-level federations,
 * plus two state associations under DSB. It also forces the configured host club into place when
 * personalization is locked, turns each named club into an organization record, and assigns codes
 * and default memberships. It finishes by filling ids, timestamps, revision and status through the
 * Ensure*Metadata helpers. The Find* lookups compare trimmed text ignoring case and return the
 * first match, so list order decides ties; the code generators take the highest existing number
 * and add one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    internal static class W3DataTools
    {
        /// <summary>
        /// Each step only adds missing records or fills blank values, except for the host club and
        /// the fixed user, whose fields are overwritten on every call. Because of this, the method
        /// can run again on data it has already processed.
        /// </summary>
        public static void EnsureW3Data(AppData data)
        {
            // A null AppData is left as is; every later step relies on the lists created just
            // below being non-null.
            if (data == null) return;
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            if (data.Memberships == null) data.Memberships = new List<MembershipRecord>();
            if (data.Members == null) data.Members = new List<MemberRecord>();
            if (data.ImportLogs == null) data.ImportLogs = new List<ImportLogRecord>();
            if (data.DemoGroups == null) data.DemoGroups = new List<DemoGroupRecord>();
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();

            // Roots are keyed by short name, so an existing record with that short name is kept
            // unchanged even if its full name or type differs.
            AddRootIfMissing(data, "DSB", "Deutscher Schützenbund", "Bund / Dachverband", "DSB", "");
            AddRootIfMissing(data, "BDS", "Bund Deutscher Sportschützen", "Bund / Dachverband", "BDS", "");
            AddRootIfMissing(data, "BDMP", "Bund der Militär- und Polizeischützen", "Bund / Dachverband", "BDMP", "");
            AddRootIfMissing(data, "DSU", "Deutsche Schießsport Union", "Bund / Dachverband", "DSU", "");
            AddRootIfMissing(data, "BHDS", "Bund der Historischen Deutschen Schützenbruderschaften", "Bund / Dachverband", "BHDS", "");
            AddRootIfMissing(data, "VdRBw", "Verband der Reservisten der Deutschen Bundeswehr", "Bund / Dachverband", "VdRBw", "");
            // The short name is KYFF but the federation label is the full name;
            // AvailableFederations maps a bare KYFF to the same label.
            AddRootIfMissing(data, "KYFF", "Kyffhäuserbund", "Bund / Dachverband", "Kyffhäuserbund", "");
            AddRootIfMissing(data, "BKV", "Bayerische Kameraden- und Soldatenvereinigung", "Bund / Dachverband", "BKV", "");
            AddRootIfMissing(data, "BSB", "Bayerischer Soldatenbund 1874", "Bund / Dachverband", "BSB", "");
            OrganizationRecord dsb = FindByShortName(data, "DSB");
            if (dsb != null)
            {
                // HSV is filed under federation DSB, while BSSB carries its own label. Because its
                // type contains Landesverband, BSSB appears as a separate entry in
                // AvailableFederations.
                AddChildIfMissing(data, dsb.Id, "HSV", "Hessischer Schützenverband", "Landesverband", "DSB");
                AddChildIfMissing(data, dsb.Id, "BSSB", "Bayerischer Sportschützenbund", "Landesverband", "BSSB");
            }

            // Null config values become empty strings, so the checks below only need
            // IsNullOrWhiteSpace.
            string fixedHost = (W1703EditionConfig.FixedHostClub ?? "").Trim();
            string fixedOrgId = (W1703EditionConfig.SoftwareOrganizationId ?? "").Trim();
            // The host record is found by name, short name or alias first, then by configured
            // code, and otherwise appended. Its code, names, type, order and status are then
            // rewritten each run, so manual edits to these fields do not survive.
            if (W1703EditionConfig.PersonalizationLocked && !string.IsNullOrWhiteSpace(fixedHost))
            {
                OrganizationRecord host = FindByName(data, fixedHost);
                if (host == null && !string.IsNullOrWhiteSpace(fixedOrgId))
                    host = FindByCode(data, fixedOrgId);
                if (host == null)
                {
                    host = new OrganizationRecord();
                    data.Organizations.Add(host);
                }
                host.OrganizationCode = fixedOrgId;
                host.Name = fixedHost;
                host.ShortName = fixedHost;
                host.OrganizationType = "Verein / lokale Organisation";
                host.SortOrder = 10;
                host.Active = true;
                host.RecordStatus = "aktiv";
            }
            if (data.Clubs != null)
            {
                // Every non-blank club name with no matching organization gets a new record. Its
                // federation is copied from the ClubDirectory entry with the same trimmed name
                // (ignoring case), and its parent is resolved from that federation.
                foreach (string club in data.Clubs.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    if (FindByName(data, club) == null)
                    {
                        OrganizationRecord o = new OrganizationRecord();
                        o.OrganizationCode = "";
                        o.Name = club.Trim();
                        o.ShortName = club.Trim();
                        o.OrganizationType = "Verein / lokale Organisation";
                        ClubDirectoryRecord source = data.ClubDirectory == null ? null : data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals((x.Name ?? "").Trim(), club.Trim(), StringComparison.OrdinalIgnoreCase));
                        o.Federation = source == null ? "" : (source.Federation ?? "").Trim();
                        OrganizationRecord parent = FindFederationOrganization(data, o.Federation);
                        o.ParentId = parent == null ? "" : parent.Id;
                        // The count grows with each addition, so clubs keep their list order after
                        // the seeded records. For example, with 12 organizations present the next
                        // club gets 12 * 10 + 100 = 220.
                        o.SortOrder = data.Organizations.Count * 10 + 100;
                        data.Organizations.Add(o);
                    }
                }
            }

            // Re-applies the code rule to every organization: the host club gets the configured
            // id, and all others keep their own code trimmed. Only the host also has its type and
            // parent recomputed from its federation.
            foreach (OrganizationRecord org in data.Organizations)
            {
                if (org == null)
                    continue;
                bool fixedOrg = IsFixedPersonalizedOrganization(org.Name);
                org.OrganizationCode = AssignedOrganizationCode(org.Name, org.OrganizationCode);
                if (fixedOrg)
                {
                    org.OrganizationType = "Verein / lokale Organisation";
                    OrganizationRecord parent = FindFederationOrganization(data, org.Federation);
                    org.ParentId = parent == null ? "" : parent.Id;
                }
            }

            // membershipOrder advances for every member, whether or not a membership is created,
            // so SortOrder follows the member's position. The third member gets 30.
            int membershipOrder = 1;
            foreach (MemberRecord member in data.Members)
            {
                // Runs first so member.Id is set before the membership check and MemberId
                // assignment below use it.
                EnsureMemberMetadata(member);
                // The member whose first and last name match the configured user always receives
                // the fixed user code, replacing any existing one. Other members get a code only
                // when theirs is blank.
                if (string.Equals((member.FirstName ?? "").Trim(), W1703EditionConfig.FixedUserFirstName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((member.LastName ?? "").Trim(), W1703EditionConfig.FixedUserLastName, StringComparison.OrdinalIgnoreCase))
                {
                    member.UserCode = W1703EditionConfig.FixedUserCode;
                }
                else if (string.IsNullOrWhiteSpace(member.UserCode))
                {
                    OrganizationRecord org = FindByName(data, member.Club);
                    // Falls back to the software organization id when the club has no organization
                    // or that organization has no code.
                    string orgCode = org == null || string.IsNullOrWhiteSpace(org.OrganizationCode) ? W1703EditionConfig.SoftwareOrganizationId : org.OrganizationCode;
                    // NextUserCode scans data.Members, including codes assigned earlier in this
                    // loop, so successive members under the same prefix get increasing numbers.
                    member.UserCode = NextUserCode(data, orgCode);
                }
                // A primary membership is created only for a member who has a club but no
                // membership at all. If the club matches no organization, OrganizationId and
                // Federation stay empty, while OrganizationName still keeps the club text.
                if (!data.Memberships.Any(m => m != null && m.MemberId == member.Id) && !string.IsNullOrWhiteSpace(member.Club))
                {
                    OrganizationRecord org = FindByName(data, member.Club);
                    MembershipRecord membership = new MembershipRecord();
                    membership.MemberId = member.Id;
                    membership.OrganizationId = org == null ? "" : org.Id;
                    membership.OrganizationName = member.Club;
                    membership.Federation = org == null ? "" : org.Federation;
                    membership.MemberNumber = member.MemberNumber;
                    membership.IsPrimary = true;
                    membership.SortOrder = membershipOrder * 10;
                    data.Memberships.Add(membership);
                }
                membershipOrder++;
            }

            // Metadata is filled last so that records added anywhere above also receive ids,
            // timestamps and status.
            foreach (OrganizationRecord org in data.Organizations)
                EnsureOrganizationMetadata(org);
            foreach (MembershipRecord membership in data.Memberships)
                EnsureMembershipMetadata(membership);
        }
        /// <summary>
        /// SortOrder is derived from the current list size; starting from an empty list, the first
        /// root gets 10 and the fourth gets 40.
        /// </summary>
        private static void AddRootIfMissing(AppData data, string shortName, string name, string type, string federation, string code)
        {
            if (FindByShortName(data, shortName) != null) return;
            OrganizationRecord o = new OrganizationRecord();
            o.OrganizationCode = string.IsNullOrWhiteSpace(code) ? "" : code;
            o.Name = name;
            o.ShortName = shortName;
            o.OrganizationType = type;
            o.Federation = federation;
            o.ParentId = "";
            o.SortOrder = data.Organizations.Count * 10 + 10;
            data.Organizations.Add(o);
        }
        /// <summary>
        /// Same rule as AddRootIfMissing: the short name decides whether a record exists, and the
        /// new record is linked to the given parent id.
        /// </summary>
        private static void AddChildIfMissing(AppData data, string parentId, string shortName, string name, string type, string federation)
        {
            if (FindByShortName(data, shortName) != null) return;
            OrganizationRecord o = new OrganizationRecord();
            o.OrganizationCode = "";
            o.Name = name;
            o.ShortName = shortName;
            o.OrganizationType = type;
            o.Federation = federation;
            o.ParentId = parentId;
            o.SortOrder = data.Organizations.Count * 10 + 10;
            data.Organizations.Add(o);
        }

        /// <summary>
        /// True only when personalization is locked, a host club is configured, and the given name
        /// equals it after trimming, ignoring case. Short names and aliases are not considered.
        /// </summary>
        public static bool IsFixedPersonalizedOrganization(string organizationName)
        {
            return W1703EditionConfig.PersonalizationLocked && !string.IsNullOrWhiteSpace(W1703EditionConfig.FixedHostClub) && string.Equals((organizationName ?? "").Trim(), W1703EditionConfig.FixedHostClub.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null existing code becomes an empty string.
        /// </summary>
        public static string AssignedOrganizationCode(string organizationName, string existingCode)
        {
            return IsFixedPersonalizedOrganization(organizationName) ? (W1703EditionConfig.SoftwareOrganizationId ?? "").Trim() : (existingCode ?? "").Trim();
        }

        /// <summary>
        /// A type counts as local when it contains none of these keywords as a substring. Null or
        /// empty types are therefore local, and "Bund / Dachverband" or anything containing "Kreis"
        /// is not. AvailableFederations uses the inverse of this test inline.
        /// </summary>
        public static bool IsLocalOrganizationType(string organizationType)
        {
            string type = organizationType ?? "";
            return type.IndexOf("Bund", StringComparison.OrdinalIgnoreCase) < 0 && type.IndexOf("Landesverband", StringComparison.OrdinalIgnoreCase) < 0 && type.IndexOf("Landesgruppe", StringComparison.OrdinalIgnoreCase) < 0 && type.IndexOf("Region", StringComparison.OrdinalIgnoreCase) < 0 && type.IndexOf("Bezirk", StringComparison.OrdinalIgnoreCase) < 0 && type.IndexOf("Kreis", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Collects one label per active non-local organization: its Federation, or its ShortName
        /// when that is blank. Duplicates are removed ignoring case, and the list is returned in a
        /// fixed preferred order, followed by the rest sorted alphabetically.
        /// </summary>
        public static List<string> AvailableFederations(AppData data)
        {
            List<string> values = new List<string>();
            if (data == null || data.Organizations == null) return values;
            foreach (OrganizationRecord org in data.Organizations.Where(x => x != null && x.Active))
            {
                string type = org.OrganizationType ?? "";
                if (type.IndexOf("Bund", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Landesverband", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Landesgruppe", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Bezirk", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Kreis", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string federation = (org.Federation ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(federation)) federation = (org.ShortName ?? "").Trim();
                    if (string.Equals(federation, "KYFF", StringComparison.OrdinalIgnoreCase)) federation = "Kyffhäuserbund";
                    if (!string.IsNullOrWhiteSpace(federation) && !values.Any(x => string.Equals(x, federation, StringComparison.OrdinalIgnoreCase))) values.Add(federation);
                }
            }
            // With only the seeded records, the result is DSU, DSB, BDS, BDMP, VdRBw,
            // Kyffhäuserbund, BSSB, then BHDS, BKV, BSB. HSV adds nothing because its label DSB is
            // already present.
            string[] preferred = new string[] { "DSU", "DSB", "BDS", "BDMP", "VdRBw", "Kyffhäuserbund", "BSSB" };
            List<string> ordered = preferred.Where(x => values.Any(value => string.Equals(value, x, StringComparison.OrdinalIgnoreCase))).ToList();
            ordered.AddRange(values.Where(x => !ordered.Any(existing => string.Equals(existing, x, StringComparison.OrdinalIgnoreCase))).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            return ordered;
        }

        /// <summary>
        /// Matches active organizations by Federation or ShortName. Among the matches, it prefers a
        /// type containing "Bund", then a record without a parent, then the lowest SortOrder. For
        /// "DSB", the root DSB record wins over HSV. A blank federation returns null.
        /// </summary>
        public static OrganizationRecord FindFederationOrganization(AppData data, string federation)
        {
            if (data == null || data.Organizations == null || string.IsNullOrWhiteSpace(federation)) return null;
            string value = federation.Trim();
            return data.Organizations
                .Where(x => x != null && x.Active && (string.Equals((x.Federation ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase) || string.Equals((x.ShortName ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => (x.OrganizationType ?? "").IndexOf("Bund", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                .ThenBy(x => string.IsNullOrWhiteSpace(x.ParentId) ? 0 : 1)
                .ThenBy(x => x.SortOrder)
                .FirstOrDefault();
        }

        /// <summary>
        /// A null or blank code matches the first record whose code is blank; EnsureW3Data calls
        /// this only with a non-blank code.
        /// </summary>
        public static OrganizationRecord FindByCode(AppData data, string code)
        {
            if (data == null || data.Organizations == null) return null;
            return data.Organizations.FirstOrDefault(x => x != null && string.Equals((x.OrganizationCode ?? "").Trim(), (code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static OrganizationRecord FindByShortName(AppData data, string shortName)
        {
            if (data == null || data.Organizations == null) return null;
            return data.Organizations.FirstOrDefault(x => x != null && string.Equals((x.ShortName ?? "").Trim(), (shortName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches the trimmed name against Name, ShortName or any alias, ignoring case, and
        /// returns the first hit in list order.
        /// </summary>
        public static OrganizationRecord FindByName(AppData data, string name)
        {
            if (data == null || data.Organizations == null) return null;
            string value = (name ?? "").Trim();
            return data.Organizations.FirstOrDefault(x => x != null && (
                string.Equals((x.Name ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((x.ShortName ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase) ||
                (x.Aliases != null && x.Aliases.Any(alias => string.Equals((alias ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase)))));
        }

        /// <summary>
        /// The prefix is the two-digit year of the local clock. Only codes made of exactly that
        /// prefix plus five digits are counted, so codes from other years do not affect the number.
        /// With prefix P and existing codes P00007 and P00012, the result is P00013.
        /// </summary>
        public static string NextOrganizationCode(AppData data)
        {
            string prefix = DateTime.Now.ToString("yy", CultureInfo.InvariantCulture);
            int max = 0;
            if (data != null && data.Organizations != null)
            {
                foreach (OrganizationRecord organization in data.Organizations)
                {
                    string code = organization == null ? "" : (organization.OrganizationCode ?? "").Trim();
                    int number;
                    if (Regex.IsMatch(code, "^" + prefix + "[0-9]{5}$") && int.TryParse(code.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) max = Math.Max(max, number);
                }
            }
            return prefix + (max + 1).ToString("00000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts only user codes that start with the prefix and a hyphen, ignoring case, and skips
        /// any whose suffix is not an integer. With prefix AB and codes AB-0000004 and AB-0000009,
        /// the result is AB-0000010.
        /// </summary>
        public static string NextUserCode(AppData data, string organizationCode)
        {
            string prefix = string.IsNullOrWhiteSpace(organizationCode) ? W1703EditionConfig.SoftwareOrganizationId : organizationCode.Trim();
            int max = 0;
            if (data != null && data.Members != null)
            {
                foreach (MemberRecord member in data.Members)
                {
                    string code = member == null ? "" : (member.UserCode ?? "").Trim();
                    if (!code.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase)) continue;
                    int number;
                    if (int.TryParse(code.Substring(prefix.Length + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) max = Math.Max(max, number);
                }
            }
            return prefix + "-" + (max + 1).ToString("0000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks ParentId links upward, inserting each label at the front so the root comes first;
        /// for example, HSV yields "DSB → HSV". The walk stops at a blank Id, a missing parent or
        /// an already visited Id, so a cycle cannot loop forever. An organization with a blank Id
        /// yields an empty string.
        /// </summary>
        public static string OrganizationPath(AppData data, OrganizationRecord organization)
        {
            if (organization == null) return "";
            List<string> parts = new List<string>();
            OrganizationRecord current = organization;
            HashSet<string> guard = new HashSet<string>();
            while (current != null && !string.IsNullOrWhiteSpace(current.Id) && !guard.Contains(current.Id))
            {
                guard.Add(current.Id);
                parts.Insert(0, string.IsNullOrWhiteSpace(current.ShortName) ? current.Name : current.ShortName);
                if (string.IsNullOrWhiteSpace(current.ParentId)) break;
                current = data.Organizations.FirstOrDefault(x => x != null && x.Id == current.ParentId);
            }
            return string.Join(" → ", parts.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
        }

        /// <summary>
        /// Fills only missing values, so calling it again leaves existing metadata unchanged. The
        /// Id is a GUID without hyphens, ModifiedAt defaults to CreatedAt, and RecordStatus is
        /// derived from Active.
        /// </summary>
        public static void EnsureOrganizationMetadata(OrganizationRecord item)
        {
            if (item == null) return;
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.Aliases == null) item.Aliases = new List<string>();
            if (item.CreatedAt == DateTime.MinValue) item.CreatedAt = DateTime.Now;
            if (item.ModifiedAt == DateTime.MinValue) item.ModifiedAt = item.CreatedAt;
            if (item.Revision < 1) item.Revision = 1;
            if (string.IsNullOrWhiteSpace(item.SourceSystem)) item.SourceSystem = "W";
            if (string.IsNullOrWhiteSpace(item.RecordStatus)) item.RecordStatus = item.Active ? "aktiv" : "inaktiv";
        }
        /// <summary>
        /// Same fill-only rules as for organizations, but memberships have no alias list.
        /// </summary>
        public static void EnsureMembershipMetadata(MembershipRecord item)
        {
            if (item == null) return;
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.CreatedAt == DateTime.MinValue) item.CreatedAt = DateTime.Now;
            if (item.ModifiedAt == DateTime.MinValue) item.ModifiedAt = item.CreatedAt;
            if (item.Revision < 1) item.Revision = 1;
            if (string.IsNullOrWhiteSpace(item.SourceSystem)) item.SourceSystem = "W";
            if (string.IsNullOrWhiteSpace(item.RecordStatus)) item.RecordStatus = item.Active ? "aktiv" : "inaktiv";
        }
        /// <summary>
        /// Same fill-only rules; EnsureW3Data calls this before it reads member.Id.
        /// </summary>
        public static void EnsureMemberMetadata(MemberRecord item)
        {
            if (item == null) return;
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            if (item.CreatedAt == DateTime.MinValue) item.CreatedAt = DateTime.Now;
            if (item.ModifiedAt == DateTime.MinValue) item.ModifiedAt = item.CreatedAt;
            if (item.Revision < 1) item.Revision = 1;
            if (string.IsNullOrWhiteSpace(item.SourceSystem)) item.SourceSystem = "W";
            if (string.IsNullOrWhiteSpace(item.RecordStatus)) item.RecordStatus = item.Active ? "aktiv" : "inaktiv";
        }
    }
}
