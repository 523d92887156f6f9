/*
 * Resamples a trace given as (frequency, value) pairs onto another frequency grid by linear
 * interpolation in log10 f. ResampleOnto copies the inputs, sorts the copies by frequency, then
 * evaluates each target point with InterpolateLog. Empty or mismatched inputs produce an empty
 * array rather than an exception. Targets outside the source range are held at the nearest end
 * value, not extrapolated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Analysis;

public static class TraceFrequencyResampler
{
    /// <summary>
    /// Nội suy tuyến tính theo log₁₀ f (frequency dạng log).
    /// <paramref name="sourceFreqHz"/> và <paramref name="sourceValues"/> cùng chiều; kết quả ghép theo từng index của target.
    /// </summary>
    public static double[] ResampleOnto(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceValues,
        IReadOnlyList<double> targetFreqHz)
    {
        if (sourceFreqHz.Count == 0 || sourceValues.Count == 0 || targetFreqHz.Count == 0)
        {
            return Array.Empty<double>();
        }

        if (sourceFreqHz.Count != sourceValues.Count)
        {
            return Array.Empty<double>();
        }

        // Copies are needed because SortPairsInPlace rewrites its arrays; this way the caller's
        // lists stay untouched.
        var freq = ToArray(sourceFreqHz);
        var y = ToArray(sourceValues);
        SortPairsInPlace(freq, y);

        var resampled = new double[targetFreqHz.Count];
        for (var i = 0; i < targetFreqHz.Count; i++)
        {
            resampled[i] = InterpolateLog(freq, y, targetFreqHz[i]);
        }

        return resampled;
    }

    private static double[] ToArray(IReadOnlyList<double> values)
    {
        var arr = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            arr[i] = values[i];
        }

        return arr;
    }

    private static void SortPairsInPlace(double[] freq, double[] values)
    {
        // OrderBy is stable, so pairs with equal frequencies keep their input order; input that is
        // already sorted returns early without copying.
        var order = Enumerable.Range(0, freq.Length).OrderBy(i => freq[i]).ToArray();
        if (order.SequenceEqual(Enumerable.Range(0, freq.Length)))
        {
            return;
        }

        var f2 = new double[freq.Length];
        var v2 = new double[values.Length];
        for (var i = 0; i < order.Length; i++)
        {
            f2[i] = freq[order[i]];
            v2[i] = values[order[i]];
        }

        Array.Copy(f2, freq, freq.Length);
        Array.Copy(v2, values, values.Length);
    }

    private static double InterpolateLog(double[] freq, double[] y, double fHz)
    {
        if (freq.Length == 0)
        {
            return double.NaN;
        }

        // Frequencies are floored at 1e-6 Hz so Log10 never sees zero or a negative value; targets
        // below the first source point get y[0] and those above the last get y[^1].
        var logF = Math.Log10(Math.Max(fHz, 1e-6));
        if (logF <= Math.Log10(Math.Max(freq[0], 1e-6)))
        {
            return y[0];
        }

        if (logF >= Math.Log10(freq[^1]))
        {
            return y[^1];
        }

        // Linear search for the bracketing pair: with source points (100 Hz, 0) and (1000 Hz, 10),
        // a 316.2 Hz target sits halfway in log10 and returns 5. The 1e-30 term keeps duplicate
        // frequencies from dividing by zero, and such a pair yields y[i].
        for (var i = 0; i < freq.Length - 1; i++)
        {
            var logA = Math.Log10(Math.Max(freq[i], 1e-6));
            var logB = Math.Log10(Math.Max(freq[i + 1], 1e-6));
            if (logF >= logA && logF <= logB)
            {
                var t = (logF - logA) / (logB - logA + 1e-30);
                return y[i] + t * (y[i + 1] - y[i]);
            }
        }

        return y[^1];
    }
}
