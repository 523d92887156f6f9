/*
 * Groups a dB spectrum into fractional-octave bands. BuildBandCenters lays out geometric band
 * centers from the minimum to the maximum frequency. For each center, TryBand gathers every bin
 * with a finite, positive frequency that falls inside the band, converts its dB value to linear
 * power, sums or averages that power, and converts the result back to dB. Bands that receive no
 * usable bin are dropped, so the returned arrays stay parallel to each other but may skip centers.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

public static class RtaFractionalOctaveBanding
{
    public const double DefaultMinHz = 20.0;
    public const double DefaultMaxHz = 20_000.0;

    /// <summary>
    /// Fraction is the number of bands per octave, since the center step is 2^(1/Fraction); values
    /// below 1 make TryBand fail.
    /// </summary>
    public sealed record Options(
        int Fraction,
        double MinHz = DefaultMinHz,
        double MaxHz = DefaultMaxHz,
        RtaBandPowerMode PowerMode = RtaBandPowerMode.EnergySum);

    public static bool TryBand(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        Options options,
        out double[] bandCenterHz,
        out double[] bandDb)
    {
        // Runs the same banding and discards the linear band power.
        return TryBand(freqHz, db, options, out bandCenterHz, out _, out bandDb);
    }

    public static bool TryBand(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        Options options,
        out double[] bandCenterHz,
        out double[] bandPower,
        out double[] bandDb)
    {
        bandCenterHz = Array.Empty<double>();
        bandPower = Array.Empty<double>();
        bandDb = Array.Empty<double>();
        if (freqHz.Count == 0 || freqHz.Count != db.Count || options.Fraction < 1)
            return false;

        // Clamping keeps the start frequency positive and the range non-inverted; when minHz
        // equals maxHz no center fits, so the call fails.
        double minHz = Math.Max(0.001, options.MinHz);
        double maxHz = Math.Max(minHz, options.MaxHz);
        IReadOnlyList<double> centers = BuildBandCenters(minHz, maxHz, options.Fraction);
        if (centers.Count == 0)
            return false;

        var centerList = new List<double>(centers.Count);
        var powerList = new List<double>(centers.Count);
        var dbList = new List<double>(centers.Count);
        // Band edges lie half a step either side of the center. With Fraction 3, edgeFactor is
        // 2^(1/6), about 1.1225, so the 1000 Hz band covers 890.9 Hz up to but not including
        // 1122.5 Hz, and a bin on a shared edge counts only in the upper band.
        double edgeFactor = Math.Pow(2.0, 1.0 / (2.0 * options.Fraction));

        foreach (double center in centers)
        {
            double lowHz = center / edgeFactor;
            double highHz = center * edgeFactor;
            double sum = 0.0;
            int count = 0;
            for (int i = 0; i < freqHz.Count; i++)
            {
                double freq = freqHz[i];
                if (!double.IsFinite(freq) || freq <= 0.0 || freq < lowHz || freq >= highHz)
                    continue;

                double value = db[i];
                if (!double.IsFinite(value))
                    continue;

                double power = Math.Pow(10.0, value / 10.0);
                if (!double.IsFinite(power) || power <= 0.0)
                    continue;

                sum += power;
                count++;
            }

            if (count == 0)
                continue;

            // Any PowerMode other than NormalizedAverage sums; two bins at 0 dB give 3.01 dB
            // summed or 0 dB averaged.
            double bandValue = options.PowerMode == RtaBandPowerMode.NormalizedAverage ? sum / count : sum;
            if (bandValue <= 0.0 || !double.IsFinite(bandValue))
                continue;

            centerList.Add(center);
            powerList.Add(bandValue);
            dbList.Add(10.0 * Math.Log10(bandValue));
        }

        if (centerList.Count == 0)
            return false;

        bandCenterHz = centerList.ToArray();
        bandPower = powerList.ToArray();
        bandDb = dbList.ToArray();
        return true;
    }

    public static IReadOnlyList<double> BuildBandCenters(double minHz, double maxHz, int fraction)
    {
        if (fraction < 1 || maxHz <= 0.0 || minHz <= 0.0 || maxHz < minHz)
            return Array.Empty<double>();

        double halfStep = Math.Pow(2.0, 1.0 / (2.0 * fraction));
        double step = Math.Pow(2.0, 1.0 / fraction);
        var centers = new List<double>();
        // Starting half a step above minHz puts the lowest band's lower edge at minHz; for
        // 20–20000 Hz at fraction 1 the centers run 28.28, 56.57 and so on up to 14482 Hz, ten in
        // all.
        double center = minHz * halfStep;
        // The tiny relative tolerance keeps a center that lands on maxHz despite rounding.
        while (center <= maxHz * 1.000000001)
        {
            centers.Add(center);
            center *= step;
        }

        return centers;
    }
}
