using System;

namespace MineLix.Services.Audio;

/// <summary>
/// Extracts measurement lanes from interleaved hardware I/O buffers.
/// Routing must use channel-specific helpers, not downmix averaging.
/// </summary>
public static class InterleavedAudioDownmix
{
    public static int FrameCount(int interleavedLength, int channels)
    {
        // Zero or negative channel counts give 0 frames instead of dividing by zero.
        return channels >= 1 ? interleavedLength / channels : 0;
    }

    /// <summary>
    /// Copies one hardware lane as mono [-1,1] float[]. No algebraic mid/side mix.
    /// </summary>
    public static float[] ExtractChannel(ReadOnlySpan<float> interleaved, int channels, int channelIndex)
    {
        // Unlike the level helper, an invalid layout throws. Fewer samples than one frame return
        // an empty array, and a trailing partial frame is dropped.
        if (channels < 1)
            throw new ArgumentOutOfRangeException(nameof(channels));
        if ((uint)channelIndex >= (uint)channels)
            throw new ArgumentOutOfRangeException(nameof(channelIndex));
        var frames = FrameCount(interleaved.Length, channels);
        if (frames < 1)
            return Array.Empty<float>();
        var mono = new float[frames];
        for (var f = 0; f < frames; f++)
            mono[f] = interleaved[f * channels + channelIndex];
        return mono;
    }

    /// <summary>
    /// Downmix all channels (batch LTASS only — not realtime routing).
    /// </summary>
    public static float[] ToMono(ReadOnlySpan<float> interleaved, int channels)
    {
        if (channels < 1)
            throw new ArgumentOutOfRangeException(nameof(channels));
        // Fewer samples than one full frame return an empty array.
        if (interleaved.Length < channels)
            return Array.Empty<float>();
        var frames = interleaved.Length / channels;
        var mono = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            var b = f * channels;
            for (var ch = 0; ch < channels; ch++)
                sum += interleaved[b + ch];
            // Averages instead of summing, so in-phase full-scale channels stay within [-1,1].
            // Each frame is summed in double.
            mono[f] = (float)(sum / channels);
        }

        return mono;
    }
}
