/*
 * Holds UI-bound SPL workflow and sweep state as [ObservableProperty] fields, which the
 * CommunityToolkit generator turns into public properties that raise PropertyChanged when the rest
 * of MainViewModel assigns them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.ViewModels;

/// <summary>
/// Root ViewModel for the main window.
/// Holds UI-bound state.
/// </summary>
public partial class MainViewModel : ObservableObject, System.IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty]
    private bool _isMicCalibrationLoaded;

    [ObservableProperty]
    private bool _isCalTonePlaying;

    [ObservableProperty]
    private bool _isMicCal5sBusy;

    // ── SPL workflow status ──

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHfAccuracyWarning))]
    private string _hfAccuracyWarning = "";

    [ObservableProperty]
    private int _actualSampleRate;

    /// <summary>
    /// This is the initial text, shown by any binding until code assigns a new value.
    /// </summary>
    [ObservableProperty]
    private string _inputSrNyquistLine = "Input SR thực: — | Nyquist: —";

    /// <summary>
    /// Assigning the banner also raises change notification for HasChartHfReliabilityBanner, so
    /// bindings to that property refresh too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChartHfReliabilityBanner))]
    private string _chartHfReliabilityBanner = "";

    // ── Last sweep validity ───────────────────────────

    [ObservableProperty]
    private bool _lastSweepValid;

    [ObservableProperty]
    private int _lastSweepSampleCount;

    // ── Diag Health Input Source ──────────────────────────────────────────
}
