/*
 * Estimates the delay and polarity that best line up a SUB capture's phase with a FULL capture's
 * over a chosen band, and phrases the result as delay advice. Analyze resamples both captures onto
 * shared bins and keeps bins that are loud and coherent in both. It scores candidate delays on a
 * coarse grid for normal and inverted polarity, then refines around each best one. An external
 * policy picks the winner, and confidence and tier decide whether it is reported. All scoring goes
 * through EvaluateCandidate, which applies the shift and inversion to the sub only and turns
 * robust phase-error statistics into a 0..1 score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Alignment;

/// <summary>FULL vs SUB phase alignment — new pipeline (smooth path + robust cost + confidence tiers).</summary>
public static class FullSubPhaseAlignService
{
    #region Constants

    /// <summary>
    /// The coarse grid over the default ±20 ms range is 801 delays at 0.05 ms spacing; refinement
    /// then steps 0.002 ms.
    /// </summary>
    public const double CoarseStepMs = 0.05;
    public const double FineStepMs = 0.002;
    public const double DefaultSearchMinMs = -20.0;
    public const double DefaultSearchMaxMs = 20.0;
    public const double ExpandedSearchMinMs = -40.0;
    public const double ExpandedSearchMaxMs = 40.0;
    /// <summary>
    /// Bins more than 18 dB below either capture's own in-band peak are dropped, and the overlap
    /// weight falls linearly to zero at this floor.
    /// </summary>
    public const double MagFloorDbBelowPeak = 18.0;

    // Weighted cost (sums ≤ 1).
    public const double WMean = 0.5;
    public const double WMedian = 0.2;
    public const double WP75 = 0.15;
    public const double WTrend = 0.1;
    public const double WCoverage = 0.05;

    #endregion

    #region Public API

    /// <summary>
    /// Every early exit returns a Fail result carrying only an error key and the band, so callers
    /// must check Success before reading any other field.
    /// </summary>
    public static FullSubPhaseAlignResult Analyze(
        MeasurementSnapshot full,
        MeasurementSnapshot sub,
        FullSubPhaseAlignSelection selection,
        PhaseCompensationConvention? conventionOverride = null)
    {
        if (full.PhaseFrequenciesHz is null || full.PhaseDegrees is null ||
            sub.PhaseFrequenciesHz is null || sub.PhaseDegrees is null)
            return Fail("FullSubAlign_Err_InsufficientPhase", selection);

        // The convention comes from the override if given, else the FULL capture's locked
        // convention, else the SUB's, else AddDelayPhase.
        var convention = conventionOverride
            ?? full.NoiseTfLockedPhaseConventionAtCapture
            ?? sub.NoiseTfLockedPhaseConventionAtCapture
            ?? PhaseCompensationConvention.AddDelayPhase;

        var fullMag = full.MagnitudeDb;
        var subMag = sub.MagnitudeDb;
        if (fullMag.Length == 0 || subMag.Length == 0)
            return Fail("FullSubAlign_Err_InsufficientPhase", selection);

        var samples = PhaseBandResampler.ResamplePair(
            full.PhaseFrequenciesHz, full.PhaseDegrees, fullMag, full.CoherenceGamma2,
            sub.PhaseFrequenciesHz, sub.PhaseDegrees, subMag, sub.CoherenceGamma2,
            selection.LowHz, selection.HighHz);

        // Fewer than five resampled bins, or fewer than five bins that survive the magnitude and
        // coherence filters, is too little data to rank delays.
        if (samples.Length < 5)
            return Fail("FullSubAlign_Err_InsufficientPhase", selection);

        if (!TryBuildActiveBins(samples, out var active))
            return Fail("FullSubAlign_Err_InsufficientOverlap", selection);
        if (active.Length < 5)
            return Fail("FullSubAlign_Err_InsufficientOverlap", selection);

        // Zero delay with normal polarity is the baseline; its mean error feeds the improvement
        // term of the confidence.
        var before = EvaluateCandidate(active, 0.0, invert: false, convention);

        const double initialMinMs = DefaultSearchMinMs;
        const double initialMaxMs = DefaultSearchMaxMs;
        double searchMinMs = initialMinMs;
        double searchMaxMs = initialMaxMs;

        var normalCoarse = SearchPolarity(
            active, searchMinMs, searchMaxMs, CoarseStepMs, convention, forceInvert: false);
        if (normalCoarse.Count == 0)
            return Fail("FullSubAlign_Err_InsufficientPhase", selection);

        var rawTop = normalCoarse[0];
        // If the best coarse delay lands within 0.15 ms of either edge (WP75's value reused as a
        // distance), the true optimum may lie outside the range. The normal search is then redone
        // over ±40 ms, and the inverted search uses the same widened range.
        if (Math.Abs(rawTop.DelayMs - searchMinMs) < (WP75) ||
            Math.Abs(rawTop.DelayMs - searchMaxMs) < (WP75))
        {
            searchMinMs = ExpandedSearchMinMs;
            searchMaxMs = ExpandedSearchMaxMs;
            normalCoarse = SearchPolarity(
                active, searchMinMs, searchMaxMs, CoarseStepMs, convention, forceInvert: false);
        }

        var invertCoarse = SearchPolarity(
            active, searchMinMs, searchMaxMs, CoarseStepMs, convention, forceInvert: true);

        // RefineAround replaces each list in place with its three best fine candidates, so index 0
        // below is the refined best, not the coarse one.
        RefineAround(active, normalCoarse, convention, invert: false);
        RefineAround(active, invertCoarse, convention, invert: true);

        var normalBest = normalCoarse[0];
        var invertBest = invertCoarse.Count > 0 ? invertCoarse[0] : null;

        // The up to five best candidates across both polarities are ranked by raw score; they
        // drive the ambiguity test and pad the reported candidate list.
        var topForSeparation = normalCoarse
            .Concat(invertCoarse)
            .OrderByDescending(c => c.Score)
            .Take(5)
            .ToList();

        // Two leading candidates whose scores differ by under 0.04 but whose delays are more than
        // 4 ms apart point to a period-slip ambiguity. For example, scores 0.81 and 0.79 at 1.2 ms
        // and 9.6 ms set the flag.
        var cycleAmbiguous = topForSeparation.Count >= 2 &&
            Math.Abs(topForSeparation[0].Score - topForSeparation[1].Score) < 0.04 &&
            Math.Abs(topForSeparation[0].DelayMs - topForSeparation[1].DelayMs) > 4.0;

        // The arrival prior is only formed when both captures recorded a finite effective delay;
        // it is the sub's delay minus the full's.
        double? arrivalPriorMs = null;
        if (full.NoiseTfEffectiveDelayMsAtCapture is { } fullArrival &&
            sub.NoiseTfEffectiveDelayMsAtCapture is { } subArrival &&
            double.IsFinite(fullArrival) && double.IsFinite(subArrival))
        {
            arrivalPriorMs = subArrival - fullArrival;
        }

        var selected = FullSubPhaseAlignPracticalPolicy.Select(
            normalBest,
            invertBest,
            arrivalPriorMs,
            searchMinMs,
            searchMaxMs,
            cycleAmbiguous,
            normalBest.Coverage);

        var polarity = selected.Polarity;
        var polarityUncertain = polarity == FullSubPolarityRecommendation.Uncertain;

        // The winner chosen by the policy may be the inverted candidate, or a different one from
        // normalBest, so it is scored again below with its own polarity.
        var best = EnrichFromScored(selected.Winner);
        var normalOut = EnrichFromScored(selected.Normal);
        var invertOut = selected.Invert is { } invertScored ? EnrichFromScored(invertScored) : null;

        var sel = EvaluateCandidate(active, best.DelayMs, best.InvertPolarity, convention);

        var confidence01 = ComputeConfidence01(best, before.MeanAbs, sel.MeanAbs,
            cycleAmbiguous, polarityUncertain, selected.DiffersFromDelayPrior);
        // A Keep recommendation with a large delay that also disagrees with the arrival prior gets
        // a further 0.88 factor on top of ComputeConfidence01's penalties.
        if (polarity == FullSubPolarityRecommendation.Keep &&
            selected.LargeDelayWarning && selected.DiffersFromDelayPrior)
            confidence01 *= 0.88;

        var tier = FullSubPhaseAlignConfidencePolicy.ResolveTier(
            best.Coverage, sel.MeanAbs, confidence01, cycleAmbiguous, polarityUncertain);

        // An Insufficient tier is reported as insufficient phase rather than as a low-confidence
        // result.
        if (tier == FullSubConfidenceTier.Insufficient)
            return Fail("FullSubAlign_Err_InsufficientPhase", selection);

        // The search shift advances the sub's captured phase onto the full's, so the sub arrives
        // that much later than the full, plus the arrival prior when the two captures removed
        // different delays. A late sub is advised as a delay on FULL.
        var delayOnSubMs = -(best.DelayMs + (arrivalPriorMs ?? 0));
        BuildDelayAdvice(delayOnSubMs,
            out var applyToFull, out var applyMs, out var relative, out var practical);

        // The list starts with the normal and inverted winners, then is topped up to at most three
        // from the ranked pool. Entries within 0.01 ms of an existing one with the same polarity
        // are skipped.
        var topList = new List<FullSubPhaseAlignCandidate> { normalOut };
        if (invertOut is not null) topList.Add(invertOut);
        foreach (var c in topForSeparation)
        {
            if (topList.Count >= 3) break;
            if (topList.Any(t => Math.Abs(t.DelayMs - c.DelayMs) < 0.01 && t.InvertPolarity == c.InvertPolarity))
                continue;
            topList.Add(c);
        }

        return new FullSubPhaseAlignResult
        {
            Success = true,
            LowHz = selection.LowHz,
            HighHz = selection.HighHz,
            FullName = string.IsNullOrWhiteSpace(full.Name) ? "FULL" : full.Name,
            SubName = string.IsNullOrWhiteSpace(sub.Name) ? "SUB" : sub.Name,
            FullSnapshotId = full.Id,
            SubSnapshotId = sub.Id,
            RecommendedDelayMs = Math.Round(delayOnSubMs, 2),
            ApplyDelayToFullInstead = applyToFull,
            ApplyDelayMs = Math.Round(applyMs, 2),
            RelativeResultLine = relative,
            PracticalAdviceLine = practical,
            Polarity = polarity,
            MeanAbsDiffBeforeDeg = before.MeanAbs,
            MeanAbsDiffAfterDeg = sel.MeanAbs,
            Coverage = best.Coverage,
            ConfidencePercent = Math.Round(confidence01 * 100.0, 0),
            ConfidenceTier = tier,
            HasCycleAmbiguity = cycleAmbiguous,
            DiffersFromDelayPrior = selected.DiffersFromDelayPrior,
            TopCandidates = topList,
            NormalCandidate = normalOut,
            InvertCandidate = invertOut,
            ReasonKey = selected.ReasonKey,
            LargeDelayWarning = selected.LargeDelayWarning,
            VeryLargeDelayWarning = selected.VeryLargeDelayWarning,
            ArrivalPriorMs = arrivalPriorMs,
            ConventionUsed = convention,
        };
    }

    /// <summary>
    /// Flattens the policy's scored wrapper into a result candidate, combining the search
    /// statistics with the policy's cost and penalty breakdown.
    /// </summary>
    private static FullSubPhaseAlignCandidate EnrichFromScored(FullSubPhaseAlignPracticalPolicy.ScoredCandidate scored) =>
        new()
        {
            DelayMs = scored.Candidate.DelayMs,
            InvertPolarity = scored.Candidate.InvertPolarity,
            Score = scored.Candidate.Score,
            MeanAbsDiffDeg = scored.Candidate.MeanAbsDiffDeg,
            MedianAbsDiffDeg = scored.Candidate.MedianAbsDiffDeg,
            P75AbsDiffDeg = scored.Candidate.P75AbsDiffDeg,
            Coverage = scored.Candidate.Coverage,
            PhaseCost = scored.PhaseCost,
            DelayPenalty = scored.DelayPenalty,
            PriorPenalty = scored.PriorPenalty,
            AmbiguityPenalty = scored.AmbiguityPenalty,
            PracticalCost = scored.PracticalCost,
            TrendPenalty = scored.Candidate.TrendPenalty,
        };

    private static FullSubPhaseAlignResult Fail(string key, FullSubPhaseAlignSelection selection) =>
        new()
        {
            Success = false,
            ErrorKey = key,
            LowHz = selection.LowHz,
            HighHz = selection.HighHz,
        };

    #endregion

    #region Active bins

    /// <summary>
    /// One usable frequency bin: raw phases of both captures, a combined weight of coherence times
    /// magnitude overlap, and the coherence itself.
    /// </summary>
    private readonly record struct ActiveBin(
        double FreqHz,
        double FullPhase,
        double SubPhase,
        double Weight,
        double Coh);

    /// <summary>
    /// Returns false when either capture has no finite magnitude in the band, or when no bin passes
    /// the filters. Peaks are taken over all samples before filtering, so each floor is relative to
    /// its capture's band maximum.
    /// </summary>
    private static bool TryBuildActiveBins(
        PhaseBandResampler.BandSample[] samples,
        out ActiveBin[] active)
    {
        active = Array.Empty<ActiveBin>();

        var fullPeak = double.NegativeInfinity;
        var subPeak = double.NegativeInfinity;
        for (var i = 0; i < samples.Length; i++)
        {
            if (double.IsFinite(samples[i].FullMagDb) && samples[i].FullMagDb > fullPeak)
                fullPeak = samples[i].FullMagDb;
            if (double.IsFinite(samples[i].SubMagDb) && samples[i].SubMagDb > subPeak)
                subPeak = samples[i].SubMagDb;
        }

        if (!double.IsFinite(fullPeak) || !double.IsFinite(subPeak))
            return false;

        var list = new List<ActiveBin>(samples.Length);

        for (var i = 0; i < samples.Length; i++)
        {
            var s = samples[i];
            if (!double.IsFinite(s.FullPhaseDeg) || !double.IsFinite(s.SubPhaseDeg) ||
                !double.IsFinite(s.FullMagDb) || !double.IsFinite(s.SubMagDb))
                continue;

            if (s.FullMagDb < fullPeak - MagFloorDbBelowPeak) continue;
            if (s.SubMagDb < subPeak - MagFloorDbBelowPeak) continue;

            // Gentle coherence down-weight.
            var coh = 1.0;
            // Coherence is the lower of the two when both are finite, else whichever is finite,
            // else 1.0, so captures without coherence are not penalized.
            if (double.IsFinite(s.FullCoh) && double.IsFinite(s.SubCoh))
                coh = Math.Clamp(Math.Min(s.FullCoh, s.SubCoh), 0.0, 1.0);
            else if (double.IsFinite(s.FullCoh))
                coh = Math.Clamp(s.FullCoh, 0.0, 1.0);
            else if (double.IsFinite(s.SubCoh))
                coh = Math.Clamp(s.SubCoh, 0.0, 1.0);

            // Drop bins with very low coherence.
            if (coh < 0.175) continue;

            var overlap = MagnitudeOverlapWeight(s.FullMagDb, s.SubMagDb, fullPeak, subPeak);
            // The 1e-6 floor keeps a bin right at the −18 dB edge from carrying zero weight, which
            // would make the weighted sums degenerate.
            var weight = Math.Max(1e-6, coh * overlap);

            list.Add(new ActiveBin(s.FrequencyHz, s.FullPhaseDeg, s.SubPhaseDeg, weight, coh));
        }

        active = list.ToArray();
        return active.Length > 0;
    }

    /// <summary>Smooth weight by magnitude near common peak (no hard step at -18 dB).</summary>
    private static double MagnitudeOverlapWeight(double fullMag, double subMag, double fullPeak, double subPeak)
    {
        // Example: full 9 dB below its peak gives wF = 1 − 9/18 = 0.5; sub at its peak gives wS =
        // 1; the geometric mean is √0.5 ≈ 0.71.
        var wF = Math.Clamp(1.0 - ((fullPeak - fullMag) / MagFloorDbBelowPeak), 0.0, 1.0);
        var wS = Math.Clamp(1.0 - ((subPeak - subMag) / MagFloorDbBelowPeak), 0.0, 1.0);
        return Math.Sqrt(wF * wS);
    }

    #endregion

    #region Search

    /// <summary>
    /// Scores every delay from minMs to maxMs at one polarity and returns the five highest-scoring,
    /// best first, or an empty list when the range holds no steps.
    /// </summary>
    private static List<FullSubPhaseAlignCandidate> SearchPolarity(
        ActiveBin[] active,
        double minMs,
        double maxMs,
        double stepMs,
        PhaseCompensationConvention convention,
        bool forceInvert = false)
    {
        var top = new List<FullSubPhaseAlignCandidate>();
        // The 1e-9 slack lets the last grid point equal maxMs despite the rounding that builds up
        // from repeated additions of the step.
        for (var ms = minMs; ms <= maxMs + 1e-9; ms += stepMs)
        {
            var eval = EvaluateCandidate(active, ms, forceInvert, convention);
            var cand = new FullSubPhaseAlignCandidate
            {
                DelayMs = ms,
                InvertPolarity = forceInvert,
                Score = eval.Score,
                MeanAbsDiffDeg = eval.MeanAbs,
                MedianAbsDiffDeg = eval.MedianAbs,
                P75AbsDiffDeg = eval.P75,
                Coverage = eval.Coverage,
                PhaseCost = Math.Clamp(1.0 - eval.Score, 0.0, 1.0),
                TrendPenalty = eval.Trend,
            };
            InsertTop(top, cand, keepCount: 5);
        }

        return top;
    }

    /// <summary>
    /// Re-scans ±0.15 ms around the current best at 0.002 ms, about 151 points, and overwrites the
    /// list with the three best. An empty input list is left untouched.
    /// </summary>
    private static void RefineAround(
        ActiveBin[] active,
        List<FullSubPhaseAlignCandidate> list,
        PhaseCompensationConvention convention,
        bool invert)
    {
        if (list.Count == 0) return;
        var center = list[0].DelayMs;
        var fine = new List<FullSubPhaseAlignCandidate>();
        for (var ms = center - WP75; ms <= center + WP75 + 1e-12; ms += FineStepMs)
        {
            var eval = EvaluateCandidate(active, ms, invert, convention);
            InsertTop(fine, new FullSubPhaseAlignCandidate
            {
                DelayMs = ms,
                InvertPolarity = invert,
                Score = eval.Score,
                MeanAbsDiffDeg = eval.MeanAbs,
                MedianAbsDiffDeg = eval.MedianAbs,
                P75AbsDiffDeg = eval.P75,
                Coverage = eval.Coverage,
                PhaseCost = Math.Clamp(1.0 - eval.Score, 0.0, 1.0),
                TrendPenalty = eval.Trend,
            }, keepCount: 3);
        }

        if (fine.Count > 0)
        {
            list.Clear();
            list.AddRange(fine);
        }
    }

    /// <summary>
    /// The whole list is re-sorted on every insert, highest score first, and trimmed from the tail.
    /// List.Sort is not stable, so the order of equal scores is not guaranteed.
    /// </summary>
    private static void InsertTop(List<FullSubPhaseAlignCandidate> list, FullSubPhaseAlignCandidate c, int keepCount)
    {
        list.Add(c);
        list.Sort((a, b) => b.Score.CompareTo(a.Score));
        while (list.Count > keepCount) list.RemoveAt(list.Count - 1);
    }

    private readonly record struct Eval(
        double Score,
        double MeanAbs,
        double MedianAbs,
        double P75,
        double Coverage,
        double Trend);

    /// <summary>
    /// Returns the sentinel score 0, 180° errors, zero coverage and trend 1 when fewer than five
    /// bins give a finite difference or the weight sum is not positive. The score is 1 minus the
    /// weighted cost of normalized mean, median and 75th-percentile errors, the trend mismatch and
    /// missing coverage.
    /// </summary>
    private static Eval EvaluateCandidate(
        ActiveBin[] active,
        double delayMs,
        bool invert,
        PhaseCompensationConvention convention)
    {
        var tmpAbs = new double[active.Length];
        var tmpWeight = new double[active.Length];
        var n = 0;
        double sumW = 0, sumIw = 0;

        for (var i = 0; i < active.Length; i++)
        {
            var b = active[i];
            var sub = b.SubPhase;
            // Inversion and the shift are applied only to the sub, in this order; the full phase
            // stays the reference. The shift removes delayMs as the capture's compensation does.
            if (invert) sub = CircularPhaseMath.ApplyPolarityInvert(sub);
            sub = CircularPhaseMath.ApplyDelayDegrees(sub, b.FreqHz, delayMs, convention);
            var signed = CircularPhaseMath.AbsoluteShortestDifferenceDegrees(b.FullPhase, sub);
            if (double.IsFinite(signed))
            {
                // Bins whose difference is not finite are skipped; this lowers coverage, which is
                // n divided by all active bins.
                tmpAbs[n] = signed;
                tmpWeight[n] = b.Weight;
                sumW += b.Weight;
                sumIw += b.Weight * signed;
                n++;
            }
        }

        var trendPenalty = 0.0;
        // For each interior bin, compares the full and the shifted sub phase slope across its
        // neighbors in degrees per decade. A slope gap over 120° counts one mismatch, and the
        // count is divided by the number of interior bins.
        for (var i = 1; i < active.Length - 1 && n >= 5; i++)
        {
            var f0 = active[i - 1].FreqHz;
            var f2 = active[i + 1].FreqHz;
            if (f0 <= 0 || f2 <= 0) continue;
            var dLog = Math.Log10(f2 / f0);
            if (Math.Abs(dLog) < 1e-9) continue;
            var sd = CircularPhaseMath.ShortestDifferenceDegrees(active[i - 1].FullPhase, active[i + 1].FullPhase) / dLog;
            var s0 = active[i - 1].SubPhase;
            var s2 = active[i + 1].SubPhase;
            if (invert)
            {
                s0 = CircularPhaseMath.ApplyPolarityInvert(s0);
                s2 = CircularPhaseMath.ApplyPolarityInvert(s2);
            }

            s0 = CircularPhaseMath.ApplyDelayDegrees(s0, f0, delayMs, convention);
            s2 = CircularPhaseMath.ApplyDelayDegrees(s2, f2, delayMs, convention);
            var ss = CircularPhaseMath.ShortestDifferenceDegrees(s0, s2) / dLog;
            if (double.IsFinite(sd) && double.IsFinite(ss) && Math.Abs(sd - ss) > 120.0)
                trendPenalty += 1.0;
        }

        var trendNorm = trendPenalty / Math.Max(1, active.Length - 2);
        var trendScore = Math.Clamp(trendNorm, 0.0, 1.0);

        if (n < 5 || sumW <= 0)
            return new Eval(0.0, 180.0, 180.0, 180.0, 0.0, 1.0);

        var meanAbs = sumIw / sumW;
        Array.Resize(ref tmpAbs, n);
        Array.Resize(ref tmpWeight, n);
        // Sorts the errors ascending and carries each weight along with its value, which
        // WeightedPercentile requires.
        Array.Sort(tmpAbs, tmpWeight);
        var median = WeightedPercentile(tmpAbs, tmpWeight, 0.5);
        var p75 = WeightedPercentile(tmpAbs, tmpWeight, 0.75);
        var coverage = (double)n / active.Length;

        var meanN = Math.Clamp(meanAbs / 180.0, 0, 1);
        var medN = Math.Clamp(median / 180.0, 0, 1);
        var p75N = Math.Clamp(p75 / 180.0, 0, 1);
        var costNorm = WMean * meanN + WMedian * medN + WP75 * p75N + WTrend * Math.Clamp(trendScore, 0, 1)
            + WCoverage * (1.0 - Math.Clamp(coverage, 0, 1));
        var score = Math.Clamp(1.0 - costNorm, 0.0, 1.0);

        return new Eval(score, meanAbs, median, p75, coverage, trendScore);
    }

    /// <summary>
    /// Returns the first sorted value whose running weight reaches p times the total. For values
    /// 10, 20, 40 with weights 1, 1, 2, the total is 4: p = 0.5 gives 20 and p = 0.75 gives 40. NaN
    /// comes back when there are no values or no positive weight.
    /// </summary>
    private static double WeightedPercentile(double[] sortedValues, double[] weightsAligned, double p)
    {
        var sumW = 0.0;
        for (var i = 0; i < weightsAligned.Length; i++) sumW += weightsAligned[i];
        if (sumW <= 0 || sortedValues.Length == 0) return double.NaN;
        var target = p * sumW;
        var cum = 0.0;
        for (var i = 0; i < sortedValues.Length; i++)
        {
            cum += weightsAligned[i];
            if (cum >= target) return sortedValues[i];
        }

        return sortedValues[sortedValues.Length - 1];
    }

    #endregion

    #region Confidence & advice

    private static double ComputeConfidence01(
        FullSubPhaseAlignCandidate best,
        double beforeMean,
        double afterMean,
        bool cycleAmbiguous,
        bool polarityUncertain,
        bool priorDiffers)
    {
        // Improvement saturates at a 60° drop in mean error, and post-alignment quality reaches
        // zero at 90° residual mean error.
        var improvement = Math.Clamp((beforeMean - afterMean) / 60.0, 0, 1);
        var postQuality = Math.Clamp(1.0 - (afterMean / 90.0), 0, 1);
        // Example: score 0.9, coverage 1, after 18°, before 60° gives 0.315 + 0.25 + 0.2 + 0.105 =
        // 0.87; a cycle ambiguity alone lowers it to about 0.65.
        var confidence =
            0.35 * best.Score +
            0.25 * best.Coverage +
            0.25 * postQuality +
            0.15 * improvement;

        if (cycleAmbiguous) confidence *= 0.75;
        if (polarityUncertain) confidence *= 0.85;
        if (priorDiffers) confidence *= 0.90;
        return Math.Clamp(confidence, 0, 1);
    }

    private static void BuildDelayAdvice(
        double delayOnSubMs,
        out bool applyToFull,
        out double applyMs,
        out string relative,
        out string practical)
    {
        // A negative value means the sub arrives late, so the advice is to delay FULL by its
        // magnitude. For example, −1.5 ms gives applyToFull true and applyMs 1.5.
        applyToFull = delayOnSubMs < -0.01;
        applyMs = Math.Abs(delayOnSubMs);

        // Delays under 0.02 ms in magnitude are treated as already aligned, overriding the sign
        // test above, and produce the no-change advice with zero to apply.
        if (Math.Abs(delayOnSubMs) < 0.02)
        {
            applyToFull = false;
            applyMs = 0;
            relative = "SUB ≈ FULL (≈ 0 ms)";
            practical = "Giữ nguyên delay";
            return;
        }

        if (applyToFull)
        {
            relative = $"SUB cần dịch {delayOnSubMs:0.00} ms so với FULL";
            practical = $"Thêm {applyMs:0.00} ms vào FULL (hoặc giảm delay SUB {applyMs:0.00} ms nếu DSP đã có đủ)";
        }
        else
        {
            relative = $"SUB cần dịch +{delayOnSubMs:0.00} ms so với FULL";
            practical = $"Thêm {applyMs:0.00} ms vào SUB";
        }
    }

    #endregion
}
