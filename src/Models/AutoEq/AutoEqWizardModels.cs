using System.Collections.Generic;

namespace MineLix.Models.AutoEq;

/// <summary>Target curve for Guided PEQ (e.g. AWilv1); used only by the AutoEQ wizard.</summary>
public sealed record AutoEqTargetCurve
{
    public required string Name { get; init; }
    public System.DateTime CreatedAtUtc { get; init; }
    public System.DateTime ModifiedAtUtc { get; init; }

    /// <summary>
    /// Record equality compares these arrays by reference, so two curves with identical points are
    /// unequal unless they share the same array instance.
    /// </summary>
    public required double[] FrequencyHz { get; init; }

    /// <summary>
    /// Nothing here checks that this array has the same length as FrequencyHz.
    /// </summary>
    public required double[] TargetDb { get; init; }

    public AutoEqTargetCurveSourceType SourceType { get; init; }

    /// <summary>
    /// Matches the Smoothing default in AutoEqWizardPrerequisites.SessionFingerprintInputs; change
    /// both together.
    /// </summary>
    public string? SmoothingHint { get; init; } = "1/6 oct";

    public required string Fingerprint { get; init; }

    public string? Notes { get; init; }
}

/// <summary>Status for one wizard step in snapshot-lock scope.</summary>
public sealed class AutoEqWizardStepRecord
{
    /// <summary>
    /// A new record holds the enum's default value until a capture sets it.
    /// </summary>
    public AutoEqStepStatus StoredStatus { get; set; }

    public System.DateTime? CapturedAtUtc { get; set; }

    public string? MeasurementFingerprint { get; set; }

    public string? PassSummary { get; set; }

    public string? WarningMessage { get; set; }

    public bool WarningAccepted { get; set; }

    public AutoEqMeasurementSnapshot? Snapshot { get; set; }

    /// <summary>Last authoritative Measure progress: 0–100 while capturing, null when idle.</summary>
    public double? MeasureProgressPercent { get; set; }

    public AutoEqSpeakerPairMismatchReport? MismatchReport { get; set; }
}

/// <summary>
/// Mutable wizard session; kept on window view-model or single-owner service, never shared across windows without a gate.
/// </summary>
public sealed class AutoEqWizardMutableSession
{
    /// <summary>Index 0 = Step 1 … index 4 = Step 5.</summary>
    public AutoEqWizardStepRecord[] Steps { get; } =
    [
        new(), new(), new(), new(), new()
    ];

    public bool AutoEqPlanInvalidated { get; set; }

    /// <summary>Latest committed export artifact; cleared by user or when plan is invalidated.</summary>
    public AutoEqPlan? CurrentPlan { get; set; }

    /// <summary>Last folder that received a committed live PEQ export (shown on About tab).</summary>
    public string? LastPeqExportFolder { get; set; }

    public System.DateTime? LastPeqExportAtUtc { get; set; }

    public string? LastPeqExportFingerprint { get; set; }

    /// <summary>User explicitly chose to continue without a transfer-function mic calibration file.</summary>
    public bool MicCalibrationBypassAccepted { get; set; }

    /// <summary>User explicitly chose to continue without FIR JSON on the chain (flat Pass A).</summary>
    public bool FirBypassAcceptedForAutoEq { get; set; }

    /// <summary>
    /// Store this together with SignalPreflightRoutingFingerprint so the result stays paired with
    /// the routing it was measured on.
    /// </summary>
    public AutoEqSignalPreflightResult? SignalPreflightResult { get; set; }

    /// <summary>Routing fingerprint at the time <see cref="SignalPreflightResult"/> was stored.</summary>
    public string? SignalPreflightRoutingFingerprint { get; set; }

    /// <summary>
    /// Get-only, so each session object has one snapshot store, created with the session.
    /// </summary>
    public Services.Ui.AutoEqSessionSnapshotStore SnapshotStore { get; } = new();
}

/// <summary>Aggregate ready flags for wizard prerequisites; null must not become ready (Step 3 compare contract).</summary>
public sealed class AutoEqWizardPrerequisites
{
    /// <summary>
    /// All members are init-only, so a prerequisites object is a fixed snapshot; build a new
    /// instance to reflect a change.
    /// </summary>
    public bool TargetCurveReady { get; init; }

    /// <summary>Internal pink noise is routed to the active ASIO output reference.</summary>
    public bool PinkNoiseSourceReady { get; init; }

    public AutoEqPinkNoiseSourceStatus PinkNoiseSourceStatus { get; init; } = AutoEqPinkNoiseSourceStatus.SourceMissing;

    /// <summary>True when Guided PEQ pink noise is active at the last probe.</summary>
    public bool? PinkNoiseDetected { get; init; }

    public bool MicDeviceReady { get; init; }

    public AutoEqMicDeviceStatus MicDeviceStatus { get; init; } = AutoEqMicDeviceStatus.InputNotSelected;

    public AutoEqMicLevelDuringMeasurementStatus MicLevelDuringMeasurement { get; init; } =
        AutoEqMicLevelDuringMeasurementStatus.Idle;

    public bool MicCalibrationReady { get; init; }

