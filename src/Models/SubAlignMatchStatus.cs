namespace MineLix.Models;

/// <summary>
/// Outcome of a FULL/SUB phase-match analysis: aligned (Good), a delay to add, a polarity to
/// check, or too few crossover-band bins to decide.
/// </summary>
public enum SubAlignMatchStatus
{
    InsufficientData,
    Good,
    NeedDelay,
    CheckPolarity
}
