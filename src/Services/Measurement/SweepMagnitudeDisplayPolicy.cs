/*
 * Converts absolute dB magnitudes into display values and computes a band median. Absolute mode
 * ignores the offset, a non-finite offset counts as 0, and non-finite entries pass through
 * unchanged. MedianDb keeps finite values within [loHz, hiHz] inclusive, stops at the shorter
 * list, and returns NaN for an empty band.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>Analyze / 显示用绝对 dB；Compare 相对显示偏移。</summary>
public static class SweepMagnitudeDisplayPolicy
{
    public static double[] BuildDisplayMagnitudeDb(
        IReadOnlyList<double> absoluteMagnitudeDb,
        SweepMagnitudeDisplayMode mode,
        double displayOnlyOffsetDb = 0)
    {
        int n = absoluteMagnitudeDb.Count;
        var o = new double[n];
        double offset = mode == SweepMagnitudeDisplayMode.Absolute || !double.IsFinite(displayOnlyOffsetDb)
            ? 0
            : displayOnlyOffsetDb;

        for (int i = 0; i < n; i++)
        {
            double v = absoluteMagnitudeDb[i];
            o[i] = double.IsFinite(v) ? v + offset : v;
        }

        return o;
    }

    public static double MedianDb(
        IReadOnlyList<double> magDb,
        IReadOnlyList<double> freqHz,
        double loHz,
        double hiHz)
    {
        var band = new List<double>();
        for (int i = 0; i < magDb.Count && i < freqHz.Count; i++)
        {
            double f = freqHz[i];
            double m = magDb[i];
            if (!double.IsFinite(m) || f < loHz || f > hiHz)
                continue;
            band.Add(m);
        }

        if (band.Count == 0)
            return double.NaN;

        // After sorting, index Count/2 gives the upper of the two middle values for an even count,
        // for example the 3rd of 4.
        band.Sort();
        return band[band.Count / 2];
    }
}
