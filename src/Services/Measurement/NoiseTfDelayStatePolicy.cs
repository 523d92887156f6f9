/*
 * Tracks a noise transfer-function delay through a fixed sequence on an immutable
 * NoiseTfDelayState record, where each step returns an updated copy made with `with` and never
 * changes the input. Incoming estimates update the current estimate and a sticky accepted
 * candidate. Find freezes the current estimate under a session id, and Insert locks that found
 * delay, but only in the same session. Fine steps then adjust a correction on top of the locked
 * delay, and Raw view switches compensation off for the moment. The Format methods turn the state
 * into invariant-culture text for the UI and for diagnostics.
 */
using System;
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Measurement;

/// <summary>
/// Smaart-style Noise TF: Raw TF (measured) vs Delay Comp TF (Smaart Delay Comp / TDR phase comp).
/// </summary>
public static class NoiseTfDelayStatePolicy
{
    public static NoiseTfDelayState Reset() => NoiseTfDelayState.Empty;

    /// <summary>
    /// Ignores an estimate whose GenerationId is lower than the current one, so a late result
    /// cannot overwrite a newer one; an equal id still passes. For example, current generation 5
    /// and incoming 4 returns the state unchanged. Once a delay is inserted, only CurrentEstimate
    /// moves and the accepted candidate stays frozen.
    /// </summary>
    public static NoiseTfDelayState ApplyEstimate(NoiseTfDelayState state, NoiseTfDelayEstimate estimate)
    {
        if (state.CurrentEstimate is { } existing && estimate.GenerationId < existing.GenerationId)
        {
            return state;
        }

        if (state.IsInserted)
        {
            return state with { CurrentEstimate = estimate };
        }

        var accepted = ResolveAcceptedCandidate(state.AcceptedCandidate, estimate);
        return state with { CurrentEstimate = estimate, AcceptedCandidate = accepted };
    }

    /// <summary>
    /// Decides whether an estimate replaces the sticky candidate. Ineligible estimates never do,
    /// and the existing value is kept even if it is null. Any eligible estimate fills an empty
    /// slot, and Trusted always wins. Preview replaces anything except a Trusted candidate. In
    /// every other case the existing candidate is kept, so an eligible Untrusted estimate only
    /// becomes the candidate when there was none.
    /// </summary>
    internal static NoiseTfDelayEstimate? ResolveAcceptedCandidate(
        NoiseTfDelayEstimate? existing,
        NoiseTfDelayEstimate estimate)
    {
        if (!estimate.IsCandidateEligible)
        {
            return existing;
        }

        if (existing is null)
        {
            return estimate;
        }

        if (estimate.Trust == NoiseTfDelayTrust.Trusted)
        {
            return estimate;
        }

        if (estimate.Trust == NoiseTfDelayTrust.Preview)
        {
            if (existing.Trust == NoiseTfDelayTrust.Trusted)
            {
                return existing;
            }

            return estimate;
        }

        return existing;
    }

    /// <summary>
    /// Checks that nothing is inserted and that the current estimate is eligible; TryFind checks
    /// finiteness and trust instead.
    /// </summary>
    public static bool CanFind(NoiseTfDelayState state)
        => !state.IsInserted && state.CurrentEstimate?.IsCandidateEligible == true;

    /// <summary>
    /// On success it copies the current estimate into FoundEstimate and tags it with the caller's
    /// session id, leaving insert and fine state untouched. Every failure returns the input state
    /// unchanged, together with a message.
    /// </summary>
    public static (bool Success, NoiseTfDelayState Next, string Message) TryFind(
        NoiseTfDelayState state,
        long currentSessionId)
    {
        var current = state.CurrentEstimate;
        if (current is null)
        {
            return (false, state, "Find failed — no current estimate.");
        }

        if (!current.HasFiniteDelay)
        {
            return (false, state, "Find failed — current delay is not finite.");
        }

        // Only Trusted or Preview estimates can be frozen. An Untrusted current estimate fails
        // even if an older accepted candidate exists.
        if (current.Trust is not (NoiseTfDelayTrust.Trusted or NoiseTfDelayTrust.Preview))
        {
            return (false, state, "Find failed — current signal Untrusted (will not use stale candidate).");
        }

        var next = state with
        {
            FoundEstimate = current,
            FoundSessionId = currentSessionId
        };
        return (true, next, $"Find OK — delay frozen. Not inserted.");
    }

