using System;
using System.Collections.Generic;
using MineLix.Services.Measurement;

namespace MineLix.Services.Spl;

/// <summary>
/// Frequency-domain A and C weighting (IEC 61672-1 analytic curves, 0 dB at 1 kHz), added to a
/// spectrum in dB. The time-domain filters for broadband meters are in BilinearIirDesigner.
/// </summary>
public static class WeightingFilterService
{
    // Pole frequencies of IEC 61672-1 (Hz).
    private const double F1 = 20.598997;
    private const double F2 = 107.65265;
    private const double F3 = 737.86223;
    private const double F4 = 12194.217;

    /// <summary>Normalization terms that make A(1 kHz) and C(1 kHz) exactly 0 dB.</summary>
    private static readonly double A1000 = -RawADb(1000.0);
    private static readonly double C1000 = -RawCDb(1000.0);

    /// <summary>
    /// Weighting gain in dB at one frequency. Z is 0 dB everywhere. Zero, negative or non-finite
    /// frequencies give negative infinity for A and C.
    /// </summary>
    public static double GainDb(double frequencyHz, AcousticWeightingKind weighting)
    {
        if (weighting == AcousticWeightingKind.Z)
            return 0.0;
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0)
            return double.NegativeInfinity;
        return weighting == AcousticWeightingKind.A
            ? RawADb(frequencyHz) + A1000
            : RawCDb(frequencyHz) + C1000;
    }

    /// <summary>
    /// Adds the weighting to each level of the spectrum. Only the first min(freq, db) entries are
    /// touched; Z leaves the spectrum as it is.
    /// </summary>
    public static void ApplyWeightingInPlace(
        IReadOnlyList<double> frequencyHz,
        Span<double> levelsDb,
        AcousticWeightingKind weighting)
    {
        if (weighting == AcousticWeightingKind.Z)
            return;

        var n = Math.Min(frequencyHz.Count, levelsDb.Length);
        for (var i = 0; i < n; i++)
        {
            if (double.IsFinite(levelsDb[i]))
                levelsDb[i] += GainDb(frequencyHz[i], weighting);
        }
    }

    private static double RawADb(double f)
    {
        var f2 = f * f;
        var num = F4 * F4 * f2 * f2;
        var den = (f2 + F1 * F1)
                  * Math.Sqrt((f2 + F2 * F2) * (f2 + F3 * F3))
                  * (f2 + F4 * F4);
        return 20.0 * Math.Log10(num / den);
    }

    private static double RawCDb(double f)
    {
        var f2 = f * f;
        var num = F4 * F4 * f2;
        var den = (f2 + F1 * F1) * (f2 + F4 * F4);
        return 20.0 * Math.Log10(num / den);
    }
}
