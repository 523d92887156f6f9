/*
 * Turns mic level readings into a live level display. It shows dB SPL when calibration is enabled
 * and the offset passes the offset check, and relative dBFS otherwise. Values outside a plausible
 * window become NaN rather than being clamped, so an out-of-range reading shows as no value
 * instead of a limit value. BuildSnapshot chains the calibration check, the current, peak and hold
 * resolvers, the title, unit and hint choice, and the LED status into one record. Each resolver
 * can also be called on its own.
 */
namespace MineLix.Services.Ui;

/// <summary>
/// Live SPL / level readout without Verified sweep — calibrated dB SPL when offset is set, else relative dBFS.
/// </summary>
public static class LiveSplDisplayHelper
{
    /// <summary>
    /// Calibrated readings at or above this value, inclusive, turn the LED to Loud.
    /// </summary>
    public const double LoudSplThresholdDb = 100.0;

    /// <summary>Relative fallback when SPL is not calibrated.</summary>
    public const double LoudRelativeThresholdDbfs = -6.0;

    /// <summary>
    /// Shared plausibility for Live SPL and smart meter dBFS (physical SPL can exceed 160 dB).
    /// </summary>
    public const double SplDisplayMinDb = 20.0;
    /// <summary>
    /// The SPL and dBFS windows are inclusive at both ends.
    /// </summary>
    public const double SplDisplayMaxDb = 160.0;
    public const double DbfsDisplayMinDb = -120.0;
    public const double DbfsDisplayMaxDb = 0.0;

    /// <summary>
    /// Both conditions must hold. An enabled calibration with an offset that fails the check counts
    /// as uncalibrated.
    /// </summary>
    public static bool IsSplCalibrated(bool micCalibrationEnabled, double splOffsetDb) =>
        micCalibrationEnabled && IsReasonableOffset(splOffsetDb);

    public static bool IsReasonableOffset(double offsetDb) =>
        MicSplCalibrationSettingsHelper.IsReasonableOffset(offsetDb);

    /// <summary>
    /// IsFinite rejects NaN and infinities before the range test, so NaN never passes.
    /// </summary>
    public static bool IsPlausibleSplDb(double db) =>
        double.IsFinite(db) && db >= SplDisplayMinDb && db <= SplDisplayMaxDb;

    public static bool IsPlausibleDbfs(double dbfs) =>
        double.IsFinite(dbfs)
        && dbfs >= DbfsDisplayMinDb
        && dbfs <= DbfsDisplayMaxDb;

    /// <summary>Relative dBFS for Unity / relative mode — cleared when clearly not a physical level (e.g. +1.3 dB bogus).</summary>
    public static double SanitizeDbfsForDisplay(double dbfs) =>
        IsPlausibleDbfs(dbfs) ? dbfs : double.NaN;

    /// <summary>dB SPL estimate: mic RMS dBFS + acoustic offset (calibrated).</summary>
    public static double ComputeSplFromMicDbfs(double micRmsDbfs, double offsetDb)
    {
        // The offset and the dBFS input are checked first, and then the sum is checked against the
        // SPL window. A sum of 165 becomes NaN even when both inputs pass.
        if (!IsReasonableOffset(offsetDb) || !IsPlausibleDbfs(micRmsDbfs))
            return double.NaN;
        var spl = micRmsDbfs + offsetDb;
        return IsPlausibleSplDb(spl) ? spl : double.NaN;
    }

    /// <summary>
    /// Applies the same rules as the RMS path, but to the peak reading.
    /// </summary>
    public static double ComputeSplPeakFromMicDbfs(double micPeakDbfs, double offsetDb)
    {
        if (!IsReasonableOffset(offsetDb) || !IsPlausibleDbfs(micPeakDbfs))
            return double.NaN;
        var spl = micPeakDbfs + offsetDb;
        return IsPlausibleSplDb(spl) ? spl : double.NaN;
    }

    /// <summary>
    /// Routes the workflow's calibrated flag through the same offset check as the mic calibration
    /// flag.
    /// </summary>
    public static bool IsSplCalibratedFromWorkflow(bool splWorkflowCalibrated, double splOffsetDb) =>
        IsSplCalibrated(splWorkflowCalibrated, splOffsetDb);

    public static double ResolveCurrentLevelDb(
        bool isSplCalibrated,
        double splDisplayDb,
        double micRmsDbfs)
    {
        // When the SPL value is not usable, the sanitized dBFS reading is returned in its place,
        // for example a NaN SPL with an RMS of -20 dBFS returns -20.
        if (!isSplCalibrated || !IsPlausibleSplDb(splDisplayDb))
            return SanitizeDbfsForDisplay(micRmsDbfs);

        return splDisplayDb;
    }

