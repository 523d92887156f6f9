namespace MineLix.Models;

/// <summary>
/// Immutable snapshot of post-sweep quality metrics captured once per sweep cycle,
/// independent of any current working-measurement list.  The UI always reads from this
/// snapshot rather than from the (cleared/expanding) working list, so the display
/// survives list resets that happen after Add/Confirm.
/// </summary>
public sealed class SweepPostAnalysisQualitySnapshot
{
    public string SessionId { get; init; } = string.Empty;

    // --- Reference / internal monitoring ---
    public bool ReferenceIsInternal { get; init; }
    public double AlignmentConfidence { get; init; }
    public double AlignmentDelaySamples { get; init; }

    // --- Per-level RMS / peak (log-sweep capture window) ---
    public double MicRmsDuringSweepDbfs { get; init; } = double.NaN;
    /// <summary>
    /// Level fields default to NaN so that "not measured" stays distinct from a real 0 dBFS
    /// reading. Test them with double.IsNaN, because NaN never compares equal.
    /// </summary>
    public double RefRmsDuringSweepDbfs { get; init; } = double.NaN;
    public double MicPeakDuringSweepDbfs { get; init; } = double.NaN;
    public double RefPeakDuringSweepDbfs { get; init; } = double.NaN;

    /// <summary>Live mic RMS immediately after sweep completes — may rise due to room noise; informational only.</summary>
    public double MicLiveRmsAfterSweepDbfs { get; init; } = double.NaN;
    public double RefLiveRmsAfterSweepDbfs { get; init; } = double.NaN;

    // --- Bin completeness (evaluated bins = those considered: in sweep band AND above absolute power floor) ---
    public int TotalBins { get; init; }
    public int EvaluatedBins { get; init; }
    public int ValidBins { get; init; }
    public double ValidBinRatio { get; init; }

    // --- Invalid bin breakdown ---
    public int RefPowerLowBins { get; init; }
    public int MicPowerLowBins { get; init; }
    public int SnrLowBins { get; init; }
    public int NonFiniteBins { get; init; }
    public int OutsideBandBins { get; init; }

    // --- Magnitude evidence (over valid bins only) ---
    public double MagnitudeMedianDb { get; init; } = double.NaN;
    /// <summary>
    /// The percentiles stay NaN until set, like the median, which also covers the case of no valid
    /// bins.
    /// </summary>
    public double MagnitudePercentile10Db { get; init; } = double.NaN;
    public double MagnitudePercentile90Db { get; init; } = double.NaN;

    // --- Validity verdicts ---
    public SweepValidityKind MagnitudeValidity { get; init; } = SweepValidityKind.NoData;
    public SweepValidityKind PhaseValidity { get; init; } = SweepValidityKind.NoData;
    /// <summary>
    /// All verdicts start at NoData, so a snapshot that never ran analysis allows neither plot.
    /// </summary>
    public SweepValidityKind OverallValidity { get; init; } = SweepValidityKind.NoData;

    public SweepPostAnalysisFailureReason PrimaryFailureReason { get; init; } = SweepPostAnalysisFailureReason.None;
    /// <summary>
    /// Empty string when no failure message is set, paired with the None reason.
    /// </summary>
    public string PrimaryFailureMessage { get; init; } = string.Empty;

    /// <summary>Non-fatal advisory notes — never include the words "Applied" or "Apply sweep".</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Ephemeral copy of per-bin rejection reasons — not persisted to session JSON.</summary>
    public SweepBinInvalidReason[] BinReasons { get; init; } = Array.Empty<SweepBinInvalidReason>();

    // --- Convenience predicates used by the parent mapping code ---
    public bool AllowsMagnitudePlot =>
        MagnitudeValidity is SweepValidityKind.Valid or SweepValidityKind.Warning;

    /// <summary>
    /// Both plot predicates accept only Valid and Warning. Any other verdict, including
    /// the NoData default, hides the plot.
    /// </summary>
    public bool AllowsPhasePlot =>
        PhaseValidity is SweepValidityKind.Valid or SweepValidityKind.Warning;
}
