/*
 * Collects live performance figures for a HUD overlay. A static profiler keeps a smoothed cost per
 * module, and a singleton service combines CPU, memory, UI frame rate, DSP load and dropout counts
 * into an immutable snapshot. Audio callbacks feed RecordAudioCallback, which also charges the
 * profiler's AudioCapture slot, and UI frames increment a counter. Each Sample call turns these
 * into rates since the previous call, asks the profiler for the heaviest module, and publishes the
 * snapshot under a lock. ResetSession clears the service state and the profiler together.
 */
using System.Diagnostics;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Diagnostics;

public static class PerformanceModuleProfiler
{
    /// <summary>
    /// Exponential moving average: new = old × 0.85 + sample × 0.15, so starting from 0 a steady 2
    /// ms sample gives 0.3, then 0.555, and approaches 2 ms.
    /// </summary>
    private const double EmaRetain = 0.85;
    private const double EmaWeight = 0.15;
    /// <summary>
    /// A module is reported as heavy only once its smoothed cost rises above 0.75 ms.
    /// </summary>
    private const double HeavyThresholdMs = 0.75;

    /// <summary>
    /// One slot per enum value, indexed by the module's integer value; the bounds check in Record
    /// skips values outside this range.
    /// </summary>
    private static readonly double[] Costs = new double[Enum.GetValues<PerformanceMonitorModule>().Length];
    private static readonly object Gate = new();

    public static void Record(PerformanceMonitorModule module, double elapsedMs)
    {
        if (!PerformanceMonitorService.IsEnabled || module == PerformanceMonitorModule.None)
            return;

        if (!double.IsFinite(elapsedMs) || elapsedMs < 0)
            return;

        int idx = (int)module;
        if (idx < 0 || idx >= Costs.Length)
            return;

        lock (Gate)
        {
            // For example, a stored 1.0 ms plus a 3.0 ms sample becomes 0.85 + 0.45 = 1.3 ms.
            Costs[idx] = Costs[idx] * EmaRetain + elapsedMs * EmaWeight;
        }
    }

    public static PerformanceMonitorModule ResolveHeaviestModule()
    {
        lock (Gate)
        {
            PerformanceMonitorModule heaviest = PerformanceMonitorModule.None;
            // Seeding the running maximum with the threshold means that if no module exceeds 0.75
            // ms, None is returned.
            double heaviestMs = HeavyThresholdMs;

            // Slot 0 is skipped, and the strict comparison lets the lower index win a tie.
            for (int idx = 1; idx < Costs.Length; idx++)
            {
                double ms = Costs[idx];
                if (ms <= heaviestMs)
                    continue;

                heaviestMs = ms;
                heaviest = (PerformanceMonitorModule)idx;
            }

            return heaviest;
        }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            Array.Clear(Costs);
        }
    }
}

/// <summary>
/// Lightweight in-process performance telemetry for the live DSP pipeline.
/// UI FPS is counted from <see cref="NotifyUiFrame"/>.
/// Zero overhead when <see cref="IsEnabled"/> is false.
/// </summary>
public sealed class PerformanceMonitorService
{
    public const int SampleIntervalMs = 1000;
    public const int PerfLogIntervalMs = 8000;

    /// <summary>
    /// Lazy creates the single shared instance once, even when first accessed from several threads.
    /// </summary>
    private static readonly Lazy<PerformanceMonitorService> Shared = new(() => new PerformanceMonitorService());

    private readonly Process _process = Process.GetCurrentProcess();
    private readonly object _gate = new();

    private TimeSpan _lastCpuTime;
    private long _lastSampleTicks;
    private long _uiFpsWindowStartTicks;
    private int _uiFrameCount;
    private double _uiFps;
    private double? _dspLoadPercent;
    private bool _dspAvailable;
    private long _dropoutCount;
    private long _lastPerfLogTicks;
    private bool _debugPerfLogsEnabled;
    /// <summary>
    /// Empty starting snapshot; ResetSession restores the same values.
    /// </summary>
    private PerformanceHudSnapshot _snapshot = new(
        CpuPercent: null,
        DspLoadPercent: null,
        DspAvailable: false,
        UiFps: 0,
        RamMegabytes: 0,
        DropoutCount: 0,
        HeavyModule: PerformanceMonitorModule.None);

    /// <summary>Global HUD / profiling switch. Kill-switch to zero observer overhead.</summary>
    public static bool IsEnabled { get; set; } = true;

    public static PerformanceMonitorService Instance => Shared.Value;

    /// <summary>True when the global monitoring flag is enabled.</summary>
    public static bool IsProfilingActive => IsEnabled;

    public PerformanceHudSnapshot CurrentSnapshot
    {
        get
        {
            lock (_gate)
                return _snapshot;
        }
    }

    public void SetDebugPerfLogsEnabled(bool enabled)
    {
        _debugPerfLogsEnabled = enabled;
    }

    /// <summary>Call once per UI frame (e.g. CompositionTarget.Rendering) when enabled.</summary>
    public void NotifyUiFrame()
    {
        if (!IsEnabled)
            return;

        // Interlocked is used because Sample swaps this counter to zero, possibly from another
        // thread.
        Interlocked.Increment(ref _uiFrameCount);
    }

