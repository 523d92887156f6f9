namespace MineLix.Models;

/// <summary>Correction mode of a phase FIR, in the order of the export mode combo box.</summary>
public enum PhaseFirExportMode
{
    PhaseOnly,
    MagnitudeAndPhase,
    PhaseOnlySafe
}
