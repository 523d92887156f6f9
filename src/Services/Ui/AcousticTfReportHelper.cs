/*
 * Builds the plain-text Acoustic TF report section, the parity section appended to it, the plot
 * status string and the chart trust label. FormatAcousticTfSection writes fixed routing and
 * formula lines and the level statuses. It adds correlation lines and hints only for successful
 * diagnostics, then delay details from metrics or, failing that, from the result. Finally it
 * appends the parity section. The plot status from ClassifyAcousticPlotStatus is checked by prefix
 * in ShouldUseAcousticTfDiagnosticWording, so its "Acoustic TF updated" start matters beyond
 * display.
 */
using System.Globalization;
using System.Text;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Report/chart hints for captured-reference Acoustic TF.</summary>
public static class AcousticTfReportHelper
{
    public const string PassFailSourceLabel =
        "Captured REF→MIC transfer function (acoustic mic measurement)";

    public static string FormatAcousticTfSection(
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        SweepMeasurementResult? result,
        string? plotStatus,
        string? refLevelStatus,
        string? micLevelStatus)
    {
        var sb = new StringBuilder();
        sb.AppendLine("--- Acoustic TF ---");
        sb.AppendLine(MeasurementOperatorGuideText.FormatAcousticSpeakerDelayNote());
        sb.AppendLine("Reference: captured IN1");
        sb.AppendLine("Measurement: captured IN2 mic");
        sb.AppendLine("Formula: H1 = Syx / Sxx  (H = MIC * conj(REF) / (|REF|² + eps))");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Pass/fail source: {PassFailSourceLabel}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Plot status: {plotStatus}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"REF level status: {refLevelStatus}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"MIC level status: {micLevelStatus}");
        // Correlation values and hints are written only when diagnostics report success. Either
        // hint builder may return null, and then its line is simply omitted.
        if (diagnostics is { Success: true })
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Mic vs generated (diagnostic): {diagnostics.MicVsGeneratedSweepCorrelation:0.000}");
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Raw ref↔mic (diagnostic): {diagnostics.RefVsMicCorrelationRaw:0.000}");
            if (CapturedReferenceTfGateHelper.BuildAcousticMicVsGeneratedHint(diagnostics) is { } misleadingHint)
            {
                sb.AppendLine(misleadingHint);
            }

            if (CapturedReferenceTfGateHelper.BuildAcousticRefHotHint(diagnostics) is { } refHot)
            {
                sb.AppendLine(refHot);
            }
        }

