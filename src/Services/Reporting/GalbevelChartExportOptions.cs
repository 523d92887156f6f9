/*
 * Init-only settings read by GalbevelChartImageExporter.ExportPng; the size defaults give a
 * 3200×1800 image.
 */
namespace MineLix.Services.Reporting;

/// <summary>Options for a branded PNG export intended for reports.</summary>
public sealed class GalbevelChartExportOptions
{
    public int WidthPx { get; init; } = 3200;

    public int HeightPx { get; init; } = 1800;

    public bool IncludeMetadata { get; init; } = true;

    public bool IncludeBranding { get; init; } = true;

    public string SessionName { get; init; } = "Session";

    public string ModeDisplay { get; init; } = "-";

    public string SignalType { get; init; } = "-";

    /// <summary>
    /// ExportPng cannot resolve the empty default, so callers must set a path.
    /// </summary>
    public string OutputPath { get; init; } = string.Empty;
}
