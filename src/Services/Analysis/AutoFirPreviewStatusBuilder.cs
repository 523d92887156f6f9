/*
 * Turns an Auto FIR plan and its preview quality into the four status lines the UI shows. The
 * wording comes from AutoFirPreviewSafetyEvaluator.Evaluate. The magnitude badge is resolved
 * separately.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class AutoFirPreviewStatusBuilder
{
    /// <summary>
    /// The badge comes straight from FirMagnitudeSafetyAnalyzer.ResolveBadge applied to the report.
    /// </summary>
    public static FirMagnitudeSafetyBadge ResolveMagnitudeBadge(FirMagnitudeSafetyReport report, bool trustGatePass)
        => FirMagnitudeSafetyAnalyzer.ResolveBadge(report);

    /// <summary>Build UI status lines from plan diagnostics. Delegates to <see cref="AutoFirPreviewSafetyEvaluator"/>.</summary>
    public static StatusLines Build(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        AutoFirPreviewQualityReport quality,
        FirMagnitudeSafetyBadge magnitudeBadge,
        bool trustGatePass,
        string trustGateReason,
        int taps,
        double sampleRateHz)
    {
        // The plan's own DelayTrusted flag is passed next to the caller's trust-gate result and
        // reason. The four trailing optional inputs are left null.
        var snapshot = AutoFirPreviewSafetyEvaluator.Evaluate(
            plan,
            region,
            quality,
            trustGatePass,
            plan.DelayTrusted,
            trustGateReason,
            taps,
            sampleRateHz,
            null,
            null,
            null,
            null);

        // Only the four text lines of the snapshot are kept, in the same order as the record's
        // parameters.
        return new StatusLines(
            snapshot.DelayGateTrustLine,
            snapshot.MagnitudeSafetyLine,
            snapshot.PhaseImprovementLine,
            snapshot.CombinedSummaryLine);
    }

    public sealed record StatusLines(
        string DelayGateTrustLine,
        string MagnitudeSafetyLine,
        string PhaseImprovementLine,
        string CombinedSummaryLine);
}
