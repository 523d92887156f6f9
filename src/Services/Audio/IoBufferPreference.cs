/*
 * Buffer size choice: Auto is 0, then sizes 128 to 1024 as values 1 to 4, not the sizes
 * themselves.
 */
namespace MineLix.Services.Audio;

public enum IoBufferPreference
{
    Auto = 0,
    Size128 = 1,
    Size256 = 2,
    Size512 = 3,
    Size1024 = 4
}
