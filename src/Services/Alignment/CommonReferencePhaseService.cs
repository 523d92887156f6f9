/*
 * Makes independent analysis copies of a MeasurementSnapshot and wraps a payload into the
 * AlignTraceSnapshot that AlignmentValidationService checks. CreateAnalysisCopy clones every array
 * it copies, so later edits to the copy cannot reach the stored snapshot. FromPayload derives the
 * delay, session and data-presence fields from the payload. Its 8-point minimums match those in
 * the validation service.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Alignment;

/// <summary>Submarine analysis copies — immutable snapshots, never mutates stored SPEAKER.</summary>
public static class CommonReferencePhaseService
{
    public static MeasurementSnapshot CreateAnalysisCopy(MeasurementSnapshot source)
    {
        // The phase axis falls back to the magnitude axis when phase frequencies are null or
        // empty, and becomes an empty array when both are empty.
        var freq = source.PhaseFrequenciesHz is { Length: > 0 } pf
            ? (double[])pf.Clone()
            : source.MagnitudeFrequenciesHz.Length > 0
                ? (double[])source.MagnitudeFrequenciesHz.Clone()
                : Array.Empty<double>();

        // Raw phase is preferred over display phase, so the copy's PhaseDegrees holds raw phase
        // whenever it exists; RawPhaseDegrees is also cloned on its own below.
        var rawPhase = source.RawPhaseDegrees is { Length: > 0 } raw
            ? (double[])raw.Clone()
            : source.PhaseDegrees is { Length: > 0 } ? (double[])source.PhaseDegrees.Clone()
            : Array.Empty<double>();

        // MagnitudeFrequenciesHz and MagnitudeDb are cloned without a null check, so the source
        // must have both set. Nullable arrays stay null. Any property not listed here keeps its
        // default in the copy.
        return new MeasurementSnapshot
        {
            Id = source.Id,
            Name = source.Name,
            TimestampUtc = source.TimestampUtc,
            ColorArgb = source.ColorArgb,
            IsVisible = source.IsVisible,
            MeasurementMode = source.MeasurementMode,
            DelayMs = source.DelayMs,
            PolarityLine = source.PolarityLine,
            Correlation = source.Correlation,
            MagnitudeFrequenciesHz = (double[])source.MagnitudeFrequenciesHz.Clone(),
            MagnitudeDb = (double[])source.MagnitudeDb.Clone(),
            RawMagnitudeFrequenciesHz = source.RawMagnitudeFrequenciesHz is { } rf
                ? (double[])rf.Clone()
                : null,
            RawMagnitudeDb = source.RawMagnitudeDb is { } rm ? (double[])rm.Clone() : null,
            RtaCaptureResolution = source.RtaCaptureResolution,
            PhaseFrequenciesHz = freq,
            PhaseDegrees = rawPhase,
            RawPointCount = source.RawPointCount,
            DisplayPointCount = source.DisplayPointCount,
            NoiseTfGenerationId = source.NoiseTfGenerationId,
            NoiseTfSessionId = source.NoiseTfSessionId,
            NoiseTfDisplayRevision = source.NoiseTfDisplayRevision,
            MicDigitalTrimDbAtCapture = source.MicDigitalTrimDbAtCapture,
            RefDigitalTrimDbAtCapture = source.RefDigitalTrimDbAtCapture,
            NoiseTfPhaseDisplayModeAtCapture = source.NoiseTfPhaseDisplayModeAtCapture,
            NoiseTfEffectiveDelayMsAtCapture = source.NoiseTfEffectiveDelayMsAtCapture,
            NoiseTfLockedPhaseConventionAtCapture = source.NoiseTfLockedPhaseConventionAtCapture,
            CoherenceGamma2 = source.CoherenceGamma2 is { } cg ? (double[])cg.Clone() : null,
            RawPhaseDegrees = source.RawPhaseDegrees is { } rp ? (double[])rp.Clone() : null,
            MeasurementProfile = source.MeasurementProfile,
            DisplayRole = source.DisplayRole,
        };
    }

    public static AlignTraceSnapshot FromPayload(
        Guid id,
        string name,
        MeasurementSnapshot payload)
    {
        // The two delays read the same two sources in opposite order, so either one is null only
        // when both are null. Payload is stored as the same reference that was passed in. A null
        // phase array makes ?.Length >= 8 false, not an exception.
        return new AlignTraceSnapshot
        {
            SourceId = id,
            DisplayName = name,
            Payload = payload,
            EffectiveDelayMs = payload.NoiseTfEffectiveDelayMsAtCapture ?? payload.DelayMs,
            FoundOrDelayMs = payload.DelayMs ?? payload.NoiseTfEffectiveDelayMsAtCapture,
            SessionId = payload.NoiseTfSessionId,
            HasPhase = payload.RawPhaseDegrees?.Length >= 8 || payload.PhaseDegrees?.Length >= 8,
            HasMagnitude = payload.MagnitudeDb.Length >= 8 && payload.MagnitudeFrequenciesHz.Length >= 8,
            HasRawPhase = payload.RawPhaseDegrees?.Length >= 8,
        };
    }
}
