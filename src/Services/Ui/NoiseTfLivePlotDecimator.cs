/*
 * Picks a subset of bins, spaced evenly on a log frequency axis, so long live traces plot with at
 * most a set number of points. TryBuildIndices builds the index list from the frequencies; Map or
 * MapInto then gathers any aligned array through it, and TryDecimate does both for frequency,
 * magnitude, phase and coherence together. Frequencies are expected to ascend, since the
 * nearest-bin search is binary.
 */
namespace MineLix.Services.Ui;

/// <summary>
/// Display-only decimation for Noise TF live phase/magnitude plots.
/// Does not affect measurement, TF/IR, or exports.
/// </summary>
public static class NoiseTfLivePlotDecimator
{
    public const int DefaultMaxLivePlotPoints = 512;

    public static bool NeedsDecimation(int count, int maxPoints = DefaultMaxLivePlotPoints)
    {
        // A limit below 16 turns decimation off entirely.
        return count > maxPoints && maxPoints >= 16;
    }

    /// <summary>Selected bin indices for log-spaced display decimation (nearest actual bin per target frequency).</summary>
    public static bool TryBuildIndices(
        IReadOnlyList<double> freqHz,
        int maxPoints,
        out int[] indices)
    {
        indices = Array.Empty<int>();
        if (!NeedsDecimation(freqHz.Count, maxPoints))
        {
            return false;
        }

        indices = BuildLogSpacedIndices(freqHz, maxPoints);
        // Succeeds only when the result has fewer points than the input.
        return indices.Length > 0 && indices.Length < freqHz.Count;
    }

    public static double[] Map(IReadOnlyList<double> source, int[] indices)
    {
        double[]? empty = null;
        return MapInto(source, indices, ref empty);
    }

    /// <summary>Map into a reusable buffer (gain-only refresh — no per-frame alloc).</summary>
    public static double[] MapInto(IReadOnlyList<double> source, int[] indices, ref double[]? buffer)
    {
        // The buffer is replaced only when its length differs from the index count.
        var n = indices.Length;
        if (buffer == null || buffer.Length != n)
        {
            if (buffer == null || buffer.Length == 0)
            {
                UiPerformanceCounters.RecordPointBufferCreate(n * sizeof(double));
            }
            else
            {
                UiPerformanceCounters.RecordPointBufferResize(n * sizeof(double));
                UiPerformanceCounters.RecordCapacityGrowth();
            }

            buffer = new double[n];
        }
        else
        {
            UiPerformanceCounters.RecordPointBufferReuse();
        }

        for (var i = 0; i < n; i++)
        {
            buffer[i] = source[indices[i]];
        }

        return buffer;
    }

    public static bool TryDecimate(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> magDb,
        IReadOnlyList<double> phaseDeg,
        IReadOnlyList<double> coherence,
        int maxPoints,
        out double[] outFreq,
        out double[] outMag,
        out double[] outPhase,
        out double[] outCoh)
    {
        outFreq = Array.Empty<double>();
        outMag = Array.Empty<double>();
        outPhase = Array.Empty<double>();
        outCoh = Array.Empty<double>();

        var n = freqHz.Count;
        // All four arrays must match in length; on failure every output stays empty.
        if (n == 0 || magDb.Count != n || phaseDeg.Count != n || coherence.Count != n ||
            !TryBuildIndices(freqHz, maxPoints, out var indices))
        {
            return false;
        }

        outFreq = Map(freqHz, indices);
        outMag = Map(magDb, indices);
        outPhase = Map(phaseDeg, indices);
        outCoh = Map(coherence, indices);
        return true;
    }

    internal static int[] BuildLogSpacedIndices(IReadOnlyList<double> freqHz, int maxPoints)
    {
        var n = freqHz.Count;
        // The limit is forced into the range 16..n; at n, every index is returned.
        maxPoints = Math.Clamp(maxPoints, 16, n);
        if (maxPoints >= n)
        {
            var all = new int[n];
            for (var i = 0; i < n; i++)
            {
                all[i] = i;
            }

            return all;
        }

        // Non-positive and non-finite bins at both ends are skipped, so the log range starts and
        // ends at usable frequencies.
        var lo = 0;
        while (lo < n - 1 && (!double.IsFinite(freqHz[lo]) || freqHz[lo] <= 0))
        {
            lo++;
        }

        var hi = n - 1;
        while (hi > lo && (!double.IsFinite(freqHz[hi]) || freqHz[hi] <= 0))
        {
            hi--;
        }

        var fLo = Math.Max(freqHz[lo], 1e-6);
        var fHi = Math.Max(freqHz[hi], fLo * 1.0001);
        var logLo = Math.Log(fLo);
        var logHi = Math.Log(fHi);
        var picked = new SortedSet<int> { lo, hi };

        // Targets are geometric between the endpoints: for 10 Hz to 10 kHz and four points they
        // are 10, 100, 1000 and 10000 Hz. The sorted set drops repeats, which occur where several
        // targets share one low bin.
        for (var i = 1; i < maxPoints - 1 && picked.Count < maxPoints; i++)
        {
            var t = (double)i / (maxPoints - 1);
            var targetF = Math.Exp(logLo + (logHi - logLo) * t);
            var idx = FindNearestIndex(freqHz, lo, hi, targetF);
            picked.Add(idx);
        }

        // When repeats leave the set short, a linear pass over the bins tops it up, though it can
        // still end below the limit.
        if (picked.Count < maxPoints)
        {
            var linearStride = Math.Max(1, (hi - lo) / maxPoints);
            for (var i = lo; i <= hi && picked.Count < maxPoints; i += linearStride)
            {
                picked.Add(i);
            }
        }

        return picked.ToArray();
    }

    /// <summary>
    /// Binary search finds the first bin at or above the target; the bin just below wins if it is
    /// closer in log frequency.
    /// </summary>
    private static int FindNearestIndex(IReadOnlyList<double> freqHz, int lo, int hi, double targetF)
    {
        var left = lo;
        var right = hi;
        while (left < right)
        {
            var mid = left + ((right - left) >> 1);
            if (freqHz[mid] < targetF)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        var best = Math.Clamp(left, lo, hi);
        if (best > lo)
        {
            var prevF = freqHz[best - 1];
            var curF = freqHz[best];
            if (double.IsFinite(prevF) && double.IsFinite(curF) &&
                Math.Abs(Math.Log(Math.Max(prevF, 1e-12)) - Math.Log(targetF)) <
                Math.Abs(Math.Log(Math.Max(curF, 1e-12)) - Math.Log(targetF)))
            {
                best--;
            }
        }

        return best;
    }
}
