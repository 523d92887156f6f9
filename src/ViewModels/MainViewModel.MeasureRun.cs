using System.Windows;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Starts one measurement run: takes the run gate, pauses the live monitor, opens the devices,
    /// starts capture and playback and enqueues the sweep (or pink noise). It returns once the
    /// signal plays, with IsMeasuring true, or after a failed start, with IsMeasuring false. The
    /// progress host then ends the capture and BeginTryFinalizeSweepMeasurement analyses it.
    /// With silentSweepWarmup (FIR verify passes) a blocked start shows no toast.
    /// </summary>
    private async Task StartMeasureAsync(bool silentSweepWarmup)
    {
        BeginMeasureStartupTiming();
        if (!TryAcquireMeasureRunGate(out var blockMessage))
        {
            StatusMessage = blockMessage;
            if (!silentSweepWarmup)
                PushToast(blockMessage);
            FinalizeMeasureStartupTiming();
            return;
        }

        ArmMeasureProfileForSession();
        EnsureMeasureRunIntentFromMode();

        // The locked triple sweep runs its own pass from start to finish.
        if (IsGalbevelTripleSweepMode)
        {
            await RunGalbevelLockedTripleSweepAsync().ConfigureAwait(true);
            FinalizeMeasureStartupTiming();
            // A pass that stopped before its own end left the gate and the monitor pause set.
            if (Volatile.Read(ref _measureRunGateActive) != 0)
                CompleteMeasureRun("galbevel pass ended");
            return;
        }

        if (SelectedMic is null || SelectedOutput is null)
        {
            EmitNoAudioDeviceSelected(nameof(StartMeasureAsync), !silentSweepWarmup);
            FinalizeMeasureStartupTiming();
            CompleteMeasureRun("no audio device");
            return;
        }

        // Readiness is computed before the gate but kept only once the gate passes.
        var refMicOk = ComputeLiveInputReadinessForPreflight();
        if (!TryMeasurementPreFlightGate("standard"))
        {
            FinalizeMeasureStartupTiming();
            CompleteMeasureRun("preflight blocked");
            return;
        }

        _lastMeasureReadinessRefMicOk = refMicOk;
        _measureStartupTiming?.MarkPreflightEnd();
        var isSweep = string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);

        MarkLastMeasurementQualityMeasuring();
        NoteLiveRtaMonitorRequestedBeforeMeasure();
        ClearMeasurementFlowOutcome();
        _measurementFlowTracker.Preparing = true;
        SyncMeasurementFlowState();

        if (!await TryAcquireMeasureHandoffAsync().ConfigureAwait(true))
            return;

        try
        {
            await EnsureMeasureIoReadyAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ReleaseMeasureHandoffGateIfHeld();
            EndMeasureHandoffCancellation();
            EmitAudioInitFailureFromException(ex, "measure_io_init", false, false);
            FailMeasureStart("I/O · lỗi: " + ShortError(ex), "measure io init failed");
            return;
        }

        ReleaseMeasureHandoffGateIfHeld();
        EndMeasureHandoffCancellation();
        MarkMeasureAsioSessionOpenComplete();

        // Stale samples from monitoring or an earlier run are dropped before the listener is
        // attached, so they are never analysed as part of this run.
        PrepareCleanSweepMeasureState("measure_start");
        StopSweepCaptureListener();

        CaptureMeasureDeviceFormats();
        RefreshAsioChannelMapUi();

        if (!ApplyPreFlightAfterDeviceOpenForSweep())
        {
            FailMeasureStart(null, "preflight device block");
            return;
        }

        LogMeasureRouting();
        if (isSweep)
        {
            LogRepeatSweepBegin();
        }
        else
        {
            ResolveActivePinkCaptureModeForMeasureStart();
            ApplyPinkMeasureRtaDisplayOverrides();
            if (IsNoiseTfOperatorMode())
                PrepareNoiseTfMeasureStart();
        }

        _splMeter.Reset();
        _splConfiguredSampleRate = 0;
        PrepareSweepLiveChartForNewMeasure();
        NotifyMeasureDisplayPipelineArmed();
        _measurementFlowTracker.Preparing = false;
        // IsMeasuring is set only once the devices are open and checked; every failure below
        // clears it again.
        IsMeasuring = true;
        Volatile.Write(ref _monitorPauseRequested, 0);
        CurrentWizardStep = MeasurementWizardStep.Measure;

        if (isSweep)
        {
            lock (_sweepCaptureLock)
            {
                _sweepCaptureBuffer.Clear();
                ReserveSweepCaptureListCapacity_NoLock();
            }

            _sweepCaptureActive = true;
            _audioEngine.CaptureDataAvailable += OnCaptureForSweepRecording;
        }

        try
        {
            _measureStartupTiming?.MarkCaptureStart();
            await _audioEngine.StartCaptureWithRetryAsync().ConfigureAwait(true);
            _measureStartupTiming?.MarkCaptureReady();
        }
        catch (Exception ex)
        {
            ZenveTecDiag.LogException(ex, "[Measure] StartMeasureAsync StartCaptureWithRetryAsync");
            FailMeasureStart("❌ StartCapture: " + ShortError(ex), "start capture failed");
            return;
        }

        // Anything recorded while the device was starting is dropped, so the buffer begins close
        // to the start of the sweep.
        lock (_sweepCaptureLock)
        {
            _sweepCaptureBuffer.Clear();
        }

        try
        {
            await TryStartPlaybackForMeasureAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            FailMeasureStart("Playback: " + ShortError(ex), "start playback failed");
            return;
        }

        // Returns a line describing the enqueued signal, or why nothing could be enqueued.
        var enqueueLine = TryEnqueueTestTone();
        // The startup timing counts to the moment the signal is queued (sweep generation included).
        _measureStartupTiming?.MarkPlaybackStart();
        DiagnosticLog.Measure("measure_enqueue " + enqueueLine);

        MarkMeasureDisplaySweepStart();
        _measureTargetDurationSeconds = isSweep
            ? GetMeasureCaptureDurationSeconds()
            : ResolvePinkMeasureWallSeconds();
        // For a sweep the meters run from the capture pump; pink noise is analysed by live RTA.
        StartLiveRta();
        StartMeasureProgressHost();
        FinalizeMeasureStartupTiming();
        AudioDeviceStatus = "I/O · " + TrimDevName(SelectedMic.DisplayName) + " · " + TrimDevName(SelectedOutput.DisplayName) + " — đang đo";
        SyncAudioHardwareStatus();
        SyncMeasurementFlowState();
        MeasureCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// After a sweep run the live RTA and monitor stop and the chart returns to the measured
    /// response (FinalizeSweepIdleAfterMeasure queues this as a parameterless action).
    /// </summary>
    private void FinalizeSweepIdleAfterMeasureCore() => ApplySweepCompleteUiState("measure_complete");

    /// <summary>Operator export "Copy PEQ text": the suggested EQ as plain text on the clipboard.</summary>
    [RelayCommand]
    private void ExportCopyText()
    {
        try
        {
            System.Windows.Clipboard.SetText(MineLix.Services.Orchestration.ExportCoordinator.BuildExportText(this));
            MineLix.Services.Orchestration.ExportCoordinator.LogClipboardCopy();
            PushToast("PEQ text copied to clipboard.");
        }
        catch (Exception ex)
        {
            // The clipboard can be held by another process.
            PushToast("Copy failed: " + ShortError(ex));
        }
    }

    /// <summary>Operator export "Export center": the chooser between the internal and the Smaart export.</summary>
    [RelayCommand]
    private Task OpenExportCenterAsync() => ShowNoiseTfExportChooserAsync();

    /// <summary>
    /// Undoes a start that failed after the handoff: stops audio, clears the measuring and
    /// preparing flags, shows the reason (when given), resumes the monitor and ends the run.
    /// </summary>
    private void FailMeasureStart(string? reason, string runEndReason)
    {
        IsMeasuring = false;
        _measurementFlowTracker.Preparing = false;
        _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Failed;
        Volatile.Write(ref _monitorPauseRequested, 0);
        StopSweepCaptureListener();
        TryStopAudioForMeasure();
        if (!string.IsNullOrWhiteSpace(reason))
        {
            AudioDeviceStatus = reason;
            StatusMessage = reason;
            ShowSweepMeasureFailureOverlay(reason);
        }

        FinalizeMeasureStartupTiming();
        SyncAudioHardwareStatus();
        ResumeMonitorAfterMeasureIfNeeded();
        SyncMeasurementFlowState();
        CompleteMeasureRun(runEndReason);
    }

    /// <summary>
    /// Starts a fresh analysis session view: the stage line and timing log are emptied. With
    /// clearMeasurements the last sweep result and everything derived from it (capture bundle,
    /// TF metrics, magnitude lock, quality, polarity, treble warnings, outcome) are dropped and
    /// the measured traces leave the chart. With postPlotPeqAnnotations the manual PEQ overlays
    /// are drawn again on the plot.
    /// </summary>
    private void ResetAnalysisSession(bool clearMeasurements = false, bool postPlotPeqAnnotations = false)
    {
        _sweepAnalysisTimingLog.Clear();
        AnalysisTimingLog = string.Empty;
        AnalysisStageDisplay = "—";

        if (clearMeasurements)
        {
            CancelDeferredPostMeasureTasks();
            _lastSweepMeasurementResult = null;
            LastSweepValid = false;
            ClearSweepDebugCaptureData();
            ClearExternalTfMeasurementState();
            ClearSweepMagnitudeLock();
            ClearLastMeasurementQuality();
            ClearPolarityVerdictForSessionReset();
            ClearSweepTrebleWarningDisplay();
            ClearMeasurementFlowOutcome();
            if (AnalysisPlot != null)
                ClearMeasuredRtaDisplaySnapshot(AnalysisPlot);
        }

        if (postPlotPeqAnnotations && AnalysisPlot != null)
            ManualEq.RefreshAllOverlays();

        AnalysisPlot?.InvalidatePlot(true);
    }

    /// <summary>
    /// Treble reliability of the last measured curve; the live capture rate is preferred over the
    /// rate of the last measurement for the Nyquist limit.
    /// </summary>
    private HfReliabilityCheck EvaluateHighFrequencyReliability() =>
        EvaluateHighFrequencyReliabilityCore(
            _lastMeasuredFreq ?? Array.Empty<double>(),
            _lastMeasuredDb ?? Array.Empty<double>(),
            _audioEngine.CaptureWaveFormat?.SampleRate ?? 0,
            _measureCaptureSampleRate);

    /// <summary>The snapshot strip as saved in the working session (snapshots.json).</summary>
    internal WorkingSnapshotsDocument CaptureWorkingSnapshotsDocument() =>
        new()
        {
            SavedAtUtc = DateTime.UtcNow,
            Snapshots = MeasurementSnapshots.Select(i => ToWorkingSnapshotDto(i.Payload, i.DisplayName)).ToList(),
            SelectedSnapshotId = SelectedMeasurementSnapshot?.Id,
        };

    /// <summary>
    /// Replaces the snapshot strip with the saved one and draws its overlays. The saved selection
    /// is selected again when it is still there.
    /// </summary>
    internal void RestoreWorkingSnapshotsDocument(WorkingSnapshotsDocument document)
    {
        foreach (var item in MeasurementSnapshots.ToList())
        {
            MeasurementSnapshotOverlayHelper.RemoveSnapshotFromModel(AnalysisPlot, item.Id);
            MeasurementSnapshotOverlayHelper.RemoveSnapshotFromModel(AnalysisPhasePlot, item.Id);
        }

        MeasurementSnapshots.Clear();
        foreach (var dto in document.Snapshots)
        {
            var item = new MeasurementSnapshotItemViewModel(ToMeasurementSnapshot(dto));
            MeasurementSnapshots.Add(item);
            SyncMeasurementSnapshotOverlay(item);
        }

        SelectedMeasurementSnapshot = MeasurementSnapshots.FirstOrDefault(i => i.Id == document.SelectedSnapshotId);
        NotifyMeasurementSnapshotCollectionChanged();
    }

    public MeasuredDelayLockTrust OperatorMeasuredDelayLockTrust => _operatorMeasuredDelayLockTrust;

    public DelayInsertSource OperatorDelayInsertSource => _operatorDelayInsertSource;

    public bool CanOperatorLockDelay => CanOperatorInsertDelay;

    public string OperatorLockDelayButtonText =>
        _operatorMeasuredDelayLockTrust == MeasuredDelayLockTrust.None || !double.IsFinite(_operatorLockedDelayMs)
            ? "Lock Delay"
            : $"Locked {_operatorLockedDelayMs:0.00} ms · {MeasuredDelayLockPolicy.FormatInspectorDelayText(_operatorMeasuredDelayLockTrust)}";

    public string OperatorLockDelayTooltip
    {
        get
        {
            if (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None && double.IsFinite(_operatorLockedDelayMs))
                return MeasuredDelayLockPolicy.FormatStatusMessage(_operatorMeasuredDelayLockTrust, _operatorLockedDelayMs);
            if (CanOperatorLockDelay)
                return "Lock the measured delay for Fine Phase and FIR.";
            return _lastSweepMeasurementResult == null
                ? "Measure first."
                : string.IsNullOrWhiteSpace(_operatorDelayCandidateTrust.BlockReason)
                    ? DspElectronicLoopbackDiagnosticHelper.NoTrustedDelayCandidateButton
                    : _operatorDelayCandidateTrust.BlockReason!;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOperatorInsertDelay))]
    private void InsertOperatorDelay() => InsertOperatorDelayCore();

    [RelayCommand(CanExecute = nameof(CanOpenDelayFinder))]
    private void OpenOperatorDelayFinder()
    {
        // The ETC chart is drawn only while the finder is open; a build that arrived while it was
        // closed is drawn now.
        UpdateDelayFinderEtcPlot();
        IsOperatorDelayFinderOpen = true;
    }

    /// <summary>Measures the delay of the last sweep again and shows it in the Delay Finder.</summary>
    [RelayCommand(CanExecute = nameof(CanOperatorFindDelay))]
    private void FindOperatorDelay()
    {
        RefreshDelayFinderFromMeasurement();
        IsOperatorDelayFinderOpen = true;
    }

    /// <summary>Technician override: inserts an untrusted delay for Lab use only.</summary>
    [RelayCommand(CanExecute = nameof(CanTechnicianForceLabInsert))]
    private void ForceTechnicianLabDelayInsert() =>
        InsertOperatorDelayCore(source: DelayInsertSource.TechnicianForceLab);

    /// <summary>
    /// Locks the Delay Finder's measured delay as the operator delay. A normal insert needs a
    /// trusted candidate and locks Trusted or Manual Lab by the correlation; a technician force
    /// insert always locks Manual Lab. A filtered DUT that blocks Lab trust is refused. Everything
    /// built on the old delay (fine phase, FIR preview, verify) is invalidated.
    /// </summary>
    private void InsertOperatorDelayCore(bool deferSweepRedraw = false, DelayInsertSource source = DelayInsertSource.None)
    {
        var sweep = _lastSweepMeasurementResult;
        if (sweep == null || !_delayFinderState.HasMeasurement)
        {
            StatusMessage = "Measure first.";
            PushToast(StatusMessage);
            return;
        }

        var forceLab = source == DelayInsertSource.TechnicianForceLab;
        if (forceLab ? !CanTechnicianForceLabInsert : !CanInsertTrustedDelay)
        {
            var reason = string.IsNullOrWhiteSpace(_operatorDelayCandidateTrust.BlockReason)
                ? DspElectronicLoopbackDiagnosticHelper.LockBlockedStatus
                : _operatorDelayCandidateTrust.BlockReason!;
            StatusMessage = reason;
            PushToast(reason);
            return;
        }

        var trust = forceLab
            ? MeasuredDelayLockTrust.ManualLab
            : MeasuredDelayLockPolicy.ResolveTrust(ResolvePolarityAlignmentCorrelation(sweep), sweep);
        if (trust == MeasuredDelayLockTrust.None)
        {
            StatusMessage = DspElectronicLoopbackDiagnosticHelper.LockBlockedStatus;
            PushToast(StatusMessage);
            return;
        }

        _operatorMeasuredDelayLockTrust = trust;
        _operatorLockedDelayMs = _delayFinderState.MeasuredDelayMs;
        _operatorDelayInsertSource = source;
        OperatorDelayStatusLine = MeasuredDelayLockPolicy.FormatStatusLine(trust, _operatorLockedDelayMs);
        StatusMessage = MeasuredDelayLockPolicy.FormatStatusMessage(trust, _operatorLockedDelayMs);
        InvalidateDelayDependentWorkflow(deferChartRebuild: deferSweepRedraw);
        RefreshDelayFinderFromMeasurement(suppressPlotSync: deferSweepRedraw);
        NotifyOperatorDelayLockUiChanged();
        RefreshOperatorWorkflowSteps();
        ZenveTecDiag.Log($"[Delay] inserted {_operatorLockedDelayMs:0.###} ms trust={trust} source={source}");
    }

    /// <summary>
    /// In operator mode a delay is inserted by itself after a measurement, but only when none is
    /// locked yet and the candidate locks Trusted. Returns whether a delay was inserted.
    /// </summary>
    internal bool TryOperatorAutoInsertDelayAfterMeasure()
    {
        if (!IsOperatorMode || IsOperatorDelayInsertedForWorkflowUi() || !CanOperatorInsertDelay)
            return false;
        if (_lastSweepMeasurementResult is not { } sweep
            || MeasuredDelayLockPolicy.ResolveTrust(ResolvePolarityAlignmentCorrelation(sweep), sweep) != MeasuredDelayLockTrust.Trusted)
            return false;

        InsertOperatorDelayCore(deferSweepRedraw: true);
        return IsOperatorDelayInsertedForWorkflowUi();
    }

    /// <summary>
    /// The same automatic insert, run before the fast plot so that the first chart already has the
    /// delay applied. The Delay Finder badge is built from the new result first.
    /// </summary>
    internal void TryOperatorAutoInsertDelayForFastPlot()
    {
        // The finder still holds the previous sweep's state; the badge seeds a new one only from
        // an empty state, so an insert here would otherwise lock the old delay.
        _delayFinderState = DelayFinderState.Empty;
        ApplyDelayFinderBadgeFromMeasurement(notifyUi: false);
        TryOperatorAutoInsertDelayAfterMeasure();
    }

    private AcousticDelayInsertDecision ResolveAcousticDelayInsertDecision() =>
        EvaluateForceLabGate().AcousticDecision
        ?? AcousticDelayInsertGate.Evaluate(BuildAcousticDelayGateInput());

    /// <summary>Draws the Delay Finder's energy-time curve, with a marker at its peak.</summary>
    private void UpdateDelayFinderEtcPlot()
    {
        DelayFinderEtcPlot ??= AnalysisPlotFactory.CreateDelayFinderEtcModel();
        var points = _delayFinderState.EtcPoints;
        AnalysisPlotFactory.UpdateDelayFinderEtcChart(
            DelayFinderEtcPlot,
            points.Select(p => p.TimeMs).ToArray(),
            points.Select(p => p.LevelDb).ToArray(),
            _delayFinderState.PeakTimeMs);
    }

    internal void NotifyDelayFinderUiChanged()
    {
        OnPropertyChanged(nameof(DelayFinder));
        OnPropertyChanged(nameof(CanOpenDelayFinder));
        OnPropertyChanged(nameof(CanOperatorFindDelay));
        OnPropertyChanged(nameof(CanInsertTrustedDelay));
        OnPropertyChanged(nameof(CanOperatorInsertDelay));
        OnPropertyChanged(nameof(OperatorInsertDelayButtonText));
        OnPropertyChanged(nameof(UntrustedDelayCandidateNoticeText));
        OnPropertyChanged(nameof(ShowDelayFinderModeIndicator));
        OnPropertyChanged(nameof(ShowDelayFinderAcousticDiagnosticLines));
        OnPropertyChanged(nameof(DelayFinderTrustedInsertDiagnosticLine));
        OnPropertyChanged(nameof(DelayFinderLabInsertDiagnosticLine));
        OnPropertyChanged(nameof(DelayFinderOfficialFirDiagnosticLine));
        OnPropertyChanged(nameof(OperatorFinePhaseBlockedReasonLine));
        RefreshTechnicianDelayOverrideUi();
        OperatorAutoInsertDelayCommand.NotifyCanExecuteChanged();
        LockOperatorDelayCommand.NotifyCanExecuteChanged();
        OpenOperatorDelayFinderCommand.NotifyCanExecuteChanged();
        // The finder's own Find, Insert and Continue buttons read the same state.
        FindOperatorDelayCommand.NotifyCanExecuteChanged();
        InsertOperatorDelayCommand.NotifyCanExecuteChanged();
        ContinueOperatorToFinePhaseCommand.NotifyCanExecuteChanged();
    }

    internal void RefreshTechnicianDelayOverrideUi()
    {
        OnPropertyChanged(nameof(IsTechnicianDelayOverrideAllowed));
        OnPropertyChanged(nameof(DelayFinderModeValue));
        OnPropertyChanged(nameof(ShowDelayFinderOverrideStatusLine));
        OnPropertyChanged(nameof(DelayFinderOverrideStatusLine));
        OnPropertyChanged(nameof(ShowTechnicianForceLabDiagnosticLine));
        OnPropertyChanged(nameof(TechnicianForceLabAvailabilityDiagnosticLine));
        OnPropertyChanged(nameof(ShowDelayFinderTechnicianOverrideNotEnabledLine));
        OnPropertyChanged(nameof(ShowDelayFinderTechnicianDebugLine));
        OnPropertyChanged(nameof(DelayFinderTechnicianDebugLine));
        OnPropertyChanged(nameof(ShowDelayFinderLabInsertDiagnosticLine));
        NotifyForceLabInsertUi();
        ForceTechnicianLabDelayInsertCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// An opened Delay Finder takes the technician context: its advanced section is open exactly
    /// when technician tools are active.
    /// </summary>
    private void SyncDelayFinderTechnicianOverrideContext()
    {
        IsDelayFinderAdvancedOpen = IsTechnicianMode && IsTechnicianToolsActive;
        RefreshTechnicianDelayOverrideUi();
    }

    /// <summary>
    /// The values one sweep analysis works on, taken on the UI thread when the capture ended
    /// (BeginTryFinalizeSweepMeasurement), so later UI changes cannot reach the running analysis.
    /// </summary>
    private sealed partial class SweepAnalysisWork
    {
        internal MainViewModel css = null!;
        internal SweepTestMeasurementMode selectedProfileSnap;
        internal CancellationToken analysisToken;
        internal CancellationTokenSource analysisTimeoutCts = null!;
        internal CancellationToken analysisUserToken;
        internal int capCh;
        internal int capSr;
        internal int requestedSr;
        internal int playSr;
        internal int playCh;
        internal SweepQualitySettings playbackSettings = null!;
        internal double sweepDur;
        internal SweepQuality sweepQuality;
        internal SignalGeneratorService gen = null!;
        internal SweepReferenceSourceKind refKind;
        internal int refCh;
        internal int micCh;
        internal bool preferAcousticSnap;
        internal SmartMeasureResolveContext smartMeasureContextSnap = null!;
        internal Action? onComplete;
        internal MicCalibrationProfile? micProfileSnap;
        internal long deconvT0;
        internal MeasureDisplayTimingTracker measureDisplayTiming = null!;
        internal double? dspPathDelayHintSnap;
        internal DelayLockContext? delayLockSnap;
        internal bool refMeterInternalSnap;
        internal PhaseRegionBounds? phaseRegionSnap;
        /// <summary>Run session that owned the measure gate when the analysis began.</summary>
        internal int measureRunSessionId;

        /// <summary>Whether the result callback already released the gate.</summary>
        internal struct GateReleaseState
        {
            public bool measureGateReleasedEarly;
        }

        /// <summary>
        /// Releases the measure run gate, but only while no newer run has taken it since this
        /// analysis began.
        /// </summary>
        internal void ReleaseGateIfOwned()
        {
            if (css._measureRunSessionId == measureRunSessionId)
                css.ReleaseMeasureRunGateIfHeld("sweep analysis complete");
        }
    }
}
