/*
 * Turns a multichannel capture holding a reference channel and a microphone channel into a
 * transfer-function sweep result plus a metrics record that says how far its delay can be trusted.
 * The public entry point checks the pre-deconvolution diagnostics and then takes one of two paths.
 * The DSP path resolves a delay from the captured REF/MIC pair and hands the full interleaved
 * capture to the sweep measurement service with that delay forced. The acoustic path finds a
 * first-arrival delay, refines it in a small window and analyzes the extracted mono channels
 * directly. Both paths run the delay-lock policy, log its decision and finish in one shared
 * finalizer, and the public trust helpers later re-read the metrics it builds.
 */
using System.Globalization;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

/// <summary>
/// TF from captured REF+MIC only: <c>TF = H(mic) / H(ref)</c>.
/// Loopback/generated sweep correlation is diagnostic-only, never required for trust.
/// </summary>
public static class ExternalTfMeasurementService
{
    public const double MinRefVsGeneratedSweep = 0.7;
    public const double MinMicVsGeneratedSweep = 0.5;
    /// <summary>
    /// Hard floor for the deconvolved IR peak: the finalizer rejects any result below it, and IR
    /// confidence classification uses it as the line between Warning and Low.
    /// </summary>
    public const double MinIrPeakLinear = 1e-12;
    /// <summary>
    /// Coherence floor for a Good IR confidence label, and also the margin by which the raw REF/MIC
    /// correlation must beat the resolved trust correlation before it replaces it on the acoustic
    /// path.
    /// </summary>
    public const double MinHfCoherenceWarning = 0.03;
    /// <summary>
    /// A finite mean HF coherence below this value turns a result into a warning or untrusted case
    /// in every trust helper here; a non-finite mean is ignored.
    /// </summary>
    public const double MinHfCoherenceForTrustedTf = 0.35;
    /// <summary>
    /// Minimum number of frequency points a result must carry, or the finalizer discards it.
    /// </summary>
    public const int MinTfValidPoints = 32;
    /// <summary>
    /// Written into the metrics only for acoustic results; DSP-path metrics leave both labels null.
    /// </summary>
    public const string AcousticSmoothingLabel = "1/3 Oct";
    public const string AcousticMagnitudeNormalizationMode = "Off (H1 absolute dB)";

    /// <summary>
    /// Gate for the DSP path, delegated entirely to the captured-reference precondition helper.
    /// </summary>
    public static bool MeetsPreDeconvDiagnostics(
        SweepCorrelationDiagnostics diagnostics,
        out string failureReason)
    {
        return CapturedReferenceTfGateHelper.MeetsCapturedReferencePreconditions(diagnostics, out failureReason);
    }

    /// <summary>Precondition for acoustic TF on captured REF Input 1 + MIC channel.</summary>
    public static bool MeetsAcousticPreDeconvDiagnostics(
        SweepCorrelationDiagnostics diagnostics,
        out string failureReason)
    {
        return CapturedReferenceTfGateHelper.MeetsAcousticTfPreconditions(diagnostics, out failureReason);
    }

    /// <summary>
    /// Resets every out value first, so a false return always leaves result and metrics null, with
    /// errorMessage filled by whichever check failed.
    /// </summary>
    public static bool TryAnalyzeInterleavedCapture(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int playbackChannels,
        int playbackSampleRate,
        int captureSampleRate,
        double sweepDurationSeconds,
        SignalGeneratorService signalGenerator,
        double gateEndMs,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        SweepCorrelationDiagnostics diagnostics,
        out SweepMeasurementResult? result,
        out string? errorMessage,
        out ExternalTfAnalysisMetrics? metrics,
        bool acousticTfMode = false,
        double? dspPathDelayMsHint = null,
        DelayLockContext? delayLock = null)
    {
        result = null;
        errorMessage = null;
        metrics = null;
        // A missing lock context becomes the auto default so both paths can read LastTrusted, Mode
        // and ManualDelayMs without null checks.
        delayLock ??= DelayLockContext.AutoDefault;

        // The acoustic path does not receive playbackChannels, sweepDurationSeconds or
        // signalGenerator, because it analyzes the extracted mono channels directly instead of the
        // full capture.
        if (acousticTfMode)
        {
            if (!MeetsAcousticPreDeconvDiagnostics(diagnostics, out errorMessage))
                return false;

            return TryAnalyzeAcousticInterleaved(
                captureInterleaved,
                captureChannels,
                playbackSampleRate,
                captureSampleRate,
                gateEndMs,
                referenceSource,
                refChannelIndex,
                micChannelIndex,
                diagnostics,
                dspPathDelayMsHint,
                delayLock,
                out result,
                out errorMessage,
                out metrics);
        }

        // Non-acoustic captures must pass the captured-reference preconditions, which are separate
        // from the acoustic ones checked above.
        if (!MeetsPreDeconvDiagnostics(diagnostics, out errorMessage))
            return false;

        return TryAnalyzeExternalTfDspInterleaved(
            captureInterleaved,
            captureChannels,
            playbackChannels,
            playbackSampleRate,
            captureSampleRate,
            sweepDurationSeconds,
            signalGenerator,
            gateEndMs,
            referenceSource,
            refChannelIndex,
            micChannelIndex,
            diagnostics,
            delayLock,
            out result,
            out errorMessage,
            out metrics);
    }

