/*
 * Grades an FIR filter's magnitude response for export as Safe, Lab or Dangerous. Analyze computes
 * the response of the export tap layout and derives region and fullband statistics from it. It
 * takes the Identity-parity verdict and most threshold checks from FirIdentityMagnitudeComparator,
 * adding a warning string for each check that trips. OfficialSafe equals the parity pass unless a
 * response magnitude is non-finite, and LabOnly is always its opposite. ResolveBadge and
 * FormatOfficialBlockReason only read a finished report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Beta analys: Safe / Lab / Dangerous för FIR-magnitud i vald region.
/// </summary>
public static class FirMagnitudeSafetyAnalyzer
{
    /// <summary>
    /// Region limits are compared against the comparator's deviation from the flat Identity
    /// reference, not against absolute magnitudes. Exceeding one adds a warning but does not by
    /// itself change OfficialSafe.
    /// </summary>
    public const double OfficialMaxBoostRegionDb = 3.0;
    public const double OfficialMaxCutRegionDb = -3.0;
    public const double OfficialMaxRippleRegionDb = 6.0;
    /// <summary>
    /// Compared against the comparator's maximum absolute fullband deviation, so a large cut trips
    /// it as well as a boost.
    /// </summary>
    public const double OfficialMaxBoostFullbandDb = 6.0;
    /// <summary>
    /// Unlike the region checks, this limit is applied to the absolute minimum of this analyzer's
    /// own fullband magnitudes.
    /// </summary>
    public const double OfficialMaxCutFullbandDb = -12.0;
    public const double OfficialMinHfDb = -12.0;
    /// <summary>
    /// Only used to label the treble-bypass warning; whether bypass is lost is decided by the
    /// comparator.
    /// </summary>
    public const double OfficialTrebleBypassLowHz = 2000.0;
    public const double OfficialTrebleBypassMinDb = -3.0;

    public const double LabDangerousMaxBoostDb = 18.0;
    public const double LabDangerousMaxCutDb = -36.0;
    public const double DeepNotchThresholdDb = -18.0;

    public static FirMagnitudeSafetyReport Analyze(
        double[] firCoefficients,
        double sampleRateHz,
        double regionLowHz,
        double regionHighHz)
    {
        // The response is computed on the tap layout prepared for export, while the parity
        // comparison below is given the raw coefficients.
        var layout = FirDalvevoTapLayout.ForDalvevoExport(firCoefficients);
        var response = FirFrequencyResponse.Compute(layout, sampleRateHz, 256);
        var freqs = response.FrequenciesHz;
        var mags = response.MagnitudeDb;
        var phases = response.PhaseDegrees;

        var regionMags = CollectInBand(freqs, mags, regionLowHz, regionHighHz);
        // The upper edge is 18 kHz or 49% of the sample rate, whichever is lower. For example,
        // 48000 Hz gives 18000 Hz, but 32000 Hz gives 15680 Hz, which keeps the band below
        // Nyquist.
        var fullbandMags = CollectInBand(freqs, mags, 20.0, Math.Min(18000.0, sampleRateHz * 0.49));
        var hfMags = CollectInBand(freqs, mags, 8000.0, Math.Min(18000.0, sampleRateHz * 0.49));

        // If no finite bin falls in the region, every region statistic becomes NaN instead of
        // Average/Max/Min throwing on an empty list. Ripple is max minus min, e.g. +2.5 and -1.0
        // give 3.5 dB.
        double avg = regionMags.Count > 0 ? regionMags.Average() : double.NaN;
        double maxB = regionMags.Count > 0 ? regionMags.Max() : double.NaN;
        double minC = regionMags.Count > 0 ? regionMags.Min() : double.NaN;
        double ripple = regionMags.Count > 0 ? maxB - minC : double.NaN;
        double maxBoostFullband = fullbandMags.Count > 0 ? fullbandMags.Max() : double.NaN;
        double minCutFullband = fullbandMags.Count > 0 ? fullbandMags.Min() : double.NaN;

        var parity = FirIdentityMagnitudeComparator.Compare(
            firCoefficients,
            sampleRateHz,
            regionLowHz,
            regionHighHz);
        bool hasDeepNotch = parity.HasDeepNotch;
        bool hfRollOff = parity.HasHighFrequencyRollOff;
        // Warnings are appended in a fixed order, and FormatOfficialBlockReason shows only the
        // first four, so reordering these checks changes what the user sees.
        var warnings = new List<string>();
        bool officialParity = parity.IdentityParityPass;

        if (!parity.IdentityParityPass)
        {
            warnings.Add("IDENTITY_PARITY_FAIL: magnitude deviates from DALVEVO Identity reference (flat 0 dB).");
        }

        // Non-finite deviations, such as NaN from an empty region, are skipped so they never raise
        // this warning.
        if (double.IsFinite(parity.MaxBoostDeviationDbInRegion)
            && parity.MaxBoostDeviationDbInRegion > OfficialMaxBoostRegionDb)
        {
            warnings.Add(
                $"Region max boost {parity.MaxBoostDeviationDbInRegion:0.0} dB > {OfficialMaxBoostRegionDb:0.0} dB vs Identity.");
        }

        if (double.IsFinite(parity.MaxCutDeviationDbInRegion)
            && parity.MaxCutDeviationDbInRegion < OfficialMaxCutRegionDb)
        {
            warnings.Add(
                $"Region max cut {parity.MaxCutDeviationDbInRegion:0.0} dB < {OfficialMaxCutRegionDb:0.0} dB vs Identity.");
        }

        if (double.IsFinite(parity.RipplePeakToPeakDbInRegion)
            && parity.RipplePeakToPeakDbInRegion > OfficialMaxRippleRegionDb)
        {
            warnings.Add(
                $"Region ripple {parity.RipplePeakToPeakDbInRegion:0.0} dB > {OfficialMaxRippleRegionDb:0.0} dB vs Identity.");
        }

        if (double.IsFinite(parity.MaxAbsDeviationDbFullband)
            && parity.MaxAbsDeviationDbFullband > OfficialMaxBoostFullbandDb)
        {
            warnings.Add(
                $"Fullband deviation {parity.MaxAbsDeviationDbFullband:0.0} dB > {OfficialMaxBoostFullbandDb:0.0} dB vs Identity.");
        }

        if (double.IsFinite(minCutFullband) && minCutFullband < OfficialMaxCutFullbandDb)
        {
            warnings.Add(
                $"Fullband max cut {minCutFullband:0.0} dB < {OfficialMaxCutFullbandDb:0.0} dB.");
        }

        if (hasDeepNotch)
        {
            warnings.Add("Deep notch detected in selected region.");
        }

        if (parity.HasTrebleBypassLoss)
        {
            warnings.Add(
                $"Treble bypass lost above {OfficialTrebleBypassLowHz:0} Hz ({parity.MinMagnitudeDbTrebleBypass:0.0} dB vs Identity).");
        }

        if (hfRollOff)
        {
            warnings.Add("High-frequency roll-off detected (8–18 kHz).");
        }

        // Scans every bin of the full response, not just the bands. The first non-finite value
        // clears officialParity, and the break limits this to a single warning.
        foreach (var m in mags)
        {
            if (!double.IsFinite(m))
            {
                officialParity = false;
                warnings.Add("Non-finite magnitude in FIR response.");
                break;
            }
        }

        // The dangerous flag comes only from the comparator and does not affect OfficialSafe.
        bool dangerous = parity.DangerousDeviation;
        if (dangerous)
        {
            warnings.Add("DANGEROUS_PREVIEW: extreme magnitude deviation vs DALVEVO Identity in selected region.");
        }

        var safeMag = officialParity;
        var labOnly = !officialParity;

        return new FirMagnitudeSafetyReport
        {
            FrequenciesHz = freqs,
            MagnitudeDb = mags,
            PhaseDegrees = phases,
            RegionLowHz = regionLowHz,
            RegionHighHz = regionHighHz,
            AvgMagnitudeDbInRegion = avg,
            MaxBoostDbInRegion = maxB,
            MaxCutDbInRegion = minC,
            RipplePeakToPeakDbInRegion = ripple,
            MaxBoostDbFullband = maxBoostFullband,
            MaxCutDbFullband = minCutFullband,
            HasDeepNotch = hasDeepNotch,
            HasHighFrequencyRollOff = hfRollOff,
            OfficialSafe = safeMag,
            LabOnly = labOnly,
            DangerousPreview = dangerous,
            IdentityParityPass = parity.IdentityParityPass,
            MaxAbsDeviationFromIdentityDbInRegion = parity.MaxAbsDeviationDbInRegion,
            MaxAbsDeviationFromIdentityDbFullband = parity.MaxAbsDeviationDbFullband,
            IdentityParitySummaryLine = parity.SummaryLine,
            IdentityParityBlockReason = parity.BlockReason,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// A null report reads LabOnly. Safe is tested first, so a report that also has
    /// DangerousPreview still reads Safe when both official flags are set; otherwise Dangerous
    /// takes precedence over LabOnly.
    /// </summary>
    public static FirMagnitudeSafetyBadge ResolveBadge(FirMagnitudeSafetyReport? report)
    {
        if (report is null)
        {
            return FirMagnitudeSafetyBadge.LabOnly;
        }

        if (report.OfficialSafe && report.IdentityParityPass)
        {
            return FirMagnitudeSafetyBadge.Safe;
        }

        if (report.DangerousPreview)
        {
            return FirMagnitudeSafetyBadge.Dangerous;
        }

        return FirMagnitudeSafetyBadge.LabOnly;
    }

    public static string FormatOfficialBlockReason(FirMagnitudeSafetyReport report)
    {
        // If parity passed, the lock comes from the other checks, so the first four warnings
        // explain it. Otherwise the comparator's block reason is shown.
        if (report.IdentityParityPass)
        {
            return
                "Official FIR export locked: FIR magnitude changes are too large.\n"
                + string.Join("\n", report.Warnings.Take(4));
        }

        return
            "Auto FIR export blocked: magnitude deviates from DALVEVO Identity reference (target: flat 0 dB).\n"
            + report.IdentityParityBlockReason;
    }

    /// <summary>
    /// Keeps magnitudes whose frequency lies in the inclusive range lowHz..highHz and drops
    /// non-finite values. It stops at the shorter of the two lists and yields an empty list when
    /// lowHz exceeds highHz.
    /// </summary>
    private static List<double> CollectInBand(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> magDb,
        double lowHz,
        double highHz)
    {
        var list = new List<double>();
        for (int i = 0; i < freqs.Count && i < magDb.Count; i++)
        {
            double f = freqs[i];
            if (f < lowHz || f > highHz)
            {
                continue;
            }

            double m = magDb[i];
            if (double.IsFinite(m))
            {
                list.Add(m);
            }
        }

        return list;
    }
}
