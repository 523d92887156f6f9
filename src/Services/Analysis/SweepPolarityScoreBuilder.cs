/*
 * Decides whether a measured sweep's impulse response has normal or inverted polarity and packages
 * the verdict, confidence, diagnostics and a preview waveform as a Scores value. Build resolves
 * the target mode, prefers the gated impulse response, and creates one FFT workspace that every
 * onset and octave-band analysis in the call shares. It then takes one of three routes: an
 * acoustic onset-only path for delayed measurements, a single octave-group vote for Sub,
 * BassWoofer or Treble, or a full two-way ladder that weighs a system-onset candidate against bass
 * and treble group votes. When those are inconclusive, a broadband complex-phase scorer and an
 * onset-sign salvage act as fallbacks, and a definite band or onset verdict is cross-checked
 * against that phase score. On every path after the workspace exists, EnsurePreview runs last so
 * the result carries a waveform whenever one can be built.
 */
namespace MineLix.Services.Analysis;

using MineLix.Models;

/// <summary>
/// v3 分频感知极性评分（fast：early exit + workspace 复用）。
/// </summary>
public static class SweepPolarityScoreBuilder
{
    public const double QuickFullMinFrequencyHz = 50d;
    public const double QuickFullMaxFrequencyHz = 20000d;

    public const double PhaseCandidateLowHz = 100d;
    public const double PhaseCandidateHighHz = 5000d;

    public const double OnsetOnlyMinCorrelation = 0.55;
    public const double OnsetOnlyMinDominance = 0.55;
    /// <summary>
    /// Minimum absolute measured delay, in milliseconds, for a result to be treated as an acoustic
    /// air-path measurement; ShouldUseAcousticSystemOnsetOnly returns false below it.
    /// </summary>
    public const double AcousticAirPathMinDelayMs = 2d;
    /// <summary>
    /// Smallest absolute signed onset peak accepted as a polarity cue by the acoustic onset and
    /// salvage paths; smaller peaks are rejected, or replaced by the preview peak in the salvage
    /// path.
    /// </summary>
    public const double AcousticMinUsablePeak = 0.0001;
    /// <summary>
    /// Dominance floor an onset peak must reach to decide polarity; ResolveOnsetMinDominance also
    /// uses it when correlation permits onset use, and raises the floor to 0.40 otherwise.
    /// </summary>
    public const double AcousticOnsetMinDominance = 0.28;

    /// <summary>
    /// Convenience overload: Auto mode with a full two-way hint, so unless the onset-only route
    /// applies, the result comes from the full two-way ladder or from whichever mode the catalog
    /// resolves the pair to.
    /// </summary>
    public static Scores Build(SweepMeasurementResult result, double alignmentCorrelation)
        => Build(result, alignmentCorrelation, SweepPolarityTargetMode.Auto, SweepPolarityAutoHint.FullTwoWay);

    /// <summary>
    /// Returns a "no_result" Empty score when the result is null, has no usable impulse response,
    /// or the workspace cannot be built. Otherwise it routes to the onset-only builder or to the
    /// mode-specific builder, optionally fuses a definite verdict with the complex-phase score, and
    /// finishes with EnsurePreview. The selected and resolved modes are both written into every
    /// result, so callers can tell which mode actually produced the decision.
    /// </summary>
    public static Scores Build(
        SweepMeasurementResult result,
        double alignmentCorrelation,
        SweepPolarityTargetMode selectedMode,
        SweepPolarityAutoHint autoHint)
    {
        // The mode is resolved before any validation so that even the early "no_result" returns
        // report both the selected and the resolved mode.
        var resolvedMode = SweepPolarityTargetCatalog.Resolve(selectedMode, autoHint);
        // The gated response is used only when it is non-empty; otherwise the raw ImpulseResponse
        // is taken, which may itself be null or empty and is rejected just below.
        var ir = result?.GatedImpulseResponse is { Length: > 0 } gated ? gated : result?.ImpulseResponse;
        // This null check must stay ahead of ShouldUseAcousticSystemOnsetOnly, which reads result
        // properties without checking result for null.
        if (result is null || ir is not { Length: > 0 })
            return Empty("no_result", selectedMode, resolvedMode);

        // A single workspace is reused by every onset and octave analysis below instead of redoing
        // FFT setup per band; failure to build it is reported exactly like a missing response.
        var ws = SweepPolarityFftWorkspace.TryCreate(result);
        if (ws is null)
            return Empty("no_result", selectedMode, resolvedMode);

        var nyquist = ws.SampleRate * 0.5;
        var corr = alignmentCorrelation;
        // The onset-only route needs a delayed, well-correlated measurement and either an Auto
        // selection (whatever it resolves to) or a resolved FullTwoWay or CrossoverCheck mode; an
        // explicit choice that resolves to Sub, BassWoofer or Treble keeps its band vote even when
        // the measurement is delayed.
        var onsetOnly = ShouldUseAcousticSystemOnsetOnly(result, corr)
            && (selectedMode == SweepPolarityTargetMode.Auto
                || resolvedMode == SweepPolarityTargetMode.FullTwoWay
                || resolvedMode == SweepPolarityTargetMode.CrossoverCheck);

        // Acoustic (delayed) 强制 onset-only / preview；不得做 100–5kHz 相位 vote。
        if (onsetOnly)
        {
            // The onset-only result goes straight to EnsurePreview and is never fused with the
            // phase score below.
            var r = BuildAcousticSystemOnsetOnly(ws, result, selectedMode, resolvedMode, corr);
            return EnsurePreview(ws, r);
        }

        Scores scores;
        // Each single-group mode votes over its catalog centers around a fixed primary band (80,
        // 500 or 4000 Hz); any resolved mode not listed falls to the default branch, which is
        // scored as FullTwoWay and reports FullTwoWay as the resolved mode.
        switch (resolvedMode)
        {
            case SweepPolarityTargetMode.Sub:
                scores = BuildSingleGroup(ws, result, selectedMode, resolvedMode,
                    SweepPolarityTargetCatalog.SubCentersHz, primaryHz: 80d, nyquist);
                break;
            case SweepPolarityTargetMode.BassWoofer:
                scores = BuildSingleGroup(ws, result, selectedMode, resolvedMode,
                    SweepPolarityTargetCatalog.BassCentersHz, primaryHz: 500d, nyquist);
                break;
            case SweepPolarityTargetMode.Treble:
                scores = BuildSingleGroup(ws, result, selectedMode, resolvedMode,
                    SweepPolarityTargetCatalog.TrebleCentersHz, primaryHz: 4000d, nyquist);
                break;
            case SweepPolarityTargetMode.CrossoverCheck:
                // CrossoverCheck runs the same two-way ladder as FullTwoWay and additionally votes
                // on the crossover centers to fill CrossoverStatus.
                scores = BuildFullTwoWay(ws, result, selectedMode, resolvedMode, nyquist, corr, evaluateCrossover: true);
                break;
            case SweepPolarityTargetMode.FullTwoWay:
                scores = BuildFullTwoWay(ws, result, selectedMode, resolvedMode, nyquist, corr, evaluateCrossover: false);
                break;
            default:
                scores = BuildFullTwoWay(ws, result, selectedMode, SweepPolarityTargetMode.FullTwoWay, nyquist, corr, evaluateCrossover: false);
                break;
        }

        // Fusion only runs for a definite Positive or Negative verdict. Results whose reason
        // contains "phase_fallback" already come from the phase scorer, and those tagged
        // "acoustic_system_onset" keep the onset-only rule, so both are skipped. Other
        // onset-derived reasons such as "full_acoustic_onset_salvage" or
        // "full_acoustic_onset_overrides_bands" contain neither substring and are therefore still
        // fused.
        if (scores.DirectIrPolarity is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative
            && !scores.FusionReason.Contains("phase_fallback", StringComparison.OrdinalIgnoreCase)
            && !scores.FusionReason.Contains("acoustic_system_onset", StringComparison.OrdinalIgnoreCase))
        {
            // Fusion can keep the verdict, raise its tier, or replace it with a Mixed result when
            // the phase score disagrees strongly.
            scores = FuseIrWithPhase(scores, result);
        }

        return EnsurePreview(ws, scores);
    }

