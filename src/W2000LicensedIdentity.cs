/*
 * Read-only record of licence-bound person, club, licence, device and version data, copied
 * positionally from two string arrays. The activation store uses its names, contact fields,
 * LicenseId and InstallationId to prefill profiles and to check requests.
 */
using System;

namespace SchiesssportManagerW
{
    internal sealed class W2000LicensedIdentity
    {
        internal readonly string FirstName;
        internal readonly string LastName;
        /// <summary>
        /// Taken as given from personal[2], not built from FirstName and LastName.
        /// </summary>
        internal readonly string FullName;
        internal readonly string Street;
        internal readonly string PostalCode;
        internal readonly string City;
        internal readonly string Email;
        internal readonly string Phone;
        internal readonly string OrganizationName;
        internal readonly string OrganizationPostalCode;
        internal readonly string OrganizationCity;
        internal readonly string OrganizationEmail;
        internal readonly string CustomerId;
        internal readonly string LicenseId;
        internal readonly string VisibleVersion;
        internal readonly string Build;
        internal readonly string InstallationId;
        internal readonly DateTime IssuedUtc;
        /// <summary>
        /// Set only by the BS-LIZENZ-6 constructor. A BS-LIZENZ-5 identity leaves them null.
        /// </summary>
        internal readonly string LicenseFormat;
        internal readonly string NamePolicy;
        internal readonly string AddressPolicy;
        internal readonly string OrganizationPolicy;
        internal readonly string LogoPolicy;
        /// <summary>
        /// Null for an identity built by the short constructor; the long constructor replaces null
        /// with an empty array.
        /// </summary>
        internal readonly byte[] LeftLogoPng;
        internal readonly byte[] RightLogoPng;

        /// <summary>
        /// Copies personal[0] to personal[11] and values[2], [3], [5], [7] and [8] by position;
        /// other elements are not read. Shorter arrays throw IndexOutOfRangeException. The format
        /// and policy fields stay null.
        /// </summary>
        internal W2000LicensedIdentity(string[] values, string[] personal, DateTime issuedUtc)
        {
            FirstName = personal[0]; LastName = personal[1]; FullName = personal[2];
            Street = personal[3]; PostalCode = personal[4]; City = personal[5];
            Email = personal[6]; Phone = personal[7];
            OrganizationName = personal[8]; OrganizationPostalCode = personal[9];
            OrganizationCity = personal[10]; OrganizationEmail = personal[11];
            CustomerId = values[8]; LicenseId = values[7]; VisibleVersion = values[2]; Build = values[3]; InstallationId = values[5];
            IssuedUtc = issuedUtc;
        }

        /// <summary>
        /// BS-LIZENZ-6 adds the signed editing rules and the two signed PNG logos (empty when the
        /// licence carries none).
        /// </summary>
        internal W2000LicensedIdentity(string[] values, string[] personal, DateTime issuedUtc, string licenseFormat,
            string namePolicy, string addressPolicy, string organizationPolicy, string logoPolicy, byte[] leftLogoPng, byte[] rightLogoPng)
            : this(values, personal, issuedUtc)
        {
            LicenseFormat = licenseFormat;
            NamePolicy = namePolicy; AddressPolicy = addressPolicy; OrganizationPolicy = organizationPolicy; LogoPolicy = logoPolicy;
            // Null logos become empty arrays, so a caller can read Length without a null check for
            // identities built here.
            LeftLogoPng = leftLogoPng ?? new byte[0]; RightLogoPng = rightLogoPng ?? new byte[0];
        }
    }
}
