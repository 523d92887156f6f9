/*
 * Provides display-only phase smoothing. It picks an octave half-width from mean in-band quality,
 * then applies complex transfer-function phase smoothing through OctaveSmoothingHelper.
 */
using MineLix.Services.Analysis;

namespace MineLix.Services.Display;

/// <summary>Display-only unwrapped phase smoothing (never export / PRO inverse).</summary>
public static class PhaseVisualSmoothingService
{
    /// <param name="meanInBandQuality01">Mean quality inside active profile — weak → wider half-width.</param>
    public static double ResolveVisualHalfWidthOct(double meanInBandQuality01, bool preferSubBand)
    {
        // Non-sub display gets 0, which makes Apply return its input unchanged.
        if (!preferSubBand)
        {
            return 0.0;
        }

        // NaN or mean quality below 0.35 gets the wider 1/3-octave width. Anything else gets 1/6
        // octave.
        if (!double.IsFinite(meanInBandQuality01) || meanInBandQuality01 < 0.35)
        {
            return OctaveSmoothingHelper.ResolveHalfWidthOct("1/3 oct");
        }

        return OctaveSmoothingHelper.ResolveHalfWidthOct("1/6 oct");
    }

    public static double[] Apply(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        double[] phaseDegrees,
        double halfWidthOct)
    {
        if (halfWidthOct <= 0.0)
        {
            // With smoothing off, the caller gets back the same array instance it passed in.
            return phaseDegrees;
        }

        return OctaveSmoothingHelper.SmoothComplexTfPhaseDegrees(frequenciesHz, magnitudeDb, phaseDegrees, halfWidthOct);
    }
}
