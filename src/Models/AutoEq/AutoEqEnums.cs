/*
 * Status, outcome and category enums for the AutoEQ workflow, covering capture pushes, noise and
 * mic checks, readiness, solver, target curve and wizard steps. Apart from AutoEqWizardStep,
 * members carry implicit values counting from 0 in declared order. So the first member of each
 * enum is its default value, and inserting or reordering members changes the stored numbers.
 */
namespace MineLix.Models.AutoEq;

/// <summary>
/// GridDropped is 0, so an unset outcome reads as dropped rather than Accepted.
/// </summary>
public enum AutoEqCapturePushOutcome
{
    GridDropped,
    WarmupPending,
    Rejected,
    Accepted
}

public enum AutoEqFirPrerequisiteStatus
{
    Missing,
    Verified,
    BypassedForAutoEq
}

public enum AutoEqLevelSourceKind
{
    LiveMic,
    Aggregate,
    Rta
}

/// <summary>
/// None is 0, so a default reason means no failure was recorded.
/// </summary>
public enum AutoEqMeasurementFailReason
{
    None,
    NoPinkNoiseDetected,
    MicTooLow,
    Clipping,
    UnstableNoise,
    AverageTooShort,
    NoValidSpectrum,
    DeviceOrRouteMissing
}

public enum AutoEqMicCalibrationStatus
{
    Missing,
    Ready,
    AcceptedUncalibrated
}

public enum AutoEqMicDeviceStatus
{
    InputNotSelected,
    Missing,
    Ready
}

public enum AutoEqMicLevelDuringMeasurementStatus
{
    Idle,
    Good,
    TooLow,
    Clipping
}

public enum AutoEqNoiseCaptureOutcome
{
    Pass,
    Warning,
    Fail
}

public enum AutoEqNoiseSourceKind
{
    Internal,
    External
}

public enum AutoEqPeqFilterType
{
    Peq,
    LowShelf,
    HighShelf
}

/// <summary>
/// SourceMissing is 0, so an unset status reads as missing.
/// </summary>
public enum AutoEqPinkNoiseSourceStatus
{
    /// <summary>No live pink noise.</summary>
    SourceMissing,

    /// <summary>Pink noise detected.</summary>
    SourceReady
}

/// <summary>
/// None is 0, so a default value reports no failure.
/// </summary>
public enum AutoEqPreflightAudioFailReason
{
    None,
    DeviceOrRouteMissing,
    AudioDeviceUnavailable
}

public enum AutoEqReadinessCheckSeverity
{
    Pass,
    Warn,
    Fail
}

public enum AutoEqReadinessTopLevelStatus
{
    Blocked,
    WaitingForSignal,
    ReadyForStep1,
    CandidateReady,
    OfficialReady
}

public enum AutoEqResponseSanityStatus
{
    NotApplied,
    Pass,
    Warning,
    Fail
}

public enum AutoEqSignalChannelStatus
{
    NotTested,
    Ok,
    Low,
    Missing,
    Clipping,
    Unstable,
    WrongTone
}

public enum AutoEqSignalPreflightMeterState
{
    NotTested,
    Ok,
    Low,
    Fail
}

public enum AutoEqSignalPreflightStatus
{
    NotTested,
    Testing,
    Pass,
    Warning,
    Fail
}

public enum AutoEqSolverStatus
{
    NotBuilt,
    Built,
    BuiltWithWarnings,
    Failed,
    Invalidated
}

public enum AutoEqSpeakerMismatchSeverity
{
    None,
    Mild,
    Severe
}

public enum AutoEqStepStatus
{
    Locked,
    Ready,
    Measuring,
    Pass,
    Warning,
    Fail,
    RetakeRequired,
    Invalidated
}

public enum AutoEqTargetCurveSourceType
{
    Drawn,
    Loaded,
    Default,
    Imported
}

public enum AutoEqTargetCurveStatus
{
    Missing,
    Ready,
    Invalid
}

/// <summary>
/// Explicit values 0 to 4 keep each step's number fixed even if members are reordered.
/// </summary>
public enum AutoEqWizardStep
{
    SpeakerA_1p5m = 0,
    SpeakerB_1p5m = 1,
    Center = 2,
    Left = 3,
    Right = 4
}
