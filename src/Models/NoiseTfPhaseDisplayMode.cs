namespace MineLix.Models;

/// <summary>Noise TF phase shown raw or with the inserted delay compensated.</summary>
public enum NoiseTfPhaseDisplayMode
{
    Raw,
    DelayCompensated
}
