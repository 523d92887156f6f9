/*
 * Holds fixed operator copy about correlation thresholds and delay units, and assembles two
 * multi-line report sections with StringBuilder. Several constants are reused inside the report
 * sections, so editing one changes both the tooltip and the report. Every number here is display
 * text only; no threshold is checked in this class, so the figures must be kept in step with the
 * thresholds used elsewhere by hand.
 */
using System.Globalization;
using System.Text;

namespace MineLix.Services.Ui;

/// <summary>
/// Shared operator-facing copy for correlation thresholds and delay types (v1.79.7.2).
/// </summary>
public static class MeasurementOperatorGuideText
{
    /// <summary>
    /// First line of the threshold report section built below.
    /// </summary>
    public const string CorrelationThresholdSectionHeader = "--- Correlation thresholds (|r|) ---";
    public const string DelayTypesSectionHeader = "--- Delay types (milliseconds, not samples) ---";

    public const string CorrelationPlotVsOfficialNote =
        "Correlation sufficient to plot does not imply Official FIR export is allowed.";

    /// <summary>
    /// Also emitted at the end of the threshold report, after the rows.
    /// </summary>
    public const string CorrelationWarningBandNote =
        "|r| 0.55–0.69: measurement can complete with warning — Insert Delay blocked; not Official FIR.";

    public const string DelayInsertTooltipSuffix =
        "Delay is in milliseconds (ms), not sample indices. Large values (100–2100 ms) are DALVEVO OUT / DSP path delay; acoustic speaker delay is usually 1–50 ms.";

    public const string LoopbackDelayTooltip =
        "Loopback / measured delay in ms. DALVEVO OUT / DSP path: often 100–2100 ms (electronic routing, not speaker distance). " +
        "Acoustic speaker: typically 1–50 ms (e.g. 6.36 ms ≈ 2.18 m). Values are milliseconds — internal alignment uses samples separately.";

    public const string FindInsertDelayTooltip =
        "Find delay from captured REF↔MIC IR, then insert for phase display. Delay is in milliseconds (ms), not sample indices. " +
        "Large values (100–2100 ms) are DALVEVO OUT / DSP path delay; acoustic speaker delay is usually 1–50 ms.";

    /// <summary>
    /// Summarises the same thresholds as the report rows; change both together.
    /// </summary>
    public const string CorrelationThresholdShortTooltip =
        "|r| 0.55: acoustic display / polarity min · 0.70: Insert Delay / FIR workflow · 0.75: trusted TF/DSP · 0.90: high trust. " +
        "Official FIR still requires Verify After.";

    public const string DelayTypesShortGuide =
        "Delay values are in ms (not samples). DALVEVO OUT/DSP path: 100–2100 ms (electronic routing). " +
        "Acoustic speaker: typically 1–50 ms (e.g. 6.36 ms ≈ 2.18 m).";

    /// <summary>
    /// Rows appear in call order, not sorted, so 0.70 shows twice: once for the Insert Delay
    /// workflow and once for the FIR measurement gate.
    /// </summary>
    public static string FormatCorrelationThresholdReportSection()
    {
        var sb = new StringBuilder();
        sb.AppendLine(CorrelationThresholdSectionHeader);
        sb.AppendLine("Values use |corr| for delay strength / trust. Signed correlation is diagnostic only.");
        sb.AppendLine();
        // A null second line leaves the row with one bullet, as in the 0.75, 0.70 gate and 0.90
        // rows.
        AppendThresholdRow(sb, 0.55d, "Acoustic display / polarity detection minimum",
            "Measurement may complete; chart and polarity detection if IR is sufficient.",
            "Not sufficient for Official FIR.");
        AppendThresholdRow(sb, 0.70d, "Insert Delay / FIR workflow minimum",
            "Apply measured delay and continue Fine Phase / Auto FIR when other guards pass.",
            "Official FIR still requires full gate and Verify After.");
        AppendThresholdRow(sb, 0.75d, "Stronger trusted delay for TF / DSP",
            "Smart Lock, hold-last-good replacement, high-confidence delay state.", null);
        AppendThresholdRow(sb, 0.70d, "FIR measurement gate minimum",
            "Below this: FIR gate Fail (per DSP-path guards).", null);
        AppendThresholdRow(sb, 0.90d, "High trust", "Very stable measurement state.", null);
        sb.AppendLine();
        sb.AppendLine(CorrelationWarningBandNote);
        sb.AppendLine(CorrelationPlotVsOfficialNote);
        sb.AppendLine("Official FIR export still requires Verify After and all export guards.");
        // TrimEnd removes the trailing newline left by the last AppendLine, so callers can join
        // sections without doubled blank lines.
        return sb.ToString().TrimEnd();
    }

    public static string FormatDelayTypesReportSection()
    {
        var sb = new StringBuilder();
        sb.AppendLine(DelayTypesSectionHeader);
        sb.AppendLine();
        sb.AppendLine("A. DALVEVO OUT / DSP path delay");
        // The "0" format prints 2100d as "2100", using the invariant culture.
        sb.AppendLine(CultureInfo.InvariantCulture, $"  • Search range: 100–{2100d:0} ms (external TF / DSP path validation).");
        sb.AppendLine("  • Includes DSP OUT buffer, routing latency, and electronic path.");
        // Worked figure: 0.5 s × 343 m/s ≈ 171.5 m, shown as 171 m.
        sb.AppendLine("  • NOT real speaker-to-mic distance (500 ms ≠ mic 171 m from speaker).");
        sb.AppendLine();
        sb.AppendLine("B. Acoustic speaker delay");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  • Typical range: 1–{50d:0} ms (room measurement after compensation).");
        // 6.36 ms × 343 m/s = 0.00636 × 343 ≈ 2.18 m.
        sb.AppendLine("  • Example: 6.36 ms ≈ 2.18 m air path (@ 343 m/s).");
        sb.AppendLine("  • Use baseline calibration to separate system latency from air path.");
        sb.AppendLine();
        sb.AppendLine("All operator-facing delay values are in milliseconds (ms). Sample-index alignment is internal.");
        return sb.ToString().TrimEnd();
    }

    public static string FormatDspPathDelayNote() =>
        "DALVEVO OUT / DSP path delay (100–2100 ms): electronic routing/latency — not acoustic speaker distance.";

    public static string FormatAcousticSpeakerDelayNote() =>
        "Acoustic speaker delay (typically 1–50 ms): air path + room; example 6.36 ms ≈ 2.18 m.";

    /// <summary>
    /// The threshold uses "0.00", so 0.9 prints as "0.90". A blank or null line2 is skipped, and
    /// each row ends with a blank line.
    /// </summary>
    private static void AppendThresholdRow(StringBuilder sb, double threshold, string title, string line1, string? line2)
    {
        sb.AppendLine(CultureInfo.InvariantCulture, $"{threshold:0.00} — {title}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  • {line1}");
        if (!string.IsNullOrWhiteSpace(line2))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"  • {line2}");
        }
        sb.AppendLine();
    }
}
