namespace MineLix.Models;

/// <summary>
/// Lightweight correlation tier returned by SweepLatencyEstimator. Does not include
/// <see cref="SweepOverallTrustLevel.Suspect"/>, which is emitted by the coordinator's
/// post-alignment bin-quality override.
/// </summary>
public enum SweepCorrelationTrustTier
{
    /// <summary>Ref/mic rejected by telemetry/clipping/silence gate; coordinator keeps no-align semantics.</summary>
    DataRejected = 0,

    /// <summary>Alignment correlation below 65 (weak overlap, narrow-band, or very noisy recording).</summary>
    Poor,

    /// <summary>Alignment correlation 65–85 (usable but noisier than the strongest captures).</summary>
    Moderate,

    /// <summary>Alignment correlation 85+ (tight overlap, typical good two-way sweep).</summary>
    Good
}

/// <summary>
/// Per-sweep trust summary. CorrelationTier defaults to DataRejected, so an instance that was never
/// filled in reads as rejected, not good.
/// </summary>
public sealed class SweepMeasurementTrust
{
    public double AlignmentCorrelation { get; init; }

    public SweepCorrelationTrustTier CorrelationTier { get; init; } = SweepCorrelationTrustTier.DataRejected;

    /// <summary>
    /// Estimator delay confidence in percent 0–100 (peakRatio normalized, parabolic curvature, overlap, energy).
    /// </summary>
    public double DelayConfidence { get; init; }

    public double ValidPhaseBinRatio { get; init; }

    public double ValidMagnitudeBinRatio { get; init; }

    /// <summary>
    /// Left unset, this holds the enum's zero value.
    /// </summary>
    public SweepOverallTrustLevel OverallTrustLevel { get; init; }

    public string TrustReason { get; init; } = string.Empty;

    /// <summary>Full human-readable line bound to the trust tooltip.</summary>
    public string CorrelationDisplayLine { get; init; } = "—";
}
