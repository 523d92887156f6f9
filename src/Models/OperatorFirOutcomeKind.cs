namespace MineLix.Models;

/// <summary>Outcome of the operator auto tap selection.</summary>
public enum OperatorFirOutcomeKind
{
    Meaningful,
    LatencyTestOnly,
    TryNarrowerRegion,
    NoUsefulFir,
    MeasurementWeak
}
