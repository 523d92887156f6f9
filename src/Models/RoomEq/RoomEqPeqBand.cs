namespace MineLix.Models.RoomEq;

/// <summary>One PEQ band of a Room EQ plan, as the export formatter writes it.</summary>
public sealed class RoomEqPeqBand
{
    public bool Enabled { get; init; } = true;
    public RoomEqPeqBandType Type { get; init; }
    public double FrequencyHz { get; init; }
    public double Q { get; init; }
    public double GainDb { get; init; }
}
