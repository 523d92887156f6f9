/*
 * Works out how many milliseconds to add to which channel so the sub and full-range arrivals line
 * up, and how much of that an active virtual preview already covers. ResolveFromResult reads an
 * analysis result and takes only the reason code from ResolveDelayTarget. It splits the
 * recommended delay into previewed and remaining parts, and flags when adding it again would
 * double the delay. The formatting and logging helpers render that state.
 */
using System;
using System.Globalization;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Auto Phase delay recommendation state.
/// </summary>
public static class AutoPhaseDelayRecommendationHelper
{
    /// <summary>
    /// Tolerance used three ways: arrivals count as aligned, a preview counts as applied, and the
    /// remaining delay counts as matched.
    /// </summary>
    public const double MatchEpsilonMs = 0.02;

    /// <summary>
    /// Aligns delayed acoustic arrival to the fixed acoustic arrival of the opposite channel.
    /// </summary>
    public static DelayTargetResolution ResolveDelayTarget(
        double measuredDelayDeltaMs,
        double fullArrivalMs,
        double subArrivalMs)
    {
        // A non-finite delta is rebuilt as full minus sub arrival, so a positive value means the
        // full-range arrives later.
        if (!double.IsFinite(measuredDelayDeltaMs))
            measuredDelayDeltaMs = fullArrivalMs - subArrivalMs;

        // If the arrivals are also unusable, or lie within 0.02 ms of each other, the result is 0
        // ms on the sub.
        if (!double.IsFinite(measuredDelayDeltaMs) || Math.Abs(measuredDelayDeltaMs) <= MatchEpsilonMs)
        {
            return new DelayTargetResolution(
                SubAlignDelayTarget.Sub,
                0,
                "arrivals_aligned");
        }

        // Example: full at 5.30 ms and sub at 3.10 ms give 2.20 ms on the sub. A negative delta
        // instead delays the full-range by its magnitude.
        if (measuredDelayDeltaMs > 0)
        {
            return new DelayTargetResolution(
                SubAlignDelayTarget.Sub,
                measuredDelayDeltaMs,
                "sub_arrives_early_delay_sub");
        }

        return new DelayTargetResolution(
            SubAlignDelayTarget.Full,
            Math.Abs(measuredDelayDeltaMs),
            "full_arrives_early_delay_full_top");
    }

    public static DelayRecommendationState ResolveFromResult(SubAlignAnalysisResult result)
    {
        var fullArrival = result.FullArrivalMs;
        var subArrival = result.SubArrivalMs;

        var measuredDelta = result.MeasuredDelayDeltaMs;
        if (!double.IsFinite(measuredDelta))
            measuredDelta = fullArrival - subArrival;

        var targetResolution = ResolveDelayTarget(measuredDelta, fullArrival, subArrival);
        // The channel comes from the result itself, not from targetResolution.
        var target = result.RecommendedDelayTarget;

        var headline = Math.Max(0, result.RecommendedDelayMs);

        // Preview counts only when active, on the recommended channel and above the epsilon. With
        // 2.50 ms recommended and 2.49 ms previewed, 0.01 ms remains, so IsMatched and
        // PreventDoubleApply are set. The headline shows 0.01 ms while the copy value stays 2.50
        // ms.
        var previewApplied = 0d;
        if (result.VirtualDelayApplied && result.VirtualDelayTarget == result.RecommendedDelayTarget && result.VirtualDelayMs > MatchEpsilonMs)
            previewApplied = result.VirtualDelayMs;

        var remaining = Math.Max(0, headline - previewApplied);
        var hasPreviewApplied = previewApplied > MatchEpsilonMs;
        var isMatched = remaining <= MatchEpsilonMs;
        // Without a preview, a near-zero recommendation is matched but PreventDoubleApply stays
        // false.
        var preventDoubleApply = hasPreviewApplied && isMatched;

        var copyDelay = headline;
        var headlineDelay = hasPreviewApplied ? remaining : headline;

        return new DelayRecommendationState(
            MeasuredDelayDeltaMs: measuredDelta,
            FullArrivalMs: fullArrival,
            SubArrivalMs: subArrival,
            TargetChannelToDelay: target,
            MeasuredDelayToAddMs: headline,
            PreviewAppliedDelayMs: previewApplied,
            RemainingDelayToAddMs: remaining,
            CopyDspDelayMs: copyDelay,
            HeadlineDelayMs: headlineDelay,
            PreviewApplied: hasPreviewApplied,
            PreventDoubleApply: preventDoubleApply,
            IsMatched: isMatched,
            Reason: targetResolution.Reason);
    }

    /// <summary>
    /// Any target other than Full gets the sub label.
    /// </summary>
    public static string FormatTargetLabel(SubAlignDelayTarget target) =>
        target != SubAlignDelayTarget.Full
            ? Loc.T("PhaseMatch_TargetSub")
            : Loc.T("PhaseMatch_TargetFullTop");

    public static string FormatTargetLabelUpper(SubAlignDelayTarget target) =>
        FormatTargetLabel(target).ToUpperInvariant();

    /// <summary>
    /// Always two decimals with a dot, so 2.5 becomes "2.50" in every locale.
    /// </summary>
    public static string FormatDelayMs(double delayMs) =>
        delayMs.ToString("0.00", CultureInfo.InvariantCulture);

    public sealed record DelayRecommendationState(
        double MeasuredDelayDeltaMs,
        double FullArrivalMs,
        double SubArrivalMs,
        SubAlignDelayTarget TargetChannelToDelay,
        double MeasuredDelayToAddMs,
        double PreviewAppliedDelayMs,
        double RemainingDelayToAddMs,
        double CopyDspDelayMs,
        double HeadlineDelayMs,
        bool PreviewApplied,
        bool PreventDoubleApply,
        bool IsMatched,
        string Reason);

    public sealed record DelayTargetResolution(
        SubAlignDelayTarget TargetChannelToDelay,
        double DelayToAddMs,
        string Reason);

    /// <summary>
    /// Interpolated values here use the current culture, unlike FormatDelayMs, and the flag is
    /// written as lowercase true or false.
    /// </summary>
    public static void LogRecommendationState(DelayRecommendationState state)
    {
        var target = state.TargetChannelToDelay == SubAlignDelayTarget.Full ? "FULL_TOP" : "SUB";

        ZenveTecDiag.Log($"[AUTO-PHASE] measuredDeltaMs={state.MeasuredDelayDeltaMs:0.00}");
        ZenveTecDiag.Log($"[AUTO-PHASE] fullArrivalMs={state.FullArrivalMs:0.00}");
        ZenveTecDiag.Log($"[AUTO-PHASE] subArrivalMs={state.SubArrivalMs:0.00}");
        ZenveTecDiag.Log($"[AUTO-PHASE] targetToDelay={target}");
        ZenveTecDiag.Log($"[AUTO-PHASE] previewAppliedMs={state.PreviewAppliedDelayMs:0.00}");
        ZenveTecDiag.Log($"[AUTO-PHASE] remainingDelayToAddMs={state.RemainingDelayToAddMs:0.00}");
        ZenveTecDiag.Log($"[AUTO-PHASE] headlineDelayMs={state.HeadlineDelayMs:0.00}");
        ZenveTecDiag.Log($"[AUTO-PHASE] copyDspDelayMs={state.CopyDspDelayMs:0.00}");
        ZenveTecDiag.Log($"[AUTO-PHASE] preventDoubleApply={state.PreventDoubleApply.ToString().ToLowerInvariant()}");
    }
}
