namespace MineLix.Models;

/// <summary>
/// RTA display banding: the raw FFT bins, or fractional-octave bands (1/1 to 1/48 octave).
/// </summary>
public enum RtaDisplayResolution
{
    Raw,
    Octave1,
    Octave3,
    Octave6,
    Octave12,
    Octave24,
    Octave48
}
