/*
 * Turns a snapshot of workflow flags into six checklist steps in fixed order, each with a label
 * and a status. Build works out each step's status on its own through StepStatus, where warning
 * outranks done, done outranks current, and anything else needs action. The current conditions for
 * steps 2 to 4 require the flags of the earlier steps, so the flow goes measure, lock delay, Fine
 * Phase, then region.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Maps operator-mode measurement, Fine Phase, and Smart AutoFIR state to the DALVEVO export checklist.</summary>
public static class OperatorFirWorkflowStepsBuilder
{
    public const string Step5ExportCandidateFir = "STEP 5 — Export Candidate FIR";
    public const string Step6ImportVerifyPending = "STEP 6 — Import DALVEVO + Verify After → Official Verified";
    public const string Step6OfficialVerified = "STEP 6 — Official Verified";

    public sealed record OperatorFirWorkflowInput(
        bool HasMeasurement,
        bool IsMeasuring,
        bool DelayLockedForFinePhase,
        bool HasRegion,
        bool RegionUnstable,
        bool FinePhaseReady,
        bool AutoFirPreviewActive,
        bool FirMeaningful,
        bool HasExportedFir,
        bool VerifyComplete,
        bool VerifyPassed);

    public static IReadOnlyList<SmartFirWorkflowStep> Build(OperatorFirWorkflowInput input)
    {
        // Warning outranks done, so a measurement in progress shows Warning even when a
        // measurement already exists.
        var step1Status = StepStatus(
            done: input.HasMeasurement,
            warn: input.IsMeasuring,
            currentWhen: !input.HasMeasurement);

        // Step 2 never warns. Without the delay lock it stays NeedAction even after a measurement.
        var step2Status = StepStatus(
            done: input.FinePhaseReady,
            currentWhen: input.HasMeasurement && input.DelayLockedForFinePhase && !input.FinePhaseReady);

        var step3Status = StepStatus(
            done: input.HasRegion,
            warn: input.HasRegion && input.RegionUnstable,
            currentWhen: input.HasMeasurement &&
                         input.DelayLockedForFinePhase &&
                         input.FinePhaseReady &&
                         !input.HasRegion);

        // When the preview is active but the FIR is not meaningful, step 4 shows Warning, and step
        // 5 cannot become current.
        var step4Status = StepStatus(
            done: input.AutoFirPreviewActive && input.FirMeaningful,
            warn: input.AutoFirPreviewActive && !input.FirMeaningful,
            currentWhen: input.HasMeasurement &&
                         input.DelayLockedForFinePhase &&
                         input.FinePhaseReady &&
                         input.HasRegion &&
                         !input.AutoFirPreviewActive);

        var step5Status = StepStatus(
            done: input.HasExportedFir,
            currentWhen: input.AutoFirPreviewActive && input.FirMeaningful && !input.HasExportedFir);

        // A completed but failed verification shows Warning. The step is current only after an
        // export and before verification finishes.
        var step6Status = StepStatus(
            done: input.VerifyComplete && input.VerifyPassed,
            warn: input.VerifyComplete && !input.VerifyPassed,
            currentWhen: input.HasExportedFir && !input.VerifyComplete);

        // For example, VerifyComplete true with VerifyPassed false keeps the pending label next to
        // a Warning status.
        var step6Label = input.VerifyComplete && input.VerifyPassed
            ? Step6OfficialVerified
            : Step6ImportVerifyPending;

        return new[]
        {
            new SmartFirWorkflowStep { Label = "STEP 1 — Measure Before", Status = step1Status },
            new SmartFirWorkflowStep { Label = "STEP 2 — Fine Phase", Status = step2Status },
            new SmartFirWorkflowStep { Label = "STEP 3 — Select Region", Status = step3Status },
            new SmartFirWorkflowStep { Label = "STEP 4 — Auto FIR Phase", Status = step4Status },
            new SmartFirWorkflowStep { Label = Step5ExportCandidateFir, Status = step5Status },
            new SmartFirWorkflowStep { Label = step6Label, Status = step6Status },
        };
    }

    private static SmartFirWorkflowStepStatus StepStatus(
        bool done,
        bool warn = false,
        bool currentWhen = false)
    {
        // The order of checks sets priority. For example, done and warn both true returns Warning.
        if (warn)
            return SmartFirWorkflowStepStatus.Warning;
        if (done)
            return SmartFirWorkflowStepStatus.Done;
        if (currentWhen)
            return SmartFirWorkflowStepStatus.Current;
        return SmartFirWorkflowStepStatus.NeedAction;
    }
}
