/*
 * Turns per-render-pass figures for the live RTA chart into a stored snapshot and throttled log
 * lines, adding allocation and gen0 GC figures measured over a rolling window. A caller samples
 * allocated bytes with BeginRenderFrameAllocSample before a render pass and hands that value to
 * Record afterwards, along with the pass's snapshot. The window and throttle state are static
 * fields shared by every caller, with no locking. LiveRtaRenderDiagnostics gives each log category
 * its own throttle timestamp and interval (2 s or 5 s).
 */
using System.Runtime;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

/// <summary>
/// Figures for one render pass; Record overwrites the last three fields with its own measurements
/// before storing the snapshot.
/// </summary>
public sealed record LiveRtaPerfSnapshot(
    double FftFps,
    double UiFps,
    double RenderMs,
    double BarUpdateMs,
    double PlotInvalidateMs,
    int SkippedFrames,
    int Bands,
    int AvgDepth,
    bool PlotModelRecreated,
    bool AxesRecreated,
    bool BarsRecreated,
    int DispatcherQueue,
    long LatestFrameAgeMs,
    UiPerformanceMode UiMode,
    double AllocatedBytesPerSec,
    int Gen0Collections,
    long FrameAllocBytes);

/// <summary>Throttled perf logging for the live RTA chart.</summary>
public static class LiveRtaPerfDiagnostics
{
    /// <summary>
    /// Minimum gap in milliseconds between the three-line log bursts written by Record.
    /// </summary>
    private const int LogIntervalMs = 2000;
    private static long _lastLogTicks;

    /// <summary>
    /// Tick at which the current allocation window began; zero means no window is open, so the next
    /// Record opens one.
    /// </summary>
    private static long _windowStartTicks;
    private static long _windowAllocBytes;
    private static int _windowGen0Start;
    private static int _windowRenderFrames;

    public static LiveRtaPerfSnapshot? LastSnapshot { get; private set; }

    public static void ResetSession()
    {
        _lastLogTicks = 0;
        _windowStartTicks = 0;
        _windowAllocBytes = 0;
        // Takes the gen0 baseline now, and Record takes it again when it opens the next window.
        _windowGen0Start = GC.CollectionCount(0);
        _windowRenderFrames = 0;
        LastSnapshot = null;
    }

    /// <summary>Samples the total allocated bytes before a render pass (call from UI render pass).</summary>
    public static long BeginRenderFrameAllocSample() => GC.GetTotalAllocatedBytes(true);

    public static void Record(LiveRtaPerfSnapshot snapshot, long allocBeforeBytes)
    {
        var after = GC.GetTotalAllocatedBytes(true);
        // Clamped at zero so a negative difference is never added to the window total.
        var frameAlloc = Math.Max(0L, after - allocBeforeBytes);
        var now = Environment.TickCount64;

        // First frame after a reset or construction opens the window at the current tick.
        if (_windowStartTicks <= 0)
        {
            _windowStartTicks = now;
            _windowGen0Start = GC.CollectionCount(0);
        }

        _windowAllocBytes += frameAlloc;
        _windowRenderFrames++;

        // The floor of 1 avoids dividing by zero on a window's first frame, which then reports
        // frameAlloc*1000 bytes/s; e.g. 300000 bytes over 1500 ms gives 200000 bytes/s.
        var windowMs = Math.Max(1, now - _windowStartTicks);
        var allocPerSec = _windowAllocBytes * 1000.0 / windowMs;
        var gen0Delta = GC.CollectionCount(0) - _windowGen0Start;

        LastSnapshot = snapshot with
        {
            AllocatedBytesPerSec = allocPerSec,
            Gen0Collections = gen0Delta,
            FrameAllocBytes = frameAlloc
        };

        // LastSnapshot is updated on every frame, but logging only happens on the first call or
        // once 2000 ms have passed since the last log.
        if (_lastLogTicks > 0 && now - _lastLogTicks < LogIntervalMs)
            return;

        _lastLogTicks = now;
        // Any mode other than Lite is printed as Standard.
        var mode = snapshot.UiMode == UiPerformanceMode.Lite ? "Lite" : "Standard";

        DiagnosticLog.LiveRta(
            $"[LiveRTA.Perf] uiFps={snapshot.UiFps:0.0} renderMs={snapshot.RenderMs:0.1} " +
            $"dispatcherQueue={snapshot.DispatcherQueue} allocatedBytesPerSec={allocPerSec:0} " +
            $"gen0={gen0Delta} skippedFrames={snapshot.SkippedFrames}");
        DiagnosticLog.LiveRta(
            $"[LiveRTA.Perf] fftFps={snapshot.FftFps:0.0} barUpdateMs={snapshot.BarUpdateMs:0.1} " +
            $"plotInvalidateMs={snapshot.PlotInvalidateMs:0.1} frameAllocBytes={frameAlloc} bands={snapshot.Bands} " +
            $"avgDepth={snapshot.AvgDepth} mode={mode}");

        DiagnosticLog.LiveRta(
            $"[LiveRTA.Perf] plotModelRecreated={snapshot.PlotModelRecreated.ToString().ToLowerInvariant()} " +
            $"axesRecreated={snapshot.AxesRecreated.ToString().ToLowerInvariant()} " +
            $"barsRecreated={snapshot.BarsRecreated.ToString().ToLowerInvariant()} " +
            $"latestFrameAgeMs={snapshot.LatestFrameAgeMs}");

        // Restarting the window after each log means the next rate and gen0 count cover only the
        // time since this log.
        _windowStartTicks = now;
        _windowAllocBytes = 0;
        _windowGen0Start = GC.CollectionCount(0);
        _windowRenderFrames = 0;
    }

