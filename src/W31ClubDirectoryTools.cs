using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Helpers of the offline club directory (W-09-01): defaults of loaded records, the search key,
    /// the stored logo and the organization record that belongs to a club.
    /// </summary>
    internal static class W31ClubDirectoryTools
    {
        /// <summary>
        /// Fills the lists and the metadata that older files lack. Can run repeatedly.
        /// </summary>
        internal static void EnsureDefaults(AppData data)
        {
            if (data == null) return;
            if (data.ClubDirectory == null) data.ClubDirectory = new List<ClubDirectoryRecord>();
            if (data.Clubs == null) data.Clubs = new List<string>();
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            foreach (ClubDirectoryRecord club in data.ClubDirectory)
            {
                if (club == null) continue;
                if (string.IsNullOrWhiteSpace(club.Id)) club.Id = Guid.NewGuid().ToString("N");
                if (club.CreatedAt == DateTime.MinValue) club.CreatedAt = DateTime.Now;
                if (club.ModifiedAt == DateTime.MinValue) club.ModifiedAt = club.CreatedAt;
                if (club.Revision < 1) club.Revision = 1;
                if (string.IsNullOrWhiteSpace(club.SourceSystem)) club.SourceSystem = "W";
                if (string.IsNullOrWhiteSpace(club.RecordStatus)) club.RecordStatus = club.Active ? "aktiv" : "inaktiv";
                if (string.IsNullOrWhiteSpace(club.DataStatus)) club.DataStatus = "lokal";
                if (string.IsNullOrWhiteSpace(club.PreferredDispatch)) club.PreferredDispatch = "E-Mail-Programm";
            }
        }

        /// <summary>
        /// Lower case, umlauts written out, accents and punctuation dropped, single spaces:
        /// "Schützengilde  St. Hubertus-Ost" gives "schuetzengilde st hubertus ost", so "schützen",
        /// "schuetzen" and "SCHÜTZEN" all find it.
        /// </summary>
        internal static string SearchKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string value = text.Normalize(NormalizationForm.FormC).ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
            StringBuilder result = new StringBuilder(value.Length);
            bool space = false;
            foreach (char c in value.Normalize(NormalizationForm.FormD))
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c)) { if (space && result.Length > 0) result.Append(' '); result.Append(c); space = false; }
                else space = true;
            }
            return result.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The stored logo as a new bitmap that does not depend on a stream, or null without a
        /// record, logo or readable image. The caller disposes it.
        /// </summary>
        internal static Image ImageFromRecord(ClubDirectoryRecord club)
        {
            if (club == null || string.IsNullOrWhiteSpace(club.LogoDataBase64)) return null;
            try
            {
                byte[] bytes = Convert.FromBase64String(club.LogoDataBase64.Trim());
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch (FormatException) { return null; }
            catch (ArgumentException) { return null; }
            catch (OutOfMemoryException) { return null; }
            catch (System.Runtime.InteropServices.ExternalException) { return null; }
        }

        /// <summary>
        /// Makes the club's organization record follow the directory entry: found by name (short
        /// name and aliases count too) or added as a local club. The fixed personalized club keeps
        /// its name, code and type. Revision rises only when something changed.
        /// </summary>
        internal static void SynchronizeOrganization(AppData data, ClubDirectoryRecord club)
        {
            if (data == null || club == null || string.IsNullOrWhiteSpace(club.Name)) return;
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            string name = club.Name.Trim();
            OrganizationRecord organization = W3DataTools.FindByName(data, name);
            bool changed = false, added = organization == null;
            if (added)
            {
                organization = new OrganizationRecord { Name = name, ShortName = name, OrganizationType = "Verein / lokale Organisation", OrganizationCode = "", SortOrder = data.Organizations.Count * 10 + 100 };
                data.Organizations.Add(organization);
            }
            bool fixedOrganization = W3DataTools.IsFixedPersonalizedOrganization(organization.Name);
            if (!fixedOrganization)
            {
                string shortName = string.IsNullOrWhiteSpace(club.ShortName) ? name : club.ShortName.Trim();
                changed |= Set(organization.Name, name, v => organization.Name = v);
                changed |= Set(organization.ShortName, shortName, v => organization.ShortName = v);
                if (!string.IsNullOrWhiteSpace(club.OrganizationCode))
                    changed |= Set(organization.OrganizationCode, W3DataTools.AssignedOrganizationCode(name, club.OrganizationCode), v => organization.OrganizationCode = v);
            }
            string federation = (club.Federation ?? "").Trim();
            changed |= Set(organization.Federation, federation, v => organization.Federation = v);
            OrganizationRecord parent = W3DataTools.FindFederationOrganization(data, federation);
            string parentId = parent == null || parent == organization ? "" : parent.Id;
            changed |= Set(organization.ParentId, parentId, v => organization.ParentId = v);
            changed |= Set(organization.Region, (club.State ?? "").Trim(), v => organization.Region = v);
            if (organization.Active != club.Active) { organization.Active = club.Active; organization.RecordStatus = club.Active ? "aktiv" : "inaktiv"; changed = true; }
            W3DataTools.EnsureOrganizationMetadata(organization);
            if (changed && !added) { organization.ModifiedAt = DateTime.Now; organization.Revision = Math.Max(1, organization.Revision) + 1; }
        }

        private static bool Set(string current, string value, Action<string> assign)
        {
            if (string.Equals(current ?? "", value ?? "", StringComparison.Ordinal)) return false;
            assign(value ?? "");
            return true;
        }
    }
}
