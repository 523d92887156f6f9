/*
 * Measures one channel of interleaved float audio as RMS or absolute peak, converts linear levels
 * to dBFS and maps dBFS onto a 0 to 1 meter scale. Invalid channel arguments return 0 instead of
 * throwing.
 */
using System;

namespace MineLix.Services.Audio;

/// <summary>
/// Per-channel input metering. Must measure only the requested interleaved lane.
/// </summary>
public static class InputChannelLevelHelper
{
    public static double ComputeRmsLinear(ReadOnlySpan<float> interleaved, int channels, int channelIndex)
    {
        if (channels < 1 || (uint)channelIndex >= (uint)channels)
            return 0;
        // A trailing partial frame is ignored: 7 samples over 2 channels give 3 frames.
        var frames = interleaved.Length / channels;
        if (frames < 1)
            return 0;
        double acc = 0;
        for (var f = 0; f < frames; f++)
        {
            var s = interleaved[f * channels + channelIndex];
            acc += s * s;
        }

        return Math.Sqrt(acc / frames);
    }

    public static float ComputePeakAbs(ReadOnlySpan<float> interleaved, int channels, int channelIndex)
    {
        if (channels < 1 || (uint)channelIndex >= (uint)channels)
            return 0;
        var frames = interleaved.Length / channels;
        float peak = 0;
        for (var f = 0; f < frames; f++)
        {
            var a = Math.Abs(interleaved[f * channels + channelIndex]);
            if (a > peak)
                peak = a;
        }

        return peak;
    }

    public static double LinearToDbfs(double linear)
    {
        // Zero, negative, tiny or non-finite levels map to negative infinity.
        if (linear <= 1e-15 || !double.IsFinite(linear))
            return double.NegativeInfinity;
        return 20.0 * Math.Log10(linear);
    }

    public static double NormalizeDbfsMeter(double dbfs, double floorDb = -72.0)
    {
        if (!double.IsFinite(dbfs) || dbfs <= floorDb)
            return 0;
        // With the default -72 dB floor, -36 dBFS gives 0.5; values above 0 dBFS clamp to 1.
        return Math.Clamp((dbfs - floorDb) / (0 - floorDb), 0, 1);
    }
}
