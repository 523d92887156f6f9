using System;
using System.Collections.Generic;

namespace MineLix.Models;

/// <summary>
/// Small localized waveform around the polarity arrival (±32 samples @ 44.1 kHz).
/// </summary>
public sealed class SweepPolarityDirectIrPreview
{
    /// <summary>Default window (±32 samples @ 44.1 kHz).</summary>
    public const int DefaultPointCount = 65;
    /// <summary>
    /// Wider window; also the upper limit of the point count.
    /// </summary>
    public const int WidePointCount = 97;

    /// <summary>
    /// Reference sample rate for <see cref="DefaultPointCount"/>.
    /// </summary>
    public const double ReferenceSampleRateHz = 44_100d;
    /// <summary>
    /// 32, the center of the default 65-point window.
    /// </summary>
    public const int DefaultCenterIndex = DefaultPointCount / 2;
    /// <summary>Display-only full-scale; signed ratios unchanged.</summary>
    public const double DisplayNormalizePeak = 1.0;

    /// <summary>
    /// Point count spanning the same time as 64 samples at 44.1 kHz, normalized to an odd count.
    /// </summary>
    public static int ResolvePointCountForSampleRate(double sampleRateHz)
    {
        // !(x > 0) also catches NaN. Invalid rates and rates within 1 Hz of 44.1 kHz return 65
        // directly.
        if (!(sampleRateHz > 0) || Math.Abs(sampleRateHz - ReferenceSampleRateHz) < 1.0)
            return DefaultPointCount;

        // 64 samples at 44.1 kHz
        const double spanMs = 1.4512471655328798;
        // At 48 kHz this gives round(69.66) + 1 = 71. At 96 kHz the result 140 becomes 141 and is
        // then clamped to 97.
        int span = (int)Math.Round(spanMs * 0.001 * sampleRateHz) + 1;
        return NormalizeOddPointCount(span);
    }

    public required IReadOnlyList<double> Samples { get; init; }

    public required int MainPeakIndex { get; init; }

    public required double SignedPeak { get; init; }

    public required double PeakDominance { get; init; }

    public required double CenterHz { get; init; }

    public required bool HasValidWaveform { get; init; }

    /// <summary>
    /// Builds the localized waveform from <paramref name="irWindow"/>.
    /// Prefer <paramref name="sourcePeakIndex"/>; if invalid, fall back to value↔SignedPeak
    /// matching first, then the strongest sample with the sign of SignedPeak.
    /// </summary>
    public static SweepPolarityDirectIrPreview FromWindow(
        IReadOnlyList<double>? irWindow,
        double signedPeak,
        double peakDominance,
        double centerHz,
        int sourcePeakIndex = -1,
        int pointCount = DefaultPointCount)
    {
        if (irWindow is null || irWindow.Count == 0)
            return Empty;

        // half is the number of points on each side of the peak; 65 points gives 32.
        pointCount = NormalizeOddPointCount(pointCount);
        int half = (pointCount - 1) / 2;

        int peakIndex = ResolveSourcePeakIndex(irWindow, signedPeak, sourcePeakIndex);

        if (peakIndex < 0)
            return Empty;

        var values = new double[pointCount];
        double localMax = 0.0;

        // Positions outside irWindow and non-finite samples become 0, so the peak stays at the
        // center even near the edges.
        for (int i = 0; i < pointCount; i++)
        {
            int sourceIndex = peakIndex - half + i;
            double value = 0.0;

            if ((uint)sourceIndex < (uint)irWindow.Count)
                value = irWindow[sourceIndex];

            if (!double.IsFinite(value))
                value = 0.0;

            values[i] = value;

            double absolute = Math.Abs(value);
            if (absolute > localMax)
                localMax = absolute;
        }

        // Ensure the anchor sample carries the peak value.
        values[half] = irWindow[peakIndex];
        if (double.IsFinite(values[half]))
            localMax = Math.Max(localMax, Math.Abs(values[half]));

        if (!double.IsFinite(localMax) || localMax < 1e-15)
            return Empty;

        // Scales by the largest absolute value, so samples fall in [-1, 1] with their signs kept.
        // The center is ±1 only if it is the largest.
        for (int i = 0; i < pointCount; i++)
            values[i] = values[i] / localMax * DisplayNormalizePeak;

        // SignedPeak keeps source units and is not scaled. The raw sample at the peak replaces a
        // non-finite or near-zero argument.
        double displaySignedPeak = double.IsFinite(signedPeak) && Math.Abs(signedPeak) > 1e-15
            ? signedPeak
            : irWindow[peakIndex];

        return new SweepPolarityDirectIrPreview
        {
            Samples = values,
            MainPeakIndex = half,
            SignedPeak = displaySignedPeak,
            PeakDominance = peakDominance,
            CenterHz = centerHz,
            HasValidWaveform = true,
        };
    }

