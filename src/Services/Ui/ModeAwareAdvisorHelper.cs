/*
 * Builds the advisor paragraphs, one-line metric summaries and short action hints shown after a
 * sweep measurement, with wording chosen by measurement mode: DSP path, acoustic transfer function
 * or electrical loopback. Most builders collect sentences in a list and join them with a blank
 * line between each, ending with the shared capture-level footer. Metrics and results are
 * nullable; where both could supply a value, the metrics field wins and the result field is used
 * only when metrics is null. Numbers are formatted with the invariant culture, so decimals always
 * use a dot whatever the user's locale. Nothing is stored between calls except the constant
 * footer.
 */
using System.Globalization;
using System.Text;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Mode-aware advisor and diagnostic strings — DSP path, acoustic and electrical loopback.
/// </summary>
public static class ModeAwareAdvisorHelper
{
    /// <summary>
    /// Appended as the last paragraph by most advisor builders, so those texts end with the same
    /// note on where capture levels come from.
    /// </summary>
    private const string CaptureFooterLine =
        "Capture levels are computed from sweep active window, not live idle after sweep.";

    /// <summary>
    /// True only when the final mode and its own pass flag agree; for example, ElectricalLoopback
    /// with dspPathPass true but electricalLoopbackPass false gives false, and any other mode gives
    /// false.
    /// </summary>
    public static bool ShouldUseModeSpecificPassAdvisor(
        SweepTestMeasurementMode finalMode,
        bool dspPathPass,
        bool electricalLoopbackPass)
    {
        return (finalMode == SweepTestMeasurementMode.ExternalTfDsp && dspPathPass)
               || (finalMode == SweepTestMeasurementMode.ElectricalLoopback && electricalLoopbackPass);
    }

