/*
 * Plain mutable holders for license, license-binding, transaction and installation-identity state,
 * with no logic beyond two default factories. The import result and transaction state seed their
 * nested objects from those factories, so those fields start non-null.
 */
using System;

namespace SchiesssportManagerW {
    internal sealed class W6320LicenseState {
        public bool IsValid;
        public DateTime IssuedUtc;
        public int AdditionalWorkstations;
        /// <summary>
        /// Each call builds a new invalid license with CustomerId from the compatibility setting,
        /// empty strings, a DateTime.MinValue issue time and zero extra workstations.
        /// </summary>
        public static W6320LicenseState Standard() {
            return new W6320LicenseState{IsValid=false,CustomerId=W1703EditionConfig.CompatibilityCustomerId,LicenseId="",IssuedUtc=DateTime.MinValue,
 AdditionalWorkstations=0,SourceText=""};}
        /// <summary>
        /// These initializers run before Standard's object initializer, so a plain constructor also
        /// leaves these strings empty rather than null.
        /// </summary>
        public string CustomerId="", LicenseId="", SourceText=""; }
    internal sealed class W6320LicenseImportResult {
        public bool Success,AlreadyActive,DowngradeRejected; public string Message=""; public W6320LicenseState State=W6320LicenseState.Standard(); }
    internal sealed class W6320LicenseBindingState {
        public bool Exists;
        public long Generation;
        public string LicenseId="";
        public int HighestAdditionalWorkstations;
        public DateTime LatestIssuedUtc;
        public string ActiveLicenseHash="";
        /// <summary>
        /// Exists false, generation zero and a MinValue issue time mark that no binding is
        /// recorded.
        /// </summary>
        public static W6320LicenseBindingState Empty(){return new W6320LicenseBindingState{Exists=false,Generation=0,LicenseId="",
 HighestAdditionalWorkstations=0,
 LatestIssuedUtc=DateTime.MinValue,ActiveLicenseHash=""};}
        }
    internal sealed class W6320LicenseTransactionState { public string TransactionId=""; public W6320LicenseBindingState TargetBinding=W6320LicenseBindingState.Empty(); public string TargetLicenseSource=""; }
    internal sealed class W6320IdentityBootstrapState { public string InstallationId="",LegacyNetworkSettingsHash=""; }
    internal sealed class W6320InstallationIdentityState { public W6320NetworkInitializationPhase NetworkStateInitialization; public bool LegacyFormat; public string InstallationId=""; }
    internal sealed class W6320LegacyNetworkMigrationState { public bool Completed; public string InstallationId="",LegacyNetworkSettingsHash=""; }
    internal sealed class W6320NetworkInitializationState { public bool Completed; public string InstallationId=""; }
}