    /// <summary>
    /// Returns true only when a finite delay with absolute value of at least 2 ms is found and the
    /// alignment correlation is either non-finite or has an absolute value of at least 0.45. The
    /// delay comes from TotalMeasuredDelayMs when that is finite and non-negative, otherwise from
    /// CorrelationAlignmentDelayMsRefined. Example: total delay NaN, refined delay -3.1 ms and
    /// correlation 0.6 gives true, while a correlation of 0.3 gives false. The caller must pass a
    /// non-null result.
    /// </summary>
    public static bool ShouldUseAcousticSystemOnsetOnly(
        SweepMeasurementResult result,
        double alignmentCorrelation)
    {
        var deltaMs = result.TotalMeasuredDelayMs;
        if (!double.IsFinite(deltaMs) || deltaMs < 0)
            deltaMs = result.CorrelationAlignmentDelayMsRefined;

        if (!double.IsFinite(deltaMs) || Math.Abs(deltaMs) < AcousticAirPathMinDelayMs)
            return false;

        // A non-finite correlation does not block the acoustic route; only a finite weak
        // correlation does.
        if (double.IsFinite(alignmentCorrelation) && Math.Abs(alignmentCorrelation) < 0.45)
            return false;

        return true;
    }

    /// <summary>
    /// Has three outcomes: a definite onset sign gives a Medium-tier verdict tagged
    /// "acoustic_system_onset"; otherwise a definite phase-fallback verdict is used; otherwise an
    /// Unknown, Insufficient-tier result explains why the onset was rejected. Auto-apply is never
    /// allowed on this path.
    /// </summary>
    private static Scores BuildAcousticSystemOnsetOnly(
        SweepPolarityFftWorkspace ws,
        SweepMeasurementResult result,
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved,
        double alignmentCorrelation)
    {
        // The analysis window returned here feeds the preview, so the displayed waveform is the
        // same one the onset was judged on.
        var onset = ws.AnalyzeSystemOnset(out var window);
        var preview = BuildPreview(window, onset, ws.SampleRate);

        if (TryResolveAcousticOnsetPolarity(onset, out var kind, out var peak))
        {
            var meas = kind;
            // This works out to Math.Max(0.58, confidence): a confidence of 0.40 becomes 0.58,
            // while 0.80 stays 0.80.
            var conf = Math.Max(0.58, onset.CandidateConfidence > 0 ? onset.CandidateConfidence : 0.58);
            var margin = 0.12;
            const int bins = 8;

            // The copy is forced valid and given the deciding sign and peak so that BuildKnown
            // reports the same peak that produced the verdict.
            var applied = onset with { SignedPeak = peak, Polarity = kind, IsValid = true };
            return BuildKnown(meas, conf, margin, bins, applied, selected, resolved,
                SweepPolarityCrossoverStatus.InsufficientData,
                reason: "acoustic_system_onset",
                allowAutoApply: false,
                forcedTier: SweepPolarityConfidenceTier.Medium,
                preview: preview,
                bandsEvaluated: 1,
                earlyExits: 0,
                fftSize: ws.FftSize);
        }

        // Only a definite phase result is taken here; a Mixed result from the fallback is
        // discarded and the method falls through to the Unknown result below.
        if (TryBuildPhaseFallbackScores(
                result, selected, resolved,
                SweepPolarityCrossoverStatus.InsufficientData,
                onset, preview, bands: 1, early: 0, fftSize: ws.FftSize) is { } phaseScores
            && phaseScores.DirectIrPolarity is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative)
        {
            return phaseScores;
        }

        // The reason names a near-edge peak first, then low dominance; any other rejection, such
        // as a tiny or non-finite peak with adequate dominance, is reported as
        // "acoustic_onset_unclear".
        return new Scores
        {
            NormalScore = 0,
            InvertedScore = 0,
            PhaseDataValid = false,
            ValidPhaseBinCount = 0,
            DirectIrPolarity = MeasuredPolarityKind.Unknown,
            PhaseDualScorePolarity = MeasuredPolarityKind.Unknown,
            PhaseBestScore = 0,
            PhaseMargin = 0,
            DirectPeakDominance = onset.PeakDominance,
            FusionReason = onset.PeakNearEdge ? "acoustic_onset_near_edge"
                : onset.PeakDominance < AcousticOnsetMinDominance ? "acoustic_onset_dominance_low"
                : "acoustic_onset_unclear",
            SelectedMode = selected,
            ResolvedMode = resolved,
            CrossoverStatus = SweepPolarityCrossoverStatus.InsufficientData,
            PrimarySignedPeak = onset.SignedPeak,
            AllowAutoApply = false,
            ForcedTier = SweepPolarityConfidenceTier.Insufficient,
            PrimaryDirectIrPreview = preview,
            PolarityBandsEvaluated = 1,
            PolarityEarlyExitCount = 0,
            PolarityFftSize = ws.FftSize,
        };
    }

    /// <summary>
    /// 声学 onset：非近边、|peak|≥1e-4 且 dominance≥0.28 时，按带符号 peak 判定极性。
    /// </summary>
    private static bool TryResolveAcousticOnsetPolarity(
        SweepDirectIrPolarityAnalyzer.Candidate onset,
        out MeasuredPolarityKind kind,
        out double peak)
    {
        kind = MeasuredPolarityKind.Unknown;
        // The raw signed peak is always written out, even when the method returns false.
        peak = onset.SignedPeak;

        if (onset.PeakNearEdge)
            return false;

        if (!double.IsFinite(peak) || Math.Abs(peak) < AcousticMinUsablePeak)
            return false;

        if (onset.PeakDominance < AcousticOnsetMinDominance)
            return false;

        // Zero cannot reach this line because peaks below 1e-4 in absolute value were rejected
        // above.
        kind = peak > 0 ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
        return true;
    }

    /// <summary>
    /// Keeps the scores as they are when they already carry a valid waveform, or when the workspace
    /// cannot build a valid broadband preview either. Otherwise it returns a copy with the
    /// broadband preview attached.
    /// </summary>
    private static Scores EnsurePreview(SweepPolarityFftWorkspace ws, Scores scores)
    {
        if (scores.PrimaryDirectIrPreview.HasValidWaveform)
            return scores;

        var preview = ws.BuildBroadbandPreview();
        if (!preview.HasValidWaveform)
            return scores;

        // All fields are copied unchanged except the preview and PrimarySignedPeak; the existing
        // peak is kept unless it is non-finite or its absolute value is at most 1e-15, in which
        // case the preview's signed peak is used.
        return new Scores
        {
            NormalScore = scores.NormalScore,
            InvertedScore = scores.InvertedScore,
            PhaseDataValid = scores.PhaseDataValid,
            ValidPhaseBinCount = scores.ValidPhaseBinCount,
            DirectIrPolarity = scores.DirectIrPolarity,
            PhaseDualScorePolarity = scores.PhaseDualScorePolarity,
            PhaseBestScore = scores.PhaseBestScore,
            PhaseMargin = scores.PhaseMargin,
            DirectPeakDominance = scores.DirectPeakDominance,
            FusionReason = scores.FusionReason,
            SelectedMode = scores.SelectedMode,
            ResolvedMode = scores.ResolvedMode,
            CrossoverStatus = scores.CrossoverStatus,
            PrimarySignedPeak = double.IsFinite(scores.PrimarySignedPeak) && Math.Abs(scores.PrimarySignedPeak) > 1e-15
                ? scores.PrimarySignedPeak
                : preview.SignedPeak,
            AllowAutoApply = scores.AllowAutoApply,
            ForcedTier = scores.ForcedTier,
            PrimaryDirectIrPreview = preview,
            PolarityBandsEvaluated = scores.PolarityBandsEvaluated,
            PolarityEarlyExitCount = scores.PolarityEarlyExitCount,
            PolarityFftSize = scores.PolarityFftSize,
        };
    }

