namespace MineLix.Models;

/// <summary>Action the Smart FIR recommendation offers.</summary>
public enum SmartFirPrimaryAction
{
    None,
    Measure,
    ApplyManualDelay,
    FinePhase,
    SelectRegion,
    AutoFir,
    RetryStrongerFir,
    ExportFir,
    VerifyFir,
    ExportVerifiedPack
}
