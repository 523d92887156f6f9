/*
 * Reads one channel of the engine's capture stream every 100 ms for a set window. It collects a
 * per-tick RMS level in dBFS, a running peak, and up to three seconds of raw samples for that
 * channel. CaptureChannelAsync runs the timed loop and skips the opening ticks while the tone
 * settles. TryReadChannelSnapshot copies the newest interleaved block from the capture queue into
 * a pooled buffer, then pulls out the target channel and measures it. With no capture format, the
 * empty result comes back.
 */
using System.Buffers;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

internal static class IoTestCenterCaptureHelper
{
    public static async Task<ChannelCaptureResult> CaptureChannelAsync(
        IAudioEngine engine,
        int channelIndex,
        double captureSeconds,
        CancellationToken cancellationToken)
    {
        var wf = engine.CaptureWaveFormat;
        if (wf is null)
            return ChannelCaptureResult.Empty;

        int ch = Math.Max(1, wf.Channels);
        // An out-of-range index is clamped rather than rejected, so channel 5 on a stereo stream
        // reads channel 1.
        int targetCh = Math.Clamp(channelIndex, 0, ch - 1);
        var rmsSamples = new List<double>();
        var waveform = new List<float>();
        float peakAbs = 0f;
        double peakDbFs = double.NegativeInfinity;

        // Each tick is 100 ms, so 2.0 seconds gives 20 ticks, and there is always at least one.
        int tickCount = Math.Max(1, (int)Math.Ceiling(captureSeconds * 10.0));
        int ignoreTicks = Math.Max(0, (int)Math.Ceiling(IoTestCenterChannelTestSpec.ToneSettleSeconds / 0.1));

        for (int tick = 0; tick < tickCount; tick++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);

            if (tick < ignoreTicks)
                continue;

            // A tick without enough fresh data is skipped, not treated as a failure.
            if (!TryReadChannelSnapshot(engine, targetCh, ch, out float latestPeak, out double rmsDbFs, out float[] frameSamples))
                continue;

            if (latestPeak > peakAbs)
            {
                peakAbs = latestPeak;
                peakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(latestPeak);
            }

            // Silent blocks report negative infinity and are left out of the RMS list.
            if (double.IsFinite(rmsDbFs))
                rmsSamples.Add(rmsDbFs);

            foreach (var sample in frameSamples)
            {
                // Caps the waveform at SampleRate × 3 samples, three seconds of a single channel.
                if (waveform.Count >= wf.SampleRate * 3)
                    break;

                waveform.Add(sample);
            }
        }

        return new ChannelCaptureResult(rmsSamples, waveform, wf.SampleRate, peakDbFs, peakAbs);
    }

    private static bool TryReadChannelSnapshot(
        IAudioEngine engine,
        int targetChannel,
        int channels,
        out float peakAbs,
        out double rmsDbFs,
        out float[] frameSamples)
    {
        peakAbs = 0f;
        rmsDbFs = double.NegativeInfinity;
        frameSamples = Array.Empty<float>();

        var wf = engine.CaptureWaveFormat;
        if (wf is null)
            return false;

        var queue = engine.CaptureSampleQueue;
        int available = queue.AvailableSamples;
        // A usable snapshot needs at least 256 whole frames.
        int minSamples = channels * 256;
        if (available < minSamples)
            return false;

        // Takes at most 2048 frames, rounded down to whole frames so the interleaved index stays
        // aligned. For example, stereo with 1001 samples available copies 1000 samples, which is
        // 500 frames.
        int copyLen = Math.Min(available, channels * 2048);
        copyLen = (copyLen / channels) * channels;
        if (copyLen < minSamples)
            return false;

        // The rented array may be longer than copyLen, and only its first copyLen slots are used.
        float[] rented = ArrayPool<float>.Shared.Rent(copyLen);
        try
        {
            int got = queue.TryCopyLatest(copyLen, rented.AsSpan(0, copyLen));
            // A partial copy counts as no snapshot.
            if (got < copyLen)
                return false;

            int frames = copyLen / channels;
            frameSamples = new float[frames];
            double sumSq = 0.0;

            for (int i = 0; i < frames; i++)
            {
                float sample = rented[i * channels + targetChannel];
                frameSamples[i] = sample;
                sumSq += sample * sample;

                float abs = Math.Abs(sample);
                if (abs > peakAbs)
                    peakAbs = abs;
            }

            if (frames > 0)
            {
                double rms = Math.Sqrt(sumSq / frames);
                // The floor keeps near-zero RMS from being converted to dB.
                if (rms > 1e-12)
                    rmsDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs((float)rms);
            }

            return frames > 0;
        }
        finally
        {
            ArrayPool<float>.Shared.Return(rented);
        }
    }

    internal sealed record ChannelCaptureResult(
        IReadOnlyList<double> RmsSamples,
        IReadOnlyList<float> Waveform,
        int SampleRate,
        double PeakDbFs,
        float PeakAbs)
    {
        public static ChannelCaptureResult Empty { get; } = new(
            Array.Empty<double>(),
            Array.Empty<float>(),
            0,
            double.NegativeInfinity,
            0f);
    }
}
