/*
 * Pure checks that decide whether a new measurement may start, based on the gate and four busy
 * flags, and if not, which status text to show.
 */
namespace MineLix.Services.Ui;

public static class MeasurementRunGateHelper
{
    public static string DescribeBlockReason(
        bool gateHeld,
        bool isMeasuring,
        bool isAnalysisRunning,
        bool isPreparing,
        bool isFinalizing)
    {
        // Reasons are checked in priority order: measuring, then finishing (finalizing or
        // analysis), then preparing, then a held gate. The last reports the same text as
        // measuring. Returns empty only when every flag is false.
        if (isMeasuring)
            return "Measurement is already running.";
        if (isFinalizing || isAnalysisRunning)
            return "Finishing previous measurement…";
        if (isPreparing)
            return "Preparing measurement…";
        if (gateHeld)
            return "Measurement is already running.";
        return string.Empty;
    }

    /// <summary>
    /// True exactly when DescribeBlockReason returns a non-empty string.
    /// </summary>
    public static bool ShouldBlockNewMeasure(
        bool gateHeld,
        bool isMeasuring,
        bool isAnalysisRunning,
        bool isPreparing,
        bool isFinalizing) =>
        gateHeld || isMeasuring || isAnalysisRunning || isPreparing || isFinalizing;
}
