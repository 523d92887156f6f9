/*
 * Turns capture metrics into a text hint for an UnstableNoise result, without changing any result.
 * IsNearCompletionWithGoodLevel checks for at least 14/15 of the required time, pink noise, no
 * clipping and RMS within (-52, -12] dBFS. DescribeHint returns the first matching hint in a fixed
 * order.
 */
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Pure helpers for UnstableNoise diagnostics (no solver effects).</summary>
public static class AutoEqNoiseStabilityDiagnostic
{
    /// <summary>
    /// For example, 15 s required means 14 s averaged counts as near completion.
    /// </summary>
    public const double NearCompletionFraction = 14.0 / 15.0;

    public static bool IsNearCompletionWithGoodLevel(AutoEqMeasurementCaptureMetrics metrics) =>
        metrics.RequiredAverageSeconds > 0
        && metrics.AverageSeconds + 1e-6 >= metrics.RequiredAverageSeconds * NearCompletionFraction
        && metrics.PinkNoiseDetected
        && !metrics.ClippingDetected
        && double.IsFinite(metrics.RmsDbFs)
        && metrics.RmsDbFs > -52.0
        && metrics.RmsDbFs <= -12.0;

    public static string DescribeHint(AutoEqMeasurementCaptureMetrics metrics)
    {
        // Fewer than 8 frames always returns this hint first, before any time or level check.
        if (metrics.FrameCount < 8)
        {
            return "Stability: too few accepted frames.";
        }

        if (metrics.NoiseStabilityScore < 1e-6 && metrics.FrameCount < 4)
        {
            return "Stability: too few accepted frames.";
        }

        if (IsNearCompletionWithGoodLevel(metrics))
        {
            return "Stability: level fluctuated near completion.";
        }

        // More than 1 s short, for example 13.5 s of 15 s, is reported as dropouts.
        if (metrics.AverageSeconds + 1.0 < metrics.RequiredAverageSeconds)
        {
            return "Stability: dropouts detected during capture.";
        }

        return "Stability: spectrum changed too much between frames.";
    }
}
