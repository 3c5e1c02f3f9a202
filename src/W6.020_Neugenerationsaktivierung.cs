/*
 * Holds the activation data as plain fields, and the outcome of an activation import. Inactive
 * builds the demo default, with no license and the data subfolder set to DATEN. Each import result
 * starts out holding its own inactive state, along with flags that say whether the input was
 * recognized, whether it succeeded, whether it was already active and whether a downgrade was
 * rejected.
 */
using System;

namespace SchiesssportManagerW
{
    internal sealed class W6320ActivationState
    {
        /// <summary>
        /// LogoPng has no field initializer, so without this assignment a state built by new would
        /// hold a null logo.
        /// </summary>
        public W6320ActivationState()
        {
            LogoPng = new byte[0];
        }


        /// <summary>
        /// LicenseFormat, SignedDataSubfolder and PersonalIdentity are not set here, so they keep
        /// their field defaults: empty strings and null.
        /// </summary>
        internal static W6320ActivationState Inactive()
        {
            return new W6320ActivationState
            {
                IsValid = false,
                PackageChannel = "W-DEMO-NEUGENERATION",
                SourceCustomerId = "W-DEMO-NEUGENERATION",
                CustomerId = "W-DEMO-NEUGENERATION",
                LicenseId = "",
                TargetW1InstallationId = "",
                Edition = "45-Tage-Demo",
                IssuedUtc = DateTime.MinValue,
                FullVersion = false,
                AdditionalWorkstations = 0,
                ClubName = "45-Tage-Demo",
                Address = "Noch nicht personalisiert",
                ContactPerson = "Demo-Benutzer",
                DataSubfolder = "DATEN",
                LogoFileName = "",
                LogoSha256 = "",
                LogoPng = new byte[0],
                StoredLogoPath = "",
                SourceText = ""
            };
        }

        internal bool IsValid;
        internal string LicenseFormat = "";
        internal string PackageChannel = "";
        internal string SourceCustomerId = "";
        internal string CustomerId = "";
        internal string LicenseId = "";
        internal string TargetW1InstallationId = "";
        internal string Edition = "";
        internal string SignedDataSubfolder = "";
        internal DateTime IssuedUtc = DateTime.MinValue;
        internal bool FullVersion;
        internal int AdditionalWorkstations;
        internal string ClubName = "";
        internal string Address = "";
        internal string ContactPerson = "";
        internal string DataSubfolder = "";
        internal string LogoFileName = "";
        internal string LogoSha256 = "";
        internal byte[] LogoPng;
        internal string StoredLogoPath = "";
        internal W2000LicensedIdentity PersonalIdentity;
        internal string SourceText = "";
    }

    internal sealed class W6320ActivationImportResult
    {
        internal bool Recognized;
        internal bool Success;
        internal bool AlreadyActive;
        internal bool DowngradeRejected;
        internal string Message = "";
        /// <summary>
        /// Each result gets a new inactive state, so State starts non-null even when nothing is
        /// recognized.
        /// </summary>
        internal W6320ActivationState State = W6320ActivationState.Inactive();
    }
}
