/*
 * Grades the strength of a delay measurement's cross-correlation into trust tiers and decides
 * which delay to use. ClassifyCorrelation holds the threshold table that the other checks build
 * on. Evaluate takes the latest candidate, an optional last trusted state and the lock mode, and
 * returns one decision: apply a manual value, hold the old delay, reject the candidate, or accept
 * it with or without a warning. Matching entries in the candidate list are tagged along the way.
 * The caller stores the TrustedDelayState between runs, and TryCreateTrustedState only creates one
 * from a Trusted-or-better reading.
 */
using MineLix.Models;

namespace MineLix.Services.Measurement;

public static class DelayTrustPolicy
{
    /// <summary>
    /// Tiers use the absolute correlation. Below 0.55 is Untrusted, 0.55 up to 0.75 is Warning,
    /// 0.75 up to 0.90 is Trusted, and 0.90 or more is HighTrusted.
    /// </summary>
    public const double MinAcceptCorrelation = 0.55;
    public const double MinInsertDelayCorrelation = 0.70;
    public const double MinTrustedCorrelation = 0.75;
    public const double HighTrustedCorrelation = 0.90;
    /// <summary>
    /// In Evaluate's jump check, a candidate more than 8 ms from the last trusted delay gets past
    /// only if it reaches Trusted or beats the old correlation magnitude by at least 0.15.
    /// </summary>
    public const double MaxDelayJumpMs = 8.0;
    public const double MinCorrImprovementToReplace = 0.15;

    public static DelayTrustTier ClassifyCorrelation(double correlation)
    {
        // Using the magnitude makes a polarity-inverted peak of -0.82 grade like +0.82, which is
        // Trusted. A NaN input fails the IsFinite test and is graded Untrusted.
        var c = Math.Abs(correlation);
        if (!double.IsFinite(correlation) || c < MinAcceptCorrelation)
            return DelayTrustTier.Untrusted;
        if (c < MinTrustedCorrelation)
            return DelayTrustTier.Warning;
        if (c < HighTrustedCorrelation)
            return DelayTrustTier.Trusted;
        return DelayTrustTier.HighTrusted;
    }

    /// <summary>
    /// This depends on the tier enum's declared order. It is true exactly when |correlation| &gt;=
    /// 0.75.
    /// </summary>
    public static bool IsDelayTrustedForTf(double correlation) =>
        ClassifyCorrelation(correlation) >= DelayTrustTier.Trusted;

    public static bool IsTfMeasurementTrusted(
        double alignmentCorrelation,
        double hfCoherenceMean,
        bool refLevelOk,
        bool micLevelOk,
        bool clipping,
        bool gateSuspected)
    {
        // Each check is a plain veto, so any single failure makes the whole transfer-function
        // measurement untrusted.
        if (clipping || gateSuspected)
            return false;
        if (!refLevelOk || !micLevelOk)
            return false;
        if (!IsDelayTrustedForTf(alignmentCorrelation))
            return false;
        // A non-finite coherence mean skips this test rather than failing it. Only a finite mean
        // below 0.35 vetoes.
        if (double.IsFinite(hfCoherenceMean) && hfCoherenceMean < 0.35)
            return false;
        return true;
    }

