/*
 * Chooses the frequency band and the linear magnitude reference used for a measured response. It
 * starts from the default 80 Hz–16 kHz band and narrows it to the passband when the response looks
 * high-pass or low-pass filtered. TrySelect converts magnitudes to provisional dB and combines
 * DspFilterShapeDetector's verdict with two local band-average tests. It then moves the band edges
 * using corner frequencies found by scanning the dB curve, and falls back to the default band if
 * the narrowed one is too narrow or has too few points. The reference itself comes from
 * SweepMeasurementService.TrySelectRobustMagnitudeReference over whichever band was chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Services.Analysis;

namespace MineLix.Services.Measurement;

public static class FilteredDutPassbandReferenceSelector
{
    public const double LegacyReferenceLowHz = 80.0;
    public const double LegacyReferenceHighHz = 16000.0;
    /// <summary>
    /// Percentile passed to TrySelectRobustMagnitudeReference when it picks the reference level
    /// inside the band.
    /// </summary>
    public const double ReferenceHighPercentile = 0.94;
    public const double MinPassbandWidthHz = 200.0;
    public const int MinPassbandPoints = 16;
    private const double MagnitudeEpsilon = 1e-12;

    public sealed record Selection(
        bool FilteredDutDetected,
        bool UsedPassbandAwareReference,
        double ReferenceBandLowHz,
        double ReferenceBandHighHz,
        double MagRefLinear,
        double NaiveMaxLinear);

    public static bool TrySelect(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> magLinear,
        out Selection? selection,
        double alignmentCorrelation = double.NaN)
    {
        selection = null;
        // Empty or mismatched inputs fail with selection left null.
        if (freqHz.Count == 0 || freqHz.Count != magLinear.Count)
            return false;

        // Non-finite or non-positive magnitudes become NaN, so the band averages below skip them.
        double[] magnitudeDb = BuildProvisionalDb(magLinear);
        DspFilterShapeDetector.Result shape = DspFilterShapeDetector.Analyze(freqHz, magnitudeDb);
        bool supplementaryHpf = DetectSupplementaryHpfLike(freqHz, magnitudeDb);
        bool supplementaryLpf = DetectSupplementaryLpfLike(freqHz, magnitudeDb);
        bool filterDetected = shape.HpfLike || shape.LpfLike || supplementaryHpf || supplementaryLpf;

        double fLo = LegacyReferenceLowHz;
        double fHi = LegacyReferenceHighHz;
        bool usedPassbandAware = false;

        // A NaN or infinite correlation, including the default, allows passband-aware narrowing.
        // Otherwise the absolute value must reach 0.75. This gate applies only to the low-pass
        // edge; the high-pass edge is raised regardless.
        bool correlationAllowsPassbandAware =
            !double.IsFinite(alignmentCorrelation) || Math.Abs(alignmentCorrelation) >= 0.75;

        if (filterDetected)
        {
            var (detectedLow, detectedHigh) = DspFilterShapeDetector.ResolvePassbandForPhaseAnchor(
                freqHz,
                magnitudeDb,
                LegacyReferenceLowHz,
                LegacyReferenceHighHz);
            fLo = detectedLow;
            fHi = detectedHigh;

            if (shape.HpfLike || supplementaryHpf)
            {
                double? hpfCorner = EstimateHpfCornerHz(freqHz, magnitudeDb);
                // Example: a corner at 100 Hz lifts fLo to at least 150 Hz. With no corner found,
                // a floor of 150 Hz applies only when the supplementary test fired.
                if (hpfCorner is { } hz)
                    fLo = Math.Max(fLo, hz * 1.5);
                else if (supplementaryHpf)
                    fLo = Math.Max(fLo, 150.0);
            }

            // Only trims the upper edge when the resolved passband still reaches above 8.8 kHz.
            if (correlationAllowsPassbandAware && shape.LpfLike && fHi > 8800.0)
            {
                double? lpfCorner = EstimateLpfCornerFromMidband(freqHz, magnitudeDb);
                if (lpfCorner is { } loHz)
                {
                    // Low corners get a tighter margin. A corner at 1500 Hz caps fHi at 975 Hz,
                    // while a corner at 4000 Hz caps it at 3400 Hz.
                    double factor = loHz < 2000.0 ? 0.65 : 0.85;
                    fHi = Math.Min(fHi, loHz * factor);
                    fLo = Math.Max(fLo, MinPassbandWidthHz);
                }
            }
            else if (correlationAllowsPassbandAware && !shape.LpfLike && supplementaryLpf)
            {
                double? lpfCorner = EstimateLpfCornerFromMidband(freqHz, magnitudeDb);
                if (lpfCorner is { } heuristicHz)
                {
                    fHi = Math.Min(fHi, heuristicHz * 0.65);
                    fLo = Math.Max(fLo, MinPassbandWidthHz);
                }
            }

            // The narrowed band is kept only if it is at least 200 Hz wide and holds 16 or more
            // points. It counts as passband-aware only if it moved: fLo above 81 Hz or fHi below
            // 15.9 kHz.
            if (fHi - fLo >= MinPassbandWidthHz && CountPointsInBand(freqHz, fLo, fHi) >= MinPassbandPoints)
            {
                usedPassbandAware = fLo > LegacyReferenceLowHz + 1.0 || fHi < LegacyReferenceHighHz - 100.0;
            }
            else
            {
                fLo = LegacyReferenceLowHz;
                fHi = LegacyReferenceHighHz;
                // On fallback, detections from the supplementary tests alone are dropped, so the
                // reported flag rests on the shape detector only.
                filterDetected = shape.HpfLike || shape.LpfLike;
                usedPassbandAware = false;
            }
        }

        // If no robust reference can be formed in the band, the method fails and selection stays
        // null.
        if (!SweepMeasurementService.TrySelectRobustMagnitudeReference(
                freqHz,
                magLinear,
                fLo,
                fHi,
                ReferenceHighPercentile,
                out double magRef,
                out double naiveMaxLinear))
        {
            return false;
        }

        selection = new Selection(
            filterDetected,
            usedPassbandAware,
            fLo,
            fHi,
            magRef,
            naiveMaxLinear);
        return true;
    }

    private static double[] BuildProvisionalDb(IReadOnlyList<double> magLinear)
    {
        var magnitudeDb = new double[magLinear.Count];
        for (int i = 0; i < magLinear.Count; i++)
        {
            double m = magLinear[i];
            // Example: 0.5 gives about -6.02 dB.
            magnitudeDb[i] = double.IsFinite(m) && m > 0 ? 20.0 * Math.Log10(Math.Max(m, MagnitudeEpsilon)) : double.NaN;
        }

        return magnitudeDb;
    }

    private static int CountPointsInBand(IReadOnlyList<double> freqHz, double fLo, double fHi)
    {
        int n = 0;
        for (int i = 0; i < freqHz.Count; i++)
        {
            double f = freqHz[i];
            // Both band edges are inclusive.
            if (f >= fLo && f <= fHi)
                n++;
        }

        return n;
    }

    private static bool DetectSupplementaryHpfLike(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        double low = AverageInBand(frequenciesHz, magnitudeDb, 40.0, 120.0);
        double mid = AverageInBand(frequenciesHz, magnitudeDb, 400.0, 2000.0);
        // High-pass-like when the 400–2000 Hz average is at least 6 dB above the 40–120 Hz
        // average. If either band lacks data, the average is NaN and the test is false.
        return double.IsFinite(low) && double.IsFinite(mid) && mid - low >= 6.0;
    }

    private static bool DetectSupplementaryLpfLike(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        double mid = AverageInBand(frequenciesHz, magnitudeDb, 300.0, 1200.0);
        double high = AverageInBand(frequenciesHz, magnitudeDb, 8000.0, 14000.0);
        // Low-pass-like when 300–1200 Hz sits at least 6 dB above 8–14 kHz.
        return double.IsFinite(mid) && double.IsFinite(high) && mid - high >= 6.0;
    }

    private static double AverageInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        double lowHz,
        double highHz)
    {
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
            return double.NaN;

        double sum = 0;
        int count = 0;
        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (f < lowHz || f > highHz)
                continue;
            double value = magnitudeDb[i];
            if (!double.IsFinite(value))
                continue;
            sum += value;
            count++;
        }

        // Fewer than two finite points in the band yields NaN, which callers treat as no evidence.
        return count >= 2 ? sum / count : double.NaN;
    }

    private static double? EstimateLpfCornerFromMidband(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        double reference = AverageInBand(frequenciesHz, magnitudeDb, 300.0, 1200.0);
        if (!double.IsFinite(reference))
            return null;

        const double rolloffDb = 3.0;
        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            // Returns the first point in list order at or above 500 Hz that lies 3 dB or more
            // below the 300–1200 Hz mean. NaN levels compare false and are passed over.
            if (f < 500.0)
                continue;
            if (reference - magnitudeDb[i] >= rolloffDb)
                return f;
        }

        return null;
    }

    private static double? EstimateHpfCornerHz(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        for (int i = 1; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (f < 30.0 || f > 500.0)
                continue;
            // The test is a rise of at least 3 dB from the previous point, taken between 30 and
            // 500 Hz. It starts at index 1 so a previous point exists, and a NaN on either side
            // never matches.
            double drop = magnitudeDb[i] - magnitudeDb[i - 1];
            if (drop >= 3.0)
                return f;
        }

        return null;
    }
}
