/*
 * Fills an OxyPlot LineSeries with every impulse-response sample in a millisecond window around a
 * reference sample. Time is plotted relative to that sample and amplitude is divided by a display
 * scale. ResolveSharedDisplayScale finds a peak-based scale over the same window so several series
 * can share one scale. The per-series checksum and ChecksumArray use the same rolling hash, so
 * they agree when the window covers the whole array.
 */
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Services.Ui;

/// <summary>
/// Builds time-domain stem markers from a contiguous sample range (no subsampling).
/// </summary>
public static class ContiguousIrSeriesBuilder
{
    /// <summary>
    /// On rejected input, StartSample and EndSample are -1, spacing is NaN and the checksum is 0.
    /// </summary>
    public readonly struct SeriesBuildResult
    {
        public required int PointCount { get; init; }
        public required int StartSample { get; init; }
        public required int EndSample { get; init; }
        public required double AdjacentXSpacingMs { get; init; }
        public required double DisplayScale { get; init; }
        public required ulong SourceChecksum { get; init; }
    }

    public static SeriesBuildResult BuildContiguousIrSeries(
        LineSeries series,
        double[] sourceIr,
        int referenceSample,
        double sampleRate,
        double startMs,
        double endMs,
        double displayScale)
    {
        // The series is cleared first, so rejected input leaves it empty rather than showing stale
        // points.
        series.Points.Clear();
        if (sourceIr.Length == 0 || !(sampleRate > 0) || !(displayScale > 0))
            return new SeriesBuildResult
            {
                PointCount = 0,
                StartSample = -1,
                EndSample = -1,
                AdjacentXSpacingMs = double.NaN,
                DisplayScale = displayScale,
                SourceChecksum = 0,
            };

        // Floor and ceiling widen the window outward. For example, at 48000 Hz with reference 100,
        // -0.5 ms gives start 76 and 1.01 ms gives end 149.
        var start = referenceSample + (int)Math.Floor(startMs * 0.001 * sampleRate);
        var end = referenceSample + (int)Math.Ceiling(endMs * 0.001 * sampleRate);
        start = Math.Clamp(start, 0, sourceIr.Length - 1);
        end = Math.Clamp(end, 0, sourceIr.Length - 1);
        // Swapping lets an endMs earlier than startMs still plot the clamped range.
        if (end < start)
            (start, end) = (end, start);

        ulong checksum = 0;
        for (var i = start; i <= end; i++)
        {
            var xMs = (i - referenceSample) * 1000.0 / sampleRate;
            var yPlot = sourceIr[i] / displayScale;
            series.Points.Add(new DataPoint(xMs, yPlot));
            // Each step multiplies by 31, adds the sample's raw bits and mixes in the index, so
            // equal values at different positions change the hash.
            checksum = checksum * 31 + (ulong)BitConverter.DoubleToInt64Bits(sourceIr[i]);
            checksum ^= (uint)i;
        }

        return new SeriesBuildResult
        {
            PointCount = end - start + 1,
            StartSample = start,
            EndSample = end,
            AdjacentXSpacingMs = 1000.0 / sampleRate,
            DisplayScale = displayScale,
            SourceChecksum = checksum,
        };
    }

    public static double ResolveSharedDisplayScale(
        double[] polarityIr,
        int referenceSample,
        double sampleRate,
        double startMs,
        double endMs)
    {
        if (polarityIr.Length == 0 || !(sampleRate > 0))
            return 1.0;

        var start = referenceSample + (int)Math.Floor(startMs * 0.001 * sampleRate);
        var end = referenceSample + (int)Math.Ceiling(endMs * 0.001 * sampleRate);
        start = Math.Clamp(start, 0, polarityIr.Length - 1);
        end = Math.Clamp(end, 0, polarityIr.Length - 1);

        var peak = 0.0;
        for (var i = start; i <= end; i++)
            peak = Math.Max(peak, Math.Abs(polarityIr[i]));

        // A window whose peak is near zero falls back to 1.0 so later division by the scale stays
        // finite. A reversed window also lands here, because this method does not swap the bounds.
        return peak > 1e-18 ? peak : 1.0;
    }

    /// <summary>
    /// An empty array returns 0.
    /// </summary>
    public static ulong ChecksumArray(double[] ir)
    {
        ulong checksum = 0;
        for (var i = 0; i < ir.Length; i++)
        {
            checksum = checksum * 31 + (ulong)BitConverter.DoubleToInt64Bits(ir[i]);
            checksum ^= (uint)i;
        }

        return checksum;
    }
}
