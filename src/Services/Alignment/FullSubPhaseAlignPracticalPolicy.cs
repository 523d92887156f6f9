/*
 * Decides whether a full-range/sub phase alignment should keep normal polarity or suggest
 * inverting it. Each candidate gets a weighted practical cost: phase error 65%, delay size 20%,
 * mismatch with an optional arrival prior 10%, and ambiguity 5%. Select scores both candidates
 * through Score. It then runs a fixed, ordered chain of rules (hard phase reject, clear invert
 * win, delay saving, keep, uncertain, and a lowest-cost fallback) and returns at the first rule
 * that matches. Finish attaches the delay and prior warnings, which it derives from the chosen
 * winner.
 */
using MineLix.Models;

namespace MineLix.Services.Alignment;

/// <summary>
/// BETA 1.8.0 実用学習アライメントポリシー。
///
/// <para>
/// 位相コスト・遅延代の過剰ペナルティ・推定 arrival 整合・探索境界・帯域網羅で
/// 合成コストを算出し、 通常/反転のどちらを採用するかを決める。
/// 完全一致の探索最適と製品の実用推奨は区別する。
/// 本クラスは純静的関数のみで生 PCM / UI へ依存しない。
/// </para>
/// </summary>
public static class FullSubPhaseAlignPracticalPolicy
{
    /// <summary>位相/一致コストの重み（65%）。</summary>
    public const double WPhase = 0.65;

    /// <summary>遅延コストの重み（20%）。</summary>
    public const double WDelay = 0.20;

    /// <summary>推定 arrival 整合ペナルティの weak prior 重み（10%）。</summary>
    public const double WPrior = 0.10;

    /// <summary>探索境界ペナルティの weak prior 重み。</summary>
    public const double WAmbiguity = 0.05;

    /// <summary>
    /// 反転で平均位相誤差が通常より何度まで悪化してよいか。
    /// </summary>
    public const double MaxAcceptableInvertWorseDeg = 10.0;

    /// <summary>反転と同時に大きな遅延代を主張する場合はさらに厳しくする閾値（度）。</summary>
    public const double HardRejectInvertWorseDeg = 25.0;

    /// <summary>反転で何 ms 以上 delay save が見込めれば採用候補とするか。</summary>
    public const double MinDelaySaveMs = 2.0;

    /// <summary>反転で何 % 以上 delay save が見込めなければ Keep。</summary>
    public const double MinDelaySaveRatio = 0.6;

    /// <summary>coverage が通常より何 % 以上悪化したら反転拒否候補。</summary>
    public const double CoverageSlack = 0.08;

    /// <summary>探索境界（min/max）からこの ms 未満なら境界近傍。</summary>
    public const double BoundaryMarginMs = 0.2;

    /// <summary>あり得ないレベルの遅延（5 ms 超）。</summary>
    public const double LargeDelayWarnMs = 5.0;

    /// <summary>10 ms 超で高警戒。</summary>
    public const double VeryLargeDelayWarnMs = 10.0;

    /// <summary>
    /// 位相コスト: 平均位相誤差 Score（0..1 高＝良い）を (1-score) にする。
    /// Score は <see cref="FullSubPhaseAlign"/> の Score と同じ尺度。
    /// </summary>
    public static double PhaseAlignmentCost(FullSubPhaseAlignCandidate c)
    {
        // A Score of 0.8 gives a cost of 0.2. The clamp keeps the cost inside 0..1 even if Score
        // falls outside that range.
        return Math.Clamp(1.0 - c.Score, 0.0, 1.0);
    }

