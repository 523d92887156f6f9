using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Phase(Delay補正後) が既に Dis-Align 済み（≈平坦）かの検出。</summary>
public static class PhaseDisplayPostAlignmentDetector
{
    /// <summary>
    /// D で作った位相補償（線形位相勾配）の期待スロープ（deg / log10 f）。
    /// φ_delay(f) = -360·f·D[s] なので
    /// d/d(log10 f) φ = -360 · (D/1000) · f · ln10。絶対値を返す。
    /// </summary>
    public static double ExpectedDelayRampSlopeDegPerLog10(double delayMs, double centerFreqHz)
    {
        // A non-positive or non-finite delay or frequency yields 0.
        if (!double.IsFinite(delayMs) || delayMs <= 0 || !double.IsFinite(centerFreqHz) || centerFreqHz <= 0)
        {
            return 0;
        }

        var dSec = delayMs / 1000.0;
        // This is the delay ramp's slope per decade, 360·D·f·ln10. Example: 1 ms at 1000 Hz gives
        // about 829°.
        return 360.0 * dSec * centerFreqHz * Math.Log(10.0);
    }

    /// <summary>
    /// D > 0 で、評価帯域の位相スロープが D から期待されるスロープに比べて十分小さい
    /// （既に Dis-Align 済み）なら true。
    /// </summary>
    public static bool IsAlreadyAlignmentFlat(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> unwrappedPhaseDeg,
        double delayMs,
        PhaseDelayCompensationSignResolver.EvaluationBand band,
        double slopeRatioThreshold = 0.12,
        int minBandPoints = 12)
    {
        if (!double.IsFinite(delayMs) || delayMs <= 1e-6 || band.HighHz <= band.LowHz)
        {
            return false;
        }

        var inBand = 0;
        for (var i = 0; i < unwrappedPhaseDeg.Count && i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            var p = unwrappedPhaseDeg[i];
            if (double.IsFinite(f) && double.IsFinite(p) && f >= band.LowHz && f <= band.HighHz)
            {
                inBand++;
            }
        }

        // Too few finite in-band points, fewer than 12 by default, give no verdict.
        if (inBand < minBandPoints)
        {
            return false;
        }

        var slope = PhaseDelayCompensationSignResolver.EstimateBandSlopeDegPerDecade(
            freqHz,
            unwrappedPhaseDeg,
            band.LowHz,
            band.HighHz);
        if (!double.IsFinite(slope))
        {
            return false;
        }

        // This is the geometric centre of the band; for example, 100-1000 Hz gives about 316 Hz.
        var geomCenterHz = Math.Sqrt(band.LowHz * band.HighHz);
        var expected = ExpectedDelayRampSlopeDegPerLog10(delayMs, geomCenterHz);
        // An expected ramp under 1° is too small to compare against, so no flat verdict is given.
        if (Math.Abs(expected) < 1.0)
        {
            return false;
        }

        // With the default of 0.12, the band counts as flat when its slope is under 12% of the
        // expected ramp, for example under about 99° when 829° is expected.
        return Math.Abs(slope) < Math.Abs(expected) * slopeRatioThreshold;
    }

    /// <summary>
    /// The part of delayMs still in the sweep phase. A phase already alignment-flat against the
    /// base delay in the evaluation band, as the TF phase chart checks, has the base removed, so
    /// only the rest of delayMs is left; otherwise all of it is. The phase tools remove this part.
    /// </summary>
    public static double DelayLeftInSweepPhaseMs(
        SweepMeasurementResult sweep,
        double delayMs,
        double baseDelayMs,
        PhaseRegionBounds? region)
    {
        var unwrapped = PhaseDelayCompensationSignResolver.UnwrapPhaseDegreesForEvaluation(
            sweep.FrequenciesHz,
            sweep.PhaseRadians.Select(r => PhaseDisplayNormalizer.WrapTo180Degrees(r * (180.0 / Math.PI))).ToArray());
        var band = PhaseDelayCompensationSignResolver.ResolveEvaluationBandFromMeasurement(sweep, region);
        return IsAlreadyAlignmentFlat(sweep.FrequenciesHz, unwrapped, baseDelayMs, band)
            ? delayMs - baseDelayMs
            : delayMs;
    }
}
