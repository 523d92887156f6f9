/*
 * Turns the flat values gathered after a sweep into a MeasurementRunReport and renders that report
 * as plain text or JSON. Build copies most inputs one to one, stamps the current UTC time,
 * composes the summary line and turns IncludeLiveMeterNote into the fixed note text.
 * FormatTextReport and SerializeJson read only the report, so a value meant for the output must be
 * copied onto the report in Build. The text form leaves out blank values and empty sections, while
 * the JSON form keeps every property.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Builds the measurement run report from the values the view model gathered after a sweep, and
/// its text and JSON forms (Copy / Save report).
/// </summary>
public static class MeasurementReportBuilder
{
    /// <summary>
    /// This is a positional record with many adjacent string and bool parameters, so a call site
    /// that passes them in the wrong order still compiles. Adding a parameter changes the
    /// constructor for every caller.
    /// </summary>
    public sealed record BuildInput(
        MeasurementRunOutcomeKind Outcome,
        bool AnalysisSucceeded,
        bool PlotSucceeded,
        bool TimedOut,
        bool Cancelled,
        string? FailureStage,
        string? FailureReason,
        string? ExceptionSummary,
        string QualityLabel,
        string DelayTrustLabel,
        MeasurementReportSeverityKind Severity,
        string? ActiveBackend,
        string? SelectedBackend,
        string? OutputDevice,
        string? InputDevice,
        string? RefSource,
        string? SampleRate,
        string? Buffer,
        int CaptureChannels,
        int CapturedInterleavedSamples,
        double? CaptureDurationSeconds,
        string? LastRefRmsDbfs,
        string? LastRefPeakDbfs,
        string? LastRefStatus,
        string? LastMicRmsDbfs,
        string? LastMicPeakDbfs,
        string? LastMicStatus,
        string? MeasuredDelayMs,
        string? Polarity,
        string? Correlation,
        string? CorrelationStatus,
        string? HfCoherence,
        string? PlotStatus,
        string? CaptureStatus,
        string? AnalysisStatus,
        SweepCorrelationDiagnostics? CorrelationDiagnostics,
        string? AnalysisTimingLog,
        string? MeasureStartupTimingText,
        string? DelayFinderCorrelation,
        string? RequiredCorrelationThreshold,
        string? PassFailSource,
        string? DiagnosticCorrelationDiffWarning,
        bool ElectricalLoopbackPass,
        int RawResponsePoints,
        int DisplayPlotPoints,
        string? SweepTestMeasurementModeText,
        string? SmartMeasureModeText,
        string? TfDspDiagnosticsText,
        string? BackendRoutingText,
        string? MeasurementReadinessText,
        bool AcousticMeasurementUntrusted,
        string? AcousticUntrustedReason,
        bool AcousticMeasurementTrusted,
        bool DspPathValidationPass,
        string? AdvisorText,
        string? PhaseDisplayReportText,
        bool IncludeLiveMeterNote,
        string? SignedCorrelationDiagnostic);

    /// <summary>Shown when the live meters ran during the report; they read the input now, not the sweep.</summary>
    public const string LiveMeterNoteText =
        "Live meters show the input level now, not the level during the sweep.";

    /// <summary>
    /// The options are built once and shared by every SerializeJson call. Without named
    /// floating-point literals, System.Text.Json throws on a NaN or infinite double instead of
    /// writing it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The inputs are not validated, so nulls pass straight through. GeneratedAtUtc is read at call
    /// time, so two builds from the same input differ in that timestamp.
    /// </summary>
    public static MeasurementRunReport Build(BuildInput i) =>
        new()
        {
            Outcome = i.Outcome,
            Severity = i.Severity,
            SummaryLine = BuildSummaryLine(i),
            QualityLabel = i.QualityLabel,
            DelayTrustLabel = i.DelayTrustLabel,
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            ActiveBackend = i.ActiveBackend,
            SelectedBackend = i.SelectedBackend,
            OutputDevice = i.OutputDevice,
            InputDevice = i.InputDevice,
            RefSource = i.RefSource,
            SampleRate = i.SampleRate,
            Buffer = i.Buffer,
            CaptureChannels = i.CaptureChannels,
            CapturedInterleavedSamples = i.CapturedInterleavedSamples,
            CaptureDurationSeconds = i.CaptureDurationSeconds,
            LastRefRmsDbfs = i.LastRefRmsDbfs,
            LastRefPeakDbfs = i.LastRefPeakDbfs,
            LastRefStatus = i.LastRefStatus,
            LastMicRmsDbfs = i.LastMicRmsDbfs,
            LastMicPeakDbfs = i.LastMicPeakDbfs,
            LastMicStatus = i.LastMicStatus,
            MeasuredDelayMs = i.MeasuredDelayMs,
            Polarity = i.Polarity,
            Correlation = i.Correlation,
            CorrelationStatus = i.CorrelationStatus,
            HfCoherence = i.HfCoherence,
            PlotStatus = i.PlotStatus,
            CaptureStatus = i.CaptureStatus,
            AnalysisStatus = i.AnalysisStatus,
            FailureStage = i.FailureStage,
            FailureReason = i.FailureReason,
            ExceptionSummary = i.ExceptionSummary,
            AnalysisTimingLog = i.AnalysisTimingLog,
            MeasureStartupTimingText = i.MeasureStartupTimingText,
            DelayFinderCorrelation = i.DelayFinderCorrelation,
            RequiredCorrelationThreshold = i.RequiredCorrelationThreshold,
            PassFailSource = i.PassFailSource,
            DiagnosticCorrelationDiffWarning = i.DiagnosticCorrelationDiffWarning,
            AdvisorText = i.AdvisorText,
            LiveMeterNote = i.IncludeLiveMeterNote ? LiveMeterNoteText : null,
            AnalysisSucceeded = i.AnalysisSucceeded,
            PlotSucceeded = i.PlotSucceeded,
            CorrelationDiagnostics = i.CorrelationDiagnostics,
            ElectricalLoopbackPass = i.ElectricalLoopbackPass,
            RawResponsePoints = i.RawResponsePoints,
            DisplayPlotPoints = i.DisplayPlotPoints,
            SweepTestMeasurementModeText = i.SweepTestMeasurementModeText,
            SmartMeasureModeText = i.SmartMeasureModeText,
            TfDspDiagnosticsText = i.TfDspDiagnosticsText,
            BackendRoutingText = i.BackendRoutingText,
            MeasurementReadinessText = i.MeasurementReadinessText,
            AcousticMeasurementUntrusted = i.AcousticMeasurementUntrusted,
            AcousticUntrustedReason = i.AcousticUntrustedReason,
            AcousticMeasurementTrusted = i.AcousticMeasurementTrusted,
            PhaseDisplayReportText = i.PhaseDisplayReportText,
            SignedCorrelationDiagnostic = i.SignedCorrelationDiagnostic,
        };

    /// <summary>
    /// One line: the outcome, then for a finished run the quality, delay trust and delay, and for
    /// any other run where it stopped and why.
    /// </summary>
    private static string BuildSummaryLine(BuildInput i)
    {
        // The invariant upper-casing makes the outcome read the same under any culture; for
        // example, Done becomes "DONE".
        var outcome = i.Outcome.ToString().ToUpperInvariant();
        // A Done run whose analysis failed does not take this branch. It falls through to the
        // stage-and-reason form below.
        if (i.Outcome == MeasurementRunOutcomeKind.Done && i.AnalysisSucceeded)
        {
            // For example, Quality "Good" and Delay "High" give "DONE · Quality: Good · Delay:
            // High".
            var line = $"{outcome} · Quality: {i.QualityLabel} · Delay: {i.DelayTrustLabel}";
            // "—" is the placeholder for no measured delay. Skipping it avoids a bare " (—)" at
            // the end of the line.
            if (!string.IsNullOrWhiteSpace(i.MeasuredDelayMs) && i.MeasuredDelayMs != "—")
                line += $" ({i.MeasuredDelayMs})";
            // The tags are appended in a fixed order: loopback, then DSP path, then acoustic
            // untrusted. This is the only place DspPathValidationPass is used.
            if (i.ElectricalLoopbackPass)
                line += " · Loopback PASS";
            if (i.DspPathValidationPass)
                line += " · DSP path validated";
            if (i.AcousticMeasurementUntrusted)
                line += " · Acoustic UNTRUSTED";
            return line;
        }

        // When no failure stage is given, the analysis status stands in as the stage.
        var stage = string.IsNullOrWhiteSpace(i.FailureStage) ? i.AnalysisStatus : i.FailureStage;
        // The ": " separator is added only when a reason exists, so no dangling colon appears.
        var reason = string.IsNullOrWhiteSpace(i.FailureReason) ? string.Empty : ": " + i.FailureReason;
        // For example, Failed with stage "Capture" and reason "No input" gives "FAILED · Capture:
        // No input". Without a stage it gives "FAILED: No input", and with neither it gives
        // "FAILED".
        return string.IsNullOrWhiteSpace(stage) ? outcome + reason : $"{outcome} · {stage}{reason}";
    }

    /// <summary>Plain-text report: one "Label: value" line per known value, then the text sections.</summary>
    public static string FormatTextReport(MeasurementRunReport r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Measurement report ===");
        sb.AppendLine(r.SummaryLine);
        // Both the format and the culture are fixed, so the timestamp layout does not change with
        // the machine's settings.
        Line(sb, "Generated (UTC)", r.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        Line(sb, "Outcome", r.Outcome.ToString());
        Line(sb, "Severity", r.Severity.ToString());
        Line(sb, "Quality", r.QualityLabel);
        Line(sb, "Delay trust", r.DelayTrustLabel);
        Line(sb, "Mode", r.SweepTestMeasurementModeText);

        sb.AppendLine();
        sb.AppendLine("--- Audio ---");
        Line(sb, "Active backend", r.ActiveBackend);
        Line(sb, "Selected backend", r.SelectedBackend);
        Line(sb, "Output", r.OutputDevice);
        Line(sb, "Input", r.InputDevice);
        Line(sb, "Reference", r.RefSource);
        Line(sb, "Sample rate", r.SampleRate);
        Line(sb, "Buffer", r.Buffer);
        // The integer counts are never blank, so these lines always appear, even when the value is
        // 0.
        Line(sb, "Capture channels", r.CaptureChannels.ToString(CultureInfo.InvariantCulture));
        Line(sb, "Captured samples", r.CapturedInterleavedSamples.ToString(CultureInfo.InvariantCulture));
        // The duration line appears only when a duration exists and uses two decimals; for
        // example, 1.5 prints "1.50 s".
        if (r.CaptureDurationSeconds is { } dur)
            Line(sb, "Capture duration", dur.ToString("0.00", CultureInfo.InvariantCulture) + " s");

        sb.AppendLine();
        sb.AppendLine("--- Levels ---");
        // The RMS and peak values share one line, with the level status in brackets; for example,
        // "REF RMS / peak: -12.0 / -3.0 [OK]".
        Line(sb, "REF RMS / peak", Pair(r.LastRefRmsDbfs, r.LastRefPeakDbfs), r.LastRefStatus);
        Line(sb, "MIC RMS / peak", Pair(r.LastMicRmsDbfs, r.LastMicPeakDbfs), r.LastMicStatus);
        // The note sits directly under the levels it qualifies.
        if (!string.IsNullOrWhiteSpace(r.LiveMeterNote))
            sb.AppendLine(r.LiveMeterNote);

        sb.AppendLine();
        sb.AppendLine("--- Result ---");
        Line(sb, "Measured delay", r.MeasuredDelayMs);
        Line(sb, "Polarity", r.Polarity);
        Line(sb, "Correlation", r.Correlation, r.CorrelationStatus);
        Line(sb, "Delay finder correlation", r.DelayFinderCorrelation);
        Line(sb, "Required correlation", r.RequiredCorrelationThreshold);
        Line(sb, "Pass/fail source", r.PassFailSource);
        Line(sb, "HF coherence", r.HfCoherence);
        Line(sb, "Capture", r.CaptureStatus);
        Line(sb, "Analysis", r.AnalysisStatus);
        Line(sb, "Plot", r.PlotStatus);
        // The raw and display counts are combined into one string, so this line always prints,
        // even as "0 / 0".
        Line(sb, "Response points (raw / display)",
            $"{r.RawResponsePoints.ToString(CultureInfo.InvariantCulture)} / {r.DisplayPlotPoints.ToString(CultureInfo.InvariantCulture)}");
        // A failed loopback passes null and so leaves the line out; no "FAIL" is printed.
        Line(sb, "Electrical loopback", r.ElectricalLoopbackPass ? "PASS" : null);
        // Untrusted takes precedence over trusted. For example, untrusted with reason "low
        // coherence" prints "UNTRUSTED — low coherence", and when neither flag is set the line is
        // left out.
        Line(sb, "Acoustic measurement", r.AcousticMeasurementUntrusted
            ? "UNTRUSTED" + (string.IsNullOrWhiteSpace(r.AcousticUntrustedReason) ? string.Empty : " — " + r.AcousticUntrustedReason)
            : r.AcousticMeasurementTrusted ? "Trusted" : null);
        Line(sb, "Signed correlation", r.SignedCorrelationDiagnostic);
        Line(sb, "Warning", r.DiagnosticCorrelationDiffWarning);
        Line(sb, "Failure stage", r.FailureStage);
        Line(sb, "Failure reason", r.FailureReason);
        Line(sb, "Exception", r.ExceptionSummary);

        // The free-text sections follow all the label lines in this fixed order, and each appears
        // only when its text is non-blank.
        Section(sb, "Advisor", r.AdvisorText);
        Section(sb, "Smart measure", r.SmartMeasureModeText);
        Section(sb, "TF / DSP diagnostics", r.TfDspDiagnosticsText);
        Section(sb, "Backend routing", r.BackendRoutingText);
        Section(sb, "Measurement readiness", r.MeasurementReadinessText);
        Section(sb, "Phase display", r.PhaseDisplayReportText);
        Section(sb, "Startup timing", r.MeasureStartupTimingText);
        Section(sb, "Analysis timing", r.AnalysisTimingLog);
        // TrimEnd removes the newline left by the last AppendLine, so the report ends on text.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Indented JSON with enums by name; NaN and infinities are written as named literals.</summary>
    public static string SerializeJson(MeasurementRunReport report) =>
        JsonSerializer.Serialize(report, JsonOptions);

    /// <summary>
    /// When both values are blank, null is returned and Line drops the row. Otherwise a null side
    /// shows "—"; for example, "-12.0" and null give "-12.0 / —".
    /// </summary>
    private static string? Pair(string? a, string? b) =>
        string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b) ? null : $"{a ?? "—"} / {b ?? "—"}";

    /// <summary>A blank value leaves the line out; a status is appended in brackets.</summary>
    private static void Line(StringBuilder sb, string label, string? value, string? status = null)
    {
        // A blank value drops the whole line, including any status meant to go with it.
        if (string.IsNullOrWhiteSpace(value))
            return;
        sb.Append(label).Append(": ").Append(value);
        if (!string.IsNullOrWhiteSpace(status))
            sb.Append(" [").Append(status).Append(']');
        sb.AppendLine();
    }

    /// <summary>
    /// Each section starts with a blank line and a "--- title ---" header, which separates it from
    /// the lines above.
    /// </summary>
    private static void Section(StringBuilder sb, string title, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        sb.AppendLine();
        sb.Append("--- ").Append(title).AppendLine(" ---");
        // Trailing whitespace is trimmed so the section's own final newline does not add an extra
        // blank line before the next section.
        sb.AppendLine(text.TrimEnd());
    }
}
