/*
 * Sample rate choice; member values 1 and 2 are indexes, not rates in hertz.
 */
namespace MineLix.Services.Audio;

public enum IoSampleRatePreference
{
    Auto = 0,
    Rate44100 = 1,
    Rate48000 = 2
}
