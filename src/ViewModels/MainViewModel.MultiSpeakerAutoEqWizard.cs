/*
 * Drives a single wizard step's pink-noise capture from incoming DSP frames to a recorded result.
 * Each frame is pushed to the noise measurement service, feeds the throttled live preview, and
 * refreshes the capture metrics on the UI thread. When capture completes, the service's evaluation
 * is written into the session through the state machine. A Speaker B capture is also compared with
 * the first step's snapshot for a pair mismatch. The snapshot is plotted, and the capture state is
 * then cleared. _autoEqWizardCapturingStep marks the active step: finalize and cancel do nothing
 * without it, and ClearAutoEqWizardCaptureSession resets it.
 */
using System;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

/// <summary>
/// Speaker A/B multi-speaker Auto EQ wizard capture.
/// </summary>
public partial class MainViewModel
{
    /// <summary>
    /// The service push runs on the calling thread, while UI work is marshalled to the dispatcher.
    /// The push outcome is computed once before dispatch, so the queued lambda sees a fixed value.
    /// </summary>
    internal void TryPushAutoEqWizardAccumulatorFrame(
        double[] rawFrequencyHz,
        double[] rawMagnitudeDb,
        double micDbfs,
        float micPeak,
        double sampleRate,
        int fftSize)
    {
        if (!IsAutoEqWizardPinkAccumulationActive)
            return;

        var outcome = _autoEqNoiseMeasurementService.TryPushDspFrame(
            rawFrequencyHz,
            rawMagnitudeDb,
            micDbfs,
            micPeak,
            fftSize,
            sampleRate);

        // Every frame refreshes the preview, rejected ones included, as long as it has non-empty
        // frequency bins with matching magnitude bins.
        if (rawFrequencyHz is { Length: > 0 } &&
            rawMagnitudeDb.Length == rawFrequencyHz.Length)
        {
            ScheduleAutoEqWizardLivePreviewUpdate(rawFrequencyHz, rawMagnitudeDb);
        }

        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline when there is no application dispatcher or the caller is already on the UI
        // thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyAutoEqWizardAccumulatorFrameUi(outcome == AutoEqCapturePushOutcome.Accepted);
            return;
        }

        dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            () => ApplyAutoEqWizardAccumulatorFrameUi(outcome == AutoEqCapturePushOutcome.Accepted));
    }

    /// <summary>Metrics refresh only — no RTA chart rebuild.</summary>
    private void ApplyAutoEqWizardAccumulatorFrameUi(bool pushed)
    {
        if (!IsAutoEqWizardPinkAccumulationActive)
            return;

        // A rejected frame still refreshes the status line, prerequisites and step row, but leaves
        // the progress values untouched.
        if (!pushed)
        {
            UpdateAutoEqWizardCaptureLiveStatus();
            NotifyAutoEqWizardPrerequisiteUiChanged();
            RefreshAutoEqWizardStepProgressOnly();
            return;
        }

        var progress = _autoEqNoiseMeasurementService.GetProgressPercent();
        // The step enum value is used directly as the index into the session's step list.
        var stepIndex = (int)_autoEqWizardCapturingStep!.Value;
        _autoEqWizardSession.Steps[stepIndex].MeasureProgressPercent = progress;
        // Progress is stored on the step record and mirrored to the global MeasurementProgress,
        // which drives SweepMeasureProgressLine.
        MeasurementProgress = progress;
        OnPropertyChanged(nameof(SweepMeasureProgressLine));

        UpdateAutoEqWizardCaptureLiveStatus();
        NotifyAutoEqWizardCaptureUiChanged();
        NotifyAutoEqWizardPrerequisiteUiChanged();
        RefreshAutoEqWizardStepProgressOnly();
    }

    /// <summary>
    /// Reads the service's live telemetry, logs it, maps the mic-level indicator from RMS, peak,
    /// pink detection and clipping, and rebuilds the status line shown on the capturing step's row.
    /// </summary>
    private void UpdateAutoEqWizardCaptureLiveStatus()
    {
        var meanTarget = _autoEqNoiseMeasurementService.TargetAverageSeconds;
        var trusted = _autoEqNoiseMeasurementService.TrustedSeconds;
        var pink = _autoEqNoiseMeasurementService.PinkNoiseDetectedDuringCapture;
        var rms = _autoEqNoiseMeasurementService.AggregateRmsDbFs;
        var peak = _autoEqNoiseMeasurementService.CapturePeakDbFs;
        var stability = _autoEqNoiseMeasurementService.LiveStabilityScore;
        var rmsLine = AutoEqLevelTelemetryHelper.FormatUiDbFs(rms);
        var peakLine = AutoEqLevelTelemetryHelper.FormatUiDbFs(peak);
        ZenveTecDiag.Log(
            $"[AutoEQ] capture_status {AutoEqLevelTelemetryHelper.FormatLevelSourceTrace(AutoEqLevelSourceKind.Aggregate, rms, peak)} " +
            $"pink={(pink ? "yes" : "no")} accepted={trusted:F1}/{meanTarget:F1}s");

        _autoEqWizardLiveMicLevel = AutoEqWizardMicLevelHelper.MapLiveCaptureStatus(
            true,
            pink,
            rms,
            peak,
            _autoEqNoiseMeasurementService.ClippingDetected);

        AutoEqWizardCaptureStatusLine =
            $"Pink Noise Detected: {(pink ? "Yes" : "No")} · " +
            $"Accepted: {trusted:F1} / {meanTarget:F1} s · " +
            $"RMS {rmsLine} · Peak {peakLine} · Stability {stability:0}/100" +
            (_autoEqNoiseMeasurementService.IsCaptureAcceptedStarted && trusted < 2.0 ? " · warming average" : string.Empty);
    }

    /// <summary>
    /// Returns chart magnitudes for the live preview. An empty or length-mismatched input yields an
    /// empty array.
    /// </summary>
    internal double[]? BuildAutoEqWizardLiveChartMagnitudes(double[] freqHz, double[] storedAbsoluteDb)
    {
        if (storedAbsoluteDb.Length == 0 || freqHz.Length != storedAbsoluteDb.Length)
            return[];

        // When relative normalization does not apply, or fails over the 125–4000 Hz band, the
        // absolute values get the SPL offset instead.
        if (!ShouldApplyRtaRelativeDisplayNormalization())
            return ApplySplOffsetForRtaChartDisplay(storedAbsoluteDb, SplOffsetDb);

        if (!RtaRelativeDisplayNormalizer.TryNormalize(
                freqHz,
                storedAbsoluteDb,
                out var relative,
                out var offsetDb,
                out _,
                125d,
                4000d))
        {
            return ApplySplOffsetForRtaChartDisplay(storedAbsoluteDb, SplOffsetDb);
        }

        // Once an offset is frozen, every later frame uses that same offset, so the curve does not
        // shift as the per-frame offset drifts.
        if (_autoEqWizardFrozenNormalizeOffsetDb is { } frozen)
            return RtaRelativeDisplayNormalizer.ApplyOffset(storedAbsoluteDb, frozen);

        // The offset freezes the first time trusted time reaches 2.0 s. The 1e-9 lets a sum such
        // as 1.9999999999 count as 2.0. Before that, each frame is normalized on its own.
        if (_autoEqNoiseMeasurementService.TrustedSeconds + 1e-9 >= 2.0)
        {
            _autoEqWizardFrozenNormalizeOffsetDb = offsetDb;
            // The flag keeps the freeze from being logged more than once.
            if (!_autoEqWizardNormalizeOffsetLogged)
            {
                _autoEqWizardNormalizeOffsetLogged = true;
                ZenveTecDiag.Log(
                    $"[AutoEQ] AutoEQ_NORMALIZE_OFFSET offsetDb={offsetDb:F2} frozen=true");
            }
        }

        return relative;
    }

    /// <summary>
    /// Returns false when no step is capturing. Otherwise the service evaluation is taken using
    /// MicLiveBand, and the step's progress is cleared. The result is recorded and the chart and
    /// status updated before the capture state is cleared and the session view rebuilt, and the
    /// method returns true.
    /// </summary>
    internal bool TryFinalizeAutoEqWizardCaptureOnPinkComplete()
    {
        if (_autoEqWizardCapturingStep is not { } step)
            return false;

        var evaluation = _autoEqNoiseMeasurementService.Finalize(MicLiveBand);
        _autoEqWizardSession.Steps[(int)step].MeasureProgressPercent = null;
        ApplyAutoEqWizardCaptureEvaluation(step, evaluation);
        FinalizeAutoEqWizardMeasurementUi(evaluation);
        ClearAutoEqWizardCaptureSession();
        RefreshAutoEqWizardSession();
        return true;
    }

    /// <summary>
    /// Does nothing when no step is capturing. Otherwise it stops the service, records the step as
    /// failed with the given reason, resets progress and status lines, refreshes the measure and
    /// retake commands, and shows the reason as a toast.
    /// </summary>
    internal void CancelAutoEqWizardCaptureIfActive(string reason)
    {
        if (_autoEqWizardCapturingStep is not { } step)
            return;

        _autoEqNoiseMeasurementService.Cancel();
        _autoEqWizardStateMachine.CompleteMeasureFail(_autoEqWizardSession, step, reason);
        _autoEqWizardLiveMicLevel = AutoEqMicLevelDuringMeasurementStatus.Idle;
        ClearAutoEqWizardCaptureSession();
        MeasurementProgress = 0.0;
        PinkRtaCaptureStatusLine = string.Empty;
        OnPropertyChanged(nameof(ShowPinkRtaCaptureStatusLine));
        RefreshAutoEqWizardSession();
        NotifyAutoEqWizardPrerequisiteUiChanged();
        AutoEqWizardMeasureStepCommand.NotifyCanExecuteChanged();
        AutoEqWizardRetakeStepCommand.NotifyCanExecuteChanged();
        PushToast(reason);
    }

    private void CancelAutoEqWizardCapture(string reason) => CancelAutoEqWizardCaptureIfActive(reason);

    private void ApplyAutoEqWizardCaptureEvaluation(
        AutoEqWizardStep step,
        AutoEqNoiseCaptureEvaluation evaluation)
    {
        // The display name comes from the rebuilt snapshot, while results are written into the
        // mutable session.
        var displayName = _autoEqWizardSnapshot.Steps[(int)step].DisplayName;

        // A failed capture is recorded with its snapshot and summary and skips the mismatch check.
        if (evaluation.Outcome == AutoEqNoiseCaptureOutcome.Fail)
        {
            _autoEqWizardStateMachine.CompleteMeasureFail(_autoEqWizardSession, step, evaluation.Summary, evaluation.Snapshot);
            PushToast($"Auto EQ step failed: {evaluation.Summary}");
            DiagnosticLog.Measure($"[AutoEQ] wizard_capture_done step={step} outcome=Fail summary={evaluation.Summary}");
            return;
        }

        // Speaker B's result is decided by the pair mismatch analysis when both it and the first
        // step have snapshots. Otherwise the plain Pass or Warning handling below applies.
        if (step == AutoEqWizardStep.SpeakerB_1p5m && evaluation.Snapshot is not null)
        {
            var stepA = _autoEqWizardSession.Steps[0].Snapshot;
            if (stepA is not null)
            {
                ApplySpeakerPairMismatchOutcome(step, displayName, evaluation, stepA);
                DiagnosticLog.Measure(
                    $"[AutoEQ] wizard_capture_done step={step} mismatch={_autoEqWizardSession.Steps[(int)step].MismatchReport?.Severity}");
                return;
            }
        }

        // Outcomes other than Pass or Warning record nothing here and only reach the log line.
        switch (evaluation.Outcome)
        {
            case AutoEqNoiseCaptureOutcome.Pass:
                var passSummary = $"{displayName} — {evaluation.Summary}";
                if (!string.IsNullOrWhiteSpace(evaluation.AdvisoryWarning))
                {
                    passSummary += $" {evaluation.AdvisoryWarning}";
                }

                // A missing snapshot is passed as an empty fingerprint.
                _autoEqWizardStateMachine.CompleteMeasurePass(
                    _autoEqWizardSession,
                    step,
                    evaluation.Snapshot?.Fingerprint ?? string.Empty,
                    passSummary,
                    evaluation.Snapshot);

                // The advisory is stored on the record after CompleteMeasurePass, as well as being
                // appended to the pass summary.
                if (!string.IsNullOrWhiteSpace(evaluation.AdvisoryWarning))
                {
                    _autoEqWizardSession.Steps[(int)step].WarningMessage = evaluation.AdvisoryWarning;
                }

                PushToast($"Auto EQ step pass: {displayName}");
                break;

            case AutoEqNoiseCaptureOutcome.Warning:
                _autoEqWizardStateMachine.CompleteMeasureWarning(
                    _autoEqWizardSession,
                    step,
                    evaluation.Snapshot?.Fingerprint ?? string.Empty,
                    evaluation.Summary,
                    false,
                    evaluation.Snapshot);
                PushToast($"Auto EQ step warning: {displayName}");
                break;
        }

        DiagnosticLog.Measure($"[AutoEQ] wizard_capture_done step={step} outcome={evaluation.Outcome} summary={evaluation.Summary}");
    }

    private void FinalizeAutoEqWizardMeasurementUi(AutoEqNoiseCaptureEvaluation evaluation)
    {
        // Stops pink playback and resets the live preview and RTA accumulator before the final
        // snapshot is plotted.
        ResetAutoEqWizardLivePreviewState();
        StopPinkPlaybackLoop();
        ResetRtaMeasureAccumulator("autoeq_wizard_finalize");
        PinkRtaCaptureStatusLine = string.Empty;
        MeasurementProgress = 0;
        OnPropertyChanged(nameof(ShowPinkRtaCaptureStatusLine));
        OnPropertyChanged(nameof(SweepMeasureProgressLine));
        OnPropertyChanged(nameof(ShowSweepMeasureProgressLine));

        var plotted = TryPlotAutoEqWizardCaptureSpectrum(evaluation.Snapshot);
        // Measured data is frozen only when the plot succeeded and ambient live RTA is off. An
        // unplotted capture leaves the measured series source as None.
        _freezeMeasuredUntilNextMeasure = plotted && !AmbientRtaLiveEnabled;
        _measuredSeriesSource = plotted ? MeasuredSeriesSourceKind.RtaMeasured : MeasuredSeriesSourceKind.None;

        NotifyRtaChartOctaveSelectorChanged();

        if (plotted)
        {
            ApplyRtaMagnitudeAxisForCurrentMode(force: true);
            AnalysisPlot?.InvalidatePlot(false);
            var statusLine = RtaDisplayStatusLine;
            // A failed capture still plotted on the chart keeps its failure summary in the status
            // message.
            StatusMessage = evaluation.Outcome == AutoEqNoiseCaptureOutcome.Fail
                ? $"Auto EQ — {evaluation.Summary} RTA on chart (relative 0 dB). {statusLine}"
                : $"Auto EQ — capture on chart. {statusLine}";
            DisplayPipelineStatus = statusLine;
        }
        else
        {
            StatusMessage = evaluation.Outcome == AutoEqNoiseCaptureOutcome.Fail ? evaluation.Summary : "Auto EQ capture complete — no RTA bins to display.";
            DisplayPipelineStatus = StatusMessage;
        }

        // Overlays are refreshed only when a plot exists.
        if (AnalysisPlot is not null)
            ManualEq.RefreshAllOverlays();

        NotifyOperatorAutoToolsStateChanged();
        NotifyAutoEqWizardPrerequisiteUiChanged();
        AutoEqWizardMeasureStepCommand.NotifyCanExecuteChanged();
        AutoEqWizardRetakeStepCommand.NotifyCanExecuteChanged();
        AutoEqWizardViewStepSnapshotCommand.NotifyCanExecuteChanged();
        AutoEqWizardAcceptPartialCandidateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Plots a finished capture snapshot. It returns false for a missing snapshot or plot, fewer
    /// than two frequency bins, or fewer than two finite magnitudes.
    /// </summary>
    private bool TryPlotAutoEqWizardCaptureSpectrum(AutoEqMeasurementSnapshot? snapshot)
    {
        if (snapshot is null || AnalysisPlot is null)
            return false;

        var freqHz = snapshot.FrequencyHz;
        if (freqHz.Length < 2)
            return false;

        // Smoothed magnitudes are preferred when they match the frequency count and have at least
        // two finite values; otherwise raw magnitudes are used. For example, an all-NaN smoothed
        // array falls back to raw.
        var displayMag = snapshot.SmoothedMagnitudeDb.Length == freqHz.Length &&
                         CountFiniteSpectrumPoints(snapshot.SmoothedMagnitudeDb) >= 2
            ? snapshot.SmoothedMagnitudeDb
            : snapshot.MagnitudeDb;

        if (displayMag.Length != freqHz.Length || CountFiniteSpectrumPoints(displayMag) < 2)
            return false;

        // The measured and solver fields keep copies of the raw snapshot magnitudes.
        // _lastMeasuredDb holds the overlay-adjusted display curve. These fields stay set even
        // when publishing below fails.
        _lastMeasuredFreq = (double[])freqHz.Clone();
        _lastMeasuredRawFreq = (double[])freqHz.Clone();
        _lastMeasuredRawDb = (double[])snapshot.MagnitudeDb.Clone();
        _lastSolverMeasuredFreq = (double[])freqHz.Clone();
        _lastSolverMeasuredDb = (double[])snapshot.MagnitudeDb.Clone();
        LastRtaAverageSeconds = snapshot.AverageSeconds;

        var plotMag = BuildMeasurementSnapshotOverlayMagnitudes(freqHz, displayMag);
        _lastMeasuredDb = plotMag;

        CacheAmbientRtaChartSnapshot(freqHz, plotMag);
        ApplyRtaChartPlotPoints(freqHz, plotMag, out var chartF, out var chartM);
        // Last-measured fields are already set above.
        var spectrumPublished = TryUpdateMeasuredSpectrumOnChart(
            chartF,
            chartM,
            adjustDbAxisToFit: false,
            MeasuredSeriesSourceKind.RtaMeasured,
            useLightInvalidation: true);
        // Only a published spectrum switches the chart to magnitude-only display, restyles the
        // series and reapplies snapshot overlays; the return value reports that publish.
        if (spectrumPublished)
        {
            AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                AnalysisPlot,
                showMagnitudeSeries: true,
                showCoherenceSeries: false,
                useLightInvalidation: true);
            RefreshRtaMeasuredChartStyle();
            ReapplyAllMeasurementSnapshotOverlays();
        }

        ZenveTecDiag.Log(
            spectrumPublished
                ? $"[AutoEQ] chart plotted points={chartF.Length} step={snapshot.Step}"
                : "[AutoEQ] chart plot skipped — insufficient drawable bins");
        return spectrumPublished;
    }

    /// <summary>
    /// Ends the capture: clears the capturing step and its timing overrides, puts back a pink
    /// capture mode saved for the wizard once and then drops it, restores the display session, and
    /// resets live status and preview.
    /// </summary>
    private void ClearAutoEqWizardCaptureSession()
    {
        _autoEqWizardCapturingStep = null;
        _autoEqWizardCaptureWallSecondsOverride = null;
        _autoEqWizardCaptureMinReadySecondsOverride = null;
        if (_autoEqWizardRestorePinkCaptureMode is { } restore)
        {
            _activePinkCaptureMode = restore;
            _autoEqWizardRestorePinkCaptureMode = null;
        }

        RestoreAutoEqWizardCaptureDisplaySession();
        AutoEqWizardCaptureStatusLine = string.Empty;
        _autoEqWizardLiveMicLevel = AutoEqMicLevelDuringMeasurementStatus.Idle;
        ResetAutoEqWizardLivePreviewState();
        NotifyAutoEqWizardCaptureUiChanged();
        NotifyAutoEqWizardPrerequisiteUiChanged();
    }

    /// <summary>
    /// Gives a live status line only to the step being captured, and only while capturing; other
    /// rows get null.
    /// </summary>
    internal string? ResolveAutoEqWizardStepCaptureLiveLine(AutoEqWizardStep step)
    {
        if (_autoEqWizardCapturingStep != step || !IsAutoEqWizardCapturing)
            return null;

        return AutoEqWizardCaptureStatusLine;
    }

    /// <summary>
    /// Rebuilds the wizard snapshot but replaces just the capturing step's row instead of the whole
    /// list. The index is checked against the row collection before use.
    /// </summary>
    private void RefreshAutoEqWizardStepProgressOnly()
    {
        if (_autoEqWizardCapturingStep is not { } step)
            return;

        _autoEqWizardSnapshot = _autoEqWizardStateMachine.Rebuild(_autoEqWizardSession, BuildAutoEqWizardPrerequisites());
        var stepIndex = (int)step;
        if (stepIndex < 0 || stepIndex >= AutoEqWizardSteps.Count)
            return;

        var model = _autoEqWizardSnapshot.Steps[stepIndex];
        AutoEqWizardSteps[stepIndex] = new AutoEqWizardStepRowViewModel(
            model,
            _autoEqWizardSnapshot.CurrentStep == step,
            AutoEqWizardMeasureStepCommand,
            AutoEqWizardRetakeStepCommand,
            AutoEqWizardAcceptWarningCommand,
            AutoEqWizardViewStepSnapshotCommand,
            AutoEqWizardAcceptPartialCandidateCommand,
            CanAutoEqWizardAcceptWarning(step),
            model.RequiresTechnicianAccept,
            model.ShowPartialCandidateAccept && IsTechnicianMode,
            ResolveAutoEqWizardStepCaptureLiveLine(step));
    }
    /// <summary>
    /// Records Speaker B's result from the pair mismatch report, which is stored on the step
    /// record. A missing snapshot is recorded as a failure.
    /// </summary>
    private void ApplySpeakerPairMismatchOutcome(
        AutoEqWizardStep step,
        string displayName,
        AutoEqNoiseCaptureEvaluation evaluation,
        AutoEqMeasurementSnapshot stepA)
    {
        if (evaluation.Snapshot is null)
        {
            _autoEqWizardStateMachine.CompleteMeasureFail(
                _autoEqWizardSession,
                step,
                "Speaker B capture missing snapshot.");
            return;
        }

        var report = AutoEqSpeakerPairMismatchAnalyzer.Analyze(stepA, evaluation.Snapshot);
        var record = _autoEqWizardSession.Steps[(int)step];
        record.MismatchReport = report;

        switch (report.Severity)
        {
            // Severe mismatch records a warning and marks the Auto EQ plan invalidated. The export
            // context carries that flag to the export gate.
            case AutoEqSpeakerMismatchSeverity.Severe:
                _autoEqWizardStateMachine.CompleteMeasureWarning(
                    _autoEqWizardSession,
                    step,
                    evaluation.Snapshot.Fingerprint,
                    report.Message,
                    false,
                    evaluation.Snapshot);
                _autoEqWizardSession.AutoEqPlanInvalidated = true;
                PushToast(report.Message);
                return;

            // Mild mismatch still passes, with the mismatch message appended to the summary and
            // stored as the step warning.
            case AutoEqSpeakerMismatchSeverity.Mild:
                var mildSummary = $"{displayName} — {evaluation.Summary} {report.Message}";
                _autoEqWizardStateMachine.CompleteMeasurePass(
                    _autoEqWizardSession,
                    step,
                    evaluation.Snapshot.Fingerprint,
                    mildSummary,
                    evaluation.Snapshot);
                record.WarningMessage = report.Message;
                PushToast($"Auto EQ step pass (mild mismatch): {displayName}");
                return;
        }

        // For any other severity, the capture's own outcome decides. A Warning is recorded as a
        // warning, and anything else is recorded as a pass, with the advisory appended and stored
        // when present.
        if (evaluation.Outcome == AutoEqNoiseCaptureOutcome.Warning)
        {
            _autoEqWizardStateMachine.CompleteMeasureWarning(
                _autoEqWizardSession,
                step,
                evaluation.Snapshot.Fingerprint,
                evaluation.Summary,
                false,
                evaluation.Snapshot);
            PushToast($"Auto EQ step warning: {displayName}");
            return;
        }

        var passSummary = $"{displayName} — {evaluation.Summary}";
        if (!string.IsNullOrWhiteSpace(evaluation.AdvisoryWarning))
        {
            passSummary += $" {evaluation.AdvisoryWarning}";
            record.WarningMessage = evaluation.AdvisoryWarning;
        }

        _autoEqWizardStateMachine.CompleteMeasurePass(
            _autoEqWizardSession,
            step,
            evaluation.Snapshot.Fingerprint,
            passSummary,
            evaluation.Snapshot);
        PushToast($"Auto EQ step pass: {displayName}");
    }

    /// <summary>
    /// Raises the capture flag, the status line and its visibility, and re-evaluates whether the
    /// measure command can run.
    /// </summary>
    private void NotifyAutoEqWizardCaptureUiChanged()
    {
        OnPropertyChanged(nameof(IsAutoEqWizardCapturing));
        OnPropertyChanged(nameof(AutoEqWizardCaptureStatusLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardCaptureStatusLine));
        AutoEqWizardMeasureStepCommand.NotifyCanExecuteChanged();
    }
}
