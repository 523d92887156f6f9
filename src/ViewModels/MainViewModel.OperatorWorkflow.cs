/*
 * Operator-side workflow for the main view model. It turns the last sweep result into a delay
 * status line, a delay-lock state, diagnostic text and a workflow step list, and it runs the Auto
 * FIR Phase sequence: sweep check, Fine Phase, region analysis, tap selection and preview. Most
 * methods share _lastSweepMeasurementResult, _operatorMeasuredDelayLockTrust,
 * _operatorLockedDelayMs, _operatorDelayCandidateTrust and _phaseRegionBounds, so refresh order
 * matters: candidate trust is recomputed before the status reads it, and the fine-phase gate input
 * is rebuilt from the lock fields on each call. Switching between Operator and Technician mode
 * flips several flags together and then re-notifies the layout, the I/O display and the override
 * UI. The signal-type members produce hint text and pick the magnitude/phase view defaults for
 * sweep, noise TF and plain pink noise.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MathNet.Numerics;
using SystemFilePath = System.IO.Path;
using MathNet.Numerics.LinearAlgebra;
using SystemColor = System.Windows.Media.Color;
using SystemPoint = System.Windows.Point;
using SystemRect = System.Windows.Rect;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;
using MineLix.Services.Export;
using MineLix.Services.Measurement;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    internal void RefreshOperatorDelayCandidateDiagnostics()
    {
        // The result is kept in a field, not a local, because the block-reason check below, the
        // gate input and RefreshOperatorDelayStatus all read it later; callers that need a current
        // value must run this method first.
        _operatorDelayCandidateTrust = DspElectronicLoopbackDiagnosticHelper.EvaluateAcousticDelayInsertTrust(
            _lastSweepMeasurementResult,
            HasLastSweepCaptureSnapshot,
            _phaseRegionBounds is { IsValid: true } ? _phaseRegionBounds : null,
            ResolveFinalAnalysisModeForDisplay(),
            _lastExternalTfMetrics);

        // Uses the same last sweep and resolved analysis mode as the trust check above, so the
        // wiring, filter and phase messages describe the same measurement.
        var diag = DspElectronicLoopbackDiagnosticHelper.BuildLoopbackDiagnostic(
            _lastSweepMeasurementResult,
            ResolveFinalAnalysisModeForDisplay());
        var parts = new List<string>();
        // The wiring hint is shown only in Technician mode; filter and phase-expectation messages
        // are shown in both modes.
        if (!string.IsNullOrWhiteSpace(diag.WiringHint) && IsTechnicianMode)
            parts.Add(diag.WiringHint);
        if (!string.IsNullOrWhiteSpace(diag.FilterWarning))
            parts.Add(diag.FilterWarning);
        if (!string.IsNullOrWhiteSpace(diag.PhaseExpectationStatus))
            parts.Add(diag.PhaseExpectationStatus);
        // The candidate's block reason is added only when all three hold: the candidate is
        // untrusted, a reason text exists, and no measured delay lock is in place, because a lock
        // replaces the candidate.
        if (!_operatorDelayCandidateTrust.IsTrustedCandidate &&
            !string.IsNullOrWhiteSpace(_operatorDelayCandidateTrust.BlockReason) &&
            _operatorMeasuredDelayLockTrust == MeasuredDelayLockTrust.None)
            parts.Add(_operatorDelayCandidateTrust.BlockReason!);

        // Distinct drops a message that two sources report word for word. When no source applies,
        // the line becomes an empty string.
        OperatorDspLoopbackDiagnosticLine = string.Join(" · ", parts.Distinct());
        OnPropertyChanged(nameof(OperatorDspLoopbackDiagnosticLine));
        OnPropertyChanged(nameof(ShowOperatorDspLoopbackDiagnosticLine));
    }

    internal FinePhaseDelayGateHelper.GateInput BuildFinePhaseDelayGateInput()
    {
        // A locked delay takes priority over the sweep. For example, a Good lock at 3.2 ms yields
        // 3.2 even if the sweep measured 3.5. Without a finite lock the sweep total is used, and
        // with no sweep the value is NaN.
        var delayMs = _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None &&
                      double.IsFinite(_operatorLockedDelayMs)
            ? _operatorLockedDelayMs
            : (_lastSweepMeasurementResult?.TotalMeasuredDelayMs ?? double.NaN);

        // With no sweep the correlation is 0.0, not NaN, so the gate receives a number that does
        // not pass.
        var corr = _lastSweepMeasurementResult is { } sweep
            ? ResolvePolarityAlignmentCorrelation(sweep)
            : 0.0;

        // The arguments are positional, so their order must match the GateInput parameter list
        // exactly.
        return new FinePhaseDelayGateHelper.GateInput(
            LastSweepValid,
            _operatorMeasuredDelayLockTrust,
            delayMs,
            corr,
            IsExternalPhaseToolsBusy,
            IsMeasuring,
            AnalysisPhasePlot is not null,
            IsFirVerifyRunning,
            _operatorDelayCandidateTrust.IsTrustedCandidate,
            _operatorDelayCandidateTrust.PolarityKnown);
    }

    /// <summary>
    /// Shares its CanExecute predicate with the insert path; NotifyOperatorDelayLockUiChanged
    /// re-queries both commands together.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperatorInsertDelay))]
    private void LockOperatorDelay()
    {
        InsertOperatorDelayCore();
    }

    internal void ClearOperatorMeasuredDelayLock()
    {
        // Does nothing when there is no lock, so the refresh and notify calls below run only on a
        // real change.
        if (_operatorMeasuredDelayLockTrust == MeasuredDelayLockTrust.None)
            return;

        // All three lock fields are reset together. Setting NaN makes the finite-value checks
        // elsewhere fall back to the sweep's own delay.
        _operatorMeasuredDelayLockTrust = MeasuredDelayLockTrust.None;
        _operatorLockedDelayMs = double.NaN;
        _operatorDelayInsertSource = DelayInsertSource.None;
        // The delay finder is refreshed before the UI notifications, so the properties raised
        // afterwards read the cleared state.
        RefreshDelayFinderFromMeasurement();
        NotifyOperatorDelayLockUiChanged();
    }

    /// <summary>
    /// Called when the effective delay changes. It drops every cached result built on the old
    /// delay, then rebuilds the phase chart and re-derives the status, diagnostics and workflow
    /// steps.
    /// </summary>
    internal void InvalidateDelayDependentWorkflow(bool deferChartRebuild = false)
    {
        // These clears run before the chart rebuild and the step refresh, so neither of those sees
        // a Fine Phase view, FIR preview, verify session or plan cache from the old delay.
        ClearFinePhaseViewState();
        ClearAutoFirPreviewOverlay();
        ClearFirVerifySession();
        InvalidatePhaseZeroFirPlanCache();

        if (_lastSweepMeasurementResult is not null)
        {
            RefreshPhaseDisplayLabel(_lastSweepMeasurementResult);
            if (deferChartRebuild)
            {
                // In the deferred case the rebuild is queued at Background priority, and the
                // lambda reads _lastSweepMeasurementResult when it runs, not when it is queued. If
                // Application.Current is null, the rebuild is skipped.
                Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                    RunPhaseOnlyDisplayUpdate(
                        () => AnalysisPhasePlot = BuildPolarityPhasePlot(_lastSweepMeasurementResult),
                        "InvalidateDelayDependentWorkflow(deferred)"));
            }
            else
            {
                RunPhaseOnlyDisplayUpdate(
                    () => AnalysisPhasePlot = BuildPolarityPhasePlot(_lastSweepMeasurementResult),
                    "InvalidateDelayDependentWorkflow");
            }
        }

        // The status is refreshed before the diagnostics and the steps, because the step builder
        // reads the gate input derived from the same lock and trust fields.
        RefreshOperatorDelayStatus();
        RefreshOperatorDelayCandidateDiagnostics();
        RefreshOperatorWorkflowSteps();
        NotifyOperatorAutoToolsStateChanged();
        RefreshDelayFinderFromMeasurement();
        RequestPhaseToolsUiRefresh(immediate: true);
    }

    /// <summary>
    /// Raises every delay-lock-dependent property and makes the three delay commands re-evaluate
    /// CanExecute; call it after any change to the lock fields.
    /// </summary>
    internal void NotifyOperatorDelayLockUiChanged()
    {
        OnPropertyChanged(nameof(OperatorMeasuredDelayLockTrust));
        OnPropertyChanged(nameof(OperatorDelayInsertSource));
        OnPropertyChanged(nameof(CanOperatorLockDelay));
        OnPropertyChanged(nameof(OperatorLockDelayButtonText));
        OnPropertyChanged(nameof(OperatorLockDelayTooltip));
        OnPropertyChanged(nameof(OperatorAutoToolsFinePhaseTooltip));
        LockOperatorDelayCommand.NotifyCanExecuteChanged();
        InsertOperatorDelayCommand.NotifyCanExecuteChanged();
        FindOperatorDelayCommand.NotifyCanExecuteChanged();
        NotifyDelayFinderUiChanged();
    }

    /// <summary>Signal / phase-visibility explainers (Operator Compact — no legacy mini-toolbar panels).</summary>
    public string OperatorExcitationSignalHint
    {
        get
        {
            // The comparison ignores case, and every signal type other than "Sweep" falls into the
            // pink-noise hint.
            if (!string.Equals(SelectedSignalType, "Sweep", System.StringComparison.OrdinalIgnoreCase))
                return BuildPinkNoiseExcitationHint();

            return "Log sweep — TF phase + delay + FIR (khuyên dùng với Smaart ASIO). Fixed calibrated playback level — not a realtime fader.";
        }
    }

    private string BuildPinkNoiseExcitationHint()
    {
        // Plain pink noise and the noise TF mode get different hints; IsNoiseTfOperatorMode picks
        // between them.
        if (!IsNoiseTfOperatorMode())
            return "Pink noise — RTA magnitude. Chạy đến khi bấm Dừng / G. V = làm mới đáp tuyến.";

        return "Pink Noise TF — Mag / Phase / Coherence. Chạy đến khi Dừng / G. V = làm mới đáp tuyến (Smaart).";
    }

    public string OperatorPhaseVisibilityHint
    {
        get
        {
            // Non-sweep types with TF mode get a phase view hint; without TF mode they get a
            // notice that phase is unavailable.
            if (!string.Equals(SelectedSignalType, "Sweep", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!IsNoiseTfOperatorMode())
                    return "Phase chỉ có khi Excitation = Sweep hoặc Pink Noise TF.";

                return "View: Magnitude + Phase — phase Noise TF phía trên.";
            }

            // A selected sweep without a completed phase result tells the user to measure first.
            if (!IsSweepPhaseDisplayAvailable)
                return "Đo Sweep xong để xem phase chart phía trên.";

            return "View: Magnitude + Phase — phase chart phía trên.";
        }
    }

    /// <summary>
    /// Shown in every operator session regardless of signal type; the text itself varies.
    /// </summary>
    public bool ShowOperatorPhaseVisibilityHint => IsOperatorMode;

    public string OperatorExcitationSignalDisplayLine
    {
        get
        {
            if (!string.Equals(SelectedSignalType, "Sweep", System.StringComparison.OrdinalIgnoreCase))
                return "Signal: Pink noise";

            return "Signal: Sweep";
        }
    }

    /// <summary>
    /// Raises all signal-derived text properties together, so a signal-type change refreshes the
    /// hint, display line and phase hint at once.
    /// </summary>
    private void NotifyOperatorExcitationSignalUi()
    {
        OnPropertyChanged(nameof(OperatorExcitationSignalHint));
        OnPropertyChanged(nameof(OperatorExcitationSignalDisplayLine));
        OnPropertyChanged(nameof(OperatorPhaseVisibilityHint));
        OnPropertyChanged(nameof(ShowOperatorPhaseVisibilityHint));
        NotifyPrecisionSweepLevelUi();
    }

    /// <summary>
    /// Three cases. For Sweep, "Magnitude only" is upgraded to phase, and any other mode is left as
    /// it is. For noise TF, Magnitude + Phase is forced. For plain pink noise, Magnitude only is
    /// forced. Any other signal type changes nothing and skips the layout refresh. Mode strings are
    /// compared case-sensitively, while the signal type is compared ignoring case.
    /// </summary>
    internal void ApplyExcitationSignalViewDefaults()
    {
        if (string.Equals(SelectedSignalType, "Sweep", System.StringComparison.OrdinalIgnoreCase))
        {
            // Operator precision — sweep shows magnitude + phase when available.
            if (string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude only", System.StringComparison.Ordinal))
            {
                // The flag marks the mode and ShowSweepPhase writes as coming from this method.
                // The finally block clears it even if a setter throws.
                _applyingSweepMagnitudePhaseDisplayMode = true;
                try
                {
                    SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
                    ShowSweepPhase = true;
                }
                finally
                {
                    _applyingSweepMagnitudePhaseDisplayMode = false;
                }
            }

            // In the sweep and TF branches the layout is refreshed even when the mode was already
            // correct. The pink-noise branch refreshes only when it actually changed the mode.
            RefreshAnalysisChartLayout();
            return;
        }

        if (IsNoiseTfOperatorMode())
        {
            if (!string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude + Phase", System.StringComparison.Ordinal))
            {
                _applyingSweepMagnitudePhaseDisplayMode = true;
                try
                {
                    SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
                    ShowSweepPhase = true;
                }
                finally
                {
                    _applyingSweepMagnitudePhaseDisplayMode = false;
                }
            }

            RefreshAnalysisChartLayout();
            return;
        }

        if (IsPinkNoiseSignalType(SelectedSignalType) &&
            !string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude only", System.StringComparison.Ordinal))
        {
            _applyingSweepMagnitudePhaseDisplayMode = true;
            try
            {
                SelectedSweepMagnitudePhaseDisplayMode = "Magnitude only";
                ShowSweepPhase = false;
            }
            finally
            {
                _applyingSweepMagnitudePhaseDisplayMode = false;
            }

            RefreshAnalysisChartLayout();
        }
    }

    public bool ShowOperatorFinePhaseStatusLine =>
        IsOperatorMode && HasActiveFinePreview && !string.IsNullOrWhiteSpace(OperatorFinePhaseStatusLine);

    /// <summary>
    /// Operator mode is simply the negation of Technician mode; no third state exists.
    /// </summary>
    public bool IsOperatorMode => !IsTechnicianMode;

    /// <summary>
    /// The override decision is delegated with four flags; the delay finder advanced flag among
    /// them is set by the enable and disable paths below.
    /// </summary>
    public bool IsTechnicianDelayOverrideAllowed =>
        TechnicianDelayOverridePolicy.IsAllowed(
            IsTechnicianMode,
            IsTechnicianToolsActive,
            IsAdvancedSetupOpen,
            IsDelayFinderAdvancedOpen);

    public string OperatorModeBadgeText => IsTechnicianMode ? "Technician Mode" : "Operator Mode";

    public string TechnicianToolsTopBarText => IsTechnicianMode ? "Technician Active" : "Technician Tools";

    public bool ShowTechnicianAdvancedControls => IsTechnicianMode;

    /// <summary>
    /// Always false, so the mini-toolbar stays hidden in every mode.
    /// </summary>
    public bool ShowOperatorMiniToolbar => false;

    public bool ShowTechnicianMiniToolbarAutoPhase => IsTechnicianMode;

    public IReadOnlyList<SmartFirWorkflowStep> OperatorWorkflowSteps => _operatorWorkflowSteps;

    [RelayCommand]
    private void OpenTechnicianTools()
    {
        ToggleTechnicianTools();
    }

    [RelayCommand]
    private void ToggleTechnicianTools()
    {
        // The clean operator UI ignores the toggle silently, with no prompt and no toast.
        if (UseCleanOperatorUi)
        {
            return;
        }

        if (IsTechnicianMode)
        {
            // Leaving Technician mode needs a Yes; any other answer keeps the current mode.
            if (System.Windows.MessageBox.Show(
                    "Return to Operator Safe mode?\n\nForce Lab Insert will be hidden in Delay Finder.",
                    "Technician Active",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.Yes)
                return;

            DisableTechnicianOverride();
            PushToast("Operator Safe mode restored.");
            return;
        }

        if (System.Windows.MessageBox.Show(
                "Advanced tools are for technician use only.\n\nEnable Technician Mode?",
                "Technician Tools",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.Yes)
        {
            // A declined enable only updates the delay finder's "override not enabled" line; the
            // mode flags stay unchanged.
            NotifyTechnicianToolsDeclined();
            return;
        }

        EnableTechnicianOverrideFromTopBar();
        PushToast("Technician Mode enabled — full Advanced Setup available.");
    }

    /// <summary>
    /// Sets the tools, mode and advanced-setup flags together. The delay finder's advanced pane is
    /// opened only if the finder is already open.
    /// </summary>
    internal void EnableTechnicianOverrideFromTopBar()
    {
        IsTechnicianToolsActive = true;
        IsTechnicianMode = true;
        IsAdvancedSetupOpen = true;
        if (IsOperatorDelayFinderOpen)
            IsDelayFinderAdvancedOpen = true;
        NotifyOperatorInspectorLayoutChanged();
        RefreshUiPanelActiveFlags();
        RefreshOperatorCompactIoDisplay();
        RefreshTechnicianDelayOverrideUi();
        NotifyForceLabInsertUi();
    }

    /// <summary>
    /// Mirrors the enable path flag for flag. It also restores the operator inspector layout
    /// defaults before notifying, so the notified layout is the reset one.
    /// </summary>
    internal void DisableTechnicianOverride()
    {
        IsTechnicianMode = false;
        IsTechnicianToolsActive = false;
        IsAdvancedSetupOpen = false;
        if (IsOperatorDelayFinderOpen)
            IsDelayFinderAdvancedOpen = false;
        ApplyOperatorInspectorLayoutDefaults();
        NotifyOperatorInspectorLayoutChanged();
        RefreshUiPanelActiveFlags();
        RefreshOperatorCompactIoDisplay();
        RefreshTechnicianDelayOverrideUi();
        NotifyForceLabInsertUi();
    }

    private void NotifyTechnicianToolsDeclined()
    {
        // Without an open delay finder there is no line to update.
        if (!IsOperatorDelayFinderOpen)
            return;

        OnPropertyChanged(nameof(ShowDelayFinderTechnicianOverrideNotEnabledLine));
        OnPropertyChanged(nameof(DelayFinderTechnicianOverrideNotEnabledLine));
        NotifyForceLabInsertUi();
    }

    [RelayCommand]
    private void OperatorFixIo()
    {
        // Opens Advanced Setup only when it is closed, so repeated presses do not toggle it shut.
        if (!IsAdvancedSetupOpen)
            OpenAdvancedSetupCommand.Execute(null);

        RequestRefreshAudioDevices(false);
        RefreshOperatorCompactIoDisplay();
        // OperatorNeedsIoSetup is read after the device and display refresh above, so the toast
        // reflects the updated I/O state.
        PushToast(OperatorNeedsIoSetup
            ? "Fix I/O — select driver, routing, then Restart & Apply ASIO if needed."
            : "I/O ready — run Measure to continue.");
    }

    [RelayCommand]
    private void OperatorOpenTechnicianDetails()
    {
        OpenTechnicianToolsCommand.Execute(null);
    }

    [RelayCommand]
    private async Task OperatorMeasureAsync()
    {
        // Checks MeasureCommand's predicate, then awaits MeasureAsync directly. When measuring is
        // not allowed, the command does nothing and shows no message.
        if (MeasureCommand.CanExecute(null))
            await MeasureAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAutoPhase))]
    private async Task OperatorFinePhaseAsync()
    {
        await RunFinePhaseAsync();
    }

    [RelayCommand]
    private async Task OperatorAutoFirPhaseAsync()
    {
        await RunOperatorAutoFirWorkflowAsync();
    }

    internal void RefreshOperatorFinePhaseStatus(
        double delayCorrectionMs,
        double residualRmsBeforeDeg,
        double residualRmsAfterDeg)
    {
        // In Technician mode the status line is left as it was.
        if (!IsOperatorMode)
        {
            return;
        }

        OperatorFinePhaseStatusLine = OperatorFinePhaseStatusHelper.FormatReadyLine(
            delayCorrectionMs,
            residualRmsBeforeDeg,
            residualRmsAfterDeg);
        OnPropertyChanged(nameof(ShowOperatorFinePhaseStatusLine));
    }

    internal void ClearOperatorFinePhaseStatus()
    {
        // Clearing the text also re-raises the visibility flag, which depends on the line being
        // non-blank.
        OperatorFinePhaseStatusLine = string.Empty;
        OnPropertyChanged(nameof(ShowOperatorFinePhaseStatusLine));
    }

    internal void RefreshOperatorDelayStatus()
    {
        // In Technician mode this method does nothing, so the operator status line keeps its last
        // value.
        if (IsTechnicianMode)
        {
            return;
        }

        // A finite locked delay wins over every sweep-derived path, and its text comes from the
        // lock policy.
        if (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None &&
            double.IsFinite(_operatorLockedDelayMs))
        {
            OperatorDelayStatusLine = MeasuredDelayLockPolicy.FormatStatusLine(
                _operatorMeasuredDelayLockTrust,
                _operatorLockedDelayMs);
            return;
        }

        var sweep = _lastSweepMeasurementResult;
        if (sweep is null)
        {
            OperatorDelayStatusLine = "Delay: —";
            return;
        }

        // Candidate trust is recomputed here because the check just below reads the field this
        // call fills.
        RefreshOperatorDelayCandidateDiagnostics();

        if (!_operatorDelayCandidateTrust.IsTrustedCandidate)
        {
            OperatorDelayStatusLine = "Delay: Provisional — no trusted candidate";
            return;
        }

        // The level passes if the reference mic level is OK or a capture snapshot exists. The same
        // value is also passed as the reference-path flag.
        var levelOk = PhaseRegionTrustValidator.IsRefMicLevelOk(sweep) || HasLastSweepCaptureSnapshot;
        var referencePathUsable = levelOk;
        // Missing external TF metrics count as no gate dynamics.
        var gateDynamics = _lastExternalTfMetrics?.GateDynamicsSuspected == true;
        // Excellent and Good count as trusted. A missing trust result counts as untrusted.
        var regionTrusted = _phaseRegionTrust?.Quality is PhaseRegionQuality.Excellent
            or PhaseRegionQuality.Good;
        // Smart-lock state, the rolling delay history and region trust are passed together so the
        // coordinator can weigh the current sweep delay against earlier samples and any smart
        // lock.
        var decision = OperatorAutoDelayCoordinator.Evaluate(
            sweep.TotalMeasuredDelayMs,
            sweep.AlignmentCorrelation,
            levelOk,
            referencePathUsable,
            gateDynamics,
            smartLockActive: IsSmartDelayLockActive,
            smartLockDelayMs: SmartDelayLockState.LockedDelayMs,
            smartLockProvisional: SmartDelayLockState.IsProvisional,
            delayHistory: _smartDelaySampleHistory,
            regionTrusted: regionTrusted);
        OperatorDelayStatusLine = decision.DisplayLine;
    }

    internal void RefreshOperatorWorkflowSteps()
    {
        var report = _autoFirPreviewSafety?.FirEffectReport;
        var multi = _firVerifySession?.LastMultiPassResult;
        // The gate input is built here only to reuse its lock-trust value, so "delay locked" means
        // the same thing in the steps and in the Fine Phase gate.
        var gate = BuildFinePhaseDelayGateInput();

        _operatorWorkflowSteps = OperatorFirWorkflowStepsBuilder.Build(
            new OperatorFirWorkflowStepsBuilder.OperatorFirWorkflowInput(
                LastSweepValid,
                IsMeasuring,
                FinePhaseDelayGateHelper.IsDelayLockedForFinePhase(gate.MeasuredLockTrust),
                _phaseRegionBounds is { IsValid: true },
                OperatorRegionUnstableWarning,
                IsFinePhaseTrusted,
                AutoFirPreviewActive,
                report is not null &&
                    FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(report),
                _firVerifySession is not null,
                multi is not null,
                multi?.Status == FirVerifyMultiPassStatus.FirWorking));

        // The step list is replaced, not edited in place, so only this notification tells the view
        // it changed.
        OnPropertyChanged(nameof(OperatorWorkflowSteps));
        RefreshOperatorCleanUi();
    }

    internal void TryOperatorAutoDelayLockAfterMeasure()
    {
        // Skips Technician mode, a missing sweep, or an existing measured lock; a measured lock is
        // never replaced here.
        if (IsTechnicianMode)
            return;

        if (_lastSweepMeasurementResult is not { } sweep)
            return;

        if (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None)
            return;

        // The history keeps at most 12 samples. Adding a 13th removes the oldest, so the count
        // stays at 12.
        _smartDelaySampleHistory.Add(sweep.TotalMeasuredDelayMs);
        if (_smartDelaySampleHistory.Count > 12)
            _smartDelaySampleHistory.RemoveAt(0);

        // When correlation already passes the strength threshold, no smart-lock evaluation runs;
        // only the status is refreshed. The sample was still added to the history above.
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(
                sweep.AlignmentCorrelation,
                AdvisorCorrGoodThreshold))
        {
            RefreshOperatorDelayStatus();
            return;
        }

        // Without region trust input, no smart lock can be evaluated, and only the status is
        // refreshed.
        if (!TryBuildPhaseRegionTrustInput(
                out var regionTrustInput,
                out var sweepRegionTrust))
        {
            RefreshOperatorDelayStatus();
            return;
        }
        var lockEval = SmartDelayLockEvaluator.EvaluateForOperator(
            _smartDelaySampleHistory,
            sweep.TotalMeasuredDelayMs,
            regionTrustInput,
            sweepRegionTrust);

        // The smart-lock state is replaced only when a lock is possible; otherwise the earlier
        // state stays. This path never sets the measured delay lock fields.
        if (lockEval.CanLock)
        {
            _smartDelayLockState = new SmartDelayLockState
            {
                IsActive = true,
                LockedDelayMs = lockEval.LockedDelayMs,
                IsProvisional = lockEval.IsProvisional,
                LockedAtUtc = DateTimeOffset.UtcNow
            };
        }

        RefreshOperatorDelayStatus();
        RequestPhaseToolsUiRefresh(immediate: true);
    }

    internal async Task RunOperatorAutoFirWorkflowAsync()
    {
        // Returns before the scope and the busy flag, so a busy call leaves the other workflow's
        // state untouched.
        if (IsExternalPhaseToolsBusy)
            return;

        // The scope is disposed when the method ends, after the finally block has already cleared
        // the busy flag.
        using var workflowScope = BeginOperatorAutoFirWorkflowScope();
        try
        {
            // The busy tag "OperatorAutoFir" must match the one cleared in finally.
            SetPhaseToolsBusy(true, "Auto FIR Phase…", "OperatorAutoFir");

            if (!LastSweepValid || _lastSweepMeasurementResult is null)
            {
                var missingReferenceMessage = IsPinkNoiseSignalType(SelectedSignalType)
                    ? "Fine Phase/FIR requires a valid Sweep measurement with phase/delay. Pink Noise only provides RTA magnitude."
                    : "Measure first.";
                PushToast(missingReferenceMessage);
                StatusMessage = missingReferenceMessage;
                return;
            }

            // An untrusted Fine Phase is run here first, but only if the gate allows it, and trust
            // is checked again afterwards, so FIR work never starts on an untrusted result.
            if (!IsFinePhaseTrusted)
            {
                if (!FinePhaseDelayGateHelper.CanRunFinePhase(BuildFinePhaseDelayGateInput()))
                {
                    var blocked = !LastSweepValid && IsPinkNoiseSignalType(SelectedSignalType)
                        ? "Fine Phase/FIR requires a valid Sweep measurement with phase/delay. Pink Noise only provides RTA magnitude."
                        : FinePhaseDelayGateHelper.BuildBlockedMessage(BuildFinePhaseDelayGateInput());
                    PushToast(blocked);
                    StatusMessage = blocked;
                    return;
                }

                await RunFinePhaseAsync();
                if (!IsFinePhaseTrusted)
                {
                    PushToast("Fine Phase must pass before Auto FIR Phase.");
                    // The status shows the warning line, or the header line when no warning text
                    // exists.
                    StatusMessage = string.IsNullOrWhiteSpace(FinePhaseWarningLine)
                        ? FinePhaseHeaderLine
                        : FinePhaseWarningLine;
                    return;
                }
            }

            if (_phaseRegionBounds is not { IsValid: true })
            {
                PushToast("Select a correction region.");
                StatusMessage = "Select a correction region.";
                return;
            }

            // Region analysis runs before and after the auto lock attempt, so the second pass sees
            // any smart-lock state that the attempt set.
            ApplyDefaultAutoFirExportSettings();
            await RunPhaseRegionAnalysisAsync();
            TryOperatorAutoDelayLockAfterMeasure();
            await RunPhaseRegionAnalysisAsync();

            // A failed trust build or a lost region ends the workflow here with no toast from this
            // method.
            if (!TryBuildAutoFirTrust(out _) ||
                _phaseRegionBounds is not { IsValid: true } region)
            {
                return;
            }

            if (!TrySelectOperatorAutoTaps(region, out var tapSelection))
            {
                return;
            }

            // The tap count index is set before the preview runs, so the preview uses the selected
            // tap count.
            PhaseFirTapCountIndex = tapSelection.TapCountIndex;
            OperatorFirOutcomeLine = MapOperatorOutcome(tapSelection);

            RunAutoFirPreviewOnly();
            RefreshOperatorFirSummary();
            RefreshOperatorWorkflowSteps();
            RefreshSmartFirAssistant();
        }
        finally
        {
            SetPhaseToolsBusy(false, null, "OperatorAutoFir");
            RequestPhaseToolsUiRefresh(immediate: true);
        }
    }

    private bool EnsureOperatorRegionForWorkflow()
    {
        // An existing valid region is always kept. If it is unstable in Operator mode, only a
        // warning flag and a toast are raised.
        if (_phaseRegionBounds is { IsValid: true })
        {
            if (IsOperatorMode && IsRegionUnstableForOperator(_phaseRegionBounds))
            {
                OperatorRegionUnstableWarning = true;
                PushToast("Selected region is unstable. Consider Use Auto Region from Smart FIR Assistant.");
            }

            return true;
        }

        var sweep = _lastSweepMeasurementResult;
        if (sweep is null)
            return false;

        // The smart selector is tried first. The coherence picker, limited to 300–2000 Hz, is used
        // only if the selector fails or returns no valid bounds.
        var selected = SmartFirRegionSelector.Select(BuildSmartLabRegionSelectorInput(sweep));
        if (selected?.Success == true && selected.Bounds is { IsValid: true } autoRegion)
        {
            SetPhaseRegionBoundsOnly(autoRegion);
            // The inputs are rounded to whole hertz with invariant culture, for example 312.6
            // becomes "313", so the text boxes are the same in every locale.
            PhaseRegionLowHzInput = autoRegion.LowHz.ToString("0", CultureInfo.InvariantCulture);
            PhaseRegionHighHzInput = autoRegion.HighHz.ToString("0", CultureInfo.InvariantCulture);
            OperatorRegionUnstableWarning = false;
            PushToast($"Auto region: {autoRegion.LowHz:0} Hz → {autoRegion.HighHz:0} Hz");
            RequestPhaseToolsUiRefresh();
            return true;
        }

        var picked = Services.Analysis.PhaseRegionAutoPicker.TryFindBestCoherenceRegion(
            sweep.FrequenciesHz,
            sweep.MagnitudeCoherenceGamma2,
            300.0,
            2000.0);
        if (picked is null)
        {
            PushToast("No stable region found — right-drag on phase chart to select.");
            return false;
        }

        SetPhaseRegionBoundsOnly(picked);
        PhaseRegionLowHzInput = picked.LowHz.ToString("0", CultureInfo.InvariantCulture);
        PhaseRegionHighHzInput = picked.HighHz.ToString("0", CultureInfo.InvariantCulture);
        OperatorRegionUnstableWarning = false;
        PushToast($"Auto region: {picked.LowHz:0} Hz → {picked.HighHz:0} Hz");
        RequestPhaseToolsUiRefresh();
        return true;
    }

    private bool IsRegionUnstableForOperator(PhaseRegionBounds bounds)
    {
        // When trust cannot be built, the region counts as unstable.
        if (!TryBuildPhaseRegionTrust(out var trust))
            return true;

        return trust.Quality == PhaseRegionQuality.Untrusted;
    }

    /// <summary>
    /// Probes 512, 1024 and 2048-tap FIR plans against the region and lets the selector choose
    /// among the resulting effect reports; a probe that fails to build leaves its report null.
    /// </summary>
    private bool TrySelectOperatorAutoTaps(
        PhaseRegionBounds region,
        out Models.OperatorAutoTapSelection tapSelection,
        bool forTalreLinExport = false,
        bool allowAdvanced1024 = false)
    {
        tapSelection = new Models.OperatorAutoTapSelection();
        var sweep = _lastSweepMeasurementResult;
        if (sweep is null)
            return false;

        var (delayMs, hasDelay, delaySource) = ResolvePhaseZeroFirDelayForPlan(sweep);
        // A sample rate of zero or below, or NaN, falls back to 48,000 Hz.
        var sampleRateHz = sweep.SampleRate > 0.0 ? sweep.SampleRate : 48_000.0;

        ExportedFirEffectReport? effect512 = null;
        ExportedFirEffectReport? effect1024 = null;
        ExportedFirEffectReport? effect2048 = null;

        if (TryBuildPlanForTapProbe(sweep, region, 512, sampleRateHz, delayMs, hasDelay, delaySource, out var plan512, allow2048: false))
            effect512 = AnalyzePlanEffect(plan512);

        // The 1024-tap probe is skipped only for the TalreLin export when advanced 1024 taps are
        // not allowed.
        if (!forTalreLinExport || allowAdvanced1024)
        {
            if (TryBuildPlanForTapProbe(sweep, region, 1024, sampleRateHz, delayMs, hasDelay, delaySource, out var plan1024, allow2048: false))
                effect1024 = AnalyzePlanEffect(plan1024);
        }

        // The 2048-tap probe runs only in Technician mode outside the export path, and it is the
        // only probe that passes allow2048: true.
        if (!forTalreLinExport && IsTechnicianMode)
        {
            if (TryBuildPlanForTapProbe(sweep, region, 2048, sampleRateHz, delayMs, hasDelay, delaySource, out var plan2048, allow2048: true))
                effect2048 = AnalyzePlanEffect(plan2048);
        }

        // The export path fills tapSelection through its out parameter, and the normal path
        // assigns the returned value. In both cases the method returns true whenever a sweep
        // exists, even if all three reports are null.
        if (forTalreLinExport)
        {
            OperatorAutoTapSelector.SelectForDalvevoLabExport(
                effect512,
                effect1024,
                effect2048,
                region.LowHz,
                allowAdvanced1024,
                out tapSelection);
        }
        else
        {
            tapSelection = OperatorAutoTapSelector.SelectFromEffects(
                effect512,
                effect1024,
                effect2048,
                IsTechnicianMode,
                region.LowHz);
        }

        return true;
    }
}
