/*
 * Writes diagnostic traces for one AutoFIR phase-correction preview through ZenveTecDiag.Log: one
 * summary line covering the plan, region, baseline fit, residual band metrics and safety statuses,
 * then up to five per-frequency sample lines. LogPreviewRun gets the baseline, band metrics and
 * slope from PhaseFirResidualPreviewHelper and passes the same baseline and metrics to
 * LogRegionSamples, so every logged residual refers to one fit. Numbers are formatted with the
 * invariant culture and at most three decimals, so the log text does not depend on the machine's
 * locale.
 */
namespace MineLix.Services.Analysis;

using System.Globalization;
using System.Text;
using MineLix.Models;
using MineLix.Services.Audio;

/// <summary>Console traces for AutoFIR preview/export parity (system.log).</summary>
public static class AutoFirDiagnosticLogger
{
    public static void LogPreviewRun(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        AutoFirPreviewQualityReport quality,
        AutoFirPreviewSafetySnapshot safety)
    {
        // The baseline is resolved once and reused for the slope, the intercept and every sample
        // line, so all logged residuals are measured against the same reference line.
        var baseline = PhaseFirResidualPreviewHelper.ResolveBaseline(plan, region);
        var metrics = PhaseFirResidualPreviewHelper.ComputeBandMetrics(plan, region);
        var slope = PhaseFirResidualPreviewHelper.SlopeDegPerOctave(baseline, region);

        var sb = new StringBuilder();
        sb.AppendLine("[AutoFIR]");
        // Space-separated key=value pairs keep each run on one line; "0.###" prints 1234.56789 as
        // 1234.568 and 20 as 20.
        sb.Append("regionLowHz=").Append(region.LowHz.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" regionHighHz=").Append(region.HighHz.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" delayMsUsed=").Append(plan.DelayMsUsed.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" delaySource=").Append(plan.DelaySource);
        sb.Append(" phaseReferenceSource=").Append(plan.PhaseReferenceSource);
        sb.Append(" baselineSlopeDegPerOct=").Append(slope.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" baselineInterceptDeg=").Append(baseline.InterceptDeg.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" measuredResidualRmsDeg=").Append(metrics.MeasuredResidualRmsDeg.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" measuredResidualMaxAbsDeg=").Append(metrics.MeasuredResidualMaxAbsDeg.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" selectedCorrectionStrength=").Append(plan.CorrectionStrengthUsed.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" predictedResidualRmsDeg=").Append(metrics.PredictedResidualRmsDeg.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" predictedResidualMaxAbsDeg=").Append(metrics.PredictedResidualMaxAbsDeg.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" improvementDeg=").Append(metrics.ImprovementDeg.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" improvementPercent=").Append(metrics.ImprovementPercent.ToString("0.###", CultureInfo.InvariantCulture));
        sb.Append(" phasePreviewStatus=").Append(safety.PhasePreviewStatus);
        sb.Append(" magnitudeStatus=").Append(safety.MagnitudeSafetyStatus);
        sb.Append(" exportStatus=").Append(safety.ExportStatus);

        // The identity fields are added only when the plan has a magnitude safety result;
        // otherwise the summary line ends at exportStatus.
        var mag = plan.MagnitudeSafety;
        if (mag is not null)
        {
            sb.Append(" identityRegionDeltaDb=")
                .Append(mag.MaxAbsDeviationFromIdentityDbInRegion.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" identityFullbandDeltaDb=")
                .Append(mag.MaxAbsDeviationFromIdentityDbFullband.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" identityParityPass=").Append(mag.IdentityParityPass);
        }

        ZenveTecDiag.Log(sb.ToString());

        // Sample lines are written after the summary line, so each run's samples follow it in the
        // log.
        LogRegionSamples(plan, region, baseline, metrics, maxSamples: 5);
    }

    private static void LogRegionSamples(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        PhaseZeroFirPhaseReference.BaselineFit baseline,
        PhaseFirResidualPreviewHelper.ResidualBandMetrics metrics,
        int maxSamples)
    {
        // The counter only advances on written samples, so bins outside the region or with
        // non-finite measured phase do not use up the limit; the samples are the first qualifying
        // bins in array order.
        var logged = 0;
        for (var i = 0; i < plan.FrequenciesHz.Length && logged < maxSamples; i++)
        {
            var f = plan.FrequenciesHz[i];
            // Both region bounds are inclusive.
            if (f < region.LowHz || f > region.HighHz) continue;
            var measured = plan.OriginalPhaseDegrees[i];
            if (!double.IsFinite(measured)) continue;

            var baselineDeg = PhaseZeroFirPhaseReference.BaselineDegAt(baseline, f);
            var residualDeg = PhaseZeroFirPhaseReference.ResidualDegAt(baseline, f, measured);
            // The predicted and correction arrays are index-checked against their own lengths,
            // because they may be shorter than FrequenciesHz; missing bins are logged as NaN and
            // do not throw.
            var predicted = i < plan.PredictedPhaseDegrees.Length ? plan.PredictedPhaseDegrees[i] : double.NaN;
            var predictedResidual = double.IsFinite(predicted)
                ? PhaseZeroFirPhaseReference.ResidualDegAt(baseline, f, predicted)
                : double.NaN;
            var correction = i < plan.CorrectionPhaseDegrees.Length ? plan.CorrectionPhaseDegrees[i] : double.NaN;

            var sb = new StringBuilder();
            sb.Append("[AutoFIR] sample");
            sb.Append(" fHz=").Append(f.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" displayPhaseDeg=").Append(measured.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" baselineDeg=").Append(baselineDeg.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" measuredResidualDeg=").Append(residualDeg.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" correctionDeg=").Append(correction.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" predictedResidualDeg=").Append(predictedResidual.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" targetDeg=0");
            ZenveTecDiag.Log(sb.ToString());
            logged++;
        }

        // Warns only if both residual maxima are under 60°, scoring still reports failure, and the
        // region is not already flat. Strength is taken as sufficient here; flatness is checked
        // separately.
        if (metrics.MeasuredResidualMaxAbsDeg < 60d
            && metrics.PredictedResidualMaxAbsDeg < 60d
            && PhaseFirResidualPreviewHelper.IsExportFailed(metrics, strengthTooLowForPhase: false)
            && !PhaseFirResidualPreviewHelper.IsAlreadyFlat(metrics))
        {
            ZenveTecDiag.Log(
                "[AutoFIR] warning: small measured residual but phase preview failed — check residual scoring parity");
        }
    }
}
