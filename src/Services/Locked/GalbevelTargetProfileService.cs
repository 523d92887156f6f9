/*
 * Supplies the auto-EQ target curve and solver scaling by combining a profile (Reference, Music or
 * Vocal) with a speaker model preset. GetTargetDbOnMeasuredGrid picks the base curve on the
 * caller's frequency grid: from the locked reference provider for Reference, and from the fixed
 * anchor tables for Music and Vocal. It then adds the speaker's offset, which is a sum of
 * log-frequency bumps and high shelves evaluated per grid point; DefaultGalbevel adds nothing.
 * GetSolverGainScales multiplies per-profile and per-speaker factors into two clamped scales. The
 * class holds no per-instance state, and its single instance is created lazily.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Locked;

/// <summary>
/// Reached only through Instance, since the constructor is private.
/// </summary>
public sealed class GalbevelTargetProfileService
{
    public static GalbevelTargetProfileService Instance => Lazy.Value;

    private GalbevelTargetProfileService()
    {
    }

    /// <summary>
    /// Any mode other than the two Galbevel auto-EQ modes falls back to the Reference profile.
    /// </summary>
    public static GalbevelAutoEqProfile ProfileFromAnalysisMode(MeasurementAnalysisMode mode) =>
        mode switch
        {
            MeasurementAnalysisMode.GalbevelMusicAutoEq => GalbevelAutoEqProfile.Music,
            MeasurementAnalysisMode.GalbevelVocalAutoEq => GalbevelAutoEqProfile.Vocal,
            _ => GalbevelAutoEqProfile.Reference
        };

    /// <summary>
    /// An empty grid returns an empty array. For DefaultGalbevel, the array returned is the same
    /// one the base-curve call produced.
    /// </summary>
    public double[] GetTargetDbOnMeasuredGrid(
        IReadOnlyList<double> measureFreqHz,
        GalbevelAutoEqProfile profile,
        GalbevelSpeakerModelPreset speaker)
    {
        if (measureFreqHz.Count == 0)
        {
            return Array.Empty<double>();
        }

        // Any profile outside the three named ones falls back to the reference target.
        double[] raw = profile switch
        {
            GalbevelAutoEqProfile.Reference => GalbevelLockedReferenceProvider.Instance.GetHiddenTargetDb(measureFreqHz),
            GalbevelAutoEqProfile.Music => VocalTargetCurveBuilder.InterpolateAnchorsOntoGrid(measureFreqHz, MusicAnchors),
            GalbevelAutoEqProfile.Vocal => VocalTargetCurveBuilder.InterpolateAnchorsOntoGrid(measureFreqHz, VocalAnchors),
            _ => GalbevelLockedReferenceProvider.Instance.GetHiddenTargetDb(measureFreqHz)
        };

        return ApplySpeakerOffset(measureFreqHz, speaker, raw);
    }

    /// <summary>
    /// Both scales start at 1 and are multiplied by each factor. For example, Vocal with Sub50
    /// gives gain 0.92 × 0.95 = 0.874 and boost 1.06.
    /// </summary>
    public (double SolverGainScale, double BoostScale) GetSolverGainScales(
        GalbevelAutoEqProfile profile,
        GalbevelSpeakerModelPreset speaker)
    {
        double gain = 1.0;
        double boost = 1.0;

        if (profile == GalbevelAutoEqProfile.Vocal)
        {
            gain *= 0.92;
        }
        else if (profile == GalbevelAutoEqProfile.Music)
        {
            gain *= 1.02;
        }

        switch (speaker)
        {
            case GalbevelSpeakerModelPreset.Sub50:
                gain *= 0.95;
                boost *= 1.06;
                break;
            case GalbevelSpeakerModelPreset.F12Monitor:
                gain *= 0.95;
                break;
            case GalbevelSpeakerModelPreset.VF3:
                gain *= 0.98;
                boost *= 1.02;
                break;
            case GalbevelSpeakerModelPreset.VF5:
            case GalbevelSpeakerModelPreset.VF4Pro:
                gain *= 0.99;
                break;
            default:
                break;
        }

        // Gain is held to 0.75–1.15 and boost to 0.90–1.25, whatever the combination.
        gain = Math.Clamp(gain, 0.75, 1.15);
        boost = Math.Clamp(boost, 0.90, 1.25);
        return (gain, boost);
    }

    public double[] ApplySpeakerModelToTarget(
        IReadOnlyList<double> freq,
        double[] baseDb,
        GalbevelSpeakerModelPreset speaker) =>
        ApplySpeakerOffset(freq, speaker, baseDb);

    /// <summary>
    /// DefaultGalbevel returns the input array itself, so the caller's array and the result are the
    /// same object. Other presets build a new array. freq must hold at least baseDb.Length entries.
    /// </summary>
    private static double[] ApplySpeakerOffset(
        IReadOnlyList<double> freq,
        GalbevelSpeakerModelPreset speaker,
        double[] baseDb)
    {
        if (speaker == GalbevelSpeakerModelPreset.DefaultGalbevel)
        {
            return baseDb;
        }

        int n = baseDb.Length;
        double[] o = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Reads freq by the target's index, so the two must line up point for point.
            o[i] = baseDb[i] + OffsetAtHz(freq[i], speaker);
        }

        return o;
    }

    private static double OffsetAtHz(double f, GalbevelSpeakerModelPreset s)
    {
        const double edge = 1e-6;
        // Zero, negative or near-zero frequencies get no offset, which keeps the log maths below
        // finite.
        if (f < edge)
        {
            return 0;
        }

        // Offsets are in dB. F12Monitor negates its shelf to cut the top end, and Sub50 lifts
        // around 55 Hz while dipping around 280 Hz.
        return s switch
        {
            GalbevelSpeakerModelPreset.DefaultGalbevel => 0,
            GalbevelSpeakerModelPreset.VF5 => ShelfAboveHz(f, 8500, 0.32),
            GalbevelSpeakerModelPreset.VF4Pro => ShelfAboveHz(f, 7800, 0.26),
            GalbevelSpeakerModelPreset.VF3 =>
                BumpHz(f, 3200, 0.35, 0.55) + ShelfAboveHz(f, 9000, 0.15),
            GalbevelSpeakerModelPreset.F12Monitor => -ShelfAboveHz(f, 6500, 0.22),
            GalbevelSpeakerModelPreset.Sub50 =>
                BumpHz(f, 55, 1.0, 0.65) - BumpHz(f, 280, 0.45, 0.35),
            _ => 0
        };
    }

    /// <summary>
    /// A Gaussian in log10 frequency that peaks at ampDb on centerHz, with width d = widthOct ×
    /// 0.35 decades; the 1e-9 keeps a zero width from dividing by zero. For Sub50's 55 Hz bump, d =
    /// 0.35, so at about 123 Hz u = 1 and the lift is 0.65 × e^-1 ≈ 0.24 dB.
    /// </summary>
    private static double BumpHz(double f, double centerHz, double widthOct, double ampDb)
    {
        double lf = Math.Log10(Math.Max(f, 1e-6));
        double lc = Math.Log10(Math.Max(centerHz, 1e-6));
        double d = widthOct * 0.35;
        double u = (lf - lc) / (d + 1e-9);
        return ampDb * Math.Exp(-u * u);
    }

    /// <summary>
    /// Zero at or below the knee, then rising linearly with octaves above it and reaching the full
    /// ampDb three octaves up. For VF5 at 20 kHz, log2(20000/8500) ≈ 1.23, giving 0.32 × 0.41 ≈
    /// 0.13 dB.
    /// </summary>
    private static double ShelfAboveHz(double f, double kneeHz, double ampDb)
    {
        if (f <= kneeHz)
        {
            return 0;
        }

        double x = Math.Log2(f / kneeHz);
        return ampDb * Math.Clamp(x / 3.0, 0, 1);
    }

    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe creation, so concurrent first calls to Instance share
    /// one object.
    /// </summary>
    private static readonly Lazy<GalbevelTargetProfileService> Lazy =
        new(() => new GalbevelTargetProfileService());

    /// <summary>
    /// Pairs of Hz and dB, ascending from 20 Hz to 20 kHz with 1 kHz at 0 dB; the Vocal table below
    /// uses the same frequencies.
    /// </summary>
    private static readonly (double Hz, double Db)[] MusicAnchors =
    {
        (20, 0.05), (63, 1.05), (125, 1.55), (250, 1.15), (500, 0.50), (1000, 0.0),
        (2000, 0.48), (4000, 0.72), (8000, 0.58), (12000, 1.08), (16000, 0.92), (20000, 0.58)
    };

    private static readonly (double Hz, double Db)[] VocalAnchors =
    {
        (20, -0.35), (63, 0.15), (125, 0.75), (250, 0.55), (500, 0.38), (1000, 0.0),
        (2000, 0.58), (4000, 0.82), (8000, 0.42), (12000, 0.85), (16000, 0.65), (20000, 0.42)
    };
}
