/*
 * Decides which frequency points measurement charts show and clamps cursor frequencies into the
 * shown span. The general rule hides points below MinimumDisplayFrequencyHz and has no upper limit
 * for data, though cursors are clamped to MaximumDisplayFrequencyHz. The sweep rule takes its
 * start frequency from SweepFrequencyRangePolicy by SweepQuality and its end from it by sample
 * rate. Filter methods copy matching frequency/value pairs in input order into new arrays or into
 * a caller's ReusableXyBuffer and report whether any point remained.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Frequency axis visibility for Audio measurement charts (FR / CSD). Bins below 31.5 Hz may stay in session data.
/// </summary>
public static class AudioMeasurementDisplayFrequencyPolicy
{
    /// <summary>Lowest documented frequency-response display frequency (31.5 Hz).</summary>
    public const double MinimumDisplayFrequencyHz = 31.5;

    /// <summary>Lowest sweep display frequency (50 Hz).</summary>
    public const double SweepMinimumDisplayFrequencyHz = 50.0;

    /// <summary>Lowest full-band sweep display frequency (20 Hz).</summary>
    public const double SweepFullBandMinimumDisplayFrequencyHz = 20.0;

    /// <summary>Highest frequency-response display frequency.</summary>
    public const double MaximumDisplayFrequencyHz = 20000.0;

    /// <summary>
    /// No upper bound here, so a 24 kHz bin passes; the lower bound is inclusive, so 31.5 passes
    /// and 31.4 does not.
    /// </summary>
    public static bool IsFrequencyVisible(double frequencyHz) =>
        double.IsFinite(frequencyHz) && frequencyHz >= MinimumDisplayFrequencyHz;

    /// <summary>
    /// The one-argument overload uses Fast64k quality and sample rate 0, leaving the range to
    /// SweepFrequencyRangePolicy.
    /// </summary>
    public static bool IsSweepFrequencyVisible(double frequencyHz) =>
        IsSweepFrequencyVisible(frequencyHz, SweepQuality.Fast64k, 0);

    public static bool IsSweepFrequencyVisible(
        double frequencyHz,
        SweepQuality quality,
        double sampleRateHz = 0)
    {
        return SweepFrequencyRangePolicy.IsFrequencyVisible(frequencyHz, quality, sampleRateHz);
    }

    /// <summary>
    /// Inclusive range test; NaN and infinite frequencies fail, and the end defaults to
    /// MaximumDisplayFrequencyHz.
    /// </summary>
    public static bool IsSweepFrequencyVisible(
        double frequencyHz,
        double displayStartHz,
        double displayEndHz = MaximumDisplayFrequencyHz)
    {
        return double.IsFinite(frequencyHz)
               && frequencyHz >= displayStartHz
               && frequencyHz <= displayEndHz;
    }

    /// <summary>
    /// Without a quality, filtering uses Fast64k and sample rate 0.
    /// </summary>
    public static bool TryFilterSweepDisplayPairs(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> values,
        out double[] filteredFrequenciesHz,
        out double[] filteredValues) =>
        TryFilterSweepDisplayPairs(frequenciesHz, values, SweepQuality.Fast64k, out filteredFrequenciesHz, out filteredValues, 0);

    public static bool TryFilterSweepDisplayPairs(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> values,
        SweepQuality quality,
        out double[] filteredFrequenciesHz,
        out double[] filteredValues,
        double sampleRateHz = 0)
    {
        // Outputs become empty arrays first, so every false return still leaves them non-null.
        filteredFrequenciesHz = Array.Empty<double>();
        filteredValues = Array.Empty<double>();
        // Lists of unequal length are rejected, not truncated; the Into variants instead accept
        // lists at least sourceCount long.
        if (frequenciesHz == null || values == null || frequenciesHz.Count == 0 || frequenciesHz.Count != values.Count)
        {
            return false;
        }

        // Bounds are resolved once per call rather than once per point.
        var displayStart = SweepFrequencyRangePolicy.ResolveDisplayStartHz(quality);
        var displayEnd = SweepFrequencyRangePolicy.ResolveDisplayEndHz(sampleRateHz);
        var visibleCount = 0;
        // Two passes: the first counts visible points so the arrays are sized exactly, the second
        // copies them; e.g. frequencies 20, 40, 60 with a start that resolves to 50 Hz yield one
        // pair, at 60.
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            if (IsSweepFrequencyVisible(frequenciesHz[i], displayStart, displayEnd))
            {
                visibleCount++;
            }
        }

        if (visibleCount == 0)
        {
            return false;
        }

        filteredFrequenciesHz = new double[visibleCount];
        filteredValues = new double[visibleCount];
        var index = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var freq = frequenciesHz[i];
            if (!IsSweepFrequencyVisible(freq, displayStart, displayEnd))
            {
                continue;
            }

            filteredFrequenciesHz[index] = freq;
            filteredValues[index] = values[i];
            index++;
        }

        // index equals visibleCount, already known to be positive, so this is true here.
        return index > 0;
    }

    /// <summary>
    /// Non-positive or non-finite input gives NaN; otherwise the value is clamped, e.g. 10 Hz
    /// becomes 31.5 and 25000 becomes 20000.
    /// </summary>
    public static double ClampCursorFrequencyHz(double frequencyHz)
    {
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0)
        {
            return double.NaN;
        }

        if (frequencyHz < MinimumDisplayFrequencyHz)
        {
            return MinimumDisplayFrequencyHz;
        }

        if (frequencyHz > MaximumDisplayFrequencyHz)
        {
            return MaximumDisplayFrequencyHz;
        }

        return frequencyHz;
    }

    /// <summary>
    /// The lower bound comes from the sweep quality, while the upper bound stays
    /// MaximumDisplayFrequencyHz rather than the sample-rate end used by the sweep filter.
    /// </summary>
    public static double ClampSweepCursorFrequencyHz(double frequencyHz, SweepQuality quality)
    {
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0)
        {
            return double.NaN;
        }

        var displayStart = SweepFrequencyRangePolicy.ResolveDisplayStartHz(quality);
        if (frequencyHz < displayStart)
        {
            return displayStart;
        }

        if (frequencyHz > MaximumDisplayFrequencyHz)
        {
            return MaximumDisplayFrequencyHz;
        }

        return frequencyHz;
    }

    public static bool TryFilterDisplayPairs(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> values,
        out double[] filteredFrequenciesHz,
        out double[] filteredValues)
    {
        filteredFrequenciesHz = Array.Empty<double>();
        filteredValues = Array.Empty<double>();

        if (frequenciesHz == null || values == null || frequenciesHz.Count == 0 || frequenciesHz.Count != values.Count)
        {
            return false;
        }

        var visibleCount = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            if (IsFrequencyVisible(frequenciesHz[i]))
            {
                visibleCount++;
            }
        }

        if (visibleCount == 0)
        {
            return false;
        }

        filteredFrequenciesHz = new double[visibleCount];
        filteredValues = new double[visibleCount];
        var index = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var freq = frequenciesHz[i];
            if (!IsFrequencyVisible(freq))
            {
                continue;
            }

            filteredFrequenciesHz[index] = freq;
            filteredValues[index] = values[i];
            index++;
        }

        return index > 0;
    }

    /// <summary>
    /// ClearCount runs before validation, so rejected input still leaves the buffer empty; only the
    /// first sourceCount entries of each list are read.
    /// </summary>
    public static bool TryFilterDisplayPairsInto(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> values,
        int sourceCount,
        ReusableXyBuffer buffer)
    {
        buffer.ClearCount();
        if (frequenciesHz == null || values == null || sourceCount <= 0 || frequenciesHz.Count < sourceCount || values.Count < sourceCount)
        {
            return false;
        }

        // The visible count is unknown before the single pass, so room for all sourceCount points
        // is reserved up front.
        buffer.EnsureCapacity(sourceCount);
        var dstX = buffer.X;
        var dstY = buffer.Y;
        var index = 0;
        for (var i = 0; i < sourceCount; i++)
        {
            var freq = frequenciesHz[i];
            if (!IsFrequencyVisible(freq))
            {
                continue;
            }

            dstX[index] = freq;
            dstY[index] = values[i];
            index++;
        }

        // The count is set once, after the loop, to the number of points copied.
        buffer.SetCount(index);
        return index > 0;
    }

    /// <summary>
    /// Passing source.Count limits filtering to the filled part of the source arrays, which may be
    /// longer.
    /// </summary>
    public static bool TryFilterDisplayPairsInto(ReusableXyBuffer source, ReusableXyBuffer destination)
    {
        if (source.Count <= 0)
        {
            destination.ClearCount();
            return false;
        }

        return TryFilterDisplayPairsInto(source.X, source.Y, source.Count, destination);
    }

    /// <summary>
    /// Scans in order and returns the first frequency that passes IsFrequencyVisible, or NaN for
    /// null, empty or fully hidden input.
    /// </summary>
    public static double ResolveFirstVisibleFrequencyHz(IReadOnlyList<double> frequenciesHz)
    {
        if (frequenciesHz == null || frequenciesHz.Count == 0)
        {
            return double.NaN;
        }

        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            if (IsFrequencyVisible(frequenciesHz[i]))
            {
                return frequenciesHz[i];
            }
        }

        return double.NaN;
    }

    /// <summary>
    /// Uses the quality overload, whose sample rate defaults to 0.
    /// </summary>
    public static double ResolveFirstSweepVisibleFrequencyHz(
        IReadOnlyList<double> frequenciesHz,
        SweepQuality quality)
    {
        if (frequenciesHz == null || frequenciesHz.Count == 0)
        {
            return double.NaN;
        }

        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            if (IsSweepFrequencyVisible(frequenciesHz[i], quality))
            {
                return frequenciesHz[i];
            }
        }

        return double.NaN;
    }

    /// <summary>
    /// Includes 20 and 25 Hz, below MinimumDisplayFrequencyHz; ticks are close-spaced up to 63 Hz
    /// and octave-spaced from 63 Hz upward.
    /// </summary>
    public static readonly double[] MajorTickFrequenciesHz =
    {
        20, 25, 31.5, 40, 50, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000
    };
}
