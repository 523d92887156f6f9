namespace MineLix.Models;

/// <summary>Phase effect of a FIR found by comparing its phase vector with identity.</summary>
public enum FirPhaseEffectType
{
    LatencyOnly,
    NearIdentity,
    MeaningfulPhaseCorrection
}
