/*
 * Turns the live mic RTA display on and off in pink-noise mode and keeps the analysis chart in
 * step with that state. The Play RTA button and the Q hotkey both end in SetPinkRtaPlayActive. It
 * sets PinkRtaPlayActive and AmbientRtaLiveEnabled, adds or removes the pink-ambient mic capture
 * consumer, sets the status text and refreshes the bound button properties.
 * EnsurePinkRtaLiveMonitorRunning gets live data flowing: it first reuses a running timer or an
 * open capture, and only then schedules a new input monitor start. Turning the display off hides
 * the live bars, sets _freezeMeasuredUntilNextMeasure, and puts back a sweep result or a frozen
 * pink capture. The flags _inputMonitorActive, _rtaCts and _rtaTimer, and the cached band arrays,
 * are shared across these paths.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Visible only in operator mode. It shows either in the pink-noise RTA operator mode, or
        /// when a pink signal type is selected with the legacy selector shown and Noise TF mode is
        /// off.
        /// </summary>
        public bool ShowOperatorPinkRtaPlayButton =>
            IsOperatorMode &&
            (IsPinkNoiseRtaOperatorMode() ||
                (IsPinkNoiseSignalType(SelectedSignalType) && ShowOperatorLegacySignalTypeSelector && !IsNoiseTfOperatorMode()));

        public bool ShowOperatorNoiseTfPlayButton => IsOperatorMode && IsNoiseTfOperatorMode();

        public bool OperatorNoiseTfPlayIsActive => IsNoiseTfRunning;

        public string OperatorNoiseTfPlayButtonText =>
            OperatorNoiseTfPlayIsActive ? "■ Dừng Noise TF" : "▶ Chạy Noise TF";

        /// <summary>
        /// Needs both flags. While PinkRtaPlayActive is true but AmbientRtaLiveEnabled is still
        /// false, the button reads as inactive and shows Play.
        /// </summary>
        public bool OperatorPinkRtaPlayIsActive => PinkRtaPlayActive && AmbientRtaLiveEnabled;

        public string OperatorPinkRtaPlayButtonText =>
            OperatorPinkRtaPlayIsActive ? "■ Stop RTA" : "▶ Play RTA";

        public string OperatorPinkRtaPlayButtonTooltip =>
            OperatorPinkRtaPlayIsActive
                ? "Dừng RTA live (phím Q cũng tắt — bars biến mất, giữ snapshot)."
                : "Bật RTA live — mic vẽ realtime (phím Q cũng bật).";

        public string AmbientRtaLiveHotkeyHint =>
            IsPinkRtaLiveDisplayActive()
                ? "Q = tắt RTA live"
                : "Q = bật RTA live";

        /// <summary>
        /// Stricter than OperatorPinkRtaPlayIsActive: it also requires a pink signal type and no
        /// Noise TF mode. The hotkey hint and the Q toggle use this check.
        /// </summary>
        internal bool IsPinkRtaLiveDisplayActive() =>
            !IsNoiseTfOperatorMode()
            && IsPinkNoiseSignalType(SelectedSignalType)
            && PinkRtaPlayActive
            && AmbientRtaLiveEnabled;

        /// <summary>
        /// These properties are computed, so nothing re-reads them on its own. Call this after
        /// changing any flag they depend on; it also re-evaluates CanExecute for both toggle
        /// commands.
        /// </summary>
        internal void RefreshPinkRtaPlayUi()
        {
            OnPropertyChanged(nameof(ShowOperatorPinkRtaPlayButton));
            OnPropertyChanged(nameof(ShowOperatorNoiseTfPlayButton));
            OnPropertyChanged(nameof(OperatorPinkRtaPlayButtonText));
            OnPropertyChanged(nameof(OperatorPinkRtaPlayIsActive));
            OnPropertyChanged(nameof(OperatorPinkRtaPlayButtonTooltip));
            OnPropertyChanged(nameof(OperatorNoiseTfPlayButtonText));
            OnPropertyChanged(nameof(OperatorNoiseTfPlayIsActive));
            TogglePinkRtaPlayCommand.NotifyCanExecuteChanged();
            ToggleNoiseTfPlayCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The generated TogglePinkRtaPlayCommand is gated by CanTogglePinkRtaPlay. That gate
        /// blocks stopping as well as starting while a measurement is running.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanTogglePinkRtaPlay))]
        private void TogglePinkRtaPlay()
        {
            DiagnosticLog.PinkButton($"clicked=true active={OperatorPinkRtaPlayIsActive}");
            // Stopping skips routing validation, so live display can be switched off even when
            // routing is invalid.
            if (OperatorPinkRtaPlayIsActive)
            {
                SetPinkRtaPlayActive(false, "ui_button_stop");
                return;
            }

            // Starting requires the SPL_NOISE feature routing to validate. On failure the method
            // returns and leaves every flag unchanged.
            if (!TryValidateMainFeatureRouting("SPL_NOISE", out _))
                return;

            // The applied snapshot may be null. The log lines then fall back to 0, -1 or a dash.
            var applied = ResolveAppliedRoutingSnapshot();
            DiagnosticLog.SplLive(
                $"start applyGen={applied?.ApplyGeneration ?? 0} micIn={applied?.MicInputChannelIndex ?? -1}");
            DiagnosticLog.RtaLive(
                $"request_start applyGen={applied?.ApplyGeneration ?? 0} mode={applied?.Mode ?? "—"} " +
                $"speakerOut={applied?.SpeakerOutputChannelIndex ?? -1} driver=\"{SelectedAsioDriverName ?? "—"}\"");
            SetPinkRtaPlayActive(true, "ui_button_play");
        }

        /// <summary>
        /// Needs a pink signal type, a selected mic, no measurement in progress and a free measure
        /// run gate.
        /// </summary>
        private bool CanTogglePinkRtaPlay() =>
            IsPinkNoiseSignalType(SelectedSignalType) &&
            SelectedMic != null &&
            !IsMeasuring &&
            !IsMeasureRunGateBusy;

        /// <summary>
        /// The source string tags the log lines. The value "HotkeyQ" also suppresses the toast
        /// here, because the hotkey path shows its own.
        /// </summary>
        internal void SetPinkRtaPlayActive(bool active, string source)
        {
            // Captured before any flag changes. The start-only side effects below therefore run
            // only on an off-to-on transition, not when Play is requested while already live.
            var wasActive = PinkRtaPlayActive && AmbientRtaLiveEnabled;
            PinkRtaPlayActive = active;
            if (active)
            {
                // Clears the freeze flag that ApplyAmbientRtaLiveVisibilityToChart sets when live
                // display is hidden.
                _freezeMeasuredUntilNextMeasure = false;
            }

            // Only one branch runs. If turning off while the sidebar live monitor is requested,
            // AmbientRtaLiveEnabled stays as it is and only the chart hides the live visuals.
            // Otherwise, if the ambient flag differs from active, it is set to match. If it
            // already matches, turning on calls EnsurePinkRtaLiveMonitorRunning directly, and
            // turning off hides the live visuals unless a measurement is running.
            if (!active && LiveRtaMonitorRequested)
            {
                ApplyAmbientRtaLiveVisibilityToChart(false);
            }
            else if (AmbientRtaLiveEnabled != active)
            {
                AmbientRtaLiveEnabled = active;
            }
            else if (active)
            {
                EnsurePinkRtaLiveMonitorRunning(source);
            }
            else if (!IsMeasuring)
            {
                ApplyAmbientRtaLiveVisibilityToChart(false);
            }
            // Runs once per off-to-on transition. For example, calling with active=true while
            // already live skips the consumer add and the start logs.
            if (active && !wasActive)
            {
                AddMicCaptureConsumer(MicCaptureConsumer.PinkAmbient, source);
                var applied = ResolveAppliedRoutingSnapshot();
                DiagnosticLog.PinkButton($"clicked=true play=true");
                DiagnosticLog.SplLive($"start applyGen={applied?.ApplyGeneration ?? 0} micIn={applied?.MicInputChannelIndex ?? -1}");
                DiagnosticLog.Audio(
                    $"[PINK] request_start outputDriver=\"{SelectedAsioDriverName ?? SelectedOutput?.DisplayName ?? "—"}\" " +
                    $"speakerOut={applied?.SpeakerOutputChannelIndex ?? -1}");
            }

            // If it was already active and active is true again, StatusMessage keeps its previous
            // text.
            if (active && !wasActive)
                StatusMessage = "RTA live BẬT — mic đang vẽ (Q tắt: bars biến mất).";
            else if (!active)
                StatusMessage = LastRtaMeasurementValid || HasMeasurementSnapshots
                    ? "RTA live TẮT — chỉ còn đáp tuyến / snapshot (Q hoặc Play RTA bật lại)."
                    : "RTA live TẮT — Q hoặc Play RTA để bật lại.";
            // The consumer is removed on every off call, even if the display was already off.
            if (!active)
                RemoveMicCaptureConsumer(MicCaptureConsumer.PinkAmbient, source);

            if (!string.Equals(source, "HotkeyQ", StringComparison.Ordinal))
            {
                // A toast appears on a real turn-on or on any turn-off. Re-activating an
                // already-live display shows none.
                if (active && !wasActive)
                    PushToast(StatusMessage);
                else if (!active)
                    PushToast(StatusMessage);
            }

            ZenveTecDiag.Log(
                $"[PinkRTA] play_rta active={active} source={source} monitor={IsInputMonitoring}");
            NotifyPinkRtaLiveFastDisplayChanged();
            RefreshPinkRtaPlayUi();
        }

        /// <summary>
        /// Does nothing unless a pink signal type is selected, a mic is chosen and no measurement
        /// is running. It tries the cheapest route first: an already-running monitor, then reuse of
        /// an existing capture, and only last a freshly scheduled monitor start.
        /// </summary>
        internal void EnsurePinkRtaLiveMonitorRunning(string source)
        {
            if (!IsPinkNoiseSignalType(SelectedSignalType) || SelectedMic == null || IsMeasuring)
                return;

            // Sets the play flag directly, bypassing SetPinkRtaPlayActive. No capture consumer is
            // added and no toast is shown here.
            PinkRtaPlayActive = true;
            _freezeMeasuredUntilNextMeasure = false;
            ClearRtaDisplayPauseMessage();
            ApplyRtaMagnitudeAxisForCurrentMode(force: true);

            // When the ambient flag was off, this call only sets it and returns without touching
            // the monitor.
            if (!AmbientRtaLiveEnabled)
            {
                AmbientRtaLiveEnabled = true;
                return;
            }

            // The monitor counts as fully running only with the active flag set, a cancellation
            // source and an enabled timer. In that case it forces one tick now, so bars appear at
            // once instead of waiting for the next timer interval.
            if (_inputMonitorActive && _rtaCts != null && _rtaTimer?.IsEnabled == true)
            {
                RequestImmediateAmbientRtaTick();
                ZenveTecDiag.Log("[PinkRTA] play_rta monitor_already_active source=" + source);
                RefreshPinkRtaPlayUi();
                return;
            }

            if (TryReuseActiveCaptureForAmbientMonitor(source))
            {
                RefreshPinkRtaPlayUi();
                return;
            }

            if (TryReuseLiveRtaExistingCapture(source))
            {
                RefreshPinkRtaPlayUi();
                return;
            }

            // If the engine is not capturing, a set _inputMonitorActive flag would claim a monitor
            // with no capture behind it, so it is cleared before scheduling.
            if (!_audioEngine.IsCapturing)
                _inputMonitorActive = false;

            // Written with Volatile so a thread that reads the pause flag sees it cleared before
            // the start is scheduled.
            Volatile.Write(ref _monitorPauseRequested, 0);
            MarkInputMonitorStartRequested();
            ScheduleTryStartInputMonitorAsync();
            ZenveTecDiag.Log("[PinkRTA] play_rta schedule_monitor source=" + source);
            RefreshPinkRtaPlayUi();
        }

        /// <summary>
        /// Unlike IsPinkRtaLiveDisplayActive, this does not need the play flags. Either the pink
        /// operator mode or a pink signal type is enough, but it is false while measuring or while
        /// the run gate is busy.
        /// </summary>
        internal bool IsPinkAmbientMicMonitorDesired() =>
            !IsNoiseTfOperatorMode()
            && (IsOperatorPinkNoiseMode() || IsPinkNoiseSignalType(SelectedSignalType))
            && SelectedMic != null
            && !IsMeasuring
            && !IsMeasureRunGateBusy;

        /// <summary>
        /// Pink Noise measure mode: always keep mic monitor + Ambient graph ready (even before first Measure).
        /// </summary>
        internal void EnsurePinkModeAmbientMicMonitor(string source)
        {
            // Every exit logs an ensure_end line with a result tag, so each call can be traced
            // from begin to end.
            DiagnosticLog.PinkAmbient($"ensure_begin source={source}");
            var result = "noop";
            if (IsNoiseTfOperatorMode())
            {
                DiagnosticLog.PinkAmbient($"ensure_end result=skipped_tf_mode source={source}");
                return;
            }

            if (!IsPinkNoiseSignalType(SelectedSignalType) && !IsOperatorPinkNoiseMode())
            {
                DiagnosticLog.PinkAmbient($"ensure_end result={result} reason=not_pink_mode");
                return;
            }

            if (SelectedMic == null)
            {
                result = "no_mic";
                DiagnosticLog.PinkAmbient($"ensure_end result={result}");
                return;
            }

            DiagnosticLog.RtaLive("pink_ambient_monitor ensure source=" + source);

            // The consumer and flags are set even while a measurement is busy. Only the monitor
            // start further down is skipped in that case.
            AddMicCaptureConsumer(MicCaptureConsumer.PinkAmbient, source);
            PinkRtaPlayActive = true;
            if (!AmbientRtaLiveEnabled)
                AmbientRtaLiveEnabled = true;
            _freezeMeasuredUntilNextMeasure = false;
            ClearRtaDisplayPauseMessage();

            if (IsMeasuring || IsMeasureRunGateBusy)
            {
                result = "measure_busy";
                DiagnosticLog.PinkAmbient($"ensure_end result={result}");
                return;
            }

            // AmbientRtaLiveEnabled is already true here, so EnsurePinkRtaLiveMonitorRunning goes
            // past its early return and actually tries to reuse or start the monitor.
            EnsurePinkRtaLiveMonitorRunning(source);
            ApplyAmbientRtaLiveVisibilityToChart(ambientVisible: true);
            // The result is "monitor_active" when the active flag is set. Otherwise it is
            // "monitor_scheduled" when a schedule is pending (flag nonzero), and "monitor_pending"
            // when neither holds.
            result = _inputMonitorActive
                ? "monitor_active"
                : Volatile.Read(ref _inputMonitorSchedulePending) != 0
                    ? "monitor_scheduled"
                    : "monitor_pending";
            DiagnosticLog.PinkAmbient(
                $"ensure_end result={result} monitorActive={_inputMonitorActive} capturing={_audioEngine.IsCapturing} " +
                $"rtaTimer={_rtaTimer?.IsEnabled == true} ambient={AmbientRtaLiveEnabled}");
        }

        /// <summary>
        /// Tries to attach the live monitor to a capture the engine is already running instead of
        /// opening a new one. It returns true when the monitor runs on that capture afterwards, and
        /// false when nobody wants live data, nothing is capturing, or the frames are stale.
        /// </summary>
        internal bool TryReuseActiveCaptureForAmbientMonitor(string source)
        {
            var sidebarLiveDesired = LiveRtaMonitorRequested
                && !IsMeasuring
                && !IsOperatorSweepMode();
            if (IsOperatorSweepMode()
                && !IsPinkAmbientMicMonitorDesired()
                && !IsPinkRtaLiveDisplayActive()
                && !IsSidebarLiveRtaMonitorActive()
                && !sidebarLiveDesired)
                return false;

            // Continues only if some consumer wants live data: the pink ambient monitor, the pink
            // live display, an active sidebar monitor, or a sidebar monitor requested outside
            // measuring and sweep mode.
            if (!IsPinkAmbientMicMonitorDesired()
                && !IsPinkRtaLiveDisplayActive()
                && !IsSidebarLiveRtaMonitorActive()
                && !sidebarLiveDesired)
                return false;

            if (!_audioEngine.IsCapturing)
                return false;

            // Frames count as fresh only when their age is between 0 and 1500 ms, so a negative
            // age counts as stale. For example, an age of 1600 ms is rejected unless a pink-stop
            // handoff happened recently.
            var frameAgeMs = GetLastCaptureFrameAgeMs();
            var framesFresh = frameAgeMs >= 0 && frameAgeMs <= 1500;
            if (!framesFresh && !IsPinkStopCaptureHandoffRecent())
            {
                DiagnosticLog.RtaLive(
                    $"capture_handoff_reject source={source} reason=stale_frames ageMs={frameAgeMs}");
                return false;
            }

            // The monitor is already on this capture with its timer enabled, so the method reports
            // success without re-initialising.
            if (_inputMonitorActive && _rtaTimer?.IsEnabled == true)
            {
                return true;
            }

            // Ownership moves to the monitor before any live state is set: the sweep session is
            // handed off, the session owner is set, then the active flag, the pause flag and the
            // live mic session follow. Only after that does StartLiveRta run.
            DiagnosticLog.RtaLive($"capture_handoff source={source} capturing=true");
            HandoffSweepMeasureSessionToMonitor(source);
            SetAudioSessionOwner(ResolveInputMonitorSessionOwner(), source);
            _inputMonitorActive = true;
            Volatile.Write(ref _monitorPauseRequested, 0);
            _liveMicMonitor.BeginSession(ResolveAppliedRoutingSnapshot(), source, true);
            MarkInputMonitorStartRequested();
            // Marks a pink-stop handoff. The stale-frame check above makes an exception when such
            // a handoff is recent.
            if (source.Contains("pink_stop", StringComparison.OrdinalIgnoreCase))
                MarkPinkStopCaptureHandoff();
            // Matching is case-insensitive and on "pink" alone. For example, source
            // "pink_measure_complete" is also tagged "pink_stop_handoff".
            _rtaTimerStartSource = source.Contains("pink", StringComparison.OrdinalIgnoreCase)
                ? "pink_stop_handoff"
                : "capture_handoff";
            StartLiveRta();
            SyncAudioHardwareStatus();
            RefreshOperatorSmartMeterDisplay();
            return true;
        }

        /// <summary>
        /// Sweep mode does nothing, and Noise TF mode switches its own result to live RTA.
        /// Otherwise it resumes the monitor and then re-arms the pink ambient monitor. It then
        /// tries reuse of the running capture, and falls back to an explicit monitor request.
        /// </summary>
        internal void ResumePinkRtaLiveAfterMeasure()
        {
            if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode))
                return;

            if (IsNoiseTfOperatorMode())
            {
                TransitionNoiseTfCompleteToLiveRta("pink_measure_complete");
                return;
            }

            ResumeMonitorAfterMeasureIfNeeded();
            EnsurePinkModeAmbientMicMonitor("pink_measure_complete");
            if (!TryReuseActiveCaptureForAmbientMonitor("pink_measure_complete"))
            {
                RequestInputMonitorIfExplicitlyNeeded("ResumePinkRtaLiveAfterMeasure");
            }
            // A cable test or loopback calibration, or a busy measurement, returns early. In those
            // cases the sidebar pipeline is not ensured and RestoreOperatorModeAfterMeasure is not
            // called.
            if (IsCableTestRunning || IsCableLoopbackCalibrationRunning)
            {
                return;
            }

            if (IsMeasuring || IsMeasureRunGateBusy)
                return;

            if (LiveRtaMonitorRequested && !IsMeasuring)
                EnsureLiveRtaPipelineActive("pink_measure_complete");

            RestoreOperatorModeAfterMeasure();
        }

        /// <summary>
        /// The Q key is ignored while measuring. With the mode selector shown it toggles the
        /// sidebar live RTA, and with a pink signal type it toggles the pink live display.
        /// Otherwise it only flips AmbientRtaLiveEnabled.
        /// </summary>
        internal void ToggleAmbientRtaLiveFromHotkey()
        {
            if (IsMeasuring || IsMeasureRunGateBusy)
                return;

            if (ShowOperatorMeasurementModeSelector)
            {
                ToggleLiveRtaMonitor();
                return;
            }

            if (IsPinkNoiseSignalType(SelectedSignalType))
            {
                TogglePinkRtaLiveFromHotkey();
                return;
            }

            var turnOn = !AmbientRtaLiveEnabled;
            AmbientRtaLiveEnabled = turnOn;
            StatusMessage = turnOn
                ? "RTA ồn mic: BẬT (Q tắt để chỉ xem đáp tuyến đo)."
                : "RTA ồn mic: TẮT — chỉ đáp tuyến đo trên chart.";
            PushToast(StatusMessage);
        }

        private void TogglePinkRtaLiveFromHotkey()
        {
            // The target state comes from the stricter IsPinkRtaLiveDisplayActive. If only the
            // play flags were on, Q therefore turns the display on rather than off.
            var turnOn = !IsPinkRtaLiveDisplayActive();
            // Turning on without a mic is refused with a message. Turning off is allowed without
            // one.
            if (turnOn && SelectedMic == null)
            {
                StatusMessage = "Chưa chọn MIC — không thể bật RTA live (Q).";
                PushToast(StatusMessage);
                return;
            }

            // The "HotkeyQ" source suppresses the toast inside SetPinkRtaPlayActive. The status
            // text is then replaced with hotkey-specific wording and toasted once here.
            SetPinkRtaPlayActive(turnOn, source: "HotkeyQ");
            StatusMessage = turnOn
                ? "RTA live BẬT — mic đang vẽ (Q tắt: bars biến mất, giữ snapshot)."
                : LastRtaMeasurementValid || HasMeasurementSnapshots
                    ? "RTA live TẮT — chỉ còn đáp tuyến / snapshot đã chụp (Q bật lại)."
                    : "RTA live TẮT — Q bật lại để vẽ mic.";
            PushToast(StatusMessage);
            ZenveTecDiag.Log($"[PinkRTA] hotkey_q turnOn={turnOn} liveActive={IsPinkRtaLiveDisplayActive()}");
        }

        /// <summary>
        /// Q-style measure toggle: it stops a pink-noise measure in flight unless the auto-EQ
        /// wizard is capturing, and otherwise starts a measure.
        /// </summary>
        internal void MeasureToggleFromHotkey()
        {
            if (CanStopPinkNoiseMeasureFromUi())
            {
                Stop();
                return;
            }

            MeasureFromHotkey();
        }

        internal bool CanStopPinkNoiseMeasureFromUi() =>
            IsPinkNoiseMeasureInFlight() && !IsAutoEqWizardCapturing;

        internal void EnsureInputMonitorForAmbientRtaIfNeeded()
        {
            // Schedules a start only when not measuring, no monitor is active and a mic is
            // selected.
            if (IsMeasuring || _inputMonitorActive || SelectedMic == null)
                return;

            ZenveTecDiag.Log("[RTA] ambient Q-on — scheduling input monitor resume");
            ScheduleTryStartInputMonitorAsync();
        }

        internal void RequestImmediateAmbientRtaTick()
        {
            // Calls the timer's tick handler directly with a null sender. This needs listening to
            // be on and a cancellation source to exist.
            if (!IsRtaListening || _rtaCts == null)
                return;

            ZenveTecDiag.Log("[RTA] ambient Q-on — immediate RTA tick");
            OnLiveRtaTick(null, EventArgs.Empty);
        }

        internal void CacheAmbientRtaChartSnapshot(double[]? bandFreqHz, double[]? bandDb)
        {
            // Null, empty or length-mismatched band arrays leave the previous snapshot untouched.
            if (bandFreqHz == null || bandFreqHz.Length == 0 || bandDb == null || bandDb.Length == 0
                || bandFreqHz.Length != bandDb.Length)
            {
                return;
            }

            // Cloned so that later changes by the caller to its arrays do not alter the cached
            // snapshot.
            _ambientRtaSnapshotFreq = (double[])bandFreqHz.Clone();
            _ambientRtaSnapshotDb = (double[])bandDb.Clone();
        }

        /// <summary>
        /// Builds the plot first and returns if it still does not exist. Inside the try, every
        /// return still runs the finally, which re-applies snapshot overlays and invalidates the
        /// plot.
        /// </summary>
        internal void ApplyAmbientRtaLiveVisibilityToChart(bool ambientVisible)
        {
            EnsureAnalysisPlotInitialized();
            if (AnalysisPlot == null)
                return;

            try
            {
                if (ambientVisible)
                {
                    ClearRtaDisplayPauseMessage();
                    // The freeze flag is cleared only when no valid sweep exists to keep on
                    // screen.
                    if (!LastSweepValid)
                        _freezeMeasuredUntilNextMeasure = false;
                    // Fallback order when showing: ambient data, then the frozen sweep result,
                    // then a waiting message on the chart.
                    if (TryShowAmbientRtaOnChart())
                        return;

                    if (LastSweepValid)
                    {
                        RestoreFrozenSweepMeasurementDisplay();
                        return;
                    }

                    SetRtaDisplayPauseMessage("RTA đang chờ mic — vài giây sau sẽ vẽ.");
                    return;
                }

                // Hiding sets the freeze flag. It then restores a valid sweep result, or a valid
                // pink RTA capture when a pink signal type is selected.
                HideLivePinkRtaFromChart();
                _freezeMeasuredUntilNextMeasure = true;

                if (LastSweepValid)
                {
                    RestoreFrozenSweepMeasurementDisplay();
                    return;
                }

                if (IsPinkNoiseSignalType(SelectedSignalType) && LastRtaMeasurementValid)
                    TryRestoreFrozenPinkRtaCaptureOnChart();
            }
            finally
            {
                ReapplyAllMeasurementSnapshotOverlays();
                AnalysisPlot.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Tries, in order, a repaint from cached bands, a redraw from the last measured bands, and
        /// finally unhiding an existing measured series.
        /// </summary>
        private bool TryShowAmbientRtaOnChart()
        {
            if (AnalysisPlot == null)
                return false;

            if (TryPaintAmbientRtaSnapshotToChart())
                return true;

            if (TryRedrawAmbientRtaFromStoredBands())
                return true;

            if (MineLix.Services.AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: true))
            {
                ZenveTecDiag.Log("[RTA] ambient unhide existing measured series");
                return true;
            }

            return false;
        }

        private bool TryRedrawAmbientRtaFromStoredBands()
        {
            if (AnalysisPlot == null)
                return false;
            var freq = _lastMeasuredFreq;
            if (freq == null || freq.Length == 0)
                return false;
            var db = _lastMeasuredDb;
            if (db == null || db.Length == 0 || freq.Length != db.Length)
                return false;

            // Stored dB values pass through the SPL offset conversion and the plot-point mapping
            // before they are drawn. The absolute-SPL out value is not used here.
            var display = BuildRtaChartDisplayMagnitudes(db, freq, SplOffsetDb, out var showAbsoluteSpl);
            ApplyRtaChartPlotPoints(freq, display, out var plotFreq, out var plotDb);
            Services.AnalysisPlotFactory.UpdateMeasuredSpectrum(
                AnalysisPlot,
                plotFreq,
                plotDb,
                false,
                null,
                true,
                true,
                false);
            ApplyRtaMagnitudeAxisForCurrentMode();
            RefreshRtaMeasuredChartStyle();
            // Marks the measured series as RTA data, so later chart logic and the octave selector
            // treat it as an RTA curve.
            _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            NotifyRtaChartOctaveSelectorChanged();
            Services.AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: true);
            ZenveTecDiag.Log($"[RTA] ambient redraw from stored bands points={plotFreq.Length}");
            return true;
        }

        private bool TryPaintAmbientRtaSnapshotToChart()
        {
            if (AnalysisPlot == null)
                return false;

            double[]? freq = null, db = null;
            // Prefers the cached ambient snapshot over the last measured bands, and each pair must
            // be non-empty and the same length. For example, 31 cached frequencies with 30 dB
            // values falls back to the last measured pair.
            if (_ambientRtaSnapshotFreq is { Length: > 0 } af && _ambientRtaSnapshotDb is { Length: > 0 } ad
                && af.Length == ad.Length)
            {
                freq = af;
                db = ad;
            }
            else if (_lastMeasuredFreq is { Length: > 0 } mf && _lastMeasuredDb is { Length: > 0 } md
                     && mf.Length == md.Length)
            {
                freq = mf;
                db = md;
            }

            if (freq == null || db == null)
                return false;

            var display = BuildRtaChartDisplayMagnitudes(
                db, freq, SplOffsetDb, out var showAbsoluteSpl);
            ApplyRtaChartPlotPoints(freq, display, out var plotFreq, out var plotDb);
            Services.AnalysisPlotFactory.UpdateMeasuredSpectrum(
                AnalysisPlot,
                plotFreq,
                plotDb,
                false,
                null,
                true,
                true,
                false);
            ApplyRtaMagnitudeAxisForCurrentMode();
            RefreshRtaMeasuredChartStyle();
            _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            NotifyRtaChartOctaveSelectorChanged();
            Services.AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: true);
            ZenveTecDiag.Log($"[RTA] ambient snapshot painted points={plotFreq.Length}");
            return true;
        }

        internal void HideLivePinkRtaFromChart()
        {
            if (AnalysisPlot == null)
                return;

            Services.AnalysisPlotFactory.HideLivePinkRtaChartVisuals(AnalysisPlot);
            ZenveTecDiag.Log("[PinkRTA] live_hidden reason=AmbientOff bars_cleared");
        }

        /// <summary>
        /// Needs a plot, a pink signal type, a valid RTA measurement and a series for the selected
        /// display resolution. Otherwise it returns false and leaves the chart unchanged.
        /// </summary>
        internal bool TryRestoreFrozenPinkRtaCaptureOnChart()
        {
            if (AnalysisPlot == null || !IsPinkNoiseSignalType(SelectedSignalType))
                return false;
            if (!LastRtaMeasurementValid)
                return false;
            if (!TryGetPinkRtaMagnitudeSeriesForSelectedResolution(
                    out var displayFreq,
                    out var displayMag,
                    out var resolution))
            {
                return false;
            }

            // The stored bands are overwritten with the series for the selected resolution. Later
            // ambient redraws from _lastMeasuredFreq and _lastMeasuredDb therefore use it.
            _lastMeasuredFreq = displayFreq;
            _lastMeasuredDb = displayMag;
            _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            var freqArr = BuildRtaChartDisplayMagnitudes(displayMag, displayFreq, SplOffsetDb, out _);
            ApplyRtaChartPlotPoints(displayFreq, freqArr, out var plotFreq, out var plotDb);
            ApplyRtaMagnitudeAxisForCurrentMode(force: true);
            // It tries the finalize draw first. Only if that fails does it fall back to the
            // generic spectrum update and restyle.
            if (!TryPinkRtaFinalizeHardDraw(plotFreq, plotDb, resolution, displayFreq))
            {
                Services.AnalysisPlotFactory.UpdateMeasuredSpectrum(
                    AnalysisPlot,
                    plotFreq,
                    plotDb,
                    false,
                    null,
                    true,
                    true,
                    false);
                RefreshRtaMeasuredChartStyle();
            }

            ZenveTecDiag.Log(
                $"[PinkRTA] frozen_capture_restored points={plotFreq.Length} resolution={CurrentRtaResolutionLogLabel}");
            return true;
        }

        /// <summary>
        /// A no-op without a valid sweep or a plot. Otherwise it re-applies magnitude, coherence
        /// overlay and phase, and marks the series source as sweep.
        /// </summary>
        internal void RestoreFrozenSweepMeasurementDisplay()
        {
            if (!LastSweepValid || AnalysisPlot == null)
                return;

            ClearRtaDisplayPauseMessage();
            ApplySweepMagnitudeSeriesToChart(true, true);
            ApplySweepCoherenceOverlayVisibility(true);
            RefreshSweepPhaseDisplay();
            _measuredSeriesSource = MeasuredSeriesSourceKind.SweepMeasured;
            NotifyRtaChartOctaveSelectorChanged();
            Services.AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: true);
            ZenveTecDiag.Log("[RTA] restored sweep measurement display after ambient off");
        }
    }
}
