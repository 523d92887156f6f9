namespace MineLix.Models;

/// <summary>Polarity status around a crossover.</summary>
public enum SweepPolarityCrossoverStatus
{
    None,
    NotApplicable,
    InsufficientData,
    InPhaseRelative
}
