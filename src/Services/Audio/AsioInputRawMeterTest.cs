/*
 * Runs a timed probe on raw ASIO input to find which channels carry signal. It initializes
 * capture, clears the engine's capture queue and starts capture. Then, roughly every 33 ms, it
 * copies the newest whole frames and keeps the highest per-channel peak in dBFS. Capture is
 * stopped and the duplex engine reset in a finally block. The held peaks are then logged and
 * turned into a result listing channels at or above the threshold.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Audio;

/// <summary>
/// ActiveChannelIndices are zero-based. The Summary text shows them one-based as "IN n".
/// </summary>
public sealed record AsioInputRawMeterTestResult(
    bool AnySignalDetected,
    IReadOnlyList<int> ActiveChannelIndices,
    string Summary);

public static class AsioInputRawMeterTestRunner
{
    private const int DefaultDurationMs = 5000;
    /// <summary>
    /// A channel counts as active when its held peak is at least this level. For example, -59.2
    /// counts and -60.1 does not.
    /// </summary>
    private const double SignalAboveDbfs = -60.0;

    public static async Task<AsioInputRawMeterTestResult> RunAsync(
        AsioDuplexAudioEngine engine,
        string driverName,
        int driverIndex,
        int sampleRateHz = 48_000,
        int durationMs = DefaultDurationMs,
        CancellationToken cancellationToken = default)
    {
        Diagnostics.DiagnosticLog.AsioRawTest(
            $"begin driver={driverName} durationMs={durationMs}");

        // Peaks are tracked for at most 32 channels. Starting at negative infinity means a channel
        // that never produced a finite peak shows as "-inf".
        var peakHold = new double[32];
        Array.Fill(peakHold, double.NegativeInfinity);
        int channels = Math.Max(1, engine.CaptureChannelCount);

        try
        {
            await engine.InitInputAsync(
                driverIndex,
                sampleRateHz,
                driverName,
                AsioEndpointIds.OutputId(driverIndex),
                cancellationToken).ConfigureAwait(false);

            // The count is read again after initialization, because the driver only reports its
            // real input count once it is set up.
            channels = Math.Max(1, engine.CaptureChannelCount);
            // Clearing before start keeps samples left over from earlier use out of the
            // measurement.
            engine.CaptureSampleQueue.Clear();
            await engine.StartCaptureWithRetryAsync(cancellationToken).ConfigureAwait(false);

            long endAt = Environment.TickCount64 + durationMs;
            while (Environment.TickCount64 < endAt && !cancellationToken.IsCancellationRequested)
            {
                var queue = engine.CaptureSampleQueue;
                int available = queue.AvailableSamples;
                // Waits until at least 64 frames are buffered so a peak is never taken over only a
                // few samples.
                if (available >= channels * 64)
                {
                    int window = Math.Min(available, channels * 2048);
                    // Rounds down to whole frames so that channel offsets stay aligned. For
                    // example, with 3 channels and 1000 samples available, the window becomes 999
                    // samples, which is 333 frames.
                    window = (window / channels) * channels;
                    var rent = ArrayPool<float>.Shared.Rent(window);
                    try
                    {
                        int copied = queue.TryCopyLatest(window, rent.AsSpan(0, window));
                        // A short copy is skipped. Peaks are only taken from a full window of the
                        // newest samples.
                        if (copied >= window)
                        {
                            int chMax = Math.Min(32, channels);
                            for (int ch = 0; ch < chMax; ch++)
                            {
                                double peak = InputChannelLevelHelper.LinearToDbfs(
                                    InputChannelLevelHelper.ComputePeakAbs(
                                        rent.AsSpan(0, window),
                                        channels,
                                        ch));
                                // Silence from LinearToDbfs can be non-finite and is ignored.
                                // Otherwise the peak is only ever raised, never lowered.
                                if (double.IsFinite(peak) && peak > peakHold[ch])
                                    peakHold[ch] = peak;
                            }
                        }
                    }
                    finally
                    {
                        ArrayPool<float>.Shared.Return(rent);
                    }
                }

                // If cancellation arrives during this delay, it throws, which skips the summary.
                // The finally block still tears capture down.
                await Task.Delay(33, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Teardown errors are swallowed here, so the result below still gets built from the
            // peaks collected so far.
            try
            {
                engine.StopCapture();
                engine.ResetDuplexForMeasure();
            }
            catch
            {
                // Probe must not fail the UI if teardown hits a transient ASIO error.
            }
        }

        var activeChannels = new List<int>();
        var sb = new StringBuilder();
        for (int i = 0; i < 32; i++)
        {
            double peak = peakHold[i];
            string label = double.IsFinite(peak)
                ? peak.ToString("0.0", CultureInfo.InvariantCulture)
                : "-inf";
            // Channels beyond what the driver reports are logged as "n/a" rather than as a level.
            if (i < channels)
                sb.Append($" ch{i}={label}");
            else
                sb.Append($" ch{i}=n/a");

            if (i < channels && double.IsFinite(peak) && peak >= SignalAboveDbfs)
                activeChannels.Add(i);
        }

        Diagnostics.DiagnosticLog.AsioRawTest($"peaks{sb}");

        bool any = activeChannels.Count > 0;
        string summary;
        if (any)
        {
            // Shifts each zero-based index to a one-based input label for display.
            string list = string.Join(", ", activeChannels.Select(i => $"IN {i + 1}"));
            summary = $"ASIO input raw signal detected on channels: {list}";
        }
        else
        {
            summary = "ASIO input raw capture is silent";
        }

        Diagnostics.DiagnosticLog.AsioRawTest($"result={summary}");
        return new AsioInputRawMeterTestResult(any, activeChannels, summary);
    }
}
