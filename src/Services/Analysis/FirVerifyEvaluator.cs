/*
 * Decides whether an FIR filter took effect by comparing a "before" snapshot with an "after"
 * measurement on three checks: delay, phase and magnitude. Evaluate is the entry point. It first
 * runs VerifyDelay, which picks a tolerance with ResolveDelayToleranceMs and tests it with
 * IsFirLatencyDetected. Unless phase improvement is not expected, it then builds phase residuals
 * through FirVerifySnapshotBuilder and scores them with ComputeRms and EvaluatePhasePass, and
 * checks magnitude with EvaluateMagnitudePass. ResolveOverallStatus maps the three booleans to a
 * status, and that status selects the recommendation and label used in the text summary. Every
 * member is static and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class FirVerifyEvaluator
{
    /// <summary>
    /// Delay tolerances: the tightest applies to the StablePhaseOnlySafe export, and the others to
    /// lab exports depending on measurement quality.
    /// </summary>
    public const double OfficialDelayToleranceMs = 0.75;
    public const double LabDelayToleranceMs = 1.5;
    public const double LabRelaxedDelayToleranceMs = 2.0;
    public const double OutlierDelayErrorHardMs = 3.0;
    /// <summary>
    /// Share of the expected FIR latency that the measured after-delay must rise above the
    /// before-delay to count as detected.
    /// </summary>
    public const double LatencyDetectedRatio = 0.65;
    public const double LabRelaxedCorrelationThreshold = 0.55;

    /// <summary>
    /// Phase thresholds: pass at 80% of the before RMS or 20% improvement, fail above 110%, and
    /// "strong" at 40% improvement with a maximum of 45°.
    /// </summary>
    public const double PhaseImprovementRatioPass = 0.80;
    public const double PhaseImprovementPercentPass = 20.0;
    public const double PhaseWorseRatioFail = 1.10;
    public const double StrongImprovementPercent = 40.0;
    public const double StrongAfterMaxAbsDeg = 45.0;

    /// <summary>
    /// Magnitude thresholds in dB and band edges in Hz, used against the after-minus-before
    /// difference.
    /// </summary>
    public const double RegionAvgDeltaPassDb = 1.5;
    public const double MaxCutFailDb = -6.0;
    public const double TrebleWarningLossDb = -3.0;
    public const double TrebleFailLossDb = -6.0;
    public const double TrebleBandLowHz = 2000.0;
    public const double TrebleBandHighHz = 18000.0;
    public const double FullbandLowHz = 80.0;
    public const double FullbandHighHz = 16000.0;

    /// <summary>
    /// Example: a non-safe mode with correlation 0.5 and both signals present gives 2.0 ms. The
    /// same correlation with NoMic set gives 1.5 ms, and a null quality also gives 1.5 ms.
    /// </summary>
    public static double ResolveDelayToleranceMs(FirVerifyExportMode exportMode, FirVerifyMeasurementQuality? quality = null)
    {
        if (exportMode == FirVerifyExportMode.StablePhaseOnlySafe)
            return OfficialDelayToleranceMs;

        // A null quality or a null correlation matches neither pattern, so either leaves trust
        // unreduced.
        var qualityReducesTrust = quality is { GateSuspected: true } ||
                                  quality?.AlignmentCorrelation is < LabRelaxedCorrelationThreshold;
        // The relaxed tolerance is granted only when both reference and mic were usable; with a
        // missing signal the default lab tolerance applies.
        if (qualityReducesTrust && quality is { NoRef: false, NoMic: false })
            return LabRelaxedDelayToleranceMs;

        return LabDelayToleranceMs;
    }

    /// <summary>
    /// Calls with two arguments bind to this overload rather than the optional-parameter one, and
    /// so get the quality-free tolerance.
    /// </summary>
    public static double ResolveDelayToleranceMs(FirVerifyExportMode exportMode)
    {
        return ResolveDelayToleranceMs(exportMode, null);
    }

    /// <summary>
    /// Delay-only detection: FIR added measurable group delay (within tolerance of expected).
    /// Does not require phase improvement — latency proof passes even when phase is unchanged.
    /// </summary>
    public static bool IsFirLatencyDetected(
        double measuredDelayAfterMs,
        FirVerifySnapshot before,
        double tolerance)
    {
        // Without this guard, a +infinity measurement would pass the threshold test below.
        if (!double.IsFinite(measuredDelayAfterMs))
            return false;

        var expectedAfter = before.ExpectedDelayAfterMs;
        // Example: a before-delay of 2 ms and an expected latency of 10 ms give 2 + 10 × 0.65 =
        // 8.5 ms. Any larger after-delay passes, even one far above the expected value.
        var latencyDetectedMin = before.DelayBeforeMs + before.ExpectedFirLatencyMs * LatencyDetectedRatio;

        if (measuredDelayAfterMs > latencyDetectedMin)
            return true;

        // Fallback for readings at or below the threshold: they still pass when within tolerance
        // of the expected after-delay.
        return Math.Abs(measuredDelayAfterMs - expectedAfter) <= tolerance;
    }

    public static bool VerifyDelay(
        double measuredDelayAfterMs,
        FirVerifySnapshot before,
        FirVerifyExportMode exportMode,
        out string message,
        FirVerifyMeasurementQuality? quality = null)
    {
        var tolerance = ResolveDelayToleranceMs(exportMode, quality);
        var expectedAfter = before.ExpectedDelayAfterMs;
        // The delta only feeds the message; the pass decision comes from IsFirLatencyDetected,
        // which can pass through either of its branches.
        var delta = Math.Abs(measuredDelayAfterMs - expectedAfter);

        if (IsFirLatencyDetected(measuredDelayAfterMs, before, tolerance))
        {
            message = $"FIR latency detected (Δ {delta:0.00} ms ≤ {tolerance:0.0} ms tolerance, after={measuredDelayAfterMs:0.00} ms).";
            return true;
        }

        message = "FIR latency not detected. Check DALVEVO slot / BYPASS / STORE / output routing.";
        return false;
    }

    /// <summary>
    /// Four-argument calls land here and use the tolerance with no quality adjustment.
    /// </summary>
    public static bool VerifyDelay(double measuredDelayAfterMs, FirVerifySnapshot before, FirVerifyExportMode exportMode, out string message)
    {
        return VerifyDelay(measuredDelayAfterMs, before, exportMode, out message, null);
    }

    public static FirVerifyResult Evaluate(
        FirVerifySnapshot before,
        AfterMeasurementInput after,
        FirVerifyExportMode exportMode,
        bool expectPhaseImprovement = true,
        FirVerifyMeasurementQuality? quality = null)
    {
        // Delay is checked first and in both paths; its result alone decides the latency-only
        // outcome.
        var delayPass = VerifyDelay(after.MeasuredDelayAfterMs, before, exportMode, out var delayMessage, quality);
        // Latency-only path: phase is not judged and magnitude is reported as passing without
        // being measured. The phase fields repeat the before values so that the report shows zero
        // change, and VerifyPass equals the delay result.
        if (!expectPhaseImprovement)
        {
            var latencyOnlyStatus = delayPass
                ? FirVerifyOverallStatus.LatencyVerified
                : FirVerifyOverallStatus.DelayMismatch;
            var recommendation = delayPass
                ? "DALVEVO received FIR and latency increased, but this FIR was not expected to improve phase."
                : BuildRecommendation(latencyOnlyStatus);
            return new FirVerifyResult
            {
                Status = latencyOnlyStatus,
                VerifyPass = delayPass,
                DelayVerificationPass = delayPass,
                PhaseVerificationPass = false,
                MagnitudeVerificationPass = true,
                StrongPhasePass = false,
                MeasuredDelayAfterMs = after.MeasuredDelayAfterMs,
                AfterResidualRmsDeg = before.BeforeResidualRmsDeg,
                AfterMaxAbsDeg = before.BeforeMaxAbsDeg,
                ImprovementDeg = 0,
                ImprovementPercent = 0,
                MagnitudeAvgDeltaDb = 0,
                MagnitudeMaxBoostDb = 0,
                MagnitudeMaxCutDb = 0,
                TrebleDeltaDb = 0,
                Recommendation = recommendation,
                SummaryPanelText = BuildLatencyOnlySummaryPanel(before, after.MeasuredDelayAfterMs, delayPass),
                AfterResidualRmsAgainstBeforeBaselineDeg = before.BeforeResidualRmsDeg,
                AfterResidualRmsWithOwnBaselineDeg = before.BeforeResidualRmsDeg,
                ImprovementAgainstBeforeTargetPercent = 0
            };
        }

        // The region comes from the before snapshot, so both magnitude and phase are compared over
        // the band chosen before the FIR was applied.
        var region = new PhaseRegionBounds(before.RegionLowHz, before.RegionHighHz);
        var afterBeforeBaseline = FirVerifySnapshotBuilder.BuildPhaseResidualsAgainstBeforeReference(
            before,
            after.DisplayPhaseFrequenciesHz,
            after.DisplayPhaseDegrees,
            after.MeasuredDelayAfterMs);
        // Residuals against the after curve's own baseline are only reported; they never affect
        // pass or fail.
        var afterOwnBaseline = FirVerifySnapshotBuilder.BuildPhaseResidualsInRegion(
            after.DisplayPhaseFrequenciesHz,
            after.DisplayPhaseDegrees,
            region);

        var afterRmsAgainstBefore = ComputeRms(afterBeforeBaseline);
        var afterRmsOwnBaseline = ComputeRms(afterOwnBaseline);
        // With no residuals this is NaN, which makes every comparison in EvaluatePhasePass false,
        // so phase fails.
        var afterMaxAbs = afterBeforeBaseline.Length > 0
            ? afterBeforeBaseline.Max(Math.Abs)
            : double.NaN;

        var improvementDeg = before.BeforeResidualRmsDeg - afterRmsAgainstBefore;
        // Example: before 20° and after 12° give 8° and 40%. If the before RMS is at or below
        // 1e-6, the percentage is 100 when the after RMS is smaller and 0 otherwise.
        var improvementPercent = before.BeforeResidualRmsDeg > 1e-6
            ? improvementDeg / before.BeforeResidualRmsDeg * 100.0
            : afterRmsAgainstBefore < before.BeforeResidualRmsDeg
                ? 100.0
                : 0;

        var phasePass = EvaluatePhasePass(
            before.BeforeResidualRmsDeg,
            before.BeforeMaxAbsDeg,
            afterRmsAgainstBefore,
            afterMaxAbs,
            improvementPercent,
            out var strongPass);

        var magnitudePass = EvaluateMagnitudePass(before, after, region, out var avgDelta, out var maxBoost, out var maxCut, out var trebleDelta);

        // The combined result requires all three checks, while the status reports only the first
        // failing check in priority order.
        var status = ResolveOverallStatus(delayPass, phasePass, magnitudePass);
        var verifyPass = delayPass && phasePass && magnitudePass;
        var recommendationText = BuildRecommendation(status);
        var summaryPanelText = BuildSummaryPanel(before, after.MeasuredDelayAfterMs, afterRmsAgainstBefore, improvementPercent, avgDelta, trebleDelta, status, delayPass, phasePass, magnitudePass);

        return new FirVerifyResult
        {
            Status = status,
            VerifyPass = verifyPass,
            DelayVerificationPass = delayPass,
            PhaseVerificationPass = phasePass,
            MagnitudeVerificationPass = magnitudePass,
            StrongPhasePass = strongPass,
            MeasuredDelayAfterMs = after.MeasuredDelayAfterMs,
            AfterResidualRmsDeg = afterRmsAgainstBefore,
            AfterMaxAbsDeg = afterMaxAbs,
            ImprovementDeg = improvementDeg,
            ImprovementPercent = improvementPercent,
            MagnitudeAvgDeltaDb = avgDelta,
            MagnitudeMaxBoostDb = maxBoost,
            MagnitudeMaxCutDb = maxCut,
            TrebleDeltaDb = trebleDelta,
            Recommendation = recommendationText,
            SummaryPanelText = summaryPanelText,
            AfterResidualRmsAgainstBeforeBaselineDeg = afterRmsAgainstBefore,
            AfterResidualRmsWithOwnBaselineDeg = afterRmsOwnBaseline,
            ImprovementAgainstBeforeTargetPercent = improvementPercent
        };
    }

    /// <summary>
    /// strongPass is computed before any early return, so it can be true while the phase check
    /// fails, e.g. when the maximum rises above the before maximum but stays at or under 45°.
    /// Example: before 20° and after 17° give 15% improvement and an 85% ratio, so the check fails;
    /// an after of 15° passes. The two early checks fail even when improvementPercent alone would
    /// have passed.
    /// </summary>
    public static bool EvaluatePhasePass(
        double beforeRms,
        double beforeMaxAbs,
        double afterRms,
        double afterMaxAbs,
        double improvementPercent,
        out bool strongPass)
    {
        strongPass = improvementPercent >= StrongImprovementPercent && afterMaxAbs <= StrongAfterMaxAbsDeg;

        if (afterRms > beforeRms * PhaseWorseRatioFail)
            return false;
        // The 1e-6 slack keeps an unchanged maximum from failing on rounding.
        if (afterMaxAbs > beforeMaxAbs + 1e-6)
            return false;

        return afterRms <= beforeRms * PhaseImprovementRatioPass ||
               improvementPercent >= PhaseImprovementPercentPass;
    }

    /// <summary>
    /// Magnitude passes when the average change in the region is within ±1.5 dB and no point is cut
    /// by more than 6 dB. The treble average must also not fall below -6 dB, a test that runs only
    /// when the region ends below 2 kHz. Boosts are reported but not limited. Example: an average
    /// of +1.2 dB with the deepest cut at -4 dB passes; an average of -2 dB fails.
    /// </summary>
    public static bool EvaluateMagnitudePass(
        FirVerifySnapshot before,
        AfterMeasurementInput after,
        PhaseRegionBounds region,
        out double avgDelta,
        out double maxBoost,
        out double maxCut,
        out double trebleDelta)
    {
        var regionDelta = CompareMagnitudeBand(
            before.BeforeFrequenciesHz,
            before.BeforeMagnitudeDb,
            after.DisplayFrequenciesHz,
            after.DisplayMagnitudeDb,
            region.LowHz,
            region.HighHz);

        avgDelta = regionDelta.AverageDb;
        maxBoost = regionDelta.MaxBoostDb;
        maxCut = regionDelta.MaxCutDb;

        // NaN marks "treble not checked"; BuildSummaryPanel leaves out the treble line in that
        // case.
        trebleDelta = double.NaN;
        if (region.HighHz < TrebleBandLowHz)
        {
            var treble = CompareMagnitudeBand(
                before.BeforeFrequenciesHz,
                before.BeforeMagnitudeDb,
                after.DisplayFrequenciesHz,
                after.DisplayMagnitudeDb,
                TrebleBandLowHz,
                TrebleBandHighHz);
            trebleDelta = treble.AverageDb;
        }

        // The negated comparisons make a NaN result, meaning no overlapping points, count as
        // acceptable rather than failing.
        var regionOk = !(Math.Abs(avgDelta) > RegionAvgDeltaPassDb);
        var maxCutOk = !(maxCut < MaxCutFailDb);
        var trebleOk = !double.IsFinite(trebleDelta) || trebleDelta >= MaxCutFailDb;

        return regionOk && maxCutOk && trebleOk;
    }

    /// <summary>
    /// Priority is delay, then magnitude, then phase. Example: delay passing with both magnitude
    /// and phase failing gives MagnitudeChanged.
    /// </summary>
    public static FirVerifyOverallStatus ResolveOverallStatus(bool delayPass, bool phasePass, bool magnitudePass)
    {
        if (!delayPass)
            return FirVerifyOverallStatus.DelayMismatch;
        if (!magnitudePass)
            return FirVerifyOverallStatus.MagnitudeChanged;
        if (!phasePass)
            return FirVerifyOverallStatus.PhaseNotImproved;
        return FirVerifyOverallStatus.FirWorking;
    }

    /// <summary>
    /// VerifyInvalid and VerifyInvalidNoMeasurement share one message, and any status not listed
    /// gets the default text.
    /// </summary>
    public static string BuildRecommendation(FirVerifyOverallStatus status)
    {
        return status switch
        {
            FirVerifyOverallStatus.FirWorking => "FIR verified. You may store this DALVEVO preset.",
            FirVerifyOverallStatus.LatencyVerified => "DALVEVO received FIR and latency increased, but this FIR was not expected to improve phase.",
            FirVerifyOverallStatus.DelayMismatch => "Check DALVEVO: FIR slot may be bypassed, not stored, or loaded on wrong output.",
            FirVerifyOverallStatus.PhaseNotImproved => "Try narrower region, higher taps, or re-measure with mic fixed.",
            FirVerifyOverallStatus.MagnitudeChanged => "FIR changed magnitude. Export blocked for customer preset.",
            FirVerifyOverallStatus.RoutingCheckNeeded => "Check DALVEVO routing, BYPASS, and STORE before re-measuring.",
            FirVerifyOverallStatus.VerifyInvalid => "No valid verify passes. Check REF/MIC levels, DALVEVO FIR ON/STORE, output routing, then run Verify again.",
            FirVerifyOverallStatus.FirActivePhaseNotImproved => "DALVEVO FIR is active and magnitude is safe, but phase did not improve. Rebuild with stronger FIR: try 1024 taps or narrower region.",
            FirVerifyOverallStatus.FirActiveUnstable => "DALVEVO FIR latency detected but verify sweeps are unstable. Keep mic fixed and repeat confidence verify.",
            FirVerifyOverallStatus.FirNotActiveDelayMismatch => "Check DALVEVO FIR ON / STORE / BYPASS / output routing.",
            FirVerifyOverallStatus.VerifyInvalidNoMeasurement => "No valid verify passes. Check REF/MIC levels, DALVEVO FIR ON/STORE, output routing, then run Verify again.",
            _ => "Re-measure after confirming DALVEVO FIR is stored and active."
        };
    }

    /// <summary>
    /// Statuses not listed fall back to their enum name in capitals, e.g. VerifyInvalid becomes
    /// "VERIFYINVALID".
    /// </summary>
    public static string FormatStatusLabel(FirVerifyOverallStatus status)
    {
        return status switch
        {
            FirVerifyOverallStatus.FirWorking => "FIR WORKING",
            FirVerifyOverallStatus.LatencyVerified => "LATENCY VERIFIED",
            FirVerifyOverallStatus.PhaseNotImproved => "PHASE NOT IMPROVED",
            FirVerifyOverallStatus.MagnitudeChanged => "MAGNITUDE CHANGED",
            FirVerifyOverallStatus.DelayMismatch => "DELAY MISMATCH",
            FirVerifyOverallStatus.RoutingCheckNeeded => "ROUTING CHECK NEEDED",
            FirVerifyOverallStatus.FirActivePhaseNotImproved => "FIR ACTIVE — PHASE NOT IMPROVED",
            FirVerifyOverallStatus.FirActiveUnstable => "FIR ACTIVE — UNSTABLE",
            FirVerifyOverallStatus.FirNotActiveDelayMismatch => "FIR NOT ACTIVE — DELAY MISMATCH",
            FirVerifyOverallStatus.VerifyInvalidNoMeasurement => "VERIFY INVALID — NO MEASUREMENT",
            _ => status.ToString().ToUpperInvariant()
        };
    }

    /// <summary>
    /// Non-finite values are skipped rather than poisoning the sum. Example: [3, 4, NaN] gives
    /// sqrt(25 / 2) ≈ 3.54. An empty list, or one with only non-finite values, gives NaN.
    /// </summary>
    public static double ComputeRms(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
            return double.NaN;

        double sumSquares = 0;
        var count = 0;
        foreach (var value in values)
        {
            if (!double.IsFinite(value))
                continue;
            sumSquares += value * value;
            count++;
        }

        return count <= 0 ? double.NaN : Math.Sqrt(sumSquares / count);
    }

    /// <summary>
    /// Walks the after points within the inclusive band and interpolates the before curve at each
    /// frequency, taking after minus before. It returns the mean, the largest (boost) and the
    /// smallest (cut) difference. The loop stops at the shorter of the two after arrays, and a band
    /// with no usable points yields three NaNs.
    /// </summary>
    public static (double AverageDb, double MaxBoostDb, double MaxCutDb) CompareMagnitudeBand(
        IReadOnlyList<double> beforeFreq,
        IReadOnlyList<double> beforeMag,
        IReadOnlyList<double> afterFreq,
        IReadOnlyList<double> afterMag,
        double lowHz,
        double highHz)
    {
        var deltas = new List<double>();
        for (var i = 0; i < afterFreq.Count && i < afterMag.Count; i++)
        {
            var f = afterFreq[i];
            if (!double.IsFinite(f) || f < lowHz || f > highHz)
                continue;

            var afterDb = afterMag[i];
            if (!double.IsFinite(afterDb))
                continue;

            var beforeDb = InterpolateMagnitudeDb(beforeFreq, beforeMag, f);
            if (!double.IsFinite(beforeDb))
                continue;

            deltas.Add(afterDb - beforeDb);
        }

        if (deltas.Count == 0)
            return (double.NaN, double.NaN, double.NaN);

        return (
            deltas.Average(),
            deltas.Max(),
            deltas.Min());
    }

    /// <summary>
    /// Assumes ascending frequencies and interpolates linearly in Hz, holding the end values
    /// outside the range. Example: 1000 Hz at -2 dB and 2000 Hz at -6 dB give -4 dB at 1500 Hz.
    /// Empty lists or lists of different lengths give NaN.
    /// </summary>
    private static double InterpolateMagnitudeDb(IReadOnlyList<double> frequenciesHz, IReadOnlyList<double> magnitudeDb, double frequencyHz)
    {
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
            return double.NaN;
        if (frequencyHz <= frequenciesHz[0])
            return magnitudeDb[0];
        if (frequencyHz >= frequenciesHz[^1])
            return magnitudeDb[^1];

        for (var i = 1; i < frequenciesHz.Count; i++)
        {
            var right = frequenciesHz[i];
            if (frequencyHz > right)
                continue;

            var left = frequenciesHz[i - 1];
            var leftDb = magnitudeDb[i - 1];
            var rightDb = magnitudeDb[i];
            if (!double.IsFinite(left) || !double.IsFinite(right) || !double.IsFinite(leftDb) || !double.IsFinite(rightDb))
                return double.NaN;
            // The first entry at or above the target has a predecessor strictly below it, so with
            // ascending data the denominator is never zero.
            var t = (frequencyHz - left) / (right - left);
            return leftDb + t * (rightDb - leftDb);
        }

        return double.NaN;
    }

    /// <summary>
    /// The status line always shows the LatencyVerified label; the delay outcome appears only in
    /// the closing line.
    /// </summary>
    private static string BuildLatencyOnlySummaryPanel(
        FirVerifySnapshot before,
        double measuredDelayAfterMs,
        bool delayPass)
    {
        // AppendLine with InvariantCulture keeps '.' as the decimal separator whatever the system
        // locale.
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("FIR VERIFY RESULT");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Status: {FormatStatusLabel(FirVerifyOverallStatus.LatencyVerified)}");
        builder.AppendLine("Export mode: LAB_LATENCY_TEST_ONLY — phase improvement not expected.");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Delay before: {before.DelayBeforeMs:0.00} ms");
        builder.AppendLine(CultureInfo.InvariantCulture, $"FIR latency: {before.ExpectedFirLatencyMs:0.00} ms");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Expected after: {before.ExpectedDelayAfterMs:0.00} ms");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Measured after: {measuredDelayAfterMs:0.00} ms");
        builder.AppendLine(delayPass
            ? "Delay verification PASS for latency-test FIR."
            : "Delay verification FAIL — check DALVEVO routing/STORE.");
        // TrimEnd drops the newline left by the final AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static string BuildSummaryPanel(
        FirVerifySnapshot before,
        double measuredDelayAfterMs,
        double afterRms,
        double improvementPercent,
        double avgDelta,
        double trebleDelta,
        FirVerifyOverallStatus status,
        bool delayPass,
        bool phasePass,
        bool magnitudePass)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("FIR VERIFY RESULT");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Status: {FormatStatusLabel(status)}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Delay before: {before.DelayBeforeMs:0.00} ms");
        builder.AppendLine(CultureInfo.InvariantCulture, $"FIR latency: {before.ExpectedFirLatencyMs:0.00} ms");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Expected after: {before.ExpectedDelayAfterMs:0.00} ms");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Measured after: {measuredDelayAfterMs:0.00} ms");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Phase RMS before: {before.BeforeResidualRmsDeg:0.0}°");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Phase RMS after: {afterRms:0.0}°");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Improvement: {improvementPercent:0.0}%");
        // Reminds the reader that "Phase RMS after" is measured against the before snapshot's
        // reference, not the after curve's own baseline.
        builder.AppendLine("Phase verify uses before-region reference.");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Magnitude delta: {avgDelta:0.0} dB");
        if (double.IsFinite(trebleDelta))
            builder.AppendLine(CultureInfo.InvariantCulture, $"Treble delta: {trebleDelta:0.0} dB");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Checks: delay={(delayPass ? "PASS" : "FAIL")} · phase={(phasePass ? "PASS" : "FAIL")} · magnitude={(magnitudePass ? "PASS" : "FAIL")}");
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Each frequency array pairs by index with its value array; magnitude and phase may use
    /// different frequency grids.
    /// </summary>
    public sealed record AfterMeasurementInput(
        double MeasuredDelayAfterMs,
        double[] DisplayFrequenciesHz,
        double[] DisplayMagnitudeDb,
        double[] DisplayPhaseFrequenciesHz,
        double[] DisplayPhaseDegrees);
}
