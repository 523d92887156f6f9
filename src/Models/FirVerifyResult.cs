namespace MineLix.Models;

/// <summary>
/// Measured verification of an exported FIR. Diagnostic only.
/// </summary>
public sealed class FirVerifyResult
{
    public required FirVerifyOverallStatus Status { get; init; }
    /// <summary>
    /// Stored independently of the three per-check flags. Nothing here derives one from the others.
    /// </summary>
    public required bool VerifyPass { get; init; }
    public required bool DelayVerificationPass { get; init; }
    public required bool PhaseVerificationPass { get; init; }
    public required bool MagnitudeVerificationPass { get; init; }
    public required bool StrongPhasePass { get; init; }

    /// <summary>
    /// Required post-FIR figures. The before-baseline metrics below are optional.
    /// </summary>
    public required double MeasuredDelayAfterMs { get; init; }
    public required double AfterResidualRmsDeg { get; init; }
    public required double AfterMaxAbsDeg { get; init; }
    public required double ImprovementDeg { get; init; }
    public required double ImprovementPercent { get; init; }
    /// <summary>
    /// Residual RMS evaluated against the **before** snapshot's DALVEVO Phase
    /// reference. While the device runs the exported FIR (which already has
    /// DALVEVO Phase baked in), the device's live DALVEVO Phase reault reads ~0°, so
    /// the literal post-FIR residual looks artificially small. This secondary
    /// metric keeps the comparison apples-to-apples with "Before" so operators
    /// can compare the exported-FIR effect honestly. NaN when unavailable.
    /// </summary>
    public double AfterResidualRmsAgainstBeforeBaselineDeg { get; init; }

    /// <summary>Residual measured with the after spectrum's own baseline (historical/literal).</summary>
    public double AfterResidualRmsWithOwnBaselineDeg { get; init; }

    /// <summary>Improvement percent using the before baseline (same basis as <see cref="AfterResidualRmsAgainstBeforeBaselineDeg"/>).</summary>
    public double ImprovementAgainstBeforeTargetPercent { get; init; }

    /// <summary>
    /// Producers must set NaN explicitly when the before-baseline metrics above are unavailable;
    /// left unset, they read 0.
    /// </summary>
    public required double MagnitudeAvgDeltaDb { get; init; }
    public required double MagnitudeMaxBoostDb { get; init; }
    public required double MagnitudeMaxCutDb { get; init; }
    public required double TrebleDeltaDb { get; init; }

    public required string Recommendation { get; init; }
    public required string SummaryPanelText { get; init; }
}
