/*
 * Drives a five-step Auto EQ measurement wizard over a mutable session whose per-step records and
 * snapshot store every method shares. The first two steps are 1.5 m captures of Speaker A and
 * Speaker B, and the last three are far-field seats. Rebuild derives display state from those
 * records and the current prerequisites, locking each step until the one before it is complete.
 * TryBeginMeasure consults Rebuild before it marks a step as measuring. The Complete, Accept and
 * Retake methods write results back into records and store, while the change handlers and plan
 * methods mark results or the stored Auto EQ plan stale for the next Rebuild.
 */
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis.AutoEq;

namespace MineLix.Services.Ui;

/// <summary>
/// Holds no instance state, so every method works only on the session passed in.
/// </summary>
public sealed class AutoEqWizardStateMachine
{
    /// <summary>
    /// Catalog order is the wizard order, and each entry's position must equal its step's numeric
    /// value, because methods index this array, session.Steps and the rebuilt Steps by (int)step.
    /// </summary>
    private static readonly (AutoEqWizardStep Step, string DisplayName, string Instruction)[] StepCatalog =
    [
        (AutoEqWizardStep.SpeakerA_1p5m, "Speaker A 1.5m", "Mic at 1.5 m from Speaker A — average pink noise RTA."),
        (AutoEqWizardStep.SpeakerB_1p5m, "Speaker B 1.5m", "Mic at 1.5 m from Speaker B — average pink noise RTA."),
        (AutoEqWizardStep.Center, "Center far", "Far-field center seat — average pink noise RTA."),
        (AutoEqWizardStep.Left, "Left far", "Far-field left seat — average pink noise RTA."),
        (AutoEqWizardStep.Right, "Right far", "Far-field right seat — average pink noise RTA."),
    ];

    /// <summary>
    /// Catalog positions of Center, Left and Right; OnFirChanged resets only these indices, so they
    /// must follow the catalog if it is reordered.
    /// </summary>
    private static readonly int[] FarFieldStepIndices = [2, 3, 4];
    public static AutoEqWizardMutableSession CreateSession()
        => new();

