using System;
using System.Linq;

namespace SchiesssportManagerW
{
    internal static class ClubDirectoryService
    {
        /// <summary>
        /// A starter submission confirms that each listed member of this data set starts for the
        /// club named in its entry. Where the member has no membership in that club yet, one is
        /// created (linked to the organization of that name, if there is one). Returns how many
        /// memberships were created; the caller saves.
        /// </summary>
        internal static int CreateConfirmedMembershipsFromSubmission(AppData data, W1800StarterPackage package)
        {
            if (data == null || package == null || package.Entries == null) return 0;
            int created = 0;
            foreach (W1800StarterEntry entry in package.Entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.ClubName)) continue;
                MemberRecord member = data.Members.FirstOrDefault(x => x != null && x.Id == entry.MemberId);
                if (member == null) continue;
                string clubName = entry.ClubName.Trim();
                OrganizationRecord organization = W3DataTools.FindByName(data, clubName);
                if (data.Memberships.Any(x => x != null && x.MemberId == member.Id &&
                    ((organization != null && x.OrganizationId == organization.Id) || string.Equals(x.OrganizationName, clubName, StringComparison.CurrentCultureIgnoreCase))))
                    continue;
                data.Memberships.Add(new MembershipRecord
                {
                    MemberId = member.Id,
                    OrganizationId = organization == null ? "" : organization.Id,
                    OrganizationName = clubName,
                    Federation = organization == null ? package.Federation ?? "" : organization.Federation,
                    MemberNumber = member.MemberNumber,
                    StartDate = DateTime.Today.ToString("yyyy-MM-dd"),
                    IsPrimary = !data.Memberships.Any(x => x != null && x.MemberId == member.Id),
                    SourceSystem = "W-W"
                });
                created++;
            }
            return created;
        }
    }
}
