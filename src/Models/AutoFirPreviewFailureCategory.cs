namespace MineLix.Models;

/// <summary>Why an auto FIR preview failed.</summary>
public enum AutoFirPreviewFailureCategory
{
    None,
    StrengthTooLow,
    NoImprovement,
    ResidualTooLarge
}