    /// <summary>
    /// 遅延代: 絶対 delay len を正規化（0..1）する。
    /// 2 ms 以内は 0、 5 ms で 0.15、 10 ms で 0.5 へ急増。
    /// </summary>
    public static double DelayMagnitudePenalty(double absoluteDelayMs)
    {
        // Only the size of the delay counts, so -7 ms and +7 ms get the same penalty.
        double a = Math.Abs(absoluteDelayMs);
        // Zero, anything up to 2 ms, and NaN all return 0, because !(a > 0) is true for NaN.
        if (!(a > 0.0) || a <= 2.0)
        {
            return 0.0;
        }

        // 2..5 ms を 0 .. 0.15 にスケール（緩やか）
        if (a <= 5.0)
        {
            // For example, 3.5 ms gives 0.15 × 1.5/3 = 0.075.
            return 0.15 * ((a - 2.0) / (5.0 - 2.0));
        }

        // 5..10 ms を 0.15 .. 0.50 に急勾配
        if (a <= 10.0)
        {
            // For example, 7.5 ms gives 0.15 + 0.35 × 0.5 = 0.325.
            return 0.15 + 0.35 * ((a - 5.0) / (10.0 - 5.0));
        }

        // 10ms 超は 0.5 .. 1.0（上限）へ
        return Math.Clamp(0.50 + 0.50 * ((a - 10.0) / 10.0), 0.0, 1.0);
    }

    /// <summary>
    /// 推定 arrival 整合ペナルティ（弱いヒントのみ）。
    /// prior が無いときは 0。差が大きいほど 0..1（断定しない）。
    /// </summary>
    public static double PriorMismatchPenalty(double delayMs, double? arrivalPriorMs)
    {
        // A missing or non-finite prior adds no penalty, so the prior term only works when a
        // usable hint exists.
        if (!arrivalPriorMs.HasValue || !double.IsFinite(arrivalPriorMs.Value))
        {
            return 0.0;
        }

        double diff = Math.Abs(delayMs - arrivalPriorMs.Value);
        if (diff <= 2.0)
        {
            return 0.0;
        }

        if (diff <= 4.0)
        {
            // For example, a 3 ms gap gives 0.125, and the penalty reaches 0.25 at a 4 ms gap.
            return 0.25 * ((diff - 2.0) / 2.0);
        }

        // For example, an 8 ms gap gives 0.25 + 0.75 × 0.5 = 0.625, and gaps of 12 ms or more are
        // clamped to 1.0.
        return Math.Clamp(0.25 + 0.75 * ((diff - 4.0) / 8.0), 0.0, 1.0);
    }

    /// <summary>
    /// 曖昧ペナルティ: prior が無いとき探索境界近傍 / 位相サイクル境界近傍。
    /// </summary>
    public static double AmbiguityPenalty(bool nearSearchBoundary, bool cycleAmbiguousFamily)
    {
        // The result can only be 0, 0.45, 0.55 or 1.0.
        double p = 0.0;
        if (nearSearchBoundary)
        {
            p += 0.55;
        }

        if (cycleAmbiguousFamily)
        {
            p += 0.45;
        }

        return Math.Clamp(p, 0.0, 1.0);
    }

    /// <summary>
    /// 合成実用コストを算出する。（値が小さいほど良い・高々合计 1.0 程度を軸にする）
    /// </summary>
    public static double PracticalCost(
        double phaseCost,
        double delayPenalty,
        double priorPenalty,
        double ambiguityPenalty)
    {
        // The weights add up to 1.0, so a cost stays in 0..1 when every input does. For example,
        // 0.2 phase and 0.075 delay with no prior or ambiguity penalty gives 0.13 + 0.015 = 0.145.
        return WPhase * phaseCost + WDelay * delayPenalty + WPrior * priorPenalty + WAmbiguity * ambiguityPenalty;
    }

    /// <summary>
    /// 単一候補の実用コスト付き要素を返す。
    /// </summary>
    public static ScoredCandidate Score(
        FullSubPhaseAlignCandidate candidate,
        double? arrivalPriorMs,
        double searchMinMs,
        double searchMaxMs,
        bool cycleAmbiguousFamily)
    {
        // The prior and boundary terms are measured from this candidate's own DelayMs.
        double pc = PhaseAlignmentCost(candidate);
        double dp = DelayMagnitudePenalty(candidate.DelayMs);
        double prp = PriorMismatchPenalty(candidate.DelayMs, arrivalPriorMs);
        // Select passes the same ambiguity flag for both candidates, so this term only separates
        // them through boundary proximity.
        double ap = AmbiguityPenalty(
            IsNearSearchBoundary(candidate.DelayMs, searchMinMs, searchMaxMs),
            cycleAmbiguousFamily);
        double cost = PracticalCost(pc, dp, prp, ap);
        return new ScoredCandidate(candidate, pc, dp, prp, ap, cost);
    }

