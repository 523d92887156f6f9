/*
 * Chooses a fine-polarity solver target of exactly 0° or 180° and provides helpers that measure
 * and display phase against that target. For any mode other than Normal or Inverted,
 * ResolveTargetDegrees first compensates the raw phase for the delay and unwraps it. It then fits
 * a coherence-weighted line of phase against frequency inside a band and picks whichever target
 * lies circularly nearer to the line's intercept, falling back to 0° when no fit can be made.
 * IsInvertedTarget, FoldDisplayNearTarget and FormatTargetLabel all decide by circular distance to
 * 180°, and MeasureCircularResidualRms scores how far displayed phase sits from a chosen target.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

/// <summary>
/// Allowed fine polarity targets: exactly 0° (normal) or 180° (inverted / cancellation).
/// Never +90° / quadrature.
/// </summary>
public static class NoiseTfFinePolarityTarget
{
    public const double NormalTargetDeg = 0.0;
    public const double InvertedTargetDeg = 180.0;

    /// <summary>Resolves the solver target phase for the active mode.</summary>
    public static double ResolveTargetDegrees(
        NoiseTfFinePolarityTargetMode mode,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double effectiveDelayMs,
        PhaseCompensationConvention convention,
        double bandLowHz = NoiseTfResidualPhaseDiagnostics.DefaultBandLowHz,
        double bandHighHz = NoiseTfResidualPhaseDiagnostics.DefaultBandHighHz,
        double minBinCoherence = NoiseTfResidualPhaseDiagnostics.DefaultMinCoherence)
    {
        // Explicit modes return their fixed target without touching the data; only the remaining
        // mode estimates polarity from the measurement.
        if (mode == NoiseTfFinePolarityTargetMode.Normal)
            return NormalTargetDeg;

        if (mode == NoiseTfFinePolarityTargetMode.Inverted)
            return InvertedTargetDeg;

        if (!TryEstimateInterceptDegrees(
                frequenciesHz,
                rawPhaseDegrees,
                coherenceGamma2,
                effectiveDelayMs,
                convention,
                bandLowHz,
                bandHighHz,
                minBinCoherence,
                out var interceptDeg))
        {
            // Mismatched list lengths, fewer than 16 usable bins, a non-finite delay or a
            // degenerate fit all land here, so an unestimable measurement defaults to normal
            // polarity rather than inverted.
            return NormalTargetDeg;
        }

        // Example: an intercept of 170° is 10° from 180° and 170° from 0°, so the inverted target
        // is chosen.
        var interceptWrapped = PhaseDisplayNormalizer.WrapTo180Degrees(interceptDeg);
        var distNormal = CircularDistanceDegrees(interceptWrapped, NormalTargetDeg);
        var distInverted = CircularDistanceDegrees(interceptWrapped, InvertedTargetDeg);

        // The 1e-9 margin means inversion must be strictly closer; an intercept exactly at ±90° is
        // equidistant and resolves to normal.
        return distInverted + 1e-9 < distNormal
            ? InvertedTargetDeg
            : NormalTargetDeg;
    }

    /// <summary>True when the solver uses 180° (chart / device inverted polarity).</summary>
    public static bool IsInvertedTarget(double targetPhaseDeg)
    {
        // A non-finite target counts as not inverted, and the small tolerance lets values such as
        // -180° or 540° that wrap onto 180° still classify as inverted.
        return double.IsFinite(targetPhaseDeg) &&
               CircularDistanceDegrees(targetPhaseDeg, InvertedTargetDeg) < 1e-6;
    }

    /// <summary>Circular distance in degrees [0, 180].</summary>
    public static double CircularDistanceDegrees(double phaseDeg, double targetPhaseDeg)
    {
        // NaN propagates to callers; the RMS loop below skips any bin whose distance comes back
        // NaN.
        if (!double.IsFinite(phaseDeg) || !double.IsFinite(targetPhaseDeg))
            return double.NaN;

        // Wrapping the difference rather than each input is what makes 350° and 10° come out 20°
        // apart instead of 340°.
        var d = PhaseDisplayNormalizer.WrapTo180Degrees(phaseDeg - targetPhaseDeg);
        return Math.Abs(d);
    }

    /// <summary>Folds display phase near target (0 or 180 — never 90°).</summary>
    public static double FoldDisplayNearTarget(double phaseDeg, double targetPhaseDeg)
    {
        if (!double.IsFinite(phaseDeg))
            return phaseDeg;

        if (IsInvertedTarget(targetPhaseDeg))
        {
            // Keep the anti-phase slope continuous near ±180 (avoids a flip at the chart seam).
            return PhaseDisplayPolarityNormalizer.PreferNegative180Chart(phaseDeg);
        }

        // Normal targets are only wrapped into the ±180° range, so 0° sits in the middle of the
        // chart.
        return PhaseDisplayNormalizer.WrapTo180Degrees(phaseDeg);
    }

    /// <summary>
    /// Coherence-weighted RMS of the circular distance between displayed phase and the target, over
    /// in-band bins that meet the coherence floor; NaN when no bin qualifies. Unlike the intercept
    /// estimate, it works on the display builder's phase rather than on the unwrapped compensated
    /// phase.
    /// </summary>
    public static double MeasureCircularResidualRms(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double effectiveDelayMs,
        PhaseCompensationConvention convention,
        double targetPhaseDeg,
        double bandLowHz = NoiseTfResidualPhaseDiagnostics.DefaultBandLowHz,
        double bandHighHz = NoiseTfResidualPhaseDiagnostics.DefaultBandHighHz,
        double minBinCoherence = NoiseTfResidualPhaseDiagnostics.DefaultMinCoherence)
    {
        var displayed = NoiseTfPhaseDisplayBuilder.BuildDisplayedPhaseDegrees(
            frequenciesHz,
            rawPhaseDegrees,
            effectiveDelayMs,
            convention);

        double weightSum = 0;
        double errSum = 0;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            var ph = displayed[i];
            // A coherence list shorter than the frequency list is tolerated here: missing bins
            // read as NaN and are skipped.
            var g = i < coherenceGamma2.Count ? coherenceGamma2[i] : double.NaN;
            if (!double.IsFinite(f) || !double.IsFinite(ph) || !double.IsFinite(g))
                continue;
            if (f < bandLowHz || f > bandHighHz || g < minBinCoherence)
                continue;

            var dist = CircularDistanceDegrees(ph, targetPhaseDeg);
            if (!double.IsFinite(dist))
                continue;

            // The 1e-6 floor only matters when minBinCoherence lets zero or negative coherence
            // through; such bins then carry a tiny positive weight.
            var w = Math.Max(g, 1e-6);
            weightSum += w;
            errSum += w * dist * dist;
        }

        // Example: distances 10° and 20° with weights 1 and 0.5 give (100 + 200) / 1.5 = 200, so
        // the RMS is about 14.1°.
        return weightSum > 1e-9 ? Math.Sqrt(errSum / weightSum) : double.NaN;
    }

    public static string FormatTargetLabel(double targetPhaseDeg)
    {
        return IsInvertedTarget(targetPhaseDeg) ? "180°" : "0°";
    }

    private static bool TryEstimateInterceptDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double effectiveDelayMs,
        PhaseCompensationConvention convention,
        double bandLowHz,
        double bandHighHz,
        double minBinCoherence,
        out double interceptDeg)
    {
        interceptDeg = double.NaN;
        // All three lists must match in length here, because coherence is indexed directly below
        // without the length guard the RMS path uses.
        if (!double.IsFinite(effectiveDelayMs) || frequenciesHz.Count < 16 || rawPhaseDegrees.Count != frequenciesHz.Count || coherenceGamma2.Count != frequenciesHz.Count)
            return false;

        // Compensation runs before unwrapping so the fitted slope is what remains after the
        // inserted delay, and the line is fitted to continuous rather than wrapped phase.
        var compensated = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
            frequenciesHz,
            rawPhaseDegrees,
            effectiveDelayMs,
            convention).PhaseDegrees;
        var unwrapped = PhaseDelayCompensationSignResolver.UnwrapPhaseDegreesForEvaluation(frequenciesHz, compensated);

        var f = new List<double>();
        var p = new List<double>();
        var w = new List<double>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var freq = frequenciesHz[i];
            var ph = unwrapped[i];
            var g = coherenceGamma2[i];
            if (!double.IsFinite(freq) || !double.IsFinite(ph) || !double.IsFinite(g))
                continue;
            if (freq < bandLowHz || freq > bandHighHz || g < minBinCoherence)
                continue;
            f.Add(freq);
            p.Add(ph);
            w.Add(Math.Max(g, 1e-6));
        }

        // Same 16-bin minimum as NoiseTfResidualPhaseDiagnostics.MinBins, applied after the band
        // and coherence filters.
        if (f.Count < 16)
            return false;

        double sumW = 0;
        double sumXw = 0;
        double sumYw = 0;
        double sumXXw = 0;
        double sumXYw = 0;
        for (var i = 0; i < f.Count; i++)
        {
            var wi = w[i];
            sumW += wi;
            sumXw += wi * f[i];
            sumYw += wi * p[i];
            sumXXw += wi * f[i] * f[i];
            sumXYw += wi * f[i] * p[i];
        }

        if (sumW <= 0)
            return false;

        var denom = sumW * sumXXw - sumXw * sumXw;
        // The denominator is zero when every kept bin has the same frequency, so no line can be
        // fitted.
        if (Math.Abs(denom) < 1e-18)
            return false;

        var slope = (sumW * sumXYw - sumXw * sumYw) / denom;
        // Value of the weighted least-squares line at 0 Hz: the weighted mean phase minus slope
        // times the weighted mean frequency.
        interceptDeg = (sumYw - slope * sumXw) / sumW;
        return double.IsFinite(interceptDeg);
    }
}