    /// <summary>
    /// Scores one octave group by a single early-exit vote. Build's three calls leave
    /// evaluateCrossover false, so CrossoverStatus is NotApplicable for these modes.
    /// </summary>
    private static Scores BuildSingleGroup(
        SweepPolarityFftWorkspace ws,
        SweepMeasurementResult result,
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved,
        IReadOnlyList<double> centers,
        double primaryHz,
        double nyquist,
        bool evaluateCrossover = false)
    {
        var vote = VoteGroupEarlyExit(ws, result, centers, primaryHz);
        var xover = evaluateCrossover
            ? EvaluateCrossoverStatus(ws, result)
            : SweepPolarityCrossoverStatus.NotApplicable;

        // An invalid vote yields Unknown at the Insufficient tier but keeps the vote's reason
        // ("primary_invalid", "group_conflict" or "insufficient_votes"), its bin count and the
        // primary band's peak and dominance for diagnostics.
        if (!vote.IsValid || vote.Polarity == MeasuredPolarityKind.Unset)
        {
            return new Scores
            {
                NormalScore = 0,
                InvertedScore = 0,
                PhaseDataValid = false,
                ValidPhaseBinCount = vote.ValidCount,
                DirectIrPolarity = MeasuredPolarityKind.Unknown,
                PhaseDualScorePolarity = MeasuredPolarityKind.Unknown,
                PhaseBestScore = 0,
                PhaseMargin = 0,
                DirectPeakDominance = vote.Primary.PeakDominance,
                FusionReason = vote.Reason,
                SelectedMode = selected,
                ResolvedMode = resolved,
                CrossoverStatus = xover,
                PrimarySignedPeak = vote.Primary.SignedPeak,
                AllowAutoApply = false,
                ForcedTier = SweepPolarityConfidenceTier.Insufficient,
                PrimaryDirectIrPreview = vote.Preview,
                PolarityBandsEvaluated = vote.BandsEvaluated,
                PolarityEarlyExitCount = vote.EarlyExitCount,
                PolarityFftSize = ws.FftSize,
            };
        }

        // Auto-apply is requested at a confidence of at least 0.65 and a margin of at least 0.10,
        // and BuildKnown repeats the same gate after clamping. Example: confidence 0.70 with
        // margin 0.40 requests it; confidence 0.60 does not.
        var apply = vote.Confidence >= 0.65 && vote.Margin >= 0.10;
        return BuildKnown(vote.Polarity, vote.Confidence, vote.Margin, vote.ValidCount,
            vote.Primary, selected, resolved, xover, vote.Reason, apply,
            forcedTier: null,
            preview: vote.Preview,
            bandsEvaluated: vote.BandsEvaluated,
            earlyExits: vote.EarlyExitCount,
            fftSize: ws.FftSize);
    }

