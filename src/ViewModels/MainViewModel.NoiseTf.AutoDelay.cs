/*
 * Runs a one-click pipeline that takes the Noise TF delay through validation, Find, Insert, Fine
 * and a residual re-check, recording each stage as a StepResult. AutoNoiseTfDelay drives the
 * sequence by calling the existing Find and Insert actions, then ApplyNoiseTfFineOnce, optionally
 * TryAutoPhaseRefineFromOversizeFine followed by a second Fine pass, and finally
 * TryRecheckNoiseTfFine. Every stage reads and republishes the shared NoiseTfDelayState record,
 * and the Fine stages check the last rendered display frame against the current session id. Early
 * failures end in FailAuto, while every other exit goes through CompleteAutoWithLockedResult,
 * which latches the locked result and publishes the summary.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Delay;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Enablement comes from CanAutoNoiseTfDelay. The pipeline runs synchronously, so each stage
    /// reads the state that the previous stage published.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoNoiseTfDelay))]
#pragma warning disable CS0618
    private void AutoNoiseTfDelay()
    {
        // Re-entry guard. The flag is set before any state is published and is cleared only in the
        // finally block, so a second invocation during a run returns without touching state.
        if (_noiseTfAutoRunning)
        {
            return;
        }

        _noiseTfAutoRunning = true;
        // Refreshes the latched AUTO availability so it reflects the running flag before any work
        // starts.
        RefreshLatchedCanAutoNoiseTf();
        // Steps accumulate in execution order and are handed to FailAuto or the completion
        // builder. A run can add more than six entries, for example the extra Insert entry from
        // phase-refine, and the list then grows.
        var steps = new List<NoiseTfAutoPipelinePolicy.StepResult>(6);
        try
        {
            ZenveTecDiag.Log("[NoiseTfAuto] one-click started");
            // Clears any previous summary first so a failed run does not leave an older result on
            // screen.
            PublishNoiseTfAutoComplete(NoiseTfAutoPipelinePolicy.Empty);

            if (IsOfflineMeasurementSession)
            {
                FailAuto("Offline — AUTO chỉ chạy khi đo live.", steps, StepFail(NoiseTfAutoPipelinePolicy.StepKind.Validate, "offline"));
                return;
            }

            if (!IsNoiseTfOperatorMode())
            {
                FailAuto("Chưa ở chế độ Noise TF.", steps, StepFail(NoiseTfAutoPipelinePolicy.StepKind.Validate, "not Noise TF"));
                return;
            }

            // A delay that is inserted but shown in raw view is reset first. If the raw view is
            // still active after the reset, the run stops. Otherwise the IsInserted check below
            // decides whether Find and Insert are needed.
            if (NoiseTfDelayState.IsInserted && NoiseTfDelayState.IsRawView)
            {
                ResetNoiseTfInsertedDelay();
                if (NoiseTfDelayState.IsRawView)
                {
                    FailAuto("Không tắt được Raw view.", steps, StepFail(NoiseTfAutoPipelinePolicy.StepKind.Validate, "Raw stuck"));
                    return;
                }
            }

            steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                NoiseTfAutoPipelinePolicy.StepKind.Validate,
                NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                "routing + mode OK"));

            // Find and Insert run only when nothing is inserted yet. An already inserted delay is
            // kept, and both stages are recorded as skipped.
            if (!NoiseTfDelayState.IsInserted)
            {
                // If the state is not insertable for the current session id, a fresh Find is
                // required. When it is insertable, the existing found estimate is reused and Find
                // is recorded as skipped.
                if (!NoiseTfDelayStatePolicy.CanInsert(NoiseTfDelayState, Interlocked.Read(ref _noiseTfSessionId)))
                {
                    // Copies a held eligible candidate into the state so that Find has an estimate
                    // to work from even when the live estimate is not eligible at this moment.
                    PromoteHeldCandidateForAutoFind();
                    // The run fails here only when neither the Find command's gate nor the
                    // stability tracker's held candidate offers an eligible estimate.
                    if (!CanFindNoiseTfDelay && _noiseTfCandidateStability.HeldEligible is not { IsCandidateEligible: true })
                    {
                        FailAuto("Chưa có candidate Find được — chờ peak IR / thử Robust (30–150 Hz).", steps,
                            StepFail(NoiseTfAutoPipelinePolicy.StepKind.Find, "no eligible estimate"));
                        return;
                    }

                    FindNoiseTfDelay();
                    // Find reports success only through FoundEstimate, so that estimate's
                    // eligibility is checked after the call.
                    if (NoiseTfDelayState.FoundEstimate is not { IsCandidateEligible: true })
                    {
                        FailAuto("Find thất bại — không có peak đủ mạnh sau multi-candidate (không chỉ vì SQ).", steps,
                            StepFail(NoiseTfAutoPipelinePolicy.StepKind.Find, "Find failed"));
                        return;
                    }

                    steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                        NoiseTfAutoPipelinePolicy.StepKind.Find,
                        NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                        string.Create(CultureInfo.InvariantCulture, $"Found {NoiseTfDelayState.FoundDelayMs:0.##} ms")));
                }
                else
                {
                    steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                        NoiseTfAutoPipelinePolicy.StepKind.Find,
                        NoiseTfAutoPipelinePolicy.StepOutcome.Skipped,
                        "Found sẵn — bỏ qua"));
                }

                // The insert gate is checked again because Find can finish without producing a
                // state that may be inserted.
                if (!CanInsertNoiseTfDelay)
                {
                    FailAuto("Insert bị chặn — Find lại trong phiên đo hiện tại.", steps,
                        StepFail(NoiseTfAutoPipelinePolicy.StepKind.Insert, "CanInsert=false"));
                    return;
                }

                InsertNoiseTfDelay();
                // Insert success is judged by IsInserted on the republished state.
                if (!NoiseTfDelayState.IsInserted)
                {
                    FailAuto("Insert thất bại.", steps,
                        StepFail(NoiseTfAutoPipelinePolicy.StepKind.Insert, "not locked"));
                    return;
                }

                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Insert,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                    string.Create(CultureInfo.InvariantCulture, $"Locked {NoiseTfDelayState.InsertedDelayMs:0.##} ms")));
            }
            else
            {
                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Find,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Skipped,
                    "đã Insert"));
                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Insert,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Skipped,
                    "đã LOCKED"));
            }

            // Fine evaluation needs the insert convention. Without it the run fails at the Fine
            // stage instead of completing with the locked delay.
            if (NoiseTfDelayState.InsertConvention is not { } autoConvention)
            {
                FailAuto("Thiếu InsertConvention — Insert lại.", steps,
                    StepFail(NoiseTfAutoPipelinePolicy.StepKind.Fine, "no convention"));
                return;
            }

            // If Fine is not available, the run still completes with the locked delay. The
            // residual is reported as NaN, and because the result is not flagged as rejected the
            // locked fine delta is reported.
            if (!CanFineNoiseTfDelay)
            {
                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Fine,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Skipped,
                    "Fine chưa sẵn sàng — giữ Delay đã khóa"));

                CompleteAutoWithLockedResult(steps, residualDeg: double.NaN,
                    fineRejectedAsComplete: false,
                    statusDetail: "Delay đã khóa — Fine chưa sẵn sàng (giữ kết quả).");
                return;
            }

            // First Fine pass. A null result means the attempt was abandoned before commit (stale
            // frame, mismatched bins or a generation change), and failReason says which.
            var fine = ApplyNoiseTfFineOnce(out var fineApplyFailReason);
            if (fine == null)
            {
                // Falls back to a generic text when no reason was given. Completing as rejected
                // makes the summary report a fine delta of zero.
                steps.Add(StepFail(NoiseTfAutoPipelinePolicy.StepKind.Fine,
                    string.IsNullOrWhiteSpace(fineApplyFailReason) ? "Fine thất bại" : fineApplyFailReason!));
                CompleteAutoWithLockedResult(steps, residualDeg: double.NaN,
                    fineRejectedAsComplete: true,
                    statusDetail: "Delay đã khóa — Fine không cải thiện");
                return;
            }

            // Rejection is read from the published Fine status rather than from the evaluation,
            // because the commit policy decides the final status.
            var fineRejectedAsComplete =
                NoiseTfDelayState.FineStatus is NoiseTfFineRunStatus.Rejected or NoiseTfFineRunStatus.Unavailable;
            // Phase-refine is attempted at most once per run. It applies only when the evaluation
            // itself is rejected but the state has not been marked Rejected or Unavailable.
            if (!fineRejectedAsComplete && fine.IsRejected &&
                TryAutoPhaseRefineFromOversizeFine(fine, out var phaseRefine))
            {
                // Recorded as an Insert step because phase-refine moves the inserted delay rather
                // than applying a Fine correction.
                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Insert,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                    phaseRefine));
                // Second Fine pass, run from the delay that phase-refine set.
                fine = ApplyNoiseTfFineOnce(out fineApplyFailReason);
                if (fine == null)
                {
                    steps.Add(StepFail(NoiseTfAutoPipelinePolicy.StepKind.Fine,
                        string.IsNullOrWhiteSpace(fineApplyFailReason) ? "Fine thất bại sau phase-refine" : fineApplyFailReason!));
                    CompleteAutoWithLockedResult(steps, residualDeg: double.NaN,
                        fineRejectedAsComplete: true,
                        statusDetail: "Delay đã khóa — Fine không cải thiện");
                    return;
                }

                fineRejectedAsComplete =
                    NoiseTfDelayState.FineStatus is NoiseTfFineRunStatus.Rejected or NoiseTfFineRunStatus.Unavailable;
            }

            // A rejected or unavailable Fine still completes the run with the locked delay. The
            // step text uses the state's detail when it is non-empty.
            if (fineRejectedAsComplete)
            {
                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Fine,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Skipped,
                    NoiseTfDelayState.FineStatusDetail is { Length: > 0 } detail
                        ? detail
                        : "Fine rejected — residual không cải thiện"));
                CompleteAutoWithLockedResult(steps, residualDeg: fine.CircularResidualAfter,
                    fineRejectedAsComplete: true,
                    statusDetail: "Delay đã khóa — Fine không cải thiện");
                return;
            }

            // The step text is either Converged or the signed correction, e.g. 0.4 gives "+0.40",
            // -1.2 gives "-1.20" and zero gives "0".
            steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                NoiseTfAutoPipelinePolicy.StepKind.Fine,
                NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                NoiseTfDelayState.FineStatus == NoiseTfFineRunStatus.Converged
                    ? "Converged"
                    : string.Create(CultureInfo.InvariantCulture, $"Fine {NoiseTfDelayState.FineCorrectionMs:+0.00;-0.00;0} ms")));

            var residual = fine.CircularResidualAfter;
            // A re-check runs only when the residual is finite and the Fine status is Applied. A
            // converged or otherwise committed result keeps the residual from the first
            // evaluation.
            if (double.IsFinite(residual) && NoiseTfDelayState.FineStatus == NoiseTfFineRunStatus.Applied)
            {
                if (TryRecheckNoiseTfFine(out var recheck, out var recheckFail))
                {
                    // The re-check runs a fresh evaluation against the current frame, so the
                    // reported residual replaces the one from the Fine pass.
                    residual = recheck!.CircularResidualAfter;
                    // The policy decides readiness from the Fine status and the residual, using
                    // the limit of 25 passed here. Failing that test keeps the locked delay and
                    // still completes the run.
                    if (!NoiseTfAutoPipelinePolicy.IsRecheckReady(
                            NoiseTfDelayState.FineStatus, residual, 25d))
                    {
                        steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                            NoiseTfAutoPipelinePolicy.StepKind.Recheck,
                            NoiseTfAutoPipelinePolicy.StepOutcome.Skipped,
                            recheckFail ?? "residual cao — giữ Delay đã khóa"));
                        CompleteAutoWithLockedResult(steps, residualDeg: residual,
                            fineRejectedAsComplete: false,
                            statusDetail: "Delay đã khóa — re-check residual cao (giữ kết quả).");
                        return;
                    }

                    steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                        NoiseTfAutoPipelinePolicy.StepKind.Recheck,
                        NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                        NoiseTfAutoPipelinePolicy.FormatResidualDeg(residual)));
                }
                else
                {
                    // If the re-check cannot run, the run still completes, using the residual from
                    // the Fine pass.
                    steps.Add(StepFail(NoiseTfAutoPipelinePolicy.StepKind.Recheck,
                        recheckFail ?? "Re-check fail"));
                    CompleteAutoWithLockedResult(steps, residualDeg: residual,
                        fineRejectedAsComplete: false,
                        statusDetail: "Delay đã khóa — re-check residual cao (giữ kết quả).");
                    return;
                }
            }
            else if (NoiseTfDelayState.FineStatus == NoiseTfFineRunStatus.Converged)
            {
                residual = fine.CircularResidualAfter;
                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Recheck,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                    "đã phẳng"));
            }
            else
            {
                residual = fine.CircularResidualAfter;
                steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
                    NoiseTfAutoPipelinePolicy.StepKind.Recheck,
                    NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
                    NoiseTfAutoPipelinePolicy.FormatResidualDeg(residual)));
            }

            CompleteAutoWithLockedResult(steps, residualDeg: residual,
                fineRejectedAsComplete: false,
                statusDetail: "Find → Insert → Fine hoàn tất.");
        }
        finally
        {
            // Cleared even after an exception or an early return, then the AUTO gate and the three
            // manual commands are re-evaluated because their availability depends on the running
            // flag and on the updated state.
            _noiseTfAutoRunning = false;
            RefreshLatchedCanAutoNoiseTf();
            FindNoiseTfDelayCommand.NotifyCanExecuteChanged();
            InsertNoiseTfDelayCommand.NotifyCanExecuteChanged();
            FineNoiseTfDelayCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Leaves the state unchanged when the current estimate is already eligible. Otherwise it takes
    /// the stability tracker's held candidate, falling back to the accepted candidate, and requires
    /// it to be eligible with a finite delay.
    /// </summary>
    private void PromoteHeldCandidateForAutoFind()
    {
        if (NoiseTfDelayState.CurrentEstimate is { IsCandidateEligible: true })
        {
            return;
        }

        var held = _noiseTfCandidateStability.HeldEligible ?? NoiseTfDelayState.AcceptedCandidate;
        if (held is not { IsCandidateEligible: true, HasFiniteDelay: true })
        {
            return;
        }

        // FoundEstimate is left untouched: it stands for the active Find result only.

        PublishNoiseTfDelayState(NoiseTfDelayState with
        {
            CurrentEstimate = held,
            AcceptedCandidate = held
        });
    }
#pragma warning restore CS0618

    /// <summary>
    /// Adds the Done step, latches the locked result and builds the summary from it, then publishes
    /// the summary, sets the status line and writes a log entry.
    /// </summary>
    private void CompleteAutoWithLockedResult(
        List<NoiseTfAutoPipelinePolicy.StepResult> steps,
        double residualDeg,
        bool fineRejectedAsComplete,
        string statusDetail)
    {
        steps.Add(new NoiseTfAutoPipelinePolicy.StepResult(
            NoiseTfAutoPipelinePolicy.StepKind.Done,
            NoiseTfAutoPipelinePolicy.StepOutcome.Ok,
            "AUTO COMPLETE"));

        LatchNoiseTfLockedAutoResult(fineRejectedAsComplete);
        // The null-forgiving operator relies on LatchNoiseTfLockedAutoResult having set this
        // field.
        var locked = _noiseTfLockedAutoResult!;
        // Delay and confidence come from the latched result. The fine delta is forced to 0 when
        // Fine was rejected, so a stored fine value is not reported as applied.
        var complete = NoiseTfAutoPipelinePolicy.BuildComplete(
            ok: true,
            delayMs: locked.EffectiveDelayMs,
            fineDeltaMs: fineRejectedAsComplete ? 0d : locked.FineDelayMs,
            residualDeg: residualDeg,
            confidencePercent: locked.LockedConfidencePercent,
            statusDetail: statusDetail,
            steps: steps);

        PublishNoiseTfAutoComplete(complete);
        StatusMessage =
            $"AUTO COMPLETE · Delay {complete.DelayText} · Fine {complete.FineText} · Residual {complete.ResidualText} · {complete.ConfidenceText}";
        ZenveTecDiag.Log(
            $"[NoiseTfAuto] done delay={complete.DelayText} fine={complete.FineText} fineRejected={fineRejectedAsComplete}");
    }

    /// <summary>
    /// Evaluates Fine once against the last rendered frame and commits the result through the state
    /// policy. It returns null for a stale frame, mismatched bin arrays or a generation change,
    /// each time marking Fine rejected and setting the status. Otherwise it returns the evaluation,
    /// even if rejected, and failReason stays empty unless the commit was rejected.
    /// </summary>
    private NoiseTfFineDelayEstimator.Evaluation? ApplyNoiseTfFineOnce(out string failReason)
    {
        failReason = "";
        var sessionId = Interlocked.Read(ref _noiseTfSessionId);
        // Requires Fine to be allowed, a convention and an inserted delay to be present, and a
        // rendered frame from the current session id. A frame from an earlier session counts as
        // stale.
        if (!NoiseTfDelayStatePolicy.CanFine(NoiseTfDelayState) ||
            NoiseTfDelayState.InsertConvention is not { } convention ||
            NoiseTfDelayState.InsertedDelayMs is not { } eff ||
            _noiseTfLastRenderedDisplayFrame is not { } frame ||
            frame.SessionId != sessionId)
        {
            failReason = "stale frame";
            var staleState = NoiseTfDelayStatePolicy.MarkFineRejected(NoiseTfDelayState, failReason);
            PublishNoiseTfDelayState(staleState);
            StatusMessage = staleState.FineStatusDetail;
            return null;
        }

        var measurement = frame.Measurement;
        // The phase and coherence arrays must match the frequency array bin for bin, and an empty
        // spectrum is refused.
        if (measurement.FrequenciesHz.Length == 0 ||
            measurement.RawPhaseDegrees.Length != measurement.FrequenciesHz.Length ||
            measurement.Coherence.Length != measurement.FrequenciesHz.Length)
        {
            failReason = "insufficient coherent bins";
            var staleState = NoiseTfDelayStatePolicy.MarkFineRejected(NoiseTfDelayState, failReason);
            PublishNoiseTfDelayState(staleState);
            StatusMessage = staleState.FineStatusDetail;
            return null;
        }

        // The analysis band is resolved per frame. Bins with coherence below 0.45 are passed with
        // that threshold, and the found and accepted delays are supplied as reference candidates.
        var band = ResolveNoiseTfInsertFineAnalysisBand(frame);
        var eval = NoiseTfFineDelayEstimator.Evaluate(
            measurement.FrequenciesHz,
            measurement.RawPhaseDegrees,
            measurement.Coherence,
            eff,
            NoiseTfDelayState.FineCorrectionMs,
            convention,
            bandLowHz: band.LowHz,
            bandHighHz: band.HighHz,
            minBinCoherence: 0.45,
            foundDelayMs: NoiseTfDelayState.FoundEstimate?.DelayMs,
            candidateDelayMs: NoiseTfDelayState.AcceptedCandidate?.DelayMs);

        // If a different frame with another generation was rendered during the evaluation, the
        // result is discarded, e.g. evaluated generation 7 while generation 8 is now shown. An
        // evaluated generation of 0 never triggers this.
        if (!ReferenceEquals(_noiseTfLastRenderedDisplayFrame, frame) &&
            _noiseTfLastRenderedDisplayFrame is { Measurement.GenerationId: var laterGen } &&
            laterGen != measurement.GenerationId &&
            measurement.GenerationId != 0L)
        {
            failReason = "Fine rejected: measurement generation changed";
            var staleState = NoiseTfDelayStatePolicy.MarkFineRejected(NoiseTfDelayState, failReason);
            PublishNoiseTfDelayState(staleState);
            StatusMessage = staleState.FineStatusDetail;
            return null;
        }

        // The policy decides whether to commit. The insert convention used for the evaluation is
        // put back if the returned state carries a different one.
        var (committed, next, message) = NoiseTfDelayStatePolicy.TryCommitFineEvaluation(NoiseTfDelayState, eval);
        if (next.InsertConvention != convention)
        {
            next = next with { InsertConvention = convention };
        }

        PublishNoiseTfDelayState(next);
        StatusMessage = message;

        // The display is redrawn only when a correction was actually committed and applied.
        if (committed &&
            next.FineStatus == NoiseTfFineRunStatus.Applied)
        {
            PublishNoiseTfDisplayRefresh(false);
        }

        // A rejected commit passes its detail back as failReason but still returns the evaluation,
        // so the caller goes on to inspect IsRejected and the Fine status.
        if (!committed && next.FineStatus == NoiseTfFineRunStatus.Rejected)
        {
            failReason = next.FineStatusDetail;
            return eval;
        }

        return eval;
    }

    /// <summary>
    /// AUTO-only: moves the inserted Delay to the Fine candidate when Fine proposes a delta that is too large.
    /// </summary>
    private bool TryAutoPhaseRefineFromOversizeFine(
        NoiseTfFineDelayEstimator.Evaluation rejected,
        out string detail)
    {
        detail = "";
        // Acts only on a rejected evaluation with a finite proposed delta larger than 5 ms in
        // magnitude whose reason text contains "too large", compared case-insensitively.
        if (!rejected.IsRejected ||
            !double.IsFinite(rejected.ProposedDeltaMs) ||
            Math.Abs(rejected.ProposedDeltaMs) <= 5d)
        {
            return false;
        }

        if (!rejected.Reason.Contains("too large", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var candidateMs = rejected.CandidateEffectiveMs;
        // Without a finite candidate from the estimator, the candidate is the current effective
        // delay plus the proposed delta, e.g. 12 ms plus 8 ms gives 20 ms.
        if (!double.IsFinite(candidateMs))
        {
            if (NoiseTfDelayState.EffectiveInsertedDelayMs is not { } current ||
                !double.IsFinite(current))
            {
                return false;
            }

            candidateMs = current + rejected.ProposedDeltaMs;
        }

        // Rejects candidates larger than 40 ms in magnitude, e.g. 20 passes while 45 and -41 fail.
        if (Math.Abs(candidateMs) > 40d ||
            candidateMs < -50d ||
            candidateMs > 500d)
        {
            return false;
        }

        var fromMs = NoiseTfDelayState.EffectiveInsertedDelayMs is { } oldMs ? oldMs : double.NaN;
        // The convention is resolved for the new delay, and the manual-set policy may still refuse
        // it, in which case nothing is published.
        var convention = ResolveNoiseTfInsertConvention(candidateMs);
        var (ok, next, message) = NoiseTfDelayStatePolicy.TrySetManualDelayMs(
            NoiseTfDelayState,
            candidateMs,
            convention);
        if (!ok)
        {
            return false;
        }

        PublishNoiseTfDelayState(next);
        PublishNoiseTfDisplayRefresh(false);
        // Detail text shows the old and new delay and the proposed delta, formatted with the
        // invariant culture. The old value prints as NaN when no delay was inserted.
        detail =
            $"phase-refine {fromMs.ToString("0.##", CultureInfo.InvariantCulture)}→{candidateMs.ToString("0.##", CultureInfo.InvariantCulture)} ms " +
            $"(Fine residual {rejected.ProposedDeltaMs.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)})";
        ZenveTecDiag.Log($"[NoiseTfAuto] {detail} · {message}");
        return true;
    }

    /// <summary>
    /// Repeats the Fine evaluation under the same session and bin checks but without the CanFine
    /// gate. It neither commits nor publishes state, so calling it leaves NoiseTfDelayState
    /// unchanged.
    /// </summary>
    private bool TryRecheckNoiseTfFine(
        out NoiseTfFineDelayEstimator.Evaluation? evaluation,
        out string? failReason)
    {
        evaluation = null;
        failReason = null;
        var sessionId = Interlocked.Read(ref _noiseTfSessionId);
        // A missing convention, a missing inserted delay or a frame from another session makes the
        // re-check fail with a reason instead of evaluating.
        if (NoiseTfDelayState.InsertConvention is not { } convention ||
            NoiseTfDelayState.InsertedDelayMs is not { } eff ||
            _noiseTfLastRenderedDisplayFrame is not { } frame ||
            frame.SessionId != sessionId)
        {
            failReason = "stale frame on re-check";
            return false;
        }

        var measurement = frame.Measurement;
        if (measurement.FrequenciesHz.Length == 0 ||
            measurement.RawPhaseDegrees.Length != measurement.FrequenciesHz.Length ||
            measurement.Coherence.Length != measurement.FrequenciesHz.Length)
        {
            failReason = "insufficient bins on re-check";
            return false;
        }

        var band = ResolveNoiseTfInsertFineAnalysisBand(frame);
        // Uses the same band, coherence threshold and reference delays as ApplyNoiseTfFineOnce, so
        // the two residuals are comparable.
        evaluation = NoiseTfFineDelayEstimator.Evaluate(
            measurement.FrequenciesHz,
            measurement.RawPhaseDegrees,
            measurement.Coherence,
            eff,
            NoiseTfDelayState.FineCorrectionMs,
            convention,
            bandLowHz: band.LowHz,
            bandHighHz: band.HighHz,
            minBinCoherence: 0.45,
            foundDelayMs: NoiseTfDelayState.FoundEstimate?.DelayMs,
            candidateDelayMs: NoiseTfDelayState.AcceptedCandidate?.DelayMs);

        return true;
    }
}
