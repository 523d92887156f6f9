namespace MineLix.Models;

/// <summary>What a measurement run is for.</summary>
public enum MeasureRunIntent
{
    None,
    ElectricalLoopbackValidation,
    DspPathValidation,
    AcousticMeasurement
}
