/*
 * Four meter display levels, Standby through Clip, numbered explicitly 0 to 3.
 */
namespace MineLix.Models.Audio;

public enum IoConfigMeterPresentation
{
    Standby = 0,
    Normal = 1,
    High = 2,
    Clip = 3
}
