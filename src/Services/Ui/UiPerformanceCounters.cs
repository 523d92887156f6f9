/*
 * Keeps process-wide UI telemetry as static counters, gauges and duration statistics that any
 * thread may update, using Interlocked and Volatile operations rather than locks. Most Record
 * methods bump a single counter. The completion methods also clear a pending gauge and feed
 * duration statistics, and the buffer create and resize methods also add to the shared live-chart
 * allocation totals. Durations are stored as raw Stopwatch ticks and converted to milliseconds
 * only when CaptureSnapshot builds a UiPerformanceSnapshot. Reset and CaptureSnapshot touch each
 * field on its own, so values taken while writers run can come from slightly different moments.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace MineLix.Services.Ui;

/// <summary>
/// Lightweight counters for measuring UI render concurrency and dispatcher load.
/// </summary>
public static class UiPerformanceCounters
{
    /// <summary>
    /// Live RTA analysis lifecycle counts. Requested, started and completed are separate, so a
    /// request can be counted without a start, and skipped-busy counts requests turned away.
    /// </summary>
    private static long _liveRtaAnalysisRequested;
    private static long _liveRtaAnalysisStarted;
    private static long _liveRtaAnalysisCompleted;
    private static long _liveRtaAnalysisSkippedBusy;
    /// <summary>
    /// Render lifecycle counts for the live RTA path and the noise transfer-function path. Both
    /// completion methods feed the same pending-render gauge and the same duration statistics
    /// below.
    /// </summary>
    private static long _liveRtaRenderRequested;
    private static long _liveRtaRenderCompleted;
    private static long _liveRtaRenderSkippedBusy;
    private static long _noiseTfRenderRequested;
    private static long _noiseTfRenderCompleted;
    private static long _noiseTfRenderSkippedBusy;
    private static long _meterRenderCount;
    private static long _hiddenTabRenderSkipped;
    private static long _dispatcherPostCount;
    private static long _dispatcherPostSkipped;
    private static long _plotInvalidateCount;
    /// <summary>
    /// Split of _plotInvalidateCount by the fullRedraw flag. Each RecordPlotInvalidate call bumps
    /// exactly one of these, so their sum equals the total.
    /// </summary>
    private static long _plotInvalidateTrueCount;
    private static long _plotInvalidateFalseCount;
    private static long _plotModelRebuildCount;
    private static long _seriesRebuildCount;
    /// <summary>
    /// Render timing in raw Stopwatch ticks. The sum and the sample count together give the average
    /// in CaptureSnapshot.
    /// </summary>
    private static long _renderDurationLastTicks;
    private static long _renderDurationMaxTicks;
    private static long _renderDurationSumTicks;
    private static long _renderDurationSamples;
    /// <summary>
    /// Analysis timing keeps only the last value and the maximum, with no sum or sample count, so
    /// no analysis average can be derived.
    /// </summary>
    private static long _analysisDurationLastTicks;
    private static long _analysisDurationMaxTicks;
    /// <summary>
    /// Pending values are int gauges that are set rather than incremented. Setters clamp them at
    /// zero.
    /// </summary>
    private static int  _pendingAnalysisCount;
    private static int  _pendingRenderCount;
    /// <summary>
    /// High-water mark of the pending-render gauge. It only grows, through UpdatePendingRenderMax,
    /// until Reset.
    /// </summary>
    private static int  _pendingRenderMax;
    /// <summary>
    /// Sequence fields hold the last value written by their setters, not a count.
    /// </summary>
    private static long _analysisProducedSequence;
    private static long _renderedSequence;
    private static long _droppedIntermediateRenderFrames;
    private static long _dispatcherRenderPostRequested;
    private static long _dispatcherRenderPostCoalesced;
    private static long _dispatcherRenderPostExecuted;
    private static long _staleSessionRenderSkipped;
    private static long _geometryCheckCount;
    private static long _geometryChangedCount;
    private static long _geometryRebuildCount;
    private static long _seriesPointClearCount;
    private static long _seriesPointAddCount;
    private static long _liveRtaPlotInvalidateCount;
    private static long _noiseTfMagnitudeInvalidateCount;
    private static long _noiseTfPhaseInvalidateCount;
    private static long _spectrogramInvalidateCount;
    private static long _snapshotReplaceCount;
    private static long _renderNoNewFrameSkipped;
    private static long _liveChartFrameCount;
    private static long _liveChartAllocatedBufferCount;
    /// <summary>
    /// Running total of the positive byte estimates passed to the buffer create and resize methods.
    /// </summary>
    private static long _liveChartAllocatedBytesEstimated;
    private static long _pointBufferCreateCount;
    private static long _pointBufferResizeCount;
    private static long _pointBufferReuseCount;
    private static long _seriesCollectionClearCount;
    private static long _seriesCollectionAddCount;
    private static long _coherenceBufferCreateCount;
    private static long _coherenceBufferReuseCount;
    private static long _spectrogramBufferCreateCount;
    private static long _spectrogramBufferResizeCount;
    private static long _spectrogramBufferReuseCount;
    private static long _waterfallFrameBufferCreateCount;
    private static long _waterfallFrameBufferReuseCount;
    private static long _annotationCreateCount;
    private static long _labelStringUpdateCount;
    private static long _renderClosurePostCount;
    private static long _capacityGrowthCount;

    /// <summary>
    /// Zeroes every field one at a time without a lock, so a Record call racing with Reset may land
    /// either before or after its field is cleared.
    /// </summary>
    public static void Reset()
    {
        Interlocked.Exchange(ref _liveRtaAnalysisRequested, 0);
        Interlocked.Exchange(ref _liveRtaAnalysisStarted, 0);
        Interlocked.Exchange(ref _liveRtaAnalysisCompleted, 0);
        Interlocked.Exchange(ref _liveRtaAnalysisSkippedBusy, 0);
        Interlocked.Exchange(ref _liveRtaRenderRequested, 0);
        Interlocked.Exchange(ref _liveRtaRenderCompleted, 0);
        Interlocked.Exchange(ref _liveRtaRenderSkippedBusy, 0);
        Interlocked.Exchange(ref _noiseTfRenderRequested, 0);
        Interlocked.Exchange(ref _noiseTfRenderCompleted, 0);
        Interlocked.Exchange(ref _noiseTfRenderSkippedBusy, 0);
        Interlocked.Exchange(ref _meterRenderCount, 0);
        Interlocked.Exchange(ref _hiddenTabRenderSkipped, 0);
        Interlocked.Exchange(ref _dispatcherPostCount, 0);
        Interlocked.Exchange(ref _dispatcherPostSkipped, 0);
        Interlocked.Exchange(ref _plotInvalidateCount, 0);
        Interlocked.Exchange(ref _plotInvalidateTrueCount, 0);
        Interlocked.Exchange(ref _plotInvalidateFalseCount, 0);
        Interlocked.Exchange(ref _plotModelRebuildCount, 0);
        Interlocked.Exchange(ref _seriesRebuildCount, 0);
        Interlocked.Exchange(ref _renderDurationLastTicks, 0);
        Interlocked.Exchange(ref _renderDurationMaxTicks, 0);
        Interlocked.Exchange(ref _renderDurationSumTicks, 0);
        Interlocked.Exchange(ref _renderDurationSamples, 0);
        Interlocked.Exchange(ref _analysisDurationLastTicks, 0);
        Interlocked.Exchange(ref _analysisDurationMaxTicks, 0);
        // The int gauges are cleared with Volatile.Write, matching how their setters store them.
        Volatile.Write(ref _pendingAnalysisCount, 0);
        Volatile.Write(ref _pendingRenderCount, 0);
        Volatile.Write(ref _pendingRenderMax, 0);
        Interlocked.Exchange(ref _analysisProducedSequence, 0);
        Interlocked.Exchange(ref _renderedSequence, 0);
        Interlocked.Exchange(ref _droppedIntermediateRenderFrames, 0);
        Interlocked.Exchange(ref _dispatcherRenderPostRequested, 0);
        Interlocked.Exchange(ref _dispatcherRenderPostCoalesced, 0);
        Interlocked.Exchange(ref _dispatcherRenderPostExecuted, 0);
        Interlocked.Exchange(ref _staleSessionRenderSkipped, 0);
        Interlocked.Exchange(ref _geometryCheckCount, 0);
        Interlocked.Exchange(ref _geometryChangedCount, 0);
        Interlocked.Exchange(ref _geometryRebuildCount, 0);
        Interlocked.Exchange(ref _seriesPointClearCount, 0);
        Interlocked.Exchange(ref _seriesPointAddCount, 0);
        Interlocked.Exchange(ref _liveRtaPlotInvalidateCount, 0);
        Interlocked.Exchange(ref _noiseTfMagnitudeInvalidateCount, 0);
        Interlocked.Exchange(ref _noiseTfPhaseInvalidateCount, 0);
        Interlocked.Exchange(ref _spectrogramInvalidateCount, 0);
        Interlocked.Exchange(ref _snapshotReplaceCount, 0);
        Interlocked.Exchange(ref _renderNoNewFrameSkipped, 0);
        Interlocked.Exchange(ref _liveChartFrameCount, 0);
        Interlocked.Exchange(ref _liveChartAllocatedBufferCount, 0);
        Interlocked.Exchange(ref _liveChartAllocatedBytesEstimated, 0);
        Interlocked.Exchange(ref _pointBufferCreateCount, 0);
        Interlocked.Exchange(ref _pointBufferResizeCount, 0);
        Interlocked.Exchange(ref _pointBufferReuseCount, 0);
        Interlocked.Exchange(ref _seriesCollectionClearCount, 0);
        Interlocked.Exchange(ref _seriesCollectionAddCount, 0);
        Interlocked.Exchange(ref _coherenceBufferCreateCount, 0);
        Interlocked.Exchange(ref _coherenceBufferReuseCount, 0);
        Interlocked.Exchange(ref _spectrogramBufferCreateCount, 0);
        Interlocked.Exchange(ref _spectrogramBufferResizeCount, 0);
        Interlocked.Exchange(ref _spectrogramBufferReuseCount, 0);
        Interlocked.Exchange(ref _waterfallFrameBufferCreateCount, 0);
        Interlocked.Exchange(ref _waterfallFrameBufferReuseCount, 0);
        Interlocked.Exchange(ref _annotationCreateCount, 0);
        Interlocked.Exchange(ref _labelStringUpdateCount, 0);
        Interlocked.Exchange(ref _renderClosurePostCount, 0);
        Interlocked.Exchange(ref _capacityGrowthCount, 0);
    }

    /// <summary>
    /// Builds an immutable copy of every counter, with durations converted from ticks to
    /// milliseconds.
    /// </summary>
    public static UiPerformanceSnapshot CaptureSnapshot()
    {
        // Clamping the divisor to 1 avoids division by zero when no render duration has been
        // recorded. The sum is then 0, so the average reads 0. For example, a sum of 30000 ticks
        // over 3 samples gives 10000 ticks. Sum and samples are read separately, so a concurrent
        // render may skew the average by one sample.
        var samples = Math.Max(1L, Interlocked.Read(ref _renderDurationSamples));
        var sum = Interlocked.Read(ref _renderDurationSumTicks);
        var avgTicks = (double)sum / samples;
        var freq = Stopwatch.Frequency;
        // Milliseconds per tick is 1000 divided by Stopwatch.Frequency. If Frequency were
        // 10,000,000, each tick would be 0.0001 ms and 10000 ticks would be 1 ms. The Max guard
        // keeps the divisor positive.
        var msPerTick = 1000.0 / Math.Max(1L, freq);

        // Arguments are positional and must stay in the constructor's parameter order. Adding a
        // counter means changing the field list, Reset, this call and the snapshot type together.
        return new UiPerformanceSnapshot(
            Interlocked.Read(ref _liveRtaAnalysisRequested),
            Interlocked.Read(ref _liveRtaAnalysisStarted),
            Interlocked.Read(ref _liveRtaAnalysisCompleted),
            Interlocked.Read(ref _liveRtaAnalysisSkippedBusy),
            Interlocked.Read(ref _liveRtaRenderRequested),
            Interlocked.Read(ref _liveRtaRenderCompleted),
            Interlocked.Read(ref _liveRtaRenderSkippedBusy),
            Interlocked.Read(ref _noiseTfRenderRequested),
            Interlocked.Read(ref _noiseTfRenderCompleted),
            Interlocked.Read(ref _noiseTfRenderSkippedBusy),
            Interlocked.Read(ref _meterRenderCount),
            Interlocked.Read(ref _hiddenTabRenderSkipped),
            Interlocked.Read(ref _dispatcherPostCount),
            Interlocked.Read(ref _dispatcherPostSkipped),
            Interlocked.Read(ref _plotInvalidateCount),
            Interlocked.Read(ref _plotInvalidateTrueCount),
            Interlocked.Read(ref _plotInvalidateFalseCount),
            Interlocked.Read(ref _plotModelRebuildCount),
            Interlocked.Read(ref _seriesRebuildCount),
            Interlocked.Read(ref _renderDurationLastTicks) * msPerTick,
            Interlocked.Read(ref _renderDurationMaxTicks) * msPerTick,
            avgTicks * msPerTick,
            Interlocked.Read(ref _analysisDurationLastTicks) * msPerTick,
            Interlocked.Read(ref _analysisDurationMaxTicks) * msPerTick,
            Volatile.Read(ref _pendingAnalysisCount),
            Volatile.Read(ref _pendingRenderCount),
            Volatile.Read(ref _pendingRenderMax),
            Interlocked.Read(ref _analysisProducedSequence),
            Interlocked.Read(ref _renderedSequence),
            Interlocked.Read(ref _droppedIntermediateRenderFrames),
            Interlocked.Read(ref _dispatcherRenderPostRequested),
            Interlocked.Read(ref _dispatcherRenderPostCoalesced),
            Interlocked.Read(ref _dispatcherRenderPostExecuted),
            Interlocked.Read(ref _staleSessionRenderSkipped),
            Interlocked.Read(ref _geometryCheckCount),
            Interlocked.Read(ref _geometryChangedCount),
            Interlocked.Read(ref _geometryRebuildCount),
            Interlocked.Read(ref _seriesPointClearCount),
            Interlocked.Read(ref _seriesPointAddCount),
            Interlocked.Read(ref _liveRtaPlotInvalidateCount),
            Interlocked.Read(ref _noiseTfMagnitudeInvalidateCount),
            Interlocked.Read(ref _noiseTfPhaseInvalidateCount),
            Interlocked.Read(ref _spectrogramInvalidateCount),
            Interlocked.Read(ref _snapshotReplaceCount),
            Interlocked.Read(ref _renderNoNewFrameSkipped),
            Interlocked.Read(ref _liveChartFrameCount),
            Interlocked.Read(ref _liveChartAllocatedBufferCount),
            Interlocked.Read(ref _liveChartAllocatedBytesEstimated),
            Interlocked.Read(ref _pointBufferCreateCount),
            Interlocked.Read(ref _pointBufferResizeCount),
            Interlocked.Read(ref _pointBufferReuseCount),
            Interlocked.Read(ref _seriesCollectionClearCount),
            Interlocked.Read(ref _seriesCollectionAddCount),
            Interlocked.Read(ref _coherenceBufferCreateCount),
            Interlocked.Read(ref _coherenceBufferReuseCount),
            Interlocked.Read(ref _spectrogramBufferCreateCount),
            Interlocked.Read(ref _spectrogramBufferResizeCount),
            Interlocked.Read(ref _spectrogramBufferReuseCount),
            Interlocked.Read(ref _waterfallFrameBufferCreateCount),
            Interlocked.Read(ref _waterfallFrameBufferReuseCount),
            Interlocked.Read(ref _annotationCreateCount),
            Interlocked.Read(ref _labelStringUpdateCount),
            Interlocked.Read(ref _renderClosurePostCount),
            Interlocked.Read(ref _capacityGrowthCount));
    }

    public static void RecordLiveRtaAnalysisRequested() =>
        Interlocked.Increment(ref _liveRtaAnalysisRequested);

    /// <summary>
    /// Sets the pending-analysis gauge to 1 rather than incrementing it, so the gauge shows whether
    /// analysis is outstanding, not how many are.
    /// </summary>
    public static void RecordLiveRtaAnalysisStarted()
    {
        Interlocked.Increment(ref _liveRtaAnalysisStarted);
        SetPendingAnalysis(1);
    }

    /// <summary>
    /// The completion is counted even when elapsedTicks is not positive. Only the duration
    /// statistics ignore such values.
    /// </summary>
    public static void RecordLiveRtaAnalysisCompleted(long elapsedTicks)
    {
        Interlocked.Increment(ref _liveRtaAnalysisCompleted);
        SetPendingAnalysis(0);
        RecordAnalysisDuration(elapsedTicks);
    }

    public static void RecordLiveRtaAnalysisSkippedBusy() =>
        Interlocked.Increment(ref _liveRtaAnalysisSkippedBusy);

    public static void RecordLiveRtaRenderRequested() =>
        Interlocked.Increment(ref _liveRtaRenderRequested);

    /// <summary>
    /// Clears the same pending-render gauge that the noise transfer-function completion clears, and
    /// pools its duration with that path's.
    /// </summary>
    public static void RecordLiveRtaRenderCompleted(long elapsedTicks)
    {
        Interlocked.Increment(ref _liveRtaRenderCompleted);
        SetPendingRender(0);
        RecordRenderDuration(elapsedTicks);
    }

    public static void RecordLiveRtaRenderSkippedBusy() =>
        Interlocked.Increment(ref _liveRtaRenderSkippedBusy);

    public static void RecordNoiseTfRenderRequested() =>
        Interlocked.Increment(ref _noiseTfRenderRequested);

    /// <summary>
    /// Shares the pending-render gauge and render duration statistics with the live RTA completion.
    /// </summary>
    public static void RecordNoiseTfRenderCompleted(long elapsedTicks)
    {
        Interlocked.Increment(ref _noiseTfRenderCompleted);
        SetPendingRender(0);
        RecordRenderDuration(elapsedTicks);
    }

    public static void RecordNoiseTfRenderSkippedBusy() =>
        Interlocked.Increment(ref _noiseTfRenderSkippedBusy);

    public static void RecordMeterRender() =>
        Interlocked.Increment(ref _meterRenderCount);

    public static void RecordHiddenTabRenderSkipped() =>
        Interlocked.Increment(ref _hiddenTabRenderSkipped);

    public static void RecordDispatcherPost() =>
        Interlocked.Increment(ref _dispatcherPostCount);

    public static void RecordDispatcherPostSkipped() =>
        Interlocked.Increment(ref _dispatcherPostSkipped);

    /// <summary>
    /// Every call bumps the total and one of the true or false counters. The kind then picks at
    /// most one per-area counter.
    /// </summary>
    public static void RecordPlotInvalidate(
        bool fullRedraw,
        UiPlotInvalidateKind kind = UiPlotInvalidateKind.Generic)
    {
        Interlocked.Increment(ref _plotInvalidateCount);
        if (fullRedraw)
            Interlocked.Increment(ref _plotInvalidateTrueCount);
        else
            Interlocked.Increment(ref _plotInvalidateFalseCount);

        // Generic, and any kind not listed here, updates no per-area counter.
        switch (kind)
        {
            case UiPlotInvalidateKind.LiveRta:
                Interlocked.Increment(ref _liveRtaPlotInvalidateCount);
                break;
            case UiPlotInvalidateKind.NoiseTfMagnitude:
                Interlocked.Increment(ref _noiseTfMagnitudeInvalidateCount);
                break;
            case UiPlotInvalidateKind.NoiseTfPhase:
                Interlocked.Increment(ref _noiseTfPhaseInvalidateCount);
                break;
            case UiPlotInvalidateKind.Spectrogram:
                Interlocked.Increment(ref _spectrogramInvalidateCount);
                break;
        }
    }

    public static void RecordPlotModelRebuild() =>
        Interlocked.Increment(ref _plotModelRebuildCount);

    public static void RecordSeriesRebuild() =>
        Interlocked.Increment(ref _seriesRebuildCount);

    /// <summary>
    /// Overwrites the stored value instead of keeping a maximum, so a smaller later sequence
    /// replaces a larger one.
    /// </summary>
    public static void SetAnalysisProducedSequence(long sequence) =>
        Interlocked.Exchange(ref _analysisProducedSequence, sequence);

    /// <summary>
    /// Also a plain overwrite. Comparing it with the produced sequence in a snapshot shows how far
    /// rendering trails analysis.
    /// </summary>
    public static void SetRenderedSequence(long sequence) =>
        Interlocked.Exchange(ref _renderedSequence, sequence);

    /// <summary>
    /// Zero or negative counts are ignored, so the total never decreases.
    /// </summary>
    public static void AddDroppedIntermediateRenderFrames(long count)
    {
        if (count > 0)
            Interlocked.Add(ref _droppedIntermediateRenderFrames, count);
    }

    public static void RecordDispatcherRenderPostRequested() =>
        Interlocked.Increment(ref _dispatcherRenderPostRequested);

    public static void RecordDispatcherRenderPostCoalesced() =>
        Interlocked.Increment(ref _dispatcherRenderPostCoalesced);

    public static void RecordDispatcherRenderPostExecuted() =>
        Interlocked.Increment(ref _dispatcherRenderPostExecuted);

    public static void RecordStaleSessionRenderSkipped() =>
        Interlocked.Increment(ref _staleSessionRenderSkipped);

    public static void RecordGeometryCheck() =>
        Interlocked.Increment(ref _geometryCheckCount);

    public static void RecordGeometryChanged() =>
        Interlocked.Increment(ref _geometryChangedCount);

    public static void RecordGeometryRebuild() =>
        Interlocked.Increment(ref _geometryRebuildCount);

    public static void RecordSeriesPointClear() =>
        Interlocked.Increment(ref _seriesPointClearCount);

    public static void RecordSeriesPointAdd() =>
        Interlocked.Increment(ref _seriesPointAddCount);

    /// <summary>
    /// Bulk form of RecordSeriesPointAdd that feeds the same counter. Non-positive counts are
    /// ignored.
    /// </summary>
    public static void AddSeriesPointAdds(int count)
    {
        if (count > 0)
            Interlocked.Add(ref _seriesPointAddCount, count);
    }

    public static void RecordSnapshotReplace() =>
        Interlocked.Increment(ref _snapshotReplaceCount);

    public static void RecordRenderNoNewFrameSkipped() =>
        Interlocked.Increment(ref _renderNoNewFrameSkipped);

    public static void RecordLiveChartFrame() =>
        Interlocked.Increment(ref _liveChartFrameCount);

    /// <summary>
    /// Create and resize both count as live-chart allocations, and both add a buffer to the shared
    /// allocation count.
    /// </summary>
    public static void RecordPointBufferCreate(long bytesEstimated)
    {
        Interlocked.Increment(ref _pointBufferCreateCount);
        RecordLiveChartAllocation(bytesEstimated);
    }

    public static void RecordPointBufferResize(long bytesEstimated)
    {
        Interlocked.Increment(ref _pointBufferResizeCount);
        RecordLiveChartAllocation(bytesEstimated);
    }

    public static void RecordPointBufferReuse() =>
        Interlocked.Increment(ref _pointBufferReuseCount);

    public static void RecordSeriesCollectionClear() =>
        Interlocked.Increment(ref _seriesCollectionClearCount);

    public static void RecordSeriesCollectionAdd() =>
        Interlocked.Increment(ref _seriesCollectionAddCount);

    /// <summary>
    /// Unlike the other create methods, the coherence buffer adds to the allocation count only when
    /// a positive byte estimate is given. A zero estimate therefore counts the create without
    /// counting an allocation.
    /// </summary>
    public static void RecordCoherenceBufferCreate(long bytesEstimated)
    {
        Interlocked.Increment(ref _coherenceBufferCreateCount);
        if (bytesEstimated > 0)
            RecordLiveChartAllocation(bytesEstimated);
    }

    public static void RecordCoherenceBufferReuse() =>
        Interlocked.Increment(ref _coherenceBufferReuseCount);

    public static void RecordSpectrogramBufferCreate(long bytesEstimated)
    {
        Interlocked.Increment(ref _spectrogramBufferCreateCount);
        RecordLiveChartAllocation(bytesEstimated);
    }

    public static void RecordSpectrogramBufferResize(long bytesEstimated)
    {
        Interlocked.Increment(ref _spectrogramBufferResizeCount);
        RecordLiveChartAllocation(bytesEstimated);
    }

    public static void RecordSpectrogramBufferReuse() =>
        Interlocked.Increment(ref _spectrogramBufferReuseCount);

    public static void RecordWaterfallFrameBufferCreate(long bytesEstimated)
    {
        Interlocked.Increment(ref _waterfallFrameBufferCreateCount);
        RecordLiveChartAllocation(bytesEstimated);
    }

    public static void RecordWaterfallFrameBufferReuse() =>
        Interlocked.Increment(ref _waterfallFrameBufferReuseCount);

    public static void RecordAnnotationCreate() =>
        Interlocked.Increment(ref _annotationCreateCount);

    public static void RecordLabelStringUpdate() =>
        Interlocked.Increment(ref _labelStringUpdateCount);

    public static void RecordRenderClosurePost() =>
        Interlocked.Increment(ref _renderClosurePostCount);

    public static void RecordCapacityGrowth() =>
        Interlocked.Increment(ref _capacityGrowthCount);

    /// <summary>
    /// The buffer count always goes up, while the byte total grows only for positive estimates, so
    /// buffers with an unknown size still appear in the count.
    /// </summary>
    private static void RecordLiveChartAllocation(long bytesEstimated)
    {
        Interlocked.Increment(ref _liveChartAllocatedBufferCount);
        if (bytesEstimated > 0)
            Interlocked.Add(ref _liveChartAllocatedBytesEstimated, bytesEstimated);
    }

    /// <summary>
    /// Negative inputs are stored as 0.
    /// </summary>
    public static void SetPendingAnalysis(int value)
    {
        Volatile.Write(ref _pendingAnalysisCount, Math.Max(0, value));
    }

    /// <summary>
    /// The stored gauge is clamped, but the raw value goes to the max tracker. A negative value
    /// cannot raise the max, because the max starts at 0 and only grows.
    /// </summary>
    public static void SetPendingRender(int value)
    {
        Volatile.Write(ref _pendingRenderCount, Math.Max(0, value));
        UpdatePendingRenderMax(value);
    }

    /// <summary>
    /// Folds the current gauge into the high-water mark without changing the gauge.
    /// </summary>
    public static void BumpPendingRenderMax()
    {
        var v = Volatile.Read(ref _pendingRenderCount);
        UpdatePendingRenderMax(v);
    }

    /// <summary>
    /// Lock-free raise-only update, the int counterpart of UpdateMax. It returns as soon as the
    /// stored max is at least current, and otherwise retries the swap until no other thread has
    /// changed the max in between.
    /// </summary>
    private static void UpdatePendingRenderMax(int current)
    {
        int max;
        do
        {
            max = Volatile.Read(ref _pendingRenderMax);
            if (current <= max)
                return;
        }
        while (Interlocked.CompareExchange(ref _pendingRenderMax, current, max) != max);
    }

    /// <summary>
    /// Non-positive durations are dropped entirely, so last, sum, samples and max reflect only
    /// positive measurements.
    /// </summary>
    private static void RecordRenderDuration(long elapsedTicks)
    {
        if (elapsedTicks <= 0)
            return;

        // Last is a plain overwrite, so with concurrent renders it holds whichever write landed
        // last.
        Interlocked.Exchange(ref _renderDurationLastTicks, elapsedTicks);
        Interlocked.Add(ref _renderDurationSumTicks, elapsedTicks);
        Interlocked.Increment(ref _renderDurationSamples);
        UpdateMax(ref _renderDurationMaxTicks, elapsedTicks);
    }

    /// <summary>
    /// Non-positive durations leave both analysis fields unchanged.
    /// </summary>
    private static void RecordAnalysisDuration(long elapsedTicks)
    {
        if (elapsedTicks <= 0)
            return;

        Interlocked.Exchange(ref _analysisDurationLastTicks, elapsedTicks);
        UpdateMax(ref _analysisDurationMaxTicks, elapsedTicks);
    }

    /// <summary>
    /// Internal, so other types in the assembly can reuse this raise-only update. For example, with
    /// the location at 5 and value 8, if another thread writes 9 before the swap, CompareExchange
    /// returns 9, not 5. The loop then rereads 9 and returns, because 8 is not larger.
    /// </summary>
    internal static void UpdateMax(ref long location, long value)
    {
        long current;
        do
        {
            current = Volatile.Read(ref location);
            if (value <= current)
                return;
        }
        while (Interlocked.CompareExchange(ref location, value, current) != current);
    }
}