    /// <summary>
    /// Values below 9 become <see cref="DefaultPointCount"/>; even → odd; clamps to [17, <see cref="WidePointCount"/>].
    /// </summary>
    public static int NormalizeOddPointCount(int pointCount)
    {
        // Examples: 4 → 65, 10 → 11 → 17, 64 → 65, 200 → 97. Inputs 9 to 16 all end at 17.
        if (pointCount < 9)
            pointCount = DefaultPointCount;

        if ((pointCount & 1) == 0)
            pointCount++;

        return Math.Clamp(pointCount, 17, WidePointCount);
    }

    /// <summary>
    /// Tries, in order: a valid, finite, non-zero sourcePeakIndex; a sample matching signedPeak
    /// within a relative 1e-6; the largest sample with the same sign. Otherwise returns -1. Any
    /// index returned points at a finite, non-zero sample.
    /// </summary>
    private static int ResolveSourcePeakIndex(
        IReadOnlyList<double> irWindow,
        double signedPeak,
        int sourcePeakIndex)
    {
        if ((uint)sourcePeakIndex < (uint)irWindow.Count
            && double.IsFinite(irWindow[sourcePeakIndex])
            && Math.Abs(irWindow[sourcePeakIndex]) >= 1e-15)
            return sourcePeakIndex;

        if (double.IsFinite(signedPeak) && Math.Abs(signedPeak) > 1e-15)
        {
            int best = -1;
            double bestError = double.PositiveInfinity;
            // Strict < keeps the first index on ties.
            for (int i = 0; i < irWindow.Count; i++)
            {
                double value = irWindow[i];
                if (!double.IsFinite(value))
                    continue;

                double error = Math.Abs(value - signedPeak);
                if (error < bestError)
                {
                    bestError = error;
                    best = i;
                }
            }

            // For a signedPeak of 0.5 the tolerance is 5e-7 plus 1e-18.
            if (best >= 0 && bestError <= Math.Abs(signedPeak) * 1e-6 + 1e-18)
                return best;

            // Sign-only fallback: strongest sample with the sign of SignedPeak.
            best = -1;
            double bestMagnitude = 0.0;
            // signedPeak is non-zero here, so zero samples never match its sign.
            int signedPeakSign = Math.Sign(signedPeak);
            for (int i = 0; i < irWindow.Count; i++)
            {
                double value = irWindow[i];
                if (!double.IsFinite(value) || Math.Sign(value) != signedPeakSign)
                    continue;

                double magnitude = Math.Abs(value);
                if (magnitude > bestMagnitude)
                {
                    bestMagnitude = magnitude;
                    best = i;
                }
            }

            if (best >= 0)
                return best;
        }

        return -1;
    }

    /// <summary>
    /// MainPeakIndex is -1 and CenterHz is NaN; check HasValidWaveform before using the other
    /// fields.
    /// </summary>
    public static SweepPolarityDirectIrPreview Empty { get; } = new()
    {
        Samples = Array.Empty<double>(),
        MainPeakIndex = -1,
        SignedPeak = 0.0,
        PeakDominance = 0.0,
        CenterHz = double.NaN,
        HasValidWaveform = false,
    };
}
