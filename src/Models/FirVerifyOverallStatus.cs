/*
 * Lists the overall verdicts of a FIR verify.
 */
namespace MineLix.Models;

/// <summary>Overall result of a FIR verify.</summary>
public enum FirVerifyOverallStatus
{
    /// <summary>
    /// FirWorking is the zero value, so a default field reads as a working FIR.
    /// </summary>
    FirWorking,
    LatencyVerified,
    DelayMismatch,
    PhaseNotImproved,
    MagnitudeChanged,
    RoutingCheckNeeded,
    VerifyInvalid,
    VerifyInvalidNoMeasurement,
    FirActivePhaseNotImproved,
    FirActiveUnstable,
    FirNotActiveDelayMismatch
}
