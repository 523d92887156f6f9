/*
 * Fits a straight-line phase baseline over a frequency region and keeps a reference phase curve,
 * so callers can read the phase left over after removing that line. Each Prepare method returns a
 * PreparedReference. The chart and measurement paths fit a least-squares line to in-region finite
 * points; the measurement path first runs raw phase through PhaseDisplayPipeline. The
 * fine-residual path uses a zero line. ResidualRadAtFrequency then interpolates the stored phase,
 * subtracts the baseline, converts to radians and applies a weight.
 */
namespace MineLix.Services.Analysis;

using System.Linq;
using MineLix.Models;

/// <summary>
/// Observed-phase alignment for Phase Zero FIR: region linear baseline + normalized residuals.
/// Does not reconstruct absolute phase (∓(delay + minimum-phase)).
/// </summary>
public static class PhaseZeroFirPhaseReference
{
    /// <summary>
    /// The baseline is InterceptDeg + SlopeDegPerHz·f. MaxAbsResidualDegInRegion is the largest
    /// absolute deviation among the PointCount in-region finite points.
    /// </summary>
    public sealed record BaselineFit(
        double InterceptDeg,
        double SlopeDegPerHz,
        double MaxAbsResidualDegInRegion,
        int PointCount);

    public sealed record PreparedReference(
        double[] DisplayFrequenciesHz,
        double[] DisplayPhaseDegrees,
        BaselineFit Baseline,
        double DelayMsUsed,
        bool DelayTrusted);

    /// <summary>Chart Predicted Phase: ∓(360·delay + minimum-phase), plotted in region, baseline-subtracted.</summary>
    public static PreparedReference PrepareFromChartPhase(
        IReadOnlyList<double> displayFrequenciesHz,
        IReadOnlyList<double> displayPhaseDegrees,
        PhaseRegionBounds region,
        double delayMs,
        bool delayTrusted)
    {
        // ToArray gives the reference its own arrays, so later edits to the caller's lists do not
        // reach it.
        var f = displayFrequenciesHz.ToArray();
        var p = displayPhaseDegrees.ToArray();
        var baseline = FitRegionBaseline(f, p, region);
        return new PreparedReference(f, p, baseline, delayMs, delayTrusted);
    }

    /// <summary>Fine Predicted: delay + α-smoothed FIR residual phase; isolates fine pan (band-appropriate α).</summary>
    public static PreparedReference PrepareFromFineResidual(FinePhaseViewState fine, PhaseRegionBounds region)
    {
        var f = fine.FrequenciesHz.ToArray();
        var p = fine.ResidualPhaseDegrees.ToArray();
        var maxAbs = 0.0;
        var n = 0;
        for (var i = 0; i < f.Length && i < p.Length; i++)
        {
            // A NaN frequency fails both comparisons and so passes this range check; the
            // finiteness test below drops it.
            if (f[i] < region.LowHz || f[i] > region.HighHz)
                continue;
            if (!double.IsFinite(f[i]) || !double.IsFinite(p[i]))
                continue;
            maxAbs = Math.Max(maxAbs, Math.Abs(p[i]));
            n++;
        }

        // The baseline is the zero line, so residuals equal the stored phase. The bound is the
        // peak absolute phase in the region: in-region values 3, -7 and 5 give 7.
        var baseline = new BaselineFit(0, 0, maxAbs, n);
        return new PreparedReference(f, p, baseline, fine.DelayUsedMs, fine.IsFineTrusted);
    }

    public static PreparedReference PrepareFromMeasurement(
        IReadOnlyList<double> rawPhaseRadians,
        IReadOnlyList<double> rawFrequenciesHz,
        IReadOnlyList<double> displayFrequenciesHz,
        PhaseRegionBounds region,
        double delayMs,
        bool delayTrusted,
        bool unwrap,
        double smoothingHalfWidthOct,
        string phaseSource = "AutoFIR")
    {
        var built = PhaseDisplayPipeline.BuildSweepPhaseForChart(
            rawPhaseRadians,
            rawFrequenciesHz,
            displayFrequenciesHz,
            delayMs,
            delayTrusted,
            unwrap,
            smoothingHalfWidthOct,
            phaseSource,
            normalizeToReference: true,
            applyDelayCompensation: null,
            PhaseCompensationConvention.AddDelayPhase);
        // With no phase, the phase array is empty, so ResidualRadAtFrequency returns 0 for this
        // reference. The infinite bound cannot fall below any finite limit.
        if (!built.PhaseAvailable)
            return new PreparedReference(displayFrequenciesHz.ToArray(), Array.Empty<double>(), new BaselineFit(0, 0, double.PositiveInfinity, 0), delayMs, delayTrusted);

        // The pipeline's reported delay and trust flag are stored, not the arguments passed in.
        return PrepareFromChartPhase(displayFrequenciesHz, built.DisplayPhaseDegrees, region, built.DelayMsUsed, built.DelayTrusted);
    }

