/*
 * Puts a target curve on the same frequency grid as a measurement. GridsMatch treats two grids as
 * equal by their count and end points only. AlignToMeasurementGrid returns the target itself when
 * the grids match. Otherwise it builds a new curve on a copy of the measurement grid, with values
 * interpolated linearly in log-frequency, and keeps the target's name, tilt and shelf settings.
 */
using MineLix.Models.RoomEq;

namespace MineLix.Services.Analysis.RoomEq;

/// <summary>Aligns Room EQ target curves to measurement log-frequency grids.</summary>
public static class RoomEqTargetGridHelper
{
    public static bool GridsMatch(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        if (a.Count != b.Count || a.Count == 0)
            return false;
        if (!double.IsFinite(a[0]) || !double.IsFinite(b[0]))
            return false;
        // Only the end bins are compared: the first must agree within 0.001 Hz and the last within
        // 0.5 Hz; interior bins are never checked.
        if (Math.Abs(a[0] - b[0]) > 0.001)
            return false;
        return Math.Abs(a[^1] - b[^1]) < 0.5;
    }

    public static RoomEqTargetCurve AlignToMeasurementGrid(
        RoomEqTargetCurve target,
        IReadOnlyList<double> measurementFreqHz)
    {
        if (GridsMatch(target.FrequenciesHz, measurementFreqHz))
            return target;

        var aligned = InterpolateOntoLogGrid(
            target.FrequenciesHz,
            target.TargetDb,
            measurementFreqHz);

        var freq = measurementFreqHz is double[] arr ? (double[])arr.Clone() : measurementFreqHz.ToArray();
        return new RoomEqTargetCurve
        {
            Name = target.Name,
            FrequenciesHz = freq,
            TargetDb = aligned,
            TiltDbPerOctave = target.TiltDbPerOctave,
            BassShelfDb = target.BassShelfDb,
            TrebleShelfDb = target.TrebleShelfDb,
        };
    }

    public static double[] InterpolateOntoLogGrid(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceDb,
        IReadOnlyList<double> destFreqHz)
    {
        if (sourceFreqHz.Count != sourceDb.Count || sourceFreqHz.Count == 0 || destFreqHz.Count == 0)
            return Array.Empty<double>();

        var n = destFreqHz.Count;
        var output = new double[n];
        var j = 0;
        for (var i = 0; i < n; i++)
        {
            var f = destFreqHz[i];
            if (!double.IsFinite(f) || f <= 0)
            {
                output[i] = double.NaN;
                continue;
            }

            // j only moves forward, so destination frequencies are expected to ascend. It stops at
            // Count - 2 so that j + 1 stays a valid index.
            while (j < sourceFreqHz.Count - 2 && sourceFreqHz[j + 1] < f)
                j++;

            var f0 = sourceFreqHz[j];
            var f1 = sourceFreqHz[Math.Min(j + 1, sourceFreqHz.Count - 1)];
            var g0 = sourceDb[j];
            var g1 = sourceDb[Math.Min(j + 1, sourceDb.Count - 1)];
            if (!double.IsFinite(g0) || !double.IsFinite(g1) || f0 <= 0 || f1 <= 0)
            {
                output[i] = double.IsFinite(g0) ? g0 : g1;
                continue;
            }

            if (Math.Abs(f1 - f0) < 1e-12)
            {
                output[i] = g0;
                continue;
            }

            // Between 100 Hz at 0 dB and 1000 Hz at 10 dB, a 316 Hz point gives t of about 0.5 and
            // a value of about 5 dB.
            var t = (Math.Log10(f) - Math.Log10(f0)) / (Math.Log10(f1) - Math.Log10(f0));
            // Clamping holds points outside the source range at the end values: below the first
            // source frequency the first value is used, and above the last the last value.
            t = Math.Clamp(t, 0, 1);
            output[i] = g0 + t * (g1 - g0);
        }

        return output;
    }
}