    /// <summary>
    /// Insert needs an eligible found estimate taken in this same session. After ClearFind,
    /// FoundEstimate is null, so the result is false even when currentSessionId is 0, which matches
    /// the cleared FoundSessionId.
    /// </summary>
    public static bool CanInsert(NoiseTfDelayState state, long currentSessionId)
    {
        if (state.FoundEstimate?.IsCandidateEligible != true)
        {
            return false;
        }

        return state.FoundSessionId == currentSessionId;
    }

    /// <summary>
    /// Locks the found delay as InsertedDelayMs and restarts fine state from zero. It also sets
    /// AcceptedCandidate to the found estimate, so the candidate shown matches the locked value.
    /// </summary>
    public static (bool Success, NoiseTfDelayState Next, string Message) TryInsert(
        NoiseTfDelayState state,
        long currentSessionId,
        PhaseCompensationConvention convention)
    {
        if (!CanInsert(state, currentSessionId))
        {
            return (false, state, "Insert failed — Find a Trusted/Preview delay in this session first.");
        }

        // The null-forgiving operator relies on CanInsert having confirmed that FoundEstimate is
        // eligible.
        var found = state.FoundEstimate!;
        var next = state with
        {
            InsertedDelayMs = found.DelayMs,
            FineCorrectionMs = 0,
            IsInserted = true,
            IsRawView = false,
            InsertConvention = convention,
            FineStatus = NoiseTfFineRunStatus.NotRun,
            FineStatusDetail = "Fine not run",
            LastFineResidualBeforeClampMs = null,
            LastFineResidualAfterClampMs = null,
            LastFineValidBinCount = 0,
            AcceptedCandidate = found
        };
        return (true, next, $"Inserted {found.DelayMs:0.######} ms — LOCKED.");
    }

    /// <summary>
    /// Fine work needs an inserted delay, compensation switched on (not Raw view) and a finite
    /// effective inserted delay.
    /// </summary>
    public static bool CanFine(NoiseTfDelayState state)
        => state.IsInserted
           && !state.IsRawView
           && state.EffectiveInsertedDelayMs is { } eff
           && double.IsFinite(eff);

    /// <summary>
    /// Applies an external fine evaluation. The checks run in order: preconditions, locked sign,
    /// converged, rejected, then applied. A failed precondition or a sign mismatch still changes
    /// the state, because it is marked Rejected.
    /// </summary>
    public static (bool Success, NoiseTfDelayState Next, string Message) TryCommitFineEvaluation(
        NoiseTfDelayState state,
        NoiseTfFineDelayEstimator.Evaluation evaluation)
    {
        if (!CanFine(state))
        {
            return (false, MarkFineRejected(state, "Fine failed — Insert delay first."), "Fine failed — Insert delay first.");
        }

        // When no convention was locked, the sign check is skipped.
        if (state.InsertConvention is { } lockedConv && evaluation.LockedSign != lockedConv)
        {
            return (false, MarkFineRejected(state, "Fine rejected: locked sign mismatch."), "Fine rejected: locked sign mismatch.");
        }

        // A converged evaluation leaves FineCorrectionMs as it is. It records the proposed
        // residual, with an after-clamp value of 0.
        if (evaluation.IsConverged)
        {
            var convergedNext = state with
            {
                FineStatus = NoiseTfFineRunStatus.Converged,
                FineStatusDetail = evaluation.Reason,
                LastFineResidualBeforeClampMs = evaluation.ProposedDeltaMs,
                LastFineResidualAfterClampMs = 0,
                LastFineValidBinCount = evaluation.ValidBinCount
            };
            return (true, convergedNext, evaluation.Reason);
        }

        // A rejected evaluation, or one that is simply not accepted, keeps the correction but
        // records the residual. A non-finite proposal is stored as null.
        if (evaluation.IsRejected || !evaluation.IsAccepted)
        {
            var rejected = MarkFineRejected(state, evaluation.Reason) with
            {
                LastFineResidualBeforeClampMs =
                    double.IsFinite(evaluation.ProposedDeltaMs) ? evaluation.ProposedDeltaMs : null,
                LastFineResidualAfterClampMs = 0,
                LastFineValidBinCount = evaluation.ValidBinCount
            };
            return (false, rejected, rejected.FineStatusDetail);
        }

        // The absolute target is turned back into a correction relative to the inserted delay, so
        // that delay must be finite.
        if (state.InsertedDelayMs is not { } insertMs || !double.IsFinite(insertMs))
        {
            return (false, MarkFineRejected(state, "Fine rejected: invalid Inserted delay."), "Fine rejected: invalid Inserted delay.");
        }

        // Replaces the fine correction rather than adding to it. Inserted 10.0 ms with a candidate
        // effective of 10.3 ms gives a correction of 0.3 ms.
        var fineAppliedMs = evaluation.CandidateEffectiveMs - insertMs;
        var applied = state with
        {
            FineCorrectionMs = fineAppliedMs,
            FineStatus = NoiseTfFineRunStatus.Applied,
            FineStatusDetail = evaluation.Reason,
            LastFineResidualBeforeClampMs = evaluation.ProposedDeltaMs,
            LastFineResidualAfterClampMs = evaluation.AppliedDeltaMs,
            LastFineValidBinCount = evaluation.ValidBinCount
        };

        return (true, applied, applied.FineStatusDetail);
    }

