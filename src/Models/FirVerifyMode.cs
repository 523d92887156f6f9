namespace MineLix.Models;

/// <summary>Verify FIR mode the user picks; Cancel starts no run.</summary>
public enum FirVerifyMode
{
    Cancel,
    Quick,
    Standard,
    Confidence
}
