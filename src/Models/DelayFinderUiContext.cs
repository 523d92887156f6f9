namespace MineLix.Models;

/// <summary>
/// Runtime-only context for Delay Finder / Cable Test UI hints.
/// Not persisted — built only from live <c>MainWindowViewModel</c> properties at refresh time.
/// Does not affect insertion gates, engine delay, candidate trust, or FIR generation.
/// </summary>
/// <param name="IsBaselineCalibrated">True when the noise cable EQ predominantly matches the identity baseline.</param>
/// <param name="EstimatedSystemLatencyMs">Estimated system latency in ms; null when not applicable.</param>
/// <param name="AcousticDelayMs">
/// Live noise-only acoustic delay estimate in ms.  Ignored when not baseline-calibrated.
/// </param>
/// <param name="AcousticDistanceMeters">
/// Distance estimate (m = ms × 0.3432).  Same rules as AcousticDelayMs.
/// </param>
public sealed record DelayFinderUiContext(
    bool IsBaselineCalibrated,
    double? EstimatedSystemLatencyMs,
    double? AcousticDelayMs,
    double? AcousticDistanceMeters);
