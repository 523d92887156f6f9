/*
 * RoomEQ mic level grades; Unknown is 0, then Low through Clip as 1 to 4.
 */
namespace MineLix.Models.RoomEq;

public enum RoomEqMicLevelStatus
{
    Unknown = 0,
    Low = 1,
    Good = 2,
    High = 3,
    Clip = 4
}
