/*
 * Returns null when a Room EQ export may proceed, otherwise the reason code of the first failed
 * check. The order is fixed: measurement, mic trust from both the measurement and the caller, mic
 * level, target, a plan with bands, then the plan's export-ready flag, so only the earliest
 * problem is reported.
 */
using MineLix.Models.RoomEq;

namespace MineLix.Services.Analysis.RoomEq;

/// <summary>Export readiness gate for Room EQ MVP.</summary>
public static class RoomEqExportGate
{
    public static string? GetExportBlockedReason(
        RoomEqMeasurement? measurement,
        RoomEqTargetCurve? target,
        RoomEqPlan? plan,
        bool micTrusted)
    {
        if (measurement is null)
            return "no_room_average";
        if (!measurement.IsTrustedForEq || !micTrusted)
            return "mic_not_trusted";
        if (measurement.MicLevelStatus is RoomEqMicLevelStatus.Low or RoomEqMicLevelStatus.Clip)
            return "mic_level";
        if (target is null)
            return "no_target";
        if (plan is null || plan.Bands.Count == 0)
            return "no_eq_plan";
        if (!plan.ExportReady)
            return "correction_excessive";
        return null;
    }
}
