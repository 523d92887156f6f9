using System;

namespace MineLix.Models.RoomEq;

/// <summary>A saved room average: the measured (and smoothed) spectrum Room EQ corrects.</summary>
public sealed class RoomEqMeasurement
{
    public string Name { get; init; } = string.Empty;
    public RoomEqSourceKind SourceKind { get; init; }
    public double[] FrequenciesHz { get; init; } = Array.Empty<double>();
    public double[] MeasuredDb { get; init; } = Array.Empty<double>();
    public double[] SmoothedDb { get; init; } = Array.Empty<double>();
    public double AverageSeconds { get; init; }
    public RoomEqMicLevelStatus MicLevelStatus { get; init; }
    public bool IsTrustedForEq { get; init; }
    public RtaDisplayResolution CaptureResolution { get; init; }
    public string? BandPowerMode { get; init; }

    /// <summary>Where the average came from: the raw accumulator or the last-frame fallback.</summary>
    public string? AccumulatorInput { get; init; }

    public int AccumulatorFrameCount { get; init; }

    public int PointCount => FrequenciesHz.Length;
}
