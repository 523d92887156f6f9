/*
 * Compares the phase of a reference (FULL) curve with an adjusted curve, both at a single anchor
 * frequency and averaged across the crossover band, and maps the result to status text. Phase is
 * looked up by nearest-bin search in log frequency, and differences are taken as the shortest
 * signed angle between the two phases. Bins whose coherence is below 0.45, or that are non-finite,
 * are left out, and a band result only counts as data when at least three bins survive.
 */
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>Pure policy for Phase Align FULL vs ADJUSTED comparison (state + metrics only).</summary>
public static class PhaseDifferencePolicy
{
    /// <summary>
    /// Thresholds for a single anchor point; the band thresholds below differ only in a slightly
    /// looser 25° top band.
    /// </summary>
    public const double MatchExcellentDeg = 20.0;
    public const double MatchGoodDeg = 45.0;
    public const double MatchFairDeg = 90.0;

    public const double BandMatchExcellentDeg = 25.0;
    public const double BandMatchGoodDeg = 45.0;
    public const double BandMatchFairDeg = 90.0;

    public const double MinCoherence = 0.45;
    public const int MinValidBandBins = 3;

    public readonly record struct AnchorEvaluation(
        bool HasData,
        bool CoherenceTrusted,
        double PhaseDifferenceDeg,
        string StatusText);

    public readonly record struct BandEvaluation(
        bool HasData,
        double MeanAbsoluteDifferenceDeg,
        int ValidBinCount,
        double CoverageRatio,
        string StatusText);

    /// <summary>
    /// Signed difference of the adjusted phase relative to the reference, wrapped into the ±180°
    /// range; NaN if either input is non-finite.
    /// </summary>
    public static double ShortestAngularDifferenceDegrees(double aDeg, double bDeg)
    {
        if (!double.IsFinite(aDeg) || !double.IsFinite(bDeg))
            return double.NaN;

        return PhaseDisplayNormalizer.WrapTo180Degrees(bDeg - aDeg);
    }

    public static string ResolvePointStatus(double absDiffDeg)
    {
        // Absolute difference bands: up to 20°, up to 45°, up to 90°, then anything larger.
        if (absDiffDeg <= MatchExcellentDeg)
            return "Khớp rất tốt";
        if (absDiffDeg <= MatchGoodDeg)
            return "Gần khớp";
        if (absDiffDeg <= MatchFairDeg)
            return "Cần chỉnh thêm";
        return "Lệch pha lớn";
    }

    public static string ResolveBandStatus(double meanAbsDiffDeg)
    {
        if (meanAbsDiffDeg <= BandMatchExcellentDeg)
            return "FULL và SUB khớp tốt trong vùng giao thoa";
        if (meanAbsDiffDeg <= BandMatchGoodDeg)
            return "FULL và SUB gần khớp";
        if (meanAbsDiffDeg <= BandMatchFairDeg)
            return "Cần chỉnh delay thêm";
        return "Kiểm tra polarity hoặc delay";
    }

    /// <summary>
    /// Despite the name, this returns the phase of the single nearest bin rather than blending
    /// neighbours.
    /// </summary>
    public static double InterpolatePhaseAtFrequency(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDeg,
        double frequencyHz)
    {
        if (frequenciesHz.Count == 0 || phaseDeg.Count != frequenciesHz.Count || !double.IsFinite(frequencyHz))
            return double.NaN;

        var nearest = -1;
        var nearestLogDist = double.PositiveInfinity;
        for (var index = 0; index < frequenciesHz.Count; index++)
        {
            var fx = frequenciesHz[index];
            if (!double.IsFinite(fx) || !double.IsFinite(phaseDeg[index]))
                continue;

            // Distance is measured on a log scale: for a target of 80 Hz, a 100 Hz bin (|ln 1.25|
            // ≈ 0.223) beats a 63 Hz bin (|ln 0.7875| ≈ 0.239). Bins at zero or negative frequency
            // give an infinite or NaN distance and are never picked, and on an exact tie the
            // strict comparison keeps the earlier bin.
            var logDist = Math.Abs(Math.Log(fx / frequencyHz));
            if (logDist < nearestLogDist)
            {
                nearestLogDist = logDist;
                nearest = index;
            }
        }

        return nearest >= 0 ? phaseDeg[nearest] : double.NaN;
    }

