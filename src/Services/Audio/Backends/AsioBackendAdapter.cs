using MineLix.Services.Ui;

namespace MineLix.Services.Audio.Backends;

/// <summary>
/// ASIO backend: one driver opened in duplex by <see cref="AsioDuplexAudioEngine"/>. Each
/// installed driver is one input and one output endpoint ("asio-in:N" / "asio-out:N").
/// </summary>
public sealed class AsioBackendAdapter : IAudioBackendAdapter
{
    public AudioBackendKind Kind => AudioBackendKind.AsioExperimental;

    public string DisplayName => "ASIO (experimental)";

    public bool IsExperimental => true;

    public IReadOnlyList<string> StartupNotes { get; } = new[]
    {
        "ASIO backend is experimental: one driver runs playback and capture together.",
        "Sample rate and buffer size follow the ASIO driver's control panel."
    };

    public IAudioEngine CreateEngine() => new AsioDuplexAudioEngine();

    public IReadOnlyList<AudioEndpointDescriptor> EnumerateInputEndpoints() =>
        BuildEndpoints(AsioEndpointIds.InputId);

    public IReadOnlyList<AudioEndpointDescriptor> EnumerateOutputEndpoints() =>
        BuildEndpoints(AsioEndpointIds.OutputId);

    public AudioChannelMapping GetDefaultChannelMapping() => AsioChannelMapHelper.DefaultSmaartMapping();

    /// <summary>
    /// Channel counts come from the driver's capability probe (no stream is opened). The rates are
    /// the ones the duplex engine tries at init.
    /// </summary>
    public IReadOnlyList<AudioDeviceCapabilities> GetDeviceCapabilities()
    {
        var names = AsioDriverAvailabilityCatalog.GetInstalledDriverNames();
        if (names.Length == 0)
            return Array.Empty<AudioDeviceCapabilities>();

        var rates = IoSampleRatePolicy.ResolveAsioInitCandidates(0).ToArray();
        using var query = new AsioChannelQueryHelper();
        return AsioDriverAvailabilityCatalog.ProbeDrivers(query, names, includeUnavailable: true)
            .Select(d => new AudioDeviceCapabilities(
                d.DriverName,
                d.DriverName,
                d.InputCount,
                d.OutputCount,
                rates))
            .ToList();
    }

    private static IReadOnlyList<AudioEndpointDescriptor> BuildEndpoints(Func<int, string> idForIndex)
    {
        var names = AsioDriverAvailabilityCatalog.GetInstalledDriverNames();
        var list = new List<AudioEndpointDescriptor>(names.Length);
        for (int i = 0; i < names.Length; i++)
            list.Add(new AudioEndpointDescriptor(idForIndex(i), names[i]));
        return list;
    }
}
