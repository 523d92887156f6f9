/*
 * Holds the state of the main view model: service instances, capture buffers with their lock
 * objects, sentinel-initialised meter values, the lists that back combo boxes, and many
 * [ObservableProperty] fields from which CommunityToolkit.Mvvm generates public properties that
 * raise PropertyChanged. All field initializers run before the private constructor body. The
 * constructor stores the audio engine and backend adapter, creates the coordinators, fills the UI
 * lists, hooks collection and command events, and applies defaults and then the saved user
 * settings, all while _mainViewModelInitializing is true. Once that flag is cleared it activates
 * the operator mode and subscribes the settings-persist handler. It then queues the startup work
 * that needs the dispatcher or the device layer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Media;
using OxyPlot;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Analysis.RoomEq;
using MineLix.Services.Locked;
using MineLix.Services.Orchestration;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Delay;
using MineLix.Services.Measurement;
using MineLix.Services.Spectrogram;
using MineLix.Services.Spl;
using MineLix.Services.Ui;
using MineLix.Services.Update;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Starts from UpdateSettings.CreateDefault(), so the field already holds a usable object
    /// before InitializeAboutUpdateState runs at the end of the constructor's try block.
    /// </summary>
    private UpdateSettings _aboutUpdateSettings = UpdateSettings.CreateDefault();

    /// <summary>
    /// The generated AboutUpdateStatusText property raises PropertyChanged only when the new text
    /// differs from the old one. This initial Vietnamese text stays until an update check replaces
    /// it.
    /// </summary>
    [ObservableProperty]
    private string _aboutUpdateStatusText = "Chưa kiểm tra cập nhật.";

    /// <summary>
    /// Starts empty and is only read as text, so nothing needs a null check before the first ASIO
    /// capture writes to it.
    /// </summary>
    private string _asioCaptureDiagnosticMessageVi = string.Empty;

    private readonly AsioControlPanelService _asioControlPanelService = new();

    /// <summary>
    /// Keyed with OrdinalIgnoreCase, so driver names that differ only in letter case share one
    /// routing snapshot. Writing through the indexer replaces the existing entry, while Add would
    /// throw on such a duplicate.
    /// </summary>
    private readonly Dictionary<string, AsioDriverRoutingSnapshot> _asioRoutingByDriver = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A get-only collection keeps one instance for the life of the view model, so bindings to it
    /// stay attached. Only its contents change.
    /// </summary>
    public ObservableCollection<AudioBackendUiOption> AudioBackendUiOptions { get; } = new();

    public ObservableCollection<string> AsioDriverNames { get; } = new();

    private string _audioIoWatchDeviceLabel = "Soundcard";

    /// <summary>
    /// volatile makes a write made on one thread visible to reads on another without a lock. It
    /// starts true, so I/O counts as healthy until the watch started by StartAudioIoHealthWatch
    /// reports otherwise.
    /// </summary>
    private volatile bool _audioIoWatchHealthy = true;

    /// <summary>
    /// The wizard state machine and the mutable session come from the same type: CreateSession is
    /// called statically because field initializers cannot use instance members.
    /// </summary>
    private readonly AutoEqWizardStateMachine _autoEqWizardStateMachine = new();
    private readonly AutoEqWizardMutableSession _autoEqWizardSession = AutoEqWizardStateMachine.CreateSession();
    /// <summary>
    /// Constructed with a null argument, so the target curve manager gets no dependency through its
    /// constructor here.
    /// </summary>
    private readonly AutoEqTargetCurveManager _autoEqTargetCurveManager = new(null);
    private readonly AutoEqSolverService _autoEqSolverService = new();
    /// <summary>
    /// BuildEmptyAutoEqWizardSnapshot must be static because field initializers run before the
    /// instance exists. Bindings therefore see an empty snapshot until InitializeAutoEqWizard runs
    /// in the constructor.
    /// </summary>
    private AutoEqWizardSessionState _autoEqWizardSnapshot = BuildEmptyAutoEqWizardSnapshot();

    public ObservableCollection<AutoEqPeqFilterRowViewModel> AutoEqWizardPlanFilters { get; } = new();

    public ObservableCollection<AutoEqWizardStepRowViewModel> AutoEqWizardSteps { get; } = new();

    private readonly AutoEqNoiseMeasurementService _autoEqNoiseMeasurementService = new();

    /// <summary>
    /// A plain auto-property with a private setter raises no PropertyChanged by itself. Whoever
    /// sets it must raise the notification, or the bound text will not refresh.
    /// </summary>
    public string AutoEqWizardCaptureStatusLine { get; private set; } = string.Empty;

    private readonly AutoEqPeqExportService _autoEqPeqExportService = new();

    /// <summary>
    /// Like the wizard snapshot, the diagnostics start as a static empty result so readers never
    /// see null before the first preflight run.
    /// </summary>
    private AutoEqReadinessDiagnosticsResult _autoEqReadinessDiagnostics = BuildEmptyAutoEqReadinessDiagnostics();
    /// <summary>
    /// This lock object guards the four preflight lists below. Samples and waveforms may be
    /// appended from a capture callback while the UI reads them, and List&lt;T&gt; is not
    /// thread-safe on its own.
    /// </summary>
    private readonly object _autoEqPreflightCaptureLock = new();
    private readonly List<double> _autoEqPreflightMicRmsSamples = new();
    private readonly List<double> _autoEqPreflightRefRmsSamples = new();
    private readonly List<float> _autoEqPreflightMicWaveform = new();
    private readonly List<float> _autoEqPreflightRefWaveform = new();
    /// <summary>
    /// Peaks and live levels start at negative infinity dBFS, meaning no sample seen yet.
    /// Math.Max(-∞, x) is x, so a first block peaking at -18 dBFS simply becomes the peak.
    /// </summary>
    private double _autoEqPreflightMicPeakDbFs = double.NegativeInfinity;
    private double _autoEqPreflightRefPeakDbFs = double.NegativeInfinity;
    private double _preflightLiveMicRmsDbFs = double.NegativeInfinity;
    private double _preflightLiveMicPeakDbFs = double.NegativeInfinity;
    private double _preflightLiveRefRmsDbFs = double.NegativeInfinity;
    private double _preflightLiveRefPeakDbFs = double.NegativeInfinity;

    /// <summary>
    /// Band SPL defaults: the "Sub" preset, peak hold on, and a warning threshold 10 dB below the
    /// danger threshold (90 and 100 dB). The measure mode is kept as a name string rather than an
    /// enum.
    /// </summary>
    private string _bandSplPresetName = "Sub";
    private bool _bandSplPeakHoldEnabled = true;
    private double _bandSplWarnThresholdDb = 90;
    private double _bandSplDangerThresholdDb = 100;
    private string _bandSplMeasureModeName = "SplFast";

    /// <summary>
    /// The beta I/O check has its own lock object, separate from the preflight lock. Holding one
    /// capture's lock therefore never blocks the other capture's lists.
    /// </summary>
    private readonly object _betaIoCheckCaptureLock = new();
    private readonly List<double> _betaIoCheckMicRmsSamples = new();
    private readonly List<double> _betaIoCheckRefRmsSamples = new();
    private readonly List<float> _betaIoCheckMicWaveform = new();
    private readonly List<float> _betaIoCheckRefWaveform = new();
    /// <summary>
    /// Two extra waveform lists keep stereo channel 0 and channel 1 apart from the mic/ref split
    /// above, so a two-channel capture can be inspected per channel.
    /// </summary>
    private readonly List<float> _betaIoCheckStereoCh0Waveform = new();
    private readonly List<float> _betaIoCheckStereoCh1Waveform = new();
    private double _betaIoCheckMicPeakDbFs = double.NegativeInfinity;
    private double _betaIoCheckRefPeakDbFs = double.NegativeInfinity;
    private string _betaIoCheckMicHintLine = string.Empty;
    private string _betaIoCheckLastStereoDetail = string.Empty;
    /// <summary>
    /// The prepare-failure message starts empty, and the other beta check strings start empty the
    /// same way.
    /// </summary>
    private string _betaIoCheckPrepareFailMessageVi = string.Empty;

    private string _cableLoopbackDiagAnalyzerLine = string.Empty;
    private string _cableLoopbackDiagChannelSwapHint = string.Empty;
    private string _cableLoopbackDiagFrequencySanityLine = string.Empty;
    /// <summary>
    /// The cable-test capture buffer is guarded by _cableTestCaptureLock on the next line,
    /// following the same list-plus-lock pattern as the sweep and preflight captures.
    /// </summary>
    private readonly List<float> _cableTestCaptureBuffer = new();
    private readonly object _cableTestCaptureLock = new();
    /// <summary>
    /// SemaphoreSlim(1, 1) admits one holder at a time and can be awaited. Cable-test I/O steps
    /// that use it run one after another instead of overlapping on the device.
    /// </summary>
    private readonly SemaphoreSlim _cableTestIoGate = new(1, 1);
    /// <summary>
    /// Calibrations and results are stored per CableTestMode. Storing again for the same mode
    /// through the indexer replaces the earlier entry, so each mode keeps at most one calibration
    /// and one result.
    /// </summary>
    private readonly Dictionary<CableTestMode, CableTestInterfaceCalibration> _cableTestCalibrationsByMode = new();
    private readonly Dictionary<CableTestMode, CableSweepTestResult> _cableTestResultsByMode = new();
    /// <summary>
    /// The live plan level defaults to -12 dBFS and the capture to one channel until a test plan
    /// sets them.
    /// </summary>
    private double _cableTestLivePlanLevelDbFs = -12;
    private int _cableTestLiveCaptureChannels = 1;

    /// <summary>
    /// CableOutSmartStatusText, CableInSmartStatusText and OperatorCleanChartStatusLine are plain
    /// properties, so their setters must be followed by an explicit PropertyChanged for the UI to
    /// update.
    /// </summary>
    public string CableOutSmartStatusText { get; private set; } = "Idle";

    public string CableInSmartStatusText { get; private set; } = "Idle";

    public string OperatorCleanChartStatusLine { get; private set; } = "Ready";

    /// <summary>
    /// Layout sizes start at a 1080 work-area height and a 1280 × 780 layout. Code that reads them
    /// has sensible numbers before the window reports its real size.
    /// </summary>
    private double _lastWorkAreaHeight = 1080;
    private double _lastLayoutWidth = 1280;
    private double _lastLayoutHeight = 780;

    /// <summary>
    /// The signal generator is constructed with a null argument, so it receives no collaborator
    /// through its constructor here.
    /// </summary>
    private readonly SignalGeneratorService _signalGenerator = new(null);
    private readonly TargetCurveService _targetCurveService = new();
    private readonly CustomTargetCurveService _customTargetCurveService = new();
    private readonly TargetPresetLibraryService _targetPresetLibrary = new();
    /// <summary>
    /// The three numeric arguments are fixed for this view model's only ResponseErrorAnalyzer
    /// instance. Changing them affects every analysis that goes through this field.
    /// </summary>
    private readonly ResponseErrorAnalyzer _responseErrorAnalyzer = new(0.32, 0.14, 7.0);
    private readonly EqSolverService _eqSolver = new();
    private readonly EqSimulationService _eqSimulation = new();
    private readonly GalbevelEqPresetStore _galbevelEqPresetStore = new();
    /// <summary>
    /// The measurement target duration defaults to 3 seconds. The last sweep duration below
    /// defaults separately to 2.5 seconds.
    /// </summary>
    private double _measureTargetDurationSeconds = 3;
    /// <summary>
    /// -1 is a value no real UTC millisecond timestamp takes, so it marks "no spectrogram tick
    /// yet".
    /// </summary>
    private long _spectrogramLastTickUtcMs = -1;
    /// <summary>
    /// This lock object serialises access to the calibration tone's phase state, so two threads
    /// never advance the phase at once.
    /// </summary>
    private readonly object _calTonePhaseLock = new();
    /// <summary>
    /// Like the cable-test gate, this one-slot SemaphoreSlim makes starting and stopping the input
    /// monitor run one at a time even when the calls are async.
    /// </summary>
    private readonly SemaphoreSlim _inputMonitorGate = new(1, 1);

    /// <summary>
    /// The persist scheduler is given an action runner and the value 750. Each persist action it
    /// releases goes through the lambda below, which decides which thread the save runs on.
    /// </summary>
    private readonly AppSettingsDebouncedPersistScheduler _appSettingsPersistScheduler = new(action =>
    {
        // Application.Current is null when no WPF Application exists, for example when the view
        // model is created outside the app. The null-conditional then gives a null dispatcher
        // instead of throwing.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // With no dispatcher the action runs at once on the calling thread, so settings are
            // still persisted.
            action();
            return;
        }

        // BeginInvoke queues the action and returns at once. Background priority runs it only
        // after input and rendering work, so a settings save does not compete with UI
        // responsiveness.
        dispatcher.BeginInvoke(action, DispatcherPriority.Background);
    }, 750);

    private readonly MicCalibrationService _micCalibration = new();
    private readonly SplMeterService _splMeter = new();
    /// <summary>
    /// The spectrogram buffer is created with 760 and 360. Its Image is handed to SpectrogramImage
    /// in the constructor, so the view binds to this one buffer's image.
    /// </summary>
    private readonly SpectrogramBuffer _spectrogramBuffer = new(760, 360);
    /// <summary>
    /// The persisted sweep gate starts at 280 until saved settings override it.
    /// </summary>
    private double _persistedSweepGateMs = 280;
    /// <summary>
    /// Weighting A here matches the default "A" in SelectedWeighting, so the stored configuration
    /// and the combo selection agree at startup.
    /// </summary>
    private AcousticWeightingKind _splConfiguredWeighting = AcousticWeightingKind.A;
    /// <summary>
    /// _sweepCaptureLock guards _sweepCaptureBuffer, which a capture may fill while other code
    /// reads or clears it.
    /// </summary>
    private readonly object _sweepCaptureLock = new();
    private readonly List<float> _sweepCaptureBuffer = new();
    /// <summary>
    /// DateTime.MinValue marks that the SPL text has never been refreshed during a sweep capture.
    /// </summary>
    private DateTime _lastSweepCaptureSplUiUtc = DateTime.MinValue;
    /// <summary>
    /// Locked-mode passes are accumulated here: one list holds the processed pairs, the other the
    /// raw frequency/dB arrays per pass.
    /// </summary>
    private readonly List<(double[], double[])> _galbevelLockedAccumulatedPasses = new();
    private readonly List<(double[] FreqHz, double[] Db)> _galbevelLockedAccumulatedRawPasses = new();
    /// <summary>
    /// The health array has exactly three slots, one per locked pass, matching the Pass 1–3 status
    /// properties. Indexes 0–2 are valid and index 3 throws.
    /// </summary>
    private readonly GalbevelLockedPassHealth[] _galbevelLockedAccumulatedHealth = new GalbevelLockedPassHealth[3];
    private double _lastMeasureSweepDurationSeconds = 2.5;
    /// <summary>
    /// Stable512k matches the SelectedSweepQuality default, so the last-used quality and the
    /// selected quality agree before any sweep runs.
    /// </summary>
    private SweepQuality _lastMeasureSweepQuality = SweepQuality.Stable512k;
    /// <summary>
    /// Capture and playback both default to 48000 Hz and two channels. They match the 48 kHz
    /// sample-rate display default and are replaced once a device is opened.
    /// </summary>
    private int _measureCaptureSampleRate = 48000;
    private int _measureCaptureChannels = 2;
    private int _measurePlaybackSampleRate = 48000;
    private int _measurePlaybackChannels = 2;

    /// <summary>
    /// Both plot controllers are created once by their factories and exposed get-only, so the chart
    /// views keep the same controller for the whole session.
    /// </summary>
    public PlotController PlotController { get; } = AnalysisMagnitudePlotControllerFactory.Create();

    public PlotController PhasePlotController { get; } = AnalysisPhasePlotControllerFactory.Create();

    public ObservableCollection<AudioDeviceItem> MicInputs { get; } = new();
    public ObservableCollection<AudioDeviceItem> Outputs { get; } = new();
    /// <summary>
    /// The ObservableCollection(IEnumerable) constructor copies the policy's display options at
    /// construction. Later changes to those source lists do not appear here.
    /// </summary>
    public ObservableCollection<string> SampleRates { get; } = new(IoSampleRatePolicy.DisplayOptions);
    public ObservableCollection<string> BufferSizes { get; } = new(IoBufferPolicy.DisplayOptions);
    /// <summary>
    /// "Pink noise" must stay spelled exactly as in the constructor's SelectedSignalType
    /// assignment, so the combo box finds a matching item.
    /// </summary>
    public ObservableCollection<string> SignalTypes { get; } = new()
    {
        "Pink noise",
        "Sweep"
    };

    /// <summary>
    /// Starts empty. The constructor copies every selectable preset from _targetCurveService into
    /// it before the target preset is chosen.
    /// </summary>
    public ObservableCollection<TargetCurvePresetItem> TargetCurvePresets { get; } = new();

    /// <summary>Galbevel Locked target/speaker UI lists; built only in <see cref="MainViewModel(IAudioEngine,IAudioBackendAdapter)"/> (BeginInit binding warnings if filled in field initializers).</summary>
    public ObservableCollection<GalbevelLockedTargetModeUiItem> GalbevelLockedTargetModes { get; } = new();

    /// <summary>
    /// GalbevelLockedPresetItems is filled by RefreshGalbevelLockedPresetList during construction,
    /// not by a field initializer.
    /// </summary>
    public ObservableCollection<TargetPresetListItem> GalbevelLockedPresetItems { get; } = new();

    /// <summary>
    /// AnalysisModeOptions must hold at least one item after PopulateAnalysisModeOptionsForBuild.
    /// The constructor selects index 0 right after filling it.
    /// </summary>
    public ObservableCollection<MeasurementModeUiItem> AnalysisModeOptions { get; } = new();

    public ObservableCollection<VocalTargetProfileUiItem> VocalTargetProfileOptions { get; } = new();

    /// <summary>
    /// Starts empty. The constructor seeds six default custom target points from 80 Hz to 8000 Hz.
    /// </summary>
    public ObservableCollection<VocalTargetPointRow> VocalCustomTargetPoints { get; } = new();

    public ObservableCollection<string> SmoothingModes { get; } = new()
    {
        "None",
        "1/6 oct",
        "1/3 oct"
    };

    /// <summary>
    /// WizardSteps is filled with five steps in the constructor, after which SyncWizardUi aligns
    /// them with CurrentWizardStep.
    /// </summary>
    public ObservableCollection<WizardStepViewModel> WizardSteps { get; } = new();

    /// <summary>
    /// StatusBadges gets four badges in the constructor. Three of them are also kept in their own
    /// fields so they can be updated in place.
    /// </summary>
    public ObservableCollection<StatusBadgeItem> StatusBadges { get; } = new();

    /// <summary>
    /// PeqBands has a CollectionChanged handler attached in the constructor, so adding or removing
    /// bands reaches OnPeqBandsCollectionChanged.
    /// </summary>
    public ObservableCollection<PeqBandRow> PeqBands { get; } = new();

    public ObservableCollection<PeqBandRow> VisiblePeqBands { get; } = new();

    public ObservableCollection<GalbevelEqPresetListEntry> GalbevelEqPresetEntries { get; } = new();

    /// <summary>
    /// Step 1 is the "Setup" step, the one added with StepNumber = 1 in the constructor.
    /// </summary>
    [ObservableProperty]
    private int _currentWizardStep = 1;

    [ObservableProperty]
    private string _sessionName = "Main hall · v1";

    /// <summary>
    /// The Vietnamese loading text is shown until device enumeration, scheduled at the end of the
    /// constructor, replaces it.
    /// </summary>
    [ObservableProperty]
    private string _audioDeviceStatus = "I/O · đang tải danh sách thiết bị…";

    [ObservableProperty]
    private string _sampleRateDisplay = "48 kHz";

    /// <summary>
    /// A display default only. The constructor sets SelectedBuffer to "Auto".
    /// </summary>
    [ObservableProperty]
    private string _bufferDisplay = "128 spl";

    [ObservableProperty]
    private string _audioEngineMode = "WASAPI (shared/exclusive)";

    /// <summary>
    /// Because this starts non-blank, the constructor falls back to the adapter's Kind name only if
    /// something earlier, such as loaded settings, left it blank or whitespace.
    /// </summary>
    [ObservableProperty]
    private string _selectedAudioBackendName = "Wasapi";

    /// <summary>
    /// Collection-expression lists give fixed option sets. The default "Wasapi" above is one of
    /// these two entries.
    /// </summary>
    public IReadOnlyList<string> AudioBackendOptions { get; } = ["Wasapi", "AsioExperimental"];

    /// <summary>
    /// "Stable" is one of the two UpdateChannelOptions entries below, so the channel combo starts
    /// on a valid item.
    /// </summary>
    [ObservableProperty]
    private string _selectedUpdateChannelName = "Stable";

    public IReadOnlyList<string> UpdateChannelOptions { get; } = ["Stable", "Beta"];

    [ObservableProperty]
    private string _updateStatusLine = "Update: not checked";

    /// <summary>
    /// Placeholder text in parentheses is shown until a .cal file is chosen.
    /// </summary>
    [ObservableProperty]
    private string _calibrationMicFile = "(chưa chọn file .cal)";

    /// <summary>
    /// The options are Z, A and C. SelectedWeighting starts at "A", matching
    /// _splConfiguredWeighting.
    /// </summary>
    public ObservableCollection<string> WeightingOptions { get; } = new()
    {
        "Z",
        "A",
        "C"
    };

    /// <summary>
    /// SelectedTimeWeighting starts at "Fast", the first of these two options.
    /// </summary>
    public ObservableCollection<string> TimeWeightingOptions { get; } = new()
    {
        "Fast",
        "Slow"
    };

    /// <summary>
    /// SPL readouts start as "—", which means no reading yet rather than zero.
    /// </summary>
    [ObservableProperty]
    private string _splMeterSummary = "SPL: —";

    [ObservableProperty]
    private string _currentSpl = "—";

    [ObservableProperty]
    private string _currentLeq = "—";

    [ObservableProperty]
    private string _currentPeak = "—";

    /// <summary>
    /// The Vietnamese note stays until an SPL offset is entered to convert digital levels into dB
    /// SPL.
    /// </summary>
    [ObservableProperty]
    private string _splLevelNote = "Mức tương đối từ digital — nhập offset để quy đổi sang dB SPL.";

    [ObservableProperty]
    private string _sweepLastSummary = string.Empty;

    /// <summary>
    /// The seven result-summary lines start empty and are filled after a measurement.
    /// </summary>
    [ObservableProperty]
    private string _resultSummaryModeLine = string.Empty;

    [ObservableProperty]
    private string _resultSummaryPassLine = string.Empty;

    [ObservableProperty]
    private string _resultSummaryIoLine = string.Empty;

    [ObservableProperty]
    private string _resultSummaryRefLine = string.Empty;

    [ObservableProperty]
    private string _resultSummaryCoherenceLine = string.Empty;

    [ObservableProperty]
    private string _resultSummaryDelayLine = string.Empty;

    [ObservableProperty]
    private string _resultSummaryQualityLine = string.Empty;

    [ObservableProperty]
    private string _spectrogramStatusLine = "Idle";

    /// <summary>
    /// Spectrogram smoothing defaults to 0.45. It is a double, so the bound control can pass
    /// fractional values.
    /// </summary>
    [ObservableProperty]
    private double _spectrogramSmoothing = 0.45;

    /// <summary>
    /// The dB limits are kept as text ("-110" and "10", a 120 dB span) and must be parsed before
    /// use.
    /// </summary>
    [ObservableProperty]
    private string _spectrogramMinDb = "-110";

    [ObservableProperty]
    private string _spectrogramMaxDb = "10";

    [ObservableProperty]
    private string _waterfallStatusLine = "Idle";

    [ObservableProperty]
    private string _waterfallDecayNote = "Run sweep to render decay.";

    [ObservableProperty]
    private int _phaseSmoothingHalfWindow = 2;

    /// <summary>
    /// "Wrapped" and "Light" are entries of PhaseToolsWrapModes and PhaseToolsSmoothingModes below,
    /// so both combos start on valid items.
    /// </summary>
    [ObservableProperty]
    private string _phaseToolsWrapMode = "Wrapped";

    [ObservableProperty]
    private string _phaseToolsSmoothingMode = "Light";

    [ObservableProperty]
    private bool _phaseToolsShowAlignmentHelper = true;

    [ObservableProperty]
    private string _phaseToolsImpulsePanelNote = "Run a valid sweep to render impulse response.";

    public IReadOnlyList<string> PhaseToolsWrapModes { get; } = ["Wrapped", "Unwrapped"];

    public IReadOnlyList<string> PhaseToolsSmoothingModes { get; } = ["Off", "Light"];

    /// <summary>
    /// The expanded phase snapshots start empty and are added at run time.
    /// </summary>
    public ObservableCollection<PhaseToolsSnapshotItemViewModel> PhaseToolsExpandedSnapshots { get; } = new();

    /// <summary>
    /// The tail glow starts at 0.5.
    /// </summary>
    [ObservableProperty]
    private double _phaseToolsAcousticWaveTailGlow = 0.5;

    /// <summary>
    /// The pending refresh reason for the phase tools starts empty.
    /// </summary>
    private string _phaseToolsRefreshPendingReason = string.Empty;

    [ObservableProperty]
    private string _phaseStatusLine = "Idle";

    [ObservableProperty]
    private string _phaseAlignmentHelperLine = "Alignment helper: —";

    [ObservableProperty]
    private string _phaseDelayCompareLine = "Delay compare: —";

    [ObservableProperty]
    private string _phasePreviewLine = "Phase preview: —";

    /// <summary>
    /// The three reference-mode labels are positional: one internal option and two loopback inputs.
    /// Code that maps the selection to a mode must keep this order.
    /// </summary>
    public IReadOnlyList<string> SweepReferenceModeLabels { get; } =
    [
        "Internal — sweep phần mềm",
        "External — ref Input 1 (loopback)",
        "External — ref Input 2 (loopback)"
    ];

    public IReadOnlyList<string> SweepMicChannelLabels { get; } = ["Mic: Input 1", "Mic: Input 2"];

    /// <summary>
    /// The smoothing choices run from Off to 1/3 oct. The default label comes from
    /// RtaDisplayResolutionHelper, so it must match one of these strings for the combo to select
    /// it.
    /// </summary>
    public IReadOnlyList<string> SweepDisplaySmoothingOptions { get; } =
        ["Off", "1/48 oct", "1/24 oct", "1/12 oct", "1/6 oct", "1/3 oct"];

    /// <summary>
    /// The default comparison mode "Smoothed" is the third of these four entries.
    /// </summary>
    public IReadOnlyList<string> SweepDisplayComparisonModes { get; } =
        ["Raw Canonical", "Calibrated", "Smoothed", "Smaart Compare"];

    [ObservableProperty]
    private string _selectedSweepDisplaySmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;

    [ObservableProperty]
    private bool _isSweepDisplayMicCalibrationEnabled = true;

    [ObservableProperty]
    private string _selectedSweepDisplayComparisonMode = "Smoothed";

    /// <summary>
    /// The default "Magnitude only" is the first of the five display modes.
    /// </summary>
    public IReadOnlyList<string> SweepMagnitudePhaseDisplayModes { get; } =
        ["Magnitude only", "Phase only", "Magnitude + Phase", "IR", "IR Polarity"];

    [ObservableProperty]
    private string _selectedSweepMagnitudePhaseDisplayMode = "Magnitude only";

    /// <summary>
    /// Ref and mic level texts start at "—" and the status labels at "No signal" until live levels
    /// arrive.
    /// </summary>
    [ObservableProperty]
    private string _refLevelDbText = "—";

    [ObservableProperty]
    private string _micLevelDbText = "—";

    [ObservableProperty]
    private string _micPeakHoldText = "—";

    [ObservableProperty]
    private string _refStatusLabel = "No signal";

    [ObservableProperty]
    private string _micStatusLabel = "No signal";

    [ObservableProperty]
    private string _refHintLine = string.Empty;

    [ObservableProperty]
    private string _micHintLine = string.Empty;

    /// <summary>
    /// NaN means no smoothed value yet. Any blend with NaN stays NaN, so the first reading has to
    /// seed these fields directly.
    /// </summary>
    private double _refDbfsEmaUi = double.NaN;
    private double _micDbfsEmaUi = double.NaN;
    /// <summary>
    /// Ref and mic each get their own tracker, built with 3, so hysteresis on one channel never
    /// affects the other.
    /// </summary>
    private readonly LiveSignalHysteresisTracker _refLiveBandTracker = new(3);
    private readonly LiveSignalHysteresisTracker _micLiveBandTracker = new(3);

    [ObservableProperty]
    private string _selectedWeighting = "A";

    [ObservableProperty]
    private string _selectedTimeWeighting = "Fast";

    [ObservableProperty]
    private string _micCalibrationStatusText = "Mic cal: không có file";

    /// <summary>
    /// The reference SPL is kept as text, defaulting to "94", and must be parsed before calibration
    /// uses it.
    /// </summary>
    [ObservableProperty]
    private string _splReferenceSplInput = "94";

    [ObservableProperty]
    private string _micCalOneKhzBandLevelText = string.Empty;

    /// <summary>
    /// Mic-cal progress starts empty and the signal lamp starts "Idle" until a calibration or level
    /// check runs.
    /// </summary>
    [ObservableProperty]
    private string _splMicCalProgressText = string.Empty;

    [ObservableProperty]
    private string _splSignalLampState = "Idle";

    [ObservableProperty]
    private string _splSignalQualitySummary = "Chưa có mức SPL.";

    [ObservableProperty]
    private string _splWorkflowStatusUi = "Trạng thái SPL: chưa hiệu chuẩn — nên chạy tone 1 kHz + Mic Cal (5s).";

    /// <summary>
    /// NotifyPropertyChangedFor makes every change of the hint also refresh
    /// HasSplSuggestEqGateHint, so the derived visibility flag never lags the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("HasSplSuggestEqGateHint")]
    private string _splSuggestEqGateHint = string.Empty;

    /// <summary>
    /// -1 is not a real sample rate, so the first low-rate warning can never match it.
    /// </summary>
    private int _lastLowSrWarningSampleRate = -1;

    /// <summary>
    /// The diagnostics and health texts are Vietnamese placeholders shown until the first Measure
    /// run.
    /// </summary>
    [ObservableProperty]
    private string _measurementDiagnosticsText = "Chưa có snapshot — chạy Measure (Sweep / Galbevel Locked).";

    [ObservableProperty]
    private string _lastSweepErrorSummary = string.Empty;

    [ObservableProperty]
    private string _measurementHealthSummary = "Phép đo: sẵn sàng.";

    [ObservableProperty]
    private string _diagHealthInput = "—";

    [ObservableProperty]
    private string _diagHealthMicCal = "—";

    [ObservableProperty]
    private string _diagHealthSplCal = "—";

    [ObservableProperty]
    private string _diagHealthSweep = "—";

    /// <summary>
    /// The measure duration defaults to 10.
    /// </summary>
    [ObservableProperty]
    private double _measureDurationValue = 10;

    /// <summary>
    /// This default uses the Unicode minus sign "−" rather than ASCII "-". Code that parses this
    /// text must accept that character, and the same applies to MaxCutDb's "−4".
    /// </summary>
    [ObservableProperty]
    private string _measureLevelDbfs = "−12";

    /// <summary>
    /// The monitor level defaults to 68.
    /// </summary>
    [ObservableProperty]
    private double _monitorLevel = 68;

    [ObservableProperty]
    private string _dashboardGuide = "Select audio input, choose target curve, then start measurement.";

    /// <summary>
    /// The flow tracker's state is shown through MeasurementFlowStateDisplay.
    /// SyncMeasurementFlowState runs in the constructor's finally block so the display starts
    /// consistent with the tracker.
    /// </summary>
    private readonly MeasurementFlowStateTracker _measurementFlowTracker = new();

    [ObservableProperty]
    private string _measurementFlowStateDisplay = "Idle";

    /// <summary>
    /// Status bar lines and pills start empty or "—" until header and I/O sync fill them.
    /// </summary>
    [ObservableProperty]
    private string _statusBarEngineLine = string.Empty;

    [ObservableProperty]
    private string _statusBarIoLine = string.Empty;

    [ObservableProperty]
    private string _statusBarSignalLine = string.Empty;

    [ObservableProperty]
    private string _galbevelWorkflowStatusLine = "—";

    [ObservableProperty]
    private string _statusBarAnalysisModeLine = "—";

    [ObservableProperty]
    private string _statusBarMeasureStateDisplay = "Idle";

    [ObservableProperty]
    private string _statusBarSampleRatePill = "—";

    [ObservableProperty]
    private string _statusBarBufferPill = "—";

    [ObservableProperty]
    private string _statusBarInputDeviceDisplay = "—";

    [ObservableProperty]
    private string _statusBarOutputDeviceDisplay = "—";

    [ObservableProperty]
    private string _statusBarRefDbCompact = "—";

    [ObservableProperty]
    private string _statusBarMicDbCompact = "—";

    [ObservableProperty]
    private string _statusBarGalbevelModeLine = "—";

    [ObservableProperty]
    private string _statusBarRefLampTag = "—";

    [ObservableProperty]
    private string _statusBarMicLampTag = "—";

    /// <summary>
    /// The pill texts keep their "REF ·" and "MIC ·" prefixes even before a level exists, so the
    /// pill shape stays the same.
    /// </summary>
    [ObservableProperty]
    private string _statusBarRefPillText = "REF · —";

    [ObservableProperty]
    private string _statusBarMicPillText = "MIC · —";

    [ObservableProperty]
    private string _refLampTagDisplay = "—";

    [ObservableProperty]
    private string _micLampTagDisplay = "—";

    /// <summary>
    /// The toast message starts empty.
    /// </summary>
    [ObservableProperty]
    private string _toastMessage = string.Empty;

    [ObservableProperty]
    private string _sweepMeasureFailureDetail = string.Empty;

    /// <summary>
    /// The constructor adds six speaker models and selects the first one.
    /// </summary>
    public ObservableCollection<GalbevelSpeakerModelUiItem> GalbevelSpeakerModelItems { get; } = new();

    [ObservableProperty]
    private string _galbevelLockedCustomTargetDisplayLabel = "—";

    /// <summary>
    /// The three pass status lines line up with the three-slot _galbevelLockedAccumulatedHealth
    /// array.
    /// </summary>
    [ObservableProperty]
    private string _galbevelLockedPass1Status = "Pass 1: —";

    [ObservableProperty]
    private string _galbevelLockedPass2Status = "Pass 2: —";

    [ObservableProperty]
    private string _galbevelLockedPass3Status = "Pass 3: —";

    [ObservableProperty]
    private string _galbevelLockedOverallConfidence = "Overall confidence: —";

    [ObservableProperty]
    private string _galbevelLockedReliabilityNote = "Reliability: —";

    [ObservableProperty]
    private string _galbevelLockedCurrentStepText = "Current step: Idle";

    /// <summary>
    /// The next-action text tells the user to press Measure for the first pass.
    /// </summary>
    [ObservableProperty]
    private string _galbevelLockedNextActionText = "Next action: Bấm Measure để đo lần 1.";

    [ObservableProperty]
    private string _galbevelLockedHfReliabilityBanner = string.Empty;

    /// <summary>
    /// EQ limits are kept as text: 8 bands, +3 dB boost, "−4" dB cut (with the Unicode minus) and Q
    /// 4. All must be parsed before the solver uses them.
    /// </summary>
    [ObservableProperty]
    private string _maxBands = "8";

    [ObservableProperty]
    private string _maxBoostDb = "+3";

    [ObservableProperty]
    private string _maxCutDb = "−4";

    [ObservableProperty]
    private string _maxQ = "4";

    /// <summary>
    /// Preferring cuts over boosts is on by default.
    /// </summary>
    [ObservableProperty]
    private bool _preferCutPeaks = true;

    [ObservableProperty]
    private string _nextStepHint = string.Empty;

    [ObservableProperty]
    private string _appTitle = "Galbevel Tools Analyzer Beta";

    /// <summary>
    /// The initial status message invites the user to press Measure.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Sẵn sàng — bấm Measure để xem response.";

    /// <summary>
    /// The contextual suggestion and insight fields hold placeholders until a measurement produces
    /// values.
    /// </summary>
    [ObservableProperty]
    private string _contextualSuggestion = "Gợi ý ngữ cảnh sẽ hiển thị sau khi có phép đo.";

    [ObservableProperty]
    private string _insightPeakError = "—";

    [ObservableProperty]
    private string _insightPriorityRegion = "—";

    [ObservableProperty]
    private string _insightCoherence = "—";

    [ObservableProperty]
    private string _insightQuickTip = "Chạy Measure để nhận gợi ý nhanh.";

    [ObservableProperty]
    private string _insightDiagnosticRangeNote = "—";

    /// <summary>
    /// Diagnostic and note fields start at "—", meaning not yet measured or entered.
    /// </summary>
    [ObservableProperty]
    private string _diagMicLevel = "—";

    [ObservableProperty]
    private string _diagInputClipping = "—";

    [ObservableProperty]
    private string _diagHfReliability = "—";

    [ObservableProperty]
    private string _diagPlacementNote = "—";

    [ObservableProperty]
    private string _diagConfidenceScore = "—";

    [ObservableProperty]
    private string _noteSetup = "—";

    [ObservableProperty]
    private string _noteMicPosition = "—";

    [ObservableProperty]
    private string _noteSpeakerName = "—";

    [ObservableProperty]
    private string _noteDspPreset = "—";

    /// <summary>
    /// The panel model starts with "--" values, "Measured" labels, false, empty strings, two nulls
    /// and an empty string array. Consumers get a complete object instead of null before any delay
    /// is measured.
    /// </summary>
    private DelayDistanceDisplayHelper.PanelModel _chartDelayDistancePanel = new(
        "--",
        "Measured",
        "--",
        "Measured",
        false,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        null,
        null,
        Array.Empty<string>());

    /// <summary>
    /// Holds the fingerprint of the last logged delay/distance warning.
    /// </summary>
    private string _lastDelayDistanceWarningLogFingerprint = string.Empty;

    /// <summary>
    /// There are four lock modes, each paired with its display label. The list is fixed, so
    /// bindings can hold the items by reference.
    /// </summary>
    public IReadOnlyList<DelayLockModeUiItem> DelayLockModeOptions { get; } =
    [
        new DelayLockModeUiItem(DelayLockMode.SmartAuto, "Smart Auto"),
        new DelayLockModeUiItem(DelayLockMode.Auto, "Auto Delay"),
        new DelayLockModeUiItem(DelayLockMode.HoldLastGood, "Hold Last Good"),
        new DelayLockModeUiItem(DelayLockMode.Manual, "Manual Delay")
    ];

    /// <summary>
    /// The manual delay input starts empty; an empty text is a possible input value, so parsing
    /// code must handle it.
    /// </summary>
    [ObservableProperty]
    private string _manualDelayMsInput = string.Empty;

    /// <summary>
    /// The filtered DUT warning banner is a plain property and needs an explicit PropertyChanged
    /// when it changes.
    /// </summary>
    public string FilteredDutWarningBanner { get; private set; } = string.Empty;

    /// <summary>
    /// FIR verify texts start empty until a verification runs.
    /// </summary>
    [ObservableProperty]
    private string _firVerifyResultPanelText = string.Empty;

    [ObservableProperty]
    private string _firVerifyRecommendationLine = string.Empty;

    [ObservableProperty]
    private string _firVerifyStatusBadge = string.Empty;

    [ObservableProperty]
    private string _firVerifyHealthChecklistLine = string.Empty;

    [ObservableProperty]
    private string _firVerifyProgressLine = string.Empty;

    /// <summary>
    /// The full/sub alignment texts use "" and start blank.
    /// </summary>
    [ObservableProperty]
    private string _fullSubAlignTitleText = "";

    [ObservableProperty]
    private string _fullSubAlignBodyText = "";

    [ObservableProperty]
    private string _fullSubAlignAdviceText = "";

    [ObservableProperty]
    private string _fullSubAlignVerifyText = "";

    [ObservableProperty]
    private string _fullSubAlignCompareText = "";

    /// <summary>
    /// Advanced I/O status lines are plain properties whose Vietnamese defaults show "Auto"
    /// requested and "—" actual until the device reports.
    /// </summary>
    public string AdvancedIoSampleRateStatusLine { get; private set; } = "Yêu cầu: Auto · Thực tế: —";

    public string AdvancedIoBufferStatusLine { get; private set; } = "Preset: Cân bằng · Yêu cầu: Auto · Thực tế: —";

    public string AdvancedIoHealthStatusLine { get; private set; } = "Trạng thái: —";

    public string AdvancedIoResampleStatusLine { get; private set; } = string.Empty;

    public string AdvancedIoClockWarningLine { get; private set; } = string.Empty;

    /// <summary>
    /// The current I/O test name and the probe status texts start empty.
    /// </summary>
    private string _currentIoTestName = string.Empty;
    private string _micProbeStatusText = string.Empty;
    private string _outProbeStatusText = string.Empty;
    private string _refProbeStatusText = string.Empty;
    /// <summary>
    /// The mic test status starts as "NotTested".
    /// </summary>
    private string _lastMicTestStatus = "NotTested";
    private string _micReadinessMessageVi = string.Empty;
    /// <summary>
    /// The quality snapshot starts as LastMeasurementQualitySnapshot.None, not null.
    /// </summary>
    private LastMeasurementQualitySnapshot _lastMeasurementQualitySnapshot = LastMeasurementQualitySnapshot.None;

    [ObservableProperty]
    private string _lastMeasurementQualityLine = string.Empty;

    /// <summary>
    /// The live mic monitor service is created once and held for the view model's lifetime.
    /// </summary>
    private readonly LiveMicInputMonitorService _liveMicMonitor = new();
    /// <summary>
    /// -1 ticks marks that the input monitor has not started yet.
    /// </summary>
    private long _inputMonitorStartTicks = -1;
    /// <summary>
    /// Array.Empty returns a shared zero-length array. Code that writes band geometry or chart
    /// values into these arrays must first replace them with arrays of the right length.
    /// </summary>
    private LiveRtaBarCanvasBandGeometry[] _liveRtaCanvasBandGeometry = Array.Empty<LiveRtaBarCanvasBandGeometry>();
    /// <summary>
    /// The last displayed SPL values start as NaN and the last texts empty, meaning nothing
    /// displayed yet.
    /// </summary>
    private double _lastDisplayedSplDb = double.NaN;
    private double _lastDisplayedLeqSplDb = double.NaN;
    private double _lastDisplayedPeakSplDb = double.NaN;
    private string _lastDisplayedSplSummary = string.Empty;
    private string _lastLiveSplCurrentText = string.Empty;
    private string _lastLiveSplPeakText = string.Empty;
    private string _lastLiveSplMaxHoldText = string.Empty;
    private string _lastLiveSplFeedbackText = string.Empty;
    private string _lastLiveSplStatusLine = string.Empty;
    private string _lastLiveSplUnitHint = string.Empty;
    private double _lastDisplayedSplCurrentDb = double.NaN;
    /// <summary>
    /// Four collaborators for the live RTA display: the spectrum processor, a frame buffer, a
    /// render scheduler and lerp state for display smoothing.
    /// </summary>
    private readonly LiveRtaSpectrumRenderProcessor _liveRtaSpectrumProcessor = new();
    private readonly LiveRtaRenderFrameBuffer _liveRtaRenderFrameBuffer = new();
    private readonly LiveRtaRenderScheduler _liveRtaRenderScheduler = new();
    private readonly LiveRtaDisplayLerpState _liveRtaDisplayLerp = new();
    private string _liveRtaPerfStatusLine = string.Empty;
    private string _liveRtaDisplayStatusLine = string.Empty;
    /// <summary>
    /// Chart magnitudes, pre-offset band dB and cached bar geometry start as empty arrays and are
    /// replaced with sized arrays before first use.
    /// </summary>
    private double[] _liveRtaChartMagsScratch = Array.Empty<double>();
    private double[] _liveRtaDisplayBandDbPreOffset = Array.Empty<double>();
    private RtaVerticalBarPlotHelper.BarGeometry[] _liveRtaCachedBarGeometry = Array.Empty<RtaVerticalBarPlotHelper.BarGeometry>();

    /// <summary>
    /// There are two spectrum views, Bar and Line. The default comes from
    /// LiveRtaSpectrumViewHelper.DefaultViewKind.
    /// </summary>
    public ObservableCollection<LiveRtaSpectrumViewUiItem> LiveRtaSpectrumViewOptions { get; } = new()
    {
        new LiveRtaSpectrumViewUiItem(LiveRtaSpectrumViewKind.Bar, "Bar"),
        new LiveRtaSpectrumViewUiItem(LiveRtaSpectrumViewKind.Line, "Line")
    };

    /// <summary>
    /// Band resolutions run from 1/1 to 1/48 octave. Raw is not offered for this live spectrum.
    /// </summary>
    public ObservableCollection<LiveRtaSpectrumBandUiItem> LiveRtaSpectrumBandOptions { get; } = new()
    {
        new LiveRtaSpectrumBandUiItem(RtaDisplayResolution.Octave1, "1/1 Oct"),
        new LiveRtaSpectrumBandUiItem(RtaDisplayResolution.Octave3, "1/3 Oct"),
        new LiveRtaSpectrumBandUiItem(RtaDisplayResolution.Octave6, "1/6 Oct"),
        new LiveRtaSpectrumBandUiItem(RtaDisplayResolution.Octave12, "1/12 Oct"),
        new LiveRtaSpectrumBandUiItem(RtaDisplayResolution.Octave24, "1/24 Oct"),
        new LiveRtaSpectrumBandUiItem(RtaDisplayResolution.Octave48, "1/48 Oct")
    };

    /// <summary>
    /// Averaging counts are 1, 2, 4, 8 and 16. The default of 4 used below is one of them.
    /// </summary>
    public ObservableCollection<LiveRtaSpectrumAverageUiItem> LiveRtaSpectrumAverageOptions { get; } = new()
    {
        new LiveRtaSpectrumAverageUiItem(1, "1"),
        new LiveRtaSpectrumAverageUiItem(2, "2"),
        new LiveRtaSpectrumAverageUiItem(4, "4"),
        new LiveRtaSpectrumAverageUiItem(8, "8"),
        new LiveRtaSpectrumAverageUiItem(16, "16")
    };

    /// <summary>
    /// Changing the view kind also re-notifies ShowLiveRtaSpectrumViewControls, so the controls
    /// that depend on the view kind show or hide with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowLiveRtaSpectrumViewControls")]
    private LiveRtaSpectrumViewKind _selectedLiveRtaSpectrumView = LiveRtaSpectrumViewHelper.DefaultViewKind;

    [ObservableProperty]
    private RtaDisplayResolution _selectedLiveRtaSpectrumBand = LiveRtaSpectrumViewHelper.DefaultBandResolution;

    [ObservableProperty]
    private int _selectedLiveRtaSpectrumAverage = 4;

    /// <summary>
    /// Peak hold and max hold both start enabled.
    /// </summary>
    [ObservableProperty]
    private bool _liveRtaSpectrumPeakHoldEnabled = true;

    [ObservableProperty]
    private bool _liveRtaSpectrumMaxHoldEnabled = true;

    /// <summary>
    /// Max-hold and recent-peak SPL start at negative infinity, so the first real reading exceeds
    /// them and is taken.
    /// </summary>
    private double _liveSplMaxHoldDb = double.NegativeInfinity;
    private double _liveSplRecentPeakDb = double.NegativeInfinity;

    /// <summary>
    /// Both flags re-notify LiveSplLedSnapshot, so the LED snapshot is recomputed whenever either
    /// one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("LiveSplLedSnapshot")]
    private bool _startWithLiveMicRta = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor("LiveSplLedSnapshot")]
    private bool _ledViewSplOnlyWhenCalibrated = true;

    /// <summary>
    /// The live RTA level texts are plain properties starting at "—" and need explicit notification
    /// when updated.
    /// </summary>
    public string LiveRtaCurrentLevelText { get; private set; } = "—";

    public string LiveRtaPeakLevelText { get; private set; } = "—";

    public string LiveRtaMaxHoldLevelText { get; private set; } = "—";

    public string LiveRtaFeedbackFrequencyText { get; private set; } = "—";

    public string LiveRtaStatusLine { get; private set; } = string.Empty;

    public string LiveRtaUnitHintLine { get; private set; } = string.Empty;

    /// <summary>
    /// The manual FIR region defaults to 1000–3000 Hz. Both bounds are text and must be parsed.
    /// </summary>
    [ObservableProperty]
    private string _manualFirRegionLowHzInput = "1000";

    [ObservableProperty]
    private string _manualFirRegionHighHzInput = "3000";

    /// <summary>
    /// Readiness state and the DSP/PA validation baselines start empty.
    /// </summary>
    private readonly MeasurementReadinessState _readinessState = new();
    private string _lastAcousticUntrustedReason = string.Empty;
    private readonly List<DspPaPathValidationBaseline> _dspPaValidationBaselines = new();

    /// <summary>
    /// Electrical and DSP path readiness start UNKNOWN, and acoustic readiness starts BLOCKED.
    /// </summary>
    [ObservableProperty]
    private string _electricalLoopbackReadinessLine = "Electrical: UNKNOWN";

    [ObservableProperty]
    private string _dspPathReadinessLine = "DSP path: UNKNOWN";

    [ObservableProperty]
    private string _acousticReadinessLine = "Acoustic: BLOCKED";

    [ObservableProperty]
    private string _measurementReadinessNextStepLine = string.Empty;

    /// <summary>
    /// The last plot counts as successful until a sweep analysis reports a failure stage.
    /// </summary>
    private bool _lastSweepAnalysisPlotSuccess = true;
    private string _lastSweepAnalysisFailureStage = string.Empty;

    /// <summary>
    /// The safe-shell UI flag is on by default.
    /// </summary>
    [ObservableProperty]
    private bool _isSafeShellV2Ui = true;

    [ObservableProperty]
    private string _measurementReportTitle = "Measurement Report";

    [ObservableProperty]
    private string _measurementReportSummary = string.Empty;

    /// <summary>
    /// The report severity starts at "Good" and the report texts start empty.
    /// </summary>
    [ObservableProperty]
    private string _measurementReportSeverity = "Good";

    [ObservableProperty]
    private string _measurementReportText = string.Empty;

    [ObservableProperty]
    private string _measurementReportJson = string.Empty;

    /// <summary>
    /// -1 is below any progress value, so the first progress update always differs from it and is
    /// applied.
    /// </summary>
    private double _lastAppliedMeasureProgressUi = -1;
    /// <summary>
    /// The run-gate state starts as the string "idle". Later comparisons depend on that exact
    /// spelling.
    /// </summary>
    private string _measureRunGatePreviousState = "idle";
    /// <summary>
    /// This StringBuilder collects run-gate diagnostics. It is a single reused instance, so each
    /// run must clear it or text builds up across runs.
    /// </summary>
    private readonly StringBuilder _measureRunGateDiagnostics = new();
    private string _coalescedSplLine = "SPL: —";
    /// <summary>
    /// Mic SPL calibration starts from CreateDefault(), not null.
    /// </summary>
    private MicSplCalibrationSettings _micSplCalibration = MicSplCalibrationSettings.CreateDefault();
    /// <summary>
    /// The 94 stability tracker is constructed with 2.0 and 0.8.
    /// </summary>
    private readonly MicCal94StabilityTracker _micCal94StabilityTracker = new(2.0, 0.8);

    /// <summary>
    /// Mic-cal indicators are plain properties starting at "—" or empty, and need explicit
    /// notification.
    /// </summary>
    public string LiveRtaMicCalLevelIndicator { get; private set; } = "—";

    public string LiveRtaMicCalToneIndicator { get; private set; } = "—";

    public string LiveRtaMicCalStabilityIndicator { get; private set; } = "—";

    public string LiveRtaMicCalCalIndicator { get; private set; } = "—";

    public string LiveRtaMicCalSavedAtLine { get; private set; } = string.Empty;

    public string LiveRtaMicCalGainGuidanceLine { get; private set; } = string.Empty;

    public string LiveRtaMicCalResultLine { get; private set; } = string.Empty;

    public string MicCalLiveRmsDbText { get; private set; } = "—";

    public string MicCalLivePeakDbText { get; private set; } = "—";

    /// <summary>
    /// The external reference SPL defaults to 80.
    /// </summary>
    [ObservableProperty]
    private double _micCalExternalReferenceSplDb = 80;

    /// <summary>
    /// Multi-input SPL and RTA services come with scratch arrays that start empty. The display mode
    /// defaults to absolute dBFS.
    /// </summary>
    private readonly MultiInputSplMonitorService _multiSpl = new();
    private readonly MultiInputRtaTraceService _multiRta = new();
    private double[] _multiMicRtaHzScratch = Array.Empty<double>();
    private double[] _multiMicRtaDbScratch = Array.Empty<double>();
    private double[] _multiMicRtaDisplayScratch = Array.Empty<double>();
    private MultiMicRtaDisplayMode _multiMicRtaDisplayMode = MultiMicRtaDisplayMode.AbsoluteDbfs;

    /// <summary>
    /// One card per monitored input is added at run time.
    /// </summary>
    public ObservableCollection<MultiSplMonitorCardViewModel> MultiSplMonitors { get; } = new();

    /// <summary>
    /// The auto-complete snapshot starts as NoiseTfAutoPipelinePolicy.Empty.
    /// </summary>
    private NoiseTfAutoPipelinePolicy.CompleteSnapshot _noiseTfAutoComplete = NoiseTfAutoPipelinePolicy.Empty;
    /// <summary>
    /// The confidence stabilizer, candidate stability tracker and confidence state are created
    /// together for the Noise TF delay search.
    /// </summary>
    private readonly DelayConfidenceStabilizer _noiseTfConfidenceStabilizer = new();
    private readonly CandidateStabilityTracker _noiseTfCandidateStability = new();
    private readonly DelayConfidenceState _noiseTfConfidenceState = new();

    /// <summary>
    /// The options list contains "Robust". The enum field and the option string below both default
    /// to Robust and are separate fields that must be kept matching.
    /// </summary>
    public IReadOnlyList<string> NoiseTfFindModeOptions { get; } = ["Normal", "Robust", "Expert"];

    /// <summary>
    /// Changing the find mode also re-notifies the band-control visibility and the mode hint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowNoiseTfFindBandControls")]
    [NotifyPropertyChangedFor("NoiseTfFindModeHint")]
    private NoiseTfFindMode _selectedNoiseTfFindMode = NoiseTfFindMode.Robust;

    [ObservableProperty]
    private string _selectedNoiseTfFindModeOption = "Robust";

    /// <summary>
    /// The find band defaults to 30–150 Hz as text.
    /// </summary>
    [ObservableProperty]
    private string _noiseTfFindBandLowText = "30";

    [ObservableProperty]
    private string _noiseTfFindBandHighText = "150";

    private readonly PhaseDisplayState _noiseTfPhaseDisplayState = new();

    public IReadOnlyList<string> NoiseTfPhaseDisplayComfortOptions { get; } = ["Strict", "Balanced", "Relaxed"];

    /// <summary>
    /// Phase display comfort follows the same pattern: enum and option string both start as
    /// "Balanced".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfPhaseDisplayComfortHint")]
    private NoiseTfPhaseDisplayComfort _selectedNoiseTfPhaseDisplayComfort = NoiseTfPhaseDisplayComfort.Balanced;

    [ObservableProperty]
    private string _selectedNoiseTfPhaseDisplayComfortOption = "Balanced";

    [ObservableProperty]
    private string _noiseTfPhaseDisplayStatusLine = "";

    /// <summary>
    /// The viewport starts at Default. Applied axis limits and coherence/score values start NaN,
    /// meaning nothing applied yet.
    /// </summary>
    private NoiseTfPhaseViewportState _noiseTfPhaseViewport = NoiseTfPhaseViewportState.Default;
    private double _noiseTfPhaseAxisAppliedMin = double.NaN;
    private double _noiseTfPhaseAxisAppliedMax = double.NaN;
    private double _noiseTfSubBandCoherenceMean = double.NaN;
    private double _noiseTfLastNotifiedSubScore01 = double.NaN;
    private readonly NoiseTfSubDelayTracker _noiseTfSubDelayTracker = new();
    private readonly NoiseTransferFunctionService _noiseTfService = new();
    /// <summary>
    /// The session id starts at 1. Each queued delay estimate carries the id of the session that
    /// produced it.
    /// </summary>
    private long _noiseTfSessionId = 1;
    /// <summary>
    /// ConcurrentQueue lets one thread enqueue estimates and another dequeue them without a lock.
    /// The session id in each item lets a reader compare it with the current session.
    /// </summary>
    private readonly ConcurrentQueue<(long SessionId, NoiseTfDelayEstimate Estimate)> _noiseTfDelayEstimateQueue = new();
    /// <summary>
    /// Stopwatch.StartNew in a field initializer starts timing at construction, so meter timing is
    /// measured from when the view model was created.
    /// </summary>
    private readonly Stopwatch _noiseTfMeterStopwatch = Stopwatch.StartNew();
    /// <summary>
    /// Meter targets start NaN until the first Noise TF levels arrive.
    /// </summary>
    private double _noiseTfMicMeterTargetDbfs = double.NaN;
    private double _noiseTfRefMeterTargetDbfs = double.NaN;

    /// <summary>
    /// Every property listed above is re-notified on each change of the delay state, so derived
    /// texts, trust labels and Can* flags refresh together. The generated setter raises nothing
    /// when the new value equals the old one. A new property derived from this state must be added
    /// to the list, or it will go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfCandidateDelayText")]
    [NotifyPropertyChangedFor("NoiseTfCandidateTrustLabel")]
    [NotifyPropertyChangedFor("NoiseTfCurrentHealthText")]
    [NotifyPropertyChangedFor("NoiseTfStatusText")]
    [NotifyPropertyChangedFor("NoiseTfPanelStatusLine")]
    [NotifyPropertyChangedFor("NoiseTfDelayMs")]
    [NotifyPropertyChangedFor("NoiseTfDelayTrust")]
    [NotifyPropertyChangedFor("NoiseTfDelayTrustLabel")]
    [NotifyPropertyChangedFor("NoiseTfDelayDisplayText")]
    [NotifyPropertyChangedFor("NoiseTfFoundDelayText")]
    [NotifyPropertyChangedFor("NoiseTfAppliedDelayText")]
    [NotifyPropertyChangedFor("NoiseTfInsertedDelayText")]
    [NotifyPropertyChangedFor("NoiseTfFineCorrectionText")]
    [NotifyPropertyChangedFor("NoiseTfFineStatusText")]
    [NotifyPropertyChangedFor("NoiseTfFineCorrectionExactText")]
    [NotifyPropertyChangedFor("NoiseTfLargeFineWarningText")]
    [NotifyPropertyChangedFor("ShowNoiseTfLargeFineWarning")]
    [NotifyPropertyChangedFor("NoiseTfExactDelayDetailsTooltip")]
    [NotifyPropertyChangedFor("NoiseTfEffectiveDelayText")]
    [NotifyPropertyChangedFor("NoiseTfEffectiveDelayDiagnosticText")]
    [NotifyPropertyChangedFor("NoiseTfCandidateDelayExactText")]
    [NotifyPropertyChangedFor("NoiseTfFoundDelayExactText")]
    [NotifyPropertyChangedFor("NoiseTfInsertedDelayExactText")]
    [NotifyPropertyChangedFor("NoiseTfCurrentEstimateDelayExactText")]
    [NotifyPropertyChangedFor("NoiseTfPhaseChartLabel")]
    [NotifyPropertyChangedFor("NoiseTfLockedSignText")]
    [NotifyPropertyChangedFor("NoiseTfLockStatusText")]
    [NotifyPropertyChangedFor("NoiseTfDelayLockStatusLine")]
    [NotifyPropertyChangedFor("ShowNoiseTfCandidateTrustRow")]
    [NotifyPropertyChangedFor("AnalysisTopChartTitle")]
    [NotifyPropertyChangedFor("CanFindNoiseTfDelay")]
    [NotifyPropertyChangedFor("CanInsertNoiseTfDelay")]
    [NotifyPropertyChangedFor("CanFineNoiseTfDelay")]
    [NotifyPropertyChangedFor("CanNudgeNoiseTfFine")]
    [NotifyPropertyChangedFor("CanToggleNoiseTfRawView")]
    [NotifyPropertyChangedFor("CanResetNoiseTfInsertedDelay")]
    [NotifyPropertyChangedFor("CanResetNoiseTfDelay")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideStatusText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideHintText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideDotBrush")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideKind")]
    [NotifyPropertyChangedFor("NoiseTfBasicDelayText")]
    [NotifyPropertyChangedFor("NoiseTfBasicDistanceText")]
    [NotifyPropertyChangedFor("NoiseTfBasicConfidenceText")]
    [NotifyPropertyChangedFor("NoiseTfBasicConfidenceBrush")]
    [NotifyPropertyChangedFor("NoiseTfBasicResultNote")]
    [NotifyPropertyChangedFor("NoiseTfCandidateConfidenceText")]
    private NoiseTfDelayState _noiseTfDelayState = NoiseTfDelayState.Empty;

    // Confidence-gated Noise TF coherence blanking: 0 = off.
    // Values above 0 only blank magnitude for high-distance / low-averaged-coherence bins.
    [ObservableProperty]
    private double _noiseTfCoherenceBlankingThreshold = 0.65;

    /// <summary>
    /// Phase blanking by coherence is on by default, alongside the 0.65 magnitude blanking
    /// threshold above.
    /// </summary>
    [ObservableProperty]
    private bool _noiseTfBlankPhaseByCoherence = true;

    /// <summary>
    /// The readability mode starts at Oct16, and its label property is re-notified with each
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfPhaseChartReadabilityModeLabel")]
    private NoiseTfPhaseChartReadabilityMode _noiseTfPhaseChartReadabilityMode = NoiseTfPhaseChartReadabilityMode.Oct16;

    /// <summary>
    /// There are five readability labels, starting with "None".
    /// </summary>
    public IReadOnlyList<string> NoiseTfPhaseChartReadabilityModeLabels { get; } =
        ["None", "1/48 Oct", "1/24 Oct", "1/12 Oct", "1/6 Oct"];

    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfPhaseTraceVisibilityHint")]
    private bool _isNoiseTfBoldPhaseTraceEnabled = true;

    /// <summary>
    /// Two focus labels: full range and the 20–250 Hz LF focus.
    /// </summary>
    public IReadOnlyList<string> NoiseTfFrequencyFocusLabels { get; } = ["Full Range", "LF Focus (20–250 Hz)"];

    /// <summary>
    /// The ref level starts NaN and re-notifies its raw/post level texts and the four quick-guide
    /// properties. The mic level below does the same for the mic side.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfRefRawLevelDbfs")]
    [NotifyPropertyChangedFor("NoiseTfRefRawLevelText")]
    [NotifyPropertyChangedFor("NoiseTfRefPostLevelDbfs")]
    [NotifyPropertyChangedFor("NoiseTfRefPostLevelText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideStatusText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideHintText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideDotBrush")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideKind")]
    private double _noiseTfRefLevelDbfs = double.NaN;

    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfMicRawLevelDbfs")]
    [NotifyPropertyChangedFor("NoiseTfMicRawLevelText")]
    [NotifyPropertyChangedFor("NoiseTfMicPostLevelDbfs")]
    [NotifyPropertyChangedFor("NoiseTfMicPostLevelText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideStatusText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideHintText")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideDotBrush")]
    [NotifyPropertyChangedFor("NoiseTfQuickGuideKind")]
    private double _noiseTfMicLevelDbfs = double.NaN;

    /// <summary>
    /// The displayed meter values are separate from the level fields above. The mic one also
    /// refreshes its post-meter value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfMicMeterDisplayText")]
    [NotifyPropertyChangedFor("NoiseTfMicPostMeterDisplayDbfs")]
    private double _noiseTfMicMeterDisplayDbfs = double.NaN;

    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfRefMeterDisplayText")]
    private double _noiseTfRefMeterDisplayDbfs = double.NaN;

    /// <summary>
    /// Averaging depths are 1–8, 16 and 32. The default of 16 below is one of them.
    /// </summary>
    public IReadOnlyList<int> NoiseTfAveragingDepthOptions { get; } = [1, 2, 3, 4, 5, 6, 7, 8, 16, 32];

    [ObservableProperty]
    private int _noiseTfAveragingDepth = 16;

    /// <summary>Editable absolute delay (ms) in Noise TF workspace for phase preview and manual lock.</summary>
    [ObservableProperty]
    private string _noiseTfManualDelayMsInput = "0.00";

    /// <summary>
    /// Operator status texts and pill kinds are plain properties. Each text/kind pair must be
    /// updated and notified together so a pill's label and colour agree.
    /// </summary>
    public string OperatorRefSmartStatusText { get; private set; } = "Idle";

    public string OperatorMicSmartStatusText { get; private set; } = "Idle";

    public string OperatorSignalStatusHintLine { get; private set; } = string.Empty;

    private OperatorAutoPanelUiHelper.AutoEqSmartAction _operatorAutoEqSmartAction =
        new(OperatorAutoPanelUiHelper.AutoEqSmartActionKind.None, "Continue Setup", false);

    public string OperatorSystemDevicePillText { get; private set; } = "Ready";

    public OperatorStatusKind OperatorSystemDevicePillKind { get; private set; } = OperatorStatusKind.Ready;

    public string OperatorSystemRefPillText { get; private set; } = "OK";

    public OperatorStatusKind OperatorSystemRefPillKind { get; private set; } = OperatorStatusKind.Ready;

    public string OperatorSystemMicPillText { get; private set; } = "OK";

    public OperatorStatusKind OperatorSystemMicPillKind { get; private set; } = OperatorStatusKind.Ready;

    /// <summary>
    /// The delay pill starts as "— · Untrusted" with Warning, since no delay has been found yet.
    /// </summary>
    public string OperatorSystemDelayPillText { get; private set; } = "— · Untrusted";

    public OperatorStatusKind OperatorSystemDelayPillKind { get; private set; } = OperatorStatusKind.Warning;

    public string OperatorSystemExportFirPillText { get; private set; } = "Not Built";

    public OperatorStatusKind OperatorSystemExportFirPillKind { get; private set; } = OperatorStatusKind.Warning;

    public string OperatorRefLevelPillText { get; private set; } = "● OK";

    public OperatorStatusKind OperatorRefLevelPillKind { get; private set; } = OperatorStatusKind.Ready;

    public string OperatorMicLevelPillText { get; private set; } = "● OK";

    public OperatorStatusKind OperatorMicLevelPillKind { get; private set; } = OperatorStatusKind.Ready;

    /// <summary>
    /// The workflow line starts at step 1 of 6.
    /// </summary>
    public string OperatorChartWorkflowStatusLine { get; private set; } = "Step 1/6 · Measurement ready · Next: Measure";

    public string OperatorChartDelayTrustPillText { get; private set; } = "Delay provisional — Official FIR export not ready";

    public OperatorStatusKind OperatorChartDelayTrustPillKind { get; private set; } = OperatorStatusKind.Warning;

    public bool ShowOperatorChartDelayTrustPill { get; private set; } = true;

    public string OperatorChartFineWeakPillText { get; private set; } = "Fine weak — Official FIR export not ready";

    public string OperatorInspectorFinePhaseText { get; private set; } = "OFF";

    public string OperatorInspectorFinePhaseTooltip { get; private set; } = string.Empty;

    public string OperatorInspectorRegionText { get; private set; } = "Select region";

    public string OperatorInspectorFirEffectText { get; private set; } = "Not Built";

    public OperatorStatusKind OperatorInspectorFirEffectKind { get; private set; } = OperatorStatusKind.Warning;

    public string OperatorInspectorFirMagText { get; private set; } = "SAFE";

    public string OperatorInspectorExportText { get; private set; } = "Not Built";

    public OperatorStatusKind OperatorInspectorExportKind { get; private set; } = OperatorStatusKind.Warning;

    public string OperatorInspectorDelayTrustText { get; private set; } = "Untrusted";

    /// <summary>
    /// The compact I/O and WASAPI routing lines start at "—" until device discovery fills them.
    /// </summary>
    public string OperatorCompactIoQuickSummaryLine { get; private set; } = "—";

    public string OperatorCompactAudioDeviceDisplay { get; private set; } = "—";

    public string OperatorCompactRoutingPreset { get; private set; } = "—";

    public string OperatorCompactRefInputLine { get; private set; } = "—";

    public string OperatorCompactMicInputLine { get; private set; } = "—";

    public string OperatorCompactExcitationOutLine { get; private set; } = "—";

    public string OperatorCompactRefOutLine { get; private set; } = "—";

    public string OperatorCompactIoStatusLine { get; private set; } = "—";

    public string OperatorCompactWasapiOutputDeviceLine { get; private set; } = "—";

    public string OperatorCompactWasapiMicDeviceLine { get; private set; } = "—";

    public string OperatorCompactWasapiRefSourceLine { get; private set; } = "—";

    public string OperatorCompactWasapiRefChannelLine { get; private set; } = "—";

    public string OperatorCompactWasapiMicChannelLine { get; private set; } = "—";

    public string OperatorCompactWasapiOutputChannelLine { get; private set; } = "—";

    /// <summary>
    /// The delay finder starts Empty, and the locked delay starts NaN, meaning no delay locked.
    /// </summary>
    private DelayFinderState _delayFinderState = DelayFinderState.Empty;
    private double _operatorLockedDelayMs = double.NaN;

    /// <summary>
    /// Candidate trust starts with all five flags false and an empty reason.
    /// </summary>
    private DspElectronicLoopbackDiagnosticHelper.DelayCandidateTrust _operatorDelayCandidateTrust =
        new(false, false, false, false, false, string.Empty);

    public string OperatorDspLoopbackDiagnosticLine { get; private set; } = string.Empty;

    /// <summary>
    /// Computed from OperatorDspLoopbackDiagnosticLine, which has a plain setter. This flag only
    /// re-reads when PropertyChanged is raised for it.
    /// </summary>
    public bool ShowOperatorDspLoopbackDiagnosticLine => !string.IsNullOrWhiteSpace(OperatorDspLoopbackDiagnosticLine);

    [ObservableProperty]
    private string _operatorFinePhaseStatusLine = string.Empty;

    [ObservableProperty]
    private string _operatorDelayStatusLine = "Delay: —";

    [ObservableProperty]
    private string _operatorFirSummaryLine = string.Empty;

    [ObservableProperty]
    private string _operatorFirOutcomeLine = string.Empty;

    /// <summary>
    /// Workflow steps start as an empty read-only list, not null.
    /// </summary>
    private IReadOnlyList<SmartFirWorkflowStep> _operatorWorkflowSteps = Array.Empty<SmartFirWorkflowStep>();
    private readonly AudioDeviceDiscoveryService _operatorIoDiscovery = new();
    /// <summary>
    /// A one-slot SemaphoreSlim makes operator I/O refreshes run one at a time, using the discovery
    /// service above.
    /// </summary>
    private readonly SemaphoreSlim _operatorIoRefreshGate = new(1, 1);
    /// <summary>
    /// The internal mode and the selected mode below both start as PinkNoiseTransferFunction, so
    /// they agree before ActivateStartupOperatorMeasurementMode runs.
    /// </summary>
    private OperatorMeasurementMode _operatorMeasurementMode = OperatorMeasurementMode.PinkNoiseTransferFunction;

    /// <summary>
    /// Two modes: Sweep and Pink Noise TF.
    /// </summary>
    public ObservableCollection<OperatorMeasurementModeUiItem> OperatorMeasurementModeOptions { get; } = new()
    {
        new OperatorMeasurementModeUiItem(OperatorMeasurementMode.Sweep, "Sweep"),
        new OperatorMeasurementModeUiItem(OperatorMeasurementMode.PinkNoiseTransferFunction, "Pink Noise TF")
    };

    /// <summary>
    /// A mode change re-notifies the selector and legacy-selector visibility, the pink RTA play
    /// button, the status line and the chart source label.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowOperatorMeasurementModeSelector")]
    [NotifyPropertyChangedFor("ShowOperatorLegacySignalTypeSelector")]
    [NotifyPropertyChangedFor("ShowOperatorPinkRtaPlayButton")]
    [NotifyPropertyChangedFor("OperatorMeasurementModeStatusLine")]
    [NotifyPropertyChangedFor("OperatorChartSourceLabel")]
    private OperatorMeasurementMode _selectedOperatorMeasurementMode = OperatorMeasurementMode.PinkNoiseTransferFunction;

    [ObservableProperty]
    private string _operatorDeviceStatusValue = "—";

    [ObservableProperty]
    private string _operatorRoutingStatusValue = "—";

    [ObservableProperty]
    private string _operatorLevelsStatusValue = "—";

    [ObservableProperty]
    private string _operatorLoopbackDelayLine = "—";

    [ObservableProperty]
    private string _operatorPolarityLine = "—";

    [ObservableProperty]
    private string _operatorChartOverlayStatus = string.Empty;

    /// <summary>
    /// There are five export choices, and the order of the strings is the order the combo shows.
    /// </summary>
    public IReadOnlyList<string> OperatorExportFormatOptions { get; } =
        ["DALVEVO DSP preset", "Copy PEQ text", "Export CSV", "Export JSON", "Export Center"];

    /// <summary>
    /// Compact status lines are plain properties with "Device Ready · REF OK · MIC OK" as the
    /// default.
    /// </summary>
    public string OperatorCompactStatusLine { get; private set; } = "Device Ready · REF OK · MIC OK";

    public string OperatorSmartStatusStepLine { get; private set; } = "Measure";

    public string OperatorSmartStatusDelayLine { get; private set; } = "—";

    public string OperatorSmartStatusFirLine { get; private set; } = "Not ready";

    public string OperatorSmartStatusNextLine { get; private set; } = "Run Measure";

    /// <summary>
    /// Channel counts default to 2. The three label lists are built for 2 channels so they match
    /// before a device reports its real count.
    /// </summary>
    private int _wasapiMicChannelCount = 2;
    private int _wasapiOutputChannelCount = 2;

    /// <summary>
    /// -1 means no reference output channel is chosen.
    /// </summary>
    [ObservableProperty]
    private int _wasapiReferenceOutputChannelIndex = -1;

    /// <summary>
    /// Two reference sources: internal playback and an external REF input.
    /// </summary>
    public IReadOnlyList<string> OperatorWasapiReferenceSourceOptions { get; } = ["Internal playback", "External REF input"];

    public IReadOnlyList<string> WasapiMicChannelLabels { get; private set; } = OperatorWasapiChannelHelper.BuildMicLabels(2);

    public IReadOnlyList<string> WasapiRefChannelLabels { get; private set; } = OperatorWasapiChannelHelper.BuildMicLabels(2);

    public IReadOnlyList<string> WasapiOutputChannelLabels { get; private set; } = OperatorWasapiChannelHelper.BuildOutputLabels(2);

    /// <summary>
    /// WASAPI channel warning and error lines start empty.
    /// </summary>
    public string OperatorWasapiChannelWarningLine { get; private set; } = string.Empty;

    public string OperatorWasapiChannelErrorLine { get; private set; } = string.Empty;

    /// <summary>
    /// The performance HUD is shown by default.
    /// </summary>
    [ObservableProperty]
    private bool _showPerformanceHud = true;

    [ObservableProperty]
    private string _performanceHudCpuText = "CPU --%";

    /// <summary>
    /// PerformanceHudMutedBrush must be static because field initializers cannot read instance
    /// members. Every HUD brush starts muted.
    /// </summary>
    [ObservableProperty]
    private Brush _performanceHudCpuBrush = PerformanceHudMutedBrush;

    [ObservableProperty]
    private string _performanceHudDspText = "DSP --";

    [ObservableProperty]
    private Brush _performanceHudDspBrush = PerformanceHudMutedBrush;

    [ObservableProperty]
    private string _performanceHudFpsText = "FPS --";

    [ObservableProperty]
    private Brush _performanceHudFpsBrush = PerformanceHudMutedBrush;

    [ObservableProperty]
    private string _performanceHudRamText = "RAM --";

    [ObservableProperty]
    private Brush _performanceHudRamBrush = PerformanceHudMutedBrush;

    /// <summary>
    /// The drop counter text starts at "Drop 0".
    /// </summary>
    [ObservableProperty]
    private string _performanceHudDropText = "Drop 0";

    [ObservableProperty]
    private Brush _performanceHudDropBrush = PerformanceHudMutedBrush;

    [ObservableProperty]
    private string _performanceHudHeavyText = "Heavy: None";

    [ObservableProperty]
    private Brush _performanceHudHeavyBrush = PerformanceHudMutedBrush;

    /// <summary>
    /// Phase align preview state is created here. The cursor frequency starts NaN, meaning no
    /// cursor set.
    /// </summary>
    private readonly PhaseAlignPreviewState _phaseAlignPreview = new();
    private double _phaseAlignCursorFrequencyHz = double.NaN;
    private string _lastSweepPhaseChartAxisTitle = string.Empty;

    [ObservableProperty]
    private string _sweepPhaseDisplayLabel = string.Empty;

    /// <summary>
    /// The refresh key starts empty.
    /// </summary>
    private string _lastAppliedPhaseDisplayRefreshKey = string.Empty;

    /// <summary>
    /// The phase fine status line is a plain property starting empty.
    /// </summary>
    public string PhaseFineStatusLine { get; private set; } = string.Empty;

    /// <summary>
    /// Overlay position starts NaN, meaning not placed.
    /// </summary>
    private double _phaseMatchOverlayLeft = double.NaN;
    private double _phaseMatchOverlayTop = double.NaN;
    /// <summary>
    /// The status is kept as a key plus an argument array, starting at the ready key with no
    /// arguments.
    /// </summary>
    private string _phaseMatchStatusKey = "PhaseMatch_Status_Ready";
    private object[] _phaseMatchStatusArgs = Array.Empty<object>();
    private string _phaseRegionCompareLine = string.Empty;

    /// <summary>
    /// The phase region defaults to 200–2000 Hz as text.
    /// </summary>
    [ObservableProperty]
    private string _phaseRegionLowHzInput = "200";

    [ObservableProperty]
    private string _phaseRegionHighHzInput = "2000";

    /// <summary>
    /// This hint tells the user to right-drag on the phase chart to pick the region.
    /// </summary>
    [ObservableProperty]
    private string _phaseRegionInfoLine = "Right-drag on phase chart to select region.";

    [ObservableProperty]
    private string _phaseRegionTrustBanner = string.Empty;

    /// <summary>
    /// Index 2 selects the third entry of PhaseFirExportModeOptions, "Phase-only safe (default)".
    /// Reordering that list changes what this default means.
    /// </summary>
    [ObservableProperty]
    private int _phaseFirExportModeIndex = 2;

    /// <summary>
    /// Speaker way types start with "Auto", followed by seven named ways.
    /// </summary>
    public IReadOnlyList<string> FirSpeakerWayTypeOptions { get; } =
        ["Auto", "Sub", "Low", "Mid", "High", "Treble", "Horn", "Fullrange"];

    /// <summary>
    /// Tap counts are powers of two from 512 to 4096, kept as strings.
    /// </summary>
    public IReadOnlyList<string> PhaseFirTapCountOptions { get; } = ["512", "1024", "2048", "4096"];

    public IReadOnlyList<string> PhaseFirExportModeOptions { get; } =
        ["Phase-only", "Magnitude + Phase", "Phase-only safe (default)"];

    /// <summary>
    /// There are five export formats. The order of the strings is the order the combo shows.
    /// </summary>
    public IReadOnlyList<string> PhaseFirExportFormatOptions { get; } =
        ["Generic TXT", "Generic CSV", "Galbevel FIR", "Generic WAV", "DALVEVO Galbevel FIR"];

    /// <summary>
    /// The auto FIR texts start empty. Previewing is allowed from the start.
    /// </summary>
    [ObservableProperty]
    private string _autoFirPreviewStatsLine = string.Empty;

    [ObservableProperty]
    private string _autoFirLatencyLine = string.Empty;

    [ObservableProperty]
    private string _autoFirExportBlockedReason = string.Empty;

    [ObservableProperty]
    private bool _autoFirCanPreview = true;

    [ObservableProperty]
    private string _autoFirDelayAdvisorLine = string.Empty;

    [ObservableProperty]
    private string _autoFirExportWarningLine = string.Empty;

    [ObservableProperty]
    private string _autoFirWideBandWarningLine = string.Empty;

    [ObservableProperty]
    private string _autoFirMagnitudeSafetyBadge = string.Empty;

    [ObservableProperty]
    private string _autoFirMagnitudeStatusLine = string.Empty;

    [ObservableProperty]
    private string _autoFirPhasePreviewStatusLine = string.Empty;

    /// <summary>
    /// The magnitude badge starts as LabOnly.
    /// </summary>
    private FirMagnitudeSafetyBadge _autoFirMagnitudeBadge = FirMagnitudeSafetyBadge.LabOnly;

    /// <summary>
    /// Compact phase tools lines start as "—" placeholders.
    /// </summary>
    [ObservableProperty]
    private string _compactPhaseToolsRegionLine = "— Hz → — Hz";

    [ObservableProperty]
    private string _compactPhaseToolsDelayLine = "—";

    [ObservableProperty]
    private string _compactPhaseToolsCohLine = "—";

    [ObservableProperty]
    private string _compactPhaseToolsStatusTooltip = string.Empty;

    [ObservableProperty]
    private string _compactAutoPhaseResultLine = string.Empty;

    /// <summary>
    /// MinValue marks that the phase tools UI has never been refreshed.
    /// </summary>
    private DateTime _lastPhaseToolsUiRefreshUtc = DateTime.MinValue;

    /// <summary>
    /// PhaseToolsUi is a single get-only instance, so bindings to its members stay attached.
    /// </summary>
    public PhaseToolsUiState PhaseToolsUi { get; } = new();

    /// <summary>
    /// The cached FIR plan key starts empty.
    /// </summary>
    private string _cachedPhaseZeroFirPlanKey = string.Empty;

    /// <summary>
    /// Two pink noise modes: Random and Pseudorandom.
    /// </summary>
    public ObservableCollection<PinkNoiseModeUiItem> PinkNoiseModeOptions { get; } = new()
    {
        new PinkNoiseModeUiItem(PinkNoiseMode.RandomKellet, "Random"),
        new PinkNoiseModeUiItem(PinkNoiseMode.PseudorandomPeriodic, "Pseudorandom")
    };

    /// <summary>
    /// Infinite is the only capture mode offered, and the active mode starts as Infinite.
    /// </summary>
    private PinkRtaCaptureMode _activePinkCaptureMode = PinkRtaCaptureMode.Infinite;

    public ObservableCollection<PinkRtaCaptureModeUiItem> PinkRtaCaptureModeOptions { get; } = new()
    {
        new PinkRtaCaptureModeUiItem(PinkRtaCaptureMode.Infinite, "Infinite")
    };

    /// <summary>
    /// The selected mode comes from PinkRtaCaptureModeHelper.DefaultMeasureCaptureMode, and each
    /// change re-notifies PinkRtaCaptureStatusLine.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("PinkRtaCaptureStatusLine")]
    private PinkRtaCaptureMode _selectedPinkRtaCaptureMode = PinkRtaCaptureModeHelper.DefaultMeasureCaptureMode;

    [ObservableProperty]
    private string _pinkRtaCaptureStatusLine = string.Empty;

    /// <summary>
    /// The RTA display level context starts Empty and the mic LED diagnostic state starts empty.
    /// </summary>
    private RtaDisplayedLevelPipeline.Context _lastRtaDisplayLevelContext = RtaDisplayedLevelPipeline.Context.Empty;
    private string _lastMicLedDiagState = string.Empty;

    /// <summary>
    /// Polarity and correlation lines start at "—". The warning line starts empty.
    /// </summary>
    [ObservableProperty]
    private string _operatorPolarityConfidenceLine = "—";

    [ObservableProperty]
    private string _operatorCorrelationTrustLine = "—";

    [ObservableProperty]
    private string _operatorLastStablePolarityLine = "—";

    [ObservableProperty]
    private string _operatorPolarityWarningLine = string.Empty;

    /// <summary>
    /// The row label and tooltip are Vietnamese.
    /// </summary>
    [ObservableProperty]
    private string _operatorPolarityRowLabel = "Cực tính";

    [ObservableProperty]
    private string _operatorPolarityTooltip = "Cực tính từ dual-score IR/phase (ngưỡng 50%). Tương quan alignment là chỉ số riêng.";

    /// <summary>
    /// Pre-armed display pipeline, display timing tracker and room EQ plan builder are created once
    /// for the view model's lifetime.
    /// </summary>
    private readonly PreArmedMeasurementDisplayPipeline _preArmedDisplayPipeline = new();
    private readonly MeasureDisplayTimingTracker _measureDisplayTiming = new();
    private string _displayPipelineStatus = string.Empty;
    /// <summary>
    /// -1 means no run has had its ref-path diagnostic yet.
    /// </summary>
    private int _lastRefPathDiagnosticRunId = -1;
    private readonly RoomEqPlanBuilder _roomEqPlanBuilder = new();

    /// <summary>
    /// A status message change also re-evaluates CanSaveRoomAverage and HasRoomEqMeasurement, so
    /// those flags follow the message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("CanSaveRoomAverage")]
    [NotifyPropertyChangedFor("HasRoomEqMeasurement")]
    private string _roomEqStatusMessage = string.Empty;

    /// <summary>
    /// Ambient RTA: live overlay; NAudio tears down when <c>false</c>. The play button text and
    /// active state are derived from this flag and re-notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("RtaDisplayStatusLine")]
    [NotifyPropertyChangedFor("OperatorPinkRtaPlayButtonText")]
    [NotifyPropertyChangedFor("OperatorPinkRtaPlayIsActive")]
    private bool _ambientRtaLiveEnabled = true;

    /// <summary>
    /// Pink RTA play and ambient RTA both start active, and both re-notify the play button text and
    /// active state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("OperatorPinkRtaPlayButtonText")]
    [NotifyPropertyChangedFor("OperatorPinkRtaPlayIsActive")]
    private bool _pinkRtaPlayActive = true;

    /// <summary>
    /// Three analysis profiles: Fast, Smooth and Smaart-like.
    /// </summary>
    public ObservableCollection<RtaAnalysisProfileUiItem> RtaAnalysisProfileOptions { get; } = new()
    {
        new RtaAnalysisProfileUiItem(RtaAnalysisProfile.Fast, "Fast"),
        new RtaAnalysisProfileUiItem(RtaAnalysisProfile.Smooth, "Smooth"),
        new RtaAnalysisProfileUiItem(RtaAnalysisProfile.SmaartLike, "Smaart-like")
    };

    /// <summary>
    /// Changing the profile re-notifies the status line, the effective FFT size and the chart FPS.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("RtaDisplayStatusLine")]
    [NotifyPropertyChangedFor("EffectiveRtaFftSize")]
    [NotifyPropertyChangedFor("RtaChartFps")]
    private RtaAnalysisProfile _selectedRtaAnalysisProfile = RtaAnalysisProfile.Smooth;

    /// <summary>
    /// The user's selected profile and the effective profile are separate fields and both start at
    /// Smooth.
    /// </summary>
    private RtaAnalysisProfile _effectiveRtaAnalysisProfile = RtaAnalysisProfile.Smooth;

    /// <summary>
    /// Temporal speed is stored as the string "Slow".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("RtaDisplayStatusLine")]
    [NotifyPropertyChangedFor("RtaTemporalCornerOverlayLabel")]
    private string _selectedRtaChartTemporalSpeed = "Slow";

    /// <summary>
    /// The speed, display style and live source option lists start empty here.
    /// </summary>
    public ObservableCollection<RtaChartTemporalAveragingHelper.SpeedUiItem> RtaChartTemporalSpeedOptions { get; } = new();

    public ObservableCollection<RtaChartDisplayStyleUiItem> RtaChartDisplayStyleOptions { get; } = new();

    public ObservableCollection<RtaLiveSourceUiItem> RtaLiveSourceOptions { get; } = new();

    /// <summary>
    /// The live source is an id string, starting at "mic", and changing it re-notifies the status
    /// line and source overlay label.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("RtaDisplayStatusLine")]
    [NotifyPropertyChangedFor("RtaLiveSourceOverlayLabel")]
    private string _selectedRtaLiveSourceId = "mic";

    private readonly RtaCoherenceAccumulator _rtaCoherenceAccumulator = new();

    /// <summary>
    /// Two level modes: relative 0 dB and absolute dBFS. The relative mode is selected by default.
    /// </summary>
    public ObservableCollection<RtaDisplayLevelModeUiItem> RtaDisplayLevelModeOptions { get; } = new()
    {
        new RtaDisplayLevelModeUiItem(RtaDisplayLevelMode.RelativeNormalized, "Relative 0 dB"),
        new RtaDisplayLevelModeUiItem(RtaDisplayLevelMode.AbsoluteDbfsBand, "Absolute dBFS")
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor("RtaDisplayStatusLine")]
    private RtaDisplayLevelMode _selectedRtaDisplayLevelMode = RtaDisplayLevelMode.RelativeNormalized;

    /// <summary>
    /// Three line modes. Changing the mode also re-notifies the fine-resolution LF warning and its
    /// visibility.
    /// </summary>
    public ObservableCollection<RtaDisplayLineModeUiItem> RtaDisplayLineModeOptions { get; } = new()
    {
        new RtaDisplayLineModeUiItem(RtaDisplayLineMode.SmoothLine, "Smooth Line"),
        new RtaDisplayLineModeUiItem(RtaDisplayLineMode.SmoothLineWithPoints, "Smooth + Points"),
        new RtaDisplayLineModeUiItem(RtaDisplayLineMode.BandedPoints, "Banded Points")
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor("RtaDisplayStatusLine")]
    [NotifyPropertyChangedFor("RtaFineResolutionLfWarning")]
    [NotifyPropertyChangedFor("ShowRtaFineResolutionLfWarning")]
    private RtaDisplayLineMode _selectedRtaDisplayLineMode = RtaDisplayLineMode.SmoothLine;

    /// <summary>
    /// Spectrum smoother and input level change tracker are created once. The last smoothing
    /// resolution starts at the default fractional octave.
    /// </summary>
    private readonly RtaSpectrumDisplaySmoother _rtaSpectrumDisplaySmoother = new();
    private readonly RtaInputLevelChangeTracker _rtaInputLevelChangeTracker = new();
    private RtaDisplayResolution _rtaLastSmoothResolution = RtaDisplayResolutionHelper.DefaultFractionalOctave;

    /// <summary>
    /// The general resolution list has seven entries including Raw. The chart band list below has
    /// the same six octave entries without Raw.
    /// </summary>
    public ObservableCollection<RtaDisplayResolutionUiItem> RtaDisplayResolutionOptions { get; } = new()
    {
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Raw, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Raw)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave1, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave1)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave3, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave3)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave6, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave6)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave12, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave12)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave24, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave24)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave48, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave48))
    };

    public ObservableCollection<RtaDisplayResolutionUiItem> RtaChartOctaveBandOptions { get; } = new()
    {
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave1, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave1)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave3, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave3)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave6, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave6)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave12, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave12)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave24, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave24)),
        new RtaDisplayResolutionUiItem(RtaDisplayResolution.Octave48, RtaDisplayResolutionHelper.ToDisplayLabel(RtaDisplayResolution.Octave48))
    };

    /// <summary>
    /// The resolution starts at DefaultFractionalOctave, and each change re-notifies the status
    /// line and octave overlay label.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("RtaDisplayStatusLine")]
    [NotifyPropertyChangedFor("RtaOctaveCornerOverlayLabel")]
    private RtaDisplayResolution _selectedRtaDisplayResolution = RtaDisplayResolutionHelper.DefaultFractionalOctave;

    /// <summary>
    /// Sequence numbers and log guards start at -1, a value no analyzed sequence takes.
    /// </summary>
    private long _lastRtaAnalyzedSequence = -1;
    private long _rtaStaleSequenceLogged = -1;
    private long _rtaChartSkipNotActiveLogged = -1;
    private long _rtaWarmingUpLogged = -1;
    /// <summary>
    /// The pause message starts empty and the magnitude axis limits start NaN, meaning none
    /// applied.
    /// </summary>
    private string _rtaDisplayPauseMessage = string.Empty;
    private double _rtaMagnitudeAxisAppliedMin = double.NaN;
    private double _rtaMagnitudeAxisAppliedMax = double.NaN;
    private readonly RtaMeasureAccumulator _rtaMeasureAccumulator = new();

    [ObservableProperty]
    private string _safeShellRoutingSummaryLine = string.Empty;

    /// <summary>
    /// Fine phase view starts Disabled, smart delay lock Inactive, and the sample history empty.
    /// </summary>
    private FinePhaseViewState _finePhaseViewState = FinePhaseViewState.Disabled;
    private readonly List<double> _smartDelaySampleHistory = new();
    private SmartDelayLockState _smartDelayLockState = SmartDelayLockState.Inactive;
    private SmartFirRecommendation _smartFirRecommendation = new();

    /// <summary>
    /// The smart FIR assistant starts expanded.
    /// </summary>
    [ObservableProperty]
    private bool _smartFirAssistantExpanded = true;

    /// <summary>
    /// The armed measurement profile starts at SmartAuto.
    /// </summary>
    private SweepTestMeasurementMode _armedMeasureSelectedProfile = SweepTestMeasurementMode.SmartAuto;

    /// <summary>
    /// Snapshots are added at run time. -1 below means no overlay reapply has happened yet.
    /// </summary>
    public ObservableCollection<MeasurementSnapshotItemViewModel> MeasurementSnapshots { get; } = new();

    private int _lastSnapshotOverlayReapplyCount = -1;
    /// <summary>
    /// Chart auto-fit starts enabled. The feedback peak frequency starts NaN, meaning no peak.
    /// </summary>
    private bool _chartDisplayAutoFitEnabled = true;
    private string _feedbackWatchWarningLine = string.Empty;
    private double _feedbackWatchPeakHz = double.NaN;
    /// <summary>
    /// A reused StringBuilder for sweep analysis timing. It must be cleared between runs to keep
    /// logs separate.
    /// </summary>
    private readonly StringBuilder _sweepAnalysisTimingLog = new();

    [ObservableProperty]
    private string _lastSweepQualityStatus = "—";

    /// <summary>
    /// Safe-shell live and last level lines start with their labels and "—".
    /// </summary>
    [ObservableProperty]
    private string _safeShellLiveRefLine = "Live REF: —";

    [ObservableProperty]
    private string _safeShellLiveMicLine = "Live MIC: —";

    [ObservableProperty]
    private string _safeShellLastRefLine = "Last REF: —";

    [ObservableProperty]
    private string _safeShellLastMicLine = "Last MIC: —";

    [ObservableProperty]
    private string _safeShellLastCorrLine = "Corr: —";

    [ObservableProperty]
    private string _safeShellLowCorrelationWarningText = string.Empty;

    [ObservableProperty]
    private string _refPathFilteredWarningText = string.Empty;

    /// <summary>
    /// The sweep coherence overlay is on by default.
    /// </summary>
    [ObservableProperty]
    private bool _sweepCoherenceOverlayEnabled = true;

    /// <summary>
    /// Changing the render diagnostic summary re-notifies the coherence overlay tooltip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("NoiseTfCoherenceOverlayTooltip")]
    private string _noiseTfCoherenceRenderDiagSummary = string.Empty;

    /// <summary>
    /// The IR polarity snapshot starts Empty and the plot model id starts as Guid.Empty.
    /// </summary>
    private SweepIrPolarityChartSnapshot _lastIrPolarityChartSnapshot = SweepIrPolarityChartSnapshot.Empty;
    private Guid _irPlotModelId = Guid.Empty;

    /// <summary>
    /// Each IR chart diagnostic field starts at "—" and is replaced when the IR chart renders.
    /// </summary>
    [ObservableProperty]
    private string _irChartDiagRawDirectSample = "—";

    [ObservableProperty]
    private string _irChartDiagPolarityDirectSample = "—";

    [ObservableProperty]
    private string _irChartDiagSampleOffset = "—";

    [ObservableProperty]
    private string _irChartDiagRawSignedPeak = "—";

    [ObservableProperty]
    private string _irChartDiagPolaritySignedPeak = "—";

    [ObservableProperty]
    private string _irChartDiagFirstExcursionSign = "—";

    [ObservableProperty]
    private string _irChartDiagPositivePeak = "—";

    [ObservableProperty]
    private string _irChartDiagNegativePeak = "—";

    [ObservableProperty]
    private string _irChartDiagCentralDirectPeak = "—";

    [ObservableProperty]
    private string _irChartDiagOppositeRingingPeak = "—";

    [ObservableProperty]
    private string _irChartDiagDominance = "—";

    [ObservableProperty]
    private string _irChartDiagDirectToOpposite = "—";

    [ObservableProperty]
    private string _irChartDiagDirectToLocalRms = "—";

    [ObservableProperty]
    private string _irChartDiagPreArrivalEnergy = "—";

    [ObservableProperty]
    private string _irChartDiagPostArrivalEnergy = "—";

    [ObservableProperty]
    private string _irChartDiagBand300To800 = "—";

    [ObservableProperty]
    private string _irChartDiagBand800To2000 = "—";

    [ObservableProperty]
    private string _irChartDiagBand2000To6000 = "—";

    [ObservableProperty]
    private string _irChartDiagIrResult = "—";

    [ObservableProperty]
    private string _irChartDiagPhaseResult = "—";

    [ObservableProperty]
    private string _irChartDiagFinalResult = "—";

    [ObservableProperty]
    private string _irChartDiagCalibratedSignedPeak = "—";

    [ObservableProperty]
    private string _irChartDiagBaselineSign = "—";

    [ObservableProperty]
    private string _irChartDiagFinalSign = "—";

    [ObservableProperty]
    private string _irChartDiagPolaritySource = "—";

    [ObservableProperty]
    private string _irChartDiagDecisionReason = "—";

    [ObservableProperty]
    private string _irChartDiagBand = "—";

    [ObservableProperty]
    private string _irChartDiagDisplayAudit = "—";

    /// <summary>
    /// The weak-signal note starts empty, and the polarity calibration text starts in Vietnamese.
    /// </summary>
    [ObservableProperty]
    private string _irChartWeakSignalNote = string.Empty;

    [ObservableProperty]
    private string _sweepPolarityCalibrationStatusText = "Cực tính tương đối theo chuỗi đo";

    /// <summary>
    /// The invariant status line is a plain property starting empty.
    /// </summary>
    public string SweepMagnitudeInvariantStatusLine { get; private set; } = string.Empty;

    [ObservableProperty]
    private string _lastSweepPlotFailureReason = string.Empty;

    public ObservableCollection<SweepPolarityTargetModeUiItem> SweepPolarityTargetModeOptions { get; } = new();

    [ObservableProperty]
    private string _sweepPolarityCardModeHint = string.Empty;

    /// <summary>
    /// Each PointCollection starts empty, so the polarity card draws nothing until waveform and
    /// peak points are assigned.
    /// </summary>
    [ObservableProperty]
    private PointCollection _sweepPolarityCardWaveformPoints = new();

    [ObservableProperty]
    private PointCollection _sweepPolarityCardMainPeakPoints = new();

    /// <summary>
    /// Stable512k matches _lastMeasureSweepQuality. The quality option list starts empty.
    /// </summary>
    [ObservableProperty]
    private SweepQuality _selectedSweepQuality = SweepQuality.Stable512k;

    public ObservableCollection<SweepQualityUiItem> SweepQualityOptions { get; } = new();

    /// <summary>
    /// NaN marks that no sweep capture level has been recorded yet.
    /// </summary>
    private double _lastSweepCaptureRefDbfs = double.NaN;
    private double _lastSweepCaptureMicDbfs = double.NaN;

    /// <summary>
    /// Quality advisor texts start empty.
    /// </summary>
    [ObservableProperty]
    private string _qualityAdvisorMetricsLine = string.Empty;

    [ObservableProperty]
    private string _qualityAdvisorSuggestedAction = string.Empty;

    [ObservableProperty]
    private string _qualityAdvisorSuggestedActionBrief = string.Empty;

    public ObservableCollection<SweepTestMeasurementModeUiItem> SweepTestMeasurementModeOptions { get; } = new();

    [ObservableProperty]
    private string _sweepTestMeasurementModeHint = string.Empty;

    /// <summary>
    /// The imported sweep trace overlay is shown by default.
    /// </summary>
    private bool _showImportedSweepTraceOverlay = true;

    /// <summary>
    /// Sweep banner and smoothing lines are plain properties starting empty.
    /// </summary>
    public string SweepTrebleWarningBanner { get; private set; } = string.Empty;

    public string SweepChartSmoothingStatusLine { get; private set; } = string.Empty;

    public string SweepChartSmoothingCompareHint { get; private set; } = string.Empty;

    /// <summary>
    /// The three TF phase modes; the default "Zero-Ref" is the third.
    /// </summary>
    public IReadOnlyList<string> TfPhaseDisplayModeOptions { get; } = ["Raw", "Delay-Comp", "Zero-Ref"];

    [ObservableProperty]
    private string _selectedTfPhaseDisplayMode = "Zero-Ref";

    /// <summary>
    /// The phase convention defaults to SmaartCompatible.
    /// </summary>
    [ObservableProperty]
    private PhaseDisplayConvention _phaseDisplayConvention = PhaseDisplayConvention.SmaartCompatible;

    public string TfPhaseDisplayDiagnosticLine { get; private set; } = string.Empty;

    /// <summary>
    /// A one-slot SemaphoreSlim makes offline/live mode switches run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _offlineLiveModeSwitchLock = new(1, 1);

    /// <summary>
    /// Two-speaker auto align is on by default, and each change re-notifies
    /// ShowTwoSpeakerAutoAlignUi.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowTwoSpeakerAutoAlignUi")]
    private bool _enableTwoSpeakerAutoAlign = true;

    /// <summary>
    /// The live RTA render session starts at 1. The wake coalescer merges UI wake-ups for RTA
    /// rendering.
    /// </summary>
    private long _liveRtaRenderSession = 1;
    private readonly UiRenderWakeCoalescer _rtaUiWake = new();

    /// <summary>
    /// UI performance starts from the standard options, which the "Standard" display and status
    /// text below describe.
    /// </summary>
    public UiPerformanceOptions UiPerformance { get; } = UiPerformanceOptions.CreateStandard();

    [ObservableProperty]
    private string _uiPerformanceModeDisplay = "Standard";

    [ObservableProperty]
    private string _uiPerformanceStatusLine = "UI Standard · Chart 20 fps · Meter 20 fps";

    [ObservableProperty]
    private string _renderModeDisplay = "GPU";

    /// <summary>
    /// -1 means no inspector tab index has been saved.
    /// </summary>
    private int _savedInspectorTabIndex = -1;
    private VerifiedAfterPhaseViewState _verifiedAfterPhase = VerifiedAfterPhaseViewState.Empty;

    /// <summary>
    /// Being private, this constructor can only be called from code inside MainViewModel.
    /// Everything up to the finally runs with _mainViewModelInitializing set. If a step throws, the
    /// finally still runs, the exception then leaves the constructor, and the startup scheduling
    /// after the finally never happens.
    /// </summary>
    private MainViewModel(IAudioEngine audioEngine, IAudioBackendAdapter backendAdapter)
    {
        // Set first so handlers triggered by the many property assignments below can tell they are
        // running during startup.
        _mainViewModelInitializing = true;
        try
        {
            // The engine and adapter are stored before WireAudioIoRuntimeFaultSources and the
            // coordinators use them.
            _audioEngine = audioEngine;
            _audioBackendAdapter = backendAdapter;
            WireAudioIoRuntimeFaultSources(_audioEngine);
            // Each coordinator receives this while construction is still under way, so it sees a
            // partly initialised view model.
            _measurementOrchestrator = new MeasurementOrchestrator(this);
            _audioDeviceCoordinator = new AudioDeviceCoordinator(this);
            _sessionCoordinator = new SessionCoordinator(this);
            // The view binds to the spectrogram buffer's own Image instance.
            SpectrogramImage = _spectrogramBuffer.Image;
            // The lambdas read AnalysisPlot and the last measured frequency/dB arrays when
            // ManualEq calls them, not now. This matters because plot creation is only scheduled
            // at the end of the constructor.
            ManualEq = new ManualEqEditorViewModel(
                () => AnalysisPlot,
                PushToast,
                () => (_lastMeasuredFreq, _lastMeasuredDb));
            // Manual EQ property changes are routed to the app-settings handler for as long as
            // ManualEq lives.
            ManualEq.PropertyChanged += OnManualEqPropertyChangedForAppSettings;
            ZenveTecDiag.DumpChanged += OnZenveTecDiagDumpChanged;

            // Presets are copied in service order. The Flat lookup at 1854 searches this list.
            foreach (TargetCurvePresetItem preset in _targetCurveService.GetSelectablePresets())
            {
                TargetCurvePresets.Add(preset);
            }

            PopulateAnalysisModeOptionsForBuild();
            // Index 0 requires PopulateAnalysisModeOptionsForBuild to have added at least one
            // item; an empty list throws here.
            SelectedAnalysisModeItem = AnalysisModeOptions[0];
            InitializeSweepTestMeasurementModeOptions();
            InitializeSweepPolarityTargetModeOptions();

            // The order is fixed: Galbevel Reference first, External Target File second.
            GalbevelLockedTargetModes.Add(new GalbevelLockedTargetModeUiItem(GalbevelLockedTargetMode.GalbevelReference, "Galbevel Reference"));
            GalbevelLockedTargetModes.Add(new GalbevelLockedTargetModeUiItem(GalbevelLockedTargetMode.CustomCurve, "External Target File"));
            // Index 0 is the Galbevel Reference entry added just above, so that is the startup target
            // mode.
            SelectedGalbevelLockedTargetModeItem = GalbevelLockedTargetModes[0];

            // Six speaker models are added in a fixed order, and DefaultGalbevel is first.
            GalbevelSpeakerModelItems.Add(new GalbevelSpeakerModelUiItem(GalbevelSpeakerModelPreset.DefaultGalbevel, "Default Galbevel"));
            GalbevelSpeakerModelItems.Add(new GalbevelSpeakerModelUiItem(GalbevelSpeakerModelPreset.VF5, "VF5"));
            GalbevelSpeakerModelItems.Add(new GalbevelSpeakerModelUiItem(GalbevelSpeakerModelPreset.VF4Pro, "VF4 Pro"));
            GalbevelSpeakerModelItems.Add(new GalbevelSpeakerModelUiItem(GalbevelSpeakerModelPreset.VF3, "VF3"));
            GalbevelSpeakerModelItems.Add(new GalbevelSpeakerModelUiItem(GalbevelSpeakerModelPreset.F12Monitor, "F12 Monitor"));
            GalbevelSpeakerModelItems.Add(new GalbevelSpeakerModelUiItem(GalbevelSpeakerModelPreset.Sub50, "Sub 50"));
            // Index 0 is Default Galbevel, the first model added above.
            SelectedGalbevelSpeakerModelItem = GalbevelSpeakerModelItems[0];

            // Five vocal profiles are added, and index 0 (Flat) is selected.
            VocalTargetProfileOptions.Add(new VocalTargetProfileUiItem(VocalTargetProfile.Flat, "Flat"));
            VocalTargetProfileOptions.Add(new VocalTargetProfileUiItem(VocalTargetProfile.VocalWarm, "Vocal Warm"));
            VocalTargetProfileOptions.Add(new VocalTargetProfileUiItem(VocalTargetProfile.VocalClear, "Vocal Clear"));
            VocalTargetProfileOptions.Add(new VocalTargetProfileUiItem(VocalTargetProfile.GalbevelSignatureVocal, "Galbevel Signature Vocal"));
            VocalTargetProfileOptions.Add(new VocalTargetProfileUiItem(VocalTargetProfile.CustomPoints, "Custom (Hz / dB)"));
            SelectedVocalTargetProfileItem = VocalTargetProfileOptions[0];

            // Default custom points: 80 Hz −2 dB, 200 Hz 0, 400 Hz +1, 1 kHz 0, 3 kHz +2 and 8 kHz
            // −1, in rising frequency order.
            VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = 80, GainDb = -2 });
            VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = 200, GainDb = 0 });
            VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = 400, GainDb = 1 });
            VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = 1000, GainDb = 0 });
            VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = 3000, GainDb = 2 });
            VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = 8000, GainDb = -1 });

            // The handler is attached before any band is added, so later band additions all reach
            // it.
            PeqBands.CollectionChanged += OnPeqBandsCollectionChanged;
            // Measure can only run with devices listed, so any change to the input or output lists
            // re-queries the Measure command and the readiness commands.
            MicInputs.CollectionChanged += (_, _) =>
            {
                MeasureCommand.NotifyCanExecuteChanged();
                NotifyReadinessMeasureCommands();
            };
            Outputs.CollectionChanged += (_, _) =>
            {
                MeasureCommand.NotifyCanExecuteChanged();
                NotifyReadinessMeasureCommands();
            };
            // The readiness commands and the CI pipeline share CanMeasure, which also reads the
            // run gate and the analysis state, and the mic raw test reads the same mic, measuring
            // and gate state; they follow every re-query of the Measure command.
            MeasureCommand.CanExecuteChanged += (_, _) =>
            {
                NotifyReadinessMeasureCommands();
                RunCiModePipelineCommand.NotifyCanExecuteChanged();
                RunMainMicRawTestCommand.NotifyCanExecuteChanged();
            };

            // Five steps, numbered 1–5. SyncWizardUi runs only after all are added so it sees the
            // full list.
            WizardSteps.Add(new WizardStepViewModel { StepNumber = 1, Title = "Setup" });
            WizardSteps.Add(new WizardStepViewModel { StepNumber = 2, Title = "Measure" });
            WizardSteps.Add(new WizardStepViewModel { StepNumber = 3, Title = "Analyze" });
            WizardSteps.Add(new WizardStepViewModel { StepNumber = 4, Title = "Suggest EQ" });
            WizardSteps.Add(new WizardStepViewModel { StepNumber = 5, Title = "Export Center" });
            SyncWizardUi();

            // The input, output and mic-cal badges are kept in fields so they can be updated in
            // place. The "Solver ready" badge is reachable only through StatusBadges. Collection
            // order is input, output, mic cal, solver.
            _ioBadgeInput = new StatusBadgeItem("Input: đang tải…", StatusBadgeKind.Neutral);
            _ioBadgeOutput = new StatusBadgeItem("Output: đang tải…", StatusBadgeKind.Neutral);
            StatusBadges.Add(_ioBadgeInput);
            StatusBadges.Add(_ioBadgeOutput);
            _micCalibrationBadge = new StatusBadgeItem("Mic cal: chưa có", StatusBadgeKind.Neutral);
            StatusBadges.Add(_micCalibrationBadge);
            StatusBadges.Add(new StatusBadgeItem("Solver ready", StatusBadgeKind.Neutral));

            // A valid 48 kHz selection is set before settings load. It is set again at 1866 from
            // CurrentSampleRatePreference, after saved settings and the refreshed combo options
            // are known.
            SelectedSampleRate = FormatLocalizedSampleRateOption(IoSampleRatePreference.Rate48000);
            SelectedBuffer = "Auto";
            SelectedSignalType = "Pink noise";
            // Flat is chosen if present, otherwise the first preset, and null if the list is
            // empty.
            SelectedTargetPreset = TargetCurvePresets.FirstOrDefault(p => p.Preset == TargetCurvePreset.Flat)
                ?? TargetCurvePresets.FirstOrDefault();
            SelectedSmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;

            // These syncs run before settings load, so the header, I/O health and analysis session
            // start from defaults.
            RefreshNextStep();
            SyncHeaderMetrics();
            SyncHeaderIoHealth();
            ResetAnalysisSession(false);
            EnsurePhaseToolsDashboardPlots();
            SyncSuggestedEqBandsFlag();
            // The steps after this line re-derive combos, options and presets from whatever the
            // saved settings set.
            TryApplyUserSettingsFromDisk();
            RefreshSampleRateComboOptions();
            SelectedSampleRate = FormatLocalizedSampleRateOption(CurrentSampleRatePreference);
            // Runs after the second sample-rate assignment, so it sees the final startup
            // preference.
            LogSampleRatePolicyStartup();
            InitializeSweepQualityOptions();
            ApplyExcitationSignalViewDefaults();
            InitializeMeasurementSetupUi();
            InitializeRtaChartCornerControls();
            InitDelayLockDefaults();
            InitializePhaseToolsUiOnce();
            // Refreshing the preset list comes before syncing the selection from state, since the
            // selection must point at an item in the refreshed list.
            RefreshGalbevelLockedPresetList();
            SyncGalbevelLockedPresetSelectionFromState();
            RefreshGalbevelFamilySummaryLine();
            RefreshGalbevelEqPresetEntries();
            InitializeAutoEqWizard();

            // The engine mode display takes the backend adapter's display name.
            AudioEngineMode = _audioBackendAdapter.DisplayName;
            if (string.IsNullOrWhiteSpace(SelectedAudioBackendName))
            {
                SelectedAudioBackendName = _audioBackendAdapter.Kind.ToString();
            }

            // The last step inside the try, so update state is set up only after settings have
            // been applied.
            InitializeAboutUpdateState();
        }
        finally
        {
            // Cleared before the operator-mode, flow and clean-UI refreshes below, so those run as
            // normal updates. They also run when the try block threw, before the exception
            // continues outward.
            _mainViewModelInitializing = false;
            ActivateStartupOperatorMeasurementMode();
            SyncMeasurementFlowState();
            NotifyCleanOperatorUiChanged();
            RefreshOperatorCleanChartStatus();
        }

        // Subscribed only after initialisation, so the property assignments made during
        // construction do not reach the app-settings persist handler.
        PropertyChanged += OnMainViewModelPropertyChangedForAppSettings;
        RefreshSplWorkflowStatusUi();
        // Plot creation, device enumeration, the I/O health watch and the performance monitor are
        // started only after the view model is fully built.
        ScheduleAnalysisPlotCreation();
        ScheduleAudioDeviceEnumeration();
        StartAudioIoHealthWatch();
        InitializePerformanceMonitor();
        WarmPreArmedMeasurementDisplayPipeline();
        // Both refreshes are queued at Loaded priority and run after queued layout and render
        // work. If no Application exists, neither is queued.
        Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshAnalyzerSweepDelayOverlay), DispatcherPriority.Loaded);
        Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshMeasurementHealth), DispatcherPriority.Loaded);
    }
}
