using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Models;

/// <summary>
/// Lightweight persistent state for official FIR verification.
/// Survives generate → verify → export loops until an input change invalidates it.
/// Heavy FFT work is never cached here.
/// </summary>
public sealed class FirOfficialVerifyState
{
    /// <summary>
    /// Defaults to false. Only a state created with IsVerified set to true counts as verified.
    /// </summary>
    public bool IsVerified { get; init; }

    /// <summary>
    /// The plan key and measurement fingerprint, together with the band, taps, rate, limiter and
    /// state strings below, record which inputs the verification applies to.
    /// </summary>
    public string VerifiedPlanSafetyKey { get; init; } = string.Empty;
    public string VerifiedMeasurementFingerprint { get; init; } = string.Empty;

    public System.DateTime? VerifiedAtUtc { get; init; }
    public double VerifyScore { get; init; }
    public string VerifyResultSummary { get; init; } = string.Empty;

    public double VerifiedSafeBandStartHz { get; init; }
    public double VerifiedSafeBandEndHz { get; init; }
    public int VerifiedTaps { get; init; }
    public double VerifiedSampleRate { get; init; }
    public SafeFirCorrectionLimiter.Mode VerifiedLimiterMode { get; init; }

    public string VerifiedAcousticQualityState { get; init; } = string.Empty;
    public string VerifiedDelayTrustState { get; init; } = string.Empty;
    public string VerifiedFinePhaseSignature { get; init; } = string.Empty;

    public string? InvalidReason { get; init; }

    /// <summary>
    /// Leaves every recorded key at its default and carries only the optional reason.
    /// </summary>
    public static FirOfficialVerifyState NotVerified(string? reason = null) =>
        new()
        {
            IsVerified = false,
            InvalidReason = reason
        };
}
