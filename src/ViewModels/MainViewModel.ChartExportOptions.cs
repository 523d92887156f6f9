/*
 * Keeps bindable chart PNG export settings (pixel height, metadata and branding toggles) and the
 * phase tools expanded flag as generated change-notifying properties.
 */
using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    #region charts export (PNG + optional meta/diagnostics JSON)

    /// <summary>
    /// Starts at 1200 pixels; no range check is applied here.
    /// </summary>
    [ObservableProperty] private int _chartExportHeightPx = 1200;
    [ObservableProperty] private bool _chartExportIncludeMetadata = true;
    [ObservableProperty] private bool _chartExportIncludeBranding = true;

    #endregion

    #region phase tools

    /// <summary>
    /// Defaults to false, so phase tools start collapsed.
    /// </summary>
    [ObservableProperty] private bool _isPhaseToolsExpanded;

    #endregion
}
