/*
 * Runs the live RTA mic monitor: it brings the pipeline up, tears it down or reuses it, and drives
 * the chart's auto-fit vertical offset. EnsureLiveRtaPipelineActive is the central entry and does
 * its work in order. It refuses in sweep mode, then aligns the mode selector and the request flag,
 * then rebuilds pipeline state only for the reasons listed in ShouldPrepareFreshLiveRtaPipeline.
 * Next it resets the display, hold and axis state, and finally passes the
 * CanActivateLiveRtaMonitor gate before activating. Shared state is _startupMicRtaActive,
 * _inputMonitorActive and the _rtaCts/_rtaTimer pair; the FFT counts as running only when a
 * cancellation source exists and the timer is enabled. The displayed offset is the auto-fit offset
 * plus the manual offset, and TryUpdateLiveRtaAutoFitViewOffset re-evaluates it at most every 400
 * ms.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    public string FeedbackWatchWarningLine => _feedbackWatchWarningLine;

    /// <summary>
    /// The warning line shows only while the live RTA chart pipeline is active and the warning text
    /// is not blank.
    /// </summary>
    public bool ShowFeedbackWatchWarningLine =>
        IsLiveRtaMonitorChartActive()
        && !string.IsNullOrWhiteSpace(_feedbackWatchWarningLine);

    /// <summary>Live RTA FFT pipeline running in SPL operator mode.</summary>
    internal bool IsLiveRtaSplPipelineActive() =>
        OperatorMeasurementModePolicy.IsLiveRtaSplPipelineActive(
            _operatorMeasurementMode,
            LiveRtaMonitorRequested,
            _inputMonitorActive,
            IsMeasuring);

    /// <summary>
    /// Pipeline activity is a mode-policy decision, so the pipeline can be active while the FFT
    /// loop has not started; this adds the requirement for a live cancellation source and an
    /// enabled timer.
    /// </summary>
    internal bool IsLiveRtaSplFftActive() =>
        IsLiveRtaSplPipelineActive() && _rtaCts != null && _rtaTimer?.IsEnabled == true;

    /// <summary>
    /// IsStartupMicRtaActive means the FFT is active, while IsLiveRtaMonitorChartActive only needs
    /// the pipeline policy to be active.
    /// </summary>
    internal bool IsStartupMicRtaActive() => IsLiveRtaSplFftActive();

    internal bool IsLiveRtaMonitorChartActive() => IsLiveRtaSplPipelineActive();

    /// <summary>
    /// Chart context follows the sidebar monitor state, not the operator-mode policy used above.
    /// </summary>
    private bool IsStartupMicRtaChartContext() => IsSidebarLiveRtaMonitorActive();

    internal bool ChartDisplayAutoFitEnabled => _chartDisplayAutoFitEnabled;

    /// <summary>
    /// The value is clamped on every read, so even a stored value outside the allowed range is
    /// bounded for callers.
    /// </summary>
    internal double ChartDisplayAutoFitOffsetDb =>
        LiveRtaDisplayBandLevelPolicy.ClampAutoFitOffset(_chartDisplayAutoFitOffsetDb);

    /// <summary>
    /// Every write goes through the invariant guard, and whatever the guard returns is stored;
    /// context is passed along as a label.
    /// </summary>
    internal void SetChartDisplayAutoFitOffsetDb(double value, string context) =>
        _chartDisplayAutoFitOffsetDb =
            LiveRtaAutoFitInvariantGuard.EnforceOffsetAssignment(value, context);

    internal void ResetChartDisplayAutoFitOffset(string context) =>
        SetChartDisplayAutoFitOffsetDb(0, context);

    internal void DisableChartDisplayAutoFitFromManualOverride()
    {
        // Only the first override after enabling logs anything; later calls return here.
        if (!_chartDisplayAutoFitEnabled)
        {
            return;
        }

        _chartDisplayAutoFitEnabled = false;
        DiagnosticLog.LiveRta("auto_fit disabled reason=manual_override");
    }

    internal void ResetChartDisplayAutoFitFromManualReset()
    {
        // Unlike the override path, this always re-enables auto-fit and zeroes the offset, even if
        // auto-fit was already on.
        _chartDisplayAutoFitEnabled = true;
        ResetChartDisplayAutoFitOffset("manual_reset");
        DiagnosticLog.LiveRta("auto_fit re-enabled reason=manual_reset");
    }

    internal void StopStartupMicRtaMonitor(string reason)
    {
        // Returns only when neither flag is set. If the monitor was requested but never active,
        // the warning is still cleared but no stop is logged. Neither LiveRtaMonitorRequested nor
        // capture is touched here.
        if (!_startupMicRtaActive && !LiveRtaMonitorRequested)
        {
            return;
        }

        var wasActive = _startupMicRtaActive;
        _startupMicRtaActive = false;
        ClearFeedbackWatchWarning();
        if (wasActive)
        {
            DiagnosticLog.LiveRta($"stopped reason={reason}");
            DiagnosticLog.StartupRta($"stopped reason={reason}");
        }
    }

    internal void EnsureLiveRtaMonitorActive(string source) =>
        EnsureLiveRtaPipelineActive(source);

    internal void EnsureLiveRtaPipelineActive(string reason)
    {
        // Sweep mode blocks before any state is changed.
        if (IsOperatorSweepMode())
        {
            DiagnosticLog.LiveRta($"[LiveRTA] blocked_in_sweep reason={reason}");
            return;
        }

        DiagnosticLog.LiveRta($"[LiveRTA] ensurePipeline reason={reason}");
        DiagnosticLog.LiveRta("[LiveRTA] modeSelected chartSource=LiveRtaMic");

        // Unfreezes measured data and clears the pause request; Volatile.Write makes the cleared
        // flag visible to readers on other threads.
        _freezeMeasuredUntilNextMeasure = false;
        Volatile.Write(ref _monitorPauseRequested, 0);

        // If the selector shows LiveRtaSpl but the applied mode differs, the selector is set back
        // to the applied mode while _suppressOperatorModeSwitch is raised; finally guarantees the
        // flag drops even if the setter throws.
        if (_operatorMeasurementMode != OperatorMeasurementMode.LiveRtaSpl
            && SelectedOperatorMeasurementMode == OperatorMeasurementMode.LiveRtaSpl)
        {
            _suppressOperatorModeSwitch = true;
            try
            {
                SelectedOperatorMeasurementMode = _operatorMeasurementMode;
            }
            finally
            {
                _suppressOperatorModeSwitch = false;
            }
        }

        // Same suppression while raising the request flag, so the setter runs with switching
        // suppressed.
        if (!LiveRtaMonitorRequested)
        {
            _suppressOperatorModeSwitch = true;
            try
            {
                LiveRtaMonitorRequested = true;
            }
            finally
            {
                _suppressOperatorModeSwitch = false;
            }
        }

        // Only the listed reasons rebuild. Reuse of the existing capture takes the UI-only reset;
        // otherwise the full prepare runs, which itself retries reuse after the sweep handoff.
        if (ShouldPrepareFreshLiveRtaPipeline(reason))
        {
            if (!TryReuseLiveRtaExistingCapture(reason))
            {
                PrepareLiveRtaPipelineFreshStart(reason);
            }
            else
            {
                ResetLiveRtaPipelineUiStateWithoutCaptureTeardown(reason);
            }
        }

        EnsureLiveRtaSmoothCustomerDefaults(reason);
        EnsureLiveRtaOctaveResolutionAligned();

        // A pending one-shot auto-level keeps the leveled viewport, the auto-fit state and the
        // vertical offset (below) intact; otherwise all three are reset.
        if (!_rtaAutoLevelPending)
        {
            _liveRtaLeveledViewportActive = false;
        }

        ApplyLiveRtaSplChartPresentation();
        ResetRtaDisplaySmoothState();
        ResetLiveRtaSpectrumHoldState();
        ResetLiveSplMaxHoldInternal();
        if (!_rtaAutoLevelPending)
        {
            ResetChartDisplayAutoFitFromManualReset();
        }

        LogLiveRtaPolicyBuildOnce();
        // Axis scroll goes back to zero and the applied min/max become NaN; the state log prints
        // them as they are.
        _rtaMagnitudeAxisScrollDb = 0;
        _rtaMagnitudeAxisAppliedMin = double.NaN;
        _rtaMagnitudeAxisAppliedMax = double.NaN;
        if (!_rtaAutoLevelPending)
        {
            _chartVerticalDisplayOffsetDb = 0;
        }

        SelectedRtaChartDisplayStyle =
            LiveRtaSpectrumViewHelper.ToChartDisplayStyle(SelectedLiveRtaSpectrumView);
        RefreshLiveRtaOperatorStatusMessage();
        // Reconciliation runs before the active flag is set, so a stale monitor can first clear
        // _startupMicRtaActive.
        ReconcileStaleInputMonitorState();

        // Set before the gate, so it stays true even when activation is blocked.
        _startupMicRtaActive = true;

        // Even when blocked, capture start is attempted if a mic and chart exist and no
        // measurement runs. For example, blockReason "cable_test" with a mic selected still fires
        // the async start, which returns unless mic-only capture mode applies.
        if (!CanActivateLiveRtaMonitor(out var blockReason))
        {
            LogLiveRtaBlocked(blockReason);
            if (SelectedMic != null && AnalysisPlot != null && !IsMeasuring)
            {
                _ = EnsureLiveRtaInputMonitorStartedAsync(blockReason);
            }

            LogEnsureLiveRtaPipelineState(blockReason);
            return;
        }

        ActivateLiveRtaMonitor(reason);

        // A running FFT only needs an immediate tick; otherwise the input monitor start also
        // starts the FFT loop.
        if (IsLiveRtaSplFftActive())
        {
            RequestImmediateAmbientRtaTick();
        }
        else
        {
            _ = EnsureLiveRtaInputMonitorStartedAsync(reason);
        }

        LogEnsureLiveRtaPipelineState(null);

        if (LiveRtaMonitorRequested && !IsMeasuring)
        {
            ApplyLiveRtaSidebarMonitorChartVisibility(visible: true);
        }

        // SPL display refresh is skipped while a pipeline reconcile is in progress.
        if (!_reconcilingLiveRtaPipeline)
        {
            RefreshLiveSplMonitorDisplay();
        }

        RefreshOperatorSmartMeterDisplay();
    }

    /// <summary>
    /// Exact matches plus two prefixes. For example, "noise_tf_done:abc" rebuilds, but
    /// "monitor_started" and "stale_reconcile" do not.
    /// </summary>
    private static bool ShouldPrepareFreshLiveRtaPipeline(string reason) =>
        reason is "ui_mode_selector"
            or "ui_toggle_enter_live_rta"
            or "ui_toggle_on"
            or "measure_complete_restore"
            or "settings_init"
            or "request_changed_on"
            || reason.StartsWith("noise_tf_stop:", StringComparison.Ordinal)
            || reason.StartsWith("noise_tf_done:", StringComparison.Ordinal);

    /// <summary>
    /// Order: sweep session handoff, then a capture-reuse retry, then the capture-preserving check,
    /// then full teardown. Only the full path bumps _rtaSessionId, clears the capture queue and
    /// stops a running monitor.
    /// </summary>
    private void PrepareLiveRtaPipelineFreshStart(string reason)
    {
        HandoffSweepMeasureSessionToMonitor(reason);

        if (TryReuseLiveRtaExistingCapture(reason))
        {
            return;
        }

        if (ShouldSkipLiveRtaCaptureTeardown(reason))
        {
            ResetLiveRtaPipelineUiStateWithoutCaptureTeardown(reason);
            DiagnosticLog.LiveRta($"freshPipeline_ui_only reason={reason} capture_preserved=true");
            return;
        }

        DiagnosticLog.LiveRta($"[LiveRTA] freshPipeline reason={reason}");
        _freezeMeasuredUntilNextMeasure = false;
        Volatile.Write(ref _monitorPauseRequested, 0);
        Volatile.Write(ref _lastRtaAnalyzedSequence, -1);
        _rtaStaleSequenceLogged = -1;
        _rtaMicInvalidDisplayLoggedSession = 0;
        Interlocked.Increment(ref _rtaSessionId);
        Interlocked.Increment(ref _rtaUiDispatchGeneration);
        ResetRtaChartRedrawThrottle();
        NotifyLiveRtaFastDisplayChanged();
        if (AnalysisPlot != null)
        {
            ClearMeasuredRtaDisplaySnapshot(AnalysisPlot);
        }

        // A failure while clearing the queue is swallowed so the rest of the teardown still runs.
        try
        {
            _audioEngine.CaptureSampleQueue.Clear();
        }
        catch
        {
            // ignore
        }

        // The generation is incremented even when no monitor is active.
        Interlocked.Increment(ref _inputMonitorGeneration);
        if (_inputMonitorActive)
        {
            // The FFT loop is stopped before capture, then both activity flags are cleared.
            StopLiveRta();
            TryStopCaptureSafe();
            _inputMonitorActive = false;
            _startupMicRtaActive = false;
        }
    }

    /// <summary>
    /// Capture survives only if it is running, the applied routing snapshot is valid and matches
    /// the capture, and audio is recent or queued.
    /// </summary>
    private bool ShouldSkipLiveRtaCaptureTeardown(string reason)
    {
        if (!_audioEngine.IsCapturing)
        {
            return false;
        }

        var applied = ResolveAppliedRoutingSnapshot();
        if (!LiveMonitorIoRefreshGatePolicy.IsValidAppliedSnapshot(applied))
        {
            return false;
        }

        if (!IsCaptureMatchingAppliedRouting(applied))
        {
            return false;
        }

        // A negative frame age fails the age test. For example, 1200 ms counts as recent, while
        // 1600 ms needs the pink-stop handoff or queued audio.
        var frameAgeMs = GetLastCaptureFrameAgeMs();
        var recent = IsPinkStopCaptureHandoffRecent()
                     || (frameAgeMs >= 0 && frameAgeMs <= 1500);
        var captureChannels = _audioEngine.CaptureWaveFormat?.Channels;
        // Unknown or zero channel counts default to 2, so the queued-audio threshold is 2 * 256 =
        // 512 samples; mono needs 256.
        var channels = captureChannels is >= 1 ? captureChannels.Value : 2;
        var hasQueuedAudio = _audioEngine.CaptureSampleQueue.AvailableSamples
                             >= channels * 256;
        return recent || hasQueuedAudio;
    }

    /// <summary>
    /// Same resets as the full fresh start, except the session id is not bumped, the queue is not
    /// cleared and capture is not stopped.
    /// </summary>
    private void ResetLiveRtaPipelineUiStateWithoutCaptureTeardown(string reason)
    {
        DiagnosticLog.LiveRta($"[LiveRTA] freshPipeline_ui_only reason={reason}");
        _freezeMeasuredUntilNextMeasure = false;
        Volatile.Write(ref _monitorPauseRequested, 0);
        Volatile.Write(ref _lastRtaAnalyzedSequence, -1);
        _rtaStaleSequenceLogged = -1;
        _rtaMicInvalidDisplayLoggedSession = 0;
        Interlocked.Increment(ref _rtaUiDispatchGeneration);
        ResetRtaChartRedrawThrottle();
        NotifyLiveRtaFastDisplayChanged();
    }

    internal bool IsLiveRtaMicOnlyCaptureMode() => IsSidebarLiveRtaMonitorActive();

    /// <summary>
    /// Acts only in mic-only (sidebar) mode. The await resumes on the captured context, so the flag
    /// checks and timer start below run there.
    /// </summary>
    private async Task EnsureLiveRtaInputMonitorStartedAsync(string reason)
    {
        if (!IsLiveRtaMicOnlyCaptureMode())
        {
            return;
        }

        DiagnosticLog.LiveRta($"[LiveRTA] monitorStart reason={reason}");
        await TryStartInputMonitorAsync().ConfigureAwait(true);
        RefreshOperatorSmartMeterDisplay();
        if (_inputMonitorActive)
        {
            // Starts the FFT loop only if it is not already running, so repeated calls do not
            // start a second loop.
            if (_rtaCts == null || _rtaTimer is not { IsEnabled: true })
            {
                StartLiveRta();
            }

            RequestImmediateAmbientRtaTick();
            DiagnosticLog.LiveRta("[LiveRTA] monitorStart ok captureActive=true");
        }
        else
        {
            DiagnosticLog.LiveRta("[LiveRTA] monitorStart failed captureActive=false");
        }
    }

    internal void ForceReactivateLiveRtaMonitor(string source) =>
        EnsureLiveRtaPipelineActive(source);

    /// <summary>
    /// Handles three cases. With no monitor, a leftover active flag is cleared. A monitor with a
    /// running FFT is left alone. A monitor without an FFT is marked inactive and restarted by the
    /// mic-only path or the general scheduler.
    /// </summary>
    private void ReconcileStaleInputMonitorState()
    {
        if (!_inputMonitorActive)
        {
            if (_startupMicRtaActive)
            {
                DiagnosticLog.LiveRta("stale startupMicRtaActive without monitor — resetting");
                _startupMicRtaActive = false;
            }
            return;
        }

        if (_rtaCts != null && _rtaTimer is { IsEnabled: true })
        {
            return;
        }

        DiagnosticLog.LiveRta("stale inputMonitorActive — scheduling fresh monitor start");
        _inputMonitorActive = false;
        _startupMicRtaActive = false;
        if (IsLiveRtaMicOnlyCaptureMode())
        {
            _ = EnsureLiveRtaInputMonitorStartedAsync("stale_reconcile");
        }
        else
        {
            ScheduleTryStartInputMonitorAsync();
        }
    }

    /// <summary>
    /// Routes through the full ensure path with "monitor_started", which is not a fresh-pipeline
    /// reason, so capture is never torn down from here.
    /// </summary>
    private void TryActivateStartupMicRtaAfterMonitorStart()
    {
        if (IsOperatorSweepMode())
        {
            return;
        }

        ForceReactivateLiveRtaMonitor("monitor_started");
    }

    private void ActivateLiveRtaMonitor(string source)
    {
        _freezeMeasuredUntilNextMeasure = false;
        ApplyLiveRtaSplChartPresentation();
        // If flag, monitor and FFT are all running, only warning visibility and a tick are
        // refreshed, and the auto-fit state is kept.
        if (_startupMicRtaActive && _inputMonitorActive && _rtaCts != null && _rtaTimer?.IsEnabled == true)
        {
            DiagnosticLog.LiveRta($"reactivate source={source} already_active=true");
            OnPropertyChanged(nameof(ShowFeedbackWatchWarningLine));
            RequestImmediateAmbientRtaTick();
            return;
        }

        // A real activation re-enables auto-fit with a zero offset; capture itself is not started
        // here.
        _startupMicRtaActive = true;
        _chartDisplayAutoFitEnabled = true;
        ResetChartDisplayAutoFitOffset("manual_reset");
        OnPropertyChanged(nameof(ShowFeedbackWatchWarningLine));
        DiagnosticLog.LiveRta("started micOnly=true output=false refRequired=false");
        DiagnosticLog.StartupRta(
            $"started mic='{SelectedMic?.DisplayName ?? "—"}' playback=false pinkPlay={PinkRtaPlayActive} source={source}");
    }

    /// <summary>
    /// Checks run in this order and the first failure supplies blockReason; success returns an
    /// empty reason.
    /// </summary>
    private bool CanActivateLiveRtaMonitor(out string blockReason)
    {
        if (!LiveRtaMonitorRequested)
        {
            blockReason = "monitor_not_requested";
            return false;
        }

        if (SelectedMic == null)
        {
            blockReason = "no_mic";
            return false;
        }

        if (AnalysisPlot == null)
        {
            blockReason = "no_chart";
            return false;
        }

        if (IsMeasuring)
        {
            blockReason = "measuring";
            return false;
        }

        if (IsCableTestRunning)
        {
            blockReason = "cable_test";
            return false;
        }

        if (IsCableLoopbackCalibrationRunning)
        {
            blockReason = "cable_cal";
            return false;
        }

        if (IsPhaseMatchBusy)
        {
            blockReason = "phase_match_busy";
            return false;
        }

        if (_phaseMatchCaptureTarget != PhaseMatchCaptureTarget.None)
        {
            blockReason = "phase_match_capture";
            return false;
        }

        blockReason = string.Empty;
        return true;
    }

    private void LogEnsureLiveRtaPipelineState(string? blockReason)
    {
        var active = _inputMonitorActive;
        var fftActive = _rtaCts != null && _rtaTimer?.IsEnabled == true;
        DiagnosticLog.LiveRta($"[LiveRTA] micCaptureActive={active}");
        DiagnosticLog.LiveRta($"[LiveRTA] fftActive={fftActive}");
        DiagnosticLog.LiveRta(
            $"[LiveRTA] chartVisibleRange min={_rtaMagnitudeAxisAppliedMin:0} max={_rtaMagnitudeAxisAppliedMax:0}");
        if (!string.IsNullOrEmpty(blockReason))
        {
            DiagnosticLog.LiveRta($"[LiveRTA] blocked=true reason={blockReason}");
        }
    }

    private void LogLiveRtaBlocked(string reason) =>
        DiagnosticLog.LiveRta($"blocked=true reason={reason}");

    internal void LogLiveRtaFrameThrottled(
        double micRmsDbfs,
        int spectrumBins,
        bool publishedToChart,
        string? blockReason = null)
    {
        // Throttles to one log per 2000 ms. A stamp of 0 always logs, so the first frame is
        // logged; after logging at 10000, a call at 11500 is dropped and one at 12000 logs.
        var now = Environment.TickCount64;
        if (_liveRtaFrameLogTicks > 0 && now - _liveRtaFrameLogTicks < 2000)
        {
            return;
        }

        _liveRtaFrameLogTicks = now;
        if (publishedToChart)
        {
            DiagnosticLog.LiveRta(
                $"[LiveRTA] micRmsDbfs={micRmsDbfs:0.1} spectrumBins={spectrumBins} chartSource=LiveRtaMic publishedToChart=true");
        }
        else
        {
            DiagnosticLog.LiveRta(
                $"[LiveRTA] micRmsDbfs={micRmsDbfs:0.1} spectrumBins={spectrumBins} chartSource=LiveRtaMic publishedToChart=false reason={blockReason ?? "unknown"}");
        }
    }

    /// <summary>
    /// Auto-fit is added only when enabled and in the sidebar chart context. For example, auto-fit
    /// -6 dB with manual +3 dB gives -3 dB; with auto-fit off the result is +3 dB.
    /// </summary>
    internal double ResolveEffectiveRtaChartDisplayOffsetDb()
    {
        var manualOffset = _chartVerticalDisplayOffsetDb;
        if (!_chartDisplayAutoFitEnabled || !IsStartupMicRtaChartContext())
        {
            return manualOffset;
        }

        return ChartDisplayAutoFitOffsetDb + manualOffset;
    }

    private double[] ApplyStartupRtaDisplayPipeline(
        double[] absoluteDb,
        double[] freqHz,
        double splOffsetDb,
        out bool appliedRelativeNormalization)
    {
        // Relative normalization needs both the display policy and a trusted mic band for live
        // display.
        appliedRelativeNormalization =
            ShouldApplyRtaRelativeDisplayNormalization()
            && IsRtaSignalTrustedForLiveDisplay(MicLiveBand);

        var effectiveSplOffset = ResolveEffectiveSplOffsetForRtaChartDisplay(splOffsetDb);
        // One-shot auto-level is attempted while a level is pending or a leveled viewport is
        // active.
        if (_rtaAutoLevelPending || _liveRtaLeveledViewportActive)
        {
            TryConsumeRtaOneShotAutoLevel(freqHz, absoluteDb);
        }

        var manualOffsetDb = _chartVerticalDisplayOffsetDb;

        // The UI-smoothed mic dBFS is passed only when finite, otherwise NaN, and the level
        // context is stored for later reads.
        return RtaDisplayedLevelPipeline.BuildDisplayedRtaDb(
            absoluteDb,
            freqHz,
            effectiveSplOffset,
            manualOffsetDb,
            appliedRelativeNormalization,
            ShouldApplyRtaSmaartVisualLevelScale(),
            double.IsFinite(_micDbfsEmaUi) ? _micDbfsEmaUi : double.NaN,
            out _lastRtaDisplayLevelContext);
    }

    internal void TryUpdateLiveRtaAutoFitViewOffset(double[] preOffsetDisplayDb, double[] freqHz)
    {
        if (!IsStartupMicRtaChartContext() || !_chartDisplayAutoFitEnabled)
        {
            return;
        }

        // NoSignal, Low and Clip bands pause fitting. An offset beyond 0.25 dB is instead smoothed
        // toward 0 on each call (SmoothOffset with 1.5), without the 400 ms throttle.
        if (MicLiveBand is LiveSignalBand.NoSignal
            or LiveSignalBand.Low
            or LiveSignalBand.Clip)
        {
            LiveRtaAutoFitDiagnostics.LogMicBandPausedThrottled(MicLiveBand);
            if (Math.Abs(ChartDisplayAutoFitOffsetDb) > 0.25)
            {
                var released = LiveRtaDisplayBandLevelPolicy.SmoothOffset(
                    ChartDisplayAutoFitOffsetDb,
                    0,
                    1.5);
                SetChartDisplayAutoFitOffsetDb(released, "mic_weak_release");
            }

            return;
        }

        // At most one fit every 400 ms; a stamp of 0 lets the first fit run at once.
        var now = Environment.TickCount64;
        if (_lastLiveRtaAutoFitTicks > 0 && now - _lastLiveRtaAutoFitTicks < 400)
        {
            return;
        }

        _lastLiveRtaAutoFitTicks = now;
        var autoResult = LiveRtaAutoFitViewHelper.TryComputeViewOffsetUpdate(
            preOffsetDisplayDb,
            freqHz,
            ChartDisplayAutoFitOffsetDb,
            out var recommendedOffset);

        // The recommended offset is stored on every tick that passes the throttle; autoResult is
        // only logged.
        SetChartDisplayAutoFitOffsetDb(recommendedOffset, "auto_fit_tick");

        LiveRtaAutoFitDiagnostics.LogThrottled(autoResult);
    }

    private void LogLiveRtaPolicyBuildOnce()
    {
        var session = Volatile.Read(ref _rtaSessionId);
        // Sessions at or below 0 are logged as 1, for example before any full fresh start has
        // bumped the id.
        if (session <= 0)
        {
            session = 1;
        }

        LiveRtaBuildDiagnostics.LogPolicyBuildOnce(session);
    }
}
