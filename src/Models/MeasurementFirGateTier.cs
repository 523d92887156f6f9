namespace MineLix.Models;

/// <summary>Measurement gate tier for FIR work; Fail is the zero value.</summary>
public enum MeasurementFirGateTier
{
    Fail,
    LabPass,
    OfficialPass
}
