using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.App;
using MineLix.Audio;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

/// <summary>
/// 主界面 ViewModel。
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty]
    private string _firVerifyStatusBadge;

    [ObservableProperty]
    private string _firVerifyHealthChecklistLine;

    [ObservableProperty]
    private string _firVerifyProgressLine;

    [ObservableProperty]
    private bool _isFullSubPhaseAlignOverlayVisible;

    [ObservableProperty]
    private string _fullSubAlignTitleText;

    [ObservableProperty]
    private string _fullSubAlignBodyText;

    [ObservableProperty]
    private string _fullSubAlignAdviceText;

    [ObservableProperty]
    private string _fullSubAlignVerifyText;

    [ObservableProperty]
    private string _fullSubAlignCompareText;

    [ObservableProperty]
    private bool _fullSubAlignCanPreview;

    [ObservableProperty]
    private bool _fullSubAlignShowCompare;

    /// <summary>
    /// Re-raises ShowImpulseAnalysisUi so the panel's visibility follows this toggle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowImpulseAnalysisUi))]
    private bool _enableImpulseAnalysisPanel;

    [ObservableProperty]
    private string _lastMeasurementQualityLine;

    [ObservableProperty]
    private bool _refLiveMeterHot;

    [ObservableProperty]
    private bool _micLiveMeterHot;

    [ObservableProperty]
    private bool _refLiveMeterDim;

    [ObservableProperty]
    private bool _micLiveMeterDim;

    [ObservableProperty]
    private bool _refLivePeakClip;

    [ObservableProperty]
    private bool _micLivePeakClip;

    /// <summary>
    /// This field and _liveRtaMonitorRequested both re-raise ShowLiveRtaSpectrumViewControls, since
    /// either can change it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLiveRtaSpectrumViewControls))]
    private LiveRtaSpectrumViewKind _selectedLiveRtaSpectrumView;

    [ObservableProperty]
    private RtaDisplayResolution _selectedLiveRtaSpectrumBand;

    [ObservableProperty]
    private int _selectedLiveRtaSpectrumAverage;

    [ObservableProperty]
    private bool _liveRtaSpectrumPeakHoldEnabled;

    [ObservableProperty]
    private bool _liveRtaSpectrumMaxHoldEnabled;

    /// <summary>
    /// Each attribute below re-raises change for a computed property that reads this flag, so
    /// toggling it refreshes the button texts, status line and view-control visibility together. A
    /// new property derived from this flag needs its own entry here, or its binding goes stale.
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

    /// <summary>
    /// This flag and the one below both feed LiveSplLedSnapshot, so changing either re-raises it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveSplLedSnapshot))]
    private bool _startWithLiveMicRta;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveSplLedSnapshot))]
    private bool _ledViewSplOnlyWhenCalibrated;
}
