namespace MineLix.Models;

/// <summary>Fractional-octave smoothing of the Noise TF phase chart (display only).</summary>
public enum NoiseTfPhaseChartReadabilityMode
{
    None,
    Oct148,
    Oct124,
    Oct112,
    Oct16
}
