/*
 * Operator-side measurement control for the main view model: it builds I/O routing snapshots for
 * ASIO or WASAPI setups, runs the re-export of the last Lab FIR preview, and switches between
 * operator measurement modes. Mode changes go through SwitchOperatorMeasurementMode, which folds
 * the Live RTA and pink-noise RTA requests into the pink-noise transfer-function mode, cleans up
 * the old mode, stores the new one and then enters it. NoteOperatorModeBeforeMeasure and
 * RestoreOperatorModeAfterMeasure bracket a measure run and share
 * _liveRtaMonitorRequestedBeforeMeasure. Every programmatic write to SelectedSignalType,
 * SelectedOperatorMeasurementMode or LiveRtaMonitorRequested here is wrapped in
 * _suppressOperatorModeSwitch, which is cleared in a finally block.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Picks the ASIO builder when IsSmaartAsioMeasurementSetup is true and the WASAPI builder
    /// otherwise. Channel counts go through Math.Max(1, …), so a count of 0 or less, such as an
    /// unprobed device, is passed as 1.
    /// </summary>
    internal OperatorIoRoutingSnapshot BuildOperatorIoRoutingSnapshot()
    {
        if (IsSmaartAsioMeasurementSetup)
        {
            return OperatorIoRoutingHelper.BuildAsioSnapshot(
                SelectedAsioDriverName,
                AsioRefInputChannelIndex,
                AsioMicInputChannelIndex,
                AsioExcitationOutputChannelIndex,
                AsioReferenceOutputChannelIndex,
                Math.Max(1, AsioChannelMapMaxInputs),
                Math.Max(1, AsioChannelMapMaxOutputs));
        }

        // The external-reference flag passed below is true only when the mapped reference source
        // is ExternalInputChannel. Device names are null when no output or mic is selected.
        MapSweepReferenceSelection(out var referenceSource, out var referenceInputChannel);
        var usesStereoLrExternalRef = IoConfigChannelRoutingHelper.UsesStereoLrExternalRef(this);
        return OperatorIoRoutingHelper.BuildWasapiSnapshot(
            SelectedOutput?.DisplayName,
            SelectedMic?.DisplayName,
            referenceInputChannel,
            SweepMicInputChannelIndex,
            WasapiOutputChannelIndex,
            referenceSource == SweepReferenceSourceKind.ExternalInputChannel,
            Math.Max(1, _wasapiMicChannelCount),
            Math.Max(1, _wasapiOutputChannelCount),
            WasapiReferenceOutputChannelIndex,
            usesStereoLrExternalRef);
    }

    /// <summary>
    /// The standard WASAPI UI check runs first and short-circuits, so when it fails the snapshot is
    /// never built; for other setups only the snapshot's IsValid decides.
    /// </summary>
    internal bool IsOperatorIoRoutingValidForAction()
    {
        if (IsStandardWasapiMeasurementSetup && !IsOperatorWasapiRoutingValidForUi())
        {
            return false;
        }

        return BuildOperatorIoRoutingSnapshot().IsValid;
    }

    /// <summary>
    /// Checks only the snapshot, not the WASAPI UI check used by IsOperatorIoRoutingValidForAction.
    /// On success the out message is an empty string.
    /// </summary>
    internal bool TryValidateOperatorIoRoutingForAction(out string warningMessage)
    {
        var snapshot = BuildOperatorIoRoutingSnapshot();
        if (snapshot.IsValid)
        {
            warningMessage = string.Empty;
            return true;
        }

        // The operator sees this fixed text only; the specific InvalidReason goes to the
        // diagnostic log, and only when it is not blank.
        warningMessage = "I/O routing chưa hợp lệ. Vui lòng kiểm tra lại REF / MIC / OUT channel.";
        if (!string.IsNullOrWhiteSpace(snapshot.InvalidReason))
        {
            DiagnosticLog.OperatorIo("warning=invalid_routing reason=\"" + snapshot.InvalidReason + "\"");
        }

        return false;
    }

    /// <summary>
    /// Each log call builds a fresh snapshot, so it reflects the routing properties at the moment
    /// of logging.
    /// </summary>
    internal void LogCheckIoRouting()
    {
        DiagnosticLog.CheckIoRouting(OperatorIoRoutingHelper.FormatCheckIoRoutingLog(BuildOperatorIoRoutingSnapshot()));
    }

    internal void LogMeasureRouting()
    {
        DiagnosticLog.MeasureRouting(OperatorIoRoutingHelper.FormatMeasureRoutingLog(BuildOperatorIoRoutingSnapshot()));
    }

    /// <summary>
    /// Uses the same reference mapping and stereo L/R check as the WASAPI snapshot, but without
    /// device names or channel counts.
    /// </summary>
    internal AudioChannelMapping BuildWasapiOperatorChannelMapping()
    {
        MapSweepReferenceSelection(out var referenceSource, out var referenceInputChannel);
        var usesStereoLrExternalRef = IoConfigChannelRoutingHelper.UsesStereoLrExternalRef(this);
        return OperatorIoRoutingHelper.BuildWasapiOperatorChannelMapping(
            SweepMicInputChannelIndex,
            WasapiOutputChannelIndex,
            referenceSource == SweepReferenceSourceKind.ExternalInputChannel,
            referenceInputChannel,
            WasapiReferenceOutputChannelIndex,
            usesStereoLrExternalRef);
    }

    public string ExportLastLabFirButtonText => "Export Last FIR";
    public string ExportLastLabFirTooltip =>
        "Re-export the current Lab FIR preview (.fir + .meta.json) without re-running Fine Phase / Auto FIR.";

    /// <summary>
    /// Computed from fields, so the UI sees a change only after
    /// NotifyOperatorLabFirExportStateChanged. True needs an active Auto FIR preview, a cached
    /// plan, a valid region and a magnitude badge that does not block export.
    /// </summary>
    public bool CanExportLastLabFir
    {
        get
        {
            if (!AutoFirPreviewActive || _cachedPhaseZeroFirPlan is null)
            {
                return false;
            }

            var region = _phaseRegionBounds;
            if (region is null || !region.IsValid)
            {
                return false;
            }

            return !OperatorSmartExportFirUiHelper.ShouldBlockDangerousExport(_autoFirMagnitudeBadge);
        }
    }

    public bool HasLastLabFirExportPath => !string.IsNullOrWhiteSpace(_lastLabFirExportPath);

    /// <summary>
    /// Repeats the region and plan checks itself; each failure writes the same text to
    /// StatusMessage and a toast and returns without exporting.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportLastLabFir))]
    private void ExportLastLabFir()
    {
        var region = _phaseRegionBounds;
        if (region is null || !region.IsValid)
        {
            StatusMessage = "Select a FIR region first, or use Auto FIR Smart Region.";
            PushToast("Select a FIR region first, or use Auto FIR Smart Region.");
            return;
        }

        if (_cachedPhaseZeroFirPlan is null || !AutoFirPreviewActive)
        {
            // The helper gets a null plan and autoFirPreviewActive false whichever of the two
            // conditions failed.
            var msg = SelectedRegionLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                region,
                null,
                autoFirPreviewActive: false,
                exportBlockedByMagnitudeSafety: OperatorSmartExportFirUiHelper.ShouldBlockDangerousExport(_autoFirMagnitudeBadge));
            StatusMessage = msg;
            PushToast(msg);
            return;
        }

        RefreshFirPhaseEffectReport(region);
        // The gate yields a failure reason on refusal, and a manual-region warning that is passed
        // into the export when it succeeds.
        if (!TryResolveLabPhaseEffectExportGate(
                region,
                userSelectedRegionWorkflow: FirLabRegionSourceMeta.IsUserSelected(_lastLabFirRegionSource),
                out var exportGateFailureReason,
                out var exportManualRegionWarning))
        {
            StatusMessage = exportGateFailureReason;
            PushToast(exportGateFailureReason);
            return;
        }

        var finePhaseLabel = ManualLabFirWorkflowHelper.ResolveFinePhaseStatusLabel(
            IsFinePhaseActive,
            IsFinePhaseTrusted,
            FinePhaseWarningLine);

        // On failure the not-completed report handles the status, and no ready message is written.
        if (!ExportLabFirForDalvevo(
                region,
                _lastLabFirRegionSource,
                _pendingManualLabRegionWarning,
                finePhaseLabel,
                exportManualRegionWarning))
        {
            ReportSmartAutoLabFirExportNotCompleted();
            return;
        }

        // Status text depends on where the region came from: not user-selected gives the
        // smart-auto message, user-selected other than SelectedRegionOneClick gives the manual
        // message, and SelectedRegionOneClick gives the exported message.
        string statusMessage;
        if (!FirLabRegionSourceMeta.IsUserSelected(_lastLabFirRegionSource))
        {
            // Alignment falls back to 0 when no measurement metrics are available.
            var smartAutoDelayMs = _operatorLockedDelayMs;
            // Alignment is taken from the external TF metrics at the forced delay first, then from
            // the sweep result, then 0.0.
            var smartAutoAlignment = _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                                     ?? _lastSweepMeasurementResult?.AlignmentCorrelation
                                     ?? 0.0;
            statusMessage = SmartAutoLabFirWorkflowHelper.BuildReadyStatusMessage(
                region.LowHz,
                region.HighHz,
                smartAutoAlignment,
                smartAutoDelayMs);
        }
        else if (_lastLabFirRegionSource != FirLabRegionSource.SelectedRegionOneClick)
        {
            // Manual region path: distinct workflow vocabulary so operator
            // can tell which CTA produced this FIR.
            statusMessage = ManualLabFirWorkflowHelper.BuildManualReadyStatusMessage(
                region,
                _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                    ?? _lastSweepMeasurementResult?.AlignmentCorrelation
                    ?? 0.0,
                _operatorLockedDelayMs,
                _pendingManualLabRegionWarning);
        }
        else
        {
            statusMessage = SelectedRegionLabFirWorkflowHelper.BuildExportedStatusMessage(
                region,
                _pendingManualLabRegionWarning);
        }

        StatusMessage = statusMessage;
        PushToast(statusMessage);
    }

    /// <summary>
    /// The path is always stored, but the trace log and named snapshot happen only while a plan is
    /// cached; export state is re-notified in both cases.
    /// </summary>
    internal void RecordLabFirExportSuccess(string path, PhaseRegionBounds region, FirLabRegionSource source)
    {
        _lastLabFirExportPath = path;
        var plan = _cachedPhaseZeroFirPlan;
        if (plan is not null)
        {
            // Prefer the operator-locked delay, fall back to the measurement
            // total, then null.
            double? measuredForLog = _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None
                                         && double.IsFinite(_operatorLockedDelayMs)
                ? _operatorLockedDelayMs
                : _lastSweepMeasurementResult?.TotalMeasuredDelayMs;
            LabFirTraceHelper.LogExportTrace(plan, measuredForLog, source, region, path);
            CaptureNamedLabFirSnapshot(LabFirTraceHelper.BuildRegionExportSnapshotName(source, region));
        }

        NotifyOperatorLabFirExportStateChanged();
    }

    /// <summary>
    /// Raises change events for the computed export properties and re-queries the command's
    /// CanExecute, which reads CanExportLastLabFir.
    /// </summary>
    internal void NotifyOperatorLabFirExportStateChanged()
    {
        OnPropertyChanged(nameof(CanExportLastLabFir));
        OnPropertyChanged(nameof(HasLastLabFirExportPath));
        OnPropertyChanged(nameof(ExportLastLabFirButtonText));
        OnPropertyChanged(nameof(ExportLastLabFirTooltip));
        ExportLastLabFirCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The legacy signal-type selector below is the exact complement, so exactly one of the two is
    /// shown.
    /// </summary>
    public bool ShowOperatorMeasurementModeSelector =>
        IsOperatorMode && ShowOperatorCleanLayout;

    public bool ShowOperatorLegacySignalTypeSelector => !ShowOperatorMeasurementModeSelector;

    public string OperatorMeasurementModeStatusLine =>
        "Mode: " + OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode);

    public string OperatorChartSourceLabel =>
        "Chart: " + OperatorMeasurementModePolicy.ToChartSourceLogLabel(ResolveOperatorChartSource());

    internal OperatorMeasurementMode OperatorMeasurementMode => _operatorMeasurementMode;

    /// <summary>
    /// Checks run in priority order and the first match wins. Example: Sweep mode with a valid
    /// sweep but the sidebar Live RTA monitor on skips SweepResult; it then returns LiveRtaMic if
    /// the live pipeline is active, else None.
    /// </summary>
    internal OperatorChartSourceKind ResolveOperatorChartSource()
    {
        if (IsMeasuring
            && IsPinkNoiseSignalType(SelectedSignalType)
            && _operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseMeasure)
        {
            return OperatorChartSourceKind.PinkNoiseResult;
        }

        if (IsMeasuring
            && IsPinkNoiseSignalType(SelectedSignalType)
            && _operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseTransferFunction)
        {
            return OperatorChartSourceKind.NoiseTfResult;
        }

        // In TF mode this returns NoiseTfResult while a measure or noise-TF run is active, even if
        // the signal type is not pink noise.
        if (_operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseTransferFunction
            && (IsMeasuring || IsNoiseTfRunning))
        {
            return OperatorChartSourceKind.NoiseTfResult;
        }

        // A valid sweep is shown only in Sweep mode and only while the sidebar Live RTA monitor is
        // off.
        if (LastSweepValid
            && _operatorMeasurementMode == OperatorMeasurementMode.Sweep
            && !IsSidebarLiveRtaMonitorActive())
        {
            return OperatorChartSourceKind.SweepResult;
        }

        if (_operatorMeasurementMode == OperatorMeasurementMode.LiveRtaSpl && IsLiveRtaSplPipelineActive())
        {
            return OperatorChartSourceKind.LiveRtaMic;
        }

        if (_operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseMeasure && LastRtaMeasurementValid)
        {
            return OperatorChartSourceKind.PinkNoiseResult;
        }

        // Fallback for any mode: an active live pipeline still feeds the chart from the mic.
        if (IsLiveRtaSplPipelineActive())
        {
            return OperatorChartSourceKind.LiveRtaMic;
        }

        return OperatorChartSourceKind.None;
    }

    /// <summary>
    /// LiveRtaSpl and PinkNoiseMeasure are never stored by this method; both become
    /// PinkNoiseTransferFunction and the reason gets a fold suffix. Example: already in TF and
    /// LiveRtaSpl requested, so the modes are equal but the fold flag forces cleanup, TF re-entry
    /// and Live RTA entry. PinkNoiseMeasure requested while in TF returns early with nothing done.
    /// </summary>
    internal void SwitchOperatorMeasurementMode(OperatorMeasurementMode newMode, string reason)
    {
        var foldLiveRtaIntoTf = false;
        if (newMode == OperatorMeasurementMode.LiveRtaSpl)
        {
            foldLiveRtaIntoTf = true;
            newMode = OperatorMeasurementMode.PinkNoiseTransferFunction;
            reason += "+fold_live_rta_into_tf";
        }
        else if (newMode == OperatorMeasurementMode.PinkNoiseMeasure)
        {
            newMode = OperatorMeasurementMode.PinkNoiseTransferFunction;
            reason += "+fold_pink_rta_into_tf";
        }

        if (_operatorMeasurementMode == newMode && !foldLiveRtaIntoTf)
        {
            return;
        }

        var oldMode = _operatorMeasurementMode;
        // The same switch line goes to both the measure log and the Live RTA log.
        DiagnosticLog.Measure(
            $"[Mode] switch from={OperatorMeasurementModePolicy.ToLogLabel(oldMode)} " +
            $"to={OperatorMeasurementModePolicy.ToLogLabel(newMode)} reason={reason}");
        DiagnosticLog.LiveRta(
            $"[Mode] switch from={OperatorMeasurementModePolicy.ToLogLabel(oldMode)} " +
            $"to={OperatorMeasurementModePolicy.ToLogLabel(newMode)} reason={reason}");

        // Cleanup runs while the field still holds the old mode; the field changes only
        // afterwards.
        CleanupOperatorMeasurementMode(oldMode);
        _operatorMeasurementMode = newMode;

        // The flag covers the selector write, mode entry and the optional Live RTA entry, and it
        // is cleared even if one of them throws.
        _suppressOperatorModeSwitch = true;
        try
        {
            if (SelectedOperatorMeasurementMode != newMode)
            {
                SelectedOperatorMeasurementMode = newMode;
            }

            StartOperatorMeasurementMode(newMode, reason);
            if (foldLiveRtaIntoTf)
            {
                EnterLiveRtaSplOperatorMode(reason);
            }
        }
        finally
        {
            _suppressOperatorModeSwitch = false;
        }

        NotifyOperatorMeasurementModeUi();
    }

    /// <summary>
    /// Each old mode has its own teardown; a mode without a case gets only the log line.
    /// </summary>
    private void CleanupOperatorMeasurementMode(OperatorMeasurementMode oldMode)
    {
        DiagnosticLog.Measure($"[Mode] cleanup old={OperatorMeasurementModePolicy.ToLogLabel(oldMode)}");

        switch (oldMode)
        {
            case OperatorMeasurementMode.LiveRtaSpl:
                StopLiveRtaMonitorInternal("mode_leave_live_rta");
                break;

            // A pink measure still running is stopped fully; otherwise only playback flags and
            // idle output are cleared.
            case OperatorMeasurementMode.PinkNoiseMeasure:
                if (IsPinkNoiseMeasureInFlight())
                {
                    StopPinkNoiseMeasureForModeSwitch("leave_pink_noise_mode");
                }
                else
                {
                    LeavePinkNoiseMeasureMode();
                }
                break;

            case OperatorMeasurementMode.PinkNoiseTransferFunction:
                SoftLeaveNoiseTfOperatorMode();
                break;

            case OperatorMeasurementMode.Sweep:
                SoftLeaveSweepOperatorMode();
                break;
        }
    }

    /// <summary>
    /// Stops any in-flight pink measure, then playback, the running flag and the ambient mic
    /// consumer. The measured curve is cleared only when no valid sweep exists, so a sweep result
    /// stays on the chart. The session reset keeps delay results, and the input monitor is parked
    /// while ASIO stays open.
    /// </summary>
    private void SoftLeaveNoiseTfOperatorMode()
    {
        if (IsPinkNoiseMeasureInFlight())
        {
            StopPinkNoiseMeasureForModeSwitch("leave_pink_noise_tf_mode");
        }
        else
        {
            LeavePinkNoiseMeasureMode();
        }

        StopPinkNoisePlaybackOnly();
        IsNoiseTfRunning = false;
        RemoveMicCaptureConsumer(MicCaptureConsumer.PinkAmbient, "mode_leave_noise_tf");
        SoftHideNoiseTfChartOverlays(clearMeasured: !LastSweepValid);
        ResetNoiseTfSession("mode_leave_soft", preserveDelayResults: true);
        SoftParkInputMonitorKeepingAsio("mode_leave_noise_tf");
        RefreshPinkRtaPlayUi();
        RefreshOperatorCleanChartStatus();
        ZenveTecDiag.Log("[NoiseTF] soft_leave_for_mode_switch preserveDelay=true keepAsio=true");
    }

    private void SoftLeaveSweepOperatorMode()
    {
        // The cable test is stopped only when it is running and its stop command can execute.
        if (IsCableTestRunning && StopCableSweepTestCommand.CanExecute(null))
        {
            StopCableSweepTestCommand.Execute(null);
        }

        HideCableTestOverlay(restoreSweepBand: true);
        StopLiveRtaMonitorInternal("mode_leave_sweep");
        SoftParkInputMonitorKeepingAsio("mode_leave_sweep");
    }

    /// <summary>
    /// Returns before touching anything when there is no plot, so IsNoiseTfCoherenceOverlayVisible
    /// also stays unchanged in that case.
    /// </summary>
    private void SoftHideNoiseTfChartOverlays(bool clearMeasured)
    {
        if (AnalysisPlot is null)
        {
            return;
        }

        IsNoiseTfCoherenceOverlayVisible = false;
        AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(AnalysisPlot, false);
        HideLivePinkRtaFromChart();
        ClearLiveRtaBarCanvasOverlay();
        if (clearMeasured)
        {
            AnalysisPlotFactory.ClearMeasuredMagnitudeSeriesPoints(AnalysisPlot);
        }
    }

    /// <summary>
    /// The reason is passed on only to Live RTA entry; the other modes log it here and ignore it.
    /// </summary>
    private void StartOperatorMeasurementMode(OperatorMeasurementMode newMode, string reason)
    {
        DiagnosticLog.Measure($"[Mode] started new={OperatorMeasurementModePolicy.ToLogLabel(newMode)} reason={reason}");

        switch (newMode)
        {
            case OperatorMeasurementMode.Sweep:
                EnterSweepOperatorMode();
                break;

            case OperatorMeasurementMode.PinkNoiseMeasure:
                EnterPinkNoiseMeasureOperatorMode();
                break;

            case OperatorMeasurementMode.PinkNoiseTransferFunction:
                EnterPinkNoiseTransferFunctionOperatorMode();
                break;

            case OperatorMeasurementMode.LiveRtaSpl:
                EnterLiveRtaSplOperatorMode(reason);
                break;
        }
    }

    private void EnterSweepOperatorMode()
    {
        // The signal-type check ignores case, so "sweep" counts as already set and is not
        // rewritten.
        if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
        {
            _suppressOperatorModeSwitch = true;
            try
            {
                SelectedSignalType = "Sweep";
            }
            finally
            {
                _suppressOperatorModeSwitch = false;
            }
        }

        ClearPinkNoisePlaybackFlags();
        LiveRtaMonitorRequested = false;
        _resumeMonitorAfterMeasure = false;
        // Never stop an in-flight sweep from the operator mode chip / auto-restore pipeline.
        if (!IsMeasuring && !IsMeasureRunGateBusy)
        {
            SoftParkInputMonitorKeepingAsio("mode_enter_sweep");
        }

        // A valid sweep restores its chart view; otherwise only the coherence overlay is hidden,
        // and only when a plot exists.
        if (LastSweepValid)
        {
            RestoreSweepResultChartView();
        }
        else if (AnalysisPlot is not null)
        {
            AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(AnalysisPlot, false);
        }

        ApplyExcitationSignalViewDefaults();
        NotifyModeSeparationUiChanged();
        LogModeSeparationDiagnostics("mode_enter_sweep");
    }

    /// <summary>
    /// Without a selected mic the Live RTA monitor is only flagged as requested and not started.
    /// </summary>
    private void EnterPinkNoiseMeasureOperatorMode()
    {
        if (!IsPinkNoiseSignalType(SelectedSignalType))
        {
            _suppressOperatorModeSwitch = true;
            try
            {
                SelectedSignalType = "Pink noise";
            }
            finally
            {
                _suppressOperatorModeSwitch = false;
            }
        }

        ClearPinkNoisePlaybackFlags();
        EnsurePinkModeAmbientMicMonitor("mode_enter_pink_noise");
        EnsureLiveRtaOctaveResolutionAligned();

        if (SelectedMic is not null)
        {
            EnterLiveRtaSplOperatorMode("mode_enter_pink_noise_spl");
        }
        else
        {
            LiveRtaMonitorRequested = true;
        }
    }

    /// <summary>
    /// Unlike the Sweep and pink-measure entries, this writes the signal type unconditionally. It
    /// stops Live RTA and pink RTA play, clears the auto-level and leveled-viewport flags, applies
    /// the TF layout and resets the session while keeping delay results. The input monitor is
    /// ensured only when a mic is selected.
    /// </summary>
    private void EnterPinkNoiseTransferFunctionOperatorMode()
    {
        _suppressOperatorModeSwitch = true;
        try
        {
            SelectedSignalType = "Pink noise";
        }
        finally
        {
            _suppressOperatorModeSwitch = false;
        }

        ClearPinkNoisePlaybackFlags();
        LiveRtaMonitorRequested = false;
        StopLiveRtaMonitorInternal("mode_enter_pink_noise_tf");
        SetPinkRtaPlayActive(false, "mode_enter_pink_noise_tf");
        _rtaAutoLevelPending = false;
        _liveRtaLeveledViewportActive = false;
        ApplyNoiseTfChartLayout();
        ResetNoiseTfSession("mode_enter", preserveDelayResults: true);
        NotifyModeSeparationUiChanged();
        NotifySweepQualityUiChanged();
        RefreshOperatorChartWorkflowHeader();

        if (SelectedMic is not null)
        {
            EnsureNoiseTfInputMonitor("mode_enter_pink_noise_tf");
        }
    }

    /// <summary>
    /// With no mic it shows a toast, clears the request and stops. Otherwise the request is set,
    /// and the pipeline starts at once for noise_tf_stop: or noise_tf_done: reasons (ordinal prefix
    /// match) or when no measure is running or gated. In any other case only a deferral is logged
    /// and the request stays set.
    /// </summary>
    private void EnterLiveRtaSplOperatorMode(string reason)
    {
        ClearPinkNoisePlaybackFlags();
        StopPinkNoiseOutputIfIdle();

        if (SelectedMic is null)
        {
            PushToast(Loc.T("LiveRta_Toast_SelectMic"));
            LiveRtaMonitorRequested = false;
            return;
        }

        ResetLiveRtaAverageSessionOverride();
        ApplyLiveRtaCustomerAverageDefault("enter_live_rta:" + reason);
        LiveRtaMonitorRequested = true;
        _freezeMeasuredUntilNextMeasure = false;

        if (reason.StartsWith("noise_tf_stop:", StringComparison.Ordinal)
            || reason.StartsWith("noise_tf_done:", StringComparison.Ordinal)
            || (!IsMeasuring && !IsMeasureRunGateBusy))
        {
            EnsureLiveRtaPipelineActive(reason);
        }
        else
        {
            DiagnosticLog.LiveRta("[LiveRTA] modeSelected deferred reason=" + reason);
        }
    }

    private void LeavePinkNoiseMeasureMode()
    {
        ClearPinkNoisePlaybackFlags();
        StopPinkNoiseOutputIfIdle();
    }

    private void ClearPinkNoisePlaybackFlags()
    {
        StopPinkPlaybackLoop();
    }

    /// <summary>
    /// Output is left playing while a measure runs.
    /// </summary>
    private void StopPinkNoiseOutputIfIdle()
    {
        if (IsMeasuring)
        {
            return;
        }

        TryStopPlaybackSafe();
    }

    /// <summary>
    /// Does nothing unless a pink measure is in flight. Teardown order: cancel analysis and
    /// handoff, stop the progress timer and detach its tick handler, stop the progress host, RTA
    /// and audio, then clear IsMeasuring. UI finalization and the accumulator log run only when the
    /// Auto EQ wizard capture does not take the completion.
    /// </summary>
    internal void StopPinkNoiseMeasureForModeSwitch(string reason)
    {
        if (!IsPinkNoiseMeasureInFlight())
        {
            return;
        }

        DiagnosticLog.Measure($"[Mode] stop pink measure reason={reason}");
        CancelSweepAnalysis("pink mode switch");
        _measureHandoffCts?.Cancel();
        _inputMonitorActive = false;
        _measureProgressTimer?.Stop();
        if (_measureProgressTimer is not null)
        {
            _measureProgressTimer.Tick -= OnMeasureProgressTick;
        }

        StopMeasureProgressHost();
        StopLiveRta();
        TryStopAudioForMeasure();
        IsMeasuring = false;
        if (!TryFinalizeAutoEqWizardCaptureOnPinkComplete())
        {
            if (IsNoiseTfOperatorMode())
            {
                FinalizeNoiseTfMeasurementUi();
            }
            else
            {
                FinalizePinkNoiseMeasurementUi();
            }

            LogPinkRoomEqAccumulatorSession();
        }

        // The status line reports whether the mic band holds enough trusted average to be saved.
        PinkRtaCaptureStatusLine = IsRoomEqPinkCaptureReady(MicLiveBand, out var rdy)
            ? "Stopped — " + rdy
            : "Stopped — not enough trusted average to save";
        // Flow flags are reset and state synced before the run is marked complete.
        _measurementFlowTracker.ResetTransientFlags();
        SyncMeasurementFlowState();
        CompleteMeasureRun("pink mode switch: " + reason);
        ClearPinkNoisePlaybackFlags();
    }

    /// <summary>
    /// The startup mic monitor is always stopped; the request flag is written only when it is set,
    /// so an unset flag causes no property change.
    /// </summary>
    internal void StopLiveRtaMonitorInternal(string source)
    {
        StopStartupMicRtaMonitor(source);

        if (!LiveRtaMonitorRequested)
        {
            return;
        }

        _suppressOperatorModeSwitch = true;
        try
        {
            LiveRtaMonitorRequested = false;
        }
        finally
        {
            _suppressOperatorModeSwitch = false;
        }
    }

    /// <summary>
    /// Syncs the signal to the mode first, then remembers the Live RTA request so
    /// RestoreOperatorModeAfterMeasure can re-enter it.
    /// </summary>
    internal void NoteOperatorModeBeforeMeasure()
    {
        SyncOperatorExcitationSignalToMode("before_measure");
        _liveRtaMonitorRequestedBeforeMeasure = LiveRtaMonitorRequested;
    }

    /// <summary>
    /// The selected mode is folded like SwitchOperatorMeasurementMode does. TF wins when either the
    /// folded selection or the stored field is TF. Example: selection Sweep and field TF gives TF,
    /// and the selector is rewritten to TF. Sweep is applied only when TF did not match.
    /// </summary>
    internal void SyncOperatorExcitationSignalToMode(string reason)
    {
        var operatorMode = SelectedOperatorMeasurementMode;
        if (operatorMode == OperatorMeasurementMode.PinkNoiseMeasure
            || operatorMode == OperatorMeasurementMode.LiveRtaSpl)
        {
            operatorMode = OperatorMeasurementMode.PinkNoiseTransferFunction;
        }

        if (operatorMode == OperatorMeasurementMode.PinkNoiseTransferFunction
            || _operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseTransferFunction)
        {
            _operatorMeasurementMode = OperatorMeasurementMode.PinkNoiseTransferFunction;
            if (SelectedOperatorMeasurementMode != OperatorMeasurementMode.PinkNoiseTransferFunction)
            {
                _suppressOperatorModeSwitch = true;
                try
                {
                    SelectedOperatorMeasurementMode = OperatorMeasurementMode.PinkNoiseTransferFunction;
                }
                finally
                {
                    _suppressOperatorModeSwitch = false;
                }
            }

            if (!IsPinkNoiseSignalType(SelectedSignalType))
            {
                DiagnosticLog.Measure(
                    $"[Mode] sync excitation Pink noise (was={SelectedSignalType ?? "null"}) reason={reason}");
                _suppressOperatorModeSwitch = true;
                try
                {
                    SelectedSignalType = "Pink noise";
                }
                finally
                {
                    _suppressOperatorModeSwitch = false;
                }
            }

            return;
        }

        if (operatorMode == OperatorMeasurementMode.Sweep
            || _operatorMeasurementMode == OperatorMeasurementMode.Sweep)
        {
            _operatorMeasurementMode = OperatorMeasurementMode.Sweep;
            if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLog.Measure(
                    $"[Mode] sync excitation Sweep (was={SelectedSignalType ?? "null"}) reason={reason}");
                _suppressOperatorModeSwitch = true;
                try
                {
                    SelectedSignalType = "Sweep";
                }
                finally
                {
                    _suppressOperatorModeSwitch = false;
                }
            }
        }
    }

    /// <summary>
    /// In sweep mode only the UI is notified. Otherwise a TF selection or a pink signal type forces
    /// TF and a resync, and Live RTA is re-entered only if it was requested before the measure and
    /// nothing is running or gated now.
    /// </summary>
    internal void RestoreOperatorModeAfterMeasure()
    {
        if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode))
        {
            NotifyOperatorMeasurementModeUi();
            return;
        }

        if (SelectedOperatorMeasurementMode == OperatorMeasurementMode.PinkNoiseTransferFunction
            || IsPinkNoiseSignalType(SelectedSignalType))
        {
            _operatorMeasurementMode = OperatorMeasurementMode.PinkNoiseTransferFunction;
            SyncOperatorExcitationSignalToMode("measure_complete_restore");
        }

        if (_liveRtaMonitorRequestedBeforeMeasure && !IsMeasuring && !IsMeasureRunGateBusy)
        {
            EnterLiveRtaSplOperatorMode("measure_complete_restore");
        }

        NotifyOperatorMeasurementModeUi();
    }

    /// <summary>
    /// Judged by the sidebar monitor state, not by the stored mode.
    /// </summary>
    internal bool IsOperatorLiveRtaMode()
    {
        return IsSidebarLiveRtaMonitorActive();
    }

    /// <summary>
    /// True only when the field holds PinkNoiseMeasure, a value SwitchOperatorMeasurementMode never
    /// stores.
    /// </summary>
    internal bool IsOperatorPinkNoiseMode()
    {
        return _operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseMeasure;
    }

    internal void LogLiveRtaChartNotUpdated(string reason)
    {
        DiagnosticLog.LiveRta(
            $"[LiveRTA] chartNotUpdated reason={reason} mode={OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode)}");
    }

    /// <summary>
    /// Goes to the ZenveTecDiag log, not to DiagnosticLog like the Live RTA variant.
    /// </summary>
    internal void LogPinkNoiseChartNotUpdated(string reason)
    {
        ZenveTecDiag.Log(
            $"[PinkNoise] chartNotUpdated reason={reason} mode={OperatorMeasurementModePolicy.ToLogLabel(_operatorMeasurementMode)}");
    }
}
