/*
 * Compares the response shape of two speakers. Each smoothed magnitude is resampled onto a
 * 48-point log grid from 100 Hz to 10 kHz. The level difference between the two medians is removed
 * so that only shape differences remain. Absolute differences are then summarised as an overall
 * median, a maximum and three band means, and classified against severe limits first and mild
 * limits second. When either side lacks enough usable data, the report is Severe with NaN metrics.
 */
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// Left/Right pair response-shape comparison for Auto EQ confirmation only.
/// </summary>
public static class AutoEqSpeakerPairMismatchAnalyzer
{
    public const double CompareMinHz = 100;
    public const double CompareMaxHz = 10000;

    /// <summary>
    /// A metric must exceed these values (strictly greater) to count as mild.
    /// </summary>
    public const double MildMedianMaxDb = 3;
    public const double MildMaxBroadbandDb = 6;
    public const double MildBandMaxDb = 4;

    /// <summary>
    /// Exceeding any one of these makes the pair Severe, whatever the other metrics are.
    /// </summary>
    public const double SevereMedianDb = 5;
    public const double SevereMaxBroadbandDb = 9;
    public const double SevereBandDb = 7;

    public const string MildMessage = "Left/Right mismatch mild — check gain if needed.";
    public const string SevereMessage = "Left/Right mismatch detected. Check gain, preset, wiring, polarity, driver condition.";

    /// <summary>
    /// The message is empty when severity is None.
    /// </summary>
    public static AutoEqSpeakerPairMismatchReport Analyze(
        AutoEqMeasurementSnapshot speakerA,
        AutoEqMeasurementSnapshot speakerB)
    {
        if (!TryBuildShapeDifference(
                speakerA.SmoothedMagnitudeDb,
                speakerA.FrequencyHz,
                speakerB.SmoothedMagnitudeDb,
                speakerB.FrequencyHz,
                out var medianDiff,
                out var maxBroad,
                out var lowDiff,
                out var midDiff,
                out var highDiff))
        {
            return new AutoEqSpeakerPairMismatchReport
            {
                Severity = AutoEqSpeakerMismatchSeverity.Severe,
                Message = SevereMessage,
                MedianDifferenceDb = double.NaN,
                MaxBroadbandDifferenceDb = double.NaN,
                LowBandDifferenceDb = double.NaN,
                MidBandDifferenceDb = double.NaN,
                HighBandDifferenceDb = double.NaN
            };
        }

        var severity = ClassifySeverity(medianDiff, maxBroad, lowDiff, midDiff, highDiff);
        return new AutoEqSpeakerPairMismatchReport
        {
            Severity = severity,
            MedianDifferenceDb = medianDiff,
            MaxBroadbandDifferenceDb = maxBroad,
            LowBandDifferenceDb = lowDiff,
            MidBandDifferenceDb = midDiff,
            HighBandDifferenceDb = highDiff,
            Message = severity switch
            {
                AutoEqSpeakerMismatchSeverity.Mild => MildMessage,
                AutoEqSpeakerMismatchSeverity.Severe => SevereMessage,
                _ => string.Empty
            }
        };
    }

    /// <summary>
    /// Any single metric over its limit decides the result. Example: median 2 dB but maximum 10 dB
    /// gives Severe, since 10 &gt; 9. A NaN band mean compares false and never raises severity.
    /// </summary>
    private static AutoEqSpeakerMismatchSeverity ClassifySeverity(
        double medianDiff,
        double maxBroad,
        double lowDiff,
        double midDiff,
        double highDiff)
    {
        if (medianDiff > SevereMedianDb
            || maxBroad > SevereMaxBroadbandDb
            || lowDiff > SevereBandDb
            || midDiff > SevereBandDb
            || highDiff > SevereBandDb)
        {
            return AutoEqSpeakerMismatchSeverity.Severe;
        }

        if (medianDiff > MildMedianMaxDb
            || maxBroad > MildMaxBroadbandDb
            || lowDiff > MildBandMaxDb
            || midDiff > MildBandMaxDb
            || highDiff > MildBandMaxDb)
        {
            return AutoEqSpeakerMismatchSeverity.Mild;
        }

        return AutoEqSpeakerMismatchSeverity.None;
    }

