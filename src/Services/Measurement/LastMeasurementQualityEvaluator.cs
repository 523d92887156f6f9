/*
 * Grades the last sweep measurement as Pass, Warning or Fail from REF and MIC peak/RMS levels, the
 * sample count, the alignment correlation and a filtered-DUT trust check. EvaluateFromCapture
 * classifies the raw capture levels into fallback bands and hands them to Evaluate. Evaluate
 * resolves dBFS levels from diagnostics, the sweep result or the capture snapshot, then runs an
 * ordered chain of gates in which the first gate that trips decides the outcome. Build creates
 * each snapshot, and Finish logs it before it is returned. ApplyAnalysisFailure is a separate step
 * that rewrites an already built snapshot when sweep analysis itself failed.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

/// <summary>
/// Classifies the last sweep using USB REF vs MIC from <see cref="SweepMeasurementResult"/> when
/// diagnostics were skipped (same thresholds as post-analysis correlation diagnostics).
/// </summary>
public static class LastMeasurementQualityEvaluator
{
    /// <summary>
    /// Correlation cutoff passed to AlignmentCorrelationSemantics.IsDelayStrengthBelow; the
    /// delay-strength-low flag it produces leads to a Warning and clears usableForTrusted in
    /// Finish.
    /// </summary>
    private const double DelayStrengthWarningThreshold = 0.2;
    /// <summary>Minimum samples in the analysis tail (inclusive). Shorter non-empty captures are invalid evidence.</summary>
    private const int MinUsedSampleCount = 1024;

    /// <summary>
    /// When captureSnapshot is null or unsuccessful, the fallback bands come from the result's
    /// linear levels, so result must then be non-null or the null-forgiving dereference throws.
    /// </summary>
    public static LastMeasurementQualitySnapshot? EvaluateFromCapture(
        bool refMeterIsInternal,
        SweepMeasurementResult? result,
        SweepCorrelationDiagnostics? diagnostics,
        SweepCaptureLevelSnapshot? captureSnapshot,
        PhaseRegionBounds? selectedRegion = null)
    {
        // A successful capture snapshot takes priority over the result for these fallback bands,
        // which is the reverse of ResolveLevels, where diagnostics and then the result come first.
        var captureRef = captureSnapshot is { Success: true }
            ? ClassifyLinear(captureSnapshot.RefRmsLinear, captureSnapshot.RefPeakLinear)
            : ClassifyLinear(result!.RefRmsLinear, result.RefPeakLinear);
        var captureMic = captureSnapshot is { Success: true }
            ? ClassifyLinear(captureSnapshot.MicRmsLinear, captureSnapshot.MicPeakLinear)
            : ClassifyLinear(result!.MicRmsLinear, result.MicPeakLinear);

        // The two bands computed here are used only as fallbacks by ClassifyFromCapture, when the
        // resolved dBFS levels are not finite.
        return Evaluate(new EvaluateInput(
            refMeterIsInternal,
            result,
            diagnostics,
            captureSnapshot,
            captureRef,
            captureMic,
            selectedRegion));
    }

    /// <summary>
    /// Turns linear RMS into dBFS before cold classification, while the peak stays linear. For
    /// example, RMS 0.1 gives -20 dBFS.
    /// </summary>
    private static LiveSignalBand ClassifyLinear(double rmsLinear, double peakLinear)
    {
        // A NaN RMS passes the <= 0 test, so the IsFinite check is what routes it, along with
        // infinities, zero and negatives, to NoSignal.
        if (rmsLinear <= 0 || !double.IsFinite(rmsLinear))
        {
            return LiveSignalBand.NoSignal;
        }

        return LiveSignalClassifier.ClassifyCold(
            20.0 * Math.Log10(rmsLinear),
            (float)peakLinear);
    }

    /// <summary>
    /// Gates run in a fixed order: short capture, clip, REF hard fail, MIC hard fail, lab level,
    /// official level / delay strength / MIC warning, filtered-DUT trust, then Pass. Reordering
    /// them changes which reason the user sees when several problems occur together.
    /// </summary>
    public static LastMeasurementQualitySnapshot Evaluate(EvaluateInput input)
    {
        // Levels may be NaN when no source succeeded. NaN levels fall back to the capture bands in
        // ClassifyFromCapture, and their behaviour in the later gates depends on the helper
        // methods.
        var (refPeakDbfs, refRmsDbfs, micPeakDbfs, micRmsDbfs, usedSamples) =
            ResolveLevels(input);

        // An internal REF meter is never measured here and is always reported as Good.
        var refBand = input.RefMeterIsInternal
            ? LiveSignalBand.Good
            : ClassifyFromCapture(refPeakDbfs, refRmsDbfs, input.CaptureRefBand);
        var micBand = ClassifyFromCapture(micPeakDbfs, micRmsDbfs, input.CaptureMicBand);

        // The sub-band context depends on the selected region, the result and the broadband MIC
        // band. When it is in sub mode, the MIC gating below uses in-band levels instead of
        // broadband ones.
        var subContext = SubLowBandQualityGateHelper.ResolveContext(input.Result, input.SelectedRegion, micBand);
        var usesSubLowBand = subContext.IsSubMode;

        SubLowBandQualityGateHelper.BandLevelMetrics? subMetrics = null;
        var gateMicBand = micBand;
        var gateRefBand = refBand;
        // Defaults to 0 when there is no result. Without a result, delayStrengthLow is forced
        // false below anyway.
        var effectiveCorrelation = input.Result?.AlignmentCorrelation ?? 0;

        // Only the MIC band and the correlation are replaced in sub mode; gateRefBand stays the
        // broadband REF band.
        if (usesSubLowBand && input.Result is { } subResult)
        {
            subMetrics = SubLowBandQualityGateHelper.ComputeBandMetrics(
                subResult,
                subContext,
                refPeakDbfs,
                refRmsDbfs,
                micPeakDbfs,
                micRmsDbfs,
                effectiveCorrelation);
            gateMicBand = SubLowBandQualityGateHelper.ClassifyMicBandForSub(subMetrics);
            effectiveCorrelation = subMetrics.EffectiveAlignmentCorrelation;
        }

        // REF clipping is checked only for an external REF meter; with an internal REF, refClip is
        // always false.
        var refClip = !input.RefMeterIsInternal && MeasurementLevelTrustHelper.IsClip(refPeakDbfs);
        // In sub mode the MIC clip test uses the band peak, so broadband content outside the sub
        // band does not count as clipping.
        var micClip = MeasurementLevelTrustHelper.IsClip(usesSubLowBand && subMetrics != null ? subMetrics.MicBandPeakDbfs : micPeakDbfs);
        // Delay strength can only be low when a result exists, because the correlation comes from
        // the result or the sub metrics.
        var delayStrengthLow = input.Result != null
            && AlignmentCorrelationSemantics.IsDelayStrengthBelow(
                effectiveCorrelation,
                DelayStrengthWarningThreshold);

        // A count of 0 means unknown, not short, and skips this gate. For example, 500 samples
        // fails here, while 0 and 1024 go on to the next gates.
        if (usedSamples > 0 && usedSamples < MinUsedSampleCount)
        {
            var shortSummary = new MeasurementCaptureLevelDiagnosticsHelper.GateSummary(
                MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.Both,
                MeasurementCaptureLevelDiagnosticsHelper.GateReason.Missing);

            return Finish(
                input,
                usesSubLowBand,
                subMetrics,
                micRmsDbfs,
                delayStrengthLow,
                effectiveCorrelation,
                new MeasurementCaptureLevelDiagnosticsHelper.ChannelGate(true, false, MeasurementCaptureLevelDiagnosticsHelper.GateReason.Missing),
                new MeasurementCaptureLevelDiagnosticsHelper.ChannelGate(true, false, MeasurementCaptureLevelDiagnosticsHelper.GateReason.Missing),
                shortSummary,
                Build(
                    LastMeasurementQualityKind.Fail,
                    input.RefMeterIsInternal,
                    gateRefBand,
                    gateMicBand,
                    refPeakDbfs,
                    refRmsDbfs,
                    micPeakDbfs,
                    micRmsDbfs,
                    effectiveCorrelation,
                    refClip,
                    micClip,
                    usedSamples,
                    usesSubLowBand,
                    "capture too short.",
                    allowComplete: false,
                    allowSuggestEq: false));
        }

        // Gate levels are the sub-band MIC levels in sub mode and broadband otherwise. Build still
        // records the broadband MIC levels, so the snapshot shows broadband figures even when
        // gating used band figures.
        var gateMicPeakDbfs = usesSubLowBand && subMetrics != null ? subMetrics.MicBandPeakDbfs : micPeakDbfs;
        var gateMicRmsDbfs = usesSubLowBand && subMetrics != null ? subMetrics.MicBandRmsDbfs : micRmsDbfs;
        var micPeakGate = MeasurementCaptureLevelDiagnosticsHelper.EvaluateMicPeak(gateMicPeakDbfs);
        // With an internal REF, the REF gate is a fixed gate with reason None, so it cannot
        // hard-fail below.
        var refPeakGate = input.RefMeterIsInternal
            ? new MeasurementCaptureLevelDiagnosticsHelper.ChannelGate(false, false, MeasurementCaptureLevelDiagnosticsHelper.GateReason.None)
            : MeasurementCaptureLevelDiagnosticsHelper.EvaluateRefPeak(refPeakDbfs, refRmsDbfs);

        // Clipping on either channel fails before any level-range gate, so a clipped capture never
        // shows a low-level reason.
        if (refClip || micClip)
        {
            var clipSummary = refClip && micClip
                ? new MeasurementCaptureLevelDiagnosticsHelper.GateSummary(
                    MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.Both,
                    MeasurementCaptureLevelDiagnosticsHelper.GateReason.Clip)
                : refClip
                    ? new MeasurementCaptureLevelDiagnosticsHelper.GateSummary(
                        MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.Ref,
                        MeasurementCaptureLevelDiagnosticsHelper.GateReason.Clip)
                    : new MeasurementCaptureLevelDiagnosticsHelper.GateSummary(
                        MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.Mic,
                        MeasurementCaptureLevelDiagnosticsHelper.GateReason.Clip);

            // When both channels clip, the message is a fixed line without the detail text. When
            // only one clips, the detail message is appended, built from the clip summary and both
            // channel gates.
            var failReason = refClip && micClip
                ? "REF and MIC clipped during capture."
                : refClip
                    ? "REF clipped during capture. " + MeasurementCaptureLevelDiagnosticsHelper.BuildInvalidDetailMessage(
                        refPeakDbfs, refRmsDbfs, gateMicPeakDbfs, gateMicRmsDbfs, input.RefMeterIsInternal, clipSummary, micPeakGate, refPeakGate)
                    : "MIC clipped during capture. " + MeasurementCaptureLevelDiagnosticsHelper.BuildInvalidDetailMessage(
                        refPeakDbfs, refRmsDbfs, gateMicPeakDbfs, gateMicRmsDbfs, input.RefMeterIsInternal, clipSummary, micPeakGate, refPeakGate);

            return Finish(
                input,
                usesSubLowBand,
                subMetrics,
                micRmsDbfs,
                delayStrengthLow,
                effectiveCorrelation,
                micPeakGate,
                refPeakGate,
                clipSummary,
                Build(
                    LastMeasurementQualityKind.Fail,
                    input.RefMeterIsInternal,
                    gateRefBand,
                    gateMicBand,
                    refPeakDbfs,
                    refRmsDbfs,
                    micPeakDbfs,
                    micRmsDbfs,
                    effectiveCorrelation,
                    refClip,
                    micClip,
                    usedSamples,
                    usesSubLowBand,
                    failReason,
                    allowComplete: false,
                    allowSuggestEq: false));
        }

        // The internal-REF check repeats the fixed gate above; REF hard failures are checked
        // before MIC hard failures, so REF wins when both fail.
        if (!input.RefMeterIsInternal && refPeakGate.IsHardFail)
        {
            var refSummary = MeasurementCaptureLevelDiagnosticsHelper.ResolveGateSummary(micPeakGate, refPeakGate, input.RefMeterIsInternal);
            return Finish(
                input,
                usesSubLowBand,
                subMetrics,
                micRmsDbfs,
                delayStrengthLow,
                effectiveCorrelation,
                micPeakGate,
                refPeakGate,
                refSummary,
                Build(
                    LastMeasurementQualityKind.Fail,
                    input.RefMeterIsInternal,
                    gateRefBand,
                    gateMicBand,
                    refPeakDbfs,
                    refRmsDbfs,
                    micPeakDbfs,
                    micRmsDbfs,
                    effectiveCorrelation,
                    refClip,
                    micClip,
                    usedSamples,
                    usesSubLowBand,
                    MeasurementCaptureLevelDiagnosticsHelper.BuildInvalidDetailMessage(
                        refPeakDbfs, refRmsDbfs, gateMicPeakDbfs, gateMicRmsDbfs, input.RefMeterIsInternal, refSummary, micPeakGate, refPeakGate),
                    allowComplete: false,
                    allowSuggestEq: false));
        }

        // In sub mode the MIC fail text is the low-MIC warning for the band peak, prefixed with
        // the SUB band note, rather than the general invalid-detail message.
        if (micPeakGate.IsHardFail)
        {
            var micSummary = MeasurementCaptureLevelDiagnosticsHelper.ResolveGateSummary(micPeakGate, refPeakGate, input.RefMeterIsInternal);
            // gateMicPeakDbfs is the band peak here, so the message reports the in-band level that
            // tripped the gate.
            var micFailReason = usesSubLowBand
                ? "MIC low inside SUB band — " + MeasurementCaptureLevelDiagnosticsHelper.BuildMicLowWarningMessage(gateMicPeakDbfs)
                : MeasurementCaptureLevelDiagnosticsHelper.BuildInvalidDetailMessage(
                    refPeakDbfs, refRmsDbfs, gateMicPeakDbfs, gateMicRmsDbfs, input.RefMeterIsInternal, micSummary, micPeakGate, refPeakGate);

            return Finish(
                input,
                usesSubLowBand,
                subMetrics,
                micRmsDbfs,
                delayStrengthLow,
                effectiveCorrelation,
                micPeakGate,
                refPeakGate,
                micSummary,
                Build(
                    LastMeasurementQualityKind.Fail,
                    input.RefMeterIsInternal,
                    gateRefBand,
                    gateMicBand,
                    refPeakDbfs,
                    refRmsDbfs,
                    micPeakDbfs,
                    micRmsDbfs,
                    effectiveCorrelation,
                    refClip,
                    micClip,
                    usedSamples,
                    usesSubLowBand,
                    micFailReason,
                    allowComplete: false,
                    allowSuggestEq: false));
        }

        // For an internal REF, only the MIC gate levels decide the official range; for an external
        // REF, both REF and MIC levels are checked.
        var levelOfficialOk = input.RefMeterIsInternal
            ? MeasurementLevelTrustHelper.IsLevelOkForTrusted(gateMicPeakDbfs, gateMicRmsDbfs)
            : MeasurementLevelTrustHelper.IsLevelOfficialOk(refPeakDbfs, refRmsDbfs, gateMicPeakDbfs, gateMicRmsDbfs);

        // Lab-level acceptance for REF is automatic with an internal meter; the MIC part is
        // checked separately on the gate peak.
        var levelLabOk = input.RefMeterIsInternal ||
                         MeasurementLevelTrustHelper.IsLevelOkForLab(refPeakDbfs, refRmsDbfs);
        var micPeakLabOk = MeasurementCaptureLevelDiagnosticsHelper.IsMicPeakLabOk(gateMicPeakDbfs);
        var levelsLabOk = levelLabOk && micPeakLabOk;

        // Sub-band spectrum evidence lets a sub-mode capture skip the lab-level failure below even
        // when lab levels are out of range. It is never true outside sub mode.
        var bandHasSpectrumEvidence = usesSubLowBand
                                      && subMetrics != null
                                      && SubLowBandQualityGateHelper.HasSubBandSpectrumEvidence(subMetrics);

        // Reaching this point means no hard failures occurred, so this gate fails only captures
        // whose levels are outside the lab range and that have no sub-band evidence.
        if (!levelsLabOk && !bandHasSpectrumEvidence)
        {
            var labSummary = MeasurementCaptureLevelDiagnosticsHelper.ResolveGateSummary(micPeakGate, refPeakGate, input.RefMeterIsInternal);
            return Finish(
                input,
                usesSubLowBand,
                subMetrics,
                micRmsDbfs,
                delayStrengthLow,
                effectiveCorrelation,
                micPeakGate,
                refPeakGate,
                labSummary,
                Build(
                    LastMeasurementQualityKind.Fail,
                    input.RefMeterIsInternal,
                    gateRefBand,
                    gateMicBand,
                    refPeakDbfs,
                    refRmsDbfs,
                    micPeakDbfs,
                    micRmsDbfs,
                    effectiveCorrelation,
                    refClip,
                    micClip,
                    usedSamples,
                    usesSubLowBand,
                    MeasurementCaptureLevelDiagnosticsHelper.BuildInvalidDetailMessage(
                        refPeakDbfs, refRmsDbfs, gateMicPeakDbfs, gateMicRmsDbfs, input.RefMeterIsInternal, labSummary, micPeakGate, refPeakGate),
                    allowComplete: false,
                    allowSuggestEq: false));
        }

        // Any of these conditions still allows the measurement to complete but blocks the EQ
        // suggestion.
        if (!levelOfficialOk || delayStrengthLow || micPeakGate.IsWarning)
        {
            // Message priority: a MIC-peak warning wins unless delay strength is also low. Next
            // comes an out-of-range official level, then low delay strength. For example, MIC
            // warning plus low delay with official levels OK gives the delay-strength message.
            var warningMessage = micPeakGate.IsWarning && !delayStrengthLow
                ? MeasurementCaptureLevelDiagnosticsHelper.BuildMicLowWarningMessage(gateMicPeakDbfs)
                : !levelOfficialOk
                    ? usesSubLowBand
                        ? "Last measurement warning: SUB-band level outside official trusted range (-45 to -6 dBFS peak)."
                        : micPeakGate.IsWarning
                            ? MeasurementCaptureLevelDiagnosticsHelper.BuildMicLowWarningMessage(gateMicPeakDbfs)
                            : "Last measurement warning: level outside official trusted range (-45 to -6 dBFS peak)."
                    : usesSubLowBand
                        ? "Last measurement warning: SUB-band delay strength low — preview only."
                        : "Last measurement warning: delay strength low — preview only.";

            var warningSummary = MeasurementCaptureLevelDiagnosticsHelper.ResolveGateSummary(micPeakGate, refPeakGate, input.RefMeterIsInternal);
            return Finish(
                input,
                usesSubLowBand,
                subMetrics,
                micRmsDbfs,
                delayStrengthLow,
                effectiveCorrelation,
                micPeakGate,
                refPeakGate,
                warningSummary,
                Build(
                    LastMeasurementQualityKind.Warning,
                    input.RefMeterIsInternal,
                    gateRefBand,
                    gateMicBand,
                    refPeakDbfs,
                    refRmsDbfs,
                    micPeakDbfs,
                    micRmsDbfs,
                    effectiveCorrelation,
                    refClip,
                    micClip,
                    usedSamples,
                    usesSubLowBand,
                    warningMessage,
                    allowComplete: true,
                    allowSuggestEq: false));
        }

        // Runs only after every level and delay check has passed, and only when the result reports
        // a filtered DUT. A Trusted verdict falls through to Pass.
        if (input.Result is { FilteredDutDetected: true } filteredResult)
        {
            var trust = FilteredDutTrustPolicy.Evaluate(filteredResult);
            if (trust.TrustLevel != FilteredDutMeasurementTrust.Trusted)
            {
                // LowTrust gets a fixed advice line; any other non-trusted level shows the
                // policy's banner followed by "Preview only."
                var trustLine = trust.TrustLevel == FilteredDutMeasurementTrust.LowTrust
                    ? "Correlation low for filtered DUT — use Stable 512k, External REF, or wider passband. Preview only."
                    : $"{trust.FilterBanner} Preview only.";
                return Finish(
                    input,
                    usesSubLowBand,
                    subMetrics,
                    micRmsDbfs,
                    delayStrengthLow,
                    effectiveCorrelation,
                    micPeakGate,
                    refPeakGate,
                    new MeasurementCaptureLevelDiagnosticsHelper.GateSummary(
                        MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.None,
                        MeasurementCaptureLevelDiagnosticsHelper.GateReason.None),
                    Build(
                        LastMeasurementQualityKind.Warning,
                        input.RefMeterIsInternal,
                        gateRefBand,
                        gateMicBand,
                        refPeakDbfs,
                        refRmsDbfs,
                        micPeakDbfs,
                        micRmsDbfs,
                        effectiveCorrelation,
                        refClip,
                        micClip,
                        usedSamples,
                        usesSubLowBand,
                        trustLine,
                        allowComplete: true,
                        allowSuggestEq: false));
            }
        }

        // This is the only path that sets allowSuggestEq to true. The summary line depends only on
        // whether the sub-band gate was used.
        return Finish(
            input,
            usesSubLowBand,
            subMetrics,
            micRmsDbfs,
            delayStrengthLow,
            effectiveCorrelation,
            micPeakGate,
            refPeakGate,
            new MeasurementCaptureLevelDiagnosticsHelper.GateSummary(
                MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.None,
                MeasurementCaptureLevelDiagnosticsHelper.GateReason.None),
            Build(
                LastMeasurementQualityKind.Pass,
                input.RefMeterIsInternal,
                gateRefBand,
                gateMicBand,
                refPeakDbfs,
                refRmsDbfs,
                micPeakDbfs,
                micRmsDbfs,
                effectiveCorrelation,
                refClip,
                micClip,
                usedSamples,
                usesSubLowBand,
                usesSubLowBand ? "SUB band signal valid — high frequency ignored" : "Last measurement REF/MIC: OK",
                allowComplete: true,
                allowSuggestEq: true));
    }

    /// <summary>
    /// Logs the decision and returns the snapshot it was given unchanged. It reads the levels again
    /// from the input with the same priority Evaluate used, so the logged levels are the broadband
    /// ones.
    /// </summary>
    private static LastMeasurementQualitySnapshot Finish(
        EvaluateInput input,
        bool usesSubLowBand,
        SubLowBandQualityGateHelper.BandLevelMetrics? subMetrics,
        double micBroadbandRmsDbfs,
        bool delayStrengthLow,
        double correlation,
        MeasurementCaptureLevelDiagnosticsHelper.ChannelGate micPeakGate,
        MeasurementCaptureLevelDiagnosticsHelper.ChannelGate refPeakGate,
        MeasurementCaptureLevelDiagnosticsHelper.GateSummary gate,
        LastMeasurementQualitySnapshot snapshot)
    {
        var (refPeakDbfs, refRmsDbfs, micPeakDbfs, micRmsDbfs, _) = ResolveLevels(input);
        MeasurementCaptureLevelDiagnosticsHelper.LogLevels(micPeakDbfs, micRmsDbfs, refPeakDbfs, refRmsDbfs);

        // A Warning or Fail with a named channel logs that channel. A Fail without a named channel
        // is logged as Both. A Warning with channel None, such as the filtered-DUT warning, and
        // any Pass log no gate line.
        var isWarningOrFail = snapshot.Kind is LastMeasurementQualityKind.Warning or LastMeasurementQualityKind.Fail;
        if (isWarningOrFail && gate.FailedChannel != MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.None)
        {
            MeasurementCaptureLevelDiagnosticsHelper.LogGate(gate.FailedChannel, gate.Reason);
        }
        else if (snapshot.Kind == LastMeasurementQualityKind.Fail)
        {
            MeasurementCaptureLevelDiagnosticsHelper.LogGate(
                gate.FailedChannel != MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.None
                    ? gate.FailedChannel
                    : MeasurementCaptureLevelDiagnosticsHelper.FailedChannel.Both,
                gate.Reason);
        }

        // Only Pass counts as usable for lab. Trusted use also requires that delay strength was
        // not low.
        var usableForTrusted = snapshot.Kind == LastMeasurementQualityKind.Pass && !delayStrengthLow;
        var usableForLab = snapshot.Kind == LastMeasurementQualityKind.Pass;
        MeasurementCaptureLevelDiagnosticsHelper.LogTrust(correlation, usableForTrusted, usableForLab);

        // Sub-mode logging needs the band metrics, so a sub context without computed metrics falls
        // back to full-range logging.
        if (usesSubLowBand && subMetrics != null)
        {
            SubLowBandQualityGateHelper.LogSubLowBandEvaluation(
                subMetrics,
                micBroadbandRmsDbfs,
                snapshot.Kind,
                snapshot.SummaryLine);
        }
        else
        {
            SubLowBandQualityGateHelper.LogFullRangeResult(
                snapshot.Kind,
                micBroadbandRmsDbfs,
                snapshot.SummaryLine);
        }

        return snapshot;
    }

    /// <summary>
    /// Returns levels in dBFS from the first source available: successful diagnostics, then the
    /// sweep result, then a successful capture snapshot, else NaN for all levels and 0 samples.
    /// </summary>
    private static (double RefPeakDbfs, double RefRmsDbfs, double MicPeakDbfs, double MicRmsDbfs, int UsedSamples)
        ResolveLevels(EvaluateInput input)
    {
        // Diagnostics already hold dBFS values. The sample count still comes from the result, and
        // is 0 without one, so the short-capture gate is skipped in that case.
        if (input.Diagnostics is { Success: true } diagnostics)
        {
            return (
                diagnostics.RefPeakDbfs,
                diagnostics.RefRmsDbfs,
                diagnostics.MicPeakDbfs,
                diagnostics.MicRmsDbfs,
                input.Result?.UsedSampleCount ?? 0);
        }

        if (input.Result != null)
        {
            return (
                LinearToDbfs(input.Result.RefPeakLinear),
                LinearToDbfs(input.Result.RefRmsLinear),
                LinearToDbfs(input.Result.MicPeakLinear),
                LinearToDbfs(input.Result.MicRmsLinear),
                input.Result.UsedSampleCount);
        }

        // Uses the active window length when it is positive, otherwise the whole interleaved
        // sample count.
        if (input.CaptureSnapshot is { Success: true } capture)
        {
            return (
                LinearToDbfs(capture.RefPeakLinear),
                LinearToDbfs(capture.RefRmsLinear),
                LinearToDbfs(capture.MicPeakLinear),
                LinearToDbfs(capture.MicRmsLinear),
                capture.ActiveWindowLengthSamples > 0
                    ? capture.ActiveWindowLengthSamples
                    : capture.InterleavedSampleCount);
        }

        return (double.NaN, double.NaN, double.NaN, double.NaN, 0);
    }

    /// <summary>
    /// Maps dBFS levels to a band: the fallback when either level is not finite, then Clip, then
    /// Good when lab levels hold, else cold classification.
    /// </summary>
    private static LiveSignalBand ClassifyFromCapture(
        double peakDbfs,
        double rmsDbfs,
        LiveSignalBand fallbackBand)
    {
        if (!double.IsFinite(peakDbfs) || !double.IsFinite(rmsDbfs))
        {
            return fallbackBand;
        }

        if (MeasurementLevelTrustHelper.IsClip(peakDbfs))
        {
            return LiveSignalBand.Clip;
        }

        // This lab check is used here with a single channel's levels; the same helper is called
        // with REF levels in Evaluate.
        if (MeasurementLevelTrustHelper.IsLevelOkForLab(peakDbfs, rmsDbfs))
        {
            return LiveSignalBand.Good;
        }

        // ClassifyCold expects a linear peak, so the dBFS peak is converted back. For example, -20
        // dBFS becomes 0.1.
        var peakLinear = Math.Pow(10.0, peakDbfs / 20.0);
        return LiveSignalClassifier.ClassifyCold(rmsDbfs, (float)peakLinear);
    }

    /// <summary>
    /// Returns NaN for zero, negative, NaN or infinite input, so callers can test with
    /// double.IsFinite. For example, 0.5 gives about -6.02 dBFS.
    /// </summary>
    private static double LinearToDbfs(double linear)
    {
        // The negated comparison also catches NaN, since NaN > 0 is false.
        if (!(linear > 0) || !double.IsFinite(linear))
        {
            return double.NaN;
        }

        return 20.0 * Math.Log10(linear);
    }

    /// <summary>
    /// Prefer sweep analysis failure over capture-only lab messaging (manual External REF +
    /// internal MIC cannot feed the uninterrupted TX tail analyzer).
    /// </summary>
    public static LastMeasurementQualitySnapshot ApplyAnalysisFailure(
        LastMeasurementQualitySnapshot captureBaseline,
        string failureReason,
        bool diagnosticPreviewOnly = false)
    {
        // failureReason must be non-null because Trim is called on it. Whitespace-only text
        // becomes the default message.
        var trimmed = failureReason.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            trimmed = "analysis failed.";
        }

        // Preview-only turns the analysis failure into a Warning that still lets the measurement
        // complete; otherwise it is a Fail that does not.
        var kind = diagnosticPreviewOnly
            ? LastMeasurementQualityKind.Warning
            : LastMeasurementQualityKind.Fail;

        string summaryLine;
        if (diagnosticPreviewOnly)
        {
            summaryLine = $"Preview only — {trimmed}";
        }
        else
        {
            // Avoids a doubled prefix. For example, "tail too short" becomes "Last measurement
            // invalid: tail too short", while text that already starts with that prefix is kept as
            // it is.
            summaryLine = trimmed.StartsWith("Last measurement invalid:", StringComparison.Ordinal)
                ? trimmed
                : $"Last measurement invalid: {trimmed}";
        }

        // Levels, bands, clip flags, sample count and sub-band fields are copied from the
        // baseline; only kind, summary, failure reason and the two allow flags change, and EQ
        // suggestion is always turned off.
        return new LastMeasurementQualitySnapshot
        {
            Kind = kind,
            RefMeterIsInternal = captureBaseline.RefMeterIsInternal,
            RefBand = captureBaseline.RefBand,
            MicBand = captureBaseline.MicBand,
            RefPeakDbfs = captureBaseline.RefPeakDbfs,
            RefRmsDbfs = captureBaseline.RefRmsDbfs,
            MicPeakDbfs = captureBaseline.MicPeakDbfs,
            MicRmsDbfs = captureBaseline.MicRmsDbfs,
            AlignmentCorrelation = captureBaseline.AlignmentCorrelation,
            RefClipped = captureBaseline.RefClipped,
            MicClipped = captureBaseline.MicClipped,
            UsedSampleCount = captureBaseline.UsedSampleCount,
            SummaryLine = summaryLine,
            FailureReason = kind == LastMeasurementQualityKind.Fail ? summaryLine : null,
            AllowMeasurementComplete = diagnosticPreviewOnly,
            AllowSuggestEq = false,
            UsesSubLowBandQualityGate = captureBaseline.UsesSubLowBandQualityGate,
            SubBandAlignmentCorrelation = captureBaseline.SubBandAlignmentCorrelation,
        };
    }

    /// <summary>
    /// Central constructor for the snapshot; the reason detail becomes the summary line and is also
    /// stored as FailureReason, but only for Fail.
    /// </summary>
    private static LastMeasurementQualitySnapshot Build(
        LastMeasurementQualityKind kind,
        bool refInternal,
        LiveSignalBand refBand,
        LiveSignalBand micBand,
        double refPeak,
        double refRms,
        double micPeak,
        double micRms,
        double correlation,
        bool refClip,
        bool micClip,
        int sampleCount,
        bool usesSubLowBand,
        string reasonDetail,
        bool allowComplete,
        bool allowSuggestEq)
    {
        // SubBandAlignmentCorrelation is filled only in sub mode with a finite correlation and is
        // NaN otherwise, so readers must test it with double.IsFinite.
        var summaryLine = reasonDetail;

        return new LastMeasurementQualitySnapshot
        {
            Kind = kind,
            RefMeterIsInternal = refInternal,
            RefBand = refBand,
            MicBand = micBand,
            RefPeakDbfs = refPeak,
            RefRmsDbfs = refRms,
            MicPeakDbfs = micPeak,
            MicRmsDbfs = micRms,
            AlignmentCorrelation = correlation,
            RefClipped = refClip,
            MicClipped = micClip,
            UsedSampleCount = sampleCount,
            SummaryLine = summaryLine,
            FailureReason = kind == LastMeasurementQualityKind.Fail ? summaryLine : null,
            AllowMeasurementComplete = allowComplete,
            AllowSuggestEq = allowSuggestEq,
            UsesSubLowBandQualityGate = usesSubLowBand,
            SubBandAlignmentCorrelation = usesSubLowBand && double.IsFinite(correlation)
                ? correlation
                : double.NaN,
        };
    }

    /// <param name="Result">
    /// Sweep analysis result when already computed (EQ / complex-path evaluation).
    /// </param>
    /// <param name="Diagnostics">
    /// Post-analysis correlation diagnostics. When successful, its levels take precedence over
    /// <see cref="Result"/>.
    /// </param>
    /// <param name="CaptureSnapshot">
    /// Raw capture RMS/peak from <see cref="SweepCaptureLevelComputer"/> (full active interleaved
    /// block, or tail window when diagnostics are absent).
    /// </param>
    /// <param name="SelectedRegion">
    /// Explicit phase region (e.g. user-selected SUB band). Relative <see cref="PhaseRegionBounds.Index"/>
    /// values resolve against crossover-native ranges before split display modes apply.
    /// </param>
    public sealed record EvaluateInput(
        bool RefMeterIsInternal,
        SweepMeasurementResult? Result,
        SweepCorrelationDiagnostics? Diagnostics,
        SweepCaptureLevelSnapshot? CaptureSnapshot,
        LiveSignalBand CaptureRefBand,
        LiveSignalBand CaptureMicBand,
        PhaseRegionBounds? SelectedRegion = null);
}
