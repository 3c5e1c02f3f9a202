namespace SchiesssportManagerW
{
    /// <summary>
    /// Decides what the activation guide shows. Deactivation and a revoked W1 come first, then a
    /// failed licence check; a W2 without a healthy W1 connection is only waiting, never a
    /// confirmed demo.
    /// </summary>
    internal static class W1130GuidePolicy
    {
        internal static W1130GuideState Resolve(bool initialized, bool client, bool deactivated, bool clientRevoked,
            bool integrityFailure, bool readFailure, bool fullVersion, bool clientHealthy)
        {
            if (!initialized) return W1130GuideState.Checking;
            if (deactivated) return W1130GuideState.Deactivated;
            if (client && clientRevoked) return W1130GuideState.ServerDeactivated;
            if (integrityFailure || readFailure) return W1130GuideState.LicenseProblem;
            if (client && !clientHealthy) return W1130GuideState.ClientWaiting;
            if (fullVersion) return W1130GuideState.Full;
            return client ? W1130GuideState.ClientDemo : W1130GuideState.Demo;
        }

        /// <summary>
        /// Only W1 opens the licence centre; a W2 is activated through W1, and a deactivated
        /// installation has nothing to activate.
        /// </summary>
        internal static bool CanOpenLicense(W1130GuideState state, bool client)
        {
            return !client && state != W1130GuideState.Deactivated && state != W1130GuideState.ServerDeactivated;
        }
    }
}
