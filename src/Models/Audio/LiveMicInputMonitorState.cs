/*
 * Same names and values as IoConfigSmartMeterZone, but a distinct type needing a cast.
 */
namespace MineLix.Models.Audio;

public enum LiveMicInputMonitorState
{
    Missing = 0,
    Low = 1,
    Ok = 2,
    Hot = 3,
    Clip = 4
}
