/*
 * Computes a Smart FIR recommendation from a snapshot of the view model's measurement, phase and
 * FIR-verify state. It exposes flags that control the assistant's checklist and action buttons.
 * RefreshSmartFirAssistant is the single place where the recommendation is replaced and where its
 * dependent properties and commands are re-notified. The acknowledgement flag feeds both the
 * engine input and the checklist visibility, so every change to that flag is followed by a
 * refresh. A recommended action runs by delegating to the existing command for that step, after a
 * guard check.
 */
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Returns the cached recommendation, which changes only when RefreshSmartFirAssistant runs.
    /// </summary>
    public SmartFirRecommendation SmartFir => _smartFirRecommendation;

    /// <summary>
    /// Shown only while an exported FIR is waiting for the DALVEVO import and the user has not yet
    /// acknowledged that import.
    /// </summary>
    public bool ShowSmartFirDalvevoChecklist =>
        _smartFirRecommendation.State == SmartFirWorkflowState.ExportedWaitingForDalvevo
        && !_smartFirDalvevoImportAcknowledged;

    /// <summary>
    /// Needs an active FIR verify session. The command goes disabled once acknowledged, until
    /// ResetSmartFirDalvevoImportAcknowledgement clears the flag.
    /// </summary>
    public bool CanAcknowledgeDalvevoImport => _firVerifySession != null && !_smartFirDalvevoImportAcknowledged;

    /// <summary>
    /// Both CanExecute sources return false, so the generated primary and secondary action commands
    /// report that they cannot execute.
    /// </summary>
    public bool CanExecuteSmartFirPrimaryAction => false;

    public bool CanExecuteSmartFirSecondaryAction => false;

    /// <summary>
    /// A button is shown only when its action is not None and its label has text that is not
    /// whitespace. The same rule applies to the secondary action below.
    /// </summary>
    public bool ShowSmartFirPrimaryAction =>
        _smartFirRecommendation.PrimaryAction != SmartFirPrimaryAction.None
        && !string.IsNullOrWhiteSpace(_smartFirRecommendation.PrimaryActionLabel);

    public bool ShowSmartFirSecondaryAction =>
        _smartFirRecommendation.SecondaryAction != SmartFirPrimaryAction.None
        && !string.IsNullOrWhiteSpace(_smartFirRecommendation.SecondaryActionLabel);

    internal void RefreshSmartFirAssistant()
    {
        // The engine gets the current flags plus the cached analysis, FIR plan, preview and verify
        // results. A value read here is only seen by the engine after the next refresh.
        _smartFirRecommendation = SmartFirRecommendationEngine.Evaluate(
            new SmartFirRecommendationEngine.Input(
                LastSweepValid,
                _phaseRegionBounds is { IsValid: true },
                IsMeasuring,
                IsPhaseToolsBusy,
                IsFirVerifyRunning,
                AutoFirPreviewActive,
                HasActiveFinePreview,
                _smartFirDalvevoImportAcknowledged,
                MeasuredDelayLockPolicy.IsOfficialTrusted(_operatorMeasuredDelayLockTrust),
                PhaseToolsUi.ModeLine,
                _phaseRegionTrust,
                _phaseRegionAnalysis,
                _phaseRegionBounds,
                _lastSweepMeasurementResult,
                _cachedPhaseZeroFirPlan,
                _autoFirPreviewSafety,
                _autoFirPreviewQualityReport,
                _firVerifySession,
                _firVerifySession?.LastMultiPassResult,
                _verifiedAfterPhase,
                IsOperatorMode,
                OperatorWorkflowSteps));
        // The recommendation has been replaced, so every property that reads it is re-raised. The
        // command CanExecute states are then re-queried.
        OnPropertyChanged(nameof(SmartFir));
        OnPropertyChanged(nameof(ShowSmartFirDalvevoChecklist));
        OnPropertyChanged(nameof(ShowSmartFirPrimaryAction));
        OnPropertyChanged(nameof(ShowSmartFirSecondaryAction));
        AcknowledgeDalvevoImportCommand.NotifyCanExecuteChanged();
        SmartFirPrimaryActionCommand.NotifyCanExecuteChanged();
        SmartFirSecondaryActionCommand.NotifyCanExecuteChanged();
        // The operator status runs last so it sees the new recommendation.
        RefreshOperatorSmartStatus();
    }

    internal void ResetSmartFirDalvevoImportAcknowledgement()
    {
        // Clearing the flag shows the checklist again while an export is waiting. It also
        // re-enables the acknowledge command when a verify session exists.
        _smartFirDalvevoImportAcknowledged = false;
        RefreshSmartFirAssistant();
    }

    [RelayCommand(CanExecute = nameof(CanAcknowledgeDalvevoImport))]
    private void AcknowledgeDalvevoImport()
    {
        // Setting the flag hides the DALVEVO checklist and disables this command.
        // NotifyFirVerifyStateChanged then lets the Verify FIR state update.
        _smartFirDalvevoImportAcknowledged = true;
        // The toast is raised before the verify state and the assistant are refreshed.
        PushToast("DALVEVO import acknowledged — Verify FIR is now enabled.");
        NotifyFirVerifyStateChanged();
        RefreshSmartFirAssistant();
    }

    [RelayCommand(CanExecute = nameof(CanExecuteSmartFirPrimaryAction))]
    private async Task SmartFirPrimaryActionAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the commands and
        // properties touched afterwards depend on.
        await ExecuteSmartFirActionAsync(_smartFirRecommendation.PrimaryAction).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanExecuteSmartFirSecondaryAction))]
    private async Task SmartFirSecondaryActionAsync()
    {
        await ExecuteSmartFirActionAsync(_smartFirRecommendation.SecondaryAction).ConfigureAwait(true);
    }

    private async Task ExecuteSmartFirActionAsync(SmartFirPrimaryAction action)
    {
        // If the guard refuses, no action runs at all.
        if (!GuardBetaFir($"SmartFir:{action}"))
        {
            return;
        }

        switch (action)
        {
            case SmartFirPrimaryAction.Measure:
                // Each case first checks the target command's CanExecute, so an action that is
                // currently unavailable does nothing, with no message.
                if (MeasureCommand.CanExecute(null))
                {
                    await MeasureAsync().ConfigureAwait(true);
                }

                break;
            case SmartFirPrimaryAction.FinePhase:
                // Fine phase tries the operator left-auto-tools command first and then the
                // operator fine phase. It uses AutoPhase outside operator mode, or when neither
                // operator command can run.
                if (IsOperatorMode && LeftAutoToolsFinePhaseCommand.CanExecute(null))
                {
                    await LeftAutoToolsFinePhaseAsync().ConfigureAwait(true);
                }
                else if (IsOperatorMode && OperatorFinePhaseCommand.CanExecute(null))
                {
                    await OperatorFinePhaseAsync().ConfigureAwait(true);
                }
                else if (AutoPhaseCommand.CanExecute(null))
                {
                    await AutoPhaseAsync().ConfigureAwait(true);
                }

                break;
            case SmartFirPrimaryAction.AutoFir:
                if (AutoFirPhaseCommand.CanExecute(null))
                {
                    await AutoFirPhaseAsync().ConfigureAwait(true);
                }

                break;
            case SmartFirPrimaryAction.RetryStrongerFir:
                if (RetryStrongerFirCommand.CanExecute(null))
                {
                    // This step is synchronous and is not awaited.
                    RetryStrongerFir();
                }

                break;
            case SmartFirPrimaryAction.ExportFir:
                if (ExportFirCorrectionCommand.CanExecute(null))
                {
                    // The export commands are started through their command objects rather than
                    // awaited.
                    ExportFirCorrectionCommand.Execute(null);
                }

                break;
            case SmartFirPrimaryAction.VerifyFir:
                if (VerifyFirCommand.CanExecute(null))
                {
                    await VerifyFirAsync().ConfigureAwait(true);
                }

                break;
            case SmartFirPrimaryAction.ExportVerifiedPack:
                if (ExportVerifiedPresetPackCommand.CanExecute(null))
                {
                    ExportVerifiedPresetPackCommand.Execute(null);
                }

                break;
            case SmartFirPrimaryAction.ApplyManualDelay:
                // Unlike the other cases, this runs without a CanExecute check first.
                ApplyFineDelayFromAutoFirAdvisorCommand.Execute(null);
                break;
            case SmartFirPrimaryAction.SelectRegion:
                // Region selection needs a gesture on the chart, so this case only shows a hint.
                PushToast("Right-drag on the phase chart to select a correction region.");
                break;
        }
    }

    /// <summary>
    /// Maps each action to its current enable state. Fine phase depends on operator mode. Region
    /// selection needs a valid sweep while no measurement is running. None and unknown values give
    /// false.
    /// </summary>
    private bool ResolveSmartFirPrimaryEnabled(SmartFirPrimaryAction action)
    {
        return action switch
        {
            SmartFirPrimaryAction.None => false,
            SmartFirPrimaryAction.Measure => CanMeasure(),
            SmartFirPrimaryAction.FinePhase => IsOperatorMode ? CanOperatorAutoToolsFinePhase : CanAutoPhase,
            SmartFirPrimaryAction.AutoFir => CanAutoFirPhase,
            SmartFirPrimaryAction.RetryStrongerFir => CanRetryStrongerFir,
            SmartFirPrimaryAction.ExportFir => CanExportFirCorrection,
            SmartFirPrimaryAction.VerifyFir => CanVerifyFir,
            SmartFirPrimaryAction.ExportVerifiedPack => CanExportVerifiedPresetPack,
            SmartFirPrimaryAction.ApplyManualDelay => CanApplyPhaseFine,
            SmartFirPrimaryAction.SelectRegion => LastSweepValid && !IsMeasuring,
            _ => false,
        };
    }

    [RelayCommand]
    private void ToggleSmartFirAssistantExpanded()
    {
        SmartFirAssistantExpanded = !SmartFirAssistantExpanded;
    }

    internal void NotifySmartFirAssistantChanged()
    {
        // Entry point for other parts of the view model; it only runs the full refresh.
        RefreshSmartFirAssistant();
    }
}
