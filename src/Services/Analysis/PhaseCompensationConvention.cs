namespace MineLix.Services.Analysis;

/// <summary>
/// Phase convention for "delay-compensated" *display-only* phase plots.
/// </summary>
public enum PhaseCompensationConvention
{
    /// <summary>(raw - Δφ_delay)</summary>
    SubtractDelayPhase = -1,

    /// <summary>(raw + Δφ_delay)</summary>
    AddDelayPhase = 1,
}
