namespace MineLix.Models;

/// <summary>Predicted phase result of an auto FIR preview in the selected region.</summary>
public enum AutoFirPhasePreviewStatus
{
    Ok,
    Weak,
    AlreadyFlat,
    Failed
}
