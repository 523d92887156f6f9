using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// UI-only policy: Live RTA after sweep should show ready/idle — not red clip from stale FFT hold.
/// </summary>
public static class LiveSignalMeterDisplayPolicy
{
    /// <summary>
    /// Idle only when the last sweep is valid and every busy flag is clear; any single flag still
    /// set keeps the live meter showing.
    /// </summary>
    public static bool IsPostSweepIdle(PostSweepIdleInput input) =>
        input.LastSweepValid
        && !input.IsMeasuring
        && !input.IsPreparing
        && !input.IsFinalizing
        && !input.IsSweepAnalysisRunning
        && !input.IsMeasureRunGateBusy
        && input.LastQualityKind != LastMeasurementQualityKind.Measuring;

    public sealed record PostSweepIdleInput(
        bool LastSweepValid,
        bool IsMeasuring,
        bool IsPreparing,
        bool IsFinalizing,
        bool IsSweepAnalysisRunning,
        bool IsMeasureRunGateBusy,
        LastMeasurementQualityKind LastQualityKind);
}