    /// <summary>
    /// Runs a fixed-order decision ladder in which the first matching rule returns: bass/treble
    /// disagreement, bass/treble agreement (with possible onset override), onset confirmed by a
    /// single group, onset alone, a single group alone, diagnostic-band mismatch handling, phase
    /// fallback, onset salvage, and finally an Unknown result carrying a failure reason. Reordering
    /// the steps changes which evidence wins.
    /// </summary>
    private static Scores BuildFullTwoWay(
        SweepPolarityFftWorkspace ws,
        SweepMeasurementResult result,
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved,
        double nyquist,
        double alignmentCorrelation,
        bool evaluateCrossover)
    {
        var onset = ws.AnalyzeSystemOnset(out var window);
        var onsetPreview = BuildPreview(window, onset, ws.SampleRate);
        // A valid onset supplies its analyzer polarity; an invalid one falls back to the sign of
        // its peak, which is Unknown for a non-finite peak or one below 1e-12 in absolute value.
        var onsetKind = onset.IsValid ? onset.Polarity : SignedPeakToPolarity(onset.SignedPeak);
        // This validity test ignores correlation itself, but its dominance floor still depends on
        // it: 0.28 when correlation allows onset use and 0.40 otherwise.
        var onsetValid = IsSystemOnsetValid(onset, alignmentCorrelation, requireCorrelationForValidity: false);

        var bass = VoteGroupEarlyExit(ws, result, SweepPolarityTargetCatalog.BassCentersHz, 500d);
        var treble = VoteGroupEarlyExit(ws, result, SweepPolarityTargetCatalog.TrebleCentersHz, 4000d);
        // The extra 1 counts the onset analysis as an evaluated band.
        var bandsEval = bass.BandsEvaluated + treble.BandsEvaluated + 1;
        var earlyExits = bass.EarlyExitCount + treble.EarlyExitCount;

        var xover = evaluateCrossover
            ? EvaluateCrossoverStatus(ws, result)
            : SweepPolarityCrossoverStatus.NotApplicable;

        // The status from EvaluateCrossoverStatus is replaced here: a valid crossover vote gives
        // InPhaseRelative and an invalid one gives NotApplicable rather than InsufficientData, and
        // only this vote's band and early-exit counts are added to the totals.
        if (evaluateCrossover)
        {
            var cross = VoteGroupEarlyExit(ws, result, SweepPolarityTargetCatalog.CrossoverCentersHz, 2000d);
            bandsEval += cross.BandsEvaluated;
            earlyExits += cross.EarlyExitCount;
            xover = cross.IsValid ? SweepPolarityCrossoverStatus.InPhaseRelative : SweepPolarityCrossoverStatus.NotApplicable;
        }

        // The mapped group reasons are used only in the final "insufficient_data" failure reason.
        var bassReason = MapGroupReason(bass, isBass: true);
        var trebleReason = MapGroupReason(treble, isBass: false);

        // Valid groups that disagree are reported as Mixed only when the onset is also valid; with
        // an invalid onset this case falls through the ladder to the diagnostic and fallback
        // steps.
        if (bass.IsValid && treble.IsValid && bass.Polarity != treble.Polarity && onsetValid)
        {
            var previewPick = onsetPreview.HasValidWaveform
                ? onsetPreview
                : PickBetterPreview(bass, treble);
            // The onset's signed peak is reported unless it is exactly zero, in which case the
            // chosen preview's peak is used.
            return BuildMixed(selected, resolved, xover, "BassTrebleMismatch",
                previewPick,
                Math.Max(bass.Primary.PeakDominance, treble.Primary.PeakDominance),
                onset.SignedPeak != 0 ? onset.SignedPeak : previewPick.SignedPeak,
                bandsEval, earlyExits, ws.FftSize);
        }

        if (bass.IsValid && treble.IsValid && bass.Polarity == treble.Polarity)
        {
            var kind = bass.Polarity;
            // 仅当双频共识反对声学 onset 时，才回滚到声学 onset
            var onsetKindFromPeak = onsetKind is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative
                ? onsetKind
                : SignedPeakToPolarity(onset.SignedPeak);
            // The onset can override agreeing bands without passing IsSystemOnsetValid: it needs a
            // definite sign, correlation allowing onset use, disagreement with the bands, a finite
            // peak of at least 1e-12 in absolute value, dominance of at least 0.28 and no
            // near-edge peak. Example: bands Positive, onset peak -0.02 with dominance 0.35 and
            // correlation 0.8 gives Negative with "full_acoustic_onset_overrides_bands" at the
            // Medium tier.
            if (onsetKindFromPeak is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative
                && CorrelationAllowsOnset(alignmentCorrelation)
                && onsetKindFromPeak != kind
                && double.IsFinite(onset.SignedPeak)
                && Math.Abs(onset.SignedPeak) >= 1e-12
                && onset.PeakDominance >= AcousticOnsetMinDominance
                && !onset.PeakNearEdge)
            {
                var fixedKind = onsetKindFromPeak;
                // The onset's own confidence is floored at 0.55, and the margin is set to 0.10.
                var fixedConf = Math.Max(0.55, onset.CandidateConfidence);
                var fixedMargin = 0.10;
                const int fixedBins = 8;
                var applied = onset with { Polarity = onsetKindFromPeak, IsValid = true };
                return BuildKnown(fixedKind, fixedConf, fixedMargin, fixedBins,
                    ToOnsetCandidate(applied), selected, resolved, xover,
                    reason: "full_acoustic_onset_overrides_bands",
                    allowAutoApply: false,
                    forcedTier: SweepPolarityConfidenceTier.Medium,
                    preview: onsetPreview.HasValidWaveform ? onsetPreview : PickBetterPreview(bass, treble),
                    bandsEvaluated: bandsEval,
                    earlyExits: earlyExits,
                    fftSize: ws.FftSize);
            }

            // Because of the override above, this is reached when a valid onset disagrees but a
            // finite correlation below 0.55 in absolute value blocked the override; the bands keep
            // the verdict, with confidence capped at 0.60 and auto-apply off.
            if (onsetValid && onsetKind != MeasuredPolarityKind.Unset && onsetKind != kind)
            {
                return BuildKnown(kind,
                    Math.Min(Math.Max(bass.Confidence, treble.Confidence), 0.60),
                    Math.Max(Math.Max(bass.Margin, treble.Margin), 0.10),
                    bass.ValidCount + treble.ValidCount,
                    PickBetterCandidate(bass, treble), selected, resolved, xover,
                    "full_band_agree_onset_conflict",
                    allowAutoApply: false,
                    forcedTier: SweepPolarityConfidenceTier.Medium,
                    preview: PickBetterPreview(bass, treble),
                    bandsEvaluated: bandsEval,
                    earlyExits: earlyExits,
                    fftSize: ws.FftSize);
            }

            // Full agreement: confidence is at least 0.78 and margin at least 0.18, which clears
            // BuildKnown's 0.65/0.10 auto-apply gate and gives the Good tier. A valid onset
            // becomes the reported candidate, otherwise the group primary with higher dominance
            // does.
            var conf = Math.Max(0.78, Math.Max(bass.Confidence, treble.Confidence));
            var pick = onsetValid ? ToOnsetCandidate(onset) : PickBetterCandidate(bass, treble);
            var previewPick = onsetPreview.HasValidWaveform ? onsetPreview : PickBetterPreview(bass, treble);
            return BuildKnown(kind, conf,
                Math.Max(0.18, Math.Max(bass.Margin, treble.Margin)),
                bass.ValidCount + treble.ValidCount,
                pick, selected, resolved, xover, "full_onset_bass_treble_agree",
                allowAutoApply: conf >= 0.65,
                forcedTier: SweepPolarityConfidenceTier.Good,
                preview: previewPick,
                bandsEvaluated: bandsEval,
                earlyExits: earlyExits,
                fftSize: ws.FftSize);
        }

        // Both-valid cases have already returned above, so at most one group is valid from here on
        // and the onset becomes the main evidence.
        if (onsetValid && onsetKind is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative)
        {
            if (bass.IsValid && !treble.IsValid)
            {
                // A single agreeing group confirms the onset, with confidence capped at 0.62 and
                // no auto-apply.
                if (bass.Polarity == onsetKind)
                    return BuildKnown(onsetKind,
                        Math.Min(0.62, Math.Max(bass.Confidence, onset.CandidateConfidence)),
                        Math.Max(0.10, bass.Margin),
                        bass.ValidCount,
                        ToOnsetCandidate(onset), selected, resolved, xover,
                        "full_onset_bass_confirm",
                        allowAutoApply: false,
                        forcedTier: SweepPolarityConfidenceTier.Medium,
                        preview: onsetPreview.HasValidWaveform ? onsetPreview : bass.Preview,
                        bandsEvaluated: bandsEval,
                        earlyExits: earlyExits,
                        fftSize: ws.FftSize);

                // A single valid group that contradicts a valid onset makes the result Mixed
                // rather than choosing either side.
                return BuildMixed(selected, resolved, xover, "BassTrebleMismatch",
                    onsetPreview.HasValidWaveform ? onsetPreview : bass.Preview,
                    Math.Max(onset.PeakDominance, bass.Primary.PeakDominance), onset.SignedPeak, bandsEval, earlyExits, ws.FftSize);
            }

            if (!bass.IsValid && treble.IsValid)
            {
                if (treble.Polarity == onsetKind)
                    return BuildKnown(onsetKind,
                        Math.Min(0.62, Math.Max(treble.Confidence, onset.CandidateConfidence)),
                        Math.Max(0.10, treble.Margin),
                        treble.ValidCount,
                        ToOnsetCandidate(onset), selected, resolved, xover,
                        "full_onset_treble_confirm",
                        allowAutoApply: false,
                        forcedTier: SweepPolarityConfidenceTier.Medium,
                        preview: onsetPreview.HasValidWaveform ? onsetPreview : treble.Preview,
                        bandsEvaluated: bandsEval,
                        earlyExits: earlyExits,
                        fftSize: ws.FftSize);

                return BuildMixed(selected, resolved, xover, "BassTrebleMismatch",
                    onsetPreview.HasValidWaveform ? onsetPreview : treble.Preview,
                    Math.Max(onset.PeakDominance, treble.Primary.PeakDominance), onset.SignedPeak, bandsEval, earlyExits, ws.FftSize);
            }

            // With the onset already valid, this stricter check passes only when correlation is
            // non-finite or at least 0.55 in absolute value; the onset then decides alone with a
            // confidence floor of 0.55 and a margin of 0.12.
            if (!bass.IsValid && !treble.IsValid && IsSystemOnsetValid(onset, alignmentCorrelation, requireCorrelationForValidity: true))
            {
                return BuildKnown(onsetKind,
                    Math.Max(0.55, onset.CandidateConfidence), 0.12, 8,
                    ToOnsetCandidate(onset), selected, resolved, xover,
                    "full_onset_only",
                    allowAutoApply: false,
                    forcedTier: SweepPolarityConfidenceTier.Medium,
                    preview: onsetPreview,
                    bandsEvaluated: bandsEval,
                    earlyExits: earlyExits,
                    fftSize: ws.FftSize);
            }

            if (!bass.IsValid && !treble.IsValid && onset.IsValid && CorrelationAllowsOnset(alignmentCorrelation))
                return BuildKnown(onsetKind,
                    Math.Max(0.52, onset.CandidateConfidence), 0.10, 8,
                    ToOnsetCandidate(onset), selected, resolved, xover,
                    "full_onset_primary",
                    allowAutoApply: false,
                    forcedTier: SweepPolarityConfidenceTier.Medium,
                    preview: onsetPreview,
                    bandsEvaluated: bandsEval,
                    earlyExits: earlyExits,
                    fftSize: ws.FftSize);
        }

        // A valid onset with one valid group has already returned above, so this is reached with
        // an invalid onset; the bass vote stands alone when a finite correlation below 0.55 rules
        // out leaning on the onset, capped at 0.58 confidence and the Medium tier.
        if (bass.IsValid && !treble.IsValid
            && (!CorrelationAllowsOnset(alignmentCorrelation)
                || (onsetValid && onsetKind == bass.Polarity)))
        {
            return BuildKnown(bass.Polarity,
                Math.Min(bass.Confidence, 0.58), Math.Max(bass.Margin, 0.10),
                bass.ValidCount, bass.Primary, selected, resolved, xover,
                "full_bass_only",
                allowAutoApply: false,
                forcedTier: SweepPolarityConfidenceTier.Medium,
                preview: bass.Preview,
                bandsEvaluated: bandsEval,
                earlyExits: earlyExits,
                fftSize: ws.FftSize);
        }

        // Mirror of the bass-only rule for the treble group, with the same 0.58 cap and the Medium
        // tier.
        if (!bass.IsValid && treble.IsValid
            && (!CorrelationAllowsOnset(alignmentCorrelation)
                || (onsetValid && onsetKind == treble.Polarity)))
        {
            return BuildKnown(treble.Polarity,
                Math.Min(treble.Confidence, 0.58), Math.Max(treble.Margin, 0.10),
                treble.ValidCount, treble.Primary, selected, resolved, xover,
                "full_treble_only",
                allowAutoApply: false,
                forcedTier: SweepPolarityConfidenceTier.Medium,
                preview: treble.Preview,
                bandsEvaluated: bandsEval,
                earlyExits: earlyExits,
                fftSize: ws.FftSize);
        }

        // Diagnostic bands are always analyzed here, but their consensus matters only when the
        // onset is invalid and the bands report Mixed.
        var diagBands = SweepPolarityBandConsensus.AnalyzeDiagnosticBands(ws);
        var diagConsensus = SweepPolarityBandConsensus.ResolveConsensus(diagBands, out var diagReason);
        if (!onsetValid && diagConsensus == MeasuredPolarityKind.Mixed)
        {
            // In that case a phase fallback verdict is tried first, then an onset salvage; if
            // neither applies and correlation blocks onset use, the result is Mixed with
            // "BandDiagnosticMismatch". Otherwise control continues to the general fallbacks
            // below, which call the same two helpers.
            var mixedPhaseFallback = TryBuildPhaseFallbackScores(
                result, selected, resolved, xover, onset, onsetPreview, bandsEval, earlyExits, ws.FftSize);
            if (mixedPhaseFallback is not null)
                return mixedPhaseFallback.Value;

            var salvage = TryBuildAcousticOnsetSalvageScores(
                onset, onsetPreview, alignmentCorrelation, selected, resolved, xover,
                bandsEval, earlyExits, ws.FftSize);
            if (salvage is not null)
                return salvage.Value;

            if (!CorrelationAllowsOnset(alignmentCorrelation))
                return BuildMixed(selected, resolved, xover, "BandDiagnosticMismatch", onsetPreview,
                    Math.Max(onset.PeakDominance, 0), onset.SignedPeak, bandsEval, earlyExits, ws.FftSize);
        }

        // The failure reason names the first problem found: an invalid onset (near edge or
        // otherwise), dominance below the correlation-dependent floor, correlation blocking onset
        // use ("MarginTooLow"), or else "insufficient_data" joined with both group reasons.
        // Example: valid onset, dominance 0.5, correlation 0.3 gives "MarginTooLow".
        var onsetMinDominance = ResolveOnsetMinDominance(alignmentCorrelation);
        var fail = !onset.IsValid
            ? (onset.PeakNearEdge ? "DirectPeakNearEdge" : "PrimaryCandidateInvalid")
            : onset.PeakDominance < onsetMinDominance ? "DirectPeakDominanceLow"
            : !CorrelationAllowsOnset(alignmentCorrelation) ? "MarginTooLow"
            : "insufficient_data;" + bassReason + ";" + trebleReason;

        // The phase fallback can return a definite verdict or a Mixed result; either one ends the
        // ladder.
        var phaseFallback = TryBuildPhaseFallbackScores(
            result, selected, resolved, xover, onset, onsetPreview, bandsEval, earlyExits, ws.FftSize);
        if (phaseFallback is not null)
            return phaseFallback.Value;

        // The salvage is tried only after the phase fallback has nothing to offer, so a conclusive
        // phase result takes precedence over a bare onset sign.
        var acousticSalvage = TryBuildAcousticOnsetSalvageScores(
            onset, onsetPreview, alignmentCorrelation, selected, resolved, xover,
            bandsEval, earlyExits, ws.FftSize);
        if (acousticSalvage is not null)
            return acousticSalvage.Value;

        // Nothing was decisive: Unknown at the Insufficient tier, carrying the failure reason and
        // the onset preview.
        return new Scores
        {
            NormalScore = 0,
            InvertedScore = 0,
            PhaseDataValid = false,
            ValidPhaseBinCount = 0,
            DirectIrPolarity = MeasuredPolarityKind.Unknown,
            PhaseDualScorePolarity = MeasuredPolarityKind.Unknown,
            PhaseBestScore = 0,
            PhaseMargin = 0,
            DirectPeakDominance = onset.PeakDominance,
            FusionReason = fail,
            SelectedMode = selected,
            ResolvedMode = resolved,
            CrossoverStatus = xover,
            PrimarySignedPeak = onset.SignedPeak,
            AllowAutoApply = false,
            ForcedTier = SweepPolarityConfidenceTier.Insufficient,
            PrimaryDirectIrPreview = onsetPreview,
            PolarityBandsEvaluated = bandsEval,
            PolarityEarlyExitCount = earlyExits,
            PolarityFftSize = ws.FftSize,
        };
    }

