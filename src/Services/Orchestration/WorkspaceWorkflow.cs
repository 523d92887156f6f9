/*
 * Works through a single reference to the main view model: it pulls content from it (PEQ builders,
 * report document, template document) and pushes results back into its status message and toast.
 * All text exports share one path: a save dialog suggesting the session's safe stem plus a suffix,
 * a UTF-8 write without byte-order mark, then a success or failure report. Chart PNG and template
 * save follow the same dialog-then-try shape. Template load reads, then validates with the parser,
 * then applies. Cancelling any dialog returns with no status or toast.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services.Diagnostics;
using MineLix.Services.Reporting;
using MineLix.ViewModels;

namespace MineLix.Services.Orchestration;

/// <summary>
/// File workflows behind the main view model's export and workspace-template commands: PEQ CSV
/// and JSON, the HTML measurement report, the branded chart PNG, and saving or loading a
/// workspace template. Each asks for a path, writes or reads the file and reports the outcome
/// through the view model's status line and toast.
/// </summary>
public sealed class WorkspaceWorkflow
{
    /// <summary>
    /// Taken from WorkspaceTemplateJson so the dialog filters and suggested names use the same
    /// extension as the template serializer.
    /// </summary>
    private const string TemplateExtension = WorkspaceTemplateJson.TemplateExtension;

    /// <summary>
    /// Passing Encoding.UTF8 instead would prefix each exported file with a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly MainViewModel _owner;

    public WorkspaceWorkflow(MainViewModel owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// The content builders are lambdas, so nothing is built until the user confirms the dialog;
    /// with a stem of "Room" the suggested name is "Room_peq.csv".
    /// </summary>
    public Task ExportCsvAsync() =>
        ExportTextAsync("CSV (*.csv)|*.csv", ".csv", "_peq.csv", () => ExportCoordinator.BuildExportCsv(_owner), "PEQ CSV");

    public Task ExportJsonAsync() =>
        ExportTextAsync("JSON (*.json)|*.json", ".json", "_peq.json", () => ExportCoordinator.BuildExportJson(_owner), "PEQ JSON");

    /// <summary>
    /// The report document is built from the view model's state at the moment the dialog is
    /// confirmed, not when the command starts.
    /// </summary>
    public Task ExportHtmlReportAsync() =>
        ExportTextAsync("HTML report (*.html)|*.html", ".html", "_report.html",
            () => GalbevelMeasurementHtmlReportBuilder.BuildHtml(_owner.BuildMeasurementReportDocument()), "HTML report");

    /// <summary>Renders the analysis chart with header and footer into a PNG of the chosen export size.</summary>
    public void ExportChartPng()
    {
        // Without a chart the user only gets a toast; no dialog opens.
        if (_owner.AnalysisPlot is not { } plot)
        {
            _owner.PushToast("Chưa có biểu đồ để xuất.");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = ExportCoordinator.SafeExportFileStem(_owner.SessionName) + "_chart.png",
        };
        // ShowDialog returns a nullable bool, so both false and null count as a cancel.
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // Every option is read from the view model now; a missing mode or signal type shows as
            // "-".
            GalbevelChartImageExporter.ExportPng(plot, new GalbevelChartExportOptions
            {
                WidthPx = _owner.ChartExportWidthPx,
                HeightPx = _owner.ChartExportHeightPx,
                IncludeMetadata = _owner.ChartExportIncludeMetadata,
                IncludeBranding = _owner.ChartExportIncludeBranding,
                SessionName = _owner.SessionName,
                ModeDisplay = _owner.SelectedAnalysisModeItem?.DisplayName ?? "-",
                SignalType = _owner.SelectedSignalType ?? "-",
                OutputPath = dlg.FileName,
            });
            ReportWritten("Chart PNG", dlg.FileName);
        }
        catch (Exception ex)
        {
            ReportFailure("Chart PNG", dlg.FileName, ex);
        }
    }

    public async Task SaveWorkspaceTemplateAsync()
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Workspace template (*" + TemplateExtension + ")|*" + TemplateExtension,
            DefaultExt = TemplateExtension,
            AddExtension = true,
            FileName = ExportCoordinator.SafeExportFileStem(_owner.SessionName) + TemplateExtension,
        };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // Serialising inside the try means a serialization error is reported the same way as a
            // failed write.
            var json = WorkspaceTemplateJson.Serialize(_owner.BuildWorkspaceTemplateDocument());
            // ConfigureAwait(true) resumes on the captured UI context, so the report can set view
            // model properties.
            await File.WriteAllTextAsync(dlg.FileName, json, Utf8NoBom).ConfigureAwait(true);
            ReportWritten("Workspace template", dlg.FileName);
        }
        catch (Exception ex)
        {
            ReportFailure("Workspace template", dlg.FileName, ex);
        }
    }

    public async Task LoadWorkspaceTemplateAsync()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Workspace template (*" + TemplateExtension + ")|*" + TemplateExtension + "|JSON (*.json)|*.json",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true)
            return;

        // Declared outside the try so read errors and parse errors are reported through different
        // paths.
        string json;
        try
        {
            json = await File.ReadAllTextAsync(dlg.FileName).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ReportFailure("Workspace template", dlg.FileName, ex);
            return;
        }

        // A parse failure is logged with the parser's reason and shown in the status line, but
        // does not go through ReportFailure.
        if (!WorkspaceTemplateJson.TryParse(json, out var doc, out var error))
        {
            DiagnosticLog.Export($"workspace template rejected file={Path.GetFileName(dlg.FileName)} reason={error}");
            _owner.StatusMessage = "Không mở được template: " + error;
            _owner.PushToast("Template không hợp lệ.");
            return;
        }

        // TryParse succeeded, so the document is treated as non-null.
        _owner.ApplyWorkspaceTemplate(doc!);
        _owner.StatusMessage = "Đã áp dụng template: " + Path.GetFileName(dlg.FileName);
        _owner.PushToast("Đã áp dụng workspace template.");
        DiagnosticLog.Export("workspace template applied → " + Path.GetFileName(dlg.FileName));
    }

    /// <summary>
    /// Shared by the CSV, JSON and HTML exports; only the filter, extension, suffix, builder and
    /// label differ.
    /// </summary>
    private async Task ExportTextAsync(string filter, string defaultExt, string fileSuffix, Func<string> buildContent, string kind)
    {
        var dlg = new SaveFileDialog
        {
            Filter = filter,
            DefaultExt = defaultExt,
            AddExtension = true,
            FileName = ExportCoordinator.SafeExportFileStem(_owner.SessionName) + fileSuffix,
        };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // buildContent runs inside the try, so an exception while building the text is
            // reported as a failure of that export.
            await File.WriteAllTextAsync(dlg.FileName, buildContent(), Utf8NoBom).ConfigureAwait(true);
            ReportWritten(kind, dlg.FileName);
        }
        catch (Exception ex)
        {
            ReportFailure(kind, dlg.FileName, ex);
        }
    }

    /// <summary>
    /// The log receives the full path; the status line and toast show only the file name.
    /// </summary>
    private void ReportWritten(string kind, string path)
    {
        ExportCoordinator.LogFileWritten(kind, path);
        _owner.StatusMessage = "Exported: " + Path.GetFileName(path);
        _owner.PushToast(kind + " đã lưu: " + Path.GetFileName(path));
    }

    /// <summary>
    /// The status line carries the exception message, while the toast names only the export kind.
    /// </summary>
    private void ReportFailure(string kind, string path, Exception ex)
    {
        DiagnosticLog.Export($"{kind} failed file={Path.GetFileName(path)} error={ex.Message}");
        _owner.StatusMessage = $"Không ghi được {kind}: {ex.Message}";
        _owner.PushToast($"Không ghi được {kind}.");
    }
}
