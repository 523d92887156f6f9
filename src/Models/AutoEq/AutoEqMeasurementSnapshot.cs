using System;

namespace MineLix.Models.AutoEq;

/// <summary>
/// Immutable record of one completed Step 1 pink-noise capture (averaged + smoothed).
/// </summary>
public sealed record AutoEqMeasurementSnapshot
{
    public required AutoEqWizardStep Step { get; init; }
    /// <summary>
    /// Not required; left unset it stays DateTime.MinValue.
    /// </summary>
    public DateTime CapturedAtUtc { get; init; }
    /// <summary>
    /// Record equality compares these arrays by reference, so two snapshots holding equal samples
    /// in separate arrays are not equal.
    /// </summary>
    public required double[] FrequencyHz { get; init; }
    public required double[] MagnitudeDb { get; init; }
    public required double[] SmoothedMagnitudeDb { get; init; }
    public double AverageSeconds { get; init; }
    public required string Smoothing { get; init; }
    public double PeakDbFs { get; init; }
    public double RmsDbFs { get; init; }
    public double NoiseStabilityScore { get; init; }
    public bool ClippingDetected { get; init; }
    public bool NoiseFloorOk { get; init; }
    public AutoEqResponseSanityStatus ResponseSanityStatus { get; init; }
    public bool WarningAccepted { get; init; }
    public required string Fingerprint { get; init; }

    /// <summary>Why a FAIL capture was rejected (retained even when Load/post-hoc changes the live verdict).</summary>
    public AutoEqMeasurementFailReason FailReason { get; init; }

    /// <summary>Required SPL-average seconds recorded at capture time for stable postmortem display after Load.</summary>
    public double RequiredAverageSeconds { get; init; }

    /// <summary>Optional FFT pink-noise detection outcome; null when detection did not run.</summary>
    public bool? PinkNoiseDetected { get; init; }
}
