/*
 * Turns a raw Noise TF measurement frame into the arrays and labels a plot binds to, leaving the
 * measurement itself untouched. CaptureRefreshContext snapshots the trim and delay settings, and
 * Build runs a fixed chain: magnitude trim and optional log smoothing, delay compensation and
 * polarity handling of phase, source-band detection, one of two phase-blanking paths, optional
 * phase smoothing, then magnitude and coherence blanking. The phase display state in the build
 * options is the only thing carried across calls; the source tracker and comfort pipeline update
 * it, and a source change clears its render caches.
 */
using System;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Display;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Prepares Noise TF display arrays before plot / UI bind.</summary>
public static partial class NoiseTfDisplayFrameBuilder
{
    /// <summary>
    /// Both trims are clamped before they are stored. The compensation delay is the acoustic
    /// inserted delay plus the manual offset clamped to ±100 ms, so 2.5 ms + 0.3 ms gives 2.8 ms.
    /// With no finite acoustic delay it is the offset alone, or null when the offset is zero. A
    /// null insert convention locks to AddDelayPhase.
    /// </summary>
    public static NoiseTfDisplayRefreshContext CaptureRefreshContext(
        long displayRevision,
        long sessionId,
        double micDigitalTrimDb,
        double refDigitalTrimDb,
        NoiseTfDelayState delayState,
        long measurementGenerationId = 0,
        bool isGainOnlyRefresh = false,
        double manualPreviewOffsetMs = 0.0)
    {
        return new NoiseTfDisplayRefreshContext
        {
            DisplayRevision = displayRevision,
            SessionId = sessionId,
            MeasurementGenerationId = measurementGenerationId,
            MicDigitalTrimDb = NoiseTfMicDigitalTrimPolicy.ClampTrimDb(micDigitalTrimDb),
            RefDigitalTrimDb = NoiseTfMicDigitalTrimPolicy.ClampTrimDb(refDigitalTrimDb),
            PhaseDisplayMode = delayState.PhaseDisplayMode,
            EffectiveInsertedDelayMs = delayState.EffectiveInsertedDelayMs,
            ManualPreviewOffsetMs = manualPreviewOffsetMs,
            PhaseCompensationDelayMs = NoiseTfManualPhasePreviewPolicy.ResolveDisplayDelayMs(
                delayState.EffectiveInsertedDelayMs,
                manualPreviewOffsetMs),
            LockedCompensationSign = NoiseTfManualPhasePreviewPolicy.ResolveLockedConvention(delayState.InsertConvention),
            IsGainOnlyRefresh = isGainOnlyRefresh
        };
    }

    /// <summary>
    /// Builds a refresh context with session id 0 and default generation, gain-only flag and manual
    /// offset, then passes it and the same delay state through FromRefresh.
    /// </summary>
    public static NoiseTfDisplayContext CaptureContext(
        long displayRevision,
        double micDigitalTrimDb,
        NoiseTfDelayState delayState,
        double refDigitalTrimDb = 0.0)
    {
        return FromRefresh(
            CaptureRefreshContext(displayRevision, 0, micDigitalTrimDb, refDigitalTrimDb, delayState),
            delayState);
    }

