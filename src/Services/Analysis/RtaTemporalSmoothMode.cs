namespace MineLix.Services.Analysis;

/// <summary>
/// Temporal smoothing mode dùng chung cho RTA realtime.
/// </summary>
public enum RtaTemporalSmoothMode
{
    /// <summary>
    /// Fast, Medium and Slow take 1, 2 and 3 implicitly after None.
    /// </summary>
    None = 0,
    Fast,
    Medium,
    Slow
}