    public AutoEqWizardSessionState Rebuild(
        AutoEqWizardMutableSession session,
        AutoEqWizardPrerequisites prerequisites)
    {
        var steps = new AutoEqMeasurementStepState[StepCatalog.Length];
        for (var i = 0; i < StepCatalog.Length; i++)
        {
            // ResolveStep can write to the session: a step left in Measuring while no capture is
            // active is reset to Ready here, so Rebuild is not a read-only query.
            steps[i] = ResolveStep(session, prerequisites, i);
        }

        // Complete for the wizard means Pass or an accepted Warning; a Fail never counts.
        var allComplete = steps.All(s => s.IsCompleteForWizard);
        var allSnapshotsReady = HasAllValidSnapshots(session);
        // Readiness needs every step complete, every snapshot stored, prerequisites met, no failed
        // 1.5 m step and no unaccepted severe Speaker B mismatch; any one false leaves AutoEqReady
        // false.
        var allStepsReady = allComplete
            && allSnapshotsReady
            && AutoEqWizardPrerequisiteHelper.AreMeasurementPrerequisitesMet(prerequisites)
            && !HasBlockingNearFieldFailure(session)
            && !HasUnacceptedHeavySpeakerMismatch(session);

        var fingerprint = session.SnapshotStore.BuildSessionFingerprint(prerequisites.SessionFingerprintInputs);
        // Official eligibility and its block reason use only the calibration and FIR inputs and
        // are independent of step progress.
        var officialEligible = AutoEqOfficialEligibilityGate.IsOfficialEligible(
            prerequisites.MicCalibrationReady,
            prerequisites.MicCalibrationBypassAccepted,
            prerequisites.FirVerified,
            prerequisites.FirBypassAcceptedForAutoEq);
        var officialBlock = AutoEqOfficialEligibilityGate.ResolveBlockReason(
            prerequisites.MicCalibrationReady,
            prerequisites.MicCalibrationBypassAccepted,
            prerequisites.FirVerified,
            prerequisites.FirBypassAcceptedForAutoEq);

        AutoEqWizardStep? current = null;
        int? nextStepNumber = null;
        // The first step not complete becomes current and is numbered from 1; e.g. with steps 1
        // and 2 passed and Center failed, CurrentStep is Center and NextIncompleteStepNumber is 3.
        // With all five complete both stay null.
        for (var i = 0; i < steps.Length; i++)
        {
            if (!steps[i].IsCompleteForWizard)
            {
                current = StepCatalog[i].Step;
                nextStepNumber = i + 1;
                break;
            }
        }

        // The ready block reason is filled only when not ready and can still be null, e.g. when
        // only prerequisites are unmet; the footer label gets a throwaway state carrying just
        // steps, current step, next number and readiness.
        var state = new AutoEqWizardSessionState
        {
            TargetCurveReady = prerequisites.TargetCurveReady,
            PinkNoiseSourceReady = prerequisites.PinkNoiseSourceReady,
            PinkNoiseSourceStatus = prerequisites.PinkNoiseSourceStatus,
            PinkNoiseDetected = prerequisites.PinkNoiseDetected,
            MicDeviceReady = prerequisites.MicDeviceReady,
            MicDeviceStatus = prerequisites.MicDeviceStatus,
            MicLevelDuringMeasurement = prerequisites.MicLevelDuringMeasurement,
            MicCalibrationReady = prerequisites.MicCalibrationReady,
            MicCalibrationBypassAccepted = prerequisites.MicCalibrationBypassAccepted,
            MicCalibrationStatus = prerequisites.MicCalibrationStatus,
            FirVerifiedOrBypassed = prerequisites.FirVerifiedOrBypassed,
            FirStatus = prerequisites.FirStatus,
            IsOfficialAutoEqEligible = officialEligible,
            OfficialAutoEqBlockReason = officialBlock,
            Steps = steps,
            AutoEqReady = allStepsReady,
            AutoEqPlanInvalidated = session.AutoEqPlanInvalidated,
            CurrentStep = current,
            NextIncompleteStepNumber = nextStepNumber,
            AutoEqReadyBlockReason = allStepsReady ? null : BuildAutoEqReadyBlockReason(session, allComplete, allSnapshotsReady),
            PrerequisiteFooterLabel = AutoEqWizardPrerequisiteHelper.BuildFooterLabel(
                prerequisites,
                new AutoEqWizardSessionState
                {
                    Steps = steps,
                    CurrentStep = current,
                    NextIncompleteStepNumber = nextStepNumber,
                    AutoEqReady = allStepsReady,
                }),
            SessionFingerprint = fingerprint,
            SignalPreflightStatus = prerequisites.SignalPreflightStatus,
            SignalPreflightPass = prerequisites.SignalPreflightPass,
            SignalPreflightMicStatus = prerequisites.SignalPreflightMicStatus,
            SignalPreflightRefStatus = prerequisites.SignalPreflightRefStatus,
            SignalPreflightResult = prerequisites.SignalPreflightResult,
        };

        return state;
    }

    /// <summary>
    /// Rebuilds first so the gate reflects current locks; only Ready, Fail or RetakeRequired steps
    /// may start, so a step already Measuring is refused. The Measuring status stored here survives
    /// a later Rebuild only while prerequisites report WizardCaptureActive, otherwise it reverts to
    /// Ready.
    /// </summary>
    public bool TryBeginMeasure(
        AutoEqWizardMutableSession session,
        AutoEqWizardPrerequisites prerequisites,
        AutoEqWizardStep step,
        out string? blockReason)
    {
        blockReason = null;
        var index = (int)step;
        var state = Rebuild(session, prerequisites);
        var stepState = state.Steps[index];
        if (!stepState.CanMeasure)
        {
            blockReason = stepState.LockReason ?? "Step is not ready to measure.";
            return false;
        }

        var record = session.Steps[index];
        record.StoredStatus = AutoEqStepStatus.Measuring;
        return true;
    }

