/*
 * Listens to the main mic channel for 5 seconds and keeps the highest peak and RMS dBFS seen,
 * reporting a signal if either reaches -60 dBFS. When capture is not already running it opens
 * input itself, through an ASIO duplex session or ordinary capture with retry, and stops it again
 * afterwards. A reused capture is left untouched. Every 33 ms it polls the engine's capture queue
 * and measures the latest block. Cancellation seen at the loop check ends the run normally, but
 * cancellation during a delay surfaces as an exception after teardown.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Diagnostics;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Audio;

/// <summary>
/// The levels are negative infinity when no block was ever measured; ResultLabel is "SIGNAL" or
/// "NO_SIGNAL".
/// </summary>
public sealed record MainMicRawTestResult(
    bool HasSignal,
    double MicPeakDbfs,
    double MicRmsDbfs,
    string ResultLabel);

/// <summary>
/// One-shot PRE-F1 raw main input probe — does not touch trim, gate or UI SPL.
/// </summary>
public static class MainMicRawTestRunner
{
    private const int DurationMs = 5000;
    private const double SignalAboveDbfs = -60.0;

    public static async Task<MainMicRawTestResult> RunAsync(
        IAudioEngine engine,
        IoRoutingSnapshot routing,
        int asioDriverIndex,
        bool captureAlreadyActive,
        CancellationToken cancellationToken = default)
    {
        // Negative indexes become 0 here; the upper bound is clamped per block once the real
        // channel count is known.
        var micCh = Math.Max(0, routing.MicInputChannelIndex);
        var peakHold = double.NegativeInfinity;
        var rmsHold = double.NegativeInfinity;
        var startedCapture = false;

        try
        {
            if (!captureAlreadyActive)
            {
                DiagnosticLog.MainMicRawTest(
                    $"start applyGen={routing.ApplyGeneration} micIn={micCh} reuseCapture=false");

                if (engine is AsioDuplexAudioEngine asio)
                {
                    // Falls back to 48000 Hz when routing reports no rate.
                    var sr = routing.SampleRateHz > 0 ? routing.SampleRateHz : 48000;
                    await engine.InitInputAsync(
                            asioDriverIndex,
                            sr,
                            routing.AsioDriverName,
                            AsioEndpointIds.OutputId(asioDriverIndex),
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Clearing before starting keeps samples from an earlier session out of the
                    // measurement.
                    engine.CaptureSampleQueue.Clear();
                    asio.StartDuplexIoCheckSession();
                }
                else
                {
                    // Outside ASIO the index is the selected capture endpoint's.
                    await engine.InitInputAsync(
                            asioDriverIndex,
                            routing.SampleRateHz > 0 ? routing.SampleRateHz : 48000,
                            null,
                            null,
                            cancellationToken)
                        .ConfigureAwait(false);
                    engine.CaptureSampleQueue.Clear();
                    await engine.StartCaptureWithRetryAsync(cancellationToken).ConfigureAwait(false);
                }

                // Set only after start succeeded, so a failing init skips the stop in the finally
                // block.
                startedCapture = true;
            }
            else
            {
                DiagnosticLog.MainMicRawTest(
                    $"start applyGen={routing.ApplyGeneration} micIn={micCh} reuseCapture=true");
            }

            var endAt = Environment.TickCount64 + DurationMs;
            while (Environment.TickCount64 < endAt && !cancellationToken.IsCancellationRequested)
            {
                var wf = engine.CaptureWaveFormat;
                // The format stays null until capture reports one; waiting avoids dividing by an
                // unknown channel count.
                if (wf == null)
                {
                    await Task.Delay(33, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var ch = Math.Max(1, wf.Channels);
                var q = engine.CaptureSampleQueue;
                var avail = q.AvailableSamples;
                // At least 64 frames must be queued before a block is measured.
                var minSamples = ch * 64;
                if (avail < minSamples)
                {
                    await Task.Delay(33, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Caps the block at 2048 frames and rounds down to whole frames, e.g. 2 channels
                // with 3001 samples available gives 3000.
                var maxSamples = Math.Min(avail, ch * 2048);
                maxSamples = (maxSamples / ch) * ch;
                // The rented array may be longer than requested; only the first maxSamples entries
                // are used.
                var rented = ArrayPool<float>.Shared.Rent(maxSamples);
                try
                {
                    var copied = q.TryCopyLatest(maxSamples, rented.AsSpan(0, maxSamples));
                    // A short copy skips the block; continue still returns the array but skips the
                    // 33 ms delay, so the next poll is immediate.
                    if (copied < maxSamples)
                    {
                        continue;
                    }

                    var idx = Math.Clamp(micCh, 0, ch - 1);
                    var peakAbs = InputChannelLevelHelper.ComputePeakAbs(
                        rented.AsSpan(0, maxSamples),
                        ch,
                        idx);
                    var rmsLin = InputChannelLevelHelper.ComputeRmsLinear(
                        rented.AsSpan(0, maxSamples),
                        ch,
                        idx);
                    var peak = peakAbs > 0f
                        ? InputChannelLevelHelper.LinearToDbfs(peakAbs)
                        : double.NegativeInfinity;
                    var rms = InputChannelLevelHelper.LinearToDbfs(rmsLin);

                    // Keeps the maximum across blocks, not the last value.
                    if (double.IsFinite(peak) && peak > peakHold)
                    {
                        peakHold = peak;
                    }

                    if (double.IsFinite(rms) && rms > rmsHold)
                    {
                        rmsHold = rms;
                    }
                }
                finally
                {
                    ArrayPool<float>.Shared.Return(rented);
                }

                await Task.Delay(33, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Stops only capture this call started; teardown exceptions are swallowed so they
            // neither replace the result nor hide an earlier exception.
            if (startedCapture)
            {
                try
                {
                    engine.StopCapture();
                    if (engine is AsioDuplexAudioEngine asio)
                    {
                        asio.ResetDuplexForMeasure();
                    }
                }
                catch
                {
                    // best-effort teardown
                }
            }
        }

        // Either hold at or above -60 dBFS counts as signal, e.g. peak -58 with RMS -70 is SIGNAL.
        var hasSignal = (double.IsFinite(peakHold) && peakHold >= SignalAboveDbfs)
                        || (double.IsFinite(rmsHold) && rmsHold >= SignalAboveDbfs);
        var label = hasSignal ? "SIGNAL" : "NO_SIGNAL";

        DiagnosticLog.MainMicRawTest(
            $"micPeakDbfs={Fmt(peakHold)} micRmsDbfs={Fmt(rmsHold)} result={label}");

        return new MainMicRawTestResult(hasSignal, peakHold, rmsHold, label);
    }

    private static string Fmt(double db) =>
        double.IsFinite(db) ? db.ToString("0.0", CultureInfo.InvariantCulture) : "-inf";
}
