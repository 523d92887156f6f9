/*
 * Compares a full-range measurement trace with a subwoofer trace over a crossover band and
 * recommends a delay, which trace gets it, and a polarity so that their complex sum is largest.
 * Bins lie on the full trace's frequency grid, with the sub trace sampled at each of those
 * frequencies; they are filtered by coherence and a magnitude floor, then weighted. Each trace's
 * phase is corrected for its measured arrival delay and unwrapped. A grid search then scores
 * delays on either trace, for both polarities, against the unchanged baseline.
 * AnalyzeForPhaseMatch runs a cascade of looser bin filters and falls back to a median-phase
 * estimate when all fail or the token is cancelled. Analyze is a single strict pass, and
 * ApplyVirtualDelay re-scores a chosen delay on an existing result.
 */
using System.Diagnostics;
using System.Threading;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.Services.SubAlign;

/// <summary>
/// Phase-only FULL/SUB crossover alignment.
/// </summary>
public static class SubAlignAnalyzer
{
    /// <summary>
    /// Default display band for AnalyzeForPhaseMatch and Analyze; its midpoint, 100 Hz, becomes the
    /// unwrap reference in AnalyzeFromBins.
    /// </summary>
    public const double DefaultBandLowHz = 80;
    public const double DefaultBandHighHz = 120;
    public const double SmartAlignBandLowHz = 80;
    public const double SmartAlignBandHighHz = 120;
    /// <summary>Measurement analysis range (same wide FFT span for FULL and SUB).</summary>
    public const double FullCaptureRangeLowHz = 50;
    public const double FullCaptureRangeHighHz = 20_000;
    /// <summary>Subwoofer analysis range for phase matching.</summary>
    public const double SubCaptureRangeLowHz = 30;
    public const double SubCaptureRangeHighHz = 120;
    /// <summary>
    /// Coherence gate for Analyze, and also the mean coherence a result needs for Medium confidence
    /// in ClassifyConfidence.
    /// </summary>
    public const double DefaultCoherenceMin = 0.75;
    /// <summary>
    /// Looser gate tried first by the phase-match cascade; it sits above MissingCoherenceFallback,
    /// so a bin whose coherence is missing on either trace (normalized to 0.25) fails this gate.
    /// </summary>
    public const double PhaseMatchCoherenceMin = 0.35;
    public const double PhaseMatchWidenBandLowHz = 70;
    public const double PhaseMatchWidenBandHighHz = 130;
    /// <summary>
    /// A cascade stage is accepted once it yields at least this many bins; the fallback count of
    /// three is also the hard minimum in AnalyzeFromBins and in the emergency path.
    /// </summary>
    public const int PhaseMatchPreferredMinBins = 6;
    public const int PhaseMatchFallbackMinBins = 3;
    public const int PhaseMatchAnalysisTimeoutMs = 5000;
    /// <summary>
    /// Any timed stage taking at least this many milliseconds logs an extra analyzeStageSlow line.
    /// </summary>
    public const int PhaseMatchStageSlowWarningMs = 500;
    /// <summary>
    /// Stands in for a NaN or negative coherence value and also floors the coherence factor of each
    /// bin's weight, so low-coherence bins still count a little.
    /// </summary>
    public const double MissingCoherenceFallback = 0.25;
    /// <summary>
    /// Bins more than this many dB below the loudest in-band value on either trace are dropped, but
    /// the floor never goes below AbsoluteMagnitudeFloorDb: a peak of -10 dB gives -34 dB, while a
    /// peak of -40 dB gives -55 dB rather than -64.
    /// </summary>
    public const double MagnitudeFloorBelowBandPeakDb = 24;
    public const double AbsoluteMagnitudeFloorDb = -55;
    /// <summary>
    /// Upper bound of the delay grid search; the step is the search ceiling divided by
    /// MaxDelaySearchSteps, but never finer than 0.05 ms.
    /// </summary>
    private const double MaxDelaySearchMs = 20;
    private const int MaxDelaySearchSteps = 120;
    /// <summary>
    /// Gain of the best candidate's summed level over the untouched baseline needed for Good status
    /// with normal polarity; equal in-phase sources sum about 3 dB above the same pair 90 degrees
    /// apart.
    /// </summary>
    public const double GoodSumGainDb = 3;
    /// <summary>
    /// When the best zero-delay candidate differs from the baseline but gains less than this,
    /// ClassifyStatus still reports NeedDelay.
    /// </summary>
    public const double CheckPolaritySumGainDb = 1.5;

    /// <summary>
    /// Selectable crossover bands, each a label with low and high bounds in Hz.
    /// </summary>
    public static readonly BandPreset[] CrossoverBandPresets =
    {
        new("60–90 Hz", 60, 90),
        new("70–100 Hz", 70, 100),
        new("80–120 Hz", 80, 120),
        new("90–130 Hz", 90, 130)
    };

    /// <summary>
    /// Immutable description of one crossover band choice.
    /// </summary>
    public sealed record BandPreset(string Label, double LowHz, double HighHz);

