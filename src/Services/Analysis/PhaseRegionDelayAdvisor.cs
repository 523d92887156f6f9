/*
 * Decides whether the phase left in a region after delay compensation is close to a straight line
 * in frequency, the mark of a remaining timing offset, and returns an Advice record. Evaluate
 * reuses PhaseRegionAnalyzer's compensated unwrapped degrees, fits a line with its R², and
 * measures the RMS residual around that line. It advises only when the fit is tight, the residual
 * is small and the analyzer's per-octave slope is steep enough.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Advisory when region phase residual looks like linear timing after compensation (read-only).
/// </summary>
public static class PhaseRegionDelayAdvisor
{
    public const double MinLinearFitR2 = 0.92;
    public const double MaxResidualRmsDeg = 8.0;

    public sealed record Advice(
        bool ShouldAdviseFineDelayFirst,
        double LinearFitR2,
        double ResidualRmsDeg,
        string Message);

    public static Advice Evaluate(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        PhaseRegionBounds region,
        PhaseRegionAnalysisResult? analysis,
        double delayCompensationMs,
        bool delayCompensationOn)
    {
        // A missing analysis, an invalid region or too few in-band points give a neutral Advice:
        // no advice, zero R², NaN residual and an empty message.
        if (analysis == null || !region.IsValid)
            return new Advice(false, 0, double.NaN, string.Empty);

        if (!TryCollectRegionIndices(frequenciesHz, region.LowHz, region.HighHz, out var indices)
            || indices.Count < PhaseRegionAnalyzer.MinRegionPoints)
        {
            return new Advice(false, 0, double.NaN, string.Empty);
        }

        var compensated = PhaseRegionAnalyzer.BuildCompensatedUnwrappedDegrees(
            phaseRadians, frequenciesHz, indices, delayCompensationMs, delayCompensationOn);
        var freqInBand = new double[indices.Count];
        for (var k = 0; k < indices.Count; k++)
            freqInBand[k] = frequenciesHz[indices[k]];

        var (slope, intercept, r2) = LinearFitWithR2(freqInBand, compensated);
        var residualRms = ComputeResidualRms(freqInBand, compensated, slope, intercept);

        // All three must hold: R² ≥ 0.92, residual ≤ 8°, and a per-octave slope above 3° in
        // magnitude. A NaN slope fails the last test because comparisons with NaN are false.
        var shouldAdvise = r2 >= MinLinearFitR2
                           && residualRms <= MaxResidualRmsDeg
                           && Math.Abs(analysis.PhaseSlopeDegPerOctave) > 3.0;

        var message = shouldAdvise
            ? "This looks like delay error. Use Fine Delay From Region before FIR."
            : string.Empty;

        return new Advice(shouldAdvise, r2, residualRms, message);
    }

    private static bool TryCollectRegionIndices(
        IReadOnlyList<double> frequenciesHz,
        double lowHz,
        double highHz,
        out List<int> indices)
    {
        indices = new List<int>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (double.IsFinite(f) && f >= lowHz && f <= highHz)
                indices.Add(i);
        }

        return indices.Count > 0;
    }

    /// <summary>
    /// Least-squares line with its intercept at 0 Hz, and R² = 1 − SSres/SStot clamped to [0, 1].
    /// Fewer than three finite pairs, or identical x values, return (0, 0, 0). Near-constant phase
    /// (SStot ≈ 0) also gives R² 0, so a flat region is never advised.
    /// </summary>
    private static (double Slope, double Intercept, double R2) LinearFitWithR2(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y)
    {
        double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0, sumYY = 0;
        var n = 0;
        for (var i = 0; i < x.Count && i < y.Count; i++)
        {
            if (!double.IsFinite(x[i]) || !double.IsFinite(y[i]))
                continue;
            sumX += x[i];
            sumY += y[i];
            sumXY += x[i] * y[i];
            sumXX += x[i] * x[i];
            sumYY += y[i] * y[i];
            n++;
        }

        if (n < 3)
            return (0, 0, 0);

        var denom = n * sumXX - sumX * sumX;
        if (Math.Abs(denom) < 1e-18)
            return (0, 0, 0);

        var slope = (n * sumXY - sumX * sumY) / denom;
        var intercept = (sumY - slope * sumX) / n;
        double ssRes = 0;
        for (var i = 0; i < x.Count && i < y.Count; i++)
        {
            if (!double.IsFinite(x[i]) || !double.IsFinite(y[i]))
                continue;
            var pred = slope * x[i] + intercept;
            var res = y[i] - pred;
            ssRes += res * res;
        }

        // Total sum of squares from the one-pass identity Σy² − (Σy)²/n.
        var ssTot = sumYY - sumY * sumY / n;
        var r2 = ssTot > 1e-18 ? Math.Clamp(1 - ssRes / ssTot, 0, 1) : 0;
        return (slope, intercept, r2);
    }

    /// <summary>
    /// Root mean square of the residuals from the given line over finite pairs; residuals of 3° and
    /// −4° give √((9 + 16) / 2) ≈ 3.5°. With the (0, 0, 0) fallback it measures the RMS of the
    /// phase itself.
    /// </summary>
    private static double ComputeResidualRms(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        double slope,
        double intercept)
    {
        double sumSq = 0;
        var n = 0;
        for (var i = 0; i < x.Count && i < y.Count; i++)
        {
            if (!double.IsFinite(x[i]) || !double.IsFinite(y[i]))
                continue;
            var res = y[i] - (slope * x[i] + intercept);
            sumSq += res * res;
            n++;
        }

        return n > 0 ? Math.Sqrt(sumSq / n) : double.NaN;
    }
}