    public static string BuildDspPathPassAdvisor(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult? result,
        SweepCorrelationDiagnostics? diagnostics,
        ValidationStatusKind electricalReadinessStatus)
    {
        var lines = new List<string>
        {
            "DSP PATH PASS — delay matches Smaart-style TF.",
            "REF và MIC đều thu đúng sweep.",
            "TF/IR hợp lệ.",
        };

        // The fallback applies only when metrics is null; for example, with metrics null and a
        // result delay of 2.5 ms, the text reports 2.5.
        var delayMs = metrics?.IrPeakDelayMs ?? result?.TotalMeasuredDelayMs;
        // NaN or infinite delays skip both delay sentences rather than printing an unusable
        // number.
        if (delayMs is double d && double.IsFinite(d))
        {
            lines.Add($"Delay đo được: {d.ToString("0.###", CultureInfo.InvariantCulture)} ms.");
            // Inclusive 1–4 ms window: a 2.5 ms delay adds both sentences, while 0.8 ms adds only
            // the measured-delay sentence.
            if (d >= 1.0 && d <= 4.0)
            {
                lines.Add($"Measured delay comparable to Smaart: approx {d.ToString("0.###", CultureInfo.InvariantCulture)} ms.");
            }
        }

        lines.Add("Đây là kiểm tra đường DSP/processor, chưa phải acoustic room EQ measurement.");
        // The next-step hint is added whenever electrical readiness is anything other than Pass,
        // including warning or unknown states.
        if (electricalReadinessStatus != ValidationStatusKind.Pass)
        {
            lines.Add("Next: Electrical Loopback");
        }

        // All three checks must hold: diagnostics succeeded, correlation is at least 0.50, and mic
        // RMS is between −35 and −22 dBFS inclusive. For example, 0.6 correlation at −28 dBFS
        // qualifies, while −20 dBFS does not.
        if (diagnostics is { Success: true } diag
            && diag.MicVsGeneratedSweepCorrelation is >= 0.50
            && diag.MicRmsDbfs >= -35.0 && diag.MicRmsDbfs <= -22.0)
        {
            lines.Add("MIC level OK (low level) — sweep correlation và TF valid.");
        }

        lines.Add(CaptureFooterLine);
        // The doubled newline puts a blank line between paragraphs.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    public static string BuildAcousticTfPassAdvisor(
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        bool delayTrustWarning)
    {
        var lines = new List<string>
        {
            "MIC IN2 có tín hiệu OK.",
        };

        // Each helper hint is added only when diagnostics exist and the helper returns a non-null
        // line.
        if (diagnostics is not null)
        {
            var refHot = CapturedReferenceTfGateHelper.BuildAcousticRefHotHint(diagnostics);
            if (refHot is not null)
            {
                lines.Add(refHot);
            }

            var micCoh = CapturedReferenceTfGateHelper.BuildAcousticMicVsGeneratedHint(diagnostics);
            if (micCoh is not null)
            {
                lines.Add(micCoh);
            }
        }

        // Unlike the DSP advisor, this has no fallback to a result delay, so the line is omitted
        // when metrics is null or the delay is not finite.
        if (metrics?.IrPeakDelayMs is double d && double.IsFinite(d))
        {
            lines.Add($"Measured delay: {d.ToString("0.###", CultureInfo.InvariantCulture)} ms.");
        }

        // The flag selects exactly one of two closing sentences: a checklist when trust is low,
        // otherwise a trusted statement.
        if (delayTrustWarning)
        {
            lines.Add(
                "Acoustic TF đã vẽ; coherence/delay thấp — kiểm loa phát sweep, mic hướng loa, noise gate/AGC, gain.");
        }
        else
        {
            lines.Add("Acoustic TF trusted — captured REF IN1 là reference chính.");
        }

        lines.Add(CaptureFooterLine);
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    public static string BuildElectricalLoopbackPassAdvisor()
    {
        var lines = new List<string>
        {
            "Loopback PASS: soundcard/cable/capture OK.",
            "Không phải đo acoustic/room EQ.",
            CaptureFooterLine,
        };

        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// Metrics must not be null because it is dereferenced directly; non-finite delay or coherence
    /// shows as a dash instead of NaN.
    /// </summary>
    public static string BuildAcousticTfValidMetricsLine(ExternalTfAnalysisMetrics metrics)
    {
        var delayTxt = double.IsFinite(metrics.IrPeakDelayMs)
            ? metrics.IrPeakDelayMs.ToString("0.###", CultureInfo.InvariantCulture) + " ms"
            : "—";
        var cohTxt = double.IsFinite(metrics.HfCoherenceMean)
            ? metrics.HfCoherenceMean.ToString("0.000", CultureInfo.InvariantCulture)
            : "—";
        return string.Create(
            CultureInfo.InvariantCulture,
            $"Acoustic TF valid · delay {delayTxt} · HF coh {cohTxt} · TF points {metrics.TfValidPointCount}");
    }

    public static string BuildAcousticTfValidAdvisorAction(
        ExternalTfAnalysisMetrics metrics,
        bool untrusted,
        string? untrustedReason,
        bool delayTrustWarning,
        bool responseQualityWarning)
    {
        var lines = new List<string> { "Acoustic TF valid." };
        // The delay sentence is added whenever the value is finite, independent of the warning
        // flags that follow.
        var d = metrics.IrPeakDelayMs;
        if (double.IsFinite(d))
        {
            lines.Add($"Delay {d.ToString("0.###", CultureInfo.InvariantCulture)} ms, close to Smaart reference.");
        }

        if (responseQualityWarning)
        {
            lines.Add("Response magnitude has floor-bin warning — plot shown for review.");
        }

        if (delayTrustWarning)
        {
            lines.Add("Delay/coherence warning — verify mic routing and room noise.");
        }

        // The reason is shown only when the result is flagged untrusted and a non-blank reason is
        // supplied.
        if (untrusted && !string.IsNullOrWhiteSpace(untrustedReason))
        {
            lines.Add($"Reason: {untrustedReason}");
        }

        lines.Add(CaptureFooterLine);
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// Unlike the other builders, lines here are separated by a single newline, and TrimEnd removes
    /// the trailing newline left by the last AppendLine.
    /// </summary>
    public static string BuildAcousticUntrustedAdvisor(string? reason)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Acoustic measurement: UNTRUSTED.");
        if (!string.IsNullOrWhiteSpace(reason))
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Reason: {reason}"));
        }

        sb.AppendLine("Suggest EQ / export bị guard cho đến khi validation pass.");
        sb.AppendLine(CaptureFooterLine);
        return sb.ToString().TrimEnd();
    }

    public static string BuildAcousticTfUpdatedUntrustedAdvisor(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult? result,
        string? reason)
    {
        var lines = new List<string>
        {
            "Acoustic TF updated.",
            "Mic-vs-generated thấp chỉ là diagnostic. Acoustic TF dùng captured REF IN1 làm reference chính.",
        };
        // The helper's line is added when at least one of metrics or result is present; with both
        // null, it is skipped.
        if (metrics is not null || result is not null)
        {
            lines.Add(AcousticTfDiagnosticsDisplayHelper.FormatAcousticTfValidLine(metrics, result));
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Reason: {reason}"));
        }

        lines.Add(CaptureFooterLine);
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    public static string BuildQualityAdvisorMetricsLineDspPass(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult? result)
    {
        var delayMs = metrics?.IrPeakDelayMs ?? result?.TotalMeasuredDelayMs;
        var coh = metrics?.HfCoherenceMean ?? result?.HfMagnitudeCoherenceMean;
        // Correlation falls back to 0.0 when neither source provides a value, so the line always
        // shows a number formatted to three decimals.
        var corr = metrics?.AlignmentCorrelationAtForcedDelay ?? result?.AlignmentCorrelation ?? 0.0;
        var delayTxt = delayMs is double d && double.IsFinite(d)
            ? d.ToString("0.###", CultureInfo.InvariantCulture) + " ms"
            : "—";
        var cohTxt = coh is double c && double.IsFinite(c)
            ? c.ToString("0.000", CultureInfo.InvariantCulture)
            : "—";
        return string.Create(
            CultureInfo.InvariantCulture,
            $"DSP PATH PASS · IR delay {delayTxt} · HF coh {cohTxt} · corr {corr:0.000} · TF trusted");
    }

    public static string BuildQualityAdvisorMetricsLineDspWarning(
        ExternalTfAnalysisMetrics? metrics,
        SweepMeasurementResult? result)
    {
        var corr = metrics?.AlignmentCorrelationAtForcedDelay ?? result?.AlignmentCorrelation ?? 0.0;
        // Only an explicit true shows the holding text; null metrics or false produce the
        // untrusted-delay text.
        var delayTxt = metrics?.HeldLastGoodDelay == true ? "Holding last good delay" : "Delay: UNTRUSTED";
        return string.Create(
            CultureInfo.InvariantCulture,
            $"DSP PATH WARNING — Delay untrusted: corr {corr:0.000}. {delayTxt} / check gate, ref, DSP dynamics.");
    }

    public static string BuildQualityAdvisorActionDspWarning(ExternalTfAnalysisMetrics? metrics)
    {
        // The detector's shared warning text is always included, and a further line is added when
        // gate dynamics are suspected.
        var lines = new List<string>
        {
            "Delay correlation below trusted threshold — verify gate/compressor/limiter bypass on DSP.",
            GateDynamicsDetector.WarningText,
        };
        if (metrics?.GateDynamicsSuspected == true)
        {
            lines.Add("Gate/dynamics suspected from level or candidate spread.");
        }

        lines.Add(CaptureFooterLine);
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    public static string BuildQualityAdvisorActionDspPass(ValidationStatusKind electricalStatus)
    {
        // Until electrical loopback has passed, the only action is the next-step hint.
        if (electricalStatus != ValidationStatusKind.Pass)
        {
            return "Next: Electrical Loopback";
        }

        return "DSP path validated — acoustic measurement READY when electrical pass recorded.";
    }

    /// <summary>
    /// Fixed text with no inputs; the electrical builders report no measured values.
    /// </summary>
    public static string BuildQualityAdvisorMetricsLineElectricalPass()
        => "LOOPBACK PASS · soundcard/cable/capture OK · delay ~0 ms";

    public static string BuildQualityAdvisorActionElectricalPass()
        => "Electrical loopback OK — tiếp theo có thể chạy DSP path hoặc acoustic khi routing sẵn sàng.";

    /// <summary>
    /// Matches the first line of the DSP pass advisor, so the summary and the advisor text agree.
    /// </summary>
    public static string BuildSummaryDspPathPass()
        => "DSP PATH PASS — delay matches Smaart-style TF.";
}
