/*
 * Copies parallel X and Y value lists into a LineSeries point list, keeping the list's existing
 * storage where it can, and reports each clear, append, capacity growth and buffer reuse to
 * UiPerformanceCounters. The unfiltered update takes one of three paths: invalid input clears the
 * series, a changed count clears and refills after growing capacity once, and an unchanged count
 * overwrites each point in place. The filtered update overwrites the leading slots with accepted
 * points, appends once it runs past the old length, then trims the leftover tail.
 */
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Services.Ui;

/// <summary>Update OxyPlot <see cref="LineSeries"/> points in place to avoid per-frame allocation.</summary>
public static class OxyPlotSeriesPointUpdater
{
    /// <summary>
    /// Replaces series points by reusing the existing <see cref="List{DataPoint}"/> when the count is unchanged.
    /// </summary>
    public static void UpdateXyInPlace(
        LineSeries series,
        IReadOnlyList<double> x,
        IReadOnlyList<double> y)
        => UpdateXyInPlace(series, x, y, x.Count);

    /// <summary>
    /// Replaces series points by reusing the existing <see cref="List{DataPoint}"/> when the count is unchanged.
    /// </summary>
    public static void UpdateXyInPlace(
        LineSeries series,
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        int count)
    {
        // A non-positive count, or one larger than either list, counts as no data; for example,
        // count 5 with only 4 Y values clears the series instead of reading past the end.
        if (count <= 0 || x.Count < count || y.Count < count)
        {
            // The clear counter is only bumped when there was something to clear.
            if (series.Points.Count > 0)
            {
                series.Points.Clear();
                UiPerformanceCounters.RecordSeriesPointClear();
            }
            return;
        }

        var points = series.Points;
        if (points.Count != count)
        {
            if (points.Count > 0)
            {
                points.Clear();
                UiPerformanceCounters.RecordSeriesPointClear();
            }

            // Setting capacity up front lets the following Adds run without repeated resizing; a
            // first allocation from zero capacity is not counted as growth.
            if (points.Capacity < count)
            {
                var oldCapacity = points.Capacity;
                points.Capacity = count;
                if (oldCapacity > 0)
                    UiPerformanceCounters.RecordCapacityGrowth();
            }

            for (var index = 0; index < count; index++)
                points.Add(new DataPoint(x[index], y[index]));
            UiPerformanceCounters.AddSeriesPointAdds(count);
            return;
        }

        // With the same length, every slot is overwritten, so the list neither allocates nor
        // changes size.
        UiPerformanceCounters.RecordPointBufferReuse();
        for (var index = 0; index < count; index++)
            points[index] = new DataPoint(x[index], y[index]);
    }

    /// <summary>
    /// Replaces series points including only X values that pass <paramref name="includeX"/>.
    /// </summary>
    public static void UpdateXyInPlaceFiltered(
        LineSeries series,
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        Func<double, bool> includeX)
    {
        // Unequal X and Y lengths are treated as no data rather than truncated to the shorter
        // list.
        if (x.Count == 0 || x.Count != y.Count)
        {
            if (series.Points.Count > 0)
            {
                series.Points.Clear();
                UiPerformanceCounters.RecordSeriesPointClear();
            }
            return;
        }

        var points = series.Points;
        var outputCount = 0;
        for (var index = 0; index < x.Count; index++)
        {
            if (!includeX(x[index]))
                continue;

            var point = new DataPoint(x[index], y[index]);
            // Slots left from the previous frame are reused before any new point is appended.
            if (outputCount < points.Count)
            {
                points[outputCount] = point;
            }
            else
            {
                points.Add(point);
                UiPerformanceCounters.RecordSeriesPointAdd();
            }

            outputCount++;
        }

        // Removing from the end avoids shifting elements; for example, 10 old points and 6
        // accepted removes the last 4.
        while (points.Count > outputCount)
            points.RemoveAt(points.Count - 1);

        // After the trim the counts match, so reuse is recorded whenever at least one point passed
        // the filter.
        if (outputCount > 0 && outputCount == points.Count)
            UiPerformanceCounters.RecordPointBufferReuse();
    }
}
