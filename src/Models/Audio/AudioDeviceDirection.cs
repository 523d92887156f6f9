/*
 * Marks an audio device as input (0) or output (1).
 */
namespace MineLix.Models.Audio;

public enum AudioDeviceDirection
{
    Input = 0,
    Output = 1
}