    /// <summary>Chiến lược chống nhấp nháy: giữ delay tin cậy cũ nếu candidate mới yếu hơn.</summary>
    public static DelayLockDecision Evaluate(
        double candidateDelayMs,
        double candidateCorrelation,
        int candidateDelaySamples,
        double sampleRate,
        TrustedDelayState? lastTrusted,
        DelayLockMode mode,
        double? manualDelayMs,
        IReadOnlyList<DelayCandidateEntry>? candidates = null,
        bool gateSuspected = false)
    {
        candidates ??= Array.Empty<DelayCandidateEntry>();
        var tier = ClassifyCorrelation(candidateCorrelation);

        // The branches are tried in priority order: manual, hold mode, the jump check, then the
        // tier rules. A manual lock with a non-finite value falls through to the automatic rules.
        if (mode == DelayLockMode.Manual && manualDelayMs.HasValue)
        {
            var md = manualDelayMs.Value;
            if (double.IsFinite(md))
            {
                // Milliseconds are rounded to samples, so 12.5 ms at 48000 Hz gives 600 samples.
                // Negative results clamp to 0.
                var mSamples = (int)Math.Round(md * 0.001 * sampleRate);
                return BuildDecision(DelayLockAction.UseManual, md, Math.Max(0, mSamples), candidateCorrelation,
                    tier, "manual", "Manual delay lock active", delayTrusted: false, gateSuspected, candidates);
            }
        }

        // This mode ignores the candidate while a trusted state exists and reports the old delay
        // as trusted. Without one, evaluation continues normally.
        if (mode == DelayLockMode.HoldLastGood && lastTrusted != null && lastTrusted.IsTrusted)
        {
            var hSamples = (int)Math.Round(lastTrusted.DelayMs * 0.001 * sampleRate);
            return BuildDecision(DelayLockAction.HoldLastGood, lastTrusted.DelayMs, Math.Max(0, hSamples),
                lastTrusted.Correlation, ClassifyCorrelation(lastTrusted.Correlation), "hold_last_good",
                "Hold last good delay mode", delayTrusted: true, gateSuspected, candidates);
        }

        if (lastTrusted != null && lastTrusted.IsTrusted)
        {
            var jump = Math.Abs(candidateDelayMs - lastTrusted.DelayMs);
            var corrGain = Math.Abs(candidateCorrelation) - Math.Abs(lastTrusted.Correlation);
            // Example: the last trusted delay is 10 ms at corr 0.85, and the candidate is 25 ms at
            // corr 0.70. The jump is 15 ms, the tier is Warning, and the gain is -0.15. The old 10
            // ms is held and the candidate is tagged jump_large.
            if (jump > MaxDelayJumpMs && tier < DelayTrustTier.Trusted && corrGain < MinCorrImprovementToReplace)
            {
                var hSamples = (int)Math.Round(lastTrusted.DelayMs * 0.001 * sampleRate);
                var reason = tier < DelayTrustTier.Trusted
                    ? $"Delay candidate rejected: jump {jump:0.###} ms with low corr ({candidateCorrelation:0.000}) — holding last good"
                    : $"Delay candidate rejected: jump {jump:0.###} ms without corr gain — holding last good {lastTrusted.DelayMs:0.###} ms";
                return BuildDecision(DelayLockAction.HoldLastGood, lastTrusted.DelayMs, Math.Max(0, hSamples),
                    lastTrusted.Correlation, ClassifyCorrelation(lastTrusted.Correlation), "hold_last_good", reason,
                    delayTrusted: false, gateSuspected, MarkRejected(candidates, candidateDelayMs, "jump_large"));
            }
        }

        // An Untrusted candidate never replaces a trusted delay. Without a trusted history, its
        // own values come back under RejectUntrusted so the caller still sees the measurement.
        if (tier == DelayTrustTier.Untrusted)
        {
            if (lastTrusted != null && lastTrusted.IsTrusted)
            {
                var hSamples = (int)Math.Round(lastTrusted.DelayMs * 0.001 * sampleRate);
                return BuildDecision(DelayLockAction.HoldLastGood, lastTrusted.DelayMs, Math.Max(0, hSamples),
                    lastTrusted.Correlation, ClassifyCorrelation(lastTrusted.Correlation), "hold_last_good",
                    $"Delay candidate rejected: low corr ({candidateCorrelation:0.000}) — holding last good {lastTrusted.DelayMs:0.###} ms",
                    delayTrusted: false, gateSuspected, MarkRejected(candidates, candidateDelayMs, "low_corr"));
            }

            return BuildDecision(DelayLockAction.RejectUntrusted, candidateDelayMs, candidateDelaySamples,
                candidateCorrelation, tier, "untrusted", "Low correlation / possible gate / wrong ref / low SNR",
                delayTrusted: false, gateSuspected, MarkRejected(candidates, candidateDelayMs, "low_corr"));
        }

        // A Warning candidate is used only when no trusted delay exists. It is then accepted but
        // marked as not trusted for TF.
        if (tier == DelayTrustTier.Warning)
        {
            if (lastTrusted != null && lastTrusted.IsTrusted)
            {
                var hSamples = (int)Math.Round(lastTrusted.DelayMs * 0.001 * sampleRate);
                return BuildDecision(DelayLockAction.HoldLastGood, lastTrusted.DelayMs, Math.Max(0, hSamples),
                    lastTrusted.Correlation, ClassifyCorrelation(lastTrusted.Correlation), "hold_last_good",
                    $"Warning corr {candidateCorrelation:0.000} — not replacing trusted delay {lastTrusted.DelayMs:0.###} ms",
                    delayTrusted: false, gateSuspected, MarkRejected(candidates, candidateDelayMs, "warning_no_replace"));
            }

            return BuildDecision(DelayLockAction.AcceptWithWarning, candidateDelayMs, candidateDelaySamples,
                candidateCorrelation, tier, "warning", "Delay warning — correlation below trusted threshold",
                delayTrusted: false, gateSuspected, MarkAccepted(candidates, candidateDelayMs, "warning"));
        }

        return BuildDecision(DelayLockAction.AcceptCandidate, candidateDelayMs, candidateDelaySamples,
            candidateCorrelation, tier, tier >= DelayTrustTier.HighTrusted ? "trusted" : "trusted", null,
            delayTrusted: true, gateSuspected, MarkAccepted(candidates, candidateDelayMs, "accept"));
    }

