/*
 * Picks the capture channels that carry the measurement mic and the reference signal, spreads a
 * mono sweep across the playback outputs, and formats the chosen routing for logs. The Smaart/ASIO
 * setup uses its own explicit mic and ref indexes. Other setups use the sweep indexes. Every index
 * is clamped to the available capture channels.
 */
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.CableTest;

/// <summary>Capture slot mapping for sweep playback / measurement (panel IN/OUT indexes).</summary>
public static class CableTestChannelRoutingHelper
{
    /// <summary>Effective mic capture index, clamped to the capture channel count.</summary>
    public static int ResolveMicCaptureChannelIndex(
        bool isSmaartAsioMeasurementSetup,
        int asioMicInputChannelIndex,
        int sweepMicInputChannelIndex,
        int captureChannels)
    {
        // A zero or negative channel count is treated as one channel, so the result is then always
        // 0.
        var n = Math.Max(1, captureChannels);
        var desired = isSmaartAsioMeasurementSetup
            ? asioMicInputChannelIndex
            : sweepMicInputChannelIndex;
        return Math.Clamp(desired, 0, n - 1);
    }

    public static int ResolveRefCaptureChannelIndex(
        bool isSmaartAsioMeasurementSetup,
        int asioRefInputChannelIndex,
        int sweepReferenceSelectionIndex,
        int captureChannels)
    {
        var n = Math.Max(1, captureChannels);
        if (isSmaartAsioMeasurementSetup)
            return Math.Clamp(asioRefInputChannelIndex, 0, n - 1);
        // Selection 1 places the reference on IN1 (index 0), and any other selection places it on
        // IN2 (index 1). With one capture channel, for example, both clamp to 0.
        return Math.Clamp(sweepReferenceSelectionIndex == 1 ? 0 : 1, 0, n - 1);
    }

    public static float[] BuildRoutedPlaybackSweep(
        ReadOnlySpan<float> monoSweep,
        int playbackChannelCount,
        AudioChannelMapping mapping) =>
        SweepPlaybackChannelRouter.RouteMonoSweepToOutputs(monoSweep, playbackChannelCount, mapping, true);

    public static string FormatRoutingLog(
        int micCaptureChannelIndex,
        int refCaptureChannelIndex,
        int excitationOutputChannelIndex,
        bool isSmaartAsio) =>
        $"inMic=IN{micCaptureChannelIndex + 1} inRef=IN{refCaptureChannelIndex + 1} " +
        $"outExc=OUT{excitationOutputChannelIndex + 1} asioMap={isSmaartAsio}";
}
