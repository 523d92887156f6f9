/*
 * Maps one level and a linear peak to a meter band with no memory; a peak of 0.985 or more wins
 * first, then the level thresholds -60, -30, -12 and -3 dBFS pick NoSignal, Low, Good, High or
 * Clip.
 */
using MineLix.Models;

namespace MineLix.Services.Audio;

/// <summary>
/// Shared dBFS bands for live input meters (RTA, Live Mic Check, etc.).
/// </summary>
public static class LiveSignalClassifier
{
    public static LiveSignalBand ClassifyCold(double dbfs, float peakAbs)
    {
        if (peakAbs >= 0.985f)
        {
            return LiveSignalBand.Clip;
        }

        if (!double.IsFinite(dbfs) || dbfs <= -60.0)
        {
            return LiveSignalBand.NoSignal;
        }

        if (dbfs <= -30.0)
        {
            return LiveSignalBand.Low;
        }

        if (dbfs <= -12.0)
        {
            return LiveSignalBand.Good;
        }

        if (dbfs <= -3.0)
        {
            return LiveSignalBand.High;
        }

        return LiveSignalBand.Clip;
    }
}
