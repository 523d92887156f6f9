namespace MineLix.Models;

/// <summary>Load level of one [PERF] HUD reading, from fine (Normal) to Critical.</summary>
public enum PerformanceHudLevel
{
    Normal,
    Moderate,
    High,
    Critical
}
