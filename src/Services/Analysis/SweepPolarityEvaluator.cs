/*
 * Decides whether a sweep measurement shows normal, inverted, mixed or unknown polarity, and turns
 * that decision into operator reports and display strings. EvaluateStandardSweep builds the scores
 * once and then checks in order: a mixed or bass/treble conflict, an unknown fusion reason with no
 * direct-IR polarity, and finally the score-based decision policy. The two unknown paths first try
 * an IR-peak salvage. Every path of EvaluateStandardSweep ends in
 * SweepPolarityBaselinePolicy.Apply. ToReport maps a result to a MeasuredPolarityReport with fixed
 * thresholds and labels, and the Format methods render that report as a header, a reason line or a
 * badge word.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Normal vs inverted sweep-legend polarity — phase + Direct IR preview.</summary>
public static class SweepPolarityEvaluator
{
    /// <summary>
    /// Full pipeline from a measurement to a result. The order of the branches matters: a mixed
    /// verdict beats everything, and a fusion-level unknown beats the score decision. The fusion
    /// reason, when it is non-blank, replaces the policy's own reason in the output.
    /// </summary>
    public static SweepPolarityResult EvaluateStandardSweep(
        SweepMeasurementResult result,
        double alignmentCorrelation = double.NaN,
        SweepPolarityDecisionPolicy.Options? options = null,
        SweepPolarityTargetMode targetMode = SweepPolarityTargetMode.Auto,
        SweepPolarityAutoHint autoHint = SweepPolarityAutoHint.FullTwoWay)
    {
        // A null options value falls back to the policy defaults. All later calls share this one
        // instance.
        options ??= SweepPolarityDecisionPolicy.Default;
        // The stopwatch times only the score building. Because it is stopped before any
        // BuildTelemetry call, every telemetry object built below reports the same duration.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var scores = SweepPolarityScoreBuilder.Build(result, alignmentCorrelation, targetMode, autoHint);
        sw.Stop();

        // A Mixed direct-IR verdict or one of these conflict reasons short-circuits to a Mixed
        // result, even if the normal and inverted scores clearly favour one side.
        if (scores.DirectIrPolarity == MeasuredPolarityKind.Mixed ||
            scores.FusionReason is "BassTrebleMismatch" or "BassTreblePolarityMismatch" or "ir_phase_conflict")
        {
            // The reason can only be blank here when DirectIrPolarity is Mixed, so the result
            // still carries a bass/treble reason in that case.
            return SweepPolarityBaselinePolicy.Apply(WithSource(SweepPolarityResult.Mixed(
                string.IsNullOrWhiteSpace(scores.FusionReason) ? "BassTrebleMismatch" : scores.FusionReason,
                scores.PrimarySignedPeak,
                scores.SelectedMode,
                scores.ResolvedMode,
                scores.CrossoverStatus,
                scores.PrimaryDirectIrPreview,
                BuildTelemetry(sw, scores))));
        }

        // Both conditions must hold. If the fusion reason is an unknown-type reason but the direct
        // IR still has a polarity, control falls through to the score decision instead.
        if (IsUnknownFusionReason(scores.FusionReason)
            && scores.DirectIrPolarity == MeasuredPolarityKind.Unknown)
        {
            // Before giving up, the signed IR peak may still yield a capped, non-auto-apply
            // verdict.
            var salvaged = TrySalvageFromIrPeak(scores, alignmentCorrelation, BuildTelemetry(sw, scores));
            if (salvaged is not null)
                return SweepPolarityBaselinePolicy.Apply(WithSource(salvaged));

            return SweepPolarityBaselinePolicy.Apply(WithSource(SweepPolarityResult.Unknown(
                scores.FusionReason,
                scores.NormalScore,
                scores.InvertedScore,
                scores.SelectedMode,
                scores.ResolvedMode,
                scores.CrossoverStatus,
                scores.PrimarySignedPeak,
                scores.PrimaryDirectIrPreview,
                BuildTelemetry(sw, scores))));
        }

        // The policy compares the two scores, gated by phase validity and the number of valid
        // phase bins.
        var decision = SweepPolarityDecisionPolicy.Decide(
            scores.NormalScore,
            scores.InvertedScore,
            scores.PhaseDataValid,
            scores.ValidPhaseBinCount,
            options);

        // A score decision that stays unknown gets the same salvage attempt as a fusion-level
        // unknown.
        if (!decision.IsKnown)
        {
            var salvaged = TrySalvageFromIrPeak(scores, alignmentCorrelation, BuildTelemetry(sw, scores));
            if (salvaged is not null)
                return SweepPolarityBaselinePolicy.Apply(WithSource(salvaged));
            // The fusion reason wins whenever it is non-blank. Otherwise the policy's reason
            // explains the unknown result.
            var unknownReason = string.IsNullOrWhiteSpace(scores.FusionReason)
                ? decision.DecisionReason
                : scores.FusionReason;
            // Auto-apply is forced off. ToPolarityResult would also clear it, because the decision
            // is not known.
            return SweepPolarityBaselinePolicy.Apply(ToPolarityResult(
                decision with { DecisionReason = unknownReason },
                scores,
                canAutoApplyOverride: false,
                telemetry: BuildTelemetry(sw, scores)));
        }

        // Auto-apply needs all three gates: the score builder allows it, the decision allows it,
        // and the policy's auto-apply check passes.
        var canAuto = scores.AllowAutoApply
            && decision.CanAutoApply
            && SweepPolarityDecisionPolicy.ShouldAutoApply(decision, options);

        var reason = string.IsNullOrWhiteSpace(scores.FusionReason)
            ? decision.DecisionReason
            : scores.FusionReason;

        // The policy's tier is replaced by the score builder's ForcedTier. canAuto is set both on
        // the decision and as the override, so the two always agree.
        return SweepPolarityBaselinePolicy.Apply(ToPolarityResult(
            decision with
            {
                DecisionReason = reason,
                Tier = scores.ForcedTier,
                CanAutoApply = canAuto
            },
            scores,
            canAuto,
            BuildTelemetry(sw, scores)));
    }

    /// <summary>
    /// Same evaluation as EvaluateForOperatorDisplay: default options, Auto target mode and the
    /// FullTwoWay hint.
    /// </summary>
    public static MeasuredPolarityReport EvaluateForAcousticTf(SweepMeasurementResult result, double alignmentCorrelation = double.NaN)
        => ToReport(EvaluateStandardSweep(result, alignmentCorrelation));

    public static MeasuredPolarityReport EvaluateForOperatorDisplay(SweepMeasurementResult result, double alignmentCorrelation = double.NaN)
        => ToReport(EvaluateStandardSweep(result, alignmentCorrelation));

    /// <summary>
    /// Like the wrappers above, but with caller-supplied options. The target mode and hint stay at
    /// their defaults.
    /// </summary>
    public static MeasuredPolarityReport Evaluate(
        SweepMeasurementResult result,
        double alignmentCorrelation,
        SweepPolarityDecisionPolicy.Options options)
        => ToReport(EvaluateStandardSweep(result, alignmentCorrelation, options));

    /// <summary>
    /// Skips score building entirely. The report carries default target modes, zero peak, an empty
    /// preview and empty telemetry, and it assumes 8 valid phase bins unless told otherwise.
    /// </summary>
    public static MeasuredPolarityReport DecideFromScores(
        double normalScore,
        double invertedScore,
        bool phaseDataValid = true,
        int validPhaseBinCount = 8,
        SweepPolarityDecisionPolicy.Options? options = null)
    {
        var decision = SweepPolarityDecisionPolicy.Decide(
            normalScore, invertedScore, phaseDataValid, validPhaseBinCount, options);
        return ToReport(ToPolarityResult(decision));
    }

    /// <summary>
    /// Same as DecideFromScores, but stops at the result so the caller can inspect the fields
    /// before any report mapping.
    /// </summary>
    public static SweepPolarityResult DecideFromScoresAsResult(
        double normalScore,
        double invertedScore,
        bool phaseDataValid = true,
        int validPhaseBinCount = 8,
        SweepPolarityDecisionPolicy.Options? options = null)
    {
        var decision = SweepPolarityDecisionPolicy.Decide(
            normalScore, invertedScore, phaseDataValid, validPhaseBinCount, options);
        return ToPolarityResult(decision);
    }

    /// <summary>
    /// Uses the decision's own CanAutoApply flag, still cleared when the decision is unknown.
    /// </summary>
    public static SweepPolarityResult ToPolarityResult(SweepPolarityDecision decision)
        => ToPolarityResult(decision, null, decision.CanAutoApply);

    /// <summary>
    /// Derives PolaritySource from the reason string. Results built outside ToPolarityResult need
    /// this step to get a source.
    /// </summary>
    private static SweepPolarityResult WithSource(SweepPolarityResult result)
        => result with { PolaritySource = SweepPolaritySourceHelper.Resolve(result.DecisionReason) };

    /// <summary>
    /// Returns null unless a clear signed IR peak exists. The confidence is kept in a narrow band,
    /// so a salvaged verdict never auto-applies.
    /// </summary>
    private static SweepPolarityResult? TrySalvageFromIrPeak(
        SweepPolarityScoreBuilder.Scores scores,
        double alignmentCorrelation,
        SweepPolarityTelemetry telemetry)
    {
        // A NaN correlation (the default) does not block salvage. A finite one must have a
        // magnitude of at least 0.55, so -0.7 passes and 0.4 is rejected.
        if (double.IsFinite(alignmentCorrelation)
            && Math.Abs(alignmentCorrelation) < 0.55)
            return null;

        // The primary peak is preferred. The preview peak is consulted only when the primary is
        // non-finite or effectively zero (below 1e-12).
        var salvagedPeak = scores.PrimarySignedPeak;
        if (!double.IsFinite(salvagedPeak) || Math.Abs(salvagedPeak) < 1e-12)
        {
            if (scores.PrimaryDirectIrPreview.HasValidWaveform
                && double.IsFinite(scores.PrimaryDirectIrPreview.SignedPeak)
                && Math.Abs(scores.PrimaryDirectIrPreview.SignedPeak) >= 1e-12)
            {
                salvagedPeak = scores.PrimaryDirectIrPreview.SignedPeak;
            }
        }

        // Neither source gave a usable peak.
        if (!double.IsFinite(salvagedPeak) || Math.Abs(salvagedPeak) < 1e-12)
            return null;

        if (!scores.PrimaryDirectIrPreview.HasValidWaveform
            && scores.DirectPeakDominance < 0.28)
            return null;

        // Direct-peak dominance must reach 0.28 whatever the waveform state.
        if (scores.DirectPeakDominance < 0.28)
            return null;

        // This is stricter than the 1e-12 check above. A primary peak of 1e-6 skips the preview
        // fallback and is then rejected here.
        const double minMagnitude = 1e-4;
        if (Math.Abs(salvagedPeak) < minMagnitude)
            return null;

        // The sign of the peak alone picks the polarity. Zero cannot reach this line.
        var kind = salvagedPeak > 0
            ? MeasuredPolarityKind.Positive
            : MeasuredPolarityKind.Negative;

        // Low-but-not-zero confidence, never exceeds Medium tier.
        var salvageConfidence = Math.Max(0.50, Math.Min(0.58,
            0.48 + Math.Clamp(scores.DirectPeakDominance, 0, 1) * 0.12));
        // The confidence is 0.48 + 0.12 × dominance, clamped to [0.50, 0.58]. Dominance 0.5 gives
        // 0.54, and dominance 1 gives 0.60, capped to 0.58. Since dominance is at least 0.28 here,
        // the lowest value is about 0.5136.
        var margin = 0.08;
        // The winning side gets the confidence and the losing side 0.08 less, for example 0.54
        // versus 0.46. This matches ScoreMargin.
        var nScore = kind == MeasuredPolarityKind.Positive ? salvageConfidence : Math.Max(0, salvageConfidence - margin);
        var iScore = kind == MeasuredPolarityKind.Negative ? salvageConfidence : Math.Max(0, salvageConfidence - margin);

        // The tier is fixed at Medium and auto-apply is off. The caller passes this through
        // WithSource, which replaces this PolaritySource with whatever the resolver returns for
        // "acoustic_ir_peak_salvage".
        return new SweepPolarityResult
        {
            DetectedPolarity = kind,
            NormalScore = nScore,
            InvertedScore = iScore,
            BestScore = salvageConfidence,
            ScoreMargin = margin,
            DecisionConfidence = salvageConfidence,
            IsDecisionValid = true,
            DecisionReason = "acoustic_ir_peak_salvage",
            ConfidenceTier = SweepPolarityConfidenceTier.Medium,
            CanAutoApply = false,
            SelectedTargetMode = scores.SelectedMode,
            ResolvedTargetMode = scores.ResolvedMode,
            CrossoverStatus = scores.CrossoverStatus,
            PrimarySignedPeak = salvagedPeak,
            PrimaryDirectIrPreview = scores.PrimaryDirectIrPreview,
            Telemetry = telemetry,
            PolaritySource = SweepPolaritySourceKind.DirectIr,
            DirectIrPolarity = kind,
            PhaseDualScorePolarity = scores.PhaseDualScorePolarity
        };
    }

    /// <summary>
    /// Copies the decision into a result. DecisionConfidence equals BestScore. Auto-apply requires
    /// both the override and a known decision. With null scores, every score-derived field takes a
    /// neutral default.
    /// </summary>
    private static SweepPolarityResult ToPolarityResult(
        SweepPolarityDecision decision,
        SweepPolarityScoreBuilder.Scores? scores,
        bool canAutoApplyOverride,
        SweepPolarityTelemetry? telemetry = null)
    {
        var decisionReason = decision.DecisionReason;
        return new SweepPolarityResult
        {
            DetectedPolarity = decision.Kind,
            NormalScore = decision.NormalScore,
            InvertedScore = decision.InvertedScore,
            BestScore = decision.BestScore,
            ScoreMargin = decision.ScoreMargin,
            DecisionConfidence = decision.BestScore,
            IsDecisionValid = decision.IsKnown,
            DecisionReason = decisionReason,
            ConfidenceTier = decision.Tier,
            CanAutoApply = canAutoApplyOverride && decision.IsKnown,
            SelectedTargetMode = scores?.SelectedMode ?? SweepPolarityTargetMode.Auto,
            ResolvedTargetMode = scores?.ResolvedMode ?? SweepPolarityTargetMode.FullTwoWay,
            CrossoverStatus = scores?.CrossoverStatus ?? SweepPolarityCrossoverStatus.None,
            PrimarySignedPeak = scores?.PrimarySignedPeak ?? 0,
            PrimaryDirectIrPreview = scores?.PrimaryDirectIrPreview ?? SweepPolarityDirectIrPreview.Empty,
            Telemetry = telemetry ?? SweepPolarityTelemetry.Empty,
            PolaritySource = SweepPolaritySourceHelper.Resolve(decisionReason),
            DirectIrPolarity = scores?.DirectIrPolarity ?? MeasuredPolarityKind.Unknown,
            PhaseDualScorePolarity = scores?.PhaseDualScorePolarity ?? MeasuredPolarityKind.Unknown
        };
    }

    /// <summary>
    /// Mixed results are handled first, then unknown ones, and the rest map onto Positive or
    /// non-Positive labels. The 0.5 and 0.65 thresholds are written as constants, not read from any
    /// options.
    /// </summary>
    public static MeasuredPolarityReport ToReport(SweepPolarityResult result)
    {
        var confidence = result.DecisionConfidence;

        // The tier label is used only for known results. Unknown results show "Low" instead.
        var tierLabel = SweepPolarityDecisionPolicy.FormatTierLabelVi(result.ConfidenceTier);
        var confidenceLabel = result.IsKnown ? tierLabel : "Low";

        // Checks both the result's own mixed flag and the detected kind.
        if (result.IsMixed || result.DetectedPolarity == MeasuredPolarityKind.Mixed)
        {
            // Surface the canonical Bass-Treble-mismatch sentinel when no specific fusion reason
            // has been recorded.
            var mixedReason = string.IsNullOrWhiteSpace(result.DecisionReason)
                ? "BassTrebleMismatch"
                : result.DecisionReason;
            // A mixed report always has the label "Low", the tier Insufficient and auto-apply off,
            // whatever the result held.
            return new MeasuredPolarityReport
            {
                Kind = MeasuredPolarityKind.Mixed,
                Confidence = confidence,
                ConfidenceLabel = "Low",
                Convention = "CORR_SIGN_AT_DELAY_PLUS_IR_LOBE_WITH_MID_BAND_PHASE_FALLBACK",
                DalvevoPolarityRecommendation = "DALVEVO_Unknown_ManualCheck",
                InvertFirTapsForDalvevo = false,
                DisplayLine = "Polarity: Mixed",
                ShortLabel = "Mixed",
                NormalPolarityScore = result.NormalScore,
                InvertedPolarityScore = result.InvertedScore,
                PolarityBestScore = result.BestScore,
                PolarityScoreMargin = result.ScoreMargin,
                PolarityDecisionThreshold = 0.5,
                PolarityAutoApplyThreshold = 0.65,
                PolarityDecisionReason = mixedReason,
                CanAutoApplyPolarity = false,
                ConfidenceTier = SweepPolarityConfidenceTier.Insufficient
            };
        }

        if (!result.IsKnown)
        {
            // An unknown report keeps the result's tier and reason but never allows auto-apply.
            return new MeasuredPolarityReport
            {
                Kind = MeasuredPolarityKind.Unknown,
                Confidence = confidence,
                ConfidenceLabel = confidenceLabel,
                Convention = "CORR_SIGN_AT_DELAY_PLUS_IR_LOBE_WITH_MID_BAND_PHASE_FALLBACK",
                DalvevoPolarityRecommendation = "DALVEVO_Unknown_ManualCheck",
                InvertFirTapsForDalvevo = false,
                DisplayLine = "Polarity: Unknown",
                ShortLabel = "Unknown",
                NormalPolarityScore = result.NormalScore,
                InvertedPolarityScore = result.InvertedScore,
                PolarityBestScore = result.BestScore,
                PolarityScoreMargin = result.ScoreMargin,
                PolarityDecisionThreshold = 0.5,
                PolarityAutoApplyThreshold = 0.65,
                PolarityDecisionReason = result.DecisionReason,
                CanAutoApplyPolarity = false,
                ConfidenceTier = result.ConfidenceTier
            };
        }

        var kind = result.DetectedPolarity;
        // Every known kind other than Positive maps to "DALVEVO_Invert" and the (-) labels.
        // InvertFirTapsForDalvevo stays false in every branch.
        return new MeasuredPolarityReport
        {
            Kind = kind,
            Confidence = confidence,
            ConfidenceLabel = confidenceLabel,
            Convention = "CORR_SIGN_AT_DELAY_PLUS_IR_LOBE_WITH_MID_BAND_PHASE_FALLBACK",
            DalvevoPolarityRecommendation = kind == MeasuredPolarityKind.Positive ? "DALVEVO_Normal" : "DALVEVO_Invert",
            InvertFirTapsForDalvevo = false,
            DisplayLine = kind == MeasuredPolarityKind.Positive ? "Polarity (+)" : "Polarity (-)",
            ShortLabel = kind == MeasuredPolarityKind.Positive ? "Positive (+)" : "Negative (−)",
            NormalPolarityScore = result.NormalScore,
            InvertedPolarityScore = result.InvertedScore,
            PolarityBestScore = result.BestScore,
            PolarityScoreMargin = result.ScoreMargin,
            PolarityDecisionThreshold = 0.5,
            PolarityAutoApplyThreshold = 0.65,
            PolarityDecisionReason = result.DecisionReason,
            CanAutoApplyPolarity = result.CanAutoApply,
            ConfidenceTier = result.ConfidenceTier
        };
    }

    /// <summary>
    /// Convenience path from a bare decision to a report, with no score details.
    /// </summary>
    public static MeasuredPolarityReport ToReport(SweepPolarityDecision decision)
        => ToReport(ToPolarityResult(decision));

    /// <summary>
    /// One operator line for <see cref="MeasuredPolarityReport"/> — a reason clause or the confidence line.
    /// </summary>
    public static string FormatOperatorConfidenceLine(MeasuredPolarityReport report)
    {
        // The same fallback to "BassTrebleMismatch" as in ToReport, shown in brackets after the
        // reason.
        if (report.IsMixed || report.Kind == MeasuredPolarityKind.Mixed)
            return $"Lý do: Bass/Treble polarity mismatch [{(string.IsNullOrWhiteSpace(report.PolarityDecisionReason) ? "BassTrebleMismatch" : report.PolarityDecisionReason)}]";

        if (!report.IsKnown)
        {
            // A null reason becomes empty, so the string checks below never see null.
            var unknownReason = report.PolarityDecisionReason ?? string.Empty;
            // Exact matches are tried first, then the prefix and substring patterns. For example,
            // "insufficient_data;x" misses the exact arms and matches the prefix arm.
            var clause = unknownReason switch
            {
                "score_margin_too_small" =>
                    "Lý do: Điểm hai ứng viên quá gần nhau",
                "best_score_below_threshold" =>
                    "Lý do: Điểm tin cậy dưới 50%",
                "BassTreblePolarityMismatch" or "BassTrebleMismatch" =>
                    "Lý do: Bass và Treble ngược cực",
                "insufficient_votes" or "group_conflict" or "primary_invalid" =>
                    "Lý do: Ứng viên dải tần không thống nhất",
                "DirectPeakNearEdge" or "PrimaryCandidateInvalid" =>
                    "Lý do: Direct onset không đủ rõ",
                "DirectPeakDominanceLow" =>
                    "Lý do: Đỉnh xung trực tiếp chưa nổi trội so với lobe ngược/ringing",
                "MarginTooLow" =>
                    "Lý do: Correlation/margin dưới ngưỡng onset",
                "PhaseGateFailed" =>
                    "Lý do: Phase gate không đạt",
                "ir_phase_conflict" =>
                    "Lý do: Direct IR và phase không đồng thuận",
                "insufficient_phase_bins" or "phase_invalid" =>
                    "Lý do: Dữ liệu phase chưa đủ",
                "insufficient_data" or "no_result" =>
                    "Lý do: Chưa đủ dữ liệu cực tính",
                _ when unknownReason.StartsWith("insufficient_data;", StringComparison.Ordinal) =>
                    "Lý do: Chưa đủ dữ liệu cực tính",
                _ when unknownReason.Contains("BassVoteInsufficient", StringComparison.Ordinal) ||
                       unknownReason.Contains("TrebleVoteInsufficient", StringComparison.Ordinal) =>
                    "Lý do: Phiếu Bass/Treble không đủ",
                _ =>
                    "Lý do: Chưa đủ điều kiện xác định cực tính"
            };

            // Any non-blank raw reason is appended in brackets. A blank reason gives the default
            // clause alone.
            return string.IsNullOrWhiteSpace(unknownReason)
                ? clause
                : $"{clause} [{unknownReason}]";
        }

        // For known results, the source resolved from the reason decides the line:
        // DirectIrConflict and Insufficient get a detail line, and every other source shows the
        // best score with its tier.
        var source = SweepPolaritySourceHelper.Resolve(report.PolarityDecisionReason);
        if (source is SweepPolaritySourceKind.DirectIrConflict
            or SweepPolaritySourceKind.Insufficient)
        {
            return SweepPolaritySourceHelper.FormatConfidenceDetailVi(report.ConfidenceTier, source);
        }

        return SweepPolarityDecisionPolicy.FormatConfidenceDisplayLine(
            report.PolarityBestScore,
            report.ConfidenceTier);
    }

    /// <summary>Operator header line (no internal method token).</summary>
    public static string FormatOperatorPolarityLineVi(MeasuredPolarityReport report)
    {
        // The mixed check comes first, then unknown, then the localized kind word.
        if (report.IsMixed || report.Kind == MeasuredPolarityKind.Mixed)
            return "Cực tính: HỖN HỢP";
        return !report.IsKnown
            ? "Cực tính: CHƯA XÁC ĐỊNH"
            : $"Cực tính: {SweepPolarityDecisionPolicy.FormatPolarityKindVi(report.Kind)}";
    }

    /// <summary>Operator VI word for mini-IR polarity badge.</summary>
    public static string FormatOperatorPolarityValue(MeasuredPolarityReport? report)
    {
        // A null report, or an unknown kind, falls to the last arm.
        return report?.Kind switch
        {
            MeasuredPolarityKind.Positive => "THUẬN",
            MeasuredPolarityKind.Negative => "ĐẢO",
            MeasuredPolarityKind.Mixed => "HỖN HỢP",
            _ => "CHƯA XÁC ĐỊNH"
        };
    }

    /// <summary>
    /// A blank reason returns false, so a missing fusion reason never triggers the early unknown
    /// path. Matching is exact and ordinal, except for the two prefix checks and the two substring
    /// checks.
    /// </summary>
    private static bool IsUnknownFusionReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return false;
        return reason is "insufficient_data"
            or "ir_phase_conflict"
            or "no_result"
            or "primary_invalid"
            or "PhaseGateFailed"
            or "group_conflict"
            or "insufficient_votes"
            or "DirectPeakNearEdge"
            or "PrimaryCandidateInvalid"
            or "DirectPeakDominanceLow"
            or "acoustic_onset_unclear"
            or "MarginTooLow"
            or "acoustic_onset_dominance_low"
            or "acoustic_onset_near_edge"
            || reason.StartsWith("insufficient_data;", StringComparison.Ordinal)
            || reason.StartsWith("PrimaryCandidateInvalid", StringComparison.Ordinal)
            || reason.Contains("BassVoteInsufficient", StringComparison.Ordinal)
            || reason.Contains("TrebleVoteInsufficient", StringComparison.Ordinal);
    }

    /// <summary>
    /// publishCount and stale default to 0, and no call in this class passes other values. The
    /// preview point count comes from the primary preview's samples.
    /// </summary>
    private static SweepPolarityTelemetry BuildTelemetry(System.Diagnostics.Stopwatch sw, SweepPolarityScoreBuilder.Scores scores, int publishCount = 0, int stale = 0)
        => new()
        {
            PolarityWorkerDurationMs = sw.Elapsed.TotalMilliseconds,
            PolarityBandsEvaluated = scores.PolarityBandsEvaluated,
            PolarityEarlyExitCount = scores.PolarityEarlyExitCount,
            PolarityFftSize = scores.PolarityFftSize,
            MiniIrPreviewPointCount = scores.PrimaryDirectIrPreview.Samples.Count,
            MiniIrUiPublishCount = publishCount,
            StalePolarityResultSkipped = stale
        };
}
