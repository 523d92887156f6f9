/*
 * Holds the change handlers for the view model's observable properties, which the toolkit's
 * generated setters call after each value change. Most handlers do nothing, or only raise
 * dependent notifications, while `_mainViewModelInitializing` or `_restoringSession` is set, so
 * bulk loads skip side effects. Several pairs of linked properties write each other. The flags
 * `_applyingSweepComparisonModePreset` and `_applyingSweepMagnitudePhaseDisplayMode` stop those
 * writes from bouncing back and forth. Some handlers correct an invalid value by setting the
 * property again and returning, so the side effects run once, in the nested call, with the valid
 * value.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Spl;
using MineLix.Services.Ui;
using MineLix.Views;
using MineLix.Services.Updates;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.LinearAlgebra;
using NAudio.CoreAudioApi;
using NAudio.Wasapi;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    partial void OnSweepMicInputChannelIndexChanged(int value)
    {
        // The requested channel index is passed through the helper together with the current
        // WASAPI mic channel count, so a stale or out-of-range index from the UI or a restored
        // session is not used as is.
        var clamped = OperatorWasapiChannelHelper.ClampChannelIndex(value, _wasapiMicChannelCount);
        if (clamped != value)
        {
            // Writing the corrected index re-enters this handler with the valid value, and that
            // nested call runs all the routing side effects; returning here keeps them from
            // running a second time.
            SweepMicInputChannelIndex = clamped;
            return;
        }

        // Resetting this UI level value to NaN drops the value built from the previous channel, so
        // it is not mixed with readings from the new one.
        _micDbfsEmaUi = double.NaN;
        // The three invalidations run before the refresh calls below, so the routing display,
        // wizard session and channel UI are rebuilt from state that has already been cleared for
        // the new routing.
        InvalidateDelayBaselineIfRoutingChanged();
        InvalidateAutoEqSignalPreflightIfRoutingChanged();
        InvalidateBetaIoCheckIfRoutingChanged();
        RefreshIoRoutingDisplay();
        RefreshAutoEqWizardSession();
        RefreshWasapiOperatorChannelUi();
        LogOperatorIoRouting();
        // Both commands re-check whether they can execute, because the routing they depend on has
        // just changed.
        RunBetaIoCheckCommand.NotifyCanExecuteChanged();
        MeasureCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedSweepDisplaySmoothingChanged(string value)
    {
        // No preference handling happens during startup, during a session restore or while an
        // operator delay insert is in progress, so values set by those flows are taken as given.
        if (_mainViewModelInitializing
            || _restoringSession
            || _operatorDelayInsertInProgress)
        {
            return;
        }

        if (_suppressSweepDisplayPreferenceChanges)
            return;

        if (_syncingChartOctaveResolution)
            return;

        // Comparison mode accepts only "Off", "1/24 oct" and "1/48 oct". Any other choice is
        // replaced by "Off". The nested call then passes this check and does the real work.
        if (IsSweepComparisonModeEnabled
            && !string.Equals(value, "Off", StringComparison.Ordinal)
            && !string.Equals(value, "1/24 oct", StringComparison.Ordinal)
            && !string.Equals(value, "1/48 oct", StringComparison.Ordinal))
        {
            SelectedSweepDisplaySmoothing = "Off";
            return;
        }

        // The Smaart compare view rejects the wizard's default smoothing and "1/12 oct" and falls
        // back to "Off" in the same re-entrant way.
        if (IsSmaartCompareViewActive
            && (string.Equals(value, AutoEqWizardDefaultSmoothing, StringComparison.Ordinal)
                || string.Equals(value, "1/12 oct", StringComparison.Ordinal)))
        {
            SelectedSweepDisplaySmoothing = "Off";
            return;
        }

        // RTA resolution and comparison mode are synced before anything is redrawn, so the chart
        // refresh below uses the new smoothing.
        SyncRtaDisplayResolutionFromSweepSmoothing(value);
        UpdateSweepDisplayComparisonModeFromCurrentOptions();
        Services.Audio.ZenveTecDiag.Log($"[PhaseDisplay] Smooth selection changed: {value}");

        // With a valid sweep, the magnitude octave display is applied at once and only the phase
        // smoothing is queued. Without a sweep, a toolbar refresh is queued instead.
        if (LastSweepValid)
        {
            ApplySweepOctaveDisplayImmediate();
            QueueSweepPhaseOnlySmoothingRefresh($"Smooth={value}");
            return;
        }

        QueuePhaseDisplayToolbarRefresh($"Smooth={value}", PhaseDisplayToolbarRefreshKind.SmoothingChanged);
    }

    /// <summary>
    /// Toggling mic calibration re-derives the comparison mode and redraws the magnitude traces
    /// without rescaling the dB axis.
    /// </summary>
    partial void OnIsSweepDisplayMicCalibrationEnabledChanged(bool value)
    {
        if (_mainViewModelInitializing || _restoringSession)
            return;
        if (_suppressSweepDisplayPreferenceChanges)
            return;

        UpdateSweepDisplayComparisonModeFromCurrentOptions();
        ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: false);
    }

    partial void OnSelectedSweepDisplayComparisonModeChanged(string value)
    {
        if (_mainViewModelInitializing || _restoringSession)
            return;
        // While one of the two comparison toggle handlers below is assigning the mode, this
        // handler exits early, so the preset values they set are not processed again here.
        if (_applyingSweepComparisonModePreset)
            return;

        // `_syncingSmaartCompareToggle` is checked so that a mode change started by the toggle
        // sync does not write back into the toggle again.
        if (!_syncingSmaartCompareToggle)
            SyncSmaartCompareToggleFromMode(value);

        ApplySweepDisplayComparisonModeSelection(value);
        NotifySmaartCompareDisplayUiChanged();
        ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: false);
        RefreshOperatorCleanChartStatus();
        RefreshSweepTrebleWarningDisplay();
    }

    partial void OnIsSmaartCompareViewEnabledChanged(bool value)
    {
        // These dependent properties are raised before the init/restore check, so bindings stay
        // correct even while a session is being loaded.
        OnPropertyChanged(nameof(IsSmaartCompareViewActive));
        OnPropertyChanged(nameof(ShowSmaartCompareChartCornerLabel));
        OnPropertyChanged(nameof(ShowSmaartCompareViewStatusLine));
        OnPropertyChanged(nameof(SmaartCompareViewStatusLine));

        if (_mainViewModelInitializing || _restoringSession)
            return;

        _applyingSweepComparisonModePreset = true;
        try
        {
            // Turning the Smaart compare view on switches the raw comparison mode off first,
            // keeping the two views mutually exclusive, and then selects the Smaart display mode.
            if (value)
            {
                if (IsSweepComparisonModeEnabled)
                    IsSweepComparisonModeEnabled = false;
                SelectedSweepDisplayComparisonMode = SmaartCompareDisplayMode;
            }
            else if (string.Equals(SelectedSweepDisplayComparisonMode, SmaartCompareDisplayMode, StringComparison.Ordinal))
            {
                // When the view is turned off, the mode is reset to "Smoothed" only if it still
                // shows the Smaart mode. A mode the user picked in the meantime is kept.
                SelectedSweepDisplayComparisonMode = "Smoothed";
            }
        }
        finally
        {
            // The finally block clears the guard even if one of the setters above throws, so later
            // mode changes are not blocked for good.
            _applyingSweepComparisonModePreset = false;
        }

        // The display preset and chart refresh apply only when the view was turned on. Turning it
        // off leaves the chart to the mode change above.
        if (!value)
            return;

        ApplySmaartCompareDisplayPreset();
        ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: false);
        RefreshOperatorCleanChartStatus();
    }

    partial void OnIsSweepComparisonModeEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(SweepComparisonModeStatusText));

        if (_mainViewModelInitializing || _restoringSession)
            return;

        _applyingSweepComparisonModePreset = true;
        try
        {
            // Entering comparison mode turns off the Smaart view, selects "Raw Canonical" and
            // disables mic calibration. Smoothing other than "Off" or "1/24 oct" is forced to
            // "Off", so "1/48 oct" is also dropped here even though the smoothing handler would
            // accept it.
            if (value)
            {
                if (IsSmaartCompareViewEnabled)
                    IsSmaartCompareViewEnabled = false;
                SelectedSweepDisplayComparisonMode = "Raw Canonical";
                IsSweepDisplayMicCalibrationEnabled = false;
                if (!string.Equals(SelectedSweepDisplaySmoothing, "Off", StringComparison.Ordinal)
                    && !string.Equals(SelectedSweepDisplaySmoothing, "1/24 oct", StringComparison.Ordinal))
                {
                    SelectedSweepDisplaySmoothing = "Off";
                }
            }
            else
            {
                // Leaving comparison mode undoes those choices: "Raw Canonical" becomes
                // "Smoothed", mic calibration is turned back on, and "Off" smoothing is replaced
                // by the helper's default sweep smoothing label.
                if (string.Equals(SelectedSweepDisplayComparisonMode, "Raw Canonical", StringComparison.Ordinal))
                    SelectedSweepDisplayComparisonMode = "Smoothed";
                if (!IsSweepDisplayMicCalibrationEnabled)
                    IsSweepDisplayMicCalibrationEnabled = true;
                if (string.Equals(SelectedSweepDisplaySmoothing, "Off", StringComparison.Ordinal))
                {
                    SelectedSweepDisplaySmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;
                }
            }
        }
        finally
        {
            _applyingSweepComparisonModePreset = false;
        }

        // The comparison mode is re-derived and the chart redrawn after the guard is cleared, so
        // this runs once for the whole batch of changes instead of once per setter.
        UpdateSweepDisplayComparisonModeFromCurrentOptions();
        ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: false);
    }

    partial void OnShowSweepPhaseChanged(bool value)
    {
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        // When the mode-string handler is the one setting `ShowSweepPhase`, this handler stops
        // here, which ends the two-way sync between the bool and the string.
        if (_applyingSweepMagnitudePhaseDisplayMode)
        {
            return;
        }

        _applyingSweepMagnitudePhaseDisplayMode = true;
        try
        {
            // While the guard is set, the mode-string handler only mirrors the value back and
            // returns, so the phase display refresh below runs just once, from this handler.
            SelectedSweepMagnitudePhaseDisplayMode = value
                ? "Magnitude + Phase"
                : "Magnitude only";
        }
        finally
        {
            _applyingSweepMagnitudePhaseDisplayMode = false;
        }

        RefreshSweepPhaseDisplay();
    }

    partial void OnSelectedSweepMagnitudePhaseDisplayModeChanged(string value)
    {
        if (_mainViewModelInitializing || _restoringSession)
            return;

        // When this change comes from the `ShowSweepPhase` handler, only the bool is mirrored and
        // the log and toolbar refresh are skipped; that handler refreshes the phase display
        // itself.
        if (_applyingSweepMagnitudePhaseDisplayMode)
        {
            // Every mode string except "Magnitude only" counts as showing phase.
            ShowSweepPhase = !string.Equals(value, "Magnitude only", StringComparison.Ordinal);
            return;
        }

        _applyingSweepMagnitudePhaseDisplayMode = true;
        try
        {
            ShowSweepPhase = !string.Equals(value, "Magnitude only", StringComparison.Ordinal);
        }
        finally
        {
            _applyingSweepMagnitudePhaseDisplayMode = false;
        }

        Services.Audio.ZenveTecDiag.Log($"[PhaseDisplay] View selection changed: {value}");
        QueuePhaseDisplayToolbarRefresh($"View={value}", PhaseDisplayToolbarRefreshKind.ViewModeChanged);
    }

    partial void OnIsEqControlPanelExpandedChanged(bool value)
    {
        // Collapsing the panel saves the current inspector tab. Expanding it restores the saved
        // tab, clamped to 0..8; a saved 11 comes back as 8, and a negative saved index means
        // nothing is restored.
        if (!value)
            _savedInspectorTabIndex = SelectedInspectorTabIndex;
        else if (_savedInspectorTabIndex >= 0)
            SelectedInspectorTabIndex = Math.Clamp(_savedInspectorTabIndex, 0, 8);
        RefreshUiPanelActiveFlags();
    }

    partial void OnRefMeterNormalizedChanged(double value)
    {
        // The sidebar meter follows the reference meter only when it is not showing cable-test
        // meters, which presumably drive that property themselves.
        if (!OperatorSidebarUsesCableTestMeters)
            OnPropertyChanged(nameof(OperatorSidebarRefMeterNormalized));
    }

    partial void OnMicMeterNormalizedChanged(double value)
    {
        // The mic sidebar meter follows the same rule as the reference meter above.
        if (!OperatorSidebarUsesCableTestMeters)
            OnPropertyChanged(nameof(OperatorSidebarMicMeterNormalized));
    }

    partial void OnMicLiveBandChanged(LiveSignalBand value)
    {
        // The wizard session is refreshed only while its panel is visible; room EQ commands are
        // re-checked in every case.
        NotifyRoomEqCommandsChanged();
        if (ShowAutoEqWizardPanel)
            RefreshAutoEqWizardSession();
    }

    partial void OnSplOffsetDbChanged(double value)
    {
        // The offset is pushed to the SPL meter even during init or restore, so the meter always
        // matches the stored value; only the health refresh is skipped then.
        _splMeter.CalibrationOffsetDb = value;
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshMeasurementHealth();
    }

    partial void OnSelectedWeightingChanged(string value)
    {
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshMeasurementHealth();
    }

    partial void OnSelectedTimeWeightingChanged(string value)
    {
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshMeasurementHealth();
    }

    partial void OnIsMicCalibrationLoadedChanged(bool value)
        => OnAutoEqWizardMicCalibrationChanged();

    partial void OnSplWorkflowCalibratedChanged(bool value)
    {
        RefreshSplWorkflowStatusUi();
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshMeasurementHealth();
    }

    partial void OnSplReferenceSplInputChanged(string value)
    {
        // The SPL level lamps are recomputed against the new reference input when they should be
        // driven, and are set back to idle otherwise.
        if (ShouldDriveSplLevelLamps)
            UpdateSplSignalIndicators(_splMeter);
        else
            ResetSplLevelLampsIdle();
    }

    partial void OnIsCalTonePlayingChanged(bool value)
    {
        ToggleCalToneCommand.NotifyCanExecuteChanged();
        SyncMicCalChartDisplay();
        OnPropertyChanged(nameof(ShowMicCalOneKhzBandLevelRow));
        // The 1 kHz band text is cleared only when neither the cal tone nor the 5-second capture
        // is active, so ending one of them while the other still runs keeps the reading.
        if (!IsCalTonePlaying && !IsMicCal5sBusy)
            MicCalOneKhzBandLevelText = string.Empty;
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshMeasurementHealth();
    }

    partial void OnIsMicCal5sBusyChanged(bool value)
    {
        MicCal5SecondsCommand.NotifyCanExecuteChanged();
        SyncMicCalChartDisplay();
        OnPropertyChanged(nameof(ShowMicCalOneKhzBandLevelRow));
        // This is the same check as in the cal tone handler, so either activity ending last clears
        // the text.
        if (!IsCalTonePlaying && !IsMicCal5sBusy)
            MicCalOneKhzBandLevelText = string.Empty;
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshMeasurementHealth();
    }

    partial void OnShowRawMeasuredOverlayChanged(bool value)
        => SyncRawMeasuredOverlay();

    partial void OnShowSolverMeasuredOverlayChanged(bool value)
        => SyncSolverMeasuredOverlay();

    partial void OnShowTargetReferenceCurveChanged(bool value)
    {
        // Target curve visibility is not synced while user app settings are being applied, so a
        // bulk settings load does not redraw the curve.
        if (_mainViewModelInitializing || _restoringSession || _applyingUserAppSettings)
            return;
        SyncTargetReferenceCurveVisibility();
    }

    partial void OnLastSweepValidChanged(bool value)
    {
        OnPropertyChanged(nameof(CanResetSession));
        OnPropertyChanged(nameof(ResetButtonTooltip));
        OnPropertyChanged(nameof(ShowChartPanelReadyPlaceholder));
        OnPropertyChanged(nameof(ShowSweepChartViewSelector));
        ResetCommand.NotifyCanExecuteChanged();
        SavePhaseToolsExpandedSnapshotCommand.NotifyCanExecuteChanged();
        RefreshMeasurementSnapshotCommandStates();
        // The delay overlay is skipped only during initialization, while the magnitude redraw
        // below is skipped during a restore as well.
        if (!_mainViewModelInitializing)
            RefreshAnalyzerSweepDelayOverlay();
        RefreshOperatorAutoPanelUi();
        if (!_mainViewModelInitializing && !_restoringSession)
            ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: false);
        // The phase tools refresh runs immediately when the sweep becomes invalid, so stale phase
        // tools disappear at once; a newly valid sweep may use a deferred refresh.
        RequestPhaseToolsUiRefresh(immediate: !value);
        SuggestEqCommand.NotifyCanExecuteChanged();
        NotifySweepTraceExportCommandsCanExecuteChanged();
    }

    partial void OnSelectedSignalTypeChanged(string value)
    {
        // The legacy selector maps "Sweep" (any case) to sweep mode and every other non-null value
        // to pink RTA. The mode is switched only when it differs, and
        // `_suppressOperatorModeSwitch` stops a switch that is already setting this property from
        // recursing.
        if (!_suppressOperatorModeSwitch && ShowOperatorLegacySignalTypeSelector && value != null)
        {
            var desired = string.Equals(value, "Sweep", StringComparison.OrdinalIgnoreCase)
                ? OperatorMeasurementMode.Sweep
                : OperatorMeasurementMode.PinkRta;
            if (_operatorMeasurementMode != desired)
                SwitchOperatorMeasurementMode(desired, "legacy_signal_type");
        }

        // Changing the excitation signal resets the RTA smoothing state, the chart throttle and
        // the measure accumulator, so no averages carry over from the previous signal.
        ResetRtaDisplaySmoothState(resetChartThrottle: true);
        ResetRtaMeasureAccumulator("excitation_signal_change");
        RefreshNextStep();
        NotifyOperatorExcitationSignalUi();
        RefreshPinkRtaPlayUi();
        OnPropertyChanged(nameof(PinkNoiseStatusLine));
        OnPropertyChanged(nameof(ShowPinkNoiseStatusLine));
        OnPropertyChanged(nameof(ShowPinkRtaCaptureModeSelector));
        OnPropertyChanged(nameof(ShowPinkRtaCaptureStatusLine));
        NotifyRtaChartOctaveSelectorChanged();
        RefreshRtaChartDisplaySelectors();
        if (IsPinkNoiseSignalType(value) && !IsMeasuring)
            ApplyPinkIdleMonitorChartState();
        ApplyExcitationSignalViewDefaults();
        NotifySweepQualityUiChanged();
        OnPropertyChanged(nameof(ShowOperatorBetaIoCheckPanel));
        // The sweep delay overlay is shown only for a sweep signal and is cleared for every other
        // signal.
        if (string.Equals(value, "Sweep", StringComparison.OrdinalIgnoreCase))
            RefreshAnalyzerSweepDelayOverlay();
        else
            ClearAnalyzerSweepDelayOverlay();
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshMeasurementHealth();
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshResultSummaryDashboard();
        if (!_mainViewModelInitializing && !_restoringSession)
            ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: false);
    }

    partial void OnIsMeasuringChanged(bool value)
    {
        // `IsMeasuring` can change off the UI thread. In that case the side effects are queued
        // with BeginInvoke at Normal priority, so they run later on the dispatcher, not before the
        // setter returns.
        if (!UiAppDispatcher.CheckAccess())
        {
            UiAppDispatcher.BeginInvoke(() => ApplyIsMeasuringChangedSideEffects(value), DispatcherPriority.Normal);
            return;
        }

        ApplyIsMeasuringChangedSideEffects(value);
    }

    partial void OnMeasurementProgressChanged(double value)
    {
        OnPropertyChanged(nameof(SweepMeasureProgressLine));
        OnPropertyChanged(nameof(ShowSweepMeasureProgressLine));
        // Progress is shown with no decimals, so 42.6 appears as "Sweeping… 43%". An infinite pink
        // capture has no end point, so its status line is built by a separate helper instead of a
        // percentage.
        if (IsMeasuring && string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
            DisplayPipelineStatus = $"Sweeping… {value:0}%";
        else if (IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType) && !IsPinkInfiniteCapture)
            DisplayPipelineStatus = $"Measuring pink noise RTA… {value:0}%";
        else if (IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType) && IsPinkInfiniteCapture)
            UpdatePinkRtaCaptureStatusLine();
    }

    partial void OnSelectedSmoothingChanged(string value)
    {
        // A display smoothing change restarts the RTA smoothing and the accumulator but keeps the
        // chart throttle, unlike a signal change.
        ResetRtaDisplaySmoothState(resetChartThrottle: false);
        ResetRtaMeasureAccumulator("display_smoothing_change");
    }

    partial void OnSelectedTargetPresetChanged(TargetCurvePresetItem value)
    {
        RefreshNextStep();
        // The target curve is not drawn here in vocal mic or Galbevel triple sweep mode, which
        // draw their own targets.
        if (!_mainViewModelInitializing
            && !_restoringSession
            && !IsVocalMicAutoEqMode
            && !IsGalbevelTripleSweepMode)
        {
            UpdateTargetCurveOnPlot();
        }
        NotifyRoomEqCommandsChanged();
    }

    partial void OnSelectedAnalysisModeItemChanged(MeasurementModeUiItem? value)
    {
        // AutoEq analysis modes are handed to `EnsureBetaSafeAnalysisModeSelection`, and none of
        // the refreshes below run for that selection.
        if (value != null && IsAutoEqAnalysisMode(value.Mode))
        {
            EnsureBetaSafeAnalysisModeSelection();
            return;
        }
        OnPropertyChanged(nameof(IsVocalMicAutoEqMode));
        OnPropertyChanged(nameof(IsStandardRtaMode));
        OnPropertyChanged(nameof(IsGalbevelLockedAutoEqMode));
        OnPropertyChanged(nameof(IsGalbevelTripleSweepMode));
        OnPropertyChanged(nameof(ShowGalbevelLockedCustomTargetControls));
        OnPropertyChanged(nameof(ShowGalbevelLockedCustomTargetSolveHint));
        OnPropertyChanged(nameof(ShowGalbevelLockedExternalTargetLibrary));
        // This range test depends on the enum order: every member between GalbevelLockedAutoEq and
        // GalbevelTripleSweep counts as a Galbevel mode. A null selection also clears the manual overlay
        // flags.
        if (value?.Mode is not (>= MeasurementAnalysisMode.GalbevelLockedAutoEq and <= MeasurementAnalysisMode.GalbevelTripleSweep))
        {
            ManualEq.GalbevelLockedSuppressManualPredictedOverlay = false;
            ManualEq.GalbevelLockedForceHideManualVisual = false;
        }

        RefreshGalbevelLockedTargetStatusUi();
        RefreshGalbevelFamilySummaryLine();
        // During init or restore only the next-step hint is refreshed; overlays, progress and
        // dashboards wait for normal use.
        if (_mainViewModelInitializing || _restoringSession)
        {
            RefreshNextStep();
            return;
        }

        // Vocal Mic AutoEQ only: clear measured-delivery overlay until a new measurement (no dashboard/baseline purge).
        if (value?.Mode == MeasurementAnalysisMode.VocalMicAutoEq && AnalysisPlot != null && !LastSweepValid)
            ClearMeasuredRtaDisplaySnapshot(AnalysisPlot);

        if (value?.Mode is >= MeasurementAnalysisMode.GalbevelLockedAutoEq and <= MeasurementAnalysisMode.GalbevelTripleSweep)
        {
            // Entering any Galbevel mode clears the locked progress and UI lines and shows the
            // triple sweep intro line before the target plot is rebuilt.
            ResetGalbevelLockedProgress(resetUiLines: true);
            GalbevelLockedPhaseSummary = GetGalbevelTripleSweepIntroLine();
            RefreshGalbevelLockedSummaryText();
        }

        RefreshTargetPlotUnified();
        RefreshNextStep();
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshAnalyzerSweepDelayOverlay();
        SyncMeasurementFlowState();
        RefreshStatusBarSummaries();
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshResultSummaryDashboard();
    }

    partial void OnSelectedVocalTargetProfileItemChanged(VocalTargetProfileUiItem? value)
    {
        if (_mainViewModelInitializing || _restoringSession)
            return;

        if (IsVocalMicAutoEqMode)
            ApplyVocalTargetToPlot();
        RefreshNextStep();
    }

    partial void OnSelectedGalbevelSpeakerModelItemChanged(GalbevelSpeakerModelUiItem? value)
    {
        RefreshGalbevelFamilySummaryLine();
        // A speaker model change outside settings loads and restores invalidates the FIR verify
        // state and redraws the locked target overlay when a plot exists; the family summary line
        // is refreshed in every case.
        if (!_mainViewModelInitializing && !_restoringSession && !_applyingUserAppSettings)
        {
            InvalidateFirOfficialVerifyState("Verify invalidated: driver profile changed.");
            if (AnalysisPlot != null)
                RefreshGalbevelLockedTargetOverlay();
        }
    }

    partial void OnSelectedGalbevelLockedTargetModeItemChanged(GalbevelLockedTargetModeUiItem? value)
    {
        // The preset list and metadata are not rebuilt while settings are applied or a session is
        // restored, but they are rebuilt during initialization.
        if (!_applyingUserAppSettings && !_restoringSession)
        {
            RefreshGalbevelLockedPresetList();
            SyncGalbevelLockedPresetSelectionFromState();
            RefreshGalbevelLockedCustomTargetMetadata(silent: true);
        }

        OnPropertyChanged(nameof(ShowGalbevelLockedCustomTargetControls));
        OnPropertyChanged(nameof(ShowGalbevelLockedCustomTargetSolveHint));
        OnPropertyChanged(nameof(ShowGalbevelLockedExternalTargetLibrary));
    }

    partial void OnGalbevelLockedCustomTargetFilePathChanged(string? value)
    {
        // A new custom target path rebuilds the preset list and re-selects the matching preset,
        // except during settings loads and restores.
        if (_applyingUserAppSettings || _restoringSession)
            return;

        RefreshGalbevelLockedPresetList();
        SyncGalbevelLockedPresetSelectionFromState();
        RefreshGalbevelLockedCustomTargetMetadata(silent: true);
    }

    partial void OnGalbevelLockedCustomTargetLoadErrorChanged(string? value)
        => OnPropertyChanged(nameof(ShowGalbevelLockedCustomTargetSolveHint));

    partial void OnGalbevelLockedCustomTargetDetailLineChanged(string? value)
        => OnPropertyChanged(nameof(HasGalbevelLockedCustomTargetDetailLine));

    partial void OnGalbevelLockedCustomTargetQualityWarningChanged(string? value)
        => OnPropertyChanged(nameof(HasGalbevelLockedCustomTargetQualityWarning));

    partial void OnSelectedGalbevelLockedPresetItemChanged(TargetPresetListItem? value)
    {
        if (_suppressGalbevelLockedPresetSelection || _mainViewModelInitializing || _restoringSession)
            return;
        if (value == null)
            return;

        // An internal reference preset selects the Galbevel reference mode and clears the custom
        // path. A preset with a file path selects custom curve mode and stores the path. If the
        // mode list has no matching entry, `??` keeps the current mode; a preset with neither only
        // refreshes metadata.
        if (value.IsInternalReference)
        {
            SelectedGalbevelLockedTargetModeItem = GalbevelLockedTargetModes.FirstOrDefault(m => m.Mode == GalbevelLockedTargetMode.GalbevelReference)
                                                ?? SelectedGalbevelLockedTargetModeItem;
            GalbevelLockedCustomTargetFilePath = null;
        }
        else if (!string.IsNullOrWhiteSpace(value.FilePath))
        {
            SelectedGalbevelLockedTargetModeItem = GalbevelLockedTargetModes.FirstOrDefault(m => m.Mode == GalbevelLockedTargetMode.CustomCurve)
                                                ?? SelectedGalbevelLockedTargetModeItem;
            GalbevelLockedCustomTargetFilePath = value.FilePath;
        }

        RefreshGalbevelLockedCustomTargetMetadata(silent: true);
    }

    partial void OnGalbevelLockedTripleCompletedChanged(bool value)
    {
        // The workflow status line is rebuilt on completion changes, and the result dashboard
        // refreshes only outside init and restore.
        GalbevelWorkflowStatusLine = BuildGalbevelWorkflowStatusLine();
        OnPropertyChanged(nameof(GalbevelLockedPassWorkflowState));
        RefreshStatusBarSummaries();
        if (!_mainViewModelInitializing && !_restoringSession)
            RefreshResultSummaryDashboard();
    }

    partial void OnGalbevelLockedMeasureStepChanged(GalbevelLockedMeasureStep value)
    {
        // Each measure step change rebuilds the same status line so it shows the current pass.
        GalbevelWorkflowStatusLine = BuildGalbevelWorkflowStatusLine();
        OnPropertyChanged(nameof(GalbevelLockedPassWorkflowState));
        RefreshStatusBarSummaries();
    }

    partial void OnShowGalbevelLockedAdvancedOverlaysChanged(bool value)
    {
        if (_mainViewModelInitializing || _restoringSession || _applyingUserAppSettings)
            return;
        // Advanced overlays re-layout the graph only in triple sweep mode after all passes are
        // done; before that, the flag is just stored.
        if (IsGalbevelTripleSweepMode && GalbevelLockedTripleCompleted)
            RefreshGalbevelLockedGraphLayoutFromFlags();
    }
}