    /// <summary>
    /// Records a pass, clears warning state and progress, and clears the plan-invalidated flag
    /// without touching later steps. A given snapshot's capture time and fingerprint replace the
    /// values set here; a null snapshot removes any stored one for the step.
    /// </summary>
    public void CompleteMeasurePass(
        AutoEqWizardMutableSession session,
        AutoEqWizardStep step,
        string measurementFingerprint,
        string passSummary,
        AutoEqMeasurementSnapshot? snapshot = null)
    {
        var index = (int)step;
        var record = session.Steps[index];
        record.StoredStatus = AutoEqStepStatus.Pass;
        record.CapturedAtUtc = DateTime.UtcNow;
        record.MeasurementFingerprint = measurementFingerprint;
        record.PassSummary = passSummary;
        record.WarningMessage = null;
        record.WarningAccepted = false;
        record.MeasureProgressPercent = null;
        PersistStepSnapshot(session, step, snapshot);
        session.AutoEqPlanInvalidated = false;
    }

    /// <summary>
    /// Keeps the store and the record's own copy in step: null clears both, otherwise both get the
    /// same snapshot and the record takes its time and fingerprint.
    /// </summary>
    private static void PersistStepSnapshot(
        AutoEqWizardMutableSession session,
        AutoEqWizardStep step,
        AutoEqMeasurementSnapshot? snapshot)
    {
        var index = (int)step;
        var record = session.Steps[index];
        if (snapshot is null)
        {
            session.SnapshotStore.ClearStepSnapshot(step);
            record.Snapshot = null;
            return;
        }

        session.SnapshotStore.SaveStepSnapshot(snapshot);
        record.Snapshot = snapshot;
        record.CapturedAtUtc = snapshot.CapturedAtUtc;
        record.MeasurementFingerprint = snapshot.Fingerprint;
    }

    /// <summary>
    /// A fail reuses PassSummary for its text and leaves the plan-invalidated flag unchanged; the
    /// fingerprint comes only from the snapshot, so it is null without one.
    /// </summary>
    public void CompleteMeasureFail(
        AutoEqWizardMutableSession session,
        AutoEqWizardStep step,
        string failSummary,
        AutoEqMeasurementSnapshot? snapshot = null)
    {
        var index = (int)step;
        var record = session.Steps[index];
        record.StoredStatus = AutoEqStepStatus.Fail;
        record.CapturedAtUtc = DateTime.UtcNow;
        record.MeasurementFingerprint = snapshot?.Fingerprint;
        record.PassSummary = failSummary;
        record.WarningMessage = null;
        record.WarningAccepted = false;
        record.MeasureProgressPercent = null;
        PersistStepSnapshot(session, step, snapshot);
    }

    public void AcceptPartialUnstableCapture(AutoEqWizardMutableSession session, AutoEqWizardStep step)
    {
        var index = (int)step;
        var record = session.Steps[index];
        // The store's snapshot takes precedence over the record's copy.
        var snapshot = session.SnapshotStore.GetStepSnapshot(step) ?? record.Snapshot;
        // Nothing changes unless the partial-capture policy accepts the snapshot; the
        // null-forgiving use below depends on that check having turned down a null snapshot.
        if (!AutoEqPartialCaptureAcceptPolicy.CanAcceptPartialCandidate(snapshot))
        {
            return;
        }

        record.StoredStatus = AutoEqStepStatus.Warning;
        record.WarningAccepted = true;
        record.WarningMessage = "Unstable noise — technician accepted partial candidate (Auto EQ candidate only).";
        record.PassSummary = "Partial capture accepted (candidate only).";
        record.MeasureProgressPercent = null;
        // The step becomes an accepted Warning, which counts as complete and unlocks the next
        // step, and the re-saved snapshot carries the acceptance too.
        var acceptedSnapshot = snapshot! with { WarningAccepted = true };
        PersistStepSnapshot(session, step, acceptedSnapshot);
        session.AutoEqPlanInvalidated = false;
    }

