/*
 * Finds one dB offset that lines up a target curve with a measurement inside a frequency range,
 * and lets callers add it to the target. The offset is a robust median of measured-minus-target
 * differences. Bins outside the range, or with non-finite values, are skipped. Differences more
 * than three median absolute deviations from the median are dropped before the final median is
 * taken. The fit fails when fewer than three bins are usable. The reported fit range narrows to
 * the lowest and highest bins actually used.
 */
namespace MineLix.Services.Analysis.RoomEq;

/// <summary>Computes a single dB offset to fit a shape target to room-average measurement.</summary>
public static class RoomEqTargetLevelFitHelper
{
    public const string MedianMethodName = "median";
    public const double DefaultMadMultiplier = 3.0;

    public static bool TryComputeMedianOffset(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> measuredDb,
        IReadOnlyList<double> targetDb,
        double minHz,
        double maxHz,
        out double offsetDb,
        out double fitRangeMinHz,
        out double fitRangeMaxHz)
    {
        offsetDb = 0;
        fitRangeMinHz = minHz;
        fitRangeMaxHz = maxHz;
        if (frequencyHz.Count != measuredDb.Count || frequencyHz.Count != targetDb.Count || frequencyHz.Count == 0)
            return false;

        var deltas = new List<double>(frequencyHz.Count);
        var observedMin = double.PositiveInfinity;
        var observedMax = double.NegativeInfinity;
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var f = frequencyHz[i];
            if (!double.IsFinite(f) || f < minHz || f > maxHz)
                continue;

            var meas = measuredDb[i];
            var tgt = targetDb[i];
            if (!double.IsFinite(meas) || !double.IsFinite(tgt))
                continue;

            deltas.Add(meas - tgt);
            if (f < observedMin) observedMin = f;
            if (f > observedMax) observedMax = f;
        }

        if (deltas.Count < 3)
            return false;

        if (double.IsFinite(observedMin) && double.IsFinite(observedMax))
        {
            fitRangeMinHz = observedMin;
            fitRangeMaxHz = observedMax;
        }

        // Deltas 1, 2, 2, 3, 20 give a median of 2 and a MAD of 1, so the threshold is 3 and 20 is
        // dropped; the final median of 1, 2, 2, 3 is 2.
        var median = ComputeMedian(deltas);
        var mad = ComputeMad(deltas, median);
        List<double> filtered;
        // A near-zero MAD, as when more than half the deltas equal the median, skips filtering.
        // Filtering that leaves fewer than three values also falls back to all deltas.
        if (mad > 1e-9)
        {
            var threshold = DefaultMadMultiplier * mad;
            filtered = deltas.Where(d => Math.Abs(d - median) <= threshold).ToList();
            if (filtered.Count < 3)
                filtered = deltas;
        }
        else
        {
            filtered = deltas;
        }

        offsetDb = ComputeMedian(filtered);
        return double.IsFinite(offsetDb);
    }

    public static double[] ApplyOffset(IReadOnlyList<double> targetDb, double offsetDb)
    {
        var output = new double[targetDb.Count];
        for (var i = 0; i < targetDb.Count; i++)
        {
            var value = targetDb[i];
            // Non-finite target bins stay NaN rather than being shifted.
            output[i] = double.IsFinite(value) ? value + offsetDb : double.NaN;
        }

        return output;
    }

    private static double ComputeMedian(List<double> values)
    {
        // Sorts in place, so the caller's list is reordered.
        values.Sort();
        var mid = values.Count / 2;
        return values.Count % 2 == 1
            ? values[mid]
            : (values[mid - 1] + values[mid]) * 0.5;
    }

    private static double ComputeMad(List<double> values, double median)
    {
        var deviations = values.Select(v => Math.Abs(v - median)).ToList();
        return ComputeMedian(deviations);
    }
}
