namespace MineLix.Models;

/// <summary>Phase written by the full-resolution sweep export.</summary>
public enum SmaartFullResolutionPhaseMode
{
    /// <summary>Raw measured phase; the measured delay goes into the metadata.</summary>
    RawPhaseWithDelayMetadata,

    /// <summary>Phase with the measured delay removed; the trace delay is written as 0.</summary>
    DelayCompensatedPhaseZeroTraceDelay
}
