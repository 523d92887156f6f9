namespace MineLix.Models;

/// <summary>Confidence of a FULL/SUB phase-match analysis.</summary>
public enum SubAlignConfidence
{
    Low,
    Medium,
    High
}
