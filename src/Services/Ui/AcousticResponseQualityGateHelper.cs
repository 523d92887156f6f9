/*
 * Decides whether a measured frequency-response result may be plotted, grading it as trusted,
 * warning or failed. Evaluate first runs hard checks and returns the first one that fails, with
 * its reason. These checks are: diagnostics present, captured reference and mic levels present and
 * unclipped, enough transfer-function points, and a deconvolved IR peak that is not negligible.
 * Only when every hard check passes does it collect soft warnings about HF coherence, delay trust,
 * IR peak confidence and the dB floor shape; Warning and Trusted both still allow plotting.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Acoustic FR graph publish gate (NOT capture endpoint detect, NOT Excel export).
/// HF coherence / delay trust issues produce warnings when captured REF+MIC signal is valid.
/// </summary>
public static class AcousticResponseQualityGateHelper
{
    public enum QualityKind
    {
        Trusted,
        Warning,
        Failed
    }

    /// <summary>
    /// FailureReason is set only for Failed results and Warnings is filled only for Warning
    /// results; Trusted and Failed carry an empty warning list.
    /// </summary>
    public sealed record QualityResult(
        QualityKind Kind,
        string? FailureReason,
        IReadOnlyList<string> Warnings)
    {
        public bool AllowsPlot => Kind is QualityKind.Trusted or QualityKind.Warning;
    }

    public static QualityResult Evaluate(
        SweepMeasurementResult result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics)
    {
        if (diagnostics is null || !diagnostics.Success)
        {
            return Failed("Correlation diagnostics unavailable.");
        }

        if (!CapturedReferenceTfGateHelper.IsCapturedRefLevelOk(diagnostics))
        {
            return Failed("Captured REF (Input 1) missing or invalid.");
        }

        if (CapturedReferenceTfGateHelper.IsCapturedRefClipped(diagnostics))
        {
            return Failed("Captured REF (Input 1) clipped — lower reference/send level.");
        }

        if (!CapturedReferenceTfGateHelper.IsCapturedMicLevelOk(diagnostics))
        {
            return Failed("Captured MIC (Input 2) missing or invalid.");
        }

        if (CapturedReferenceTfGateHelper.IsCapturedMicClipped(diagnostics))
        {
            return Failed("Captured MIC (Input 2) clipped — lower mic gain.");
        }

        // Uses the analysis count of valid TF points, or the total frequency count when metrics
        // are null; both must reach 32, so 40 valid points out of 1024 bins passes while 31 fails.
        var validPoints = metrics?.TfValidPointCount ?? result.FrequenciesHz.Length;
        if (validPoints < 32 || result.FrequenciesHz.Length < 32)
        {
            return Failed($"Transfer function không đủ điểm hợp lệ ({validPoints} < 32).");
        }

        if (result.DeconvolvedIrPeak < 1e-12)
        {
            return Failed("IR peak too weak after deconvolution.");
        }

        var warnings = new List<string>();

        var hfCoherenceMean = metrics?.HfCoherenceMean ?? result.HfMagnitudeCoherenceMean;
        // A NaN or infinite mean counts as low coherence, as does any value under 0.03.
        if (!double.IsFinite(hfCoherenceMean) || hfCoherenceMean < 0.03)
        {
            warnings.Add("HF coherence below trusted threshold");
        }

        if (ExternalTfMeasurementService.IsDelayTrustWarning(metrics, result))
        {
            warnings.Add(ExternalTfMeasurementService.TryBuildDelayTrustReason(metrics, result)
                         ?? "delay/coherence below trusted threshold");
        }

        if (string.Equals(metrics?.IrPeakConfidenceLabel, "Warning", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("IR peak confidence warning");
        }

        // This is checked after the warnings above, so a Low label (case ignored) fails the whole
        // result and drops any warnings already gathered.
        if (string.Equals(metrics?.IrPeakConfidenceLabel, "Low", StringComparison.OrdinalIgnoreCase))
        {
            return Failed("IR peak confidence low — delay/TF not clear enough.");
        }

        // A true result here only adds a warning; it never blocks the plot.
        if (HasUnreliableNormalizedStyleDbFloorDistribution(result.MagnitudeDb))
        {
            warnings.Add("H1 magnitude has many floor bins (absolute dB scale) — plot still valid when TF/coherence OK");
        }

        return warnings.Count > 0
            ? new QualityResult(QualityKind.Warning, null, warnings)
            : new QualityResult(QualityKind.Trusted, null, Array.Empty<string>());
    }

    /// <summary>
    /// Detects absolute noise-floor dB traces and traces dominated by floor bins.
    /// </summary>
    public static bool HasUnreliableNormalizedStyleDbFloorDistribution(IReadOnlyList<double> db)
    {
        if (db.Count < 16)
        {
            return true;
        }

        var finiteCount = 0;
        var deepFloorCount = 0;
        // Non-finite bins are skipped but still count in db.Count, so the 90% ratios below are
        // measured against all bins; any finite value below -160 or above 36 dB ends the scan at
        // once.
        foreach (var value in db)
        {
            if (!double.IsFinite(value))
            {
                continue;
            }

            finiteCount++;
            if (value <= -118)
            {
                deepFloorCount++;
            }

            if (value < -160 || value > 36)
            {
                return true; // absolute FR scale, not normalized trace
            }
        }

        // With 100 bins of which 11 are NaN, finiteCount is 89, which is under 90, so the trace is
        // flagged.
        if (finiteCount < db.Count * 0.9)
        {
            return true;
        }

        // With 100 bins of which 90 are at or below -118 dB, the trace is flagged as dominated by
        // floor bins.
        if (deepFloorCount >= db.Count * 0.9)
        {
            return true;
        }

        return deepFloorCount >= db.Count * 0.98;
    }

    private static QualityResult Failed(string reason) =>
        new(QualityKind.Failed, reason, Array.Empty<string>());
}
