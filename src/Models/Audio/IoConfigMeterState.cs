/*
 * Four IO meter states with explicit values; Live is 0 and the default.
 */
namespace MineLix.Models.Audio;

public enum IoConfigMeterState
{
    Live = 0,
    Standby = 1,
    Unavailable = 2,
    Paused = 3
}
