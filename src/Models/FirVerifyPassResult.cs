/*
 * Stores one pass's measured delay, phase and magnitude figures and its per-check verdicts, then
 * folds them into a single verdict.
 */
namespace MineLix.Models;

/// <summary>
/// Verification of an already-loaded exported FIR (Multi-pass after path).
/// Single-pass mode uses <see cref="FirVerifyResult"/> instead.
/// </summary>
public sealed class FirVerifyPassResult
{
    public required int PassIndex { get; init; }
    public required double DelayAfterMs { get; init; }
    public required double DelayErrorMs { get; init; }
    public required double PhaseRmsAfterDeg { get; init; }
    public required double PhaseImprovementPercent { get; init; }
    public required double MagnitudeDeltaDb { get; init; }
    public required double TrebleDeltaDb { get; init; }
    public bool LatencyDetected { get; init; }
    public required bool DelayPass { get; init; }
    public required bool PhasePass { get; init; }
    public required bool MagnitudePass { get; init; }
    /// <summary>
    /// Defaults to true, so a pass counts as invalid only when its producer sets this to false
    /// explicitly.
    /// </summary>
    public bool IsValidMeasurement { get; init; } = true;
    public string ReasonCode { get; init; } = string.Empty;
    public string ReasonText { get; init; } = string.Empty;
    public required bool IsOutlier { get; init; }
    public required string Status { get; init; }

    /// <summary>
    /// Needs all three checks to pass and the pass not to be an outlier; IsValidMeasurement and
    /// LatencyDetected play no part. For example, an outlier whose checks all pass still gives
    /// false.
    /// </summary>
    public bool AllChecksPass => DelayPass && PhasePass && MagnitudePass && !IsOutlier;
}
