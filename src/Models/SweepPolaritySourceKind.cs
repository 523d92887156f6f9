namespace MineLix.Models;

/// <summary>Which evidence decided a sweep polarity.</summary>
public enum SweepPolaritySourceKind
{
    Unknown,
    DirectIr,
    IrAndPhase,
    PhaseFallback,
    DirectIrConflict,
    Insufficient
}
