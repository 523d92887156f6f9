/*
 * Reads a trace's magnitude, phase and coherence at any frequency by interpolating linearly
 * against log frequency. The constructor keeps references to the trace's arrays, not copies. The
 * binary searches expect frequencies in ascending order. FindBandIndexRange gives bounds for
 * walking bins with TryGetDirect, and TrySample serves points that fall between bins.
 */
using System;

namespace MineLix.Services.SubAlign;

/// <summary>
/// Log-frequency interpolation for capture traces.
/// </summary>
internal sealed class SubAlignTraceInterpolator
{
    private readonly double[] _freqHz;
    private readonly double[] _magDb;
    private readonly double[] _phaseRad;
    private readonly double[] _coh;

    public SubAlignTraceInterpolator(MineLix.Models.SubAlignTrace trace)
    {
        _freqHz = trace.FrequenciesHz;
        _magDb = trace.MagnitudeDb;
        _phaseRad = trace.PhaseRadians;
        _coh = trace.CoherenceGamma2;
    }

    public int Length => _freqHz.Length;

    /// <summary>First and last indices whose frequency is within [<paramref name="bandLowHz"/>, <paramref name="bandHighHz"/>].</summary>
    public (int Start, int End) FindBandIndexRange(double bandLowHz, double bandHighHz)
    {
        // (0, -1) is the empty range: a loop from Start to End inclusive runs zero times.
        if (_freqHz.Length == 0)
        {
            return (0, -1);
        }

        var start = FindFirstIndexAtOrAbove(bandLowHz);
        var end = FindLastIndexAtOrBelow(bandHighHz);
        // Example: frequencies 20, 40, 80 and 160 with a band of 30–100 give (1, 2). A band of
        // 45–50 gives start 2 and end 1, so the empty range is returned.
        if (start > end)
        {
            return (0, -1);
        }

        return (start, end);
    }

    public double FrequencyAt(int index) => _freqHz[index];

    public bool TryGetDirect(int index, out double magDb, out double phaseRad, out double coherence)
    {
        magDb = _magDb[index];
        phaseRad = _phaseRad[index];
        coherence = _coh[index];
        // Coherence is returned but not checked; only magnitude and phase decide success.
        return double.IsFinite(magDb) && double.IsFinite(phaseRad);
    }

    public bool TrySample(double frequencyHz, out double magDb, out double phaseRad, out double coherence, bool requireCoherence = true)
    {
        magDb = InterpolateLog(_freqHz, _magDb, frequencyHz);
        phaseRad = InterpolateLog(_freqHz, _phaseRad, frequencyHz);
        coherence = InterpolateLog(_freqHz, _coh, frequencyHz);
        if (!double.IsFinite(magDb) || !double.IsFinite(phaseRad))
        {
            return false;
        }

        if (!requireCoherence)
        {
            return true;
        }

        // Each array is interpolated separately. With requireCoherence false, a NaN coherence
        // still gives true.
        return double.IsFinite(coherence);
    }

    private int FindFirstIndexAtOrAbove(double hz)
    {
        var lo = 0;
        var hi = _freqHz.Length - 1;
        var ans = _freqHz.Length;
        while (lo <= hi)
        {
            var mid = lo + ((hi - lo) >> 1);
            if (_freqHz[mid] >= hz)
            {
                ans = mid;
                hi = mid - 1;
            }
            else
            {
                lo = mid + 1;
            }
        }

        return ans;
    }

    private int FindLastIndexAtOrBelow(double hz)
    {
        var lo = 0;
        var hi = _freqHz.Length - 1;
        var ans = -1;
        while (lo <= hi)
        {
            var mid = lo + ((hi - lo) >> 1);
            if (_freqHz[mid] <= hz)
            {
                ans = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return ans;
    }

    internal static double InterpolateLog(double[] freq, double[] y, double fHz)
    {
        if (freq.Length == 0 || y.Length != freq.Length)
        {
            return double.NaN;
        }

        // Values are floored at 1e-6 before the logarithm, so a zero or negative frequency cannot
        // give negative infinity or NaN.
        var lf = Math.Log10(Math.Max(fHz, 1e-6));
        var lf0 = Math.Log10(Math.Max(freq[0], 1e-6));
        // Targets outside the measured span take the end values instead of being extrapolated.
        if (lf <= lf0)
        {
            return y[0];
        }

        var lfN = Math.Log10(Math.Max(freq[^1], 1e-6));
        if (lf >= lfN)
        {
            return y[^1];
        }

        var lo = 0;
        var hi = freq.Length - 1;
        // Finds the last index whose log frequency is at or below the target. Rounding mid up
        // keeps lo = mid from looping forever.
        while (lo < hi)
        {
            var mid = lo + ((hi - lo + 1) >> 1);
            var lm = Math.Log10(Math.Max(freq[mid], 1e-6));
            if (lm <= lf)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }

        if (lo >= freq.Length - 1)
        {
            return y[^1];
        }

        var lf1 = Math.Log10(Math.Max(freq[lo], 1e-6));
        var lf2 = Math.Log10(Math.Max(freq[lo + 1], 1e-6));
        // The tiny term avoids division by zero when two neighbouring frequencies are equal.
        // Example: bins at 100 and 1000 Hz with values 0 and 10 give 5 at about 316 Hz, which is
        // halfway in log terms.
        var t = (lf - lf1) / (lf2 - lf1 + 1e-30);
        return y[lo] + t * (y[lo + 1] - y[lo]);
    }
}
