/*
 * Bundles the readiness flags and the session and target fingerprints that are checked before the
 * solver runs on demand.
 */
namespace MineLix.Models.AutoEq;

/// <summary>
/// Gate inputs for on-demand solving.
/// </summary>
public sealed class AutoEqSolverGateInput
{
    public bool AutoEqReady { get; init; }

    public bool HasAllValidSnapshots { get; init; }

    public bool TargetReady { get; init; }

    public bool MicCalibrationReady { get; init; }

    public bool MicCalibrationSatisfied { get; init; }

    public bool FirVerifiedOrBypassed { get; init; }

    /// <summary>
    /// Unlike the other flags, true here marks a problem rather than readiness.
    /// </summary>
    public bool HasUnacceptedSevereMismatch { get; init; }

    public string SessionFingerprint { get; init; }

    public string TargetFingerprint { get; init; }
}
