/*
 * Eight-member enum numbered zero (Checking) through seven (LicenseProblem); Checking is the
 * default.
 */
namespace SchiesssportManagerW
{
    internal enum W1130GuideState { Checking, Full, Demo, ClientDemo, ClientWaiting, Deactivated, ServerDeactivated, LicenseProblem }
}
