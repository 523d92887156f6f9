/*
 * Smooths a stream of confidence values in [0,1]. Each pushed value is clamped, kept in a window
 * of the last 9, reduced to their median, and blended into an exponential moving average that
 * starts at the first median. Push and Reset run under one lock, so their updates never
 * interleave.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Delay;

/// <summary>
/// Stabilizer for instant confidence values (rolling median + EMA).
/// </summary>
public sealed class DelayConfidenceStabilizer
{
    public const double DefaultAlpha = 0.15;
    public const int MedianWindow = 9;

    private readonly Queue<double> _window = new();
    private double _ema = double.NaN;
    private readonly object _gate = new();

    public double Instant01 { get; private set; } = double.NaN;
    public double Stable01 { get; private set; } = double.NaN;

    public void Reset()
    {
        lock (_gate)
        {
            _window.Clear();
            _ema = double.NaN;
            Instant01 = double.NaN;
            Stable01 = double.NaN;
        }
    }

    public double Push(double instant01, double alpha = DefaultAlpha)
    {
        lock (_gate)
        {
            Instant01 = Clamp01OrNaN(instant01);
            // A non-finite input sets Instant01 to NaN but leaves the window and Stable01
            // unchanged.
            if (!double.IsFinite(Instant01))
                return Stable01;

            _window.Enqueue(Instant01);
            while (_window.Count > MedianWindow)
                _window.Dequeue();

            double median = Median(_window);
            if (!double.IsFinite(_ema))
                _ema = median;
            else
            {
                // Alpha is forced into the range 0.05 to 0.35. For example, alpha 0.15, EMA 0.4
                // and median 0.6 give 0.85 × 0.4 + 0.15 × 0.6 = 0.43.
                double a = Math.Clamp(alpha, 0.05, 0.35);
                _ema = (1.0 - a) * _ema + a * median;
            }

            Stable01 = Clamp01OrNaN(_ema);
            return Stable01;
        }
    }

    private static double Median(Queue<double> q)
    {
        if (q.Count == 0) return double.NaN;
        var arr = q.ToArray();
        Array.Sort(arr);
        int mid = arr.Length / 2;
        // An even count averages the two middle values, so 0.2, 0.4, 0.6 and 0.8 give 0.5.
        return arr.Length % 2 != 0 ? arr[mid] : 0.5 * (arr[mid - 1] + arr[mid]);
    }

    private static double Clamp01OrNaN(double v)
    {
        if (!double.IsFinite(v)) return double.NaN;
        return v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
