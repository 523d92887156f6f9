/*
 * Collects timing and fault counters for one audio I/O session and turns them into a diagnostics
 * snapshot with a health grade. BeginSession stores the device and format details, clears the
 * counters and records GC baselines. The audio callback path then feeds OnCallback and the Record
 * and Set methods, while CaptureSnapshot reads every field and derives milliseconds, percentages
 * and health from them. Updates use Interlocked and Volatile instead of locks, so a snapshot is a
 * set of separate reads rather than one consistent cut. Log output is throttled by elapsed time.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace MineLix.Services.Audio;

/// <summary>Low-overhead audio I/O counters; lock-free so they can be updated from the callback thread.</summary>
public sealed class AudioIoPerformanceCounters
{
    /// <summary>
    /// Process-wide instance; nothing here stops other instances from being created.
    /// </summary>
    public static AudioIoPerformanceCounters Shared { get; } = new();

    private long _callbacks;
    /// <summary>
    /// Sum of gaps between consecutive callbacks, in Stopwatch ticks; n callbacks contribute n-1
    /// gaps.
    /// </summary>
    private long _callbackIntervalSumTicks;
    private long _callbackIntervalMaxTicks;
    private long _callbackDurationMaxTicks;
    /// <summary>
    /// Zero means no callback has been seen yet, so the first callback after a reset adds no
    /// interval.
    /// </summary>
    private long _lastCallbackTicks;
    /// <summary>
    /// Counts both late arrivals and overlong DSP work, so one callback can add 2.
    /// </summary>
    private long _lateCallbacks;
    private long _droppedBuffers;
    private long _inputOverruns;
    private long _outputUnderruns;
    private long _dspTimeSumTicks;
    private long _bufferDurationSumTicks;
    private int _bufferFrames;
    private int _inputSampleRateHz;
    private int _outputSampleRateHz;
    private int _captureQueueDepth;
    private int _captureQueueDepthMax;
    private int _captureQueueCapacity;
    private int _analysisWorkerBacklog;
    private int _analysisWorkerBacklogMax;
    /// <summary>
    /// Stored as an int 0/1 flag so Volatile reads and writes can be used.
    /// </summary>
    private int _resamplerActive;
    private double _resamplerRatio = 1d;
    private string _backend = "—";
    private string _deviceName = string.Empty;
    private string _captureFormat = string.Empty;
    private string _playbackFormat = string.Empty;
    /// <summary>
    /// Health floor set by MarkWarning and MarkCritical; only ResetCounters clears it.
    /// </summary>
    private AudioIoHealthState _forcedHealth = AudioIoHealthState.Good;
    /// <summary>
    /// GC collection counts at session start; snapshots report the difference.
    /// </summary>
    private int _sessionGen0Start;
    private int _sessionGen1Start;
    private int _sessionGen2Start;
    /// <summary>
    /// Environment.TickCount64 values in milliseconds, used only to throttle log output.
    /// </summary>
    private long _lastDropLogTicks;
    private long _lastStateLogTicks;

    public void BeginSession(
        string backend,
        string deviceName,
        int inputSampleRateHz,
        int outputSampleRateHz,
        string captureFormat,
        string playbackFormat,
        bool resamplerActive,
        double resamplerRatio)
    {
        _backend = backend;
        _deviceName = deviceName;
        _inputSampleRateHz = inputSampleRateHz;
        _outputSampleRateHz = outputSampleRateHz;
        _captureFormat = captureFormat;
        _playbackFormat = playbackFormat;
        Volatile.Write(ref _resamplerActive, resamplerActive ? 1 : 0);
        _resamplerRatio = resamplerRatio;
        // Clears counters and forced health before the GC baselines are taken.
        ResetCounters();
        _sessionGen0Start = GC.CollectionCount(0);
        _sessionGen1Start = GC.CollectionCount(1);
        _sessionGen2Start = GC.CollectionCount(2);
        // The "session_" prefix bypasses the 500 ms state-log throttle, so a session start is
        // always logged.
        PublishStateChange($"session_begin backend={backend} inSr={inputSampleRateHz} outSr={outputSampleRateHz}");
    }

    /// <summary>
    /// Leaves the current queue depth, backlog, buffer frames, sample rates, GC baselines and log
    /// timestamps untouched; only the maxima are set back to 0.
    /// </summary>
    public void ResetCounters()
    {
        Interlocked.Exchange(ref _callbacks, 0);
        Interlocked.Exchange(ref _callbackIntervalSumTicks, 0);
        Interlocked.Exchange(ref _callbackIntervalMaxTicks, 0);
        Interlocked.Exchange(ref _callbackDurationMaxTicks, 0);
        Interlocked.Exchange(ref _lastCallbackTicks, 0);
        Interlocked.Exchange(ref _lateCallbacks, 0);
        Interlocked.Exchange(ref _droppedBuffers, 0);
        Interlocked.Exchange(ref _inputOverruns, 0);
        Interlocked.Exchange(ref _outputUnderruns, 0);
        Interlocked.Exchange(ref _dspTimeSumTicks, 0);
        Interlocked.Exchange(ref _bufferDurationSumTicks, 0);
        Volatile.Write(ref _captureQueueDepthMax, 0);
        Volatile.Write(ref _analysisWorkerBacklogMax, 0);
        _forcedHealth = AudioIoHealthState.Good;
    }

    /// <summary>
    /// Non-positive values are ignored, keeping the last good value; the rate given here replaces
    /// the input rate used for the latency figure.
    /// </summary>
    public void SetBufferFrames(int frames, int sampleRateHz)
    {
        if (frames > 0)
            Volatile.Write(ref _bufferFrames, frames);
        if (sampleRateHz > 0)
            Volatile.Write(ref _inputSampleRateHz, sampleRateHz);
    }

    public void SetQueueDepth(int depth, int capacity)
    {
        Volatile.Write(ref _captureQueueDepth, depth);
        Volatile.Write(ref _captureQueueCapacity, capacity);
        // Queue depth also counts as analysis backlog until SetAnalysisWorkerBacklog overwrites
        // it.
        Volatile.Write(ref _analysisWorkerBacklog, depth);
        UpdateMax(ref _captureQueueDepthMax, depth);
        UpdateMax(ref _analysisWorkerBacklogMax, depth);
    }

    public void SetAnalysisWorkerBacklog(int pending)
    {
        Volatile.Write(ref _analysisWorkerBacklog, pending);
        UpdateMax(ref _analysisWorkerBacklogMax, pending);
    }

    /// <summary>
    /// callbackTicks must be Stopwatch ticks, because CaptureSnapshot divides tick sums by
    /// Stopwatch.Frequency.
    /// </summary>
    public void OnCallback(long callbackTicks, long dspTicks, long bufferDurationTicks)
    {
        Interlocked.Increment(ref _callbacks);
        Interlocked.Add(ref _dspTimeSumTicks, Math.Max(0, dspTicks));
        Interlocked.Add(ref _bufferDurationSumTicks, Math.Max(0, bufferDurationTicks));
        UpdateMax(ref _callbackDurationMaxTicks, Math.Max(0, dspTicks));

        long prev = Interlocked.Exchange(ref _lastCallbackTicks, callbackTicks);
        // An interval is counted only when a previous timestamp exists and time moved forward.
        if (prev > 0 && callbackTicks > prev)
        {
            long delta = callbackTicks - prev;
            Interlocked.Add(ref _callbackIntervalSumTicks, delta);
            UpdateMax(ref _callbackIntervalMaxTicks, delta);
            // A gap longer than 1.5 buffer durations is late: with a 10 ms buffer, a 16 ms gap
            // counts.
            if (bufferDurationTicks > 0 && delta > bufferDurationTicks + (bufferDurationTicks / 2))
                Interlocked.Increment(ref _lateCallbacks);
        }

        // DSP time above 90% of the buffer duration is also late, for example 9.5 ms of work on a
        // 10 ms buffer.
        if (bufferDurationTicks > 0 && dspTicks > (bufferDurationTicks * 9L / 10L))
            Interlocked.Increment(ref _lateCallbacks);
    }

    /// <summary>
    /// Each dropped buffer is counted both as a drop and as an input overrun; zero or negative
    /// counts are ignored.
    /// </summary>
    public void RecordDroppedBuffers(long count)
    {
        if (count <= 0)
            return;
        Interlocked.Add(ref _droppedBuffers, count);
        Interlocked.Add(ref _inputOverruns, count);
        PublishDrop(count);
    }

    /// <summary>
    /// Records the samples <paramref name="queue"/> dropped since <paramref name="lastReported"/>
    /// (the engine's watermark of its queue's drop total, which only grows) and moves the
    /// watermark, so no drop is counted twice.
    /// </summary>
    public void RecordQueueOverflow(AudioBufferQueue queue, ref long lastReported)
    {
        long totalDropped = queue.OverflowDroppedSamples;
        long reported = Interlocked.Read(ref lastReported);
        // Example: watermark 100 and queue total 160 record 60 drops and move the watermark to
        // 160.
        if (totalDropped <= reported)
            return;
        Interlocked.Exchange(ref lastReported, totalDropped);
        RecordDroppedBuffers(totalDropped - reported);
    }

    public void RecordOutputUnderrun()
    {
        Interlocked.Increment(ref _outputUnderruns);
        PublishDrop(1);
    }

    public void MarkCritical(string reason)
    {
        // Critical stays in force until ResetCounters, whatever the counters show.
        _forcedHealth = AudioIoHealthState.Critical;
        PublishStateChange("critical " + reason);
    }

    public void MarkWarning(string reason)
    {
        // Only raises the floor, so an earlier Critical is kept.
        if (_forcedHealth < AudioIoHealthState.Warning)
            _forcedHealth = AudioIoHealthState.Warning;
        PublishStateChange("warning " + reason);
    }

    public AudioIoDiagnosticsSnapshot CaptureSnapshot()
    {
        // At least 1, so the divisions below cannot divide by zero.
        long n = Math.Max(1, Interlocked.Read(ref _callbacks));
        long intervalSum = Interlocked.Read(ref _callbackIntervalSumTicks);
        long intervalMax = Interlocked.Read(ref _callbackIntervalMaxTicks);
        long durationMax = Interlocked.Read(ref _callbackDurationMaxTicks);
        long dspSum = Interlocked.Read(ref _dspTimeSumTicks);
        long bufferSum = Interlocked.Read(ref _bufferDurationSumTicks);
        double tickHz = StopwatchTickFrequency;

        // Average gap in ms over n-1 gaps: 3 callbacks with 20 ms of total gap give 10 ms.
        double avgDelta = n > 1 ? intervalSum / (double)(n - 1) / tickHz * 1000d : 0;
        double deltaMaxMs = intervalMax / tickHz * 1000d;
        double durationMaxMs = durationMax / tickHz * 1000d;
        // Jitter is the largest gap minus the average, floored at 0.
        double jitterMs = Math.Max(0, deltaMaxMs - avgDelta);

        int bufferFrames = Volatile.Read(ref _bufferFrames);
        int sr = Volatile.Read(ref _inputSampleRateHz);
        // Latency of one buffer: 480 frames at 48000 Hz give 10 ms.
        double latencyMs = bufferFrames > 0 && sr > 0 ? bufferFrames * 1000d / sr : 0;
        // Share of buffer time spent in DSP: 7 ms of work per 10 ms of audio gives 70%.
        double dspPct = bufferSum > 0 ? dspSum * 100d / bufferSum : 0;

        long drops = Interlocked.Read(ref _droppedBuffers);
        long late = Interlocked.Read(ref _lateCallbacks);
        long outputUnder = Interlocked.Read(ref _outputUnderruns);
        var health = EvaluateHealth(dspPct, drops, late, outputUnder);

        return new AudioIoDiagnosticsSnapshot(
            _backend,
            _deviceName,
            sr,
            Volatile.Read(ref _outputSampleRateHz),
            _captureFormat,
            _playbackFormat,
            bufferFrames,
            latencyMs,
            avgDelta,
            deltaMaxMs,
            durationMaxMs,
            jitterMs,
            Interlocked.Read(ref _callbacks),
            Interlocked.Read(ref _inputOverruns),
            outputUnder,
            drops,
            ZenveTecDiag.DroppedDiagEventCount,
            late,
            Volatile.Read(ref _resamplerActive) != 0,
            _resamplerRatio,
            Volatile.Read(ref _captureQueueDepth),
            Volatile.Read(ref _captureQueueDepthMax),
            Volatile.Read(ref _captureQueueCapacity),
            Volatile.Read(ref _analysisWorkerBacklog),
            Volatile.Read(ref _analysisWorkerBacklogMax),
            dspPct,
            GC.CollectionCount(0) - _sessionGen0Start,
            GC.CollectionCount(1) - _sessionGen1Start,
            GC.CollectionCount(2) - _sessionGen2Start,
            health);
    }

    private AudioIoHealthState EvaluateHealth(double dspPct, long drops, long late, long underruns)
    {
        // Any drop or underrun since the session began makes the session Critical.
        if (_forcedHealth == AudioIoHealthState.Critical || drops > 0 || underruns > 0)
            return AudioIoHealthState.Critical;
        if (dspPct >= 90)
            return AudioIoHealthState.Critical;
        // More than 8 late callbacks, or DSP load of 70% or more, gives Warning.
        if (_forcedHealth == AudioIoHealthState.Warning || late > 8 || dspPct >= 70)
            return AudioIoHealthState.Warning;
        return AudioIoHealthState.Good;
    }

    private static long StopwatchTickFrequency => Stopwatch.Frequency;

    private void PublishDrop(long count)
    {
        // At most one drop log per second; drops inside that window are still counted but not
        // logged.
        long now = Environment.TickCount64;
        if (now - _lastDropLogTicks < 1000)
            return;
        _lastDropLogTicks = now;
        ZenveTecDiag.TryEnqueue(
            AudioDiagSeverity.Warning,
            AudioDiagTemplate.AudioIoDrop,
            count,
            Interlocked.Read(ref _droppedBuffers),
            0L,
            0L);
    }

    private void PublishStateChange(string detail)
    {
        long now = Environment.TickCount64;
        // State messages within 500 ms of the last one are dropped unless they start with
        // "session_".
        if (now - _lastStateLogTicks < 500 && !detail.StartsWith("session_", StringComparison.Ordinal))
            return;
        _lastStateLogTicks = now;
        ZenveTecDiag.Log(AudioDiagSeverity.Info, "[AudioIo] " + detail);
    }

    /// <summary>
    /// Compare-and-swap loop: retries when another thread changed the value between the read and
    /// the swap, and stops once the stored value is at least value.
    /// </summary>
    private static void UpdateMax(ref long location, long value)
    {
        long snap;
        do
        {
            snap = Volatile.Read(ref location);
            if (value <= snap)
                return;
        }
        while (Interlocked.CompareExchange(ref location, value, snap) != snap);
    }

    private static void UpdateMax(ref int location, int value)
    {
        int snap;
        do
        {
            snap = Volatile.Read(ref location);
            if (value <= snap)
                return;
        }
        while (Interlocked.CompareExchange(ref location, value, snap) != snap);
    }
}
