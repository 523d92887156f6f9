/*
 * Checks run in a fixed priority order and the first failing one decides the reason. For example,
 * clipping is reported even if pink noise was also missing. A null result means every check
 * passed.
 */
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Maps finished capture metrics to a user-facing fail reason.</summary>
public static class AutoEqMeasurementFailReasonResolver
{
    public static AutoEqMeasurementFailReason? Resolve(AutoEqMeasurementCaptureMetrics metrics)
    {
        if (metrics.ClippingDetected || metrics.MicBand == LiveSignalBand.Clip)
        {
            return AutoEqMeasurementFailReason.Clipping;
        }

        if (!metrics.PinkNoiseDetected || !metrics.HasAcceptedFrames)
        {
            return AutoEqMeasurementFailReason.NoPinkNoiseDetected;
        }

        // A NaN or infinite RMS counts as too low, the same as any level under -52 dBFS.
        if (!double.IsFinite(metrics.RmsDbFs) || metrics.RmsDbFs < -52d)
        {
            return AutoEqMeasurementFailReason.MicTooLow;
        }

        // The 1e-6 tolerance lets an average that matches the requirement up to rounding pass,
        // e.g. 14.9999999 against 15.
        if (metrics.AverageSeconds + 1e-6 < metrics.RequiredAverageSeconds)
        {
            return AutoEqMeasurementFailReason.AverageTooShort;
        }

        // Even with enough averaging time, fewer than 8 frames is reported as the same
        // short-average failure.
        if (metrics.FrameCount < 8)
        {
            return AutoEqMeasurementFailReason.AverageTooShort;
        }

        // Scores under 50 fail, with the same 1e-6 rounding tolerance.
        if (metrics.NoiseStabilityScore + 1e-6 < 50d)
        {
            return AutoEqMeasurementFailReason.UnstableNoise;
        }

        // At least 32 finite magnitude bins are required. NaN and infinite bins are skipped by the
        // count.
        if (CountFinite(metrics.MagnitudeDb) < 32)
        {
            return AutoEqMeasurementFailReason.NoValidSpectrum;
        }

        return null;
    }

    private static int CountFinite(IReadOnlyList<double> values)
    {
        var n = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (double.IsFinite(values[i]))
            {
                n++;
            }
        }

        return n;
    }
}
