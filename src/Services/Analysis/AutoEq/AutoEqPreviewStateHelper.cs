using System.Linq;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

public static class AutoEqPreviewStateHelper
{
    public const string EmptyMessage = "Build Auto EQ Plan first.";
    public const string OutdatedMessage = "Auto EQ plan is outdated. Rebuild plan before export.";

    /// <summary>
    /// Order matters. NotBuilt wins over invalidated, and invalidated, from either the status or the
    /// flag, wins over Failed.
    /// </summary>
    public static AutoEqPreviewDisplayState Resolve(AutoEqPlan? plan, bool planInvalidated)
    {
        if (plan is null || plan.SolverStatus == AutoEqSolverStatus.NotBuilt)
        {
            return AutoEqPreviewDisplayState.NoPlan;
        }

        if (plan.SolverStatus == AutoEqSolverStatus.Invalidated || planInvalidated)
        {
            return AutoEqPreviewDisplayState.Outdated;
        }

        if (plan.SolverStatus == AutoEqSolverStatus.Failed)
        {
            return AutoEqPreviewDisplayState.Failed;
        }

        return AutoEqPreviewDisplayState.Ready;
    }

    /// <summary>
    /// Only a built plan (with or without warnings) draws the predicted trace; Invalidated, Failed, NotBuilt and null do not.
    /// </summary>
    public static bool ShouldDrawAfterTrace(AutoEqPlan? plan)
    {
        return plan?.SolverStatus is AutoEqSolverStatus.Built or AutoEqSolverStatus.BuiltWithWarnings;
    }

    public static string? ResolveFailedReason(AutoEqPlan? plan)
    {
        if (plan is null || plan.SolverStatus != AutoEqSolverStatus.Failed)
        {
            return null;
        }

        // The first solver warning serves as the failure reason.
        return plan.WarningMessages.FirstOrDefault() ?? "Auto EQ plan build failed.";
    }
}
