/*
 * Operator measurement mode logic for the main view model. It sets the startup mode to the
 * pink-noise transfer function, works out which chart panels, titles and badges to show by passing
 * current state to the policy classes, finishes sweep idle handling on the UI thread, builds the
 * operator status summaries, and runs the setup, export and preferences commands. Nearly every
 * property here is computed on read and has no backing field. So after `_operatorMeasurementMode`,
 * the signal type or the language changes, one of the Notify or Refresh methods must run, or bound
 * views keep showing stale values. `_suppressOperatorModeSwitch` is shared by the two startup
 * methods and is cleared in `finally` blocks.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Raises change notifications for every mode-dependent computed property and runs the
        /// related refresh helpers. Call it after any change to `_operatorMeasurementMode` or the
        /// selected signal type, because the getters only re-evaluate when bindings are told to
        /// re-read them.
        /// </summary>
        private void NotifyOperatorMeasurementModeUi()
        {
            OnPropertyChanged(nameof(OperatorMeasurementModeStatusLine));
            OnPropertyChanged(nameof(OperatorChartSourceLabel));
            OnPropertyChanged(nameof(ShowOperatorPinkRtaPlayButton));
            OnPropertyChanged(nameof(LiveRtaToggleButtonText));
            OnPropertyChanged(nameof(OperatorMeasureRowLiveRtaButtonText));
            OnPropertyChanged(nameof(ShowLiveRtaSpectrumViewControls));
            OnPropertyChanged(nameof(ShowLiveRtaSpectrumViewControlsInSidebar));
            OnPropertyChanged(nameof(ShowLiveRtaSpectrumViewControlsInLeftPanel));
            OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
            OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
            OnPropertyChanged(nameof(ShowRtaChartOctaveSelector));
            RefreshPinkRtaPlayUi();
            RefreshLiveSplMonitorDisplay();
            RefreshMeasurementQualityAdvisor();
            RefreshAnalyzerSweepDelayOverlay();
            RefreshOperatorAutoPanelUi();
            NotifySweepQualityUiChanged();
            // Also covers the chart titles, badges and panel visibility flags raised in
            // NotifyModeSeparationUiChanged, along with its auto-panel and clean-chart refreshes.
            NotifyModeSeparationUiChanged();
            OnPropertyChanged(nameof(ShowOperatorBetaIoCheckPanel));
            OnPropertyChanged(nameof(ShowPinkNoiseStatusLine));
            OnPropertyChanged(nameof(ShowNoiseTfStatusPanel));
            OnPropertyChanged(nameof(ShowOperatorNoiseTfPlayButton));
            OnPropertyChanged(nameof(ShowChartNoiseTfControlPanel));
            OnPropertyChanged(nameof(HideNoiseTfFullSubPresets));
            OnPropertyChanged(nameof(MeasurementSnapshotStripHint));
            OnPropertyChanged(nameof(NoiseTfPhaseHintForRtaMode));
            OnPropertyChanged(nameof(ShowCableTestPanel));
            RefreshRtaChartDisplaySelectors();
            // The Phase Align commands and chart title are enabled only in the noise TF mode.
            NotifyPhaseAlignPreviewUiChanged();
        }

        /// <summary>
        /// Puts the model into pink-noise transfer function mode while settings load. It calls
        /// neither CleanupOperatorMeasurementMode nor StartOperatorMeasurementMode, so nothing is
        /// torn down or started here.
        /// </summary>
        internal void InitializeOperatorMeasurementModeFromSettings(string selectedSignalType)
        {
            // Anything that reads `_suppressOperatorModeSwitch` while the assignments below run
            // sees true. The `finally` block clears it even if a setter throws, so later mode
            // switches are never left suppressed.
            _suppressOperatorModeSwitch = true;
            try
            {
                var noiseTf = OperatorMeasurementMode.PinkNoiseTransferFunction;
                // The backing field is written before the property, so any code that reads
                // `_operatorMeasurementMode` during the property setter already sees the new mode.
                _operatorMeasurementMode = noiseTf;
                SelectedOperatorMeasurementMode = noiseTf;

                // The current SelectedSignalType is tested, not the argument. A value already
                // accepted by IsPinkNoiseSignalType is kept as it is, and any other value is
                // replaced with "Pink noise".
                if (!IsPinkNoiseSignalType(SelectedSignalType))
                {
                    SelectedSignalType = "Pink noise";
                }
            }
            finally
            {
                _suppressOperatorModeSwitch = false;
            }
        }

        /// <summary>One-time default: measured pink noise TF mode at startup (not a persisted operator choice).</summary>
        internal void ActivateStartupOperatorMeasurementMode()
        {
            OperatorMeasurementMode target = OperatorMeasurementMode.PinkNoiseTransferFunction;

            // Cleanup receives the old field value because it runs before the field is
            // overwritten. Swapping these two lines would hand cleanup the target mode instead.
            CleanupOperatorMeasurementMode(_operatorMeasurementMode);
            _operatorMeasurementMode = target;
            // The suppression flag covers only the property assignments and the start call. The
            // excitation sync and notifications below run after it is cleared.
            _suppressOperatorModeSwitch = true;
            try
            {
                SelectedOperatorMeasurementMode = target;
                SelectedSignalType = "Pink noise";
                // "startup_default_tf" is the reason tag passed here and to
                // SyncOperatorExcitationSignalToMode, so both steps carry the same trigger.
                StartOperatorMeasurementMode(target, "startup_default_tf");
            }
            finally
            {
                _suppressOperatorModeSwitch = false;
            }

            SyncOperatorExcitationSignalToMode("startup_default_tf");
            NotifyOperatorMeasurementModeUi();
            NotifySweepQualityUiChanged();
        }

        /// <summary>
        /// Re-evaluated on every read through the separation policy. Its notification is raised in
        /// NotifyModeSeparationUiChanged.
        /// </summary>
        public string AnalysisBottomChartTitle => ResolveAnalysisBottomChartLabel();

        public string AnalysisTopChartTitle
        {
            get
            {
                // Outside noise TF mode the label depends only on the mode. In noise TF mode the
                // phase label is built from NoiseTfDelayState, and the phase-align preview delay
                // in ms is appended to it.
                if (!IsNoiseTfOperatorMode())
                {
                    return NoiseTfChartUiPolicy.ResolveTopChartLabel(_operatorMeasurementMode);
                }

                var baseLabel = NoiseTfPhaseDisplayBuilder.FormatPhaseChartLabel(NoiseTfDelayState);
                return PhaseAlignPreviewPolicy.AppendPreviewToPhaseChartLabel(baseLabel, PhaseAlignPreviewDelayMs);
            }
        }

        /// <summary>
        /// False whenever the live RTA display selectors are shown or the sidebar live RTA monitor
        /// is active. This badge therefore never appears alongside those controls.
        /// </summary>
        public bool ShowAnalysisBottomChartTitleBadge =>
            IsOperatorMode
            && !ShowRtaLiveChartDisplaySelectors
            && !IsSidebarLiveRtaMonitorActive();

        /// <summary>
        /// Requires all three conditions: operator mode, noise TF mode, and a visible phase chart
        /// row.
        /// </summary>
        public bool ShowAnalysisTopChartTitleBadge =>
            IsOperatorMode
            && IsNoiseTfOperatorMode()
            && IsAnalysisPhaseChartRowVisible;

        /// <summary>
        /// A snapshot of seven state flags goes to OperatorModeSeparationPolicy, which makes the
        /// visibility decision. Because the flags are read fresh each time, any change to them
        /// needs the notification raised in NotifyModeSeparationUiChanged.
        /// </summary>
        public bool ShowChartRtaControlPanel =>
            OperatorModeSeparationPolicy.ShouldShowChartRtaControlPanel(
                ShowOperatorChartRightInfoPanels,
                IsSweepResultViewActive(),
                IsSidebarLiveRtaMonitorActive(),
                IsOperatorPinkNoiseMode(),
                IsPinkRtaLiveDisplayActive(),
                PinkRtaPlayActive,
                IsNoiseTfOperatorMode());

        /// <summary>
        /// Same approach as the RTA panel, but the noise TF panel decision takes only four inputs.
        /// </summary>
        public bool ShowChartNoiseTfControlPanel =>
            OperatorModeSeparationPolicy.ShouldShowChartNoiseTfControlPanel(
                ShowOperatorChartRightInfoPanels,
                IsSweepResultViewActive(),
                IsNoiseTfOperatorMode(),
                IsSidebarLiveRtaMonitorActive());

        /// <summary>
        /// The sweep measurement panel depends on whether the last sweep result is valid, not on
        /// the current mode.
        /// </summary>
        public bool ShowChartSweepMeasurementPanel =>
            OperatorModeSeparationPolicy.ShouldShowChartSweepMeasurementPanel(
                ShowOperatorChartRightInfoPanels,
                LastSweepValid,
                IsSidebarLiveRtaMonitorActive());

        /// <summary>
        /// Tests the backing field, not SelectedOperatorMeasurementMode, so it reflects the mode
        /// that was actually started.
        /// </summary>
        internal bool IsOperatorSweepMode() =>
            _operatorMeasurementMode == OperatorMeasurementMode.Sweep;

        /// <summary>
        /// The last argument compares SelectedSignalType to "Sweep" ignoring case, so "sweep" or
        /// "SWEEP" also counts as sweep signal selection.
        /// </summary>
        internal bool IsSweepResultViewActive() =>
            OperatorModeSeparationPolicy.IsSweepResultViewActive(
                _operatorMeasurementMode,
                LastSweepValid,
                IsMeasuring,
                IsMeasureRunGateBusy,
                string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase));

        internal string ResolveAnalysisBottomChartLabel() =>
            OperatorModeSeparationPolicy.ResolveBottomChartLabel(
                _operatorMeasurementMode,
                IsSidebarLiveRtaMonitorActive(),
                IsPinkRtaLiveDisplayActive());

        /// <summary>
        /// Returns true only when three things hold: sweep mode or a "Sweep" signal type is active,
        /// no measurement is running, and the reason does not contain "pink stop" in any case. For
        /// example, reason "auto pink stop" gives false, and reason "measure done" in idle sweep
        /// mode gives true. If the first two checks pass, the reason must not be null.
        /// </summary>
        private bool ShouldFinalizeSweepIdleAfterMeasure(string reason)
        {
            if (!IsOperatorSweepMode()
                && !string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (IsMeasuring)
            {
                return false;
            }

            // Reasons mentioning a pink stop are excluded, so stopping pink noise never triggers
            // sweep idle finalization.
            if (reason.Contains("pink stop", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The conditions are checked on the calling thread when this is called, not when queued
        /// work later runs on the UI thread.
        /// </summary>
        internal void FinalizeSweepIdleAfterMeasure(string reason)
        {
            if (!ShouldFinalizeSweepIdleAfterMeasure(reason))
            {
                return;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF application (null dispatcher) or when already on the UI thread, the core
            // work runs synchronously here.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                FinalizeSweepIdleAfterMeasureCore();
                return;
            }

            // BeginInvoke queues the work asynchronously, so a background caller does not wait.
            // Send is the highest dispatcher priority, so it runs ahead of other pending UI work.
            dispatcher.BeginInvoke(
                new Action(FinalizeSweepIdleAfterMeasureCore),
                System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Only acts while the sweep result view is active. It first strips the live RTA traces,
        /// the bar overlay and the live chart styling, then restores the frozen sweep display.
        /// Manual EQ overlays and legends are refreshed after the sweep data is back on the plots.
        /// </summary>
        internal void RestoreSweepResultChartView()
        {
            if (!IsSweepResultViewActive())
            {
                return;
            }

            HideLivePinkRtaFromChart();
            ClearLiveRtaBarCanvasOverlay();
            if (AnalysisPlot != null)
            {
                // `active: false` turns the live RTA chart styling off so the frozen sweep is
                // drawn with normal chart styling.
                AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(AnalysisPlot, active: false);
            }

            RestoreFrozenSweepMeasurementDisplay();
            // ManualEq may be null, and then the overlay refresh is skipped without error.
            ManualEq?.RefreshAllOverlays();
            if (AnalysisPlot != null)
            {
                AnalysisPlotFactory.ApplyManualEqPredictedLegendState(AnalysisPlot);
            }

            if (AnalysisPhasePlot != null)
            {
                AnalysisPhaseLegendHelper.RefreshSingleItemLegend(AnalysisPhasePlot);
            }
        }

        /// <summary>
        /// Writes three diagnostic lines per call: the mode, live RTA state and trigger; the mode
        /// and bottom chart label; and the mic and ref sidebar meter statuses. All three use the
        /// same log label for the mode.
        /// </summary>
        internal void LogModeSeparationDiagnostics(string trigger)
        {
            var liveActive = IsSidebarLiveRtaMonitorActive();
            var bottomLabel = ResolveAnalysisBottomChartLabel();
            // Both meters use the same idle-after-sweep flag, so the two can only differ by their
            // own band.
            var micStatus = ResolveSidebarMeterStatusLabel(MicLiveBand, IsLiveMeterIdleAfterSweep);
            var refStatus = ResolveSidebarMeterStatusLabel(RefLiveBand, IsLiveMeterIdleAfterSweep);

            DiagnosticLog.Measure(
                $"[MODE] current={OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode)} " +
                $"liveRtaActive={liveActive} trigger={trigger}");
            DiagnosticLog.Measure(
                $"[CHART] mode={OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode)} bottomChart={bottomLabel}");
            DiagnosticLog.MainMeter(
                $"[SIDEBAR-METER] mode={OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode)} " +
                $"micStatus={micStatus} refStatus={refStatus}");
        }

        /// <summary>
        /// "Idle" is returned only when idle after a sweep and the band is NoSignal. Any other band
        /// is still reported, so Clip while idle gives "Clip". NoSignal when not idle gives
        /// "Missing".
        /// </summary>
        private static string ResolveSidebarMeterStatusLabel(LiveSignalBand band, bool idleAfterSweep)
        {
            if (idleAfterSweep
                && band == LiveSignalBand.NoSignal)
            {
                return "Idle";
            }

            // The default arm returns "Off" for any band value not listed, including values cast
            // from undefined integers.
            return band switch
            {
                LiveSignalBand.Good => "OK",
                LiveSignalBand.High => "Hot",
                LiveSignalBand.Clip => "Clip",
                LiveSignalBand.Low => "Low",
                LiveSignalBand.NoSignal => "Missing",
                _ => "Off",
            };
        }

        /// <summary>
        /// Raises notifications for chart titles, title badges, chart-side panels, RTA corner
        /// controls and live RTA button texts. It then refreshes the auto panel and the clean chart
        /// status, which read some of these same values.
        /// </summary>
        internal void NotifyModeSeparationUiChanged()
        {
            OnPropertyChanged(nameof(AnalysisBottomChartTitle));
            OnPropertyChanged(nameof(AnalysisTopChartTitle));
            OnPropertyChanged(nameof(ShowAnalysisBottomChartTitleBadge));
            OnPropertyChanged(nameof(ShowAnalysisTopChartTitleBadge));
            OnPropertyChanged(nameof(ShowChartRtaControlPanel));
            OnPropertyChanged(nameof(ShowChartNoiseTfControlPanel));
            OnPropertyChanged(nameof(ShowChartNoiseTfQuickGuidePanel));
            OnPropertyChanged(nameof(ShowChartNoiseTfBasicResultPanel));
            OnPropertyChanged(nameof(ShowChartSweepMeasurementPanel));
            OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
            OnPropertyChanged(nameof(OperatorChartSourceLabel));
            OnPropertyChanged(nameof(ShowRtaLiveChartDisplaySelectors));
            OnPropertyChanged(nameof(ShowRtaChartCornerControls));
            OnPropertyChanged(nameof(ShowRtaChartCornerControlsOnPlot));
            OnPropertyChanged(nameof(LiveRtaToggleButtonText));
            OnPropertyChanged(nameof(OperatorMeasureRowLiveRtaButtonText));
            OnPropertyChanged(nameof(ShowLiveRtaSpectrumViewControlsInLeftPanel));
            RefreshOperatorAutoPanelUi();
            RefreshOperatorCleanChartStatus();
        }

        /// <summary>
        /// Fixed text that does not go through Loc.T, so RefreshOperatorSidebarLocalizedUi does not
        /// affect it. The example converts time to distance using a sound speed of about 343 m/s:
        /// 0.00636 s × 343 m/s ≈ 2.18 m.
        /// </summary>
        public string OperatorLoopbackDelayTooltip =>
            "Loopback / measured delay in ms. DALVEVO OUT / DSP path: often 100–2100 ms (electronic routing, not speaker distance). " +
            "Acoustic speaker: typically 1–50 ms (e.g. 6.36 ms ≈ 2.18 m). Values are milliseconds — internal alignment uses samples separately.";

        public string OperatorFindInsertDelayTooltip =>
            "Find delay from captured REF↔MIC IR, then insert for phase display. Delay is in milliseconds (ms), not sample indices. " +
            "Large values (100–2100 ms) are DALVEVO OUT / DSP path delay; acoustic speaker delay is usually 1–50 ms.";

        public string OperatorDelayCorrelationTooltip =>
            "|r| 0.55: acoustic display / polarity min · 0.70: Insert Delay / FIR workflow · 0.75: trusted TF/DSP · 0.90: high trust. Official FIR still requires Verify After.";

        public string OperatorDelayTypesGuideLine =>
            "Delay values are in ms (not samples). DALVEVO OUT/DSP path: 100–2100 ms (electronic routing). Acoustic speaker: typically 1–50 ms (e.g. 6.36 ms ≈ 2.18 m).";

        /// <summary>
        /// Built by the guide text helper on every read rather than stored.
        /// </summary>
        public string OperatorCorrelationThresholdTooltip =>
            MeasurementOperatorGuideText.FormatCorrelationThresholdReportSection();

        /// <summary>
        /// Falls back to "Smart Auto" when no sweep test mode item is selected, that is, when the
        /// item is null.
        /// </summary>
        public string OperatorMeasurementModeTitle =>
            SelectedSweepTestMeasurementModeItem?.DisplayName ?? "Smart Auto";

        /// <summary>
        /// SmartAuto shows fixed text. Every other mode shows SweepTestMeasurementModeHint.
        /// </summary>
        public string OperatorMeasurementModeSubtitle
        {
            get
            {
                if (SelectedSweepTestMeasurementMode != SweepTestMeasurementMode.SmartAuto)
                {
                    return SweepTestMeasurementModeHint;
                }

                return "Auto Phase + Auto FIR";
            }
        }

        /// <summary>
        /// Fixed display text. It states the chart range and the sweep range separately because the
        /// two differ at the low end (31.5 Hz and 20 Hz).
        /// </summary>
        public string OperatorAnalysisFreqRangeDisplay =>
            "Chart 31.5 Hz – 20 kHz · Sweep 20 Hz – 20 kHz";

        public string PhaseRegionSweepBandHint => PhaseRegionSweepBandHintText;

        /// <summary>
        /// Layout defaults are applied first, so the status refresh that follows runs against the
        /// default inspector layout.
        /// </summary>
        internal void EnableOperatorModeUi()
        {
            ApplyOperatorInspectorLayoutDefaults();
            RefreshOperatorModeUi();
        }

        /// <summary>
        /// Recomputes the operator status summaries from the current I/O and measurement state.
        /// OperatorNeedsIoSetup must be computed first, because the device and routing builders
        /// both take it as input. Each status is stored as a Kind/Value pair, and the title,
        /// subtitle and compact views are refreshed at the end.
        /// </summary>
        internal void RefreshOperatorModeUi()
        {
            // Null, empty and whitespace-only device IDs all count as not selected.
            var routingSelected = !string.IsNullOrWhiteSpace(SelectedOutputDeviceId);
            var micSelected = !string.IsNullOrWhiteSpace(SelectedMicDeviceId);
            var asioListed = AsioDriverNames.Count > 0;
            var channelValidationWarning = ShowAsioChannelMapValidationWarning;
            var audioBackendUnavailableWarning = ShowAsioInitFailureWarning;

            OperatorNeedsIoSetup = OperatorStatusHelper.NeedsIoSetup(
                IsStandardWasapiMeasurementSetup,
                IsSmaartAsioMeasurementSetup,
                routingSelected,
                micSelected,
                asioListed,
                channelValidationWarning,
                audioBackendUnavailableWarning,
                HeaderIoHealth);

            var device = OperatorStatusHelper.BuildDeviceStatus(
                OperatorNeedsIoSetup,
                HeaderIoHealth,
                IsAudioBackendPendingRestart);
            OperatorDeviceStatusKind = device.Kind;
            OperatorDeviceStatusValue = device.Value;

            var routing = OperatorStatusHelper.BuildRoutingStatus(
                OperatorNeedsIoSetup,
                channelValidationWarning,
                audioBackendUnavailableWarning,
                ShowSafeShellExternalRefWarning);
            OperatorRoutingStatusKind = routing.Kind;
            OperatorRoutingStatusValue = routing.Value;

            // The idle flag passed in is true only when the meters are idle after a sweep and that
            // sweep is valid. An invalid sweep is treated as not idle.
            var levels = OperatorStatusHelper.BuildLevelsStatus(
                RefLivePeakClip,
                MicLivePeakClip,
                RefLiveMeterHot,
                MicLiveMeterHot,
                IsLiveMeterIdleAfterSweep && LastSweepValid,
                _lastMeasurementQualitySnapshot);
            OperatorLevelsStatusKind = levels.Kind;
            OperatorLevelsStatusValue = levels.Value;

            // Combines the electrical loopback total delay from the readiness state with the last
            // sweep delay text.
            OperatorLoopbackDelayLine = OperatorStatusHelper.FormatLoopbackDelayLine(
                ReadinessState.ElectricalLoopback.TotalDelayMs,
                LastSweepDelayMsText);

            RefreshSweepPolarityVisualCard();

            var polarityTrust = PolarityPhaseTrustDisplayHelper.ResolveChartStatusForQuality(
                _lastMeasurementQualitySnapshot.Kind);
            // A polarity trust text wins if it has at least one character. A null or empty result
            // falls through to the quality-based overlay status.
            OperatorChartOverlayStatus = polarityTrust is { Length: > 0 }
                ? polarityTrust
                : LastMeasurementQualityDisplayHelper.ResolveChartOverlayStatus(
                    IsMeasuring,
                    LastSweepValid,
                    _lastMeasurementQualitySnapshot);

            RefreshOperatorCompactIoDisplay();
            // Title and subtitle depend on the sweep test mode selection, so they are re-raised on
            // every refresh.
            OnPropertyChanged(nameof(OperatorMeasurementModeTitle));
            OnPropertyChanged(nameof(OperatorMeasurementModeSubtitle));
            RefreshOperatorCompactStatusLine();
            RefreshOperatorCleanUi();
            NotifyOperatorAutoToolsStateChanged();
        }

        [RelayCommand]
        private void OpenAdvancedSetup()
        {
            IsAdvancedSetupOpen = true;
            if (IsOperatorDelayFinderOpen)
            {
                IsDelayFinderAdvancedOpen = true;
            }

            RequestRefreshAudioDevices(false);
            RefreshOperatorCompactIoDisplay();
            RefreshTechnicianDelayOverrideUi();
        }

        [RelayCommand]
        private void CloseAdvancedSetup()
        {
            IsAdvancedSetupOpen = false;
        }

        [RelayCommand]
        private void OperatorExportPeq()
        {
            if (!TryGuardBetaPeqExport(nameof(OperatorExportPeq)))
            {
                return;
            }

            var exportBlocked = OperatorExportGuard.GetPeqExportBlockedMessage(HasSuggestedEqBands, OperatorExportFormatIndex);
            if (exportBlocked != null)
            {
                PushToast(exportBlocked);
                StatusMessage = exportBlocked;
                return;
            }

            OperatorExport();
        }

        [RelayCommand]
        private void OperatorExport()
        {
            switch (OperatorExportFormatIndex)
            {
                case 0:
                    ExportDalvevoDspPresetCommand.Execute(null);
                    break;
                case 1:
                    ExportCopyTextCommand.Execute(null);
                    break;
                case 2:
                    // The returned task is discarded, so this method returns before the CSV or
                    // JSON export finishes.
                    _ = ExportCsvCommand.ExecuteAsync(null);
                    break;
                case 3:
                    _ = ExportJsonCommand.ExecuteAsync(null);
                    break;
                default:
                    OpenExportCenterCommand.Execute(null);
                    break;
            }
        }

        [RelayCommand]
        private void OpenAppPreferences()
        {
            var owner = System.Windows.Application.Current?.MainWindow;
            var dialog = new SettingsWindow
            {
                Owner = owner,
                DataContext = owner?.DataContext
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Each label is looked up through Loc.T on every read, so after a language change
        /// RefreshOperatorSidebarLocalizedUi must raise notifications before the views show the new
        /// text.
        /// </summary>
        public string OperatorSectionTitle => Loc.T("Operator_SectionOperator");
        public string OperatorQuickPresetTitle => Loc.T("Operator_QuickPreset");
        public string OperatorSplMicInfoTitle => Loc.T("Operator_SplMicInfo");
        public string OperatorToolsTitle => Loc.T("Operator_Tools");
        public string OperatorResetButtonText => Loc.T("Operator_Reset");
        public string OperatorSettingsButtonText => Loc.T("Operator_Settings");
        public string OperatorExportButtonText => Loc.T("Operator_Export");
        public string OperatorOpenButtonText => Loc.T("Operator_Open");
        public string OperatorExportGalbevelMeasureMenuText => Loc.T("GalbevelMeasure_ExportMenu");
        public string OperatorOpenGalbevelMeasureMenuText => Loc.T("GalbevelMeasure_OpenMenu");
        public string OperatorGalbevelMeasureInfoMenuText => Loc.T("GalbevelMeasure_InfoMenu");
        public string OperatorGalbevelMeasureAttachmentsMenuText => Loc.T("GalbevelMeasure_AttachmentsMenu");
        public string OperatorSaveGalbevelAnalysisMenuText => Loc.T("GalbevelMeasure_SaveRevisionMenu");
        public string OperatorExitOfflineMenuText => Loc.T("GalbevelMeasure_ExitOfflineMenu");
        public string OperatorExportScreenPngMenuText => Loc.T("GalbevelMeasure_ExportScreenPng");
        public string OperatorExportChartsPngMenuText => Loc.T("GalbevelMeasure_ExportChartsPng");
        public string OperatorExportCenterMenuText => Loc.T("Operator_ExportCenter");
        public string OperatorExportCopyPeqMenuText => Loc.T("Operator_ExportCopyPeq");
        public string OperatorExportCsvMenuText => Loc.T("Operator_ExportCsv");
        public string OperatorExportJsonMenuText => Loc.T("Operator_ExportJson");
        public string OperatorExportChartPngMenuText => Loc.T("Operator_ExportChartPng");
        public string OperatorExportHtmlReportMenuText => Loc.T("Operator_ExportHtmlReport");
        public string OperatorExportSweepSmaartV9SafeMenuText => Loc.T("Operator_ExportSweepSmaartV9Safe");
        public string OperatorExportSweepSmaartMenuText => Loc.T("Operator_ExportSweepSmaart");
        public string OperatorExportSweepSmaartFullResolutionMenuText => Loc.T("Operator_ExportSweepSmaartFullResolution");
        public string OperatorExportSweepSmaartCleanMenuText => Loc.T("Operator_ExportSweepSmaartClean");
        public string OperatorExportSweepCsvMenuText => Loc.T("Operator_ExportSweepCsv");
        public string OperatorExportSweepFrdMenuText => Loc.T("Operator_ExportSweepFrd");
        public string OperatorExportSweepGalbevelJsonMenuText => Loc.T("Operator_ExportSweepGalbevelJson");
        public string OperatorMeasureButtonTooltip => Loc.T("Operator_MeasureTooltip");
        public string OperatorMeasurementModeTooltip => Loc.T("Operator_MeasurementModeTooltip");
        public string ChartPanelMeasurementTitle => Loc.T("ChartPanel_Measurement");
        public string ChartPanelDelayLabel => Loc.T("ChartPanel_Delay");
        public string ChartPanelDistanceLabel => Loc.T("ChartPanel_Distance");
        public string ChartPanelQualityLabel => Loc.T("ChartPanel_Quality");
        public string ChartPanelPolarityLabel => Loc.T("ChartPanel_Polarity");
        public string ChartPanelCorrelationLabel => Loc.T("ChartPanel_Correlation");
        public string ChartPanelRtaControlTitle => Loc.T("ChartPanel_RtaControl");
        public string ChartPanelNoiseTfControlTitle => "ĐIỀU KHIỂN NOISE TF";
        public string ChartPanelReadyPlaceholderText => Loc.T("ChartPanel_ReadyPlaceholder");

        /// <summary>
        /// Re-raises notifications for the localized sidebar, menu and chart panel labels, and for
        /// the offline analysis banner and attachment state shown beside them. It then rebuilds the
        /// option label lists and refreshes the auto panel and clean chart status so their text
        /// matches the new language.
        /// </summary>
        internal void RefreshOperatorSidebarLocalizedUi()
        {
            OnPropertyChanged(nameof(OperatorSectionTitle));
            OnPropertyChanged(nameof(OperatorQuickPresetTitle));
            OnPropertyChanged(nameof(OperatorSplMicInfoTitle));
            OnPropertyChanged(nameof(OperatorToolsTitle));
            OnPropertyChanged(nameof(OperatorResetButtonText));
            OnPropertyChanged(nameof(OperatorSettingsButtonText));
            OnPropertyChanged(nameof(OperatorExportButtonText));
            OnPropertyChanged(nameof(OperatorOpenButtonText));
            OnPropertyChanged(nameof(OperatorExportGalbevelMeasureMenuText));
            OnPropertyChanged(nameof(OperatorOpenGalbevelMeasureMenuText));
            OnPropertyChanged(nameof(OperatorGalbevelMeasureInfoMenuText));
            OnPropertyChanged(nameof(OperatorGalbevelMeasureAttachmentsMenuText));
            OnPropertyChanged(nameof(OperatorSaveGalbevelAnalysisMenuText));
            OnPropertyChanged(nameof(OperatorExitOfflineMenuText));
            OnPropertyChanged(nameof(OperatorExportScreenPngMenuText));
            OnPropertyChanged(nameof(OperatorExportChartsPngMenuText));
            OnPropertyChanged(nameof(OperatorExportCenterMenuText));
            OnPropertyChanged(nameof(ShowOfflineAnalysisBanner));
            OnPropertyChanged(nameof(HasOfflineMeasurementAttachments));
            OnPropertyChanged(nameof(OfflineAttachmentImageCount));
            OnPropertyChanged(nameof(OfflineAttachmentsButtonText));
            OnPropertyChanged(nameof(OfflineAnalysisHeaderText));
            OnPropertyChanged(nameof(OfflineAnalysisBannerText));
            OnPropertyChanged(nameof(IsOfflineMeasurementSession));
            OnPropertyChanged(nameof(OperatorExportCopyPeqMenuText));
            OnPropertyChanged(nameof(OperatorExportCsvMenuText));
            OnPropertyChanged(nameof(OperatorExportJsonMenuText));
            OnPropertyChanged(nameof(OperatorExportChartPngMenuText));
            OnPropertyChanged(nameof(OperatorExportHtmlReportMenuText));
            OnPropertyChanged(nameof(OperatorExportSweepSmaartV9SafeMenuText));
            OnPropertyChanged(nameof(OperatorExportSweepSmaartMenuText));
            OnPropertyChanged(nameof(OperatorExportSweepSmaartCleanMenuText));
            OnPropertyChanged(nameof(OperatorExportSweepCsvMenuText));
            OnPropertyChanged(nameof(OperatorExportSweepFrdMenuText));
            OnPropertyChanged(nameof(OperatorExportSweepGalbevelJsonMenuText));
            OnPropertyChanged(nameof(OperatorMeasureButtonTooltip));
            OnPropertyChanged(nameof(OperatorMeasurementModeTooltip));
            OnPropertyChanged(nameof(ExportButtonTooltip));
            OnPropertyChanged(nameof(ResetButtonTooltip));
            OnPropertyChanged(nameof(ChartPanelMeasurementTitle));
            OnPropertyChanged(nameof(ChartPanelDelayLabel));
            OnPropertyChanged(nameof(ChartPanelDistanceLabel));
            OnPropertyChanged(nameof(ChartPanelQualityLabel));
            OnPropertyChanged(nameof(ChartPanelPolarityLabel));
            OnPropertyChanged(nameof(ChartPanelCorrelationLabel));
            OnPropertyChanged(nameof(ChartPanelRtaControlTitle));
            OnPropertyChanged(nameof(ChartPanelNoiseTfControlTitle));
            OnPropertyChanged(nameof(ChartPanelNoiseTfQuickGuideTitle));
            OnPropertyChanged(nameof(ChartPanelNoiseTfBasicResultTitle));
            OnPropertyChanged(nameof(NoiseTfBasicTimeLabel));
            OnPropertyChanged(nameof(NoiseTfBasicDistanceLabel));
            OnPropertyChanged(nameof(NoiseTfBasicConfidenceLabel));
            OnPropertyChanged(nameof(NoiseTfBasicConfidenceText));
            OnPropertyChanged(nameof(NoiseTfBasicResultNote));
            OnPropertyChanged(nameof(ChartPanelReadyPlaceholderText));
            OnPropertyChanged(nameof(ChartDelayPanelShortNoteText));
            OnPropertyChanged(nameof(ChartDelayPanelQualityText));
            OnPropertyChanged(nameof(ChartDelayPanelPolarityText));
            // The option labels are rebuilt rather than notified because they live in option
            // items, not in computed properties of this class.
            RefreshOperatorMeasurementModeOptionLabels();
            RefreshSweepQualityOptionLabels();
            RefreshOperatorAutoPanelUi();
            RefreshOperatorCleanChartStatus();
        }
    }
}
