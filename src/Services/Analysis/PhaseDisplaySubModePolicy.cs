/*
 * Decides whether a phase measurement should be shown in SUB (subwoofer) mode and supplies the
 * frequency bands that the phase display uses. Analyze builds a Context either from a selected
 * region that already sits low, or from a magnitude curve whose 40–100 Hz level stands well above
 * its upper bands and whose estimated low-pass corner is not above 150 Hz. The resulting Context
 * then drives MaskOutsideValidBand, the reference-band resolvers and the SUB header log, so it
 * must be produced before any of them is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

/// <summary>
/// SUB-mode display policy for Phase diagnostics (40–90 Hz reference, 30–120 Hz valid band).
/// </summary>
public static class PhaseDisplaySubModePolicy
{
    /// <summary>
    /// In SUB mode the reference band is 40–90 Hz, and phase is kept only from 30–120 Hz.
    /// </summary>
    public const double RefBandLowHz = 40.0;
    public const double RefBandHighHz = 90.0;
    public const double ValidBandLowHz = 30.0;
    public const double ValidBandHighHz = 120.0;
    public const double SubPassbandDropThresholdDb = 8.0;
    public const double SubLpfCornerMaxHz = 150.0;
    public const int MinCoherentBinsInRefBand = 3;
    public const string OutsideSubBandDiagnostic = "Phase unavailable outside SUB band";

    /// <summary>
    /// Non-SUB results use NotSub, with all band fields zero; the SUB band values are read only
    /// when IsSubMode is true.
    /// </summary>
    public sealed record Context(
        bool IsSubMode,
        double RefLowHz,
        double RefHighHz,
        double ValidLowHz,
        double ValidHighHz,
        double? LpfCornerHz)
    {
        public static Context NotSub { get; } = new(
            false,
            0.0,
            0.0,
            0.0,
            0.0,
            null);
    }

    /// <summary>
    /// Returns NotSub unless either the selected region or the magnitude curve points to a
    /// subwoofer.
    /// </summary>
    public static Context Analyze(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        PhaseRegionBounds? selectedRegion)
    {
        // A valid region reaching no higher than 140 Hz and starting at or below 90 Hz forces SUB
        // mode without checking the curve shape; the corner estimate still validates the arrays
        // itself.
        if (selectedRegion is { IsValid: true } region
            && region.HighHz <= ValidBandHighHz + 20.0
            && region.LowHz <= RefBandHighHz)
        {
            return CreateSubContext(EstimateSubLpfCornerHz(frequenciesHz, magnitudeDb));
        }

        if (magnitudeDb is not { Count: > 0 } || magnitudeDb.Count != frequenciesHz.Count)
        {
            return Context.NotSub;
        }

        if (!LooksLikeSubPassband(frequenciesHz, magnitudeDb))
        {
            return Context.NotSub;
        }

        var lpfCorner = EstimateSubLpfCornerHz(frequenciesHz, magnitudeDb);
        // A null corner does not match this pattern, so a curve with no detectable roll-off stays
        // SUB; a corner of 180 Hz returns NotSub.
        if (lpfCorner is > SubLpfCornerMaxHz)
        {
            return Context.NotSub;
        }

        return CreateSubContext(lpfCorner);
    }

    /// <summary>
    /// Returns a new array in every case, with bins outside the valid band set to NaN so the
    /// display leaves them out.
    /// </summary>
    public static double[] MaskOutsideValidBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        Context subMode,
        bool logSkipped = true)
    {
        if (!subMode.IsSubMode || phaseDegrees.Count == 0)
        {
            return phaseDegrees.ToArray();
        }

        var values = phaseDegrees.ToArray();
        var skippedHighFreq = false;
        for (var i = 0; i < values.Length && i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            // A bin whose own frequency is non-finite is masked as well.
            if (!double.IsFinite(f) || f < subMode.ValidLowHz || f > subMode.ValidHighHz)
            {
                // The log flag is set only when a real value is discarded, not when the bin was
                // already NaN.
                if (double.IsFinite(values[i]))
                {
                    skippedHighFreq = true;
                }

                values[i] = double.NaN;
            }
        }

        if (skippedHighFreq && logSkipped)
        {
            ZenveTecDiag.Log("[PhaseDisplay] skippedHighFreqPhase=true reason=outside_sub_band");
        }

        return values;
    }

    /// <summary>
    /// Outside SUB mode the reference band is fixed at 700–1300 Hz.
    /// </summary>
    internal static (double LowHz, double HighHz) ResolveReferenceBand(Context subMode)
    {
        if (!subMode.IsSubMode)
        {
            return (700.0, 1300.0);
        }

        return (subMode.RefLowHz, subMode.RefHighHz);
    }

    /// <summary>
    /// The fallback widens the SUB reference to the whole 30–120 Hz valid band, which gives more
    /// bins when 40–90 Hz is too sparse.
    /// </summary>
    internal static (double LowHz, double HighHz) ResolveReferenceBandFallback(Context subMode)
    {
        if (!subMode.IsSubMode)
        {
            return (700.0, 1300.0);
        }

        return (subMode.ValidLowHz, subMode.ValidHighHz);
    }

    internal static void LogSubModeHeader(Context subMode)
    {
        if (!subMode.IsSubMode)
        {
            return;
        }

        ZenveTecDiag.Log(FormattableString.Invariant(
            $"[PhaseDisplay] mode=SUB refBand={subMode.RefLowHz:0}-{subMode.RefHighHz:0}Hz validBand={subMode.ValidLowHz:0}-{subMode.ValidHighHz:0}Hz"));
    }

    private static Context CreateSubContext(double? lpfCornerHz)
    {
        return new Context(
            IsSubMode: true,
            RefLowHz: RefBandLowHz,
            RefHighHz: RefBandHighHz,
            ValidLowHz: ValidBandLowHz,
            ValidHighHz: ValidBandHighHz,
            LpfCornerHz: lpfCornerHz);
    }

    private static bool LooksLikeSubPassband(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        // Non-finite averages are treated as missing bands: a missing mid band rejects SUB
        // outright, and a missing upper band defers to the 2–8 kHz check.
        var mid = DspFilterShapeDetector.AverageInBand(frequenciesHz, magnitudeDb, RefBandLowHz, 100.0);
        var upper = DspFilterShapeDetector.AverageInBand(frequenciesHz, magnitudeDb, 300.0, 800.0);
        var hpf = DspFilterShapeDetector.AverageInBand(frequenciesHz, magnitudeDb, 2000.0, 8000.0);
        if (!double.IsFinite(mid))
        {
            return false;
        }

        // For example, mid 90 dB against upper 84 dB is only a 6 dB drop, so the 2–8 kHz band
        // decides: at 80 dB it gives 10 dB, and the curve counts as SUB.
        if (double.IsFinite(upper) && mid - upper >= SubPassbandDropThresholdDb)
        {
            return true;
        }

        return double.IsFinite(hpf) && mid - hpf >= SubPassbandDropThresholdDb;
    }

    /// <summary>
    /// Finds the loudest finite bin between 35 and 110 Hz, then returns the first bin in list order
    /// within 80–250 Hz that is at least 6 dB below it, or null.
    /// </summary>
    private static double? EstimateSubLpfCornerHz(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        if (magnitudeDb is not { Count: > 0 } || magnitudeDb.Count != frequenciesHz.Count)
        {
            return null;
        }

        var peakDb = double.NegativeInfinity;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            var db = magnitudeDb[i];
            if (!double.IsFinite(f) || !double.IsFinite(db) || f < 35.0 || f > 110.0)
            {
                continue;
            }

            if (db > peakDb)
            {
                peakDb = db;
            }
        }

        if (!double.IsFinite(peakDb))
        {
            return null;
        }

        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            var db = magnitudeDb[i];
            if (!double.IsFinite(f) || !double.IsFinite(db) || f < 80.0 || f > 250.0)
            {
                continue;
            }

            // For example, a 95 dB peak at 60 Hz and 88 dB at 130 Hz gives a 7 dB drop, so 130 Hz
            // is returned.
            if (peakDb - db >= 6.0)
            {
                return f;
            }
        }

        return null;
    }
}