    /// <summary>acoustic 强解失败时，用 onset 符号 + dominance 兜底。</summary>
    private static Scores? TryBuildAcousticOnsetSalvageScores(
        SweepDirectIrPolarityAnalyzer.Candidate onset,
        SweepPolarityDirectIrPreview onsetPreview,
        double alignmentCorrelation,
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved,
        SweepPolarityCrossoverStatus xover,
        int bands,
        int early,
        int fftSize)
    {
        // The salvage declines only when a finite correlation is below 0.55 in absolute value; a
        // non-finite correlation lets it proceed.
        if (!CorrelationAllowsOnset(alignmentCorrelation) && double.IsFinite(alignmentCorrelation))
            return null;

        // A non-finite or near-zero onset peak is replaced by the preview's signed peak when the
        // preview is valid and that peak is at least 1e-12 in absolute value; otherwise there is
        // nothing to salvage.
        var peak = onset.SignedPeak;
        if (!double.IsFinite(peak) || Math.Abs(peak) < 1e-12)
        {
            if (onsetPreview.HasValidWaveform
                && double.IsFinite(onsetPreview.SignedPeak)
                && Math.Abs(onsetPreview.SignedPeak) >= 1e-12)
                peak = onsetPreview.SignedPeak;
            else
                return null;
        }

        // Dominance is always taken from the onset, even when the sign now comes from the preview.
        if (onset.PeakDominance < AcousticOnsetMinDominance)
            return null;

        // A peak that is still below 1e-4 gets a second chance from the preview. Example: onset
        // peak 5e-5 with preview peak -3e-4 yields a Negative verdict from the preview's sign.
        if (Math.Abs(peak) < AcousticMinUsablePeak)
        {
            if (onsetPreview.HasValidWaveform
                && double.IsFinite(onsetPreview.SignedPeak)
                && Math.Abs(onsetPreview.SignedPeak) >= AcousticMinUsablePeak)
                peak = onsetPreview.SignedPeak;
            else
                return null;
        }

        // The near-edge check comes last, so no peak substitution can rescue an onset whose peak
        // lies at the window edge.
        if (onset.PeakNearEdge)
            return null;

        var kind = peak > 0 ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
        // Same rule as the onset-only path, with a 0.52 floor: the result is Math.Max(0.52, onset
        // confidence).
        var conf = Math.Max(0.52, onset.CandidateConfidence > 0 ? onset.CandidateConfidence : 0.52);
        const double margin = 0.10;
        const int bins = 8;
        // The copy carries the deciding peak and sign so that the reported primary matches the
        // verdict.
        var applied = onset with { SignedPeak = peak, Polarity = kind, IsValid = true };
        return BuildKnown(kind, conf, margin, bins, applied, selected, resolved, xover,
            reason: "full_acoustic_onset_salvage",
            allowAutoApply: false,
            forcedTier: SweepPolarityConfidenceTier.Medium,
            preview: onsetPreview,
            bandsEvaluated: bands,
            earlyExits: early,
            fftSize: fftSize);
    }

    /// <summary>用宽带 complex phase 双评分兜底；相位冲突时返回 Mixed。</summary>
    private static Scores? TryBuildPhaseFallbackScores(
        SweepMeasurementResult result,
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved,
        SweepPolarityCrossoverStatus xover,
        SweepDirectIrPolarityAnalyzer.Candidate onset,
        SweepPolarityDirectIrPreview onsetPreview,
        int bands,
        int early,
        int fftSize)
    {
        // Has three outcomes: a definite phase polarity gives a Medium-tier known result; a Mixed
        // phase polarity or the "bass_treble_phase_conflict" reason gives a Mixed result; anything
        // else returns null so the caller moves on.
        var phase = SweepComplexPhasePolarityScorer.Score(result);
        if (!phase.IsValid || phase.Polarity is not (MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative))
        {
            if (phase.Polarity == MeasuredPolarityKind.Mixed || phase.Reason == "bass_treble_phase_conflict")
            {
                return BuildMixed(selected, resolved, xover, "BassTrebleMismatch", onsetPreview,
                    onset.PeakDominance, onset.SignedPeak, bands, early, fftSize);
            }
            return null;
        }

        // The onset stays the reported primary, so dominance and signed peak describe the onset
        // even though the phase scorer decided the polarity.
        var primary = ToOnsetCandidate(onset);

        // The "full_phase_fallback" reason contains "phase_fallback", so BuildKnown withholds
        // auto-apply and Build skips phase fusion for this result.
        return BuildKnown(phase.Polarity, phase.BestScore, phase.ScoreMargin, phase.ValidPhaseBins,
            primary, selected, resolved, xover,
            reason: "full_phase_fallback",
            allowAutoApply: false,
            forcedTier: SweepPolarityConfidenceTier.Medium,
            preview: onsetPreview,
            bandsEvaluated: bands,
            earlyExits: early,
            fftSize: fftSize,
            phaseDualPolarity: phase.Polarity,
            phaseBest: phase.BestScore,
            phaseMargin: phase.ScoreMargin,
            phaseBins: phase.ValidPhaseBins);
    }

