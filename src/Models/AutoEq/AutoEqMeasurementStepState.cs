/*
 * Holds the display state of one Step 1 measurement row as init-only properties, so a new instance
 * is built for every change rather than editing an existing one. Status, unlock and capability
 * flags drive the measure and retake controls. The snapshot text fields show a stored capture, and
 * IsCompleteForWizard combines Status with WarningAccepted to say whether the row counts as done.
 */
using System;

namespace MineLix.Models.AutoEq;

/// <summary>
/// View model for one Step 1 pink-noise measurement row.
/// </summary>
public sealed class AutoEqMeasurementStepState
{
    public required AutoEqWizardStep Step { get; init; }
    public AutoEqStepStatus Status { get; init; }
    public required string DisplayName { get; init; }
    public required string Instruction { get; init; }
    /// <summary>
    /// Shows the Measure label unless the initializer supplies other button text.
    /// </summary>
    public string MeasureButtonText { get; init; } = "Measure";
    public bool IsUnlocked { get; init; }
    public bool CanMeasure { get; init; }
    public bool CanRetake { get; init; }
    public bool WarningAccepted { get; init; }
    public string? PassSummary { get; init; }
    public string? WarningMessage { get; init; }
    public string? LockReason { get; init; }
    public DateTime? CapturedAtUtc { get; init; }
    public string? MeasurementFingerprint { get; init; }

    /// <summary>0–100 during an active capture; null when idle.</summary>
    public double? MeasureProgressPercent { get; init; }

    public string? MismatchDetail { get; init; }
    public bool ShowMismatchDetail { get; init; }
    public bool RequiresTechnicianAccept { get; init; }

    // Historical snapshot card (survives FAIL after Load/post-hoc demotion).
    public bool HasStoredSnapshot { get; init; }
    public string? SnapshotCapturedAtText { get; init; }
    public string? SnapshotAverageSecondsText { get; init; }
    public string? SnapshotAcceptedRequiredSecondsText { get; init; }
    public string? SnapshotPinkNoiseDetectedText { get; init; }
    public string? SnapshotFailReasonText { get; init; }
    public bool ShowFailDetail { get; init; }
    public string? SnapshotSmoothing { get; init; }
    public string? SnapshotRmsText { get; init; }
    public string? SnapshotPeakText { get; init; }
    public string? SnapshotStabilityText { get; init; }
    public string? SnapshotFingerprintShort { get; init; }
    public bool ShowSnapshotDetail { get; init; }
    public bool ShowPartialCandidateAccept { get; init; }

    /// <summary>
    /// The row is complete on Pass, or on Warning only once WarningAccepted is true; any other
    /// status, or a Warning not yet accepted, leaves it incomplete.
    /// </summary>
    public bool IsCompleteForWizard =>
        Status == AutoEqStepStatus.Pass ||
        (Status == AutoEqStepStatus.Warning && WarningAccepted);
}
