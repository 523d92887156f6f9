using System.Globalization;

namespace MineLix.Services.Measurement;

/// <summary>
/// Đo trễ vật lý (Delay Finder): tín hiệu qua đầu ra DSP → qua không khí → mic.
/// Độ trễ tuyến tính lấy headroom delay dài; lấp là capture phải đủ dài không mất toàn bộ sweep.
/// </summary>
public static class DelayFinderAcoustics
{
    /// <summary>
    /// Metric speed of sound. Every metre result in this class scales linearly with it.
    /// </summary>
    public const double SpeedOfSoundMetersPerSecond = 343.0;
    /// <summary>
    /// Equals 343 m/s divided by 0.3048 m per foot, so the feet and metre results describe the same
    /// distance.
    /// </summary>
    public const double SpeedOfSoundFeetPerSecond = 1125.3280839895012;

    /// <summary>Giới hạn delay ngoài DSP IN/OUT mặc định (~2.1 s).</summary>
    public const double SupportedDspOutDelayMaxMs = 2100.0;

    /// <summary>
    /// The tail covers the expected delay plus 0.35 s, with a floor of 0.5 s. For example, 300 ms
    /// gives 0.65 s, and 100 ms gives 0.45 s, which is raised to 0.50 s.
    /// </summary>
    public static double MinimumExternalCaptureTailSeconds(double expectedMaxDelayMs) =>
        Math.Max(0.50, expectedMaxDelayMs / 1000.0 + 0.35);

    public static bool CaptureDurationCoversDelay(
        double captureDurationSeconds,
        double sweepDurationSeconds,
        double expectedMaxDelayMs,
        double marginSeconds = 0.35)
    {
        // Example: a 5 s sweep with a 2100 ms delay and the default margin needs a capture of at
        // least 7.45 s.
        return captureDurationSeconds >= sweepDurationSeconds + expectedMaxDelayMs / 1000.0 + marginSeconds;
    }

    public static double AcousticDelayMsFromKnownDistanceMeters(double meters)
    {
        // Zero, negative or non-finite distances return NaN rather than 0, so an invalid distance
        // cannot pass as zero delay.
        if (meters <= 0 || !double.IsFinite(meters))
            return double.NaN;
        return meters / SpeedOfSoundMetersPerSecond * 1000.0;
    }

    public static double DelayMsFromKnownDistanceFeet(double feet)
    {
        if (feet <= 0 || !double.IsFinite(feet))
            return double.NaN;
        return feet / SpeedOfSoundFeetPerSecond * 1000.0;
    }

    /// <summary>Khoảng cách tương đương nếu toàn bộ trễ đo là không khí (bao gồm latency DSP/đường loa).</summary>
    public static double EquivalentAirDistanceMetersFromTotalDelayMs(double delayMs) =>
        delayMs / 1000.0 * SpeedOfSoundMetersPerSecond;

    public static double EquivalentAirDistanceFeetFromTotalDelayMs(double delayMs) =>
        delayMs / 1000.0 * SpeedOfSoundFeetPerSecond;

    /// <summary>
    /// Example: a 12 ms total measured at 2 m (5.83 ms in air) gives about 6.17 ms of system
    /// latency. An invalid distance gives NaN.
    /// </summary>
    public static double EstimatedSystemLatencyMs(
        double baselineMeasuredTotalDelayMs,
        double baselineKnownDistanceMeters)
    {
        var airDelayMs = AcousticDelayMsFromKnownDistanceMeters(baselineKnownDistanceMeters);
        return baselineMeasuredTotalDelayMs - airDelayMs;
    }

    /// <summary>
    /// Clamped at zero, so a latency estimate larger than the total never produces a negative
    /// distance.
    /// </summary>
    public static double AcousticDelayMsFromTotalAndSystemLatency(
        double totalMeasuredDelayMs,
        double estimatedSystemLatencyMs) =>
        Math.Max(0, totalMeasuredDelayMs - estimatedSystemLatencyMs);

    public static double AcousticDistanceMetersFromAcousticDelayMs(double acousticDelayMs) =>
        EquivalentAirDistanceMetersFromTotalDelayMs(acousticDelayMs);

    public static double AcousticDistanceFeetFromAcousticDelayMs(double acousticDelayMs) =>
        EquivalentAirDistanceFeetFromTotalDelayMs(acousticDelayMs);

    public static string FormatDelayWithDistance(double delayMs)
    {
        if (!double.IsFinite(delayMs))
            return "—";
        // Only the milliseconds are formatted with the invariant culture. Example: 10 ms gives "10
        // ms (3.43 m / 11.25 ft)".
        var ms = delayMs.ToString("0.##", CultureInfo.InvariantCulture);
        var m = EquivalentAirDistanceMetersFromTotalDelayMs(delayMs);
        var ft = EquivalentAirDistanceFeetFromTotalDelayMs(delayMs);
        return $"{ms} ms ({m:0.##} m / {ft:0.##} ft)";
    }
}
