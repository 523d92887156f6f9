/*
 * Drives the operator panel's live signal meters and the one-click Auto Phase workflow.
 * RefreshOperatorSmartMeterDisplay picks one display source and writes the ref and mic status
 * text, visual kinds, pill kinds and hint line. It then raises change notifications for all of
 * them. Auto Phase waits for the phase tools to go idle, inserts a measured delay if needed, runs
 * fine phase and, when a fine preview results, turns on tracking. With tracking on, later
 * re-measures keep the delay lock and re-run fine phase in a cancellable task that checks the
 * measurement sequence. The remaining members route the Auto EQ smart action and the left
 * auto-tools commands, and push their CanExecute state to the UI.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Recomputes every operator meter property from the active monitoring mode. Branch order sets
    /// priority: a cable test or loopback calibration wins, then the pink/ambient monitor, then the
    /// sidebar live RTA, and finally the stored post-sweep live bands.
    /// </summary>
    private void RefreshOperatorSmartMeterDisplay()
    {
        // The cable meters are mirrored as they are, and the ref pill is fixed at Ready in this
        // mode.
        if (IsCableTestRunning || IsCableLoopbackCalibrationRunning)
        {
            OperatorRefSmartStatusText = CableOutSmartStatusText;
            OperatorRefSmartMeterVisualKind = CableOutSmartMeterVisualKind;
            OperatorMicSmartStatusText = CableInSmartStatusText;
            OperatorMicSmartMeterVisualKind = CableInSmartMeterVisualKind;
            OperatorRefLevelPillKind = OperatorStatusKind.Ready;
            // Only the listed cable input strings raise a warning or failure. Any other text,
            // including unknown values, maps to Ready.
            OperatorMicLevelPillKind = CableInSmartStatusText switch
            {
                "Clip" => OperatorStatusKind.Fail,
                "Hot" or "Low" or "Missing" => OperatorStatusKind.Warning,
                _ => OperatorStatusKind.Ready
            };
            // The hint line is emptied while cable meters are mirrored.
            OperatorSignalStatusHintLine = string.Empty;
            OnPropertyChanged(nameof(OperatorRefSmartStatusText));
            OnPropertyChanged(nameof(OperatorRefSmartMeterVisualKind));
            OnPropertyChanged(nameof(OperatorMicSmartStatusText));
            OnPropertyChanged(nameof(OperatorMicSmartMeterVisualKind));
            OnPropertyChanged(nameof(OperatorSignalStatusHintLine));
            OnPropertyChanged(nameof(ShowOperatorSignalStatusHintLine));
            OnPropertyChanged(nameof(OperatorRefLevelPillKind));
            OnPropertyChanged(nameof(OperatorMicLevelPillKind));
            // This branch raises its own notifications and returns early, so the shared
            // notifications at the end are not raised twice. The log receives a null status text.
            LogMicLedStateIfChanged("cable_test_meter", GetLastCaptureFrameAgeMs(), GetInputMonitorStartElapsedMs(), null);
            return;
        }

        if (IsOperatorPinkNoiseMode() || IsPinkRtaLiveDisplayActive() || IsPinkAmbientMicMonitorDesired())
        {
            var ambient = _liveMicMonitor.CurrentReading;
            var ageMs = GetLastCaptureFrameAgeMs();
            var monStart = GetInputMonitorStartElapsedMs();
            // Capture counts as live when either the input monitor flag is set or the audio engine
            // reports that it is capturing.
            var micCaptureLive = _inputMonitorActive || _audioEngine.IsCapturing;
            // The mic reading is used only when it has frames and the last capture frame is 0 to
            // 1000 ms old. For example, an age of 1500 ms, or any negative age, gives NoSignal.
            var pinkMicBand = ambient.HasInputFrames && ageMs >= 0 && ageMs <= 1000
                ? MapMonitorStateToLiveBand(ambient.MicState)
                : LiveSignalBand.NoSignal;
            // The ref band also needs a finite RefRmsDbfs. If the reading is stale or not finite,
            // it falls back to the stored RefLiveBand rather than NoSignal, unlike the mic band.
            var pinkRefBand = ambient.HasInputFrames && double.IsFinite(ambient.RefRmsDbfs) && ageMs >= 0 && ageMs <= 1000
                ? MapMonitorStateToLiveBand(ambient.RefState)
                : RefLiveBand;
            // Passing !micCaptureLive as the idle flag makes the ref meter show its idle state
            // whenever mic capture is down.
            var pinkRefDisplay = OperatorAutoPanelUiHelper.ResolveRefSmartMeterDisplay(
                RefMeterIsInternal,
                pinkRefBand,
                !micCaptureLive,
                OperatorRoutingStatusKind);
            OperatorRefSmartStatusText = pinkRefDisplay.StatusText;
            OperatorRefSmartMeterVisualKind = pinkRefDisplay.VisualKind;
            var pinkMicDisplay = LiveMicLedDisplayPolicy.ResolvePinkAmbientMicDisplay(
                micCaptureLive,
                ageMs,
                monStart,
                pinkMicBand,
                _rtaTimer?.IsEnabled == true);
            // When the policy says live dBFS should not be shown, the smoothed mic dBFS is reset
            // to NaN so a stale level is not kept. The IsFinite check skips the write when it is
            // already cleared.
            if (!pinkMicDisplay.UseLiveDbfs && double.IsFinite(_micDbfsEmaUi))
            {
                _micDbfsEmaUi = double.NaN;
            }

            OperatorMicSmartStatusText = pinkMicDisplay.StatusText;
            OperatorMicSmartMeterVisualKind = pinkMicDisplay.VisualKind;
            // Only Clip fails. High, Low and NoSignal all give Warning, and any other band is
            // Ready.
            OperatorRefLevelPillKind = pinkRefBand switch
            {
                LiveSignalBand.Clip => OperatorStatusKind.Fail,
                LiveSignalBand.High => OperatorStatusKind.Warning,
                LiveSignalBand.NoSignal or LiveSignalBand.Low => OperatorStatusKind.Warning,
                _ => OperatorStatusKind.Ready
            };
            // Pill kinds are keyed on the policy's status text. "Starting" gives Unknown, and any
            // unlisted text gives Ready.
            OperatorMicLevelPillKind = pinkMicDisplay.StatusText switch
            {
                "Clip" => OperatorStatusKind.Fail,
                "Hot" => OperatorStatusKind.Warning,
                "Low" or "Missing" or "Timeout" or "No Live Frame" => OperatorStatusKind.Warning,
                "Starting" => OperatorStatusKind.Unknown,
                _ => OperatorStatusKind.Ready
            };
            // The hint uses the same status text. For any other state, the hint depends only on
            // whether the RTA timer is enabled.
            OperatorSignalStatusHintLine = pinkMicDisplay.StatusText switch
            {
                "Starting" => "Đang mở MIC capture…",
                "No Live Frame" => "Mic capture mở nhưng chưa có frame mới — kiểm tra gain/routing.",
                "Timeout" => "Mic monitor timeout — thử lại Live RTA hoặc Apply I/O.",
                _ => _rtaTimer?.IsEnabled == true
                    ? "RTA ồn phòng — mic đang nghe."
                    : "Mic đang nghe — khởi động RTA…"
            };
            LogMicLedStateIfChanged(pinkMicDisplay.Reason, ageMs, monStart, pinkMicDisplay.StatusText);
        }
        else if (IsSidebarLiveRtaMonitorActive())
        {
            // Uses the same 0 to 1000 ms freshness test as the pink branch, but a stale mic
            // reading falls back to MicLiveBand instead of NoSignal.
            var rtaReading = _liveMicMonitor.CurrentReading;
            var rtaAgeMs = GetLastCaptureFrameAgeMs();
            var rtaMonStart = GetInputMonitorStartElapsedMs();
            var rtaCaptureLive = _inputMonitorActive || _audioEngine.IsCapturing;
            var rtaMicBand = rtaReading.HasInputFrames && rtaAgeMs >= 0 && rtaAgeMs <= 1000
                ? MapMonitorStateToLiveBand(rtaReading.MicState)
                : MicLiveBand;
            // In live RTA mode the ref display comes from the RTA helper with no inputs, and the
            // ref pill is fixed at Ready.
            var rtaRefDisplay = LiveRtaOperatorSignalDisplayHelper.ResolveRefDisplay();
            OperatorRefSmartStatusText = rtaRefDisplay.StatusText;
            OperatorRefSmartMeterVisualKind = rtaRefDisplay.VisualKind;
            OperatorRefLevelPillKind = OperatorStatusKind.Ready;
            var rtaMicDisplay = LiveMicLedDisplayPolicy.ResolveLiveRtaMicDisplay(
                rtaCaptureLive,
                rtaAgeMs,
                rtaMonStart,
                rtaMicBand,
                IsLiveRtaSplFftActive());
            // Same smoothed-dBFS reset as the pink branch.
            if (!rtaMicDisplay.UseLiveDbfs && double.IsFinite(_micDbfsEmaUi))
                _micDbfsEmaUi = double.NaN;
            OperatorMicSmartStatusText = rtaMicDisplay.StatusText;
            OperatorMicSmartMeterVisualKind = rtaMicDisplay.VisualKind;
            // Same mapping as the pink branch, except that "Missing" is not listed and so falls
            // through to Ready.
            OperatorMicLevelPillKind = rtaMicDisplay.StatusText switch
            {
                "Clip" => OperatorStatusKind.Fail,
                "Hot" => OperatorStatusKind.Warning,
                "Low" => OperatorStatusKind.Warning,
                "Starting" => OperatorStatusKind.Unknown,
                "No Live Frame" or "Timeout" => OperatorStatusKind.Warning,
                _ => OperatorStatusKind.Ready
            };
            // "Starting" asks the helper for a hint with capture and FFT both false. Unlisted
            // states use the current capture and FFT flags. A null from the helper becomes an
            // empty string.
            OperatorSignalStatusHintLine = rtaMicDisplay.StatusText switch
            {
                "Starting" => LiveRtaOperatorSignalDisplayHelper.ResolveSignalHint(false, false, rtaMicBand) ?? string.Empty,
                "No Live Frame" => "Live RTA — chưa có frame mic mới.",
                "Timeout" => "Live RTA — mic monitor timeout.",
                _ => LiveRtaOperatorSignalDisplayHelper.ResolveSignalHint(
                         IsOperatorMicCaptureLiveForDisplay(),
                         IsLiveRtaSplFftActive(),
                         rtaMicBand)
                     ?? string.Empty
            };
            LogMicLedStateIfChanged(rtaMicDisplay.Reason, rtaAgeMs, rtaMonStart, rtaMicDisplay.StatusText);
        }
        else
        {
            // No live monitor is active here, so the meters come from the stored live bands.
            // IsLiveMeterIdleAfterSweep marks the idle state after a sweep.
            var refDisplay = OperatorAutoPanelUiHelper.ResolveRefSmartMeterDisplay(
                RefMeterIsInternal, RefLiveBand, IsLiveMeterIdleAfterSweep, OperatorRoutingStatusKind);
            OperatorRefSmartStatusText = refDisplay.StatusText;
            OperatorRefSmartMeterVisualKind = refDisplay.VisualKind;

            var micDisplay = OperatorAutoPanelUiHelper.ResolveMicSmartMeterDisplay(MicLiveBand, IsLiveMeterIdleAfterSweep);
            OperatorMicSmartStatusText = micDisplay.StatusText;
            OperatorMicSmartMeterVisualKind = micDisplay.VisualKind;
            // Unlike the meters, the pill kinds also take the last measurement quality snapshot
            // into account.
            OperatorRefLevelPillKind = OperatorStatusPillHelper.BuildRefPill(
                RefMeterIsInternal, RefLiveBand, IsLiveMeterIdleAfterSweep,
                OperatorRoutingStatusKind, _lastMeasurementQualitySnapshot).Kind;
            OperatorMicLevelPillKind = OperatorStatusPillHelper.BuildMicPill(
                MicLiveBand, IsLiveMeterIdleAfterSweep, _lastMeasurementQualitySnapshot).Kind;

            // showHint is computed once and shared by both hint paths below.
            var showHint = OperatorAutoPanelUiHelper.ShouldShowOperatorSignalStatusHint(
                IsTechnicianMode, RefLiveBand, MicLiveBand);
            // In technician mode the post-sweep quality hint takes precedence. If it returns null,
            // the general hint is used, then an empty string. Operator mode uses only the general
            // hint.
            if (IsTechnicianMode)
            {
                OperatorSignalStatusHintLine =
                    LastMeasurementQualityDisplayHelper.ResolvePostSweepSignalHint(
                        showHint,
                        IsLiveMeterIdleAfterSweep,
                        _lastMeasurementQualitySnapshot,
                        RefLiveBand,
                        MicLiveBand,
                        RefMeterIsInternal)
                    ?? OperatorAutoPanelUiHelper.ResolveOperatorSignalStatusHint(
                        showHint, IsLiveMeterIdleAfterSweep, RefLiveBand, MicLiveBand,
                        RefMeterIsInternal, RefHintLine, MicHintLine)
                    ?? string.Empty;
            }
            else
            {
                OperatorSignalStatusHintLine =
                    OperatorAutoPanelUiHelper.ResolveOperatorSignalStatusHint(
                        showHint, IsLiveMeterIdleAfterSweep, RefLiveBand, MicLiveBand,
                        RefMeterIsInternal, RefHintLine, MicHintLine)
                    ?? string.Empty;
            }
        }

        // These are raised once for all three non-cable branches and match the list raised by the
        // cable branch.
        OnPropertyChanged(nameof(OperatorRefSmartStatusText));
        OnPropertyChanged(nameof(OperatorRefSmartMeterVisualKind));
        OnPropertyChanged(nameof(OperatorMicSmartStatusText));
        OnPropertyChanged(nameof(OperatorMicSmartMeterVisualKind));
        OnPropertyChanged(nameof(OperatorSignalStatusHintLine));
        OnPropertyChanged(nameof(ShowOperatorSignalStatusHintLine));
        OnPropertyChanged(nameof(OperatorRefLevelPillKind));
        OnPropertyChanged(nameof(OperatorMicLevelPillKind));
    }

    /// <summary>
    /// Inserts the delay directly when insertion is possible. Otherwise it opens the Delay Finder
    /// if that command allows it. If neither is possible, nothing happens.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperatorAutoInsertDelay))]
    private void OperatorAutoInsertDelay()
    {
        if (CanOperatorInsertDelay)
        {
            // The sweep is redrawn at once here, whereas the Auto Phase path defers the redraw
            // because more chart work follows.
            InsertOperatorDelayCore(deferSweepRedraw: false);
            return;
        }

        if (OpenOperatorDelayFinderCommand.CanExecute(null))
            OpenOperatorDelayFinderCommand.Execute(null);
    }

    /// <summary>
    /// Mirrors the two actions in the body and is limited to operator mode.
    /// </summary>
    private bool CanOperatorAutoInsertDelay() =>
        IsOperatorMode && (CanOperatorInsertDelay || OpenOperatorDelayFinderCommand.CanExecute(null));

    /// <summary>
    /// The order of steps matters: close the Delay Finder, wait up to 8 s for the phase tools to go
    /// idle, refresh the delay data, make sure a delay is inserted, then run fine phase. Each early
    /// exit shows a toast, sets StatusMessage and refreshes the panel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperatorAutoPhaseSetup))]
    private async Task OperatorAutoPhaseSetupAsync()
    {
        ZenveTecDiag.Log("[AutoPhase] one-click setup started");

        if (IsOperatorDelayFinderOpen)
        {
            IsOperatorDelayFinderOpen = false;
            NotifyDelayFinderUiChanged();
        }

        // ConfigureAwait(true) keeps the rest on the captured context, and the rest of the method
        // updates bound properties and the plot.
        if (!await WaitForPhaseToolsIdleAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(true))
        {
            var busy = "Phase tools busy — wait for measurement to finish, then try Auto Phase again.";
            PushToast(busy);
            StatusMessage = busy;
            ZenveTecDiag.Log("[AutoPhase] blocked — phase tools busy");
            RefreshOperatorAutoPanelUi();
            return;
        }

        // The plot sync is suppressed here because the phase chart is redrawn after fine phase.
        RefreshDelayFinderFromMeasurement(suppressPlotSync: true);

        RefreshOperatorDelayCandidateDiagnostics();
        EnsureAnalysisPlotInitialized();

        // Insertion runs only when no delay is inserted yet. Without a sweep result the workflow
        // stops with "Measure first."
        if (!IsOperatorDelayInsertedForWorkflowUi())
        {
            if (_lastSweepMeasurementResult == null)
            {
                PushToast("Measure first.");
                StatusMessage = "Measure first.";
                RefreshOperatorAutoPanelUi();
                return;
            }

            // The sweep redraw is deferred because the chart is redrawn after fine phase.
            InsertOperatorDelayCore(deferSweepRedraw: true);
            // Success is checked again through the workflow flag. If the delay is still not
            // inserted, the trust BlockReason is shown, or a generic message if that is blank.
            if (!IsOperatorDelayInsertedForWorkflowUi())
            {
                var msg = string.IsNullOrWhiteSpace(_operatorDelayCandidateTrust.BlockReason)
                    ? "Cannot insert delay — check correlation or open Delay Finder."
                    : _operatorDelayCandidateTrust.BlockReason!;
                PushToast(msg);
                StatusMessage = msg;
                ZenveTecDiag.Log($"[AutoPhase] insert failed — {msg}");
                RefreshOperatorAutoPanelUi();
                return;
            }

            NotifyDelayFinderUiChanged();
            NotifyOperatorAutoToolsStateChanged();
            ZenveTecDiag.Log($"[AutoPhase] delay inserted {_operatorLockedDelayMs:0.###} ms");
        }

        // Switches the chart to Magnitude + Phase before fine phase so the result is visible.
        EnsureSweepPhaseChartVisible();
        await RunFinePhaseAsync().ConfigureAwait(true);

        // Only an active fine preview applies the view state and turns on tracking. Tracking feeds
        // ShouldPreserveOperatorDelayLockOnRemeasure, so later re-measures keep the locked delay.
        if (HasActiveFinePreview)
        {
            ApplyFinePhaseViewStateToChart(_finePhaseViewState);
            RefreshSweepPhaseDisplay();
            AnalysisPhasePlot?.InvalidatePlot(true);
            _operatorAutoPhaseTrackingActive = true;
            ZenveTecDiag.Log("[AutoPhase] fine phase applied to chart — tracking enabled for re-measure");
        }
        else
        {
            ZenveTecDiag.Log("[AutoPhase] fine phase did not activate");
        }

        RefreshOperatorAutoPanelUi();
    }

    /// <summary>
    /// Turns off tracking and cancels any pending reapply. The token source is disposed only when
    /// QueueOperatorAutoPhaseReapplyAfterRemeasure replaces it.
    /// </summary>
    internal void ClearOperatorAutoPhaseTracking()
    {
        _operatorAutoPhaseTrackingActive = false;
        _operatorAutoPhaseReapplyCts?.Cancel();
    }

    /// <summary>
    /// Runs only in operator mode, not technician mode, and only when no fine preview exists yet.
    /// The task is discarded, so the called method handles its own exceptions.
    /// </summary>
    internal void QueueOperatorAutoFinePhaseAfterDeferredInsert()
    {
        if (!IsOperatorMode || IsTechnicianMode || HasActiveFinePreview)
            return;

        ZenveTecDiag.Log("[AutoPhase] queued fine phase after deferred insert");
        _ = RunOperatorAutoFinePhaseAfterDeferredInsertAsync();
    }

    /// <summary>
    /// Waits up to 12 s for idle. It returns quietly if the delay is no longer inserted or the
    /// fine-phase gate is blocked; that gate is the same test that CanOperatorAutoToolsFinePhase
    /// uses.
    /// </summary>
    private async Task RunOperatorAutoFinePhaseAfterDeferredInsertAsync()
    {
        try
        {
            if (!await WaitForPhaseToolsIdleAsync(TimeSpan.FromSeconds(12)).ConfigureAwait(true))
            {
                ZenveTecDiag.Log("[AutoPhase] deferred fine phase skipped — phase tools busy");
                return;
            }

            if (!IsOperatorDelayInsertedForWorkflowUi())
                return;

            if (!FinePhaseDelayGateHelper.CanRunFinePhase(BuildFinePhaseDelayGateInput()))
            {
                ZenveTecDiag.Log("[AutoPhase] deferred fine phase skipped — gate blocked");
                return;
            }

            EnsureAnalysisPlotInitialized();
            EnsureSweepPhaseChartVisible();
            await RunFinePhaseAsync().ConfigureAwait(true);

            if (HasActiveFinePreview)
            {
                ApplyFinePhaseViewStateToChart(_finePhaseViewState);
                RefreshSweepPhaseDisplay();
                AnalysisPhasePlot?.InvalidatePlot(true);
                _operatorAutoPhaseTrackingActive = true;
                ZenveTecDiag.Log("[AutoPhase] fine phase applied after deferred insert");
            }
            else
            {
                ZenveTecDiag.Log("[AutoPhase] deferred fine phase did not activate");
            }

            RefreshOperatorAutoPanelUi();
            NotifyOperatorAutoToolsStateChanged();
        }
        catch (Exception ex)
        {
            // Any failure is only logged as a warning, because no caller awaits this task.
            ZenveTecDiag.Log($"[AutoPhase] deferred fine phase warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Decides whether a re-measure keeps the locked delay, based on operator mode, the tracking
    /// flag and the measured-lock trust.
    /// </summary>
    private bool ShouldPreserveOperatorDelayLockOnRemeasure() =>
        OperatorAutoPanelUiHelper.ShouldPreserveDelayLockOnRemeasure(
            IsOperatorMode,
            _operatorAutoPhaseTrackingActive,
            _operatorMeasuredDelayLockTrust);

    /// <summary>
    /// Updates the lock only when it is preserved. The Delay Finder's measured delay is preferred
    /// when it has a measurement; otherwise the result's total measured delay is used. The helper
    /// then combines that value with the previous locked delay.
    /// </summary>
    internal void RefreshOperatorLockedDelayFromRemeasure(SweepMeasurementResult result)
    {
        if (!ShouldPreserveOperatorDelayLockOnRemeasure())
            return;

        RefreshOperatorDelayCandidateDiagnostics();
        var measuredMs = _delayFinderState.HasMeasurement
            ? _delayFinderState.MeasuredDelayMs
            : result.TotalMeasuredDelayMs;
        _operatorLockedDelayMs = OperatorAutoPanelUiHelper.ResolveRemeasureLockedDelayMs(
            measuredMs,
            _operatorLockedDelayMs);
        // The with-expression copies the lock record with only LockedDelayMs changed, and this
        // happens only while the lock is active.
        if (_smartDelayLockState.IsActive)
            _smartDelayLockState = _smartDelayLockState with { LockedDelayMs = _operatorLockedDelayMs };

        // The status line is rebuilt from the trust and the new locked delay before the Delay
        // Finder refresh and the UI notification.
        OperatorDelayStatusLine = MeasuredDelayLockPolicy.FormatStatusLine(
            _operatorMeasuredDelayLockTrust,
            _operatorLockedDelayMs);
        RefreshDelayFinderFromMeasurement(suppressPlotSync: true);
        NotifyOperatorDelayLockUiChanged();
        ZenveTecDiag.Log($"[AutoPhase] tracking preserved — delay {_operatorLockedDelayMs:0.###} ms");
    }

    /// <summary>
    /// Each call cancels and disposes the previous source before creating a new one, so only the
    /// latest re-measure can reapply. seq is compared with _measurementDisplaySeq later.
    /// </summary>
    internal void QueueOperatorAutoPhaseReapplyAfterRemeasure(int seq)
    {
        if (!ShouldPreserveOperatorDelayLockOnRemeasure())
            return;

        _operatorAutoPhaseReapplyCts?.Cancel();
        _operatorAutoPhaseReapplyCts?.Dispose();
        _operatorAutoPhaseReapplyCts = new CancellationTokenSource();
        var token = _operatorAutoPhaseReapplyCts.Token;
        ZenveTecDiag.Log($"[AutoPhase] queued reapply after re-measure seq={seq}");
        _ = RunOperatorAutoPhaseReapplyAfterRemeasureAsync(seq, token);
    }

    /// <summary>
    /// Checks cancellation and the sequence three times: after the yield, after the idle wait and
    /// after fine phase. For example, a task queued with seq 5 returns without touching the chart
    /// once a newer measurement moves the sequence to 6.
    /// </summary>
    private async Task RunOperatorAutoPhaseReapplyAfterRemeasureAsync(int seq, CancellationToken token)
    {
        try
        {
            // Yielding lets QueueOperatorAutoPhaseReapplyAfterRemeasure return before any work
            // starts.
            await Task.Yield();
            // Volatile.Read gets a current value of the sequence field rather than a cached one.
            if (token.IsCancellationRequested || seq != Volatile.Read(ref _measurementDisplaySeq))
                return;

            if (!await WaitForPhaseToolsIdleAsync(TimeSpan.FromSeconds(12)).ConfigureAwait(true))
            {
                ZenveTecDiag.Log("[AutoPhase] reapply skipped — phase tools busy");
                return;
            }

            if (token.IsCancellationRequested || seq != Volatile.Read(ref _measurementDisplaySeq))
                return;

            // Restores the operator phase display defaults and rebuilds the phase series from the
            // last sweep before fine phase runs on it.
            EnsureAnalysisPlotInitialized();
            EnsureSweepPhaseChartVisible();
            ApplyOperatorTfPhaseDisplayDefaults();
            RebuildLastSweepPhaseDisplaySeries();
            RefreshSweepPhaseDisplay();

            await RunFinePhaseAsync().ConfigureAwait(true);
            if (token.IsCancellationRequested || seq != Volatile.Read(ref _measurementDisplaySeq))
                return;

            // Unlike the first Auto Phase run, this does not change the tracking flag, so it stays
            // on.
            if (HasActiveFinePreview)
            {
                ApplyFinePhaseViewStateToChart(_finePhaseViewState);
                RefreshSweepPhaseDisplay();
                AnalysisPhasePlot?.InvalidatePlot(true);
            }

            RefreshOperatorAutoPanelUi();
            NotifyOperatorAutoToolsStateChanged();
            ZenveTecDiag.Log("[AutoPhase] re-applied after re-measure");
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught here.
            ZenveTecDiag.Log("[AutoPhase] reapply cancelled");
        }
    }

    /// <summary>
    /// Uses an exact ordinal comparison on the mode string. The layout is refreshed on every call,
    /// even when the mode was already set.
    /// </summary>
    private void EnsureSweepPhaseChartVisible()
    {
        if (!string.Equals(
                SelectedSweepMagnitudePhaseDisplayMode,
                "Magnitude + Phase",
                StringComparison.Ordinal))
        {
            SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
        }

        RefreshAnalysisChartLayout();
    }

    /// <summary>
    /// Auto Phase is allowed only while the auto-insert-delay option is shown and neither a
    /// measurement nor an FIR verify is running.
    /// </summary>
    private bool CanOperatorAutoPhaseSetup() =>
        ShowOperatorAutoInsertDelayInAutoMeasure && !IsMeasuring && !IsFirVerifyRunning;

    [RelayCommand(CanExecute = nameof(CanOperatorAutoEqSmartAction))]
    private void OperatorAutoEqSmartAction()
    {
        // The beta guard runs first. After it, the stored smart action chosen elsewhere selects
        // one wizard command, and each command is run only if its CanExecute allows it.
        if (!GuardBetaAutoEq(nameof(OperatorAutoEqSmartAction)))
            return;

        switch (_operatorAutoEqSmartAction.Kind)
        {
            case OperatorAutoPanelUiHelper.AutoEqSmartActionKind.LoadTarget:
                if (AutoEqWizardLoadTargetCommand.CanExecute(null))
                    AutoEqWizardLoadTargetCommand.Execute(null);
                break;
            case OperatorAutoPanelUiHelper.AutoEqSmartActionKind.CalibrateMic:
                if (AutoEqWizardCalibrateMicCommand.CanExecute(null))
                    AutoEqWizardCalibrateMicCommand.Execute(null);
                break;
            case OperatorAutoPanelUiHelper.AutoEqSmartActionKind.AcceptUncalibratedMic:
                if (AutoEqWizardAcceptUncalibratedMicCommand.CanExecute(null))
                    AutoEqWizardAcceptUncalibratedMicCommand.Execute(null);
                break;
            case OperatorAutoPanelUiHelper.AutoEqSmartActionKind.TestSignal:
                // The test command is async and its task is discarded, so this method returns
                // before the test finishes.
                if (AutoEqWizardTest1kHzMicRefCommand.CanExecute(null))
                    _ = AutoEqWizardTest1kHzMicRefCommand.ExecuteAsync(null);
                break;
            case OperatorAutoPanelUiHelper.AutoEqSmartActionKind.BuildPlan:
                if (AutoEqWizardBuildPlanCommand.CanExecute(null))
                    AutoEqWizardBuildPlanCommand.Execute(null);
                break;
            // Export and Ready share one path: the Ready command is preferred, and exporting the
            // PEQ list is the fallback.
            case OperatorAutoPanelUiHelper.AutoEqSmartActionKind.Export:
            case OperatorAutoPanelUiHelper.AutoEqSmartActionKind.Ready:
                if (AutoEqWizardReadyCommand.CanExecute(null))
                    AutoEqWizardReadyCommand.Execute(null);
                else if (AutoEqWizardExportPeqListCommand.CanExecute(null))
                    AutoEqWizardExportPeqListCommand.Execute(null);
                break;
        }
    }

    public bool ShowOperatorAutoToolsPanel =>
        IsOperatorMode;

    public bool ShowOperatorChartClearOnlyToolbar =>
        IsOperatorMode && false;

    /// <summary>
    /// Uses the same delay gate that the deferred fine-phase path checks.
    /// </summary>
    public bool CanOperatorAutoToolsFinePhase =>
        FinePhaseDelayGateHelper.CanRunFinePhase(BuildFinePhaseDelayGateInput());

    public bool CanOperatorAutoToolsAutoFirPhase =>
        false;

    public bool CanOperatorAutoToolsExportFir =>
        false;

    public bool CanOperatorAutoToolsVerifyFir =>
        false;

    public bool CanOperatorAutoToolsAutoPeq =>
        false;

    public bool CanOperatorAutoToolsExportPeq =>
        false;

    /// <summary>
    /// Single fan-out after any change to the auto-tools state. It raises property changes for the
    /// flags, button texts and tooltips, refreshes the delay-lock and clean UI, and re-queries
    /// CanExecute on the left commands. It then updates the lab FIR state and ends with a panel
    /// refresh. Without this call, buttons bound to these commands keep their old enabled state.
    /// </summary>
    internal void NotifyOperatorAutoToolsStateChanged()
    {
        OnPropertyChanged(nameof(ShowOperatorAutoToolsPanel));
        OnPropertyChanged(nameof(ShowOperatorChartClearOnlyToolbar));
        OnPropertyChanged(nameof(CanOperatorAutoToolsFinePhase));
        OnPropertyChanged(nameof(CanOperatorAutoToolsAutoFirPhase));
        OnPropertyChanged(nameof(CanOperatorAutoToolsExportFir));
        OnPropertyChanged(nameof(CanOperatorAutoToolsVerifyFir));
        OnPropertyChanged(nameof(CanOperatorAutoToolsAutoPeq));
        OnPropertyChanged(nameof(CanOperatorAutoToolsExportPeq));
        OnPropertyChanged(nameof(OperatorAutoToolsExportFirButtonText));
        OnPropertyChanged(nameof(OperatorAutoToolsExportFirStepButtonText));
        OnPropertyChanged(nameof(OperatorAutoToolsExportFirTooltip));
        OnPropertyChanged(nameof(OperatorAutoToolsFinePhaseTooltip));
        NotifyOperatorDelayLockUiChanged();
        RefreshOperatorCleanUi();
        LeftAutoToolsFinePhaseCommand.NotifyCanExecuteChanged();
        LeftAutoToolsAutoFirPhaseCommand.NotifyCanExecuteChanged();
        LeftAutoToolsExportFirCommand.NotifyCanExecuteChanged();
        LeftAutoToolsVerifyFirCommand.NotifyCanExecuteChanged();
        LeftAutoToolsAutoPeqCommand.NotifyCanExecuteChanged();
        LeftAutoToolsExportPeqCommand.NotifyCanExecuteChanged();
        NotifySmartAutoLabFirStateChanged();
        NotifySelectedRegionLabFirStateChanged();
        NotifyOperatorLabFirExportStateChanged();
        RefreshOperatorAutoPanelUi();
    }

    /// <summary>
    /// Runs fine phase alone, without the chart apply or the tracking that Auto Phase adds.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperatorAutoToolsFinePhase))]
    private async Task LeftAutoToolsFinePhaseAsync()
    {
        await RunFinePhaseAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanOperatorAutoToolsAutoFirPhase))]
    private async Task LeftAutoToolsAutoFirPhaseAsync()
    {
        await OperatorAutoFirPhaseAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanOperatorAutoToolsVerifyFir))]
    private async Task LeftAutoToolsVerifyFirAsync()
    {
        await VerifyFirAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanOperatorAutoToolsAutoPeq))]
    private async Task LeftAutoToolsAutoPeqAsync()
    {
        // SuggestEqCommand's own CanExecute is checked again before its body is called directly.
        if (SuggestEqCommand.CanExecute(null))
            await SuggestEqAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanOperatorAutoToolsExportPeq))]
    private void LeftAutoToolsExportPeq()
    {
        // Runs the operator PEQ export command without checking its CanExecute.
        OperatorExportPeqCommand.Execute(null);
    }

    /// <summary>
    /// The clean layout follows operator mode, and the technician status card follows technician
    /// mode.
    /// </summary>
    public bool ShowOperatorCleanLayout =>
        IsOperatorMode;

    public bool ShowOperatorSystemStatusSummaryCard =>
        false;

    public bool ShowOperatorTechnicianSystemStatusCard =>
        IsTechnicianMode;
}
