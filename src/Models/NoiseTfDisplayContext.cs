/*
 * Immutable display parameters for one rendering of the noise transfer function: revision, digital
 * trims, phase mode, delay candidates, insertion values, a manual preview offset and a magnitude
 * offset. Required members must be set at creation, while the rest default to zero, false or null.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

public sealed class NoiseTfDisplayContext
{
    public required long DisplayRevision { get; init; }
    public required double MicDigitalTrimDb { get; init; }
    public double RefDigitalTrimDb { get; init; }
    public required NoiseTfPhaseDisplayMode PhaseDisplayMode { get; init; }
    public NoiseTfDelayEstimate? AcceptedCandidate { get; init; }
    public NoiseTfDelayEstimate? FoundEstimate { get; init; }
    public long FoundSessionId { get; init; }
    public double? InsertedDelayMs { get; init; }
    public double FineCorrectionMs { get; init; }
    public double? EffectiveInsertedDelayMs { get; init; }
    public double ManualPreviewOffsetMs { get; init; }
    public double? PhaseCompensationDelayMs { get; init; }
    public bool IsInserted { get; init; }
    public PhaseCompensationConvention? LockedPhaseConvention { get; init; }
    public double MagnitudeYOffsetDb { get; init; }
}
