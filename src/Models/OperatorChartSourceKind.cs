namespace MineLix.Models;

/// <summary>Which result or live feed the operator chart is showing.</summary>
public enum OperatorChartSourceKind
{
    None,
    SweepResult,
    PinkNoiseResult,
    NoiseTfResult,
    LiveRtaMic
}
