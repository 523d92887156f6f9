/*
 * Runs the phase tools panel: the Auto Phase and Auto FIR Phase commands, clearing previews,
 * toggling preview polarity, and the busy flag and UI sync that all of these share. Both auto
 * commands set the busy flag and make sure a phase region exists, picking one from coherence if
 * none is selected. They then run region analysis, try a smart delay lock and end with a preview;
 * the busy flag is released in finally blocks. A throttled refresh pushes state into PhaseToolsUi,
 * the compact mirror properties and every command's CanExecute. A separate resolver chooses the
 * delay and its trust source for FIR planning.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Alignment;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Ends in one of four outcomes: phase is flat, the correction is too large, the fine
        /// correction is applied, or a preview is left. Only non-operator mode can apply; operator
        /// mode always ends as a preview.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAutoPhase))]
        private async Task AutoPhaseAsync()
        {
            // Returns only when the busy flag belongs to something other than an Auto Lab FIR or
            // operator Auto FIR workflow scope, so those workflows can call this while they hold
            // the flag.
            if (IsExternalPhaseToolsBusy)
                return;

            // The source tag passed here is what the busy lifecycle log and stale-busy recovery
            // report later.
            SetPhaseToolsBusy(true, IsOperatorMode ? "Fine Phase…" : "Auto Phase…", "AutoPhase");
            try
            {
                // Early returns inside the try still pass through the finally block, so the busy
                // flag is always released.
                if (!EnsurePhaseRegionForAutoWorkflow())
                    return;

                // Analysis runs first so the smart lock sees fresh data. The lock is told not to
                // refresh analysis itself, and a second pass runs only when the lock does not take
                // hold.
                await RunPhaseRegionAnalysisAsync().ConfigureAwait(true);
                var smartLocked = TrySmartAutoDelayLock(refreshRegionAnalysis: false);
                if (!smartLocked)
                    await RunPhaseRegionAnalysisAsync().ConfigureAwait(true);

                // The analysis snapshot is read after the possible second pass. Without a trust
                // result or an analysis, the command stops with no preview.
                if (!TryBuildPhaseRegionTrust(out var trust) || _phaseRegionAnalysis is not { } analysis)
                    return;

                var slopeAbs = Math.Abs(analysis.PhaseSlopeDegPerOctave);
                var correctionMs = analysis.EstimatedDelayCorrectionMs;

                // Flat means under 0.001 ms of correction and under 2°/oct of slope. For example,
                // 0.0005 ms with 1.5°/oct is flat, while 0.0005 ms with 3°/oct goes on to
                // correction.
                if (Math.Abs(correctionMs) < 0.001 && slopeAbs < 2.0)
                {
                    var flatLabel = IsOperatorMode
                        ? smartLocked ? "Fine Phase: flat · smart delay locked" : "Fine Phase: flat (no correction needed)"
                        : smartLocked ? "Auto Phase: flat · smart delay locked" : "Auto Phase: flat (no correction needed)";
                    SetAutoPhaseResultLine(flatLabel);
                    if (IsOperatorMode)
                    {
                        // In operator mode the flat case still writes a zero-ms preview and
                        // status, so the operator sees a result instead of nothing.
                        SetFinePreview(0.0, "Fine Phase: flat in selected region", false, slopeAbs, "fine phase");
                        RefreshOperatorFinePhaseStatus(0.0, slopeAbs, slopeAbs);
                        RefreshSmartFirAssistant();
                        PushToast("Fine Phase complete — phase is already flat in the selected region.");
                    }
                    else
                        PushToast("Fine preview only — use Auto FIR to generate FIR correction.");

                    NotifyPhaseOperatorHintChanged();
                    return;
                }

                // Corrections beyond ±25 ms (for example −30 ms) are rejected before any preview
                // is set.
                if (Math.Abs(correctionMs) > 25.0)
                {
                    PushToast($"Correction {correctionMs:0.###} ms unusual — adjust region or delay.");
                    return;
                }

                var gateInput = BuildFineApplyGateInput(analysis.AvgCoherence);
                // Applying needs all three conditions: the gate passes on coherence, the trust
                // allows fine apply, and the view is not in operator mode.
                var applied = PhaseFineApplyGate.CanApply(gateInput) && trust.CanFineApply && !IsOperatorMode;

                // The preview is marked low quality only in non-operator mode when it was not
                // applied. The absolute slope is passed as the treble RMSE value.
                SetFinePreview(
                    correctionMs,
                    IsOperatorMode
                        ? $"Fine Phase · slope {analysis.PhaseSlopeDegPerOctave:0.0}°/oct"
                        : $"Auto Phase · slope {analysis.PhaseSlopeDegPerOctave:0.0}°/oct",
                    lowQuality: !applied && !IsOperatorMode,
                    trebleRmseDeg: slopeAbs,
                    source: IsOperatorMode ? "fine phase" : "auto phase");

                // Even when the gate passes, CanApplyPhaseFine must also hold, or the preview
                // branch runs. The format string always shows a sign: +1.234, -0.500 or 0.000.
                if (applied && CanApplyPhaseFine)
                {
                    ApplyPhaseFine();
                    SetAutoPhaseResultLine($"Auto Phase: applied {correctionMs:+0.000;-0.000;0.000} ms");
                    ZenveTecDiag.Log("[PhaseTools] Auto Phase applied " + PhaseToolsUi.AutoPhaseResultLine);
                }
                else
                {
                    var previewLabel = IsOperatorMode
                        ? $"Fine Phase: {correctionMs:+0.000;-0.000;0.000} ms preview"
                        : smartLocked
                            ? $"Auto Phase: {correctionMs:+0.000;-0.000;0.000} ms · smart lock"
                            : $"Auto Phase: {correctionMs:+0.000;-0.000;0.000} ms preview";
                    SetAutoPhaseResultLine(previewLabel);
                    if (IsOperatorMode)
                        ZenveTecDiag.Log("[PhaseTools] Fine Phase preview — operator preview-only");
                    else
                        ZenveTecDiag.Log("[PhaseTools] Auto Phase preview — " + PhaseFineApplyGate.BuildBlockReason(gateInput));
                }

                RefreshPhaseRegionAfterPreview();
                if (IsOperatorMode)
                {
                    // The slope is read again after the post-preview region refresh. It falls back
                    // to the earlier slope if the analysis is now null.
                    var autoFirReadySlope = _phaseRegionAnalysis?.PhaseSlopeDegPerOctave is { } analysisSlope
                        ? Math.Abs(analysisSlope)
                        : slopeAbs;
                    RefreshOperatorFinePhaseStatus(correctionMs, slopeAbs, autoFirReadySlope);
                    PushToast("Fine Phase preview ready — does not export FIR. Run Auto FIR Phase next.");
                    StatusMessage = "Fine Phase preview ready — run Auto FIR Phase to build DALVEVO FIR.";
                }
                else
                {
                    PushToast("Fine preview only — use Auto FIR to generate FIR correction.");
                    StatusMessage = "Fine preview only — Auto Phase does not export FIR. Click Auto FIR, then Export FIR.";
                }

                NotifyPhaseOperatorHintChanged();
                RefreshSmartFirAssistant();
            }
            finally
            {
                // Releasing the busy flag and forcing an immediate sync on every exit keeps the
                // command buttons from staying disabled.
                SetPhaseToolsBusy(false, source: "AutoPhase");
                RequestPhaseToolsUiRefresh(immediate: true);
            }
        }

        /// <summary>
        /// One interval drives both the direct throttle check and the deferred refresh timer.
        /// </summary>
        internal int PhaseToolsUiThrottleMs => UiPerformance.StatusIntervalMs;

        /// <summary>
        /// Operator mode hands the whole job to the operator workflow. Lab mode builds an FIR
        /// preview only; saving a file is left to Export FIR.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAutoFirPhase))]
        private async Task AutoFirPhaseAsync()
        {
            if (!GuardBetaFir(nameof(AutoFirPhaseAsync)))
                return;

            // The operator path is taken before any busy check or busy flag in this method.
            if (IsOperatorMode)
            {
                await RunOperatorAutoFirWorkflowAsync().ConfigureAwait(true);
                return;
            }

            // Unlike Auto Phase, this checks the raw busy flag, so it also backs off while a
            // workflow scope holds it.
            if (IsPhaseToolsBusy)
                return;

            SetPhaseToolsBusy(true, "Auto FIR Phase…", "AutoFirPhase");
            try
            {
                // A valid sweep result is required. Pink Noise gets a specific hint because it
                // yields only RTA magnitude, without phase.
                if (!LastSweepValid || _lastSweepMeasurementResult == null)
                {
                    var hint = IsPinkNoiseSignalType(SelectedSignalType)
                        ? "Fine Phase/FIR requires a valid Sweep measurement with phase/delay. Pink Noise only provides RTA magnitude."
                        : "Measure first.";
                    PushToast(hint);
                    return;
                }

                // Fine phase is run first if it is not active. If it is still inactive afterwards,
                // the command stops.
                if (!IsFinePhaseActive)
                {
                    await RunFinePhaseAsync().ConfigureAwait(true);
                    if (!IsFinePhaseActive)
                        return;
                }

                if (!EnsurePhaseRegionForAutoWorkflow())
                {
                    PushToast("Select a correction region.");
                    return;
                }

                // Export defaults are set before analysis, so the preview uses them.
                ApplyDefaultAutoFirExportSettings();
                await RunPhaseRegionAnalysisAsync().ConfigureAwait(true);
                if (!TrySmartAutoDelayLock(refreshRegionAnalysis: false))
                    await RunPhaseRegionAnalysisAsync().ConfigureAwait(true);

                // Region bounds are checked again here because the analysis and lock steps ran
                // after the region was ensured.
                if (!TryBuildAutoFirTrust(out _) || _phaseRegionBounds == null || !_phaseRegionBounds.IsValid)
                    return;

                RunAutoFirPreviewOnly();
                ZenveTecDiag.Log("[PhaseTools] Auto FIR preview only (use Export FIR to save file)");
            }
            finally
            {
                SetPhaseToolsBusy(false, source: "AutoFirPhase");
                RequestPhaseToolsUiRefresh(immediate: true);
            }
        }

        /// <summary>
        /// Clears previews, the applied fine offset and the polarity flip, then redraws phase from
        /// the last sweep. The measurement, region and base/manual delay stay as they are.
        /// </summary>
        [RelayCommand]
        private void RestorePhaseTools()
        {
            if (HasActiveFinePreview)
                ClearFinePreviewInternal(log: false);

            if (CanUndoAppliedFine)
            {
                // Only the applied fine offset and its trust flag are reset; nothing else about
                // the delay changes.
                _appliedFineCorrectionMs = 0.0;
                _appliedFineWasTrusted = false;
                ZenveTecDiag.Log("[PhaseTools] Restore — undo fine applied, base/manual preserved");
            }

            ClearAutoFirPreviewOverlay();
            // The polarity button label depends on this field, so its change notice is raised by
            // hand.
            _phasePreviewPolarityInverted = false;
            OnPropertyChanged(nameof(PhaseToolsPolarityButtonLabel));
            SetAutoPhaseResultLine(string.Empty);
            PhaseFineStatusLine = string.Empty;
            ClearOperatorFinePhaseStatus();

            // Without a sweep result there is no phase data to rebuild, so the plot is left as it
            // is.
            if (_lastSweepMeasurementResult != null)
            {
                RefreshPhaseDisplayLabel(_lastSweepMeasurementResult);
                RebuildLastSweepPhaseDisplaySeries();
                RefreshSweepPhaseDisplay();
                AnalysisPhasePlot?.InvalidatePlot(updateData: true);
            }

            StatusMessage = "Phase previews cleared (measurement and region preserved).";
            PushToast(StatusMessage);
            NotifyPhaseFineWorkflowChanged();
            NotifyPhaseOperatorHintChanged();
            RefreshSmartFirAssistant();
            RequestPhaseToolsUiRefresh(immediate: true);
            ZenveTecDiag.Log("[PhaseTools] Restore completed");
        }

        [RelayCommand]
        private void MiniToolbarClearPreviews() => RestorePhaseTools();

        [RelayCommand]
        private void TogglePhasePreviewPolarity()
        {
            // Flipping the flag alone does not change the plot. The series are rebuilt and the
            // plot invalidated only when sweep phase degrees exist.
            _phasePreviewPolarityInverted = !_phasePreviewPolarityInverted;
            OnPropertyChanged(nameof(PhaseToolsPolarityButtonLabel));
            if (_lastSweepPhaseDegrees != null)
            {
                RebuildLastSweepPhaseDisplaySeries();
                RefreshSweepPhaseDisplay();
                AnalysisPhasePlot?.InvalidatePlot(updateData: true);
            }

            ZenveTecDiag.Log($"[PhaseTools] Polarity preview {(_phasePreviewPolarityInverted ? "180°" : "0°")}");
        }

        /// <summary>
        /// The mini toolbar wrappers share the main commands' CanExecute predicates, so both sets
        /// of buttons enable together.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAutoPhase))]
        private async Task MiniToolbarAutoPhaseAsync() => await AutoPhaseAsync();

        [RelayCommand(CanExecute = nameof(CanAutoFirPhase))]
        private async Task MiniToolbarAutoFirPhaseAsync() => await AutoFirPhaseAsync();

        [RelayCommand]
        private void MiniToolbarClearRegion()
        {
            ClearPhaseRegionSelection();
            StatusMessage = "Phase region cleared.";
            PushToast(StatusMessage);
            ZenveTecDiag.Log("[PhaseRegion] cleared from mini toolbar");
        }

        /// <summary>
        /// Keeps a valid selected region. Otherwise it searches the last sweep's coherence between
        /// 300 and 2000 Hz for the best region. With no sweep or no usable region, it shows a toast
        /// and returns false.
        /// </summary>
        private bool EnsurePhaseRegionForAutoWorkflow()
        {
            if (_phaseRegionBounds is { IsValid: true })
                return true;

            if (_lastSweepMeasurementResult is not { } result)
            {
                PushToast("Select phase region first.");
                return false;
            }

            const double bassLow = 300.0;
            const double bassHigh = 2000.0;
            var auto = PhaseRegionAutoPicker.TryFindBestCoherenceRegion(
                result.FrequenciesHz,
                result.MagnitudeCoherenceGamma2,
                bassLow,
                bassHigh);

            if (auto != null)
            {
                SetPhaseRegionBoundsOnly(auto);
                // Bounds are written back to the inputs in invariant culture, rounded to whole
                // hertz; for example, 412.7 becomes "413".
                PhaseRegionLowHzInput = auto.LowHz.ToString("0", CultureInfo.InvariantCulture);
                PhaseRegionHighHzInput = auto.HighHz.ToString("0", CultureInfo.InvariantCulture);
                ZenveTecDiag.Log($"[PhaseTools] auto region {auto.LowHz:0}-{auto.HighHz:0} Hz");
                RequestPhaseToolsUiRefresh();
                return true;
            }

            PushToast("Select phase region first.");
            return false;
        }

        /// <summary>
        /// Changes the array in place, and only when the polarity preview is inverted. Non-finite
        /// entries such as NaN gaps are left untouched.
        /// </summary>
        internal void ApplyPhasePreviewPolarityToDegrees(double[] degrees)
        {
            if (!_phasePreviewPolarityInverted)
                return;

            for (var i = 0; i < degrees.Length; i++)
            {
                if (double.IsFinite(degrees[i]))
                    degrees[i] = CircularPhaseMath.ApplyPolarityInvert(degrees[i]);
            }
        }

        /// <summary>
        /// In this code it is set only through SetPhaseToolsBusy, which also records the source and
        /// start time.
        /// </summary>
        internal bool IsPhaseToolsBusy { get; private set; }

        internal bool IsAutoLabFirWorkflowInProgress => _autoLabFirWorkflowDepth > 0;

        internal bool IsOperatorAutoFirWorkflowInProgress => _operatorAutoFirWorkflowDepth > 0;

        /// <summary>
        /// Busy counts as external only when no Auto Lab FIR or operator Auto FIR scope is open.
        /// </summary>
        internal bool IsExternalPhaseToolsBusy =>
            IsPhaseToolsBusy && !IsAutoLabFirWorkflowInProgress && !IsOperatorAutoFirWorkflowInProgress;

        /// <summary>
        /// Depth counters allow nested scopes. The callback given to the scope lowers the depth,
        /// clamped at zero so an extra release cannot make it negative.
        /// </summary>
        internal IDisposable BeginAutoLabFirWorkflowScope()
        {
            _autoLabFirWorkflowDepth++;
            return new WorkflowScope(() => _autoLabFirWorkflowDepth = Math.Max(0, _autoLabFirWorkflowDepth - 1));
        }

        internal IDisposable BeginOperatorAutoFirWorkflowScope()
        {
            _operatorAutoFirWorkflowDepth++;
            return new WorkflowScope(() => _operatorAutoFirWorkflowDepth = Math.Max(0, _operatorAutoFirWorkflowDepth - 1));
        }

        /// <summary>
        /// Polls at the measurement tick interval until outside busy clears or the deadline passes,
        /// then reports the final state. With a zero timeout it checks only once.
        /// </summary>
        internal async Task<bool> WaitForPhaseToolsIdleAsync(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (IsExternalPhaseToolsBusy && DateTime.UtcNow < deadline)
                await Task.Delay(MeasureProgressTickMs).ConfigureAwait(true);

            return !IsExternalPhaseToolsBusy;
        }

        /// <summary>
        /// When the helper finds the busy flag not stale, the result is simply whether the tools
        /// are idle. Otherwise the flag is forced off and the commands are re-evaluated.
        /// </summary>
        internal bool TryRecoverStalePhaseToolsBusy(string source)
        {
            if (!PhaseToolsBusyLifecycleHelper.CanRecoverStaleBusy(
                    IsPhaseToolsBusy,
                    _phaseToolsBusySinceUtc,
                    IsFineDelayRunning,
                    IsFirVerifyRunningForActionGate))
                return !IsPhaseToolsBusy;

            SetPhaseToolsBusy(false, source: "timeout-recovery:" + source);
            ZenveTecDiag.Log("[PhaseToolsBusy] timeout recovered");
            StatusMessage = "Recovered phase tools busy timeout — retry Auto FIR.";
            PushToast("Recovered phase tools busy timeout — retry Auto FIR.");
            RequestPhaseToolsUiRefresh(immediate: true);
            NotifyAllPhaseToolsCommandsCanExecuteChanged();
            NotifySmartAutoLabFirStateChanged();
            return true;
        }

        /// <summary>
        /// The flag is set only at the end, so repeat calls become no-ops after one full run. The
        /// mini toolbar and result line start hidden by opacity alone.
        /// </summary>
        internal void InitializePhaseToolsUiOnce()
        {
            if (_phaseToolsUiInitializedLogged)
                return;

            PhaseToolsUi.MiniToolbarOpacity = 0.0;
            PhaseToolsUi.MiniToolbarHitTestVisible = false;
            PhaseToolsUi.AutoPhaseResultOpacity = 0.0;
            SyncPhaseToolsUiStateImmediate();
            RefreshSmartFirAssistant();
            NotifyAllPhaseToolsCommandsCanExecuteChanged();
            ZenveTecDiag.Log("[PhaseTools] UI PhaseTools initialized once (preload, no dynamic controls)");
            _phaseToolsUiInitializedLogged = true;
        }

        /// <summary>
        /// Takes one of three paths: an immediate sync, a sync now if the throttle interval has
        /// passed, or marking a pending refresh for the timer. For example, with a 100 ms interval,
        /// a request 40 ms after the last sync waits, while one 150 ms after it syncs at once.
        /// Requests are ignored while the view model is initializing.
        /// </summary>
        internal void RequestPhaseToolsUiRefresh(bool immediate = false)
        {
            if (_mainViewModelInitializing)
                return;

            if (immediate)
            {
                _phaseToolsUiRefreshPending = false;
                // Stopping the timer keeps a pending tick from syncing again right after this
                // sync.
                _phaseToolsUiRefreshTimer?.Stop();
                SyncPhaseToolsUiStateImmediate();
                return;
            }

            if ((DateTime.UtcNow - _lastPhaseToolsUiRefreshUtc).TotalMilliseconds >= PhaseToolsUiThrottleMs)
            {
                SyncPhaseToolsUiStateImmediate();
                return;
            }

            _phaseToolsUiRefreshPending = true;
            _phaseToolsUiRefreshTimer ??= CreatePhaseToolsUiRefreshTimer();
            if (!_phaseToolsUiRefreshTimer.IsEnabled)
                _phaseToolsUiRefreshTimer.Start();
        }

        private System.Windows.Threading.DispatcherTimer CreatePhaseToolsUiRefreshTimer()
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(PhaseToolsUiThrottleMs)
            };
            timer.Tick += (_, _) =>
            {
                // A tick with nothing pending and the interval not yet passed keeps the timer
                // running. Otherwise it stops and syncs.
                if (!_phaseToolsUiRefreshPending &&
                    (DateTime.UtcNow - _lastPhaseToolsUiRefreshUtc).TotalMilliseconds < PhaseToolsUiThrottleMs)
                {
                    return;
                }

                timer.Stop();
                _phaseToolsUiRefreshPending = false;
                SyncPhaseToolsUiStateImmediate();
            };
            return timer;
        }

        private void SyncPhaseToolsUiStateImmediate()
        {
            // The timestamp is taken before the sync, so the throttle is measured from when the
            // sync starts. Without a sweep the display delay is 0.
            _lastPhaseToolsUiRefreshUtc = DateTime.UtcNow;
            var delayMs = _lastSweepMeasurementResult is { } r ? ResolvePhaseDisplayDelayMs(r) : 0.0;

            PhaseToolsUiStateSync.Apply(PhaseToolsUi, new PhaseToolsUiStateSync.Input(
                LastSweepValid,
                _phaseRegionBounds is { IsValid: true },
                IsMeasuring,
                IsExternalPhaseToolsBusy,
                HasActiveFinePreview,
                CanUndoAppliedFine,
                IsAnalysisPhaseChartRowVisible,
                IsFirVerifyRunningForActionGate,
                _phaseRegionTrust,
                _lastSweepMeasurementResult,
                _phaseRegionAnalysis,
                delayMs,
                _phaseRegionBounds,
                SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto,
                IsSmartDelayLockActive));

            // These compact properties copy values that Apply just computed, so they must come
            // after it.
            CompactPhaseToolsRegionLine = PhaseToolsUi.RegionLine;
            CompactPhaseToolsDelayLine = PhaseToolsUi.DelayLine;
            CompactPhaseToolsCohLine = PhaseToolsUi.CohLine;
            CompactPhaseToolsStatusBadge = PhaseToolsUi.StatusBadge;
            CompactPhaseToolsStatusTooltip = PhaseToolsUi.StatusTooltip;
            RefreshAdvancedDelayLockUi();

            NotifyAllPhaseToolsCommandsCanExecuteChanged();
            NotifyFirVerifyStateChanged();
            OnPropertyChanged(nameof(CanAutoPhase));
            OnPropertyChanged(nameof(CanAutoFirPhase));
            OnPropertyChanged(nameof(CanExportFirCorrection));
            NotifyPhaseOperatorHintChanged();
            RefreshSmartFirAssistant();
        }

        /// <summary>
        /// Does nothing when both the busy state and the text are unchanged. A null text compares
        /// as empty here.
        /// </summary>
        internal void SetPhaseToolsBusy(bool busy, string? busyText = null, string? source = null)
        {
            if (IsPhaseToolsBusy == busy && PhaseToolsUi.BusyText == (busyText ?? string.Empty))
                return;
            if (busy)
            {
                // The source and start time recorded here are what stale-busy recovery checks. On
                // release, the stored source is logged before it is cleared.
                _phaseToolsBusySource = source ?? busyText ?? "unspecified";
                _phaseToolsBusySinceUtc = DateTime.UtcNow;
                PhaseToolsBusyLifecycleHelper.LogSetTrue(_phaseToolsBusySource);
            }
            else
            {
                PhaseToolsBusyLifecycleHelper.LogSetFalse(_phaseToolsBusySource ?? source ?? "release");
                _phaseToolsBusySource = null;
                _phaseToolsBusySinceUtc = default;
            }

            IsPhaseToolsBusy = busy;
            // Setting busy with a null text keeps the previous text; releasing with a null text
            // clears it.
            if (busyText != null)
                PhaseToolsUi.BusyText = busyText;
            else if (!busy)
                PhaseToolsUi.BusyText = string.Empty;
            RequestPhaseToolsUiRefresh(immediate: true);
        }

        internal void SetAutoPhaseResultLine(string line)
        {
            PhaseToolsUi.AutoPhaseResultLine = line;
            // The result line is visible only when it has non-whitespace text.
            PhaseToolsUi.AutoPhaseResultOpacity = !string.IsNullOrWhiteSpace(line) ? 1.0 : 0.0;
            CompactAutoPhaseResultLine = line;
        }

        /// <summary>
        /// Shows the toolbar by opacity and hit testing alone, without changing visibility, and
        /// places it at the given margin.
        /// </summary>
        internal void ShowPhaseRegionMiniToolbarAt(System.Windows.Thickness margin)
        {
            PhaseToolsUi.MiniToolbarOpacity = 1.0;
            PhaseToolsUi.MiniToolbarHitTestVisible = true;
            PhaseRegionMiniToolbarMargin = margin;
            ZenveTecDiag.Log("[PhaseTools] Region overlay mini toolbar shown (opacity, no layout rebuild)");
        }

        internal void HidePhaseRegionMiniToolbarVisual()
        {
            if (PhaseToolsUi.MiniToolbarOpacity < NoiseTfFineNudgeStepMs)
                return;

            PhaseToolsUi.MiniToolbarOpacity = 0.0;
            PhaseToolsUi.MiniToolbarHitTestVisible = false;
            ZenveTecDiag.Log("[PhaseTools] Region overlay mini toolbar hidden");
        }

        internal bool TryShowCachedAutoFirTapsDialog(out int tapIndex)
        {
            // One dialog window is created and reused across calls. Only a true dialog result
            // returns the selected tap index; otherwise the index is 0.
            _autoFirTapsExportWindow ??= new Views.AutoFirTapsExportWindow { DataContext = this };
            _autoFirTapsExportWindow.Owner = System.Windows.Application.Current?.MainWindow;
            if (_autoFirTapsExportWindow.ShowDialog() == true)
            {
                tapIndex = _autoFirTapsExportWindow.SelectedTapCountIndex;
                return true;
            }

            tapIndex = 0;
            return false;
        }

        /// <summary>
        /// Each call restarts a 300 ms countdown. Removing the handler and adding it again keeps
        /// exactly one subscription. For example, drags at 0, 100 and 250 ms give one analysis at
        /// about 550 ms.
        /// </summary>
        internal void SchedulePhaseRegionAnalysisDebounced()
        {
            _phaseRegionAnalyzeDebounceTimer ??= new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300.0)
            };
            _phaseRegionAnalyzeDebounceTimer.Stop();
            _phaseRegionAnalyzeDebounceTimer.Tick -= OnPhaseRegionAnalyzeDebounceTick;
            _phaseRegionAnalyzeDebounceTimer.Tick += OnPhaseRegionAnalyzeDebounceTick;
            _phaseRegionAnalyzeDebounceTimer.Start();
        }

        private void OnPhaseRegionAnalyzeDebounceTick(object? sender, EventArgs e)
        {
            // Stopping the timer makes it fire once per burst of calls.
            _phaseRegionAnalyzeDebounceTimer?.Stop();
            RefreshPhaseRegionAnalysis();
            RequestPhaseToolsUiRefresh();
            ZenveTecDiag.Log("[PhaseTools] Region analyze completed (debounced after drag)");
        }

        /// <summary>
        /// Every phase tool and export command is re-evaluated, since their CanExecute predicates
        /// read the shared busy, region and preview state.
        /// </summary>
        private void NotifyAllPhaseToolsCommandsCanExecuteChanged()
        {
            AutoPhaseCommand.NotifyCanExecuteChanged();
            AutoFirPhaseCommand.NotifyCanExecuteChanged();
            RestorePhaseToolsCommand.NotifyCanExecuteChanged();
            TogglePhasePreviewPolarityCommand.NotifyCanExecuteChanged();
            ClearPhaseRegionCommand.NotifyCanExecuteChanged();
            AnalyzePhaseRegionCommand.NotifyCanExecuteChanged();
            FinePreviewFromPhaseRegionCommand.NotifyCanExecuteChanged();
            ApplyPhaseFineFromRegionCommand.NotifyCanExecuteChanged();
            UndoAppliedFineCommand.NotifyCanExecuteChanged();
            ExportPhaseFirCorrectionCommand.NotifyCanExecuteChanged();
            ComparePhaseRegionSnapshotsCommand.NotifyCanExecuteChanged();
            FinePhaseDelayCommand.NotifyCanExecuteChanged();
            ClearFinePreviewCommand.NotifyCanExecuteChanged();
            MiniToolbarAutoPhaseCommand.NotifyCanExecuteChanged();
            OperatorFinePhaseCommand.NotifyCanExecuteChanged();
            MiniToolbarAutoFirPhaseCommand.NotifyCanExecuteChanged();
            MiniToolbarExportFirCommand.NotifyCanExecuteChanged();
            MiniToolbarClearPreviewsCommand.NotifyCanExecuteChanged();
            MiniToolbarClearRegionCommand.NotifyCanExecuteChanged();
            ExportFirCorrectionCommand.NotifyCanExecuteChanged();
            ExportFirCorrectionFromMainMenuCommand.NotifyCanExecuteChanged();
            ExportPeqPresetFromOperatorMenuCommand.NotifyCanExecuteChanged();
            OperatorExportPeqCommand.NotifyCanExecuteChanged();
            AcknowledgeDalvevoImportCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Picks the delay and its trust by a fixed order. An operator measured lock wins with its
        /// locked delay. Otherwise the resolved delay is returned, and only its trust and source
        /// depend on the selected mode's condition. If no mode condition holds, the result is
        /// marked Untrusted.
        /// </summary>
        internal (double delayMs, bool trusted, string source) ResolvePhaseZeroFirDelayForPlan(SweepMeasurementResult result)
        {
            if (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None
                && double.IsFinite(_operatorLockedDelayMs))
            {
                return (
                    _operatorLockedDelayMs,
                    trusted: true,
                    _operatorMeasuredDelayLockTrust == MeasuredDelayLockTrust.ManualLab
                        ? "ManualLab"
                        : "Manual");
            }

            var delayMs = OperatorFinePhaseFirDelayResolver.ResolveDelayMsForFirPlan(
                BuildPhaseDelayDisplayState(result));
            var mode = SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto;

            // Manual mode only checks that the input parses in invariant culture; the delay itself
            // still comes from the resolver. "1.5" passes, while "1,5" fails and falls through to
            // Untrusted.
            if (mode == DelayLockMode.Manual
                && double.TryParse(ManualDelayMsInput.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return (delayMs, trusted: true, source: "Manual");

            if (mode == DelayLockMode.SmartAuto && IsSmartDelayLockActive)
                return (delayMs, trusted: true, source: "Smart");

            if (mode == DelayLockMode.HoldLastGood
                && RegionTrustScoreEvaluator.IsLastTrustedDelayUsable(_lastTrustedDelay))
                return (delayMs, trusted: true, source: "HoldLastGood");

            // Auto mode is trusted only when the alignment correlation passes the advisor's good
            // threshold.
            if (mode == DelayLockMode.Auto
                && AlignmentCorrelationSemantics.IsDelayStrengthPass(result.AlignmentCorrelation, AdvisorCorrGoodThreshold))
                return (delayMs, trusted: true, source: "Auto");

            return (delayMs, trusted: false, source: "Untrusted");
        }
    }
}
