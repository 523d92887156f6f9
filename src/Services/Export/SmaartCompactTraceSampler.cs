/*
 * Resamples a measured transfer-function trace onto a list of target frequencies with no
 * interpolation. For each target it copies the magnitude, phase and optional coherence of the
 * closest usable source row. SampleNearest checks the parallel source lists, then for each usable
 * target calls FindNearestValidIndex. That method starts from FindNearestIndex's binary-search
 * result and widens outward until IsRowValid accepts a row. FindNearestIndex needs source
 * frequencies sorted ascending and falls back to a linear scan when it meets a non-finite value.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Export;

/// <summary>Compact-mode trace sampling (nearest exact-source rows, no interpolation).</summary>
public static class SmaartCompactTraceSampler
{
    /// <summary>
    /// The result arrays are parallel: FrequenciesHz, MagnitudesDb, PhasesDegrees and, when
    /// requested, CoherenceValues all hold ValidRowCount entries, and CoherenceValues is null when
    /// coherence was not requested.
    /// </summary>
    public readonly struct SampledTrace
    {
        public required double[] FrequenciesHz { get; init; }

        public required double[] MagnitudesDb { get; init; }

        public required double[] PhasesDegrees { get; init; }

        public double[]? CoherenceValues { get; init; }

        public required int SourceRowCount { get; init; }

        public required int ValidRowCount { get; init; }
    }

    public static SampledTrace SampleNearest(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceMagDb,
        IReadOnlyList<double> sourcePhaseDeg,
        IReadOnlyList<double>? sourceCoherence,
        IReadOnlyList<double> targetFreqHz,
        bool includeCoherence)
    {
        if (sourceFreqHz is null || sourceMagDb is null || sourcePhaseDeg is null)
            throw new ArgumentNullException(nameof(sourceFreqHz));
        if (targetFreqHz is null)
            throw new ArgumentNullException(nameof(targetFreqHz));

        int sourceRows = sourceFreqHz.Count;
        // An empty source, mismatched lengths, or requested coherence without a matching list give
        // an empty trace rather than an exception, and SourceRowCount still reports the frequency
        // list length.
        if (sourceRows == 0 || sourceMagDb.Count != sourceRows || sourcePhaseDeg.Count != sourceRows ||
            (includeCoherence && (sourceCoherence is null || sourceCoherence.Count != sourceRows)))
        {
            return new SampledTrace
            {
                FrequenciesHz = System.Array.Empty<double>(),
                MagnitudesDb = System.Array.Empty<double>(),
                PhasesDegrees = System.Array.Empty<double>(),
                CoherenceValues = includeCoherence ? System.Array.Empty<double>() : null,
                SourceRowCount = sourceRows,
                ValidRowCount = 0,
            };
        }

        var outF = new List<double>(targetFreqHz.Count);
        var outM = new List<double>(targetFreqHz.Count);
        var outP = new List<double>(targetFreqHz.Count);
        List<double>? outC = includeCoherence ? new List<double>(targetFreqHz.Count) : null;

        // Output keeps target order and skipped targets leave no gap; several targets can land on
        // the same source row, which repeats its values.
        for (int i = 0; i < targetFreqHz.Count; i++)
        {
            double target = targetFreqHz[i];
            // Zero, negative, NaN and infinite targets are dropped before any search.
            if (!double.IsFinite(target) || target <= 0)
                continue;

            int idx = FindNearestValidIndex(sourceFreqHz, sourceMagDb, sourcePhaseDeg, sourceCoherence, includeCoherence, target);
            if (idx < 0)
                continue;

            // The emitted frequency is the requested target, not the matched source frequency, so
            // the output sits exactly on the target grid.
            outF.Add(target);
            outM.Add(sourceMagDb[idx]);
            outP.Add(sourcePhaseDeg[idx]);
            // The null-forgiving access holds because outC exists only when includeCoherence
            // passed the length check above.
            outC?.Add(sourceCoherence![idx]);
        }

        return new SampledTrace
        {
            FrequenciesHz = outF.ToArray(),
            MagnitudesDb = outM.ToArray(),
            PhasesDegrees = outP.ToArray(),
            CoherenceValues = outC?.ToArray(),
            SourceRowCount = sourceRows,
            ValidRowCount = outF.Count,
        };
    }

    /// <summary>
    /// Binary search finds the insertion point, then the closer of its two neighbours wins, with
    /// ties to the lower index. Example with sources 100, 200, 300 and target 250: lo ends at 2,
    /// both neighbours are 50 Hz away, so index 1 is returned. Targets past either end clamp to the
    /// first or last index, and an empty list gives -1.
    /// </summary>
    public static int FindNearestIndex(IReadOnlyList<double> sourceFreqHz, double targetHz)
    {
        int n = sourceFreqHz.Count;
        if (n == 0)
            return -1;

        int lo = 0, hi = n - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            double midVal = sourceFreqHz[mid];
            // A non-finite frequency breaks the ordering the search relies on, so the whole lookup
            // switches to the linear scan.
            if (!double.IsFinite(midVal))
                return FindNearestLinear(sourceFreqHz, targetHz);

            if (midVal < targetHz)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        // hi < lo: insertion point is lo (first index with freq >= target).
        if (lo >= n)
            return n - 1;
        if (lo <= 0)
            return 0;

        double leftDist = Math.Abs(sourceFreqHz[lo] - targetHz);
        double rightDist = Math.Abs(sourceFreqHz[lo - 1] - targetHz);
        return rightDist <= leftDist ? lo - 1 : lo;
    }

    private static int FindNearestValidIndex(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceMagDb,
        IReadOnlyList<double> sourcePhaseDeg,
        IReadOnlyList<double>? sourceCoherence,
        bool requireCoherence,
        double targetHz)
    {
        int nearest = FindNearestIndex(sourceFreqHz, targetHz);
        if (nearest < 0)
            return -1;

        if (IsRowValid(sourceFreqHz, sourceMagDb, sourcePhaseDeg, sourceCoherence, requireCoherence, nearest))
            return nearest;

        int n = sourceFreqHz.Count;
        // Probes rows at growing distance on both sides of the nearest index. If both sides are
        // valid at one offset, the closer frequency wins, with ties to the left; otherwise the
        // first valid side is returned. In the worst case each target scans the whole source.
        for (int offset = 1; offset < n; offset++)
        {
            int left = nearest - offset;
            int right = nearest + offset;
            bool leftOk = left >= 0 && IsRowValid(sourceFreqHz, sourceMagDb, sourcePhaseDeg, sourceCoherence, requireCoherence, left);
            bool rightOk = right < n && IsRowValid(sourceFreqHz, sourceMagDb, sourcePhaseDeg, sourceCoherence, requireCoherence, right);
            if (leftOk && rightOk)
            {
                double dl = Math.Abs(sourceFreqHz[left] - targetHz);
                double dr = Math.Abs(sourceFreqHz[right] - targetHz);
                return dl <= dr ? left : right;
            }

            if (leftOk)
                return left;
            if (rightOk)
                return right;
        }

        return -1;
    }

    /// <summary>
    /// A row is usable only with a finite positive frequency and finite magnitude and phase;
    /// coherence is checked only when required.
    /// </summary>
    private static bool IsRowValid(
        IReadOnlyList<double> freq,
        IReadOnlyList<double> mag,
        IReadOnlyList<double> phase,
        IReadOnlyList<double>? coh,
        bool requireCoherence,
        int i)
        => double.IsFinite(freq[i]) &&
           freq[i] > 0 &&
           double.IsFinite(mag[i]) &&
           double.IsFinite(phase[i]) &&
           (!requireCoherence || (coh is not null && double.IsFinite(coh[i])));

    /// <summary>
    /// Skips non-finite and non-positive frequencies; strict less-than keeps the earliest row on
    /// equal distance, and -1 means no usable frequency exists.
    /// </summary>
    private static int FindNearestLinear(IReadOnlyList<double> sourceFreqHz, double targetHz)
    {
        int bestIdx = -1;
        double bestDist = double.PositiveInfinity;
        for (int i = 0; i < sourceFreqHz.Count; i++)
        {
            double f = sourceFreqHz[i];
            if (!double.IsFinite(f) || f <= 0)
                continue;
            double d = Math.Abs(f - targetHz);
            if (d < bestDist)
            {
                bestDist = d;
                bestIdx = i;
            }
        }

        return bestIdx;
    }
}
