namespace MineLix.Models;

/// <summary>Magnitude safety of an auto FIR preview.</summary>
public enum AutoFirMagnitudeSafetyStatus
{
    Safe,
    LabOnly,
    Dangerous
}
