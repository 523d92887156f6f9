using System;

namespace MineLix.Models.RoomEq;

/// <summary>Room EQ target curve sampled on a frequency grid, with the tilt and shelves it was built with.</summary>
public sealed class RoomEqTargetCurve
{
    public string Name { get; init; } = string.Empty;
    public double[] FrequenciesHz { get; init; } = Array.Empty<double>();
    public double[] TargetDb { get; init; } = Array.Empty<double>();
    public double TiltDbPerOctave { get; init; }
    public double BassShelfDb { get; init; }
    public double TrebleShelfDb { get; init; }
}
