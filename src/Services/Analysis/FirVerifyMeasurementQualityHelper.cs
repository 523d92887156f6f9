/*
 * Turns a sweep result into the quality flags used to choose a delay tolerance, with fixed flag
 * sets for a failed sweep and for a low-correlation reading.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Builds verify measurement quality flags from sweep results (CONF-1.2).</summary>
public static class FirVerifyMeasurementQualityHelper
{
    /// <summary>
    /// Linear RMS below this counts as no usable signal.
    /// </summary>
    public const double MinUsableRmsLinear = 1e-6;

    public static FirVerifyMeasurementQuality FromSweep(
        MineLix.Models.SweepMeasurementResult? result,
        bool refLevelOk,
        bool gateSuspected)
    {
        // A missing result is treated as missing both signals.
        if (result is null)
        {
            return new FirVerifyMeasurementQuality
            {
                NoRef = true,
                NoMic = true
            };
        }

        var clipping = PhaseRegionTrustValidator.IsClipDetected(result);
        // The reference counts as missing if the caller reports a bad level or its RMS is too
        // small.
        var noRef = !refLevelOk || result.RefRmsLinear < MinUsableRmsLinear;
        var noMic = result.MicRmsLinear < MinUsableRmsLinear;

        return new FirVerifyMeasurementQuality
        {
            ClippingSuspected = clipping,
            GateSuspected = gateSuspected,
            NoRef = noRef,
            NoMic = noMic,
            AlignmentCorrelation = result.AlignmentCorrelation
        };
    }

    /// <summary>
    /// Marking both signals missing stops quality from relaxing the delay tolerance.
    /// </summary>
    public static FirVerifyMeasurementQuality FromSweepFailure()
    {
        return new FirVerifyMeasurementQuality
        {
            NoRef = true,
            NoMic = true,
            GateSuspected = false,
            ClippingSuspected = false
        };
    }

    /// <summary>
    /// These flags grant the relaxed delay tolerance.
    /// </summary>
    public static FirVerifyMeasurementQuality FromLowCorrelationFiniteDelay(double correlation)
    {
        return new FirVerifyMeasurementQuality
        {
            GateSuspected = true,
            AlignmentCorrelation = correlation,
            NoRef = false,
            NoMic = false
        };
    }
}
