/*
 * Immutable summary of an automatic FIR preview. It compares measured and predicted phase error
 * within a region and carries pass/fail results, the safe and lab-only limit checks, spike
 * detection, and user-facing summary, suggestion and failure text.
 */
namespace MineLix.Models;

public sealed class AutoFirPreviewQualityReport
{
    public required double MeasuredRmsErrorDegInRegion { get; init; }
    public required double PredictedRmsErrorDegInRegion { get; init; }
    public required double ImprovementDeg { get; init; }
    public required double ImprovementPercent { get; init; }
    public required double MeasuredResidualMaxAbsDeg { get; init; }
    public required double PredictedMaxAbsDegInRegion { get; init; }
    /// <summary>
    /// Defaults to Failed, so a report built without a status reads as failed.
    /// </summary>
    public AutoFirPhasePreviewStatus PhasePreviewStatus { get; init; } = AutoFirPhasePreviewStatus.Failed;
    public required bool PreviewPass { get; init; }
    public bool IsAlreadyFlat { get; init; }
    public AutoFirPreviewFailureCategory FailureCategory { get; init; }
    public required bool MeetsSafePredictedMaxAbs { get; init; }
    public required bool MeetsLabOnlyPredictedMaxAbs { get; init; }
    public bool HasDangerousPredictedPhaseSpike { get; init; }
    public double MaxPredictedPhaseAbsDegInRegion { get; init; }
    public required string SummaryLine { get; init; }
    public string Suggestion { get; init; } = string.Empty;
    public required string FailureReason { get; init; }
}
