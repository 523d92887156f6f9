/*
 * Keeps process-wide long counters that the settings store and save scheduler increment from any
 * thread, and returns them as one snapshot. Every write goes through Interlocked, so increments
 * from concurrent loads and saves are not lost. Capture reads each field atomically but one after
 * another, so a snapshot is not one consistent instant: a save finishing mid-capture can show up
 * in one count and not in another. Durations are stored as ticks and converted to milliseconds
 * only in Capture.
 */
using System.Threading;
using MineLix.Services.Ui;

namespace MineLix.Services;

/// <summary>
/// P1-B: process-wide counters for AppSettings I/O (loads, cache hits, saves, debounce). The
/// store and the debounced scheduler record into them; <see cref="Capture"/> reads them all at
/// once.
/// </summary>
public static class AppSettingsPerformanceCounters
{
    private static long _initializeRequested;
    private static long _diskLoad;
    private static long _cacheHit;
    private static long _explicitReload;
    private static long _defaultCreated;
    private static long _jsonDeserialize;
    private static long _migration;
    private static long _loadFailure;
    private static long _currentRead;
    private static long _currentReplace;
    private static long _settingsInstanceCreated;
    /// <summary>
    /// Holds the ticks of the most recent load. Exchange overwrites the value, so with overlapping
    /// loads the last one to finish wins.
    /// </summary>
    private static long _loadDurationLastTicks;
    /// <summary>
    /// Nothing in this class lowers or resets any counter, so every value here accumulates for the
    /// life of the process.
    /// </summary>
    private static long _loadDurationMaxTicks;
    private static long _diskSave;
    private static long _debounceSchedule;
    private static long _debounceCoalesce;
    private static long _debounceExecute;
    private static long _diskSaveFailure;
    /// <summary>
    /// This is the number of saves in progress right now. It stays accurate only while every
    /// BeginSave is matched by exactly one EndSave.
    /// </summary>
    private static long _concurrentSaves;
    /// <summary>
    /// Holds the highest value _concurrentSaves ever reached. For example, two overlapping saves
    /// raise it to 2, and it stays at 2 after both end.
    /// </summary>
    private static long _concurrentSavePeak;

    public static void RecordInitializeRequested() => Interlocked.Increment(ref _initializeRequested);
    public static void RecordDiskLoad() => Interlocked.Increment(ref _diskLoad);
    public static void RecordCacheHit() => Interlocked.Increment(ref _cacheHit);
    public static void RecordExplicitReload() => Interlocked.Increment(ref _explicitReload);
    public static void RecordDefaultCreated() => Interlocked.Increment(ref _defaultCreated);
    public static void RecordJsonDeserialize() => Interlocked.Increment(ref _jsonDeserialize);
    public static void RecordMigration() => Interlocked.Increment(ref _migration);
    public static void RecordLoadFailure() => Interlocked.Increment(ref _loadFailure);
    public static void RecordCurrentRead() => Interlocked.Increment(ref _currentRead);
    public static void RecordCurrentReplace() => Interlocked.Increment(ref _currentReplace);
    public static void RecordSettingsInstanceCreated() => Interlocked.Increment(ref _settingsInstanceCreated);
    public static void RecordDiskSave() => Interlocked.Increment(ref _diskSave);
    public static void RecordDiskSaveFailure() => Interlocked.Increment(ref _diskSaveFailure);
    public static void RecordDebounceSchedule() => Interlocked.Increment(ref _debounceSchedule);
    public static void RecordDebounceCoalesce() => Interlocked.Increment(ref _debounceCoalesce);
    public static void RecordDebounceExecute() => Interlocked.Increment(ref _debounceExecute);

    /// <summary>Stores the last load time and raises the maximum when this one is longer.</summary>
    public static void RecordLoadDuration(TimeSpan elapsed)
    {
        long ticks = elapsed.Ticks;
        Interlocked.Exchange(ref _loadDurationLastTicks, ticks);
        UiPerformanceCounters.UpdateMax(ref _loadDurationMaxTicks, ticks);
    }

    /// <summary>
    /// Call on entering a save; the peak keeps the most saves seen running at once. Pair each call
    /// with <see cref="EndSave"/>.
    /// </summary>
    public static void BeginSave()
    {
        // The peak uses the value Increment returned rather than a fresh read, so it records this
        // call's own count even if another save ends in between.
        long now = Interlocked.Increment(ref _concurrentSaves);
        UiPerformanceCounters.UpdateMax(ref _concurrentSavePeak, now);
    }

    public static void EndSave() => Interlocked.Decrement(ref _concurrentSaves);

    /// <summary>
    /// Arguments are positional and must follow the order of the AppSettingsPerformanceSnapshot
    /// constructor. The live concurrent-save count is not exported, only its peak. Ticks become
    /// milliseconds through TimeSpan, so 150,000 ticks reads as 15 ms.
    /// </summary>
    public static AppSettingsPerformanceSnapshot Capture() =>
        new(
            Interlocked.Read(ref _initializeRequested),
            Interlocked.Read(ref _diskLoad),
            Interlocked.Read(ref _cacheHit),
            Interlocked.Read(ref _explicitReload),
            Interlocked.Read(ref _defaultCreated),
            Interlocked.Read(ref _jsonDeserialize),
            Interlocked.Read(ref _migration),
            Interlocked.Read(ref _loadFailure),
            Interlocked.Read(ref _currentRead),
            Interlocked.Read(ref _currentReplace),
            Interlocked.Read(ref _settingsInstanceCreated),
            TimeSpan.FromTicks(Interlocked.Read(ref _loadDurationLastTicks)).TotalMilliseconds,
            TimeSpan.FromTicks(Interlocked.Read(ref _loadDurationMaxTicks)).TotalMilliseconds,
            Interlocked.Read(ref _diskSave),
            Interlocked.Read(ref _debounceSchedule),
            Interlocked.Read(ref _debounceCoalesce),
            Interlocked.Read(ref _debounceExecute),
            Interlocked.Read(ref _diskSaveFailure),
            Interlocked.Read(ref _concurrentSavePeak));
}