    /// <summary>
    /// Cross-checks a definite verdict against the broadband complex-phase score. An inconclusive
    /// phase only annotates the verdict; an agreeing phase raises the tier to at least Good; a
    /// strong disagreement replaces the verdict with Mixed; a weak disagreement keeps the verdict
    /// and records the phase fields.
    /// </summary>
    private static Scores FuseIrWithPhase(Scores ir, SweepMeasurementResult result)
    {
        if (ir.DirectIrPolarity is not (MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative))
            return ir;

        var phase = SweepComplexPhasePolarityScorer.Score(result);
        // The verdict itself is untouched here; PhaseDualScorePolarity, which BuildKnown had
        // defaulted to the verdict, is overwritten with Mixed or Unset, and PhaseDataValid stays
        // true if either source had phase bins.
        if (!phase.IsValid || phase.Polarity is not (MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative))
        {
            return ir with
            {
                PhaseDualScorePolarity = phase.Polarity == MeasuredPolarityKind.Mixed ? MeasuredPolarityKind.Mixed : MeasuredPolarityKind.Unset,
                PhaseBestScore = phase.BestScore,
                PhaseMargin = phase.ScoreMargin,
                ValidPhaseBinCount = Math.Max(ir.ValidPhaseBinCount, phase.ValidPhaseBins),
                PhaseDataValid = ir.PhaseDataValid || phase.ValidPhaseBins > 0,
            };
        }

        // Agreement lifts Medium or Insufficient tiers to Good and keeps Excellent or Good;
        // AllowAutoApply is not changed by fusion.
        if (phase.Polarity == ir.DirectIrPolarity)
        {
            var tier = ir.ForcedTier is SweepPolarityConfidenceTier.Excellent or SweepPolarityConfidenceTier.Good
                ? ir.ForcedTier
                : SweepPolarityConfidenceTier.Good;

            // The agreement tag is appended only once: "full_bass_only" becomes
            // "full_bass_only;ir_phase_agree", and a blank reason becomes "full_ir_phase_agree".
            return ir with
            {
                FusionReason = string.IsNullOrWhiteSpace(ir.FusionReason)
                    ? "full_ir_phase_agree"
                    : ir.FusionReason.Contains("ir_phase_agree", StringComparison.Ordinal)
                        ? ir.FusionReason
                        : ir.FusionReason + ";ir_phase_agree",
                ForcedTier = tier,
                PhaseDualScorePolarity = phase.Polarity,
                PhaseBestScore = phase.BestScore,
                PhaseMargin = phase.ScoreMargin,
                ValidPhaseBinCount = Math.Max(ir.ValidPhaseBinCount, phase.ValidPhaseBins),
                PhaseDataValid = true,
                NormalScore = phase.Polarity == MeasuredPolarityKind.Positive
                    ? Math.Max(ir.NormalScore, phase.NormalScore) : ir.NormalScore,
                InvertedScore = phase.Polarity == MeasuredPolarityKind.Negative
                    ? Math.Max(ir.InvertedScore, phase.InvertedScore) : ir.InvertedScore,
            };
        }

        // Disagreement counts as strong when the phase best score is at least 0.50 and its margin
        // at least 0.08; the verdict is then discarded as "ir_phase_conflict" while the
        // diagnostics are kept.
        if (phase.BestScore >= 0.50 && phase.ScoreMargin >= 0.08)
        {
            return BuildMixed(ir.SelectedMode, ir.ResolvedMode, ir.CrossoverStatus,
                "ir_phase_conflict",
                ir.PrimaryDirectIrPreview,
                ir.DirectPeakDominance,
                ir.PrimarySignedPeak,
                ir.PolarityBandsEvaluated,
                ir.PolarityEarlyExitCount,
                ir.PolarityFftSize);
        }

        // Weaker disagreement keeps the verdict, tier and scores, and only records the phase
        // opinion.
        return ir with
        {
            PhaseDualScorePolarity = phase.Polarity,
            PhaseBestScore = phase.BestScore,
            PhaseMargin = phase.ScoreMargin,
        };
    }

    /// <summary>
    /// Returns "BassVoteOk" or "TrebleVoteOk" for valid votes, otherwise the group prefix plus the
    /// vote reason, with "primary_invalid" renamed to "PrimaryCandidateInvalid". Example: an
    /// invalid treble vote with reason "group_conflict" maps to
    /// "TrebleVoteInsufficient:group_conflict".
    /// </summary>
    private static string MapGroupReason(GroupVote vote, bool isBass)
    {
        if (vote.IsValid)
            return isBass ? "BassVoteOk" : "TrebleVoteOk";

        var prefix = isBass ? "BassVoteInsufficient" : "TrebleVoteInsufficient";
        var detail = vote.Reason switch
        {
            "primary_invalid" => $"{prefix}:PrimaryCandidateInvalid",
            "group_conflict" => $"{prefix}:group_conflict",
            "insufficient_votes" => $"{prefix}:insufficient_votes",
            _ => $"{prefix}:{vote.Reason}",
        };
        return detail;
    }

    /// <summary>
    /// The sign is ignored, so a correlation of -0.7 permits onset use; NaN or infinity also
    /// permits it, which makes a missing correlation count as permissive everywhere this helper is
    /// used.
    /// </summary>
    private static bool CorrelationAllowsOnset(double corr)
        => !double.IsFinite(corr) || Math.Abs(corr) >= 0.55;

    private static double ResolveOnsetMinDominance(double alignmentCorrelation)
        => CorrelationAllowsOnset(alignmentCorrelation)
            ? AcousticOnsetMinDominance
            : 0.40;

    /// <summary>
    /// The base test requires a valid, definite onset with a finite peak of at least 1e-12 in
    /// absolute value, no near-edge peak, and dominance at or above the correlation-dependent
    /// floor. With requireCorrelationForValidity set, correlation must also permit onset use.
    /// </summary>
    private static bool IsSystemOnsetValid(
        SweepDirectIrPolarityAnalyzer.Candidate onset,
        double alignmentCorrelation,
        bool requireCorrelationForValidity)
    {
        var minDom = ResolveOnsetMinDominance(alignmentCorrelation);
        if (!onset.IsValid
            || onset.Polarity is not (MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative)
            || !double.IsFinite(onset.SignedPeak)
            || Math.Abs(onset.SignedPeak) < 1e-12
            || onset.PeakNearEdge
            || onset.PeakDominance < minDom)
        {
            return false;
        }

        if (requireCorrelationForValidity
            && onset.PeakDominance < 0.55
            && !CorrelationAllowsOnset(alignmentCorrelation))
        {
            return false;
        }

        if (requireCorrelationForValidity && !CorrelationAllowsOnset(alignmentCorrelation))
            return false;

        return true;
    }

    /// <summary>
    /// Maps a peak's sign to a polarity, giving Unknown for non-finite or near-zero peaks so that
    /// noise never produces a verdict.
    /// </summary>
    private static MeasuredPolarityKind SignedPeakToPolarity(double signedPeak)
    {
        if (!double.IsFinite(signedPeak) || Math.Abs(signedPeak) < 1e-12)
            return MeasuredPolarityKind.Unknown;
        return signedPeak > 0 ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
    }

    private static SweepDirectIrPolarityAnalyzer.Candidate ToOnsetCandidate(
        SweepDirectIrPolarityAnalyzer.Candidate onset)
        => onset;

    /// <summary>
    /// Builds the conflict result: Mixed in both polarity fields, zero scores, the Insufficient
    /// tier and no auto-apply. PhaseDataValid is always true and ValidPhaseBinCount is always 8,
    /// whatever was measured.
    /// </summary>
    private static Scores BuildMixed(
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved,
        SweepPolarityCrossoverStatus xover,
        string reason,
        SweepPolarityDirectIrPreview preview,
        double dominance,
        double signedPeak,
        int bands,
        int early,
        int fftSize)
    {
        return new Scores
        {
            NormalScore = 0,
            InvertedScore = 0,
            PhaseDataValid = true,
            ValidPhaseBinCount = 8,
            DirectIrPolarity = MeasuredPolarityKind.Mixed,
            PhaseDualScorePolarity = MeasuredPolarityKind.Mixed,
            PhaseBestScore = 0,
            PhaseMargin = 0,
            DirectPeakDominance = dominance,
            FusionReason = reason,
            SelectedMode = selected,
            ResolvedMode = resolved,
            CrossoverStatus = xover,
            PrimarySignedPeak = signedPeak,
            AllowAutoApply = false,
            ForcedTier = SweepPolarityConfidenceTier.Insufficient,
            PrimaryDirectIrPreview = preview,
            PolarityBandsEvaluated = bands,
            PolarityEarlyExitCount = early,
            PolarityFftSize = fftSize,
        };
    }

