using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using MineLix.Services.Ui;

namespace MineLix.Models.Audio;

/// <summary>
/// Audio API device model for asynchronous enumeration.
/// Represents one discovered endpoint from WASAPI, ASIO, or VB-Audio CABLE.
/// </summary>
public sealed class AudioApiDeviceInfo : INotifyPropertyChanged
{
    private bool _isInUse;
    private bool _isSelected;
    private AudioDeviceStatus _status;

    /// <summary>Device ID/GUID (e.g., WASAPI endpoint ID or ASIO driver GUID).</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Audio API source: "Wave" (WASAPI), "ASIO", or "CABLE" (VB-Audio CABLE).</summary>
    public string Api { get; init; } = string.Empty;

    /// <summary>Driver/endpoint name (e.g., "Dante Virtual Soundcard", "Focusrite ASIO Driver").</summary>
    public string DriverName { get; init; } = string.Empty;

    public string FriendlyName { get; init; } = string.Empty;

    /// <summary>Input or output direction of this endpoint.</summary>
    public AudioDeviceDirection Direction { get; init; }

    /// <summary>Device status: OK (available), N/C (no capability), or ERR (error).</summary>
    public AudioDeviceStatus Status
    {
        get => _status;
        set
        {
            // StatusDisplay is computed from Status, so its change is raised here, and only after
            // Status actually changed.
            if (SetField(ref _status, value))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDisplay)));
        }
    }

    /// <summary>
    /// Any value other than OK or NC shows as "ERR", including undefined enum values.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        AudioDeviceStatus.OK => "OK",
        AudioDeviceStatus.NC => "N/C",
        _ => "ERR"
    };

    public bool IsAvailable => Status == AudioDeviceStatus.OK;

    /// <summary>Error message if Status = ERR, null otherwise.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Number of channels available for routing (for ASIO/WASAPI).</summary>
    public int ChannelCount { get; init; }

    /// <summary>Input channel count when advertised (ASIO driver), or 0 if unknown.</summary>
    public int InputChannelCount { get; init; }

    /// <summary>Output channel count when advertised (ASIO driver), or 0 if unknown.</summary>
    public int OutputChannelCount { get; init; }

    /// <summary>Per-channel metadata for IO Config routing (may be empty until expanded).</summary>
    public IReadOnlyList<AudioChannelInfo> Channels
    {
        get => _channels;
        // Notifies only when a different list instance is assigned; adding to or changing the
        // existing list raises nothing.
        set => SetField(ref _channels, value);
    }

    /// <summary>True if this device is already opened or in use by Galbevel ASIO Driver.</summary>
    public bool IsInUse
    {
        get => _isInUse;
        set => SetField(ref _isInUse, value);
    }

    /// <summary>True if this device is selected for use (user control).</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>Display label for Audio I/O Config list rows (API + driver).</summary>
    public string ApiDriverLabel => (string.Equals(Api, "Wave", StringComparison.OrdinalIgnoreCase)
        ? "WASAPI"
        : Api) + " : " + DriverName;

    /// <summary>Raised when a bound property changes (list virtualization / status refresh).</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the value changed. Setters use this to notify computed properties
    /// without raising them on writes that change nothing.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Starts as an empty array so Channels reads as no channels, not null, before expansion.
    /// </summary>
    private IReadOnlyList<AudioChannelInfo> _channels = Array.Empty<AudioChannelInfo>();
}

