/*
 * Checks that a smoothed spectrum looks like a plausible measurement within 100 Hz to 10 kHz. It
 * fails on too few points, on less than 80% finite coverage, on five consecutive points 15 dB or
 * more below the band median, or on one point 12 dB or more above the mean of its neighbours. The
 * checks run in that order and the first failure sets the reason. A pass with coverage under 90%
 * also sets a warning.
 */
namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// Response-shape sanity only (not correction). Detects clipped/routing-abnormal spectra.
/// </summary>
public static class AutoEqStepResponseSanityGate
{
    public const double AnalysisMinHz = 100;
    public const double AnalysisMaxHz = 10000;
    public const double MinFiniteCoverageRatio = 0.80;
    public const double SustainedDropThresholdDb = 15.0;
    public const int SustainedDropMinBins = 5;
    public const double AbnormalPeakThresholdDb = 12.0;

    /// <summary>
    /// Returns false with only failReason set; a true result may carry only warningReason.
    /// </summary>
    public static bool TryEvaluate(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> smoothedDb,
        out string? failReason,
        out string? warningReason)
    {
        failReason = null;
        warningReason = null;
        if (frequenciesHz.Count != smoothedDb.Count || smoothedDb.Count < 16)
        {
            failReason = "Response sanity — not enough spectrum data.";
            return false;
        }

        var inBand = CollectInBand(frequenciesHz, smoothedDb);
        if (inBand.Count < 16)
        {
            failReason = "Response sanity — insufficient data between 100 Hz and 10 kHz.";
            return false;
        }

        var finiteCount = inBand.Count(d => double.IsFinite(d.DbSpl));
        // Example: 17 finite of 20 in-band points gives 0.85, which passes but triggers the gap
        // warning.
        var coverage = (double)finiteCount / inBand.Count;
        if (coverage < MinFiniteCoverageRatio)
        {
            failReason = "Response sanity — abnormal missing band coverage.";
            return false;
        }

        if (TryFindSustainedDeepDrop(inBand, out var dropHz))
        {
            failReason = $"Response sanity — sustained deep drop near {dropHz:0} Hz.";
            return false;
        }

        if (TryFindAbnormalPeak(inBand, out var peakHz))
        {
            failReason = $"Response sanity — abnormal peak near {peakHz:0} Hz (clip/routing).";
            return false;
        }

        if (coverage < 0.90)
            warningReason = "Response sanity — partial band gaps detected.";

        return true;
    }

    /// <summary>
    /// Filters by frequency only; non-finite dB values are kept so the coverage check counts them.
    /// </summary>
    private static List<(double Hz, double DbSpl)> CollectInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> smoothedDb)
    {
        var list = new List<(double, double)>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < AnalysisMinHz || f > AnalysisMaxHz)
                continue;
            list.Add((f, smoothedDb[i]));
        }

        return list;
    }

    /// <summary>
    /// Needs 7 finite levels. A non-finite or near-median point resets the run, and the frequency
    /// of the fifth consecutive deep point is reported. Example: median 80 dB with five points in a
    /// row at 64 dB, since 16 ≥ 15.
    /// </summary>
    private static bool TryFindSustainedDeepDrop(
        IReadOnlyList<(double Hz, double DbSpl)> inBand,
        out double dropHz)
    {
        dropHz = 0;
        var finiteLevels = inBand.Where(p => double.IsFinite(p.DbSpl)).Select(p => p.DbSpl).ToArray();
        if (finiteLevels.Length < 7)
            return false;

        var bandMedian = Median(finiteLevels);
        var belowRun = 0;
        for (var i = 0; i < inBand.Count; i++)
        {
            var db = inBand[i].DbSpl;
            if (!double.IsFinite(db) || bandMedian - db < SustainedDropThresholdDb)
            {
                belowRun = 0;
                continue;
            }

            belowRun++;
            if (belowRun >= SustainedDropMinBins)
            {
                dropHz = inBand[i].Hz;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first and last points have no neighbour pair and are skipped. Example: 70 and 72 dB
    /// either side of 84 dB gives 84 − 71 = 13, which fails.
    /// </summary>
    private static bool TryFindAbnormalPeak(
        IReadOnlyList<(double Hz, double DbSpl)> inBand,
        out double peakHz)
    {
        peakHz = 0;
        for (var i = 1; i < inBand.Count - 1; i++)
        {
            var left = inBand[i - 1].DbSpl;
            var center = inBand[i].DbSpl;
            var right = inBand[i + 1].DbSpl;
            if (!double.IsFinite(left) || !double.IsFinite(center) || !double.IsFinite(right))
                continue;
            var shoulder = (left + right) * 0.5;
            if (center - shoulder >= AbnormalPeakThresholdDb)
            {
                peakHz = inBand[i].Hz;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sorts the array in place and assumes it is non-empty; the caller passes a fresh array of at
    /// least 7 values.
    /// </summary>
    private static double Median(double[] values)
    {
        Array.Sort(values);
        var mid = values.Length / 2;
        return values.Length % 2 == 1
            ? values[mid]
            : (values[mid - 1] + values[mid]) * 0.5;
    }
}
