namespace MineLix.Models;

/// <summary>Magnitude safety badge shown for a FIR (same grades as AutoFirMagnitudeSafetyStatus).</summary>
public enum FirMagnitudeSafetyBadge
{
    Safe,
    LabOnly,
    Dangerous
}
