/*
 * Checks whether a pink-noise RTA capture is good enough to plan Room EQ from, and turns a
 * smoothed measurement and a target into a bounded per-point correction curve. Both validators
 * test in a fixed order and return false with a user-facing reason at the first failed check.
 * BuildCorrectionDb subtracts measured from target, zeroes small narrow spikes, zeroes points
 * outside the correction range, and only then clamps to the boost and cut limits. IsExcessive
 * tests a curve against those same limits with a small tolerance.
 */
using MineLix.Models;
using MineLix.Models.RoomEq;

namespace MineLix.Services.Analysis.RoomEq;

/// <summary>Tùy chọn lập kế hoạch Room EQ.</summary>
public sealed class RoomEqPlanOptions
{
    public double SmoothHalfWidthOctaves { get; init; } = 1.0 / 12.0;
    public RoomEqTargetLevelFitMode LevelFitMode { get; init; }
    public double MaxBoostDb { get; init; } = 6.0;
    /// <summary>
    /// MaxCutDb is negative and is used as the lower clamp bound, so it must not exceed MaxBoostDb
    /// or Math.Clamp throws.
    /// </summary>
    public double MaxCutDb { get; init; } = -12.0;
    public int MaxBands { get; init; } = 12;
    public double MinAverageSeconds { get; init; } = 2.0;
    public int MinPointCount { get; init; } = 32;
    /// <summary>
    /// SuppressNarrowNotches reads these two values; a spike whose magnitude is at or above
    /// NarrowNotchBypassDb is left alone.
    /// </summary>
    public double NarrowNotchOctaves { get; init; } = 0.14;
    public double NarrowNotchBypassDb { get; init; } = 7.0;
    public double SampleRate { get; init; } = 48000d;
    public bool HasMicCalibration { get; init; } = true;
    /// <summary>
    /// Correction is zeroed strictly below CorrectionRangeMinHz and strictly above
    /// CorrectionRangeMaxHz, so both bounds themselves are corrected.
    /// </summary>
    public double CorrectionRangeMinHz { get; init; } = 40d;
    public double CorrectionRangeMaxHz { get; init; } = 16000d;
}

public static class RoomEqCaptureValidator
{
    public const string NotReadyMessage = "Room EQ not ready — MIC level too low or average too short.";
    public const string NotReadyExtendedMessage = "Room EQ not ready — average too short, MIC level low, or not enough valid RTA points.";

    /// <summary>
    /// Unlike TryValidatePinkRtaCapture, this variant also needs at least 8 frames. Every
    /// low-quality failure shares the extended message, and clipping gets its own message.
    /// </summary>
    public static bool TryValidatePinkRtaAccumulator(
        int frameCount,
        double averageSeconds,
        int pointCount,
        LiveSignalBand micBand,
        RoomEqPlanOptions? options,
        out string? blockReason)
    {
        options ??= new RoomEqPlanOptions();
        blockReason = null;
        if (frameCount < 8)
        {
            blockReason = NotReadyExtendedMessage;
            return false;
        }

        // The 1e-6 tolerance lets an accumulated average slightly under the minimum still pass.
        // For example, 1.9999995 + 1e-6 = 2.0000005 is not below 2.0.
        if (averageSeconds + 1e-6 < options.MinAverageSeconds)
        {
            blockReason = NotReadyExtendedMessage;
            return false;
        }

        if (pointCount < options.MinPointCount)
        {
            blockReason = NotReadyExtendedMessage;
            return false;
        }

        // Good and High pass. Only NoSignal, Low and Clip block the capture.
        if (micBand is LiveSignalBand.NoSignal or LiveSignalBand.Low)
        {
            blockReason = NotReadyExtendedMessage;
            return false;
        }

        if (micBand == LiveSignalBand.Clip)
        {
            blockReason = "Room EQ not ready — input clipping.";
            return false;
        }

        return true;
    }

