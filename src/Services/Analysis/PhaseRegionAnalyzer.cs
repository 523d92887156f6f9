/*
 * Measures phase behaviour inside one frequency band, and compares two phase snapshots over a
 * band, without changing any input. Analyze keeps the points whose finite frequency lies in the
 * inclusive band and optionally removes a delay. It then unwraps to degrees and fits least-squares
 * slopes against Hz and against log2 frequency. The Hz slope becomes an equivalent delay,
 * coherence and magnitude are averaged over the band, and the result is graded.
 * CompareSnapshotsInRegion works on raw degree values and compares population variances.
 * BuildCompensatedUnwrappedDegrees is shared with the delay advisor, so both see the same
 * compensated phase.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// 單一 PEQ 可見域內之相位斜率／群延遲（v1.7.0，read-only）。
/// </summary>
public static class PhaseRegionAnalyzer
{
    public const double MinRegionSpanRatio = 1.2;
    /// <summary>
    /// Smallest number of in-band points accepted here; the auto picker and the delay advisor use
    /// the same floor.
    /// </summary>
    public const int MinRegionPoints = 8;
    /// <summary>
    /// Step between neighbouring unwrapped points, in degrees, above which the unwrap is treated as
    /// suspect.
    /// </summary>
    public const double UnwrapJumpThresholdDeg = 120;

    public static PhaseRegionAnalysisResult? Analyze(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double>? magnitudeDb,
        IReadOnlyList<double>? coherenceGamma2,
        PhaseRegionBounds bounds,
        double delayCompensationMs,
        bool delayCompensationOn)
    {
        // Returns null when the bounds are invalid, when the phase and frequency lists differ in
        // length, or when fewer than MinRegionPoints frequencies fall in the band.
        if (!bounds.IsValid || phaseRadians.Count != frequenciesHz.Count)
            return null;

        if (!TryCollectRegionIndices(frequenciesHz, bounds.LowHz, bounds.HighHz, out var indices)
            || indices.Count < MinRegionPoints)
        {
            return null;
        }

        var unwrapped = BuildCompensatedUnwrappedDegrees(phaseRadians, frequenciesHz, indices, delayCompensationMs, delayCompensationOn);
        if (unwrapped.Length < MinRegionPoints)
            return null;

        var freqInBand = new double[unwrapped.Length];
        for (var k = 0; k < indices.Count; k++)
            freqInBand[k] = frequenciesHz[indices[k]];

        var slopeDegPerHz = LinearSlopeHz(freqInBand, unwrapped);
        var slopeLog = LinearSlopeLogOct(freqInBand, unwrapped);
        // A pure delay of τ seconds has phase −360·f·τ degrees, so the slope in degrees per Hz is
        // −360·τ; for example, a slope of −0.36 °/Hz gives 0.36 / 360 = 0.001 s, which is 1 ms.
        var eqDelayMs = -slopeDegPerHz / 360.0 * 1000.0;
        // Averages are taken over the band bounds across the full arrays and skip non-finite
        // values. They are NaN when the optional list is null, differs in length, or has nothing
        // finite in the band.
        var avgGamma = AverageInRegion(coherenceGamma2, frequenciesHz, bounds.LowHz, bounds.HighHz);
        var avgMag = AverageInRegion(magnitudeDb, frequenciesHz, bounds.LowHz, bounds.HighHz);
        var unwrapJump = DetectUnwrapJump(unwrapped);
        var quality = ClassifyQuality(avgGamma, unwrapJump, indices.Count);

        return new PhaseRegionAnalysisResult
        {
            Bounds = bounds,
            PhaseSlopeDegPerHz = slopeDegPerHz,
            PhaseSlopeDegPerOctave = slopeLog,
            EstimatedDelayCorrectionMs = eqDelayMs,
            AvgCoherence = avgGamma,
            AvgMagnitudeDb = avgMag,
            Quality = quality,
            PointCount = indices.Count,
            UnwrapJumpSuspected = unwrapJump,
        };
    }

    /// <summary>Compare phase variance inside region between two snapshots (read-only).</summary>
    public static PhaseRegionCompareResult? CompareSnapshotsInRegion(
        PhaseRegionBounds bounds,
        IReadOnlyList<double> beforeFreq,
        IReadOnlyList<double> beforePhaseDeg,
        IReadOnlyList<double> afterFreq,
        IReadOnlyList<double> afterPhaseDeg)
    {
        if (!bounds.IsValid)
            return null;

        // Samples are raw degrees, neither unwrapped nor delay-compensated, so wrapping inside the
        // band raises the variance.
        var beforeInBand = SamplePhaseInRegion(beforeFreq, beforePhaseDeg, bounds.LowHz, bounds.HighHz);
        var afterInBand = SamplePhaseInRegion(afterFreq, afterPhaseDeg, bounds.LowHz, bounds.HighHz);
        if (beforeInBand.Length < MinRegionPoints || afterInBand.Length < MinRegionPoints)
            return null;

        var varBefore = Variance(beforeInBand);
        var varAfter = Variance(afterInBand);
        // This is the square root of the drop in variance, not the difference of the two RMS
        // values, and a rise in variance clamps it to 0. For example, 100 °² before and 80 °²
        // after give √20 ≈ 4.5°, and 80 < 0.85 × 100 marks the result as improved.
        var improvement = Math.Sqrt(Math.Max(0, varBefore - varAfter));
        var improved = varAfter < varBefore * 0.85;

        return new PhaseRegionCompareResult
        {
            VarianceBeforeDeg2 = varBefore,
            VarianceAfterDeg2 = varAfter,
            ImprovementRmsDeg = improvement,
            Improved = improved,
            SummaryLine = $"Region {bounds.LowHz:0}–{bounds.HighHz:0} Hz · σ² before {varBefore:0.0}°² · after {varAfter:0.0}°² · ΔRMS {improvement:0.0}°",
        };
    }

    internal static double[] BuildCompensatedUnwrappedDegrees(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> indices,
        double delayCompensationMs,
        bool delayCompensationOn)
    {
        // Adding 2π·f·τ cancels the lag that a pure delay τ would cause; 1 ms at 1000 Hz adds 2π
        // rad (360°). With compensation off, the phase goes to unwrapping unchanged.
        var delaySeconds = delayCompensationOn ? delayCompensationMs / 1000.0 : 0;
        var compensated = new double[indices.Count];
        for (var k = 0; k < indices.Count; k++)
        {
            var i = indices[k];
            var f = frequenciesHz[i];
            var p = phaseRadians[i];
            compensated[k] = p + (delayCompensationOn ? 2.0 * Math.PI * f * delaySeconds : 0);
        }

        var unwrapped = PhaseAnalysisTools.UnwrapRadians(compensated);
        var deg = new double[unwrapped.Length];
        for (var i = 0; i < unwrapped.Length; i++)
            deg[i] = unwrapped[i] * (180.0 / Math.PI);
        return deg;
    }

    internal static bool TryCollectRegionIndicesForTrust(
        IReadOnlyList<double> frequenciesHz,
        double lowHz,
        double highHz,
        out List<int> indices)
        => TryCollectRegionIndices(frequenciesHz, lowHz, highHz, out indices);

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
    /// Ordinary least-squares slope over pairs where both values are finite. It is NaN when fewer
    /// than two such pairs exist or when all x values are equal, which makes the denominator
    /// vanish.
    /// </summary>
    private static double LinearSlopeHz(IReadOnlyList<double> freqHz, IReadOnlyList<double> phaseDeg)
    {
        if (freqHz.Count != phaseDeg.Count || freqHz.Count < 2)
            return double.NaN;

        double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
        var n = 0;
        for (var i = 0; i < freqHz.Count; i++)
        {
            if (!double.IsFinite(freqHz[i]) || !double.IsFinite(phaseDeg[i]))
                continue;
            var x = freqHz[i];
            var y = phaseDeg[i];
            sumX += x;
            sumY += y;
            sumXY += x * y;
            sumXX += x * x;
            n++;
        }

        if (n < 2)
            return double.NaN;

        var denom = n * sumXX - sumX * sumX;
        if (Math.Abs(denom) < 1e-18)
            return double.NaN;

        return (n * sumXY - sumX * sumY) / denom;
    }

    /// <summary>
    /// Using log2 frequency makes the slope degrees per octave; non-positive frequencies become NaN
    /// and LinearSlopeHz then skips them.
    /// </summary>
    private static double LinearSlopeLogOct(IReadOnlyList<double> freqHz, IReadOnlyList<double> phaseDeg)
    {
        if (freqHz.Count != phaseDeg.Count || freqHz.Count < 2)
            return double.NaN;

        var logFreq = new double[freqHz.Count];
        for (var i = 0; i < freqHz.Count; i++)
            logFreq[i] = freqHz[i] > 0 ? Math.Log2(freqHz[i]) : double.NaN;

        return LinearSlopeHz(logFreq, phaseDeg);
    }

    private static double AverageInRegion(
        IReadOnlyList<double>? values,
        IReadOnlyList<double> frequenciesHz,
        double lowHz,
        double highHz)
    {
        if (values == null || values.Count != frequenciesHz.Count)
            return double.NaN;

        double sum = 0;
        var n = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < lowHz || f > highHz)
                continue;
            var v = values[i];
            if (!double.IsFinite(v))
                continue;
            sum += v;
            n++;
        }

        return n > 0 ? sum / n : double.NaN;
    }

    /// <summary>
    /// Any step larger than UnwrapJumpThresholdDeg between finite neighbours flags the whole
    /// region; pairs with a non-finite value are ignored.
    /// </summary>
    private static bool DetectUnwrapJump(IReadOnlyList<double> phaseDeg)
    {
        for (var i = 1; i < phaseDeg.Count; i++)
        {
            if (!double.IsFinite(phaseDeg[i]) || !double.IsFinite(phaseDeg[i - 1]))
                continue;
            if (Math.Abs(phaseDeg[i] - phaseDeg[i - 1]) > UnwrapJumpThresholdDeg)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A jump or too few points gives Untrusted whatever the coherence, and missing (NaN) coherence
    /// gives Warning. Otherwise ≥ 0.70 is Good, ≥ 0.45 is Warning and anything lower is Untrusted,
    /// so 0.5 gives Warning.
    /// </summary>
    private static PhaseRegionQuality ClassifyQuality(double avgCoherence, bool unwrapJump, int pointCount)
    {
        if (unwrapJump || pointCount < MinRegionPoints)
            return PhaseRegionQuality.Untrusted;

        if (!double.IsFinite(avgCoherence))
            return PhaseRegionQuality.Warning;

        if (avgCoherence >= 0.70)
            return PhaseRegionQuality.Good;
        if (avgCoherence >= 0.45)
            return PhaseRegionQuality.Warning;
        return PhaseRegionQuality.Untrusted;
    }

    /// <summary>
    /// Walks only as far as the shorter of the two lists.
    /// </summary>
    private static double[] SamplePhaseInRegion(
        IReadOnlyList<double> freq,
        IReadOnlyList<double> phaseDeg,
        double lowHz,
        double highHz)
    {
        var values = new List<double>();
        for (var i = 0; i < freq.Count && i < phaseDeg.Count; i++)
        {
            var f = freq[i];
            if (!double.IsFinite(f) || f < lowHz || f > highHz)
                continue;
            var p = phaseDeg[i];
            if (!double.IsFinite(p))
                continue;
            values.Add(p);
        }

        return values.ToArray();
    }

    /// <summary>
    /// Population variance (dividing by n, not n−1) over finite values only; NaN for an empty list
    /// or one with no finite entries.
    /// </summary>
    private static double Variance(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
            return double.NaN;

        double sum = 0;
        var n = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (!double.IsFinite(values[i]))
                continue;
            sum += values[i];
            n++;
        }

        if (n == 0)
            return double.NaN;

        var mean = sum / n;
        double sumSq = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (!double.IsFinite(values[i]))
                continue;
            var d = values[i] - mean;
            sumSq += d * d;
        }

        return sumSq / n;
    }
}
