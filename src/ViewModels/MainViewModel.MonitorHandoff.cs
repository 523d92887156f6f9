/*
 * Builds the quality-advisor text and the REF and routing summary lines for the measurement
 * report. It exposes the measurement-setup properties that switch the view model between a
 * standard WASAPI setup and an ASIO transfer-function setup. It also hands the audio device from
 * the live input monitor to a measurement run. For the handoff, it raises a pause flag and bumps
 * the shared _inputMonitorGeneration counter so pending monitor starts abort, waits on
 * _inputMonitorGate in time slices, and falls back to a forced background stop of capture and
 * playback, recording each step into a timing snapshot. A failed handoff is rolled back by
 * FailMeasureHandoff, which may schedule a deferred monitor restart that rechecks the generation
 * before it runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services.Measurement;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Picks one mode-specific advisor by checking in order: DSP path pass, electrical loopback
        /// pass, trusted acoustic TF update, then untrusted acoustic result. The first match
        /// returns. Only when none match does it build a list of hint paragraphs. The status
        /// strings are matched against fixed literals, so changing the wording where they are
        /// produced changes which branch is taken.
        /// </summary>
        private string BuildReportAdvisorText(
            string refStatus,
            string micStatus,
            string corrStatus,
            string plotStatus,
            MeasurementRunOutcomeKind outcome,
            bool analysisSuccess,
            bool diagnosticPreviewSuccess,
            SweepTestMeasurementMode finalMode,
            bool dspPathPass)
        {
            // Computed up front because it feeds both the electrical-loopback branch and the later
            // ShouldUseModeSpecificPassAdvisor check.
            bool electricalPass = IsElectricalLoopbackValidationPass();
            bool acoustic = _lastSweepUsedAcousticTfPath;
            bool analysisOk = analysisSuccess;
            string plotWording = plotStatus;
            // Prefers the label from the last external TF metrics. Without metrics, it falls back
            // to "Not trusted" or "Trusted" from QualityAdvisorDelayPhaseUntrusted.
            string delayWording = _lastExternalTfMetrics?.DelayTrustLabel
                                  ?? (QualityAdvisorDelayPhaseUntrusted ? "Not trusted" : "Trusted");
            // Coherence comes from the external TF metrics first, then from the last sweep result,
            // and stays null when neither exists.
            double? coherenceWording = _lastExternalTfMetrics?.HfCoherenceMean
                                       ?? _lastSweepMeasurementResult?.HfMagnitudeCoherenceMean;
            // This flag controls both the acoustic-TF-updated-but-untrusted advisor and which
            // correlation hints survive filtering in the fallback list.
            bool diagWording = AcousticTfDiagnosticsDisplayHelper.ShouldUseAcousticTfDiagnosticWording(
                acoustic,
                analysisOk,
                plotWording,
                delayWording,
                coherenceWording,
                _lastSweepCorrelationDiagnostics);

            // Checked first, so a passing DSP path with successful analysis wins over every other
            // branch, whatever the plot or correlation status.
            if (finalMode == SweepTestMeasurementMode.ExternalTfDsp && dspPathPass && analysisSuccess)
            {
                return ModeAwareAdvisorHelper.BuildDspPathPassAdvisor(
                    _lastExternalTfMetrics,
                    _lastSweepMeasurementResult,
                    _lastSweepCorrelationDiagnostics,
                    _readinessState.ElectricalLoopback.Status);
            }

            if (finalMode == SweepTestMeasurementMode.ElectricalLoopback && electricalPass && analysisSuccess)
            {
                return ModeAwareAdvisorHelper.BuildElectricalLoopbackPassAdvisor();
            }

            // Both conditions, the acoustic TF path and a plot status starting with "Acoustic TF
            // updated", are required, and only in NormalRoomMic or SmartAuto modes.
            if (_lastSweepUsedAcousticTfPath && analysisSuccess &&
                plotStatus.StartsWith("Acoustic TF updated", StringComparison.OrdinalIgnoreCase) &&
                (finalMode == SweepTestMeasurementMode.NormalRoomMic || finalMode == SweepTestMeasurementMode.SmartAuto))
            {
                // The delay-trust warning is only evaluated when a sweep result exists; otherwise
                // warn stays false.
                bool warn = _lastSweepMeasurementResult is { } acousticResult &&
                            ExternalTfMeasurementService.IsDelayTrustWarning(_lastExternalTfMetrics, acousticResult);

                // When the measurement is flagged untrusted, this branch does not return and
                // control falls through to the untrusted block below.
                if (!_lastAcousticMeasurementUntrusted)
                    return ModeAwareAdvisorHelper.BuildAcousticTfPassAdvisor(
                        _lastExternalTfMetrics,
                        _lastSweepCorrelationDiagnostics,
                        warn);
            }

            // Untrusted acoustic results in room-mic or SmartAuto modes always return here when
            // analysis succeeded, so none of the generic hints below are shown for them.
            if (_lastAcousticMeasurementUntrusted &&
                (finalMode == SweepTestMeasurementMode.NormalRoomMic ||
                 finalMode == SweepTestMeasurementMode.SmartAuto) &&
                analysisSuccess)
            {
                // The richer untrusted advisor needs the same acoustic-TF-updated plot status plus
                // diagWording; otherwise the shorter reason-only advisor is used.
                if (_lastSweepUsedAcousticTfPath &&
                    plotStatus.StartsWith("Acoustic TF updated", StringComparison.OrdinalIgnoreCase) &&
                    diagWording)
                {
                    return ModeAwareAdvisorHelper.BuildAcousticTfUpdatedUntrustedAdvisor(
                        _lastExternalTfMetrics,
                        _lastSweepMeasurementResult,
                        _lastAcousticUntrustedReason);
                }

                return ModeAwareAdvisorHelper.BuildAcousticUntrustedAdvisor(_lastAcousticUntrustedReason);
            }

            // Fallback path: each condition below appends one paragraph, and the order of the
            // checks is the order shown to the user.
            var lines = new List<string>();
            // This is an exact, case-insensitive match, unlike the prefix checks used for the
            // other plot statuses.
            if (string.Equals(plotStatus, "Diagnostic preview updated", StringComparison.OrdinalIgnoreCase))
                lines.Add("Diagnostic preview shown because delay finder failed. Do not use for EQ/export.");

            var diag = _lastSweepCorrelationDiagnostics;
            // The preview suffix is appended only when a diagnostic preview succeeded; otherwise
            // an empty string is concatenated.
            if (diag != null && diag.PossibleWrongRefSource)
                lines.Add(
                    "REF Input 1 có tín hiệu nhưng không giống sweep đang phát. Kiểm loopback đúng output. " +
                    (diagnosticPreviewSuccess ? "Đường preview chỉ để debug, không dùng EQ." : string.Empty));

            if (outcome == MeasurementRunOutcomeKind.Timeout)
                lines.Add("Analysis quá lâu. Xem stage timing để biết kẹt ở đâu.");

            if (plotStatus.StartsWith("Plot failed", StringComparison.OrdinalIgnoreCase))
                lines.Add("Dữ liệu đo có thể đã capture được nhưng lỗi lúc vẽ. Xem Failure stage/reason.");

            // A skipped plot is reported only when neither a diagnostic preview nor the acoustic
            // TF path produced a plot.
            if (plotStatus.StartsWith("Plot skipped", StringComparison.OrdinalIgnoreCase) &&
                !diagnosticPreviewSuccess && !_lastSweepUsedAcousticTfPath)
                lines.Add("Plot bị bỏ qua — xem Failure stage/reason.");

            // The low-correlation warning applies only to failed analysis outside the external TF
            // path, where the delay finder drives delay and phase.
            if (!analysisSuccess && (corrStatus == "Low" || corrStatus == "Bad") &&
                !_lastSweepUsedExternalTfPath)
                lines.Add("Delay finder correlation thấp — delay/phase chưa tin cậy. Xem correlation trong Analysis result.");

            // Correlation hints are used only when the diagnostics run itself succeeded.
            // FilterAdvisorHints receives diagWording so it can adjust hints under acoustic TF
            // wording.
            if (diag != null && diag.Success)
            {
                foreach (var hint in AcousticTfDiagnosticsDisplayHelper.FilterAdvisorHints(diag.Hints, diagWording))
                    lines.Add(hint);

                if (diagWording)
                {
                    lines.Add(
                        "Mic-vs-generated thấp chỉ là diagnostic. " +
                        "Acoustic TF dùng captured REF IN1 làm reference chính.");
                    lines.Add(
                        AcousticTfDiagnosticsDisplayHelper.FormatAcousticTfValidLine(
                            _lastExternalTfMetrics,
                            _lastSweepMeasurementResult));
                }
            }

            // Fires only for a missing REF while SweepReferenceSelectionIndex is 1 or 2.
            if (refStatus == "MISS" && SweepReferenceSelectionIndex is 1 or 2)
                lines.Add("External REF cần loopback Output → Input 1.");

            if (micStatus is "LOW" or "MISS")
                lines.Add("MIC active RMS thấp — tăng gain mic hoặc đưa mic gần nguồn hơn, tránh clip.");

            // The generic suggested action is suppressed whenever a mode-specific pass advisor
            // would apply, so the two do not contradict each other.
            if (!string.IsNullOrWhiteSpace(QualityAdvisorSuggestedAction) &&
                !ModeAwareAdvisorHelper.ShouldUseModeSpecificPassAdvisor(finalMode, dspPathPass, electricalPass))
                lines.Add(QualityAdvisorSuggestedAction);

            // These two paragraphs are always appended, so the fallback text is never empty.
            lines.Add("Capture levels are computed from sweep active window, not live idle after sweep.");
            lines.Add("Live REF/MIC sau sweep thường tụt về noise floor — bình thường. Đánh giá chất lượng dựa trên Last sweep capture levels bên dưới, không dựa live meter idle.");
            // Distinct drops repeated paragraphs, such as a hint equal to
            // QualityAdvisorSuggestedAction, keeping the first occurrence. Paragraphs are
            // separated by one blank line.
            return string.Join(Environment.NewLine + Environment.NewLine, lines.Distinct());
        }

        /// <summary>
        /// Channel indices are zero-based and shown one-based. For example, extIdx 0 and
        /// SweepMicInputChannelIndex 1 give "External REF · Input 1 loopback · Mic Input 2". Any
        /// other kind yields "—".
        /// </summary>
        private string BuildRefSourceSummary()
        {
            MapSweepReferenceSelection(out SweepReferenceSourceKind refKind, out int extIdx);
            return refKind switch
            {
                SweepReferenceSourceKind.InternalSoftware => "Internal sweep (software REF)",
                SweepReferenceSourceKind.ExternalInputChannel =>
                    $"External REF · Input {extIdx + 1} loopback · Mic Input {SweepMicInputChannelIndex + 1}",
                _ => "—"
            };
        }

        public IReadOnlyList<string> MeasurementSetupOptions => MeasurementSetupHelper.SetupOptions;

        /// <summary>
        /// The label is derived from SelectedMeasurementSetupKind. The setter parses the label back
        /// into a kind, returns early when the kind is unchanged, and raises the label change
        /// itself because nothing stores the label.
        /// </summary>
        public string SelectedMeasurementSetupLabel
        {
            get => MeasurementSetupHelper.FormatSetupLabel(SelectedMeasurementSetupKind);
            set
            {
                var kind = MeasurementSetupHelper.ParseSetupLabel(value);
                if (SelectedMeasurementSetupKind == kind)
                    return;

                SelectedMeasurementSetupKind = kind;
                OnPropertyChanged(nameof(SelectedMeasurementSetupLabel));
            }
        }

        public bool IsStandardWasapiMeasurementSetup =>
            SelectedMeasurementSetupKind == MeasurementSetupKind.StandardWasapi;

        public bool IsSmaartAsioMeasurementSetup =>
            SelectedMeasurementSetupKind == MeasurementSetupKind.SmaartAsioTf;

        public bool ShowWasapiIoSelectors => IsStandardWasapiMeasurementSetup;

        /// <summary>
        /// True when ASIO is selected but no driver names are configured or cached.
        /// </summary>
        public bool ShowNoAsioDriverMessage =>
            IsSmaartAsioMeasurementSetup &&
            AsioDriverNames.Count == 0 &&
            string.IsNullOrWhiteSpace(SelectedAsioDriverName) &&
            string.IsNullOrWhiteSpace(_lastStableAsioDriverName);

        /// <summary>True when the user selected ASIO but the engine is still pending restart.</summary>
        public bool ShowAsioApplyRequiredWarning =>
            IsSmaartAsioMeasurementSetup && IsAudioBackendPendingRestart;

        /// <summary>Show restart-to-apply panel when the user selected ASIO, a restart is pending and driver names exist.</summary>
        public bool ShowRestartApplyAsioPanel =>
            IsSmaartAsioMeasurementSetup && IsAudioBackendPendingRestart && AsioDriverNames.Count > 0;

        public string NoAsioDriverUserMessage =>
            "Không tìm thấy ASIO driver khả dụng. Vui lòng kiểm tra driver hoặc dùng Standard WASAPI.";

        public string AsioApplyRequiredShortMessage =>
            "ASIO chưa được áp dụng.";

        /// <summary>
        /// The ASIO branch formats the user channel mapping; every other setup uses the WASAPI
        /// REF/MIC summary.
        /// </summary>
        public string MeasurementSetupRoutingSummaryLine
        {
            get
            {
                if (!IsSmaartAsioMeasurementSetup)
                    return BuildWasapiRoutingSummaryLine();

                var map = BuildUserAsioChannelMapping();
                return AsioChannelMapHelper.FormatRoutingSummary(map);
            }
        }

        /// <summary>
        /// Produces, for example, "WASAPI · REF Internal · MIC …" when the software reference is
        /// used. Both parts are formatted with the stereo-capture flag so channel labels match the
        /// device's capture width.
        /// </summary>
        private string BuildWasapiRoutingSummaryLine()
        {
            MapSweepReferenceSelection(out SweepReferenceSourceKind refKind, out int extIdx);

            // Uses the resolved active mic capture channel rather than SweepMicInputChannelIndex
            // directly.
            int micCapIdx = ResolveActiveMicCaptureChannelIndex();
            bool stereoMic = WasapiStereoCaptureCapable;
            string refPart = refKind == SweepReferenceSourceKind.ExternalInputChannel
                ? IoChannelLabelHelper.FormatWasapiInputShort(extIdx, stereoMic)
                : "Internal";
            string micPart = IoChannelLabelHelper.FormatWasapiInputShort(micCapIdx, stereoMic);
            return "WASAPI · REF " + refPart + " · MIC " + micPart;
        }

        public bool ShowSmaartProfileHint => IsSmaartAsioMeasurementSetup;

        public string SmaartProfileHintLine => "Smart Auto / External TF (DSP)";

        /// <summary>
        /// Backend UI is initialized before the setup kind is read, because inference in
        /// SyncMeasurementSetupFromSettings depends on the selected backend name and routing
        /// preset.
        /// </summary>
        private void InitializeMeasurementSetupUi()
        {
            InitializeAudioBackendUi();
            SyncMeasurementSetupFromSettings();
            RefreshMeasurementSetupUi();
        }

        /// <summary>
        /// An explicitly saved setup name wins. Only when it is missing or blank is the kind
        /// inferred from the current backend name and routing preset.
        /// </summary>
        private void SyncMeasurementSetupFromSettings()
        {
            var settings = AppSettingsStore.LoadIfExists();
            if (settings != null && !string.IsNullOrWhiteSpace(settings.MeasurementSetupName))
            {
                SelectedMeasurementSetupKind = MeasurementSetupHelper.ParseSetupName(settings.MeasurementSetupName);
                return;
            }

            SelectedMeasurementSetupKind = MeasurementSetupHelper.InferFromSettings(
                SelectedAudioBackendName,
                SelectedAudioRoutingPreset.ToString());
        }

        /// <summary>
        /// All of these properties are computed, so each must be raised by hand whenever the setup,
        /// driver list or pending-restart state changes. MeasureCommand is re-queried because its
        /// CanExecute can depend on the setup.
        /// </summary>
        internal void RefreshMeasurementSetupUi()
        {
            OnPropertyChanged(nameof(SelectedMeasurementSetupLabel));
            OnPropertyChanged(nameof(IsStandardWasapiMeasurementSetup));
            OnPropertyChanged(nameof(IsSmaartAsioMeasurementSetup));
            OnPropertyChanged(nameof(ShowWasapiIoSelectors));
            OnPropertyChanged(nameof(ShowNoAsioDriverMessage));
            OnPropertyChanged(nameof(ShowAsioApplyRequiredWarning));
            OnPropertyChanged(nameof(ShowRestartApplyAsioPanel));
            OnPropertyChanged(nameof(MeasurementSetupRoutingSummaryLine));
            OnPropertyChanged(nameof(ShowSmaartProfileHint));
            OnPropertyChanged(nameof(ShowAsioDriverSelector));
            OnPropertyChanged(nameof(MeasurementSetupToggleButtonText));
            RefreshAsioChannelMapUi();
            MeasureCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand]
        private void UseSmaartAsioTf() => SelectedMeasurementSetupKind = MeasurementSetupKind.SmaartAsioTf;

        /// <summary>Persist ASIO settings before exit so next launch matches setup UI.</summary>
        [RelayCommand]
        private void RestartAndApplyBackend()
        {
            // Settings are saved before anything else so the relaunched process starts with the
            // ASIO selection. This runs even if the restart below fails.
            AppSettingsStore.TrySave(CaptureUserAppSettings());
            try
            {
                // Environment.ProcessPath is tried first, with the main module's file name as a
                // fallback.
                var exe = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(exe))
                    exe = Process.GetCurrentProcess().MainModule?.FileName;

                if (!string.IsNullOrWhiteSpace(exe))
                {
                    var psi = new ProcessStartInfo(exe)
                    {
                        UseShellExecute = true
                    };
                    // The new instance is started before this one shuts down. If no executable
                    // path was found, control falls through to the manual-restart toast.
                    Process.Start(psi);
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
                PushToast($"Không tự restart được: {ex.Message}. Đóng app và mở lại thủ công.");
                return;
            }

            PushToast("Đóng app và mở lại. App sẽ vào ASIO mode.");
        }

        /// <summary>
        /// Switches preset and backend to ASIO, refreshes the driver list without probing, and pins
        /// the selected driver's devices. It then defaults the REF selection to index 1 and
        /// restores per-driver routing.
        /// </summary>
        internal void ApplySmaartAsioMeasurementSetup(bool showToast = false)
        {
            SelectedAudioRoutingPreset = AudioRoutingPresetKind.SmaartStyleAsioTf;
            SelectedAudioBackendName = AudioBackendKind.AsioExperimental.ToString();
            RefreshAsioDriverList(probeAvailability: false);
            if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName))
                SyncAsioDriverToPinnedDeviceIds(SelectedAsioDriverName);
            SyncSelectedAudioBackendUiOptionFromName();
            SweepReferenceSelectionIndex = 1;

            // Routing is remembered per driver. A cached mapping is clamped to the hardware
            // channel counts, while an uncached driver gets the default routing, which is then
            // cached for it.
            if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName) &&
                TryApplyAsioRoutingForDriver(SelectedAsioDriverName))
            {
                ClampAsioChannelMapToHardware(resetToDefaultsIfInvalid: false);
            }
            else
            {
                ApplyDefaultAsioRouting();
                if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName))
                    EnsureAsioRoutingCachedForDriver(SelectedAsioDriverName);
            }

            // Falls back to the current mode item when SmartAuto is not among the options.
            SelectedSweepTestMeasurementModeItem =
                SweepTestMeasurementModeOptions.FirstOrDefault(o => o.Mode == SweepTestMeasurementMode.SmartAuto)
                ?? SelectedSweepTestMeasurementModeItem;

            if (showToast)
            {
                PushToast("Smaart ASIO TF: chọn MIC/REF/OUT tự do · routing nhớ theo từng card. Reset routing = mặc định.");
                // The signal type is forced to Sweep only on the toast path, and never while a
                // noise TF operator mode or the pink-noise transfer-function mode is active.
                if (!IsNoiseTfOperatorMode() &&
                    SelectedOperatorMeasurementMode != OperatorMeasurementMode.PinkNoiseTransferFunction &&
                    !string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedSignalType = "Sweep";
                }
            }

            UpdateBackendMismatchBanner();
            RefreshAsioChannelMapUi();
            RefreshSafeShellIoDisplay();
        }

        /// <summary>
        /// Resets the preset, backend and output channel for WASAPI, and clears stale ASIO endpoint
        /// pins so they are not reused by the WASAPI path.
        /// </summary>
        internal void ApplyStandardWasapiMeasurementSetup(bool showToast = false)
        {
            SelectedAudioRoutingPreset = AudioRoutingPresetKind.Default;
            SelectedAudioBackendName = AudioBackendKind.Wasapi.ToString();
            SyncSelectedAudioBackendUiOptionFromName();
            ClearStaleAsioEndpointPinsForWasapiMode();
            WasapiOutputChannelIndex = 0;
            // The mic channel is reset only for a live user switch. While settings are being
            // applied or a session restored, the restored index is kept.
            if (!_applyingUserAppSettings && !_restoringSession)
                SweepMicInputChannelIndex = 0;

            if (showToast)
                PushToast("Standard WASAPI — chọn output và mic như bình thường.");

            UpdateBackendMismatchBanner();
            RefreshWasapiOperatorChannelUi();
            RefreshSafeShellIoDisplay();
        }

        internal IoHandoffTimingSnapshot? LastIoHandoffTiming => _lastIoHandoffTiming;

        /// <summary>
        /// gen is the generation captured when a monitor start began. Any increment, a pending
        /// pause, or a running measure, cable test or calibration makes the start abort.
        /// </summary>
        private bool ShouldAbortMonitorStart(long gen) =>
            gen != Volatile.Read(ref _inputMonitorGeneration) ||
            Volatile.Read(ref _monitorPauseRequested) != 0 ||
            IsMeasuring ||
            IsCableTestRunning ||
            IsCableLoopbackCalibrationRunning;

        private bool IsMeasureSessionOwningCapture() =>
            IsMeasuring || IsSweepFinalizeInFlight;

        /// <summary>
        /// A sweep finalize still counts as owning capture, so monitor code cannot stop capture
        /// that the measurement is still using.
        /// </summary>
        private void TryStopCaptureSafeUnlessMeasureOwns()
        {
            if (IsMeasureSessionOwningCapture())
            {
                DiagnosticLog.Audio("TryStopCaptureSafe: skipped — measure owns capture");
                return;
            }

            TryStopCaptureSafe();
        }

        /// <summary>
        /// Any previous handoff token is cancelled and disposed before a new one is created, so
        /// only one handoff scope is live at a time.
        /// </summary>
        private void BeginMeasureHandoffCancellation()
        {
            _measureHandoffCts?.Cancel();
            _measureHandoffCts?.Dispose();
            _measureHandoffCts = new CancellationTokenSource();
        }

        private void EndMeasureHandoffCancellation()
        {
            _measureHandoffCts?.Dispose();
            _measureHandoffCts = null;
        }

        /// <summary>
        /// _measureHandoffGateHeld ensures the gate is released at most once per handoff. Any
        /// exception from Release is swallowed, and the flag is cleared either way.
        /// </summary>
        private void ReleaseMeasureHandoffGateIfHeld()
        {
            if (!_measureHandoffGateHeld)
                return;

            try
            {
                _inputMonitorGate.Release();
            }
            catch { }

            _measureHandoffGateHeld = false;
        }

        /// <summary>
        /// Prepare uses engine lock only for start/stop monitor and device setup — never long meter loops while holding the lock.
        /// Active WasapiCapture and Sweep playback must be released before Measure takes exclusive ownership.
        /// </summary>
        private async Task<MonitorHandoffResult> AcquireMonitorHandoffForMeasureAsync(CancellationToken cancellationToken)
        {
            // Timing marks are recorded on this tracker in call order and turned into the snapshot
            // kept in _lastIoHandoffTiming.
            var handoff = new MeasureIoHandoffTracker();
            _lastIoHandoffTiming = null;
            _measureHandoffGateHeld = false;

            StatusMessage = "Đang tạm dừng live monitor để đo…";
            AudioDeviceStatus = "I/O · tạm dừng monitor…";

            handoff.MarkRequestPauseMonitor();
            // The resume decision is taken before the monitor is stopped, because
            // _inputMonitorActive is cleared later in the handoff.
            _resumeMonitorAfterMeasure = _inputMonitorActive &&
                                         OperatorModeSeparationPolicy.ShouldResumeLiveMonitorAfterMeasure(
                                             _operatorMeasurementMode,
                                             LiveRtaMonitorRequested,
                                             _liveRtaMonitorRequestedBeforeMeasure,
                                             IsPinkAmbientMicMonitorDesired(),
                                             IsPinkRtaLiveDisplayActive());

            // Raising the pause flag and bumping the generation together makes
            // ShouldAbortMonitorStart true for any monitor start already in progress.
            Volatile.Write(ref _monitorPauseRequested, 1);
            Interlocked.Increment(ref _inputMonitorGeneration);
            StopLiveRta();

            handoff.MarkMeterLoopExit();

            // The slow-status warning runs fire-and-forget on a linked token, so either the
            // caller's cancellation or the explicit cancel after the wait stops it.
            using var slowStatusCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _ = WarnMonitorHandoffSlowAsync(slowStatusCts.Token);

            _measureStartupTiming?.MarkMonitorGateWaitStart();
            bool gateAcquired = false;
            bool forceCleanupUsed = false;
            var deadline = Stopwatch.StartNew();
            // Waits for the gate in slices of at most MeasureProgressTickMs within a 500 ms
            // budget, checking cancellation between slices. For example, with a 100 ms tick and no
            // release, there are about five waits.
            while (deadline.ElapsedMilliseconds < 500)
            {
                cancellationToken.ThrowIfCancellationRequested();

                int remaining = 500 - (int)deadline.ElapsedMilliseconds;
                if (remaining <= 0)
                    break;

                int slice = Math.Min(MeasureProgressTickMs, remaining);
                if (await _inputMonitorGate.WaitAsync(slice, cancellationToken).ConfigureAwait(true))
                {
                    gateAcquired = true;
                    handoff.MarkEngineLockAcquired();
                    break;
                }
            }

            slowStatusCts.Cancel();

            // When the monitor did not release the gate in time, capture, playback and the sweep
            // listener are stopped on a thread-pool thread. The generation is bumped again before
            // one final wait of MonitorHandoffForceRetryMs.
            if (!gateAcquired)
            {
                DiagnosticLog.Measure("measure_handoff: gate timeout — force stop capture/playback on background");
                forceCleanupUsed = true;
                handoff.MarkForceCleanupStart();
                await Task.Run(() =>
                {
                    TryStopCaptureSafe();
                    TryStopPlaybackSafe();
                    StopSweepCaptureListener();
                }, cancellationToken).ConfigureAwait(true);

                handoff.MarkCaptureDisposed();
                Interlocked.Increment(ref _inputMonitorGeneration);
                if (await _inputMonitorGate.WaitAsync(MonitorHandoffForceRetryMs, cancellationToken).ConfigureAwait(true))
                {
                    gateAcquired = true;
                    handoff.MarkEngineLockAcquired();
                }
            }
            _measureStartupTiming?.MarkMonitorGateWaitEnd();

            // On final failure, the pause flag is cleared so the monitor can run again, and the
            // gate is not held, so FailMeasureHandoff has nothing to release.
            if (!gateAcquired)
            {
                Volatile.Write(ref _monitorPauseRequested, 0);
                handoff.MarkTimedOut();
                _lastIoHandoffTiming = handoff.ToSnapshot(forceCleanupUsed, timedOut: true);
                _measureStartupTiming?.AttachIoHandoff(_lastIoHandoffTiming);
                return MonitorHandoffResult.Timeout;
            }

            // From here on the gate belongs to the measurement and must be released through
            // ReleaseMeasureHandoffGateIfHeld.
            _measureHandoffGateHeld = true;
            _inputMonitorActive = false;

            TryStopAudioForMeasure();
            handoff.MarkDeviceReady();
            _lastIoHandoffTiming = handoff.ToSnapshot(forceCleanupUsed, timedOut: false);
            _measureStartupTiming?.AttachIoHandoff(_lastIoHandoffTiming);
            return MonitorHandoffResult.Success;
        }

        /// <summary>
        /// After MonitorHandoffSlowStatusMs, if the handoff is still pending and a measure is
        /// running, it updates the status on the UI dispatcher. It skips the update when the status
        /// already contains either of its own messages, so a repeated warning does not overwrite
        /// itself. Cancellation ends it silently.
        /// </summary>
        private async Task WarnMonitorHandoffSlowAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(MonitorHandoffSlowStatusMs, cancellationToken).ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested || !IsMeasuring)
                    return;

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    string curStatus = StatusMessage ?? string.Empty;
                    if (curStatus.IndexOf("Dừng monitor chưa xong", StringComparison.Ordinal) < 0 &&
                        curStatus.IndexOf("vẫn dừng monitor", StringComparison.Ordinal) < 0)
                    {
                        StatusMessage = VolumeStaleAudioPolicy.ShouldWarnSlowIoHandoff(curStatus)
                            ? "Đang đo ~3s… Dừng monitor vẫn chưa xong (mic/card đang đọc mãi)."
                            : "Đang đo ~3s… vẫn dừng monitor.";
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Opens the handoff cancellation scope and takes the monitor handoff. A refused or
        /// cancelled handoff is undone by FailMeasureHandoff and gives false.
        /// </summary>
        private async Task<bool> TryAcquireMeasureHandoffAsync()
        {
            BeginMeasureHandoffCancellation();
            try
            {
                // The null-forgiving operator relies on BeginMeasureHandoffCancellation having
                // just created _measureHandoffCts.
                var handoffOutcome =
                    await AcquireMonitorHandoffForMeasureAsync(_measureHandoffCts!.Token).ConfigureAwait(true);
                if (handoffOutcome != MonitorHandoffResult.Success)
                {
                    FailMeasureHandoff(handoffOutcome);
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                FailMeasureHandoff(MonitorHandoffResult.Cancelled);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Undoes a handoff in a fixed order: release the gate, close timing, drop the cancellation
        /// scope, clear the pause flag and measuring state. It then records the failure, restores
        /// device status, optionally resumes the monitor, and finally completes the run.
        /// </summary>
        private void FailMeasureHandoff(MonitorHandoffResult result)
        {
            ReleaseMeasureHandoffGateIfHeld();
            FinalizeMeasureStartupTiming();
            EndMeasureHandoffCancellation();
            Volatile.Write(ref _monitorPauseRequested, 0);
            IsMeasuring = false;
            _measurementFlowTracker.Preparing = false;
            _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Failed;

            // Maps the result to a failure reason. Timeout and Cancelled get specific texts;
            // anything else gets the generic handoff failure.
            bool timedOut = result == MonitorHandoffResult.Timeout;
            bool cancelled = result == MonitorHandoffResult.Cancelled;
            string reason = timedOut
                ? "Live monitor did not release device lock within timeout."
                : cancelled
                    ? "Measure cancelled during monitor/device handoff."
                    : "Monitor/device handoff failed.";

            _lastSweepAnalysisFailureStage = "Monitor/device handoff";
            _lastSweepAnalysisFailureReason = reason;
            LastSweepValid = false;
            AnalysisStageDisplay = cancelled ? "Cancelled" : timedOut ? "Timed out" : "Failed";
            // Restores the idle device line with both device names when a mic and an output are
            // selected.
            AudioDeviceStatus = SelectedMic != null && SelectedOutput != null
                ? "I/O · " + TrimDevName(SelectedMic.DisplayName) + " · " + TrimDevName(SelectedOutput.DisplayName)
                : "I/O · sẵn sàng";
            // For a generic failure, the existing status message is left unchanged.
            StatusMessage = timedOut
                ? "Không nhả được monitor kịp thời — thử lại hoặc tắt live meter trước khi đo."
                : cancelled ? "Đã hủy đo khi chờ monitor." : StatusMessage;

            // A failure report is built only for the SafeShell V2 UI with the Sweep signal
            // selected.
            if (IsSafeShellV2Ui && string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
            {
                var report = BuildMeasurementRunReport(false, timedOut, false, cancelled, reason, false);
                _lastMeasurementRunReport = report;
                ApplyMeasurementReportToUi(report);
            }

            ResumeMonitorAfterMeasureIfNeeded();
            SyncMeasurementFlowState();
            SyncAudioHardwareStatus();
            CompleteMeasureRun("monitor handoff failed");
        }

        /// <summary>
        /// Runs at most once per measurement because the flag is cleared on every path past the
        /// first check. In sweep mode, the policy is asked again in case Live RTA was turned off
        /// during the measurement.
        /// </summary>
        private void ResumeMonitorAfterMeasureIfNeeded()
        {
            if (!_resumeMonitorAfterMeasure)
                return;

            if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode) &&
                !OperatorModeSeparationPolicy.ShouldResumeLiveMonitorAfterMeasure(
                    _operatorMeasurementMode,
                    LiveRtaMonitorRequested,
                    _liveRtaMonitorRequestedBeforeMeasure,
                    IsPinkAmbientMicMonitorDesired(),
                    IsPinkRtaLiveDisplayActive()))
            {
                _resumeMonitorAfterMeasure = false;
                DiagnosticLog.Measure("resume monitor skipped: sweep mode — Live RTA not requested");
                return;
            }

            _resumeMonitorAfterMeasure = false;
            // The generation snapshot lets the delayed task detect any newer pause or measurement
            // that started while it waited.
            long resumeGen = Volatile.Read(ref _inputMonitorGeneration);
            // After a sweep, the monitor restarts after 5000 ms, otherwise after 400 ms.
            int deferMs = string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase) ? 5000 : 400;
            DiagnosticLog.Measure($"resume monitor deferred gen={resumeGen} deferMs={deferMs}");
            _ = Task.Run(async () =>
            {
                await Task.Delay(deferMs).ConfigureAwait(false);
                // Any generation change, preparation, measurement, cable test or calibration
                // cancels the restart instead of competing for the device.
                if (resumeGen != Volatile.Read(ref _inputMonitorGeneration) ||
                    _measurementFlowTracker.Preparing ||
                    IsMeasuring ||
                    IsCableTestRunning ||
                    IsCableLoopbackCalibrationRunning)
                {
                    return;
                }

                // The monitor is started on the UI dispatcher with requireGate set, so it still
                // has to take _inputMonitorGate before opening capture.
                await Application.Current.Dispatcher.InvokeAsync(() => TryStartInputMonitorIfDesired(requireGate: true));
            });
        }

        /// <summary>
        /// A null snapshot yields a placeholder section. The capture line appears only when
        /// CaptureStopMs has a value above zero, so null and zero are both omitted. TrimEnd removes
        /// the trailing newline.
        /// </summary>
        internal static string FormatIoHandoffTimingSection(IoHandoffTimingSnapshot? handoff)
        {
            if (handoff == null)
                return "--- I/O handoff timing ---\r\n(not recorded)";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("--- I/O handoff timing ---");
            sb.AppendLine(FormattableString.Invariant($"Request pause monitor: {handoff.RequestPauseMonitorMs} ms"));
            sb.AppendLine(FormattableString.Invariant($"Meter loop exit: {handoff.MeterLoopExitMs} ms"));
            if (handoff.CaptureStopMs is > 0)
                sb.AppendLine(FormattableString.Invariant($"Capture disposed: {handoff.CaptureStopMs} ms"));
            sb.AppendLine(FormattableString.Invariant($"Engine lock acquired: {handoff.EngineLockAcquiredMs} ms"));
            sb.AppendLine(FormattableString.Invariant($"Device ready: {handoff.DeviceReadyMs} ms"));
            if (handoff.ForceCleanupUsed)
                sb.AppendLine("Force cleanup: yes");
            if (handoff.TimedOut)
                sb.AppendLine("Handoff: TIMEOUT");

            return sb.ToString().TrimEnd();
        }

        internal bool IsSweepFinalizeInFlight => Volatile.Read(ref _sweepFinalizeInFlight) != 0;

        /// <summary>
        /// Independent background host: reflects Stopwatch while UI layout/burst may hold the main thread.
        /// </summary>
        private void StartMeasureProgressHost()
        {
            // Any previous progress host is stopped first, so at most one host runs per
            // measurement.
            StopMeasureProgressHost();
            // The finalize flag is reset here without Volatile, before the background task that
            // reads it is started.
            _sweepFinalizeInFlight = 0;
            // -1 cannot match any real progress value, so the first progress tick always updates
            // the UI.
            _lastAppliedMeasureProgressUi = -1;
            _measureWallClock = Stopwatch.StartNew();
            _measureProgressCts = new CancellationTokenSource();
            var token = _measureProgressCts.Token;
            double targetSeconds = _measureTargetDurationSeconds;
            bool pinkInfinite = IsActivePinkInfiniteMeasure();
            // For a finite run, the watchdog is the target duration plus 2 s. For example, a 3 s
            // target gives 5000 ms. An infinite pink-noise run uses int.MaxValue, so the watchdog
            // never fires.
            int watchdogMs = pinkInfinite
                ? int.MaxValue
                : (int)((targetSeconds + 2.0) * 1000.0);
            ZenveTecDiag.Log($"[Progress] host started signal={SelectedSignalType ?? "?"} pinkInfinite={pinkInfinite} " +
                               $"targetSec={targetSeconds:0.###} watchdogMs={watchdogMs}");

            // The host shows progress and, once the target time or the watchdog is reached,
            // starts the sweep finalize.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Passing the token lets StopMeasureProgressHost end the loop by cancelling
                    // _measureProgressCts.
                    await RunMeasureProgressHostAsync(pinkInfinite, targetSeconds, watchdogMs, token).ConfigureAwait(false);
                }
                finally
                {
                    // Runs on every exit, including cancellation and exceptions. Elapsed is logged
                    // as -1 when no wall-clock stopwatch exists.
                    ZenveTecDiag.Log($"[Progress] host stopped ui={MeasurementProgress:0.00} elapsedSec={_measureWallClock?.Elapsed.TotalSeconds ?? -1:0.###}");
                }
            }, token);
        }
    }
}