    /// <summary>
    /// An unaccepted warning leaves the step incomplete, keeping later steps locked until
    /// AcceptStepWarning or a retake; the stored snapshot copy takes the same acceptance flag.
    /// </summary>
    public void CompleteMeasureWarning(
        AutoEqWizardMutableSession session,
        AutoEqWizardStep step,
        string measurementFingerprint,
        string warningMessage,
        bool warningAccepted,
        AutoEqMeasurementSnapshot? snapshot = null)
    {
        var index = (int)step;
        var record = session.Steps[index];
        record.StoredStatus = AutoEqStepStatus.Warning;
        record.CapturedAtUtc = DateTime.UtcNow;
        record.MeasurementFingerprint = measurementFingerprint;
        record.WarningMessage = warningMessage;
        record.WarningAccepted = warningAccepted;
        record.PassSummary = warningAccepted ? "Warning accepted." : warningMessage;
        record.MeasureProgressPercent = null;
        var warningSnapshot = snapshot is null ? null : snapshot with { WarningAccepted = warningAccepted };
        PersistStepSnapshot(session, step, warningSnapshot);
    }

    /// <summary>
    /// Clears the chosen step and every later one; e.g. retaking Left sets Left to Ready and Right
    /// to Invalidated, which ResolveStep shows as Locked until Left is complete again.
    /// </summary>
    public void Retake(AutoEqWizardMutableSession session, AutoEqWizardStep step)
    {
        var index = (int)step;
        for (var i = index; i < session.Steps.Length; i++)
        {
            session.Steps[i].StoredStatus = i == index ? AutoEqStepStatus.Ready : AutoEqStepStatus.Invalidated;
            session.Steps[i].CapturedAtUtc = null;
            session.Steps[i].MeasurementFingerprint = null;
            session.Steps[i].PassSummary = null;
            session.Steps[i].WarningMessage = null;
            session.Steps[i].WarningAccepted = false;
            session.Steps[i].Snapshot = null;
            session.Steps[i].MismatchReport = null;
        }

        // The store is invalidated from the same step, and the stored plan is marked invalid
        // afterwards.
        session.SnapshotStore.InvalidateFromStep(step);

        InvalidateStoredPlan(session);
    }

    /// <summary>
    /// Marks any stored plan Invalidated through a record copy and sets the session flag even when
    /// no plan exists; a later pass, partial accept or accepted warning clears the flag.
    /// </summary>
    public static void InvalidateStoredPlan(AutoEqWizardMutableSession session)
    {
        if (session.CurrentPlan is not null)
        {
            session.CurrentPlan = session.CurrentPlan with { SolverStatus = AutoEqSolverStatus.Invalidated };
        }

        session.AutoEqPlanInvalidated = true;
    }

    /// <summary>
    /// Leaves null, Failed or already Invalidated plans alone; otherwise invalidates when the flag
    /// is set or either fingerprint differs under case-sensitive ordinal comparison, so "abc" and
    /// "ABC" count as different.
    /// </summary>
    public static void SyncStoredPlanFingerprints(
        AutoEqWizardMutableSession session,
        string sessionFingerprint,
        string targetFingerprint)
    {
        var plan = session.CurrentPlan;
        if (plan is null || plan.SolverStatus is AutoEqSolverStatus.Failed or AutoEqSolverStatus.Invalidated)
        {
            return;
        }

        if (session.AutoEqPlanInvalidated
            || !string.Equals(plan.SessionFingerprint, sessionFingerprint, StringComparison.Ordinal)
            || !string.Equals(plan.TargetFingerprint, targetFingerprint, StringComparison.Ordinal))
        {
            session.CurrentPlan = plan with { SolverStatus = AutoEqSolverStatus.Invalidated };
            session.AutoEqPlanInvalidated = true;
        }
    }

    /// <summary>
    /// A target change only invalidates the plan; step captures and snapshots stay as they are.
    /// </summary>
    public void OnTargetCurveChanged(AutoEqWizardMutableSession session)
    {
        InvalidateStoredPlan(session);
    }