    public static BaselineFit FitRegionBaseline(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region)
    {
        var xs = new List<double>();
        var ys = new List<double>();
        for (var i = 0; i < frequenciesHz.Count && i < phaseDegrees.Count; i++)
        {
            var f = frequenciesHz[i];
            if (f < region.LowHz || f > region.HighHz)
                continue;
            var y = phaseDegrees[i];
            if (!double.IsFinite(f) || !double.IsFinite(y))
                continue;
            xs.Add(f);
            ys.Add(y);
        }

        // With fewer than two points no slope can be fitted, so the baseline is flat at the mean
        // and the bound is 0. A single point at 12° gives intercept 12; no points give 0.
        if (xs.Count < 2)
            return new BaselineFit(ys.Count > 0 ? ys.Average() : 0, 0, 0, xs.Count);

        var (slope, intercept) = LinearFit(xs, ys);
        var maxAbs = 0.0;
        for (var i = 0; i < xs.Count; i++)
        {
            // With intercept 10, slope 0.01 and a point at 1000 Hz, 25°, the baseline is 20 and
            // the residual is 5.
            var rel = ys[i] - (intercept + slope * xs[i]);
            maxAbs = Math.Max(maxAbs, Math.Abs(rel));
        }

        return new BaselineFit(intercept, slope, maxAbs, xs.Count);
    }

    public static double BaselineDegAt(BaselineFit fit, double frequencyHz) =>
        fit.InterceptDeg + fit.SlopeDegPerHz * frequencyHz;

    public static double ResidualDegAt(BaselineFit fit, double frequencyHz, double displayPhaseDeg) =>
        displayPhaseDeg - BaselineDegAt(fit, frequencyHz);

    public static double InterpolateDisplayPhaseDeg(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        double frequencyHz)
    {
        var v = PhaseDisplayHelper.InterpolatePhaseAtFrequency(frequenciesHz, phaseDegrees, frequencyHz);
        return v;
    }

    public static double ResidualRadAtFrequency(PreparedReference reference, double frequencyHz, PhaseRegionBounds region, double weight)
    {
        // A non-positive weight or a missing reference contributes nothing, rather than a scaled
        // or failed value.
        if (weight <= 0.0 || reference.DisplayPhaseDegrees.Length == 0)
            return 0;

        var displayDeg = InterpolateDisplayPhaseDeg(reference.DisplayFrequenciesHz, reference.DisplayPhaseDegrees, frequencyHz);
        if (!double.IsFinite(displayDeg))
            return 0;
        var residDeg = ResidualDegAt(reference.Baseline, frequencyHz, displayDeg);
        // A 90° residual with weight 0.5 gives π/2·0.5 ≈ 0.785 rad.
        return residDeg * (Math.PI / 180) * weight;
    }

    private static (double Slope, double Intercept) LinearFit(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
        var n = 0;
        for (var i = 0; i < x.Count; i++)
        {
            sumX += x[i];
            sumY += y[i];
            sumXY += x[i] * y[i];
            sumXX += x[i] * x[i];
            n++;
        }

        if (n < 2)
            return (0, y.Count > 0 ? y[0] : 0);

        // d is n·Σx² − (Σx)², which is zero when all x are equal; the fit then falls back to a
        // flat line at the mean of y.
        var d = n * sumXX - sumX * sumX;
        if (Math.Abs(d) < 1e-18)
            return (0, sumY / n);

        // With x = 100, 200 and y = 0, 10: d = 10000, slope = (4000 − 3000)/10000 = 0.1, intercept
        // = (10 − 30)/2 = −10, so the line passes through both points.
        var slope = (n * sumXY - sumX * sumY) / d;
        var intercept = (sumY - slope * sumX) / n;
        return (slope, intercept);
    }
}
