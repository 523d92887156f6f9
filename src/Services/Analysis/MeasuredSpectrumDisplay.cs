/*
 * Prepares measured magnitude curves for display. StabilizeBelowExcitationHzForDisplay flattens
 * bins below the lowest reliable frequency in place. ApplyGaussianLogSmooth returns a new array
 * smoothed with a Gaussian over log frequency. Up to 768 bins the smoothing compares every pair of
 * bins; above that it precomputes log frequencies and binary-searches each window, which relies on
 * the frequencies being in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Làm mượt nhẹ cho overlay CSV/audit. Logic acoustic TF dùng SweepMeasurementResult.
/// </summary>
public static class MeasuredSpectrumDisplay
{
    /// <summary>Nửa bề rộng Gaussian trong không gian log-tần (octave); ~1/12 octave để giữ chi tiết bass.</summary>
    public const double DefaultDisplayHalfWidthOctaves = 0.08333333333333333;

    /// <summary>Log sweep: dB dưới ~điểm đầu syn-gen (~20 Hz) thường là garbage PSD — CSV/UI audit.</summary>
    public const double DefaultLogSweepLowExcitationHz = 20.0;

    /// <summary>
    /// Copies the value at the first bin at or above minReliableHz into every lower bin. Example:
    /// bins at 5, 10, 20 and 40 Hz with a 20 Hz threshold → bins 0 and 1 take the 20 Hz value.
    /// Mismatched or empty input, a non-positive threshold, no reliable bin, or a first bin that is
    /// already reliable leave the array unchanged.
    /// </summary>
    public static void StabilizeBelowExcitationHzForDisplay(
        IReadOnlyList<double> frequencyHz,
        double[] magnitudeDb,
        double minReliableHz)
    {
        if (frequencyHz.Count != magnitudeDb.Length || magnitudeDb.Length == 0)
            return;
        if (minReliableHz <= 0)
            return;

        int first = -1;
        for (int i = 0; i < frequencyHz.Count; i++)
        {
            if (frequencyHz[i] >= minReliableHz)
            {
                first = i;
                break;
            }
        }

        if (first < 1)
            return;

        double dcRef = magnitudeDb[first];
        for (int i = 0; i < first; i++)
            magnitudeDb[i] = dcRef;
    }

    /// <summary>
    /// Throws ArgumentException on mismatched or empty input; a width ≤ 1e-9 returns an unchanged
    /// copy.
    /// </summary>
    public static double[] ApplyGaussianLogSmooth(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> magnitudeDb,
        double halfWidthOctaves)
    {
        if (frequencyHz.Count != magnitudeDb.Count || frequencyHz.Count == 0)
            throw new ArgumentException("frequencyHz và magnitudeDb phải cùng độ dài và không rỗng.");

        if (halfWidthOctaves <= 1e-9)
            return magnitudeDb.ToArray();

        int m = frequencyHz.Count;
        if (m > 768)
            return ApplyGaussianLogSmoothWindowed(frequencyHz, magnitudeDb, halfWidthOctaves);

        var result = new double[m];
        // The half-width spans two sigmas: the default 1/12 octave gives sigma ≈ 0.0289 in
        // natural-log units, and the 3-sigma cutoff ≈ 0.087 keeps neighbours within a frequency
        // ratio of about 1.09 (±1/8 octave).
        double sigmaLog = halfWidthOctaves * Math.Log(2.0) / 2.0;
        for (int i = 0; i < m; i++)
        {
            double logFi = Math.Log(frequencyHz[i]);
            double wSum = 0, dbSum = 0;
            for (int j = 0; j < m; j++)
            {
                double logFj = Math.Log(frequencyHz[j]);
                double dFlog = Math.Abs(logFj - logFi);
                if (dFlog > sigmaLog * 3.0) continue;
                double w = Math.Exp(-(dFlog * dFlog) / (2.0 * (sigmaLog * sigmaLog + 1e-12)));
                dbSum += magnitudeDb[j] * w;
                wSum += w;
            }
            // Falls back to the raw value if every weight vanished.
            result[i] = wSum > 1e-12 ? dbSum / wSum : magnitudeDb[i];
        }

        return result;
    }

    private static double[] ApplyGaussianLogSmoothWindowed(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> magnitudeDb,
        double halfWidthOctaves)
    {
        int m = frequencyHz.Count;
        double sigmaLog = halfWidthOctaves * Math.Log(2.0) / 2.0;
        double windowRadius = sigmaLog * 3.0;
        var result = new double[m];
        var logF = new double[m];
        for (int i = 0; i < m; i++)
            logF[i] = Math.Log(Math.Max(frequencyHz[i], 1e-6));

        for (int i = 0; i < m; i++)
        {
            double logFi = logF[i];
            double lo = logFi - windowRadius;
            double hi = logFi + windowRadius;
            // Gọn: binary search cho left/right edges.
            int left = LowerBound(logF, lo);
            int right = UpperBound(logF, hi);
            double wSum = 0, dbSum = 0;
            for (int j = left; j < right; j++)
            {
                double dFlog = Math.Abs(logF[j] - logFi);
                double w = Math.Exp(-(dFlog * dFlog) / (2.0 * (sigmaLog * sigmaLog + 1e-12)));
                dbSum += magnitudeDb[j] * w;
                wSum += w;
            }
            result[i] = wSum > 1e-12 ? dbSum / wSum : magnitudeDb[i];
        }

        return result;
    }

    /// <summary>
    /// Returns the index of the first element ≥ x, or a.Length if there is none; a must be in
    /// ascending order.
    /// </summary>
    private static int LowerBound(double[] a, double x)
    {
        int lo = 0, hi = a.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (a[mid] < x) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Returns the index of the first element &gt; x, so values equal to the upper edge are
    /// included in the window.
    /// </summary>
    private static int UpperBound(double[] a, double x)
    {
        int lo = 0, hi = a.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (a[mid] <= x) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}
