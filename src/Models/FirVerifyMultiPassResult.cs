/*
 * Combines several FIR Verify passes into one verdict: pass counts, medians and spreads of delay,
 * phase and magnitude figures, a confidence level and status, and whether customer or technician
 * preset packs may be built. Every member except AggregatedSinglePassView is required, so a
 * producer must set all of them when it creates the object.
 */
using System.Collections.Generic;

namespace MineLix.Models;

public sealed class FirVerifyMultiPassResult
{
    public required int RequestedPasses { get; init; }
    public required int CompletedPasses { get; init; }
    public required int ValidPasses { get; init; }
    public required int PassCount { get; init; }
    public required int FailCount { get; init; }
    public required double MedianDelayAfterMs { get; init; }
    public required double MedianPhaseRmsAfterDeg { get; init; }
    public required double MedianPhaseImprovementPercent { get; init; }
    public required double MedianMagnitudeDeltaDb { get; init; }
    public required double MedianTrebleDeltaDb { get; init; }
    public required double DelayStdDevMs { get; init; }
    public required double PhaseRmsStdDevDeg { get; init; }
    public required FirVerifyConfidenceLevel Confidence { get; init; }
    public required FirVerifyMultiPassStatus Status { get; init; }
    public required string ConfidenceLabel { get; init; }
    public required bool CustomerPresetPackAllowed { get; init; }
    public required bool TechnicianPresetPackAllowed { get; init; }
    public required string Recommendation { get; init; }
    public required string SummaryPanelText { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    /// <summary>
    /// Holds the individual pass results, each with its own checks and outlier flag.
    /// </summary>
    public required IReadOnlyList<FirVerifyPassResult> Passes { get; init; }
    /// <summary>
    /// Optional and not required, so it may be null; readers must check for null before using it.
    /// </summary>
    public FirVerifyResult? AggregatedSinglePassView { get; init; }
}
