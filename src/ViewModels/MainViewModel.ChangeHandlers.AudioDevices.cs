using System;
using System.ComponentModel;
using System.Media;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;

using MineLix.Services.Measurement;

using MineLix.Services.Update;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    [ObservableProperty] private bool _isNextStepPanelExpanded;

    [ObservableProperty] private bool _isStatusBarExpertMode;


        partial void OnSelectedAppThemeChanged(AppThemeKind value)
    {
        // While saved settings are being applied, the theme is not applied or persisted here, so
        // loading settings does not write them straight back.
        if (_applyingUserAppSettings)
        {
            return;
        }

        ApplyAppTheme(value, persist: true);
    }

        /// <summary>
        /// All four ASIO channel-map indexes go through one shared handler, so a change to any
        /// input or output channel follows the same path.
        /// </summary>
        partial void OnAsioExcitationOutputChannelIndexChanged(int value) => OnAsioChannelMapIndexChanged();
        partial void OnAsioReferenceOutputChannelIndexChanged(int value) => OnAsioChannelMapIndexChanged();
        partial void OnAsioRefInputChannelIndexChanged(int value) => OnAsioChannelMapIndexChanged();
        partial void OnAsioMicInputChannelIndexChanged(int value) => OnAsioChannelMapIndexChanged();

        /// <summary>
        /// The forced refresh probes every ASIO driver only when unavailable drivers become
        /// visible.
        /// </summary>
        partial void OnShowUnavailableAsioDriversChanged(bool value)
    {
        if (_mainViewModelInitializing || _applyingUserAppSettings)
        {
            return;
        }

        // The driver list is rebuilt without probing, and then a forced device refresh runs. That
        // refresh does a full ASIO probe only when unavailable drivers have just been made visible
        // (value is true).
        RefreshAsioDriverList(probeAvailability: false);
        RequestRefreshAudioDevices(force: true, fullAsioProbe: value);
        SchedulePersistUserAppSettings();
    }

        partial void OnSelectedAudioBackendUiOptionChanged(AudioBackendUiOption? value)
    {
        if (_mainViewModelInitializing || _applyingUserAppSettings || value == null)
        {
            return;
        }

        // The names are compared case-insensitively. Writing SelectedAudioBackendName runs
        // OnSelectedAudioBackendNameChanged, which syncs this option back from the name, so
        // returning on a match ends that round trip.
        if (string.Equals(SelectedAudioBackendName, value.Kind.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedAudioBackendName = value.Kind.ToString();
        // ShowAsioDriverSelector is a derived property, so its change has to be raised by hand
        // after the backend name changes.
        OnPropertyChanged(nameof(ShowAsioDriverSelector));
    }

        partial void OnSelectedAsioDriverNameChanged(string value)
    {
        if (_mainViewModelInitializing || _applyingUserAppSettings)
        {
            // During startup or settings load, the name is only recorded and the driver reconcile
            // is skipped.
            _lastKnownAsioDriverName = value;
            return;
        }

        // The core handler can set SelectedAsioDriverName again and so re-enter this method. Calls
        // that arrive at depth 0 through 8 go ahead, giving nine nested levels, and the tenth logs
        // and returns.
        if (_asioDriverSelectionChangeDepth > 8)
        {
            DiagnosticLog.CheckIoRouting("[IO-DRIVER-RECONCILE] selection_change_depth_limit reached — aborting re-entrant driver reconcile");
            return;
        }

        _asioDriverSelectionChangeDepth++;
        try
        {
            OnSelectedAsioDriverNameChangedCore(value);
        }
        finally
        {
            // The finally block keeps the depth counter balanced even if the core handler throws.
            _asioDriverSelectionChangeDepth--;
        }
    }

        partial void OnSelectedAudioRoutingPresetChanged(AudioRoutingPresetKind value)
    {
        // This guard checks _applyingMeasurementSetup rather than the settings-apply flag, so
        // restoring a measurement setup does not refresh the I/O display partway through.
        if (_mainViewModelInitializing || _applyingMeasurementSetup)
        {
            return;
        }

        RefreshSafeShellIoDisplay();
    }


        /// <summary>
        /// Each before, target and after toggle, and a change of filter selection, rebuilds the
        /// whole preview plot.
        /// </summary>
        partial void OnAutoEqPreviewShowBeforeChanged(bool value) => RebuildAutoEqPreviewPlot();
        partial void OnAutoEqPreviewShowTargetChanged(bool value) => RebuildAutoEqPreviewPlot();
        partial void OnAutoEqPreviewShowAfterChanged(bool value) => RebuildAutoEqPreviewPlot();

        partial void OnAutoEqPreviewSelectedFilterChanged(AutoEqPeqFilterRowViewModel? value)
        => RebuildAutoEqPreviewPlot();


        partial void OnSelectedCableTestModeChanged(CableTestMode value)
    {
        NotifyCableTestUiChanged();
        NotifyCableTestCalibrationUiChanged();
        RefreshCableTestSignalMeters();
        StartCableSweepTestCommand.NotifyCanExecuteChanged();
        var cableResult = GetCableTestResultForSelectedMode();
        // The overlay is drawn only when the result for the new mode has at least one frequency
        // point. A null result or an empty array clears the overlay.
        if (cableResult?.ResponseFrequencyHz is { Length: > 0 })
        {
            ApplyCableTestChartOverlay(cableResult);
        }
        else
        {
            ClearCableTestChartOverlay();
        }

        // Snapshot overlays are reapplied after the cable overlay changes, so they stay on the
        // chart alongside it.
        ReapplyAllMeasurementSnapshotOverlays();
        NotifyCableTestSnapshotCaptureChanged();
    }

        partial void OnIsCableTestRunningChanged(bool value)
    {
        NotifyCableTestUiChanged();
        NotifyCableTestMeasureGateChanged();
        RefreshCableTestSignalMeters();
        NotifyOperatorSidebarCableMeterBindings();
        RefreshOperatorCleanChartStatus();
        NotifyCableTestSnapshotCaptureChanged();
    }

        partial void OnIsNoiseTfRightPanelDrawerOpenChanged(bool value)
    {
        NotifyCompactLayoutChanged();
    }

        partial void OnCurrentWizardStepChanged(int value)
    {
        SyncWizardUi();
        NotifyWizardPanelVisibility();
    }

        partial void OnHasSuggestedEqBandsChanged(bool value)
    {
        ResetCommand.NotifyCanExecuteChanged();
        NotifyOperatorAutoToolsStateChanged();
    }

        partial void OnAudioDeviceStatusChanged(string value)
        => SyncHeaderIoHealth();

        partial void OnHeaderIoHealthChanged(HeaderIoHealth value)
    {
        NotifySeriousMeasurementAlert();
        RefreshOperatorModeUi();
    }


        partial void OnSelectedAudioBackendNameChanged(string value)
    {
        if (_mainViewModelInitializing || _restoringSession || _applyingUserAppSettings)
        {
            return;
        }

        // This is the counterpart of the backend option handler: the option is re-selected from
        // the name, and that handler returns early because the names already match.
        SyncSelectedAudioBackendUiOptionFromName();
        OnPropertyChanged(nameof(ShowAsioDriverSelector));
        if (AudioBackendDisplayHelper.IsAsioKind(value))
        {
            RefreshAsioDriverList(probeAvailability: false);
            // The driver is synced to the pinned device IDs only when a driver name is actually
            // set.
            if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName))
            {
                SyncAsioDriverToPinnedDeviceIds(SelectedAsioDriverName);
            }
        }

        // When the chosen kind matches the adapter already running, no restart is needed, so the
        // mode label shows the adapter's own name.
        if (AudioBackendDisplayHelper.BackendKindsMatch(value, _audioBackendAdapter.Kind))
        {
            AudioEngineMode = _audioBackendAdapter.DisplayName;
            UpdateBackendMismatchBanner();
            RefreshSafeShellIoDisplay();
            InvalidateBetaIoCheckIfRoutingChanged();
            return;
        }

        // When the kinds differ, the running adapter stays as it is. The label shows the active
        // backend plus the pending kind, and a toast says the change takes effect after a restart.
        AudioEngineMode =
            ActiveAudioBackendDisplay + " · restart to apply " + AudioBackendDisplayHelper.FormatKindLabel(value);
        PushToast("Backend sẽ được áp dụng sau khi khởi động lại app.");
        UpdateBackendMismatchBanner();
        RefreshSafeShellIoDisplay();
        InvalidateBetaIoCheckIfRoutingChanged();
        // Measurement readiness is touched only on the restart-pending path, not when the kind
        // already matches.
        TouchMeasurementReadinessOnIoChange();
    }

        /// <summary>BOX-UPDATER-CHANNEL-LOCK-STABLE-BETA R3 — channel UI always follows exe marker, not persisted combo.</summary>
        partial void OnSelectedUpdateChannelNameChanged(string value)
    {
        if (_mainViewModelInitializing || _restoringSession || _applyingUserAppSettings)
        {
            return;
        }

        // The channel is fixed by the build kind. Any other value is overwritten, which runs this
        // handler once more with the fixed value, and that call matches and stops.
        var locked = UpdateChannelResolver.IsBetaBuild() ? "Beta" : "Stable";
        if (!string.Equals(value, locked, StringComparison.OrdinalIgnoreCase))
        {
            SelectedUpdateChannelName = locked;
        }
    }

        partial void OnSelectedMicChanged(AudioDeviceItem? value)
    {
        if (!_mainViewModelInitializing && !_restoringSession)
        {
            // Measure arming is invalidated only for user-driven changes, not during startup or
            // session restore.
            InvalidateMeasureIoArm();
        }

        // When the change comes from OnSelectedMicDeviceIdChanged, the flag is already set and the
        // ID is not written back. Otherwise the ID is written with the flag set, so the ID handler
        // returns at once instead of resolving the item again.
        if (!_ioComboSync)
        {
            var mid = value?.DeviceId;
            // Device IDs are compared ordinally, so a difference only in case counts as a
            // different device.
            if (!string.Equals(mid, SelectedMicDeviceId, StringComparison.Ordinal))
            {
                _ioComboSync = true;
                try
                {
                    SelectedMicDeviceId = mid;
                }
                finally
                {
                    _ioComboSync = false;
                }
            }
        }

        DiagnosticLog.Audio($"SelectedInput changed: before Name='{_diagPrevMic?.DisplayName ?? "null"}' Id='{_diagPrevMic?.DeviceId ?? "—"}'");
        DiagnosticLog.Audio($"SelectedInput changed: after Name='{value?.DisplayName ?? "null"}' Id='{value?.DeviceId ?? "—"}'");
        // The previous item is kept only so the next change can log its before and after values.
        _diagPrevMic = value;
        // During a device list refresh, only the ID sync and logging run. Command states,
        // summaries and the input monitor are left for the code that runs the refresh.
        if (_refreshingDevices)
        {
            return;
        }
        RefreshNextStep();
        if (!_mainViewModelInitializing)
        {
            SyncAudioHardwareStatus();
        }
        if (!_mainViewModelInitializing && !_restoringSession)
        {
            RequestInputMonitorIfExplicitlyNeeded("OnSelectedMicChanged");
        }
        // These commands depend on a mic being selected, so their CanExecute is re-evaluated.
        ToggleCalToneCommand.NotifyCanExecuteChanged();
        MicCal5SecondsCommand.NotifyCanExecuteChanged();
        TogglePinkRtaPlayCommand.NotifyCanExecuteChanged();
        ToggleNoiseTfPlayCommand.NotifyCanExecuteChanged();
        RunBetaIoCheckCommand.NotifyCanExecuteChanged();
        MeasureCommand.NotifyCanExecuteChanged();
        RefreshStatusBarSummaries();
        if (!_mainViewModelInitializing && !_restoringSession)
        {
            RefreshResultSummaryDashboard();
        }
        InvalidateAutoEqSignalPreflightIfRoutingChanged();
        InvalidateBetaIoCheckIfRoutingChanged();
        RefreshAutoEqWizardSession();
    }

        partial void OnSelectedOutputChanged(AudioDeviceItem? value)
    {
        if (!_mainViewModelInitializing && !_restoringSession)
        {
            InvalidateMeasureIoArm();
        }

        // This mirrors the mic path: when the output-ID handler caused this change it is not
        // echoed back, and otherwise the ID is written with the sync flag set.
        if (!_ioComboSync)
        {
            var oid = value?.DeviceId;
            if (!string.Equals(oid, SelectedOutputDeviceId, StringComparison.Ordinal))
            {
                _ioComboSync = true;
                try
                {
                    SelectedOutputDeviceId = oid;
                }
                finally
                {
                    _ioComboSync = false;
                }
            }
        }

        DiagnosticLog.Audio($"SelectedOutput changed: before Name='{_diagPrevOut?.DisplayName ?? "null"}' Id='{_diagPrevOut?.DeviceId ?? "—"}'");
        DiagnosticLog.Audio($"SelectedOutput changed: after Name='{value?.DisplayName ?? "null"}' Id='{value?.DeviceId ?? "—"}'");
        DiagnosticLog.Audio("OnSelectedOutputChanged: RTA sẽ restart async (TryStartInputMonitorAsync: stop live RTA → StopCapture → StopPlayback → InitOutput → InitInput → StartCaptureWithRetry)");
        _diagPrevOut = value;
        if (_refreshingDevices)
        {
            return;
        }
        RefreshNextStep();
        if (!_mainViewModelInitializing)
        {
            SyncAudioHardwareStatus();
        }
        ToggleCalToneCommand.NotifyCanExecuteChanged();
        MeasureCommand.NotifyCanExecuteChanged();
        if (!_mainViewModelInitializing && !_restoringSession)
        {
            RequestInputMonitorIfExplicitlyNeeded("OnSelectedOutputChanged");
        }
        if (!_mainViewModelInitializing && !_restoringSession && !_refreshingDevices)
        {
            // The rollback watch is started or restarted only for a user-driven output change,
            // with the newly selected item.
            StartOrRestartOutputRollbackWatch(value);
        }
        RefreshStatusBarSummaries();
        if (!_mainViewModelInitializing && !_restoringSession)
        {
            RefreshResultSummaryDashboard();
        }
        InvalidateAutoEqSignalPreflightIfRoutingChanged();
        InvalidateBetaIoCheckIfRoutingChanged();
        RefreshAutoEqWizardSession();
    }

        partial void OnSelectedMicDeviceIdChanged(string? value)
    {
            // A set flag means SelectedMic is being written from the item handler, so resolving
            // here would only repeat that work.
            if (_ioComboSync)
            {
                return;
            }

            _ioComboSync = true;
            try
            {
                // A null or empty ID clears the selection. Any other ID is looked up in the mic
                // inputs and the ASIO driver names.
                var resolved = string.IsNullOrEmpty(value)
                    ? null
                    : OperatorIoDeviceCatalog.ResolveEndpointItem(value, MicInputs, AsioDriverNames);
                SelectedMic = resolved;
            }
            finally
            {
                _ioComboSync = false;
            }

            // The pinned ID is recorded only outside a device refresh, so the refresh writing IDs
            // does not replace the user's pin.
            if (!_refreshingDevices)
            {
                _pinnedInputDeviceId = value;
            }

            // The rest of the handler is skipped during a refresh, like the item handler's early
            // return.
            if (_refreshingDevices)
            {
                return;
            }

            InvalidateDelayBaselineIfRoutingChanged();
            TouchMeasurementReadinessOnIoChange();
            RefreshWasapiOperatorChannelUi();
    }

        /// <summary>COMBO-SYNC-PATCH-V1: typed output endpoint ID drives SelectedOutput.</summary>
        partial void OnSelectedOutputDeviceIdChanged(string? value)
    {
            if (_ioComboSync)
            {
                return;
            }

            _ioComboSync = true;
            try
            {
                // Output IDs resolve the same way as mic IDs, but against the output list.
                var resolved = string.IsNullOrEmpty(value)
                    ? null
                    : OperatorIoDeviceCatalog.ResolveEndpointItem(value, Outputs, AsioDriverNames);
                SelectedOutput = resolved;
            }
            finally
            {
                _ioComboSync = false;
            }

            if (!_refreshingDevices)
            {
                _pinnedOutputDeviceId = value;
            }

            if (_refreshingDevices)
            {
                return;
            }

            InvalidateDelayBaselineIfRoutingChanged();
            TouchMeasurementReadinessOnIoChange();
            RefreshWasapiOperatorChannelUi();
    }

        partial void OnSelectedSampleRateChanged(string value)
    {
        // A blank rate is shown as a dash.
        SampleRateDisplay = string.IsNullOrWhiteSpace(SelectedSampleRate) ? "—" : SelectedSampleRate;
        // Dropping the cached analyzer means none built for the old rate is reused.
        _fftAnalyzer = null;
        RefreshSweepQualityOptionLabels();
        // The input monitor is not restarted while a measurement is running.
        if (!_mainViewModelInitializing && !_restoringSession && !IsMeasuring)
        {
            RequestInputMonitorIfExplicitlyNeeded("OnSelectedSampleRateChanged");
        }

        if (!_mainViewModelInitializing && !_restoringSession && !_applyingUserAppSettings)
        {
            InvalidateIoReadyOnSampleRateChanged();
        }
        InvalidateDelayBaselineIfRoutingChanged();

        if (!_mainViewModelInitializing && !_restoringSession && !_applyingUserAppSettings)
        {
            InvalidateMeasureIoArm();
        }

        TouchMeasurementReadinessOnIoChange();
        RefreshStatusBarSummaries();
        RefreshAdvancedIoStatusLines();
        OnPropertyChanged(nameof(IoConfigActualSampleRateLine));
        OnPropertyChanged(nameof(ShowIoConfigSampleRateFallbackWarning));
        OnPropertyChanged(nameof(IoConfigSampleRateFallbackWarningLine));
        IoTestCenterStatusChanged?.Invoke();
        // The rate is saved right away through TrySave, not through the scheduled save, and the
        // returned value is discarded. The save is also skipped while _suppressAppSettingsPersist
        // is set.
        if (!_mainViewModelInitializing && !_restoringSession && !_applyingUserAppSettings && !_suppressAppSettingsPersist)
        {
            _ = AppSettingsStore.TrySave(CaptureUserAppSettings());
        }
    }

        partial void OnSelectedBufferChanged(string value)
    {
        // Header metrics are synced on every buffer change, including during startup.
        SyncHeaderMetrics();
        // A user-driven buffer change resets the I/O test center and the Beta I/O check, and a
        // toast tells the user to apply routing and check I/O again.
        if (!_mainViewModelInitializing && !_restoringSession && !_applyingUserAppSettings)
        {
            DiagnosticLog.CheckIoRouting("[IO-READY-SNAPSHOT] invalidated reason=buffer_changed");
            InvalidateIoTestCenterOnRoutingChange();
            ResetBetaIoCheckState("Đổi buffer — Apply Routing và Check I/O lại.");
            PushToast("Đổi buffer — bấm Apply Routing và Check I/O lại.");
        }

        InvalidateDelayBaselineIfRoutingChanged();
        if (!_mainViewModelInitializing && !_restoringSession && !_applyingUserAppSettings)
        {
            InvalidateMeasureIoArm();
        }

        TouchMeasurementReadinessOnIoChange();
        RefreshAdvancedIoStatusLines();
    }

        partial void OnPhaseUnwrapEnabledChanged(bool value)
    {
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        ZenveTecDiag.Log($"[PhaseDisplay] Unwrap selection changed: {value}");
        QueuePhaseDisplayToolbarRefresh($"Unwrap={value}", MainViewModel.PhaseDisplayToolbarRefreshKind.UnwrapChanged);
    }

        partial void OnPhaseToolsWrapModeChanged(string value)
    {
        // The log call comes before the guards, so programmatic changes are recorded too.
        LogPhaseToolsRefresh($"WrapMode changed -> '{value}' (programmatic={_isRefreshingPhaseToolsUi})");
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        // _isRefreshingPhaseToolsUi is set while the refresh code itself writes these values, and
        // returning here keeps a refresh from queueing another refresh.
        if (_isRefreshingPhaseToolsUi)
        {
            return;
        }

        // Passing immediate: false lets the request be deferred rather than run at once.
        RequestPhaseToolsRefresh("Wrap mode changed", userTriggered: true, immediate: false);
    }

        partial void OnPhaseToolsSmoothingModeChanged(string value)
    {
        LogPhaseToolsRefresh($"SmoothingMode changed -> '{value}' (programmatic={_isRefreshingPhaseToolsUi})");
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        if (_isRefreshingPhaseToolsUi)
        {
            return;
        }

        RequestPhaseToolsRefresh("Smoothing changed", userTriggered: true, immediate: false);
    }

        partial void OnPhaseToolsShowAlignmentHelperChanged(bool value)
    {
        LogPhaseToolsRefresh($"AlignmentHelper changed -> {value} (programmatic={_isRefreshingPhaseToolsUi})");
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        if (_isRefreshingPhaseToolsUi)
        {
            return;
        }

        RequestPhaseToolsRefresh("Alignment helper toggled", userTriggered: true, immediate: false);
    }

        partial void OnIsPhaseToolsExpandedChanged(bool value)
        => OnPropertyChanged(nameof(PhaseToolsExpandButtonText));

        partial void OnSelectedInspectorTabIndexChanged(int value)
    {
        RefreshUiPanelActiveFlags();
        // The inspector tab is persisted only when the EQ control panel is expanded and persisting
        // is not suppressed or already part of a settings apply.
        if (!_suppressAppSettingsPersist && !_applyingUserAppSettings && IsEqControlPanelExpanded)
        {
            SchedulePersistUserAppSettings();
        }
    }

        partial void OnIsAnalyzerSweepDelayOverlayVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMainWindowSweepResultMiniCard));
        OnPropertyChanged(nameof(ShowAnalyzerSweepDelayFloatingOverlay));
        NotifyChartDelayPanelDisplayChanged();
    }

        partial void OnSweepReferenceSelectionIndexChanged(int value)
    {
        // The index must lie in 0..2, so for example 5 becomes 2 and -1 becomes 0. That write runs
        // this handler again with the clamped value, and the outer call then continues, so the
        // steps below run twice.
        var safe = value is >= 0 and <= 2;
        if (!safe)
        {
            SweepReferenceSelectionIndex = System.Math.Clamp(value, 0, 2);
        }

        // Setting NaN clears the smoothed reference level, so readings from the previous reference
        // selection are not carried over.
        _refDbfsEmaUi = double.NaN;
        InvalidateDelayBaselineIfRoutingChanged();
        InvalidateAutoEqSignalPreflightIfRoutingChanged();
        InvalidateBetaIoCheckIfRoutingChanged();
        RefreshIoRoutingDisplay();
        RefreshAutoEqWizardSession();
        RefreshSafeShellIoDisplay();
        // These operator properties are derived from the reference selection, so each is raised
        // explicitly.
        OnPropertyChanged(nameof(OperatorWasapiReferenceSourceIndex));
        OnPropertyChanged(nameof(ShowOperatorWasapiRefChannelSelector));
        OnPropertyChanged(nameof(OperatorWasapiUsesExternalRef));
        RefreshWasapiOperatorChannelUi();
    }
}
