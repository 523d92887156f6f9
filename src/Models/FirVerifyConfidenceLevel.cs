namespace MineLix.Models;

/// <summary>Confidence of a multi-pass FIR verify.</summary>
public enum FirVerifyConfidenceLevel
{
    Unstable,
    Low,
    Medium,
    High
}
