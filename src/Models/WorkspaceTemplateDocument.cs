namespace MineLix.Models;

/// <summary>
/// A saved workspace template (*.galbevel-template.json): analysis mode, signal, smoothing,
/// overlays, audio setup, devices and chart export size, without any measurement. Null or blank
/// fields leave the current value when the template is applied.
/// </summary>
public sealed class WorkspaceTemplateDocument
{
    public int SchemaVersion { get; set; } = 1;
    public string App { get; set; } = "MineLix";
    public string TemplateName { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    public string? MeasurementAnalysisMode { get; set; }
    public string? SelectedSignalType { get; set; }
    public string? SelectedSmoothing { get; set; }
    public bool ShowRawMeasuredOverlay { get; set; }
    public bool ShowSolverMeasuredOverlay { get; set; }
    public string? SelectedSampleRate { get; set; }
    public string? SelectedBuffer { get; set; }
    public int? SweepReferenceSelectionIndex { get; set; }
    public int? SweepMicInputChannelIndex { get; set; }
    public string? SelectedMicDeviceId { get; set; }
    public string? SelectedOutputDeviceId { get; set; }
    public int ChartExportWidth { get; set; }
    public int ChartExportHeight { get; set; }
    public bool ChartExportIncludeMetadata { get; set; } = true;
    public bool ChartExportIncludeBranding { get; set; } = true;
}
