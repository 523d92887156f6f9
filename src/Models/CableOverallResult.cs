namespace MineLix.Models;

/// <summary>Overall cable test verdict; Idle before any run and Running while one is active.</summary>
public enum CableOverallResult
{
    Idle,
    Running,
    Pass,
    Check,
    Fail
}