    /// <summary> 候補が探索境界にあるか。</summary>
    public static bool IsNearSearchBoundary(double delayMs, double searchMinMs, double searchMaxMs)
    {
        // The test is strict. With a -10 ms minimum, -9.85 ms counts as near the boundary but -9.8
        // ms does not.
        return Math.Abs(delayMs - searchMinMs) < BoundaryMarginMs ||
               Math.Abs(delayMs - searchMaxMs) < BoundaryMarginMs;
    }

    /// <summary>
    /// Normal / Invert の採用判定。 移す引数はフル探索の解像度ではなく
    /// サブサンプル遅延代になる。
    /// </summary>
    /// <param name="normal">通常極性の最良候補。</param>
    /// <param name="invert">反転極性の最良候補（null なら Keep）。</param>
    /// <param name="arrivalPriorMs">
    /// 推定 arrival 差分 (mm) を ms に換算したヒント。
    /// null なら prior 無し。
    /// </param>
    /// <param name="searchMinMs">FullSub 探索最小遅延 ms。</param>
    /// <param name="searchMaxMs">FullSub 探索最大遅延 ms。</param>
    /// <param name="cycleAmbiguous">位相サイクル境界近傍など曖昧因子があるか。</param>
    /// <param name="bandCoverage">プロファイル帯域の観測網羅 0..1。</param>
    /// <returns>極性推奨と理由キーおよび警告情報を含む結果。</returns>
    public static Selection Select(
        FullSubPhaseAlignCandidate normal,
        FullSubPhaseAlignCandidate? invert,
        double? arrivalPriorMs,
        double searchMinMs,
        double searchMaxMs,
        bool cycleAmbiguous,
        double bandCoverage)
    {
        // Both candidates are scored with the same prior, search range and ambiguity flag, so
        // their practical costs can be compared directly.
        var normalS = Score(normal, arrivalPriorMs, searchMinMs, searchMaxMs, cycleAmbiguous);
        var invertS = invert is null
            ? default(ScoredCandidate?)
            : Score(invert, arrivalPriorMs, searchMinMs, searchMaxMs, cycleAmbiguous);

        // This flag compares the normal candidate with the prior and is passed on to Finish, which
        // sets the returned flag from the winner.
        bool differsFromPrior = arrivalPriorMs.HasValue &&
                                Math.Abs(normal.DelayMs - arrivalPriorMs.Value) > 4.0;

        if (invertS is null)
        {
            // Without an inverted candidate, no rule below can run.
            return Finish(
                FullSubPolarityRecommendation.Keep,
                winner: normalS,
                normal: normalS,
                invert: null,
                "FullSubAlign_Reason_KeepOnly",
                differsFromPrior,
                arrivalPriorMs);
        }

        var inv = invertS.Value;

        // A positive value means inversion raises the mean absolute phase error by that many
        // degrees.
        double invertWorseDeg = inv.Candidate.MeanAbsDiffDeg - normal.MeanAbsDiffDeg;
        double absNormalMs = Math.Abs(normal.DelayMs);
        double absInvWorseMs = Math.Abs(inv.Candidate.DelayMs);
        double deltaDelayMs = absNormalMs - absInvWorseMs;
        // The 1e-6 floor avoids division by zero when the normal delay is 0 ms.
        double invRatio = absInvWorseMs / Math.Max(absNormalMs, 1e-6);

        // Inversion may lose up to 0.08 of coverage compared with normal. The 1e-9 absorbs
        // rounding at exactly that limit.
        bool coverageOk =
            inv.Candidate.Coverage + 1e-9 >= normal.Coverage - CoverageSlack;

        bool invertNearBoundary = IsNearSearchBoundary(inv.Candidate.DelayMs, searchMinMs, searchMaxMs);

        // Either condition is enough. Normal 4 ms to invert 2 ms saves 2 ms. Normal 3 ms to invert
        // 1.5 ms saves only 1.5 ms, but the ratio of 0.5 is at most 0.6, so it still counts.
        bool invertSavesDelay =
            deltaDelayMs >= MinDelaySaveMs ||
            (absNormalMs >= MinDelaySaveMs && invRatio <= MinDelaySaveRatio);

        bool invertWorsePhaseOk = invertWorseDeg <= MaxAcceptableInvertWorseDeg;
        bool invertPhaseClearlyBetter = invertWorseDeg <= -1.0;

        // Inversion may cost up to 0.040 more than normal and still count as favoured.
        bool practicalCostFavorsInvert = inv.PracticalCost <= normalS.PracticalCost + 0.040;

        // Each coverage value is checked against the same 0.6 constant that is used as the delay
        // ratio limit.
        bool lowCoverage =
            bandCoverage < MinDelaySaveRatio ||
            normal.Coverage < MinDelaySaveRatio ||
            inv.Candidate.Coverage < MinDelaySaveRatio;

        // 位相がはっきり悪化する反転は基本却下（Keep 推奨）。
        if (invertWorseDeg > HardRejectInvertWorseDeg)
        {
            // This check runs first, so no later rule sees an inversion that is more than 25°
            // worse.
            return Finish(
                FullSubPolarityRecommendation.Keep,
                winner: normalS,
                normal: normalS,
                invert: inv,
                "FullSubAlign_Reason_KeepPhaseClear",
                differsFromPrior,
                arrivalPriorMs);
        }

        // 位相が大きく改善する反転を優先。
        if (invertPhaseClearlyBetter && inv.PracticalCost + 0.010 < normalS.PracticalCost && coverageOk && !invertNearBoundary)
        {
            // Inversion wins outright here when it is at least 1° better in phase and at least
            // 0.010 cheaper, keeps coverage, and is not at a search edge.
            return Finish(
                FullSubPolarityRecommendation.CheckInvert,
                winner: inv,
                normal: normalS,
                invert: inv,
                "FullSubAlign_Reason_InvertClear",
                differsFromPrior ||
                (arrivalPriorMs.HasValue && Math.Abs(inv.Candidate.DelayMs - arrivalPriorMs.Value) > 4.0),
                arrivalPriorMs);
        }

        // 位相が許容範囲内かつ遅延が明確に減る反転を採用。
        if (coverageOk && !invertNearBoundary && invertWorsePhaseOk && invertSavesDelay && practicalCostFavorsInvert)
        {
            // A cost gap under 0.06 counts as too close to call when coverage is low or the cycle
            // is ambiguous.
            bool uncertainNear = Math.Abs(inv.PracticalCost - normalS.PracticalCost) < 0.06;
            if ((lowCoverage || cycleAmbiguous) && uncertainNear)
            {
                return Finish(
                    FullSubPolarityRecommendation.Uncertain,
                    winner: PreferLowerPractical(normalS, inv),
                    normal: normalS,
                    invert: inv,
                    "FullSubAlign_Reason_Uncertain",
                    differsFromPrior,
                    arrivalPriorMs);
            }

            return Finish(
                FullSubPolarityRecommendation.CheckInvert,
                winner: inv,
                normal: normalS,
                invert: inv,
                "FullSubAlign_Reason_InvertLessDelay",
                differsFromPrior ||
                (arrivalPriorMs.HasValue && Math.Abs(inv.Candidate.DelayMs - arrivalPriorMs.Value) > 4.0),
                arrivalPriorMs);
        }

        // 通常に delay 利得が十分ないなら Keep。（0.5 ms 未満の差は不採用）
        if (absInvWorseMs >= absNormalMs - 0.5 && invertWorseDeg >= -2.0)
        {
            // This is reached when inversion saves less than 0.5 ms and its phase is not at least
            // 2° better. For example, normal 3 ms and invert 2.6 ms: 2.6 ≥ 2.5, so the result is
            // Keep.
            return Finish(
                FullSubPolarityRecommendation.Keep,
                winner: normalS,
                normal: normalS,
                invert: inv,
                "FullSubAlign_Reason_Keep",
                differsFromPrior,
                arrivalPriorMs);
        }

        // 中間: 複数候補差が少なく十分な遅延利得なし → 不明或は実用コスト低い方。
        if (Math.Abs(inv.PracticalCost - normalS.PracticalCost) < 0.035 &&
            Math.Abs(invertWorseDeg) <= 8.0 &&
            deltaDelayMs >= 1.5 &&
            (lowCoverage || cycleAmbiguous))
        {
            // Here inversion saves at least 1.5 ms but failed the earlier checks, the costs are
            // within 0.035 and the phase within 8°, so weak data makes the result Uncertain.
            return Finish(
                FullSubPolarityRecommendation.Uncertain,
                winner: PreferLowerPractical(normalS, inv),
                normal: normalS,
                invert: inv,
                "FullSubAlign_Reason_Uncertain",
                differsFromPrior,
                arrivalPriorMs);
        }

        // 実用コストが低い方を選択
        var practicalWinner = PreferLowerPractical(normalS, inv);
        // Polarity and reason key follow the winner's own InvertPolarity flag, not which argument
        // it came from.
        var practicalPolarity = practicalWinner.Candidate.InvertPolarity
            ? FullSubPolarityRecommendation.CheckInvert
            : FullSubPolarityRecommendation.Keep;
        string practicalKey = practicalWinner.Candidate.InvertPolarity
            ? "FullSubAlign_Reason_InvertPractical"
            : "FullSubAlign_Reason_Keep";

        return Finish(
            practicalPolarity,
            winner: practicalWinner,
            normal: normalS,
            invert: inv,
            practicalKey,
            differsFromPrior,
            arrivalPriorMs);
    }

