/*
 * Sums the power of the FFT bins inside a 1/3-octave band around a calibration-tone center and
 * gives one band level in dB.
 */
namespace MineLix.Services.Analysis;

/// <summary>
/// Integrated 1/3-octave power for calibration tone bands (Verify / Quality Gate v2).
/// </summary>
public static class CalToneBandLevelHelper
{
    public static void GetOneThirdOctaveEdges(double centerHz, out double fLo, out double fHi)
    {
        // The edges sit one sixth of an octave either side of the center. For 1000 Hz they are
        // about 890.9 Hz and 1122.5 Hz.
        fLo = centerHz * Math.Pow(2.0, -1.0 / 6.0);
        fHi = centerHz * Math.Pow(2.0, 1.0 / 6.0);
    }

    /// <summary>10·log10(Σ 10^(band_db/10)) over FFT bins in [center·2^(-1/6), center·2^(1/6)].</summary>
    public static double ComputeOneThirdOctavePowerDbFromFft(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb20,
        double centerHz)
    {
        if (frequenciesHz.Count == 0 || magnitudeDb20.Count != frequenciesHz.Count)
            return double.NegativeInfinity;

        GetOneThirdOctaveEdges(centerHz, out var fLo, out var fHi);
        double linSum = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            // Both edges are inclusive, so a bin exactly on an edge counts.
            if (f < fLo || f > fHi)
                continue;
            var db = magnitudeDb20[i];
            // Non-finite levels, such as negative infinity from an empty bin, are skipped rather
            // than poisoning the sum.
            if (!double.IsFinite(db))
                continue;
            // Dividing the 20·log10 amplitude level by 10 turns each bin into linear power before
            // summing.
            linSum += Math.Pow(10.0, db / 10.0);
        }

        // A band with no usable bins returns negative infinity, the same as empty or mismatched
        // input.
        if (linSum <= 0)
            return double.NegativeInfinity;

        return 10.0 * Math.Log10(linSum);
    }
}
