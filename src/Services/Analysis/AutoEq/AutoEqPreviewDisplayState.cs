/*
 * AutoEQ preview states with implicit values; NoPlan is 0 and so the default.
 */
namespace MineLix.Services.Analysis.AutoEq;

public enum AutoEqPreviewDisplayState
{
    NoPlan,
    Outdated,
    Failed,
    Ready
}
