/*
 * Keeps every offset that the view helper stores clamped, and logs whenever a candidate offset or
 * a rejected median breaks the expected bounds.
 */
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

internal static class LiveRtaAutoFitInvariantGuard
{
    /// <summary>
    /// Always returns the clamped value, whatever the input. It writes an InvariantFail line when
    /// clamping moved the value by more than 1e-9, or when the result still exceeds MaxOffsetDb.
    /// </summary>
    public static double EnforceOffsetAssignment(double candidateOffsetDb, string context)
    {
        var forced = LiveRtaDisplayBandLevelPolicy.ClampAutoFitOffset(candidateOffsetDb);
        if (Math.Abs(candidateOffsetDb - forced) > 1e-9 || Math.Abs(forced) > LiveRtaAutoFitViewHelper.MaxOffsetDb + 1e-9)
        {
            DiagnosticLog.LiveRta(
                $"[LiveRTA.AutoFit.InvariantFail] context={context} appliedOffsetDb={candidateOffsetDb:0.###} " +
                $"forced={forced:0.###}");
        }

        return forced;
    }

    /// <summary>
    /// Logs on every call, without throttling, unlike LiveRtaAutoFitDiagnostics.
    /// </summary>
    public static void LogRejectedMedian(double medianDb, int validBandCount, string reason)
    {
        DiagnosticLog.LiveRta(
            $"[LiveRTA.AutoFit.RejectedMedian] reason={reason} medianDb={(IsFinite(medianDb) ? medianDb.ToString("0.0") : "nan")} " +
            $"validBandCount={validBandCount}");
    }

    private static bool IsFinite(double value) => double.IsFinite(value);
}
