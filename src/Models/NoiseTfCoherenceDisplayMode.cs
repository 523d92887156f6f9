namespace MineLix.Models;

/// <summary>Coherence axis scale: γ² (default) or γ.</summary>
public enum NoiseTfCoherenceDisplayMode
{
    Squared,
    Linear
}
