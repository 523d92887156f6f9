/*
 * Implements the change handlers that the CommunityToolkit source generator calls after an
 * observable property's value has changed. The handlers cover RTA display settings, pink noise,
 * phase region, FIR export, sweep, snapshot and UI-preference properties. Most of them raise
 * notifications for dependent read-only properties, reset smoothing state, throttles or
 * per-session log counters, and redraw the chart from stored bands rather than restarting capture.
 * Several handlers return early while the view model is initializing or restoring a session. The
 * handlers that write another observable property use a flag around that write so that the
 * resulting re-entry stops before it does the work a second time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System.Windows;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Export;
using MineLix.Services.Measurement;
using MineLix.Services.Updates;
using MineLix.Views;

namespace MineLix.ViewModels;

/// <summary>Main window state: application-step workflow, Dashboard, Signal, Audio Device, Speaker, Microphone, Calibration &amp; Correction, Save Folder, Estimated Measurement Time, Measurement Plan, Measurement Results, and Next Step.</summary>
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The manual phase region is re-parsed and applied on every edit of the high-frequency text,
    /// with no initialization guard.
    /// </summary>
    partial void OnPhaseRegionHighHzInputChanged(string value) => TryApplyManualPhaseRegion();

    partial void OnPhaseRegionAllowUntrustedExportChanged(bool value) => RefreshPhaseRegionTrust();
    partial void OnPhaseFirTapCountIndexChanged(int value) => RefreshAutoFirDialogState();

    /// <summary>
    /// A format change can alter both the FIR dialog state and whether the DALVEVO export hint is
    /// visible.
    /// </summary>
    partial void OnPhaseFirExportFormatIndexChanged(int value)
    {
        RefreshAutoFirDialogState();
        OnPropertyChanged(nameof(ShowDalvevoFirExportHint));
    }

    partial void OnSelectedFirSpeakerWayTypeIndexChanged(int value)
    {
        // Values written during startup or session restore must not invalidate verification or
        // start a preview.
        if (_mainViewModelInitializing || _restoringSession)
            return;
        // Verification is invalidated first, and the zero preview is rebuilt only if a preview is
        // already showing.
        InvalidateFirOfficialVerifyState("Verify invalidated: speaker way type changed.");
        if (AutoFirPreviewActive)
            PreviewAutoFirZero();
    }

    partial void OnSelectedPinkNoiseModeChanged(PinkNoiseMode value)
    {
        // Records that the user chose the mode, and drops the cached periodic pink signal so the
        // next playback regenerates it in the new mode.
        _pinkNoiseModeUserOverride = true;
        SignalGeneratorService.InvalidatePeriodicPinkCache();
        OnPropertyChanged(nameof(PinkNoiseStatusLine));
        OnPropertyChanged(nameof(ShowPinkNoiseStatusLine));
    }

    partial void OnSelectedPinkRtaCaptureModeChanged(PinkRtaCaptureMode value)
    {
        // Only Infinite is accepted. Selecting any other mode writes Infinite back, the nested
        // handler call receives Infinite and raises the notifications, and the outer call then
        // returns so they do not run twice.
        if (value != PinkRtaCaptureMode.Infinite && !_coercingPinkCaptureMode)
        {
            _coercingPinkCaptureMode = true;
            try
            {
                SelectedPinkRtaCaptureMode = PinkRtaCaptureMode.Infinite;
            }
            finally
            {
                _coercingPinkCaptureMode = false;
            }
            return;
        }

        OnPropertyChanged(nameof(ShowPinkRtaCaptureModeSelector));
        NotifyOperatorExcitationSignalUi();
    }

    partial void OnAmbientRtaLiveEnabledChanged(bool value)
    {
        // For pink signal types, pink play follows the ambient switch. The inequality check avoids
        // setting the property again when the two already agree.
        if (IsPinkNoiseSignalType(SelectedSignalType) && PinkRtaPlayActive != value)
            PinkRtaPlayActive = value;

        if (value)
        {
            // Clearing the throttle and the invalid-display log counter lets the first frame after
            // enabling be drawn and logged without delay.
            ResetRtaChartRedrawThrottle();
            _rtaMicInvalidDisplayLoggedSession = 0;

            if (IsPinkNoiseSignalType(SelectedSignalType))
                EnsurePinkRtaLiveMonitorRunning("ambient_enabled");
            else
                EnsureInputMonitorForAmbientRtaIfNeeded();
        }

        // During a measurement the chart visibility is left alone, so the measured traces are not
        // disturbed.
        if (!IsMeasuring)
            ApplyAmbientRtaLiveVisibilityToChart(value);

        // The tick is requested after the visibility is applied, so the first live frame does not
        // wait for the next timer period.
        if (value)
            RequestImmediateAmbientRtaTick();

        OnPropertyChanged(nameof(AmbientRtaLiveHotkeyHint));
        RefreshRtaChartDisplaySelectors();
        RefreshPinkRtaPlayUi();

        ZenveTecDiag.Log(
            $"[RTA] ambientLiveEnabled={value} " +
            $"freezeMeasured={_freezeMeasuredUntilNextMeasure} " +
            $"lastSweep={LastSweepValid}");
    }

    partial void OnSelectedRtaAnalysisProfileChanged(RtaAnalysisProfile value)
    {
        // While the AutoEq wizard is capturing, the change is ignored and the effective profile
        // and fallback record keep their previous values.
        if (IsAutoEqWizardCapturing)
            return;

        // The user's choice becomes the effective profile directly, and any record of an earlier
        // fallback is cleared.
        _rtaProfileLoggedSession = 0;
        _effectiveRtaAnalysisProfile = value;
        _rtaProfileFallbackFrom = null;

        ApplyRtaAnalysisProfileSettings(value, forceResolution: true);
        ResetRtaDisplaySmoothState(resetChartThrottle: false);

        OnPropertyChanged(nameof(RtaDisplayStatusLine));
        OnPropertyChanged(nameof(PinkNoiseStatusLine));
        OnPropertyChanged(nameof(ShowPinkNoiseStatusLine));
        OnPropertyChanged(nameof(RtaFineResolutionLfWarning));
        OnPropertyChanged(nameof(ShowRtaFineResolutionLfWarning));

        RedrawRtaChartFromStoredBands();
        // Output-only regeneration: capture runs independently — do not restart analysis.
    }

    partial void OnSelectedRtaChartTemporalSpeedChanged(string value)
    {
        ApplyChartCornerTemporalAveraging();
        ResetRtaDisplaySmoothState(resetChartThrottle: false);
        OnPropertyChanged(nameof(RtaDisplayStatusLine));

        // Only redraws when the chart is showing RTA-derived bands, because for other sources a
        // temporal speed change has nothing stored to reapply.
        if (IsPinkNoiseSignalType(SelectedSignalType)
            || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured)
            RedrawRtaChartFromStoredBands();
    }

    partial void OnSelectedRtaChartDisplayStyleChanged(RtaChartDisplayStyle value)
    {
        // The style is mapped to a line mode and written only when it differs. The line-mode
        // handler syncs the style back, so the check stops that round trip from repeating.
        var lineMode = RtaChartDisplayStyleHelper.ToLineMode(value);
        if (SelectedRtaDisplayLineMode != lineMode)
            SelectedRtaDisplayLineMode = lineMode;
    }

    partial void OnSelectedRtaLiveSourceIdChanged(string value)
    {
        ResetRtaDisplaySmoothState(resetChartThrottle: false);
        RedrawRtaChartFromStoredBands();
        OnPropertyChanged(nameof(RtaDisplayStatusLine));
    }

    partial void OnTechnicianRtaCoherenceOverlayEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(RtaCoherenceOverlayStatusText));
        OnPropertyChanged(nameof(ShowRtaCoherenceOverlayStatusText));
        RefreshRtaMeasuredChartStyle();
        ApplySweepCoherenceOverlayVisibility(false);
        ZenveTecDiag.Log($"[RTA] technicianCoherenceOverlay={value}");
    }

    partial void OnSelectedRtaDisplayLevelModeChanged(RtaDisplayLevelMode value)
    {
        // The log counter and the level diagnostic timestamp are reset, and the axis view is
        // cleared so the magnitude range is recomputed for the new level mode.
        _rtaDisplayLevelLoggedSession = 0;
        _rtaMicLevelDiagLastTicks = 0;
        ResetRtaMagnitudeAxisViewState();
        OnPropertyChanged(nameof(RtaDisplayStatusLine));
        RedrawRtaChartFromStoredBands();
        ReapplyAllMeasurementSnapshotOverlays();
    }

    partial void OnSelectedRtaDisplayLineModeChanged(RtaDisplayLineMode value)
    {
        _rtaDisplayLineLoggedSession = 0;
        SyncRtaChartDisplayStyleFromLineMode();
        OnPropertyChanged(nameof(RtaDisplayStatusLine));
        RedrawRtaChartFromStoredBands();
        ReapplyAllMeasurementSnapshotOverlays();
    }

    partial void OnSelectedRtaDisplayResolutionChanged(RtaDisplayResolution value)
    {
        OnPropertyChanged(nameof(RtaDisplayStatusLine));
        OnPropertyChanged(nameof(RtaFineResolutionLfWarning));
        OnPropertyChanged(nameof(ShowRtaFineResolutionLfWarning));
        OnPropertyChanged(nameof(RtaOctaveCornerOverlayLabel));

        // The notifications above still run during a sync-driven change, so the labels stay
        // current even when the rest of the handler is skipped.
        if (_syncingChartOctaveResolution)
            return;

        if (IsAutoEqWizardCapturing)
            return;

        SyncLiveRtaSpectrumBandFromChart(value);

        // In Noise TF mode the resolution is mirrored into the sweep smoothing label. While the
        // flag is set, any re-entry into this handler returns right after the notifications.
        if (IsNoiseTfOperatorMode())
        {
            var sweepSmoothing = RtaDisplayResolutionHelper.ToSweepSmoothingLabel(value);
            if (!string.Equals(SelectedSweepDisplaySmoothing, sweepSmoothing, StringComparison.Ordinal))
            {
                _syncingChartOctaveResolution = true;
                try
                {
                    SelectedSweepDisplaySmoothing = sweepSmoothing;
                }
                finally
                {
                    _syncingChartOctaveResolution = false;
                }
            }

            PublishNoiseTfDisplayRefresh(gainOnly: false);
            ZenveTecDiag.Log(
                $"[NoiseTF] chart octave -> {RtaDisplayResolutionHelper.ToLogLabel(value)} " +
                $"halfWidthOct={OctaveSmoothingHelper.ResolveHalfWidthOct(value):0.####}");
            // Returning here means the live-RTA, pink-RTA and sweep paths below never run in Noise
            // TF mode.
            return;
        }

        if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
        {
            // The live processor is reset so bands computed at the old resolution are not mixed
            // with bands at the new one.
            _liveRtaSpectrumProcessor.Reset();
            InvalidateLiveRtaBarGeometry();
            RefreshLiveRtaOperatorStatusMessage();
            ZenveTecDiag.Log(
                $"[LiveRTA] chart octave -> {RtaDisplayResolutionHelper.ToLogLabel(value)}");
        }

        // Both flags can be true at once, for example with signal type "Sweep" while the measured
        // series source is RtaMeasured, and then both branches run. Because && binds tighter than
        // ||, a SweepMeasured source counts only when LastSweepValid is true.
        var isPinkRta = IsPinkNoiseSignalType(SelectedSignalType)
                        || IsOperatorPinkNoiseMode()
                        || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured;
        var isSweepMethod = string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase)
                            || _measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured && LastSweepValid;

        if (isPinkRta)
        {
            ResetRtaDisplaySmoothState(resetChartThrottle: false);
            _rtaBandingLoggedSession = 0;
            RefreshRoomEqResolutionMismatchWarning();
            ApplyPinkRtaOctaveDisplayImmediate();
            ReapplyAllMeasurementSnapshotOverlays();

            ZenveTecDiag.Log(
                $"[PinkRTA] chart octave -> {RtaDisplayResolutionHelper.ToLogLabel(value)}");
        }

        if (isSweepMethod)
        {
            ApplyChartOctaveResolutionToSweepDisplay(value);
        }
    }

    partial void OnSelectedMeasurementSnapshotChanged(MeasurementSnapshotItemViewModel? value)
    {
        // Exactly the instance that matches by reference is marked selected. A null value clears
        // IsSelected on every snapshot.
        foreach (var snap in MeasurementSnapshots)
            snap.IsSelected = ReferenceEquals(snap, value);

        ReapplyAllMeasurementSnapshotOverlays();
        OnPropertyChanged(nameof(SelectedMeasurementSnapshotInfo));
        OnPropertyChanged(nameof(ShowSelectedMeasurementSnapshotInfo));

        // In Noise TF mode the chosen snapshot becomes the adjusted trace for phase-align preview.
        // Clearing the selection leaves the previous trace id in place.
        if (value != null && IsNoiseTfOperatorMode())
        {
            _phaseAlignPreview.AdjustedTraceId = PhaseAlignTraceId.Snapshot(value.Id);
            NotifyPhaseAlignPreviewUiChanged();
        }
    }

    partial void OnShowSubAlignOverlayChanged(bool value) => SyncSubAlignChartOverlay();

    partial void OnIsSweepAnalysisRunningChanged(bool value)
    {
        NotifyCableTestStartGateChanged();
        RefreshSubAlignUi();
    }

    partial void OnSelectedSweepPolarityTargetModeItemChanged(SweepPolarityTargetModeUiItem? value)
    {
        // Polarity is recomputed from the stored result only when that result exists and was
        // judged Pass or Fail. Otherwise only the visual card is refreshed.
        if (_lastSweepMeasurementResult != null
                        && _lastMeasurementQualitySnapshot.Kind is LastMeasurementQualityKind.Pass or LastMeasurementQualityKind.Fail)
            RefreshMeasuredPolarityFromSweep(_lastSweepMeasurementResult);
        else
            RefreshSweepPolarityVisualCard();
    }

    partial void OnSelectedSweepQualityChanged(Models.SweepQuality value)
    {
        // Quality values restored at startup are skipped so they do not resync the legacy duration
        // fields or redraw the chart.
        if (_mainViewModelInitializing || _restoringSession)
            return;
        SyncLegacySweepDurationFieldsFromQuality();
        NotifySweepQualityUiChanged();
        WarmPreArmedMeasurementDisplayPipeline();
        ApplySweepProfileFrequencyAxis("SweepQualityChanged");
        // The magnitude and phase displays are re-rendered for the new quality only when there is
        // a valid sweep to show.
        if (LastSweepValid)
        {
            ApplySweepMagnitudeDisplayModeToChart(false, false);
            RefreshSweepPhaseDisplay();
        }
    }

    partial void OnSelectedSweepTestMeasurementModeItemChanged(SweepTestMeasurementModeUiItem? value) =>
        UpdateSweepTestMeasurementModeHint();

    partial void OnSelectedTfPhaseDisplayModeChanged(string value)
    {
        // A phase mode change is skipped during startup, restore or delay insertion. Otherwise the
        // toolbar refresh is queued with a reason tag rather than applied inline.
        if (_mainViewModelInitializing || _restoringSession || _operatorDelayInsertInProgress)
            return;
        ZenveTecDiag.Log($"[PhaseDisplay] Phase mode selection changed: {value}");
        QueuePhaseDisplayToolbarRefresh(
            $"PhaseMode={value}",
            PhaseDisplayToolbarRefreshKind.TfPhaseModeChanged);
    }

    partial void OnEnableTwoSpeakerAutoAlignChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTwoSpeakerAutoAlignUi));
        // Settings are persisted only for user-driven changes, not while settings are being
        // applied, suppressed or initialized.
        if (!_suppressAppSettingsPersist && !_mainViewModelInitializing
                                           && !_applyingUserAppSettings)
            SchedulePersistUserAppSettings();
        // Turning the feature off also closes any open auto-align window.
        if (!value)
            CloseTwoSpeakerAutoAlignWindow();
    }

    partial void OnIsNextStepPanelExpandedChanged(bool value)
    {
        if (!_suppressAppSettingsPersist && !_applyingUserAppSettings)
            SchedulePersistUserAppSettings();
    }

    partial void OnIsStatusBarExpertModeChanged(bool value)
    {
        // Button text, tooltip and viewport height all depend on expert mode, so each one is
        // notified together with the debug logging refresh.
        OnPropertyChanged(nameof(StatusBarExpertModeButtonText));
        OnPropertyChanged(nameof(StatusBarExpertModeButtonToolTip));
        OnPropertyChanged(nameof(StatusBarViewportHeight));
        RefreshPerformanceHudDebugLogging();
        if (!_suppressAppSettingsPersist && !_applyingUserAppSettings)
            SchedulePersistUserAppSettings();
    }
}
