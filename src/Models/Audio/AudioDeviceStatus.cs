/*
 * Audio device status values, with OK as 0 and therefore the default.
 */
namespace MineLix.Models.Audio;

public enum AudioDeviceStatus
{
    OK = 0,
    NC = 1,
    Error = 2
}
