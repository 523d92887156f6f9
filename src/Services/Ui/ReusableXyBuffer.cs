/*
 * Holds two parallel double arrays of plot X/Y points that are reused across updates, with Count
 * marking how many leading entries are valid. Callers either fill it with CopyFrom, or call
 * EnsureCapacity, write into X and Y directly and then call SetCount. Growing replaces both arrays
 * without copying, so anything written before a growing EnsureCapacity is lost. Each reuse, first
 * allocation and resize is reported to UiPerformanceCounters.
 */
using System.Collections.Generic;

namespace MineLix.Services.Ui;

/// <summary>
/// Reusable X/Y scratch buffer for plot updates — grows with doubling capacity, never shrinks automatically.
/// </summary>
public sealed class ReusableXyBuffer
{
    private double[] _x = [];
    private double[] _y = [];

    public int Capacity => _x.Length;

    public int Count { get; private set; }

    /// <summary>
    /// X and Y expose the whole backing arrays, so entries at or past Count are leftovers or zeros.
    /// </summary>
    public double[] X => _x;

    public double[] Y => _y;

    public void ClearCount()
    {
        Count = 0;
    }

    public void EnsureCapacity(int needed)
    {
        if (needed < 0)
        {
            needed = 0;
        }

        if (_x.Length >= needed)
        {
            if (needed > 0)
            {
                UiPerformanceCounters.RecordPointBufferReuse();
            }

            return;
        }

        // The first allocation gets at least 16 slots and later growth at least doubles: capacity
        // 16 with 20 needed gives 32, while 100 needed gives 100.
        var newCapacity = _x.Length == 0
            ? Math.Max(needed, 16)
            : Math.Max(needed, _x.Length * 2);
        var firstAlloc = _x.Length == 0;
        var bytes = (long)newCapacity * sizeof(double) * 2;
        _x = new double[newCapacity];
        _y = new double[newCapacity];
        if (firstAlloc)
        {
            UiPerformanceCounters.RecordPointBufferCreate(bytes);
        }
        else
        {
            UiPerformanceCounters.RecordPointBufferResize(bytes);
            UiPerformanceCounters.RecordCapacityGrowth();
        }
    }

    public void SetCount(int count)
    {
        // Count can never exceed the current capacity, so EnsureCapacity must run before SetCount.
        if (count < 0 || count > _x.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        Count = count;
    }

    public void CopyFrom(IReadOnlyList<double> x, IReadOnlyList<double> y, int count)
    {
        if (count < 0 || x.Count < count || y.Count < count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        EnsureCapacity(count);
        for (var i = 0; i < count; i++)
        {
            _x[i] = x[i];
            _y[i] = y[i];
        }

        Count = count;
    }

    public void ReleaseForNewSession()
    {
        // Empty arrays let the old ones be collected, and the next EnsureCapacity then counts as a
        // first allocation.
        _x = [];
        _y = [];
        Count = 0;
    }
}
