/*
 * Drives the operator's Live RTA / Live SPL panel on the main view model. It keeps the chart
 * octave resolution and the live spectrum band in step, using one re-entrancy flag, and builds
 * band-snapped cursor readouts. It also turns user toggles into start, stop or deferred requests
 * on the shared LiveRtaMonitorRequested flag, and stops or soft-parks the mic input monitor when
 * nothing else needs it. SPL level texts and max-hold are refreshed from a snapshot built from the
 * latest meter values. Callers should run NoteLiveRtaMonitorRequestedBeforeMeasure before a
 * measurement and RestoreLiveRtaMonitorRequestedAfterMeasure after it, so the request state
 * survives the run.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Ui;
using System.Threading;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;
using MineLix.Views.SafeShell;
using IO = System.IO;

namespace MineLix.ViewModels
{
    /// <summary>Giao diện Live RTA operator — chỉ hiển thị levels, SPL, warning, peak.</summary>
    public partial class MainViewModel
    {
        /// <summary>
        /// Sets both the chart resolution and the live spectrum band to the resolution from
        /// ResolveOperatorRtaOctaveResolution. While it does so it holds
        /// _syncingLiveRtaOctaveResolution, so the two Sync methods below return early instead of
        /// echoing the change back.
        /// </summary>
        internal void EnsureLiveRtaOctaveResolutionAligned()
        {
            if (!ShouldSyncOperatorChartBandResolution())
                return;

            RtaDisplayResolution chartRes = ResolveOperatorRtaOctaveResolution();
            // Returns before touching either setter when both already match, so no change
            // notifications are raised.
            if (SelectedRtaDisplayResolution == chartRes && SelectedLiveRtaSpectrumBand == chartRes)
                return;

            // The flag is cleared in finally so that an exception from a setter cannot leave it
            // set, which would block every later sync.
            _syncingLiveRtaOctaveResolution = true;
            try
            {
                // Each setter runs only when its value really differs.
                if (SelectedRtaDisplayResolution != chartRes)
                    SelectedRtaDisplayResolution = chartRes;
                if (SelectedLiveRtaSpectrumBand != chartRes)
                    SelectedLiveRtaSpectrumBand = chartRes;
            }
            finally
            {
                _syncingLiveRtaOctaveResolution = false;
            }
        }

        /// <summary>
        /// Copies a chart resolution into the spectrum band. Resolutions not listed in
        /// LiveRtaSpectrumViewHelper.OperatorBandResolutions are ignored and the band keeps its old
        /// value.
        /// </summary>
        private void SyncLiveRtaSpectrumBandFromChart(RtaDisplayResolution chartResolution)
        {
            if (_syncingLiveRtaOctaveResolution)
                return;
            if (!ShouldSyncOperatorChartBandResolution())
                return;
            if (!LiveRtaSpectrumViewHelper.OperatorBandResolutions.Contains(chartResolution))
                return;
            if (SelectedLiveRtaSpectrumBand == chartResolution)
                return;

            // Holds the flag so the band setter cannot bounce back into
            // SyncChartOctaveFromLiveRtaSpectrumBand.
            _syncingLiveRtaOctaveResolution = true;
            try
            {
                SelectedLiveRtaSpectrumBand = chartResolution;
            }
            finally
            {
                _syncingLiveRtaOctaveResolution = false;
            }

            // Only reached when the band actually changed, so the band label is re-read once per
            // real change.
            OnPropertyChanged(nameof(LiveRtaSpectrumSelectedBandDisplayLabel));
        }

        /// <summary>
        /// Reverse direction: band to chart. Unlike the method above, it applies any band value
        /// without checking OperatorBandResolutions.
        /// </summary>
        private void SyncChartOctaveFromLiveRtaSpectrumBand(RtaDisplayResolution bandResolution)
        {
            if (_syncingLiveRtaOctaveResolution)
                return;
            if (!ShouldSyncOperatorChartBandResolution())
                return;
            if (SelectedRtaDisplayResolution == bandResolution)
                return;

            _syncingLiveRtaOctaveResolution = true;
            try
            {
                SelectedRtaDisplayResolution = bandResolution;
            }
            finally
            {
                _syncingLiveRtaOctaveResolution = false;
            }
        }

        /// <summary>
        /// Defaults the outputs to an empty readout, the raw cursor frequency and a NaN level. It
        /// returns false when band snapping is off, when no usable band data exists, or when
        /// snapping fails. Once a band is found it always returns true, even if that band's level
        /// is unusable.
        /// </summary>
        internal bool TryBuildLiveRtaSpectrumCursorReadout(
            double frequencyHz,
            out string readout,
            out double snappedCenterHz,
            out double snappedLevelDb)
        {
            readout = string.Empty;
            snappedCenterHz = frequencyHz;
            snappedLevelDb = double.NaN;
            if (!LiveRtaSpectrumCursorSnapToBands)
                return false;

            var centers = _liveRtaDisplayCenterHz;
            // Missing arrays, empty arrays or arrays of different lengths are all treated as "no
            // band data". The snap helper is given the centers and levels together.
            if (centers == null || centers.Length == 0
                || _liveRtaDisplayBandDbPreOffset == null
                || _liveRtaDisplayBandDbPreOffset.Length == 0
                || centers.Length != _liveRtaDisplayBandDbPreOffset.Length)
            {
                return false;
            }

            var levels = _liveRtaDisplayBandDbPreOffset;

            // The snap helper picks the nearest band for the selected band resolution and
            // overwrites snappedCenterHz and snappedLevelDb. Its third out value is not used here.
            if (!LiveRtaSpectrumViewHelper.TrySnapCursorToNearestBand(
                    frequencyHz,
                    centers,
                    levels,
                    SelectedLiveRtaSpectrumBand,
                    out snappedCenterHz,
                    out snappedLevelDb,
                    out _))
            {
                return false;
            }

            if (!LiveRtaDisplayBandLevelPolicy.IsValidCursorLevel(snappedLevelDb))
            {
                // The reason is picked in order: non-finite first, then the floor placeholder,
                // then anything else. A NaN level, for example, gives "non_finite" even if it
                // would also match another check.
                var reason = !LiveRtaDisplayBandLevelPolicy.IsFiniteDb(snappedLevelDb)
                    ? "non_finite"
                    : LiveRtaDisplayBandLevelPolicy.IsFloorPlaceholder(snappedLevelDb)
                        ? "floor_placeholder"
                        : "invalid_level";
                LiveRtaCursorDiagnostics.LogCursorThrottled(
                    snappedCenterHz,
                    snappedLevelDb,
                    levelMissing: true,
                    levelMissingReason: reason,
                    levelSource: "display_band_db_pre_offset");

                // The readout still shows the snapped center frequency, but with a NaN level, so
                // the cursor stays on the band without showing a value.
                readout = ChartCursorPresentationHelper.BuildLiveRtaBandCursorReadout(
                    snappedCenterHz,
                    double.NaN,
                    AnalysisPhasePlot,
                    ResolveChartCursorSignalQualityLabel(snappedCenterHz));
                return true;
            }

            // Valid level path: the readout uses the pre-offset band level, and the throttled log
            // records it with levelMissing false.
            readout = ChartCursorPresentationHelper.BuildLiveRtaBandCursorReadout(
                snappedCenterHz,
                snappedLevelDb,
                AnalysisPhasePlot,
                ResolveChartCursorSignalQualityLabel(snappedCenterHz));
            LiveRtaCursorDiagnostics.LogCursorThrottled(
                snappedCenterHz,
                snappedLevelDb,
                levelMissing: false,
                levelMissingReason: string.Empty,
                levelSource: "display_band_db_pre_offset");
            return true;
        }

        // ── Khung 1: LIVE SPL + nút ────────────────────────────────────────

        public string LiveRtaSplPanelTitle => Loc.T("LiveRta_PanelTitle");
        /// <summary>
        /// Follows the requested state, not whether the monitor is running.
        /// RefreshLiveSplMonitorDisplay raises its change notification.
        /// </summary>
        public string LiveRtaToggleButtonText => LiveRtaMonitorRequested
            ? Loc.T("LiveRta_StopLiveRta")
            : Loc.T("LiveRta_StartLiveRta");

        public string OperatorMeasureRowLiveRtaButtonText => LiveRtaMonitorRequested
            ? Loc.T("LiveRta_StopLiveRtaCompact")
            : Loc.T("LiveRta_StartLiveRtaCompact");

        public string OperatorMeasureRowLiveRtaTooltip =>
            Loc.T("LiveRta_OperatorMeasureRowTooltip");

        /// <summary>
        /// True only when Live RTA is requested and the operator is not in sweep mode, not
        /// measuring and not running Noise TF. RefreshLiveSplMonitorDisplay uses it to decide
        /// whether to retry the pipeline.
        /// </summary>
        internal bool IsSidebarLiveRtaMonitorActive() =>
            !IsOperatorSweepMode()
            && LiveRtaMonitorRequested
            && !IsMeasuring
            && !IsNoiseTfRunning;
        public string LiveRtaFullScreenLedButtonText => Loc.T("LiveRta_FullScreenLed");
        public string LiveRtaCurrentLabel => Loc.T("LiveRta_Current");
        public string LiveRtaPeakLabel => Loc.T("LiveRta_Peak");
        public string LiveRtaMaxHoldLabel => Loc.T("LiveRta_MaxHold");
        public string LiveRtaResetMaxButtonText => Loc.T("LiveRta_ResetMax");
        public string LiveRtaFeedbackLabel => Loc.T("LiveRta_Feedback");
        public string OpenPhaseMatchFlyoutButtonText => Loc.T("Common_PhaseMatch");

        /// <summary>
        /// Rebuilt on every read. RefreshLiveSplMonitorDisplay and RefreshLiveRtaLocalizedUi raise
        /// its notification.
        /// </summary>
        public string LiveRtaCalibrationStatusLine => BuildLiveRtaCalibrationStatusLine();

        /// <summary>
        /// Running and enabled can differ. When enabled but not yet running, BuildLiveRtaStatusLine
        /// shows a starting or diagnostics message.
        /// </summary>
        public bool IsLiveRtaMonitorRunning => IsStartupMicRtaActive();
        public bool IsLiveRtaMonitorEnabled => LiveRtaMonitorRequested;
        public bool ShowSubAlignPanelInSidebar => ShowSubAlignFlyoutContent;
        /// <summary>
        /// Builds a new snapshot on every get, so bindings see current meter values whenever
        /// LiveSplLedSnapshot is notified.
        /// </summary>
        public LiveSplDisplayHelper.DisplaySnapshot LiveSplLedSnapshot =>
            BuildLiveSplDisplaySnapshot();

        [RelayCommand]
        private void ToggleLiveRtaMonitor()
        {
            // Logs the state the click asks for, which is the inverse of the current request.
            DiagnosticLog.RtaButton($"clicked=true on={!LiveRtaMonitorRequested}");

            // An offline session or a missing mic blocks the toggle in both directions, with a
            // toast.
            if (IsOfflineMeasurementSession)
            {
                PushToast(Loc.T("GalbevelMeasure_LiveBlockedOffline"));
                return;
            }

            if (SelectedMic is null)
            {
                PushToast(Loc.T("LiveRta_Toast_SelectMic"));
                return;
            }

            // Turning on from sweep mode first switches to pink-noise transfer function mode and
            // enters Live RTA SPL operator mode. It returns there, skipping the routing check and
            // the start path below.
            if (!LiveRtaMonitorRequested)
            {
                if (IsOperatorSweepMode())
                {
                    SwitchOperatorMeasurementMode(
                        OperatorMeasurementMode.PinkNoiseTransferFunction,
                        "ui_toggle_on_from_sweep");
                    EnterLiveRtaSplOperatorMode("ui_toggle_on_from_sweep");
                    return;
                }
            }

            // Routing is validated only when turning on. Turning off never depends on routing.
            if (!LiveRtaMonitorRequested && !TryValidateMainFeatureRouting(
                    "RTA",
                    out _))
            {
                return;
            }

            // While the 1 kHz I/O check is running, turning on tries to reuse that check's capture
            // session instead of starting a new one.
            if (!LiveRtaMonitorRequested
                && _isIo1kHzCheckRunning
                && TryAttachMainViewToExistingCaptureSession("RTA"))
            {
                // If the attach succeeds but the input monitor is still inactive, the click does
                // nothing and the request stays off.
                if (!_inputMonitorActive)
                    return;

                LiveRtaMonitorRequested = true;
                EnsureLiveRtaPipelineActive("ui_toggle_on");
                return;
            }

            // The remaining paths: a request that is on is stopped, and anything else goes through
            // the full user start path.
            if (LiveRtaMonitorRequested)
            {
                StopLiveRtaMonitorFromUser("ui_toggle_off");
                return;
            }

            StartLiveRtaMonitorFromUser("ui_toggle_on");
        }

        [RelayCommand]
        private void ResetLiveSplMaxHold()
        {
            // Refreshes right after the reset so the Max Hold box shows the cleared value at once
            // instead of on the next meter update.
            ResetLiveSplMaxHoldInternal();
            RefreshLiveSplMonitorDisplay();
        }

        [RelayCommand]
        private void OpenLiveSplLedFullscreen()
        {
            // Keeps a single LED window. A visible one is brought to the front instead of opening
            // a second window.
            if (_liveSplLedWindow is { IsVisible: true })
            {
                _liveSplLedWindow.Activate();
                return;
            }

            _liveSplLedWindow = new LiveSplLedFullscreenWindow
            {
                DataContext = this
            };
            // Clearing the field on Closed makes the next call create a new window.
            _liveSplLedWindow.Closed += (_, _) => _liveSplLedWindow = null;
            _liveSplLedWindow.Show();
            // Fills the new window's bindings now rather than waiting for the next meter refresh.
            RefreshLiveSplMonitorDisplay();
        }

        [RelayCommand]
        private void OpenPhaseMatchFlyout()
        {
            // Same single-instance pattern as the LED window: activate if visible, otherwise
            // create one bound to this view model.
            if (_phaseMatchFlyoutWindow is { IsVisible: true })
            {
                _phaseMatchFlyoutWindow.Activate();
                return;
            }

            _phaseMatchFlyoutWindow = new PhaseMatchFlyoutWindow
            {
                DataContext = this
            };
            _phaseMatchFlyoutWindow.Closed += (_, _) => _phaseMatchFlyoutWindow = null;
            _phaseMatchFlyoutWindow.Show();
        }

        // ── Điều khiển Live RTA ────────────────────────────────────────────

        internal void StartLiveRtaMonitorFromUser(string source)
        {
            // Logs the routing snapshot and validates routing, then clears the freeze and pause
            // flags. It then takes one of three paths: Noise TF running, where RTA runs as an
            // underlay; measurement busy, where the request is marked and started later; or idle.
            // On a fresh idle request it only sets LiveRtaMonitorRequested, and it calls
            // EnsureLiveRtaPipelineActive itself only when the request was already set.
            if (SelectedMic is null)
            {
                PushToast(Loc.T("LiveRta_Toast_SelectMic"));
                return;
            }

            DiagnosticLog.RtaButton($"clicked=true source={source}");
            DiagnosticLog.LiveRta(
                "[LIVE-RTA] start only " +
                $"userRequested=true source={source}");
            DiagnosticLog.RtaLive($"start requested source={source}");
            // The snapshot may be null; the log then shows generation 0, mode "—" and mic input
            // -1.
            var snap = ResolveAppliedRoutingSnapshot();
            DiagnosticLog.RtaLive(
                $"request_start applyGen={snap?.ApplyGeneration ?? 0} mode={snap?.Mode ?? "—"} " +
                $"micIn={snap?.MicInputChannelIndex ?? -1} driver=\"{SelectedAsioDriverName ?? SelectedMic.DisplayName}\"");
            MainAudioRoutingDiagnostics.LogFeatureRouting("RTA", snap, SelectedAsioDriverName);
            if (!TryValidateMainFeatureRouting("RTA", out _)) return;
            // Cleared before any branch so the chart can show live data again and the monitor is
            // not held paused. Volatile.Write publishes the pause flag to other threads.
            _freezeMeasuredUntilNextMeasure = false;
            Volatile.Write(ref _monitorPauseRequested, 0);

            EnsureAnalysisPlotInitialized();
            // During a Noise TF run, RTA is attached as an underlay to the running pipeline
            // instead of taking over capture.
            if (IsNoiseTfOperatorMode() && (IsMeasuring || IsNoiseTfRunning || IsMeasureRunGateBusy))
            {
                if (!LiveRtaMonitorRequested)
                    LiveRtaMonitorRequested = true;
                EnsureNoiseTfRtaUnderlayPipelineActive(source);
                PushToast("RTA dưới −12 dB — đáp tuyến Noise TF phía trên. Tắt RTA nếu chỉ xem TF.");
                RefreshLiveSplMonitorDisplay();
                return;
            }

            // During a sweep measurement, or while the run gate is busy, only the request is
            // recorded and the pipeline is left alone.
            if (IsMeasuring || IsMeasureRunGateBusy)
            {
                LiveRtaMonitorRequested = true;
                PushToast(
                    "Live RTA sẽ bật đầy đủ sau khi Dừng đo — MIC/SPL vẫn chạy từ capture hiện tại.");
                RefreshLiveSplMonitorDisplay();
                return;
            }

            if (!LiveRtaMonitorRequested)
            {
                LiveRtaMonitorRequested = true;
            }
            else if (!IsMeasuring && !IsMeasureRunGateBusy)
            {
                EnsureLiveRtaPipelineActive(source);
            }

            RefreshLiveSplMonitorDisplay();
        }

        /// <summary>
        /// Thin entry point that starts the pipeline with no guards.
        /// RestoreLiveRtaMonitorRequestedAfterMeasure uses it after a measurement.
        /// </summary>
        internal void ApplyLiveRtaOperatorTurnOn(string source)
        {
            EnsureLiveRtaPipelineActive(source);
        }

        internal void StopLiveRtaMonitorFromUser(string source)
        {
            // The stop request is logged even when nothing is running. Stopping an unrequested
            // monitor is then a no-op.
            DiagnosticLog.LiveRta($"stop requested source={source}");

            if (!LiveRtaMonitorRequested)
                return;

            // Read before the request flag is cleared, because it tells whether RTA was running as
            // an underlay of an active Noise TF capture.
            bool hadSoftParkCapture = IsNoiseTfOperatorMode()
                && (IsMeasuring || IsNoiseTfRunning);

            // Only the request flag is cleared here. The underlay visuals are removed only when
            // RTA was parked on a Noise TF capture.
            LiveRtaMonitorRequested = false;

            if (hadSoftParkCapture)
                StopNoiseTfRtaUnderlayVisuals(source);

            DiagnosticLog.LiveRta($"stopped source={source}");
        }

        internal void ApplyLiveRtaSidebarMonitorChartVisibility(bool visible)
        {
            // When no analysis plot exists, nothing runs, not even the finally block.
            EnsureAnalysisPlotInitialized();
            if (AnalysisPlot is null)
                return;

            try
            {
                // Showing: clears the pause message, unfreezes measured data, applies the SPL
                // chart layout and forces a repaint from the last live frame, so the chart is not
                // blank until the next frame arrives.
                if (visible)
                {
                    ClearRtaDisplayPauseMessage();
                    _freezeMeasuredUntilNextMeasure = false;
                    ApplyLiveRtaSplChartPresentation();
                    NotifyLiveRtaFastDisplayChanged();
                    TryRepaintLiveRtaChartFromLastFrame(force: true);
                    return;
                }

                // Tắt monitor: ẩn + khóa RTA live trước khi restore TF/Sweep đã chụp.
                HideLivePinkRtaFromChart();
                ClearLiveRtaBarCanvasOverlay();
                _freezeMeasuredUntilNextMeasure = true;
                // The frozen capture is restored in this order: a valid sweep, then a valid
                // pink-noise RTA capture when the signal type is pink noise, and otherwise the
                // measured RTA display is cleared.
                if (LastSweepValid)
                {
                    RestoreFrozenSweepMeasurementDisplay();
                }
                else if (IsPinkNoiseSignalType(SelectedSignalType) && LastRtaMeasurementValid)
                {
                    TryRestoreFrozenPinkRtaCaptureOnChart();
                }
                else
                {
                    ClearMeasuredRtaDisplaySnapshot(AnalysisPlot);
                }
            }
            finally
            {
                // Runs on both the show and hide paths. InvalidatePlot(false) redraws without
                // re-reading series data.
                ReapplyAllMeasurementSnapshotOverlays();
                AnalysisPlot.InvalidatePlot(false);
                OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
            }
        }

        private bool ShouldKeepInputMonitorForNonLiveRtaConsumers()
        {
            // Any one of these consumers keeps mic capture alive, whatever the Live RTA request
            // says.
            return ShouldKeepMicCaptureAlive()
                || IsMeasuring
                || IsMeasureRunGateBusy
                || IsPinkRtaLiveDisplayActive()
                || AmbientRtaLiveEnabled
                || IsPinkAmbientMicMonitorDesired()
                || IsCableTestRunning
                || IsCableLoopbackCalibrationRunning;
        }

        /// <summary>
        /// Two checks can veto the release: another consumer still needs the mic, or the mode
        /// policy still wants the input monitor. The release also does nothing when the monitor is
        /// already inactive.
        /// </summary>
        internal void ReleaseInputMonitorIfNoConsumers(string reason)
        {
            if (ShouldKeepInputMonitorForNonLiveRtaConsumers())
            {
                DiagnosticLog.MicConsumer(
                    $"stop_capture=false activeConsumers={FormatActiveMicConsumers()} reason={reason}");
                return;
            }

            if (OperatorMeasurementModePolicy.ShouldRunInputMonitor(
                    _operatorMeasurementMode,
                    LiveRtaMonitorRequested,
                    IsMeasuring,
                    IsPinkNoiseSignalType(SelectedSignalType),
                    IsPinkAmbientMicMonitorDesired()))
            {
                return;
            }

            if (!_inputMonitorActive)
                return;

            DiagnosticLog.LiveRta($"[LiveRTA] releaseMonitor reason={reason}");
            // Teardown order: bump the monitor generation atomically, request a pause, mark the
            // monitor inactive, then stop RTA, capture and playback. The ASIO session is released
            // only after that, followed by a hardware status update.
            Interlocked.Increment(ref _inputMonitorGeneration);
            Volatile.Write(ref _monitorPauseRequested, 1);
            _inputMonitorActive = false;
            StopLiveRta();
            TryStopCaptureSafe();
            TryStopPlaybackSafe();
            ReleaseInputMonitorAsioSession(reason);
            SyncAudioHardwareStatus();
        }

        /// <summary>
        /// Soft park: stop the live monitor capture and playback but keep the ASIO session open.
        /// Use only where production code must stop engines without tearing down the device first.
        /// </summary>
        internal void SoftParkInputMonitorKeepingAsio(string reason)
        {
            // The monitor counts as owning the session if the flag is set or the audio engine is
            // still capturing or playing.
            bool ownsMonitorSession = _inputMonitorActive
                || _audioEngine.IsCapturing
                || _audioEngine.IsPlaying;
            if (!ownsMonitorSession)
            {
                var owner = AudioSessionOwner;
                // When idle, only an RtaLive or NoiseAmbient owner is cleared; any other owner
                // stays.
                if (owner is AudioSessionOwner.RtaLive or AudioSessionOwner.NoiseAmbient)
                    SetAudioSessionOwner(AudioSessionOwner.None, $"soft_park_idle:{reason}");
                return;
            }

            DiagnosticLog.LiveRta($"[LiveRTA] softParkMonitor keepAsio=true reason={reason}");
            Interlocked.Increment(ref _inputMonitorGeneration);
            Volatile.Write(ref _monitorPauseRequested, 1);
            _inputMonitorActive = false;
            // The live mic monitor session is kept while the 1 kHz I/O check runs, because that
            // check may still be reading from it.
            if (!_isIo1kHzCheckRunning)
                _liveMicMonitor.EndSession(reason);
            StopLiveRta();
            TryStopCaptureSafe();
            TryStopPlaybackSafe();
            // Unlike the idle path, this also clears an IoTesting owner.
            // ReleaseInputMonitorAsioSession is not called, so the device stays open.
            if (AudioSessionOwner is AudioSessionOwner.RtaLive
                or AudioSessionOwner.NoiseAmbient
                or AudioSessionOwner.IoTesting)
            {
                SetAudioSessionOwner(AudioSessionOwner.None, $"soft_park:{reason}");
            }

            SyncAudioHardwareStatus();
        }

        internal void NoteLiveRtaMonitorRequestedBeforeMeasure()
        {
            // Must run before a measurement starts so the restore method below knows whether RTA
            // was on.
            _liveRtaMonitorRequestedBeforeMeasure = LiveRtaMonitorRequested;
        }

        internal void RestoreLiveRtaMonitorRequestedAfterMeasure()
        {
            // If RTA was off before the measurement it is forced off afterwards, in any mode.
            if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode)
                && !_liveRtaMonitorRequestedBeforeMeasure)
            {
                LiveRtaMonitorRequested = false;
                return;
            }

            if (!_liveRtaMonitorRequestedBeforeMeasure)
            {
                LiveRtaMonitorRequested = false;
                return;
            }

            // If RTA was on before, the request is set again, but the pipeline is restarted only
            // when no measurement is still running.
            LiveRtaMonitorRequested = true;
            if (IsMeasuring)
                return;

            ApplyLiveRtaOperatorTurnOn("measure_complete_restore");
        }

        internal void InitializeLiveRtaMonitorFromSettings(
            bool startWithLiveMicRta,
            bool ledViewSplOnlyWhenCalibrated)
        {
            // Stores both settings and clears max-hold. Auto-start happens only outside view-model
            // initialization and application startup, so a true startWithLiveMicRta still leaves
            // RTA off during startup.
            StartWithLiveMicRta = startWithLiveMicRta;
            LedViewSplOnlyWhenCalibrated = ledViewSplOnlyWhenCalibrated;
            ResetLiveSplMaxHoldInternal();

            if (startWithLiveMicRta && !_mainViewModelInitializing && !_applicationStartupInProgress)
            {
                // Either pink-noise mode is kept. Any other mode is switched to pink-noise
                // transfer function before entering Live RTA SPL mode.
                if (_operatorMeasurementMode is not OperatorMeasurementMode.PinkNoiseTransferFunction
                    and not OperatorMeasurementMode.PinkNoiseMeasure)
                {
                    SwitchOperatorMeasurementMode(
                        OperatorMeasurementMode.PinkNoiseTransferFunction,
                        "settings_init");
                }

                EnterLiveRtaSplOperatorMode("settings_init");
                return;
            }

            // Default RTA OFF on startup.
            LiveRtaMonitorRequested = false;
        }

        private void ResetLiveSplMaxHoldInternal()
        {
            // Negative infinity stands for "no value". TrackLiveSplLevelsFromMeter replaces a
            // non-finite max-hold with the first plausible reading.
            _liveSplMaxHoldDb = double.NegativeInfinity;
            _liveSplRecentPeakDb = double.NegativeInfinity;
            ResetLiveRtaSpectrumMaxHold();
        }

        internal void RefreshLiveSplMonitorDisplay()
        {
            // Self-healing: when the sidebar monitor should be live but neither the Noise TF
            // pipeline nor the SPL FFT is active, the pipeline is retried at most once per 1500
            // ms. With a last attempt at 10000 ticks, a refresh at 11000 is skipped and one at
            // 11600 retries; 0 means no attempt yet.
            var nowTicks = Environment.TickCount64;
            if (!_reconcilingLiveRtaPipeline
                && IsSidebarLiveRtaMonitorActive()
                && !IsNoiseTfPipelineActive()
                && !IsLiveRtaSplFftActive()
                && !IsMeasuring
                && !IsMeasureRunGateBusy)
            {
                if (nowTicks - _lastLiveRtaReconcileAttemptTicks >= 1500L
                    || _lastLiveRtaReconcileAttemptTicks == 0L)
                {
                    _lastLiveRtaReconcileAttemptTicks = nowTicks;
                    // Guards against nested reconcile attempts if the restart calls back into this
                    // refresh.
                    _reconcilingLiveRtaPipeline = true;
                    try
                    {
                        EnsureLiveRtaPipelineActive("reconcile_stale");
                    }
                    finally
                    {
                        _reconcilingLiveRtaPipeline = false;
                    }
                }
            }

            // All level boxes come from one snapshot, so the current, peak and max-hold texts use
            // the same calibration state.
            var snap = BuildLiveSplDisplaySnapshot();
            LiveRtaCurrentLevelText = LiveSplDisplayHelper.FormatLevelBox(
                snap.CurrentDb,
                snap.IsSplCalibrated);
            LiveRtaPeakLevelText = LiveSplDisplayHelper.FormatLevelBox(
                snap.PeakDb,
                snap.IsSplCalibrated);
            LiveRtaMaxHoldLevelText = LiveSplDisplayHelper.FormatLevelBox(
                snap.MaxHoldDb,
                snap.IsSplCalibrated);
            LiveRtaFeedbackFrequencyText = LiveSplDisplayHelper.FormatFeedbackFrequency(_feedbackWatchPeakHz);
            LiveRtaUnitHintLine = snap.IsSplCalibrated
                ? Loc.T("") // Hard requirement: no secondary Live SPL unit hint beneath the single value.
                : Loc.T("LiveRta_UnitRelativeDb");
            LiveRtaStatusLine = BuildLiveRtaStatusLine(snap);

            // Change notifications are also raised for the computed properties, since nothing else
            // tells bindings their inputs changed.
            OnPropertyChanged(nameof(LiveRtaCurrentLevelText));
            OnPropertyChanged(nameof(LiveRtaPeakLevelText));
            OnPropertyChanged(nameof(LiveRtaMaxHoldLevelText));
            OnPropertyChanged(nameof(LiveRtaFeedbackFrequencyText));
            OnPropertyChanged(nameof(LiveRtaUnitHintLine));
            OnPropertyChanged(nameof(LiveRtaStatusLine));
            OnPropertyChanged(nameof(LiveRtaCalibrationStatusLine));
            OnPropertyChanged(nameof(LiveRtaToggleButtonText));
            OnPropertyChanged(nameof(OperatorMeasureRowLiveRtaButtonText));
            OnPropertyChanged(nameof(IsLiveRtaMonitorRunning));
            OnPropertyChanged(nameof(IsLiveRtaMonitorEnabled));
            OnPropertyChanged(nameof(LiveSplLedSnapshot));
            OnPropertyChanged(nameof(FeedbackWatchWarningLine));
            OnPropertyChanged(nameof(ShowFeedbackWatchWarningLine));
        }

        internal void TrackLiveSplLevelsFromMeter()
        {
            var snap = BuildLiveSplDisplaySnapshot();
            var micReading = _liveMicMonitor.CurrentReading;
            // Non-finite values are logged as "—", and displayUpdate records whether a current
            // level exists.
            DiagnosticLog.SplLive(
                $"micRmsDbfs={(double.IsFinite(micReading.MicRmsDbfs) ? micReading.MicRmsDbfs.ToString("0.0") : "—")} " +
                $"calOffset={SplOffsetDb:0.0} " +
                $"splDb={(double.IsFinite(snap.CurrentDb) ? snap.CurrentDb.ToString("0.0") : "—")} " +
                $"displayUpdate={double.IsFinite(snap.CurrentDb)}");
            if (!double.IsFinite(snap.CurrentDb))
                return;

            // Readings are checked against the SPL plausibility range when calibrated, or the dBFS
            // range otherwise. Implausible values update neither peak nor max-hold.
            if (snap.IsSplCalibrated)
            {
                if (!LiveSplDisplayHelper.IsPlausibleSplDb(snap.CurrentDb))
                    return;
            }
            else if (!LiveSplDisplayHelper.IsPlausibleDbfs(snap.CurrentDb))
                return;

            if (double.IsFinite(snap.PeakDb))
                _liveSplRecentPeakDb = snap.PeakDb;

            // Max-hold only rises. From negative infinity, 72.3 becomes the hold; a later 70.0
            // leaves it at 72.3.
            if (!double.IsFinite(_liveSplMaxHoldDb) || snap.CurrentDb > _liveSplMaxHoldDb)
                _liveSplMaxHoldDb = snap.CurrentDb;
        }

        private bool IsLiveSplMicLevelTrusted()
        {
            var band = MicLiveBand;
            // Levels are trusted only when the mic band is neither NoSignal nor Clip.
            return band != LiveSignalBand.NoSignal && band != LiveSignalBand.Clip;
        }

        private LiveSplDisplayHelper.DisplaySnapshot BuildLiveSplDisplaySnapshot()
        {
            var micDbfs = LiveSplDisplayHelper.SanitizeDbfsForDisplay(_micDbfsEmaUi);
            // The linear peak is converted with 20·log10, floored at 1e-10 (−200 dBFS); a peak of
            // 0.5 gives about −6.02 dBFS. A non-finite or zero peak gives NaN.
            double micPeakDbfs = float.IsFinite(_lastLiveMeterSnapshot.MicPeak) && _lastLiveMeterSnapshot.MicPeak > 0f
                ? LiveSplDisplayHelper.SanitizeDbfsForDisplay(
                    20.0 * Math.Log10(Math.Max(_lastLiveMeterSnapshot.MicPeak, 1e-10)))
                : double.NaN;
            bool calibrated = MicSplCalibrationEnabled;
            // SPL values are NaN unless calibration is on and the mic level is trusted, so a
            // clipped or silent mic shows no SPL number.
            double splDb = calibrated && IsLiveSplMicLevelTrusted()
                ? LiveSplDisplayHelper.ComputeSplFromMicDbfs(micDbfs, SplOffsetDb)
                : double.NaN;
            double peakSplDb = calibrated && IsLiveSplMicLevelTrusted()
                ? LiveSplDisplayHelper.ComputeSplPeakFromMicDbfs(micPeakDbfs, SplOffsetDb)
                : double.NaN;

            return LiveSplDisplayHelper.BuildSnapshot(
                calibrated,
                SplOffsetDb,
                calibrated ? splDb : double.NaN,
                calibrated ? peakSplDb : double.NaN,
                micDbfs,
                micPeakDbfs,
                _liveSplMaxHoldDb,
                ShowFeedbackWatchWarningLine,
                LedViewSplOnlyWhenCalibrated,
                Loc.T("LiveRta_LiveSplTitle"),
                Loc.T("LiveRta_LiveLevelTitle"),
                // Hard requirement: Operator Live SPL displays SPL when mic calibration is enabled.
                // When calibration is OFF, display-only dBFS / dB(level) is allowed.
                Loc.T(""), // Live SPL LED: single dB(SPL) value only; no secondary “Calibrated, measurement…” line.
                Loc.T("LiveRta_UnitRelativeDb"),
                Loc.T("LiveRta_CalibrationRequiredHint"));
        }

        private string BuildLiveRtaStatusLine(LiveSplDisplayHelper.DisplaySnapshot snapshot)
        {
            // Checked in priority order: stopped, measuring, cable test, phase match, then not
            // running yet. While not running, a pending diagnostics message replaces the generic
            // starting text.
            if (!LiveRtaMonitorRequested)
                return Loc.T("LiveRta_Status_Stopped");
            if (IsMeasuring)
                return Loc.T("LiveRta_Status_PausedMeasure");
            if (IsCableTestRunning || IsCableLoopbackCalibrationRunning)
                return Loc.T("LiveRta_Status_PausedCableTest");
            if (IsPhaseMatchBusy || _phaseMatchCaptureTarget != PhaseMatchCaptureTarget.None)
                return Loc.T("LiveRta_Status_PausedPhaseMatch");
            if (!IsLiveRtaMonitorRunning)
            {
                // Surface any pending diagnostics message instead of the generic starting status.
                var recoveryStatus = RtaLiveDiagnostics.UserMessageVi;
                return string.IsNullOrWhiteSpace(recoveryStatus)
                    ? Loc.T("LiveRta_Status_Starting")
                    : recoveryStatus;
            }
            // While running, a diagnostics message outranks the feedback warning, and the warning
            // outranks the plain listening status.
            if (!string.IsNullOrWhiteSpace(RtaLiveDiagnostics.UserMessageVi))
                return RtaLiveDiagnostics.UserMessageVi;
            if (ShowFeedbackWatchWarningLine)
                return FeedbackWatchWarningLine;
            return Loc.T("LiveRta_Status_ListeningMic");
        }

        internal void RefreshLiveRtaLocalizedUi()
        {
            // Re-raises every label property built from Loc.T so bindings read them again, then
            // refreshes the spectrum labels and the full level display.
            OnPropertyChanged(nameof(LiveRtaSplPanelTitle));
            OnPropertyChanged(nameof(LiveRtaToggleButtonText));
            OnPropertyChanged(nameof(OperatorMeasureRowLiveRtaButtonText));
            OnPropertyChanged(nameof(LiveRtaFullScreenLedButtonText));
            OnPropertyChanged(nameof(LiveRtaCurrentLabel));
            OnPropertyChanged(nameof(LiveRtaPeakLabel));
            OnPropertyChanged(nameof(LiveRtaMaxHoldLabel));
            OnPropertyChanged(nameof(LiveRtaResetMaxButtonText));
            OnPropertyChanged(nameof(LiveRtaFeedbackLabel));
            OnPropertyChanged(nameof(OpenPhaseMatchFlyoutButtonText));
            OnPropertyChanged(nameof(LiveRtaCalibrationStatusLine));
            RefreshLiveRtaSpectrumLocalizedUi();
            RefreshLiveSplMonitorDisplay();
        }
    }
}
