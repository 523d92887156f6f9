/*
 * Brings raw sweep phase onto the display frequency grid and hands it to
 * PhaseDisplayHelper.BuildDisplayPhaseDegrees. When the grids already match within 0.01 Hz per
 * point, the phase is copied straight across. Otherwise it is unwrapped point to point, resampled
 * with the magnitude routine, and wrapped back before the shared display steps run.
 */
using System;
using System.Collections.Generic;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

/// <summary>
/// Canonical phase graph path: raw phase → display-frequency resample → unwrap →
/// optional compensation → smooth → UI degrees. Same resample rule as magnitude (<see cref="SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude"/>).
/// </summary>
public static class PhaseDisplayPipeline
{
    public static PhaseDisplayHelper.BuildResult BuildSweepPhaseForChart(
        IReadOnlyList<double> rawPhaseRadians,
        IReadOnlyList<double> rawFrequenciesHz,
        IReadOnlyList<double> displayFrequenciesHz,
        double delayMs,
        bool delayTrusted,
        bool unwrap,
        double smoothingHalfWidthOct,
        string phaseSource,
        bool normalizeToReference = true,
        bool? applyDelayCompensation = null,
        PhaseCompensationConvention compensationConvention = PhaseCompensationConvention.AddDelayPhase)
    {
        // Besides the helper's own checks, an empty display grid also returns the unavailable
        // result, echoing the requested delay and source.
        if (rawPhaseRadians.Count == 0 || rawPhaseRadians.Count != rawFrequenciesHz.Count || displayFrequenciesHz.Count == 0)
        {
            return new PhaseDisplayHelper.BuildResult(
                Array.Empty<double>(), false, phaseSource, false, delayMs, string.Empty, delayTrusted);
        }

        var onDisplayGrid = SamplePhaseAtDisplayFrequencies(
            rawFrequenciesHz,
            rawPhaseRadians,
            displayFrequenciesHz);

        return PhaseDisplayHelper.BuildDisplayPhaseDegrees(
            onDisplayGrid,
            displayFrequenciesHz,
            delayMs,
            delayTrusted,
            unwrap,
            smoothingHalfWidthOct,
            phaseSource,
            normalizeToReference,
            applyDelayCompensation,
            compensationConvention);
    }

    internal static double[] SamplePhaseAtDisplayFrequencies(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourcePhaseRad,
        IReadOnlyList<double> targetFreqHz)
    {
        // Same count and every frequency within 0.01 Hz means no resampling; a fresh array is
        // still returned, so the result never aliases the caller's list.
        if (sourceFreqHz.Count == targetFreqHz.Count && FrequenciesAligned(sourceFreqHz, targetFreqHz))
        {
            var copy = new double[sourcePhaseRad.Count];
            for (var i = 0; i < sourcePhaseRad.Count; i++)
                copy[i] = sourcePhaseRad[i];
            return copy;
        }

        // Grids differ: resample on log(f) with the same rule as magnitude, on continuous phase,
        // then wrap back to [-π, π].
        var resampled = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
            sourceFreqHz,
            UnwrapSequential(sourcePhaseRad),
            targetFreqHz);
        // IEEERemainder by 2π subtracts the nearest whole number of turns, so 7 rad becomes about
        // 0.72 rad and 4 rad about -2.28 rad.
        for (var i = 0; i < resampled.Length; i++)
            resampled[i] = Math.IEEERemainder(resampled[i], 2 * Math.PI);
        return resampled;
    }

    /// <summary>
    /// Removes 2π jumps by accumulating an offset. From 3.0 to -3.0 rad, the step of -6.0 rounds to
    /// -1 turn, the offset becomes +2π, and the second point reads about 3.28 rad. A non-finite
    /// step leaves the offset unchanged, and non-finite points stay non-finite.
    /// </summary>
    private static double[] UnwrapSequential(IReadOnlyList<double> phase)
    {
        var result = new double[phase.Count];
        var offset = 0.0;
        for (var i = 0; i < phase.Count; i++)
        {
            if (i > 0)
            {
                var step = phase[i] - phase[i - 1];
                if (double.IsFinite(step))
                    offset -= 2 * Math.PI * Math.Round(step / (2 * Math.PI));
            }

            result[i] = phase[i] + offset;
        }

        return result;
    }

    /// <summary>
    /// The tolerance is absolute, the same 0.01 Hz at 20 Hz as at 20 kHz.
    /// </summary>
    private static bool FrequenciesAligned(
        IReadOnlyList<double> a,
        IReadOnlyList<double> b)
    {
        if (a.Count != b.Count)
            return false;

        for (var i = 0; i < a.Count; i++)
        {
            if (Math.Abs(a[i] - b[i]) > 0.01)
                return false;
        }

        return true;
    }

}