    private static bool TryBuildShapeDifference(
        IReadOnlyList<double> magA,
        IReadOnlyList<double> freqA,
        IReadOnlyList<double> magB,
        IReadOnlyList<double> freqB,
        out double medianDiff,
        out double maxBroad,
        out double lowDiff,
        out double midDiff,
        out double highDiff)
    {
        medianDiff = maxBroad = lowDiff = midDiff = highDiff = double.NaN;
        const int gridPoints = 48;
        var grid = BuildLogGrid(CompareMinHz, CompareMaxHz, gridPoints);

        // Each speaker needs at least 12 finite resampled points or the comparison fails.
        if (!TryResampleToGrid(freqA, magA, grid, out var resampledA)
            || !TryResampleToGrid(freqB, magB, grid, out var resampledB))
        {
            return false;
        }

        // Removes the overall level gap. Example: medians of 85 and 80 give an offset of 5, so B
        // at 88 against A at 82 leaves a 1 dB difference.
        var levelOffset = Median(resampledB) - Median(resampledA);
        var diffs = new double[grid.Length];
        for (var i = 0; i < grid.Length; i++)
        {
            if (!double.IsFinite(resampledA[i]) || !double.IsFinite(resampledB[i]))
            {
                diffs[i] = double.NaN;
                continue;
            }

            diffs[i] = (resampledB[i] - levelOffset) - resampledA[i];
        }

        // At least 12 grid points must be finite on both sides.
        var broadbandValues = diffs.Where(double.IsFinite).Select(Math.Abs).ToArray();
        if (broadbandValues.Length < 12)
            return false;

        medianDiff = Median(broadbandValues);
        maxBroad = broadbandValues.Max();
        // Band bounds are inclusive, so a grid point exactly on 400 or 2000 Hz would count in both
        // neighbouring bands.
        lowDiff = BandMeanAbsDiff(grid, diffs, CompareMinHz, 400);
        midDiff = BandMeanAbsDiff(grid, diffs, 400, 2000);
        highDiff = BandMeanAbsDiff(grid, diffs, 2000, CompareMaxHz);

        return double.IsFinite(medianDiff) && double.IsFinite(maxBroad);
    }

    /// <summary>
    /// Returns NaN when no finite difference falls inside [lo, hi].
    /// </summary>
    private static double BandMeanAbsDiff(double[] grid, double[] diffs, double lo, double hi)
    {
        var sum = 0.0;
        var count = 0;
        for (var i = 0; i < grid.Length; i++)
        {
            var f = grid[i];
            if (f < lo || f > hi)
                continue;
            if (!double.IsFinite(diffs[i]))
                continue;
            sum += Math.Abs(diffs[i]);
            count++;
        }

        return count <= 0 ? double.NaN : sum / count;
    }

    /// <summary>
    /// Points are evenly spaced in log10. With 48 points over 100–10000 Hz each step is about
    /// ×1.103, and a single point gives minHz.
    /// </summary>
    private static double[] BuildLogGrid(double minHz, double maxHz, int points)
    {
        var grid = new double[points];
        var lo = Math.Log10(minHz);
        var hi = Math.Log10(maxHz);
        for (var i = 0; i < points; i++)
        {
            var t = points == 1 ? 0.0 : (double)i / (points - 1);
            grid[i] = Math.Pow(10, lo + t * (hi - lo));
        }

        return grid;
    }

    private static bool TryResampleToGrid(
        IReadOnlyList<double> freq,
        IReadOnlyList<double> mag,
        double[] grid,
        out double[] resampled)
    {
        resampled = new double[grid.Length];
        var valid = 0;
        for (var i = 0; i < grid.Length; i++)
        {
            resampled[i] = InterpolateDb(freq, mag, grid[i]);
            if (double.IsFinite(resampled[i]))
                valid++;
        }

        return valid >= 12;
    }

    /// <summary>
    /// Interpolates linearly in Hz and dB using the first point at or above targetHz, which assumes
    /// freq ascends. Targets outside the range and non-finite neighbours give NaN, and duplicate
    /// frequencies return the lower point's value.
    /// </summary>
    private static double InterpolateDb(IReadOnlyList<double> freq, IReadOnlyList<double> mag, double targetHz)
    {
        if (freq.Count != mag.Count || freq.Count < 2)
            return double.NaN;
        if (targetHz < freq[0] || targetHz > freq[^1])
            return double.NaN;

        for (var i = 1; i < freq.Count; i++)
        {
            if (targetHz > freq[i])
                continue;
            var f0 = freq[i - 1];
            var f1 = freq[i];
            var m0 = mag[i - 1];
            var m1 = mag[i];
            if (!double.IsFinite(f0) || !double.IsFinite(f1) || !double.IsFinite(m0) || !double.IsFinite(m1))
                return double.NaN;
            if (Math.Abs(f1 - f0) < 1e-9)
                return m0;
            var t = (targetHz - f0) / (f1 - f0);
            return m0 + t * (m1 - m0);
        }

        return double.NaN;
    }

    /// <summary>
    /// Ignores non-finite values; returns NaN when none remain.
    /// </summary>
    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.Where(double.IsFinite).OrderBy(v => v).ToArray();
        if (sorted.Length == 0)
            return double.NaN;
        var mid = sorted.Length / 2;
        return sorted.Length % 2 == 1
            ? sorted[mid]
            : (sorted[mid - 1] + sorted[mid]) * 0.5;
    }
}
