/*
 * Runs the pink-noise transfer-function (TF) mode of the main view model. It starts the mic input
 * monitor and the play session, and on a worker thread it turns each captured interleaved buffer
 * into a Welch TF snapshot, a delay estimate and a `NoiseTfFrame`. Results reach the UI thread
 * through two routes: a latest-wins payload slot, and a queue that keeps every delay estimate. The
 * dispatcher drain picks one frame to paint (a fresh measurement, a gain/trim refresh, or a
 * display-revision refresh), holds to a chart paint interval, and records the rendered generation
 * and display revision so later drains don't repaint it. Session and generation ids tie worker
 * output to the current session, so entries from another session are dropped, and
 * `FinalizeNoiseTfMeasurementUi` ends a run by drawing the last cached frame or the raw arrays.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    #region Pink Noise TF (Magnitude + Phase)

    /// <summary>Tạo Mic input monitor + display meter — không compute hoặc ghi TF.</summary>
    internal void EnsureNoiseTfInputMonitor(string source)
    {
        // Outside NoiseTF operator mode, or with no mic selected, nothing is registered and no
        // capture is touched.
        if (!IsNoiseTfOperatorMode() || SelectedMic is null)
        {
            return;
        }

        // The consumer is registered before the measuring check, so it is recorded even when the
        // method returns early below; its tag is "noise_tf:" followed by the source.
        AddMicCaptureConsumer(MicCaptureConsumer.PinkAmbient, "noise_tf:" + source);
        // Clears the frozen measured viewport so the live display can update again.
        _freezeMeasuredUntilNextMeasure = false;
        ClearRtaDisplayPauseMessage();
        // Không khởi động lại capture NoiseTF khi đang measure.
        if (IsMeasuring || IsMeasureRunGateBusy)
        {
            return;
        }

        // When an already running capture can be handed over, nothing is reopened and the RTA
        // timer is started by that handoff.
        if (TryReuseActiveCaptureForNoiseTfMonitor(source))
        {
            return;
        }

        // Otherwise the monitor is requested and its start is scheduled asynchronously, without
        // waiting for it.
        RequestInputMonitorIfExplicitlyNeeded(source);
        ScheduleTryStartInputMonitorAsync();

        // An active monitor with its RTA timer already enabled needs no second StartLiveRta call.
        if (_inputMonitorActive && _rtaTimer is { IsEnabled: true })
        {
            return;
        }

        // The start-source tag is set before StartLiveRta so that start is attributed to this
        // path.
        _rtaTimerStartSource = "noise_tf_monitor";
        StartLiveRta();
    }

    /// <summary>
    /// Hands the active capture over to the NoiseTF input monitor without reopening it.
    /// Returns <c>false</c> when NoiseTF can't piggyback on an active capture.
    /// </summary>
    internal bool TryReuseActiveCaptureForNoiseTfMonitor(string source)
    {
        // Requires the engine to be capturing already; false lets EnsureNoiseTfInputMonitor go on
        // to request a new monitor instead.
        if (!IsNoiseTfOperatorMode() || SelectedMic is null || !_audioEngine.IsCapturing)
        {
            return false;
        }

        // An active monitor with a running RTA timer counts as success, so the handoff below is
        // not repeated.
        if (_inputMonitorActive && _rtaTimer is { IsEnabled: true })
        {
            return true;
        }

        // 1. Let go of the sweep measure session.
        HandoffSweepMeasureSessionToMonitor(source);

        // 2. Only now flip ownership to the monitor/NoiseTF side.
        SetAudioSessionOwner(ResolveInputMonitorSessionOwner(), source);
        // The monitor flag is raised and any pending pause request is cleared through
        // Volatile.Write, because the flag is an int shared across threads.
        _inputMonitorActive = true;
        Volatile.Write(ref _monitorPauseRequested, 0);
        // Begins a live mic monitor session on the currently applied routing snapshot.
        _liveMicMonitor.BeginSession(ResolveAppliedRoutingSnapshot(), source);
        MarkInputMonitorStartRequested();
        _rtaTimerStartSource = "noise_tf_handoff";
        StartLiveRta();
        // Hardware status and the smart meter display are refreshed only after ownership has
        // changed.
        SyncAudioHardwareStatus();
        RefreshOperatorSmartMeterDisplay();
        return true;
    }

    /// <summary>
    /// The generated command is enabled through CanToggleNoiseTfPlay, so the UI can only toggle
    /// while that check holds.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleNoiseTfPlay))]
    private void ToggleNoiseTfPlay()
    {
        // Each press flips the state: a running session stops, an idle one starts.
        if (IsNoiseTfRunning)
        {
            StopNoiseTfPlay("ui_button_stop");
        }
        else
        {
            StartNoiseTfPlay("ui_button_play");
        }
    }

    private bool CanToggleNoiseTfPlay()
    {
        // Matches the measuring guard in EnsureNoiseTfInputMonitor, so Play cannot be toggled
        // while a sweep measurement owns capture.
        return IsNoiseTfOperatorMode() && SelectedMic is not null && !IsMeasuring && !IsMeasureRunGateBusy;
    }

    internal void StartNoiseTfPlay(string source)
    {
        // When preflight fails, the reason (or a fallback text) becomes the status, and it is
        // published as an untrusted delay estimate with a NaN delay so the delay panel shows why.
        if (!TryValidateNoiseTfPreflight(out var reason))
        {
            var message = reason ?? "Noise TF cần REF + MIC. Kiểm tra routing REF/MIC.";
            StatusMessage = message;
            // A new generation id makes this failure estimate newer than any estimate already
            // applied to the delay state.
            PublishNoiseTfDelayState(NoiseTfDelayStatePolicy.ApplyEstimate(
                NoiseTfDelayState,
                new NoiseTfDelayEstimate(
                    Interlocked.Increment(ref _noiseTfGenerationId),
                    double.NaN,
                    NoiseTfDelayTrust.Untrusted,
                    message,
                    0d,
                    0d)));
            PushToast(message);
            RefreshOperatorCleanChartStatus();
            return;
        }

        // Earlier delay results are discarded before the running flag is raised, so a new play
        // never shows the previous run's delay.
        ResetNoiseTfSession("play_start", preserveDelayResults: false);
        // The running flag is set before the chart layout and monitor steps that follow.
        IsNoiseTfRunning = true;
        ApplyNoiseTfChartLayout();
        ApplyNoiseTfMagnitudeAxisView(force: true);
        EnsureNoiseTfInputMonitor(source);
        EnsureNoiseTfMeterTimer();
        // The RTA underlay pipeline is started only when the live RTA monitor is requested.
        if (LiveRtaMonitorRequested)
        {
            EnsureNoiseTfRtaUnderlayPipelineActive("play_start");
        }

        RefreshPinkRtaPlayUi();
        RefreshOperatorCleanChartStatus();
        ZenveTecDiag.Log($"[NoiseTF] play_start source={source}");
    }

    #endregion

    #region Noise TF playback (pink loop + FFT)

    /// <summary>
    /// When <b>any</b> acquisition path stops (Play / measurement / monitor), rebuild the Mag/Phase axes
    /// to the final state and unfreeze RTA — idempotent and safe to call from every exit route.
    /// </summary>
    internal void FinalizeNoiseTfMeasurementUi(bool stoppedEarly = false)
    {
        // The pink loop stops and the running flag drops first, so the worker tick no longer runs
        // for this session while the final frame is drawn.
        StopPinkPlaybackLoop();
        IsNoiseTfRunning = false;

        var rendered = false;
        var measurement = _noiseTfLastMeasurementFrame;
        // The cached frame is used only if it belongs to the current session and has at least one
        // bin; a frame left from an earlier session is ignored.
        if (measurement is not null
            && measurement.SessionId == Volatile.Read(in _noiseTfSessionId)
            && measurement.FrequenciesHz.Length > 0)
        {
            // Builds the display frame with the current trim and delay context, draws it, and
            // keeps it as the last rendered frame.
            var finalFrame = BuildAndRenderNoiseTfDisplayFrame(measurement);
            _noiseTfLastRenderedDisplayFrame = finalFrame;
            rendered = true;
        }
        else
        {
            // Pipeline never cached a measurement frame — fall back to the raw capture.
            var freq = _noiseTfFreqHz;
            var magDb = _noiseTfMagDb;
            if (freq is { Length: > 0 } && magDb is { Length: > 0 } && freq.Length == magDb.Length)
            {
                // applyTrimAndPhase is true here because these raw arrays never went through the
                // display frame builder.
                rendered = TryUpdateNoiseTfCharts(
                    freq,
                    magDb,
                    _noiseTfPhaseDeg,
                    _noiseTfCoherence,
                    applyTrimAndPhase: true,
                    coherenceDisplay: null,
                    phaseSeriesOpacity: 1.0);
            }
        }

        // Stopped Auto NoiseTF keeps its curve visible but editable: freeze only the live RTA/Merge
        // overlay. Plain Pink Noise TF still uses the fully frozen measured viewport.
        _freezeMeasuredUntilNextMeasure = rendered && !LiveRtaMonitorRequested;
        _measuredSeriesSource = rendered
            ? MeasuredSeriesSourceKind.NoiseTfMeasured
            : MeasuredSeriesSourceKind.None;

        // Hand the plot back cleanly: tear down leftover LIVE RTA bars and rescale around what
        // actually rendered (or the neutral waiting range if there's no capture to show).
        if (AnalysisPlot is { } plot)
        {
            // Leftover live RTA bars and their canvas overlay are removed in both branches, before
            // the axes are rescaled.
            AnalysisPlotFactory.ClearLiveRtaBarsOnly(plot);
            ClearLiveRtaBarCanvasOverlay();
            if (rendered)
            {
                // After a successful render, the measured series is shown and the NoiseTF
                // magnitude axis is forced; otherwise the waiting range is applied.
                AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(plot, visible: true);
                ApplyNoiseTfMagnitudeAxisView(force: true);
            }
            else
            {
                ApplyNoiseTfOrWaitingRtaMagnitudeAxis(force: true);
            }
        }
        else
        {
            ApplyNoiseTfOrWaitingRtaMagnitudeAxis(force: true);
        }

        // The phase axis is rebuilt whatever happened; InvalidatePlot(false) redraws without
        // asking the plots to refresh their data.
        ApplyNoiseTfPhaseAxisView();
        AnalysisPlot?.InvalidatePlot(false);
        AnalysisPhasePlot?.InvalidatePlot(false);

        if (rendered)
        {
            // The coherence mean is formatted to two decimals next to the candidate delay and its
            // trust label.
            StatusMessage = $"Pink Noise TF — Mag/Phase/Delay. Coherence mean={NoiseTfCoherenceMean:0.00} · " +
                            $"Delay={NoiseTfCandidateDelayText} ({NoiseTfCandidateTrustLabel}).";
            DisplayPipelineStatus = NoiseTfStatusText;
        }
        else
        {
            // stoppedEarly only picks the message; in both cases the status also becomes the
            // pipeline status.
            StatusMessage = stoppedEarly
                ? "Pink Noise TF dừng sớm — chưa đủ Welch average."
                : "Pink Noise TF — chưa đủ dữ liệu REF/MIC. Kiểm tra routing và gain.";
            DisplayPipelineStatus = StatusMessage;
        }

        if (AnalysisPlot is not null)
        {
            // Manual EQ overlays are redrawn only when an analysis plot exists.
            ManualEq.RefreshAllOverlays();
        }
    }

    /// <summary>
    /// Run on the NoiseTF worker thread for each slice while <see cref="IsNoiseTfRunning"/>.
    /// Computes Welch TF from raw REF/MIC; display gain is applied on the UI thread only.
    /// </summary>
    private bool TryProcessNoiseTfWorkerTick(
        ReadOnlySpan<float> interleaved,
        int channels,
        double sampleRateHz,
        int fftSize,
        LiveMeterSnapshot meterSnap)
    {
        // Without resolvable REF and MIC channel indices the tick publishes nothing.
        if (!TryResolveNoiseTfRefMicChannels(out var refIndex, out var micIndex))
        {
            return false;
        }

        // Frames per channel, clamped to between 1 and 4 FFT sizes; e.g. 4800 interleaved stereo
        // samples make 2400 frames, and with fftSize 1024 that stays 2400. Max(1, channels) avoids
        // a division by zero.
        var alignSlice = Math.Clamp(interleaved.Length / Math.Max(1, channels), fftSize, fftSize * 4);
        // The preview slice spans at least two FFT sizes: for the same 2400 frames and fftSize
        // 1024 it is 2400, provided fftSize times AutoEqLivePreviewMinPointCount is at least 2400.
        var livePreviewSlice = Math.Clamp(interleaved.Length / Math.Max(1, channels),
            fftSize * 2,
            fftSize * AutoEqLivePreviewMinPointCount);
        // The fine REF/MIC pair feeds the Welch average; if it can't be extracted, the whole tick
        // is skipped.
        if (!TransferFunctionCoherenceHelper.TryExtractRefMicMono(
                interleaved,
                channels,
                refIndex,
                micIndex,
                alignSlice,
                out var fineRef,
                out var fineMic))
        {
            return false;
        }

        // The wider pair is used only by the delay estimator; if it can't be extracted, the
        // estimator falls back to the fine pair.
        if (!TransferFunctionCoherenceHelper.TryExtractRefMicMono(
                interleaved,
                channels,
                refIndex,
                micIndex,
                livePreviewSlice,
                out var chartRef,
                out var chartMic))
        {
            chartRef = fineRef;
            chartMic = fineMic;
        }

        // Pin the committed FFT size for this session so Welch does not mix frames of
        // different sizes when the callback buffer size wobbles.
        if (_noiseTfLockedFftSize <= 0)
        {
            _noiseTfLockedFftSize = fftSize;
        }
        else if (fftSize != _noiseTfLockedFftSize)
        {
            // Exchange returns the old flag, so the mismatch is logged only once while the flag
            // stays armed.
            if (Interlocked.Exchange(ref _noiseTfFftLockLogArmed, 1) == 0)
            {
                ZenveTecDiag.Log($"[NoiseTF] fft pinned {_noiseTfLockedFftSize} (ignored flap {fftSize}) — keep Welch average");
            }

            fftSize = _noiseTfLockedFftSize;
        }

        _noiseTfLastFftSize = fftSize;
        // A zero or negative count means no new Welch segment was added, so no snapshot or frame
        // is built.
        var pushed = _noiseTfService.PushWelchSegments(fineRef, fineMic, fftSize);
        if (pushed <= 0)
        {
            return false;
        }

        // A snapshot needs at least 4 averaged frames; a null snapshot is treated as a failure
        // too.
        if (!_noiseTfService.TryBuildSnapshot(
                fftSize,
                (int)Math.Round(sampleRateHz),
                meterSnap.RefDbfs,
                meterSnap.MicDbfs,
                hasExternalRef: true,
                out var snap,
                minFrameCount: 4) || snap is null)
        {
            return false;
        }

        var coherenceMean = snap.CoherenceMean;
        var refRaw = snap.RefRmsDbfs;
        var micRaw = snap.MicRmsDbfs;

        var freq = snap.FrequenciesHz;
        var magRaw = snap.MagnitudeDb;
        var gammaChart = snap.CoherenceGamma2;
        var phRadRaw = snap.PhaseRadians;
        // Phase is converted from radians to degrees for charts and the estimator, e.g. π/2
        // becomes 90.
        var phDegRaw = new double[phRadRaw.Length];
        for (var i = 0; i < phDegRaw.Length; i++)
        {
            phDegRaw[i] = phRadRaw[i] * (180.0 / Math.PI);
        }

        var findMode = SelectedNoiseTfFindMode;
        var fineBand = NoiseTfFineAnalysisBand.Resolve(freq, magRaw, findMode, NoiseTfFindBandLowHz, NoiseTfFindBandHighHz);
        // Non-Normal find modes only apply when the band is LF-limited; otherwise fall back to Normal.
        var effectiveFindMode = findMode;
        // The override flag is 1 while an override is in force and goes back to 0 otherwise, so
        // the log fires once each time a mode change triggers an override.
        if (!fineBand.IsLfLimited && findMode != NoiseTfFindMode.Normal)
        {
            if (Interlocked.Exchange(ref _noiseTfFindModeOverrideActive, 1) == 0)
            {
                ZenveTecDiag.Log(
                    $"[NoiseTF] find_mode override {findMode}→Normal (broadband Mag, source={fineBand.Source})");
            }

            effectiveFindMode = NoiseTfFindMode.Normal;
        }
        else
        {
            Interlocked.Exchange(ref _noiseTfFindModeOverrideActive, 0);
        }

        // The sub-band coherence mean is used only in a non-Normal mode when it is finite and
        // above 1e-6; e.g. a NaN sub-band mean falls back to the overall coherence mean.
        var subCoh = effectiveFindMode == NoiseTfFindMode.Normal
                     || !double.IsFinite(_noiseTfSubBandCoherenceMean)
                     || _noiseTfSubBandCoherenceMean <= 1e-6
            ? coherenceMean
            : _noiseTfSubBandCoherenceMean;

        // One new generation id is shared by the delay estimate and the frame built from this
        // tick.
        var gen = Interlocked.Increment(ref _noiseTfGenerationId);
        var rawDelayEstimate = NoiseTfDelayEstimator.ToEstimate(
            NoiseTfDelayEstimator.Estimate(
                chartRef,
                chartMic,
                sampleRateHz,
                subCoh,
                effectiveFindMode,
                effectiveFindMode == NoiseTfFindMode.Normal ? null : _noiseTfSubDelayTracker,
                freq,
                phDegRaw,
                NoiseTfFindBandLowHz,
                NoiseTfFindBandHighHz),
            subCoh,
            gen);

        // The frame is stamped with the session id read now; the drain compares it with the
        // current session and ignores frames from another session.
        var measurementFrame = new NoiseTfFrame
        {
            GenerationId = gen,
            SessionId = Volatile.Read(in _noiseTfSessionId),
            Timestamp = DateTimeOffset.UtcNow,
            FrequenciesHz = freq,
            RawMagnitudeDb = magRaw,
            RawPhaseDegrees = phDegRaw,
            Coherence = gammaChart,
            CoherenceMean = coherenceMean,
            MicRawLevelDbfs = micRaw,
            RefRawLevelDbfs = refRaw,
            CurrentDelayEstimate = rawDelayEstimate,
        };

        var uiPayload = new NoiseTfUiPayload
        {
            Frame = measurementFrame,
        };
        // Delay estimates go into a queue rather than the single payload slot, so each one is
        // applied even when payloads overwrite each other.
        _noiseTfDelayEstimateQueue.Enqueue((uiPayload.SessionId, rawDelayEstimate));
        PublishNoiseTfUiPayload(uiPayload);
        return true;
    }

    private void PublishNoiseTfUiPayload(NoiseTfUiPayload payload)
    {
        // Latest wins: a payload the UI has not consumed yet is simply replaced.
        Interlocked.Exchange(ref _noiseTfLatestUiPayload, payload);
        ScheduleNoiseTfUiDrain();
    }

    private void ScheduleNoiseTfUiDrain()
    {
        // If a drain is already pending, the post is only counted as coalesced; that pending drain
        // will read the newest payload.
        if (!NoiseTfUiCoalesceGate.TryBeginPending(ref _noiseTfUiDispatchPending))
        {
            UiPerformanceCounters.RecordDispatcherPostSkipped();
            UiPerformanceCounters.RecordDispatcherRenderPostRequested();
            UiPerformanceCounters.RecordDispatcherRenderPostCoalesced();
            return;
        }

        UiPerformanceCounters.RecordDispatcherPost();
        UiPerformanceCounters.RecordDispatcherRenderPostRequested();
        UiPerformanceCounters.RecordDispatcherRenderPostExecuted();
        NoiseTfPerformanceCounters.RecordDispatcherPost();
        var app = Application.Current;
        // With no application dispatcher, the pending flag is cleared and the drain runs right
        // away on the calling thread.
        if (app?.Dispatcher is null)
        {
            NoiseTfUiCoalesceGate.ClearPending(ref _noiseTfUiDispatchPending);
            DrainLatestNoiseTfUiPayload();
            return;
        }

        // Background priority lets input and rendering work on the dispatcher run before the
        // drain.
        app.Dispatcher.BeginInvoke(
            new Action(DrainLatestNoiseTfUiPayload),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Wake the UI drain after <paramref name="delayMs"/> when the global chart throttle defers a paint.
    /// Without this, latest-wins TF payloads can no-op in the same throttle window and never refresh the
    /// chart until another path schedules a drain.
    /// </summary>
    private void ScheduleNoiseTfChartThrottleWake(int delayMs)
    {
        var app = Application.Current;
        // With no dispatcher or a non-positive delay, no timer is used and a drain is scheduled at
        // once.
        if (app?.Dispatcher is null || delayMs <= 0)
        {
            ScheduleNoiseTfUiDrain();
            return;
        }

        // The timer is created once on the application dispatcher and reused by later wakes.
        if (_noiseTfChartThrottleTimer is null)
        {
            _noiseTfChartThrottleTimer = new DispatcherTimer(
                DispatcherPriority.Background,
                app.Dispatcher);
            _noiseTfChartThrottleTimer.Tick += OnNoiseTfChartThrottleTimerTick;
        }

        // Stopping before setting the interval restarts the countdown, so a repeated call moves
        // the wake later; the interval is clamped, e.g. 400 ms becomes 250.
        _noiseTfChartThrottleTimer.Stop();
        _noiseTfChartThrottleTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(delayMs, 1, 250));
        _noiseTfChartThrottleTimer.Start();
    }

    private void OnNoiseTfChartThrottleTimerTick(object? sender, EventArgs e)
    {
        // The timer acts one-shot: it stops on its first tick and asks for one drain.
        _noiseTfChartThrottleTimer?.Stop();
        ScheduleNoiseTfUiDrain();
    }

    private void StopNoiseTfChartThrottleTimer()
    {
        if (_noiseTfChartThrottleTimer is null)
        {
            return;
        }

        // Unsubscribing and dropping the timer means the next wake builds a new one.
        _noiseTfChartThrottleTimer.Stop();
        _noiseTfChartThrottleTimer.Tick -= OnNoiseTfChartThrottleTimerTick;
        _noiseTfChartThrottleTimer = null;
    }

    private void DrainLatestNoiseTfUiPayload()
    {
        var drainSw = Stopwatch.StartNew();
        try
        {
            // Queued delay estimates are applied first, so NoiseTfDelayState is current before a
            // display frame is built from it.
            DrainNoiseTfDelayEstimateQueue();
            var currentSessionId = Volatile.Read(in _noiseTfSessionId);
            // A pending display context is consumed atomically; without one, a fresh context is
            // captured from the current trims and delay state.
            var refreshContext = Interlocked.Exchange(ref _noiseTfLatestDisplayContext, null)
                                 ?? CaptureNoiseTfDisplayRefreshContext();
            // The trim request flag is consumed here, and it or a gain-only context forces a
            // refresh of the cached measurement.
            var forceTrimRefresh = Interlocked.Exchange(ref _noiseTfTrimRefreshRequested, 0) != 0;
            var forceGainRefresh = forceTrimRefresh || refreshContext.IsGainOnlyRefresh;

            // The payload is only peeked here; it is taken from the slot later, just before it is
            // painted.
            var measurementPayload = Volatile.Read(in _noiseTfLatestUiPayload);
            var payloadComplete = measurementPayload is not null
                                 && NoiseTfChartReadiness.IsCompleteFrame(measurementPayload.Frame);
            // Fresh means: from the current session, with a generation newer than the last one
            // rendered, in operator mode, and complete.
            var hasFreshMeasurement =
                (measurementPayload is not null
                 && measurementPayload.SessionId == currentSessionId
                 && measurementPayload.GenerationId > _noiseTfLastRenderedGeneration
                 && IsNoiseTfOperatorMode())
                && payloadComplete;

            // Rendering is allowed while the pipeline runs, when a fresh payload is waiting, or
            // when a cached measurement exists to redraw.
            var pipelineActive = IsNoiseTfOperatorMode()
                                 && (IsNoiseTfPipelineActive() || hasFreshMeasurement
                                                               || _noiseTfLastMeasurementFrame is not null);

            NoiseTfFrame? selected = null;
            var consumeMeasurementPayload = false;
            // A gain or trim refresh repaints the cached measurement ahead of any new payload; if
            // ShouldRender refuses it, the fresh-payload path is tried next.
            if (forceGainRefresh)
            {
                var refreshMeasurement = _noiseTfLastMeasurementFrame;
                // Do not publish placeholder columns — that replaces a
                // valid measured chart with a flat invalid pipeline.
                if (refreshMeasurement is not null
                    && refreshMeasurement.SessionId == currentSessionId
                    && IsNoiseTfOperatorMode()
                    && NoiseTfChartReadiness.IsCompleteFrame(refreshMeasurement)
                    && NoiseTfUiCoalesceGate.ShouldRender(
                        refreshMeasurement.SessionId,
                        refreshMeasurement.GenerationId,
                        refreshContext.DisplayRevision,
                        currentSessionId,
                        _noiseTfLastRenderedGeneration,
                        _noiseTfLastRenderedDisplayRevision,
                        modeAllowsRender: pipelineActive))
                {
                    selected = refreshMeasurement;
                }
            }

            if (selected is null)
            {
                if (hasFreshMeasurement)
                {
                    // The payload is taken atomically; one the worker publishes after this point
                    // stays in the slot for the next drain.
                    var candidate = Interlocked.Exchange(ref _noiseTfLatestUiPayload, null);
                    if (candidate is not null
                        && NoiseTfChartReadiness.IsCompleteFrame(candidate.Frame)
                        && NoiseTfUiCoalesceGate.ShouldRender(
                            candidate.SessionId,
                            candidate.GenerationId,
                            refreshContext.DisplayRevision,
                            currentSessionId,
                            _noiseTfLastRenderedGeneration,
                            _noiseTfLastRenderedDisplayRevision,
                            modeAllowsRender: pipelineActive && IsNoiseTfOperatorMode()))
                    {
                        var timestampTicks = Environment.TickCount64;
                        var manualGainRefresh = forceTrimRefresh || forceGainRefresh;
                        // While the pipeline is active, charts are painted no more often than the
                        // larger of the two interval constants.
                        var paintIntervalMs = IsNoiseTfPipelineActive()
                            ? Math.Max(ChartUiThrottleMs, AutoEqLivePreviewMinIntervalMs)
                            : ChartUiThrottleMs;
                        if (!NoiseTfUiRefreshGate.ShouldPaintChart(
                                timestampTicks,
                                _noiseTfLastChartPaintTicks,
                                paintIntervalMs,
                                manualGainRefresh))
                        {
                            // Global chart floor: defer paint but still update meters. Re-queue the
                            // latest-wins payload so a later tick can paint after the interval.
                            ApplyNoiseTfMeasurementFields(candidate.Frame);
                            NoiseTfPerformanceCounters.RecordDroppedDisplayFrame();
                            // CompareExchange puts the candidate back only if the slot is still
                            // empty, so a newer payload published meanwhile wins.
                            Interlocked.CompareExchange(ref _noiseTfLatestUiPayload, candidate, null);
                            // This flag tells the finally block not to reschedule; the throttle
                            // timer is what wakes the next drain.
                            Interlocked.Exchange(ref _noiseTfSuppressDrainReschedule, 1);
                            ScheduleNoiseTfChartThrottleWake(
                                NoiseTfUiRefreshGate.RemainingIntervalMs(
                                    timestampTicks,
                                    _noiseTfLastChartPaintTicks,
                                    paintIntervalMs));
                            return;
                        }

                        selected = candidate.Frame;
                        consumeMeasurementPayload = true;
                    }

                    // An incomplete frame from the current session updates levels and cached
                    // fields but draws nothing.
                    if (candidate is not null
                        && candidate.SessionId == currentSessionId
                        && !NoiseTfChartReadiness.IsCompleteFrame(candidate.Frame))
                    {
                        ApplyNoiseTfMeasurementFields(candidate.Frame);
                        return;
                    }
                }
                else if (forceTrimRefresh || refreshContext.DisplayRevision > _noiseTfLastRenderedDisplayRevision)
                {
                    // With no fresh payload, the cached measurement is redrawn when a trim was
                    // requested or the display revision moved on, e.g. revision 7 against a
                    // rendered 6.
                    var measurementFrame = _noiseTfLastMeasurementFrame;
                    if (measurementFrame is not null
                        && measurementFrame.SessionId == currentSessionId
                        && IsNoiseTfOperatorMode()
                        && NoiseTfChartReadiness.IsCompleteFrame(measurementFrame)
                        && NoiseTfUiCoalesceGate.ShouldRender(
                            measurementFrame.SessionId,
                            measurementFrame.GenerationId,
                            refreshContext.DisplayRevision,
                            currentSessionId,
                            _noiseTfLastRenderedGeneration,
                            _noiseTfLastRenderedDisplayRevision,
                            modeAllowsRender: pipelineActive))
                    {
                        selected = measurementFrame;
                    }
                }
            }

            if (selected is null)
            {
                return;
            }

            // Fields are applied only for a newly consumed payload; the refresh paths redraw a
            // frame whose fields are already applied.
            if (consumeMeasurementPayload)
            {
                ApplyNoiseTfMeasurementFields(selected);
            }

            // The display frame is built from the same refresh context that ShouldRender checked,
            // so its revision matches the one recorded below.
            var displayFrame = BuildNoiseTfDisplayFrame(selected, refreshContext);
            NoiseTfPhaseDisplayStatusLine = displayFrame.PhaseDisplayStatusLine;
            ApplyNoiseTfSuggestedPhaseViewport(displayFrame);
            var chartsReflectRequestedDisplay = TryUpdateNoiseTfCharts(
                displayFrame.FrequenciesHz,
                displayFrame.DisplayMagnitudeDb,
                displayFrame.DisplayPhaseDegrees,
                displayFrame.Coherence,
                applyTrimAndPhase: false,
                coherenceDisplay: displayFrame.CoherenceDisplay,
                phaseSeriesOpacity: displayFrame.PhaseSeriesOpacity);

            // Mark the complete generation as rendered only when the charts actually updated.
            if (!NoiseTfChartReadiness.ShouldMarkCompleteGenerationRendered(
                    modeAllowsRender: pipelineActive && IsNoiseTfOperatorMode(),
                    frameIsComplete: true,
                    chartUpdateSucceeded: chartsReflectRequestedDisplay))
            {
                // When the charts didn't update, generation and revision stay unchanged, so a
                // later drain can render this frame again.
                return;
            }

            // These values drive the ShouldRender and ShouldPaintChart checks in the next drain.
            _noiseTfLastRenderedDisplayFrame = displayFrame;
            _noiseTfLastRenderedGeneration = selected.GenerationId;
            _noiseTfLastRenderedDisplayRevision = refreshContext.DisplayRevision;
            _noiseTfLastChartPaintTicks = Environment.TickCount64;
            NoiseTfPerformanceCounters.RecordUiRefresh();
            // Property and command notifications are raised only when a new measurement was
            // painted, not on refresh-only repaints.
            if (consumeMeasurementPayload)
            {
                _measuredSeriesSource = MeasuredSeriesSourceKind.NoiseTfMeasured;
                RefreshOperatorCleanChartStatus();
                OnPropertyChanged(nameof(IsNoiseTfPhaseDisplayAvailable));
                OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
                OnPropertyChanged(nameof(HasNoiseTfPhaseDisplayData));
                FineNoiseTfDelayCommand.NotifyCanExecuteChanged();
            }
        }
        finally
        {
            // Drain time is recorded on every exit path, including early returns.
            NoiseTfPerformanceCounters.RecordFrameMs(drainSw.ElapsedMilliseconds);
            if (Interlocked.Exchange(ref _noiseTfSuppressDrainReschedule, 0) != 0)
            {
                // Latest payload was parked for a global-throttle wake; do not spin the dispatcher.
                NoiseTfUiCoalesceGate.ClearPending(ref _noiseTfUiDispatchPending);
            }
            else
            {
                // A new drain is considered only when a payload, a trim request or a display
                // context is still waiting.
                var hasLatestUiPayload = Volatile.Read(in _noiseTfLatestUiPayload) is not null;
                var hasLatestDisplayContext =
                    Volatile.Read(in _noiseTfTrimRefreshRequested) != 0
                    || Volatile.Read(in _noiseTfLatestDisplayContext) is not null;
                if (NoiseTfUiCoalesceGate.TryRescheduleAfterDrain(
                        ref _noiseTfUiDispatchPending,
                        hasLatestUiPayload,
                        hasLatestDisplayContext))
                {
                    NoiseTfPerformanceCounters.RecordDispatcherPost();
                    var app = Application.Current;
                    if (app?.Dispatcher is null)
                    {
                        // With no dispatcher, the follow-up drain runs recursively on the current
                        // thread.
                        DrainLatestNoiseTfUiPayload();
                    }
                    else
                    {
                        app.Dispatcher.BeginInvoke(
                            new Action(DrainLatestNoiseTfUiPayload),
                            DispatcherPriority.Background);
                    }
                }
            }
        }
    }

    private void DrainNoiseTfDelayEstimateQueue()
    {
        var currentSessionId = Volatile.Read(in _noiseTfSessionId);
        var state = NoiseTfDelayState;
        var changed = false;
        // The whole queue is emptied each time; entries outside operator mode or from another
        // session are dequeued and discarded so they don't build up.
        while (_noiseTfDelayEstimateQueue.TryDequeue(out var queued))
        {
            if (!IsNoiseTfOperatorMode())
            {
                continue;
            }

            if (queued.SessionId != currentSessionId)
            {
                continue;
            }

            // Estimates are folded into the delay state in the order they were queued.
            state = NoiseTfDelayStatePolicy.ApplyEstimate(state, queued.Estimate);
            changed = true;
        }

        // With nothing applied, no state is published and no notifications are raised.
        if (!changed)
        {
            return;
        }

        // Confidence is resolved first because the stability tracker reads its Stable01 value.
        ResolveNoiseTfConfidence01();
        var nowTicks = DateTimeOffset.UtcNow.UtcTicks;
        // The stability tracker observes the accepted candidate, or the current estimate when none
        // is accepted, with the current time in UTC ticks.
        var displayCandidate = _noiseTfCandidateStability.ObserveAndResolveDisplayCandidate(
            state.AcceptedCandidate ?? state.CurrentEstimate,
            _noiseTfConfidenceState.Stable01,
            nowTicks,
            state.IsInserted);

        // The accepted candidate is replaced by the stable display candidate only while the delay
        // is not inserted; once inserted, the accepted candidate stays fixed.
        if (!state.IsInserted && displayCandidate is not null)
        {
            state = state with { AcceptedCandidate = displayCandidate };
        }

        // The merged state is published once per drain, then the candidate status, basic result
        // and Auto NoiseTF availability are refreshed.
        PublishNoiseTfDelayState(state);
        OnPropertyChanged(nameof(NoiseTfStableCandidateStatusLine));
        NotifyNoiseTfBasicResultChanged();
        RefreshLatchedCanAutoNoiseTf();
    }

    private void ApplyNoiseTfMeasurementFields(NoiseTfFrame frame)
    {
        // The frame becomes the cached measurement that the finalize and refresh paths redraw; the
        // array fields hold the same array references.
        _noiseTfLastMeasurementFrame = frame;
        _noiseTfFreqHz = frame.FrequenciesHz;
        _noiseTfMagDb = frame.RawMagnitudeDb;
        _noiseTfPhaseDeg = frame.RawPhaseDegrees;
        _noiseTfCoherence = frame.Coherence;
        NoiseTfCoherenceMean = frame.CoherenceMean;
        NoiseTfRefLevelDbfs = frame.RefRawLevelDbfs;
        NoiseTfMicLevelDbfs = frame.MicRawLevelDbfs;
        // Meter targets are set here and the meter timer is ensured so the meters move toward the
        // new levels.
        _noiseTfMicMeterTargetDbfs = frame.MicRawLevelDbfs;
        _noiseTfRefMeterTargetDbfs = frame.RefRawLevelDbfs;
        RefreshNoiseTfSubBandEvaluation();
        EnsureNoiseTfMeterTimer();
    }

    private void ApplyNoiseTfUiPayload(NoiseTfUiPayload payload)
    {
        // Fields are always applied; an incomplete frame stops there without drawing.
        ApplyNoiseTfMeasurementFields(payload.Frame);

        if (!NoiseTfChartReadiness.IsCompleteFrame(payload.Frame))
        {
            return;
        }

        // Unlike the drain, this path skips the coalescing gate and paint throttle, and records
        // the revision from the field instead of a captured context.
        var displayFrame = BuildNoiseTfDisplayFrame(payload.Frame);
        NoiseTfPhaseDisplayStatusLine = displayFrame.PhaseDisplayStatusLine;
        ApplyNoiseTfSuggestedPhaseViewport(displayFrame);
        var chartsReflectRequestedDisplay = TryUpdateNoiseTfCharts(
            displayFrame.FrequenciesHz,
            displayFrame.DisplayMagnitudeDb,
            displayFrame.DisplayPhaseDegrees,
            displayFrame.Coherence,
            applyTrimAndPhase: false,
            coherenceDisplay: displayFrame.CoherenceDisplay,
            phaseSeriesOpacity: displayFrame.PhaseSeriesOpacity);
        // A failed chart update leaves the rendered generation and revision unchanged.
        if (!chartsReflectRequestedDisplay)
        {
            return;
        }

        _noiseTfLastRenderedDisplayFrame = displayFrame;
        _noiseTfLastRenderedGeneration = payload.GenerationId;
        _noiseTfLastRenderedDisplayRevision = _noiseTfDisplayRevision;
        _measuredSeriesSource = MeasuredSeriesSourceKind.NoiseTfMeasured;
        RefreshOperatorCleanChartStatus();
        OnPropertyChanged(nameof(IsNoiseTfPhaseDisplayAvailable));
        OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
        OnPropertyChanged(nameof(HasNoiseTfPhaseDisplayData));
        FineNoiseTfDelayCommand.NotifyCanExecuteChanged();
    }

    private NoiseTfDisplayRefreshContext CaptureNoiseTfDisplayRefreshContext(bool isGainOnly = false)
    {
        // The values are captured together so one drain builds and checks with a consistent set of
        // revision, session, trims, delay state, last generation and manual offset.
        return NoiseTfDisplayFrameBuilder.CaptureRefreshContext(
            _noiseTfDisplayRevision,
            Volatile.Read(in _noiseTfSessionId),
            NoiseTfMicDigitalTrimDb,
            NoiseTfRefDigitalTrimDb,
            NoiseTfDelayState,
            _noiseTfLastMeasurementFrame?.GenerationId ?? 0L,
            isGainOnly,
            _noiseTfManualPreviewOffsetMs);
    }

    /// <summary>
    /// Builds the display frame (trim/gain/coherence/alignment/smoothing) without touching the charts.
    /// </summary>
    private NoiseTfDisplayFrame BuildNoiseTfDisplayFrame(
        NoiseTfFrame measurement,
        NoiseTfDisplayRefreshContext? refreshContext = null)
    {
        // Without a supplied context, one is captured now from the current state.
        var frozenContext = refreshContext ?? CaptureNoiseTfDisplayRefreshContext();
        // Magnitude smoothing width follows the RTA display resolution; phase smoothing width
        // follows the phase readability mode.
        var smoothingHalfWidthOct = OctaveSmoothingHelper.ResolveHalfWidthOct(SelectedRtaDisplayResolution);
        var phaseHideThreshold = NoiseTfPhaseDisplayCoherenceThreshold;
        return NoiseTfDisplayFrameBuilder.Build(
            measurement,
            frozenContext,
            NoiseTfDelayState,
            phaseHideThreshold,
            NoiseTfBlankMagnitudeByCoherence,
            NoiseTfBlankPhaseByCoherence,
            NoiseTfCoherenceDisplayMode,
            smoothingHalfWidthOct,
            MineLix.Services.Ui.NoiseTfPhaseSmoothingPolicy.ResolveHalfWidthOct(NoiseTfPhaseChartReadabilityMode),
            phaseDisplayOptions: CreateNoiseTfPhaseDisplayBuildOptions());
    }

    private NoiseTfDisplayFrame BuildAndRenderNoiseTfDisplayFrame(
        NoiseTfFrame measurement,
        NoiseTfDisplayRefreshContext? refreshContext = null)
    {
        // The chart update result is ignored and the rendered generation is not recorded; callers
        // such as FinalizeNoiseTfMeasurementUi store the returned frame themselves.
        var frame = BuildNoiseTfDisplayFrame(measurement, refreshContext);
        NoiseTfPhaseDisplayStatusLine = frame.PhaseDisplayStatusLine;
        ApplyNoiseTfSuggestedPhaseViewport(frame);
        TryUpdateNoiseTfCharts(
            frame.FrequenciesHz,
            frame.DisplayMagnitudeDb,
            frame.DisplayPhaseDegrees,
            frame.Coherence,
            applyTrimAndPhase: false,
            coherenceDisplay: frame.CoherenceDisplay,
            phaseSeriesOpacity: frame.PhaseSeriesOpacity);
        return frame;
    }

    #endregion
}
