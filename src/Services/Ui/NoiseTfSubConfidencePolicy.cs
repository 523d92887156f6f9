/*
 * Blends five 0..1 scores into one confidence using fixed weights that sum to 1. Each optional
 * score left as NaN gets a default that depends on candidateEligible. For example, gcc 0.8, sub
 * quality 0.6 and an eligible candidate with nothing else give defaults of 0.75, 0.7 and 0.65 and
 * a composite of 0.7225.
 */
namespace MineLix.Services.Ui;

/// <summary>
/// Composite 0..1 confidence for Sub preset. Weights: gccPeak 0.30, candidateStability 0.25,
/// validFrameRatio 0.20, subSignalQuality 0.15, usableBandwidth 0.10.
/// </summary>
public static class NoiseTfSubConfidencePolicy
{
    public static double Resolve01(
        double gccPeakScore01,
        double subSignalQuality01,
        bool candidateEligible,
        double candidateStability01 = double.NaN,
        double validFrameRatio01 = double.NaN,
        double usableBandwidth01 = double.NaN)
    {
        double gcc = Clamp01(gccPeakScore01);
        double subQ = Clamp01(subSignalQuality01);
        double stab = double.IsFinite(candidateStability01) ? Clamp01(candidateStability01) : (candidateEligible ? 0.75 : 0.35);
        double frames = double.IsFinite(validFrameRatio01) ? Clamp01(validFrameRatio01) : (candidateEligible ? 0.7 : 0.3);
        // Missing bandwidth is never assumed lower than the sub signal quality.
        double bw = double.IsFinite(usableBandwidth01) ? Clamp01(usableBandwidth01) : Math.Max(subQ, candidateEligible ? 0.65 : 0.25);

        double composite = (0.30 * gcc) + (0.25 * stab) + (0.20 * frames) + (0.15 * subQ) + (0.10 * bw);
        return Clamp01(composite);
    }

    private static double Clamp01(double v)
    {
        // NaN and infinities score 0, so a missing gcc peak or sub quality lowers confidence
        // rather than failing.
        if (!double.IsFinite(v)) return 0.0;
        if (v < 0.0) return 0.0;
        if (v > 1.0) return 1.0;
        return v;
    }
}