    /// <summary>
    /// Applies a measured residual directly. Unlike TryCommitFineEvaluation, it adds
    /// residualDelayMs onto the existing FineCorrectionMs.
    /// </summary>
    public static (bool Success, NoiseTfDelayState Next, string Message) TryApplyFine(
        NoiseTfDelayState state,
        double residualDelayMs,
        int validBinCount = 0,
        double? residualBeforeClampMs = null)
    {
        if (!CanFine(state))
        {
            return (
                false,
                MarkFineRejected(state, "Fine failed — Insert delay first."),
                "Fine failed — Insert delay first.");
        }

        // The unclamped residual, when given, drives the thresholds, while the clamped
        // residualDelayMs is what gets added.
        var proposed = residualBeforeClampMs ?? residualDelayMs;
        // Under 0.002 ms counts as converged, and the correction is not changed.
        if (Math.Abs(proposed) < 0.002)
        {
            var convergedNext = state with
            {
                FineStatus = NoiseTfFineRunStatus.Converged,
                FineStatusDetail = "Fine converged",
                LastFineResidualBeforeClampMs = proposed,
                LastFineResidualAfterClampMs = 0,
                LastFineValidBinCount = validBinCount
            };
            return (true, convergedNext, "Fine converged");
        }

        // Above 5 ms the step is rejected. For example, a proposed -6 ms gives "Fine rejected:
        // correction too large …".
        if (Math.Abs(proposed) > 5)
        {
            var rejected = MarkFineRejected(state, $"correction too large (|{proposed:0.###}| ms > {5.0} ms)");
            return (false, rejected, rejected.FineStatusDetail);
        }

        // Worked example: a correction of 0.1, a residual of 0.05 and a before-clamp value of 0.2
        // give proposed 0.2. That is neither converged nor too large, so the new correction is
        // 0.15.
        var applied = state.FineCorrectionMs + residualDelayMs;
        var next = state with
        {
            FineCorrectionMs = applied,
            FineStatus = NoiseTfFineRunStatus.Applied,
            FineStatusDetail = string.Create(CultureInfo.InvariantCulture, $"Fine applied: {residualDelayMs:+0.######;-0.######;0} ms"),
            LastFineResidualBeforeClampMs = proposed,
            LastFineResidualAfterClampMs = residualDelayMs,
            LastFineValidBinCount = validBinCount
        };
        return (true, next, next.FineStatusDetail);
    }

    /// <summary>
    /// Resetting the delay discards the Find result as well as the insert.
    /// </summary>
    public static NoiseTfDelayState ResetDelay(NoiseTfDelayState state) => ClearFind(state);

