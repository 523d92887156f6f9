namespace MineLix.Services.Locked;

/// <summary>Per-pass quality issue codes.</summary>
public enum GalbevelLockedPassIssue
{
    /// <summary>
    /// This is not a flags enum: a value holds one issue, never a combination.
    /// </summary>
    Valid = 0,
    InputTooLow = 1,
    ClippingSuspected = 2,
    RecordedTooShort = 3,
    DeconvolutionWeak = 4,
    Failed = 5
}

/// <summary>Confidence tier for 3-pass aggregate session.</summary>
public enum GalbevelLockedConfidenceLevel
{
    /// <summary>
    /// High is zero, so an unset confidence level reads as High.
    /// </summary>
    High = 0,
    Medium = 1,
    Low = 2
}
