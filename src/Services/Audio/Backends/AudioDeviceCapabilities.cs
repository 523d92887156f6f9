namespace MineLix.Services.Audio.Backends;

/// <summary>
/// What one endpoint (or ASIO driver) offers: its channel counts and the sample rates it accepts.
/// A count of 0 means the side is absent or could not be read.
/// </summary>
public sealed record AudioDeviceCapabilities(
    string DeviceId,
    string DisplayName,
    int InputChannels,
    int OutputChannels,
    IReadOnlyList<int> SupportedSampleRatesHz);