    /// <summary>
    /// Puts the "Fine rejected" prefix on the reason, checked case-insensitively and never doubled,
    /// so "too noisy" becomes "Fine rejected: too noisy". A blank reason gives just "Fine
    /// rejected". Residuals are cleared, while the correction and the valid bin count are kept.
    /// </summary>
    public static NoiseTfDelayState MarkFineRejected(NoiseTfDelayState state, string reason)
        => state with
        {
            FineStatus = NoiseTfFineRunStatus.Rejected,
            FineStatusDetail = string.IsNullOrWhiteSpace(reason)
                ? "Fine rejected"
                : reason.StartsWith("Fine rejected", StringComparison.OrdinalIgnoreCase)
                    ? reason
                    : "Fine rejected: " + reason,
            LastFineResidualBeforeClampMs = null,
            LastFineResidualAfterClampMs = null
        };

    /// <summary>
    /// Removes the insert and the fine state but keeps FoundEstimate and FoundSessionId, so Insert
    /// can be repeated in the same session without another Find.
    /// </summary>
    public static NoiseTfDelayState ResetInsert(NoiseTfDelayState state)
        => state with
        {
            IsInserted = false,
            IsRawView = false,
            InsertedDelayMs = null,
            FineCorrectionMs = 0,
            InsertConvention = null,
            FineStatus = NoiseTfFineRunStatus.NotRun,
            FineStatusDetail = string.Empty,
            LastFineResidualBeforeClampMs = null,
            LastFineResidualAfterClampMs = null,
            LastFineValidBinCount = 0
        };

    /// <summary>
    /// Needs an inserted delay, then flips IsRawView. While Raw is on, CanFine is false, so every
    /// fine operation is blocked until it is turned off again.
    /// </summary>
    public static (bool Success, NoiseTfDelayState Next, string Message) ToggleRawView(NoiseTfDelayState state)
    {
        if (!state.IsInserted || state.InsertedDelayMs is null)
        {
            return (false, state, "Raw — Insert delay trước (Raw chỉ tạm tắt bù).");
        }

        var next = state with { IsRawView = !state.IsRawView };
        return (
            true,
            next,
            next.IsRawView
                ? $"Raw ON — phase chưa bù (anchor {next.MeasurementDelayMs:0.##} ms vẫn giữ)."
                : $"Raw OFF — Delay Comp {next.EffectiveDelayMs:0.##} ms.");
    }

    /// <summary>
    /// Manual fine step. Every failure returns the input state unchanged, and residual fields are
    /// not touched.
    /// </summary>
    public static (bool Success, NoiseTfDelayState Next, string Message) TryNudgeFine(
        NoiseTfDelayState state,
        double deltaMs)
    {
        if (!CanFine(state))
        {
            return (false, state, "Fine — cần Delay LOCKED (không Raw).");
        }

        // Rejects non-finite steps and steps so small they would not move the value.
        if (!double.IsFinite(deltaMs) || Math.Abs(deltaMs) < 1e-12)
        {
            return (false, state, "Fine — bước không hợp lệ.");
        }

        const double FineClampMs = 50;
        var next = state.FineCorrectionMs + deltaMs;
        // The limit applies to the resulting total. For example, 49.5 + 1 = 50.5 is refused and
        // the correction stays at 49.5.
        if (next is < -FineClampMs or > FineClampMs)
        {
            return (false, state, "Fine ngoài ±50 ms.");
        }

        var updated = state with
        {
            FineCorrectionMs = next,
            FineStatus = NoiseTfFineRunStatus.Applied,
            FineStatusDetail = $"Fine nudge {deltaMs:+0.00;-0.00;0} ms"
        };
        return (true, updated, $"Fine {updated.FineCorrectionMs:+0.00;-0.00;0.00} ms · Eff {updated.EffectiveDelayMs:0.##} ms");
    }

