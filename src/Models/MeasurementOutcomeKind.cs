namespace MineLix.Models;

/// <summary>Outcome of the last measurement run.</summary>
public enum MeasurementOutcomeKind
{
    None,
    Success,
    Failed
}
