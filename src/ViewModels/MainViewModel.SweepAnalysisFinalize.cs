/*
 * Finishes a sweep measurement on the UI thread from values passed in by the analysis step. It
 * logs a session summary and then takes one of three paths: cancelled with no result, success with
 * prepared plot arrays, or failure. On success the fast plot is applied at once, while session
 * completion and the heavier refreshes are queued at Background dispatcher priority. The same
 * partial class also opens the expanded phase tools window in two Render-priority dispatcher
 * passes. It runs a delayed watchdog that checks capture frame freshness, and resumes the input
 * monitor after a delay unless a newer monitor generation or a busy measure gate supersedes it.
 */
using System;
using System.Collections.Generic;

#nullable enable

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.Models;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Must run on the UI thread because it sets bindable properties. releaseMeasureGate is called
    /// on every exit path unless releaseMeasureGateEarly returned true. onComplete is never invoked
    /// here; it being non-null only decides whether the monitor is resumed.
    /// </summary>
    private void FinalizeSweepAnalysisOnUiThread(
        SmartMeasureResolution? smartResolutionSnap,
        SweepCaptureLevelSnapshot captureSnapshotSnap,
        SweepCorrelationDiagnostics? correlationDiagnosticsSnap,
        SweepRawCaptureExportService.DebugCaptureBundle? debugCaptureBundleSnap,
        string? analysisFailureStageSnap,
        ExternalTfAnalysisMetrics? externalTfMetricsSnap,
        bool usedExternalTfPathSnap,
        bool usedAcousticTfPathSnap,
        SweepMeasurementResult? resultSnap,
        string? failSnap,
        SweepTestMeasurementMode effectiveModeSnap,
        bool cancelledSnap,
        bool timedOutSnap,
        double[]? prepFreqSnap,
        double[]? prepRawSnap,
        double[]? prepCalSnap,
        double[]? prepDispSnap,
        double[]? prepDisplayFreqSnap,
        double[]? prepDisplayCanonicalDbSnap,
        double[]? prepDisplayUncalibratedDbSnap,
        double[]? prepDisplayCoherenceSnap,
        LastMeasurementQualitySnapshot prepQualitySnapSnap,
        SweepPostAnalysisQualitySnapshot prepPostAnalysisQualitySnapSnap,
        int prepRawPointCountSnap,
        int prepDisplayPointCountSnap,
        Action? onComplete,
        Action releaseMeasureGate,
        Func<bool> releaseMeasureGateEarly)
    {
        // Cleared before any branch, so every exit, including the early cancel return, leaves the
        // tracker out of the finalizing state before SyncMeasurementFlowState runs.
        _measurementFlowTracker.Finalizing = false;
        if (smartResolutionSnap != null)
        {
            StoreSmartMeasureResolution(smartResolutionSnap);
        }

        // These diagnostics are stored on every path, including cancel and failure, so they always
        // describe the latest attempt.
        ApplySweepCaptureLevelSnapshot(captureSnapshotSnap);
        StoreSweepCorrelationDiagnostics(correlationDiagnosticsSnap);
        StoreSweepDebugCaptureBundle(debugCaptureBundleSnap);
        _lastSweepAnalysisFailureStage = analysisFailureStageSnap ?? string.Empty;
        _lastExternalTfMetrics = externalTfMetricsSnap;
        _lastSweepUsedExternalTfPath = usedExternalTfPathSnap;
        _lastSweepUsedAcousticTfPath = usedAcousticTfPathSnap;

        long wallClockMs = _measureWallClock?.ElapsedMilliseconds ?? 0L;
        // Success needs a result and no failure text. With neither a result nor fail text, success
        // is false and the reason becomes "no_result".
        bool success = resultSnap != null && string.IsNullOrEmpty(failSnap);
        string? failureReason = failSnap ?? (resultSnap == null ? "no_result" : null);
        // NaN marks a missing value in the session log instead of a misleading zero.
        double totalDelayMs = resultSnap?.TotalMeasuredDelayMs ?? double.NaN;
        double alignmentCorrelation = resultSnap?.AlignmentCorrelation ?? double.NaN;
        double? forcedDelayCorrelation = externalTfMetricsSnap?.AlignmentCorrelationAtForcedDelay;
        double refRmsDb = LinearToDbfs(captureSnapshotSnap.RefRmsLinear);
        double micRmsDb = LinearToDbfs(captureSnapshotSnap.MicRmsLinear);
        double? refVsGeneratedCorrelation = correlationDiagnosticsSnap?.RefVsGeneratedSweepCorrelation;
        double? micVsGeneratedCorrelation = correlationDiagnosticsSnap?.MicVsGeneratedSweepCorrelation;
        // Prefers the correlation measured after the best delay and falls back to the raw
        // ref-vs-mic correlation.
        double? refVsMicCorrelation = correlationDiagnosticsSnap?.RefVsMicCorrelationAfterBestDelay
                                      ?? correlationDiagnosticsSnap?.RefVsMicCorrelationRaw;
        // The smart resolution's final mode wins over the requested effective mode when a
        // resolution exists.
        string analysisMode = smartResolutionSnap?.FinalAnalysisMode.ToString() ?? effectiveModeSnap.ToString();
        SweepOutInSessionLogger.SessionResult(
            success,
            failureReason,
            totalDelayMs,
            alignmentCorrelation,
            forcedDelayCorrelation,
            refRmsDb,
            micRmsDb,
            refVsGeneratedCorrelation,
            micVsGeneratedCorrelation,
            refVsMicCorrelation,
            analysisMode,
            captureSnapshotSnap.InterleavedSampleCount,
            wallClockMs,
            usedExternalTfPathSnap,
            correlationDiagnosticsSnap?.BestDelayMs,
            usedAcousticTfPathSnap);

        // The delay lock is updated only for runs that took the external transfer-function path.
        if (usedExternalTfPathSnap)
        {
            ApplyDelayLockFromAnalysis(externalTfMetricsSnap, resultSnap);
        }

        bool measureGateReleasedEarly = false;
        // Only a cancellation with neither a result nor failure text ends here. A cancelled run
        // that still produced a result or an error goes on to the branches below. This path
        // releases the gate itself because it returns early.
        if (cancelledSnap && resultSnap == null && string.IsNullOrEmpty(failSnap))
        {
            CompleteSweepAnalysisSession(
                false,
                timedOutSnap,
                true,
                !timedOutSnap,
                timedOutSnap ? "Analysis timed out — xem log stage." : "Analysis cancelled.",
                false);
            releaseMeasureGate();
            if (onComplete != null)
            {
                ResumeMonitorAfterMeasureIfNeeded();
            }

            SyncMeasurementFlowState();
            return;
        }

        // The fast-display path needs the result plus all five prepared arrays; the canonical,
        // uncalibrated and coherence arrays may be null. A result with a missing array and no fail
        // text falls through to the final else as a non-success.
        if (resultSnap != null && prepFreqSnap != null && prepRawSnap != null && prepCalSnap != null && prepDispSnap != null && prepDisplayFreqSnap != null)
        {
            // The incremented sequence number is carried by every deferred refresh queued below,
            // tying them to this measurement.
            int measureSeq = Interlocked.Increment(ref _measurementDisplaySeq);
            // The backing field is set directly, so the property change is raised by hand.
            _isDeepMeasurementDisplayReady = false;
            OnPropertyChanged("IsDeepMeasurementDisplayReady");
            DisplayPipelineStatus = "Sweep captured — rendering fast plot...";
            ZenveTecDiag.Log($"[Measure] sweep completed — fast display seq={measureSeq}");
            SetAnalysisStage(SweepPlotStageName);
            bool plotOk = false;
            try
            {
                ApplySweepCaptureStateFastLight(resultSnap, prepFreqSnap, prepRawSnap, prepCalSnap, prepDisplayFreqSnap, prepDispSnap, prepDisplayCanonicalDbSnap, prepDisplayUncalibratedDbSnap, prepDisplayCoherenceSnap, prepQualitySnapSnap);
                ApplyPostAnalysisQualitySnapshot(prepPostAnalysisQualitySnapSnap);
                // In operator mode the measured delay lock is cleared on remeasure unless the
                // helper decides it should be preserved.
                if (IsOperatorMode && !OperatorAutoPanelUiHelper.ShouldPreserveDelayLockOnRemeasure(IsOperatorMode, _operatorAutoPhaseTrackingActive, _operatorMeasuredDelayLockTrust))
                {
                    ClearOperatorMeasuredDelayLock();
                }

                TryOperatorAutoInsertDelayForFastPlot();
                IReadOnlyList<double>? coherence = prepDisplayCoherenceSnap;
                // plotOk is true only when the fast plot was applied. It drives the status text
                // and is passed to session completion.
                plotOk = TryApplyFastPlotAfterMeasurement(prepDisplayFreqSnap, prepDispSnap, coherence, resultSnap, prepRawPointCountSnap, prepDisplayPointCountSnap);
                ApplySweepMeasurementSuccessUiLight(resultSnap, prepRawPointCountSnap, prepDisplayPointCountSnap, plotOk, timedOutSnap);
            }
            catch (Exception ex)
            {
                // Capture state is reapplied so the measurement data is stored even though a later
                // step threw. plotOk stays false, and the failure is recorded with plot
                // diagnostics.
                ApplySweepCaptureStateFastLight(resultSnap, prepFreqSnap, prepRawSnap, prepCalSnap, prepDisplayFreqSnap, prepDispSnap, prepDisplayCanonicalDbSnap, prepDisplayUncalibratedDbSnap, prepDisplayCoherenceSnap, prepQualitySnapSnap);
                string plotDiagnostics = SpectrumPlotValidation.FormatExceptionPlotDiagnostics(ex, prepDisplayFreqSnap, prepDispSnap);
                RecordLastSweepPlotFailure(SweepPlotStageName, plotDiagnostics);
                DiagnosticLog.Ui("sweep_apply_ui_exception " + plotDiagnostics);
            }

            if (plotOk)
            {
                DisplayPipelineStatus = "Measurement displayed — deep analysis updating...";
            }

            // The returned flag records whether the gate was already released, so the release
            // below is skipped and the gate is not released twice.
            measureGateReleasedEarly = releaseMeasureGateEarly();
            bool timedOutDeferred = timedOutSnap;
            bool plotOkDeferred = plotOk;
            SweepMeasurementResult resultDeferred = resultSnap;
            int measureSeqDeferred = measureSeq;
            // Background priority lets the dispatcher finish rendering the fast plot first.
            // Session completion, delay finder, post-measure UI, deep display and heavy
            // diagnostics run afterwards, all tagged with this sequence number.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                CompleteSweepAnalysisSession(true, timedOutDeferred, plotOkDeferred, false, null, false);
                QueueDelayFinderEtcRefresh(measureSeqDeferred, "after-fastplot");
                QueueDeferredPostMeasureUi(measureSeqDeferred, resultDeferred, "after-fastplot");
                QueueDeepMeasurementDisplayRefresh(measureSeqDeferred, resultDeferred, "measure-complete");
                ScheduleLazySweepHeavyDiagnostics(resultDeferred);
            }), DispatcherPriority.Background);
        }
        else if (!string.IsNullOrEmpty(failSnap))
        {
            bool previewApplied = false;
            // A diagnostic preview is tried only for correlation-quality failures that came with a
            // debug capture bundle, and it is applied as untrusted.
            if (debugCaptureBundleSnap is not null && AnalysisFailureStageClassifier.IsCorrelationQualityFailure(failSnap))
            {
                previewApplied = TryApplyDiagnosticPreviewUntrusted(debugCaptureBundleSnap, failSnap);
            }

            MarkSweepFailedWithOptionalPreview(failSnap, "TryAnalyze/finalize: " + failSnap, previewApplied);
            // The cancelled flag is passed only when the run was not also timed out, so a timeout
            // is never reported as a cancellation.
            CompleteSweepAnalysisSession(false, timedOutSnap, false, cancelledSnap && !timedOutSnap, failSnap, previewApplied);
        }
        else
        {
            // Reached with no fail text when there is no result, or when a result lacks one of the
            // required prepared arrays.
            CompleteSweepAnalysisSession(false, timedOutSnap, true, cancelledSnap, timedOutSnap ? "Analysis timed out — xem log stage." : null, false);
        }

        if (!measureGateReleasedEarly)
        {
            releaseMeasureGate();
        }

        if (onComplete != null)
        {
            ResumeMonitorAfterMeasureIfNeeded();
        }

        SyncMeasurementFlowState();
    }

    /// <summary>
    /// Sets the expanded state synchronously, then builds the window in one Render-priority
    /// callback and shows it in a second. The second pass, or the catch, resets
    /// _isOpeningPhaseToolsExpanded.
    /// </summary>
    private void OpenPhaseToolsExpandedWindowOnDispatcher(Dispatcher dispatcher)
    {
        EnsurePhaseToolsDashboardPlots();
        IsPhaseToolsExpanded = true;
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // Runs again inside the deferred callback, which executes after the synchronous
                // call above, before the plot models are recreated.
                EnsurePhaseToolsDashboardPlots();
                RecreatePhaseToolsExpandedPlotModels();
                RefreshPhaseTools();
                ReapplyAllPhaseToolsSnapshotOverlays();
                var win = new PhaseToolsExpandedWindow
                {
                    DataContext = this,
                    Owner = Application.Current?.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    WindowState = WindowState.Maximized
                };
                _phaseToolsExpandedWindow = win;
                // On close, the window reference and all four expanded plot models are cleared and
                // the expanded flag is turned off.
                win.Closed += (_, _) =>
                {
                    _phaseToolsExpandedWindow = null;
                    IsPhaseToolsExpanded = false;
                    PhaseToolsMagnitudePlotExpanded = null;
                    PhaseToolsRelativeMagnitudePlotExpanded = null;
                    PhaseToolsPhasePlotExpanded = null;
                    PhaseToolsImpulsePlotExpanded = null;
                };
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // If another window replaced this one before the Render pass ran, this one
                        // is not shown. The finally still clears the opening flag.
                        if (!ReferenceEquals(_phaseToolsExpandedWindow, win))
                            return;

                        win.Show();
                    }
                    finally
                    {
                        _isOpeningPhaseToolsExpanded = false;
                    }
                }), DispatcherPriority.Render);
            }
            catch
            {
                // Resets both flags before rethrowing, so a failed build does not leave the window
                // marked as opening or expanded.
                _isOpeningPhaseToolsExpanded = false;
                IsPhaseToolsExpanded = false;
                throw;
            }
        }), DispatcherPriority.Render);
    }

    /// <summary>
    /// Waits PinkStopWatchdogDelayMs, then inspects capture health on the UI thread. Cancellation
    /// during the wait exits without any check.
    /// </summary>
    private async Task RunPinkStopWatchdogAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(PinkStopWatchdogDelayMs, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The token is checked again because it may be cancelled after the delay ends but
            // before this callback runs.
            if (token.IsCancellationRequested || IsMeasuring || IsMeasureRunGateBusy)
                return;

            // Acts only if something still needs mic capture: the pink noise signal, the ambient
            // monitor, live RTA, or a keep-alive request.
            if (!IsPinkNoiseSignalType(SelectedSignalType) && !IsPinkAmbientMicMonitorDesired() && !LiveRtaMonitorRequested && !ShouldKeepMicCaptureAlive())
                return;

            long frameAgeMs = GetLastCaptureFrameAgeMs();
            // A negative age means no frame is known and is never treated as fresh. Fresh means at
            // most 1000 ms old.
            bool frameFresh = frameAgeMs >= 0 && frameAgeMs <= 1000;
            bool capturing = _audioEngine.IsCapturing;
            bool rtaTimerRunning = _rtaTimer is { IsEnabled: true };
            int queuedSamples = _audioEngine.CaptureSampleQueue.AvailableSamples;
            int? captureChannels = _audioEngine.CaptureWaveFormat?.Channels;
            // Channel count defaults to 2 when the format is unknown or reports fewer than 1.
            // Stereo needs 2 × 256 = 512 queued samples.
            int channels = captureChannels is >= 1 ? captureChannels.Value : 2;
            int minQueuedSamples = Math.Max(channels * 256, channels);
            long monitorStartElapsedMs = GetInputMonitorStartElapsedMs();

            if (frameFresh)
            {
                DiagnosticLog.NoiseWatchdog($"ok freshFrameAgeMs={frameAgeMs}");
                DiagnosticLog.PinkWatchdog($"ok freshFrameAgeMs={frameAgeMs}");
                return;
            }

            // A recently started monitor (within 1500 ms) with enough queued samples only needs an
            // immediate RTA tick, not a restart.
            if (capturing && queuedSamples >= minQueuedSamples && monitorStartElapsedMs >= 0 && monitorStartElapsedMs <= 1500)
            {
                DiagnosticLog.PinkWatchdog($"ok queueSamples={queuedSamples} monitorStartElapsedMs={monitorStartElapsedMs}");
                RequestImmediateAmbientRtaTick();
                return;
            }

            // Capture is alive but the chart timer stopped, so the RTA is restarted and tagged
            // with this watchdog as its start source.
            if (capturing && !rtaTimerRunning)
            {
                DiagnosticLog.NoiseWatchdog("capture_ok_chart_stale restart_rta_timer=true");
                DiagnosticLog.PinkWatchdog("capture_ok_chart_stale restart_rta_timer=true");
                _rtaTimerStartSource = "pink_watchdog";
                StartLiveRta();
                RequestImmediateAmbientRtaTick();
                return;
            }

            // For example, a 1200 ms frame age while capturing with the timer running matches none
            // of the checks and takes no action. An age of 1600 ms or -1 forces a mic monitor
            // restart.
            if (!capturing || frameAgeMs < 0 || frameAgeMs > 1500)
            {
                DiagnosticLog.NoiseWatchdog("no_mic_frames force_restart=true");
                DiagnosticLog.PinkWatchdog("no_capture_frames force_restart=true");
                ForceRestartAmbientMicMonitor("noise_stop_no_frames");
            }
        }));
    }

    /// <summary>
    /// Any exception from the delay ends the method without resuming. resumeGen is the monitor
    /// generation captured when the resume was scheduled.
    /// </summary>
    private async Task ResumeInputMonitorAfterDelayAsync(int deferMs, long resumeGen)
    {
        try
        {
            await Task.Delay(deferMs).ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsMeasureRunGateBusy)
            {
                DiagnosticLog.Measure("resume monitor skipped: measure gate busy");
                return;
            }

            // A changed generation means the monitor was started or stopped after this resume was
            // scheduled, so this stale resume is dropped.
            if (Volatile.Read(ref _inputMonitorGeneration) != resumeGen)
            {
                DiagnosticLog.Measure($"resume monitor skipped: gen changed {resumeGen}→{Volatile.Read(ref _inputMonitorGeneration)}");
                return;
            }

            // Resumes only if live RTA was requested before the measurement or is requested now,
            // or if the operator mode is LiveRtaSpl.
            if (!_liveRtaMonitorRequestedBeforeMeasure && !LiveRtaMonitorRequested && _operatorMeasurementMode != OperatorMeasurementMode.LiveRtaSpl)
            {
                DiagnosticLog.Measure("resume monitor skipped: not Live RTA / SPL mode");
                return;
            }

            // The pause flag is cleared before the start is scheduled, so the new monitor start
            // does not see a pending pause.
            Volatile.Write(ref _monitorPauseRequested, 0);
            ScheduleTryStartInputMonitorAsync();
        }), DispatcherPriority.Background);
    }
}
