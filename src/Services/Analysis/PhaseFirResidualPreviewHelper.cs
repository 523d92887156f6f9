/*
 * Checks whether a phase-correcting FIR plan's predicted phase improves on the measured phase
 * inside a frequency region, and picks the strongest acceptable correction strength. Both curves
 * are turned into signed residuals about a straight-line baseline, which is either the plan's
 * stored fit or a fresh fit over the region, and then summarised as RMS and max-abs figures in
 * ResidualBandMetrics. Those metrics feed a fixed-order classifier that yields a preview status
 * with user-facing reason and suggestion text, and also a separate eligibility filter used by
 * SelectBestStrength. The class holds no state; its thresholds are public constants in degrees or
 * percent.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class PhaseFirResidualPreviewHelper
{
    /// <summary>
    /// Residual statistics for one region, in degrees except ImprovementPercent. ImprovementDeg is
    /// measured RMS minus predicted RMS, so a positive value means the correction helped. When a
    /// curve has no usable in-region samples, its RMS is NaN and its max is positive infinity.
    /// </summary>
    public sealed record ResidualBandMetrics(
        double MeasuredResidualRmsDeg,
        double MeasuredResidualMaxAbsDeg,
        double PredictedResidualRmsDeg,
        double PredictedResidualMaxAbsDeg,
        double ImprovementDeg,
        double ImprovementPercent);

    /// <summary>
    /// PreviewPass is true for the AlreadyFlat, Ok and Weak statuses. FailureReason and Suggestion
    /// are empty strings unless the status is Failed.
    /// </summary>
    public sealed record PhasePreviewResult(
        AutoFirPhasePreviewStatus Status,
        bool IsAlreadyFlat,
        bool PreviewPass,
        bool MeetsOkThresholds,
        AutoFirPreviewFailureCategory FailureCategory,
        string FailureReason,
        string Suggestion);

    /// <summary>
    /// AlreadyFlat requires all three of these limits to hold at the same time.
    /// </summary>
    public const double AlreadyFlatMeasuredRmsDeg = 12.0;
    public const double AlreadyFlatMeasuredMaxAbsDeg = 30.0;
    public const double AlreadyFlatPredictedMaxAbsDeg = 35.0;
    /// <summary>
    /// The Ok limits only apply after the Failed gate has been passed.
    /// </summary>
    public const double OkPredictedRmsRatio = 0.75;
    public const double OkImprovementPercent = 25.0;
    public const double OkPredictedMaxAbsDeg = 45.0;
    /// <summary>
    /// The Weak limits are looser than Ok, but they apply only when the magnitude status is Safe.
    /// </summary>
    public const double WeakPredictedMaxAbsDeg = 75.0;
    public const double WeakMaxPredictedWorseRatio = 1.15;
    public const double StrengthTooLowThreshold = 0.1;
    public const double MeaningfulImprovementPercent = 15.0;
    public const double NearIdentityImprovementPercent = 10.0;
    public const double UntrustedDelayMaxStrength = 0.15;
    /// <summary>
    /// Each Failed limit is a strict "greater than" test, so a value exactly equal to a limit does
    /// not fail.
    /// </summary>
    public const double FailedPredictedMaxAbsDeg = 90.0;
    public const double FailedPredictedWorseRatio = 1.15;
    public const double FailedMeasuredMaxAbsDeg = 120.0;
    public const double LabPreviewMaxPredictedPhaseSpikeDeg = 180.0;

    public static PhaseZeroFirPhaseReference.BaselineFit ResolveBaseline(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region)
    {
        // The plan's stored baseline is reused only when it was fitted from at least two points
        // and both of its coefficients are finite; otherwise a new fit is made over the region
        // from the original phase.
        if (plan.BaselinePointCount >= 2
            && double.IsFinite(plan.BaselineInterceptDeg)
            && double.IsFinite(plan.BaselineSlopeDegPerHz))
        {
            return new PhaseZeroFirPhaseReference.BaselineFit(
                plan.BaselineInterceptDeg,
                plan.BaselineSlopeDegPerHz,
                plan.MeasuredResidualMaxAbsDeg,
                plan.BaselinePointCount);
        }

        return PhaseZeroFirPhaseReference.FitRegionBaseline(
            plan.FrequenciesHz,
            plan.OriginalPhaseDegrees,
            region);
    }

    public static ResidualBandMetrics ComputeBandMetrics(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> measuredPhaseDeg,
        IReadOnlyList<double> predictedPhaseDeg,
        PhaseZeroFirPhaseReference.BaselineFit baseline,
        PhaseRegionBounds region)
    {
        // Both curves are measured against the same baseline, so their residuals can be compared
        // directly.
        List<double> measuredResiduals = CollectSignedResiduals(
            frequenciesHz,
            measuredPhaseDeg,
            baseline,
            region);
        List<double> predictedResiduals = CollectSignedResiduals(
            frequenciesHz,
            predictedPhaseDeg,
            baseline,
            region);

        double measuredRms = Rms(measuredResiduals);
        double predictedRms = Rms(predictedResiduals);
        // An empty residual list gives positive infinity here. That later trips the predicted-max
        // > 90° test, so a region with no usable samples always ends up Failed with
        // ResidualTooLarge.
        double measuredMax = measuredResiduals.Count > 0 ? measuredResiduals.Max(v => Math.Abs(v)) : double.PositiveInfinity;
        double predictedMax = predictedResiduals.Count > 0 ? predictedResiduals.Max(v => Math.Abs(v)) : double.PositiveInfinity;
        double improvementDeg = measuredRms - predictedRms;
        // Example: a measured RMS of 20° and a predicted RMS of 12° give 8° and 40%. If the
        // measured RMS is at or below 1e-6, or is NaN, the percent falls back to 100 or 0. With
        // NaN every comparison is false, so the result is 0.
        double improvementPercent = measuredRms > 1e-6
            ? improvementDeg / measuredRms * 100.0
            : (predictedRms < measuredRms ? 100.0 : 0.0);

        return new ResidualBandMetrics(
            measuredRms,
            measuredMax,
            predictedRms,
            predictedMax,
            improvementDeg,
            improvementPercent);
    }

    public static ResidualBandMetrics ComputeBandMetrics(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region)
    {
        // Uses the same baseline choice as ResolveBaseline, then compares the plan's original
        // phase with its predicted phase.
        PhaseZeroFirPhaseReference.BaselineFit baseline = ResolveBaseline(plan, region);
        return ComputeBandMetrics(
            plan.FrequenciesHz,
            plan.OriginalPhaseDegrees,
            plan.PredictedPhaseDegrees,
            baseline,
            region);
    }

    /// <summary>
    /// Phase preview eligibility. Order: Failed (export gate), AlreadyFlat, Ok, Weak
    /// (max-cap headroom with trustworthy magnitude), otherwise Failed.
    /// </summary>
    public static PhasePreviewResult ResolvePhasePreview(
        ResidualBandMetrics metrics,
        AutoFirMagnitudeSafetyStatus magnitudeStatus,
        bool strengthTooLowForPhase)
    {
        // This gate runs first, so every later branch can assume: predicted RMS at most 1.15 times
        // measured RMS, predicted max at most 90°, and measured max at most 120°.
        if (IsExportFailed(metrics, strengthTooLowForPhase))
        {
            // Without the strength flag, this gate can only yield NoImprovement (predicted RMS too
            // high) or ResidualTooLarge (a max over its cap).
            AutoFirPreviewFailureCategory failure = strengthTooLowForPhase
                ? AutoFirPreviewFailureCategory.StrengthTooLow
                : ResolveFailureCategory(metrics, strengthTooLowForPhase: false);

            return new PhasePreviewResult(
                AutoFirPhasePreviewStatus.Failed,
                IsAlreadyFlat: false,
                PreviewPass: false,
                MeetsOkThresholds: false,
                FailureCategory: failure,
                FailureReason: FormatFailureReason(failure),
                Suggestion: FormatFailureSuggestion(failure));
        }

        // Checked before Ok, so a region that is already flat reports AlreadyFlat even when the
        // predicted RMS did not drop.
        if (IsAlreadyFlat(metrics))
        {
            return new PhasePreviewResult(
                AutoFirPhasePreviewStatus.AlreadyFlat,
                IsAlreadyFlat: true,
                PreviewPass: true,
                MeetsOkThresholds: true,
                FailureCategory: AutoFirPreviewFailureCategory.None,
                FailureReason: string.Empty,
                Suggestion: string.Empty);
        }

        if (MeetsOkThresholds(metrics))
        {
            return new PhasePreviewResult(
                AutoFirPhasePreviewStatus.Ok,
                IsAlreadyFlat: false,
                PreviewPass: true,
                MeetsOkThresholds: true,
                FailureCategory: AutoFirPreviewFailureCategory.None,
                FailureReason: string.Empty,
                Suggestion: string.Empty);
        }

        // Weak needs no RMS improvement. It accepts a predicted max up to 75° only when magnitude
        // status is Safe.
        if (MeetsWeakThresholds(metrics, magnitudeStatus))
        {
            return new PhasePreviewResult(
                AutoFirPhasePreviewStatus.Weak,
                IsAlreadyFlat: false,
                PreviewPass: true,
                MeetsOkThresholds: false,
                FailureCategory: AutoFirPreviewFailureCategory.None,
                FailureReason: string.Empty,
                Suggestion: string.Empty);
        }

        // Reaching this line means the export gate passed, so ResolveFailureCategory skips its
        // first two tests here and returns NoImprovement.
        AutoFirPreviewFailureCategory category = ResolveFailureCategory(metrics, strengthTooLowForPhase: false);
        return new PhasePreviewResult(
            AutoFirPhasePreviewStatus.Failed,
            IsAlreadyFlat: false,
            PreviewPass: false,
            MeetsOkThresholds: false,
            FailureCategory: category,
            FailureReason: FormatFailureReason(category),
            Suggestion: FormatFailureSuggestion(category));
    }

    public static bool IsAlreadyFlat(ResidualBandMetrics metrics)
    {
        // Each test uses <=, so a NaN RMS from an empty region makes this false.
        return metrics.MeasuredResidualRmsDeg <= AlreadyFlatMeasuredRmsDeg
               && metrics.MeasuredResidualMaxAbsDeg <= AlreadyFlatMeasuredMaxAbsDeg
               && metrics.PredictedResidualMaxAbsDeg <= AlreadyFlatPredictedMaxAbsDeg;
    }

    public static bool MeetsOkThresholds(ResidualBandMetrics metrics)
    {
        // Example: with a measured RMS of 20°, a predicted RMS of 14° passes the 0.75 ratio test
        // because the limit is 15°, provided the predicted max is at or below 45°.
        return !PredictedWorseThanMeasured(metrics, FailedPredictedWorseRatio)
               && metrics.PredictedResidualMaxAbsDeg <= OkPredictedMaxAbsDeg
               && (metrics.PredictedResidualRmsDeg <= metrics.MeasuredResidualRmsDeg * OkPredictedRmsRatio
                   || metrics.ImprovementPercent >= OkImprovementPercent);
    }

    public static bool MeetsWeakThresholds(
        ResidualBandMetrics metrics,
        AutoFirMagnitudeSafetyStatus magnitudeStatus)
    {
        // Weak = capped headroom only; magnitude must remain trustworthy.
        bool magnitudeSafe = magnitudeStatus is AutoFirMagnitudeSafetyStatus.Safe;

        // Inside ResolvePhasePreview the worse-ratio test has already been passed at the same 1.15
        // ratio. The deciding conditions there are therefore magnitude safety and a predicted max
        // of at most 75°.
        return magnitudeSafe
               && !PredictedWorseThanMeasured(metrics, WeakMaxPredictedWorseRatio)
               && metrics.PredictedResidualMaxAbsDeg <= WeakPredictedMaxAbsDeg;
    }

    public static bool IsExportFailed(ResidualBandMetrics metrics, bool strengthTooLowForPhase)
    {
        // Any one condition is enough. The measured-max test fails the region even when the
        // prediction itself looks fine.
        return strengthTooLowForPhase
               || PredictedWorseThanMeasured(metrics, FailedPredictedWorseRatio)
               || metrics.PredictedResidualMaxAbsDeg > FailedPredictedMaxAbsDeg
               || metrics.MeasuredResidualMaxAbsDeg > FailedMeasuredMaxAbsDeg;
    }

    /// <summary>
    /// Hard internal safety for ranking (predicted worse or catastrophic residual).
    /// Does not require measured &gt; 120°.
    /// </summary>
    public static bool IsFailedForStrengthSelection(ResidualBandMetrics metrics)
    {
        // Unlike IsExportFailed, this ignores the strength flag as well as the measured max.
        return PredictedWorseThanMeasured(metrics, FailedPredictedWorseRatio)
               || metrics.PredictedResidualMaxAbsDeg > FailedPredictedMaxAbsDeg;
    }

    public static AutoFirPreviewFailureCategory ResolveFailureCategory(
        ResidualBandMetrics metrics,
        bool strengthTooLowForPhase)
    {
        // The tests run in priority order: the strength flag first, then a worse RMS, then an
        // oversized maximum.
        if (strengthTooLowForPhase)
        {
            return AutoFirPreviewFailureCategory.StrengthTooLow;
        }

        if (PredictedWorseThanMeasured(metrics, FailedPredictedWorseRatio))
        {
            return AutoFirPreviewFailureCategory.NoImprovement;
        }

        if (metrics.PredictedResidualMaxAbsDeg > FailedPredictedMaxAbsDeg
            || metrics.MeasuredResidualMaxAbsDeg > FailedMeasuredMaxAbsDeg)
        {
            return AutoFirPreviewFailureCategory.ResidualTooLarge;
        }

        // Reached only when no failure condition holds, as happens when ResolvePhasePreview falls
        // through every passing status.
        return AutoFirPreviewFailureCategory.NoImprovement;
    }

    public static string FormatFailureReason(AutoFirPreviewFailureCategory category)
    {
        // Any category not listed, including None, gets the generic "did not improve enough" text.
        return category switch
        {
            AutoFirPreviewFailureCategory.StrengthTooLow =>
                "Correction strength too low to improve phase safely",
            AutoFirPreviewFailureCategory.ResidualTooLarge =>
                "Residual phase is too large in selected region",
            AutoFirPreviewFailureCategory.NoImprovement =>
                "Predicted phase is worse than measured in selected region",
            _ =>
                "Predicted residual phase did not improve enough in selected region",
        };
    }

    public static string FormatFailureSuggestion(AutoFirPreviewFailureCategory category)
    {
        return category switch
        {
            AutoFirPreviewFailureCategory.StrengthTooLow =>
                "Increase taps or narrow region",
            AutoFirPreviewFailureCategory.ResidualTooLarge =>
                "Narrow the region or verify delay lock before Auto FIR",
            AutoFirPreviewFailureCategory.NoImprovement =>
                "Re-run Auto FIR or narrow the region",
            _ =>
                "Increase taps or narrow the region",
        };
    }

    public static double MaxPredictedPhaseAbsDegInRegion(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region)
    {
        // The result starts at 0, so a region with no finite predicted samples reports 0 and never
        // counts as a spike.
        double max = 0.0;
        // Stops at the shorter of the two arrays, so extra entries in either array are ignored.
        for (int i = 0; i < plan.FrequenciesHz.Length && i < plan.PredictedPhaseDegrees.Length; i++)
        {
            double f = plan.FrequenciesHz[i];
            if (f < region.LowHz || f > region.HighHz)
            {
                continue;
            }

            // This looks at the raw predicted phase, not its residual about a baseline.
            double value = plan.PredictedPhaseDegrees[i];
            if (double.IsFinite(value))
            {
                max = Math.Max(max, Math.Abs(value));
            }
        }

        return max;
    }

    /// <summary>
    /// Phase sanity check, looser than OK: true when the predicted phase in the region
    /// exceeds the given absolute limit.
    /// </summary>
    public static bool HasDangerousPredictedPhaseSpike(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        double maxAbsDeg = LabPreviewMaxPredictedPhaseSpikeDeg)
    {
        // The test is strict, so a maximum of exactly 180° does not count as a spike at the
        // default limit.
        return MaxPredictedPhaseAbsDegInRegion(plan, region) > maxAbsDeg;
    }

    /// <summary>
    /// Phase improvement gate for Auto FIR selection (independent of magnitude safety).
    /// </summary>
    public static bool MeetsPhaseImprovementForAutoFir(ResidualBandMetrics metrics)
    {
        // The 15% limit is lower than Ok's 25%, so a candidate can be eligible here without
        // meeting Ok.
        return IsAlreadyFlat(metrics)
               || metrics.ImprovementPercent >= MeaningfulImprovementPercent;
    }

    public static double? SelectBestStrength(IReadOnlyList<StrengthCandidateScore> candidates)
    {
        // A candidate must pass every check: magnitude not dangerous, safe coefficients, treble
        // bypass, no hard phase failure, and enough phase improvement.
        bool IsEligible(StrengthCandidateScore c)
            => !c.MagnitudeDangerous
               && c.CoefficientsSafe
               && c.TrebleBypassPass
               && !IsFailedForStrengthSelection(c.Metrics)
               && MeetsPhaseImprovementForAutoFir(c.Metrics);

        if (candidates.Count == 0)
            return null;

        // Eligible candidates are sorted by strength from highest to lowest, so the strongest one
        // that passes wins. Ties do not matter because only the strength value is returned.
        var eligible = candidates
            .Where(IsEligible)
            .OrderByDescending(c => c.Strength)
            .ToList();

        // Returns null both for an empty list and when no candidate is eligible.
        return eligible.Count > 0 ? eligible[0].Strength : null;
    }

    public static double[] ToBaselineResidualDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseZeroFirPhaseReference.BaselineFit baseline,
        PhaseRegionBounds region)
    {
        // Mismatched or empty inputs give an empty array, not a partial result.
        if (phaseDegrees.Count == 0 || frequenciesHz.Count != phaseDegrees.Count)
        {
            return Array.Empty<double>();
        }

        // The output keeps the input's indexing, unlike CollectSignedResiduals, which drops
        // samples.
        var residual = new double[phaseDegrees.Count];
        for (int i = 0; i < phaseDegrees.Count; i++)
        {
            double f = frequenciesHz[i];
            double y = phaseDegrees[i];
            if (!double.IsFinite(y) || !double.IsFinite(f))
            {
                // NaN marks a bad sample while keeping the result aligned with the input
                // frequencies.
                residual[i] = double.NaN;
                continue;
            }

            // Samples outside the region pass through as raw phase, and only in-region samples are
            // flattened against the baseline.
            residual[i] = (f >= region.LowHz && f <= region.HighHz)
                ? PhaseZeroFirPhaseReference.ResidualDegAt(baseline, f, y)
                : y;
        }

        return residual;
    }

    public static double SlopeDegPerOctave(
        PhaseZeroFirPhaseReference.BaselineFit baseline,
        PhaseRegionBounds region)
    {
        // Geometric centre of the region. Example: 100–400 Hz gives 200 Hz.
        double logCenter = Math.Sqrt(region.LowHz * region.HighHz);
        // Since dφ/dlog2(f) = dφ/df · f · ln2, a slope of 0.1°/Hz at 200 Hz gives about 13.9° per
        // octave.
        return baseline.SlopeDegPerHz * logCenter * Math.Log(2.0);
    }

    private static bool PredictedWorseThanMeasured(ResidualBandMetrics metrics, double ratio)
    {
        // Returns false when the measured RMS is at or below 1e-6, or NaN. Example: with a
        // measured RMS of 10° and a ratio of 1.15, the result is worse only above 11.5°.
        return metrics.MeasuredResidualRmsDeg > 1e-6
               && metrics.PredictedResidualRmsDeg > metrics.MeasuredResidualRmsDeg * ratio;
    }

    private static List<double> CollectSignedResiduals(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseZeroFirPhaseReference.BaselineFit baseline,
        PhaseRegionBounds region)
    {
        var residuals = new List<double>();
        // Region bounds are inclusive at both ends. Samples outside the region, or with non-finite
        // phase, are skipped rather than recorded.
        for (int i = 0; i < frequenciesHz.Count && i < phaseDegrees.Count; i++)
        {
            double f = frequenciesHz[i];
            if (f < region.LowHz || f > region.HighHz)
            {
                continue;
            }

            double y = phaseDegrees[i];
            if (!double.IsFinite(y))
            {
                continue;
            }

            // Residuals keep their sign here, and only the maximum later takes the absolute value.
            residuals.Add(PhaseZeroFirPhaseReference.ResidualDegAt(baseline, f, y));
        }

        return residuals;
    }

    private static double Rms(IReadOnlyList<double> values)
    {
        // NaN for an empty list makes every later <= and > comparison on this RMS false.
        if (values.Count == 0)
        {
            return double.NaN;
        }

        double sum = 0.0;
        foreach (double v in values)
        {
            sum += v * v;
        }

        return Math.Sqrt(sum / values.Count);
    }

    /// <summary>
    /// TrebleBypassPass defaults to true, so a caller that omits it is not excluded by that check
    /// in SelectBestStrength.
    /// </summary>
    public sealed record StrengthCandidateScore(
        double Strength,
        bool MagnitudeDangerous,
        bool CoefficientsSafe,
        ResidualBandMetrics Metrics,
        bool TrebleBypassPass = true);
}
