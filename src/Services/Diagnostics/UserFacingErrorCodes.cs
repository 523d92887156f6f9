/*
 * String codes grouped by area prefix (CHECK-IO, ROUTING, IO, ASIO, SWEEP, RTA, PHASE, EXPORT,
 * IMPORT, BETA), numbered from 001 within each prefix. Because they are const, each value is
 * compiled into the calling code. Changing a string therefore takes effect in another assembly
 * only after that assembly is rebuilt.
 */
namespace MineLix.Services.Diagnostics;

/// <summary>
/// Stable codes shown in logs / bug reports — user messages stay beginner-friendly Vietnamese.
/// </summary>
public static class UserFacingErrorCodes
{
    /// <summary>
    /// Every value here is distinct, so a logged code maps back to exactly one constant.
    /// </summary>
    public const string CheckIoRequiredBeforeMeasure = "CHECK-IO-001";
    public const string CheckIoRoutingChanged = "CHECK-IO-002";
    public const string CheckIoFailed = "CHECK-IO-003";
    public const string MicRefSameChannel = "ROUTING-001";
    public const string RefTooLow = "ROUTING-002";
    public const string MicTooLow = "ROUTING-003";
    public const string InputClipping = "ROUTING-004";
    public const string RefToneMissing = "ROUTING-005";
    public const string MicToneMissing = "ROUTING-006";
    public const string ReferenceMayBeFiltered = "ROUTING-007";

    /// <summary>
    /// AudioInitFailureKind's three stages line up by name with AsioDriverOpenFailed,
    /// OutputInitFailed and InputInitFailed.
    /// </summary>
    public const string NoAudioDeviceSelected = "IO-001";
    public const string AsioDriverOpenFailed = "IO-002";
    public const string AudioDeviceDisconnected = "IO-003";
    public const string OutputInitFailed = "IO-004";
    public const string InputInitFailed = "IO-005";

    public const string NoAsioDriverSelected = "ASIO-001";
    public const string BackendNotApplied = "ASIO-002";

    public const string MeasurementInProgress = "SWEEP-001";
    public const string SweepCaptureIncomplete = "SWEEP-002";
    public const string LowCorrelation = "SWEEP-003";
    public const string DelayUntrusted = "SWEEP-004";
    public const string SweepAnalysisFailed = "SWEEP-005";

    public const string NoMicSelectedForRta = "RTA-001";

    public const string MeasureFullFirst = "PHASE-001";
    public const string MeasureSubFirst = "PHASE-002";

    public const string NoMeasurementToExport = "EXPORT-001";
    public const string CannotWriteExportFile = "EXPORT-002";
    public const string ExportFileTooDenseForSmaartV9 = "EXPORT-003";

    public const string UnrecognizedTraceFormat = "IMPORT-001";
    public const string MissingRequiredColumns = "IMPORT-002";
    public const string FeatureDisabledInBeta = "BETA-001";
}
