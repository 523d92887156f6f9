/*
 * Builds operator-facing text for External TF (DSP path) measurements, where pass/fail comes from
 * the captured REF-to-MIC transfer function. FormatTfDspDiagnosticsSection assembles a multi-line
 * report from the mode, an optional routing snapshot, correlation diagnostics, and either TF
 * metrics or the sweep result. FormatOutputRoutingLines supplies generic routing text when no
 * snapshot is given. BuildExternalTfAdvisor turns the same diagnostics and metrics into shorter
 * advisory paragraphs. The constants are wording shared by these reports.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// External TF pass/fail: captured REF (Input 1) → MIC (Input 2), not REF signal correlation.
/// </summary>
public static class ExternalTfReportHelper
{
    public const string PassFailSourceLabel = "Captured REF→MIC transfer function + IR/coherence";

    public const string RawCorrNotPassFailNote =
        "Raw ref↔mic correlation is not the pass/fail source in External TF mode because DSP/filtering can change waveform shape.";

    public const string RefVsGeneratedDiagnosticNote =
        "Ref vs generated sweep: diagnostic only (generator sanity / output routing) — not pass/fail for External TF.";

    public static string FormatMeasurementModeLabel(SweepTestMeasurementMode mode) =>
        mode switch
        {
            SweepTestMeasurementMode.SmartAuto => "Smart Auto",
            SweepTestMeasurementMode.ElectricalLoopback => "Electrical loopback OUT → IN1 + IN2",
            SweepTestMeasurementMode.ExternalTfDsp => "DSP Path Validation (External TF)",
            _ => "Acoustic mic measurement"
        };

    public static string FormatTfDspDiagnosticsSection(
        SweepTestMeasurementMode mode,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        SweepMeasurementResult? result,
        int playbackChannels = 2,
        AudioRoutingSnapshot? routing = null)
    {
        // Any mode other than ExternalTfDsp yields an empty section.
        if (mode != SweepTestMeasurementMode.ExternalTfDsp)
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("--- Smaart-style TF ---");
        sb.AppendLine(MeasurementOperatorGuideText.FormatDspPathDelayNote());
        // The ASIO parity line appears only when a routing snapshot is given and it reports an
        // ASIO backend.
        if (routing != null && routing.IsAsioBackend)
        {
            sb.AppendLine("Smaart parity: ASIO direct");
        }

        sb.AppendLine("Reference source: captured Input 1 (REF)");
        sb.AppendLine("Measurement source: captured Input 2 (MIC)");
        sb.AppendLine("Formula: H(f) = MIC(f) * conj(REF(f)) / (|REF(f)|² + ε)");
        if (routing != null)
        {
            // Routing channels are zero-based, so +1 prints channel 0 as OUT 1.
            sb.AppendLine(FormattableString.Invariant($"Excitation output: OUT {routing.ExcitationOutputChannel + 1}"));
            sb.AppendLine(FormattableString.Invariant($"Reference output: OUT {routing.ReferenceOutputChannel + 1}"));
            sb.AppendLine(FormattableString.Invariant($"Captured REF input: IN {routing.CapturedRefInputChannel + 1}"));
            sb.AppendLine(FormattableString.Invariant($"Captured MIC input: IN {routing.CapturedMicInputChannel + 1}"));
        }
        else
        {
            // Without a snapshot, the routing lines are fixed text chosen by playback channel
            // count.
            sb.AppendLine(FormatOutputRoutingLines(playbackChannels));
        }

        sb.AppendLine(FormattableString.Invariant($"Measurement mode: {FormatMeasurementModeLabel(mode)}"));
        sb.AppendLine(FormattableString.Invariant($"Pass/fail source: {PassFailSourceLabel}"));

        // Correlation lines appear only when diagnostics exist and report Success. A null
        // ref-vs-generated value prints as a dash.
        if (diagnostics?.Success == true)
        {
            if (diagnostics.RefVsGeneratedSweepCorrelation is { } refGenCorr)
            {
                sb.AppendLine(FormattableString.Invariant(
                    $"Ref vs generated sweep: {refGenCorr:0.000} (diagnostic only)"));
            }
            else
            {
                sb.AppendLine("Ref vs generated sweep: — (diagnostic only)");
            }

            sb.AppendLine(
                FormattableString.Invariant(
                    $"Mic vs generated sweep: {diagnostics.MicVsGeneratedSweepCorrelation:0.000}"));
            sb.AppendLine(
                FormattableString.Invariant(
                    $"Raw ref↔mic correlation: {diagnostics.RefVsMicCorrelationRaw:0.000}"));
            sb.AppendLine(
                FormattableString.Invariant(
                    $"Diagnostic best-delay corr: {diagnostics.RefVsMicCorrelationAfterBestDelay:0.000} @ {diagnostics.BestDelayMs:0.###} ms"));
            // The captured-REF warning is appended only when the gate helper returns text.
            var capturedRefWarn = CapturedReferenceTfGateHelper.BuildRefVsGeneratedDiagnosticWarning(diagnostics);
            if (capturedRefWarn != null)
            {
                sb.AppendLine(capturedRefWarn);
            }
        }

        sb.AppendLine(RefVsGeneratedDiagnosticNote);
        sb.AppendLine(RawCorrNotPassFailNote);
        // Metrics take precedence. The sweep result supplies delay and point count only when
        // metrics are null, and with neither, no delay lines are written.
        if (metrics != null)
        {
            sb.AppendLine(FormattableString.Invariant($"Delay source: {metrics.DelaySourceLabel}"));
            sb.AppendLine(FormattableString.Invariant($"Measured delay: {metrics.IrPeakDelayMs:0.###} ms"));
            sb.AppendLine(FormattableString.Invariant($"IR peak confidence: {metrics.IrPeakConfidenceLabel}"));
            sb.AppendLine(FormattableString.Invariant($"TF valid points: {metrics.TfValidPointCount}"));
            sb.AppendLine(
                FormattableString.Invariant(
                    $"Coherence band (HF 8–16 kHz mean): {metrics.HfCoherenceMean:0.000}"));
            // The Smaart comparison is added only for delays from 1.0 to 4.0 ms inclusive, so 2.3
            // ms qualifies and 0.8 ms does not.
            if (metrics.IrPeakDelayMs is >= 1.0 and <= 4.0)
            {
                sb.AppendLine(
                    FormattableString.Invariant(
                        $"Delay comparable to Smaart: app {metrics.IrPeakDelayMs:0.###} ms vs reference approx 2.10 ms."));
            }
        }
        else if (result != null)
        {
            sb.AppendLine("Delay source: IR peak / GCC-PHAT (captured REF↔MIC alignment)");
            sb.AppendLine(FormattableString.Invariant($"Measured delay: {result.TotalMeasuredDelayMs:0.###} ms"));
            // Without metrics, the valid point count is the number of result frequencies.
            sb.AppendLine(FormattableString.Invariant($"TF valid points: {result.FrequenciesHz.Length}"));
        }

        return sb.ToString().TrimEnd();
    }

    private static string FormatOutputRoutingLines(int playbackChannels)
    {
        // Two or more channels get the mirrored stereo layout. Fewer, including zero or negative
        // values, get the mono text.
        if (playbackChannels >= 2)
        {
            return string.Join(Environment.NewLine,
            [
                "Excitation output channel: OUT1 / L (same sweep mirrored to OUT2 / R when stereo)",
                "Reference output channel: OUT2 / R loopback or dedicated REF feed → Input 1",
                "Captured REF input: Input 1",
                "Captured MIC input: Input 2"
            ]);
        }

        return string.Join(Environment.NewLine,
        [
            "Excitation output channel: OUT1 / mono",
            "Reference output channel: separate loopback → Input 1 (RefVsGenerated may be low if not mirrored)",
            "Captured REF input: Input 1",
            "Captured MIC input: Input 2"
        ]);
    }

    /// <summary>
    /// Returns null when analysis failed, when diagnostics are missing or unsuccessful, or when no
    /// advisory line applies.
    /// </summary>
    public static string? BuildExternalTfAdvisor(
        SweepCorrelationDiagnostics? diagnostics,
        ExternalTfAnalysisMetrics? metrics,
        bool analysisSuccess)
    {
        if (!analysisSuccess || diagnostics == null || !diagnostics.Success)
        {
            return null;
        }

        var lines = new List<string>();
        // The captured-REF explanation is added only when the REF level is OK and a viable mic
        // path exists.
        if (CapturedReferenceTfGateHelper.IsCapturedRefLevelOk(diagnostics)
            && CapturedReferenceTfGateHelper.HasViableMicPath(diagnostics))
        {
            lines.Add(
                "External TF dùng captured REF (Input 1) làm tham chiếu chính giống Smaart. RefVsGenerated chỉ là sanity check — DSP/filter có thể làm raw correlation thấp.");
        }

        var refGenWarn = CapturedReferenceTfGateHelper.BuildRefVsGeneratedDiagnosticWarning(diagnostics);
        if (refGenWarn != null)
        {
            lines.Add(refGenWarn);
        }

        // If metrics is null, the null-conditional makes the pattern fail, so this line is
        // skipped.
        if (metrics?.IrPeakDelayMs is >= 1.0 and <= 4.0)
        {
            lines.Add(
                FormattableString.Invariant(
                    $"Delay comparable to Smaart: app {metrics.IrPeakDelayMs:0.###} ms vs reference approx 2.10 ms."));
        }

        // Paragraphs are separated by a blank line.
        return lines.Count == 0 ? null : string.Join(Environment.NewLine + Environment.NewLine, lines);
    }
}
