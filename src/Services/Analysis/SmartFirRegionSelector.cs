/*
 * Picks a frequency band in which a measured transfer function's phase is reliable enough for
 * automatic Lab FIR work. It clamps a fixed list of preferred windows to the measured range and
 * scores each one with PhaseRegionAnalyzer plus local checks on coherence, deep magnitude nulls
 * and edge distance. The highest-scoring accepted window wins if it reaches MinAcceptableScore.
 * Otherwise, and only when CanUseLabFallback allows it, looser fallback windows are tried in order
 * and the first accepted one is returned, flagged as a fallback. When nothing is accepted, the
 * result names the rejected candidate that scored highest and its reason. Each evaluated
 * candidate's diagnostic is collected in the order it was tried.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

public static class SmartFirRegionSelector
{
    /// <summary>
    /// Base failure text; BuildDetailedFailMessage appends the best rejected band to it when one
    /// exists.
    /// </summary>
    public const string NoSafeRegionMessage = "No safe Lab FIR region found.";
    /// <summary>
    /// Composite format string whose {0} and {1} placeholders are filled by
    /// BuildFallbackStatusMessage with the band edges.
    /// </summary>
    public const string FallbackRegionVerifySuffix =
        "Auto Lab FIR using fallback region {0}–{1} Hz — verify required. Official DALVEVO locked.";

    /// <summary>
    /// Coherence (gamma squared) limits: an average below 0.7 or any single in-band value below
    /// 0.55 rejects a preferred window that has coherence data.
    /// </summary>
    public const double MinLabAvgCoherence = 0.7;
    public const double MinLabMinCoherence = 0.55;
    /// <summary>
    /// A bin below -28 dB counts as a deep null, as does a bin more than 14 dB under the mean of
    /// its in-band neighbours.
    /// </summary>
    public const double DeepNullMinMagnitudeDb = -28;
    public const double DeepNullDipDb = 14;
    /// <summary>
    /// Doubles as the neutral coherence score used when a band has no usable coherence.
    /// </summary>
    public const double MinAcceptableScore = 0.35;
    /// <summary>
    /// Preferred windows whose clamped SpanRatio exceeds this are skipped before scoring; fallback
    /// windows have no such limit.
    /// </summary>
    public const double MaxSpanRatio = 3.5;
    /// <summary>
    /// Share of the measured span kept clear at each edge, capped by IsTooCloseToDataEdge.
    /// </summary>
    public const double EdgeMarginRatio = 0.08;
    public const double MinFallbackCorrelationAbs = 0.75;

    /// <summary>
    /// A lower PreferenceRank is preferred: it breaks score ties and adds (4 - rank) * 0.04 to the
    /// score, so rank 0 gains 0.16 and rank 3 gains 0.04.
    /// </summary>
    private static readonly (double LowHz, double HighHz, int PreferenceRank)[] PreferredWindows =
    {
        (1000, 1800, 0),
        (800, 1500, 1),
        (1200, 2200, 2),
        (600, 1200, 3)
    };

    /// <summary>
    /// Tried in this order; the first accepted window is returned, not the best scoring one.
    /// </summary>
    private static readonly (double LowHz, double HighHz)[] FallbackWindows =
    {
        (1000, 1600),
        (900, 1500),
        (1200, 1800)
    };

    /// <summary>
    /// FrequenciesHz, PhaseRadians, MagnitudeDb and CoherenceGamma2 are matched by index. Magnitude
    /// or coherence lists of a different length are treated as absent by the checks in this class.
    /// </summary>
    public sealed record Input(
        IReadOnlyList<double> FrequenciesHz,
        IReadOnlyList<double> PhaseRadians,
        IReadOnlyList<double> MagnitudeDb,
        IReadOnlyList<double> CoherenceGamma2,
        double DelayCompensationMs,
        bool DelayCompensationOn,
        MeasurementFirGateTier GateTier = MeasurementFirGateTier.LabPass,
        double CorrelationAbs = double.NaN,
        bool PolarityKnown = true,
        bool ClippingSuspected = false,
        bool DelayInserted = false,
        bool LogDiagnostics = true);

    public static SmartFirRegionSelectionResult Select(Input input) =>
        SelectInternal(input);

    /// <summary>
    /// Falls back to the plain message when either part is blank, so callers can pass
    /// FindBestReject's null pair directly.
    /// </summary>
    public static string BuildDetailedFailMessage(string? bestBand, string? bestReject)
    {
        if (string.IsNullOrWhiteSpace(bestBand) || string.IsNullOrWhiteSpace(bestReject))
            return NoSafeRegionMessage;

        return $"{NoSafeRegionMessage} — best candidate {bestBand} rejected: {bestReject}.";
    }

    /// <summary>
    /// Edges of 1000 Hz or more are shown in kHz with one decimal and smaller ones as whole Hz,
    /// e.g. 900 and 1600 become "900" and "1.6 k".
    /// </summary>
    public static string BuildFallbackStatusMessage(PhaseRegionBounds bounds)
    {
        string low = bounds.LowHz >= 1000 ? $"{bounds.LowHz / 1000:0.0} k" : $"{bounds.LowHz:0}";
        string high = bounds.HighHz >= 1000 ? $"{bounds.HighHz / 1000:0.0} k" : $"{bounds.HighHz:0}";
        return string.Format(CultureInfo.InvariantCulture, FallbackRegionVerifySuffix, low, high);
    }

    private sealed record CandidateEvaluation(
        SmartFirRegionCandidateDiagnostic Diagnostic,
        bool Accepted,
        double Score,
        PhaseRegionBounds? Bounds,
        string? Reason,
        bool UsedCoherenceFallback)
    {
        /// <summary>
        /// Bounds are dropped and IsLabFallback cleared for a rejected candidate, so a failed
        /// evaluation never carries a usable region.
        /// </summary>
        public SmartFirRegionSelectionResult ToResult(bool isFallback) =>
            new SmartFirRegionSelectionResult
            {
                Success = Accepted,
                Bounds = Accepted ? Bounds : null,
                Score = Score,
                Reason = Reason,
                IsLabFallback = isFallback && Accepted
            };
    }

    private static SmartFirRegionSelectionResult SelectInternal(Input input)
    {
        if (input.LogDiagnostics)
            SmartFirRegionDiagnosticHelper.LogInputSummary(input);

        // Phase must line up with frequency by index; every later loop indexes the phase and
        // frequency lists in step.
        if (input.FrequenciesHz.Count == 0 || input.PhaseRadians.Count != input.FrequenciesHz.Count)
        {
            return SmartFirRegionSelectionResult.Fail(
                "TF frequency grid unavailable.",
                bestCandidateBand: null,
                bestRejectReason: null,
                candidateDiagnostics: null,
                detailedFailReason: null);
        }

        // Non-finite frequencies are ignored; if none remain both limits are 0 and the width check
        // below fails.
        double dataMin = input.FrequenciesHz.Where(double.IsFinite).DefaultIfEmpty(0).Min();
        double dataMax = input.FrequenciesHz.Where(double.IsFinite).DefaultIfEmpty(0).Max();
        // The data must span more than 20% above its lowest frequency, e.g. 1000 to 1150 Hz is
        // refused.
        if (dataMax <= dataMin * 1.2)
        {
            return SmartFirRegionSelectionResult.Fail(
                "TF band too narrow for region selection.",
                bestCandidateBand: null,
                bestRejectReason: null,
                candidateDiagnostics: null,
                detailedFailReason: null);
        }

        var diagnostics = new List<SmartFirRegionCandidateDiagnostic>();
        SmartFirRegionSelectionResult? best = null;
        double bestScore = double.NegativeInfinity;
        int bestRank = int.MaxValue;
        bool sawCoherenceFallback = false;

        // Every preferred window is evaluated, even after an acceptable one is found, so the
        // diagnostics list is complete.
        foreach (var (lo, hi, rank) in PreferredWindows)
        {
            var bounds = ClampToData(lo, hi, dataMin, dataMax);
            if (bounds is null || !bounds.IsValid || bounds.SpanRatio > MaxSpanRatio)
                continue;

            var eval = EvaluateCandidate(input, bounds, rank, dataMin, dataMax, isFallback: false);
            diagnostics.Add(eval.Diagnostic);
            if (input.LogDiagnostics)
                SmartFirRegionDiagnosticHelper.LogCandidate(eval.Diagnostic);

            if (eval.UsedCoherenceFallback)
                sawCoherenceFallback = true;

            if (!eval.Accepted)
                continue;

            // Scores within 1e-9 of each other count as equal, and the window with the lower rank
            // then wins.
            if (eval.Score > bestScore || (Math.Abs(eval.Score - bestScore) < 1e-9 && rank < bestRank))
            {
                bestScore = eval.Score;
                bestRank = rank;
                best = eval.ToResult(isFallback: false);
            }
        }

        if (sawCoherenceFallback && input.LogDiagnostics)
            SmartFirRegionDiagnosticHelper.LogCoherenceFallbackWarning();

        // An accepted window can still score below 0.35 (weak coherence and wide span); it is then
        // ignored and the fallback path gets a chance.
        if (best is not null && best.Success && best.Score >= MinAcceptableScore)
        {
            var withDiagnostics = new SmartFirRegionSelectionResult
            {
                Success = best.Success,
                Bounds = best.Bounds,
                Score = best.Score,
                Reason = best.Reason,
                IsLabFallback = best.IsLabFallback,
                CandidateDiagnostics = diagnostics
            };
            if (input.LogDiagnostics)
                SmartFirRegionDiagnosticHelper.LogSelectionResult(withDiagnostics);
            return withDiagnostics;
        }

        if (CanUseLabFallback(input, dataMin, dataMax))
        {
            // Fallback diagnostics are appended to the preferred ones, so a failure report covers
            // both passes.
            foreach (var (flo, fhi) in FallbackWindows)
            {
                var bounds = ClampToData(flo, fhi, dataMin, dataMax);
                if (bounds is null || !bounds.IsValid)
                    continue;

                var eval = EvaluateFallbackCandidate(input, bounds, dataMin, dataMax);
                diagnostics.Add(eval.Diagnostic);
                if (input.LogDiagnostics)
                    SmartFirRegionDiagnosticHelper.LogCandidate(eval.Diagnostic);

                if (!eval.Accepted)
                    continue;

                var fallbackResult = eval.ToResult(isFallback: true);
                var withDiagnostics = new SmartFirRegionSelectionResult
                {
                    Success = fallbackResult.Success,
                    Bounds = fallbackResult.Bounds,
                    Score = fallbackResult.Score,
                    Reason = fallbackResult.Reason,
                    IsLabFallback = true,
                    CandidateDiagnostics = diagnostics
                };
                if (input.LogDiagnostics)
                    SmartFirRegionDiagnosticHelper.LogSelectionResult(withDiagnostics);
                return withDiagnostics;
            }
        }

        // Candidates that were accepted but scored too low have no reject reason, so the failure
        // detail names only rejected windows.
        var (bestBand, bestReject) = FindBestReject(diagnostics);
        string detailed = BuildDetailedFailMessage(bestBand, bestReject);
        var failResult = SmartFirRegionSelectionResult.Fail(
            NoSafeRegionMessage,
            bestCandidateBand: bestBand,
            bestRejectReason: bestReject,
            candidateDiagnostics: diagnostics,
            detailedFailReason: detailed);
        if (input.LogDiagnostics)
            SmartFirRegionDiagnosticHelper.LogSelectionResult(failResult);
        return failResult;
    }

    /// <summary>
    /// Exposes one candidate's score and accept decision without clamping, the span limit or the
    /// MinAcceptableScore threshold that Select applies.
    /// </summary>
    internal static SmartFirRegionSelectionResult ScoreCandidate(
        Input input,
        PhaseRegionBounds bounds,
        int preferenceRank,
        double dataMin,
        double dataMax)
    {
        var eval = EvaluateCandidate(input, bounds, preferenceRank, dataMin, dataMax, isFallback: false);
        return eval.ToResult(isFallback: false);
    }

    /// <summary>
    /// Rejection checks run in a fixed order and the first reason found is kept: too few points
    /// (under 8), an unwrap jump, coherence thresholds or, without coherence, jump/null/slope
    /// checks, then deep null, then edge distance.
    /// </summary>
    private static CandidateEvaluation EvaluateCandidate(
        Input input,
        PhaseRegionBounds bounds,
        int preferenceRank,
        double dataMin,
        double dataMax,
        bool isFallback)
    {
        string bandLabel = FormatBand(bounds);
        var analysis = PhaseRegionAnalyzer.Analyze(
            input.PhaseRadians,
            input.FrequenciesHz,
            input.MagnitudeDb,
            input.CoherenceGamma2,
            bounds,
            input.DelayCompensationMs,
            input.DelayCompensationOn);

        int usablePoints = analysis?.PointCount ?? 0;
        bool hasCoh = HasUsableCoherence(input.CoherenceGamma2, input.FrequenciesHz, bounds);
        // Jump and null scores are binary, 1.0 or 0.0, which is why the checks below compare them
        // against 0.5.
        double jumpScore = analysis is not null && !analysis.UnwrapJumpSuspected ? 1.0 : 0.0;
        double nullScore = !HasDeepNull(input.MagnitudeDb, input.FrequenciesHz, bounds) ? 1.0 : 0.0;
        double slopeScore = ComputePhaseSlopeScore(analysis);
        double cohScore = ComputeCoherenceScore(analysis?.AvgCoherence ?? double.NaN, hasCoh);

        bool usedCohFallback = false;
        string? reject = null;

        if (analysis is null || analysis.PointCount < 8)
            reject = "too few points";
        else if (analysis.UnwrapJumpSuspected)
            reject = "phase jump too high";
        else if (hasCoh)
        {
            double avgCoh = analysis.AvgCoherence;
            double minCoh = ComputeMinCoherence(input.CoherenceGamma2, input.FrequenciesHz, bounds);
            // A NaN average or minimum skips its threshold, so only finite coherence figures can
            // reject here.
            if (double.IsFinite(avgCoh) && avgCoh < MinLabAvgCoherence)
                reject = $"coherence too weak ({avgCoh:0.00})";
            else if (double.IsFinite(minCoh) && minCoh < MinLabMinCoherence)
                reject = $"min coherence too weak ({minCoh:0.00})";
        }
        else
        {
            // Without in-band coherence, phase shape stands in: an Untrusted quality gives a slope
            // score of 0.25, which passes, while a null analysis scores 0 and is rejected earlier.
            usedCohFallback = true;
            if (jumpScore < 0.5 || nullScore < 0.5)
            {
                reject = jumpScore < 0.5
                    ? "phase jump too high"
                    : "deep null";
            }
            else if (slopeScore < 0.25)
            {
                reject = "phase continuity weak";
            }
        }

        // Applies the deep-null rule to windows that went through the coherence branch, which does
        // not check nulls itself.
        if (reject is null && nullScore < 0.5)
            reject = "deep null";

        if (reject is null && IsTooCloseToDataEdge(bounds, dataMin, dataMax))
        {
            reject = "band too close to measurement edge";
        }

        bool accepted = reject is null;
        double avgCoherence = analysis?.AvgCoherence ?? double.NaN;
        double minCoherence = ComputeMinCoherence(input.CoherenceGamma2, input.FrequenciesHz, bounds);
        double rankScore = (PreferredWindows.Length - preferenceRank) * 0.04;
        double qualityBonus = analysis?.Quality switch
        {
            PhaseRegionQuality.Good => 0.12,
            PhaseRegionQuality.Warning => 0.05,
            _ => 0.0
        };
        // SpanRatios up to 1.2 cost nothing and 3.5 or more costs the full 0.15; a ratio of 1.8
        // gives (0.6 / 2.3) * 0.15 ≈ 0.039.
        double widthPenalty = Math.Clamp((bounds.SpanRatio - 1.2) / 2.3, 0, 1) * 0.15;

        // Accepted weights favour coherence. Rejected windows use a separate mix, weighted to jump
        // and null, that FindBestReject uses to rank how close each came. Example: avg coherence
        // 0.85 (score 0.7), min 0.55 (0.25), Good quality, rank 0 and no width penalty give 0.315
        // + 0.0625 + 0.15 + 0.1 + 0.05 + 0.12 + 0.16 ≈ 0.96.
        double finalScore = accepted
            ? cohScore * 0.45 + ComputeMinCoherenceScore(minCoherence, hasCoh) * 0.25 +
              slopeScore * 0.15 + jumpScore * 0.1 + nullScore * 0.05 + qualityBonus + rankScore - widthPenalty
            : cohScore * 0.2 + slopeScore * 0.2 + jumpScore * 0.3 + nullScore * 0.3;

        // Formatted with the invariant culture so the reason text does not depend on the machine
        // locale.
        string acceptReason = accepted
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"avg coh {avgCoherence:0.00}, min coh {minCoherence:0.00}, {bounds.LowHz:0}–{bounds.HighHz:0} Hz")
            : string.Empty;

        var diagnostic = new SmartFirRegionCandidateDiagnostic
        {
            BandLabel = bandLabel,
            IsFallback = isFallback,
            UsablePoints = usablePoints,
            PhaseSlopeScore = slopeScore,
            PhaseJumpScore = jumpScore,
            MagnitudeNullScore = nullScore,
            CoherenceScore = cohScore,
            HasCoherence = hasCoh,
            DelayInserted = input.DelayInserted,
            GateTier = input.GateTier,
            FinalScore = finalScore,
            Accepted = accepted,
            RejectReason = reject
        };

        return new CandidateEvaluation(diagnostic, accepted, finalScore, bounds, acceptReason, usedCohFallback);
    }

    /// <summary>
    /// Looser than EvaluateCandidate: no coherence thresholds, edge-distance check or rank and
    /// width terms, and its score is not compared with MinAcceptableScore.
    /// </summary>
    private static CandidateEvaluation EvaluateFallbackCandidate(
        Input input,
        PhaseRegionBounds bounds,
        double dataMin,
        double dataMax)
    {
        string bandLabel = FormatBand(bounds);
        var analysis = PhaseRegionAnalyzer.Analyze(
            input.PhaseRadians,
            input.FrequenciesHz,
            input.MagnitudeDb,
            input.CoherenceGamma2,
            bounds,
            input.DelayCompensationMs,
            input.DelayCompensationOn);

        bool hasCoh = HasUsableCoherence(input.CoherenceGamma2, input.FrequenciesHz, bounds);
        int usablePoints = analysis?.PointCount ?? 0;
        double jumpScore = analysis is not null && !analysis.UnwrapJumpSuspected ? 1.0 : 0.0;
        double nullScore = !HasDeepNull(input.MagnitudeDb, input.FrequenciesHz, bounds) ? 1.0 : 0.0;
        double slopeScore = ComputePhaseSlopeScore(analysis);
        double cohScore = ComputeCoherenceScore(analysis?.AvgCoherence ?? double.NaN, hasCoh);

        string? reject = null;
        if (analysis is null || analysis.PointCount < 8)
            reject = "too few points";
        else if (analysis.UnwrapJumpSuspected)
            reject = "phase jump too high";
        else if (nullScore < 0.5)
            reject = "deep null";
        else if (slopeScore < 0.15 && jumpScore < 0.5)
            reject = "phase too broken";

        bool accepted = reject is null;
        // Weights sum to 1.0; with no coherence data the coherence term contributes 0.35 * 0.2 =
        // 0.07.
        double score = cohScore * 0.2 + slopeScore * 0.3 + jumpScore * 0.3 + nullScore * 0.2;
        string reason = accepted ? BuildFallbackStatusMessage(bounds) : string.Empty;

        var diagnostic = new SmartFirRegionCandidateDiagnostic
        {
            BandLabel = bandLabel,
            IsFallback = true,
            UsablePoints = usablePoints,
            PhaseSlopeScore = slopeScore,
            PhaseJumpScore = jumpScore,
            MagnitudeNullScore = nullScore,
            CoherenceScore = cohScore,
            HasCoherence = hasCoh,
            DelayInserted = input.DelayInserted,
            GateTier = input.GateTier,
            FinalScore = score,
            Accepted = accepted,
            RejectReason = reject
        };

        // Marks the coherence fallback whenever the band lacked coherence, but SelectInternal only
        // reads this flag during the preferred-window pass.
        return new CandidateEvaluation(diagnostic, accepted, score, bounds, reason, UsedCoherenceFallback: !hasCoh);
    }

    /// <summary>
    /// Every condition must hold: no clipping, known polarity, a finite correlation whose absolute
    /// value reaches 0.75, the Fail tier and data covering at least 600 to 1800 Hz.
    /// </summary>
    private static bool CanUseLabFallback(Input input, double dataMin, double dataMax)
    {
        if (input.ClippingSuspected)
            return false;
        if (!input.PolarityKnown)
            return false;
        if (!double.IsFinite(input.CorrelationAbs) ||
            AlignmentCorrelationSemantics.Abs(input.CorrelationAbs) < MinFallbackCorrelationAbs)
            return false;
        // The default LabPass tier never reaches the fallback. Only Fail measurements do.
        if (input.GateTier is not MeasurementFirGateTier.Fail)
            return false;
        return dataMin <= 600 && dataMax >= 1800;
    }

    /// <summary>
    /// Picks the rejected diagnostic with the highest FinalScore; with a strict comparison the
    /// earliest one keeps a tie.
    /// </summary>
    private static (string? BandLabel, string? RejectReason) FindBestReject(
        IReadOnlyList<SmartFirRegionCandidateDiagnostic> diagnostics)
    {
        SmartFirRegionCandidateDiagnostic? best = null;
        foreach (var d in diagnostics)
        {
            if (string.IsNullOrWhiteSpace(d.RejectReason))
                continue;
            if (best is null || d.FinalScore > best.FinalScore)
                best = d;
        }

        return best is null ? (null, null) : (best.BandLabel, best.RejectReason);
    }

    /// <summary>
    /// True as soon as one finite coherence value lies inside the band, so a single valid bin is
    /// enough to choose the thresholded coherence path.
    /// </summary>
    private static bool HasUsableCoherence(
        IReadOnlyList<double> coherence,
        IReadOnlyList<double> frequenciesHz,
        PhaseRegionBounds bounds)
    {
        if (coherence == null || coherence.Count != frequenciesHz.Count)
            return false;

        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
                continue;
            if (double.IsFinite(coherence[i]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Maps an average of 0.5 to 0 and 1.0 to 1, e.g. 0.85 gives 0.7; missing data gets the neutral
    /// 0.35.
    /// </summary>
    private static double ComputeCoherenceScore(double avgCoherence, bool hasCoherence)
    {
        if (!hasCoherence || !double.IsFinite(avgCoherence))
            return MinAcceptableScore;
        return Math.Clamp((avgCoherence - 0.5) / 0.5, 0, 1);
    }

    /// <summary>
    /// Maps a minimum of 0.4 to 0 and 1.0 to 1, e.g. 0.55 gives 0.25; missing data gets the neutral
    /// 0.35.
    /// </summary>
    private static double ComputeMinCoherenceScore(double minCoherence, bool hasCoherence)
    {
        if (!hasCoherence || !double.IsFinite(minCoherence))
            return MinAcceptableScore;
        return Math.Clamp((minCoherence - 0.4) / 0.6, 0, 1);
    }

    /// <summary>
    /// Turns the analyzer's quality grade into a score; any grade not listed gets 0.4.
    /// </summary>
    private static double ComputePhaseSlopeScore(PhaseRegionAnalysisResult? analysis)
    {
        if (analysis is null)
            return 0;

        return analysis.Quality switch
        {
            PhaseRegionQuality.Good => 1.0,
            PhaseRegionQuality.Warning => 0.65,
            PhaseRegionQuality.Untrusted => 0.25,
            _ => 0.4
        };
    }

    /// <summary>
    /// Pulls the window 8% inside both data edges, e.g. data from 500 to 2000 Hz caps windows at
    /// 540 and 1840 Hz, so (600, 1200) stays whole; null means the clamped window is not valid.
    /// </summary>
    private static PhaseRegionBounds? ClampToData(double lo, double hi, double dataMin, double dataMax)
    {
        double clampedLo = Math.Max(lo, dataMin * 1.08);
        double clampedHi = Math.Min(hi, dataMax * 0.92);
        var bounds = new PhaseRegionBounds(clampedLo, clampedHi);
        return bounds.IsValid ? bounds : null;
    }

    /// <summary>
    /// The margin is 8% of the span but at most max(120 Hz, 1.5% of span): a 1500 Hz span gives 120
    /// Hz, a 20000 Hz span gives 300 Hz, a 1000 Hz span gives 80 Hz.
    /// </summary>
    private static bool IsTooCloseToDataEdge(PhaseRegionBounds bounds, double dataMin, double dataMax)
    {
        double span = dataMax - dataMin;
        if (span <= 0)
            return true;
        double margin = Math.Min(span * EdgeMarginRatio, Math.Max(120, span * 0.015));
        return bounds.LowHz < dataMin + margin || bounds.HighHz > dataMax - margin;
    }

    /// <summary>
    /// Returns false when magnitude data is absent or mismatched, so missing magnitude never
    /// rejects a band.
    /// </summary>
    internal static bool HasDeepNull(
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> frequenciesHz,
        PhaseRegionBounds bounds)
    {
        if (magnitudeDb == null || magnitudeDb.Count != frequenciesHz.Count)
            return false;

        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
                continue;

            double mag = magnitudeDb[i];
            if (!double.IsFinite(mag))
                continue;

            if (mag < DeepNullMinMagnitudeDb)
                return true;

            // Relative dip test, e.g. neighbours of -6, -8, -7 and -9 dB average -7.5, so a -22 dB
            // bin dips 14.5 dB and counts.
            double neighborAvg = AverageNeighborMagnitude(magnitudeDb, frequenciesHz, i, bounds);
            if (double.IsFinite(neighborAvg) && neighborAvg - mag > DeepNullDipDb)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Averages up to four list positions either side (index ±1, ±2), skipping the centre,
    /// out-of-range indices, out-of-band frequencies and non-finite magnitudes; NaN when none
    /// qualify.
    /// </summary>
    private static double AverageNeighborMagnitude(
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> frequenciesHz,
        int index,
        PhaseRegionBounds bounds)
    {
        double sum = 0;
        int count = 0;
        for (int offset = -2; offset <= 2; offset++)
        {
            if (offset == 0)
                continue;
            int j = index + offset;
            if (j < 0 || j >= magnitudeDb.Count)
                continue;
            double f = frequenciesHz[j];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
                continue;
            double m = magnitudeDb[j];
            if (!double.IsFinite(m))
                continue;
            sum += m;
            count++;
        }

        return count > 0 ? sum / count : double.NaN;
    }

    /// <summary>
    /// Lowest finite in-band coherence, or NaN when coherence is absent, mismatched or has no
    /// finite in-band value.
    /// </summary>
    private static double ComputeMinCoherence(
        IReadOnlyList<double> coherence,
        IReadOnlyList<double> frequenciesHz,
        PhaseRegionBounds bounds)
    {
        if (coherence == null || coherence.Count != frequenciesHz.Count)
            return double.NaN;

        double min = double.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
                continue;
            double c = coherence[i];
            if (!double.IsFinite(c))
                continue;
            min = Math.Min(min, c);
            found = true;
        }

        return found ? min : double.NaN;
    }

    /// <summary>
    /// Used as the diagnostic band label and in failure messages; whole Hz with a plain hyphen,
    /// unlike the en dash in the accept reason.
    /// </summary>
    private static string FormatBand(PhaseRegionBounds bounds) =>
        $"{bounds.LowHz:0}-{bounds.HighHz:0} Hz";
}
