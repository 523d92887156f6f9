/*
 * Rotates phase by the delay term sign × 360 × f × seconds, in degrees or radians, for a single
 * value, over a list, or in place in a caller's array. ApplyDelayCompensationDegrees is the list
 * form. ResolveBestConvention runs it once for each of the two conventions through
 * EstimateAnchorBandSlopeScore and keeps the one whose compensated phase scores lower in an anchor
 * band. The overloads without a convention use AddDelayPhase, and non-finite inputs pass through
 * unrotated rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Analysis;

/// <summary>
/// Delay-based phase rotation: φ<c>_delay</c>(f) = signConvention × 360 × f × (Δt / 1000).
/// </summary>
public static class PhaseDelayCompensationHelper
{
    public const int SignAdd = 1;

    public static double DelayMsToSeconds(double delayMs) => delayMs / 1000.0;

    public static double CompensationDegreesAtFrequency(double frequencyHz, double delayMs, PhaseCompensationConvention convention)
    {
        if (!double.IsFinite(frequencyHz) || !double.IsFinite(delayMs))
            return 0.0;

        // The convention's integer value is the sign multiplier; with a multiplier of 1, 1000 Hz
        // and 1 ms give 1 × 360 × 1000 × 0.001 = 360°, a full turn.
        return (int)convention * 360.0 * frequencyHz * DelayMsToSeconds(delayMs);
    }

    public static DelayCompensationResult ApplyDelayCompensationDegrees(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> rawPhaseDeg,
        double delayMs,
        PhaseCompensationConvention convention)
    {
        // An empty frequency list, a length mismatch or a non-finite delay returns an unrotated
        // copy of the raw phase flagged as not compensated, so callers should check
        // IsDelayCompensated.
        if (freqHz.Count == 0 || rawPhaseDeg.Count != freqHz.Count || !double.IsFinite(delayMs))
        {
            return new DelayCompensationResult(
                rawPhaseDeg.Count == 0 ? Array.Empty<double>() : rawPhaseDeg.ToArray(),
                IsDelayCompensated: false,
                ConventionUsed: convention);
        }

        var output = new double[rawPhaseDeg.Count];
        for (int i = 0; i < output.Length; i++)
        {
            double raw = rawPhaseDeg[i];
            // Samples with a non-finite phase or frequency are copied unrotated.
            if (!double.IsFinite(raw) || !double.IsFinite(freqHz[i]))
            {
                output[i] = raw;
                continue;
            }

            output[i] = raw + CompensationDegreesAtFrequency(freqHz[i], delayMs, convention);
        }

        return new DelayCompensationResult(output, IsDelayCompensated: true, ConventionUsed: convention);
    }

    /// <summary>
    /// Picks convention with lower phase slope RMS in an anchor band after compensation.
    /// </summary>
    public static PhaseCompensationConvention ResolveBestConvention(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> rawPhaseDeg,
        double delayMs,
        double anchorLowHz,
        double anchorHighHz)
    {
        double scoreAdd = EstimateAnchorBandSlopeScore(
            freqHz,
            rawPhaseDeg,
            delayMs,
            PhaseCompensationConvention.AddDelayPhase,
            anchorLowHz,
            anchorHighHz);
        double scoreSub = EstimateAnchorBandSlopeScore(
            freqHz,
            rawPhaseDeg,
            delayMs,
            PhaseCompensationConvention.SubtractDelayPhase,
            anchorLowHz,
            anchorHighHz);

        // Ties go to AddDelayPhase, including the case where both scores are infinite because the
        // anchor band holds fewer than two usable points.
        return scoreAdd <= scoreSub
            ? PhaseCompensationConvention.AddDelayPhase
            : PhaseCompensationConvention.SubtractDelayPhase;
    }

    public static double ApplyRadians(double phaseRadians, double frequencyHz, double delayMs)
        => ApplyRadians(phaseRadians, frequencyHz, delayMs, PhaseCompensationConvention.AddDelayPhase);

    public static double ApplyRadians(double phaseRadians, double frequencyHz, double delayMs, PhaseCompensationConvention convention)
    {
        if (!double.IsFinite(phaseRadians) || !double.IsFinite(frequencyHz) || !double.IsFinite(delayMs))
            return phaseRadians;

        // The rotation is computed in degrees and then converted, so both unit forms share one
        // formula.
        double deltaRad = CompensationDegreesAtFrequency(frequencyHz, delayMs, convention) * (Math.PI / 180.0);
        return phaseRadians + deltaRad;
    }

    public static double ApplyDegrees(double phaseDegrees, double frequencyHz, double delayMs)
        => ApplyDegrees(phaseDegrees, frequencyHz, delayMs, PhaseCompensationConvention.AddDelayPhase);

    public static double ApplyDegrees(double phaseDegrees, double frequencyHz, double delayMs, PhaseCompensationConvention convention)
    {
        if (!double.IsFinite(phaseDegrees) || !double.IsFinite(frequencyHz) || !double.IsFinite(delayMs))
            return phaseDegrees;

        return phaseDegrees + CompensationDegreesAtFrequency(frequencyHz, delayMs, convention);
    }

    public static void ApplyInPlaceRadians(double[] phaseRadians, IReadOnlyList<double> frequenciesHz, double delayMs)
        => ApplyInPlaceRadians(phaseRadians, frequenciesHz, delayMs, PhaseCompensationConvention.AddDelayPhase);

    public static void ApplyInPlaceRadians(double[] phaseRadians, IReadOnlyList<double> frequenciesHz, double delayMs, PhaseCompensationConvention convention)
    {
        // A length mismatch or a non-finite delay leaves the caller's array untouched; otherwise
        // every element is overwritten.
        if (phaseRadians.Length != frequenciesHz.Count || !double.IsFinite(delayMs))
            return;

        for (int i = 0; i < phaseRadians.Length; i++)
            phaseRadians[i] = ApplyRadians(phaseRadians[i], frequenciesHz[i], delayMs, convention);
    }

    /// <summary>
    /// Scores one convention by compensating the whole trace, fitting phase against log10 frequency
    /// inside the inclusive anchor band, and adding the RMS residual to ten times the absolute
    /// slope in degrees per decade. A leftover tilt is therefore penalised even when the points lie
    /// on a line: 2° RMS with a slope of 3° per decade scores 2 + 30 = 32.
    /// </summary>
    internal static double EstimateAnchorBandSlopeScore(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> rawPhaseDeg,
        double delayMs,
        PhaseCompensationConvention convention,
        double anchorLowHz,
        double anchorHighHz)
    {
        var compensated = ApplyDelayCompensationDegrees(freqHz, rawPhaseDeg, delayMs, convention).PhaseDegrees;
        var x = new List<double>();
        var y = new List<double>();
        for (int i = 0; i < compensated.Length; i++)
        {
            double f = freqHz[i];
            double p = compensated[i];
            if (!double.IsFinite(f) || !double.IsFinite(p) || f < anchorLowHz || f > anchorHighHz)
                continue;
            x.Add(Math.Log10(f));
            y.Add(p);
        }

        // Two points are enough here, unlike the three required by the diagnostic's trend
        // estimate; a band whose frequencies are all equal also scores infinity through the zero
        // denominator.
        if (x.Count < 2)
            return double.PositiveInfinity;

        double xMean = x.Average();
        double yMean = y.Average();
        double denom = 0, num = 0;
        for (int i = 0; i < x.Count; i++)
        {
            double dx = x[i] - xMean;
            num += dx * (y[i] - yMean);
            denom += dx * dx;
        }

        if (denom <= 0)
            return double.PositiveInfinity;

        double slope = num / denom;
        double intercept = yMean - slope * xMean;
        double sse = 0;
        for (int i = 0; i < x.Count; i++)
        {
            double residual = y[i] - (intercept + slope * x[i]);
            sse += residual * residual;
        }

        return Math.Sqrt(sse / x.Count) + Math.Abs(slope) * 10.0;
    }

    /// <summary>
    /// PhaseDegrees is always an array separate from the caller's input list, so changing it does
    /// not touch the raw phase.
    /// </summary>
    public sealed record DelayCompensationResult(
        double[] PhaseDegrees,
        bool IsDelayCompensated,
        PhaseCompensationConvention ConventionUsed);
}
