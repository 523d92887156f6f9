namespace MineLix.Models;

/// <summary>Workflow state for Galbevel Speaker Locked 3-pass session (wizard panel).</summary>
public enum GalbevelLockedPassWorkflowState
{
    /// <summary>
    /// NotApplicable is zero, so a default-initialized field reads as NotApplicable, not Idle.
    /// </summary>
    NotApplicable = 0,
    Idle = 1,
    PassActive = 2,
    Aggregating = 3,
    Completed = 4
}
