/*
 * Fits a list of peaking EQ bands to an error curve given in dB per frequency point. Solve copies
 * the error, smooths it (an optional octave-wide pass, then a 1-2-1 pass) and scales down
 * high-frequency error. It then loops: pick a peak, size its gain and Q, add the simulated peaking
 * response to the working curve, and damp the error around it. Every helper reads or mutates that
 * one working array, which is returned as the residual; the residual is therefore the smoothed,
 * weighted curve after correction, not the raw input. Bands that end up too close in octaves are
 * merged at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Chiến lược EQ lặp: làm mượt sai số so với đích → chọn đỉnh lệch lớn nhất (có giới hạn số băng theo vùng)
/// → 1 băng PEQ có gain gần nghịch đảo sai số, Q ước lượng từ độ rộng quanh đỉnh; lặp nhiều lần (cắt dần sai
/// số tích lũy). Gain được nhân theo hệ số áp dụng, Q được ràng buộc để tránh bất ổn khi Q từ đỉnh sai lệch.
/// </summary>
public sealed class EqSolverService
{
    /// <summary>
    /// Supplies the per-point magnitude response of each new band, which is added into the working
    /// curve so the next pick sees what is left.
    /// </summary>
    private readonly EqSimulationService _sim = new();

    /// <summary>
    /// Caps are indexed by RegionIndex: below 120 Hz, 120–500 Hz, 500–4000 Hz, and 4000 Hz and up.
    /// Reaching a cap does not forbid further bands there; it only scales their peak score by 0.16.
    /// </summary>
    private static readonly int[] RegionBandCaps = [2, 2, 3, 2];

    public EqSolverResult Solve(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> errorDb,
        EqSolverOptions? options = null)
    {
        var opt = options ?? new EqSolverOptions();
        if (frequencyHz.Count != errorDb.Count)
        {
            throw new ArgumentException("frequencyHz và errorDb phải cùng độ dài.");
        }

        int n = frequencyHz.Count;
        // Below five points no peak can be found, because the scan needs two neighbours on each
        // side. The result is then no bands and an unsmoothed copy of the input.
        if (n < 5)
        {
            return new EqSolverResult
            {
                Bands = Array.Empty<EqPeqBand>(),
                ResidualErrorDb = ToClonedArray(errorDb),
            };
        }

        var work = ToClonedArray(errorDb);
        if (opt.OctaveSmoothingWidth > 1e-6)
        {
            work = OctaveSmoothError(work, frequencyHz, opt.OctaveSmoothingWidth);
        }

        work = LightSmooth(work, passes: 1);
        // Weighting is applied before any peak is chosen, so it shapes both the picks and the
        // returned residual.
        ApplyHighFrequencyTrustWeighting(work, frequencyHz, opt);

        var bands = new List<EqPeqBand>();
        // Math.Clamp throws if AbsoluteMaxBands is below 1. The loop count limits iterations, not
        // bands: skipped high-frequency boosts use up an iteration too.
        int maxB = Math.Clamp(opt.MaxBands, 1, opt.AbsoluteMaxBands);
        int maxHfBoost = Math.Clamp(opt.MaxHfBoostBands, 0, 8);
        int hfBoostCount = 0;
        var regionBandCount = new int[4];

        for (int iter = 0; iter < maxB; iter++)
        {
            if (!TryPickPeakIndexRegional(work, frequencyHz, opt, regionBandCount, out int peakIdx))
            {
                break;
            }

            double e0 = work[peakIdx];
            double f0 = frequencyHz[peakIdx];
            // A positive error yields a cut and a negative error a boost. The presence and trust
            // caps below only shorten boosts.
            double gainCand = ComputeBandGain(e0, opt);
            if (gainCand > 0)
            {
                if (f0 >= opt.HfPresenceRegionHz)
                {
                    gainCand = Math.Min(gainCand, opt.HfPresenceBoostCapDb);
                }

                if (f0 >= opt.HfTrustStartHz)
                {
                    gainCand = Math.Min(gainCand, opt.HfBoostMaxDb);
                }
            }

            // A gain under 0.18 dB ends the whole search, not just this peak.
            if (Math.Abs(gainCand) < 0.18)
            {
                break;
            }

            // Once the high-frequency boost budget is spent, no band is added. The error within
            // 0.22 octave is damped instead, so later picks tend to move elsewhere.
            if (f0 >= opt.HfTrustStartHz && gainCand > 0 && hfBoostCount >= maxHfBoost)
            {
                SuppressErrorNearFrequency(work, frequencyHz, f0, 0.22);
                continue;
            }

            double qEst = EstimateQ(work, frequencyHz, peakIdx, e0);
            double q = CapQForPeak(qEst, e0, work, frequencyHz, peakIdx, opt);
            var band = new EqPeqBand(f0, gainCand, q, "PEQ");
            bands.Add(band);
            regionBandCount[RegionIndex(f0)]++;
            if (f0 >= opt.HfTrustStartHz && gainCand > 0)
            {
                hfBoostCount++;
            }

            // Adding the filter response cancels most of the error. For example, +4 dB of error
            // with GainApplication 0.8 gives a −3.2 dB band, leaving about +0.8 dB at f0.
            var delta = _sim.PeakingMagnitudesDb(frequencyHz, opt.SampleRate, f0, gainCand, q);
            for (int i = 0; i < n; i++)
            {
                work[i] += delta[i];
            }

            if (opt.SuppressNeighborHalfOctaves > 1e-6)
            {
                SuppressErrorNearFrequency(work, frequencyHz, f0, opt.SuppressNeighborHalfOctaves);
            }
        }

        if (bands.Count > 1 && opt.MergeIfWithinOctaves > 1e-6)
        {
            bands = MergeClosePeqBands(bands, opt.MergeIfWithinOctaves, opt);
        }

        return new EqSolverResult
        {
            Bands = bands,
            ResidualErrorDb = work,
        };
    }

    /// <summary>
    /// Giới hạn Q (tối đa 6) để tránh Q quá cao.
    /// Đỉnh rất hẹp (dưới NarrowPeakBandwidthOctaves) với độ lệch đủ lớn được dùng giới hạn Q riêng cho đỉnh hẹp.
    /// </summary>
    private static double CapQForPeak(
        double qRaw,
        double e0,
        double[] work,
        IReadOnlyList<double> freq,
        int peakIdx,
        EqSolverOptions opt)
    {
        // With MaxQ 4, MaxQWideCap 3 and MaxQNarrowPeakCap 5, the normal limit is 3 and the
        // narrow-peak limit is 4. Both are held to at most 6.
        double normalMax = Math.Min(6.0, Math.Min(opt.MaxQ, opt.MaxQWideCap));
        double narrowMax = Math.Min(6.0, Math.Min(opt.MaxQNarrowPeakCap, Math.Max(opt.MaxQ, opt.MaxQWideCap)));

        double bw = EstimatePeakBandwidthOctaves(work, freq, peakIdx, e0);
        bool narrow = bw < opt.NarrowPeakBandwidthOctaves && Math.Abs(e0) >= opt.NarrowPeakErrorDb;
        double qMaxUse = narrow ? narrowMax : normalMax;
        // If MinQ exceeds the chosen limit, the bounds swap so Clamp still gets min ≤ max.
        double qMin = Math.Min(opt.MinQ, qMaxUse);
        double qMax = Math.Max(opt.MinQ, qMaxUse);
        return Math.Clamp(qRaw, qMin, qMax);
    }

    private static double EstimatePeakBandwidthOctaves(
        double[] work,
        IReadOnlyList<double> freq,
        int peakIdx,
        double e0)
    {
        // Walks outward until |work| falls to half of |e0| and returns that width in octaves.
        // Half-points at 800 Hz and 1600 Hz give 1 octave. Error under 0.2 dB returns a fixed 0.5.
        int n = work.Length;
        if (Math.Abs(e0) < 0.2)
        {
            return 0.5;
        }

        double half = Math.Abs(e0) * 0.5;
        int lo = peakIdx;
        while (lo > 0 && Math.Abs(work[lo]) > half)
        {
            lo--;
        }

        int hi = peakIdx;
        while (hi < n - 1 && Math.Abs(work[hi]) > half)
        {
            hi++;
        }

        double f1 = freq[Math.Clamp(lo, 0, n - 1)];
        double f2 = freq[Math.Clamp(hi, 0, n - 1)];
        double fLo = Math.Min(f1, f2);
        double fHi = Math.Max(f1, f2);
        // A non-positive frequency would break the log ratio, so the fixed width is used instead.
        if (fLo < 1e-6 || fHi < 1e-6)
        {
            return 0.5;
        }

        return Math.Log2(fHi / fLo);
    }

    /// <summary>
    /// Sau khi EQ một đỉnh, làm dịu sai số ở lân cận trong ±halfWidth octave — giảm EQ chồng chéo
    /// trên cùng một dao động vừa sửa.
    /// </summary>
    private static void SuppressErrorNearFrequency(
        double[] work,
        IReadOnlyList<double> freq,
        double f0,
        double halfWidthOctaves)
    {
        for (int i = 0; i < work.Length; i++)
        {
            double fi = freq[i];
            if (fi < 1e-6 || f0 < 1e-6)
            {
                continue;
            }

            double d = Math.Abs(Math.Log2(fi / f0));
            if (d > halfWidthOctaves)
            {
                continue;
            }

            // The weight is 0.55 at f0 and rises linearly to 1.0 at the edge. With a half-width of
            // 0.5 octave, a point 0.25 octave away gets t = 0.5 and is scaled by 0.775.
            double t = d / halfWidthOctaves;
            double weight = 0.55 + 0.45 * t;
            work[i] *= weight;
        }
    }

    /// <summary>
    /// HF trust weighting: từ HfTrustStartHz đến HfTrustFullHz trọng số giảm dần tới mức sàn (tùy có hiệu chuẩn mic hay không);
    /// phần sai số cần boost bị giảm mạnh hơn (bình phương trọng số).
    /// </summary>
    private static void ApplyHighFrequencyTrustWeighting(
        double[] work,
        IReadOnlyList<double> freq,
        EqSolverOptions opt)
    {
        // The start is held to at least 1 kHz, and full weighting begins at least 1 kHz above it.
        // The floor is kept in [0.15, 1].
        double start = Math.Max(1000.0, opt.HfTrustStartHz);
        double full = Math.Max(start + 1000.0, opt.HfTrustFullHz);
        double floor = opt.HasMicCalibration ? opt.HfTrustWithMicCal : opt.HfTrustWithoutMicCal;
        floor = Math.Clamp(floor, 0.15, 1.0);
        for (int i = 0; i < work.Length; i++)
        {
            // Points past the end of the frequency list count as 0 Hz and are left unweighted.
            double f = i < freq.Count ? freq[i] : 0.0;
            if (f < start)
            {
                continue;
            }

            double t = (f - start) / (full - start);
            t = Math.Clamp(t, 0.0, 1.0);
            double w = 1.0 - t * (1.0 - floor);
            double e = work[i];
            // Negative error, which would call for a boost, is scaled by w². Positive error is
            // scaled by w. With floor 0.5 at the midpoint, w = 0.75, so −4 dB becomes −2.25 dB and
            // +4 dB becomes 3.0 dB.
            work[i] = e < 0 ? e * w * w : e * w;
        }
    }

    private static List<EqPeqBand> MergeClosePeqBands(
        IReadOnlyList<EqPeqBand> bands,
        double minOctSep,
        EqSolverOptions opt)
    {
        // Bands are sorted by frequency. Each one is compared against the running merged band, so
        // a chain of close bands can collapse into one.
        var sorted = bands.OrderBy(b => b.FrequencyHz).ToList();
        var merged = new List<EqPeqBand>();
        EqPeqBand acc = sorted[0];
        for (int i = 1; i < sorted.Count; i++)
        {
            EqPeqBand b = sorted[i];
            double sep = Math.Log2(b.FrequencyHz / acc.FrequencyHz);
            if (sep < minOctSep)
            {
                // The merged frequency is the geometric mean, so 1000 Hz and 1200 Hz merge at
                // about 1095 Hz. Gains add and are clamped to the cut and boost limits. Q takes
                // the lower of the two, capped at MaxQWideCap, shrunk by 0.92 and floored at MinQ.
                double fMid = Math.Sqrt(acc.FrequencyHz * b.FrequencyHz);
                double g = acc.GainDb + b.GainDb;
                g = Math.Clamp(g, opt.MaxCutDb, opt.MaxBoostDb);
                double q = Math.Min(Math.Min(acc.Q, b.Q), opt.MaxQWideCap);
                q = Math.Max(opt.MinQ, q * 0.92);
                acc = new EqPeqBand(fMid, g, q, "PEQ");
            }
            else
            {
                merged.Add(acc);
                acc = b;
            }
        }

        merged.Add(acc);
        return merged;
    }

    private static int RegionIndex(double fHz) =>
        fHz < 120d ? 0
        : fHz < 500d ? 1
        : fHz < 4000d ? 2
        : 3;

    private static bool TryPickPeakIndexRegional(
        double[] work,
        IReadOnlyList<double> freq,
        EqSolverOptions opt,
        int[] regionBandCount,
        out int peakIdx)
    {
        peakIdx = -1;
        int n = work.Length;
        double minP = opt.MinPeakDb;
        int[] caps = RegionBandCaps;
        // The score favours positive errors between 20 and 120 Hz. A +3 dB error at 80 Hz scores
        // 4.14, beating a −4 dB error at 1 kHz (4.0), and it rises to 4.43 with PreferCutPeaks.
        double Score(int i)
        {
            double fH = freq[i];
            double err = work[i];
            int reg = RegionIndex(fH);
            double mul = regionBandCount[reg] >= caps[reg] ? 0.16 : 1.0;
            if (fH >= 20d && fH < 120d)
            {
                mul *= err > 0 ? 1.38 : 0.86;
            }

            if (opt.PreferCutPeaks && err > 0)
            {
                mul *= 1.07;
            }

            return Math.Abs(err) * mul;
        }

        var local = new List<int>();
        // Candidates are local maxima of |work| that reach MinPeakDb, scanned from index 2 to n−3.
        // A point equal to its neighbours also counts.
        for (int i = 2; i < n - 2; i++)
        {
            double a = Math.Abs(work[i]);
            if (a < minP)
            {
                continue;
            }

            double l = Math.Abs(work[i - 1]);
            double r = Math.Abs(work[i + 1]);
            if (a >= l && a >= r)
            {
                local.Add(i);
            }
        }

        if (local.Count == 0)
        {
            // With no qualifying local maximum, selection falls back to the simpler picker.
            return TryPickPeakIndex(work, freq, opt.PreferCutPeaks, minP, out peakIdx);
        }

        int best = -1;
        double bestScore = -1;
        foreach (int k in local)
        {
            double sc = Score(k);
            if (sc > bestScore)
            {
                bestScore = sc;
                best = k;
            }
        }

        if (best < 0 || Math.Abs(work[best]) < minP * 0.82)
        {
            return false;
        }

        peakIdx = best;
        return true;
    }

    private static double[] OctaveSmoothError(double[] err, IReadOnlyList<double> freqHz, double octaveWidth)
    {
        int n = err.Length;
        // Each output point is a triangular-weighted mean over ±half the width in log frequency,
        // computed in O(n²). With a 1/3-octave width, a point 1/12 octave away has weight 0.5.
        if (n < 3 || octaveWidth <= 1e-9)
        {
            return err;
        }

        double halfW = octaveWidth * 0.5;
        var o = new double[n];
        for (int i = 0; i < n; i++)
        {
            double fi = freqHz[i];
            if (fi < 1e-6)
            {
                // Points at or below zero frequency are passed through unchanged and excluded from
                // other points' averages.
                o[i] = err[i];
                continue;
            }

            double s = 0;
            double w = 0;
            for (int j = 0; j < n; j++)
            {
                double fj = freqHz[j];
                if (fj < 1e-6)
                {
                    continue;
                }

                double d = Math.Abs(Math.Log2(fj / fi));
                if (d > halfW)
                {
                    continue;
                }

                double ker = 1.0 - (d / halfW);
                if (ker <= 0)
                {
                    continue;
                }

                s += err[j] * ker;
                w += ker;
            }

            o[i] = w > 1e-9 ? s / w : err[i];
        }

        return o;
    }

    private static double[] ToClonedArray(IReadOnlyList<double> src)
    {
        var c = new double[src.Count];
        for (int i = 0; i < c.Length; i++)
        {
            c[i] = src[i];
        }

        return c;
    }

    private static double[] LightSmooth(double[] x, int passes)
    {
        if (passes <= 0 || x.Length < 3)
        {
            return x;
        }

        var n = x.Length;
        var buf = new double[n];
        for (int p = 0; p < passes; p++)
        {
            buf[0] = x[0];
            buf[n - 1] = x[n - 1];
            for (int i = 1; i < n - 1; i++)
            {
                // Applies a 1-2-1 kernel, leaving both endpoints unchanged.
                buf[i] = (x[i - 1] + (x[i] * 2.0) + x[i + 1]) * 0.25;
            }

            // Buffers swap after each pass. With one pass the caller's array is untouched; with
            // two or more it is reused as scratch and overwritten.
            var t = buf;
            buf = x;
            x = t;
        }

        return x;
    }

    private static bool TryPickPeakIndex(
        double[] work,
        IReadOnlyList<double> freq,
        bool preferCut,
        double minPeakDb,
        out int peakIdx)
    {
        peakIdx = -1;
        int n = work.Length;
        var local = new List<int>();
        for (int i = 2; i < n - 2; i++)
        {
            double a = Math.Abs(work[i - 1]);
            double c = Math.Abs(work[i]);
            double b = Math.Abs(work[i + 1]);
            if (c >= a && c >= b && c >= minPeakDb)
            {
                local.Add(i);
            }
        }

        // With no local maximum, this takes the largest |work| among indices 1 to n−2 that reaches
        // 85% of minPeakDb.
        if (local.Count == 0)
        {
            double maxV = 0;
            for (int i = 1; i < n - 1; i++)
            {
                double a0 = Math.Abs(work[i]);
                if (a0 > maxV && a0 >= minPeakDb * 0.85)
                {
                    maxV = a0;
                    peakIdx = i;
                }
            }

            return peakIdx >= 0;
        }

        // With preferCut, the largest positive local peak wins if it reaches 55% of minPeakDb.
        // Otherwise the largest absolute local peak is used, but only if it reaches 85%.
        if (preferCut)
        {
            int bestCut = -1;
            double maxErr = 0;
            foreach (int i in local)
            {
                if (work[i] < minPeakDb * 0.5)
                {
                    continue;
                }

                if (work[i] > maxErr)
                {
                    maxErr = work[i];
                    bestCut = i;
                }
            }

            if (bestCut >= 0 && maxErr >= minPeakDb * 0.55)
            {
                peakIdx = bestCut;
                return true;
            }
        }

        double bestAbs = 0;
        foreach (int i in local)
        {
            double e = Math.Abs(work[i]);
            if (e > bestAbs)
            {
                bestAbs = e;
                peakIdx = i;
            }
        }

        return peakIdx >= 0 && bestAbs >= minPeakDb * 0.85;
    }

    private static double ComputeBandGain(double errorAtPeak, EqSolverOptions opt)
    {
        // Gain is the negated error times GainApplication, clamped to the cut or boost limit. An
        // error of +5 with a factor of 0.7 gives −3.5, clamped to −3 if MaxCutDb is −3. Zero error
        // yields 0.
        double app = opt.GainApplication;
        if (errorAtPeak > 0)
        {
            double g = -errorAtPeak * app;
            if (g > 0)
            {
                g = 0;
            }

            return Math.Clamp(g, opt.MaxCutDb, 0.0);
        }
        else
        {
            double g = -errorAtPeak * app;
            if (g < 0)
            {
                g = 0;
            }

            return Math.Clamp(g, 0.0, opt.MaxBoostDb);
        }
    }

    private static double EstimateQ(
        double[] work,
        IReadOnlyList<double> freq,
        int peakIdx,
        double e0)
    {
        int n = work.Length;
        double f0 = freq[peakIdx];
        if (Math.Abs(e0) < 0.25)
        {
            // Errors under 0.25 dB get a fixed Q of 1.15.
            return 1.15;
        }

        // The threshold sits 3 dB below the peak magnitude, toward zero. The walk stops where the
        // curve crosses it or one point short of either end. Crossings at 800 Hz and 1250 Hz
        // around a 1 kHz peak give a width of 450 Hz and Q ≈ 2.22.
        double t = e0 > 0 ? e0 - 3.0 : e0 + 3.0;
        int lo = peakIdx;
        while (lo > 1 && (e0 > 0 ? work[lo] > t : work[lo] < t))
        {
            lo--;
        }

        int hi = peakIdx;
        while (hi < n - 2 && (e0 > 0 ? work[hi] > t : work[hi] < t))
        {
            hi++;
        }

        double fL = freq[Math.Clamp(lo, 0, n - 1)];
        double fR = freq[Math.Clamp(hi, 0, n - 1)];
        double wHz = Math.Abs(fR - fL);
        // A zero-width result falls back to 15% of f0, giving Q ≈ 6.67 before CapQForPeak limits
        // it.
        if (wHz < 1e-6)
        {
            wHz = f0 * 0.15;
        }

        return f0 / wHz;
    }
}
