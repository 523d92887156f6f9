using System;

namespace MineLix.Services.Analysis;

/// <summary>
/// Structural geometry identity for Live RTA display stream (bin count / Y-axis rebuild).
/// Excludes Y data values — those use data-only updates when the key matches.
/// </summary>
public readonly record struct LiveRtaGeometryKey(
    int BinCount,
    int AxisMinTenthDb,
    int SeriesMode,
    int LayoutMode)
{
    public const int SeriesModeBars = 1;
    public const int SeriesModeLine = 2;
    public const int SeriesModeUnderlayBars = 3;

    public const int LayoutOxyPlotAnnotations = 1;
    public const int LayoutCanvas = 2;

    public static int QuantizeAxisMinDb(double axisMinDb)
    {
        if (!double.IsFinite(axisMinDb))
            return int.MinValue;
        // Quantised to tenths of a dB: -60.04 gives -600 and -60.06 gives -601. All non-finite
        // minima share int.MinValue.
        return (int)Math.Round(axisMinDb * 10.0);
    }

    public static LiveRtaGeometryKey Create(int binCount, double axisMinDb, int seriesMode, int layoutMode)
        => new(binCount, QuantizeAxisMinDb(axisMinDb), seriesMode, layoutMode);
}
