/*
 * Keeps a reference to the main view model and formats two measurement log lines.
 */
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Orchestration;

/// <summary>
/// Measurement logging helpers bound to the main view model.
/// </summary>
public sealed class MeasurementOrchestrator
{
    public MeasurementOrchestrator(MainViewModel owner) => Owner = owner;

    public MainViewModel Owner { get; }

    public void LogStandardMeasureBegin(string signalType)
        => DiagnosticLog.Measure($"measure begin (standard) signal={signalType}");

    /// <summary>
    /// Seconds print with up to three decimals in the current culture, e.g. 1.23456 as 1.235 and
    /// 2.5 as 2.5.
    /// </summary>
    public void LogGalbevelLockedPassTiming(int passOneBased, double targetWallSeconds)
        => DiagnosticLog.SweepTiming(
            $"GalbevelLocked pass {passOneBased} targetWallSeconds≈{targetWallSeconds:0.###}");
}
