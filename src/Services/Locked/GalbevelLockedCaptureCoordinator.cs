/*
 * Sizes and waits for a capture buffer so a sweep recording is long enough before capture stops.
 * ComputeRequiredInterleavedFloats turns a sweep length into a target float count, and
 * WaitForMinimumInterleavedFloatsAsync polls a caller-supplied counter until that target is
 * reached or a deadline passes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MineLix.Services.Locked;

/// <summary>
/// Avoid stopping capture while playback is still running the log sweep (second pass loses the mic stream).
/// </summary>
public static class GalbevelLockedCaptureCoordinator
{
    public static int ComputeRequiredInterleavedFloats(double sweepDurationSeconds, int captureSampleRateHz, int channels, double headroomSeconds = 0.30)
    {
        if (sweepDurationSeconds <= 0 || captureSampleRateHz < 1 || channels < 1)
        {
            return 0;
        }

        // Headroom is added in frames before multiplying by channels. For example, 2 s at 48000 Hz
        // with 0.30 s headroom gives about 110400 frames, so 2 channels need about 220800 floats,
        // rounded up.
        var frames = sweepDurationSeconds * captureSampleRateHz + headroomSeconds * captureSampleRateHz;
        return (int)Math.Ceiling(frames * channels);
    }

    public static async Task<bool> WaitForMinimumInterleavedFloatsAsync(
        Func<int> getBufferedInterleavedFloatCount,
        int requiredInterleavedFloats,
        int timeoutMilliseconds,
        CancellationToken cancellationToken = default)
    {
        if (requiredInterleavedFloats <= 0)
        {
            return true;
        }

        // The timeout is floored at 200 ms. A counter that throws counts as not yet ready, and one
        // last check runs after the deadline.
        var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(200, timeoutMilliseconds));
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (getBufferedInterleavedFloatCount() >= requiredInterleavedFloats)
                {
                    return true;
                }
            }
            catch
            {
                // continue
            }

            await Task.Delay(12, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            return getBufferedInterleavedFloatCount() >= requiredInterleavedFloats;
        }
        catch
        {
            return false;
        }
    }
}
