/*
 * Reacts to changes of the view model's observable properties through the partial On...Changed
 * hooks, which the toolkit's generated setters call after a stored value changes. Most handlers
 * raise notifications for dependent properties, refresh command availability, or schedule
 * persistence of user settings unless an initialization, settings-apply or suppression flag is
 * set. Several handlers clamp or normalize the incoming value, assign the corrected value back and
 * return, so the re-entered handler does the work once with the valid value. Enum and string
 * option pairs mirror each other, and the live RTA request handler coordinates mic capture
 * consumers, timers and the NoiseTf underlay.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.LinearAlgebra;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.Asio;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        partial void OnIsSuggestEqBusyChanged(bool value)
        {
            // The suggest command's CanExecute depends on the busy flag, so bound buttons re-query
            // it here; without this a button could stay disabled after the work ends.
            SuggestEqCommand.NotifyCanExecuteChanged();
        }

        partial void OnSelectedDelayLockModeItemChanged(DelayLockModeUiItem? value)
        {
            // Raised before the insert guard so the manual-input visibility stays correct even
            // while an operator delay insert changes the selection.
            OnPropertyChanged(nameof(IsManualDelayLockVisible));
            // While an operator delay insert is in progress the rest is skipped, so the smart lock
            // and manual text are not cleared mid-insert.
            if (_operatorDelayInsertInProgress)
            {
                return;
            }

            // A null item also takes this branch and the next one, since null?.Mode is never equal
            // to an enum value; clearing the selection therefore drops both the smart lock and the
            // manual input.
            if (value?.Mode != DelayLockMode.SmartAuto)
            {
                ClearSmartDelayLock();
            }

            if (value?.Mode != DelayLockMode.Manual)
            {
                ManualDelayMsInput = string.Empty;
            }

            RefreshPhaseRegionAnalysis();
            // The phase label is rebuilt only when a sweep result exists to read from.
            if (_lastSweepMeasurementResult != null)
            {
                RefreshPhaseDisplayLabel(_lastSweepMeasurementResult);
            }

            RefreshAdvancedDelayLockUi();
            RequestPhaseToolsUiRefresh(immediate: true);
        }

        partial void OnManualDelayMsInputChanged(string value)
        {
            RefreshAdvancedDelayLockUi();
        }

        partial void OnStrongLabPhaseCorrectionEnabledChanged(bool value)
        {
            // The cached zero-phase FIR plan is dropped first so the effect UI notified next does
            // not describe a plan built under the previous setting.
            InvalidatePhaseZeroFirPlanCache();
            NotifyFirPhaseEffectUiChanged();
        }

        partial void OnEnableImpulseAnalysisPanelChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowImpulseAnalysisUi));
            // This three-flag guard recurs throughout: persistence is scheduled only for user
            // edits, not while the view model initializes, settings are being applied, or
            // persistence is suppressed.
            if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            {
                SchedulePersistUserAppSettings();
            }

            // Turning the panel off also closes an open impulse analysis window; turning it on
            // does not open one.
            if (!value)
            {
                CloseImpulseAnalysisWindow();
            }
        }

        partial void OnSelectedLiveRtaSpectrumViewChanged(LiveRtaSpectrumViewKind value)
        {
            // Outside live RTA operator mode the view change is ignored, including the chart style
            // and overlay updates below.
            if (!IsOperatorLiveRtaMode())
            {
                return;
            }

            // Bar geometry is invalidated before the chart style changes so the next bar render
            // rebuilds it for the new view.
            InvalidateLiveRtaBarGeometry();
            SelectedRtaChartDisplayStyle = LiveRtaSpectrumViewHelper.ToChartDisplayStyle(value);
            OnPropertyChanged(nameof(ShowLiveRtaBarCanvasOverlay));
            // Only the bar view uses the canvas overlay, so any other view clears what is drawn
            // there.
            if (value != LiveRtaSpectrumViewKind.Bar)
            {
                ClearLiveRtaBarCanvasOverlay();
            }

            RefreshLiveRtaOperatorStatusMessage();
        }

        partial void OnSelectedLiveRtaSpectrumBandChanged(RtaDisplayResolution value)
        {
            // The label and chart octave sync run before the guard, so they also follow when the
            // band is changed by octave syncing itself.
            OnPropertyChanged(nameof(LiveRtaSpectrumSelectedBandDisplayLabel));
            SyncChartOctaveFromLiveRtaSpectrumBand(value);
            // When the change comes from octave resolution syncing, the flag stops the processor
            // reset and pink-noise redisplay below from running.
            if (_syncingLiveRtaOctaveResolution)
            {
                return;
            }

            // During active live monitoring the spectrum processor is reset and the method
            // returns, so the pink-noise redisplay branch never runs in that case.
            if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
            {
                _liveRtaSpectrumProcessor.Reset();
                InvalidateLiveRtaBarGeometry();
                RefreshLiveRtaOperatorStatusMessage();
                return;
            }

            // Otherwise the octave display is reapplied at once when pink noise is selected, the
            // operator is in pink-noise mode, or the measured series comes from an RTA
            // measurement.
            if (IsPinkNoiseSignalType(SelectedSignalType) || IsOperatorPinkNoiseMode()
                || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured)
            {
                ApplyPinkRtaOctaveDisplayImmediate();
            }
        }

        partial void OnSelectedLiveRtaSpectrumAverageChanged(int value)
        {
            // Only an average change made while live monitoring is running, and not under the
            // default-apply suppression, counts as the user's override for this session.
            if (!_suppressLiveRtaAverageDefaultApply && IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
            {
                _liveRtaAverageSessionUserOverride = true;
            }

            // The band cache is reset on every average change, whether or not the override was
            // recorded.
            _liveRtaSpectrumProcessor.BandCache.Reset();
            RefreshLiveRtaOperatorStatusMessage();
        }

        partial void OnLiveRtaSpectrumPeakHoldEnabledChanged(bool value)
        {
            // Only switching peak hold off resets the processor; switching it on keeps existing
            // state.
            if (!value)
            {
                _liveRtaSpectrumProcessor.Reset();
            }
        }

        partial void OnLiveRtaSpectrumMaxHoldEnabledChanged(bool value)
        {
            if (!value)
            {
                ResetLiveRtaSpectrumMaxHold();
            }
        }

        partial void OnLiveRtaMonitorRequestedChanged(bool value)
        {
            // Live RTA cannot start in sweep mode: the request is turned back off under the
            // suppression flag, so the re-entered call with false returns early at the check below
            // without releasing capture consumers.
            if (value && IsOperatorSweepMode())
            {
                _suppressOperatorModeSwitch = true;
                try
                {
                    LiveRtaMonitorRequested = false;
                }
                finally
                {
                    // The flag is cleared in finally so a failing setter cannot leave later mode
                    // switches and request changes suppressed.
                    _suppressOperatorModeSwitch = false;
                }

                DiagnosticLog.Measure("[LIVE-RTA] blocked_in_sweep — use Live RTA / SPL mode to listen");
                return;
            }

            if (_suppressOperatorModeSwitch)
            {
                return;
            }

            if (value)
            {
                // The capture consumer is registered first in every path, including when measuring
                // blocks the turn-on, so the device stays claimed for this request.
                AddMicCaptureConsumer(MicCaptureConsumer.LiveRta | MicCaptureConsumer.Spl, "request_changed_on");
                _freezeMeasuredUntilNextMeasure = false;
                // The pause request is cleared with a volatile write so other threads reading the
                // flag see the change.
                Volatile.Write(ref _monitorPauseRequested, 0);
                // The NoiseTf underlay is started when eligible or when a NoiseTf measurement or
                // run is active; otherwise normal live RTA starts only when no measurement runs
                // and the run gate is free.
                if (IsNoiseTfRtaUnderlayEligible()
                    || (IsNoiseTfOperatorMode() && (IsMeasuring || IsNoiseTfRunning)))
                {
                    EnsureNoiseTfRtaUnderlayPipelineActive("request_changed_on");
                }
                else if (!IsMeasuring && !IsMeasureRunGateBusy)
                {
                    ApplyLiveRtaOperatorTurnOn("request_changed_on");
                }
            }
            else
            {
                RemoveMicCaptureConsumer(MicCaptureConsumer.LiveRta | MicCaptureConsumer.Spl, "request_changed_off");
                DiagnosticLog.LiveRta("stop requested");
                // While NoiseTf is measuring or running, only the underlay visuals stop, leaving
                // the shared capture and timers to that pipeline.
                if (IsNoiseTfOperatorMode() && (IsMeasuring || IsNoiseTfRunning))
                {
                    StopNoiseTfRtaUnderlayVisuals("request_changed_off");
                }
                else
                {
                    StopStartupMicRtaMonitor("request_changed_off");
                    // The RTA timer is stopped only when no other consumer still needs it; the
                    // capture device is released below under the same rule.
                    if (!HasActiveRtaTimerConsumer())
                    {
                        StopLiveRta();
                    }
                    // After the timer check the sidebar chart is hidden, and the input monitor is
                    // released only if no registered consumer remains.
                    ApplyLiveRtaSidebarMonitorChartVisibility(visible: false);
                    ReleaseInputMonitorIfNoConsumers("live_rta_request_off");
                }
            }

            // These refreshes run in both the on and off paths so SPL display, chart status and
            // the pink capture line follow the new request state.
            RefreshLiveSplMonitorDisplay();
            RefreshOperatorCleanChartStatus();
            OnPropertyChanged(nameof(ShowPinkRtaCaptureStatusLine));
        }

        partial void OnStartWithLiveMicRtaChanged(bool value)
        {
            if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            {
                SchedulePersistUserAppSettings();
            }

            // The status line is notified even when persistence is skipped.
            OnPropertyChanged(nameof(LiveRtaStatusLine));
        }

        partial void OnLedViewSplOnlyWhenCalibratedChanged(bool value)
        {
            if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            {
                SchedulePersistUserAppSettings();
            }

            RefreshLiveSplMonitorDisplay();
        }

        partial void OnSelectedAppLanguageChanged(AppLanguageKind value)
        {
            // While user settings are being applied the language is not applied or persisted here,
            // which avoids re-persisting a value that was just loaded.
            if (_applyingUserAppSettings)
            {
                return;
            }

            ApplyAppLanguage(value, persist: true);
        }

        partial void OnManualFirRegionLowHzInputChanged(string value)
        {
            // Both region inputs share one sync, so editing either bound pushes both current texts
            // into the phase fields.
            SyncManualFirRegionInputsToPhaseFields();
        }

        partial void OnManualFirRegionHighHzInputChanged(string value)
        {
            SyncManualFirRegionInputsToPhaseFields();
        }

        partial void OnSelectedMeasurementSetupKindChanged(MeasurementSetupKind value)
        {
            // Labels and selector visibility are notified before the guard, so they follow the
            // setup kind even during initialization or settings apply.
            OnPropertyChanged(nameof(SelectedMeasurementSetupLabel));
            OnPropertyChanged(nameof(IsStandardWasapiMeasurementSetup));
            OnPropertyChanged(nameof(IsSmaartAsioMeasurementSetup));
            OnPropertyChanged(nameof(ShowWasapiIoSelectors));
            OnPropertyChanged(nameof(ShowNoAsioDriverMessage));
            OnPropertyChanged(nameof(ShowSmaartProfileHint));

            // The flag also blocks re-entry: applying a setup may assign this property again, and
            // the nested call then returns here.
            if (_mainViewModelInitializing || _applyingUserAppSettings || _applyingMeasurementSetup)
            {
                return;
            }

            _applyingMeasurementSetup = true;
            try
            {
                // Only the SmaartAsioTf kind applies the ASIO setup; every other kind falls back
                // to the standard WASAPI setup.
                if (value == MeasurementSetupKind.SmaartAsioTf)
                {
                    ApplySmaartAsioMeasurementSetup();
                }
                else
                {
                    ApplyStandardWasapiMeasurementSetup();
                }
            }
            finally
            {
                _applyingMeasurementSetup = false;
            }

            RefreshMeasurementSetupUi();
            if (!_mainViewModelInitializing && !_applyingMeasurementSetup)
            {
                // The device list is refreshed after the setup flag is cleared, so the new setup's
                // device rules are used.
                RequestRefreshAudioDevices();
            }
        }

        partial void OnMicCalModeChanged(MicCalMode value)
        {
            // Stability tracking, the last logged reason, the last frame and the result line are
            // reset only during an active 94 dB session, so readings from the previous mode do not
            // carry over.
            if (_micCal94SessionActive)
            {
                _micCal94StabilityTracker.Reset();
                _lastMicCal94LoggedReason = MicCal94DbAnalyzer.InvalidReason.None;
                _lastMicCal94Frame = null;
                LiveRtaMicCalResultLine = string.Empty;
            }
            OnPropertyChanged(nameof(LiveRtaMicCalInstruction));
            OnPropertyChanged(nameof(MicCalValidRangeHint));
            OnPropertyChanged(nameof(IsMicCalCalibrator94Mode));
            OnPropertyChanged(nameof(IsMicCalExternalSplMode));
            OnPropertyChanged(nameof(IsMicCalToneCheckVisible));
            RefreshMicCalPanelIndicators(_micCal94SessionActive);
        }

        partial void OnMicCalExternalReferenceSplDbChanged(double value)
        {
            OnPropertyChanged(nameof(MicCalExternalReferenceSplDb));
        }

        partial void OnSelectedNoiseTfFindModeChanged(NoiseTfFindMode value)
        {
            // Any enum value other than Normal or Expert maps to "Robust", so unknown values show
            // as the robust option.
            var normalized = value switch
            {
                NoiseTfFindMode.Normal => "Normal",
                NoiseTfFindMode.Expert => "Expert",
                _ => "Robust"
            };
            // Assigning only when the text differs stops the mirror loop: the option handler maps
            // the text back to the same enum, and that enum setter sees no change.
            if (!string.Equals(SelectedNoiseTfFindModeOption, normalized, StringComparison.Ordinal))
            {
                SelectedNoiseTfFindModeOption = normalized;
            }

            if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            {
                SchedulePersistUserAppSettings();
            }

            OnPropertyChanged(nameof(CanFindNoiseTfDelay));
            OnPropertyChanged(nameof(CanAutoNoiseTfDelay));
        }

        partial void OnSelectedNoiseTfFindModeOptionChanged(string value)
        {
            // Matching is ordinal and case-sensitive, so "expert" maps to Robust, and the enum
            // handler then rewrites the option text to "Robust".
            var normalized = value switch
            {
                "Normal" => NoiseTfFindMode.Normal,
                "Expert" => NoiseTfFindMode.Expert,
                _ => NoiseTfFindMode.Robust
            };
            if (SelectedNoiseTfFindMode != normalized)
            {
                SelectedNoiseTfFindMode = normalized;
            }
        }

        partial void OnNoiseTfFindBandLowTextChanged(string value)
        {
            if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            {
                SchedulePersistUserAppSettings();
            }
        }

        partial void OnNoiseTfFindBandHighTextChanged(string value)
        {
            if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            {
                SchedulePersistUserAppSettings();
            }
        }

        partial void OnSelectedNoiseTfPhaseDisplayComfortChanged(NoiseTfPhaseDisplayComfort value)
        {
            // Same mirroring as the find mode: unknown values become "Balanced", and text is
            // written back only when it differs, which ends the loop.
            var normalized = value switch
            {
                NoiseTfPhaseDisplayComfort.Strict => "Strict",
                NoiseTfPhaseDisplayComfort.Relaxed => "Relaxed",
                _ => "Balanced"
            };
            if (!string.Equals(SelectedNoiseTfPhaseDisplayComfortOption, normalized, StringComparison.Ordinal))
            {
                SelectedNoiseTfPhaseDisplayComfortOption = normalized;
            }

            if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            {
                SchedulePersistUserAppSettings();
            }

            // The display is republished in full, not gain only, because the comfort setting
            // affects the phase view.
            PublishNoiseTfDisplayRefresh(gainOnly: false);
        }

        partial void OnSelectedNoiseTfPhaseDisplayComfortOptionChanged(string value)
        {
            var normalized = value switch
            {
                "Strict" => NoiseTfPhaseDisplayComfort.Strict,
                "Relaxed" => NoiseTfPhaseDisplayComfort.Relaxed,
                _ => NoiseTfPhaseDisplayComfort.Balanced
            };
            if (SelectedNoiseTfPhaseDisplayComfort != normalized)
            {
                SelectedNoiseTfPhaseDisplayComfort = normalized;
            }
        }

        partial void OnSelectedNoiseTfOperatorPresetChanged(NoiseTfOperatorPreset value)
        {
            RefreshNoiseTfSubBandEvaluation();
            // The display is republished only when a measurement frame exists; the sub-band
            // evaluation and profile notifications run regardless.
            if (_noiseTfLastMeasurementFrame != null)
            {
                PublishNoiseTfDisplayRefresh(gainOnly: false);
            }
            NotifyNoiseTfProfileUiChanged();
            NotifyPhaseAlignOnProfileMaybeChanged();
        }

        partial void OnIsNoiseTfRunningChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowChartNoiseTfControlPanel));
            OnPropertyChanged(nameof(ShowChartRtaControlPanel));
            OnPropertyChanged(nameof(ShowChartNoiseTfQuickGuidePanel));
            OnPropertyChanged(nameof(ShowChartNoiseTfBasicResultPanel));
            OnPropertyChanged(nameof(OperatorChartSourceLabel));
            NotifyNoiseTfQuickGuideChanged();
            NotifyNoiseTfBasicResultChanged();
            RefreshPinkRtaPlayUi();
            RefreshOperatorCleanChartStatus();
            ResetNoiseTfMicDigitalTrimCommand.NotifyCanExecuteChanged();
            // The meter timer starts whenever a run begins; when a run ends, the meter and chart
            // throttle timers stop only if no NoiseTf pipeline is still active.
            if (value)
            {
                EnsureNoiseTfMeterTimer();
            }
            else if (!IsNoiseTfPipelineActive())
            {
                StopNoiseTfMeterTimer();
                StopNoiseTfChartThrottleTimer();
            }
        }

        partial void OnNoiseTfPhaseChartReadabilityModeChanged(NoiseTfPhaseChartReadabilityMode value)
        {
            PublishNoiseTfDisplayRefresh(gainOnly: false);
        }

        partial void OnIsNoiseTfBoldPhaseTraceEnabledChanged(bool value)
        {
            // Without a rendered frame there is nothing to redraw with the new trace width.
            if (_noiseTfLastRenderedDisplayFrame != null)
            {
                PublishNoiseTfDisplayRefresh(gainOnly: false);
            }
        }

        partial void OnIsNoiseTfLfFocusEnabledChanged(bool value)
        {
            ApplyNoiseTfFrequencyFocusAxis();
            // Only the axes change, so the plots are invalidated without updating their data.
            AnalysisPlot?.InvalidatePlot(updateData: false);
            AnalysisPhasePlot?.InvalidatePlot(updateData: false);
        }

        partial void OnNoiseTfMicDigitalTrimDbChanged(double value)
        {
            // A trim outside the policy is written back and the method returns; the re-entered
            // call, now with the normalized value, does the refresh once.
            var clamped = NoiseTfMicDigitalTrimPolicy.NormalizeTrimDb(value);
            if (Math.Abs(clamped - value) > 1e-9)
            {
                NoiseTfMicDigitalTrimDb = clamped;
                return;
            }

            PublishNoiseTfDisplayRefresh();
            ResetNoiseTfMicDigitalTrimCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(NoiseTfMicPostMeterDisplayDbfs));
        }

        partial void OnNoiseTfRefDigitalTrimDbChanged(double value)
        {
            var clamped = NoiseTfMicDigitalTrimPolicy.NormalizeTrimDb(value);
            if (Math.Abs(clamped - value) > 1e-9)
            {
                NoiseTfRefDigitalTrimDb = clamped;
                return;
            }

            PublishNoiseTfDisplayRefresh();
            ResetNoiseTfRefDigitalTrimCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(NoiseTfRefPostMeterDisplayDbfs));
        }

        partial void OnNoiseTfAveragingDepthChanged(int value)
        {
            // Depth is kept between 1 and AsioChannelOptionCount; for example 0 becomes 1, is
            // written back, and only the re-entered call passes 1 to the service.
            var clamped = Math.Clamp(value, 1, AsioChannelOptionCount);
            if (clamped != value)
            {
                NoiseTfAveragingDepth = clamped;
                return;
            }

            _noiseTfService.AveragingDepth = clamped;
        }

        partial void OnIsOperatorDelayFinderOpenChanged(bool value)
        {
            if (value)
            {
                SyncDelayFinderTechnicianOverrideContext();
                NotifyDelayFinderUiChanged();
            }

            // Closing the finder also closes its advanced section, so it does not reappear open
            // with the next open.
            if (!value)
            {
                IsDelayFinderAdvancedOpen = false;
            }

            OnPropertyChanged(nameof(OperatorFinePhaseBlockedReasonLine));
            OnPropertyChanged(nameof(CanOperatorContinueToFinePhase));
            OnPropertyChanged(nameof(CanContinueToFinePhaseFromDelayFinder));
            ContinueOperatorToFinePhaseCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsDelayFinderAdvancedOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(IsTechnicianDelayOverrideAllowed));
            RefreshTechnicianDelayOverrideUi();
        }

        partial void OnIsTechnicianModeChanged(bool value)
        {
            OnPropertyChanged(nameof(IsOperatorMode));
            OnPropertyChanged(nameof(IsTechnicianDelayOverrideAllowed));
            OnPropertyChanged(nameof(OperatorModeBadgeText));
            OnPropertyChanged(nameof(TechnicianToolsTopBarText));
            OnPropertyChanged(nameof(ShowTechnicianAdvancedControls));
            OnPropertyChanged(nameof(ShowOperatorCompactSetupPanel));
            OnPropertyChanged(nameof(ShowTechnicianFullSetupPanel));
            OnPropertyChanged(nameof(ShowOperatorMiniToolbar));
            OnPropertyChanged(nameof(ShowOperatorChartClearOnlyToolbar));
            OnPropertyChanged(nameof(ShowOperatorSystemStatusCard));
            OnPropertyChanged(nameof(ShowOperatorCompactStatusLine));
            OnPropertyChanged(nameof(ShowOperatorCleanLayout));
            OnPropertyChanged(nameof(ShowOperatorTechnicianSystemStatusCard));
            OnPropertyChanged(nameof(ShowOperatorChartWorkflowHeader));
            OnPropertyChanged(nameof(ShowOperatorChartTechnicalControls));
            OnPropertyChanged(nameof(ShowOperatorMainActionsPanel));
            OnPropertyChanged(nameof(ShowOperatorRtaTechnicianSelectors));
            OnPropertyChanged(nameof(ShowTechnicianToolsTopBarButton));
            OnPropertyChanged(nameof(ShowTechnicianToolsSidebarButton));
            NotifyCleanOperatorUiChanged();
            OnPropertyChanged(nameof(ShowTechnicianRtaCoherenceToggle));
            OnPropertyChanged(nameof(RtaCoherenceOverlayStatusText));
            OnPropertyChanged(nameof(ShowOperatorPinkNoiseModeSelector));
            NotifyOperatorAutoToolsStateChanged();
            RefreshRtaChartTemporalSpeedOptions();
            OnPropertyChanged(nameof(ShowTechnicianMiniToolbarAutoPhase));
            NotifyManualLabFirStateChanged();
            NotifyFirVerifyStateChanged();
            RefreshOperatorWorkflowSteps();
            RefreshTechnicianDelayOverrideUi();
            OnPropertyChanged(nameof(ShowSmartFirAssistantChartOverlay));
            OnPropertyChanged(nameof(ShowOperatorSmartStatusPanel));
            RefreshOperatorSmartStatus();
            RefreshAutoEqWizardSession();
            // Leaving technician mode reapplies the operator RTA display policy and inspector
            // layout defaults; entering it closes the inspector drawer.
            if (!value)
            {
                ApplyOperatorRtaDisplayPolicy();
            }

            if (value)
            {
                IsOperatorInspectorDrawerOpen = false;
            }
            else
            {
                ApplyOperatorInspectorLayoutDefaults();
            }

            RefreshRtaChartDisplaySelectors();
            NotifyOperatorInspectorLayoutChanged();
            RefreshUiPanelActiveFlags();
        }

        partial void OnIsTechnicianToolsActiveChanged(bool value)
        {
            RefreshPerformanceHudDebugLogging();
            OnPropertyChanged(nameof(IsTechnicianDelayOverrideAllowed));
            RefreshTechnicianDelayOverrideUi();
        }

        partial void OnIsOperatorInspectorDrawerOpenChanged(bool value)
        {
            NotifyOperatorInspectorLayoutChanged();
            RefreshUiPanelActiveFlags();
        }

        partial void OnSelectedOperatorMeasurementModeChanged(OperatorMeasurementMode value)
        {
            // Mode changes from suppressed updates, initialization or session restore only set the
            // value; the full mode switch runs only for other changes such as the UI selector.
            if (_suppressOperatorModeSwitch || _mainViewModelInitializing || _restoringSession)
            {
                return;
            }

            SwitchOperatorMeasurementMode(value, "ui_mode_selector");
        }

        partial void OnIsAdvancedSetupOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(IsTechnicianDelayOverrideAllowed));
            // Opening advanced setup while the delay finder is open also opens the finder's
            // advanced section.
            if (value && IsOperatorDelayFinderOpen)
            {
                IsDelayFinderAdvancedOpen = true;
            }

            RefreshTechnicianDelayOverrideUi();
            NotifyFirVerifyStateChanged();
            if (value)
            {
                RefreshOperatorCompactIoDisplay();
            }
            else
            {
                DiagnosticLog.Ui("[AdvancedSetup] closing — defer operator UI refresh");
                // Application.Current can be null, so the current thread's dispatcher is the
                // fallback; Background priority runs the refresh after pending higher-priority
                // work such as layout and rendering.
                var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
                _ = dispatcher.BeginInvoke(() =>
                {
                    RefreshOperatorModeUi();
                    DiagnosticLog.Ui("[AdvancedSetup] close refresh complete");
                }, DispatcherPriority.Background);
            }
        }

        partial void OnWasapiOutputChannelIndexChanged(int value)
        {
            // During initialization or settings apply the index is taken without clamping or any
            // refresh.
            if (_mainViewModelInitializing || _applyingUserAppSettings) return;

            // An index outside the known output channel count is clamped, written back and the
            // method returns; the re-entered call runs the routing refresh once.
            var clamped = OperatorWasapiChannelHelper.ClampChannelIndex(value, _wasapiOutputChannelCount);
            if (clamped != value)
            {
                WasapiOutputChannelIndex = clamped;
                return;
            }

            // Routing changes may invalidate a previous IO check, and the check and measure
            // commands re-query CanExecute afterwards.
            InvalidateBetaIoCheckIfRoutingChanged();
            RefreshIoRoutingDisplay();
            RefreshOperatorCompactIoDisplay();
            LogOperatorIoRouting();
            RunBetaIoCheckCommand.NotifyCanExecuteChanged();
            MeasureCommand.NotifyCanExecuteChanged();
        }

        partial void OnWasapiRefInputChannelIndexChanged(int value)
        {
            if (_mainViewModelInitializing || _applyingUserAppSettings) return;

            // Clamped against the mic input channel count, with the same write-back and return as
            // the output index.
            var clamped = OperatorWasapiChannelHelper.ClampChannelIndex(value, _wasapiMicChannelCount);
            if (clamped != value)
            {
                WasapiRefInputChannelIndex = clamped;
                return;
            }

            InvalidateBetaIoCheckIfRoutingChanged();
            RefreshIoRoutingDisplay();
            RefreshWasapiOperatorChannelUi();
            LogOperatorIoRouting();
        }

        partial void OnIsFineDelayRunningChanged(bool value)
        {
            FinePhaseDelayCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(ShowPhaseFineStatusLine));
        }

        partial void OnPhaseRegionLowHzInputChanged(string value)
        {
            // Each edit of the low bound attempts to apply the manual phase region.
            TryApplyManualPhaseRegion();
        }
    }
}
