/*
 * Measures what an exported FIR tap set does inside a frequency region and turns the measurements
 * into a report with an effect status and warnings. Analyze computes the in-band magnitude spread,
 * the phase residual left after a linear fit, the phase difference against a centred identity
 * impulse of the same length, and the group-delay spread. From these it flags identity-like and
 * pure-delay-like behaviour, but it never sets Meaningful. ApplyPlanCorrectionPolicy then weighs
 * those numbers against the plan's correction strength and preview improvement to choose the final
 * status. ApplyPhasePreviewPolicy and AlignLabPreviewFirEffect only downgrade reports, and
 * ToMetaJsonObject flattens a report for metadata output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Caut efectul numeric real al coeficienților FIR exportați în regiunea selectată.
/// Nu generează coeficienți și nu modifică export.
/// </summary>
public static class ExportedFirEffectAnalyzer
{
    /// <summary>
    /// In degrees. Both the residual RMS and the identity-difference RMS must fall below this for
    /// Analyze to call the taps identity-like or pure-delay-like. It is also the cap put on the
    /// residual of an exact centred impulse.
    /// </summary>
    public const double IdentityLikeThresholdDeg = 3.0;
    /// <summary>
    /// In degrees. The plan policy needs at least one RMS at or above this to reach Meaningful. In
    /// Analyze, taps that are not flagged but have both RMS values below it get a below-threshold
    /// warning.
    /// </summary>
    public const double MeaningfulCorrectionThresholdDeg = 5.0;
    /// <summary>
    /// Preview improvement in percent that a plan must reach, together with the other conditions,
    /// to be Meaningful. For example, 20% qualifies and 12% does not.
    /// </summary>
    public const double MeaningfulImprovementPercent = 15.0;
    /// <summary>
    /// Percent. Used only together with low strength and a small phase difference in the
    /// near-identity test of the plan policy.
    /// </summary>
    public const double NearIdentityImprovementPercent = 10.0;
    /// <summary>
    /// Correction strength below this pushes a plan toward near identity or LatencyTestOnly, and
    /// below it Meaningful is impossible. The untrusted-delay hint uses &lt;=, so a strength of
    /// exactly 0.10 can be Meaningful and still get the hint.
    /// </summary>
    public const double MeaningfulStrengthThreshold = 0.10;
    /// <summary>
    /// In milliseconds. A group-delay standard deviation at or below this, with both phase RMS
    /// values under 3°, marks the taps as pure-delay-like.
    /// </summary>
    public const double PureDelayGroupDelayStdMs = 0.25;
    /// <summary>
    /// Despite its name, only the plan policy and ResolveEffectStatus read this. They compare it
    /// with the identity-difference RMS, not with group delay.
    /// </summary>
    public const double PureDelayPhaseDiffThresholdDeg = 3.0;
    public const string IdentityLikeExportMessage =
        "Exported FIR is magnitude-safe but phase correction is near identity. It may only add latency.";
    /// <summary>
    /// Added by the plan policy when near identity is detected without a PureDelay status, and by
    /// the lab alignment. ToMetaJsonObject also emits it for NearIdentity and LatencyTestOnly
    /// statuses.
    /// </summary>
    public const string NearIdentityExportMessage =
        "FIR is magnitude-safe but correction is too small. It may only add latency and will not noticeably change phase.";

    public const string PureDelayExportMessage =
        "Exported FIR behaves like pure delay in the selected region. Phase correction may not be present in DALVEVO.";

    /// <summary>
    /// Appended by the plan policy whenever the plan's delay is not trusted and the strength is at
    /// most 0.10, whatever status was chosen.
    /// </summary>
    public const string UntrustedDelayStrengthHint =
        "Delay/gate untrusted. Apply Manual Delay or run Smart Lock to allow stronger FIR correction.";

    /// <summary>
    /// Measures the taps as laid out for DALVEVO export, then applies the plan's strength and preview
    /// thresholds; only that second step can produce Meaningful.
    /// </summary>
    public static ExportedFirEffectReport AnalyzeFromPlan(PhaseZeroFirPlan plan, double? previewImprovementPercent = null)
    {
        // The plan's coefficients are converted to the export tap layout first, so every
        // measurement below describes the taps as laid out for export.
        var tapLayout = FirDalvevoTapLayout.ForDalvevoExport(plan.FirCoefficients);
        var measured = Analyze(
            tapLayout,
            plan.SampleRateHz,
            plan.RegionLowHz,
            plan.RegionHighHz);
        return ApplyPlanCorrectionPolicy(measured, plan, previewImprovementPercent);
    }

    /// <summary>
    /// Pure measurement. It always returns HasMeaningfulPhaseCorrection, UsefulForPhaseCorrection
    /// and DalvevoPhaseCorrectionExpected as false, and it leaves strength and preview improvement
    /// unset. ApplyPlanCorrectionPolicy is the step that fills those in.
    /// </summary>
    public static ExportedFirEffectReport Analyze(
        IReadOnlyList<double> exportedDalvevoLayoutTaps,
        double sampleRateHz,
        double regionLowHz,
        double regionHighHz,
        IReadOnlyList<double>? expectedCorrectionFrequenciesHz = null,
        IReadOnlyList<double>? expectedCorrectionPhaseDeg = null)
    {
        // If the taps are empty or the sample rate is not positive, the result is an all-NaN
        // report marked identity-like with NearIdentity status. A region that contains no bins is
        // not caught here: it yields flatness 0, NaN boost and cut, and RMS values of 0, which
        // then reads as identity-like.
        if (exportedDalvevoLayoutTaps.Count == 0 || sampleRateHz <= 0)
            return EmptyReport(new[] { "Empty FIR taps." });

        var fft = FirFrequencyResponse.Compute(exportedDalvevoLayoutTaps.ToArray(), sampleRateHz);
        // The reference is a unit impulse centred the same way as the export layout. Subtracting
        // its phase removes the latency caused by the centre position, so a FIR that is only that
        // delay differs from it by close to 0°.
        var identityFft = FirFrequencyResponse.Compute(
            FirDalvevoTapLayout.BuildCenteredIdentityImpulse(exportedDalvevoLayoutTaps.Count),
            sampleRateHz);
        // This is an exact-structure test on the raw taps, separate from the spectral thresholds.
        // Its result overrides the measured phase values below.
        var isNearIdentityImpulse = IsNearIdentityImpulse(exportedDalvevoLayoutTaps);

        var magInBand = CollectInBand(fft.FrequenciesHz, fft.MagnitudeDb, regionLowHz, regionHighHz);
        // Spread of in-band dB values. For example, bins from -1.5 dB to +2.0 dB give 3.5 dB. A
        // single bin gives 0.
        var flatness = magInBand.Count > 1 ? magInBand.Max() - magInBand.Min() : 0.0;
        var maxBoost = magInBand.Count > 0 ? magInBand.Max() : double.NaN;
        var maxCut = magInBand.Count > 0 ? magInBand.Min() : double.NaN;

        var phaseDiff = CollectPhaseDiffVsIdentity(
            fft.FrequenciesHz,
            fft.PhaseDegrees,
            identityFft.PhaseDegrees,
            regionLowHz,
            regionHighHz);
        // Raw phase with its best linear fit removed. A constant delay shows up as a linear phase
        // slope, so only the nonlinear correction remains.
        var phaseCorrectionValues = CollectNonlinearPhaseCorrection(
            fft.FrequenciesHz,
            fft.PhaseDegrees,
            regionLowHz,
            regionHighHz);

        var groupDelay = ComputeGroupDelayMs(fft.FrequenciesHz, fft.PhaseDegrees, regionLowHz, regionHighHz);
        var phaseCorrectionRms = Rms(phaseCorrectionValues);
        var phaseDiffRms = Rms(phaseDiff);
        var phaseCorrectionMax = MaxAbs(phaseCorrectionValues);
        // For an exact centred unit impulse, the identity difference is forced to 0 and the
        // residual is capped at 3°. The flags below then treat it as identity no matter what the
        // spectrum computation produced.
        if (isNearIdentityImpulse)
        {
            phaseDiffRms = 0;
            phaseCorrectionRms = Math.Min(phaseCorrectionRms, IdentityLikeThresholdDeg);
        }
        var gdMedian = groupDelay.Count > 0 ? FirVerifyMultiPassAggregator.Median(groupDelay) : double.NaN;
        // With a single delay value the spread is 0, and with none the median is NaN. Both feed
        // the pure-delay test below.
        var gdStd = groupDelay.Count > 1 ? FirVerifyMultiPassAggregator.StdDev(groupDelay) : 0.0;

        // && binds tighter than ||, so this reads: exact impulse OR (difference < 3° AND residual
        // < 3°). For example, a difference of 2.1° with a residual of 1.4° is identity-like.
        var isIdentityLike = isNearIdentityImpulse || phaseDiffRms < IdentityLikeThresholdDeg
                            && phaseCorrectionRms < IdentityLikeThresholdDeg;
        // This adds a group-delay spread limit to the identity conditions, so pure-delay-like
        // always implies identity-like. For example, delays of 4.98, 5.02 and 5.00 ms spread by a
        // few hundredths of a ms, which is well under 0.25 ms.
        var isPureDelayLike = isNearIdentityImpulse
                              || (double.IsFinite(gdStd) && gdStd <= PureDelayGroupDelayStdMs
                                                          && phaseDiffRms < IdentityLikeThresholdDeg
                                                          && phaseCorrectionRms < IdentityLikeThresholdDeg);
        var warnings = new List<string>();
        if (isIdentityLike)
            warnings.Add("FIR phase response is near DALVEVO Identity in selected region.");
        if (isPureDelayLike)
            warnings.Add("FIR phase response is linear delay only (no residual correction).");
        // This covers taps in the 3°–5° gap: not flagged, but with neither RMS reaching the
        // meaningful level.
        if (!isIdentityLike && !isPureDelayLike
            && phaseDiffRms < MeaningfulCorrectionThresholdDeg
            && phaseCorrectionRms < MeaningfulCorrectionThresholdDeg)
            warnings.Add("Phase correction energy is below meaningful threshold.");

        // At this stage anything that is not pure-delay-like gets NearIdentity. Meaningful,
        // LatencyTestOnly and the usefulness flags come only from ApplyPlanCorrectionPolicy.
        return new ExportedFirEffectReport
        {
            MagnitudeFlatnessDb = flatness,
            MagnitudeMaxBoostDb = maxBoost,
            MagnitudeMaxCutDb = maxCut,
            PhaseCorrectionRmsDegInRegion = phaseCorrectionRms,
            PhaseCorrectionMaxAbsDegInRegion = phaseCorrectionMax,
            PhaseDiffVsIdentityRmsDegInRegion = phaseDiffRms,
            GroupDelayMedianMs = gdMedian,
            GroupDelayStdMs = gdStd,
            IsIdentityLike = isIdentityLike,
            IsPureDelayLike = isPureDelayLike,
            HasMeaningfulPhaseCorrection = false,
            DalvevoPhaseCorrectionExpected = false,
            EffectStatus = isPureDelayLike ? FirEffectStatus.PureDelay
                : isIdentityLike ? FirEffectStatus.NearIdentity
                : FirEffectStatus.NearIdentity,
            UsefulForPhaseCorrection = false,
            Warnings = warnings
        };
    }

    /// <summary>Post-analyze: prag de aplicare și status pentru DALVEVO.</summary>
    public static ExportedFirEffectReport ApplyPlanCorrectionPolicy(
        ExportedFirEffectReport fft,
        PhaseZeroFirPlan plan,
        double? previewImprovementPercent = null)
    {
        // An explicit preview value wins. Otherwise improvement is derived from the plan's before
        // and after phase RMS.
        var previewImprovement = previewImprovementPercent ?? ComputePreviewImprovementPercent(plan);
        var strength = plan.CorrectionStrengthUsed;
        var phaseDiff = fft.PhaseDiffVsIdentityRmsDegInRegion;
        var phaseCorrection = fft.PhaseCorrectionRmsDegInRegion;
        // The plan counts as near identity if strength is under 0.10 with a difference under 3°,
        // or if Analyze already flagged it identity-like. For example, strength 0.05 with a 2°
        // difference is near identity whatever the preview shows.
        var isNearIdentity = (strength < MeaningfulStrengthThreshold && phaseDiff < PureDelayPhaseDiffThresholdDeg)
                             || fft.IsIdentityLike
                             || (strength < MeaningfulStrengthThreshold
                                 && previewImprovement < NearIdentityImprovementPercent
                                 && phaseDiff < PureDelayPhaseDiffThresholdDeg);
        // All conditions must hold together. For example, strength 0.3, a 7° difference and 20%
        // preview is Meaningful. The same plan with 12% preview, or with strength 0.08, is not.
        var hasMeaningful = !fft.IsPureDelayLike
                            && !isNearIdentity
                            && (phaseDiff >= MeaningfulCorrectionThresholdDeg
                                || phaseCorrection >= MeaningfulCorrectionThresholdDeg)
                            && strength >= MeaningfulStrengthThreshold
                            && previewImprovement >= MeaningfulImprovementPercent;
        var effectStatus = ResolveEffectStatus(
            fft,
            isNearIdentity,
            hasMeaningful,
            strength,
            previewImprovement,
            phaseDiff);
        // Useful mirrors Meaningful. ResolveEffectStatus returns Meaningful exactly when
        // hasMeaningful is true.
        var useful = hasMeaningful || effectStatus == FirEffectStatus.Meaningful;
        var warnings = new List<string>(fft.Warnings);
        // A pure-delay report keeps only Analyze's delay and identity warnings and does not get
        // the latency message.
        if (isNearIdentity && effectStatus != FirEffectStatus.PureDelay)
            warnings.Add(NearIdentityExportMessage);
        if (!plan.DelayTrusted && strength <= MeaningfulStrengthThreshold)
            warnings.Add(UntrustedDelayStrengthHint);

        // IsIdentityLike widens to include the policy's near-identity decision. Strength and
        // preview are recorded here for the first time, and DalvevoPhaseCorrectionExpected also
        // requires the taps not to be pure-delay-like.
        return new ExportedFirEffectReport
        {
            MagnitudeFlatnessDb = fft.MagnitudeFlatnessDb,
            MagnitudeMaxBoostDb = fft.MagnitudeMaxBoostDb,
            MagnitudeMaxCutDb = fft.MagnitudeMaxCutDb,
            PhaseCorrectionRmsDegInRegion = phaseCorrection,
            PhaseCorrectionMaxAbsDegInRegion = fft.PhaseCorrectionMaxAbsDegInRegion,
            PhaseDiffVsIdentityRmsDegInRegion = phaseDiff,
            GroupDelayMedianMs = fft.GroupDelayMedianMs,
            GroupDelayStdMs = fft.GroupDelayStdMs,
            IsIdentityLike = isNearIdentity || fft.IsIdentityLike,
            IsPureDelayLike = fft.IsPureDelayLike,
            HasMeaningfulPhaseCorrection = hasMeaningful,
            DalvevoPhaseCorrectionExpected = useful && !fft.IsPureDelayLike,
            EffectStatus = effectStatus,
            CorrectionStrengthUsed = strength,
            PreviewImprovementPercent = previewImprovement,
            UsefulForPhaseCorrection = useful,
            Warnings = warnings
        };
    }

    /// <summary>Preview offline eșuat explicit — nu afișăm ca fix real.</summary>
    public static ExportedFirEffectReport ApplyPhasePreviewPolicy(
        ExportedFirEffectReport report,
        AutoFirPhasePreviewStatus phaseStatus)
    {
        // Any status other than Failed returns the same report instance unchanged.
        if (phaseStatus != AutoFirPhasePreviewStatus.Failed)
            return report;

        var warnings = new List<string>(report.Warnings)
        {
            "Phase preview failed — DALVEVO phase tab will not show useful correction."
        };
        // Measurements are kept, but every usefulness flag is cleared and the status becomes
        // NearIdentity, whatever it was before.
        return new ExportedFirEffectReport
        {
            MagnitudeFlatnessDb = report.MagnitudeFlatnessDb,
            MagnitudeMaxBoostDb = report.MagnitudeMaxBoostDb,
            MagnitudeMaxCutDb = report.MagnitudeMaxCutDb,
            PhaseCorrectionRmsDegInRegion = report.PhaseCorrectionRmsDegInRegion,
            PhaseCorrectionMaxAbsDegInRegion = report.PhaseCorrectionMaxAbsDegInRegion,
            PhaseDiffVsIdentityRmsDegInRegion = report.PhaseDiffVsIdentityRmsDegInRegion,
            GroupDelayMedianMs = report.GroupDelayMedianMs,
            GroupDelayStdMs = report.GroupDelayStdMs,
            IsIdentityLike = true,
            IsPureDelayLike = report.IsPureDelayLike,
            HasMeaningfulPhaseCorrection = false,
            DalvevoPhaseCorrectionExpected = false,
            EffectStatus = FirEffectStatus.NearIdentity,
            CorrectionStrengthUsed = report.CorrectionStrengthUsed,
            PreviewImprovementPercent = report.PreviewImprovementPercent,
            UsefulForPhaseCorrection = false,
            IsAlreadyFlat = report.IsAlreadyFlat,
            IsSuspiciousIdentity = report.IsSuspiciousIdentity,
            Warnings = warnings
        };
    }

    /// <summary>Align lab UI: same rules as Export FIR tab.</summary>
    public static ExportedFirEffectReport AlignLabPreviewFirEffect(
        PhaseZeroFirPlan plan,
        FirPhaseEffectVerificationReport? phaseAudit,
        bool nearIdentityLab,
        bool phaseFailedLab,
        AutoFirPhasePreviewStatus phaseStatus = AutoFirPhasePreviewStatus.Failed)
    {
        // An audit supplied by the caller is used as is. Otherwise verification is run over the
        // plan's own region.
        var verification = phaseAudit ?? FirPhaseEffectVerifier.Verify(plan, new PhaseRegionBounds(plan.RegionLowHz, plan.RegionHighHz), 0);
        var fromVerification = FirPhaseEffectReportAdapter.FromVerification(plan, verification);
        // When the lab run did not fail, Ok is passed only so the preview policy leaves
        // the report as it is. With the default status, a lab failure downgrades it.
        fromVerification = ApplyPhasePreviewPolicy(
            fromVerification,
            phaseFailedLab ? phaseStatus : AutoFirPhasePreviewStatus.Ok);

        // The lab's near-identity verdict takes precedence over the failure branch. It forces
        // LatencyTestOnly, marks the report identity-like and appends the latency message.
        if (nearIdentityLab)
        {
            var warnings = new List<string>(fromVerification.Warnings)
            {
                NearIdentityExportMessage
            };

            return new ExportedFirEffectReport
            {
                MagnitudeFlatnessDb = fromVerification.MagnitudeFlatnessDb,
                MagnitudeMaxBoostDb = fromVerification.MagnitudeMaxBoostDb,
                MagnitudeMaxCutDb = fromVerification.MagnitudeMaxCutDb,
                PhaseCorrectionRmsDegInRegion = fromVerification.PhaseCorrectionRmsDegInRegion,
                PhaseCorrectionMaxAbsDegInRegion = fromVerification.PhaseCorrectionMaxAbsDegInRegion,
                PhaseDiffVsIdentityRmsDegInRegion = fromVerification.PhaseDiffVsIdentityRmsDegInRegion,
                GroupDelayMedianMs = fromVerification.GroupDelayMedianMs,
                GroupDelayStdMs = fromVerification.GroupDelayStdMs,
                IsIdentityLike = true,
                IsPureDelayLike = fromVerification.IsPureDelayLike,
                HasMeaningfulPhaseCorrection = false,
                DalvevoPhaseCorrectionExpected = false,
                EffectStatus = FirEffectStatus.LatencyTestOnly,
                CorrectionStrengthUsed = fromVerification.CorrectionStrengthUsed,
                PreviewImprovementPercent = fromVerification.PreviewImprovementPercent,
                UsefulForPhaseCorrection = false,
                IsAlreadyFlat = fromVerification.IsAlreadyFlat,
                IsSuspiciousIdentity = fromVerification.IsSuspiciousIdentity,
                Warnings = warnings
            };
        }

        // A failed lab run whose measured median correction is under 5° becomes LatencyTestOnly
        // and keeps its existing warnings. At 5° or more, the downgraded report from above is
        // returned.
        if (phaseFailedLab && verification.ActualFirCorrectionMedianDeg < MeaningfulCorrectionThresholdDeg)
        {
            return new ExportedFirEffectReport
            {
                MagnitudeFlatnessDb = fromVerification.MagnitudeFlatnessDb,
                MagnitudeMaxBoostDb = fromVerification.MagnitudeMaxBoostDb,
                MagnitudeMaxCutDb = fromVerification.MagnitudeMaxCutDb,
                PhaseCorrectionRmsDegInRegion = fromVerification.PhaseCorrectionRmsDegInRegion,
                PhaseCorrectionMaxAbsDegInRegion = fromVerification.PhaseCorrectionMaxAbsDegInRegion,
                PhaseDiffVsIdentityRmsDegInRegion = fromVerification.PhaseDiffVsIdentityRmsDegInRegion,
                GroupDelayMedianMs = fromVerification.GroupDelayMedianMs,
                GroupDelayStdMs = fromVerification.GroupDelayStdMs,
                IsIdentityLike = fromVerification.IsIdentityLike,
                IsPureDelayLike = fromVerification.IsPureDelayLike,
                HasMeaningfulPhaseCorrection = false,
                DalvevoPhaseCorrectionExpected = false,
                EffectStatus = FirEffectStatus.LatencyTestOnly,
                CorrectionStrengthUsed = fromVerification.CorrectionStrengthUsed,
                PreviewImprovementPercent = fromVerification.PreviewImprovementPercent,
                UsefulForPhaseCorrection = false,
                IsAlreadyFlat = fromVerification.IsAlreadyFlat,
                IsSuspiciousIdentity = fromVerification.IsSuspiciousIdentity,
                Warnings = fromVerification.Warnings
            };
        }

        return fromVerification;
    }

    /// <summary>
    /// Relative drop of phase RMS, in percent. For example, 20° before and 14° after gives 30%. If
    /// after is larger the result is negative: 10° to 12° gives -20%. A non-finite or near-zero
    /// before value, or a non-finite after value, gives 0.
    /// </summary>
    public static double ComputePreviewImprovementPercent(PhaseZeroFirPlan plan)
    {
        if (!double.IsFinite(plan.PhaseRmsBeforeDeg) || plan.PhaseRmsBeforeDeg <= 1e-6)
            return 0;
        if (!double.IsFinite(plan.PhaseRmsAfterDeg))
            return 0;
        return (plan.PhaseRmsBeforeDeg - plan.PhaseRmsAfterDeg) / plan.PhaseRmsBeforeDeg * 100.0;
    }

    /// <summary>
    /// Returns an anonymous object for serialization, with the status written as its enum name. The
    /// near-identity message is null unless the status is NearIdentity or LatencyTestOnly.
    /// Warnings, boost, cut and max-abs values are not included.
    /// </summary>
    public static object ToMetaJsonObject(ExportedFirEffectReport report)
    {
        var status = report.EffectStatus.ToString();
        var showNearIdentityWarning = report.EffectStatus == FirEffectStatus.NearIdentity
                                      || report.EffectStatus == FirEffectStatus.LatencyTestOnly;
        return new
        {
            EffectStatus = status,
            IsIdentityLike = report.IsIdentityLike,
            IsPureDelayLike = report.IsPureDelayLike,
            HasMeaningfulPhaseCorrection = report.HasMeaningfulPhaseCorrection,
            UsefulForPhaseCorrection = report.UsefulForPhaseCorrection,
            DalvevoPhaseCorrectionExpected = report.DalvevoPhaseCorrectionExpected,
            CorrectionStrengthUsed = report.CorrectionStrengthUsed,
            PreviewImprovementPercent = report.PreviewImprovementPercent,
            PhaseCorrectionRmsDegInRegion = report.PhaseCorrectionRmsDegInRegion,
            PhaseDiffVsIdentityRmsDegInRegion = report.PhaseDiffVsIdentityRmsDegInRegion,
            GroupDelayMedianMs = report.GroupDelayMedianMs,
            GroupDelayStdMs = report.GroupDelayStdMs,
            MagnitudeFlatnessDb = report.MagnitudeFlatnessDb,
            ShowNearIdentityWarning = showNearIdentityWarning,
            NearIdentityMessage = showNearIdentityWarning ? NearIdentityExportMessage : null
        };
    }

    private static ExportedFirEffectReport EmptyReport(IReadOnlyList<string> warnings) =>
        new()
        {
            MagnitudeFlatnessDb = double.NaN,
            MagnitudeMaxBoostDb = double.NaN,
            MagnitudeMaxCutDb = double.NaN,
            PhaseCorrectionRmsDegInRegion = double.NaN,
            PhaseCorrectionMaxAbsDegInRegion = double.NaN,
            PhaseDiffVsIdentityRmsDegInRegion = double.NaN,
            GroupDelayMedianMs = double.NaN,
            GroupDelayStdMs = double.NaN,
            IsIdentityLike = true,
            IsPureDelayLike = false,
            HasMeaningfulPhaseCorrection = false,
            DalvevoPhaseCorrectionExpected = false,
            EffectStatus = FirEffectStatus.NearIdentity,
            UsefulForPhaseCorrection = false,
            Warnings = warnings
        };

    /// <summary>
    /// Checks run in priority order: pure delay first, then Meaningful, then LatencyTestOnly, and
    /// NearIdentity otherwise. For example, strength 0.05 with a 6° difference on taps not flagged
    /// identity-like skips LatencyTestOnly and ends as NearIdentity. Because isNearIdentity is
    /// false for it, it gets no latency message.
    /// </summary>
    private static FirEffectStatus ResolveEffectStatus(
        ExportedFirEffectReport fft,
        bool isNearIdentity,
        bool hasMeaningful,
        double strength,
        double previewImprovement,
        double phaseDiff)
    {
        if (fft.IsPureDelayLike)
            return FirEffectStatus.PureDelay;
        if (hasMeaningful)
            return FirEffectStatus.Meaningful;
        if (strength < MeaningfulStrengthThreshold
            && (phaseDiff < PureDelayPhaseDiffThresholdDeg || fft.IsIdentityLike))
        {
            return FirEffectStatus.LatencyTestOnly;
        }

        return isNearIdentity ? FirEffectStatus.NearIdentity : FirEffectStatus.NearIdentity;
    }

    /// <summary>
    /// Requires three things. The largest magnitude (the first one on ties) must sit at the export
    /// centre index. That centre value must be within 1e-4 of +1, so -1 fails. No other tap may
    /// exceed 1e-4. For example, surrounding taps of 5e-5 still pass.
    /// </summary>
    private static bool IsNearIdentityImpulse(IReadOnlyList<double> taps)
    {
        if (taps.Count == 0)
            return false;

        var center = FirDalvevoTapLayout.ResolveCenterTapIndex(taps.Count);
        var peakIndex = 0;
        var peakAbs = 0.0;
        for (var i = 0; i < taps.Count; i++)
        {
            var abs = Math.Abs(taps[i]);
            if (abs > peakAbs)
            {
                peakAbs = abs;
                peakIndex = i;
            }
        }

        if (peakIndex != center || Math.Abs(taps[center] - 1.0) > 1e-4)
            return false;

        var nonZero = 0;
        for (var i = 0; i < taps.Count; i++)
        {
            if (Math.Abs(taps[i]) > 1e-4)
                nonZero++;
        }

        return nonZero == 1;
    }

    /// <summary>
    /// Each in-band difference is wrapped before detrending, so a candidate at 350° against an
    /// identity at 0° counts as -10°. A NaN frequency fails both region comparisons, so the finite
    /// check after them is what drops it.
    /// </summary>
    private static List<double> CollectPhaseDiffVsIdentity(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> candidatePhaseDeg,
        IReadOnlyList<double> identityPhaseDeg,
        double lowHz,
        double highHz)
    {
        var xs = new List<double>();
        var diffs = new List<double>();
        for (var i = 0; i < freqs.Count && i < candidatePhaseDeg.Count && i < identityPhaseDeg.Count; i++)
        {
            var f = freqs[i];
            if (f < lowHz || f > highHz)
                continue;

            var c = candidatePhaseDeg[i];
            var id = identityPhaseDeg[i];
            if (!double.IsFinite(f) || !double.IsFinite(c) || !double.IsFinite(id))
                continue;

            xs.Add(f);
            diffs.Add(WrapDeg(c - id));
        }

        return RemoveLinearTrendResiduals(xs, diffs);
    }

    /// <summary>
    /// Phase is taken as returned by the response computation, with no wrapping here, so any jump
    /// left in it enters the linear fit.
    /// </summary>
    private static List<double> CollectNonlinearPhaseCorrection(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> phaseDeg,
        double lowHz,
        double highHz)
    {
        var xs = new List<double>();
        var ys = new List<double>();
        for (var i = 0; i < freqs.Count && i < phaseDeg.Count; i++)
        {
            var f = freqs[i];
            if (f < lowHz || f > highHz)
                continue;

            var p = phaseDeg[i];
            if (!double.IsFinite(f) || !double.IsFinite(p))
                continue;

            xs.Add(f);
            ys.Add(p);
        }

        return RemoveLinearTrendResiduals(xs, ys);
    }

    /// <summary>
    /// Adjacent bin pairs are kept when they overlap the region, so a pair straddling an edge
    /// counts. For example, a phase step of -0.1π rad over 10 Hz gives 0.1π/(2π·10) s, which is 5
    /// ms. Steps are folded into ±π, so a true change larger than π per bin is misread.
    /// </summary>
    private static List<double> ComputeGroupDelayMs(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> phaseDeg,
        double lowHz,
        double highHz)
    {
        var result = new List<double>();
        for (var i = 1; i < freqs.Count && i < phaseDeg.Count; i++)
        {
            var f0 = freqs[i - 1];
            var f1 = freqs[i];
            if (f1 < lowHz || f0 > highHz)
                continue;

            var p0 = phaseDeg[i - 1] * Math.PI / 180.0;
            var p1 = phaseDeg[i] * Math.PI / 180.0;
            var df = f1 - f0;
            if (df <= 0 || !double.IsFinite(p0) || !double.IsFinite(p1))
                continue;

            var dPhase = UnwrapRad(p1 - p0);
            var gdSeconds = -dPhase / (2.0 * Math.PI * df);
            var gdMs = gdSeconds * 1000.0;
            if (double.IsFinite(gdMs))
                result.Add(gdMs);
        }

        return result;
    }

    /// <summary>
    /// With fewer than two points, the values are returned as an unchanged copy because no line can
    /// be fitted. Otherwise the baseline is fitted over exactly the span of the points given.
    /// </summary>
    private static List<double> RemoveLinearTrendResiduals(IReadOnlyList<double> xs, IReadOnlyList<double> ys)
    {
        if (xs.Count < 2)
            return new List<double>(ys);

        var baseline = PhaseZeroFirPhaseReference.FitRegionBaseline(
            xs,
            ys,
            new PhaseRegionBounds(xs.Min(), xs.Max()));
        var residual = new List<double>(xs.Count);
        for (var i = 0; i < xs.Count; i++)
            residual.Add(PhaseZeroFirPhaseReference.ResidualDegAt(baseline, xs[i], ys[i]));

        return residual;
    }

    /// <summary>
    /// Region bounds are inclusive and non-finite values are skipped. An empty result makes the
    /// magnitude fields above 0 or NaN.
    /// </summary>
    private static List<double> CollectInBand(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> values,
        double lowHz,
        double highHz)
    {
        var result = new List<double>();
        for (var i = 0; i < freqs.Count && i < values.Count; i++)
        {
            var f = freqs[i];
            if (f < lowHz || f > highHz)
                continue;

            var v = values[i];
            if (double.IsFinite(v))
                result.Add(v);
        }

        return result;
    }

    /// <summary>
    /// An empty list gives 0, which is below every threshold and so reads as identity.
    /// </summary>
    private static double Rms(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
            return 0;
        double sum = 0;
        foreach (var v in values)
            sum += v * v;
        return Math.Sqrt(sum / values.Count);
    }

    private static double MaxAbs(IReadOnlyList<double> values) =>
        values.Count == 0 ? 0 : values.Max(Math.Abs);

    /// <summary>
    /// The % operator keeps the sign, so the result lies in [-180, 180]. For example, 350 gives -10
    /// and -190 gives 170. ±180 is left unchanged.
    /// </summary>
    private static double WrapDeg(double deg)
    {
        var x = deg % 360.0;
        if (x > 180)
            x -= 360;
        if (x < -180)
            x += 360;
        return x;
    }

    /// <summary>
    /// The loops handle any number of whole turns and fold the value into [-π, π].
    /// </summary>
    private static double UnwrapRad(double delta)
    {
        while (delta > Math.PI)
            delta -= 2 * Math.PI;
        while (delta < -Math.PI)
            delta += 2 * Math.PI;
        return delta;
    }
}
