/*
 * Builds a frozen before-snapshot of phase residuals and magnitude statistics inside a frequency
 * region. The same stored straight-line baseline is later reused to compute after-measurement
 * residuals, so before and after numbers are comparable. Build uses one of two sources: supplied
 * fine-phase state with its own baseline and residuals, or the plan's baseline with residuals
 * computed from the displayed phase. The residual helpers share one filtering rule: pair the two
 * arrays up to the shorter length, keep only frequencies within the inclusive region bounds, and
 * drop non-finite phase. ResolveStoredBaseline reuses the stored intercept and slope when they are
 * usable, and otherwise refits from phase rebuilt from the stored residuals.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Builds before-snapshots from preview/session data (verify-time baseline).</summary>
public static class FirVerifySnapshotBuilder
{
    /// <summary>
    /// The three display arrays that are cloned below must be non-null. The fine-phase arrays are
    /// read only when IsFineEnabled is true.
    /// </summary>
    public static FirVerifySnapshot Build(
        string sessionName,
        PhaseRegionBounds region,
        PhaseZeroFirPlan plan,
        double delayBeforeMs,
        double[] displayFrequenciesHz,
        double[] displayMagnitudeDb,
        double[] displayPhaseFrequenciesHz,
        double[] displayPhaseDegrees,
        string? exportedFirEffectMode = null,
        bool expectPhaseImprovement = true,
        FinePhaseViewState? finePhase = null)
    {
        var safeRegion = new PhaseRegionBounds(region.LowHz, region.HighHz);
        // In fine mode, the max-abs value and point count are measured over the fine band, not the
        // verify region. Otherwise, the baseline comes from the plan for the region.
        var baseline = finePhase is { IsFineEnabled: true }
            ? new PhaseZeroFirPhaseReference.BaselineFit(
                finePhase.BaselineInterceptDeg,
                finePhase.BaselineSlopeDegPerHz,
                ComputeMaxAbsInBand(finePhase.ResidualPhaseDegrees, finePhase.FrequenciesHz, finePhase.FineBandLowHz, finePhase.FineBandHighHz),
                CountBandPoints(finePhase.FrequenciesHz, finePhase.FineBandLowHz, finePhase.FineBandHighHz))
            : PhaseFirResidualPreviewHelper.ResolveBaseline(plan, safeRegion);

        var displayForResiduals = finePhase is { IsFineEnabled: true }
            ? ReconstructDisplayFromFineResidual(finePhase)
            : displayPhaseDegrees;

        // In fine mode, the fine residuals are taken directly inside the verify region. Otherwise,
        // residuals are computed from the display phase against the chosen baseline.
        var beforeResiduals = finePhase is { IsFineEnabled: true }
            ? SampleFineResidualsInRegion(finePhase, safeRegion)
            : BuildPhaseResidualsUsingFixedBaseline(
                displayPhaseFrequenciesHz,
                displayForResiduals,
                baseline,
                safeRegion);

        // The magnitude average and ripple use the same region as the phase residuals, so the
        // after-measurement can be compared on the same band.
        var (magAvg, magRipple) = ComputeMagnitudeStats(displayFrequenciesHz, displayMagnitudeDb, safeRegion);

        // The input arrays are cloned so later edits to the display buffers cannot change the
        // frozen snapshot. BeforeMaxAbsDeg is NaN when no residual survived the filtering.
        return new FirVerifySnapshot
        {
            MeasurementId = Guid.NewGuid(),
            TimestampUtc = DateTime.UtcNow,
            SessionName = sessionName,
            RegionLowHz = region.LowHz,
            RegionHighHz = region.HighHz,
            Taps = plan.Taps,
            SampleRateHz = plan.SampleRateHz,
            ExpectedFirLatencyMs = plan.LatencyMs,
            DelayBeforeMs = delayBeforeMs,
            BeforeFrequenciesHz = (double[])displayFrequenciesHz.Clone(),
            BeforeMagnitudeDb = (double[])displayMagnitudeDb.Clone(),
            BeforePhaseFrequenciesHz = (double[])displayPhaseFrequenciesHz.Clone(),
            BeforePhaseResidualDeg = beforeResiduals,
            BeforeResidualRmsDeg = FirVerifyEvaluator.ComputeRms(beforeResiduals),
            BeforeMaxAbsDeg = beforeResiduals.Length == 0 ? double.NaN : beforeResiduals.Max(Math.Abs),
            BeforeMagnitudeAvgDb = magAvg,
            BeforeMagnitudeRippleDb = magRipple,
            CorrectionStrength = plan.CorrectionStrengthUsed,
            BaselineInterceptDeg = baseline.InterceptDeg,
            BaselineSlopeDegPerHz = baseline.SlopeDegPerHz,
            BaselinePointCount = baseline.PointCount,
            ExportedFirEffectMode = exportedFirEffectMode,
            ExpectPhaseImprovement = expectPhaseImprovement
        };
    }

    /// <summary>Residuals vs fixed baseline only (no circular-delay alignment).</summary>
    public static double[] BuildPhaseResidualsInRegion(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region)
    {
        // The baseline is fitted to the same region it is then evaluated on, unlike the
        // fixed-baseline overload, which takes a baseline fitted elsewhere.
        var baseline = PhaseZeroFirPhaseReference.FitRegionBaseline(frequenciesHz, phaseDegrees, region);
        return BuildPhaseResidualsUsingFixedBaseline(frequenciesHz, phaseDegrees, baseline, region);
    }

    public static double[] BuildPhaseResidualsUsingFixedBaseline(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseZeroFirPhaseReference.BaselineFit baseline,
        PhaseRegionBounds region)
    {
        // Example: region 100–200 Hz, frequencies [90, 100, 150, 200, 250] and phase [5, 10, NaN,
        // 20, 30] give two residuals, at 100 and 200, because both bounds are inclusive. The
        // output is therefore shorter than the input and no longer index-aligned with it.
        var residuals = new List<double>();
        for (var i = 0; i < frequenciesHz.Count && i < phaseDegrees.Count; i++)
        {
            var frequency = frequenciesHz[i];
            if (frequency < region.LowHz || frequency > region.HighHz)
            {
                continue;
            }

            var phase = phaseDegrees[i];
            if (!double.IsFinite(phase))
            {
                continue;
            }

            residuals.Add(PhaseZeroFirPhaseReference.ResidualDegAt(baseline, frequency, phase));
        }

        return residuals.ToArray();
    }

    /// <summary>
    /// Recomputes residuals for a fresh after-measurement using the frozen before baseline.
    /// </summary>
    public static double[] BuildPhaseResidualsAgainstBeforeReference(
        FirVerifySnapshot before,
        IReadOnlyList<double> afterFrequenciesHz,
        IReadOnlyList<double> afterPhaseDegrees,
        double measuredAfterDelayMs)
    {
        // The region and baseline both come from the before-snapshot, so after residuals are
        // measured against the same reference, with the same inclusive-bounds and finite-phase
        // filtering.
        var region = new PhaseRegionBounds(before.RegionLowHz, before.RegionHighHz);
        var baseline = ResolveStoredBaseline(before);
        var residuals = new List<double>();

        for (var i = 0; i < afterFrequenciesHz.Count && i < afterPhaseDegrees.Count; i++)
        {
            var frequency = afterFrequenciesHz[i];
            if (frequency < region.LowHz || frequency > region.HighHz)
            {
                continue;
            }

            var phase = afterPhaseDegrees[i];
            if (!double.IsFinite(phase))
            {
                continue;
            }

            residuals.Add(PhaseZeroFirPhaseReference.ResidualDegAt(baseline, frequency, phase));
        }

        return residuals.ToArray();
    }

    public static PhaseZeroFirPhaseReference.BaselineFit ResolveStoredBaseline(FirVerifySnapshot before)
    {
        // A stored fit is reused only if it came from at least two points and both coefficients
        // are finite. Its max-abs value and count are taken from the stored residual data.
        if (before.BaselinePointCount >= 2 &&
            double.IsFinite(before.BaselineInterceptDeg) &&
            double.IsFinite(before.BaselineSlopeDegPerHz))
        {
            return new PhaseZeroFirPhaseReference.BaselineFit(
                before.BaselineInterceptDeg,
                before.BaselineSlopeDegPerHz,
                before.BeforeMaxAbsDeg,
                before.BeforePhaseResidualDeg.Length);
        }

        // Otherwise, the in-region phase is rebuilt from the stored residuals and a new baseline
        // is fitted over the stored region.
        return PhaseZeroFirPhaseReference.FitRegionBaseline(
            before.BeforePhaseFrequenciesHz,
            ReconstructDisplayPhaseFromResiduals(before),
            new PhaseRegionBounds(before.RegionLowHz, before.RegionHighHz));
    }

    /// <summary>
    /// Phase lag of a pure delay: for example, 1 ms at 1000 Hz gives -360 × 1000 × 1 / 1000 =
    /// -360°.
    /// </summary>
    internal static double DelayPhaseShiftDeg(double delayMs, double frequencyHz)
        => -360d * frequencyHz * delayMs / 1000d;

    /// <summary>
    /// Residuals are consumed in order for each in-region frequency, so the result depends on them
    /// having been stored in ascending frequency order under the same region filter. Points outside
    /// the region, or past the end of the residuals, become NaN.
    /// </summary>
    private static double[] ReconstructDisplayPhaseFromResiduals(FirVerifySnapshot before)
    {
        var baseline = new PhaseZeroFirPhaseReference.BaselineFit(
            before.BaselineInterceptDeg,
            before.BaselineSlopeDegPerHz,
            before.BeforeMaxAbsDeg,
            before.BeforePhaseResidualDeg.Length);
        var region = new PhaseRegionBounds(before.RegionLowHz, before.RegionHighHz);
        var result = new double[before.BeforePhaseFrequenciesHz.Length];
        var residualIndex = 0;

        for (var i = 0; i < before.BeforePhaseFrequenciesHz.Length; i++)
        {
            var frequency = before.BeforePhaseFrequenciesHz[i];
            if (frequency < region.LowHz || frequency > region.HighHz || residualIndex >= before.BeforePhaseResidualDeg.Length)
            {
                result[i] = double.NaN;
                continue;
            }

            var residual = before.BeforePhaseResidualDeg[residualIndex++];
            result[i] = PhaseZeroFirPhaseReference.BaselineDegAt(baseline, frequency) + residual;
        }

        return result;
    }

    /// <summary>
    /// Returns the mean and the peak-to-peak spread of the in-band values. For example, [-2, 0, 1]
    /// gives an average of -0.333 dB and a ripple of 3 dB. An empty band returns (NaN, NaN).
    /// </summary>
    public static (double AvgDb, double RippleDb) ComputeMagnitudeStats(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        PhaseRegionBounds region)
    {
        var values = SampleInBand(frequenciesHz, magnitudeDb, region.LowHz, region.HighHz);
        if (values.Length == 0)
        {
            return (double.NaN, double.NaN);
        }

        var average = values.Average();
        var ripple = values.Max() - values.Min();
        return (average, ripple);
    }

    /// <summary>
    /// Unlike the residual loops, this also skips non-finite frequencies. Bounds are inclusive, and
    /// only finite values are kept.
    /// </summary>
    internal static double[] SampleInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> values,
        double lowHz,
        double highHz)
    {
        var sampled = new List<double>();
        for (var i = 0; i < frequenciesHz.Count && i < values.Count; i++)
        {
            var frequency = frequenciesHz[i];
            if (!double.IsFinite(frequency) || frequency < lowHz || frequency > highHz)
            {
                continue;
            }

            var value = values[i];
            if (double.IsFinite(value))
            {
                sampled.Add(value);
            }
        }

        return sampled.ToArray();
    }

    /// <summary>
    /// Fine residuals are already measured against the fine baseline, so they are only filtered by
    /// the verify region and by finiteness, not recomputed.
    /// </summary>
    internal static double[] SampleFineResidualsInRegion(FinePhaseViewState finePhase, PhaseRegionBounds region)
    {
        var values = new List<double>();
        for (var i = 0; i < finePhase.FrequenciesHz.Length && i < finePhase.ResidualPhaseDegrees.Length; i++)
        {
            var frequency = finePhase.FrequenciesHz[i];
            if (frequency < region.LowHz || frequency > region.HighHz)
            {
                continue;
            }

            var residual = finePhase.ResidualPhaseDegrees[i];
            if (double.IsFinite(residual))
            {
                values.Add(residual);
            }
        }

        return values.ToArray();
    }

    /// <summary>
    /// This rebuilds absolute phase as baseline plus residual for every point, so
    /// ResidualPhaseDegrees must be at least as long as FrequenciesHz. Non-finite frequencies yield
    /// NaN.
    /// </summary>
    internal static double[] ReconstructDisplayFromFineResidual(FinePhaseViewState finePhase)
    {
        var baseline = new PhaseZeroFirPhaseReference.BaselineFit(
            finePhase.BaselineInterceptDeg,
            finePhase.BaselineSlopeDegPerHz,
            0d,
            finePhase.FrequenciesHz.Length);
        var result = new double[finePhase.FrequenciesHz.Length];
        for (var i = 0; i < result.Length; i++)
        {
            var frequency = finePhase.FrequenciesHz[i];
            result[i] = double.IsFinite(frequency)
                ? PhaseZeroFirPhaseReference.BaselineDegAt(baseline, frequency) + finePhase.ResidualPhaseDegrees[i]
                : double.NaN;
        }

        return result;
    }

    /// <summary>
    /// Starts at 0, so an empty band returns 0 rather than NaN, unlike BeforeMaxAbsDeg in Build.
    /// </summary>
    private static double ComputeMaxAbsInBand(
        IReadOnlyList<double> values,
        IReadOnlyList<double> freqs,
        double lowHz,
        double highHz)
    {
        var max = 0d;
        for (var i = 0; i < values.Count && i < freqs.Count; i++)
        {
            var frequency = freqs[i];
            if (!double.IsFinite(frequency) || frequency < lowHz || frequency > highHz)
            {
                continue;
            }

            var value = values[i];
            if (double.IsFinite(value))
            {
                max = Math.Max(max, Math.Abs(value));
            }
        }

        return max;
    }

    /// <summary>
    /// Counts finite in-band frequencies whether or not the matching residual is finite.
    /// </summary>
    private static int CountBandPoints(IReadOnlyList<double> freqs, double lowHz, double highHz)
    {
        var count = 0;
        foreach (var frequency in freqs)
        {
            if (double.IsFinite(frequency) && frequency >= lowHz && frequency <= highHz)
            {
                count++;
            }
        }

        return count;
    }
}
