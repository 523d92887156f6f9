/*
 * Writes startup diagnostics. The build line records the version, a fixed build label and the
 * executable path. The layout lines record whether the right info panels are shown and how wide
 * the chart sidebar is, with the width found by a depth-first search of the visual tree, so a
 * measured value exists only after layout.
 */
using System.Reflection;
using System.Windows;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Ui;

/// <summary>
/// Startup logging for build identity and right measurement panel bindings.
/// C# service: no provider/driver DLL integration.
/// </summary>
public static class StartupLayoutDiagnosticHelper
{
    /// <summary>Bump when investigating right-panel layout build issues.</summary>
    public const string BuildDateLabel = "2026-07-03";

    public static void LogBuildInfo()
    {
        // Environment.ProcessPath can be null, so the executing assembly's location is the
        // fallback.
        var exePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
        var version = Update.UpdateSettings.ResolveCurrentVersion();
        DiagnosticLog.AppBuild($"version={version} buildDate={BuildDateLabel} exePath={exePath}");
    }

    public static void LogRightPanelLayout(Window window, MainViewModel viewModel)
    {
        if (viewModel == null)
            return;

        var visible = viewModel.ShowOperatorChartRightInfoPanels;
        var columnWidth = viewModel.ChartRightInfoColumnWidth.Value;
        var actualWidth = TryMeasureChartRightSidebarActualWidth(window);
        // A zero measurement (no sidebar found, not yet laid out, or an exception) falls back to
        // the bound column width. Both values print with no decimals, so 287.6 becomes 288.
        var actualText = actualWidth > 0 ? actualWidth.ToString("F0") : columnWidth.ToString("F0");

        DiagnosticLog.UiLayout(
            $"rightPanelVisible={visible.ToString().ToLowerInvariant()} rightPanelActualWidth={actualText}");

        // measurementVisible is written as a literal true, and rtaControlVisible repeats the panel
        // flag.
        DiagnosticLog.UiLayout(
            $"measurementVisible=true rtaControlVisible={visible.ToString().ToLowerInvariant()}");
    }

    private static double TryMeasureChartRightSidebarActualWidth(Window window)
    {
        try
        {
            return FindVisualChild<Views.SafeShell.ChartRightSidebarPanel>(window)?.ActualWidth ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Pre-order depth-first search: each child is tested before its own subtree, so the first
    /// match in child order is returned, or null if there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T matched)
                return matched;
            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }
}
