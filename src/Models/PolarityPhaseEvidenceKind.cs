namespace MineLix.Models;

/// <summary>Polarity evidence from the phase delta in a band.</summary>
public enum PolarityPhaseEvidenceKind
{
    Unknown,
    PositiveLike,
    NegativeLike,
    InsufficientEvidence
}
