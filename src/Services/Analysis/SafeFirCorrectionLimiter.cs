/*
 * Limits a per-frequency correction array in place after a measurement, and checks magnitude
 * safety reports against per-mode caps. ApplyCorrectionGuard walks the output frequencies and
 * zeroes correction outside the safe band. It then caps correction where the interpolated measured
 * magnitude shows a deep null, and scales values whose dB equivalent exceeds the mode's boost or
 * cut cap. If anything changed, in-band values are smoothed and a LimiterResult reports the peaks
 * and the deduplicated reasons.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Correction guard after measurement; OperatorSafe vs LabExtended limits.</summary>
public static class SafeFirCorrectionLimiter
{
    /// <summary>
    /// These OperatorSafe caps allow 3 dB of boost and 3 dB of cut. The resolvers return them for
    /// any mode other than LabExtended.
    /// </summary>
    public const double OfficialMaxBoostDb = 3.0;
    public const double OfficialMaxCutDb = -3.0;
    public const double LabDangerousMaxBoostDb = 18.0;
    public const double LabDangerousMaxCutDb = -36.0;
    public const double MaxCoefficientAbs = 1.0;
    /// <summary>
    /// A measured magnitude at or below this level counts as a deep null, and there the absolute
    /// correction is held to DeepNullMaxBoostDb.
    /// </summary>
    public const double DeepNullThresholdDb = -18.0;
    public const double DeepNullMaxBoostDb = 1.5;
    public const double LabMaxBoostDb = 6.0;
    public const double LabMaxCutDb = -12.0;

    public static double ResolveMaxBoostDb(Mode mode) =>
        mode == Mode.LabExtended ? LabMaxBoostDb : OfficialMaxBoostDb;

    public static double ResolveMaxCutDb(Mode mode) =>
        mode == Mode.LabExtended ? LabMaxCutDb : OfficialMaxCutDb;

    /// <summary>
    /// Changes correctionDeg in place. Only indices valid in both outputFreqsHz and correctionDeg
    /// are visited, and entries at non-finite or non-positive frequencies are left alone.
    /// </summary>
    public static LimiterResult ApplyCorrectionGuard(
        IReadOnlyList<double> outputFreqsHz,
        double[] correctionDeg,
        IReadOnlyList<double> measurementFreqsHz,
        IReadOnlyList<double> measurementMagDb,
        SafeFirBandResolver.Result safeBand,
        Mode mode)
    {
        var reasons = new List<string>();
        var applied = false;
        // Peaks start at zero, so the reported boost is never negative and the reported cut never
        // positive. They are recorded before capping.
        var maxBoost = 0.0;
        var maxCut = 0.0;
        var boostCap = ResolveMaxBoostDb(mode);
        var cutCap = ResolveMaxCutDb(mode);

        for (var i = 0; i < outputFreqsHz.Count && i < correctionDeg.Length; i++)
        {
            var f = outputFreqsHz[i];
            if (!double.IsFinite(f) || f <= 0)
                continue;

            if (f < safeBand.SafeStartHz || f > safeBand.SafeEndHz)
            {
                // A NaN outside the band is kept and does not count as a change.
                if (double.IsFinite(correctionDeg[i]) && Math.Abs(correctionDeg[i]) > 1e-6)
                {
                    correctionDeg[i] = 0.0;
                    applied = true;
                    reasons.Add("zeroed correction outside safe FIR band");
                }

                continue;
            }

            if (!double.IsFinite(correctionDeg[i]))
                continue;

            // This is NaN outside the measured range or when the lists differ in length, and NaN
            // skips the deep-null cap.
            var magDb = InterpolateMagDb(measurementFreqsHz, measurementMagDb, f);
            if (double.IsFinite(magDb) && magDb <= DeepNullThresholdDb)
            {
                // Keeps the sign and holds the magnitude to 1.5. At -20 dB measured, a correction
                // of -6 becomes -1.5, while 1.0 stays 1.0.
                var maxAbs = Math.Min(Math.Abs(correctionDeg[i]), DeepNullMaxBoostDb);
                if (Math.Abs(correctionDeg[i]) > maxAbs + 1e-6)
                {
                    correctionDeg[i] = Math.Sign(correctionDeg[i]) * maxAbs;
                    applied = true;
                    reasons.Add($"deep null at {f:0} Hz — boost capped");
                }
            }

            // Deg → dB coefficient
            var aDb = correctionDeg[i] / 12.0;
            maxBoost = Math.Max(maxBoost, aDb);
            maxCut = Math.Min(maxCut, aDb);

            // Scaling by cap/aDb lands exactly on the cap. A correction of 48 gives aDb 4.0 in
            // OperatorSafe, so the factor is 0.75 and the result is 36. For cuts both values are
            // negative, so an aDb of -6 gives a factor of 0.5.
            if (aDb > boostCap + 1e-6)
            {
                correctionDeg[i] *= boostCap / aDb;
                applied = true;
                reasons.Add($"boost capped to {boostCap:0.0} dB ({mode})");
            }
            else if (aDb < cutCap - 1e-6)
            {
                correctionDeg[i] *= cutCap / aDb;
                applied = true;
                reasons.Add($"cut capped to {cutCap:0.0} dB ({mode})");
            }
        }

        // Smoothing runs only after a change, and out-of-band zeroing counts as one, so an
        // untouched correction comes back unaltered.
        if (applied)
            SmoothCorrectionInBand(outputFreqsHz, correctionDeg, safeBand.SafeStartHz, safeBand.SafeEndHz);

        // Distinct merges repeated cap messages. Deep-null messages carry the frequency, so each
        // affected frequency stays listed.
        return new LimiterResult(
            applied,
            maxBoost,
            maxCut,
            safeBand.SafeStartHz,
            safeBand.SafeEndHz,
            reasons.Distinct().ToList());
    }

    public static bool IsOfficialMagnitudeSafe(FirMagnitudeSafetyReport? report) =>
        report is { OfficialSafe: true, IdentityParityPass: true, DangerousPreview: false };

    public static bool IsDangerousMagnitude(FirMagnitudeSafetyReport? report) =>
        report?.DangerousPreview == true;

    /// <summary>
    /// A null report or a dangerous preview always counts as exceeding the limits. Finite region
    /// peaks are compared with the mode caps, and OperatorSafe also requires the official-safe
    /// flags.
    /// </summary>
    public static bool ExceedsModeLimits(FirMagnitudeSafetyReport? report, Mode mode)
    {
        if (report is null)
            return true;
        if (report.DangerousPreview)
            return true;

        var boostCap = ResolveMaxBoostDb(mode);
        var cutCap = ResolveMaxCutDb(mode);
        if (double.IsFinite(report.MaxBoostDbInRegion) && report.MaxBoostDbInRegion > boostCap + 1e-6)
            return true;
        if (double.IsFinite(report.MaxCutDbInRegion) && report.MaxCutDbInRegion < cutCap - 1e-6)
            return true;

        return mode == Mode.OperatorSafe && !IsOfficialMagnitudeSafe(report);
    }

    public static string FormatOfficialBlockReason(FirMagnitudeSafetyReport? report) =>
        FirMagnitudeSafetyAnalyzer.FormatOfficialBlockReason(report);

    /// <summary>
    /// Returns the stored value on an exact match. Otherwise it interpolates linearly in log10
    /// frequency between the first bracketing pair: about 316 Hz between 100 Hz at -10 dB and 1000
    /// Hz at -20 dB gives -15 dB.
    /// </summary>
    private static double InterpolateMagDb(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> magDb,
        double targetHz)
    {
        if (freqs.Count == 0 || magDb.Count != freqs.Count)
            return double.NaN;

        for (var i = 0; i < freqs.Count; i++)
        {
            if (Math.Abs(freqs[i] - targetHz) < 1e-6)
                return magDb[i];
        }

        for (var i = 1; i < freqs.Count; i++)
        {
            if (targetHz < freqs[i - 1] || targetHz > freqs[i])
                continue;
            var t = (Math.Log10(targetHz) - Math.Log10(freqs[i - 1])) /
                    (Math.Log10(freqs[i]) - Math.Log10(freqs[i - 1]));
            return magDb[i - 1] + t * (magDb[i] - magDb[i - 1]);
        }

        return double.NaN;
    }

    /// <summary>
    /// Builds a three-point average from the unsmoothed values into a copy, so one result never
    /// feeds the next. The end entries and out-of-band points stay as they were, and a non-finite
    /// neighbour is replaced by the centre value, so (NaN, 3, 6) gives 4.
    /// </summary>
    private static void SmoothCorrectionInBand(
        IReadOnlyList<double> freqs,
        double[] correctionDeg,
        double lowHz,
        double highHz)
    {
        if (freqs.Count < 3)
            return;

        var copy = (double[])correctionDeg.Clone();
        for (var i = 1; i < freqs.Count - 1 && i < correctionDeg.Length - 1; i++)
        {
            var hz = freqs[i];
            if (hz < lowHz || hz > highHz)
                continue;
            if (!double.IsFinite(correctionDeg[i]))
                continue;

            var prev = double.IsFinite(correctionDeg[i - 1]) ? correctionDeg[i - 1] : correctionDeg[i];
            var next = double.IsFinite(correctionDeg[i + 1]) ? correctionDeg[i + 1] : correctionDeg[i];
            copy[i] = (prev + correctionDeg[i] + next) / 3.0;
        }

        for (var i = 0; i < correctionDeg.Length; i++)
            correctionDeg[i] = copy[i];
    }

    public sealed record LimiterResult(
        bool LimiterApplied,
        double MaxBoostDbApplied,
        double MaxCutDbApplied,
        double CorrectionBandStartHz,
        double CorrectionBandEndHz,
        IReadOnlyList<string> LimiterReasons);

    public enum Mode
    {
        OperatorSafe,
        LabExtended
    }
}
