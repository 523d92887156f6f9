/*
 * Searches inside a parent frequency band for a narrower band that scores better on coherence,
 * phase spread and magnitude dips. TryFindCleanerSubRegion scores the parent first. For each
 * shrink fraction it then builds up to four trimmed candidates, skips any with fewer than eight
 * in-band points, and keeps the highest finite score. That candidate is returned only if it beats
 * the parent by more than 0.02; otherwise the result is null. Each measurement list is read by the
 * same index as the frequency list, and a list of a different length adds nothing to its score
 * term.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Attempts to find a cleaner sub-region inside a parent FIR region (lab-safe, conservative).
/// </summary>
public static class FirStrongerSubRegionFinder
{
    /// <summary>
    /// Each fraction is the share of the parent span to trim; 0.25 of a 100–200 Hz parent removes
    /// 25 Hz.
    /// </summary>
    private static readonly double[] ShrinkFractions = { 0.15, 0.25, 0.35 };

    public static PhaseRegionBounds? TryFindCleanerSubRegion(
        PhaseRegionBounds parent,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> coherenceGamma2,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> phaseRadians)
    {
        // The parent needs at least eight frequency points overall, the same minimum each
        // candidate must have inside its own band.
        if (!parent.IsValid || frequenciesHz.Count < 8)
        {
            return null;
        }

        PhaseRegionBounds? best = null;
        var bestScore = double.NegativeInfinity;
        var parentScore = ScoreRegion(parent, frequenciesHz, coherenceGamma2, magnitudeDb, phaseRadians);

        // Only a strictly higher score replaces the best, so on a tie the earlier candidate stays:
        // the smaller shrink, and within one shrink the one yielded first.
        foreach (var shrink in ShrinkFractions)
        {
            foreach (var candidate in GenerateShrunkCandidates(parent, shrink))
            {
                if (!candidate.IsValid || CountPointsInBand(frequenciesHz, candidate) < 8)
                {
                    continue;
                }

                var score = ScoreRegion(candidate, frequenciesHz, coherenceGamma2, magnitudeDb, phaseRadians);
                if (!double.IsFinite(score) || score <= bestScore)
                {
                    continue;
                }

                bestScore = score;
                best = candidate;
            }
        }

        if (best == null || ReferenceEquals(best, parent))
        {
            return null;
        }

        // A candidate must beat the parent by more than 0.02, so a marginal gain still returns
        // null and the parent stays in use.
        if (bestScore <= parentScore + 0.02)
        {
            return null;
        }

        return best;
    }

    /// <summary>
    /// Example with a 100–200 Hz parent and fraction 0.25: delta 25 gives 125–175, 125–200 and
    /// 100–175. Centre 150 with half 37.5 gives 112.5–187.5, which trims only half the fraction
    /// from each side. A zero or negative span yields no candidates.
    /// </summary>
    private static IEnumerable<PhaseRegionBounds> GenerateShrunkCandidates(PhaseRegionBounds parent, double shrinkFraction)
    {
        var span = parent.HighHz - parent.LowHz;
        var delta = span * shrinkFraction;
        if (delta <= 0)
        {
            yield break;
        }

        yield return new PhaseRegionBounds(parent.LowHz + delta, parent.HighHz - delta);
        yield return new PhaseRegionBounds(parent.LowHz + delta, parent.HighHz);
        yield return new PhaseRegionBounds(parent.LowHz, parent.HighHz - delta);
        var center = (parent.LowHz + parent.HighHz) / 2.0;
        var half = span * (1.0 - shrinkFraction) / 2.0;
        if (half > 0)
        {
            yield return new PhaseRegionBounds(center - half, center + half);
        }
    }

    /// <summary>
    /// Mean coherence counts twice, while the phase term lies in (0,1]. If the band has no finite
    /// coherence value, that term becomes 0 rather than NaN, so the score stays finite.
    /// </summary>
    private static double ScoreRegion(
        PhaseRegionBounds bounds,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> coherenceGamma2,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> phaseRadians)
    {
        var gammaAvg = AverageInBand(frequenciesHz, coherenceGamma2, bounds.LowHz, bounds.HighHz);
        var phaseContinuity = ScorePhaseContinuity(frequenciesHz, phaseRadians, bounds);
        var dipPenalty = ScoreMagnitudeDipPenalty(frequenciesHz, magnitudeDb, bounds);

        return (double.IsFinite(gammaAvg) ? gammaAvg * 2.0 : 0.0) + phaseContinuity - dipPenalty;
    }

    /// <summary>
    /// Returns 1/(1+standard deviation) of the finite in-band phases, so the result lies in (0,1].
    /// A spread of 1 rad gives 0.5 and a constant phase gives 1. Phases are used as given, without
    /// unwrapping. Fewer than three points, or a list of the wrong length, scores 0.
    /// </summary>
    private static double ScorePhaseContinuity(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseRadians,
        PhaseRegionBounds bounds)
    {
        if (phaseRadians == null || phaseRadians.Count != frequenciesHz.Count)
        {
            return 0.0;
        }

        var inBand = new List<double>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
            {
                continue;
            }

            var p = phaseRadians[i];
            if (double.IsFinite(p))
            {
                inBand.Add(p);
            }
        }

        if (inBand.Count < 3)
        {
            return 0.0;
        }

        var mean = inBand.Average();
        var variance = inBand.Select(v => (v - mean) * (v - mean)).Average();
        return 1.0 / (1.0 + Math.Sqrt(variance));
    }

    /// <summary>
    /// The penalty depends on the lowest finite in-band magnitude: below -6 dB costs 1.5, below -3
    /// dB costs 0.5, otherwise nothing. A minimum of -4 dB costs 0.5. With no finite value, or a
    /// list of the wrong length, there is no penalty.
    /// </summary>
    private static double ScoreMagnitudeDipPenalty(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        PhaseRegionBounds bounds)
    {
        if (magnitudeDb == null || magnitudeDb.Count != frequenciesHz.Count)
        {
            return 0.0;
        }

        var minDb = double.PositiveInfinity;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
            {
                continue;
            }

            var db = magnitudeDb[i];
            if (double.IsFinite(db))
            {
                minDb = Math.Min(minDb, db);
            }
        }

        if (!double.IsFinite(minDb))
        {
            return 0.0;
        }

        if (minDb < -6.0)
        {
            return 1.5;
        }

        return minDb < -3.0 ? 0.5 : 0.0;
    }

    /// <summary>
    /// NaN means no usable data, either from mismatched lengths or from no finite in-band value.
    /// Both band edges are inclusive.
    /// </summary>
    private static double AverageInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> values,
        double lowHz,
        double highHz)
    {
        if (values == null || values.Count != frequenciesHz.Count)
        {
            return double.NaN;
        }

        double sum = 0;
        var count = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < lowHz || f > highHz)
            {
                continue;
            }

            var value = values[i];
            if (!double.IsFinite(value))
            {
                continue;
            }

            sum += value;
            count++;
        }

        return count > 0 ? sum / count : double.NaN;
    }

    /// <summary>
    /// Both edges are inclusive and non-finite frequencies are skipped, the same rules the scoring
    /// loops use.
    /// </summary>
    private static int CountPointsInBand(IReadOnlyList<double> frequenciesHz, PhaseRegionBounds bounds)
    {
        var count = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (double.IsFinite(f) && f >= bounds.LowHz && f <= bounds.HighHz)
            {
                count++;
            }
        }

        return count;
    }
}
