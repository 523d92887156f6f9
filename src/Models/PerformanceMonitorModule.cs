namespace MineLix.Models;

/// <summary>
/// Pipeline stage timed by PerformanceModuleProfiler. The values must stay contiguous from zero,
/// because the profiler keeps one cost slot per value.
/// </summary>
public enum PerformanceMonitorModule
{
    None,
    AudioCapture,
    RtaFft,
    SweepAnalysis,
    DelayFinder,
    ChartRender,
    IoLiveMeter,
    Logging
}
