/*
 * Rates a FIR's pre-ringing risk by the share of impulse energy that falls before the
 * largest-magnitude tap, with stricter limits when that tap sits early in the array. An optional
 * plan can raise a Low result to Warning for narrow, strong corrections.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Detects how much FIR impulse energy occurs before the main tap (pre-ringing risk).
/// </summary>
public static class FirPreRingingGuard
{
    public enum PreRingingRiskLevel
    {
        Low,
        Warning,
        High,
    }

    private const double WarningPreEnergyRatio = 0.045;
    private const double HighPreEnergyRatio = 0.12;
    private const double NarrowBandHighHz = 900;

    public static PreRingingRiskLevel Evaluate(IReadOnlyList<double> coefficients, double sampleRateHz, MineLix.Models.PhaseZeroFirPlan? plan = null)
    {
        // Fewer than 8 taps or a non-positive sample rate returns Low; any non-finite tap returns
        // High at once.
        if (coefficients.Count < 8 || sampleRateHz <= 0)
        {
            return PreRingingRiskLevel.Low;
        }

        var peakIndex = 0;
        var peakAbs = 0.0;
        var totalEnergy = 0.0;
        for (var i = 0; i < coefficients.Count; i++)
        {
            var value = coefficients[i];
            if (!double.IsFinite(value))
            {
                return PreRingingRiskLevel.High;
            }

            var energy = value * value;
            totalEnergy += energy;
            var abs = Math.Abs(value);
            // Strict > keeps the first tap when several share the peak magnitude.
            if (abs > peakAbs)
            {
                peakAbs = abs;
                peakIndex = i;
            }
        }

        if (totalEnergy <= 1e-18 || peakAbs <= 1e-12)
        {
            return PreRingingRiskLevel.Low;
        }

        var preEnergy = 0.0;
        for (var i = 0; i < peakIndex; i++)
        {
            preEnergy += coefficients[i] * coefficients[i];
        }

        var ratio = preEnergy / totalEnergy;
        var peakNormalized = peakIndex / (double)Math.Max(1, coefficients.Count - 1);
        // True when the peak lies in the first 35% of the array; e.g. peak 300 of 1024 taps gives
        // about 0.29. That alone means Warning and lowers the High bar to a 0.063 energy ratio.
        var peakNearCenter = peakNormalized < 0.35;

        var level = PreRingingRiskLevel.Low;
        if (ratio >= HighPreEnergyRatio || (peakNearCenter && ratio >= 0.063))
        {
            level = PreRingingRiskLevel.High;
        }
        else if (ratio >= WarningPreEnergyRatio || peakNearCenter)
        {
            level = PreRingingRiskLevel.Warning;
        }

        if (plan is not null && level != PreRingingRiskLevel.High)
        {
            var regionWidth = plan.RegionHighHz - plan.RegionLowHz;
            var narrowTight = regionWidth > 0 && regionWidth < NarrowBandHighHz;
            // The pattern reads as boost above 4 dB or cut below -4 dB, and a null MagnitudeSafety
            // fails it. This branch can only raise Low to Warning.
            var highStrength = plan.CorrectionStrengthUsed >= 0.85 && plan.MagnitudeSafety is { MaxBoostDbInRegion: > 4 } or { MaxCutDbInRegion: < -4 };
            if (narrowTight && highStrength && ratio >= 0.036)
            {
                level = PreRingingRiskLevel.Warning;
            }
        }

        return level;
    }
}