    /// <summary>
    /// Manual Delay Comp / Inserted: always Delay-Compensated (not Raw), no Find/Fine required.
    /// </summary>
    public static (bool Success, NoiseTfDelayState Next, string Message) TrySetManualDelayMs(
        NoiseTfDelayState state,
        double delayMs,
        PhaseCompensationConvention? convention = null)
    {
        // Non-finite input is refused before the range check.
        if (!double.IsFinite(delayMs))
        {
            return (false, state, "Delay thủ công không hợp lệ.");
        }

        const double MinDelayMs = -50;
        const double MaxDelayMs = 500;
        // The range is inclusive: exactly -50 and 500 are accepted.
        if (delayMs is < MinDelayMs or > MaxDelayMs)
        {
            return (false, state, "Delay thủ công ngoài khoảng (−50…500 ms).");
        }

        // A value that is effectively zero means "no compensation". It removes the insert through
        // ResetInsert instead of inserting 0.
        if (Math.Abs(delayMs) < 1e-9)
        {
            var cleared = ResetInsert(state);
            return (true, cleared, "Delay 0.00 ms — phase Raw (như Smaart).");
        }

        // Convention priority is the argument, then the convention already locked, then
        // AddDelayPhase.
        var conv = convention ?? state.InsertConvention ?? PhaseCompensationConvention.AddDelayPhase;
        // The found estimate and the accepted candidate are left alone, so a manual delay does not
        // change what Find produced.
        var next = state with
        {
            IsInserted = true,
            IsRawView = false,
            InsertedDelayMs = delayMs,
            FineCorrectionMs = 0,
            InsertConvention = conv,
            FineStatus = NoiseTfFineRunStatus.NotRun,
            FineStatusDetail = string.Empty,
            LastFineResidualBeforeClampMs = null,
            LastFineResidualAfterClampMs = null,
            LastFineValidBinCount = 0
        };
        return (true, next, string.Create(CultureInfo.InvariantCulture, $"Delay thủ công {delayMs:0.##} ms — phase Delay-Compensated."));
    }

    /// <summary>
    /// Prefills the manual input with the current effective inserted delay to two decimals, or
    /// "0.00" when nothing finite is inserted.
    /// </summary>
    public static string FormatManualDelayInput(NoiseTfDelayState state)
        => state.IsInserted && state.EffectiveInsertedDelayMs is { } eff && double.IsFinite(eff)
            ? eff.ToString("0.##", CultureInfo.InvariantCulture)
            : "0.00";

    /// <summary>
    /// Does everything ResetInsert does and also drops the found estimate and its session.
    /// CurrentEstimate and AcceptedCandidate survive.
    /// </summary>
    public static NoiseTfDelayState ClearFind(NoiseTfDelayState state)
        => state with
        {
            FoundEstimate = null,
            FoundSessionId = 0,
            IsInserted = false,
            IsRawView = false,
            InsertedDelayMs = null,
            FineCorrectionMs = 0,
            InsertConvention = null,
            FineStatus = NoiseTfFineRunStatus.NotRun,
            FineStatusDetail = string.Empty,
            LastFineResidualBeforeClampMs = null,
            LastFineResidualAfterClampMs = null,
            LastFineValidBinCount = 0
        };

    /// <summary>
    /// Shows "--" when the candidate is missing or not eligible.
    /// </summary>
    public static string FormatCandidateDelay(NoiseTfDelayState state)
    {
        return state.AcceptedCandidate?.IsCandidateEligible == true
            ? string.Create(CultureInfo.InvariantCulture, $"{state.AcceptedCandidate!.DelayMs:0.##} ms")
            : "--";
    }

    /// <summary>
    /// Describes the candidate's trust; a missing candidate reads "Not found".
    /// </summary>
    public static string FormatCandidateTrust(NoiseTfDelayState state)
        => state.AcceptedCandidate?.Trust switch
        {
            NoiseTfDelayTrust.Trusted => "Trusted",
            NoiseTfDelayTrust.Preview => "Preview",
            NoiseTfDelayTrust.Untrusted => "Untrusted",
            _ => "Not found"
        };

    /// <summary>
    /// Shows the current estimate's own reason text, or a waiting message before any estimate
    /// arrives.
    /// </summary>
    public static string FormatCurrentHealth(NoiseTfDelayState state)
        => state.CurrentEstimate?.Reason ?? "Noise TF — waiting for measurement data.";

    public static string FormatCurrentTrust(NoiseTfDelayState state)
        => state.CurrentEstimate?.Trust switch
        {
            NoiseTfDelayTrust.Trusted => "Trusted",
            NoiseTfDelayTrust.Preview => "Preview",
            NoiseTfDelayTrust.Untrusted => "Untrusted",
            _ => "--"
        };