    /// <summary>
    /// Text for the on-screen status line, built only from the caller's snapshot without touching
    /// the window state.
    /// </summary>
    public static string FormatStatusOverlay(LiveRtaPerfSnapshot snapshot)
        => $"RTA FPS: {snapshot.UiFps:0} | Render: {snapshot.RenderMs:0.0} ms | Skip: {snapshot.SkippedFrames} | " +
           $"Avg: {snapshot.AvgDepth} | {snapshot.UiMode}";
}

public static class LiveRtaRenderDiagnostics
{
    private static long _lastRenderLogTicks;
    private static long _lastFftLogTicks;
    private static long _lastBandingLogTicks;
    private static long _lastAverageLogTicks;

    private static double _lastCanvasPaintMs;

    public static double LastCanvasPaintMs => _lastCanvasPaintMs;

    public static void NoteCanvasPaintMs(double paintMs) => _lastCanvasPaintMs = paintMs;

    public static void LogRenderThrottled(
        LiveRtaRenderScheduler.LiveRtaRenderStats stats,
        bool reusedBars,
        bool plotModelRecreated,
        string renderer)
    {
        var now = Environment.TickCount64;
        // The first call always logs because the timestamp starts at zero.
        if (_lastRenderLogTicks > 0 && now - _lastRenderLogTicks < 2000)
            return;

        _lastRenderLogTicks = now;
        DiagnosticLog.LiveRta(
            $"[LiveRTA.Render] renderer={renderer} bars={stats.Bands} renderMs={stats.RenderMs:0.0} " +
            $"paintMs={_lastCanvasPaintMs:0.0} fps={stats.ConfiguredUiFps} uiFps={stats.ActualUiFpsEstimate:0.0} " +
            $"fftFps={stats.FftFpsEstimate:0.0} skipped={stats.TotalFramesSkipped} reusedBars={reusedBars.ToString().ToLowerInvariant()}");
    }

    public static void LogBandingThrottled(RtaDisplayResolution resolution, int bandCount, bool cached)
    {
        var now = Environment.TickCount64;
        // Banding and averaging logs use a longer 5000 ms interval.
        if (_lastBandingLogTicks > 0 && now - _lastBandingLogTicks < 5000)
            return;

        _lastBandingLogTicks = now;
        DiagnosticLog.LiveRta(
            $"[LiveRTA.Banding] resolution={RtaDisplayResolutionHelper.ToShortChartLabel(resolution)} " +
            $"bands={bandCount} cached={cached.ToString().ToLowerInvariant()}");
    }

    public static void LogAverageThrottled(int depth, double alpha)
    {
        var now = Environment.TickCount64;
        if (_lastAverageLogTicks > 0 && now - _lastAverageLogTicks < 5000)
            return;

        _lastAverageLogTicks = now;
        DiagnosticLog.LiveRta($"[LiveRTA.Average] depth={depth} alpha={alpha:0.00}");
    }

    public static void LogFftPublishThrottled(int fftFpsEstimate)
    {
        var now = Environment.TickCount64;
        if (_lastFftLogTicks > 0 && now - _lastFftLogTicks < 2000)
            return;

        _lastFftLogTicks = now;
        DiagnosticLog.LiveRta($"[LiveRTA.FFT] fftFps={fftFpsEstimate:0}");
    }
}
