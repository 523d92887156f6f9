namespace MineLix.Services.Diagnostics;

/// <summary>
/// Immutable snapshot of live audio-engine performance metrics for the floating HUD overlay.
/// </summary>
public sealed record PerformanceHudSnapshot(
    double? CpuPercent,
    double? DspLoadPercent,
    bool DspAvailable,
    double UiFps,
    long RamMegabytes,
    long DropoutCount,
    MineLix.Models.PerformanceMonitorModule HeavyModule);
