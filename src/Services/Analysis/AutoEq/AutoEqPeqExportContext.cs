/*
 * Carries solver options, an optional plan with its invalidated flag, session and target
 * fingerprints, and a target name, all set through init.
 */
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

public sealed class AutoEqPeqExportContext
{
    public AutoEqSolverOptions SolverOptions { get; init; } = new();
    public AutoEqPlan? Plan { get; init; }
    public bool PlanInvalidated { get; init; }
    public string? CurrentSessionFingerprint { get; init; }
    public string? CurrentTargetFingerprint { get; init; }
    public string? TargetName { get; init; }
}
