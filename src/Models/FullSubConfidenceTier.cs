namespace MineLix.Models;

/// <summary>Confidence tier of the Full↔Sub phase align, from too little usable phase to trusted.</summary>
public enum FullSubConfidenceTier
{
    Insufficient,
    Low,
    Good,
    Trusted
}
