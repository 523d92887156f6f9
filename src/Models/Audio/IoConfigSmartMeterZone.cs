/*
 * Five level zones, Missing through Clip, explicitly numbered 0 to 4.
 */
namespace MineLix.Models.Audio;

public enum IoConfigSmartMeterZone
{
    Missing = 0,
    Low = 1,
    Ok = 2,
    Hot = 3,
    Clip = 4
}
