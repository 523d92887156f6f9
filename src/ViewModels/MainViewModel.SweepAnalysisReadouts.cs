/*
 * Holds the bindable state for sweep analysis readouts: a stage label, a timing log, a running
 * flag, the last sweep's level, correlation and delay texts, and the delay overlay lines. The
 * CommunityToolkit generator turns each annotated field into a public property that raises change
 * notification when set.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using MineLix.Services;
using MineLix.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
    [ObservableProperty]
    private string analysisStageDisplay = "Idle";

    [ObservableProperty]
    private string analysisTimingLog = "";

    [ObservableProperty]
    private bool isSweepAnalysisRunning;

    /// <summary>
    /// Readouts are preformatted strings that start as an em dash, so the view shows a placeholder
    /// until a sweep result is written.
    /// </summary>
    [ObservableProperty]
    private string lastSweepRefRmsDbfs = "—";

    [ObservableProperty]
    private string lastSweepRefPeakDbfs = "—";

    [ObservableProperty]
    private string lastSweepMicRmsDbfs = "—";

    [ObservableProperty]
    private string lastSweepMicPeakDbfs = "—";

    [ObservableProperty]
    private string lastSweepCorrelationText = "—";

    [ObservableProperty]
    private string lastSweepDelayMsText = "—";

    /// <summary>
    /// Changing this flag also raises change notification for the three coherence overlay status
    /// members, so their bindings refresh with it; it starts visible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayStatusBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayTooltip))]
    private bool isNoiseTfCoherenceOverlayVisible = true;

    /// <summary>
    /// Each delay overlay line is its own string, so the view can update and show them separately.
    /// </summary>
    [ObservableProperty]
    private string analyzerSweepDelayOverlayMeasuredLine = "—";

    [ObservableProperty]
    private string analyzerSweepDelayOverlayDistanceLine = "—";

    [ObservableProperty]
    private string analyzerSweepDelayOverlayTrustLine = "—";

    [ObservableProperty]
    private string analyzerSweepDelayOverlayInsertedDelayLine = "—";

    [ObservableProperty]
    private string analyzerSweepDelayOverlayInsertedDistanceLine = "—";

    [ObservableProperty]
    private string analyzerSweepDelayOverlayWarningLine = "—";
}
}