    /// <summary>以主频带为基准的组内多倍频带极性投票（含 early exit）。</summary>
    public static GroupVote VoteGroupEarlyExit(
        SweepPolarityFftWorkspace ws,
        SweepMeasurementResult result,
        IReadOnlyList<double> centers,
        double primaryHz)
    {
        // The primary band's window is kept so that the preview can still be built when no other
        // band beats the primary's dominance.
        SweepDirectIrPolarityAnalyzer.Candidate primaryCand = default;
        var primaryFound = false;
        double[]? primaryWindow = null;
        var bandsEvaluated = 0;
        int earlyExits = 0;

        // This first pass only locates the primary among the centers and analyzes it, then stops.
        for (var i = 0; i < centers.Count; i++)
        {
            // The primary is searched in the centers with a 1e-6 Hz tolerance. If it is absent it
            // is still analyzed and counted. Only the primary is analyzed as primary.
            if (Math.Abs(centers[i] - primaryHz) <= 1e-6)
            {
                bandsEvaluated++;
                primaryCand = ws.AnalyzeOctave(centers[i], isPrimary: true, out primaryWindow);
                primaryFound = true;
                break;
            }
        }

        // A primary frequency that is missing from the centers is analyzed at primaryHz anyway, so
        // the primary always costs exactly one evaluated band.
        if (!primaryFound)
        {
            bandsEvaluated++;
            primaryCand = ws.AnalyzeOctave(primaryHz, isPrimary: true, out primaryWindow);
        }

        // An invalid primary ends the vote at once: no other band is analyzed and the reason is
        // "primary_invalid".
        if (!primaryCand.IsValid || primaryCand.Polarity == MeasuredPolarityKind.Unset)
        {
            return new GroupVote
            {
                Polarity = MeasuredPolarityKind.Unknown,
                IsValid = false,
                Confidence = 0,
                Margin = 0,
                ValidCount = 0,
                AgreeCount = 0,
                Primary = primaryCand,
                Reason = "primary_invalid",
                Preview = BuildPreview(primaryWindow, primaryCand, ws.SampleRate),
                BandsEvaluated = bandsEvaluated,
                EarlyExitCount = 0,
            };
        }

        // The primary counts as one valid and one agreeing vote, so a single further agreeing band
        // is enough to reach the two-vote threshold.
        var agree = 1;
        var validCount = 1;
        var conflictCount = 0;
        var sumConf = primaryCand.CandidateConfidence;
        var bestWindow = primaryWindow;
        var bestDom = primaryCand.PeakDominance;

        for (var i = 0; i < centers.Count; i++)
        {
            if (Math.Abs(centers[i] - primaryHz) < 1e-6)
                continue;

            if (agree >= 2 && primaryCand.CandidateConfidence >= 0.50)
            {
                earlyExits++;
                break;
            }

            bandsEvaluated++;
            var cand = ws.AnalyzeOctave(centers[i], isPrimary: false, out var window);
            if (!cand.IsValid || cand.Polarity == MeasuredPolarityKind.Unset)
                continue;

            // A band is dropped only when it is weak on both measures, with SNR below 35% of the
            // primary's and dominance below 85% of it. Example: primary SNR 20 and dominance 0.6;
            // a band with SNR 6 and dominance 0.5 is dropped, while one with dominance 0.55 is
            // kept.
            if (cand.BandSnr < primaryCand.BandSnr * 0.35
                && cand.PeakDominance < primaryCand.PeakDominance * 0.85)
            {
                continue;
            }

            // Conflicting bands are counted as valid and add their confidence to the sum as well,
            // so they can raise the averaged confidence.
            validCount++;
            sumConf += cand.CandidateConfidence;

            if (cand.Polarity == primaryCand.Polarity)
            {
                agree++;
                // Among agreeing bands, the one with the highest dominance supplies the preview
                // window.
                if (cand.PeakDominance > bestDom && window is not null)
                {
                    bestDom = cand.PeakDominance;
                    bestWindow = window;
                }
            }
            else
            {
                conflictCount++;
            }

            // Once a second band agrees and the primary's confidence is at least 0.50, the
            // remaining centers are not analyzed, so EarlyExitCount is 0 or 1.
            if (agree >= 2 && primaryCand.CandidateConfidence >= 0.50)
            {
                earlyExits++;
                break;
            }
        }

        // Two agreeing votes make the vote valid even if conflicts exist. Confidence is the larger
        // of the primary's and the valid-band mean, and margin is the larger of 0.12 and 2·conf −
        // 1. Example: primary 0.6 and one agreeing band 0.8 give a mean of 0.7, so confidence 0.7
        // and margin 0.4.
        if (agree >= 2)
        {
            var conf = Clamp01(Math.Max(primaryCand.CandidateConfidence,
                sumConf / Math.Max(1, validCount)));
            var margin = Math.Max(0.12, conf - (1 - conf));
            return new GroupVote
            {
                Polarity = primaryCand.Polarity,
                IsValid = true,
                Confidence = Math.Max(conf, 0.50),
                Margin = Math.Max(margin, 0.08),
                ValidCount = validCount,
                AgreeCount = agree,
                Primary = primaryCand,
                Reason = "group_vote_ok",
                Preview = BuildPreview(bestWindow ?? primaryWindow, primaryCand, ws.SampleRate),
                BandsEvaluated = bandsEvaluated,
                EarlyExitCount = earlyExits,
            };
        }

        // Fewer than two agreeing votes with at least one dissenting band is reported as a
        // conflict.
        if (conflictCount > 0)
        {
            return new GroupVote
            {
                Polarity = MeasuredPolarityKind.Unknown,
                IsValid = false,
                Confidence = 0,
                Margin = 0,
                ValidCount = validCount,
                AgreeCount = agree,
                Primary = primaryCand,
                Reason = "group_conflict",
                Preview = BuildPreview(bestWindow ?? primaryWindow, primaryCand, ws.SampleRate),
                BandsEvaluated = bandsEvaluated,
                EarlyExitCount = earlyExits,
            };
        }

        // Only the primary voted, with no conflicts: the vote is invalid for lack of support.
        return new GroupVote
        {
            Polarity = MeasuredPolarityKind.Unknown,
            IsValid = false,
            Confidence = 0,
            Margin = 0,
            ValidCount = validCount,
            AgreeCount = agree,
            Primary = primaryCand,
            Reason = "insufficient_votes",
            Preview = BuildPreview(bestWindow ?? primaryWindow, primaryCand, ws.SampleRate),
            BandsEvaluated = bandsEvaluated,
            EarlyExitCount = earlyExits,
        };
    }

    /// <summary>独立 group vote（benchmark 兼容；每次调用自建 workspace）。</summary>
    public static GroupVote VoteGroup(
        SweepMeasurementResult result,
        IReadOnlyList<double> centers,
        double primaryHz,
        double nyquist)
    {
        // Standalone entry point that builds its own workspace on every call; when that fails it
        // returns an invalid vote with reason "no_result", an empty preview and an invalid primary
        // candidate at primaryHz.
        var ws = SweepPolarityFftWorkspace.TryCreate(result);
        if (ws is null)
        {
            return new GroupVote
            {
                Polarity = MeasuredPolarityKind.Unknown,
                IsValid = false,
                Confidence = 0,
                Margin = 0,
                ValidCount = 0,
                AgreeCount = 0,
                Primary = SweepDirectIrPolarityAnalyzer.InvalidCandidatePublic(primaryHz, 0, 0, true, 0, 0),
                Reason = "no_result",
                Preview = SweepPolarityDirectIrPreview.Empty,
                BandsEvaluated = 0,
                EarlyExitCount = 0,
            };
        }

        return VoteGroupEarlyExit(ws, result, centers, primaryHz);
    }

    /// <summary>
    /// Votes on the crossover centers around 2000 Hz and maps a valid vote to InPhaseRelative and
    /// an invalid one to InsufficientData.
    /// </summary>
    private static SweepPolarityCrossoverStatus EvaluateCrossoverStatus(
        SweepPolarityFftWorkspace ws,
        SweepMeasurementResult result)
    {
        var cross = VoteGroupEarlyExit(ws, result, SweepPolarityTargetCatalog.CrossoverCentersHz, 2000d);
        return cross.IsValid ? SweepPolarityCrossoverStatus.InPhaseRelative : SweepPolarityCrossoverStatus.InsufficientData;
    }

    /// <summary>
    /// Returns an empty preview for a missing or empty window; otherwise it draws the window with
    /// the candidate's peak, dominance, center and peak position, using a point count chosen from
    /// the sample rate.
    /// </summary>
    private static SweepPolarityDirectIrPreview BuildPreview(
        double[]? window,
        SweepDirectIrPolarityAnalyzer.Candidate cand,
        double sampleRateHz)
    {
        if (window is null || window.Length == 0)
            return SweepPolarityDirectIrPreview.Empty;

        return SweepPolarityDirectIrPreview.FromWindow(
            window, cand.SignedPeak, cand.PeakDominance, cand.CenterHz, cand.PeakIndexInWindow,
            SweepPolarityDirectIrPreview.ResolvePointCountForSampleRate(sampleRateHz));
    }

    /// <summary>
    /// Ties go to the first argument, which is the bass vote at every call in this class.
    /// </summary>
    private static SweepDirectIrPolarityAnalyzer.Candidate PickBetterCandidate(GroupVote a, GroupVote b)
        => a.Primary.PeakDominance >= b.Primary.PeakDominance ? a.Primary : b.Primary;

    /// <summary>
    /// A valid waveform wins over an invalid one, and between two valid ones the higher primary
    /// dominance wins; when neither is valid, the second argument's invalid preview is returned.
    /// </summary>
    private static SweepPolarityDirectIrPreview PickBetterPreview(GroupVote a, GroupVote b)
    {
        if (!a.Preview.HasValidWaveform)
            return b.Preview;
        if (!b.Preview.HasValidWaveform)
            return a.Preview;

        return a.Primary.PeakDominance >= b.Primary.PeakDominance ? a.Preview : b.Preview;
    }

