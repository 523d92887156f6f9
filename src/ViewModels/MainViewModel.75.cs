using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    #region charts export (PNG + optional meta/diagnostics JSON)

    /// <summary>
    /// The generator turns each field into a public property that raises PropertyChanged. Bind to
    /// and assign that property, since writing the field directly skips the notification.
    /// </summary>
    [ObservableProperty] private int _chartExportHeightPx = 1200;
    [ObservableProperty] private bool _chartExportIncludeMetadata = true;
    [ObservableProperty] private bool _chartExportIncludeBranding = true;

    #endregion

    #region spectrogram & waterfall

    [ObservableProperty] private ImageSource? _spectrogramImage;
    [ObservableProperty] private string _spectrogramStatusLine;
    [ObservableProperty] private double _spectrogramSmoothing;
    /// <summary>
    /// The dB bounds are held as text, so any reader must parse them and cope with input that is
    /// not a number.
    /// </summary>
    [ObservableProperty] private string _spectrogramMinDb;
    [ObservableProperty] private string _spectrogramMaxDb;

    [ObservableProperty] private ImageSource? _waterfallImage;
    [ObservableProperty] private string _waterfallStatusLine;
    [ObservableProperty] private string _waterfallDecayNote;

    #endregion

    #region phase tools

    [ObservableProperty] private bool _phaseUnwrapEnabled;
    [ObservableProperty] private int _phaseSmoothingHalfWindow;

    /// <summary>
    /// Each plot has an Expanded twin because an OxyPlot PlotModel can be hosted by only one
    /// PlotView at a time, so the expanded view needs its own instance.
    /// </summary>
    [ObservableProperty] private PlotModel? _phaseToolsMagnitudePlot;
    [ObservableProperty] private PlotModel? _phaseToolsMagnitudePlotExpanded;
    [ObservableProperty] private PlotModel? _phaseToolsRelativeMagnitudePlot;
    [ObservableProperty] private PlotModel? _phaseToolsRelativeMagnitudePlotExpanded;
    [ObservableProperty] private PlotModel? _phaseToolsPhasePlot;
    [ObservableProperty] private PlotModel? _phaseToolsPhasePlotExpanded;
    [ObservableProperty] private PlotModel? _phaseToolsImpulsePlot;
    [ObservableProperty] private PlotModel? _phaseToolsImpulsePlotExpanded;

    [ObservableProperty] private string _phaseToolsWrapMode;
    [ObservableProperty] private string _phaseToolsSmoothingMode;
    [ObservableProperty] private bool _phaseToolsShowAlignmentHelper;
    [ObservableProperty] private string _phaseToolsImpulsePanelNote;
    [ObservableProperty] private bool _isPhaseToolsExpanded;
    [ObservableProperty] private int _selectedInspectorTabIndex;

    /// <summary>
    /// Change notification fires only when a new array is assigned; writing into the existing
    /// array's elements does not refresh bindings.
    /// </summary>
    [ObservableProperty] private double[]? _phaseToolsAcousticWaveProfile;
    [ObservableProperty] private double _phaseToolsAcousticWaveTailGlow;

    [ObservableProperty] private string _phaseStatusLine;
    [ObservableProperty] private string _phaseAlignmentHelperLine;
    [ObservableProperty] private string _phaseDelayCompareLine;

    #endregion
}
