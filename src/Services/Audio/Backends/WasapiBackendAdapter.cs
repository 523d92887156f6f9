/*
 * Lists active Windows capture and render endpoints through NAudio's MMDeviceEnumerator and
 * reports each device's shared mix format as its capabilities. Enumeration errors are logged and
 * swallowed, so callers get an empty or partial list instead of an exception.
 */
using NAudio.CoreAudioApi;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio.Backends;

/// <summary>Windows Core Audio (WASAPI, shared mode) backend.</summary>
public sealed class WasapiBackendAdapter : IAudioBackendAdapter
{
    public AudioBackendKind Kind => AudioBackendKind.Wasapi;

    public string DisplayName => "WASAPI (Windows Audio)";

    public bool IsExperimental => false;

    public IReadOnlyList<string> StartupNotes { get; } = new[]
    {
        "WASAPI shared mode: the Windows mixer sets the sample rate of each device."
    };

    public IAudioEngine CreateEngine() => new WasapiAudioEngine();

    public IReadOnlyList<AudioEndpointDescriptor> EnumerateInputEndpoints() => Enumerate(DataFlow.Capture);

    public IReadOnlyList<AudioEndpointDescriptor> EnumerateOutputEndpoints() => Enumerate(DataFlow.Render);

    /// <summary>Stereo pair: excitation on L, the same signal on R, REF on input 1, MIC on input 2.</summary>
    public AudioChannelMapping GetDefaultChannelMapping() =>
        new()
        {
            OutputLeftChannel = 0,
            OutputRightChannel = 1,
            ReferenceInputChannel = 0,
            MicrophoneInputChannel = 1,
            Note = "WASAPI default stereo map"
        };

    /// <summary>One entry per active endpoint, from its shared mix format.</summary>
    public IReadOnlyList<AudioDeviceCapabilities> GetDeviceCapabilities()
    {
        var result = new List<AudioDeviceCapabilities>();
        // One try covers the whole scan. An exception on any device ends it, and the method
        // returns the entries gathered so far.
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var flow in new[] { DataFlow.Capture, DataFlow.Render })
            {
                foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                {
                    // Only the shared-mode mix format is read, so each device reports exactly one
                    // sample rate. The direction it does not serve gets 0 channels: a stereo 48
                    // kHz capture device yields inputs 2, outputs 0, rates [48000].
                    var mix = device.AudioClient.MixFormat;
                    result.Add(new AudioDeviceCapabilities(
                        device.ID,
                        device.FriendlyName,
                        flow == DataFlow.Capture ? mix.Channels : 0,
                        flow == DataFlow.Render ? mix.Channels : 0,
                        new[] { mix.SampleRate }));
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Audio("WasapiBackendAdapter: capability query failed: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Each endpoint is keyed by the device's Core Audio ID string and labelled with its friendly
    /// name.
    /// </summary>
    private static IReadOnlyList<AudioEndpointDescriptor> Enumerate(DataFlow flow)
    {
        var list = new List<AudioEndpointDescriptor>();
        // As in GetDeviceCapabilities, an enumeration error returns whatever endpoints were added
        // before it, which may be none.
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                list.Add(new AudioEndpointDescriptor(device.ID, device.FriendlyName));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Audio($"WasapiBackendAdapter: {flow} enumeration failed: {ex.Message}");
        }

        return list;
    }
}
