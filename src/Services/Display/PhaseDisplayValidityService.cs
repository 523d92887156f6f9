using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services.Display;

/// <summary>Bin validity scoring for Smaart-style phase overlay (v9).</summary>
public static class PhaseDisplayValidityService
{
    public const double DefaultActiveBandLoHz = 30.0;
    public const double DefaultActiveBandHiHz = 180.0;

    // Peak-relative gate for MAIN mode: keep only bins ≥ (bandPeakDb - window).
    public const double MagPeakRelativeDb = 28.0;
    /// <summary>Wider LF window for Find Band / SUB — preserves 25–80 Hz at realistic peak offsets.</summary>
    public const double SubMagPeakRelativeDb = 34.0;
    /// <summary>Floor for hues inside SUB find-band when dB peak gate is the only issue.</summary>
    public const double SubMagOkQualityFloor = 0.42;

    public static double ScoreBin(
        double frequencyHz,
        double magnitudeDb,
        double peakMagnitudeDb,
        double coherenceGamma2,
        bool preferActiveBand,
        double activeBandLoHz,
        double activeBandHiHz,
        bool clipping,
        bool subFindBandMode = false)
    {
        // A clipped bin scores zero before any other check, so clipping always hides it.
        if (clipping)
        {
            return 0.0;
        }

        // A non-finite coherence counts as zero. The value is checked again after clamping, so a
        // non-finite quality never leaves this method.
        var g = double.IsFinite(coherenceGamma2)
            ? NoiseTfCoherenceDisplayPolicy.ClampCoherence(coherenceGamma2)
            : 0.0;
        if (!double.IsFinite(g))
        {
            g = 0.0;
        }

        if (preferActiveBand)
        {
            // Both band edges are inclusive. A non-finite frequency, or one outside the edges,
            // scores zero.
            if (!double.IsFinite(frequencyHz)
                || frequencyHz < activeBandLoHz
                || frequencyHz > activeBandHiHz)
            {
                return 0.0;
            }

            var window = subFindBandMode ? SubMagPeakRelativeDb : MagPeakRelativeDb;
            // The level gate is relative to the band peak. With a peak of -10 dB and the 28 dB
            // window, bins down to -38 dB pass.
            var magOk = double.IsFinite(peakMagnitudeDb)
                && double.IsFinite(magnitudeDb)
                && magnitudeDb >= peakMagnitudeDb - window;

            if (subFindBandMode)
            {
                if (magOk)
                {
                    // In find-band mode, a bin that passes the level gate scores at least 0.42
                    // even when coherence is poor. A bin that fails the gate survives only with
                    // coherence of 0.55 or more.
                    return Math.Max(g, SubMagOkQualityFloor);
                }

                return g >= 0.55 ? g : 0.0;
            }

            if (!magOk)
            {
                return 0.0;
            }
        }

        // Without the active-band preference, quality is just the clamped coherence.
        return g;
    }

    public static double MapOpacity(double quality01, in PhaseDisplayComfortProfile profile, bool subFindBandMode = false, int paintedBins = 0)
    {
        if (subFindBandMode && paintedBins > 0)
        {
            // Do not leave a SUB find-band scan blank when coherence is noisy — show a dimmer overlay.
            if (!double.IsFinite(quality01) || quality01 < profile.OpacityDimAt)
            {
                return 0.45;
            }

            if (quality01 >= profile.OpacityFullAt)
            {
                return 1.0;
            }

            if (quality01 >= profile.OpacityMidAt)
            {
                return 0.75;
            }

            return 0.55;
        }

        if (!double.IsFinite(quality01) || quality01 < profile.OpacityDimAt)
        {
            return 0.0;
        }

        if (quality01 >= profile.OpacityFullAt)
        {
            return 1.0;
        }

        if (quality01 >= profile.OpacityMidAt)
        {
            return 0.75;
        }

        return 0.45;
    }
}
