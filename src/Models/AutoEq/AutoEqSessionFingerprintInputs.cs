/*
 * Collects the values a session fingerprint is computed from: the target, mic calibration and FIR
 * verification fingerprints, their bypass flags, the smoothing and the averaging time.
 */
namespace MineLix.Models.AutoEq;

/// <summary>
/// Inputs for computing the AutoEq session fingerprint.
/// </summary>
public sealed class AutoEqSessionFingerprintInputs
{
    public string TargetCurveFingerprint { get; init; }

    public string MicCalibrationFingerprint { get; init; }

    public string FirVerifyFingerprint { get; init; }

    public bool FirBypassed { get; init; }

    public bool MicCalibrationBypassed { get; init; }

    public required string Smoothing { get; init; }

    public double AverageSeconds { get; init; }
}
