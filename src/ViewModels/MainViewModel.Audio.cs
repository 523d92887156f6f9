/*
 * Provides the bindable Noise TF (pink noise transfer function) state for the main view: candidate
 * confidence, delay and trust text, level meters with digital trim, command enablement, REF/MIC
 * channel checks, and session reset and start. Most read-only properties take NoiseTfDelayState,
 * the candidate stability layer or the confidence state and format them through policy helpers.
 * ResetNoiseTfSession clears the accumulator, the live display buffers, the queued estimates and
 * the cached frames, then increments the session id. PrepareNoiseTfMeasureStart calls that reset
 * before marking the run active and laying out the charts and timers. CanInsertNoiseTfDelay and
 * CanFineNoiseTfDelay compare against the current session id, so state left over from an earlier
 * session cannot enable them.
 */
using System;
using System.Globalization;
using System.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Confidence text is chosen in order: a finite locked result, then the stable rolled value,
    /// then the raw candidate score. Every value is clamped to 0..1 before formatting, so a locked
    /// 1.2 shows as the 1.0 percentage and a negative value shows as 0.
    /// </summary>
    public string NoiseTfCandidateConfidenceText
    {
        get
        {
            if (_noiseTfConfidenceState.HasLockedResult
                && double.IsFinite(_noiseTfConfidenceState.LockedResult01))
            {
                return NoiseTfCoherenceStatusPolicy.FormatPercent(
                    Math.Clamp(_noiseTfConfidenceState.LockedResult01, 0d, 1d));
            }

            // An accepted candidate takes precedence over the live current estimate.
            var estimate = NoiseTfDelayState.AcceptedCandidate ?? NoiseTfDelayState.CurrentEstimate;
            // "--" is shown only when the chosen estimate is not eligible and no held eligible
            // candidate exists either. A held candidate alone is enough to continue.
            if (estimate is not { IsCandidateEligible: true } && _noiseTfCandidateStability.HeldEligible is null)
            {
                return "--";
            }

            // A rolled value of zero or below counts as not yet available, and the code falls
            // through to the raw score.
            var rolled = _noiseTfConfidenceState.Stable01;
            if (double.IsFinite(rolled) && rolled > 0d)
            {
                return NoiseTfCoherenceStatusPolicy.FormatPercent(
                    Math.Clamp(rolled, 0d, 1d));
            }

            // The held candidate's score is used only when the estimate gives no score, for
            // example when there is no estimate. A score that is missing, non-finite or not
            // positive gives "--".
            var raw = estimate?.Score ?? _noiseTfCandidateStability.HeldEligible?.Score;
            if (raw is not { } r || !double.IsFinite(r) || r <= 0d)
            {
                return "--";
            }

            return NoiseTfCoherenceStatusPolicy.FormatPercent(Math.Clamp(r, 0d, 1d));
        }
    }

    /// <summary>
    /// Maps the operator quality mean to a hex colour through the policy, then parses it into a WPF
    /// brush.
    /// </summary>
    public System.Windows.Media.Brush NoiseTfCoherenceQualityBrush =>
        NoiseTfCoherenceStatusPolicy.ParseBrush(
            NoiseTfCoherenceStatusPolicy.ResolveQualityBrushHex(
                NoiseTfOperatorQualityCoherenceMean));

    /// <summary>
    /// The sub-signal quality score stands in for the coherence mean only when that score is valid
    /// and finite and the mean is non-finite or below 0.35. For example, a mean of 0.2 with a sub
    /// score of 0.6 returns 0.6, while a mean of 0.5 is returned unchanged.
    /// </summary>
    public double NoiseTfOperatorQualityCoherenceMean
    {
        get
        {
            var mean = NoiseTfCoherenceMean;
            if (_noiseTfSubSignalQuality.IsValid
                && double.IsFinite(_noiseTfSubSignalQuality.Score01)
                && (!double.IsFinite(mean) || mean < 0.35))
            {
                return _noiseTfSubSignalQuality.Score01;
            }

            return mean;
        }
    }

    /// <summary>
    /// Index 1 of the label list means LF focus on and index 0 means off. The setter enables LF
    /// focus for any value starting with "LF Focus" (case-insensitive), disables it for null or any
    /// other text, and assigns only when the flag would change.
    /// </summary>
    public string NoiseTfFrequencyFocusLabel
    {
        get => IsNoiseTfLfFocusEnabled
            ? NoiseTfFrequencyFocusLabels[1]
            : NoiseTfFrequencyFocusLabels[0];
        set
        {
            var wantLf = value is not null
                && value.StartsWith("LF Focus", StringComparison.OrdinalIgnoreCase);
            if (IsNoiseTfLfFocusEnabled != wantLf)
            {
                IsNoiseTfLfFocusEnabled = wantLf;
            }
        }
    }

    public string NoiseTfPhaseTraceVisibilityHint =>
        IsNoiseTfBoldPhaseTraceEnabled
            ? "Bold Phase Trace ON — live 2.6 px + glow"
            : "Bold Phase Trace OFF";

    /// <summary>
    /// Does nothing outside Noise TF operator mode. Both plots get the same range and key, so the
    /// magnitude and phase frequency axes stay matched when LF focus is toggled.
    /// </summary>
    internal void ApplyNoiseTfFrequencyFocusAxis()
    {
        if (!IsNoiseTfOperatorMode())
        {
            return;
        }

        var (minHz, maxHz) =
            NoiseTfPhaseTraceVisibilityPolicy.ResolveFrequencyAxisRange(IsNoiseTfLfFocusEnabled);
        var key = IsNoiseTfLfFocusEnabled ? "NoiseTF-LfFocus" : "NoiseTF";
        AudioChartAxisRangeHelper.EnsureFrequencyAxisRange(AnalysisPlot, minHz, maxHz, key);
        AudioChartAxisRangeHelper.EnsureFrequencyAxisRange(AnalysisPhasePlot, minHz, maxHz, key);
    }

    /// <summary>
    /// Always false, so the status panel is never shown.
    /// </summary>
    public bool ShowNoiseTfStatusPanel => false;

    /// <summary>
    /// Delay text uses the locked auto result first, then a held or accepted candidate, and finally
    /// the policy's own formatting. Unlike the confidence text, the held candidate is preferred
    /// over the accepted one here. For example, a candidate of 12.3456 ms prints "12.35 ms" in
    /// invariant culture, while 0.04 ms falls through to the policy.
    /// </summary>
    public string NoiseTfCandidateDelayText
    {
        get
        {
            var locked = _noiseTfLockedAutoResult;
            if (locked is not null && locked.HasFiniteEffective)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"{locked.EffectiveDelayMs:0.##} ms");
            }

            var estimate = _noiseTfCandidateStability.HeldEligible
                ?? NoiseTfDelayState.AcceptedCandidate;
            if (estimate is not null && estimate.HasFiniteDelay)
            {
                var d = estimate.DelayMs;
                // Delays of 0.05 ms or less are not shown directly and are left to the policy
                // formatter.
                if (d > 0.05)
                {
                    return string.Create(
                        CultureInfo.InvariantCulture,
                        $"{d:0.##} ms");
                }
            }

            return NoiseTfDelayStatePolicy.FormatCandidateDelay(NoiseTfDelayState);
        }
    }

    /// <summary>
    /// Trust is hidden ("--") once the delay is inserted, and also when no eligible candidate
    /// exists either held or accepted. Any DisplayTrust value not named in the switch is formatted
    /// by the policy from the delay state.
    /// </summary>
    public string NoiseTfCandidateTrustLabel
    {
        get
        {
            if (NoiseTfDelayState.IsInserted)
            {
                return "--";
            }

            if (_noiseTfCandidateStability.HeldEligible is null
                && NoiseTfDelayState.AcceptedCandidate is not { IsCandidateEligible: true })
            {
                return "--";
            }

            return _noiseTfCandidateStability.State.DisplayTrust switch
            {
                NoiseTfDelayTrust.Trusted => "Trusted",
                NoiseTfDelayTrust.Preview => "Preview",
                NoiseTfDelayTrust.Untrusted => "Untrusted",
                _ => NoiseTfDelayStatePolicy.FormatCandidateTrust(NoiseTfDelayState)
            };
        }
    }

    /// <summary>Hide C|U while delay is inserted (U label can be stale vs locked gate).</summary>
    public bool ShowNoiseTfCandidateTrustRow =>
        !NoiseTfDelayState.IsInserted
        && !string.Equals(NoiseTfCandidateTrustLabel, "--", StringComparison.Ordinal);

    public string NoiseTfCurrentHealthText
        => NoiseTfDelayStatePolicy.FormatCurrentHealth(NoiseTfDelayState);

    public string NoiseTfStatusText
        => NoiseTfDelayStatePolicy.FormatStatusBanner(NoiseTfDelayState);

    /// <summary>Sidebar line is merged into <see cref="NoiseTfStatusText" />.</summary>
    public string NoiseTfPanelStatusLine => NoiseTfStatusText;

    public string NoiseTfDelayDisplayText => NoiseTfCandidateDelayText;

    public string NoiseTfDelayTrustLabel => NoiseTfCandidateTrustLabel;

    /// <summary>
    /// Reads only the accepted candidate, ignoring held and locked results, and returns NaN when
    /// there is none or its delay is not finite.
    /// </summary>
    public double NoiseTfDelayMs
    {
        get
        {
            if (NoiseTfDelayState.AcceptedCandidate is { HasFiniteDelay: true } candidate)
            {
                return candidate.DelayMs;
            }

            return double.NaN;
        }
    }

    /// <summary>
    /// Phase display offset source — effective inserted/fine delay only (never pending candidate).
    /// </summary>
    public double? NoiseTfPhaseCompensationDelayMs =>
        NoiseTfManualPhasePreviewPolicy.ResolveDisplayDelayMs(
            NoiseTfDelayState.EffectiveInsertedDelayMs,
            _noiseTfManualPreviewOffsetMs);

    /// <summary>
    /// Falls back to Untrusted when no candidate has been accepted.
    /// </summary>
    public NoiseTfDelayTrust NoiseTfDelayTrust =>
        NoiseTfDelayState.AcceptedCandidate?.Trust ?? NoiseTfDelayTrust.Untrusted;

    public double NoiseTfMicRawLevelDbfs => NoiseTfMicLevelDbfs;

    /// <summary>
    /// The post-trim meter value comes from the raw level and the trim through the same policy that
    /// is used for the reference channel.
    /// </summary>
    public double NoiseTfMicPostLevelDbfs =>
        NoiseTfMicDigitalTrimPolicy.ComputePostMeterDbfs(NoiseTfMicRawLevelDbfs, NoiseTfMicDigitalTrimDb);

    public double NoiseTfRefRawLevelDbfs => NoiseTfRefLevelDbfs;

    public double NoiseTfRefPostLevelDbfs =>
        NoiseTfMicDigitalTrimPolicy.ComputePostMeterDbfs(NoiseTfRefRawLevelDbfs, NoiseTfRefDigitalTrimDb);

    public string NoiseTfMicDigitalTrimText =>
        NoiseTfMicDigitalTrimPolicy.FormatTrimText(NoiseTfMicDigitalTrimDb);

    public string NoiseTfRefDigitalTrimText =>
        NoiseTfMicDigitalTrimPolicy.FormatTrimText(NoiseTfRefDigitalTrimDb);

    public string NoiseTfMicRawLevelText =>
        NoiseTfMicDigitalTrimPolicy.FormatLevelDbfs(NoiseTfMicRawLevelDbfs);

    public string NoiseTfMicPostLevelText =>
        NoiseTfMicDigitalTrimPolicy.FormatPostLevelText(
            NoiseTfMicRawLevelDbfs,
            NoiseTfMicDigitalTrimDb);

    public string NoiseTfRefRawLevelText =>
        NoiseTfMicDigitalTrimPolicy.FormatLevelDbfs(NoiseTfRefRawLevelDbfs);

    public string NoiseTfRefPostLevelText =>
        NoiseTfMicDigitalTrimPolicy.FormatPostLevelText(
            NoiseTfRefRawLevelDbfs,
            NoiseTfRefDigitalTrimDb);

    public string NoiseTfFoundDelayText
        => NoiseTfDelayStatePolicy.FormatFoundDelay(NoiseTfDelayState);

    public string NoiseTfAppliedDelayText
        => NoiseTfDelayStatePolicy.FormatAppliedDelay(NoiseTfDelayState);

    public string NoiseTfInsertedDelayText => NoiseTfAppliedDelayText;

    public string NoiseTfFineCorrectionText
        => NoiseTfDelayStatePolicy.FormatFineDelayMs(NoiseTfDelayState);

    public string NoiseTfFineStatusText
        => NoiseTfDelayStatePolicy.FormatFineStatusText(NoiseTfDelayState);

    /// <summary>
    /// A null warning from the policy becomes an empty string, which ShowNoiseTfLargeFineWarning
    /// reads as "no warning".
    /// </summary>
    public string NoiseTfLargeFineWarningText
        => NoiseTfCoherenceStatusPolicy.FormatLargeFineWarning(NoiseTfDelayState.FineCorrectionMs)
            ?? string.Empty;

    public bool ShowNoiseTfLargeFineWarning
        => !string.IsNullOrEmpty(NoiseTfLargeFineWarningText);

    public System.Windows.Media.Brush NoiseTfLargeFineWarningBrush
        => NoiseTfCoherenceStatusPolicy.ParseBrush("#F59E0B");

    public string NoiseTfEffectiveDelayText
        => NoiseTfDelayStatePolicy.FormatEffectiveDelay(NoiseTfDelayState);

    public string NoiseTfCandidateDelayExactText
        => NoiseTfDelayStatePolicy.FormatCandidateDelayDiagnostic(NoiseTfDelayState);

    public string NoiseTfFoundDelayExactText
        => NoiseTfDelayStatePolicy.FormatFoundDelayDiagnostic(NoiseTfDelayState);

    public string NoiseTfInsertedDelayExactText
        => NoiseTfDelayStatePolicy.FormatInsertedDelayDiagnostic(NoiseTfDelayState);

    public string NoiseTfFineCorrectionExactText
        => NoiseTfDelayStatePolicy.FormatFineCorrectionDiagnostic(NoiseTfDelayState);

    /// <summary>
    /// Falls back to the unavailable message only when all five diagnostics are blank. Otherwise
    /// all five are joined in the C/F/I/Fine/Eff order, with any blank entries left in place.
    /// </summary>
    public string NoiseTfExactDelayDetailsTooltip
    {
        get
        {
            var candidate = NoiseTfCandidateDelayExactText;
            var found = NoiseTfFoundDelayExactText;
            var inserted = NoiseTfInsertedDelayExactText;
            var fine = NoiseTfFineCorrectionExactText;
            var effective = NoiseTfEffectiveDelayDiagnosticText;
            if (string.IsNullOrWhiteSpace(candidate)
                && string.IsNullOrWhiteSpace(found)
                && string.IsNullOrWhiteSpace(inserted)
                && string.IsNullOrWhiteSpace(fine)
                && string.IsNullOrWhiteSpace(effective))
            {
                return "Exact delay diagnostics unavailable.";
            }

            return
                $"exact C/F/I/Fine/Eff: {candidate} / {found} / {inserted} / {fine} / {effective}";
        }
    }

    public string NoiseTfEffectiveDelayDiagnosticText
        => NoiseTfDelayStatePolicy.FormatEffectiveDelayDiagnostic(NoiseTfDelayState);

    public string NoiseTfCurrentEstimateDelayExactText
        => NoiseTfDelayStatePolicy.FormatCurrentEstimateDelayDiagnostic(NoiseTfDelayState);

    /// <summary>
    /// The base label from the delay state gets the PhaseAlign preview delay appended by the
    /// preview policy.
    /// </summary>
    public string NoiseTfPhaseChartLabel
        => PhaseAlignPreviewPolicy.AppendPreviewToPhaseChartLabel(
            NoiseTfPhaseDisplayBuilder.FormatPhaseChartLabel(NoiseTfDelayState),
            PhaseAlignPreviewDelayMs);

    public string NoiseTfLockedSignText
        => NoiseTfPhaseDisplayBuilder.FormatLockedSign(NoiseTfDelayState.InsertConvention);

    /// <summary>
    /// RAW view counts only while a delay is inserted. If the delay is not inserted, the text
    /// depends on whether a delay has been found; any other inserted state reads as LOCKED.
    /// </summary>
    public string NoiseTfLockStatusText
    {
        get
        {
            if (NoiseTfDelayState.IsRawView && NoiseTfDelayState.IsInserted)
            {
                return "Status: RAW (anchor kept)";
            }

            if (!NoiseTfDelayState.IsInserted)
            {
                if (NoiseTfDelayState.FoundDelayMs is null)
                {
                    return "Status: Find to lock delay";
                }

                return "Status: Ready to Insert";
            }

            return "Status: LOCKED";
        }
    }

    /// <summary>
    /// Find is disabled in offline sessions and once a delay is inserted, on top of the policy
    /// check.
    /// </summary>
    public bool CanFindNoiseTfDelay => !IsOfflineMeasurementSession
        && !NoiseTfDelayState.IsInserted
        && NoiseTfDelayStatePolicy.CanFind(NoiseTfDelayState);

    /// <summary>
    /// The session id is read with Volatile.Read because the reset increments it with Interlocked,
    /// so the policy sees the latest session.
    /// </summary>
    public bool CanInsertNoiseTfDelay =>
        !IsOfflineMeasurementSession
        && NoiseTfDelayStatePolicy.CanInsert(
            NoiseTfDelayState,
            Volatile.Read(ref _noiseTfSessionId));

    /// <summary>
    /// Fine correction needs the policy's approval, a known insert convention, and a rendered frame
    /// from the current session whose raw phase and coherence arrays match its frequency count. A
    /// frame with no frequencies, or one from before the last reset, disables the command.
    /// </summary>
    public bool CanFineNoiseTfDelay
    {
        get
        {
            if (IsOfflineMeasurementSession || !NoiseTfDelayStatePolicy.CanFine(NoiseTfDelayState))
            {
                return false;
            }

            if (NoiseTfDelayState.InsertConvention is null)
            {
                return false;
            }

            var frame = _noiseTfLastRenderedDisplayFrame;
            if (frame is null
                || frame.FrequenciesHz.Length == 0
                || frame.Measurement.RawPhaseDegrees.Length != frame.FrequenciesHz.Length
                || frame.Coherence.Length != frame.FrequenciesHz.Length)
            {
                return false;
            }

            return frame.SessionId == Volatile.Read(ref _noiseTfSessionId);
        }
    }

    /// <summary>
    /// Looser than CanFineNoiseTfDelay: nudging needs no insert convention or rendered frame, only
    /// an online session and the policy check.
    /// </summary>
    public bool CanNudgeNoiseTfFine =>
        !IsOfflineMeasurementSession && NoiseTfDelayStatePolicy.CanFine(NoiseTfDelayState);

    public bool CanToggleNoiseTfRawView => NoiseTfDelayState.IsInserted;

    public bool CanResetNoiseTfInsertedDelay => NoiseTfDelayState.IsInserted;

    /// <summary>
    /// Reset is possible once a delay has been found or inserted.
    /// </summary>
    public bool CanResetNoiseTfDelay
        => NoiseTfDelayState.FoundEstimate is not null || NoiseTfDelayState.IsInserted;

    /// <summary>
    /// These use the smoothed meter display values, not the raw levels, so the post-trim meters
    /// follow the same smoothing as the raw ones.
    /// </summary>
    public double NoiseTfMicPostMeterDisplayDbfs =>
        NoiseTfMicDigitalTrimPolicy.ComputePostMeterDbfs(
            NoiseTfMicMeterDisplayDbfs,
            NoiseTfMicDigitalTrimDb);

    public double NoiseTfRefPostMeterDisplayDbfs =>
        NoiseTfMicDigitalTrimPolicy.ComputePostMeterDbfs(
            NoiseTfRefMeterDisplayDbfs,
            NoiseTfRefDigitalTrimDb);

    public string NoiseTfMicMeterDisplayText =>
        NoiseTfMicDigitalTrimPolicy.FormatLevelDbfs(NoiseTfMicMeterDisplayDbfs);

    public string NoiseTfRefMeterDisplayText =>
        NoiseTfMicDigitalTrimPolicy.FormatLevelDbfs(NoiseTfRefMeterDisplayDbfs);

    /// <summary>
    /// A trim counts as non-zero from 0.05 dB in either direction, so 0.04 dB cannot be reset while
    /// a single 0.5 dB step can.
    /// </summary>
    public bool CanResetNoiseTfMicDigitalTrim =>
        Math.Abs(NoiseTfMicDigitalTrimDb - 0d) >= 0.05;

    public bool CanResetNoiseTfRefDigitalTrim =>
        Math.Abs(NoiseTfRefDigitalTrimDb - 0d) >= 0.05;

    /// <summary>
    /// Both trims share a ±24 dB range with 0.5 dB steps.
    /// </summary>
    public double NoiseTfMicDigitalTrimMinDb => -24d;

    public double NoiseTfMicDigitalTrimMaxDb => 24d;

    public double NoiseTfMicDigitalTrimStepDb => 0.5;

    public double NoiseTfRefDigitalTrimMinDb => -24d;

    public double NoiseTfRefDigitalTrimMaxDb => 24d;

    public double NoiseTfRefDigitalTrimStepDb => 0.5;

    /// <summary>
    /// True only when the phase, magnitude and frequency arrays are all present and non-empty. The
    /// reset nulls all three.
    /// </summary>
    public bool HasNoiseTfPhaseDisplayData =>
        _noiseTfPhaseDeg is { Length: > 0 } &&
        _noiseTfMagDb is { Length: > 0 } &&
        _noiseTfFreqHz is { Length: > 0 };

    public string NoiseTfPhaseHintForRtaMode =>
        "Phase/Delay cần REF. Hãy chuyển sang Pink Noise TF và chọn REF + MIC.";

    internal bool IsNoiseTfOperatorMode() =>
        _operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseTransferFunction;

    internal bool IsPinkNoiseRtaOperatorMode() =>
        _operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseMeasure;

    /// <summary>
    /// Active while in Noise TF mode and either measuring or running. The measure check further
    /// requires a pink noise signal type.
    /// </summary>
    internal bool IsNoiseTfPipelineActive() =>
        IsNoiseTfOperatorMode() && (IsMeasuring || IsNoiseTfRunning);

    internal bool IsNoiseTfMeasureActive() =>
        IsNoiseTfPipelineActive() && IsPinkNoiseSignalType(SelectedSignalType);

    /// <summary>
    /// Routing validation runs first and supplies its own error message. Only when it passes is
    /// REF/MIC resolution tried, and a failure there gets a fixed message.
    /// </summary>
    internal bool TryValidateNoiseTfPreflight(out string? errorMessage)
    {
        errorMessage = null;
        // The live capture format's channel count is preferred, with the cached measure channel
        // count as fallback.
        var capChannels = _audioEngine.CaptureWaveFormat?.Channels ?? _measureCaptureChannels;
        if (!NoiseTransferFunctionService.TryValidateExternalRefRouting(
                capChannels,
                IsSmaartAsioMeasurementSetup,
                SweepReferenceSelectionIndex,
                out errorMessage))
        {
            return false;
        }

        if (!TryResolveNoiseTfRefMicChannels(out _, out _))
        {
            errorMessage = "Noise TF cần REF input. Kiểm tra routing REF.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Outputs start at zero, but the helper may set them before a later check returns false, so
    /// callers should use them only on true. Fewer than two capture channels fails at once.
    /// </summary>
    internal bool TryResolveNoiseTfRefMicChannels(out int refCh, out int micCh)
    {
        refCh = 0;
        micCh = 0;
        var cap = _audioEngine.CaptureWaveFormat?.Channels ?? _measureCaptureChannels;
        if (cap < 2)
        {
            return false;
        }

        // Indices from the applied routing snapshot take precedence over the individually resolved
        // applied indices.
        var appliedSnapshot = ResolveAppliedRoutingSnapshot();
        var appliedRef = appliedSnapshot?.RefInputChannelIndex
            ?? ResolveAppliedRefInputChannelIndex();
        var appliedMic = appliedSnapshot?.MicInputChannelIndex
            ?? ResolveAppliedMicInputChannelIndex();
        if (!TransferFunctionCoherenceHelper.TryResolveDuplexRefMicChannels(
                cap,
                IsSmaartAsioMeasurementSetup,
                appliedRef,
                appliedMic,
                SweepReferenceSelectionIndex,
                SweepMicInputChannelIndex,
                out refCh,
                out micCh))
        {
            return false;
        }

        // Outside the ASIO measurement setup, a reference selection index of 0 is rejected even
        // after the helper succeeds.
        if (!IsSmaartAsioMeasurementSetup && SweepReferenceSelectionIndex == 0)
        {
            return false;
        }

        // REF and MIC must be different channels.
        return refCh != micCh;
    }

    /// <summary>
    /// Start a new measure attempt: clear accumulator and bump the session so the chart
    /// does not freeze on frames from the prior attempt (e.g. low REF gate).
    /// <paramref name="preserveDelayResults"/> keeps Find / Insert / Fine results alive for PhaseAlign Preview.
    /// </summary>
    internal void ResetNoiseTfSession(string reason, bool preserveDelayResults = false)
    {
        _noiseTfService.Reset();
        // The averaging depth is clamped to 1..AsioChannelOptionCount, so a configured depth of 0
        // becomes 1.
        _noiseTfService.AveragingDepth = Math.Clamp(
            NoiseTfAveragingDepth,
            1,
            AsioChannelOptionCount);
        _noiseTfLastFftSize = 0;
        // A full session reset releases the FFT lock so the next session can pick a different size.
        _noiseTfLockedFftSize = 0;
        Interlocked.Exchange(ref _noiseTfFftLockLogArmed, 0);
        _noiseTfLivePlotIndices = null;
        _noiseTfLivePlotSourceCount = 0;
        NoiseTfLiveDisplaySmoother.Reset(ref _noiseTfLiveSmoothMag, ref _noiseTfLiveSmoothPhase);
        _noiseTfLiveSmoothOutMag = null;
        _noiseTfLiveSmoothOutPhase = null;
        _noiseTfLiveDecimatedFreq = null;
        _noiseTfLiveDecimatedMag = null;
        _noiseTfLiveDecimatedPhase = null;
        _noiseTfLiveDecimatedCoh = null;
        _noiseTfLiveDecimatedCohDisplay = null;
        _noiseTfCohDisplayScratch = null;
        LiveChartDisplayScratch.ReleaseForNewSession();
        WaterfallDecayService.ReleaseSharedBufferForNewSession();
        // Generation and revision counters restart at zero for the new session.
        _noiseTfGenerationId = 0;
        _noiseTfLastRenderedGeneration = 0;
        _noiseTfLastRenderedDisplayRevision = 0;
        _noiseTfDisplayRevision = 0;
        // The session id is incremented after the buffers are cleared, so frames and payloads
        // tagged with the old id stop matching, as CanFineNoiseTfDelay checks.
        Interlocked.Increment(ref _noiseTfSessionId);
        // Pending UI payloads, display context and dispatch flags are dropped so a queued update
        // from the old session has nothing to draw.
        Interlocked.Exchange(ref _noiseTfLatestUiPayload, null);
        Interlocked.Exchange(ref _noiseTfLatestDisplayContext, null);
        Interlocked.Exchange(ref _noiseTfUiDispatchPending, 0);
        Interlocked.Exchange(ref _noiseTfTrimRefreshRequested, 0);
        Interlocked.Exchange(ref _noiseTfSuppressDrainReschedule, 0);
        StopNoiseTfChartThrottleTimer();
        _noiseTfLastMeasurementFrame = null;
        _noiseTfLastRenderedDisplayFrame = null;
        _noiseTfLastChartPaintTicks = 0L;
        // Drains every queued delay estimate from the previous session.
        while (_noiseTfDelayEstimateQueue.TryDequeue(out _))
        {
        }

        _noiseTfFreqHz = null;
        _noiseTfMagDb = null;
        _noiseTfPhaseDeg = null;
        // Clear coherence along with the other arrays so a fresh session
        // does not briefly paint the last session's curves.
        _noiseTfCoherence = null;
        _noiseTfDisplayMagDb = null;
        // Sub-band evaluation is refreshed after the spectrum arrays are nulled, so it reflects
        // the empty state.
        RefreshNoiseTfSubBandEvaluation();
        // The reset always leaves the run flag false. PrepareNoiseTfMeasureStart sets it back to
        // true afterward.
        IsNoiseTfRunning = false;
        _noiseTfSubDelayTracker.Reset();
        // With preserveDelayResults set, the stability layer, manual preview offset, phase display
        // state, published delay state and PhaseAlign preview all survive the reset.
        if (!preserveDelayResults)
        {
            ResetNoiseTfDelayStabilityLayer(reason);
            _noiseTfManualPreviewOffsetMs = 0d;
            ResetNoiseTfPhaseDisplayState(reason);
        }

        if (!preserveDelayResults)
        {
            PublishNoiseTfDelayState(NoiseTfDelayStatePolicy.Reset());
            PublishNoiseTfAutoComplete(NoiseTfAutoPipelinePolicy.Empty);
            ResetPhaseAlignPreviewSession();
        }
        // The coherence mean resets to 0, while levels and meter targets become NaN, meaning no
        // reading yet.
        NoiseTfCoherenceMean = 0d;
        NoiseTfRefLevelDbfs = double.NaN;
        NoiseTfMicLevelDbfs = double.NaN;
        _noiseTfMicMeterTargetDbfs = double.NaN;
        _noiseTfRefMeterTargetDbfs = double.NaN;
        NoiseTfMicMeterDisplayDbfs = double.NaN;
        NoiseTfRefMeterDisplayDbfs = double.NaN;
        StopNoiseTfMeterTimer();
        StopNoiseTfChartThrottleTimer();
        ZenveTecDiag.Log(
            $"[NoiseTF] reset reason={reason} preserveDelay={preserveDelayResults}");
    }

    internal void PrepareNoiseTfMeasureStart()
    {
        // The reset must come first because it sets IsNoiseTfRunning to false, and the flag is
        // then set back to true.
        ResetNoiseTfSession("measure_start");
        IsNoiseTfRunning = true;
        ApplyNoiseTfChartLayout();
        ApplyNoiseTfMagnitudeAxisView(force: true);
        EnsureNoiseTfMeterTimer();
        // The RTA underlay pipeline starts only when live RTA monitoring has been requested.
        if (LiveRtaMonitorRequested)
        {
            EnsureNoiseTfRtaUnderlayPipelineActive("measure_start");
        }
    }

    /// <summary>
    /// Clears RTA overlays and leveling state, switches to magnitude plus phase display, and resets
    /// both the magnitude pan and the phase viewport before the axes are reapplied with force.
    /// </summary>
    internal void ApplyNoiseTfChartLayout()
    {
        ClearLiveRtaBarCanvasOverlay();
        _liveRtaMeasuredLineHidden = false;
        _liveRtaLeveledViewportActive = false;
        _rtaAutoLevelPending = false;
        // NoiseTF does NOT use GD-style leveling.
        // Reset the vertical display zoom so a previous GD Auto-Level offset can NOT carry into NoiseTF.
        _chartVerticalDisplayOffsetDb = 0.0;
        if (AnalysisPlot is not null)
        {
            AnalysisPlotFactory.ClearLiveRtaBarsOnly(AnalysisPlot, true);
            AnalysisPlotFactory.ClearMeasuredMagnitudeSeriesPoints(AnalysisPlot, true);
        }

        SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
        ShowSweepPhase = true;
        _freezeMeasuredUntilNextMeasure = false;
        _measuredSeriesSource = MeasuredSeriesSourceKind.None;
        // NoiseTF: start with the magnitude pan reset.
        _rtaMagnitudeAxisScrollDb = NoiseTfMagnitudeViewportPolicy.ResetPan();
        // Applied axis limits are set to NaN, and the axes are then applied with force: true.
        _rtaMagnitudeAxisAppliedMin = double.NaN;
        _rtaMagnitudeAxisAppliedMax = double.NaN;
        _noiseTfPhaseViewport = NoiseTfPhaseViewportPolicy.Reset();
        _noiseTfPhaseAxisAppliedMin = double.NaN;
        _noiseTfPhaseAxisAppliedMax = double.NaN;
        // Chart chrome, the frequency axis key and the coherence series are set up only when the
        // magnitude plot exists.
        if (AnalysisPlot is not null)
        {
            AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(AnalysisPlot, active: false);
            AnalysisPlotFactory.EnsureMagnitudeFrequencyAxisKey(AnalysisPlot);
            AnalysisPlotFactory.EnsureNoiseTfCoherenceSeries(AnalysisPlot);
            // NoiseTF coherence is a mandatory overlay, always visible when
            // the NoiseTF TF chart is active; it is forced ON here so the operator
            // never sees a hidden coherence curve during a NoiseTF session.
            IsNoiseTfCoherenceOverlayVisible = true;
            AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(AnalysisPlot, visible: true);
            ApplyNoiseTfOrWaitingRtaMagnitudeAxis(force: true);
        }

        // The phase axis view is applied only when the phase plot exists.
        if (AnalysisPhasePlot is not null)
        {
            ApplyNoiseTfPhaseAxisView(force: true);
        }

        // Layout and status are refreshed and the dependent properties are notified after all the
        // state changes, so bindings read the final values.
        RefreshAnalysisChartLayout();
        NotifyNoiseTfPhaseViewportUiChanged();
        RefreshOperatorCleanChartStatus();
        NotifyModeSeparationUiChanged();
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
        RefreshRtaChartDisplaySelectors();
    }
}
