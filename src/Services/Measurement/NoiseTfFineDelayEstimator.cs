/*
 * Estimates a small residual delay, in milliseconds, from the slope of delay-compensated,
 * unwrapped phase across a frequency band. Evaluate first fits a coherence-weighted line in the
 * requested band and a fixed pool of other bands at the current effective delay. It keeps the band
 * with the lowest score and converts that band's slope into a residual. It then re-measures a few
 * candidate delays built from that residual and commits one only if it passes the hard gates;
 * otherwise it reports converged or rejected. The locked sign and the resolved target phase are
 * fixed for a whole call, so every candidate is judged on the same compensation and fold.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

/// <summary>
/// Phase 15g: weighted linear-fit residual delay (Fine) on the EFFECTIVE phase reference, coherence weighted.
/// The same locked sign used by Display / Find / Apply must be passed in. Pure math;
/// does not mutate delay or displayed phase.
/// </summary>
public static class NoiseTfFineDelayEstimator
{
    /// <summary>
    /// Default fit band in Hz, used whenever the caller does not pass its own band limits.
    /// </summary>
    public const double BandLowHz = 300.0;
    public const double BandHighHz = 8000.0;
    /// <summary>
    /// Bins whose coherence is below this value are left out of every fit, so they neither add
    /// points nor add weight.
    /// </summary>
    public const double MinBinCoherence = 0.45;
    /// <summary>
    /// Minimum fitted bins for a normal band; a band whose upper edge is at or below 250 Hz needs
    /// only 8.
    /// </summary>
    public const int MinValidBins = 16;
    /// <summary>
    /// Upper bound on the residual that EstimateResidual will return as a success.
    /// </summary>
    public const double MaxSanityCorrectionMs = 5.0;
    /// <summary>
    /// Has the same value as the bound that ClampPerRun writes out as a literal.
    /// </summary>
    public const double MaxCorrectionPerRunMs = 5.0;
    /// <summary>
    /// Evaluate rejects any residual larger than this outright instead of testing candidates.
    /// </summary>
    public const double MaxRejectAbsoluteMs = 5.0;
    /// <summary>
    /// Serves as the convergence threshold twice in Evaluate: for the raw residual, and for the
    /// distance between the winning candidate and the current effective delay.
    /// </summary>
    public const double ConvergeResidualMs = 0.002;
    public const double MinLinearFitScore = 0.5;

    /// <summary>
    /// Residual delay from an aligned phase slope: 1 ms = 360 deg, so slope (deg/Hz) maps to
    /// -slope/360*1000 ms, scaled by the locked convention sign.
    /// </summary>
    public static double ResidualDelayMsFromSlope(
        double slopeDegPerHz,
        PhaseCompensationConvention lockedSign)
    {
        // The enum value is read as a signed integer, and zero means no sign has been locked, so
        // no residual can be formed.
        var s = (int)lockedSign;
        if (s == 0 || !double.IsFinite(slopeDegPerHz))
        {
            return double.NaN;
        }

        // Example: a slope of 0.36 deg/Hz with sign +1 gives -0.36 / 360 * 1000 = -1 ms; with sign
        // -1 it gives +1 ms.
        return -s * slopeDegPerHz / 360.0 * 1000.0;
    }

    /// <summary>
    /// Returns exactly one of three outcomes: converged (nothing to apply), accepted
    /// (AppliedDeltaMs holds the move from the current effective delay) or rejected (AppliedDeltaMs
    /// is 0). Applying the result is left to the caller.
    /// </summary>
    public static NoiseTfFineDelayEstimator.Evaluation Evaluate(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double insertedDelayMs,
        double currentFineCorrectionMs,
        PhaseCompensationConvention lockedSign,
        double bandLowHz = BandLowHz,
        double bandHighHz = BandHighHz,
        double minBinCoherence = MinBinCoherence,
        double? foundDelayMs = null,
        double? candidateDelayMs = null,
        NoiseTfFinePolarityTargetMode polarityMode = NoiseTfFinePolarityTargetMode.Auto)
    {
        // All slopes and all candidates are measured relative to the delay currently in effect,
        // which is the inserted delay plus any earlier fine correction.
        var effectiveBefore = insertedDelayMs + currentFineCorrectionMs;
        if (!double.IsFinite(insertedDelayMs) || !double.IsFinite(effectiveBefore))
        {
            return Reject(
                lockedSign,
                "Fine rejected: invalid Inserted/Effective delay.",
                double.NaN,
                double.NaN,
                effectiveBefore,
                0,
                double.NaN,
                0,
                0,
                polarityMode: polarityMode,
                targetPhaseDeg: 0);
        }

        // Only a structural check. The per-band bin count is enforced later, so with 8 to 15
        // frequencies a normal band still fails every band and ends as "no valid phase fit".
        if (frequenciesHz.Count < 8 ||
            rawPhaseDegrees.Count != frequenciesHz.Count ||
            coherenceGamma2.Count != frequenciesHz.Count)
        {
            return Reject(
                lockedSign,
                "Fine rejected: insufficient coherence",
                double.NaN,
                double.NaN,
                effectiveBefore,
                0,
                double.NaN,
                0,
                0,
                polarityMode: polarityMode,
                targetPhaseDeg: 0);
        }

        // Optional low-frequency Fine: allow a 250 Hz-capped band when caller requests it.
        var lowFineAllowed = bandHighHz <= 250.0;
        // With only 8 bins needed and the low-frequency band pool used, a band capped at 250 Hz
        // can still produce a fit.
        var minValidBins = lowFineAllowed ? 8 : MinValidBins;
        // The target is resolved once at the current effective delay and reused for every wrap
        // count and circular residual below, so before and after values are comparable.
        var targetDeg = NoiseTfFinePolarityTarget.ResolveTargetDegrees(
            polarityMode,
            frequenciesHz,
            rawPhaseDegrees,
            coherenceGamma2,
            effectiveBefore,
            lockedSign,
            bandLowHz,
            bandHighHz,
            minBinCoherence);

        // Candidate bands: the requested band first, then a few fixed pools
        var bands = new List<(double Low, double High)> { (bandLowHz, bandHighHz) };
        // A pool entry equal to the requested band is skipped. With the default 300 to 8000 Hz
        // request, the first CandidateBands entry drops out and three extra bands remain.
        var extra = lowFineAllowed ? LfCandidateBands : CandidateBands;
        foreach (var b in extra)
        {
            if (Math.Abs(b.Low - bandLowHz) > 1e-9 || Math.Abs(b.High - bandHighHz) > 1e-9)
            {
                bands.Add(b);
            }
        }

        // Step 1: pick the band with the lowest score (small |slope|, good fit, many bins)
        var bestScore = double.PositiveInfinity;
        double bestSlope = double.NaN, bestFit = double.NaN;
        var bestBins = 0;
        var bandLow = bandLowHz;
        var bandHigh = bandHighHz;
        var anyBand = false;

        // Every band is measured at the same effective delay. A band that cannot be fitted is
        // skipped rather than failing the whole evaluation.
        foreach (var (low, high) in bands)
        {
            if (!TryMeasureBand(
                    frequenciesHz,
                    rawPhaseDegrees,
                    coherenceGamma2,
                    effectiveBefore,
                    lockedSign,
                    low,
                    high,
                    minBinCoherence,
                    out var slopeCand,
                    out var fitCand,
                    out var binCount,
                    out var rmsCand,
                    out _,
                    minValidBins))
            {
                continue;
            }

            anyBand = true;
            // A lower score is better: a small slope, low RMS, high fit and many bins all reduce
            // it, and the fit floor of 0.05 keeps a poor fit from dividing by near zero. Example:
            // slope 0.02, RMS 10, fit 0.9 over 100 bins gives 0.02 * 1.1 / 0.9 / 100 ≈ 0.000244.
            var score = Math.Abs(slopeCand) * (1.0 + rmsCand * 0.01) / Math.Max(fitCand, 0.05) /
                        Math.Max(binCount, 1);
            // The comparison is strict, so on an exact tie the earlier band wins, and the
            // requested band is always first in the list.
            if (score < bestScore)
            {
                bestScore = score;
                bestSlope = slopeCand;
                bestFit = fitCand;
                bestBins = binCount;
                bandLow = low;
                bandHigh = high;
            }
        }

        // Reached when no band had enough coherent bins or a fit could be solved; the band
        // reported is the requested band, because the band fields start there.
        if (!anyBand || !double.IsFinite(bestSlope))
        {
            return Reject(
                lockedSign,
                "Fine rejected: no valid phase fit",
                double.NaN,
                double.NaN,
                effectiveBefore,
                bestBins,
                bestFit,
                0,
                0,
                bandLow: bandLow,
                bandHigh: bandHigh,
                polarityMode: polarityMode,
                targetPhaseDeg: targetDeg);
        }

        var absBefore = Math.Abs(bestSlope);
        // Baseline wrap count in the chosen band at the current delay. No candidate may raise it.
        var wrapsBefore = CountWraps(
            frequenciesHz,
            rawPhaseDegrees,
            effectiveBefore,
            lockedSign,
            targetDeg,
            bandLow,
            bandHigh);
        // Baseline circular residual in the chosen band; a candidate may exceed it by at most the
        // circular tolerance in the commit gates.
        var circularBefore = NoiseTfFinePolarityTarget.MeasureCircularResidualRms(
            frequenciesHz,
            rawPhaseDegrees,
            coherenceGamma2,
            effectiveBefore,
            lockedSign,
            targetDeg,
            bandLow,
            bandHigh,
            minBinCoherence);

        // Step 2: aligned-phase slope from the picked band → residual ms via locked convention.
        var residual = ResidualDelayMsFromSlope(bestSlope, lockedSign);
        // A non-finite residual here comes from a zero locked sign, since the slope was already
        // checked to be finite.
        if (!double.IsFinite(residual))
        {
            return Reject(
                lockedSign,
                "Fine rejected: no valid phase fit",
                bestSlope,
                residual,
                effectiveBefore,
                bestBins,
                bestFit,
                wrapsBefore,
                wrapsBefore,
                bandLow: bandLow,
                bandHigh: bandHigh,
                polarityMode: polarityMode,
                targetPhaseDeg: targetDeg,
                circularBefore: circularBefore,
                circularAfter: circularBefore);
        }

        // The convergence test runs before the sanity check: when the residual is
        // ~0 there is nothing to correct, so report "Fine converged".
        if (Math.Abs(residual) < ConvergeResidualMs)
        {
            // Converged before any candidate search, so the candidate list holds only the current
            // delay and the weighted RMS values stay NaN.
            return new NoiseTfFineDelayEstimator.Evaluation(
                IsConverged: true,
                IsAccepted: false,
                IsRejected: false,
                Reason: "Fine converged",
                SlopeBeforeDegPerHz: bestSlope,
                AbsSlopeBefore: absBefore,
                ProposedDeltaMs: residual,
                AppliedDeltaMs: 0.0,
                CandidateEffectiveMs: effectiveBefore,
                AbsSlopeAfter: absBefore,
                ImprovementRatio: 1.0,
                ValidBinCount: bestBins,
                FitScore: bestFit,
                WrapCountBefore: wrapsBefore,
                WrapCountAfter: wrapsBefore,
                LockedSign: lockedSign,
                BandLowHzSelected: bandLow,
                BandHighHzSelected: bandHigh,
                DiagnosticDetail: FormatDiag(
                    effectiveBefore,
                    residual,
                    new[] { effectiveBefore },
                    effectiveBefore,
                    absBefore,
                    absBefore,
                    bandLow,
                    bandHigh,
                    bestBins,
                    lockedSign,
                    targetDeg,
                    circularBefore,
                    circularBefore,
                    accepted: true),
                CandidatesTestedMs: new[] { effectiveBefore },
                WeightedRmsBefore: double.NaN,
                WeightedRmsAfter: double.NaN,
                PolarityMode: polarityMode,
                TargetPhaseDeg: targetDeg,
                CircularResidualBefore: circularBefore,
                CircularResidualAfter: circularBefore);
        }

        // Sanity: single-run residual cap (large residuals → re-run Find/Insert)
        if (Math.Abs(residual) > MaxRejectAbsoluteMs)
        {
            // The reported candidate effective delay is where the residual would have led, which
            // helps explain the size of the rejected move.
            var reject = Reject(
                lockedSign,
                $"Fine rejected: correction too large (|{residual:0.###}| ms > {MaxRejectAbsoluteMs:0.##} ms) — re-run Find/Insert.",
                bestSlope,
                residual,
                effectiveBefore + residual,
                bestBins,
                bestFit,
                wrapsBefore,
                wrapsBefore,
                bandLow: bandLow,
                bandHigh: bandHigh,
                polarityMode: polarityMode,
                targetPhaseDeg: targetDeg,
                circularBefore: circularBefore,
                circularAfter: circularBefore);
            return reject;
        }

        // Candidate effective delays, in the order they will be tested; the same list is reported
        // back in CandidatesTestedMs.
        var candidates = new List<double>();
        // Drops non-finite values and values within 1e-9 ms of one already listed, so each delay
        // is measured at most once.
        void AddCand(in double ms)
        {
            if (!double.IsFinite(ms))
            {
                return;
            }

            foreach (var existing in candidates)
            {
                if (Math.Abs(existing - ms) < 1e-9)
                {
                    return;
                }
            }

            candidates.Add(ms);
        }

        // The current delay goes in first so that it is scored as the baseline before any other
        // candidate. Both signs of the residual are tried, about the current delay and about the
        // inserted delay. When the current fine correction is 0, the last two duplicate the
        // earlier two, leaving three candidates.
        AddCand(effectiveBefore);
        AddCand(effectiveBefore + residual);
        AddCand(effectiveBefore - residual);
        AddCand(insertedDelayMs + residual);
        AddCand(insertedDelayMs - residual);

        // Gating logic: commit only a candidate that adds no wraps, strictly lowers |slope| and does not
        // worsen weighted RMS or circular residual; among those the best by IsBetter wins.
        CandidateScore? best = null;
        CandidateScore? currentScore = null;
        CandidateScore? forcedScore = null;
        var anyWrapsWorse = false;
        // True when the caller's found delay and candidate delay are both finite and within 0.030
        // ms of each other. It only affects which rejection wording is chosen.
        var newFoundCand = foundDelayMs.HasValue &&
                           candidateDelayMs.HasValue &&
                           double.IsFinite(foundDelayMs.Value) &&
                           double.IsFinite(candidateDelayMs.Value)
            ? Math.Abs(foundDelayMs.Value - candidateDelayMs.Value) < 0.030
            : false;
        // The plain "apply the residual as computed" delay; its score is used only to explain a
        // rejection.
        var candidateForced = effectiveBefore + residual;
        foreach (var candidate in candidates)
        {
            // Example: inserted 2 ms, current fine 4 ms, residual 3 ms gives 9, 3, 5 and -1 ms
            // after dedupe; 9 ms lies 7 ms from inserted and is skipped. The current delay is
            // never skipped, so a baseline is always available.
            if (Math.Abs(candidate - insertedDelayMs) > 5.0 &&
                Math.Abs(candidate - effectiveBefore) > 1e-12)
            {
                // Skip candidates more than 5 ms away from the Inserted delay; the current effective
                // delay is always measured as the baseline.
                continue;
            }

            // Each candidate is measured in the band chosen at the current delay, not re-searched,
            // so slopes are compared on the same bins.
            if (!TryMeasureBand(
                    frequenciesHz,
                    rawPhaseDegrees,
                    coherenceGamma2,
                    candidate,
                    lockedSign,
                    bandLow,
                    bandHigh,
                    minBinCoherence,
                    out var candSlope,
                    out var candFit,
                    out var candBins,
                    out var candRms,
                    out _,
                    minValidBins))
            {
                continue;
            }

            var candWraps = CountWraps(
                frequenciesHz,
                rawPhaseDegrees,
                candidate,
                lockedSign,
                targetDeg,
                bandLow,
                bandHigh);
            var candCircularRms = NoiseTfFinePolarityTarget.MeasureCircularResidualRms(
                frequenciesHz,
                rawPhaseDegrees,
                coherenceGamma2,
                candidate,
                lockedSign,
                targetDeg,
                bandLow,
                bandHigh,
                minBinCoherence);
            var cand = new CandidateScore(
                candidate,
                Math.Abs(candSlope),
                candSlope,
                candFit,
                candRms,
                candBins,
                candWraps,
                candCircularRms);

            // Baseline score at the current effective delay (used by the RMS commit gate).
            if (Math.Abs(candidate - effectiveBefore) < 1e-12)
            {
                // The baseline is the first candidate, so its RMS is known before any later
                // candidate reaches the gates. The baseline itself never passes, because its slope
                // equals absBefore and the slope gate is strict.
                currentScore = cand;
            }

            // Score at effective + residual (used for the rejection reason).
            if (Math.Abs(candidate - candidateForced) < 1e-9)
            {
                forcedScore = cand;
            }

            // Records any wrap increase, even from a candidate that is later discarded; this only
            // feeds the rejection wording.
            if (candWraps > wrapsBefore)
            {
                anyWrapsWorse = true;
            }

            // Gates are checked against the baseline fixed before the loop, not against the
            // current best, so passing the gates and being best are separate tests.
            var passesGates = PassesHardCommitGates(cand, wrapsBefore, absBefore, currentScore, circularBefore);

            // Because IsBetter returns false on a full tie, the candidate found earlier keeps the
            // lead.
            if (passesGates && (best is null || IsBetter(cand, best)))
            {
                best = cand;
            }
        }

        // Example: a residual of 0.08 ms is not large, so the "phase worsened" wording cannot be
        // chosen for it.
        var largeResidual = Math.Abs(residual) > 0.1;
        if (best is null)
        {
            // These report the forced candidate where it was measured, falling back to the
            // baseline or to the before values.
            var wrapsRejected = forcedScore?.WrapCount ?? wrapsBefore;
            var absRejected = currentScore?.AbsSlope ?? absBefore;
            var rmsRejected = forcedScore?.Rms ?? currentScore?.Rms ?? double.NaN;
            // "Phase worsened" needs all three: the found and candidate delays agree, the residual
            // is over 0.1 ms, and some candidate added wraps.
            var reason = newFoundCand && largeResidual &&
                         (anyWrapsWorse || forcedScore is not null && forcedScore.WrapCount > wrapsBefore)
                ? "Fine rejected: phase worsened"
                : "Fine rejected: all candidates worse";
            var circularRmsNow = forcedScore?.CircularRms ?? circularBefore;
            // Checked last, so a circular residual rise at the forced candidate overrides either
            // earlier wording.
            if (forcedScore is not null && double.IsFinite(circularBefore) && double.IsFinite(forcedScore.CircularRms) &&
                forcedScore.CircularRms > circularBefore + 1e-6)
            {
                reason = "Fine rejected because residual increased in circular domain.";
            }

            // Nothing is applied: the candidate effective delay stays at the current delay and the
            // improvement ratio is 1.
            return Reject(
                lockedSign,
                reason,
                bestSlope,
                residual,
                effectiveBefore,
                bestBins,
                bestFit,
                wrapsBefore,
                wrapsRejected,
                absAfter: absRejected,
                improvement: 1.0,
                bandLow: bandLow,
                bandHigh: bandHigh,
                candidates: candidates,
                diagnostic: FormatDiag(
                    effectiveBefore,
                    residual,
                    candidates,
                    effectiveBefore,
                    absBefore,
                    absRejected,
                    bandLow,
                    bandHigh,
                    bestBins,
                    lockedSign,
                    targetDeg,
                    circularBefore,
                    circularRmsNow,
                    accepted: false),
                rmsBefore: currentScore?.Rms ?? double.NaN,
                rmsAfter: rmsRejected,
                polarityMode: polarityMode,
                targetPhaseDeg: targetDeg,
                circularBefore: circularBefore,
                circularAfter: circularRmsNow);
        }

        // "Converged" means the BEST candidate found across all tested deltas (not merely the first probe).
        if (Math.Abs(best.EffectiveMs - effectiveBefore) < ConvergeResidualMs)
        {
            // Reached when a candidate built from the inserted delay lands within 0.002 ms of the
            // current delay. Example: current fine 0.500 ms, residual 0.501 ms gives inserted +
            // residual = current + 0.001 ms.
            var absCand = best.AbsSlope;
            // The guard avoids dividing by a zero baseline slope and reports 1.0 (no change) in
            // that case.
            var improveConv = absBefore > 1e-18 ? absCand / absBefore : 1.0;
            return new NoiseTfFineDelayEstimator.Evaluation(
                IsConverged: true,
                IsAccepted: false,
                IsRejected: false,
                Reason: "Fine converged",
                SlopeBeforeDegPerHz: bestSlope,
                AbsSlopeBefore: absBefore,
                ProposedDeltaMs: residual,
                AppliedDeltaMs: 0.0,
                CandidateEffectiveMs: effectiveBefore,
                AbsSlopeAfter: absCand,
                ImprovementRatio: improveConv,
                ValidBinCount: bestBins,
                FitScore: bestFit,
                WrapCountBefore: wrapsBefore,
                WrapCountAfter: best.WrapCount,
                LockedSign: lockedSign,
                BandLowHzSelected: bandLow,
                BandHighHzSelected: bandHigh,
                DiagnosticDetail: FormatDiag(
                    effectiveBefore,
                    residual,
                    candidates,
                    effectiveBefore,
                    absBefore,
                    absCand,
                    bandLow,
                    bandHigh,
                    bestBins,
                    lockedSign,
                    targetDeg,
                    circularBefore,
                    best.CircularRms,
                    accepted: true),
                CandidatesTestedMs: candidates,
                WeightedRmsBefore: currentScore?.Rms ?? double.NaN,
                WeightedRmsAfter: best.Rms,
                PolarityMode: polarityMode,
                TargetPhaseDeg: targetDeg,
                CircularResidualBefore: circularBefore,
                CircularResidualAfter: best.CircularRms);
        }

        // The applied ΔMs is the accepted candidate relative to the current effective delay.
        var chosenDeltaMs = best.EffectiveMs - effectiveBefore;
        // Example: slope 0.05 before and 0.01 after gives 0.2, an 80 % reduction; a ratio below 1
        // is guaranteed here by the slope gate.
        var absRatio = absBefore > 1e-18 ? best.AbsSlope / absBefore : 1.0;

        // The reason text is written with invariant culture and an explicit sign, for example
        // "+0.25" or "-0.0125"; an exact zero prints as "0".
        return new NoiseTfFineDelayEstimator.Evaluation(
            IsConverged: false,
            IsAccepted: true,
            IsRejected: false,
            Reason: string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Fine applied: {chosenDeltaMs:+0.######;-0.######;0} ms"),
            SlopeBeforeDegPerHz: bestSlope,
            AbsSlopeBefore: absBefore,
            ProposedDeltaMs: residual,
            AppliedDeltaMs: chosenDeltaMs,
            CandidateEffectiveMs: best.EffectiveMs,
            AbsSlopeAfter: best.AbsSlope,
            ImprovementRatio: absRatio,
            ValidBinCount: best.BinCount,
            FitScore: best.FitScore,
            WrapCountBefore: wrapsBefore,
            WrapCountAfter: best.WrapCount,
            LockedSign: lockedSign,
            BandLowHzSelected: bandLow,
            BandHighHzSelected: bandHigh,
            DiagnosticDetail: FormatDiag(
                effectiveBefore,
                residual,
                candidates,
                best.EffectiveMs,
                absBefore,
                best.AbsSlope,
                bandLow,
                bandHigh,
                bestBins,
                lockedSign,
                targetDeg,
                circularBefore,
                best.CircularRms,
                accepted: true),
            CandidatesTestedMs: candidates,
            WeightedRmsBefore: currentScore?.Rms ?? double.NaN,
            WeightedRmsAfter: best.Rms,
            PolarityMode: polarityMode,
            TargetPhaseDeg: targetDeg,
            CircularResidualBefore: circularBefore,
            CircularResidualAfter: best.CircularRms);
    }

    /// <summary>
    /// Hard-commit rule: a candidate must not increase the wrap count and must strictly reduce |slope|.
    /// Weighted RMS and circular fit must not meaningfully worsen where both values are known.
    /// </summary>
    public static bool PassesHardCommitGates(
        double absSlope,
        int wrapCount,
        double weightedRms,
        double absSlopeBefore,
        int wrapCountBefore,
        double? weightedRmsBefore,
        double? circularRms = null,
        double? circularRmsBefore = null)
    {
        // Equal wrap counts pass; only an increase fails.
        var wrapOk = wrapCount <= wrapCountBefore;
        // The epsilon makes an equal slope fail, so a candidate must give a real reduction.
        var slopeOk = absSlope + 1e-12 < absSlopeBefore;
        // Passes when either RMS value is missing or non-finite; otherwise the candidate may not
        // exceed the baseline by more than 1e-9.
        var rmsOk = !weightedRmsBefore.HasValue ||
                    !double.IsFinite(weightedRmsBefore.Value) ||
                    !double.IsFinite(weightedRms) ||
                    weightedRms <= weightedRmsBefore.Value + 1e-9;
        // Passes when either circular value is missing or non-finite; otherwise it allows a rise
        // of up to 0.5 over the baseline, a much looser bound than the RMS gate.
        var circularOk = !circularRmsBefore.HasValue ||
                         !double.IsFinite(circularRmsBefore.Value) ||
                         !circularRms.HasValue ||
                         !double.IsFinite(circularRms.Value) ||
                         circularRms.Value <= circularRmsBefore.Value + 0.5;
        return wrapOk && slopeOk && rmsOk && circularOk;
    }

    /// <summary>
    /// Passes the baseline RMS only once the baseline has been scored, which happens first in
    /// Evaluate's candidate loop; before that the RMS gate passes by default.
    /// </summary>
    private static bool PassesHardCommitGates(
        CandidateScore candidate,
        int wrapCountBefore,
        double absSlopeBefore,
        CandidateScore? currentScore,
        double circularBefore) =>
        PassesHardCommitGates(
            candidate.AbsSlope,
            candidate.WrapCount,
            candidate.Rms,
            absSlopeBefore,
            wrapCountBefore,
            currentScore?.Rms,
            candidate.CircularRms,
            circularBefore);

    /// <summary>
    /// Legacy residual-only estimator: weighted aligned-phase slope → residual ms via the locked
    /// convention sign (the same transform as <see cref="ResidualDelayMsFromSlope"/>).
    /// </summary>
    public static Result EstimateResidual(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double effectiveInsertedDelayMs,
        PhaseCompensationConvention convention,
        double bandLowHz = BandLowHz,
        double bandHighHz = BandHighHz,
        double minBinCoherence = MinBinCoherence)
    {
        // Same low-band rule as Evaluate, but only the requested band is measured and no candidate
        // search or gating is done.
        var lowFineAllowed = bandHighHz <= 250.0;
        var minValidBins = lowFineAllowed ? 8 : MinValidBins;
        if (!TryMeasureBand(
                frequenciesHz,
                rawPhaseDegrees,
                coherenceGamma2,
                effectiveInsertedDelayMs,
                convention,
                bandLowHz,
                bandHighHz,
                minBinCoherence,
                out var slopeDegPerHz,
                out var fitScore,
                out var binCount,
                out _,
                out var diag,
                minValidBins))
        {
            // The reason is the one TryMeasureBand produced, and the residual is reported as NaN
            // because no slope was obtained.
            return new Result(false, 0.0, diag, binCount, fitScore, double.NaN);
        }

        var residual = ResidualDelayMsFromSlope(slopeDegPerHz, convention);
        if (!double.IsFinite(residual))
        {
            return new Result(false, 0.0, "Fine unavailable — non-finite residual.", binCount, fitScore, double.NaN);
        }

        // An over-limit residual is a failure with ResidualDelayMs 0, but the raw value is kept in
        // ResidualBeforeClampMs for display.
        if (Math.Abs(residual) > MaxSanityCorrectionMs)
        {
            return new Result(
                false,
                0.0,
                $"Fine unavailable — residual |{residual:0.###}| ms exceeds sanity ({MaxSanityCorrectionMs} ms).",
                binCount,
                fitScore,
                residual);
        }

        // On success the residual appears twice, once as the value to use and once as the
        // unclamped value.
        return new Result(true, residual, "Fine residual estimated.", binCount, fitScore, residual);
    }

    public static double ClampPerRun(double residualMs)
    {
        // A non-finite input becomes 0, so a failed estimate moves nothing.
        if (!double.IsFinite(residualMs))
        {
            return 0.0;
        }

        // Symmetric limit of ±5 ms. Example: 7.2 becomes 5.0, -6 becomes -5.0, and 1.3 is
        // unchanged.
        return residualMs > 5.0 ? 5.0 :
            residualMs < -5.0 ? -5.0 : residualMs;
    }

    /// <summary>
    /// Count display phase wraps (diagnostic).
    /// Uses the same resolved <paramref name="targetPhaseDeg"/> fold as Display / Fine / Apply.
    /// </summary>
    public static int CountDisplayWraps(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        double effectiveDelayMs,
        PhaseCompensationConvention convention,
        double targetPhaseDeg = 0.0,
        double bandLowHz = BandLowHz,
        double bandHighHz = BandHighHz) =>
        CountWraps(
            frequenciesHz,
            rawPhaseDegrees,
            effectiveDelayMs,
            convention,
            targetPhaseDeg,
            bandLowHz,
            bandHighHz);


    /// <summary>
    /// Select which candidate to commit to.
    /// Primary criterion: lower |aligned slope| (proxy for fewer phase wraps in the band).
    /// Tie-breakers: lower circular residual, then lower weighted RMSE residual, then higher
    /// weighted fit score, then fewer visible coherent-band wraps.
    /// </summary>
    private static bool IsBetter(
        CandidateScore a,
        CandidateScore b)
    {
        // Tolerances for deciding that two values differ; a difference within them counts as a tie
        // and passes control to the next criterion.
        const double slopeEps = 1e-12;
        const double rmsEps = 1e-9;
        const double circularEps = 1e-6;
        // Prefer lower absolute slope (primary wrap proxy)
        if (a.AbsSlope + slopeEps < b.AbsSlope)
        {
            return true;
        }

        if (b.AbsSlope + slopeEps < a.AbsSlope)
        {
            return false;
        }

        // Prefer lower circular residual (mod-360 alignment) when both sides are finite.
        if (double.IsFinite(a.CircularRms) && double.IsFinite(b.CircularRms))
        {
            // The circular test is skipped when either side is NaN, so a missing circular value
            // never decides the order.
            if (a.CircularRms + circularEps < b.CircularRms)
            {
                return true;
            }

            if (b.CircularRms + circularEps < a.CircularRms)
            {
                return false;
            }
        }

        // Prefer lower weighted phase residual RMS (unwrapped least-squares)
        if (a.Rms + rmsEps < b.Rms)
        {
            return true;
        }

        if (b.Rms + rmsEps < a.Rms)
        {
            return false;
        }

        // Prefer higher weighted fit quality
        if (a.FitScore > b.FitScore + rmsEps)
        {
            return true;
        }

        // If every criterion ties, equal wrap counts make the final test false, so the existing
        // best stays.
        if (b.FitScore > a.FitScore + rmsEps)
        {
            return false;
        }

        // Last: prefer fewer visible coherent-band wraps
        return a.WrapCount < b.WrapCount;
    }

    /// <summary>
    /// Every rejection leaves AppliedDeltaMs at 0 and sets only IsRejected. A reason that does not
    /// already start with "Fine rejected" gets that prefix, compared without regard to case.
    /// </summary>
    private static NoiseTfFineDelayEstimator.Evaluation Reject(
        PhaseCompensationConvention lockedSign,
        string reason,
        double slopeBefore,
        double proposed,
        double candidateEffective,
        int bins,
        double fit,
        int wrapsBefore,
        int wrapsAfter,
        double absAfter = double.NaN,
        double improvement = double.NaN,
        double bandLow = BandLowHz,
        double bandHigh = BandHighHz,
        IReadOnlyList<double>? candidates = null,
        string diagnostic = "",
        double rmsBefore = double.NaN,
        double rmsAfter = double.NaN,
        NoiseTfFinePolarityTargetMode polarityMode = NoiseTfFinePolarityTargetMode.Auto,
        double targetPhaseDeg = 0.0,
        double circularBefore = double.NaN,
        double circularAfter = double.NaN) =>
        new(
            IsConverged: false,
            IsAccepted: false,
            IsRejected: true,
            Reason:
            reason.StartsWith("Fine rejected", StringComparison.OrdinalIgnoreCase)
                ? reason
                : $"Fine rejected: {reason}",
            SlopeBeforeDegPerHz: slopeBefore,
            AbsSlopeBefore: Math.Abs(slopeBefore),
            ProposedDeltaMs: proposed,
            AppliedDeltaMs: 0.0,
            CandidateEffectiveMs: candidateEffective,
            AbsSlopeAfter: absAfter,
            ImprovementRatio: improvement,
            ValidBinCount: bins,
            FitScore: fit,
            WrapCountBefore: wrapsBefore,
            WrapCountAfter: wrapsAfter,
            LockedSign: lockedSign,
            BandLowHzSelected: bandLow,
            BandHighHzSelected: bandHigh,
            DiagnosticDetail: diagnostic,
            CandidatesTestedMs: candidates,
            WeightedRmsBefore: rmsBefore,
            WeightedRmsAfter: rmsAfter,
            PolarityMode: polarityMode,
            TargetPhaseDeg: targetPhaseDeg,
            CircularResidualBefore: circularBefore,
            CircularResidualAfter: circularAfter);

    /// <summary>
    /// Builds one line of diagnostic text. Invariant culture keeps decimal points fixed whatever
    /// the user's locale is.
    /// </summary>
    private static string FormatDiag(
        double effectiveBefore,
        double residualProposal,
        IReadOnlyList<double> candidates,
        double bestEffective,
        double slopeBefore,
        double slopeAfter,
        double bandLow,
        double bandHigh,
        int bins,
        PhaseCompensationConvention sign,
        double targetPhaseDeg = 0.0,
        double circularBefore = double.NaN,
        double circularAfter = double.NaN,
        bool accepted = false)
    {
        // Candidates are written in test order and separated by spaces, each with up to six
        // decimals.
        var candStr = string.Join(" ", candidates.Select(c => c.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)));
        var targetLabel = NoiseTfFinePolarityTarget.FormatTargetLabel(targetPhaseDeg);
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Fine target={targetLabel} circular {circularBefore:0.###}→{circularAfter:0.###} Accepted={accepted} " +
            $"EffBefore={effectiveBefore:0.######} residual={residualProposal:+0.######;-0.######} candidates=[{candStr}] " +
            $"best={bestEffective:0.######} slope {slopeBefore:0.###}→{slopeAfter:0.###} band={bandLow:0}-{bandHigh:0} " +
            $"bins={bins} sign={(int)sign}");
    }

    /// <summary>
    /// Count display wraps across the configured coherent band using the same path as the
    /// NoiseBandlimitedEnhancedTf phase charts (locked convention, resolved target).
    /// </summary>
    private static int CountWraps(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        double effectiveDelayMs,
        PhaseCompensationConvention convention,
        double targetPhaseDeg,
        double bandLowHz,
        double bandHighHz)
    {
        // Display-fold to the SAME target the Display/Find/Apply use (resolved target).
        var compensated = NoiseTfPhaseDisplayBuilder.BuildDisplayedPhaseDegrees(
            frequenciesHz,
            rawPhaseDegrees,
            effectiveDelayMs,
            convention);

        // Fold every bin near the target before counting wraps, so the count
        // matches the visible display.
        var foldedAll = new double[compensated.Length];
        // Every bin is folded, not just the band, so wraps are found on the same continuous trace
        // the user sees, and only then filtered by band.
        for (var i = 0; i < compensated.Length; i++)
        {
            foldedAll[i] = NoiseTfFinePolarityTarget.FoldDisplayNearTarget(compensated[i], targetPhaseDeg);
        }

        // Wraps are located over the whole spectrum; the band limits are applied afterwards to the
        // frequencies returned.
        var wrapFrequencies = NoiseTfResidualPhaseDiagnostics.FindWrapFrequenciesHz(
            frequenciesHz,
            foldedAll,
            270.0);

        // A non-finite or empty band counts every wrap instead of none.
        if (!double.IsFinite(bandLowHz) ||
            !double.IsFinite(bandHighHz) ||
            bandHighHz <= bandLowHz)
        {
            return wrapFrequencies.Length;
        }

        var band = 0;
        foreach (var bin in wrapFrequencies)
        {
            // Both band edges are inclusive, as in TryMeasureBand.
            if (bin >= bandLowHz && bin <= bandHighHz)
            {
                band++;
            }
        }

        return band;
    }

    /// <summary>
    /// Measure a single band with the locked convention. Returns false with a reason when
    /// the band has too few usable bins.
    /// </summary>
    private static bool TryMeasureBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double effectiveDelayMs,
        PhaseCompensationConvention convention,
        double bandLowHz,
        double bandHighHz,
        double minBinCoherence,
        out double slopeDegPerHz,
        out double fitScore,
        out int validBins,
        out double weightedRms,
        out string reason,
        int minValidBins = MinValidBins)
    {
        // Outputs start as NaN, zero or empty, so any early return leaves them in that state.
        slopeDegPerHz = double.NaN;
        fitScore = double.NaN;
        validBins = 0;
        weightedRms = double.NaN;
        reason = "";

        // Fewer input frequencies than the required bin count cannot pass the band filter, so this
        // rejects early with the same reason text.
        if (frequenciesHz.Count < minValidBins ||
            rawPhaseDegrees.Count != frequenciesHz.Count ||
            coherenceGamma2.Count != frequenciesHz.Count ||
            !double.IsFinite(effectiveDelayMs))
        {
            reason = "Fine rejected: insufficient coherence";
            return false;
        }

        // The candidate delay is removed from the raw phase first, so the slope that remains is
        // the residual at that delay.
        var compensatedPhase = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
            frequenciesHz,
            rawPhaseDegrees,
            effectiveDelayMs,
            convention).PhaseDegrees;
        // Unwrapping runs over the full spectrum before the band filter, so phase continuity is
        // kept across bins that are later excluded.
        var unwrapped = PhaseDelayCompensationSignResolver.UnwrapPhaseDegreesForEvaluation(
            frequenciesHz,
            compensatedPhase);

        var xs = new List<double>();
        var ys = new List<double>();
        var ws = new List<double>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            var y = unwrapped[i];
            var g = coherenceGamma2[i];
            // Bins are dropped for a non-finite frequency, phase or coherence, for falling outside
            // the inclusive band, or for low coherence.
            if (!double.IsFinite(f) ||
                !double.IsFinite(y) ||
                !double.IsFinite(g) ||
                f < bandLowHz ||
                f > bandHighHz ||
                g < minBinCoherence)
            {
                continue;
            }

            xs.Add(f);
            ys.Add(y);
            // Coherence is the weight. The floor matters only if the minimum coherence is at or
            // below 1e-6; otherwise every kept bin already has a larger weight.
            ws.Add(Math.Max(g, 1e-6));
        }

        validBins = xs.Count;
        // validBins is set before this check, so a failed band still reports how many bins it had.
        if (xs.Count < minValidBins)
        {
            reason = $"Fine rejected: insufficient coherence (have {xs.Count}, need ≥{minValidBins})";
            return false;
        }

        // The slope stays in deg/Hz; ResidualDelayMsFromSlope converts it to ms.
        if (!TryWeightedLinearFit(xs, ys, ws, out slopeDegPerHz, out fitScore, out weightedRms))
        {
            reason = "Fine rejected: no valid phase fit";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Weighted least-squares line through (frequency, phase). Besides the slope it returns a
    /// weighted R² as fitScore and the weighted RMS of the residuals.
    /// </summary>
    private static bool TryWeightedLinearFit(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        IReadOnlyList<double> w,
        out double slope,
        out double fitScore,
        out double weightedRms)
    {
        slope = double.NaN;
        fitScore = double.NaN;
        weightedRms = double.NaN;

        var n = x.Count;
        // A line needs at least two points; callers already require 8 or 16.
        if (n < 2)
        {
            return false;
        }

        double sw = 0, swx = 0, swy = 0, swxx = 0, swxy = 0;
        for (var i = 0; i < n; i++)
        {
            var wi = w[i];
            sw += wi;
            swx += wi * x[i];
            swy += wi * y[i];
            swxx += wi * x[i] * x[i];
            swxy += wi * x[i] * y[i];
        }

        // Zero total weight would make the intercept and the RMS divide by zero.
        if (sw <= 0)
        {
            return false;
        }

        // The denominator is near zero when all kept frequencies are effectively equal, so no
        // slope can be found.
        var denom = sw * swxx - swx * swx;
        if (Math.Abs(denom) < 1e-18)
        {
            return false;
        }

        // Example: x = 100 and 200, y = 10 and 20, unit weights give sums 2, 300, 30, 50000 and
        // 5000; denom = 10000, slope = (10000 - 9000) / 10000 = 0.1 deg/Hz, intercept 0.
        slope = (sw * swxy - swx * swy) / denom;
        var intercept = (swy - slope * swx) / sw;

        double sse = 0, sst = 0;
        var meanY = swy / sw;
        for (var i = 0; i < n; i++)
        {
            var pred = intercept + (slope * x[i]);
            var r = y[i] - pred;
            sse += w[i] * r * r;
            var dev = y[i] - meanY;
            sst += w[i] * dev * dev;
        }

        // When the phase values barely vary, total variance is near zero and the fit is scored as
        // perfect (1.0) instead of dividing by it.
        fitScore = sst > 1e-12 ? 1.0 - (sse / sst) : 1.0;
        // The RMS is weighted by coherence and has the same units as the phase, degrees.
        weightedRms = Math.Sqrt(sse / sw);
        // A finite slope is the only success test; the fit score and RMS are returned even if they
        // are poor.
        return double.IsFinite(slope);
    }

    /// <summary>
    /// Extra bands tried after the requested band when its upper edge is above 250 Hz.
    /// </summary>
    private static readonly (double Low, double High)[] CandidateBands =
    {
        (300.0, 8000.0),
        (500.0, 6000.0),
        (800.0, 8000.0),
        (1000.0, 10000.0)
    };

    /// <summary>
    /// Extra bands tried when the requested band ends at or below 250 Hz.
    /// </summary>
    private static readonly (double Low, double High)[] LfCandidateBands =
    {
        (30.0, 150.0),
        (35.0, 140.0),
        (40.0, 120.0),
        (50.0, 180.0)
    };

    /// <summary>
    /// The measurements of one candidate delay, used by the commit gates and by IsBetter;
    /// EffectiveMs is the absolute delay, not a delta.
    /// </summary>
    private sealed record CandidateScore(
        double EffectiveMs,
        double AbsSlope,
        double Slope,
        double FitScore,
        double Rms,
        int BinCount,
        int WrapCount,
        double CircularRms);

    /// <summary>
    /// Result of Evaluate. Slope, bin, fit and band fields describe the band chosen at the current
    /// delay, while the After fields describe the committed or rejected candidate where one was
    /// measured.
    /// </summary>
    public sealed record Evaluation(
        bool IsConverged,
        bool IsAccepted,
        bool IsRejected,
        string Reason,
        double SlopeBeforeDegPerHz,
        double AbsSlopeBefore,
        double ProposedDeltaMs,
        double AppliedDeltaMs,
        double CandidateEffectiveMs,
        double AbsSlopeAfter,
        double ImprovementRatio,
        int ValidBinCount,
        double FitScore,
        int WrapCountBefore,
        int WrapCountAfter,
        PhaseCompensationConvention LockedSign,
        double BandLowHzSelected = BandLowHz,
        double BandHighHzSelected = BandHighHz,
        string DiagnosticDetail = "",
        IReadOnlyList<double>? CandidatesTestedMs = null,
        double WeightedRmsBefore = double.NaN,
        double WeightedRmsAfter = double.NaN,
        NoiseTfFinePolarityTargetMode PolarityMode = NoiseTfFinePolarityTargetMode.Auto,
        double TargetPhaseDeg = 0.0,
        double CircularResidualBefore = double.NaN,
        double CircularResidualAfter = double.NaN);

    /// <summary>
    /// Result of EstimateResidual. ResidualDelayMs is 0 on any failure, while ResidualBeforeClampMs
    /// keeps the raw residual where one was computed.
    /// </summary>
    public sealed record Result(
        bool Success,
        double ResidualDelayMs,
        string Reason,
        int ValidBinCount,
        double FitScore,
        double ResidualBeforeClampMs = double.NaN);
}
