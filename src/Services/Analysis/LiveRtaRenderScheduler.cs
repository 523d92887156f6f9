/*
 * Throttles chart redraws to a fixed frame rate chosen by the UI performance mode, and keeps
 * counters that describe how the renderer keeps up with incoming FFT frames. Callers report each
 * published FFT frame through NotifyFftFramePublished and then ask ShouldRenderNow. When that call
 * allows a render, the frames that arrived since the previous render, minus the one being drawn,
 * are counted as skipped. All times are Stopwatch timestamps, and a zero timestamp means the clock
 * for that counter has not started yet. The two FPS estimators measure over windows that restart
 * once they are older than two seconds. SnapshotStats calls both estimators, so taking a snapshot
 * can restart those windows.
 */
using System;
using System.Diagnostics;
using MineLix.Models;

namespace MineLix.Services.Analysis;

public sealed class LiveRtaRenderScheduler
{
    public const int StandardRenderFps = 30;
    public const int LiteRenderFps = 20;

    private long _lastRenderTicks;
    private long _renderWindowStartTicks;
    private int _fftFramesSinceRender;
    private int _renderCount;
    private int _renderCountInWindow;
    private int _totalFramesSkipped;
    private long _fftWindowStartTicks;
    private int _fftPublishCountInWindow;

    public int ResolveRenderFps(UiPerformanceMode mode) =>
        mode == UiPerformanceMode.Lite ? LiteRenderFps : StandardRenderFps;

    /// <summary>
    /// Rounds the period to whole milliseconds: 30 FPS gives 1000/30 = 33.3, which becomes 33 ms,
    /// and 20 FPS gives 50 ms. The Max guard keeps the result at 1 ms or more.
    /// </summary>
    public int ResolveRenderIntervalMs(UiPerformanceMode mode) =>
        Math.Max(1, (int)Math.Round(1000.0 / ResolveRenderFps(mode)));

    public void Reset()
    {
        _lastRenderTicks = 0;
        _renderWindowStartTicks = 0;
        _fftFramesSinceRender = 0;
        _renderCount = 0;
        _renderCountInWindow = 0;
        _totalFramesSkipped = 0;
        _fftWindowStartTicks = 0;
        _fftPublishCountInWindow = 0;
    }

    public void NotifyFftFramePublished()
    {
        var now = Stopwatch.GetTimestamp();
        if (_fftWindowStartTicks <= 0)
        {
            _fftWindowStartTicks = now;
        }

        _fftPublishCountInWindow++;
        _fftFramesSinceRender++;
    }

    public bool ShouldRenderNow(UiPerformanceMode mode, out int framesSkippedSinceLastRender)
    {
        framesSkippedSinceLastRender = 0;
        var intervalMs = ResolveRenderIntervalMs(mode);
        var now = Stopwatch.GetTimestamp();
        // Converts the millisecond interval into Stopwatch ticks so it can be compared directly
        // with timestamp differences.
        var intervalTicks = (long)(Stopwatch.Frequency * intervalMs / 1000.0);
        // A zero _lastRenderTicks means nothing has rendered yet, so the first call after
        // construction or Reset always renders.
        if (_lastRenderTicks > 0 && now - _lastRenderTicks < intervalTicks)
        {
            return false;
        }

        // One of the frames counted since the last render is the one being drawn now. For example,
        // 3 notifications count 2 skipped frames, and a render with no new notification counts 0
        // rather than -1.
        framesSkippedSinceLastRender = Math.Max(0, _fftFramesSinceRender - 1);
        _totalFramesSkipped += framesSkippedSinceLastRender;
        _fftFramesSinceRender = 0;
        _lastRenderTicks = now;
        _renderCount++;
        if (_renderWindowStartTicks <= 0)
        {
            _renderWindowStartTicks = now;
        }

        _renderCountInWindow++;
        return true;
    }

    public double EstimateFftFps()
    {
        var now = Stopwatch.GetTimestamp();
        var windowTicks = now - _fftWindowStartTicks;
        // Returns 0 before any frame has been published, and also when no ticks have elapsed,
        // which avoids a division by zero.
        if (_fftPublishCountInWindow <= 0 || windowTicks <= 0)
        {
            return 0;
        }

        // For example, 90 publishes over a window of 2.5 seconds' worth of ticks gives 36 FPS.
        var fps = _fftPublishCountInWindow * Stopwatch.Frequency / (double)windowTicks;
        // The returned rate still covers the full old window. Only the next estimate starts from a
        // fresh window, and NotifyFftFramePublished will not move the new start because it is
        // nonzero.
        if (windowTicks > Stopwatch.Frequency * 2)
        {
            _fftWindowStartTicks = now;
            _fftPublishCountInWindow = 0;
        }

        return fps;
    }

    public double EstimateUiFps()
    {
        var now = Stopwatch.GetTimestamp();
        var windowTicks = now - _renderWindowStartTicks;
        if (_renderCountInWindow <= 0 || windowTicks <= 0)
        {
            return 0;
        }

        // Same windowed rate as the FFT estimate, counting renders that ShouldRenderNow allowed.
        var fps = _renderCountInWindow * Stopwatch.Frequency / (double)windowTicks;
        if (windowTicks > Stopwatch.Frequency * 2)
        {
            _renderWindowStartTicks = now;
            _renderCountInWindow = 0;
        }

        return fps;
    }

    public LiveRtaRenderStats SnapshotStats(UiPerformanceMode mode, int bandCount, double renderMs) =>
        new(
            ConfiguredUiFps: ResolveRenderFps(mode),
            RenderCount: _renderCount,
            TotalFramesSkipped: _totalFramesSkipped,
            Bands: bandCount,
            RenderMs: renderMs,
            FftFpsEstimate: EstimateFftFps(),
            ActualUiFpsEstimate: EstimateUiFps());

    public sealed record LiveRtaRenderStats(
        int ConfiguredUiFps,
        int RenderCount,
        int TotalFramesSkipped,
        int Bands,
        double RenderMs,
        double FftFpsEstimate,
        double ActualUiFpsEstimate);
}
