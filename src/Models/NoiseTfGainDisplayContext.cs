/*
 * Subset of refresh parameters used for a gain-only display update, built by
 * NoiseTfDisplayRefreshContext.ToGainContext.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

public sealed class NoiseTfGainDisplayContext
{
    public required long SessionId { get; init; }
    public required long MeasurementGenerationId { get; init; }
    public required long DisplayRevision { get; init; }
    public required double MicDigitalTrimDb { get; init; }
    public required double RefDigitalTrimDb { get; init; }
    public required NoiseTfPhaseDisplayMode PhaseDisplayMode { get; init; }
    public double? EffectiveInsertedDelayMs { get; init; }
    public PhaseCompensationConvention? LockedCompensationSign { get; init; }
    /// <summary>
    /// Always mirrors EffectiveInsertedDelayMs, so no separate compensation delay can be held here.
    /// </summary>
    public double? PhaseCompensationDelayMs => EffectiveInsertedDelayMs;
}