    public static string FormatFoundDelay(NoiseTfDelayState state)
        => state.FoundDelayMs is { } ms
            ? string.Create(CultureInfo.InvariantCulture, $"{ms:0.##} ms")
            : "--";

    /// <summary>
    /// No inserted check here: it always formats AppliedDelayMs as the state computes it.
    /// </summary>
    public static string FormatAppliedDelay(NoiseTfDelayState state)
        => string.Create(CultureInfo.InvariantCulture, $"{state.AppliedDelayMs:0.##} ms");

    public static string FormatInsertedDelay(NoiseTfDelayState state)
        => FormatAppliedDelay(state);

    /// <summary>
    /// Shows only a status word unless fine was applied; "--" means nothing is inserted.
    /// </summary>
    public static string FormatFineCorrection(NoiseTfDelayState state)
        => !state.IsInserted
            ? "--"
            : state.FineStatus switch
            {
                NoiseTfFineRunStatus.NotRun => "not run",
                NoiseTfFineRunStatus.Rejected => "rejected",
                NoiseTfFineRunStatus.Converged => "converged",
                NoiseTfFineRunStatus.Applied => FormatFineAppliedUi(state.FineCorrectionMs),
                _ => "--"
            };

    /// <summary>
    /// A "+" is added only for positive values. A tiny positive value such as 0.001 rounds to "+0
    /// ms".
    /// </summary>
    public static string FormatFineDelayMs(NoiseTfDelayState state)
    {
        var fine = state.FineDelayMs;
        var sign = fine > 0 ? "+" : string.Empty;
        return string.Create(CultureInfo.InvariantCulture, $"{sign}{fine:0.##} ms");
    }

    /// <summary>
    /// A non-blank FineStatusDetail wins over the status switch, which is only a fallback.
    /// </summary>
    public static string FormatFineStatusText(NoiseTfDelayState state)
    {
        if (!state.IsInserted)
        {
            return "Fine not run";
        }

        if (!string.IsNullOrWhiteSpace(state.FineStatusDetail))
        {
            return state.FineStatusDetail;
        }

        return state.FineStatus switch
        {
            NoiseTfFineRunStatus.NotRun => "Fine not run",
            NoiseTfFineRunStatus.Rejected => "Fine rejected",
            NoiseTfFineRunStatus.Converged => "Fine converged: residual below threshold",
            NoiseTfFineRunStatus.Applied => FormatFineAppliedUi(state.FineCorrectionMs),
            _ => "Fine not run"
        };
    }

    /// <summary>
    /// Six decimals, so sub-microsecond corrections from the fine paths stay visible.
    /// </summary>
    private static string FormatFineAppliedUi(double fineMs)
    {
        var sign = fineMs > 0 ? "+" : string.Empty;
        return string.Create(CultureInfo.InvariantCulture, $"Fine applied: {sign}{fineMs:0.######} ms");
    }

    /// <summary>
    /// The UI form needs an insert; otherwise it shows "0.00 ms", matching FormatManualDelayInput.
    /// </summary>
    public static string FormatEffectiveDelay(NoiseTfDelayState state)
        => state.IsInserted && state.EffectiveInsertedDelayMs is { } eff
            ? NoiseTfPhasePrecision.FormatDelayMsUi(eff)
            : "0.00 ms";

    /// <summary>
    /// The diagnostic form ignores IsInserted and shows any effective inserted value.
    /// </summary>
    public static string FormatEffectiveDelayDiagnostic(NoiseTfDelayState state)
        => state.EffectiveInsertedDelayMs is { } eff
            ? NoiseTfPhasePrecision.FormatDelayMsDiagnostic(eff)
            : "--";

    public static string FormatCandidateDelayDiagnostic(NoiseTfDelayState state)
        => state.AcceptedCandidate is { HasFiniteDelay: true } accepted
            ? NoiseTfPhasePrecision.FormatDelayMsDiagnostic(accepted.DelayMs)
            : "--";

