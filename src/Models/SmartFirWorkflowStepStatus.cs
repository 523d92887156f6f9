namespace MineLix.Models;

/// <summary>Status of one step of the Smart FIR checklist.</summary>
public enum SmartFirWorkflowStepStatus
{
    NeedAction,
    Current,
    Warning,
    Done
}
