/*
 * Prepares chart level arrays in place: it copies levels between buffers of equal length, shifts
 * finite values by a scalar, and normalizes levels against the median of the finite values whose
 * frequency lies in 125–4000 Hz. If that band yields fewer than three usable values, it falls back
 * to 100–10000 Hz. Every shift leaves non-finite entries untouched. The median step reuses one
 * static scratch list shared by all callers.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>P6: chart-display magnitudes without per-sample Math.Log10.</summary>
public static class LiveRtaChartDisplayMagnitudesBuilder
{
    public static void CopyLevels(double[] source, double[] dest)
    {
        // Lengths must match exactly, so a mismatch is rejected here before any data is copied.
        if (source.Length != dest.Length)
            throw new ArgumentException("Live RTA chart scratch length mismatch.");
        Array.Copy(source, dest, source.Length);
    }

    /// <summary>
    /// Median of SMOOTHED P4 levels in 125–4000 Hz (preferred), then 100–10000 Hz (fallback),
    /// subtracts offset in place. No combined-dB Math.Log10.
    /// </summary>
    public static bool TryApplyRelativeNormalizeInPlace(
        double[] db,
        IReadOnlyList<double> freqHz,
        out double offsetDb)
    {
        offsetDb = 0.0;
        if (db.Length == 0 || db.Length != freqHz.Count)
            return false;

        // The || short-circuits, so the wider 100–10000 Hz band is tried only when the preferred
        // band yields no median. Example: levels -30, -20 and -10 at 200, 500 and 1000 Hz give a
        // median of -20 and become -10, 0 and 10.
        if (TryMedianReference(freqHz, db, 125.0, 4000.0, out offsetDb) ||
            TryMedianReference(freqHz, db, 100.0, 10000.0, out offsetDb))
        {
            ApplyOffsetInPlace(db, offsetDb);
            return true;
        }

        return false;
    }

    public static void AddScalarInPlace(double[] db, double offsetDb)
    {
        // Offsets below 1e-9 dB in magnitude count as zero and skip the loop entirely.
        if (Math.Abs(offsetDb) < 1e-9)
            return;
        for (int i = 0; i < db.Length; i++)
        {
            var v = db[i];
            if (double.IsFinite(v))
                db[i] = v + offsetDb;
        }
    }

    /// <summary>P6: add-only auto-fit offset in dB (median target).</summary>
    public static void ApplyAutoFitOffsetInPlace(double[] db, double autoFitOffsetDb)
        => AddScalarInPlace(db, autoFitOffsetDb);

    private static void ApplyOffsetInPlace(double[] db, double offsetDb)
    {
        for (int i = 0; i < db.Length; i++)
        {
            var v = db[i];
            if (double.IsFinite(v))
                db[i] = v - offsetDb;
        }
    }

    private static readonly List<double> MedianScratch = new(64);

    private static bool TryMedianReference(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        double refMinHz,
        double refMaxHz,
        out double referenceDb)
    {
        referenceDb = 0.0;
        MedianScratch.Clear();
        for (int i = 0; i < freqHz.Count; i++)
        {
            var hz = freqHz[i];
            if (!double.IsFinite(hz) || hz < refMinHz || hz > refMaxHz)
                continue;
            var v = db[i];
            if (double.IsFinite(v))
                MedianScratch.Add(v);
        }

        // Fewer than three finite in-band values gives no median; the caller then tries the
        // fallback band or returns false.
        if (MedianScratch.Count < 3)
            return false;

        referenceDb = ComputeMedian(MedianScratch);
        return double.IsFinite(referenceDb);
    }

    private static double ComputeMedian(List<double> values)
    {
        // Sorting reorders the scratch list, not the caller's array. With -30, -22, -20 and -10,
        // mid is 2 and the median is (-22 + -20) / 2 = -21.
        values.Sort();
        var mid = values.Count / 2;
        return values.Count % 2 == 1
            ? values[mid]
            : (values[mid - 1] + values[mid]) * 0.5;
    }
}
