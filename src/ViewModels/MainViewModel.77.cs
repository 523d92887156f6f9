using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.ViewModels;

/// <summary>
/// Root ViewModel for the main window.
/// Holds UI-bound state.
/// </summary>
public partial class MainViewModel : ObservableObject, System.IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property that raises
    /// PropertyChanged; write through RefHintLine, not the field, or the UI never updates.
    /// </summary>
    [ObservableProperty]
    private string _refHintLine;

    [ObservableProperty]
    private string _micHintLine;

    [ObservableProperty]
    private double _splOffsetDb;

    [ObservableProperty]
    private string _selectedWeighting;

    [ObservableProperty]
    private string _selectedTimeWeighting;

    [ObservableProperty]
    private bool _isMicCalibrationLoaded;

    [ObservableProperty]
    private string _micCalibrationStatusText;

    [ObservableProperty]
    private Models.MicCalibrationState _micCalibrationState;

    [ObservableProperty]
    private bool _splWorkflowCalibrated;

    [ObservableProperty]
    private string _splReferenceSplInput;

    [ObservableProperty]
    private bool _isCalTonePlaying;

    [ObservableProperty]
    private bool _isMicCal5sBusy;

    [ObservableProperty]
    private string _micCalOneKhzBandLevelText;

    [ObservableProperty]
    private string _splMicCalProgressText;

    // ── SPL workflow status ──

    [ObservableProperty]
    private string _splSignalLampState;

    [ObservableProperty]
    private string _splSignalQualitySummary;

    [ObservableProperty]
    private string _splWorkflowStatusUi;

    /// <summary>
    /// Assigning through the generated property also raises PropertyChanged for
    /// HasSplSuggestEqGateHint, so bindings to that flag refresh without their own notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSplSuggestEqGateHint))]
    private string _splSuggestEqGateHint;

    /// <summary>
    /// Changes also notify HasHfAccuracyWarning, keeping that binding in step with the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHfAccuracyWarning))]
    private string _hfAccuracyWarning;

    [ObservableProperty]
    private int _actualSampleRate;

    /// <summary>
    /// The Nyquist limit is half the sample rate; for example, 48000 Hz gives 24000 Hz.
    /// </summary>
    [ObservableProperty]
    private string _inputSrNyquistLine;

    /// <summary>
    /// Changes also notify HasChartHfReliabilityBanner, keeping that binding in step with the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChartHfReliabilityBanner))]
    private string _chartHfReliabilityBanner;

    [ObservableProperty]
    private string _measurementDiagnosticsText;

    // ── Chart options ─────────────────────────────────────────────────────────

    [ObservableProperty]
    private bool _showRawMeasuredOverlay;

    [ObservableProperty]
    private bool _showSolverMeasuredOverlay;

    [ObservableProperty]
    private bool _showTargetReferenceCurve;

    // ── Last sweep validity ───────────────────────────

    [ObservableProperty]
    private bool _lastSweepValid;

    [ObservableProperty]
    private int _lastSweepSampleCount;

    [ObservableProperty]
    private string _lastSweepErrorSummary;

    // ── Measurement health ─────────────────────────────────────────

    [ObservableProperty]
    private string _measurementHealthSummary;

    // ── Diag Health Input Source ──────────────────────────────────────────

    [ObservableProperty]
    private string _diagHealthInput;

    [ObservableProperty]
    private string _diagHealthMicCal;
}
