namespace MineLix.Models;

/// <summary>Why one frequency bin of a sweep is not valid.</summary>
public enum SweepBinInvalidReason
{
    Valid,
    FrequencyOutsideAnalysisBand,
    NonFiniteTransfer,
    SnrTooLow,
    MeasurementPowerTooLow
}
