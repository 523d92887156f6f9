using System;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.AcousticGalbevel;
using MineLix.Analysis;
using MineLix.Audio;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Each field below becomes a public generated property, named without the underscore and
    /// capitalised (for example GalbevelLockedMeasurementDiagnosticsLine). Its setter raises
    /// PropertyChanged only when the new value differs, so assigning an equal value does not
    /// refresh bindings.
    /// </summary>
    [ObservableProperty]
    private string _galbevelLockedMeasurementDiagnosticsLine;

    [ObservableProperty]
    private string _galbevelLockedHfReliabilityBanner;

    [ObservableProperty]
    private bool _showGalbevelLockedAdvancedOverlays;

    /// <summary>
    /// The equalizer limits are kept as raw text, so a bound box can hold blank or non-numeric
    /// input; none of these four is parsed or range-checked here.
    /// </summary>
    [ObservableProperty]
    private string _maxBands;

    [ObservableProperty]
    private string _maxBoostDb;

    [ObservableProperty]
    private string _maxCutDb;

    [ObservableProperty]
    private string _maxQ;

    [ObservableProperty]
    private bool _preferCutPeaks;

    [ObservableProperty]
    private string _nextStepHint;

    [ObservableProperty]
    private string _appTitle;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _isSuggestEqBusy;

    [ObservableProperty]
    private string _contextualSuggestion;

    [ObservableProperty]
    private string _insightPeakError;

    [ObservableProperty]
    private string _insightPriorityRegion;

    [ObservableProperty]
    private string _insightCoherence;

    [ObservableProperty]
    private string _insightQuickTip;

    [ObservableProperty]
    private string _insightDiagnosticRangeNote;

    [ObservableProperty]
    private string _diagMicLevel;

    [ObservableProperty]
    private string _diagInputClipping;

    [ObservableProperty]
    private string _diagHfReliability;

    [ObservableProperty]
    private string _diagPlacementNote;

    [ObservableProperty]
    private string _diagConfidenceScore;

    [ObservableProperty]
    private string _noteSetup;

    [ObservableProperty]
    private string _noteMicPosition;

    [ObservableProperty]
    private string _noteSpeakerName;

    [ObservableProperty]
    private string _noteDspPreset;

    [ObservableProperty]
    private DelayLockModeUiItem _selectedDelayLockModeItem;

    /// <summary>
    /// This delay is also raw text, so a blank or malformed entry is stored as typed.
    /// </summary>
    [ObservableProperty]
    private string _manualDelayMsInput;

    [ObservableProperty]
    private bool _strongLabPhaseCorrectionEnabled;

    [ObservableProperty]
    private bool _showFirVerifyResultPanel;

    [ObservableProperty]
    private string _firVerifyResultPanelText;

    [ObservableProperty]
    private string _firVerifyRecommendationLine;
}
