/*
 * Exposes the export and workspace-template actions as bindable commands by forwarding each one to
 * the matching method on Workflow. The toolkit generates a command property per method, dropping
 * the Async suffix, so ExportCsvAsync becomes ExportCsvCommand.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Series = OxyPlot.Series.Series;
using MineLix.Services;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Task-returning methods become async commands that expose the running state of the awaited
    /// export.
    /// </summary>
    [RelayCommand] private async Task ExportCsvAsync() => await Workflow.ExportCsvAsync();
    [RelayCommand] private async Task ExportJsonAsync() => await Workflow.ExportJsonAsync();
    [RelayCommand] private async Task ExportHtmlReportAsync() => await Workflow.ExportHtmlReportAsync();
    /// <summary>
    /// Synchronous, so the generated command is a plain relay command.
    /// </summary>
    [RelayCommand] private void ExportChartPng() => Workflow.ExportChartPng();
    /// <summary>
    /// Returns Workflow's task directly instead of awaiting it.
    /// </summary>
    [RelayCommand] private Task SaveWorkspaceTemplateAsync() => Workflow.SaveWorkspaceTemplateAsync();
    [RelayCommand] private Task LoadWorkspaceTemplateAsync() => Workflow.LoadWorkspaceTemplateAsync();
}
