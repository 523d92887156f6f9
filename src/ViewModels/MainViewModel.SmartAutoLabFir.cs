/*
 * Runs the fine-phase analysis and the one-click smart Lab FIR workflow for the main view model.
 * Fine phase is gated by FinePhaseDelayGateHelper. ProcessFinePhaseFromMeasurement then feeds the
 * last sweep and operator state to FinePhaseProcessor and stores the result in
 * _finePhaseViewState, which the read-only properties expose and NotifyFinePhaseViewStateChanged
 * re-announces. The smart Lab FIR command checks a gate snapshot and may offer the user's own
 * region. Otherwise TryApplySmartLabRegion picks one with SmartFirRegionSelector, writes it into
 * the region inputs and hands it to RunDalvevoLabFirPipelineAsync. Smart delay keeps a rolling
 * history of finite delay samples while the SmartAuto lock mode is selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// True only while fine phase is enabled and the stored state is marked weak, so a disabled
    /// state reports false whatever its weak flag holds.
    /// </summary>
    public bool IsFinePhaseWeak =>
        _finePhaseViewState.IsFineEnabled && _finePhaseViewState.IsFineWeak;

    public bool IsFinePhaseTrusted =>
        _finePhaseViewState.IsFineEnabled && _finePhaseViewState.IsFineTrusted;

    public FinePhaseViewState FinePhaseViewState => _finePhaseViewState;

    /// <summary>
    /// Empty string when fine phase is disabled, so a bound header shows nothing instead of stale
    /// status text.
    /// </summary>
    public string FinePhaseHeaderLine =>
        _finePhaseViewState.IsFineEnabled ? _finePhaseViewState.StatusText : string.Empty;

    public string FinePhaseWarningLine =>
        _finePhaseViewState.IsFineEnabled ? _finePhaseViewState.WarningText : string.Empty;

    /// <summary>
    /// Shown only when enabled and the warning has non-whitespace content; a whitespace-only
    /// warning stays hidden.
    /// </summary>
    public bool ShowFinePhaseWarningLine =>
        _finePhaseViewState.IsFineEnabled && !string.IsNullOrWhiteSpace(_finePhaseViewState.WarningText);

    public bool ShowFinePhaseHeaderLine =>
        _finePhaseViewState.IsFineEnabled;

    /// <summary>
    /// These pass stored values through without the enabled check, so after ClearFinePhaseViewState
    /// they show whatever FinePhaseViewState.Disabled holds.
    /// </summary>
    public double FineDelayUsedMs => _finePhaseViewState.DelayUsedMs;
    public double FineBaselineSlopeDegPerHz => _finePhaseViewState.BaselineSlopeDegPerHz;
    public double FineBaselineInterceptDeg => _finePhaseViewState.BaselineInterceptDeg;
    public double FineBandLowHz => _finePhaseViewState.FineBandLowHz;
    public double FineBandHighHz => _finePhaseViewState.FineBandHighHz;
    /// <summary>
    /// Null rather than an array when disabled, so bindings can tell "no residual" apart from an
    /// empty one.
    /// </summary>
    public double[]? FineResidualPhaseDegrees =>
        _finePhaseViewState.IsFineEnabled ? _finePhaseViewState.ResidualPhaseDegrees : null;

    /// <summary>
    /// Resets to the disabled state, removes the residual overlay from the transfer-function chart,
    /// then raises notifications so every fine-phase property re-reads the disabled state.
    /// </summary>
    internal void ClearFinePhaseViewState()
    {
        _finePhaseViewState = FinePhaseViewState.Disabled;
        ClearTfFineResidualOverlay();
        NotifyFinePhaseViewStateChanged();
    }

    /// <summary>
    /// Silent recompute: the same processing as RunFinePhaseAsync, but with no toasts, busy state,
    /// plan-cache invalidation or status message.
    /// </summary>
    internal void RecomputeFinePhaseFromMeasurement()
    {
        // Needs both a stored sweep result and a non-empty measured frequency grid; without them
        // the current fine-phase state is left untouched.
        if (_lastSweepMeasurementResult is not { } result
            || _lastMeasuredFreq is not { Length: > 0 })
        {
            return;
        }

        FinePhaseDelayGateHelper.GateInput gateInput = BuildFinePhaseDelayGateInput();
        // When the gate refuses, the previous fine-phase result is cleared so it is not shown
        // against a measurement the gate now rejects.
        if (!FinePhaseDelayGateHelper.CanRunFinePhase(gateInput))
        {
            ClearFinePhaseViewState();
            return;
        }

        _finePhaseViewState = ProcessFinePhaseFromMeasurement(result, _lastMeasuredFreq);
        // A disabled result is still stored in the field, but the display is not rebuilt and no
        // notifications are raised here.
        if (!_finePhaseViewState.IsFineEnabled)
        {
            return;
        }

        // Both flags are set before the display rebuild below so that the rebuild reads them.
        _hasFinePreview = true;
        _previewUsesInternalUnwrap = true;

        // The order matters: the phase series is rebuilt first, then the overlay drawn on it, then
        // the notifications and refreshes that read the rebuilt data.
        RunPhaseOnlyDisplayUpdate(() =>
        {
            RebuildLastSweepPhaseDisplaySeries();
            RefreshTfFineResidualOverlay();
            NotifyFinePhaseViewStateChanged();
            RefreshOperatorCleanUi();
            RefreshSweepPhaseDisplay();
        }, nameof(RecomputeFinePhaseFromMeasurement));
    }

    /// <summary>
    /// Checks run in order: the delay gate, then a valid sweep, then the phase-tools busy flag.
    /// Each refusal returns before the busy state is taken, so the finally block only runs for a
    /// run that set it.
    /// </summary>
    internal async Task RunFinePhaseAsync()
    {
        FinePhaseDelayGateHelper.GateInput gateInput = BuildFinePhaseDelayGateInput();
        if (!FinePhaseDelayGateHelper.CanRunFinePhase(gateInput))
        {
            string blocked = FinePhaseDelayGateHelper.BuildBlockedMessage(gateInput);
            PushToast(blocked);
            StatusMessage = blocked;
            return;
        }

        if (!LastSweepValid || _lastSweepMeasurementResult is not { } result)
        {
            // The pink-noise signal type gets its own message because that mode gives magnitude
            // only, with no phase to process.
            string msg = IsPinkNoiseSignalType(SelectedSignalType)
                ? "Fine Phase/FIR requires a valid Sweep measurement with phase/delay. Pink Noise only provides RTA magnitude."
                : "Measure first, then select a phase region.";
            PushToast(msg);
            StatusMessage = msg;
            return;
        }

        // Another phase tool holds the busy state; the refused command is only logged, with no
        // toast or status change.
        if (IsExternalPhaseToolsBusy)
        {
            PhaseToolsBusyLifecycleHelper.LogBlockedCommand("FinePhase", "phase tools busy");
            return;
        }

        SetPhaseToolsBusy(busy: true, busyText: "Fine Phase…", source: "FinePhase");

        try
        {
            // Yields so the busy indicator set just above can reach the UI before processing
            // continues on the captured context.
            await Task.Yield();

            double[]? displayFreq = _lastMeasuredFreq;
            // Checked inside the try so that the finally block still releases the busy state on
            // this early return.
            if (displayFreq is not { Length: > 0 })
            {
                PushToast("Phase display grid unavailable — re-run Measure.");
                return;
            }

            _finePhaseViewState = ProcessFinePhaseFromMeasurement(result, displayFreq);
            if (!_finePhaseViewState.IsFineEnabled)
            {
                PushToast("Fine Phase failed — insufficient phase data.");
                return;
            }

            _hasFinePreview = true;
            _previewUsesInternalUnwrap = true;

            // The chart is updated and the cached phase-zero FIR plan is invalidated, so a later
            // plan is built from the new state and not the old one.
            ApplyFinePhaseViewStateToChart(_finePhaseViewState);
            InvalidatePhaseZeroFirPlanCache();

            // A weak result gets a fixed status line saying the residual is not applied to the
            // main phase; otherwise the processor's own status text is used.
            StatusMessage = _finePhaseViewState.IsFineWeak
                ? "Fine Phase WEAK: TF display remains delay-compensated; residual not applied to main phase."
                : _finePhaseViewState.StatusText;

            // Toast choice: a weak result shows its warning, or a generic line if that is blank. A
            // ManualLab delay trust sends the technician running status to both toast and status
            // line. Anything else gets a prompt to pick a correction region. In the ManualLab
            // branch IsFineWeak is always false, because the first branch took all weak results.
            if (_finePhaseViewState.IsFineWeak)
            {
                PushToast(string.IsNullOrWhiteSpace(_finePhaseViewState.WarningText)
                    ? "Fine Phase weak — see status for details."
                    : _finePhaseViewState.WarningText);
            }
            else if (_operatorMeasuredDelayLockTrust == MeasuredDelayLockTrust.ManualLab)
            {
                PushToast(TechnicianForceLabInsertHelper.BuildFinePhaseRunningStatus(_finePhaseViewState.IsFineWeak));
                StatusMessage = TechnicianForceLabInsertHelper.BuildFinePhaseRunningStatus(_finePhaseViewState.IsFineWeak);
            }
            else
            {
                PushToast("Fine Phase locked — select correction region.");
            }

            // These run once the state is final: operator status, bound properties, the workflow
            // and assistant panels, then the compact status line and the clean UI.
            RefreshOperatorFinePhaseFromViewState(_finePhaseViewState);
            NotifyFinePhaseViewStateChanged();
            NotifyPhaseFineWorkflowChanged();
            RefreshSmartFirAssistant();
            RefreshOperatorCompactStatusLine();
            RefreshOperatorCleanUi();
        }
        finally
        {
            // Runs on every exit from the try, including early returns and exceptions, so the busy
            // flag set above is released each time.
            SetPhaseToolsBusy(busy: false, busyText: null, source: "FinePhase");
            RequestPhaseToolsUiRefresh(immediate: true);
        }
    }

    /// <summary>
    /// Command wrapper; ConfigureAwait(true) keeps the continuation on the captured context, where
    /// the view model's property updates run.
    /// </summary>
    [RelayCommand]
    private async Task ReFinePhaseAsync()
    {
        await RunFinePhaseAsync().ConfigureAwait(true);
    }

    internal void ApplyFinePhaseViewStateToChart(FinePhaseViewState state)
    {
        // Without an enabled state and a non-empty frequency grid there is nothing to draw, and
        // the chart keeps what it already shows.
        if (!state.IsFineEnabled || state.FrequenciesHz.Length == 0)
        {
            return;
        }

        RunPhaseOnlyDisplayUpdate(() =>
        {
            RebuildLastSweepPhaseDisplaySeries();
            RefreshTfFineResidualOverlay();
            OnPropertyChanged(nameof(IsSweepPhaseDisplayAvailable));
            OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
            RefreshSweepPhaseDisplay();
            // updateData: true makes the plot re-read its series after the rebuild above.
            AnalysisPhasePlot?.InvalidatePlot(updateData: true);
        }, nameof(ApplyFinePhaseViewStateToChart));
    }

    /// <summary>
    /// Returns the fine residual when fine phase is enabled and the residual is non-empty, unless
    /// the caller asks for the delay-compensated chart only; otherwise it returns the last sweep's
    /// phase. Example: fine enabled with zero residual points returns _lastSweepPhaseDegrees.
    /// </summary>
    internal IReadOnlyList<double> ResolveAutoFirChartPhaseDegrees(bool preferDelayCompensatedChartOnly = false)
    {
        if (!preferDelayCompensatedChartOnly
            && _finePhaseViewState.IsFineEnabled
            && _finePhaseViewState.ResidualPhaseDegrees.Length > 0)
        {
            return _finePhaseViewState.ResidualPhaseDegrees;
        }

        return _lastSweepPhaseDegrees;
    }

    /// <summary>
    /// Null when fine phase is disabled, so an export then carries no fine-phase snapshot.
    /// </summary>
    internal FinePhaseViewState? ResolveFinePhaseSnapshotForExport()
    {
        return _finePhaseViewState.IsFineEnabled ? _finePhaseViewState : null;
    }

    /// <summary>
    /// Gathers the processor inputs from the stored sweep and the operator state. Band limits and
    /// the compensation convention are left null, and unwrapping is always requested.
    /// </summary>
    private FinePhaseViewState ProcessFinePhaseFromMeasurement(
        SweepMeasurementResult result,
        IReadOnlyList<double> displayFreq)
    {
        // Only the first item of the plan tuple, the delay in ms, is used here.
        double plannedDelay = ResolvePhaseZeroFirDelayForPlan(result).Item1;
        var gateInput = BuildFinePhaseDelayGateInput();
        // For processing, the delay counts as trusted only when MeasuredDelayLockPolicy classes
        // the operator's lock trust as official.
        bool delayLockTrusted = MeasuredDelayLockPolicy.IsOfficialTrusted(_operatorMeasuredDelayLockTrust);
        string phaseSource = PhaseDisplayHelper.ResolvePhaseSource(
            _lastSweepUsedExternalTfPath,
            _lastSweepUsedAcousticTfPath);
        // Of the magnitude shape analysis, only the high-pass flag reaches the processor.
        var dspShape = DspFilterShapeDetector.Analyze(
            result.FrequenciesHz,
            result.MagnitudeDb);

        // The sweep's own frequencies and phase in radians go in alongside the caller's display
        // grid. The anchor region is passed only when the current bounds exist and are valid.
        return FinePhaseProcessor.Process(new FinePhaseProcessor.Input(
            FrequenciesHz: result.FrequenciesHz,
            PhaseRadians: result.PhaseRadians,
            DisplayFrequenciesHz: displayFreq,
            DelayMs: plannedDelay,
            DelayTrusted: delayLockTrusted,
            BandLowHz: null,
            BandHighHz: null,
            Unwrap: true,
            SmoothingHalfWidthOct: ResolveSweepDisplaySmoothingHalfWidthOct(),
            PhaseSource: phaseSource,
            AlignmentCorrelation: gateInput.AlignmentCorrelation,
            DelayLockTrust: _operatorMeasuredDelayLockTrust,
            AnchorRegion: _phaseRegionBounds is { IsValid: true } ? _phaseRegionBounds : null,
            CompensationConvention: null,
            HpfDetected: dspShape.HpfLike,
            PhaseConvention: PhaseDisplayConvention));
    }

    /// <summary>
    /// The same residual RMS is passed as the before and after values, and the delay correction
    /// is reported as zero.
    /// </summary>
    private void RefreshOperatorFinePhaseFromViewState(FinePhaseViewState state)
    {
        // The operator fine-phase status is updated only in operator mode.
        if (!IsOperatorMode)
        {
            return;
        }

        RefreshOperatorFinePhaseStatus(
            delayCorrectionMs: 0,
            residualRmsBeforeDeg: state.FineResidualRmsDeg,
            residualRmsAfterDeg: state.FineResidualRmsDeg);
    }

    /// <summary>
    /// Covers every fine-phase property, including IsFinePhaseActive and HasActiveFinePreview,
    /// which are declared outside this file. A new property derived from _finePhaseViewState needs
    /// a line here, or its bindings will keep the old value.
    /// </summary>
    private void NotifyFinePhaseViewStateChanged()
    {
        OnPropertyChanged(nameof(IsFinePhaseActive));
        OnPropertyChanged(nameof(IsFinePhaseWeak));
        OnPropertyChanged(nameof(IsFinePhaseTrusted));
        OnPropertyChanged(nameof(FinePhaseViewState));
        OnPropertyChanged(nameof(FinePhaseHeaderLine));
        OnPropertyChanged(nameof(FinePhaseWarningLine));
        OnPropertyChanged(nameof(ShowFinePhaseWarningLine));
        OnPropertyChanged(nameof(ShowFinePhaseHeaderLine));
        OnPropertyChanged(nameof(FineDelayUsedMs));
        OnPropertyChanged(nameof(FineBaselineSlopeDegPerHz));
        OnPropertyChanged(nameof(FineBaselineInterceptDeg));
        OnPropertyChanged(nameof(FineBandLowHz));
        OnPropertyChanged(nameof(FineBandHighHz));
        OnPropertyChanged(nameof(FineResidualPhaseDegrees));
        OnPropertyChanged(nameof(HasActiveFinePreview));
    }

    // --- Smart Auto Lab FIR (operator one-click) ---

    public string SmartAutoLabFirForDalvevoButtonText => "Auto FIR Smart Region";

    /// <summary>
    /// When disabled, the tooltip gives the gate's reason; when enabled, it describes the whole
    /// workflow.
    /// </summary>
    public string SmartAutoLabFirForDalvevoTooltip
    {
        get
        {
            if (!CanSmartAutoLabFirForDalvevo)
            {
                return ResolveSmartAutoLabFirDisabledTooltip();
            }

            return "Smart Auto region picker + Fine Phase + Auto FIR + Lab .fir export. Official export stays locked.";
        }
    }

    /// <summary>
    /// Rebuilds the full gate input and snapshot on every read. Bindings re-read it only when
    /// NotifySmartAutoLabFirStateChanged raises its change.
    /// </summary>
    public bool CanSmartAutoLabFirForDalvevo =>
        BuildSmartAutoLabFirGateSnapshot().CanRun;

    /// <summary>
    /// Collects the gate inputs from the last sweep, the readiness state, the delay finder and the
    /// operator lock.
    /// </summary>
    private SmartAutoLabFirWorkflowHelper.GateInput BuildSmartAutoLabFirGateInput()
    {
        var result = _lastSweepMeasurementResult;
        // The delay candidate is null when there is no result or its total delay is NaN or
        // infinite.
        double? delayMs = result is { } r && double.IsFinite(r.TotalMeasuredDelayMs)
            ? r.TotalMeasuredDelayMs
            : null;
        // Lab-eligible when the DSP path has a Lab PASS, or when the helper judges the current
        // sweep eligible from its TF metrics, correlation, delay trust, acoustic path and polarity
        // report.
        bool labEligible = IsDspPathLabPass()
            || SmartAutoLabFirWorkflowHelper.IsCurrentSweepLabEligible(result, _lastExternalTfMetrics, _lastSweepCorrelationDiagnostics, _operatorMeasuredDelayLockTrust, _lastSweepUsedAcousticTfPath, _lastMeasuredPolarityReport);
        MeasurementFirGateTier effectiveTier = SmartAutoLabFirWorkflowHelper.ResolveEffectiveGateTier(
            _readinessState.DspPath.GateTier,
            IsDspPathLabPass(),
            result,
            _lastExternalTfMetrics,
            _lastSweepCorrelationDiagnostics,
            _operatorMeasuredDelayLockTrust);

        // DelayInserted is true when the delay finder inserted a delay or when the lock trust is
        // anything but Untrusted. Alignment correlation prefers the external TF value, then the
        // sweep's own, then NaN.
        return new SmartAutoLabFirWorkflowHelper.GateInput(
            HasMeasurement: LastSweepValid && result is not null,
            IsDspLabPass: labEligible,
            IsDspOfficialPass: IsDspPathOfficialPass(),
            GateTier: effectiveTier,
            DelayLockTrust: _operatorMeasuredDelayLockTrust,
            CanInsertDelay: CanOperatorInsertDelay,
            DelayInserted: _delayFinderState.IsDelayInserted
                || _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.Untrusted,
            AlignmentCorrelation: _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                                  ?? result?.AlignmentCorrelation
                                  ?? double.NaN,
            IsPhaseToolsBusy: IsExternalPhaseToolsBusy,
            IsMeasuring: IsMeasuring,
            PolarityKnown: IsCurrentMeasuredPolarityKnownForFirGate(),
            OverlayPolarityKnown: OverlayShowsKnownPolarity,
            DelayCandidateMs: delayMs);
    }

    /// <summary>
    /// The polarity kind is passed separately and is null when no polarity report exists.
    /// </summary>
    private SmartAutoLabFirWorkflowHelper.DetailedGateSnapshot BuildSmartAutoLabFirGateSnapshot() =>
        SmartAutoLabFirWorkflowHelper.BuildDetailedSnapshot(
            BuildSmartAutoLabFirGateInput(),
            _lastMeasuredPolarityReport?.Kind);

    /// <summary>
    /// Uses the snapshot's block reason when there is one; the fixed text covers a gate that
    /// refuses without giving a reason.
    /// </summary>
    private string ResolveSmartAutoLabFirDisabledTooltip()
    {
        SmartAutoLabFirWorkflowHelper.DetailedGateSnapshot snap = BuildSmartAutoLabFirGateSnapshot();
        if (!string.IsNullOrWhiteSpace(snap.BlockReason))
        {
            return snap.BlockReason!;
        }

        return "Auto Lab FIR not ready — complete sweep and DSP Lab PASS first.";
    }

    /// <summary>
    /// A block is reported four ways: status line, toast, a diagnostic log entry prefixed "BLOCKED:
    /// ", and a modal information box that waits until it is dismissed.
    /// </summary>
    private void ReportSmartAutoLabFirBlocked(string message, string? title = null)
    {
        StatusMessage = message;
        PushToast(message);
        SmartAutoLabFirDiagnosticHelper.LogStep("BLOCKED: " + message);
        MessageBox.Show(
            message,
            title ?? "Auto Lab FIR blocked",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Reuses whatever the export path left in StatusMessage. The title reads cancelled when the
    /// message contains "cancelled" in any letter case; otherwise it reads blocked. Example: "Save
    /// cancelled" gets the title "Auto Lab FIR cancelled".
    /// </summary>
    private void ReportSmartAutoLabFirExportNotCompleted()
    {
        string message = StatusMessage;
        if (string.IsNullOrWhiteSpace(message))
        {
            message = "Auto Lab FIR cancelled — no file saved.";
        }

        string title = message.Contains("cancelled", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Cancelled", StringComparison.OrdinalIgnoreCase)
            ? "Auto Lab FIR cancelled"
            : "Auto Lab FIR blocked";

        ReportSmartAutoLabFirBlocked(message, title);
    }

    /// <summary>
    /// One-click entry. It logs the click and the gate, refuses through a dialog when the gate is
    /// closed, and may offer the user's own region before using the smart picker.
    /// </summary>
    [RelayCommand]
    private async Task SmartAutoLabFirForDalvevoAsync()
    {
        SmartAutoLabFirDiagnosticHelper.LogClick();
        SmartAutoLabFirWorkflowHelper.DetailedGateSnapshot gateSnap = BuildSmartAutoLabFirGateSnapshot();
        SmartAutoLabFirDiagnosticHelper.LogGate(gateSnap);

        if (!gateSnap.CanRun)
        {
            ReportSmartAutoLabFirBlocked(
                gateSnap.BlockReason ?? "Auto Lab FIR blocked: DSP path not LabPass.");
            return;
        }

        // The prompt is offered only when the helper agrees and valid bounds exist; the pattern
        // also binds region for the prompt text.
        if (ManualLabFirWorkflowHelper.ShouldOfferManualRegionOnAutoLabButton(_phaseRegionBounds is { IsValid: true })
            && _phaseRegionBounds is { IsValid: true } region)
        {
            MessageBoxResult pick = MessageBox.Show(
                ManualLabFirWorkflowHelper.BuildUseSelectedRegionPrompt(region),
                "Use selected region for Lab FIR?",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            // Yes runs the selected-region pipeline instead, and Cancel stops with a status line
            // only. No falls through to the smart region picker below.
            if (pick == MessageBoxResult.Yes)
            {
                await RunSelectedRegionOneClickFirAsync().ConfigureAwait(true);
                return;
            }

            if (pick == MessageBoxResult.Cancel)
            {
                StatusMessage = "Auto Lab FIR cancelled.";
                return;
            }
        }

        await RunSmartAutoLabFirForDalvevoAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Checks the sweep again, picks a region, tags it as selected or fallback, and passes it to
    /// the lab FIR pipeline.
    /// </summary>
    internal async Task RunSmartAutoLabFirForDalvevoAsync()
    {
        if (_lastSweepMeasurementResult is null)
        {
            ReportSmartAutoLabFirBlocked("Auto Lab FIR blocked: no sweep measurement.");
            return;
        }

        bool regionReady = TryApplySmartLabRegion(out PhaseRegionBounds region, out string regionReason, out var selectionResult);
        if (!regionReady)
        {
            string reason = string.IsNullOrWhiteSpace(regionReason)
                ? "Auto Lab FIR blocked: no safe region found."
                : regionReason;
            ReportSmartAutoLabFirBlocked(reason);
            return;
        }

        // The log shows the bounds as whole hertz. For example, 200.4 to 1999.6 Hz logs as "Region
        // 200-2000 Hz applied".
        SmartAutoLabFirDiagnosticHelper.LogStep(
            selectionResult?.IsLabFallback == true
                ? $"Fallback region {region.LowHz:0}-{region.HighHz:0} Hz applied"
                : $"Region {region.LowHz:0}-{region.HighHz:0} Hz applied");

        if (selectionResult?.IsLabFallback == true)
        {
            string fallbackStatus = SmartFirRegionSelector.BuildFallbackStatusMessage(region);
            StatusMessage = fallbackStatus;
            PushToast(fallbackStatus);
        }

        // The source tag tells the pipeline whether the region is the selector's choice or its lab
        // fallback.
        FirLabRegionSource regionSource = selectionResult?.IsLabFallback == true
            ? FirLabRegionSource.SmartAutoFallback
            : FirLabRegionSource.SmartAutoSelected;
        await RunDalvevoLabFirPipelineAsync(region, regionSource).ConfigureAwait(true);
    }

    /// <summary>
    /// On success, writes the chosen bounds into the region state and the text inputs, clears the
    /// unstable warning and invalidates the Auto FIR preview. On failure, only the out values
    /// change. selectionResult is set whenever the selector ran, even on failure.
    /// </summary>
    internal bool TryApplySmartLabRegion(
        out PhaseRegionBounds region,
        out string reason,
        out SmartFirRegionSelectionResult? selectionResult)
    {
        // The out values get defaults first so that every return path leaves them assigned;
        // failing callers see a zero-width region.
        region = new PhaseRegionBounds(0, 0);
        reason = string.Empty;
        selectionResult = null;

        if (_lastSweepMeasurementResult is null)
        {
            reason = "Auto Lab FIR blocked: no sweep measurement.";
            return false;
        }

        SweepMeasurementResult result = _lastSweepMeasurementResult;
        SmartFirRegionSelector.Input selectorInput = BuildSmartLabRegionSelectorInput(result);
        var selection = SmartFirRegionSelector.Select(selectorInput);
        selectionResult = selection;

        // Fails when the selector reports no success, gives no bounds, or gives invalid bounds.
        // Its user message is used, with fixed text when that message is blank.
        if (!selection.Success || selection.Bounds is not { } selected || !selected.IsValid)
        {
            reason = selection.ResolveUserMessage();
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "Auto Lab FIR blocked: no safe region found.";
            }

            return false;
        }

        SetPhaseRegionBoundsOnly(selected);
        // Formatted with the invariant culture and no decimals, so 1234.6 becomes "1235" whatever
        // the current locale.
        PhaseRegionLowHzInput = selected.LowHz.ToString("0", CultureInfo.InvariantCulture);
        PhaseRegionHighHzInput = selected.HighHz.ToString("0", CultureInfo.InvariantCulture);
        PhaseRegionInfoLine = PhaseRegionSelectionLabel;
        OnPropertyChanged(nameof(PhaseRegionSelectionLabel));
        OperatorRegionUnstableWarning = false;
        // The previous Auto FIR preview belongs to the old region, so it is invalidated before the
        // UI refresh.
        InvalidateAutoFirPreviewState();
        RequestPhaseToolsUiRefresh();

        region = selected;
        // On success, reason carries the selector's explanation instead of staying empty.
        reason = selection.Reason;
        return true;
    }

    /// <summary>
    /// Builds the selector input from the same delay plan and effective gate tier that the gate
    /// itself uses.
    /// </summary>
    private SmartFirRegionSelector.Input BuildSmartLabRegionSelectorInput(SweepMeasurementResult result)
    {
        double plannedDelay = ResolvePhaseZeroFirDelayForPlan(result).Item1;
        double alignmentCorrelation = _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                                      ?? result.AlignmentCorrelation;
        // The selector gets the value from AlignmentCorrelationSemantics.Abs, while the trust
        // check below uses the raw correlation.
        double alignmentMagnitude = AlignmentCorrelationSemantics.Abs(alignmentCorrelation);
        MeasurementFirGateTier effectiveTier = SmartAutoLabFirWorkflowHelper.ResolveEffectiveGateTier(
            _readinessState.DspPath.GateTier,
            IsDspPathLabPass(),
            result,
            _lastExternalTfMetrics,
            _lastSweepCorrelationDiagnostics,
            _operatorMeasuredDelayLockTrust);
        // The delay counts as active when the operator inserted it or when the lock trust is
        // anything but Untrusted.
        bool delayActive = IsOperatorDelayInsertedForWorkflowUi()
            || _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.Untrusted;
        // Phase delay is trusted if any one of these holds: the chart applies delay compensation,
        // the delay is active, or the TF trust policy accepts the raw correlation.
        bool phaseDelayTrusted = ShouldApplyDelayCompensationToPhaseChart()
            || delayActive
            || DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorrelation);
        bool hasKnownPolarity = IsCurrentMeasuredPolarityKnownForFirGate();

        // Clipping is suspected with successful correlation diagnostics and at least one peak at
        // or above 0 dBFS.
        bool clippingSuspected = _lastSweepCorrelationDiagnostics is { Success: true }
            && (_lastSweepCorrelationDiagnostics.RefPeakDbfs >= 0
                || _lastSweepCorrelationDiagnostics.MicPeakDbfs >= 0);

        return new SmartFirRegionSelector.Input(
            result.FrequenciesHz,
            result.PhaseRadians,
            result.MagnitudeDb,
            result.MagnitudeCoherenceGamma2,
            plannedDelay,
            phaseDelayTrusted,
            effectiveTier,
            alignmentMagnitude,
            hasKnownPolarity,
            clippingSuspected,
            delayActive,
            true);
    }

    /// <summary>
    /// Applies the default export settings, analyzes the region twice around an auto delay-lock
    /// attempt, builds the Auto FIR trust, selects taps, then runs the preview. Each failing step
    /// returns a result with success false and a message.
    /// </summary>
    private async Task<LabFirBuildResult> RunSmartAutoLabFirBuildAsync(PhaseRegionBounds region)
    {
        // Tap index 1 means the advanced 1024-tap mode; the choice is stored in a field and also
        // triggers the warning below.
        bool allowAdvanced1024 = PhaseFirTapCountIndex == 1;
        _dalvevoLabAllowAdvanced1024Taps = allowAdvanced1024;

        ApplyDefaultAutoFirExportSettings();

        // When 1024 taps are allowed, the same warning about the tap count goes to both the toast
        // and the status line.
        if (allowAdvanced1024)
        {
            PushToast("DALVEVO hiện tại đang nhận 512 taps. 1024 taps có thể báo file format wrong.");
            StatusMessage = "DALVEVO hiện tại đang nhận 512 taps. 1024 taps có thể báo file format wrong.";
        }

        // Analysis runs once, the auto delay lock is tried, and analysis runs again so its results
        // reflect any lock just taken.
        await RunPhaseRegionAnalysisAsync().ConfigureAwait(true);
        TryOperatorAutoDelayLockAfterMeasure();
        await RunPhaseRegionAnalysisAsync().ConfigureAwait(true);

        // The out value is discarded; only whether the trust build succeeded matters here.
        bool autoFirOk = TryBuildAutoFirTrust(out _);
        if (!autoFirOk)
        {
            return new LabFirBuildResult(
                false,
                null,
                "Auto Lab FIR blocked: FIR build failed.");
        }

        // The selector may nudge the tap count for DALVEVO. The chosen index is written back below,
        // so the UI shows what was actually built.
        bool selectedPlanValid = TrySelectOperatorAutoTaps(region, out OperatorAutoTapSelection selection, forTalreLinExport: true, allowAdvanced1024: allowAdvanced1024);
        if (!selectedPlanValid)
        {
            string failureMessage = ManualLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                region,
                selection,
                autoFirPreviewActive: false,
                exportBlockedByMagnitudeSafety: false);
            return new LabFirBuildResult(false, selection, failureMessage);
        }

        PhaseFirTapCountIndex = selection.TapCountIndex;
        OperatorFirOutcomeLine = MapOperatorOutcome(selection);

        // The preview, summary and phase-effect report are refreshed after the tap index is
        // written, so they reflect the chosen count.
        RunAutoFirPreviewOnly();
        RefreshOperatorFirSummary();
        RefreshFirPhaseEffectReport(region);

        // Even with a valid tap plan, the build fails unless the preview became active and left a
        // cached phase-zero plan.
        bool previewPlanReady = AutoFirPreviewActive && _cachedPhaseZeroFirPlan != null;
        if (!previewPlanReady)
        {
            return new LabFirBuildResult(
                false,
                selection,
                ManualLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                    region,
                    selection,
                    autoFirPreviewActive: false,
                    exportBlockedByMagnitudeSafety: false));
        }

        return new LabFirBuildResult(true, selection, null);
    }

    /// <summary>
    /// Lab export entry. It always calls the internal exporter in lab preview mode without the
    /// multi-format picker, passing flags taken from the cached preview safety and the magnitude
    /// badge.
    /// </summary>
    internal bool ExportLabFirForDalvevo(
        PhaseRegionBounds region,
        FirLabRegionSource regionSource = FirLabRegionSource.SmartAutoSelected,
        string? manualRegionWarning = null,
        string? finePhaseStatus = null,
        bool exportAsLatencyTestOnly = false)
    {
        // When the preview reports official-ready and the DSP path passed official, a toast still
        // says official export is locked, and the export continues as a lab export.
        if (_autoFirPreviewSafety?.ExportStatus == AutoFirExportStatus.OfficialReady
            && IsDspPathOfficialPass())
        {
            PushToast("Official DALVEVO locked until OfficialPass + Verify PASS.");
        }

        // The lock reason falls back to fixed text when the preview safety is missing or its
        // reason is blank.
        string exportLockReason = string.IsNullOrWhiteSpace(_autoFirPreviewSafety?.ExportLockReason)
            ? "Official DALVEVO locked until OfficialPass + Verify PASS."
            : _autoFirPreviewSafety!.ExportLockReason!;

        // The magnitude-failed flag is set only for a LabOnly badge, and missing preview safety
        // counts as phase not failed.
        bool rtaLab = _autoFirMagnitudeBadge == FirMagnitudeSafetyBadge.LabOnly;
        bool phaseFailedLab =
            _autoFirPreviewSafety?.IsPhaseFailedLabExport
            ?? false;
        // The latency-test-only marking comes either from the caller or from the preview's export
        // status.
        bool grossMagLabTest = exportAsLatencyTestOnly
            || _autoFirPreviewSafety?.ExportStatus == AutoFirExportStatus.LabOnlyLatencyTest;
        return ExportAutoFirZeroInternal(
            region,
            showMultiFormatPicker: false,
            labPreview: true,
            gateReason: exportLockReason,
            magnitudeFailed: rtaLab,
            phaseFailedLab: phaseFailedLab,
            nearIdentityLab: grossMagLabTest,
            labRegionSource: regionSource,
            manualRegionWarning: manualRegionWarning,
            finePhaseStatusLabel: finePhaseStatus);
    }


    /// <summary>
    /// Re-raises the button bindings and the command's CanExecute, then the manual and
    /// selected-region lab FIR notifications. Call it after any state the gate reads has changed.
    /// </summary>
    internal void NotifySmartAutoLabFirStateChanged()
    {
        OnPropertyChanged(nameof(CanSmartAutoLabFirForDalvevo));
        OnPropertyChanged(nameof(SmartAutoLabFirForDalvevoButtonText));
        OnPropertyChanged(nameof(SmartAutoLabFirForDalvevoTooltip));
        SmartAutoLabFirForDalvevoCommand.NotifyCanExecuteChanged();
        NotifyManualLabFirStateChanged();
        NotifySelectedRegionLabFirStateChanged();
    }

    public bool IsSmartDelayLockActive => _smartDelayLockState.IsActive;

    internal SmartDelayLockState SmartDelayLockState => _smartDelayLockState;

    /// <summary>
    /// Records a sample only in SmartAuto lock mode and only when it is finite. The history keeps
    /// the latest 12: a 13th sample removes the oldest and the count stays at 12.
    /// </summary>
    internal void RecordSmartDelaySample(SweepMeasurementResult result)
    {
        if (SelectedDelayLockModeItem?.Mode != DelayLockMode.SmartAuto)
        {
            return;
        }

        double delayMs = result.TotalMeasuredDelayMs;
        if (!double.IsFinite(delayMs))
        {
            return;
        }

        _smartDelaySampleHistory.Add(delayMs);
        if (_smartDelaySampleHistory.Count > 12)
        {
            _smartDelaySampleHistory.RemoveAt(0);
        }

        ZenveTecDiag.Log($"[SmartDelay] candidate {delayMs:0.###} ms (history {_smartDelaySampleHistory.Count})");
    }

    /// <summary>
    /// Does nothing when no lock is active, so there is then no log line and no UI refresh.
    /// </summary>
    internal void ClearSmartDelayLock()
    {
        if (!_smartDelayLockState.IsActive)
        {
            return;
        }

        _smartDelayLockState = SmartDelayLockState.Inactive;
        ZenveTecDiag.Log("[SmartDelay] smart delay lock cleared");
        RequestPhaseToolsUiRefresh(immediate: true);
    }

    /// <summary>
    /// Full reset in this order: sample history, smart lock, operator auto phase tracking, then the
    /// operator measured delay lock.
    /// </summary>
    internal void ClearSmartDelaySession()
    {
        _smartDelaySampleHistory.Clear();
        ClearSmartDelayLock();
        ClearOperatorAutoPhaseTracking();
        ClearOperatorMeasuredDelayLock();
    }
}
