namespace MineLix.Models;

/// <summary>How strictly the Noise TF phase trace is blanked on weak bins.</summary>
public enum NoiseTfPhaseDisplayComfort
{
    Strict,
    Balanced,
    Relaxed
}
