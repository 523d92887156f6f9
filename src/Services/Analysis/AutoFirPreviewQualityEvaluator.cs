/*
 * Builds an AutoFirPreviewQualityReport for a phase-zero FIR plan inside a frequency region.
 * Residual band metrics from PhaseFirResidualPreviewHelper decide the phase verdict, together with
 * the magnitude status and the plan's low-strength flag, and separate passes supply the largest
 * predicted phase and a spike check. A second method returns an advisory text about too few taps
 * for a wide region.
 */
namespace MineLix.Services.Analysis;

using System;
using MineLix.Models;

/// <summary>
/// Phase-correction preview status evaluated on deviation from baseline inside the region — not absolute phase.
/// </summary>
public static class AutoFirPreviewQualityEvaluator
{
    public static AutoFirPreviewQualityReport Evaluate(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        AutoFirMagnitudeSafetyStatus magnitudeStatus = AutoFirMagnitudeSafetyStatus.LabOnly)
    {
        var measured = PhaseFirResidualPreviewHelper.ComputeBandMetrics(plan, region);
        // The verdict depends on magnitudeStatus; callers that leave it out are judged as LabOnly.
        var phase = PhaseFirResidualPreviewHelper.ResolvePhasePreview(measured, magnitudeStatus, plan.StrengthTooLowForPhaseImprovement);
        var maxPredicted = PhaseFirResidualPreviewHelper.MaxPredictedPhaseAbsDegInRegion(plan, region);
        // A predicted phase spike is judged against a 180° limit.
        var spike = PhaseFirResidualPreviewHelper.HasDangerousPredictedPhaseSpike(plan, region, 180d);

        // Uses the current culture, unlike the diagnostic log; RMS 42.37 → 8.04, Δ 34.33 (81.0%),
        // max 15.6 reads "Residual RMS 42.4° → 8.0° · Δ 34.3° (81.0%) · max |predicted residual|
        // 15.6°".
        var summary = $"Residual RMS {measured.MeasuredResidualRmsDeg:0.0}° → {measured.PredictedResidualRmsDeg:0.0}°" +
                      $" · Δ {measured.ImprovementDeg:0.0}° ({measured.ImprovementPercent:0.0}%)" +
                      $" · max |predicted residual| {measured.PredictedResidualMaxAbsDeg:0.0}°";

        // MeetsSafePredictedMaxAbs is copied from MeetsOkThresholds and
        // MeetsLabOnlyPredictedMaxAbs from PreviewPass, so both flags follow the phase verdict and
        // are not a separate max-abs check.
        return new AutoFirPreviewQualityReport
        {
            MeasuredRmsErrorDegInRegion = measured.MeasuredResidualRmsDeg,
            PredictedRmsErrorDegInRegion = measured.PredictedResidualRmsDeg,
            ImprovementDeg = measured.ImprovementDeg,
            ImprovementPercent = measured.ImprovementPercent,
            MeasuredResidualMaxAbsDeg = measured.MeasuredResidualMaxAbsDeg,
            PredictedMaxAbsDegInRegion = measured.PredictedResidualMaxAbsDeg,
            PreviewPass = phase.PreviewPass,
            PhasePreviewStatus = phase.Status,
            IsAlreadyFlat = phase.IsAlreadyFlat,
            MeetsSafePredictedMaxAbs = phase.MeetsOkThresholds,
            MeetsLabOnlyPredictedMaxAbs = phase.PreviewPass,
            HasDangerousPredictedPhaseSpike = spike,
            MaxPredictedPhaseAbsDegInRegion = maxPredicted,
            SummaryLine = summary,
            FailureReason = phase.FailureReason,
            FailureCategory = phase.FailureCategory,
            Suggestion = phase.Suggestion
        };
    }

    /// <summary>Optional UI hint — never blocks generation.</summary>
    public static string Build512TapWideRegionWarning(PhaseRegionBounds bounds, int tapCount)
    {
        // Only tap counts of 512 or fewer can warn; invalid bounds return empty before the
        // division below.
        if (tapCount > 512 || bounds.IsValid == false) return string.Empty;
        // The span in octaves is log2(High/Low): 100–4000 Hz gives about 5.32 and warns, while
        // 200–4000 Hz gives 4.32 and returns empty because HighHz is not above 8000.
        var oct = Math.Log2(bounds.HighHz / bounds.LowHz);
        if (!(oct > 5d) && !(bounds.HighHz > 8000d)) return string.Empty;
        return
            "512 taps may be too short for wideband phase correction. Use a narrower region or 1024 taps.";
    }
}