    public static bool TryValidatePinkRtaCapture(
        IReadOnlyList<double> frequenciesHz,
        LiveSignalBand micBand,
        double averageSeconds,
        RoomEqPlanOptions? options,
        out string? blockReason)
    {
        options ??= new RoomEqPlanOptions();
        blockReason = null;
        // A null frequency list is rejected with a reason and does not throw.
        if (frequenciesHz is null || frequenciesHz.Count < options.MinPointCount)
        {
            blockReason = NotReadyMessage;
            return false;
        }

        if (averageSeconds + 1e-6 < options.MinAverageSeconds)
        {
            blockReason = NotReadyMessage;
            return false;
        }

        if (micBand is LiveSignalBand.NoSignal or LiveSignalBand.Low)
        {
            blockReason = NotReadyMessage;
            return false;
        }

        if (micBand == LiveSignalBand.Clip)
        {
            blockReason = "Room EQ not ready — input clipping.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// NoSignal and any unlisted band both map to Unknown.
    /// </summary>
    public static RoomEqMicLevelStatus MapMicLevel(LiveSignalBand band) =>
        band switch
        {
            LiveSignalBand.NoSignal => RoomEqMicLevelStatus.Unknown,
            LiveSignalBand.Low => RoomEqMicLevelStatus.Low,
            LiveSignalBand.Good => RoomEqMicLevelStatus.Good,
            LiveSignalBand.High => RoomEqMicLevelStatus.High,
            LiveSignalBand.Clip => RoomEqMicLevelStatus.Clip,
            _ => RoomEqMicLevelStatus.Unknown,
        };
}

public static class RoomEqCorrectionLimiter
{
    public static double[] BuildCorrectionDb(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> smoothedMeasuredDb,
        IReadOnlyList<double> targetDb,
        RoomEqPlanOptions options)
    {
        // All three grids must have the same length, because every step indexes them in parallel.
        if (frequencyHz.Count != smoothedMeasuredDb.Count || frequencyHz.Count != targetDb.Count)
        {
            throw new ArgumentException("Frequency, smoothed measured, and target grids must match.");
        }

        var count = frequencyHz.Count;
        var correction = new double[count];
        for (var i = 0; i < count; i++)
        {
            // A positive value means boost. For example, target 0 dB and measured -4 dB gives +4
            // dB.
            correction[i] = targetDb[i] - smoothedMeasuredDb[i];
        }

        // The notch pass sees raw, unclipped values, so a 9 dB spike is judged against the 7 dB
        // bypass before it is clamped to 6 dB.
        SuppressNarrowNotches(frequencyHz, correction, options.NarrowNotchOctaves, options.NarrowNotchBypassDb);
        ApplyFrequencyRange(frequencyHz, correction, options.CorrectionRangeMinHz, options.CorrectionRangeMaxHz);
        ClipCorrection(correction, options.MaxBoostDb, options.MaxCutDb);
        return correction;
    }

    public static void ClipCorrection(double[] correction, double maxBoostDb, double maxCutDb)
    {
        for (var i = 0; i < correction.Length; i++)
        {
            // Clamping is done in place. With the defaults, +9 becomes 6 and -15 becomes -12.
            correction[i] = Math.Clamp(correction[i], maxCutDb, maxBoostDb);
        }
    }

    public static bool IsExcessive(double[] correction, double maxBoostDb, double maxCutDb, double toleranceDb = 0.25)
    {
        foreach (var value in correction)
        {
            // With the defaults and a 0.25 dB tolerance, 6.2 is not excessive and 6.3 is.
            if (value > maxBoostDb + toleranceDb || value < maxCutDb - toleranceDb)
            {
                return true;
            }
        }

        return false;
    }

    private static void ApplyFrequencyRange(
        IReadOnlyList<double> frequencyHz,
        double[] correction,
        double minHz,
        double maxHz)
    {
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            if (frequencyHz[i] < minHz || frequencyHz[i] > maxHz)
            {
                // Out-of-range points are set to zero rather than removed, so the array stays
                // aligned with the frequency grid.
                correction[i] = 0d;
            }
        }
    }

    private static void SuppressNarrowNotches(
        IReadOnlyList<double> frequencyHz,
        double[] correction,
        double narrowOctaves,
        double bypassDb)
    {
        var count = correction.Length;
        // Curves with fewer than 5 points are untouched, and the first and last points are never
        // examined.
        if (count < 5)
        {
            return;
        }

        var original = (double[])correction.Clone();
        for (var i = 1; i < count - 1; i++)
        {
            var value = correction[i];
            if (Math.Abs(value) < 0.5)
            {
                continue;
            }

            // The left neighbour comes from the snapshot because index i-1 may already have been
            // zeroed in this loop. The right neighbour has not been visited yet.
            var left = original[i - 1];
            var right = correction[i + 1];
            // A point counts as a peak when its sign differs from either neighbour. A neighbour of
            // exactly zero has sign 0, so it also qualifies.
            var isPeak = Math.Sign(value) != Math.Sign(left) || Math.Sign(value) != Math.Sign(right);
            if (!isPeak || Math.Abs(value) >= bypassDb)
            {
                continue;
            }

            var df = frequencyHz[i];
            var fLow = frequencyHz[Math.Max(0, i - 1)];
            var fHigh = frequencyHz[Math.Min(count - 1, i + 1)];
            // This is the span between the two neighbours in octaves. For example, neighbours at
            // 95 and 105 Hz give log2(105/95) ≈ 0.144, which is just above the 0.14 default, so
            // the point is not zeroed here.
            var spanOctaves = Math.Log2(fHigh / Math.Max(fLow, 1e-9));
            if (spanOctaves < narrowOctaves)
            {
                correction[i] = 0d;
                continue;
            }

            // The point is also zeroed when it lies within half the narrow width of both
            // neighbours. The df > 0 test keeps Log2 away from a non-positive ratio.
            if (df > 0d
                && Math.Abs(Math.Log2(fHigh / df)) < narrowOctaves * 0.5
                && Math.Abs(Math.Log2(df / Math.Max(fLow, 1e-9))) < narrowOctaves * 0.5)
            {
                correction[i] = 0d;
            }
        }
    }
}
