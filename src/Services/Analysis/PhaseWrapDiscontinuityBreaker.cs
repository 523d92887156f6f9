/*
 * Finds and marks jumps in wrapped phase, in degrees, larger than a threshold, which defaults to
 * 180, so plotted curves break at wrap points instead of drawing a vertical line across the chart.
 * BreakDiscontinuities replaces jumping samples with NaN, ExpandWrapBoundaries inserts boundary
 * points and a NaN gap at each jump, and CountBreaks only counts the jumps.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

public static class PhaseWrapDiscontinuityBreaker
{
    public const double DefaultThresholdDeg = 180d;

    public static double[] BreakDiscontinuities(
        IReadOnlyList<double> wrappedPhaseDeg,
        double thresholdDeg = DefaultThresholdDeg)
    {
        if (wrappedPhaseDeg.Count == 0)
        {
            return Array.Empty<double>();
        }

        var cleaned = new double[wrappedPhaseDeg.Count];
        // The first sample is always kept as it is, since it has no predecessor.
        cleaned[0] = wrappedPhaseDeg[0];

        for (var i = 1; i < wrappedPhaseDeg.Count; i++)
        {
            // Compares against the cleaned value, so after a NaN break the next finite sample is
            // kept: 170, -170, -160 becomes 170, NaN, -160.
            var prev = cleaned[i - 1];
            var curr = wrappedPhaseDeg[i];

            if (!double.IsFinite(curr))
            {
                cleaned[i] = curr;
                continue;
            }

            if (!double.IsFinite(prev))
            {
                cleaned[i] = curr;
                continue;
            }

            var delta = Math.Abs(curr - prev);
            cleaned[i] = delta > thresholdDeg ? double.NaN : curr;
        }

        return cleaned;
    }

    public static void ExpandWrapBoundaries(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> wrappedPhaseDeg,
        out double[] outFreqHz,
        out double[] outPhaseDeg,
        double thresholdDeg = DefaultThresholdDeg)
    {
        outFreqHz = Array.Empty<double>();
        outPhaseDeg = Array.Empty<double>();

        // Empty or mismatched inputs leave both outputs as empty arrays.
        if (frequenciesHz.Count == 0 || wrappedPhaseDeg.Count != frequenciesHz.Count)
        {
            return;
        }

        var n = frequenciesHz.Count;
        // Extra room for inserted boundary points; each jump adds three.
        var capacity = n + 32;
        var freqOut = new List<double>(capacity);
        var phaseOut = new List<double>(capacity);

        for (var i = 0; i < n; i++)
        {
            var f = frequenciesHz[i];
            var p = wrappedPhaseDeg[i];

            if (i > 0
                && double.IsFinite(p)
                && phaseOut.Count > 0
                && double.IsFinite(phaseOut[^1])
                && double.IsFinite(f)
                && Math.Abs(p - phaseOut[^1]) > thresholdDeg)
            {
                // The inserted points always sit at ±180 whatever thresholdDeg is. A drop from 170
                // to -170 at frequency f adds (f, 180), (f, NaN), (f, -180) before (f, -170), so
                // each side meets the chart edge.
                var outgoing = phaseOut[^1];
                double pos;
                double neg;
                if (outgoing > p)
                {
                    pos = DefaultThresholdDeg;
                    neg = -DefaultThresholdDeg;
                }
                else
                {
                    pos = -DefaultThresholdDeg;
                    neg = DefaultThresholdDeg;
                }

                freqOut.Add(f);
                phaseOut.Add(pos);
                freqOut.Add(f);
                phaseOut.Add(double.NaN);
                freqOut.Add(f);
                phaseOut.Add(neg);
            }

            freqOut.Add(f);
            phaseOut.Add(p);
        }

        outFreqHz = freqOut.ToArray();
        outPhaseDeg = phaseOut.ToArray();
    }

    public static int CountBreaks(IReadOnlyList<double> wrappedPhaseDeg, double thresholdDeg = DefaultThresholdDeg)
    {
        var count = 0;
        // Works on the raw input, so unlike BreakDiscontinuities a NaN sample skips both of its
        // neighboring pairs rather than resetting the comparison.
        for (var i = 1; i < wrappedPhaseDeg.Count; i++)
        {
            var curr = wrappedPhaseDeg[i];
            var prev = wrappedPhaseDeg[i - 1];
            if (!double.IsFinite(curr) || !double.IsFinite(prev))
            {
                continue;
            }

            if (Math.Abs(curr - prev) > thresholdDeg)
            {
                count++;
            }
        }

        return count;
    }
}
