using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Display-only chart transforms. Day 23.7 — do not add visible SPL offset on top of calibrated RTA bins.
/// </summary>
public static class RtaChartSplDisplayHelper
{
    /// <summary>
    /// True only when mic calibration is on and LiveSplDisplayHelper accepts the offset. The caller
    /// then leaves the calibrated bins unshifted, so the offset is not counted twice.
    /// </summary>
    public static bool ShouldSkipSplOffsetOnCalibratedRtaChart(bool micCalibrationEnabled, double splOffsetDb)
    {
        return micCalibrationEnabled && LiveSplDisplayHelper.IsReasonableOffset(splOffsetDb);
    }

    /// <summary>Apply SPL offset for RTA/Bars display only (legacy relative mode).</summary>
    public static double[] ApplySplOffsetForChartDisplay(double[] smoothedDb, double splOffsetDb)
    {
        // Always returns a new array and leaves the input untouched. An empty input returns the
        // shared empty array.
        if (smoothedDb.Length == 0)
            return Array.Empty<double>();

        var output = new double[smoothedDb.Length];
        for (int i = 0; i < smoothedDb.Length; i++)
            output[i] = smoothedDb[i] + splOffsetDb;

        return output;
    }
}