    /// <summary>
    /// Convenience wrapper that always forces acousticTfMode, so callers get the acoustic
    /// preconditions and the first-arrival delay path.
    /// </summary>
    public static bool TryAnalyzeAcousticCapture(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int playbackChannels,
        int playbackSampleRate,
        int captureSampleRate,
        double sweepDurationSeconds,
        SignalGeneratorService signalGenerator,
        double gateEndMs,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        SweepCorrelationDiagnostics diagnostics,
        out SweepMeasurementResult? result,
        out string? errorMessage,
        out ExternalTfAnalysisMetrics? metrics,
        double? dspPathDelayMsHint = null,
        DelayLockContext? delayLock = null)
    {
        return TryAnalyzeInterleavedCapture(
            captureInterleaved,
            captureChannels,
            playbackChannels,
            playbackSampleRate,
            captureSampleRate,
            sweepDurationSeconds,
            signalGenerator,
            gateEndMs,
            referenceSource,
            refChannelIndex,
            micChannelIndex,
            diagnostics,
            out result,
            out errorMessage,
            out metrics,
            acousticTfMode: true,
            dspPathDelayMsHint: dspPathDelayMsHint,
            delayLock: delayLock);
    }

    /// <summary>
    /// Returns true when any single check flags a problem, and also when metrics or result is
    /// missing. The checks run in order: gate dynamics, a stored untrusted label, low alignment
    /// correlation, a Low or Warning IR confidence, an acoustic "far from DSP hint" reason, and low
    /// finite HF coherence.
    /// </summary>
    public static bool IsDelayTrustWarning(ExternalTfAnalysisMetrics? metrics, SweepMeasurementResult? result)
    {
        if (metrics is null || result is null)
            return true;

        if (metrics.GateDynamicsSuspected)
            return true;

        if (string.Equals(metrics.DelayTrustLabel, "UNTRUSTED", StringComparison.OrdinalIgnoreCase)
            || string.Equals(metrics.DelayTrustLabel, "Not trusted", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!DelayTrustPolicy.IsDelayTrustedForTf(metrics.AlignmentCorrelationAtForcedDelay))
            return true;

        if (string.Equals(metrics.IrPeakConfidenceLabel, "Low", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(metrics.IrPeakConfidenceLabel, "Warning", StringComparison.OrdinalIgnoreCase))
            return true;

        // The DSP-hint distance only counts for acoustic results, since only the acoustic finder
        // receives a hint.
        if (metrics.IsAcousticTf
            && metrics.DelayTrustReason is { Length: > 0 }
            && metrics.DelayTrustReason.Contains("far from DSP hint", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // NaN or infinite coherence skips this check rather than counting as a warning.
        if (double.IsFinite(result.HfMagnitudeCoherenceMean)
            && result.HfMagnitudeCoherenceMean < MinHfCoherenceForTrustedTf)
        {
            return true;
        }

        return false;
    }

    /// <summary>Route to DSP when delay is trusted — REF/DAC sweep correlation not required.</summary>
    public static bool IsTfTrusted(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult? result,
        SweepCorrelationDiagnostics? diagnostics)
    {
        // Trust needs all three inputs present and diagnostics reporting success. The policy then
        // combines the forced-delay correlation, HF coherence, separate level checks for REF and
        // MIC, a clip flag that is set if either peak clips, and the gate flag.
        if (metrics is null || result is null || diagnostics is not { Success: true })
            return false;

        return DelayTrustPolicy.IsTfMeasurementTrusted(
            metrics.AlignmentCorrelationAtForcedDelay,
            metrics.HfCoherenceMean,
            MeasurementLevelTrustHelper.IsLevelOkForTrusted(diagnostics.RefPeakDbfs, diagnostics.RefRmsDbfs),
            MeasurementLevelTrustHelper.IsLevelOkForTrusted(diagnostics.MicPeakDbfs, diagnostics.MicRmsDbfs),
            MeasurementLevelTrustHelper.IsClip(diagnostics.RefPeakDbfs)
            || MeasurementLevelTrustHelper.IsClip(diagnostics.MicPeakDbfs),
            metrics.GateDynamicsSuspected);
    }

    /// <summary>Single reason string for Delay Trust — used by UI and validation.</summary>
    public static string? TryBuildDelayTrustReason(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult? result)
    {
        // Returns the first reason that applies, in a fixed priority order; null means nothing was
        // found to report.
        if (metrics is null)
            return "TF metrics unavailable";

        if (result is null)
            return "Sweep result unavailable";

        if (metrics.GateDynamicsSuspected)
            return GateDynamicsDetector.WarningText;

        var alignmentCorr = metrics.AlignmentCorrelationAtForcedDelay;
        if (!DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorr))
        {
            // Invariant culture keeps the decimal point fixed, so a correlation of 0.4123 always
            // renders as "Low correlation (0.412)".
            return string.Create(
                CultureInfo.InvariantCulture,
                $"Low correlation ({alignmentCorr:0.000}) / possible gate / wrong ref / low SNR");
        }

        // A reason already stored by the finalizer takes precedence over the IR-confidence and
        // coherence fallbacks below.
        if (!string.IsNullOrWhiteSpace(metrics.DelayTrustReason))
            return metrics.DelayTrustReason;

        if (string.Equals(metrics.IrPeakConfidenceLabel, "Low", StringComparison.OrdinalIgnoreCase))
            return "IR peak confidence low";

        if (string.Equals(metrics.IrPeakConfidenceLabel, "Warning", StringComparison.OrdinalIgnoreCase))
            return "IR peak confidence warning";

        if (double.IsFinite(result.HfMagnitudeCoherenceMean)
            && result.HfMagnitudeCoherenceMean < MinHfCoherenceForTrustedTf)
        {
            return "coherence below trusted threshold";
        }

        return null;
    }

    /// <summary>
    /// When the warning checks fire, this picks the most severe label first. With no warning, the
    /// correlation tier alone decides between Warning and Trusted.
    /// </summary>
    public static string ClassifyDelayTrustLabel(
        ExternalTfAnalysisMetrics metrics,
        SweepMeasurementResult result)
    {
        if (IsDelayTrustWarning(metrics, result))
        {
            // Low correlation at the forced delay outranks every other warning cause.
            if (metrics is not null && !DelayTrustPolicy.IsDelayTrustedForTf(metrics.AlignmentCorrelationAtForcedDelay))
                return "UNTRUSTED";

            // An acoustic result whose only problem is an IR-confidence warning not caused by
            // distance from the DSP hint is softened to Warning instead of Not trusted.
            if (metrics?.IsAcousticTf == true && metrics.IrPeakConfidenceLabel == "Warning"
                && metrics.DelayTrustReason?.Contains("far from DSP", StringComparison.OrdinalIgnoreCase) != true)
                return "Warning";

            // Every other warning cause, such as gate dynamics, a Low IR label, the DSP-hint
            // distance or low coherence, ends here.
            return "Not trusted";
        }

        var tier = DelayTrustPolicy.ClassifyCorrelation(metrics.AlignmentCorrelationAtForcedDelay);
        return tier == DelayTrustTier.Warning ? "Warning" : "Trusted";
    }

    /// <summary>
    /// DSP path: the delay comes from the captured REF/MIC pair plus the pre-deconvolution
    /// diagnostics, and the policy may override it with a locked or manual delay before the sweep
    /// analysis runs.
    /// </summary>
    private static bool TryAnalyzeExternalTfDspInterleaved(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int playbackChannels,
        int playbackSampleRate,
        int captureSampleRate,
        double sweepDurationSeconds,
        SignalGeneratorService signalGenerator,
        double gateEndMs,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        SweepCorrelationDiagnostics diag,
        DelayLockContext delayLock,
        out SweepMeasurementResult? result,
        out string? errorMessage,
        out ExternalTfAnalysisMetrics? metrics)
    {
        result = null;
        errorMessage = null;
        metrics = null;

        if (!TryExtractRefMicMono(captureInterleaved, captureChannels, refChannelIndex, micChannelIndex,
                out var refMono, out var micMono, out errorMessage))
        {
            return false;
        }

        // Yields the delay in both samples and ms, its correlation, the ranked candidates and a
        // source label that is later stored in the metrics.
        var resolved = ExternalTfDelaySelector.Resolve(
            refMono,
            micMono,
            captureSampleRate,
            diag);

        var peakDelaySamples = resolved.DelaySamples;
        var peakDelayMs = resolved.DelayMs;
        var peakCorr = resolved.Correlation;
        var candidates = resolved.Candidates;
        // The gate check here only feeds the policy; the finalizer runs it again with the final
        // alignment correlation.
        var gateSuspected = GateDynamicsDetector.Evaluate(diag, candidates, peakCorr);
        // The policy weighs the new peak against the last trusted lock, the lock mode and any
        // manual delay, and may hold the previous delay instead of taking this one.
        var decision = DelayTrustPolicy.Evaluate(
            peakDelayMs,
            peakCorr,
            peakDelaySamples,
            captureSampleRate,
            delayLock.LastTrusted,
            delayLock.Mode,
            delayLock.ManualDelayMs,
            candidates,
            gateSuspected);

        LogDelayDecision(decision);

        // The forced sample delay comes from the policy decision, so the analysis aligns at the
        // locked or manual delay whenever the policy chose one.
        var analyzeOptions = SweepAnalyzeOptions.ForExternalTfDsp(
            ExternalTfDelaySelector.ResolveForcedDelaySamples(decision, delayLock, captureSampleRate, resolved));

        // Re-reads the full interleaved capture with the playback settings; the mono copies above
        // were only used to pick the delay.
        if (!SweepMeasurementService.TryAnalyzeInterleavedCapture(
                captureInterleaved,
                captureChannels,
                playbackChannels,
                playbackSampleRate,
                captureSampleRate,
                sweepDurationSeconds,
                signalGenerator,
                gateEndMs,
                referenceSource,
                refChannelIndex,
                micChannelIndex,
                out result,
                out errorMessage,
                analyzeOptions))
        {
            return false;
        }

        // The same diagnostics object is passed as both diag and diagnostics, and the finalizer's
        // output replaces result.
        return FinalizeExternalTfMetrics(
            diag, result, out result, out errorMessage, out metrics,
            acoustic: false,
            acousticDelay: null,
            decision: decision,
            diagnostics: diag,
            delaySourceLabel: resolved.SourceLabel);
    }

    /// <summary>
    /// Acoustic path: first-arrival delay search, policy decision, snap and window refinement,
    /// direct mono analysis, then a correction of the stored alignment correlation.
    /// </summary>
    private static bool TryAnalyzeAcousticInterleaved(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int playbackSampleRate,
        int captureSampleRate,
        double gateEndMs,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        SweepCorrelationDiagnostics diagnostics,
        double? dspPathDelayMsHint,
        DelayLockContext delayLock,
        out SweepMeasurementResult? result,
        out string? errorMessage,
        out ExternalTfAnalysisMetrics? metrics)
    {
        result = null;
        errorMessage = null;
        metrics = null;

        // Only an external input channel can serve as the acoustic reference; any other source
        // fails before extraction.
        if (referenceSource != SweepReferenceSourceKind.ExternalInputChannel)
        {
            errorMessage = "Acoustic TF requires External REF on Input 1.";
            return false;
        }

        if (!TryExtractRefMicMono(captureInterleaved, captureChannels, refChannelIndex, micChannelIndex,
                out var refMono, out var micMono, out errorMessage))
        {
            return false;
        }

        const double maxSearchMs = AcousticTfDelayFinder.MaxSearchMsExternalTf;

        // The optional DSP path delay is passed as a hint, and the search range is capped by the
        // finder's external-TF maximum.
        var acousticDelay = AcousticTfDelayFinder.FindDelay(
            refMono,
            micMono,
            captureSampleRate,
            dspPathDelayMsHint,
            maxSearchMsOverride: maxSearchMs);

        var candidates = acousticDelay.TopCandidates;
        var gateSuspected = GateDynamicsDetector.Evaluate(
            diagnostics,
            candidates,
            acousticDelay.ChosenPeakCorrelation);

        var decision = DelayTrustPolicy.Evaluate(
            acousticDelay.ChosenDelayMs,
            acousticDelay.ChosenPeakCorrelation,
            acousticDelay.ChosenDelaySamples,
            captureSampleRate,
            delayLock.LastTrusted,
            delayLock.Mode,
            delayLock.ManualDelayMs,
            candidates,
            gateSuspected);

        LogDelayDecision(decision);

        // The acoustic finder's pick is repackaged as a resolved delay, with the diagnostics' best
        // delay and correlation added, so the shared resolver can apply the lock decision.
        var analysisSamples = ExternalTfDelaySelector.ResolveForcedDelaySamples(
            decision,
            delayLock,
            captureSampleRate,
            new ExternalTfDelaySelector.ResolvedDelay(
                acousticDelay.ChosenDelaySamples,
                acousticDelay.ChosenDelayMs,
                acousticDelay.ChosenPeakCorrelation,
                candidates,
                acousticDelay.DelayMethodReason,
                diagnostics.BestDelaySamples,
                diagnostics.BestDelayMs,
                diagnostics.RefVsMicCorrelationAfterBestDelay));

        var firstArrivalDelayMs = acousticDelay.ChosenDelayMs;
        // Converts the finder's ms delay to samples, e.g. 2.5 ms at 48000 Hz gives 120 samples.
        var firstArrivalDelaySamples = (int)Math.Round(
            firstArrivalDelayMs * 0.001 * captureSampleRate);
        // If the policy's delay is within 4 samples of the first arrival, e.g. 118 against 120,
        // the first-arrival sample count wins; larger gaps keep the policy's value.
        if (Math.Abs(firstArrivalDelaySamples - analysisSamples) <= 4)
            analysisSamples = firstArrivalDelaySamples;

        const int tfLockToleranceSamples = 16;

        // Searches within a tolerance of 16 samples around the chosen delay for the best REF/MIC
        // match, and also returns the raw correlation at the refined delay for later comparison.
        analysisSamples = SweepMeasurementService.RefineAlignmentDelayInWindow(
            refMono,
            micMono,
            analysisSamples,
            tfLockToleranceSamples,
            out var rawRefMicAtLockedSamples);

        // Keeps the finder's band-limited correlation, because the broadband alignment correlation
        // from the analysis can be lower for the same delay.
        var bandGcc = acousticDelay.ChosenPeakCorrelation;

        var analyzeOptions = SweepAnalyzeOptions.ForAcousticTf(analysisSamples);
        const double minHfMag = 0.00002;
        const bool usePeakTrim = false;

        // Analyzes the mono REF and MIC directly with the forced delay; on failure TryAnalyze sets
        // the error message and returns null.
        result = SweepMeasurementService.TryAnalyze(
            refMono,
            micMono,
            captureSampleRate,
            gateEndMs,
            out errorMessage,
            analyzeOptions,
            minHfMag,
            usePeakTrim);

        if (result is null)
            return false;

        // Combines the broadband, band-limited and diagnostic correlations into one value used for
        // trust decisions.
        var trustCorrelation = AlignmentCorrelationSemantics.ResolveAcousticTrustCorrelation(
            result.AlignmentCorrelation,
            bandGcc,
            diagnostics.RefVsMicCorrelationAfterBestDelay);

        // The raw correlation at the refined delay replaces the trust value only if its magnitude
        // is more than 0.03 higher. For example, with a trust value of 0.40, a raw 0.45 replaces
        // it but a raw 0.42 does not. The raw sign is kept.
        if (Math.Abs(rawRefMicAtLockedSamples) > Math.Abs(trustCorrelation) + MinHfCoherenceWarning)
            trustCorrelation = rawRefMicAtLockedSamples;

        // The result is only rebuilt when the new correlation differs by more than 0.001, which
        // avoids needless copies.
        if (Math.Abs(trustCorrelation - result.AlignmentCorrelation) > 0.001)
            result = result.WithAlignmentCorrelation(trustCorrelation);

        ZenveTecDiag.Log(string.Create(
            CultureInfo.InvariantCulture,
            $"Acoustic TF align: forcedSamples={analysisSamples} broadband={result.AlignmentCorrelation:0.000} " +
            $"bandGCC={bandGcc:0.000} trust={trustCorrelation:0.000} delayMs={result.TotalMeasuredDelayMs:0.###}"));

        // Rebuilds the delay record so the metrics report the policy's effective ms and the
        // refined sample delay rather than the finder's raw pick, while keeping the finder's band
        // correlation and reasons.
        var acousticDelayWithLock = new AcousticTfDelayResult
        {
            ChosenDelayMs = decision.EffectiveDelayMs,
            ChosenDelaySamples = analysisSamples,
            ChosenPeakCorrelation = bandGcc,
            DirectPeakDelayMs = acousticDelay.DirectPeakDelayMs,
            StrongestPeakDelayMs = acousticDelay.StrongestPeakDelayMs,
            DelayMethodReason = acousticDelay.DelayMethodReason,
            DelayTrustWarning = acousticDelay.DelayTrustWarning,
            DelayTrustReason = acousticDelay.DelayTrustReason,
            BandCoherenceMean = acousticDelay.BandCoherenceMean,
            TopCandidates = candidates,
        };

        // The raw correlation at the refined delay becomes the polarity correlation. The finalizer
        // resolves the trust correlation again from the already updated result.
        return FinalizeExternalTfMetrics(
            diagnostics, result, out result, out errorMessage, out metrics,
            acoustic: true,
            acousticDelay: acousticDelayWithLock,
            decision: decision,
            diagnostics: diagnostics,
            delaySourceLabel: null,
            polarityAlignmentCorrelation: rawRefMicAtLockedSamples);
    }

    /// <summary>
    /// Writes the ranked candidate list with the lock state, and the decision reason, to the
    /// diagnostic log; either part is skipped when it is empty.
    /// </summary>
    private static void LogDelayDecision(DelayLockDecision decision)
    {
        if (decision.Candidates.Count > 0)
        {
            ZenveTecDiag.Log(
                DelayTrustPolicy.FormatCandidateLog(decision.Candidates, decision.LockStateLabel));
        }

        if (!string.IsNullOrWhiteSpace(decision.Reason))
            ZenveTecDiag.Log(decision.Reason);
    }

    private static bool FinalizeExternalTfMetrics(
        SweepCorrelationDiagnostics diag,
        SweepMeasurementResult? result,
        out SweepMeasurementResult? finalizedResult,
        out string? errorMessage,
        out ExternalTfAnalysisMetrics? metrics,
        bool acoustic,
        AcousticTfDelayResult? acousticDelay,
        DelayLockDecision decision,
        SweepCorrelationDiagnostics? diagnostics = null,
        string? delaySourceLabel = null,
        double? polarityAlignmentCorrelation = null)
    {
        // The output starts as the input result, so success returns it unchanged unless the
        // acoustic correlation is rewritten at the end.
        finalizedResult = result;
        errorMessage = null;
        metrics = null;

        if (result is null)
        {
            errorMessage = "TF analysis failed.";
            return false;
        }

        // Too few frequency points, or an IR peak below the floor, clears the output result as
        // well as returning false.
        if (result.FrequenciesHz.Length < MinTfValidPoints)
        {
            errorMessage = $"Transfer function không đủ điểm hợp lệ ({result.FrequenciesHz.Length} < {MinTfValidPoints}).";
            finalizedResult = null;
            return false;
        }

        // A NaN peak fails this comparison and so passes; it is then labeled Low by the confidence
        // classifier.
        if (result.DeconvolvedIrPeak < MinIrPeakLinear)
        {
            errorMessage = "Impulse response sau deconv quá yếu — kiểm SNR/routing hoặc captured REF không liên quan MIC.";
            finalizedResult = null;
            return false;
        }

        var irConfLabel = ClassifyIrPeakConfidence(
            result.DeconvolvedIrPeak,
            result.HfMagnitudeCoherenceMean);

        var effectiveDecision = decision;
        // Recorded so the metrics show when the policy held the last good delay instead of taking
        // the new measurement.
        var heldLast = effectiveDecision?.Action == DelayLockAction.HoldLastGood;
        // The reported delay prefers the policy's effective delay, then the acoustic pick, and
        // falls back to the result's total measured delay.
        var ringDelaySource = effectiveDecision?.EffectiveDelayMs
            ?? acousticDelay?.ChosenDelayMs
            ?? result.TotalMeasuredDelayMs;

        // Acoustic results resolve their trust correlation from the three correlation sources,
        // while DSP results use the broadband alignment correlation unchanged.
        var alignmentCorr = acoustic
            ? AlignmentCorrelationSemantics.ResolveAcousticTrustCorrelation(
                result.AlignmentCorrelation,
                acousticDelay?.ChosenPeakCorrelation ?? result.AlignmentCorrelation,
                diagnostics?.RefVsMicCorrelationAfterBestDelay ?? diag.RefVsMicCorrelationAfterBestDelay)
            : result.AlignmentCorrelation;

        var corrDiag = diagnostics ?? diag;
        var candidates = effectiveDecision?.Candidates ?? acousticDelay?.TopCandidates;
        // Re-runs gate detection with the final correlation, so the stored gate flag can differ
        // from the one the policy saw.
        var gateSuspected = GateDynamicsDetector.Evaluate(corrDiag, candidates, alignmentCorr);

        // The label depends on the decision's own gate flag, not the recomputed one above,
        // although the metrics store the recomputed flag.
        var delayTrust = ClassifyDelayTrustLabelFromPolicy(
            alignmentCorr,
            irConfLabel,
            acousticDelay,
            effectiveDecision,
            result.HfMagnitudeCoherenceMean);

        // Copies the generated-sweep correlations for display only and marks them as
        // diagnostic-only, matching the class rule that they never decide trust.
        metrics = new ExternalTfAnalysisMetrics
        {
            IrPeakDelayMs = ringDelaySource,
            IrPeakLinear = result.DeconvolvedIrPeak,
            IrPeakConfidenceLabel = irConfLabel,
            TfValidPointCount = result.FrequenciesHz.Length,
            HfCoherenceMean = result.HfMagnitudeCoherenceMean,
            AlignmentCorrelationAtForcedDelay = alignmentCorr,
            PolarityAlignmentCorrelation = polarityAlignmentCorrelation ?? alignmentCorr,
            DelaySourceLabel = acoustic
                ? "GCC-PHAT first-arrival (300–8000 Hz)"
                : delaySourceLabel ?? "GCC-PHAT / IR peak (captured REF↔MIC alignment)",
            RefVsGeneratedSweep = diag.RefVsGeneratedSweepCorrelation,
            MicVsGeneratedSweep = diag.MicVsGeneratedSweepCorrelation,
            RawRefVsMicCorrelation = diag.RefVsMicCorrelationRaw,
            RefVsGeneratedIsDiagnosticOnly = true,
            IsAcousticTf = acoustic,
            DirectPeakDelayMs = acousticDelay?.DirectPeakDelayMs,
            StrongestPeakDelayMs = acousticDelay?.StrongestPeakDelayMs,
            DelaySelectionReason = acousticDelay?.DelayMethodReason ?? decision?.Reason,
            DelayTrustReason = TryBuildDelayTrustReasonForMetrics(
                alignmentCorr,
                effectiveDecision,
                acousticDelay,
                result.HfMagnitudeCoherenceMean),
            MagnitudeNormalizationMode = acoustic ? AcousticMagnitudeNormalizationMode : null,
            SmoothingLabel = acoustic ? AcousticSmoothingLabel : null,
            DelayTrustLabel = delayTrust,
            DelayLockStateLabel = decision?.LockStateLabel ?? "auto",
            GateDynamicsSuspected = gateSuspected,
            HeldLastGoodDelay = heldLast,
            DelayCandidates = candidates ?? Array.Empty<DelayCandidateEntry>(),
        };

        // Keeps the returned acoustic result consistent with the correlation stored in the
        // metrics, using the same 0.001 change threshold as the acoustic path.
        if (acoustic && Math.Abs(alignmentCorr - result.AlignmentCorrelation) > 0.001)
            finalizedResult = result.WithAlignmentCorrelation(alignmentCorr);
        return true;
    }

    /// <summary>
    /// Label priority: low correlation gives UNTRUSTED; the policy's gate flag or a Low IR label
    /// gives Not trusted; an IR or acoustic warning, or low finite coherence, gives Warning;
    /// otherwise the correlation tier decides.
    /// </summary>
    private static string ClassifyDelayTrustLabelFromPolicy(
        double alignmentCorr,
        string irConfLabel,
        AcousticTfDelayResult? acousticDelay,
        DelayLockDecision? decision,
        double hfCoherenceMean)
    {
        if (!DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorr))
            return "UNTRUSTED";

        if (decision?.GateDynamicsSuspected == true)
            return "Not trusted";

        if (string.Equals(irConfLabel, "Low", StringComparison.OrdinalIgnoreCase))
            return "Not trusted";

        if (string.Equals(irConfLabel, "Warning", StringComparison.OrdinalIgnoreCase))
            return "Warning";

        if (acousticDelay?.DelayTrustWarning == true)
            return "Warning";

        if (double.IsFinite(hfCoherenceMean) && hfCoherenceMean < MinHfCoherenceForTrustedTf)
            return "Warning";

        var tier = DelayTrustPolicy.ClassifyCorrelation(alignmentCorr);
        return tier == DelayTrustTier.Warning ? "Warning" : "Trusted";
    }

    /// <summary>
    /// Returns the gate warning first, then a low-correlation reason that prefers the policy's own
    /// reason, then the acoustic finder's reason, then the coherence note, and finally the policy
    /// reason, which may be null.
    /// </summary>
    private static string? TryBuildDelayTrustReasonForMetrics(
        double alignmentCorr,
        DelayLockDecision? decision,
        AcousticTfDelayResult? acousticDelay,
        double hfCoherenceMean)
    {
        if (decision?.GateDynamicsSuspected == true)
            return GateDynamicsDetector.WarningText;

        if (!DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorr))
            return decision?.Reason ?? string.Create(
                CultureInfo.InvariantCulture,
                $"Low correlation ({alignmentCorr:0.000}) / possible gate / wrong ref / low SNR");

        if (acousticDelay?.DelayTrustReason is { Length: > 0 } acousticReason)
            return acousticReason;

        if (double.IsFinite(hfCoherenceMean) && hfCoherenceMean < MinHfCoherenceForTrustedTf)
            return "coherence below trusted threshold";

        return decision?.Reason;
    }

    private static bool TryExtractRefMicMono(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int refChannelIndex,
        int micChannelIndex,
        out float[] refMono,
        out float[] micMono,
        out string? errorMessage)
    {
        refMono = Array.Empty<float>();
        micMono = Array.Empty<float>();
        errorMessage = null;

        // A channel count of zero or less is treated as mono, so it fails together with any
        // single-channel capture and with REF and MIC pointing at the same channel.
        var ch = System.Math.Max(1, captureChannels);
        if (ch < 2 || refChannelIndex == micChannelIndex)
        {
            errorMessage = "Acoustic TF requires distinct REF and MIC capture channels.";
            return false;
        }

        // An array input is used as is; any other list is copied once before both channels are
        // split out.
        var cap = captureInterleaved is float[] ca ? ca : captureInterleaved.ToArray();
        refMono = InterleavedAudioDownmix.ExtractChannel(cap, ch, refChannelIndex);
        micMono = InterleavedAudioDownmix.ExtractChannel(cap, ch, micChannelIndex);
        return true;
    }

    /// <summary>
    /// Good needs a peak of at least 1e-4 and coherence that is either non-finite or at least 0.03.
    /// A peak of 5e-4 with coherence 0.02 is therefore a Warning, and anything at or above the
    /// 1e-12 floor that misses Good is also a Warning. Low only remains for a peak below the floor
    /// or one that is not a number.
    /// </summary>
    private static string ClassifyIrPeakConfidence(double irPeakLinear, double hfCoherenceMean)
    {
        if (irPeakLinear >= 1e-4 && (!double.IsFinite(hfCoherenceMean) || hfCoherenceMean >= MinHfCoherenceWarning))
            return "Good";

        if (irPeakLinear >= MinIrPeakLinear)
            return "Warning";

        return "Low";
    }
}
