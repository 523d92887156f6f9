using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Decides whether the current Auto EQ plan may be exported as a PEQ list.</summary>
public static class AutoEqPeqExportGate
{
    public static bool CanExport(AutoEqPeqExportContext context) => TryValidate(context, out _, out _);

    /// <summary>
    /// Blocks a missing, failed, invalidated or outdated plan (session or target fingerprint no
    /// longer the current one) and a plan with no enabled filter. Filters outside the solver
    /// limits do not block; each gives a warning.
    /// </summary>
    public static bool TryValidate(
        AutoEqPeqExportContext context,
        out string? blockReason,
        out IReadOnlyList<string> warnings)
    {
        warnings = Array.Empty<string>();
        var plan = context.Plan;
        if (plan is null || plan.SolverStatus == AutoEqSolverStatus.NotBuilt)
        {
            blockReason = "Build the Auto EQ plan first.";
            return false;
        }

        if (plan.SolverStatus == AutoEqSolverStatus.Failed)
        {
            blockReason = "Auto EQ plan failed — fix the steps and build again.";
            return false;
        }

        if (context.PlanInvalidated
            || plan.SolverStatus == AutoEqSolverStatus.Invalidated
            || !string.Equals(plan.SessionFingerprint, context.CurrentSessionFingerprint, StringComparison.Ordinal)
            || !string.Equals(plan.TargetFingerprint, context.CurrentTargetFingerprint, StringComparison.Ordinal))
        {
            blockReason = "Auto EQ plan is outdated — build it again before export.";
            return false;
        }

        if (!plan.Filters.Any(f => f.Enabled))
        {
            blockReason = "Auto EQ plan has no filters to export.";
            return false;
        }

        var options = context.SolverOptions;
        var list = new List<string>();
        foreach (var f in plan.Filters.Where(f => f.Enabled))
        {
            if (f.GainDb > options.MaxBoostDb + 1e-9)
                list.Add($"Filter {f.Index}: boost {f.GainDb:0.0} dB is above the {options.MaxBoostDb:0.0} dB limit.");
            else if (f.GainDb < options.MaxCutDb - 1e-9)
                list.Add($"Filter {f.Index}: cut {f.GainDb:0.0} dB is below the {options.MaxCutDb:0.0} dB limit.");
            if (f.Q > options.MaxQ + 1e-9)
                list.Add($"Filter {f.Index}: Q {f.Q:0.00} is above the {options.MaxQ:0.0} limit.");
        }

        warnings = list;
        blockReason = null;
        return true;
    }
}
