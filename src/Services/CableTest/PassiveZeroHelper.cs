namespace MineLix.Services.CableTest;

/// <summary>
/// Display rules for passive cable delay: a passive cable has almost no delay, so a net delay
/// within ±<see cref="CableTestDelayCalibrationHelper.PassiveClampAbsMs"/> shows as zero.
/// </summary>
public static class PassiveZeroHelper
{
    /// <summary>Sentinel for a missing calibration; CableTestDisplayHelper matches it case-insensitively.</summary>
    public const string NotCalibrated = "not calibrated";

    public const string DisplayDelayLabel = "Độ trễ dây";

    public const string NoticeCalibratedSoundcardDelay = CableTestDelayCalibrationHelper.PassiveWithCalibrationNote;

    public sealed record DisplayZeroResult(double DisplayMs, bool Clamped, string DisplayText);

    public static string FormatDisplayDelay(double delayMs) =>
        CableTestDisplayHelper.FormatElectricalDelay(delayMs);

    public static DisplayZeroResult ApplyDisplayZeroPolicy(double netMs)
    {
        var shown = CableTestDelayCalibrationHelper.ClampPassiveNet(netMs, out var clamped);
        return new DisplayZeroResult(shown, clamped, CableTestDelayCalibrationHelper.FormatPassiveCableDelay(shown));
    }
}
