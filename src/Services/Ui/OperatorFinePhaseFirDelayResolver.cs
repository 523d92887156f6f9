using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Resolves which delay total to use when building Smart AutoFIR plans.</summary>
public static class OperatorFinePhaseFirDelayResolver
{
    /// <summary>
    /// A fine correction that is already applied counts even without a preview; anything under 1e-9
    /// ms counts as zero.
    /// </summary>
    public static bool ShouldIncludeFinePreviewForFirPlan(PhaseDelayDisplayState state) =>
        state.HasFinePreview || Math.Abs(state.AppliedFineCorrectionMs) > 1e-9;

    public static double ResolveDelayMsForFirPlan(PhaseDelayDisplayState state) =>
        ShouldIncludeFinePreviewForFirPlan(state)
            ? state.TotalDisplayDelayMs
            : state.CommittedDisplayDelayMs;
}
