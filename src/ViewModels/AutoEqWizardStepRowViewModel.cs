/*
 * Turns one measurement-step state into a read-only row for the wizard's step list. Each optional
 * text from the state is changed from null to an empty string. Each Show flag is worked out from
 * the step status together with whether its text has content. The five commands and the
 * accept-warning flags come from the caller instead of the state. The row derives from
 * ObservableObject, but every property is get-only and set once in the constructor, so no property
 * changes after the row is built.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public sealed class AutoEqWizardStepRowViewModel : ObservableObject
{
    /// <summary>
    /// The last two parameters are optional and default to hidden. With no arguments, the
    /// partial-candidate accept stays hidden and the live status line stays empty.
    /// </summary>
    public AutoEqWizardStepRowViewModel(
        AutoEqMeasurementStepState state,
        bool isCurrent,
        IRelayCommand measureCommand,
        IRelayCommand retakeCommand,
        IRelayCommand acceptWarningCommand,
        IRelayCommand viewSnapshotCommand,
        IRelayCommand acceptPartialCandidateCommand,
        bool canAcceptWarning,
        bool showAcceptWarning,
        bool showPartialCandidateAccept = false,
        string? captureLiveStatusLine = null)
    {
        Step = state.Step;
        DisplayName = state.DisplayName;
        Instruction = state.Instruction;
        StatusBadge = AutoEqWizardDisplayHelper.FormatStepStatusBadge(state.Status);
        StatusKind = AutoEqWizardDisplayHelper.MapStepStatusKind(state.Status);
        LockReason = state.LockReason ?? string.Empty;
        // A lock reason is kept in LockReason for any status but shows only while the step is
        // Locked. For example, Ready with a reason gives ShowLockReason false.
        ShowLockReason = state.Status == AutoEqStepStatus.Locked && !string.IsNullOrWhiteSpace(state.LockReason);
        PassSummary = state.PassSummary ?? string.Empty;
        // The pass summary does not depend on status: any non-blank summary is shown.
        ShowPassSummary = !string.IsNullOrWhiteSpace(state.PassSummary);
        WarningMessage = state.WarningMessage ?? string.Empty;
        // A warning shows only for the Warning status, even if the state carries
        // a message otherwise.
        ShowWarningMessage = !string.IsNullOrWhiteSpace(state.WarningMessage) &&
                             (state.Status == AutoEqStepStatus.Warning);
        MismatchDetail = state.MismatchDetail ?? string.Empty;
        ShowMismatchDetail = state.ShowMismatchDetail;
        // A null progress value becomes 0, so the progress bar starts empty.
        MeasureProgressPercent = state.MeasureProgressPercent ?? 0;
        // The Measuring status alone drives the progress bar, its caption, the live status line
        // and the blocking of Measure below.
        ShowMeasureProgress = state.Status == AutoEqStepStatus.Measuring;
        MeasureProgressCaption = ShowMeasureProgress
            ? "Capture progress (accepted seconds — not mic input level)"
            : string.Empty;
        CaptureLiveStatusLine = captureLiveStatusLine ?? string.Empty;
        // Both conditions are needed. A live line passed in while the step is not Measuring is
        // stored but hidden, and Measuring with a blank line shows nothing.
        ShowCaptureLiveStatus = ShowMeasureProgress && !string.IsNullOrWhiteSpace(CaptureLiveStatusLine);
        // Even when the state allows measuring, a row in Measuring gets CanMeasure false. For
        // example, CanMeasure true plus Measuring gives false. CanRetake is not gated this way.
        CanMeasure = state.CanMeasure && !ShowMeasureProgress;
        CanRetake = state.CanRetake;
        CanAcceptWarning = canAcceptWarning;
        ShowAcceptWarning = showAcceptWarning;
        IsCurrent = isCurrent;
        SnapshotCapturedAtText = state.SnapshotCapturedAtText ?? string.Empty;
        SnapshotAcceptedRequiredSecondsText = state.SnapshotAcceptedRequiredSecondsText ?? string.Empty;
        SnapshotPinkNoiseDetectedText = state.SnapshotPinkNoiseDetectedText ?? string.Empty;
        SnapshotFailReasonText = state.SnapshotFailReasonText ?? string.Empty;
        ShowFailDetail = state.ShowFailDetail;
        SnapshotAverageSecondsText = state.SnapshotAverageSecondsText ?? string.Empty;
        SnapshotSmoothing = state.SnapshotSmoothing ?? string.Empty;
        SnapshotRmsText = state.SnapshotRmsText ?? string.Empty;
        SnapshotPeakText = state.SnapshotPeakText ?? string.Empty;
        SnapshotStabilityText = state.SnapshotStabilityText ?? string.Empty;
        SnapshotFingerprintShort = state.SnapshotFingerprintShort ?? string.Empty;
        ShowSnapshotDetail = state.ShowSnapshotDetail;
        MeasureButtonText = state.MeasureButtonText;
        ShowPartialCandidateAccept = showPartialCandidateAccept;
        // Snapshot viewing depends only on whether a snapshot is stored. It is separate from
        // ShowSnapshotDetail.
        CanViewSnapshot = state.HasStoredSnapshot;
        MeasureCommand = measureCommand;
        RetakeCommand = retakeCommand;
        AcceptWarningCommand = acceptWarningCommand;
        ViewSnapshotCommand = viewSnapshotCommand;
        AcceptPartialCandidateCommand = acceptPartialCandidateCommand;
    }

    public AutoEqWizardStep Step { get; }
    public string DisplayName { get; }
    public string Instruction { get; }
    public string StatusBadge { get; }
    public OperatorStatusKind StatusKind { get; }
    public string LockReason { get; }
    public bool ShowLockReason { get; }
    public string PassSummary { get; }
    public bool ShowPassSummary { get; }
    public string WarningMessage { get; }
    public bool ShowWarningMessage { get; }
    public string MismatchDetail { get; }
    public bool ShowMismatchDetail { get; }
    public double MeasureProgressPercent { get; }
    public bool ShowMeasureProgress { get; }
    public string MeasureProgressCaption { get; }
    public string CaptureLiveStatusLine { get; }
    public bool ShowCaptureLiveStatus { get; }
    public bool CanMeasure { get; }
    public bool CanRetake { get; }
    public bool CanAcceptWarning { get; }
    public bool ShowAcceptWarning { get; }
    public bool IsCurrent { get; }
    public string SnapshotCapturedAtText { get; }
    public string SnapshotAcceptedRequiredSecondsText { get; }
    public string SnapshotPinkNoiseDetectedText { get; }
    public string SnapshotFailReasonText { get; }
    public bool ShowFailDetail { get; }
    public string MeasureButtonText { get; }
    public bool ShowPartialCandidateAccept { get; }
    public string SnapshotAverageSecondsText { get; }
    public string SnapshotSmoothing { get; }
    public string SnapshotRmsText { get; }
    public string SnapshotPeakText { get; }
    public string SnapshotStabilityText { get; }
    public string SnapshotFingerprintShort { get; }
    public bool ShowSnapshotDetail { get; }
    public bool CanViewSnapshot { get; }
    public IRelayCommand MeasureCommand { get; }
    public IRelayCommand RetakeCommand { get; }
    public IRelayCommand AcceptWarningCommand { get; }
    public IRelayCommand ViewSnapshotCommand { get; }
    public IRelayCommand AcceptPartialCandidateCommand { get; }
}
