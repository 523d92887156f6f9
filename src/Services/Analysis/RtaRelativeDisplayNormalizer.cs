/*
 * Shifts an RTA spectrum for display so that the median of finite dB values within a reference
 * band becomes 0 dB. The caller's band, 500 Hz to 4 kHz by default, is tried first, then 100 Hz to
 * 10 kHz, and each needs at least three finite points. The outcome tells which band succeeded;
 * when neither does, an unshifted copy is returned with false.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// 표시 전용 RTA 레벨 정규화.
/// (500Hz–4kHz 중앙값으로 표시축을 맞춤)
/// </summary>
public static class RtaRelativeDisplayNormalizer
{
    public const double DefaultRefMinHz = 500.0;
    public const double DefaultRefMaxHz = 4000.0;
    public const double RtaRefMinHz = 125.0;
    public const double RtaRefMaxHz = 4000.0;
    public const double FallbackRefMinHz = 100.0;
    public const double FallbackRefMaxHz = 10_000.0;
    public const int MinReferencePoints = 3;

    public enum NormalizeOutcome
    {
        Success,
        FallbackRange,
        SkippedNotEnoughPoints,
    }

    public static bool TryNormalize(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        out double[] normalizedDb,
        out double offsetDb,
        out NormalizeOutcome outcome,
        double refMinHz = DefaultRefMinHz,
        double refMaxHz = DefaultRefMaxHz)
    {
        normalizedDb = Array.Empty<double>();
        offsetDb = 0;
        outcome = NormalizeOutcome.SkippedNotEnoughPoints;
        // Empty or mismatched input fails with an empty array rather than a copy, and is still
        // reported as SkippedNotEnoughPoints.
        if (freqHz.Count == 0 || freqHz.Count != db.Count)
            return false;

        if (TryMedianReference(freqHz, db, refMinHz, refMaxHz, out offsetDb))
        {
            normalizedDb = ApplyOffset(db, offsetDb);
            outcome = NormalizeOutcome.Success;
            return true;
        }

        if (TryMedianReference(freqHz, db, FallbackRefMinHz, FallbackRefMaxHz, out offsetDb))
        {
            normalizedDb = ApplyOffset(db, offsetDb);
            outcome = NormalizeOutcome.FallbackRange;
            return true;
        }

        normalizedDb = Clone(db);
        return false;
    }

    private static bool TryMedianReference(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        double refMinHz,
        double refMaxHz,
        out double referenceDb)
    {
        referenceDb = 0;
        var refValues = new List<double>();
        for (int i = 0; i < freqHz.Count; i++)
        {
            double freq = freqHz[i];
            // Both range ends are inclusive, so a bin at exactly 4000 Hz counts.
            if (!double.IsFinite(freq) || freq < refMinHz || freq > refMaxHz)
                continue;
            double value = db[i];
            if (double.IsFinite(value))
                refValues.Add(value);
        }

        if (refValues.Count < MinReferencePoints)
            return false;

        // Example: reference values -40, -42, -38 and -50 sort to -50, -42, -40, -38, giving a
        // median of -41 dB, so a -40 dB bin is displayed as 1 dB.
        referenceDb = ComputeMedian(refValues);
        return double.IsFinite(referenceDb);
    }

    public static double[] ApplyOffset(IReadOnlyList<double> db, double offsetDb)
    {
        var result = new double[db.Count];
        for (int i = 0; i < db.Count; i++)
        {
            double source = db[i];
            // Non-finite entries come out as NaN; subtracting the offset puts the reference median
            // at 0 dB.
            result[i] = double.IsFinite(source) ? source - offsetDb : double.NaN;
        }
        return result;
    }

    private static double[] Clone(IReadOnlyList<double> db)
    {
        var copy = new double[db.Count];
        for (int i = 0; i < db.Count; i++)
            copy[i] = db[i];
        return copy;
    }

    private static double ComputeMedian(List<double> values)
    {
        // Sorts the given list in place; TryMedianReference builds a fresh list for each call.
        values.Sort();
        int n = values.Count;
        int mid = n / 2;
        return (n % 2 == 0)
            ? (values[mid - 1] + values[mid]) / 2.0
            : values[mid];
    }
}
