/*
 * RoomEQ source: averaged pink-noise RTA (0, the default) or sweep magnitude (1).
 */
namespace MineLix.Models.RoomEq;

public enum RoomEqSourceKind
{
    PinkNoiseRtaAverage = 0,
    SweepMagnitude = 1
}
