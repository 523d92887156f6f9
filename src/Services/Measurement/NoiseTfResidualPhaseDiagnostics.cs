/*
 * Measures how much linear phase slope is left after an inserted delay has been compensated, and
 * offers two helpers for comparing and inspecting wrapped phase curves. EstimateResidualSlope
 * optionally delay-compensates the raw phase, unwraps it, and keeps in-band bins whose coherence
 * meets the floor. It then runs a coherence-weighted least-squares line fit and converts the slope
 * to a residual delay in milliseconds, with a weighted R² score. Failures come back as a Result
 * with Success false, NaN values and a reason string rather than as an exception. The band and
 * coherence constants also serve as defaults for the polarity target estimator.
 */
namespace MineLix.Services.Measurement;

/// <summary>
/// Diagnostics for inserted-delay residual slope after phase compensation.
/// </summary>
public static class NoiseTfResidualPhaseDiagnostics
{
    public const double DefaultBandLowHz = 300.0;
    public const double DefaultBandHighHz = 8000.0;
    public const double DefaultMinCoherence = 0.45;
    public const int MinBins = 16;
    public const double ConvergeResidualMs = 0.002;

    /// <summary>
    /// On failure slope and residual are NaN, except for a non-finite residual, where slope and
    /// score are kept. ValidBinCount counts the bins that passed the filters and is 0 when inputs
    /// are empty or mismatched.
    /// </summary>
    public sealed record Result(
        bool Success,
        double SlopeDegPerHz,
        double ResidualDelayMs,
        int ValidBinCount,
        double FitScore,
        string Reason);

    /// <summary>
    /// Weighted linear fit of unwrapped phase vs frequency (weights = coherence).
    /// Residual delay ≈ -slope_deg_per_hz / 360 × 1000 (ms). Near-zero ⇒ inserted delay matches the acoustic slope.
    /// </summary>
    public static Result EstimateResidualSlope(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double? effectiveInsertedDelayMs,
        Analysis.PhaseCompensationConvention convention,
        double bandLowHz = DefaultBandLowHz,
        double bandHighHz = DefaultBandHighHz,
        double minBinCoherence = DefaultMinCoherence)
    {
        if (frequenciesHz.Count == 0 || rawPhaseDegrees.Count != frequenciesHz.Count || coherenceGamma2.Count != frequenciesHz.Count)
            return new Result(false, double.NaN, double.NaN, 0, double.NaN, "No phase frame.");

        IReadOnlyList<double> working = rawPhaseDegrees;
        // A null or non-finite inserted delay skips compensation, so the fit then measures the
        // slope of the raw phase itself.
        if (effectiveInsertedDelayMs is { } inserted && double.IsFinite(inserted))
        {
            working = Analysis.PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
                frequenciesHz,
                rawPhaseDegrees,
                inserted,
                convention).PhaseDegrees;
        }

        var unwrapped = Analysis.PhaseDelayCompensationSignResolver.UnwrapPhaseDegreesForEvaluation(frequenciesHz, working);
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

        // The failure reason names the band and the bin count actually found, e.g. 300-8000 Hz
        // with the defaults.
        if (f.Count < MinBins)
            return new Result(
                false,
                double.NaN,
                double.NaN,
                f.Count,
                double.NaN,
                $"Need ≥{MinBins} coherent bins in {bandLowHz:0}-{bandHighHz:0} Hz (have {f.Count}).");

        if (!TryWeightedLinearFit(f, p, w, out var slope, out var fitScore))
            return new Result(false, double.NaN, double.NaN, f.Count, double.NaN, "Regression failed.");

        // Example: a slope of -0.36 °/Hz gives -(-0.36) / 360 × 1000 = +1 ms; a positive slope
        // gives a negative residual.
        var residualMs = -slope / 360.0 * 1000.0;
        if (!double.IsFinite(residualMs))
            return new Result(false, slope, double.NaN, f.Count, fitScore, "Non-finite residual.");

