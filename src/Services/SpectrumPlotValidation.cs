/*
 * Screens paired frequency/magnitude lists before plotting, keeping only pairs where both values
 * are finite and the frequency is positive, in their original order. TryFilter copies the
 * survivors into new arrays, while TryFilterInto writes them into a caller-owned ReusableXyBuffer.
 * Both fill a Report with counts and ranges even when they return false, and both need at least
 * MinPlotPoints survivors. FormatExceptionPlotDiagnostics applies the same screening to describe
 * the data after a failure, and Report.FormatSummary renders either the ranges or the skip reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MineLix.Services.Ui;

namespace MineLix.Services;

/// <summary>
/// Shared filtering for spectrum / compare XY plots. OxyPlot can throw inside <c>PlotModel.Render</c> when axes or
/// series contain NaN/Infinity — every plotted line must be pre-filtered.
/// </summary>
public static class SpectrumPlotValidation
{
    /// <summary>
    /// Shared threshold: both filters return false below 8 surviving points, and FormatSummary
    /// switches to its skip message.
    /// </summary>
    public const int MinPlotPoints = 8;

    public static bool TryFilter(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        out double[] validFrequenciesHz,
        out double[] validMagnitudeDb,
        out Report report)
    {
        validFrequenciesHz = Array.Empty<double>();
        validMagnitudeDb = Array.Empty<double>();
        // Null, empty or mismatched lists yield empty outputs and a report with zero valid points
        // and NaN dB bounds.
        if (frequenciesHz == null || magnitudeDb == null || frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            report = new Report(frequenciesHz?.Count ?? 0, 0, 0, 0, 0, 0, double.NaN, double.NaN);
            return false;
        }

        int dropFinite = 0;
        int dropNonPositiveFreq = 0;
        var xs = new List<double>(frequenciesHz.Count);
        var ys = new List<double>(frequenciesHz.Count);
        double minF = double.PositiveInfinity;
        double maxF = double.NegativeInfinity;
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;

        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            double y = magnitudeDb[i];
            // The finiteness test runs first, so a pair with a NaN frequency counts as non-finite,
            // never as a non-positive frequency.
            if (!double.IsFinite(f) || !double.IsFinite(y))
            {
                dropFinite++;
                continue;
            }

            // Counted apart from the non-finite drops so the report can tell the two causes apart.
            if (f <= 0)
            {
                dropNonPositiveFreq++;
                continue;
            }

            xs.Add(f);
            ys.Add(y);
            if (f < minF)
                minF = f;
            if (f > maxF)
                maxF = f;
            if (y < minY)
                minY = y;
            if (y > maxY)
                maxY = y;
        }

        // The report is built before the threshold test, so callers get counts and ranges even
        // when too few points survive; with no survivors the frequency bounds read 0 and the dB
        // bounds NaN.
        report = new Report(
            frequenciesHz.Count,
            xs.Count,
            dropFinite,
            dropNonPositiveFreq,
            xs.Count > 0 ? minF : 0,
            xs.Count > 0 ? maxF : 0,
            xs.Count > 0 ? minY : double.NaN,
            xs.Count > 0 ? maxY : double.NaN);

        // On failure the out arrays stay empty, even if some points were valid.
        if (xs.Count < MinPlotPoints)
            return false;

        validFrequenciesHz = xs.ToArray();
        validMagnitudeDb = ys.ToArray();
        return true;
    }

    /// <summary>
    /// Zero-ish allocation path for redraw: writes finite, positive-frequency points into
    /// <c>buffer.X / buffer.Y</c> and sets <c>buffer.Count</c>. Returns true when
    /// <c>buffer.Count >= MinPlotPoints</c>. Ensures capacity ≥ <paramref name="frequenciesHz"/>.Count
    /// internally, so callers don't have to pre-size.
    /// </summary>
    public static bool TryFilterInto(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        ReusableXyBuffer buffer,
        out Report report)
    {
        if (frequenciesHz == null || magnitudeDb == null || frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            // Clearing the count keeps the buffer from reporting points left by an earlier call.
            buffer.ClearCount();
            report = new Report(frequenciesHz?.Count ?? 0, 0, 0, 0, 0, 0, double.NaN, double.NaN);
            return false;
        }

        int n = frequenciesHz.Count;
        buffer.EnsureCapacity(n);
        int dropFinite = 0;
        int dropNonPositiveFreq = 0;
        int valid = 0;
        double minF = double.PositiveInfinity, maxF = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;

        // The arrays are read only after EnsureCapacity(n), since up to n survivors are written by
        // index.
        double[] x = buffer.X;
        double[] y = buffer.Y;

        for (int i = 0; i < n; i++)
        {
            double f = frequenciesHz[i];
            double yVal = magnitudeDb[i];
            if (!double.IsFinite(f) || !double.IsFinite(yVal))
            {
                dropFinite++;
                continue;
            }
            if (f <= 0)
            {
                dropNonPositiveFreq++;
                continue;
            }
            x[valid] = f;
            y[valid] = yVal;
            valid++;
            if (f < minF) minF = f;
            if (f > maxF) maxF = f;
            if (yVal < minY) minY = yVal;
            if (yVal > maxY) maxY = yVal;
        }

        // The count is set even below the threshold, so the buffer then holds the partial
        // survivors.
        buffer.SetCount(valid);

        report = new Report(
            n,
            valid,
            dropFinite,
            dropNonPositiveFreq,
            valid > 0 ? minF : 0,
            valid > 0 ? maxF : 0,
            valid > 0 ? minY : double.NaN,
            valid > 0 ? maxY : double.NaN);

        return valid >= MinPlotPoints;
    }

    /// <summary>
    /// Builds a one-line diagnostic: the exception type and message, point counts by drop reason,
    /// the frequency and dB ranges of the surviving points, then the stack trace. Counts and ranges
    /// appear only when both lists are non-empty and equal in length; otherwise only the frequency
    /// count is shown, with 0 for null.
    /// </summary>
    public static string FormatExceptionPlotDiagnostics(Exception ex, IReadOnlyList<double>? frequenciesHz, IReadOnlyList<double>? magnitudeDb)
    {
        var sb = new StringBuilder();
        sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        if (frequenciesHz != null && frequenciesHz.Count > 0 && magnitudeDb != null && magnitudeDb.Count > 0 && frequenciesHz.Count == magnitudeDb.Count)
        {
            int dropF = 0;
            int dropZero = 0;
            double minF = double.PositiveInfinity;
            double maxF = double.NegativeInfinity;
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;
            for (int i = 0; i < frequenciesHz.Count; i++)
            {
                double f = frequenciesHz[i];
                double y = magnitudeDb[i];
                if (!double.IsFinite(f) || !double.IsFinite(y))
                {
                    dropF++;
                    continue;
                }

                if (f <= 0)
                {
                    dropZero++;
                    continue;
                }

                minF = Math.Min(minF, f);
                maxF = Math.Max(maxF, f);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }

            sb.Append(CultureInfo.InvariantCulture, $" | points={frequenciesHz.Count} nonFinite={dropF} freq<=0={dropZero}");
            // minF stays +∞ when nothing survived, so the range part is left out rather than
            // printing infinities.
            if (double.IsFinite(minF))
                sb.Append(CultureInfo.InvariantCulture, $" freq=[{minF:0.##},{maxF:0.##}] dB=[{minY:0.##},{maxY:0.##}]");
        }
        else
        {
            sb.Append(CultureInfo.InvariantCulture, $" | points={frequenciesHz?.Count ?? 0}");
        }

        sb.Append(" | ").Append(ex.StackTrace);
        return sb.ToString();
    }

    /// <summary>
    /// Immutable outcome of a filter pass; the bounds cover surviving points only.
    /// </summary>
    public sealed record Report(
        int RawCount,
        int ValidCount,
        int DroppedNonFinite,
        int DroppedNonPositiveFreq,
        double MinFrequencyHz,
        double MaxFrequencyHz,
        double MinDb,
        double MaxDb)
    {
        public string FormatSummary()
        {
            // Invariant culture keeps the point as the decimal separator; for example, 5 valid of
            // 10 gives "Plot skipped: insufficient valid points (5/10, need>=8)" followed by the
            // drop counts.
            return ValidCount >= MinPlotPoints
                ? string.Create(CultureInfo.InvariantCulture, $"valid={ValidCount}/{RawCount} freq=[{MinFrequencyHz:0.##},{MaxFrequencyHz:0.##}] dB=[{MinDb:0.##},{MaxDb:0.##}]")
                : string.Create(CultureInfo.InvariantCulture, $"Plot skipped: insufficient valid points ({ValidCount}/{RawCount}, need>={MinPlotPoints}) " +
                  $"droppedNonFinite={DroppedNonFinite} droppedFreq<=0={DroppedNonPositiveFreq}");
        }
    }
}
