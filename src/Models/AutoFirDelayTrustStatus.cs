namespace MineLix.Models;

/// <summary>Whether the delay behind an auto FIR preview is trusted.</summary>
public enum AutoFirDelayTrustStatus
{
    Untrusted,
    Trusted
}