        return new Result(true, slope, residualMs, f.Count, fitScore, "OK");
    }

    /// <summary>Maximum |Δphase| across bins.</summary>
    public static double MaxAbsPhaseDeltaDegrees(
        IReadOnlyList<double> a,
        IReadOnlyList<double> b)
    {
        // Mismatched or empty inputs give +∞, so any threshold comparison by a caller treats them
        // as not matching.
        if (a.Count != b.Count || a.Count == 0)
            return double.PositiveInfinity;

        // Bins where either side is non-finite are skipped; if every bin is skipped the result is
        // 0.
        var maxDelta = 0.0;
        for (var i = 0; i < a.Count; i++)
        {
            if (!double.IsFinite(a[i]) || !double.IsFinite(b[i]))
                continue;
            var d = Math.Abs(WrapTo180(a[i] - b[i]));
            if (d > 180.0)
                d = 360.0 - d;
            if (d > maxDelta)
                maxDelta = d;
        }

        return maxDelta;
    }

    /// <summary>Frequencies where wrapped phase jumps discontinuously (wrap boundaries).</summary>
    public static double[] FindWrapFrequenciesHz(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> wrappedPhaseDegrees,
        double minJumpDeg = 270.0)
    {
        if (frequenciesHz.Count != wrappedPhaseDegrees.Count || frequenciesHz.Count < 2)
            return Array.Empty<double>();

        var found = new List<double>();
        for (var i = 1; i < frequenciesHz.Count; i++)
        {
            var p0 = wrappedPhaseDegrees[i - 1];
            var p1 = wrappedPhaseDegrees[i];
            if (!double.IsFinite(p0) || !double.IsFinite(p1))
                continue;
            // A jump of at least minJumpDeg between neighbouring bins counts as a wrap, e.g. 175°
            // to -178° differs by 353°; the reported frequency is the midpoint of the two bins.
            if (Math.Abs(p1 - p0) < minJumpDeg)
                continue;
            var f0 = frequenciesHz[i - 1];
            var f1 = frequenciesHz[i];
            if (!double.IsFinite(f0) || !double.IsFinite(f1))
                continue;
            found.Add(0.5 * (f0 + f1));
        }

        return found.ToArray();
    }

    /// <summary>
    /// Shifts by whole turns in a loop; values exactly at +180 or -180 stay as they are, since only
    /// values strictly beyond either bound move.
    /// </summary>
    private static double WrapTo180(double deg)
    {
        if (!double.IsFinite(deg))
            return deg;
        var x = deg;
        while (x > 180.0)
            x -= 360.0;
        while (x < -180.0)
            x += 360.0;
        return x;
    }

    private static bool TryWeightedLinearFit(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        IReadOnlyList<double> w,
        out double slope,
        out double fitScore)
    {
        slope = double.NaN;
        fitScore = double.NaN;
        var n = x.Count;
        // With fewer than two points no slope is defined; the caller has already required MinBins
        // points.
        if (n < 2)
            return false;

        double sumW = 0;
        double sumX = 0;
        double sumY = 0;
        double sumXX = 0;
        double sumXY = 0;
        for (var i = 0; i < n; i++)
        {
            var wi = w[i];
            sumW += wi;
            sumX += wi * x[i];
            sumY += wi * y[i];
            sumXX += wi * x[i] * x[i];
            sumXY += wi * x[i] * y[i];
        }

        if (sumW <= 0)
            return false;

        var denom = sumW * sumXX - sumX * sumX;
        // A near-zero denominator means all x values coincide, so the slope would be undefined.
        if (Math.Abs(denom) < 1e-18)
            return false;

        slope = (sumW * sumXY - sumX * sumY) / denom;
        var intercept = (sumY - slope * sumX) / sumW;

        double sse = 0;
        double sstw = 0;
        var meanY = sumY / sumW;
        for (var i = 0; i < n; i++)
        {
            var pred = intercept + slope * x[i];
            var r = y[i] - pred;
            sse += w[i] * r * r;
            var dy = y[i] - meanY;
            sstw += w[i] * dy * dy;
        }

        // Weighted R² against the weighted mean phase; a flat phase (sstw near zero) scores 1.0
        // instead of dividing by almost zero.
        fitScore = sstw > 1e-12 ? 1.0 - sse / sstw : 1.0;
        return double.IsFinite(slope);
    }
}
