/*
 * Judges whether a delay compensation flattened the measured phase by fitting a straight line to
 * phase against log10 frequency inside a band, then comparing the RMS residual about that line
 * before and after compensation. CompareInBand runs EstimateLinearTrendRms on both unwrapped
 * traces and turns the two figures into a SlopeReport. FormatStatusLines then merges that report's
 * summary with an optional sign message and a filter note into one status string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Analysis;

/// <summary>
/// Measured phase slope diagnostics for delay compensation validation.
/// </summary>
public static class PhaseDelayCompensationDiagnostic
{
    public const string NoImprovementWarning = "Delay compensation did not improve phase slope — check routing/sign/filter.";
    public const string FilterPhaseRemainsMessage = "Filter phase remains; delay slope removed.";

    public static SlopeReport CompareInBand(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> rawUnwrappedDeg,
        IReadOnlyList<double> compensatedUnwrappedDeg,
        double bandLowHz,
        double bandHighHz)
    {
        double rawSlope = EstimateLinearTrendRms(freqHz, rawUnwrappedDeg, bandLowHz, bandHighHz);
        double compSlope = EstimateLinearTrendRms(freqHz, compensatedUnwrappedDeg, bandLowHz, bandHighHz);
        // EstimateLinearTrendRms signals fewer than three in-band points, or a band where every
        // frequency is equal, with positive infinity, so this branch reports no result instead of
        // comparing infinities.
        if (!double.IsFinite(rawSlope) || !double.IsFinite(compSlope))
        {
            return new SlopeReport(rawSlope, compSlope, double.NaN, false,
                "Phase slope diagnostic unavailable (insufficient band data).");
        }

        // Compensation counts as improved only when the residual drops by more than 5%: raw 20°
        // and compensated 18° gives 18 < 19, so it is improved, with (20 − 18) / 20 × 100 = 10%
        // improvement.
        bool improved = compSlope < rawSlope * 0.95;
        // A near-zero raw figure would make the ratio blow up, so the percentage is forced to 0
        // there, and the clamp keeps the formatted number within ±999.
        double improvement = rawSlope > 1e-6 ? Math.Clamp((rawSlope - compSlope) / rawSlope * 100.0, -999, 999) : 0.0;
        string summary = improved
            ? $"Phase slope RMS: {rawSlope:0.0}° → {compSlope:0.0}° ({improvement:0}% improvement)."
            : NoImprovementWarning;

        return new SlopeReport(rawSlope, compSlope, improvement, improved, summary);
    }

    public static string FormatStatusLines(SlopeReport? report, string? signDiagnostic, bool filterDetected)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(signDiagnostic))
            lines.Add(signDiagnostic);
        if (report is not null && !string.IsNullOrWhiteSpace(report.Summary))
            lines.Add(report.Summary);
        if (filterDetected)
            lines.Add(FilterPhaseRemainsMessage);
        // Parts appear in the order sign, summary, filter note; with none of them the result is an
        // empty string.
        return string.Join(" · ", lines);
    }

    internal static double EstimateLinearTrendRms(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> phaseDeg,
        double bandLowHz,
        double bandHighHz)
    {
        var x = new List<double>();
        var y = new List<double>();
        for (int i = 0; i < phaseDeg.Count && i < freqHz.Count; i++)
        {
            double f = freqHz[i];
            double p = phaseDeg[i];
            // Samples with non-finite values or outside the inclusive band are dropped, and only
            // indices present in both lists are read.
            if (!double.IsFinite(f) || !double.IsFinite(p) || f < bandLowHz || f > bandHighHz)
                continue;
            x.Add(Math.Log10(f));
            y.Add(p);
        }

        if (x.Count < 3)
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

        // The RMS of residuals about the least-squares line in phase versus log10 frequency, so a
        // trace that is exactly straight on that axis scores zero.
        return Math.Sqrt(sse / x.Count);
    }

    public sealed record SlopeReport(
        double RawSlopeRmsDeg,
        double CompensatedSlopeRmsDeg,
        double ImprovementPercent,
        bool Improved,
        string Summary);
}
