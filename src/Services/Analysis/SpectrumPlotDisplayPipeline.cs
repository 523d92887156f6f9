/*
 * Turns a raw calibrated spectrum into a bounded curve for plotting without writing to the input
 * lists. BuildDisplaySpectrumCore first builds a log frequency grid and resamples the magnitudes
 * onto it. It then passes the result to MeasuredSpectrumDisplay for stabilization below 20 Hz and
 * Gaussian smoothing in log frequency, and wraps the result in a DisplaySpectrum. LowerBoundFreq
 * is the binary search shared by resampling and GetFrequencyIndexRange, and both need ascending
 * frequencies.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

/// <summary>
/// Display-only spectrum pipeline: filter/resample → smooth → bounded plot points.
/// Raw input data is never replaced.
/// </summary>
public static class SpectrumPlotDisplayPipeline
{
    /// <summary>
    /// The defaults give a 1/48-octave grid from 31.5 Hz to 20 kHz, about 9.3 octaves or roughly
    /// 448 points, well under the 4096-point cap.
    /// </summary>
    public const int MaxPlotPoints = 4096;
    public const double GridMinHz = 31.5;
    public const double GridMaxHz = 20_000;
    public const double GridStepOctaves = 1.0 / 48.0;

    public static double ResolveSweepGridMinHz(SweepQuality quality) =>
        SweepFrequencyRangePolicy.ResolveDisplayStartHz(quality);

    public static DisplaySpectrum BuildDisplaySpectrum(
        IReadOnlyList<double> rawFrequencyHz,
        IReadOnlyList<double> calibratedMagnitudeDb,
        double smoothHalfWidthOctaves = 1.0 / 12.0) =>
        BuildDisplaySpectrumCore(rawFrequencyHz, calibratedMagnitudeDb, GridMinHz, smoothHalfWidthOctaves);

    public static DisplaySpectrum BuildDisplaySpectrum(
        IReadOnlyList<double> rawFrequencyHz,
        IReadOnlyList<double> calibratedMagnitudeDb,
        SweepQuality sweepQuality,
        double smoothHalfWidthOctaves = 1.0 / 12.0) =>
        BuildDisplaySpectrumCore(
            rawFrequencyHz,
            calibratedMagnitudeDb,
            ResolveSweepGridMinHz(sweepQuality),
            smoothHalfWidthOctaves);

    private static DisplaySpectrum BuildDisplaySpectrumCore(
        IReadOnlyList<double> rawFrequencyHz,
        IReadOnlyList<double> calibratedMagnitudeDb,
        double gridMinHz,
        double smoothHalfWidthOctaves)
    {
        if (rawFrequencyHz.Count == 0 || rawFrequencyHz.Count != calibratedMagnitudeDb.Count)
        {
            // Empty or mismatched input yields an empty spectrum with a raw count of 0 instead of
            // an exception.
            return new DisplaySpectrum([], [], 0, false);
        }

        // A non-finite or non-positive start from the sweep-quality policy falls back to
        // GridMinHz.
        double resolvedGridMin = double.IsFinite(gridMinHz) && gridMinHz > 0
            ? gridMinHz
            : GridMinHz;
        var gridFreq = BuildLogFrequencyGrid(resolvedGridMin, GridMaxHz, GridStepOctaves, MaxPlotPoints);
        var gridMag = ResampleLinearLogMagnitude(rawFrequencyHz, calibratedMagnitudeDb, gridFreq);
        // This runs on the resampled array before smoothing, with 20 Hz as its threshold argument,
        // so smoothing sees whatever this step leaves in gridMag.
        MeasuredSpectrumDisplay.StabilizeBelowExcitationHzForDisplay(
            gridFreq,
            gridMag,
            20.0);
        var smoothed = MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(
            gridFreq,
            gridMag,
            smoothHalfWidthOctaves);

        // Downsampling is flagged when the raw input had more points than the display grid.
        var downsampled = rawFrequencyHz.Count > gridFreq.Length;
        return new DisplaySpectrum(gridFreq, smoothed, rawFrequencyHz.Count, downsampled);
    }

    public static double[] ResampleLinearLogMagnitude(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceMagDb,
        IReadOnlyList<double> targetFreqHz)
    {
        var n = targetFreqHz.Count;
        var output = new double[n];
        if (sourceFreqHz.Count == 0)
        {
            return output;
        }

        for (var i = 0; i < n; i++)
        {
            var target = targetFreqHz[i];
            // Targets that are not finite or not above zero have no logarithm and yield NaN.
            if (!double.IsFinite(target) || target <= 0)
            {
                output[i] = double.NaN;
                continue;
            }

            // hi is the first source index at or above target. A value of 0 means target is at or
            // below the first frequency, and Count means it is past the last; both cases take the
            // nearest end value.
            var hi = LowerBoundFreq(sourceFreqHz, target);
            if (hi <= 0)
            {
                output[i] = sourceMagDb[0];
            }
            else if (hi >= sourceFreqHz.Count)
            {
                output[i] = sourceMagDb[^1];
            }
            else
            {
                var f0 = sourceFreqHz[hi - 1];
                var f1 = sourceFreqHz[hi];
                var m0 = sourceMagDb[hi - 1];
                var m1 = sourceMagDb[hi];
                // With a non-finite neighbor or a non-increasing pair, the finite neighbor is
                // used, m1 first. If both are non-finite, m0 is copied as is.
                if (!double.IsFinite(m0) || !double.IsFinite(m1) || f1 <= f0)
                {
                    output[i] = double.IsFinite(m1) ? m1 : m0;
                    continue;
                }

                var t = (Math.Log(target) - Math.Log(f0)) / (Math.Log(f1) - Math.Log(f0));
                output[i] = m0 + (t * (m1 - m0));
            }
        }

        return output;
    }

    public static double[] BuildLogFrequencyGrid(
        double fMin,
        double fMax,
        double stepOctaves,
        int maxPoints)
    {
        // Invalid limits, a non-positive step or a cap below 2 give an empty grid.
        if (fMin <= 0 || fMax <= fMin || stepOctaves <= 0 || maxPoints < 2)
        {
            return [];
        }

        var ratio = Math.Pow(2, stepOctaves);
        var freqs = new List<double>(Math.Min(maxPoints, 2048));
        for (var f = fMin; f <= fMax && freqs.Count < maxPoints; f *= ratio)
        {
            freqs.Add(f);
        }

        // When the loop stops on the fMax bound, the last point is within one step ratio of fMax,
        // about 1.45% for a 1/48-octave step. So fMax is appended only when maxPoints cuts the
        // loop short, and the result then holds maxPoints + 1 entries.
        if (freqs.Count == 0 || freqs[^1] < fMax * 0.98)
        {
            freqs.Add(fMax);
        }

        return freqs.ToArray();
    }

    /// <summary>
    /// Returns the half-open index range [Start, End) of source frequencies within lowHz..highHz.
    /// Example: [10, 20, 30, 40] with 15..30 gives start 1; the lower bound of 30 is 2, and since
    /// 30 &lt;= 30 + 1e-6, end becomes 3, covering 20 and 30. Invalid or reversed bounds give (0,
    /// 0).
    /// </summary>
    public static (int Start, int End) GetFrequencyIndexRange(
        IReadOnlyList<double> sourceFreqHz,
        double lowHz,
        double highHz)
    {
        if (sourceFreqHz.Count == 0 || !double.IsFinite(lowHz) || !double.IsFinite(highHz) || highHz < lowHz)
        {
            return (0, 0);
        }

        var start = LowerBoundFreq(sourceFreqHz, lowHz);
        if (start >= sourceFreqHz.Count)
        {
            return (sourceFreqHz.Count, sourceFreqHz.Count);
        }

        var end = LowerBoundFreq(sourceFreqHz, highHz);
        if (end < sourceFreqHz.Count && sourceFreqHz[end] <= highHz + 1e-6)
        {
            end++;
        }

        end = Math.Clamp(end, start, sourceFreqHz.Count);
        return (start, end);
    }

    /// <summary>
    /// Finds by binary search the first index whose frequency is not below f, or Count if there is
    /// none; the list must ascend.
    /// </summary>
    internal static int LowerBoundFreq(IReadOnlyList<double> freq, double f)
    {
        var lo = 0;
        var hi = freq.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            if (freq[mid] < f)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    public sealed record DisplaySpectrum(
        double[] FrequenciesHz,
        double[] MagnitudeDb,
        int RawPointCount,
        bool DownsampleEnabled);
}
