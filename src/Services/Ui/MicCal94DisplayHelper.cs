using System;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

public static class MicCal94DisplayHelper
{
    public const double MeterMinDbfs = -60.0;
    public const double MeterMaxDbfs = 0.0;

    /// <summary>
    /// Off means no state to show, which is distinct from Bad, the clip state.
    /// </summary>
    public enum LampKind
    {
        Off,
        Good,
        Warn,
        Bad
    }

    public static double NormalizeDbfsMeter(double dbfs, double minDb = MeterMinDbfs, double maxDb = MeterMaxDbfs)
    {
        var v = LiveSplDisplayHelper.SanitizeDbfsForDisplay(dbfs);
        // A non-finite value after sanitizing shows an empty meter, because Math.Clamp would pass
        // NaN through.
        if (!double.IsFinite(v))
            return 0;
        // Linear map of -60..0 dBFS onto 0..1, e.g. -36 gives 0.4 and -6 gives 0.9, so the valid
        // zone spans 0.5. Values outside the range clamp to the ends.
        return Math.Clamp((v - minDb) / (maxDb - minDb), 0.0, 1.0);
    }

    /// <summary>
    /// Normalized left edge of valid zone on the dBFS fader (-36 dBFS).
    /// </summary>
    public static double ValidZoneLeftNormalized =>
        NormalizeDbfsMeter(-36.0, MeterMinDbfs, MeterMaxDbfs);

    /// <summary>
    /// Normalized width of valid zone (-36 dBFS → -6 dBFS).
    /// </summary>
    public static double ValidZoneWidthNormalized =>
        NormalizeDbfsMeter(-6.0, MeterMinDbfs, MeterMaxDbfs) -
        ValidZoneLeftNormalized;

    /// <summary>
    /// Maps 94 dB Calibrator level state to status lamp color.
    /// </summary>
    public static LampKind ResolveLevelLamp(MicCal94DbAnalyzer.LevelState level) =>
        level switch
        {
            MicCal94DbAnalyzer.LevelState.Good => LampKind.Good,
            MicCal94DbAnalyzer.LevelState.Low => LampKind.Warn,
            MicCal94DbAnalyzer.LevelState.Hot => LampKind.Warn,
            MicCal94DbAnalyzer.LevelState.Clip => LampKind.Bad,
            _ => LampKind.Off
        };

    public static LampKind ResolveToneLamp(bool toneValid) =>
        toneValid ? LampKind.Good : LampKind.Off;

    /// <summary>
    /// Instability shows a warning lamp rather than off. A missing tone or calibration turns its
    /// lamp off instead.
    /// </summary>
    public static LampKind ResolveStabilityLamp(bool stable) =>
        stable ? LampKind.Good : LampKind.Warn;

    public static LampKind ResolveCalLamp(bool calibrated) =>
        calibrated ? LampKind.Good : LampKind.Off;

    /// <summary>
    /// Live RTA display: RMS and peak show −∞ when input is not detected (does not mute).
    /// </summary>
    public static string FormatLiveRmsDbText(double rmsDbfs) =>
        AudioLevelDisplayFormatHelper.FormatDbValueOnly(
            LiveSplDisplayHelper.SanitizeDbfsForDisplay(rmsDbfs), true);

    public static string FormatLivePeakDbText(double peakDbfs) =>
        AudioLevelDisplayFormatHelper.FormatDbValueOnly(
            LiveSplDisplayHelper.SanitizeDbfsForDisplay(peakDbfs), true);
}
