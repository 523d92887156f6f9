/*
 * Hands Noise TF measurement over to the live RTA view and levels that view automatically. While a
 * measurement runs, EnsureNoiseTfRtaUnderlayPipelineActive starts live RTA as an underlay, and
 * StopNoiseTfRtaUnderlayVisuals clears it again. StopNoiseTfPlay and
 * TransitionNoiseTfCompleteToLiveRta both clear the measured display, reset the RTA render state,
 * enter the SPL operator mode, make sure input capture runs and arm a one-shot auto level.
 * TryConsumeRtaOneShotAutoLevel is then fed live frames; it eases the shared display offset toward
 * a computed target and locks after a settle window plus three qualifying frames.
 * TryRescueStuckRtaAutoLevel re-arms when a leveled view has drifted far from target.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

/// <summary>N1C.2H — Delay OK + live monitor after Pink RTA; N1C.3H — RTA auto-level after Pink Play stop.</summary>
public sealed partial class MainViewModel
{
    internal void EnsureNoiseTfRtaUnderlayPipelineActive(string reason)
    {
        // Acts only in operator mode with live RTA requested, and only while a measurement or a
        // Noise TF run is active.
        if (!IsNoiseTfOperatorMode() || !LiveRtaMonitorRequested)
            return;
        if (!IsMeasuring && !IsNoiseTfRunning)
            return;
        DiagnosticLog.LiveRta($"[LiveRTA] noise_tf_underlay reason={reason}");
        ApplyNoiseTfMagnitudeAxisView(false);
        // Live RTA is started only when it has no cancellation source or its timer is not running,
        // so repeated calls do not restart an active session.
        if (_rtaCts == null || _rtaTimer is not { IsEnabled: true })
        {
            _rtaTimerStartSource = "noise_tf_underlay";
            StartLiveRta();
        }

        // The render pipeline and an immediate tick are requested on every armed call, so the
        // underlay appears without waiting for the next timer tick.
        StartLiveRtaRenderPipeline();
        OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
        RequestImmediateAmbientRtaTick();
        DiagnosticLog.LiveRta(
            $"[LiveRTA] underlay_armed showCanvas={ShowLiveRtaBarCanvasOverlay} " +
            $"fft={_rtaTimer is { IsEnabled: true }} capturing={_audioEngine.IsCapturing}");
    }

    internal void StopNoiseTfRtaUnderlayVisuals(string reason)
    {
        DiagnosticLog.LiveRta($"[LiveRTA] noise_tf_underlay_stop reason={reason}");
        ClearLiveRtaBarCanvasOverlay();
        if (AnalysisPlot != null)
            AnalysisPlotFactory.ClearLiveRtaBarsOnly(AnalysisPlot, true);
        _liveRtaMeasuredLineHidden = false;
        // Restores the measured magnitude series only when the chart currently shows Noise TF
        // measured data.
        if (AnalysisPlot != null && _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured)
        {
            AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, true, true, false);
        }
        // The render pipeline is shared with the sidebar live RTA monitor, so it is stopped only
        // when that monitor is off.
        if (!IsSidebarLiveRtaMonitorActive())
            StopLiveRtaRenderPipeline();
        OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
    }

    internal bool RtaAutoLevelPending => _rtaAutoLevelPending;

    internal bool LiveRtaLeveledViewportActive => _liveRtaLeveledViewportActive;

    private void ArmRtaAutoLevelAfterNoiseTf(string reason)
    {
        // Arming clears manual fit and offsets, so the first computed offset starts from zero, and
        // blocks locking for 450 ms; for example, armed at tick 10000, no lock can happen before
        // tick 10450.
        _rtaAutoLevelPending = true;
        _liveRtaLeveledViewportActive = true;
        _chartDisplayAutoFitEnabled = false;
        _chartVerticalDisplayOffsetDb = 0;
        _rtaMagnitudeAxisScrollDb = 0;
        _rtaAutoLevelEarliestLockTick = Environment.TickCount64 + 450;
        _rtaAutoLevelLockStableFrames = 0;
        _rtaAutoLevelStuckRescueUsed = false;
        DiagnosticLog.LiveRta(
            $"[LiveRTA] auto_level_armed reason={reason} settleMs={RtaAutoLevelSettleMs}");
    }

    internal void StopNoiseTfPlay(string source)
    {
        // Any source starting with "mode_leave", including the exact value, counts as leaving the
        // mode.
        var modeLeave = string.Equals(source, "mode_leave", StringComparison.Ordinal) ||
            source.StartsWith("mode_leave", StringComparison.Ordinal);

        StopPinkNoisePlaybackOnly();
        IsNoiseTfRunning = false;
        // A plain stop keeps the delay results; leaving the mode resets them. When leaving there
        // is no handoff to live RTA; only the axis and UI are refreshed.
        ResetNoiseTfSession(source, preserveDelayResults: !modeLeave);

        if (modeLeave)
        {
            ApplyNoiseTfOrWaitingRtaMagnitudeAxis(true);
            RefreshPinkRtaPlayUi();
            RefreshOperatorCleanChartStatus();
            ZenveTecDiag.Log($"[NoiseTF] play_stop source={source} (mode_leave)");
            return;
        }

        // From here the plain-stop path matches ApplyNoiseTfCompleteToLiveRtaCore: it clears the
        // measured source and the coherence overlay, then hands the chart to live RTA.
        _freezeMeasuredUntilNextMeasure = false;
        _measuredSeriesSource = MeasuredSeriesSourceKind.None;
        if (AnalysisPlot != null)
        {
            IsNoiseTfCoherenceOverlayVisible = false;
            AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(AnalysisPlot, false);
            HideLivePinkRtaFromChart();
            ClearLiveRtaBarCanvasOverlay();
        }

        // Auto level is armed before the mode switch and again after EnterLiveRtaSplOperatorMode,
        // so the settle window and frame counters start from the final handoff state.
        ArmRtaAutoLevelAfterNoiseTf($"noise_tf_stop:{source}");

        if (_operatorMeasurementMode != OperatorMeasurementMode.PinkNoiseTransferFunction)
        {
            SwitchOperatorMeasurementMode(
                OperatorMeasurementMode.PinkNoiseTransferFunction,
                $"noise_tf_stop:{source}");
        }

        StopNoiseTfRtaUnderlayVisuals($"handoff_stop:{source}");
        // Hold state, bar geometry, frame buffer, interpolation and scheduler are reset so that no
        // frame from the Noise TF session is drawn into the new RTA view.
        ResetLiveRtaSpectrumHoldState();
        InvalidateLiveRtaBarGeometry();
        _liveRtaRenderFrameBuffer.Reset();
        _liveRtaDisplayLerp.Reset();
        _liveRtaRenderScheduler.Reset();
        // Re-enter the fixed handoff state on every stop.
        EnterLiveRtaSplOperatorMode($"noise_tf_stop:{source}");
        ArmRtaAutoLevelAfterNoiseTf($"noise_tf_stop_rearm:{source}");
        ApplyLiveRtaPostNoiseTfViewport();
        ClearRtaDisplayPauseMessage();
        ApplyLiveRtaSplChartPresentation();
        NotifyLiveRtaFastDisplayChanged();
        OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
        StartLiveRtaRenderPipeline();

        // Capture is restarted only if the input monitor, the cancellation source or the running
        // timer is missing; reusing an active capture is tried before starting a new input
        // monitor.
        if (!_inputMonitorActive || _rtaCts == null || _rtaTimer is not { IsEnabled: true })
        {
            if (!TryReuseActiveCaptureForAmbientMonitor($"noise_tf_stop:{source}"))
                EnsureNoiseTfInputMonitor($"noise_tf_stop:{source}");
        }

        RequestImmediateAmbientRtaTick();
        RefreshPinkRtaPlayUi();
        RefreshOperatorCleanChartStatus();
        OnPropertyChanged(nameof(LiveRtaToggleButtonText));
        OnPropertyChanged(nameof(OperatorMeasureRowLiveRtaButtonText));
        StatusMessage = "Live RTA — waiting for first valid frame (auto level)…";

        ZenveTecDiag.Log(
            $"[NoiseTF] N1C.3M stop_to_live_rta source={source} " +
            $"mode={OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode)} " +
            $"liveRta={LiveRtaMonitorRequested} pendingAutoLevel={_rtaAutoLevelPending} " +
            $"capturing={_audioEngine.IsCapturing} fft={_rtaTimer is { IsEnabled: true }}");
    }

    internal void TransitionNoiseTfCompleteToLiveRta(string source)
    {
        // A handoff requested while a measurement is still marked active is deferred to the
        // dispatcher.
        if (IsMeasuring)
        {
            ScheduleDeferredNoiseTfLiveRtaHandoff(source);
            ZenveTecDiag.Log(
                $"[NoiseTF] measure_done_to_live_rta deferred source={source} measuring=true");
            return;
        }

        ApplyNoiseTfCompleteToLiveRtaCore(source);
    }

    private void ScheduleDeferredNoiseTfLiveRtaHandoff(string source)
    {
        var app = System.Windows.Application.Current;
        // Without an application dispatcher the handoff is skipped.
        if (app?.Dispatcher == null)
            return;
        app.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Checked again when the callback runs; if a measurement is still active, the handoff
            // is dropped and not queued again.
            if (IsMeasuring)
                return;
            ApplyNoiseTfCompleteToLiveRtaCore(source + ":deferred");
        });
    }

    private void ApplyNoiseTfCompleteToLiveRtaCore(string source)
    {
        _freezeMeasuredUntilNextMeasure = false;
        _measuredSeriesSource = MeasuredSeriesSourceKind.None;
        if (AnalysisPlot != null)
        {
            IsNoiseTfCoherenceOverlayVisible = false;
            AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(AnalysisPlot, false);
            ClearLiveRtaBarCanvasOverlay();
            AnalysisPlotFactory.ClearLiveRtaBarsOnly(AnalysisPlot, true);
        }

        // This reset and re-arm sequence matches StopNoiseTfPlay, except that the Noise TF session
        // is not reset here.
        StopNoiseTfRtaUnderlayVisuals($"handoff:{source}");
        ResetLiveRtaSpectrumHoldState();
        InvalidateLiveRtaBarGeometry();
        _liveRtaRenderFrameBuffer.Reset();
        _liveRtaDisplayLerp.Reset();
        _liveRtaRenderScheduler.Reset();
        ArmRtaAutoLevelAfterNoiseTf($"noise_tf_done:{source}");

        if (_operatorMeasurementMode != OperatorMeasurementMode.PinkNoiseTransferFunction)
        {
            SwitchOperatorMeasurementMode(
                OperatorMeasurementMode.PinkNoiseTransferFunction,
                $"noise_tf_done:{source}");
        }
        EnterLiveRtaSplOperatorMode($"noise_tf_done:{source}");
        ArmRtaAutoLevelAfterNoiseTf($"noise_tf_done_rearm:{source}");

        ApplyLiveRtaPostNoiseTfViewport();
        ClearRtaDisplayPauseMessage();
        ApplyLiveRtaSplChartPresentation();
        NotifyLiveRtaFastDisplayChanged();
        OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
        StartLiveRtaRenderPipeline();

        if (!_inputMonitorActive || _rtaCts == null || _rtaTimer is not { IsEnabled: true })
        {
            if (!TryReuseActiveCaptureForAmbientMonitor($"noise_tf_live_rta:{source}"))
                EnsureNoiseTfInputMonitor($"noise_tf_live_rta:{source}");
        }

        RequestImmediateAmbientRtaTick();
        RefreshPinkRtaPlayUi();
        RefreshOperatorCleanChartStatus();
        OnPropertyChanged(nameof(LiveRtaToggleButtonText));
        OnPropertyChanged(nameof(OperatorMeasureRowLiveRtaButtonText));
        StatusMessage = "Live RTA — mic đang nghe (check báo hú)…";

        ZenveTecDiag.Log(
            $"[NoiseTF] measure_done_to_live_rta source={source} " +
            $"liveRta={LiveRtaMonitorRequested} pendingAutoLevel={_rtaAutoLevelPending} " +
            $"capturing={_audioEngine.IsCapturing} fft={_rtaTimer is { IsEnabled: true }}");
    }

    internal void ApplyLiveRtaPostNoiseTfViewport()
    {
        if (AnalysisPlot == null)
            return;

        // One-shot auto-level runs on live RTA frames; avoid per-frame tick spam during settle.
        var logViewport = false;

        var liveScale = RtaChartAxisScaleHelper.ResolveLiveRtaLeveledScale();
        var ok = AnalysisPlotFactory.TryApplyRtaMagnitudeAxisStyle(
            AnalysisPlot,
            SelectedRtaDisplayLevelMode,
            _rtaMagnitudeAxisScrollDb,
            out var min,
            out var max,
            logViewport,
            liveScale);
        AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(AnalysisPlot, true);
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "LiveRTA-Leveled");
        // Applied min and max are stored from the out values even when the style call reports
        // failure; only the log depends on ok.
        _rtaMagnitudeAxisAppliedMin = min;
        _rtaMagnitudeAxisAppliedMax = max;
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
        if (ok)
        {
            DiagnosticLog.LiveRta(
                $"[LiveRTA] post_tf_viewport min={min:0} max={max:0} scroll={_rtaMagnitudeAxisScrollDb:0}");
        }
    }

    internal bool TryConsumeRtaOneShotAutoLevel(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> preOffsetLevelDb)
    {
        // Not pending means either never armed or already locked, so the frame is only checked for
        // a stuck level.
        if (!_rtaAutoLevelPending)
        {
            TryRescueStuckRtaAutoLevel(freqHz, preOffsetLevelDb);
            return false;
        }

        if (!RtaOneShotAutoLevelPolicy.TryComputeDisplayOffsetDb(
                freqHz,
                preOffsetLevelDb,
                out var offsetDb,
                out var robustMaxDb))
        {
            // A frame with no computable offset breaks the run of qualifying frames.
            _rtaAutoLevelLockStableFrames = 0;
            return false;
        }

        // Before locking, the offset eases toward each new target through SmoothOffset with 8.0,
        // and the viewport is reapplied on every such frame.
        _chartVerticalDisplayOffsetDb = LiveRtaDisplayBandLevelPolicy.SmoothOffset(
            _chartVerticalDisplayOffsetDb,
            offsetDb,
            8.0);
        _chartDisplayAutoFitEnabled = false;
        _liveRtaLeveledViewportActive = true;
        ApplyLiveRtaPostNoiseTfViewport();
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));

        // Lock only after the settle window AND the robust level passes the lock check
        // for 3 consecutive frames.
        if (Environment.TickCount64 < _rtaAutoLevelEarliestLockTick
            || !RtaOneShotAutoLevelPolicy.CanLockOneShot(robustMaxDb))
        {
            _rtaAutoLevelLockStableFrames = 0;
            return false;
        }

        // For example, armed at tick 10000 with frames every 100 ms: frames before 10450 reset the
        // count. The frames at 10500 and 10600 return false with counts 1 and 2, and the frame at
        // 10700 locks.
        _rtaAutoLevelLockStableFrames++;
        if (_rtaAutoLevelLockStableFrames < 3)
            return false;

        // LOCK merge — only snap offset to the stable band after the in-band settle.
        // Pre-lock ticks always converge freely so a wrong first guess is never frozen.
        _chartVerticalDisplayOffsetDb = offsetDb;

        // Clearing pending ends this auto-level run, so later frames go to the stuck-rescue check
        // instead.
        _rtaAutoLevelPending = false;
        _rtaAutoLevelLockStableFrames = 0;
        ZenveTecDiag.Log(
            $"[LiveRTA] N1C.3M one_shot_auto_level robustDb={robustMaxDb:0.##} " +
            $"targetDb={-3.0:0.##} offsetDb={offsetDb:0.##}");
        // The -3 dB target is written inline here and in the rescue drift check; the status text
        // reports the raw locked offset.
        StatusMessage = $"Live RTA — auto level {offsetDb:+0.0;-0.0} dB (robust {robustMaxDb:0.0} → {-3.0:0} dB).";
        return true;
    }

    private void TryRescueStuckRtaAutoLevel(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> preOffsetLevelDb)
    {
        if (_rtaAutoLevelStuckRescueUsed || !_liveRtaLeveledViewportActive)
            return;
        if (!IsSidebarLiveRtaMonitorActive())
            return;
        if (!RtaOneShotAutoLevelPolicy.TryComputeDisplayOffsetDb(
                freqHz, preOffsetLevelDb, out var offsetDb, out var robustMaxDb))
            return;
        if (!RtaOneShotAutoLevelPolicy.CanLockOneShot(robustMaxDb))
            return;

        // Drift is how far the displayed robust level sits from -3 dB; for example, offset -12 and
        // robust 4 give |-12 + 4 + 3| = 5 dB, and rescue proceeds only if that reaches
        // RtaAutoLevelStuckDriftDb.
        var drift = Math.Abs(
            _chartVerticalDisplayOffsetDb + robustMaxDb - (-3.0));
        if (drift < RtaAutoLevelStuckDriftDb)
            return;

        _rtaAutoLevelStuckRescueUsed = true;
        // Rescue re-arms the whole one-shot sequence, so the offset restarts from zero and the
        // settle window begins again.
        ArmRtaAutoLevelAfterNoiseTf("stuck_rescue");
        ZenveTecDiag.Log(
            $"[LiveRTA] auto_level_stuck_rescue driftDb={drift:0.#} robustDb={robustMaxDb:0.##} " +
            $"oldOffset={_chartVerticalDisplayOffsetDb:0.##} desired={offsetDb:0.##}");
    }

    /// <summary>
    /// The toolkit's RelayCommand source generator exposes this as AutoLevelLiveRtaCommand.
    /// </summary>
    [RelayCommand]
    private void AutoLevelLiveRta()
    {
        // Requires the sidebar live RTA monitor; otherwise only a toast is shown.
        if (!IsSidebarLiveRtaMonitorActive())
        {
            PushToast("Bật Live RTA trước khi Auto Level.");
            return;
        }

        ArmRtaAutoLevelAfterNoiseTf("manual");
        ApplyLiveRtaPostNoiseTfViewport();
        // Repainting from the last frame gives immediate feedback, while the lock itself still
        // waits for new frames through TryConsumeRtaOneShotAutoLevel.
        TryRepaintLiveRtaChartFromLastFrame(force: true);
        PushToast("Auto Level RTA — chờ frame ổn định…");
        ZenveTecDiag.Log("[LiveRTA] N1C.3M auto_level_manual armed");
    }
}
