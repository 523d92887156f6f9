using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Series;
using ControlColor = System.Windows.Media.Color;
using ControlColorConverter = System.Windows.Media.ColorConverter;
using Microsoft.Win32;
using MineLix.Audio;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The toolkit generates a public property from each field below, which is why the class is
    /// partial. Bindings must use the generated property name, not the field.
    /// </summary>
    [ObservableProperty]
    private AppLanguageKind _selectedAppLanguage;

    /// <summary>
    /// Kept as raw text. These fields do no parsing or range checks, and they stay null until
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private string _manualFirRegionLowHzInput;

    [ObservableProperty]
    private string _manualFirRegionHighHzInput;

    [ObservableProperty]
    private string _electricalLoopbackReadinessLine;

    [ObservableProperty]
    private string _dspPathReadinessLine;

    [ObservableProperty]
    private string _acousticReadinessLine;

    [ObservableProperty]
    private string _measurementReadinessNextStepLine;

    [ObservableProperty]
    private bool _showMeasurementReadinessNextStep;

    [ObservableProperty]
    private bool _isSafeShellV2Ui;

    [ObservableProperty]
    private bool _isMeasurementReportVisible;

    [ObservableProperty]
    private string _measurementReportTitle;

    [ObservableProperty]
    private string _measurementReportSummary;

    [ObservableProperty]
    private string _measurementReportSeverity;

    [ObservableProperty]
    private string _measurementReportText;

    [ObservableProperty]
    private string _measurementReportJson;

    [ObservableProperty]
    private MeasurementSetupKind _selectedMeasurementSetupKind = MeasurementSetupKind.Custom;

    [ObservableProperty]
    private MicCalMode _micCalMode = MicCalMode.Off;

    /// <summary>
    /// The default of 94 dB SPL equals 1 Pa, the usual level of an acoustic calibrator.
    /// </summary>
    [ObservableProperty]
    private double _micCalExternalReferenceSplDb = 94.0;

    /// <summary>
    /// Changing the mode also raises change notices for the two derived members, so bound views
    /// refresh them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoiseTfFindBandControls))]
    [NotifyPropertyChangedFor(nameof(NoiseTfFindModeHint))]
    private NoiseTfFindMode _selectedNoiseTfFindMode = NoiseTfFindMode.Effortless;

    /// <summary>
    /// The default text matches the name of the enum default above.
    /// </summary>
    [ObservableProperty]
    private string _selectedNoiseTfFindModeOption = "Effortless";

    [ObservableProperty]
    private string _noiseTfFindBandLowText = "25";

    [ObservableProperty]
    private string _noiseTfFindBandHighText = "2000";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfPhaseDisplayComfortHint))]
    private NoiseTfPhaseDisplayComfort _selectedNoiseTfPhaseDisplayComfort = NoiseTfPhaseDisplayComfort.Recommended;

    [ObservableProperty]
    private string _selectedNoiseTfPhaseDisplayComfortOption = "Recommended";

    [ObservableProperty]
    private string _noiseTfPhaseDisplayStatusLine = string.Empty;

    /// <summary>
    /// A preset change raises notices for four derived members that depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNoiseTfSubProfileActive))]
    [NotifyPropertyChangedFor(nameof(IsNoiseTfFullProfileActive))]
    [NotifyPropertyChangedFor(nameof(ActiveNoiseTfMeasurementProfile))]
    [NotifyPropertyChangedFor(nameof(NoiseTfPhaseDisplayCoherenceThreshold))]
    private NoiseTfOperatorPreset _selectedNoiseTfOperatorPreset = NoiseTfOperatorPreset.Auto;
}
