namespace MineLix.Models;

/// <summary>What an exported FIR does in the region; NearIdentity is the zero value.</summary>
public enum FirEffectStatus
{
    NearIdentity,
    PureDelay,
    LatencyTestOnly,
    Meaningful
}
