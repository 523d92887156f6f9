/*
 * Picks an alignment delay between a reference and a microphone signal by running GCC-PHAT once
 * and weighing it against an optional diagnostic correlation peak. Resolve first tries the rank-1
 * GCC candidate, rechecked by a direct normalized correlation on the raw signals. If that fails,
 * it takes GCC when no usable diagnostic exists, then applies threshold rules, and otherwise keeps
 * the diagnostic delay. Each ResolvedDelay carries the diagnostic values next to the chosen ones,
 * plus a source label. ResolveForcedDelaySamples maps a delay-lock decision to a sample count and
 * uses the resolved delay only as a fallback.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

/// <summary>
/// Resolves manual alignment delay for External TF. Prefers GCC-PHAT when it agrees with diagnostic correlation;
/// otherwise uses the stronger of the two measurements.
/// </summary>
public static class ExternalTfDelaySelector
{
    public static ResolvedDelay Resolve(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRate,
        SweepCorrelationDiagnostics? diagnostics,
        double? dspPathDelayMsHint = null)
    {
        // This single search supplies both the candidate list and the chosen peak used by every
        // later branch.
        var gcc = AcousticTfDelayFinder.FindDelay(
            refMono,
            micMono,
            sampleRate,
            dspPathDelayMsHint,
            2100d);

        var candidates = gcc.TopCandidates;
        var diagSamples = diagnostics?.BestDelaySamples;
        var diagMs = diagnostics?.BestDelayMs;
        var diagCorr = diagnostics?.RefVsMicCorrelationAfterBestDelay;

        // A trusted rank-1 peak wins before the diagnostic strength is considered at all.
        if (TrySelectTrustedTopCandidate(refMono, micMono, sampleRate, candidates, out var trustedSamples, out var trustedMs, out var trustedCorr))
        {
            // A disagreement is only logged. When the ms value is missing it is derived from
            // samples, e.g. 480 samples at 48000 Hz gives 10 ms.
            if (diagSamples is { } diagTrust
                && diagCorr is { } diagTrustCorr
                && Math.Abs(trustedMs - (diagMs ?? diagTrust / sampleRate * 1000)) > 2)
            {
                ZenveTecDiag.Log(
                    $"Delay resolver: GCC top peak {trustedMs:0.###} ms corr {trustedCorr:0.000} preferred over diagnostic {(diagMs ?? diagTrust / sampleRate * 1000):0.###} ms corr {diagTrustCorr:0.000}");
            }

            return new ResolvedDelay(
                trustedSamples,
                trustedMs,
                trustedCorr,
                candidates,
                "GCC-PHAT top peak (300–8000 Hz)",
                diagSamples,
                diagMs,
                diagCorr);
        }

        // Without both a diagnostic sample count and a finite diagnostic correlation, the GCC
        // chosen peak is returned as is.
        if (diagSamples is not { } diag || diagCorr is not { } diagBest || !double.IsFinite(diagBest))
            return BuildFromGcc(gcc, candidates, diagSamples, diagMs, diagCorr, "GCC-PHAT (300–8000 Hz)");

        double diagDelayMs = diagMs ?? diag / sampleRate * 1000d;
        double gccCorr = gcc.ChosenPeakCorrelation;
        double gccMs = gcc.ChosenDelayMs;
        double gap = Math.Abs(gccMs - diagDelayMs);

        // GCC is preferred only if it passes the 0.55 strength check and one of three conditions
        // holds. It must lie more than 2 ms away and be over 0.15 stronger than |diag|, or pass
        // 0.75 while diag is below 0.55, or pass 0.75 while diag is below 0.75. Example: GCC 0.80
        // with diag 0.60 satisfies the last rule.
        bool gccStrong = AlignmentCorrelationSemantics.IsDelayStrengthPass(gccCorr, 0.55);
        bool gccFarAndStronger = gap > 2 && gccCorr > AlignmentCorrelationSemantics.Abs(diagBest) + 0.15;
        bool gccOverLowDiag = AlignmentCorrelationSemantics.IsDelayStrengthBelow(diagBest, 0.55)
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(gccCorr, 0.75);
        bool gccOverModerateDiag = AlignmentCorrelationSemantics.IsDelayStrengthPass(gccCorr, 0.75)
            && AlignmentCorrelationSemantics.IsDelayStrengthBelow(diagBest, 0.75);
        bool useGcc = gccStrong && (gccFarAndStronger || gccOverLowDiag || gccOverModerateDiag);

        if (useGcc)
        {
            ZenveTecDiag.Log($"Delay resolver: GCC {gccMs:0.###} ms corr {gccCorr:0.000} preferred over diagnostic {diagDelayMs:0.###} ms corr {diagBest:0.000}");
            return BuildFromGcc(gcc, candidates, diag, diagDelayMs, diagBest,
                $"GCC-PHAT preferred over broadband diagnostic peak");
        }

        // This looser rule catches a GCC peak that missed the strength gate. Example: GCC 0.50,
        // diag 0.40 and a 3 ms gap select GCC here.
        if (gccCorr > AlignmentCorrelationSemantics.Abs(diagBest) + 0.05 && gap > 1)
        {
            ZenveTecDiag.Log($"Delay resolver: GCC {gccMs:0.###} ms corr {gccCorr:0.000} over diagnostic {diagDelayMs:0.###} ms corr {diagBest:0.000}");
            return BuildFromGcc(gcc, candidates, diag, diagDelayMs, diagBest,
                $"GCC-PHAT (stronger than diagnostic)");
        }

        // The diagnostic delay is kept, while the GCC candidates stay attached for display or
        // later locking.
        return new ResolvedDelay(
            diag,
            diagDelayMs,
            diagBest,
            candidates.Count > 0 ? candidates : gcc.TopCandidates,
            "Broadband diagnostic (REF↔MIC alignment)",
            diag,
            diagDelayMs,
            diagBest);
    }

    /// <summary>
    /// Succeeds only when the first entry is rank 1 with correlation of at least 0.75 and the
    /// raw-signal correlation at its lag passes 0.55. On failure the outs stay zero.
    /// </summary>
    private static bool TrySelectTrustedTopCandidate(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRate,
        IReadOnlyList<DelayCandidateEntry> candidates,
        out int delaySamples,
        out double delayMs,
        out double correlation)
    {
        delaySamples = 0;
        delayMs = 0;
        correlation = 0;
        if (candidates.Count == 0 || candidates[0].Rank != 1)
            return false;

        var top = candidates[0];
        if (top.Correlation < 0.75)
            return false;

        // Negative delays clamp to 0. For example, 2.5 ms at 48000 Hz gives 120 samples.
        delaySamples = Math.Max(0, (int)Math.Round(top.DelayMs * 0.001 * sampleRate));
        double atBest = SweepMeasurementService.ComputeNormalizedCorrelationAtDelayForDiagnostics(
            refMono, micMono, delaySamples);
        if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(atBest, 0.55))
            return false;

        // The reported ms and correlation come from the candidate, not from the recheck value.
        delayMs = top.DelayMs;
        correlation = top.Correlation;
        return true;
    }

    /// <summary>Resolves forced mono/RMS alignment delay using delay-lock policy.</summary>
    public static int ResolveForcedDelaySamples(
        DelayLockDecision decision,
        DelayLockContext delayLock,
        double sampleRate,
        ResolvedDelay resolved)
    {
        // Arms are tried in order. An untrusted rejection falls back to the last trusted lock,
        // then to a finite persisted delay, e.g. 5 ms at 44100 Hz rounds to 220 samples. Anything
        // else uses the resolved delay.
        return decision.Action switch
        {
            DelayLockAction.HoldLastGood or DelayLockAction.UseManual => decision.EffectiveDelaySamples,
            DelayLockAction.AcceptCandidate or DelayLockAction.AcceptWithWarning => decision.EffectiveDelaySamples,
            DelayLockAction.RejectUntrusted when delayLock.LastTrusted is { IsTrusted: true } =>
                decision.EffectiveDelaySamples,
            DelayLockAction.RejectUntrusted when delayLock.PersistedDelayMs is { } p && double.IsFinite(p) =>
                (int)Math.Max(0, Math.Round(p * 0.001 * sampleRate)),
            _ => resolved.DelaySamples
        };
    }

    /// <summary>
    /// Diagnostic fields pass through untouched, so callers supply either the raw nullable values
    /// or the derived ms.
    /// </summary>
    private static ResolvedDelay BuildFromGcc(
        AcousticTfDelayResult gcc,
        IReadOnlyList<DelayCandidateEntry> candidates,
        int? diagSamples,
        double? diagMs,
        double? diagCorr,
        string sourceLabel)
    {
        return new ResolvedDelay(
            gcc.ChosenDelaySamples,
            gcc.ChosenDelayMs,
            gcc.ChosenPeakCorrelation,
            candidates,
            sourceLabel,
            diagSamples,
            diagMs,
            diagCorr);
    }

    /// <summary>
    /// The first three fields hold the chosen delay. The diagnostic fields are null when no
    /// diagnostics were supplied.
    /// </summary>
    public sealed record ResolvedDelay(
        int DelaySamples,
        double DelayMs,
        double Correlation,
        IReadOnlyList<DelayCandidateEntry> Candidates,
        string SourceLabel,
        int? DiagnosticDelaySamples,
        double? DiagnosticDelayMs,
        double? DiagnosticCorrelation);
}
