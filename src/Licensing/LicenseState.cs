/*
 * States that Status maps an entitlement and the clock readings onto.
 */
namespace Twinpane.WinUI.Licensing;

public enum LicenseState
{
    Development,
    NotStarted,
    TrialActive,
    TrialExpired,
    PaidActive,
    VerificationNeeded,
    Revoked,
}
