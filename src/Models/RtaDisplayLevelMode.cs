namespace MineLix.Models;

/// <summary>RTA level axis: normalized to 0 dB over the 500 Hz–4 kHz reference, or absolute dBFS per band.</summary>
public enum RtaDisplayLevelMode
{
    RelativeNormalized,
    AbsoluteDbfsBand
}
