/*
 * One stored measurement curve, with its display settings and the capture-time context needed to
 * redraw or compare it later. Magnitude arrays are required and paired by index, while the raw,
 * phase and coherence arrays are optional. Name, color, visibility, profile and role can be set
 * after creation, but the measured data is init-only.
 */
namespace MineLix.Models;

public sealed class MeasurementSnapshot
{
    public Guid Id { get; init; }
    public string Name { get; set; } = "";
    public DateTime TimestampUtc { get; init; }
    public uint ColorArgb { get; set; }
    public bool IsVisible { get; set; } = true;
    public double? DelayMs { get; init; }
    public double? Correlation { get; init; }
    /// <summary>
    /// MagnitudeFrequenciesHz and MagnitudeDb are parallel arrays: element i of each describes the
    /// same point, so both need the same length.
    /// </summary>
    public required double[] MagnitudeFrequenciesHz { get; init; }
    public required double[] MagnitudeDb { get; init; }
    /// <summary>Optional full-density raw magnitude at capture end.</summary>
    public double[]? RawMagnitudeFrequenciesHz { get; init; }
    public double[]? RawMagnitudeDb { get; init; }
    public RtaDisplayResolution? RtaCaptureResolution { get; init; }
    /// <summary>Optional frequency-dependent phase in degrees.</summary>
    public double[]? PhaseFrequenciesHz { get; init; }
    public double[]? PhaseDegrees { get; init; }
    public int RawPointCount { get; init; }
    public int DisplayPointCount { get; init; }
    public SnapshotMeasurementProfile MeasurementProfile { get; set; }
    public SnapshotDisplayRole DisplayRole { get; set; }
    public long? NoiseTfGenerationId { get; init; }
    public long? NoiseTfSessionId { get; init; }
    public long? NoiseTfDisplayRevision { get; init; }
    public string MeasurementMode { get; init; } = "";
    public string PolarityLine { get; init; } = "";
    /// <summary>
    /// The trims and NoiseTf values record state as it was at capture, so later changes to live
    /// settings do not change how this snapshot is read.
    /// </summary>
    public double? MicDigitalTrimDbAtCapture { get; init; }
    public double? RefDigitalTrimDbAtCapture { get; init; }
    public NoiseTfPhaseDisplayMode? NoiseTfPhaseDisplayModeAtCapture { get; init; }
    public double? NoiseTfEffectiveDelayMsAtCapture { get; init; }
    public MineLix.Services.Analysis.PhaseCompensationConvention? NoiseTfLockedPhaseConventionAtCapture { get; init; }
    /// <summary>Coherence γ² per bin (display grid) when available.</summary>
    public double[]? CoherenceGamma2 { get; init; }
    /// <summary>Raw measured phase in degrees.</summary>
    public double[]? RawPhaseDegrees { get; init; }
}
