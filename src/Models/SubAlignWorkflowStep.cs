namespace MineLix.Models;

/// <summary>Progress of the FULL/SUB phase-match workflow.</summary>
public enum SubAlignWorkflowStep
{
    Idle,
    FullCaptured,
    SubCaptured,
    Analyzed
}