    /// <summary>
    /// Returns null unless |correlation| &gt;= 0.75 and the delay is finite. This means any
    /// lastTrusted passed to Evaluate from here meets the Trusted tier.
    /// </summary>
    public static TrustedDelayState? TryCreateTrustedState(double delayMs, double correlation)
    {
        if (!IsDelayTrustedForTf(correlation) || !double.IsFinite(delayMs))
            return null;
        return new TrustedDelayState
        {
            DelayMs = delayMs,
            Correlation = correlation,
            RecordedAtUtc = DateTimeOffset.UtcNow
        };
    }

    public static string FormatCandidateLog(IReadOnlyList<DelayCandidateEntry> candidates, string lockState)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("--- Delay candidates ---");
        // Only the first five entries are listed, in their given order.
        foreach (var c in candidates.Take(5))
        {
            sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"DelayCandidate #{c.Rank}: {c.DelayMs:0.###} ms corr {c.Correlation:0.000} peak {c.PeakAmplitude:0.000e0} {c.Decision}");
            if (!string.IsNullOrWhiteSpace(c.Reason))
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" ({c.Reason})");
            sb.AppendLine();
        }

        sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"Delay lock: {lockState}");
        return sb.ToString().TrimEnd();
    }

    private static DelayLockDecision BuildDecision(
        DelayLockAction action,
        double delayMs,
        int delaySamples,
        double corr,
        DelayTrustTier tier,
        string lockLabel,
        string? reason,
        bool delayTrusted,
        bool gateSuspected,
        IReadOnlyList<DelayCandidateEntry> candidates)
    {
        return new DelayLockDecision
        {
            Action = action,
            EffectiveDelayMs = delayMs,
            EffectiveDelaySamples = delaySamples,
            EffectiveCorrelation = corr,
            Tier = tier,
            LockStateLabel = lockLabel,
            Reason = reason,
            DelayTrustedForTf = delayTrusted,
            GateDynamicsSuspected = gateSuspected,
            Candidates = candidates
        };
    }

    /// <summary>
    /// Candidates within 0.05 ms of the chosen delay become copies marked ACCEPT with the tag as
    /// reason. The result is a new array, and an empty list is returned unchanged.
    /// </summary>
    private static IReadOnlyList<DelayCandidateEntry> MarkAccepted(
        IReadOnlyList<DelayCandidateEntry> candidates,
        double delayMs,
        string tag)
    {
        if (candidates.Count == 0)
            return candidates;
        return candidates.Select(c =>
        {
            if (Math.Abs(c.DelayMs - delayMs) < 0.05)
                return c with { Decision = "ACCEPT", Reason = tag };
            return c;
        }).ToArray();
    }

    /// <summary>
    /// Works like MarkAccepted but with REJECT. Every candidate within 0.05 ms of the delay is
    /// marked, not just the first.
    /// </summary>
    private static IReadOnlyList<DelayCandidateEntry> MarkRejected(
        IReadOnlyList<DelayCandidateEntry> candidates,
        double delayMs,
        string reason)
    {
        if (candidates.Count == 0)
            return candidates;
        return candidates.Select(c =>
        {
            if (Math.Abs(c.DelayMs - delayMs) < 0.05)
                return c with { Decision = "REJECT", Reason = reason };
            return c;
        }).ToArray();
    }
}
