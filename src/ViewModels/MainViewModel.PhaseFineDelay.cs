/*
 * Drives the fine phase-delay workflow. A search over the last sweep's phase produces a preview
 * correction, which can then be applied, undone or cleared, and each step refreshes the phase
 * chart and the command states. The chart's delay is layered: a base delay (manual, held,
 * smart-locked or measured), plus an applied fine correction, plus an optional pending preview,
 * combined through a display-state record. Fine state lives in shared fields such as
 * _appliedFineCorrectionMs, _finePreviewCorrectionMs and _hasFinePreview. The Can* properties read
 * these fields, and NotifyPhaseFineWorkflowChanged republishes them. A separate phase-only refresh
 * captures chart input on the dispatcher, builds off-thread, and applies the result only if its
 * generation is still current.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Export;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Rebuilds only the phase display in three hops: it captures the build input on the UI thread,
    /// builds on the thread pool, then applies on the UI thread at Render priority. Generation
    /// checks before the capture and before the apply drop work that a newer refresh has
    /// superseded. A cancel during the build surfaces as OperationCanceledException and is only
    /// logged, as are all other exceptions, so the caller never sees a failure.
    /// </summary>
    private async Task RunSweepPhaseOnlySmoothingRefreshAsync(string reason, string key, int generation, CancellationToken token)
    {
        // Started before the first hop so the completion log covers capture, build and apply time
        // together.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            TransferFunctionPhaseDisplayBuilder.BuildInput? capturedInput = null;
            // TryCreatePhaseDisplayBuildInput reads view-model state, so it runs on the
            // dispatcher; capturedInput stays null when the refresh is cancelled, superseded, or
            // when no input can be made.
            await Application.Current.Dispatcher.InvokeAsync(
                () =>
                {
                    if (token.IsCancellationRequested || generation != _phaseDisplayChartRefreshGeneration)
                        return;
                    if (TryCreatePhaseDisplayBuildInput(out var bi))
                        capturedInput = bi;
                },
                DispatcherPriority.DataBind);

            // Null covers both a stale generation and no available input; both exit here with the
            // same log line.
            if (capturedInput is null)
            {
                ZenveTecDiag.Log("[PhaseDisplay] Phase-only skipped (no build input): " + reason);
                return;
            }

            var buildInput = capturedInput;
            // ConfigureAwait(false) lets the continuation run off the UI thread; the apply step
            // below returns to the UI thread explicitly through the dispatcher.
            var tfBuilt = await Task.Run(
                () =>
                {
                    // A token cancelled after scheduling but before the pool runs the work stops
                    // here; Task.Run also skips the delegate if the token was already cancelled.
                    token.ThrowIfCancellationRequested();
                    return TransferFunctionPhaseDisplayBuilder.Build(buildInput!);
                },
                token).ConfigureAwait(false);

            await Application.Current.Dispatcher.InvokeAsync(
                () =>
                {
                    // Re-checked because another refresh may have bumped the generation while the
                    // build ran; applying then would overwrite newer output with stale output.
                    if (token.IsCancellationRequested || generation != _phaseDisplayChartRefreshGeneration)
                    {
                        ZenveTecDiag.Log(
                            $"[PhaseDisplay] Phase-only cancelled before apply gen={generation}");
                        return;
                    }

                    ApplyTfPhaseBuildResult(tfBuilt);
                    TryApplyCachedPhaseChartThin();
                    AnalysisPhasePlot?.InvalidatePlot(false);
                    // Recorded only after a successful apply, so the key matches what is actually
                    // on screen.
                    _lastAppliedPhaseDisplayRefreshKey = key;
                    ZenveTecDiag.Log(
                        $"[PhaseDisplay] Phase-only completed in {sw.ElapsedMilliseconds} ms: {reason}");
                },
                DispatcherPriority.Render);
        }
        catch (OperationCanceledException)
        {
            ZenveTecDiag.Log("[PhaseDisplay] Phase-only cancelled: " + reason);
        }
        catch (Exception ex)
        {
            ZenveTecDiag.Log("[PhaseDisplay] Phase-only warning: " + ex.Message);
        }
    }

    /// <summary>
    /// True while the fine phase view is active or a preview correction is pending.
    /// </summary>
    public bool HasActiveFinePreview => IsFinePhaseActive || _hasFinePreview;

    public bool CanClearFinePreview => _hasFinePreview;

    /// <summary>
    /// Applied corrections under 1e-9 ms count as zero, the same threshold used throughout this
    /// file, so floating-point residue from summed applies does not enable Undo.
    /// </summary>
    public bool CanUndoAppliedFine => Math.Abs(_appliedFineCorrectionMs) > 1e-9;

    /// <summary>
    /// The status line shows for a pending preview, a nonzero applied correction, or while a fine
    /// search is running.
    /// </summary>
    public bool ShowPhaseFineStatusLine => _hasFinePreview || Math.Abs(_appliedFineCorrectionMs) > 1e-9 || IsFineDelayRunning;

    /// <summary>
    /// Matches authoritative handler: <see cref="FinePhaseDelayAsync"/> requires a valid sweep with non-empty phase (length = frequencies).
    /// </summary>
    public bool CanFinePhaseDelay =>
        LastSweepValid && !IsFineDelayRunning && _lastSweepMeasurementResult is { PhaseRadians.Length: > 0 } result
        && result.PhaseRadians.Length == result.FrequenciesHz.Length;

    /// <summary>Đồng bộ với FinePhaseDelayAsync — có điều kiện Apply phải true, không chỉ nút enabled.</summary>
    public bool CanApplyPhaseFine
    {
        // Cheap field checks run first; the gate input is built only when a preview exists and the
        // last sweep is valid. Coherence comes from the current region analysis and may be null.
        get
        {
            if (!_hasFinePreview || !LastSweepValid || _lastSweepMeasurementResult is null)
                return false;
            var gateInput = BuildFineApplyGateInput(_phaseRegionAnalysis?.AvgCoherence);
            return gateInput is not null && PhaseFineApplyGate.CanApply(gateInput);
        }
    }

    internal bool IsPhaseFineDelayActive => Math.Abs(_appliedFineCorrectionMs) > 1e-9;

    /// <summary>
    /// Null when there is no applied correction; otherwise base plus applied fine, with any pending
    /// preview left out.
    /// </summary>
    internal double? PhaseFineDelayMs
        => IsPhaseFineDelayActive && _lastSweepMeasurementResult is { } res
            ? ResolvePhaseDisplayDelayMs(res, includePreview: false)
            : null;

    /// <summary>
    /// Resets only the preview and applied fine state; base, manual and trusted delay fields are
    /// untouched. It ends by notifying, so buttons and status bindings refresh.
    /// </summary>
    internal void ClearPhaseFineDelayState()
    {
        _appliedFineCorrectionMs = 0.0;
        _appliedFineWasTrusted = false;
        _finePreviewCorrectionMs = 0.0;
        _hasFinePreview = false;
        _previewUsesInternalUnwrap = false;
        PhaseFineStatusLine = string.Empty;
        ClearOperatorFinePhaseStatus();
        ClearFinePhaseViewState();
        NotifyPhaseFineWorkflowChanged();
        ZenveTecDiag.Log("[PhaseFine] fine state cleared (base/manual/trusted delay preserved)");
    }

    /// <summary>
    /// Picks the base delay by lock mode, falling back to the sweep's measured total whenever that
    /// mode's own source is missing or non-finite. Example: Manual with input " 3.5 " returns 3.5
    /// after trimming and invariant-culture parsing, while Manual with unparsable text returns
    /// TotalMeasuredDelayMs. A null mode item is treated as SmartAuto.
    /// </summary>
    internal double ResolveBaseDelayMs(SweepMeasurementResult result)
    {
        var mode = SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto;
        if (mode == DelayLockMode.Manual
            && double.TryParse(
                ManualDelayMsInput.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var manualMs)
            && double.IsFinite(manualMs))
            return manualMs;

        // HoldLastGood uses the stored delay only when it is marked trusted and finite.
        if (mode == DelayLockMode.HoldLastGood
            && _lastTrustedDelay is { IsTrusted: true, DelayMs: var trustedMs }
            && double.IsFinite(trustedMs))
            return trustedMs;

        // SmartAuto uses the locked delay only while the lock is active.
        if (mode == DelayLockMode.SmartAuto
            && _smartDelayLockState.IsActive
            && double.IsFinite(_smartDelayLockState.LockedDelayMs))
            return _smartDelayLockState.LockedDelayMs;

        return result.TotalMeasuredDelayMs;
    }

    /// <summary>
    /// Snapshot of the layered delay fields; the record derives the committed and total display
    /// delays from them.
    /// </summary>
    internal PhaseDelayDisplayState BuildPhaseDelayDisplayState(SweepMeasurementResult result)
        => new()
        {
            BaseDelayMs = ResolveBaseDelayMs(result),
            AppliedFineCorrectionMs = _appliedFineCorrectionMs,
            FinePreviewCorrectionMs = _finePreviewCorrectionMs,
            HasFinePreview = _hasFinePreview,
            AppliedFineWasTrusted = _appliedFineWasTrusted,
            PreviewUsesInternalUnwrap = _previewUsesInternalUnwrap
        };

    /// <summary>
    /// With includePreview false, the committed delay is returned even while a preview exists;
    /// PhaseFineDelayMs relies on this to keep the applied value separate from a preview.
    /// </summary>
    internal double ResolvePhaseDisplayDelayMs(SweepMeasurementResult result, bool includePreview = true)
    {
        var state = BuildPhaseDelayDisplayState(result);
        return includePreview && state.HasFinePreview
            ? state.TotalDisplayDelayMs
            : state.CommittedDisplayDelayMs;
    }

    /// <summary>
    /// Compensation is drawn when any explicit delay source is in play, checked in this order: the
    /// fine view, a pending preview, an attempted operator measured-delay lock, a trusted applied
    /// correction, Manual mode, or an active SmartAuto lock. Otherwise it follows the quality
    /// advisor and is withheld only when the measured delay is flagged untrusted.
    /// </summary>
    internal bool ShouldApplyDelayCompensationToPhaseChart()
    {
        if (IsFinePhaseActive)
            return true;
        if (_hasFinePreview)
            return true;
        if (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.NotAttempted)
            return true;
        if (Math.Abs(_appliedFineCorrectionMs) > 1e-9 && _appliedFineWasTrusted)
            return true;
        if (SelectedDelayLockModeItem?.Mode == DelayLockMode.Manual)
            return true;
        if (SelectedDelayLockModeItem?.Mode == DelayLockMode.SmartAuto && IsSmartDelayLockActive)
            return true;
        return !QualityAdvisorDelayPhaseUntrusted;
    }

    /// <summary>
    /// A pending preview always marks the displayed delay as untrusted, even though compensation is
    /// still drawn.
    /// </summary>
    internal bool IsPhaseDisplayDelayTrusted()
        => !_hasFinePreview && ShouldApplyDelayCompensationToPhaseChart();

    /// <summary>
    /// A preview forces unwrapping through _previewUsesInternalUnwrap, which SetFinePreview sets,
    /// even when the user's unwrap option is off.
    /// </summary>
    internal bool ResolvePhaseDisplayUnwrap()
        => PhaseUnwrapEnabled || (_hasFinePreview && _previewUsesInternalUnwrap);

    internal void RefreshPhaseDisplayLabel(SweepMeasurementResult result)
    {
        // Uses the stored sweep as the gate, so no label is built without it even when a result
        // argument is passed.
        if (_lastSweepMeasurementResult is null)
            return;

        var state = BuildPhaseDelayDisplayState(result);
        SweepPhaseDisplayLabel = PhaseDelayDisplayLabelHelper.BuildPhaseAxisTitle(
            new PhaseDelayDisplayLabelHelper.LabelInput(
                State: state,
                DelayMode: SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto,
                MeasurementDelayTrusted: !QualityAdvisorDelayPhaseUntrusted,
                CompensationEnabled: ShouldApplyDelayCompensationToPhaseChart(),
                SmartDelayLockActive: IsSmartDelayLockActive));
    }

    /// <summary>
    /// Refines delay using phase — starts from committed fine state or base delay
    /// without stacking onto an existing preview.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFinePhaseDelay))]
    private async Task FinePhaseDelayAsync()
    {
        // Re-checks the CanFinePhaseDelay conditions because the command can also be invoked
        // directly. The message depends on whether the signal type is pink noise, which provides
        // no phase.
        var result = _lastSweepMeasurementResult;
        if (result is null || !LastSweepValid)
        {
            var noSweep = IsPinkNoiseSignalType(SelectedSignalType)
                ? "Fine Phase/FIR requires a valid Sweep measurement with phase/delay. Pink Noise only provides RTA magnitude."
                : "Cần Measure hợp lệ trước khi dùng Fine Preview.";
            PushToast(noSweep);
            return;
        }

        if (result.PhaseRadians.Length == 0 || result.PhaseRadians.Length != result.FrequenciesHz.Length)
        {
            PushToast("Không có dữ liệu phase — bật Magnitude + Phase và Measure lại.");
            return;
        }

        if (IsFineDelayRunning)
            return;

        // Set before the search and cleared in finally, so an exception from the tuner still
        // leaves the command usable afterwards.
        IsFineDelayRunning = true;
        StatusMessage = "Fine preview — đang tìm delay treble…";

        try
        {
            // The search starts from base plus applied fine when an applied correction exists,
            // otherwise from the best external estimate; the half range widens with the gap
            // between that start and the measured delay.
            var baseMs = ResolveBaseDelayMs(result);
            var startMs = ResolveFineDelayStartMs(result, baseMs);
            var searchHalf = ResolveFineSearchHalfRangeMs(startMs, result.TotalMeasuredDelayMs);
            var hintDelays = BuildFineDelaySearchHints(result, startMs).ToList();

            // The tuner runs on the thread pool; ConfigureAwait(true) resumes on the UI thread,
            // which the property, status and toast updates that follow require.
            var seed = await Task.Run(() =>
                PhaseDelayFineTuner.TryFindWithHints(
                    result.PhaseRadians,
                    result.FrequenciesHz,
                    hintDelays,
                    searchHalfRangeMs: searchHalf)).ConfigureAwait(true);

            if (!seed.Success)
            {
                PushToast(seed.Message);
                StatusMessage = seed.Message;
                return;
            }

            // The correction is relative to base plus applied fine, so a new preview replaces the
            // old one instead of stacking. Example: base 5.0 ms, applied 0.3 ms, found 5.5 ms
            // gives a preview of +0.2 ms. Applying it makes the applied total 0.5 ms. A sweep phase
            // that already has the base removed holds only the residual, so no base is taken off.
            var correctionMs = seed.DelayMs
                - PhaseDisplayPostAlignmentDetector.DelayLeftInSweepPhaseMs(result, baseMs, baseMs, _phaseRegionBounds)
                - _appliedFineCorrectionMs;
            // SetFinePreview refuses corrections beyond 25 ms in magnitude, so a preview is not
            // guaranteed to exist after this call.
            SetFinePreview(correctionMs, seed.Message, seed.LowQuality, seed.TrebleRmseDeg, "global treble");
            // A preview cannot be seen in the magnitude-only layout, so the display switches to
            // magnitude plus phase.
            if (string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude only", StringComparison.Ordinal))
            {
                SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
                RefreshAnalysisChartLayout();
            }
        }
        finally
        {
            IsFineDelayRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanApplyPhaseFine))]
    private void ApplyPhaseFine()
    {
        if (!_hasFinePreview || _lastSweepMeasurementResult is null)
            return;

        // The gate is evaluated again at execution time because its inputs may have changed since
        // CanExecute was last refreshed; a blocked apply reports the gate's own reason.
        var gateInput = BuildFineApplyGateInput(_phaseRegionAnalysis?.AvgCoherence);
        if (!PhaseFineApplyGate.CanApply(gateInput))
        {
            var reason = PhaseFineApplyGate.BuildBlockReason(gateInput);
            PushToast(reason);
            StatusMessage = reason;
            ZenveTecDiag.Log($"[PhaseFine] {reason}");
            return;
        }

        var baseMs = ResolveBaseDelayMs(_lastSweepMeasurementResult);
        // The preview is relative to base plus applied fine, so adding it keeps the same target
        // delay; the base is never modified.
        _appliedFineCorrectionMs += _finePreviewCorrectionMs;
        _appliedFineWasTrusted = true;
        // With log false, the cleared-preview log, status and toast are suppressed so they do not
        // compete with the apply messages set below.
        ClearFinePreviewInternal(log: false);

        ZenveTecDiag.Log(
            $"[PhaseFine] Fine applied correctionMs={_appliedFineCorrectionMs:0.###} baseDelayMs={baseMs:0.###} (base unchanged)");
        ZenveTecDiag.Log("[PhaseFine] BaseDelay unchanged · Manual delay preserved · LastTrustedDelay preserved");

        PhaseFineStatusLine = $"Applied fine: {_appliedFineCorrectionMs:+0.000;-0.000;0.000} ms · base {baseMs:0.###} ms";
        StatusMessage = PhaseFineStatusLine;
        PushToast("Fine applied — delay compensation updated (base delay unchanged).");

        RefreshPhaseChartAfterFineWorkflow();
        // Region analysis is recomputed only when valid region bounds exist.
        if (_phaseRegionBounds is { IsValid: true })
            RefreshPhaseRegionAnalysis();
        NotifyPhaseRegionCommandsIfPresent();
    }

    [RelayCommand(CanExecute = nameof(CanUndoAppliedFine))]
    private void UndoAppliedFine()
    {
        if (_lastSweepMeasurementResult is null)
            return;

        // Read only for the log line; undo never changes the base delay.
        var baseMs = ResolveBaseDelayMs(_lastSweepMeasurementResult);
        // A pending preview was measured relative to base plus applied fine, so it is moved onto
        // the base alone to keep the same target delay.
        if (_hasFinePreview)
            _finePreviewCorrectionMs += _appliedFineCorrectionMs;
        _appliedFineCorrectionMs = 0.0;
        _appliedFineWasTrusted = false;

        ZenveTecDiag.Log($"[PhaseFine] Undo fine applied · baseDelayMs={baseMs:0.###} preserved");

        // When a preview survives the undo, the status line shows its rebased value; otherwise the
        // line is cleared.
        PhaseFineStatusLine = _hasFinePreview
            ? $"Fine preview: {_finePreviewCorrectionMs:+0.000;-0.000;0.000} ms"
            : string.Empty;
        StatusMessage = "Undo fine — restored phase to base delay.";
        PushToast(StatusMessage);

        RefreshPhaseChartAfterFineWorkflow();
        NotifyPhaseRegionCommandsIfPresent();
    }

    [RelayCommand(CanExecute = nameof(CanClearFinePreview))]
    private void ClearFinePreview()
    {
        // The chart refresh needs a stored sweep; without one, only the preview fields and
        // notifications are reset.
        ClearFinePreviewInternal(log: true);
        if (_lastSweepMeasurementResult is not null)
        {
            RefreshPhaseChartAfterFineWorkflow();
            if (_phaseRegionBounds is { IsValid: true })
                RefreshPhaseRegionAnalysis();
        }
    }

    /// <summary>
    /// Stores a preview correction relative to base plus applied fine, then redraws the chart. Any
    /// value beyond ±25 ms is refused with a warning toast and leaves the previous preview, if any,
    /// in place. Example: 30 ms is rejected, while 12 ms becomes the new preview.
    /// </summary>
    internal void SetFinePreview(double correctionMs, string summary, bool lowQuality, double trebleRmseDeg, string source)
    {
        if (Math.Abs(correctionMs) > 25.0)
        {
            var unusual = $"Fine preview correction {correctionMs:0.###} ms unusual — check region/delay.";
            PushToast(unusual);
            ZenveTecDiag.Log($"[PhaseFine] fine preview warning: {unusual}");
            return;
        }

        _finePreviewCorrectionMs = correctionMs;
        _hasFinePreview = true;
        _previewUsesInternalUnwrap = true;
        PhaseFineStatusLine = lowQuality
            ? $"Fine preview ({source}): {correctionMs:+0.000;-0.000;0.000} ms · scatter {trebleRmseDeg:0}°"
            : $"Fine preview ({source}): {correctionMs:+0.000;-0.000;0.000} ms";
        StatusMessage = summary;
        ZenveTecDiag.Log(
            $"[PhaseFine] Fine preview created source={source} correctionMs={correctionMs:0.###} baseDelayMs={ResolveBaseDelayMs(_lastSweepMeasurementResult!):0.###}");

        // Operator mode gets no preview toast, though the status line and status message still
        // update.
        if (!IsOperatorMode)
        {
            PushToast(lowQuality
                ? summary + " — PREVIEW ONLY (corr thấp · Apply Fine disabled)."
                : summary + " — PREVIEW ONLY · bấm Apply Fine để áp dụng.");
        }

        RefreshPhaseChartAfterFineWorkflow();
    }

    private void ClearFinePreviewInternal(bool log)
    {
        // No-op when no preview exists, so repeated clears do not reset the status or raise
        // notifications.
        if (!_hasFinePreview)
            return;

        _finePreviewCorrectionMs = 0.0;
        _hasFinePreview = false;
        _previewUsesInternalUnwrap = false;
        // The status line is kept while an applied correction remains.
        if (Math.Abs(_appliedFineCorrectionMs) < 1e-9)
            PhaseFineStatusLine = string.Empty;

        ClearOperatorFinePhaseStatus();

        if (log)
        {
            ZenveTecDiag.Log("[PhaseFine] Fine preview cleared");
            StatusMessage = "Fine preview cleared.";
            PushToast(StatusMessage);
        }

        NotifyPhaseFineWorkflowChanged();
        RefreshSmartFirAssistant();
    }

    /// <summary>
    /// The label, series and display are rebuilt from the stored sweep; InvalidatePlot(true) then
    /// makes OxyPlot re-read the series data rather than only redraw.
    /// </summary>
    private void RefreshPhaseChartAfterFineWorkflow()
    {
        if (_lastSweepMeasurementResult is null)
            return;

        RefreshPhaseDisplayLabel(_lastSweepMeasurementResult);
        RebuildLastSweepPhaseDisplaySeries();
        RefreshSweepPhaseDisplay();
        AnalysisPhasePlot?.InvalidatePlot(true);
        NotifyPhaseFineWorkflowChanged();
        RequestPhaseToolsUiRefresh(immediate: true);
    }

    /// <summary>
    /// Raises change notifications for every computed status and Can* property and re-queries every
    /// fine command, because those values derive from plain fields that raise no notifications of
    /// their own.
    /// </summary>
    private void NotifyPhaseFineWorkflowChanged()
    {
        OnPropertyChanged(nameof(PhaseFineStatusLine));
        OnPropertyChanged(nameof(ShowPhaseFineStatusLine));
        OnPropertyChanged(nameof(HasActiveFinePreview));
        OnPropertyChanged(nameof(CanApplyPhaseFine));
        OnPropertyChanged(nameof(CanClearFinePreview));
        OnPropertyChanged(nameof(CanUndoAppliedFine));
        FinePhaseDelayCommand.NotifyCanExecuteChanged();
        ApplyPhaseFineCommand.NotifyCanExecuteChanged();
        ClearFinePreviewCommand.NotifyCanExecuteChanged();
        UndoAppliedFineCommand.NotifyCanExecuteChanged();
        NotifyPhaseOperatorHintChanged();
        NotifyResetSessionAvailability();
    }

    /// <summary>
    /// Re-queries the region-based fine commands alongside Undo and Clear after the fine state
    /// changes.
    /// </summary>
    private void NotifyPhaseRegionCommandsIfPresent()
    {
        FinePreviewFromPhaseRegionCommand.NotifyCanExecuteChanged();
        ApplyPhaseFineFromRegionCommand.NotifyCanExecuteChanged();
        UndoAppliedFineCommand.NotifyCanExecuteChanged();
        ClearFinePreviewCommand.NotifyCanExecuteChanged();
        NotifyPhaseRegionCommands();
    }

    /// <summary>
    /// Gathers sweep level checks, clip and dynamics flags, lock mode, region coherence and
    /// smart-lock state into the gate's input. A stored capture snapshot counts as valid reference
    /// and mic level even when the level check fails.
    /// </summary>
    private PhaseFineApplyGate.Input BuildFineApplyGateInput(double? regionCoherence)
    {
        var result = _lastSweepMeasurementResult;
        var mode = SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto;
        var refValid = PhaseRegionTrustValidator.IsRefMicLevelOk(result)
            || _hasLastSweepCaptureSnapshot;
        var micValid = PhaseRegionTrustValidator.IsRefMicLevelOk(result)
            || _hasLastSweepCaptureSnapshot;
        var clip = PhaseRegionTrustValidator.IsClipDetected(result);
        // Missing metrics count as no dynamics suspected.
        var dynamic = _lastExternalTfMetrics?.GateDynamicsSuspected == true;

        return new PhaseFineApplyGate.Input(
            result,
            mode,
            refValid,
            micValid,
            clip,
            dynamic,
            regionCoherence,
            IsSmartDelayLockActive);
    }

    /// <summary>
    /// Chooses the search start in priority order: base plus applied fine, the highest-correlation
    /// external delay candidate, the sweep correlation's best delay, a positive IR peak delay, then
    /// base. Example: base 5.0 with applied 0.3 gives 5.3 without consulting any other source. With
    /// no applied fine and candidates at 4.8 ms (correlation 0.6) and 5.1 ms (0.9), the result is
    /// 5.1.
    /// </summary>
    private double ResolveFineDelayStartMs(SweepMeasurementResult result, double baseMs)
    {
        if (Math.Abs(_appliedFineCorrectionMs) > 1e-9)
            return baseMs + _appliedFineCorrectionMs;

        if (_lastExternalTfMetrics?.DelayCandidates is { Count: > 0 } candidates)
        {
            var best = candidates[0];
            // Linear maximum scan; on a tie the earlier candidate is kept.
            for (var i = 1; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c.Correlation > best.Correlation)
                    best = c;
            }

            if (double.IsFinite(best.DelayMs))
                return best.DelayMs;
        }

        if (_lastSweepCorrelationDiagnostics?.BestDelayMs is { } corrBest
            && double.IsFinite(corrBest))
        {
            return corrBest;
        }

        if (_lastExternalTfMetrics is { IrPeakDelayMs: var irPeak }
            && double.IsFinite(irPeak)
            && irPeak > 0)
        {
            return irPeak;
        }

        return baseMs;
    }

    /// <summary>
    /// Lazily yields tuner start points in priority order, and duplicates are passed through as
    /// they are. When the primary start is under 2 ms, 4 and 8 ms are added as extra starts.
    /// </summary>
    private IEnumerable<double> BuildFineDelaySearchHints(SweepMeasurementResult result, double primaryStartMs)
    {
        yield return primaryStartMs;
        yield return ResolveBaseDelayMs(result);

        if (result.TotalMeasuredDelayMs >= 0 && double.IsFinite(result.TotalMeasuredDelayMs))
            yield return result.TotalMeasuredDelayMs;

        if (_lastExternalTfMetrics?.IrPeakDelayMs is { } irPeak && double.IsFinite(irPeak) && irPeak > 0)
            yield return irPeak;
        if (_lastSweepCorrelationDiagnostics?.BestDelayMs is { } corrBest && double.IsFinite(corrBest))
            yield return corrBest;

        if (_lastExternalTfMetrics?.DelayCandidates is { Count: > 0 } candidates)
        {
            // Only the three best-correlated candidates are offered, highest first.
            foreach (var candidate in candidates.OrderByDescending(c => c.Correlation).Take(3))
            {
                if (double.IsFinite(candidate.DelayMs))
                    yield return candidate.DelayMs;
            }
        }

        if (primaryStartMs < 2.0)
        {
            yield return 4.0;
            yield return 8.0;
        }
    }

    /// <summary>
    /// Half width is 8 ms unless start and measured delay differ by more than 1 ms; then it is the
    /// larger of 8 and that gap plus 2 ms, capped at 50 ms. Examples: start 5 with measured 5.5
    /// gives 8; start 5 with measured 17 gives 14; a gap of 60 gives 50.
    /// </summary>
    private static double ResolveFineSearchHalfRangeMs(double startMs, double measuredMs)
    {
        var span = Math.Abs(startMs - measuredMs);
        var half = 8.0;
        if (span > 1.0)
            half = Math.Max(half, span + 2.0);

        return Math.Min(half, 50.0);
    }

    /// <summary>
    /// Entry point for other code to refresh all fine commands and status bindings at once.
    /// </summary>
    internal void NotifyFinePhaseDelayCommandCanExecuteChanged() => NotifyPhaseFineWorkflowChanged();
}
