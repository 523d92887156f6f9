/*
 * Lets the user pick audio input and output devices, assign channel roles and run I/O checks, with
 * the IIoTestCenterHost owning the actual routing and measurement state. Device lists come from a
 * discovery snapshot and are rebuilt on each refresh, while a UI-state cache keeps in-use flags,
 * channel roles and selected ids across rebuilds. Role edits, preset choices and device choices
 * are pushed to the host, and values read back from the host are applied under the
 * _applyingChannelRoles or _syncingFromRouting guard so they are not pushed back again. A meter
 * session host feeds per-channel levels, and the test-center properties are rebuilt from a host
 * snapshot and from live role levels. Host and meter events are queued onto the application
 * dispatcher at background priority, and OnWindowClosed or Dispose detaches them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models.Audio;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace MineLix.ViewModels;

public sealed partial class IoConfigViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Owns routing, sample rate, ASIO driver and check state: every apply call goes to it, and
    /// most display properties read it on each get, so they change in the UI only when this class
    /// raises PropertyChanged for them.
    /// </summary>
    private readonly IIoTestCenterHost _host;
    private readonly AudioDeviceDiscoveryService _discovery;
    /// <summary>
    /// Stopped before any channel grid is cleared and restarted with a request built from the
    /// device and channels then loaded. It is disposed when the window closes.
    /// </summary>
    private readonly IoConfigMeterSessionHost _meterSessionHost;
    /// <summary>
    /// Whether the last selection per direction was an ASIO device. Refresh captures these so
    /// RestoreSelection can also match an ASIO device by driver name when its id no longer matches.
    /// </summary>
    private bool _asioInputActive;
    private bool _asioOutputActive;
    /// <summary>
    /// Re-entrancy guard set while this class writes channel roles itself;
    /// OnChannelPropertyChanged, both role handlers and OnGalbevelLoopbackRefChanged return early
    /// while it is true, so programmatic role writes are not handled as user edits.
    /// </summary>
    private bool _applyingChannelRoles;
    /// <summary>
    /// Set while host values are copied into SelectedSampleRate or GalbevelLoopbackRef, so their
    /// change hooks do not send the same value straight back to the host.
    /// </summary>
    private bool _syncingFromRouting;
    /// <summary>
    /// Set first in OnWindowClosed. Dispatcher callbacks check it before queueing and again inside
    /// the queued action, since an action can already be queued when the window closes. Dispose
    /// returns early when it is set.
    /// </summary>
    private bool _windowClosed;
    /// <summary>
    /// Ids the host routing is taken to use per direction. ASIO ids have the form built by
    /// BuildAsioId; Wave ids are the endpoint ids from the host. They feed hint building and the
    /// restore after a refresh.
    /// </summary>
    private string? _selectedInputDeviceId;
    private string? _selectedOutputDeviceId;
    /// <summary>
    /// Holds per-device in-use flags, per-device channel state and the preferred selected id per
    /// tab. It is only read back in RestoreAllDeviceUiState, RestoreActiveTab and
    /// LoadChannelsForDevice, so it survives the device lists being cleared.
    /// </summary>
    private readonly IoConfigUiStateCache _uiState = new();
    /// <summary>
    /// Every device and channel whose PropertyChanged is handled here, kept so the handlers can be
    /// detached on refresh or close even after the objects left the visible collections.
    /// </summary>
    private readonly List<AudioApiDeviceInfo> _subscribedDevices = [];
    private readonly List<AudioChannelInfo> _subscribedChannels = [];
    /// <summary>
    /// Preflight failure text shown under the CHECK I/O button; empty means the check may start or
    /// is already running.
    /// </summary>
    private string _testCenterIoCheckBlockReason = string.Empty;
    /// <summary>
    /// Each role meter keeps its own processor because Process carries state from one update to the
    /// next. All three are reset when the 1 kHz check starts (see RefreshRoleSmartMeters).
    /// </summary>
    private readonly IoConfigSmartMeterProcessor _roleMicProcessor = new();
    private readonly IoConfigSmartMeterProcessor _roleRefProcessor = new();
    private readonly IoConfigSmartMeterProcessor _roleOutProcessor = new();

    /// <summary>
    /// Every value of the role enum, in declaration order, for the per-channel role pickers.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<IoInputChannelRole> InputRoleOptions { get; } =
        Enum.GetValues<IoInputChannelRole>();

    public System.Collections.Generic.IReadOnlyList<IoOutputChannelRole> OutputRoleOptions { get; } =
        Enum.GetValues<IoOutputChannelRole>();

    [ObservableProperty]
    private bool _hostHintIsWarning;

    [ObservableProperty]
    private bool _routingHintIsWarning;

    /// <summary>
    /// Display text of the chosen sample rate. The constructor and SyncSelectedSampleRateFromHost
    /// replace this default with the host's display text when the host has one.
    /// </summary>
    [ObservableProperty]
    private string _selectedSampleRate = "48000 Hz (Recommended / Smaart default)";

    /// <summary>
    /// Selects which device list, selected device and channel grid the shared controls show;
    /// OnIsInputTabChanged raises every property derived from it.
    /// </summary>
    [ObservableProperty]
    private bool _isInputTab = true;

    [ObservableProperty]
    private AudioApiDeviceInfo? _selectedInputDevice;

    [ObservableProperty]
    private AudioApiDeviceInfo? _selectedOutputDevice;

    [ObservableProperty]
    private string _statusLine = "Ready";

    [ObservableProperty]
    private string _hostValidationLine = string.Empty;

    /// <summary>
    /// Mirrors whether the host uses internal REF playback. A user change goes to the host through
    /// OnGalbevelLoopbackRefChanged; values copied from the host do not.
    /// </summary>
    [ObservableProperty]
    private bool _galbevelLoopbackRef = true;

    [ObservableProperty]
    private string _hostHintLine = string.Empty;

    [ObservableProperty]
    private string _routingHintLine = string.Empty;

    [ObservableProperty]
    private string _routingValidationLine = string.Empty;

    /// <summary>
    /// These meter texts and badges are plain properties: RefreshRoleSmartMeters sets them and
    /// NotifyRoleSmartMeterChanged raises them as a group.
    /// </summary>
    public string TestCenterMicDbText { get; private set; } = "-∞ dBFS";

    public string TestCenterMicBadge { get; private set; } = "MISSING";

    public OperatorSmartMeterVisualKind TestCenterMicVisualKind { get; private set; } =
        OperatorSmartMeterVisualKind.Missing;

    public string TestCenterRefDbText { get; private set; } = "-∞ dBFS";

    public string TestCenterRefBadge { get; private set; } = "MISSING";

    public OperatorSmartMeterVisualKind TestCenterRefVisualKind { get; private set; } =
        OperatorSmartMeterVisualKind.Missing;

    public string TestCenterOutDbText { get; private set; } = "-∞ dBFS";

    public string TestCenterOutBadge { get; private set; } = "Idle";

    /// <summary>
    /// Rebuilt together by RefreshTestCenterStatus. While null, the LED, brush and hint properties
    /// fall back to their built-in defaults.
    /// </summary>
    private IoTestCenterStatusHelper.Evaluation? _testCenterEvaluation;
    private IoTestCenterSnapshot? _testCenterSnapshot;
    /// <summary>
    /// True while a validate pass started here is awaited; ready indicators then show busy instead
    /// of the last evaluation.
    /// </summary>
    private bool _testCenterValidateUiActive;
    /// <summary>
    /// Cached from the last preflight in RefreshTestCenterStatus rather than computed on each
    /// CanExecute query, since the preflight is a host call.
    /// </summary>
    private bool _canRunTestCenterToggle1kHz;
    private bool _isTestCenterAdvancedExpanded;
    /// <summary>
    /// Last seen 1 kHz running state, used only to detect the moment the check starts so the meter
    /// processors are reset once.
    /// </summary>
    private bool _was1kHzRunningForMeters;

    /// <summary>
    /// Precedence for the meter host: an explicit meterSessionHost wins; otherwise an existing
    /// meterSession is wrapped; otherwise a new host is created. A missing discovery service is
    /// likewise created here.
    /// </summary>
    public IoConfigViewModel(
        IIoTestCenterHost host,
        AudioDeviceDiscoveryService? discovery = null,
        IoConfigLevelMeterSession? meterSession = null,
        IoConfigMeterSessionHost? meterSessionHost = null)
    {
        _host = host;
        // Host events are attached before anything else; OnWindowClosed and Dispose detach them.
        _host.IoTestCenterStatusChanged += OnIoTestCenterStatusChanged;
        _host.IoConfigLiveMetersChanged += OnIoConfigLiveMetersChanged;
        _discovery = discovery ?? new AudioDeviceDiscoveryService();
        _meterSessionHost = meterSessionHost
            ?? (meterSession != null
                ? IoConfigMeterSessionHost.FromExisting(meterSession)
                : new IoConfigMeterSessionHost());
        // The collections must exist before the initial refresh, which fills and binds them.
        InputDevices = [];
        OutputDevices = [];
        SelectedInputDeviceChannels = [];
        SelectedOutputDeviceChannels = [];
        InitializeSmartMeters();
        // Writing the backing field skips the SelectedSampleRate setter and its
        // OnSelectedSampleRateChanged hook, so construction does not send the rate back to the
        // host.
        _selectedSampleRate = _host.SelectedSampleRateDisplay ?? "48000 Hz (Recommended / Smaart default)";
        try
        {
            // The first discovery runs synchronously on the constructing thread with no previous
            // state; both previous ids are null, so ApplyRefreshFromSnapshot also copies the
            // host's current selection.
            ApplyRefreshFromSnapshot(
                DiscoverSnapshot(),
                previousInputId: null,
                previousOutputId: null,
                previousInputAsio: false,
                previousOutputAsio: false,
                previousWaveInputs: [],
                previousWaveOutputs: [],
                isUserRefresh: false);
        }
        catch (Exception ex)
        {
            // A discovery failure is logged and the window still opens, with empty or partly
            // filled device lists.
            StatusLine = "Refresh failed.";
            DiagnosticLog.AudioException(ex, "IoConfigViewModel.ctor");
        }
    }

    public ObservableCollection<AudioApiDeviceInfo> InputDevices { get; }

    public ObservableCollection<AudioApiDeviceInfo> OutputDevices { get; }

    public ObservableCollection<AudioChannelInfo> SelectedInputDeviceChannels { get; }

    public ObservableCollection<AudioChannelInfo> SelectedOutputDeviceChannels { get; }

    /// <summary>Active tab channel grid — always bound even when input/output collection is empty.</summary>
    public ObservableCollection<AudioChannelInfo> ActiveDeviceChannels =>
        IsInputTab ? SelectedInputDeviceChannels : SelectedOutputDeviceChannels;

    /// <summary>
    /// The pass-through properties below are read from the host on each get;
    /// OnIoTestCenterStatusChanged raises the sample-rate and ASIO panel ones after host changes.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> SampleRateOptions => _host.IoSampleRateOptions;

    public string ActualSampleRateLine => _host.IoConfigActualSampleRateLine;

    public bool ShowSampleRateFallbackWarning => _host.ShowIoConfigSampleRateFallbackWarning;

    public string SampleRateFallbackWarningLine => _host.IoConfigSampleRateFallbackWarningLine;

    public bool ShowAsioControlPanelButton => _host.ShowAsioControlPanelButton;

    public bool CanOpenAsioControlPanel => _host.CanOpenAsioControlPanel;

    public string AsioControlPanelTooltip => _host.AsioControlPanelTooltip;

    /// <summary>
    /// CanExecute reads CanOpenAsioControlPanel, which is refreshed by the NotifyCanExecuteChanged
    /// call in OnIoTestCenterStatusChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenAsioControlPanel))]
    private Task OpenAsioControlPanel() => _host.OpenAsioControlPanelFromIoConfigAsync();

    public bool ShowGalbevelLoopbackOption => _host.IsStandardWasapiMeasurementSetup;

    public bool ShowWasapiRoutingPresets => !_host.IsSmaartAsioMeasurementSetup;

    /// <summary>
    /// Stored on the host, not here. Setting the same value does nothing; a change updates the host
    /// flag, raises the property and starts Refresh without awaiting it, and DiscoverSnapshot then
    /// reads the new flag.
    /// </summary>
    public bool ShowUnavailableAsioDrivers
    {
        get => _host.ShowUnavailableAsioDrivers;
        set
        {
            if (_host.ShowUnavailableAsioDrivers == value)
            {
                return;
            }

            _host.ShowUnavailableAsioDrivers = value;
            OnPropertyChanged(nameof(ShowUnavailableAsioDrivers));
            Refresh();
        }
    }

    public bool IsOutputTab => !IsInputTab;

    /// <summary>
    /// Heading for the channel grid. With IsSmaartAsioMeasurementSetup and 8 channels on the input
    /// tab it reads "ASIO Input Channels (8)". The stereo L/R titles apply only to the standard
    /// WASAPI setup without internal REF playback.
    /// </summary>
    public string ChannelsSectionTitle
    {
        get
        {
            if (_host.IsSmaartAsioMeasurementSetup)
            {
                var n = ActiveDeviceChannels.Count;
                return IsInputTab ? $"ASIO Input Channels ({n})" : $"ASIO Output Channels ({n})";
            }

            if (IsInputTab)
            {
                return _host.IsStandardWasapiMeasurementSetup && !_host.UsesInternalRefPlayback
                    ? "Stereo Input Channels (L/R)"
                    : "Input Channels";
            }

            return _host.IsStandardWasapiMeasurementSetup && !_host.UsesInternalRefPlayback
                ? "Stereo Output Channels (L/R)"
                : "Output Channels";
        }
    }

    /// <summary>
    /// Empty outside the ASIO setup; otherwise built from both channel grids, so RefreshSmartHints
    /// and LoadChannelsForDevice raise it after roles or grids change.
    /// </summary>
    public string AsioChannelRoleSummaryLine =>
        !_host.IsSmaartAsioMeasurementSetup
            ? string.Empty
            : IoConfigChannelRoutingHelper.BuildAsioRoleSummaryLine(
                SelectedInputDeviceChannels,
                SelectedOutputDeviceChannels,
                _host);

    public bool ShowAsioChannelRoleSummary => _host.IsSmaartAsioMeasurementSetup;

    /// <summary>
    /// A fixed L/R role legend, shown only for standard WASAPI with an external REF;
    /// ShowStereoLrRoleSummary derives from whether this text is blank.
    /// </summary>
    public string StereoLrRoleSummaryLine =>
        _host.IsSmaartAsioMeasurementSetup
            || !_host.IsStandardWasapiMeasurementSetup
            || _host.UsesInternalRefPlayback
                ? string.Empty
                : "IN Left = MIC · IN Right = External REF · OUT Left = Speaker · OUT Right = REF Send";

    public bool ShowStereoLrRoleSummary => !string.IsNullOrWhiteSpace(StereoLrRoleSummaryLine);

    /// <summary>Sync combo when routing applied elsewhere. Never calls <see cref="ApplyRouting"/>.</summary>
    internal void SyncSelectedSampleRateFromHost()
    {
        // Ordinal comparison: when the text already matches, nothing is set and no change event
        // fires.
        var display = _host.SelectedSampleRateDisplay ?? "48000 Hz (Recommended / Smaart default)";
        if (string.Equals(SelectedSampleRate, display, StringComparison.Ordinal))
        {
            return;
        }

        // The finally clears the guard even if a handler of the property change throws, so later
        // user selections still reach the host.
        _syncingFromRouting = true;
        try
        {
            SelectedSampleRate = display;
        }
        finally
        {
            _syncingFromRouting = false;
        }
    }

    /// <summary>
    /// Called after each change of SelectedSampleRate. User choices go to the host; values copied
    /// from the host are skipped by the guard.
    /// </summary>
    partial void OnSelectedSampleRateChanged(string value)
    {
        if (_syncingFromRouting)
        {
            return;
        }

        _host.ApplyIoConfigSampleRateSelection(value);
    }

    /// <summary>
    /// Raises every tab-dependent computed property, then RestoreActiveTab picks the device to
    /// select in the list that just became visible.
    /// </summary>
    partial void OnIsInputTabChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOutputTab));
        OnPropertyChanged(nameof(SelectedDevice));
        OnPropertyChanged(nameof(ActiveDeviceList));
        OnPropertyChanged(nameof(ActiveDeviceChannels));
        OnPropertyChanged(nameof(ChannelsSectionTitle));
        OnPropertyChanged(nameof(AsioChannelRoleSummaryLine));
        OnPropertyChanged(nameof(ShowAsioChannelRoleSummary));
        OnPropertyChanged(nameof(StereoLrRoleSummaryLine));
        OnPropertyChanged(nameof(ShowStereoLrRoleSummary));
        RestoreActiveTab();
    }

    /// <summary>
    /// The host learns the new loopback state first; when it is turned on, external REF roles are
    /// cleared from the input grid, and the input roles are then pushed so host routing matches the
    /// grid.
    /// </summary>
    partial void OnGalbevelLoopbackRefChanged(bool value)
    {
        if (_applyingChannelRoles || _syncingFromRouting)
        {
            return;
        }

        _host.ApplyIoConfigGalbevelLoopback(value);
        if (value)
        {
            IoConfigChannelRoutingHelper.ClearExternalRefRoles(SelectedInputDeviceChannels);
        }

        // The guard stops OnChannelPropertyChanged from handling channel changes made during the
        // push as user role edits.
        _applyingChannelRoles = true;
        try
        {
            IoConfigChannelRoutingHelper.PushInputRolesToRouting(SelectedInputDeviceChannels, _host);
        }
        finally
        {
            _applyingChannelRoles = false;
        }

        IoConfigChannelRoutingHelper.LogGalbevelLoopback(_host, SelectedOutputDeviceChannels);
        RefreshSmartHints();
        RefreshRoutingValidation();
    }

    /// <summary>
    /// Raises SelectedDevice only while the input tab shows it. A null device or one of the other
    /// direction stops here; otherwise its id becomes the cached preference, and channels are
    /// loaded only if the input grid is empty.
    /// </summary>
    partial void OnSelectedInputDeviceChanged(AudioApiDeviceInfo? value)
    {
        if (IsInputTab)
        {
            OnPropertyChanged(nameof(SelectedDevice));
        }

        if (value == null || value.Direction != AudioDeviceDirection.Input)
        {
            return;
        }

        _uiState.SelectedInputDeviceId = value.Id;
        EnsureChannelsLoaded(value);
    }

    /// <summary>
    /// Output counterpart of OnSelectedInputDeviceChanged, with the same empty-grid condition for
    /// loading channels.
    /// </summary>
    partial void OnSelectedOutputDeviceChanged(AudioApiDeviceInfo? value)
    {
        if (!IsInputTab)
        {
            OnPropertyChanged(nameof(SelectedDevice));
        }

        if (value == null || value.Direction != AudioDeviceDirection.Output)
        {
            return;
        }

        _uiState.SelectedOutputDeviceId = value.Id;
        EnsureChannelsLoaded(value);
    }

    /// <summary>
    /// Each preset command hands a fixed preset to ApplyRoutingPreset.
    /// </summary>
    [RelayCommand]
    private void ApplyInternalRefQuickPreset() =>
        ApplyRoutingPreset(IoConfigRoutingPreset.InternalRefQuick);

    [RelayCommand]
    private void ApplyStereoLrExternalRefPreset() =>
        ApplyRoutingPreset(IoConfigRoutingPreset.StereoLrExternalRef);

    [RelayCommand]
    private void ApplyAsioProfessionalPreset() =>
        ApplyRoutingPreset(IoConfigRoutingPreset.AsioProfessional);

    /// <summary>
    /// Commits the current grids to the host. Channels of in-use devices are loaded first so there
    /// are roles to push, roles are pushed, and then the sample rate and a committed routing
    /// snapshot are sent before hints, validation and test-center status are refreshed.
    /// </summary>
    [RelayCommand]
    private void ApplyRouting()
    {
        EnsureInUseDeviceChannelsLoaded();
        PushChannelRolesToHost();
        var detectedPreset = IoConfigChannelRoutingHelper.DetectActivePreset(_host);
        IoConfigChannelRoutingHelper.LogApplyRouting(
            detectedPreset,
            SelectedInputDeviceChannels,
            SelectedOutputDeviceChannels,
            _host);
        // Resolved from the same text that is sent to the host on the next line: the host display
        // text, or the combo text when the host has none.
        var preferredHz = IoSampleRatePolicy.ResolvePreferredHzForInit(
            _host.SelectedSampleRateDisplay ?? SelectedSampleRate);
        _host.ApplyIoConfigSampleRateSelection(_host.SelectedSampleRateDisplay ?? SelectedSampleRate);
        // Copies the host's display text back into the combo without sending it again.
        SyncSelectedSampleRateFromHost();
        // Generation 0 lets the host advance its own apply counter. The buffer size is -1 when
        // the host resolves none.
        var snapshot = IoConfigChannelRoutingHelper.BuildCommittedRoutingSnapshot(
            _host,
            SelectedInputDeviceChannels,
            SelectedOutputDeviceChannels,
            applyGeneration: 0,
            sampleRateHz: preferredHz,
            bufferSizeSamples: _host.ResolveIoBufferSizeSamples() ?? -1);
        // The committed snapshot carries both grids' roles as they are after
        // PushChannelRolesToHost above.
        _host.ApplyIoConfigRoutingCommit(snapshot);
        RefreshSmartHints();
        RefreshRoutingValidation();
        RefreshTestCenterStatus();
        StatusLine = "Routing applied.";
    }

    /// <summary>
    /// ASIO presets switch the host to the first available ASIO device, searching inputs before
    /// outputs; when none is available the driver is left as it is but the preset roles are still
    /// applied. Every other preset switches the host to standard WASAPI.
    /// </summary>
    private void ApplyRoutingPreset(IoConfigRoutingPreset preset)
    {
        if (preset == IoConfigRoutingPreset.AsioProfessional)
        {
            var asioDevice = InputDevices.FirstOrDefault(d =>
                string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase)
                && d.IsAvailable)
                ?? OutputDevices.FirstOrDefault(d =>
                    string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase)
                    && d.IsAvailable);
            if (asioDevice != null)
            {
                _host.ApplyIoConfigAsioDriver(asioDevice.DriverName);
            }
        }
        else
        {
            _host.ApplyIoConfigStandardWasapi();
        }

        // Grids are filled before the preset so its roles have channels to land on.
        EnsureInUseDeviceChannelsLoaded();
        IoConfigChannelRoutingHelper.ApplyPreset(preset, _host, SelectedInputDeviceChannels, SelectedOutputDeviceChannels);
        DiagnosticLog.IoConfig(
            $"[IO-MODE] mode={IoConfigChannelRoutingHelper.ResolveIoModeLogLabel(_host)} preset={preset}");

        // Setting this after the preset raises OnGalbevelLoopbackRefChanged only when the value
        // changes. InternalRefQuick then pushes loopback to the host and clears external REF
        // roles.
        GalbevelLoopbackRef = preset == IoConfigRoutingPreset.InternalRefQuick;
        // The preset roles are captured per device so a later refresh restores them from the
        // cache.
        if (SelectedInputDevice != null)
        {
            _uiState.CaptureChannels(SelectedInputDevice.Id, SelectedInputDeviceChannels);
        }

        if (SelectedOutputDevice != null)
        {
            _uiState.CaptureChannels(SelectedOutputDevice.Id, SelectedOutputDeviceChannels);
        }

        RefreshSmartHints();
        RefreshRoutingValidation();
        // Example: for InternalRefQuick the status line reads "Applied " plus that preset's
        // display name and a period.
        StatusLine = "Applied " + IoConfigChannelRoutingHelper.GetPresetDisplayName(preset) + ".";
    }

    /// <summary>
    /// Devices with OS checkbox IsInUse but no channels captured in the grid (e.g. stale cache)
    /// get their channels loaded here.
    /// </summary>
    private void EnsureInUseDeviceChannelsLoaded()
    {
        // Only the first in-use, available device per direction is considered, and only when that
        // direction's grid is still empty.
        var inputInUse = InputDevices.FirstOrDefault(d => d.IsInUse && d.IsAvailable);
        if (inputInUse != null && SelectedInputDeviceChannels.Count == 0)
        {
            LoadChannelsForDevice(inputInUse);
        }

        var outputInUse = OutputDevices.FirstOrDefault(d => d.IsInUse && d.IsAvailable);
        if (outputInUse != null && SelectedOutputDeviceChannels.Count == 0)
        {
            LoadChannelsForDevice(outputInUse);
        }
    }

    /// <summary>
    /// An empty grid pushes nothing, so a direction whose channels were never loaded leaves that
    /// part of the host routing as it is.
    /// </summary>
    private void PushChannelRolesToHost()
    {
        if (SelectedInputDeviceChannels.Count > 0)
        {
            IoConfigChannelRoutingHelper.PushInputRolesToRouting(SelectedInputDeviceChannels, _host);
        }

        if (SelectedOutputDeviceChannels.Count > 0)
        {
            IoConfigChannelRoutingHelper.PushOutputRolesToRouting(SelectedOutputDeviceChannels, _host);
        }
    }

    /// <summary>
    /// The hint is a warning when the input and output are separate Wave devices or any input
    /// channel meter shows clip. The role summary properties are raised here because they depend on
    /// the roles just changed.
    /// </summary>
    private void RefreshSmartHints()
    {
        RoutingHintLine = IoConfigChannelRoutingHelper.BuildRoutingHintLine(
            _host,
            SelectedInputDeviceChannels,
            _selectedInputDeviceId,
            _selectedOutputDeviceId);
        RoutingHintIsWarning =
            IoConfigChannelRoutingHelper.UsesSeparateWaveDevices(_selectedInputDeviceId, _selectedOutputDeviceId)
            || SelectedInputDeviceChannels.Any(c =>
                c.MeterPresentation == IoConfigMeterPresentation.Clip);
        OnPropertyChanged(nameof(AsioChannelRoleSummaryLine));
        OnPropertyChanged(nameof(ShowAsioChannelRoleSummary));
        OnPropertyChanged(nameof(StereoLrRoleSummaryLine));
        OnPropertyChanged(nameof(ShowStereoLrRoleSummary));
        OnPropertyChanged(nameof(ChannelsSectionTitle));
    }

    /// <summary>
    /// Device list of the visible tab, switched by IsInputTab.
    /// </summary>
    public IReadOnlyList<AudioApiDeviceInfo> ActiveDeviceList => IsInputTab ? InputDevices : OutputDevices;

    /// <summary>
    /// Reads and writes go to the visible tab's selected device; the change hooks of those
    /// properties raise SelectedDevice back.
    /// </summary>
    public AudioApiDeviceInfo? SelectedDevice
    {
        get => IsInputTab ? SelectedInputDevice : SelectedOutputDevice;
        set
        {
            if (IsInputTab)
            {
                SelectedInputDevice = value;
            }
            else
            {
                SelectedOutputDevice = value;
            }
        }
    }

    [RelayCommand]
    private void SelectInputTab() => IsInputTab = true;

    [RelayCommand]
    private void SelectOutputTab() => IsInputTab = false;

    /// <summary>
    /// Captures the current devices, channels and selections into the cache before the lists are
    /// cleared, and keeps the previous ids, ASIO flags and Wave device objects so they can be
    /// matched or preserved after discovery.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        CaptureAllUiState();
        var previousInputId = _selectedInputDeviceId;
        var previousOutputId = _selectedOutputDeviceId;
        var previousInputAsio = _asioInputActive;
        var previousOutputAsio = _asioOutputActive;
        var previousWaveInputs = InputDevices
            .Where(d => OperatorIoDeviceCatalog.IsWaveApi(d.Api))
            .ToList();
        var previousWaveOutputs = OutputDevices
            .Where(d => OperatorIoDeviceCatalog.IsWaveApi(d.Api))
            .ToList();

        try
        {
            // Handlers are detached before discovery, since ApplyRefreshFromSnapshot subscribes
            // every device it adds to the rebuilt lists.
            UnsubscribeAllDevices();
            // Discovery runs on the thread pool; ConfigureAwait(true) resumes on the captured
            // context so the bound collections are changed on the UI thread.
            var snapshot = await Task.Run(() => DiscoverSnapshot()).ConfigureAwait(true);
            ApplyRefreshFromSnapshot(
                snapshot,
                previousInputId,
                previousOutputId,
                previousInputAsio,
                previousOutputAsio,
                previousWaveInputs,
                previousWaveOutputs,
                isUserRefresh: true);
        }
        catch (Exception ex)
        {
            StatusLine = "Refresh failed.";
            DiagnosticLog.AudioException(ex, "IoConfigViewModel.Refresh");
        }
    }

    /// <summary>
    /// Only the selected ASIO driver is probed, not every installed one; the unavailable-driver
    /// flag is passed on.
    /// </summary>
    private AudioDeviceDiscoverySnapshot DiscoverSnapshot() =>
        _discovery.DiscoverAll(new AudioDeviceDiscoveryOptions(
            ProbeAllAsioDrivers: false,
            ProbeAsioDriverName: _host.SelectedAsioDriverName,
            IncludeUnavailableAsioDrivers: _host.ShowUnavailableAsioDrivers));

    /// <summary>
    /// Rebuilds both device lists from a snapshot and restores the user's state onto them. The
    /// order matters: cached device state, then previous selections, then host sync, then the
    /// active tab, then channel grids, then status lines.
    /// </summary>
    private void ApplyRefreshFromSnapshot(
        AudioDeviceDiscoverySnapshot snapshot,
        string? previousInputId,
        string? previousOutputId,
        bool previousInputAsio,
        bool previousOutputAsio,
        IReadOnlyList<AudioApiDeviceInfo> previousWaveInputs,
        IReadOnlyList<AudioApiDeviceInfo> previousWaveOutputs,
        bool isUserRefresh)
    {
        InputDevices.Clear();
        foreach (var device in snapshot.Inputs)
        {
            InputDevices.Add(device);
            SubscribeDevice(device);
        }

        // If discovery returned no Wave inputs but the previous list had some, the previous Wave
        // device objects are added back and resubscribed. Example: three earlier Wave inputs and a
        // snapshot with only ASIO inputs gives the ASIO devices followed by the same three
        // objects.
        if (!InputDevices.Any(d => OperatorIoDeviceCatalog.IsWaveApi(d.Api))
            && previousWaveInputs.Count > 0)
        {
            DiagnosticLog.IoConfig(
                $"wave_inputs_preserved count={previousWaveInputs.Count} reason=transient_empty_discovery");
            foreach (var device in previousWaveInputs)
            {
                InputDevices.Add(device);
                SubscribeDevice(device);
            }
        }

        OutputDevices.Clear();
        foreach (var device in snapshot.Outputs)
        {
            OutputDevices.Add(device);
            SubscribeDevice(device);
        }

        if (!OutputDevices.Any(d => OperatorIoDeviceCatalog.IsWaveApi(d.Api))
            && previousWaveOutputs.Count > 0)
        {
            DiagnosticLog.IoConfig(
                $"wave_outputs_preserved count={previousWaveOutputs.Count} reason=transient_empty_discovery");
            foreach (var device in previousWaveOutputs)
            {
                OutputDevices.Add(device);
                SubscribeDevice(device);
            }
        }

        // Cached in-use flags go on first, so RestoreSelection can then force the previously
        // selected device back into use.
        RestoreAllDeviceUiState();
        RestoreSelection(InputDevices, previousInputId, previousInputAsio, isInput: true);
        RestoreSelection(OutputDevices, previousOutputId, previousOutputAsio, isInput: false);

        // Host values are copied on a user refresh, or when nothing was selected before, which is
        // the case when the constructor calls this with null ids.
        if (isUserRefresh
            || (string.IsNullOrWhiteSpace(previousInputId) && string.IsNullOrWhiteSpace(previousOutputId)))
        {
            SyncFromMainViewModel();
        }

        RestoreActiveTab();
        // Selected devices still in use get their channels re-probed, even when the grids already
        // have channels, since the device objects come from the new snapshot.
        ReloadChannelsForPersistedDevices();
        EnsureInUseDeviceChannelsLoaded();
        // Overwrites any status message set during the restore steps above.
        StatusLine = ResolveRefreshStatusLine();
        RefreshRoutingValidation();
        RefreshSmartHints();
        RefreshTestCenterStatus();
    }

    /// <summary>
    /// Resets only this window's cache, flags and grids; the host routing keeps its values until
    /// Apply. Setting the selected devices to null reaches the change hooks, which return early on
    /// null.
    /// </summary>
    [RelayCommand]
    private void ClearSettings()
    {
        _uiState.Clear();

        foreach (var device in InputDevices)
        {
            device.IsInUse = false;
        }

        foreach (var device in OutputDevices)
        {
            device.IsInUse = false;
        }

        SelectedInputDeviceChannels.Clear();
        SelectedOutputDeviceChannels.Clear();
        SelectedInputDevice = null;
        SelectedOutputDevice = null;
        _selectedInputDeviceId = null;
        _selectedOutputDeviceId = null;
        _asioInputActive = false;
        _asioOutputActive = false;
        OnPropertyChanged(nameof(ActiveDeviceChannels));
        StatusLine = "I-O Config selection cleared (measurement settings unchanged until Apply).";
    }

    /// <summary>
    /// Marks only this exact object as selected in its direction's list, compared by reference,
    /// then sets that direction's selected property whichever tab is visible.
    /// </summary>
    [RelayCommand]
    private void SelectDevice(AudioApiDeviceInfo? device)
    {
        if (device == null)
        {
            return;
        }

        var list = device.Direction == AudioDeviceDirection.Input ? InputDevices : OutputDevices;
        foreach (var item in list)
        {
            item.IsSelected = ReferenceEquals(item, device);
        }

        if (device.Direction == AudioDeviceDirection.Input)
        {
            SelectedInputDevice = device;
        }
        else
        {
            SelectedOutputDevice = device;
        }
    }

    /// <summary>
    /// An unavailable device is forced out of use. Clicking a device already in use only takes it
    /// out of use here and in the cache, without a host call. Otherwise use is exclusive within the
    /// direction and the choice is applied to the host.
    /// </summary>
    [RelayCommand]
    private void ToggleUse(AudioApiDeviceInfo? device)
    {
        if (device == null)
        {
            return;
        }

        if (!device.IsAvailable)
        {
            device.IsInUse = false;
            _uiState.SetDeviceInUse(device, false);
            StatusLine = $"{device.FriendlyName} is N/C — cannot route.";
            DiagnosticLog.OperatorIo(
                $"select_blocked reason=nc device=\"{device.DriverName}\" api={device.Api}");
            return;
        }

        if (device.IsInUse)
        {
            device.IsInUse = false;
            _uiState.SetDeviceInUse(device, false);
            DiagnosticLog.IoConfig(
                $"deviceUse direction={device.Direction} device=\"{device.DriverName}\" isUse=false");
            DiagnosticLog.OperatorIo($"deselect api={device.Api} device=\"{device.DriverName}\"");
            return;
        }

        // The loop clears every other device of the same direction, compared by reference, so at
        // most one device per list stays in use.
        var list = device.Direction == AudioDeviceDirection.Input ? InputDevices : OutputDevices;
        foreach (var item in list)
        {
            item.IsInUse = ReferenceEquals(item, device);
        }

        device.IsInUse = true;
        _uiState.SetDeviceInUse(device, true);
        // ApplyDeviceSelection can take the device back out of use (a Wave device while the host
        // is in the ASIO setup); it is still shown as selected afterwards.
        ApplyDeviceSelection(device);
        SelectDevice(device);
        DiagnosticLog.IoConfig(
            $"deviceUse direction={device.Direction} device=\"{device.DriverName}\" isUse=true");
        DiagnosticLog.OperatorIo(
            $"select api={device.Api} device=\"{device.DriverName}\" direction={device.Direction}");
    }

    [RelayCommand]
    private void Close(Window? window)
    {
        window?.Close();
    }

    /// <summary>Dispose meter, unsubscribe host events, clear device/channel subscriptions.</summary>
    internal void OnWindowClosed()
    {
        // Set first, so dispatcher work already queued sees the window as closed and returns.
        _windowClosed = true;
        _host.IoTestCenterStatusChanged -= OnIoTestCenterStatusChanged;
        _host.IoConfigLiveMetersChanged -= OnIoConfigLiveMetersChanged;
        UnsubscribeAllChannels();
        UnsubscribeAllDevices();
        _meterSessionHost.Dispose();
        DiagnosticLog.IoConfig("window closed, meter session disposed");
    }

    /// <summary>
    /// Runs for role changes raised by a channel. While the 1 kHz check is running or changing
    /// state, the edit is undone by reloading roles from host routing under the guard, and a status
    /// message is shown instead.
    /// </summary>
    internal void OnInputRoleChanged(AudioChannelInfo channel, IoInputChannelRole role)
    {
        if (_applyingChannelRoles)
        {
            return;
        }

        if (_host.IsIo1kHzCheckRunning || _host.IsIo1kHzCheckTransitioning)
        {
            _applyingChannelRoles = true;
            try
            {
                IoConfigChannelRoutingHelper.SyncInputRolesFromRouting(SelectedInputDeviceChannels, _host);
            }
            finally
            {
                _applyingChannelRoles = false;
            }

            StatusLine = "STOP CHECK trước khi đổi role routing, rồi bấm Apply.";
            return;
        }

        _applyingChannelRoles = true;
        try
        {
            // The helper receives the whole grid as well as the changed channel; the changed
            // channel is then captured for the selected input device.
            IoConfigChannelRoutingHelper.SetInputRole(SelectedInputDeviceChannels, channel, role, _host);
            if (SelectedInputDevice != null)
            {
                _uiState.CaptureChannel(SelectedInputDevice.Id, channel);
            }

            DiagnosticLog.IoConfig(
                $"roleChanged direction=Input channel=\"{channel.ChannelName}\" role={role}");
            RefreshRoutingValidation();
        }
        finally
        {
            _applyingChannelRoles = false;
        }
    }

    /// <summary>
    /// Output counterpart of OnInputRoleChanged, with the same revert while the check is running or
    /// changing state.
    /// </summary>
    internal void OnOutputRoleChanged(AudioChannelInfo channel, IoOutputChannelRole role)
    {
        if (_applyingChannelRoles)
        {
            return;
        }

        if (_host.IsIo1kHzCheckRunning || _host.IsIo1kHzCheckTransitioning)
        {
            _applyingChannelRoles = true;
            try
            {
                IoConfigChannelRoutingHelper.SyncOutputRolesFromRouting(SelectedOutputDeviceChannels, _host);
            }
            finally
            {
                _applyingChannelRoles = false;
            }

            StatusLine = "STOP CHECK trước khi đổi role routing, rồi bấm Apply.";
            return;
        }

        _applyingChannelRoles = true;
        try
        {
            IoConfigChannelRoutingHelper.SetOutputRole(SelectedOutputDeviceChannels, channel, role, _host);
            if (SelectedOutputDevice != null)
            {
                _uiState.CaptureChannel(SelectedOutputDevice.Id, channel);
            }

            DiagnosticLog.IoConfig(
                $"roleChanged direction=Output channel=\"{channel.ChannelName}\" role={role}");
            RefreshRoutingValidation();
        }
        finally
        {
            _applyingChannelRoles = false;
        }
    }

    /// <summary>
    /// Matches by id, ignoring case, or, if the previous selection was ASIO, by the driver name
    /// taken from the previous id. Example: "asio:input:Drv" matches any ASIO device whose
    /// DriverName is "Drv". With no match the status line reports the device as N/C and the
    /// selection is not changed.
    /// </summary>
    private void RestoreSelection(
        ObservableCollection<AudioApiDeviceInfo> devices,
        string? previousId,
        bool previousAsio,
        bool isInput)
    {
        if (string.IsNullOrWhiteSpace(previousId))
        {
            return;
        }

        var match = devices.FirstOrDefault(d =>
            string.Equals(d.Id, previousId, StringComparison.OrdinalIgnoreCase)
            || (previousAsio
                && string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.DriverName, ExtractAsioDriverName(previousId), StringComparison.OrdinalIgnoreCase)));

        if (match == null)
        {
            StatusLine = isInput ? "Previous input device is N/C." : "Previous output device is N/C.";
            return;
        }

        // The match is marked in use, and setting the selected property loads its channels through
        // the change hook when that grid is empty.
        match.IsInUse = true;
        _uiState.SetDeviceInUse(match, true);
        if (isInput)
        {
            SelectedInputDevice = match;
        }
        else
        {
            SelectedOutputDevice = match;
        }
    }

    private void SyncFromMainViewModel()
    {
        // Both directions follow the single ASIO driver. This branch returns early, leaving
        // GalbevelLoopbackRef and the cached selected ids as they were.
        if (_host.IsSmaartAsioMeasurementSetup && !string.IsNullOrWhiteSpace(_host.SelectedAsioDriverName))
        {
            _asioInputActive = true;
            _asioOutputActive = true;
            _selectedInputDeviceId = BuildAsioId(AudioDeviceDirection.Input, _host.SelectedAsioDriverName);
            _selectedOutputDeviceId = BuildAsioId(AudioDeviceDirection.Output, _host.SelectedAsioDriverName);
            MarkAsioInUse(InputDevices, _host.SelectedAsioDriverName, _uiState);
            MarkAsioInUse(OutputDevices, _host.SelectedAsioDriverName, _uiState);
            return;
        }

        // Standard path: ids come from the host's mic and output endpoints. A blank host id leaves
        // that direction's in-use marks unchanged.
        _selectedInputDeviceId = _host.SelectedMicDeviceId;
        _selectedOutputDeviceId = _host.SelectedOutputDeviceId;
        MarkWaveInUse(InputDevices, _selectedInputDeviceId, _uiState);
        MarkWaveInUse(OutputDevices, _selectedOutputDeviceId, _uiState);
        // The guard keeps OnGalbevelLoopbackRefChanged from pushing loopback to the host or clearing
        // external REF roles while mirroring host state.
        _syncingFromRouting = true;
        GalbevelLoopbackRef = _host.UsesInternalRefPlayback;
        _syncingFromRouting = false;
        // The cached ids become the preferred selection for RestoreActiveTab, which runs next in
        // ApplyRefreshFromSnapshot.
        _uiState.SelectedInputDeviceId = _selectedInputDeviceId;
        _uiState.SelectedOutputDeviceId = _selectedOutputDeviceId;
    }

    /// <summary>
    /// Picks the device to show for the visible tab: the cached preferred id first
    /// (case-insensitive), otherwise the first device that is in use and available. Only the chosen
    /// device keeps IsSelected, and with no candidate the tab's selected device is cleared.
    /// </summary>
    private void RestoreActiveTab()
    {
        var active = ActiveDeviceList;
        var preferredId = IsInputTab ? _uiState.SelectedInputDeviceId : _uiState.SelectedOutputDeviceId;
        var selected = !string.IsNullOrWhiteSpace(preferredId)
            ? active.FirstOrDefault(d => string.Equals(d.Id, preferredId, StringComparison.OrdinalIgnoreCase))
            : null;
        selected ??= active.FirstOrDefault(d => d.IsInUse && d.IsAvailable);

        if (selected != null)
        {
            foreach (var device in active)
            {
                device.IsSelected = ReferenceEquals(device, selected);
            }

            if (IsInputTab)
            {
                SelectedInputDevice = selected;
            }
            else
            {
                SelectedOutputDevice = selected;
            }
        }
        else if (IsInputTab)
        {
            SelectedInputDevice = null;
        }
        else
        {
            SelectedOutputDevice = null;
        }

        var channelCount = IsInputTab ? SelectedInputDeviceChannels.Count : SelectedOutputDeviceChannels.Count;
        DiagnosticLog.IoConfig(
            $"tab={(IsInputTab ? "Input" : "Output")} restored devices={active.Count(d => d.IsInUse)} channels={channelCount}");
    }

    /// <summary>
    /// Loads channels only into an empty grid of the device's direction; a grid already filled is
    /// kept. ApplyDeviceSelection and the refresh path call LoadChannelsForDevice directly to
    /// replace a grid.
    /// </summary>
    private void EnsureChannelsLoaded(AudioApiDeviceInfo device)
    {
        var channels = device.Direction == AudioDeviceDirection.Output
            ? SelectedOutputDeviceChannels
            : SelectedInputDeviceChannels;
        if (channels.Count > 0)
        {
            return;
        }

        LoadChannelsForDevice(device);
    }

    /// <summary>
    /// Blank id: nothing changes. Otherwise each device is in use only if it is a Wave device whose
    /// id equals deviceId, ignoring case; matches are also selected and cached, and the IsSelected
    /// flag of devices that do not match is left alone.
    /// </summary>
    private static void MarkWaveInUse(
        IEnumerable<AudioApiDeviceInfo> devices,
        string? deviceId,
        IoConfigUiStateCache uiState)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        foreach (var device in devices)
        {
            var match = string.Equals(device.Api, "Wave", StringComparison.OrdinalIgnoreCase)
                && string.Equals(device.Id, deviceId, StringComparison.OrdinalIgnoreCase);
            device.IsInUse = match;
            if (match)
            {
                device.IsSelected = true;
                uiState.SetDeviceInUse(device, true);
            }
        }
    }

    /// <summary>
    /// Like MarkWaveInUse but matches ASIO devices by driver name, so the input and output entries
    /// of one driver both end up in use.
    /// </summary>
    private static void MarkAsioInUse(
        IEnumerable<AudioApiDeviceInfo> devices,
        string driverName,
        IoConfigUiStateCache uiState)
    {
        foreach (var device in devices)
        {
            var match = string.Equals(device.Api, "ASIO", StringComparison.OrdinalIgnoreCase)
                && string.Equals(device.DriverName, driverName, StringComparison.OrdinalIgnoreCase);
            device.IsInUse = match;
            if (match)
            {
                device.IsSelected = true;
                uiState.SetDeviceInUse(device, true);
            }
        }
    }

    /// <summary>
    /// Applies one chosen device to the host. An ASIO device sets the host's driver for both
    /// directions. A Wave device is refused while the host is in the ASIO setup: it is taken out of
    /// use and no channels load. Otherwise the Wave endpoint is applied for its direction.
    /// </summary>
    private void ApplyDeviceSelection(AudioApiDeviceInfo device)
    {
        if (device.Direction == AudioDeviceDirection.Input)
        {
            if (string.Equals(device.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
            {
                _asioInputActive = true;
                _selectedInputDeviceId = device.Id;
                _host.ApplyIoConfigAsioDriver(device.DriverName);
            }
            else
            {
                if (_host.IsSmaartAsioMeasurementSetup)
                {
                    device.IsInUse = false;
                    _uiState.SetDeviceInUse(device, false);
                    StatusLine = "ASIO routing active — Wave input not applied.";
                    return;
                }

                _asioInputActive = false;
                _selectedInputDeviceId = device.Id;
                _host.ApplyIoConfigWaveInput(device.Id);
            }
        }
        else if (string.Equals(device.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
        {
            _asioOutputActive = true;
            _selectedOutputDeviceId = device.Id;
            _host.ApplyIoConfigAsioDriver(device.DriverName);
        }
        else
        {
            if (_host.IsSmaartAsioMeasurementSetup)
            {
                device.IsInUse = false;
                _uiState.SetDeviceInUse(device, false);
                StatusLine = "ASIO routing active — Wave output not applied.";
                return;
            }

            _asioOutputActive = false;
            _selectedOutputDeviceId = device.Id;
            _host.ApplyIoConfigWaveOutput(device.Id);
        }

        // Only reached when the device was applied; its channels are then loaded, replacing that
        // grid.
        _uiState.SetDeviceInUse(device, true);
        LoadChannelsForDevice(device);
        StatusLine = $"Using {device.Api} : {device.DriverName}";
    }

    /// <summary>
    /// A null device targets the input grid, since only an Output direction selects the output
    /// grid. The old channels are unsubscribed, the meter stops and the grid empties before
    /// probing, so a device that is not OK leaves that grid empty.
    /// </summary>
    private void LoadChannelsForDevice(AudioApiDeviceInfo? device)
    {
        var target = device?.Direction == AudioDeviceDirection.Output
            ? SelectedOutputDeviceChannels
            : SelectedInputDeviceChannels;
        UnsubscribeChannels(target);
        _meterSessionHost.Stop();
        target.Clear();
        OnPropertyChanged(nameof(ActiveDeviceChannels));

        if (device == null
            || device.Status != AudioDeviceStatus.OK)
        {
            return;
        }

        // The probed list is also stored on the device, so ResolveAsioChannelCountForDriver can
        // count it later.
        var channels = IoConfigChannelRoutingHelper.ProbeChannelsWithFallback(device, _discovery);
        device.Channels = channels;
        // Role precedence: roles are read from host routing first, then the cached roles for this
        // device replace them, and defaults are used only when nothing is cached and the helper
        // reports that roles are missing. The guard keeps these writes out of
        // OnChannelPropertyChanged.
        _applyingChannelRoles = true;
        try
        {
            foreach (var channel in channels)
            {
                SubscribeChannel(channel);
                target.Add(channel);
            }

            if (device.Direction == AudioDeviceDirection.Input)
            {
                IoConfigChannelRoutingHelper.SyncInputRolesFromRouting(target, _host);
                if (HasCachedChannels(device))
                {
                    _uiState.ApplyChannels(device.Id, target);
                }
                else if (IoConfigChannelRoutingHelper.RolesNeedDefaultInputAssignment(target))
                {
                    IoConfigChannelRoutingHelper.ApplyDefaultInputRoles(target, _host);
                }
            }
            else
            {
                IoConfigChannelRoutingHelper.SyncOutputRolesFromRouting(target, _host);
                if (HasCachedChannels(device))
                {
                    _uiState.ApplyChannels(device.Id, target);
                }
                else if (IoConfigChannelRoutingHelper.RolesNeedDefaultOutputAssignment(target))
                {
                    IoConfigChannelRoutingHelper.ApplyDefaultOutputRoles(target, _host);
                }
            }

            IoConfigChannelRoutingHelper.EnforceChannelUseForAssignedRoles(
                target,
                device.Direction,
                device.DriverName);

            foreach (var channel in target)
            {
                IoConfigChannelRoutingHelper.LogRestoreChannelState(
                    device.Direction,
                    device.DriverName,
                    channel);
            }
        }
        finally
        {
            _applyingChannelRoles = false;
        }

        // The guard is released before pushing, and the push covers both grids, so host routing
        // matches the final roles.
        PushChannelRolesToHost();
        _uiState.CaptureChannels(device.Id, target);

        if (string.Equals(device.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
        {
            DiagnosticLog.IoConfig(
                $"[IO-MODE] mode=ASIO_PRO driver=\"{device.DriverName}\" direction={device.Direction} " +
                $"channelCount={target.Count}");
            // Loads the other direction of the same ASIO driver. That nested load calls back here
            // but returns at once because this grid is already filled, so the recursion ends after
            // one step; it also stops the meter, which the TryStart below then starts again for
            // this device.
            EnsurePairedAsioChannelsLoaded(device);
        }

        IoConfigChannelRoutingHelper.LogDeviceSelection(device, channels.Count);
        RefreshRoutingValidation();

        if (target.Count > 0)
        {
            // Only a non-empty grid starts metering; the request carries the host's paused flag.
            _meterSessionHost.TryStart(BuildMeterRequest(device, target));
            if (_host.IsIoConfigMeterPaused)
            {
                StatusLine = "Meter paused while measurement is running.";
            }
            else if (string.Equals(device.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
            {
                // Example: a driver whose input entry counts 8 and output entry 8 shows "ASIO:
                // <driver> — 8 IN / 8 OUT".
                var inCh = ResolveAsioChannelCountForDriver(device.DriverName, isInput: true);
                var outCh = ResolveAsioChannelCountForDriver(device.DriverName, isInput: false);
                StatusLine = _host.IsIo1kHzCheckRunning
                    ? $"ASIO: {device.DriverName} — {inCh} IN / {outCh} OUT · CHECK I/O đang chạy."
                    : $"ASIO: {device.DriverName} — {inCh} IN / {outCh} OUT";
            }
        }

        OnPropertyChanged(nameof(ActiveDeviceChannels));
        OnPropertyChanged(nameof(ChannelsSectionTitle));
        OnPropertyChanged(nameof(AsioChannelRoleSummaryLine));
        OnPropertyChanged(nameof(ShowAsioChannelRoleSummary));
        OnPropertyChanged(nameof(StereoLrRoleSummaryLine));
        OnPropertyChanged(nameof(ShowStereoLrRoleSummary));
    }

    /// <summary>
    /// Both grids are validated, but only one message is shown: the input message when input is
    /// invalid, otherwise the output message, otherwise an empty line. Hints and test-center status
    /// are refreshed every time.
    /// </summary>
    private void RefreshRoutingValidation()
    {
        var inputValidation = IoConfigChannelRoutingHelper.ValidateInputRouting(SelectedInputDeviceChannels, _host);
        var outputValidation = IoConfigChannelRoutingHelper.ValidateOutputRouting(SelectedOutputDeviceChannels, _host);
        RoutingValidationLine = !inputValidation.IsValid
            ? inputValidation.MessageVi ?? string.Empty
            : !outputValidation.IsValid
                ? outputValidation.MessageVi ?? string.Empty
                : string.Empty;
        IoConfigChannelRoutingHelper.LogRoutingValidation(
            SelectedInputDeviceChannels,
            SelectedOutputDeviceChannels,
            _host,
            inputValidation,
            outputValidation,
            _host.IsIoTestCenterRoutingApplied);
        RefreshSmartHints();
        RefreshTestCenterStatus();
    }

    /// <summary>
    /// Each subscribed channel is recorded so UnsubscribeAllChannels can detach it later.
    /// </summary>
    private void SubscribeChannel(AudioChannelInfo channel)
    {
        channel.PropertyChanged += OnChannelPropertyChanged;
        _subscribedChannels.Add(channel);
    }

    private void UnsubscribeChannels(IEnumerable<AudioChannelInfo> channels)
    {
        // ToList takes a copy first, so the passed sequence may be the subscription list itself
        // without breaking the loop.
        foreach (var channel in channels.ToList())
        {
            channel.PropertyChanged -= OnChannelPropertyChanged;
            _subscribedChannels.Remove(channel);
        }
    }

    private void UnsubscribeAllChannels()
    {
        foreach (var channel in _subscribedChannels)
        {
            channel.PropertyChanged -= OnChannelPropertyChanged;
        }

        _subscribedChannels.Clear();
    }

    /// <summary>
    /// Handles channel changes made by the user or by the meter. Role changes go to the role
    /// handlers, level and meter-display changes refresh the role meters, and use or name changes
    /// are cached for the selected device of the channel's direction. All are ignored while the
    /// guard is set.
    /// </summary>
    private void OnChannelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AudioChannelInfo channel || _applyingChannelRoles)
        {
            return;
        }

        var deviceId = channel.Direction == AudioDeviceDirection.Input
            ? SelectedInputDevice?.Id
            : SelectedOutputDevice?.Id;

        if (e.PropertyName == nameof(AudioChannelInfo.InputRole))
        {
            OnInputRoleChanged(channel, channel.InputRole);
            return;
        }

        if (e.PropertyName == nameof(AudioChannelInfo.OutputRole))
        {
            OnOutputRoleChanged(channel, channel.OutputRole);
            return;
        }

        if (e.PropertyName is nameof(AudioChannelInfo.SmartMeterNormalized)
            or nameof(AudioChannelInfo.SmartMeterDbText)
            or nameof(AudioChannelInfo.SmartMeterBadge)
            or nameof(AudioChannelInfo.LevelDb))
        {
            RefreshRoleSmartMeters();
            return;
        }

        // With no selected device for that direction there is no cache key, and the change is not
        // stored.
        if (deviceId != null
            && e.PropertyName is nameof(AudioChannelInfo.IsChannelInUse)
                or nameof(AudioChannelInfo.FriendlyName))
        {
            _uiState.CaptureChannel(deviceId, channel);
            if (e.PropertyName == nameof(AudioChannelInfo.IsChannelInUse))
            {
                DiagnosticLog.IoConfig(
                    $"channelUse direction={channel.Direction} channel=\"{channel.ChannelName}\" isUse={channel.IsChannelInUse}");
            }
        }
    }

    /// <summary>
    /// Whether the cache holds channel state for this device id in its direction; cached roles then
    /// take precedence over defaults in LoadChannelsForDevice.
    /// </summary>
    private bool HasCachedChannels(AudioApiDeviceInfo device) =>
        _uiState.HasDeviceChannelState(device.Direction, device.Id);

    /// <summary>
    /// Stores every device's state, both non-empty channel grids and the selected ids before a
    /// refresh clears the lists.
    /// </summary>
    private void CaptureAllUiState()
    {
        foreach (var device in InputDevices)
        {
            _uiState.CaptureDevice(device);
        }

        foreach (var device in OutputDevices)
        {
            _uiState.CaptureDevice(device);
        }

        if (SelectedInputDevice != null && SelectedInputDeviceChannels.Count > 0)
        {
            _uiState.CaptureChannels(SelectedInputDevice.Id, SelectedInputDeviceChannels);
        }

        if (SelectedOutputDevice != null && SelectedOutputDeviceChannels.Count > 0)
        {
            _uiState.CaptureChannels(SelectedOutputDevice.Id, SelectedOutputDeviceChannels);
        }

        if (SelectedInputDevice != null)
        {
            _uiState.SelectedInputDeviceId = SelectedInputDevice.Id;
        }

        if (SelectedOutputDevice != null)
        {
            _uiState.SelectedOutputDeviceId = SelectedOutputDevice.Id;
        }
    }

    /// <summary>
    /// Reloads channels only for a selected device that is still in use after the restore.
    /// </summary>
    private void ReloadChannelsForPersistedDevices()
    {
        if (SelectedInputDevice is { IsInUse: true })
        {
            LoadChannelsForDevice(SelectedInputDevice);
        }

        if (SelectedOutputDevice is { IsInUse: true })
        {
            LoadChannelsForDevice(SelectedOutputDevice);
        }
    }

    /// <summary>
    /// Applies cached device state to the freshly discovered device objects.
    /// </summary>
    private void RestoreAllDeviceUiState()
    {
        foreach (var device in InputDevices)
        {
            _uiState.ApplyDevice(device);
        }

        foreach (var device in OutputDevices)
        {
            _uiState.ApplyDevice(device);
        }
    }

    /// <summary>
    /// Subscribed devices mirror IsInUse changes into the cache through OnDevicePropertyChanged, so
    /// any code that sets IsInUse updates the cache even without an explicit call.
    /// </summary>
    private void SubscribeDevice(AudioApiDeviceInfo device)
    {
        device.PropertyChanged += OnDevicePropertyChanged;
        _subscribedDevices.Add(device);
    }

    private void UnsubscribeAllDevices()
    {
        foreach (var device in _subscribedDevices)
        {
            device.PropertyChanged -= OnDevicePropertyChanged;
        }

        _subscribedDevices.Clear();
    }

    /// <summary>
    /// Only IsInUse is mirrored; other device property changes are ignored.
    /// </summary>
    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AudioApiDeviceInfo device)
        {
            return;
        }

        if (e.PropertyName == nameof(AudioApiDeviceInfo.IsInUse))
        {
            _uiState.SetDeviceInUse(device, device.IsInUse);
        }
    }

    /// <summary>
    /// For an ASIO device, the opposite direction's entry of the same driver is marked in use and
    /// loaded when that grid is still empty and the entry is available. The selected id and ASIO
    /// flag are updated, but the selected device property is not set.
    /// </summary>
    private void EnsurePairedAsioChannelsLoaded(AudioApiDeviceInfo loadedDevice)
    {
        var direction = loadedDevice.Direction == AudioDeviceDirection.Input
            ? AudioDeviceDirection.Output
            : AudioDeviceDirection.Input;
        var target = direction == AudioDeviceDirection.Input
            ? SelectedInputDeviceChannels
            : SelectedOutputDeviceChannels;
        if (target.Count > 0)
        {
            return;
        }

        var paired = (direction == AudioDeviceDirection.Input ? InputDevices : OutputDevices)
            .FirstOrDefault(d =>
                string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.DriverName, loadedDevice.DriverName, StringComparison.OrdinalIgnoreCase)
                && d.IsAvailable);
        if (paired == null)
        {
            return;
        }

        paired.IsInUse = true;
        _uiState.SetDeviceInUse(paired, true);
        if (direction == AudioDeviceDirection.Input)
        {
            _asioInputActive = true;
            _selectedInputDeviceId = paired.Id;
        }
        else
        {
            _asioOutputActive = true;
            _selectedOutputDeviceId = paired.Id;
        }

        LoadChannelsForDevice(paired);
    }

    /// <summary>
    /// Example: Input with driver "Drv" gives "asio:input:Drv".
    /// </summary>
    private static string BuildAsioId(AudioDeviceDirection direction, string driverName) =>
        $"asio:{direction.ToString().ToLowerInvariant()}:{driverName}";

    /// <summary>
    /// Example: "asio:input:Drv" gives "Drv"; "asio:Drv" with no second colon gives "Drv";
    /// "asio:output:A:B" keeps everything after the first colon that follows the prefix, giving
    /// "A:B". An id without the prefix gives null.
    /// </summary>
    private static string? ExtractAsioDriverName(string id)
    {
        if (!id.StartsWith("asio:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var rest = id[5..];
        var sep = rest.IndexOf(':');
        return sep < 0 ? rest : rest[(sep + 1)..];
    }

    private string ResolveRefreshStatusLine()
    {
        // In the ASIO setup, with no available ASIO device in either list a fixed message is
        // returned. Otherwise a selected, OK ASIO device reports its driver's counts, and failing
        // that all available ASIO devices are summed.
        if (_host.IsSmaartAsioMeasurementSetup)
        {
            var hasAsioInput = InputDevices.Any(d =>
                string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase) && d.IsAvailable);
            var hasAsioOutput = OutputDevices.Any(d =>
                string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase) && d.IsAvailable);
            if (!hasAsioInput && !hasAsioOutput)
            {
                return "Không tìm thấy ASIO driver khả dụng. Vui lòng kiểm tra driver hoặc dùng Standard WASAPI.";
            }

            var selected = SelectedInputDevice ?? SelectedOutputDevice;
            if (selected != null
                && string.Equals(selected.Api, "ASIO", StringComparison.OrdinalIgnoreCase)
                && selected.Status == AudioDeviceStatus.OK)
            {
                var inCh = ResolveAsioChannelCountForDriver(selected.DriverName, isInput: true);
                var outCh = ResolveAsioChannelCountForDriver(selected.DriverName, isInput: false);
                return $"ASIO: {selected.DriverName} — {inCh} IN / {outCh} OUT";
            }

            // Each device counts the larger of its declared and general channel counts. Example:
            // two available ASIO inputs counting 8 and 2 give "Found 10 input(s)".
            var inputChannels = InputDevices
                .Where(d => string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase) && d.IsAvailable)
                .Sum(d => Math.Max(d.InputChannelCount, d.ChannelCount));
            var outputChannels = OutputDevices
                .Where(d => string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase) && d.IsAvailable)
                .Sum(d => Math.Max(d.OutputChannelCount, d.ChannelCount));
            return $"Found {inputChannels} input(s), {outputChannels} output(s).";
        }

        // Outside the ASIO setup the counts are device counts, not channel counts.
        return $"Found {InputDevices.Count} input(s), {OutputDevices.Count} output(s).";
    }

    /// <summary>
    /// The larger of the declared count for that direction and the number of probed channels, taken
    /// from the first available ASIO device with that driver name; 0 when there is none.
    /// </summary>
    private int ResolveAsioChannelCountForDriver(string driverName, bool isInput)
    {
        var device = (isInput ? InputDevices : OutputDevices)
            .FirstOrDefault(d =>
                string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.DriverName, driverName, StringComparison.OrdinalIgnoreCase)
                && d.IsAvailable);
        if (device == null)
        {
            return 0;
        }

        return isInput
            ? Math.Max(device.InputChannelCount, device.Channels.Count)
            : Math.Max(device.OutputChannelCount, device.Channels.Count);
    }

    /// <summary>
    /// Returns at once after OnWindowClosed, which has already detached the host events and
    /// disposed the meter host. Otherwise it detaches the host and meter events and disposes the
    /// meter host.
    /// </summary>
    public void Dispose()
    {
        if (_windowClosed)
        {
            return;
        }

        _host.IoTestCenterStatusChanged -= OnIoTestCenterStatusChanged;
        _host.IoConfigLiveMetersChanged -= OnIoConfigLiveMetersChanged;
        _meterSessionHost.LevelsUpdated -= OnMeterSessionLevelsUpdated;
        _meterSessionHost.Dispose();
    }

    /// <summary>
    /// Shows STOP CHECK during the transition as well, so the button keeps that label until the
    /// host settles.
    /// </summary>
    public string TestCenterIoCheckButtonText =>
        _host.IsIo1kHzCheckRunning || _host.IsIo1kHzCheckTransitioning
            ? "STOP CHECK"
            : "CHECK I/O";

    public bool IsTestCenter1kHzRunning => _host.IsIo1kHzCheckRunning;

    /// <summary>
    /// Built from the running state, validation flag, snapshot, badges and clip flags, so
    /// NotifyTestCenterUiChanged and NotifyRoleSmartMeterChanged both feed it.
    /// </summary>
    public string TestCenterWorkflowHint => IoIoCheckWorkflowUiHelper.BuildPrimaryHint(
        _host.IsIo1kHzCheckRunning,
        _testCenterValidateUiActive,
        _testCenterSnapshot,
        TestCenterMicBadge,
        TestCenterRefBadge,
        TestCenterMicClip,
        TestCenterRefClip);

    /// <summary>
    /// Maps the snapshot's current test name to a fixed message; a null snapshot, a null name or an
    /// unknown name gives an empty string, which hides the line.
    /// </summary>
    public string TestCenterActiveTestLine => _testCenterSnapshot?.CurrentIoTestName switch
    {
        "MIC" => "Đang test MIC…",
        "OUT" => "Đang test OUT…",
        "REF" => "Đang test REF…",
        "1 kHz CHECK" => "Đang phát 1 kHz — chỉnh gain OUT/MIC/REF, quan sát 3 meter nhảy lên xuống. Bấm STOP CHECK khi xong.",
        "Validate" => "Đang Validate I/O…",
        "Check I/O" => "Đang Check I/O…",
        _ => string.Empty
    };

    /// <summary>
    /// Example: check running gives "NO"; check changing state or validation pending gives "…";
    /// otherwise the evaluation's ready value, or "NO" without one.
    /// </summary>
    public string TestCenterReadyShort =>
        _host.IsIo1kHzCheckRunning
            ? "NO"
            : _host.IsIo1kHzCheckTransitioning || _testCenterValidateUiActive
                ? "…"
                : _testCenterEvaluation?.ReadyLed ?? "NO";

    /// <summary>
    /// True only when nothing is busy and the evaluation's ready value is exactly "YES", compared
    /// ordinally.
    /// </summary>
    public bool IsTestCenterReady =>
        !_host.IsIo1kHzCheckRunning
        && !_host.IsIo1kHzCheckTransitioning
        && !_testCenterValidateUiActive
        && string.Equals(
            _testCenterEvaluation?.ReadyLed,
            "YES",
            StringComparison.Ordinal);

    public bool IsTestCenterAdvancedExpanded
    {
        get => _isTestCenterAdvancedExpanded;
        set => SetProperty(ref _isTestCenterAdvancedExpanded, value);
    }

    /// <summary>
    /// With no evaluation each LED shows its default, e.g. "ROUTING: Missing" or "BASELINE: Not
    /// Calibrated".
    /// </summary>
    public string TestCenterRoutingLed =>
        FormatLed("ROUTING", _testCenterEvaluation?.RoutingLed ?? "Missing");

    public string TestCenterOutLed =>
        FormatLed("OUT", _testCenterEvaluation?.OutLed ?? "Missing");

    public string TestCenterMicLed =>
        FormatLed("MIC", _testCenterEvaluation?.MicLed ?? "Missing");

    public string TestCenterRefLed =>
        FormatLed("REF", _testCenterEvaluation?.RefLed ?? "Missing");

    public string TestCenterOutInLed =>
        FormatLed("OUT→IN", _testCenterEvaluation?.OutInLed ?? "Not Tested");

    public string TestCenterBaselineLed =>
        FormatLed("BASELINE", _testCenterEvaluation?.BaselineLed ?? "Not Calibrated");

    public string TestCenterReadyLed =>
        FormatLed("READY", _testCenterEvaluation?.ReadyLed ?? "NO");

    /// <summary>
    /// A new brush is created on each read, from the evaluation's tone or the default given here.
    /// </summary>
    public Brush TestCenterRoutingBrush =>
        LedBrush(_testCenterEvaluation?.RoutingTone ?? IoTestCenterLedTone.Fail);

    public Brush TestCenterOutBrush =>
        LedBrush(_testCenterEvaluation?.OutTone ?? IoTestCenterLedTone.Fail);

    public Brush TestCenterMicBrush =>
        LedBrush(_testCenterEvaluation?.MicTone ?? IoTestCenterLedTone.Fail);

    public Brush TestCenterRefBrush =>
        LedBrush(_testCenterEvaluation?.RefTone ?? IoTestCenterLedTone.Fail);

    public Brush TestCenterOutInBrush =>
        LedBrush(_testCenterEvaluation?.OutInTone ?? IoTestCenterLedTone.Warning);

    public Brush TestCenterBaselineBrush =>
        LedBrush(_testCenterEvaluation?.BaselineTone ?? IoTestCenterLedTone.Warning);

    /// <summary>
    /// Shows the Warning brush while the check is running, changing state or a validation is
    /// pending, whatever the evaluation says.
    /// </summary>
    public Brush TestCenterReadyBrush =>
        _host.IsIo1kHzCheckRunning || _host.IsIo1kHzCheckTransitioning || _testCenterValidateUiActive
            ? LedBrush(IoTestCenterLedTone.Warning)
            : LedBrush(_testCenterEvaluation?.ReadyTone ?? IoTestCenterLedTone.Fail);

    /// <summary>
    /// Empty until a snapshot exists; otherwise one line with the three check statuses.
    /// </summary>
    public string TestCenterCheckIoSummary =>
        _testCenterSnapshot is { } snap
            ? $"MIC {snap.CheckIoMicStatus} · OUT {snap.CheckIoOutStatus} · REF {snap.CheckIoRefStatus}"
            : string.Empty;

    public bool ShowTestCenterActiveTestLine => !string.IsNullOrWhiteSpace(TestCenterActiveTestLine);

    public bool ShowTestCenterWorkflowHint => !string.IsNullOrWhiteSpace(TestCenterWorkflowHint);

    public string TestCenterAsioRoutingMapLine =>
        !_host.IsSmaartAsioMeasurementSetup
            ? string.Empty
            : IoConfigChannelRoutingHelper.BuildAsioRoutingMapLine(
                SelectedInputDeviceChannels,
                SelectedOutputDeviceChannels,
                _host);

    public bool ShowTestCenterAsioRoutingMapLine =>
        _host.IsSmaartAsioMeasurementSetup && !string.IsNullOrWhiteSpace(TestCenterAsioRoutingMapLine);

    public string TestCenterIoCheckBlockLine => _testCenterIoCheckBlockReason;

    /// <summary>
    /// The block reason is hidden while the check is running, because a running check passes
    /// preflight.
    /// </summary>
    public bool ShowTestCenterIoCheckBlockLine =>
        !string.IsNullOrWhiteSpace(_testCenterIoCheckBlockReason) && !_host.IsIo1kHzCheckRunning;

    public string TestCenterOutInGuide => "Cắm OUT1 → IN1 để kiểm tra tone 1 kHz trước khi Calibrate Baseline.";

    /// <summary>
    /// Three cases tried in order, first match wins: a usable MIC with a warning, a failed MIC
    /// probe while no test is running whose status contains a fixed phrase, and a passed OUT→IN
    /// test while the MIC is not yet confirmed. Otherwise the hint is empty and hidden.
    /// </summary>
    public string TestCenterMicHintLine
    {
        get
        {
            var s = _testCenterSnapshot;
            if (s != null
                && s.MicUsableForMeasurement
                && s.LastMicTestStatus == "WARNING")
            {
                return "MIC usable — warning only. Measurement allowed.";
            }

            s = _testCenterSnapshot;
            if (s != null
                && s.MicProbeState == IoTestCenterChannelProbeState.Fail
                && s.CurrentIoTestName == null
                && !string.IsNullOrWhiteSpace(_testCenterSnapshot.MicProbeStatus)
                && _testCenterSnapshot.MicProbeStatus.Contains("Không mở", StringComparison.Ordinal))
            {
                return "Test MIC cần phát tone 1 kHz từ OUT — nếu không nghe tiếng, kiểm tra volume OUT và kênh excitation trước khi đổi MIC.";
            }

            s = _testCenterSnapshot;
            if (s != null
                && s.OutInPassed
                && s.OutInFingerprintValid
                && !s.MicUsableForMeasurement
                && !s.CheckIoPassed)
            {
                return "OUT→IN đã PASS — bấm Test MIC (phát tone từ OUT) hoặc Check I/O để xác nhận MIC.";
            }

            return string.Empty;
        }
    }

    public bool ShowTestCenterMicHint => !string.IsNullOrWhiteSpace(TestCenterMicHintLine);

    public string TestCenterOutInAnalyzerLine => _testCenterSnapshot?.CableLoopbackAnalyzerLine ?? string.Empty;

    public string TestCenterOutInFrequencySanityLine =>
        _testCenterSnapshot?.CableLoopbackFrequencySanityLine ?? string.Empty;

    public string TestCenterOutInVerdictLine => _testCenterSnapshot?.OutInVerdict ?? string.Empty;

    public string TestCenterOutInSwapHint => _testCenterSnapshot?.CableLoopbackChannelSwapHint ?? string.Empty;

    /// <summary>
    /// Details show when any of the analyzer, frequency sanity or verdict lines has text; the swap
    /// hint has its own flag.
    /// </summary>
    public bool ShowTestCenterOutInDetails =>
        !string.IsNullOrWhiteSpace(TestCenterOutInAnalyzerLine)
        || !string.IsNullOrWhiteSpace(TestCenterOutInFrequencySanityLine)
        || !string.IsNullOrWhiteSpace(TestCenterOutInVerdictLine);

    public bool ShowTestCenterOutInSwapHint => !string.IsNullOrWhiteSpace(TestCenterOutInSwapHint);

    /// <summary>
    /// Before any snapshot exists a fixed tooltip is shown; otherwise the helper builds it from the
    /// snapshot.
    /// </summary>
    public string TestCenterBaselineTooltip =>
        _testCenterSnapshot != null
            ? IoTestCenterStatusHelper.ResolveCalibrateBaselineTooltip(_testCenterSnapshot)
            : "Chưa thể Calibrate — hãy chạy OUT→IN Test trước.";

    /// <summary>
    /// Blocking busy means the meter is paused for measurement or the 1 kHz check is running or
    /// changing state; these commands are disabled then.
    /// </summary>
    public bool CanRunTestCenterOutIn => !IsTestCenterBlockingBusy();

    public bool CanRunTestCenterApplyRouting => !IsTestCenterBlockingBusy();

    /// <summary>
    /// Cached by RefreshTestCenterStatus, and raised along with the command's CanExecute there.
    /// </summary>
    public bool CanRunTestCenterToggle1kHz => _canRunTestCenterToggle1kHz;

    public bool CanRunTestCenterValidate =>
        !_host.IsIo1kHzCheckTransitioning && !_host.IsIoConfigMeterPaused && !_host.IsIo1kHzCheckRunning;

    public bool CanRunTestCenterAdvanced => !IsTestCenterBlockingBusy();

    /// <summary>
    /// Calibrate also needs a snapshot whose OUT→IN test passed; with no snapshot it stays
    /// disabled.
    /// </summary>
    public bool CanRunTestCenterCalibrate => !IsTestCenterBlockingBusy() && (_testCenterSnapshot?.OutInPassed ?? false);

    [RelayCommand(CanExecute = nameof(CanRunTestCenterApplyRouting))]
    private void TestCenterApplyRouting() => ApplyRouting();

    /// <summary>
    /// Starting runs the host preflight first, and a failure only sets the block reason, without a
    /// host call. Stopping runs a validate pass first with the busy flag raised; the flag is
    /// cleared in finally but shown again only by the RefreshTestCenterStatus call after the
    /// toggle.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunTestCenterToggle1kHz))]
    private async Task TestCenterToggleIoCheckAsync()
    {
        var wasRunning = _host.IsIo1kHzCheckRunning;
        _host.LogIoCheckButtonClick(IsInputTab ? "Input" : "Output");
        if (!wasRunning)
        {
            // sessionAlreadyRunning is false here because this path runs only when the check is
            // idle.
            var preflight = _host.EvaluateIoCheckStartPreflight(sessionAlreadyRunning: false);
            IoCheckStartPreflightHelper.LogResult(preflight);
            if (!preflight.Pass)
            {
                _testCenterIoCheckBlockReason = "Check I/O chưa chạy: " + preflight.ReasonVi;
                NotifyTestCenterUiChanged();
                return;
            }
        }

        if (wasRunning)
        {
            _testCenterValidateUiActive = true;
            NotifyTestCenterUiChanged();
            try
            {
                await _host.RunValidateReadyCheckFromTestCenterAsync().ConfigureAwait(true);
            }
            finally
            {
                _testCenterValidateUiActive = false;
            }
        }

        // The same host toggle both starts and stops the check, depending on its current state.
        await _host.ToggleIo1kHzCheckFromTestCenterAsync().ConfigureAwait(true);
        RefreshTestCenterStatus();
    }

    /// <summary>
    /// The busy flag is raised and shown before the await, and the finally clears it and refreshes
    /// status even when validation throws.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunTestCenterValidate))]
    private async Task TestCenterValidateReadyAsync()
    {
        _testCenterValidateUiActive = true;
        NotifyTestCenterUiChanged();
        try
        {
            await _host.RunValidateReadyCheckFromTestCenterAsync().ConfigureAwait(true);
        }
        finally
        {
            _testCenterValidateUiActive = false;
            RefreshTestCenterStatus();
        }
    }

    /// <summary>
    /// Same work as TestCenterValidateReadyAsync and the same CanExecute, under a second command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunTestCenterValidate))]
    private async Task TestCenterCheckIoAsync()
    {
        await TestCenterValidateReadyAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The audio tests run through RunTestCenterAudioTestAsync, so the level meter is stopped while
    /// each test uses the device and restarted afterwards.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunTestCenterAdvanced))]
    private async Task TestCenterTestOutAsync() =>
        await RunTestCenterAudioTestAsync(_host.RunTestOutFromTestCenterAsync).ConfigureAwait(true);

    [RelayCommand(CanExecute = nameof(CanRunTestCenterAdvanced))]
    private async Task TestCenterTestMicAsync() =>
        await RunTestCenterAudioTestAsync(_host.RunTestMicFromTestCenterAsync).ConfigureAwait(true);

    [RelayCommand(CanExecute = nameof(CanRunTestCenterAdvanced))]
    private async Task TestCenterTestRefAsync() =>
        await RunTestCenterAudioTestAsync(_host.RunTestRefFromTestCenterAsync).ConfigureAwait(true);

    [RelayCommand(CanExecute = nameof(CanRunTestCenterOutIn))]
    private async Task TestCenterOutInAsync() =>
        await RunTestCenterAudioTestAsync(_host.RunOutInTestFromTestCenterAsync).ConfigureAwait(true);

    [RelayCommand(CanExecute = nameof(CanRunTestCenterCalibrate))]
    private async Task TestCenterCalibrateBaselineAsync() =>
        await RunTestCenterAudioTestAsync(_host.RunCalibrateBaselineFromTestCenterAsync).ConfigureAwait(true);

    [RelayCommand]
    private void TestCenterCopyLog() => _host.CopyIoTestCenterLog();

    /// <summary>
    /// Host status can change from any caller, so the update is queued on the dispatcher. It
    /// refreshes the test center and the sample-rate and ASIO panel states, copies the host sample
    /// rate into the combo, and then calls RequestAsioMeterRestart.
    /// </summary>
    private void OnIoTestCenterStatusChanged()
    {
        if (_windowClosed)
        {
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_windowClosed)
            {
                return;
            }

            RefreshTestCenterStatus();
            OnPropertyChanged(nameof(ActualSampleRateLine));
            OnPropertyChanged(nameof(ShowSampleRateFallbackWarning));
            OnPropertyChanged(nameof(SampleRateFallbackWarningLine));
            OnPropertyChanged(nameof(CanOpenAsioControlPanel));
            OpenAsioControlPanelCommand.NotifyCanExecuteChanged();
            SyncSelectedSampleRateFromHost();
            RequestAsioMeterRestart();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Live role levels from the host are queued on the dispatcher too; with no Application the
    /// update is dropped.
    /// </summary>
    private void OnIoConfigLiveMetersChanged()
    {
        if (_windowClosed)
        {
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_windowClosed)
            {
                return;
            }

            RefreshRoleSmartMeters();
            RefreshAsioCaptureDiagnosticStatusLine();
        }, DispatcherPriority.Background);
    }

    private bool IsTestCenterBlockingBusy() =>
        _host.IsIoConfigMeterPaused
        || _host.IsIo1kHzCheckRunning
        || _host.IsIo1kHzCheckTransitioning;

    private bool IsTestCenterBusy() => _host.IsIoConfigMeterPaused;

    /// <summary>
    /// The meter device and a copy of its grid are taken before the meter stops, and the finally
    /// restarts exactly that device and channel list even if the test throws or the grids change
    /// meanwhile.
    /// </summary>
    private async Task RunTestCenterAudioTestAsync(Func<Task> runTest)
    {
        var meterDevice = ResolveActiveMeterDevice();
        // Follows ResolveActiveMeterDevice: output channels only when the output device was
        // chosen, otherwise input channels (including when no device was chosen).
        var meterChannels = meterDevice?.Direction == AudioDeviceDirection.Output
            ? SelectedOutputDeviceChannels.ToList()
            : SelectedInputDeviceChannels.ToList();

        _meterSessionHost.Stop();
        try
        {
            await runTest().ConfigureAwait(true);
        }
        finally
        {
            RestartMeter(meterDevice, meterChannels);
            RefreshTestCenterStatus();
        }
    }

    /// <summary>
    /// The input device wins when it is in use with OK status; then the output device under the
    /// same condition; otherwise null, which makes RestartMeter do nothing.
    /// </summary>
    private AudioApiDeviceInfo? ResolveActiveMeterDevice()
    {
        var input = SelectedInputDevice;
        if (input is { IsInUse: true, Status: AudioDeviceStatus.OK })
        {
            return SelectedInputDevice;
        }

        var output = SelectedOutputDevice;
        if (output is { IsInUse: true, Status: AudioDeviceStatus.OK })
        {
            return SelectedOutputDevice;
        }

        return null;
    }

    private void RestartMeter(
        AudioApiDeviceInfo? device,
        IReadOnlyList<AudioChannelInfo> channels)
    {
        // Nothing restarts without a device or with an empty channel list.
        if (device == null || channels.Count == 0)
        {
            return;
        }

        _meterSessionHost.TryStart(BuildMeterRequest(device, channels));
    }

    private void RequestAsioMeterRestart()
    {
        // Only meaningful in the ASIO setup while the window is open.
        if (_windowClosed || !_host.IsSmaartAsioMeasurementSetup)
        {
            return;
        }

        // CHECK I/O: ASIO meters are fed by the engine capture callback — do not restart
        // WASAPI input here (it steals the ASIO input channel and kills the meter).
        if (_host.IsIo1kHzCheckRunning || _host.IsIo1kHzCheckTransitioning)
        {
            DiagnosticLog.IoConfigMeter("[IO-METER-SESSION] restart_skip reason=io_check_active");
            return;
        }
    }

    private IoConfigMeterRequest BuildAsioIoCheckMeterRequest()
    {
        var device = InputDevices.FirstOrDefault(d =>
                         d.IsInUse
                         && d.IsAvailable
                         && string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
                     ?? OutputDevices.FirstOrDefault(d =>
                         d.IsInUse
                         && d.IsAvailable
                         && string.Equals(d.Api, "ASIO", StringComparison.OrdinalIgnoreCase));
        var channels = device?.Direction == AudioDeviceDirection.Output
            ? SelectedOutputDeviceChannels.ToList()
            : SelectedInputDeviceChannels.ToList();
        if (device == null || channels.Count == 0)
        {
            return new IoConfigMeterRequest
            {
                Api = "ASIO",
                Channels = []
            };
        }

        return BuildMeterRequest(device, channels);
    }

    /// <summary>Legacy entry — ASIO restart no longer touches WASAPI meter session.</summary>
    private void RestartAsioMetersDuringIoCheck() => RequestAsioMeterRestart();

    /// <summary>
    /// Validates both grids for the snapshot, separately from RoutingValidationLine. The host then
    /// builds the snapshot, the helper evaluates it, and a preflight decides the block reason and
    /// whether the toggle is enabled, before every test-center property and command state is
    /// raised.
    /// </summary>
    public void RefreshTestCenterStatus()
    {
        var inputValidation = IoConfigChannelRoutingHelper.ValidateInputRouting(
            SelectedInputDeviceChannels,
            _host);
        var outputValidation = IoConfigChannelRoutingHelper.ValidateOutputRouting(
            SelectedOutputDeviceChannels,
            _host);

        _testCenterSnapshot = _host.BuildIoTestCenterSnapshot(
            inputValidation,
            outputValidation);
        _testCenterEvaluation = IoTestCenterStatusHelper.Evaluate(_testCenterSnapshot);

        // A check that is already running passes preflight. The block reason is shown only when
        // the check is idle and preflight fails.
        var preflight = _host.EvaluateIoCheckStartPreflight(
            sessionAlreadyRunning: _host.IsIo1kHzCheckRunning);
        if (!_host.IsIo1kHzCheckRunning && !preflight.Pass)
        {
            _testCenterIoCheckBlockReason = "Check I/O chưa chạy: " + preflight.ReasonVi;
        }
        else
        {
            _testCenterIoCheckBlockReason = string.Empty;
        }

        // Enabled when not changing state and not paused, and either running (so it can be
        // stopped) or passing preflight.
        _canRunTestCenterToggle1kHz =
            !_host.IsIo1kHzCheckTransitioning
            && !_host.IsIoConfigMeterPaused
            && (_host.IsIo1kHzCheckRunning || preflight.Pass);

        NotifyTestCenterUiChanged();
        TestCenterToggleIoCheckCommand.NotifyCanExecuteChanged();
        TestCenterApplyRoutingCommand.NotifyCanExecuteChanged();
        TestCenterValidateReadyCommand.NotifyCanExecuteChanged();
        TestCenterCheckIoCommand.NotifyCanExecuteChanged();
        TestCenterTestOutCommand.NotifyCanExecuteChanged();
        TestCenterTestMicCommand.NotifyCanExecuteChanged();
        TestCenterTestRefCommand.NotifyCanExecuteChanged();
        TestCenterOutInCommand.NotifyCanExecuteChanged();
        TestCenterCalibrateBaselineCommand.NotifyCanExecuteChanged();
        RefreshAsioCaptureDiagnosticStatusLine();
    }

    /// <summary>
    /// While the ASIO check runs, a non-blank capture diagnostic from the host replaces the status
    /// line; in every other state the status line is left alone.
    /// </summary>
    private void RefreshAsioCaptureDiagnosticStatusLine()
    {
        if (!_host.IsSmaartAsioMeasurementSetup || !_host.IsIo1kHzCheckRunning)
        {
            return;
        }

        var diag = _host.IoConfigAsioCaptureDiagnosticMessage;
        if (string.IsNullOrWhiteSpace(diag))
        {
            return;
        }

        StatusLine = diag!;
        OnPropertyChanged(nameof(StatusLine));
    }

    /// <summary>
    /// Raises every test-center property, since each is computed on read from the snapshot,
    /// evaluation or host, then refreshes the role meters, which raise their own set.
    /// </summary>
    private void NotifyTestCenterUiChanged()
    {
        OnPropertyChanged(nameof(TestCenterRoutingLed));
        OnPropertyChanged(nameof(TestCenterOutLed));
        OnPropertyChanged(nameof(TestCenterMicLed));
        OnPropertyChanged(nameof(TestCenterRefLed));
        OnPropertyChanged(nameof(TestCenterOutInLed));
        OnPropertyChanged(nameof(TestCenterBaselineLed));
        OnPropertyChanged(nameof(TestCenterReadyLed));
        OnPropertyChanged(nameof(TestCenterReadyShort));
        OnPropertyChanged(nameof(IsTestCenterReady));
        OnPropertyChanged(nameof(TestCenterIoCheckButtonText));
        OnPropertyChanged(nameof(IsTestCenter1kHzRunning));
        OnPropertyChanged(nameof(TestCenterWorkflowHint));
        OnPropertyChanged(nameof(ShowTestCenterWorkflowHint));
        OnPropertyChanged(nameof(TestCenterAsioRoutingMapLine));
        OnPropertyChanged(nameof(ShowTestCenterAsioRoutingMapLine));
        OnPropertyChanged(nameof(TestCenterIoCheckBlockLine));
        OnPropertyChanged(nameof(ShowTestCenterIoCheckBlockLine));
        OnPropertyChanged(nameof(CanRunTestCenterToggle1kHz));
        OnPropertyChanged(nameof(TestCenterRoutingBrush));
        OnPropertyChanged(nameof(TestCenterOutBrush));
        OnPropertyChanged(nameof(TestCenterMicBrush));
        OnPropertyChanged(nameof(TestCenterRefBrush));
        OnPropertyChanged(nameof(TestCenterOutInBrush));
        OnPropertyChanged(nameof(TestCenterBaselineBrush));
        OnPropertyChanged(nameof(TestCenterReadyBrush));
        OnPropertyChanged(nameof(TestCenterOutInGuide));
        OnPropertyChanged(nameof(TestCenterMicHintLine));
        OnPropertyChanged(nameof(ShowTestCenterMicHint));
        OnPropertyChanged(nameof(TestCenterCheckIoSummary));
        OnPropertyChanged(nameof(TestCenterActiveTestLine));
        OnPropertyChanged(nameof(ShowTestCenterActiveTestLine));
        OnPropertyChanged(nameof(TestCenterOutInAnalyzerLine));
        OnPropertyChanged(nameof(TestCenterOutInFrequencySanityLine));
        OnPropertyChanged(nameof(TestCenterOutInVerdictLine));
        OnPropertyChanged(nameof(TestCenterOutInSwapHint));
        OnPropertyChanged(nameof(ShowTestCenterOutInDetails));
        OnPropertyChanged(nameof(ShowTestCenterOutInSwapHint));
        OnPropertyChanged(nameof(TestCenterBaselineTooltip));
        RefreshRoleSmartMeters();
    }

    /// <summary>
    /// Example: label "MIC" and value "OK" give "MIC: OK".
    /// </summary>
    private static string FormatLed(string label, string value) => $"{label}: {value}";

    /// <summary>
    /// Ok and Warning each map to a fixed colour; every other tone, Fail included, maps to the
    /// third.
    /// </summary>
    private static SolidColorBrush LedBrush(IoTestCenterLedTone tone) => tone switch
    {
        IoTestCenterLedTone.Ok => new SolidColorBrush(Color.FromRgb(0x29, 0xD1, 0x7D)),
        IoTestCenterLedTone.Warning => new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x20)),
        _ => new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x4D))
    };

    public double TestCenterMicMeterNormalized { get; private set; }

    public bool TestCenterMicClip { get; private set; }

    public double TestCenterRefMeterNormalized { get; private set; }

    public bool TestCenterRefClip { get; private set; }

    public double TestCenterOutMeterNormalized { get; private set; }

    public OperatorSmartMeterVisualKind TestCenterOutVisualKind { get; private set; }

    public bool TestCenterOutClip { get; private set; }

    /// <summary>
    /// Attached once in the constructor; Dispose detaches it.
    /// </summary>
    private void InitializeSmartMeters()
    {
        _meterSessionHost.LevelsUpdated += OnMeterSessionLevelsUpdated;
    }

    /// <summary>
    /// Meter updates are queued on the dispatcher at background priority; with no Application the
    /// update is dropped.
    /// </summary>
    private void OnMeterSessionLevelsUpdated() =>
        Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshRoleSmartMeters), DispatcherPriority.Background);

    /// <summary>
    /// Rebuilds the MIC, REF and OUT meter readings. Processors reset only on the change from idle
    /// to running, and host live levels are read only while the 1 kHz check runs. MIC and REF use
    /// the first channel with that role, and OUT prefers the ExcitationOut channel, then RefOut.
    /// </summary>
    private void RefreshRoleSmartMeters()
    {
        var tone1kRunning = _host.IsIo1kHzCheckRunning;
        if (tone1kRunning != _was1kHzRunningForMeters)
        {
            if (tone1kRunning)
            {
                _roleMicProcessor.Reset();
                _roleRefProcessor.Reset();
                _roleOutProcessor.Reset();
            }

            _was1kHzRunningForMeters = tone1kRunning;
        }

        var hostLive = tone1kRunning ? _host.TryGetIoConfigRoleLiveLevels() : null;
        var micChannel = FindInputRoleChannel(IoInputChannelRole.Mic);
        var refChannel = FindInputRoleChannel(IoInputChannelRole.Ref);
        var outChannel = FindOutputRoleChannel(IoOutputChannelRole.ExcitationOut)
                         ?? FindOutputRoleChannel(IoOutputChannelRole.RefOut);

        // OUT counts as failed only when the snapshot says OUT is not OK and its probe state is
        // Fail.
        var outFail = _testCenterSnapshot is { OutOk: false }
                      && _testCenterSnapshot.OutProbeState == IoTestCenterChannelProbeState.Fail;
        var outActive = hostLive?.OutActive == true;

        // With no finite RMS the host value is skipped. The dB value is the peak when finite, else
        // the RMS: RMS -20 with a NaN peak gives (-20, -20).
        var micReading = BuildLiveRoleReading(
            _roleMicProcessor,
            micChannel,
            hostLive,
            h =>
            {
                if (!double.IsFinite(h.MicRmsDbfs))
                {
                    return null;
                }

                var micDb = double.IsFinite(h.MicPeakDbfs)
                    ? h.MicPeakDbfs
                    : h.MicRmsDbfs;
                return (h.MicRmsDbfs, micDb);
            },
            zone => IoConfigSmartMeterHelper.ResolveMicBadge(zone, testing: false));

        // Built like the MIC reading; its "External OK" or "Internal OK" badge is then shortened
        // to "OK".
        var refReading = SimplifyRefReading(
            BuildLiveRoleReading(
                _roleRefProcessor,
                refChannel,
                hostLive,
                h =>
                {
                    if (!double.IsFinite(h.RefRmsDbfs))
                    {
                        return null;
                    }

                    var refDb = double.IsFinite(h.RefPeakDbfs)
                        ? h.RefPeakDbfs
                        : h.RefRmsDbfs;
                    return (h.RefRmsDbfs, refDb);
                },
                zone => IoConfigSmartMeterHelper.ResolveRefBadge(
                    zone,
                    _host.UsesInternalRefPlayback,
                    testing: false)));

        // The host OUT level is used only when its RMS is finite, and the result then goes through
        // FinalizeOutReading.
        var outReading = FinalizeOutReading(
            BuildLiveRoleReading(
                _roleOutProcessor,
                outChannel,
                hostLive,
                h =>
                {
                    if (tone1kRunning && double.IsFinite(h.OutRmsDbfs))
                    {
                        var outDb = double.IsFinite(h.OutPeakDbfs)
                            ? h.OutPeakDbfs
                            : h.OutRmsDbfs;
                        return (h.OutRmsDbfs, outDb);
                    }

                    if (outActive && double.IsFinite(h.OutRmsDbfs))
                    {
                        var outDb = double.IsFinite(h.OutPeakDbfs)
                            ? h.OutPeakDbfs
                            : h.OutRmsDbfs;
                        return (h.OutRmsDbfs, outDb);
                    }

                    return null;
                },
                zone => IoConfigSmartMeterHelper.ResolveOutBadge(zone, tone1kRunning, outFail, outActive)),
            outTesting: false,
            outFail: outFail,
            tone1kRunning: tone1kRunning);

        TestCenterMicMeterNormalized = micReading.LevelNormalized;
        TestCenterMicDbText = micReading.DbText;
        TestCenterMicBadge = micReading.Badge;
        TestCenterMicVisualKind = micReading.VisualKind;
        TestCenterMicClip = micReading.ClipHeld;
        TestCenterRefMeterNormalized = refReading.LevelNormalized;
        TestCenterRefDbText = refReading.DbText;
        TestCenterRefBadge = refReading.Badge;
        TestCenterRefVisualKind = refReading.VisualKind;
        TestCenterRefClip = refReading.ClipHeld;
        TestCenterOutMeterNormalized = outReading.LevelNormalized;
        TestCenterOutDbText = outReading.DbText;
        // While the check runs, ResolveTestCenterOutBadge can replace the badge that
        // FinalizeOutReading set.
        TestCenterOutBadge = ResolveTestCenterOutBadge(tone1kRunning, hostLive, outReading);
        TestCenterOutVisualKind = outReading.VisualKind;
        TestCenterOutClip = outReading.ClipHeld;
        NotifyRoleSmartMeterChanged();
    }

    /// <summary>
    /// Outside the check the reading's badge stands. In the ASIO setup only the physical output
    /// stream decides it; otherwise a started stream gives "Physical OK", a digital send "Digital",
    /// a level at or below 0.02 "Active", and anything else the reading's badge.
    /// </summary>
    private string ResolveTestCenterOutBadge(
        bool tone1kRunning,
        IoConfigRoleLiveLevels? hostLive,
        IoConfigSmartMeterHelper.Reading outReading)
    {
        if (!tone1kRunning)
        {
            return outReading.Badge;
        }

        if (_host.IsSmaartAsioMeasurementSetup)
        {
            if (!_host.IsIo1kHzPhysicalOutputStreamStarted)
            {
                return "Routing Missing";
            }

            return "Physical OK";
        }

        if (tone1kRunning && _host.IsIo1kHzPhysicalOutputStreamStarted)
        {
            return "Physical OK";
        }

        if (hostLive?.OutIsDigitalSend == true)
        {
            return "Digital";
        }

        if (outReading.LevelNormalized <= 0.02)
        {
            return "Active";
        }

        return outReading.Badge;
    }

    /// <summary>
    /// Sources in priority order: a host live value goes through the processor; while the check
    /// runs with no host value, a -90 dB floor is processed. Otherwise the value comes from the
    /// channel's own meter state and level.
    /// </summary>
    private IoConfigSmartMeterHelper.Reading BuildLiveRoleReading(
        IoConfigSmartMeterProcessor processor,
        AudioChannelInfo? channel,
        IoConfigRoleLiveLevels? hostLive,
        Func<IoConfigRoleLiveLevels, (double Rms, double Db)?> hostSelector,
        Func<IoConfigSmartMeterZone, string> badgeFactory)
    {
        if (hostLive != null)
        {
            var live = hostSelector(hostLive);
            if (live is { } wet)
            {
                // The processor takes the dB value first and the RMS second.
                return processor.Process(
                    wet.Db,
                    wet.Rms,
                    badgeFactory);
            }

            if (_host.IsIo1kHzCheckRunning)
            {
                return processor.Process(
                    -90d,
                    -90d,
                    badgeFactory);
            }
        }

        // With no channel for the role, or a meter that is unavailable or still on standby, a fixed floor
        // reading is returned without touching the processor, so its held state is kept for later.
        if (channel == null
            || channel.MeterState is IoConfigMeterState.Unavailable or IoConfigMeterState.Standby)
        {
            return new IoConfigSmartMeterHelper.Reading(
                -90d,
                -90d,
                -90d,
                0d,
                IoConfigSmartMeterZone.Missing,
                OperatorSmartMeterVisualKind.Missing,
                false,
                "-∞ dBFS",
                badgeFactory(IoConfigSmartMeterZone.Missing));
        }

        // A channel reading passes LevelDb for all three levels, together with the channel's clip
        // flag.
        return IoConfigSmartMeterHelper.BuildReading(
            channel.LevelDb,
            channel.LevelDb,
            channel.LevelDb,
            channel.SmartMeterIsClip,
            badgeFactory);
    }

    /// <summary>
    /// Only the two OK badges change; any other reading comes back unchanged, as the same value.
    /// </summary>
    private IoConfigSmartMeterHelper.Reading SimplifyRefReading(
        IoConfigSmartMeterHelper.Reading reading)
    {
        var badge = reading.Badge switch
        {
            "External OK" or "Internal OK" => "OK",
            _ => reading.Badge
        };
        return badge == reading.Badge ? reading : reading with { Badge = badge };
    }

    /// <summary>
    /// Cases tried in order. During the check a level at or below 0.02 shows Active in the Testing
    /// style (e.g. 0.01), and any higher level keeps its badge with the Good style. A test or
    /// failure keeps the reading as it is, a snapshot with OUT OK shows OK, and an Idle or MISSING
    /// badge becomes Idle with a zero level and "-∞ dBFS".
    /// </summary>
    private IoConfigSmartMeterHelper.Reading FinalizeOutReading(
        IoConfigSmartMeterHelper.Reading reading,
        bool outTesting,
        bool outFail,
        bool tone1kRunning)
    {
        if (tone1kRunning
            && reading.LevelNormalized <= 0.02)
        {
            return reading with
            {
                Badge = "Active",
                VisualKind = OperatorSmartMeterVisualKind.Testing
            };
        }

        if (tone1kRunning)
        {
            return reading with
            {
                VisualKind = OperatorSmartMeterVisualKind.Good
            };
        }

        if (outTesting || outFail)
        {
            return reading;
        }

        if (_testCenterSnapshot?.OutOk ?? false)
        {
            return reading with
            {
                Badge = "OK",
                VisualKind = OperatorSmartMeterVisualKind.Good
            };
        }

        if (reading.Badge is "Idle" or "MISSING")
        {
            return reading with
            {
                Badge = "Idle",
                VisualKind = OperatorSmartMeterVisualKind.Idle,
                LevelNormalized = 0d,
                DbText = "-∞ dBFS"
            };
        }

        return reading;
    }

    /// <summary>
    /// First channel holding the role, in grid order; later duplicates are ignored.
    /// </summary>
    private AudioChannelInfo? FindInputRoleChannel(IoInputChannelRole role) =>
        SelectedInputDeviceChannels.FirstOrDefault(c => c.InputRole == role);

    private AudioChannelInfo? FindOutputRoleChannel(IoOutputChannelRole role) =>
        SelectedOutputDeviceChannels.FirstOrDefault(c => c.OutputRole == role);

    private void NotifyRoleSmartMeterChanged()
    {
        OnPropertyChanged(nameof(TestCenterMicMeterNormalized));
        OnPropertyChanged(nameof(TestCenterMicDbText));
        OnPropertyChanged(nameof(TestCenterMicBadge));
        OnPropertyChanged(nameof(TestCenterMicVisualKind));
        OnPropertyChanged(nameof(TestCenterMicClip));
        OnPropertyChanged(nameof(TestCenterRefMeterNormalized));
        OnPropertyChanged(nameof(TestCenterRefDbText));
        OnPropertyChanged(nameof(TestCenterRefBadge));
        OnPropertyChanged(nameof(TestCenterRefVisualKind));
        OnPropertyChanged(nameof(TestCenterRefClip));
        OnPropertyChanged(nameof(TestCenterOutMeterNormalized));
        OnPropertyChanged(nameof(TestCenterOutDbText));
        OnPropertyChanged(nameof(TestCenterOutBadge));
        OnPropertyChanged(nameof(TestCenterOutVisualKind));
        OnPropertyChanged(nameof(TestCenterOutClip));
    }

    /// <summary>
    /// The channel list is copied into the request, and the host's live-level lookup is passed as a
    /// delegate for the meter session to call. The generation comes from the session host at the
    /// moment the request is built.
    /// </summary>
    private IoConfigMeterRequest BuildMeterRequest(
        AudioApiDeviceInfo device,
        IReadOnlyList<AudioChannelInfo> channels) =>
        new()
        {
            Api = device.Api,
            EndpointId = device.Id,
            Direction = device.Direction,
            Channels = channels.ToList(),
            PauseForMeasurement = _host.IsIoConfigMeterPaused,
            RoleLiveLevelsProvider = _host.TryGetIoConfigRoleLiveLevels,
            SessionGeneration = _meterSessionHost.Generation
        };
}
