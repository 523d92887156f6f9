/*
 * Spreads a mono excitation into interleaved multichannel frames, with the signal on a speaker
 * column and optionally the same signal on a reference column. It also checks an ASIO channel map
 * against the device's channel counts. Unset map entries default to output 0 for the speaker, no
 * reference output, input 0 for reference and input 1 for the microphone. Routing clamps indices
 * to the card width, while ValidateChannelMap rejects them outright.
 */
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Audio;

/// <summary>
/// Excitation on <see cref="AudioChannelMapping.OutputLeftChannel"/> (ASIO), optional mirror on
/// <see cref="AudioChannelMapping.OutputRightChannel"/> for REF Send (no mono split across output channels).
/// </summary>
public static class SweepPlaybackChannelRouter
{
    /// <summary>
    /// Only checks that the index is non-negative, not that it fits the card.
    /// </summary>
    public static bool HasReferenceOutputAssignment(AudioChannelMapping mapping)
        => mapping.OutputRightChannel is { } r && r >= 0;

    /// <summary>
    /// Resolves REF Send output column clamped to card width.
    /// Returns <c>-1</c> when no reference mirror is assigned.
    /// </summary>
    public static int ResolveReferenceOutputChannel(AudioChannelMapping mapping, int outputChannelCount)
    {
        if (mapping.OutputRightChannel is not { } r || r < 0)
            return -1;
        if (outputChannelCount < 1)
            return -1;
        // An out-of-range index is clamped to the last channel rather than rejected.
        return Math.Clamp(r, 0, outputChannelCount - 1);
    }

    /// <summary>
    /// Mono excitation → interleaved multichannel: primary column always carries excitation; optional
    /// reference column mirrors the same signal when both outputs are assigned.
    /// </summary>
    public static float[] RouteMonoSweepToOutputs(
        ReadOnlySpan<float> monoSweep,
        int outputChannelCount,
        AudioChannelMapping mapping,
        bool referenceMirrorsExcitation = true)
    {
        if (outputChannelCount < 1)
            throw new ArgumentOutOfRangeException(nameof(outputChannelCount));
        if (monoSweep.IsEmpty)
            return Array.Empty<float>();

        // The speaker index is clamped too. If both outputs land on the same column, the mirror
        // just writes the same value again.
        int speakerOut = Math.Clamp(mapping.OutputLeftChannel ?? 0, 0, outputChannelCount - 1);
        int referenceOut = ResolveReferenceOutputChannel(mapping, outputChannelCount);

        // A single-channel output returns a copy of the mono data whatever the mapping says.
        if (outputChannelCount == 1)
            return monoSweep.ToArray();

        var o = new float[monoSweep.Length * outputChannelCount];
        for (int i = 0; i < monoSweep.Length; i++)
        {
            int baseIdx = i * outputChannelCount;
            for (int ch = 0; ch < outputChannelCount; ch++)
                o[baseIdx + ch] = 0f;

            o[baseIdx + speakerOut] = monoSweep[i];
            // When the mirror is turned off, the reference column stays silent.
            if (referenceMirrorsExcitation && referenceOut >= 0)
                o[baseIdx + referenceOut] = monoSweep[i];
        }

        return o;
    }

    public static bool ValidateChannelMap(
        AudioChannelMapping mapping,
        int playbackChannels,
        int captureChannels,
        out string? error)
    {
        error = null;
        if (playbackChannels < 1 || captureChannels < 1)
        {
            error = "ASIO channel map invalid: playback or capture channel count is zero.";
            return false;
        }

        // Apply the same defaults the router uses for unset entries.
        int outLeft = mapping.OutputLeftChannel ?? 0;
        int outRight = mapping.OutputRightChannel ?? -1;
        int inRef = mapping.ReferenceInputChannel ?? 0;
        int inMic = mapping.MicrophoneInputChannel ?? 1;

        if (outLeft < 0 || outLeft >= playbackChannels ||
            inRef < 0 || inRef >= captureChannels ||
            inMic < 0 || inMic >= captureChannels)
        {
            error = $"ASIO channel map invalid: OUT excitation={outLeft}, OUT ref={outRight}, IN ref={inRef}, IN mic={inMic} " +
                    $"(playback ch={playbackChannels}, capture ch={captureChannels}).";
            return false;
        }

        // A negative reference output means none is assigned, so the width check does not apply.
        if (outRight >= 0 && outRight >= playbackChannels)
        {
            error = $"ASIO channel map invalid: OUT excitation={outLeft}, OUT ref={outRight}, IN ref={inRef}, IN mic={inMic} " +
                    $"(playback ch={playbackChannels}, capture ch={captureChannels}).";
            return false;
        }

        // The reference and microphone must come from separate inputs.
        if (inRef == inMic)
        {
            error = "ASIO channel map invalid: REF input and MIC input must be different channels.";
            return false;
        }

        if (outRight >= 0 && outRight == outLeft)
        {
            error = "ASIO channel map invalid: REF Send output must differ from Speaker output.";
            return false;
        }

        return true;
    }
}
