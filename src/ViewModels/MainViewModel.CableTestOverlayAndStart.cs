/*
 * Supplies the cable-test overlay and side panel with derived, read-only text, visibility flags
 * and status kinds, and runs the mode-select, start and stop commands for a cable sweep test. The
 * overlay properties read _lastCableTestResult directly. The panel properties read
 * ActiveCableTestPanelResult, which is the live result during a run and the selected mode's stored
 * result otherwise. None of these properties has a backing field, so bound views only see new
 * values after change notifications such as NotifyCableTestUiChanged. A start passes the enable
 * gate and a preflight check, then takes the cable I/O gate and hands off the audio devices. It
 * then starts capture, plays the sweep, waits for it to finish and copies the capture buffer.
 * Analysis runs on the thread pool, and a single finally block restores the session on every exit
 * path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.CableTest;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Services.Update;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// True only for an ExternalDsp result whose incremental line is non-blank; a null result
        /// compares as null, which never equals ExternalDsp, so the line stays hidden.
        /// </summary>
        public bool ShowCableTestOverlayDspIncrementalLine =>
            _lastCableTestResult?.Mode == CableTestMode.ExternalDsp
            && !string.IsNullOrWhiteSpace(CableTestOverlayDspIncrementalLine);

        /// <summary>
        /// Formatting is left to the helper, which receives the result even when it is null.
        /// </summary>
        public string CableTestOverlayDspCorrelationLine =>
            CableTestDisplayHelper.FormatDspCorrelationOverlayLine(_lastCableTestResult);

        /// <summary>
        /// Same gate as the incremental line: ExternalDsp mode and non-blank formatted text.
        /// </summary>
        public bool ShowCableTestOverlayDspCorrelationLine =>
            _lastCableTestResult?.Mode == CableTestMode.ExternalDsp
            && !string.IsNullOrWhiteSpace(CableTestOverlayDspCorrelationLine);

        /// <summary>
        /// Whole DSP muted-tech strip (pink + pastel ownership) gated on ExternalDsp mode alone.
        /// </summary>
        public bool ShowCableTestOverlayDspTechnicalSection =>
            _lastCableTestResult?.Mode == CableTestMode.ExternalDsp;

        public string CableTestOverlayDelayExplainNote =>
            CableTestDisplayHelper.FormatPassiveDelayExplainNote(_lastCableTestResult);

        /// <summary>
        /// The note is shown exactly when the helper returns non-blank text, so the helper alone
        /// decides whether the explanation applies.
        /// </summary>
        public bool ShowCableTestOverlayDelayExplainNote =>
            !string.IsNullOrWhiteSpace(CableTestOverlayDelayExplainNote);

        public string CableTestOverlayNetDelayLine =>
            CableTestDisplayHelper.FormatNetExternalDelayLine(_lastCableTestResult);

        /// <summary>
        /// Falls back to an empty string when there is no result or no note, which in turn hides
        /// the note through ShowCableTestOverlayCalibrationNote.
        /// </summary>
        public string CableTestOverlayCalibrationNoteLine =>
            _lastCableTestResult?.DisplayDelayNote ?? string.Empty;

        /// <summary>
        /// Comparing with == true turns a missing result into false instead of a null bool.
        /// </summary>
        public bool ShowCableTestOverlayCalibrationBreakdown =>
            _lastCableTestResult?.IsCalibrationMatched == true;

        public bool ShowCableTestOverlayCalibrationNote =>
            !string.IsNullOrWhiteSpace(CableTestOverlayCalibrationNoteLine);

        public string CableTestOverlayDelayDetailLine =>
            CableTestDisplayHelper.FormatLoopbackDelaySecondary(_lastCableTestResult);

        public string CableTestOverlaySamplesLine =>
            CableTestDisplayHelper.FormatSampleDelayLine(_lastCableTestResult);

        public string CableTestOverlaySampleRateLine =>
            CableTestDisplayHelper.FormatSampleRateLine(_lastCableTestResult);

        public string CableTestOverlayNoiseLine =>
            CableTestDisplayHelper.FormatNoisePrimary(_lastCableTestResult);

        public string CableTestOverlayNoiseDetailLine =>
            CableTestDisplayHelper.FormatNoiseSecondary(_lastCableTestResult);

        public string CableTestOverlayLevelLine =>
            CableTestDisplayHelper.FormatLevelPrimary(_lastCableTestResult);

        public string CableTestOverlayLevelDetailLine =>
            CableTestDisplayHelper.FormatLevelSecondary(_lastCableTestResult);

        public string CableTestOverlayPhaseLine =>
            CableTestDisplayHelper.FormatPhasePrimary(_lastCableTestResult);

        /// <summary>
        /// The DSP branch is chosen from CableTestOverlayMode rather than from the result's own
        /// Mode. Outside DSP, a missing result shows an em dash and any other result shows its
        /// bandwidth status text.
        /// </summary>
        public string CableTestOverlayBandwidthLine =>
            CableTestDspVerdictHelper.IsDspMode(CableTestOverlayMode)
                ? CableTestDspVerdictHelper.ResponseDisplayText(_lastCableTestResult)
                : _lastCableTestResult is null
                    ? "—"
                    : CableTestDisplayHelper.BandwidthText(
                        _lastCableTestResult.BandwidthStatus);

        /// <summary>
        /// Compact one-line summary for the cable-test overlay result block.
        /// </summary>
        public string CableTestOverlayResponseLine
        {
            get
            {
                // The null-conditional check covers both a missing result and a blank summary,
                // which makes the ! on the next line hold. Either case falls through to the em
                // dash.
                if (!string.IsNullOrWhiteSpace(_lastCableTestResult?.ResponseSummary))
                    return _lastCableTestResult.ResponseSummary!;
                return "—";
            }
        }

        public string CableTestOverlayResponseBandsLine =>
            CableTestDisplayHelper.FormatResponseBandsLine(_lastCableTestResult);

        public string CableTestOverlaySnrLine =>
            CableTestDisplayHelper.FormatSnrDb(_lastCableTestResult);

        public string CableTestOverlayRippleLine =>
            CableTestDisplayHelper.FormatOverlayRippleLine(_lastCableTestResult);

        public string CableTestOverlayHfRippleLine =>
            CableTestDisplayHelper.FormatOverlayHfRippleLine(_lastCableTestResult);

        /// <summary>Compact SNR / ripple / HF line for operator + metrics block.</summary>
        public string CableTestOverlaySnrMetricsLine =>
            $"SNR: {CableTestOverlaySnrLine} · Ripple: {CableTestOverlayRippleLine} · HF: {CableTestOverlayHfRippleLine}";

        /// <summary>Phase-reliability note for the overlay.</summary>
        public string CableTestOverlayPhaseReliabilityLine =>
            CableTestDisplayHelper.FormatOverlayPhaseReliabilityLine(_lastCableTestResult);

        /// <summary>
        /// Visibility follows the raw PhaseReliabilityNote, not the formatted line, so a non-blank
        /// note shows the line whatever the formatter returns.
        /// </summary>
        public bool ShowCableTestOverlayPhaseReliabilityLine =>
            !string.IsNullOrWhiteSpace(_lastCableTestResult?.PhaseReliabilityNote);

        /// <summary>
        /// Shown only when the result carries a non-empty frequency array; a null array or Length 0
        /// hides it.
        /// </summary>
        public bool ShowCableTestOverlayResponseLine =>
            _lastCableTestResult?.ResponseFrequencyHz is { Length: > 0 };

        public string CableTestOverlayShortLine =>
            CableTestDisplayHelper.FormatShortPrimary(_lastCableTestResult);

        /// <summary>
        /// While running this is _lastCableTestResult, which the start path sets to null before the
        /// run, so the panel is empty until CommitCableTestResult. When idle it is the stored
        /// result for the selected mode.
        /// </summary>
        private CableSweepTestResult? ActiveCableTestPanelResult =>
            IsCableTestRunning
                ? _lastCableTestResult
                : GetCableTestResultForSelectedMode();

        public bool ShowCableTestOverlayPhaseLine
        {
            get
            {
                // Phase is shown either when curve data exists or when the status is Normal or
                // Reverse without a curve.
                if (_lastCableTestResult?.ResponsePhaseDeg is { Length: > 0 })
                    return true;
                // Without a curve, only Normal or Reverse phase status shows the line. Any other
                // status, or no result, hides it.
                return _lastCableTestResult?.PhaseStatus is
                    CablePhaseStatus.Normal or CablePhaseStatus.Reverse;
            }
        }

        /// <summary>
        /// A null result gives a null Mode, which matches "not Signal2Wire and not ExternalDsp", so
        /// the short line is visible when there is no result.
        /// </summary>
        public bool ShowCableTestOverlayShortLine =>
            _lastCableTestResult?.Mode is not CableTestMode.Signal2Wire and not CableTestMode.ExternalDsp;

        /// <summary>
        /// All three conditions must hold: the UI policy flag, operator mode and operator sweep
        /// mode.
        /// </summary>
        public bool ShowCableTestPanel =>
            CleanOperatorUiPolicy.ShowCableTestPanel && IsOperatorMode && IsOperatorSweepMode();

        public string CableTestSafetyWarning =>
            "Turn off 48V phantom. Do not connect amplifier output.";

        public string CableTestNoteText =>
            ActiveCableTestPanelResult?.Notes ?? string.Empty;

        public bool ShowCableTestNoteLine =>
            !string.IsNullOrWhiteSpace(CableTestNoteText);

        /// <summary>
        /// Running takes priority over any stored result, and no result at all shows the Idle text.
        /// </summary>
        public string CableOverallResultText =>
            IsCableTestRunning
                ? CableTestDisplayHelper.OverallText(CableOverallResult.Running)
                : ActiveCableTestPanelResult is { } o
                    ? CableTestDisplayHelper.OverallText(o.Result)
                    : CableTestDisplayHelper.OverallText(CableOverallResult.Idle);

        /// <summary>
        /// The kind stays Unknown both while running and when there is no result to grade.
        /// </summary>
        public OperatorStatusKind CableOverallResultKind =>
            IsCableTestRunning
                ? OperatorStatusKind.Unknown
                : ActiveCableTestPanelResult is { } ok
                    ? CableTestDisplayHelper.OverallKind(ok.Result)
                    : OperatorStatusKind.Unknown;

        /// <summary>
        /// ExternalDsp results get their signal verdict from the DSP verdict helper. Every other
        /// mode passes the nullable status and a formatter to CableLineStatusText.
        /// </summary>
        public string CableSignalStatusText =>
            ActiveCableTestPanelResult?.Mode == CableTestMode.ExternalDsp
                ? CableTestDspVerdictHelper.SignalDisplayText(ActiveCableTestPanelResult)
                : CableLineStatusText(ActiveCableTestPanelResult?.SignalStatus, CableTestDisplayHelper.SignalText);

        public OperatorStatusKind CableSignalStatusKind =>
            ActiveCableTestPanelResult?.Mode == CableTestMode.ExternalDsp
                ? CableTestDspVerdictHelper.SignalDisplayKind(ActiveCableTestPanelResult)
                : CableLineStatusKind(ActiveCableTestPanelResult?.SignalStatus, CableTestDisplayHelper.SignalKind);

        public string CableLevelStatusText =>
            CableLineStatusText(ActiveCableTestPanelResult?.LevelStatus, CableTestDisplayHelper.LevelText);

        public OperatorStatusKind CableLevelStatusKind =>
            CableLineStatusKind(ActiveCableTestPanelResult?.LevelStatus, CableTestDisplayHelper.LevelKind);

        public string CablePhaseStatusText =>
            CableLineStatusText(ActiveCableTestPanelResult?.PhaseStatus, CableTestDisplayHelper.PhaseText);

        public OperatorStatusKind CablePhaseStatusKind =>
            CableLineStatusKind(ActiveCableTestPanelResult?.PhaseStatus, CableTestDisplayHelper.PhaseKind);

        public string CableNoiseStatusText =>
            CableLineStatusText(ActiveCableTestPanelResult?.NoiseStatus, CableTestDisplayHelper.NoiseText);

        public OperatorStatusKind CableNoiseStatusKind =>
            CableLineStatusKind(ActiveCableTestPanelResult?.NoiseStatus, CableTestDisplayHelper.NoiseKind);

        /// <summary>
        /// Only the text switches to the DSP response verdict for ExternalDsp. The matching kind
        /// below is always derived from BandwidthStatus.
        /// </summary>
        public string CableBandwidthStatusText =>
            ActiveCableTestPanelResult?.Mode == CableTestMode.ExternalDsp
                ? CableTestDspVerdictHelper.ResponseDisplayText(ActiveCableTestPanelResult)
                : CableLineStatusText(ActiveCableTestPanelResult?.BandwidthStatus, CableTestDisplayHelper.BandwidthText);

        public OperatorStatusKind CableBandwidthStatusKind =>
            CableLineStatusKind(ActiveCableTestPanelResult?.BandwidthStatus, CableTestDisplayHelper.BandwidthKind);

        /// <summary>
        /// Keyed on the selected mode, not the result's mode. Signal2Wire and ExternalDsp always
        /// show an em dash, and the kind below is always Unknown for them.
        /// </summary>
        public string CableShortStatusText =>
            SelectedCableTestMode is CableTestMode.Signal2Wire or CableTestMode.ExternalDsp
                ? "—"
                : CableLineStatusText(ActiveCableTestPanelResult?.ShortStatus, CableTestDisplayHelper.ShortText);

        public OperatorStatusKind CableShortStatusKind =>
            SelectedCableTestMode is CableTestMode.Signal2Wire or CableTestMode.ExternalDsp
                ? OperatorStatusKind.Unknown
                : CableLineStatusKind(ActiveCableTestPanelResult?.ShortStatus, CableTestDisplayHelper.ShortKind);

        /// <summary>
        /// Constant true, so the phase row is never hidden.
        /// </summary>
        public bool ShowCablePhaseResultLine => true; // Relevant for all modes in this flow

        /// <summary>
        /// Noise is hidden only for Speaker12.
        /// </summary>
        public bool ShowCableNoiseResultLine =>
            SelectedCableTestMode != CableTestMode.Speaker12;

        /// <summary>
        /// Mirrors the short-status text rule: hidden for Signal2Wire and ExternalDsp.
        /// </summary>
        public bool ShowCableShortResultLine =>
            SelectedCableTestMode != CableTestMode.Signal2Wire && SelectedCableTestMode != CableTestMode.ExternalDsp;

        public string CableSignalResultLabel =>
            CableTestDisplayHelper.GetSidebarSignalLabel(SelectedCableTestMode);

        public string CableLevelResultLabel =>
            CableTestDisplayHelper.GetSidebarLevelLabel(SelectedCableTestMode);

        public string CableBandwidthResultLabel =>
            CableTestDisplayHelper.GetSidebarBandwidthLabel(SelectedCableTestMode);

        public string CableOverallResultLabel =>
            CableTestDisplayHelper.GetSidebarResultLabel(SelectedCableTestMode);

        /// <summary>
        /// Speaker12 gets its own label and every other mode shares the second one.
        /// </summary>
        public string CableShortResultLabel =>
            SelectedCableTestMode == CableTestMode.Speaker12 ? "Nghi chập" : "Chập 2-3";

        /// <summary>
        /// One flag per mode, each a direct comparison with SelectedCableTestMode, for the mode
        /// selector's checked state.
        /// </summary>
        public bool IsCableTestModeXlrSelected => SelectedCableTestMode == CableTestMode.Xlr123;
        public bool IsCableTestModeSignal2WireSelected => SelectedCableTestMode == CableTestMode.Signal2Wire;
        public bool IsCableTestModeSpeaker12Selected => SelectedCableTestMode == CableTestMode.Speaker12;
        public bool IsCableTestModeExternalDspSelected => SelectedCableTestMode == CableTestMode.ExternalDsp;

        /// <summary>
        /// Single source of truth for whether the cable-test Start button is enabled. The loopback
        /// calibration and the OUT→IN diagnostic share the cable I/O gate and capture buffer, so
        /// the sweep cannot start while either runs.
        /// </summary>
        private bool CanStartCableSweepTest() =>
            !IsOfflineMeasurementSession
            && !IsCableLoopbackCalibrationRunning
            && !IsCableLoopbackDiagnosticRunning
            && CableTestStartGateHelper.Evaluate(BuildCableTestStartGateInput()).CanStart;

        /// <summary>
        /// Stop is enabled only while IsCableTestRunning, which the start path sets only after the
        /// I/O gate and audio handoff succeed.
        /// </summary>
        private bool CanStopCableSweepTest() => IsCableTestRunning;

        /// <summary>
        /// Arguments are positional, so this order must match the Input constructor's parameter
        /// order.
        /// </summary>
        private CableTestStartGateHelper.Input BuildCableTestStartGateInput() =>
            new CableTestStartGateHelper.Input(
                IsCableTestRunning,
                IsMeasuring,
                IsSweepFinalizeInFlight,
                IsSweepAnalysisRunning,
                IsMeasureRunGateBusy,
                IsPinkRtaLiveDisplayActive(),
                AmbientRtaLiveStreamingForCableTestGate());

        [RelayCommand]
        private void SelectCableTestMode(object? parameter)
        {
            // Accepts either an enum value or a string that Enum.TryParse can parse, such as
            // "Speaker12". Any other parameter, including null, leaves the selection unchanged.
            CableTestMode? mode = parameter switch
            {
                CableTestMode m => m,
                string s when Enum.TryParse<CableTestMode>(s, out var parsed) => parsed,
                _ => null
            };
            if (mode is null)
                return;

            SelectedCableTestMode = mode.Value;
            DiagnosticLog.CableTest($"ui_select_mode mode={mode.Value}");
        }

        [RelayCommand(CanExecute = nameof(CanStartCableSweepTest))]
        private async Task StartCableSweepTestAsync()
        {
            DiagnosticLog.CableTest($"ui_start_clicked mode={SelectedCableTestMode}");
            // Runs before the gate re-check below, so that check sees the state after conflicting
            // audio has been quieted.
            QuietConflictingAudioForCableTestStart();

            // The gate is evaluated again so the command refuses a start that became invalid after
            // CanExecute was last queried. The second Evaluate only supplies the reason for the
            // log.
            if (!CanStartCableSweepTest())
            {
                var gate = CableTestStartGateHelper.Evaluate(BuildCableTestStartGateInput());
                DiagnosticLog.CableTest("start_disabled reason=" + gate.DisabledReason);
                return;
            }

            // Preflight runs after the gate. A blocked preflight returns before any overlay,
            // result or token state is touched.
            var preflight = CableTestPreflightHelper.Evaluate(BuildCableTestPreflightInput());
            if (!preflight.Ok)
            {
                DiagnosticLog.CableTest($"preflight_blocked reason={preflight.Reason}");
                ApplyCableTestPreflightBlocked(preflight);
                return;
            }

            DiagnosticLog.CableTest("preflight_ok");
            // Any result still shown in the overlay is committed before it is cleared, and the
            // notify that follows keeps the panel and overlay from showing stale values during the
            // new run.
            HideCableTestOverlay(commitResult: true);
            _lastCableTestResult = null;
            NotifyCableTestUiChanged();
            // A previous run's token source is cancelled and disposed before a fresh one is
            // created; StopCableSweepTest cancels this new one.
            _cableTestCts?.Cancel();
            _cableTestCts?.Dispose();
            _cableTestCts = new CancellationTokenSource();
            // These locals feed the finally block. committedOverlayResult becomes true on every
            // path that applies a result, failure or timeout.
            var userCancelled = false;
            // Session flags are reset per run. _cableTestHadInputMonitor records whether the input
            // monitor was active before the test began.
            _cableTestHadInputMonitor = _inputMonitorActive;
            _cableTestStartedCapture = false;
            _cableTestStartedPlayback = false;
            var committedOverlayResult = false;

            try
            {
                // If the I/O gate cannot be taken, the method returns with nothing committed, so
                // the finally block passes true to the restore.
                if (!await TryAcquireCableTestIoGateAsync().ConfigureAwait(true))
                {
                    return;
                }

                // The handoff uses only the user token, so it is not bounded by the total timeout
                // created below.
                if (!await PrepareAudioHandoffForCableTestAsync(_cableTestCts.Token).ConfigureAwait(true))
                {
                    ApplyCableTestFailure("Audio devices not ready.", true);
                    committedOverlayResult = true;
                    return;
                }

                // The linked token fires on either Stop or the timeout. The catch blocks tell the
                // two apart by checking _cableTestCts.
                using var timeoutCts = new CancellationTokenSource(CableTestTotalTimeoutMs);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    _cableTestCts.Token,
                    timeoutCts.Token);
                var token = linkedCts.Token;

                // Set only once the gate and handoff succeed, which is also when the Stop command
                // becomes executable.
                IsCableTestRunning = true;
                ApplyCableTestTestingMeters();
                SetCableTestRunningStatus();
                ArmCableTestIoWatchGrace();
                NotifyCableTestUiChanged();
                NotifyCableTestMeasureGateChanged();

                // The sweep plan depends only on the selected mode. Its range, level and duration
                // are logged before playback.
                var plan = CableSweepTestService.ResolvePlan(SelectedCableTestMode);
                DiagnosticLog.CableTest($"playback_start sweep={plan.StartHz:F0}-{plan.EndHz:F0}Hz level={plan.LevelDbFs:F0}dBFS duration={plan.DurationSeconds:F1}s");
                DiagnosticLog.CableTest("safety_warning phantom_off=true amplifier_off=true");

                // A missing format throws, and the general catch turns that into a failure with
                // ShortError text.
                var wf = _audioEngine.PlaybackWaveFormat ?? throw new InvalidOperationException("No playback format.");
                var capWf = _audioEngine.CaptureWaveFormat ?? throw new InvalidOperationException("No capture format.");

                // The reference signal is kept in a field for analysis, and the temp buffers are
                // cleared before capture starts.
                var playback = PrepareCableTestSweepPlayback(plan);
                var samples = playback.PlaybackInterleaved;
                _cableTestReferenceMono = playback.ReferenceMono;
                ClearCableTestTempBuffers();

                // Clamped so a format reporting 0 channels is treated as mono. micCh chooses which
                // interleaved channel is read as the cable's return.
                var capCh = Math.Max(1, capWf.Channels);
                var micCh = playback.MicCaptureChannelIndex;
                StartCableTestLiveMeters(SelectedCableTestMode, plan.LevelDbFs, capCh, micCh);

                // Capture starts before playback is queued, so the beginning of the sweep falls
                // inside the captured buffer.
                if (!await StartCableTestCaptureAsync(token).ConfigureAwait(true))
                {
                    ApplyCableTestFailure("Could not start cable test capture.", true);
                    committedOverlayResult = true;
                    return;
                }

                // Converts the interleaved float sweep into bytes in the playback device's wave
                // format. The second output is discarded.
                var playbackBytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(
                    samples,
                    wf,
                    out _);

                _audioEngine.EnqueuePlayback(playbackBytes);
                await TryStartPlaybackForMeasureAsync().ConfigureAwait(true);
                // Set only after playback has been requested, which lets the restore tell whether
                // playback was started.
                _cableTestStartedPlayback = true;
                DiagnosticLog.CableTest("playback_started");

                // Waits the sweep length plus a 0.65 s tail; a 5.0 s plan waits 5.65 s. Stop or
                // timeout ends the wait with OperationCanceledException.
                await Task.Delay(
                    TimeSpan.FromSeconds(plan.DurationSeconds + 0.65),
                    token).ConfigureAwait(true);

                float[] capBuf;
                // The _NoLock copy expects the caller to hold _cableTestCaptureLock, and analysis
                // then works on its own array.
                lock (_cableTestCaptureLock)
                {
                    capBuf = CopyCableBufferToArray_NoLock();
                }

                DiagnosticLog.CableTest($"capture_samples count={capBuf.Length}");

                // Too few interleaved samples counts as a capture failure and is committed like
                // any other failure.
                if (capBuf.Length < MinCableCaptureInterleavedSamples)
                {
                    ApplyCableTestNoCaptureFailure(capBuf.Length);
                    committedOverlayResult = true;
                    return;
                }

                // Only the mic channel is analyzed as the cable's return signal.
                float[] capturedMono = InterleavedAudioDownmix.ExtractChannel(capBuf, capCh, micCh);
                var mode = SelectedCableTestMode;
                var refCaptureCh = playback.RefCaptureChannelIndex;
                float[] capturedRefMono = Array.Empty<float>();

                // A separate reference channel is extracted only for ExternalDsp with more than
                // one capture channel and a reference index different from the mic index.
                // Otherwise the empty array is passed.
                if (mode == CableTestMode.ExternalDsp && capCh > 1 && refCaptureCh != micCh)
                {
                    capturedRefMono = InterleavedAudioDownmix.ExtractChannel(capBuf, capCh, refCaptureCh);
                    DiagnosticLog.CableTest($"analyze_refmic micCh={micCh} refCh={refCaptureCh} refSamples={capturedRefMono.Length}");
                }

                DiagnosticLog.CableTest($"analyze_start samples={capturedMono.Length} sr={capWf.SampleRate}");

                // Snapshot reference mono now so concurrent _cableTestReferenceMono
                // mutations after a cancel cannot race the analysis task.
                var referenceMono = _cableTestReferenceMono;

                // The interface baseline is resolved only for ExternalDsp and is null in every
                // other mode.
                double? interfaceBaselineMs = mode == CableTestMode.ExternalDsp
                    ? ResolveCableTestInterfaceBaselineMs(capWf.SampleRate)
                    : null;
                if (interfaceBaselineMs is { } baselineMs)
                {
                    DiagnosticLog.CableTest($"analyze_baseline mode={CableTestMode.ExternalDsp} baselineMs={baselineMs:F2}");
                }

                // The token given to Task.Run only stops the task from starting. Once Analyze is
                // running it completes, and a cancellation is then seen at the next await.
                var result = await Task.Run(() => CableSweepTestService.Analyze(
                        mode,
                        referenceMono,
                        capturedMono,
                        capWf.SampleRate,
                        plan,
                        CableTestResponseSmoothEnabled,
                        includeRawDebug: true,
                        interfaceBaselineDelayMs: interfaceBaselineMs,
                        capturedRefMono: capturedRefMono),
                    token).ConfigureAwait(true);

                DiagnosticLog.CableTest($"analyze_done result={result.Result}");
                // The committed result becomes the overlay and panel result, and the flag keeps
                // the finally block from passing true to the restore.
                CommitCableTestResult(result);
                committedOverlayResult = true;
            }
            catch (OperationCanceledException) when (_cableTestCts?.IsCancellationRequested == true)
            {
                userCancelled = true;
                ApplyCableTestCancelled();
            }
            catch (OperationCanceledException)
            {
                // A timeout is applied and committed like a result, so it does not request the
                // same restore as a user cancel.
                DiagnosticLog.CableTest($"timeout totalMs={CableTestTotalTimeoutMs}");
                ApplyCableTestTimeout();
                committedOverlayResult = true;
            }
            catch (Exception ex)
            {
                // Any other exception, including missing wave formats, is shown as a failure and
                // logged with its message.
                ApplyCableTestFailure(ShortError(ex), true);
                committedOverlayResult = true;
                DiagnosticLog.CableTest($"error {ex.Message}");
            }
            finally
            {
                // Passes true when the user cancelled or nothing was committed, as on a refused
                // I/O gate, and false after a committed result, failure or timeout.
                RestoreAfterCableTestSession(userCancelled || !committedOverlayResult);
            }
        }

        [RelayCommand(CanExecute = nameof(CanStopCableSweepTest))]
        private void StopCableSweepTest()
        {
            DiagnosticLog.CableTest("ui_stop_clicked");
            // The overlay is committed and hidden first. Cancellation then reaches the running
            // start method at its next await.
            HideCableTestOverlay(commitResult: true);
            _cableTestCts?.Cancel();
        }

        internal void HandleCableTestEscapeKey()
        {
            // Escape closes an open overlay first. It stops a running test only when no overlay is
            // visible.
            if (IsCableTestOverlayVisible)
            {
                CloseCableTestOverlay();
                return;
            }

            // Routed through the command so the same CanExecute rule applies as for the Stop
            // button.
            if (IsCableTestRunning && StopCableSweepTestCommand.CanExecute(null))
            {
                StopCableSweepTestCommand.Execute(null);
            }
        }
    }
}