    /// <summary>
    /// Every Pass, Warning or Fail step becomes RetakeRequired, while Ready, Locked, Measuring and
    /// Invalidated steps keep their status; the plan is invalidated too.
    /// </summary>
    public void OnMicCalibrationChanged(AutoEqWizardMutableSession session)
    {
        for (var i = 0; i < session.Steps.Length; i++)
        {
            if (IsCompleteStatus(session.Steps[i].StoredStatus))
            {
                session.Steps[i].StoredStatus = AutoEqStepStatus.RetakeRequired;
            }
        }

        session.AutoEqPlanInvalidated = true;
        InvalidateStoredPlan(session);
    }

    /// <summary>
    /// Only far-field steps are reset; the two 1.5 m captures keep their status after an FIR
    /// change.
    /// </summary>
    public void OnFirChanged(AutoEqWizardMutableSession session)
    {
        foreach (var index in FarFieldStepIndices)
        {
            if (IsCompleteStatus(session.Steps[index].StoredStatus))
            {
                session.Steps[index].StoredStatus = AutoEqStepStatus.RetakeRequired;
            }
        }

        InvalidateStoredPlan(session);
    }

    /// <summary>
    /// Acts only on an unaccepted Warning, so repeat calls or other statuses change nothing; it
    /// marks record, store and the record's snapshot copy accepted and clears the plan-invalidated
    /// flag.
    /// </summary>
    public void AcceptStepWarning(AutoEqWizardMutableSession session, AutoEqWizardStep step)
    {
        var index = (int)step;
        var record = session.Steps[index];
        if (record.StoredStatus != AutoEqStepStatus.Warning || record.WarningAccepted)
        {
            return;
        }

        record.WarningAccepted = true;
        record.PassSummary = "Warning accepted.";
        session.SnapshotStore.SetStepWarningAccepted(step, accepted: true);
        if (record.Snapshot is not null)
        {
            record.Snapshot = record.Snapshot with { WarningAccepted = true };
        }
        session.AutoEqPlanInvalidated = false;
    }