        // Metrics take priority. When there are no metrics, only the result's measured delay is
        // written. When both are null, this part adds nothing.
        if (metrics is not null)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"TF valid points: {metrics.TfValidPointCount}");
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Coherence mean (HF): {metrics.HfCoherenceMean:0.000}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Delay source: {metrics.DelaySourceLabel}");
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Chosen delay: {metrics.IrPeakDelayMs:0.###} ms");
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"IR peak confidence: {metrics.IrPeakConfidenceLabel}");
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Delay trust: {metrics.DelayTrustLabel ?? "—"}");
            if (!string.IsNullOrWhiteSpace(metrics.DelayTrustReason))
            {
                sb.AppendLine(
                    CultureInfo.InvariantCulture,
                    $"Delay trust reason: {metrics.DelayTrustReason}");
            }
        }
        else if (result is not null)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Measured delay: {result.TotalMeasuredDelayMs:0.###} ms");
        }

        // A blank line separates the parity section. Some lines, such as Chosen delay and Delay
        // trust reason, can appear in both sections.
        sb.AppendLine();
        sb.Append(FormatAcousticSmaartParitySection(metrics, result));

        // Trimming removes the trailing newline left by the last AppendLine, so callers get no
        // dangling blank line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Each missing metric falls back to a fixed label: "1/3 Oct" smoothing, absolute-dB
    /// normalization and GCC-PHAT first-arrival. The direct and strongest peak lines appear only
    /// when those values exist.
    /// </summary>
    public static string FormatAcousticSmaartParitySection(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult? result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("--- Acoustic Smaart parity ---");
        sb.AppendLine("Reference: captured IN1");
        sb.AppendLine("Mic: captured IN2");
        sb.AppendLine("TF formula: H1 = Syx / Sxx");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Smoothing: {metrics?.SmoothingLabel ?? "1/3 Oct"}");
        sb.AppendLine(
            CultureInfo.InvariantCulture,
            $"Magnitude normalization: {metrics?.MagnitudeNormalizationMode ?? "Off (H1 absolute dB)"}");
        sb.AppendLine(
            CultureInfo.InvariantCulture,
            $"Delay method: {metrics?.DelaySourceLabel ?? "GCC-PHAT first-arrival"}");
        if (metrics?.DirectPeakDelayMs is { } directPeak)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Direct peak delay: {directPeak:0.###} ms");
        }

        if (metrics?.StrongestPeakDelayMs is { } strongestPeak)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Strongest peak delay: {strongestPeak:0.###} ms");
        }

        // The same fallback order applies here as in FormatAcousticTfSection: metrics delay first,
        // then the result's measured delay, else no chosen-delay line.
        if (metrics is not null)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Chosen delay: {metrics.IrPeakDelayMs:0.###} ms");
        }
        else if (result is not null)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Chosen delay: {result.TotalMeasuredDelayMs:0.###} ms");
        }

        // The band comes from the constants 300 and 8000 and prints as "300–8000 Hz". It is not
        // read from metrics.
        sb.AppendLine(
            CultureInfo.InvariantCulture,
            $"Coherence band: {300d:0}–{8000d:0} Hz");
        // When metrics is null the condition is false, so the dereference inside runs only when
        // metrics is present.
        if (!string.IsNullOrWhiteSpace(metrics?.DelaySelectionReason))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Delay selection: {metrics.DelaySelectionReason}");
        }

        if (!string.IsNullOrWhiteSpace(metrics?.DelayTrustReason))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Delay trust reason: {metrics.DelayTrustReason}");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Precedence is plot failure first, then untrusted, then either warning flag. For example, a
    /// successful plot with untrusted false and responseQualityWarning true returns "Acoustic TF
    /// updated · Warning". Every successful status keeps the "Acoustic TF updated" prefix.
    /// </summary>
    public static string ClassifyAcousticPlotStatus(
        bool plotSuccess,
        bool delayTrustWarning,
        bool untrusted,
        bool responseQualityWarning = false)
    {
        if (!plotSuccess)
        {
            return "Plot skipped";
        }

        if (untrusted)
        {
            return "Acoustic TF updated · Untrusted";
        }

        return delayTrustWarning || responseQualityWarning
            ? "Acoustic TF updated · Warning"
            : "Acoustic TF updated";
    }

    /// <summary>
    /// result must not be null. The delay comes from metrics when present, but coherence is always
    /// read from result. Untrusted wins first. Otherwise a delay-trust warning from
    /// ExternalTfMeasurementService produces "Low coherence", and any other case produces
    /// "Trusted".
    /// </summary>
    public static string FormatAcousticChartTrustLabel(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult result,
        bool untrusted)
    {
        var smoothing = metrics?.SmoothingLabel ?? "1/3 Oct";
        var delayMs = metrics?.IrPeakDelayMs ?? result.TotalMeasuredDelayMs;
        var coh = double.IsFinite(result.HfMagnitudeCoherenceMean)
            ? result.HfMagnitudeCoherenceMean.ToString("0.000", CultureInfo.InvariantCulture)
            : "—";
        if (untrusted)
        {
            return $"Acoustic TF · H1 · {smoothing} · Untrusted · Delay {delayMs:0.###} ms · Coh {coh}";
        }

        if (ExternalTfMeasurementService.IsDelayTrustWarning(metrics, result))
        {
            return $"Acoustic TF · H1 · {smoothing} · Low coherence · Delay {delayMs:0.###} ms · Coh {coh}";
        }

        return $"Acoustic TF · H1 · {smoothing} · Trusted · Delay {delayMs:0.###} ms · Coh {coh}";
    }
}
