/*
 * Coordinates one measurement run at a time and keeps the UI in step with it. A single gate flag
 * is claimed atomically before a run starts, and `PrepareAudioForNewMeasureRun` then tears down
 * the previous run's monitor, capture and deferred work. Progress updates are throttled onto the
 * UI. Once a standard sweep reaches its duration or its watchdog fires, a separate in-flight flag
 * lets exactly one finalize pass wait for enough captured samples, stop audio and hand off to
 * `OnStandardSweepMeasureComplete`. `CompleteMeasureRun` releases the gate, and the hotkey path
 * can force the same cleanup. The remaining members record startup timing, decide whether
 * already-open audio devices can be reused, and coalesce or defer live meter UI updates using
 * pending flags and generation counters.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Locked;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Does nothing once measuring has ended. During AutoEQ wizard capture it ignores the
        /// `progress` argument and shows the wizard service's own percentage. Otherwise it redraws
        /// only when the whole-number percentage changes.
        /// </summary>
        private void ApplyMeasureProgressOnUi(double progress)
        {
            if (!IsMeasuring)
            {
                return;
            }

            if (IsAutoEqWizardCapturing)
            {
                MeasurementProgress = _autoEqNoiseMeasurementService.GetProgressPercent();
                UpdateAutoEqWizardCaptureLiveStatus();
                DisplayPipelineStatus = AutoEqWizardCaptureStatusLine;
                StatusMessage = AutoEqWizardCaptureStatusLine;
                RefreshAutoEqWizardStepProgressOnly();
                return;
            }

            // Example: if the last applied value is 42, a progress of 42.7 floors to 42, the
            // difference is 0 and the call returns early; 43.1 floors to 43 and is applied. A
            // negative last value means nothing has been applied yet, so the first call always
            // passes. Values of 99.5 or more always pass, so the final percentage is never
            // dropped.
            double whole = Math.Floor(progress);
            if (progress < 99.5 && _lastAppliedMeasureProgressUi >= 0d &&
                Math.Abs(whole - _lastAppliedMeasureProgressUi) < 1d)
            {
                return;
            }

            _lastAppliedMeasureProgressUi = whole;
            MeasurementProgress = progress;

            // Only sweeps show the percentage in the status text; other signal types keep their
            // own capture status lines.
            if (string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
            {
                DisplayPipelineStatus = $"Sweeping… {progress:0}%";
                StatusMessage = DisplayPipelineStatus;
            }
            else if (IsPinkNoiseSignalType(SelectedSignalType))
            {
                // For pink noise, an RTA capture status line takes precedence, and the wizard line
                // wins when it is shown. With no status line and an infinite capture, the status
                // text is left unchanged because there is no meaningful percentage to show.
                if (!string.IsNullOrWhiteSpace(PinkRtaCaptureStatusLine))
                {
                    DisplayPipelineStatus = ShowAutoEqWizardCaptureStatusLine ? AutoEqWizardCaptureStatusLine : PinkRtaCaptureStatusLine;
                    StatusMessage = DisplayPipelineStatus;
                }
                else if (!IsPinkInfiniteCapture)
                {
                    DisplayPipelineStatus = $"Measuring pink noise RTA… {progress:0}%";
                    StatusMessage = DisplayPipelineStatus;
                }
            }
            else if (ShowAutoEqWizardCaptureStatusLine)
            {
                UpdateAutoEqWizardCaptureLiveStatus();
                DisplayPipelineStatus = AutoEqWizardCaptureStatusLine;
                StatusMessage = AutoEqWizardCaptureStatusLine;
            }
        }

        /// <summary>
        /// Both the progress target and the watchdog can call this. The compare-exchange on
        /// `_sweepFinalizeInFlight` lets only the first caller proceed, and later callers just log
        /// and return. The flag is cleared when there is no application, in triple-sweep mode, on
        /// any exception, and at the end of `OnStandardSweepMeasureComplete`.
        /// </summary>
        private async Task TriggerSweepFinalizeFromProgressAsync(bool watchdog, CancellationToken progressToken)
        {
            if (Interlocked.CompareExchange(ref _sweepFinalizeInFlight, 1, 0) != 0)
            {
                ZenveTecDiag.Log("[Progress] watchdog finalize fired=false (already finalizing)");
                return;
            }

            if (!watchdog)
            {
                ZenveTecDiag.Log("[Progress] progress finalize triggered (target duration reached)");
            }
            else
            {
                ZenveTecDiag.Log("[Progress] watchdog finalize fired=true");
            }

            var app = Application.Current;
            if (app == null)
            {
                Interlocked.Exchange(ref _sweepFinalizeInFlight, 0);
                return;
            }

            try
            {
                bool sweepReady = true;
                int required = 0;
                int have = 0;
                // The buffer wait applies only to standard sweeps, not triple-sweep mode. For
                // every other case `sweepReady` stays true, and `required` and `have` stay 0.
                if (string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase) &&
                    !IsGalbevelTripleSweepMode)
                {
                    required = ComputeStandardSweepRequiredInterleavedFloats();
                    // If the capture sample rate has not been recorded (0 or less), the quality
                    // hint rate is used to size the timeout.
                    int sr = _measureCaptureSampleRate > 0 ? _measureCaptureSampleRate : ResolveSweepQualitySampleRateHint();
                    // The timeout is clamped to the range 800 ms to 120 000 ms whatever the
                    // resolver returns.
                    int timeoutMs = Math.Clamp(ResolveSweepMeasurementTimeoutMs(sr), 800, 120000);
                    sweepReady = await GalbevelLockedCaptureCoordinator.WaitForMinimumInterleavedFloatsAsync(
                        GetSweepCaptureBufferedFloatCount,
                        required,
                        timeoutMs,
                        progressToken).ConfigureAwait(false);
                    // The count is re-read after the wait so the log and the timeout handler
                    // report the actual amount buffered.
                    have = GetSweepCaptureBufferedFloatCount();
                    Services.Diagnostics.DiagnosticLog.Measure(
                        $"sweep_finalize_buffer_wait ready={sweepReady} required={required} have={have} watchdog={watchdog} timeoutMs={timeoutMs}");
                }

                if (!sweepReady)
                {
                    await app.Dispatcher.InvokeAsync(
                        () => HandleSweepCaptureBufferTimeout(required, have),
                        DispatcherPriority.Send);
                    return;
                }

                // `Send` is the highest dispatcher priority, so this teardown runs ahead of
                // already-queued UI work, including pending progress updates.
                await app.Dispatcher.InvokeAsync(
                    () =>
                    {
                        // The mode is checked again on the UI thread. Triple-sweep mode does not
                        // finalize here: it only clears the in-flight flag and refreshes the
                        // sweep-quality UI.
                        if (IsGalbevelTripleSweepMode)
                        {
                            Interlocked.Exchange(ref _sweepFinalizeInFlight, 0);
                            NotifySweepQualityUiOnMeasureStateChanged();
                            return;
                        }

                        // The order matters. Progress stops first so no more progress updates
                        // arrive, then the display end is marked, then live RTA and audio are
                        // stopped before finalization reads the captured data.
                        StopMeasureProgressHost();
                        MarkMeasureDisplaySweepEnd();
                        StopLiveRta();
                        TryStopAudioForMeasure();
                        BeginTryFinalizeSweepMeasurement(OnStandardSweepMeasureComplete);
                    },
                    DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                // Any exception from the buffer wait or the dispatch clears the in-flight flag, so
                // a later progress or watchdog trigger can try again.
                Interlocked.Exchange(ref _sweepFinalizeInFlight, 0);
                NotifySweepQualityUiOnMeasureStateChanged();
                ZenveTecDiag.Log("[Progress] finalize marshal failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the buffer size under `_sweepCaptureLock`, the same lock used when
        /// `PrepareAudioForNewMeasureRun` clears the buffer. It is passed as a delegate so the
        /// coordinator can poll it repeatedly.
        /// </summary>
        private int GetSweepCaptureBufferedFloatCount()
        {
            lock (_sweepCaptureLock)
                return _sweepCaptureBuffer.Count;
        }

        /// <summary>
        /// The duration comes from the last sweep if that value is positive, otherwise from the
        /// current setting. The sample rate is floored at 4000 and the channel count at 1. The
        /// capture tail gets an extra 0.3 s added.
        /// </summary>
        private int ComputeStandardSweepRequiredInterleavedFloats()
        {
            return GalbevelLockedCaptureCoordinator.ComputeRequiredInterleavedFloats(
                _lastMeasureSweepDurationSeconds > 0d ? _lastMeasureSweepDurationSeconds : GetMeasureSweepDurationSeconds(),
                Math.Max(4000, _measureCaptureSampleRate),
                Math.Max(1, _measureCaptureChannels),
                ResolveSweepCaptureTailSeconds() + 0.3);
        }

        /// <summary>
        /// Completion callback for finalization. It also serves pink-noise and noise-TF runs. For
        /// those, a successful AutoEQ wizard finalize replaces the normal pink or noise-TF result
        /// UI, live RTA resume and toast.
        /// </summary>
        private void OnStandardSweepMeasureComplete()
        {
            bool wasSweep = string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);
            bool wizardFinalized = false;
            if (!wasSweep)
            {
                wizardFinalized = TryFinalizeAutoEqWizardCaptureOnPinkComplete();
                LogPinkRoomEqAccumulatorSession();
                if (!wizardFinalized)
                {
                    if (IsNoiseTfOperatorMode())
                        FinalizeNoiseTfMeasurementUi();
                    else
                        FinalizePinkNoiseMeasurementUi();
                }
            }

            IsMeasuring = false;
            CurrentWizardStep = 3;
            // The device status shows both trimmed device names only when a mic and an output are
            // both selected; otherwise it falls back to a fixed ready text.
            AudioDeviceStatus = SelectedMic != null && SelectedOutput != null
                ? "I/O · " + TrimDevName(SelectedMic.DisplayName) + " · " + TrimDevName(SelectedOutput.DisplayName)
                : "I/O · sẵn sàng";
            // Live RTA resumes only after non-sweep runs that the wizard did not consume.
            if (!wasSweep && !wizardFinalized)
                ResumePinkRtaLiveAfterMeasure();
            if (wasSweep)
            {
                // A valid sweep gets a completion message. An invalid one shows its error summary,
                // or a generic retry hint when the summary is blank.
                StatusMessage = LastSweepValid
                    ? "Đo xong — xem Analysis View."
                    : string.IsNullOrWhiteSpace(LastSweepErrorSummary)
                        ? "Đo không hợp lệ — kiểm tra REF/MIC và thử lại."
                        : LastSweepErrorSummary;
                PushToast(LastMeasurementQualityDisplayHelper.FormatSweepMeasureOutcomeToast(
                    LastSweepValid,
                    _lastMeasurementQualitySnapshot,
                    LastSweepErrorSummary));
                HandlePhaseMatchSweepCompleted();
            }
            else if (!wizardFinalized)
            {
                PushToast(IsNoiseTfOperatorMode()
                    ? "Pink Noise TF xong — Live RTA đang nghe (check báo hú)."
                    : "Pink noise measure complete — RTA magnitude on chart.");
            }
            // Once the wizard has taken the result, its step commands re-evaluate whether they can
            // run.
            if (wizardFinalized)
            {
                AutoEqWizardMeasureStepCommand.NotifyCanExecuteChanged();
                AutoEqWizardRetakeStepCommand.NotifyCanExecuteChanged();
                AutoEqWizardViewStepSnapshotCommand.NotifyCanExecuteChanged();
                NotifyAutoEqWizardPrerequisiteUiChanged();
            }

            SyncAudioHardwareStatus();
            SyncMeasurementFlowState();
            NotifyOperatorAutoToolsStateChanged();
            // The in-flight flag is cleared last, so no new finalize can begin until all of the
            // completion UI work above has finished.
            Interlocked.Exchange(ref _sweepFinalizeInFlight, 0);
        }

        /// <summary>
        /// Safe to call more than once: the token source is nulled after disposal, and any
        /// exception from `Cancel` is swallowed so disposal and the remaining resets still happen.
        /// It also clears the meter dispatch-pending flag and stops the legacy timer.
        /// </summary>
        private void StopMeasureProgressHost()
        {
            try
            {
                _measureProgressCts?.Cancel();
            }
            catch
            {
            }

            _measureProgressCts?.Dispose();
            _measureProgressCts = null;
            _measureWallClock = null;
            ResetMeterUiCoalesceState();
            StopLegacyMeasureProgressTimer();
        }

        private void StopLegacyMeasureProgressTimer()
        {
            // The `Tick` handler is removed before the reference is dropped, so a stopped timer
            // cannot call `OnMeasureProgressTick` again.
            _measureProgressTimer?.Stop();
            if (_measureProgressTimer != null)
                _measureProgressTimer.Tick -= OnMeasureProgressTick;
            _measureProgressTimer = null;
        }

        /// <summary>
        /// True while the gate is held or while any measurement, sweep analysis, preparation or
        /// finalization is in progress.
        /// </summary>
        internal bool IsMeasureRunGateBusy =>
            Volatile.Read(ref _measureRunGateActive) != 0
            || IsMeasuring
            || IsSweepAnalysisRunning
            || _measurementFlowTracker.Preparing
            || _measurementFlowTracker.Finalizing;

        /// <summary>
        /// Returns false with a user-facing reason when the helper reports a block, or when another
        /// caller has already claimed the gate. On success it prepares audio and records the
        /// session data used for diagnostics.
        /// </summary>
        private bool TryAcquireMeasureRunGate(out string blockMessage)
        {
            blockMessage = MeasurementRunGateHelper.DescribeBlockReason(
                Volatile.Read(ref _measureRunGateActive) != 0,
                IsMeasuring,
                IsSweepAnalysisRunning,
                _measurementFlowTracker.Preparing,
                _measurementFlowTracker.Finalizing);
            if (!string.IsNullOrEmpty(blockMessage))
            {
                LogMeasureRunGate("blocked: " + blockMessage);
                return false;
            }

            // If sweep analysis is still flagged as running here, it is cancelled before the gate
            // is taken.
            if (IsSweepAnalysisRunning)
            {
                CancelSweepAnalysis("Superseded by new measure request");
            }

            // The compare-exchange is the real claim. If two callers both pass the checks above,
            // only one sets the flag from 0 to 1.
            if (Interlocked.CompareExchange(ref _measureRunGateActive, 1, 0) != 0)
            {
                blockMessage = "Measurement is already running.";
                LogMeasureRunGate("blocked: gate already held");
                return false;
            }

            // The label must be computed before `PrepareAudioForNewMeasureRun`, because that
            // method clears the tracker's `Preparing` and `Finalizing` flags.
            _measureRunGatePreviousState = ComputeMeasureRunGatePreviousStateLabel();
            var sw = Stopwatch.StartNew();
            PrepareAudioForNewMeasureRun();
            _measureRunCleanupPreviousMs = sw.ElapsedMilliseconds;
            // One session id per acquired gate; the report section shows the latest value.
            Interlocked.Increment(ref _measureRunSessionId);
            _measureRunGateAcquiredAtMs = Environment.TickCount64;
            _measureDisplayTiming.MarkGateAcquired();
            LogMeasureRunGate($"gate acquired session={_measureRunSessionId} cleanupPreviousMs={_measureRunCleanupPreviousMs}");
            MeasureCommand.NotifyCanExecuteChanged();
            return true;
        }

        private void ReleaseMeasureRunGateIfHeld(string reason)
        {
            // `Exchange` returns the old value, so only the first release after an acquire logs
            // and notifies; later calls do nothing.
            if (Interlocked.Exchange(ref _measureRunGateActive, 0) == 0)
            {
                return;
            }

            // If no acquire time was recorded, the hold time is reported as 0.
            long heldMs = _measureRunGateAcquiredAtMs > 0
                ? Environment.TickCount64 - _measureRunGateAcquiredAtMs
                : 0;
            double postHoldMs = _measureDisplayTiming.PostSweepHoldMs();
            double totalHoldMs = _measureDisplayTiming.TotalGateHoldMs();
            LogMeasureRunGate($"gate released ({reason}) holdMs={heldMs} post_sweep_hold_ms={postHoldMs:0}");
            ZenveTecDiag.Log($"[MeasureGate] released after {heldMs} ms ({reason})");
            ZenveTecDiag.Log($"[MeasureGate] released post_sweep_hold_ms={postHoldMs:0} total_hold_ms={totalHoldMs:0}");
            _measureRunGateAcquiredAtMs = 0;
            MeasureCommand.NotifyCanExecuteChanged();
            NotifyCableTestStartGateChanged();
        }

        /// <summary>
        /// Tear down monitor capture, hand-off task, and measure progress before starting a new run.
        /// </summary>
        private void PrepareAudioForNewMeasureRun()
        {
            CancelDeferredLiveMeterClear();
            NoteOperatorModeBeforeMeasure();
            StopStartupMicRtaMonitor("measure_run_gate");
            // The resume decision is made before `StopLiveRta` and the monitor changes below alter
            // the live RTA state that it reads.
            _resumeMonitorAfterMeasure = OperatorModeSeparationPolicy.ShouldResumeLiveMonitorAfterMeasure(
                _operatorMeasurementMode,
                LiveRtaMonitorRequested,
                _liveRtaMonitorRequestedBeforeMeasure,
                IsPinkAmbientMicMonitorDesired(),
                IsPinkRtaLiveDisplayActive());
            // Bumps the input-monitor generation and raises the pause request.
            // `CompleteMeasureRun` and the hotkey cancel path lower the pause request again.
            Interlocked.Increment(ref _inputMonitorGeneration);
            Volatile.Write(ref _monitorPauseRequested, 1);

            StopLiveRta();
            _inputMonitorActive = false;

            _measureHandoffCts?.Cancel();
            StopMeasureProgressHost();
            CancelDeferredPostMeasureTasks();
            CancelSweepAnalysis("Superseded by new measure request");

            // Any preparation or finalization left over from the previous run is dropped.
            _measurementFlowTracker.Finalizing = false;
            _measurementFlowTracker.Preparing = false;

            // Pink-noise and noise-TF runs keep an active capture running and stop only the
            // playback and capture listeners. Every other case stops audio completely.
            if ((IsNoiseTfOperatorMode() || IsPinkNoiseSignalType(SelectedSignalType))
                && _audioEngine.IsCapturing)
            {
                StopPinkPlaybackLoop();
                StopCableTestCaptureListener();
                StopSweepCaptureListener();
                TryStopPlaybackSafe();
                LogAsioLifecycle("measure_prepare_keep_capture pink_or_noise_tf");
            }
            else
            {
                TryStopAudioForMeasure();
            }
            // Emptying the playback queue and the sweep buffer makes the new run's buffered-float
            // count start from zero. `TriggerSweepFinalizeFromProgressAsync` relies on that count.
            _audioEngine.ClearPlaybackQueue();
            lock (_sweepCaptureLock)
            {
                _sweepCaptureBuffer.Clear();
            }
            PrepareAsioSessionForMeasureRun();
            ReleaseMeasureHandoffGateIfHeld();
        }

        /// <summary>
        /// Applies only to the ASIO duplex engine. A failed reset is logged and not rethrown.
        /// </summary>
        private void TryResetAsioDuplexForNewMeasure()
        {
            if (_audioEngine is not AsioDuplexAudioEngine asio)
            {
                return;
            }

            try
            {
                asio.ResetDuplexForMeasure();
                LogMeasureRunGate("ASIO duplex reset for new measure");
            }
            catch (Exception ex)
            {
                LogMeasureRunGate("ASIO duplex reset failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Order: the pending FIR verify pass completes first, then the gate is released, then the
        /// sweep is idled and the ASIO session torn down, then the pause flag is cleared. Only
        /// after that is the next FIR verify pass scheduled, so it sees a released gate.
        /// </summary>
        private void CompleteMeasureRun(string reason)
        {
            TryCompletePendingFirVerifyPass();
            ReleaseMeasureRunGateIfHeld(reason);
            FinalizeSweepIdleAfterMeasure(reason);
            TryTeardownAsioSessionAfterMeasure(reason);
            Volatile.Write(ref _monitorPauseRequested, 0);
            MeasureCommand.NotifyCanExecuteChanged();
            RefreshSubAlignUi();
            TrySchedulePendingFirVerifyNextPass();

            // The gate is already released at this point, so busy here means some other run state.
            // Monitor work is considered only when nothing is busy.
            if (!IsMeasuring && !IsMeasureRunGateBusy)
            {
                // When a pink-noise stop leaves capture running and the mic is still wanted, the
                // existing capture is kept and no monitor is requested.
                if (reason.Contains("pink stop", StringComparison.OrdinalIgnoreCase)
                    && ShouldKeepMicCaptureAlive()
                    && (_audioEngine.IsCapturing || _inputMonitorActive))
                {
                    DiagnosticLog.MicConsumer(
                        $"keep_capture_alive=true reason=pink_stop_complete activeConsumers={FormatActiveMicConsumers()}");
                    DiagnosticLog.Audio("CompleteMeasureRun: skip monitor reschedule (pink stop, capture alive)");
                    return;
                }

                if (ShouldRequestInputMonitorAfterMeasureComplete(reason))
                    RequestInputMonitorIfExplicitlyNeeded("measure_complete:" + reason);
            }
        }

        /// <summary>
        /// Returns false only in sweep mode when the policy says capture should not be kept after
        /// the sweep; every other case allows the monitor request.
        /// </summary>
        private bool ShouldRequestInputMonitorAfterMeasureComplete(string reason)
        {
            if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode)
                && !OperatorModeSeparationPolicy.ShouldKeepCaptureAfterSweepMeasure(
                    _operatorMeasurementMode,
                    LiveRtaMonitorRequested,
                    _liveRtaMonitorRequestedBeforeMeasure,
                    IsPinkRtaLiveDisplayActive(),
                    IsPinkAmbientMicMonitorDesired()))
            {
                DiagnosticLog.Measure(
                    "skip_auto_monitor source=measure_complete:" + reason + " reason=sweep_idle_no_live_rta");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Actions are tried in order. A live measurement is stopped. Finalizing or analysis only
        /// shows a wait message. Preparation or a held handoff only shows a cancelling message,
        /// after the handoff token above has been cancelled. With no gate held it does nothing. A
        /// gate held while none of these states are set is force-released, with a full cleanup.
        /// </summary>
        internal void CancelPendingMeasureFromHotkey()
        {
            _measureHandoffCts?.Cancel();
            StopMeasureProgressHost();
            StopLegacyMeasureProgressTimer();

            if (IsMeasuring)
            {
                Stop();
                return;
            }

            if (IsSweepAnalysisRunning || _measurementFlowTracker.Finalizing)
            {
                StatusMessage = "Đang hoàn tất phân tích — chờ vài giây…";
                return;
            }

            if (_measurementFlowTracker.Preparing || _measureHandoffGateHeld)
            {
                StatusMessage = "Đang hủy chuẩn bị đo…";
                return;
            }

            if (Volatile.Read(ref _measureRunGateActive) == 0)
            {
                return;
            }

            ReleaseMeasureHandoffGateIfHeld();
            EndMeasureHandoffCancellation();
            Volatile.Write(ref _monitorPauseRequested, 0);
            _measurementFlowTracker.Preparing = false;
            TryStopAudioForMeasure();
            CompleteMeasureRun("hotkey cancel leaked gate");
            ResumeMonitorAfterMeasureIfNeeded();
            SyncMeasurementFlowState();
            SyncAudioHardwareStatus();
            StatusMessage = "Đã reset trạng thái đo (G).";
            PushToast(StatusMessage);
        }

        /// <summary>
        /// Precedence is finalizing, then running, then preparing, then idle, so overlapping flags
        /// produce a single label.
        /// </summary>
        private string ComputeMeasureRunGatePreviousStateLabel()
        {
            if (_measurementFlowTracker.Finalizing || IsSweepAnalysisRunning)
            {
                return "finalizing";
            }

            if (IsMeasuring)
            {
                return "running";
            }

            if (_measurementFlowTracker.Preparing)
            {
                return "preparing";
            }

            return "idle";
        }

        /// <summary>
        /// Lines also go into `_measureRunGateDiagnostics`, which
        /// `FormatMeasureRunGateReportSection` prints under "Gate log".
        /// </summary>
        private void LogMeasureRunGate(string line)
        {
            _measureRunGateDiagnostics.AppendLine(line);
            DiagnosticLog.MeasureGate(line);
        }

        internal string FormatMeasureRunGateReportSection()
        {
            var sb = new StringBuilder();
            sb.AppendLine("--- Measurement run gate ---");
            sb.AppendLine($"Previous run state: {_measureRunGatePreviousState}");
            sb.AppendLine($"Gate acquired: {(Volatile.Read(ref _measureRunGateActive) != 0 ? "yes" : "no")}");
            sb.AppendLine($"Cleanup previous run: {_measureRunCleanupPreviousMs} ms");
            sb.AppendLine($"Session id: {_measureRunSessionId}");
            if (_measureRunGateDiagnostics.Length > 0)
            {
                sb.AppendLine("Gate log:");
                sb.Append(_measureRunGateDiagnostics.ToString().TrimEnd());
            }

            // The trailing newline is trimmed so the caller can join sections without blank lines.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Cancels each deferred post-measure token source that exists and bumps the delay-finder
        /// sequence counter.
        /// </summary>
        private void CancelDeferredPostMeasureTasks()
        {
            _deferredPostMeasureCts?.Cancel();
            _deferredRawStateCts?.Cancel();
            _deferredMagnitudeLockCts?.Cancel();
            _delayFinderEtcCts?.Cancel();
            _deepDisplayCts?.Cancel();
            Interlocked.Increment(ref _delayFinderEtcSeq);
        }

        internal MeasureStartupTimingSnapshot LastMeasureStartupTiming => _lastMeasureStartupTiming;

        /// <summary>
        /// Clears the previous snapshot, so `LastMeasureStartupTiming` reads null until
        /// `FinalizeMeasureStartupTiming` runs for this click.
        /// </summary>
        private void BeginMeasureStartupTiming()
        {
            _measureStartupTiming = new MeasureStartupTimingTracker();
            _lastMeasureStartupTiming = null;
            DiagnosticLog.Measure("measure_startup: click");
        }

        /// <summary>
        /// The tracker is set to null after the snapshot is taken, so a second call does nothing.
        /// </summary>
        private void FinalizeMeasureStartupTiming()
        {
            if (_measureStartupTiming == null)
            {
                return;
            }

            _lastMeasureStartupTiming = _measureStartupTiming.ToSnapshot();
            DiagnosticLog.Measure(
                $"measure_startup: total_click_to_sweep={_lastMeasureStartupTiming.TotalClickToSweepMs} ms " +
                $"io_reused={_lastMeasureStartupTiming.IoReused}");
            _measureStartupTiming = null;
        }

        /// <summary>
        /// Called when device init fails, so the next run cannot reuse a half-initialized engine.
        /// </summary>
        private void InvalidateMeasureIoArm()
        {
            _armedMeasureOutputIndex = null;
            _armedMeasureInputIndex = null;
            _armedMeasureSampleRateHz = 0;
            _armedMeasureBackend = null;
        }

        /// <summary>
        /// Records the selection the engine was just opened with.
        /// `CanReuseMeasureIoForCurrentSelection` compares against these fields.
        /// </summary>
        private void ArmMeasureIoFromCurrentSelection()
        {
            _armedMeasureOutputIndex = SelectedOutput?.Index;
            _armedMeasureInputIndex = SelectedMic?.Index;
            _armedMeasureSampleRateHz = (int)ParseSampleRateHz(SelectedSampleRate);
            _armedMeasureBackend = SelectedAudioBackendName;
        }

        /// <summary>
        /// Reuse requires a selected mic and output, both engine sides initialized, the same armed
        /// device indices, the same armed sample rate, and the same backend name. Example: armed at
        /// 48000 Hz with 44100 Hz now selected returns false.
        /// </summary>
        private bool CanReuseMeasureIoForCurrentSelection()
        {
            if (SelectedMic == null || SelectedOutput == null)
            {
                return false;
            }

            if (!_audioEngine.IsOutputInitialized || !_audioEngine.IsCaptureInitialized)
            {
                return false;
            }

            if (_armedMeasureOutputIndex != SelectedOutput.Index ||
                _armedMeasureInputIndex != SelectedMic.Index)
            {
                return false;
            }

            int wantSr = (int)ParseSampleRateHz(SelectedSampleRate);
            if (_armedMeasureSampleRateHz != wantSr)
            {
                return false;
            }

            // The engine's capture rate is compared only when both it and the wanted rate are
            // known (greater than 0).
            int engineSr = _audioEngine.CaptureWaveFormat?.SampleRate ?? 0;
            if (engineSr > 0 && wantSr > 0 && engineSr != wantSr)
            {
                return false;
            }

            if (!string.Equals(_armedMeasureBackend, SelectedAudioBackendName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the open devices were reused and false after a fresh init. Init
        /// failures clear the armed state and rethrow.
        /// </summary>
        private async Task<bool> EnsureMeasureIoReadyAsync()
        {
            _measureStartupTiming?.MarkIoInitStart(reused: false);
            if (CanReuseMeasureIoForCurrentSelection())
            {
                _measureStartupTiming?.MarkIoReuseCheckDone(reused: true);
                StatusMessage = "Thiết bị audio sẵn sàng — đang chuẩn bị sweep…";
                // On reuse, capture and playback are stopped unless this is a pink-noise or
                // noise-TF run with capture already running.
                if (!(IsNoiseTfOperatorMode() || IsPinkNoiseSignalType(SelectedSignalType)) || !_audioEngine.IsCapturing)
                {
                    TryStopCaptureSafe();
                    TryStopPlaybackSafe();
                }

                StopSweepCaptureListener();
                _measureStartupTiming?.MarkStopMonitorCaptureDone();
                SyncCapturePathDiagnosticsFromEngine();
                _measureStartupTiming?.MarkIoReady();
                DiagnosticLog.Measure("measure_startup: io_reused=true");
                return true;
            }

            _measureStartupTiming?.MarkIoReuseCheckDone(reused: false);

            StatusMessage = "Đang mở thiết bị audio…";
            try
            {
                // `ConfigureAwait(true)` keeps the continuation on the UI context, which is needed
                // because bound properties are set afterwards.
                await InitOutputIfNeededAsync(SelectedOutput!.Index).ConfigureAwait(true);
                await InitInputWithPreferredRateAndOutputLogAsync(SelectedMic, SelectedOutput).ConfigureAwait(true);
                NotifySampleRateAfterAudioInit("measure_startup");
                ValidateActiveRoutingOrThrow();
                DiagnosticLog.Audio($"init output+input OK out='{SelectedOutput!.DisplayName}' in='{SelectedMic!.DisplayName}' appSR={(int)ParseSampleRateHz(SelectedSampleRate)}");
            }
            catch (Exception)
            {
                InvalidateMeasureIoArm();
                throw;
            }

            ArmMeasureIoFromCurrentSelection();
            SyncCapturePathDiagnosticsFromEngine();
            _measureStartupTiming?.MarkIoReady();
            return false;
        }

        /// <summary>
        /// A null snapshot yields a placeholder line. When present, handoff timing is printed
        /// first, followed by the startup stages.
        /// </summary>
        internal static string FormatMeasureStartupTimingSection(MeasureStartupTimingSnapshot? t)
        {
            if (t == null)
            {
                return "--- Measure startup timing ---\r\n(not recorded)";
            }

            var sb = new StringBuilder();
            if (t.IoHandoff != null)
            {
                sb.AppendLine(FormatIoHandoffTimingSection(t.IoHandoff));
                sb.AppendLine();
            }

            sb.AppendLine("--- Measure startup timing ---");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Click → Preflight: {t.ClickToPreflightEndMs} ms");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Preflight → I/O ready: {t.PreflightToIoReadyMs} ms{(t.IoReused ? " (I/O reused)" : string.Empty)}");
            if (t.IoReused)
            {
                AppendSubTiming(sb, "Check engine reusable", t.IoReuseCheckMs);
                AppendSubTiming(sb, "Stop monitor/capture", t.StopMonitorCaptureMs);
                AppendSubTiming(sb, "Engine reuse ready", t.EngineReuseReadyMs);
            }

            AppendSubTiming(sb, "Monitor/device lock wait", t.MonitorGateWaitMs);
            sb.AppendLine(CultureInfo.InvariantCulture, $"I/O ready → capture start: {t.IoReadyToCaptureStartMs} ms");
            AppendSubTiming(sb, "Start capture", t.StartCaptureMs);
            sb.AppendLine(CultureInfo.InvariantCulture, $"Capture start → playback/sweep: {t.CaptureStartToPlaybackStartMs} ms");
            AppendSubTiming(sb, "Generate sweep", t.GenerateSweepMs);
            sb.AppendLine(CultureInfo.InvariantCulture, $"Total click-to-sweep: {t.TotalClickToSweepMs} ms");
            if (!string.IsNullOrWhiteSpace(t.SlowestStageNote))
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"Slowest stage: {t.SlowestStageNote}");
            }

            return sb.ToString().TrimEnd();
        }

        private static void AppendSubTiming(StringBuilder sb, string label, long? ms)
        {
            // `is not > 0` covers null as well as zero and negative values, so stages that were
            // not measured are omitted.
            if (ms is not > 0)
            {
                return;
            }

            sb.AppendLine(CultureInfo.InvariantCulture, $"  · {label}: {ms} ms");
        }

        /// <summary>
        /// While measuring, meters refresh no faster than the progress tick.
        /// </summary>
        private int EffectiveMeterUiThrottleMs =>
            IsMeasuring
                ? Math.Max(MeterUiThrottleMs, MeasureProgressTickMs)
                : MeterUiThrottleMs;

        /// <summary>
        /// The latest values always overwrite the fields. Only one dispatcher post is outstanding
        /// at a time, so extra calls just refresh the fields that the pending post will read.
        /// </summary>
        private void RequestCoalescedMeterUiUpdate(string splLine, LiveMeterSnapshot meterSnap, double splOffsetDb)
        {
            _coalescedSplLine = splLine;
            _coalescedMeterSnap = meterSnap;
            _coalescedSplOffsetDb = splOffsetDb;

            if (Interlocked.CompareExchange(ref _meterUiDispatchPending, 1, 0) != 0)
            {
                UiPerformanceCounters.RecordDispatcherPostSkipped();
                return;
            }

            UiPerformanceCounters.RecordDispatcherPost();

            var app = Application.Current;
            // With no application there is nothing to dispatch, so the pending flag is cleared to
            // allow later posts.
            if (app == null)
            {
                Interlocked.Exchange(ref _meterUiDispatchPending, 0);
                return;
            }

            app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplyCoalescedMeterUiUpdate));
        }

        /// <summary>
        /// The live-RTA path takes precedence when its coalesced flag is set and the sidebar
        /// monitor is active. Otherwise SPL bindings update only while measuring or listening.
        /// </summary>
        private void ApplyCoalescedMeterUiUpdate()
        {
            var swMeterProf = PerformanceMonitorService.IsProfilingActive ? Stopwatch.StartNew() : null;
            try
            {
                UiPerformanceCounters.RecordMeterRender();
                if (_meterUiLiveRtaCoalesced && IsSidebarLiveRtaMonitorActive())
                {
                    _meterUiLiveRtaCoalesced = false;
                    ApplyLiveRtaCoalescedMeterUiUpdate();
                    return;
                }

                _meterUiLiveRtaCoalesced = false;
                if (IsMeasuring || IsRtaListening)
                    ApplySplBindingsToUi(_coalescedSplLine, _splMeter, _coalescedSplOffsetDb);
                ApplyLiveMeterSnapshot(_coalescedMeterSnap);
                if (_micCal94SessionActive)
                    TryProcessMicCal94FromLiveRtaCoalescedMeter(_coalescedMeterSnap);
            }
            finally
            {
                if (swMeterProf != null)
                {
                    swMeterProf.Stop();
                    PerformanceModuleProfiler.Record(MineLix.Models.PerformanceMonitorModule.IoLiveMeter, swMeterProf.Elapsed.TotalMilliseconds);
                }

                // Cleared in `finally`, so an exception during rendering does not block all later
                // meter posts.
                Interlocked.Exchange(ref _meterUiDispatchPending, 0);
            }
        }

        /// <summary>
        /// Bumping the generation makes any already-scheduled deferred clear a no-op.
        /// </summary>
        private void CancelDeferredLiveMeterClear()
        {
            Interlocked.Increment(ref _liveMeterUiClearGeneration);
        }

        /// <summary>
        /// Captures the new generation. Example: a clear scheduled with generation 5 is skipped if
        /// `CancelDeferredLiveMeterClear` has since raised the counter to 6.
        /// </summary>
        private void ScheduleDeferredLiveMeterClear()
        {
            int generation = Interlocked.Increment(ref _liveMeterUiClearGeneration);
            var app = Application.Current;
            if (app == null)
            {
                return;
            }

            app.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                TryClearLiveInputMetersUiDeferred(generation)));
        }

        private void TryClearLiveInputMetersUiDeferred(int generation)
        {
            if (generation != Volatile.Read(ref _liveMeterUiClearGeneration))
            {
                return;
            }

            // Even a current-generation clear is skipped while any measurement, capture, listening
            // or monitor activity is present.
            if (IsMeasuring
                || _sweepCaptureActive
                || IsMeasureRunGateBusy
                || IsRtaListening
                || _inputMonitorActive
                || _lastMeasurementQualitySnapshot.Kind == LastMeasurementQualityKind.Measuring)
            {
                return;
            }

            ClearLiveInputMetersUi();
        }

        private void ResetMeterUiCoalesceState()
        {
            Interlocked.Exchange(ref _meterUiDispatchPending, 0);
        }

        /// <summary>
        /// Derived from the stored calibration through the helper, not from a separate flag.
        /// </summary>
        public bool MicSplCalibrationEnabled
            => MicSplCalibrationSettingsHelper.IsCalibrated(_micSplCalibration);

        public string LiveRtaMicCalButtonText => Loc.T("MicCal_Button");
    }
}
