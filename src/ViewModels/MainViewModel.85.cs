using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Controls;
using MineLix.Dsp;
using MineLix.Models;
using MineLix.Services;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The toolkit generates a public property from each field, and bindings use that generated
    /// name rather than the field.
    /// </summary>
    [ObservableProperty]
    private string operatorDelayStatusLine = string.Empty;

    [ObservableProperty]
    private string operatorFirSummaryLine = string.Empty;

    [ObservableProperty]
    private string operatorFirOutcomeLine = string.Empty;

    [ObservableProperty]
    private bool operatorRegionUnstableWarning;

    [ObservableProperty]
    private bool isOperatorInspectorDrawerOpen;

    /// <summary>
    /// Changing the mode also raises change notifications for the five dependent properties listed,
    /// so the selectors, the play button, the status line and the chart label refresh together. A
    /// new property derived from the mode needs its own attribute here, or it will show stale
    /// values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOperatorMeasurementModeSelector))]
    [NotifyPropertyChangedFor(nameof(ShowOperatorLegacySignalTypeSelector))]
    [NotifyPropertyChangedFor(nameof(ShowOperatorPinkRtaPlayButton))]
    [NotifyPropertyChangedFor(nameof(OperatorMeasurementModeStatusLine))]
    [NotifyPropertyChangedFor(nameof(OperatorChartSourceLabel))]
    private OperatorMeasurementMode selectedOperatorMeasurementMode = OperatorMeasurementMode.ImportSweep;

    [ObservableProperty]
    private bool isAdvancedSetupOpen;

    /// <summary>
    /// Each check starts as Pending with an em dash as its value, so the screen shows an unfinished
    /// state until a result is written. Kind and value are separate fields and should be updated as
    /// a pair.
    /// </summary>
    [ObservableProperty]
    private OperatorStatusKind operatorDeviceStatusKind = OperatorStatusKind.Pending;

    [ObservableProperty]
    private string operatorDeviceStatusValue = "—";

    [ObservableProperty]
    private OperatorStatusKind operatorRoutingStatusKind = OperatorStatusKind.Pending;

    [ObservableProperty]
    private string operatorRoutingStatusValue = "—";

    [ObservableProperty]
    private OperatorStatusKind operatorLevelsStatusKind = OperatorStatusKind.Pending;

    [ObservableProperty]
    private string operatorLevelsStatusValue = "—";

    [ObservableProperty]
    private string operatorLoopbackDelayLine = string.Empty;

    [ObservableProperty]
    private string operatorPolarityLine = string.Empty;

    [ObservableProperty]
    private OperatorStatusKind operatorPolarityStatusKind = OperatorStatusKind.Pending;

    /// <summary>
    /// Starts true, so I/O setup is requested until something clears it.
    /// </summary>
    [ObservableProperty]
    private bool operatorNeedsIoSetup = true;

    [ObservableProperty]
    private int operatorExportFormatIndex;

    [ObservableProperty]
    private string operatorChartOverlayStatus = string.Empty;

    [ObservableProperty]
    private bool isOperatorSmartFirGuideOpen;

    [ObservableProperty]
    private int wasapiOutputChannelIndex;

    [ObservableProperty]
    private int wasapiRefInputChannelIndex;

    [ObservableProperty]
    private int wasapiReferenceOutputChannelIndex;

    [ObservableProperty]
    private bool showPerformanceHud;

    /// <summary>
    /// The placeholder texts and white brushes remain until performance figures are first written.
    /// </summary>
    [ObservableProperty]
    private string performanceHudCpuText = "CPU --";

    [ObservableProperty]
    private System.Windows.Media.Brush performanceHudCpuBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);

    [ObservableProperty]
    private string performanceHudDspText = "DSP --";

    [ObservableProperty]
    private System.Windows.Media.Brush performanceHudDspBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);

    [ObservableProperty]
    private string performanceHudFpsText = "FPS --";

    [ObservableProperty]
    private System.Windows.Media.Brush performanceHudFpsBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
}
