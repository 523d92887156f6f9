/*
 * Picks a band for phase analysis by clamping each fixed candidate window into the search range
 * and scoring it by its mean finite coherence. It returns the highest-scoring window that still
 * holds at least PhaseRegionAnalyzer.MinRegionPoints frequencies. It returns null when the inputs
 * are empty, null or mismatched, or when no window qualifies.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Auto-pick framing Low/High within speaker band using coherence only (read-only).
/// </summary>
public static class PhaseRegionAutoPicker
{
    public const double DefaultSearchLowHz = 300;
    public const double DefaultSearchHighHz = 2000;

    private static readonly (double Low, double High)[] CandidateWindows =
    {
        (300, 2000),
        (200, 2000),
        (200, 1000),
        (400, 1600),
        (500, 2000),
        (300, 1200),
        (800, 2000),
        (200, 800),
        (1000, 2000),
    };

    public static PhaseRegionBounds? TryFindBestCoherenceRegion(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> coherenceGamma2,
        double searchLowHz = DefaultSearchLowHz,
        double searchHighHz = DefaultSearchHighHz)
    {
        if (frequenciesHz.Count == 0 || coherenceGamma2 == null || coherenceGamma2.Count != frequenciesHz.Count)
            return null;

        PhaseRegionBounds? best = null;
        var bestScore = double.NegativeInfinity;

        foreach (var (lo, hi) in CandidateWindows)
        {
            // Clamping can collapse windows: with the default 300–2000 Hz search, (200, 2000)
            // becomes (300, 2000) again and (200, 800) becomes (300, 800).
            var clampLo = Math.Max(lo, searchLowHz);
            var clampHi = Math.Min(hi, searchHighHz);
            var bounds = new PhaseRegionBounds(clampLo, clampHi);
            if (!bounds.IsValid)
                continue;

            var score = AverageCoherenceInBand(frequenciesHz, coherenceGamma2, bounds);
            // Strict comparison means a tie keeps the earlier window, so a duplicate produced by
            // clamping never replaces the first copy.
            if (!double.IsFinite(score) || score <= bestScore)
                continue;

            // Checked after the score, so a high-scoring window with too few points is skipped
            // without updating bestScore, and a lower-scoring later window can still win.
            if (CountPointsInBand(frequenciesHz, bounds) < PhaseRegionAnalyzer.MinRegionPoints)
                continue;

            bestScore = score;
            best = bounds;
        }

        return best;
    }

    private static double AverageCoherenceInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> coherenceGamma2,
        PhaseRegionBounds bounds)
    {
        double sum = 0;
        var n = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
                continue;
            var g = coherenceGamma2[i];
            if (!double.IsFinite(g))
                continue;
            sum += g;
            n++;
        }

        return n > 0 ? sum / n : double.NaN;
    }

    /// <summary>
    /// Counts points by frequency alone, whether or not their coherence is finite.
    /// </summary>
    private static int CountPointsInBand(IReadOnlyList<double> frequenciesHz, PhaseRegionBounds bounds)
    {
        var n = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (double.IsFinite(f) && f >= bounds.LowHz && f <= bounds.HighHz)
                n++;
        }

        return n;
    }
}
