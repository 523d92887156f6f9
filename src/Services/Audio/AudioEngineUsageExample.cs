/*
 * Shows two ways to drive an IAudioEngine. The capture run subscribes a handler, initializes
 * input, starts capture with retry and lets it run for 300 ms; it then unsubscribes and stops even
 * if setup fails or is cancelled. The playback warm-up initializes output and starts playback.
 * When a playback format is reported, it queues one silent buffer, waits 50 ms and stops playback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Audio;

/// <summary>
/// Usage patterns for <see cref="IAudioEngine"/> (ASIO / WDM / WASAPI).
/// </summary>
public static class AudioEngineUsageExample
{
    public static async Task RunCaptureDemoAsync(IAudioEngine engine, CancellationToken cancellationToken = default)
    {
        void OnData(object? _, AudioBufferEventArgs e)
        {
            // The buffer is only touched when it exists and holds at least one sample, so a null
            // or empty event is ignored.
            if (e.InterleavedFloat != null && e.FloatSampleCount > 0)
            {
                _ = e.InterleavedFloat.AsSpan(0, e.FloatSampleCount).Length;
            }
        }

        engine.CaptureDataAvailable += OnData;
        try
        {
            await engine.InitInputAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            await engine.StartCaptureWithRetryAsync(cancellationToken).ConfigureAwait(false);
            await Task.Delay(300, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The handler is removed before stopping so no further data events reach it during or
            // after shutdown.
            engine.CaptureDataAvailable -= OnData;
            engine.StopCapture();
        }
    }

    public static async Task RunPlaybackWarmupAsync(IAudioEngine engine, CancellationToken cancellationToken = default)
    {
        await engine.InitOutputAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        engine.StartPlayback();

        WaveFormat? format = engine.PlaybackWaveFormat;
        if (format is null)
            return;

        int channels = format.BlockAlign;
        // Buffer size is 256 times the format's BlockAlign, capped at 4096 bytes; for a BlockAlign
        // of 8 that gives 2048 zero bytes.
        byte[] silence = new byte[Math.Min(4096, channels * 256)];
        engine.EnqueuePlayback(silence);

        await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        engine.StopPlayback();
    }
}
