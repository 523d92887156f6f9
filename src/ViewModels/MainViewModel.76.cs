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
using MineLix.Infrastructure;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Each ObservableProperty field generates a public property named from the field without its
    /// underscore, with the first letter capitalised (IsAnalyzerSweepDelayOverlayVisible here), and
    /// that property raises PropertyChanged. Bindings use the generated name, so renaming a field
    /// renames what the view binds to.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isAnalyzerSweepDelayOverlayVisible;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _analyzerSweepDelayOverlayTitle = "PLAY TEST SIGNAL";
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
    /// Starts as WaitingSoft so the preset Line2 text has a status kind before any baseline result
    /// arrives.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private OperatorStatusKind _analyzerSweepDelayOverlayLine2StatusKind = OperatorStatusKind.WaitingSoft;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _analyzerSweepDelayOverlayLine3 =
        "Internal Delay Baseline mode does not need a playback tone, so the speaker may remain silent while Galbevel "
        + "captures the response that continues after Stop. Galbevel may still preload the normal short test "
        + "tone before the measured delay-recovery interval. If the tone remains active, avoid unintended WASAPI Loopback or "
        + "Spectralyzer/Analyzer feedback feeding Galbevel as if it were live playback.";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _phasePreviewLine = "No measurement yet";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _delayBaselineStatusLine = "";
    /// <summary>
    /// Held as the raw entered text rather than a number, so a blank or partly typed entry can be
    /// stored.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _delayBaselineKnownDistanceInput = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _sweepReferenceSelectionIndex;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _sweepMicInputChannelIndex;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _selectedSweepDisplaySmoothing = "None";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSweepDisplayMicCalibrationEnabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _selectedSweepDisplayComparisonMode = "Coherent Difference";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSmaartCompareViewEnabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSweepComparisonModeEnabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _showSweepPhase = true;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _selectedSweepMagnitudePhaseDisplayMode = SweepMagnitudePhaseDisplayModes.Correlated;
    /// <summary>
    /// These panels start expanded.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isMeasurementSetupExpanded = true;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isEqControlPanelExpanded = true;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isWorkspaceDashboardExpanded = true;

    /// <summary>
    /// Shown until a level is measured. It pairs with RefMeterNormalized starting at 0, so text and
    /// bar both read as silent.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _refLevelDbText = "-∞ dB";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _micLevelDbText = "-∞ dB";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _micPeakHoldText = "Mic peak -∞ dB";

    /// <summary>
    /// Defaults to 0, the empty bar, matching the "-∞ dB" text.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _refMeterNormalized;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _micMeterNormalized;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private LiveSignalBand _refLiveBand = LiveSignalBand.Unknown;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private LiveSignalBand _micLiveBand = LiveSignalBand.Unknown;

    /// <summary>
    /// Starts from the same Unknown band as RefLiveBand so the label and band agree before the
    /// first reading. Changing one default without the other shows a label that contradicts the
    /// band.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _refStatusLabel = LiveSignalBand.Unknown.ToStatusLabel();

    /// <summary>
    /// Kept in step with MicLiveBand's Unknown default for the same reason.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _micStatusLabel = LiveSignalBand.Unknown.ToStatusLabel();
}