    /// <summary>
    /// True only if, for every step value, the store holds a snapshot and the record is a Pass or
    /// accepted Warning; the first miss returns false.
    /// </summary>
    public static bool HasAllValidSnapshots(AutoEqWizardMutableSession session)
    {
        foreach (var step in Enum.GetValues<AutoEqWizardStep>())
        {
            if (!session.SnapshotStore.HasStepSnapshot(step))
            {
                return false;
            }

            var record = session.Steps[(int)step];
            if (!IsRecordCompleteForWizard(record))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A Fail on either 1.5 m step blocks readiness even when every later step is complete.
    /// </summary>
    public static bool HasBlockingNearFieldFailure(AutoEqWizardMutableSession session)
    {
        var near1 = session.Steps[(int)AutoEqWizardStep.SpeakerA_1p5m];
        var near2 = session.Steps[(int)AutoEqWizardStep.SpeakerB_1p5m];
        return near1.StoredStatus == AutoEqStepStatus.Fail
            || near2.StoredStatus == AutoEqStepStatus.Fail;
    }

    /// <summary>
    /// Only the Speaker B record's mismatch report is checked, and it blocks only while that step
    /// is a Warning not yet accepted.
    /// </summary>
    public static bool HasUnacceptedHeavySpeakerMismatch(AutoEqWizardMutableSession session)
    {
        var near2 = session.Steps[(int)AutoEqWizardStep.SpeakerB_1p5m];
        return near2.MismatchReport?.Severity == AutoEqSpeakerMismatchSeverity.Severe
            && near2.StoredStatus == AutoEqStepStatus.Warning
            && !near2.WarningAccepted;
    }

    /// <summary>
    /// Checks run in priority order and the first match wins; null means no specific reason
    /// applies, e.g. steps still unfinished.
    /// </summary>
    public static string? BuildAutoEqReadyBlockReason(
        AutoEqWizardMutableSession session,
        bool allStepsComplete,
        bool allSnapshotsReady)
    {
        if (HasBlockingNearFieldFailure(session))
        {
            return "Step 1 or Step 2 failed — retake before Auto EQ.";
        }

        if (HasUnacceptedHeavySpeakerMismatch(session))
        {
            return "Speaker A/B mismatch — technician accept required.";
        }

        if (allStepsComplete && !allSnapshotsReady)
        {
            return "Complete all 5 measurement snapshots.";
        }

        return null;
    }

    /// <summary>
    /// Adjusts a record's stored status for whether the previous step is complete and measurement
    /// prerequisites are met; the first step has no predecessor and is treated as if one were
    /// complete.
    /// </summary>
    private static AutoEqMeasurementStepState ResolveStep(
        AutoEqWizardMutableSession session,
        AutoEqWizardPrerequisites prerequisites,
        int index)
    {
        var (step, displayName, instruction) = StepCatalog[index];
        var record = session.Steps[index];
        var previousComplete = index == 0 || IsRecordCompleteForWizard(session.Steps[index - 1]);
        var measurementPrereqMet = AutoEqWizardPrerequisiteHelper.AreMeasurementPrerequisitesMet(prerequisites);

        // This reset is written back to the record, so later rebuilds also see Ready with progress
        // cleared.
        if (record.StoredStatus == AutoEqStepStatus.Measuring && !prerequisites.WizardCaptureActive)
        {
            record.StoredStatus = AutoEqStepStatus.Ready;
            record.MeasureProgressPercent = null;
        }

        var status = record.StoredStatus;
        // Invalidated is shown as Locked; once the step is reachable, the else branch turns it
        // into Ready.
        if (status == AutoEqStepStatus.Invalidated)
        {
            status = AutoEqStepStatus.Locked;
        }

        // RetakeRequired survives only on a reachable step; otherwise any status becomes Locked,
        // e.g. a stored Pass whose predecessor was reset to RetakeRequired shows as Locked.
        if (status == AutoEqStepStatus.RetakeRequired && measurementPrereqMet && previousComplete)
        {
            status = AutoEqStepStatus.RetakeRequired;
        }
        else if (!previousComplete || !measurementPrereqMet)
        {
            status = AutoEqStepStatus.Locked;
        }
        else
        {
            if (status is AutoEqStepStatus.Locked or AutoEqStepStatus.Invalidated)
            {
                status = AutoEqStepStatus.Ready;
            }
            else if (status == AutoEqStepStatus.Measuring)
            {
                status = AutoEqStepStatus.Measuring;
            }
            else if (status is AutoEqStepStatus.Ready or AutoEqStepStatus.Pass or AutoEqStepStatus.Warning or AutoEqStepStatus.Fail)
            {
                // keep measured status
            }
            else if (status == AutoEqStepStatus.RetakeRequired)
            {
                status = AutoEqStepStatus.RetakeRequired;
            }
        }

        var isUnlocked = status != AutoEqStepStatus.Locked;
        // Ready measures for the first time, Fail and RetakeRequired measure again; Measuring,
        // Pass, Warning and Locked cannot start a capture.
        var canMeasure = status is AutoEqStepStatus.Ready or AutoEqStepStatus.Fail or AutoEqStepStatus.RetakeRequired;
        var canRetake = status is AutoEqStepStatus.Pass or AutoEqStepStatus.Warning or AutoEqStepStatus.Fail or AutoEqStepStatus.RetakeRequired;
        var warningAccepted = record.WarningAccepted;
        var mismatchDisplay = AutoEqWizardDisplayHelper.FormatMismatchDetail(record.MismatchReport);
        // The store's snapshot takes precedence over the record's copy for both display and
        // partial-accept checks.
        var snapshot = session.SnapshotStore.GetStepSnapshot(step) ?? record.Snapshot;
        var snapshotDetail = AutoEqWizardDisplayHelper.FormatSnapshotDetailLines(snapshot);
        // RequiresTechnicianAccept, ShowPartialCandidateAccept and ShowFailDetail read the stored
        // status, not the resolved one, so they can be true while the step displays as Locked.
        var state = new AutoEqMeasurementStepState
        {
            Step = step,
            Status = status,
            DisplayName = displayName,
            Instruction = instruction,
            IsUnlocked = isUnlocked,
            CanMeasure = canMeasure,
            CanRetake = canRetake,
            WarningAccepted = warningAccepted,
            PassSummary = record.PassSummary,
            WarningMessage = record.WarningMessage,
            LockReason = BuildLockReason(index, prerequisites, previousComplete, session),
            CapturedAtUtc = record.CapturedAtUtc,
            MeasurementFingerprint = record.MeasurementFingerprint,
            MeasureProgressPercent = status == AutoEqStepStatus.Measuring
                ? session.Steps[index].MeasureProgressPercent
                : null,
            MismatchDetail = mismatchDisplay,
            ShowMismatchDetail = !string.IsNullOrWhiteSpace(mismatchDisplay),
            RequiresTechnicianAccept = record.StoredStatus == AutoEqStepStatus.Warning
                && !record.WarningAccepted
                && record.MismatchReport?.Severity == AutoEqSpeakerMismatchSeverity.Severe,
            ShowPartialCandidateAccept = record.StoredStatus == AutoEqStepStatus.Fail
                && AutoEqPartialCaptureAcceptPolicy.CanAcceptPartialCandidate(snapshot),
            MeasureButtonText = status == AutoEqStepStatus.Fail ? "Measure Again" : "Measure",
            HasStoredSnapshot = snapshot is not null,
            SnapshotCapturedAtText = snapshotDetail.CapturedAtText,
            SnapshotAverageSecondsText = snapshotDetail.AcceptedRequiredSecondsText,
            SnapshotAcceptedRequiredSecondsText = snapshotDetail.AcceptedRequiredSecondsText,
            SnapshotPinkNoiseDetectedText = snapshotDetail.PinkNoiseDetectedText,
            SnapshotFailReasonText = snapshotDetail.FailReasonText,
            ShowFailDetail = record.StoredStatus == AutoEqStepStatus.Fail && snapshotDetail.HasDetail,
            SnapshotSmoothing = snapshotDetail.Smoothing,
            SnapshotRmsText = snapshotDetail.RmsText,
            SnapshotPeakText = snapshotDetail.PeakText,
            SnapshotStabilityText = snapshotDetail.StabilityText,
            SnapshotFingerprintShort = snapshotDetail.FingerprintShort,
            ShowSnapshotDetail = snapshotDetail.HasDetail,
        };

        return state;
    }

    /// <summary>
    /// For a locked step, the previous step's number from 1 equals this step's index; e.g. Center
    /// (index 2) with Speaker B incomplete gives "Complete Step 2 first." Reachable steps get the
    /// prerequisite helper's reason.
    /// </summary>
    private static string? BuildLockReason(
        int index,
        AutoEqWizardPrerequisites prerequisites,
        bool previousComplete,
        AutoEqWizardMutableSession session)
    {
        if (index > 0 && !previousComplete)
        {
            var prev = session.Steps[index - 1];
            if (prev.StoredStatus == AutoEqStepStatus.Warning
                && prev.MismatchReport?.Severity == AutoEqSpeakerMismatchSeverity.Severe
                && !prev.WarningAccepted)
            {
                return "Accept or retake Step 2 mismatch warning first.";
            }

            return $"Complete Step {index} first.";
        }

        return AutoEqWizardPrerequisiteHelper.BuildStepLockReason(prerequisites);
    }

    /// <summary>
    /// Counts Fail as a finished capture for the change handlers, unlike IsRecordCompleteForWizard.
    /// </summary>
    private static bool IsCompleteStatus(AutoEqStepStatus status)
        => status is AutoEqStepStatus.Pass or AutoEqStepStatus.Warning or AutoEqStepStatus.Fail;

    private static bool IsFarFieldStep(AutoEqWizardStep step)
        => step is AutoEqWizardStep.Center or AutoEqWizardStep.Left or AutoEqWizardStep.Right;

    /// <summary>
    /// Only Pass or an accepted Warning unlocks the next step and counts toward readiness and
    /// snapshot validity.
    /// </summary>
    private static bool IsRecordCompleteForWizard(AutoEqWizardStepRecord record)
        => record.StoredStatus == AutoEqStepStatus.Pass
            || (record.StoredStatus == AutoEqStepStatus.Warning && record.WarningAccepted);
}
