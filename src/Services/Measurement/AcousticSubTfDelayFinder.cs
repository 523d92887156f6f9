/*
 * Estimates how far a microphone signal lags a reference signal within a low-frequency band, and
 * labels that estimate as trusted, preview or untrusted. FindDelay band-limits, de-means and
 * normalizes both buffers, then builds a band-limited, phase-normalized cross-correlation. It
 * enumerates correlation peaks inside a −20…100 ms window and scores each peak from its strength,
 * its prominence, its stability in the tracker, the band coherence and an optional phase-slope
 * residual. The best candidates then pass through a near-zero ambiguity resolver and a trust
 * ladder. An optional tracker is reset on every early failure and observes each final outcome.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Measurement;

/// <summary>
/// Band-limited (30–160 Hz) delay for <see cref="ChannelTransferFunctionMode.Sub"/> only.
/// Does not change coherence algorithms or <c>SubBand30_160Hz</c> coherence windows.
/// </summary>
public static class AcousticSubTfDelayFinder
{
    /// <summary>
    /// Default analysis band. FindDelay falls back to these values when the caller's band is out of
    /// range or narrower than about 5 Hz.
    /// </summary>
    public const double BandLoHz = 30.0;
    public const double BandHiHz = 160.0;
    public const double FocusBandLoHz = 35.0;
    public const double FocusBandHiHz = 140.0;
    /// <summary>
    /// Band used by EvaluatePhaseResidualScore when fitting the phase slope for a candidate delay.
    /// </summary>
    public const double CrossoverLoHz = 63.0;
    public const double CrossoverHiHz = 100.0;
    /// <summary>
    /// Signed lag window searched in the correlation. At 48 kHz this is lags −960 to 4800 samples.
    /// </summary>
    public const double MinSearchMs = -20.0;
    public const double MaxSearchMs = 100.0;
    /// <summary>
    /// A candidate within this distance of either window edge counts as a boundary peak: at or
    /// below −19.25 ms, or at or above 99.25 ms.
    /// </summary>
    public const double BoundaryMarginMs = 0.75;
    /// <summary>
    /// Each input must have at least this many samples, and so must the shorter of the two in the
    /// test helper.
    /// </summary>
    public const int MinBufferSamples = 2048;
    /// <summary>
    /// Number of scored candidates kept in the result and offered to the tracker and resolvers.
    /// </summary>
    public const int MaxPeakCandidates = 5;
    /// <summary>
    /// Cap on the distinct correlation peaks that get scored, after non-maximum suppression.
    /// </summary>
    public const int MaxRawPeaksToScore = 16;
    /// <summary>
    /// Peaks closer than this are treated as one peak. At 48 kHz this is round(96) = 96 samples.
    /// </summary>
    public const double MinPeakSeparationMs = 2.0;

    /// <summary>
    /// The five weights sum to 1.0, so the combined score is at most 1 before the boundary and
    /// near-zero penalties.
    /// </summary>
    public const double WeightCorrelation = 0.30;
    public const double WeightProminence = 0.20;
    public const double WeightStability = 0.25;
    public const double WeightCoherence = 0.15;
    public const double WeightPhaseResidual = 0.10;

    /// <summary>
    /// Minimum sub-band coherence for Trusted. Coherence from PreviewCoherence up to this value
    /// yields Preview at best.
    /// </summary>
    public const double TrustedCoherence = 0.75;
    public const double PreviewCoherence = 0.60;
    /// <summary>Peak prominence over background (sub path only).</summary>
    public const double MinProminence = 0.12;
    /// <summary>Raw peak magnitude fallback when prominence estimate fails but peak is clear.</summary>
    public const double MinPeakStrength = 0.08;
    /// <summary>
    /// Minimum combined score for Trusted. Scores below this, with otherwise good inputs, yield
    /// Preview.
    /// </summary>
    public const double MinTrustedScore = 0.55;
    public const double MinPreviewScore = 0.35;
    /// <summary>
    /// Band-limited RMS floor for each channel, checked before normalization so that silence is not
    /// scaled up into apparent signal.
    /// </summary>
    public const double MinRefMicRms = 1e-5;
    /// <summary>
    /// Delays with an absolute value of at most this are treated as the near-zero mode. A NaN delay
    /// is never near zero.
    /// </summary>
    public const double NearZeroAmbiguousMs = 0.5;
    /// <summary>|delay| must exceed this for non-zero peak to rival near-zero in φ<sup>res</sup>.</summary>
    public const double NearZeroRivalMinMs = 1.5;
    /// <summary>Normalized REF vs MIC mean |Δ| — loopback or duplicate file.</summary>
    public const double IdenticalChannelMeanAbsDiff = 0.08;

    private static long _lastDiagTicks;

    /// <summary>
    /// Returns a Result whose DelayMs is NaN on every failure path. On success DelayMs is the
    /// refined lag of the chosen peak in milliseconds, where a positive value means MIC is later
    /// than REF.
    /// </summary>
    public static Result FindDelay(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRateHz,
        double subBandCoherenceMean,
        NoiseTfSubDelayTracker? tracker = null,
        IReadOnlyList<double>? frequenciesHz = null,
        IReadOnlyList<double>? rawPhaseDegrees = null,
        double? previousCandidateMs = null,
        double? bandLoHz = null,
        double? bandHiHz = null,
        bool allowLowCoherencePreview = false)
    {
        // The pattern rejects null and out-of-range values alike. For example, a null bandLoHz
        // gives 30 Hz.
        var bandLo = bandLoHz is > 1.0 and < 20_000.0 ? bandLoHz.Value : BandLoHz;
        var bandHi = bandHiHz is > 1.0 and < 20_000.0 ? bandHiHz.Value : BandHiHz;
        // Guards against inverted or very narrow bands. For example, 40–42 Hz reverts to 30–160
        // Hz.
        if (bandHi <= bandLo + 5.0)
        {
            bandLo = BandLoHz;
            bandHi = BandHiHz;
        }

        if (sampleRateHz < 1.0 || refMono.Length < MinBufferSamples || micMono.Length < MinBufferSamples)
        {
            // Each failure exit clears tracker history, so stale stability does not carry into the
            // next successful call.
            tracker?.Reset();
            return Untrusted(double.NaN, 0,
                "Sub delay unavailable — buffer too short.", []);
        }

        // Only the overlapping prefix of the two buffers is analysed.
        var n = Math.Min(refMono.Length, micMono.Length);
        if (ContainsNonFinite(refMono[..n]) || ContainsNonFinite(micMono[..n]))
        {
            tracker?.Reset();
            return Untrusted(double.NaN, 0, "Sub delay unavailable — non-finite samples.", []);
        }

        var refBand = BandLimitCopy(refMono[..n], sampleRateHz, bandLo, bandHi);
        var micBand = BandLimitCopy(micMono[..n], sampleRateHz, bandLo, bandHi);
        RemoveDc(refBand);
        RemoveDc(micBand);

        // RMS is taken after band limiting and DC removal, so the energy test reflects only the
        // analysis band.
        var refRms = Rms(refBand);
        var micRms = Rms(micBand);
        if (refRms < MinRefMicRms)
        {
            tracker?.Reset();
            return Untrusted(double.NaN, 0, "Sub delay untrusted — REF energy low in 30–160 Hz.", []);
        }

        if (micRms < MinRefMicRms)
        {
            tracker?.Reset();
            return Untrusted(double.NaN, 0, "Sub delay untrusted — MIC energy low in 30–160 Hz.", []);
        }

        // Checked both before and after normalization. The first check catches equal-level copies,
        // the second catches the same waveform at a different gain. For example, if MIC is 0.5 ×
        // REF, both become the same unit-RMS signal.
        var identicalChannels = AreNearlyIdentical(refBand, micBand);
        NormalizeSafe(refBand);
        NormalizeSafe(micBand);
        if (!identicalChannels)
            identicalChannels = AreNearlyIdentical(refBand, micBand);

        // Floor and ceiling widen the lag range to whole samples on both sides.
        var minLag = (int)Math.Floor(MinSearchMs * 0.001 * sampleRateHz);
        var maxLag = (int)Math.Ceiling(MaxSearchMs * 0.001 * sampleRateHz);

        // The returned correlation is indexed circularly by lag, and nFft gives its length for
        // wrap-around lookup of negative lags.
        var corr = ComputeBandLimitedGccPhat(refBand, micBand, sampleRateHz, bandLo, bandHi, out var nFft);
        if (corr.Length < 8)
        {
            tracker?.Reset();
            return Untrusted(double.NaN, 0, "Sub delay unavailable — correlation failed.", []);
        }

        var rawPeaks = EnumerateSignedPeaks(corr, nFft, sampleRateHz, minLag, maxLag);
        if (rawPeaks.Count == 0)
        {
            tracker?.Reset();
            return Untrusted(double.NaN, 0, "Sub delay untrusted — no correlation peaks.", []);
        }

        // The median correlation level across the search window serves as the floor for
        // prominence.
        var background = EstimateBackground(corr, nFft, minLag, maxLag);
        // Phase residual at 0 ms, used as a baseline for the per-candidate residuals. It equals
        // exactly 0.5 when phase data is missing.
        var phaseResidualGlobal = EvaluatePhaseResidualScore(frequenciesHz, rawPhaseDegrees, 0.0);

        var scored = new List<PeakCandidate>(rawPeaks.Count);
        foreach (var (lagBin, rawStrength) in rawPeaks)
        {
            // Converts the sub-sample lag to milliseconds. For example, lag 240.5 at 48 kHz gives
            // 240.5 / 48000 × 1000 ≈ 5.01 ms.
            var delayMs = RefineLagParabolic(corr, nFft, lagBin, minLag, maxLag) / sampleRateHz * 1000.0;
            // Prominence is the peak height above the median background, floored at zero. It is
            // rescaled by the remaining headroom (1 − background) in the combined score.
            var prominence = Math.Max(0, rawStrength - background);
            var atBoundary = IsAtSearchBoundary(delayMs);

            var phaseRes = EvaluatePhaseResidualScore(frequenciesHz, rawPhaseDegrees, delayMs);
            // Skips the blend when the baseline is non-finite or equals the 0.5 no-data value.
            // Example of the blend: phaseRes 0.7 against a baseline of 0.6 gives 0.55·0.7 +
            // 0.45·0.6 = 0.655.
            if (double.IsFinite(phaseResidualGlobal) && Math.Abs(phaseResidualGlobal - 0.5) > 1e-6)
            {
                // Compare candidate residual to band-mean 0ms convention (lower residual = better).
                phaseRes = Clamp01(0.55 * phaseRes + 0.45 * Clamp01(0.5 + (phaseRes - phaseResidualGlobal)));
            }

            var stability = tracker?.EstimateStability(delayMs) ?? 0;
            var coh = Clamp01(subBandCoherenceMean);
            // Example: strength 0.8, background 0.2 (prominence 0.6 → 0.75 of headroom), stability
            // 0.5, coherence 0.7 and phase 0.6 give 0.24 + 0.15 + 0.125 + 0.105 + 0.06 = 0.68.
            var combined = WeightCorrelation * Clamp01(rawStrength)
                + WeightProminence * Clamp01(prominence / Math.Max(1e-9, 1 - background))
                + WeightStability * Clamp01(stability)
                + WeightCoherence * coh
                + WeightPhaseResidual * Clamp01(phaseRes);

            // Boundary peaks are scaled by 0.55, so the example's 0.68 drops to 0.374.
            if (atBoundary)
                combined *= 0.55;

            // Unless the channels are identical, a near-zero peak is scaled by 0.82 so that a
            // competing real delay can outrank it.
            if (!identicalChannels && IsNearZero(delayMs))
                combined *= 0.82;

            scored.Add(new PeakCandidate(
                DelayMs: delayMs,
                PeakScore: Clamp01(rawStrength),
                PeakProminence: Clamp01(prominence),
                Stability: Clamp01(stability),
                PhaseResidualScore: Clamp01(phaseRes),
                CombinedScore: Clamp01(combined),
                AtSearchBoundary: atBoundary));
        }

        scored.Sort((a, b) => b.CombinedScore.CompareTo(a.CombinedScore));
        // The list cannot be empty because rawPeaks had at least one entry. Without a tracker the
        // highest score wins outright.
        var top = scored.Take(MaxPeakCandidates).ToList();
        var chosen = tracker != null
            ? tracker.SelectWithHysteresis(top)
            : top[0];

        // May swap a near-zero pick for a rival peak, or reject it entirely.
        chosen = ResolveNearZeroAmbiguity(chosen, top, identicalChannels, out var ambiguityResolved, out var ambiguityReason);
        if (ambiguityResolved)
        {
            // A rejected ambiguity still returns the candidates and scores, but with a NaN delay.
            // The tracker is fed NaN with a zero score.
            var trust = NoiseTfDelayTrust.Untrusted;
            var reason = ambiguityReason;
            var warning = true;
            tracker?.Observe(double.NaN, 0, trust);
            LogDiagnostics(refRms, micRms, subBandCoherenceMean, top, chosen, trust, reason, identicalChannels);
            return new Result(double.NaN, trust, reason, chosen.PeakScore, chosen.CombinedScore, top, warning);
        }

        var resolved = ResolveTrust(chosen, subBandCoherenceMean, top, identicalChannels, allowLowCoherencePreview,
            bandLo, bandHi, out var resolvedReason, out var delayWarning);
        // The tracker records the chosen delay under every trust level, including Untrusted.
        tracker?.Observe(chosen.DelayMs, chosen.CombinedScore, resolved);
        LogDiagnostics(refRms, micRms, subBandCoherenceMean, top, chosen, resolved, resolvedReason, identicalChannels);
        return new Result(chosen.DelayMs, resolved, resolvedReason, chosen.PeakScore, chosen.CombinedScore, top, delayWarning);
    }

    /// <summary>Exposed for tests — same band-limit path as the internal sub correlator.</summary>
    public static float[] BandLimitCopyForTests(ReadOnlySpan<float> mono, double sampleRateHz) =>
        BandLimitCopy(mono, sampleRateHz, BandLoHz, BandHiHz);

    /// <summary>Exposed for tests — identical REF/MIC after normalization + band limit.</summary>
    public static bool DetectIdenticalRefMicForTests(ReadOnlySpan<float> refMono, ReadOnlySpan<float> micMono,
        double sampleRateHz)
    {
        var n = Math.Min(refMono.Length, micMono.Length);
        if (n < MinBufferSamples)
            return false;

        var refBand = BandLimitCopy(refMono[..n], sampleRateHz, BandLoHz, BandHiHz);
        var micBand = BandLimitCopy(micMono[..n], sampleRateHz, BandLoHz, BandHiHz);
        RemoveDc(refBand);
        RemoveDc(micBand);
        NormalizeSafe(refBand);
        NormalizeSafe(micBand);
        return AreNearlyIdentical(refBand, micBand);
    }

    /// <summary>
    /// NEAR_ZERO vs real delay: when REF/MIC are identical (loopback) or φ<sup>res</sup> supports a non-zero mode,
    /// prefer that candidate — GCC own-peak ~0 is not the solver delay.
    /// </summary>
    private static PeakCandidate ResolveNearZeroAmbiguity(
        PeakCandidate chosen,
        IReadOnlyList<PeakCandidate> top,
        bool identicalChannels,
        out bool rejected,
        out string reason)
    {
        // Leaves the choice unchanged for identical channels or for picks outside ±0.5 ms. Only a
        // near-zero pick on distinct channels is examined.
        rejected = false;
        reason = string.Empty;
        if (identicalChannels || !IsNearZero(chosen.DelayMs))
            return chosen;

        // A rival must lie between 1.5 ms and 99.25 ms in absolute value, must not be a boundary
        // peak, and must have prominence of at least 0.09. Among rivals, the higher phase score
        // wins, and the higher combined score breaks a tie.
        PeakCandidate? rival = null;
        foreach (var c in top)
        {
            if (IsNearZero(c.DelayMs))
                continue;
            if (Math.Abs(c.DelayMs) < NearZeroRivalMinMs)
                continue;
            if (Math.Abs(c.DelayMs) > MaxSearchMs - BoundaryMarginMs)
                continue;
            if (c.AtSearchBoundary)
                continue;
            if (c.PeakProminence < MinProminence * 0.75)
                continue;
            if (rival is null
                || c.PhaseResidualScore > rival.PhaseResidualScore + 1e-9
                || (Math.Abs(c.PhaseResidualScore - rival.PhaseResidualScore) < 1e-9
                    && c.CombinedScore > rival.CombinedScore))
            {
                rival = c;
            }
        }

        if (rival is null)
        {
            // With no rival, the near-zero pick is rejected when its prominence is below 0.15 or
            // its stability is below 0.35.
            if (chosen.PeakProminence < WeightCoherence || chosen.Stability < MinPreviewScore)
            {
                rejected = true;
                reason = "Đang xác định thời gian sub";
            }

            return chosen;
        }

        // The rival replaces the pick when its phase score is at least 0.06 higher or its combined
        // score reaches 92% of the pick's. For example, against a pick scoring 0.60, a rival
        // scoring 0.56 clears the 0.552 threshold.
        if (rival.PhaseResidualScore >= chosen.PhaseResidualScore + 0.06
            || rival.CombinedScore >= chosen.CombinedScore * 0.92)
        {
            return rival;
        }

        // A rival exists but is not convincing enough, so the near-zero delay is withheld instead
        // of reported.
        rejected = true;
        reason = "Thời gian sub chưa ổn định — chờ thêm dữ liệu.";
        return chosen;
    }

    private static NoiseTfDelayTrust ResolveTrust(
        PeakCandidate chosen,
        double subBandCoherenceMean,
        IReadOnlyList<PeakCandidate> top,
        bool identicalChannels,
        bool allowLowCoherencePreview,
        double bandLoHz,
        double bandHiHz,
        out string reason,
        out bool warning)
    {
        warning = false;
        // The invariant format drops a trailing zero fraction: 30 becomes "30" and 62.5 becomes
        // "62.5".
        var bandLabel = string.Create(CultureInfo.InvariantCulture, $"{bandLoHz:0.#}–{bandHiHz:0.#} Hz");

        if (!double.IsFinite(chosen.DelayMs))
        {
            reason = "Sub delay untrusted — non-finite candidate.";
            return NoiseTfDelayTrust.Untrusted;
        }

        // Rungs are checked in order and the first match decides: non-finite delay, weak peak,
        // boundary peak, low coherence, close race, near zero, then the Preview thresholds.
        if (chosen.PeakScore < MinPeakStrength || chosen.PeakProminence < MinProminence)
        {
            reason = "Sub delay untrusted — peak ambiguous (tried multi-candidate).";
            return NoiseTfDelayTrust.Untrusted;
        }

        if (chosen.AtSearchBoundary)
        {
            warning = true;
            reason = "Sub delay untrusted — candidate at search boundary.";
            return NoiseTfDelayTrust.Untrusted;
        }

        // A NaN coherence takes the low-coherence path. With the caller's opt-in, Preview needs a
        // strength of at least 0.08, a prominence of at least 0.102 and a combined score of at
        // least 0.2975.
        if (!double.IsFinite(subBandCoherenceMean) || subBandCoherenceMean < PreviewCoherence)
        {
            if (allowLowCoherencePreview
                && chosen.PeakScore >= MinPeakStrength
                && chosen.PeakProminence >= MinProminence * 0.85
                && chosen.CombinedScore >= MinPreviewScore * 0.85)
            {
                warning = true;
                reason = $"Robust preview ({bandLabel}) — peak OK, coherence/SQ thấp (chưa Trusted).";
                return NoiseTfDelayTrust.Preview;
            }

            reason = "Sub delay untrusted — sub-band coherence low and peak too weak.";
            return NoiseTfDelayTrust.Untrusted;
        }

        // Compares the top two scored candidates, which are not necessarily the one the tracker
        // picked. Scores within 0.04 of each other with delays more than 6 ms apart count as an
        // unresolved race.
        if (top.Count >= 2 && Math.Abs(top[0].CombinedScore - top[1].CombinedScore) < 0.04
            && Math.Abs(top[0].DelayMs - top[1].DelayMs) > 6.0)
        {
            warning = true;
            reason = "Thời gian sub chưa ổn định — thử candidate khác / chờ thêm dữ liệu.";
            return NoiseTfDelayTrust.Preview;
        }

        // Reached only when a near-zero pick survived the ambiguity resolver, for example because
        // a rival was not required.
        if (!identicalChannels && IsNearZero(chosen.DelayMs))
        {
            warning = true;
            reason = "Đang xác định thời gian sub";
            return NoiseTfDelayTrust.Untrusted;
        }

        // All inputs are good enough for Preview here. Trusted additionally needs coherence of at
        // least 0.75, a combined score of at least 0.55 and a stability of at least 0.45.
        if (subBandCoherenceMean < TrustedCoherence || chosen.CombinedScore < MinTrustedScore
            || chosen.Stability < 0.45)
        {
            reason = subBandCoherenceMean < TrustedCoherence
                ? $"Sub delay preview ({bandLabel}) — waiting for stable sub coherence."
                : $"Sub delay preview ({bandLabel}) — waiting for candidate stability.";
            return NoiseTfDelayTrust.Preview;
        }

        if (chosen.CombinedScore < MinPreviewScore)
        {
            reason = "Sub delay untrusted — score too low after all candidates.";
            return NoiseTfDelayTrust.Untrusted;
        }

        reason = identicalChannels && IsNearZero(chosen.DelayMs)
            ? $"Sub delay trusted (loopback / identical REF·MIC, {bandLabel})."
            : $"Sub delay trusted ({bandLabel} finder, coherence OK).";
        return NoiseTfDelayTrust.Trusted;
    }

    /// <summary>
    /// Early-exit results always carry a warning, a zero combined score and the caller's candidate
    /// list, which is empty at every call site.
    /// </summary>
    private static Result Untrusted(double delayMs, double peakScore, string reason, IReadOnlyList<PeakCandidate> top) =>
        new(delayMs, NoiseTfDelayTrust.Untrusted, reason, peakScore, 0, top, true);

    private static bool IsNearZero(double delayMs) =>
        double.IsFinite(delayMs) && Math.Abs(delayMs) <= NearZeroAmbiguousMs;

    private static bool IsAtSearchBoundary(double delayMs) =>
        delayMs <= MinSearchMs + BoundaryMarginMs || delayMs >= MaxSearchMs - BoundaryMarginMs;

    /// <summary>
    /// Returns a 0–1 score where higher means the candidate delay better explains the phase slope
    /// in 63–100 Hz. It returns a neutral 0.5 when data is missing, mismatched in length, or the
    /// delay is not finite.
    /// </summary>
    private static double EvaluatePhaseResidualScore(
        IReadOnlyList<double>? frequenciesHz,
        IReadOnlyList<double>? rawPhaseDegrees,
        double delayMs)
    {
        if (frequenciesHz == null || rawPhaseDegrees == null
            || frequenciesHz.Count == 0 || rawPhaseDegrees.Count != frequenciesHz.Count
            || !double.IsFinite(delayMs))
        {
            return 0.5;
        }

        var addScore = PhaseDelayCompensationHelper.EstimateAnchorBandSlopeScore(
            frequenciesHz,
            rawPhaseDegrees,
            delayMs,
            PhaseCompensationConvention.AddDelayPhase,
            CrossoverLoHz,
            CrossoverHiHz);
        var subScore = PhaseDelayCompensationHelper.EstimateAnchorBandSlopeScore(
            frequenciesHz,
            rawPhaseDegrees,
            delayMs,
            PhaseCompensationConvention.SubtractDelayPhase,
            CrossoverLoHz,
            CrossoverHiHz);
        // Both phase-sign conventions are tried and the better fit is kept, so the score does not
        // depend on which convention the measured phase uses.
        var residual = Math.Min(addScore, subScore);
        if (!double.IsFinite(residual))
            return 0.5;

        // Linear map: a residual of 0 scores 1, 20 scores 0.75, and 80 or more scores 0.
        return Clamp01(1.0 - residual / 80.0);
    }

    private static List<(int LagBin, double Strength)> EnumerateSignedPeaks(
        double[] corr,
        int nFft,
        double sampleRateHz,
        int minLag,
        int maxLag)
    {
        // Minimum spacing between kept peaks, in samples and at least 1.
        var minSepSamples = Math.Max(1, (int)Math.Round(MinPeakSeparationMs * 0.001 * sampleRateHz));
        var raw = new List<(int Lag, double Strength)>();
        for (var lag = minLag; lag <= maxLag; lag++)
        {
            var v = CorrAtLag(corr, nFft, lag);
            var l = CorrAtLag(corr, nFft, lag - 1);
            var r = CorrAtLag(corr, nFft, lag + 1);
            // A lag is a local maximum when it is at least as large as both neighbours and above
            // 0.04 of the normalized maximum. Plateaus can therefore yield adjacent duplicates,
            // which the suppression below removes.
            if (v >= l && v >= r && v > 0.04)
                raw.Add((lag, v));
        }

        // When no local maximum clears the floor, the single largest value in the window is used.
        // If the whole window is zero, the list stays empty.
        if (raw.Count == 0)
        {
            var best = 0;
            var bestMag = 0.0;
            for (var lag = minLag; lag <= maxLag; lag++)
            {
                var mag = CorrAtLag(corr, nFft, lag);
                if (mag > bestMag)
                {
                    bestMag = mag;
                    best = lag;
                }
            }

            if (bestMag > 0)
                raw.Add((best, bestMag));
        }

        // Greedy non-maximum suppression: the strongest peaks are taken first, and any later peak
        // within minSepSamples of one already kept is dropped.
        raw.Sort((a, b) => b.Strength.CompareTo(a.Strength));
        var picked = new List<(int Lag, double Strength)>(MaxRawPeaksToScore);
        foreach (var cand in raw)
        {
            var dup = false;
            foreach (var p in picked)
            {
                if (Math.Abs(p.Lag - cand.Lag) < minSepSamples)
                {
                    dup = true;
                    break;
                }
            }

            if (dup)
                continue;

            picked.Add(cand);
            if (picked.Count >= MaxRawPeaksToScore)
                break;
        }

        return picked;
    }

    private static double EstimateBackground(double[] corr, int nFft, int minLag, int maxLag)
    {
        // Samples about 65 evenly spaced lags across the window and returns their median. At 48
        // kHz the stride is 5760 / 64 = 90 samples.
        var trim = new List<double>(Math.Max(8, maxLag - minLag + 1));
        for (var lag = minLag; lag <= maxLag; lag += Math.Max(1, (maxLag - minLag) / 64))
            trim.Add(CorrAtLag(corr, nFft, lag));

        if (trim.Count == 0)
            return 0;

        trim.Sort();
        return trim[trim.Count / 2];
    }

    private static double RefineLagParabolic(double[] corr, int nFft, int lag, int minLag, int maxLag)
    {
        // Lags at the window edges are returned unrefined, because one neighbour would lie outside
        // the searched range.
        if (lag <= minLag || lag >= maxLag)
            return lag;

        var ym1 = CorrAtLag(corr, nFft, lag - 1);
        var y0 = CorrAtLag(corr, nFft, lag);
        var yp1 = CorrAtLag(corr, nFft, lag + 1);
        var denom = ym1 - 2 * y0 + yp1;
        if (Math.Abs(denom) < 1e-18)
            return lag;

        // Vertex of the parabola through three points. For example, neighbours 0.6 and 0.8 around
        // 1.0 give denom −0.6 and delta +0.167, which shifts the peak toward the larger neighbour.
        var delta = 0.5 * (ym1 - yp1) / denom;
        var refined = lag + delta;
        // A refinement that is non-finite or falls outside the window falls back to the integer
        // lag.
        if (!double.IsFinite(refined) || refined < minLag || refined > maxLag)
            return lag;

        return refined;
    }

    private static double CorrAtLag(double[] corr, int nFft, int lagSamples)
    {
        // Wraps negative lags to the end of the circular correlation. For example, lag −1 reads
        // index nFft − 1.
        var idx = lagSamples % nFft;
        if (idx < 0) idx += nFft;
        var v = corr[idx];
        if (!double.IsFinite(v))
            return 0;
        // Magnitude is used, so a polarity-inverted MIC still produces a peak.
        return Math.Abs(v);
    }

    private static double[] ComputeBandLimitedGccPhat(
        float[] refMono,
        float[] micMono,
        double sampleRate,
        double bandLoHz,
        double bandHiHz,
        out int nFft)
    {
        var n = Math.Min(refMono.Length, micMono.Length);
        // Padding to at least 2n − 1 keeps linear lags of either sign from overlapping in the
        // circular result. For example, n = 48000 gives 95999, which rounds up to 131072.
        nFft = NextPow2(Math.Max(4096, 2 * n - 1));

        var refC = ArrayPool<Complex32>.Shared.Rent(nFft);
        var micC = ArrayPool<Complex32>.Shared.Rent(nFft);
        try
        {
            // Pooled arrays can hold earlier contents, so the first nFft entries are cleared
            // before the signals are copied in.
            Array.Clear(refC, 0, nFft);
            Array.Clear(micC, 0, nFft);

            for (var i = 0; i < n; i++)
            {
                refC[i] = new Complex32(refMono[i], 0f);
                micC[i] = new Complex32(micMono[i], 0f);
            }

            Fourier.Forward(refC);
            Fourier.Forward(micC);

            var half = nFft / 2;
            for (var k = 0; k < nFft; k++)
            {
                // Bins above Nyquist map to their mirrored positive frequency, so the mask keeps
                // both halves of the band symmetric and the inverse stays real.
                var fHz = k <= half
                    ? k * sampleRate / nFft
                    : (nFft - k) * sampleRate / nFft;

                if (fHz < bandLoHz || fHz > bandHiHz || k == 0)
                {
                    refC[k] = Complex32.Zero;
                    continue;
                }

                // The cross-spectrum MIC·conj(REF) is divided by its own magnitude (PHAT), so only
                // phase remains and every in-band bin contributes equally. refC is reused to hold
                // it.
                var cross = micC[k] * refC[k].Conjugate();
                var mag = cross.Magnitude;
                if (mag < 1e-18f)
                {
                    // Bins with negligible cross energy are zeroed instead of being divided by a
                    // near-zero magnitude.
                    refC[k] = Complex32.Zero;
                    continue;
                }

                var invMag = 1f / mag;
                refC[k] = new Complex32(cross.Real * invMag, cross.Imaginary * invMag);
            }

            Fourier.Inverse(refC);
            var corr = new double[nFft];
            var maxAbs = 0.0;
            for (var i = 0; i < nFft; i++)
            {
                var re = refC[i].Real;
                corr[i] = double.IsFinite(re) ? Math.Abs(re) : 0;
                maxAbs = Math.Max(maxAbs, corr[i]);
            }

            // Scales the correlation so its largest value is 1, which puts the peak thresholds and
            // scores on a fixed 0–1 scale. An all-zero correlation is left unscaled.
            if (maxAbs > 1e-12)
            {
                for (var i = 0; i < nFft; i++)
                    corr[i] /= maxAbs;
            }

            return corr;
        }
        finally
        {
            ArrayPool<Complex32>.Shared.Return(refC);
            ArrayPool<Complex32>.Shared.Return(micC);
        }
    }

    private static float[] BandLimitCopy(ReadOnlySpan<float> mono, double sampleRate, double bandLoHz, double bandHiHz)
    {
        var n = mono.Length;
        // Brick-wall band-pass: the signal is transformed, bins outside the band and the DC bin
        // are zeroed, and the signal is transformed back. The output keeps only the first n
        // samples.
        var nFft = NextPow2(Math.Max(512, n));
        var buf = ArrayPool<Complex32>.Shared.Rent(nFft);
        try
        {
            Array.Clear(buf, 0, nFft);
            for (var i = 0; i < n; i++)
            {
                var v = mono[i];
                // Non-finite input samples enter the transform as zero.
                buf[i] = double.IsFinite(v) ? new Complex32(v, 0f) : Complex32.Zero;
            }

            Fourier.Forward(buf);
            var half = nFft / 2;
            for (var k = 0; k < nFft; k++)
            {
                var fHz = k <= half
                    ? k * sampleRate / nFft
                    : (nFft - k) * sampleRate / nFft;
                if (fHz < bandLoHz || fHz > bandHiHz || k == 0)
                    buf[k] = Complex32.Zero;
            }

            Fourier.Inverse(buf);
            var outBuf = new float[n];
            for (var i = 0; i < n; i++)
                outBuf[i] = buf[i].Real;
            return outBuf;
        }
        finally
        {
            ArrayPool<Complex32>.Shared.Return(buf);
        }
    }

    private static void LogDiagnostics(
        double refRms,
        double micRms,
        double subCoh,
        IReadOnlyList<PeakCandidate> top,
        PeakCandidate chosen,
        NoiseTfDelayTrust trust,
        string reason,
        bool identical)
    {
        _ = _lastDiagTicks;
    }

    private static void RemoveDc(float[] mono)
    {
        if (mono.Length == 0)
            return;

        double sum = 0;
        for (var i = 0; i < mono.Length; i++)
            sum += mono[i];

        // The mean is accumulated in double and then subtracted in place.
        var mean = (float)(sum / mono.Length);
        for (var i = 0; i < mono.Length; i++)
            mono[i] -= mean;
    }

    private static void NormalizeSafe(float[] mono)
    {
        var rms = Rms(mono);
        // Near-silent buffers are left untouched instead of being scaled by a huge factor.
        if (rms < 1e-12)
            return;

        var scale = (float)(1.0 / rms);
        for (var i = 0; i < mono.Length; i++)
            mono[i] *= scale;
    }

    private static bool AreNearlyIdentical(float[] a, float[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        if (n == 0)
            return false;

        double sumAbsDiff = 0;
        for (var i = 0; i < n; i++)
            sumAbsDiff += Math.Abs(a[i] - b[i]);

        // Mean absolute sample difference against a fixed threshold. After unit-RMS normalization,
        // 0.08 is a small fraction of the signal level.
        return sumAbsDiff / n <= IdenticalChannelMeanAbsDiff;
    }

    private static double Rms(ReadOnlySpan<float> mono)
    {
        if (mono.Length == 0)
            return 0;

        double sum = 0;
        for (var i = 0; i < mono.Length; i++)
        {
            var v = mono[i];
            if (double.IsFinite(v))
                sum += v * v;
        }

        // Non-finite samples add nothing to the sum but still count in the divisor.
        return Math.Sqrt(sum / mono.Length);
    }

    private static bool ContainsNonFinite(ReadOnlySpan<float> mono)
    {
        for (var i = 0; i < mono.Length; i++)
        {
            if (!float.IsFinite(mono[i]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Maps NaN and infinities to 0 and clamps every other value into [0, 1].
    /// </summary>
    private static double Clamp01(double v) => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 0;

    /// <summary>
    /// Rounds up to a power of two by spreading the highest set bit. For example, 5 gives 8, and
    /// 4096 stays 4096. Callers pass values of at least 512.
    /// </summary>
    private static int NextPow2(int x)
    {
        x--;
        x |= x >> 1;
        x |= x >> 2;
        x |= x >> 4;
        x |= x >> 8;
        x |= x >> 16;
        return x + 1;
    }

    /// <summary>
    /// DelayTrustWarning is set on every early exit and rejection, and on some Preview and
    /// Untrusted rungs of the trust ladder.
    /// </summary>
    public sealed record Result(
        double DelayMs,
        NoiseTfDelayTrust Trust,
        string Reason,
        double PeakScore,
        double CombinedScore,
        IReadOnlyList<PeakCandidate> TopCandidates,
        bool DelayTrustWarning);

    /// <summary>
    /// Every score field is clamped to [0, 1]. DelayMs is the sub-sample refined delay in
    /// milliseconds.
    /// </summary>
    public sealed record PeakCandidate(
        double DelayMs,
        double PeakScore,
        double PeakProminence,
        double Stability,
        double PhaseResidualScore,
        double CombinedScore,
        bool AtSearchBoundary);
}
