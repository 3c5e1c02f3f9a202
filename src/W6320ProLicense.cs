/*
 * Verifies signed license files for this product, stores the accepted license per installation in
 * mirrored files protected by Windows DPAPI (current user), and reports the resulting workstation
 * count and status text. Initialize must run first: it derives every file path from the data
 * folder, recovers or creates the installation ID, and then loads the license, binding, migration
 * and network-initialization state. Each operation that touches files holds the in-process Gate
 * lock and then a machine-wide named mutex built from the data folder, so display, import and
 * recovery in different processes never overlap. A license change is first written as a prepared
 * journal, then applied to the license, binding and anchor pairs, read back and deleted, so the
 * next load can either replay or reject an interrupted change. Integrity problems are recorded in
 * two message fields that force the reported license back to Standard until a clean reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SchiesssportManagerW
{
    // Eigene W-Lizenzlinie mit eigenem Lizenzproduktbezeichner sowie einem
    // eigenen, auf Windows-Datenschutz gestützten Installationshandle.
    internal static class W6320ProLicense
    {
        /// <summary>
        /// Exact value required on the FORMAT line of a license file; any other value is rejected
        /// before the signature is checked.
        /// </summary>
        internal const string LicenseFormat = "W-LIZENZ-1";
        /// <summary>
        /// Exact value required on the PRODUKT line; a file for another product fails here.
        /// </summary>
        internal const string Product = "W";
        /// <summary>
        /// Exact value required on the SIGNATUR_ALGORITHMUS line; it is also part of the signed
        /// text, so it cannot be altered without breaking the signature.
        /// </summary>
        internal const string SignatureAlgorithm = "RSA-SHA256";
        /// <summary>
        /// 64 KiB cap that applies to the imported .wliz file, to the decoded license source inside
        /// journals and stored copies, and to most protected state files; the journal and
        /// installed-license readers pass 256 KiB instead because they wrap that source in Base64
        /// and DPAPI.
        /// </summary>
        private const int MaximumLicenseBytes = 64 * 1024;

        /// <summary>
        /// Base64 RSA modulus that VerifySignature uses when no other modulus is passed; it is
        /// paired with PublicExponent to build the public key.
        /// </summary>
        internal const string PublicModulus = "pkTj6KrV+OVV2H4n4uS+aw8svb3gfqy3/iGhi3tbePGRSTwXvSfNPk/HbhtGc7RyDu7OPK5axDLm8bXaDi8Sy+QhFT1UK5TD3+FunB21b28IAeoLOtsXn6uxRPb+OMmACu5/oD3aQWPuBRwNbo5OlIR40t2mQNhmURLqAM4TEx20y4egVJPPjwEAbOgP2YTLer7Ik+S2L06FWkfyQJkjuzMNBEyr7jUESaxuHbGrUxoDIqDB7sNKqxkbTU+hPV2XrAVoGNVGz5BSGhfGQQaRlkSTVLExYMcBPveVO8tbPHLc+zF4ZtKdb/ynwaXA8MxEZuvWkHylcBj0jA2oF3Ml+VxMPDO5FA9MlzjmWG3PA/deuXIAsP8rgyOkQ0QL1OQiHeKnObj/6m9b3HWgZGSpt7pGSLt6NfP5qdjQkM7m32/bHCWMcacqMBCBfkEdvvP5HfzN6oDh/v0OHQ5VD3wPuirqObtRjzikwf0kO7aFZ4VivyTqCw9bv078xnQXZpCN";
        /// <summary>
        /// Base64 public exponent that VerifySignature pairs with whichever modulus it receives.
        /// </summary>
        internal const string PublicExponent = "AQAB";

        internal const string UniversalPublicModulus = "1u5DjohB7dA9/Dej4r4NA4NA6PvjyDyFWhNdqz0kZ9e2fJqHxvvKb0LdEcc59HjW0H3S29uIycVoucav2oN994o3+uD0SskoSiqjaANuw4GCpa7kcAxh+UUeRewMaV/nTkIwhioGmEkJnhKGvSTJ5o3oaIh5YXQmfdPxbLBYyAnZFfF++pxApT9UEVj9k03z0zI8lGExb1L5o4NAhvwuxlIZABjhB1oWTm7ikwtqLI61oKn87c8584b1xcAKcqZ8Pz3LiUoqtrlgjbCZuivlChTi7h2HvCqGDmbnCBVPAgWWojfsP3OOgEGUi+OTYGpozL6q75zkuvwvyP0RYHpEGylfSGd3A0JHqrzJ7PqOv6+TyFPDmbbGlmPJbHjSBxZBTnfciPV726WGtMTrA94m47LIh81mYFXYK+RBgSWitO+x1l0Eu5J63cooWGX93JWMOyAvW8fIgRxy7+Qlm+7OIqhfw1J0VFAq9Muv54qmvXqBfNpc5PrXVnFuhMjJ95zF";

        /// <summary>
        /// In-process lock around all mutable static state below; methods whose names end in Locked
        /// expect the caller to hold it already, and those that change files also expect the named
        /// state mutex.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Full path of the data folder; empty means not initialized. Initialize sets it once, and
        /// a failed Initialize resets it to empty so a later call can try again.
        /// </summary>
        private static string dataRoot = "";
        /// <summary>
        /// Every artifact has a primary file and a ".mirror" twin that receive identical protected
        /// bytes; readers accept either valid copy and rewrite the other. All of these paths are
        /// derived in Initialize and cleared again if it fails.
        /// </summary>
        private static string installedLicenseFile = "";
        private static string installedLicenseMirrorFile = "";
        /// <summary>
        /// Identity pair holding the installation ID and the network-initialization phase; DPAPI
        /// entropy for it does not include the ID, because the ID is read from these files.
        /// </summary>
        private static string installationIdentityFile = "";
        private static string installationIdentityMirrorFile = "";
        /// <summary>
        /// Identity journal pair; it exists only between writing a new identity bootstrap and the
        /// end of ApplyIdentityBootstrapLocked, which deletes it last, so an interrupted genesis is
        /// replayed on the next start.
        /// </summary>
        private static string installationBootstrapFile = "";
        private static string installationBootstrapMirrorFile = "";
        /// <summary>
        /// Binding pair; LoadLicenseBinding accepts a binding copy only when it equals the anchor,
        /// and repairs the pair from the anchor otherwise.
        /// </summary>
        private static string licenseBindingFile = "";
        private static string licenseBindingMirrorFile = "";
        /// <summary>
        /// Anchor pair (the ".protected" files); it is the authoritative record of generation,
        /// license family, highest level, latest issue time and active license hash.
        /// </summary>
        private static string licenseBindingMarkerFile = "";
        private static string licenseBindingMarkerMirrorFile = "";
        /// <summary>
        /// Prepared license journal pair; it exists only while a license change has been prepared
        /// but not yet applied and cleaned up.
        /// </summary>
        private static string licenseTransactionFile = "";
        private static string licenseTransactionMirrorFile = "";
        /// <summary>
        /// Migration record pair for old network settings; it holds the hash of the old settings
        /// file and an AUTHORIZED or COMPLETED state.
        /// </summary>
        private static string legacyNetworkMigrationFile = "";
        private static string legacyNetworkMigrationMirrorFile = "";
        /// <summary>
        /// Network-initialization anchor pair; it holds PREPARED or COMPLETED and is reconciled
        /// with the phase stored in the identity pair.
        /// </summary>
        private static string networkStateInitializationFile = "";
        private static string networkStateInitializationMirrorFile = "";
        /// <summary>
        /// True only when the migration record is still AUTHORIZED and the old network settings
        /// file still carries this installation ID and hashes to the recorded value.
        /// </summary>
        private static bool legacyNetworkMigrationAuthorized;
        /// <summary>
        /// 32-digit GUID in "N" format; it is mixed into the DPAPI entropy of most files and
        /// written inside them, so a file copied from another installation fails to decrypt or
        /// fails the ID comparison.
        /// </summary>
        private static string installationId = "";
        /// <summary>
        /// Non-empty means the installed license files are unusable; the text doubles as the
        /// message key passed to W6320LicenseText.T, and the binding message below takes precedence
        /// when both are set.
        /// </summary>
        private static string storedLicenseIntegrityKey = "";
        /// <summary>
        /// Non-empty means the binding or anchor could not be trusted; ImportFile refuses any
        /// license change while it is set.
        /// </summary>
        private static string licenseBindingIntegrityKey = "";
        /// <summary>
        /// Last verified installed license, or Standard() when there is none or when an integrity
        /// check failed.
        /// </summary>
        private static W6320LicenseState current = W6320LicenseState.Standard();
        /// <summary>
        /// Binding state as last confirmed against the anchor; Empty() before any license was
        /// imported and after a binding failure.
        /// </summary>
        private static W6320LicenseBindingState currentBinding = W6320LicenseBindingState.Empty();
        /// <summary>
        /// Phase read from the identity pair; comparisons cast it to int and treat the larger value
        /// as further advanced, and the code only ever moves it forward.
        /// </summary>
        private static W6320NetworkInitializationPhase networkStateInitializationPhase = W6320NetworkInitializationPhase.None;
        /// <summary>
        /// True once a network-initialization anchor has been loaded or created for this
        /// installation.
        /// </summary>
        private static bool networkStateInitializationBarrier;
        /// <summary>
        /// True once the network-initialization anchor and the identity phase both say Completed.
        /// </summary>
        private static bool networkStateInitializationCompleted;

        internal static bool IsInitialized
        {
            // Initialize holds Gate while it sets dataRoot and loads state and clears dataRoot on
            // failure, so other threads see true only after a successful initialization.
            get { lock (Gate) { return !String.IsNullOrWhiteSpace(dataRoot); } }
        }

        /// <summary>
        /// Pro means at least one extra workstation, whichever source supplies it.
        /// </summary>
        internal static bool IsPro { get { return AdditionalWorkstations >= 1; } }

        internal static int AdditionalWorkstations
        {
            get
            {
                // Resolution order: deactivation gives 0; an active token returns its family
                // capacity outright, even when an installed license is larger; otherwise the
                // result is the larger of the installed level and 2 for a time-limited base.
                // Example: no token, installed +1, BaseTimeLimited true gives 2; installed +3
                // gives 3.
                if (W1101LicenseMove.IsDeactivated) return 0;
                // Both activation values are read before taking Gate, so the W6320Activation calls
                // never run while this class's lock is held.
                int activeFamilyAdditionalWorkstations = W6320Activation.AdditionalWorkstations;
                bool tokenActive = W6320Activation.IsActivated;
                lock (Gate)
                {
                    // An installed license counts only when it verified and no integrity message
                    // is set; otherwise it contributes 0.
                    int installedAdditionalWorkstations = !HasIntegrityFailureLocked() && current.IsValid
                        ? current.AdditionalWorkstations
                        : 0;

                    if (tokenActive)
                        return activeFamilyAdditionalWorkstations;

                    return Math.Max(
                        installedAdditionalWorkstations,
                        W1703EditionConfig.BaseTimeLimited ? 2 : 0);
                }
            }
        }

        /// <summary>
        /// One base workstation plus the extra ones; +2 gives 3 in total.
        /// </summary>
        internal static int TotalWorkstations { get { return 1 + AdditionalWorkstations; } }

        internal static string LicenseId
        {
            get
            {
                // A token family ID takes precedence; otherwise the installed license ID is
                // returned only when it verified and no integrity failure is recorded, else an
                // empty string.
                if (W1101LicenseMove.IsDeactivated) return "";
                string tokenFamily = W6320Activation.LicenseFamilyId;
                if (!String.IsNullOrWhiteSpace(tokenFamily))
                    return tokenFamily;
                lock (Gate) return !HasIntegrityFailureLocked() && current.IsValid ? current.LicenseId : "";
            }
        }
        internal static string InstallationId { get { lock (Gate) return installationId; } }
        internal static bool HasLegacyNetworkSettingsMigrationAuthorization { get { lock (Gate) return legacyNetworkMigrationAuthorized; } }
        /// <summary>
        /// Both the phase and the loaded-anchor flag must agree; a None phase never reports a
        /// barrier even if the flag was left set.
        /// </summary>
        internal static bool HasNetworkStateInitializationBarrier { get { lock (Gate) return networkStateInitializationPhase != W6320NetworkInitializationPhase.None && networkStateInitializationBarrier; } }
        /// <summary>
        /// Requires both the stored phase and the flag derived from the anchor to say Completed.
        /// </summary>
        internal static bool HasCompletedNetworkStateInitialization { get { lock (Gate) return networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed && networkStateInitializationCompleted; } }

        internal static void PrepareInitialNetworkStateInitialization()
        {
            // Moves the network phase from None to Prepared and guarantees a matching PREPARED
            // anchor pair; calling it again when already Prepared or Completed rewrites nothing in
            // the identity pair and only refreshes the flags.
            lock (Gate)
            {
                EnsureInitialized();
                using (var stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    // Waits up to 30 seconds; an abandoned mutex counts as acquired (see
                    // WaitForLicenseStateMutex).
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                        throw new InvalidOperationException("Die geschützte W-Netzwerkinitialisierung wird gerade von einem anderen Prozess bearbeitet.");
                    try
                    {
                        if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None)
                        {
                            // The identity pair is written first;
                            // LoadNetworkStateInitializationLocked then sees a phase ahead of the
                            // missing anchor and creates the PREPARED anchor pair from it.
                            WriteInstallationIdentityPairLocked(installationId, W6320NetworkInitializationPhase.Prepared);
                            networkStateInitializationPhase = W6320NetworkInitializationPhase.Prepared;
                        }
                        bool completed;
                        // After the write above the phase is no longer None, so a false result
                        // here can only mean no anchor could be established; the method then
                        // throws.
                        if (!LoadNetworkStateInitializationLocked(out completed))
                            throw new InvalidDataException("Der W-Netzwerk-Initialisierungsanker konnte nicht vorbereitet werden.");
                        networkStateInitializationBarrier = true;
                        networkStateInitializationCompleted = completed;
                    }
                    finally { try { stateMutex.ReleaseMutex(); } catch { } }
                }
            }
        }

        internal static void CompleteInitialNetworkStateInitialization()
        {
            // Requires a prepared anchor, then advances identity and anchor to Completed; if both
            // already say Completed, nothing is rewritten and only the flags are set.
            lock (Gate)
            {
                EnsureInitialized();
                using (var stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                        throw new InvalidOperationException("Die geschützte W-Netzwerkinitialisierung wird gerade von einem anderen Prozess bearbeitet.");
                    try
                    {
                        W6320NetworkInitializationState state;
                        bool completed;
                        // The first call reconciles anchor and identity and may rewrite the anchor
                        // pair; the second reads the reconciled pair back as a state object that
                        // can be edited.
                        if (!LoadNetworkStateInitializationLocked(out completed)
                            || !TryLoadNetworkStateInitializationPairLocked(out state))
                            throw new InvalidOperationException("Die geschützte W-Netzwerkinitialisierung wurde nicht vorbereitet.");
                        if (networkStateInitializationPhase != W6320NetworkInitializationPhase.Completed)
                        {
                            // Identity goes to Completed before the anchor; if a crash comes
                            // between the two writes, the next load sees the identity ahead and
                            // rewrites the anchor to match.
                            WriteInstallationIdentityPairLocked(installationId, W6320NetworkInitializationPhase.Completed);
                            networkStateInitializationPhase = W6320NetworkInitializationPhase.Completed;
                        }
                        if (!state.Completed)
                        {
                            state.Completed = true;
                            WriteNetworkStateInitializationPairLocked(state);
                        }
                        networkStateInitializationBarrier = true;
                        networkStateInitializationCompleted = true;
                    }
                    finally { try { stateMutex.ReleaseMutex(); } catch { } }
                }
            }
        }

        internal static void CompleteLegacyNetworkSettingsMigration()
        {
            // Marks the migration record COMPLETED and always leaves the in-memory authorization
            // false afterwards; without any record and without files it simply returns.
            lock (Gate)
            {
                EnsureInitialized();
                using (var stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                        throw new InvalidOperationException("Die geschützte W-Netzwerkmigration wird gerade von einem anderen Prozess bearbeitet.");
                    try
                    {
                        W6320LegacyNetworkMigrationState state;
                        // A false load means either no files exist or the pair could not be read
                        // consistently.
                        if (!TryLoadLegacyNetworkMigrationStateLocked(out state))
                        {
                            // If the flag was set or any migration file is present, an unreadable
                            // pair is treated as an error instead of as "nothing to migrate".
                            if (legacyNetworkMigrationAuthorized || File.Exists(legacyNetworkMigrationFile) || File.Exists(legacyNetworkMigrationMirrorFile))
                                throw new InvalidDataException("Die geschützte W-Netzwerkmigrationsfreigabe ist nicht mehr eindeutig lesbar.");
                            legacyNetworkMigrationAuthorized = false;
                            return;
                        }
                        if (state.Completed)
                        {
                            legacyNetworkMigrationAuthorized = false;
                            return;
                        }
                        state.Completed = true;
                        // Writing COMPLETED is final: TryLoadLegacyNetworkMigrationStateLocked
                        // lets a completed copy win, and
                        // LoadLegacyNetworkMigrationAuthorizationLocked returns false for a
                        // completed record.
                        WriteLegacyNetworkMigrationStatePairLocked(state);
                        legacyNetworkMigrationAuthorized = false;
                    }
                    finally { try { stateMutex.ReleaseMutex(); } catch { } }
                }
            }
        }

        internal static bool HasIntegrityFailure { get { lock (Gate) return HasIntegrityFailureLocked(); } }

        internal static string IntegrityFailureMessage
        {
            get
            {
                string failure;
                // The binding message is chosen over the stored-license message; both are message
                // keys translated by W6320LicenseText.T, and the result is empty when neither is
                // set.
                lock (Gate) failure = !String.IsNullOrWhiteSpace(licenseBindingIntegrityKey)
                    ? licenseBindingIntegrityKey : storedLicenseIntegrityKey;
                return String.IsNullOrWhiteSpace(failure) ? "" : W6320LicenseText.T(failure);
            }
        }

        internal static string StatusCode
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated) return "DEAKTIVIERT";
                // AdditionalWorkstations already includes token capacity and the time-limited
                // minimum; the installed license is only consulted again when that result is 0.
                int activeTokenFamilyCapacity = AdditionalWorkstations;
                if (activeTokenFamilyCapacity > 0)
                    return "PRO-PLUS-" + activeTokenFamilyCapacity.ToString(CultureInfo.InvariantCulture);
                // Reached, for example, when a token is active with capacity 0:
                // AdditionalWorkstations then returns 0, but an installed +2 license still yields
                // "PRO-PLUS-2" here.
                lock (Gate)
                {
                    // The local variable shadows the field of the same name, so the field is
                    // reached through the class name.
                    int current = !HasIntegrityFailureLocked() && W6320ProLicense.current.IsValid
                        ? W6320ProLicense.current.AdditionalWorkstations
                        : 0;
                    return current > 0 ? "PRO-PLUS-" + current.ToString(CultureInfo.InvariantCulture) : "STANDARD";
                }
            }
        }

        internal static string StatusText
        {
            get
            {
                // Any integrity message is returned before capacity is considered, even while a
                // token is active.
                if (W1101LicenseMove.IsDeactivated) return "Lizenzumzug – Vollversion deaktiviert";
                string integrityFailure;
                int current;
                lock (Gate)
                {
                    integrityFailure = !String.IsNullOrWhiteSpace(licenseBindingIntegrityKey)
                        ? licenseBindingIntegrityKey : storedLicenseIntegrityKey;
                    // The installed level is read without the integrity check because an integrity
                    // message already causes an early return below.
                    current = W6320ProLicense.current.IsValid ? W6320ProLicense.current.AdditionalWorkstations : 0;
                }
                if (!String.IsNullOrWhiteSpace(integrityFailure)) return W6320LicenseText.T(integrityFailure);
                int tokenFamilyCapacity = W6320Activation.AdditionalWorkstations;
                // The level shown is the larger of the installed license and
                // W6320Activation.AdditionalWorkstations. Example: installed +1 and token +3
                // produce "Pro +3 · 4 " followed by the translated total label.
                current = Math.Max(current, tokenFamilyCapacity);
                if (current <= 0) return W6320LicenseText.T("Standard – lokaler Einzelplatz");
                return W6320LicenseText.T("Pro") + " +" + current.ToString(CultureInfo.CurrentCulture) + " · "
                    + (1 + current).ToString(CultureInfo.CurrentCulture) + " " + W6320LicenseText.T("Arbeitsplätze insgesamt");
            }
        }

        internal static void Initialize(string root)
        {
            // Binds the class to one data folder for the life of the process: a second call with
            // the same folder (compared case-insensitively) returns at once, and a different
            // folder throws.
            if (String.IsNullOrWhiteSpace(root)) throw new ArgumentException(W6320LicenseText.T("Datenordner für die W-Lizenz fehlt."), "root");
            // Normalizing to a full path makes relative and absolute spellings compare equal here
            // and give the same mutex name.
            string fullRoot = Path.GetFullPath(root);
            lock (Gate)
            {
                if (!String.IsNullOrWhiteSpace(dataRoot))
                {
                    if (!String.Equals(dataRoot, fullRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(W6320LicenseText.T("Die W-Lizenz wurde bereits für einen anderen Datenordner initialisiert."));
                    return;
                }
                // Creates the folder if needed; existing content is left alone.
                Directory.CreateDirectory(fullRoot);
                dataRoot = fullRoot;
                installedLicenseFile = Path.Combine(dataRoot, "pro-lizenz-w6320.dat");
                installedLicenseMirrorFile = installedLicenseFile + ".mirror";
                installationIdentityFile = Path.Combine(dataRoot, "installation-w6320.dat");
                installationIdentityMirrorFile = installationIdentityFile + ".mirror";
                installationBootstrapFile = installationIdentityFile + ".bootstrap";
                installationBootstrapMirrorFile = installationBootstrapFile + ".mirror";
                licenseBindingFile = Path.Combine(dataRoot, "pro-lizenz-w6320.binding");
                licenseBindingMirrorFile = licenseBindingFile + ".mirror";
                licenseBindingMarkerFile = Path.Combine(dataRoot, "pro-lizenz-w6320.binding.protected");
                licenseBindingMarkerMirrorFile = licenseBindingMarkerFile + ".mirror";
                licenseTransactionFile = Path.Combine(dataRoot, "pro-lizenz-w6320.txn");
                licenseTransactionMirrorFile = licenseTransactionFile + ".mirror";
                legacyNetworkMigrationFile = Path.Combine(dataRoot, "netzwerk-w6100.migration-w6320");
                legacyNetworkMigrationMirrorFile = legacyNetworkMigrationFile + ".mirror";
                networkStateInitializationFile = Path.Combine(dataRoot, "netzwerk-w6100.initialization-w6320");
                networkStateInitializationMirrorFile = networkStateInitializationFile + ".mirror";
                try
                {
                    using (var stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                    {
                // Waits up to 30 seconds for another process that is using the same data folder.
                if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                            throw new InvalidOperationException("Die geschützte W-Lizenzverwaltung wird gerade von einem anderen Prozess initialisiert.");
                        try
                        {
                            // The identity must be known first because every entropy function
                            // except InstallationEntropy, and every InstallationId line check,
                            // depends on installationId.
                            installationId = LoadOrRecoverInstallationIdLocked();
                            // W1101LicenseMove is initialized before the license state is loaded
                            // and receives the recovered installation ID.
                            W1101LicenseMove.Initialize(dataRoot, installationId);
                            LoadRecoveredLicenseStateLocked();
                            legacyNetworkMigrationAuthorized = LoadLegacyNetworkMigrationAuthorizationLocked();
                            // The out argument writes the completed flag straight into the field.
                            networkStateInitializationBarrier = LoadNetworkStateInitializationLocked(out networkStateInitializationCompleted);
                        }
                        finally { try { stateMutex.ReleaseMutex(); } catch { } }
                    }
                }
                catch
                {
                    // Any failure returns the class to the uninitialized state, so IsInitialized
                    // stays false and EnsureInitialized keeps rejecting calls until a later
                    // Initialize succeeds.
                    dataRoot = ""; installedLicenseFile = ""; installedLicenseMirrorFile = ""; installationIdentityFile = "";
                    installationIdentityMirrorFile = ""; installationBootstrapFile = ""; installationBootstrapMirrorFile = ""; licenseBindingFile = ""; licenseBindingMirrorFile = "";
                    licenseBindingMarkerFile = ""; licenseBindingMarkerMirrorFile = "";
                    licenseTransactionFile = ""; licenseTransactionMirrorFile = "";
                    legacyNetworkMigrationFile = ""; legacyNetworkMigrationMirrorFile = "";
                    networkStateInitializationFile = ""; networkStateInitializationMirrorFile = "";
                    installationId = ""; legacyNetworkMigrationAuthorized = false; networkStateInitializationPhase = W6320NetworkInitializationPhase.None; networkStateInitializationBarrier = false; networkStateInitializationCompleted = false; storedLicenseIntegrityKey = ""; licenseBindingIntegrityKey = "";
                    current = W6320LicenseState.Standard(); currentBinding = W6320LicenseBindingState.Empty();
                    throw;
                }
            }
        }

        internal static void Refresh()
        {
            // Reloads license, migration and network state from disk; a failure leaves Standard in
            // place with a binding integrity message and rethrows.
            lock (Gate)
            {
                try
                {
                    EnsureInitialized();
                    using (var stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                    {
                        // A zero timeout polls once: if another process holds the mutex, the
                        // refresh is skipped and the previously loaded state stays in memory.
                        if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.Zero))
                            return;
                        try
                        {
                            LoadRecoveredLicenseStateLocked();
                            legacyNetworkMigrationAuthorized = LoadLegacyNetworkMigrationAuthorizationLocked();
                            networkStateInitializationBarrier = LoadNetworkStateInitializationLocked(out networkStateInitializationCompleted);
                        }
                        finally { try { stateMutex.ReleaseMutex(); } catch { } }
                    }
                }
                catch
                {
                    current = W6320LicenseState.Standard();
                    currentBinding = W6320LicenseBindingState.Empty();
                    // An existing, more specific message is kept; only when none is set is the
                    // generic binding message recorded.
                    if (!HasIntegrityFailureLocked())
                        licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                    throw;
                }
            }
        }

        private static bool HasIntegrityFailureLocked()
        {
            // Either message alone counts as an integrity failure.
            return !String.IsNullOrWhiteSpace(licenseBindingIntegrityKey)
                || !String.IsNullOrWhiteSpace(storedLicenseIntegrityKey);
        }

        internal static W6320LicenseImportResult ImportFile(string path)
        {
            // Every outcome is reported through the result object; exceptions from the work below
            // are caught and turned into failure messages.
            var result = new W6320LicenseImportResult();
            // These two checks run before Gate and the mutex are taken, and deactivation is
            // checked again after each wait, because it can change in the meantime.
            if (W1101RoleSetup.RoleChangePending)
                return Failure(result, W1101RoleSetupWords.PendingMessage);
            if (W1101LicenseMove.IsDeactivated)
                return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
            lock (Gate)
            {
                Mutex stateMutex;
                try
                {
                    EnsureInitialized();
                    if (W1101LicenseMove.IsDeactivated)
                        return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
                    // The mutex is created inside the try, so an initialization failure becomes a
                    // Failure result; the using block below disposes it.
                    stateMutex = new Mutex(false, BuildLicenseStateMutexName());
                }
                catch (Exception ex)
                {
                    return Failure(result, W6320LicenseText.T("Die W-Freischaltdatei konnte nicht übernommen werden: ") + ex.Message);
                }
                using (stateMutex)
                {
                    bool ownsMutex = false;
                    try
                    {
                        // The same abandoned-mutex rule as WaitForLicenseStateMutex applies;
                        // ownsMutex makes the finally block release the mutex only when it was
                        // acquired.
                        try { ownsMutex = stateMutex.WaitOne(TimeSpan.FromSeconds(30)); }
                        catch (AbandonedMutexException) { ownsMutex = true; }
                        if (!ownsMutex)
                            return Failure(result, "Ein anderer W-Lizenzimport läuft bereits. Bitte den Vorgang danach erneut starten.");
                        if (W1101LicenseMove.IsDeactivated)
                            return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
                        // Reloads from disk under the mutex, so the checks below compare against
                        // what another process may have just committed; a reload that throws ends
                        // in the generic catch below.
                        LoadRecoveredLicenseStateLocked();
                        // Only a binding failure blocks the import; a stored-license failure alone
                        // leaves current as Standard, so the binding checks below still apply and
                        // a valid import can rewrite the installed pair.
                        if (!String.IsNullOrWhiteSpace(licenseBindingIntegrityKey))
                            return Failure(result, "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.");

                        // Cheap rejection of empty paths and other extensions before any file
                        // system access.
                        if (String.IsNullOrWhiteSpace(path) || !String.Equals(Path.GetExtension(path), ".wliz", StringComparison.OrdinalIgnoreCase))
                            return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                        string secureLocalPath;
                        // The path must be a plain local drive path whose every component is a
                        // real directory or, at the end, a real file.
                        if (!TryGetSecureLocalLicensePath(path, out secureLocalPath) || !LicenseImportPathHasNoReparsePoints(secureLocalPath))
                            return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                        byte[] licenseBytes;
                        // FileShare.Read verhindert einen parallelen Schreibzugriff auf diese Datei.
                        // Zusätzliche Referenzpunktprüfung und Länge am gesamten gültigen 64-KiB-Limit verankert.
                        using (var licenseStream = new FileStream(secureLocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                        {
                            // The reparse-point walk is repeated after opening and again after
                            // reading, so the checked path and the opened file agree before and
                            // after the bytes are taken.
                            if (!LicenseImportPathHasNoReparsePoints(secureLocalPath))
                                return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                            licenseBytes = ReadLicenseImportBytesBounded(licenseStream);
                            if (!LicenseImportPathHasNoReparsePoints(secureLocalPath))
                                return Failure(result, "Die ausgewählte Datei ist keine W-Freischaltdatei (.wliz).");
                        }
                        W6320LicenseState candidate;
                        string error;
                        // The strict UTF-8 decoder throws DecoderFallbackException on invalid
                        // bytes, and that exception has its own message below.
                        if (!TryParseAndVerify(new UTF8Encoding(false, true).GetString(licenseBytes), out candidate, out error)) return Failure(result, error);
                        // Binding checks come first because the binding keeps the highest level
                        // and latest issue time ever committed, even when the installed license
                        // copy is currently unusable.
                        if (currentBinding.Exists && !String.Equals(candidate.LicenseId, currentBinding.LicenseId, StringComparison.Ordinal))
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei gehört zu einer anderen dauerhaft gebundenen Lizenzfamilie. Die vorhandene Bindung bleibt unverändert.");
                        }
                        // Example: binding highest level 3 and a candidate with +2 is rejected as
                        // a downgrade, even if the installed license shows less.
                        if (currentBinding.Exists && candidate.AdditionalWorkstations < currentBinding.HighestAdditionalWorkstations)
                        {
                            result.DowngradeRejected = true;
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene Lizenzstufe liegt unter der dauerhaft gesicherten höchsten Pro-Stufe. Die vorhandene Bindung bleibt unverändert.");
                        }
                        // Equal issue times pass; only a strictly older file is refused.
                        if (currentBinding.Exists && candidate.IssuedUtc < currentBinding.LatestIssuedUtc)
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei ist älter als die dauerhaft gesicherte Freischaltung. Die vorhandene Bindung bleibt unverändert.");
                        }
                        // These repeat the family, level and time checks against the installed
                        // license; for a license that matches its binding, they agree with the
                        // binding checks above.
                        if (current.IsValid && !String.Equals(candidate.LicenseId, current.LicenseId, StringComparison.Ordinal))
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.");
                        }
                        if (current.IsValid && candidate.AdditionalWorkstations < current.AdditionalWorkstations)
                        {
                            result.DowngradeRejected = true;
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Pro-Stufe. Die vorhandene Freischaltung bleibt unverändert.");
                        }
                        if (current.IsValid && candidate.IssuedUtc < current.IssuedUtc)
                        {
                            result.State = Clone(current);
                            return Failure(result, "Die eingelesene W-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.");
                        }
                        // Same family, same level and identical canonical text mean the file is
                        // already active; success is reported without any write. A same-level file
                        // with a different text but not older proceeds to a full transactional
                        // write.
                        if (current.IsValid && String.Equals(candidate.LicenseId, current.LicenseId, StringComparison.Ordinal) && candidate.AdditionalWorkstations == current.AdditionalWorkstations && String.Equals(candidate.SourceText, current.SourceText, StringComparison.Ordinal))
                        {
                            result.Success = true; result.AlreadyActive = true; result.State = Clone(current);
                            result.Message = W6320LicenseText.T("Diese W-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.");
                            return result;
                        }
                        // The returned state comes from a full read-back; StatusText then takes
                        // Gate again on this thread, which is allowed because C# lock is
                        // reentrant.
                        current = SaveInstalledLicenseTransactional(candidate.SourceText, candidate);
                        result.Success = true;
                        result.State = Clone(current);
                        result.Message = String.Format(CultureInfo.CurrentCulture, W6320LicenseText.T("W wurde erfolgreich als {0} freigeschaltet."), StatusText);
                        return result;
                    }
                    catch (FileNotFoundException) { return Failure(result, "Die W-Freischaltdatei wurde nicht gefunden."); }
                    catch (DirectoryNotFoundException) { return Failure(result, "Die W-Freischaltdatei wurde nicht gefunden."); }
                    catch (DecoderFallbackException) { return Failure(result, "Die W-Freischaltdatei ist nicht gültig UTF-8-codiert."); }
                    catch (Exception ex) { return Failure(result, W6320LicenseText.T("Die W-Freischaltdatei konnte nicht übernommen werden: ") + ex.Message); }
                    finally { if (ownsMutex) { try { stateMutex.ReleaseMutex(); } catch { } } }
                }
            }
        }

        // Nur eine Datei auf einem lokalen Laufwerk darf gelesen werden. Der Pfad
        // wird vor dem Öffnen vollständig aufgelöst, damit keine UNC-, Netzwerk-
        // oder ADS-Konstruktion eine alternative Dateisystemsicht vortäuschen kann.
        private static bool TryGetSecureLocalLicensePath(string path, out string fullPath)
        {
            fullPath = "";
            // Accepts only the form "X:\..." with a letter, a colon, a separator and no
            // surrounding whitespace. Example: "C:\lic\a.wliz" passes; "C:a.wliz" (drive-relative)
            // and "C:\a.wliz:s" (a second colon) fail.
            if (String.IsNullOrWhiteSpace(path) || !String.Equals(path, path.Trim(), StringComparison.Ordinal) || path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
                || path.Length < 3 || !Char.IsLetter(path[0]) || path[1] != ':' || path.IndexOf(':', 2) >= 0
                || (path[2] != Path.DirectorySeparatorChar && path[2] != Path.AltDirectorySeparatorChar))
                return false;
            string resolved;
            // GetFullPath resolves "." and ".." segments, so the checks below see the real target
            // folder.
            try { resolved = Path.GetFullPath(path); }
            catch { return false; }
            // The same shape rules are applied again to the resolved path, and the extension is
            // rechecked after ".." resolution.
            if (!Path.IsPathRooted(resolved) || resolved.StartsWith("\\\\", StringComparison.Ordinal) || resolved.StartsWith("//", StringComparison.Ordinal)
                || resolved.IndexOf(':', 2) >= 0 || !String.Equals(Path.GetExtension(resolved), ".wliz", StringComparison.OrdinalIgnoreCase))
                return false;
            string root = Path.GetPathRoot(resolved);
            if (String.IsNullOrWhiteSpace(root) || root.Length < 3 || !Char.IsLetter(root[0]) || root[1] != ':' || (root[2] != Path.DirectorySeparatorChar && root[2] != Path.AltDirectorySeparatorChar))
                return false;
            try
            {
                var drive = new DriveInfo(root);
                // Network drives and drives whose type cannot be determined are refused; any
                // exception from DriveInfo also yields false.
                if (drive.DriveType == DriveType.Network || drive.DriveType == DriveType.Unknown || drive.DriveType == DriveType.NoRootDirectory)
                    return false;
            }
            catch { return false; }
            fullPath = resolved;
            return true;
        }

        private static bool LicenseImportPathHasNoReparsePoints(string fullPath)
        {
            // Walks from the drive root to the file and checks each component's attributes.
            // Example: "C:\a\b.wliz" checks "C:\" as a directory, "C:\a" as a directory and
            // "C:\a\b.wliz" as a file.
            if (String.IsNullOrWhiteSpace(fullPath)) return false;
            string root = Path.GetPathRoot(fullPath);
            if (String.IsNullOrWhiteSpace(root)) return false;
            // Unlike TryGetSecureLocalLicensePath, exceptions here are not caught; they reach
            // ImportFile's catch blocks.
            var drive = new DriveInfo(root);
            if (drive.DriveType == DriveType.Network || drive.DriveType == DriveType.Unknown || drive.DriveType == DriveType.NoRootDirectory)
                return false;
            FileAttributes rootAttributes = File.GetAttributes(root);
            if ((rootAttributes & FileAttributes.ReparsePoint) != 0 || (rootAttributes & FileAttributes.Directory) == 0) return false;
            // Splitting on both separator kinds with empty entries removed turns the relative part
            // into the list of path components.
            string[] relative = fullPath.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // A path that names only the root has no file component and is refused.
            if (relative.Length == 0) return false;
            string cursor = root;
            for (int i = 0; i < relative.Length; i++)
            {
                cursor = Path.Combine(cursor, relative[i]);
                // GetAttributes throws FileNotFoundException or DirectoryNotFoundException for a
                // missing component, which ImportFile reports as "not found".
                FileAttributes attributes = File.GetAttributes(cursor);
                if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
                bool leaf = i == relative.Length - 1;
                bool directory = (attributes & FileAttributes.Directory) != 0;
                // Intermediate components must be directories and the last must be a file; the
                // reverse in either position is refused.
                if ((leaf && directory) || (!leaf && !directory)) return false;
            }
            return true;
        }

        // Obergrenze +1 ist ausreichend, um "gerade gültig", "exakt zu groß" und
        // "während des Lesens größer geworden" zu unterscheiden, ohne eine
        // fehlerhaft großflächige Datei ganz zu laden.
        private static byte[] ReadLicenseImportBytesBounded(FileStream stream)
        {
            // The stream must be fresh and readable; a file of 1 to 65536 bytes passes the first
            // length check.
            if (stream == null || !stream.CanRead || stream.Position != 0) throw new InvalidDataException(W6320LicenseText.T("Die W-Freischaltdatei besitzt eine unzulässige Größe."));
            long initialLength = stream.Length;
            if (initialLength <= 0 || initialLength > MaximumLicenseBytes) throw new InvalidDataException(W6320LicenseText.T("Die W-Freischaltdatei besitzt eine unzulässige Größe."));

            // Room for one byte beyond the limit: a file that grew to 65537 bytes fills the
            // buffer, and read then exceeds the limit.
            var buffer = new byte[MaximumLicenseBytes + 1];
            int read = 0;
            // FileStream.Read darf auch unter normaler Nutzung weniger Bytes
            // liefern. Die Schleife reserviert daher den vollen +1-Puffer und
            // erkennt eine Datei, die während des Imports über 65536 Byte wächst.
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) break;
                read += count;
            }
            long finalLength = stream.Length;
            // Example: a 500-byte file reads 500, its length stays 500, and 500 bytes are copied
            // out. A length that changed during reading, or a byte count that differs from the
            // final length, throws.
            if (finalLength != initialLength || read <= 0 || read > MaximumLicenseBytes || read != finalLength)
                throw new InvalidDataException(W6320LicenseText.T("Die W-Freischaltdatei besitzt eine unzulässige Größe."));
            var licenseBytes = new byte[read];
            Buffer.BlockCopy(buffer, 0, licenseBytes, 0, read);
            return licenseBytes;
        }

        // Die benannte Mutex koordiniert Anzeige, Prüfung und Import des
        // Lizenzzustands über Prozessgrenzen hinweg; ihr Name hängt vom
        // Datenordner ab.
        private static string BuildLicenseStateMutexName()
        {
            // Trailing separators are trimmed and the path is upper-cased, so "c:\data\" and
            // "C:\DATA" share one mutex.
            string normalized = (dataRoot ?? "")
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            // CompatibilityCustomerId is part of the hash, so builds that differ in it use
            // different mutexes for the same folder.
            byte[] digest = Sha256("W-LIZENZ-STATE-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + normalized);
            var builder = new StringBuilder(32);
            // The first 16 digest bytes become 32 lowercase hex characters.
            for (int i = 0; i < 16 && i < digest.Length; i++)
                builder.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
            // The "Global\" prefix puts the mutex in the machine-wide kernel namespace, so
            // processes in other sessions share it.
            return @"Global\SyraLio-W6320-License-" + builder;
        }

        // Eine von einem abgebrochenen Prozess verlassene Mutex gilt als übernommen.
        private static bool WaitForLicenseStateMutex(Mutex stateMutex, TimeSpan timeout)
        {
            if (stateMutex == null) throw new ArgumentNullException("stateMutex");
            // Returns false on timeout; TimeSpan.Zero polls once. When AbandonedMutexException is
            // thrown, the calling thread owns the mutex, so callers release it in their finally
            // blocks as usual.
            try { return stateMutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { return true; }
        }

        internal static bool TryParseAndVerify(string text, out W6320LicenseState state, out string error)
        {
            // The public entry rejects issue times more than 10 minutes ahead of the clock;
            // re-reading stored or journaled text uses the core with that check off, so a later
            // clock change cannot invalidate an accepted license.
            return TryParseAndVerifyCore(text, true, out state, out error);
        }

        private static bool TryParseAndVerifyCore(string text, bool enforceCurrentClockLimit, out W6320LicenseState state, out string error)
        {
            // Output defaults to Standard and an empty error; both are replaced only on the path
            // that applies.
            state = W6320LicenseState.Standard(); error = "";
            if (String.IsNullOrWhiteSpace(text)) { error = "Die W-Freischaltdatei ist leer."; return false; }
            if (text.IndexOf('\0') >= 0) { error = "Die W-Freischaltdatei enthält unzulässige Zeichen."; return false; }
            // A leading byte-order mark or any tab rejects the file.
            if ((text.Length > 0 && text[0] == '\uFEFF') || text.IndexOf('\t') >= 0)
            { error = "Die W-Freischaltdatei besitzt unzulässige Rand- oder Tabulatorzeichen."; return false; }
            // Außer einem finalen LF sind keine Steuer- oder Zeilenumbruchzeichen erlaubt.
            // So kann weder ein unsichtbarer Leerraum in einem Wert noch eine abweichende
            // Zeilenordnung die exakt signierten Nutzdaten oder die Anzeige neu auslegen.
            for (int charIndex = 0; charIndex < text.Length; charIndex++)
            {
                char character = text[charIndex];
                if (Char.IsControl(character) && character != '\r' && character != '\n')
                { error = "Die W-Freischaltdatei enthält unzulässige Steuerzeichen."; return false; }
            }
            // CR is allowed through the control-character loop only so that it can be reported
            // here as a line-ending error.
            if (text.IndexOf('\r') >= 0)
            { error = "Die W-Freischaltdatei besitzt ungültige Zeilenumbrüche."; return false; }
            // Exactly one final LF is required: "...\n" passes, while a missing final LF or
            // "...\n\n" fails.
            if (!text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\n\n", StringComparison.Ordinal))
            { error = "Die W-Freischaltdatei besitzt ungültige Zeilenumbrüche."; return false; }
            string body = text.Substring(0, text.Length - 1);
            if (body.Length == 0 || body.StartsWith("\n", StringComparison.Ordinal) || body.EndsWith("\n", StringComparison.Ordinal))
            { error = "Die W-Freischaltdatei besitzt unzulässige Leerzeilen."; return false; }
            // The key=value lines are split after the final LF has been removed.
            string[] lines = body.Split('\n');
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] expectedOrder = { "FORMAT", "PRODUKT", "KUNDEN_ID", "LIZENZ_ID", "AUSGESTELLT_UTC", "ZUSAETZLICHE_ARBEITSPLAETZE", "SIGNATUR_ALGORITHMUS", "SIGNATUR" };
            // Exactly eight lines, in the fixed order given by expectedOrder.
            if (lines.Length != expectedOrder.Length) { error = "Die W-Freischaltdatei besitzt nicht den vorgeschriebenen Aufbau."; return false; }
            for (int orderIndex = 0; orderIndex < lines.Length; orderIndex++)
            {
                // The split happens at the first '=', so values may contain '=' themselves, as
                // Base64 padding in SIGNATUR does.
                int separator = lines[orderIndex].IndexOf('=');
                if (separator <= 0)
                { error = "Die W-Freischaltdatei enthält eine ungültige Zeile."; return false; }
                string key = lines[orderIndex].Substring(0, separator);
                string value = lines[orderIndex].Substring(separator + 1);
                // The key must be the expected one for this position, and the value must be
                // non-empty without surrounding whitespace; the duplicate check cannot fire once
                // the order check has passed.
                if (!String.Equals(key, expectedOrder[orderIndex], StringComparison.Ordinal)
                    || values.ContainsKey(key) || String.IsNullOrWhiteSpace(value)
                    || !String.Equals(value, value.Trim(), StringComparison.Ordinal)
                    || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0)
                { error = "Die W-Freischaltdatei besitzt eine falsche oder doppelte Feldzuordnung."; return false; }
                values.Add(key, value);
            }
            if (!String.Equals(values["FORMAT"], LicenseFormat, StringComparison.Ordinal)) { error = "Das Format der W-Freischaltdatei wird nicht unterstützt."; return false; }
            if (!String.Equals(values["PRODUKT"], Product, StringComparison.Ordinal)) { error = "Die Freischaltdatei gehört nicht zum Produkt W."; return false; }
            // KUNDEN_ID may match either the personalized or the compatibility customer ID, but
            // the resulting state always records W1703EditionConfig.CustomerId.
            bool isPersonalizedEdition = String.Equals(values["KUNDEN_ID"], W1703EditionConfig.CustomerId, StringComparison.Ordinal);
            bool isCurrentUniversalBuild = String.Equals(values["KUNDEN_ID"], W1703EditionConfig.CompatibilityCustomerId, StringComparison.Ordinal);
            if (!isPersonalizedEdition && !isCurrentUniversalBuild)
            { error = "Die Freischaltdatei gehört nicht zu dieser personalisierten W."; return false; }
            // 16 to 96 characters from A–Z, a–z, 0–9, '-' and '_'.
            if (!IsSafeIdentifier(values["LIZENZ_ID"], 16, 96))
            { error = "Die Lizenzkennung der W-Freischaltdatei ist ungültig."; return false; }
            string expectedLicenseFamilyId = W1703EditionConfig.ExpectedLicenseFamilyId;
            // The license ID must also equal the edition's expected family ID, and the edition
            // must be personalized with a real family configured; on any other build, every file
            // fails here.
            if (!W1703EditionConfig.Personalized
                || String.Equals(expectedLicenseFamilyId, "__KEINE_LIZENZFAMILIE__", StringComparison.Ordinal)
                || !IsSafeIdentifier(expectedLicenseFamilyId, 16, 96)
                || !String.Equals(values["LIZENZ_ID"], expectedLicenseFamilyId, StringComparison.Ordinal))
            { error = "Die Lizenzkennung der W-Freischaltdatei ist ungültig."; return false; }
            if (!String.Equals(values["SIGNATUR_ALGORITHMUS"], SignatureAlgorithm, StringComparison.Ordinal)) { error = "Das Signaturverfahren der W-Freischaltdatei wird nicht unterstützt."; return false; }
            DateTime issued;
            // Only the exact form yyyy-MM-ddTHH:mm:ssZ is accepted, and it is read as UTC.
            if (!DateTime.TryParseExact(values["AUSGESTELLT_UTC"], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out issued))
            { error = "Der Ausstellungszeitpunkt der W-Freischaltdatei ist ungültig."; return false; }
            if (enforceCurrentClockLimit)
            {
                // Up to 10 minutes of clock skew is tolerated.
                if (issued > DateTime.UtcNow.AddMinutes(10)) { error = "Der Ausstellungszeitpunkt der W-Freischaltdatei liegt unzulässig in der Zukunft."; return false; }
            }
            int workstations;
            // NumberStyles.None refuses signs and whitespace, and the range is 1 to 4.
            if (!Int32.TryParse(values["ZUSAETZLICHE_ARBEITSPLAETZE"], NumberStyles.None, CultureInfo.InvariantCulture, out workstations) || workstations < 1 || workstations > 4)
            { error = "Die Arbeitsplatzstufe muss exakt +1, +2, +3 oder +4 sein."; return false; }
            // Rejects alternative spellings that parse to the same number, such as "02".
            if (!String.Equals(values["ZUSAETZLICHE_ARBEITSPLAETZE"], workstations.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            { error = "Die Arbeitsplatzstufe besitzt keine kanonische Schreibweise."; return false; }
            byte[] signature;
            // Convert.FromBase64String tolerates some whitespace, so the canonical check that
            // follows is what enforces the exact text.
            try { signature = Convert.FromBase64String(values["SIGNATUR"]); }
            catch { error = "Die Signatur der W-Freischaltdatei ist ungültig codiert."; return false; }
            // The signature must be exactly 384 bytes and must re-encode to the same Base64 text,
            // so only one spelling of a given signature is accepted.
            if (signature.Length != 384 || !String.Equals(Convert.ToBase64String(signature), values["SIGNATUR"], StringComparison.Ordinal))
            { error = "Die Signatur der W-Freischaltdatei besitzt keine kanonische RSA-3072-Codierung."; return false; }
            // Rebuilds the signed bytes as the first seven lines joined by LF, without a final LF
            // and without the SIGNATUR line; after the checks above this equals the file's own
            // first seven lines.
            string signedText = String.Join("\n", new[] { "FORMAT=" + values["FORMAT"], "PRODUKT=" + values["PRODUKT"], "KUNDEN_ID=" + values["KUNDEN_ID"], "LIZENZ_ID=" + values["LIZENZ_ID"], "AUSGESTELLT_UTC=" + values["AUSGESTELLT_UTC"], "ZUSAETZLICHE_ARBEITSPLAETZE=" + values["ZUSAETZLICHE_ARBEITSPLAETZE"], "SIGNATUR_ALGORITHMUS=" + values["SIGNATUR_ALGORITHMUS"] });
            if (!VerifySignature(Encoding.UTF8.GetBytes(signedText), signature))
            { error = "Die digitale Signatur der W-Freischaltdatei ist ungültig. Die Datei wurde nicht übernommen."; return false; }
            // SourceText is the signed text plus the SIGNATUR line and a final LF, which after the
            // checks above is the whole input text; the equality tests elsewhere compare the
            // complete canonical file through it.
            state = new W6320LicenseState { IsValid = true, CustomerId = W1703EditionConfig.CustomerId, LicenseId = values["LIZENZ_ID"], IssuedUtc = DateTime.SpecifyKind(issued, DateTimeKind.Utc), AdditionalWorkstations = workstations, SourceText = signedText + "\nSIGNATUR=" + values["SIGNATUR"] + "\n" };
            return true;
        }

        internal static bool VerifySignature(byte[] data, byte[] signature, string modulus = PublicModulus)
        {
            try
            {
                // Any failure, including an invalid Base64 modulus, ends in the catch below and
                // returns false.
                var parameters = new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(PublicExponent) };
                var cspParameters = new CspParameters();
                cspParameters.ProviderType = 24; // PROV_RSA_AES: vollständiger SHA-2-Support unter Windows 7/Vista.
                using (var rsa = new RSACryptoServiceProvider(cspParameters))
                {
                    // The imported public key is kept in memory only and not persisted in a CSP
                    // key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(parameters);
                    // VerifyData hashes the data with SHA-256 and checks a PKCS#1 v1.5 signature
                    // against the imported public key.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch { return false; }
        }

        private static string LoadOrRecoverInstallationIdLocked()
        {
            W6320IdentityBootstrapState pendingBootstrap;
            // A leftover identity journal means an earlier genesis was interrupted; it is
            // validated against whatever already exists and then finished.
            if (TryLoadIdentityBootstrapPairLocked(out pendingBootstrap))
            {
                ValidateIdentityBootstrapReplayLocked(pendingBootstrap);
                return ApplyIdentityBootstrapLocked(pendingBootstrap);
            }
            W6320InstallationIdentityState primary;
            W6320InstallationIdentityState mirror;
            // Each copy is decrypted with InstallationEntropy and parsed; the Exists flags below
            // tell a missing file apart from an unreadable one.
            bool primaryValid = TryReadInstallationIdentity(installationIdentityFile, out primary);
            bool mirrorValid = TryReadInstallationIdentity(installationIdentityMirrorFile, out mirror);
            bool primaryExists = File.Exists(installationIdentityFile);
            bool mirrorExists = File.Exists(installationIdentityMirrorFile);
            if (primaryValid || mirrorValid)
            {
                // Two readable copies with different IDs throw; one readable copy is enough to
                // recover.
                if (primaryValid && mirrorValid && !String.Equals(primary.InstallationId, mirror.InstallationId, StringComparison.Ordinal))
                    throw new InvalidDataException("Die beiden geschützten W-Installationskennungen widersprechen sich.");
                string recovered = primaryValid ? primary.InstallationId : mirror.InstallationId;
                // Bei widersprechenden Phasen gewinnt der weiter fortgeschrittene Zustand.
                W6320NetworkInitializationPhase recoveredNetworkPhase = primaryValid ? primary.NetworkStateInitialization : mirror.NetworkStateInitialization;
                if (mirrorValid && (int)mirror.NetworkStateInitialization > (int)recoveredNetworkPhase)
                    recoveredNetworkPhase = mirror.NetworkStateInitialization;
                // A stored identity normally comes with license artifacts written at genesis; the
                // only exception is an old single-line identity with no mirror and no artifacts at
                // all, which is upgraded below.
                bool anyLicensePersistenceArtifactExists = AnyLicensePersistenceArtifactExists();
                bool legacyBaseWithoutLicenseAnchor = primaryValid && primary.LegacyFormat && !mirrorExists && !anyLicensePersistenceArtifactExists;
                // Without artifacts, only that old-identity case may continue.
                if (!anyLicensePersistenceArtifactExists && !legacyBaseWithoutLicenseAnchor)
                    throw new InvalidDataException("Zur geschützten W-Installationskennung fehlt der verbindliche Lizenzanker.");
                if (legacyBaseWithoutLicenseAnchor)
                {
                    string legacyIdentity = "", legacySettingsHash = "";
                    string legacyPath = Path.Combine(dataRoot, "netzwerk-w6100.ini");
                    string legacyBackupPath = legacyPath + ".bak";
                    // If the old network settings file exists, its InstallationId must equal the
                    // recovered one, and its hash is carried into the journal so the migration
                    // becomes authorized.
                    if (File.Exists(legacyPath))
                    {
                        if (!TryReadLegacyNetworkInstallationId(legacyPath, out legacyIdentity, out legacySettingsHash)
                            || !String.Equals(legacyIdentity, recovered, StringComparison.Ordinal))
                            throw new InvalidDataException("Die alten W-Netzwerkeinstellungen besitzen keine eindeutige autoritative Installationskennung.");
                    }
                    else
                    {
                        // A backup without the main settings file is not accepted as a source of
                        // truth.
                        if (File.Exists(legacyBackupPath))
                            throw new InvalidDataException("Die autoritative alte W-Netzwerkdatei fehlt; eine N-1-Sicherung wird nicht als Installationskennung übernommen.");
                        legacySettingsHash = "";
                    }
                    var replayableBootstrap = new W6320IdentityBootstrapState
                    {
                        InstallationId = recovered,
                        LegacyNetworkSettingsHash = legacySettingsHash
                    };
                    // The journal is written before anything else changes, so an interruption
                    // during the apply step is replayed on the next start.
                    WriteIdentityBootstrapPairLocked(replayableBootstrap);
                    return ApplyIdentityBootstrapLocked(replayableBootstrap);
                }
                // Rewrites the pair in the current format when a copy is missing or unreadable, is
                // in an older format, or the two copies disagree on the phase.
                if (!primaryValid || !mirrorValid || (primaryValid && primary.LegacyFormat) || (mirrorValid && mirror.LegacyFormat)
                    || (primaryValid && mirrorValid && primary.NetworkStateInitialization != mirror.NetworkStateInitialization))
                    WriteInstallationIdentityPairLocked(recovered, recoveredNetworkPhase);
                networkStateInitializationPhase = recoveredNetworkPhase;
                return recovered;
            }
            // Files exist but none could be read, which also happens when DPAPI cannot decrypt
            // them for the current Windows user.
            if (primaryExists || mirrorExists)
                throw new InvalidDataException(W6320LicenseText.T("Die gespeicherte W-Installationskennung ist beschädigt oder gehört nicht zu diesem Windows-Benutzer."));
            // License artifacts without any identity are refused instead of starting a fresh
            // installation over them.
            if (AnyLicensePersistenceArtifactExists())
                throw new InvalidDataException("Lizenzartefakte sind vorhanden, aber beide geschützten W-Installationskennungen fehlen.");
            // Genesis: the ID comes from the old network settings file if present, otherwise from
            // W1-INSTALLATIONS-ID.txt through W1101LicenseMove, otherwise from a new ID that
            // W1101LicenseMove creates.
            string genesisLegacyPath = Path.Combine(dataRoot, "netzwerk-w6100.ini");
            string genesisLegacyAnchor = genesisLegacyPath + ".bak";
            string anchoredIdentity = "", genesisSettingsHash = "";
            if (File.Exists(genesisLegacyPath))
            {
                if (!TryReadLegacyNetworkInstallationId(genesisLegacyPath, out anchoredIdentity, out genesisSettingsHash))
                    throw new InvalidDataException("Die autoritative alte W-Netzwerkdatei ist mehrdeutig oder beschädigt; ihre Installationskennung wurde nicht übernommen.");
            }
            else
            {
                if (File.Exists(genesisLegacyAnchor))
                    throw new InvalidDataException("Die autoritative alte W-Netzwerkdatei fehlt; eine N-1-Sicherung wird nicht als Installationskennung übernommen.");
                string universalV8Path = Path.Combine(dataRoot, "W1-INSTALLATIONS-ID.txt");
                if (File.Exists(universalV8Path))
                    anchoredIdentity = W1101LicenseMove.ReadLegacyUniversalInstallationId(universalV8Path);
                else
                    anchoredIdentity = W1101LicenseMove.CreateFreshInstallationId(dataRoot);
                genesisSettingsHash = "";
            }
            // An empty settings hash means no migration record is created and the network phase
            // starts at None.
            var genesisBootstrap = new W6320IdentityBootstrapState { InstallationId = anchoredIdentity, LegacyNetworkSettingsHash = genesisSettingsHash };
            WriteIdentityBootstrapPairLocked(genesisBootstrap);
            return ApplyIdentityBootstrapLocked(genesisBootstrap);
        }

        private static void ValidateIdentityBootstrapReplayLocked(W6320IdentityBootstrapState bootstrap)
        {
            // Checks that replaying the journal cannot reset any state beyond what genesis itself
            // would write.
            if (bootstrap == null) throw new ArgumentNullException("bootstrap");
            Guid ignored;
            if (!Guid.TryParseExact(bootstrap.InstallationId, "N", out ignored)) throw new InvalidDataException("Ungültiges W-Identitätsjournal.");
            W6320InstallationIdentityState primaryIdentity, mirrorIdentity;
            bool primaryIdentityValid = TryReadInstallationIdentity(installationIdentityFile, out primaryIdentity);
            bool mirrorIdentityValid = TryReadInstallationIdentity(installationIdentityMirrorFile, out mirrorIdentity);
            bool primaryIdentityExists = File.Exists(installationIdentityFile);
            bool mirrorIdentityExists = File.Exists(installationIdentityMirrorFile);
            // With no readable identity, replay is allowed only when no identity file and no
            // license artifact exist at all.
            if (!primaryIdentityValid && !mirrorIdentityValid)
            {
                if (primaryIdentityExists || mirrorIdentityExists || AnyLicensePersistenceArtifactExists())
                    throw new InvalidDataException("Ein wieder eingespieltes W-Identitätsjournal darf vorhandene Identitäts- oder Lizenzanker nicht zurücksetzen.");
                installationId = bootstrap.InstallationId;
                return;
            }
            // Every readable identity copy must carry the journal's ID, and the copies must agree
            // with each other.
            if ((primaryIdentityValid && !String.Equals(primaryIdentity.InstallationId, bootstrap.InstallationId, StringComparison.Ordinal))
                || (mirrorIdentityValid && !String.Equals(mirrorIdentity.InstallationId, bootstrap.InstallationId, StringComparison.Ordinal))
                || (primaryIdentityValid && mirrorIdentityValid && !String.Equals(primaryIdentity.InstallationId, mirrorIdentity.InstallationId, StringComparison.Ordinal)))
                throw new InvalidDataException("Das W-Identitätsjournal widerspricht der bereits geschützten Installationskennung.");

            // The phase the journal would set: Completed when it carries a settings hash,
            // otherwise None.
            var transitionPhase = String.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash)
                ? W6320NetworkInitializationPhase.None
                : W6320NetworkInitializationPhase.Completed;
            var currentPhase = primaryIdentityValid ? primaryIdentity.NetworkStateInitialization : mirrorIdentity.NetworkStateInitialization;
            if (mirrorIdentityValid && (int)mirrorIdentity.NetworkStateInitialization > (int)currentPhase)
                currentPhase = mirrorIdentity.NetworkStateInitialization;
            bool currentLegacyIdentity = (!primaryIdentityValid || primaryIdentity.LegacyFormat)
                && (!mirrorIdentityValid || mirrorIdentity.LegacyFormat);
            // A mismatch is accepted only for the old-identity upgrade that never got rewritten:
            // identity still None in the old format, journal saying Completed, and no license
            // artifacts yet.
            if (currentPhase != transitionPhase)
            {
                if (!currentLegacyIdentity || currentPhase != W6320NetworkInitializationPhase.None
                    || transitionPhase != W6320NetworkInitializationPhase.Completed
                    || AnyLicensePersistenceArtifactExists())
                    throw new InvalidDataException("Ein altes W-Identitätsjournal darf die monotone Netzwerkphase nicht zurücksetzen.");
            }

            // installationId is set before the genesis check because reading binding and anchor
            // files requires the matching ID and entropy.
            installationId = bootstrap.InstallationId;
            ValidateBootstrapGenesisPersistenceLocked();
        }

        private static void ValidateBootstrapGenesisPersistenceLocked()
        {
            // A genesis replay may only meet empty genesis binding or anchor files; an installed
            // license or a journal means a real license state exists.
            if (File.Exists(installedLicenseFile) || File.Exists(installedLicenseMirrorFile)
                || File.Exists(licenseTransactionFile) || File.Exists(licenseTransactionMirrorFile))
                throw new InvalidDataException("Ein W-Identitätsjournal darf einen vorhandenen Lizenzstand nicht auf Genesis zurücksetzen.");
            var genesisState = W6320LicenseBindingState.Empty();
            W6320LicenseBindingState bindingState;
            // A binding or anchor copy may exist only if it reads as the Empty genesis state
            // (generation 0, unbound).
            foreach (string path in new[] { licenseBindingFile, licenseBindingMirrorFile })
                if (File.Exists(path) && (!TryReadLicenseBinding(path, out bindingState) || !LicensePersistenceStatesEqual(genesisState, bindingState)))
                    throw new InvalidDataException("Ein W-Identitätsjournal darf eine vorhandene Lizenzbindung nicht auf Genesis zurücksetzen.");
            foreach (string path in new[] { licenseBindingMarkerFile, licenseBindingMarkerMirrorFile })
                if (File.Exists(path) && (!TryReadLicenseAnchor(path, out bindingState) || !LicensePersistenceStatesEqual(genesisState, bindingState)))
                    throw new InvalidDataException("Ein W-Identitätsjournal darf einen vorhandenen Lizenzanker nicht auf Genesis zurücksetzen.");
            // Any other file with the "pro-lizenz-w6320." prefix, including mirrors of unknown
            // files or leftover temporaries, blocks the replay.
            foreach (string path in Directory.GetFiles(dataRoot, "pro-lizenz-w6320.*"))
                if (!String.Equals(path, licenseBindingFile, StringComparison.OrdinalIgnoreCase)
                    && !String.Equals(path, licenseBindingMirrorFile, StringComparison.OrdinalIgnoreCase)
                    && !String.Equals(path, licenseBindingMarkerFile, StringComparison.OrdinalIgnoreCase)
                    && !String.Equals(path, licenseBindingMarkerMirrorFile, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Ein W-Identitätsjournal darf unbekannte Lizenzartefakte nicht überschreiben.");
        }

        private static bool TryLoadIdentityBootstrapPairLocked(out W6320IdentityBootstrapState state)
        {
            state = null;
            bool primaryExists = File.Exists(installationBootstrapFile);
            bool mirrorExists = File.Exists(installationBootstrapMirrorFile);
            // No journal files means no pending genesis; in that case false is returned and
            // nothing is thrown.
            if (!primaryExists && !mirrorExists) return false;
            W6320IdentityBootstrapState primary, mirror;
            bool primaryValid = TryReadIdentityBootstrap(installationBootstrapFile, out primary);
            bool mirrorValid = TryReadIdentityBootstrap(installationBootstrapMirrorFile, out mirror);
            if (!primaryValid && !mirrorValid) throw new InvalidDataException("Das geschützte W-Identitätsjournal ist beschädigt.");
            // Both copies must match exactly; a single readable copy is copied over the other.
            if (primaryValid && mirrorValid && !IdentityBootstrapsEqual(primary, mirror))
                throw new InvalidDataException("Die Spiegel des geschützten W-Identitätsjournals widersprechen sich.");
            state = primaryValid ? primary : mirror;
            if (!primaryValid || !mirrorValid) WriteIdentityBootstrapPairLocked(state);
            return true;
        }

        private static bool TryReadIdentityBootstrap(string path, out W6320IdentityBootstrapState state)
        {
            state = null;
            try
            {
                byte[] clear;
                if (!TryReadProtectedFile(path, InstallationEntropy(), MaximumLicenseBytes, out clear)) return false;
                string[] lines;
                // The expected layout is three lines: a header, "InstallationId=" with an N-format
                // GUID, and "LegacyNetworkSettingsHash=" that is either empty or 64 uppercase hex
                // digits.
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(clear), 3, out lines)
                    || lines[0] != "W-INSTALLATION-BOOTSTRAP-1"
                    || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[2].StartsWith("LegacyNetworkSettingsHash=", StringComparison.Ordinal))
                    return false;
                string id = lines[1].Substring("InstallationId=".Length);
                string legacyHash = lines[2].Substring("LegacyNetworkSettingsHash=".Length);
                Guid ignored;
                if (!Guid.TryParseExact(id, "N", out ignored) || (legacyHash.Length > 0 && !IsCanonicalSha256Hex(legacyHash)))
                    return false;
                state = new W6320IdentityBootstrapState { InstallationId = id, LegacyNetworkSettingsHash = legacyHash };
                return true;
            }
            catch { return false; }
        }

        private static void WriteIdentityBootstrapPairLocked(W6320IdentityBootstrapState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            Guid ignored;
            if (!Guid.TryParseExact(state.InstallationId, "N", out ignored)
                || (!String.IsNullOrEmpty(state.LegacyNetworkSettingsHash) && !IsCanonicalSha256Hex(state.LegacyNetworkSettingsHash)))
                throw new InvalidDataException("Ungültiges W-Identitätsjournal.");
            string text = "W-INSTALLATION-BOOTSTRAP-1\nInstallationId=" + state.InstallationId
                + "\nLegacyNetworkSettingsHash=" + state.LegacyNetworkSettingsHash + "\n";
            // InstallationEntropy contains no installation ID, so the journal can be read before
            // the ID is known.
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text), InstallationEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installationBootstrapFile, protectedBytes);
            ReplaceLicenseFileDurably(installationBootstrapMirrorFile, protectedBytes);
            W6320IdentityBootstrapState primary, mirror;
            // Both copies are read back and compared with the input; a mismatch throws before any
            // further genesis step runs.
            if (!TryReadIdentityBootstrap(installationBootstrapFile, out primary) || !TryReadIdentityBootstrap(installationBootstrapMirrorFile, out mirror)
                || !IdentityBootstrapsEqual(state, primary) || !IdentityBootstrapsEqual(state, mirror))
                throw new InvalidDataException("Die Rückleseprüfung des W-Identitätsjournals ist fehlgeschlagen.");
        }

        private static string ApplyIdentityBootstrapLocked(W6320IdentityBootstrapState bootstrap)
        {
            // Order: identity pair, then genesis binding and anchor, then, for a migration, the
            // migration record and a COMPLETED network anchor, and only then deletion of the
            // journal. An interruption at any point leaves the journal in place for replay.
            var phase = String.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash)
                ? W6320NetworkInitializationPhase.None
                : W6320NetworkInitializationPhase.Completed;
            WriteInstallationIdentityPairLocked(bootstrap.InstallationId, phase);
            installationId = bootstrap.InstallationId;
            networkStateInitializationPhase = phase;
            // This call first runs ValidateBootstrapGenesisPersistenceLocked, so it throws rather
            // than overwrite an existing license state.
            WriteLicensePersistenceGenesisLocked();
            if (!String.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash))
            {
                // The migration starts AUTHORIZED with the hash of the old settings file;
                // LoadLegacyNetworkMigrationAuthorizationLocked later compares that hash with the
                // current file.
                WriteLegacyNetworkMigrationStatePairLocked(new W6320LegacyNetworkMigrationState
                {
                    InstallationId = installationId,
                    LegacyNetworkSettingsHash = bootstrap.LegacyNetworkSettingsHash,
                    Completed = false
                });
                WriteNetworkStateInitializationPairLocked(new W6320NetworkInitializationState
                {
                    InstallationId = installationId,
                    Completed = true
                });
            }
            // Throws if either journal copy remains, so an incomplete cleanup surfaces instead of
            // being replayed silently.
            DeleteReplicatedFilesStrict(installationBootstrapFile, installationBootstrapMirrorFile);
            return installationId;
        }

        private static bool IdentityBootstrapsEqual(W6320IdentityBootstrapState left, W6320IdentityBootstrapState right)
        {
            return left != null && right != null
                && String.Equals(left.InstallationId, right.InstallationId, StringComparison.Ordinal)
                && String.Equals(left.LegacyNetworkSettingsHash, right.LegacyNetworkSettingsHash, StringComparison.Ordinal);
        }

        private static bool TryReadInstallationIdentity(string path, out W6320InstallationIdentityState state)
        {
            state = null;
            try
            {
                byte[] clear;
                if (!TryReadProtectedFile(path, InstallationEntropy(), MaximumLicenseBytes, out clear)) return false;
                string text = new UTF8Encoding(false, true).GetString(clear);
                // The oldest format is a single line "W-INSTALLATION-1|<customer>|<id>" with no
                // newline; it is reported as LegacyFormat with phase None.
                string legacyV5Prefix = "W-INSTALLATION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|";
                string prefix = text.StartsWith(legacyV5Prefix, StringComparison.Ordinal) ? legacyV5Prefix : "";
                if (prefix.Length > 0)
                {
                    string oldId = text.Substring(prefix.Length);
                    Guid ignored;
                    // The remainder must be exactly an N-format GUID, so any trailing newline
                    // makes this format fail.
                    if (!Guid.TryParseExact(oldId, "N", out ignored)) return false;
                    state = new W6320InstallationIdentityState
                    {
                        InstallationId = oldId,
                        NetworkStateInitialization = W6320NetworkInitializationPhase.None,
                        LegacyFormat = true
                    };
                    return true;
                }
                string[] lines;
                // Newer formats have four lines: header, CustomerId, InstallationId and a phase
                // line.
                if (!TrySplitStrictLines(text, 4, out lines)) return false;
                if (!(lines[1] == "CustomerId=" + W1703EditionConfig.CompatibilityCustomerId)
                    || !lines[2].StartsWith("InstallationId=", StringComparison.Ordinal))
                    return false;
                string value = lines[2].Substring("InstallationId=".Length);
                Guid guid;
                if (!Guid.TryParseExact(value, "N", out guid)) return false;
                // W-INSTALLATION-2 is also marked LegacyFormat, which makes
                // LoadOrRecoverInstallationIdLocked rewrite it as W-INSTALLATION-3.
                bool legacyGenerationIndicator = lines[0] == "W-INSTALLATION-2";
                W6320NetworkInitializationPhase phase;
                if (legacyGenerationIndicator)
                {
                    // Das ältere Format speichert nur ein monotones Boolean "jemals initialisiert".
                    if (!lines[3].StartsWith("NetworkStateEverInitialized=", StringComparison.Ordinal)) return false;
                    string prepared = lines[3].Substring("NetworkStateEverInitialized=".Length);
                    if (prepared != "0" && prepared != "1") return false;
                    // "1" maps to Completed; Prepared cannot be expressed in this format.
                    phase = prepared == "1"
                        ? W6320NetworkInitializationPhase.Completed
                        : W6320NetworkInitializationPhase.None;
                }
                else
                {
                    if (lines[0] != "W-INSTALLATION-3" || !lines[3].StartsWith("NetworkStateInitialization=", StringComparison.Ordinal)) return false;
                    string value2 = lines[3].Substring("NetworkStateInitialization=".Length);
                    // W-INSTALLATION-3 spells the phase as NONE, PREPARED or COMPLETED; anything
                    // else fails to parse.
                    if (value2 == "NONE") phase = W6320NetworkInitializationPhase.None;
                    else if (value2 == "PREPARED") phase = W6320NetworkInitializationPhase.Prepared;
                    else if (value2 == "COMPLETED") phase = W6320NetworkInitializationPhase.Completed;
                    else return false;
                }
                state = new W6320InstallationIdentityState { InstallationId = value, NetworkStateInitialization = phase, LegacyFormat = legacyGenerationIndicator };
                return true;
            }
            catch { return false; }
        }

        private static void WriteInstallationIdentityPairLocked(string value, W6320NetworkInitializationPhase networkPhase)
        {
            Guid guid;
            // Only the three known phases can be written; any other enum value throws.
            if (!Guid.TryParseExact(value, "N", out guid)
                || (networkPhase != W6320NetworkInitializationPhase.None && networkPhase != W6320NetworkInitializationPhase.Prepared && networkPhase != W6320NetworkInitializationPhase.Completed))
                throw new InvalidDataException("Ungültige W-Installationskennung.");
            string networkPhaseText =
                networkPhase == W6320NetworkInitializationPhase.Prepared ? "PREPARED" :
                networkPhase == W6320NetworkInitializationPhase.Completed ? "COMPLETED" :
                "NONE";
            // Always writes format 3; the read-back below rejects a copy that parses as an older
            // format.
            string clear = "W-INSTALLATION-3\n"
                + "CustomerId=" + W1703EditionConfig.CompatibilityCustomerId + "\n"
                + "InstallationId=" + value + "\n"
                + "NetworkStateInitialization=" + networkPhaseText + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(clear), InstallationEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installationIdentityFile, protectedBytes);
            ReplaceLicenseFileDurably(installationIdentityMirrorFile, protectedBytes);
            W6320InstallationIdentityState primary, mirror;
            if (!TryReadInstallationIdentity(installationIdentityFile, out primary) || !TryReadInstallationIdentity(installationIdentityMirrorFile, out mirror)
                || primary.LegacyFormat || mirror.LegacyFormat
                || !String.Equals(value, primary.InstallationId, StringComparison.Ordinal) || !String.Equals(value, mirror.InstallationId, StringComparison.Ordinal)
                || primary.NetworkStateInitialization != networkPhase || mirror.NetworkStateInitialization != networkPhase)
                throw new InvalidDataException("Die Rückleseprüfung der gespiegelten W-Installationskennung ist fehlgeschlagen.");
        }

        private static bool AnyLicensePersistenceArtifactExists()
        {
            // Covers every license, binding, anchor, journal, migration and network file plus a
            // binding ".bak"; paths still empty before initialization are skipped.
            foreach (string path in new[] {
                installedLicenseFile, installedLicenseMirrorFile,
                licenseBindingFile, licenseBindingMirrorFile,
                licenseBindingMarkerFile, licenseBindingMarkerMirrorFile,
                licenseTransactionFile, licenseTransactionMirrorFile,
                legacyNetworkMigrationFile, legacyNetworkMigrationMirrorFile,
                networkStateInitializationFile, networkStateInitializationMirrorFile,
                licenseBindingFile + ".bak" })
            {
                if (!String.IsNullOrWhiteSpace(path) && File.Exists(path)) return true;
            }
            // Ein nicht erkannter zukünftiger/alternativer W-Lizenzartefakt darf
            // ebenfalls nicht auf den frischen Installationsweg fallen.
            foreach (string path in Directory.GetFiles(dataRoot, "pro-lizenz-w6320.*"))
                if (File.Exists(path)) return true;
            return false;
        }

        private static bool TryReadLegacyNetworkInstallationId(string path, out string legacyInstallationId, out string settingsHash)
        {
            legacyInstallationId = "";
            settingsHash = "";
            try
            {
                // Reads the old network settings file; any parse problem or exception yields false
                // with empty outputs.
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
                var info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > 64 * 1024) return false;
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0 || bytes.Length > MaximumLicenseBytes) return false;
                // Steuerzeichen, BOM oder Tabs werden abgewiesen; der strikte
                // UTF-8-Decoder verhindert Ersatzzeichen-Parsing.
                string text = new UTF8Encoding(false, true).GetString(bytes);
                if (text.Length == 0 || text[0] == '\uFEFF' || text.IndexOf('\t') >= 0) return false;
                for (int charIndex = 0; charIndex < text.Length; charIndex++)
                {
                    char character = text[charIndex];
                    if (Char.IsControl(character) && character != '\r' && character != '\n') return false;
                }
                // CRLF is accepted and normalized to LF, but a lone CR fails.
                string normalized = text.Replace("\r\n", "\n");
                if (normalized.IndexOf('\r') >= 0) return false;
                // Ein einzelnes finales LF ist zulässig; weitere Leerzeilen am Rand werden abgewiesen.
                if (normalized.EndsWith("\n", StringComparison.Ordinal)) normalized = normalized.Substring(0, normalized.Length - 1);
                if (normalized.StartsWith("\n", StringComparison.Ordinal) || normalized.EndsWith("\n", StringComparison.Ordinal)) return false;
                string[] lines = normalized.Split('\n');
                // Exactly four lines in the order InstallationId, Mode, LastServer, LastServerId.
                if (lines.Length != 4 || !lines[0].StartsWith("InstallationId=", StringComparison.Ordinal) || !lines[1].StartsWith("Mode=", StringComparison.Ordinal) || !lines[2].StartsWith("LastServer=", StringComparison.Ordinal) || !lines[3].StartsWith("LastServerId=", StringComparison.Ordinal)) return false;
                string value = lines[0].Substring("InstallationId=".Length);
                string mode = lines[1].Substring("Mode=".Length);
                string server = lines[2].Substring("LastServer=".Length);
                string serverId = lines[3].Substring("LastServerId=".Length);
                Guid ignored;
                // Mode must be Local, Server or Client; LastServer may be empty or up to 255
                // characters; LastServerId may be empty or exactly 64 hex digits in either case.
                if (!Guid.TryParseExact(value, "N", out ignored) || (mode != "Local" && mode != "Server" && mode != "Client") || server.Length > 255 || (serverId.Length > 0 && (serverId.Length != 64 || !IsHexText(serverId))))
                    return false;
                if (server.Length > 0)
                {
                    System.Net.IPAddress address;
                    if (!System.Net.IPAddress.TryParse(server, out address)
                        || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                        || !String.Equals(address.ToString(), server, StringComparison.Ordinal)
                        || !IsPrivateOrLocalLegacyAddress(address))
                        return false;
                }
                legacyInstallationId = value;
                // The hash covers the raw file bytes before CRLF normalization, so any byte
                // change, including a change of line endings, breaks the match with the migration
                // record.
                settingsHash = Sha256Hex(bytes);
                return true;
            }
            catch { return false; }
        }

        private static bool IsPrivateOrLocalLegacyAddress(System.Net.IPAddress address)
        {
            if (address == null) return false;
            if (System.Net.IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] octets = address.GetAddressBytes();
            return octets[0] == 10
                || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
                || (octets[0] == 192 && octets[1] == 168)
                || (octets[0] == 169 && octets[1] == 254);
        }

        private static bool LoadLegacyNetworkMigrationAuthorizationLocked()
        {
            W6320LegacyNetworkMigrationState state;
            // No record, an unreadable pair, or an already completed record all mean no
            // authorization.
            if (!TryLoadLegacyNetworkMigrationStateLocked(out state) || state.Completed) return false;
            string currentLegacyId, currentHash;
            // The current settings file must still carry this installation ID and hash exactly to
            // the recorded value.
            return TryReadLegacyNetworkInstallationId(Path.Combine(dataRoot, "netzwerk-w6100.ini"), out currentLegacyId, out currentHash)
                && String.Equals(currentLegacyId, installationId, StringComparison.Ordinal)
                && String.Equals(currentHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal);
        }

        private static bool TryLoadLegacyNetworkMigrationStateLocked(out W6320LegacyNetworkMigrationState state)
        {
            state = null;
            bool primaryExists = File.Exists(legacyNetworkMigrationFile), mirrorExists = File.Exists(legacyNetworkMigrationMirrorFile);
            // Unlike the other pair loaders, this one returns false for a corrupt or contradictory
            // pair instead of throwing; CompleteLegacyNetworkSettingsMigration turns that into an
            // error when files exist.
            if (!primaryExists && !mirrorExists) return false;
            W6320LegacyNetworkMigrationState primary, mirror;
            bool primaryValid = TryReadLegacyNetworkMigrationState(legacyNetworkMigrationFile, out primary), mirrorValid = TryReadLegacyNetworkMigrationState(legacyNetworkMigrationMirrorFile, out mirror);
            if (!primaryValid && !mirrorValid) return false;
            if (primaryValid && mirrorValid && (!String.Equals(primary.InstallationId, mirror.InstallationId, StringComparison.Ordinal)
                || !String.Equals(primary.LegacyNetworkSettingsHash, mirror.LegacyNetworkSettingsHash, StringComparison.Ordinal))) return false;
            state = primaryValid ? primary : mirror;
            // Ein bereits abgeschlossener Spiegel setzt sich durch.
            if (primaryValid && mirrorValid && (primary.Completed || mirror.Completed)) state.Completed = true;
            // Rewrites the pair when one copy is unreadable or the two disagree on the completed
            // flag.
            if (!primaryValid || !mirrorValid || (primaryValid && mirrorValid && primary.Completed != mirror.Completed))
                WriteLegacyNetworkMigrationStatePairLocked(state);
            return true;
        }

        private static bool TryReadLegacyNetworkMigrationState(string path, out W6320LegacyNetworkMigrationState state)
        {
            state = null;
            try
            {
                byte[] clear;
                if (!TryReadProtectedFile(path, LegacyNetworkMigrationEntropy(), MaximumLicenseBytes, out clear)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(clear), 4, out lines) || lines[0] != "W-NETZWERK-MIGRATION-1" || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) || !lines[2].StartsWith("LegacySettingsHash=", StringComparison.Ordinal) || !lines[3].StartsWith("State=", StringComparison.Ordinal)) return false;
                string id = lines[1].Substring("InstallationId=".Length), hash = lines[2].Substring("LegacySettingsHash=".Length), phase = lines[3].Substring("State=".Length);
                Guid ignored;
                // The record must belong to the current installation ID, carry a canonical
                // uppercase hash, and be in state AUTHORIZED or COMPLETED.
                if (!Guid.TryParseExact(id, "N", out ignored) || !String.Equals(id, installationId, StringComparison.Ordinal) || !IsCanonicalSha256Hex(hash) || (phase != "AUTHORIZED" && phase != "COMPLETED")) return false;
                state = new W6320LegacyNetworkMigrationState { InstallationId = id, LegacyNetworkSettingsHash = hash, Completed = phase == "COMPLETED" };
                return true;
            }
            catch { return false; }
        }

        private static void WriteLegacyNetworkMigrationStatePairLocked(W6320LegacyNetworkMigrationState state)
        {
            // Only records for the current installation and with a canonical hash may be written.
            if (state == null || !String.Equals(state.InstallationId, installationId, StringComparison.Ordinal) || !IsCanonicalSha256Hex(state.LegacyNetworkSettingsHash))
                throw new InvalidDataException("Ungültige W-Netzwerkmigrationsfreigabe.");
            string clear = "W-NETZWERK-MIGRATION-1\nInstallationId=" + installationId + "\nLegacySettingsHash=" + state.LegacyNetworkSettingsHash + "\nState=" + (state.Completed ? "COMPLETED" : "AUTHORIZED") + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(clear), LegacyNetworkMigrationEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(legacyNetworkMigrationFile, protectedBytes);
            ReplaceLicenseFileDurably(legacyNetworkMigrationMirrorFile, protectedBytes);
            W6320LegacyNetworkMigrationState primary, mirror;
            // Both copies are read back; state and hash must match what was written.
            if (!TryReadLegacyNetworkMigrationState(legacyNetworkMigrationFile, out primary) || !TryReadLegacyNetworkMigrationState(legacyNetworkMigrationMirrorFile, out mirror)
                || primary.Completed != state.Completed || mirror.Completed != state.Completed
                || !String.Equals(primary.LegacyNetworkSettingsHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal)
                || !String.Equals(mirror.LegacyNetworkSettingsHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal))
                throw new InvalidDataException("Die Rückleseprüfung der W-Netzwerkmigrationsfreigabe ist fehlgeschlagen.");
        }

        // Lädt den W-Netzwerk-Initialisierungsanker und gleicht ihn mit der Phase
        // der Installationskennung ab; der weiter fortgeschrittene Stand setzt sich durch.
        private static bool LoadNetworkStateInitializationLocked(out bool completed)
        {
            // Returns false only when no anchor exists and the phase is None; in every other case
            // an anchor pair exists afterwards and matches the identity phase.
            completed = false;
            W6320NetworkInitializationState state;
            bool anchorLoaded;
            try
            {
                anchorLoaded = TryLoadNetworkStateInitializationPairLocked(out state);
            }
            catch (InvalidDataException)
            {
                // With phase None, nothing can be rebuilt from, so a corrupt anchor is an error.
                if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None) throw;
                // Ein unlesbarer Anker wird aus der bereits bekannten Phase neu geschrieben.
                state = new W6320NetworkInitializationState
                {
                    InstallationId = installationId,
                    Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed
                };
                WriteNetworkStateInitializationPairLocked(state);
                anchorLoaded = true;
            }
            if (!anchorLoaded)
            {
                if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None) return false;
                state = new W6320NetworkInitializationState
                {
                    InstallationId = installationId,
                    Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed
                };
                WriteNetworkStateInitializationPairLocked(state);
            }
            // An anchor can only say PREPARED or COMPLETED; it never maps to None.
            var anchoredPhase = state.Completed ? W6320NetworkInitializationPhase.Completed : W6320NetworkInitializationPhase.Prepared;
            // Example: identity says Prepared and the anchor says COMPLETED, so the identity is
            // advanced to Completed and completed becomes true; in the reverse case the anchor is
            // raised instead.
            if ((int)anchoredPhase > (int)networkStateInitializationPhase)
            {
                WriteInstallationIdentityPairLocked(installationId, anchoredPhase);
                networkStateInitializationPhase = anchoredPhase;
            }
            else if ((int)networkStateInitializationPhase > (int)anchoredPhase)
            {
                state.Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed;
                WriteNetworkStateInitializationPairLocked(state);
            }
            completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed;
            return true;
        }

        // Ist nur ein Spiegel gültig, wird der andere wiederhergestellt;
        // widersprüchliche oder beide beschädigten Spiegel werden abgewiesen.
        private static bool TryLoadNetworkStateInitializationPairLocked(out W6320NetworkInitializationState state)
        {
            state = null;
            bool primaryExists = File.Exists(networkStateInitializationFile), mirrorExists = File.Exists(networkStateInitializationMirrorFile);
            if (!primaryExists && !mirrorExists) return false;
            W6320NetworkInitializationState primary, mirror;
            bool primaryValid = TryReadNetworkStateInitialization(networkStateInitializationFile, out primary), mirrorValid = TryReadNetworkStateInitialization(networkStateInitializationMirrorFile, out mirror);
            // Both copies unreadable throws; a single readable copy is enough.
            if (!primaryValid && !mirrorValid) throw new InvalidDataException("Der geschützte W-Netzwerk-Initialisierungsanker ist beschädigt.");
            if (primaryValid && mirrorValid && !String.Equals(primary.InstallationId, mirror.InstallationId, StringComparison.Ordinal))
                throw new InvalidDataException("Die Spiegel des W-Netzwerk-Initialisierungsankers widersprechen sich.");
            state = primaryValid ? primary : mirror;
            // A COMPLETED copy wins over a PREPARED one, matching the forward-only phase rule.
            if (primaryValid && mirrorValid && (primary.Completed || mirror.Completed)) state.Completed = true;
            if (!primaryValid || !mirrorValid || (primaryValid && mirrorValid && primary.Completed != mirror.Completed))
                WriteNetworkStateInitializationPairLocked(state);
            return true;
        }

        private static bool TryReadNetworkStateInitialization(string path, out W6320NetworkInitializationState state)
        {
            state = null;
            try
            {
                byte[] clear;
                if (!TryReadProtectedFile(path, NetworkStateInitializationEntropy(), MaximumLicenseBytes, out clear)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(clear), 3, out lines)
                    || lines[0] != "W-NETZWERK-INITIALISIERUNG-1"
                    || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[2].StartsWith("State=", StringComparison.Ordinal)) return false;
                string id = lines[1].Substring("InstallationId=".Length), phase = lines[2].Substring("State=".Length);
                Guid ignored;
                // The anchor must name the current installation ID and be PREPARED or COMPLETED.
                if (!Guid.TryParseExact(id, "N", out ignored) || !String.Equals(id, installationId, StringComparison.Ordinal)
                    || (phase != "PREPARED" && phase != "COMPLETED")) return false;
                state = new W6320NetworkInitializationState { InstallationId = id, Completed = phase == "COMPLETED" };
                return true;
            }
            catch { return false; }
        }

        private static void WriteNetworkStateInitializationPairLocked(W6320NetworkInitializationState state)
        {
            // Only anchors for the current installation may be written.
            if (state == null || !String.Equals(state.InstallationId, installationId, StringComparison.Ordinal))
                throw new InvalidDataException("Ungültiger W-Netzwerk-Initialisierungsanker.");
            string clear = "W-NETZWERK-INITIALISIERUNG-1\nInstallationId=" + installationId + "\nState=" + (state.Completed ? "COMPLETED" : "PREPARED") + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(clear), NetworkStateInitializationEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(networkStateInitializationFile, protectedBytes);
            ReplaceLicenseFileDurably(networkStateInitializationMirrorFile, protectedBytes);
            W6320NetworkInitializationState primary, mirror;
            // Both copies are read back and must carry the same completed flag.
            if (!TryReadNetworkStateInitialization(networkStateInitializationFile, out primary) || !TryReadNetworkStateInitialization(networkStateInitializationMirrorFile, out mirror)
                || primary.Completed != state.Completed || mirror.Completed != state.Completed)
                throw new InvalidDataException("Die Rückleseprüfung des W-Netzwerk-Initialisierungsankers ist fehlgeschlagen.");
        }

        private static void LoadRecoveredLicenseStateLocked()
        {
            // Clearing both messages first means a successful reload removes failures recorded
            // earlier.
            storedLicenseIntegrityKey = "";
            licenseBindingIntegrityKey = "";
            try
            {
                // Order matters: a pending journal is finished or rejected first, the binding is
                // then checked against the anchor, the installed license against the binding, and
                // finally the three are checked for consistency.
                RecoverPreparedLicenseTransactionLocked();
                currentBinding = LoadLicenseBinding();
                current = LoadInstalledLicense();
                EnsureLicenseBindingConsistency();
            }
            catch
            {
                current = W6320LicenseState.Standard();
                currentBinding = W6320LicenseBindingState.Empty();
                // Only RecoverPreparedLicenseTransactionLocked is expected to throw here;
                // LoadLicenseBinding and LoadInstalledLicense record messages and return defaults
                // instead.
                if (!HasIntegrityFailureLocked())
                    licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                throw;
            }
        }

        private static void WriteLicensePersistenceGenesisLocked()
        {
            // Throws instead of overwriting any existing license state with genesis.
            ValidateBootstrapGenesisPersistenceLocked();
            // Genesis is the unbound state with generation 0, written to both the binding pair and
            // the anchor pair.
            var genesisState = W6320LicenseBindingState.Empty();
            WriteLicenseBindingPairLocked(genesisState);
            WriteLicenseAnchorPairLocked(genesisState);
        }

        private static W6320LicenseState SaveInstalledLicenseTransactional(string sourceText, W6320LicenseState expected)
        {
            // Builds the next binding generation from the verified candidate and commits it
            // through the journal.
            if (expected == null || !expected.IsValid || !String.Equals(sourceText, expected.SourceText, StringComparison.Ordinal))
                throw new ArgumentException("Gültiger kanonischer Lizenzstatus fehlt.", "expected");
            // Guards the +1 below against overflow.
            if (currentBinding == null || currentBinding.Generation == Int64.MaxValue)
                throw new InvalidDataException("Die Generation der W-Lizenz kann nicht sicher erhöht werden.");
            if (currentBinding.Exists && !String.Equals(currentBinding.LicenseId, expected.LicenseId, StringComparison.Ordinal))
                throw new InvalidDataException("Der Lizenzkandidat gehört nicht zur dauerhaft gebundenen W-Lizenzfamilie.");
            // Example: binding at generation 3 with highest level 2 and a candidate +3 with a
            // later issue time gives target generation 4, highest 3, that issue time, and the hash
            // of the new text.
            var target = new W6320LicenseBindingState
            {
                Exists = true,
                Generation = currentBinding.Generation + 1L,
                LicenseId = expected.LicenseId,
                HighestAdditionalWorkstations = Math.Max(currentBinding.Exists ? currentBinding.HighestAdditionalWorkstations : 0, expected.AdditionalWorkstations),
                LatestIssuedUtc = currentBinding.Exists && currentBinding.LatestIssuedUtc > expected.IssuedUtc ? currentBinding.LatestIssuedUtc : expected.IssuedUtc,
                ActiveLicenseHash = Sha256Hex(new UTF8Encoding(false, true).GetBytes(expected.SourceText))
            };
            // The candidate must itself be the new maximum in level and time; a +2 candidate
            // against a stored highest of 3 leaves highest at 3 and throws here.
            if (target.HighestAdditionalWorkstations != expected.AdditionalWorkstations || target.LatestIssuedUtc != expected.IssuedUtc)
                throw new InvalidDataException("Der Lizenzkandidat ist nicht monoton zur dauerhaft gesicherten Freischaltung.");
            var transaction = new W6320LicenseTransactionState
            {
                TransactionId = Guid.NewGuid().ToString("N"),
                TargetBinding = target,
                TargetLicenseSource = expected.SourceText
            };
            try
            {
                // The journal is written and read back before any live file changes, so a crash
                // during the apply step leaves a complete journal for
                // RecoverPreparedLicenseTransactionLocked.
                WritePreparedLicenseTransactionPairLocked(transaction);
                ApplyPreparedLicenseTransactionLocked(transaction);
            }
            catch (Exception firstError)
            {
                // If recovery succeeds, execution continues to the read-back below: a journal that
                // recovery completed counts as success, while a journal that was never written
                // leaves the old binding, the comparison fails and the read-back error is thrown.
                try { RecoverPreparedLicenseTransactionLocked(); }
                catch (Exception recoveryError)
                {
                    // Recovery itself failed: both messages are set, the state drops to Standard
                    // and the exception carries the first error as inner exception.
                    storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                    licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                    current = W6320LicenseState.Standard(); currentBinding = W6320LicenseBindingState.Empty();
                    throw new InvalidDataException(W6320LicenseText.T("Die W-Lizenz konnte nicht sicher zurückgesetzt werden: ") + recoveryError.Message, firstError);
                }
            }
            // Nur der authentifizierte Zustand nach der abgeschlossenen Transaktion darf
            // als Ergebnis gelten.
            currentBinding = LoadLicenseBinding();
            current = LoadInstalledLicense();
            EnsureLicenseBindingConsistency();
            // The reloaded binding and license must equal exactly what was targeted.
            if (!LicensePersistenceStatesEqual(currentBinding, target) || !LicenseStatesEqual(current, expected))
                throw new InvalidDataException(W6320LicenseText.T("Die geschützte Rückleseprüfung der W-Lizenz ist fehlgeschlagen."));
            return Clone(current);
        }

        private static void RecoverPreparedLicenseTransactionLocked()
        {
            W6320LicenseTransactionState prepared;
            // No journal means nothing to recover.
            if (!TryLoadPreparedLicenseTransactionPairLocked(out prepared)) return;
            W6320LicenseBindingState primaryTarget;
            W6320LicenseBindingState mirrorTarget;
            bool primaryTargetExists = TryReadLicenseAnchor(licenseBindingMarkerFile, out primaryTarget);
            bool mirrorTargetExists = TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out mirrorTarget);
            W6320LicenseBindingState target = prepared.TargetBinding;
            // A journal is never applied without at least one readable anchor to judge it against.
            if (!primaryTargetExists && !mirrorTargetExists)
                throw new InvalidDataException("Ein vorbereitetes W-Lizenzjournal darf ohne validierten Vorgängeranker keinen Lizenzstand wiederbeleben.");
            // The target counts as anchored when either anchor copy already equals it, meaning the
            // apply step reached the anchor write at least once.
            bool targetAlreadyAnchored = (primaryTargetExists && LicensePersistenceStatesEqual(primaryTarget, target))
                || (mirrorTargetExists && LicensePersistenceStatesEqual(mirrorTarget, target));
            // Two different anchors are tolerated only when one of them is already the target, as
            // happens when an anchor write was interrupted between the two copies.
            if (primaryTargetExists && mirrorTargetExists && !LicensePersistenceStatesEqual(primaryTarget, mirrorTarget) && !targetAlreadyAnchored)
                throw new InvalidDataException("Zwei widersprechende W-Lizenzanker dürfen nicht durch ein Journal überschrieben werden.");
            // -1 is never reached here because the check above requires an anchor; the value is
            // the larger of the two anchor generations.
            long highestAnchorGeneration = -1;
            if (primaryTargetExists) highestAnchorGeneration = primaryTarget.Generation;
            if (mirrorTargetExists && mirrorTarget.Generation > highestAnchorGeneration) highestAnchorGeneration = mirrorTarget.Generation;
            ValidatePreparedLicenseCounterAnchorsLocked(prepared, targetAlreadyAnchored, highestAnchorGeneration);
            // An anchor newer than the journal means the journal is stale; after counter-anchor
            // validation it is only deleted. Example: anchor generation 5 and journal generation 4
            // lead to cleanup.
            if (highestAnchorGeneration > target.Generation)
            {
                CleanupPreparedLicenseTransactionAfterCommitLocked(prepared);
                return;
            }
            // An anchor at the same generation with different content means two histories share
            // one generation, and recovery stops.
            if ((primaryTargetExists && primaryTarget.Generation == target.Generation && !LicensePersistenceStatesEqual(primaryTarget, target))
                || (mirrorTargetExists && mirrorTarget.Generation == target.Generation && !LicensePersistenceStatesEqual(mirrorTarget, target)))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal widerspricht einem Anker derselben Generation.");
            // Example: anchor generation 4 and a journal for 6 throws; a journal for 5 continues.
            if (!targetAlreadyAnchored && highestAnchorGeneration >= 0 && target.Generation != highestAnchorGeneration + 1L)
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal besitzt keine unmittelbar monotone Zielgeneration.");
            if (targetAlreadyAnchored)
            {
                // When anchored, the other copy must be either the target or its immediate
                // predecessor.
                if ((primaryTargetExists && !LicensePersistenceStatesEqual(primaryTarget, target) && !IsMonotonicLicenseTransition(primaryTarget, target))
                    || (mirrorTargetExists && !LicensePersistenceStatesEqual(mirrorTarget, target) && !IsMonotonicLicenseTransition(mirrorTarget, target)))
                    throw new InvalidDataException("Der bereits teilweise gesetzte W-Lizenzanker ist nicht monoton zu seinem Vorgänger.");
            }
            else if (!IsMonotonicLicenseTransition(primaryTargetExists ? primaryTarget : mirrorTarget, target))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal ist nicht stufen-, zeit-, familien- und generationsmonoton.");
            // If all six live files already match, only the journal is removed; otherwise the
            // apply step rewrites them.
            if (targetAlreadyAnchored && IsPreparedLicenseTargetFullyCommittedLocked(prepared))
            {
                CleanupPreparedLicenseTransactionAfterCommitLocked(prepared);
                return;
            }
            ApplyPreparedLicenseTransactionLocked(prepared);
        }

        private static void ValidatePreparedLicenseCounterAnchorsLocked(W6320LicenseTransactionState prepared, bool targetAlreadyAnchored, long highestAnchorGeneration)
        {
            // Cross-checks the journal against the binding and installed-license copies, which the
            // apply step writes before the anchor.
            if (prepared == null || prepared.TargetBinding == null) throw new InvalidDataException("Vorbereitetes W-Lizenzjournal fehlt.");
            W6320LicenseBindingState target = prepared.TargetBinding;
            W6320LicenseState preparedTarget;
            string preparedError;
            // The embedded license text is verified again against the signature, without the clock
            // limit, and must match the journal's binding fields.
            if (!TryParseAndVerifyCore(prepared.TargetLicenseSource, false, out preparedTarget, out preparedError) || !TransactionMatchesVerifiedLicense(prepared, preparedTarget))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal besitzt keinen signierten Zielstand. " + preparedError);

            W6320LicenseBindingState primaryBinding, mirrorBinding;
            bool primaryBindingExists = TryReadLicenseBinding(licenseBindingFile, out primaryBinding);
            bool mirrorBindingExists = TryReadLicenseBinding(licenseBindingMirrorFile, out mirrorBinding);
            // A copy that exists but cannot be read stops recovery instead of being ignored.
            if ((File.Exists(licenseBindingFile) && !primaryBindingExists) || (File.Exists(licenseBindingMirrorFile) && !mirrorBindingExists))
                throw new InvalidDataException("Ein vorhandener W-Lizenzbindungsspiegel ist während der Journal-Recovery nicht validierbar.");
            if (!primaryBindingExists && !mirrorBindingExists)
                throw new InvalidDataException("Ein vorbereitetes W-Lizenzjournal darf ohne validen Bindungsgegenanker keinen Lizenzstand wiederbeleben.");

            bool bindingExact = false, bindingAntecedent = false, bindingFuture = false;
            // Each readable binding copy is classified as exactly the target, newer than the
            // target, or its immediate predecessor; anything else throws.
            foreach (var binding in new[] { primaryBindingExists ? primaryBinding : null, mirrorBindingExists ? mirrorBinding : null })
            {
                if (binding == null) continue;
                if (LicensePersistenceStatesEqual(binding, target)) bindingExact = true;
                else if (binding.Generation > target.Generation) bindingFuture = true;
                else if (IsMonotonicLicenseTransition(binding, target)) bindingAntecedent = true;
                else throw new InvalidDataException("Das vorbereitete W-Lizenzjournal widerspricht einem aktuellen Bindungsgegenanker.");
            }
            // Two different binding copies are allowed only as target plus predecessor, as left by
            // an interrupted binding write.
            if (primaryBindingExists && mirrorBindingExists && !LicensePersistenceStatesEqual(primaryBinding, mirrorBinding)
                && !(LicensePersistenceStatesEqual(primaryBinding, target) && IsMonotonicLicenseTransition(mirrorBinding, target))
                && !(LicensePersistenceStatesEqual(mirrorBinding, target) && IsMonotonicLicenseTransition(primaryBinding, target)))
                throw new InvalidDataException("Die Bindungsgegenanker des vorbereiteten W-Lizenzjournals widersprechen sich.");
            // A newer binding is acceptable only if an anchor is also newer than the journal, in
            // which case the journal is stale and gets cleaned up.
            if (bindingFuture && highestAnchorGeneration <= target.Generation)
                throw new InvalidDataException("Ein altes W-Lizenzjournal darf keinen neueren Bindungsstand überschreiben.");
            // An anchor at the target means the binding was already written before it, so a
            // predecessor copy left behind is refused.
            if (targetAlreadyAnchored && bindingAntecedent)
                throw new InvalidDataException("Ein bereits gesetzter Zielanker besitzt noch einen älteren Bindungsgegenanker.");

            W6320LicenseState primaryLicense, mirrorLicense;
            bool primaryLicenseExists = TryReadInstalledLicense(installedLicenseFile, out primaryLicense);
            bool mirrorLicenseExists = TryReadInstalledLicense(installedLicenseMirrorFile, out mirrorLicense);
            if ((File.Exists(installedLicenseFile) && !primaryLicenseExists) || (File.Exists(installedLicenseMirrorFile) && !mirrorLicenseExists))
                throw new InvalidDataException("Ein vorhandener W-Lizenzspiegel ist während der Journal-Recovery nicht validierbar.");
            // From generation 2 on, a license copy from the previous commit must be present.
            if (target.Generation > 1L && !primaryLicenseExists && !mirrorLicenseExists)
                throw new InvalidDataException("Ein vorbereitetes Folgejournal darf ohne validen Lizenzgegenanker keinen früheren Pro-Stand wiederbeleben.");

            bool licenseExact = false, licenseAntecedent = false, licenseFuture = false;
            foreach (var license in new[] { primaryLicenseExists ? primaryLicense : null, mirrorLicenseExists ? mirrorLicense : null })
            {
                if (license == null) continue;
                // A license copy is exact, an antecedent (same family, level and issue time not
                // above the target), or otherwise future, which also covers a copy of a different
                // family.
                if (LicenseStatesEqual(license, preparedTarget)) licenseExact = true;
                else if (String.Equals(license.LicenseId, preparedTarget.LicenseId, StringComparison.Ordinal)
                    && license.AdditionalWorkstations <= preparedTarget.AdditionalWorkstations
                    && license.IssuedUtc <= preparedTarget.IssuedUtc) licenseAntecedent = true;
                else licenseFuture = true;
            }
            if (licenseFuture && highestAnchorGeneration <= target.Generation)
                throw new InvalidDataException("Ein altes W-Lizenzjournal darf keinen neueren oder fremden Lizenzstand überschreiben.");
            if (targetAlreadyAnchored && licenseAntecedent)
                throw new InvalidDataException("Ein bereits gesetzter Zielanker besitzt noch einen älteren Lizenzgegenanker.");

            // Erst beide Anker plus exakt signierter Zieldatei dürfen einen bereits
            // vollständig aktiven Zielstand als erledigt markieren.
            if (targetAlreadyAnchored && (!bindingExact || !licenseExact))
                throw new InvalidDataException("Ein wieder eingespielter Zielanker besitzt keinen bestätigten Lizenz- und Bindungsgegenanker.");
        }

        private static bool IsMonotonicLicenseTransition(W6320LicenseBindingState previous, W6320LicenseBindingState target)
        {
            // The target generation must be exactly previous + 1; previous at Int64.MaxValue is
            // refused so the addition cannot overflow.
            if (previous == null || target == null || !target.Exists || previous.Generation == Int64.MaxValue
                || target.Generation != previous.Generation + 1L) return false;
            // From the unbound state, only generation 0 to generation 1 is a valid step, with any
            // family.
            if (!previous.Exists) return previous.Generation == 0L;
            // Within a family, level and latest issue time may stay equal or grow. Example:
            // highest 2 to 3 with the same or a later time passes; 3 to 2 fails.
            return String.Equals(previous.LicenseId, target.LicenseId, StringComparison.Ordinal)
                && target.HighestAdditionalWorkstations >= previous.HighestAdditionalWorkstations
                && target.LatestIssuedUtc >= previous.LatestIssuedUtc;
        }

        private static void ApplyPreparedLicenseTransactionLocked(W6320LicenseTransactionState transaction)
        {
            if (transaction == null || transaction.TargetBinding == null)
                throw new InvalidDataException("Vorbereitetes W-Lizenzjournal fehlt.");
            W6320LicenseState expected;
            string error;
            // The signature is verified again before the journal text is copied into the live
            // files.
            if (!TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out expected, out error)
                || !TransactionMatchesVerifiedLicense(transaction, expected))
                throw new InvalidDataException("Das vorbereitete W-Lizenzjournal enthält keinen passenden signierten Zielstand. " + error);
            // Order: license pair, binding pair, anchor pair;
            // ValidatePreparedLicenseCounterAnchorsLocked relies on this order when it judges
            // partial states.
            WriteInstalledLicensePairLocked(transaction.TargetLicenseSource, expected);
            WriteLicenseBindingPairLocked(transaction.TargetBinding);
            WriteLicenseAnchorPairLocked(transaction.TargetBinding);
            // All six files are read back before the journal is removed.
            if (!IsPreparedLicenseTargetFullyCommittedLocked(transaction))
                throw new InvalidDataException("Die vollständige Rückleseprüfung des vorbereiteten W-Lizenzziels ist fehlgeschlagen.");
            CleanupPreparedLicenseTransactionAfterCommitLocked(transaction);
        }

        private static bool IsPreparedLicenseTargetFullyCommittedLocked(W6320LicenseTransactionState transaction)
        {
            if (transaction == null || transaction.TargetBinding == null) return false;
            W6320LicenseState expected;
            string error;
            if (!TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out expected, out error)
                || !TransactionMatchesVerifiedLicense(transaction, expected)) return false;
            W6320LicenseState actualPrimary, actualMirror;
            W6320LicenseBindingState boundPrimary, boundMirror, markerPrimary, markerMirror;
            // True only if both license copies, both binding copies and both anchor copies read
            // back and equal the journal's target.
            return TryReadInstalledLicense(installedLicenseFile, out actualPrimary)
                && TryReadInstalledLicense(installedLicenseMirrorFile, out actualMirror)
                && LicenseStatesEqual(expected, actualPrimary)
                && LicenseStatesEqual(expected, actualMirror)
                && TryReadLicenseBinding(licenseBindingFile, out boundPrimary)
                && TryReadLicenseBinding(licenseBindingMirrorFile, out boundMirror)
                && TryReadLicenseAnchor(licenseBindingMarkerFile, out markerPrimary)
                && TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out markerMirror)
                && LicensePersistenceStatesEqual(transaction.TargetBinding, boundPrimary)
                && LicensePersistenceStatesEqual(transaction.TargetBinding, boundMirror)
                && LicensePersistenceStatesEqual(transaction.TargetBinding, markerPrimary)
                && LicensePersistenceStatesEqual(transaction.TargetBinding, markerMirror);
        }

        private static void CleanupPreparedLicenseTransactionAfterCommitLocked(W6320LicenseTransactionState committed)
        {
            // Normally both journal copies are removed here.
            try { DeleteReplicatedFilesStrict(licenseTransactionFile, licenseTransactionMirrorFile); }
            catch (Exception cleanupError)
            {
                bool primaryExists = File.Exists(licenseTransactionFile), mirrorExists = File.Exists(licenseTransactionMirrorFile);
                if (!primaryExists && !mirrorExists) return;
                W6320LicenseTransactionState primary = null, mirror = null;
                // A copy that is missing counts as fine; a copy that is present must read back and
                // equal the committed journal.
                bool primaryValid = !primaryExists || TryReadPreparedLicenseTransaction(licenseTransactionFile, out primary);
                bool mirrorValid = !mirrorExists || TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirror);
                // Halb gelöschte, aber authentische Duplikate desselben abgeschlossenen Journals
                // bleiben harmlos. Eine Abweichung oder ein unlesbarer Rest wird abgewiesen.
                if (!primaryValid || !mirrorValid
                    || (primaryExists && !LicenseTransactionsEqual(committed, primary))
                    || (mirrorExists && !LicenseTransactionsEqual(committed, mirror)))
                    throw new InvalidDataException("Das abgeschlossene W-Lizenzjournal konnte nicht sicher bereinigt werden.", cleanupError);
            }
        }

        private static bool TransactionMatchesVerifiedLicense(W6320LicenseTransactionState transaction, W6320LicenseState verified)
        {
            var target = transaction == null ? null : transaction.TargetBinding;
            // Binds the journal's binding fields to the verified license: family, level, issue
            // time, SHA-256 of the text, and the text itself must all agree.
            return target != null && target.Exists && verified != null && verified.IsValid
                && String.Equals(target.LicenseId, verified.LicenseId, StringComparison.Ordinal)
                && target.HighestAdditionalWorkstations == verified.AdditionalWorkstations
                && target.LatestIssuedUtc == verified.IssuedUtc
                && String.Equals(target.ActiveLicenseHash, Sha256Hex(new UTF8Encoding(false, true).GetBytes(verified.SourceText)), StringComparison.Ordinal)
                && String.Equals(transaction.TargetLicenseSource, verified.SourceText, StringComparison.Ordinal);
        }

        private static bool TryLoadPreparedLicenseTransactionPairLocked(out W6320LicenseTransactionState transaction)
        {
            transaction = null;
            bool primaryExists = File.Exists(licenseTransactionFile), mirrorExists = File.Exists(licenseTransactionMirrorFile);
            if (!primaryExists && !mirrorExists) return false;
            W6320LicenseTransactionState primary, mirror;
            bool primaryValid = TryReadPreparedLicenseTransaction(licenseTransactionFile, out primary);
            bool mirrorValid = TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirror);
            // Both copies unreadable throws; unlike the other loaders, a single readable copy is
            // returned without rewriting the missing one.
            if (!primaryValid && !mirrorValid) throw new InvalidDataException("Das vorbereitete W-Lizenzjournal ist beschädigt.");
            if (primaryValid && mirrorValid && !LicenseTransactionsEqual(primary, mirror))
                throw new InvalidDataException("Die Spiegel des vorbereiteten W-Lizenzjournals widersprechen sich.");
            transaction = primaryValid ? primary : mirror;
            return true;
        }

        private static bool TryReadPreparedLicenseTransaction(string path, out W6320LicenseTransactionState transaction)
        {
            transaction = null;
            try
            {
                byte[] clear;
                if (!TryReadProtectedFile(path, LicenseTransactionEntropy(), 256 * 1024, out clear)) return false;
                string[] lines;
                // The expected layout is ten lines, with the phase always PREPARED and the license
                // text carried as Base64 on the last line.
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(clear), 10, out lines)
                    || lines[0] != "W-LIZENZ-TRANSAKTION-1"
                    || lines[1] != "Phase=PREPARED"
                    || !lines[2].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[3].StartsWith("TransactionId=", StringComparison.Ordinal)
                    || !lines[4].StartsWith("Generation=", StringComparison.Ordinal)
                    || !lines[5].StartsWith("LicenseId=", StringComparison.Ordinal)
                    || !lines[6].StartsWith("HighestAdditionalWorkstations=", StringComparison.Ordinal)
                    || !lines[7].StartsWith("LatestIssuedUtc=", StringComparison.Ordinal)
                    || !lines[8].StartsWith("ActiveLicenseHash=", StringComparison.Ordinal)
                    || !lines[9].StartsWith("LicenseSourceBase64=", StringComparison.Ordinal)) return false;
                string id = lines[2].Substring("InstallationId=".Length);
                string transactionId = lines[3].Substring("TransactionId=".Length);
                string generationText = lines[4].Substring("Generation=".Length);
                string licenseId = lines[5].Substring("LicenseId=".Length);
                string workstationsText = lines[6].Substring("HighestAdditionalWorkstations=".Length);
                string utcText = lines[7].Substring("LatestIssuedUtc=".Length);
                string hash = lines[8].Substring("ActiveLicenseHash=".Length);
                string sourceBase64 = lines[9].Substring("LicenseSourceBase64=".Length);
                Guid transactionGuid;
                long generation;
                int workstations;
                DateTime issued;
                // The journal must belong to the current installation and carry canonical numbers,
                // generation 1 or higher, a level from 1 to 4, a canonical UTC time and an
                // uppercase hash.
                if (!String.Equals(id, installationId, StringComparison.Ordinal)
                    || !Guid.TryParseExact(transactionId, "N", out transactionGuid)
                    || !Int64.TryParse(generationText, NumberStyles.None, CultureInfo.InvariantCulture, out generation)
                    || generation < 1 || !String.Equals(generationText, generation.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                    || !IsSafeIdentifier(licenseId, 16, 96)
                    || !Int32.TryParse(workstationsText, NumberStyles.None, CultureInfo.InvariantCulture, out workstations)
                    || workstations < 1 || workstations > 4
                    || !String.Equals(workstationsText, workstations.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                    || !TryParseCanonicalUtc(utcText, out issued) || !IsCanonicalSha256Hex(hash))
                    return false;
                byte[] sourceBytes;
                try { sourceBytes = Convert.FromBase64String(sourceBase64); } catch { return false; }
                // The decoded text must be at most 64 KiB and re-encode to the same Base64, so
                // only one spelling is accepted.
                if (sourceBytes.Length == 0 || sourceBytes.Length > MaximumLicenseBytes || !String.Equals(Convert.ToBase64String(sourceBytes), sourceBase64, StringComparison.Ordinal))
                    return false;
                string source = new UTF8Encoding(false, true).GetString(sourceBytes);
                W6320LicenseState licenseTarget;
                string error;
                var candidate = new W6320LicenseTransactionState
                {
                    TransactionId = transactionId,
                    TargetBinding = new W6320LicenseBindingState
                    {
                        Exists = true,
                        Generation = generation,
                        LicenseId = licenseId,
                        HighestAdditionalWorkstations = workstations,
                        LatestIssuedUtc = issued,
                        ActiveLicenseHash = hash
                    },
                    TargetLicenseSource = source
                };
                // A journal whose text fails the signature check or differs from its binding
                // fields is treated as unreadable.
                if (!TryParseAndVerifyCore(source, false, out licenseTarget, out error)
                    || !TransactionMatchesVerifiedLicense(candidate, licenseTarget)) return false;
                transaction = candidate;
                return true;
            }
            catch { return false; }
        }

        private static void WritePreparedLicenseTransactionPairLocked(W6320LicenseTransactionState transaction)
        {
            W6320LicenseState targetLicense;
            string licenseError;
            Guid ignored;
            // Refuses to write a journal that its own reader would reject.
            if (transaction == null || transaction.TargetBinding == null
                || !Guid.TryParseExact(transaction.TransactionId, "N", out ignored)
                || !IsValidLicensePersistenceState(transaction.TargetBinding)
                || !TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out targetLicense, out licenseError)
                || !TransactionMatchesVerifiedLicense(transaction, targetLicense))
                throw new InvalidDataException("Ungültiges vorbereitetes W-Lizenzjournal.");
            var target = transaction.TargetBinding;
            string clear = "W-LIZENZ-TRANSAKTION-1\nPhase=PREPARED\nInstallationId=" + installationId
                + "\nTransactionId=" + transaction.TransactionId
                + "\nGeneration=" + target.Generation.ToString(CultureInfo.InvariantCulture)
                + "\nLicenseId=" + target.LicenseId
                + "\nHighestAdditionalWorkstations=" + target.HighestAdditionalWorkstations.ToString(CultureInfo.InvariantCulture)
                + "\nLatestIssuedUtc=" + FormatUtc(target.LatestIssuedUtc)
                + "\nActiveLicenseHash=" + target.ActiveLicenseHash
                + "\nLicenseSourceBase64=" + Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(transaction.TargetLicenseSource)) + "\n";
            // The journal entropy includes the installation ID, so a journal from another
            // installation cannot be decrypted here.
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(clear), LicenseTransactionEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(licenseTransactionFile, protectedBytes);
            ReplaceLicenseFileDurably(licenseTransactionMirrorFile, protectedBytes);
            W6320LicenseTransactionState primary, mirror;
            // Both copies are read back and must equal the input, including the transaction ID.
            if (!TryReadPreparedLicenseTransaction(licenseTransactionFile, out primary) || !TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirror)
                || !LicenseTransactionsEqual(transaction, primary) || !LicenseTransactionsEqual(transaction, mirror))
                throw new InvalidDataException("Die Rückleseprüfung des vorbereiteten W-Lizenzjournals ist fehlgeschlagen.");
        }

        private static bool LicenseTransactionsEqual(W6320LicenseTransactionState left, W6320LicenseTransactionState right)
        {
            // The transaction ID is compared as well, so two journals with the same target but
            // different IDs count as different.
            return left != null && right != null
                && String.Equals(left.TransactionId, right.TransactionId, StringComparison.Ordinal)
                && String.Equals(left.TargetLicenseSource, right.TargetLicenseSource, StringComparison.Ordinal)
                && LicensePersistenceStatesEqual(left.TargetBinding, right.TargetBinding);
        }

        private static W6320LicenseBindingState LoadLicenseBinding()
        {
            // Never throws: any failure sets the binding message and returns Empty, which
            // ImportFile and EnsureLicenseBindingConsistency then act on.
            licenseBindingIntegrityKey = "";
            try
            {
                // The anchor pair decides; binding copies count only if they equal it exactly.
                W6320LicenseBindingState anchored = LoadLicenseAnchorPairLocked();
                W6320LicenseBindingState primary;
                bool primaryValid = TryReadLicenseBinding(licenseBindingFile, out primary);
                W6320LicenseBindingState mirror;
                bool mirrorValid = TryReadLicenseBinding(licenseBindingMirrorFile, out mirror);
                bool primaryMatches = primaryValid && LicensePersistenceStatesEqual(anchored, primary);
                bool mirrorMatches = mirrorValid && LicensePersistenceStatesEqual(anchored, mirror);
                if (!primaryMatches && !mirrorMatches)
                    throw new InvalidDataException("Kein Bindungsspiegel entspricht dem validierten W-Lizenzanker.");
                // One matching binding copy is enough, and the pair is rewritten from the anchor.
                if (!primaryMatches || !mirrorMatches) WriteLicenseBindingPairLocked(anchored);
                return CloneBinding(anchored);
            }
            catch
            {
                licenseBindingIntegrityKey = "Die geschützte Bindung der W-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                return W6320LicenseBindingState.Empty();
            }
        }

        private static W6320LicenseBindingState LoadLicenseAnchorPairLocked()
        {
            W6320LicenseBindingState primary;
            bool primaryValid = TryReadLicenseAnchor(licenseBindingMarkerFile, out primary);
            W6320LicenseBindingState mirror;
            bool mirrorValid = TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out mirror);
            // At least one anchor copy must be readable after genesis; none throws.
            if (!primaryValid && !mirrorValid)
                throw new InvalidDataException("Der validierte W-Lizenzanker fehlt oder ist beschädigt.");
            if (primaryValid && mirrorValid && !LicensePersistenceStatesEqual(primary, mirror))
                throw new InvalidDataException("Die Spiegel des W-Lizenzankers widersprechen sich.");
            var state = primaryValid ? primary : mirror;
            // A single readable copy is rewritten to both files.
            if (!primaryValid || !mirrorValid) WriteLicenseAnchorPairLocked(state);
            return state;
        }

        private static bool TryReadLicenseBinding(string path, out W6320LicenseBindingState loaded)
        {
            // Binding and anchor share one layout but differ in header and entropy, so a binding
            // file placed at an anchor path fails to decrypt or to match the header.
            return TryReadLicensePersistenceState(path, "W-LIZENZ-BINDUNG-2",
                LicenseBindingEntropy(), out loaded);
        }

        private static bool TryReadLicenseAnchor(string path, out W6320LicenseBindingState loaded)
        {
            return TryReadLicensePersistenceState(path, "W-LIZENZ-ANKER-1",
                LicenseAnchorEntropy(), out loaded);
        }

        private static bool TryReadLicensePersistenceState(string path, string format, byte[] entropy, out W6320LicenseBindingState loaded)
        {
            loaded = W6320LicenseBindingState.Empty();
            try
            {
                byte[] clear;
                if (!TryReadProtectedFile(path, entropy, MaximumLicenseBytes, out clear)) return false;
                string[] lines;
                // The expected layout is eight lines: header, InstallationId, Bound, Generation,
                // LicenseId, HighestAdditionalWorkstations, LatestIssuedUtc and ActiveLicenseHash.
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(clear), 8, out lines)
                    || lines[0] != format
                    || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[2].StartsWith("Bound=", StringComparison.Ordinal)
                    || !lines[3].StartsWith("Generation=", StringComparison.Ordinal)
                    || !lines[4].StartsWith("LicenseId=", StringComparison.Ordinal)
                    || !lines[5].StartsWith("HighestAdditionalWorkstations=", StringComparison.Ordinal)
                    || !lines[6].StartsWith("LatestIssuedUtc=", StringComparison.Ordinal)
                    || !lines[7].StartsWith("ActiveLicenseHash=", StringComparison.Ordinal)) return false;
                string id = lines[1].Substring("InstallationId=".Length);
                string boundText = lines[2].Substring("Bound=".Length);
                string generationText = lines[3].Substring("Generation=".Length);
                string licenseId = lines[4].Substring("LicenseId=".Length);
                string workstationsText = lines[5].Substring("HighestAdditionalWorkstations=".Length);
                string utcText = lines[6].Substring("LatestIssuedUtc=".Length);
                string hash = lines[7].Substring("ActiveLicenseHash=".Length);
                long generation;
                int workstations;
                DateTime latest;
                if (!String.Equals(id, installationId, StringComparison.Ordinal)
                    || (boundText != "0" && boundText != "1")
                    || !Int64.TryParse(generationText, NumberStyles.None, CultureInfo.InvariantCulture, out generation)
                    || generation < 0 || !String.Equals(generationText, generation.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                    || !Int32.TryParse(workstationsText, NumberStyles.None, CultureInfo.InvariantCulture, out workstations)
                    || !String.Equals(workstationsText, workstations.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                    || !TryParseCanonicalUtc(utcText, out latest))
                    return false;
                bool bound = boundText == "1";
                // Unbound requires the exact genesis values: generation 0, empty ID and hash,
                // level 0 and the minimum timestamp.
                if (!bound)
                {
                    if (generation != 0L || licenseId.Length != 0 || workstations != 0
                        || latest != DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) || hash.Length != 0) return false;
                }
                else if (generation < 1 || !IsSafeIdentifier(licenseId, 16, 96) || workstations < 1 || workstations > 4
                    || latest == DateTime.MinValue || !IsCanonicalSha256Hex(hash)) return false;
                loaded = new W6320LicenseBindingState
                {
                    Exists = bound,
                    Generation = generation,
                    LicenseId = licenseId,
                    HighestAdditionalWorkstations = workstations,
                    LatestIssuedUtc = latest,
                    ActiveLicenseHash = hash
                };
                return true;
            }
            catch
            {
                loaded = W6320LicenseBindingState.Empty();
                return false;
            }
        }

        private static void WriteLicenseBindingPairLocked(W6320LicenseBindingState state)
        {
            WriteLicensePersistencePairLocked(state, "W-LIZENZ-BINDUNG-2",
                LicenseBindingEntropy(), licenseBindingFile, licenseBindingMirrorFile, false);
        }

        private static void WriteLicenseAnchorPairLocked(W6320LicenseBindingState state)
        {
            WriteLicensePersistencePairLocked(state, "W-LIZENZ-ANKER-1",
                LicenseAnchorEntropy(), licenseBindingMarkerFile, licenseBindingMarkerMirrorFile, true);
        }

        private static void WriteLicensePersistencePairLocked(W6320LicenseBindingState state, string format,
            byte[] entropy, string mainPath, string mirrorPath, bool anchor)
        {
            if (!IsValidLicensePersistenceState(state))
                throw new InvalidDataException("Ungültiger dauerhafter W-Lizenzzustand.");
            // Serializes the same eight lines that TryReadLicensePersistenceState expects, with
            // the current installation ID.
            string clear = format + "\nInstallationId=" + installationId + "\nBound=" + (state.Exists ? "1" : "0")
                + "\nGeneration=" + state.Generation.ToString(CultureInfo.InvariantCulture)
                + "\nLicenseId=" + state.LicenseId
                + "\nHighestAdditionalWorkstations=" + state.HighestAdditionalWorkstations.ToString(CultureInfo.InvariantCulture)
                + "\nLatestIssuedUtc=" + FormatUtc(state.LatestIssuedUtc)
                + "\nActiveLicenseHash=" + state.ActiveLicenseHash + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(clear), entropy, DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(mainPath, protectedBytes);
            ReplaceLicenseFileDurably(mirrorPath, protectedBytes);
            W6320LicenseBindingState primary, mirror;
            // The anchor flag picks the matching reader, so the read-back uses the right header
            // and entropy.
            bool primaryMatches = anchor ? TryReadLicenseAnchor(mainPath, out primary)
                : TryReadLicenseBinding(mainPath, out primary);
            bool mirrorMatches = anchor ? TryReadLicenseAnchor(mirrorPath, out mirror)
                : TryReadLicenseBinding(mirrorPath, out mirror);
            if (!primaryMatches || !mirrorMatches || !LicensePersistenceStatesEqual(state, primary) || !LicensePersistenceStatesEqual(state, mirror))
                throw new InvalidDataException("Die Rückleseprüfung des gespiegelten W-Lizenzzustands ist fehlgeschlagen.");
        }

        private static bool IsValidLicensePersistenceState(W6320LicenseBindingState state)
        {
            // Mirrors the reader's rules for an in-memory state, so only states that will read
            // back are written.
            if (state == null) return false;
            if (!state.Exists)
                return state.Generation == 0L && String.IsNullOrEmpty(state.LicenseId)
                    && state.HighestAdditionalWorkstations == 0
                    && state.LatestIssuedUtc == DateTime.MinValue
                    && String.IsNullOrEmpty(state.ActiveLicenseHash);
            return state.Generation >= 1L && IsSafeIdentifier(state.LicenseId, 16, 96)
                && state.HighestAdditionalWorkstations >= 1 && state.HighestAdditionalWorkstations <= 4
                && state.LatestIssuedUtc != DateTime.MinValue && IsCanonicalSha256Hex(state.ActiveLicenseHash);
        }

        private static W6320LicenseState LoadInstalledLicense()
        {
            storedLicenseIntegrityKey = "";
            bool primaryExists = File.Exists(installedLicenseFile);
            bool mirrorExists = File.Exists(installedLicenseMirrorFile);
            // Without a binding, any installed license file counts as an integrity failure; with
            // no files at all, the result is simply Standard.
            if (!currentBinding.Exists)
            {
                if (!primaryExists && !mirrorExists) return W6320LicenseState.Standard();
                storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                return W6320LicenseState.Standard();
            }
            W6320LicenseState primary;
            // A copy counts only if it verifies and matches the binding's family, level, issue
            // time and hash.
            bool primaryValid = TryReadInstalledLicense(installedLicenseFile, out primary)
                && CommittedLicenseMatchesBinding(primary, currentBinding);
            W6320LicenseState mirror;
            bool mirrorValid = TryReadInstalledLicense(installedLicenseMirrorFile, out mirror)
                && CommittedLicenseMatchesBinding(mirror, currentBinding);
            if (!primaryValid && !mirrorValid)
            {
                storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                return W6320LicenseState.Standard();
            }
            W6320LicenseState state = primaryValid ? primary : mirror;
            // One good copy is enough; both files are rewritten from it, and a failed rewrite is
            // reported as an integrity failure.
            if (!primaryValid || !mirrorValid)
            {
                try { WriteInstalledLicensePairLocked(state.SourceText, state); }
                catch
                {
                    storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                    return W6320LicenseState.Standard();
                }
            }
            return Clone(state);
        }

        private static bool TryReadInstalledLicense(string path, out W6320LicenseState parsed)
        {
            parsed = W6320LicenseState.Standard();
            try
            {
                byte[] clear;
                if (!TryReadProtectedFile(path, LicenseEntropy(), 256 * 1024, out clear)) return false;
                string text = new UTF8Encoding(false, true).GetString(clear);
                // The layout is a single line "W-LIZENZ-LOCAL-1|<installation id>|<Base64 of the
                // license text>" with no newline; a different installation ID fails the prefix.
                string prefix = "W-LIZENZ-LOCAL-1|" + installationId + "|";
                if (!text.StartsWith(prefix, StringComparison.Ordinal)) return false;
                string base64 = text.Substring(prefix.Length);
                byte[] sourceBytes;
                try { sourceBytes = Convert.FromBase64String(base64); }
                catch { return false; }
                // The decoded text must be at most 64 KiB and re-encode to the same Base64 text.
                if (sourceBytes.Length == 0 || sourceBytes.Length > MaximumLicenseBytes
                    || !String.Equals(Convert.ToBase64String(sourceBytes), base64, StringComparison.Ordinal))
                    return false;
                string source = new UTF8Encoding(false, true).GetString(sourceBytes);
                string ignored;
                // The stored text is verified again against the signature, without the clock
                // limit.
                return TryParseAndVerifyCore(source, false, out parsed, out ignored);
            }
            catch { parsed = W6320LicenseState.Standard(); return false; }
        }

        private static void WriteInstalledLicensePairLocked(string sourceText, W6320LicenseState expected)
        {
            // Only a verified state whose text is exactly the given text may be written.
            if (expected == null || !expected.IsValid || !String.Equals(sourceText, expected.SourceText, StringComparison.Ordinal))
                throw new InvalidDataException("Ungültiger aktiver W-Lizenzstand.");
            string clear = "W-LIZENZ-LOCAL-1|" + installationId + "|" + Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(sourceText));
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(clear), LicenseEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installedLicenseFile, protectedBytes);
            ReplaceLicenseFileDurably(installedLicenseMirrorFile, protectedBytes);
            W6320LicenseState primary, mirror;
            // Both copies are read back and must equal the expected state in every field, text
            // included.
            if (!TryReadInstalledLicense(installedLicenseFile, out primary) || !TryReadInstalledLicense(installedLicenseMirrorFile, out mirror)
                || !LicenseStatesEqual(expected, primary) || !LicenseStatesEqual(expected, mirror))
                throw new InvalidDataException(W6320LicenseText.T("Die geschützte Rückleseprüfung der W-Lizenz ist fehlgeschlagen."));
        }

        private static bool CommittedLicenseMatchesBinding(W6320LicenseState state, W6320LicenseBindingState binding)
        {
            // Example: a +2 license issued at time T matches only a bound binding with the same
            // family, highest level 2, latest time T and the SHA-256 of exactly that text.
            return state != null && state.IsValid && binding != null && binding.Exists
                && String.Equals(state.LicenseId, binding.LicenseId, StringComparison.Ordinal)
                && state.AdditionalWorkstations == binding.HighestAdditionalWorkstations
                && state.IssuedUtc == binding.LatestIssuedUtc
                && String.Equals(Sha256Hex(new UTF8Encoding(false, true).GetBytes(state.SourceText)), binding.ActiveLicenseHash, StringComparison.Ordinal);
        }

        private static void EnsureLicenseBindingConsistency()
        {
            // A binding failure always drops the license to Standard, whatever the license files
            // say.
            if (!String.IsNullOrWhiteSpace(licenseBindingIntegrityKey))
            {
                current = W6320LicenseState.Standard();
                return;
            }
            if (!currentBinding.Exists)
            {
                // Unbound with no valid license is the normal Standard state and records no
                // failure.
                if (!current.IsValid) return;
                storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                current = W6320LicenseState.Standard();
                return;
            }
            // A license that does not match its binding is refused and marked as a stored-license
            // failure.
            if (!CommittedLicenseMatchesBinding(current, currentBinding))
            {
                storedLicenseIntegrityKey = "Die gespeicherte W-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                current = W6320LicenseState.Standard();
            }
        }

        private static W6320LicenseBindingState CloneBinding(W6320LicenseBindingState value)
        {
            if (value == null) return W6320LicenseBindingState.Empty();
            return new W6320LicenseBindingState
            {
                Exists = value.Exists,
                Generation = value.Generation,
                LicenseId = value.LicenseId,
                HighestAdditionalWorkstations = value.HighestAdditionalWorkstations,
                LatestIssuedUtc = value.LatestIssuedUtc,
                ActiveLicenseHash = value.ActiveLicenseHash
            };
        }

        private static bool LicensePersistenceStatesEqual(W6320LicenseBindingState left, W6320LicenseBindingState right)
        {
            return left != null && right != null
                && left.Exists == right.Exists && left.Generation == right.Generation
                && String.Equals(left.LicenseId, right.LicenseId, StringComparison.Ordinal)
                && left.HighestAdditionalWorkstations == right.HighestAdditionalWorkstations
                && left.LatestIssuedUtc == right.LatestIssuedUtc
                && String.Equals(left.ActiveLicenseHash, right.ActiveLicenseHash, StringComparison.Ordinal);
        }

        private static bool LicenseStatesEqual(W6320LicenseState left, W6320LicenseState right)
        {
            return left != null && right != null
                && left.IsValid == right.IsValid
                && String.Equals(left.CustomerId, right.CustomerId, StringComparison.Ordinal)
                && String.Equals(left.LicenseId, right.LicenseId, StringComparison.Ordinal)
                && left.IssuedUtc == right.IssuedUtc && left.AdditionalWorkstations == right.AdditionalWorkstations
                && String.Equals(left.SourceText, right.SourceText, StringComparison.Ordinal);
        }

        // Jede geschützte Datei besitzt eine eigene, an die Installation gebundene Entropie.
        private static byte[] LicenseBindingEntropy()
        { return Sha256("W-LIZENZ-BINDUNG-2|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        /// <summary>
        /// Each file kind uses its own header text in the entropy, so a file cannot be decrypted as
        /// another kind.
        /// </summary>
        private static byte[] LicenseAnchorEntropy()
        { return Sha256("W-LIZENZ-ANKER-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] LicenseTransactionEntropy()
        { return Sha256("W-LIZENZ-TRANSAKTION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] LegacyNetworkMigrationEntropy()
        { return Sha256("W-NETZWERK-MIGRATION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] NetworkStateInitializationEntropy()
        { return Sha256("W-NETZWERK-INITIALISIERUNG-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        private static void WriteLicenseBytesDurably(string path, byte[] bytes)
        {
            // CreateNew fails if the file already exists; Flush(true) pushes the bytes to disk
            // before the file is closed.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
        private static void ReplaceLicenseFileDurably(string path, byte[] bytes)
        {
            // Empty content is refused, so every protected file on disk is non-empty.
            if (String.IsNullOrWhiteSpace(path) || bytes == null || bytes.Length == 0)
                throw new ArgumentException("Ungültiges Ziel für eine dauerhafte W-Lizenzdatei.", "path");

            // Die Datei wird zuerst unter einem zufälligen temporären Namen
            // dauerhaft geschrieben und danach an ihren Platz gesetzt.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                WriteLicenseBytesDurably(temporaryPath, bytes);
                // An existing target is swapped in with File.Replace, without a backup file; a new
                // target is moved into place.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null, true);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                // The temporary file remains only if the replace or move failed; it is removed
                // here and removal errors are ignored.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
            }
        }

        private static bool TryReadProtectedFile(string path, byte[] entropy, int maximumBytes, out byte[] clear)
        {
            clear = null;
            try
            {
                // Every failure, including a DPAPI error when the entropy or Windows user differs,
                // yields false with clear set to null.
                if (String.IsNullOrWhiteSpace(path) || entropy == null || maximumBytes <= 0 || !File.Exists(path)) return false;
                var info = new FileInfo(path);
                // The size is checked before reading and again on the bytes read, then on the
                // decrypted result.
                if (info.Length <= 0 || info.Length > maximumBytes) return false;
                byte[] protectedBytes = File.ReadAllBytes(path);
                if (protectedBytes.Length == 0 || protectedBytes.Length > maximumBytes) return false;
                byte[] plain = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                if (plain == null || plain.Length == 0 || plain.Length > maximumBytes) return false;
                clear = plain;
                return true;
            }
            catch { clear = null; return false; }
        }

        private static bool TrySplitStrictLines(string text, int expectedLineCount, out string[] lines)
        {
            lines = null;
            // Requires a non-empty text with a final LF, no BOM, tab or CR, and no other control
            // characters.
            if (String.IsNullOrEmpty(text) || expectedLineCount <= 0 || text[0] == '\uFEFF' || text.IndexOf('\t') >= 0
                || text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal)) return false;
            for (int charIndex = 0; charIndex < text.Length; charIndex++)
            {
                char character = text[charIndex];
                if (Char.IsControl(character) && character != '\n') return false;
            }
            string body = text.Substring(0, text.Length - 1);
            // Only the first and last lines are checked for emptiness here; callers check each
            // line's prefix and content.
            if (body.StartsWith("\n", StringComparison.Ordinal) || body.EndsWith("\n", StringComparison.Ordinal)) return false;
            string[] split = body.Split('\n');
            // The line count must match exactly. Example: "A\nB\nC\n" with 3 passes; the same text
            // with 4 fails.
            if (split.Length != expectedLineCount) return false;
            lines = split;
            return true;
        }

        private static void DeleteReplicatedFilesStrict(string mainPath, string mirrorPath)
        {
            // Both deletions are attempted even if the first fails.
            Exception firstError = null;
            foreach (string path in new[] { mainPath, mirrorPath })
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception ex) { firstError = ex; }
            }
            // Remaining files throw with the first error as inner exception; if both are gone but
            // an error occurred, that error is thrown.
            if (File.Exists(mainPath) || File.Exists(mirrorPath))
                throw new InvalidDataException("Ein abgeschlossenes geschütztes W-Journal konnte nicht vollständig entfernt werden.", firstError);
            if (firstError != null) throw firstError;
        }

        /// <summary>
        /// MinValue is formatted without conversion, so the genesis timestamp gives the same text
        /// in every time zone; other values are converted to UTC first.
        /// </summary>
        private static string FormatUtc(DateTime value) { return (value == DateTime.MinValue ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) : value.ToUniversalTime()).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
        internal static bool TryParseCanonicalUtc(string text, out DateTime value)
        {
            value = DateTime.MinValue;
            DateTime parsed;
            // Parses the exact UTC form and then requires that formatting the result gives back
            // the same text, so only one spelling per instant is accepted.
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return false;
            parsed = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            if (!String.Equals(text, FormatUtc(parsed), StringComparison.Ordinal)) return false;
            value = parsed;
            return true;
        }

        private static string Sha256Hex(byte[] bytes)
        { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes ?? new byte[0])).Replace("-", ""); }

        private static bool IsHexText(string value)
        {
            if (String.IsNullOrEmpty(value)) return false;
            // Uri.IsHexDigit accepts both upper and lower case.
            for (int i = 0; i < value.Length; i++) if (!Uri.IsHexDigit(value[i])) return false;
            return true;
        }

        private static bool IsCanonicalSha256Hex(string value)
        {
            // Requires 64 hex digits in uppercase only.
            return value != null && value.Length == 64 && IsHexText(value)
                && String.Equals(value, value.ToUpperInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Unlike the other entropy functions, this one contains no installation ID, because the
        /// identity and bootstrap files it protects are what provide the ID.
        /// </summary>
        private static byte[] InstallationEntropy() { return Sha256("W-INSTALLATION-1|" + W1703EditionConfig.CompatibilityCustomerId); }
        private static byte[] LicenseEntropy() { return Sha256("W-LIZENZ-LOCAL-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] Sha256(string value) { using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")); }

        /// <summary>
        /// Allows only ASCII letters, digits, '-' and '_' within the length range.
        /// </summary>
        private static bool IsSafeIdentifier(string value, int minimum, int maximum)
        {
            if (String.IsNullOrWhiteSpace(value) || value.Length < minimum || value.Length > maximum) return false;
            for (int i = 0; i < value.Length; i++) { char c = value[i]; if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return false; }
            return true;
        }

        private static W6320LicenseImportResult Failure(W6320LicenseImportResult result, string message)
        { result.Success = false; result.Message = W6320LicenseText.T(message ?? "Die W-Freischaltdatei wurde abgelehnt."); result.State = Clone(current); return result; }
        private static W6320LicenseState Clone(W6320LicenseState value)
        { if (value == null) return W6320LicenseState.Standard(); return new W6320LicenseState { IsValid = value.IsValid, CustomerId = value.CustomerId, LicenseId = value.LicenseId, IssuedUtc = value.IssuedUtc, AdditionalWorkstations = value.AdditionalWorkstations, SourceText = value.SourceText }; }
        /// <summary>
        /// Requires both the data folder and the installation ID, which Initialize sets or clears
        /// together.
        /// </summary>
        private static void EnsureInitialized() { if (String.IsNullOrWhiteSpace(dataRoot) || String.IsNullOrWhiteSpace(installationId)) throw new InvalidOperationException(W6320LicenseText.T("Die W-Lizenzverwaltung ist noch nicht initialisiert.")); }
    }
}
