/*
 * Tries to build a phase-only FIR correction whose analyzed effect counts as meaningful for
 * export, escalating through up to three attempts: the preferred tap count over the requested
 * region, then 1024 taps over a cleaner sub-region, then a 2048-tap probe when allowed. Each
 * attempt builds a plan targeting zero degrees of phase and analyzes its effect. The first attempt
 * that passes the export policy is returned with export enabled. Otherwise a failure result
 * carries a diagnostic report and export stays disabled.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Explicit “stronger FIR”. Tries 1024 → narrower region → 2048 probe only when allowed.
/// </summary>
public static class FirStrongerRebuildService
{
    /// <summary>Ordered conservative rebuild sequence for Phase only.</summary>
    public enum RebuildStep
    {
        None,
        UpgradedTaps1024,
        NarrowerRegion,
        UpgradedTaps2048
    }

    public sealed record RebuildRequest(
        SweepMeasurementResult Result,
        PhaseRegionBounds Region,
        int CurrentTaps,
        double SampleRateHz,
        double DelayMs,
        bool DelayTrusted,
        string DelaySource,
        IReadOnlyList<double>? DisplayFrequenciesHz,
        IReadOnlyList<double>? DisplayPhaseDegrees,
        bool ChartPhaseUnwrap,
        double ChartSmoothingHalfWidthOct,
        IReadOnlyList<double>? CoherenceGamma2,
        bool Allow2048Probe);

    /// <summary>
    /// ExportEnabled is true only through Success, so it always matches Success.
    /// </summary>
    public sealed record RebuildResult(
        bool Success,
        PhaseZeroFirPlan? Plan,
        PhaseRegionBounds? RegionUsed,
        int TapsUsed,
        ExportedFirEffectReport? FirEffect,
        bool ExportEnabled,
        RebuildStep Step,
        string Message);

    public static RebuildResult TryRebuild(RebuildRequest request)
    {
        var region = request.Region;
        // Counts at or below 512 are raised to 1024; larger counts are kept, e.g. 512 becomes 1024
        // and 2048 stays 2048.
        var preferred = request.CurrentTaps <= 512 ? 1024 : request.CurrentTaps;
        PhaseZeroFirPlan? plan;
        ExportedFirEffectReport? effect;

        if (TryBuildAt(request, region, preferred, out plan, out effect)
            && effect != null
            && FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect))
        {
            return Success(plan!, region, preferred, effect, RebuildStep.UpgradedTaps1024);
        }

        // The sub-region attempt runs only when the preferred count is at most 1024, and always
        // builds at 1024 taps.
        if (preferred <= 1024)
        {
            // Coherence supplied in the request takes priority over the measurement's own
            // magnitude coherence.
            var sub = FirStrongerSubRegionFinder.TryFindCleanerSubRegion(
                region,
                request.Result.FrequenciesHz,
                request.CoherenceGamma2 ?? request.Result.MagnitudeCoherenceGamma2,
                request.Result.MagnitudeDb,
                request.Result.PhaseRadians);
            if (sub != null
                && TryBuildAt(request, sub, 1024, out plan, out effect)
                && effect != null
                && FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect))
            {
                return Success(plan!, sub, 1024, effect, RebuildStep.NarrowerRegion);
            }
        }

        // The probe uses the original region, not any sub-region found above.
        if (request.Allow2048Probe
            && TryBuildAt(request, region, 2048, out plan, out effect)
            && effect != null
            && FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect))
        {
            return Success(plan!, region, 2048, effect, RebuildStep.UpgradedTaps2048);
        }

        // plan and effect hold whatever the latest TryBuildAt call left; if the sub-region step
        // was skipped they still come from an earlier attempt. When that build failed, both are
        // null and AnalyzePlan(null) still yields a report.
        var diagnostic = effect ?? AnalyzePlan(plan);
        var nearIdentity = FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(diagnostic);
        // RegionUsed and TapsUsed report the original region and preferred count, even when the
        // plan came from another attempt.
        return new RebuildResult(
            false,
            plan,
            region,
            preferred,
            diagnostic,
            false,
            nearIdentity ? RebuildStep.UpgradedTaps1024 : RebuildStep.None,
            "No meaningful FIR correction found. Try narrower region, 2048 taps, or improve measurement trust.");
    }

    private static RebuildResult Success(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        int taps,
        ExportedFirEffectReport effect,
        RebuildStep step) =>
        new(
            true,
            plan,
            region,
            taps,
            effect,
            true,
            step,
            "Stronger FIR preview ready — FIR Effect: Meaningful · DALVEVO Phase expected: Yes · Export FIR enabled.");

    /// <summary>
    /// Both outputs are cleared first, so a failed build leaves them null; effect is analyzed only
    /// after the builder succeeds.
    /// </summary>
    private static bool TryBuildAt(
        RebuildRequest request,
        PhaseRegionBounds region,
        int taps,
        out PhaseZeroFirPlan? plan,
        out ExportedFirEffectReport? effect)
    {
        plan = null;
        effect = null;
        if (!PhaseZeroFirPlanBuilder.TryBuildWithTapPreference(
                request.Result,
                region.LowHz,
                region.HighHz,
                taps,
                request.SampleRateHz,
                request.DelayMs,
                request.DelayTrusted,
                request.DelaySource,
                targetPhaseDegrees: 0,
                request.DisplayFrequenciesHz,
                request.DisplayPhaseDegrees,
                request.ChartPhaseUnwrap,
                request.ChartSmoothingHalfWidthOct,
                out plan,
                out _,
                allow2048TapProbe: request.Allow2048Probe))
            return false;

        effect = AnalyzePlan(plan!);
        return true;
    }

    private static ExportedFirEffectReport AnalyzePlan(PhaseZeroFirPlan? plan)
    {
        // With no plan, a 512-tap centered identity impulse is analyzed instead so that callers
        // always receive a report.
        if (plan == null)
            return ExportedFirEffectAnalyzer.Analyze(
                FirDalvevoTapLayout.BuildCenteredIdentityImpulse(512), 48_000, 500, 1500, null, null);

        // Percentage drop in phase RMS, e.g. 20° before and 5° after gives 75; a before value near
        // zero gives 0 rather than dividing by it, and a worse result after gives a negative
        // value.
        var rmsRed = plan.PhaseRmsBeforeDeg > 1e-6
            ? (plan.PhaseRmsBeforeDeg - plan.PhaseRmsAfterDeg) / plan.PhaseRmsBeforeDeg * 100.0
            : 0;
        return ExportedFirEffectAnalyzer.AnalyzeFromPlan(plan, rmsRed);
    }
}
