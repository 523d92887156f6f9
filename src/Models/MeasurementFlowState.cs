namespace MineLix.Models;

/// <summary>Public state of the measurement flow.</summary>
public enum MeasurementFlowState
{
    Idle,
    Preparing,
    Measuring,
    Finalizing,
    Success,
    Failed
}
