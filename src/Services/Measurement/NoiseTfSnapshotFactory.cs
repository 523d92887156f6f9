/*
 * Freezes a rendered Noise TF frame into a standalone NoiseTfSnapshot and converts such a snapshot
 * into a generic MeasurementSnapshot for the plot overlay. Create copies every array from the
 * measurement and the rendered display, records the trims, phase mode, delay values and phase
 * convention from the display context, and stamps the current UTC time. ToMeasurementSnapshot
 * copies the arrays again and tags the result with the mode string "Noise TF". IsNoiseTfSnapshot
 * recognises snapshots by that same string.
 */
using MineLix.Models;

namespace MineLix.Services.Measurement;

public static class NoiseTfSnapshotFactory
{
    /// <summary>
    /// Creates a capture-time snapshot from a rendered frame (no reference back to live state).
    /// </summary>
    public static NoiseTfSnapshot Create(NoiseTfDisplayFrame rendered, Guid? id = null)
    {
        // Measured data comes from the frame's Measurement and display settings from its
        // DisplayContext; the current delay estimate is the one field taken from the measurement
        // rather than the context.
        var meas = rendered.Measurement;
        var ctx = rendered.DisplayContext;

        // Arrays are cloned so later writes to the live frame's buffers cannot change the
        // snapshot; the scalar, estimate and candidate fields are assigned directly without Clone.
        return new NoiseTfSnapshot
        {
            Id = id ?? Guid.NewGuid(),
            GenerationId = meas.GenerationId,
            SessionId = meas.SessionId,
            DisplayRevision = ctx.DisplayRevision,
            CapturedAt = DateTimeOffset.UtcNow,

            FrequenciesHz = Clone(meas.FrequenciesHz),
            RawMagnitudeDb = Clone(meas.RawMagnitudeDb),
            RawPhaseDegrees = Clone(meas.RawPhaseDegrees),
            Coherence = Clone(meas.Coherence),
            CoherenceMean = meas.CoherenceMean,
            MicRawLevelDbfs = meas.MicRawLevelDbfs,
            RefRawLevelDbfs = meas.RefRawLevelDbfs,

            DisplayMagnitudeDb = Clone(rendered.DisplayMagnitudeDb),
            DisplayPhaseDegrees = Clone(rendered.DisplayPhaseDegrees),
            MicDigitalTrimDbAtCapture = ctx.MicDigitalTrimDb,
            RefDigitalTrimDbAtCapture = ctx.RefDigitalTrimDb,
            PhaseDisplayModeAtCapture = ctx.PhaseDisplayMode,

            CurrentEstimateAtCapture = meas.CurrentDelayEstimate,
            AcceptedCandidateAtCapture = ctx.AcceptedCandidate,
            FoundEstimateAtCapture = ctx.FoundEstimate,
            InsertedDelayMsAtCapture = ctx.InsertedDelayMs,
            FineCorrectionMsAtCapture = ctx.FineCorrectionMs,
            EffectiveInsertedDelayMsAtCapture = ctx.EffectiveInsertedDelayMs,
            LockedPhaseConventionAtCapture = ctx.LockedPhaseConvention
        };
    }

    /// <summary>Builds a plot-only snapshot for MeasurementViewModel (live noise overlay).</summary>
    public static MeasurementSnapshot ToMeasurementSnapshot(
        NoiseTfSnapshot snap,
        string name,
        uint colorArgb,
        SnapshotMeasurementProfile profile = SnapshotMeasurementProfile.Unknown)
    {
        // The single frequency clone is shared by the magnitude and phase axes of the result,
        // while the raw arrays each get their own copy.
        var displayFreq = Clone(snap.FrequenciesHz);
        var displayMag = Clone(snap.DisplayMagnitudeDb);
        var displayPhase = Clone(snap.DisplayPhaseDegrees);

        // DelayMs comes from the snapshot's own DelayMs property, separately from the captured
        // effective delay recorded below it.
        return new MeasurementSnapshot
        {
            Id = snap.Id,
            Name = name,
            TimestampUtc = snap.CapturedAt.UtcDateTime,
            ColorArgb = colorArgb,
            IsVisible = true,
            MeasurementMode = "Noise TF",
            DelayMs = snap.DelayMs,
            PolarityLine = string.Empty,
            Correlation = snap.CoherenceMean,
            MagnitudeFrequenciesHz = displayFreq,
            MagnitudeDb = displayMag,
            RawMagnitudeFrequenciesHz = Clone(snap.FrequenciesHz),
            RawMagnitudeDb = Clone(snap.RawMagnitudeDb),
            PhaseFrequenciesHz = displayFreq,
            PhaseDegrees = displayPhase,
            RawPointCount = displayFreq.Length,
            DisplayPointCount = displayFreq.Length,
            NoiseTfGenerationId = snap.GenerationId,
            NoiseTfSessionId = snap.SessionId,
            NoiseTfDisplayRevision = snap.DisplayRevision,
            MicDigitalTrimDbAtCapture = snap.MicDigitalTrimDbAtCapture,
            RefDigitalTrimDbAtCapture = snap.RefDigitalTrimDbAtCapture,
            NoiseTfPhaseDisplayModeAtCapture = snap.PhaseDisplayModeAtCapture,
            NoiseTfEffectiveDelayMsAtCapture = snap.EffectiveInsertedDelayMsAtCapture,
            NoiseTfLockedPhaseConventionAtCapture = snap.LockedPhaseConventionAtCapture,
            CoherenceGamma2 = Clone(snap.Coherence),
            RawPhaseDegrees = Clone(snap.RawPhaseDegrees),
            MeasurementProfile = profile,
            DisplayRole = SnapshotDisplayRole.None
        };
    }

    /// <summary>
    /// Ordinal match against the literal set in ToMeasurementSnapshot; the two strings must stay
    /// identical for snapshots to be recognised.
    /// </summary>
    public static bool IsNoiseTfSnapshot(MeasurementSnapshot snapshot) =>
        string.Equals(snapshot.MeasurementMode, "Noise TF", StringComparison.Ordinal);

    /// <summary>
    /// A null source throws here, since source.Length is read before copying.
    /// </summary>
    private static double[] Clone(double[] source)
    {
        var clone = new double[source.Length];
        Array.Copy(source, clone, source.Length);
        return clone;
    }
}
