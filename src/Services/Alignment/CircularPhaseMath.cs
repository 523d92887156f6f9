/*
 * Works with phase angles in degrees as points on a circle, so differences never jump by 360°.
 * Differences pass through sin, cos and atan2, and delay and polarity shifts are rewrapped through
 * PhaseDisplayNormalizer. LocalSlopeDegPerDecade builds on ShortestDifferenceDegrees to estimate
 * the phase slope at one sample from its two neighbours.
 */
using System;
using System.Collections.Generic;
using MineLix.Services.Analysis;

namespace MineLix.Services.Alignment;

/// <summary>Circular phase difference utilities (deg → rad → atan2 → deg).</summary>
public static class CircularPhaseMath
{
    public static double DegreesToRadians(double deg) => deg * (Math.PI / 180.0);

    public static double RadiansToDegrees(double rad) => rad * (180.0 / Math.PI);

    /// <summary>Shortest circular Δ(phaseB − phaseA) in (−180°, 180°].</summary>
    public static double ShortestDifferenceDegrees(double phaseADeg, double phaseBDeg)
    {
        // Non-finite input gives NaN, so callers can skip the bad sample.
        if (!double.IsFinite(phaseADeg) || !double.IsFinite(phaseBDeg))
            return double.NaN;
        var rad = DegreesToRadians(phaseBDeg - phaseADeg);
        // atan2 of the sine and cosine folds any raw difference onto the circle: A = 170°, B =
        // −170° gives a raw −340°, which comes back as 20°.
        return RadiansToDegrees(Math.Atan2(Math.Sin(rad), Math.Cos(rad)));
    }

    public static double AbsoluteShortestDifferenceDegrees(double phaseADeg, double phaseBDeg)
    {
        var d = ShortestDifferenceDegrees(phaseADeg, phaseBDeg);
        return double.IsFinite(d) ? Math.Abs(d) : double.NaN;
    }

    public static double WrapTo180(double deg) =>
        PhaseDisplayNormalizer.WrapTo180Degrees(deg);

    public static double ApplyDelayDegrees(
        double phaseDeg,
        double frequencyHz,
        double delayMs,
        PhaseCompensationConvention convention)
    {
        // Unlike the difference helpers, bad input returns the phase unchanged instead of NaN.
        if (!double.IsFinite(phaseDeg) || !double.IsFinite(frequencyHz) || !double.IsFinite(delayMs))
            return phaseDeg;
        // The sign and size of the shift come from the convention passed in; the sum is then
        // rewrapped.
        var inc = PhaseDelayCompensationHelper.CompensationDegreesAtFrequency(frequencyHz, delayMs, convention);
        return WrapTo180(phaseDeg + inc);
    }

    public static double ApplyPolarityInvert(double phaseDeg) =>
        WrapTo180(phaseDeg + 180.0);

    /// <summary>Central circular phase difference per decade around the given sample.</summary>
    public static double LocalSlopeDegPerDecade(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> phaseDeg,
        int index)
    {
        // The first and last samples lack a neighbour on one side, so they give NaN; the sample at
        // index itself is never read.
        if (index <= 0 || index >= freqHz.Count - 1)
            return double.NaN;
        var f0 = freqHz[index - 1];
        var f1 = freqHz[index + 1];
        var p0 = phaseDeg[index - 1];
        var p1 = phaseDeg[index + 1];
        if (!double.IsFinite(f0) || !double.IsFinite(f1) || f0 <= 0 || f1 <= 0
            || !double.IsFinite(p0) || !double.IsFinite(p1))
            return double.NaN;
        // Example: f0 = 100 Hz, f1 = 1000 Hz is 1 decade, and p0 = 10°, p1 = −80° gives −90° per
        // decade; near-equal frequencies are rejected to avoid dividing by about zero.
        var decades = Math.Log10(f1 / f0);
        if (Math.Abs(decades) < 1e-9)
            return double.NaN;
        return ShortestDifferenceDegrees(p0, p1) / decades;
    }
}
