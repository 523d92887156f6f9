/*
 * Stateless helpers that turn linear peaks into dBFS, format levels as text, classify them into
 * presentation tiers and map them to a fill percentage.
 */
using System;

namespace MineLix.Models.Audio;

/// <summary>Pure dBFS mapping and zone presentation for IO Config meters and diagnostics.</summary>
public static class IoConfigMeterMath
{
    public const double SilenceDb = -90.0;
    public const double MissingBelowDbfs = -60.0;
    public const double LowMaxDbfs = -45.0;
    public const double HotMinDbfs = -6.0;
    public const double ClipAboveDbfs = -3.0;
    public const double MeterFloorDbfs = -72.0;

    /// <summary>Linear peak (0..1) to dBFS with a display floor.</summary>
    public static double PeakToDb(float peak)
    {
        // Zero, negative, NaN and infinite peaks map to the silence floor instead of reaching the
        // logarithm.
        if (peak <= 0f || float.IsNaN(peak) || float.IsInfinity(peak))
            return SilenceDb;

        // A peak of 0.5 gives about -6.02 dB.
        var db = 20d * Math.Log10(peak);
        return double.IsFinite(db) ? db : SilenceDb;
    }

    public static string FormatLevelDb(double levelDb) =>
        levelDb <= SilenceDb + 0.5 ? "-∞ dB" : $"{levelDb:F1} dB";

    public static IoConfigMeterPresentation ResolvePresentation(double levelDb, bool isClipping)
    {
        // The clip flag wins over any level. Otherwise above -6 is High, above -59.5 is Normal and
        // anything lower is Standby, so -10 gives Normal.
        if (isClipping || levelDb > ClipAboveDbfs)
            return IoConfigMeterPresentation.Clip;

        return levelDb switch
        {
            > HotMinDbfs => IoConfigMeterPresentation.High,
            > MissingBelowDbfs + 0.5d => IoConfigMeterPresentation.Normal,
            _ => IoConfigMeterPresentation.Standby
        };
    }

    /// <summary>
    /// The scale is linear over -90..0 dB, so -45 dB yields 50.
    /// </summary>
    public static double ToMeterPercent(double levelDb) =>
        Math.Clamp((levelDb - SilenceDb) / (0d - SilenceDb) * 100d, 0d, 100d);
}