    public static double ResolvePeakLevelDb(
        bool isSplCalibrated,
        double splPeakDb,
        double micPeakDbfs)
    {
        if (!isSplCalibrated || !IsPlausibleSplDb(splPeakDb))
            return SanitizeDbfsForDisplay(micPeakDbfs);

        return splPeakDb;
    }

    /// <summary>
    /// The hold value is not converted. It is only checked against the window that matches the
    /// current mode.
    /// </summary>
    public static double ResolveMaxHoldDb(double maxHoldDb, bool isSplCalibrated) =>
        isSplCalibrated
            ? (IsPlausibleSplDb(maxHoldDb) ? maxHoldDb : double.NaN)
            : (IsPlausibleDbfs(maxHoldDb) ? maxHoldDb : double.NaN);

    /// <summary>
    /// Passes the inverse of the calibration flag as the second argument.
    /// </summary>
    public static string FormatLevelBox(double db, bool isSplCalibrated) =>
        AudioLevelDisplayFormatHelper.FormatDbValueOnly(db, !isSplCalibrated);

    /// <summary>
    /// Zero, negative, NaN or infinite frequencies show a dash. Other values are rounded to whole
    /// hertz, so 1234.6 shows as "1235 Hz".
    /// </summary>
    public static string FormatFeedbackFrequency(double peakHz) =>
        double.IsFinite(peakHz) && peakHz > 0
            ? $"{peakHz:0} Hz"
            : "—";

    public static DisplaySnapshot BuildSnapshot(
        bool micCalibrationEnabled,
        double splOffsetDb,
        double splDisplayDb,
        double splPeakDb,
        double micRmsDbfs,
        double micPeakDbfs,
        double maxHoldDb,
        bool feedbackDetected,
        bool ledViewSplOnlyWhenCalibrated,
        string liveSplTitle,
        string liveLevelTitle,
        string dbSplUnit,
        string relativeDbUnit,
        string calibrationRequiredHint)
    {
        var calibrated = IsSplCalibrated(micCalibrationEnabled, splOffsetDb);
        var currentDb = ResolveCurrentLevelDb(calibrated, splDisplayDb, micRmsDbfs);
        var peakDb = ResolvePeakLevelDb(calibrated, splPeakDb, micPeakDbfs);
        var holdDb = ResolveMaxHoldDb(maxHoldDb, calibrated);

        // When the SPL-only option is off, values show even if uncalibrated. The title still
        // switches to the SPL title only when calibrated.
        var showSplValues = !ledViewSplOnlyWhenCalibrated || calibrated;
        var title = showSplValues && calibrated ? liveSplTitle : liveLevelTitle;
        var unit = calibrated ? dbSplUnit : relativeDbUnit;
        var hint = calibrated ? string.Empty : calibrationRequiredHint;

        // The LED is judged from the resolved current value, which may be the dBFS fallback.
        var led = ResolveLedStatus(feedbackDetected, currentDb, calibrated);
        return new DisplaySnapshot(
            calibrated,
            currentDb,
            peakDb,
            holdDb,
            title,
            unit,
            hint,
            led,
            showSplValues);
    }

    public static LedStatusKind ResolveLedStatus(
        bool feedbackDetected,
        double currentDb,
        bool isSplCalibrated)
    {
        // Feedback takes precedence over any level.
        if (feedbackDetected)
            return LedStatusKind.Feedback;

        // A missing (NaN) level shows as Good, never Loud.
        if (!double.IsFinite(currentDb))
            return LedStatusKind.Good;

        if (isSplCalibrated)
            return currentDb >= LoudSplThresholdDb ? LedStatusKind.Loud : LedStatusKind.Good;

        // -3 dBFS meets the -6 threshold and shows Loud. Exactly -6 is also Loud.
        return currentDb >= LoudRelativeThresholdDbfs ? LedStatusKind.Loud : LedStatusKind.Good;
    }

    public enum LedStatusKind
    {
        Good,
        Loud,
        Feedback,
    }

    public sealed record DisplaySnapshot(
        bool IsSplCalibrated,
        double CurrentDb,
        double PeakDb,
        double MaxHoldDb,
        string CurrentTitle,
        string UnitSuffix,
        string CalibrationHint,
        LedStatusKind LedStatus,
        bool ShowSplValuesOnLed);
}
