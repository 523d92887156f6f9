/*
 * Turns a REF/MIC spectrum diagnostic and its analysis into log lines tagged [REFMIC-SPECTRUM]. It
 * writes three header lines (run, routing, verdict) followed by one line per row, in Rows order.
 * Numbers use the invariant culture so the decimal separator stays '.' in any locale.
 */
using System.Collections.Generic;
using System.Globalization;
using MineLix.Models.Diagnostics;

namespace MineLix.Services.Diagnostics;

public static class RefMicSpectrumLogFormatter
{
    public static IReadOnlyList<string> BuildLogLines(
        SweepRefMicSpectrumDiagnostic diagnostic,
        RefMicSpectrumAnalyzer.Result analysis)
    {
        var lines = new List<string>();
        lines.Add(
            $"[REFMIC-SPECTRUM] runId={diagnostic.RunId} mode={diagnostic.Mode ?? "—"} " +
            $"delayMs={diagnostic.DelayMs.ToString("0.###", CultureInfo.InvariantCulture)}");
        lines.Add($"[REFMIC-SPECTRUM] routing=\"{Escape(diagnostic.RoutingText)}\"");
        lines.Add($"[REFMIC-SPECTRUM] verdict={RefMicSpectrumAnalyzer.FormatVerdictTag(analysis.Verdict)} " +
                  $"reason=\"{Escape(analysis.Reason)}\"");

        foreach (var row in diagnostic.Rows)
        {
            lines.Add(
                $"[REFMIC-SPECTRUM] f={row.FrequencyHz.ToString("0.##", CultureInfo.InvariantCulture)} " +
                $"ref={FormatDb(row.RefMagnitudeDb)} mic={FormatDb(row.MicMagnitudeDb)} " +
                $"tf={FormatDb(row.TransferMagnitudeDb)} coh={FormatCoh(row.Coherence)}");
        }

        return lines;
    }

    private static string FormatDb(double? db)
    {
        // Null, NaN and infinite values all print as nan; otherwise one decimal is kept, so -12.34
        // prints as -12.3.
        if (db is not { } v || !double.IsFinite(v))
            return "nan";
        return v.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static string FormatCoh(double? coh)
    {
        if (coh is not { } v || !double.IsFinite(v))
            return "nan";
        return v.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the quoted routing and reason values delimited by turning backslashes into '/' and
    /// double quotes into single quotes; null or empty text prints as an empty quoted value.
    /// </summary>
    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return value.Replace('\\', '/').Replace('"', '\'');
    }
}
