namespace MineLix.Services.Analysis;

/// <summary>Fractional-octave style smoothing for TF chart only (FFT-derived) — does not change measure/FIR.</summary>
public enum FftSmoothingMode
{
    /// <summary>
    /// Values rise as smoothing widens: None, then 1/6 octave, then 1/3 octave.
    /// </summary>
    None = 0,
    OneSixthOctave = 1,
    OneThirdOctave = 2
}
