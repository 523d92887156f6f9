using System;
using System.IO;
using System.Text;
using OxyPlot;

namespace MineLix.Services.Reporting;

/// <summary>Export SVG snapshot of the Analysis OxyPlot model for HTML reports.</summary>
public static class GalbevelAnalysisPlotSvgExporter
{
    /// <summary>
    /// Returns null when there is no model or the export throws, so callers can treat null as "no
    /// plot section".
    /// </summary>
    public static string? TryExport(PlotModel? model, int width = 920, int height = 440)
    {
        if (model is null)
        {
            return null;
        }

        try
        {
            var exporter = new OxyPlot.SvgExporter
            {
                Width = width,
                Height = height
            };

            using var ms = new MemoryStream();
            exporter.Export(model, ms);
            // The exporter writes a byte-order mark, which GetString keeps as U+FEFF; it is dropped
            // so the declaration check below sees the text start.
            var raw = Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF');
            // Strips the XML declaration so the SVG can be placed inline inside an HTML body.
            if (raw.StartsWith("<?xml", StringComparison.Ordinal))
            {
                var idx = raw.IndexOf("?>", StringComparison.Ordinal);
                if (idx >= 0)
                {
                    raw = raw[(idx + 2)..].TrimStart();
                }
            }

            return raw;
        }
        catch
        {
            return null;
        }
    }
}
