/*
 * Decides whether a measured delay may be locked automatically: fully when recent samples agree,
 * provisionally when history is short. Evaluate runs the strict checks, which are Smart Auto mode,
 * no clipping, good levels, no gate, a trusted region, valid analysis and a global correlation too
 * weak for Auto Delay. EvaluateForOperator skips the mode, gate, region and correlation checks and
 * discards the other signal failures. Both then judge the delay history, and failures return NaN
 * as the delay along with their reasons.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

/// <summary>Automatic measurement delay lock when Manual Inspect correlation is too weak.</summary>
public static class SmartDelayLockEvaluator
{
    public const int MinStabilitySamples = 3;
    public const double MaxDelayJitterMs = 0.25;

    /// <summary>
    /// Only the last three samples count. 1.00, 1.10 and 1.20 ms span 0.20 and pass, while 1.0, 1.1
    /// and 1.3 span 0.30 and fail; a NaN makes Min NaN and fails the check.
    /// </summary>
    public static bool IsDelayHistoryStable(IReadOnlyList<double> samples)
    {
        if (samples.Count < MinStabilitySamples)
            return false;

        var window = samples.TakeLast(MinStabilitySamples).ToArray();
        var min = window.Min();
        var max = window.Max();
        return double.IsFinite(min) && double.IsFinite(max) && max - min <= MaxDelayJitterMs;
    }

    public static Evaluation Evaluate(
        IReadOnlyList<double> delayHistory,
        double currentDelayMs,
        PhaseRegionTrustValidator.Input trustInput,
        RegionTrustScore regionScore) =>
        EvaluateInternal(delayHistory, currentDelayMs, trustInput, regionScore, bypassDelayModeCheck: false);

    public static Evaluation EvaluateForOperator(
        IReadOnlyList<double> delayHistory,
        double currentDelayMs,
        PhaseRegionTrustValidator.Input trustInput,
        RegionTrustScore regionScore) =>
        EvaluateInternal(delayHistory, currentDelayMs, trustInput, regionScore, bypassDelayModeCheck: true);

    private static Evaluation EvaluateInternal(
        IReadOnlyList<double> delayHistory,
        double currentDelayMs,
        PhaseRegionTrustValidator.Input trustInput,
        RegionTrustScore regionScore,
        bool bypassDelayModeCheck)
    {
        var reasons = new List<string>();

        // A non-finite candidate fails on both paths before any other check.
        if (!double.IsFinite(currentDelayMs))
        {
            reasons.Add("No delay candidate.");
            return Fail(reasons);
        }

        if (!bypassDelayModeCheck && trustInput.DelayMode != DelayLockMode.SmartAuto)
        {
            reasons.Add("Delay mode is not Smart Auto.");
            return Fail(reasons);
        }

        if (trustInput.RefClip || trustInput.MicClip)
            reasons.Add("Clipping detected.");
        if (!trustInput.RefLevelOk)
            reasons.Add("REF signal not OK.");
        if (!trustInput.MicLevelOk)
            reasons.Add("MIC signal not OK.");
        if (trustInput.GateSuspected && !bypassDelayModeCheck)
            reasons.Add("Gate/dynamics suspected.");
        if (!regionScore.IsRegionTrusted && !bypassDelayModeCheck)
            reasons.Add("Region trust failed.");
        if (trustInput.Analysis is null || trustInput.Bounds is not { IsValid: true })
            reasons.Add("No valid region analysis.");

        var globalCorr = trustInput.Result.AlignmentCorrelation;
        // On the strict path, a correlation that passes the strength check at 0.75 refuses the
        // smart lock and points to Auto Delay.
        if (!bypassDelayModeCheck &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(globalCorr, 0.75))
        {
            reasons.Add($"Global correlation {globalCorr:0.00} already trusted — use Auto Delay.");
            return Fail(reasons);
        }

        // The strict path fails on any collected reason. The operator path drops them, so only the
        // history decides from here on.
        if (reasons.Count > 0 && !bypassDelayModeCheck)
            return Fail(reasons);
        if (reasons.Count > 0 && bypassDelayModeCheck)
            reasons.Clear();

        // A provisional lock needs one or two samples and a trusted region. Two samples with a
        // trusted region lock provisionally, and three stable samples lock fully.
        var hasStableHistory = delayHistory.Count >= MinStabilitySamples && IsDelayHistoryStable(delayHistory);
        var provisional = !hasStableHistory &&
                          delayHistory.Count > 0 &&
                          delayHistory.Count < MinStabilitySamples &&
                          regionScore.IsRegionTrusted;

        if (!hasStableHistory && !provisional)
        {
            if (delayHistory.Count < MinStabilitySamples)
                reasons.Add($"Need {MinStabilitySamples} delay samples (have {delayHistory.Count}).");
            else
                reasons.Add($"Delay jitter > {MaxDelayJitterMs:0.##} ms across last {MinStabilitySamples} samples.");

            // The strict path fails here. The operator path fails only with an empty history;
            // otherwise it clears the reasons and continues as provisional, even with jitter or an
            // untrusted region.
            if (!bypassDelayModeCheck || delayHistory.Count == 0)
                return Fail(reasons);

            reasons.Clear();
            provisional = regionScore.IsRegionTrusted || bypassDelayModeCheck;
        }

        if (!hasStableHistory && !provisional)
            return Fail(reasons);

        // The locked value is the current candidate, not an average of the history.
        return new Evaluation(
            CanLock: true,
            IsProvisional: provisional && !hasStableHistory,
            LockedDelayMs: currentDelayMs,
            Reasons: provisional && !hasStableHistory
                ? ["Provisional smart lock (region trusted, awaiting full stability)."]
                : Array.Empty<string>());
    }

    private static Evaluation Fail(IReadOnlyList<string> reasons) =>
        new(false, false, double.NaN, reasons);

    public static readonly string SmartLockExportWarning =
        "Smart delay lock used. Re-measure after importing FIR.";

    public sealed record Evaluation(
        bool CanLock,
        bool IsProvisional,
        double LockedDelayMs,
        IReadOnlyList<string> Reasons);
}
