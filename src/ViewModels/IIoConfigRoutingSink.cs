using System.Collections.Generic;
using MineLix.Models.Audio;
using MineLix.Services.Audio;

namespace MineLix.ViewModels;

/// <summary>
/// Callbacks from <see cref="IoConfigTabViewModel"/> into measurement wiring (ASIO routing).
/// Implemented by the main measurement session partial — not a legacy root-window type.
/// </summary>
public interface IIoConfigRoutingSink
{
    /// <summary>
    /// This flag covers the ASIO path. IsStandardWasapiMeasurementSetup below covers the WASAPI
    /// path.
    /// </summary>
    bool IsSmaartAsioMeasurementSetup { get; }

    /// <summary>WASAPI loopback SMAART / NoiseTF stereo — LR input mapping in IO Setup.</summary>
    bool IsStandardWasapiMeasurementSetup { get; }

    /// <summary>Output stream is using the internal reference (Internal Ref).</summary>
    bool UsesInternalRefPlayback { get; }

    /// <summary>
    /// Drivers and devices are chosen by string name or id, not by index.
    /// </summary>
    string SelectedAsioDriverName { get; }

    string SelectedMicDeviceId { get; }

    string SelectedOutputDeviceId { get; }

    /// <summary>Optional: <c>true</c> while IO meters are paused.</summary>
    bool IsIoConfigMeterPaused { get; }

    bool IsIo1kHzCheckRunning { get; }

    bool IsIo1kHzCheckTransitioning { get; }

    /// <summary>Human-readable phase for the running Check IO or 1 kHz session.</summary>
    string CurrentIoTestName { get; }

    int ResolveMicInputChannelIndex();

    int ResolveRefInputChannelIndex();

    int ResolveExcitationOutputChannelIndex();

    int ResolveReferenceOutputChannelIndex();

    void ApplyIoConfigAsioDriver(string driverName);

    void ApplyIoConfigWaveInput(string deviceId);

    void ApplyIoConfigWaveOutput(string deviceId);

    void ApplyIoConfigInputMicChannel(int channelIndex);

    void ApplyIoConfigInputRefChannel(int channelIndex);

    void ApplyIoConfigInternalRef();

    void ApplyIoConfigExternalRef();

    /// <summary>
    /// Unlike the other Apply members, this one takes a flag, so the same call both enables and
    /// disables.
    /// </summary>
    void ApplyIoConfigGalbevelLoopback(bool enabled);

    void ApplyIoConfigOutputExcitationChannel(int channelIndex);

    void ApplyIoConfigOutputRefChannel(int channelIndex);

    void ApplyIoConfigStandardWasapi();

    void NotifyIoConfigRoutingChanged();

    /// <summary>
    /// This is the only settable member. All other state is read-only through this interface.
    /// </summary>
    bool ShowUnavailableAsioDrivers { get; set; }

    /// <summary>
    /// The rate is passed as a string, the same type as the IoSampleRateOptions entries.
    /// </summary>
    void ApplyIoConfigSampleRateSelection(string sampleRate);

    IReadOnlyList<string> IoSampleRateOptions { get; }

    string SelectedSampleRateDisplay { get; }

    /// <summary>Null = engine default (ASIO driver / WASAPI shared).</summary>
    int? ResolveIoBufferSizeSamples();

    string IoConfigActualSampleRateLine { get; }

    bool ShowIoConfigSampleRateFallbackWarning { get; }

    string IoConfigSampleRateFallbackWarningLine { get; }

    /// <summary>
    /// This is independent of ShowAsioControlPanelButton, so the button can be shown while this is
    /// false.
    /// </summary>
    bool CanOpenAsioControlPanel { get; }

    /// <summary>Active ASIO path only — sound card hardware utility.</summary>
    bool ShowAsioControlPanelButton { get; }

    /// <summary>Tooltip for driver-utility ASIO button.</summary>
    string AsioControlPanelTooltip { get; }

    System.Threading.Tasks.Task OpenAsioControlPanelFromIoConfigAsync();

    /// <summary>Role-weighted capture peaks for Setup Assistant channel LEDs — not ASIO callback diag text.</summary>
    MineLix.Models.Audio.IoConfigRoleLiveLevels TryGetIoConfigRoleLiveLevels();

    /// <summary>Optional human-readable capture diag suffix for the meter strip banner (ASIO).</summary>
    string IoConfigAsioCaptureDiagnosticMessage { get; }
}
