/*
 * Keeps a playback engine's queue topped up with generator noise on a background task. StartLoop
 * first stops any previous loop, then installs a fresh cancellation source under the lock and
 * starts a task that polls the engine's queued-byte count, generating and enqueuing one chunk
 * whenever that count is at or below a low watermark. Stop takes the shared source and task out
 * under the same lock, cancels, waits briefly and disposes the source; Dispose just calls Stop.
 * IsRunning is cleared both by Stop and by the task's own exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using MineLix.Services.Audio;

namespace MineLix.Services.Audio
{
    /// <summary>
    /// Keeps a playback slot filled with generator noise so measurement does not stop when the mix slot underruns.
    /// Call <see cref="StartLoop"/> after the playback slot has begun; call <see cref="Stop"/> before the slot ends.
    /// </summary>
    /// <remarks>
    /// Regenerates chunks on a background task while <see cref="IAudioEngine.PlaybackQueuedBytes"/> stays at or below
    /// a low watermark — avoids pre-buffering a multi‑minute Infinite pink signal in RAM.
    /// </remarks>
    public sealed class PinkNoisePlaybackLoopHost : IDisposable
    {
        /// <summary>
        /// Guards _cts, _loopTask and IsRunning, which StartLoop, Stop and the exiting loop task
        /// all touch from different threads.
        /// </summary>
        private readonly object _gate = new();
        private CancellationTokenSource? _cts;
        private Task? _loopTask;

        public bool IsRunning { get; private set; }

        /// <param name="chunkGenerator">Returns interleaved mix frames for one fill pass.</param>
        public void StartLoop(
            IAudioEngine engine,
            WaveFormat waveFormat,
            Func<int, float[]> chunkGenerator,
            int chunkFrames = 48_000,
            int lowWatermarkMs = 1400,
            int pollDelayMs = 25)
        {
            ArgumentNullException.ThrowIfNull(engine);
            ArgumentNullException.ThrowIfNull(waveFormat);
            ArgumentNullException.ThrowIfNull(chunkGenerator);
            if (chunkFrames < 1)
                throw new ArgumentOutOfRangeException(nameof(chunkFrames));

            // Stopping first leaves at most one loop per host: a second StartLoop cancels and
            // replaces the running one.
            Stop();

            var cts = new CancellationTokenSource();
            lock (_gate)
            {
                _cts = cts;
                IsRunning = true;
            }

            var token = cts.Token;
            var rate = Math.Max(1, waveFormat.AverageBytesPerSecond);
            // Watermark in bytes, with lowWatermarkMs floored at 100; e.g. 48 kHz stereo 32-bit
            // float is 384000 bytes/s, so the default 1400 ms gives 384000 * 1400 / 1000 = 537600
            // bytes.
            var lowWatermarkBytes = (long)rate * Math.Max(100, lowWatermarkMs) / 1000L;

            _loopTask = Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        long queued;
                        try
                        {
                            queued = engine.PlaybackQueuedBytes;
                        }
                        catch
                        {
                            // If reading the queue depth throws, the loop ends quietly and the
                            // finally block still clears IsRunning.
                            return;
                        }

                        if (queued <= lowWatermarkBytes)
                        {
                            var mix = chunkGenerator(chunkFrames);
                            // An empty chunk from the generator is taken as the end of the signal
                            // and ends the loop.
                            if (mix.Length == 0)
                                break;

                            var bytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(mix, waveFormat, out _);
                            try
                            {
                                // An InvalidOperationException from enqueueing is swallowed, so
                                // the loop keeps polling instead of ending.
                                engine.EnqueuePlayback(bytes);
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }

                        // The delay is floored at 15 ms and observes the token, so a cancel during
                        // the wait leaves through the OperationCanceledException handler.
                        await Task.Delay(Math.Max(15, pollDelayMs), token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Shutdown.
                }
                finally
                {
                    lock (_gate)
                    {
                        IsRunning = false;
                    }
                }
            }, token);
        }

        public void Stop()
        {
            CancellationTokenSource? cts;
            Task? task;
            lock (_gate)
            {
                cts = _cts;
                task = _loopTask;
                _cts = null;
                _loopTask = null;
                IsRunning = false;
            }

            if (cts == null)
                return;

            try
            {
                cts.Cancel();
            }
            catch
            {
                // ignore
            }

            try
            {
                // Waits at most 750 ms for the task to see the cancel; if it has not finished by
                // then, Stop carries on and disposes the source anyway.
                task?.Wait(750);
            }
            catch
            {
                // ignore
            }

            cts.Dispose();
        }

        public void Dispose() => Stop();
    }
}
