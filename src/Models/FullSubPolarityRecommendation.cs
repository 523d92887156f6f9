namespace MineLix.Models;

/// <summary>Polarity advice of the cycle-aware Full↔Sub phase align.</summary>
public enum FullSubPolarityRecommendation
{
    Keep,
    CheckInvert,
    Uncertain
}
