/*
 * Decides whether a sweep measurement is in normal or inverted polarity from its phase. Score
 * converts phase to degrees, picks one of two delay-compensation conventions, and builds a local
 * magnitude average used to reject notches. It then sums the cosine of phase over filtered bass
 * and treble octave bins, weighting each bin by linear amplitude and coherence. A cosine near +1
 * means phase near 0, which reads as normal. A cosine near −1 means phase near ±π, which reads as
 * inverted. The weighted mean is mapped to two complementary 0–1 scores, and separate per-group
 * verdicts are used to detect a bass/treble conflict.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Complex-vector polarity score (primary). Phase near ±π matters; |φ| must not be the score.</summary>
public static class SweepComplexPhasePolarityScorer
{
    /// <summary>
    /// IsValid is true only with a Positive or Negative polarity. Invalid results carry Unknown or
    /// Mixed, and the scores are zero unless they were computed before the rejection.
    /// </summary>
    public readonly record struct ScoreResult(
        bool IsValid,
        MeasuredPolarityKind Polarity,
        double NormalScore,
        double InvertedScore,
        double BestScore,
        double ScoreMargin,
        int ValidPhaseBins,
        MeasuredPolarityKind BassPolarity,
        MeasuredPolarityKind TreblePolarity,
        string Reason);

    /// <summary>
    /// A bin more than this many dB below its local smoothed magnitude is treated as a notch and
    /// dropped, since its phase is not used.
    /// </summary>
    public const double NotchDepthDb = 14.0;
    public const double MinMagDb = -55.0;
    public const double MinCoherence = 0.25;
    /// <summary>
    /// Bins from 1600 to 2500 Hz inclusive are excluded from both groups and from the choice of
    /// compensation convention.
    /// </summary>
    public const double CrossoverExcludeLowHz = 1600.0;
    public const double CrossoverExcludeHighHz = 2500.0;
    public const int MinBinsPerGroup = 4;
    public const int LocalMagSmoothHalfWidth = 2;

    public static ScoreResult Invalid(string reason) =>
        new(false, MeasuredPolarityKind.Unknown, 0, 0, 0, 0, 0, MeasuredPolarityKind.Unknown, MeasuredPolarityKind.Unknown, reason);

    public static ScoreResult Score(SweepMeasurementResult? result)
    {
        if (result == null)
        {
            return Invalid("no_result");
        }

        var freqs = result.FrequenciesHz;
        var mag = result.MagnitudeDb;
        var phase = result.PhaseRadians;
        // Requires more than 8 frequency bins and equal-length magnitude and phase arrays.
        if (freqs == null || freqs.Length <= 8 || mag.Length != freqs.Length || phase.Length != freqs.Length)
        {
            return Invalid("phase_arrays_missing");
        }

        var gamma2 = result.MagnitudeCoherenceGamma2;
        // Coherence is used only when its length matches the frequencies. Otherwise null is
        // passed, and bins are neither gated nor weighted by coherence.
        var hasCoh = gamma2.Length == freqs.Length;
        var dMs = result.TotalMeasuredDelayMs;
        // A non-finite or negative delay becomes 0, which makes ResolveBestCompensatedDegrees
        // return the raw phase.
        if (!double.IsFinite(dMs) || dMs < 0)
        {
            dMs = 0;
        }

        var rawDeg = new double[freqs.Length];
        for (var i = 0; i < freqs.Length; i++)
        {
            rawDeg[i] = phase[i] * (180.0 / Math.PI);
        }

        var compDeg = ResolveBestCompensatedDegrees(freqs, rawDeg, dMs);
        var smoothMag = BuildLocalSmoothedMagDb(mag);
        var bass = ScoreGroup(freqs, mag, smoothMag, compDeg, hasCoh ? gamma2 : null, SweepPolarityTargetCatalog.BassCentersHz);
        var treble = ScoreGroup(freqs, mag, smoothMag, compDeg, hasCoh ? gamma2 : null, SweepPolarityTargetCatalog.TrebleCentersHz);
        var validPhaseBins = bass.ValidBins + treble.ValidBins;
        if (validPhaseBins < 8)
        {
            return Invalid("insufficient_phase_bins");
        }

        // Fails only when both groups are short, so a single group with enough bins can decide
        // polarity alone.
        if (bass.ValidBins < MinBinsPerGroup && treble.ValidBins < MinBinsPerGroup)
        {
            return Invalid("insufficient_group_bins");
        }

        var wSum = bass.WeightSum + treble.WeightSum;
        if (wSum <= 1e-18)
        {
            return Invalid("zero_weight");
        }

        // Worked example: a weighted mean cosine of 0.6 gives a normal score of 0.8 and an
        // inverted score of 0.2, so the margin is 0.6. For any mean in [−1, 1] the two scores sum
        // to 1, and the margin equals |meanRe|.
        var meanRe = (bass.WeightedRe + treble.WeightedRe) / wSum;
        var normalScore = Clamp01((meanRe + 1.0) * 0.5);
        var invertedScore = Clamp01((-meanRe + 1.0) * 0.5);
        var bestScore = Math.Max(normalScore, invertedScore);
        var marginAbs = Math.Abs(normalScore - invertedScore);

        var bp = ResolveGroupPolarity(bass);
        var tp = ResolveGroupPolarity(treble);
        // Mixed is reported only when both groups reach opposite definite verdicts and the
        // combined best score stays under 0.7 (|meanRe| < 0.4). A stronger overall score lets the
        // dominant group decide.
        if (bp is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative &&
            tp is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative &&
            bp != tp &&
            bestScore < 0.7)
        {
            return new ScoreResult(false, MeasuredPolarityKind.Mixed, normalScore, invertedScore, bestScore, marginAbs,
                validPhaseBins, bp, tp, "bass_treble_phase_conflict");
        }

        // A margin under 0.08 means |meanRe| < 0.08, i.e. the mean phase sits too close to ±90° to
        // choose.
        if (bestScore < 0.5 || marginAbs < 0.08)
        {
            return new ScoreResult(false, MeasuredPolarityKind.Unknown, normalScore, invertedScore, bestScore, marginAbs,
                validPhaseBins, bp, tp, "phase_score_weak");
        }

        var polarity = normalScore > invertedScore ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
        return new ScoreResult(true, polarity, normalScore, invertedScore, bestScore, marginAbs, validPhaseBins, bp, tp,
            "phase_dual_ok");
    }

    /// <summary>
    /// Returns true when both dB lists have equal length, every value is finite, and each pair
    /// differs by at most 1e-9. Two empty lists count as equal.
    /// </summary>
    public static bool MagnitudesEqualForHAndNegH(IReadOnlyList<double> magDbH, IReadOnlyList<double> magDbNegH)
    {
        if (magDbH.Count != magDbNegH.Count)
        {
            return false;
        }

        for (var i = 0; i < magDbH.Count; i++)
        {
            if (!double.IsFinite(magDbH[i]) || !double.IsFinite(magDbNegH[i]))
            {
                return false;
            }

            if (Math.Abs(magDbH[i] - magDbNegH[i]) > 1e-9)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With no delay, a copy of the raw phase is returned. Otherwise both conventions are applied,
    /// and the one whose passband mean cosine has the larger absolute value wins, meaning its
    /// phases cluster nearer 0 or ±π. Ties go to AddDelayPhase.
    /// </summary>
    private static double[] ResolveBestCompensatedDegrees(IReadOnlyList<double> freqs, IReadOnlyList<double> rawDeg, double delayMs)
    {
        if (delayMs <= 0)
        {
            return rawDeg is double[] d0 ? (double[])d0.Clone() : rawDeg.ToArray();
        }

        var aComp = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
            freqs, rawDeg, delayMs, PhaseCompensationConvention.AddDelayPhase).PhaseDegrees;
        var bComp = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
            freqs, rawDeg, delayMs, PhaseCompensationConvention.SubtractDelayPhase).PhaseDegrees;
        var ma = PassbandAbsMeanReal(freqs, aComp);
        var mb = PassbandAbsMeanReal(freqs, bComp);
        return ma >= mb ? aComp : bComp;
    }

    /// <summary>
    /// The absolute value makes clustering near ±π count as much as clustering near 0. If no bin is
    /// in a target octave outside the crossover band with finite phase, the result is 0.
    /// </summary>
    private static double PassbandAbsMeanReal(IReadOnlyList<double> freqs, IReadOnlyList<double> deg)
    {
        double sum = 0;
        var n = 0;
        for (var i = 0; i < freqs.Count; i++)
        {
            var f = freqs[i];
            if (!IsInAnyTargetOctave(f) || IsInCrossoverExclude(f))
            {
                continue;
            }

            var d = deg[i];
            if (!double.IsFinite(d))
            {
                continue;
            }

            sum += Math.Cos(d * (Math.PI / 180.0));
            n++;
        }

        return n == 0 ? 0 : Math.Abs(sum / n);
    }

    /// <summary>
    /// Holds the running sums for one band group. WeightedRe / WeightSum is that group's weighted
    /// mean cosine.
    /// </summary>
    private readonly struct GroupAccum
    {
        public GroupAccum(double weightedRe, double weightSum, int validBins)
        {
            WeightedRe = weightedRe;
            WeightSum = weightSum;
            ValidBins = validBins;
        }

        public double WeightedRe { get; }
        public double WeightSum { get; }
        public int ValidBins { get; }
    }

    /// <summary>
    /// Filters are applied in order: octave membership, crossover exclusion, magnitude floor,
    /// coherence floor, notch depth, finite phase. A bin contributes only if it passes all of them.
    /// </summary>
    private static GroupAccum ScoreGroup(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> magDb,
        IReadOnlyList<double> smoothMag,
        IReadOnlyList<double> compensatedDeg,
        IReadOnlyList<double>? coh,
        IReadOnlyList<double> centersHz)
    {
        double weightedRe = 0;
        double weightSum = 0;
        var validBins = 0;
        for (var i = 0; i < freqs.Count; i++)
        {
            var f = freqs[i];
            if (!IsInCentersOctave(f, centersHz) || IsInCrossoverExclude(f))
            {
                continue;
            }

            var m = magDb[i];
            if (!double.IsFinite(m) || m < MinMagDb)
            {
                continue;
            }

            if (coh != null && (!double.IsFinite(coh[i]) || coh[i] < MinCoherence))
            {
                continue;
            }

            var sm = smoothMag[i];
            // Notch test is skipped when the smoothed value is non-finite.
            if (double.IsFinite(sm) && m < sm - NotchDepthDb)
            {
                continue;
            }

            var d = compensatedDeg[i];
            if (!double.IsFinite(d))
            {
                continue;
            }

            var re = Math.Cos(d * (Math.PI / 180.0));
            // Converts dB to linear amplitude: 0 dB gives 1, and the −55 dB floor gives about
            // 0.0018. The 1e-6 floor keeps every weight positive.
            var amp = Math.Pow(10.0, m / 20.0);
            var w = Math.Max(1e-6, amp);
            if (coh != null && double.IsFinite(coh[i]))
            {
                // Coherence clamps to [0.05, 1], but bins under 0.25 were already dropped, so the
                // effective factor lies between 0.25 and 1.
                w *= Math.Clamp(coh[i], 0.05, 1.0);
            }

            weightedRe += w * re;
            weightSum += w;
            validBins++;
        }

        return new GroupAccum(weightedRe, weightSum, validBins);
    }

    /// <summary>
    /// Applies the overall thresholds to one group, returning Unknown when there are too few bins,
    /// no weight, or a margin under 0.08.
    /// </summary>
    private static MeasuredPolarityKind ResolveGroupPolarity(GroupAccum g)
    {
        if (g.ValidBins < MinBinsPerGroup || g.WeightSum <= 1e-18)
        {
            return MeasuredPolarityKind.Unknown;
        }

        var meanRe = g.WeightedRe / g.WeightSum;
        var ns = Clamp01((meanRe + 1.0) * 0.5);
        var inv = Clamp01((-meanRe + 1.0) * 0.5);
        if (Math.Max(ns, inv) < 0.5)
        {
            return MeasuredPolarityKind.Unknown;
        }

        if (Math.Abs(ns - inv) < 0.08)
        {
            return MeasuredPolarityKind.Unknown;
        }

        return ns > inv ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
    }

    /// <summary>
    /// Averages each bin with up to two neighbours on each side (five bins at most, fewer at the
    /// ends), ignoring non-finite values. If no value in the span is finite, the bin keeps its own
    /// value.
    /// </summary>
    private static double[] BuildLocalSmoothedMagDb(IReadOnlyList<double> magDb)
    {
        var n = magDb.Count;
        var outSm = new double[n];
        for (var i = 0; i < n; i++)
        {
            double sum = 0;
            var cnt = 0;
            var lo = Math.Max(0, i - LocalMagSmoothHalfWidth);
            var hi = Math.Min(n - 1, i + LocalMagSmoothHalfWidth);
            for (var j = lo; j <= hi; j++)
            {
                if (double.IsFinite(magDb[j]))
                {
                    sum += magDb[j];
                    cnt++;
                }
            }

            outSm[i] = cnt > 0 ? sum / cnt : magDb[i];
        }

        return outSm;
    }

    private static bool IsInAnyTargetOctave(double f) =>
        IsInCentersOctave(f, SweepPolarityTargetCatalog.BassCentersHz) ||
        IsInCentersOctave(f, SweepPolarityTargetCatalog.TrebleCentersHz);

    /// <summary>
    /// Octave bounds come from SweepPolarityTargetCatalog and are inclusive. Non-finite or
    /// non-positive frequencies never match.
    /// </summary>
    private static bool IsInCentersOctave(double f, IReadOnlyList<double> centers)
    {
        if (!double.IsFinite(f) || f <= 0)
        {
            return false;
        }

        for (var k = 0; k < centers.Count; k++)
        {
            var c = centers[k];
            if (f >= SweepPolarityTargetCatalog.OctaveLowHz(c) && f <= SweepPolarityTargetCatalog.OctaveHighHz(c))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsInCrossoverExclude(double f) =>
        f >= CrossoverExcludeLowHz && f <= CrossoverExcludeHighHz;

    /// <summary>
    /// A non-finite input maps to 0 instead of propagating NaN into the scores.
    /// </summary>
    private static double Clamp01(double v)
    {
        if (!double.IsFinite(v))
        {
            return 0;
        }

        return Math.Clamp(v, 0.0, 1.0);
    }
}
