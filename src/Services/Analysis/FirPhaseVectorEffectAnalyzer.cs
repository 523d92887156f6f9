/*
 * Judges whether a built phase FIR really changes phase in a selected frequency region, turns that
 * judgement into an export report, and rebuilds the FIR from chart phase when the result looks
 * like a suspicious near-identity. FirPhaseEffectVerifier.Verify measures how far the original and
 * predicted phase sit from the plan's baseline line. It also measures the FIR's own phase shift
 * against a centered identity impulse of equal length, then classifies the effect.
 * FirPhaseEffectReportAdapter merges that verification with the plan analysis from
 * ExportedFirEffectAnalyzer, and FirPhaseEffectChartRebuildHelper re-runs the plan builder with
 * chart-phase safety options. Verify has to run first, since both of the other classes read its
 * report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

public static class FirPhaseEffectChartRebuildHelper
{
    /// <summary>
    /// True exactly when Verify flagged the plan as a suspicious identity: the before or predicted
    /// residual median is above 10° while the FIR's own correction is weak or was classed
    /// NearIdentity or LatencyOnly.
    /// </summary>
    public static bool ShouldRebuildFromChartPhase(FirPhaseEffectVerificationReport report)
        => report.IsSuspiciousIdentity;

    /// <summary>
    /// Builds a new plan from the chart's displayed phase rather than the measured phase. It
    /// returns false with a message when either chart list is empty; otherwise the builder's return
    /// value, plan and error are passed straight through.
    /// </summary>
    public static bool TryRebuildFromChartPhase(
        SweepMeasurementResult result,
        PhaseRegionBounds region,
        int taps,
        double sampleRateHz,
        double delayMs,
        bool delayTrusted,
        string delaySource,
        IReadOnlyList<double> displayFreq,
        IReadOnlyList<double> chartPhaseDegrees,
        bool chartPhaseUnwrap,
        double chartSmoothingHalfWidthOct,
        PhaseZeroFirBuildSafetyOptions? baseSafetyOptions,
        bool allow2048TapProbe,
        out PhaseZeroFirPlan? plan,
        out string error)
    {
        plan = null;
        error = string.Empty;
        if (chartPhaseDegrees.Count == 0 || displayFreq.Count == 0)
        {
            error = "Chart phase reference unavailable for rebuild.";
            return false;
        }

        // Region limits, safe band, limiter mode and driver range come from the caller's options
        // when given, falling back to the region bounds and OperatorSafe. The last three flags are
        // always forced on: chart phase reference, strong lab correction and no latency-only
        // fallback.
        var safety = new PhaseZeroFirBuildSafetyOptions
        {
            RequestedRegionLowHz = baseSafetyOptions?.RequestedRegionLowHz ?? region.LowHz,
            RequestedRegionHighHz = baseSafetyOptions?.RequestedRegionHighHz ?? region.HighHz,
            SafeBand = baseSafetyOptions?.SafeBand,
            LimiterMode = baseSafetyOptions?.LimiterMode ?? SafeFirCorrectionLimiter.Mode.OperatorSafe,
            DriverRangeSource = baseSafetyOptions?.DriverRangeSource ?? string.Empty,
            UseChartPhaseReferenceForLabBuild = true,
            StrongLabPhaseCorrection = true,
            DisallowLatencyOnlyFallback = true,
        };

        return PhaseZeroFirPlanBuilder.TryBuildWithTapPreference(
            result,
            region.LowHz,
            region.HighHz,
            taps,
            sampleRateHz,
            delayMs,
            delayTrusted,
            delaySource,
            0.0,
            displayFreq,
            chartPhaseDegrees,
            chartPhaseUnwrap,
            chartSmoothingHalfWidthOct,
            out plan,
            out error,
            allow2048TapProbe,
            safetyOptions: safety);
    }
}

public static class FirPhaseEffectReportAdapter
{
    /// <summary>
    /// Verification decides EffectStatus and the meaningful flags, while the plan analysis supplies
    /// magnitude and group-delay figures.
    /// </summary>
    public static ExportedFirEffectReport FromVerification(
        PhaseZeroFirPlan plan,
        FirPhaseEffectVerificationReport verification,
        double? previewImprovementPercent = null)
    {
        var analyzed = ExportedFirEffectAnalyzer.AnalyzeFromPlan(plan, previewImprovementPercent);
        var effectStatus = MapEffectStatus(verification);

        // With correction strength under 0.1, a NearIdentity verdict becomes LatencyTestOnly only
        // when the plan analysis itself found latency-only; any other analysis result keeps
        // NearIdentity.
        if (effectStatus == FirEffectStatus.NearIdentity && plan.CorrectionStrengthUsed < 0.1)
        {
            effectStatus = analyzed.EffectStatus == FirEffectStatus.LatencyTestOnly
                ? FirEffectStatus.LatencyTestOnly
                : FirEffectStatus.NearIdentity;
        }

        var meaningful = effectStatus == FirEffectStatus.Meaningful;
        // Even a Meaningful status counts as identity-like when the measured median FIR correction
        // is under 10°.
        var identityLike = !meaningful || verification.ActualFirCorrectionMedianDeg < 10.0;

        var warnings = analyzed.Warnings.ToList();
        // The already-flat and small-correction warnings exclude each other, but the
        // suspicious-identity warning can be added on top of the small-correction one.
        if (verification.IsAlreadyFlat)
        {
            warnings.Add("Phase already near target. No FIR correction needed.");
        }
        else if (effectStatus == FirEffectStatus.NearIdentity || effectStatus == FirEffectStatus.LatencyTestOnly)
        {
            warnings.Add("FIR is magnitude-safe but correction is too small. It may only add latency and will not noticeably change phase.");
        }

        if (verification.IsSuspiciousIdentity)
        {
            warnings.Add("Chart phase still needs correction but FIR is near identity — rebuilding from chart phase reference.");
        }

        // Each phase metric takes the larger of the analyzer's value and the verifier's; e.g. an
        // analyzer RMS of 4° with a verifier median of 18° reports 18°.
        return new ExportedFirEffectReport
        {
            MagnitudeFlatnessDb = analyzed.MagnitudeFlatnessDb,
            MagnitudeMaxBoostDb = analyzed.MagnitudeMaxBoostDb,
            MagnitudeMaxCutDb = analyzed.MagnitudeMaxCutDb,
            PhaseCorrectionRmsDegInRegion = System.Math.Max(analyzed.PhaseCorrectionRmsDegInRegion, verification.ActualFirCorrectionMedianDeg),
            PhaseCorrectionMaxAbsDegInRegion = System.Math.Max(analyzed.PhaseCorrectionMaxAbsDegInRegion, verification.MaxAbsFirCorrectionDeg),
            PhaseDiffVsIdentityRmsDegInRegion = System.Math.Max(analyzed.PhaseDiffVsIdentityRmsDegInRegion, verification.ActualFirCorrectionMedianDeg),
            GroupDelayMedianMs = analyzed.GroupDelayMedianMs,
            GroupDelayStdMs = analyzed.GroupDelayStdMs,
            IsIdentityLike = identityLike || verification.IsAlreadyFlat,
            IsPureDelayLike = analyzed.IsPureDelayLike && !meaningful,
            HasMeaningfulPhaseCorrection = meaningful,
            DalvevoPhaseCorrectionExpected = meaningful && !analyzed.IsPureDelayLike,
            EffectStatus = effectStatus,
            CorrectionStrengthUsed = plan.CorrectionStrengthUsed,
            PreviewImprovementPercent = previewImprovementPercent ?? analyzed.PreviewImprovementPercent,
            UsefulForPhaseCorrection = meaningful,
            IsAlreadyFlat = verification.IsAlreadyFlat,
            IsSuspiciousIdentity = verification.IsSuspiciousIdentity,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Already flat always maps to NearIdentity. A MeaningfulPhaseCorrection verdict becomes
    /// Meaningful only when the verification also allows default lab export, and every other case
    /// falls back to NearIdentity.
    /// </summary>
    public static FirEffectStatus MapEffectStatus(FirPhaseEffectVerificationReport verification)
    {
        if (verification.IsAlreadyFlat)
        {
            return FirEffectStatus.NearIdentity;
        }

        return verification.EffectType switch
        {
            FirPhaseEffectType.LatencyOnly => FirEffectStatus.LatencyTestOnly,
            FirPhaseEffectType.NearIdentity => FirEffectStatus.NearIdentity,
            FirPhaseEffectType.MeaningfulPhaseCorrection when verification.AllowsDefaultLabExport => FirEffectStatus.Meaningful,
            _ => FirEffectStatus.NearIdentity,
        };
    }
}

/// <summary>
/// Verifies whether a built FIR actually changes <b>vector phase</b> in the selected region.
/// </summary>
public static class FirPhaseEffectVerifier
{
    /// <summary>
    /// Degree thresholds on median absolute values; Classify and IsSuspiciousIdentityCase apply the
    /// same 5°, 10°, 15° and 10° figures.
    /// </summary>
    public const double LatencyOnlyMedianCorrectionDeg = 5.0;
    public const double NearIdentityMedianCorrectionDeg = 10.0;
    public const double NearIdentityImprovementDeg = 5.0;
    public const double MeaningfulMedianCorrectionDeg = 15.0;
    public const double MeaningfulImprovementDeg = 10.0;

    /// <summary>
    /// Used as BlockReason and summary text; the already-flat and suspicious-identity strings match
    /// the warnings FirPhaseEffectReportAdapter adds.
    /// </summary>
    public const string LatencyOnlyBlockMessage = "FIR phase correction not generated — would export latency-only FIR.";
    public const string AlreadyFlatMessage = "Phase already near target. No FIR correction needed.";
    public const string SuspiciousIdentityMessage =
        "Chart phase still needs correction but FIR is near identity — rebuilding from chart phase reference.";

    /// <summary>
    /// "Before" is the original phase's deviation from its baseline line, "after" the predicted
    /// phase's deviation from the same line. The FIR's own correction is measured from the
    /// coefficients.
    /// </summary>
    public static FirPhaseEffectVerificationReport Verify(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        double targetPhaseDeg = 0.0)
    {
        // An empty coefficient array or an invalid region short-circuits to a LatencyOnly report
        // with both export flags false and all measurements left at zero.
        if (plan.FirCoefficients.Length == 0 || !region.IsValid)
        {
            return Blocked(FirPhaseEffectType.LatencyOnly, targetPhaseDeg, "Empty FIR plan or invalid region.");
        }

        // Residuals are absolute distances from the line intercept + slope × freq. They use only
        // plan frequencies inside the region with finite phase, and they are not wrapped, so a
        // 200° offset counts as 200°.
        var beforeSamples = CollectRegionSamples(
            plan.FrequenciesHz,
            plan.OriginalPhaseDegrees,
            region,
            useAbsResidualFromBaseline: true,
            interceptDeg: plan.BaselineInterceptDeg,
            slopeDegPerHz: plan.BaselineSlopeDegPerHz);
        // The predicted phase is the baseline plus the residual the FIR leaves, so it is measured
        // against the same baseline line.
        var afterSamples = CollectRegionSamples(
            plan.FrequenciesHz,
            plan.PredictedPhaseDegrees,
            region,
            useAbsResidualFromBaseline: true,
            interceptDeg: plan.BaselineInterceptDeg,
            slopeDegPerHz: plan.BaselineSlopeDegPerHz);

        var beforeMedian = MedianAbs(beforeSamples);
        var afterMedian = MedianAbs(afterSamples);
        // The required correction is taken to be the whole before residual, so the already-flat
        // test in effect checks only the before median.
        var requiredMedian = beforeMedian;
        // Positive when the predicted phase sits closer to the baseline; e.g. before 40° and after
        // 22° gives 18°.
        var improvement = beforeMedian - afterMedian;

        // Actual FIR correction: FIR phase vs a centered identity impulse.
        var actualFir = FirDalvevoTapLayout.ForDalvevoExport(plan.FirCoefficients);
        // The coefficients are first rearranged into the DALVEVO tap layout. The reference is a
        // centered identity impulse of that same length, so the pure delay of a centered tap
        // cancels and only the FIR's own phase shaping remains.
        var firResponse = FirFrequencyResponse.Compute(actualFir, plan.SampleRateHz, 256);
        var identityCenter = FirFrequencyResponse.Compute(
            FirDalvevoTapLayout.BuildCenteredIdentityImpulse(actualFir.Length),
            plan.SampleRateHz,
            256);

        var firCorrectionSamples = new List<double>();
        // Largest wrapped delta seen; the adapter reports it as PhaseCorrectionMaxAbsDegInRegion.
        var maxAbsFir = 0.0;
        // The FIR is probed at up to 25 log-spaced region frequencies. Points where either
        // interpolated phase is non-finite are skipped, and each difference is wrapped to ±180°
        // before its magnitude is kept.
        foreach (var freq in SampleRegionFrequencies(region, plan.SampleRateHz))
        {
            var firPhase = InterpolatePhaseAt(firResponse.FrequenciesHz, firResponse.PhaseDegrees, freq);
            var identityPhase = InterpolatePhaseAt(identityCenter.FrequenciesHz, identityCenter.PhaseDegrees, freq);
            if (!double.IsFinite(firPhase) || !double.IsFinite(identityPhase))
            {
                continue;
            }

            var delta = NormalizePhaseDeltaDeg(firPhase - identityPhase);
            firCorrectionSamples.Add(Math.Abs(delta));
            maxAbsFir = Math.Max(maxAbsFir, Math.Abs(delta));
        }

        var actualFirCorrection = Median(firCorrectionSamples);
        // With no usable probe points the median is 0, so the FIR counts as making no correction
        // and classifies LatencyOnly unless the phase is already flat.
        if (!double.IsFinite(actualFirCorrection))
        {
            actualFirCorrection = 0;
        }

        var predictedResidual = afterMedian;
        // A blank source on the plan is reported as ChartDisplayPhase.
        var phaseReferenceUsed = string.IsNullOrWhiteSpace(plan.PhaseReferenceSource)
            ? "ChartDisplayPhase"
            : plan.PhaseReferenceSource;

        // Already-flat wins over classification: with a before median of at most 12°, the effect
        // is NearIdentity whatever the FIR does, and suspicious identity and both export flags
        // come out false.
        var isAlreadyFlat = IsAlreadyFlatPhase(beforeMedian, requiredMedian);
        var effectType = isAlreadyFlat
            ? FirPhaseEffectType.NearIdentity
            : Classify(actualFirCorrection, improvement, beforeMedian);
        // Example: before 40°, after 20° and FIR correction 12° give an improvement of 20°. That
        // passes the near-identity tests but misses the 15° meaningful bar, so Classify returns
        // NearIdentity, and the case is flagged suspicious because 40° > 10°.
        var isSuspiciousIdentity = !isAlreadyFlat && IsSuspiciousIdentityCase(
            beforeMedian,
            predictedResidual,
            actualFirCorrection,
            effectType);

        // Lab export needs a Meaningful verdict, while latency-test export is offered for
        // LatencyOnly or NearIdentity. Classify returns only these three types, so exactly one
        // flag is true whenever the phase is not already flat.
        var allowsLabExport = !isAlreadyFlat
                              && effectType == FirPhaseEffectType.MeaningfulPhaseCorrection;
        var allowsLatencyExport = !isAlreadyFlat
                                  && effectType is FirPhaseEffectType.LatencyOnly or FirPhaseEffectType.NearIdentity;

        var firEffectClass = ResolveFirEffectClass(isAlreadyFlat, isSuspiciousIdentity, effectType);
        LogPhaseEffectDiagnostic(
            phaseReferenceUsed,
            beforeMedian,
            requiredMedian,
            actualFirCorrection,
            predictedResidual,
            firEffectClass,
            isAlreadyFlat,
            isSuspiciousIdentity,
            effectType);

        // The 5.5° cutoff here sits above Classify's 5° latency cutoff, so this line also logs for
        // NearIdentity results between 5° and 5.5°.
        if (effectType != FirPhaseEffectType.MeaningfulPhaseCorrection && actualFirCorrection < 5.5)
        {
            ZenveTecDiag.Log("[FirPhaseEffect] BLOCKED latency-only taps");
        }

        var summary = BuildSummaryLine(effectType, actualFirCorrection, predictedResidual, isAlreadyFlat);
        var detail = BuildDetailLine(
            beforeMedian,
            targetPhaseDeg,
            requiredMedian,
            actualFirCorrection,
            predictedResidual,
            effectType,
            firEffectClass);

        // BlockReason is empty only when lab export is allowed; otherwise it carries the
        // already-flat or latency-only message.
        return new FirPhaseEffectVerificationReport
        {
            EffectType = effectType,
            TargetPhaseDeg = targetPhaseDeg,
            BeforeMedianAbsPhaseDeg = beforeMedian,
            RequiredCorrectionMedianDeg = requiredMedian,
            ActualFirCorrectionMedianDeg = actualFirCorrection,
            MaxAbsFirCorrectionDeg = maxAbsFir,
            PredictedAfterFirResidualDeg = predictedResidual,
            AfterMedianAbsPhaseDeg = afterMedian,
            ImprovementDeg = improvement,
            AllowsDefaultLabExport = allowsLabExport,
            AllowsLatencyTestExport = allowsLatencyExport,
            SummaryLine = summary,
            DetailLine = detail,
            BlockReason = allowsLabExport ? string.Empty : (isAlreadyFlat ? AlreadyFlatMessage : LatencyOnlyBlockMessage),
            PhaseReferenceUsed = phaseReferenceUsed,
            FirEffectClass = firEffectClass,
            IsAlreadyFlat = isAlreadyFlat,
            IsSuspiciousIdentity = isSuspiciousIdentity,
        };
    }

    /// <summary>When measured phase is already flat, FIR is near-identity by design.</summary>
    public static bool IsAlreadyFlatPhase(
        double beforeMedianAbsPhaseDeg,
        double requiredCorrectionMedianDeg)
        => beforeMedianAbsPhaseDeg <= 12.0 && requiredCorrectionMedianDeg <= 12.0;

    /// <summary>
    /// Chart still needs correction but FIR phase delta is below identity threshold — suspicious rebuild.
    /// </summary>
    public static bool IsSuspiciousIdentityCase(
        double beforeMedianAbsPhaseDeg,
        double predictedResidualMedianDeg,
        double actualFirCorrectionMedianDeg,
        FirPhaseEffectType effectType)
    {
        // Either median above 10° is enough; e.g. before 8° with predicted residual 14° still
        // counts as needing correction.
        var chartNeedsCorrection = beforeMedianAbsPhaseDeg > 10.0 || predictedResidualMedianDeg > 10.0;
        // The FIR counts as weak when its median correction is under 10° or Classify already
        // labelled it NearIdentity or LatencyOnly, so a 12° FIR classed NearIdentity for poor
        // improvement qualifies.
        var firBelowThreshold = actualFirCorrectionMedianDeg < NearIdentityMedianCorrectionDeg
                                || effectType == FirPhaseEffectType.NearIdentity
                                || effectType == FirPhaseEffectType.LatencyOnly;
        return chartNeedsCorrection && firBelowThreshold;
    }

    /// <summary>
    /// Tests run in order. Under 5° of median correction is LatencyOnly whatever the before value,
    /// and under 10° correction or under 5° improvement is NearIdentity. Meaningful needs at least
    /// 15° correction and 10° improvement, so 12° correction with 20° improvement falls through to
    /// NearIdentity.
    /// </summary>
    public static FirPhaseEffectType Classify(
        double medianAbsFirCorrectionDeg,
        double improvementDeg,
        double beforeMedianAbsPhaseDeg)
    {
        if (beforeMedianAbsPhaseDeg >= 60.0 && medianAbsFirCorrectionDeg < 5.0)
        {
            return FirPhaseEffectType.LatencyOnly;
        }

        if (medianAbsFirCorrectionDeg < 5.0)
        {
            return FirPhaseEffectType.LatencyOnly;
        }

        if (medianAbsFirCorrectionDeg < 10.0
            || improvementDeg < NearIdentityImprovementDeg)
        {
            return FirPhaseEffectType.NearIdentity;
        }

        if (medianAbsFirCorrectionDeg >= MeaningfulMedianCorrectionDeg
            && improvementDeg >= MeaningfulImprovementDeg)
        {
            return FirPhaseEffectType.MeaningfulPhaseCorrection;
        }

        return FirPhaseEffectType.NearIdentity;
    }

    /// <summary>
    /// Precedence is AlreadyFlat, then SuspiciousIdentity, then the effect type, so a suspicious
    /// NearIdentity result is labelled SuspiciousIdentity.
    /// </summary>
    private static string ResolveFirEffectClass(
        bool isAlreadyFlat,
        bool isSuspiciousIdentity,
        FirPhaseEffectType effectType)
    {
        if (isAlreadyFlat)
        {
            return "AlreadyFlat";
        }

        if (isSuspiciousIdentity)
        {
            return "SuspiciousIdentity";
        }

        return effectType switch
        {
            FirPhaseEffectType.MeaningfulPhaseCorrection => "Meaningful",
            FirPhaseEffectType.LatencyOnly => "LatencyOnly",
            _ => "NearIdentity",
        };
    }

    private static void LogPhaseEffectDiagnostic(
        string phaseReferenceUsed,
        double beforeMedianAbsPhaseDeg,
        double requiredCorrectionMedianDeg,
        double actualFirCorrectionMedianDeg,
        double predictedResidualMedianDeg,
        string firEffectClass,
        bool isAlreadyFlat,
        bool isSuspiciousIdentity,
        FirPhaseEffectType effectType)
    {
        // Values are shown to one decimal via 0.#, but this interpolation uses the current
        // culture, unlike the invariant-culture summary and detail lines.
        ZenveTecDiag.Log(
            "[FirPhaseEffect] "
            + $"phaseReferenceUsed={phaseReferenceUsed} "
            + $"beforeMedianAbsPhaseDeg={beforeMedianAbsPhaseDeg:0.#} "
            + $"requiredCorrectionMedianDeg={requiredCorrectionMedianDeg:0.#} "
            + $"actualFirCorrectionMedianDeg={actualFirCorrectionMedianDeg:0.#} "
            + $"predictedResidualMedianDeg={predictedResidualMedianDeg:0.#} "
            + $"firEffectClass={firEffectClass} "
            + $"isAlreadyFlat={isAlreadyFlat} "
            + $"isSuspiciousIdentity={isSuspiciousIdentity} "
            + $"effect={effectType}");
    }

    /// <summary>
    /// Only the type, target, messages and class are set; every median, improvement and max field
    /// keeps its default, and both export flags are false.
    /// </summary>
    private static FirPhaseEffectVerificationReport Blocked(
        FirPhaseEffectType type,
        double targetPhaseDeg,
        string reason)
        => new()
        {
            EffectType = type,
            TargetPhaseDeg = targetPhaseDeg,
            AllowsDefaultLabExport = false,
            AllowsLatencyTestExport = false,
            SummaryLine = "FIR is latency-only / near identity — DALVEVO will import but phase will not change.",
            DetailLine = reason,
            BlockReason = reason,
            FirEffectClass = "LatencyOnly",
        };

    /// <summary>
    /// Median corrections are shown negated; e.g. an 18° FIR correction reads -18° in the summary.
    /// </summary>
    private static string BuildSummaryLine(
        FirPhaseEffectType effectType,
        double actualMedian,
        double predictedResidual,
        bool isAlreadyFlat)
    {
        if (isAlreadyFlat)
        {
            return AlreadyFlatMessage;
        }

        return effectType switch
        {
            FirPhaseEffectType.MeaningfulPhaseCorrection =>
                string.Create(CultureInfo.InvariantCulture, $"Selected Region FIR: phase correction active — median correction {FormatSigned(-actualMedian)}, predicted residual {predictedResidual:0.#}°."),
            FirPhaseEffectType.NearIdentity =>
                "FIR is near identity — DALVEVO will import but phase may barely change.",
            _ =>
                "FIR is latency-only / near identity — DALVEVO will import but phase will not change.",
        };
    }

    /// <summary>
    /// Required and actual corrections are negated as in the summary, while the measured and
    /// residual values appear as positive magnitudes.
    /// </summary>
    private static string BuildDetailLine(
        double beforeMedian,
        double targetPhaseDeg,
        double requiredMedian,
        double actualMedian,
        double predictedResidual,
        FirPhaseEffectType effectType,
        string firEffectClass)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"Measured median |phase| {beforeMedian:0.#}° · Target {targetPhaseDeg:0.#}° · "
           + $"Required correction {FormatSigned(-requiredMedian)} · "
           + $"Actual FIR correction {FormatSigned(-actualMedian)} · "
           + $"Predicted residual {predictedResidual:0.#}° · "
           + $"Class {firEffectClass} · "
           + $"Effect {effectType}.");

    /// <summary>
    /// Yields up to 25 points spaced geometrically from LowHz to HighHz inclusive; e.g. 100 Hz to
    /// 1600 Hz gives 400 Hz at t = 0.5. Points above 0.49 times the sample rate are dropped, so a
    /// region reaching near Nyquist yields fewer.
    /// </summary>
    private static IEnumerable<double> SampleRegionFrequencies(PhaseRegionBounds region, double sampleRateHz)
    {
        var low = region.LowHz;
        var high = region.HighHz;
        for (var i = 0; i <= 24; i++)
        {
            var t = i / 24.0;
            var freq = low * Math.Pow(high / low, t);
            if (freq <= sampleRateHz * 0.49)
            {
                yield return freq;
            }
        }
    }

    private static List<double> CollectRegionSamples(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region,
        bool useAbsResidualFromBaseline,
        double interceptDeg,
        double slopeDegPerHz,
        double targetPhaseDeg = 0.0)
    {
        var samples = new List<double>();
        // Walks only as far as the shorter list; region bounds are inclusive at both ends and
        // non-finite phases are skipped.
        for (var i = 0; i < frequenciesHz.Count && i < phaseDegrees.Count; i++)
        {
            var freq = frequenciesHz[i];
            if (freq < region.LowHz || freq > region.HighHz)
            {
                continue;
            }

            var phase = phaseDegrees[i];
            if (!double.IsFinite(phase))
            {
                continue;
            }

            // The baseline branch keeps the raw difference unwrapped, while the target branch
            // wraps it to ±180° first.
            if (useAbsResidualFromBaseline)
            {
                var expected = interceptDeg + slopeDegPerHz * freq;
                var residual = phase - expected;
                samples.Add(Math.Abs(residual));
            }
            else
            {
                var residualVsTarget = NormalizePhaseDeltaDeg(phase - targetPhaseDeg);
                samples.Add(Math.Abs(residualVsTarget));
            }
        }

        return samples;
    }

    private static double MedianAbs(IReadOnlyList<double> values)
        => Median(values);

    /// <summary>
    /// Non-finite values are dropped before sorting, and an empty input or one with nothing finite
    /// gives 0. An even count averages the middle pair; e.g. 1, 3, 5, 7 gives 4.
    /// </summary>
    private static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        var sorted = values.Where(double.IsFinite).OrderBy(v => v).ToList();
        if (sorted.Count == 0)
        {
            return 0;
        }

        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1
            ? sorted[mid]
            : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so the remainder lies in (-360, 360) and one shift lands it
    /// in [-180, 180]. For example 370 gives 10 and -190 gives 170, while exactly 180 and -180 stay
    /// as they are.
    /// </summary>
    private static double NormalizePhaseDeltaDeg(double deg)
    {
        var wrapped = deg % 360.0;
        if (wrapped > 180.0)
        {
            wrapped -= 360.0;
        }

        if (wrapped < -180.0)
        {
            wrapped += 360.0;
        }

        return wrapped;
    }

    private static double InterpolatePhaseAt(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        double frequencyHz)
        => PhaseDisplayHelper.InterpolatePhaseAtFrequency(frequenciesHz, phaseDegrees, frequencyHz);

    /// <summary>
    /// Formats with at most one decimal and a degree sign; no plus sign is added, so only negative
    /// values carry a sign.
    /// </summary>
    private static string FormatSigned(double value)
        => string.Create(CultureInfo.InvariantCulture, $"{value:0.#}°");
}
