namespace MineLix.Models;

/// <summary>Aggregated result of a multi-pass FIR verify.</summary>
public enum FirVerifyMultiPassStatus
{
    VerifyInvalid,
    VerifyInvalidNoMeasurement,
    FirWorking,
    LatencyVerified,
    MagnitudeChanged,
    UnstableVerify,
    FirActivePhaseNotImproved,
    FirActiveUnstable,
    FirNotActiveDelayMismatch
}
