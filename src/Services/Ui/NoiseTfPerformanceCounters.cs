/*
 * Keeps process-wide counters for Noise TF display work, plus the last and largest frame time,
 * using Interlocked so any thread can record or read them. Reset zeroes each value with its own
 * atomic write.
 */
using System.Threading;

namespace MineLix.Services.Ui;

/// <summary>Internal UI perf counters for Noise TF finish / display refresh (no log spam).</summary>
public static class NoiseTfPerformanceCounters
{
    private static long _uiRefreshCount;
    private static long _plotInvalidateCount;
    private static long _droppedDisplayFrames;
    private static long _panelNotifyCount;
    private static long _dispatcherPostCount;
    private static long _lastFrameMs;
    private static long _maxFrameMs;

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even in 32-bit processes.
    /// </summary>
    public static long UiRefreshCount => Interlocked.Read(ref _uiRefreshCount);
    public static long PlotInvalidateCount => Interlocked.Read(ref _plotInvalidateCount);
    public static long DroppedDisplayFrames => Interlocked.Read(ref _droppedDisplayFrames);
    public static long PanelNotifyCount => Interlocked.Read(ref _panelNotifyCount);
    public static long DispatcherPostCount => Interlocked.Read(ref _dispatcherPostCount);
    public static long LastFrameMs => Interlocked.Read(ref _lastFrameMs);
    public static long MaxFrameMs => Interlocked.Read(ref _maxFrameMs);

    public static void Reset()
    {
        Interlocked.Exchange(ref _uiRefreshCount, 0);
        Interlocked.Exchange(ref _plotInvalidateCount, 0);
        Interlocked.Exchange(ref _droppedDisplayFrames, 0);
        Interlocked.Exchange(ref _panelNotifyCount, 0);
        Interlocked.Exchange(ref _dispatcherPostCount, 0);
        Interlocked.Exchange(ref _lastFrameMs, 0);
        Interlocked.Exchange(ref _maxFrameMs, 0);
    }

    public static void RecordUiRefresh()
    {
        Interlocked.Increment(ref _uiRefreshCount);
    }

    public static void RecordPlotInvalidate()
    {
        Interlocked.Increment(ref _plotInvalidateCount);
    }

    public static void RecordDroppedDisplayFrame()
    {
        Interlocked.Increment(ref _droppedDisplayFrames);
    }

    public static void RecordPanelNotify()
    {
        Interlocked.Increment(ref _panelNotifyCount);
    }

    public static void RecordDispatcherPost()
    {
        Interlocked.Increment(ref _dispatcherPostCount);
    }

    /// <summary>
    /// The last frame time is always overwritten. The maximum only rises, through a
    /// compare-exchange retry loop: if another thread changed it between the read and the swap, the
    /// loop rereads and stops once the stored value is at least this one.
    /// </summary>
    public static void RecordFrameMs(long elapsedMs)
    {
        Interlocked.Exchange(ref _lastFrameMs, elapsedMs);
        while (true)
        {
            var current = Interlocked.Read(ref _maxFrameMs);
            if (elapsedMs <= current)
            {
                break;
            }

            if (Interlocked.CompareExchange(ref _maxFrameMs, elapsedMs, current) == current)
            {
                break;
            }
        }
    }
}