    /// <summary>
    /// Uses the same nearest-bin search as the phase lookup, so a coherence value and a phase value
    /// taken at one frequency come from the same kind of match.
    /// </summary>
    public static double InterpolateCoherenceAtFrequency(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double>? coherence,
        double frequencyHz)
    {
        if (coherence is null || frequenciesHz.Count == 0 || coherence.Count != frequenciesHz.Count ||
            !double.IsFinite(frequencyHz))
            return double.NaN;

        var nearest = -1;
        var nearestLogDist = double.PositiveInfinity;
        for (var index = 0; index < frequenciesHz.Count; index++)
        {
            var fx = frequenciesHz[index];
            var gamma = coherence[index];
            if (!double.IsFinite(fx) || !double.IsFinite(gamma))
                continue;

            var logDist = Math.Abs(Math.Log(fx / frequencyHz));
            if (logDist < nearestLogDist)
            {
                nearestLogDist = logDist;
                nearest = index;
            }
        }

        return nearest >= 0 ? coherence[nearest] : double.NaN;
    }

    public static AnchorEvaluation EvaluateAnchor(
        double referencePhaseDeg,
        double adjustedPhaseDeg,
        double referenceCoherence,
        double adjustedCoherence)
    {
        if (!double.IsFinite(referencePhaseDeg) || !double.IsFinite(adjustedPhaseDeg))
        {
            return new AnchorEvaluation(false, false, double.NaN, "Không có dữ liệu phase");
        }

        // Both curves must be coherent at the anchor for the status to be rated.
        var trusted = IsCoherenceTrusted(referenceCoherence) && IsCoherenceTrusted(adjustedCoherence);
        var diff = ShortestAngularDifferenceDegrees(referencePhaseDeg, adjustedPhaseDeg);
        // Untrusted data still reports HasData and the signed difference, so the UI can show the
        // number with a warning.
        if (!trusted)
            return new AnchorEvaluation(true, false, diff, "Dữ liệu phase chưa đủ tin cậy");

        // The status uses the magnitude; for example, a difference of −30° rates the same as +30°,
        // in the second band.
        return new AnchorEvaluation(true, true, diff, ResolvePointStatus(Math.Abs(diff)));
    }

    public static BandEvaluation EvaluateCrossoverBand(
        IReadOnlyList<double> refFreq,
        IReadOnlyList<double> refPhase,
        IReadOnlyList<double>? refCoh,
        IReadOnlyList<double> adjFreq,
        IReadOnlyList<double> adjPhase,
        IReadOnlyList<double>? adjCoh,
        double lowHz = 63.0,
        double highHz = 100.0)
    {
        if (refFreq.Count == 0 || adjFreq.Count == 0)
            return new BandEvaluation(false, double.NaN, 0, 0, "Không có dữ liệu");

        var inBandCount = 0;
        var validCount = 0;
        double sumAbs = 0;

        // The band is defined by the adjusted curve's bins; the reference curve is looked up at
        // each of those frequencies.
        for (var i = 0; i < adjFreq.Count; i++)
        {
            var fx = adjFreq[i];
            if (!double.IsFinite(fx) || fx < lowHz || fx > highHz)
                continue;

            // Every in-band bin counts toward the coverage denominator, even if a later check
            // rejects it.
            inBandCount++;
            var aph = adjPhase[i];
            if (!double.IsFinite(aph))
                continue;

            // Adjusted coherence is only checked where the list has an entry for this bin; a null
            // list skips the check.
            if (adjCoh is not null && i < adjCoh.Count && (!double.IsFinite(adjCoh[i]) || adjCoh[i] < MinCoherence))
                continue;

            var rph = InterpolatePhaseAtFrequency(refFreq, refPhase, fx);
            if (!double.IsFinite(rph))
                continue;

            // Reference coherence is read at the nearest reference bin rather than by index,
            // because the two curves may use different frequency grids.
            if (refCoh is not null && !IsCoherenceTrusted(InterpolateCoherenceAtFrequency(refFreq, refCoh, fx)))
                continue;

            var diff = ShortestAngularDifferenceDegrees(rph, aph);
            if (!double.IsFinite(diff))
                continue;

            sumAbs += Math.Abs(diff);
            validCount++;
        }

        // With fewer than three usable bins, the mean is withheld and coverage is reported as 0.
        if (validCount < MinValidBandBins || inBandCount <= 0)
        {
            return new BandEvaluation(false, double.NaN, validCount, 0,
                "Coverage chưa đủ trong vùng giao thoa");
        }

        var mean = sumAbs / validCount;
        // For example, 10 adjusted bins between 63 and 100 Hz with 7 surviving give a coverage of
        // 0.7.
        var coverage = inBandCount > 0 ? (double)validCount / inBandCount : 0;
        return new BandEvaluation(true, mean, validCount, coverage, ResolveBandStatus(mean));
    }

    /// <summary>
    /// The range is inclusive, so exactly 0.45 is trusted and NaN never is.
    /// </summary>
    public static bool IsCoherenceTrusted(double coherenceGamma2)
        => double.IsFinite(coherenceGamma2) && coherenceGamma2 >= MinCoherence;
}
