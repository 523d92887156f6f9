/*
 * Parameters for one display refresh, keyed by session, measurement generation and display
 * revision.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

public sealed class NoiseTfDisplayRefreshContext
{
    public required long DisplayRevision { get; init; }
    public required long SessionId { get; init; }
    public long MeasurementGenerationId { get; init; }
    public required double MicDigitalTrimDb { get; init; }
    public required double RefDigitalTrimDb { get; init; }
    public required NoiseTfPhaseDisplayMode PhaseDisplayMode { get; init; }
    public double? EffectiveInsertedDelayMs { get; init; }
    public double ManualPreviewOffsetMs { get; init; }
    public PhaseCompensationConvention? LockedCompensationSign { get; init; }
    public double? PhaseCompensationDelayMs { get; init; }
    public bool IsGainOnlyRefresh { get; init; }

    /// <summary>
    /// ManualPreviewOffsetMs, PhaseCompensationDelayMs and IsGainOnlyRefresh are not copied. The
    /// gain context derives its PhaseCompensationDelayMs from EffectiveInsertedDelayMs, so a
    /// different compensation delay set here does not reach it.
    /// </summary>
    public NoiseTfGainDisplayContext ToGainContext() => new()
    {
        SessionId = SessionId,
        MeasurementGenerationId = MeasurementGenerationId,
        DisplayRevision = DisplayRevision,
        MicDigitalTrimDb = MicDigitalTrimDb,
        RefDigitalTrimDb = RefDigitalTrimDb,
        PhaseDisplayMode = PhaseDisplayMode,
        EffectiveInsertedDelayMs = EffectiveInsertedDelayMs,
        LockedCompensationSign = LockedCompensationSign,
    };
}
