namespace MineLix.Models;

/// <summary>Export mode of the FIR under verification: a stable phase-only official export or a raw (lab) correction.</summary>
public enum FirVerifyExportMode
{
    StablePhaseOnlySafe,
    RawPhaseCorrection
}