    /// <summary>
    /// Tolerant analysis: the first filter stage that yields enough bins is analyzed, and otherwise
    /// the median-phase fallback is used. Unusable data returns InsufficientData rather than null,
    /// and overlay series are never built. Cancellation in the timed stages becomes a fallback
    /// result computed without the token.
    /// </summary>
    public static SubAlignAnalysisResult? AnalyzeForPhaseMatch(
        SubAlignTrace fullTrace,
        SubAlignTrace subTrace,
        double displayBandLowHz = DefaultBandLowHz,
        double displayBandHighHz = DefaultBandHighHz,
        CancellationToken cancellationToken = default)
    {
        // The timer checks the token before each stage, so cancellation surfaces as the
        // OperationCanceledException caught below.
        var stage = new PhaseMatchStageTimer(cancellationToken);
        // Declared outside the try so the catch can reuse whichever lookups were built before
        // cancellation.
        SubAlignTraceInterpolator? fullLookup = null;
        SubAlignTraceInterpolator? subLookup = null;
        try
        {
            stage.Stage("start", () => LogTraceCheck(fullTrace, subTrace));
            fullLookup = stage.Stage("traceFull", () => new SubAlignTraceInterpolator(fullTrace));
            subLookup = stage.Stage("traceSub", () => new SubAlignTraceInterpolator(subTrace));
            // Throws InvalidOperationException when either trace has no bins; that exception is
            // not caught here and reaches the caller.
            stage.Stage("traceValidate", () => ValidateTraceLookups(fullLookup, subLookup));

            // Filters are tried in order from strictest to loosest. First the band with coherence
            // 0.35 and six bins, then the band ignoring coherence with six bins, then with three.
            // Last comes the widened 70–130 Hz band, with and without coherence. A CoherenceMin of
            // -1 disables the gate.
            var stages = new[]
            {
                new BinFilterStage(displayBandLowHz, displayBandHighHz,
                    PhaseMatchCoherenceMin, PhaseMatchPreferredMinBins, "coherence80-120", false),
                new BinFilterStage(displayBandLowHz, displayBandHighHz,
                    -1, PhaseMatchPreferredMinBins, "fallbackIgnoreCoherence", false),
                new BinFilterStage(displayBandLowHz, displayBandHighHz,
                    -1, PhaseMatchFallbackMinBins, "fallbackIgnoreCoherenceMin3", false),
                new BinFilterStage(PhaseMatchWidenBandLowHz, PhaseMatchWidenBandHighHz,
                    PhaseMatchCoherenceMin, PhaseMatchPreferredMinBins, "widen70-130", true),
                new BinFilterStage(PhaseMatchWidenBandLowHz, PhaseMatchWidenBandHighHz,
                    -1, PhaseMatchFallbackMinBins, "widen70-130Min3", true)
            };

            // Largest bin count seen across stages, passed to the fallback so an InsufficientData
            // result reports the best overlap found.
            int bestBins = 0;
            foreach (var filter in stages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The sub trace's coherence sample is only required when a gate is active, so
                // ungated stages also accept bins with missing coherence.
                var bins = stage.StageWithCount(
                    "selectBins" + filter.StageName,
                    () => CollectValidBinsFast(
                        fullLookup,
                        subLookup,
                        filter.BandLowHz,
                        filter.BandHighHz,
                        filter.CoherenceMin,
                        filter.CoherenceMin >= 0),
                    list => list.Count);
                LogBinFilterStage(filter, bins.Count);
                bestBins = Math.Max(bestBins, bins.Count);
                // The first stage with enough bins wins, even if a later stage would return more.
                if (bins.Count >= filter.MinBins)
                {
                    // A bypassed gate is reported as a threshold of 0 in the result.
                    var coherenceUsed = filter.CoherenceMin >= 0 ? filter.CoherenceMin : 0.0;
                    // A result from any stage that ignored coherence or widened the band is forced
                    // to Low confidence.
                    return stage.Stage("makeResult", () => AnalyzeFromBins(
                        fullTrace,
                        subTrace,
                        bins,
                        displayBandLowHz,
                        displayBandHighHz,
                        coherenceUsed,
                        usedWidenedBand: filter.UsedWidenedBand,
                        forceLowConfidence: filter.UsedWidenedBand || filter.CoherenceMin < 0,
                        buildOverlay: false,
                        cancellationToken: cancellationToken));
                }
            }

            // All five stages fell short; the fallback reruns bin collection with coherence
            // ignored and missing coherence allowed.
            cancellationToken.ThrowIfCancellationRequested();
            return stage.Stage(
                "fallbackMedian",
                () => BuildEmergencyFallbackResult(fullLookup, subLookup, fullTrace, subTrace,
                    displayBandLowHz, displayBandHighHz, bestBins, cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Interpolators are rebuilt only if cancellation hit before they were assigned.
            fullLookup ??= new SubAlignTraceInterpolator(fullTrace);
            subLookup ??= new SubAlignTraceInterpolator(subTrace);
            // Runs with CancellationToken.None and cancelled set, so a timeout still yields a
            // median-phase recommendation whenever enough overlap exists.
            var fallback = BuildEmergencyFallbackResult(fullLookup, subLookup,
                fullTrace, subTrace, displayBandLowHz, displayBandHighHz, 0, CancellationToken.None,
                cancelled: true);
            // An InsufficientData fallback is replaced by one carrying the cancellation reason.
            if (fallback.Status != SubAlignMatchStatus.InsufficientData)
                return fallback;

            LogPhaseMatch("analyzeFail reason=analysis cancelled / timeout inside analyzer");
            return BuildInsufficient(displayBandLowHz, displayBandHighHz,
                PhaseMatchCoherenceMin, 0,
                "analysis cancelled / timeout inside analyzer");
        }
        finally
        {
            // Logs total elapsed time whether the method returned, fell back or threw.
            stage.LogEnd();
        }
    }

    /// <summary>Legacy narrow analysis (80–120 Hz, coherence gate). Prefer AnalyzeForPhaseMatch.</summary>
    public static SubAlignAnalysisResult? Analyze(
        SubAlignTrace fullTrace,
        SubAlignTrace subTrace,
        double bandLowHz = DefaultBandLowHz,
        double bandHighHz = DefaultBandHighHz,
        double coherenceMin = DefaultCoherenceMin)
    {
        // Rejects a non-positive low bound or an empty or inverted band with null instead of an
        // InsufficientData result.
        if (bandLowHz <= 0 || bandHighHz <= bandLowHz)
            return null;

        // Requires the sub trace's coherence sample, applies the caller's gate, and uses its own
        // minimum of eight bins instead of the phase-match counts.
        var bins = CollectValidBins(fullTrace, subTrace, bandLowHz, bandHighHz, coherenceMin);
        if (bins.Count < 8)
        {
            LogInsufficient(bandLowHz, bandHighHz, coherenceMin, bins.Count);
            return BuildInsufficient(bandLowHz, bandHighHz, coherenceMin, bins.Count);
        }

        // Confidence is not forced low here, and the plotting series are built.
        return AnalyzeFromBins(fullTrace, subTrace, bins, bandLowHz, bandHighHz, coherenceMin,
            usedWidenedBand: false, forceLowConfidence: false, buildOverlay: true);
    }

    /// <summary>
    /// Turns a bin set into a full result. Phases are arrival-compensated and unwrapped, then the
    /// median phase difference seeds a delay search over two targets and two polarities. Status and
    /// confidence are classified, and overlay series are built on request. The band stored in the
    /// result is the display band even when the bins came from the widened band.
    /// </summary>
    private static SubAlignAnalysisResult AnalyzeFromBins(
        SubAlignTrace fullTrace,
        SubAlignTrace subTrace,
        List<ValidBin> bins,
        double displayBandLowHz,
        double displayBandHighHz,
        double coherenceMin,
        bool usedWidenedBand,
        bool forceLowConfidence,
        bool buildOverlay,
        CancellationToken cancellationToken = default)
    {
        var bandLowHz = displayBandLowHz;
        var bandHighHz = displayBandHighHz;
        if (bins.Count < PhaseMatchFallbackMinBins)
            return BuildInsufficient(bandLowHz, bandHighHz, coherenceMin, bins.Count);

        // Unwrapping is anchored at the band midpoint, 100 Hz for the default band, so both traces
        // share the same reference.
        double referenceHz = (bandLowHz + bandHighHz) * 0.5;
        cancellationToken.ThrowIfCancellationRequested();
        var fullUnwrapped = BuildCompensatedUnwrappedRadians(fullTrace, bins, referenceHz, useFullPhase: true);
        var subUnwrapped = BuildCompensatedUnwrappedRadians(subTrace, bins, referenceHz, useFullPhase: false);
        // Both arrays must line up index for index with bins, because every later step pairs them
        // by index.
        if (fullUnwrapped.Length != bins.Count || subUnwrapped.Length != bins.Count)
            return BuildInsufficient(bandLowHz, bandHighHz, coherenceMin, bins.Count);

        cancellationToken.ThrowIfCancellationRequested();
        var phaseDiffDegList = new double[bins.Count];
        for (int i = 0; i < bins.Count; i++)
        {
            // The per-bin difference is sub minus full, wrapped to ±180 degrees before the median
            // so whole-turn offsets left by unwrapping do not spread it.
            double diffRad = subUnwrapped[i] - fullUnwrapped[i];
            phaseDiffDegList[i] = PhaseDisplayNormalizer.WrapTo180Degrees(diffRad * (180.0 / Math.PI));
        }

        // The spread is the median absolute deviation from this median and feeds the confidence
        // rating.
        double phaseDiffDeg = CircularMedianDegrees(phaseDiffDegList);
        double phaseDiffSpreadDeg = CircularSpreadDegrees(phaseDiffDegList, phaseDiffDeg);

        // One representative frequency, the weight-averaged bin frequency; the reported phases are
        // those of the bin nearest to it on a log scale.
        double matchFreqHz = ComputeMatchFrequencyHz(bins);
        double fullPhaseDeg = InterpolatePhaseAtFrequency(bins, fullUnwrapped, matchFreqHz);
        double subPhaseDeg = InterpolatePhaseAtFrequency(bins, subUnwrapped, matchFreqHz);
        double arrivalPhaseDiffDeg = PhaseDisplayNormalizer.WrapTo180Degrees(subPhaseDeg - fullPhaseDeg);

        // Signed delay implied by the median difference at the match frequency; for example, 90
        // degrees at 100 Hz gives 90 / 36000 * 1000 = 2.5 ms. Only its magnitude bounds the
        // search, and it may be NaN.
        double formulaDelayMs = ConvertPhaseDifferenceToDelayMs(phaseDiffDeg, matchFreqHz);
        double coherenceMean = bins.Average(b => b.Coherence);

        // Zero delay on FULL with normal polarity is the as-measured baseline. It joins the
        // candidates so that doing nothing can win, and every sum-gain figure is measured against
        // it.
        var currentCandidate = EvaluateCandidate(bins, fullUnwrapped, subUnwrapped,
            SubAlignDelayTarget.Full, 0, SubAlignPolarityRecommendation.Normal);

        var candidates = new List<Candidate> { currentCandidate };

        cancellationToken.ThrowIfCancellationRequested();
        // Four searches, each over non-negative delays; a negative relative delay is covered by
        // delaying the other trace instead.
        foreach (var polarity in new[] { SubAlignPolarityRecommendation.Normal, SubAlignPolarityRecommendation.InvertSub })
        {
            foreach (var target in new[] { SubAlignDelayTarget.Full, SubAlignDelayTarget.Sub })
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = SearchBestDelay(bins, fullUnwrapped, subUnwrapped, target, polarity,
                    formulaDelayMs);
                if (candidate is null)
                    continue;
                candidates.Add(candidate);
                LogPhaseMatch(
                    $"candidate target={target} delayMs={candidate.DelayMs:0.##} score={candidate.Score:0.###}");
            }
        }

        // OrderByDescending is stable, so an exact tie keeps the earlier candidate and the
        // baseline wins it.
        var best = candidates.OrderByDescending(c => c.Score).First();
        // The runner-up must differ from the best in polarity or target, or by more than 0.05 ms
        // of delay; FirstOrDefault gives null if no candidate qualifies.
        var alternative = candidates
            .Where(c => c.Polarity != best.Polarity || c.Target != best.Target ||
                        Math.Abs(c.DelayMs - best.DelayMs) > 0.05)
            .OrderByDescending(c => c.Score)
            .FirstOrDefault();

        // Best score within each polarity; ClassifyStatus compares the two to decide whether
        // inverting the sub is worth flagging.
        double normalScore = candidates
            .Where(c => c.Polarity == SubAlignPolarityRecommendation.Normal)
            .Max(c => c.Score);
        double invertedScore = candidates
            .Where(c => c.Polarity == SubAlignPolarityRecommendation.InvertSub)
            .Max(c => c.Score);
        var status = ClassifyStatus(best, currentCandidate, normalScore, invertedScore);
        // Confidence depends on bin count, mean coherence and phase spread; the reason text
        // produced here may be extended below.
        var confidence = ClassifyConfidence(bins.Count, coherenceMean, phaseDiffSpreadDeg, out var reason);

        // Low confidence is forced for widened or ungated stages. The reason gets a note for a
        // widened band, or for an ungated stage whose mean coherence is under 0.35.
        if (forceLowConfidence || usedWidenedBand)
        {
            confidence = SubAlignConfidence.Low;
            if (usedWidenedBand)
                reason += " · widened band 70–130 Hz";
            else if (coherenceMean < PhaseMatchCoherenceMin)
                reason += " · low coherence fallback";
        }

        string recommendationSummary = BuildRecommendationSummary(best, currentCandidate, formulaDelayMs);
        string alternativeSummary = alternative is null
            ? string.Empty
            : BuildAlternativeSummary(alternative, best);

        LogAnalysis(bandLowHz, bandHighHz, bins.Count, matchFreqHz, fullPhaseDeg, subPhaseDeg,
            arrivalPhaseDiffDeg, best, normalScore, invertedScore, confidence, reason);
        LogPhaseMatch("analyzeSuccess");

        // Overlay arrays stay null unless requested, and AnalyzeForPhaseMatch never requests them.
        double[]? overlayFreq = null;
        double[]? overlayFull = null;
        double[]? overlaySub = null;
        double[]? overlayAligned = null;
        double[]? overlayCurrentSum = null;
        double[]? overlayPredictedSum = null;

        if (buildOverlay)
        {
            (overlayFreq, overlayFull, overlaySub, overlayAligned, overlayCurrentSum, overlayPredictedSum) =
                BuildOverlaySeries(fullTrace, subTrace, bins, fullUnwrapped, subUnwrapped, best,
                    bandLowHz, bandHighHz);
        }

        // MeasuredDelayDeltaMs is full arrival minus sub arrival, so a positive value means the
        // sub arrived earlier; sum gain is relative to the zero-delay baseline.
        return new SubAlignAnalysisResult
        {
            BandLowHz = bandLowHz,
            BandHighHz = bandHighHz,
            CoherenceMin = coherenceMin,
            BinsUsed = bins.Count,
            MatchFrequencyHz = matchFreqHz,
            FullPhaseDeg = fullPhaseDeg,
            SubPhaseDeg = subPhaseDeg,
            PhaseDifferenceDeg = arrivalPhaseDiffDeg,
            MeasuredDelayDeltaMs = fullTrace.DelayMs - subTrace.DelayMs,
            FullArrivalMs = fullTrace.DelayMs,
            SubArrivalMs = subTrace.DelayMs,
            RecommendedDelayMs = best.DelayMs,
            RecommendedDelayTarget = best.Target,
            PolarityRecommendation = best.Polarity,
            RecommendationSummary = recommendationSummary,
            AlternativeSummary = alternativeSummary,
            AlternativeDelayMs = alternative?.DelayMs ?? 0,
            AlternativeDelayTarget = alternative?.Target ?? best.Target,
            AlternativePolarity = alternative?.Polarity ?? best.Polarity,
            CurrentSumDb = currentCandidate.SumDb,
            PredictedSumDb = best.SumDb,
            SumGainDb = best.SumDb - currentCandidate.SumDb,
            NormalPolarityScore = normalScore,
            InvertedPolarityScore = invertedScore,
            Status = status,
            Confidence = confidence,
            ConfidenceReason = reason,
            SubBandCoherenceMean = coherenceMean,
            PhaseDifferenceSpreadDeg = phaseDiffSpreadDeg,
            OverlayFrequenciesHz = overlayFreq,
            OverlayFullPhaseDeg = overlayFull,
            OverlaySubPhaseDeg = overlaySub,
            OverlayAlignedPhaseDeg = overlayAligned,
            OverlayCurrentSumDb = overlayCurrentSum,
            OverlayPredictedSumDb = overlayPredictedSum
        };
    }

    /// <summary>Evaluate a chosen delay for display/audition (TOP or SUB).</summary>
    public static SubAlignAnalysisResult ApplyVirtualDelay(
        SubAlignTrace fullTrace,
        SubAlignTrace subTrace,
        SubAlignAnalysisResult result,
        double delayMs,
        SubAlignDelayTarget target,
        SubAlignPolarityRecommendation polarity)
    {
        // Re-collects bins with the result's band and coherence threshold and always requires a
        // coherence sample. When the result came from a fallback stage, this set can differ from
        // the bins it was built from.
        var bins = CollectValidBins(fullTrace, subTrace, result.BandLowHz, result.BandHighHz,
            result.CoherenceMin);
        // With no bins, only the virtual-delay fields change; sums and overlays keep their earlier
        // values.
        if (bins.Count == 0)
            return result with { VirtualDelayApplied = true, VirtualDelayMs = delayMs, VirtualDelayTarget = target, VirtualPolarity = polarity };

        double referenceHz = (result.BandLowHz + result.BandHighHz) * 0.5;
        var fullUnwrapped = BuildCompensatedUnwrappedRadians(fullTrace, bins, referenceHz, useFullPhase: true);
        var subUnwrapped = BuildCompensatedUnwrappedRadians(subTrace, bins, referenceHz, useFullPhase: false);
        // The score is not used here; the candidate only carries the chosen target, delay and
        // polarity into the overlay evaluation.
        var candidate = new Candidate(target, delayMs, polarity, 0, result.PredictedSumDb);
        var series = BuildOverlaySeries(fullTrace, subTrace, bins, fullUnwrapped, subUnwrapped, candidate,
            result.BandLowHz, result.BandHighHz);
        // Current and predicted sums are averaged over plotted points inside the band, bounds
        // included. They replace the bin-based sums of the original result and are NaN if no point
        // falls inside.
        double avgCurrent = AverageInBand(series.Current, series.Frequencies,
            result.BandLowHz, result.BandHighHz);
        double avgPredicted = AverageInBand(series.Predicted, series.Frequencies,
            result.BandLowHz, result.BandHighHz);

        return result with
        {
            VirtualDelayApplied = true,
            VirtualDelayMs = delayMs,
            VirtualDelayTarget = target,
            VirtualPolarity = polarity,
            OverlayAlignedPhaseDeg = series.Aligned,
            OverlayPredictedSumDb = series.Predicted,
            CurrentSumDb = avgCurrent,
            PredictedSumDb = avgPredicted,
            SumGainDb = avgPredicted - avgCurrent
        };
    }

    /// <summary>
    /// Builds fresh interpolators for both traces on every call, whereas the phase-match path
    /// reuses its own through CollectValidBinsFast.
    /// </summary>
    private static List<ValidBin> CollectValidBins(
        SubAlignTrace fullTrace,
        SubAlignTrace subTrace,
        double bandLowHz,
        double bandHighHz,
        double coherenceMin,
        bool requireCoherenceSample = true)
    {
        var full = new SubAlignTraceInterpolator(fullTrace);
        var sub = new SubAlignTraceInterpolator(subTrace);
        return CollectValidBinsFast(full, sub, bandLowHz, bandHighHz, coherenceMin, requireCoherenceSample);
    }

    /// <summary>
    /// Works in two passes. The first walks the full trace's native bins in the band, samples the
    /// sub at each frequency and applies the coherence gate. The second drops bins under the
    /// magnitude floor and assigns weights. Bins therefore sit on the full trace's frequency grid.
    /// </summary>
    private static List<ValidBin> CollectValidBinsFast(
        SubAlignTraceInterpolator full,
        SubAlignTraceInterpolator sub,
        double bandLowHz,
        double bandHighHz,
        double coherenceMin,
        bool requireCoherenceSample = true)
    {
        // Any negative threshold disables the gate.
        bool bypassCoherence = coherenceMin < 0;
        var bins = new List<ValidBin>();
        double maxMagDbInBand = double.NegativeInfinity;

        var (iLow, iHigh) = full.FindBandIndexRange(bandLowHz, bandHighHz);
        // An empty index range means the full trace has no bins in the band.
        if (iHigh < iLow)
            return bins;

        for (int i = iLow; i <= iHigh; i++)
        {
            double frequencyHz = full.FrequencyAt(i);
            // Full values come straight from the bin and sub values are sampled at that frequency;
            // a failed read on either side skips the bin.
            if (!full.TryGetDirect(i, out double fullMagDb, out double fullPhaseRad, out double fullCoherence))
                continue;
            if (!sub.TrySample(frequencyHz, out double subMagDb, out double subPhaseRad, out double subCoherence,
                    requireCoherenceSample))
                continue;

            // Missing or negative coherence becomes 0.25 before the minimum is taken, so a bin is
            // only as coherent as its weaker trace.
            fullCoherence = NormalizeCoherence(fullCoherence);
            subCoherence = NormalizeCoherence(subCoherence);
            double coherence = Math.Min(fullCoherence, subCoherence);
            if (!double.IsFinite(subMagDb) || !double.IsFinite(subPhaseRad))
                continue;
            if (!bypassCoherence && coherence < coherenceMin)
                continue;

            // Peak over both traces and all gated bins, used for the relative floor.
            maxMagDbInBand = Math.Max(maxMagDbInBand, Math.Max(fullMagDb, subMagDb));
            bins.Add(new ValidBin(frequencyHz, fullMagDb, subMagDb, fullPhaseRad, subPhaseRad, coherence, 0));
        }

        // Also returns early when the peak stayed at negative infinity.
        if (bins.Count == 0 || !double.IsFinite(maxMagDbInBand))
            return bins;

        double magnitudeFloorDb = Math.Max(maxMagDbInBand - MagnitudeFloorBelowBandPeakDb,
            AbsoluteMagnitudeFloorDb);

        // Walking backwards keeps RemoveAt from shifting bins that have not been visited yet.
        for (int i = bins.Count - 1; i >= 0; i--)
        {
            var b = bins[i];
            if (b.FullMagDb < magnitudeFloorDb || b.SubMagDb < magnitudeFloorDb)
            {
                bins.RemoveAt(i);
                continue;
            }

            // Converts dB to linear amplitude as 10^(dB/20): 0 dB gives 1 and -6 dB about 0.501.
            double amp = Math.Pow(10, b.FullMagDb / (2.0 * 10.0));
            double ampSub = Math.Pow(10, b.SubMagDb / (2.0 * 10.0));
            // Weight example: full at 0 dB, sub at -6 dB and coherence 0.9 give (1 + 0.501) * 0.9,
            // about 1.35. A coherence of 0.1 would count as 0.25.
            double weightCoh = Math.Max(b.Coherence, MissingCoherenceFallback);
            bins[i] = b with { Weight = (amp + ampSub) * weightCoh };
        }

        return bins;
    }

    /// <summary>
    /// Stops the phase-match path before any filtering when a trace has zero bins.
    /// </summary>
    private static void ValidateTraceLookups(SubAlignTraceInterpolator full, SubAlignTraceInterpolator sub)
    {
        if (full.Length == 0 || sub.Length == 0)
            throw new InvalidOperationException("Phase Match trace has no frequency bins");
    }

    /// <summary>
    /// Last-resort estimate that collects bins with no coherence requirement and widens to 70–130
    /// Hz when fewer than three remain. It compares the median raw phase of each trace instead of
    /// searching candidates. The result has normal polarity, Low confidence, NeedDelay status, and
    /// zeroed sum and score fields.
    /// </summary>
    private static SubAlignAnalysisResult BuildEmergencyFallbackResult(
        SubAlignTraceInterpolator full,
        SubAlignTraceInterpolator sub,
        SubAlignTrace fullTrace,
        SubAlignTrace subTrace,
        double displayBandLowHz,
        double displayBandHighHz,
        int bestBins,
        CancellationToken cancellationToken,
        bool cancelled = false)
    {
        // A cancelled call ignores the token so the estimate can finish after a timeout.
        if (!cancelled)
            cancellationToken.ThrowIfCancellationRequested();
        var bins = CollectValidBinsFast(full, sub, displayBandLowHz, displayBandHighHz, -1,
            requireCoherenceSample: false);
        bool usedWidened = false;
        if (bins.Count < PhaseMatchFallbackMinBins)
        {
            bins = CollectValidBinsFast(full, sub, PhaseMatchWidenBandLowHz, PhaseMatchWidenBandHighHz,
                -1, requireCoherenceSample: false);
            usedWidened = true;
        }

        // Still too few bins after widening; the reported count is the larger of this attempt and
        // the best count from the cascade.
        if (bins.Count < PhaseMatchFallbackMinBins)
        {
            LogPhaseMatch($"analyzeFail reason=Not enough FULL/SUB overlap in " +
                          $"{displayBandLowHz:0}–{displayBandHighHz:0} Hz " +
                          $"(bestBins={Math.Max(bestBins, bins.Count)})");
            return BuildInsufficient(displayBandLowHz, displayBandHighHz,
                PhaseMatchCoherenceMin, Math.Max(bestBins, bins.Count),
                $"Not enough FULL/SUB overlap in {displayBandLowHz:0}–{displayBandHighHz:0} Hz");
        }

        // Each trace's phases are wrapped to ±180 degrees separately and reduced to their own
        // median, rather than differenced per bin.
        var fullPhaseDeg = new double[bins.Count];
        var subPhaseDeg = new double[bins.Count];
        for (int i = 0; i < bins.Count; i++)
        {
            fullPhaseDeg[i] = PhaseDisplayNormalizer.WrapTo180Degrees(
                bins[i].FullPhaseRad * (180.0 / Math.PI));
            subPhaseDeg[i] = PhaseDisplayNormalizer.WrapTo180Degrees(
                bins[i].SubPhaseRad * (180.0 / Math.PI));
        }

        double fullMedian = CircularMedianDegrees(fullPhaseDeg);
        double subMedian = CircularMedianDegrees(subPhaseDeg);
        double signedDiff = PhaseDisplayNormalizer.WrapTo180Degrees(subMedian - fullMedian);
        double matchFreq = ComputeMatchFrequencyHz(bins);
        double formulaDelaySigned = ConvertPhaseDifferenceToDelayMs(signedDiff, matchFreq);
        // Only the magnitude of the delay is kept, and ChooseFallbackDelayTarget decides which
        // trace receives it; a non-finite delay becomes 0.
        double delayMs = Math.Abs(formulaDelaySigned);
        if (!double.IsFinite(delayMs)) delayMs = 0;

        var target = ChooseFallbackDelayTarget(bins, delayMs);
        double coherenceMean = bins.Average(b => b.Coherence);
        string reason = cancelled
            ? "fallback median phase after timeout, low correlation"
            : "fallback median phase, low correlation";
        if (usedWidened)
            reason += " · widened band 70–130 Hz";

        LogPhaseMatch($"phaseFull={fullMedian:0.#} phaseSub={subMedian:0.#} " +
                      $"diff={signedDiff:0.#} matchFreqHz={matchFreq:0.#}");
        LogPhaseMatch($"recommendation target={target} delayMs={delayMs:0.##} polarity=Normal " +
                      $"confidence=Low reason={reason}");

        // CoherenceMin is recorded as 0 because no gate was applied; the spread is measured from
        // per-bin raw differences around the median-based difference.
        var result = new SubAlignAnalysisResult
        {
            BandLowHz = displayBandLowHz,
            BandHighHz = displayBandHighHz,
            CoherenceMin = 0,
            BinsUsed = bins.Count,
            MatchFrequencyHz = matchFreq,
            FullPhaseDeg = fullMedian,
            SubPhaseDeg = subMedian,
            PhaseDifferenceDeg = signedDiff,
            MeasuredDelayDeltaMs = fullTrace.DelayMs - subTrace.DelayMs,
            FullArrivalMs = fullTrace.DelayMs,
            SubArrivalMs = subTrace.DelayMs,
            RecommendedDelayMs = delayMs,
            RecommendedDelayTarget = target,
            PolarityRecommendation = SubAlignPolarityRecommendation.Normal,
            RecommendationSummary =
                $"Add {delayMs:0.##} ms delay to {(target == SubAlignDelayTarget.Full ? "FULL/TOP" : "SUB")} · fallback median phase",
            AlternativeSummary = string.Empty,
            CurrentSumDb = 0,
            PredictedSumDb = 0,
            SumGainDb = 0,
            NormalPolarityScore = 0,
            InvertedPolarityScore = 0,
            Status = SubAlignMatchStatus.NeedDelay,
            Confidence = SubAlignConfidence.Low,
            ConfidenceReason = reason,
            SubBandCoherenceMean = coherenceMean,
            PhaseDifferenceSpreadDeg = CircularSpreadDegrees(
                bins.Select(b => PhaseDisplayNormalizer.WrapTo180Degrees(
                    (b.SubPhaseRad - b.FullPhaseRad) * (180.0 / Math.PI))).ToArray(),
                signedDiff)
        };
        return result;
    }

    /// <summary>
    /// Picks which trace should receive the fallback delay by scoring both options at that delay
    /// with normal polarity.
    /// </summary>
    private static SubAlignDelayTarget ChooseFallbackDelayTarget(
        IReadOnlyList<ValidBin> bins,
        double delayMs)
    {
        // Delays under 0.05 ms count as none, and FULL is returned without scoring.
        if (delayMs < 0.05)
            return SubAlignDelayTarget.Full;
        var freqs = bins.Select(b => b.FrequencyHz).ToArray();
        // Unwrapping is anchored halfway between the first and last bin frequencies, which needs a
        // non-empty bin list; both callers pass at least three bins.
        var fullUnwrapped = PhaseAnalysisTools.UnwrapRadiansFromReference(freqs,
            bins.Select(b => b.FullPhaseRad).ToArray(), (freqs[0] + freqs[^1]) * 0.5);
        var subUnwrapped = PhaseAnalysisTools.UnwrapRadiansFromReference(freqs,
            bins.Select(b => b.SubPhaseRad).ToArray(), (freqs[0] + freqs[^1]) * 0.5);
        var fullCandidate = EvaluateCandidate(bins, fullUnwrapped, subUnwrapped,
            SubAlignDelayTarget.Full, delayMs, SubAlignPolarityRecommendation.Normal);
        var subCandidate = EvaluateCandidate(bins, fullUnwrapped, subUnwrapped,
            SubAlignDelayTarget.Sub, delayMs, SubAlignPolarityRecommendation.Normal);
        // A tie keeps FULL.
        return subCandidate.Score > fullCandidate.Score
            ? SubAlignDelayTarget.Sub
            : SubAlignDelayTarget.Full;
    }

    /// <summary>
    /// Maps NaN, infinities and negative values to 0.25; values above 1 pass through unchanged.
    /// </summary>
    private static double NormalizeCoherence(double coherence)
    {
        if (!double.IsFinite(coherence) || coherence < 0)
            return MissingCoherenceFallback;
        return coherence;
    }

    /// <summary>
    /// Resamples magnitude, phase and coherence at one frequency from the trace's own arrays.
    /// Magnitude and phase must be finite, and coherence must be finite only when requested.
    /// </summary>
    private static bool TrySampleTrace(
        SubAlignTrace trace,
        double frequencyHz,
        out double magnitudeDb,
        out double phaseRad,
        out double coherence,
        bool requireCoherence = true)
    {
        magnitudeDb = TraceFrequencyResampler.ResampleOnto(trace.FrequenciesHz, trace.MagnitudeDb,
            new[] { frequencyHz })[0];
        phaseRad = TraceFrequencyResampler.ResampleOnto(trace.FrequenciesHz, trace.PhaseRadians,
            new[] { frequencyHz })[0];
        coherence = TraceFrequencyResampler.ResampleOnto(trace.FrequenciesHz, trace.CoherenceGamma2,
            new[] { frequencyHz })[0];
        if (!double.IsFinite(magnitudeDb) || !double.IsFinite(phaseRad))
            return false;
        if (!requireCoherence)
            return true;
        return double.IsFinite(coherence);
    }

    /// <summary>
    /// Shorthand that always requires the coherence sample.
    /// </summary>
    private static bool TrySampleTrace(
        SubAlignTrace trace,
        double frequencyHz,
        out double magnitudeDb,
        out double phaseRad,
        out double coherence) =>
        TrySampleTrace(trace, frequencyHz, out magnitudeDb, out phaseRad, out coherence, true);

    /// <summary>
    /// Adds 2·π·f·t for the trace's measured arrival time t to each bin's phase, cancelling the
    /// linear phase slope of that delay, then unwraps from the reference frequency. For example, a
    /// 1 ms arrival at 100 Hz adds 0.2·π rad, or 36 degrees. The returned array is indexed like
    /// bins.
    /// </summary>
    private static double[] BuildCompensatedUnwrappedRadians(
        SubAlignTrace trace,
        IReadOnlyList<ValidBin> bins,
        double referenceHz,
        bool useFullPhase)
    {
        var freqs = bins.Select(b => b.FrequencyHz).ToArray();
        var adjustedPhase = new double[bins.Count];
        double arrivalSec = trace.DelayMs / 1000.0;
        for (int i = 0; i < bins.Count; i++)
        {
            double f = bins[i].FrequencyHz;
            double phase = useFullPhase ? bins[i].FullPhaseRad : bins[i].SubPhaseRad;
            adjustedPhase[i] = phase + 2.0 * Math.PI * f * arrivalSec;
        }

        return PhaseAnalysisTools.UnwrapRadiansFromReference(freqs, adjustedPhase, referenceHz);
    }

    /// <summary>
    /// Phase in radians of the trace resampled at one frequency.
    /// </summary>
    private static double InterpolatePhaseRad(SubAlignTrace trace, double frequencyHz) =>
        TraceFrequencyResampler.ResampleOnto(trace.FrequenciesHz, trace.PhaseRadians, new[] { frequencyHz })[0];

    /// <summary>
    /// Weighted mean frequency of the bins: 80 Hz at weight 1 and 100 Hz at weight 3 give (80 +
    /// 300) / 4 = 95 Hz. If the weights sum to zero or less, the middle bin's frequency is used
    /// instead, which needs a non-empty list.
    /// </summary>
    private static double ComputeMatchFrequencyHz(IReadOnlyList<ValidBin> bins)
    {
        double sumWeight = bins.Sum(b => b.Weight);
        if (sumWeight <= 0)
            return bins[bins.Count / 2].FrequencyHz;
        return bins.Sum(b => b.FrequencyHz * b.Weight) / sumWeight;
    }

    /// <summary>
    /// Returns the wrapped phase, in degrees, of the single bin nearest the frequency by log-ratio
    /// distance. At 95 Hz, with bins at 90 and 100 Hz, 100 Hz wins (0.022 against 0.024 decades).
    /// Equal distances keep the lower index.
    /// </summary>
    private static double InterpolatePhaseAtFrequency(
        IReadOnlyList<ValidBin> bins,
        IReadOnlyList<double> unwrappedRad,
        double frequencyHz)
    {
        if (bins.Count == 0)
            return double.NaN;
        int nearest = 0;
        double best = double.MaxValue;
        for (int i = 0; i < bins.Count; i++)
        {
            double d = Math.Abs(Math.Log10(bins[i].FrequencyHz / frequencyHz));
            if (d < best)
            {
                best = d;
                nearest = i;
            }
        }

        return PhaseDisplayNormalizer.WrapTo180Degrees(unwrappedRad[nearest] * (180.0 / Math.PI));
    }

    /// <summary>
    /// Converts a phase difference at one frequency to a delay: ms = deg / (360 · f) · 1000. The
    /// sign follows the phase difference; non-finite input or a non-positive frequency returns NaN.
    /// </summary>
    public static double ConvertPhaseDifferenceToDelayMs(double phaseDiffDeg, double frequencyHz)
    {
        if (!double.IsFinite(phaseDiffDeg) || !double.IsFinite(frequencyHz) || frequencyHz <= 0)
            return double.NaN;
        return (phaseDiffDeg / (360.0 * frequencyHz)) * 1000.0;
    }

    /// <summary>
    /// Scores one delay, target and polarity over all bins by summing the two traces as complex
    /// phasors. The score adds each bin's summed magnitude times its coherence, so coherent bins
    /// dominate. SumDb is 20·log10 of the mean summed magnitude, floored at 1e-12.
    /// </summary>
    private static Candidate EvaluateCandidate(
        IReadOnlyList<ValidBin> bins,
        IReadOnlyList<double> fullUnwrapped,
        IReadOnlyList<double> subUnwrapped,
        SubAlignDelayTarget target,
        double delayMs,
        SubAlignPolarityRecommendation polarity)
    {
        double coherenceSum = 0;
        double ampSum = 0;
        for (int i = 0; i < bins.Count; i++)
        {
            double f = bins[i].FrequencyHz;
            double a = Math.Pow(10, bins[i].FullMagDb / (2.0 * 10.0));
            double b = Math.Pow(10, bins[i].SubMagDb / (2.0 * 10.0));
            double phiFull = fullUnwrapped[i];
            double phiSub = subUnwrapped[i];
            // Inverting the sub is a half-turn phase shift.
            if (polarity == SubAlignPolarityRecommendation.InvertSub)
                phiSub += Math.PI;

            // Delaying a trace lags its phase by 2·π·f·delay. With equal amplitudes and phases 0
            // and π/2 at 100 Hz, 2.5 ms on SUB lags the sub by π/2. The phases then meet, and the
            // magnitude rises from about 1.414 to 2, roughly +3 dB.
            double delayRad = 2.0 * Math.PI * f * (delayMs / 1000.0);
            if (target == SubAlignDelayTarget.Full)
                phiFull -= delayRad;
            else
                phiSub -= delayRad;

            double re = (a * Math.Cos(phiFull)) + (b * Math.Cos(phiSub));
            double im = (a * Math.Sin(phiFull)) + (b * Math.Sin(phiSub));
            double magLinear = Math.Sqrt((re * re) + (im * im));
            coherenceSum += magLinear * bins[i].Coherence;
            ampSum += magLinear;
        }

        // An empty bin list gives a mean magnitude of 0 and the floored level of -240 dB.
        double avgMag = ampSum / Math.Max(1, bins.Count);
        double sumDb = 2.0 * 10.0 * Math.Log10(Math.Max(avgMag, 1e-12));
        return new Candidate(target, delayMs, polarity, coherenceSum, sumDb);
    }

    /// <summary>
    /// Tries evenly spaced delays from 0 up to a ceiling derived from the seed and keeps the
    /// highest score; a later delay replaces the best only when strictly better, so ties keep the
    /// smaller delay.
    /// </summary>
    private static Candidate? SearchBestDelay(
        IReadOnlyList<ValidBin> bins,
        IReadOnlyList<double> fullUnwrapped,
        IReadOnlyList<double> subUnwrapped,
        SubAlignDelayTarget target,
        SubAlignPolarityRecommendation polarity,
        double seedDelayMs)
    {
        Candidate? best = null;
        // A NaN seed falls back to 2 ms.
        double maxSearchMs = double.IsFinite(seedDelayMs)
            ? Math.Abs(seedDelayMs)
            : 2;
        // The ceiling is seed + 2 ms, clamped between 5 and 20 ms. A 2.5 ms seed gives 5 ms with
        // step max(0.05, 5 / 120) = 0.05 ms, or 101 delays. A 15 ms seed gives 17 ms with a step
        // of about 0.142 ms.
        double searchCeilingMs = Math.Min(MaxDelaySearchMs, Math.Max(5, maxSearchMs + 2));
        double step = Math.Max(0.05, searchCeilingMs / MaxDelaySearchSteps);

        // The 1e-9 slack lets the last step reach the ceiling despite accumulated floating-point
        // error.
        for (double delayMs = 0; delayMs <= searchCeilingMs + 1e-9; delayMs += step)
        {
            var candidate = EvaluateCandidate(bins, fullUnwrapped, subUnwrapped, target, delayMs, polarity);
            if (best is null || candidate.Score > best.Score)
                best = candidate;
        }

        return best;
    }

    /// <summary>
    /// Checks run in order. A large gain with normal polarity is Good. Failing that, a clearly
    /// higher inverted score flags polarity, and any nonzero recommended delay means NeedDelay. A
    /// zero-delay best that differs from the baseline without 1.5 dB of gain also means NeedDelay.
    /// </summary>
    private static SubAlignMatchStatus ClassifyStatus(
        Candidate best,
        Candidate baseline,
        double normalScore,
        double invertedScore)
    {
        double sumGain = best.SumDb - baseline.SumDb;
        if (sumGain >= GoodSumGainDb && best.Polarity == SubAlignPolarityRecommendation.Normal)
            return SubAlignMatchStatus.Good;

        // Relative score gap: normal 10 and inverted 12 give 0.2, above the 0.12 threshold, so
        // CheckPolarity is returned. The denominator is floored to avoid dividing by zero.
        double polarityScoreDelta = Math.Abs(invertedScore - normalScore) / Math.Max(normalScore, 1e-9);
        if (polarityScoreDelta > 0.12 && invertedScore > normalScore)
            return SubAlignMatchStatus.CheckPolarity;

        // Below 0.05 ms a delay counts as none.
        if (best.DelayMs >= 0.05)
            return SubAlignMatchStatus.NeedDelay;

        // Because the test is negated, a NaN gain also leads to NeedDelay; best != baseline
        // compares record values, not references.
        if (!(sumGain >= CheckPolaritySumGainDb) && best != baseline)
            return SubAlignMatchStatus.NeedDelay;

        return SubAlignMatchStatus.Good;
    }

    /// <summary>
    /// High needs 12 bins, mean coherence of 0.85 and a spread of at most 25 degrees. Medium needs
    /// 8 bins, 0.75 and 45 degrees, and anything else is Low. The reason text lists all three
    /// inputs whatever the outcome.
    /// </summary>
    private static SubAlignConfidence ClassifyConfidence(
        int binsUsed,
        double coherenceMean,
        double spreadDeg,
        out string reason)
    {
        reason = $"{binsUsed} valid bins, coherence median {coherenceMean:0.##}, " +
                 $"phase spread {spreadDeg:0.#}°";
        if (binsUsed >= 12 && coherenceMean >= 0.85 && spreadDeg <= 25)
            return SubAlignConfidence.High;
        if (binsUsed >= 8 && coherenceMean >= DefaultCoherenceMin && spreadDeg <= 45)
            return SubAlignConfidence.Medium;
        return SubAlignConfidence.Low;
    }

    /// <summary>
    /// Builds the one-line recommendation; when SUB is the target and the formula delay exceeds
    /// 0.05 ms, it also states how late the sub appears. The gain uses a three-part format, so 3.24
    /// prints as +3.2, -1.06 as -1.1 and zero as 0.0.
    /// </summary>
    private static string BuildRecommendationSummary(
        Candidate best,
        Candidate baseline,
        double formulaDelayMs)
    {
        double sumGain = best.SumDb - baseline.SumDb;
        string target = best.Target == SubAlignDelayTarget.Full ? "FULL/TOP" : "SUB";
        string polarity = best.Polarity == SubAlignPolarityRecommendation.InvertSub
            ? " · invert SUB polarity"
            : "";
        string delayPhrase = best.Target == SubAlignDelayTarget.Sub && formulaDelayMs > 0.05
            ? $"SUB is late by ~{formulaDelayMs:0.##} ms · add {best.DelayMs:0.##} ms " +
              $"to {target} (or reduce SUB delay if possible)"
            : $"Add {best.DelayMs:0.##} ms delay to {target}";
        return $"{delayPhrase}{polarity} · expected sum gain {sumGain:+0.0;-0.0;0.0} dB";
    }

    /// <summary>
    /// Describes the runner-up candidate, mentioning inversion first when it applies.
    /// </summary>
    private static string BuildAlternativeSummary(Candidate alternative, Candidate best)
    {
        string target = alternative.Target == SubAlignDelayTarget.Full ? "FULL/TOP" : "SUB";
        if (alternative.Polarity == SubAlignPolarityRecommendation.InvertSub)
            return $"Alternative: invert SUB polarity, then add {alternative.DelayMs:0.##} ms to {target}";
        return $"Alternative: add {alternative.DelayMs:0.##} ms delay to {target}";
    }

    /// <summary>
    /// Minimal result holding band, threshold, bin count, status, Low confidence and a reason;
    /// other numeric fields keep their defaults.
    /// </summary>
    private static SubAlignAnalysisResult BuildInsufficient(
        double bandLowHz,
        double bandHighHz,
        double coherenceMin,
        int binsUsed,
        string? reason = null) =>
        new()
        {
            BandLowHz = bandLowHz,
            BandHighHz = bandHighHz,
            CoherenceMin = coherenceMin,
            BinsUsed = binsUsed,
            Status = SubAlignMatchStatus.InsufficientData,
            Confidence = SubAlignConfidence.Low,
            ConfidenceReason = reason ?? "Not enough valid crossover-band bins"
        };

    /// <summary>
    /// Logs each trace's valid bin count and positive frequency span before analysis starts.
    /// </summary>
    private static void LogTraceCheck(SubAlignTrace fullTrace, SubAlignTrace subTrace)
    {
        var (fullMin, fullMax) = TraceFrequencyRange(fullTrace);
        var (subMin, subMax) = TraceFrequencyRange(subTrace);
        LogPhaseMatch($"traceCheck fullBins={fullTrace.ValidBinCount} subBins={subTrace.ValidBinCount} " +
                      $"fullFreqMin={fullMin:0.#} fullFreqMax={fullMax:0.#} " +
                      $"subFreqMin={subMin:0.#} subFreqMax={subMax:0.#}");
    }

    /// <summary>
    /// Ignores non-finite and non-positive frequencies and returns (0, 0) when none remain.
    /// </summary>
    private static (double Min, double Max) TraceFrequencyRange(SubAlignTrace trace)
    {
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (double f in trace.FrequenciesHz)
        {
            if (!double.IsFinite(f) || f <= 0)
                continue;
            min = Math.Min(min, f);
            max = Math.Max(max, f);
        }

        if (!double.IsFinite(min))
            return (0, 0);
        return (min, max);
    }

    /// <summary>
    /// The threshold is printed with invariant culture so log lines read the same under any locale;
    /// negative thresholds print as ignored.
    /// </summary>
    private static void LogBinFilterStage(BinFilterStage stage, int binsUsed)
    {
        string cohText = stage.CoherenceMin >= 0
            ? stage.CoherenceMin.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : "ignored";
        LogPhaseMatch($"binFilter stage={stage.StageName} threshold={cohText} " +
                      $"binsUsed={binsUsed} minRequired={stage.MinBins}");
    }

    /// <summary>
    /// Produces six parallel arrays indexed by plotted point. Points come from the full trace's
    /// grid, with the sub sampled at each frequency without needing coherence.
    /// </summary>
    private static (double[] Frequencies, double[] FullPhase, double[] SubPhase, double[] Aligned,
        double[] Current, double[] Predicted) BuildOverlaySeries(
        SubAlignTrace fullTrace,
        SubAlignTrace subTrace,
        IReadOnlyList<ValidBin> bins,
        IReadOnlyList<double> fullUnwrapped,
        IReadOnlyList<double> subUnwrapped,
        Candidate best,
        double bandLowHz,
        double bandHighHz)
    {
        var frequencies = new List<double>();
        var fullPhaseWrapped = new List<double>();
        var subPhaseWrapped = new List<double>();
        var alignedPhaseWrapped = new List<double>();
        var currentSum = new List<double>();
        var predictedSum = new List<double>();

        var full = new SubAlignTraceInterpolator(fullTrace);
        var sub = new SubAlignTraceInterpolator(subTrace);
        // The plot spans from band low - 20 Hz (not below 20 Hz) to band high + 80 Hz (not above
        // 400 Hz), so an 80–120 Hz band plots 60–200 Hz.
        double plotLow = Math.Max(20, bandLowHz - 20);
        double plotHigh = Math.Min(400, bandHighHz + 80);
        var (iLow, iHigh) = full.FindBandIndexRange(plotLow, plotHigh);
        if (iHigh < iLow)
            return (Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(),
                Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>());

        for (int i = iLow; i <= iHigh; i++)
        {
            double f = full.FrequencyAt(i);
            if (!full.TryGetDirect(i, out double fullMagDb, out double fullRadFromDirect, out _))
                continue;
            if (!sub.TrySample(f, out double subMagDb, out double subRadVal, out _, requireCoherence: false))
                continue;
            if (!double.IsFinite(fullMagDb) || !double.IsFinite(subMagDb))
                continue;

            double fullWrapped = double.NaN;
            double subWrapped = double.NaN;
            // A plotted frequency that matches a valid bin within 1e-6 Hz reuses that bin's
            // compensated unwrapped phase, so plotted and analyzed phases agree; the scan is
            // linear for each point.
            for (int b = 0; b < bins.Count; b++)
            {
                if (Math.Abs(bins[b].FrequencyHz - f) < 1e-6)
                {
                    fullWrapped = PhaseDisplayNormalizer.WrapTo180Degrees(fullUnwrapped[b] * (180.0 / Math.PI));
                    subWrapped = PhaseDisplayNormalizer.WrapTo180Degrees(subUnwrapped[b] * (180.0 / Math.PI));
                    break;
                }
            }

            // Other points get the same arrival compensation applied directly to the raw phase
            // before wrapping.
            if (!double.IsFinite(fullWrapped))
                fullWrapped = PhaseDisplayNormalizer.WrapTo180Degrees(
                    (fullRadFromDirect + 2.0 * Math.PI * f * (fullTrace.DelayMs / 1000.0)) * (180.0 / Math.PI));
            if (!double.IsFinite(subWrapped))
                subWrapped = PhaseDisplayNormalizer.WrapTo180Degrees(
                    (subRadVal + 2.0 * Math.PI * f * (subTrace.DelayMs / 1000.0)) * (180.0 / Math.PI));

            frequencies.Add(f);
            fullPhaseWrapped.Add(fullWrapped);
            subPhaseWrapped.Add(subWrapped);

            double ampFull = Math.Pow(10, fullMagDb / (2.0 * 10.0));
            double ampSub = Math.Pow(10, subMagDb / (2.0 * 10.0));
            // The current sum is the plain phasor sum of the wrapped, arrival-compensated phases,
            // in dB.
            double curRe = ampFull * Math.Cos(fullWrapped * (Math.PI / 180.0))
                         + ampSub * Math.Cos(subWrapped * (Math.PI / 180.0));
            double curIm = ampFull * Math.Sin(fullWrapped * (Math.PI / 180.0))
                         + ampSub * Math.Sin(subWrapped * (Math.PI / 180.0));
            currentSum.Add(2.0 * 10.0 * Math.Log10(Math.Max(Math.Sqrt(curRe * curRe + curIm * curIm), 1e-12)));

            // The predicted sum applies the candidate's polarity and delay at this single
            // frequency.
            double predicted = EvaluateCandidateAtFrequency(f, fullMagDb, subMagDb, fullWrapped * (Math.PI / 180.0),
                subWrapped * (Math.PI / 180.0), best);
            predictedSum.Add(predicted);

            // Aligned phase is the sub phase after inversion and, for a SUB target, after the
            // delay lag of 360 · f · delay degrees; 2.5 ms at 100 Hz gives 90 degrees.
            double alignedSub = subWrapped + (best.Polarity == SubAlignPolarityRecommendation.InvertSub ? 180 : 0);
            double delayOffsetDeg = 360.0 * f * (best.DelayMs / 1000.0);
            if (best.Target == SubAlignDelayTarget.Sub)
                alignedSub -= delayOffsetDeg;

            alignedPhaseWrapped.Add(
                PhaseDisplayNormalizer.WrapTo180Degrees(alignedSub));
        }

        return (frequencies.ToArray(), fullPhaseWrapped.ToArray(), subPhaseWrapped.ToArray(),
            alignedPhaseWrapped.ToArray(), currentSum.ToArray(), predictedSum.ToArray());
    }

    /// <summary>
    /// Mean of the finite values whose frequency lies inside the band, bounds included. Returns NaN
    /// when the lists are empty, differ in length or no value qualifies.
    /// </summary>
    private static double AverageInBand(
        IReadOnlyList<double> values,
        IReadOnlyList<double> frequenciesHz,
        double bandLowHz,
        double bandHighHz)
    {
        if (values.Count == 0 || values.Count != frequenciesHz.Count)
            return double.NaN;

        double sum = 0;
        int n = 0;
        for (int i = 0; i < values.Count; i++)
        {
            double f = frequenciesHz[i];
            if (f < bandLowHz || f > bandHighHz || !double.IsFinite(values[i]))
                continue;
            sum += values[i];
            n++;
        }

        return n > 0 ? sum / n : double.NaN;
    }

    /// <summary>
    /// Single-frequency form of the phasor sum in EvaluateCandidate, returning the level in dB with
    /// the same 1e-12 floor.
    /// </summary>
    private static double EvaluateCandidateAtFrequency(
        double frequencyHz,
        double fullMagDb,
        double subMagDb,
        double fullRad,
        double subRad,
        Candidate candidate)
    {
        double amp = Math.Pow(10, fullMagDb / (2.0 * 10.0));
        double ampSub = Math.Pow(10, subMagDb / (2.0 * 10.0));
        double phiFull = fullRad;
        double phiSub = subRad;
        if (candidate.Polarity == SubAlignPolarityRecommendation.InvertSub)
            phiSub += Math.PI;

        double delayRad = 2.0 * Math.PI * frequencyHz * (candidate.DelayMs / 1000.0);
        if (candidate.Target == SubAlignDelayTarget.Full)
            phiFull -= delayRad;
        else
            phiSub -= delayRad;

        double re = (amp * Math.Cos(phiFull)) + (ampSub * Math.Cos(phiSub));
        double im = (amp * Math.Sin(phiFull)) + (ampSub * Math.Sin(phiSub));
        return 2.0 * 10.0 * Math.Log10(Math.Max(Math.Sqrt(re * re + im * im), 1e-12));
    }

    /// <summary>
    /// Sorts the finite angles and returns the element at index Length / 2, so an even count gives
    /// the upper of the two middle values; four values yield the third smallest. Returns NaN if
    /// nothing finite remains.
    /// </summary>
    private static double CircularMedianDegrees(IReadOnlyList<double> degrees)
    {
        if (degrees.Count == 0)
            return double.NaN;
        var sorted = degrees.Where(double.IsFinite).OrderBy(d => d).ToArray();
        if (sorted.Length == 0)
            return double.NaN;
        return sorted[sorted.Length / 2];
    }

    /// <summary>
    /// Median of the absolute wrapped distances from the center: for 10, 20 and 50 degrees around
    /// 20, the distances 0, 10 and 30 give 10.
    /// </summary>
    private static double CircularSpreadDegrees(IReadOnlyList<double> degrees, double centerDeg)
    {
        if (degrees.Count == 0)
            return double.NaN;
        var spreads = degrees.Where(double.IsFinite)
            .Select(d => Math.Abs(PhaseDisplayNormalizer.WrapTo180Degrees(d - centerDeg)))
            .OrderBy(d => d)
            .ToArray();
        return spreads.Length == 0 ? double.NaN : spreads[spreads.Length / 2];
    }

    /// <summary>
    /// Logs a rejection by the narrow analysis with band, bin count and gate.
    /// </summary>
    private static void LogInsufficient(double bandLowHz, double bandHighHz, double coherenceMin, int binsUsed)
    {
        LogPhaseMatch($"analyze band={bandLowHz:0}-{bandHighHz:0}Hz binsUsed={binsUsed} " +
                      $"result=InsufficientData coherenceMin={coherenceMin:0.##}");
    }

    /// <summary>
    /// Writes the summary lines for a successful candidate analysis.
    /// </summary>
    private static void LogAnalysis(
        double bandLowHz,
        double bandHighHz,
        int binsUsed,
        double matchFreqHz,
        double fullPhaseDeg,
        double subPhaseDeg,
        double phaseDiffDeg,
        Candidate best,
        double normalScore,
        double invertedScore,
        SubAlignConfidence confidence,
        string confidenceReason)
    {
        LogPhaseMatch($"analyze band={bandLowHz:0}-{bandHighHz:0}Hz binsUsed={binsUsed}");
        LogPhaseMatch($"phaseFull={fullPhaseDeg:0.#} phaseSub={subPhaseDeg:0.#} diff={phaseDiffDeg:0.#} matchFreqHz={matchFreqHz:0.#}");
        LogPhaseMatch($"polarityCandidate normalScore={normalScore:0.###} invertedScore={invertedScore:0.###}");
        LogPhaseMatch($"recommendation target={best.Target} delayMs={best.DelayMs:0.##} " +
                      $"polarity={FormatPolarityForLog(best.Polarity)} confidence={confidence} " +
                      $"reason={confidenceReason}");
    }

    private static string FormatPolarityForLog(SubAlignPolarityRecommendation polarity) =>
        polarity == SubAlignPolarityRecommendation.InvertSub ? "Inverted" : "Normal";

    /// <summary>
    /// Every message from this type carries the [PhaseMatch] prefix so it can be filtered in the
    /// diagnostic log.
    /// </summary>
    private static void LogPhaseMatch(string message)
    {
        ZenveTecDiag.Log($"[PhaseMatch] {message}");
    }

    /// <summary>
    /// Times each named analysis stage and logs it; the total stopwatch runs from construction, so
    /// LogEnd reports the whole analysis.
    /// </summary>
    private sealed class PhaseMatchStageTimer
    {
        private readonly Stopwatch _total = Stopwatch.StartNew();
        private readonly CancellationToken _cancellationToken;

        public PhaseMatchStageTimer(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public void Stage(string name, Action work)
        {
            // Cancellation is checked before the work starts; the timer itself does not interrupt
            // work already running.
            _cancellationToken.ThrowIfCancellationRequested();
            var sw = Stopwatch.StartNew();
            work();
            LogStage(name, sw.ElapsedMilliseconds);
        }

        public T Stage<T>(string name, Func<T> work)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var sw = Stopwatch.StartNew();
            T result = work();
            LogStage(name, sw.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Works like Stage but also logs a count derived from the result, such as the number of
        /// bins.
        /// </summary>
        public T StageWithCount<T>(string name, Func<T> work, Func<T, int> countSelector)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var sw = Stopwatch.StartNew();
            T result = work();
            LogStage(name, sw.ElapsedMilliseconds, countSelector(result));
            return result;
        }

        public void LogEnd()
        {
            LogPhaseMatch($"analyzeStage=end totalMs={_total.ElapsedMilliseconds:0}");
        }

        /// <summary>
        /// Logs one line per stage and a second slow-stage line at or above 500 ms.
        /// </summary>
        private static void LogStage(string name, long elapsedMs, int? binCount = null)
        {
            string binsText = binCount is { } c ? $" bins={c}" : string.Empty;
            LogPhaseMatch($"analyzeStage={name} ms={elapsedMs}{binsText}");
            if (elapsedMs >= PhaseMatchStageSlowWarningMs)
                LogPhaseMatch($"analyzeStageSlow stage={name} ms={elapsedMs}{binsText}");
        }
    }

    /// <summary>
    /// One frequency point usable by both traces. It holds the raw magnitudes and phases, the
    /// smaller coherence of the two, and a weight assigned after the magnitude floor.
    /// </summary>
    private sealed record ValidBin(
        double FrequencyHz,
        double FullMagDb,
        double SubMagDb,
        double FullPhaseRad,
        double SubPhaseRad,
        double Coherence,
        double Weight);

    /// <summary>
    /// One delay option: Score is the coherence-weighted sum of summed magnitudes, and SumDb is the
    /// mean summed level in dB.
    /// </summary>
    private sealed record Candidate(
        SubAlignDelayTarget Target,
        double DelayMs,
        SubAlignPolarityRecommendation Polarity,
        double Score,
        double SumDb);

    /// <summary>
    /// One step of the bin-filter cascade; a negative CoherenceMin disables the gate, and
    /// UsedWidenedBand marks results that must carry the widened-band note.
    /// </summary>
    private sealed record BinFilterStage(
        double BandLowHz,
        double BandHighHz,
        double CoherenceMin,
        int MinBins,
        string StageName,
        bool UsedWidenedBand);
}
