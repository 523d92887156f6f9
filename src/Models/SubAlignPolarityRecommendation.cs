namespace MineLix.Models;

/// <summary>Polarity the FULL/SUB alignment recommends for the sub.</summary>
public enum SubAlignPolarityRecommendation
{
    Normal,
    InvertSub
}