    public static NoiseTfDisplayFrame Build(
        NoiseTfFrame measurement,
        NoiseTfDisplayContext displayContext,
        double coherenceBlankingThreshold = 0.65,
        bool blankMagnitudeByCoherence = false,
        bool blankPhaseByCoherence = false,
        NoiseTfCoherenceDisplayMode coherenceDisplayMode = NoiseTfCoherenceDisplayMode.Squared,
        double magnitudeSmoothingHalfWidthOct = 0.0,
        double? phaseSmoothingHalfWidthOct = null,
        NoiseTfPhaseDisplayBuildOptions? phaseDisplayOptions = null)
    {
        // Every later step indexes these four arrays by the same bin, so their lengths must match.
        if (!NoiseTfCoherenceDisplayPolicy.ArraysAligned(
                measurement.FrequenciesHz,
                measurement.RawMagnitudeDb,
                measurement.RawPhaseDegrees,
                measurement.Coherence))
        {
            throw new ArgumentException("Noise TF display frame requires matching Frequencies/Magnitude/Phase/Coherence lengths.");
        }

        var displayMag = NoiseTfMicDigitalTrimPolicy.ApplyTfMagnitudeTrim(
            measurement.RawMagnitudeDb,
            displayContext.MicDigitalTrimDb,
            displayContext.RefDigitalTrimDb);
        if (magnitudeSmoothingHalfWidthOct > 0.0)
        {
            displayMag = MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(
                measurement.FrequenciesHz,
                displayMag,
                magnitudeSmoothingHalfWidthOct);
        }

        // An explicit compensation delay, such as the manual preview result, wins over the
        // inserted delay. If both are null, the phase builder gets no delay. With no locked
        // convention, the sign defaults to AddDelayPhase.
        var compensationDelayMs = displayContext.PhaseCompensationDelayMs ?? displayContext.EffectiveInsertedDelayMs;
        var lockedSign = displayContext.LockedPhaseConvention ?? PhaseCompensationConvention.AddDelayPhase;
        var displayPhase = NoiseTfPhaseDisplayBuilder.BuildDisplayedPhaseDegrees(
            measurement.FrequenciesHz,
            measurement.RawPhaseDegrees,
            compensationDelayMs,
            lockedSign);

        // Polarity handling is told a delay is applied only when that delay is present and finite.
        // Its phase replaces the compensated phase for every later step, and its inversion flag,
        // viewport and badge go straight into the frame.
        var polarityDisplay = NoiseTfPhasePolarityDisplay.Apply(
            measurement.FrequenciesHz,
            displayPhase,
            measurement.Coherence,
            compensationDelayMs.HasValue && double.IsFinite(compensationDelayMs.Value),
            NoiseTfPhaseViewSpanMode.Span360,
            autoExpand: true,
            displayState: phaseDisplayOptions?.State);
        displayPhase = polarityDisplay.DisplayPhaseDegrees;

        var refClip = NoiseTfPhaseTraceVisibilityPolicy.IsLevelClipping(measurement.RefRawLevelDbfs);
        var micClip = NoiseTfPhaseTraceVisibilityPolicy.IsLevelClipping(measurement.MicRawLevelDbfs);
        // Either channel clipping flags the whole frame; the comfort path gets this combined flag,
        // while the simpler blanking path gets both flags separately.
        var clipping = refClip || micClip;

        var phaseSeriesOpacity = 1.0;
        var phaseStatus = "";

        // Without phase display state, the band stays at 30–180 Hz and the stable kind stays
        // Unknown, so only the current detection can mark the source as low-frequency.
        var bandDetection = PhaseDisplayActiveBandDetector.Detect(measurement.FrequenciesHz, displayMag);
        var sourceChanged = false;
        var stableKind = PhaseDisplaySourceKind.Unknown;
        var stableLo = 30.0;
        var stableHi = 180.0;
        var phaseState = phaseDisplayOptions?.State;
        if (phaseState != null)
        {
            var update = PhaseDisplaySourceTracker.Update(phaseState, bandDetection, phaseDisplayOptions!.NowTicks);
            sourceChanged = update.SourceChanged;
            stableKind = update.StableKind;
            stableLo = update.StableLoHz;
            stableHi = update.StableHiHz;
            // Cached render data belongs to the old source. Clearing it here, before either
            // blanking path runs, keeps stale holds from carrying over.
            if (sourceChanged)
            {
                var preferBroadband = update.StableKind == PhaseDisplaySourceKind.Broadband;
                phaseState.ResetRenderCachesForSourceChange(preferBroadband);
            }
        }

        // A stable low-frequency verdict counts first; the current detection is used only while
        // the tracker is unsettled, and then it also supplies the band edges.
        var sourceIsLf = stableKind == PhaseDisplaySourceKind.LfLimited
                         || (stableKind == PhaseDisplaySourceKind.Unknown
                             && bandDetection.Kind == PhaseDisplaySourceKind.LfLimited);
        if (sourceIsLf && stableKind == PhaseDisplaySourceKind.Unknown)
        {
            stableLo = bandDetection.LoHz;
            stableHi = bandDetection.HiHz;
        }

        var bypassComfortBlanking = sourceIsLf;
        // Replaces the band with the find band: the low edge is at least 20 Hz, and the high edge
        // is at least 180 Hz and at most 250 Hz. A find band of 40–120 Hz gives 40–180 Hz, while
        // 300–400 Hz gives 300–250 Hz and falls back to 30–180 Hz.
        if (sourceIsLf && phaseDisplayOptions is { PreferSubFindBandDisplay: true })
        {
            var options = phaseDisplayOptions!;
            stableLo = Math.Max(20.0, Math.Min(options.FindBandLoHz, options.FindBandHiHz));
            stableHi = Math.Max(options.FindBandHiHz, 180.0);
            stableHi = Math.Min(250.0, stableHi);
            if (stableHi <= stableLo)
            {
                stableLo = 30.0;
                stableHi = 180.0;
            }
        }

        // The comfort pipeline needs state to hold its history and also requires coherence phase
        // blanking to be on.
        var useComfortPipeline = phaseDisplayOptions is { UseComfortPipeline: true, State: not null }
                                 && blankPhaseByCoherence;

        if (useComfortPipeline)
        {
            var options = phaseDisplayOptions!;
            // Low-frequency sources skip the pipeline's visual smoothing and run in sub-find-band
            // mode.
            var comfortResult = MineLix.Services.Display.NoiseTfPhaseDisplayPipeline.Apply(
                options.State!,
                measurement.FrequenciesHz,
                displayMag,
                measurement.Coherence,
                displayPhase,
                options.Comfort,
                sourceIsLf,
                stableLo,
                stableHi,
                clipping,
                options.NowTicks,
                applyVisualSmoothing: !sourceIsLf,
                subFindBandMode: bypassComfortBlanking);
            phaseSeriesOpacity = comfortResult.SeriesOpacity;
            // For low-frequency sources the pipeline's status is used as is, even when empty; for
            // broadband sources an empty status becomes a hold message.
            phaseStatus = sourceIsLf
                ? comfortResult.StatusLine
                : string.IsNullOrEmpty(comfortResult.StatusLine)
                    ? "Phase visible (broadband · hold)"
                    : comfortResult.StatusLine;
            if (sourceChanged)
            {
                phaseStatus += " · source reset";
            }
        }
        else if (blankPhaseByCoherence)
        {
            // Stateless path: the coherence threshold and the per-channel clip flags drive the
            // blanking here, and the status names only a broadband stable source.
            NoiseTfCoherenceDisplayPolicy.ApplySmaartPhaseBlanking(
                measurement.FrequenciesHz,
                displayMag,
                measurement.Coherence,
                displayPhase,
                coherenceBlankingThreshold,
                refClipping: refClip,
                micClipping: micClip);
            phaseStatus = stableKind == PhaseDisplaySourceKind.Broadband
                ? "Phase visible (broadband)"
                : "";
            if (sourceChanged)
            {
                phaseStatus = string.IsNullOrEmpty(phaseStatus)
                    ? "Phase display reset for new source"
                    : phaseStatus + " · source reset";
            }
        }

        var outSmooth = phaseSmoothingHalfWidthOct ?? 0.0;
        // Low-frequency phase from the comfort pipeline skips the final octave smoothing.
        // Otherwise that smoothing runs on the already blanked phase, with magnitude passed
        // alongside.
        var skipOutPhaseSmoothing = useComfortPipeline && sourceIsLf;
        if (!skipOutPhaseSmoothing && outSmooth > 0.0)
        {
            displayPhase = OctaveSmoothingHelper.SmoothComplexTfPhaseDegrees(
                measurement.FrequenciesHz,
                displayMag,
                displayPhase,
                outSmooth);
        }

        // Phase blanking is off because phase was handled above, so its output is discarded. This
        // call yields the magnitude, blanked by coherence only when requested, plus the squared
        // coherence display values.
        NoiseTfCoherenceDisplayPolicy.ApplyBlanking(
            measurement.FrequenciesHz,
            measurement.Coherence,
            displayMag,
            displayPhase,
            coherenceBlankingThreshold,
            blankMagnitudeByCoherence,
            blankPhase: false,
            out var outMag,
            out _,
            out var baseCoherence);

        // Any other mode rebuilds the coherence display values from the raw coherence, replacing
        // the squared values.
        if (coherenceDisplayMode != NoiseTfCoherenceDisplayMode.Squared)
        {
            baseCoherence = NoiseTfCoherenceDisplayPolicy.BuildDisplayValues(
                measurement.Coherence,
                coherenceDisplayMode);
        }

        return new NoiseTfDisplayFrame
        {
            Measurement = measurement,
            DisplayContext = displayContext,
            DisplayMagnitudeDb = outMag,
            DisplayPhaseDegrees = displayPhase,
            CoherenceDisplay = baseCoherence,
            InvertedPhasePresentation = polarityDisplay.InvertedPresentation,
            SuggestedPhaseViewport = polarityDisplay.SuggestedViewport,
            PhaseAutoViewBadge = polarityDisplay.AutoViewBadge,
            PhaseSeriesOpacity = phaseSeriesOpacity,
            PhaseDisplayStatusLine = phaseStatus
        };
    }

    /// <summary>
    /// Converts the refresh snapshot with FromRefresh, passing the optional delay state as
    /// metadata, then runs the main build with the same options.
    /// </summary>
    public static NoiseTfDisplayFrame Build(
        NoiseTfFrame measurement,
        NoiseTfDisplayRefreshContext refresh,
        NoiseTfDelayState? delayStateForMetadata = null,
        double coherenceBlankingThreshold = 0.65,
        bool blankMagnitudeByCoherence = false,
        bool blankPhaseByCoherence = false,
        NoiseTfCoherenceDisplayMode coherenceDisplayMode = NoiseTfCoherenceDisplayMode.Squared,
        double magnitudeSmoothingHalfWidthOct = 0.0,
        double? phaseSmoothingHalfWidthOct = null,
        NoiseTfPhaseDisplayBuildOptions? phaseDisplayOptions = null)
    {
        var context = FromRefresh(refresh, delayStateForMetadata);
        return Build(
            measurement,
            context,
            coherenceBlankingThreshold,
            blankMagnitudeByCoherence,
            blankPhaseByCoherence,
            coherenceDisplayMode,
            magnitudeSmoothingHalfWidthOct,
            phaseSmoothingHalfWidthOct,
            phaseDisplayOptions);
    }
}
