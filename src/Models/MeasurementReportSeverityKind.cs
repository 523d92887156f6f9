namespace MineLix.Models;

/// <summary>Severity of a measurement run report.</summary>
public enum MeasurementReportSeverityKind
{
    Good,
    Warning,
    Bad,
    Failed
}
