/*
 * Starts and stops the live RTA and the input monitor that feeds it with mic capture.
 * TryStartInputMonitorAsync first runs a chain of guards. Under the input-monitor gate it tears
 * down any existing RTA, capture and playback, then releases the gate so device init can await
 * without holding it. It then initializes output when needed and input, re-acquires the gate to
 * start capture, and finally calls StartLiveRta unless a sweep-idle display is chosen. Each start
 * request takes a new generation number, and ShouldAbortMonitorStart(startGen) is checked again
 * after the awaits so a superseded attempt exits. StopLiveRta resets session counters, busy flags
 * and the timer, and StartLiveRta always calls it first.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        private void StartLiveRta()
        {
            // Always stop any existing activity before enabling again to prevent overlapping listeners.
            StopLiveRta(true);
            // The sidebar live RTA always uses the Fast profile. Other live modes use the
            // requested live profile, which the pink-measure branch below may replace.
            RtaAnalysisProfile requestedLiveProfile = IsSidebarLiveRtaMonitorActive()
                ? RtaAnalysisProfile.Fast
                : ResolveRequestedRtaAnalysisProfileForLive();
            ApplyRtaAnalysisProfileSettings(requestedLiveProfile, false);
            _effectiveRtaAnalysisProfile = requestedLiveProfile;
            // StopLiveRta has already incremented the session id once; this second increment gives
            // the new session an id distinct from any value read during the stop.
            Interlocked.Increment(ref _rtaSessionId);
            _rtaUnderrunTicks = 0;
            _rtaSuccessTicks = 0;
            // The silent streak is reset atomically, the same way StopLiveRta resets it.
            Interlocked.Exchange(ref _rtaSilentStreak, 0);
            _rtaNoDataMessageShown = false;
            // A fresh token source is needed because StopLiveRta cancelled, disposed and nulled
            // the previous one.
            _rtaCts = new CancellationTokenSource();
            // Only one branch runs. Sidebar live RTA takes precedence over pink noise, and any
            // other signal type leaves the axis and display notifications unchanged.
            if (IsSidebarLiveRtaMonitorActive())
            {
                ApplyRtaMagnitudeAxisForLiveRtaSpl();
                NotifyLiveRtaFastDisplayChanged();
                StartLiveRtaRenderPipeline();
            }
            else if (IsPinkNoiseSignalType(SelectedSignalType))
            {
                // During an active pink measure, the profile applied above is overridden with the
                // user-selected profile, and the fallback and per-session profile logging markers
                // are cleared for the new capture.
                if (IsPinkNoiseMeasureActive())
                {
                    ResetRtaPipelineForPinkMeasureStart();
                    ResetRtaSessionTrustForNewCapture();
                    ApplyRtaAnalysisProfileSettings(SelectedRtaAnalysisProfile, false);
                    _effectiveRtaAnalysisProfile = SelectedRtaAnalysisProfile;
                    _rtaProfileFallbackFrom = null;
                    _rtaProfileLoggedSession = 0;
                    LogPinkRtaCaptureStartOnce();
                }
                // Forcing the axis update re-applies the magnitude range even if the mode looks
                // unchanged.
                ApplyRtaMagnitudeAxisForCurrentMode(force: true);
                NotifyPinkRtaLiveFastDisplayChanged();
            }
            // The live meters are cleared right away here instead of waiting for the deferred
            // clear path.
            CancelDeferredLiveMeterClear();
            ClearLiveInputMetersUi();
            // When the dispatcher timer is not wanted (the standard sweep case named in the log
            // below), no tick handler runs and meters are driven by the capture pump.
            if (ShouldRunRtaDispatcherTimerNow())
            {
                // The timer is created once and reused across sessions. Only its interval and
                // handler are refreshed on each start.
                _rtaTimer ??= new System.Windows.Threading.DispatcherTimer();
                _rtaTimer.Interval = TimeSpan.FromMilliseconds(ResolveRtaDispatcherIntervalMs());
                // Removing the handler before adding it keeps exactly one OnLiveRtaTick
                // subscription, even if StartLiveRta runs repeatedly.
                _rtaTimer.Tick -= OnLiveRtaTick;
                _rtaTimer.Tick += OnLiveRtaTick;
                _rtaTimer.Start();
                // A one-shot source label set by the caller wins. Otherwise the label falls back
                // by signal type, and it is cleared after logging so the next start does not reuse
                // it.
                string timerSource = _rtaTimerStartSource ??
                    (IsPinkNoiseSignalType(SelectedSignalType) ? "pink_ambient" : "live_monitor");
                DiagnosticLog.RtaTimer(
                    $"start source={timerSource} intervalMs={ResolveRtaDispatcherIntervalMs()} " +
                    $"measuring={IsMeasuring} monitorActive={_inputMonitorActive} capturing={_audioEngine.IsCapturing}");
                _rtaTimerStartSource = null;
            }
            else
            {
                ZenveTecDiag.Log("[RTA] dispatcher timer skipped — standard sweep (meters via capture pump)");
            }

            // The smoothing and profile session logs are written only when temporal smoothing
            // applies to the current signal type and measured source.
            if (ShouldApplyRtaTemporalSmooth(SelectedSignalType, _measuredSeriesSource))
            {
                LogRtaDisplaySmoothSessionStart();
                LogRtaProfileSessionStart();
            }
        }

        /// <summary>
        /// Tears down the live RTA session. It is also the reset step at the start of StartLiveRta
        /// and before every monitor re-init. clearCaptureQueue=false keeps already captured samples
        /// in the engine queue.
        /// </summary>
        private void StopLiveRta(bool clearCaptureQueue = true)
        {
            StopLiveRtaRenderPipeline();
            ResetRtaDisplaySmoothState();
            // Stopping the timer and detaching the tick handler keeps a stale tick from firing
            // into the reset state below.
            _rtaTimer?.Stop();
            if (_rtaTimer != null)
                _rtaTimer.Tick -= OnLiveRtaTick;
            // Cancel and Dispose sit in separate swallowed try blocks, so a failing Cancel still
            // lets Dispose run and the field is always nulled.
            try { _rtaCts?.Cancel(); } catch { }
            try { _rtaCts?.Dispose(); } catch { }
            _rtaCts = null;
            // A value of -1 marks that no capture sequence has been analyzed yet in the next
            // session.
            Volatile.Write(ref _lastRtaAnalyzedSequence, -1L);
            _rtaStaleSequenceLogged = -1;
            _rtaWarmingUpLogged = -1;
            // Bumping the session id means work started under the previous id can be recognized as
            // belonging to an old session.
            Interlocked.Increment(ref _rtaSessionId);
            Interlocked.Exchange(ref _rtaUiDispatchGeneration, 0);
            // The FFT and SPL-peek busy flags are forced to 0, so a job interrupted mid-flight
            // cannot leave the next session believing work is still running.
            Interlocked.Exchange(ref _rtaFftBusy, 0);
            Interlocked.Exchange(ref _rtaSplPeekBusy, 0);
            BumpLiveRtaRenderSession();
            _rtaUiWake.BumpSession();
            // The render busy flags are cleared only if they are currently set (1 to 0). Any other
            // value is left alone.
            Interlocked.CompareExchange(ref _liveRtaRenderBusy, 0, 1);
            Interlocked.CompareExchange(ref _noiseTfChartRenderBusy, 0, 1);
            // Pending analysis and render counters are zeroed because the queued work they count
            // belongs to the stopped session.
            UiPerformanceCounters.SetPendingAnalysis(0);
            UiPerformanceCounters.SetPendingRender(0);
            Interlocked.Exchange(ref _rtaSilentStreak, 0);
            // Clearing the capture queue drops buffered samples so a new session does not analyze
            // audio from before the stop. Errors from Clear are ignored.
            if (clearCaptureQueue)
            {
                try
                {
                    _audioEngine.CaptureSampleQueue.Clear();
                }
                catch
                {
                }
            }

            // The meter clear is queued on the UI dispatcher at Normal priority and not awaited.
            // If Application.Current is null, nothing is scheduled.
            _ = Application.Current?.Dispatcher.BeginInvoke(new Action(ScheduleDeferredLiveMeterClear), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Coalesce duplicate scheduled <see cref="TryStartInputMonitorAsync"/> calls into one dispatcher callback.
        /// </summary>
        private void ScheduleTryStartInputMonitorAsync()
        {
            // No new monitor start is queued while audio shutdown is in progress.
            if (_audioShutdownInProgress)
                return;
            // The flag moves from 0 to 1 only for the first caller. While a callback is pending,
            // further calls return here. For example, three rapid calls produce one
            // TryStartInputMonitorAsync run.
            if (Interlocked.CompareExchange(ref _inputMonitorSchedulePending, 1, 0) != 0)
                return;

            // If no WPF application exists, the dispatcher of the calling thread is used.
            var disp = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            _ = disp.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    // The finally resets the pending flag even if the call throws synchronously,
                    // so scheduling cannot stay blocked.
                    try
                    {
                        // The returned task is not awaited. The flag clears once the method
                        // reaches its first incomplete await, so a later request can be scheduled
                        // while this run is still in flight.
                        _ = TryStartInputMonitorAsync();
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _inputMonitorSchedulePending, 0);
                    }
                }));
        }

        private async Task TryStartInputMonitorAsync()
        {
            if (_audioShutdownInProgress)
            {
                DiagnosticLog.Audio("TryStartInputMonitorAsync: skip (app shutting down)");
                return;
            }

            // Each request takes a new generation. Later requests bump it, and
            // ShouldAbortMonitorStart(startGen) is used after awaits to detect that this run was
            // superseded.
            var startGen = Interlocked.Increment(ref _inputMonitorGeneration);
            MarkInputMonitorStartRequested();
            DiagnosticLog.InputMonitor($"start_request source=TryStartInputMonitorAsync gen={startGen}");
            DiagnosticLog.Audio($"TryStartInputMonitorAsync: scheduled, gen={startGen}");
            // Cable test and loopback calibration sessions own the audio devices, so the monitor
            // is not started on top of them.
            if (IsCableTestRunning || IsCableLoopbackCalibrationRunning)
            {
                DiagnosticLog.InputMonitor("start_fail reason=cable_test_session");
                DiagnosticLog.Audio("TryStartInputMonitorAsync: skip (cable test session)");
                return;
            }
            // During the I/O 1 kHz check or its transition, the main view tries to attach to the
            // check's existing capture, labelled by what is requested: RTA first, then MIC_CAL,
            // PINK, or MONITOR. Only a successful attach ends the start here.
            if (_isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
            {
                string startLabel = LiveRtaMonitorRequested ? "RTA" :
                    _micCal94SessionActive ? "MIC_CAL" :
                    IsPinkRtaLiveDisplayActive() ? "PINK" : "MONITOR";
                if (TryAttachMainViewToExistingCaptureSession(startLabel))
                    return;
            }
            // Check-I/O work in progress, or the CheckIo session owner, blocks a monitor start.
            if (_isBetaIoCheckBusy ||
                _betaIoCheckState == BetaIoCheckState.Checking ||
                AudioSessionOwner == AudioSessionOwner.CheckIo)
            {
                DiagnosticLog.InputMonitor("start_fail reason=check_io_session");
                DiagnosticLog.Audio("TryStartInputMonitorAsync: skip (check io session)");
                return;
            }
            if (IsMeasuring || IsMeasureRunGateBusy)
            {
                DiagnosticLog.InputMonitor(
                    $"start_fail reason=measure_active measuring={IsMeasuring} gateBusy={IsMeasureRunGateBusy}");
                DiagnosticLog.Audio("TryStartInputMonitorAsync: skip (measure active)");
                return;
            }
            // Waits for any pending I/O refresh. A false result ends the start without further
            // logging here.
            if (!await AwaitIoRefreshGateForLiveMonitorAsync().ConfigureAwait(true))
                return;
            // If an already running capture can serve the ambient monitor, success is reported
            // with reused=true, and no teardown or re-init happens.
            if (TryReuseActiveCaptureForAmbientMonitor("try_start_monitor"))
            {
                NotifyInputMonitorStartSuccess(_audioEngine.IsCapturing);
                DiagnosticLog.InputMonitor(
                    $"start_success capturing={_audioEngine.IsCapturing} reused=true monitorActive={_inputMonitorActive}");
                return;
            }
            HandoffSweepMeasureSessionToMonitor("try_start_monitor");
            AudioSessionOwner requestedOwner = ResolveInputMonitorSessionOwner();
            // The session owner requested for the monitor is checked against current ownership. A
            // blocked request is logged with its reason and abandoned.
            if (TryBlockAudioSessionRequest(requestedOwner, out string blockedReason))
            {
                DiagnosticLog.InputMonitor($"start_fail reason={blockedReason}");
                DiagnosticLog.Audio($"TryStartInputMonitorAsync: skip ({blockedReason})");
                return;
            }
            // Counts as a live consumer in sweep mode: an explicit live monitor consumer, a cal
            // tone playing, a pink-noise measure in progress, or a passed beta I/O check.
            bool sweepLiveConsumerIntent = HasExplicitLiveMonitorConsumer()
                || IsCalTonePlaying
                || (IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType))
                || _betaIoCheckState == BetaIoCheckState.Pass;

            // In Sweep mode with no such consumer, no monitor already active and no CheckIo
            // ownership, the monitor is skipped. This means an idle sweep screen opens no capture
            // device.
            if (_operatorMeasurementMode == OperatorMeasurementMode.Sweep &&
                !sweepLiveConsumerIntent &&
                !_inputMonitorActive &&
                AudioSessionOwner != AudioSessionOwner.CheckIo)
            {
                DiagnosticLog.Audio(
                    "TryStartInputMonitorAsync: skip (sweep idle — enable RTA/monitor or start measure)");
                DiagnosticLog.InputMonitor("start_fail reason=sweep_idle_no_consumer");
                return;
            }

            // The mode policy decides if a monitor is needed. Ambient RTA live or an active pink
            // RTA display still force a start when the policy says no.
            if (!OperatorMeasurementModePolicy.ShouldRunInputMonitor(
                    _operatorMeasurementMode,
                    LiveRtaMonitorRequested,
                    IsMeasuring,
                    IsPinkNoiseSignalType(SelectedSignalType),
                    IsPinkAmbientMicMonitorDesired()) &&
                !AmbientRtaLiveEnabled &&
                !IsPinkRtaLiveDisplayActive())
            {
                DiagnosticLog.InputMonitor(
                    "start_fail reason=no_consumer mode=" +
                    OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode) + " " +
                    "ambient=" + AmbientRtaLiveEnabled);
                DiagnosticLog.Audio(
                    "TryStartInputMonitorAsync: skip (mode=" +
                    OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode) + " no consumer)");
                return;
            }

            // The first gate phase covers teardown of the previous audio state. A timeout ends the
            // start, and WaitInputMonitorGateAsync has already set a busy status.
            if (!await WaitInputMonitorGateAsync("teardown", startGen).ConfigureAwait(true))
            {
                DiagnosticLog.InputMonitor("start_fail reason=input_monitor_gate_timeout_teardown");
                return;
            }

            DiagnosticLog.Audio("TryStartInputMonitorAsync: input-monitor gate acquired (teardown)");
            // The finally releases the gate on every exit from this block, including the early
            // returns.
            try
            {
                // Checked under the gate so a newer request that arrived while waiting wins before
                // anything is torn down.
                if (ShouldAbortMonitorStart(startGen))
                {
                    DiagnosticLog.Audio($"TryStartInputMonitorAsync: abort before teardown (gen={startGen})");
                    return;
                }

                // If the running capture is kept alive for this start, the method returns without
                // tearing it down.
                if (TryKeepCaptureAliveDuringMonitorStart("try_start_monitor_pre_teardown"))
                    return;
                if (IsCableTestRunning || IsCableLoopbackCalibrationRunning)
                {
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: abort before teardown (cable test session)");
                    return;
                }
                // Starts requested during view-model initialization or session restore are
                // ignored.
                if (_mainViewModelInitializing || _restoringSession)
                {
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: skip (init/restoring session)");
                    return;
                }
                // Without a mic or a plot the monitor cannot run, so everything is stopped and the
                // monitor flag cleared instead of leaving a half-started state.
                if (SelectedMic == null || AnalysisPlot == null)
                {
                    _inputMonitorActive = false;
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: no mic or plot — stop RTA");
                    StopLiveRta(clearCaptureQueue: true);
                    TryStopCaptureSafe();
                    TryStopPlaybackSafe();
                    SyncAudioHardwareStatus();
                    return;
                }

                if (!IsSelectedMicValidForInputMonitor())
                {
                    _inputMonitorActive = false;
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: mic not valid for monitor");
                    StopLiveRta(clearCaptureQueue: true);
                    TryStopCaptureSafe();
                    TryStopPlaybackSafe();
                    AudioDeviceStatus = "I/O · Input device không còn hợp lệ sau khi đổi output";
                    StatusMessage = "Chọn lại Input — thiết bị không còn trong danh sách.";
                    PushToast(AudioDeviceStatus);
                    SyncAudioHardwareStatus();
                    return;
                }

                // A selected mic whose Windows capture endpoint is not Active gets the same
                // teardown as an invalid mic, with a status message pointing at cables or sound
                // settings.
                if (!_audioEngine.IsCaptureEndpointActive(SelectedMic.Index))
                {
                    _inputMonitorActive = false;
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: capture endpoint not Active");
                    StopLiveRta(clearCaptureQueue: true);
                    TryStopCaptureSafe();
                    TryStopPlaybackSafe();
                    AudioDeviceStatus = "I/O · Input device không còn hợp lệ sau khi đổi output";
                    StatusMessage = "Mic/line đang không Active trong Windows — kiểm tra cáp hoặc Sound settings.";
                    PushToast(AudioDeviceStatus);
                    SyncAudioHardwareStatus();
                    return;
                }

                DiagnosticLog.Audio("TryStartInputMonitorAsync: step — StopLiveRta / TryStopCaptureSafe / TryStopPlaybackSafe");
                // Full teardown before re-init: RTA first, with its capture queue cleared, then
                // capture, then playback.
                StopLiveRta(clearCaptureQueue: true);
                TryStopCaptureSafe();
                TryStopPlaybackSafe();
            }
            finally
            {
                // The gate is released before device init so the long init awaits do not hold it.
                // The second gate phase is taken later for StartCapture.
                _inputMonitorGate.Release();
                DiagnosticLog.Audio("TryStartInputMonitorAsync: gate released before init");
            }

            // Re-checked because another request may have started while the gate was free.
            if (ShouldAbortMonitorStart(startGen))
            {
                DiagnosticLog.Audio($"TryStartInputMonitorAsync: abort before init pipeline (gen={startGen})");
                return;
            }

            // A snapshot of the mic, compared after output init to detect a selection change
            // during the await.
            var micSnap = SelectedMic;
            EnsureAsioEndpointsForMicMonitor();
            if (TryResolveAsioRtaBlockReason(out string asioDriverBlock))
            {
                _inputMonitorActive = false;
                DiagnosticLog.Audio($"TryStartInputMonitorAsync: skip ({asioDriverBlock})");
                StatusMessage = asioDriverBlock;
                PushToast(asioDriverBlock);
                SyncAudioHardwareStatus();
                return;
            }

            bool micOnlyMonitorCapture = IsLiveRtaMicOnlyCaptureMode();
            // In mic-only capture, output is skipped (null) unless the ASIO measurement setup is
            // active. A null output also skips output init below and passes no output name or id
            // to input init.
            var outSnap = micOnlyMonitorCapture && !IsSmaartAsioMeasurementSetup
                ? null
                : SelectedOutput;
            int appSr = ResolvePreferredSampleRateHzForInit();
            var appliedRouting = ResolveAppliedRoutingSnapshot();
            // The live monitor and RTA diagnostics start a new session tied to the routing
            // snapshot. An apply generation of 0 is used when there is no snapshot.
            _liveMicMonitor.BeginSession(appliedRouting, requestedOwner.ToString(), false);
            RtaLiveDiagnostics.BeginSession(appliedRouting?.ApplyGeneration ?? 0);
            RtaLiveDiagnostics.LogStartRequest(
                IsSmaartAsioMeasurementSetup ? "ASIO_PRO" : ResolveIoModeLogLabelForCheck(),
                appliedRouting,
                IsSmaartAsioMeasurementSetup ? SelectedAsioDriverName : micSnap?.DisplayName,
                true,
                "init_pipeline");
            if (micOnlyMonitorCapture)
            {
                DiagnosticLog.LiveRta(
                    "[LiveRTA] micOnlyCapture refRequired=false outputSkipped=" + (outSnap == null ? "true" : "false"));
            }
            DiagnosticLog.Audio(
                $"TryStartInputMonitorAsync: init pipeline Input='{micSnap!.DisplayName}' Output='{outSnap?.DisplayName ?? "—"}' appPreferredSr={appSr}");

            LogAsioLifecycle($"monitor_session_open begin owner={requestedOwner}");
            // Output is initialized separately only when there is an output and the engine does
            // not use duplex single init.
            if (outSnap != null && !UsesAsioDuplexSingleInit)
            {
                try
                {
                    DiagnosticLog.Audio($"TryStartInputMonitorAsync: InitOutputAsync index={outSnap.Index}");
                    await InitOutputIfNeededAsync(outSnap.Index).ConfigureAwait(true);
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: InitOutputAsync OK");
                }
                catch (Exception ex)
                {
                    ZenveTecDiag.LogException(ex, "[Audio] TryStartInputMonitorAsync InitOutputAsync");
                    // On output init failure, the ASIO session reserved for the monitor is
                    // released and the failure is reported, with no retry.
                    ReleaseInputMonitorAsioSession("init_output_failed");
                    AudioDeviceStatus = "❌ " + ShortError(ex);
                    EmitAudioInitFailure(AudioInitFailureKind.Output, ex, "monitor_init_output", false);
                    PushToast(AudioDeviceStatus);
                    SyncAudioHardwareStatus();
                    return;
                }

                if (ShouldAbortMonitorStart(startGen))
                    return;

                // If the user changed input or output while output init was awaited, this run
                // stops and leaves the newer selection to its own start.
                if (SelectedMic?.DeviceId != micSnap.DeviceId || SelectedOutput?.DeviceId != outSnap.DeviceId)
                {
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: selection changed mid-flight, exit");
                    return;
                }
            }


            try
            {
                DiagnosticLog.Audio($"TryStartInputMonitorAsync: InitInputAsync index={micSnap.Index} preferredSr={appSr}");
                // Input init resolves its own preferred sample rate. appSr is only used for
                // logging and the failure snapshot.
                await InitInputWithPreferredRateAndOutputLogAsync(micSnap, outSnap).ConfigureAwait(true);
                DiagnosticLog.Audio("TryStartInputMonitorAsync: InitInputAsync OK");
                NotifySampleRateAfterAudioInit("try_start_monitor");
            }
            catch (Exception ex)
            {
                ZenveTecDiag.LogException(ex, "[Audio] TryStartInputMonitorAsync InitInputAsync");
                ReleaseInputMonitorAsioSession("init_input_failed");
                // A dedicated forced-48 kHz open failure message, when one exists, replaces the
                // generic short error text.
                if (TryGetForced48OpenFailureMessage(out string strictFailMsg))
                {
                    AudioDeviceStatus = "❌ " + strictFailMsg;
                    PushToast(strictFailMsg);
                }
                else
                {
                    AudioDeviceStatus = "❌ " + ShortError(ex);
                    PushToast(AudioDeviceStatus);
                }
                EmitAudioInitFailure(AudioInitFailureKind.Input, ex, "monitor_init_input", false);
                SyncAudioHardwareStatus();
                // Do not recurse TryStartInputMonitorAsync here — can stack after device switch churn.
                return;
            }

            // Superseded after input init. Capture is stopped unless a measure owns it, so the
            // newer request starts from a clean engine.
            if (ShouldAbortMonitorStart(startGen))
            {
                TryStopCaptureSafeUnlessMeasureOwns();
                DiagnosticLog.Audio("TryStartInputMonitorAsync: superseded after init, exit");
                return;
            }

            SyncCapturePathDiagnosticsFromEngine();

            // Queued samples, the sweep capture buffer and listener, the SPL meter and the FFT
            // analyzer are reset so nothing from the previous device or rate carries into the new
            // capture.
            _audioEngine.CaptureSampleQueue.Clear();
            StopSweepCaptureListener();
            lock (_sweepCaptureLock)
                _sweepCaptureBuffer.Clear();
            _splMeter.Reset();
            _splConfiguredSampleRate = 0;
            _fftAnalyzer = null;

            // The second gate phase serializes StartCapture and the final state changes. On
            // timeout, the capture just initialized is stopped unless a measure owns it.
            if (!await WaitInputMonitorGateAsync("start capture", startGen).ConfigureAwait(true))
            {
                TryStopCaptureSafeUnlessMeasureOwns();
                DiagnosticLog.Audio("TryStartInputMonitorAsync: gate timeout before StartCapture, exit");
                return;
            }

            DiagnosticLog.Audio("TryStartInputMonitorAsync: input-monitor gate acquired (start capture)");
            try
            {
                if (ShouldAbortMonitorStart(startGen))
                {
                    TryStopCaptureSafeUnlessMeasureOwns();
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: abort before StartCapture, exit");
                    return;
                }

                try
                {
                    // A duplex ASIO engine starts a duplex I/O session. Any other engine starts
                    // capture with retries.
                    if (_audioEngine is AsioDuplexAudioEngine duplexMonitor)
                    {
                        DiagnosticLog.Audio("TryStartInputMonitorAsync: StartDuplexIoCheckSession …");
                        duplexMonitor.StartDuplexIoCheckSession();
                        DiagnosticLog.Audio("TryStartInputMonitorAsync: StartDuplexIoCheckSession OK — RTA live running");
                    }
                    else
                    {
                        DiagnosticLog.Audio("TryStartInputMonitorAsync: StartCaptureWithRetryAsync …");
                        await _audioEngine.StartCaptureWithRetryAsync().ConfigureAwait(true);
                        DiagnosticLog.Audio("TryStartInputMonitorAsync: StartCaptureWithRetryAsync OK — RTA live running");
                    }
                }
                catch (Exception ex)
                {
                    ZenveTecDiag.LogException(ex, "[Audio] TryStartInputMonitorAsync StartCaptureWithRetryAsync");
                    // The failure snapshot records the input, output and preferred rate that were
                    // used, for diagnosing capture start failures.
                    ZenveTecDiag.AppendStartCaptureFailureSnapshot(
                        micSnap.DisplayName,
                        micSnap.DeviceId,
                        outSnap?.DisplayName,
                        outSnap?.DeviceId,
                        appSr,
                        ex);
                    ReleaseInputMonitorAsioSession("start_capture_failed");
                    AudioDeviceStatus = "❌ StartCapture: " + ShortError(ex);
                    EmitAudioInitFailure(AudioInitFailureKind.Input, ex, "monitor_start_capture", false);
                    PushToast(AudioDeviceStatus);
                    SyncAudioHardwareStatus();
                    return;
                }

                // A final supersede check before the monitor is marked active, so a stale run
                // never takes session ownership.
                if (ShouldAbortMonitorStart(startGen))
                {
                    TryStopCaptureSafeUnlessMeasureOwns();
                    DiagnosticLog.Audio("TryStartInputMonitorAsync: superseded after StartCapture, exit");
                    return;
                }

                // Only past every check is the monitor marked active and the requested owner set
                // as the audio session owner.
                _inputMonitorActive = true;
                SetAudioSessionOwner(requestedOwner, "monitor_running");
                LogAsioLifecycle("monitor_session_open end");
                ArmAudioIoCaptureWatchGrace();
                ArmMeasureIoFromCurrentSelection();
                // A sweep-mode display with no RTA request, no pink ambient monitor and no pink
                // RTA display shows the sweep state. In that case StartLiveRta is not called.
                bool sweepLiveDisplay = IsOperatorSweepMode()
                    && !LiveRtaMonitorRequested
                    && !IsPinkAmbientMicMonitorDesired()
                    && !IsPinkRtaLiveDisplayActive();
                // Status text is chosen in order: sweep (valid last result or ready), sidebar live
                // RTA, pink noise, and otherwise the general ambient RTA message.
                StatusMessage = sweepLiveDisplay
                    ? (LastSweepValid
                        ? "Sweep — measured response"
                        : "Sweep — sẵn sàng đo")
                    : IsSidebarLiveRtaMonitorActive()
                        ? "Live RTA / SPL — MIC-only spectrum. " + RtaDisplayStatusLine
                        : IsPinkNoiseSignalType(SelectedSignalType)
                            ? "RTA live — mic đang vẽ. " + AmbientRtaLiveHotkeyHint
                            : "RTA live — Measured theo môi trường; Measure khi cần sweep / pink.";
                SyncAudioHardwareStatus();
                if (!sweepLiveDisplay)
                {
                    StartLiveRta();
                    TryActivateStartupMicRtaAfterMonitorStart();
                }
                RefreshOperatorSmartMeterDisplay();
                // With pink noise selected and no measure running, the idle pink chart state is
                // applied, and an immediate ambient tick is requested when pink RTA play is
                // active.
                if (IsPinkNoiseSignalType(SelectedSignalType) && !IsMeasuring)
                {
                    ApplyPinkIdleMonitorChartState();
                    if (PinkRtaPlayActive)
                        RequestImmediateAmbientRtaTick();
                }
                RefreshPinkRtaPlayUi();
                NotifyInputMonitorStartSuccess(_audioEngine.IsCapturing);
                DiagnosticLog.InputMonitor(
                    $"start_success capturing={_audioEngine.IsCapturing} reused=false " +
                    $"monitorActive={_inputMonitorActive} " +
                    $"rtaTimer={_rtaTimer?.IsEnabled == true}");
            }
            finally
            {
                // Releases the second gate phase on every path out of the start-capture block.
                _inputMonitorGate.Release();
                DiagnosticLog.Audio("TryStartInputMonitorAsync: input-monitor gate released");
            }
        }

        /// <summary>
        /// Returns false after a 5-second timeout and sets a busy status. Callers treat false as
        /// abandoning this start attempt.
        /// </summary>
        private async Task<bool> WaitInputMonitorGateAsync(string phase, long gen)
        {
            // Keep the UI-thread wait bounded.
            if (await _inputMonitorGate.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(true))
                return true;

            DiagnosticLog.Audio($"TryStartInputMonitorAsync: input-monitor gate timeout ({phase}, gen={gen})");
            StatusMessage = "Audio monitor busy — retrying measure in a moment…";
            return false;
        }

        /// <summary>
        /// Reads the preferred sample rate at call time and passes only the output's name and id
        /// for logging. The init cannot be cancelled because CancellationToken.None is passed.
        /// </summary>
        private Task InitInputWithPreferredRateAndOutputLogAsync(
            AudioDeviceItem mic,
            AudioDeviceItem? output)
        {
            int preferredSampleRate = ResolvePreferredSampleRateHzForInit();
            return _audioEngine.InitInputAsync(
                mic.Index,
                preferredSampleRate,
                output?.DisplayName,
                output?.DeviceId,
                CancellationToken.None);
        }

        /// <summary>
        /// Does nothing if capture was never initialized. Errors from StopCapture are swallowed so
        /// teardown can continue.
        /// </summary>
        private void TryStopCaptureSafe()
        {
            if (!_audioEngine.IsCaptureInitialized) return;
            try { _audioEngine.StopCapture(); } catch { }
        }

        /// <summary>
        /// Stops playback only when output is initialized, and swallows any error.
        /// </summary>
        private void TryStopPlaybackSafe()
        {
            try { if (_audioEngine.IsOutputInitialized) _audioEngine.StopPlayback(); } catch { }
        }

        /// <summary>
        /// Stops every audio activity a measure could conflict with: pink playback loop, cable-test
        /// listener, capture, sweep listener, then playback. It is bracketed by ASIO lifecycle
        /// logs.
        /// </summary>
        private void TryStopAudioForMeasure()
        {
            LogAsioLifecycle("measure_stop_audio begin");
            StopPinkPlaybackLoop();
            StopCableTestCaptureListener();
            TryStopCaptureSafe();
            StopSweepCaptureListener();
            TryStopPlaybackSafe();
            LogAsioLifecycle("measure_stop_audio end");
        }
    }
}
