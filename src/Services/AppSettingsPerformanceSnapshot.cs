namespace MineLix.Services;

/// <summary>
/// P1-B: point-in-time values of the AppSettings I/O counters.
/// </summary>
public readonly record struct AppSettingsPerformanceSnapshot(
    long InitializeRequestedCount,
    long DiskLoadCount,
    long CacheHitCount,
    long ExplicitReloadCount,
    long DefaultCreatedCount,
    long JsonDeserializeCount,
    long MigrationCount,
    long LoadFailureCount,
    long CurrentReadCount,
    long CurrentReplaceCount,
    long SettingsInstanceCreatedCount,
    double LoadDurationLastMs,
    double LoadDurationMaxMs,
    long DiskSaveCount,
    long DebounceScheduleCount,
    long DebounceCoalesceCount,
    long DebounceExecuteCount,
    long DiskSaveFailureCount,
    long ConcurrentSavePeak);