    /// <summary>
    /// Normalizes every known verdict. Best is clamped to [0.50, 1], margin is floored at 0.08, the
    /// chosen polarity's score gets best and the other gets best minus margin. Example: Negative,
    /// best 0.70, margin 0.12 gives an inverted score of 0.70 and a normal score of 0.58. Phase
    /// fields default to the verdict's own values unless phase results are passed in.
    /// </summary>
    private static Scores BuildKnown(
        MeasuredPolarityKind kind,
        double best,
        double margin,
        int binCount,
        SweepDirectIrPolarityAnalyzer.Candidate primary,
        SweepPolarityTargetMode selected,
        SweepPolarityTargetMode resolved,
        SweepPolarityCrossoverStatus xover,
        string reason,
        bool allowAutoApply,
        SweepPolarityConfidenceTier? forcedTier,
        SweepPolarityDirectIrPreview preview,
        int bandsEvaluated,
        int earlyExits,
        int fftSize,
        MeasuredPolarityKind? phaseDualPolarity = null,
        double? phaseBest = null,
        double? phaseMargin = null,
        int? phaseBins = null)
    {
        // A NaN best becomes 0 here, because Math.Max propagates NaN and Clamp01 maps it to 0,
        // rather than being raised to 0.50.
        best = Clamp01(Math.Max(best, 0.50));
        margin = Math.Max(margin, 0.08);
        var bestScore = double.IsNaN(best) ? 0 : best;
        var other = Math.Max(0, bestScore - margin);
        var normal = kind == MeasuredPolarityKind.Positive ? bestScore : other;
        var inverted = kind == MeasuredPolarityKind.Negative ? bestScore : other;
        // A forced tier bypasses the score-based tier policy.
        var tier = forcedTier ?? SweepPolarityDecisionPolicy.ResolveTier(bestScore);

        // The Excellent tier is reserved for results that request auto-apply; others are capped at
        // Good.
        if (!allowAutoApply && tier == SweepPolarityConfidenceTier.Excellent)
            tier = SweepPolarityConfidenceTier.Good;

        var dualPol = phaseDualPolarity ?? kind;
        var dualBest = phaseBest ?? bestScore;
        var dualMargin = phaseMargin ?? margin;
        var dualBins = phaseBins ?? binCount;

        // ValidPhaseBinCount is at least 8, and AllowAutoApply needs the request, best of at least
        // 0.65, margin of at least 0.10, and a reason that does not contain "phase_fallback"; an
        // invalid preview is stored as Empty.
        return new Scores
        {
            NormalScore = Clamp01(normal),
            InvertedScore = Clamp01(inverted),
            PhaseDataValid = true,
            ValidPhaseBinCount = Math.Max(dualBins, 8),
            DirectIrPolarity = kind,
            PhaseDualScorePolarity = dualPol,
            PhaseBestScore = dualBest,
            PhaseMargin = dualMargin,
            DirectPeakDominance = primary.PeakDominance,
            FusionReason = reason,
            SelectedMode = selected,
            ResolvedMode = resolved,
            CrossoverStatus = xover,
            PrimarySignedPeak = primary.SignedPeak,
            AllowAutoApply = allowAutoApply && bestScore >= 0.65 && margin >= 0.10
                && !reason.Contains("phase_fallback", StringComparison.OrdinalIgnoreCase),
            ForcedTier = tier,
            PrimaryDirectIrPreview = preview.HasValidWaveform ? preview : SweepPolarityDirectIrPreview.Empty,
            PolarityBandsEvaluated = bandsEvaluated,
            PolarityEarlyExitCount = earlyExits,
            PolarityFftSize = fftSize,
        };
    }

    /// <summary>
    /// Result used when no workspace exists: everything zero or Unknown, the Insufficient tier, and
    /// a fixed PolarityFftSize of 32768 in place of a workspace size.
    /// </summary>
    private static Scores Empty(string reason, SweepPolarityTargetMode selected, SweepPolarityTargetMode resolved) => new()
    {
        NormalScore = 0,
        InvertedScore = 0,
        PhaseDataValid = false,
        ValidPhaseBinCount = 0,
        DirectIrPolarity = MeasuredPolarityKind.Unknown,
        PhaseDualScorePolarity = MeasuredPolarityKind.Unknown,
        PhaseBestScore = 0,
        PhaseMargin = 0,
        DirectPeakDominance = 0,
        FusionReason = reason,
        SelectedMode = selected,
        ResolvedMode = resolved,
        CrossoverStatus = SweepPolarityCrossoverStatus.InsufficientData,
        PrimarySignedPeak = 0,
        AllowAutoApply = false,
        ForcedTier = SweepPolarityConfidenceTier.Insufficient,
        PrimaryDirectIrPreview = SweepPolarityDirectIrPreview.Empty,
        PolarityBandsEvaluated = 0,
        PolarityEarlyExitCount = 0,
        PolarityFftSize = 32768,
    };

    /// <summary>
    /// Non-finite input maps to 0, so positive infinity also becomes 0, not 1.
    /// </summary>
    private static double Clamp01(double v)
        => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 0;

    /// <summary>
    /// Immutable result of one polarity decision; FuseIrWithPhase derives variants of it with
    /// with-expressions, and every field is required, so each construction site sets all of them.
    /// </summary>
    public readonly record struct Scores
    {
        /// <summary>
        /// For known verdicts the decided polarity's score holds the best score and the other holds
        /// best minus margin; both are 0 for Unknown and Mixed results.
        /// </summary>
        public required double NormalScore { get; init; }
        public required double InvertedScore { get; init; }
        public required bool PhaseDataValid { get; init; }
        public required int ValidPhaseBinCount { get; init; }
        public required MeasuredPolarityKind DirectIrPolarity { get; init; }
        /// <summary>
        /// Polarity attributed to the phase dual score; without fusion or phase fallback it simply
        /// mirrors DirectIrPolarity.
        /// </summary>
        public required MeasuredPolarityKind PhaseDualScorePolarity { get; init; }
        public required double PhaseBestScore { get; init; }
        public required double PhaseMargin { get; init; }
        public required double DirectPeakDominance { get; init; }
        /// <summary>
        /// Diagnostic code, with ";ir_phase_agree" appended after fusion; Build tests it for
        /// "phase_fallback" and "acoustic_system_onset" substrings, and BuildKnown tests it for
        /// "phase_fallback", so renaming these codes changes behavior.
        /// </summary>
        public required string FusionReason { get; init; }
        public required SweepPolarityTargetMode SelectedMode { get; init; }
        public required SweepPolarityTargetMode ResolvedMode { get; init; }
        public required SweepPolarityCrossoverStatus CrossoverStatus { get; init; }
        /// <summary>
        /// Signed peak of the reported primary candidate; EnsurePreview replaces a non-finite or
        /// near-zero value with the preview's peak.
        /// </summary>
        public required double PrimarySignedPeak { get; init; }
        public required bool AllowAutoApply { get; init; }
        public required SweepPolarityConfidenceTier ForcedTier { get; init; }
        public required SweepPolarityDirectIrPreview PrimaryDirectIrPreview { get; init; }
        /// <summary>
        /// Counts octave analyses plus the onset analysis on the full two-way path; early exits
        /// reduce it by skipping bands.
        /// </summary>
        public required int PolarityBandsEvaluated { get; init; }
        public required int PolarityEarlyExitCount { get; init; }
        public required int PolarityFftSize { get; init; }
    }

    /// <summary>
    /// Outcome of one octave-group vote. When valid, Confidence is at least 0.50 and Margin at
    /// least 0.08; when invalid, both are 0 and Polarity is Unknown.
    /// </summary>
    public readonly struct GroupVote
    {
        public required MeasuredPolarityKind Polarity { get; init; }
        public required bool IsValid { get; init; }
        public required double Confidence { get; init; }
        public required double Margin { get; init; }
        public required int ValidCount { get; init; }
        /// <summary>
        /// Includes the primary band itself, so a valid vote always has AgreeCount of at least 2.
        /// </summary>
        public required int AgreeCount { get; init; }
        public required SweepDirectIrPolarityAnalyzer.Candidate Primary { get; init; }
        public required string Reason { get; init; }
        /// <summary>
        /// Built from the most dominant agreeing band's window, or the primary's window when no
        /// other band beat it.
        /// </summary>
        public required SweepPolarityDirectIrPreview Preview { get; init; }
        public required int BandsEvaluated { get; init; }
        public required int EarlyExitCount { get; init; }
    }
}
