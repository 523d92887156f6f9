namespace MineLix.Models;

/// <summary>
/// Polarity read from a sweep impulse or transfer phase. Positive/NormalPositive are other names
/// for Normal, Negative/InvertedNegative for Inverted, and Unset for Unknown.
/// </summary>
public enum MeasuredPolarityKind
{
    Unknown = 0,
    Unset = Unknown,
    Normal = 1,
    Positive = Normal,
    NormalPositive = Normal,
    Inverted = 2,
    Negative = Inverted,
    InvertedNegative = Inverted,
    /// <summary>Bands or methods disagree.</summary>
    Mixed = 3
}
