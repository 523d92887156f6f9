/*
 * Pink noise generator choice: RandomKellet at 0 or PseudorandomPeriodic at 1.
 */
namespace MineLix.Services.Audio;

public enum PinkNoiseMode
{
    RandomKellet = 0,
    PseudorandomPeriodic = 1
}
