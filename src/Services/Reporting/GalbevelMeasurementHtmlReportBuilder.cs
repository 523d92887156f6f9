/*
 * Builds one self-contained HTML page from a GalbevelMeasurementReportDocument. The page has a
 * head with the stylesheet inlined, a header with the session name and time, a key/value card of
 * mode and device details, a result summary card, an optional plot card, and a PEQ table or an
 * empty notice. Text values pass through Enc, which HTML-encodes them and turns null into an empty
 * string. The document and row classes are init-only carriers whose defaults let a caller fill
 * only what it knows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Net;

namespace MineLix.Services.Reporting;

/// <summary>Single-file HTML measurement report (embedded CSS, optional inline SVG plot).</summary>
public static class GalbevelMeasurementHtmlReportBuilder
{
    /// <summary>
    /// Inlined into the style element so the report needs no external file; the selectors match the
    /// class names BuildHtml writes, such as hero, card, kv, bands, block and plot.
    /// </summary>
    private const string HtmlReportCss =
        ":root { font-family: 'Segoe UI', system-ui, sans-serif; color: #e8eef8; background: #05070a; }\r\n" +
        "body { margin: 0; padding: 0 0 48px; }\r\n" +
        ".hero { background: linear-gradient(135deg, #0c1220 0%, #0a1628 100%); padding: 32px 28px 28px; border-bottom: 1px solid #2a3242; }\r\n" +
        ".brand { display: flex; align-items: baseline; gap: 12px; margin-bottom: 12px; }\r\n" +
        ".logo { font-weight: 800; letter-spacing: 0.12em; color: #5eb0ff; font-size: 14px; }\r\n" +
        ".product { font-size: 12px; color: #9aa7bd; text-transform: uppercase; letter-spacing: 0.06em; }\r\n" +
        "h1 { margin: 0; font-size: 26px; font-weight: 600; }\r\n" +
        ".meta { color: #8b97ad; margin: 8px 0 0; font-size: 13px; }\r\n" +
        "main { max-width: 960px; margin: 0 auto; padding: 24px 20px; display: flex; flex-direction: column; gap: 20px; }\r\n" +
        ".card { background: #0c1018; border: 1px solid #2a3242; border-radius: 12px; padding: 20px 22px; }\r\n" +
        "h2 { margin: 0 0 14px; font-size: 16px; color: #b8c8e8; font-weight: 600; letter-spacing: 0.02em; }\r\n" +
        "table.kv { width: 100%; border-collapse: collapse; font-size: 14px; }\r\n" +
        "table.kv th { text-align: left; width: 200px; color: #8b97ad; font-weight: 500; padding: 6px 12px 6px 0; vertical-align: top; }\r\n" +
        "table.kv td { padding: 6px 0; color: #e8eef8; }\r\n" +
        "table.bands { width: 100%; border-collapse: collapse; font-size: 13px; }\r\n" +
        "table.bands th, table.bands td { border-bottom: 1px solid #232b3a; padding: 8px 6px; text-align: left; }\r\n" +
        "table.bands thead th { color: #9aa7bd; font-weight: 600; font-size: 12px; text-transform: uppercase; }\r\n" +
        ".block { white-space: pre-wrap; line-height: 1.55; margin: 0; }\r\n" +
        ".muted { color: #8b97ad; font-size: 13px; line-height: 1.5; margin-top: 10px; }\r\n" +
        ".plot { overflow: auto; background: #080a0e; border-radius: 8px; padding: 8px; }\r\n" +
        ".plot svg { max-width: 100%; height: auto; display: block; }\r\n" +
        "footer { max-width: 960px; margin: 32px auto 0; padding: 0 20px; font-size: 12px; color: #6b7588; }";

    /// <summary>
    /// Every caller string goes through Enc except AnalysisPlotSvg, which is written as-is. That
    /// field must already be SVG markup that can sit inside a div, such as the output of
    /// GalbevelAnalysisPlotSvgExporter.TryExport.
    /// </summary>
    public static string BuildHtml(GalbevelMeasurementReportDocument doc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"vi\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\" />");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        // The prefix and session name are joined before encoding, so the whole title is escaped in
        // one pass.
        sb.AppendLine($"  <title>{Enc("Galbevel Auto EQ — " + doc.SessionName)}</title>");
        sb.AppendLine("  <style>");
        sb.AppendLine(HtmlReportCss);
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        sb.AppendLine("  <header class=\"hero\">");
        sb.AppendLine("    <div class=\"brand\">");
        sb.AppendLine("      <div class=\"logo\">GALBEVEL</div>");
        sb.AppendLine("      <div class=\"product\">Auto EQ Assistant · Measurement report</div>");
        sb.AppendLine("    </div>");
        sb.AppendLine($"    <h1>{Enc(doc.SessionName)}</h1>");
        // zzz appends the offset, e.g. +02:00; the document's default is DateTimeOffset.Now, so
        // unless a caller sets it the time is local.
        sb.AppendLine($"    <p class=\"meta\">{Enc(doc.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))}</p>");
        sb.AppendLine("  </header>");

        sb.AppendLine("  <main>");

        sb.AppendLine("    <section class=\"card\">");
        sb.AppendLine("      <h2>Dự án &amp; thiết bị</h2>");
        sb.AppendLine("      <table class=\"kv\">");

        // Local helper that appends one key/value row to the same builder; both cells are encoded,
        // and a blank or whitespace value is shown as an em dash.
        void Row(string label, string value)
        {
            sb.AppendLine("        <tr>");
            sb.AppendLine($"          <th>{Enc(label)}</th>");
            sb.AppendLine($"          <td>{Enc(string.IsNullOrWhiteSpace(value) ? "—" : value)}</td>");
            sb.AppendLine("        </tr>");
        }

        // Null notes become empty and so appear as the dash.
        Row("Ghi chú / khách hàng", doc.ProjectOrCustomerNotes ?? string.Empty);
        Row("Chế độ đo", doc.MeasurementModeDisplay);
        Row("Loại tín hiệu", doc.SignalType);
        Row("Input", doc.InputDevice);
        Row("Output", doc.OutputDevice);
        Row("Sample rate (UI)", doc.SampleRateDisplay);
        Row("Ref sweep", doc.SweepReferenceSummary);

        sb.AppendLine("      </table>");
        sb.AppendLine("    </section>");

        sb.AppendLine("    <section class=\"card\">");
        sb.AppendLine("      <h2>Tóm tắt kết quả</h2>");
        // The block class uses pre-wrap, so line breaks inside ResultSummary show on the page.
        sb.AppendLine($"      <p class=\"block\">{Enc(doc.ResultSummary)}</p>");
        sb.AppendLine($"      <p class=\"muted\">{Enc(doc.MeasurementQualityNote)}</p>");
        sb.AppendLine("    </section>");

        // A null or blank SVG, e.g. when TryExport returned null, drops the whole plot card rather
        // than leaving an empty frame.
        if (!string.IsNullOrWhiteSpace(doc.AnalysisPlotSvg))
        {
            sb.AppendLine("    <section class=\"card\">");
            sb.AppendLine("      <h2>Đồ thị Analysis</h2>");
            sb.AppendLine("      <div class=\"plot\">");
            sb.AppendLine(doc.AnalysisPlotSvg!);
            sb.AppendLine("      </div>");
            sb.AppendLine("      <p class=\"muted\">Đồ thị xuất từ màn hình Analysis (magnitude / coherence trên cùng plot nếu bật).</p>");
            sb.AppendLine("    </section>");
        }

        sb.AppendLine("    <section class=\"card\">");
        sb.AppendLine("      <h2>EQ đề xuất (PEQ)</h2>");
        // An empty band list shows a notice instead of a table with only a header.
        if (doc.SuggestedEqBands.Count == 0)
        {
            sb.AppendLine("      <p class=\"muted\">Chưa có băng PEQ trong phiên này.</p>");
        }
        else
        {
            sb.AppendLine("      <table class=\"bands\">");
            sb.AppendLine("        <thead><tr><th>#</th><th>Loại</th><th>Hz</th><th>dB</th><th>Q</th><th>On</th><th>Ghi chú</th></tr></thead>");
            sb.AppendLine("        <tbody>");
            foreach (var row in doc.SuggestedEqBands)
            {
                sb.AppendLine("        <tr>");
                // The band number is an int and needs no encoding; numeric cells use invariant
                // culture with up to two decimals, e.g. 1000.0 → 1000, 2.456 → 2.46, -3.5 → -3.5.
                sb.AppendLine($"          <td>{row.Band}</td>");
                sb.AppendLine($"          <td>{Enc(row.Type)}</td>");
                sb.AppendLine($"          <td>{row.FrequencyHz.ToString("0.##", CultureInfo.InvariantCulture)}</td>");
                sb.AppendLine($"          <td>{row.GainDb.ToString("0.##", CultureInfo.InvariantCulture)}</td>");
                sb.AppendLine($"          <td>{row.Q.ToString("0.##", CultureInfo.InvariantCulture)}</td>");
                // Enabled bands show a check mark, others an em dash.
                sb.AppendLine($"          <td>{(row.Enabled ? "✓" : "—")}</td>");
                sb.AppendLine($"          <td>{Enc(row.Note)}</td>");
                sb.AppendLine("        </tr>");
            }

            sb.AppendLine("        </tbody>");
            sb.AppendLine("      </table>");
        }

        sb.AppendLine("    </section>");
        sb.AppendLine("  </main>");

        sb.AppendLine("  <footer>");
        sb.AppendLine("    <p>MineLix — professional measurement workflow. Báo cáo chỉ mang tính chẩn đoán kỹ thuật.</p>");
        sb.AppendLine("  </footer>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// WebUtility.HtmlEncode escapes &lt;, &gt;, &amp; and quotes, so text fields cannot open tags
    /// in the page.
    /// </summary>
    private static string Enc(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}

/// <summary>
/// Input to BuildHtml; most text fields default to an em dash, and GeneratedAtUtc defaults to the
/// time the object is created.
/// </summary>
public sealed class GalbevelMeasurementReportDocument
{
    /// <summary>
    /// The empty default gives an empty heading and a title ending in the dash separator, since
    /// these do not go through Row.
    /// </summary>
    public string SessionName { get; init; } = string.Empty;

    public DateTimeOffset GeneratedAtUtc { get; init; } = DateTimeOffset.Now;

    public string? ProjectOrCustomerNotes { get; init; }

    public string MeasurementModeDisplay { get; init; } = "—";

    public string SignalType { get; init; } = "—";

    public string InputDevice { get; init; } = "—";

    public string OutputDevice { get; init; } = "—";

    public string SampleRateDisplay { get; init; } = "—";

    public string SweepReferenceSummary { get; init; } = "—";

    public string ResultSummary { get; init; } = "—";

    public string MeasurementQualityNote { get; init; } = "—";

    /// <summary>
    /// Raw SVG markup; null leaves the plot card out.
    /// </summary>
    public string? AnalysisPlotSvg { get; init; }

    /// <summary>
    /// Defaults to an empty array, so the Count check in BuildHtml works when a caller sets no
    /// bands.
    /// </summary>
    public IReadOnlyList<GalbevelMeasurementReportPeqRow> SuggestedEqBands { get; init; } =
        Array.Empty<GalbevelMeasurementReportPeqRow>();
}

/// <summary>
/// One PEQ table row; Type defaults to PEQ and Note to an empty string.
/// </summary>
public sealed class GalbevelMeasurementReportPeqRow
{
    public int Band { get; init; }

    public string Type { get; init; } = "PEQ";

    public double FrequencyHz { get; init; }

    public double GainDb { get; init; }

    public double Q { get; init; }

    public bool Enabled { get; init; }

    public string Note { get; init; } = string.Empty;
}