/// <summary>
/// Individual audio channel information for routing UI.
/// </summary>
public sealed class AudioChannelInfo : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isChannelInUse;
    private IoInputChannelRole _inputRole = IoInputChannelRole.None;
    private IoOutputChannelRole _outputRole = IoOutputChannelRole.None;
    private string _friendlyName = string.Empty;
    /// <summary>
    /// Starts at SilenceDb, so LevelMeterPercent is 0 until the first reading.
    /// </summary>
    private double _levelDb = IoConfigMeterMath.SilenceDb;
    private bool _isClipping;
    private IoConfigMeterState _meterState = IoConfigMeterState.Standby;
    private string _levelDisplayText = "-∞ dB";
    private IoConfigMeterPresentation _meterPresentation = IoConfigMeterPresentation.Standby;
    private string? _meterStatusNote;
    private string _smartMeterDbText = "-∞ dBFS";
    private double _smartMeterNormalized;
    /// <summary>
    /// These starting values match what ApplyStandby sets for any state other than Paused.
    /// </summary>
    private string _smartMeterBadge = "MISSING";
    private OperatorSmartMeterVisualKind _smartMeterVisualKind = OperatorSmartMeterVisualKind.Missing;
    private bool _smartMeterIsClip;

    /// <summary>Zero-based index within the device output map.</summary>
    public int ChannelIndex { get; init; }

    /// <summary>Display channel number (1-based).</summary>
    public int ChannelNumber => ChannelIndex + 1;

    /// <summary>True when the smart meter label shows the bare ASIO channel number instead of "ChN".</summary>
    public bool UsesAsioNumberedMeterLabels { get; init; }

    /// <summary>Channel caption for the smart meter row.</summary>
    public string SmartMeterChannelLabel => UsesAsioNumberedMeterLabels
        ? ChannelNumber.ToString(CultureInfo.InvariantCulture)
        : $"Ch{ChannelNumber}";

    /// <summary>Input or output direction of the owning device.</summary>
    public AudioDeviceDirection Direction { get; init; }

    /// <summary>
    /// Friendly name from Windows or ASIO driver (e.g. "Dante Chan. 1", "Focusrite Left").
    /// Used as the primary display when non-empty; otherwise falls back to ChannelName.
    /// </summary>
    public string FriendlyName
    {
        get => _friendlyName;
        set
        {
            // DisplayName depends on FriendlyName, so it is re-announced whenever FriendlyName
            // changes.
            if (SetField(ref _friendlyName, value))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        }
    }

    /// <summary>
    /// Name to display in the I/O config list: FriendlyName if set, otherwise ChannelName.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(_friendlyName) ? ChannelName : _friendlyName;
    /// <summary>
    /// DisplayName falls back to this when FriendlyName is null, empty or whitespace.
    /// </summary>
    public string ChannelName { get; init; } = string.Empty;

    /// <summary>Name of the mic correction curve applied to this channel.</summary>
    public string MicCorrectionCurveName { get; init; } = "—";

    /// <summary>Measured input gain offset in dB for this device/channel (from GalbevelDeviceOffset.json).</summary>
    public double CalOffsetDb { get; init; }

    /// <summary>Input device output role. Only one non-NotConfigured input role per device is enforced by callers.</summary>
    public IoInputChannelRole InputRole
    {
        get => _inputRole;
        set
        {
            // IsRoleAssigned reads both roles, so a change to either one re-announces it.
            if (!SetField(ref _inputRole, value))
                return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRoleAssigned)));
        }
    }

    /// <summary>Output device routing role. Only one non-NotConfigured output role per device is enforced by callers.</summary>
    public IoOutputChannelRole OutputRole
    {
        get => _outputRole;
        set
        {
            if (!SetField(ref _outputRole, value))
                return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRoleAssigned)));
        }
    }

    /// <summary>True when this channel is already in the galbevel_routing.json recipe for its device+direction.</summary>
    public bool IsChannelInUse
    {
        get => _isChannelInUse;
        set => SetField(ref _isChannelInUse, value);
    }

    /// <summary>True when either role is not <see cref="IoInputChannelRole.None"/> / <see cref="IoOutputChannelRole.None"/>.</summary>
    public bool IsRoleAssigned =>
        InputRole != IoInputChannelRole.None ||
        OutputRole != IoOutputChannelRole.None;

    /// <summary>Current VU meter state (Live for open input ASIO only).</summary>
    public IoConfigMeterState MeterState
    {
        get => _meterState;
        // Meter properties have private setters; only ApplySmartReading and ApplyStandby change
        // them.
        private set => SetField(ref _meterState, value);
    }

    /// <summary>Short caption for the row level readout.</summary>
    public string LevelDisplayText
    {
        get => _levelDisplayText;
        private set => SetField(ref _levelDisplayText, value);
    }

    /// <summary>Visual tier from the same <see cref="IoConfigSmartMeterHelper"/> thresholds as the Live dBFS badge.</summary>
    public IoConfigMeterPresentation MeterPresentation
    {
        get => _meterPresentation;
        private set
        {
            if (!SetField(ref _meterPresentation, value))
                return;
            // MeterBrushHex is computed from MeterPresentation and needs its own notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MeterBrushHex)));
        }
    }

    /// <summary>Short reason for non-Live meter state (e.g. ASIO elsewhere, not configured).</summary>
    public string? MeterStatusNote
    {
        get => _meterStatusNote;
        private set => SetField(ref _meterStatusNote, value);
    }

    /// <summary>Theme color for smart meter accent (matches fill bar / Live dBFS badge).</summary>
    public string MeterBrushHex => MeterPresentation switch
    {
        IoConfigMeterPresentation.Clip => "#FF6B7A",
        IoConfigMeterPresentation.High => "#FFB347",
        IoConfigMeterPresentation.Normal => "#3DCC7A",
        _ => "#4A5D78"
    };

    /// <summary>True when this channel is selected in the routing matrix.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>Last peak level in dB (silence floor when not Live).</summary>
    public double LevelDb
    {
        get => _levelDb;
        private set
        {
            if (!SetField(ref _levelDb, value))
                return;
            // LevelMeterPercent is computed from LevelDb. For example, -45 dBFS gives 50%.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LevelMeterPercent)));
        }
    }

    /// <summary>Meter percent in floor..0 dBFS range for the row fill bar.</summary>
    public double LevelMeterPercent => IoConfigMeterMath.ToMeterPercent(_levelDb);

    /// <summary>0–1 fill for smart segmented meter (rolling peak-hold in viewmodel).</summary>
    public double SmartMeterNormalized
    {
        get => _smartMeterNormalized;
        private set => SetField(ref _smartMeterNormalized, value);
    }

    /// <summary>RMS dBFS caption for compact display (e.g. <c>-20.2 dBFS</c> or <c>-∞ dBFS</c>).</summary>
    public string SmartMeterDbText
    {
        get => _smartMeterDbText;
        private set => SetField(ref _smartMeterDbText, value);
    }

    /// <summary>Zone badge for smart row UI.</summary>
    public string SmartMeterBadge
    {
        get => _smartMeterBadge;
        private set => SetField(ref _smartMeterBadge, value);
    }

    public OperatorSmartMeterVisualKind SmartMeterVisualKind
    {
        get => _smartMeterVisualKind;
        private set => SetField(ref _smartMeterVisualKind, value);
    }

    /// <summary>True while the latched CLIP cell should pulse (held peak or raw zone).</summary>
    public bool SmartMeterIsClip
    {
        get => _smartMeterIsClip;
        private set => SetField(ref _smartMeterIsClip, value);
    }

    /// <summary>True when peak is at or above the clip threshold (ceiling pulse / label); independent of <see cref="MeterState"/>.</summary>
    public bool IsClipping
    {
        get => _isClipping;
        private set => SetField(ref _isClipping, value);
    }

    /// <summary>Raised when a bound property changes (meter UI).</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Updates peak meter from a live ring read (dBFS). Thresholds match <see cref="IoConfigSmartMeterHelper"/>.</summary>
    public void ApplyLiveReading(double levelDb)
    {
        // The single levelDb is passed for all three level arguments. The clip flag uses a -3.0
        // literal equal to IoConfigMeterMath.ClipAboveDbfs, so change both together. The badge
        // callback ignores its argument and classifies levelDb directly.
        var reading = IoConfigSmartMeterHelper.BuildReading(
            levelDb,
            levelDb,
            levelDb,
            levelDb > -3.0d,
            _ => IoConfigSmartMeterHelper.ResolveMicBadge(
                IoConfigSmartMeterHelper.ClassifyZone(levelDb, levelDb > -3.0d),
                false));
        ApplySmartReading(reading);
    }

    /// <summary>Updates list-row meters from the same rolling RMS / peak-hold / clip state as the main operator meter.</summary>
    public void ApplySmartReading(IoConfigSmartMeterHelper.Reading reading)
    {
        // Always switches to Live and clears any standby note, whatever state the row was in.
        MeterState = IoConfigMeterState.Live;
        MeterStatusNote = null;
        // The row fill bar and the readout follow RMS, not peak.
        LevelDb = reading.RmsDbfs;
        LevelDisplayText = IoConfigSmartMeterHelper.FormatDbfsText(reading.RmsDbfs);
        // IsClipping and SmartMeterIsClip both come from the held clip flag, so they set and clear
        // together.
        IsClipping = reading.ClipHeld;
        MeterPresentation = MapPresentation(reading.Zone);
        SmartMeterNormalized = reading.LevelNormalized;
        SmartMeterDbText = reading.DbText;
        SmartMeterBadge = reading.Badge;
        SmartMeterVisualKind = reading.VisualKind;
        SmartMeterIsClip = reading.ClipHeld;
    }

    /// <summary>Applies a non-Live state: zeros the smart meter and shows an explanatory label.</summary>
    public void ApplyStandby(IoConfigMeterState state, string displayText, string? statusNote = null)
    {
        MeterState = state;
        MeterStatusNote = statusNote;
        // Resetting to SilenceDb brings LevelMeterPercent to 0 through the LevelDb setter.
        LevelDb = IoConfigMeterMath.SilenceDb;
        LevelDisplayText = displayText;
        IsClipping = false;
        MeterPresentation = IoConfigMeterPresentation.Standby;
        SmartMeterNormalized = 0;
        SmartMeterDbText = "-∞ dBFS";
        // Only Paused gets its own badge and visual kind; every other non-Live state shows
        // MISSING.
        SmartMeterBadge = state == IoConfigMeterState.Paused ? "PAUSED" : "MISSING";
        SmartMeterVisualKind = state == IoConfigMeterState.Paused
            ? OperatorSmartMeterVisualKind.Paused
            : OperatorSmartMeterVisualKind.Missing;
        SmartMeterIsClip = false;
    }

    /// <summary>
    /// Hot and Low both map to High, so a Low channel gets the same accent as a Hot one. Unlisted
    /// zones fall back to Standby.
    /// </summary>
    private static IoConfigMeterPresentation MapPresentation(IoConfigSmartMeterZone zone) =>
        zone switch
        {
            IoConfigSmartMeterZone.Clip => IoConfigMeterPresentation.Clip,
            IoConfigSmartMeterZone.Hot or IoConfigSmartMeterZone.Low => IoConfigMeterPresentation.High,
            IoConfigSmartMeterZone.Ok => IoConfigMeterPresentation.Normal,
            _ => IoConfigMeterPresentation.Standby
        };

    /// <summary>
    /// Same contract as AudioApiDeviceInfo.SetField: returns true only on a real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
