using System;

namespace MineLix.Services.Ui;

/// <summary>
/// Engine-level live chart tick allocation measurement. Measures steady-state allocation deltas after forced GC, not total process churn.
/// </summary>
public static class LiveChartAllocationHarness
{
    /// <summary>
    /// Forces GC before the measured iterations, then returns the average allocated bytes per iteration for the current thread only.
    /// Use a cold warm-up count to load JIT paths before the measured loop.
    /// </summary>
    public static long MeasureAllocatedBytesPerIteration(
        Action iteration,
        int warmUpIterations = 8,
        int measureIterations = 32)
    {
        ArgumentNullException.ThrowIfNull(iteration);
        if (warmUpIterations < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(warmUpIterations));
        }

        // This check also prevents division by zero in the average below.
        if (measureIterations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(measureIterations));
        }

        for (var i = 0; i < warmUpIterations; i++)
        {
            iteration();
        }

        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        // A second collection reclaims objects released by finalizers that ran after the first
        // one.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

        // This counter is cumulative per thread and never goes down on collection. Allocations on
        // other threads are not counted.
        var before = GC.GetAllocatedBytesForCurrentThread();
        for (var i = 0; i < measureIterations; i++)
        {
            iteration();
        }

        var after = GC.GetAllocatedBytesForCurrentThread();
        // Integer division truncates. For example, 1000 bytes over 32 iterations reports 31.
        return Math.Max(0, (after - before) / measureIterations);
    }
}
