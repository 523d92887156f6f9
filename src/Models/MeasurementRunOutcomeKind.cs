namespace MineLix.Models;

/// <summary>Outcome of a measurement run for its report.</summary>
public enum MeasurementRunOutcomeKind
{
    Done,
    Failed,
    Timeout,
    Cancelled
}
