/*
 * Declares the state of the main WPF view model. The view model is a partial ObservableObject
 * class that is also disposable and implements the IO test-center host and IO routing sink
 * interfaces. The code here has no methods: it holds private fields, constants for intervals,
 * levels and limits, and CommunityToolkit [ObservableProperty] fields from which the toolkit's
 * source generator builds public bindable properties. The state covers device and ASIO selection,
 * IO health watching, the AutoEq wizard, cable and IO checks, sweep measurement, live RTA, noise
 * transfer function, phase and FIR tools, and room EQ. Each non-constant field is per-instance
 * state shared by the class's methods, except one static flag that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Models.AutoEq;
using MineLix.Models.Diagnostics;
using MineLix.Models.MeasurementPackage;
using MineLix.Models.RoomEq;
using MineLix.Models.Update;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.CableTest;
using MineLix.Services.Measurement;
using MineLix.Services.Orchestration;
using MineLix.Services.Ui;
using MineLix.Views;
using MineLix.Views.SafeShell;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// A plain field, not an observable one: assigning it raises no PropertyChanged, so any bound
    /// property computed from it needs its own notification.
    /// </summary>
    private UpdateManifest _aboutAvailableManifest;

    /// <summary>
    /// The toolkit generates a public AboutUpdateIsChecking property from this field. Its setter
    /// compares old and new values with EqualityComparer.Default and raises PropertyChanging and
    /// PropertyChanged only when they differ, so setting true twice in a row notifies once.
    /// </summary>
    [ObservableProperty]
    private bool _aboutUpdateIsChecking;

    /// <summary>
    /// Generates SelectedAppTheme together with partial OnSelectedAppThemeChanging and
    /// OnSelectedAppThemeChanged hooks that the class may implement. Code that writes the backing
    /// field directly bypasses both the hooks and the change notification.
    /// </summary>
    [ObservableProperty]
    private AppThemeKind _selectedAppTheme;

    /// <summary>
    /// An int counter; in the default unchecked context, incrementing past int.MaxValue wraps to
    /// int.MinValue instead of throwing.
    /// </summary>
    private int _asioCaptureDiagGeneration;
    /// <summary>
    /// Held as a long, wide enough for a 64-bit millisecond tick count; a 32-bit millisecond count
    /// wraps after about 24.9 days (2^31 ms).
    /// </summary>
    private long _io1kHzCheckStartedTickCount;
    private int _io1kHzCaptureDiagLogTicks;

    /// <summary>
    /// A public const is copied into every assembly that reads it at compile time, so changing 32
    /// here does not reach already-built callers until they are rebuilt.
    /// </summary>
    public const int AsioChannelOptionCount = 32;

    /// <summary>
    /// A plain bool, unlike the depth counters below: it cannot record nested suppression, so
    /// whoever sets it has to clear it on every exit path.
    /// </summary>
    private bool _suppressAsioRoutingMemory;
    private int _audioSessionOwner;

    /// <summary>Include NAudio ASIO entries with <c>&lt;busy&gt;</c> sentinel channel counts in combobox populate (USB6 case, uninstalled probes removed by PortAudio).</summary>
    [ObservableProperty]
    private bool _showUnavailableAsioDrivers;

    private string _lastKnownAsioDriverName;
    private string _lastStableAsioDriverName;
    /// <summary>
    /// A depth counter rather than a bool, so nested entries can be counted. Each increment must be
    /// paired with a decrement, which a finally block guarantees even when an exception is thrown;
    /// otherwise the count never returns to zero.
    /// </summary>
    private int _asioDriverReconcileDepth;

    /// <summary>Hardware-test UI backend only (Shared / WASAPI / ASIO), separate from routing <see cref="AudioBackendMode"/>.</summary>
    [ObservableProperty]
    private AudioBackendUiOption _selectedAudioBackendUiOption;

    /// <summary>
    /// Generates SelectedAsioDriverName. For strings the change check is ordinal value equality, so
    /// null and the empty string count as different values and switching between them raises
    /// notification.
    /// </summary>
    [ObservableProperty]
    private string _selectedAsioDriverName;

    /// <summary>
    /// Same depth-counter pattern as the reconcile depth above, held in its own field so the two
    /// counts change independently.
    /// </summary>
    private int _asioDriverSelectionChangeDepth;

    /// <summary>
    /// Seconds, as doubles; a DispatcherTimer interval built from them goes through
    /// TimeSpan.FromSeconds. At 18 s versus 7 s, the disconnect delay is about 2.6 times the
    /// reconnect delay.
    /// </summary>
    private const double AudioIoAlertDisconnectDismissSeconds = 18d;
    private const double AudioIoAlertReconnectDismissSeconds = 7d;
    /// <summary>
    /// WPF DispatcherTimer: its Tick handler runs on the dispatcher thread the timer was created
    /// for, so a handler can touch bound properties directly but blocks the UI while it runs.
    /// </summary>
    private DispatcherTimer _audioIoAlertDismissTimer;

    /// <summary>
    /// Polling intervals in milliseconds: 250 ms is four checks per second, 1000 ms is one.
    /// </summary>
    private const double AudioIoHealthWatchActiveIntervalMs = 250d;
    private const double AudioIoHealthWatchIdleIntervalMs = 1000d;
    /// <summary>
    /// Two consecutive ticks span about 0.5 s at the 250 ms interval and about 2 s at the 1000 ms
    /// interval; a single tick stays below this count.
    /// </summary>
    private const int AudioIoFaultConfirmTicks = 2;
    private DispatcherTimer _audioIoHealthWatchTimer;
    /// <summary>
    /// volatile: each read sees the latest write from any thread rather than a cached value, but a
    /// check-then-set on it is still not atomic; that needs Interlocked or a lock.
    /// </summary>
    private volatile bool _audioIoDisconnectNotified;
    /// <summary>
    /// An int rather than a bool, which is the shape Interlocked.CompareExchange(ref x, 1, 0) and
    /// Interlocked.Exchange work with for an in-flight flag.
    /// </summary>
    private int _audioIoReconcileInFlight;
    private int _audioIoWatchTickCounter;
    private int _audioIoConsecutiveFaultTicks;
    private AudioIoFaultKind _lastConfirmedHardwareFaultKind;
    private long _lastCaptureActivityTickMs;
    /// <summary>
    /// Both this and the field above are long millisecond values. A deadline stored this way is a
    /// point in time, not a duration, so it has to be compared with the same tick source it was
    /// derived from.
    /// </summary>
    private long _captureIoWatchGraceUntilTickMs;

    /// <summary>
    /// Generates SelectedAudioRoutingPreset. For an enum the change check is value equality, so
    /// reselecting the current preset raises nothing and its Changed hook does not run.
    /// </summary>
    [ObservableProperty]
    private AudioRoutingPresetKind _selectedAudioRoutingPreset;

    private AudioRoutingSnapshot _lastAudioRoutingSnapshot;

    /// <summary>
    /// Public wizard defaults: 15 s of averaging inside a 30 s wall-clock ceiling leaves 15 s of
    /// headroom. As consts, their values are fixed at compile time in every reader.
    /// </summary>
    public const double AutoEqWizardDefaultAverageSeconds = 15d;
    public const double AutoEqWizardDefaultMaxWallClockSeconds = 30d;
    /// <summary>
    /// A text label, not a number. A third-octave step is a frequency ratio of 2^(1/3), about 1.26,
    /// so 1 kHz sits next to about 1.26 kHz.
    /// </summary>
    public const string AutoEqWizardDefaultSmoothing = "1/3 oct";

    /// <summary>
    /// Nullable wizard state: null means no value is held, which stays distinct from a real zero or
    /// the first enum member. A HasValue or null check has to come before .Value, which throws
    /// InvalidOperationException on null.
    /// </summary>
    private AutoEqWizardStep? _autoEqWizardCapturingStep;
    private double? _autoEqWizardCaptureWallSecondsOverride;
    private double? _autoEqWizardCaptureMinReadySecondsOverride;
    private PinkRtaCaptureMode? _autoEqWizardRestorePinkCaptureMode;
    private RtaDisplayResolution? _autoEqWizardRestoreRtaResolution;
    private RtaAnalysisProfile? _autoEqWizardPinnedRtaProfile;
    /// <summary>
    /// A nullable double, so an offset of 0 dB can be frozen and still be told apart from no frozen
    /// offset.
    /// </summary>
    private double? _autoEqWizardFrozenNormalizeOffsetDb;
    private bool _autoEqWizardNormalizeOffsetLogged;
    private AutoEqCaptureProfile _autoEqWizardCaptureProfile;
    private AutoEqMicLevelDuringMeasurementStatus _autoEqWizardLiveMicLevel;

    /// <summary>
    /// A 100 ms minimum interval caps live preview updates at 10 per second; 16 points is the floor
    /// set by the point-count constant on the next line.
    /// </summary>
    private const int AutoEqLivePreviewMinIntervalMs = 100;
    private const int AutoEqLivePreviewMinPointCount = 16;
    /// <summary>
    /// An int pending flag next to a long millisecond stamp. A plain 64-bit read can tear in a
    /// 32-bit process, whereas Interlocked.Read reads a long atomically.
    /// </summary>
    private int _autoEqLivePreviewDispatchScheduled;
    private long _autoEqLivePreviewLastAppliedMs;
    /// <summary>
    /// Arrays are reference types: assigning one of these to another field shares the same array,
    /// so writing an element through either name changes both.
    /// </summary>
    private double[] _autoEqLivePreviewRawFreq;
    private double[] _autoEqLivePreviewRawMag;
    private PlotModel _autoEqWizardPreviewPlot;

    /// <summary>
    /// Preflight tone: 1000 Hz for 5 s at -12 dBFS with 100 ms ramps. -12 dBFS is a linear peak of
    /// 10^(-12/20) ≈ 0.251 of full scale. At 48 kHz, 5 s is 240,000 samples and each 100 ms ramp is
    /// 4,800.
    /// </summary>
    private const double AutoEqPreflightToneFrequencyHz = 1000d;
    private const double AutoEqPreflightToneDurationSeconds = 5d;
    private const double AutoEqPreflightToneLevelDbFs = -12d;
    private const double AutoEqPreflightRampMs = 100d;
    private bool _isAutoEqSignalPreflightBusy;
    /// <summary>
    /// Token source and task pair. Cancel on the source only signals; the task ends when its work
    /// observes the token, so awaiting the task after cancelling is what confirms it has stopped.
    /// Cancel on a disposed source throws ObjectDisposedException.
    /// </summary>
    private CancellationTokenSource _autoEqPreflightCts;
    private Task _autoEqPreflightTask;
    /// <summary>
    /// A long sample index: at 48 kHz an int index would pass int.MaxValue after 2^31 / 48000 ≈
    /// 44,739 s, about 12.4 hours.
    /// </summary>
    private long _autoEqPreflightToneSampleIndex;
    /// <summary>
    /// Peak magnitudes as floats. A full-scale float sample has absolute value 1.0, so a peak of
    /// 0.251 corresponds to -12 dBFS.
    /// </summary>
    private float _autoEqPreflightMicPeakAbs;
    private float _autoEqPreflightRefPeakAbs;
    private LiveMeterSnapshot _lastLiveMeterSnapshot;
    private bool _showAutoEqPreflightWiringHint;
    private bool _preflightLiveMicToneDetected;
    private bool _preflightLiveRefToneDetected;
    private double _preflightLiveMicStability;
    private double _preflightLiveRefStability;

    /// <summary>
    /// The window and its view model are held as two references. Closing the window does not null
    /// either field by itself.
    /// </summary>
    private BandSplDashboardWindow _bandSplDashboardWindow;
    private BandSplDashboardViewModel _bandSplDashboardViewModel;
    private double[] _bandSplSelectedCentersHz;

    private bool _isBetaIoCheckBusy;
    private BetaIoCheckState _betaIoCheckState;
    private BetaIoCheckResult _betaIoCheckResult;
    /// <summary>
    /// A fingerprint string. C# string == is ordinal value comparison, so two fingerprints match
    /// only when every character matches, including case.
    /// </summary>
    private string _betaIoCheckRoutingFingerprint;
    private string _betaIoCheckActiveToneOutputsLog;
    private CancellationTokenSource _betaIoCheckCts;
    private Task _betaIoCheckToneTask;
    /// <summary>
    /// A long index, for the same overflow margin as the preflight tone index (an int would
    /// overflow after about 12.4 hours at 48 kHz).
    /// </summary>
    private long _betaIoCheckToneSampleIndex;
    /// <summary>
    /// Four float peak values for the two stereo output channels and the mic and ref inputs, each
    /// an absolute sample magnitude where 1.0 is full scale.
    /// </summary>
    private float _betaIoCheckStereoCh0PeakAbs;
    private float _betaIoCheckStereoCh1PeakAbs;
    private float _betaIoCheckMicPeakAbs;
    private float _betaIoCheckRefPeakAbs;
    private AutoEqSignalChannelStatus _betaIoCheckMicDisplayStatus;
    private AutoEqSignalChannelStatus _betaIoCheckRefDisplayStatus;
    private bool _betaIoCheckOutputOk;
    private BetaIoCheckTimingSession _betaIoCheckTimingSession;
    /// <summary>
    /// A double phase keeps small per-sample increments accurate. At 1 kHz and 48 kHz the increment
    /// is 2π·1000/48000 = 2π/48 ≈ 0.1309 rad.
    /// </summary>
    private double _betaIoCheckTonePhase;
    private bool _betaIoCheckPassRestoreAttempted;
    private BetaIoCheckPersistence.PassSnapshot _pendingBetaIoCheckPassFromDisk;
    private bool _betaIoCheckResumeLiveRtaRequested;

    private CableLoopbackDiagnosticResult _cableLoopbackDiagnosticResult;
    private string _cableLoopbackDiagnosticFingerprint;
    private bool _cableLoopbackDiagnosticPassed;

    /// <summary>
    /// 4096 samples counted across channels when interleaved: with two channels that is 2048
    /// frames, about 42.7 ms at 48 kHz. The whole cable test has a budget of 6000 ms.
    /// </summary>
    private const int MinCableCaptureInterleavedSamples = 4096;
    private const int CableTestTotalTimeoutMs = 6000;
    private bool _cableTestCaptureActive;
    private bool _cableTestStartedCapture;
    private bool _cableTestStartedPlayback;
    private bool _cableTestHadInputMonitor;
    private CancellationTokenSource _cableTestCts;
    /// <summary>
    /// A mono float array; like any array field it stays null until assigned.
    /// </summary>
    private float[] _cableTestReferenceMono;
    private CableSweepTestResult _lastCableTestResult;

    /// <summary>
    /// Generates SelectedCableTestMode. Writing _selectedCableTestMode directly instead of the
    /// property skips PropertyChanged, so a bound control keeps showing the old mode.
    /// </summary>
    [ObservableProperty]
    private CableTestMode _selectedCableTestMode;

    [ObservableProperty]
    private bool _showCableTestOverlay;

    private bool _cableTestMainChartSeriesSuppressed;
    /// <summary>
    /// A DispatcherTimer runs until Stop is called, and while it runs the dispatcher keeps it
    /// reachable. Through its Tick handler, the view model stays alive as well.
    /// </summary>
    private DispatcherTimer _cableTestLiveMeterTimer;
    /// <summary>
    /// A DateTime start; elapsed time computed from wall-clock time can jump if the system clock is
    /// adjusted, unlike a Stopwatch.
    /// </summary>
    private DateTime _cableTestLiveStartUtc;
    private int _cableTestLiveMicChannel;
    private int _cableTestLiveLogCounter;
    private bool _cableTestResponseSmoothEnabled;
    private bool _cableTestShowRawDebugResponse;

    private double _chartVerticalDisplayOffsetDb;

    private PhaseToolsExpandedWindow _phaseToolsExpandedWindow;
    private bool _isOpeningPhaseToolsExpanded;

    /// <summary>
    /// Readonly service references: they can be assigned only in a field initializer or
    /// constructor, so every method sees the same instances for the object's lifetime. readonly
    /// does not make the services themselves immutable.
    /// </summary>
    private readonly IAudioEngine _audioEngine;
    private readonly IAudioBackendAdapter _audioBackendAdapter;
    private readonly MeasurementOrchestrator _measurementOrchestrator;
    private readonly AudioDeviceCoordinator _audioDeviceCoordinator;
    private readonly SessionCoordinator _sessionCoordinator;

    private StatusBadgeItem _ioBadgeInput;
    private StatusBadgeItem _ioBadgeOutput;
    private StatusBadgeItem _micCalibrationBadge;

    /// <summary>
    /// Measurement limits: at least 24 measured bins, a 2.5 s test signal, a 280 ms sweep gate and
    /// a 0.5 s tail margin. At 48 kHz, 280 ms is 13,440 samples and 0.5 s is 24,000.
    /// </summary>
    private const int MinMeasuredBinsForSuggest = 24;
    private const double MeasureTestSignalDurationSeconds = 2.5;
    private const double DefaultSweepGateMs = 280d;
    private const double StandardMeasureSweepTailMarginSeconds = 0.5;

    /// <summary>
    /// Frequency and level data live in separate array fields, so a reader that indexes a pair
    /// together depends on both arrays having been replaced together and having equal lengths.
    /// </summary>
    private double[] _lastMeasuredFreq;
    private double[] _lastMeasuredDb;
    private double[] _lastMeasuredDisplayCanonicalDb;
    private double[] _lastMeasuredDisplayUncalibratedDb;
    private double[] _lastMeasuredCoherenceGamma2;
    private double[] _lastSweepPhaseFreq;
    private double[] _lastSweepPhaseDegrees;
    private bool _freezeMeasuredUntilNextMeasure;
    private MeasuredSeriesSourceKind _measuredSeriesSource;
    private bool _lastMeasureReadinessRefMicOk;
    private double[] _lastMeasuredRawFreq;
    private double[] _lastMeasuredRawDb;
    private double[] _pinkRtaAveragedRawFreq;
    private double[] _pinkRtaAveragedRawDb;
    private double[] _lastSolverMeasuredFreq;
    private double[] _lastSolverMeasuredDb;
    private double[] _lastGalbevelLockedSimFreq;
    private double[] _lastGalbevelLockedSimDb;

    private bool _mainViewModelInitializing;
    private bool _restoringSession;
    /// <summary>
    /// A volatile shutdown flag, readable from worker threads without a lock. volatile does not
    /// make a read-then-act sequence atomic, so shutdown can begin just after a reader saw false.
    /// </summary>
    private volatile bool _audioShutdownInProgress;
    private bool _exitWithoutSavingSession;
    /// <summary>
    /// Timestamps kept as ISO strings; as text they compare and sort correctly only when every one
    /// uses the same format and offset.
    /// </summary>
    private string _sessionCreatedAtIso;
    private DispatcherTimer _toastDismissTimer;
    private DispatcherTimer _sweepFailureOverlayDismissTimer;
    private DispatcherTimer _measureProgressTimer;
    /// <summary>
    /// Stopwatch measures elapsed time from a monotonic high-resolution counter, unaffected by
    /// system clock changes.
    /// </summary>
    private Stopwatch _measureWallClock;

    private DispatcherTimer _rtaTimer;
    /// <summary>
    /// An int busy flag, the shape Interlocked.CompareExchange(ref x, 1, 0) works with. The
    /// generation and session fields below are longs: at one increment per frame, a 64-bit counter
    /// does not wrap in practice.
    /// </summary>
    private int _rtaFftBusy;
    private long _rtaUiDispatchGeneration;
    private long _rtaSessionId;
    private int _rtaSplPeekBusy;
    private CancellationTokenSource _rtaCts;
    private int _rtaUnderrunTicks;
    private int _rtaSuccessTicks;
    private int _rtaSilentStreak;
    private bool _rtaNoDataMessageShown;

    /// <summary>
    /// Calibration tone: 1000 Hz at a peak of 0.14 of full scale, which is 20·log10(0.14) ≈ -17.1
    /// dBFS.
    /// </summary>
    private CancellationTokenSource _calToneCts;
    private Task _calToneFeedTask;
    private double _calTonePhase;
    private const double CalToneFrequencyHz = 1000d;
    private bool _micCalChartDisplayUiActive;
    private const float CalTonePeakLevel = 0.14f;

    private bool _inputMonitorActive;
    private AudioDeviceItem _diagPrevMic;
    private AudioDeviceItem _diagPrevOut;
    private DispatcherTimer _outputRollbackWatchTimer;
    private string _watchExpectedOutputId;
    private string _watchExpectedOutputName;
    /// <summary>
    /// Dispose may be called more than once under the IDisposable contract; a flag like this lets
    /// repeated calls be detected.
    /// </summary>
    private bool _disposed;
    private bool _suppressAppSettingsPersist;
    private bool _applyingUserAppSettings;
    private string _restoreExpectedMicId;
    private string _restoreExpectedOutputId;
    private bool _pendingDeviceRestoreFallbackCheck;
    private long _inputMonitorGeneration;
    private int _inputMonitorSchedulePending;
    private bool _suggestEqBlockedByLevel;

    /// <summary>
    /// A cached analyzer with a double sample rate and an int size beside it. Comparing doubles
    /// with == is exact: 48000 and 48000.0 match, but a rate computed with rounding error would
    /// not.
    /// </summary>
    private FftAnalyzer _fftAnalyzer;
    private double _fftAnalyzerSampleRate;
    private int _fftAnalyzerSize;

    private MicCalibrationProfile _micCalibrationProfile;
    private string _micCalibrationPath;
    private SweepMeasurementResult _lastSweepMeasurementResult;
    /// <summary>
    /// Nullable delay and distance values: null means none recorded, while 0 ms is a real value. At
    /// 343 m/s, a 10 ms total delay corresponds to 3.43 m.
    /// </summary>
    private double? _persistedSweepDelayMs;
    private double? _delayBaselineKnownDistanceMeters;
    private double? _delayBaselineMeasuredTotalDelayMs;
    private double? _delayFinderEstimatedSystemLatencyMs;
    private string _delayBaselineFingerprintAtCapture;
    private double _splConfiguredSampleRate;
    private volatile bool _sweepCaptureActive;
    private double[] _lastSingleSweepRawFreq;
    private double[] _lastSingleSweepRawDb;
    private double[] _lastGalbevelAveragedRawFreq;
    private double[] _lastGalbevelAveragedRawDb;
    private double? _lastGalbevelInterPassHfMeanAbsDiffDb;
    private int _galbevelLockedLastMonoFrames;
    private PlotModel _analysisPlot;

    /// <summary>Kept in sync with ListBox selection; Hardware tab no longer offers profile import/export (removed for simplicity).</summary>
    [ObservableProperty]
    private GalbevelEqPresetListEntry _selectedGalbevelEqPresetEntry;

    /// <summary>
    /// Generates SelectedMic and SelectedOutput. For these reference types the change check uses
    /// the type's Equals, which compares references unless AudioDeviceItem overrides it.
    /// </summary>
    [ObservableProperty]
    private AudioDeviceItem _selectedMic;

    [ObservableProperty]
    private AudioDeviceItem _selectedOutput;

    /// <summary>
    /// Device IDs as strings with ordinal comparison, so IDs that differ only in letter case count
    /// as different values.
    /// </summary>
    [ObservableProperty]
    private string _selectedMicDeviceId;

    [ObservableProperty]
    private string _selectedOutputDeviceId;

    private string _pinnedInputDeviceId;
    private string _pinnedOutputDeviceId;
    private bool _ioComboSync;
    private bool _refreshingDevices;

    /// <summary>
    /// Held as strings rather than numbers. Code that needs a rate or a buffer size in samples has
    /// to parse them, for example with int.TryParse, which returns false for empty or non-numeric
    /// text.
    /// </summary>
    [ObservableProperty]
    private string _selectedSampleRate;

    [ObservableProperty]
    private string _selectedBuffer;

    [ObservableProperty]
    private bool _resultSummaryVisible;

    [ObservableProperty]
    private bool _resultSummaryIsSuccess;

    [ObservableProperty]
    private bool _resultSummaryHasDelayLine;

    /// <summary>
    /// WPF ImageSource. A frozen BitmapSource can be used from any thread; an unfrozen one belongs
    /// to the thread that created it.
    /// </summary>
    [ObservableProperty]
    private ImageSource _spectrogramImage;

    [ObservableProperty]
    private ImageSource _waterfallImage;

    [ObservableProperty]
    private bool _phaseUnwrapEnabled;

    /// <summary>
    /// OxyPlot lets a PlotModel be hosted by one PlotView at a time and throws if a second view
    /// takes it. The compact and Expanded properties are therefore separate models, so both charts
    /// can be shown at once.
    /// </summary>
    [ObservableProperty]
    private PlotModel _phaseToolsMagnitudePlot;

    [ObservableProperty]
    private PlotModel _phaseToolsMagnitudePlotExpanded;

    [ObservableProperty]
    private PlotModel _phaseToolsRelativeMagnitudePlot;

    [ObservableProperty]
    private PlotModel _phaseToolsRelativeMagnitudePlotExpanded;

    [ObservableProperty]
    private PlotModel _phaseToolsPhasePlot;

    [ObservableProperty]
    private PlotModel _phaseToolsPhasePlotExpanded;

    [ObservableProperty]
    private PlotModel _phaseToolsImpulsePlot;

    [ObservableProperty]
    private PlotModel _phaseToolsImpulsePlotExpanded;

    /// <summary>
    /// Detail models are plain fields, not observable: replacing one raises no PropertyChanged.
    /// </summary>
    private PlotModel _phaseToolsMagnitudePlotDetail;
    private PlotModel _phaseToolsRelativeMagnitudePlotDetail;
    private PlotModel _phaseToolsPhasePlotDetail;
    private PlotModel _phaseToolsImpulsePlotDetail;

    [ObservableProperty]
    private int _selectedInspectorTabIndex;

    /// <summary>
    /// Zero-based tab index: 6 is the seventh tab. The spectrogram constant further down, 4, is the
    /// fifth.
    /// </summary>
    private const int InspectorTabIndexPhaseTools = 6;

    /// <summary>
    /// An array property: the generated setter compares references, so changing elements of the
    /// current array raises no notification; only assigning a new array instance does.
    /// </summary>
    [ObservableProperty]
    private double[] _phaseToolsAcousticWaveProfile;

    private bool _isRefreshingPhaseToolsUi;
    /// <summary>
    /// Debounce timer: calling Stop and then Start on a DispatcherTimer restarts its interval
    /// countdown from zero.
    /// </summary>
    private DispatcherTimer _phaseToolsRefreshDebounceTimer;

    [ObservableProperty]
    private int _sweepReferenceSelectionIndex;

    [ObservableProperty]
    private int _sweepMicInputChannelIndex;

    [ObservableProperty]
    private bool _showSweepPhase;

    private bool _applyingSweepMagnitudePhaseDisplayMode;
    private bool _applyingSweepComparisonModePreset;

    /// <summary>
    /// Normalized meter levels as doubles. The declaration imposes no range, so a bound meter
    /// receives whatever double is set.
    /// </summary>
    [ObservableProperty]
    private double _refMeterNormalized;

    [ObservableProperty]
    private double _micMeterNormalized;

    [ObservableProperty]
    private LiveSignalBand _refLiveBand;

    [ObservableProperty]
    private LiveSignalBand _micLiveBand;

    /// <summary>
    /// An offset in dB. Adding dB scales linear amplitude: +6 dB is about ×2 and -6 dB about ×0.5.
    /// </summary>
    [ObservableProperty]
    private double _splOffsetDb;

    [ObservableProperty]
    private MicCalibrationState _micCalibrationState;

    [ObservableProperty]
    private bool _splWorkflowCalibrated;

    [ObservableProperty]
    private bool _showRawMeasuredOverlay;

    [ObservableProperty]
    private bool _showSolverMeasuredOverlay;

    [ObservableProperty]
    private bool _showTargetReferenceCurve;

    /// <summary>
    /// Signal type and smoothing are strings; a C# switch or == on them is a case-sensitive ordinal
    /// comparison.
    /// </summary>
    [ObservableProperty]
    private string _selectedSignalType;

    [ObservableProperty]
    private bool _useHiResSweep;

    [ObservableProperty]
    private MeasurementFlowState _measurementFlowState;

    [ObservableProperty]
    private bool _refMeterIsInternal;

    [ObservableProperty]
    private double _measurementProgress;

    [ObservableProperty]
    private string _selectedSmoothing;

    [ObservableProperty]
    private TargetCurvePresetItem _selectedTargetPreset;

    [ObservableProperty]
    private MeasurementModeUiItem _selectedAnalysisModeItem;

    [ObservableProperty]
    private VocalTargetProfileUiItem _selectedVocalTargetProfileItem;

    [ObservableProperty]
    private GalbevelSpeakerModelUiItem _selectedGalbevelSpeakerModelItem;

    [ObservableProperty]
    private GalbevelLockedTargetModeUiItem _selectedGalbevelLockedTargetModeItem;

    [ObservableProperty]
    private TargetPresetListItem _selectedGalbevelLockedPresetItem;

    private bool _suppressGalbevelLockedPresetSelection;

    [ObservableProperty]
    private bool _showGalbevelLockedAdvancedOverlays;

    /// <summary>
    /// Input monitor gate wait of 5000 ms. The sweep delay conversion uses 343 m/s, the speed of
    /// sound in air near 20 °C, so 1 ms of delay is 0.343 m.
    /// </summary>
    private const int InputMonitorGateTimeoutMs = 5000;
    private const double SweepDelaySpeedOfSoundMetersPerSec = 343d;
    private CancellationTokenSource _deferredPostMeasureCts;
    /// <summary>
    /// Assigning a new CancellationTokenSource to this field does not cancel or dispose the
    /// previous one; that takes an explicit Cancel and Dispose on the old reference.
    /// </summary>
    private CancellationTokenSource _delayFinderEtcCts;
    private int _delayFinderEtcSeq;
    private TrustedDelayState _lastTrustedDelay;

    [ObservableProperty]
    private DelayLockModeUiItem _selectedDelayLockModeItem;

    private FirOfficialVerifyState _firOfficialVerifyState;
    private FirPhaseEffectVerificationReport _lastFirPhaseEffectReport;
    private PhaseZeroFirBuildSafetyOptions _dalvevoLabFirBuildSafetyOverride;
    private double[] _dalvevoLabPreFineChartPhaseSnapshot;

    [ObservableProperty]
    private bool _strongLabPhaseCorrectionEnabled;

    private FirVerifySession _firVerifySession;
    private bool _pendingFirVerifyAfterMeasure;
    private bool _scheduleFirVerifyNextPass;
    private FirVerifyMultiPassRunState _firVerifyMultiPassRun;

    [ObservableProperty]
    private bool _showFirVerifyResultPanel;

    /// <summary>
    /// Public tag string consts. Matching them with == is ordinal and case-sensitive, so tags must
    /// match exactly.
    /// </summary>
    public const string FullSubAlignBandTag = "fullsub_align_band";
    public const string FullSubAlignLabelTag = "fullsub_align_label";
    private FullSubPhaseAlignResult _fullSubAlignResult;
    private FullSubPhaseAlignSelection _fullSubAlignSelection;

    /// <summary>
    /// Window, its view model, and a refresh timer. While the timer runs, it keeps its Tick target
    /// reachable even after the window closes, until Stop is called.
    /// </summary>
    private ImpulseAnalysisWindow _impulseAnalysisWindow;
    private ImpulseAnalysisViewModel _impulseAnalysisVm;
    private DispatcherTimer _impulseAnalysisRefreshTimer;

    private bool _isIo1kHzCheckRunning;
    private bool _isIo1kHzCheckTransitioning;
    private bool _isValidateReadyBusy;
    private bool _asioPhysicalOutputStreamStarted;
    private int _io1kHzEmptyCaptureTicks;
    private CancellationTokenSource _io1kHzCheckCts;
    private Task _io1kHzMeterLoopTask;
    /// <summary>
    /// A buffer size in samples; at 48 kHz a 512-sample buffer lasts 512/48000 ≈ 10.7 ms.
    /// </summary>
    private int _actualBufferSizeSamples;
    private bool _ioTestCenterRoutingApplied;
    private bool _ioTestCenterRequireBaselineBeforeMeasure;
    private IoRoutingSnapshot _committedIoRoutingSnapshot;
    private IoRoutingSnapshot _io1kHzCheckRoutingSnapshot;
    private int _ioRoutingApplyGeneration;
    private IoTestCenterStatusHelper.Evaluation _ioTestCenterEvaluation;
    private bool _isMicTestBusy;
    private bool _isOutTestBusy;
    private bool _isRefTestBusy;
    /// <summary>
    /// Three matching sets of state, one each for mic, output and ref: a busy flag, a probe state
    /// and an ok flag. A further channel role would need one of each.
    /// </summary>
    private IoTestCenterChannelProbeState _micProbeState;
    private IoTestCenterChannelProbeState _outProbeState;
    private IoTestCenterChannelProbeState _refProbeState;
    private bool _micProbeOk;
    private bool _outProbeOk;
    private bool _refProbeOk;
    private bool _micUsableForMeasurement;
    private bool _micIsHardFail;
    /// <summary>
    /// Test tone state: a long sample index and a double phase, in the same form as the other tone
    /// generators declared here.
    /// </summary>
    private CancellationTokenSource _ioChannelTestToneCts;
    private Task _ioChannelTestToneTask;
    private long _ioChannelTestToneSampleIndex;
    private double _ioChannelTestTonePhase;

    private SweepPostAnalysisQualitySnapshot _lastSweepPostAnalysisQuality;
    private bool _suggestEqBlockedByLastMeasurementQuality;

    /// <summary>
    /// Hot, dim and clip flags for ref and mic. Each one is a separate generated property with its
    /// own notification.
    /// </summary>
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

    private bool _mainMicRawTestRunning;

    /// <summary>
    /// Pink stop timings: a 5000 ms handoff grace and a 2000 ms watchdog. A live RTA capture frame
    /// older than 1500 ms is past the reuse age.
    /// </summary>
    private const int PinkStopHandoffGraceMs = 5000;
    private const int PinkStopWatchdogDelayMs = 2000;
    private const int LiveRtaCaptureReuseMaxFrameAgeMs = 1500;
    private long _pinkStopCaptureHandoffTicks;
    private CancellationTokenSource _pinkStopWatchdogCts;
    private string _rtaTimerStartSource;
    private bool _liveRtaAverageSessionUserOverride;
    private bool _suppressLiveRtaAverageDefaultApply;
    private bool _liveRtaCanvasBarsClearedOnOxyPlot;

    /// <summary>
    /// 24 frames per second is one frame every 1000/24 ≈ 41.7 ms, which the 41 ms interval rounds
    /// down. SPL text changes smaller than 0.1 dB fall under the change threshold.
    /// </summary>
    private const int LiveSplPanelMaxFps = 24;
    private const int LiveSplPanelMinIntervalMs = 41;
    private const double SplTextMinChangeDb = 0.1;
    private bool _meterUiLiveRtaCoalesced;
    /// <summary>
    /// A counting window for meter updates: a start tick and the number of updates inside that
    /// window.
    /// </summary>
    private long _lastLiveSplPanelRefreshTicks;
    private long _liveRtaMeterUiWindowStartTicks;
    private int _liveRtaMeterUiUpdatesInWindow;
    private LiveSignalBand _lastLiveSplMicBand;

    /// <summary>
    /// 33 ms is about 30 dispatches per second (1000/33 ≈ 30.3); status notifications every 500 ms
    /// are two per second.
    /// </summary>
    private const int LiveRtaFftDispatcherIntervalMs = 33;
    private const int LiveRtaStatusUiNotifyIntervalMs = 500;
    private DispatcherTimer _liveRtaRenderTimer;
    /// <summary>
    /// A cached geometry count and key, plus a cached line series. A cache of this kind holds only
    /// while the key it was built for still equals the current key.
    /// </summary>
    private int _liveRtaCachedBarGeometryCount;
    private LiveRtaGeometryKey _liveRtaGeometryKey;
    private LineSeries _liveRtaCachedMeasuredLineSeries;
    private bool _liveRtaMeasuredLineHidden;
    private double[] _liveRtaDisplayCenterHz;
    private double[] _liveRtaDisplayLevelDb;
    private long _lastLiveRtaStatusUiNotifyTicks;
    private double[] _liveRtaSpectrumBandCentersHz;
    private double[] _liveRtaSpectrumBandLevelsDb;
    private long _liveRtaSpectrumSettingsLogTicks;
    private long _liveRtaSpectrumPublishLogTicks;
    private string _liveRtaSpectrumLastSettingsLogKey;
    private bool _syncingLiveRtaOctaveResolution;
    private PhaseMatchFlyoutWindow _phaseMatchFlyoutWindow;
    private LiveSplLedFullscreenWindow _liveSplLedWindow;
    private bool _liveRtaMonitorRequestedBeforeMeasure;

    private bool _reconcilingLiveRtaPipeline;
    private long _lastLiveRtaReconcileAttemptTicks;

    [ObservableProperty]
    private AppLanguageKind _selectedAppLanguage;

    private FirLabRegionSource _lastLabFirRegionSource;
    private bool _dalvevoLabAllowAdvanced1024Taps;
    private string _pendingManualLabRegionWarning;
    private MeasureRunIntent _activeMeasureRunIntent;
    private bool _acousticMeasureForcedUntrusted;
    private bool _lastAcousticMeasurementUntrusted;
    private bool _lastAcousticTfResponseQualityWarning;

    [ObservableProperty]
    private bool _showMeasurementReadinessNextStep;

    private MeasurementRunReport _lastMeasurementRunReport;
    private int _sweepAnalysisSessionId;
    private int _measurementReportShownForSessionId;
    private int _lastSweepCapturedInterleavedSamples;
    private bool _lastSweepAnalysisTimedOut;
    private bool _lastSweepAnalysisCancelled;
    private bool _lastSweepAnalysisDiagnosticPreviewSuccess;
    private string _lastSweepAnalysisFailureReason;

    private bool _applyingMeasurementSetup;

    [ObservableProperty]
    private MeasurementSetupKind _selectedMeasurementSetupKind;

    /// <summary>
    /// Handoff timings in ms: a 500 timeout, a 500 slow-status mark, a 200 forced retry and a 400
    /// resume defer. The 5000 ms defer after a sweep is 12.5 times the 400 ms one.
    /// </summary>
    private const int MonitorHandoffTimeoutMs = 500;
    private const int MonitorHandoffSlowStatusMs = 500;
    private const int MonitorHandoffForceRetryMs = 200;
    private const int MonitorResumeDeferMs = 400;
    private const int MonitorResumeDeferAfterSweepMs = 5000;
    private int _monitorPauseRequested;
    private bool _resumeMonitorAfterMeasure;
    private bool _measureHandoffGateHeld;
    private CancellationTokenSource _measureHandoffCts;
    private IoHandoffTimingSnapshot _lastIoHandoffTiming;

    /// <summary>
    /// 50 ms progress ticks are 20 updates per second. The finalize watchdog margin is in seconds
    /// (2 s), unlike the millisecond tick constant beside it.
    /// </summary>
    private const int MeasureProgressTickMs = 50;
    private const double SweepFinalizeWatchdogMarginSeconds = 2d;
    private CancellationTokenSource _measureProgressCts;
    private int _sweepFinalizeInFlight;
    private int _measureRunGateActive;
    private int _measureRunSessionId;
    private long _measureRunGateAcquiredAtMs;
    private long _measureRunCleanupPreviousMs;
    private MeasureStartupTimingTracker _measureStartupTiming;
    private MeasureStartupTimingSnapshot _lastMeasureStartupTiming;
    /// <summary>
    /// Nullable armed indexes: null means nothing is armed, while 0 is the first channel, so the
    /// two cases must not be treated alike.
    /// </summary>
    private int? _armedMeasureOutputIndex;
    private int? _armedMeasureInputIndex;
    private int _armedMeasureSampleRateHz;
    private string _armedMeasureBackend;

    /// <summary>
    /// 20 frames per second is one meter UI update per 50 ms, the same period as the progress tick.
    /// </summary>
    private const int MeasureMeterMaxFps = 20;
    private int _meterUiDispatchPending;
    private int _liveMeterUiClearGeneration;
    /// <summary>
    /// One snapshot field and one offset field hold the latest values to show, so each new value
    /// overwrites the previous one before it is displayed.
    /// </summary>
    private LiveMeterSnapshot _coalescedMeterSnap;
    private double _coalescedSplOffsetDb;

    private MicCal94Window _micCal94Window;
    private bool _micCal94SessionActive;
    private bool _micCal94SaveCommitted;
    private MicCal94DbAnalyzer.InvalidReason _lastMicCal94LoggedReason;
    private DateTime _micCal94SessionStartUtc;
    private MicCal94DbAnalyzer.FrameAnalysis _lastMicCal94Frame;

    [ObservableProperty]
    private MicCalMode _micCalMode;

    /// <summary>
    /// A consumer count: each consumer that increments it needs to decrement it once when it stops,
    /// or the count stays above zero.
    /// </summary>
    private int _activeMicConsumers;
    private long _lastMultiSplUiTicks;
    private int _multiSplUiRefreshPending;
    /// <summary>
    /// Pending multi-SPL definitions in a List&lt;T&gt;, which is not safe for concurrent writes
    /// from several threads.
    /// </summary>
    private List<SplMonitorDefinition> _pendingMultiSplDefs;

    private bool _noiseTfAutoRunning;
    private LockedAutoResult _noiseTfLockedAutoResult;
    private bool _latchedCanAutoNoiseTf;
    private bool _latchedCanAutoInitialized;

    /// <summary>
    /// Auto-level timing: 450 ms to settle, 3 stable frames to lock, an 8 dB soft step, and a 16 dB
    /// stuck-drift limit equal to two soft steps.
    /// </summary>
    private bool _rtaAutoLevelPending;
    private bool _liveRtaLeveledViewportActive;
    private long _rtaAutoLevelEarliestLockTick;
    private int _rtaAutoLevelLockStableFrames;
    private bool _rtaAutoLevelStuckRescueUsed;
    private const int RtaAutoLevelSettleMs = 450;
    private const int RtaAutoLevelLockStableNeed = 3;
    private const double RtaAutoLevelSoftStepDb = 8d;
    private const double RtaAutoLevelStuckDriftDb = 16d;

    /// <summary>
    /// Setting the generated SelectedNoiseTfOperatorPreset also raises PropertyChanged for the four
    /// listed computed properties, so their bindings re-read. A computed property that depends on
    /// this field but is not listed would not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNoiseTfSubProfileActive))]
    [NotifyPropertyChangedFor(nameof(IsNoiseTfFullProfileActive))]
    [NotifyPropertyChangedFor(nameof(ActiveNoiseTfMeasurementProfile))]
    [NotifyPropertyChangedFor(nameof(NoiseTfPhaseDisplayCoherenceThreshold))]
    private NoiseTfOperatorPreset _selectedNoiseTfOperatorPreset;

    /// <summary>
    /// The nested policy types hold their own band stats and evaluation. The arrays below keep raw,
    /// display, live-smoothed and decimated data as separate references.
    /// </summary>
    private NoiseTfBandEvaluationPolicy.BandStats _noiseTfSubBandStats;
    private NoiseTfSubSignalQualityPolicy.Evaluation _noiseTfSubSignalQuality;
    private double[] _noiseTfFreqHz;
    private double[] _noiseTfMagDb;
    private double[] _noiseTfPhaseDeg;
    private double[] _noiseTfCoherence;
    private double[] _noiseTfDisplayMagDb;
    private int _noiseTfLastFftSize;
    private int _noiseTfLockedFftSize;
    private int _noiseTfFftLockLogArmed;
    private int[] _noiseTfLivePlotIndices;
    private int _noiseTfLivePlotSourceCount;
    private double[] _noiseTfLiveSmoothMag;
    private double[] _noiseTfLiveSmoothPhase;
    private double[] _noiseTfLiveSmoothOutMag;
    private double[] _noiseTfLiveSmoothOutPhase;
    private double[] _noiseTfLiveDecimatedFreq;
    private double[] _noiseTfLiveDecimatedMag;
    private double[] _noiseTfLiveDecimatedPhase;
    private double[] _noiseTfLiveDecimatedCoh;
    private double[] _noiseTfLiveDecimatedCohDisplay;
    private double[] _noiseTfCohDisplayScratch;
    /// <summary>
    /// Generation and display-revision counters as longs, with last-rendered copies beside them;
    /// 64-bit counters do not wrap in practice.
    /// </summary>
    private long _noiseTfGenerationId;
    private int _noiseTfFindModeOverrideActive;
    private long _noiseTfLastRenderedGeneration;
    private long _noiseTfLastRenderedDisplayRevision;
    private long _noiseTfDisplayRevision;
    private int _noiseTfUiDispatchPending;
    private int _noiseTfTrimRefreshRequested;
    private NoiseTfUiPayload _noiseTfLatestUiPayload;
    private NoiseTfDisplayRefreshContext _noiseTfLatestDisplayContext;
    private NoiseTfFrame _noiseTfLastMeasurementFrame;
    private NoiseTfDisplayFrame _noiseTfLastRenderedDisplayFrame;
    private long _noiseTfLastChartPaintTicks;
    private long _noiseTfLastPanelNotifyTicks;
    private int _noiseTfSuppressDrainReschedule;
    /// <summary>
    /// Two DispatcherTimers, for chart throttling and meters. Each keeps running, and keeps the
    /// view model reachable, until Stop is called.
    /// </summary>
    private DispatcherTimer _noiseTfChartThrottleTimer;
    private DispatcherTimer _noiseTfMeterTimer;

    /// <summary>
    /// Twenty dependent properties are listed, so each change of the generated NoiseTfCoherenceMean
    /// raises twenty-one PropertyChanged events: one for itself and one per listed name. The change
    /// check is exact double equality, so even a tiny change in the mean fires all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayStatusBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayDiagnosticText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayTooltip))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceReliabilityText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceQualityText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherencePercentText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceQualityBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfSignalQualityStatusLine))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCandidateTrustLabel))]
    [NotifyPropertyChangedFor(nameof(ShowNoiseTfCandidateTrustRow))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideHintText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideDotBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideKind))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicDistanceText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicConfidenceText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicConfidenceBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicResultNote))]
    private double _noiseTfCoherenceMean;

    [ObservableProperty]
    private bool _noiseTfBlankMagnitudeByCoherence;

    [ObservableProperty]
    private NoiseTfCoherenceDisplayMode _noiseTfCoherenceDisplayMode;

    /// <summary>
    /// Changing the mic trim also notifies its five listed dependents: trim text, post-trim level,
    /// level text, meter value and the reset flag. Trims in dB add, so +6 dB roughly doubles linear
    /// amplitude.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicDigitalTrimText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfMicPostMeterDisplayDbfs))]
    [NotifyPropertyChangedFor(nameof(CanResetNoiseTfMicDigitalTrim))]
    private double _noiseTfMicDigitalTrimDb;

    /// <summary>
    /// The ref trim mirrors the mic trim with its own five dependents; the two fields change
    /// independently.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefDigitalTrimText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostLevelDbfs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostLevelText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfRefPostMeterDisplayDbfs))]
    [NotifyPropertyChangedFor(nameof(CanResetNoiseTfRefDigitalTrim))]
    private double _noiseTfRefDigitalTrimDb;

    private bool _noiseTfManualDelayInputSyncing;
    private bool _noiseTfManualDelayUserEditing;
    private double _noiseTfManualPreviewOffsetMs;

    /// <summary>
    /// Nudge steps in ms: 0.01 ms is 0.48 samples at 48 kHz and 3.43 mm of travel at 343 m/s. The
    /// shift step, 0.1 ms, is ten times larger.
    /// </summary>
    public const double NoiseTfFineNudgeStepMs = 0.01;
    public const double NoiseTfFineNudgeStepShiftMs = 0.1;

    private bool _operatorAutoPhaseTrackingActive;
    private CancellationTokenSource _operatorAutoPhaseReapplyCts;

    /// <summary>0 Setup, 1 Find Delay, 2 Detected(section), 3 Reset Mic/Ref, 4 IO Test.</summary>
    [ObservableProperty]
    private int _operatorInspectorTabIndex;

    private PlotModel _delayFinderEtcPlot;
    private MeasuredDelayLockTrust _operatorMeasuredDelayLockTrust;
    private DelayInsertSource _operatorDelayInsertSource;
    private bool _operatorDelayInsertInProgress;

    [ObservableProperty]
    private bool _operatorRegionUnstableWarning;

    private int _operatorIoRefreshCoalesce;
    private int _pendingMonitorAfterIoRefresh;
    private long _lastWasapiRefreshRequestTicks;
    private long _lastAsioRefreshRequestTicks;
    private int _operatorIoRefreshForceFullProbe;
    /// <summary>
    /// WASAPI refreshes are spaced at least 400 ms apart and ASIO ones 3000 ms, 7.5 times longer;
    /// the cached ASIO input and output probe counts sit alongside.
    /// </summary>
    private const int WasapiRefreshMinIntervalMs = 400;
    private const int AsioRefreshMinIntervalMs = 3000;
    private int _cachedAsioProbeInputs;
    private int _cachedAsioProbeOutputs;
    private string _lastLabFirExportPath;
    private bool _suppressOperatorModeSwitch;

    /// <summary>
    /// Four status kinds for device, routing, levels and polarity, each its own generated property
    /// with its own notification.
    /// </summary>
    [ObservableProperty]
    private OperatorStatusKind _operatorDeviceStatusKind;

    [ObservableProperty]
    private OperatorStatusKind _operatorRoutingStatusKind;

    [ObservableProperty]
    private OperatorStatusKind _operatorLevelsStatusKind;

    [ObservableProperty]
    private OperatorStatusKind _operatorPolarityStatusKind;

    [ObservableProperty]
    private bool _operatorNeedsIoSetup;

    [ObservableProperty]
    private int _operatorExportFormatIndex;

    /// <summary>
    /// Public Vietnamese hint text. It says the phase region is used only for phase and FIR
    /// analysis, does not limit the played sweep, and the main sweep stays 20 Hz to 20 kHz.
    /// </summary>
    public const string PhaseRegionSweepBandHintText = "Phase Region chỉ dùng cho phân tích phase/FIR. Không giới hạn sweep phát. Sweep đo chính vẫn 20 Hz – 20 kHz.";

    private AudioDeviceDiscoverySnapshot _operatorIoDiscoverySnapshot;
    private bool _refreshingWasapiOperatorChannelUi;

    /// <summary>
    /// A Vietnamese message saying the input device has only one channel, too few for both REF and
    /// MIC.
    /// </summary>
    public const string WasapiInsufficientInputChannelsMessageVi = "Thiết bị input chỉ có 1 kênh, không đủ REF + MIC.";

    /// <summary>
    /// WASAPI channel indexes for the output and the ref input; an int defaults to 0, the first
    /// channel, until assigned.
    /// </summary>
    [ObservableProperty]
    private int _wasapiOutputChannelIndex;

    [ObservableProperty]
    private int _wasapiRefInputChannelIndex;

    private DispatcherTimer _performanceHudTimer;

    /// <summary>
    /// Tag strings with a pipe separator. Matching is ordinal, so case and separator must match
    /// exactly.
    /// </summary>
    public const string PhaseAlignCrossoverBandTag = "phasealign|crossover";
    public const string PhaseAlignAnchorLineTag = "phasealign|anchor";

    private PhaseDisplayHelper.BuildResult _lastSweepPhaseDisplayMeta;
    private bool _restrictSweepPhaseToSubBand;
    private bool _lastSweepPhaseZeroAnchorApplied;
    private string _phaseDelayCompensationDiagnostic;
    private PlotModel _analysisPhasePlot;
    private string _phaseChartDisplayDiagnostic;
    /// <summary>
    /// Debounces of 48 ms for phase chart refresh and 150 ms after post-measure combo changes; the
    /// token source and int generation below are paired with the refresh.
    /// </summary>
    private const int PhaseDisplayChartRefreshDebounceMs = 48;
    private const int PostMeasureComboDebounceMs = 150;
    private CancellationTokenSource _phaseDisplayChartRefreshCts;
    private int _phaseDisplayChartRefreshGeneration;

    /// <summary>
    /// Applied and preview fine corrections are separate doubles, each with its own flag, so a
    /// preview can differ from what is applied.
    /// </summary>
    private double _appliedFineCorrectionMs;
    private bool _appliedFineWasTrusted;
    private double _finePreviewCorrectionMs;
    private bool _hasFinePreview;
    private bool _previewUsesInternalUnwrap;

    private bool _isPhaseMatchResultOverlayVisible;
    private bool _isPhaseMatchOverlayDetailsVisible;
    private string _phaseMatchStatusLiteral;
    private SubAlignAnalysisResult _phaseMatchRecommendationSnapshot;
    private bool _phaseMatchOverlayPreviewFailed;
    private bool _phaseMatchWorkflowTerminal;
    /// <summary>
    /// A 5000 ms phase match analysis timeout, with the analysis generation, task and token source
    /// declared below it.
    /// </summary>
    private const int PhaseMatchAnalysisTimeoutMs = 5000;
    private PhaseMatchCaptureTarget _phaseMatchCaptureTarget;
    private bool _isPhaseMatchBusy;
    private bool _isPhaseMatchAnalyzing;
    private int _phaseMatchAnalysisGeneration;
    private Task _phaseMatchAnalysisTask;
    private CancellationTokenSource _phaseMatchAnalysisCts;

    private PhaseRegionBounds _phaseRegionBounds;
    private PhaseRegionAnalysisResult _phaseRegionAnalysis;
    private PhaseRegionTrustResult _phaseRegionTrust;

    [ObservableProperty]
    private bool _phaseRegionTrustIsError;

    [ObservableProperty]
    private bool _phaseRegionAllowUntrustedExport;

    /// <summary>
    /// Tap count and export format are stored as selection indexes, not as tap counts or format
    /// values; 0 is the first list entry.
    /// </summary>
    [ObservableProperty]
    private int _phaseFirTapCountIndex;

    [ObservableProperty]
    private int _phaseFirExportFormatIndex;

    [ObservableProperty]
    private int _selectedFirSpeakerWayTypeIndex;

    [ObservableProperty]
    private bool _showFirImportGuide;

    [ObservableProperty]
    private bool _showPhaseRegionMiniToolbar;

    /// <summary>
    /// A WPF Thickness is a struct that implements IEquatable, so the change check compares its
    /// four sides by value.
    /// </summary>
    [ObservableProperty]
    private Thickness _phaseRegionMiniToolbarMargin;

    [ObservableProperty]
    private bool _showAutoFirDelayAdvisor;

    [ObservableProperty]
    private bool _showAutoFirExportWarning;

    [ObservableProperty]
    private bool _showAutoFirWideBandWarning;

    private AutoFirPreviewQualityReport _autoFirPreviewQualityReport;
    private AutoFirPreviewSafetySnapshot _autoFirPreviewSafety;
    private bool _phasePreviewPolarityInverted;
    /// <summary>
    /// static: one flag shared by every MainViewModel instance in the process, so once set it stays
    /// set for instances created later.
    /// </summary>
    private static bool _phaseToolsUiInitializedLogged;
    private DispatcherTimer _phaseToolsUiRefreshTimer;
    private DispatcherTimer _phaseRegionAnalyzeDebounceTimer;
    private bool _phaseToolsUiRefreshPending;
    private AutoFirTapsExportWindow _autoFirTapsExportWindow;
    /// <summary>
    /// A 300 ms analyze debounce. The two workflow depth counters below are ints, each increment
    /// needing a matching decrement.
    /// </summary>
    private const int PhaseRegionAnalyzeDebounceMs = 300;
    private string _phaseToolsBusySource;
    private DateTime _phaseToolsBusySinceUtc;
    private int _autoLabFirWorkflowDepth;
    private int _operatorAutoFirWorkflowDepth;
    private PhaseZeroFirPlan _cachedPhaseZeroFirPlan;

    private bool _pinkNoiseModeUserOverride;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinkNoiseStatusLine))]
    private PinkNoiseMode _selectedPinkNoiseMode;

    private bool _coercingPinkCaptureMode;
    private PinkNoisePlaybackLoopHost _pinkPlaybackLoopHost;
    private bool _pinkRtaFirstFramePlotted;
    private bool _pinkRtaLiveChartPlotted;
    private bool _pinkRtaSessionLineFallback;
    private bool _pinkRtaForceLineInBarsModeLogged;
    private bool _pinkRtaForceAxisLogged;
    private int _pinkRtaCaptureStartLoggedSession;
    private long _pinkRtaLastDiagLogTicks;
    private string _pinkRtaDiagLogKey;
    private double[] _lastDisplayedRtaPlotFreq;
    private double[] _lastDisplayedRtaPlotDb;
    /// <summary>
    /// Stop-state tracing every 250 ms over 3000 ms gives about 12 trace points.
    /// </summary>
    private const int PinkStopStateTraceIntervalMs = 250;
    private const int PinkStopStateTraceDurationMs = 3000;
    private CancellationTokenSource _pinkStopStateTraceCts;
    private long _lastRtaTimerTickLogTicks;

    private MeasuredPolarityReport _lastMeasuredPolarityReport;
    private SweepPolarityResult _lastSweepPolarityResult;
    private SweepMeasurementTrust _lastSweepMeasurementTrust;
    /// <summary>
    /// A nullable enum: null means no stable polarity recorded yet, distinct from every
    /// MeasuredPolarityKind value.
    /// </summary>
    private MeasuredPolarityKind? _lastStableMeasuredPolarityKind;
    private bool _polarityChangedSinceLastStable;

    [ObservableProperty]
    private bool _showOperatorPolarityWarning;

    /// <summary>
    /// A 150 ms deep-display debounce, with an int display sequence and a token source declared
    /// beside it.
    /// </summary>
    private const int DeepDisplayDebounceMs = 150;
    private int _measurementDisplaySeq;
    private CancellationTokenSource _deferredRawStateCts;
    private bool _suppressSweepDisplayPreferenceChanges;
    private string _lastRefPathWarningCodeForSession;
    private SweepRefMicSpectrumDiagnostic _lastRefMicSpectrumDiagnostic;

    private int _repeatSweepPassIndex;
    private int _repeatSweepRunId;
    /// <summary>
    /// A nullable last wideband median: null means no median from an earlier pass, distinct from a
    /// real 0 dB.
    /// </summary>
    private double? _repeatSweepLastWidebandMedianDb;

    private RoomEqMeasurement _roomEqMeasurement;
    private RoomEqTargetCurve _roomEqTarget;
    private RoomEqPlan _roomEqPlan;
    private bool _roomEqCaptureArmed;
    private bool _roomEqPinkCaptureReady;
    /// <summary>
    /// The A and B snapshots and the ambient snapshot each keep separate frequency and dB arrays.
    /// </summary>
    private double[] _roomEqSnapshotAFreq;
    private double[] _roomEqSnapshotADb;
    private double[] _roomEqSnapshotBFreq;
    private double[] _roomEqSnapshotBDb;
    private double[] _ambientRtaSnapshotFreq;
    private double[] _ambientRtaSnapshotDb;

    /// <summary>
    /// Fallback thresholds: 120 ms of analyzer time and a backlog of 8 frames. The nullable profile
    /// below is null when no fallback source is recorded.
    /// </summary>
    private const int RtaAnalyzerFallbackMs = 120;
    private const int RtaBacklogFallbackFrames = 8;
    private RtaAnalysisProfile? _rtaProfileFallbackFrom;
    private int _rtaProfileLoggedSession;
    private long _rtaLastAnalyzerElapsedMs;
    private int _rtaLastBacklogFrames;

    /// <summary>
    /// Changing the chart style also notifies RtaDisplayStatusLine, so a status line bound to it
    /// re-reads.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RtaDisplayStatusLine))]
    private RtaChartDisplayStyle _selectedRtaChartDisplayStyle;

    private long _rtaLastChartAppliedTicks;
    private string _rtaLastChartSkipLoggedKey;
    private double[] _rtaCoherenceGamma2Smoothed;
    private int _rtaCoherenceLastFftSize;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RtaCoherenceOverlayStatusText))]
    [NotifyPropertyChangedFor(nameof(ShowRtaCoherenceOverlayStatusText))]
    private bool _technicianRtaCoherenceOverlayEnabled;

    private int _rtaDisplayLevelLoggedSession;
    private long _rtaMicLevelDiagLastTicks;
    private int _rtaDisplayLineLoggedSession;
    private long _rtaLastTemporalSmoothTicks;
    private long _rtaLastChartPlotTicks;
    private int _rtaDisplaySmoothLoggedSession;
    private double _rtaLastSmoothSampleRate;
    private int _rtaLastSmoothFftSize;
    private string _rtaLastSmoothDisplayMode;
    private string _rtaLastSmoothTemporalSpeedId;
    private bool _syncingChartOctaveResolution;
    private int _rtaBandingLoggedSession;
    private int _rtaMicInvalidDisplayLoggedSession;
    /// <summary>
    /// 25 ms dispatch and redraw intervals are 40 per second, faster than the 33 ms live RTA
    /// dispatch interval (about 30 per second).
    /// </summary>
    private const int PinkRtaLiveFastDispatcherIntervalMs = 25;
    private const int PinkRtaLiveFastRedrawIntervalMs = 25;
    private RtaLiveUiWakePayload _rtaLiveUiWakePayload;
    private double _rtaMagnitudeAxisScrollDb;

    /// <summary>
    /// A public English message const; as a const it is compiled into each caller that uses it.
    /// </summary>
    public const string RoomEqNotReadyExtendedMessage = "Room EQ not ready — average too short, MIC level low, or not enough valid RTA points.";

    private double _rtaAccumulatorLastSampleRate;
    private int _rtaAccumulatorLastFftSize;
    private bool _lastRtaMeasurementUntrusted;

    /// <summary>
    /// Setting LastRtaMeasurementValid notifies CanSuggestRoomEqPeq, which RoomAverageReady below
    /// notifies as well, so a change in either refreshes that computed property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSuggestRoomEqPeq))]
    private bool _lastRtaMeasurementValid;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveRoomAverage))]
    [NotifyPropertyChangedFor(nameof(CanSuggestRoomEqPeq))]
    private bool _roomAverageReady;

    private double[] _pinkMeasureVisualDisplayDb;
    private int _pinkMeasureVisualModeLoggedSession;

    /// <summary>Blocking red ribbon on Operator tab — same conditions as safe-shell status strip; also shown here so Safe shell does not require reading the diagnostics popup.</summary>
    [ObservableProperty]
    private bool _showSafeShellAsioActiveWarning;

    /// <summary>Amber ribbon that App Check did not open an external RR shortcut (not an ASIO lock).</summary>
    [ObservableProperty]
    private bool _showSafeShellExternalRefWarning;

    /// <summary>Extra RR build hints under the ribbon — off by default; the External RR ribbon already says open the PDF.</summary>
    [ObservableProperty]
    private bool _showSafeShellRefDetailHint;

    public const string SmaartCompareDisplayMode = "Smaart Compare";

    private bool _syncingSmaartCompareToggle;
    private bool _smartFirDalvevoImportAcknowledged;
    private SmartMeasureResolution _lastSmartMeasureResolution;

    /// <summary>
    /// Phase 43 — chart trace legend / selection (persistent multi-trace comparison).
    /// Capture session rows remain in the measurement history list below the chart.
    /// </summary>
    [ObservableProperty]
    private MeasurementSnapshotItemViewModel _selectedMeasurementSnapshot;

    private long _lastSnapshotOverlayReapplyTicks;
    private bool _startupMicRtaActive;
    private double _chartDisplayAutoFitOffsetDb;
    private long _feedbackWatchLastLogTicks;
    private long _liveRtaFrameLogTicks;
    private long _lastLiveRtaAutoFitTicks;
    private long _lastFeedbackWatchScanTicks;
    /// <summary>
    /// Live RTA auto-fit runs no more than every 400 ms, and feedback scans no more than every 250
    /// ms.
    /// </summary>
    private const int LiveRtaAutoFitMinIntervalMs = 400;
    private const int LiveRtaFeedbackWatchMinIntervalMs = 250;
    /// <summary>
    /// A TaskCompletionSource completes once: a second SetResult throws InvalidOperationException,
    /// while TrySetResult returns false instead.
    /// </summary>
    private TaskCompletionSource<bool> _startupDeviceEnumerationTcs;
    private bool _startupDeviceEnumerationSignaled;
    private bool _applicationStartupInProgress;
    private string _workingSessionCreatedAtIso;
    private bool _suppressWorkingSessionDirty;
    private const string DefaultUserPresetFileName = "Galbevel_ToolsAnalyzer";
    private long _lastStatusBarMeterRefreshTicks;

    private SubAlignTrace _subAlignFullTrace;
    private SubAlignTrace _subAlignSubTrace;
    private SubAlignAnalysisResult _subAlignAnalysisResult;

    [ObservableProperty]
    private bool _showSubAlignOverlay;

    /// <summary>
    /// internal: visible across the assembly but not outside it; 20000 ms is a 20 s soft limit on
    /// sweep analysis.
    /// </summary>
    internal const int SweepAnalysisSoftTimeoutMs = 20000;
    private CancellationTokenSource _sweepAnalysisCts;
    private Stopwatch _sweepAnalysisStopwatch;

    /// <summary>
    /// A correlation threshold of 0.2; the advisor thresholds further down sit higher, at 0.55 and
    /// 0.75.
    /// </summary>
    private const double SweepUnreliableCorrelationThreshold = 0.2;

    [ObservableProperty]
    private bool _showSafeShellLowCorrelationWarning;

    [ObservableProperty]
    private bool _showRefPathFilteredWarning;

    private LiveSignalBand _lastSweepCaptureRefBand;
    private LiveSignalBand _lastSweepCaptureMicBand;
    private double _lastSweepCaptureCorrelation;
    private bool _hasLastSweepCaptureSnapshot;
    private string _lastSweepCaptureSnapshotNote;
    private long _noiseTfCohDiagLastTicks;
    private SweepRawCaptureExportService.DebugCaptureBundle _lastSweepDebugCaptureBundle;
    private SweepCorrelationDiagnostics _lastSweepCorrelationDiagnostics;

    [ObservableProperty]
    private bool _showAnalyzerSweepDelayOverlayWarningLine;

    [ObservableProperty]
    private bool _showAnalyzerSweepDelayOverlayTrustLine;

    private PlotModel _analysisIrPlot;
    private AnalysisChartLayoutHelper.IrChartViewportPreset _irChartViewport;
    /// <summary>
    /// A 1500 ms heavy-diagnostics timeout. 65536 = 2^16 IR samples, about 1.37 s at 48 kHz, is the
    /// cap named for the lazy waterfall.
    /// </summary>
    private const int HeavyDiagnosticsTimeoutMs = 1500;
    private const int MaxIrSamplesForLazyWaterfall = 65536;
    private int _lazyDiagnosticsGeneration;
    private SweepMeasuredMagnitudeInvariantLock _sweepMagnitudeLock;
    private CancellationTokenSource _deferredMagnitudeLockCts;
    private const string SweepPlotStageName = "Updating plot";
    private int _lastSweepPlotRawPointCount;
    private int _lastSweepPlotDisplayPointCount;

    [ObservableProperty]
    private SweepPolarityTargetModeUiItem _selectedSweepPolarityTargetModeItem;

    [ObservableProperty]
    private SweepPolarityAutoHint _sweepPolarityAutoHint;

    [ObservableProperty]
    private SweepDelayOverlayPolarityAccentKind _sweepPolarityCardAccent;

    [ObservableProperty]
    private int _sweepPolarityCardImpulseDirection;

    [ObservableProperty]
    private bool _sweepPolarityCardHasWaveform;

    [ObservableProperty]
    private bool _sweepPolarityCardMuteWaveform;

    /// <summary>
    /// A long polarity session id, publish counters, a worker token source, and the result, mode
    /// and hint last published.
    /// </summary>
    private long _polaritySessionId;
    private int _miniIrUiPublishCount;
    private int _stalePolarityResultSkipped;
    private CancellationTokenSource _polarityWorkerCts;
    private SweepMeasurementResult _polarityPublishedForResult;
    private SweepPolarityTargetMode _polarityPublishedMode;
    private SweepPolarityAutoHint _polarityPublishedHint;

    /// <summary>
    /// A ref level window from -45 to -6 dBFS, 39 dB wide; -6 dBFS is about half of full scale in
    /// linear amplitude (10^(-6/20) ≈ 0.501).
    /// </summary>
    private const double AdvisorRefOkDbfsMin = -45d;
    private const double AdvisorRefOkDbfsMax = -6d;
    /// <summary>
    /// Correlation thresholds of 0.75 for good and 0.55 for low, with a band between them that
    /// meets neither.
    /// </summary>
    private const double AdvisorCorrGoodThreshold = 0.75;
    private const double AdvisorCorrLowThreshold = 0.55;

    [ObservableProperty]
    private bool _showMeasurementQualityAdvisor;

    [ObservableProperty]
    private bool _qualityAdvisorShowWarning;

    [ObservableProperty]
    private bool _qualityAdvisorDelayPhaseUntrusted;

    private bool _sweepLiveChartSuppressedAfterSnapshot;

    [ObservableProperty]
    private SweepTestMeasurementModeUiItem _selectedSweepTestMeasurementModeItem;

    private ExternalTfAnalysisMetrics _lastExternalTfMetrics;
    private bool _lastSweepUsedExternalTfPath;
    private bool _lastSweepUsedAcousticTfPath;
    private ImportedTrace _importedSweepTrace;
    private double[] _tfFineResidualOverlayDegrees;
    private bool _lastSweepPhaseUsesTfPipeline;

    private GalbevelMeasurementSessionDto _offlineMeasurementSession;
    private string _offlineMeasurementFilePath;
    private bool _isOpeningGalbevelMeasurementFile;
    private CancellationTokenSource _offlineOpenCts;
    private bool _noiseTfSmaartExportInProgress;
    private CancellationTokenSource _noiseTfSmaartExportCts;

    private TwoSpeakerAlignmentWindow _twoSpeakerAlignWindow;
    private TwoSpeakerAlignmentViewModel _twoSpeakerAlignVm;

    /// <summary>
    /// int render-busy flags, the shape Interlocked.CompareExchange works with.
    /// </summary>
    private int _liveRtaRenderBusy;
    private int _noiseTfChartRenderBusy;
    private const int InspectorTabIndexSpectrogram = 4;
    private bool _isSpectrogramPanelActive;
    private bool _isInspectorPanelActive;

    /// <summary>
    /// The last user-facing error and a per-session error code string; the code is compared
    /// ordinally, so codes that differ in case are different codes.
    /// </summary>
    private UserFacingError _lastUserFacingError;
    private string _lastSweepUserErrorCodeForSession;
}
