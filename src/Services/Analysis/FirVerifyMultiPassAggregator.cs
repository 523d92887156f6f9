/*
 * Turns a series of FIR verify sweeps into one verdict. EvaluatePass scores each capture through
 * FirVerifyEvaluator, and CreateCaptureFailedPass builds a placeholder for a sweep that produced
 * nothing. Aggregate then runs MarkOutliers, takes medians and spread of the remaining metrics,
 * and derives status, confidence, export permissions, warnings, recommendation text and a summary
 * panel from them. A flattened FirVerifyResult built from the medians lets single-pass views show
 * the aggregate. All members are static and depend only on their arguments, and measurement
 * quality lists are matched to passes by position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Analysis
{
    /// <summary>
    /// Agregace více passů bez automatické změny etap FIR.
    /// </summary>
    public static class FirVerifyMultiPassAggregator
    {
        public const double OutlierDelayExpectedMultiplier = 2.0;
        /// <summary>
        /// EvaluateMedianMagnitudePassWhenFinite compares the absolute median magnitude delta
        /// against this 1.5 value. Changing it also moves the magnitude pass boundary used by the
        /// status, confidence and export checks.
        /// </summary>
        public const double OutlierDelayMedianDeltaMs = 1.5;
        public const double OutlierPhaseRmsMedianMultiplier = 2.0;
        /// <summary>
        /// Outlier rate is outlier passes divided by all marked passes. Above this share, status
        /// may become FirActiveUnstable, confidence drops to Unstable and the 40% warning is added.
        /// A rate of exactly 0.40 still counts as stable.
        /// </summary>
        public const double OutlierRateUnstableThreshold = 0.40;

        /// <summary>
        /// Pass-rate, median-improvement and delay-spread thresholds for ResolveConfidence. The
        /// High set must hold together, and the Medium set is the looser fallback checked after it.
        /// The Medium values also gate the FirWorking and unstable decisions in
        /// ResolveMultiPassStatus.
        /// </summary>
        public const double HighConfidencePassRate = 0.70;
        public const double MediumConfidencePassRate = 0.60;
        public const double HighConfidenceImprovementPercent = 20.0;
        public const double MediumConfidenceImprovementPercent = 15.0;
        public const double HighConfidenceDelayStdDevMs = 0.5;
        public const double MediumConfidenceDelayStdDevMs = 1.0;

        /// <summary>
        /// Recommendation returned whenever the aggregate ends in VerifyInvalid or
        /// VerifyInvalidNoMeasurement. It comes either through BuildVerifyInvalidResult callers or
        /// from BuildRecommendation.
        /// </summary>
        public const string NoValidVerifyRecommendation =
            "No valid verify passes. Check REF/MIC levels, DALVEVO FIR ON/STORE, output routing, then run Verify again.";

        /// <summary>
        /// Appended by BuildMultiPassPanel below the metrics, only when the status is one of the
        /// two invalid statuses.
        /// </summary>
        public const string NoValidVerifyPanelMessage =
            "No valid verify measurements. Do not judge FIR yet. Check REF/MIC levels, DALVEVO FIR ON/STORE, routing, then run Verify again.";

        /// <summary>
        /// Outcome of AssessPass for one pass: whether the capture counts as a real measurement,
        /// plus the code, text and PASS/FAIL label that are copied into the pass result.
        /// </summary>
        private sealed record PassAssessment(
            bool IsValidMeasurement,
            string ReasonCode,
            string ReasonText,
            string Status);

        /// <summary>
        /// Scores one captured sweep against the before snapshot. Latency detection, using the
        /// tolerance for this export mode and quality, becomes the pass's delay verdict. The phase
        /// and magnitude verdicts come from a full single-pass FirVerifyEvaluator.Evaluate call.
        /// IsOutlier always starts false here, and MarkOutliers decides it later with the same
        /// quality data.
        /// </summary>
        public static FirVerifyPassResult EvaluatePass(
            int passIndex,
            FirVerifySnapshot before,
            FirVerifyEvaluator.AfterMeasurementInput after,
            FirVerifyExportMode exportMode,
            FirVerifyMeasurementQuality? measurementQuality = null)
        {
            // ResolveOutlierDecision resolves the tolerance the same way, so the latency verdict
            // and the huge-delay outlier rule depend on the same export mode and quality.
            double delayTolerance = FirVerifyEvaluator.ResolveDelayToleranceMs(exportMode, measurementQuality);
            bool latencyDetected = FirVerifyEvaluator.IsFirLatencyDetected(
                after.MeasuredDelayAfterMs,
                before,
                delayTolerance);
            FirVerifyResult single = FirVerifyEvaluator.Evaluate(
                before,
                after,
                exportMode,
                before.ExpectPhaseImprovement,
                measurementQuality);

            double expectedAfter = before.ExpectedDelayAfterMs;
            // Signed error. A measured 12.3 ms against an expected 10.0 ms gives +2.3 ms.
            // AssessPass and ResolveOutlierDecision use its absolute value.
            double delayError = after.MeasuredDelayAfterMs - expectedAfter;
            // The delay verdict is latency detection itself, not the size of delayError.
            bool delayPass = latencyDetected;

            PassAssessment assessment = AssessPass(
                passIndex,
                single,
                delayPass,
                latencyDetected,
                delayError,
                measurementQuality);

            return new FirVerifyPassResult
            {
                PassIndex = passIndex,
                DelayAfterMs = after.MeasuredDelayAfterMs,
                DelayErrorMs = delayError,
                PhaseRmsAfterDeg = single.AfterResidualRmsDeg,
                PhaseImprovementPercent = single.ImprovementPercent,
                MagnitudeDeltaDb = single.MagnitudeAvgDeltaDb,
                TrebleDeltaDb = single.TrebleDeltaDb,
                DelayPass = delayPass,
                PhasePass = single.PhaseVerificationPass,
                MagnitudePass = single.MagnitudeVerificationPass,
                LatencyDetected = latencyDetected,
                IsValidMeasurement = assessment.IsValidMeasurement,
                ReasonCode = assessment.ReasonCode,
                ReasonText = assessment.ReasonText,
                IsOutlier = false,
                Status = assessment.Status
            };
        }

        /// <summary>
        /// Placeholder pass for a sweep that produced no capture. Delay and magnitude fields are
        /// NaN and phase RMS is positive infinity, so every finite-value check rejects them. The
        /// SWEEP_FAIL status is the first thing ResolveOutlierDecision tests, so MarkOutliers turns
        /// this pass into an outlier.
        /// </summary>
        public static FirVerifyPassResult CreateCaptureFailedPass(int passIndex)
            => new()
            {
                PassIndex = passIndex,
                DelayAfterMs = double.NaN,
                DelayErrorMs = double.NaN,
                PhaseRmsAfterDeg = double.PositiveInfinity,
                PhaseImprovementPercent = 0,
                MagnitudeDeltaDb = double.NaN,
                TrebleDeltaDb = double.NaN,
                DelayPass = false,
                PhasePass = false,
                MagnitudePass = false,
                LatencyDetected = false,
                IsValidMeasurement = false,
                ReasonCode = "OUTLIER_SWEEP_FAIL",
                ReasonText = "Sweep failed — no usable measurement",
                IsOutlier = false,
                Status = "SWEEP_FAIL"
            };

        /// <summary>
        /// Returns a new list with each pass relabelled after ResolveOutlierDecision, leaving the
        /// input items unchanged. An outlier loses IsValidMeasurement and takes the outlier reason
        /// and the OUTLIER status. A non-outlier keeps its own reason and status. An empty input is
        /// returned as the same instance.
        /// </summary>
        public static IReadOnlyList<FirVerifyPassResult> MarkOutliers(
            IReadOnlyList<FirVerifyPassResult> passes,
            FirVerifySnapshot before,
            FirVerifyExportMode exportMode,
            IReadOnlyList<FirVerifyMeasurementQuality>? measurementQualities = null)
        {
            if (passes.Count == 0)
                return passes;

            List<FirVerifyPassResult> marked = new(passes.Count);

            for (int i = 0; i < passes.Count; i++)
            {
                FirVerifyPassResult p = passes[i];
                // Qualities are matched by list position, not by PassIndex. A missing or shorter
                // list gives a null quality, which turns off the REF, MIC and clipping checks for
                // those passes.
                FirVerifyMeasurementQuality? quality = measurementQualities is not null && i < measurementQualities.Count
                    ? measurementQualities[i]
                    : null;

                (bool isOutlier, string reasonCode, string reasonText) = ResolveOutlierDecision(
                    p,
                    before,
                    exportMode,
                    quality);

                // The pass is rebuilt with an object initializer. Any property of
                // FirVerifyPassResult not set here takes its default value in the marked copy.
                marked.Add(new FirVerifyPassResult
                {
                    PassIndex = p.PassIndex,
                    DelayAfterMs = p.DelayAfterMs,
                    DelayErrorMs = p.DelayErrorMs,
                    PhaseRmsAfterDeg = p.PhaseRmsAfterDeg,
                    PhaseImprovementPercent = p.PhaseImprovementPercent,
                    MagnitudeDeltaDb = p.MagnitudeDeltaDb,
                    TrebleDeltaDb = p.TrebleDeltaDb,
                    DelayPass = p.DelayPass,
                    PhasePass = p.PhasePass,
                    MagnitudePass = p.MagnitudePass,
                    LatencyDetected = p.LatencyDetected,
                    IsValidMeasurement = p.IsValidMeasurement && !isOutlier,
                    ReasonCode = isOutlier ? reasonCode : p.ReasonCode,
                    ReasonText = isOutlier ? reasonText : p.ReasonText,
                    IsOutlier = isOutlier,
                    Status = isOutlier ? "OUTLIER" : p.Status
                });
            }

            return marked;
        }

        /// <summary>
        /// Classifies one pass in priority order. Capture-quality flags come first, then a
        /// non-finite delay, then missing metrics, and each of these marks the pass invalid. Passes
        /// that get past them are valid measurements, labelled by whether latency was detected,
        /// combined with the phase and magnitude verdicts.
        /// </summary>
        private static PassAssessment AssessPass(
            int passIndex,
            FirVerifyResult single,
            bool delayPass,
            bool latencyDetected,
            double delayError,
            FirVerifyMeasurementQuality? quality)
        {
            // The == true comparison treats a null quality as having no problem.
            if (quality?.NoRef == true)
                return new PassAssessment(false, "OUTLIER_NO_REF", "REF missing", "FAIL");

            if (quality?.NoMic == true)
                return new PassAssessment(false, "OUTLIER_NO_MIC", "MIC missing", "FAIL");

            if (quality?.ClippingSuspected == true)
                return new PassAssessment(false, "OUTLIER_CLIP", "Clipping suspected", "FAIL");

            if (!double.IsFinite(single.MeasuredDelayAfterMs))
                return new PassAssessment(false, "OUTLIER_INVALID_DELAY", "Delay invalid", "FAIL");

            // HasFiniteMetrics needs only one of phase RMS or magnitude delta to be finite, so a
            // pass with finite magnitude but NaN phase still counts.
            if (!HasFiniteMetrics(single))
                return new PassAssessment(false, "OUTLIER_INVALID_METRICS", "Phase/magnitude metrics invalid", "FAIL");

            // PASS here needs latency, phase and magnitude to pass together.
            if (latencyDetected && single.PhaseVerificationPass && single.MagnitudeVerificationPass)
                return new PassAssessment(true, "VALID_LATENCY_PHASE_IMPROVED", "Latency detected, phase improved", "PASS");

            // With latency detected, a failed phase check wins over magnitude, so a pass failing
            // both is reported as phase not improved.
            if (latencyDetected && !single.PhaseVerificationPass)
                return new PassAssessment(true, "VALID_LATENCY_PHASE_NOT_IMPROVED", "Latency detected, phase not improved", "FAIL");

            if (latencyDetected && single.MagnitudeVerificationPass)
                return new PassAssessment(true, "VALID_LATENCY_MAGNITUDE_OK", "Latency detected, magnitude OK", "PASS");

            if (latencyDetected)
                return new PassAssessment(true, "VALID_LATENCY_PHASE_NOT_IMPROVED", "Latency detected, phase not improved", "FAIL");

            // No latency detected. The pass stays a valid measurement but fails. For a delayError
            // of -2.3 ms the text reads "Delay mismatch (Δ 2.30 ms)".
            return new PassAssessment(
                true,
                "VALID_DELAY_MISMATCH",
                $"Delay mismatch (Δ {Math.Abs(delayError):0.00} ms)",
                "FAIL");
        }

        /// <summary>
        /// True when at least one of the two metrics is finite. Only both being NaN or infinite
        /// counts as invalid metrics.
        /// </summary>
        private static bool HasFiniteMetrics(FirVerifyResult single)
            => double.IsFinite(single.AfterResidualRmsDeg) || double.IsFinite(single.MagnitudeAvgDeltaDb);

        /// <summary>
        /// Decides whether a pass is excluded from the medians. It uses the same order as
        /// AssessPass, with the SWEEP_FAIL marker checked first, and adds a huge-delay rule. When
        /// nothing fires, the pass keeps its existing reason code and text.
        /// </summary>
        private static (bool isOutlier, string reasonCode, string reasonText) ResolveOutlierDecision(
            FirVerifyPassResult pass,
            FirVerifySnapshot before,
            FirVerifyExportMode exportMode,
            FirVerifyMeasurementQuality? quality)
        {
            // Checked first so a capture-failed pass becomes an outlier even when quality data is
            // missing.
            if (pass.Status == "SWEEP_FAIL")
                return (true, "OUTLIER_SWEEP_FAIL", "Sweep failed");

            if (quality?.NoRef == true)
                return (true, "OUTLIER_NO_REF", "REF missing");

            if (quality?.NoMic == true)
                return (true, "OUTLIER_NO_MIC", "MIC missing");

            if (quality?.ClippingSuspected == true)
                return (true, "OUTLIER_CLIP", "Clipping suspected");

            if (!double.IsFinite(pass.DelayAfterMs))
                return (true, "OUTLIER_INVALID_DELAY", "Delay invalid");

            // Same both-must-fail rule as HasFiniteMetrics, applied to the stored pass fields.
            if (!double.IsFinite(pass.PhaseRmsAfterDeg) && !double.IsFinite(pass.MagnitudeDeltaDb))
                return (true, "OUTLIER_INVALID_METRICS", "Metrics invalid");

            // The huge-delay rule applies only when latency was not detected and the error is
            // finite. Example: expected 10 ms and measured 14.5 ms give an error of 4.5 ms, above
            // 3.0. With the before delay at 8 ms, the 6.5 ms gap is compared to the tolerance, and
            // the pass is an outlier only if the gap exceeds it. A delay close to the before delay
            // keeps its VALID_DELAY_MISMATCH label from AssessPass.
            if (!pass.LatencyDetected && double.IsFinite(pass.DelayErrorMs))
            {
                double absError = Math.Abs(pass.DelayErrorMs);
                if (absError > 3.0)
                {
                    double delayTolerance = FirVerifyEvaluator.ResolveDelayToleranceMs(exportMode, quality);
                    // Written as !(gap <= tolerance) so a NaN gap or tolerance also counts as
                    // outside the tolerance.
                    if (!(Math.Abs(pass.DelayAfterMs - before.DelayBeforeMs) <= delayTolerance))
                        return (true, "OUTLIER_DELAY_HUGE", "Delay far from expected");
                }
            }

            return (false, pass.ReasonCode, pass.ReasonText);
        }

        /// <summary>
        /// True when the absolute magnitude delta exceeds 3.0 dB or the treble delta is below -6.0
        /// dB. Non-finite values never trigger either test.
        /// </summary>
        private static bool IsSevereMagnitudeFail(FirVerifyPassResult pass)
        {
            double magDelta = pass.MagnitudeDeltaDb;
            if (double.IsFinite(magDelta) && Math.Abs(magDelta) > 3.0)
                return true;
            double treble = pass.TrebleDeltaDb;
            return double.IsFinite(treble) && treble < -6.0;
        }

        /// <summary>
        /// Marks outliers, then splits passes into a strict valid set and a looser fallback set.
        /// Medians and population spread are taken from the latency-detecting subset. Status is
        /// resolved first and then confidence from it. Export flags, warnings, recommendation,
        /// panel and the aggregated single-pass view are all derived from those two. Early exits go
        /// through BuildVerifyInvalidResult, with Low confidence and no export.
        /// </summary>
        public static FirVerifyMultiPassResult Aggregate(
            FirVerifySnapshot before,
            IReadOnlyList<FirVerifyPassResult> passes,
            int requestedPasses,
            FirVerifyExportMode exportMode,
            bool technicianModeEnabled = false,
            IReadOnlyList<FirVerifyMeasurementQuality>? measurementQualities = null)
        {
            IReadOnlyList<FirVerifyPassResult> marked = MarkOutliers(passes, before, exportMode, measurementQualities);

            // Only reached with an empty pass list. outlierRate is fixed at 1.0 here, which
            // BuildWarnings turns into the 40% warning.
            if (marked.Count == 0)
            {
                return BuildVerifyInvalidResult(
                    before,
                    marked,
                    requestedPasses,
                    completed: 0,
                    outlierRate: 1.0,
                    NoValidVerifyRecommendation,
                    FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement);
            }

            // Strict set: valid measurements that are not outliers. After MarkOutliers the second
            // test is already implied by the first.
            List<FirVerifyPassResult> validPasses = marked
                .Where(p => p.IsValidMeasurement && !p.IsOutlier)
                .ToList();

            // MarkOutliers clears IsValidMeasurement on outliers. So this set holds the
            // non-outliers that are either valid or have a finite delay.
            List<FirVerifyPassResult> fallbackValid = marked
                .Where(p => p.IsValidMeasurement || (!p.IsOutlier && double.IsFinite(p.DelayAfterMs)))
                .ToList();

            // AllChecksPass comes from FirVerifyPassResult. passCount and failCount are taken from
            // the strict set, before any fallback swap.
            int passCount = validPasses.Count(p => p.AllChecksPass);
            int failCount = validPasses.Count - passCount;
            // validCount counts every marked pass, outliers included. It is the denominator of
            // outlierRate and is reported as CompletedPasses.
            int validCount = marked.Count;
            int latencyDetectedCount = validPasses.Count(p => p.LatencyDetected);

            List<FirVerifyPassResult> latencyPasses = validPasses
                .Where(p => p.LatencyDetected)
                .ToList();

            // Medians use only latency-detecting passes when those make up at least half of the
            // strict set, rounded up; otherwise all strict passes are used. Example: 5 valid
            // passes need 3, so with only 2 latency passes the medians use all 5. With no strict
            // passes the set stays empty.
            if (latencyPasses.Count < Math.Max(1, (validPasses.Count + 1) / 2))
                latencyPasses = validPasses;

            // Each metric is filtered for finite values on its own. The arrays can differ in
            // length, and one NaN metric does not drop a pass from the other medians.
            double[] delays = latencyPasses.Select(p => p.DelayAfterMs).Where(double.IsFinite).ToArray();
            double[] phases = latencyPasses.Select(p => p.PhaseRmsAfterDeg).Where(double.IsFinite).ToArray();
            double[] improvements = latencyPasses.Select(p => p.PhaseImprovementPercent).Where(double.IsFinite).ToArray();
            double[] mags = latencyPasses.Select(p => p.MagnitudeDeltaDb).Where(double.IsFinite).ToArray();
            double[] trebles = latencyPasses.Where(p => double.IsFinite(p.TrebleDeltaDb)).Select(p => p.TrebleDeltaDb).ToArray();

            double medianDelay = Median(delays);
            double medianPhase = Median(phases);
            double medianImprovement = Median(improvements);
            double medianMag = Median(mags);
            double medianTreble = Median(trebles);
            // Population standard deviation over the same delays. With fewer than two values it is
            // 0, which satisfies every delay-spread threshold.
            double delayStd = StdDev(delays);
            double phaseStd = StdDev(phases);

            // Example: 2 outliers among 5 marked passes give 0.4, which is at the threshold but
            // not above it.
            double outlierRate = validCount > 0 ? marked.Count(p => p.IsOutlier) / (double)validCount : 1.0;
            int latencyPassCount = latencyPasses.Count(p => p.AllChecksPass);
            // Share of all-checks passes within the median set. 3 of 5 gives 0.60, exactly the
            // medium pass rate.
            double latencyValidPassRate = latencyPasses.Count > 0 ? latencyPassCount / (double)latencyPasses.Count : 0.0;

            // No non-outlier pass is valid or has a finite delay, so nothing can be aggregated.
            if (validCount > 0 && fallbackValid.Count == 0)
            {
                return BuildVerifyInvalidResult(
                    before,
                    marked,
                    requestedPasses,
                    validCount,
                    outlierRate,
                    NoValidVerifyRecommendation,
                    FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement);
            }

            // When the strict set is empty, the fallback set is used from here on. The medians,
            // latencyDetectedCount and passCount above were already computed from the strict set
            // and are not recomputed.
            if (validCount > 0 && validPasses.Count == 0 && fallbackValid.Count > 0)
            {
                validPasses = fallbackValid;
            }

            if (validCount > 0 && validPasses.Count == 0)
            {
                return BuildVerifyInvalidResult(
                    before,
                    marked,
                    requestedPasses,
                    validCount,
                    outlierRate,
                    NoValidVerifyRecommendation,
                    FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement);
            }

            // Phase counts as available only when both the RMS median and the improvement median
            // are finite.
            bool hasFinitePhaseMetrics = double.IsFinite(medianPhase) && double.IsFinite(medianImprovement);
            bool hasFiniteMagnitudeMetrics = double.IsFinite(medianMag);
            bool hasFiniteDelayMetrics = double.IsFinite(medianDelay);

            // This exit keeps the default VerifyInvalid status rather than
            // VerifyInvalidNoMeasurement, because passes exist but none gave a finite median.
            if (!hasFinitePhaseMetrics && !hasFiniteMagnitudeMetrics && !hasFiniteDelayMetrics)
            {
                return BuildVerifyInvalidResult(
                    before,
                    marked,
                    requestedPasses,
                    validCount,
                    outlierRate,
                    NoValidVerifyRecommendation);
            }

            // magnitudeFail needs a finite median magnitude. magnitudePassOnMedian also counts a
            // NaN median as a pass, so with a NaN median both are false-free: no fail, and pass is
            // true.
            bool magnitudeFail = IsMagnitudeFailOnMedian(before, validPasses.Count, medianMag, medianTreble);
            bool magnitudePassOnMedian = !magnitudeFail
                && (!hasFiniteMagnitudeMetrics
                    || EvaluateMedianMagnitudePassWhenFinite(before, medianMag, medianTreble));

            FirVerifyMultiPassStatus status;
            // When the snapshot does not expect phase improvement, only delay matters. A majority
            // of DelayPass (2 of 3, 3 of 5) gives LatencyVerified, and anything less gives delay
            // mismatch. Otherwise, no latency in any strict pass means FIR not active, a failing
            // median magnitude means MagnitudeChanged, and the rest goes to
            // ResolveMultiPassStatus.
            if (!before.ExpectPhaseImprovement)
            {
                int delayPassCount = validPasses.Count(p => p.DelayPass);
                status = validPasses.Count > 0 && delayPassCount >= Math.Max(1, (validPasses.Count + 1) / 2)
                    ? FirVerifyMultiPassStatus.LatencyVerified
                    : FirVerifyMultiPassStatus.FirNotActiveDelayMismatch;
            }
            else if (latencyDetectedCount == 0)
            {
                status = FirVerifyMultiPassStatus.FirNotActiveDelayMismatch;
            }
            else if (magnitudeFail)
            {
                status = FirVerifyMultiPassStatus.MagnitudeChanged;
            }
            else
            {
                // Arguments go in parameter order. latencyPassCount is passed as passCount, the
                // working set size as validCount, all marked passes as completed, and the
                // median-set pass rate as validPassRate. magnitudeFail is always false on this
                // branch.
                status = ResolveMultiPassStatus(
                    latencyPassCount,
                    validPasses.Count,
                    validCount,
                    latencyDetectedCount,
                    magnitudeFail,
                    hasFinitePhaseMetrics,
                    medianImprovement,
                    delayStd,
                    outlierRate,
                    latencyValidPassRate,
                    hasFiniteDelayMetrics);
            }

            // Confidence reads the status just chosen, so status must be resolved first.
            FirVerifyConfidenceLevel confidence = ResolveConfidence(
                status,
                requestedPasses,
                validPasses.Count,
                latencyPassCount,
                latencyValidPassRate,
                medianImprovement,
                magnitudePassOnMedian,
                delayStd,
                outlierRate);

            // Warnings read all marked passes, not just the working set.
            IReadOnlyList<string> warnings = BuildWarnings(marked, delayStd, outlierRate);
            // Customer export uses passCount from the strict set, while confidence uses the pass
            // count of the latency median set.
            bool customerAllowed = ResolveCustomerPresetPackAllowed(confidence, status, requestedPasses, passCount, magnitudePassOnMedian);
            bool technicianAllowed = ResolveTechnicianPresetPackAllowed(confidence, status, magnitudePassOnMedian);

            string recommendation = BuildRecommendation(confidence, status, passCount, validCount, delayStd, magnitudeFail);
            string panel = BuildMultiPassPanel(
                before,
                marked,
                status,
                confidence,
                medianDelay,
                delayStd,
                medianPhase,
                medianImprovement,
                medianMag,
                medianTreble,
                passCount,
                validPasses.Count);

            // FirVerifyStrongerRebuildPolicy decides whether the panel gets its health checklist.
            // The last argument means magnitude passes on the median with no magnitude fail.
            if (FirVerifyStrongerRebuildPolicy.ShouldOfferStrongerFirRetry(
                    status,
                    latencyDetectedCount,
                    validPasses.Count,
                    medianImprovement,
                    magnitudePassOnMedian && !magnitudeFail))
            {
                panel += Environment.NewLine + Environment.NewLine
                    + FirVerifyStrongerRebuildPolicy.FormatHealthChecklist(medianImprovement);
            }

            // Overrides the text from BuildRecommendation for this status when magnitude is fine,
            // so this assignment must stay after that call.
            if (status == FirVerifyMultiPassStatus.FirActivePhaseNotImproved
                && magnitudePassOnMedian && !magnitudeFail)
            {
                recommendation =
                    "DALVEVO FIR is active and magnitude is safe, but phase did not improve. " +
                    "Rebuild with stronger FIR: try 1024 taps or narrower region.";
            }

            // Built last so it carries the final recommendation and panel text, including any
            // override or checklist added above.
            FirVerifyResult aggregatedView = BuildAggregatedSinglePassView(
                before,
                status,
                medianDelay,
                medianPhase,
                medianImprovement,
                medianMag,
                medianTreble,
                magnitudePassOnMedian,
                confidence,
                passCount,
                validPasses,
                recommendation,
                panel);

            // CompletedPasses is every marked pass, and ValidPasses is the working set after any
            // fallback swap.
            return new FirVerifyMultiPassResult
            {
                RequestedPasses = requestedPasses,
                CompletedPasses = validCount,
                ValidPasses = validPasses.Count,
                PassCount = passCount,
                FailCount = failCount,
                MedianDelayAfterMs = medianDelay,
                MedianPhaseRmsAfterDeg = medianPhase,
                MedianPhaseImprovementPercent = medianImprovement,
                MedianMagnitudeDeltaDb = medianMag,
                MedianTrebleDeltaDb = medianTreble,
                DelayStdDevMs = delayStd,
                PhaseRmsStdDevDeg = phaseStd,
                Confidence = confidence,
                Status = status,
                ConfidenceLabel = FormatConfidenceLabel(confidence),
                CustomerPresetPackAllowed = customerAllowed,
                TechnicianPresetPackAllowed = technicianAllowed,
                Recommendation = recommendation,
                SummaryPanelText = panel,
                Warnings = warnings,
                Passes = marked,
                AggregatedSinglePassView = aggregatedView
            };
        }

        /// <summary>
        /// Customer permission alone is enough, while technician permission counts only when
        /// technician mode is on. A null result gives false.
        /// </summary>
        public static bool CanExportVerifiedPresetPack(FirVerifyMultiPassResult result, bool technicianModeEnabled)
        {
            return result is not null
                && (result.CustomerPresetPackAllowed
                    || (result.TechnicianPresetPackAllowed && technicianModeEnabled));
        }

        /// <summary>
        /// Returns false for an empty set or a non-finite median, so missing magnitude data never
        /// reports a magnitude failure. Otherwise it negates the median check.
        /// </summary>
        private static bool IsMagnitudeFailOnMedian(
            FirVerifySnapshot before,
            int validCount,
            double medianMagDelta,
            double medianTrebleDelta)
        {
            if (validCount < 1 || !double.IsFinite(medianMagDelta))
                return false;

            return !EvaluateMedianMagnitudePassWhenFinite(before, medianMagDelta, medianTrebleDelta);
        }

        /// <summary>
        /// Fails when the absolute median magnitude delta exceeds 1.5, or when RegionHighHz is
        /// below 2000 and the median treble delta is below -6.0. Example: a median of 0.8 with
        /// treble at -7.0 fails only for a region ending under 2000 Hz. A NaN treble never fails.
        /// </summary>
        private static bool EvaluateMedianMagnitudePassWhenFinite(
            FirVerifySnapshot before,
            double medianMagDelta,
            double medianTrebleDelta)
        {
            if (Math.Abs(medianMagDelta) > OutlierDelayMedianDeltaMs)
                return false;

            if (before.RegionHighHz < 2000 && double.IsFinite(medianTrebleDelta) && medianTrebleDelta < -6.0)
                return false;

            return true;
        }

        /// <summary>
        /// Status ladder for the phase-expected case; the first match wins. FirWorking needs good
        /// median improvement and pass rate. Next, phase-not-improved applies when every pass
        /// detected latency, none passed and delay is steady. Then high delay spread or outlier
        /// rate gives unstable, and any phase or delay median gives phase-not-improved. Example: 3
        /// of 5 passing with 18% median improvement gives FirWorking.
        /// </summary>
        private static FirVerifyMultiPassStatus ResolveMultiPassStatus(
            int passCount,
            int validCount,
            int completed,
            int latencyDetectedCount,
            bool magnitudeFail,
            bool hasFinitePhaseMetrics,
            double medianImprovement,
            double delayStd,
            double outlierRate,
            double validPassRate,
            bool hasFiniteDelayMetrics)
        {
            if (validCount == 0)
                return FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement;

            if (latencyDetectedCount == 0)
                return FirVerifyMultiPassStatus.FirNotActiveDelayMismatch;

            if (hasFinitePhaseMetrics && passCount >= 1 && medianImprovement >= MediumConfidenceImprovementPercent
                && validPassRate >= MediumConfidencePassRate)
            {
                return FirVerifyMultiPassStatus.FirWorking;
            }

            // latencyDetectedCount >= validCount means every pass of the working set detected
            // latency.
            if (latencyDetectedCount >= validCount && passCount == 0 && hasFiniteDelayMetrics
                && delayStd <= MediumConfidenceDelayStdDevMs && outlierRate <= OutlierRateUnstableThreshold)
            {
                return FirVerifyMultiPassStatus.FirActivePhaseNotImproved;
            }

            if (delayStd > MediumConfidenceDelayStdDevMs || outlierRate > OutlierRateUnstableThreshold)
                return FirVerifyMultiPassStatus.FirActiveUnstable;

            if (hasFinitePhaseMetrics || hasFiniteDelayMetrics)
                return FirVerifyMultiPassStatus.FirActivePhaseNotImproved;

            return FirVerifyMultiPassStatus.FirActiveUnstable;
        }

        /// <summary>
        /// Checks run in order and the first match wins. Invalid, magnitude and not-active statuses
        /// are Low. Phase-not-improved is Medium only with delay spread up to 1.0 ms. One requested
        /// pass is Low. Too few valid passes, too many outliers or spread over 1.0 ms give
        /// Unstable. Only then are the High and Medium threshold sets tried.
        /// </summary>
        private static FirVerifyConfidenceLevel ResolveConfidence(
            FirVerifyMultiPassStatus status,
            int requestedPasses,
            int validCount,
            int passCount,
            double validPassRate,
            double medianImprovement,
            bool magnitudePassOnMedian,
            double delayStd,
            double outlierRate)
        {
            if (status == FirVerifyMultiPassStatus.VerifyInvalid
                || status == FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement)
            {
                return FirVerifyConfidenceLevel.Low;
            }

            if (status == FirVerifyMultiPassStatus.MagnitudeChanged
                || status == FirVerifyMultiPassStatus.FirNotActiveDelayMismatch)
            {
                return FirVerifyConfidenceLevel.Low;
            }

            if (status == FirVerifyMultiPassStatus.FirActivePhaseNotImproved)
            {
                return delayStd <= MediumConfidenceDelayStdDevMs
                    ? FirVerifyConfidenceLevel.Medium
                    : FirVerifyConfidenceLevel.Low;
            }

            if (requestedPasses <= 1)
                return FirVerifyConfidenceLevel.Low;

            // Five or more requested passes need 3 valid ones, and fewer need 2. High also needs 4
            // or 2 all-checks passes respectively.
            int minValidPasses = requestedPasses >= 5 ? 3 : 2;
            if (validCount < minValidPasses || outlierRate > OutlierRateUnstableThreshold)
                return FirVerifyConfidenceLevel.Unstable;

            if (delayStd > MediumConfidenceDelayStdDevMs)
                return FirVerifyConfidenceLevel.Unstable;

            // Example: 5 requested, 4 of 5 latency passes fully passing (0.80), 25% median
            // improvement, magnitude OK and 0.3 ms spread give High. With 18% improvement the same
            // run falls to Medium.
            if (validPassRate >= HighConfidencePassRate
                && medianImprovement >= HighConfidenceImprovementPercent
                && magnitudePassOnMedian
                && delayStd <= HighConfidenceDelayStdDevMs)
            {
                // Falling short of this pass count drops through to the Medium checks instead of
                // returning.
                int minPasses = requestedPasses >= 5 ? 4 : 2;
                if (passCount >= minPasses)
                    return FirVerifyConfidenceLevel.High;
            }

            if (validPassRate >= MediumConfidencePassRate
                && medianImprovement >= MediumConfidenceImprovementPercent
                && magnitudePassOnMedian
                && delayStd <= MediumConfidenceDelayStdDevMs)
            {
                return FirVerifyConfidenceLevel.Medium;
            }

            // Reached only when neither threshold set holds.
            if (status == FirVerifyMultiPassStatus.UnstableVerify
                || status == FirVerifyMultiPassStatus.FirActiveUnstable)
            {
                return FirVerifyConfidenceLevel.Unstable;
            }

            return FirVerifyConfidenceLevel.Low;
        }

        /// <summary>
        /// Needs High confidence, a passing median magnitude and no rejected status. It also needs
        /// enough fully passing sweeps: 4 when 5 or more were requested, and 3 when 3 or 4 were
        /// requested. With fewer than 3 requested it is never allowed.
        /// </summary>
        private static bool ResolveCustomerPresetPackAllowed(
            FirVerifyConfidenceLevel confidence,
            FirVerifyMultiPassStatus status,
            int requestedPasses,
            int passCount,
            bool magnitudePassOnMedian)
        {
            if (status is FirVerifyMultiPassStatus.MagnitudeChanged
                or FirVerifyMultiPassStatus.FirNotActiveDelayMismatch
                or FirVerifyMultiPassStatus.VerifyInvalid
                or FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement)
            {
                return false;
            }

            if (!magnitudePassOnMedian)
                return false;

            return confidence == FirVerifyConfidenceLevel.High
                && (requestedPasses >= 5 ? passCount >= 4 : requestedPasses >= 3 ? passCount >= 3 : false);
        }

        /// <summary>
        /// Allowed only for FirWorking with High or Medium confidence and a passing median
        /// magnitude. The earlier checks just return false early.
        /// </summary>
        private static bool ResolveTechnicianPresetPackAllowed(
            FirVerifyConfidenceLevel confidence,
            FirVerifyMultiPassStatus status,
            bool magnitudePassOnMedian)
        {
            if (status is FirVerifyMultiPassStatus.VerifyInvalid
                or FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement
                || !magnitudePassOnMedian)
            {
                return false;
            }

            if (status == FirVerifyMultiPassStatus.MagnitudeChanged)
                return false;

            return (confidence == FirVerifyConfidenceLevel.High
                    || confidence == FirVerifyConfidenceLevel.Medium)
                && status == FirVerifyMultiPassStatus.FirWorking;
        }

        /// <summary>
        /// First match wins. Invalid statuses come first, then three statuses reuse
        /// FirVerifyEvaluator texts, then magnitude, delay spread, high confidence, medium or
        /// unstable, and a weak pass share. Example: with 5 completed, High needs 4 passing for the
        /// high-confidence text, while 2 or fewer (5 / 2 = 2 in integer division) gives the
        /// not-stable text.
        /// </summary>
        private static string BuildRecommendation(
            FirVerifyConfidenceLevel confidence,
            FirVerifyMultiPassStatus status,
            int passCount,
            int completed,
            double delayStd,
            bool magnitudeFail)
        {
            if (status == FirVerifyMultiPassStatus.VerifyInvalid
                || status == FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement)
            {
                return NoValidVerifyRecommendation;
            }

            if (status == FirVerifyMultiPassStatus.FirNotActiveDelayMismatch)
            {
                return FirVerifyEvaluator.BuildRecommendation(FirVerifyOverallStatus.FirNotActiveDelayMismatch);
            }

            if (status == FirVerifyMultiPassStatus.FirActivePhaseNotImproved)
            {
                return FirVerifyEvaluator.BuildRecommendation(FirVerifyOverallStatus.FirActivePhaseNotImproved);
            }

            if (status == FirVerifyMultiPassStatus.FirActiveUnstable)
            {
                return FirVerifyEvaluator.BuildRecommendation(FirVerifyOverallStatus.FirActiveUnstable);
            }

            if (magnitudeFail || status == FirVerifyMultiPassStatus.MagnitudeChanged)
                return "Magnitude changed. Do not use this FIR as customer preset.";

            if (delayStd > MediumConfidenceDelayStdDevMs)
                return "Delay is unstable. Check REF/MIC routing or acoustic reflection.";

            if (confidence == FirVerifyConfidenceLevel.High && passCount >= completed - 1)
                return "FIR verified with high confidence. You may export customer preset pack.";

            if (confidence == FirVerifyConfidenceLevel.Medium
                || status == FirVerifyMultiPassStatus.UnstableVerify
                || status == FirVerifyMultiPassStatus.FirActiveUnstable)
            {
                return "FIR is working but verification is unstable. Keep mic fixed and repeat confidence verify.";
            }

            if (passCount <= completed / 2)
                return "FIR effect is not stable. Check delay, routing, mic position, or choose a narrower region.";

            // Remaining cases map FirWorking to its evaluator text and every other status to the
            // phase-not-improved text.
            return FirVerifyEvaluator.BuildRecommendation(status == FirVerifyMultiPassStatus.FirWorking
                ? FirVerifyOverallStatus.FirWorking
                : FirVerifyOverallStatus.PhaseNotImproved);
        }

        /// <summary>
        /// Each warning is checked on its own, so up to three can appear. The outlier-rate warning
        /// and the excluded-outlier note can both come from the same outliers.
        /// </summary>
        private static IReadOnlyList<string> BuildWarnings(
            IReadOnlyList<FirVerifyPassResult> passes,
            double delayStd,
            double outlierRate)
        {
            List<string> warnings = new();

            if (outlierRate > OutlierRateUnstableThreshold)
                warnings.Add("More than 40% of verify sweeps were rejected as outliers.");

            if (delayStd > MediumConfidenceDelayStdDevMs)
                warnings.Add("Delay varied too much between verify sweeps.");

            if (passes.Any(p => p.IsOutlier))
                warnings.Add("Outlier sweeps were excluded from median metrics.");

            return warnings;
        }

        /// <summary>
        /// Builds the text shown to the user: a title, one line per pass (outliers always labelled
        /// OUTLIER), then status, confidence and metric lines, with non-finite values printed as a
        /// dash. The invalid statuses get their own title, always show the treble line and end with
        /// NoValidVerifyPanelMessage.
        /// </summary>
        private static string BuildMultiPassPanel(
            FirVerifySnapshot before,
            IReadOnlyList<FirVerifyPassResult> passes,
            FirVerifyMultiPassStatus status,
            FirVerifyConfidenceLevel confidence,
            double medianDelay,
            double delayStd,
            double medianPhaseRms,
            double medianImprovement,
            double medianMag,
            double medianTreble,
            int passCount,
            int validCount)
        {
            StringBuilder sb = new();
            bool verifyInvalid = status == FirVerifyMultiPassStatus.VerifyInvalid
                || status == FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement;

            if (verifyInvalid)
                sb.AppendLine(FormatVerifyInvalidTitle(confidence));
            else
                sb.AppendLine("FIR VERIFY — MULTI PASS");

            sb.AppendLine("Passes:");

            foreach (FirVerifyPassResult pass in passes)
            {
                string statusText = pass.IsOutlier ? "OUTLIER" : pass.Status;
                string reason = string.IsNullOrWhiteSpace(pass.ReasonText) ? "—" : pass.ReasonText;
                sb.AppendLine(CultureInfo.InvariantCulture, $"{pass.PassIndex}: {statusText} — {reason}");
            }

            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"Result: {FormatMultiPassStatusLabel(status)}");
            // Shortens the label for the panel, so HIGH CONFIDENCE becomes HIGH and UNSTABLE
            // VERIFY becomes UNSTABLE.
            sb.AppendLine(CultureInfo.InvariantCulture, $"Confidence: {FormatConfidenceLabel(confidence).Replace(" CONFIDENCE", string.Empty).Replace(" VERIFY", string.Empty)}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Delay expected: {before.ExpectedDelayAfterMs:0.00} ms");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Delay median: {FormatMetricMs(medianDelay)}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Delay std: {FormatMetricMs(delayStd, zeroIsDash: false)}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Phase before RMS: {before.BeforeResidualRmsDeg:0.0}°");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Phase after median RMS: {FormatMetricDeg(medianPhaseRms)}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Improvement median: {FormatMetricPercent(medianImprovement)}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Magnitude delta median: {FormatMetricDb(medianMag)}");
            if (double.IsFinite(medianTreble) || verifyInvalid)
                sb.AppendLine(CultureInfo.InvariantCulture, $"Treble delta median: {FormatMetricDb(medianTreble)}");
            // Both counts come from the caller. Aggregate shows strict-set passes over the working
            // set size, and invalid results show 0/0.
            sb.AppendLine(CultureInfo.InvariantCulture, $"Valid passes: {passCount}/{validCount}");

            if (verifyInvalid)
                sb.AppendLine().Append(NoValidVerifyPanelMessage);

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Non-finite values print as a dash instead of NaN or Infinity; the three helpers below
        /// follow the same rule.
        /// </summary>
        private static string FormatMetricMs(double value, bool zeroIsDash = true)
            => double.IsFinite(value) ? $"{value:0.00} ms" : "—";

        private static string FormatMetricDeg(double value)
            => double.IsFinite(value) ? $"{value:0.0}°" : "—";

        private static string FormatMetricPercent(double value)
            => double.IsFinite(value) ? $"{value:0.0}%" : "—";

        private static string FormatMetricDb(double value)
            => double.IsFinite(value) ? $"{value:0.0} dB" : "—";

        /// <summary>
        /// Any value without its own arm, Low included, gives LOW CONFIDENCE.
        /// </summary>
        public static string FormatConfidenceLabel(FirVerifyConfidenceLevel confidence)
            => confidence switch
            {
                FirVerifyConfidenceLevel.High => "HIGH CONFIDENCE",
                FirVerifyConfidenceLevel.Medium => "MEDIUM CONFIDENCE",
                FirVerifyConfidenceLevel.Unstable => "UNSTABLE VERIFY",
                _ => "LOW CONFIDENCE"
            };

        /// <summary>
        /// Statuses without an arm here print as NOT IMPROVED.
        /// </summary>
        public static string FormatMultiPassStatusLabel(FirVerifyMultiPassStatus status)
            => status switch
            {
                FirVerifyMultiPassStatus.FirWorking => "FIR WORKING",
                FirVerifyMultiPassStatus.LatencyVerified => "LATENCY VERIFIED",
                FirVerifyMultiPassStatus.UnstableVerify => "UNSTABLE",
                FirVerifyMultiPassStatus.MagnitudeChanged => "MAGNITUDE CHANGED",
                FirVerifyMultiPassStatus.VerifyInvalid => "VERIFY INVALID",
                FirVerifyMultiPassStatus.FirActivePhaseNotImproved => "FIR ACTIVE — PHASE NOT IMPROVED",
                FirVerifyMultiPassStatus.FirActiveUnstable => "FIR ACTIVE — UNSTABLE",
                FirVerifyMultiPassStatus.FirNotActiveDelayMismatch => "FIR NOT ACTIVE — DELAY MISMATCH",
                FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement => "VERIFY INVALID — NO MEASUREMENT",
                _ => "NOT IMPROVED"
            };

        public static string FormatVerifyInvalidTitle(FirVerifyConfidenceLevel confidence)
            => $"VERIFY INVALID — {FormatConfidenceLabel(confidence)}";

        /// <summary>
        /// Common early exit for Aggregate, with Low confidence, zero counts, NaN medians, zero
        /// spreads and both export flags off. Warnings get a delay spread of 0, so only outlier
        /// warnings can appear, plus a note when every pass was an outlier. The panel and
        /// single-pass view use the same NaN values, so they show dashes and fail every check.
        /// </summary>
        private static FirVerifyMultiPassResult BuildVerifyInvalidResult(
            FirVerifySnapshot before,
            IReadOnlyList<FirVerifyPassResult> marked,
            int requestedPasses,
            int completed,
            double outlierRate,
            string recommendation,
            FirVerifyMultiPassStatus status = FirVerifyMultiPassStatus.VerifyInvalid)
        {
            FirVerifyConfidenceLevel confidence = FirVerifyConfidenceLevel.Low;
            IReadOnlyList<string> warnings = BuildWarnings(marked, 0, outlierRate);
            // Guarded by the count because All is true on an empty list.
            if (marked.Count > 0 && marked.All(p => p.IsOutlier))
                warnings = warnings.Concat(new[] { "All verify passes were rejected as outliers." }).ToList();

            string panel = BuildMultiPassPanel(
                before,
                marked,
                status,
                confidence,
                double.NaN,
                0,
                double.NaN,
                double.NaN,
                double.NaN,
                double.NaN,
                0,
                0);

            FirVerifyResult aggregatedView = BuildAggregatedSinglePassView(
                before,
                status,
                double.NaN,
                double.NaN,
                double.NaN,
                double.NaN,
                double.NaN,
                magnitudePassOnMedian: false,
                confidence,
                0,
                Array.Empty<FirVerifyPassResult>(),
                recommendation,
                panel);

            return new FirVerifyMultiPassResult
            {
                RequestedPasses = requestedPasses,
                CompletedPasses = completed,
                ValidPasses = 0,
                PassCount = 0,
                FailCount = 0,
                MedianDelayAfterMs = double.NaN,
                MedianPhaseRmsAfterDeg = double.NaN,
                MedianPhaseImprovementPercent = double.NaN,
                MedianMagnitudeDeltaDb = double.NaN,
                MedianTrebleDeltaDb = double.NaN,
                DelayStdDevMs = 0,
                PhaseRmsStdDevDeg = 0,
                Confidence = confidence,
                Status = status,
                ConfidenceLabel = FormatConfidenceLabel(confidence),
                CustomerPresetPackAllowed = false,
                TechnicianPresetPackAllowed = false,
                Recommendation = recommendation,
                SummaryPanelText = panel,
                Warnings = warnings,
                Passes = marked,
                AggregatedSinglePassView = aggregatedView
            };
        }

        /// <summary>
        /// Maps the multi-pass outcome onto the single-pass FirVerifyResult shape. UnstableVerify
        /// becomes RoutingCheckNeeded, and unmapped statuses become PhaseNotImproved. The phase
        /// check passes only for FirWorking. VerifyPass additionally needs High or Medium
        /// confidence, a passing median magnitude and a valid status. Fields a median cannot
        /// supply, such as the magnitude extremes and the own-baseline residual, are NaN.
        /// </summary>
        private static FirVerifyResult BuildAggregatedSinglePassView(
            FirVerifySnapshot before,
            FirVerifyMultiPassStatus status,
            double medianDelay,
            double medianPhaseRms,
            double medianImprovement,
            double medianMag,
            double medianTreble,
            bool magnitudePassOnMedian,
            FirVerifyConfidenceLevel confidence,
            int passCount,
            IReadOnlyList<FirVerifyPassResult> validPasses,
            string recommendation,
            string panel)
        {
            FirVerifyOverallStatus overall = status switch
            {
                FirVerifyMultiPassStatus.FirWorking => FirVerifyOverallStatus.FirWorking,
                FirVerifyMultiPassStatus.LatencyVerified => FirVerifyOverallStatus.LatencyVerified,
                FirVerifyMultiPassStatus.MagnitudeChanged => FirVerifyOverallStatus.MagnitudeChanged,
                FirVerifyMultiPassStatus.UnstableVerify => FirVerifyOverallStatus.RoutingCheckNeeded,
                FirVerifyMultiPassStatus.VerifyInvalid => FirVerifyOverallStatus.VerifyInvalid,
                FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement => FirVerifyOverallStatus.VerifyInvalidNoMeasurement,
                FirVerifyMultiPassStatus.FirActivePhaseNotImproved => FirVerifyOverallStatus.FirActivePhaseNotImproved,
                FirVerifyMultiPassStatus.FirActiveUnstable => FirVerifyOverallStatus.FirActiveUnstable,
                FirVerifyMultiPassStatus.FirNotActiveDelayMismatch => FirVerifyOverallStatus.FirNotActiveDelayMismatch,
                _ => FirVerifyOverallStatus.PhaseNotImproved
            };

            // Passes when the passes with DelayPass or LatencyDetected number at least passCount;
            // for example, 4 such passes against a passCount of 3 pass. An empty set is always
            // false.
            bool delayPass = validPasses.Count > 0 && validPasses.Count(p => p.DelayPass || p.LatencyDetected) >= passCount;
            bool phasePass = status == FirVerifyMultiPassStatus.FirWorking;
            bool magPass = magnitudePassOnMedian;

            bool verifyInvalid = status is FirVerifyMultiPassStatus.VerifyInvalid
                or FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement;
            bool verifyPass = !verifyInvalid
                && confidence is FirVerifyConfidenceLevel.High or FirVerifyConfidenceLevel.Medium
                && status == FirVerifyMultiPassStatus.FirWorking
                && magPass;

            // StrongPhasePass needs a median improvement of at least 40% and is false for NaN.
            // ImprovementDeg is the before RMS minus the median after RMS, and is NaN when that
            // median is missing. AfterMaxAbsDeg holds the largest phase RMS among non-outlier
            // passes, or NaN when there are none.
            return new FirVerifyResult
            {
                Status = overall,
                VerifyPass = verifyPass,
                DelayVerificationPass = delayPass,
                PhaseVerificationPass = phasePass,
                MagnitudeVerificationPass = magPass,
                StrongPhasePass = medianImprovement >= 40.0,
                MeasuredDelayAfterMs = medianDelay,
                AfterResidualRmsDeg = medianPhaseRms,
                AfterMaxAbsDeg = validPasses.Count > 0
                    ? validPasses.Where(p => !p.IsOutlier).Select(p => p.PhaseRmsAfterDeg).DefaultIfEmpty(double.NaN).Max()
                    : double.NaN,
                ImprovementDeg = before.BeforeResidualRmsDeg - medianPhaseRms,
                ImprovementPercent = medianImprovement,
                MagnitudeAvgDeltaDb = medianMag,
                MagnitudeMaxBoostDb = double.NaN,
                MagnitudeMaxCutDb = double.NaN,
                TrebleDeltaDb = medianTreble,
                Recommendation = recommendation,
                SummaryPanelText = panel,
                AfterResidualRmsAgainstBeforeBaselineDeg = medianPhaseRms,
                AfterResidualRmsWithOwnBaselineDeg = double.NaN,
                ImprovementAgainstBeforeTargetPercent = medianImprovement
            };
        }

        /// <summary>
        /// Ignores NaN and infinite values and returns NaN when none are finite. For an even count
        /// it averages the two middle values: {7, 1, 5, 3} sorts to {1, 3, 5, 7} and gives (3 + 5)
        /// / 2 = 4.
        /// </summary>
        public static double Median(IReadOnlyList<double> values)
        {
            double[] sorted = values.Where(double.IsFinite).OrderBy(v => v).ToArray();
            if (sorted.Length == 0)
                return double.NaN;

            int mid = sorted.Length / 2;
            return sorted.Length % 2 == 1
                ? sorted[mid]
                : (sorted[mid - 1] + sorted[mid]) / 2.0;
        }

        /// <summary>
        /// Population standard deviation (divides by N, not N - 1) over finite values only, and
        /// fewer than two finite values give 0. Example: {1, 3} has mean 2, variance (1 + 1) / 2 =
        /// 1 and result 1.
        /// </summary>
        public static double StdDev(IReadOnlyList<double> values)
        {
            double[] finite = values.Where(double.IsFinite).ToArray();
            if (finite.Length < 2)
                return 0;

            double mean = finite.Average();
            double variance = finite.Sum(v => (v - mean) * (v - mean)) / finite.Length;
            return Math.Sqrt(variance);
        }
    }
}
