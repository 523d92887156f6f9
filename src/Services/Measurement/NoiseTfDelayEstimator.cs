/*
 * Estimates the REF-to-MIC delay in milliseconds for a noise transfer-function measurement and
 * grades it as Trusted, Preview or Untrusted. The public Estimate overloads only choose a route.
 * The Sub preset and the Sub/Robust find modes go to a low-band sub finder with an explicit search
 * band and an optional tracker. Every other case takes the GCC route, which gets a peak from the
 * finder and then grades it here against the coherence and peak-score thresholds. Both routes
 * return the same Result record, with up to three alternate candidate delays formatted as a
 * summary string, and ToEstimate folds that summary into the reason text of the model object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Measurement;

/// <summary>
/// Noise TF delay helper (GCC-PHAT route): reuses <see cref="AcousticTfDelayFinder"/> with coherence/SQ gating.
/// GCC peak alone is not trusted without coherence ≥ 0.75.
/// </summary>
public static class NoiseTfDelayEstimator
{
    /// <summary>
    /// These are the thresholds on coherence mean and absolute GCC peak used by the GCC route.
    /// Coherence below 0.45 allows at most Preview, which also needs a finite delay and a peak of
    /// at least 0.05. Coherence from 0.45 up to 0.75 gives Preview. Trusted needs coherence of at
    /// least 0.75 and a peak of at least 0.25.
    /// </summary>
    public const double TrustedCoherenceMean = 0.75;
    public const double PreviewCoherenceMean = 0.45;
    public const double TrustedDelayScore = 0.25;
    public const double MaxTrustedErrorMs = 0.15;
    public const double MinPeakScoreWhenCoherenceLow = 0.05;
    /// <summary>EN: Default lower edge for the robust / sub delay search band (30–150 Hz).</summary>
    public const double RobustDefaultBandLoHz = 30.0;
    /// <summary>EN: Default upper edge for the robust / sub delay search band.</summary>
    public const double RobustDefaultBandHiHz = 150.0;

    /// <summary>
    /// GccPeakScore holds the absolute GCC peak on the GCC route and the finder's PeakScore on the
    /// sub route. AlternateCandidatesSummary stays null unless more than one candidate exists.
    /// </summary>
    public sealed record Result(
        double DelayMs,
        NoiseTfDelayTrust Trust,
        string Reason,
        double GccPeakScore,
        string? AlternateCandidatesSummary = null);

    /// <summary>
    /// This four-argument overload always takes the GCC route.
    /// </summary>
    public static Result Estimate(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRateHz,
        double coherenceMean)
        => EstimateFull(refMono, micMono, sampleRateHz, coherenceMean);

    public static Result Estimate(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRateHz,
        double coherenceMean,
        NoiseTfOperatorPreset preset,
        NoiseTfSubDelayTracker? subTracker = null,
        IReadOnlyList<double>? frequenciesHz = null,
        IReadOnlyList<double>? rawPhaseDegrees = null)
    {
        // The Sub preset searches 30–160 Hz, taking its upper edge from BandHiPreferSubDefault,
        // which is 10 Hz wider than the find-mode default. Every other preset takes the GCC route.
        if (preset == NoiseTfOperatorPreset.Sub)
            return EstimateRobust(refMono, micMono, sampleRateHz, coherenceMean, subTracker,
                frequenciesHz, rawPhaseDegrees, bandLoHz: RobustDefaultBandLoHz, bandHiHz: BandHiPreferSubDefault(),
                allowLowCoherencePreview: true);

        return EstimateFull(refMono, micMono, sampleRateHz, coherenceMean);
    }

    /// <summary>EN: Mode FIND + delay track. | VI: FIND + theo dõi delay.</summary>
    public static Result Estimate(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRateHz,
        double coherenceMean,
        NoiseTfFindMode findMode,
        NoiseTfSubDelayTracker? subTracker = null,
        IReadOnlyList<double>? frequenciesHz = null,
        IReadOnlyList<double>? rawPhaseDegrees = null,
        double? findBandLoHz = null,
        double? findBandHiHz = null)
    {
        if (findMode is NoiseTfFindMode.Sub or NoiseTfFindMode.Robust)
        {
            var lo = findBandLoHz ?? RobustDefaultBandLoHz;
            var hi = findBandHiHz ?? RobustDefaultBandHiHz;
            // Robust mode overwrites any caller band with the fixed 30–150 Hz defaults. Only Sub
            // honours findBandLoHz and findBandHiHz, each falling back on its own, so lo 40 with
            // hi null searches 40–150 Hz.
            if (findMode == NoiseTfFindMode.Robust)
            {
                lo = RobustDefaultBandLoHz;
                hi = RobustDefaultBandHiHz;
            }

            return EstimateRobust(refMono, micMono, sampleRateHz, coherenceMean, subTracker,
                frequenciesHz, rawPhaseDegrees,
                bandLoHz: lo, bandHiHz: hi,
                allowLowCoherencePreview: true);
        }

        return EstimateFull(refMono, micMono, sampleRateHz, coherenceMean);
    }

    private static double BandHiPreferSubDefault() => RobustDefaultBandHiHz + 10.0;

    private static Result EstimateFull(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRateHz,
        double coherenceMean)
    {
        // Buffers shorter than 512 samples or a sample rate below 1 Hz return NaN, Untrusted and a
        // zero score without calling the finder.
        if (sampleRateHz < 1.0 || refMono.Length < 512 || micMono.Length < 512)
            return new Result(double.NaN, NoiseTfDelayTrust.Untrusted, "Delay unavailable — insufficient REF/MIC buffer", 0.0);

        var gcc = AcousticTfDelayFinder.FindDelay(refMono, micMono, sampleRateHz);
        var delayMs = gcc.ChosenDelayMs;
        // The absolute value makes a negative correlation peak score the same as a positive peak
        // of equal size.
        var peakScore = Math.Abs(gcc.ChosenPeakCorrelation);
        var alternates = FormatGccAlternates(gcc);

        // In this low-coherence branch, a finite delay with a peak of at least 0.05 is still
        // reported as Preview, for example coherence 0.3 with peak 0.08. Anything else is
        // Untrusted, and a non-finite delay is normalised to NaN.
        if (coherenceMean < PreviewCoherenceMean)
        {
            if (double.IsFinite(delayMs) && peakScore >= MinPeakScoreWhenCoherenceLow)
                return new Result(delayMs, NoiseTfDelayTrust.Preview,
                    "Noise TF preview — coherence/SQ thấp nhưng còn peak Find được.", peakScore, alternates);
            return new Result(double.IsFinite(delayMs) ? delayMs : double.NaN, NoiseTfDelayTrust.Untrusted,
                "Delay untrusted — coherence low and peak too weak after search.", peakScore, alternates);
        }

        // This branch covers medium coherence or a weak peak. When both checks fail, the reason
        // names coherence first, so coherence 0.6 with peak 0.1 gets the coherence message.
        if (coherenceMean < TrustedCoherenceMean || peakScore < TrustedDelayScore)
        {
            return new Result(delayMs, NoiseTfDelayTrust.Preview,
                coherenceMean < TrustedCoherenceMean
                    ? "Noise TF preview — coherence chưa đủ cho delay tin cậy."
                    : "Noise TF preview — GCC score thấp.", peakScore, alternates);
        }

        // Even with good coherence and score, a warning raised by the finder downgrades the result
        // to Preview. The finder's own reason is used when it gives one.
        if (gcc.DelayTrustWarning)
        {
            return new Result(delayMs, NoiseTfDelayTrust.Preview,
                gcc.DelayTrustReason ?? "Delay preview — GCC ambiguous.", peakScore, alternates);
        }

        return new Result(delayMs, NoiseTfDelayTrust.Trusted,
            "Delay trusted (GCC-PHAT 300–8000 Hz, coherence OK).", peakScore, alternates);
    }

    private static Result EstimateRobust(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRateHz,
        double coherenceMean,
        NoiseTfSubDelayTracker? subTracker,
        IReadOnlyList<double>? frequenciesHz,
        IReadOnlyList<double>? rawPhaseDegrees,
        double bandLoHz,
        double bandHiHz,
        bool allowLowCoherencePreview)
    {
        // Grading on this route is left entirely to the sub finder, and only its candidate list is
        // reformatted here.
        var sub = AcousticSubTfDelayFinder.FindDelay(
            refMono, micMono, sampleRateHz, coherenceMean,
            subTracker, frequenciesHz, rawPhaseDegrees,
            bandLoHz: bandLoHz,
            bandHiHz: bandHiHz,
            allowLowCoherencePreview: allowLowCoherencePreview);

        return new Result(
            sub.DelayMs,
            sub.Trust,
            sub.Reason,
            sub.PeakScore,
            FormatSubAlternates(sub.TopCandidates));
    }

    private static string? FormatGccAlternates(AcousticTfDelayResult gcc)
    {
        // A single candidate is just the chosen delay, so no summary is produced. Otherwise
        // non-finite candidate delays are skipped and at most three are listed, for example "4.2ms
        // · 7.85ms".
        if (gcc.TopCandidates is null || gcc.TopCandidates.Count <= 1)
            return null;

        var parts = new List<string>(3);
        for (var i = 0; i < gcc.TopCandidates.Count && parts.Count < 3; i++)
        {
            var c = gcc.TopCandidates[i];
            if (!double.IsFinite(c.DelayMs)) continue;
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{c.DelayMs:0.##}ms"));
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    private static string? FormatSubAlternates(IReadOnlyList<AcousticSubTfDelayFinder.PeakCandidate>? top)
    {
        if (top is null || top.Count <= 1)
            return null;

        var parts = new List<string>(3);
        for (var i = 0; i < top.Count && parts.Count < 3; i++)
        {
            var c = top[i];
            if (!double.IsFinite(c.DelayMs)) continue;
            // This appends the combined score as a whole percentage, so a 4.2 ms candidate with
            // score 0.734 becomes "4.2ms (73%)".
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{c.DelayMs:0.##}ms ({c.CombinedScore * 100:0}%)"));
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>
    /// Copies the result into the model, appending " | Candidates: " and the summary only when the
    /// summary is non-empty. Coherence is passed in separately because Result does not carry it.
    /// </summary>
    public static NoiseTfDelayEstimate ToEstimate(Result result, double coherenceMean, long generationId)
        => new(
            generationId,
            result.DelayMs,
            result.Trust,
            result.AlternateCandidatesSummary is { Length: > 0 }
                ? result.Reason + " | Candidates: " + result.AlternateCandidatesSummary
                : result.Reason,
            CoherenceMean: coherenceMean,
            Score: result.GccPeakScore);
}
