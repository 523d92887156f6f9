/*
 * Holds bindable state on the main view model for the sweep-delay instruction overlay, the
 * delay-baseline inputs and several view toggles. Each private field marked ObservableProperty
 * gets a generated public property that raises change notification, so the view binds to those
 * properties. Setting the field directly skips that notification. This part only declares defaults
 * and has no logic of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Starts false, so the overlay stays hidden until something sets the generated
    /// IsAnalyzerSweepDelayOverlayVisible property.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isAnalyzerSweepDelayOverlayVisible;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _analyzerSweepDelayOverlayTitle = "PLAY TEST SIGNAL";
    /// <summary>
    /// The overlay text fields start with default instructions and can be replaced at runtime
    /// through their generated properties.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _analyzerSweepDelayOverlayPrimary =
        "Keep pressing Play until the primary Analyzer sweep actually starts. Press Stop when the Analyzer takes its first displayed measurement.";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _analyzerSweepDelayOverlayDetail =
        "The first Analyzer sweep may wait on the second Analyzer sweep and can operate on a "
        + "larger internal delay until its first Stop. Galbevel waits for that first displayed measurement, then "
        + "automatically switches to Delay Baseline mode and measures the second sweep's post-stop output baseline.";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _analyzerSweepDelayOverlayLine2 = "Baseline-only zero assumptions do not replace the measured first-end transition baseline.";
    /// <summary>
    /// Sets the status style shown with Line2; it starts as WaitingSoft.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private OperatorStatusKind _analyzerSweepDelayOverlayLine2StatusKind = OperatorStatusKind.WaitingSoft;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _analyzerSweepDelayOverlayLine3 =
        "Internal Delay Baseline mode does not need a playback tone, so the speaker may remain silent while Galbevel "
        + "captures the response that continues after Stop. Galbevel may still preload the normal short test "
        + "tone before the measured delay-recovery interval. If the tone remains active, avoid unintended WASAPI Loopback or "
        + "Spectralyzer/Analyzer feedback feeding Galbevel as if it were live playback.";
    /// <summary>
    /// Starts empty, so a label bound to it shows nothing until a status is assigned.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _delayBaselineStatusLine = "";
    /// <summary>
    /// Stored as the raw string the user edits, with "0.04" as the starting text rather than a
    /// parsed number.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _delayBaselineKnownDistanceInput = "0.04";
    /// <summary>
    /// Both comparison flags start false, so those views are off by default.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSmaartCompareViewEnabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSweepComparisonModeEnabled;
    /// <summary>
    /// The three expansion flags start true, so their panels open expanded.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isMeasurementSetupExpanded = true;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isEqControlPanelExpanded = true;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isWorkspaceDashboardExpanded = true;
}
