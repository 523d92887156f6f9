using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;

namespace MineLix.ViewModels;

#pragma warning disable CA1822, CA1861
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [ObservableProperty] private bool _noiseTfBlankPhaseByCoherence;

    [ObservableProperty] private NoiseTfCoherenceDisplayMode _noiseTfCoherenceDisplayMode = NoiseTfCoherenceDisplayMode.AlwaysDisplay;

    /// <summary>
    /// Changing the mode re-raises its label, so the label has to be computed from this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfPhaseChartReadabilityModeLabel))]
    private NoiseTfPhaseChartReadabilityMode _noiseTfPhaseChartReadabilityMode = NoiseTfPhaseChartReadabilityMode.Spectral;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfPhaseTraceVisibilityHint))]
    private bool _isNoiseTfBoldPhaseTraceEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfFrequencyFocusLabel))]
    private bool _isNoiseTfLfFocusEnabled;

    /// <summary>
    /// Starts as NaN rather than 0, so the raw, post-trim and quick-guide properties raised below
    /// must each handle a NaN level. Any new property derived from this value needs its own
    /// NotifyPropertyChangedFor, or its binding will not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefRawLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefRawLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideHintText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideDotBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideKind))]
    private double _noiseTfRefLevelDbfs = double.NaN;

    /// <summary>
    /// Mirrors the reference level. It also starts as NaN and raises the same set of dependents on
    /// the microphone side.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicRawLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicRawLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideHintText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideDotBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideKind))]
    private double _noiseTfMicLevelDbfs = double.NaN;

    /// <summary>
    /// A trim change re-raises the post-trim level, its meter display and the reset flag. The raw
    /// levels are not listed here, so they do not refresh on a trim change. Starts at 0 dB.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicDigitalTrimText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostMeterDisplayDbfs))]
    [NotifyPropertyChangedFor(nameof(CanResetNoiseTfMicDigitalTrim))]
    private double _noiseTfMicDigitalTrimDb;

    /// <summary>
    /// Reference counterpart of the microphone trim, with the same dependent set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefDigitalTrimText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostMeterDisplayDbfs))]
    [NotifyPropertyChangedFor(nameof(CanResetNoiseTfRefDigitalTrim))]
    private double _noiseTfRefDigitalTrimDb;

    /// <summary>
    /// Also re-raises the post-trim meter display, which depends on this reading as well as on the
    /// trim.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicMeterDisplayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostMeterDisplayDbfs))]
    private double _noiseTfMicMeterDisplayDbfs = double.NaN;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefMeterDisplayText))]
    private double _noiseTfRefMeterDisplayDbfs = double.NaN;

    /// <summary>
    /// Starts at the normal depth defined in NoiseTfMeasurementMath, so both use the same default.
    /// </summary>
    [ObservableProperty] private int _noiseTfAveragingDepth = NoiseTfMeasurementMath.NormalAveragingDepth;

    [ObservableProperty] private string _noiseTfManualDelayMsInput = "";

    /// <summary>0 Setup, 1 Find Delay, 2 Detected(section), 3 Reset Mic/Ref, 4 IO Test.</summary>
    [ObservableProperty]
    private int _operatorInspectorTabIndex;

    [ObservableProperty] private bool _isOperatorDelayFinderOpen;

    /// <summary>Nested Delay Finder section: coarse sweep / trace / trust band only.</summary>
    [ObservableProperty] private bool _isDelayFinderAdvancedOpen;

    /// <summary>Session-only technician tools toggle (not persisted).</summary>
    [ObservableProperty] private bool _isTechnicianMode;

    [ObservableProperty] private bool _isTechnicianToolsActive;
    [ObservableProperty] private string _operatorFinePhaseStatusLine = "";
}
#pragma warning restore CA1822, CA1861
