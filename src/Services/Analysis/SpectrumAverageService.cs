/*
 * Averages several magnitude spectra in dB into one curve. AverageLinearDbOnLogGrid resamples
 * every run onto a shared log-spaced grid using BuildLogGrid and InterpolateDbOntoGrid, then
 * averages either in linear power or directly in dB. AverageLinearPowerOnIdenticalFrequencyGrid
 * skips resampling when the runs already share one Hz axis. Power averaging clamps each value to
 * -240..120 dB and adds 1e-20 before the final log, so its output never drops below -200 dB and
 * never takes the log of zero.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

public static class SpectrumAverageService
{
    /// <summary>Average linear power on a log-spaced grid; optional cap keeps interpolation inside measured band (e.g. mic Nyquist).</summary>
    /// <param name="averageLinearPower">
    /// <c>true</c> — cộng tuyến tính trên số thanh (10^(dB/10)) <b>rồi</b> đổi lại dB.
    /// <c>false</c> — trung bình đơn giản trên thang dB.
    /// </param>
    public static (double[] FrequenciesHz, double[] MagnitudeDb) AverageLinearDbOnLogGrid(
        IReadOnlyList<(double[] FrequenciesHz, double[] MagnitudeDb)> spectra,
        int gridPointCount = 400,
        double fMinHz = 20,
        double fMaxHz = 20_000,
        double? capFMaxHzToNyquistOfSampleRateHz = null,
        bool averageLinearPower = true)
    {
        if (spectra.Count == 0)
        {
            throw new ArgumentException("Cần ít nhất một phép đo.", nameof(spectra));
        }

        if (gridPointCount < 8)
        {
            throw new ArgumentOutOfRangeException(nameof(gridPointCount));
        }

        foreach (var (freq, mag) in spectra)
        {
            if (freq.Length != mag.Length || freq.Length < 8)
            {
                throw new ArgumentException("Mỗi phép đo cần cùng độ dài freq/mag và đủ điểm.");
            }
        }

        var effectiveFMax = fMaxHz;
        // The cap applies only for a sample rate above 1 Hz and takes 0.495 of that rate. For
        // example, 48000 Hz gives 23760 Hz, so the default 20000 Hz top stays, while 32000 Hz
        // lowers the top to 15840 Hz.
        if (capFMaxHzToNyquistOfSampleRateHz is { } sampleRateHz && sampleRateHz > 1)
        {
            var nyq = sampleRateHz * 0.495;
            effectiveFMax = Math.Min(fMaxHz, nyq);
        }

        var grid = BuildLogGrid(fMinHz, effectiveFMax, gridPointCount);

        if (averageLinearPower)
        {
            var sumLinear = new double[grid.Length];
            foreach (var (freq, mag) in spectra)
            {
                // Each run is resampled on its own, so runs with different lengths or Hz spacing
                // can be mixed here.
                var interpolated = InterpolateDbOntoGrid(grid, freq, mag);
                for (var i = 0; i < grid.Length; i++)
                {
                    // Worked example: runs at 0 and -10 dB add up to 1 + 0.1 = 1.1 and average to
                    // 0.55, which the loop below turns into about -2.6 dB; the plain dB branch
                    // would give -5 dB.
                    sumLinear[i] += Math.Pow(10.0, Math.Clamp(interpolated[i], -240, 120) / 10.0);
                }
            }

            var invCount = 1.0 / spectra.Count;
            var outDb = new double[grid.Length];
            for (var i = 0; i < grid.Length; i++)
            {
                outDb[i] = 10.0 * Math.Log10(sumLinear[i] * invCount + 1e-20);
            }

            return (grid, outDb);
        }

        // The plain dB mean has no clamping, so a non-finite interpolated value carries straight
        // into the result.
        var sumDb = new double[grid.Length];
        foreach (var (freq, mag) in spectra)
        {
            var interpolated = InterpolateDbOntoGrid(grid, freq, mag);
            for (var i = 0; i < grid.Length; i++)
            {
                sumDb[i] += interpolated[i];
            }
        }

        var inv = 1.0 / spectra.Count;
        var avgDb = new double[grid.Length];
        for (var i = 0; i < grid.Length; i++)
        {
            avgDb[i] = sumDb[i] * inv;
        }

        return (grid, avgDb);
    }

    /// <summary>
    /// Averaging when all runs share <b>exactly</b> the same Hz sequence, so no log-grid interpolation is needed.
    /// Power average: 10log10(mean(10^(dB/10))).
    /// </summary>
    public static (double[] FrequenciesHz, double[] MagnitudeDb) AverageLinearPowerOnIdenticalFrequencyGrid(
        IReadOnlyList<(double[] FrequenciesHz, double[] MagnitudeDb)> spectra)
    {
        if (spectra.Count == 0)
        {
            throw new ArgumentException("Cần ít nhất một phép đo.", nameof(spectra));
        }

        // Only lengths are compared against the first run. The Hz values themselves are not
        // checked, and the first run's axis is the one returned.
        var nSamples = spectra[0].FrequenciesHz.Length;
        if (nSamples < 8)
        {
            throw new ArgumentException("Lưới tần số quá ngắn.", nameof(spectra));
        }

        foreach (var (freq, mag) in spectra)
        {
            if (freq.Length != nSamples || mag.Length != nSamples)
            {
                throw new ArgumentException("Mọi phép đo phải cùng độ dài freq/mag và trùng lưới Hz.");
            }
        }

        var reference = spectra[0].FrequenciesHz;
        var sumLinear = new double[nSamples];

        foreach (var (freq, mag) in spectra)
        {
            for (var i = 0; i < nSamples; i++)
            {
                sumLinear[i] += Math.Pow(10.0, Math.Clamp(mag[i], -240, 120) / 10.0);
            }
        }

        var invCount = 1.0 / spectra.Count;
        var outDb = new double[nSamples];
        for (var i = 0; i < nSamples; i++)
        {
            outDb[i] = 10.0 * Math.Log10(sumLinear[i] * invCount + 1e-20);
        }

        var outHz = new double[nSamples];
        Array.Copy(reference, outHz, nSamples);
        return (outHz, outDb);
    }

    /// <summary>
    /// Spaces pointCount points evenly in log10 between the limits, with both endpoints included.
    /// For 20..20000 Hz and 400 points, each step is 3/399 decade, a ratio of about 1.0175.
    /// </summary>
    private static double[] BuildLogGrid(double fMinHz, double fMaxHz, int pointCount)
    {
        var logMin = Math.Log10(fMinHz);
        var logMax = Math.Log10(fMaxHz);
        var out_ = new double[pointCount];
        for (var i = 0; i < pointCount; i++)
        {
            var t = i / (double)(pointCount - 1);
            out_[i] = Math.Pow(10.0, logMin + ((logMax - logMin) * t));
        }

        return out_;
    }

    /// <summary>
    /// Interpolates a dB curve linearly in log10 frequency, and the source frequencies must ascend.
    /// Grid points at or beyond either source end take that end's value instead of being
    /// extrapolated. The segment search restarts at index 0 for every grid point.
    /// </summary>
    public static double[] InterpolateDbOntoGrid(
        IReadOnlyList<double> gridFreqHz,
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceDb)
    {
        var n = gridFreqHz.Count;
        var out_ = new double[n];
        var freq = sourceFreqHz;
        var mag = sourceDb;
        var srcN = freq.Count;

        for (var i = 0; i < n; i++)
        {
            var f = gridFreqHz[i];
            if (f <= freq[0])
            {
                out_[i] = mag[0];
                continue;
            }

            if (f >= freq[srcN - 1])
            {
                out_[i] = mag[srcN - 1];
                continue;
            }

            var hi = 0;
            // Given the end checks above, this stops with freq[hi] < f <= freq[hi+1].
            while (hi < srcN - 1 && freq[hi + 1] < f)
            {
                hi++;
            }

            var f0 = freq[hi];
            var f1 = freq[hi + 1];
            // Example: f0 = 100, f1 = 1000 and f = 316 give t ≈ 0.5, the log-spaced midpoint. A
            // segment starting at 0 Hz has no log, so it falls back to linear Hz.
            var t = f0 > 0
                ? (Math.Log10(f) - Math.Log10(f0)) / (Math.Log10(f1) - Math.Log10(f0))
                : (f - f0) / (f1 - f0);
            out_[i] = mag[hi] + (t * (mag[hi + 1] - mag[hi]));
        }

        return out_;
    }
}
