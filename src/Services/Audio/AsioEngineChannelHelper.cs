/*
 * Picks how many interleaved channels to decode for metering and capture. An initialized ASIO
 * duplex engine reports its driver's channel count; any other engine falls back to its wave
 * format. Both paths return at least 1.
 */
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Audio;

/// <summary>
/// Bestimmt, welche Kanaldekodierung (1/2/N) für Meter/Capture verwendet wird.
/// </summary>
public static class AsioEngineChannelHelper
{
    public static int ResolveCaptureChannels(IAudioEngine engine)
    {
        if (engine is AsioDuplexAudioEngine asio && asio.IsCaptureInitialized)
            return Math.Max(1, asio.CaptureChannelCount);

        // A missing wave format counts as mono, and a reported 0 is raised to 1, so callers can
        // safely divide by the result.
        return Math.Max(1, engine.CaptureWaveFormat?.Channels ?? 1);
    }

    public static int ResolvePlaybackChannels(IAudioEngine engine)
    {
        if (engine is AsioDuplexAudioEngine asio && asio.IsOutputInitialized)
            return Math.Max(1, asio.PlaybackChannelCount);

        return Math.Max(1, engine.PlaybackWaveFormat?.Channels ?? 1);
    }
}
