namespace MineLix.Models;

/// <summary>Measurement setup; saved by name.</summary>
public enum MeasurementSetupKind
{
    StandardWasapi,
    SmaartAsioTf,
    Custom
}
