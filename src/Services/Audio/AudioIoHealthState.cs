/*
 * Three audio IO health levels, Good through Critical, explicitly numbered 0 to 2.
 */
namespace MineLix.Services.Audio;

public enum AudioIoHealthState
{
    Good = 0,
    Warning = 1,
    Critical = 2
}
