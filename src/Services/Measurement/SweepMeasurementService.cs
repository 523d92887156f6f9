/*
 * Estimates a device's impulse and frequency response from a reference sweep and a recorded sweep.
 * TryAnalyzeInterleavedCapture splits an interleaved capture into mono reference and mic buffers,
 * or uses a precomputed or regenerated reference, trims them, and calls TryAnalyze; with an
 * external reference it retries once with the buffers swapped when the failure text looks like a
 * correlation failure. TryAnalyze finds the integer lag between the two buffers by
 * cross-correlation (or takes a forced lag) and adds a parabolic sub-sample estimate, then applies
 * level and correlation gates. It computes Welch coherence, deconvolves with a regularized
 * frequency-domain division, time-gates the impulse response and turns it into magnitude, phase
 * and coherence per bin. Each stage either returns null with a failure reason or feeds the next,
 * and pooled FFT buffers are handed back in finally blocks.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>
/// Holds no mutable state: the only fields are constants, and every method works on its arguments
/// alone.
/// </summary>
public static class SweepMeasurementService
{
    /// <summary>
    /// Lower clamp for every dB value written to the magnitude arrays; it also replaces non-finite
    /// dB values and the plotted min or max when no bin set them.
    /// </summary>
    private const double SweepDbFloor = -120.0;
    /// <summary>
    /// Used three ways: as the tie tolerance in the delay searches, as the floor before log10
    /// (which gives −240 dB and is then clamped up to SweepDbFloor), and as the smallest accepted
    /// impulse-response peak.
    /// </summary>
    private const double MagnitudeEpsilon = 1e-12;
    /// <summary>Upper bound on searched bulk delay (s), e.g. USB loopback + air path. Used when caller omits explicit options (defaults to internal).</summary>
    internal const double MaxBulkAcousticDelaySearchSeconds = 0.12;
    /// <summary>Default when <see cref="SweepAnalyzeOptions.ReferenceIsExternal"/> — allows a few meters of air delay before cross-correlation confidence is meaningful.</summary>
    internal const double MaxBulkAcousticDelaySearchSecondsExternal = 2.15;

    /// <summary>
    /// Builds a new generator with a null constructor argument on each call and forwards every
    /// parameter unchanged, so the buffer layout for several channels is whatever that generator
    /// returns.
    /// </summary>
    public static float[] GenerateLogSweep(double startFreqHz, double endFreqHz, double durationSeconds, int sampleRate, int channels)
    {
        var g = new SignalGeneratorService(default(int?));
        return g.GenerateLogSweep(startFreqHz, endFreqHz, durationSeconds, sampleRate, channels);
    }

    /// <summary>
    /// Normalized correlation of ref[i] with rec[i+d] over the overlap, without removing the mean,
    /// so the result lies in [−1, 1] and carries the sign of the match; an inverted copy scores
    /// near −1.
    /// </summary>
    private static void ScoreAlignmentAtDelay(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        int d,
        int iStride,
        out double corr)
    {
        // Zero is the result for every rejected case, so callers read "no overlap" the same as "no
        // correlation".
        corr = 0;
        if (d < 0)
            return;
        // Overlap ends where either buffer runs out; e.g. reference 1000, recording 1200, d = 300
        // gives iEnd = min(1000, 900) = 900.
        var iEnd = System.Math.Min(referenceMono.Length, recordedMono.Length - d);
        // Fewer than 256 overlapping indices gives 0; the count is of index span, so at stride 2
        // only about half that many products are summed.
        if (iEnd < 256)
            return;
        double sumXY = 0;
        double sumXX = 0;
        double sumYY = 0;
        // A stride of 2 halves the work and is used by the coarse searches; the refine and
        // diagnostic paths use stride 1.
        for (int i = 0; i < iEnd; i += iStride)
        {
            float x = referenceMono[i];
            float y = recordedMono[i + d];
            sumXY += x * y;
            sumXX += x * x;
            sumYY += y * y;
        }

        // Cauchy–Schwarz: |Σxy| ≤ √(Σx²·Σy²) — normalized trong [−1, 1] khi rms > 0
        corr = sumXY / (System.Math.Sqrt(sumXX * sumYY) + 1e-30);
    }

    /// <summary>Coarse delay in [0, maxDelaySamples] maximizing signed normalized cross-correlation.</summary>
    private static int FindBestAlignmentDelaySamples(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        double sampleRate,
        int maxDelaySamples,
        out double bestNormalizedCorrelation)
    {
        // A common length below 512 returns lag 0 with correlation 0 rather than searching a span
        // too short to score.
        var overlapCap = System.Math.Min(referenceMono.Length, recordedMono.Length);
        if (overlapCap < 512)
        {
            bestNormalizedCorrelation = 0;
            return 0;
        }

        // Leaves at least 256 overlapping samples at the largest lag and keeps the range within
        // [64, 200 000]; e.g. 0.12 s at 48 kHz gives 5760, and a caller limit below 64 is raised
        // to 64.
        int globalMax = System.Math.Min(maxDelaySamples, overlapCap - 256);
        globalMax = System.Math.Clamp(globalMax, 64, 200_000);

        // Bước coarse: vài chục mẫu, đủ nhanh vì iStride=2. The peak of a broadband sweep is only a
        // few samples wide, so each cell [d, d + coarse) is scored at the lag where the FFT
        // cross-correlation |Σ ref[i]·rec[i+d]| peaks inside it, not at d itself.
        int coarse = globalMax > 24_000 ? 64 : globalMax > 10_000 ? 48 : 32;
        // xc holds globalMax + 1 unnormalized magnitudes indexed by lag, used only to choose the
        // lag inside each cell, not to rank cells. With globalMax 5760, coarse is 32 and the grid
        // has 181 cells.
        var xc = CrossCorrelationAbs(referenceMono, recordedMono, globalMax + 1);
        bestNormalizedCorrelation = 0;
        double bestAbs = 0;
        // bestAbs starts at 0, so the first cell with a positive score wins outright; if every
        // score is 0 the result stays lag 0.
        int bestD = 0;

        // Cells start at 0, coarse, 2·coarse and so on up to globalMax. The refine pass covers
        // ±coarse around the winner.
        for (int d0 = 0; d0 <= globalMax; d0 += coarse)
        {
            // Inner scan moves d to the largest FFT value within [d0, d0 + coarse); strict > keeps
            // the earliest lag on ties, and the bound stops at globalMax so xc is never read past
            // its end.
            var d = d0;
            for (var k = d0 + 1; k < System.Math.Min(d0 + coarse, globalMax + 1); k++)
                if (xc[k] > xc[d])
                    d = k;
            // The FFT value ignores sign and scale, so the chosen lag is rescored with the
            // normalized time-domain correlation, and only that score takes part in the
            // comparison.
            ScoreAlignmentAtDelay(referenceMono, recordedMono, d, iStride: 2, out var c);
            var abs = System.Math.Abs(c);
            // Ưu tiên |corr| lớn hơn; cùng magnitude thì ưu tiên tương quan dương (đường chủ đạo)
            if (abs > bestAbs + 0.03
                || (abs >= bestAbs - MagnitudeEpsilon && c > bestNormalizedCorrelation))
            {
                bestAbs = abs;
                bestNormalizedCorrelation = c;
                bestD = d;
            }
        }

        // Refine pass scores every lag within ±coarse of the winner, clamped to [0, globalMax],
        // still at stride 2, and keeps the same winning rule and the running best, so it only
        // moves the lag when a neighbour beats it.
        int r0 = System.Math.Max(0, bestD - coarse);
        int r1 = System.Math.Min(globalMax, bestD + coarse);
        for (int d = r0; d <= r1; d++)
        {
            ScoreAlignmentAtDelay(referenceMono, recordedMono, d, iStride: 2, out var c);
            var abs = System.Math.Abs(c);
            if (abs > bestAbs + 0.03
                || (abs >= bestAbs - MagnitudeEpsilon && c > bestNormalizedCorrelation))
            {
                bestAbs = abs;
                bestNormalizedCorrelation = c;
                bestD = d;
            }
        }

        return bestD;
    }

    /// <summary>|Σ a[i]·b[i+d]| over the common samples for d in [0, count), by zero-padded FFT.</summary>
    private static float[] CrossCorrelationAbs(ReadOnlySpan<float> a, ReadOnlySpan<float> b, int count)
    {
        // FFT size is the next power of two at or above the sum of both lengths, so the circular
        // correlation does not wrap for the non-negative lags read back; e.g. 48 000 + 48 000
        // gives 131 072.
        var size = 1;
        while (size < a.Length + b.Length)
            size <<= 1;
        var fa = new Complex32[size];
        var fb = new Complex32[size];
        for (var i = 0; i < a.Length; i++)
            fa[i] = new Complex32(a[i], 0);
        for (var i = 0; i < b.Length; i++)
            fb[i] = new Complex32(b[i], 0);
        // Both transforms and the inverse use NoScaling, so the outputs carry a constant factor;
        // only relative comparisons within the returned array are meaningful.
        Fourier.Forward(fa, FourierOptions.NoScaling);
        Fourier.Forward(fb, FourierOptions.NoScaling);
        for (var k = 0; k < size; k++)
            fb[k] = fb[k] * fa[k].Conjugate();
        Fourier.Inverse(fb, FourierOptions.NoScaling);
        // count must not exceed size; FindBestAlignmentDelaySamples passes globalMax + 1, which is
        // below the common length and so below size.
        var r = new float[count];
        for (var d = 0; d < count; d++)
            r[d] = fb[d].Magnitude;
        return r;
    }

    /// <summary>
    /// Refines delay searching a window around <paramref name="centerDelaySamples"/> at stride 1,
    /// maximizing signed normalized cross-correlation.
    /// </summary>
    internal static int RefineAlignmentDelayInWindow(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        int centerDelaySamples,
        int radiusSamples,
        out double bestNormalizedCorrelation)
    {
        // The out value stays 0 for the early returns below.
        bestNormalizedCorrelation = 0;
        // A negative centre returns 0 without searching.
        if (centerDelaySamples < 0)
            return 0;
        // Upper bound for the searched lag: the shorter buffer length minus 256, so each scored
        // lag keeps some overlap; below 64 the centre comes back unchanged with correlation 0.
        var overlapCap = System.Math.Min(referenceMono.Length, recordedMono.Length) - 256;
        if (overlapCap < 64)
            return System.Math.Max(0, centerDelaySamples);

        // Window is [centre − radius, centre + radius] clamped to [0, overlapCap]; e.g. centre
        // 1000, radius 64 scores the 129 lags 936…1064 at stride 1.
        int lo = System.Math.Max(0, centerDelaySamples - radiusSamples);
        int hi = System.Math.Min(overlapCap, centerDelaySamples + radiusSamples);
        // Starting from the centre with bestAbs 0 means that if every lag scores exactly 0, the
        // centre is returned.
        int bestD = centerDelaySamples;
        double bestAbs = 0;
        for (int d = lo; d <= hi; d++)
        {
            ScoreAlignmentAtDelay(referenceMono, recordedMono, d, iStride: 1, out var c);
            var abs = System.Math.Abs(c);
            // Tolerance here is MagnitudeEpsilon instead of the 0.03 used by the coarse search, so
            // any strictly larger |corr| wins; at equal magnitude the more positive value wins.
            if (abs > bestAbs + MagnitudeEpsilon
                || (abs >= bestAbs - MagnitudeEpsilon && c > bestNormalizedCorrelation))
            {
                bestAbs = abs;
                bestNormalizedCorrelation = c;
                bestD = d;
            }
        }

        return bestD;
    }

    /// <summary>
    /// Forwards its arguments unchanged to RefineAlignmentDelayInWindow.
    /// </summary>
    internal static int RefineAlignmentDelayInWindowForTests(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        int centerDelaySamples,
        int radiusSamples,
        out double bestNormalizedCorrelation)
    {
        return RefineAlignmentDelayInWindow(
            referenceMono,
            recordedMono,
            centerDelaySamples,
            radiusSamples,
            out bestNormalizedCorrelation);
    }

    /// <summary>
    /// Forwards its arguments unchanged to FindBestAlignmentDelaySamples.
    /// </summary>
    internal static int FindBestAlignmentDelaySamplesForTests(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        double sampleRate,
        int maxDelaySamples,
        out double bestNormalizedCorrelation)
    {
        return FindBestAlignmentDelaySamples(
            referenceMono,
            recordedMono,
            sampleRate,
            maxDelaySamples,
            out bestNormalizedCorrelation);
    }

    /// <summary>
    /// First-arrival delay: pick the smallest coarse delay whose |corr| reaches
    /// <paramref name="relativePeakThreshold"/> (default 85 %) of the global peak and is not below its coarse
    /// neighbours (half the peak as fallback), then refine locally.
    /// </summary>
    private static int FindBestAlignmentDelaySamplesFirstArrival(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        double sampleRate,
        int maxDelaySamples,
        out double bestNormalizedCorrelation,
        double relativePeakThreshold = 0.85)
    {
        // Same short-input rule as FindBestAlignmentDelaySamples: under 512 common samples gives
        // lag 0 and correlation 0.
        var overlapCap = System.Math.Min(referenceMono.Length, recordedMono.Length);
        if (overlapCap < 512)
        {
            bestNormalizedCorrelation = 0;
            return 0;
        }

        // Same range and grid rules as FindBestAlignmentDelaySamples, but the grid lags are scored
        // directly, with no FFT step to move within a cell.
        int globalMax = System.Math.Min(maxDelaySamples, overlapCap - 256);
        globalMax = System.Math.Clamp(globalMax, 64, 200_000);
        int coarse = globalMax > 24_000 ? 64 : globalMax > 10_000 ? 48 : 32;

        // Pass 1: find global peak |corr|
        double globalPeakAbs = 0;
        double globalPeakCorr = 0;
        int globalPeakD = 0;
        // Pass 1 visits 0, coarse, 2·coarse and so on up to globalMax and keeps the largest
        // |corr|; the epsilon makes ties keep the earlier lag, and sign is ignored when ranking.
        for (int d = 0; d <= globalMax; d += coarse)
        {
            ScoreAlignmentAtDelay(referenceMono, recordedMono, d, iStride: 2, out var c);
            var abs = System.Math.Abs(c);
            if (abs > globalPeakAbs + MagnitudeEpsilon)
            {
                globalPeakAbs = abs;
                globalPeakCorr = c;
                globalPeakD = d;
            }
        }

        // E.g. a global peak of 0.60 with the default 0.85 gives a threshold of 0.51.
        double threshold = globalPeakAbs * relativePeakThreshold;

        // Pass 2: smallest delay whose |corr| >= threshold and is a local coarse peak (first-break)
        bestNormalizedCorrelation = globalPeakCorr;
        // Global peak is the default, kept if the scans below find nothing.
        int bestD = globalPeakD;
        bool firstBreakFound = false;

        for (int d = 0; d <= globalMax; d += coarse)
        {
            ScoreAlignmentAtDelay(referenceMono, recordedMono, d, iStride: 2, out var c);
            var abs = System.Math.Abs(c);
            // The epsilon makes the threshold inclusive, so a lag exactly at the threshold passes.
            if (abs + MagnitudeEpsilon < threshold)
                continue;

            // Neighbours are the adjacent grid lags, rescored on each visit; a missing neighbour
            // at 0 or at globalMax counts as 0, so the ends can qualify against one side only.
            var prevAbs = d > 0
                ? ScoreAlignmentAbsAtDelay(referenceMono, recordedMono, System.Math.Max(0, d - coarse), 2)
                : 0.0;
            var nextAbs = d < globalMax
                ? ScoreAlignmentAbsAtDelay(referenceMono, recordedMono, System.Math.Min(globalMax, d + coarse), 2)
                : 0.0;
            // Break on the first lag that passes, so the smallest qualifying lag is kept even when
            // a later one is stronger.
            if (abs + MagnitudeEpsilon >= prevAbs && abs + MagnitudeEpsilon >= nextAbs)
            {
                bestD = d;
                bestNormalizedCorrelation = c;
                firstBreakFound = true;
                break;
            }
        }

        // Same scan with the threshold halved; firstBreakFound is not set here, and if no lag
        // qualifies the pass-1 peak stays.
        if (!firstBreakFound)
        {
            // Fallback: relax the threshold to half the global peak
            double halfThreshold = globalPeakAbs * 0.5;
            for (int d = 0; d <= globalMax; d += coarse)
            {
                ScoreAlignmentAtDelay(referenceMono, recordedMono, d, iStride: 2, out var c);
                var abs = System.Math.Abs(c);
                if (abs + MagnitudeEpsilon < halfThreshold)
                    continue;

                var prevAbs = d > 0
                    ? ScoreAlignmentAbsAtDelay(referenceMono, recordedMono, System.Math.Max(0, d - coarse), 2)
                    : 0.0;
                var nextAbs = d < globalMax
                    ? ScoreAlignmentAbsAtDelay(referenceMono, recordedMono, System.Math.Min(globalMax, d + coarse), 2)
                    : 0.0;
                if (abs + MagnitudeEpsilon >= prevAbs && abs + MagnitudeEpsilon >= nextAbs)
                {
                    bestD = d;
                    bestNormalizedCorrelation = c;
                    break;
                }
            }
        }

        // Refine in a ±(coarse) window around bestD
        int rr0 = System.Math.Max(0, bestD - coarse);
        // Refine window is ±coarse around the chosen lag, clamped to [0, globalMax], at stride 2.
        int rr1 = System.Math.Min(globalMax, bestD + coarse);
        // Refine starts from the chosen lag's own |corr|, so it moves only to a lag that beats it
        // by more than epsilon or ties with a higher signed value, which can shift the result to a
        // stronger lag within the window.
        double bestAbs = System.Math.Abs(bestNormalizedCorrelation);
        for (int d = rr0; d <= rr1; d++)
        {
            ScoreAlignmentAtDelay(referenceMono, recordedMono, d, iStride: 2, out var c);
            var abs = System.Math.Abs(c);
            if (abs > bestAbs + MagnitudeEpsilon
                || (abs >= bestAbs - MagnitudeEpsilon && c > bestNormalizedCorrelation))
            {
                bestAbs = abs;
                bestNormalizedCorrelation = c;
                bestD = d;
            }
        }

        return bestD;
    }

    /// <summary>
    /// Magnitude-only wrapper used for the neighbour checks in the first-arrival search.
    /// </summary>
    private static double ScoreAlignmentAbsAtDelay(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        int delaySamples,
        int iStride)
    {
        ScoreAlignmentAtDelay(referenceMono, recordedMono, delaySamples, iStride, out var c);
        return System.Math.Abs(c);
    }

    /// <summary>
    /// Diagnostics: two-stage delay search — short-lag pass within the internal bulk delay cap,
    /// then a decimated coarse search with local refine on the original buffers.
    /// </summary>
    internal static int FindBestAlignmentDelaySamplesDiagnostics(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        double sampleRate,
        int maxDelaySamples,
        out double bestNormalizedCorrelation)
    {
        // Stage 0: short-lag search within the internal bulk delay cap.
        var cap0 = (int)System.Math.Min(maxDelaySamples, sampleRate * MaxBulkAcousticDelaySearchSeconds);
        // Requires maxDelaySamples ≥ 64, since Math.Clamp throws ArgumentException when its
        // minimum exceeds its maximum. E.g. 48 kHz gives min(max, 5760).
        cap0 = System.Math.Clamp(cap0, 64, maxDelaySamples);
        if (cap0 >= 64)
        {
            var early = FindBestAlignmentDelaySamples(referenceMono, recordedMono, sampleRate, cap0, out var earlyCorr);
            var earlyAbs = System.Math.Abs(earlyCorr);
            // A short-lag result is accepted when |corr| reaches 0.40; otherwise the wider search
            // below runs.
            if (earlyAbs >= 0.40)
            {
                // Evaluates to 64 when cap0 is above 8000, else 48; e.g. cap0 5760 gives a
                // ±48-sample stride-1 refine.
                var refineEarly = System.Math.Max(48, cap0 > 8000 ? 64 : 32);
                return RefineAlignmentDelayInWindow(
                    referenceMono,
                    recordedMono,
                    early,
                    refineEarly,
                    out bestNormalizedCorrelation);
            }
        }

        // Extended sweep needed — if max delay is small, coarse search is cheap anyway
        if (maxDelaySamples < 12_000)
        {
            // Below 12 000 lags the full-resolution coarse search over the whole range is used
            // directly.
            return FindBestAlignmentDelaySamples(referenceMono, recordedMono, sampleRate, maxDelaySamples, out bestNormalizedCorrelation);
        }

        // 4× box-down + coarse over the distant part, then local refine at stride 1 on original buffers
        var refDec = DecimateBoxAverage(referenceMono, 4);
        var recDec = DecimateBoxAverage(recordedMono, 4);
        // Decimated search range is a quarter of the original, but at least 64.
        var maxDec = System.Math.Max(64, maxDelaySamples / 4);
        var coarseD = FindBestAlignmentDelaySamples(refDec, recDec, sampleRate, maxDec, out _) * 4;
        // Evaluates to 128: a ±128-sample stride-1 window on the full-rate buffers around the
        // scaled-up decimated lag.
        var refineRad = System.Math.Max(96, 128);
        return RefineAlignmentDelayInWindow(
            referenceMono,
            recordedMono,
            coarseD,
            refineRad,
            out bestNormalizedCorrelation);
    }

    internal static float[] DecimateBoxAverage(ReadOnlySpan<float> source, int factor)
    {
        // A factor of 1 or less returns a plain copy.
        if (factor <= 1)
            return source.ToArray();
        // Trailing samples that do not fill a whole group are dropped; if fewer than 256 groups
        // would remain, the input is copied unchanged, e.g. 1003 samples at factor 4 gives 250
        // groups and so a copy.
        var n = source.Length / factor;
        if (n < 256)
            return source.ToArray();

        var o = new float[n];
        for (int j = 0; j < n; j++)
        {
            var baseIdx = j * factor;
            double sum = 0;
            for (int k = 0; k < factor; k++)
                sum += source[baseIdx + k];

            // Each output is the mean of its group, summed in double before the cast back to
            // float.
            o[j] = (float)(sum / factor);
        }

        return o;
    }

    /// <summary>
    /// Signed correlation at a single lag using every sample; 0 for a negative lag or fewer than
    /// 256 overlapping indices.
    /// </summary>
    internal static double ComputeNormalizedCorrelationAtDelayForDiagnostics(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        int delaySamples)
    {
        ScoreAlignmentAtDelay(referenceMono, recordedMono, delaySamples, iStride: 1, out var c);
        return c;
    }

    /// <summary>
    /// Sub-sample lag refinement:
    /// c[k]=(1/N)Σ ref[n]·rec[n+d_k], d_k=delaySamples+k, k=0…overlapLen−1.
    /// φ_hat=φ_int+Δ, Δ=(c[-1]−c[+1])/(2·(c[-1]−2·c[0]+c[+1])).
    /// </summary>
    internal static double RefineAlignmentDelaySamplesParabolic(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        int bestD,
        int maxD)
    {
        // Lags at 0 or at maxD are returned as is, since the parabola needs one lag on each side.
        if (bestD <= 0 || bestD >= maxD)
            return bestD;

        ScoreAlignmentAtDelay(referenceMono, recordedMono, bestD - 1, iStride: 1, out var cm1);
        ScoreAlignmentAtDelay(referenceMono, recordedMono, bestD, iStride: 1, out var c0);
        ScoreAlignmentAtDelay(referenceMono, recordedMono, bestD + 1, iStride: 1, out var cp1);
        // Denominator is the curvature of the three scores; a near-zero value means a flat top
        // with no clear vertex.
        var denom = cm1 - 2.0 * c0 + cp1;
        if (System.Math.Abs(denom) < 1e-18)
            return bestD;

        // Vertex offset of the parabola through the three points. E.g. scores 0.80, 0.90, 0.85
        // give denom −0.15 and delta 0.5·(−0.05)/(−0.15) ≈ +0.167, so the lag becomes bestD +
        // 0.167.
        var delta = 0.5 * (cm1 - cp1) / denom;
        var refined = bestD + delta;
        // A non-finite result or one outside [0, maxD] falls back to the integer lag.
        if (!double.IsFinite(refined) || refined < 0.0 || refined > maxD)
            return bestD;
        return refined;
    }

    private static double ComputeHfMagnitudeCoherenceMean(
        IReadOnlyList<double> coherenceByBin,
        int coherenceFftSize,
        double sampleRate,
        double fLoHz,
        double fHiHz)
    {
        // Fewer than two bins, or a non-positive size or rate, gives 0.
        if (coherenceByBin.Count < 2 || coherenceFftSize <= 0 || sampleRate <= 0)
            return 0.0;
        // Bin k sits at k·fs/N Hz; e.g. 48 kHz with N 8192 gives 5.859 Hz per bin.
        var binHz = sampleRate / coherenceFftSize;
        var sum = 0.0;
        var n = 0;
        // Only bins below N/2 are read, and the loop starts at 1 so the DC bin is left out.
        var maxBin = System.Math.Min(coherenceByBin.Count, coherenceFftSize / 2);
        for (var k = 1; k < maxBin; k++)
        {
            var f = k * binHz;
            // Band is inclusive at both ends; e.g. 8–16 kHz at 48 kHz and N 8192 covers bins
            // 1366…2730, so 1365 values.
            if (f < fLoHz)
                continue;
            if (f > fHiHz)
                break;
            var v = coherenceByBin[k];
            // Non-finite values are skipped without counting, and the rest are clamped into [0, 1]
            // before averaging.
            if (!double.IsFinite(v))
                continue;
            sum += System.Math.Clamp(v, 0.0, 1.0);
            ++n;
        }

        // An empty band gives 0, so a missing coherence estimate reads as no coherence.
        return n <= 0 ? 0.0 : sum / n;
    }

    private static double[] ComputeWelchMagnitudeCoherenceGamma2(
        ReadOnlySpan<float> alignedRef,
        ReadOnlySpan<float> alignedRec,
        int fftSize,
        out int segmentCount)
    {
        // Early returns give a zero array of at least two bins with segmentCount 0.
        segmentCount = 0;
        var bins = fftSize / 2;
        if (fftSize < 128 || alignedRef.Length < 128 || alignedRec.Length < 128 || bins < 2)
            return new double[System.Math.Max(2, bins)];

        // Only the common length of the two buffers is used.
        var n = System.Math.Min(alignedRef.Length, alignedRec.Length);
        // Segment length is fftSize unless the data is shorter, in which case it rounds up to a
        // power of two at or above max(128, n) and is then capped at fftSize. If that still
        // exceeds n, no segment fits and every bin stays 0; e.g. n 3000 with fftSize 4096 gives
        // seg 4096 and no segments.
        var seg = fftSize;
        if (n < seg)
            seg = NextPow2(System.Math.Max(128, n));

        seg = System.Math.Clamp(seg, 128, fftSize);
        // Half-segment hop gives 50 % overlap between Hann-windowed segments.
        var hop = System.Math.Max(1, seg / 2);
        var w = MathNet.Numerics.Window.Hann(seg);
        // Sum of squared window values, checked only to reject a degenerate window.
        var wE = 0.0;
        for (var i = 0; i < seg; i++)
            wE += w[i] * w[i];
        if (wE < 1e-18)
            return new double[System.Math.Max(2, bins)];

        var sF = new double[bins];
        var sG = new double[bins];
        var cross = new Complex32[bins];
        // Both work buffers are fftSize long, so a shorter segment is zero-padded at the end.
        var clk = new Complex32[fftSize];
        var cul = new Complex32[fftSize];
        for (var start = 0; start + seg <= n; start += hop)
        {
            // Buffers are cleared each segment because the forward FFT overwrites them in place.
            Array.Clear(clk, 0, clk.Length);
            Array.Clear(cul, 0, cul.Length);
            for (var i = 0; i < seg; i++)
            {
                var wi = (float)w[i];
                clk[i] = new Complex32(alignedRef[start + i] * wi, 0);
                cul[i] = new Complex32(alignedRec[start + i] * wi, 0);
            }

            // Any constant scaling applied by the transform cancels in the coherence ratio below.
            Fourier.Forward(clk);
            Fourier.Forward(cul);
            // Bins 1…bins−1 are accumulated; DC and Nyquist are left at 0.
            for (var k = 1; k < bins; k++)
            {
                var x = clk[k];
                var y = cul[k];
                sF[k] += ComplexExtensions.MagnitudeSquared(x);
                sG[k] += ComplexExtensions.MagnitudeSquared(y);
                // Cross-spectrum Y·conj(X) is accumulated in Complex32 while the auto-spectra use
                // double.
                cross[k] += y * x.Conjugate();
            }

            ++segmentCount;
        }

        var gamma2 = new double[bins];
        if (segmentCount <= 0)
            return gamma2;

        // Dividing by the segment count averages the spectra; the ratio itself would not change,
        // but the 1e-28 floor below applies to the averages.
        var invN = 1.0 / segmentCount;
        for (var k = 1; k < bins; k++)
        {
            var ssF = sF[k] * invN;
            var ssG = sG[k] * invN;
            // A bin where either averaged spectrum is below 1e-28 is given coherence 0 instead of
            // a ratio of tiny numbers.
            if (ssF < 1e-28 || ssG < 1e-28)
            {
                gamma2[k] = 0.0;
                continue;
            }

            var sxy = cross[k] * (float)invN;
            var num = ComplexExtensions.MagnitudeSquared(sxy);
            // γ² = |Sxy|²/(Sxx·Syy), which lies in [0, 1] by Cauchy–Schwarz; the clamp absorbs
            // rounding. With a single segment every bin with energy in both signals gives exactly
            // 1, so the estimate needs several segments to mean anything.
            var g = num / (ssF * ssG + 1e-40);
            gamma2[k] = System.Math.Clamp(g, 0.0, 1.0);
        }

        return gamma2;
    }

    /// <summary>
    /// Subtracts the mean in place, summing in double; an empty span is left alone.
    /// </summary>
    private static void RemoveDc(Span<float> s)
    {
        if (s.IsEmpty)
            return;
        double sum = 0;
        for (var i = 0; i < s.Length; i++)
            sum += s[i];

        var avg = (float)(sum / s.Length);
        for (var i = 0; i < s.Length; i++)
            s[i] -= avg;
    }

    /// <summary>
    /// RMS over every sample, accumulated in double; an empty span gives 0.
    /// </summary>
    private static float Rms(ReadOnlySpan<float> s)
    {
        if (s.IsEmpty)
            return 0f;
        double acc = 0;
        for (var i = 0; i < s.Length; i++)
            acc += s[i] * s[i];

        return (float)System.Math.Sqrt(acc / s.Length);
    }

    /// <summary>
    /// Largest absolute sample; an empty span gives 0.
    /// </summary>
    private static float PeakAbs(ReadOnlySpan<float> s)
    {
        float peak = 0f;
        for (var i = 0; i < s.Length; i++)
        {
            var a = System.Math.Abs(s[i]);
            if (a > peak)
                peak = a;
        }

        return peak;
    }

    /// <summary>Optional RMS unit level — weak diagnostics; dynamic range in dB still carries trim info.</summary>
    private static void SoftNormalizeUnitRms(Span<float> s)
    {
        // Buffers with RMS below 1e-12 are left untouched so silence is not amplified; otherwise
        // the result has RMS 1.
        var r = Rms(s);
        if (r < 1e-12f)
            return;

        var inv = 1f / r;
        for (var i = 0; i < s.Length; i++)
            s[i] *= inv;
    }

    public static SweepMeasurementResult? TryAnalyze(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> recordedMono,
        double sampleRate,
        double gateEndMs,
        out string? failureReason,
        SweepAnalyzeOptions? options = null,
        double wienerEpsilonRelative = 2e-5,
        bool swappedRefMicBuffers = false)
    {
        // Stays null on success; every null return below sets it first.
        failureReason = null;
        // A non-positive rate is a caller error and throws instead of returning a failure reason.
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // No options means the internal-reference defaults.
        var opt = options ?? SweepAnalyzeOptions.ForInternalReference();
        // Only the common length is analysed; the tail of the longer buffer is ignored.
        var n = System.Math.Min(referenceMono.Length, recordedMono.Length);
        if (n < 512)
        {
            failureReason = "Đoạn tín hiệu quá ngắn để deconvolve (< 512 mẫu).";
            return null;
        }

        var t0 = Stopwatch.StartNew();
        // External references get a wider lag search, 2.15 s against 0.12 s, to allow for acoustic
        // travel time.
        var bulkSec = opt.ReferenceIsExternal
            ? MaxBulkAcousticDelaySearchSecondsExternal
            : MaxBulkAcousticDelaySearchSeconds;
        // Lag search limit in samples, kept within [64, 200 000]; e.g. 48 kHz gives 5760 internal
        // or 103 200 external, each also limited to n − 256.
        var correlationSearchCapD = (int)System.Math.Min(sampleRate * bulkSec, n - 256);
        correlationSearchCapD = System.Math.Clamp(correlationSearchCapD, 64, 200_000);
        // maxD is the bound used by the parabolic step; it repeats the same limits as the search
        // cap.
        var maxD = System.Math.Clamp(System.Math.Min(correlationSearchCapD, n - 256), 64, 200_000);
        var refS = referenceMono.Slice(0, n);
        var recS = recordedMono.Slice(0, n);
        int dInt;
        double corrBest;
        // A forced lag skips the search; it is clamped into range and scored at stride 1. With an
        // external reference and the correlation gate skipped the range widens to n − 512.
        if (opt.ForcedAlignmentDelaySamples is { } forcedD)
        {
            var maxSearchD = opt.ReferenceIsExternal && opt.SkipAlignmentCorrelationGate
                ? System.Math.Clamp(n - 512, 64, 200_000)
                : maxD;
            dInt = System.Math.Clamp(forcedD, 0, maxSearchD);
            corrBest = ComputeNormalizedCorrelationAtDelayForDiagnostics(refS, recS, dInt);
        }
        else
        {
            dInt = FindBestAlignmentDelaySamples(
                refS,
                recS,
                sampleRate,
                correlationSearchCapD,
                out corrBest);
        }

        // Sub-sample estimate feeds only the reported times; the integer lag still drives the
        // slicing below.
        var dParabolic = RefineAlignmentDelaySamplesParabolic(refS, recS, dInt, maxD);
        // Không tinh chỉnh dưới bin mẫu: deconvolution / FFT vẫn gắn theo chỉ số mẫu; sub-sample chỉ dùng cho t₀ vật lý.
        var phiIntMs = (double)dInt / sampleRate * 1000.0;
        var alignmentDelayMsRefined = dParabolic / sampleRate * 1000.0;
        var totalMeasuredDelayMs = alignmentDelayMsRefined;
        // Samples left once the recording is shifted by dInt; at least 512 are needed to go on.
        var nAligned = n - dInt;
        if (nAligned < 512)
        {
            failureReason = $"Sau căn chỉnh ref/mic còn {nAligned} mẫu — buffer quá ngắn (delay ~{dInt} mẫu).";
            return null;
        }

        // Gate can be switched off by the options; the weak-or-strong decision itself is made in
        // AlignmentCorrelationSemantics.
        if (!opt.SkipAlignmentCorrelationGate
            && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corrBest, opt.MinAlignmentCorrelation))
        {
            // These two messages contain the words that IsLikelyCorrelationFailure searches for,
            // so rewording them changes whether TryAnalyzeInterleavedCapture retries with swapped
            // buffers.
            failureReason = opt.ReferenceIsExternal
                ? "Tương quan ref↔mic trong lúc phát sweep quá thấp (|corr| " +
                  AlignmentCorrelationSemantics.FormatAbs(corrBest) +
                  $", cần ≥{opt.MinAlignmentCorrelation:0.00}). " +
                  "Đèn OK trên REF/MIC và cal mic 1 kHz chỉ cho biết mức tín hiệu / độ nhạy — không đảm bảo loopback đúng nguồn sweep. " +
                  "Với External ref, Input 1 phải là bản sao điện của đúng cổng output đang phát sweep; nếu loopback lấy từ bus/monitor khác, hoặc AGC/trim làm ref và mic không cùng “bài” sweep, corr sẽ rất thấp. " +
                  "Kiểm tra routing card, tắt AGC, đảm bảo loa phát sweep và mic thu cùng phòng."
                : "Căn chỉnh ref ↔ thu quá yếu (|corr| " + AlignmentCorrelationSemantics.FormatAbs(corrBest) +
                  ") — SNR thấp, routing sai, hoặc sweep không vào mic. Tăng gain / giảm ồn / kiểm tra loa→mic.";
            return null;
        }

        // Copies so the steps below can modify samples without touching the caller's spans; ref
        // starts at 0 and the recording at dInt, so refA[i] and recA[i] line up.
        var refA = new float[nAligned];
        var recA = new float[nAligned];
        refS.Slice(0, nAligned).CopyTo(refA);
        recS.Slice(dInt, nAligned).CopyTo(recA);

        if (opt.ApplyDcRemoval)
        {
            RemoveDc(refA.AsSpan());
            RemoveDc(recA.AsSpan());
        }

        // Levels are measured after DC removal but before any soft normalization, so they reflect
        // the input level.
        var refRms = Rms(refA);
        var micRms = Rms(recA);
        var refPk = PeakAbs(refA);
        var micPk = PeakAbs(recA);

        // Only an external reference is checked for level and clipping; an internal one is the
        // generated sweep.
        if (opt.ReferenceIsExternal)
        {
            if (refRms < opt.MinRefRmsFs)
            {
                failureReason = "Ref input yếu hoặc chưa có loopback — kiểm tra cáp Input 1, gain, và chế độ External ref.";
                return null;
            }

            if (refPk >= opt.RefClipThresholdFs)
            {
                failureReason = "Ref input gần clip — giảm gain line-in/loopback.";
                return null;
            }
        }

        // Mic must pass both the option's RMS floor and this fixed peak floor.
        const float minMicPeakFs = 0.0015f;
        if (micRms < opt.MinMicRmsFs || micPk < minMicPeakFs)
        {
            failureReason = "Mic input quá yếu / không nghe thấy sweep — tăng gain mic, mức phát, hoặc kiểm tra kênh Mic đã chọn.";
            return null;
        }

        // Soft normalization runs only in Relative display mode; the reference dB is 0 when it
        // runs and NaN otherwise.
        var softRmsApplied = false;
        double softRmsRefDb = double.NaN;
        if (opt.ApplySoftRmsNormalization
            && opt.MagnitudeDisplayMode == SweepMagnitudeDisplayMode.Relative)
        {
            SoftNormalizeUnitRms(refA.AsSpan());
            SoftNormalizeUnitRms(recA.AsSpan());
            softRmsApplied = true;
            softRmsRefDb = 0;
        }

        var refMono = refA;
        var remMono = recA;
        // Band over which coherence is averaged for the optional HF quality gate.
        const double coherenceHfLoHz = 8_000;
        const double coherenceHfHiHz = 16_000;
        // NFFT Welch segment: capped at 8192 for CPU; shorter aligned buffers round up to a power of two ≥ 1024.
        var cohNfft = NextPow2(System.Math.Clamp(
            System.Math.Min(nAligned, 8192),
            1024,
            8192));
        // Coherence segment size, e.g. 100 000 aligned samples gives 8192 and 2000 gives 2048.
        var cohMix = ComputeWelchMagnitudeCoherenceGamma2(refMono, remMono, cohNfft, out var cohSegN);
        var hfMagAvgCoh = ComputeHfMagnitudeCoherenceMean(
            cohMix, cohNfft, sampleRate, coherenceHfLoHz, coherenceHfHiHz);

        // FFT đủ dài (≥ 2·nAligned − 1) để deconvolve ref/mic không bị chồng lấn vòng.
        var nFftDeconv = NextPow2(2 * nAligned - 1);
        // Power of two at or above 2·nAligned − 1, but at least 4096; e.g. 150 000 samples gives
        // 524 288.
        nFftDeconv = System.Math.Max(nFftDeconv, 4096);
        var peakIdx = 0;
        var peakTimeMs = 0.0;
        var gampEnd = 0.0;
        var gateEndSample = 0;
        double irPeakLin = 0;
        // These three stay null unless SkipDisplayMagnitudeNormalization is set.
        double[]? exSnap = null;
        double[]? fcSnap = null;
        double[]? fpSnap = null;
        double[] irFull;
        double[] gated;

        var swDeconv = Stopwatch.StartNew();
        // Hspec first receives the recording's spectrum and is overwritten with the transfer
        // function; Xrec holds the reference spectrum.
        Complex32[]? Hspec = null;
        Complex32[]? Xrec = null;
        try
        {
            Hspec = ArrayPool<Complex32>.Shared.Rent(nFftDeconv);
            Xrec = ArrayPool<Complex32>.Shared.Rent(nFftDeconv);
            // Only the first nFftDeconv entries are cleared and filled, as the rented arrays may
            // hold old data.
            Array.Clear(Hspec, 0, nFftDeconv);
            Array.Clear(Xrec, 0, nFftDeconv);
            for (var i = 0; i < nAligned; ++i)
            {
                Hspec[i] = new Complex32(remMono[i], 0);
                Xrec[i] = new Complex32(refMono[i], 0);
            }

            Fourier.Forward(Hspec);
            Fourier.Forward(Xrec);

            // Largest reference bin energy; the regularization below is set relative to it.
            var xEnergyMax = 0.0;
            for (var k = 0; k < nFftDeconv; ++k)
            {
                var pr = ComplexExtensions.MagnitudeSquared(Xrec[k]);
                if (pr > xEnergyMax)
                    xEnergyMax = pr;
            }

            // A near-silent reference spectrum would leave the division without meaning, so
            // analysis stops here.
            if (xEnergyMax < 1e-18)
            {
                failureReason = opt.ReferenceIsExternal
                    ? "Phổ ref sau tiền xử lý gần như bằng 0 — kiểm tra loopback và SR."
                    : "Sweep tham chiếu gần như bằng không — kiểm tra phát ra loa và buffer.";
                return null;
            }

            // Frequency-dependent Wiener (complex): noise cap scales with (|X|²/max|X|²)^0.42 so weak bins are attenuated;
            // X_safe = |X|² + max(ε_rel·rel^0.42·max|X|², 8e-8·max|X|²) keeps H finite; H = (Y · X*)/X_safe (full nFft band).
            for (var k = 0; k < nFftDeconv; ++k)
            {
                var xr = Xrec[k];
                var yht = Hspec[k];
                var xEnergy = ComplexExtensions.MagnitudeSquared(xr);
                var specRel = xEnergy / (xEnergyMax + 1e-30);
                var absCap = System.Math.Max(
                    wienerEpsilonRelative * System.Math.Pow(System.Math.Clamp(specRel, 1e-22, 1.0), 0.42) * xEnergyMax,
                    8.0e-8 * xEnergyMax);
                // The added 1e-24 keeps the divisor positive even if both terms are 0.
                var xSafe = (float)(xEnergy + absCap + 1e-24);
                var numer = yht * xr.Conjugate();
                var rInv = 1f / xSafe;
                Hspec[k] = new Complex32(numer.Real * rInv, numer.Imaginary * rInv);
            }

            // Copy pre-IFFT Wiener H for display (full FFT res bins, 1..nFft/2-1) before inverse overwrites the buffer.
            if (opt.SkipDisplayMagnitudeNormalization)
            {
                var glob = nFftDeconv / 2;
                var m = glob - 1;
                var exL = new double[m];
                var fcL = new double[m];
                var fpL = new double[m];
                for (var k = 1; k < glob; ++k)
                {
                    var cw = Hspec[k];
                    var magc = cw.Magnitude;
                    if (!double.IsFinite(magc) || magc < 0)
                        magc = 0f;

                    exL[k - 1] = magc;
                    fcL[k - 1] = k * sampleRate / nFftDeconv;
                    fpL[k - 1] = System.Math.Atan2(cw.Imaginary, cw.Real);
                }

                exSnap = exL;
                fcSnap = fcL;
                fpSnap = fpL;
            }

            // The inverse overwrites H in place, which is why the snapshot above must come first.
            Fourier.Inverse(Hspec);
            var invScale = 1f / nFftDeconv;
            // Only the first nAligned samples of the real part are kept as the impulse response.
            irFull = new double[nAligned];
            for (var i = 0; i < nAligned; ++i)
                irFull[i] = Hspec[i].Real * invScale;

            for (var i = 0; i < irFull.Length; i++)
            {
                var a = System.Math.Abs(irFull[i]);
                if (a > irPeakLin)
                    irPeakLin = a;
            }

            // A zero or non-finite peak means the deconvolution found nothing to measure.
            if (!double.IsFinite(irPeakLin) || irPeakLin < MagnitudeEpsilon)
            {
                failureReason = "Đáp xung sau deconvolution gần như bằng 0 — mic có thể không thu đúng sweep (routing/SNR/đồng bộ).";
                return null;
            }

            // Index of the first sample reaching the largest magnitude; strict > keeps the
            // earliest on ties.
            var amp = 0.0;
            for (var i = 0; i < nAligned; ++i)
            {
                var a = System.Math.Abs(irFull[i]);
                if (a > amp)
                {
                    amp = a;
                    peakIdx = i;
                }
            }

            peakTimeMs = peakIdx / sampleRate * 1000.0;
            // Gate ends at least 55 ms after the peak; e.g. gateEndMs 10 with the peak at 3 ms
            // gives 58 ms.
            gampEnd = System.Math.Max(gateEndMs, peakTimeMs + 55.0);
            // Gate is pulled back to 4 ms before the buffer end when that end is past 1 ms.
            var endPreclamp = (double)(nAligned - 1) / sampleRate * 1000.0 - 4.0;
            if (endPreclamp > 1.0 && gampEnd > endPreclamp)
                gampEnd = endPreclamp;

            // E.g. 58 ms at 48 kHz gives sample 2784, kept within [8, nAligned − 1].
            gateEndSample = (int)(gampEnd * 0.001 * sampleRate);
            gateEndSample = System.Math.Clamp(gateEndSample, 8, nAligned - 1);
            // The ungated impulse response is kept intact; the gate works on a copy.
            gated = (double[])irFull.Clone();
            // Taper is a quarter of the gate length up to 64 samples; e.g. 2784 gives 64, and a
            // gate of 8 gives 2.
            ApplyTimeGate(gated, gateEndSample, taperSamples: System.Math.Min(64, gateEndSample / 4));
        }
        finally
        {
            // Pooled arrays are returned even on the early null returns inside the try.
            if (Hspec != null)
                ArrayPool<Complex32>.Shared.Return(Hspec, clearArray: false);
            if (Xrec != null)
                ArrayPool<Complex32>.Shared.Return(Xrec, clearArray: false);
        }

        swDeconv.Stop();

        // ——— Response FFT: nFftResp buffer (includes growth to ≥4096 when the IR is shorter). ———
        var nFftResp = NextPow2(System.Math.Max(4096, gated.Length));
        // Byte estimate (8 bytes per Complex32) used only in the performance log.
        var estComplex32Bytes = (long)nFftDeconv * 8 * 2 + (long)nFftResp * 8;
        var swResp = Stopwatch.StartNew();
        Complex32[]? respWork = null;
        // These defaults stay in the result whenever the selector's reference is not used.
        double magRefLin = 1.0;
        double magRefBandLowHz = 80.0;
        double magRefBandHighHz = 16_000.0;
        var filteredDutDetected = false;
        var passbandAwareApplied = false;
        double[] reXs = Array.Empty<double>();
        double[] imXs = Array.Empty<double>();
        double[] fHz;
        double[] magLin;
        double[] magDb;
        double[] prMono;
        double[] cohBin;
        double plotDbMin;
        double plotDbMax;
        double normPeak;
        try
        {
            // Snapshot path: reports the pre-inverse transfer function, so the time gate has no
            // effect on the magnitude here.
            if (opt.SkipDisplayMagnitudeNormalization && exSnap != null && fcSnap != null)
            {
                // Use the pre-IFFT Wiener H snapshot instead of the gated response FFT.
                var specBins = exSnap.Length;
                fHz = fcSnap;
                magLin = exSnap;
                magDb = new double[specBins];
                // Phase is copied so the result does not share the snapshot array.
                prMono = fpSnap != null && fpSnap.Length == specBins
                    ? (double[])fpSnap.Clone()
                    : new double[specBins];
                reXs = new double[specBins];
                imXs = new double[specBins];
                // Real and imaginary parts are rebuilt from magnitude and phase, with the
                // magnitude floored at MagnitudeEpsilon.
                if (fpSnap != null && fpSnap.Length == specBins)
                {
                    for (var i = 0; i < specBins; ++i)
                    {
                        var mag = System.Math.Max(exSnap[i], MagnitudeEpsilon);
                        reXs[i] = mag * System.Math.Cos(fpSnap[i]);
                        imXs[i] = mag * System.Math.Sin(fpSnap[i]);
                    }
                }

                magRefLin = 1.0;
                plotDbMin = double.PositiveInfinity;
                plotDbMax = double.NegativeInfinity;
                normPeak = 0.0;
                for (var i = 0; i < specBins; ++i)
                {
                    var rel = magLin[i];
                    if (rel > normPeak)
                        normPeak = rel;

                    rel = System.Math.Max(rel, MagnitudeEpsilon);
                    var db = 20.0 * System.Math.Log10(rel);
                    if (!double.IsFinite(db))
                        db = SweepDbFloor;

                    // Absolute dB is clamped to [−120, +48]; e.g. a magnitude of 0.001 gives −60
                    // dB.
                    db = System.Math.Clamp(db, SweepDbFloor, 48.0);
                    magDb[i] = db;
                    if (fpSnap == null || fpSnap.Length != specBins)
                        prMono[i] = 0.0;

                    if (db < plotDbMin)
                        plotDbMin = db;

                    if (db > plotDbMax)
                        plotDbMax = db;
                }

                // Coherence is resampled from the Welch bins onto this spectrum's frequencies.
                cohBin = new double[specBins];
                for (var i = 0; i < specBins; ++i)
                    cohBin[i] = InterpolateCoherenceGamma2(fHz[i], cohMix, cohNfft, sampleRate);

                // Snapshot path uses the looser −110 dB fill test in place of the midband test.
                if (!HasMinimalAbsoluteMagnitudeFill(fHz, magDb))
                {
                    failureReason = "Acoustic H1 spectrum has too few valid midband points.";
                    return null;
                }
            }
            else
            {
                // Gated response padded with zeros to nFftResp, a power of two at least 4096 and
                // at least the gated length.
                respWork = ArrayPool<Complex32>.Shared.Rent(nFftResp);
                Array.Clear(respWork, 0, nFftResp);
                for (var i = 0; i < gated.Length; ++i)
                    respWork[i] = new Complex32((float)gated[i], 0);

                Fourier.Forward(respWork);

                var half = nFftResp / 2;
                var specBins = half - 1;
                if (specBins < 4)
                {
                    failureReason = "FFT phân tích quá nhỏ — lỗi nội bộ kích thước buffer.";
                    return null;
                }

                fHz = new double[specBins];
                magLin = new double[specBins];
                magDb = new double[specBins];
                prMono = new double[specBins];
                reXs = new double[specBins];
                imXs = new double[specBins];
                // Bins 1…half−1 are stored at index i−1, so DC and Nyquist are left out.
                for (var i = 1; i < half; ++i)
                {
                    var f = i * sampleRate / nFftResp;
                    var idx = i - 1;
                    fHz[idx] = f;

                    var c = respWork[i];
                    // Real and imaginary parts are stored as the transform returns them, while the
                    // magnitude below is multiplied by 2/nFftResp.
                    reXs[idx] = c.Real;
                    imXs[idx] = c.Imaginary;
                    var mm = c.Magnitude * 2.0 / nFftResp;
                    if (!double.IsFinite(mm) || mm < 0d)
                        mm = 0d;

                    magLin[idx] = mm;
                    prMono[idx] = System.Math.Atan2(c.Imaginary, c.Real);
                }

                // Selector failure rejects the measurement only when display normalization is on.
                if (!FilteredDutPassbandReferenceSelector.TrySelect(
                        fHz,
                        magLin,
                        out var fdutRef,
                        corrBest)
                    && !opt.SkipDisplayMagnitudeNormalization)
                {
                    failureReason =
                        "Phổ biên độ sau cửa thời gian quá yếu hoặc không ổn định — "
                        + "thử giảm ồn phòng, tăng SNR, hoặc tăng Gate (ms) trong phiên.";
                    return null;
                }

                if (!opt.SkipDisplayMagnitudeNormalization)
                {
                    magRefLin = fdutRef.MagRefLinear;
                    magRefBandLowHz = fdutRef.ReferenceBandLowHz;
                    magRefBandHighHz = fdutRef.ReferenceBandHighHz;
                    filteredDutDetected = fdutRef.FilteredDutDetected;
                    passbandAwareApplied = fdutRef.UsedPassbandAwareReference;
                }

                plotDbMin = double.PositiveInfinity;
                plotDbMax = double.NegativeInfinity;
                normPeak = 0.0;
                // Without normalization the dB values are absolute and clamped at +48; with it
                // they are relative to magRefLin and clamped at +24, e.g. a bin at twice the
                // reference gives +6.02 dB.
                if (opt.SkipDisplayMagnitudeNormalization)
                {
                    magRefLin = 1.0;
                    for (var i = 0; i < magDb.Length; ++i)
                    {
                        var rel = magLin[i];
                        if (!double.IsFinite(rel) || rel < 0d)
                            rel = 0d;

                        if (rel > normPeak)
                            normPeak = rel;

                        rel = System.Math.Max(rel, MagnitudeEpsilon);
                        var db = 20.0 * System.Math.Log10(rel);
                        if (!double.IsFinite(db))
                            db = SweepDbFloor;

                        db = System.Math.Clamp(db, SweepDbFloor, 48.0);
                        magDb[i] = db;
                        if (db < plotDbMin)
                            plotDbMin = db;

                        if (db > plotDbMax)
                            plotDbMax = db;
                    }
                }
                else
                {
                    for (var i = 0; i < magDb.Length; ++i)
                    {
                        var rel = magLin[i] / magRefLin;
                        if (!double.IsFinite(rel) || rel < 0)
                            rel = 0;

                        if (rel > normPeak)
                            normPeak = rel;

                        rel = System.Math.Max(rel, MagnitudeEpsilon);
                        var db = 20.0 * System.Math.Log10(rel);
                        if (!double.IsFinite(db)) db = SweepDbFloor;
                        db = System.Math.Clamp(db, SweepDbFloor, 24.0);
                        magDb[i] = db;
                        if (db < plotDbMin)
                            plotDbMin = db;

                        if (db > plotDbMax)
                            plotDbMax = db;
                    }
                }

                cohBin = new double[specBins];
                for (var i = 0; i < specBins; ++i)
                    cohBin[i] = InterpolateCoherenceGamma2(fHz[i], cohMix, cohNfft, sampleRate);

                // HF coherence gate runs only when the options set a minimum.
                if (opt.MinHfMagnitudeCoherenceMean is { } hfCohMin && hfMagAvgCoh < hfCohMin)
                {
                    failureReason =
                        "Đo 3-pass bị từ chối vì chất lượng tín hiệu không đủ (coh HF 8–16 kHz quá thấp — "
                        + "kiểm tra loopback/mic/SNR).";
                    return null;
                }

                // Requires enough midband bins above −72 dB; see HasPlausibleMidbandSpectralFill.
                if (!HasPlausibleMidbandSpectralFill(fHz, magDb))
                {
                    failureReason =
                        "Đáp tuyến sau phân tích không đủ tin cậy (phần lớn dải âm trung gần sàn — "
                        + "kiểm tra ref/mic, cửa IR, đồng bộ).";
                    return null;
                }
            }
        }
        finally
        {
            // Returned in finally so early null returns also give the buffer back.
            if (respWork != null)
                ArrayPool<Complex32>.Shared.Return(respWork, clearArray: false);
        }

        swResp.Stop();

        // Timing and size logs only; nothing below depends on them.
        DiagnosticLog.Measure(
            $"[SweepPerf] nFftDeconv={nFftDeconv} nFftResp={nFftResp} "
            + $"estComplex32Bytes≈{estComplex32Bytes} deconv_ms={swDeconv.ElapsedMilliseconds} resp_fft_ms={swResp.ElapsedMilliseconds}");

        DiagnosticLog.SweepTiming(
            $"TryAnalyze ok total_ms={t0.ElapsedMilliseconds} "
            + $"nRaw={n} nFftDeconv={nFftDeconv} nFftResp={nFftResp}");

        DiagnosticLog.Measure(
            "[SweepDelayDebug] "
            + $"sampleRate={sampleRate:0.###} "
            + $"fftDeconv={nFftDeconv} fftResp={nFftResp} "
            + $"corrSearchMaxDelaySamples={correlationSearchCapD} "
            + $"maxDForCorrelation={maxD} "
            + $"alignDelaySamplesInt={dInt} "
            + $"alignDelaySamplesRefined={dParabolic:0.######} "
            + $"alignmentDelayMsInt={phiIntMs:0.######} "
            + $"alignmentDelayMsRefined={alignmentDelayMsRefined:0.######} "
            + $"irPeakSampleInAlignedIr={peakIdx} "
            + $"irPeakTimeMsInWindow={peakTimeMs:0.######} "
            + $"totalMeasuredDelaySamplesRefined={dParabolic:0.######} totalMeasuredDelayMs={totalMeasuredDelayMs:0.######} "
            + $"equivAirDistIfTotalWereAcoustic_m={MineLix.Services.Measurement.DelayFinderAcoustics.EquivalentAirDistanceMetersFromTotalDelayMs(totalMeasuredDelayMs):0.######} "
            + $"formula=TotalMeasuredDelayMs=refinedDelaySamples/sampleRate*1000 (ref loopback zero; total ref→mic; not pure air gap without baseline) "
            + $"directElectricalLikely={totalMeasuredDelayMs < 0.15} corr={corrBest:0.000} irPeakLin={irPeakLin:0.000e0} gateEndMs={gampEnd:0.0} gateEndSamples={gateEndSample} nAligned={nAligned} "
            + $"DisplayReferenceLinear={magRefLin:0.000e0} softRms={softRmsApplied} magMode={opt.MagnitudeDisplayMode} plottedDb=[{plotDbMin:0.0},{plotDbMax:0.0}] "
            + $"cohSeg={cohSegN} cohHF={hfMagAvgCoh:0.000} extRef={opt.ReferenceIsExternal}");

        // Trust level is derived from the filtered-device flag and the alignment correlation,
        // logged, and stored in the result.
        var measurementTrust = FilteredDutTrustPolicy.ResolveMeasurementTrust(filteredDutDetected, corrBest);
        LogF1FilteredDutDiagnostics(
            filteredDutDetected,
            magRefBandLowHz,
            magRefBandHighHz,
            corrBest,
            measurementTrust);

        // Full and gated impulse responses are both returned. The plotted range falls back to
        // SweepDbFloor when no bin set it, and each result gets a new snapshot id.
        var resultOut = new SweepMeasurementResult
        {
            SampleRate = sampleRate,
            ImpulseResponse = irFull,
            GatedImpulseResponse = gated,
            FrequenciesHz = fHz,
            MagnitudeDb = magDb,
            MagnitudeDisplayMode = opt.MagnitudeDisplayMode,
            DisplayOnlyOffsetDb = 0,
            SoftRmsNormalizationApplied = softRmsApplied,
            SoftRmsReferenceDb = softRmsRefDb,
            PhaseRadians = prMono,
            PeakDelaySeconds = peakIdx / sampleRate,
            GateEndMs = gampEnd,
            RecordedSweepPeak = micPk,
            DeconvolvedIrPeak = irPeakLin,
            NormalizedMagnitudePeak = normPeak,
            PlottedDbMin = double.IsFinite(plotDbMin) ? plotDbMin : SweepDbFloor,
            PlottedDbMax = double.IsFinite(plotDbMax) ? plotDbMax : SweepDbFloor,
            UsedSampleCount = nAligned,
            AlignmentDelaySamples = dInt,
            AlignmentDelaySamplesRefined = dParabolic,
            AlignmentCorrelation = corrBest,
            TotalMeasuredDelayMs = totalMeasuredDelayMs,
            CorrelationAlignmentDelayMsInteger = phiIntMs,
            CorrelationAlignmentDelayMsRefined = alignmentDelayMsRefined,
            IrPeakTimeMsInWindow = peakTimeMs,
            HfMagnitudeCoherenceMean = hfMagAvgCoh,
            UsedExternalReference = opt.ReferenceIsExternal,
            UsedSwappedRefMicChannels = swappedRefMicBuffers,
            RefRmsLinear = refRms,
            MicRmsLinear = micRms,
            RefPeakLinear = refPk,
            MicPeakLinear = micPk,
            ImpulsePeakSampleIndex = peakIdx,
            FrozenTransferReal = reXs,
            FrozenTransferImag = imXs,
            SourceComplexSnapshotId = Guid.NewGuid(),
            GateEndSampleExclusive = gateEndSample,
            MagnitudeNormalizationReferenceLinear = magRefLin,
            MagnitudeReferenceBandLowHz = magRefBandLowHz,
            MagnitudeReferenceBandHighHz = magRefBandHighHz,
            FilteredDutDetected = filteredDutDetected,
            UsedPassbandAwareMagnitudeReference = passbandAwareApplied,
            FilteredDutTrust = measurementTrust,
            DeconvolutionFftSize = nFftDeconv,
            CorrelationSearchMaxDelaySamples = correlationSearchCapD,
            MagnitudeCoherenceGamma2 = cohBin,
        };

        return resultOut;
    }

    /// <summary>
    /// Linearly interpolate a length (nCoh)=(nFft/2) magnitude-squared coherence series onto acoustic log-frequency grid.
    /// Knots at fHz_k = k·fs/nFft; between knots use a log₁₀ f blend.
    /// </summary>
    private static double InterpolateCoherenceGamma2(
        double fHz,
        double[] cohNfft,
        int nFft,
        double sampleRate)
    {
        // Non-positive frequencies and series with fewer than two values give 0.
        if (fHz <= 0.0 || cohNfft.Length < 2)
            return 0.0;

        var n = cohNfft.Length;
        // Frequency of the last stored element; with n = N/2 that is one bin below Nyquist, e.g.
        // 23 994 Hz at 48 kHz with N 8192. At or above it the last value is returned.
        var nyq = (n - 1) * sampleRate / nFft;
        if (fHz >= nyq)
            return cohNfft[n - 1];

        // Lower knot index; frequencies below bin 1 use bin 1, and since t is then clamped to 0
        // they get the bin-1 value.
        var iLo = (int)System.Math.Floor(fHz * nFft / sampleRate);
        if (iLo < 1)
            iLo = 1;

        if (iLo >= n - 1)
            return cohNfft[n - 1];

        var fLoK = iLo * sampleRate / nFft;
        var fHiK = (iLo + 1) * sampleRate / nFft;
        // Blend weight is the position of f between the two knots on a log10 axis; e.g. 1000 Hz
        // between 996.1 Hz and 1001.95 Hz at 48 kHz, N 8192 gives t ≈ 0.67.
        var u = System.Math.Log10(System.Math.Max(fHz, 1e-6));
        var a = System.Math.Log10(fLoK);
        var b = System.Math.Log10(fHiK);
        var t = (u - a) / (b - a + 1e-30);
        t = System.Math.Clamp(t, 0.0, 1.0);
        return cohNfft[iLo] + t * (cohNfft[iLo + 1] - cohNfft[iLo]);
    }

    private static void ApplyTimeGate(double[] ir, int gateEndExclusive, int taperSamples)
    {
        // A gate at or past the end leaves the response unchanged.
        if (gateEndExclusive >= ir.Length)
            return;

        // Taper length kept within [1, gate end].
        taperSamples = System.Math.Clamp(taperSamples, 1, gateEndExclusive);
        var taperStart = gateEndExclusive - taperSamples;
        for (var i = taperStart; i < gateEndExclusive; i++)
        {
            // t runs from 0 at the taper start to 1 at the last gated sample, so the raised-cosine
            // weight falls from 1 to 0.
            var t = (double)(i - taperStart) / (taperSamples - 1);
            var w = 0.5 + 0.5 * System.Math.Cos(System.Math.PI * t);
            ir[i] *= w;
        }

        // Everything from the gate end on is set to 0.
        for (var i = gateEndExclusive; i < ir.Length; i++)
            ir[i] = 0;
    }

    /// <summary>
    /// Smears the highest set bit of x − 1 rightwards and adds 1: 3000 gives 4096, 4096 stays 4096,
    /// 0 gives 0, and inputs above 2^30 overflow.
    /// </summary>
    private static int NextPow2(int x)
    {
        --x;
        x |= x >> 1;
        x |= x >> 2;
        x |= x >> 4;
        x |= x >> 8;
        x |= x >> 16;
        return x + 1;
    }

    /// <summary>
    /// F1: chọn tham chiếu |H| theo percentile trong dải [fLoHz, fHiHz] (không lấy đỉnh toàn phổ).
    /// </summary>
    internal static bool TrySelectRobustMagnitudeReference(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> magLinear,
        double fLoHz,
        double fHiHz,
        double highPercentile,
        out double magRefLinear,
        out double naiveMaxLinear)
    {
        // Both outputs are 0 unless enough valid bins are found.
        magRefLinear = 0;
        naiveMaxLinear = 0;
        var cand = new List<double>(System.Math.Min(freqHz.Count, 4096));
        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            if (f < fLoHz || f > fHiHz)
                continue;
            // Only finite, non-negative magnitudes within [fLoHz, fHiHz] become candidates;
            // naiveMaxLinear tracks their maximum.
            var m = magLinear[i];
            if (!double.IsFinite(m) || m < 0)
                continue;

            cand.Add(m);
            if (m > naiveMaxLinear)
                naiveMaxLinear = m;
        }

        // At least 16 candidates are needed for the percentile to mean anything.
        if (cand.Count < 16)
            return false;

        cand.Sort();
        // Percentile index is rounded and clamped; e.g. 100 candidates at 0.9 picks cand[89].
        var p = (int)System.Math.Clamp(
            System.Math.Round((cand.Count - 1) * highPercentile),
            0,
            cand.Count - 1);
        magRefLinear = cand[p];
        if (magRefLinear < MagnitudeEpsilon)
            return false;

        // F1: never divide by one spurious bin (comb / fd) — floor ref to a fraction of band max.
        if (naiveMaxLinear > magRefLinear * 18.0 && naiveMaxLinear > 1e-3)
            magRefLinear = System.Math.Max(magRefLinear, naiveMaxLinear * 0.12);

        // The floor above: e.g. a percentile of 0.01 with a band maximum of 0.5 (more than 18
        // times larger) raises the reference to max(0.01, 0.06) = 0.06.
        return magRefLinear >= MagnitudeEpsilon;
    }

    /// <summary>
    /// True when enough of the 400 Hz–9 kHz midband sits above the −72 dB floor.
    /// </summary>
    private static bool HasPlausibleMidbandSpectralFill(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> magDb)
    {
        // Midband is 400–9000 Hz inclusive, with −72 dB as the floor line.
        const double midLoHz = 400.0;
        const double midHiHz = 9000.0;
        const double floorCeilDb = -72.0;
        int nMid = 0;
        int nNonFloor = 0;
        for (var i = 0; i < freqHz.Count && i < magDb.Count; ++i)
        {
            var f = freqHz[i];
            if (f < midLoHz || f > midHiHz)
                continue;

            ++nMid;
            var d = magDb[i];
            if (double.IsFinite(d) && d > floorCeilDb)
                ++nNonFloor;
        }

        // Fewer than 24 midband bins fails outright.
        if (nMid < 24)
            return false;

        var minFrac = 0.09;
        // Required count is 9 % of the midband bins, but at least 28; e.g. 100 bins need 28 and 50
        // 000 bins need 4500.
        var minCount = System.Math.Max(28, (int)(nMid * minFrac));
        return nNonFloor >= minCount;
    }

    /// <summary>Low floor only: averaged FFT bins may sit near −95…−105 dB even when the 3-pass path is valid.</summary>
    private static bool HasMinimalAbsoluteMagnitudeFill(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> magDb)
    {
        const double lowLoHz = 200.0;
        const double lowHiHz = 16_000.0;
        // Full dead bins often sit below −112…−120 dB; measured floor can still be usable after averaging.
        const double floorCeilDb = -110.0;
        // Passes when at least 16 bins in 200 Hz–16 kHz sit above −110 dB, regardless of how many
        // bins the band holds.
        var nValid = 0;
        for (var i = 0; i < freqHz.Count && i < magDb.Count; ++i)
        {
            var f = freqHz[i];
            if (f < lowLoHz || f > lowHiHz)
                continue;

            var d = magDb[i];
            if (double.IsFinite(d) && d > floorCeilDb)
                ++nValid;
        }

        return nValid >= 16;
    }

    public static bool TryAnalyzeInterleavedCapture(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int playbackChannels,
        int playbackSampleRate,
        int captureSampleRate,
        double sweepDurationSeconds,
        SignalGeneratorService signalGenerator,
        double gateEndMs,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        out SweepMeasurementResult? result,
        out string? errorMessage,
        SweepAnalyzeOptions? analyzeOptionsOverride = null,
        float[]? precomputedReferenceMono = null)
    {
        // On success result is set and errorMessage stays null; on failure result is null and
        // errorMessage explains why.
        result = null;
        errorMessage = null;

        // Require a minimum amount of interleaved capture before analysis.
        if (captureInterleaved.Count < System.Math.Max(captureChannels * 256, 512))
        {
            errorMessage = "Chưa đủ dữ liệu thu — giữ mic và mức âm, rồi đo lại.";
            return false;
        }

        // Playback and capture rates may differ by at most 1 Hz.
        if (System.Math.Abs(playbackSampleRate - captureSampleRate) > 1)
        {
            errorMessage =
                $"Sample-rate mismatch: playback {playbackSampleRate} capture {captureSampleRate}. Please set both to 48 kHz.";
            return false;
        }

        // Frame and reference counts feed only the sample-rate diagnostics log.
        var capMono = captureChannels > 0 ? captureInterleaved.Count / captureChannels : 0;
        var refN = precomputedReferenceMono is { Length: >= 512 } ? precomputedReferenceMono.Length : 0;
        SweepSampleRateDiagnostics.LogAnalyzeInterleaved(
            playbackSampleRate,
            captureSampleRate,
            sweepDurationSeconds,
            precomputedReferenceMono?.Length ?? 0,
            capMono,
            null,
            null,
            0,
            refN);

        // At least 1 channel is assumed, so the extraction below never divides by zero.
        var cch = System.Math.Max(1, captureChannels);
        ReadOnlySpan<float> capInter;
        // A List or array is read in place through a span, so it must not be changed while this
        // call runs; any other list is copied first.
        if (captureInterleaved is List<float> finList)
        {
            capInter = CollectionsMarshal.AsSpan(finList);
        }
        else if (captureInterleaved is float[] farr)
        {
            capInter = farr.AsSpan();
        }
        else
        {
            var copy = new float[captureInterleaved.Count];
            for (var i = 0; i < copy.Length; i++)
                copy[i] = captureInterleaved[i];

            capInter = copy;
        }

        float[] refMono;
        float[] micMono;

        // External reference: both signals come from the capture, so two distinct, in-range
        // channels are required.
        if (referenceSource == SweepReferenceSourceKind.ExternalInputChannel)
        {
            if (cch < 2)
            {
                errorMessage =
                    "External reference cần interface thu ≥ 2 kênh (vd. Focusrite: Input 1 loopback + Input 2 mic).";
                return false;
            }

            if (refChannelIndex == micChannelIndex)
            {
                errorMessage = "Ref và Mic phải là hai kênh khác nhau (Input 1 vs Input 2).";
                return false;
            }

            // The uint cast also rejects negative indices.
            if ((uint)refChannelIndex >= (uint)cch || (uint)micChannelIndex >= (uint)cch)
            {
                errorMessage = "Chỉ số kênh ref/mic không hợp lệ cho format thu hiện tại.";
                return false;
            }

            refMono = InterleavedAudioDownmix.ExtractChannel(capInter, cch, refChannelIndex);
            micMono = InterleavedAudioDownmix.ExtractChannel(capInter, cch, micChannelIndex);
        }
        else
        {
            // Internal reference: the mic index is clamped rather than rejected, and the reference
            // is the precomputed buffer when it holds at least 512 samples, otherwise a 20 Hz–20
            // kHz sweep regenerated at the playback rate and downmixed.
            var mi = System.Math.Clamp(micChannelIndex, 0, cch - 1);
            micMono = InterleavedAudioDownmix.ExtractChannel(capInter, cch, mi);
            if (precomputedReferenceMono is { Length: >= 512 })
                refMono = precomputedReferenceMono;
            else
            {
                var refFromFile = signalGenerator.GenerateLogSweep(
                    20.0,
                    20000.0,
                    sweepDurationSeconds,
                    playbackSampleRate,
                    playbackChannels);
                refMono = InterleavedAudioDownmix.ToMono(refFromFile, playbackChannels);
            }
        }

        // Reference and mic are analysed over their common length only.
        var n = System.Math.Min(refMono.Length, micMono.Length);
        if (n < 512)
        {
            errorMessage = "Đoạn sweep quá ngắn — tăng thời gian sweep hoặc đợi phát xong.";
            return false;
        }

        // Giới hạn nmax: nSweep + toAcoustic (60 ms) + gate ≤ capN (bulk search đủ hiệu lực).
        var extraSearchSec = (referenceSource == SweepReferenceSourceKind.ExternalInputChannel
                                 ? MaxBulkAcousticDelaySearchSecondsExternal
                                 : MaxBulkAcousticDelaySearchSeconds)
                             + System.Math.Max(0, gateEndMs) / 1000.0
                             + 0.06;
        // Expected length is sweep duration plus search range, gate and 60 ms; e.g. a 5 s sweep
        // with a 300 ms gate and internal reference gives 48 000·5.48 = 263 040 samples, kept
        // within [512, n].
        var needMin = (int)System.Math.Ceiling(
            captureSampleRate * (sweepDurationSeconds + extraSearchSec));
        needMin = System.Math.Clamp(needMin, 512, n);
        // Trimming copies into new arrays, so the caller's precomputed reference is not changed.
        if (n > needMin)
        {
            refMono = refMono.AsSpan(0, needMin).ToArray();
            micMono = micMono.AsSpan(0, needMin).ToArray();
            n = needMin;
        }

        // Mic peak and RMS here are for logging only; TryAnalyze measures levels again after
        // alignment.
        double sumSq = 0;
        float recPk = 0;
        for (var i = 0; i < n; i++)
        {
            var s = micMono[i];
            var a = System.Math.Abs(s);
            if (a > recPk)
                recPk = a;

            sumSq += s * s;
        }

        var recRms = System.Math.Sqrt(sumSq / n);

        if (referenceSource == SweepReferenceSourceKind.ExternalInputChannel)
        {
            double refSumSq = 0;
            float refPkPre = 0;
            for (var i = 0; i < n; i++)
            {
                var s = refMono[i];
                var a = System.Math.Abs(s);
                if (a > refPkPre)
                    refPkPre = a;

                refSumSq += s * s;
            }

            var refRmsPre = System.Math.Sqrt(refSumSq / n);
            DiagnosticLog.Measure(
                $"[SweepCapture] extRef refCh={refChannelIndex} micCh={micChannelIndex} interleavedSamples={capInter.Length} "
                + $"capCh={cch} monoFrames={n} refPrePeak={refPkPre:0.0000} refPreRms={refRmsPre:0.000000} "
                + $"micPreAnalyzePeak={recPk:0.0000} micPreAnalyzeRms={recRms:0.000000} "
                + $"(căn ref/mic: xem [SweepAnalysis] sau deconv)");
        }
        else
        {
            DiagnosticLog.Measure(
                $"[SweepCapture] internalRef micCh={System.Math.Clamp(micChannelIndex, 0, cch - 1)} interleavedSamples={capInter.Length} "
                + $"capCh={cch} monoFrames={n} micPreAnalyzePeak={recPk:0.0000} micPreAnalyzeRms={recRms:0.000000}");
        }

        // An explicit override wins; otherwise the defaults follow the reference source.
        var opt = analyzeOptionsOverride
                  ?? (referenceSource == SweepReferenceSourceKind.ExternalInputChannel
                      ? SweepAnalyzeOptions.ForExternalReference()
                      : SweepAnalyzeOptions.ForInternalReference());

        var span = TryAnalyze(
            refMono.AsSpan(0, n),
            micMono.AsSpan(0, n),
            captureSampleRate,
            gateEndMs,
            out var measureFail,
            opt);
        var swapRetryUsed = false;
        // Retry only for external references and only when the failure text matches
        // IsLikelyCorrelationFailure, once, with reference and mic exchanged.
        if (span == null
            && referenceSource == SweepReferenceSourceKind.ExternalInputChannel
            && IsLikelyCorrelationFailure(measureFail))
        {
            swapRetryUsed = true;
            DiagnosticLog.Measure(
                "[SweepCapture] extRef: retry TryAnalyze with swapped ref/mic buffers (possible UI channel swap)");
            // The swapped run passes the default Wiener value explicitly and marks the result as
            // swapped.
            span = TryAnalyze(
                micMono.AsSpan(0, n),
                refMono.AsSpan(0, n),
                captureSampleRate,
                gateEndMs,
                out measureFail,
                opt,
                wienerEpsilonRelative: 2e-5,
                swappedRefMicBuffers: true);
        }

        // An empty failure reason is replaced by a generic message, and a note is appended when
        // the swap retry also failed.
        if (span == null)
        {
            errorMessage = string.IsNullOrWhiteSpace(measureFail)
                ? "Không tách được đáp tuyến (deconvolution) — giảm tiếng ồn hoặc tăng SNR."
                : measureFail;
            if (swapRetryUsed && !string.IsNullOrEmpty(errorMessage))
            {
                errorMessage += " Đã thử hoán đổi ref/mic tự động — vẫn không đạt.";
            }

            return false;
        }

        result = span;

        return true;
    }

    /// <summary>
    /// Matches by substring: the correlation-gate wording, or "corr" in any letter case, which also
    /// matches other messages that happen to contain it.
    /// </summary>
    private static bool IsLikelyCorrelationFailure(string? reason)
    {
        return reason != null
               && (reason.Contains("Tương quan", StringComparison.Ordinal)
                   || reason.Contains("corr", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes one log line with the filtered-device flag, the reference band rounded to whole
    /// hertz, the correlation and the trust label.
    /// </summary>
    private static void LogF1FilteredDutDiagnostics(
        bool filteredDutDetected,
        double passbandLowHz,
        double passbandHighHz,
        double alignmentCorrelation,
        FilteredDutMeasurementTrust trust)
    {
        MineLix.Services.Audio.ZenveTecDiag.Log(
            "[F1] FilteredDutDetected=" + (filteredDutDetected ? "true" : "false") + " " +
            $"TrustedPassbandHz={passbandLowHz:0}-{passbandHighHz:0} " +
            $"Corr={alignmentCorrelation:0.000} MeasurementTrust={FilteredDutTrustPolicy.FormatExportTrustLabel(trust)}");
    }

}
