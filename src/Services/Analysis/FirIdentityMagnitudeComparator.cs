/*
 * Measures how far an FIR's magnitude response strays from a centered unit impulse of the same
 * length, whose response is flat 0 dB, and turns that into a pass/fail verdict with a text
 * explanation. Compare first rearranges builder taps into the export layout. CompareDalvevoLayout
 * then computes both responses and collects per-bin dB differences over four bands: the caller's
 * region, 20 Hz to 18 kHz, 8 to 18 kHz and, for low regions only, the treble band. It checks those
 * differences against the constants. BuildBlockReason and FormatExportBlockMessage turn a failed
 * result into the message shown when export is blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Analysis;

/// <summary>
/// Compares a generated FIR's magnitude response against a centered DALVEVO Identity impulse (flat 0 dB).
/// </summary>
public static class FirIdentityMagnitudeComparator
{
    /// <summary>
    /// Pass limits: region boost at most +3 dB, region cut no lower than -3 dB, region ripple at
    /// most 6 dB, fullband absolute deviation at most 6 dB and fullband cut no lower than -12 dB.
    /// </summary>
    public const double OfficialMaxAbsDeviationDb = 3.0;
    public const double OfficialMaxCutDeviationDb = -3.0;
    public const double OfficialMaxRippleDb = 6.0;
    public const double OfficialMaxFullbandDeviationDb = 6.0;
    public const double OfficialMinFullbandCutDb = -12.0;
    public const double OfficialMinHfDb = -12.0;
    public const double OfficialTrebleBypassLowHz = 2000.0;
    public const double OfficialTrebleBypassMinDb = -3.0;
    /// <summary>
    /// Thresholds for the dangerous flag; each lies beyond the matching pass limit, so a dangerous
    /// result never passes parity.
    /// </summary>
    public const double DangerousMaxDeviationDb = 18.0;
    public const double DangerousMinCutDb = -36.0;

    /// <summary>
    /// Deviation fields are candidate minus identity in dB; when a band has no finite bins its
    /// fields hold positive infinity, except MaxCutDeviationDbInRegion, which holds negative
    /// infinity.
    /// </summary>
    public sealed record IdentityParityMetrics(
        double MaxAbsDeviationDbInRegion,
        double MaxBoostDeviationDbInRegion,
        double MaxCutDeviationDbInRegion,
        double RipplePeakToPeakDbInRegion,
        double MaxAbsDeviationDbFullband,
        double MinMagnitudeDbHighBand,
        double MinMagnitudeDbTrebleBypass,
        bool HasDeepNotch,
        bool HasHighFrequencyRollOff,
        bool HasTrebleBypassLoss,
        bool IdentityParityPass,
        bool DangerousDeviation,
        string SummaryLine,
        string BlockReason);

    public static IdentityParityMetrics Compare(
        IReadOnlyList<double> builderCausalTaps,
        double sampleRateHz,
        double regionLowHz,
        double regionHighHz)
    {
        // Builder taps are converted to DALVEVO layout first. CompareDalvevoLayout expects taps already
        // in that layout.
        var dalvevoTaps = FirDalvevoTapLayout.ForDalvevoExport(builderCausalTaps);
        return CompareDalvevoLayout(dalvevoTaps, sampleRateHz, regionLowHz, regionHighHz);
    }

    public static IdentityParityMetrics CompareDalvevoLayout(
        IReadOnlyList<double> dalvevoTaps,
        double sampleRateHz,
        double regionLowHz,
        double regionHighHz)
    {
        var taps = dalvevoTaps.ToArray();
        // Both responses use the same sample rate and the same 256 argument because
        // CollectDeviations pairs them purely by index and reads frequencies from the candidate
        // only.
        var candidate = FirFrequencyResponse.Compute(taps, sampleRateHz, 256);
        var identity = FirFrequencyResponse.Compute(
            FirDalvevoTapLayout.BuildCenteredIdentityImpulse(taps.Length),
            sampleRateHz,
            256);

        var freqs = candidate.FrequenciesHz;
        var candMag = candidate.MagnitudeDb;
        var refMag = identity.MagnitudeDb;
        // Upper edge of the treble band is 20 kHz or 0.49 × sample rate, whichever is lower; at 48
        // kHz that is 20 000 Hz, at 32 kHz it is 15 680 Hz.
        var nyquist = Math.Min(20_000.0, sampleRateHz * 0.49);

        var regionDev = CollectDeviations(freqs, candMag, refMag, regionLowHz, regionHighHz);
        // Fullband and high band stop at 18 kHz or 0.49 × sample rate; at 32 kHz both end at 15
        // 680 Hz.
        var fullDev = CollectDeviations(freqs, candMag, refMag, 20.0, Math.Min(18_000.0, sampleRateHz * 0.49));
        var hfDev = CollectDeviations(freqs, candMag, refMag, 8_000.0, Math.Min(18_000.0, sampleRateHz * 0.49));
        // The treble band is checked only when the region ends below 2 kHz, so a low-frequency
        // correction must leave everything above it near 0 dB; otherwise the list stays empty and
        // its checks are skipped.
        var trebleDev = regionHighHz < OfficialTrebleBypassLowHz
            ? CollectDeviations(freqs, candMag, refMag, OfficialTrebleBypassLowHz, nyquist)
            : new List<double>();

        // Empty lists map to infinities so the IsFinite tests in parityPass fail the region rather
        // than pass it; for example, region deviations {+1.5, -2.0, +0.5} give max abs 2.0, boost
        // +1.5, cut -2.0 and ripple 3.5 dB, all within limits.
        var maxAbsRegion = regionDev.Count > 0 ? regionDev.Max(v => Math.Abs(v)) : double.PositiveInfinity;
        var maxBoostRegion = regionDev.Count > 0 ? regionDev.Max() : double.PositiveInfinity;
        var maxCutRegion = regionDev.Count > 0 ? regionDev.Min() : double.NegativeInfinity;
        var ripple = regionDev.Count > 0 ? maxBoostRegion - maxCutRegion : double.PositiveInfinity;
        var maxAbsFull = fullDev.Count > 0 ? fullDev.Max(v => Math.Abs(v)) : double.PositiveInfinity;
        // An empty fullband yields positive infinity here, which the parity test treats as no cut
        // problem.
        var maxCutFull = fullDev.Count > 0 ? fullDev.Min() : double.PositiveInfinity;
        var minHighBand = hfDev.Count > 0 ? hfDev.Min() : double.PositiveInfinity;
        var minTrebleBypass = trebleDev.Count > 0 ? trebleDev.Min() : double.PositiveInfinity;

        // Unlike the other checks, this looks at the candidate's own magnitude rather than its
        // deviation, so any region bin at or below -18 dB counts as a notch.
        var hasDeepNotch = CollectMagnitudes(freqs, candMag, regionLowHz, regionHighHz)
            .Any(v => v <= -18.0);
        // Roll-off counts only when the region ends below 6 kHz and some bin between 8 and 18 kHz
        // sits more than 12 dB below identity.
        var hfRollOff = hfDev.Count > 0 && minHighBand < OfficialMinHfDb && regionHighHz < 6_000;
        var trebleBypassLoss = trebleDev.Count > 0 && minTrebleBypass < OfficialTrebleBypassMinDb;

        // A pass needs every region statistic finite and within its limit, fullband max abs within
        // 6 dB, fullband cut either absent or at least -12 dB, and none of the three flags set.
        var parityPass =
            double.IsFinite(maxBoostRegion) && maxBoostRegion <= OfficialMaxAbsDeviationDb &&
            double.IsFinite(maxCutRegion) && maxCutRegion >= OfficialMaxCutDeviationDb &&
            double.IsFinite(ripple) && ripple <= OfficialMaxRippleDb &&
            double.IsFinite(maxAbsFull) && maxAbsFull <= OfficialMaxFullbandDeviationDb &&
            (!double.IsFinite(maxCutFull) || maxCutFull >= OfficialMinFullbandCutDb) &&
            !hasDeepNotch && !hfRollOff && !trebleBypassLoss;

        // Treble loss alone fails parity but is dangerous only beyond 12 dB; for example, -8 dB
        // fails parity without being dangerous, while -15 dB is both.
        var dangerous =
            (double.IsFinite(maxBoostRegion) && maxBoostRegion > DangerousMaxDeviationDb) ||
            (double.IsFinite(maxCutRegion) && maxCutRegion < DangerousMinCutDb) ||
            hasDeepNotch ||
            (trebleBypassLoss && minTrebleBypass < -12.0);

        // The treble part of the summary appears only when the treble band was checked.
        var summary =
            $"Identity parity region Δmax {maxAbsRegion:0.0} dB · " +
            $"ripple {ripple:0.0} dB · fullband Δmax {maxAbsFull:0.0} dB" +
            (trebleDev.Count > 0 ? $" · treble bypass min {minTrebleBypass:0.0} dB" : string.Empty);

        var blockReason = BuildBlockReason(
            maxAbsRegion, maxBoostRegion, maxCutRegion, ripple, maxAbsFull, minTrebleBypass,
            hasDeepNotch, hfRollOff, trebleBypassLoss, dangerous);

        return new IdentityParityMetrics(
            maxAbsRegion,
            maxBoostRegion,
            maxCutRegion,
            ripple,
            maxAbsFull,
            minHighBand,
            minTrebleBypass,
            hasDeepNotch,
            hfRollOff,
            trebleBypassLoss,
            parityPass,
            dangerous,
            summary,
            blockReason);
    }

    /// <summary>
    /// Returns empty for a passing result; otherwise it puts a fixed header line before the reason
    /// built during comparison.
    /// </summary>
    public static string FormatExportBlockMessage(IdentityParityMetrics metrics)
    {
        if (metrics.IdentityParityPass)
            return string.Empty;
        return
            "Auto FIR export blocked: magnitude deviates from DALVEVO Identity reference (target: flat 0 dB).\n" +
            metrics.BlockReason;
    }

    private static string BuildBlockReason(
        double maxAbsRegion,
        double maxBoostRegion,
        double maxCutRegion,
        double ripple,
        double maxAbsFull,
        double minTreble,
        bool hasDeepNotch,
        bool hfRollOff,
        bool trebleBypassLoss,
        bool dangerous)
    {
        // Dangerous results get a single reason, with treble loss taking priority, instead of the
        // itemized list below.
        if (dangerous && trebleBypassLoss)
        {
            return
                $"Treble bypass lost ({minTreble:0.0} dB vs Identity above {OfficialTrebleBypassLowHz:0} Hz). " +
                "Narrow region or increase taps.";
        }

        if (dangerous)
        {
            return "Extreme magnitude deviation vs DALVEVO Identity — narrow region or increase taps.";
        }

        // Non-dangerous failures list every exceeded limit, joined with spaces, in this fixed
        // order.
        var reasons = new List<string>();
        if (trebleBypassLoss)
            reasons.Add($"Treble bypass below Identity ({minTreble:0.0} dB above {OfficialTrebleBypassLowHz:0} Hz — target flat 0 dB).");
        if (double.IsFinite(maxBoostRegion) && maxBoostRegion > OfficialMaxAbsDeviationDb)
            reasons.Add($"Region boost +{maxBoostRegion:0.0} dB vs Identity (> {OfficialMaxAbsDeviationDb:0.0} dB).");
        if (double.IsFinite(maxCutRegion) && maxCutRegion < OfficialMaxCutDeviationDb)
            reasons.Add($"Region cut {maxCutRegion:0.0} dB vs Identity (< {OfficialMaxCutDeviationDb:0.0} dB).");
        if (double.IsFinite(ripple) && ripple > OfficialMaxRippleDb)
            reasons.Add($"Region ripple {ripple:0.0} dB (> {OfficialMaxRippleDb:0.0} dB).");
        if (double.IsFinite(maxAbsFull) && maxAbsFull > OfficialMaxFullbandDeviationDb)
            reasons.Add($"Fullband deviation {maxAbsFull:0.0} dB (> {OfficialMaxFullbandDeviationDb:0.0} dB).");
        if (hasDeepNotch)
            reasons.Add("Deep notch detected vs flat Identity response.");
        if (hfRollOff)
            reasons.Add("High-frequency roll-off vs Identity (8–18 kHz).");
        // Fallback when a failure trips none of the listed checks, such as an empty region whose
        // infinite statistics are skipped above.
        if (reasons.Count == 0)
            reasons.Add($"Region max deviation {maxAbsRegion:0.0} dB from DALVEVO Identity.");

        return string.Join(" ", reasons);
    }

    /// <summary>
    /// Returns candidate minus identity in dB for each bin whose frequency lies in [lowHz, highHz],
    /// inclusive at both ends. Bins where either value is not finite are dropped, and the loop
    /// stops at the shortest of the three lists.
    /// </summary>
    private static List<double> CollectDeviations(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> candidateMagDb,
        IReadOnlyList<double> identityMagDb,
        double lowHz,
        double highHz)
    {
        var list = new List<double>();
        for (var i = 0; i < freqs.Count && i < candidateMagDb.Count && i < identityMagDb.Count; i++)
        {
            var hz = freqs[i];
            if (hz < lowHz || hz > highHz)
                continue;
            var c = candidateMagDb[i];
            var r = identityMagDb[i];
            if (double.IsFinite(c) && double.IsFinite(r))
                list.Add(c - r);
        }

        return list;
    }

    /// <summary>
    /// Same band filter as CollectDeviations, but it returns raw magnitudes and keeps only finite
    /// values.
    /// </summary>
    private static List<double> CollectMagnitudes(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> magDb,
        double lowHz,
        double highHz)
    {
        var list = new List<double>();
        for (var i = 0; i < freqs.Count && i < magDb.Count; i++)
        {
            var hz = freqs[i];
            if (hz < lowHz || hz > highHz)
                continue;
            var m = magDb[i];
            if (double.IsFinite(m))
                list.Add(m);
        }

        return list;
    }
}
