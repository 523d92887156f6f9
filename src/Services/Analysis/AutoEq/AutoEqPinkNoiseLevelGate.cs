namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// Level gates of Auto EQ pink-noise capture, built on the AutoEqLevelTelemetryHelper thresholds:
/// which frames may be averaged, and when the capture counts as pink noise detected.
/// </summary>
public static class AutoEqPinkNoiseLevelGate
{
    /// <summary>A frame needs at least this many finite spectrum points.</summary>
    public const int MinFiniteSpectrumPoints = 16;

    /// <summary>
    /// Needs RMS above -52 dBFS, a peak below -3 dBFS with no clipping latched, consistent RMS and
    /// peak, and at least <see cref="MinFiniteSpectrumPoints"/> finite spectrum values.
    /// </summary>
    public static bool CanAcceptFrame(
        double rmsDbFs,
        double peakDbFs,
        bool clippingDetected,
        IReadOnlyList<double> spectrum)
    {
        if (!AutoEqLevelTelemetryHelper.IsRmsValidForFrameAccept(rmsDbFs))
            return false;
        if (!AutoEqLevelTelemetryHelper.IsPeakValid(peakDbFs, clippingDetected))
            return false;
        if (!AutoEqLevelTelemetryHelper.IsLevelTelemetryConsistent(rmsDbFs, peakDbFs))
            return false;

        var finite = 0;
        for (var i = 0; i < spectrum.Count && finite < MinFiniteSpectrumPoints; i++)
        {
            if (double.IsFinite(spectrum[i]))
                finite++;
        }

        return finite >= MinFiniteSpectrumPoints;
    }

    /// <summary>
    /// Pink noise counts as detected once a frame was accepted, the aggregate RMS is above the
    /// -65 dBFS detect floor and no clipping was latched.
    /// </summary>
    public static bool CanCountPinkNoiseDetected(bool hasAcceptedFrames, double aggregateRmsDbFs, bool clippingDetected) =>
        hasAcceptedFrames
        && !clippingDetected
        && AutoEqLevelTelemetryHelper.IsRmsValidForPinkDetect(aggregateRmsDbFs);
}
