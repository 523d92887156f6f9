/*
 * Gives a coherence γ² value at the cursor frequency and maps it to a quality label.
 * TryInterpolateGamma2 interpolates in log-frequency between the neighbouring bins. ResolveLabel
 * buckets the value with the two thresholds, and FormatCoherenceDetail renders it as short text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MineLix.Services.Ui;

public static class ChartCursorSignalQualityHelper
{
    /// <summary>
    /// Both thresholds are inclusive: 0.7 is good, 0.45 up to just under 0.7 is fair, and anything
    /// lower is weak.
    /// </summary>
    public const double GoodCoherenceThreshold = 0.7;
    public const double FairCoherenceThreshold = 0.45;

    public static double TryInterpolateGamma2(
        double frequencyHz,
        IReadOnlyList<double> coherenceGamma2,
        IReadOnlyList<double> frequenciesHz)
    {
        // The two lists are paired by index, so differing lengths give NaN.
        if (frequencyHz <= 0.0 || coherenceGamma2.Count == 0 || frequenciesHz.Count == 0 || coherenceGamma2.Count != frequenciesHz.Count)
        {
            return double.NaN;
        }

        if (coherenceGamma2.Count == 1)
        {
            return double.IsFinite(coherenceGamma2[0]) ? coherenceGamma2[0] : double.NaN;
        }

        var count = coherenceGamma2.Count;
        // Frequencies outside the measured range clamp to the first or last stored value; the bin
        // search assumes ascending frequencies.
        if (frequencyHz <= frequenciesHz[0])
        {
            return coherenceGamma2[0];
        }

        if (frequencyHz >= frequenciesHz[count - 1])
        {
            return coherenceGamma2[count - 1];
        }

        for (var i = 0; i < count - 1; i++)
        {
            var f0 = frequenciesHz[i];
            var f1 = frequenciesHz[i + 1];
            if (frequencyHz < f0 || frequencyHz > f1)
            {
                continue;
            }

            var g0 = coherenceGamma2[i];
            var g1 = coherenceGamma2[i + 1];
            // If one neighbour is non-finite, the other is returned; if both are, g1 is returned
            // as is.
            if (!double.IsFinite(g0) || !double.IsFinite(g1))
            {
                return double.IsFinite(g0) ? g0 : g1;
            }

            // A zero-width or reversed bin returns g0 instead of dividing by zero in the log
            // ratio.
            if (f1 <= f0 || Math.Abs(f1 - f0) < 1e-9)
            {
                return g0;
            }

            // Example: f0 100, f1 1000, frequency about 316.2 gives t 0.5, so g0 0.4 and g1 0.8
            // interpolate to 0.6.
            var t = (Math.Log10(frequencyHz) - Math.Log10(f0)) / (Math.Log10(f1) - Math.Log10(f0));
            return g0 + (g1 - g0) * Math.Clamp(t, 0.0, 1.0);
        }

        // Reached only when no adjacent pair brackets the frequency, which unsorted input can
        // cause.
        return double.NaN;
    }

    public static string ResolveLabel(double coherenceGamma2, string goodLabel, string fairLabel, string weakLabel, string unknownLabel)
    {
        if (!double.IsFinite(coherenceGamma2))
        {
            return unknownLabel;
        }

        if (coherenceGamma2 >= GoodCoherenceThreshold)
        {
            return goodLabel;
        }

        if (coherenceGamma2 >= FairCoherenceThreshold)
        {
            return fairLabel;
        }

        return weakLabel;
    }

    public static string FormatCoherenceDetail(double coherenceGamma2)
    {
        if (!double.IsFinite(coherenceGamma2))
        {
            return string.Empty;
        }

        // Example: 0.734 gives "Coh 0.73".
        return "Coh " + coherenceGamma2.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