    /// <summary>User skipped mic calibration for this wizard session (explicit bypass, not silent env).</summary>
    public bool MicCalibrationBypassAccepted { get; init; }

    /// <summary>Transfer calibration loaded or user explicitly accepted bypass.</summary>
    public bool MicCalibrationSatisfied => MicCalibrationReady || MicCalibrationBypassAccepted;

    public AutoEqMicCalibrationStatus MicCalibrationStatus { get; init; } =
        AutoEqMicCalibrationStatus.Missing;

    public bool FirVerified { get; init; }

    /// <summary>User explicitly accepted pass/commit without an enabled FIR on the chain.</summary>
    public bool FirBypassAcceptedForAutoEq { get; init; }

    /// <summary>FIR for verification is verified JSON on an enabled chain slot or explicit wizard bypass.</summary>
    public bool FirVerifiedOrBypassed => FirVerified || FirBypassAcceptedForAutoEq;

    public AutoEqFirPrerequisiteStatus FirStatus { get; init; } = AutoEqFirPrerequisiteStatus.Missing;

    /// <summary>True while Guided PEQ capture owns the audio pipeline.</summary>
    public bool WizardCaptureActive { get; init; }

    public AutoEqSignalPreflightStatus SignalPreflightStatus { get; init; } = AutoEqSignalPreflightStatus.NotTested;

    public bool SignalPreflightPass { get; init; }

    public AutoEqSignalChannelStatus SignalPreflightMicStatus { get; init; } = AutoEqSignalChannelStatus.NotTested;

    public AutoEqSignalChannelStatus SignalPreflightRefStatus { get; init; } = AutoEqSignalChannelStatus.NotTested;

    public AutoEqSignalPreflightResult? SignalPreflightResult { get; init; }

    /// <summary>
    /// Used whenever the builder supplies no inputs of its own: 1/6 oct smoothing and 15 s
    /// averaging. The smoothing matches AutoEqTargetCurve.SmoothingHint.
    /// </summary>
    public AutoEqSessionFingerprintInputs SessionFingerprintInputs { get; init; } = new()
    {
        Smoothing = "1/6 oct",
        AverageSeconds = 15d
    };

    /// <summary>
    /// Unlike the other ready flags, this defaults to true, so an instance that never sets it
    /// counts the audio device as ready.
    /// </summary>
    public bool SignalPreflightAudioDeviceReady { get; init; } = true;
}

/// <summary>Computed wizard strip: step statuses in window order (index 0 = Step 1).</summary>
public sealed class AutoEqWizardSessionState
{
    /// <summary>
    /// Required, so every instance must supply a step list; nothing here fixes its length at five.
    /// </summary>
    public required IReadOnlyList<AutoEqMeasurementStepState> Steps { get; init; }

    public bool AutoEqReady { get; init; }

    public bool AutoEqPlanInvalidated { get; init; }

    public AutoEqWizardStep? CurrentStep { get; init; }

    /// <summary>Null when <see cref="AutoEqReady"/>; otherwise first blocking reason for export UI.</summary>
    public string? AutoEqReadyBlockReason { get; init; }

    /// <summary>Null when all prerequisites are satisfied; otherwise footer annex label.</summary>
    public string? PrerequisiteFooterLabel { get; init; }

    /// <summary>Steps 1–4 only; Step 5 excluded.</summary>
    public int? NextIncompleteStepNumber { get; init; }

    /// <summary>
    /// Not required, so an initializer that omits it leaves null behind a non-nullable type.
    /// </summary>
    public string SessionFingerprint { get; init; } = null!;

    public bool TargetCurveReady { get; init; }

    public bool PinkNoiseSourceReady { get; init; }

    public AutoEqPinkNoiseSourceStatus PinkNoiseSourceStatus { get; init; }

    public bool? PinkNoiseDetected { get; init; }

    public bool MicDeviceReady { get; init; }

    public AutoEqMicDeviceStatus MicDeviceStatus { get; init; }

    public AutoEqMicLevelDuringMeasurementStatus MicLevelDuringMeasurement { get; init; }

    public bool MicCalibrationReady { get; init; }

    public bool MicCalibrationBypassAccepted { get; init; }

    public AutoEqMicCalibrationStatus MicCalibrationStatus { get; init; }

    /// <summary>
    /// Stored here rather than derived as in AutoEqWizardPrerequisites; it holds whatever was
    /// copied in when the state was built.
    /// </summary>
    public bool FirVerifiedOrBypassed { get; init; }

    public AutoEqFirPrerequisiteStatus FirStatus { get; init; }

    public AutoEqSignalPreflightStatus SignalPreflightStatus { get; init; }

    public bool SignalPreflightPass { get; init; }

    public AutoEqSignalChannelStatus SignalPreflightMicStatus { get; init; }

    public AutoEqSignalChannelStatus SignalPreflightRefStatus { get; init; }

    public AutoEqSignalPreflightResult? SignalPreflightResult { get; init; }

    public bool IsOfficialAutoEqEligible { get; init; }

    public string? OfficialAutoEqBlockReason { get; init; }
}
