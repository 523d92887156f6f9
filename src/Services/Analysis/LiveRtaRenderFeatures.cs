/*
 * Passes the newest band centre frequencies and levels from the build thread to the UI render
 * pass, keeping only the latest frame instead of a queue. Publish swaps the arrays in and bumps a
 * sequence number under a lock. The render side peeks or consumes; the gap between the published
 * and consumed sequences counts frames that were overwritten before being drawn. MarkRendered
 * closes that gap and reports the dropped frames to UI counters. A static flag selects the bitmap
 * canvas renderer.
 */
namespace MineLix.Services.Analysis;

/// <summary>UI-thread render path selection for the live RTA.</summary>
public static class LiveRtaRenderFeatureFlags
{
    /// <summary>Bitmap bar renderer on the render thread; falls back to OxyPlot on invalid output.</summary>
    public static bool UseFastLiveRtaCanvasRenderer { get; set; } = true;
}

/// <summary>Latest-only handoff from build thread to UI render pass (no FFT queue).</summary>
public sealed class LiveRtaRenderFrameBuffer
{
    /// <summary>
    /// Guards every mutable field below.
    /// </summary>
    private readonly object _gate = new();
    private double[] _centerHz = Array.Empty<double>();
    private double[] _levelDb = Array.Empty<double>();
    private long _publishSequence;
    private long _consumedSequence;
    private long _lastPublishTicks;

    public long PublishSequence => System.Threading.Volatile.Read(ref _publishSequence);

    public long ConsumedSequence => System.Threading.Volatile.Read(ref _consumedSequence);

    public void Publish(double[] centerHz, double[] levelDb)
    {
        // Empty or mismatched arrays are ignored, and the previously published frame stays
        // current.
        if (centerHz.Length == 0 || centerHz.Length != levelDb.Length)
            return;

        lock (_gate)
        {
            // Stores the caller's arrays by reference, without copying them.
            _centerHz = centerHz;
            _levelDb = levelDb;
            _publishSequence++;
            _lastPublishTicks = Environment.TickCount64;
            Ui.UiPerformanceCounters.SetAnalysisProducedSequence(_publishSequence);
            Ui.UiPerformanceCounters.RecordSnapshotReplace();
        }
    }

    public bool TryPeekLatest(
        out double[] centerHz,
        out double[] levelDb,
        out int pendingSkippedFrames,
        out long latestFrameAgeMs)
    {
        centerHz = Array.Empty<double>();
        levelDb = Array.Empty<double>();
        pendingSkippedFrames = 0;
        latestFrameAgeMs = 0;

        lock (_gate)
        {
            // Nothing has been published since construction or Reset.
            if (_centerHz.Length == 0)
                return false;

            centerHz = _centerHz;
            levelDb = _levelDb;
            // E.g. published 7 and consumed 4 gives 3 pending frames.
            pendingSkippedFrames = (int)Math.Max(0, _publishSequence - _consumedSequence);
            latestFrameAgeMs = _lastPublishTicks > 0
                ? Math.Max(0, Environment.TickCount64 - _lastPublishTicks)
                : 0;
            return true;
        }
    }

    public bool TryConsumeLatest(
        out double[] centerHz,
        out double[] levelDb,
        out int framesSkipped)
    {
        if (!TryPeekLatest(out centerHz, out levelDb, out framesSkipped, out _))
            return false;

        // Returns false when the latest frame has already been drawn.
        if (framesSkipped == 0 && Volatile.Read(ref _publishSequence) == Volatile.Read(ref _consumedSequence))
            return false;

        MarkRendered();
        return true;
    }

    /// <summary>Call after a completed render pass so coalescing counters stay accurate.</summary>
    public void MarkRendered()
    {
        lock (_gate)
        {
            // Minus one because the newest frame is the one being rendered; e.g. published 7 and
            // consumed 4 means 2 intermediate frames were dropped.
            var dropped = Math.Max(0, _publishSequence - _consumedSequence - 1);
            if (dropped > 0)
                Ui.UiPerformanceCounters.AddDroppedIntermediateRenderFrames(dropped);

            _consumedSequence = _publishSequence;
            Ui.UiPerformanceCounters.SetRenderedSequence(_consumedSequence);
        }
    }

    /// <summary>
    /// Clears the arrays and both sequences, so TryPeekLatest returns false until the next Publish.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _centerHz = Array.Empty<double>();
            _levelDb = Array.Empty<double>();
            _publishSequence = 0;
            _consumedSequence = 0;
            _lastPublishTicks = 0;
        }
    }
}
