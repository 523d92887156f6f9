namespace MineLix.Models;

/// <summary>
/// Defines the integrity of an isolated TF sweep capture.
/// </summary>
public enum SweepValidityKind
{
    /// <summary>
    /// Captured successfully and usable.
    /// </summary>
    Valid,

    /// <summary>
    /// Capture is completed but contains non-critical quality warnings. Data is usable with reduced accuracy.
    /// </summary>
    Warning,

    /// <summary>
    /// Capture is rejected and unusable.
    /// </summary>
    Invalid,

    /// <summary>
    /// No analysis has produced a verdict yet.
    /// </summary>
    NoData
}
