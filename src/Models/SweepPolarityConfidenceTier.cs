namespace MineLix.Models;

/// <summary>Confidence of a polarity decision, in rising order; High is another name for Good.</summary>
public enum SweepPolarityConfidenceTier
{
    Insufficient = 0,
    Medium = 1,
    Good = 2,
    High = Good,
    Excellent = 3
}
