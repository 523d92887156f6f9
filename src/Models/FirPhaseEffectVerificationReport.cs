/*
 * Carries the outcome of one FIR phase-effect check: median phase before and after, required
 * versus actual correction, and the predicted residual. It also holds flags that allow default lab
 * or latency-test export, and text for the summary, detail and block reason. It has no logic, so
 * every value comes from whatever code builds it.
 */
namespace MineLix.Models;

public sealed class FirPhaseEffectVerificationReport
{
    public FirPhaseEffectType EffectType { get; init; }
    public double BeforeMedianAbsPhaseDeg { get; init; }
    public double RequiredCorrectionMedianDeg { get; init; }
    public double ActualFirCorrectionMedianDeg { get; init; }
    public double MaxAbsFirCorrectionDeg { get; init; }
    public double PredictedAfterFirResidualDeg { get; init; }
    public double AfterMedianAbsPhaseDeg { get; init; }
    public double ImprovementDeg { get; init; }
    public double TargetPhaseDeg { get; init; }
    public bool AllowsDefaultLabExport { get; init; }
    public bool AllowsLatencyTestExport { get; init; }
    public bool IsAlreadyFlat { get; init; }
    public bool IsSuspiciousIdentity { get; init; }
    public string SummaryLine { get; init; } = string.Empty;
    public string DetailLine { get; init; } = string.Empty;
    /// <summary>
    /// Like the other strings, this defaults to empty rather than null, so callers can test it for
    /// empty text.
    /// </summary>
    public string BlockReason { get; init; } = string.Empty;
    public string PhaseReferenceUsed { get; init; } = string.Empty;
    public string FirEffectClass { get; init; } = string.Empty;
}