    public static string FormatFoundDelayDiagnostic(NoiseTfDelayState state)
        => state.FoundEstimate is { HasFiniteDelay: true } found
            ? NoiseTfPhasePrecision.FormatDelayMsDiagnostic(found.DelayMs)
            : "--";

    public static string FormatInsertedDelayDiagnostic(NoiseTfDelayState state)
        => state.IsInserted && state.InsertedDelayMs is { } ins && double.IsFinite(ins)
            ? NoiseTfPhasePrecision.FormatDelayMsDiagnostic(ins)
            : "--";

    /// <summary>
    /// Converged and Applied both show the numeric correction; NotRun and Rejected show words.
    /// </summary>
    public static string FormatFineCorrectionDiagnostic(NoiseTfDelayState state)
        => !state.IsInserted
            ? "--"
            : state.FineStatus is NoiseTfFineRunStatus.NotRun or NoiseTfFineRunStatus.Rejected
                ? state.FineStatus == NoiseTfFineRunStatus.NotRun ? "not run" : "rejected"
                : NoiseTfPhasePrecision.FormatDelayMsDiagnostic(state.FineCorrectionMs);

    public static string FormatCurrentEstimateDelayDiagnostic(NoiseTfDelayState state)
        => state.CurrentEstimate is { HasFiniteDelay: true } est
            ? NoiseTfPhasePrecision.FormatDelayMsDiagnostic(est.DelayMs)
            : "--";

    /// <summary>
    /// The chart label follows the current estimate's trust, not the candidate's.
    /// </summary>
    public static string FormatChartTrustLabel(NoiseTfDelayState state)
        => state.CurrentEstimate?.Trust switch
        {
            NoiseTfDelayTrust.Trusted => "Noise TF · Delay trusted",
            NoiseTfDelayTrust.Preview => "Noise TF · Preview",
            NoiseTfDelayTrust.Untrusted => "Noise TF · Untrusted",
            _ => "Noise TF · --"
        };

    /// <summary>
    /// Picks a banner by priority: inserted delay, then an unfrozen Find result, then waiting, then
    /// the current reason alone, then the candidate combined with the current trust.
    /// </summary>
    public static string FormatStatusBanner(NoiseTfDelayState state)
    {
        var current = state.CurrentEstimate;
        var candidate = state.AcceptedCandidate;

        if (state.IsInserted && state.EffectiveInsertedDelayMs is { } effNow)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"Noise TF — phase Delay Comp {effNow:0.##} ms · candidate {FormatCandidateDelay(state)}.");
        }

        if (state.FoundEstimate is { } found && found.HasFiniteDelay)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"Noise TF — Found {found.DelayMs:0.##} ms (not inserted) · candidate {FormatCandidateDelay(state)}.");
        }

        if (current is null && candidate is null)
        {
            return "Noise TF — waiting for measurement data.";
        }

        // Reaching this point means both were not null, so current is set here.
        if (candidate is null)
        {
            return "Noise TF — " + current!.Reason;
        }

        // The candidate's delay is formatted here whether or not it is eligible.
        var candidateMs = candidate.DelayMs.ToString("0.##", CultureInfo.InvariantCulture);
        if (current is null)
        {
            return $"Delay candidate {candidateMs} ms — {FormatCandidateTrust(state)}.";
        }

        return current.Trust switch
        {
            NoiseTfDelayTrust.Trusted => $"Delay candidate {candidateMs} ms — Trusted.",
            NoiseTfDelayTrust.Preview => $"Delay candidate {candidateMs} ms — current estimate Preview.",
            NoiseTfDelayTrust.Untrusted => $"Delay candidate {candidateMs} ms retained — current signal Untrusted.",
            _ => $"Delay candidate {candidateMs} ms — {FormatCandidateTrust(state)}."
        };
    }

    /// <summary>
    /// Alias of FormatCandidateDelay.
    /// </summary>
    public static string FormatCandidateDelayText(NoiseTfDelayState state) => FormatCandidateDelay(state);

    public static string FormatTrustLabel(NoiseTfDelayState state) => FormatCandidateTrust(state);

    public static string FormatCurrentHealthText(NoiseTfDelayState state) => FormatCurrentHealth(state);
}
