/*
 * Watches the audio I/O hardware and reacts when it is lost or comes back. Engine runtime-fault
 * events are handled at once, and capture buffers stamp an activity time. A dispatcher timer
 * probes the connection and needs two actionable faults in a row before it declares a disconnect.
 * A disconnect shows one alert per episode and may abort a running measurement or stop input
 * monitoring. A later healthy probe either resets the watch state or starts an async reconcile
 * that refreshes drivers and devices, guarded by an interlocked flag that the tick also reads. The
 * same code resolves the active channel mapping used for routing snapshots, sweep output routing
 * and routing validation, and exposes the Auto EQ wizard's display properties and session refresh.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// The generated command hides the alert at the user's request. The auto-dismiss timer is
        /// stopped first so it cannot tick again against an alert that is already closed.
        /// </summary>
        [RelayCommand]
        private void DismissAudioIoAlert()
        {
            _audioIoAlertDismissTimer?.Stop();
            IsAudioIoAlertVisible = false;
        }

        /// <summary>
        /// Unlike the dismiss command, this also detaches OnAudioIoAlertDismissTick. The timer
        /// object survives, but it no longer calls back into the view model.
        /// </summary>
        private void StopAudioIoAlertUi()
        {
            _audioIoAlertDismissTimer?.Stop();
            if (_audioIoAlertDismissTimer != null)
                _audioIoAlertDismissTimer.Tick -= OnAudioIoAlertDismissTick;
            IsAudioIoAlertVisible = false;
        }

        /// <summary>
        /// Only the ASIO duplex and WASAPI engine types expose RuntimeFault, so any other engine
        /// feeds only capture activity. C# events add one subscription per call, so wiring the same
        /// engine twice runs each handler twice. Pair this with UnwireAudioIoRuntimeFaultSources on
        /// the same engine before it is replaced.
        /// </summary>
        private void WireAudioIoRuntimeFaultSources(IAudioEngine engine)
        {
            if (engine is AsioDuplexAudioEngine asio)
                asio.RuntimeFault += OnAudioEngineRuntimeFault;
            else if (engine is WasapiAudioEngine wasapi)
                wasapi.RuntimeFault += OnAudioEngineRuntimeFault;

            engine.CaptureDataAvailable += OnAudioEngineCaptureForIoWatch;
        }

        /// <summary>
        /// Mirrors the wiring method and removes exactly the handlers it added, matched by the same
        /// concrete-type checks.
        /// </summary>
        private void UnwireAudioIoRuntimeFaultSources(IAudioEngine engine)
        {
            if (engine is AsioDuplexAudioEngine asio)
                asio.RuntimeFault -= OnAudioEngineRuntimeFault;
            else if (engine is WasapiAudioEngine wasapi)
                wasapi.RuntimeFault -= OnAudioEngineRuntimeFault;

            engine.CaptureDataAvailable -= OnAudioEngineCaptureForIoWatch;
        }

        /// <summary>
        /// Any non-empty buffer, counted either in float samples or in bytes, refreshes the
        /// activity stamp. The periodic probe compares this stamp with the grace deadline to spot
        /// stalled capture. Empty buffers leave the stamp unchanged.
        /// </summary>
        private void OnAudioEngineCaptureForIoWatch(object? sender, AudioBufferEventArgs e)
        {
            if (e.FloatSampleCount > 0 || e.BytesRecorded > 0)
                _lastCaptureActivityTickMs = Environment.TickCount64;
        }

        /// <summary>
        /// Fault events can be raised off the UI thread, so the call is re-posted to the UI
        /// dispatcher at Send priority, the highest, and re-enters this method there. Without an
        /// Application it falls back to the current thread's dispatcher.
        /// </summary>
        private void OnAudioEngineRuntimeFault(object? sender, string message)
        {
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => OnAudioEngineRuntimeFault(sender, message)), DispatcherPriority.Send);
                return;
            }

            // Faults are ignored during initialization and session restore, and once a disconnect
            // has already been notified. Repeated engine faults in one episode therefore do not
            // re-trigger handling.
            if (_mainViewModelInitializing || _restoringSession || _audioIoDisconnectNotified)
                return;
            if (!AudioIoUserAlertPolicy.Enabled)
                return;

            // A synthetic unhealthy probe of kind EngineError lets the engine fault pass through
            // the same actionability policy as the timer path. It is then handled with
            // confirmedImmediately set, which skips the two-tick confirmation.
            var probe = new AudioIoConnectionProbeResult(false, message, AudioIoFaultKind.EngineError);
            if (!AudioIoWatchPolicyHelper.IsFaultActionable(
                    probe,
                    _inputMonitorActive,
                    IsAudioIoMeasureLifecycleBusy(),
                    IsCableTestRunning))
                return;

            ZenveTecDiag.Log($"[AudioIoWatch] runtime fault (immediate): {message}");
            HandleAudioIoDisconnected(probe, confirmedImmediately: true);
        }

        /// <summary>
        /// Combines the measure flag, the run gate, the flow tracker's preparing and finalizing
        /// phases, and sweep analysis into one "physical I/O in use" answer.
        /// </summary>
        private bool IsAudioIoMeasureLifecycleBusy()
        {
            return AudioIoWatchPolicyHelper.IsMeasureLifecycleBusy(
                IsMeasuring,
                IsMeasureRunGateBusy,
                _measurementFlowTracker.Preparing,
                _measurementFlowTracker.Finalizing,
                IsSweepAnalysisRunning);
        }

        /// <summary>
        /// True only in the Smaart ASIO setup with a non-blank driver name. It keeps the tick
        /// probing and the timer at the fast interval even when every device list is empty.
        /// </summary>
        private bool IsAudioIoHardwareWatchActive()
        {
            return IsSmaartAsioMeasurementSetup
                && !string.IsNullOrWhiteSpace(SelectedAsioDriverName);
        }

        /// <summary>
        /// The timer is created once, on the UI dispatcher, starting at the active interval, and
        /// later calls reuse it. Stop followed by Start restarts the countdown, so the first tick
        /// comes a full interval after this call.
        /// </summary>
        private void StartAudioIoHealthWatch()
        {
            if (!AudioIoUserAlertPolicy.Enabled)
                return;
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (_audioIoHealthWatchTimer == null)
            {
                _audioIoHealthWatchTimer = new DispatcherTimer(
                    TimeSpan.FromMilliseconds(AudioIoHealthWatchActiveIntervalMs),
                    DispatcherPriority.Normal,
                    OnAudioIoHealthWatchTick,
                    dispatcher);
            }

            UpdateAudioIoWatchTimerInterval();
            _audioIoHealthWatchTimer.Stop();
            _audioIoHealthWatchTimer.Start();
        }

        private void StopAudioIoHealthWatch()
        {
            _audioIoHealthWatchTimer?.Stop();
        }

        /// <summary>
        /// Opens a 1200 ms window in which the probe should tolerate missing capture, and resets
        /// the activity stamp to now so stale silence is not counted. Example: at tick 10,000 the
        /// grace lasts until 11,200.
        /// </summary>
        internal void ArmAudioIoCaptureWatchGrace()
        {
            _captureIoWatchGraceUntilTickMs = Environment.TickCount64 + 1200;
            _lastCaptureActivityTickMs = Environment.TickCount64;
            UpdateAudioIoWatchTimerInterval();
        }

        /// <summary>
        /// Same as the capture grace, but with a 4500 ms window for the cable test. Example: at
        /// 10,000 the grace lasts until 14,500.
        /// </summary>
        internal void ArmCableTestIoWatchGrace()
        {
            _captureIoWatchGraceUntilTickMs = Environment.TickCount64 + 4500;
            _lastCaptureActivityTickMs = Environment.TickCount64;
            UpdateAudioIoWatchTimerInterval();
        }

        /// <summary>
        /// Does nothing until StartAudioIoHealthWatch has created the timer. Measuring, input
        /// monitoring, the hardware watch or a cable test selects
        /// AudioIoHealthWatchActiveIntervalMs; otherwise the tick slows to 1000 ms.
        /// </summary>
        internal void UpdateAudioIoWatchTimerInterval()
        {
            if (_audioIoHealthWatchTimer == null)
                return;
            var active = IsMeasuring
                || _inputMonitorActive
                || IsAudioIoHardwareWatchActive()
                || IsCableTestRunning;
            _audioIoHealthWatchTimer.Interval = TimeSpan.FromMilliseconds(
                active ? AudioIoHealthWatchActiveIntervalMs : 1000);
        }

        private void OnAudioIoHealthWatchTick(object? sender, EventArgs e)
        {
            if (_mainViewModelInitializing || _restoringSession || _refreshingDevices)
                return;
            // With no mic inputs, outputs or ASIO drivers and no hardware watch there is nothing
            // to probe.
            if (MicInputs.Count == 0 && Outputs.Count == 0 && AsioDriverNames.Count == 0
                && !IsAudioIoHardwareWatchActive())
                return;

            // CompareExchange with 0 and 0 is an atomic read. While a reconnect reconcile is
            // refreshing devices the probe is skipped, so it does not judge lists that are being
            // rebuilt.
            if (Interlocked.CompareExchange(ref _audioIoReconcileInFlight, 0, 0) != 0)
                return;

            var physicalBusy = IsAudioIoMeasureLifecycleBusy();
            var needsMonitorCapture = AudioIoWatchPolicyHelper.RequiresContinuousMonitorCapture(
                _inputMonitorActive,
                physicalBusy);
            // While a measurement holds the hardware, no monitor capture is needed, the last state
            // was healthy and no hardware watch applies, probing is skipped. It resumes once busy
            // ends or health is lost.
            if (!needsMonitorCapture && physicalBusy && _audioIoWatchHealthy
                && !IsAudioIoHardwareWatchActive())
                return;

            // The running count lets ShouldScanDriverList decide on which ticks the driver list is
            // scanned. It restarts at 0 after a successful reconnect.
            _audioIoWatchTickCounter++;
            var scanDriverList = AudioIoWatchPolicyHelper.ShouldScanDriverList(
                physicalBusy,
                _inputMonitorActive,
                _audioIoWatchTickCounter);

            var probe = AudioIoConnectionProbeHelper.Probe(
                _audioBackendAdapter.Kind,
                IsSmaartAsioMeasurementSetup,
                SelectedAsioDriverName,
                AsioDriverNames,
                _audioEngine,
                needsMonitorCapture,
                SelectedMic?.Index,
                scanDriverList,
                _lastCaptureActivityTickMs,
                _captureIoWatchGraceUntilTickMs);

            if (!probe.IsHealthy)
            {
                // A fault the policy does not act on breaks any streak. This keeps the two-tick
                // confirmation about consecutive actionable faults only.
                if (!AudioIoWatchPolicyHelper.IsFaultActionable(
                        probe,
                        _inputMonitorActive,
                        physicalBusy,
                        IsCableTestRunning))
                {
                    _audioIoConsecutiveFaultTicks = 0;
                    return;
                }

                // Needs two actionable faults in a row. Example: tick 1 faults and the count
                // becomes 1, so the method returns; tick 2 faults and the count becomes 2, so the
                // disconnect is handled. The count is not reset here, so later faulty ticks call
                // the handler again, while the alert itself still shows only once per episode.
                _audioIoConsecutiveFaultTicks++;
                if (_audioIoConsecutiveFaultTicks < 2)
                    return;
                HandleAudioIoDisconnected(probe, confirmedImmediately: false);
                return;
            }

            _audioIoConsecutiveFaultTicks = 0;
            // On the first healthy probe after a confirmed fault, some fault kinds need a full
            // device reconcile and others only reset the state. The reconcile task is not awaited;
            // its exceptions are caught inside it.
            if (!_audioIoWatchHealthy)
            {
                if (AudioIoWatchPolicyHelper.ShouldConfirmHardwareReconnect(_lastConfirmedHardwareFaultKind))
                    _ = HandleAudioIoReconnectedAsync();
                else
                    ResetAudioIoWatchHealthyState();

                return;
            }

            // Steady healthy path. Keeps the flags set so the next disconnect can notify again.
            _audioIoWatchHealthy = true;
            _audioIoDisconnectNotified = false;
        }

        /// <summary>
        /// Clears the remembered fault kind and the streak along with the flags, so the next
        /// recovery decision starts from nothing.
        /// </summary>
        private void ResetAudioIoWatchHealthyState()
        {
            _audioIoWatchHealthy = true;
            _audioIoDisconnectNotified = false;
            _lastConfirmedHardwareFaultKind = AudioIoFaultKind.None;
            _audioIoConsecutiveFaultTicks = 0;
        }

        /// <summary>
        /// Records the fault kind that the later reconnect decision reads, then logs the latency
        /// since the last capture activity. A null FaultReason is replaced by a fixed fallback
        /// text.
        /// </summary>
        private void HandleAudioIoDisconnected(
            AudioIoConnectionProbeResult probe,
            bool confirmedImmediately)
        {
            if (!AudioIoUserAlertPolicy.Enabled)
                return;
            var reason = probe.FaultReason ?? "soundcard mất kết nối";
            _audioIoWatchHealthy = false;
            _lastConfirmedHardwareFaultKind = probe.FaultKind;
            ZenveTecDiag.Log(
                $"[AudioIoWatch] disconnected kind={probe.FaultKind} reason={reason} latencyMs={ComputeAudioIoFaultLatencyMs()} immediate={confirmedImmediately}");

            // The run gate counts as measuring too, so a run that is starting or ending can still
            // be aborted.
            var wasMeasuring = IsMeasuring || IsMeasureRunGateBusy;
            // Only a missing driver or an engine (transport) error aborts a running measurement.
            // Other fault kinds leave it running.
            var shouldAbortMeasure = wasMeasuring
                && probe.FaultKind is AudioIoFaultKind.DriverMissing or AudioIoFaultKind.EngineError;

            // The alert is shown once per episode. The flag is cleared only when health returns.
            if (!_audioIoDisconnectNotified)
            {
                _audioIoDisconnectNotified = true;
                ShowAudioIoDisconnectedAlert(reason, shouldAbortMeasure);
            }

            if (shouldAbortMeasure)
            {
                AbortMeasureDueToAudioIoFault(reason);
            }
            else
            {
                // `is` binds tighter than `&&`, so this means monitor active AND the kind is one
                // of the three listed.
                var stopMonitor = _inputMonitorActive
                    && probe.FaultKind is AudioIoFaultKind.DriverMissing or AudioIoFaultKind.StreamStopped or
                        AudioIoFaultKind.EngineError;
                // When the monitor is active and the fault is a missing driver, a stopped stream
                // or an engine error, monitoring, capture and the live RTA are stopped. A missing
                // driver with no monitor active takes the next branch, which stops both capture
                // and playback.
                if (stopMonitor)
                {
                    _inputMonitorActive = false;
                    TryStopCaptureSafe();
                    StopLiveRta();
                    UpdateAudioIoWatchTimerInterval();
                }
                else if (probe.FaultKind == AudioIoFaultKind.DriverMissing)
                {
                    TryStopCaptureSafe();
                    TryStopPlaybackSafe();
                    UpdateAudioIoWatchTimerInterval();
                }
            }

            // Re-evaluates Measure's enabled state and the operator UI after the state changes
            // above.
            MeasureCommand.NotifyCanExecuteChanged();
            RefreshOperatorModeUi();
        }

        /// <summary>
        /// Milliseconds since the last capture activity, or 0 if it was never stamped. The result
        /// is clamped so it is never negative. Example: stamp 50,000 and now 50,350 give 350.
        /// </summary>
        private long ComputeAudioIoFaultLatencyMs()
        {
            if (_lastCaptureActivityTickMs <= 0)
                return 0;
            return Math.Max(0, Environment.TickCount64 - _lastCaptureActivityTickMs);
        }

        /// <summary>
        /// Teardown runs first: sweep analysis is cancelled, the measure handoff token is
        /// cancelled, monitoring stops, then the progress host, the live RTA and the measurement
        /// audio. Only after that is the run finalized according to its signal type.
        /// </summary>
        private void AbortMeasureDueToAudioIoFault(string reason)
        {
            ZenveTecDiag.Log($"[AudioIoWatch] abort measure: {reason}");
            CancelSweepAnalysis("Audio I/O lost");
            _measureHandoffCts?.Cancel();
            _inputMonitorActive = false;
            StopMeasureProgressHost();
            StopLiveRta();
            TryStopAudioForMeasure();
            UpdateAudioIoWatchTimerInterval();

            var pinkBurst = IsPinkNoiseSignalType(SelectedSignalType);
            var sweep = string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);

            // A pink-noise run first tries to finalize the Auto EQ wizard capture. Only if that
            // does not happen is the pink UI finalized as stopped early and the accumulator
            // session logged. Live RTA then resumes.
            if (pinkBurst && IsMeasuring)
            {
                IsMeasuring = false;
                if (!TryFinalizeAutoEqWizardCaptureOnPinkComplete())
                {
                    FinalizePinkNoiseMeasurementUi(stoppedEarly: true);
                    LogPinkRoomEqAccumulatorSession();
                }

                PinkRtaCaptureStatusLine = "Stopped — soundcard mất kết nối.";
                StatusMessage = $"Đo bị dừng — {reason}";
                CompleteMeasureRun("audio io lost");
                ResumePinkRtaLiveAfterMeasure();
            }
            else if (IsMeasuring)
            {
                IsMeasuring = false;
                // For a sweep the finalize-in-flight flag is cleared, so a later sweep can
                // finalize again after this aborted one.
                if (sweep)
                    Interlocked.Exchange(ref _sweepFinalizeInFlight, 0);
                _measurementFlowTracker.ResetTransientFlags();
                CompleteMeasureRun("audio io lost");
                StatusMessage = $"Đo bị dừng — {reason}";
            }

            SyncMeasurementFlowState();
            NotifyOperatorAutoToolsStateChanged();
        }

        /// <summary>
        /// CompareExchange claims the flag only if it was 0, so a second call while one is running
        /// returns at once. The tick also reads this flag.
        /// </summary>
        private async Task HandleAudioIoReconnectedAsync()
        {
            if (Interlocked.CompareExchange(ref _audioIoReconcileInFlight, 1, 0) != 0)
                return;
            try
            {
                ZenveTecDiag.Log("[AudioIoWatch] device reconnected — refreshing I/O");
                RefreshAsioDriverList(false);
                // ConfigureAwait(true) resumes on the UI context, which the alert and UI updates
                // that follow rely on.
                await RefreshAudioDevicesAsync().ConfigureAwait(true);
                ShowAudioIoReconnectedAlert();
                ResetAudioIoWatchHealthyState();
                _audioIoWatchTickCounter = 0;
                RefreshOperatorModeUi();
            }
            catch (Exception ex)
            {
                ZenveTecDiag.LogException(ex, "[AudioIoWatch] reconnect reconcile failed");
                PushToast($"Không khôi phục I/O tự động: {ShortError(ex)} — bấm Fix I/O.");
            }
            finally
            {
                Interlocked.Exchange(ref _audioIoReconcileInFlight, 0);
            }
        }

        /// <summary>
        /// Checks sources in this order: the applied Smaart routing snapshot, then the 1 kHz check
        /// snapshot (Smaart setup only), then the user ASIO mapping for the Smaart setup or the
        /// Smaart-style preset, then the WASAPI operator mapping, and finally the preset service
        /// for the current backend.
        /// </summary>
        internal AudioChannelMapping ResolveActiveChannelMapping()
        {
            if (IsSmaartAsioMeasurementSetup)
            {
                var appliedSmaart = ResolveAppliedRoutingSnapshot();
                if (appliedSmaart != null)
                    return BuildAsioChannelMappingFromSnapshot(appliedSmaart);
            }

            if (_isIo1kHzCheckRunning)
            {
                var io1khzSnapshot = _io1kHzCheckRoutingSnapshot;
                if (io1khzSnapshot != null && IsSmaartAsioMeasurementSetup)
                    return BuildAsioChannelMappingFromSnapshot(io1khzSnapshot);
            }

            if (IsSmaartAsioMeasurementSetup
                || SelectedAudioRoutingPreset == AudioRoutingPresetKind.SmaartStyleAsioTf)
            {
                return BuildUserAsioChannelMapping();
            }

            if (IsStandardWasapiMeasurementSetup)
                return BuildWasapiOperatorChannelMapping();

            return AudioRoutingConfigurationService.ResolveMapping(
                SelectedAudioRoutingPreset,
                _audioBackendAdapter.Kind,
                _audioBackendAdapter);
        }

        /// <summary>
        /// An explicit buffer size or init error wins. A running ASIO engine fills only the values
        /// still null. The driver name falls back to the selected output and then to the selected
        /// ASIO driver.
        /// </summary>
        internal AudioRoutingSnapshot BuildAudioRoutingSnapshot(
            int sampleRateHz,
            int playbackChannels,
            int captureChannels,
            int? bufferSizeSamples = null,
            string? asioInitError = null)
        {
            var map = ResolveActiveChannelMapping();
            var isAsio = _audioBackendAdapter.Kind == AudioBackendKind.AsioExperimental;
            string? activeDriver = null;
            var buffer = bufferSizeSamples;

            if (_audioEngine is AsioDuplexAudioEngine asioEng)
            {
                activeDriver = asioEng.ActiveDriverName;
                buffer ??= asioEng.AsioBufferSizeSamples;
                asioInitError ??= asioEng.LastError;
            }
            else if (isAsio && SelectedOutput != null)
            {
                activeDriver = SelectedOutput.DisplayName;
            }

            // Channel counts are raised to at least 1 for validation only, and the snapshot keeps
            // the raw counts. The last argument marks a mismatch between the selected backend name
            // and the backend actually running.
            var channelMapValid = SweepPlaybackChannelRouter.ValidateChannelMap(
                map,
                Math.Max(1, playbackChannels),
                Math.Max(1, captureChannels),
                out _);

            return AudioRoutingSnapshot.FromMapping(
                ActiveAudioBackendDisplay,
                SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString(),
                isAsio,
                map,
                SelectedAudioRoutingPreset,
                SelectedMeasurementSetupKind,
                sampleRateHz,
                buffer,
                playbackChannels,
                captureChannels,
                activeDriver ?? SelectedAsioDriverName,
                asioInitError,
                channelMapValid,
                !AudioBackendDisplayHelper.BackendKindsMatch(SelectedAudioBackendName, _audioBackendAdapter.Kind));
        }

        /// <summary>
        /// Throws until the playback format exists. A mono reference sweep is generated at the
        /// output sample rate and then spread by the active mapping across the output's interleaved
        /// channels.
        /// </summary>
        private float[] GenerateMeasureSweepInterleaved()
        {
            var pf = _audioEngine.PlaybackWaveFormat
                     ?? throw new InvalidOperationException("Output wave format not ready.");
            var settings = ResolveActiveSweepQualitySettings();
            var sr = pf.SampleRate;
            var dwOut = Math.Max(1, pf.Channels);
            var mono = SweepPlaybackReferenceGenerator.GenerateMonoReference(
                _signalGenerator,
                settings,
                sr);

            var map = ResolveActiveChannelMapping();
            return SweepPlaybackChannelRouter.RouteMonoSweepToOutputs(mono, dwOut, map);
        }

        /// <summary>
        /// Channel counts come from the live engine formats, fall back to the stored measure
        /// channel counts, and are raised to at least 1. The router's error text becomes the
        /// exception message, with a fixed text if it has none.
        /// </summary>
        private void ValidateActiveRoutingOrThrow()
        {
            var map = ResolveActiveChannelMapping();
            var playbackCh = Math.Max(1, _audioEngine.PlaybackWaveFormat?.Channels ?? _measurePlaybackChannels);
            var captureCh = Math.Max(1, _audioEngine.CaptureWaveFormat?.Channels ?? _measureCaptureChannels);
            if (!SweepPlaybackChannelRouter.ValidateChannelMap(map, playbackCh, captureCh, out var error))
                throw new InvalidOperationException(error ?? "Audio routing map invalid.");
        }

        /// <summary>
        /// Keeps every digit in the label and parses them together. Example: "512 samples" gives
        /// 512 and "1,024" gives 1024. A label with no digits, zero, or too many digits to parse
        /// gives null.
        /// </summary>
        private static int? TryParseBufferSizeSamples(string? bufferLabel)
        {
            if (string.IsNullOrWhiteSpace(bufferLabel))
                return null;
            var digits = new string(bufferLabel.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out var n) && n > 0 ? n : null;
        }

        /// <summary>
        /// The wizard panel is fixed to hidden. The properties below are computed on each read from
        /// the target manager, the snapshot and the session, so the UI sees changes only when it
        /// reads them again.
        /// </summary>
        public bool ShowAutoEqWizardPanel => false;
        public string AutoEqWizardTargetCurvePillText =>
            AutoEqWizardDisplayHelper.FormatTargetCurveStatusLabel(_autoEqTargetCurveManager.Status);
        public OperatorStatusKind AutoEqWizardTargetCurvePillKind =>
            AutoEqWizardDisplayHelper.MapTargetCurveStatusKind(_autoEqTargetCurveManager.Status);
        public string AutoEqWizardTargetNameLine =>
            _autoEqTargetCurveManager.CurrentTarget?.Name ?? "—";
        public string AutoEqWizardTargetFingerprintLine
        {
            get
            {
                var fp = _autoEqTargetCurveManager.BuildTargetFingerprint();
                return string.IsNullOrWhiteSpace(fp)
                    ? "Target fingerprint: —"
                    : "Target fingerprint: " + AutoEqWizardDisplayHelper.FormatFingerprintShort(fp);
            }
        }
        public string AutoEqWizardTargetSourceLine =>
            _autoEqTargetCurveManager.CurrentTarget != null
                ? "Target source: " + AutoEqWizardDisplayHelper.FormatTargetSourceLabel(_autoEqTargetCurveManager.CurrentTarget.SourceType)
                : "Target source: —";
        public string AutoEqWizardTargetStatusLine =>
            "Target status: " + AutoEqWizardDisplayHelper.FormatTargetCurveStatusLabel(_autoEqTargetCurveManager.Status);
        /// <summary>
        /// Target detail appears once a target exists in any state other than Missing, or when an
        /// error message is present.
        /// </summary>
        public bool ShowAutoEqWizardTargetDetail =>
            _autoEqTargetCurveManager.Status != AutoEqTargetCurveStatus.Missing
            || !string.IsNullOrWhiteSpace(_autoEqTargetCurveManager.LastErrorMessage);
        /// <summary>
        /// Only the Invalid status exposes the manager's error message.
        /// </summary>
        public string? AutoEqWizardTargetErrorLine =>
            _autoEqTargetCurveManager.Status == AutoEqTargetCurveStatus.Invalid
                ? _autoEqTargetCurveManager.LastErrorMessage
                : null;
        public bool ShowAutoEqWizardTargetError => !string.IsNullOrWhiteSpace(AutoEqWizardTargetErrorLine);
        public string AutoEqWizardReadyButtonText =>
            AutoEqWizardDisplayHelper.BuildAutoEqButtonLabel(_autoEqWizardSnapshot);
        /// <summary>
        /// The Ready button and plan building below are both gated on the same AutoEqReady flag.
        /// </summary>
        public bool CanAutoEqWizardReady => _autoEqWizardSnapshot.AutoEqReady;
        public bool ShowAutoEqWizardPlanInvalidated => _autoEqWizardSnapshot.AutoEqPlanInvalidated;
        public string AutoEqWizardPlanInvalidatedLine => "Auto EQ plan invalidated — complete retakes before solving.";
        public string AutoEqWizardSessionFingerprintLine =>
            string.IsNullOrWhiteSpace(_autoEqWizardSnapshot.SessionFingerprint)
                ? string.Empty
                : "Session fingerprint: " + _autoEqWizardSnapshot.SessionFingerprint;
        public bool ShowAutoEqWizardSessionFingerprint => !string.IsNullOrWhiteSpace(
            _autoEqWizardSnapshot.SessionFingerprint);
        public bool CanAutoEqWizardBuildPlan => _autoEqWizardSnapshot.AutoEqReady;
        public bool ShowAutoEqWizardPlanSummary
        {
            get
            {
                var plan = _autoEqWizardSession.CurrentPlan;
                // The summary is shown only for the Built, BuiltWithWarnings and Invalidated solver
                // statuses.
                return plan != null
                       && plan.SolverStatus is AutoEqSolverStatus.Built or AutoEqSolverStatus.BuiltWithWarnings
                           or AutoEqSolverStatus.Invalidated;
            }
        }
        public string AutoEqWizardPlanStatusLine =>
            _autoEqWizardSession.CurrentPlan is { } plan0
                ? "Solver status: " + AutoEqWizardDisplayHelper.FormatSolverStatus(plan0.SolverStatus)
                : "Solver status: Not built";
        public string AutoEqWizardPlanFilterCountLine =>
            _autoEqWizardSession.CurrentPlan is { } plan1
                ? $"Filters: {plan1.Filters.Count}"
                : "Filters: —";
        /// <summary>
        /// The sign-aware format gives 3.2 as "+3.2", -4.5 as "-4.5" and 0 as "0.0".
        /// </summary>
        public string AutoEqWizardPlanGainLine =>
            _autoEqWizardSession.CurrentPlan is { } plan2
                ? $"Max boost/cut: {plan2.MaxBoostDb:+0.0;-0.0;0.0} / {plan2.MaxCutDb:+0.0;-0.0;0.0} dB"
                : "Max boost/cut: —";
        public string AutoEqWizardPlanHeadroomLine =>
            _autoEqWizardSession.CurrentPlan is { } plan3
                ? $"Required headroom: {plan3.RequiredHeadroomDb:0.0} dB"
                : "Required headroom: —";
        public string AutoEqWizardPlanFingerprintLine
        {
            get
            {
                var fp = _autoEqWizardSession.CurrentPlan?.PlanFingerprint;
                return string.IsNullOrWhiteSpace(fp)
                    ? "Plan fingerprint: —"
                    : "Plan fingerprint: " + AutoEqWizardDisplayHelper.FormatFingerprintShort(fp);
            }
        }
        /// <summary>
        /// Duplicate warnings are dropped and the rest joined with a middle dot. The result is null
        /// when there is no plan or it has no warnings, which hides the warnings row.
        /// </summary>
        public string? AutoEqWizardPlanWarningsLine
        {
            get
            {
                var plan = _autoEqWizardSession.CurrentPlan;
                if (plan == null || plan.WarningMessages.Count == 0)
                    return null;
                return string.Join(" · ", plan.WarningMessages.Distinct());
            }
        }
        public bool ShowAutoEqWizardPlanWarnings => !string.IsNullOrWhiteSpace(AutoEqWizardPlanWarningsLine);
        /// <summary>
        /// A placeholder state with no steps, every readiness flag false and step 1 as the next
        /// incomplete step.
        /// </summary>
        private static AutoEqWizardSessionState BuildEmptyAutoEqWizardSnapshot()
        {
            return new AutoEqWizardSessionState
            {
                Steps = Array.Empty<AutoEqMeasurementStepState>(),
                TargetCurveReady = false,
                PinkNoiseSourceReady = false,
                MicDeviceReady = false,
                MicCalibrationReady = false,
                FirVerifiedOrBypassed = false,
                AutoEqReady = false,
                AutoEqPlanInvalidated = false,
                NextIncompleteStepNumber = 1
            };
        }

        private AutoEqWizardPrerequisites BuildAutoEqWizardPrerequisites() => BuildAutoEqWizardPrerequisitesCore();

        internal void InitializeAutoEqWizard()
        {
            RefreshAutoEqWizardSession();
        }

        /// <summary>
        /// The order matters: the snapshot is rebuilt first, because the fingerprint sync, the
        /// diagnostics and both row rebuilds read it. UI change notification comes last.
        /// </summary>
        internal void RefreshAutoEqWizardSession()
        {
            _autoEqWizardSnapshot = _autoEqWizardStateMachine.Rebuild(
                _autoEqWizardSession,
                BuildAutoEqWizardPrerequisites());
            AutoEqWizardStateMachine.SyncStoredPlanFingerprints(
                _autoEqWizardSession,
                _autoEqWizardSnapshot.SessionFingerprint,
                _autoEqTargetCurveManager.BuildTargetFingerprint());
            RecomputeAutoEqReadinessDiagnostics();
            RebuildAutoEqWizardStepRows();
            RebuildAutoEqWizardPlanFilterRows();
            NotifyAutoEqWizardUiChanged();
        }

        /// <summary>
        /// Rows are rebuilt in full from the snapshot, one per step. A row is current when it
        /// matches CurrentStep, and partial-candidate acceptance is offered only in technician
        /// mode.
        /// </summary>
        private void RebuildAutoEqWizardStepRows()
        {
            AutoEqWizardSteps.Clear();
            foreach (var step in _autoEqWizardSnapshot.Steps)
            {
                var isCurrent = _autoEqWizardSnapshot.CurrentStep == step.Step;
                AutoEqWizardSteps.Add(new AutoEqWizardStepRowViewModel(
                    step,
                    isCurrent,
                    AutoEqWizardMeasureStepCommand,
                    AutoEqWizardRetakeStepCommand,
                    AutoEqWizardAcceptWarningCommand,
                    AutoEqWizardViewStepSnapshotCommand,
                    AutoEqWizardAcceptPartialCandidateCommand,
                    CanAutoEqWizardAcceptWarning(step.Step),
                    step.RequiresTechnicianAccept,
                    step.ShowPartialCandidateAccept && IsTechnicianMode,
                    ResolveAutoEqWizardStepCaptureLiveLine(step.Step)));
            }
        }
    }
}