    /// <summary>
    /// Ties and differences within 1e-9 go to the first argument, which Select always passes as the
    /// normal candidate.
    /// </summary>
    private static ScoredCandidate PreferLowerPractical(ScoredCandidate a, ScoredCandidate b)
    {
        return b.PracticalCost + 1e-9 < a.PracticalCost ? b : a;
    }

    private static Selection Finish(
        FullSubPolarityRecommendation polarity,
        ScoredCandidate winner,
        ScoredCandidate normal,
        ScoredCandidate? invert,
        string reasonKey,
        bool differsFromPrior,
        double? arrivalPriorMs)
    {
        // The warnings describe the winner only. For example, a 7 ms winner sets LargeDelayWarning
        // but not VeryLargeDelayWarning.
        double absDelay = Math.Abs(winner.Candidate.DelayMs);
        bool large = absDelay > LargeDelayWarnMs;
        bool veryLarge = absDelay > VeryLargeDelayWarnMs;

        // The 4 ms limit matches the gap at which PriorMismatchPenalty starts its steeper rise.
        bool warn = arrivalPriorMs.HasValue && Math.Abs(winner.Candidate.DelayMs - arrivalPriorMs.Value) > 4.0;

        return new Selection(
            Polarity: polarity,
            Winner: winner,
            Normal: normal,
            Invert: invert,
            ReasonKey: reasonKey,
            LargeDelayWarning: large,
            VeryLargeDelayWarning: veryLarge,
            DiffersFromDelayPrior: warn);
    }

    /// <summary>実用コスト付き候補。</summary>
    public readonly record struct ScoredCandidate(
        FullSubPhaseAlignCandidate Candidate,
        double PhaseCost,
        double DelayPenalty,
        double PriorPenalty,
        double AmbiguityPenalty,
        double PracticalCost);

    /// <summary>Select の戻り値。</summary>
    public readonly record struct Selection(
        FullSubPolarityRecommendation Polarity,
        ScoredCandidate Winner,
        ScoredCandidate Normal,
        ScoredCandidate? Invert,
        string ReasonKey,
        bool LargeDelayWarning,
        bool VeryLargeDelayWarning,
        bool DiffersFromDelayPrior);
}
