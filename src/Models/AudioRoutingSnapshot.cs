/*
 * Immutable description of the active audio routing. It records the backend and ASIO driver, which
 * output channels carry excitation and reference, and which input channels capture reference and
 * microphone. It also holds the sample format and the measurement setup. FromMapping builds it
 * from a channel mapping and derives both WASAPI flags from the ASIO flag.
 */
namespace MineLix.Models;

public sealed class AudioRoutingSnapshot
{
    public required string BackendLabel { get; init; }

    public required string SelectedBackendKind { get; init; }

    public bool IsAsioBackend { get; init; }

    public bool IsWasapiBackend { get; init; }

    public string? AsioDriverName { get; init; }

    public int ExcitationOutputChannel { get; init; }

    public int ReferenceOutputChannel { get; init; }

    public int CapturedRefInputChannel { get; init; }

    public int CapturedMicInputChannel { get; init; }

    public int SampleRateHz { get; init; }

    /// <summary>
    /// Null when the caller passes no buffer size.
    /// </summary>
    public int? BufferSizeSamples { get; init; }

    public int PlaybackChannels { get; init; }

    public int CaptureChannels { get; init; }

    public AudioRoutingPresetKind Preset { get; init; }

    public MeasurementSetupKind SetupKind { get; init; }

    /// <summary>ASIO initialization error message, or null when ASIO is working normally.</summary>
    public string? AsioInitError { get; init; }

    public bool IsWasapiActive { get; init; }

    public bool IsBackendMismatch { get; init; }

    /// <summary>
    /// Defaults to true, so a snapshot counts as having a valid map unless told otherwise.
    /// </summary>
    public bool ChannelMapValid { get; init; } = true;

    /// <summary>
    /// IsWasapiBackend and IsWasapiActive are both set to the opposite of isAsio, so this factory
    /// never marks a snapshot as both ASIO and WASAPI. Unset mapping channels fall back to a fixed
    /// layout: excitation output 0, reference output 1, reference input 0, microphone input 1. For
    /// example, a mapping with only MicrophoneInputChannel = 3 yields outputs 0 and 1 and inputs 0
    /// and 3.
    /// </summary>
    public static AudioRoutingSnapshot FromMapping(
        string backendLabel,
        string selectedBackendKind,
        bool isAsio,
        Services.Audio.Backends.AudioChannelMapping mapping,
        AudioRoutingPresetKind preset,
        MeasurementSetupKind setupKind,
        int sampleRateHz,
        int? bufferSizeSamples,
        int playbackChannels,
        int captureChannels,
        string? asioDriverName = null,
        string? asioInitError = null,
        bool channelMapValid = true,
        bool isBackendMismatch = false) =>
        new()
        {
            BackendLabel = backendLabel,
            SelectedBackendKind = selectedBackendKind,
            IsAsioBackend = isAsio,
            IsWasapiBackend = !isAsio,
            IsWasapiActive = !isAsio,
            IsBackendMismatch = isBackendMismatch,
            AsioDriverName = asioDriverName,
            ExcitationOutputChannel = mapping.OutputLeftChannel ?? 0,
            ReferenceOutputChannel = mapping.OutputRightChannel ?? 1,
            CapturedRefInputChannel = mapping.ReferenceInputChannel ?? 0,
            CapturedMicInputChannel = mapping.MicrophoneInputChannel ?? 1,
            SampleRateHz = sampleRateHz,
            BufferSizeSamples = bufferSizeSamples,
            PlaybackChannels = playbackChannels,
            CaptureChannels = captureChannels,
            Preset = preset,
            SetupKind = setupKind,
            AsioInitError = asioInitError,
            ChannelMapValid = channelMapValid,
        };
}
