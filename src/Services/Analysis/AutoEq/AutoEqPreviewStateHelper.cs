using System.Linq;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

public static class AutoEqPreviewStateHelper
{
    public const string EmptyMessage = "Build Auto EQ Plan first.";
    public const string OutdatedMessage = "Auto EQ plan is outdated. Rebuild plan before export.";

    /// <summary>
    /// Order matters. Empty wins over invalidated, and invalidated, from either the status or the
    /// flag, wins over Failed.
    /// </summary>
    public static AutoEqPreviewDisplayState Resolve(AutoEqPlan? plan, bool planInvalidated)
    {
        if (plan is null || plan.SolverStatus == AutoEqSolverStatus.Empty)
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
    /// Outdated still draws the predicted trace; Invalidated, Failed, Empty and null do not.
    /// </summary>
    public static bool ShouldDrawAfterTrace(AutoEqPlan? plan)
    {
        return plan?.SolverStatus is AutoEqSolverStatus.Success or AutoEqSolverStatus.Outdated;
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
