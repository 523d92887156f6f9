using System.Text.Json;
using System.Text.Json.Serialization;
using MineLix.Services.Analysis;

namespace MineLix.Models;

/// <summary>Visible phase axis range for the Noise TF phase chart.</summary>
public readonly record struct NoiseTfPhaseViewportState(double MinimumDeg, double MaximumDeg, bool IsUserZoomed)
{
    /// <summary>
    /// Not clamped, so a reversed pair gives a negative span; the default range spans 360 degrees
    /// (180 - (-180)).
    /// </summary>
    public double SpanDeg => MaximumDeg - MinimumDeg;

    /// <summary>
    /// IsUserZoomed false marks this full-circle range as the unzoomed starting state.
    /// </summary>
    public static NoiseTfPhaseViewportState Default { get; } = new(-180d, 180d, false);
}

/// <summary>Identifies which session, measurement generation and display revision a render belongs to.</summary>
public readonly record struct NoiseTfRenderIdentity(long SessionId, long MeasurementGenerationId, long DisplayRevision);

/// <summary>
/// Immutable after init apart from array contents: the arrays are shared references, so writing
/// into them changes the saved snapshot. Estimate and delay fields stay null when nothing existed
/// at capture.
/// </summary>
public sealed class NoiseTfSnapshot
{
    public required Guid Id { get; init; }
    public required long GenerationId { get; init; }
    public required long SessionId { get; init; }
    public required long DisplayRevision { get; init; }
    public required DateTimeOffset CapturedAt { get; init; }
    public required double[] FrequenciesHz { get; init; }
    public required double[] RawMagnitudeDb { get; init; }
    public required double[] RawPhaseDegrees { get; init; }
    public required double[] Coherence { get; init; }
    public required double CoherenceMean { get; init; }
    public required double MicRawLevelDbfs { get; init; }
    public required double RefRawLevelDbfs { get; init; }
    public required double[] DisplayMagnitudeDb { get; init; }
    public required double[] DisplayPhaseDegrees { get; init; }
    public required double MicDigitalTrimDbAtCapture { get; init; }
    /// <summary>
    /// Not required, unlike the mic trim, so an unset value reads as 0 dB.
    /// </summary>
    public double RefDigitalTrimDbAtCapture { get; init; }
    public required NoiseTfPhaseDisplayMode PhaseDisplayModeAtCapture { get; init; }
    public NoiseTfDelayEstimate? CurrentEstimateAtCapture { get; init; }
    public NoiseTfDelayEstimate? AcceptedCandidateAtCapture { get; init; }
    public NoiseTfDelayEstimate? FoundEstimateAtCapture { get; init; }
    public double? InsertedDelayMsAtCapture { get; init; }
    public double FineCorrectionMsAtCapture { get; init; }
    public double? EffectiveInsertedDelayMsAtCapture { get; init; }
    public PhaseCompensationConvention? LockedPhaseConventionAtCapture { get; init; }

    /// <summary>
    /// Effective delay applied to the REF/SIM row. Backend row-advance/equivalent delay wins,
    /// then the found delay and the accepted candidate —
    /// all frozen from capture time so later session shifts don't alter saved snapshots.
    /// </summary>
    public double? DelayMs =>
        EffectiveInsertedDelayMsAtCapture
        ?? FoundEstimateAtCapture?.DelayMs
        ?? AcceptedCandidateAtCapture?.DelayMs;

    /// <summary>
    /// The fallback order differs from DelayMs. The current estimate counts here but not there, and
    /// the effective inserted delay carries no trust. A snapshot can therefore report a trust while
    /// DelayMs is null, or a DelayMs from a different source than its trust.
    /// </summary>
    public NoiseTfDelayTrust? DelayTrust =>
        FoundEstimateAtCapture?.Trust
        ?? AcceptedCandidateAtCapture?.Trust
        ?? CurrentEstimateAtCapture?.Trust;
}

/// <summary>
/// Raw Noise H1 data for sync + trim. Processing snapshots live in
/// <see cref="NoiseTransferFunctionSnapshot"/>.
/// </summary>
public sealed class NoiseTfUiPayload
{
    /// <summary>
    /// Every property below forwards to Frame and returns the frame's own array instances, so
    /// changes to Frame's arrays show through this payload.
    /// </summary>
    public required NoiseTfFrame Frame { get; init; }

    public long GenerationId => Frame.GenerationId;
    public long SessionId => Frame.SessionId;
    public double[] FrequenciesHz => Frame.FrequenciesHz;
    public double[] MagnitudeDb => Frame.RawMagnitudeDb;
    public double[] PhaseDeg => Frame.RawPhaseDegrees;
    public double[] CoherenceGamma2 => Frame.Coherence;
    public double CoherenceMean => Frame.CoherenceMean;
    public double MicRawDbfs => Frame.MicRawLevelDbfs;
    public double RefRawDbfs => Frame.RefRawLevelDbfs;
    public NoiseTfDelayEstimate DelayEstimate => Frame.CurrentDelayEstimate;
}
