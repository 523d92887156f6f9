/*
 * Handles shutdown and the saving and loading of user app settings for the main view model.
 * PrepareForExitAsync runs first: it records whether the session should be saved and stops ongoing
 * work. Dispose then saves, unhooks handlers, stops timers and shuts down the audio engine.
 * Property-change handlers send persisted changes through a scheduler; when a save runs,
 * CaptureUserAppSettings builds a fresh snapshot. TryApplyUserSettingsFromDisk loads the same
 * settings at startup. The flags _suppressAppSettingsPersist, _mainViewModelInitializing,
 * _restoringSession, _applyingUserAppSettings and _disposed decide whether a save may be scheduled
 * or may run.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Runs once the operator has confirmed the exit dialog, before the window closes: no new
    /// input monitor start is scheduled, the beta I/O check is cancelled and a running measurement
    /// stopped. With <paramref name="saveSession"/> false, Dispose writes no session over the
    /// stored one.
    /// </summary>
    internal async Task PrepareForExitAsync(bool saveSession)
    {
        // Dispose reads this flag later and skips the full session save when it is true.
        _exitWithoutSavingSession = !saveSession;
        _audioShutdownInProgress = true;
        CancelBetaIoCheckInternal("app_exit");
        // ConfigureAwait(true) keeps the caller's context, so the caller resumes on the dispatcher
        // thread if it started there.
        await TryAbortMeasureForShutdownAsync().ConfigureAwait(true);
    }

    public void Dispose()
    {
        // A second call to Dispose returns here, so the teardown below runs at most once.
        if (_disposed)
        {
            return;
        }

        // Settings still waiting in the scheduler, the working session and the snapshots are
        // written before any teardown, so the next start restores them, unless the operator chose
        // to exit without saving. Each step catches its own failure.
        if (!_exitWithoutSavingSession)
            _sessionCoordinator.SaveCoordinator.TrySaveFullSession("shutdown", overwriteLastGoodRouting: true);

        // This is set only after the shutdown save. From here on, the scheduled save predicate is
        // false, so any persist work the scheduler still runs skips writing.
        _disposed = true;

        try
        {
            // The persistence handlers are unhooked before the scheduler is drained, so property
            // changes raised during teardown cannot queue new saves. Each unhook has its own empty
            // catch, so one failure does not stop the rest.
            PropertyChanged -= OnMainViewModelPropertyChangedForAppSettings;
        }
        catch
        {
        }

        try
        {
            ManualEq.PropertyChanged -= OnManualEqPropertyChangedForAppSettings;
        }
        catch
        {
        }

        try
        {
            // Gets a two-second bound, so a stuck save cannot hold up shutdown for longer than
            // that.
            _appSettingsPersistScheduler.CancelPendingAndDrain(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        try
        {
            ZenveTecDiag.DumpChanged -= OnZenveTecDiagDumpChanged;
        }
        catch
        {
        }

        try
        {
            PeqBands.CollectionChanged -= OnPeqBandsCollectionChanged;
        }
        catch
        {
        }

        try
        {
            // Each band row was subscribed on its own, so each needs its own unsubscribe. If
            // enumeration throws, the remaining rows stay subscribed.
            foreach (PeqBandRow band in PeqBands)
            {
                band.PropertyChanged -= OnPeqBandRowPropertyChangedForSolverCorrection;
            }
        }
        catch
        {
        }

        // Live RTA and the calibration tone are stopped before the audio engine below is stopped
        // and disposed.
        StopLiveRta(true);
        StopCalToneInternal();

        // Each timer is stopped and its Tick handler detached. The null checks cover timers that
        // were never created.
        _toastDismissTimer?.Stop();
        if (_toastDismissTimer != null)
        {
            _toastDismissTimer.Tick -= OnToastDismissTick;
        }

        _sweepFailureOverlayDismissTimer?.Stop();
        if (_sweepFailureOverlayDismissTimer != null)
        {
            _sweepFailureOverlayDismissTimer.Tick -= OnSweepFailureOverlayDismissTick;
        }

        _measureProgressTimer?.Stop();
        if (_measureProgressTimer != null)
        {
            _measureProgressTimer.Tick -= OnMeasureProgressTick;
        }

        _outputRollbackWatchTimer?.Stop();
        if (_outputRollbackWatchTimer != null)
        {
            _outputRollbackWatchTimer.Tick -= OnOutputRollbackWatchTick;
        }

        // The helper stops the health watch. The Tick handler is detached here, guarded on the
        // timer existing.
        StopAudioIoHealthWatch();
        if (_audioIoHealthWatchTimer != null)
        {
            _audioIoHealthWatchTimer.Tick -= OnAudioIoHealthWatchTick;
        }

        StopAudioIoAlertUi();
        StopPerformanceMonitor();

        _rtaTimer?.Stop();
        if (_rtaTimer != null)
        {
            _rtaTimer.Tick -= OnLiveRtaTick;
        }

        try
        {
            // The runtime-fault sources are unwired before Stop. Stop and Dispose sit in separate
            // try blocks, so a failing Stop still lets the engine be disposed, and both failures
            // are logged.
            UnwireAudioIoRuntimeFaultSources(_audioEngine);
            _audioEngine.Stop();
        }
        catch (Exception ex)
        {
            ZenveTecDiag.LogException(ex, "MainViewModel.Dispose Stop");
        }

        try
        {
            _audioEngine.Dispose();
        }
        catch (Exception ex)
        {
            ZenveTecDiag.LogException(ex, "MainViewModel.Dispose audio engine");
        }

        try
        {
            // The input monitor gate is disposed last, after the engine it serves is stopped.
            _inputMonitorGate.Dispose();
        }
        catch (Exception ex)
        {
            ZenveTecDiag.LogException(ex, "MainViewModel.Dispose inputMonitorGate");
        }
    }

    private void OnZenveTecDiagDumpChanged()
    {
        // The notification is posted at Background priority instead of being raised inline. When
        // Application.Current is null, no notification is raised.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => OnPropertyChanged(nameof(AudioDiagnosticsDump))));
    }

    /// <summary>
    /// The toolkit generates a CopyAudioDiagnosticsCommand property from this method.
    /// </summary>
    [RelayCommand]
    private void CopyAudioDiagnostics()
    {
        // Any failure, from reading the dump or from the clipboard, is shown as a toast with a
        // short error and also logged. It is not rethrown.
        try
        {
            var dump = ZenveTecDiag.GetDump();
            Clipboard.SetText(dump);
            PushToast("Đã copy audio diagnostics (ZenveTecDiag) vào clipboard.");
        }
        catch (Exception ex)
        {
            PushToast("Không copy được: " + ShortError(ex));
            ZenveTecDiag.LogException(ex, nameof(CopyAudioDiagnostics));
        }
    }

    private void ScheduleAudioDeviceEnumeration()
    {
        // Falls back to the current thread's dispatcher when there is no Application. Loaded
        // priority means the refresh runs after pending layout and load work.
        var dispatcher = System.Windows.Application.Current?.Dispatcher
            ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => RefreshAudioDevicesAsync()));
    }

    private void OnMainViewModelPropertyChangedForAppSettings(object? sender, PropertyChangedEventArgs e)
    {
        // A null PropertyName, which signals that every property changed, does not trigger a save.
        if (e.PropertyName is null)
        {
            return;
        }

        // Changes made while starting up, restoring a session or applying loaded settings are
        // values coming in, not user edits, so they are not saved.
        if (_suppressAppSettingsPersist || _mainViewModelInitializing || _restoringSession || _applyingUserAppSettings)
        {
            return;
        }

        // Only properties listed in AppSettingsPersistedPropertyNames schedule a save. Other
        // changes are ignored.
        if (!AppSettingsPersistedPropertyNames.Contains(e.PropertyName))
        {
            return;
        }

        SchedulePersistUserAppSettings();
    }

    private void OnManualEqPropertyChangedForAppSettings(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two editor flags are persisted. They map to ManualEqShowManualCurve and
        // ManualEqShowPredicted in CaptureUserAppSettings.
        if (e.PropertyName is nameof(ManualEqEditorViewModel.ShowManualEqCurve) or nameof(ManualEqEditorViewModel.ShowPredictedResponse))
        {
            if (_suppressAppSettingsPersist || _mainViewModelInitializing || _restoringSession || _applyingUserAppSettings)
            {
                return;
            }

            SchedulePersistUserAppSettings();
        }
    }

    private void SchedulePersistUserAppSettings()
    {
        // This early check leaves out _applyingUserAppSettings. Both callers test it first, and
        // the predicate below checks it again when the save runs.
        if (_suppressAppSettingsPersist || _mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        // The predicate and the save run later. Flags are therefore checked again at that time,
        // including _disposed, and the snapshot holds the values current at save time, not at
        // scheduling time.
        _appSettingsPersistScheduler.Schedule(
            () => !_suppressAppSettingsPersist && !_mainViewModelInitializing && !_restoringSession
                && !_applyingUserAppSettings && !_disposed,
            () => AppSettingsStore.TrySave(CaptureUserAppSettings()));
    }

    private void CaptureBetaIoCheckPassToSettings(UserAppSettings settings)
    {
        // A pass from the current run is used first, but only with Pass state and a non-blank
        // routing fingerprint. With no result object, the time falls back to now and MicOk and
        // RefOk to true.
        if (_betaIoCheckState == BetaIoCheckState.Pass && !string.IsNullOrWhiteSpace(_betaIoCheckRoutingFingerprint))
        {
            BetaIoCheckPersistence.CapturePassToSettings(settings, new BetaIoCheckPersistence.PassSnapshot
            {
                RoutingFingerprint = _betaIoCheckRoutingFingerprint!,
                PassedAtUtc = _betaIoCheckResult?.CheckedAt ?? DateTime.UtcNow,
                OutputOk = _betaIoCheckOutputOk,
                MicOk = _betaIoCheckResult?.MicOk ?? true,
                RefOk = _betaIoCheckResult?.RefOk ?? true,
            });

            return;
        }

        // Otherwise a pass staged from disk at startup is carried over, so a later save does not
        // drop it.
        if (_pendingBetaIoCheckPassFromDisk != null)
        {
            BetaIoCheckPersistence.CapturePassToSettings(settings, _pendingBetaIoCheckPassFromDisk);
            return;
        }

        // As a last resort the settings file is read again for a stored pass. Any error leaves the
        // settings without a pass.
        try
        {
            var disk = AppSettingsStore.LoadIfExists();
            if (disk != null && BetaIoCheckPersistence.TryReadPassFromSettings(disk, out var snap))
            {
                BetaIoCheckPersistence.CapturePassToSettings(settings, snap);
            }
        }
        catch
        {
            // ignore
        }
    }

    internal UserAppSettings CaptureUserAppSettings()
    {
        // Sample rate is stored in two forms. With preference Auto, SelectedSampleRate is "Auto"
        // and PreferredSampleRateHz is 0. With Rate48000, the display is normalized and
        // PreferredSampleRateHz is 48000.
        var settings = new UserAppSettings
        {
            SchemaVersion = 4,
            AudioBackendName = SelectedAudioBackendName,
            UpdateChannelName = SelectedUpdateChannelName,
            MicDeviceId = SelectedMicDeviceId,
            OutputDeviceId = SelectedOutputDeviceId,
            SelectedSampleRate = CurrentSampleRatePreference == IoSampleRatePreference.Auto
                ? "Auto"
                : IoSampleRatePolicy.NormalizePersistedDisplay(SelectedSampleRate),
            PreferredSampleRateHz = CurrentSampleRatePreference switch
            {
                IoSampleRatePreference.Rate44100 => 44100,
                IoSampleRatePreference.Rate48000 => 48000,
                _ => 0
            },
            SelectedBuffer = SelectedBuffer,
            SweepReferenceSelectionIndex = SweepReferenceSelectionIndex,
            SweepMicInputChannelIndex = SweepMicInputChannelIndex,
            WasapiOutputChannelIndex = WasapiOutputChannelIndex,
            WasapiReferenceOutputChannelIndex = WasapiReferenceOutputChannelIndex,
            WasapiRefInputChannelIndex = WasapiRefInputChannelIndex,
            AudioRoutingPresetName = SelectedAudioRoutingPreset.ToString(),
            MeasurementSetupName = SelectedMeasurementSetupKind.ToString(),
            AsioDriverName = SelectedAsioDriverName,
            AsioExcitationOutputChannelIndex = AsioExcitationOutputChannelIndex,
            AsioReferenceOutputChannelIndex = AsioReferenceOutputChannelIndex,
            AsioRefInputChannelIndex = AsioRefInputChannelIndex,
            AsioMicInputChannelIndex = AsioMicInputChannelIndex,
            SelectedWeighting = SelectedWeighting,
            SelectedTimeWeighting = SelectedTimeWeighting,
            SplOffsetDb = SplOffsetDb,
            SplReferenceSplInput = SplReferenceSplInput,
            SplWorkflowCalibrated = SplWorkflowCalibrated,
            MicCalibration = _micSplCalibration.Clone(),
            SelectedSignalType = SelectedSignalType,
            MeasureDurationValue = MeasureDurationValue,
            MeasureLevelDbfs = MeasureLevelDbfs,
            UseHiResSweep = UseHiResSweep,
            SweepQualityName = SelectedSweepQuality.ToString(),
            MonitorLevel = MonitorLevel,
            AveragingCount = AveragingCount,
            SelectedSmoothing = SelectedSmoothing,
            SelectedRtaDisplayResolution = SelectedRtaDisplayResolution.ToString(),
            SelectedRtaDisplayLevelMode = SelectedRtaDisplayLevelMode.ToString(),
            SelectedRtaDisplayLineMode = SelectedRtaDisplayLineMode.ToString(),
            SelectedRtaAnalysisProfile = SelectedRtaAnalysisProfile.ToString(),
            SelectedPinkNoiseMode = SelectedPinkNoiseMode.ToString(),
            SelectedPinkRtaCaptureMode = SelectedPinkRtaCaptureMode.ToString(),
            TargetCurvePresetName = SelectedTargetPreset?.Preset.ToString(),
            MeasurementAnalysisModeName = SelectedAnalysisModeItem?.Mode.ToString(),
            GalbevelLockedTargetModeName = SelectedGalbevelLockedTargetModeItem?.Mode.ToString(),
            GalbevelSpeakerModelPresetName = SelectedGalbevelSpeakerModelItem?.Preset.ToString(),
            GalbevelLockedCustomTargetFilePath = GalbevelLockedCustomTargetFilePath,
            VocalTargetProfileName = SelectedVocalTargetProfileItem?.Profile.ToString(),
            MaxBands = MaxBands,
            MaxBoostDb = MaxBoostDb,
            MaxCutDb = MaxCutDb,
            MaxQ = MaxQ,
            PreferCutPeaks = PreferCutPeaks,
            MicCalibrationFilePath = _micCalibrationPath,
            CurrentWizardStep = CurrentWizardStep,
            IsMeasurementSetupExpanded = IsMeasurementSetupExpanded,
            IsEqControlPanelExpanded = IsEqControlPanelExpanded,
            IsWorkspaceDashboardExpanded = IsWorkspaceDashboardExpanded,
            IsNextStepPanelExpanded = IsNextStepPanelExpanded,
            IsStatusBarExpertMode = IsStatusBarExpertMode,
            SelectedInspectorTabIndex = SelectedInspectorTabIndex,
            ShowRawMeasuredOverlay = ShowRawMeasuredOverlay,
            ShowSolverMeasuredOverlay = ShowSolverMeasuredOverlay,
            ShowTargetReferenceCurve = ShowTargetReferenceCurve,
            ManualEqShowManualCurve = ManualEq.ShowManualEqCurve,
            ManualEqShowPredicted = ManualEq.ShowPredictedResponse,
            GalbevelLockedShowAdvancedOverlays = ShowGalbevelLockedAdvancedOverlays,
            UiPerformanceModeName = UiPerformance.Mode.ToString(),
            UiEnableAnimations = UiPerformance.EnableAnimations,
            UiEnableShadows = UiPerformance.EnableShadows,
            UiChartFps = UiPerformance.ChartFps,
            UiMeterFps = UiPerformance.MeterFps,
            UiLazyLoadPanels = UiPerformance.LazyLoadPanels,
            UiForceSoftwareRendering = UiPerformance.ForceSoftwareRendering,
            AppThemeName = SelectedAppTheme.ToString(),
            AppLanguageName = LocalizationManager.FormatLanguageStorageName(SelectedAppLanguage),
            StartWithLiveMicRta = StartWithLiveMicRta,
            EnableImpulseAnalysisPanel = EnableImpulseAnalysisPanel,
            EnableTwoSpeakerAutoAlign = EnableTwoSpeakerAutoAlign,
            NoiseTfFindModeName = SelectedNoiseTfFindMode.ToString(),
            NoiseTfFindBandLowHz = NoiseTfFindBandLowHz,
            NoiseTfFindBandHighHz = NoiseTfFindBandHighHz,
            NoiseTfPhaseDisplayComfortName = SelectedNoiseTfPhaseDisplayComfort.ToString(),
            LedViewSplOnlyWhenCalibrated = LedViewSplOnlyWhenCalibrated,
            BandSplSelectedCentersHz = _bandSplSelectedCentersHz,
            BandSplPresetName = _bandSplPresetName,
            BandSplPeakHoldEnabled = _bandSplPeakHoldEnabled,
            BandSplWarnThresholdDb = _bandSplWarnThresholdDb,
            BandSplDangerThresholdDb = _bandSplDangerThresholdDb,
            BandSplMeasureModeName = _bandSplMeasureModeName,
            IoTestCenterRequireBaselineBeforeMeasure = IoTestCenterRequireBaselineBeforeMeasure,
            ShowUnavailableAsioDrivers = ShowUnavailableAsioDrivers,
            LastUserPresetFilePath = AppSettingsStore.Current.LastUserPresetFilePath,
        };

        // These helpers fill their sections of the same settings object after the initializer.
        // Each writes into the object passed to it.
        MeasurementReadinessPersistence.CaptureToSettings(_readinessState, settings);
        CaptureBetaIoCheckPassToSettings(settings);
        CaptureCableTestCalibrationToSettings(settings);
        CaptureMultiSplToSettings(settings);
        FlushAsioDriverRoutingToSettings(settings);

        return settings;
    }
    /// <summary>
    /// A load that throws is treated the same as a missing file.
    /// </summary>
    private void TryApplyUserSettingsFromDisk()
    {
        UserAppSettings? loaded;
        try
        {
            loaded = AppSettingsStore.LoadIfExists();
        }
        catch
        {
            loaded = null;
        }

        // With no settings, defaults are used. Live mic RTA does not start, the SPL-only LED view
        // is on, readiness is synced without reading from disk, and any staged pass is cleared.
        if (loaded == null)
        {
            InitializeUiPerformanceFromSettings(null);
            InitializeAppThemeFromSettings(null);
            InitializeAppLanguageFromSettings(null);
            InitializeLiveRtaMonitorFromSettings(startWithLiveMicRta: false, ledViewSplOnlyWhenCalibrated: true);
            SyncMeasurementReadinessWithCurrentIo(reloadFromDisk: false);
            _pendingBetaIoCheckPassFromDisk = null;
            return;
        }

        // The stored pass is staged before apply. Saves captured later can then keep it through
        // _pendingBetaIoCheckPassFromDisk even before a new check runs.
        StageBetaIoCheckPassFromSettings(loaded);

        // Both flags block the property-change handlers, so applying loaded values does not
        // schedule a save of half-applied settings.
        _suppressAppSettingsPersist = true;
        _applyingUserAppSettings = true;
        try
        {
            ApplyUserAppSettings(loaded);
            // The stored device ids are kept, along with a flag that requests a device-restore
            // fallback check.
            _restoreExpectedMicId = loaded.MicDeviceId;
            _restoreExpectedOutputId = loaded.OutputDeviceId;
            _pendingDeviceRestoreFallbackCheck = true;
        }
        finally
        {
            // The flags are cleared before the Initialize calls, so changes those calls raise are
            // filtered only by the remaining flags. Readiness is reloaded from the settings here,
            // unlike the no-file path.
            _applyingUserAppSettings = false;
            _suppressAppSettingsPersist = false;
            InitializeUiPerformanceFromSettings(loaded);
            InitializeAppThemeFromSettings(loaded);
            InitializeAppLanguageFromSettings(loaded);
            InitializeAsioDriverRoutingMemory(loaded);
            SyncMeasurementReadinessWithCurrentIo(reloadFromDisk: true);
        }
    }
}