    /// <summary>
    /// Updates the smoothed DSP load from one audio callback's processing time relative to its buffer duration.
    /// </summary>
    public void RecordAudioCallback(double processingMs, double bufferDurationMs)
    {
        if (!IsEnabled || bufferDurationMs <= 0)
            return;

        // Load is processing time as a share of buffer time, e.g. 2.5 ms over a 10 ms buffer gives
        // 25%.
        double loadPercent = processingMs / bufferDurationMs * 100.0;
        if (!double.IsFinite(loadPercent))
            return;

        lock (_gate)
        {
            _dspAvailable = true;
            // The first callback seeds the value directly; later ones blend in 20%, so prev 25 and
            // new 50 give 30.
            _dspLoadPercent = _dspLoadPercent is { } prev
                ? prev * 0.8 + loadPercent * 0.2
                : loadPercent;
        }

        PerformanceModuleProfiler.Record(PerformanceMonitorModule.AudioCapture, processingMs);
    }

    public void ReportDropouts(long totalDropouts)
    {
        if (!IsEnabled)
            return;

        // Stores the caller's running total rather than adding to it; negative totals are clamped
        // to 0.
        Interlocked.Exchange(ref _dropoutCount, Math.Max(0, totalDropouts));
    }

    /// <summary>Samples process CPU / memory / UI FPS. Returns the latest cached snapshot when disabled.</summary>
    public PerformanceHudSnapshot Sample()
    {
        if (!IsEnabled)
            return CurrentSnapshot;

        long now = Environment.TickCount64;

        double? cpuPercent = null;
        // Without a baseline there is no CPU delta, so CPU stays null on the first call after
        // construction.
        if (_lastSampleTicks > 0)
        {
            long elapsedMs = Math.Max(1, now - _lastSampleTicks);
            TimeSpan cpuDelta = _process.TotalProcessorTime - _lastCpuTime;
            double cpuMs = cpuDelta.TotalMilliseconds;
            int cores = Math.Max(1, Environment.ProcessorCount);
            // Normalised by core count: 400 ms of CPU time over 1000 ms on 4 cores gives 10%.
            cpuPercent = cpuMs / (elapsedMs * cores) * 100.0;
            if (!double.IsFinite(cpuPercent.Value))
                cpuPercent = null;
        }

        _lastCpuTime = _process.TotalProcessorTime;
        _lastSampleTicks = now;

        // Reads and zeroes the frame counter in one step, so frames arriving during sampling go
        // into the next window.
        int frames = Interlocked.Exchange(ref _uiFrameCount, 0);
        if (_uiFpsWindowStartTicks <= 0)
            _uiFpsWindowStartTicks = now;

        long windowMs = Math.Max(1, now - _uiFpsWindowStartTicks);
        // Example: 60 frames over a 1000 ms window gives 60 fps.
        double fps = frames * 1000.0 / windowMs;
        _uiFpsWindowStartTicks = now;
        _uiFps = fps;

        long ramMegabytes;
        try
        {
            _process.Refresh();
            // Integer division truncates bytes to whole megabytes.
            ramMegabytes = Math.Max(0, _process.WorkingSet64 / (1024 * 1024));
        }
        catch
        {
            // If reading the process working set throws, managed heap size is reported instead.
            ramMegabytes = Math.Max(0, GC.GetTotalMemory(false) / (1024 * 1024));
        }

        double? dsp;
        bool dspAvailable;
        long dropouts;
        // These three fields are copied together under the same lock that RecordAudioCallback
        // uses.
        lock (_gate)
        {
            dsp = _dspLoadPercent;
            dspAvailable = _dspAvailable;
            dropouts = _dropoutCount;
        }

        PerformanceMonitorModule heavyModule = PerformanceModuleProfiler.ResolveHeaviestModule();

        PerformanceHudSnapshot snapshot = new(
            CpuPercent: cpuPercent,
            DspLoadPercent: dsp,
            DspAvailable: dspAvailable,
            UiFps: _uiFps,
            RamMegabytes: ramMegabytes,
            DropoutCount: dropouts,
            HeavyModule: heavyModule);

        lock (_gate)
            _snapshot = snapshot;

        MaybeLogPerf(snapshot, now);
        return snapshot;
    }

    private void MaybeLogPerf(PerformanceHudSnapshot snapshot, long nowTicks)
    {
        if (!_debugPerfLogsEnabled)
            return;

        // Logs at most once every 8000 ms; the first eligible sample always logs because the
        // timestamp starts at 0.
        if (_lastPerfLogTicks > 0 && nowTicks - _lastPerfLogTicks < PerfLogIntervalMs)
            return;

        _lastPerfLogTicks = nowTicks;
        ZenveTecDiag.Log(PerformanceHudPresentationHelper.FormatPerfLogLine(snapshot));
    }

    /// <summary>Clears session counters when capture stops.</summary>
    public void ResetSession()
    {
        lock (_gate)
        {
            // Setting the CPU baseline here lets the next Sample compute a CPU figure measured
            // from the reset.
            _lastCpuTime = _process.TotalProcessorTime;
            _lastSampleTicks = Environment.TickCount64;
            _uiFpsWindowStartTicks = 0;
            _uiFrameCount = 0;
            _uiFps = 0;
            _dspLoadPercent = null;
            _dspAvailable = false;
            _dropoutCount = 0;
            _lastPerfLogTicks = 0;
            _snapshot = new PerformanceHudSnapshot(
                CpuPercent: null,
                DspLoadPercent: null,
                DspAvailable: false,
                UiFps: 0,
                RamMegabytes: 0,
                DropoutCount: 0,
                HeavyModule: PerformanceMonitorModule.None);
        }

        // The profiler has its own lock, so it is cleared after this service's lock is released.
        PerformanceModuleProfiler.Reset();
    }
}
