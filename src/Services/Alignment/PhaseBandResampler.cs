/*
 * Pairs two measured responses, full and sub, on one frequency grid inside a band so their phase,
 * magnitude and coherence can be compared point by point. ResamplePair uses whichever response has
 * more in-band points as the grid. It reads the other response at the nearest frequency on a log
 * scale and drops grid points that have no match within a sixth of an octave or lack finite phase
 * on either side.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Alignment;

public static class PhaseBandResampler
{
    public readonly record struct BandSample(
        double FrequencyHz,
        double FullPhaseDeg,
        double SubPhaseDeg,
        double FullMagDb,
        double SubMagDb,
        double FullCoh,
        double SubCoh);

    /// <summary>
    /// Returns empty when either response has fewer than two in-band points. On the looked-up side,
    /// phase and magnitude must both be found, while coherence becomes NaN when missing. On the
    /// grid side, values are read by index and may be NaN, except phase, which is checked before a
    /// sample is added.
    /// </summary>
    public static BandSample[] ResamplePair(
        IReadOnlyList<double> fullFreq,
        IReadOnlyList<double> fullPhase,
        IReadOnlyList<double> fullMag,
        IReadOnlyList<double> fullCoh,
        IReadOnlyList<double> subFreq,
        IReadOnlyList<double> subPhase,
        IReadOnlyList<double> subMag,
        IReadOnlyList<double> subCoh,
        double lowHz,
        double highHz)
    {
        var fullIdx = CollectBandIndices(fullFreq, lowHz, highHz);
        var subIdx = CollectBandIndices(subFreq, lowHz, highHz);
        if (fullIdx.Count < 2 || subIdx.Count < 2)
            return Array.Empty<BandSample>();

        // Ties go to the full response: with 40 full and 40 sub points in band, the full grid is
        // used.
        bool fullIsDenser = fullIdx.Count >= subIdx.Count;
        IReadOnlyList<double> ref_ = fullIsDenser ? fullFreq : subFreq;
        List<int> idx = fullIsDenser ? fullIdx : subIdx;

        var result = new List<BandSample>(idx.Count);
        for (int k = 0; k < idx.Count; k++)
        {
            int i = idx[k];
            double hz = ref_[i];
            if (!double.IsFinite(hz)) continue;

            double fp, sp, fm, sm, fc, scoh;
            if (fullIsDenser)
            {
                fp = SafeAt(fullPhase, i);
                fm = SafeAt(fullMag, i);
                fc = SafeAt(fullCoh, i);
                if (!TryNearestFinite(subFreq, subPhase, hz, out sp))
                    continue;
                if (!TryNearestFinite(subFreq, subMag, hz, out sm))
                    continue;
                scoh = TryNearestFinite(subFreq, subCoh, hz, out var cScoh) ? cScoh : double.NaN;
            }
            else
            {
                sp = SafeAt(subPhase, i);
                sm = SafeAt(subMag, i);
                scoh = SafeAt(subCoh, i);
                if (!TryNearestFinite(fullFreq, fullPhase, hz, out fp))
                    continue;
                if (!TryNearestFinite(fullFreq, fullMag, hz, out fm))
                    continue;
                fc = TryNearestFinite(fullFreq, fullCoh, hz, out var cFc) ? cFc : double.NaN;
            }

            if (!double.IsFinite(fp) || !double.IsFinite(sp))
                continue;
            result.Add(new BandSample(hz, fp, sp, fm, sm, fc, scoh));
        }

        return result.ToArray();
    }

    /// <summary>
    /// Both band edges are inclusive, and non-finite frequencies are skipped.
    /// </summary>
    private static List<int> CollectBandIndices(IReadOnlyList<double> freq, double lowHz, double highHz)
    {
        var idx = new List<int>();
        for (int i = 0; i < freq.Count; i++)
        {
            double hz = freq[i];
            if (double.IsFinite(hz) && hz >= lowHz && hz <= highHz)
                idx.Add(i);
        }

        return idx;
    }

    private static double SafeAt(IReadOnlyList<double> arr, int i)
        => arr != null && i >= 0 && i < arr.Count ? arr[i] : double.NaN;

    private static bool TryNearestFinite(
        IReadOnlyList<double> freq,
        IReadOnlyList<double> values,
        double targetHz,
        out double value)
    {
        value = double.NaN;
        // Needs value and frequency arrays of equal length and a positive target; a NaN target
        // also fails the !(targetHz > 0) test.
        if (values == null || freq.Count == 0 || values.Count != freq.Count || !(targetHz > 0))
            return false;

        int best = -1;
        double bestErr = double.PositiveInfinity;
        for (int i = 0; i < freq.Count; i++)
        {
            double hz = freq[i];
            double v = values[i];
            if (!double.IsFinite(hz) || hz <= 0 || !double.IsFinite(v))
                continue;
            // Distance is |ln(hz/target)|, so nearness is by ratio: 100 Hz is equally far from 50
            // Hz and from 200 Hz.
            double err = Math.Abs(Math.Log(hz / targetHz));
            if (err < bestErr)
            {
                bestErr = err;
                best = i;
            }
        }

        // Rejects a nearest point more than a sixth of an octave away, a ratio of about 1.122. For
        // a 100 Hz target, 112 Hz and 89.1 Hz qualify, but 113 Hz and 89 Hz do not.
        if (best < 0 || bestErr > Math.Log(Math.Pow(2.0, 1.0 / 6.0)))
            return false;

        value = values[best];
        return true;
    }
}
