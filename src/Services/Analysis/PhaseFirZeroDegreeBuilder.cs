/*
 * Turns plain frequency and phase arrays into a synthetic sweep measurement and hands it to
 * PhaseZeroFirPlanBuilder.TryBuild. The resulting plan is then reshaped into either a phase
 * preview or a set of FIR coefficients. TryPreview always plans at 1024 taps and 48 kHz. TryBuild
 * takes the tap count, sample rate and smoothing width from the export options. Both entry points
 * report failure through their result objects rather than by throwing.
 */
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class PhaseFirZeroDegreeBuilder
{
    /// <summary>
    /// On failure every array is empty, every RMS figure is NaN and Success is false. On success
    /// Message summarises the before and after phase RMS.
    /// </summary>
    public sealed record PreviewResult(
        double[] FrequenciesHz,
        double[] CurrentPhaseDegrees,
        double[] PredictedPhaseDegrees,
        double PhaseRmsBeforeDeg,
        double PhaseRmsAfterDeg,
        double ImprovementRmsDeg,
        bool Success,
        string Message);

    public static PreviewResult FromPlan(PhaseZeroFirPlan plan)
    {
        return new PreviewResult(
            plan.FrequenciesHz,
            plan.OriginalPhaseDegrees,
            plan.PredictedPhaseDegrees,
            plan.PhaseRmsBeforeDeg,
            plan.PhaseRmsAfterDeg,
            plan.ImprovementRmsDeg,
            true,
            $"Phase RMS {plan.PhaseRmsBeforeDeg:0.0}° → {plan.PhaseRmsAfterDeg:0.0}° (Δ {plan.ImprovementRmsDeg:0.0}°)");
    }

    /// <summary>
    /// The tap count and rate are fixed here (1024 taps, 48 000 Hz), so the preview describes that
    /// plan and not the exported one. Unlike TryBuild, it forwards displayFrequenciesHz to the plan
    /// builder.
    /// </summary>
    public static PreviewResult TryPreview(
        IReadOnlyList<double> displayFrequenciesHz,
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        PhaseRegionBounds region,
        double delayCompensationMs,
        double smoothingHalfWidthOct = 1.0 / 12.0)
    {
        var syntheticResult = BuildSyntheticResult(frequenciesHz, phaseRadians);
        if (!PhaseZeroFirPlanBuilder.TryBuild(
                syntheticResult,
                region.LowHz,
                region.HighHz,
                1024,
                48_000,
                delayCompensationMs,
                true,
                "Legacy",
                0,
                displayFrequenciesHz,
                null,
                true,
                smoothingHalfWidthOct,
                out var plan,
                out var error))
        {
            return Fail(error);
        }

        return FromPlan(plan);
    }

    public static PhaseFirCorrectionBuilder.BuildResult TryBuild(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> magnitudeDb,
        PhaseRegionBounds region,
        double delayCompensationMs,
        PhaseFirExportOptions options)
    {
        var syntheticResult = BuildSyntheticResult(frequenciesHz, phaseRadians);
        if (!PhaseZeroFirPlanBuilder.TryBuild(
                syntheticResult,
                region.LowHz,
                region.HighHz,
                options.TapCount,
                options.SampleRateHz,
                delayCompensationMs,
                true,
                "Legacy",
                0,
                null,
                null,
                true,
                options.SmoothingHalfWidthOct,
                out var plan,
                out var error))
        {
            // A failed plan yields an empty coefficient array, the builder's error text and a
            // false success flag.
            return new PhaseFirCorrectionBuilder.BuildResult([], error, false);
        }

        return new PhaseFirCorrectionBuilder.BuildResult(
            plan.FirCoefficients,
            $"FIR built · {plan.Taps} taps @ {plan.SampleRateHz:0} Hz",
            true);
    }

    /// <summary>
    /// Latency is the full filter length and group delay is half of it. For example, 1024 taps at
    /// 48 000 Hz give about 21.33 ms latency and 10.67 ms group delay. A non-positive tap count or
    /// rate returns (0, 0).
    /// </summary>
    public static (double LatencyMs, double GroupDelayMs) EstimateLatency(int taps, double sampleRateHz)
    {
        if (sampleRateHz <= 0 || taps <= 0)
            return (0, 0);
        var latencyMs = taps / sampleRateHz * 1000.0;
        var groupDelayMs = taps / 2.0 / sampleRateHz * 1000.0;
        return (latencyMs, groupDelayMs);
    }

    /// <summary>
    /// The inputs are copied into new arrays. Magnitude and coherence are zero-filled to the
    /// frequency count, the impulse responses are a unit impulse and every delay is zero. This
    /// leaves the plan builder only the phase to act on. The sample rate is fixed at 48 000 Hz.
    /// </summary>
    private static SweepMeasurementResult BuildSyntheticResult(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseRadians)
    {
        return new SweepMeasurementResult
        {
            FrequenciesHz = frequenciesHz.ToArray(),
            PhaseRadians = phaseRadians.ToArray(),
            MagnitudeDb = new double[frequenciesHz.Count],
            MagnitudeCoherenceGamma2 = new double[frequenciesHz.Count],
            SampleRate = 48_000,
            AlignmentCorrelation = 1,
            ImpulseResponse = [1.0, 0],
            GatedImpulseResponse = [1.0, 0],
            TotalMeasuredDelayMs = 0,
            CorrelationAlignmentDelayMsInteger = 0,
            CorrelationAlignmentDelayMsRefined = 0,
            IrPeakTimeMsInWindow = 0,
            AlignmentDelaySamplesRefined = 0,
            DeconvolutionFftSize = 4096,
            CorrelationSearchMaxDelaySamples = 2048
        };
    }

    private static PreviewResult Fail(string message) => new(
        [],
        [],
        [],
        double.NaN,
        double.NaN,
        double.NaN,
        false,
        message);
}
