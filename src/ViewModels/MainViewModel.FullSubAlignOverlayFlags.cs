/*
 * Declares observable boolean flags for the full-sub phase-align overlay, the impulse analysis
 * panel and the live RTA monitor request; the toolkit generates a notifying property for each
 * field.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

/// <summary>
/// 主界面 ViewModel。
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty]
    private bool _isFullSubPhaseAlignOverlayVisible;

    [ObservableProperty]
    private bool _fullSubAlignCanPreview;

    [ObservableProperty]
    private bool _fullSubAlignShowCompare;

    /// <summary>
    /// Changing this also raises PropertyChanged for ShowImpulseAnalysisUi, so its bindings
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowImpulseAnalysisUi))]
    private bool _enableImpulseAnalysisPanel;

    /// <summary>
    /// Toggling the request notifies nine dependent properties; any new property derived from this
    /// flag needs its own NotifyPropertyChangedFor entry, or its bindings go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLiveRtaBarCanvasOverlay))]
    [NotifyPropertyChangedFor(nameof(LiveRtaToggleButtonText))]
    [NotifyPropertyChangedFor(nameof(OperatorMeasureRowLiveRtaButtonText))]
    [NotifyPropertyChangedFor(nameof(IsLiveRtaMonitorRunning))]
    [NotifyPropertyChangedFor(nameof(IsLiveRtaMonitorEnabled))]
    [NotifyPropertyChangedFor(nameof(LiveRtaStatusLine))]
    [NotifyPropertyChangedFor(nameof(ShowLiveRtaSpectrumViewControls))]
    [NotifyPropertyChangedFor(nameof(ShowLiveRtaSpectrumViewControlsInSidebar))]
    [NotifyPropertyChangedFor(nameof(ShowLiveRtaSpectrumViewControlsInLeftPanel))]
    private bool _liveRtaMonitorRequested;
}
