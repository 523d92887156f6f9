/*
 * Turns a mono measurement tone into an interleaved multichannel buffer for the IO check, and
 * builds the matching log and status text. RouteCheckIoToneToOutputs hands SMAART ASIO to the
 * sweep playback router. Otherwise it places the tone on an excitation channel and an optional
 * reference channel. FormatToneOutputsLog and FormatCheckIoOutRoutingCompact derive channel labels
 * from the same mapping and the same reference resolver. The helpers keep no state, so they may be
 * called in any order.
 */
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

/// <summary>
/// Beta Check IO session helpers — timing prefixes and ASIO tone routing (no test oscillator).
/// </summary>
public static class BetaIoCheckSessionHelper
{
    /// <summary>
    /// Fixed prefixes for the session's begin, prepare, teardown and owner log lines, kept as
    /// constants so every writer uses one spelling.
    /// </summary>
    public const string SessionBeginLog = "[CHECK-IO-SESSION] begin";
    public const string SessionPrepareBeginLog = "[CHECK-IO-SESSION] prepare begin";
    public const string SessionTeardownBeginLog = "[CHECK-IO-SESSION] teardown begin";
    public const string SessionTeardownEndLog = "[CHECK-IO-SESSION] teardown end";
    public const string SessionOwnerNoneLog = "[CHECK-IO-SESSION] owner=None";

    /// <summary>
    /// Route the 1 kHz −18 dBFS measurement tone to ASIO/WDM outputs.
    /// SMAART ASIO uses the sweep playback router for the tone.
    /// </summary>
    public static float[] RouteCheckIoToneToOutputs(
        ReadOnlySpan<float> mono,
        int outputChannelCount,
        bool isSmaartAsio,
        AudioChannelMapping mapping)
    {
        // No samples or no output channels yields an empty buffer rather than an exception.
        if (mono.IsEmpty || outputChannelCount < 1)
            return Array.Empty<float>();

        if (isSmaartAsio)
            return SweepPlaybackChannelRouter.RouteMonoSweepToOutputs(
                mono,
                outputChannelCount,
                mapping,
                referenceMirrorsExcitation: true);

        // With one channel the interleaved layout equals the mono signal, so a plain copy is
        // returned.
        if (outputChannelCount <= 1)
            return mono.ToArray();

        // A mapping without OutputLeftChannel uses channel 0, and out-of-range indices clamp: for
        // example, 5 with 2 outputs gives channel 1.
        var excitationChannel = Math.Clamp(
            mapping.OutputLeftChannel.GetValueOrDefault(),
            0,
            outputChannelCount - 1);
        // A negative result means there is no reference output, in which case only the excitation
        // channel carries the tone.
        var referenceChannel = SweepPlaybackChannelRouter.ResolveReferenceOutputChannel(
            mapping,
            outputChannelCount);
        // Frame-major interleaving: the sample for frame f and channel c sits at f × channels + c.
        var routed = new float[mono.Length * outputChannelCount];
        for (var frame = 0; frame < mono.Length; frame++)
        {
            var baseIdx = frame * outputChannelCount;
            for (var ch = 0; ch < outputChannelCount; ch++)
                routed[baseIdx + ch] = 0f;

            // With 2 outputs, excitation 0 and reference 1, frame 3 writes indices 6 and 7. If
            // both resolve to the same channel, the tone is written there once, not summed.
            routed[baseIdx + excitationChannel] = mono[frame];
            if (referenceChannel >= 0)
                routed[baseIdx + referenceChannel] = mono[frame];
        }

        return routed;
    }

    /// <summary>Log string for tone playback channels (e.g. <c>OUT1, OUT2</c>).</summary>
    public static string FormatToneOutputsLog(
        bool isSmaartAsio,
        AudioChannelMapping mapping,
        int playbackChannelCount)
    {
        // With no playback channels, the label for channel index 0 is returned.
        if (playbackChannelCount < 1)
            return IoChannelLabelHelper.FormatAsioChannelShort("OUT", 0);

        // Outside SMAART ASIO, only the clamped excitation channel is named.
        if (!isSmaartAsio)
        {
            var ch = Math.Clamp(
                mapping.OutputLeftChannel.GetValueOrDefault(),
                0,
                playbackChannelCount - 1);
            return IoChannelLabelHelper.FormatAsioChannelShort("OUT", ch);
        }

        var excitation = Math.Clamp(
            mapping.OutputLeftChannel.GetValueOrDefault(),
            0,
            playbackChannelCount - 1);
        var reference = SweepPlaybackChannelRouter.ResolveReferenceOutputChannel(
            mapping,
            playbackChannelCount);
        var excLabel = IoChannelLabelHelper.FormatAsioChannelShort("OUT", excitation);
        // The reference label is added only when a reference exists and differs from the
        // excitation; the two labels are then joined by a comma and a space.
        if (playbackChannelCount == 1 || reference < 0)
            return excLabel;

        if (reference == excitation)
            return excLabel;

        var refLabel = IoChannelLabelHelper.FormatAsioChannelShort("OUT", reference);
        return $"{excLabel}, {refLabel}";
    }

    /// <summary>Compact routing label for diagnostics (e.g. <c>OUT1+OUT2</c> or <c>OUT1</c>).</summary>
    public static string FormatCheckIoOutRoutingCompact(int excitationIndex, int referenceIndex)
    {
        // Indices are used as given, not clamped. A negative reference, or one equal to the
        // excitation, gives a single label; otherwise the two labels are joined with a plus sign.
        if (referenceIndex >= 0 && referenceIndex != excitationIndex)
            return $"{IoChannelLabelHelper.FormatAsioChannelShort("OUT", excitationIndex)}+{IoChannelLabelHelper.FormatAsioChannelShort("OUT", referenceIndex)}";

        return IoChannelLabelHelper.FormatAsioChannelShort("OUT", excitationIndex);
    }

    /// <summary>Beta Check IO status line while the tone session is active (no test oscillator).</summary>
    public static string FormatCheckingStatusLine(string? toneOutputsLog)
    {
        // Null, empty or whitespace-only channel text selects the status line without a channel
        // list.
        if (!string.IsNullOrWhiteSpace(toneOutputsLog))
            return $"Đang phát 1 kHz @ -18 dBFS ra {toneOutputsLog} để kiểm tra MIC / REF / OUT…";

        return "Đang phát 1 kHz @ -18 dBFS để kiểm tra MIC / REF / OUT…";
    }

    /// <summary>First capture ticks are often pre-tone; analyzer uses only later ticks.</summary>
    public static bool ShouldAcceptCaptureTick(int tickIndex) =>
        tickIndex >= BetaIoCheckToneSpec.IgnoreCaptureTickCount;
}
