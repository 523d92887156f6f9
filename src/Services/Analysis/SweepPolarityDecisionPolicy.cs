/*
 * Turns a pair of polarity scores, one for the normal reading and one for the inverted reading,
 * into a polarity decision with a confidence tier, an auto-apply flag and a reason code. Decide
 * clamps both scores, then runs its gates in a fixed order: phase validity, phase bin count,
 * best-score threshold and score margin. The first gate that fails returns an Unknown decision
 * naming that gate. Thresholds come from an Options record, or from the shared Default when none
 * is passed. The tier and the display strings use the class constants directly.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

public sealed record SweepPolarityDecision(
    MeasuredPolarityKind Kind,
    double NormalScore,
    double InvertedScore,
    double BestScore,
    double ScoreMargin,
    SweepPolarityConfidenceTier Tier,
    bool CanAutoApply,
    string DecisionReason)
{
    public bool IsKnown => Kind is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative;

    /// <summary>
    /// The tier is still resolved from the best score, so an undecided result can carry a Good or
    /// Excellent tier. For example, 0.72 against 0.68 fails only on margin and is reported as Good.
    /// </summary>
    public static SweepPolarityDecision Unknown(
        double normal,
        double inverted,
        double best,
        double margin,
        string reason,
        bool canAutoApply) =>
        new(
            MeasuredPolarityKind.Unknown,
            normal,
            inverted,
            best,
            margin,
            SweepPolarityDecisionPolicy.ResolveTier(best),
            canAutoApply,
            reason);
}

public static class SweepPolarityDecisionPolicy
{
    public const double DecisionThreshold = 0.50;
    public const double MinScoreMargin = 0.08;
    public const double AutoApplyThreshold = 0.65;
    public const double AutoApplyMinMargin = 0.10;
    public const int MinValidPhaseBins = 8;

    /// <summary>
    /// These tier bounds are not part of Options, so custom thresholds never shift the tiers.
    /// </summary>
    public const double TierMediumMin = 0.50;
    public const double TierGoodMin = 0.65;
    public const double TierExcellentMin = 0.80;

    public static SweepPolarityDecision Decide(
        double normalScore,
        double invertedScore,
        bool phaseDataValid,
        int validPhaseBinCount,
        Options? options = null)
    {
        options ??= Default;
        // A NaN or infinite score becomes 0 rather than 1, so it can never win.
        normalScore = Clamp01(normalScore);
        invertedScore = Clamp01(invertedScore);
        var bestScore = Math.Max(normalScore, invertedScore);
        var margin = Math.Abs(normalScore - invertedScore);

        // Only the first failing gate is reported. Invalid phase data hides every later reason,
        // even when the scores would pass.
        if (!phaseDataValid)
        {
            return SweepPolarityDecision.Unknown(normalScore, invertedScore, bestScore, margin, "phase_invalid", false);
        }

        if (validPhaseBinCount < options.MinValidPhaseBins)
        {
            return SweepPolarityDecision.Unknown(
                normalScore,
                invertedScore,
                bestScore,
                margin,
                "insufficient_phase_bins",
                false);
        }

        if (bestScore < options.DecisionThreshold)
        {
            return SweepPolarityDecision.Unknown(
                normalScore,
                invertedScore,
                bestScore,
                margin,
                "best_score_below_threshold",
                false);
        }

        if (margin < options.MinScoreMargin)
        {
            return SweepPolarityDecision.Unknown(
                normalScore,
                invertedScore,
                bestScore,
                margin,
                "score_margin_too_small",
                false);
        }

        // With 0.70 against 0.58, the best score is 0.70 and the margin is 0.12, giving Positive,
        // auto-apply and Good. A tie reaches this line only when MinScoreMargin is set to 0 or
        // below, and it then resolves to Negative.
        var kind = normalScore > invertedScore ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
        var canAutoApply = bestScore >= options.AutoApplyThreshold && margin >= options.AutoApplyMinMargin;
        var tier = ResolveTier(bestScore);

        return new SweepPolarityDecision(
            kind,
            normalScore,
            invertedScore,
            bestScore,
            margin,
            tier,
            canAutoApply,
            kind == MeasuredPolarityKind.Positive ? "normal_wins" : "inverted_wins");
    }

    /// <summary>
    /// The check is recomputed from the decision's stored scores instead of reading its
    /// CanAutoApply flag. The answer therefore follows whichever options are passed here.
    /// </summary>
    public static bool ShouldAutoApply(
        SweepPolarityDecision decision,
        Options? options = null)
    {
        options ??= Default;
        return decision.IsKnown &&
               decision.BestScore >= options.AutoApplyThreshold &&
               decision.ScoreMargin >= options.AutoApplyMinMargin;
    }

    /// <summary>
    /// The checks run from the highest bound down, so each score lands in the first tier it
    /// reaches.
    /// </summary>
    public static SweepPolarityConfidenceTier ResolveTier(double bestScore)
    {
        if (bestScore >= TierExcellentMin)
        {
            return SweepPolarityConfidenceTier.Excellent;
        }

        if (bestScore >= TierGoodMin)
        {
            return SweepPolarityConfidenceTier.Good;
        }

        if (bestScore >= TierMediumMin)
        {
            return SweepPolarityConfidenceTier.Medium;
        }

        return SweepPolarityConfidenceTier.Insufficient;
    }

    public static string FormatTierLabelVi(SweepPolarityConfidenceTier tier) =>
        tier switch
        {
            SweepPolarityConfidenceTier.Excellent => "Rất tốt",
            SweepPolarityConfidenceTier.Good => "Tốt",
            SweepPolarityConfidenceTier.Medium => "Trung bình",
            _ => "Chưa đủ tin cậy"
        };

    /// <summary>
    /// The tier comes from the caller and is not derived from bestScore, so the two can disagree. A
    /// score of 0.125 gives 12.5, which rounds away from zero to 13.
    /// </summary>
    public static string FormatConfidenceDisplayLine(double bestScore, SweepPolarityConfidenceTier tier)
    {
        var percent = Math.Round(Clamp01(bestScore) * 100, 0, MidpointRounding.AwayFromZero);
        if (tier == SweepPolarityConfidenceTier.Insufficient)
        {
            return $"Tin cậy: {percent}% — {FormatTierLabelVi(tier)} để xác định cực tính";
        }

        return $"Tin cậy: {percent}% — {FormatTierLabelVi(tier)}";
    }

    /// <summary>
    /// Unknown and any unlisted value fall to the default label.
    /// </summary>
    public static string FormatPolarityKindVi(MeasuredPolarityKind kind) =>
        kind switch
        {
            MeasuredPolarityKind.Positive => "THUẬN",
            MeasuredPolarityKind.Negative => "ĐẢO",
            MeasuredPolarityKind.Mixed => "HỖN HỢP",
            _ => "CHƯA XÁC ĐỊNH"
        };

    private static double Clamp01(double v) =>
        double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 0;

    /// <summary>
    /// One instance serves every call made without options.
    /// </summary>
    public static Options Default { get; } = new();

    public sealed record Options(
        double DecisionThreshold = SweepPolarityDecisionPolicy.DecisionThreshold,
        double MinScoreMargin = SweepPolarityDecisionPolicy.MinScoreMargin,
        double AutoApplyThreshold = SweepPolarityDecisionPolicy.AutoApplyThreshold,
        double AutoApplyMinMargin = SweepPolarityDecisionPolicy.AutoApplyMinMargin,
        int MinValidPhaseBins = SweepPolarityDecisionPolicy.MinValidPhaseBins);
}
